/*
 * Copies values from the tables of dsInv into rows of the tables of dsData, guided by text mapping
 * files. Map reads three table names for Ma_ct from dmct. MapPh then fills one new row of the
 * first target table, and MapCt fills the second and third tables with one row per source row. A
 * mapping file has section lines "[Table]", which select the source table, and "target = source"
 * lines. GetValue converts each copied value by column name or type. Mapping files are looked for
 * first under Cust, then in the base folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;

namespace TordaZo
{
    public sealed class Mapping
    {
        /// <summary>
        /// Relative to Env.AppPath.
        /// </summary>
        static string Mapping_Path = @"Template\Imex\Inv\Mapping";
        private static string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Its decimal separator is set to "." in the constructor. ToDec also turns commas into
        /// dots, so "12,5" parses as 12.5.
        /// </summary>
        private static CultureInfo culture = CultureInfo.CreateSpecificCulture("es-US");
        private string Stt_rec { get; set; }
        private string Ma_ct { get; set; }
        private DataSet dsInv = null;
        private DataSet dsData = null;
        public Mapping(string stt_rec, string ma_ct, DataSet dsinv, DataSet dsdata)
        {
            Stt_rec = stt_rec;
            Ma_ct = ma_ct;
            dsInv = dsinv;
            dsData = dsdata;
            culture.NumberFormat.NumberDecimalSeparator = ".";
        }
        /// <summary>
        /// GetKm maps each of these values to "0" and passes any other value through unchanged.
        /// </summary>
        static string[] ds_km = new[] { "0", "1", "2", "3", "4" };

        /// <summary>
        /// Static, so one counter is shared by all instances; it starts at 1 and rises by one on
        /// each GetStt_rec0 call.
        /// </summary>
        static int Stt = 1;
        /// <summary>
        /// Target-to-source column pairs that MapCt applies in addition to the mapping file lines.
        /// </summary>
        static Dictionary<string, string> morecolumns = new Dictionary<string, string>()
        {
            { "tien_truoc_ck", "TienTruocCK" },
        };

        internal void Map()
        {
            // At least two target tables are needed; the third is mapped only if present.
            if (dsData.Tables.Count < 2)
                return;

            // The three names from dmct are used as the base names of the mapping files for the
            // first, second and third tables.
            var sql = new SqlCommand("SELECT m_phdbf, m_ctdbf, m_ctgtdbf FROM dmct WHERE ma_ct = @Ma_ct");
            sql.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Ma_ct;
            var ds = Sql.ExcuteReader(sql);
            if (ds.Tables[0].Rows.Count == 0)
                return;

            var dataRows = ds.Tables[0].Rows[0];
            string name_ph = dataRows["m_phdbf"].ToString().Trim();
            string name_ct = dataRows["m_ctdbf"].ToString().Trim();
            string name_ctgia = dataRows["m_ctgtdbf"].ToString().Trim();
            MapPh(name_ph, dsData.Tables[0]);
            MapCt(name_ct, dsData.Tables[1]);
            if (dsData.Tables.Count > 2)
                MapCt(name_ctgia, dsData.Tables[2]);
        }

        /// <summary>
        /// Adds one row keyed by Stt_rec and Ma_ct, merges the TTChung rows into its first row,
        /// then copies mapped columns from the first row of each selected source table.
        /// </summary>
        private void MapPh(string name, DataTable tbl)
        {
            string name_mapping_file = GetMappingFilename(name);

            if (!File.Exists(name_mapping_file))
                return;

            if (!tbl.Columns.Contains("stt_rec") || !tbl.Columns.Contains("ma_ct"))
                return;

            // Them row
            var row_ph = tbl.NewRow();
            row_ph["stt_rec"] = Stt_rec;
            row_ph["ma_ct"] = Ma_ct;
            tbl.Rows.Add(row_ph);

            DataTable invData = null;

            // TTChung is the default section, so mapping lines before any header read from it.
            string tablename = "TTChung";
            invData = dsInv.Tables.Cast<DataTable>().FirstOrDefault(x => x.TableName.Equals(tablename, StringComparison.OrdinalIgnoreCase));
            // Nếu dòng đầu tiên của bảng TTChung là rỗng giá trị thì gán giá trị của dòng thứ 2 vào dòng thứ nhất
            if (invData != null && invData.Rows.Count > 1)
            {
                var invDataRow1 = invData.Rows[0];
                // Each later row fills only the cells that are still DBNull, so the earliest
                // non-null value wins: row 0 A=null B=1, row 1 A=null, row 2 A=5 gives A=5, B=1.
                for (int i = 1; i < invData.Rows.Count; i++)
                {
                    var inv2 = invData.Rows[i];
                    foreach (DataColumn invDataCol in invData.Columns)
                    {
                        if (invDataRow1[invDataCol] != DBNull.Value)
                            continue;
                        invDataRow1[invDataCol] = inv2[invDataCol];
                    }
                }

            }

            var readAllLines = File.ReadAllLines(name_mapping_file);
            foreach (var line in readAllLines)
            {
                if (string.IsNullOrEmpty(line)) continue;

                // Parts are trimmed, and any part after the second is ignored.
                string[] s = line.Split('=').Select(x => x.Trim()).ToArray();

                if (s.Length < 2)
                {
                    // Lines without a value are skipped unless they are "[Name]" headers. An
                    // unmatched name sets invData to null, so lines are ignored until the next
                    // header.
                    if (!s[0].StartsWith("["))
                        continue;
                    tablename = s[0].Trim('[').Trim(']');
                    invData = dsInv.Tables.Cast<DataTable>().FirstOrDefault(x => x.TableName.Equals(tablename, StringComparison.OrdinalIgnoreCase));
                    continue;
                }

                if (invData == null)
                    continue;

                string colText = s[0];
                string colXml = s[1];

                if (tbl.Columns.Contains(colText) && invData.Columns.Contains(colXml))
                {
                    // Always reads the first source row, which holds the merged values.
                    row_ph[colText] = GetValue(colText, tbl.Columns[colText].DataType, invData.Rows[0][colXml]);
                }
            }

            // The target table must have a so_ct0 column; "  00123" becomes "123".
            row_ph["so_ct0"] = row_ph["so_ct0"].ToString().Trim().TrimStart('0');
        }

        private void MapCt(string name, DataTable tbl)
        {
            string name_mapping_file = GetMappingFilename(name);

            if (!File.Exists(name_mapping_file))
                return;

            if (!tbl.Columns.Contains("stt_rec") || !tbl.Columns.Contains("ma_ct"))
                return;

            var readAllLines = File.ReadAllLines(name_mapping_file);

            // Unlike MapPh there is no default section, so lines before the first header are
            // ignored.
            DataTable invData = null;

            foreach (var line in readAllLines)
            {

                if (string.IsNullOrEmpty(line)) continue;

                string[] s = line.Split('=').Select(x => x.Trim()).ToArray();
                if (s.Length < 2)
                {
                    if (!s[0].StartsWith("["))
                        continue;
                    string tablename = s[0].Trim('[').Trim(']');
                    invData = dsInv.Tables.Cast<DataTable>().FirstOrDefault(x => x.TableName.Equals(tablename, StringComparison.OrdinalIgnoreCase));
                    if (invData == null)
                        continue;

                    // Rows are added from the current count, so the target grows only to the
                    // largest source seen: with 3 rows and a 5-row source, 2 rows are added.
                    for (int i = tbl.Rows.Count; i < invData.Rows.Count; i++)
                    {
                        var dr = tbl.NewRow();
                        dr["stt_rec"] = Stt_rec;
                        dr["ma_ct"] = Ma_ct;
                        tbl.Rows.Add(dr);
                    }

                    continue;
                }

                if (invData == null)
                    continue;

                string colText = s[0];
                string colXml = s[1];

                if (tbl.Columns.Contains(colText) && invData.Columns.Contains(colXml))
                {
                    // Source row i is written to target row i for every source row.
                    for (int i = 0; i < invData.Rows.Count; i++)
                        tbl.Rows[i][colText] = GetValue(colText, tbl.Columns[colText].DataType, invData.Rows[i][colXml]);

                }

                // Runs after every mapping line of a section, not once per section, so these
                // columns are rewritten with the same values each time.
                foreach (var item in morecolumns)
                {
                    colText = item.Key;
                    colXml = item.Value;
                    if (tbl.Columns.Contains(colText) && invData.Columns.Contains(colXml))
                    {
                        for (int i = 0; i < invData.Rows.Count; i++)
                            tbl.Rows[i][colText] = GetValue(colText, tbl.Columns[colText].DataType, invData.Rows[i][colXml]);

                    }
                }
            }

            // Update stt_rec0
            if (!tbl.Columns.Contains("stt_rec0"))
                return;

            // Numbers all rows 1..n, replacing any stt_rec0 value written through GetValue.
            for (int i = 0; i < tbl.Rows.Count; i++)
                tbl.Rows[i]["stt_rec0"] =
                    string.Format(Var.M_FORMAT_STT_REC0, i + 1);
        }

        /// <summary>
        /// A file under Cust is used when present; otherwise the base path is returned, even if no
        /// file exists there.
        /// </summary>
        private static string GetMappingFilename(string name)
        {
            // custom?
            string filename = Path.Combine(Env.AppPath, Mapping_Path, string.Format(@"Cust\{0}.MAP", name));
            if (!File.Exists(filename))
                filename = Path.Combine(Env.AppPath, Mapping_Path, string.Format(@"{0}.MAP", name));

            return filename;
        }

        /// <summary>
        /// Column-name rules are checked before data types, and the first match wins, so a ma_thue
        /// column gets a string whatever its DataType is.
        /// </summary>
        public static object GetValue(string colname, Type datatype, object value)
        {
            if (colname.StartsWith("ma_thue", StringComparison.OrdinalIgnoreCase))
                return GetMa_thue(value.ToString());
            if (colname.StartsWith("thue_suat", StringComparison.OrdinalIgnoreCase))
                return GetThue_suat(value.ToString());
            if (colname.Equals("km_ck", StringComparison.OrdinalIgnoreCase))
                return GetKm(value.ToString());
            if (colname.Equals("stt_rec0", StringComparison.OrdinalIgnoreCase))
                return GetStt_rec0(value.ToString());
            if (datatype == typeof(DateTime))
                return ToDate(value.ToString());
            if (datatype == typeof(decimal))
                return ToDec(value.ToString());
            if (datatype == typeof(double))
                return (double)ToDec(value.ToString());
            return value;
        }

        /// <summary>
        /// Only the exact form yyyy-MM-dd is accepted; any other string gives DateTime.MinValue,
        /// the default TryParseExact leaves on failure.
        /// </summary>
        private static DateTime ToDate(string str)
        {
            DateTime d;
            bool ok = DateTime.TryParseExact(str, DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d);
            return d;
        }

        /// <summary>
        /// Empty or unparsable text gives 0.
        /// </summary>
        private static decimal ToDec(string str)
        {

            if (string.IsNullOrEmpty(str))
                return 0m;

            str = str.Replace(",", ".");
            decimal d;
            bool ok = decimal.TryParse(
                str, NumberStyles.Number, culture, out d);
            return d;
        }

        /// <summary>
        /// Spaces are removed and letters upper-cased before the trailing '%' is trimmed: " 10 %"
        /// becomes "10" before the lookup.
        /// </summary>
        internal static string GetMa_thue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            value = value.Trim().Replace(" ", "").ToUpper();
            return Dmthue.GetMa_thueMap(value.Trim('%'));
        }

        /// <summary>
        /// Takes the text after the last ':' and drops '%': "A: 8%" gives 8.
        /// </summary>
        private static decimal GetThue_suat(string value)
        {
            if (string.IsNullOrEmpty(value))
                return 0;

            string[] s = value.Split(':');
            string vat = s[s.Length - 1].Trim().ToUpper();
            vat = vat.Trim().Trim('%');
            decimal d = ToDec(vat);
            return d;
        }
        private static string GetKm(string value)
        {
            if (ds_km.Any(x => x == value))
                return "0";
            return value;
        }

        /// <summary>
        /// The argument is ignored; the result is the next value of the shared counter, formatted
        /// with Var.M_FORMAT_STT_REC0.
        /// </summary>
        private static string GetStt_rec0(string stt)
        {
            return string.Format(Var.M_FORMAT_STT_REC0, Stt++);
        }
    }
}
