using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Input;
using DalnoLio;
using Infragistics.Windows.DataPresenter;

namespace GLMauBCLib4
{
    /// <summary>
    /// The list of report templates that Manager.Show opens: Manager.dtListTemplate in a grid whose
    /// cells the user edits. F2 or a double click shows the template's lines (Manager.ShowDetail);
    /// F3 saves the active template, F4 adds one, F6 adds a copy of the active one with its lines, F8
    /// deletes it (Manager.InsertMauBc, ModifyMauBc, DeleteMauBc).
    /// </summary>
    public partial class FrmListTemplate : Form
    {
        /// <summary>Template whose lines each new row copies, until the row is saved.</summary>
        readonly Dictionary<DataRow, string> copyFrom = new Dictionary<DataRow, string>();

        public FrmListTemplate()
        {
            InitializeComponent();
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            if (!StartupBase.IsVie)
                lblDescription.Text = "F2: View lines, F3: Save, F4: New, F6: Copy, F8: Delete";
            XGTemplateReport.DataSource = Manager.dtListTemplate.DefaultView;
            XGTemplateReport.Focus();
        }

        DataRowView ActiveRow
        {
            get
            {
                DataRecord record = XGTemplateReport.ActiveRecord as DataRecord;
                return record == null ? null : record.DataItem as DataRowView;
            }
        }

        private void XGTemplateReport_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            DataRowView drv = ActiveRow;
            switch (e.Key)
            {
                case Key.F2:
                    if (drv != null) Manager.ShowDetail(drv, this);
                    break;
                case Key.F3:
                    if (drv != null) Save(drv);
                    break;
                case Key.F4:
                    AddRow(null);
                    break;
                case Key.F6:
                    if (drv != null) AddRow(drv);
                    break;
                case Key.F8:
                    if (drv != null) Delete(drv);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        private void XGTemplateReport_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ActiveRow != null) Manager.ShowDetail(ActiveRow, this);
        }

        /// <summary>A new row of the listed group, or a copy of source that will take over its lines.</summary>
        void AddRow(DataRowView source)
        {
            DataTable tbl = Manager.dtListTemplate;
            DataRow row = tbl.NewRow();
            if (source != null) row.ItemArray = source.Row.ItemArray;
            else if (tbl.Columns.Contains("ma_maubc")) row["ma_maubc"] = Manager.SqlTableObjectMa_File;
            tbl.Rows.Add(row);
            copyFrom[row] = source == null ? "" : source["file_maubc"].ToString().Trim();
            XGTemplateReport.ActiveRecord = XGTemplateReport.Records[XGTemplateReport.Records.Count - 1];
        }

        /// <summary>A row added here is inserted, any other is modified.</summary>
        void Save(DataRowView drv)
        {
            XGTemplateReport.ExecuteCommand(DataPresenterCommands.EndEditModeAndAcceptChanges);
            drv.EndEdit();
            if (drv.Row.RowState == DataRowState.Added)
            {
                Manager.InsertMauBc(drv, copyFrom[drv.Row]);
                copyFrom.Remove(drv.Row);
            }
            else
                Manager.ModifyMauBc(drv);
            drv.Row.AcceptChanges();
        }

        void Delete(DataRowView drv)
        {
            if (ExMessageBox.Show(-1360, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            if (drv.Row.RowState != DataRowState.Added) Manager.DeleteMauBc(drv);
            copyFrom.Remove(drv.Row);
            drv.Row.Delete();
            Manager.dtListTemplate.AcceptChanges();
        }
    }
}
