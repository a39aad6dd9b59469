/*
 * Shows a maximized grid of rows from a DataView and lets the user pick some; OK copies them into
 * tblSel and closes with DialogResult true. Imex.Ma_ct chooses the mode. For "PNF" or "HD5", the
 * "chon" column is hidden and only the active record counts. Otherwise, rows are picked through
 * their boolean "chon" field, toggled by Space, Ctrl+A and Ctrl+U. GetSelectedRecords commits any
 * pending grid edit before it reads the selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using DalnoLio;
using Infragistics.Windows.DataPresenter;

namespace SeldaVia
{
    /// <summary>
    /// Interaction logic for FrmTCT_Ds.xaml
    /// </summary>
    public partial class FrmTCT_Ds : Form
    {
        /// <summary>
        /// Null until OK succeeds; it then holds a new table with the picked rows and their schema,
        /// for the caller to read.
        /// </summary>
        internal DataTable tblSel = null;

        CodeValueBindingObject Voucher_Ma_nt0;

        public FrmTCT_Ds()
        {
            InitializeComponent();

            // Fetches the XAML resource and sets its text to StartupBase.M_MA_NT0 and its Value to
            // true before the grid uses it.
            Voucher_Ma_nt0 = (CodeValueBindingObject)FindResource("Voucher_Ma_nt0");
            Voucher_Ma_nt0.Text = StartupBase.M_MA_NT0;
            Voucher_Ma_nt0.Value = true;

            WindowState = System.Windows.WindowState.Maximized;

            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5")
            {
                // Only the column is hidden; SelectOne and SelectAll also return early in this
                // mode, so "chon" is never toggled.
                GrdCt.FieldLayouts[0].Fields["chon"].Visibility = Visibility.Collapsed;
            }
        }

        private void FrmTCT_Ds_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferred to Background priority so the records exist and focus is not taken back
                // once loading ends.
                if (GrdCt.Records.Count > 0) GrdCt.ActiveRecord = GrdCt.Records[0];
                GrdCt.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            var rows = GetSelectedRecords();
            if (rows.Length == 0)
            {
                Ult.Msg.Show(123, "Chưa chọn hóa đơn!");
            }
            else
            {
                // CopyToDataTable throws on an empty source, which the length check above rules
                // out.
                tblSel = rows.CopyToDataTable();
                this.DialogResult = true;
            }
        }

        private DataRow[] GetSelectedRecords()
        {
            // Commits a cell still being edited, so a checkbox just ticked counts toward the
            // selection.
            GrdCt.ExecuteCommand(DataPresenterCommands.EndEditModeAndAcceptChanges);

            var view = GrdCt.DataSource as DataView;

            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5")
            {
                if (GrdCt.ActiveRecord == null) return new DataRow[0];
                var rec = GrdCt.ActiveRecord as DataRecord;
                // The filter row is a DataRecord too, so it is excluded by type and yields no
                // selection.
                var row = (rec == null || rec is FilterRecord) ? null : rec.DataItem as DataRowView;
                if (row == null) return new DataRow[0];
                return new[] { row.Row };
            }
            else
            {
                // Reads every row of the view, and each "chon" value must hold a bool for the cast
                // to work.
                return (from dv in view.Cast<DataRowView>().Where(x => (bool)x["chon"])
                        select dv.Row).ToArray();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Space toggles only with no modifier held, so Shift+Space and the like are ignored.
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)
                {
                    case Key.Space:
                        SelectOne();
                        break;
                }
            }
            
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.A:
                        SelectAll(true);
                        break;
                    case Key.U:
                        SelectAll(false);
                        break;
                }
            }
        }

        private void SelectAll(bool tag)
        {
            if (GrdCt.Records.Count == 0) return;
            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5") return;

            // Only records that pass the grid's current filter are changed; filtered-out rows keep
            // their "chon" value.
            var recs = GrdCt.RecordManager.GetFilteredInDataRecords();
            foreach (var rec in recs)
            {
                var row = rec.DataItem as DataRowView;
                row["chon"] = tag;
            }
        }

        private void SelectOne()
        {
            if (GrdCt.ActiveRecord == null) return;
            if (Imex.Ma_ct == "PNF" || Imex.Ma_ct == "HD5") return;

            var rec = GrdCt.ActiveRecord as DataRecord;
            if (rec != null && rec.DataItem != null && !(rec is FilterRecord))
            {
                var row = rec.DataItem as DataRowView;

                // Flips the active row's flag, so pressing Space twice on a row leaves it as it
                // started.
                var chon = (bool)row["chon"];
                row["chon"] = !chon;
            }
        }
    }
}
