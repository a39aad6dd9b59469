/*
 * Lists the startup files registered for the Lang\Message path. When the window loads, it opens a
 * connection with the string given to the constructor. It fills table with file_name from the
 * dmfile rows where start_up is 1 and path matches the parameter, then binds the grid to the
 * table's default view. Any error is only shown in a message box.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using DalnoLio;

namespace ToolEditCommand {
    /// <summary>
    /// Interaction logic for FrmListSystem.xaml
    /// </summary>
    public partial class FrmListSystem : Form {
        public FrmListSystem(string M_connection) {
            InitializeComponent();
            M_Connection_String = M_connection;
        }
        string M_Connection_String = string.Empty;
        DataTable table = new DataTable();


        private void Form_Loaded(object sender, RoutedEventArgs e) {

            try {
                using (SqlConnection conn = new SqlConnection(M_Connection_String)) {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;

                    cmd.CommandText = "SELECT file_name FROM [dmfile] WHERE [start_up] = 1 AND path LIKE @path;";
                    // The C# literal gives .\Lang\Message, which holds no LIKE wildcard
                    // characters, so the LIKE acts as a comparison with that exact path.
                    cmd.Parameters.Add("@path", SqlDbType.NVarChar).Value = ".\\Lang\\Message";

                    
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);
                    conn.Close();
                }
                // The grid shows one row for each matching dmfile entry that Fill added to the
                // table field.
                GrdDataSource.DataSource = table.DefaultView;
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
        private void BtnThoat_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
