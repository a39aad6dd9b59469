/*
 * Handles this window's unit switching, external state messages, license-gated process launch,
 * link logging and reading of license-table text. The unit click handler and the state setter both
 * reload language data and commands, then restore the previous list selection if it still fits.
 * StateApp takes "code=value" strings and sends each code to a reload, a password change, a
 * culture change or a menu-entry update. The three Read*Text helpers share one rule: row 6 of a
 * table's default view decides whether they return a fixed fallback string or the trimmed text of
 * a particular row.
 */
using System;
using System.Linq;
using System.Data;

using System.Windows;
using System.Windows.Controls;

using System.IO;
using System.Diagnostics;
using System.Reflection;
using DalnoLio;
using ZalveMex;
using SmcbnvLib;
using System.Text;



namespace App
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Does nothing while ProcessChecker reports a running process. Otherwise, after the dialog
        /// is accepted, it switches the unit, reloads language, commands and menu, refreshes the
        /// user label and saves the chosen unit code locally.
        /// </summary>
        private void lkMa_dvcs_Click(object sender, RoutedEventArgs e)
        {
            if (global::App.ProcessChecker.IsProcessRunning())
            {
                MessageBoxResult gg = StartupBase.GMessageBox(150, "맥클라이언트가 실행중입니다. 종료 후 재실행 해주세요.", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            DvcsSettingsDialog mb = new DvcsSettingsDialog();
            int smToggleIndex;
            // When the dialog returns false, the method returns here and no unit, link, list or
            // setting has changed.
            bool? check = mb.ShowDialog();
            if (!(bool)check) return;

            // The unit row that the dialog's code picks supplies all three login values; the dialog
            // returns true only when its code picks one.
            StartupBase.SysObj.ChangeDmdvcs(
                mb.GetComboValue(mb.DvcsTextBox)[StringTable.GetString(2371)].ToString(),
                mb.GetComboValue(mb.DvcsTextBox)[StringTable.GetString(2386)].ToString(),
                mb.GetComboValue(mb.DvcsTextBox)[StringTable.GetString(2403)].ToString());
            // DvcsCode is read only after ChangeDmdvcs has run with the picked row's values.
            StartupBase.SysObj.Action(StringTable.GetString(2422), StartupBase.SysObj.DvcsCode);
            MaDvcsLink.Inlines.Clear();
            MaDvcsLink.Inlines.Add(mb.DvcsTextBox.Text.Trim());

            // The index is captured before LoadCommands repopulates the list. It is restored only
            // if it is still in range: saved index 5 with 3 reloaded items keeps whatever
            // selection LoadCommands left.
            smToggleIndex = CommandList.SelectedIndex;
            StartupBase.SysObj.Get_Lan();
            StartupBase.SysObj.Get_Lan(StartupBase.M_LAN, 1);
            LoadCommands();
            ResetMenu();

            if (smToggleIndex >= 0 && smToggleIndex < CommandList.Items.Count)
                CommandList.SelectedIndex = smToggleIndex;

            // Both fallbacks are written only when no user name is stored, so an existing code is
            // kept whenever a name exists.
            if (String.IsNullOrEmpty(App2.LastUserName))
            {
                App2.LastUserName = StringTable.GetString(4627);
                App2.LastUserCode = StringTable.GetString(4716);
            }

            if (StartupBase.IsDisplayUserName())
            {
                SetUserText(App2.LastUserName);
            }
            else
            {
                SetUserText(App2.LastUserCode);
            }
            // Persists the same column passed as the first ChangeDmdvcs argument, so the saved
            // value matches the applied unit.
            App2.LocalSettings[StringTable.GetString(1771)] = mb.GetComboValue(mb.DvcsTextBox)[StringTable.GetString(2371)].ToString();
            App2.SaveLocalSettings();
        }

        private void RefreshView()
        {
            MenuCache.ClearMenuEntries();
        }

        /// <summary>
        /// Copies the static blocked-name list into a new checker, then kills every process that
        /// IsProcessAllowed accepts. A failure on one process is swallowed, so the loop still
        /// continues to the rest.
        /// </summary>
        private void KillRunningProcesses()
        {
            ProcessChecker checker = new ProcessChecker();
            checker.BlockedNames = global::App.ProcessChecker.BlockedNames;
            Process[] thisProcs = Process.GetProcesses().Where(checker.IsProcessAllowed).ToArray();
            foreach (Process thisProc in thisProcs)
            {
                try
                {
                    thisProc.Kill();
                }
                catch (Exception) { }
            }
        }

        private void ApplyPageSelection(string menuKey, int newWindow)
        {
            MenuCache.UpdateMenuEntry(menuKey, newWindow);
        }

        /// <summary>
        /// The getter always yields an empty string, so only the setter has an effect. The value is
        /// split on every '=' and only the first two parts are used, so "a=b=c" acts as "a=b". A
        /// null value, an empty value or one with no '=' is ignored, and any exception inside is
        /// swallowed.
        /// </summary>
        public string StateApp
        {
            get { return String.Empty; }
            set
            {
                try
                {
                    if (String.IsNullOrEmpty(value)) return;

                    string[] values = value.Split('=');
                    if (values.Length < 2) return;

                    int e_winCnt;
                    string actCode = values[0];
                    // This code acts only when its value matches one specific string; any other
                    // value ends the setter with no effect.
                    if (actCode == StringTable.GetString(10914))
                    {
                        if (values[1] == StringTable.GetString(5005))
                        {
                            if (Application.Current == null) return;
                            // The reload runs on the application's main window instance, not
                            // necessarily on this object.
                            MainWindow win = (MainWindow)Application.Current.MainWindow;
                            if (win == null) return;

                            e_winCnt = win.CommandList.SelectedIndex;
                            StartupBase.SysObj.Get_Lan(StartupBase.M_LAN, 1);
                            win.LoadCommands();
                            if (e_winCnt >= 0 && e_winCnt < win.CommandList.Items.Count)
                                win.CommandList.SelectedIndex = e_winCnt;
                            return;
                        }
                    }
                    else if (actCode == StringTable.GetString(10921))
                    {
                        // Reads a file in the current directory and Base64-decodes it to get the
                        // new password. The current user and password come from the connection
                        // string. The file is blanked only after ChangePassword returns without
                        // throwing.
                        string newPassword = StartupBase.File2Str(Directory.GetCurrentDirectory(), StringTable.GetString(10941)).ToString();
                        newPassword = TextCodec.FromBase64(newPassword);
                        string[] account = PasswordPolicyChecker.SplitAccount(App2.ConnectionString);
                        string userId = account[0];
                        string password = account[1];
                        PasswordPolicyChecker.ChangePassword(userId, password, newPassword);
                        StartupBase.Str2File(Directory.GetCurrentDirectory(), StringTable.GetString(10941), "");
                    }
                    else if (actCode == StringTable.GetString(10934))
                    {
                        ApplyCulture(values[1]);
                    }
                    else
                    {
                        // For any other code, the first part is a menu key and the second is
                        // parsed as a number. If parsing fails the number stays 0, so "key=abc"
                        // updates the entry with 0.
                        int sleepTimeoutMs = 0;
                        bool isNum = int.TryParse(values[1], out sleepTimeoutMs);
                        ApplyPageSelection(values[0], sleepTimeoutMs);
                    }
                }
                catch (Exception) { }

            }
        }

        /// <summary>
        /// Reads row 6 of the license table's view, lower-cases one column and compares it to a
        /// fixed string. On a match it launches or focuses a process for target; otherwise it shows
        /// a message. A table with fewer than seven rows makes the view indexer throw.
        /// </summary>
        public void CheckDatabaseStatus(string target)
        {
            DataTable dt = StartupBase.SysObj.GetLicenseInfo();
            if (dt != null && dt.DefaultView[6][StringTable.GetString(1348)].ToString().ToLower().Equals(StringTable.GetString(10956)))
                App2.LaunchOrFocusProcess(StringTable.GetString(10965), target, StringTable.GetString(86));
            else
            {
                MessageBoxResult gg = StartupBase.GMessageBox(-501, StringTable.GetString(10994), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }


        /// <summary>
        /// Exactly two link IDs map to help IDs; every other ID is logged with an empty help ID.
        /// </summary>
        internal static void OpenLink(string linkID)
        {
            string helpID = "";
            if (linkID == StringTable.GetString(6559))
            {
                helpID = StringTable.GetString(11085);
            }
            else if (linkID == StringTable.GetString(7519))
            {
                helpID = StringTable.GetString(11096);
            }
            OpenLinkWith(linkID, helpID);
        }

        private static void OpenLinkWith(string linkID, string helpID)
        {
            // The user value comes from row 0 of UserInfo, so that table needs at least one row.
            StartupBase.SysObj.AddUserLog(Convert.ToString(StartupBase.SysObj.UserInfo.Rows[0][StringTable.GetString(8831)]), linkID, helpID);
        }


        /// <summary>
        /// When row 6 upper-cased matches a fixed string, returns the trimmed row 0 text. A null
        /// table or a mismatch returns a fallback. Errors show a message box and return an empty
        /// string.
        /// </summary>
        internal static string ReadStatusText(System.Data.DataTable dt)
        {
            try
            {
                bool isDefault;
                if (dt != null)
                    isDefault = !dt.DefaultView[6][StringTable.GetString(1348)].ToString().ToUpper().Equals(StringTable.GetString(4779));
                else
                    isDefault = true;

                if (isDefault) return StringTable.GetString(4627);
                return dt.DefaultView[0][StringTable.GetString(1348)].ToString().Trim();
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show(string.Concat(MethodBase.GetCurrentMethod(), StringTable.GetString(11109)), ex.Message);
                }
                catch (Exception) { }
                return "";
            }

        }


        /// <summary>
        /// Same test as ReadStatusText, with a different fallback string.
        /// </summary>
        internal static string ReadNameText(System.Data.DataTable dt)
        {

            try
            {
                bool isDefault;
                if (dt != null)
                    isDefault = !dt.DefaultView[6][StringTable.GetString(1348)].ToString().ToUpper().Equals(StringTable.GetString(4779));
                else
                    isDefault = true;

                if (isDefault) return StringTable.GetString(11130);
                return dt.DefaultView[0][StringTable.GetString(1348)].ToString().Trim();
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show(string.Concat(MethodBase.GetCurrentMethod(), StringTable.GetString(11109)), ex.Message);
                }
                catch (Exception) { }
                return "";
            }
        }

        /// <summary>
        /// Same row-6 test, but it returns row 2's text. On error it returns an empty string
        /// without showing a message.
        /// </summary>
        internal static string ReadCodeText(System.Data.DataTable dt)
        {
            try
            {
                bool isDefault;
                if (dt != null)
                    isDefault = !dt.DefaultView[6][StringTable.GetString(1348)].ToString().ToUpper().Equals(StringTable.GetString(4779));
                else
                    isDefault = true;

                if (isDefault) return StringTable.GetString(11193);
                return dt.DefaultView[2][StringTable.GetString(1348)].ToString().Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }


    }

}
