/*
 * The main window sets itself up on load and guards its closing with a prompt and an update check.
 * On load it marks the window as shown, reads a startup count, builds menus and commands, enables
 * the command box worker and records its native handle. It then queues two follow-up actions on
 * the dispatcher. On closing it disables that worker and sets the shared shutdown flag. Once the
 * window has been shown, it also blocks closing while a checked process runs, asks for
 * confirmation and runs the update prompt and reporting before the base close.
 */
using DalnoLio;
using SmcbnvLib;
using ZalveMex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows.Interop;

namespace App
{

    public partial class MainWindow : Window, IComponentConnector
    {
        public MainWindow()
        {
            this.commands = null;
            this.commandList = null;
            this.currentSource = null;
            this.itemFactory = new BitmapConverter();
            DateTime now = DateTime.Now;
            // Starting one day before construction keeps lastRefresh in the past from the first
            // moment.
            this.lastRefresh = now.AddDays(-1.0);
            this.pageTable = null;
            this.InitializeComponent();
            // EnsureHandle creates the native window handle before the window is shown.
            new WindowInteropHelper(this).EnsureHandle();
            this.MaDvcsLink.Inlines.Add(App2.LocalSettings[StringTable.GetString(1771)].Trim());
            // Registering on the routed MenuItem.ClickEvent sends clicks from every menu item in
            // the window's tree to menu_Click as they bubble up.
            this.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(this.menu_Click));
        }
        /// <summary>
        /// OnClosing sets this before any cancel check, so it stays true even when the close is
        /// then cancelled.
        /// </summary>
        public static bool IsShuttingDown = false;
        internal static string CurrentPath = "";
        /// <summary>
        /// Registered with a default of false and read and written through the BindingLog wrapper.
        /// </summary>
        public static readonly DependencyProperty BindingLogProperty = DependencyProperty.Register(StringTable.GetString(11487), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        public bool BindingLog
        {
            get
            {
                return (bool)this.GetValue(BindingLogProperty);
            }

            set
            {
                this.SetValue(BindingLogProperty, value);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The worker is switched off first, so a cancelled close still leaves it disabled.
            if (CommandBox.Worker != null && CommandBox.Worker.IsEnabled)
            {
                CommandBox.Worker.IsEnabled = false;
            }
            MainWindow.IsShuttingDown = true;
            // Before Loaded has run, the method returns without prompts and without calling
            // base.OnClosing.
            if (!App2.IsMainWindowShown)
            {
                return;
            }
            // While the checked process runs, the close is cancelled and only an information
            // message is shown.
            bool processRunning = App.ProcessChecker.IsProcessRunning();
            if (processRunning)
            {
                e.Cancel = true;
                StartupBase.ShowMessage(100, StringTable.GetString(7353), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // No is the default button, and answering No cancels the close.
            MessageBoxResult answer = StartupBase.ShowMessage(110, StringTable.GetString(7474), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }
            this.PromptUpdate();
            OpenLink(StringTable.GetString(7519));
            Reporting.EventTracker.SendEvent();
            ProgressReporter.Report(0);
            StampedFileCache.StopWorker();
            base.OnClosing(e);
        }

        /// <summary>
        /// The method returns early when the log directory matches string 5005, or when the query
        /// yields no rows. Otherwise it reads flag columns from the first row of the last table and
        /// may call ApplyUpdate.
        /// </summary>
        private void PromptUpdate()
        {
            bool matches = StartupInitializer.LogDirectory == StringTable.GetString(5005);
            if (matches)
            {
                return;
            }
            DataSet dataSet = StartupBase.ExecuteDataSet(new SqlCommand(StringTable.GetString(7532)), true);
            bool noRows;
            // noRows is true for a null data set, no tables, or an empty first table. With two
            // tables, row presence is checked on Tables[0] but values are read from
            // Tables[1].Rows[0].
            if (dataSet != null && dataSet.Tables.Count != 0)
            {
                noRows = (dataSet.Tables[0].Rows.Count == 0);
            }
            else
            {
                noRows = true;
            }
            if (noRows)
            {
                return;
            }
            // When the first flag matches, a warning naming ConfigDirectory is shown and the
            // update runs without asking.
            matches = Convert.ToString(dataSet.Tables[dataSet.Tables.Count - 1].Rows[0][StringTable.GetString(7585)]) == StringTable.GetString(5005);
            if (matches)
            {
                StartupBase.ShowMessage(183, string.Format(StringTable.GetString(7610), StartupInitializer.ConfigDirectory), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.ApplyUpdate();
                return;
            }
            // When only the second flag matches, the user is asked, and the dated or undated
            // wording depends on the date column.
            matches = Convert.ToString(dataSet.Tables[dataSet.Tables.Count - 1].Rows[0][StringTable.GetString(7756)]) == StringTable.GetString(5005);
            if (matches)
            {
                string message = "";
                object updateDateValue = dataSet.Tables[dataSet.Tables.Count - 1].Rows[0][StringTable.GetString(7785)];
                // Both a null and a DBNull date fall through to the undated question.
                if (updateDateValue != null && !(updateDateValue is DBNull))
                {
                    string dateFormat = StringTable.GetString(1625);
                    DateTime updateDate = (DateTime)updateDateValue;
                    // The date is formatted with the current culture's short pattern, and the
                    // first ten characters are placed into format 1625.
                    string dateText = string.Format(dateFormat, updateDate.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern).Substring(0, 10));
                    MessageBoxResult datedAnswer = StartupBase.ShowMessage(228, string.Format(StringTable.GetString(7812), dateText), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (datedAnswer == MessageBoxResult.Yes)
                    {
                        this.ApplyUpdate();
                    }
                    return;
                }
                // The undated question fills its placeholder with an empty string.
                message = string.Format(StringTable.GetString(7956), "");
                MessageBoxResult answer = StartupBase.ShowMessage(181, message, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Yes)
                {
                    this.ApplyUpdate();
                }
            }
        }

        /// <summary>
        /// ApplyUpdate shows the DelayTimer modally and then re-activates this window so the
        /// following message appears over it. Any exception is logged and not rethrown.
        /// </summary>
        private void ApplyUpdate()
        {
            try
            {
                DelayTimer timer = new DelayTimer(1.0);
                timer.ShowDialog();
                this.Activate();
                StartupBase.ShowMessage(1024, StringTable.GetString(8057), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (Exception ex)
            {
                StartupBase.LogError(ex);
            }
        }

        internal static void LoadPathParts(DataTable table)
        {
            // CurrentPath is cleared first, so a null table leaves it empty.
            CurrentPath = "";
            if (table != null)
            {
                // Index 10 reads the eleventh row of the table.
                CurrentPath = Convert.ToString(table.Rows[10][StringTable.GetString(1348)]).Trim();
            }
            // Splitting on '/' turns "a/b/c" into three parts, and an empty value gives a single
            // empty part.
            MainWindow.pathParts = new List<string>(Convert.ToString(App2.UserInfoTable.Rows[0][StringTable.GetString(8120)]).Split(new char[] { '/' }));
        }

        private void MainView2_Loaded(object sender, RoutedEventArgs e)
        {
            App2.IsMainWindowShown = true;
            try
            {
                if (!StartupBase.IsVie)
                {
                    this.ServerText.Text = StringTable.GetString(8133);
                }
                // If the value does not parse, startupCount is set to 0.
                int.TryParse(Convert.ToString(App2.UserInfoTable.Rows[0][StringTable.GetString(8146)]), out MainWindow.startupCount);
                this.LaunchPageProcess();
                this.ResetMenu();
                this.LoadCommands();
                this.WireMenuEvents();
                this.LoadConnectionDetails();
                // This is the worker that OnClosing disables.
                this.CommandBox.Worker.IsEnabled = true;
                StartupBase.SysObj.MainWindowHandle = new WindowInteropHelper(this).Handle;
                // Index 0 is chosen when M_LAN matches string 6850, otherwise index 1.
                this.LanguageBox.SelectedIndex = (StartupBase.M_LAN == StringTable.GetString(6850)) ? 0 : 1;
                // Background priority is higher than ApplicationIdle, so ResetSelection runs
                // before LogOut, and both run after Loaded returns.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(this.ResetSelection));
                this.Dispatcher.BeginInvoke(new Action(this.LogOut), DispatcherPriority.ApplicationIdle, new object[0]);
            }
            catch (Exception ex)
            {
                // Any failure is logged and the remaining setup steps are skipped.
                StartupBase.LogError(ex);
            }
        }

        private void StartRefreshThread(bool force)
        {
            MainWindow.GridRefresher refresher = new MainWindow.GridRefresher();
            refresher.Owner = this;
            // With force set, the network availability check is bypassed.
            if (!force && !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                return;
            }
            refresher.PanelGrid = (this.Content as Grid);
            // The refresh stops when the content is not a Grid or the grid already has more than
            // one child.
            if (refresher.PanelGrid == null || refresher.PanelGrid.Children.Count > 1)
            {
                return;
            }
            Notify.IsDebug = App2.LaunchArgument == StringTable.GetString(5005);
            // Thread.Start() without an argument passes null to OnLoadedDispatch.
            Thread thread = new Thread(new ParameterizedThreadStart(refresher.OnLoadedDispatch));
            thread.Start();
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // OriginalSource is used, so a click on a button nested anywhere in the routed path is
            // caught.
            Button button = e.OriginalSource as Button;
            if (button == null)
            {
                return;
            }
            try
            {
                string buttonName = button.Name;
                // These two button names send the same tracking event and progress report 0 that
                // OnClosing sends.
                bool reportsSession = buttonName == StringTable.GetString(8163) || buttonName == StringTable.GetString(8180);
                if (reportsSession)
                {
                    Reporting.EventTracker.SendEvent();
                    ProgressReporter.Report(0);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user in a message box instead of being logged.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// FindGridItem returns null when the content is not a Grid. Otherwise progress 1 is
        /// reported whether or not LauncherBorder.Create returns an item.
        /// </summary>
        private LauncherBorder FindGridItem()
        {
            Grid grid = this.Content as Grid;
            if (grid == null)
            {
                return null;
            }
            LauncherBorder result = LauncherBorder.Create();
            ProgressReporter.Report(1);
            if (result == null)
            {
                return null;
            }
            return result;
        }

        private DataTable commandTable;

        /// <summary>
        /// This static count is shared by all instances and filled on Loaded from the user info
        /// table.
        /// </summary>
        private static int startupCount;

        private static List<string> pathParts;

        private IEnumerable<Command> commands;

        private List<Command> commandList;

        private SysContextMenu currentSource;

        private readonly BitmapConverter itemFactory;

        private DateTime lastRefresh;

        private DataTable pageTable;

        internal MainWindow Owner;

        private bool isLoaded;
    }
}
