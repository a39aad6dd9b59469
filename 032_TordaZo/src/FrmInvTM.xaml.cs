/*
 * A dialog for a voucher header from table 0 of DataSource and its detail lines from table 1,
 * whose behavior depends on Imex.Ma_ct and ImexTM.Mst_count. For PK1, the constructor hides the
 * dvt, dvt_inv, so_luong and gia_nt columns. On load, when Mst_count is above 1, the supplier
 * fields in the header are cleared. For PN2 the supplier box is also made read-only, and
 * checkValid skips the supplier check. The remaining load steps renumber, bind, sort, set the
 * currency flag and focus txtMa_kh.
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
    public partial class FrmInvTM : Form
    {
        /// <summary>
        /// Voucher_Lan0 is set from M_LAN in the constructor; Voucher_Ma_nt0 is filled from the
        /// header currency on load.
        /// </summary>
        readonly CodeValueBindingObject Voucher_Lan0, Voucher_Ma_nt0;

        public FrmInvTM()
        {
            InitializeComponent();
            Voucher_Lan0 = ((CodeValueBindingObject)FindResource("Voucher_Lan0"));
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = ((CodeValueBindingObject)FindResource("Voucher_Ma_nt0"));
            if (!StartupBase.IsVie) Title = "Invoice";
            // Each hidden column is both collapsed and given a CellMaxWidth of 0, so it takes no
            // width; the fields are looked up by name in the first field layout.
            if (Imex.Ma_ct == "PK1")
            {
                var f = GrdCt.FieldLayouts[0].Fields;
                f["dvt"].Visibility = Visibility.Collapsed;
                f["dvt"].Settings.CellMaxWidth = 0;
                f["dvt_inv"].Visibility = Visibility.Collapsed;
                f["dvt_inv"].Settings.CellMaxWidth = 0;
                f["so_luong"].Visibility = Visibility.Collapsed;
                f["so_luong"].Settings.CellMaxWidth = 0;
                f["gia_nt"].Visibility = Visibility.Collapsed;
                f["gia_nt"].Settings.CellMaxWidth = 0;
            }
        }

        DataSet ds = null;
        public DataSet DataSource 
        { 
            get => ds; 
            set => ds = value; 
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            if (ds.Tables[0].Rows.Count == 0)
                return;

            // When Mst_count is above 1, ma_kh, ten_kh_inv, ten_kh and ten_kh2 are blanked for
            // every Ma_ct, and only for PN2 is txtMa_kh also locked; with a count of 1 or less,
            // the header keeps its supplier.
            if (Imex.Ma_ct == "PN2" && ImexTM.Mst_count > 1)
            {
                txtMa_kh.IsReadOnly = true;
                ds.Tables[0].DefaultView[0]["ma_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh_inv"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh2"] = "";
            }
            if (ImexTM.Mst_count > 1 && Imex.Ma_ct != "PN2")
            {
                ds.Tables[0].DefaultView[0]["ma_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh_inv"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh2"] = "";
            }
            // Renumbers stt_rec0 for the header's stt_rec in tables 1 and 2 after the supplier
            // fields are cleared and before the detail grid is bound.
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), ds.Tables[1], ds.Tables[2]);
            DataRowView mstRow = ds.Tables[0].DefaultView[0];

            grdMain.DataContext = ds.Tables[0].DefaultView;

            GrdCt.DataSource = ds.Tables[1].DefaultView;
            ds.Tables[1].DefaultView.Sort = "stt_rec0";
            // Value is true only when the header ma_nt equals M_MA_NT0.
            Voucher_Ma_nt0.Text = mstRow["ma_nt"].ToString();
            Voucher_Ma_nt0.Value = mstRow["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);

            // Focus still goes to txtMa_kh when it is read-only for PN2.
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
            // PN2 always passes, so OK works even with an empty or cleared supplier code.
            if (Imex.Ma_ct == "PN2")
                return true;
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
            // With no lookup match, the header names keep their previous values.
            if (txtMa_kh.RowResult == null) return;
            ds.Tables[0].DefaultView[0]["ten_kh"] = txtMa_kh.RowResult["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = txtMa_kh.RowResult["ten_kh2"].ToString().Trim();
        }
    }
}
