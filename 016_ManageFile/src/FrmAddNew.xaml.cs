using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ManageFile
{
    /// <summary>
    /// Adds files to a folder of the store: each file goes up through the part's upload command (the one
    /// FrmPath uses) in one transaction, and its row joins App.PrimaryDataTable and Records.
    /// </summary>
    public partial class FrmAddNew : Window
    {
        // Window's own Resources property hides Properties.Resources inside this class; this name brings the part's strings back.
        private class Resources : Properties.Resources { }

        /// <summary>True once the files were stored.</summary>
        public bool ImportDone { get; private set; }
        /// <summary>The rows added, with the columns of App.PrimaryDataTable.</summary>
        public DataTable Records { get; private set; } = App.PrimaryDataTable.Clone();
        /// <summary>The last row added to App.PrimaryDataTable, or null.</summary>
        public DataRow DataRowView { get; private set; }

        public FrmAddNew() : this("") { }

        public FrmAddNew(string folder) : this(folder, new string[0]) { }

        public FrmAddNew(string folder, string[] files)
        {
            InitializeComponent();
            FolderTextBox.Text = folder;
            foreach (string file in files) FileList.Items.Add(file);
        }

        private void BtnFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog() == true)
                foreach (string file in dialog.FileNames) FileList.Items.Add(file);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            string folder = FolderTextBox.Text.Trim();
            if (folder == "" || FileList.Items.Count == 0) return;
            DataTable added = App.PrimaryDataTable.Clone();
            try
            {
                using (SqlConnection conn = new SqlConnection(App.SelectedFolderPath))
                {
                    conn.Open();
                    SqlTransaction trans = conn.BeginTransaction();
                    SqlCommand cmd = new SqlCommand(Resources.ExecSpUpdMarine, conn, trans);
                    foreach (string file in FileList.Items)
                    {
                        string hash = App.ComputeFileHash(file);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(Resources.KeyNo, SqlDbType.NVarChar).Value = folder;
                        cmd.Parameters.Add(Resources.VoyNo, SqlDbType.NVarChar).Value = Path.GetFileName(file);
                        cmd.Parameters.Add(Resources.FolderPath, SqlDbType.NVarChar).Value = hash;
                        cmd.Parameters.Add(Resources.DocFile, SqlDbType.Image).Value = App.ReadFileBytes(file);
                        cmd.Parameters.Add(Resources.DocDateFile, SqlDbType.SmallDateTime).Value = DateTime.Now;
                        cmd.Parameters.Add(Resources.Username, SqlDbType.NVarChar).Value = Environment.UserName;
                        cmd.ExecuteNonQuery();

                        DataRow row = added.NewRow();
                        row[Core.StringTable.ReadString(979)] = folder;
                        row[Resources.FileName] = Path.GetFileName(file);
                        row[Resources.Width] = hash;
                        row["UserName"] = Environment.UserName;
                        added.Rows.Add(row);
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // The rows join the table only after the commit.
            foreach (DataRow row in added.Rows)
            {
                Records.ImportRow(row);
                DataRowView = App.PrimaryDataTable.Rows.Add(row.ItemArray);
            }
            ImportDone = true;
            Close();
        }

        private void BtnThoat_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
