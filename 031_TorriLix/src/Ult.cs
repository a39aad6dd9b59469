/*
 * Writes output files and supplies values for template placeholders. SaveTo and CopyTo put content
 * at the destination by writing copy.bat into the temp folder, running it (with the "runas" verb
 * from Windows Vista on) and checking its exit code; SaveTo first writes the lines to a temp file
 * of its own. GetPara and GetSys resolve {para_...} and {sys_...} codes, and GetValue maps a cell
 * to output text by a flag.
 */
using DalnoLio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace TorriLix
{
    class Ult
    {
        internal static void SaveTo(string filename, string[] contents)
        {
            string tempFolder = Path.GetTempPath();
            // GetTempFileName creates an empty, uniquely named file that receives the lines.
            string temp = Path.GetTempFileName();
            // Encoding.UTF8 writes a byte order mark ahead of the lines.
            File.WriteAllLines(temp, contents, Encoding.UTF8);

            // Each call rewrites the same copy.bat in the temp folder.
            string tempbat = Path.Combine(tempFolder, "copy.bat");
            StreamWriter sw = new StreamWriter(tempbat);
            // StreamWriter writes UTF-8 by default, and chcp 65001 switches the console to UTF-8
            // so non-ASCII paths on the next line are read as written.
            sw.WriteLine("chcp 65001 >nul");
            sw.WriteLine("copy \"" + EscapeBatchPath(temp) + "\" \"" + EscapeBatchPath(filename) + "\"");
            // Hands copy's error level back as the process exit code, which is read after
            // WaitForExit.
            sw.WriteLine("Exit %errorlevel%");
            sw.Close();

            Process process = new Process();
            process.StartInfo.FileName = tempbat;
            // The "runas" verb asks Windows to run the batch file elevated, which can show a
            // consent prompt; declining it makes Start throw.
            if (IsWinVistaOrHigher()) process.StartInfo.Verb = "runas";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();
            process.WaitForExit();
            int exitCode = process.ExitCode;
            // The temp file is deleted whether or not the copy succeeded, before any exception is
            // thrown.
            if (File.Exists(temp)) File.Delete(temp);
            if (exitCode != 0) throw new IOException("Copy to " + filename + " failed with exit code " + exitCode + ".");
        }
        /// <summary>
        /// Same batch copy for an existing file; deltempfile decides whether that file is removed
        /// after the run.
        /// </summary>
        internal static void CopyTo(string tempfile, string filename, bool deltempfile)
        {
            string tempFolder = Path.GetTempPath();
            string tempbat = Path.Combine(tempFolder, "copy.bat");
            StreamWriter sw = new StreamWriter(tempbat);
            sw.WriteLine("chcp 65001 >nul");
            sw.WriteLine("copy \"" + EscapeBatchPath(tempfile) + "\" \"" + EscapeBatchPath(filename) + "\"");
            sw.WriteLine("Exit %errorlevel%");
            sw.Close();

            Process process = new Process();
            process.StartInfo.FileName = tempbat;
            if (IsWinVistaOrHigher()) process.StartInfo.Verb = "runas";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();
            process.WaitForExit();
            int exitCode = process.ExitCode;
            if (deltempfile && File.Exists(tempfile)) File.Delete(tempfile);
            if (exitCode != 0) throw new IOException("Copy to " + filename + " failed with exit code " + exitCode + ".");
        }
        /// <summary>
        /// Doubles each % so the batch file does not expand it as a variable, e.g. "a%b" becomes
        /// "a%%b".
        /// </summary>
        static string EscapeBatchPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            return path.Replace("%", "%%");
        }
        /// <summary>
        /// Major version 6 is Windows Vista; later versions report 6 or more.
        /// </summary>
        static bool IsWinVistaOrHigher()
        {
            OperatingSystem OS = Environment.OSVersion;
            return (OS.Version.Major >= 6);
        }
        /// <summary>
        /// Returns "" unless type trims to "1". With flag "1", a null, DBNull or blank value gives
        /// "0", a decimal is printed with no decimals, e.g. 12.6 gives "13", and any other value is
        /// returned unchanged as an object.
        /// </summary>
        internal static object GetValue(object value, object type)
        {
            if (type is DBNull || type == null ||
                type.ToString().Trim() != "1") return ""; // no update
            if (value is DBNull || value == null || value.ToString().Trim() == "") return "0";
            if (value is decimal) return ((decimal)value).ToString("0");
            return value;
        }
        /// <summary>
        /// Keys are matched ignoring case; a missing key yields the default pair whose Value is
        /// null, so it returns "" just as for a null value.
        /// </summary>
        internal static string GetPara(Dictionary<string, object> para, string name)
        {
            if (para == null) return "";
            var a = para.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (a.Value == null) return "";
            return a.Value.ToString();
        }
        /// <summary>
        /// ToUpper makes the name case-insensitive; only "NGAYKY" is known and gives today's date
        /// as day/month/year, and any other name gives "".
        /// </summary>
        internal static string GetSys(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            name = name.ToUpper();
            switch (name)
            {
                // The es-ES culture with useUserOverride false keeps the "/" separator fixed
                // regardless of user settings.
                case "NGAYKY": return DateTime.Today.ToString("dd/MM/yyyy", new CultureInfo("es-ES", false));
            }
            return "";
        }
    }
}
