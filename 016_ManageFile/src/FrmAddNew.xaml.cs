using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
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
            DataColumn content = added.Columns.Cast<DataColumn>().FirstOrDefault(c => c.DataType == typeof(byte[]));
            try
            {
                using (SqlConnection conn = new SqlConnection(App.SelectedFolderPath))
                {
                    conn.Open();
                    SqlTransaction trans = conn.BeginTransaction();
                    SqlCommand cmd = new SqlCommand(Properties.Resources.ExecSpUpdMarine, conn, trans);
                    foreach (string file in FileList.Items)
                    {
                        string hash = App.ComputeFileHash(file);
                        byte[] bytes = App.ReadFileBytes(file);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(Properties.Resources.KeyNo, SqlDbType.NVarChar).Value = folder;
                        cmd.Parameters.Add(Properties.Resources.VoyNo, SqlDbType.NVarChar).Value = Path.GetFileName(file);
                        cmd.Parameters.Add(Properties.Resources.FolderPath, SqlDbType.NVarChar).Value = hash;
                        cmd.Parameters.Add(Properties.Resources.DocFile, SqlDbType.Image).Value = bytes;
                        cmd.Parameters.Add(Properties.Resources.DocDateFile, SqlDbType.SmallDateTime).Value = DateTime.Now;
                        cmd.Parameters.Add(Properties.Resources.Username, SqlDbType.NVarChar).Value = Environment.UserName;
                        cmd.ExecuteNonQuery();

                        DataRow row = added.NewRow();
                        row[Core.StringTable.ReadString(979)] = folder;
                        row[Properties.Resources.FileName] = Path.GetFileName(file);
                        row[Properties.Resources.Width] = hash;
                        row["UserName"] = Environment.UserName;
                        if (content != null) row[content] = bytes;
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
