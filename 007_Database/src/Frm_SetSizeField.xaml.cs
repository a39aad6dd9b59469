/*
 * Changes the width of a named column in the chosen database. The set-size button first installs a
 * procedure from the embedded ProcSetSizeField.txt. It then runs Change_Size, which calls
 * ChangeFieldSize to get statements back as result rows, collects them in txtScript and executes
 * them. A second button shows every table that has that column, with its type and lengths, in a
 * FrmQuery window. The size box keeps only text that parses as an integer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace Database
{
    /// <summary>
    /// Interaction logic for FrmSetSizeField.xaml
    /// </summary>
    public partial class FrmSetSizeField : Window
    {
        private string strAlterColumn = "";

        public FrmSetSizeField()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cbbListData.Items.Clear();
            foreach (C_Data item in FrmMain.List_database)
            {
                cbbListData.Items.Add(item.Ten);
            }
        }

        #region Change_Size
        /// <summary>
        /// txtScript is cleared first, so it holds only this run's statements. When the procedure
        /// returns no rows, nothing runs and the box stays empty.
        /// </summary>
        private void Change_Size()
        {
            txtScript.Text = "";
            string query = "";
            query += "\n exec ChangeFieldSize '" + txtfieldName.Text.Trim().Replace("'", "''") + "', '" + txtSize.Text + "'";
            
            DataSet ds = C_Data.GetDataQuery(query, cbbListData.Text);
            if (ds == null)
                return;
            if (ds.Tables[0].Rows.Count == 0)
                return;
            if (ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Rows are joined with "\n", not "\r\nGO\r\n", so ThucThi runs the collected
                    // statements as one batch unless a row itself holds that separator.
                    txtScript.Text += dr[0].ToString() + "\n";
                }
            }
            var query1 = txtScript.Text;
            C_Data.ThucThi(query1, false, cbbListData.Text);
        }
        #endregion
        private void btSetSize_Click(object sender, RoutedEventArgs e)
        {
            txtScript.Visibility = Visibility.Hidden;
            // Checks run in order and stop at the first one that fails. int.Parse is reached only
            // after empty text and "0" have been rejected.
            if (cbbListData.Text.Trim() == "")
            {
                MessageBox.Show("Không có bộ số liệu");
            }
            else if (txtfieldName.Text.Trim() == "")
            {
                MessageBox.Show("Chưa nhập trường cần thay đổi");
                txtfieldName.Focus();
            }
            else if (txtSize.Text.Trim() == "" || txtSize.Text == "0")
            {
                MessageBox.Show("Chưa nhập độ rộng trường cần thay đổi");
                txtSize.Focus();
            }
            else if (int.Parse(txtSize.Text) > 2000)
            {
                MessageBox.Show("Độ rộng trường cần thay đổi qua lớn (dưới 2000)");
                txtSize.Focus();
            }
            else
            {
                // Change_Size runs twice. Because it clears txtScript on entry, only the second
                // run's output decides whether the script is shown or "Thành công" is reported.
                CreateStore();
                Change_Size();
                Change_Size();
                if (txtScript.Text.Trim() != "")
                    txtScript.Visibility = Visibility.Visible;
                else
                    MessageBox.Show("Thành công");
            }
        }

        private void CreateStore()
        {
            string query = GetStringFile();
            C_Data.ThucThi(query, false, cbbListData.Text);
        }

        private string GetStringFile()
        {
            var assem = this.GetType().Assembly;
            var stream = assem.GetManifestResourceStream("Database.Resources.ProcSetSizeField.txt");
            var Str = new System.IO.StreamReader(stream);
            return Str.ReadToEnd();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (cbbListData.Text.Trim() == "")
            {
                MessageBox.Show("Không có bộ số liệu");
            }
            else
            {
                // Matches the exact column name across all tables of the chosen database, shortest
                // declared length first. Tb is set before Show so that Loaded sees it.
                string query = "select table_name, column_name, column_default, is_nullable, data_type, character_maximum_length, character_octet_length " +
                               " from information_schema.columns where column_name = '" + txtfieldName.Text.Trim().Replace("'", "''") + "' order by character_maximum_length";
                DataSet ds = C_Data.GetDataQuery(query, cbbListData.Text);
                if (ds == null)
                    return;
                FrmQuery f = new FrmQuery();
                f.Tb = ds.Tables[0];
                f.Show();
            }
            
        }

        private void txtSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;

            int val = -1;

            // Text that does not parse as an int loses what the first change added: typing "a"
            // after "12" gives offset 2 and length 1, which restores "12". Text emptied by
            // deleting also fails to parse, but that change added nothing, so it stays empty.
            if (!Int32.TryParse(textBox.Text, out val))
            {
                // The value is not valid.
                // Remove the text that was added by the user.
                var change = e.Changes.ElementAt(0);
                int change_len = change.AddedLength;
                int change_off = change.Offset;
                textBox.Text = textBox.Text.Remove(change_off, change_len);
            }
        }
    }
}
