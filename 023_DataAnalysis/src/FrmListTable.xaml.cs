/*
 * Lists database tables from Startup.GetListTable in a grid. OK passes the active record to
 * Startup.ImportFromXML and closes the window.
 */
using System.Data;
using System.Windows;

namespace DataAnalysis
{
    /// <summary>
    ///     Interaction logic for FrmListTable.xaml
    /// </summary>
    public partial class FrmListTable
    {
        private readonly DataTable _dsTables;

        public FrmListTable()
        {
            InitializeComponent();
            _dsTables = Startup.GetListTable();
            if (_dsTables != null) XGTABLES.DataSource = _dsTables.DefaultView;
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the active record is a data row. Other record types are
            // ignored and the window stays open.
            if (XGTABLES.ActiveRecord != null && XGTABLES.ActiveRecord.RecordType == Infragistics.Windows.DataPresenter.RecordType.DataRecord)
            {
                Startup.ImportFromXML(XGTABLES.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord);
                Close();
            }
        }
    }
}
