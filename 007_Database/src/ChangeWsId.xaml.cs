/*
 * Changes the workstation id stored as M_WS_ID in a database's Options table, then rewrites the
 * first character of the matching stt_rec keys to that id. Choosing a database shows its current
 * id in txtWsId0. Running the change updates Options on the shared C_Data.sqlConnection and lists
 * every candidate key column through a second connection. Each table and column pair is packed
 * into an InfoUpdate and queued on the dispatcher at Background priority. Those updates run one by
 * one after the click handler returns, advancing the progress bar and writing errors to the list
 * panel, and a last queued item reports the overall result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Data;
using System.Data.SqlClient;

namespace Database
{
    /// <summary>
    /// Interaction logic for ChangeWsId.xaml
    /// </summary>
    public partial class ChangeWsId : Window
    {
        public static string[] list_path;
        /// <summary>
        /// Set to true each time btRunScript_Click starts an update.
        /// </summary>
        public static bool flag;
        public ChangeWsId()
        {
            InitializeComponent();
        }



        #region Property

        /// <summary>
        /// Desciption, Value and Maximum wrap the label and progress bar, so the queued per-table
        /// updates can report what they finished and move the bar.
        /// </summary>
        public string Desciption
        {
            get
            {
                return this.lblDes.Text;
            }
            set
            {
                this.lblDes.Text = value;
            }
        }

        public double Value
        {
            get
            {
                return this.bar.Value;
            }
            set
            {
                this.bar.Value = value;
            }
        }

        public double Maximum
        {
            get
            {
                return this.bar.Maximum;
            }
            set
            {
                this.bar.Maximum = value;
            }
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.cbbListData.Items.Clear();
            foreach (C_Data item in FrmMain.List_database)
            {
                this.cbbListData.Items.Add(item.Ten);
            }
        }

        private void btRunScript_Click(object sender, RoutedEventArgs e)
        {
            // The new id must be non-empty and must differ from the id currently shown.
            if (this.txtWsId1.Text.Trim() == "" || this.txtWsId1.Text.Trim() == this.txtWsId0.Text.Trim())
            {
                System.Windows.MessageBox.Show("Chưa khai báo Ws id mới");
                return;
            }

            if (System.Windows.MessageBox.Show("Bạn có chắc chắn muốn thực hiện đổi Ws_id?", "Thong bao", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                return;

            // list is the panel that collects every success and error line.
            UpdateWs_id(this.txtWsId1.Text.Trim(), this.txtWsId0.Text.Trim(), this.list);
            flag = true;

        }

        public void UpdateWs_id(string idNew, string idOld, StackPanel listTask)
        {
            string result;
            // If the chosen database cannot be opened, the method returns without adding any line
            // to the panel.
            if (!C_Data.openConnection(cbbListData.Text)) return;

            SqlConnection sqlConn = C_Data.sqlConnection;
            // The UPDATE and SELECT @@RowCount run as one batch, so ExecuteScalar returns the
            // number of Options rows changed. A result of "0" later means no M_WS_ID row existed.
            SqlCommand cmd = new SqlCommand("UPDATE Options SET value = @value WHERE name = 'M_WS_ID'; SELECT @@RowCount", sqlConn);
            cmd.Parameters.AddWithValue("@value", idNew);
            try
            {
                result = cmd.ExecuteScalar().ToString().Trim();
                // Both boxes now show the new id, so clicking again without typing a different id
                // is rejected by the check in btRunScript_Click.
                txtWsId0.Text = this.txtWsId1.Text = idNew;
            }
            catch (Exception ex)
            {
                listTask.Children.Add(new TextBlock() { Text = string.Format("Xảy ra lỗi khi cập nhật Ws_id:"), Foreground = System.Windows.Media.Brushes.Red });
                listTask.Children.Add(new TextBlock() { Text = ex.Message, FontStyle = (FontStyles.Italic) });
                return;
            }

            // Candidates are columns named stt_rec... with max_length 11 in user tables whose
            // names do not start with x_. The query runs on its own connection, which the
            // adapter's Fill opens and closes itself.
            cmd = new SqlCommand("SELECT o.name tbl, c.name col FROM sys.Columns  c JOIN sys.objects o ON c.object_id = o.object_id WHERE c.max_length = 11 AND c.name LIKE 'stt_rec%' AND o.type = 'u' AND LEFT(o.name, 2) != 'x_'  ORDER BY o.name", new SqlConnection(C_Data.ConnectionString(this.cbbListData.Text)));
            SqlDataAdapter sqlDa = new SqlDataAdapter(cmd);
            cmd.CommandTimeout = 90000;
            DataSet data = new DataSet();
            this.Desciption = "Đang thực hiện ...";
            this.Value = 0;

            try
            {
                sqlDa.Fill(data);
                if (data != null || data.Tables.Count > 0)
                {
                    // One bar step is set per queued column, so the bar fills once every update
                    // has run.
                    this.Maximum = data.Tables[0].Rows.Count;
                    foreach (DataRow row in data.Tables[0].Rows)
                    {
                        // BeginInvoke only queues the work. Each update runs after this method and
                        // the click handler have returned, in the order queued.
                        this.Dispatcher.BeginInvoke(new Action<InfoUpdate>(this.ChangeStt_rec_id), System.Windows.Threading.DispatcherPriority.Background, new InfoUpdate(idNew, idOld, row["tbl"].ToString(), row["col"].ToString(), sqlConn, listTask));
                    }
                }
                else
                {
                    listTask.Children.Add(new TextBlock() { Text = "\r\nKhông có table có cột stt_rec" });
                }
            }
            catch (Exception ex)
            {
                listTask.Children.Add(new TextBlock() { Text = string.Format("Xảy ra lỗi khi cập nhật Ws_id:"), Foreground = System.Windows.Media.Brushes.Red });
                listTask.Children.Add(new TextBlock() { Text = ex.Message, FontStyle = (FontStyles.Italic) });

                return;
            }

            // This close happens before any queued update runs. ChangeStt_rec_id reopens the
            // shared connection when it finds it closed.
            if (sqlConn.State == System.Data.ConnectionState.Open) sqlConn.Close();

            // This item is queued after all per-column items at the same priority, so the final
            // message and the cleared label appear only after they have run.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {

                if (result == "0")
                    listTask.Children.Add(new TextBlock() { Text = ("Cập nhật Ws_id không thành công"), FontWeight = FontWeights.Bold });
                else
                    listTask.Children.Add(new TextBlock() { Text = ("Cập nhật Ws_id thành công"), FontWeight = FontWeights.Bold });

                this.Desciption = "";
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Replaces the first character of the key and keeps characters 2 to 11, touching only
        /// values that start with the old id. With old id A and new id B, "A0000000123" becomes
        /// "B0000000123". The table and column names are written into the SQL text, and only the
        /// two ids are parameters.
        /// </summary>
        private void ChangeStt_rec_id(InfoUpdate info)
        {
            SqlConnection sqlConn = info.Connection;
            string sqlCmd = string.Format("UPDATE [{0}] SET {1} = @newId + SUBSTRING({1}, 2, 10) WHERE {1} IS NOT NULL AND LEFT({1}, 1) = @oldId", info.Table, info.Column);

            SqlCommand cmd = new SqlCommand(sqlCmd, sqlConn);
            cmd.Parameters.AddWithValue("@newId", info.NewValue);
            cmd.Parameters.AddWithValue("@oldId", info.OldValue);
            cmd.CommandTimeout = 90000;
            try
            {
                if (!(sqlConn.State == System.Data.ConnectionState.Open)) sqlConn.Open();
                cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                info.TaskList.Children.Add(new TextBlock() { Text = (string.Format("\r\nError Command: {0}", cmd.CommandText)), Foreground = System.Windows.Media.Brushes.Red });
                info.TaskList.Children.Add(new TextBlock() { Text = ex.Message, FontStyle = (FontStyles.Italic) });
            }

            // This runs after a failure as well, so the bar still advances by one for every
            // column.
            this.Desciption = info.Table + " đã được cập nhật ...";
            this.Value++;
        }

        private void cbbListData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that removes every item or picks a blank entry does nothing.
            if (e.AddedItems.Count == 0) return;
            string cbb = e.AddedItems[0].ToString().Trim();
            if (cbb == "") return;

            if (C_Data.openConnection(cbb))
            {
                // The Options table is checked for first, so a database without it never reaches
                // the M_WS_ID query.
                SqlCommand cmd = new SqlCommand("SELECT name FROM sys.objects WHERE name = 'options' AND type = 'U'", C_Data.sqlConnection);
                cmd.CommandTimeout = 6000;
                Object result = cmd.ExecuteScalar();
                // A database without an Options table stops here, and the displayed current id is
                // cleared.
                this.txtWsId0.Text = "";
                if (result == null || result == DBNull.Value) return;

                cmd = new SqlCommand("SELECT Value FROM Options WHERE name = 'M_WS_ID'", C_Data.sqlConnection);
                cmd.CommandTimeout = 6000;
                result = cmd.ExecuteScalar();
                // If there is no M_WS_ID row, the box stays empty because it was cleared above.
                if (result != null)
                    this.txtWsId0.Text = result.ToString();
            }
        }
    }
}
