/*
 * Shows a grid of rows in a dialog, lets the user pick some of them, and hands back a copy of the
 * picked rows in tblSel with DialogResult set to true. Normally a row is picked through its
 * boolean "chon" column, toggled by Space and set or cleared for every row by Ctrl+A and Ctrl+U.
 * When Imex.Ma_ct is "PNF" or "HD5", the column is hidden, the keys do nothing, and OK takes only
 * the active row. The caller should read tblSel only after the dialog returns true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;
using Infragistics.Windows.DataPresenter;
using System.Data;

namespace TordaZo
{
    /// <summary>
    /// Interaction logic for FrmTCT_Ds.xaml
    /// </summary>
    public partial class FrmTCT_Ds : Form
    {
        /// <summary>
        /// Taken from the window's resources and set with StartupBase.M_MA_NT0 as its text and true
        /// as its value.
        /// </summary>
        CodeValueBindingObject Voucher_Ma_nt0;
        /// <summary>
        /// Stays null until OK finds at least one picked row, then holds a detached copy of those
        /// rows.
        /// </summary>
        internal DataTable tblSel = null;
        public FrmTCT_Ds()
        {
            InitializeComponent();

            Voucher_Ma_nt0 = (CodeValueBindingObject)FindResource("Voucher_Ma_nt0");
            Voucher_Ma_nt0.Text = StartupBase.M_MA_NT0;
            Voucher_Ma_nt0.Value = true;

            WindowState = System.Windows.WindowState.Maximized;
            // In PNF/HD5 mode the pick is the active record, so the checkbox column is hidden;
            // SelectAll, SelectOne and the OK handler test the same two codes.
            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5") this.GrdCt.FieldLayouts[0].Fields["chon"].Visibility = Visibility.Collapsed;
        }

        private void FrmTCT_Ds_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at Background priority so the grid has built its records before the first one
            // is made active and the grid takes focus.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (GrdCt.Records.Count > 0)
                        GrdCt.ActiveRecord = GrdCt.Records[0];
                    this.GrdCt.Focus();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // Commits any cell still being edited, so a checkbox the user has just clicked is in
            // the DataView before "chon" is read.
            GrdCt.ExecuteCommand(DataPresenterCommands.EndEditModeAndAcceptChanges);
            DataView tbl = GrdCt.DataSource as DataView;
            DataRow[] selectRows = null;

            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5")
            {
                if (GrdCt.ActiveRecord != null)
                {
                    DataRecord record = GrdCt.ActiveRecord as DataRecord;
                    // A filter row or a record without a DataRowView gives no selection, so
                    // pressing OK there shows the message.
                    DataRowView rowView = (record == null || record is FilterRecord) ? null : record.DataItem as DataRowView;
                    if (rowView != null) selectRows = new DataRow[] { rowView.Row };
                }
            }
            else selectRows = (tbl.Cast<DataRowView>().Where(x => (bool)x["chon"])).Select(a => a.Row).ToArray();

            // With nothing picked, a message is shown and DialogResult stays unset, so the dialog
            // stays open.
            if (selectRows == null || selectRows.Length == 0)
            {
                ExMessageBox.Show(123, "Chưa chọn hóa đơn!");                
            }
            else
            {
                // CopyToDataTable needs a non-empty array, which the check above ensures; the
                // result has the source schema and copies of the rows.
                tblSel = selectRows.CopyToDataTable();
                DialogResult = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Space toggles only when no modifier is held, so Shift+Space and similar keys pass
            // through unchanged.
            if (Keyboard.Modifiers == ModifierKeys.None)
                switch (e.Key)
                {
                    //space: check row
                    case Key.Space:
                        SelectOne();
                        break;
                }

            if (Keyboard.Modifiers == ModifierKeys.Control)
                switch (e.Key)
                {
                    //ctrl+a: check all
                    case Key.A:
                        SelectAll(true);
                        break;
                    //ctrl+u: uncheck all
                    case Key.U:
                        SelectAll(false);
                        break;
                }
        }

        /// <summary>
        /// Sets "chon" to tag on every row the DataView currently exposes: true checks all, false
        /// clears all.
        /// </summary>
        private void SelectAll(bool tag)
        {
            if (GrdCt.Records.Count == 0) return;
            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5") return;
            
            DataView tbl = GrdCt.DataSource as DataView;

            foreach (DataRowView row in tbl) row["chon"] = tag;
        }

        private void SelectOne()
        {
            if (GrdCt.ActiveRecord == null) return;
            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5") return;
            
            DataRecord record = GrdCt.ActiveRecord as DataRecord;
            // Skips filter rows and records without data, because they have no "chon" cell to
            // flip.
            if (record == null || record.DataItem == null || record is FilterRecord) return;

            DataRowView rowView = record.DataItem as DataRowView;
            bool check = (bool)rowView["chon"];
            rowView["chon"] = !check;
        }
    }
}
