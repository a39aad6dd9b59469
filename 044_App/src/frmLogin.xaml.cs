/*
 * Runs a WPF login dialog that checks the database connection in the background, loads the
 * databases the entered user may pick, verifies the password hash and counts failed attempts
 * toward a timed lockout. Loading the window starts CheckConnection on its own thread, and that
 * thread posts back to the UI thread to enable the OK button and fill the database list. Pressing
 * OK runs loginShow, then CheckPasswordPolicy, and only then saves settings and sets DialogResult.
 * A failed login adds to a counter in the nested LoginLockout class, which is mirrored in a file
 * so a lockout survives a restart. Both worker threads are kept in fields so that closing the
 * window or restarting the check can abort them.
 */
using System;
using System.Windows;
using System.Data;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Net.NetworkInformation;

using System.Data.SqlClient;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Threading;

using System.Security.Principal;
using System.Security.AccessControl;
using DalnoLio;

namespace App
{
    /// <summary>
    /// frmLogin.xaml 的互動邏輯
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Holds the database list for the combo box; LoadDatabaseList replaces it with the first
        /// table of its query result, and loginShow looks up the selected name in its sorted
        /// DefaultView.
        /// </summary>
        public System.Data.DataTable DatabaseTable = new System.Data.DataTable();

        /// <summary>
        /// Thread that sleeps through a lockout; OnClosing aborts it, and LockWait sets it back to
        /// null when it finishes.
        /// </summary>
        private Thread nLock = null;
        /// <summary>
        /// Thread running CheckConnection; it is aborted before a new check starts, before the
        /// database dialog opens and when the window closes.
        /// </summary>
        private Thread nConnect = null;

        public LoginWindow()
        {
            InitializeComponent();
            EnableDarkTitle();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FrmLogin_Loaded(object sender, RoutedEventArgs e)
        {
            // The window title comes from the first row of the version table; this throws if that
            // table has no rows.
            Title = App2.VersionTable.Rows[0][StringTable.GetString(6951)].ToString();
            bool bDB = txtUserName.Focus();
            // btnVisible must run before StartConnectionCheck, because it sets StartupBase.M_LAN,
            // and the error captions chosen later depend on that value.
            btnVisible();
            StartConnectionCheck();
        }

        private void LockHelper()
        {
            // Returns at once unless the stored failure count has reached the policy limit and a
            // lock duration is set.
            if (!LoginLockout.IsLockedOut) return;
            // Shows the message and disables the inputs first, then starts LockWait, which
            // re-enables them after MinuteLock minutes.
            LoginLockout.ShowLockoutMessage(this);
            nLock = new Thread(new ParameterizedThreadStart(LockWait));
            nLock.Start();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                // Each worker may still be running, for example blocked in a connection test or
                // sleeping out a lockout, so it is aborted to stop it posting to a closed window.
                if (nLock != null)
                {
                    nLock.Abort();
                    nLock = null;
                }
                if (nConnect != null)
                {
                    nConnect.Abort();
                    nConnect = null;
                }
            }
            catch (Exception)
            {
            }
            base.OnClosing(e);
        }

        private void StartConnectionCheck()
        {
            // OK and the database list stay disabled until CheckConnection reports success and
            // re-enables them on the UI thread.
            OkButton.IsEnabled = false;
            DatabaseComboBox.IsEnabled = false;
            try
            {
                if (nConnect != null)
                {
                    nConnect.Abort();
                    nConnect = null;
                }
            }
            catch (Exception)
            {
            }
            // Pooled connections are cleared so the new test really opens a fresh connection and
            // does not reuse one made from the old settings.
            SqlConnection.ClearAllPools();
            // The new object keeps the process name and fast-loader mode that LoadConfigFile set.
            SysLib.SysObject configured = DalnoLio.StartupBase.SysObj;
            DalnoLio.StartupBase.SysObj = new HOSTdbBase { M_ProcessName = configured.M_ProcessName, M_Fast_Loader = configured.M_Fast_Loader };
            // Old entries are cleared so a failed check does not leave databases from an earlier
            // connection selectable.
            DatabaseTable.Rows.Clear();
            DatabaseComboBox.ItemsSource = null;
            nConnect = new Thread(new ParameterizedThreadStart(CheckConnection));
            nConnect.Start();
        }

        /// <summary>
        /// Returns false only when the user accepts the change prompt and then cancels the SQL
        /// password dialog, or when policy 1 applies, the user may change the password and the
        /// prompt is dismissed. In every other case it returns true and login continues.
        /// </summary>
        private bool CheckPasswordPolicy()
        {
            int policy = PasswordPolicyChecker.GetPolicyLevel(App2.ConnectionString);
            // A level of zero or less means no password policy applies, so the login goes ahead
            // without prompting.
            if (!(policy > 0)) return true;

            PasswordPromptWindow prompt = new PasswordPromptWindow();
            // A value other than 1 in this column of the logged-in user's row means the user may
            // not change the password, so the prompt hides its OK button and offers only the
            // cancel path.
            int canChange = Convert.ToInt32(App2.UserInfoTable.Rows[0][StringTable.GetString(8146)]);
            if (canChange != 1)
            {
                prompt.OkButton.IsEnabled = false;
                prompt.OkButton.Visibility = Visibility.Collapsed;
            }

            // Level 1 hides Cancel from users who may change the password, so they can only
            // accept. Levels 2 and 3 keep both buttons.
            if (policy == 1)
            {
                if (StartupBase.IsVie)
                {
                    if (canChange == 1)
                    {
                        prompt.OkButton.Focus();
                        prompt.CancelButton.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        prompt.CancelButton.Content = StringTable.GetString(14381);
                        prompt.CancelButton.Focus();
                    }
                }
                else
                {
                    prompt.MessageText.Text = StringTable.GetString(14390);
                    prompt.OkButton.Content = StringTable.GetString(13287);
                    prompt.CancelButton.Content = StringTable.GetString(14566);
                    if (canChange == 1)
                    {
                        prompt.OkButton.Focus();
                        prompt.CancelButton.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        prompt.CancelButton.Content = StringTable.GetString(405);
                        prompt.CancelButton.Focus();
                    }
                }
            }
            else if (policy == 2 || policy == 3)
            {
                if (StartupBase.IsVie)
                {
                    prompt.MessageText.Text = StringTable.GetString(14579);
                    if (canChange == 1)
                    {
                        prompt.OkButton.Focus();
                    }
                    else
                    {
                        prompt.CancelButton.Content = StringTable.GetString(14381);
                        prompt.CancelButton.Focus();
                    }
                }
                else
                {
                    prompt.MessageText.Text = StringTable.GetString(14773);
                    prompt.OkButton.Content = StringTable.GetString(13287);
                    prompt.CancelButton.Content = StringTable.GetString(14566);
                    if (canChange == 1)
                    {
                        prompt.OkButton.Focus();
                    }
                    else
                    {
                        prompt.CancelButton.Content = StringTable.GetString(405);
                        prompt.CancelButton.Focus();
                    }
                }
            }
            else
            {
                // Policy levels above 3 are treated like no policy.
                return true;
            }

            bool? result = prompt.ShowDialog();
            if (result != true)
            {
                if (policy == 2 || policy == 3) return true;
                // With level 1, a user who may change the password but closes the prompt without
                // accepting is refused. A user who cannot change it is let through.
                return canChange != 1;
            }

            SqlPasswordWindow sqlPassword = new SqlPasswordWindow();
            // The dialog is filled from the current connection string together with the policy
            // level.
            sqlPassword.PopulateConnectionFields(App2.ConnectionString, policy);
            result = sqlPassword.ShowDialog();
            if (result != true) return false;

            int length = sqlPassword.NewPassBox.Password.Length;
            DateTime now = DateTime.Now;
            // The file name is derived from the new password's length plus the current
            // millisecond. For example, an 8-character password at millisecond 250 passes 258 to
            // CreateFileName.
            string fileName = PasswordPolicyChecker.CreateFileName(length + now.Millisecond);
            // The formatted message combines the generated file name with the server, user and new
            // password from the dialog.
            string message = string.Format(StringTable.GetString(14955), new object[] { fileName, sqlPassword.ServerBox.Text, sqlPassword.UserBox.Text, sqlPassword.NewPassBox.Password });
            PassMessageWindow passMessage = new PassMessageWindow();
            passMessage.SetFilePath(message);
            passMessage.ShowDialog();
            return true;
        }

        private void LoadDatabaseList()
        {
            try
            {
                // One table string in the trimmed user name is replaced with another before the
                // name is sent as a query parameter.
                string userName = txtUserName.Text.Trim().Replace(StringTable.GetString(2021), StringTable.GetString(4229));
                string sql = StringTable.GetString(15014);
                // An empty user name selects one query and a non-empty name selects another. The
                // same parameter is added in both cases.
                if (userName != "") sql = StringTable.GetString(15133);
                SqlCommand command = new SqlCommand(sql);
                command.Parameters.Add(StringTable.GetString(16195), SqlDbType.VarChar).Value = userName;
                DataSet dataSet = StartupBase.ExecuteDataSet(command, true);
                bool isEmpty;
                if (dataSet != null)
                    isEmpty = dataSet.Tables.Count == 0;
                else
                    isEmpty = true;
                // A null result or a result with no tables leaves the list empty, and the lockout
                // state is not restored.
                if (isEmpty) return;

                DatabaseTable = dataSet.Tables[0];
                // The view is sorted on the database-name column, which is also the key that
                // DefaultView.Find in loginShow searches.
                DatabaseTable.DefaultView.Sort = StringTable.GetString(2371);
                DatabaseComboBox.ItemsSource = DatabaseTable.DefaultView;
                string lastDatabase = App2.LocalSettings[StringTable.GetString(1771)];

                // With zero or one database there is nothing to choose, so the list is disabled
                // and the only entry, if there is one, is preselected.
                if (DatabaseTable.DefaultView.Count < 2)
                {
                    if (DatabaseTable.DefaultView.Count > 0) DatabaseComboBox.SelectedItem = DatabaseTable.DefaultView[0];
                    DatabaseComboBox.IsEnabled = false;
                    DatabaseComboBox.Focusable = false;
                }
                else
                {
                    DatabaseComboBox.IsEnabled = true;
                    DatabaseComboBox.Focusable = true;
                }

                // The database saved at the last successful login is preferred. If no name
                // matches, the first sorted row is selected below.
                foreach (DataRowView row in DatabaseTable.DefaultView)
                {
                    if (row[StringTable.GetString(2371)].ToString().Trim() == lastDatabase.Trim())
                    {
                        DatabaseComboBox.SelectedItem = row;
                        break;
                    }
                }

                if (DatabaseComboBox.SelectedItem == null && DatabaseTable.DefaultView.Count > 0) DatabaseComboBox.SelectedItem = DatabaseTable.DefaultView[0];
                // The lockout count is reloaded from its file each time the list loads, so a lock
                // that is still within its time applies again on this screen.
                LoginLockout.RestoreLockout();
                LockHelper();
            }
            catch (Exception E)
            {
                StartupBase.LogError(E);
            }
        }

        private void ShowConnectionError(string errorMessage, string connectionString)
        {
            // Falls back to a default database name when the connection string cannot be parsed.
            string database = StringTable.GetString(6570);
            string caption;
            SqlConnectionStringBuilder builder;
            try
            {
                builder = new SqlConnectionStringBuilder(connectionString);
                database = builder.InitialCatalog.Trim();
                Activate();
            }
            catch (Exception)
            {
            }
            caption = StringTable.GetString(7165);
            // The caption depends on the language set in btnVisible. The error keys compared below
            // are the category codes that isNetworkConnect returns.
            if (StartupBase.M_LAN != StringTable.GetString(6850)) caption = StringTable.GetString(16206);

            if (errorMessage == StringTable.GetString(5005))
            {
                caption = StringTable.GetString(16217);
                if (StartupBase.M_LAN != StringTable.GetString(6850)) caption = StringTable.GetString(16244);
                ExMessageBox.Show(6781, StringTable.GetString(16265), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (errorMessage == StringTable.GetString(5008))
            {
                MessageBoxResult oResult = ExMessageBox.Show(6782, string.Format(StringTable.GetString(16330), database), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (errorMessage == StringTable.GetString(5011))
            {
                MessageBoxResult oResult = ExMessageBox.Show(6783, StringTable.GetString(16431), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // Any other category, including an unreachable host or an unknown error, gets the
            // generic message.
            MessageBoxResult oDefaultResult = ExMessageBox.Show(6784, StringTable.GetString(16516), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Returns the table's success string when the connection opens and otherwise the exception
        /// text. An empty result is mapped to a separate string, and an error outside the worker
        /// returns another.
        /// </summary>
        private string TestConnection(string connectionString)
        {
            string errorMessage = "";
            try
            {
                ManualResetEvent completed = new ManualResetEvent(false);
                // The attempt runs on a pool thread while the caller blocks on the event with no
                // timeout, so the calling thread waits for as long as the connection attempt
                // takes.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        SqlConnection connection = new SqlConnection(connectionString);
                        connection.Open();
                        connection.Close();
                        // After a successful open, the shared SysObj is set to a single connection
                        // built from this connection string, and later queries go through it.
                        DalnoLio.StartupBase.SysObj.DEFAULT_CONNECTION_STRING = connectionString;
                        DalnoLio.StartupBase.SysObj.nQConnection = 1u;
                        DalnoLio.StartupBase.SysObj.QConnection[0] = new SqlConnection(connectionString);
                        errorMessage = StringTable.GetString(13287);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                        // The event is set on both paths; if it were not, the caller's WaitOne
                        // would never return.
                        completed.Set();
                        return;
                    }
                    completed.Set();
                });
                completed.WaitOne();
                if (errorMessage == "")
                {
                    return StringTable.GetString(16579);
                }
                return errorMessage;
            }
            catch (Exception)
            {
                return StringTable.GetString(16610);
            }
        }

        #region login
        /// <summary>
        /// Returns true only if the user row exists, the hashed password matches and, when the
        /// count query returns more than zero, the chosen database is valid for the user. Any
        /// exception shows a generic error and returns false.
        /// </summary>
        private bool loginShow()
        {
            string caption = StringTable.GetString(7165);
            if (StartupBase.M_LAN != StringTable.GetString(6850)) caption = StringTable.GetString(16206);
            string password = getDecrypString(PasswordBox.Password);
            try
            {
                SqlCommand command;
                string sql = StringTable.GetString(16625);
                // The user table is cleared and reset before the query, so a timeout or a failed
                // query shows up as zero rows.
                App2.UserInfoTable.Rows.Clear();
                App2.UserInfoTable.Reset();
                command = new SqlCommand(sql);
                command.Parameters.Add(StringTable.GetString(9087), SqlDbType.VarChar).Value = txtUserName.Text;
                ManualResetEvent completed = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        DataSet dataSet = StartupBase.ExecuteDataSet(command, true);
                        if (dataSet != null && dataSet.Tables.Count > 0) App2.UserInfoTable = dataSet.Tables[0];
                    }
                    catch (Exception)
                    {
                    }
                    completed.Set();
                });
                // The wait is capped at LoginTimeoutMinutes; if it expires before the worker
                // assigns a result, the empty table leads to the unknown-user message.
                completed.WaitOne(TimeSpan.FromMinutes(App2.LoginTimeoutMinutes));

                if (App2.UserInfoTable == null || !(App2.UserInfoTable.Rows.Count > 0))
                {
                    MessageBoxResult oResult = ExMessageBox.Show(4321, StringTable.GetString(16793), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    txtUserName.Focus();
                    return false;
                }

                string storedPassword = App2.UserInfoTable.Rows[0][StringTable.GetString(2328)].ToString().Trim();
                // Under the newer password policy the hash is read from a second column and falls
                // back to the first column when that one is empty.
                if (StartupBase.GetPasswordPolicy().IsNewPassword)
                {
                    storedPassword = App2.UserInfoTable.Rows[0][StringTable.GetString(2345)].ToString().Trim();
                    if (storedPassword == "") storedPassword = App2.UserInfoTable.Rows[0][StringTable.GetString(2328)].ToString().Trim();
                }

                // Both sides are hashes, because the typed password went through getDecrypString
                // above.
                if (storedPassword != password)
                {
                    PasswordBox.Focus();
                    MessageBoxResult oResult = ExMessageBox.Show(4324, StringTable.GetString(16850), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                command = new SqlCommand(StringTable.GetString(16891));
                // The cast throws if the scalar is not an int; the exception is caught below and
                // reported as a failed login.
                int RecordCount = (int)StartupBase.ToReadExecuteScalar(command);

                if (RecordCount > 0)
                {
                    // DefaultView.Find relies on the sort set in LoadDatabaseList and returns -1
                    // when the typed or selected name is not in the list.
                    if (DatabaseTable.DefaultView.Find(DatabaseComboBox.Text) < 0)
                    {
                        MessageBoxResult oResult = ExMessageBox.Show(4322, StringTable.GetString(16970), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }

                    // A user whose row names a specific database may log in only to that one. An
                    // empty value allows any database in the list.
                    if (App2.UserInfoTable.Columns.Contains(StringTable.GetString(2371)))
                        if (!string.IsNullOrEmpty(App2.UserInfoTable.Rows[0][StringTable.GetString(2371)].ToString().Trim()) && App2.UserInfoTable.Rows[0][StringTable.GetString(2371)].ToString().Trim() != DatabaseComboBox.Text.Trim())
                        {
                            MessageBoxResult oResult = ExMessageBox.Show(4323, StringTable.GetString(7098), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }
                }
            }
            catch (Exception)
            {
                MessageBoxResult oResult = ExMessageBox.Show(4325, StringTable.GetString(17013), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        private string getDecrypString(string txt)
        {
            // At policy level 0 the text is upper-cased before hashing, so passwords are compared
            // without regard to case.
            if (StartupBase.GetPasswordPolicy().Level == 0)
                txt = txt.ToUpper();

            byte[] oData = Encoding.UTF8.GetBytes(txt);
            // The hash algorithm is chosen by name from the string table, and the digest is
            // returned as Base64 to match the stored value.
            byte[] shaData = HashAlgorithm.Create(StringTable.GetString(2364)).ComputeHash(oData);
            return Convert.ToBase64String(shaData);
        }
        #endregion

        private void btnVisible()
        {
            txtUserName.Text = App2.LocalSettings[StringTable.GetString(17092)];
            // The language setting is stored in StartupBase.M_LAN, where error captions elsewhere
            // in this window read it.
            StartupBase.M_LAN = App2.LocalSettings[StringTable.GetString(11273)];

            // Only this one language value relabels the controls; any other value keeps the labels
            // from the XAML.
            if (StartupBase.M_LAN == StringTable.GetString(11270))
            {
                StatusLabel.Text = StringTable.GetString(17092);
                PasswordLabel.Text = StringTable.GetString(3548);
                DatabaseLabel.Text = StringTable.GetString(1771);
                OkButton.Content = StringTable.GetString(11085);
                CancelButton.Content = StringTable.GetString(17101);
                DatabaseButton.Content = StringTable.GetString(17110);
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Boolean isBDOK = loginShow();
            if (isBDOK)
            {
                // A refused password-policy check closes the dialog with a false result instead of
                // counting as a failed attempt.
                if (!CheckPasswordPolicy())
                {
                    DialogResult = false;
                }
                else
                {
                    // The user and database are saved so that btnVisible and LoadDatabaseList can
                    // preselect them next time.
                    App2.LocalSettings[StringTable.GetString(17092)] = txtUserName.Text;
                    App2.LocalSettings[StringTable.GetString(1771)] = DatabaseComboBox.Text;
                    XmlTableLoader loader = new XmlTableLoader();
                    loader.Load();
                    if (loader.Table.Columns.Contains(StringTable.GetString(3588)))
                    {
                        // Each row matched by the filter string gets the secondary launch command
                        // in the given column, but only if that column exists. The file is saved
                        // in both cases.
                        DataRow[] rows = loader.Table.Select(StringTable.GetString(3252));
                        foreach (DataRow row in rows) row[StringTable.GetString(3588)] = App2.SecondaryLaunchCommand;
                    }
                    loader.Save();
                    // A successful login resets the failure count and empties the lockout file.
                    LoginLockout.ClearLockout();
                    DalnoLio.StartupBase.SysObj.nTimeOutExecute = App2.ExecuteTimeoutSeconds;
                    // Setting DialogResult closes the modal window with true.
                    DialogResult = isBDOK;
                }
            }
            else
            {
                // A false result from loginShow also counts as a failed attempt when it came from
                // an exception, not from a wrong password.
                LoginLockout.RecordFailedAttempt();
                LockHelper();
            }
        }

        private void btnDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The running check is aborted because StartConnectionCheck below replaces SysObj
                // and restarts it after the dialog closes.
                if (nConnect != null)
                {
                    nConnect.Abort();
                    nConnect = null;
                }
            }
            catch (Exception)
            {
            }
            DalnoLio.StartupBase.SysObj.SetParameters(new string[] { StringTable.GetString(17129), StringTable.GetString(17129) }, new string[] { StringTable.GetString(17142), StringTable.GetString(17187) });
            UserManagementWindow MyView = new UserManagementWindow();
            bool? d = MyView.ShowDialog();

            // Settings are reloaded because the management dialog may have changed them, and
            // StartConnectionCheck copies values from the reloaded SysObj.
            App2.LoadConfigFile();
            StartConnectionCheck();

            bool bDB = txtUserName.Focus();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's address through the shell and marks the event handled, so the frame
            // does not navigate.
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            base.OnPreviewKeyUp(e);

            // Enter with no modifiers makes SenKey send Tab, so Enter moves focus from one field
            // to the next.
            if (e.Key == Key.Return && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
                DalnoLio.ControlLib.WinAPISenkey.SenKey(ModifierKeys.None, Key.Tab);
        }

        /// <summary>
        /// True when the error text contains either of two markers; CheckConnection then stops
        /// retrying, since repeating will not help.
        /// </summary>
        private bool isDBConnect(string value)
        {
            if (value.Contains(StringTable.GetString(17228))) return true;
            else if (value.Contains(StringTable.GetString(17269))) return true;
            else return false;
        }

        /// <summary>
        /// Turns an error text into a category key for ShowConnectionError. Empty text or an
        /// unparsable connection string gives one key, and the two markers give their own keys. For
        /// other errors it pings the server.
        /// </summary>
        private string isNetworkConnect(string DBValue, string value)
        {
            if (string.IsNullOrEmpty(value)) return StringTable.GetString(1622);
            else if (value.Contains(StringTable.GetString(17228))) return StringTable.GetString(5005);
            else if (value.Contains(StringTable.GetString(17269))) return StringTable.GetString(5008);
            else
            {
                try
                {
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(DBValue);
                    string dataSource = builder.DataSource;
                    // The part before a backslash is the host, so for a named instance such as
                    // server\inst only server is pinged.
                    string server = dataSource.Split(new char[] { '\\' })[0];
                    // The ping is skipped for two host names from the string table, and the result
                    // is treated like a reachable host.
                    if (server != StringTable.GetString(2302) && server.ToUpper() != StringTable.GetString(17310))
                    {
                        Ping oPing = new Ping();
                        // The ping waits up to 30000 ms, or 30 seconds. A reply means the host is
                        // reachable but the database refused the connection; no reply gives the
                        // unreachable key.
                        PingReply oRep = oPing.Send(server, 30000);
                        if (oRep != null && oRep.Status == IPStatus.Success) return StringTable.GetString(5011);
                        return StringTable.GetString(5014);
                    }
                }
                catch (Exception)
                {
                    return StringTable.GetString(1622);
                }
                return StringTable.GetString(5011);
            }
        }

        /// <summary>
        /// The database list is loaded again whenever the user-name box loses focus, because the
        /// query depends on the name.
        /// </summary>
        private void txtuser_name_LostFocus(object sender, RoutedEventArgs e)
        {
            LoadDatabaseList();
        }

        private void LockWait(object state)
        {
            // Runs on the nLock thread, so sleeping for MinuteLock minutes does not block the UI.
            // The UI update must go back through the Dispatcher.
            Thread.Sleep(TimeSpan.FromMinutes(StartupBase.GetPasswordPolicy().MinuteLock));
            DispatcherOperation operation = Dispatcher.BeginInvoke(new Action(() => LoginLockout.ApplyLockoutUi(this)), DispatcherPriority.Background);
            nLock = null;
        }

        private void CheckConnection(object state)
        {
            string connectionString = App2.ConnectionString;
            string result = StringTable.GetString(17394);
            // Tries up to 3 times and stops early on success. Setting retries to 0 also ends the
            // loop when isDBConnect recognises an error that will not clear on retry.
            for (int retries = 3, i = 0; i < retries && result != StringTable.GetString(13287); i++)
            {
                result = TestConnection(connectionString);
                // If the primary string fails and an alternate is set, the alternate is tried at
                // once. Because connectionString keeps the alternate, later rounds test only the
                // alternate.
                if (result != StringTable.GetString(13287) && !string.IsNullOrEmpty(App2.PrimaryLaunchCommand))
                {
                    connectionString = App2.PrimaryLaunchCommand;
                    result = TestConnection(connectionString);
                }
                if (isDBConnect(result)) retries = 0;
            }
            if (result != StringTable.GetString(13287))
            {
                // The error is classified on this worker thread, since it may ping for up to 30
                // seconds, and only the dialog is posted to the UI thread.
                result = isNetworkConnect(connectionString, result);
                Dispatcher.BeginInvoke(new Action(() => ShowConnectionError(result, connectionString)), DispatcherPriority.Background);
            }
            else
            {
                DispatcherOperation operation = Dispatcher.BeginInvoke(new Action(() =>
                {
                    // OK and the list were disabled in StartConnectionCheck; they are enabled only
                    // after a successful connection, and then the databases are loaded.
                    OkButton.IsEnabled = true;
                    DatabaseComboBox.IsEnabled = true;
                    LoadDatabaseList();
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Keeps the failure count in static state shared by all login windows and copies it to a
        /// file in the working directory. The file holds the count plus 18.
        /// </summary>
        private class LoginLockout
        {
            private static string fileName = System.IO.Path.Combine(Environment.CurrentDirectory, StringTable.GetString(19521));
            private static int nErrorCount = 0;

            internal static void ClearLockout()
            {
                try
                {
                    nErrorCount = 0;
                    // Writing empty text keeps the file. When RestoreLockout reads it, TryParse
                    // fails and sets the count to 0.
                    if (File.Exists(fileName)) File.WriteAllText(fileName, "");
                }
                catch (Exception)
                {
                }
            }

            internal static void RestoreLockout()
            {
                try
                {
                    nErrorCount = 0;
                    if (!File.Exists(fileName)) return;
                    string strTXT = File.ReadAllText(fileName);
                    // A failed parse leaves the count at 0 because TryParse sets the out value to
                    // zero.
                    bool bCanInt = Int32.TryParse(strTXT, out nErrorCount);
                    // Undoes the offset that RecordFailedAttempt adds. For example, a stored 21
                    // becomes 3. Values of 18 or less are kept as read.
                    if (nErrorCount > 18) nErrorCount -= 18;
                    FileInfo oFileInfo = new FileInfo(fileName);
                    DateTime dtCheck = DateTime.Now.AddMinutes(-StartupBase.GetPasswordPolicy().MinuteLock);
                    // The count is kept only if the file was written within the last MinuteLock
                    // minutes. For example, with 15 minutes and a file written 20 minutes ago, the
                    // count resets to 0.
                    if (oFileInfo.LastWriteTime >= dtCheck) return;
                    nErrorCount = 0;
                }
                catch (Exception)
                {
                }
            }

            internal static void RecordFailedAttempt()
            {
                try
                {
                    nErrorCount++;
                    string lockfileName = fileName;
                    // For example, a count going from 2 to 3 writes "21". File errors are ignored,
                    // and the count in memory is still raised.
                    int n = nErrorCount + 18;
                    File.WriteAllText(lockfileName, n.ToString());
                }
                catch (Exception)
                {
                }
            }

            internal static bool IsLockedOut
            {
                get
                {
                    try
                    {
                        // Locked only when the count has reached the policy's ErrorCount and
                        // MinuteLock is not zero. For example, ErrorCount 3, count 3 and
                        // MinuteLock 15 give true. Any exception counts as not locked.
                        if (nErrorCount < StartupBase.GetPasswordPolicy().ErrorCount)
                        {
                            return false;
                        }
                        if (StartupBase.GetPasswordPolicy().MinuteLock == 0)
                        {
                            return false;
                        }
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
            }

            /// <summary>
            /// Shows the lock duration, then blocks the name, password and OK controls until
            /// ApplyLockoutUi re-enables them.
            /// </summary>
            internal static void ShowLockoutMessage(LoginWindow f)
            {
                string MyMessage = string.Format(StringTable.GetString(19367), (object)StartupBase.GetPasswordPolicy().MinuteLock);
                MessageBoxResult oResult = ExMessageBox.Show(4326, MyMessage, StringTable.GetString(7165), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                f.txtUserName.IsReadOnly = true;
                f.PasswordBox.IsEnabled = false;
                f.OkButton.IsEnabled = false;
            }

            internal static void ApplyLockoutUi(LoginWindow f)
            {
                f.txtUserName.IsReadOnly = false;
                f.PasswordBox.IsEnabled = true;
                f.OkButton.IsEnabled = true;
                // Clearing here resets the count and the file, so the next failure starts a new
                // count from 1.
                ClearLockout();
            }
        }
    }
}
