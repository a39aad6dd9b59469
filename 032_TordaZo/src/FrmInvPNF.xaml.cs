/*
 * A dialog that shows a voucher header from table 0 of DataSource with detail lines from table 1,
 * where each line needs an item code. DataSource must be set before loading. Form_Loaded renumbers
 * the lines, binds both grids, sorts the detail rows and sets the currency flag and the two-unit
 * flag from Option.M_2DVT_CK. When editing of a ma_vt cell ends, the matched item's fields are
 * copied into that detail row. OK succeeds only when checkValid finds a supplier code and a ma_vt
 * in every grid record.
 */
using System;
using System.Data;
using System.Linq;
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
    /// Interaction logic for FrmInvPNF.xaml
    /// </summary>
    public partial class FrmInvPNF : Form
    {
        /// <summary>
        /// Sd2Dvt holds Option.M_2DVT_CK both as text and as a flag that is true only for "1".
        /// </summary>
        readonly CodeValueBindingObject Voucher_Lan0, Voucher_Ma_nt0, Sd2Dvt;

        public FrmInvPNF()
        {
            InitializeComponent();
            Voucher_Lan0 = ((CodeValueBindingObject)FindResource("Voucher_Lan0"));
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = ((CodeValueBindingObject)FindResource("Voucher_Ma_nt0"));
            Sd2Dvt = ((CodeValueBindingObject)FindResource("sd2dvt")); 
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
            if (ds.Tables[0].Rows.Count == 0)
                return;
            // Only the detail table is renumbered here, using the header's stt_rec.
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), ds.Tables[1]);
            grdMain.DataContext = ds.Tables[0].DefaultView;

            GrdCt.DataSource = ds.Tables[1].DefaultView;
            // Detail rows sort by ngay_ct0, then so_seri0, then so_ct0, with stt_rec0 breaking
            // ties; for example, two lines with the same date, series and number keep their
            // stt_rec0 order.
            ds.Tables[1].DefaultView.Sort = "ngay_ct0,so_seri0,so_ct0,stt_rec0";
            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            Voucher_Ma_nt0.Value = ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);
            Sd2Dvt.Text = Option.M_2DVT_CK;
            // Exact match: "1" gives true, while "0", an empty string or any other text gives
            // false.
            Sd2Dvt.Value = Option.M_2DVT_CK == "1";

            // Queued at Background priority so the focus change runs after the load work already
            // waiting in the dispatcher.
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
            // The supplier check runs first, so only one message is shown when both the supplier
            // and an item code are missing.
            if (String.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(2, "Chưa vào mã nhà cung cấp!");
                txtMa_kh.SetFocus();
                return false;
            }

            // Stops at the first record whose ma_vt is null or empty, makes that cell active and
            // focuses the grid so the user lands on it; later records are not checked.
            foreach (Record record in GrdCt.Records)
            {
                DataRecord dataRecord = (DataRecord)record;
                Cell cell = dataRecord.Cells["ma_vt"];
                if (cell.Value == null || String.IsNullOrEmpty(cell.Value.ToString()))
                {
                    Ult.Msg.Show(1, "Chưa vào mã vật tư!");
                    GrdCt.ActiveCell = cell;
                    GrdCt.Focus();
                    return false;
                }
            }

            return true;
        }

        private void GrdCt_EditModeEnded(object sender, EditModeEndedEventArgs e)
        {
            
            CellCollection cells = e.Cell.Record.Cells;
            // Edits that end while the grid has no active cell are ignored.
            if (GrdCt.ActiveCell == null) return;
            var fieldName = e.Cell.Field.Name;
            switch (fieldName)
            {
                case "ma_vt":
                    // A null editor value leaves the detail row unchanged.
                    if (e.Editor.Value == null) return;
                    // Takes the lookup box hosted in the cell editor and calls SearchInit on it
                    // before RowResult is read.
                    AutoCompleteTextBox txtMa_vt = ControlFunction.GetAutoCompleteControl(e.Editor as ControlHostEditor);
                    txtMa_vt.SearchInit();
                    DataRow mtRow = txtMa_vt.RowResult;
                    // When the lookup returns no row, the detail row keeps its previous item
                    // fields.
                    if (txtMa_vt.RowResult == null) return;
                    DataRowView rowSelected = e.Cell.Record.DataItem as DataRowView;
                    DataTable table = rowSelected.Row.Table;

                    string sLoai_vt = txtMa_vt.RowResult["loai_vt"].ToString().Trim();

                    // sua_ten_vt is written only when the detail table has that column, so tables
                    // without it do not fail on assignment.
                    if (table.Columns.Contains("sua_ten_vt"))
                        rowSelected["sua_ten_vt"] = txtMa_vt.RowResult["sua_ten_vt"].ToString().Trim();
                    rowSelected["loai_vt"] = sLoai_vt;
                    rowSelected["ten_vt"] = txtMa_vt.RowResult["ten_vt"];
                    rowSelected["ten_vt2"] = txtMa_vt.RowResult["ten_vt2"];
                    rowSelected["dvt"] = txtMa_vt.RowResult["dvt"];
                    rowSelected["tk_vt"] = txtMa_vt.RowResult["tk_vt"];
                    rowSelected["vt_ton_kho"] = txtMa_vt.RowResult["vt_ton_kho"];
                    rowSelected["gia_ton"] = txtMa_vt.RowResult["gia_ton"];
                    // The line's warehouse defaults to the item's ma_kho_def; mtRow is the same
                    // RowResult row that was read above.
                    rowSelected["ma_kho_i"] = mtRow["ma_kho_def"];
                    rowSelected["sua_tk_vt"] = txtMa_vt.RowResult["sua_tk_vt"];

                    // dmvt_dvt and dmvt_dvt_hai are written only when the detail table has
                    // those columns.
                    if (table.Columns.Contains("dmvt_dvt"))
                        rowSelected["dmvt_dvt"] = txtMa_vt.RowResult["dvt"];
                    if (table.Columns.Contains("dmvt_dvt_hai"))
                        rowSelected["dmvt_dvt_hai"] = txtMa_vt.RowResult["dvt_hai"];
                    break;
                default:
                    break;
            }
        }

        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (txtMa_kh.RowResult == null) return;
            // Copies the trimmed names only after a lookup match; otherwise the header is left as
            // it was.
            ds.Tables[0].DefaultView[0]["ten_kh"] = txtMa_kh.RowResult["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = txtMa_kh.RowResult["ten_kh2"].ToString().Trim();
        }
    }
}
