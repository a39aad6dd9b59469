/*
 * Rewrites text inside every stored report layout in the selected database and writes the edited
 * layouts back. FixTextReport gets the connection string through C_Data, loads every dmbc row that
 * has rpt_data, and queues one DoWork per row on the thread pool. Each DoWork writes its row's
 * bytes to a temp .rpt file and loads it as an XtraReport. SetTextControl then replaces the text,
 * the layout is saved, and a copy of the row with the new bytes and MD5 hash goes into
 * tbFileUploading. The worker that finishes last, found by comparing count with n, runs one UPDATE
 * per collected row, and every step is logged to the list panel through the Dispatcher.
 */
using DevExpress.XtraReports.UI;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Database
{
    /// <summary>
    /// Interaction logic for ReplaceTextReport.xaml
    /// </summary>
    public partial class ReplaceTextReport : Window
    {
        public ReplaceTextReport()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rows read from dmbc by FixTextReport; each worker reads only the row at its own index.
        /// </summary>
        private DataTable tbFileGetVersion = new DataTable();
        /// <summary>
        /// Has the same columns as tbFileGetVersion through Clone. Workers add edited rows only
        /// inside a lock on this table, because several pool threads write to it.
        /// </summary>
        private DataTable tbFileUploading = new DataTable();
        /// <summary>
        /// OldText and NewText are set by FixTextReport before any worker is queued, and every
        /// worker reads them.
        /// </summary>
        private string[] OldText = new string[0];
        private string NewText = "";

        /// <summary>
        /// Temp folder for the working files. Each file is named by row index, e.g. row 3 becomes
        /// "&lt;temp&gt;3.rpt", so concurrent workers never share a file.
        /// </summary>
        string rootPath = Path.GetTempPath();

        /// <summary>
        /// Incremented with Interlocked by every worker; compared with n (the number of rows
        /// queued) to pick the last worker, which then uploads.
        /// </summary>
        int count = 0;
        int n = 0;
        /// <summary>
        /// _dem counts finished rows for the progress label and is changed only inside
        /// Dispatcher.Invoke on the UI thread. _leng is the total shown beside it: first the row
        /// count, later the upload count.
        /// </summary>
        int _dem = 0;
        int _leng = 0;
        string connectionString = "";

        /// <summary>
        /// Shared command: FixTextReport uses it for the SELECT, and the upload loop replaces it
        /// with a new command for each row.
        /// </summary>
        SqlCommand cmd = new SqlCommand();

        /// <summary>
        /// Fills the combo with each database's Ten; the combo text is later passed to
        /// C_Data.openConnection.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            rootPath = Path.GetTempPath();

            cbbListData.Items.Clear();
            foreach (C_Data _data in FrmMain.List_database)
            {
                cbbListData.Items.Add(_data.Ten);
            }
        }

        private void btSetSize_Click(object sender, RoutedEventArgs e)
        {
            FixTextReport(new string[] { txtOld.Text }, txtNew.Text);
        }

        /// <summary>
        /// Pool-thread body for one row, where o is the row index boxed by FixTextReport. Failures
        /// while writing, loading, editing or saving the layout are caught, so the row is logged as
        /// an error and still counts toward completion.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, ControlThread = true)]
        private void DoWork(object o)
        {
            //status tiến trình
            string _error = "";
            string report_name = "";
            bool flag = true;

            // Convert.ToInt16 throws OverflowException for an index above 32767, and this happens
            // outside the try.
            int _index = Convert.ToInt16(o);
            try
            {
                System.Data.DataRow row = tbFileGetVersion.Rows[_index];

                report_name = "Lấy file và thay thế chuỗi: " + row["title"].ToString().Trim();

                string path = rootPath + _index.ToString() + ".rpt";

                Directory.CreateDirectory(Path.GetDirectoryName(path));

                byte[] file_bin = (byte[])row["rpt_data"];

                FileStream fs = new FileStream(path, FileMode.Create);
                fs.Write(file_bin, 0, file_bin.Length);
                fs.Close();

                XtraReport rpt = new XtraReport();
                rpt.LoadLayout(path);

                // xử lý sửa chuỗi ở đây.
                SetTextControl(rpt, OldText, NewText);

                // lưu lại 
                rpt.SaveLayout(path);

                // sau khi xử lý thì hash_code sẽ thay đổi
                // update các giá trị lên.
                lock (tbFileUploading)
                {
                    System.Data.DataRow newr = tbFileUploading.NewRow();
                    // Copying ItemArray keeps id, title and every other column, so the upload can
                    // find the row by id.
                    newr.ItemArray = row.ItemArray;

                    // The hash is computed after SaveLayout, so it matches the bytes that are
                    // uploaded.
                    newr["hash_code"] = GetMD5HashFromFile(path);
                    newr["rpt_data"] = ReadBinFileToBytes(path);

                    tbFileUploading.Rows.Add(newr);
                }
            }
            catch (Exception ex)
            {
                flag = false;
                _error = ex.Message;
            }

            // Interlocked returns the new value. With 5 rows, the workers get 1 to 5 in some
            // order, and only the one that gets 5 passes done >= n.
            int done = Interlocked.Increment(ref count);
            // Invoke is synchronous, so this worker waits until its log line is on screen.
            list.Dispatcher.Invoke(new Action(() =>
            {
                _dem++;
                lbThongKe.Text = "Lấy file và thay thế chuỗi: " + _dem.ToString() + " / "
                                                + _leng.ToString();
                TextBlock tt = new TextBlock();
                if (flag)
                {
                    tt.TextWrapping = TextWrapping.Wrap;
                    tt.Text = string.Format("{0} ~~~> Thành công ", report_name);
                    list.Children.Add(tt);
                    Scroll_view.ScrollToEnd();
                }
                else
                {
                    tt.TextWrapping = TextWrapping.Wrap;
                    tt.Text = report_name + " ~~~> Xảy ra lỗi";
                    tt.Foreground = Brushes.Red;
                    list.Children.Add(tt);

                    tt = new TextBlock();
                    tt.FontStyle = FontStyles.Italic;
                    tt.Text = _error;
                    list.Children.Add(tt);

                    Scroll_view.ScrollToEnd();
                }
            }));

            // Only the last worker gets here, and it runs the whole upload on its pool thread.
            // With zero rows no worker is queued, so this block never runs.
            if (done >= n)
            {
                // If every row failed, nothing is uploaded, but the completion message is still
                // shown.
                if (tbFileUploading.Rows.Count > 0)
                {
                    using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                    {
                        sqlConnection.Open();

                        // _leng is switched to the upload count so the label reads "i / uploaded
                        // rows".
                        _leng = tbFileUploading.Rows.Count;
                        for (int i = 0; i < tbFileUploading.Rows.Count; i++)
                        {
                            // Reuses the first phase's locals. The Invoke lambda below reads them,
                            // so they are reset on each pass.
                            _index = i;
                            report_name = "";
                            _error = "";
                            flag = true;
                            try
                            {
                                System.Data.DataRow row = tbFileUploading.Rows[_index];

                                report_name = "Cập nhật file lên server: " + row["title"].ToString().Trim();

                                string hashcode = row["hash_code"].ToString();
                                byte[] file_bin = (byte[])row["rpt_data"];

                                // Reopens the connection if it is found closed before this row's
                                // update.
                                if (sqlConnection.State == ConnectionState.Closed) sqlConnection.Open();

                                cmd = new SqlCommand();
                                cmd.CommandText = "UPDATE dmbc SET rpt_data = @rpt_data, hash_code = @hash_code WHERE id = @id";

                                cmd.Parameters.Add("@rpt_data", SqlDbType.Image).Value = file_bin;
                                cmd.Parameters.Add("@hash_code", SqlDbType.VarChar).Value = hashcode;
                                cmd.Parameters.Add("@id", SqlDbType.Int).Value = row["id"].ToString();

                                cmd.Connection = sqlConnection;
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                flag = false;
                                _error = ex.Message;
                            }

                            // The lambda captures i, and since Invoke waits, it reads the current
                            // value: the third row shows "3 / _leng".
                            list.Dispatcher.Invoke(new Action(() =>
                            {
                                TextBlock tt = new TextBlock();
                                lbThongKe.Text = "Cập nhật file lên server:  " + (i + 1).ToString() + " / " + _leng.ToString();
                                if (flag)
                                {
                                    tt.TextWrapping = TextWrapping.Wrap;
                                    tt.Text = string.Format("{0} ~~~> Thành công ", report_name);
                                    list.Children.Add(tt);
                                    Scroll_view.ScrollToEnd();
                                }
                                else
                                {
                                    tt.TextWrapping = TextWrapping.Wrap;
                                    tt.Text = report_name + " ~~~> Xảy ra lỗi";
                                    tt.Foreground = Brushes.Red;
                                    list.Children.Add(tt);

                                    tt = new TextBlock();
                                    tt.FontStyle = FontStyles.Italic;
                                    tt.Text = _error;
                                    list.Children.Add(tt);

                                    Scroll_view.ScrollToEnd();
                                }
                            }));

                        }

                        sqlConnection.Close();
                    }
                }

                GC.Collect();
                // Shown from the pool thread once the upload loop ends.
                MessageBox.Show("Hoàn thành!");

            }
        }

        /// <summary>
        /// Prepares a run and returns right after queuing. The edits and the upload happen on pool
        /// threads. If reading the rows fails, the error is shown in a message box and no worker is
        /// queued.
        /// </summary>
        public void FixTextReport(string[] _oldText, string _newText)
        {
            //khởi tạo các biến
            OldText = _oldText;
            NewText = _newText;

            //Lấy chuỗi kết nối
            C_Data.openConnection(cbbListData.Text);
            connectionString = C_Data.sqlConnection.ConnectionString;
            C_Data.CloseConnection();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try
            {
                sqlConnection.Open();

                cmd.Connection = sqlConnection;
                cmd.CommandText = "SELECT  * from dmbc where rpt_data is not null";
                SqlDataAdapter adt = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adt.Fill(ds);
                tbFileGetVersion = ds.Tables[0];
                //clone
                tbFileUploading = tbFileGetVersion.Clone();

                sqlConnection.Close();

                EventWaitHandle[] _handle = new EventWaitHandle[tbFileGetVersion.Rows.Count];

                // n and count are set before any worker is queued, so no worker compares against
                // values left from an earlier run.
                n = tbFileGetVersion.Rows.Count;
                count = 0;
                _leng = tbFileGetVersion.Rows.Count;
                for (int i = 0; i < tbFileGetVersion.Rows.Count; i++)
                {
                    _handle[i] = new AutoResetEvent(true);
                    // q is a fresh copy for each pass and is boxed as the index DoWork receives.
                    int q = i;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DoWork), q);
                    _handle[i].Set();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        private delegate void UpdateProgessCallback(bool _erorr, string str_report, string str_erorr);
        /// <summary>
        /// Adds log TextBlocks to list, so it must run on the UI thread. On error the red text
        /// becomes an inline of the first TextBlock, and the italic error message is added to list.
        /// </summary>
        private void UpdateStr(bool flag, string report_name, string str_erorr)
        {
            TextBlock tt = new TextBlock();
            if (flag)
            {
                tt.TextWrapping = TextWrapping.Wrap;
                tt.Text = string.Format("{0} ~~~> Thành công ", report_name);
                list.Children.Add(tt);
            }
            else
            {
                var err = new TextBlock
                {
                    Text = report_name + " ~~~> Xảy ra lỗi",
                    Foreground = Brushes.Red
                };
                tt.Inlines.Add(err);
                tt = new TextBlock();
                tt.FontStyle = FontStyles.Italic;
                tt.Text = str_erorr;
                list.Children.Add(tt);
            }
        }

        // thay thế lại chuỗi trong tất cả các controls 
        private void SetTextControl(object parent_control, string[] _oldText, string _newText)
        {
            // Walks the control tree depth-first, handling each control's children before the
            // control itself. Only controls whose exact type is XRLabel or XRTableCell are edited,
            // so subclasses of them fail the GetType equality.
            foreach (XRControl _control in ((XRControl)parent_control).Controls)
            {
                if (_control.Controls.Count > 0) SetTextControl(_control, _oldText, _newText);

                if (_control.GetType().Equals(typeof(DevExpress.XtraReports.UI.XRLabel))
                    || _control.GetType().Equals(typeof(DevExpress.XtraReports.UI.XRTableCell)))
                {
                    foreach (string str in _oldText)
                        if (_control.Text.ToLower().Contains(str.ToLower().Trim()))
                        {
                            // The check ignores case and trims the search text, and the
                            // replacement also ignores case but uses the untrimmed text: for
                            // "Tong", the forms "tong", "TONG" and "Tong" are all replaced, once
                            // each. An empty search text throws, so that report fails.
                            if (str == "") throw new ArgumentException("String cannot be of zero length.", "oldValue");
                            _control.Text = Regex.Replace(_control.Text, Regex.Escape(str), m => _newText, RegexOptions.IgnoreCase);
                        }
                }
            }
        }//end

        //tính md5hash từ file
        public static string GetMD5HashFromFile(string fileName)
        {
            // MD5 is computed over the whole file stream.
            FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(file);
            file.Close();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte, so the 16-byte MD5 becomes a
                // 32-character string.
                sb.Append(retVal[i].ToString("x2"));
            }
            return sb.ToString();
        }//end 

        //xử lý lấy file 
        public static byte[] ReadBinFileToBytes(string BinFilePathOut)
        {
            // Stays null when the read fails, after the error has been shown in a message box.
            byte[] byRes = null;
            try
            {
                FileStream readFile = new FileStream(BinFilePathOut,
                       FileMode.Open, FileAccess.Read);
                BinaryReader readBin = new BinaryReader(readFile);
                // Reads the whole file in one call, since the length is cast to int.
                byRes = readBin.ReadBytes((int)readFile.Length);
                readBin.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return byRes;
        }
    }
}
