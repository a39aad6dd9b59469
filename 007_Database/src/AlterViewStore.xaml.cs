/*
 * Lets the user pick a database from FrmMain.List_database and fetch the stored text of a named
 * view or procedure through sp_helptext, either to read it or to edit and run it back. The read
 * path locks the text box and disables btOk. The edit path unlocks the box, enables btOk and
 * rewrites each CREATE header as an ALTER statement. btOk sends whatever the text box holds to
 * C_Data.ThucThi for the database named in the combo box. That means the edit path prepares the
 * text it runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data;
namespace Database
{
    /// <summary>
    /// Interaction logic for AlterViewStore.xaml
    /// </summary>
    public partial class AlterViewStore : Window
    {
        public AlterViewStore()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps the list from growing if Loaded runs again. Each entry is a
            // C_Data item's Ten, and the other handlers pass that name back to C_Data to choose
            // the database.
            this.cbbListData.Items.Clear();
            foreach (C_Data item in FrmMain.List_database)
            {
                this.cbbListData.Items.Add(item.Ten);
            }
        }

        private void btSetSize_Click(object sender, RoutedEventArgs e)
        {

        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // The box is cleared before validation, so a failed check leaves it empty.
            this.richTextBox1.Document.Blocks.Clear();

            if (this.cbbListData.Text.Trim() == "")
            {
                System.Windows.MessageBox.Show("Không có bộ số liệu");
                return;
            }

            if (string.IsNullOrEmpty(txtName.Text.Trim()))
            {
                MessageBox.Show("Chưa vào tên VIEW/PROC", "Error");
                this.txtName.Focus();
                return;
            }

            try
            {
                string s = "";
                // Doubling every ] keeps the typed name inside one bracketed identifier; for
                // example a]b becomes [a]]b].
                string query = "exec sp_helptext [" + txtName.Text.Trim().Replace("]", "]]") + "]";
                DataSet dataSet = C_Data.GetDataQuery(query, cbbListData.Text);
                // A null DataSet ends the handler quietly, leaving the box empty and the lock and
                // button state unchanged.
                if (dataSet == null)
                {
                    return;
                }
                this.richTextBox1.IsReadOnly = true;
                btOk.IsEnabled = false;
                // sp_helptext returns the definition split across rows, so joining column 0 of
                // every row in order rebuilds the full text.
                foreach (DataRow dr in dataSet.Tables[0].Rows)
                {
                    s += dr[0].ToString();
                }

                this.richTextBox1.Document.Blocks.Add(new Paragraph(new Run(s)));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erorr!");
            }
        }

        private void btOk_Click(object sender, RoutedEventArgs e)
        {
            // The range covers the whole document, so any edits made after btSua_Click are
            // included in the text that is run.
            TextRange textRange = new TextRange(richTextBox1.Document.ContentStart, richTextBox1.Document.ContentEnd);
            string query = textRange.Text;
            C_Data.ThucThi(query, true, cbbListData.Text);
        }

        private void btSua_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbbListData.Text.Trim() == "")
            {
                System.Windows.MessageBox.Show("Không có bộ số liệu");
                return;
            }

            // Unlike button1_Click, the database check runs before the box is cleared.
            richTextBox1.Document.Blocks.Clear();
            if (string.IsNullOrEmpty(txtName.Text.Trim()))
            {
                MessageBox.Show("Chưa vào tên VIEW/PROC", "Error");
                this.txtName.Focus();
                return;
            }

            try
            {
                string s = "";
                string query = "exec sp_helptext [" + txtName.Text.Trim().Replace("]", "]]") + "]";
                DataSet dataSet = C_Data.GetDataQuery(query, cbbListData.Text);
                if (dataSet == null)
                {
                    return;
                }
                // Only this path unlocks the box and enables btOk, so text can be run only after
                // it has been loaded here.
                this.richTextBox1.IsReadOnly = false;
                btOk.IsEnabled = true;
                foreach (DataRow dr in dataSet.Tables[0].Rows)
                {
                    s += dr[0].ToString();
                }


                // ss is an upper-cased copy used only for searching, so CREATE headers in any
                // letter case are found while s keeps its original casing.
                string ss = s.ToUpper();
                string str_proc = "CREATE PROCEDURE ";
                string str_proc1 = "CREATE PROC ";
                string str_proc2 = "CREATE VIEW ";

                string str = "";
                string strs = "";

                // Each pass converts one header form, chosen in the order of the checks below. The
                // loop ends once no CREATE PROCEDURE, CREATE PROC or CREATE VIEW, each followed by
                // a space, remains.
                while (ss.IndexOf(str_proc) >= 0 || ss.IndexOf(str_proc1) >= 0 || ss.IndexOf(str_proc2) >= 0)
                {
                    int tl = -1;
                    int ll = 0;
                    if (ss.IndexOf(str_proc) >= 0)
                    {
                        tl = ss.IndexOf(str_proc);
                        ll = str_proc.Length;
                    }
                    else if (ss.IndexOf(str_proc1) >= 0)
                    {
                        tl = ss.IndexOf(str_proc1);
                        ll = str_proc1.Length;
                    }
                    else if (ss.IndexOf(str_proc2) >= 0)
                    {
                        tl = ss.IndexOf(str_proc2);
                        ll = str_proc2.Length;
                    }

                    // The position found in ss is applied to s, which takes the header as it was
                    // actually written, for example "Create Proc ".
                    str = s.Substring(tl, ll);
                    // The header is upper-cased, and a GO separator on its own line is put before
                    // ALTER, so "Create Proc " becomes "\r\nGO\r\n ALTER PROC ".
                    strs = str.ToUpper().Replace("CREATE ", "\r\nGO\r\n ALTER ");
                    // Replace swaps every occurrence with exactly that casing at once, and ss is
                    // rebuilt so the next search sees the rewritten text.
                    s = s.Replace(str, strs);
                    ss = s.ToUpper();
                }

                // Only the first separator is removed, so the script does not open with GO while
                // later separators still split several definitions. For example, "CREATE VIEW v AS
                // ..." ends up as " ALTER VIEW v AS ...".
                int p = s.IndexOf("\r\nGO\r\n");
                if (p >= 0)
                    this.richTextBox1.Document.Blocks.Add(new Paragraph(new Run(s.Remove(p, "\r\nGO\r\n".Length))));
                else
                    this.richTextBox1.Document.Blocks.Add(new Paragraph(new Run(s)));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erorr!");
            }
        }
    }
}
