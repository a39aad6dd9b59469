/*
 * Edits one invoice header row and its line items, both taken from a DataSet that the caller
 * assigns to DataSource before the window loads. Form_Loaded calls Ult.ReorderSttrec0 on tables 1
 * and 2 with the header's stt_rec. It then binds table 0 to the header grid and table 1 to the
 * line grid. Finishing an edit of a ma_vt cell copies item details from the lookup's matched row
 * into that line. Leaving txtMa_kh copies the customer names into the header row. OK runs
 * checkValid and only then closes with DialogResult true.
 */
using System;
using System.Data;
using System.Windows;
using Sm.Windows.Controls;
using Sm.Windows.Controls.ControlLib;
using Sm.Windows.Controls.Sys;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;

namespace TordaZo
{
    public partial class FrmInvVT
    {
        public FrmInvVT()
        {
            InitializeComponent();
            Voucher_Lan0 = (CodeValueBindingObject)FindResource("Voucher_Lan0");
            // Value becomes true only when StartupBase.M_LAN is exactly "V"; string Equals
            // compares case-sensitively.
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = (CodeValueBindingObject)FindResource("Voucher_Ma_nt0");
            Sd2Dvt = (CodeValueBindingObject)FindResource("sd2dvt");

            if (!StartupBase.IsVie) Title = "Invoice";

            // For voucher code "PN3" the item code, name and unit columns are hidden, and
            // checkValid skips its per-line item check.
            if (Imex.Ma_ct == "PN3")
            {
                GrdCt.FieldLayouts[0].Fields["ma_vt"].Visibility = Visibility.Collapsed;
                GrdCt.FieldLayouts[0].Fields["ten_vt"].Visibility = Visibility.Collapsed;
                GrdCt.FieldLayouts[0].Fields["dvt"].Visibility = Visibility.Collapsed;
            }
        }

        #region Field
        private CodeValueBindingObject Voucher_Lan0;
        private CodeValueBindingObject Voucher_Ma_nt0;
        private CodeValueBindingObject Sd2Dvt;
        #endregion

        #region Constructor and Destructor
        #endregion

        #region Public

        /// <summary>
        /// Form_Loaded and the event handlers index into ds without a null check, so DataSource
        /// must be assigned before the window loads.
        /// </summary>
        private DataSet ds = null;
        public DataSet DataSource
        {
            get { return ds; }
            set
            {
                ds = value;
            }
        }
        #endregion

        #region Private Function
        #endregion

        #region Event Handle
        private void Form_Loaded(object sender, RoutedEventArgs e)
            {
            // With no header row, both grids stay unbound, the currency and unit flags keep their
            // defaults, and focus is not moved.
            if (ds.Tables[0].Rows.Count == 0) return;

            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(),
                new[] { ds.Tables[1], ds.Tables[2] });

            grdMain.DataContext = ds.Tables[0].DefaultView;
            GrdCt.DataSource = ds.Tables[1].DefaultView;
            // The sort is set after binding, so the grid shows lines ordered by ngay_ct0, then
            // so_seri0, so_ct0 and stt_rec0.
            ds.Tables[1].DefaultView.Sort = "ngay_ct0,so_seri0,so_ct0,stt_rec0";

            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            // Value is true only when the header's currency equals StartupBase.M_MA_NT0.
            Voucher_Ma_nt0.Value = ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);

            Sd2Dvt.Text = Option.M_2DVT_CK;
            Sd2Dvt.Value = Option.M_2DVT_CK == "1";
                
            // The focus call is queued at Background priority, so it runs after the loading and
            // layout work already queued on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMa_kh.SetFocus();
            }), System.Windows.Threading.DispatcherPriority.Background, null);
        }
        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid()) return;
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
                
            // chứng từ nhập kho tay ko bắt buộc phải nhập vào tư dòng!
            if (Imex.Ma_ct == "PN3") return true;

            // The loop stops at the first line whose ma_vt is null or empty; it makes that cell
            // active and focuses the grid so the user lands on it.
            foreach (var o in GrdCt.Records)
            {
                var record = (DataRecord)o;
                var cell = record.Cells["ma_vt"];
                if (cell.Value == null || string.IsNullOrEmpty(cell.Value.ToString()))
                {
                    Ult.Msg.Show(1, "Chưa vào mã vật tư!");
                    GrdCt.ActiveCell = cell;
                    GrdCt.Focus();
                    return false;
                }
            }
            return true;
        }

        private void GrdCt_EditModeEnded(object sender, Infragistics.Windows.DataPresenter.Events.EditModeEndedEventArgs e)
        {
            var cells = e.Cell.Record.Cells;
            // If no cell is active when editing ends, the line is left unchanged.
            if (GrdCt.ActiveCell == null) return;
            string sColName = e.Cell.Field.Name;
            switch (sColName)
            {
                case "ma_vt":
                    {
                        if (e.Editor.Value == null) return; //cho phép người dùng ko nhập mã cũng không sao.
                        AutoCompleteTextBox textBox = ControlFunction.GetAutoCompleteControl(e.Editor as ControlHostEditor);

                        // SearchInit runs before RowResult is read. When nothing matches,
                        // RowResult is null and the line keeps its earlier values.
                        textBox.SearchInit();
                        var rowResult = textBox.RowResult;
                        if (textBox.RowResult == null) return;

                        var drv = e.Cell.Record.DataItem as DataRowView;
                        var table = drv.Row.Table;
                        var l_loai_vt = textBox.RowResult["loai_vt"].ToString().Trim();

                        if (table.Columns.Contains("sua_ten_vt")) drv["sua_ten_vt"] = textBox.RowResult["sua_ten_vt"].ToString().Trim();
                        drv["loai_vt"] = l_loai_vt;
                        drv["ten_vt"] = textBox.RowResult["ten_vt"];
                        drv["ten_vt2"] = textBox.RowResult["ten_vt2"];
                        drv["dvt"] = textBox.RowResult["dvt"];
                        drv["tk_vt"] = textBox.RowResult["tk_vt"];
                        drv["vt_ton_kho"] = textBox.RowResult["vt_ton_kho"];
                        drv["gia_ton"] = textBox.RowResult["gia_ton"];
                        // rowResult was captured right after SearchInit, so ma_kho_i is read from
                        // the same matched row as the other fields.
                        drv["ma_kho_i"] = rowResult["ma_kho_def"];
                        drv["sua_tk_vt"] = textBox.RowResult["sua_tk_vt"];

                        // dmvt_dvt and dmvt_dvt_hai are optional in the line table, so each write
                        // is made only when its column exists.
                        if (table.Columns.Contains("dmvt_dvt")) drv["dmvt_dvt"] = textBox.RowResult["dvt"];
                        if (table.Columns.Contains("dmvt_dvt_hai")) drv["dmvt_dvt_hai"] = textBox.RowResult["dvt_hai"];
                        break;
                    }
            }
        }
        #endregion

        private void txtMa_kh_PreviewLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // With no matched customer, ten_kh and ten_kh2 keep their old values; otherwise both
            // are copied, trimmed, into the first header row.
            if (txtMa_kh.RowResult == null) return;
            ds.Tables[0].DefaultView[0]["ten_kh"] = txtMa_kh.RowResult["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = txtMa_kh.RowResult["ten_kh2"].ToString().Trim();

        }
    }
}
