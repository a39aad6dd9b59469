/*
 * Fills a text template with report values and writes the result to a chosen file. Save checks the
 * destination folder, calls SynchroFile for the template and confirms the template exists. It then
 * reads the template line by line: lines starting with '#' go to GenContent, which repeats them
 * once per table row, and each other line has its first {code} placeholder filled from the
 * parameter dictionary or Ult.GetSys. The collected lines are written through Ult.SaveTo. The
 * result is "OK", "1" for a bad path, "2" for a missing template, "3" for a null table, or an
 * exception message.
 */
using DalnoLio;
using static DalnoLio.Sys;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace TorriLix
{
    public class BVMT
    {
        /// <summary>
        /// Passes no parameters, so every {para_...} code becomes empty text through Ult.GetPara.
        /// </summary>
        public static string Save(string filename, string template, DataTable tbl)
        {
            return Save(filename, template, tbl, null);
        }
        public static string Save(string filename, string template, DataTable tbl, Dictionary<string, object> para)
        {
            // Path.GetDirectoryName gives the folder part of the target; returning "1" here
            // happens before any file is touched.
            if (string.IsNullOrEmpty(filename) || !Directory.Exists(Path.GetDirectoryName(filename))) return "1";
            StartupBase.SysObj.SynchroFile(@".\HTKK\Templates", template);
            string template_path = Path.Combine(Env.AppPath, @"HTKK\Templates", template);
            // The existence check runs only after the SynchroFile call for the same template name.
            if (!File.Exists(template_path)) return "2";
            if (tbl == null) return "3";
            string val = "";
            // The named group takes the word characters between braces, e.g. "{para_mst}" yields
            // the code "para_mst"; braces around other characters are left as text.
            Regex regex_code = new Regex(@"{(?<code>\w+)}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var contents = new List<string>();
            try
            {
                var lines = File.ReadAllLines(template_path);
                foreach (var line in lines)
                {
                    // A leading '#' marks a row line; it is expanded per row and is never written
                    // as it stands.
                    if (line.StartsWith("#"))
                    {
                        GenContent(tbl, contents, line);
                        continue;
                    }
                    var codes = regex_code.Matches(line);
                    if (codes.Count == 0)
                    {
                        contents.Add(line);
                        continue;
                    }
                    // Only the first placeholder on a line is replaced. A code without a para_ or
                    // sys_ prefix becomes empty text, as unknown codes do on a row line.
                    string code = codes[0].Groups["code"].Value;
                    // Substring(5) drops the prefix, e.g. "{PARA_mst}" looks up the key "mst"
                    // without regard to case.
                    if (code.StartsWith("para_", StringComparison.OrdinalIgnoreCase)) val = Ult.GetPara(para, code.Substring(5));
                    else if (code.StartsWith("sys_", StringComparison.OrdinalIgnoreCase)) val = Ult.GetSys(code.Substring(4));
                    else val = "";
                    // Replace swaps every copy of this same placeholder on the line; a different
                    // placeholder later on the line stays as literal text.
                    code = "{" + code + "}";
                    contents.Add(line.Replace(code, val));
                }
                // Nothing is written unless every line was built; an IOException from SaveTo on a
                // failed copy becomes the returned message through the catch below.
                Ult.SaveTo(filename, contents.ToArray());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }
        /// <summary>
        /// Strips the '#', finds the placeholders once, then builds one output line per row by
        /// replacing each placeholder with a value from that row. Codes are compared in upper case,
        /// so "{sl}" and "{SL}" both read so_luong, and unknown codes become empty. An empty table
        /// adds no line. Example: "#{MA_HH};{SL}" with ma_vtbvmt " A1 " and so_luong 2.50 gives
        /// "A1;2.5".
        /// </summary>
        static void GenContent(DataTable tbl, List<string> contents, string line)
        {
            Regex regex_code = new Regex(@"{(?<code>\w+)}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            line = line.Substring(1);
            var codes = regex_code.Matches(line);
            foreach (DataRow row in tbl.Rows)
            {
                string row_line = line;
                for (int i = 0; i < codes.Count; i++)
                {
                    string val = "";
                    string code = codes[i].Groups["code"].Value;
                    switch (code.ToUpper())
                    {
                        case "MA_HH": val = row["ma_vtbvmt"].ToString().Trim(); break;
                        case "TEN_HH": val = row["ten_vtbvmt"].ToString().Trim(); break;
                        case "DVT": val = row["dvt"].ToString().Trim(); break;
                        case "SL": val = ToStringValue(row["so_luong"]); break;
                        case "TL": val = ToStringValue(row["tl_tinh_thue"]); break;
                        case "MUC_THUE": val = ToStringValue(row["muc_thue"]); break;
                        case "TIEN_THUE": val = ToStringValue(row["thue_bvmt"]); break;
                    }
                    code = "{" + code + "}";
                    row_line = row_line.Replace(code, val);
                }
                contents.Add(row_line);
            }
        }

        /// <summary>
        /// A cell becomes a decimal printed with "G29", which drops trailing zeros, e.g. 3.000
        /// gives "3"; a null reference gives "0".
        /// </summary>
        static string ToStringValue(object val)
        {
            if (val == null) return "0";
            var v = Data.ToDec(val);
            return v.ToString("G29");
        }
    }
}
