/*
 * Serves a catalogue of areas read from an XML file. The Data property loads the file on first use
 * through LoadData and keeps the table in the static field data for later calls. Each GetList
 * filters that table by level ("cap"), optionally also by parent code, and returns a separate
 * table.
 */
using DalnoLio;
using System;
using System.Data;
using System.IO;
using System.Linq;
namespace TorriLix.Catalogue
{
    public class Dia_Ban
    {
        /// <summary>
        /// Loads only while data is null; an empty result from a missing or unreadable file is
        /// cached as well and is not retried.
        /// </summary>
        static DataTable Data
        {
            get
            {
                if (data == null) data = LoadData(FileName);
                return data;
            }
        }
        /// <summary>
        /// Each row of the "item" table holds one "###"-separated string whose parts fill the
        /// columns in order, e.g. "a###b###c###d###e" gives cap a, ma0 b, ma c, ma_cha d, ten e.
        /// </summary>
        static DataTable LoadData(string filename)
        {
            DataTable tbl = new DataTable();
            tbl.Columns.Add("cap");
            tbl.Columns.Add("ma0");
            tbl.Columns.Add("ma");
            tbl.Columns.Add("ma_cha");
            tbl.Columns.Add("ten");
            
            StartupBase.SysObj.SynchroFile(@".\HTKK\InterfaceIni", filename);
            string filepath = Path.Combine(DalnoLio.Sys.Env.AppPath, @"HTKK\InterfaceIni", filename);
            // A missing file yields the empty five-column table, so the filters still find their
            // columns.
            if (!File.Exists(filepath)) return tbl;

            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(filepath);

                // Table names produced by ReadXml are matched to "item" without regard to case.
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
            // Any read or parse error ends loading and leaves the rows added so far.
            return tbl;
        }

        public static DataTable GetList(string cap)
        {
            var rows = Data.Rows.Cast<DataRow>().Where(x => x["cap"].ToString() == cap).ToArray();
            // Clone copies only the columns, so callers get an empty table with the same schema
            // instead of the exception CopyToDataTable throws on no rows.
            if (rows.Length == 0) return Data.Clone();
            return rows.CopyToDataTable();
        }

        /// <summary>
        /// Level and parent code must both match as exact, case-sensitive strings.
        /// </summary>
        public static DataTable GetList(string cap, string ma_cha)
        {
            var rows = Data.Rows.Cast<DataRow>().Where(x => x["cap"].ToString() == cap 
                && x["ma_cha"].ToString() == ma_cha).ToArray();
            if (rows.Length == 0) return Data.Clone();
            return rows.CopyToDataTable();
        }
    
        private static string FileName = "Catalogue_Dia_Ban.xml";
        private static DataTable data = null;
    }
}
