/*
 * Holds one application-wide environment object: a date culture, the startup folder, cached
 * DataTables, UI hooks into the main window and a fixed pool of SQL connections for running
 * queries. Creating an instance makes it the one SysEnv.Current points to. Queries go from the
 * public ExcuteReader overloads into ExecuteDataSetWithOptions, which reserves a pool slot through
 * AvailableConnectionNo, opens that slot's connection on first use, fills a DataSet and then frees
 * the slot. nQConnection must be assigned before any query, because that setter allocates the pool
 * and status arrays. SQL logging and main-window updates go through reflection and are posted to
 * the window's dispatcher at idle priority.
 */
using System;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Media.Animation;
using System.IO.Compression;

namespace SysLib
{
    public partial class SysObject : MarshalByRefObject, IDisposable
    {

        public string DEFAULT_CONNECTION_STRING;
        public int M_Fast_Loader = 0;
        public string M_ProcessName = "";

        public string M_StartUp_Path = "";
        /// <summary>
        /// Copied into each command's CommandTimeout, so it is in seconds.
        /// </summary>
        public int nTimeOutExecute = 60;

        /// <summary>
        /// Bit field: bit 0 is returned by GetLicState and bit 1 by GetHddv; for example 3 gives
        /// GetLicState 1 and GetHddv true, and 2 gives GetLicState 0 and GetHddv true.
        /// </summary>
        private int licenseState = 0;
        private string serverNameCache = "";
        private string databaseNameCache = "";

        public string SqlLog = "";

        public SysObject()
        {
            // Each new instance replaces whatever SysEnv.Current pointed to, InitSysObject
            // included.
            SysEnv.Current = this;
            SysCultureInfo = new CultureInfo("vi-VN", true);
            SysCultureInfo.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
            SysCultureInfo.DateTimeFormat.DateSeparator = "/";
            M_StartUp_Path = Assembly.GetExecutingAssembly().Location;
            // Keeps the folder with its trailing backslash, e.g. C:\app\SysLib.dll becomes
            // C:\app\; with no backslash, LastIndexOf gives -1, so the result is an empty string.
            M_StartUp_Path = M_StartUp_Path.Substring(0, M_StartUp_Path.LastIndexOf("\\") + 1);
        }
        
        public string M_ConnectString
        {
            get
            {
                return DEFAULT_CONNECTION_STRING;
            }
        }


        public string DvcsCode = "";

        public List<int> SysClient = new List<int>();
        public Window MainForm;

        public IntPtr HandleWaiting = IntPtr.Zero;
        public IntPtr MainWindowHandle = IntPtr.Zero;

        private Dictionary<string, object> OptionStore = new Dictionary<string, object>();
        private Dictionary<string, object> sessionFlags = new Dictionary<string, object>();
        private Dictionary<string, object> sessionData = new Dictionary<string, object>();

        public SqlConnection SysConn = null;

        public CultureInfo SysCultureInfo;
        public DataTable CommandInfo;
        public DataTable UserInfo;
        public DataTable UserPro;
        public DataTable TemplateOptions;
        public DataTable DmdmInfo;
        public DataTable DmctInfo;
        public DataTable DmPostInfo;
        public DataTable FreeCodeInfo;
        private DataTable FieldLengthInfo;
        public DataTable RegInfo;
        public DataTable DmdvcsInfo = null;
        public DataTable DmfileInfo;
        public DataTable VersionInfo;

        /// <summary>
        /// sql连接组.1
        /// </summary>
        public SqlConnection[] QConnection;

        /// <summary>
        /// One entry per QConnection slot: 0 means free, 1 means a query is using that slot.
        /// </summary>
        public int[] QConnectStatus;
        private uint connectionCount;

        private bool disposed;

        public SysObject InitSysObject()
        {
            return new SysObject();
        }

        public uint nQConnection
        {
            get { return connectionCount; }
            // Open connections in the old pool are closed, with errors ignored, and then both
            // arrays are replaced; the new slots hold no connection until a query creates one.
            set
            {
                //如果有sqlconnection,那么关闭所有现有的连接
                if (QConnection != null) {
                    foreach (SqlConnection i in QConnection)
                    {
                        try {
                            if (i.State == ConnectionState.Open)
                                i.Close();
                        } catch (Exception) {
                        }
                    }
                }

                connectionCount = value;
                QConnection = new SqlConnection[connectionCount];
                QConnectStatus = new int[connectionCount];
                for (int i = 0; i < connectionCount; i++)
                    QConnectStatus[i] = 0;

            }
        }

        private string ServerName
        {
            get
            {
                // An empty string means not yet resolved, so a value that decodes and falls back
                // to empty is decoded again on every read.
                if (serverNameCache != "") return serverNameCache;
                serverNameCache = SysEnv.Base64ToString(SysEnv.DecryptDES(GetSessionValue("Environment")));
                if (serverNameCache == "") serverNameCache = SysEnv.MIMA;
                // The Environment flag is dropped after the first decode; DatabaseName leaves its
                // own key in place.
                if (sessionFlags.ContainsKey("Environment")) sessionFlags.Remove("Environment");
                return serverNameCache;
            }
        }
        private string DatabaseName
        {
            get
            {
                if (databaseNameCache != "") return databaseNameCache;
                databaseNameCache = SysEnv.Base64ToString(SysEnv.DecryptDES(GetSessionValue("Database")));
                if (databaseNameCache == "") databaseNameCache = SysEnv.SystemString;
                return databaseNameCache;
            }
        }
        public bool GetHddv()
        {
            return (licenseState & 2) ==2;
        }

        public int GetLicState()
        {
            return licenseState & 1;
        }
        public void SetLicState(int state)
        {
            licenseState = state;
        }

        /// <summary>
        /// Static, so the flag is shared by every SysObject, while SqlLog belongs to each instance.
        /// </summary>
        static bool sqlLogEnabled = false;
        public bool isEnableSqlLog
        {
            get { return sqlLogEnabled; }
            set
            {
                sqlLogEnabled = value;
                // Turning logging on starts a fresh log; turning it off keeps the text gathered so
                // far.
                if (value) SqlLog = "";
                if (MainForm == null) return;
                MethodInfo getMenu = MainForm.GetType().GetMethod("GetMenu");
                if (getMenu == null) return;

                MainForm.Dispatcher.BeginInvoke( DispatcherPriority.ApplicationIdle,
                    new Action(
                        delegate {
                            object obj = getMenu.Invoke(MainForm, null);
                            if (obj == null) return;
                            MenuItem mi = (obj as System.Windows.Controls.Menu).Items[0] as MenuItem;
                            // isEnableSqlLog is read when the dispatcher runs this, so the menu
                            // reflects the latest value, not the one assigned here.
                            mi.IsEnabled = !isEnableSqlLog;
                        })
                    );
            }
        }

        public void SetState(string id,int state)
        {
            if (MainForm == null) return;
            try {
                // GetMethod by name throws if the window has overloads of this name; the catch
                // below swallows that, as it does any other error raised while posting.
                MethodInfo method = MainForm.GetType().GetMethod("ChangSystemState");
                if (method == null) return;
                MainForm.Dispatcher.BeginInvoke( DispatcherPriority.ApplicationIdle,
                    new Action(
                        delegate {
                            method.Invoke(MainForm, new object[] {id, state });
                        })
                    );
            } catch (System.Exception) {
            }
        }


        public void Reload(string id, string key)
        {
            if (MainForm == null) return;
            try {
                // Uses the same window method as SetState but passes the key string as the second
                // argument.
                MethodInfo method = MainForm.GetType().GetMethod("ChangSystemState");
                if (method == null) return;
                MainForm.Dispatcher.BeginInvoke( DispatcherPriority.ApplicationIdle,
                    new Action(
                        delegate {
                            method.Invoke(MainForm, new object[] {id, key });
                        })
                    );
            } catch (System.Exception) {
            }
        }

        public virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            // The disposing argument is not consulted; managed and unmanaged cleanup run the same
            // way.
            ReleaseResources();
            disposed = true;
        }

        public void Dispose()
        {
            System.GC.SuppressFinalize(this);
            this.Dispose(true);
        }

        private void ReleaseResources()
        {
            // Only SysConn is disposed here; pool connections are closed only when nQConnection is
            // reassigned.
            if (SysConn != null)
                SysConn.Dispose();
        }

        public override object InitializeLifetimeService()
        {
            // A null lease makes a remoted instance live until its AppDomain ends.
            return null;
        }

        public int AvailableConnectionNo()
        {
            int result = 0;
            // Re-entrant when called from ExecuteDataSetWithOptions, which already holds this
            // lock.
            lock (this)
            {
                // Scans upward from slot 0 and wraps to 0 after the last one, so it keeps cycling
                // until some slot shows 0; slots are freed by query paths that do not take this
                // lock.
                while (QConnectStatus[result] != 0)
                {
                    if (result < (nQConnection - 1))
                        result++;
                    else
                        result = 0;
                }
            }
            return result;
        }
        
        #region 执行sql操作

        /// <summary>
        /// 官方sql的全程操作库.
        /// </summary>
        /// <param name="sqlcmd">
        /// sqlCommand
        /// </param>
        /// <param name="TableName">
        /// 自定表名称
        /// </param>
        /// <returns>
        /// 
        /// sqldataadapter.fill
        /// </returns>
        public DataSet ExcuteReader(SqlCommand sqlcmd, string TableName)
        {
            return ExecuteDataSet(sqlcmd, TableName);
        }

        private DataSet ExecuteDataSet(SqlCommand sqlcmd, string TableName)
        {
            return ExecuteDataSetWithOptions(sqlcmd, TableName, false);
        }

        /// <summary>
        /// 官方sql的全程操作库.
        /// </summary>
        /// <param name="sqlcmd">
        /// sqlCommand
        /// </param>
        /// <param name="TableName">
        /// 自定表名称
        /// </param>
        /// <param name="noerror">
        /// 不回显错误
        /// </param>
        /// <returns>
        /// 
        /// sqldataadapter.fill
        /// </returns>
        private DataSet ExecuteDataSetWithOptions(SqlCommand sqlcmd, string TableName, bool noerror)
        {
            DataSet result = new DataSet();
            // Makes the DataSet serialize as XML if it is marshalled.
            result.RemotingFormat = SerializationFormat.Xml;
            int Qno;
            // The slot is marked busy under the same lock used to find it, so two callers cannot
            // get the same free index. Every path below has to reset it to
            // 0, or the slot stays taken for good.
            lock (this)
            {
                Qno = AvailableConnectionNo();
                QConnectStatus[Qno] = 1;
            }

            try
            {
                SqlCommand command = new SqlCommand();
                try
                {
                    SqlConnection localConn = QConnection[Qno];
                    if (localConn == null)
                        QConnection[Qno] = localConn = new SqlConnection(ConnectionString);
                    command.CommandType = sqlcmd.CommandType;
                    command.CommandText = sqlcmd.CommandText;
                    command.CommandTimeout = nTimeOutExecute;
                    foreach (SqlParameter item in sqlcmd.Parameters) {
                        // Only name, type and value are copied; size, direction and other
                        // parameter settings of the caller's command are not carried over.
                        command.Parameters.Add(item.ParameterName, item.SqlDbType).Value = item.Value;
                    }

                    if (isEnableSqlLog)
                        SqlLog += string.Format("{0}{1}\r\n", SqlLog != "" ? SysEnv.SharpLine : "", LogText(command));

                    command.Connection = localConn;
                    SqlDataAdapter thedataAdapter = new SqlDataAdapter(command);
                    // A pooled connection that is already open is reused without being reopened.
                    if (command.Connection.State != ConnectionState.Open)
                        command.Connection.Open();
                    thedataAdapter.Fill(result);
                    QConnectStatus[Qno] = 0;
                }        
                catch (SqlException err)
                {
                    // A SQL error still returns the DataSet, empty or partly filled, and the table
                    // renaming below still runs.
                    QConnectStatus[Qno] = 0;
                    if (!noerror)
                        MessageBox.Show(CH.Stringwrap(err.Message), SysEnv.cskhname, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                if (!string.IsNullOrEmpty(TableName))
                {
                    // Names are assigned in result order, e.g. "Head;Lines" names table 0 Head and
                    // table 1 Lines; a name with no matching table throws, which is reported
                    // unless noerror is set.
                    string[] arrTableName = TableName.Split(';');
                    for (int i = 0; i < arrTableName.Count(); i++)
                    {
                        try { result.Tables[i].TableName = arrTableName[i]; }
                        catch (Exception ex)
                        {
                            if (!noerror)
                                MessageBox.Show(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches errors that are not SqlException, including a failed parameter copy or a
                // failed open, and frees the slot before the empty or partial DataSet is returned.
                QConnectStatus[Qno] = 0;
                if (!noerror)
                    MessageBox.Show(string.Format("{0}\r\n{1}", ex.Message, ex.StackTrace));
            }
            return result;
        }

        /// <summary>
        /// 官方sql的全程操作库.
        /// </summary>
        /// <param name="sqlcmd">
        /// sqlCommand
        /// </param> 
        /// <returns>
        /// 
        /// sqldataadapter.fill
        /// </returns>
        public DataSet ExcuteReader(SqlCommand sqlcmd)
        {
            return ExcuteReader(sqlcmd, "");
        }

        /// <summary>With noerror a failure is not shown in a message box.</summary>
        public DataSet ExcuteReader(SqlCommand sqlcmd, bool noerror)
        {
            return ExecuteDataSetWithOptions(sqlcmd, "", noerror);
        }

        #endregion
    }

}
