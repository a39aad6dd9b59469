using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using GarviDor;

namespace DalnoLio
{
    /// <summary>
    /// Base of every module's StartUp. Holds what the launcher hands on to a module (the shared
    /// SysObject, language, menu id, options) and the helpers the programs call on it.
    /// </summary>
    public class StartupBase
    {
        /// <summary>Shared system object; the hosts set it by reflection (GetField("SysObj")).</summary>
        public static SysLib.SysObject SysObj;
        /// <summary>Language of the session: "V" Vietnamese, anything else English.</summary>
        public static string M_LAN = "V";
        public static string Menu_Id = "";
        public static string Namespace = "";
        /// <summary>Voucher type of the running command: the ma_ct of its command row, "" without one.</summary>
        public static string Ma_ct
        {
            get { DataRow row = GetCommandRow(Menu_Id); return row == null ? "" : row["ma_ct"].ToString().Trim(); }
        }
        public static bool IsDebug = false;
        public static bool IsDoWaiting = true;
        public static bool IsAlternateLayout = false;
        /// <summary>Options the launcher has loaded; Sys.Option reads them first.</summary>
        public static Dictionary<string, object> Options = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static bool IsVie { get { return "V".Equals(M_LAN); } }
        public static string M_MA_NT0 { get { return Sys.Option["M_MA_NT0"].ToString().Trim(); } }
        public static string ApplicationPath { get { return Sys.Env.AppPath; } }

        /// <summary>Runs the module; each module's StartUp overrides it.</summary>
        public virtual void Run()
        {
        }

        /// <summary>
        /// Entry point that the 015/022 hosts call by reflection on a module's StartUp: the first
        /// argument is the menu id; then the module runs.
        /// </summary>
        public void FastLoader(string[] args)
        {
            if (args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0])) Menu_Id = args[0];
            Run();
        }

        public static DataSet ExecuteDataSet(SqlCommand command)
        {
            return Sql.ExcuteReader(command);
        }

        public static DataSet ExecuteDataSet(SqlCommand command, bool noError)
        {
            return Sql.ExcuteReader(command, noError);
        }

        public static DataSet ExecuteDataSet(string commandText)
        {
            return Sql.ExcuteReader(new SqlCommand(commandText));
        }

        public static DataSet I_SQLReadTable(SqlCommand command)
        {
            return Sql.ExcuteReader(command);
        }

        public static int I_SQLExecuteNonQuery(SqlCommand command)
        {
            return Sql.ExcuteNonQuery(command);
        }

        public static object ToReadExecuteScalar(SqlCommand command)
        {
            return Sql.ExcuteScalar(command);
        }

        public static MessageBoxResult ShowMessage(int id, string text, MessageBoxButton buttons, MessageBoxImage icon)
        {
            return ExMessageBox.Show(id, text, buttons, icon);
        }

        public static MessageBoxResult ShowMessage(int id, string text, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            return ExMessageBox.Show(id, text, buttons, icon, defaultButton);
        }

        public static MessageBoxResult GMessageBox(int id, string text, MessageBoxButton buttons, MessageBoxImage icon)
        {
            return ExMessageBox.Show(id, text, buttons, icon);
        }

        public static PaswordSetting GetPasswordPolicy()
        {
            return PaswordSetting.Setting;
        }

        public static void LogError(Exception ex)
        {
            ErrorLog.WriteToLogFile(Namespace, ex.ToString());
        }

        /// <summary>Makes the session culture the thread's culture, as the reports expect.</summary>
        public static void RefreshCulture()
        {
            if (SysObj == null || SysObj.SysCultureInfo == null) return;
            Thread.CurrentThread.CurrentCulture = SysObj.SysCultureInfo;
            CultureInfo.DefaultThreadCurrentCulture = SysObj.SysCultureInfo;
        }

        /// <summary>Drops the cached option, variable and password values so they are read again.</summary>
        public static void RefreshUserInfo()
        {
            Sys.Reset();
        }

        public static bool IsDisplayUserName()
        {
            return Sys.Option["M_DISPLAY_USER"].ToString().Trim() == "1";
        }

        public static string GetMenuName(string menuId)
        {
            DataRow row = GetCommandRow(menuId);
            if (row == null) return "";
            return (IsVie ? row["bar"] : row["bar2"]).ToString().Trim();
        }

        /// <summary>
        /// Window title of the module host SmProcess.exe: a host carries the title it was started with,
        /// its own file name, and modules are handed to it by this title.
        /// </summary>
        public static string GetModuleTitle()
        {
            return "SmProcess";
        }

        /// <summary>Window title of the 32-bit module host SmProcess86.exe, which runs the commands marked x86.</summary>
        public static string GetMainTitle()
        {
            return "SmProcess86";
        }

        /// <summary>Shows the text in the title of the running program's main window.</summary>
        public static void SetStatusText(string text)
        {
            if (Application.Current != null && Application.Current.MainWindow != null) Application.Current.MainWindow.Title = text;
        }

        public static object File2Str(string path, string fileName)
        {
            string file = Path.Combine(path, fileName);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public static void Str2File(string path, string fileName, string text)
        {
            File.WriteAllText(Path.Combine(path, fileName), text);
        }

        /// <summary>The command row of a menu id among the user's commands, or null.</summary>
        public static DataRow GetCommandRow(string menuId)
        {
            if (SysObj == null || SysObj.CommandInfo == null) return null;
            DataRow[] rows = SysObj.CommandInfo.Select(string.Format("menu_id = '{0}'", (menuId ?? "").Replace("'", "''")));
            return rows.Length > 0 ? rows[0] : null;
        }
    }
}
