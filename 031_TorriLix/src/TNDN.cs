/*
 * Fills a line template with amounts from a table keyed by ma_so and writes the result to a chosen
 * file. Save checks the destination folder and template, replaces the first {code} on each line
 * from the parameter dictionary, Ult.GetSys or GetValue, and passes the lines to Ult.SaveTo. It
 * returns "OK", "1", "2", "3" or an exception message.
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
    public class TNDN
    {
        /// <summary>
        /// Passes no parameters, so {para_...} codes become empty text.
        /// </summary>
        public static string Save(string filename, string template, DataTable tbl)
        {
            return Save(filename, template, tbl, null);
        }
        public static string Save(string filename, string template, DataTable tbl, Dictionary<string, object> para)
        {
            if (string.IsNullOrEmpty(filename) || !Directory.Exists(Path.GetDirectoryName(filename))) return "1";
            StartupBase.SysObj.SynchroFile(@".\HTKK\Templates", template);
            string template_path = Path.Combine(Env.AppPath, @"HTKK\Templates", template);
            if (!File.Exists(template_path)) return "2";
            if (tbl == null) return "3";
            string val = "";
            Regex regex_code = new Regex(@"{(?<code>\w+)}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var contents = new List<string>();
            try
            {
                var lines = File.ReadAllLines(template_path);
                foreach (var line in lines)
                {
                    var codes = regex_code.Matches(line);
                    if (codes.Count == 0)
                    {
                        contents.Add(line);
                        continue;
                    }
                    // Only the first placeholder on a line is filled; any other placeholder on it
                    // stays as text.
                    string code = codes[0].Groups["code"].Value;
                    if (code.StartsWith("para_", StringComparison.OrdinalIgnoreCase)) val = Ult.GetPara(para, code.Substring(5));
                    else if (code.StartsWith("sys_", StringComparison.OrdinalIgnoreCase)) val = Ult.GetSys(code.Substring(4));
                    else val = GetValue(tbl, code);
                    code = "{" + code + "}";
                    contents.Add(line.Replace(code, val));
                }
                // A failed copy in SaveTo throws, and the catch returns its message.
                Ult.SaveTo(filename, contents.ToArray());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }
        /// <summary>
        /// Unlike GTGT, the code is compared without brackets against the trimmed ma_so column,
        /// ignoring case, and the first matching row's tien is returned; no match gives "0".
        /// Example: "{ct01}" matches a row with ma_so " CT01 " and returns its tien.
        /// </summary>
        static string GetValue(DataTable tbl, string ma_so)
        {
            // Formatting with "{0}" leaves the code unchanged.
            ma_so = string.Format("{0}", ma_so);
            DataRow row = tbl.Rows.Cast<DataRow>().FirstOrDefault(x => {
                var val = x["ma_so"].ToString().Trim();
                // Rows with a blank ma_so never match.
                if (val == "") return false;
                return ma_so.Equals(val, StringComparison.OrdinalIgnoreCase);
            });
            if (row == null) return "0";
            decimal amount = 0;
            amount = Data.ToDec(row["tien"]);
            return amount.ToString("G29");
        }
    }
}
