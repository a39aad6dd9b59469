/*
 * A dialog that shows one voucher header from table 0 of DataSource with its detail lines from
 * table 1, and requires a supplier code before OK succeeds. DataSource must be set before the
 * window loads, because Form_Loaded reads tables 0, 1 and 2 directly. On load it renumbers the
 * detail rows, binds the header view to grdMain and the detail view to GrdCt, sets the currency
 * flag and then moves focus to txtMa_kh. When focus leaves txtMa_kh after a lookup match, the
 * supplier names are copied into the header row.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Britevex.Windows.Controls;
using Britevex.Windows.Controls.Sys;
using Britevex.Windows.Controls.ControlLib;
using System.Windows.Threading;

namespace TordaZo
{
    /// <summary>
    /// Interaction logic for FrmInvDV.xaml
    /// </summary>
    public partial class FrmInvDV : Form
    {
        /// <summary>
        /// Binding objects declared in the XAML resources: Voucher_Lan0.Value is true when M_LAN is
        /// "V", and Voucher_Ma_nt0 is filled in Form_Loaded from the header currency.
        /// </summary>
        readonly CodeValueBindingObject Voucher_Lan0, Voucher_Ma_nt0;

        public FrmInvDV()
        {
            InitializeComponent();
            Voucher_Lan0 = ((CodeValueBindingObject)FindResource("Voucher_Lan0"));
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = ((CodeValueBindingObject)FindResource("Voucher_Ma_nt0"));
            if (!StartupBase.IsVie) Title = "Invoice";
        }

        DataSet ds = null;
        public DataSet DataSource
        {
            get => ds;
            set => ds = value;
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty header table leaves both grids unbound and focus unmoved; it also keeps
            // DefaultView[0] below from being read when no row exists.
            if (ds.Tables[0].Rows.Count == 0)
                return;
            // Renumbers stt_rec0 for the header's stt_rec across tables 1 and 2 before the grid is
            // bound, so the sort on stt_rec0 below uses the new numbers.
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), ds.Tables[1], ds.Tables[2]);
            grdMain.DataContext = ds.Tables[0].DefaultView;

            GrdCt.DataSource = ds.Tables[1].DefaultView;
            ds.Tables[1].DefaultView.Sort = "stt_rec0";
            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            // True only when the header ma_nt equals M_MA_NT0; any other code, or an empty one,
            // gives false.
            Voucher_Ma_nt0.Value = ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);

            // Focus is queued at Background priority, so it runs after the dispatcher finishes the
            // higher-priority work of loading the form.
            Dispatcher.BeginInvoke(
               new Action(() =>
               {
                   txtMa_kh.SetFocus();
               }
               ), DispatcherPriority.Background, null);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid()) return;
            DialogResult = true;
        }

        public bool checkValid()
        {
            if (String.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(2, "Chưa vào mã nhà cung cấp!");
                txtMa_kh.SetFocus();
                return false;
            }
            return true;
        }

        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Without a lookup match, the header names keep their previous values.
            if (txtMa_kh.RowResult == null) return;
            ds.Tables[0].DefaultView[0]["ten_kh"] = txtMa_kh.RowResult["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = txtMa_kh.RowResult["ten_kh2"].ToString().Trim();
        }
    }
}
