/*
 * Runs the statements of one or more chosen .sql files against the database picked in the combo
 * box. btchonfile_Click stores the chosen paths in the static list_path. btRunScript_Click queues
 * one RunFile per path, plus a final "done" block, on the Dispatcher at Background priority, so
 * they run in order on the UI thread after the click returns. RunFile splits each file into
 * batches and runs every batch through C_Data's shared connection, logging success or the error to
 * list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;

namespace Database
{
    /// <summary>
    /// Interaction logic for RunScript.xaml
    /// </summary>
    public partial class RunScript : Window
    {
        public RunScript()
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

        /// <summary>
        /// Static, so shared by every RunScript window. flag records that the current selection has
        /// already been run, which makes the next run ask for confirmation.
        /// </summary>
        public static string[] list_path;
        public static bool flag = false;

        private void btchonfile_Click(object sender, RoutedEventArgs e)
        {
            // Choosing files clears the previous selection, the log and the ran-once mark.
            flag = false;
            txtFileScript.Text = "";
            list_path = null;
            list.Children.Clear();
            OpenFileDialog openDiaglog = new OpenFileDialog();
            openDiaglog.Multiselect = true;
            openDiaglog.Filter = "File restore (.sql)|*.sql";
            if (openDiaglog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string str_list = "";
                list_path = openDiaglog.FileNames;
                for (int i = 0; i < list_path.Length; i++) str_list += list_path[i] + "\n";
                txtFileScript.Text = str_list;
            }
            else txtFileScript.Text = "";
        }

        private void btRunScript_Click(object sender, RoutedEventArgs e)
        {
            // Returns without running when no file has been chosen.
            if (list_path == null || string.IsNullOrEmpty(txtFileScript.Text.Trim())) return;

            if (flag == true)
            {
                if (System.Windows.MessageBox.Show("Bạn muốn chạy lại script?\nChọn <<Yes>> chạy lại\nChọn <<No>> không chạy lại",
                  "Thong bao", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;
            }

            for (int i = 0; i < list_path.Length; i++)
            {
                // Items queued at the same priority run in queue order, so files run one after
                // another and the completion block comes last.
                this.Dispatcher.BeginInvoke(new Action<string>(RunFile), DispatcherPriority.Background, list_path[i]);
            }

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                TextBlock tt = new TextBlock();
                list.Children.Add(tt);
                tt = new TextBlock();
                tt.FontWeight = FontWeights.Bold;
                tt.Text = "Cập nhật hoàn tất";
                list.Children.Add(tt);
                tt = new TextBlock();
                list.Children.Add(tt);
            }), DispatcherPriority.Background);

            //ghi nhận đã chạy 1 lần
            flag = true;
        }

        private void RunFile(string fileName)
        {
            TextBlock tt = new TextBlock();
            tt.TextWrapping = TextWrapping.Wrap;
            tt.Text = string.Format("Thực hiện {0} ... ", fileName);
            list.Children.Add(tt);
            try
            {
                //doc noi dung tu file
                string script = File.ReadAllText(fileName);

                // Split is ordinal and case-sensitive on "\r\nGO". For example, "A\r\nGO\r\nB"
                // gives "A" and "\r\nB", while a lowercase "go" or a GO after a bare LF is left
                // inside the batch.
                string[] listInsert = script.Split(new string[] { "\r\nGO" },
                  StringSplitOptions.None);

                foreach (string strScript in listInsert)
                {
                    // When openConnection returns false, the file stops and the error is shown.
                    if (C_Data.openConnection(cbbListData.Text))
                    {
                        SqlCommand cmd = new SqlCommand(strScript, C_Data.sqlConnection);
                        // Timeout in seconds, so one batch may run up to 6000 seconds.
                        cmd.CommandTimeout = 6000;
                        //thuc hien
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        throw new InvalidOperationException(string.Format("Không mở được kết nối tới {0}", cbbListData.Text));
                    }
                }
                // The line gets the success text only when every batch has run.
                tt.Text = string.Format("Thực hiện {0} ... thành công", fileName);
            }
            catch (Exception ex)
            {
                // On failure, batches before the failing one stay executed. A red suffix is added
                // to the same log line, and the message follows in italics.
                var err = new TextBlock
                {
                    Text = "xảy ra lỗi",
                    Foreground = Brushes.Red
                };
                tt.Inlines.Add(err);
                tt = new TextBlock();
                tt.FontStyle = FontStyles.Italic;
                tt.Text = ex.Message;
                list.Children.Add(tt);
            }
        }

    }
}
