using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using Infragistics.Windows.DataPresenter;

namespace ManageFile
{
    /// <summary>
    /// Gets the stored files (the grid's selected records, or every row of a folder) into a local folder,
    /// under their folder path and file name, from the rows' binary column.
    /// </summary>
    public partial class FrmGetVersion : Window
    {
        private readonly List<DataRow> rows;

        public FrmGetVersion(SelectedRecordCollection records)
        {
            InitializeComponent();
            rows = records.OfType<DataRecord>().Select(r => ((DataRowView)r.DataItem).Row).ToList();
        }

        /// <summary>The folder's rows, picked with the same filter as the tree's selection.</summary>
        public FrmGetVersion(string folder)
        {
            InitializeComponent();
            rows = App.PrimaryDataTable.Select(Core.StringTable.ReadString(800) + folder + Core.StringTable.ReadString(817)).ToList();
        }

        private void BtnFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) TargetTextBox.Text = dialog.SelectedPath;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(TargetTextBox.Text)) return;
            ResultList.Items.Clear();
            DataColumn content = App.PrimaryDataTable.Columns.Cast<DataColumn>().FirstOrDefault(c => c.DataType == typeof(byte[]));
            foreach (DataRow row in rows)
            {
                string path = Path.Combine(TargetTextBox.Text, row[Core.StringTable.ReadString(979)].ToString().Trim(), row[Properties.Resources.FileName].ToString().Trim());
                try
                {
                    byte[] bytes = content == null ? null : row[content] as byte[];
                    if (bytes == null) throw new InvalidDataException("No stored content: " + path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, bytes);
                    ResultList.Items.Add(path);
                }
                catch (Exception ex)
                {
                    ResultList.Items.Add(ex.Message);
                }
            }
        }

        private void BtnThoat_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
