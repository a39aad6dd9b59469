/*
 * Keeps one destruction-report record (number, date and reason) in a static one-row table, and
 * only does so when EvleRia.EInfo.Partner equals 4. Load has to run first, because Reset and
 * IsExistInfo do nothing until the table exists. Reset blanks the fields but keeps the table.
 * IsExistInfo reports whether any field still holds non-blank text.
 */
using System;
using System.Data;

namespace SMPHHD
{
    public class DestroyInfo
    {
        /// <summary>
        /// Null until Load runs; after that it holds exactly one row, which Reset and IsExistInfo
        /// read at index 0.
        /// </summary>
        public static DataTable HuyTB = null;
        public static void Load(string _so_bb, object _ngay_bb, string _ly_do)
        {
            if (EvleRia.EInfo.Partner != 4) return;
            DestroyInfo.HuyTB = new DataTable();
            DestroyInfo.HuyTB.Columns.Add(new DataColumn("so_bb"));
            DestroyInfo.HuyTB.Columns.Add(new DataColumn("ngay_bb", typeof(object)));
            DestroyInfo.HuyTB.Columns.Add(new DataColumn("ly_do"));
            DestroyInfo.HuyTB.Rows.Add(DestroyInfo.HuyTB.NewRow());
            DestroyInfo.HuyTB.Rows[0]["so_bb"] = _so_bb;
            DestroyInfo.HuyTB.Rows[0]["ngay_bb"] = _ngay_bb;
            DestroyInfo.HuyTB.Rows[0]["ly_do"] = _ly_do;
        }

        public static void Reset()
        {
            if (EvleRia.EInfo.Partner != 4 || !DestroyInfo.IsExistInfo()) return;
            DestroyInfo.HuyTB.Rows[0]["so_bb"] = String.Empty;
            DestroyInfo.HuyTB.Rows[0]["ngay_bb"] = null;
            DestroyInfo.HuyTB.Rows[0]["ly_do"] = String.Empty;
        }

        public static bool IsExistInfo()
        {
            if (EvleRia.EInfo.Partner != 4 || DestroyInfo.HuyTB == null)
                return false;
            if (DestroyInfo.HuyTB.Rows[0]["so_bb"].ToString().Trim() != "" || 
                DestroyInfo.HuyTB.Rows[0]["ngay_bb"].ToString().Trim() != "" ||
                DestroyInfo.HuyTB.Rows[0]["ly_do"].ToString().Trim() != "")
                return true;
            return false;
        }
    }
}
