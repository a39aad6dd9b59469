/*
 * Exports rows of a table as INSERT statements into a .sql file. btTableToScript_Click builds an
 * EXEC of sp_generate_inserts from the text boxes and runs it on the chosen database through
 * C_Data.GetDataQuery. It then writes the first column of each returned row as one line of the
 * file picked with btSaveScriop_Click.
 */
using System;
using System.Windows;
using System.IO;
using System.Data;
using System.Windows.Forms;

namespace Database
{
    /// <summary>
    /// Interaction logic for TableToScript.xaml
    /// </summary>
    public partial class TableToScript : Window
    {

        public TableToScript()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cbbListData.Items.Clear();
            foreach (C_Data _data in FrmMain.List_database)
            {
                cbbListData.Items.Add(_data.Ten);
            }
        }

        private void btTableToScript_Click(object sender, RoutedEventArgs e)
        {
            DataTable tbData = new DataTable();
            // The table name and the output file are both required before any query is sent.
            if (txtTable.Text.Trim() == "")
            {
                System.Windows.MessageBox.Show("Chưa vào tên table cần lấy dữ liệu!");
                txtTable.Focus();
                return;
            }
            else if (txtFile.Text.Trim() == "")
            {
                System.Windows.MessageBox.Show("Chưa chọn vị trí lưu file!");
                txtFile.Focus();
                return;
            }

            try
            {
                string sql = "";
                // Single quotes are doubled so the name stays inside its string literal.
                sql = " EXEC sp_generate_inserts @ommit_images = 1, @table_name = '" + txtTable.Text.Trim().Replace("'", "''") + "' ";

                if (!string.IsNullOrEmpty(txtTableInsert.Text.Trim()))
                    sql += ", @target_table = '" + txtTableInsert.Text.Trim().Replace("'", "''") + "' ";
                //Lấy cột
                if (!string.IsNullOrEmpty(txtLayCot.Text.Trim()))
                    sql += ", @cols_to_include = \"'" + txtLayCot.Text.Replace(" ", "").Replace(",", "','") + "'\"";
                //Loại cột
                if (string.IsNullOrEmpty(txtLayCot.Text.Trim()) && !string.IsNullOrEmpty(txtLoaiCot.Text.Trim()))
                    sql += ", @cols_to_exclude = \"'" + txtLoaiCot.Text.Replace(" ", "").Replace(",", "','") + "'\"";
                //lọc dữ liệu
                if (!string.IsNullOrEmpty(txtLocDuLieu.Text.Trim()))
                    sql += ", @from = \"from " + txtTable.Text.Trim() + " where " + txtLocDuLieu.Text.Trim() + "\"";
                //lấy số lượng dòng cần lấy
                int top;
                // @top is added only when the box holds an integer; any other text means no limit
                // is passed.
                if (int.TryParse(txtTop.Text.Trim(), out top))
                    sql += ", @top = " + top.ToString();

                DataSet ds = C_Data.GetDataQuery(sql, cbbListData.Text);

                tbData = ds.Tables[0];
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return;
            }

            try
            {
                // StreamWriter replaces any existing file at that path.
                using (var writer = new StreamWriter(txtFile.Text.Trim()))
                {
                    foreach (DataRow _dr in tbData.Rows)
                    {
                        // Only column 0 of each result row is written.
                        writer.WriteLine(_dr[0].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return;
            }

            System.Windows.MessageBox.Show("Thành công!", "Thong báo");
        }

        private void btSaveScriop_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Filter = "File restore (.sql)|*.sql";
            // The table name is offered as the default file name.
            saveDialog.FileName = txtTable.Text.Trim();
            if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string fileName = saveDialog.FileName;
                txtFile.Text = fileName;
            }
            else
            {
                txtFile.Text = "";
            }
        }

        private void txtTable_LostFocus(object sender, RoutedEventArgs e)
        {
            // The target table defaults to the source table when it is left empty.
            if (string.IsNullOrEmpty(txtTableInsert.Text))
                txtTableInsert.Text = txtTable.Text;
        }
    }
}
