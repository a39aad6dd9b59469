/*
 * Unit selection dialog over GrdCt, whose DataView rows carry a boolean tag column that marks
 * selection. Space toggles the active row, and Ctrl+A or Ctrl+U sets every row. The header
 * checkbox allBox sets all rows when clicked, and it shows the overall state: true, false or null
 * for mixed. OK sets DialogResult to true. Form_Loaded shows ten_dvcs for language V and ten_dvcs2
 * otherwise.
 */
using Infragistics.Windows.DataPresenter;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalnoLio;

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for frmDvcs.xaml
    /// </summary>
    public partial class FrmDvcs : Form
    {
        private CheckBox allBox;

        public FrmDvcs()
        {
            this.InitializeComponent();
        }

        private void allBox_Loaded(object sender, RoutedEventArgs e)
        {
            // The header checkbox is captured when it loads; SelectAll checks it for null before
            // updating it.
            allBox = sender as CheckBox;
        }

        private void GrdCt_KeyUp(object sender, KeyEventArgs e)
        {
            XamDataGrid grid = sender as XamDataGrid;
            if(Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.A) this.SelectAll(grid, true);

                if (e.Key == Key.U) this.SelectAll(grid, false);
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Space)
                this.SelectEntry(grid);
        }

        void SelectEntry(XamDataGrid grid)
        {
            var r = grid.ActiveRecord as DataRecord;

            // Group and other non-data records are ignored.
            if (r == null || r.RecordType != RecordType.DataRecord) return;
            DataRowView row = r.DataItem as DataRowView;

            // The tag column must hold a non-null boolean for this cast.
            bool sel = !(bool)row["tag"];

            row["tag"] = sel;

            if (sel)
            {
                // After a select, any row still untagged makes the header mixed. Example: 3 rows
                // with 2 tagged gives one "tag = 0" row, so allBox becomes null.
                DataRow[] rows = row.DataView.Table.Select("tag = 0");

                if (rows.Any()) allBox.IsChecked = null;
                else allBox.IsChecked = true;
            }
            else
            {
                DataRow[] rows = row.DataView.Table.Select("tag = 1");
                if (rows.Any()) allBox.IsChecked = null;
                else allBox.IsChecked = false;
            }
        }

        void SelectAll(XamDataGrid grid, bool tag)
        {
            DataRecord rec;

            // Walks top-level records only; each must be a DataRecord backed by a DataRowView.
            for (int i = 0; i < grid.Records.Count; i++)
            {
                rec = grid.Records[i] as DataRecord;
                (rec.DataItem as DataRowView)["tag"] = tag;
            }
            if(allBox != null) allBox.IsChecked = tag;
        }

        private void chkSelect_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            DataView view = GrdCt.DataSource as DataView;
            // An indeterminate header state is treated as unchecked, so every row is cleared.
            bool check1 = chk.IsChecked ?? false;
            foreach (DataRowView row in view) row["tag"] = check1;
        }

        private void grdMain_OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            if (StartupBase.M_LAN != "V")
            {
                Field field = GrdCt.FieldLayouts[0].Fields["ten_dvcs"];
                // Width 0 together with Collapsed keeps the hidden name column from taking space.
                field.Width = new FieldLength(0);
                field.Visibility = Visibility.Collapsed;
                
                field = GrdCt.FieldLayouts[0].Fields["ten_dvcs2"];
                field.Visibility = Visibility.Visible;
                field.Width = new FieldLength(225);
            }
            else
            {
                Field field = GrdCt.FieldLayouts[0].Fields["ten_dvcs"];
                field.Visibility = Visibility.Visible;
                field.Width = new FieldLength(225);
                
                field = GrdCt.FieldLayouts[0].Fields["ten_dvcs2"];
                field.Width = new FieldLength(0);
                field.Visibility = Visibility.Collapsed;
            }

            GrdCt.SetActiveRecord();
        }
    }
}
