// The report server's small helpers: company information and file checks (Lib), stored-procedure calls
// (clsCommon), report folders (Drive), text checks (Misc), the font-setting text (Conversion), the string
// extension ToDr and the user settings (Properties.Settings).
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using DalnoLio;

namespace SysReport
{
    internal static class Lib
    {
        /// <summary>The company information of the unit (registration, options and the unit's own row).</summary>
        internal static ComInfo GetComInfo(string ma_dvcs) => Sys.RegInfo.LoadReginfo(ma_dvcs);

        internal static bool IsExistFileName(string fileName) => File.Exists(fileName);
    }

    internal static class clsCommon
    {
        internal static SqlCommand CreateSqlCommandProcStoreEx(string procedureName)
        {
            SqlCommand command = new SqlCommand(procedureName);
            command.CommandType = CommandType.StoredProcedure;
            return command;
        }

        internal static DataSet execCommandGetDataSet(SqlCommand command) => StartupBase.SysObj.ExcuteReader(command);

        /// <summary>The file's hash in the form the template table keeps it (MD5, 32 lowercase hex digits).</summary>
        internal static string GetFileHash(string fileName) => Sys.Data.GetMD5HashFromFile(fileName);
    }

    internal static class Drive
    {
        /// <summary>
        /// Joins a folder and a subfolder into a folder path that ends with the separator, so a file name can be
        /// appended to it directly (GetPathTemplateReport does so for the additional templates).
        /// </summary>
        internal static string CombinePath(string folder, string subFolder)
        {
            string path = Path.Combine(folder ?? "", (subFolder ?? "").TrimStart('\\', '/'));
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }
    }

    internal static class Misc
    {
        internal static bool IsNotNullOrEmptyOrWhiteSpace(string text) => !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>The report-font setting is kept as "name;size".</summary>
    internal static class Conversion
    {
        internal static string GetTypeString(ref float value) => value.ToString();

        internal static string GetAdmString(string name, string separator, string value) => string.Concat(name, separator, value);
    }

    internal static class StringExtensions
    {
        /// <summary>The text without surrounding spaces; null reads as "".</summary>
        internal static string ToDr(this string text) => (text ?? "").Trim();
    }
}

namespace SysReport.Properties
{
    /// <summary>The report server's user settings, saved in the user's configuration file.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>The preview font, "name;size".</summary>
        [UserScopedSetting]
        [DefaultSettingValue("Tahoma;10")]
        public string ReportFont
        {
            get { return (string)this["ReportFont"]; }
            set { this["ReportFont"] = value; }
        }

        /// <summary>Whether printed reports carry the watermark text.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowWatermark
        {
            get { return (bool)this["ShowWatermark"]; }
            set { this["ShowWatermark"] = value; }
        }
    }
}
