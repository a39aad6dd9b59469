/*
 * Builds the window's command menus from command rows and runs the commands picked from them.
 * BuildMenu turns rows linked by ParentID and ProgramID into a menu tree. Menu clicks, list
 * double-clicks and graphic hot spots all lead to ExecuteCommand. It either handles a few handles
 * in place or passes the handle, title and token to App2.LaunchOrFocusProcess, deferring launches
 * that come too soon after the last one. Closing the window ends the whole process.
 */
using DalnoLio;
using ZalveMex;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;


namespace App
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Methods
        /// <summary>
        /// Adds one item under T_Menu for each row whose ParentID equals T_ParentID, then recurses
        /// with that row's ProgramID as the new parent. The recursion follows ProgramID links with
        /// no depth limit. All over an empty sequence is true, so a parent with no child rows
        /// returns at once.
        /// </summary>
        void BuildMenu (MenuItem T_Menu, string T_ParentID, DataRow[] T_MenusInfo)
        {
            var T_MenuInfo = T_MenusInfo.Where(T => T.Field <string>("ParentID") == T_ParentID);
            if (T_MenuInfo.All(T => T.Field <string>("CommandHandle").Length == 0))
                return;

            var T_MenuInfoEnum = T_MenuInfo.GetEnumerator ();

            while (T_MenuInfoEnum.MoveNext())
            {
                var T_Info = T_MenuInfoEnum.Current;
                string T_Text = T_Info[StringTable.GetString(2024)].ToString().Trim();

                // A row with empty text still becomes a grouping item when IsCommandVisible
                // accepts it.
                if (T_Text == "" && !IsCommandVisible(T_Info))
                    continue;


                MenuItem T_Child = new MenuItem ();

                T_Child.Header  = T_Info["CommandName"].ToString();
                // The trimmed text kept in Tag is what menu_Click copies into CommandBox; an empty
                // Tag marks the item as a group.
                T_Child.Tag     = T_Text;
                T_Menu.Items.Add(T_Child);

                // Children are built before the pruning below, so the check sees the child's final
                // Items.
                BuildMenu(T_Child, T_Info["ProgramID"].ToString().Trim(), T_MenusInfo);

                if (T_Child.Tag.ToString() == "")
                {
                    switch (T_Child.Items.Count)
                    {
                        case 0:
                            // An empty group is dropped unless its trimmed header equals one
                            // particular string-table entry.
                            if (T_Child.Header.ToString().Trim() != StringTable.GetString(9143))
                                T_Menu.Items.Remove(T_Child);
                            break;
                        default:
                            // A group whose children all have neither a command nor submenus of
                            // their own is removed together with those children.
                            if (T_Child.Items.Cast<MenuItem>().All (T => T.Items.Count == 0 && T.Tag.ToString() == ""))
                                T_Menu.Items.Remove(T_Child);
                            break;
                    }
                }
            }
        }

        void menu_Click(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the item actually clicked, which may be nested below the item
            // whose handler runs.
            var T_Menu = e.OriginalSource as MenuItem;
            if (T_Menu == null || T_Menu.Tag == null)
                return;
            CommandBox.TextBox.Text = T_Menu.Tag.ToString ();
            ShowSelectedCommand ();
        }

        void SaveUsageLog()
        {
            // Logs one row through I_Log with the user handle, the M_LAN value and a status from
            // UserInfo. Rows[0] needs UserInfo to hold at least one row.
            SqlCommand T_Command = new SqlCommand("I_Log");

            T_Command.Parameters.Add("@UserHandle",     SqlDbType.Char).Value         = StringTable.GetString(3877);
            T_Command.Parameters.Add("@Computer",       SqlDbType.NVarChar).Value     = StartupBase.M_LAN;
            T_Command.Parameters.Add("@Status",         SqlDbType.VarChar).Value      = StartupBase.SysObj.UserInfo.Rows[0][StringTable.GetString(1858)];

            int nLog  = StartupBase.I_SQLExecuteNonQuery(T_Command);
        }

        void CheckAndReload()
        {
             try
            {

                // When the check reports a running process, a user-limit message is shown and
                // nothing is reopened.
                if (global::App.ProcessChecker.IsProcessRunning())
                {
                    StartupBase.GMessageBox(150, "Số user user đăng nhâp vượt quá mức cho phép", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                //Check moi lan chay moi

                DataTable Table_TimeNote = StartupBase.SysObj.GetLicenseInfo();

                // Reads row index 6, so the license table must hold at least seven rows; otherwise
                // the exception lands in the catch below. On a match the Yes/No prompt defaults to
                // No, and any answer but Yes cancels.
                if (Table_TimeNote != null && Table_TimeNote.Rows[6]["CboTimerTag"].ToString().ToUpper() == StringTable.GetString(4779))
                {
                    var Result = StartupBase.ShowMessage(130, "Phần mềm chưa được cập nhật lần đầu trong ngày.\n Vẫn chạy ?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    if (Result != MessageBoxResult.Yes) return;
                }


                // Reached only after both checks pass.
                App2.ReopenMainWindow();
                

            }
            catch (Exception OOOO)
            {
                // Any failure is shown as full exception text and not rethrown.
                ExMessageBox.Show(OOOO.ToString ());
                
            }
             
             
        }

        #endregion

        #region EventHandler

        /// <summary>
        /// Returns early when StampedFileCache is disabled, the handle is empty, or it equals one
        /// entry. Two other handles, compared upper-cased, run the reload check or the database
        /// status check in place instead of launching.
        /// </summary>
        internal void ExecuteCommand(string S_MenuHandle, string S_Title, bool B_IsOneClick, bool B_SpecialHandle)
        {
            ConnectionInfo T_Info = new ConnectionInfo();
            T_Info.Owner = this;
            T_Info.Host = S_MenuHandle;
            T_Info.Endpoint = S_Title;

            if (!StampedFileCache.IsEnabled) return;


            if (string.IsNullOrEmpty(T_Info.Host)) return;
            T_Info.Host = T_Info.Host.Trim();


            if (T_Info.Host == StringTable.GetString(9522)) return;

            if (T_Info.Host.ToUpper() == StringTable.GetString(9529))
            {
                CheckAndReload();
                UpdateStatus(T_Info.Endpoint, B_IsOneClick);
                return;
            }

            if (T_Info.Host.ToUpper() == StringTable.GetString(9546))
            {
                CheckDatabaseStatus(T_Info.Endpoint);
                UpdateStatus(T_Info.Endpoint, B_IsOneClick);
                return;
            }

            T_Info.Token = StringTable.GetString(67);
            // The token is one of two string-table entries, chosen by B_SpecialHandle.
            if (B_SpecialHandle) T_Info.Token = StringTable.GetString(86);

            try
            {

                long NTickTOnTimeTick = DateTime.Now.Ticks - lastRefresh.Ticks;

                TimeSpan TimeSpan_NTickTOnTimeTick = new TimeSpan(NTickTOnTimeTick);


                // Launches at most once per three seconds. Example: 1.4 s after the last launch,
                // TotalSeconds is 1.4, so the timer waits 5 − 1 = 4 s. At exactly 3.0 s it waits 2
                // s. This branch does not update lastRefresh.
                if (TimeSpan_NTickTOnTimeTick.TotalSeconds > 3)
                {
                    lastRefresh = DateTime.Now;
                    App2.LaunchOrFocusProcess(T_Info.Host, T_Info.Endpoint, T_Info.Token);
                }
                else
                {
                    DelayedRun T_Delayed = new DelayedRun();
                    T_Delayed.State = T_Info;
                    T_Delayed.Timer = new DispatcherTimer();
                    T_Delayed.Timer.Interval = new TimeSpan(0, 0, 5 - (int)TimeSpan_NTickTOnTimeTick.TotalSeconds);
                    T_Delayed.Timer.Tick += new EventHandler(T_Delayed.OnTimerTick);
                    T_Delayed.Timer.Start();
                }

                // Runs whether the launch happened now or was deferred.
                UpdateStatus(T_Info.Endpoint, B_IsOneClick);

            }
            catch (Exception Q)
            {
                ExMessageBox.Show(Q.ToString());
            }

        }

        /// <summary>
        /// Opens the title's link. For one-click calls it also queues a toolbar update at
        /// Background priority, but only when CommandInfo holds rows for that title.
        /// </summary>
        void UpdateStatus(string S_Title, bool B_IsOneClick)
        {
            OpenLink(S_Title);

            if (B_IsOneClick)
            {
                RefreshContext T_Refresh = new RefreshContext();
                T_Refresh.Owner = this;
                T_Refresh.Rows = StartupBase.SysObj.CommandInfo.Select(string.Format(StringTable.GetString(9575), S_Title));

                if (T_Refresh.Rows.Length != 0)
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(T_Refresh.UpdateToolbar));
            }
        }


        internal System.Data.DataTable TablePhanHe
        {
            get
            {
                // Caches the first table of the result. When the query returns no tables, null is
                // returned and nothing is cached, so the next access queries again.
                if (pageTable != null)
                    return pageTable;

                DataSet T_DataSet = StartupBase.I_SQLReadTable(new SqlCommand("WPFSL_TableInfo_R0"));
                if (T_DataSet.Tables.Count == 0)
                    return null;

                pageTable = T_DataSet.Tables[0];
                return pageTable;
            }
        }



        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);


            // Ends the process with exit code 0 right after the window closes, including any other
            // windows still open.
            Environment.Exit(0); // 0 nghĩa là ko lỗi

        }
        #endregion

        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Assumes the sender is a ListViewItem holding a Command. Entries with an empty bar or
            // a null procedure do nothing; x86 is passed as B_SpecialHandle.
            Command T_Command = (sender as ListViewItem).Content as Command;

            if ((T_Command.bar.Trim() == "")) return;

            if (T_Command.procedure != null)
            {
                ExecuteCommand(T_Command.procedure, T_Command.menu_id, true,  T_Command.x86);
            }

        }

        void IMGraphicMenu_HotSpotClicked(object sender, ItemMouseEventArgs e)
        {
            CommandMatcher T_Matcher = new CommandMatcher();
            T_Matcher.TargetCommand = e.Item.SourceCommand;

            Command T_Target = T_Matcher.TargetCommand;

            // A target with a procedure runs directly. Otherwise a popup menu is built from the
            // matching commands.
            if (!string.IsNullOrEmpty(T_Target.procedure))
                ExecuteCommand(T_Target.procedure, T_Target.menu_id, true, T_Target.x86);
            else
            {
                RefreshMenuOverlay();

                foreach (var INeedShow in commands.Where(T_Matcher.MatchesCommand))
                {
                    DataRow[] DataRow = StartupBase.SysObj.CommandInfo.Select(string.Format(StringTable.GetString(9652), INeedShow.menu_id));
                    // Only commands that have a CommandInfo row get a menu entry.
                    if (DataRow.Length == 0) continue;


                    MenuItem T_NewMenu = new MenuItem();
                    // Header text depends on M_LAN: bar when it is "VN", otherwise
                    // bar2.
                    T_NewMenu.Header = StartupBase.M_LAN == "VN" ? INeedShow.bar : INeedShow.bar2;

                    T_NewMenu.Tag = INeedShow;

                    // currentSource must already be set; the popup opens only when at least one
                    // entry was added.
                    currentSource.Items.Add(T_NewMenu);

                    BuildMenuItems(ref T_NewMenu, INeedShow.menu_id);
                }

                if (currentSource.Items.Count > 0)
                    currentSource.IsOpen = true;
            }
        }
    }

}
