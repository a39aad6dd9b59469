/*
 * Backs a WPF dialog that binds a voucher's master row and detail lines from a DataSet the caller
 * sets, letting the user pick a supplier and edit item codes in the GrdCt grid. Form_Loaded needs
 * DataSource assigned first. It binds table 0 to grdMain and table 1 to GrdCt, sorts the lines,
 * and sets three XAML binding objects. When a ma_vt cell leaves edit mode, the item lookup's row
 * fills the rest of that line. OK sets DialogResult true only when checkValid finds a supplier
 * code and a ma_vt on every grid record.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using DalnoLio;
using DalnoLio.ControlLib;
using static DalnoLio.Sys;

namespace SeldaVia
{
    /// <summary>
    /// Interaction logic for frminvpnf.xaml
    /// </summary>
    public partial class FrmInvPNF
    {
        #region field
        CodeValueBindingObject Voucher_Lan0;
        CodeValueBindingObject Voucher_Ma_nt0;
        DataSet ds = null;
        /// <summary>
        /// Resource object whose Text and Value are set from Option.M_2DVT_CK on load.
        /// </summary>
        CodeValueBindingObject Sd2Dvt;

        #endregion
        public FrmInvPNF()
        {
            InitializeComponent();
            Voucher_Lan0 = (CodeValueBindingObject)FindResource("Voucher_Lan0");
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = (CodeValueBindingObject)FindResource("Voucher_Ma_nt0");
            Sd2Dvt = (CodeValueBindingObject)FindResource("sd2dvt");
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
            // ds is dereferenced here, so DataSource must be set before Load. An empty master
            // table skips all binding and the focus call.
            if(ds.Tables[0].Rows.Count==0) return;
            // Only table 1 is passed to Ult.ReorderSttrec0, and this happens before any binding.
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), new[] { ds.Tables[1] });
            grdMain.DataContext = ds.Tables[0].DefaultView;
            GrdCt.DataSource = ds.Tables[1].DefaultView;
            // This is a multi-key sort: lines order by ngay_ct0, then so_seri0, then so_ct0, with
            // stt_rec0 breaking any remaining ties. For example, two lines that share ngay_ct0 and
            // so_seri0 are ordered by so_ct0.
            ds.Tables[1].DefaultView.Sort = "ngay_ct0,so_seri0,so_ct0,stt_rec0";
            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            Voucher_Ma_nt0.Value = ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);
            Sd2Dvt.Text = Option.M_2DVT_CK;
            // Value is true only for the exact text "1". Any other setting, including an empty
            // one, gives false.
            Sd2Dvt.Value = Option.M_2DVT_CK == "1";

            // Background priority lets pending layout work run before txtMa_kh takes focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMa_kh.SetFocus();
            }), DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid()) return;
            DialogResult = true;
        }

        public bool checkValid()
        {
            // A missing supplier code is reported first, and the line checks run only once it is
            // present.
            if (string.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(2,"Chưa vào mã nhà cung cấp!");
                txtMa_kh.SetFocus();
                return false;
            }
            // Stops at the first record whose ma_vt is null or empty, makes that cell active and
            // focuses the grid so the user lands on it. The cast assumes every entry in Records is
            // a DataRecord.
            foreach (var record in GrdCt.Records)
            {
                var rec = (DataRecord)record;
                var cell = rec.Cells["ma_vt"];
                if (cell.Value == null||string.IsNullOrEmpty(cell.Value.ToString()))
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
            var rec = e.Cell.Record;
            var cells = rec.Cells; 
            // Edits that end while the grid has no active cell are ignored.
            if (GrdCt.ActiveCell == null) return;
            var colname = ((FieldItem)e.Cell.Field).Name;
            switch (colname)
            {
                // Only the ma_vt column is handled; edits to other columns pass through the switch
                // with no effect.
                case "ma_vt":
                    if (e.Editor.Value==null) return;
                    var txt = e.Editor as ControlHostEditor;
                    // The cell editor hosts the autocomplete control. SearchInit runs on it before
                    // RowResult is read, and a null result leaves the line unchanged.
                    var txtCon = ControlFunction.GetAutoCompleteControl(txt);
                    txtCon.SearchInit();
                    var rowCon = txtCon.RowResult;
                    if (txtCon.RowResult == null) return;

                    // Writes go through the record's DataRowView to its DataRow, so both the grid
                    // and table 1 see the new values.
                    var row = e.Cell.Record.DataItem as DataRowView;
                    var table = row.Row.Table;

                    var loaiVt = txtCon.RowResult["loai_vt"].ToString().Trim();
                    
                    // sua_ten_vt, and below it dmvt_dvt and dmvt_dvt_hai, are written only when
                    // table 1 has those columns, so tables without them still work.
                    if (table.Columns.Contains("sua_ten_vt")) row["sua_ten_vt"] = txtCon.RowResult["sua_ten_vt"].ToString().Trim();
                    row["loai_vt"] = loaiVt;
                    row["ten_vt"] = txtCon.RowResult["ten_vt"];
                    row["ten_vt2"] = txtCon.RowResult["ten_vt2"];
                    row["dvt"] = txtCon.RowResult["dvt"];
                    row["tk_vt"] = txtCon.RowResult["tk_vt"];
                    row["vt_ton_kho"] = txtCon.RowResult["vt_ton_kho"];
                    row["gia_ton"] = txtCon.RowResult["gia_ton"];
                    // ma_kho_i is filled from the lookup's ma_kho_def column, not from a column of
                    // the same name.
                    row["ma_kho_i"] = rowCon["ma_kho_def"];
                    row["sua_tk_vt"] = txtCon.RowResult["sua_tk_vt"];
                    if (table.Columns.Contains("dmvt_dvt")) row["dmvt_dvt"] = txtCon.RowResult["dvt"];
                    if (table.Columns.Contains("dmvt_dvt_hai")) row["dmvt_dvt_hai"] = txtCon.RowResult["dvt_hai"];
                    break;
            }
        }

        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var row = txtMa_kh.RowResult;
            if (row == null) return;

            // Copies the supplier names, trimmed, into the master row when the lookup found a row.
            ds.Tables[0].DefaultView[0]["ten_kh"] = row["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = row["ten_kh2"].ToString().Trim();
        }
    }
}
