using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace SysLib
{
    /// <summary>
    /// Environment of the running program: its names, the SysObject it works with (the one it
    /// created or the one RemotingClient reached) and the SQL calls that go through it.
    /// </summary>
    public static class SysEnv
    {
        public static SysObject Current;

        public static string AppName
        {
            get { Assembly a = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(); return a.GetName().Name; }
        }
        public static string AppCode { get { return AppName; } }
        public static string MsgTitle { get { return AppName; } }
        public static string cskhname { get { return AppName; } }

        /// <summary>SQL text goes to SysObject.SqlLog while the SQL log is on.</summary>
        public static bool DEBUGSQL { get { return Current != null && Current.isEnableSqlLog; } }

        /// <summary>Separator between entries of the SQL log.</summary>
        public static readonly string SharpLine = "--" + new string('#', 60) + "\r\n";

        /// <summary>Server of the current connection.</summary>
        public static string MIMA { get { return Builder().DataSource; } }
        /// <summary>Database of the current connection.</summary>
        public static string SystemString { get { return Builder().InitialCatalog; } }

        static SqlConnectionStringBuilder Builder()
        {
            return new SqlConnectionStringBuilder(Current == null ? "" : Current.DEFAULT_CONNECTION_STRING ?? "");
        }

        public static string Base64ToString(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>DES with the first 8 bytes of SmEncrypt's character key as key and IV; "" stays "".</summary>
        public static string DecryptDES(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            byte[] key = Encoding.ASCII.GetBytes(SmEncrypt.cDESkey.Substring(0, 8));
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider { Key = key, IV = key })
            {
                byte[] data = Convert.FromBase64String(s);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static DataSet ExecuteDataset(SqlCommand cmd) { return Current.ExcuteReader(cmd); }
        public static int ExecNonQuery(string sql) { return Current.ExcuteNonQuery(new SqlCommand(sql)); }
    }

    /// <summary>Texts of the messages that SysObject shows or returns, by number.</summary>
    internal static class Msg
    {
        static readonly Dictionary<int, string> texts = new Dictionary<int, string>
        {
            { 1027, "{0}{1}" },
            { 1059, "執行成功！異動筆數:{0}" },
            { 1066, "執行失敗！" },
            { 1075, "BulkCopy: {0}" },
        };

        internal static string GetMsg(int id)
        {
            string s;
            return texts.TryGetValue(id, out s) ? s : id.ToString();
        }

        /// <summary>Number and text of each SQL Server error, one per line.</summary>
        internal static string GetMsg(SqlException ex)
        {
            return string.Join(Environment.NewLine, ex.Errors.Cast<SqlError>().Select(e => string.Format("{0}: {1}", e.Number, e.Message)));
        }
    }

    internal static class Messages
    {
        internal const string MSG0062 = "01: Không tìm thấy mã số thuế";
    }

    /// <summary>Line breaking of long texts for message boxes.</summary>
    internal static class CH
    {
        internal static string Stringwrap(string s, int width = 100)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in (s ?? "").Split('\n'))
            {
                string rest = line.TrimEnd('\r');
                while (rest.Length > width)
                {
                    int cut = rest.LastIndexOf(' ', width);
                    if (cut <= 0) cut = width;
                    sb.AppendLine(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart();
                }
                sb.AppendLine(rest);
            }
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>Names and texts of the bulk-copy column check (SysObject.SqlString(DataTable, SqlBulkCopy)).</summary>
    internal static class Variable
    {
        internal const string BulkClient = "sv_GetTableColumns";
        internal const string slCode = "@table_name";
        internal const string CvError = " : no data ";
        internal const string CvSuccessfully = " : OK ";
        /// <summary>{0} column, {1} longest value, {2} index in the table's columns (-1 = absent), {3} time.</summary>
        internal const string GetError = "\r\n{0}: length {1} > MaxLength (column {2}) {3}";
    }

    /// <summary>The session's working date (option m_date).</summary>
    public static class Session
    {
        public static string Value = "";
        public static void SetValue(string value) { Value = value; }
    }

    /// <summary>Class and method of the tax-information web service.</summary>
    internal static class Menu
    {
        internal const string Mst2023ws = "Mst2023ws";
    }

    internal static class MstProc
    {
        /// <summary>Tax codes whose status is refreshed.</summary>
        internal static SqlCommand Mst005 { get { return c_Rs.GetCommand("MST.SEL_LIST"); } }
    }

    /// <summary>Web service addresses; the application setting points them at a host.</summary>
    internal static class SysApis
    {
        /// <summary>{0} application, {1} service.</summary>
        internal static string Svctaxinfo2023ws
        {
            get { return ConfigurationManager.AppSettings["Svctaxinfo2023ws"] ?? "http://localhost/{0}/{1}.asmx"; }
        }
    }

    internal static class SysLogs
    {
        internal static void WriteQuery(string query)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, query));
        }
    }

    /// <summary>One report request: the form to show, its data and its named values.</summary>
    [Serializable]
    public class ReportArgs
    {
        public string FormName;
        public DataSet Data;
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        public void Add(string name, string value) { Values[name] = value; }
    }

    /// <summary>Keeps the leases of the remote objects a module holds, and gives the machine's MAC addresses.</summary>
    public class MyClientSponsor : ClientSponsor
    {
        public static string[] GetMACAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(m => m != "")
                .ToArray();
        }
    }
}

namespace SysLib.CustomException
{
    public static class MessageUtil
    {
        public static MessageBoxResult ShowError(string message)
        {
            return MessageBox.Show(message, SysEnv.MsgTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
