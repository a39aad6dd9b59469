/*
 * Lists stored file records in a grid and lets the user choose one before opening the main window.
 * Loading binds the table from DatabaseManager to the grid and activates the first row. Choosing
 * reads four cells of the active row, records them in the shared App.SelectedFolderPath text, and
 * passes the path and file name to FrmMain.
 */
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;

namespace ManageFile
{
    /// <summary>
    /// Interaction logic for FrmBrowse.xaml
    /// </summary>
    public partial class FrmBrowse : Window
    {
        DatabaseManager objData = new DatabaseManager();
        /// <summary>
        /// These four fields are filled only by BtnChon_Click from the active row's cells.
        /// </summary>
        private string sFilePath = string.Empty;
        private string sFileName = string.Empty;
        private string sClientCode = string.Empty;
        private string sSourceFolder = string.Empty;
        public FrmBrowse()
        {
            InitializeComponent();
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            var table = objData.LoadTable();
            if (table != null) FileGrid.DataSource = table.DefaultView;

            // Preselecting the first row lets the user choose without clicking a row first.
            if (FileGrid.Records.Count > 0) FileGrid.ActiveRecord = FileGrid.Records[0];
        }

        private void BtnChon_Click(object sender, RoutedEventArgs e)
        {
            if (FileGrid.ActiveRecord != null)
            {
                DataRecord dataRecord = FileGrid.ActiveRecord as DataRecord;
                this.sFilePath = dataRecord.Cells["FolderSever"].Value.ToString();
                this.sFileName = dataRecord.Cells["FileName"].Value.ToString();
                this.sClientCode = dataRecord.Cells["ClientCode"].Value.ToString();
                this.sSourceFolder = dataRecord.Cells["SourceFolder"].Value.ToString();

                // The text alternates a language label with its value, e.g. the sources-folder
                // label followed by sFilePath.
                App.SelectedFolderPath = string.Concat(new string[] { GlobalVariable.Language.Sources_folder, this.sFilePath, GlobalVariable.Language.File_name, this.sFileName, GlobalVariable.Language.Client_code, this.sClientCode, GlobalVariable.Language.Source_folder, this.sSourceFolder });
                FrmMain frmm = new FrmMain(sFilePath, sFileName);
                // ShowDialog blocks, so this window stays hidden until FrmMain closes and is then
                // closed.
                this.Hide();
                bool? show = frmm.ShowDialog();
                this.Close();
            }
            else
            {
                // Asks the user to select an import file when no row is active.
                MessageBoxResult checkTripInput = MessageBox.Show("Vui lòng chọn File Import!!");
            }
        }

        private void BtnThoat_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
