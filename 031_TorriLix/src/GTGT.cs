/*
 * Produces output files from templates in two ways. GTGT.Save fills a line template and resolves
 * plain {code} placeholders through GetValue, which looks the code up in the table's ma_so01 and
 * ma_so02 columns. The nested PL.NQ43 methods instead write the template into a temp file, expand
 * each line containing "[ten_vt]" into one line per table row through string.Format, and hand the
 * temp file to Ult.CopyTo. SaveV2 also stretches the cell ranges on the two total lines to the row
 * count, and SaveV3 additionally writes column sums into them. All return "OK", "1", "2", "3" or
 * an exception message.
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
    public class GTGT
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
            // Returns "1" for an empty name or a missing folder before any file work.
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
                    // Only the first placeholder on a line is resolved; a code without a para_ or
                    // sys_ prefix is looked up in the table by GetValue.
                    var codes = regex_code.Matches(line);
                    if (codes.Count == 0)
                    {
                        contents.Add(line);
                        continue;
                    }
                    string code = codes[0].Groups["code"].Value;
                    if (code.StartsWith("para_", StringComparison.OrdinalIgnoreCase)) val = Ult.GetPara(para, code.Substring(5));
                    else if (code.StartsWith("sys_", StringComparison.OrdinalIgnoreCase)) val = Ult.GetSys(code.Substring(4));
                    else val = GetValue(tbl, code);
                    code = "{" + code + "}";
                    contents.Add(line.Replace(code, val));
                }
                // An IOException from a failed copy in SaveTo is returned as the message by the
                // catch.
                Ult.SaveTo(filename, contents.ToArray());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }

        /// <summary>
        /// Wraps the code in brackets and takes the first row whose trimmed ma_so01 or ma_so02
        /// equals it, ignoring case; no match returns "0". Example: code "22" becomes "[22]"; a row
        /// with ma_so02 "[22]" returns its thue, while a row with ma_so01 "[22]" returns its ds.
        /// </summary>
        static string GetValue(DataTable tbl, string ma_so)
        {
            ma_so = string.Format("[{0}]", ma_so);
            DataRow row = tbl.Rows.Cast<DataRow>().FirstOrDefault(x =>
                ma_so.Equals(x["ma_so01"].ToString().Trim(), StringComparison.OrdinalIgnoreCase) ||
                ma_so.Equals(x["ma_so02"].ToString().Trim(), StringComparison.OrdinalIgnoreCase));
            if (row == null) return "0";
            var maSo01 = row["ma_so01"].ToString().Trim();
            decimal amount = 0;
            // ma_so01 is tested first, so a row matching in both columns returns ds.
            if (ma_so.Equals(maSo01, StringComparison.OrdinalIgnoreCase)) amount = Data.ToDec(row["ds"]);
            else amount = Data.ToDec(row["thue"]);
            return amount.ToString("G29");
        }

        public class PL
        {
            public PL() { }
            public class NQ43
            {
                public static string Save(string filename, string template, DataTable tbl)
                {
                    return Save(filename, template, tbl, null);
                }
                /// <summary>
                /// Copies the template line by line into a temp file; each line containing
                /// "[ten_vt]" becomes a format string written once per table row, and other lines
                /// pass unchanged. The temp file is then copied to the target by Ult.CopyTo, which
                /// deletes it afterwards.
                /// </summary>
                public static string Save(string filename, string template, DataTable tbl, Dictionary<string, object> para)
                {
                    if (string.IsNullOrEmpty(filename) || !Directory.Exists(Path.GetDirectoryName(filename))) return "1";
                    StartupBase.SysObj.SynchroFile(@".\HTKK\Templates", template);
                    string template_path = Path.Combine(Env.AppPath, @"HTKK\Templates", template);
                    if (!File.Exists(template_path)) return "2";
                    if (tbl == null) return "3";
                    try
                    {
                        string content = "";
                        string tempFolder = Path.GetTempPath();
                        // The temp file takes the template's file name, so saves from the same
                        // template share this path.
                        string tempOutput = Path.Combine(tempFolder, Path.GetFileName(template_path));
                        using (StreamWriter sw = File.CreateText(tempOutput))
                        {
                            string[] lines = File.ReadAllLines(template_path);
                            foreach (var line in lines)
                            {
                                // Lines without "[ten_vt]" pass through, so the other bracketed
                                // names are filled only on a row line.
                                if (!line.Contains("[ten_vt]"))
                                {
                                    sw.WriteLine(line);
                                    continue;
                                }
                                // The bracketed names become format slots {0} to {4}; any other
                                // brace on the line must be doubled, or string.Format throws and
                                // the catch returns that message. "[thue_suat]" does not occur
                                // inside "[thue_suat2]", so the order of these replacements does
                                // not matter.
                                content = line.Replace("[ten_vt]", "{0}").Replace("[t_tien2]","{1}");
                                content = content.Replace("[thue_suat]","{2}").Replace("[thue_suat2]","{3}");
                                content = content.Replace("[thue_giam]","{4}");
                                // An empty table drops the row line from the output.
                                foreach (DataRow row in tbl.Rows)
                                {
                                    decimal t_tien2 = Data.ToDec(row["t_tien2"]);
                                    decimal thue_suat = Data.ToDec(row["thue_suat"]);
                                    decimal thue_suat2 = Data.ToDec(row["thue_suat2"]);
                                    decimal thue_giam = Data.ToDec(row["thue_giam"]);
                                    // Only the name is escaped through GetText; the numbers use
                                    // "G29", e.g. 10.00 prints "10".
                                    sw.WriteLine(string.Format(content, GetText(row["ten_vt"].ToString().Trim())
                                        , t_tien2.ToString("G29"), thue_suat.ToString("G29")
                                        , thue_suat2.ToString("G29"), thue_giam.ToString("G29")));
                                }
                            }
                        }
                        // The using block has closed the writer here, so the temp file is complete
                        // before it is copied; true makes CopyTo delete it afterwards.
                        Ult.CopyTo(tempOutput, filename, true);
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                    return "OK";
                }

                /// <summary>
                /// Works like Save, and also rewrites the fixed range attributes on the two total
                /// lines so that their end row follows the table's row count.
                /// </summary>
                public static string SaveV2(string filename, string template, DataTable tbl, Dictionary<string, object> para)
                {
                    if (string.IsNullOrEmpty(filename) || !Directory.Exists(Path.GetDirectoryName(filename))) return "1";
                    StartupBase.SysObj.SynchroFile(@".\HTKK\Templates", template);
                    string template_path = Path.Combine(Env.AppPath, @"HTKK\Templates", template);
                    if (!File.Exists(template_path)) return "2";
                    if (tbl == null) return "3";
                    try
                    {
                        (string, string) xml1 = ("CellID=\"D_19\" CellID2=\"O_18\""
                         , "CellID=\"G_19\" CellID2=\"AF_18\"");
                        int rowCount = tbl.Rows.Count;
                        // Example with 3 rows: cellIdEnd is "21" and cellId2End is "20", so
                        // "CellID=\"D_19\" CellID2=\"O_18\"" becomes "CellID=\"D_21\"
                        // CellID2=\"O_20\"". With no rows the ends are 18 and 17.
                        var cellIdEnd = GetNewCellIdXml(start: 19, rowCount: rowCount);
                        var cellId2End = GetNewCellIdXml(start: 18, rowCount: rowCount);
                        (string, string) xml2 = ("CellID=\"D_" + cellIdEnd + "\" CellID2=\"O_" + cellId2End + "\""
                         , "CellID=\"G_" + cellIdEnd + "\" CellID2=\"AF_" + cellId2End + "\"");

                        string content = "";
                        string tempFolder = Path.GetTempPath();
                        string tempOutput = Path.Combine(tempFolder, Path.GetFileName(template_path));
                        using (StreamWriter sw = File.CreateText(tempOutput))
                        {
                            string[] lines = File.ReadAllLines(template_path);
                            foreach (var line in lines)
                            {
                                // Total lines are tested first, so a total line is never expanded
                                // as a row line; the attribute text must match exactly, quotes and
                                // spaces included, or the line is written unchanged.
                                if (line.Contains("tongCongGiaTriHHDV")
                                    || line.Contains("tongCongThueGTGTDuocGiam"))
                                {
                                    // Item1 pairs the D/O attributes and Item2 the G/AF attributes
                                    // of source and target.
                                    var totalLine = line.Replace(xml1.Item1, xml2.Item1).Replace(xml1.Item2, xml2.Item2);
                                    sw.WriteLine(totalLine);
                                    continue;
                                }
                                else if (!line.Contains("[ten_vt]"))
                                {
                                    sw.WriteLine(line);
                                    continue;
                                }
                                else
                                {
                                    content = line.Replace("[ten_vt]", "{0}").Replace("[t_tien2]", "{1}");
                                    content = content.Replace("[thue_suat]", "{2}").Replace("[thue_suat2]", "{3}");
                                    content = content.Replace("[thue_giam]", "{4}");
                                    foreach (DataRow row in tbl.Rows)
                                    {
                                        decimal t_tien2 = Data.ToDec(row["t_tien2"]);
                                        decimal thue_suat = Data.ToDec(row["thue_suat"]);
                                        decimal thue_suat2 = Data.ToDec(row["thue_suat2"]);
                                        decimal thue_giam = Data.ToDec(row["thue_giam"]);
                                        sw.WriteLine(string.Format(content, GetText(row["ten_vt"].ToString().Trim())
                                            , t_tien2.ToString("G29"), thue_suat.ToString("G29")
                                            , thue_suat2.ToString("G29"), thue_giam.ToString("G29")));
                                    }
                                }
                            }
                        }
                        Ult.CopyTo(tempOutput, filename, true);
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                    return "OK";
                }

                /// <summary>
                /// Works like SaveV2, and also fills "[tong]" on each total line with the sum of
                /// one column over all rows.
                /// </summary>
                public static string SaveV3(string filename, string template, DataTable tbl, Dictionary<string, object> para)
                {
                    if (string.IsNullOrEmpty(filename) || !Directory.Exists(Path.GetDirectoryName(filename))) return "1";
                    StartupBase.SysObj.SynchroFile(@".\HTKK\Templates", template);
                    string template_path = Path.Combine(Env.AppPath, @"HTKK\Templates\" + template);
                    if (!File.Exists(template_path)) return "2";
                    if (tbl == null) return "3";
                    try
                    {
                        var xml_source1 = "CellID=\"D_19\" CellID2=\"O_18\"";
                        var xml_source2 = "CellID=\"G_19\" CellID2=\"AF_18\"";
                        int rowCount = tbl.Rows.Count;
                        var cellIdEnd = GetNewCellIdXml(start: 19, rowCount: rowCount);
                        var cellId2End = GetNewCellIdXml(start: 18, rowCount: rowCount);
                        string xml_target1 = "CellID=\"D_" + cellIdEnd + "\" CellID2=\"O_" + cellId2End + "\"";
                        string xml_target2 = "CellID=\"G_" + cellIdEnd + "\" CellID2=\"AF_" + cellId2End + "\"";

                        string content = "";
                        string tempFolder = Path.GetTempPath();
                        string tempOutput = Path.Combine(tempFolder, Path.GetFileName(template_path));
                        using (StreamWriter sw = File.CreateText(tempOutput))
                        {
                            string[] lines = File.ReadAllLines(template_path);
                            foreach (var line in lines)
                            {
                                if (line.Contains("tongCongGiaTriHHDV")
                                    || line.Contains("tongCongThueGTGTDuocGiam"))
                                {
                                    var s1 = line.Replace(xml_source1, xml_target1).Replace(xml_source2, xml_target2);
                                    // After "[tong]" becomes {0} the line goes through
                                    // String.Format, so any other brace on a total line must be
                                    // doubled.
                                    s1 = s1.Replace("[tong]", "{0}");
                                    // The line containing "tongCongGiaTriHHDV" sums t_tien2 and
                                    // the other total line sums thue_giam; e.g. t_tien2 values 100
                                    // and 250.50 give "350.5".
                                    var col = (s1.Contains("tongCongGiaTriHHDV")) ? "t_tien2" : "thue_giam";
                                    // Values are read with Data.ToDec, the same way as the row lines.
                                    s1 = String.Format(s1, tbl.Rows.Cast<DataRow>().Sum(x => Data.ToDec(x[col])).ToString("G29"));
                                    sw.WriteLine(s1);
                                    continue;
                                }
                                else if (!line.Contains("[ten_vt]"))
                                {
                                    sw.WriteLine(line);
                                    continue;
                                }
                                else
                                {
                                    content = line.Replace("[ten_vt]", "{0}").Replace("[t_tien2]", "{1}");
                                    content = content.Replace("[thue_suat]", "{2}").Replace("[thue_suat2]", "{3}");
                                    content = content.Replace("[thue_giam]", "{4}");
                                    foreach (DataRow row in tbl.Rows)
                                    {
                                        decimal t_tien2 = Data.ToDec(row["t_tien2"]);
                                        decimal thue_suat = Data.ToDec(row["thue_suat"]);
                                        decimal thue_suat2 = Data.ToDec(row["thue_suat2"]);
                                        decimal thue_giam = Data.ToDec(row["thue_giam"]);
                                        sw.WriteLine(string.Format(content, GetText(row["ten_vt"].ToString().Trim())
                                            , t_tien2.ToString("G29"), thue_suat.ToString("G29")
                                            , thue_suat2.ToString("G29"), thue_giam.ToString("G29")));
                                    }
                                }
                            }
                        }
                        Ult.CopyTo(tempOutput, filename, true);
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                    return "OK";
                }

                /// <summary>
                /// Gives the last row number when rows begin at start, e.g. start 19 with 5 rows
                /// gives "23".
                /// </summary>
                static string GetNewCellIdXml(int start, int rowCount)
                {
                    return (start + rowCount - 1).ToString();
                }


                /// <summary>
                /// Escapes text for XML; "&amp;" is replaced first so the entities added afterwards
                /// are not escaped again. Example: "A&amp;B&lt;1&gt;" gives
                /// "A&amp;amp;B&amp;lt;1&amp;gt;". Null or empty gives "".
                /// </summary>
                static string GetText(string str)
                {
                    if (string.IsNullOrEmpty(str)) return "";
                    str = str.Replace("&", "&amp;");
                    str = str.Replace("\"", "&quot;");
                    str = str.Replace("<", "&lt;");
                    str = str.Replace(">", "&gt;");
                    return str;
                }

                /// <summary>
                /// Same lookup as GTGT.GetValue: the bracketed code is matched against ma_so01,
                /// then ma_so02, returning ds or thue, or "0" when no row matches.
                /// </summary>
                static string GetValue(DataTable tbl, string ma_so)
                {
                    ma_so = string.Format("[{0}]", ma_so);
                    DataRow row = tbl.Rows.Cast<DataRow>().FirstOrDefault(x =>
                        ma_so.Equals(x["ma_so01"].ToString().Trim(), StringComparison.OrdinalIgnoreCase) ||
                        ma_so.Equals(x["ma_so02"].ToString().Trim(), StringComparison.OrdinalIgnoreCase));
                    if (row == null) return "0";
                    var maSo01 = row["ma_so01"].ToString().Trim();
                    decimal amount = 0;
                    if (ma_so.Equals(maSo01, StringComparison.OrdinalIgnoreCase)) amount = Data.ToDec(row["ds"]);
                    else amount = Data.ToDec(row["thue"]);
                    return amount.ToString("G29");
                }
            }
        }
    }
}
