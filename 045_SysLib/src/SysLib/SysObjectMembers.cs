using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SysLib
{
    /// <summary>
    /// Members that the fragments and the other parts call on SysObject. All SQL goes through the
    /// one pooled executor of SysObject.cs (AvailableConnectionNo, ExcuteReader).
    /// </summary>
    public partial class SysObject
    {
        private readonly Dictionary<string, object> dataStore = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static int keySeed = 0;

        /// <summary>Set when the system variable UseStopWatch is "1".</summary>
        public bool UseStopWatch;

        /// <summary>1 while the licence state holds its licensed bit.</summary>
        public int Result { get { return GetLicState(); } }

        #region connection pool
        public string ConnectionString { get { return DEFAULT_CONNECTION_STRING; } }
        string getConnectString() { return ConnectionString; }
        // The slot found is marked busy under the same lock, so two callers cannot get one slot.
        int getQconnect() { lock (this) { int n = AvailableConnectionNo(); QConnectStatus[n] = 1; return n; } }
        int QConnectNext() { return getQconnect(); }
        #endregion

        #region commands and execution
        public SqlCommand SqlCmd(string name) { return c_Rs.GetCommand(name); }
        SqlCommand GetDataSQLServerCommand(string name) { return c_Rs.GetCommand(name); }
        DataSet GetDataSQLServer(SqlCommand cmd) { return ExcuteReader(cmd); }
        DataSet Service(SqlCommand cmd) { return ExcuteReader(cmd); }
        object SQLData(SqlCommand cmd) { return ExcuteScalar(cmd); }
        bool IsLogCopy { get { return isEnableSqlLog; } }

        string LogText(SqlCommand cmd) { return SqlString(cmd); }
        string ToString(SqlCommand cmd) { return SqlString(cmd); }
        static string CommandToString(SysObject sys, DataTable tb, SqlBulkCopy bulk) { return sys.SqlString(tb, bulk); }
        #endregion

        #region session values

        string GetSessionValue(string name)
        {
            object v;
            return sessionFlags.TryGetValue(name, out v) && v != null ? v.ToString() : "";
        }

        /// <summary>System values (SystemIniFile, counters); names are matched without case.</summary>
        public object GetData(string name)
        {
            object v;
            return dataStore.TryGetValue(name, out v) ? v : null;
        }
        static void SetData(SysObject sys, string name, object value) { sys.dataStore[name] = value; }
        static void SetUserData(SysObject sys, string name, object value) { sys.dataStore[name] = value; }
        /// <summary>Shows a user counter in the main window's system state.</summary>
        static void SetUserCount(SysObject sys, string name, int count) { sys.SetState(name, count); }
        static void UpdateStopWatch(SysObject sys, string value) { sys.UseStopWatch = (value ?? "").Trim() == "1"; }

        /// <summary>Shows the licence state in the main window's system state.</summary>
        void StaState() { SetState("LicState", GetLicState()); }

        void InitCommandTemplate(string Language) { UpdateCommand(Language, 1); }

        static DataTable s_GetStructor(DataTable dt) { return dt == null ? null : dt.Clone(); }
        #endregion

        #region members called by other parts
        public int GetDatabaseFieldLength(string fieldName)
        {
            if (FieldLengthInfo == null) UpdateDatabaseFieldLength();
            int i = FieldLengthInfo.DefaultView.Find(fieldName);
            if (i < 0) return 0;
            int len;
            int.TryParse(FieldLengthInfo.DefaultView[i]["CHARACTER_MAXIMUM_LENGTH"].ToString(), out len);
            return len;
        }

        public void SynchroFile(string sPath, string sFileName)
        {
            SynchroFile(sPath, sFileName, GetFileHash(sPath, sFileName));
        }

        string GetFileHash(string sPath, string sFileName)
        {
            return DmfileInfo.AsEnumerable()
                .Where(r => r.Field<string>("dirpath") == sPath && r.Field<string>("filename") == sFileName)
                .Select(r => r.Field<string>("HashCode"))
                .FirstOrDefault();
        }

        public DataTable GetDmdmInfo(string ma_dm)
        {
            DataRowView[] drvs = DmdmInfo.DefaultView.FindRows(ma_dm);
            if (drvs.Length == 0) return SysUtils.CloneTable(DmdmInfo);
            return drvs.Select(dr => dr.Row).CopyToDataTable();
        }

        public void RegisterClientID(int processId)
        {
            lock (SysClient) if (!SysClient.Contains(processId)) SysClient.Add(processId);
        }

        public void UnRegisterClientID(int processId)
        {
            lock (SysClient) SysClient.Remove(processId);
        }

        /// <summary>Number format with the given digits after the point, kept as a system variable.</summary>
        public void SetNumberFormat(string name, object digits)
        {
            SetSysvar(name, NumberFormat(Convert.ToInt32(digits)));
        }

        /// <summary>Display format (positive;negative;zero shown blank), kept as an option.</summary>
        public void SetDisplayFormat(string name, object digits)
        {
            string f = NumberFormat(Convert.ToInt32(digits));
            SetOption(name, f + ";-" + f + ";\"\"");
        }

        static string NumberFormat(int digits)
        {
            return digits > 0 ? "#,##0." + new string('0', digits) : "#,##0";
        }

        public void SetParameters(string[] names, string[] values)
        {
            for (int i = 0; i < names.Length && i < values.Length; i++) AddOption(names[i], values[i]);
        }

        /// <summary>Records the value of an option, as AddOption does (the program about to start under its option name).</summary>
        public void natExecShell(string name, string value)
        {
            AddOption(name, value);
        }

        public void natExecShell(string fileName, string arguments, string workingDirectory)
        {
            Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = true });
        }

        /// <summary>The registration table; null until the launcher has read it.</summary>
        public DataTable GetRegTable() { return RegInfo; }

        /// <summary>The registration table that the licence check stored (RegInfo); null when there is none.</summary>
        public DataTable GetLicenseInfo() { return RegInfo; }

        /// <summary>Reads a value of the current unit's settings (option, else system variable).</summary>
        public object GetSetting(string name)
        {
            object v = GetOption(name);
            return v == null || v.ToString() == "" ? GetSysVar(name) : v;
        }

        public void SetReportPath(string path) { SetSysvar("M_REPORT_PATH", path); }

        /// <summary>Keeps a value of the session under its name (read back by GetData), as the launcher keeps it in its settings.</summary>
        public void Action(string name, string value)
        {
            SetData(this, name, value);
        }

        /// <summary>Appends a line "name=value" to the SQL log.</summary>
        public void WriteLine(string name, string value)
        {
            SqlLog += string.Format("{0}{1}={2}", SqlLog == "" ? "" : Environment.NewLine, name, value);
        }
        /// <summary>Loads the session's tables after login: catalogues, unit, commands, files.</summary>
        public void Initialize()
        {
            // UpdateInfo2 clears the system variables; those the launcher set before (M_REPORT_PATH, the
            // values of LoadStartupData) keep their values.
            Dictionary<string, object> kept = new Dictionary<string, object>(sessionFlags);
            UpdateInfo2();
            foreach (KeyValuePair<string, object> flag in kept) sessionFlags[flag.Key] = flag.Value;
            UpdateInfo();
            UpdateDmdvcs();
            UpdateDmFile();
        }

        /// <summary>Reloads the commands of the current unit.</summary>
        public void Get_Lan() { UpdateInfo(); }

        /// <summary>Reloads the commands in the given language and mode (see UpdateCommand).</summary>
        public void Get_Lan(string Language, int UpdateMode) { UpdateCommand(Language, UpdateMode); }

        /// <summary>Local settings of the program, kept in Config.xml beside it.</summary>
        public DataTable ConfigInfo;

        public void SaveConfig()
        {
            if (ConfigInfo != null) ConfigInfo.WriteXml(Path.Combine(M_StartUp_Path, "Config.xml"), XmlWriteMode.WriteSchema);
        }

        public void InitConfig()
        {
            string file = Path.Combine(M_StartUp_Path, "Config.xml");
            if (!File.Exists(file)) return;
            DataTable dt = new DataTable();
            dt.ReadXml(file);
            ConfigInfo = dt;
        }
        #endregion
    }
}
