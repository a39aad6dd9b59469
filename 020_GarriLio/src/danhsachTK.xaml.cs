/*
 * Account picker dialog: it loads the account tree from GetDstk_chon, shows it in GrdDsTk and lets
 * the user tick accounts in a parent/child tree. Callers set strAccounts to comma-separated codes
 * before showing it. On load the matching accounts are ticked, and on closing strAccounts is
 * rebuilt from the ticked accounts. Ticking pushes the state down to every descendant
 * (IsChecked_Tk_con), then recomputes each ancestor as true, false or null for mixed
 * (IsChecked_Tk_me). Ctrl+A and Ctrl+U set every account directly, without that propagation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Infragistics.Windows.Editors;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using DalnoLio;
using System.Data.SqlClient;
using GarviDor;

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for danhsachTK.xaml
    /// </summary>
    public partial class DanhSachTk : Form
    {
        // List all the accounts
        private List<AccountViewModel> Accounts = null;
        /// <summary>
        /// Used both ways: the caller's preselection on entry, and the ticked codes after closing.
        /// </summary>
        public string strAccounts = string.Empty;
        private string[] arrAccount = null;

        public DanhSachTk()
        {
            InitializeComponent();
            // Runs in the constructor, so Accounts is filled before the Loaded handler reads it.
            LoadData();
        }

        void DanhSachTk_Loaded(object sender, RoutedEventArgs e)
        {
            
            if (strAccounts.Trim() != string.Empty)
            {
                arrAccount = strAccounts.Trim().Split(',');
                bool bChay;
                // For each requested code, the inner loop stops at the first account with the same
                // trimmed tk. That account is then propagated down and up exactly as a click would
                // be.
                for (int i = 0; i < arrAccount.Count(); i++)
                {
                    bChay = false;
                    for (int d = 0; d < Accounts.Count && !bChay; d++)
                    {
                        if ((Accounts[d].tk).Trim() == (arrAccount[i]).Trim())
                        {
                            Accounts[d].IsChecked = true;

                            // Call event
                            IsChecked_Tk_con(Accounts[d].tk, true);
                            IsChecked_Tk_me(Accounts[d].tk_me);
                            bChay = true;
                        }
                    }                    
                }
            }

            GrdDsTk.SetActiveRecord();
            // One name column stays visible: ten_tk2 is hidden for language V, and ten_tk is
            // hidden otherwise.
            GrdDsTk.FieldLayouts[0].Fields[StartupBase.M_LAN.Equals("V") ? "ten_tk2" : "ten_tk"].Visibility = Visibility.Collapsed;
        }

        #region Load data

        void LoadData()
        {
            try
            {
                String query = "EXEC GetDstk_chon ''";
                var cmd = new SqlCommand(query);
                var dt = Sql.ExcuteReader(cmd).Tables[0];
                // Columns are read by name; Field<string> yields null for a DBNull value.
                Accounts = dt.AsEnumerable().Select(v => new AccountViewModel
                {
                    tk = v.Field<string>("tk"),
                    tk_tmp = v.Field<string>("tk_tmp"),
                    tk_me = v.Field<string>("tk_me"),
                    ten_tk = v.Field<string>("ten_tk"),
                    ten_tk2 = v.Field<string>("ten_tk2"),
                }).ToList();
                GrdDsTk.DataContext = new CommunityViewModel(Accounts);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        #endregion

        private void GrdDsTk_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int activeRowIndex = -1;

            if (Keyboard.IsKeyDown(Key.Space))
            {
                // The active record's index is used directly as an index into Accounts, so grid
                // order must match list order.
                activeRowIndex = this.GrdDsTk.ActiveRecord.Index;
                // The toggle turns a mixed (null) state into false: null ?? true gives true, and
                // negating it gives false. False becomes true, and true becomes false.
                Accounts[activeRowIndex].IsChecked = !(Accounts[activeRowIndex].IsChecked ?? true);

                // Call event
                IsChecked_Tk_con(Accounts[activeRowIndex].tk, Accounts[activeRowIndex].IsChecked);
                IsChecked_Tk_me(Accounts[activeRowIndex].tk_me);
            }

        }

        private void DanhSachTk_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string sTk = "";
            strAccounts = "";
            for (int d = 0; d < Accounts.Count; d++)
            {
                if (Accounts[d].IsChecked == true)
                {
                    // GetStringAccount returns "" for accounts whose parent is fully ticked, so
                    // only the topmost fully selected account is written.
                    sTk = GetStringAccount(Accounts[d]);
                    if (sTk != "")
                        strAccounts += ", " + sTk.Trim();
                }
            }

            // Removes the leading comma; for example ", 111, 112" becomes "111, 112".
            // DanhSachTk_Loaded splits on ',' and trims each piece, so this format reads back
            // correctly.
            if (strAccounts != string.Empty)
                strAccounts = strAccounts.Substring(1).Trim();
        }


        #region Event
        private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.A) && (Keyboard.Modifiers == ModifierKeys.Control))
            {
                foreach (var Account in Accounts)
                {
                    Account.IsChecked = true;
                }
            }

            if (Keyboard.IsKeyDown(Key.U) && (Keyboard.Modifiers == ModifierKeys.Control))
            {
                foreach (var Account in Accounts)
                {
                    Account.IsChecked = false;
                }
            }
        }
        /// <summary>
        /// Hàm tự động check tk cấp dưới khi check tk tổng hợp
        /// </summary>
        private void IsChecked_Tk_con(string tk, bool? ischecked)
        {
            // Children are the accounts whose tk_me equals tk.
            List<AccountViewModel> child = Accounts.Where(p => p.tk_me == tk).ToList();
            if (child.Count > 0)
            {
                bool bChay;
                foreach (AccountViewModel item in child)
                {
                    bChay = false;
                    for (int d = 0; d < Accounts.Count && !bChay; d++)
                    {
                        if (Accounts[d].tk == item.tk)
                        {
                            Accounts[d].IsChecked = ischecked;
                            bChay = true;
                        }
                    }
                    // Recurses depth-first, so grandchildren and deeper levels get the same state.
                    IsChecked_Tk_con(item.tk, ischecked);
                }
            }
        }
        /// <summary>
        /// Hàm tự động check cấp trên khi check tk cấp dưới
        /// </summary>
        private void IsChecked_Tk_me(string tk_me)
        {
            List<AccountViewModel> parent = Accounts.Where(p => p.tk == tk_me).ToList();
            List<AccountViewModel> child;
            int checkTick = 0;
            bool bChay = false;
            if (parent.Count > 0)
            {
                // Counts ticked siblings, including the one just changed. Example: with 3 children
                // and 2 ticked, checkTick is 2, so the parent becomes null.
                child = Accounts.Where(p => p.tk_me == parent[0].tk).ToList();
                foreach (AccountViewModel chid in child)
                {

                    if (chid.IsChecked == true)
                        checkTick++;
                }
                for (int d = 0; d < Accounts.Count && !bChay; d++)
                {
                    if (Accounts[d].tk == parent[0].tk)
                    {
                        // None
                        if (checkTick == 0)
                            Accounts[d].IsChecked = false;
                        // All
                        else if (checkTick == child.Count)
                            Accounts[d].IsChecked = true;
                        // Half
                        else
                            Accounts[d].IsChecked = null;
                        bChay = true;
                    }
                }

                // Repeats one level up until an account has no parent in the list.
                IsChecked_Tk_me(parent[0].tk_me);
            }
        }
        /// <summary>
        /// Check account parent
        /// Event click check box
        /// </summary>
        private void chkSelect_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            
            // The checkbox Tag carries the account code; checkboxes without a Tag are ignored.
            if(checkbox.Tag == null) return;
            
            string tk = checkbox.Tag.ToString();
            List<AccountViewModel> me = Accounts.Where(p => p.tk == tk).ToList();

            // Call event
            IsChecked_Tk_con(tk, checkbox.IsChecked.Value);
            // me[0] needs an account with this code to exist in Accounts.
            IsChecked_Tk_me(me[0].tk_me);
        }
        #endregion

        /// <summary>
        /// Trả về string (tai khoan)
        /// </summary>
        private string GetStringAccount(AccountViewModel Account)
        {
            String sAccount = Account.tk;

            // Example: if 111 and its children 1111 and 1112 are all ticked, the children return
            // "" and only 111 is emitted.
            List<AccountViewModel> Me = Accounts.Where(p => p.tk == Account.tk_me).ToList();

            if (Me.Count > 0)
            {
                if (Me[0].IsChecked == true)
                    sAccount = "";
            }

            // Return tk
            return sAccount;
        }
    }
}
