/*
 * Lists the entries a sync could not translate, from the (tablename, key, field) table passed in,
 * and exports that grid through the Infragistics Excel exporter. The type passed with it picks the
 * file name: 0 for the browse sync, 1 for the title sync.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace ToolEditCommand
{
    /// <summary>
    /// Interaction logic for FrmTransStrBrowseResult.xaml
    /// </summary>
    public partial class FrmTransStrBrowseResult : DalnoLio.Form
    {
        private DataTable g_dtField;
        int g_type = 0;

        public FrmTransStrBrowseResult()
        {
            InitializeComponent();
        }

        public FrmTransStrBrowseResult(int type,DataTable dtField)
        {
            InitializeComponent();

            g_dtField = dtField;
            g_type = type;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Needs g_dtField, which only the two-argument constructor sets; the parameterless one
            // leaves it null.
            this.grdFieldNotTrans.DataSource = g_dtField.DefaultView;
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            Infragistics.Windows.DataPresenter.ExcelExporter.DataPresenterExcelExporter exporter = new Infragistics.Windows.DataPresenter.ExcelExporter.DataPresenterExcelExporter();

            try
            {
                // A type other than 0 or 1 exports nothing and shows no message. Export errors are
                // shown in a message box instead of thrown.
                if (g_type == 0)
                {
                    exporter.Export(this.grdFieldNotTrans, @"D:\FieldNotTranslate.xls", Infragistics.Documents.Excel.WorkbookFormat.Excel97To2003);
                    MessageBox.Show("Export excel finish (D:\\FieldNotTranslate.xls)", "Export excel", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                if(g_type==1)
                {
                    exporter.Export(this.grdFieldNotTrans, @"D:\TitleNotTranslate.xls", Infragistics.Documents.Excel.WorkbookFormat.Excel97To2003);
                    MessageBox.Show("Export excel finish (D:\\TitleNotTranslate.xls)", "Export excel", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Export excel", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
