/*
 * Serves a three-column catalogue (cap, ma, ten) read from an XML file, loaded on first use by the
 * Data property and kept in the static field data. GetList returns a separate table of the rows at
 * one level, or at one level with one code.
 */
using DalnoLio;
using System;
using System.Data;
using System.IO;
using System.Linq;
namespace TorriLix.Catalogue
{
    public class Dia_Ban_Tinh
    {
        static DataTable Data
        {
            get
            {
                // Loads only while data is null; an empty table from a missing or unreadable file
                // stays cached.
                if (data == null) data = LoadData(FileName);
                return data;
            }
        }
        /// <summary>
        /// Each "item" row holds one "###"-separated string whose parts fill cap, ma and ten in
        /// order.
        /// </summary>
        static DataTable LoadData(string filename)
        {
            DataTable tbl = new DataTable();
            tbl.Columns.Add("cap");
            tbl.Columns.Add("ma");
            tbl.Columns.Add("ten");
            
            StartupBase.SysObj.SynchroFile(@".\HTKK\InterfaceIni", filename);
            string filepath = Path.Combine(DalnoLio.Sys.Env.AppPath, @"HTKK\InterfaceIni", filename);
            if (!File.Exists(filepath)) return tbl;

            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(filepath);

                var t = ds.Tables.Cast<DataTable>().FirstOrDefault(x => x.TableName.Equals("item", StringComparison.OrdinalIgnoreCase));
                if (t == null) return tbl;
                foreach (DataRow row in t.Rows)
                {
                    tbl.Rows.Add(row[0].ToString().Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception)
            {
            }
            // A read or parse error ends loading and keeps the rows added so far.
            return tbl;
        }

        public static DataTable GetList(string cap)
        {
            var rows = Data.Rows.Cast<DataRow>().Where(x => x["cap"].ToString() == cap).ToArray();
            // Returns the empty schema because CopyToDataTable throws when there are no rows.
            if (rows.Length == 0) return Data.Clone();
            return rows.CopyToDataTable();
        }

        /// <summary>
        /// Unlike Dia_Ban, the second filter is on the row's own code, so it returns only the rows
        /// at that level sharing that code.
        /// </summary>
        public static DataTable GetList(string cap, string ma)
        {
            var rows = Data.Rows.Cast<DataRow>().Where(x => x["cap"].ToString() == cap
                && x["ma"].ToString() == ma).ToArray();
            if (rows.Length == 0) return Data.Clone();
            return rows.CopyToDataTable();
        }
    
        private static string FileName = "Catalogue_Dia_Ban_Tinh.xml";
        private static DataTable data = null;
    }
}
