/*
 * Login window that builds a SQL Server connection string from the server, database, user and
 * password boxes, then opens a connection to test it. On success it opens MainView with that
 * string and closes itself. The second constructor fills every box except the password and puts
 * focus on the server box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalnoLio;
using System.Data.SqlClient;

namespace ToolEditCommand {
    /// <summary>
    /// Interaction logic for FrmLogin.xaml
    /// </summary>
    public partial class FrmLogin : Form {

        public FrmLogin() {
            InitializeComponent();
        }

        public FrmLogin(string DataSource, string InitialCatalog, string UserID, string Password) {
            InitializeComponent();
            txtServer.Text = DataSource;
            txtDb.Text = InitialCatalog;
            txtUser.Text = UserID;
            txtServer.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            // A password made only of spaces is refused, but when a password is given it is used
            // untrimmed.
            if (!string.IsNullOrEmpty(txtPass.Password.ToString().Trim())) {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = txtServer.Text;
                builder.InitialCatalog = txtDb.Text;
                builder.UserID = txtUser.Text;
                builder.Password = txtPass.Password;
                // Connection attempts give up after 15 seconds.
                builder.ConnectTimeout = 15;
                string M_Connection_String = builder.ConnectionString;

                try {
                    SqlConnection conn = new SqlConnection(M_Connection_String);
                    conn.Open();
                    // MainView receives the full connection string, password included, and its
                    // title shows the database name.
                    var mainWindow = new MainView(M_Connection_String);
                    mainWindow.Title = "FA12: Database " + txtDb.Text;
                    mainWindow.Show();
                    this.Close();
                }
                catch (Exception ex) {
                    // When the connection fails, the connection string, without the
                    // password, is shown before the error message.
                    builder.Remove("Password");
                    MessageBox.Show(builder.ConnectionString);
                    MessageBox.Show(ex.Message);
                }
            }
            else {
                // The password box takes focus so the user can type the password straight away.
                MessageBox.Show("Vui lòng nhập mật khẩu!", "Login", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtPass.Focus();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            this.Close();
        }

    }
}
