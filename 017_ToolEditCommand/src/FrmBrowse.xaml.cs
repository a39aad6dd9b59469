/*
 * Window that lists the database entries from fastdb.xml and opens a login dialog for the chosen
 * one. On load, DatabaseManager.LoadFast fills the grid, and a null result leaves the grid empty.
 * The Chọn button reads the connection fields from the active record and shows FrmLogin modally.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using System.Data.SqlClient;
using DalnoLio.ControlLib;
using DalnoLio;

namespace ToolEditCommand
{
    /// <summary>
    /// Interaction logic for FrmBrowse.xaml
    /// </summary>
    public partial class FrmBrowse : Form
    {
        #region Declaration
        DatabaseManager dbm = new DatabaseManager();
        string DataSource = string.Empty;
        string InitialCatalog = string.Empty;
        string UserID = string.Empty;
        string Password = string.Empty;
        #endregion
        public FrmBrowse()
        {
            InitializeComponent();
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            DataTable dt = dbm.LoadFast();
            if (dt != null)
                GrdDataSource.DataSource = dt.DefaultView;
        }

        private void GrdDataSource_KeyUp(object sender, KeyEventArgs e)
        {
        }
        #region Button
        //Button Chọn
        private void BtnChon_Click(object sender, RoutedEventArgs e)
        {
            // The cell names read below are the child element names of the template row in
            // fastdb.xml, as turned into columns by DataTableFromXML.
            if (GrdDataSource.ActiveRecord != null)
            {
                DataRecord selectedRecord = GrdDataSource.ActiveRecord as DataRecord;
                DataSource = selectedRecord.Cells["DataSource"].Value.ToString();
                InitialCatalog = selectedRecord.Cells["InitialCatalog"].Value.ToString();
                UserID = selectedRecord.Cells["UserID"].Value.ToString();
                // Password is passed as held in its field, which this class never assigns, so it
                // is still the empty string.
                FrmLogin frmLogin = new FrmLogin(DataSource, InitialCatalog, UserID, Password);
                frmLogin.ShowDialog();
            }
            else
            {
                // Shown when no record is active, asking the user to pick a database first.
                MessageBox.Show("Vui lòng chọn database cần update");
            }
        }

        //Button Thoát
        private void BtnThoat_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
