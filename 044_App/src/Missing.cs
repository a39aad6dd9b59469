// The launcher's settings, helpers, small windows and the members of App2, LoginWindow and MainWindow that
// its start, login and main window use.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using DalnoLio;
using ZalveMex;

namespace App.Properties
{
    /// <summary>The launcher's own settings, read and written by name (Settings.Default[name]); a name never set reads as "".</summary>
    internal sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string name]
        {
            get { return values.TryGetValue(name, out object value) && value != null ? value : ""; }
            set { values[name] = value; }
        }
    }
}

namespace App
{
    /// <summary>Columns of SysObj.CommandInfo, the ones ZalveMex.Command(DataRow) reads.</summary>
    internal static class CommandTableColumn
    {
        internal const string CmdId = "menu_id";
        internal const string ParentId = "menu_id0";
        internal const string Cmd = "bar";
        internal const string Cmd2 = "bar2";
        internal const string ModuleCode = "nh_menu";
        internal const string ProgramFunc = "procedure";
        internal const string Seq = "stt";
    }

    /// <summary>The system object the login window works on until a user is logged in.</summary>
    internal class HOSTdbBase : SysLib.SysObject
    {
    }

    public partial class App2
    {
        internal static void SaveLocalSettings()
        {
            LocalSettings.Save();
        }

        /// <summary>The unit rows that the login read (code, name, English name).</summary>
        internal static DataTable UnitTable { get { return ((App2)Current).loginWindow.DatabaseTable; } }
    }

    public partial class LoginWindow
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Asks the window manager for a dark title bar (attribute 20); older Windows ignore it.</summary>
        void EnableDarkTitle()
        {
            try
            {
                int on = 1;
                DwmSetWindowAttribute(new WindowInteropHelper(this).EnsureHandle(), 20, ref on, sizeof(int));
            }
            catch (Exception)
            {
            }
        }
    }

    public partial class DvcsSettingsDialog
    {
        /// <summary>The row of the login's unit list whose code is the box's code, or null.</summary>
        internal DataRowView GetComboValue(AutoCompleteTextBox box)
        {
            return App2.UnitTable.DefaultView.Cast<DataRowView>().FirstOrDefault(row => row[StringTable.GetString(2371)].ToString().Trim() == box.Value.Trim());
        }
    }

    public partial class MainWindow
    {
        internal void SetUserText(string text)
        {
            Title = text;
        }

        /// <summary>Builds the submenus of the top menu items from the rows of the menu query.</summary>
        void UpdateMenuItems(DataRow[] rows)
        {
            foreach (MenuItem item in CommandMenu.Items.OfType<MenuItem>().ToArray())
                BuildMenu(item, item.Tag.ToString(), rows);
        }

        /// <summary>Adds the launcher border to the window's grid from a worker thread.</summary>
        internal class GridRefresher
        {
            public MainWindow Owner;
            public Grid PanelGrid;

            public void OnLoadedDispatch(object state)
            {
                Owner.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LauncherBorder item = Owner.FindGridItem();
                    if (item != null) PanelGrid.Children.Add(item);
                }));
            }
        }

        /// <summary>A command waiting for the launch throttle; its timer starts it once.</summary>
        class DelayedRun
        {
            public ConnectionInfo State;
            public DispatcherTimer Timer;

            public void OnTimerTick(object sender, EventArgs e)
            {
                Timer.Stop();
                Timer.Tick -= OnTimerTick;
                App2.LaunchOrFocusProcess(State.Host, State.Endpoint, State.Token);
            }
        }

        /// <summary>What ExecuteCommand starts: the program (Host), its menu id (Endpoint) and the host kind (Token).</summary>
        class ConnectionInfo
        {
            public MainWindow Owner;
            public string Host;
            public string Endpoint;
            public string Token;
        }

        /// <summary>Selects the started command in the command list.</summary>
        class RefreshContext
        {
            public MainWindow Owner;
            public DataRow[] Rows;

            public void UpdateToolbar()
            {
                string id = Rows[0][CommandTableColumn.CmdId].ToString().Trim();
                foreach (object item in Owner.CommandList.Items)
                {
                    if (item is Command command && command.menu_id == id)
                    {
                        Owner.CommandList.SelectedItem = item;
                        return;
                    }
                }
            }
        }

        /// <summary>The commands under a hot spot's command: those whose parent is it.</summary>
        class CommandMatcher
        {
            public Command TargetCommand;

            public bool MatchesCommand(Command command)
            {
                return command.menu_id0 == TargetCommand.menu_id;
            }
        }

        /// <summary>Kills the launcher's other programs (twin of App2.KillProcesses): those under StartupPath whose name starts with none of BlockedNames.</summary>
        class ProcessChecker
        {
            public string[] BlockedNames;

            public bool IsProcessAllowed(Process process)
            {
                try
                {
                    string path = process.MainModule.FileName;
                    if (!path.StartsWith(App2.StartupPath, StringComparison.OrdinalIgnoreCase)) return false;
                    path = Path.GetFileNameWithoutExtension(path);
                    return !BlockedNames.Any(name => path.StartsWith(name, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }

    /// <summary>State of the launcher border's remote start: its arguments, login and last status (Report).</summary>
    internal static class ProgressReporter
    {
        static string[] arguments;
        static int status;

        internal static string[] GetArguments() { return arguments; }
        internal static bool IsOffline() { return !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        internal static void Register(string name, string password) { arguments = new[] { name, password }; }
        internal static bool IsCancelled() { return status < 0; }
        internal static void Report(int value) { status = value; }
    }

    /// <summary>
    /// Commands start only between StartWorker (once the main window has loaded) and StopWorker (when it
    /// closes), and while the registration stamp that the worker holds is the one the licence check read
    /// last (App2.LicenseText); StampActive puts the stamp of a newly activated registration in its place.
    /// </summary>
    internal static class StampedFileCache
    {
        static string stamp;

        internal static bool IsEnabled { get { return stamp != null && stamp == App2.LicenseText; } }

        internal static void StampActive(string md5) { stamp = md5; }

        internal static void StartWorker(string md5) { stamp = md5; }

        internal static void StopWorker() { stamp = null; }
    }

    /// <summary>The SQL Server login and password rules of the launcher's connection.</summary>
    internal static class PasswordPolicyChecker
    {
        /// <summary>No registration ships with this build: three empty bytes decode to no registration table, which the check refuses.</summary>
        internal static byte[] GetDefaultRegistration() { return new byte[3]; }

        internal static string[] SplitAccount(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            return new[] { builder.UserID, builder.Password };
        }

        internal static bool IsValidPassword(string password) { return PaswordSetting.IsStrongPass(password); }

        /// <summary>0: the connection's password keeps the rules; 1: it must be changed.</summary>
        internal static int GetPolicyLevel(string connectionString)
        {
            return IsValidPassword(SplitAccount(connectionString)[1]) ? 0 : 1;
        }

        internal static void ChangePassword(string userId, string password, string newPassword)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(App2.ConnectionString);
            ChangeSqlPassword(builder.DataSource, userId, password, newPassword);
        }

        /// <summary>Changes the login's password on the server and in the config file; 0 when done.</summary>
        internal static int ChangeSqlPassword(string server, string userId, string oldPassword, string newPassword)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder { DataSource = server, UserID = userId, Password = oldPassword };
                using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
                using (SqlCommand command = new SqlCommand("sp_password", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@old", oldPassword);
                    command.Parameters.AddWithValue("@new", newPassword);
                    command.Parameters.AddWithValue("@loginame", userId);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                XmlTableLoader loader = new XmlTableLoader();
                loader.Load();
                foreach (DataRow row in loader.Table.Rows)
                    if (row[StringTable.GetString(3514)].ToString().Equals(server, StringComparison.OrdinalIgnoreCase) &&
                        row[StringTable.GetString(3535)].ToString().Equals(userId, StringComparison.OrdinalIgnoreCase))
                        row[StringTable.GetString(3548)] = TextCodec.ApplyTextKey(newPassword, App2.SecondaryKey, 1);
                loader.Save();
                App2.LoadConfigFile();
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        internal static string CreateFileName(int seed)
        {
            return Path.Combine(Path.GetTempPath(), string.Concat("pass", seed.ToString(), ".txt"));
        }

        internal static Encoding GetContext() { return Encoding.UTF8; }

        /// <summary>Writes the password notice into its file (the first line names it) and opens it.</summary>
        internal static void ShowFile(string text, Encoding encoding)
        {
            string fileName = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0) fileName = CreateFileName(0);
            File.WriteAllText(fileName, text, encoding);
            Process.Start(fileName);
        }
    }

    /// <summary>Waits the given seconds, then closes itself (ShowDialog returns when the wait is over).</summary>
    public class DelayTimer : Window
    {
        public DelayTimer(double seconds)
        {
            Width = 200;
            Height = 80;
            WindowStyle = WindowStyle.None;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new ProgressBar { IsIndeterminate = true, Margin = new Thickness(10) };
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (s, e) => { timer.Stop(); Close(); };
            timer.Start();
        }
    }

    /// <summary>Told when the licence no longer admits this client; the launcher ends once it closes.</summary>
    public class LicenseExpiredWindow : Window
    {
        public LicenseExpiredWindow()
        {
            Title = App2.VersionTable.Rows.Count > 0 ? App2.VersionTable.Rows[0][0].ToString() : "";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Button ok = new Button { Content = "Đồng ý", MinWidth = 75, Margin = new Thickness(10), IsDefault = true };
            ok.Click += (s, e) => Close();
            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "Số máy đăng nhập vượt quá mức giấy phép cho phép.", Margin = new Thickness(10) });
            panel.Children.Add(ok);
            Content = panel;
        }
    }

    /// <summary>The connections of the config file (XmlTableLoader): add, copy, edit and delete them in RecordEditWindow.</summary>
    public class UserManagementWindow : Window
    {
        readonly XmlTableLoader model = new XmlTableLoader();
        readonly ListView list = new ListView();

        public UserManagementWindow()
        {
            Width = 600;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            model.Load();
            list.ItemsSource = model.Table == null ? null : model.Table.DefaultView;
            GridView columns = new GridView();
            if (model.Table != null)
                foreach (DataColumn column in model.Table.Columns)
                    columns.Columns.Add(new GridViewColumn { Header = column.ColumnName, DisplayMemberBinding = new Binding("[" + column.ColumnName + "]") });
            list.View = columns;
            list.MouseDoubleClick += (s, e) => Edit(ActionTask.Edit);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(MakeButton("Thêm", () => { if (model.Table == null) return; list.SelectedItem = model.Table.DefaultView.AddNew(); Edit(ActionTask.Add); }));
            buttons.Children.Add(MakeButton("Sao chép", () => Edit(ActionTask.AQuit)));
            buttons.Children.Add(MakeButton("Sửa", () => Edit(ActionTask.Edit)));
            buttons.Children.Add(MakeButton("Xóa", () => { if (list.SelectedItem is DataRowView row) { row.Delete(); model.Save(); } }));
            buttons.Children.Add(MakeButton("Đóng", Close));
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            dock.Children.Add(buttons);
            dock.Children.Add(list);
            Content = dock;
        }

        static Button MakeButton(string text, Action action)
        {
            Button button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(4) };
            button.Click += (s, e) => action();
            return button;
        }

        void Edit(ActionTask status)
        {
            DataRowView row = list.SelectedItem as DataRowView;
            if (row == null) return;
            RecordEditWindow window = new RecordEditWindow { Model = model, CurrentStatus = status, Owner = this };
            window.DetailGrid.DataContext = row;
            window.ShowDialog();
            list.Items.Refresh();
        }
    }

    /// <summary>Picks one of the files of the program folder.</summary>
    public class PickerDialog : Window
    {
        public ListBox ItemList { get; } = new ListBox();

        public PickerDialog()
        {
            Width = 400;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (Directory.Exists(App2.StartupPath)) ItemList.ItemsSource = Directory.GetFiles(App2.StartupPath).Select(Path.GetFileName).ToArray();
            ItemList.MouseDoubleClick += (s, e) => DialogResult = ItemList.SelectedIndex >= 0;
            Content = ItemList;
        }
    }

    /// <summary>The equipment event counters that Reporting.EventTracker sends; this launcher counts none.</summary>
    internal static class CPUBuf
    {
        internal static int NXIDAlCnt = 0;
    }

    internal static class VarFunc
    {
        internal static bool IsNull(string text) { return string.IsNullOrEmpty(text); }
    }

    internal enum eREL
    {
        TractQcResults
    }

    internal partial class Reporting
    {
        internal partial class EventTracker
        {
            internal static string TractRecipeName = "";
            internal static int TractResultQC = 0;
        }
    }

    /// <summary>The line-start procedures that MainWindow.LaunchPageProcess runs.</summary>
    internal static class DB_PROCEDURE
    {
        internal static class S322
        {
            internal static class S322_SEL4
            {
                internal const string NAME = "S322_SEL4";
                internal const string pLINE_CD = "@LINE_CD";
                internal const string BASE_PATH = "BASE_PATH";
            }

            internal static class S322_SEL5
            {
                internal const string NAME = "S322_SEL5";
            }
        }
    }

    internal static class DB
    {
        internal static DataSet ProcedureToDatasetSync(SqlCommand command)
        {
            command.CommandType = CommandType.StoredProcedure;
            return StartupBase.ExecuteDataSet(command);
        }

        internal static int ExecuteNonQuery(SqlCommand command, bool isProcedure)
        {
            if (isProcedure) command.CommandType = CommandType.StoredProcedure;
            return StartupBase.I_SQLExecuteNonQuery(command);
        }
    }

    /// <summary>Queries of the licence window, run on the session's connection.</summary>
    internal static class SqlHelper
    {
        internal static DataSet ExecuteDataset(SqlCommand command) { return StartupBase.ExecuteDataSet(command); }
        internal static object ExecuteScalar(SqlCommand command) { return StartupBase.ToReadExecuteScalar(command); }
        internal static int ExecuteNonQuery(SqlCommand command) { return StartupBase.I_SQLExecuteNonQuery(command); }
        internal static DataSet RunProcedure(string commandText) { return StartupBase.ExecuteDataSet(commandText); }
    }
}
