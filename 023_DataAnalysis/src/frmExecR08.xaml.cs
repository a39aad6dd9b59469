/*
 * Runs a list of SQL steps on a background thread and shows each result as it arrives. The
 * constructor takes a table with query and content columns, binds the list box to an internal
 * results table and starts the worker at once. For every row but the last, the worker passes the
 * query to resource.getStatus. For the last row it calls getGetDatabaseFieldLengthXml and reads
 * stUploadFile instead. Each result string is split on ';' into a status and an optional message.
 * UI changes are posted through the dispatcher helpers. At 100 percent the window shows success or
 * the error count, plus links to save the script, list errors and exit.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DataAnalysis
{
    /// <summary>
    /// Interaction logic for frmExecR08.xaml
    /// </summary>
    public partial class frmExecR08 : Window
    {
        /// <summary>
        /// Result rows shown in the list, with columns query, status and content. A step with a
        /// message adds a second row that holds only that message in content.
        /// </summary>
        DataTable dtrs = new DataTable();
        DataTable tbload = new DataTable();
        resource src = new resource();
        /// <summary>
        /// Counts the steps whose result carried text after ';'. count_process uses it to choose
        /// the finish text.
        /// </summary>
        int soLoi = 0;
        string udtname = "";
        public frmExecR08(DataTable dat, string udt)
        {
            InitializeComponent();
            tbload = dat;
            udtname = udt;
            dtrs.Columns.Add("query", typeof(string));
            dtrs.Columns.Add("status", typeof(string));
            dtrs.Columns.Add("content", typeof(string));
            ltbDanhSach.ItemsSource = dtrs.DefaultView;
            start();
        }

        /// <summary>
        /// Updates are posted with BeginInvoke, so the worker never waits for the UI. Exceptions
        /// from posting are caught and ignored.
        /// </summary>
        void count_process(double count)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    pbStatus.Value = count;
                    // start passes an integer percentage, so this equals 100 only on the last
                    // step: 3 rows give 33, 66, 100.
                    if (count == 100 && soLoi == 0)
                    {
                        tblFile.Text = "Hoàn thành";
                        tblsave.Visibility = Visibility.Visible;
                        tblexit.Visibility = Visibility.Visible;
                        tblFile.FontWeight = FontWeights.Bold;
                    }
                    else if (count == 100)
                    {
                        tblFile.Text = "Xảy ra " + (soLoi.ToString()) + " lỗi";
                        tblFile.Foreground = Brushes.Red;
                        tblsave.Visibility = Visibility.Visible;
                        tblEr.Visibility = Visibility.Visible;
                        tblexit.Visibility = Visibility.Visible;
                        tblFile.FontWeight = FontWeights.Bold;
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        void Add_row(DataRow dr)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The worker creates rows with NewRow, but they are added here on the UI
                    // thread. The newest item is selected and scrolled into view.
                    dtrs.Rows.Add(dr);
                    ltbDanhSach.SelectedIndex = ltbDanhSach.Items.Count - 1;
                    ltbDanhSach.ScrollIntoView(ltbDanhSach.SelectedItem);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        void Add_text(string t)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tblFile.Text = t;
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        void Add_per(double x)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The format shows one or two decimals, e.g. 2 of 3 steps gives "66.67%" and 3
                    // of 3 gives "100.0%".
                    tblPercent.Text = string.Format("{0:##0.0#}%", x);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        public void start()
        {
            List<Thread> lstth = new List<Thread>();
            // This is the 1-based count of finished steps and drives both progress values.
            int iproc = 1;
            int tbloadCount = tbload.Rows.Count;
            Thread th = new Thread(new ParameterizedThreadStart((x) =>
            {
                try
                {
                    for(int i = 0; i < tbloadCount; i ++)
                {
                    string[] stp = null;
                    DataRow row = dtrs.NewRow();
                    row[0] = tbload.Rows[i]["query"].ToString();
                    row[2] = tbload.Rows[i]["content"].ToString();
                    // The last row's query text is not run. Its status comes from stUploadFile
                    // after getGetDatabaseFieldLengthXml.
                    if (i != tbloadCount - 1)
                    {
                        SqlCommand cmd = new SqlCommand(tbload.Rows[i]["query"].ToString());
                        stp = src.getStatus(cmd).Split(';');
                    }
                    else
                    {
                        src.getGetDatabaseFieldLengthXml();
                        stp = src.stUploadFile.Split(';');
                    }
                    // The status is the text before ';'. For example, "Fail;msg" gives status
                    // "Fail", then an extra row holding "msg", and counts as one error.
                    row[1] = stp[0];
                    Add_row(row);
                    if (stp.Count() > 1)
                    {
                        DataRow rowd = dtrs.NewRow();
                        rowd[2] = stp[1];
                        rowd[1] = "";
                        Add_row(rowd);
                        soLoi = soLoi + 1;
                    }
                    // The label names the next row's content before that row runs. After the last
                    // step, count_process sets the final text.
                    if (i != tbloadCount - 1) Add_text("Processing: " + tbload.Rows[i + 1]["content"].ToString());
                    // The bar gets an integer percent, e.g. 1 of 3 gives 33, while Add_per gets
                    // the exact 33.33.
                    count_process((iproc * 100) / tbloadCount);
                    Add_per(((iproc * 100.0) / tbloadCount));
                    iproc++;
                }
                }
                catch { }

            }));
            th.Start();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void tblsave_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "sql|*.sql";
            // Only a confirmed dialog writes the file. An existing file of that name is
            // overwritten.
            if ((bool)sfd.ShowDialog())
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(new System.IO.FileStream(sfd.FileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite), UTF8Encoding.UTF8);
                int i = dtrs.Rows.Count;
                for (int x = 0; x < i; x++)
                {
                    // Each query is followed by a GO line, so the file runs as separate batches.
                    // Rows whose query starts with "ERROR" are left out. Message-only rows have an
                    // empty query and add just a bare GO.
                    if (!dtrs.Rows[x][0].ToString().ToUpper().StartsWith("ERROR"))
                    {
                        sw.Write(dtrs.Rows[x][0].ToString());
                        sw.WriteLine();
                        sw.Write("GO");
                        sw.WriteLine();
                    }
                }
                sw.Flush();
                sw.Close();
                System.Diagnostics.Process pro = new System.Diagnostics.Process();
                pro.StartInfo.FileName = sfd.FileName;
                pro.StartInfo.UseShellExecute = true;
                // The saved file is then opened in its associated program through the shell.
                pro.Start();
            }
        }

        

        private void tblEr_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            int i = dtrs.Rows.Count;
            int x = 1;
            // Error.txt under Startup.strPath is recreated on each click, and entries are numbered
            // from 1.
            if (System.IO.File.Exists(Startup.strPath + "Error.txt")) System.IO.File.Delete(Startup.strPath + "Error.txt");
            System.IO.StreamWriter sw = new System.IO.StreamWriter( Startup.strPath + "Error.txt", true, UTF8Encoding.UTF8);
            sw.Write("==========* Error list *===========");
            sw.WriteLine();
            for (int y = 0; y < i; y++)
            {
                // For a "Fail" row, the query is written, and the message is taken from the next
                // row, which the worker added right after it.
                if (dtrs.Rows[y]["status"].ToString() == "Fail")
                {
                    // Content starting with "Restore" is written as a file path instead. The path
                    // is the StoreProcedure folder followed by the content with "Restore "
                    // removed.
                    if (!dtrs.Rows[y]["content"].ToString().Substring(0, 7).Equals("Restore"))
                    {
                        sw.Write(x.ToString() + ": " + dtrs.Rows[y][0].ToString());
                        sw.WriteLine();
                        sw.Write("\t" + dtrs.Rows[y + 1][2].ToString());
                        sw.WriteLine();
                        sw.WriteLine();
                        x++;
                    }
                    else
                    {
                        sw.Write(x.ToString() + ": File: " + System.IO.Path.Combine(Startup.strPath, "StoreProcedure") + dtrs.Rows[y]["content"].ToString().Replace("Restore ", ""));
                        sw.WriteLine();
                        x++;
                    }
                }
            }
            sw.Flush();
            sw.Close();
            System.Diagnostics.Process pro = new System.Diagnostics.Process();
            // The finished error list is opened in its associated program through the shell.
            pro.StartInfo.FileName = Startup.strPath + "Error.txt";
            pro.StartInfo.UseShellExecute = true;
            pro.Start();
        }

        private void tblexit_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
