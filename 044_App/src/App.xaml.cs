/*
 * Runs the WPF application's start-up. A named mutex allows one instance per application code and
 * install path, a login dialog gates entry, and settings from XML files and option rows from the
 * database are loaded into the shared StartupBase.SysObj before the main window is shown modally.
 * Around that core it can launch an updater for outdated files, start module host processes and
 * pass commands to them as window messages carrying one character each, and publish SysObj and a
 * report object through .NET remoting over TCP. A licence check combines registration bytes, a
 * decoded key and the server clock, sets the licence state on SysObj, and arms a timer that
 * repeats the client-count check. Most state lives in static fields, so the call order in
 * Application_Startup matters: LoadConfigFile runs before the login dialog, LoadStartupData(1)
 * runs before remoting and the updater, and CheckLicense runs before the window appears.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Globalization;
using System.Runtime.Serialization.Formatters;
using DalnoLio;
using SysLib;

namespace App {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App2 : Application
    {
        /// <summary>
        /// Stays 0 unless CheckLicense sets it: 1 when SysObj returns no licence info, 2 when row 6
        /// of that info does not match the expected value.
        /// </summary>
        public static int AuthStatus;
        public static string LastUserName;
        public static string LastUserCode;
        /// <summary>
        /// MD5 hex of the registration bytes, set in CheckLicense and compared with the third part
        /// of the decoded key; one launch argument also writes it to a temp file.
        /// </summary>
        internal static string LicenseText;
        /// <summary>
        /// Defaults to 60 and is replaced in LoadConfigFile by the number after '=' in the second
        /// ';' segment of the server field, which is also pushed into SysObj.
        /// </summary>
        public static int ExecuteTimeoutSeconds;
        /// <summary>
        /// Starts at 176 and is raised to 180 at the end of the static constructor; GetCipherFlags
        /// derives the cipher flags from it.
        /// </summary>
        private static int cipherSeed;
        public static bool IsMainWindowShown;
        /// <summary>
        /// Folder of the executing assembly, including its trailing separator, so code throughout
        /// builds full paths by plain concatenation such as StartupPath + file name.
        /// </summary>
        internal static string StartupPath;
        /// <summary>
        /// First command-line argument, upper-cased, or "" when there is none; CheckLicense
        /// compares it to decide whether to dump licence info.
        /// </summary>
        internal static string LaunchArgument;
        internal static ReportObject ReportObject;
        internal static string ProcessName;
        internal static DataTable ConfigTable;
        internal static string ConnectionString;
        internal static string PrimaryLaunchCommand;
        internal static string SecondaryLaunchCommand;
        internal static string ServerTypeKey;
        internal static string RemotingServiceName;
        internal static string RemotingSecret;
        internal static string RemotingUri;
        internal static string ReportName;
        /// <summary>
        /// 0 starts no loader, 1 asks the user first, 2 starts the loader without asking; any other
        /// value does nothing in StartFastLoader.
        /// </summary>
        internal static int FastLoaderMode;
        /// <summary>
        /// Holds -1 until the config is read; LoadConfigFile resets any value that is not positive
        /// to 5.
        /// </summary>
        internal static int FastLoaderTimeout;
        internal static bool IsLegacyClient;
        internal static bool IsRegistered;
        internal static DataTable VersionTable;
        internal static int MaxLoginAttempts;
        internal static int LoginTimeoutMinutes;
        private static string ApplicationCode;
        internal static string SecondaryKey;
        internal const string RecordSeparator = "!~!";
        /// <summary>
        /// Splits the decoded licence key into the parts that CheckLicense compares one by one.
        /// </summary>
        internal static Regex SeparatorPattern;
        /// <summary>
        /// Last window that SendToRunningInstance found; comparing against it makes every second
        /// consecutive send to the same window fail, which lets the caller start a fresh process
        /// instead.
        /// </summary>
        public static IntPtr WindowHandle;
        public static DataTable UserInfoTable;
        public static Process[] RunningProcesses;
        public static DataTable RegistrationTable;
        internal static DalnoLio.Sys.LocalSetting LocalSettings;
        /// <summary>
        /// Prefix and suffix wrap each command that SendToRunningInstance streams to a host window.
        /// </summary>
        private static string MessagePrefix;
        private static string MessageSuffix;
        /// <summary>
        /// Used both as the id that SendToRunningInstance sends and as the id OnHostMessage listens
        /// for, so the two sides must agree on it.
        /// </summary>
        private const int CommandMessageId = 41251;

        /// <summary>
        /// Sets the Windows taskbar identity of this process, so its windows group under that
        /// identity.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appID);
        /// <summary>
        /// With a zero parent and zero child it searches top-level windows, and a null class
        /// matches a window by title alone.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        /// <summary>
        /// Blocks until the target window has processed the message, so characters arrive at the
        /// receiver in the order they were sent.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern int SendMessage(IntPtr h, [MarshalAs(UnmanagedType.U4)] int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Runs before any static member of App2 is first used, so these defaults and the shared
        /// SysObj exist before Application_Startup reads them.
        /// </summary>
        static App2()
        {
            AuthStatus = 0;
            LastUserName = "";
            LastUserCode = "";
            LicenseText = "";
            ExecuteTimeoutSeconds = 60;
            cipherSeed = 176;
            IsMainWindowShown = false;
            LaunchArgument = "";
            FastLoaderMode = 0;
            FastLoaderTimeout = -1;
            IsLegacyClient = false;
            IsRegistered = false;
            VersionTable = new DataTable();
            MaxLoginAttempts = 3;
            LoginTimeoutMinutes = 15;
            // Application code and secondary key come from the string table; the first names the
            // mutex and fills the connection string, the second decodes the stored password.
            ApplicationCode = StringTable.GetString(6570);
            SecondaryKey = StringTable.GetString(6579);
            SeparatorPattern = new Regex(StringTable.GetString(6620));
            WindowHandle = IntPtr.Zero;
            UserInfoTable = new DataTable();
            RegistrationTable = new DataTable();
            LocalSettings = new DalnoLio.Sys.LocalSetting(Path.Combine(new string[] { string.Concat(StartupPath, StringTable.GetString(6627)) }));
            MessagePrefix = StringTable.GetString(6650);
            MessageSuffix = StringTable.GetString(6655);
            // 176 + 4 gives a seed of 180 for GetCipherFlags.
            cipherSeed += 4;
            // SysObj is created here, once per process, and every later step fills it in rather
            // than replacing it.
            StartupBase.SysObj = new SysLib.SysObject();
        }

        /// <summary>
        /// Built by StartUpdater from the file-info schema plus a byte[] column, then written to
        /// XML for the updater.
        /// </summary>
        private DataTable pendingFilesTable = null;
        /// <summary>
        /// Set only when the licence key matches this machine and date; the client-count checks
        /// fall back to a limit of 3 while it is null.
        /// </summary>
        private DataTable licenseTable = null;
        /// <summary>
        /// Set while the timer-driven client-count check runs.
        /// </summary>
        private bool isCheckingClient = false;
        /// <summary>
        /// Passed to TextCodec.UnpackText together with logType when the licence key is decoded.
        /// </summary>
        private string logSource = LicenseActivationWindow.GetLogSource();
        private int logType = LicenseActivationWindow.LogType;
        private MainWindow mainWindow = null;
        private LoginWindow loginWindow = null;

        public App2()
        {
        }

        private static string GetCipherKey()
        {
            return StringTable.GetString(1635);
        }

        /// <summary>
        /// With the seed at 180 this gives 180 % 5 + 1 = 1; the result always lies between 1 and 5.
        /// </summary>
        private static int GetCipherFlags()
        {
            return cipherSeed % 5 + 1;
        }

        private void Application_Startup(object sender, StartupEventArgs e) {
            // Only the first argument is read; later checks compare e.Args[0] again directly.
            if (e.Args.Length != 0)
                LaunchArgument = e.Args[0].ToUpper();
            // The login window is created before StartupPath is known, and ApplySelectedDatabase
            // later reads its selected database row.
            loginWindow = new LoginWindow();
            StartupBase.Namespace = StringTable.GetString(109);
            StartupPath = Assembly.GetExecutingAssembly().Location;
            // Cuts the assembly path after its last separator and keeps the separator; if no
            // separator were found, -1 + 1 gives 0 and the path becomes empty.
            StartupPath = StartupPath.Substring(0, StartupPath.LastIndexOf(StringTable.GetString(1664)) + 1);
            StartupBase.SysObj.M_StartUp_Path = StartupPath;
            // The same escaped string names both the taskbar identity and the mutex, so two
            // installs in different folders do not block each other.
            String strActive = String.Format(StringTable.GetString(1667), ApplicationCode, StartupPath);
            // Escaping turns the path separators and spaces into percent codes before the string
            // is used as a name.
            strActive = Uri.EscapeDataString(strActive);

            SetCurrentProcessExplicitAppUserModelID(strActive);
            Mutex objMutex = new Mutex(false, strActive);
            // WaitOne(0) returns at once; false means another process already owns the mutex, so
            // this instance exits silently.
            if (!objMutex.WaitOne(0, false)) {
                objMutex.Close(); 
                objMutex = null;
                Environment.Exit(0);
            }

            // Key and flags are set before any activation or licence code can read them.
            LicenseActivationWindow.CipherKey = GetCipherKey();
            LicenseActivationWindow.CipherFlags = GetCipherFlags();
            LoadConfigFile();
            // A cancelled or closed login dialog yields false or null, and both end the process.
            Nullable<bool> bResult = loginWindow.ShowDialog();
            if (!bResult.GetValueOrDefault())
            {
                Environment.Exit(0);
                return;
            }
            mainWindow = new MainWindow();
            // EnsureHandle creates the window handle without showing the window, so the hook can
            // be attached and GetHostArguments can pass the handle to hosts before ShowDialog.
            HwndSource.FromHwnd(new WindowInteropHelper(mainWindow).EnsureHandle()).AddHook(OnHostMessage);
            // Mode 1 also sets the default connection string and the connection pool on SysObj,
            // which later queries need.
            LoadStartupData(1);
            // Remoting is set up after SysObj has its data, because the marshalled object is
            // SysObj itself.
            RegisterRemoting();
            StartupBase.SysObj.UserInfo = UserInfoTable;
            StartupBase.SysObj.AddOption(StringTable.GetString(1682), StringTable.GetString(1711));
            StartupBase.SysObj.Initialize();
            Application.Current.MainWindow = mainWindow;
            // The updater is tried only on a launch without arguments, so a process started with
            // an argument goes on even when files are outdated.
            if (e.Args.Length == 0)
            {
                // True means the updater was started and the process exits; false means files are
                // current or the update failed.
                if (StartUpdater())
                {
                    Environment.Exit(0);
                    return;
                }
            }
            // System info is reloaded after the updater check and before the selected database is
            // applied.
            StartupBase.SysObj.ReloadSystemInfo();
            ApplySelectedDatabase();
            StartFastLoader();
            if (e.Args.Count() > 0)
            {
                // This argument runs a maintenance path: refresh the file list, load mode 2 data,
                // show the activation window, then exit without showing the main window.
                if (e.Args[0].ToUpper() == StringTable.GetString(1738))
                {
                    StartupBase.SysObj.UpdateDmFile();
                    LoadStartupData(2);
                    ReopenMainWindow();
                    Environment.Exit(0);
                    return;
                }
            }
            // A failed licence validation ends start-up here; CheckLicense also exits the process
            // itself in several cases.
            if (!CheckLicense())
            {
                Environment.Exit(0);
                return;
            }
            // Unlike the comparison above, this one uses the raw argument, so its case must match
            // exactly.
            if (e.Args.Length != 0 && e.Args[0] == StringTable.GetString(1745))
            {
                try
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), StringTable.GetString(1754)), LicenseText);
                }
                catch (Exception)
                {
                }
            }
            // OnMainWindowIdle is queued at ApplicationIdle priority, so it runs only after the
            // modal window has rendered and the dispatcher has no other work.
            if (mainWindow != null)
            {
                IsMainWindowShown = true;
                mainWindow.Dispatcher.BeginInvoke(new Action(OnMainWindowIdle), DispatcherPriority.ApplicationIdle);
                mainWindow.ShowDialog();
            }
            // The process exits once the modal main window closes, so nothing after ShowDialog
            // runs as a normal shutdown.
            Environment.Exit(0);
        }

        /// <summary>
        /// Shows the activation window; on OK it runs the full licence check again through
        /// IsAppReady and then refreshes the user label on the main window.
        /// </summary>
        internal static void ReopenMainWindow()
        {
            LicenseActivationWindow activationWindow = new LicenseActivationWindow();
            // The key and flags are set after the window is constructed but before ShowDialog,
            // which is when the window would use them.
            LicenseActivationWindow.CipherKey = GetCipherKey();
            LicenseActivationWindow.CipherFlags = GetCipherFlags();
            MainWindow window;
            Nullable<bool> result = activationWindow.ShowDialog();
            if (!result.GetValueOrDefault())
                return;
            if (!IsAppReady(StringTable.GetString(1771))) return;
            window = (Application.Current as App2).mainWindow;
            // Shows either the licensee name or the licensee code that CheckLicense stored, as
            // StartupBase decides.
            if (StartupBase.IsDisplayUserName())
                window.SetUserText(LastUserName);
            else
                window.SetUserText(LastUserCode);
        }

        /// <summary>
        /// After login it may ask the user to change the password and runs an external program for
        /// that. If the user record still matches the old password afterwards, the process exits.
        /// All errors are swallowed.
        /// </summary>
        private static void CheckPasswordExpiry(string password)
        {
            try
            {
                bool skip;
                // The check is skipped only when both ChangePassAfter and ChangePassLogin are 0.
                if (StartupBase.GetPasswordPolicy().ChangePassAfter == 0)
                    skip = StartupBase.GetPasswordPolicy().ChangePassLogin == 0;
                else
                    skip = false;
                if (skip) return;
                string changePasswordProgram = StringTable.GetString(1780);
                SqlCommand userCommand = new SqlCommand(string.Concat(StringTable.GetString(1813), UserInfoTable.Rows[0][StringTable.GetString(1858)].ToString()));
                DataSet userData = StartupBase.ExecuteDataSet(userCommand);
                // Each lookup that returns no row or an empty value ends the check without
                // prompting.
                if (userData.Tables[0].Rows.Count == 0) return;
                DataTable programRows = StartupBase.ExecuteDataSet(new SqlCommand(string.Concat(StringTable.GetString(1873), changePasswordProgram, StringTable.GetString(2021)))).Tables[0];
                if (programRows.Rows.Count == 0) return;
                string programArgument = programRows.Rows[0][StringTable.GetString(2024)].ToString().Trim();
                if (programArgument == "") return;
                string passwordState = userData.Tables[0].Rows[0][StringTable.GetString(2039)].ToString().Trim();
                object changedDate = userData.Tables[0].Rows[0][StringTable.GetString(2056)];
                // The main window is hidden before the prompt so that the external program appears
                // alone.
                Application.Current.MainWindow.Hide();
                // Prompt on login when the password state matches and ChangePassLogin is 1;
                // otherwise prompt only when ChangePassAfter is 3 or more, and values 1 and 2
                // return without prompting.
                if (passwordState == StringTable.GetString(1622) && StartupBase.GetPasswordPolicy().ChangePassLogin == 1)
                {
                    StartupBase.ShowMessage(1203, StringTable.GetString(2081), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    if (!(StartupBase.GetPasswordPolicy().ChangePassAfter < 3))
                        StartupBase.ShowMessage(1204, string.Format(StringTable.GetString(2172), (object)StartupBase.GetPasswordPolicy().ChangePassAfter), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    else
                        return;
                }
                StartupBase.SysObj.AddOption(StringTable.GetString(2302), changePasswordProgram);
                Process process = new Process();
                process.StartInfo.FileName = changePasswordProgram;
                // The stored program argument and the password typed at login are formatted into
                // the command line.
                process.StartInfo.Arguments = string.Format(StringTable.GetString(2305), programArgument, password);
                process.Start();
                // Blocks the UI thread until the external program exits.
                process.WaitForExit();
                // IsPasswordChanged returns true when the stored hash still equals the old
                // password's hash and the user row still exists; in that case the process exits.
                if (IsPasswordChanged(password))
                {
                    IsMainWindowShown = false;
                    Environment.Exit(0);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hashes are computed before RefreshUserInfo, then compared with the refreshed stored
        /// value. With IsNewPassword the new hash column wins when it is not empty, and the
        /// level-aware hash is used. Returns true only if the stored hash equals the hash of the
        /// given password and the user query still returns a row.
        /// </summary>
        private static bool IsPasswordChanged(string password)
        {
            string oldHash = HashPassword(password);
            string levelHash = HashPasswordByLevel(password);
            string storedHash = StartupBase.SysObj.UserInfo.Rows[0][StringTable.GetString(2328)].ToString();
            StartupBase.RefreshUserInfo();
            SqlCommand command;
            DataSet userData;
            if (StartupBase.GetPasswordPolicy().IsNewPassword)
            {
                string newHash = StartupBase.SysObj.UserInfo.Rows[0][StringTable.GetString(2345)].ToString();
                if (newHash != "") storedHash = newHash;
                oldHash = levelHash;
            }
            if (storedHash != oldHash) return false;
            command = new SqlCommand(string.Concat(StringTable.GetString(1813), UserInfoTable.Rows[0][StringTable.GetString(1858)].ToString()));
            userData = StartupBase.ExecuteDataSet(command);
            return userData.Tables[0].Rows.Count != 0;
        }

        /// <summary>
        /// Always lower-cases first, so "Abc" and "abc" give the same hash; BitConverter.ToString
        /// yields upper-case hex pairs joined by hyphens, such as "0A-1B-…".
        /// </summary>
        private static string HashPassword(string password)
        {
            password = password.ToLower();
            byte[] data = Encoding.UTF8.GetBytes(password);
            byte[] hash = ((HashAlgorithm)CryptoConfig.CreateFromName(StringTable.GetString(2364))).ComputeHash(data);
            return BitConverter.ToString(hash);
        }

        /// <summary>
        /// Same as HashPassword except that it lower-cases only when the policy level is 0, so
        /// higher levels are case-sensitive.
        /// </summary>
        private static string HashPasswordByLevel(string password)
        {
            if (StartupBase.GetPasswordPolicy().Level == 0) password = password.ToLower();
            byte[] data = Encoding.UTF8.GetBytes(password);
            byte[] hash = ((HashAlgorithm)CryptoConfig.CreateFromName(StringTable.GetString(2364))).ComputeHash(data);
            return BitConverter.ToString(hash);
        }

        /// <summary>
        /// Passes three columns of the database row chosen in the login window to
        /// SysObj.ChangeDmdvcs and saves the resulting DvcsCode in user settings. With no selection
        /// the cast gives null, the indexer throws, and the catch leaves everything unchanged.
        /// </summary>
        private void ApplySelectedDatabase()
        {
            try
            {
                if (loginWindow.DatabaseTable.Rows.Count > 0)
                {
                    DataRowView selected = loginWindow.DatabaseComboBox.SelectedItem as DataRowView;
                    StartupBase.SysObj.ChangeDmdvcs(selected[StringTable.GetString(2371)].ToString(), selected[StringTable.GetString(2386)].ToString(), selected[StringTable.GetString(2403)].ToString());
                    App.Properties.Settings.Default[StringTable.GetString(2422)] = StartupBase.SysObj.DvcsCode;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only when outdated files were fetched and the updater was started, which
        /// tells Application_Startup to exit. The updater itself is filtered out of the list, so it
        /// never replaces its own file. Files are written with their schema to a temp XML whose
        /// name contains this window's handle, and that path is passed to the updater.
        /// </summary>
        private bool StartUpdater()
        {
            string updaterName = StringTable.GetString(2441);
            DataRow[] fileRows = StartupBase.SysObj.DmfileInfo.Select(StringTable.GetString(2482));
            fileRows = fileRows.Where(row => !row[StringTable.GetString(19216)].ToString().Equals(updaterName, StringComparison.OrdinalIgnoreCase)).ToArray();
            pendingFilesTable = StartupBase.SysObj.DmfileInfo.Clone();
            pendingFilesTable.Columns.Add(new DataColumn(StringTable.GetString(2507), typeof(byte[])));
            StartupBase.SysObj.AddOption(StringTable.GetString(2302), StringTable.GetString(2532));
            // A row is outdated when SysObj.IsLatestVersion rejects its three version columns.
            DataRow[] outdatedRows = fileRows.Where(row => !StartupBase.SysObj.IsLatestVersion(row[StringTable.GetString(19207)].ToString(), row[StringTable.GetString(19216)].ToString(), row[StringTable.GetString(19235)].ToString())).ToArray();
            if (outdatedRows.Length == 0) return false;
            string[] fileNames = outdatedRows.Select(row => row[StringTable.GetString(19235)].ToString().Trim()).ToArray();
            // The trimmed file names are joined into one list and formatted into a single query
            // that returns every file at once.
            string fileList = string.Join(StringTable.GetString(2563), fileNames);
            SqlCommand command = new SqlCommand(string.Format(StringTable.GetString(2572), fileList));
            DataSet files = StartupBase.ExecuteDataSet(command);
            bool noFiles;
            if (files != null && files.Tables.Count != 0)
                noFiles = files.Tables[0].Rows.Count == 0;
            else
                noFiles = true;
            if (noFiles) return false;
            // Merge copies the query rows into the cloned schema, whose extra byte[] column
            // receives the file contents.
            pendingFilesTable.Merge(files.Tables[0]);
            if (pendingFilesTable.Rows.Count == 0) return false;
            try
            {
                string[] keptProcesses = new string[] { StringTable.GetString(109), StringTable.GetString(2746), StringTable.GetString(149), StringTable.GetString(174), StringTable.GetString(2775), StringTable.GetString(191) };
                // Other processes running from this folder are killed before the updater starts,
                // apart from names that begin with one of these prefixes.
                KillProcesses(keptProcesses);
                StartupBase.SysObj.AddOption(StringTable.GetString(2302), StringTable.GetString(2441));
                string updateFile = string.Format(StringTable.GetString(2798), Path.GetTempPath(), (object)Process.GetCurrentProcess().MainWindowHandle);
                // An older file with the same name is deleted so that WriteXml starts from an
                // empty file.
                if (File.Exists(updateFile)) File.Delete(updateFile);
                pendingFilesTable.WriteXml(updateFile, XmlWriteMode.WriteSchema);
                Process.Start(string.Format(StringTable.GetString(2827), StartupBase.SysObj.M_StartUp_Path, StringTable.GetString(2441)), string.Format(StringTable.GetString(2840), updateFile));
            }
            catch (Exception ex)
            {
                // Any failure while killing, writing or starting is shown to the user, and
                // start-up goes on without an update.
                MessageBox.Show(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Selects processes whose executable lies under StartupPath (compared without case) and
        /// whose file name does not start with any excluded prefix, then kills each one. Processes
        /// whose MainModule cannot be read throw and are skipped, as are kills that fail.
        /// </summary>
        private void KillProcesses(string[] excludedNames)
        {
            Process[] processes = Process.GetProcesses().Where(process =>
            {
                try
                {
                    string processPath = process.MainModule.FileName;
                    if (!processPath.StartsWith(StartupPath, StringComparison.OrdinalIgnoreCase))
                        return false;
                    processPath = Path.GetFileNameWithoutExtension(processPath);
                    if (excludedNames.Any(name => processPath.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                        return false;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToArray();
            foreach (Process process in processes)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Mode 1 starts the loader only after a Yes answer; mode 2 starts it at once inside a try
        /// that shows the error. In both modes StartOtherHost then starts the companion host, so
        /// two processes run.
        /// </summary>
        private void StartFastLoader()
        {
            if (FastLoaderMode == 1)
            {
                if (StartupBase.ShowMessage(10, StringTable.GetString(2851), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    Process loader = new Process();
                    loader.StartInfo.FileName = string.Concat(StartupPath, StringTable.GetString(2916));
                    // The loader gets its own title and the main window handle, the same argument
                    // format that other hosts receive.
                    loader.StartInfo.Arguments = GetHostArguments(loader.StartInfo.FileName);
                    loader.Start();
                    StartOtherHost(loader.StartInfo.FileName);
                }
            }
            else if (FastLoaderMode == 2)
            {
                try
                {
                    Process loader = new Process();
                    loader.StartInfo.FileName = string.Concat(StartupPath, StringTable.GetString(2916));
                    loader.StartInfo.Arguments = GetHostArguments(loader.StartInfo.FileName);
                    loader.Start();
                    StartOtherHost(loader.StartInfo.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Starts the module host that hostFile is not (SmProcess beside SmProcess86, and the reverse), so that
        /// both hosts run.
        /// </summary>
        private void StartOtherHost(string hostFile)
        {
            // Names are compared without case; any hostFile whose name is not the main title gets
            // the main title as its counterpart.
            string other = Path.GetFileNameWithoutExtension(hostFile).Equals(StartupBase.GetMainTitle(), StringComparison.OrdinalIgnoreCase) ? StartupBase.GetModuleTitle() : StartupBase.GetMainTitle();
            Process.Start(string.Concat(StartupPath, other, ".exe"), GetHostArguments(other));
        }

        /// <summary>
        /// The arguments a module host reads: its window title, which is its own file name (the title that
        /// StartupBase.GetModuleTitle or GetMainTitle gives), and the handle of the launcher's main window.
        /// </summary>
        private string GetHostArguments(string hostFile)
        {
            // The handle is printed as a decimal number; EnsureHandle gives the real handle even
            // while the window is hidden.
            return string.Format("{0} {1}", Path.GetFileNameWithoutExtension(hostFile), new WindowInteropHelper(mainWindow).EnsureHandle());
        }

        /// <summary>
        /// Collects characters across successive messages until a complete "/&gt;"-terminated name
        /// has arrived; it is reset after each name.
        /// </summary>
        private string hostMessage = "";

        /// <summary>
        /// A host that has taken a module sends its name back as "<<name/>", one character per message
        /// CommandMessageId; a new host of that name is started for the next command.
        /// </summary>
        private IntPtr OnHostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages return zero with handled left false, so WPF processes them normally.
            if (msg != CommandMessageId) return IntPtr.Zero;
            // Only the low 32 bits of lParam are read, and each message carries exactly one UTF-16
            // character.
            hostMessage += (char)lParam.ToInt32();
            if (hostMessage.EndsWith("/>"))
            {
                // Removes two leading and two trailing characters: "<<abc/>" has length 7,
                // Substring(2, 3) gives "abc", and "abc.exe" is started from StartupPath.
                string name = hostMessage.Substring(2, hostMessage.Length - 4);
                hostMessage = "";
                Process.Start(string.Concat(StartupPath, name, ".exe"), GetHostArguments(name));
            }
            handled = true;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Reads the version table, then walks the config XML and sets the matching static field
        /// for each named element. The connection element is turned into ConfigTable, and the
        /// connection string, primary launch command and secondary launch command are built from
        /// it. Any exception is logged, and fields already set keep their values.
        /// </summary>
        public static void LoadConfigFile()
        {
            try
            {
                VersionTable.ReadXml(string.Concat(StartupPath, StringTable.GetString(2971)));
                XDocument xDoc = XDocument.Load(string.Concat(StartupPath, StringTable.GetString(2994)), LoadOptions.PreserveWhitespace);
                XElement root = xDoc.Element(StringTable.GetString(3015));
                IEnumerable<XElement> Elements = root.Elements(StringTable.GetString(3042));
                foreach (XElement element in Elements)
                {
                    string name = element.Element(StringTable.GetString(3057)).Value;
                    string value;
                    if (name == StringTable.GetString(3066))
                    {
                        // Finds the connection element again from the document root; First returns
                        // the earliest element with that name.
                        XElement connectionElement = xDoc.Elements(StringTable.GetString(3015)).Elements(StringTable.GetString(3042))
                            .Where(x => (string)x.Element(StringTable.GetString(3057)) == StringTable.GetString(3066)).First();
                        ConfigTable = XmlTableLoader.ToDataTable(connectionElement);
                        DataRow[] rows = ConfigTable.Select(StringTable.GetString(3252));
                        if (rows.Length != 0)
                        {
                            DataRow row = rows[0];
                            string serverOptions = "";
                            // The server field may carry options after ';'; only the part before
                            // it is the server name.
                            string[] serverParts = row[StringTable.GetString(3279)].ToString().Split(';');
                            if (serverParts.Count() > 1)
                                if (!serverParts[1].ToUpper().Replace(StringTable.GetString(3308), "").Contains(StringTable.GetString(3311)))
                                {
                                    serverOptions = string.Concat(StringTable.GetString(1632), serverParts[1]);
                                    // The timeout is the text after the first '=' in that segment,
                                    // so "x=30" sets 30 seconds both here and on SysObj.
                                    StartupBase.SysObj.nTimeOutExecute = ExecuteTimeoutSeconds = Convert.ToInt32(serverParts[1].Split('=')[1].Trim());
                                }
                            // The stored password is decoded with SecondaryKey, and only the text
                            // before the first ';' is kept.
                            string password = TextCodec.ApplyTextKey(row[StringTable.GetString(3548)].ToString(), SecondaryKey, 0).Split(';')[0];
                            ConnectionString = string.Format(StringTable.GetString(3318), new object[] {
                                row[StringTable.GetString(3514)].ToString().Split(';')[0],
                                ApplicationCode,
                                string.Concat(serverParts[0], serverOptions),
                                row[StringTable.GetString(3535)].ToString().Split(';')[0],
                                password });
                            // The primary launch command uses the same format and arguments as the
                            // connection string, with only the first value taken from a different
                            // column; if that column is missing or empty it becomes "".
                            if (row.Table.Columns.Contains(StringTable.GetString(3565)) && !string.IsNullOrEmpty(row[StringTable.GetString(3565)].ToString()))
                                PrimaryLaunchCommand = string.Format(StringTable.GetString(3318), new object[] {
                                    row[StringTable.GetString(3565)].ToString().Split(';')[0],
                                    ApplicationCode,
                                    string.Concat(serverParts[0], serverOptions),
                                    row[StringTable.GetString(3535)].ToString().Split(';')[0],
                                    password });
                            else
                                PrimaryLaunchCommand = "";
                            SecondaryLaunchCommand = row.Table.Columns.Contains(StringTable.GetString(3588)) ? row[StringTable.GetString(3588)].ToString() : StringTable.GetString(1622);
                        }
                    }
                    else if (name == StringTable.GetString(3111))
                    {
                        ServerTypeKey = element.Element(StringTable.GetString(3609)).Value;
                    }
                    else if (name == StringTable.GetString(3120))
                    {
                        RemotingServiceName = element.Element(StringTable.GetString(3609)).Value;
                    }
                    else if (name == StringTable.GetString(3131))
                    {
                        RemotingUri = element.Element(StringTable.GetString(3609)).Value;
                    }
                    else if (name == StringTable.GetString(3154))
                    {
                        RemotingSecret = element.Element(StringTable.GetString(3609)).Value;
                    }
                    else if (name == StringTable.GetString(128))
                    {
                        value = element.Element(StringTable.GetString(3609)).Value;
                        // TryParse writes 0 to the field on failure, so a value that cannot be
                        // parsed turns the fast loader off.
                        int.TryParse(value, out FastLoaderMode);
                        StartupBase.SysObj.M_Fast_Loader = FastLoaderMode;
                    }
                    else if (name == StringTable.GetString(3173))
                    {
                        ReportName = element.Element(StringTable.GetString(3609)).Value;
                    }
                    else if (name == StringTable.GetString(3204))
                    {
                        value = element.Element(StringTable.GetString(3609)).Value;
                        // A value that cannot be parsed gives 0, which the default below raises to
                        // 5.
                        int.TryParse(value, out FastLoaderTimeout);
                    }
                    else if (name == StringTable.GetString(3229))
                    {
                        ProcessName = element.Element(StringTable.GetString(3609)).Value;
                        StartupBase.SysObj.M_ProcessName = ProcessName;
                    }
                }
                // Both defaults apply after the loop, so they also cover elements that were
                // missing from the file.
                if (ReportName == StringTable.GetString(1622)) ReportName = StringTable.GetString(3620);
                if (!(FastLoaderTimeout > 0)) FastLoaderTimeout = 5;
            }
            catch (Exception ex)
            {
                StartupBase.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a TCP channel from the properties and publishes SysObj under RemotingServiceName.
        /// int.Parse throws when ServerTypeKey is null or not numeric, and the catch then skips all
        /// remoting set-up silently. When RemotingSecret is set, three extra properties are added,
        /// the last holding the user's domain name.
        /// </summary>
        private void RegisterRemoting()
        {
            try
            {
                BinaryClientFormatterSinkProvider clientProvider = null;
                BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
                serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
                IDictionary properties = new Hashtable();
                properties[StringTable.GetString(3623)] = int.Parse(ServerTypeKey);
                properties[StringTable.GetString(3632)] = TypeFilterLevel.Full;
                if (!string.IsNullOrEmpty(RemotingSecret))
                {
                    properties[StringTable.GetString(3663)] = true;
                    properties[StringTable.GetString(3688)] = RemotingSecret;
                    properties[StringTable.GetString(3701)] = Environment.UserDomainName;
                }
                TcpChannel channel = new TcpChannel(properties, clientProvider, serverProvider);
                RemotingServices.Marshal(StartupBase.SysObj, RemotingServiceName);
                // The report object is published later, on the first Deactivated event, rather
                // than here.
                mainWindow.Deactivated += new EventHandler(MainWindow_Deactivated);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes itself first, so the report object is created and marshalled only once, at the
        /// first time the main window loses activation.
        /// </summary>
        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            mainWindow.Deactivated -= new EventHandler(MainWindow_Deactivated);
            ReportObject = new ReportObject(mainWindow);
            RemotingServices.Marshal(ReportObject, RemotingUri);
        }

        /// <summary>
        /// Mode 1 first puts the connection string, report path, a new connection in each of the
        /// nQConnection slots, the main window and the version table into SysObj. Both modes then
        /// read two tables for the logged-in user: options into StartupBase.Options and system
        /// variables into SysObj. Finally the language is set and ApplyCulture runs.
        /// </summary>
        internal void LoadStartupData(int mode)
        {
            string optionName = "";
            string valueName = "";
            try
            {
                DataTable optionRows, valueRows;
                if (mode == 1)
                {
                    StartupBase.SysObj.DEFAULT_CONNECTION_STRING = ConnectionString;
                    StartupBase.SysObj.SetReportPath(Path.GetFullPath(ReportName));
                    for (int index = 0; index < StartupBase.SysObj.nQConnection; index++)
                        StartupBase.SysObj.QConnection[index] = new SqlConnection(ConnectionString);
                    StartupBase.SysObj.MainForm = mainWindow;
                    StartupBase.SysObj.VersionInfo = VersionTable;
                }
                // The mode number is inserted twice into the query text, so each mode reads its
                // own option and variable sets.
                string query = string.Concat(StringTable.GetString(3724), mode.ToString().Trim(), StringTable.GetString(3777), mode.ToString().Trim());
                SqlCommand command = new SqlCommand(query);
                // The user id comes from row 0 of UserInfoTable, so a login must have filled that
                // table first.
                command.Parameters.Add(StringTable.GetString(3812), SqlDbType.Int).Value = UserInfoTable.Rows[0][StringTable.GetString(1858)];
                DataSet data = StartupBase.ExecuteDataSet(command);
                optionRows = data.Tables[0];
                valueRows = data.Tables[1];
                foreach (DataRow row in optionRows.Rows)
                {
                    // Option keys are trimmed and upper-cased, so lookups must use upper-case
                    // names.
                    optionName = row[StringTable.GetString(3057)].ToString().Trim().ToUpper();
                    StartupBase.Options[optionName] = row[StringTable.GetString(3609)];
                }
                foreach (DataRow row in valueRows.Rows)
                {
                    valueName = row[StringTable.GetString(3057)].ToString().Trim().ToUpper();
                    try
                    {
                        string valueType = row[StringTable.GetString(3829)].ToString().Trim().ToUpper();
                        if (valueType == StringTable.GetString(3838))
                        {
                            DateTime date;
                            // Date variables parse with the culture in place before ApplyCulture
                            // runs at the end of this call; an empty value becomes
                            // DateTime.MinValue.
                            if (string.IsNullOrEmpty(row[StringTable.GetString(3609)].ToString()))
                                date = DateTime.MinValue;
                            else
                                date = DateTime.Parse(row[StringTable.GetString(3609)].ToString(), StartupBase.SysObj.SysCultureInfo);
                            StartupBase.SysObj.SetSysvar(valueName, (object)date);
                        }
                        else
                        {
                            // Non-date variables also store a second column through AddSysvar2.
                            StartupBase.SysObj.SetSysvar(valueName, row[StringTable.GetString(3609)]);
                            StartupBase.SysObj.AddSysvar2(valueName, row[StringTable.GetString(3841)]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                StartupBase.SysObj.SetSysvar(StringTable.GetString(3854), (object)0);
                // Throws if the language option is missing; the outer catch then logs and
                // ApplyCulture does not run.
                StartupBase.M_LAN = StartupBase.Options[StringTable.GetString(3877)].ToString().Trim();
                ApplyCulture();
            }
            catch (Exception ex)
            {
                StartupBase.LogError(ex);
            }
        }

        /// <summary>
        /// Picks one of two base cultures from the first character of the decimal-separator option,
        /// then applies the date separator, group and decimal separators and the digit counts from
        /// the options. Each digit count is registered as both number and display format before
        /// StartupBase refreshes the culture.
        /// </summary>
        private static void ApplyCulture()
        {
            int amountDigits = 0;
            int priceDigits = 0;
            int quantityDigits = 0;
            int rateDigits = 0;
            if (StartupBase.Options[StringTable.GetString(3888)].ToString().Substring(0, 1) == StringTable.GetString(3911))
            {
                StartupBase.SysObj.SysCultureInfo = new CultureInfo(StringTable.GetString(3914), true);
            }
            else
            {
                StartupBase.SysObj.SysCultureInfo = new CultureInfo(StringTable.GetString(3925), true);
                StartupBase.SysObj.SysCultureInfo.DateTimeFormat.LongDatePattern = StringTable.GetString(3936);
            }
            // Only the first character of the option is used as the separator.
            string dateSeparator = StartupBase.Options[StringTable.GetString(3969)].ToString().Substring(0, 1);
            if (dateSeparator != "")
            {
                StartupBase.SysObj.SysCultureInfo.DateTimeFormat.DateSeparator = dateSeparator;
                // Every match of the pattern in the short-date template is replaced by the chosen
                // separator.
                StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern = Regex.Replace(StringTable.GetString(4002), StringTable.GetString(4023), dateSeparator);
            }
            // If any step in this block throws, the digit counts not yet read stay 0.
            try
            {
                if (StartupBase.Options[StringTable.GetString(4026)].ToString() != "")
                    StartupBase.SysObj.SysCultureInfo.NumberFormat.NumberGroupSeparator = StartupBase.Options[StringTable.GetString(4026)].ToString().Substring(0, 1);
                if (StartupBase.Options[StringTable.GetString(3888)].ToString() != "")
                    StartupBase.SysObj.SysCultureInfo.NumberFormat.NumberDecimalSeparator = StartupBase.Options[StringTable.GetString(3888)].ToString().Substring(0, 1);
                amountDigits = ParseMinorVersion(StartupBase.Options[StringTable.GetString(4057)].ToString());
                priceDigits = ParseMinorVersion(StartupBase.Options[StringTable.GetString(4076)].ToString());
                quantityDigits = ParseMinorVersion(StartupBase.Options[StringTable.GetString(4101)].ToString());
                rateDigits = ParseMinorVersion(StartupBase.Options[StringTable.GetString(4118)].ToString());
            }
            catch (Exception)
            {
            }
            StartupBase.SysObj.SetNumberFormat(StringTable.GetString(4141), (object)amountDigits);
            StartupBase.SysObj.SetNumberFormat(StringTable.GetString(4156), (object)priceDigits);
            StartupBase.SysObj.SetNumberFormat(StringTable.GetString(4177), (object)quantityDigits);
            StartupBase.SysObj.SetNumberFormat(StringTable.GetString(4200), (object)rateDigits);
            StartupBase.SysObj.SetDisplayFormat(StringTable.GetString(4141), (object)amountDigits);
            StartupBase.SysObj.SetDisplayFormat(StringTable.GetString(4156), (object)priceDigits);
            StartupBase.SysObj.SetDisplayFormat(StringTable.GetString(4177), (object)quantityDigits);
            StartupBase.SysObj.SetDisplayFormat(StringTable.GetString(4200), (object)rateDigits);
            StartupBase.RefreshCulture();
        }

        /// <summary>
        /// Counts the digits after '.' in the second comma group of the first ';' section. Example:
        /// "#,##0.00" gives groups "#" and "##0.00", parts "##0" and "00", and so 2. "0.00" has no
        /// comma and returns 0, as does "#,##0".
        /// </summary>
        public static int ParseMinorVersion(string format)
        {
            format = format.Trim();
            int digits = 0;
            string[] sections = format.Split(';');
            string[] groups = sections[0].Split(',');
            if (!(groups.Length < 2))
            {
                string[] parts = groups[1].Split('.');
                if (!(parts.Length < 2)) digits = parts[1].Length;
            }
            return digits;
        }

        /// <summary>
        /// Reads Initial Catalog from the current connection string and replaces one token in it; a
        /// null connection string gives an empty catalog.
        /// </summary>
        public static string Database
        {
            get
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConnectionString);
                string database = builder.InitialCatalog;
                database = database.Replace(StringTable.GetString(2021), StringTable.GetString(4229));
                return database;
            }
        }

        /// <summary>
        /// Returns false when the running application is not App2; otherwise it refreshes the
        /// culture and returns the result of the full licence check. The name argument is not read.
        /// </summary>
        internal static bool IsAppReady(string name)
        {
            App2 app = Application.Current as App2;
            if (app == null) return false;
            StartupBase.RefreshCulture();
            return app.CheckLicense();
        }

        /// <summary>
        /// True when some row whose first column equals name has a byte column whose MD5 hex equals
        /// value; rows for other names are skipped.
        /// </summary>
        private bool MatchesAnyRowValue(DataTable table, string value, string name)
        {
            foreach (DataRow row in table.Rows)
            {
                string rowName = row[StringTable.GetString(3609)].ToString().Trim();
                if (rowName != name)
                    continue;
                byte[] data = (byte[])row[StringTable.GetString(4234)];
                string hash = TextCodec.ComputeMd5Hex(data);
                if (hash == value) return true;
            }
            return false;
        }

        /// <summary>
        /// Same comparison as MatchesAnyRowValue, except that rows whose upper-cased name column
        /// equals one fixed value are skipped.
        /// </summary>
        internal static bool ContainsRowValue(DataTable table, string value, string name)
        {
            foreach (DataRow row in table.Rows)
            {
                if (row[StringTable.GetString(3609)].ToString().Trim() != name)
                    continue;
                if (row[StringTable.GetString(3057)].ToString().Trim().ToUpper() == StringTable.GetString(4249))
                    continue;
                byte[] data = (byte[])row[StringTable.GetString(4234)];
                string hash = TextCodec.ComputeMd5Hex(data);
                if (hash == value)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads registration rows, key rows and the machine code in one query, validates the
        /// registration, then decodes the key and compares its parts with the machine code, a code
        /// derived from the server date and the MD5 of the registration. The results decide
        /// AuthStatus, the licensee name and code, the licence state on SysObj, and whether
        /// CheckActiveClients runs. It returns false only when ShowValidationError reports an
        /// error; other hard failures exit the process directly.
        /// </summary>
        private bool CheckLicense()
        {
            string encodedKey = "";
            DateTime serverDate;
            double dateCode;
            string machineCode;
            int licenseFlags = 0;
            try
            {
                SqlCommand command = new SqlCommand(StringTable.GetString(4268));
                command.Parameters.Add(StringTable.GetString(4476), SqlDbType.VarChar).Value = StartupBase.SysObj.DvcsCode;
                DataSet licenseData = StartupBase.ExecuteDataSet(command);
                DataTable registrationRows = licenseData.Tables[0];
                DataTable keyRows = licenseData.Tables[1];
                machineCode = licenseData.Tables[2].Rows[0][0].ToString();
                byte[] registrationBytes = null;
                byte[] decodedBytes = null;
                // With no registration row the default registration bytes are used, so the rest of
                // the check still runs.
                registrationBytes = registrationRows.Rows.Count > 0 ? (byte[])registrationRows.Rows[0][StringTable.GetString(4234)] : PasswordPolicyChecker.GetDefaultRegistration();
                LicenseText = TextCodec.ComputeMd5Hex(registrationBytes);
                DataTable regInfo = LicenseActivationWindow.ParseRegInfo(registrationBytes);
                App.MainWindow.LoadPathParts(regInfo);
                int validation = LicenseActivationWindow.ValidateRegistrationTable(regInfo);
                if (LicenseActivationWindow.ShowValidationError(validation))
                    return false;
                if (keyRows.Rows.Count > 0) encodedKey = keyRows.Rows[0][StringTable.GetString(3609)].ToString().Trim() ?? "";
                DataTable serverRows = null;
                // The command object is reused, so its DvcsCode parameter stays attached to the
                // second query.
                command.CommandText = StringTable.GetString(4487);
                DataSet serverData = StartupBase.ExecuteDataSet(command, true);
                serverRows = serverData.Tables[0];
                serverDate = (DateTime)serverRows.Rows[0][StringTable.GetString(4614)];
                // The date code adds Year*365, Month*59, Day and Hour; for example month 3, day 10
                // and hour 9 contribute 177 + 10 + 9 on top of the year term.
                dateCode = serverDate.Year * 365 + serverDate.Month * 59 + serverDate.Day + serverDate.Hour;
                // Precedence gives (Minute*Second*Millisecond) | (Year*365 + Month*59 + Day); when
                // minute, second or millisecond is 0 the product is 0 and the stamp equals the
                // date part.
                long dateStamp = serverDate.Minute * serverDate.Second * serverDate.Millisecond | serverDate.Year * 365 + serverDate.Month * 59 + serverDate.Day;
                string dateKey = TextCodec.ToBaseString(dateStamp);
                string decodedKey = TextCodec.UnpackText(encodedKey, logSource, logType, 1);
                string[] keyParts = SeparatorPattern.Split(decodedKey);
                int registeredFlag;
                // Part 0 is the machine code, part 1 the date code, part 2 a hash, and an optional
                // part 3 the date key; fewer than three parts only writes a log entry.
                if (!(keyParts.Length < 3))
                {
                    string keyDateCode = keyParts[1];
                    decodedBytes = TextCodec.UnpackBytes(registrationBytes, TextCodec.ToUtf8Bytes(GetCipherKey()), GetCipherFlags(), 0);
                    StartupBase.SysObj.RegInfo = TextCodec.ParseXmlTable(TextCodec.FromUtf8Bytes(decodedBytes));
                    // Name and code start from fixed string-table values and are replaced only
                    // when the key matches this machine and date.
                    LastUserName = StringTable.GetString(4627);
                    LastUserCode = StringTable.GetString(4716);
                    DataTable licenseInfo = StartupBase.SysObj.GetLicenseInfo();
                    bool isInvalid = false;
                    double parsedDateCode = 0d;
                    double.TryParse(keyDateCode, out parsedDateCode);
                    if (licenseInfo == null)
                    {
                        AuthStatus = 1;
                        isInvalid = true;
                    }
                    else
                    {
                        if (LaunchArgument == StringTable.GetString(4757))
                            licenseInfo.WriteXml(Path.Combine(Path.GetTempPath(), StringTable.GetString(4762)));
                        // Licence info must have exactly 17 rows, because rows 1, 6, 7 and 10 are
                        // read by index; any other count shows a message and exits.
                        if (licenseInfo.Rows.Count == 17)
                        {
                            if (licenseInfo.Rows[6][StringTable.GetString(1348)].ToString().ToUpper() != StringTable.GetString(4779))
                            {
                                AuthStatus = 2;
                                isInvalid = true;
                                // Even when row 6 marks the licence invalid, the licensee name and
                                // code are still shown if machine and date code match.
                                if (keyParts[0].Trim() == machineCode && dateCode == parsedDateCode)
                                {
                                    LastUserName = App.MainWindow.ReadStatusText(licenseInfo);
                                    LastUserCode = licenseInfo.Rows[1][StringTable.GetString(1348)].ToString();
                                }
                            }
                            UpdateVersionType(licenseInfo);
                        }
                        else
                        {
                            StartupBase.ShowMessage(220, StringTable.GetString(4788), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            Environment.Exit(0);
                            return false;
                        }
                    }
                    // Machine code, date key and machine name are lower-cased and escaped
                    // together, and the result is the row name used in the comparisons below.
                    string machineHash = Uri.EscapeDataString(string.Format(StringTable.GetString(4873), machineCode, dateKey, Environment.MachineName).ToLower());
                    // Keys with a fourth part need a registration row whose name column matches
                    // machineHash and a date key that equals part 3; shorter keys only need
                    // LicenseText to equal part 2.
                    if (keyParts.Length > 3)
                    {
                        if (registrationRows.Rows.Count == 0)
                            isInvalid = true;
                        else if (keyParts[3] != dateKey || machineHash != registrationRows.Rows[0][StringTable.GetString(3609)].ToString().Trim())
                            isInvalid = true;
                    }
                    else
                    {
                        if (LicenseText != keyParts[2]) isInvalid = true;
                    }
                    if (!isInvalid)
                    {
                        if (keyParts[0].Trim() == machineCode && dateCode == parsedDateCode)
                        {
                            LastUserName = App.MainWindow.ReadStatusText(licenseInfo);
                            LastUserCode = licenseInfo.Rows[1][StringTable.GetString(1348)].ToString();
                            licenseTable = licenseInfo;
                            App.Properties.Settings.Default[StringTable.GetString(4249)] = App.MainWindow.ReadNameText(licenseInfo);
                            App.Properties.Settings.Default[StringTable.GetString(4896)] = App.MainWindow.ReadCodeText(licenseInfo);
                        }
                        else
                        {
                            IsRegistered = false;
                            StartupBase.SysObj.RegInfo = null;
                        }
                    }
                    else
                    {
                        IsRegistered = false;
                        StartupBase.SysObj.RegInfo = null;
                    }
                    DataSet clientData = StartupBase.ExecuteDataSet(StringTable.GetString(4915));
                    DataTable clientRows = clientData.Tables[0];
                    // Bit 0 of the licence state is set when a client row for this machine carries
                    // a hash equal to key part 2.
                    if (ContainsRowValue(clientRows, keyParts[2], machineHash)) licenseFlags = 1;
                    if (isInvalid || licenseFlags == 1 && !MatchesAnyRowValue(clientRows, keyParts[2], machineHash))
                    {
                        CheckActiveClients();
                    }
                }
                else
                    WriteLicenseLog(string.Format(StringTable.GetString(4952), StringTable.GetString(4967), decodedKey));
                registeredFlag = IsRegistered ? 2 : 0;
                // Bit 1 comes from IsRegistered, so the state is 0 to 3; for example 1 | 2 gives
                // 3.
                StartupBase.SysObj.SetLicState(licenseFlags | registeredFlag);
                // Too many active clients shows the expired window and exits even if every key
                // check passed.
                if (!IsClientCountValid(licenseTable))
                {
                    LicenseExpiredWindow expiredWindow = new LicenseExpiredWindow();
                    expiredWindow.ShowDialog();
                    Environment.Exit(0);
                    return false;
                }
                // Each call creates a new timer whose handler removes itself on the first tick, so
                // each timer re-checks the client count only once, ten minutes later.
                DispatcherTimer checkTimer = new DispatcherTimer();
                checkTimer.Tick += new EventHandler(ClientCheckTimer_Tick);
                checkTimer.Interval = new TimeSpan(0, 10, 0);
                checkTimer.Start();
            }
            catch (Exception ex)
            {
                // Errors are recorded both in the temp licence log and through
                // StartupBase.LogError.
                WriteLicenseLog(string.Format(StringTable.GetString(4952), StringTable.GetString(4976), ex.Message));
                StartupBase.LogError(ex);
            }
            return true;
        }

        /// <summary>
        /// Overwrites one fixed temp file on every call, so only the latest entry remains; write
        /// failures are ignored.
        /// </summary>
        private void WriteLicenseLog(string text)
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), StringTable.GetString(4983));
                File.WriteAllText(path, text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps row 10 of the licence info to one of four suffixes, or "" for any other code, and
        /// appends it to the trimmed version text in row 0 of VersionTable; null licence info
        /// appends the default suffix.
        /// </summary>
        private void UpdateVersionType(DataTable licenseInfo)
        {
            string versionType = StringTable.GetString(4998);
            if (licenseInfo != null)
            {
                versionType = licenseInfo.Rows[10][StringTable.GetString(1348)].ToString().Trim();
                if (versionType == StringTable.GetString(5005))
                    versionType = StringTable.GetString(5017);
                else if (versionType == StringTable.GetString(5008))
                    versionType = StringTable.GetString(5024);
                else if (versionType == StringTable.GetString(5011))
                    versionType = StringTable.GetString(5031);
                else if (versionType == StringTable.GetString(5014))
                    versionType = StringTable.GetString(4998);
                else
                    versionType = "";
            }
            VersionTable.Rows[0][StringTable.GetString(5038)] = string.Concat(VersionTable.Rows[0][StringTable.GetString(5038)].ToString().Trim(), versionType);
        }

        /// <summary>
        /// Runs two count queries and exits the process when either first cell exceeds 100, showing
        /// the message when one setting has a given value; when the setting differs, the message is
        /// shown before the queries instead. The cast requires the cell to hold an Int32, and empty
        /// results are skipped.
        /// </summary>
        private bool CheckActiveClients()
        {
            if (App.Properties.Settings.Default[StringTable.GetString(255)].ToString() != StringTable.GetString(5005))
            {
                StartupBase.ShowMessage(120, StringTable.GetString(5053), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            string[] queries = new string[] { StringTable.GetString(5277), StringTable.GetString(5589) };
            foreach (string query in queries)
            {
                DataSet data = StartupBase.ExecuteDataSet(new SqlCommand(query));
                if (data == null || data.Tables.Count == 0)
                    continue;
                if (data.Tables[0].Rows.Count == 0)
                    continue;
                int count = (int)data.Tables[0].Rows[0][0];
                if (count > 100)
                {
                    if (App.Properties.Settings.Default[StringTable.GetString(255)].ToString() == StringTable.GetString(5005))
                        StartupBase.ShowMessage(120, StringTable.GetString(5053), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    mainWindow = null;
                    Environment.Exit(0);
                    return false;
                }
            }
            return true;
        }

        private void ClientCheckTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            // The handler detaches itself, so this timer does nothing on later ticks.
            timer.Tick -= new EventHandler(ClientCheckTimer_Tick);
            if (!isCheckingClient)
            {
                isCheckingClient = true;
                // The flag is cleared before the modal window opens, so it covers only the count
                // query.
                if (!IsClientCountValid(licenseTable))
                {
                    isCheckingClient = false;
                    LicenseExpiredWindow expiredWindow = new LicenseExpiredWindow();
                    expiredWindow.ShowDialog();
                    Environment.Exit(0);
                }
                isCheckingClient = false;
            }
        }

        /// <summary>
        /// The limit comes from row 7 of the licence info; a missing table, unparsable text or 0
        /// gives 3. The query takes ApplicationCode, and a result with no tables counts as valid.
        /// Example: with a limit of 5, six rows fail and five pass.
        /// </summary>
        private bool IsClientCountValid(DataTable licenseInfo)
        {
            int maxClients = 0;
            if (licenseInfo != null)
            {
                int.TryParse(licenseInfo.Rows[7][StringTable.GetString(1348)].ToString(), out maxClients);
            }
            if (maxClients == 0) maxClients = 3;
            string query = string.Format(StringTable.GetString(5901), ApplicationCode);
            DataSet data = StartupBase.ExecuteDataSet(new SqlCommand(query), true);
            if (data.Tables.Count == 0)
                return true;
            return data.Tables[0].Rows.Count <= maxClients;
        }

        /// <summary>
        /// Streams prefix + command + suffix to a host window found by title, one character per
        /// message. Returns false, and resets WindowHandle, when the window found is the same as
        /// last time or when none is found, so consecutive calls to the same host alternate between
        /// sending and failing.
        /// </summary>
        private static bool SendToRunningInstance(string mode, string command)
        {
            string message = string.Concat(MessagePrefix, command, MessageSuffix);
            bool sent = false;
            string windowTitle = mode;
            // One mode value selects the main title; every other value selects the module title.
            if (mode == StringTable.GetString(86))
                windowTitle = StartupBase.GetMainTitle();
            else
                windowTitle = StartupBase.GetModuleTitle();
            IntPtr handle = FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, windowTitle);
            if (WindowHandle.ToInt64() == handle.ToInt64())
            {
                WindowHandle = IntPtr.Zero;
                return false;
            }
            WindowHandle = handle;
            if (handle.ToInt64() == 0)
                return false;
            sent = true;
            int index = 0;
            // Characters are sent in order with blocking SendMessage, which is how OnHostMessage
            // can rebuild the string on the other side.
            while (index < message.Length)
            {
                SendMessage(handle, CommandMessageId, IntPtr.Zero, new IntPtr((int)message[index]));
                index++;
            }
            return sent;
        }

        /// <summary>
        /// Does nothing for an empty command. For a module assembly it sends a message with path,
        /// arguments, this window's handle and SysObj.HandleWaiting to a running host, and starts
        /// the file only if that send fails. Non-module files show a notice and are always started.
        /// Errors, including a missing file, are logged.
        /// </summary>
        internal static void LaunchOrFocusProcess(string command, string arguments, string mode)
        {
            try
            {
                if (string.IsNullOrEmpty(command))
                    return;
                if (IsLaunchableModule(command))
                {
                    string message = string.Concat(StartupPath, command);
                    message = string.Concat(message, StringTable.GetString(6341));
                    message = string.Concat(message, StringTable.GetString(6346), arguments);
                    message = string.Concat(message, StringTable.GetString(6346), Process.GetCurrentProcess().MainWindowHandle.ToString());
                    message = string.Concat(message, StringTable.GetString(6346), StartupBase.SysObj.HandleWaiting.ToString());
                    if (!SendToRunningInstance(mode, message))
                    {
                        // Only the text before the first ';' is the file name; the rest of the
                        // command is not used to start the process.
                        string[] parts = command.Split(';');
                        Process.Start(string.Concat(StartupPath, parts[0]), arguments.ToString());
                    }
                }
                else
                {
                    MessageBox.Show(StringTable.GetString(6349));
                    string[] parts = command.Split(';');
                    Process.Start(string.Concat(StartupPath, parts[0]), arguments.ToString());
                }
            }
            catch (Exception ex)
            {
                StartupBase.LogError(ex);
            }
        }

        /// <summary>
        /// Stores the command and a transformed copy on SysObj, then loads the assembly from its
        /// bytes and returns true only if it has a type with the expected name that exposes a
        /// method with the expected name. The parameters stay set even when it returns false.
        /// </summary>
        private static bool IsLaunchableModule(string command)
        {
            StartupBase.SysObj.SetParameters(new string[] { StringTable.GetString(2302), StringTable.GetString(1682) }, new string[] { command, command.ToUpper().Replace(StringTable.GetString(6422), StringTable.GetString(6431)) });
            // Loading from bytes leaves the file itself unlocked, so an updater can replace it
            // while this process runs.
            Assembly assembly = Assembly.Load(File.ReadAllBytes(string.Concat(StartupPath, command.Split(';')[0])));
            Type[] types = assembly.GetTypes();
            Type moduleType = types.FirstOrDefault(type => type.Name == StringTable.GetString(19254));
            if (moduleType == null)
                return false;
            MethodInfo method = moduleType.GetMethod(StringTable.GetString(128));
            if (method != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// SQL errors and other errors get different captions, and setting Handled keeps the
        /// application running after either kind.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception is SqlException)
            {
                MessageBox.Show(string.Concat(StringTable.GetString(6440), e.Exception.Message), StringTable.GetString(6459));
            }
            else
            {
                MessageBox.Show(string.Concat(StringTable.GetString(6472), e.Exception.Message), StringTable.GetString(6493));
            }
          
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(e.Exception, true);
            System.Diagnostics.StackFrame frame = st.GetFrame(0);
            int line = frame.GetFileLineNumber();

            e.Handled = true;
        }

        /// <summary>
        /// Runs once after the main window is idle: opens a link in the main window, then checks
        /// password expiry with the password still held by the login window's password box.
        /// </summary>
        private void OnMainWindowIdle()
        {
            App.MainWindow.OpenLink(StringTable.GetString(6559));
            CheckPasswordExpiry(loginWindow.PasswordBox.Password);
        }
    }
}
