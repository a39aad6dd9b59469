/*
 * Partial MainWindow code that switches the session language and display culture, reloads commands
 * and menus, and starts background work. The language combo box handler stores the new choice in
 * the shared StartupBase options and local settings, then reloads commands, menu and labels while
 * keeping the command selection. ApplyCulture builds StartupBase.SysObj.SysCultureInfo from stored
 * options and, for any non-empty code, ends with StartupBase.RefreshCulture. LoadMenuData runs on
 * its own thread and issues one ExecuteCommand per returned row. MenuCache keeps at most one
 * topmost progress dialog per menu key in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using DalnoLio;
using System.Runtime.Remoting;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;

namespace App
{
    /// <summary>
    /// Interaction logic for MainView2.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void ApplyCulture(string maDvcs)
        {
            // A null or empty code returns at once, so neither the culture nor RefreshCulture is
            // touched.
            if (string.IsNullOrEmpty(maDvcs)) return;

            //Ma_dvcs
            maDvcs = maDvcs.ToUpper();
            try
            {
                // The same table entries serve as the accepted codes and as keys into
                // StartupBase.Options. Any other code skips all culture changes but still reaches
                // RefreshCulture below.
                if (maDvcs == StringTable.GetString(3888) || maDvcs == StringTable.GetString(4026))
                {
                    // The first character of that option picks one of two culture names. Only the
                    // second branch also overrides the long date pattern.
                    if (Convert.ToString(StartupBase.Options[StringTable.GetString(3888)]).Substring(0, 1) == StringTable.GetString(3911))
                    {
                        StartupBase.SysObj.SysCultureInfo = new CultureInfo(StringTable.GetString(3914), true);
                    }
                    else
                    {
                        StartupBase.SysObj.SysCultureInfo = new CultureInfo(StringTable.GetString(3925), true);
                        StartupBase.SysObj.SysCultureInfo.DateTimeFormat.LongDatePattern = StringTable.GetString(3936);
                    }

                    string lan = Convert.ToString(StartupBase.Options[StringTable.GetString(3969)]).Substring(0, 1);
                    if (lan != "")
                    {
                        StartupBase.SysObj.SysCultureInfo.DateTimeFormat.DateSeparator = lan;
                        // The short date pattern is built from a template by replacing every match
                        // of a table pattern with the separator character.
                        StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern = Regex.Replace(StringTable.GetString(4002), StringTable.GetString(4023), lan);
                    }

                    // The group and decimal separators take only the first character of their
                    // options, and are set only when the option text is non-empty.
                    if (Convert.ToString(StartupBase.Options[StringTable.GetString(4026)]) != "") StartupBase.SysObj.SysCultureInfo.NumberFormat.NumberGroupSeparator = Convert.ToString(StartupBase.Options[StringTable.GetString(4026)]).Substring(0, 1);

                    if (Convert.ToString(StartupBase.Options[StringTable.GetString(3888)]) != "") StartupBase.SysObj.SysCultureInfo.NumberFormat.NumberDecimalSeparator = Convert.ToString(StartupBase.Options[StringTable.GetString(3888)]).Substring(0, 1);
                }
            }

            catch (Exception)
            {

            }

            StartupBase.RefreshCulture();
        }

        private void StartBackgroundLoad()
        {
            // Started with no argument, so LoadMenuData receives null as its state. The thread is
            // a foreground thread, so it can keep the process alive until it finishes.
            Thread t = new Thread(new ParameterizedThreadStart(LoadMenuData));
            t.Start();
        }

        private void cboLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cbo = (sender as ComboBox);
                // Index 1 maps to "2". Any other index, including -1 for no selection, maps to
                // "1".
                string lang = cbo.SelectedIndex == 1 ? "2" : "1";
                if (StartupBase.M_LAN == lang) return;

                // Without a logged-in user, the language is left unchanged.
                if (StartupBase.SysObj.UserInfo == null) return;

                // The command selection is read here because the reloads below can reset it; it is
                // put back after them.
                int selectedIndex = CommandList.SelectedIndex;

                // Options["LAN"] and M_LAN get the same value, and LocalSettings keeps it for
                // later sessions.
                StartupBase.Options["LAN"] = StartupBase.M_LAN = lang;

                App2.LocalSettings["isLang"] = StartupBase.M_LAN;

                SaveUsageLog();
                StartupBase.SysObj.Get_Lan(lang, 0);
                LoadCommands();
                ResetMenu();
                ApplyLabelSettings();

                // Only when the window's root Grid has more than one child is its last child
                // removed and the refresh thread started with false.
                if (this.Content is Grid g && g.Children.Count > 1)
                {
                    g.Children.RemoveAt(g.Children.Count - 1);
                    StartRefreshThread(false);
                }
                CommandList.SelectedIndex = selectedIndex;

                CommandBox.RaiseInvalidated();
            }
            catch (Exception ex)
            {
                // Any failure is logged. Steps already done, such as the stored language, stay
                // applied.
                StartupBase.LogError(ex);
            }
        }

        private void ResetSelection()
        {
            // A negative index means no command is selected, so the first one is chosen before the
            // reloads.
            if (CommandList.SelectedIndex < 0) CommandList.SelectedIndex = 0;

            StartupBase.SysObj.ReloadSystemInfo();

            (Application.Current as App2).LoadStartupData(2);

            StartupInitializer.Initialize();

            StartupBase.SysObj.InitConfig();
        }

        private void LogOut()
        {
            StartRefreshThread(false);
            StartBackgroundLoad();

            // Runs on the calling thread after both threads have been started.
            StampedFileCache.StartWorker(App2.LicenseText);
        }

        private void ShowLoading()
        {
            StartRefreshThread(true);
        }


        private void LoadMenuData(object state)
        {
            try
            {
                // Only the first table of the result is read. Each row supplies a MA_NHOM and
                // MA_CT pair.
                var dt = StartupBase.ExecuteDataSet(new SqlCommand("MENU_USER")).Tables[0];
                foreach (DataRow dtrow in dt.Rows)
                {
                    ExecuteCommand(Convert.ToString(dtrow["MA_NHOM"]), Convert.ToString(dtrow["MA_CT"]), true, false);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private class MenuCache
        {
            /// <summary>
            /// Static, so the entries outlive any single window and are shared by every caller.
            /// </summary>
            private static Dictionary<string, ProgressDialog> menuEntries = new Dictionary<string, ProgressDialog> ();

            private static void SetEntry(string menuKey, ProgressDialog dialog)
            {
                var first = menuEntries.FirstOrDefault(entry => entry.Key == menuKey);
                // When the key is absent, FirstOrDefault returns a default pair whose Key is null
                // and so does not match a non-null key. An existing dialog is closed before it is
                // replaced.
                if (first.Key == menuKey)
                {
                    first.Value.Close();
                    menuEntries.Remove(menuKey);
                }
                menuEntries[menuKey] = dialog;
            }

            public static void UpdateMenuEntry(string menuKey, int mode)
            {
                ProgressDialog dialog = null;

                // Mode 1 opens a new dialog and mode 2 closes one. Any other mode does nothing.
                switch (mode)
                {
                    case 1:
                        dialog = new ProgressDialog(100);
                        dialog.Title = menuKey;
                        dialog.Topmost = true;

                        dialog.CompleteProgress();

                        SetEntry(menuKey, dialog);
                        break;

                    case 2:
                        var first = menuEntries.FirstOrDefault(entry => entry.Key == menuKey);
                        // If no entry exists for the key, nothing is closed.
                        if (first.Key != menuKey) break;
                        first.Value.Close();
                        menuEntries.Remove(menuKey);
                        break;
                }
            }

            public static void ShowMenuEntry()
            {
                UpdateMenuEntry(StartupBase.Menu_Id, 1);
            }

            public static void HideMenuEntry()
            {
                UpdateMenuEntry(StartupBase.Menu_Id, 2);
            }

            public static void ClearMenuEntries()
            {
                foreach (var entry in menuEntries)
                {
                    try
                    {
                        var current = entry;
                        current.Value.Close();
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // The dictionary is cleared after the loop because removing entries during the
                // foreach would throw. A dialog whose Close fails is still dropped.
                menuEntries.Clear();
            }
        }
    }
}
