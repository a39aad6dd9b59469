/*
 * Shows one voucher's header and detail rows from a caller-supplied DataSet in a confirmation
 * window, and accepts the window only when a supplier code is entered and, except for "PN3"
 * vouchers, every detail row has a "ma_vt" value. The caller assigns DataSource before the window
 * loads. Form_Loaded then reorders and binds the tables. Lookups in the supplier box and in the
 * grid's "ma_vt" cells copy the chosen record's descriptive columns back into the bound rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using DalnoLio;
using DalnoLio.ControlLib;
using GarriLio;
using System.Windows.Input;
using Sys = DalnoLio.Sys;

namespace SeldaVia
{
    public partial class FrmInvVT : Form
    {
        /// <summary>
        /// Table 0 holds the header row, table 1 the detail rows shown in GrdCt, and table 2 is
        /// passed to Ult.ReorderSttrec0 alongside table 1.
        /// </summary>
        private DataSet ds = null;
        private CodeValueBindingObject Voucher_Lan0;
        private CodeValueBindingObject Voucher_Ma_nt0;
        private CodeValueBindingObject Sd2Dvt;

        public FrmInvVT()
        {
            InitializeComponent();
            Voucher_Lan0 = (CodeValueBindingObject)FindResource("Voucher_Lan0");
            // True only when StartupBase.M_LAN is "V"; the binding object is a XAML resource, so
            // bindings on it update with Value.
            Voucher_Lan0.Value = (StartupBase.M_LAN.Equals("V"));

            Voucher_Ma_nt0 = (CodeValueBindingObject)FindResource("Voucher_Ma_nt0");
            Sd2Dvt = (CodeValueBindingObject)FindResource("sd2dvt");

            if (!StartupBase.IsVie) Title = "Invoice";

            // For "PN3" the item code, name and unit columns are collapsed, and checkValid skips
            // the per-row item check to match.
            if (Imex.Ma_ct == "PN3")
            {
                GrdCt.FieldLayouts[0].Fields["ma_vt"].Visibility = Visibility.Collapsed;
                GrdCt.FieldLayouts[0].Fields["ten_vt"].Visibility = Visibility.Collapsed;
                GrdCt.FieldLayouts[0].Fields["dvt"].Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Must be set before the window loads: Form_Loaded reads Tables[0], Tables[1] and
        /// Tables[2] without checking for null.
        /// </summary>
        public DataSet DataSource
        {
            get { return ds; }
            set { ds = value; }
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // With no header row there is nothing to bind, and DefaultView[0] below would throw.
            if (this.ds.Tables[0].Rows.Count == 0) return;

            // Runs before the grid is bound, keyed by the first header row's "stt_rec", so the
            // grid shows the reordered detail rows.
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), ds.Tables[1], ds.Tables[2]);
            grdMain.DataContext = this.ds.Tables[0].DefaultView;
            this.GrdCt.DataSource = this.ds.Tables[1].DefaultView;
            // Sorting the DefaultView after it is bound still reorders the grid, because the grid
            // displays that same view.
            ds.Tables[1].DefaultView.Sort = "ngay_ct0,so_seri0,so_ct0,stt_rec0";
            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            // Value is true when the voucher currency matches StartupBase.M_MA_NT0.
            Voucher_Ma_nt0.Value = ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);
            Sd2Dvt.Text = Sys.Option.M_2DVT_CK;
            Sd2Dvt.Value = (Sys.Option.M_2DVT_CK == "1");

            // Background priority defers the focus call until layout and binding have finished;
            // focusing directly in Loaded could land before the box is ready.
            Dispatcher.BeginInvoke(new Action(() => { txtMa_kh.SetFocus(); }), DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid())
                return;
            DialogResult = true;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which is shown and focused. An empty
        /// supplier code fails before any grid row is looked at.
        /// </summary>
        public bool checkValid()
        {
            if (string.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(2, "Chưa vào mã nhà cung cấp!");
                txtMa_kh.SetFocus();
                return false;
            }
            if (Imex.Ma_ct == "PN3")
                return true;
            foreach (var record in GrdCt.Records)
            {
                // Each grid record is cast to DataRecord, so the grid is expected to hold only
                // data records with a "ma_vt" cell.
                DataRecord record1 = (DataRecord)record;
                Cell cellMa_vt = record1.Cells["ma_vt"];
                // A null value and a value whose text is empty both count as missing.
                if (cellMa_vt.Value == null || string.IsNullOrEmpty(cellMa_vt.Value.ToString()))
                {
                    Ult.Msg.Show(1, "Chưa vào mã vật tư!");
                    GrdCt.ActiveCell = cellMa_vt;
                    GrdCt.Focus();
                    return false;
                }
            }
            return true;
        }

        private void GrdCt_EditModeEnded(object sender, Infragistics.Windows.DataPresenter.Events.EditModeEndedEventArgs e)
        {
            var cellCollection = e.Cell.Record.Cells;
            if (GrdCt.ActiveCell == null) return;
            // Only edits of "ma_vt" are handled; leaving any other cell does nothing here.
            switch (e.Cell.Field.Name)
            {
                case ("ma_vt"):
                    if (e.Editor.Value == null) return;
                    var txt = (e.Editor as ControlHostEditor).GetAutoCompleteControl();
                    // Reruns the lookup on the editor's autocomplete control so RowResult matches
                    // the text just entered; with no match the row is left unchanged.
                    txt.SearchInit();
                    DataRow itemRow = txt.RowResult;

                    if (txt.RowResult == null) return;

                    DataRowView drv = e.Cell.Record.DataItem as DataRowView;
                    DataTable tb = drv.Row.Table;

                    string loai_vt = txt.RowResult["loai_vt"].ToString().Trim();

                    // Optional columns are written only when the detail table has them, so the
                    // same handler works for tables without "sua_ten_vt", "dmvt_dvt" or
                    // "dmvt_dvt_hai".
                    if (tb.Columns.Contains("sua_ten_vt"))
                        drv["sua_ten_vt"] = txt.RowResult["sua_ten_vt"].ToString().Trim();
                    drv["loai_vt"] = loai_vt;
                    drv["ten_vt"] = txt.RowResult["ten_vt"];
                    drv["ten_vt2"] = txt.RowResult["ten_vt2"];
                    drv["dvt"] = txt.RowResult["dvt"];
                    drv["tk_vt"] = txt.RowResult["tk_vt"];
                    drv["vt_ton_kho"] = txt.RowResult["vt_ton_kho"];
                    drv["gia_ton"] = txt.RowResult["gia_ton"];
                    // The line's "ma_kho_i" takes the item's "ma_kho_def".
                    drv["ma_kho_i"] = itemRow["ma_kho_def"];
                    drv["sua_tk_vt"] = txt.RowResult["sua_tk_vt"];
                    if (tb.Columns.Contains("dmvt_dvt"))
                        drv["dmvt_dvt"] = txt.RowResult["dvt"];
                    if (tb.Columns.Contains("dmvt_dvt_hai"))
                        drv["dmvt_dvt_hai"] = txt.RowResult["dvt_hai"];

                    break;
            }
        }

        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Without a looked-up supplier row, the header keeps whatever "ten_kh" and "ten_kh2"
            // it already had.
            if (this.txtMa_kh.RowResult == null) return;

            this.ds.Tables[0].DefaultView[0]["ten_kh"] = this.txtMa_kh.RowResult["ten_kh"].ToString().Trim();
            this.ds.Tables[0].DefaultView[0]["ten_kh2"] = this.txtMa_kh.RowResult["ten_kh2"].ToString().Trim();
        }
    }
}
