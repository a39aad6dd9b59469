/*
 * A dialog asks the current user to re-enter their password, alongside a report number, date and
 * reason bound to a one-row table. The constructor builds the table and, in multi-record mode,
 * hides the number and date inputs. The Loaded handler adds the row and binds it. OK sets
 * IsLogined to true only when validation passes, and the flag stays readable after the window
 * closes. Cancel and Escape leave it false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using DalnoLio;
using System;
using System.Security.Cryptography;
using GarriLio;
using System.Data;
using EvleRia;
using System.Windows.Input;
using GarviDor;
using System.Windows.Threading;

namespace SMPHHD
{
    using StartCtrl = StartupBase;
    public partial class FrmLogin
    {
        public bool IsLogined { get; set; }
        public DataTable data;
        public FrmLogin() : this(false) { }
        public FrmLogin(bool multi_record)
        {
            // M_LAN is read from the system options before the components load, ahead of
            // ChangeLanguage in Form_Loaded.
            StartCtrl.M_LAN = StartCtrl.SysObj.GetOption("M_LAN").ToString();
            InitializeComponent();
            Loaded += Form_Loaded;
            IsLogined = false;
            data = new DataTable();
            data.Columns.Add(new DataColumn("so_bb"));
            data.Columns.Add(new DataColumn("ngay_bb", typeof(DateTime)));
            data.Columns.Add(new DataColumn("ly_do"));
            if (multi_record == true)
            {
                tblngaybb.Visibility = Visibility.Collapsed;
                txtngaybb.Visibility = Visibility.Collapsed;

                tblsobb.Visibility = Visibility.Collapsed;
                txtsobb.Visibility = Visibility.Collapsed;

                Height = 168;
                // Giving the second and third rows zero height collapses their space, so the
                // layout fits the shorter 168-unit window.
                gridMain.SetValue(GridLayout.RowHeightsProperty, "25,0,0,25, *");
            }
        }

        void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // Adds the single row that the bound inputs edit; the table has no rows until this
            // runs.
            this.data.Rows.Add(this.data.NewRow());
            DataContext = data.DefaultView;
            // Focus is deferred to background priority so it runs after loading and layout have
            // finished.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(()=> {
                txtpassword.Focus();
            }));
            ChangeLanguage();
        }
        
        private bool checkValid()
        {
            // The date is checked only while its input is visible, so multi-record mode skips it.
            if (this.txtngaybb.Visibility != Visibility.Collapsed && !this.txtngaybb.IsValueValid)
            {
                this.txtngaybb.Focus();
                this.txtngaybb.SelectAll();
                return false;
            }
            else if (DalnoLio.Sys.Data.GetPasswordMd5Hash(txtpassword.Password) != StartupBase.SysObj.UserInfo.Rows[0]["password"].ToString())
            {
                // The typed password is MD5-hashed and compared with the stored value in the first
                // UserInfo row; on a mismatch the text is selected so it can be retyped.
                EInvoiceProcessor.Msg.Show(385, "Mật khẩu không chính xác, vui lòng nhập lại mật khẩu!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtpassword.SelectAll();
                txtpassword.Focus();
                return false;
            }
            return true;
        }
               
        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid()) return;
            IsLogined = true;
            Close();
        }

        private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e)
        {
            IsLogined = false;
            Close();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    if (EscToClose)
                    {
                        IsLogined = false;
                        Close();
                    }
                    break;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
