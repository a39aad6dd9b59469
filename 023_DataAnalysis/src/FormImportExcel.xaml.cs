/*
 * Preview window for a DataTable passed in by the caller. It shows the rows and lists the database
 * tables in a combo box. On Import it passes the table to Startup.UploadDataToTable along with the
 * typed or chosen table name, wrapped in square brackets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace DataAnalysis
{
    /// <summary>
    /// Interaction logic for FormImportExcel.xaml
    /// </summary>
    public partial class FormImportExcel : Window
    {
        /// <summary>
        /// The parameterless constructor leaves this as an empty table with no columns.
        /// </summary>
        DataTable dt = new DataTable();

        public FormImportExcel()
        {
            InitializeComponent();
        }

        public FormImportExcel(DataTable dtData)
        {
            InitializeComponent();
            dt = dtData;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            grdExcel.DataSource = dt.DefaultView;
            cboListTable.ItemsSource = Startup.GetListTable().DefaultView;
            cboListTable.DisplayMemberPath = "table_name";
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            Startup.UploadDataToTable("[" + cboListTable.Text.Trim() + "]", dt);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
