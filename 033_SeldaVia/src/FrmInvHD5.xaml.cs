/*
 * Code-behind for a WPF dialog that shows one imported invoice. DataSource must be set before the
 * window loads: table 0's view is bound to the form and table 1's view to the line grid. Leaving
 * the supplier field copies the chosen supplier's names into the first header row. OK closes with
 * DialogResult true only when a supplier code is entered.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;

using DalnoLio;

namespace SeldaVia
{
    /// <summary> Interaction logic for FrmInvHD5</summary>
    public partial class FrmInvHD5 
    {
        /// <summary>
        /// Resource objects the markup binds to: one flags the language and the other the currency
        /// of the header.
        /// </summary>
        private CodeValueBindingObject Voucher_Lan0, Voucher_Ma_nt0;

        private DataSet ds = null;

        public FrmInvHD5()
        {
            InitializeComponent();

            Voucher_Lan0 = (CodeValueBindingObject)FindResource("Voucher_Lan0");
            // true when M_LAN is "V".
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");

            Voucher_Ma_nt0 = (CodeValueBindingObject)FindResource("Voucher_Ma_nt0");

            if (!StartupBase.IsVie)
                Title = "Invoice";
        }

        public DataSet DataSource
        {
            get { return ds; }
            set { ds = value; }
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // With no header row nothing is bound; DataSource must not be null here.
            if (ds.Tables[0].Rows.Count == 0)
                return;

            // Lines are renumbered for the first header's stt_rec before they are bound.
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), ds.Tables[1]);

            grdMain.DataContext = ds.Tables[0].DefaultView;
            GrdCt.DataSource = (DataView) ds.Tables[1].DefaultView;

            ds.Tables[1].DefaultView.Sort = "stt_rec0";

            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            // Value is true when the header currency equals StartupBase.M_MA_NT0.
            Voucher_Ma_nt0.Value =
                ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);

            // Background priority delays the focus until layout and binding have run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMa_kh.SetFocus();
            }), DispatcherPriority.Background, new object[] { });
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid())
                return;
            DialogResult = true;
        }

        public bool checkValid()
        {
            if (string.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(2, "Chưa vào mã nhà cung cấp!");
                txtMa_kh.SetFocus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// RowResult is null when no lookup row was picked, and then the names stay as they are.
        /// </summary>
        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (txtMa_kh.RowResult == null)
                return;
            ds.Tables[0].DefaultView[0]["ten_kh"] = txtMa_kh.RowResult["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = txtMa_kh.RowResult["ten_kh2"].ToString().Trim();
        }
    }
}
