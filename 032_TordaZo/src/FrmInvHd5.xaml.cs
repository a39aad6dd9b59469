/*
 * A dialog that shows an imported invoice, binding the header (table 0) to grdMain and the lines
 * (table 1) to GrdCt. The caller sets DataSource before the form loads. Picking a supplier copies
 * its names into the header row, and OK closes the dialog only once a supplier code is entered.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using Sm.Windows.Controls;

namespace TordaZo
{
    /// <summary>
    /// Interaction logic for FrmInvHd5.xaml
    /// </summary>
    public partial class FrmInvHD5 : Sm.Windows.Controls.Form
    {
        private CodeValueBindingObject Voucher_Lan0;
        private CodeValueBindingObject Voucher_Ma_nt0;

        /// <summary>
        /// Thông tin lấy từ hoá đơn
        /// </summary>
        private System.Data.DataSet ds = null;

        public FrmInvHD5()
        {
            InitializeComponent();

            Voucher_Lan0 = this.FindResource("Voucher_Lan0") as CodeValueBindingObject;
            // Set to true when the current language is "V".
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = this.FindResource("Voucher_Ma_nt0") as CodeValueBindingObject;
            if (!StartupBase.IsVie) Title = "Invoice";
        }

        public System.Data.DataSet DataSource
        {
            get { return ds; }
            set { ds = value; }
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // With no header row the grids are left unbound.
            if (ds.Tables[0].Rows.Count == 0) return;

            //Nhan lai stt_rec0
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), ds.Tables[1]);

            grdMain.DataContext = ds.Tables[0].DefaultView;
            GrdCt.DataSource = ds.Tables[1].DefaultView;
            // The line view is ordered by stt_rec0, which is renumbered just above.
            ds.Tables[1].DefaultView.Sort = "stt_rec0";

            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            // Set to true when the invoice currency equals the base currency M_MA_NT0.
            Voucher_Ma_nt0.Value = ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);
            // Focus is queued at Background priority, so it runs after loading and layout finish.
            Dispatcher.BeginInvoke(
                (Action)(() =>
                            {
                                this.txtMa_kh.SetFocus();
                            }), DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid()) return;
            // DialogResult is set to true only after checkValid passes.
            DialogResult = true;
        }

        public bool checkValid()
        {
            // A supplier code is the only required field, and an empty code keeps the dialog open
            // with focus on it.
            if (string.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(MessageID.Required, "Chưa vào mã nhà cung cấp!");
                this.txtMa_kh.SetFocus();
                return false;
            }

            return true;
        }

        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // With no looked-up supplier row, the header's names are left unchanged.
            if (txtMa_kh.RowResult == null)
                return;
            ds.Tables[0].DefaultView[0]["ten_kh"] = txtMa_kh.RowResult["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = txtMa_kh.RowResult["ten_kh2"].ToString().Trim();
        }
    }
}
