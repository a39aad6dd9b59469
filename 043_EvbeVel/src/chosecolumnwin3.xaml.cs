/*
 * A dialog that shows a column table in an Infragistics grid, lets the user tick which columns are
 * available, and on OK saves the rows to advFilter3 for one filter. The caller passes filterID and
 * tableList to the constructor and sets dt before the window loads. On OK, a copy of dt gets its
 * data_type column filled. Rows with a ma_dm value get "danhmuc", and the others take the type
 * that FCreateColumnAdvFilter3 returns for each table in the list. The filter's old rows are then
 * deleted and the copy is bulk-inserted, and isOK tells the caller whether that path ran.
 */
using Infragistics.Windows.DataPresenter;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;


namespace EvbeVel
{
    /// <summary>
    /// Interaction logic for ChoseColumnWin3.xaml
    /// </summary>
    public partial class ChoseColumnWin3 : DalnoLio.Form
    {
        /// <summary>
        /// When null, the grid stays empty, OK only closes the window, and the Ctrl shortcuts do
        /// nothing.
        /// </summary>
        public System.Data.DataTable  dt;
        public string filterID;
        /// <summary>
        /// Set to true only when OK runs with a non-null dt; Cancel and Escape set it back to
        /// false.
        /// </summary>
        public bool isOK = false;
        /// <summary>
        /// A semicolon-separated list of table names; btnOK_Click queries each one in turn.
        /// </summary>
        public string tableList;

        public ChoseColumnWin3(string _filterID, string _tableList)
        {
            InitializeComponent();
            this.filterID = _filterID;
            tableList = _tableList;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (dt != null)
            xamDataGrid1.DataSource = dt.DefaultView;
        }

        private void Form_Unloaded(object sender, RoutedEventArgs e)
        {
            if (dt != null)
                xamDataGrid1.DataSource = null;
            BindingOperations.ClearAllBindings(this);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (dt == null)
            {
                // Nhung man hinh ko co filter thi chi goi vao window
                this.Close();
                return;
            }
            isOK = true;


            // Works on a copy so that dt, which stays bound to the grid, is not changed by the
            // data_type updates.
            DataTable data_ = dt.Copy();
            string[] lists = tableList.Split(';');

            // Tables are handled in list order, so a column matched in several tables keeps the
            // type from the last one. For example, with "A;B" and the column present in both, it
            // ends with B's type.
            for (int j = 0; j < lists.Length; j++)
            {
                string table_join = lists[j];
                String sql = "select * from  FCreateColumnAdvFilter3 (@filterID, @tableName)";

                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@filterID", (object)filterID ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tableName", table_join);
                DataTable data = DalnoLio.Sql.ExcuteReader(cmd).Tables[0];

                for (int i = 0; i < data_.Rows.Count; i++)
                {
                    // A non-empty ma_dm always wins over a looked-up type, and this check is
                    // repeated on every table pass.
                    if (!string.IsNullOrEmpty(data_.Rows[i]["ma_dm"].ToString().Trim()))
                    {
                        data_.Rows[i]["data_type"] = "danhmuc";
                        continue;
                    }
                    string column_id = data_.Rows[i]["column_id"].ToString().Trim();

                    // The lookup matches on both column_id and table_name, and only the first
                    // matching row is used.
                    DataRow[] rows = data.Select("column_id ='" + column_id + "' and table_name='" + table_join + "'");
                    // Rows with no match keep their current data_type, whether it came from dt or
                    // from an earlier table.
                    if (rows.Length == 0) continue;
                    DataRow row = rows[0];

                    data_.Rows[i]["data_type"] = row["data_type"];

                }
            }
            //------ Xoa du lieu cu -----
            string sql1 = "Delete from advFilter3 where filter_id = @filterID";
            SqlCommand cmd1 = new SqlCommand();
            cmd1.CommandText = sql1;
            cmd1.Parameters.AddWithValue("@filterID", (object)filterID ?? DBNull.Value);
            // Deleting first and then bulk-copying replaces all of this filter's rows with the
            // edited set.
            DalnoLio.Sql.ExcuteNonQuery(cmd1);
            //----- Insert du lieu moi ------

            DalnoLio.Sql.ExcuteBulkCopy("advFilter3", data_);
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts like OK and Escape acts like Cancel.
            if (e.Key.Equals(Key.Return))
                btnOK_Click(sender, e);
            if (e.Key.Equals(Key.Escape))
                btnCancel_Click(sender, e);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            isOK = false;
            this.Close();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (dt == null)
                return;

            // Ctrl+A marks every row available and Ctrl+U clears them all; the stored value is the
            // string form of the bool.
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                    dt.Rows[i]["available"] = true.ToString();
                xamDataGrid1.UpdateLayout();
                if (xamDataGrid1.ActiveRecord != null)
                    xamDataGrid1.ActiveRecord = xamDataGrid1.Records[xamDataGrid1.ActiveRecord.Index];
            }

            if (e.Key == Key.U && Keyboard.Modifiers == ModifierKeys.Control)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                    dt.Rows[i]["available"] = false.ToString();
                xamDataGrid1.UpdateLayout();
                if (xamDataGrid1.ActiveRecord != null)
                    xamDataGrid1.ActiveRecord = xamDataGrid1.Records[xamDataGrid1.ActiveRecord.Index];
            }
        }

        private void checkboxShowable_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            var Presenter = VisualTreeHelper.GetParent(chk) as CellValuePresenter;
            DataRowView data = Presenter.Record.DataItem as DataRowView;
            // Copies the checkbox state, which is a nullable bool, into the row's available
            // column.
            data["available"] = chk.IsChecked;
        }

        private void checkboxDefaultShow_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            var Presenter = VisualTreeHelper.GetParent(chk) as CellValuePresenter;
            DataRowView data = Presenter.Record.DataItem as DataRowView;

            // Finds the showable cell in the same record and takes its first visual child as a
            // checkbox. Ticking this box then sets that one too, while the row value written is
            // still available.
            CellValuePresenter Presenter1 = CellValuePresenter.FromCell(Presenter.Record.Cells["showable"]);
            CheckBox chk1 = VisualTreeHelper.GetChild(Presenter1, 0) as CheckBox;

            data["available"] = chk.IsChecked;
            chk1.IsChecked = chk.IsChecked;
        }

        private void txtMaDanhMuc_Loaded(object sender, RoutedEventArgs e)
        {
            DalnoLio.AutoCompleteTextBox txt = sender as DalnoLio.AutoCompleteTextBox;
            // Reloads the autocomplete box each time it is loaded into the tree.
            txt.ReLoadControl();
        }
    }
}
