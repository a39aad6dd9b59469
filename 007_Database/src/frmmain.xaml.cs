/*
 * Drives a SQL Server maintenance window: after login, the user databases are loaded into a shared
 * list and a combo box, and buttons back up, restore, attach, detach, drop, create logins, run
 * queries and run embedded scripts against the selected database. Handlers validate the form, set
 * TrangThai to a busy message and queue the work on the dispatcher at SystemIdle, so the message
 * can render before blocking SQL runs on the UI thread. SQL goes through the static C_Data
 * helpers, and most changing operations end by reloading the list. The isServer flag, set at each
 * login, chooses between local-file and remote paths.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Reflection;
using System.Windows.Threading;
using System.Diagnostics;
using System.Linq;

namespace Database
{
    /// <summary>
    /// Interaction logic for frmmain.xaml
    /// </summary>
    public partial class FrmMain : Window
    {
        //*************** khai bao cac bien duoc khai  ***********

        public static SqlConnection sqlConnection;
        /// <summary>
        /// Connection string rebuilt by TaoChuoiKetNoi on every login from the server name and the
        /// chosen authentication mode.
        /// </summary>
        public static string stringConnection;
        /// <summary>
        /// One C_Data entry per user database, filled by Login_ReLoad in server order; the combo
        /// box items are added in the same order, so cbbDataName.SelectedIndex indexes straight
        /// into this list.
        /// </summary>
        public static ArrayList List_database = new ArrayList();
        /// <summary>
        /// True when SQL Server reports the same physical computer name as this machine; decides
        /// whether the restore and attach tabs are enabled and which backup method is used.
        /// </summary>
        public static bool isServer = true;
        /// <summary>
        /// Backs TrangThai: handlers set a busy message before queuing work, and the work sets it
        /// back to an empty string when done.
        /// </summary>
        public static readonly DependencyProperty Trang_Thai_Property =
            DependencyProperty.Register("TrangThai", typeof(string), typeof(Window));

        public string TrangThai
        {
            set { SetValue(Trang_Thai_Property, value); }
            get { return (string)GetValue(Trang_Thai_Property); }
        }

        /// <summary>
        /// Signature of the parameterless jobs queued on the dispatcher, such as Login_ReLoad,
        /// Backup, BackupToClien, Restore, Attach and CreateUser.
        /// </summary>
        public delegate void RunDelegate();
        private delegate void SimpleDelegate();
        /// <summary>
        /// Matches ThucThi, so the delete and detach buttons can queue a SQL command together with
        /// the database it runs in.
        /// </summary>
        public delegate void ThucThiDelegate(string _cmd, string _dataInfo);

        #region Method

        public FrmMain()
        {
            InitializeComponent();
            // Names typed into these boxes are shown and kept in upper case.
            txtUseSetAddmin.CharacterCasing = CharacterCasing.Upper;
            txtTenBoSolieuRestore.CharacterCasing = CharacterCasing.Upper;
            txtTenBoSolieuAttack.CharacterCasing = CharacterCasing.Upper;
            txtUseSetAddmin.CharacterCasing = CharacterCasing.Upper;

        }

        /// <summary>
        /// Makes a bracket-delimited SQL identifier by doubling any closing bracket, e.g. a]b
        /// becomes [a]]b]; used for database and login names placed in statements.
        /// </summary>
        private static string QuoteName(string _name)
        {
            return "[" + _name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; it adds no surrounding quotes, so callers write those in their format
        /// strings.
        /// </summary>
        private static string QuoteString(string _value)
        {
            return _value.Replace("'", "''");
        }

        /// <summary>
        /// Kiemra tên sever có phải là chính nó/ localhost hay ko
        /// </summary>
        public void CheckConnectIsServer()
        {
            // Compares this machine's name with the physical NetBIOS name the server reports from
            // master; when they differ, the server runs on another computer and isServer becomes
            // false.
            string _ClienName = System.Windows.Forms.SystemInformation.ComputerName;
            string _ServerName = C_Data.GetDataTable(" Select SERVERPROPERTY('ComputerNamePhysicalNetBIOS')", "master").Rows[0][0].ToString().Trim();
            if (_ClienName == _ServerName) isServer = true;
            else isServer = false;
        }

        //***************** tạo method login lại vào database  ****
        public void Login_ReLoad()
        {
            // Clearing every connection pool drops connections still held under the previous
            // connection string before it is rebuilt below.
            GC.Collect();

            SqlConnection.ClearAllPools();

            // The tabs and combo box stay disabled if the test connection to master fails, so
            // nothing can run against a server that was not reached.
            tabcontrolmain.IsEnabled = false;
            cbbDataName.IsEnabled = false;
            List_database.Clear();
            TaoChuoiKetNoi();
            if (!C_Data.openConnection("master"))
            {
                TrangThai = "";
                return;
            }
            C_Data.CloseConnection();

            // Only on the server machine are the restore and attach tabs enabled and the
            // authentication mode changed in the local registry.
            CheckConnectIsServer();
            if (isServer)
            {
                tabitemRestore.IsEnabled = true;
                tabitemAttack.IsEnabled = true;
                SetMixModRegedit();
            }
            else
            {
                tabitemRestore.IsEnabled = false;
                tabitemAttack.IsEnabled = false;
            }

            // Each user database becomes a C_Data carrying only its name here; the selection
            // handler later calls Get_Data on the picked entry.
            DataTable _dtDataName = GetListDataBases();
            if (_dtDataName != null)
            {
                foreach (DataRow _dr in _dtDataName.Rows)
                {
                    C_Data _Data = new C_Data();
                    _Data.Ten = _dr[0].ToString().Trim();
                    List_database.Add(_Data);
                }
            }

            tabcontrolmain.IsEnabled = true;
            tabcontrolmain.SelectedIndex = 0;
            cbbDataName.IsEnabled = true;
            listviewname.ItemsSource = List_database;
            listviewname.Items.Refresh();
            // Filling the combo box and then setting SelectedIndex to 0 raises SelectionChanged
            // when the list has entries, which loads the first entry and the delete and detach
            // labels.
            SetComboboxItem(cbbDataName);
            cbbDataName.SelectedIndex = 0;
            TrangThai = "";
        }

        //****************  tạo method 1 hàm  để login vào  ****

        public void ThucThi(string _strcmd, string _dataInfo)
        {
            // Runs one command against the named database, then reloads the whole database list so
            // that drops and detaches show at once.
            C_Data.ThucThi(_strcmd, true, _dataInfo);
            Login_ReLoad();
            TrangThai = "";
        }


        //**************** đăng nhập vào database  được gọi ở login ****

        private void btLogin_Click(object sender, RoutedEventArgs e)
        {
            // The status is set first and the reload queued at SystemIdle, below render priority,
            // so the message can appear before the blocking work runs; Restore and Attach also
            // call this handler with null arguments to reload.
            TrangThai = "Đang load dữ liệu....";
            btLogin.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new RunDelegate(Login_ReLoad));

        }

        /// <summary>
        ///  SQL cho phep login windown or sqlserver 
        /// </summary>
        private void SetMixModRegedit()
        {
            // Reads the instance name from the server text, e.g. HOST\ACCT,1433 gives ACCT; a name
            // without a backslash makes index [1] throw and the empty catch leaves the registry
            // untouched. It looks for a subkey of the SQL Server key containing that name from the
            // third character on, sets LoginMode to 2 (mixed Windows and SQL authentication) under
            // its MSSQLServer key and restarts the service.
            try
            {

                string _instanceName = txtServerName.Text.Trim().Split('\\')[1].Split(',')[0].Trim().ToUpper();
                string _regPath = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\";

                RegistryKey _check = Registry.LocalMachine.OpenSubKey(_regPath, true);
                if (_check == null) return;
                string[] _path = _check.GetSubKeyNames();
                for (int i = 0; i < _check.SubKeyCount; i++)
                {
                    if (_path[i].Length >= _instanceName.Length && _path[i].ToUpper().IndexOf(_instanceName, 2) != -1)
                    {
                        _regPath = _regPath + _path[i] + "\\MSSQLServer";
                        break;
                    }
                }
                RegistryKey _check2 = Registry.LocalMachine.OpenSubKey(_regPath, true);
                if (_check2 == null) return;
                // Already in mixed mode, so no change and no restart.
                if (_check2.GetValue("LoginMode").ToString() == "2") return;

                _check2.SetValue("LoginMode", "2", RegistryValueKind.DWord);
                // The service name is MSSQL$ plus the instance name, e.g. MSSQL$ACCT.
                RestartService("MSSQL$" + _instanceName, 1000000);
            }
            catch (Exception) { }
        }

        private void RestartService(string serviceName, int timeoutMilliseconds)
        {
            // Stops the service, waits up to the timeout for Stopped, starts it, waits for
            // Running, then sleeps 20 seconds more, all on the calling UI thread; failures such as
            // an unknown service or a timeout are shown in a message box instead of being thrown.
            ServiceController service = new ServiceController(serviceName);
            if (service != null)
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    System.Threading.Thread.Sleep(20000);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }


        /// <summary>
        ///  tạo chuổi kết nối
        /// </summary>
        private void TaoChuoiKetNoi()
        {

            //Tạo chuổi kết nối  với window
            if (radioWindow.IsChecked == true)
            {
                // Windows authentication puts the server text straight into the string; the SQL
                // login branch uses SqlConnectionStringBuilder, which quotes values such as a
                // password containing a semicolon.
                stringConnection = string.Format("Data Source = {0}; Integrated Security = true", txtServerName.Text.Trim());
            }
            else
            {
                SqlConnectionStringBuilder _builder = new SqlConnectionStringBuilder();
                _builder.DataSource = txtServerName.Text.Trim();
                _builder.UserID = txtUserName.Text.Trim();
                _builder.Password = txtPassword.Password.Trim();
                stringConnection = _builder.ConnectionString;
            }
        }

        /// <summary>
        /// Returns user databases sorted by name from the sysdatabases compatibility view in
        /// master; the four system databases are excluded so they never appear in List_database.
        /// </summary>
        private DataTable GetListDataBases()
        {
            string _cmd = "select name from sysdatabases where name not in ('master', 'model', 'msdb', 'tempdb') order by name";
            DataTable _dt = C_Data.GetDataTable(_cmd, "master");
            return _dt;
        }
        /// <summary>
        /// Items go in List_database order, so SelectedIndex lines up with the list.
        /// </summary>
        private void SetComboboxItem(ComboBox cbb)
        {
            cbb.Items.Clear();
            foreach (C_Data cData in List_database)
            {
                cbb.Items.Add(cData.Ten);
            }
        }



        private void cbbDataName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Queued at Background priority so the body reads cbbDataName.Text and SelectedIndex
            // after the selection change has been applied; the index is used directly on
            // List_database, which holds the same order as the items.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate ()
            {
                if (!string.IsNullOrEmpty(cbbDataName.Text.Trim()) && cbbDataName.SelectedIndex >= 0)
                {
                    ((C_Data)List_database[cbbDataName.SelectedIndex]).Get_Data(cbbDataName.Text.Trim());
                    listviewname.Items.Refresh();
                }
                if (cbbDataName.Items.Count > 0)
                {
                    // Delete and detach take the database name from these labels, not from the
                    // combo box.
                    lbdata_delete.Text = ((C_Data)List_database[cbbDataName.SelectedIndex]).Ten.ToString().Trim();
                    lbdata_detach.Text = ((C_Data)List_database[cbbDataName.SelectedIndex]).Ten.ToString().Trim();
                }
                else
                {
                    lbdata_delete.Text = "";
                    lbdata_detach.Text = "";
                }
            }));

        }

        private void btBackup_Click(object sender, RoutedEventArgs e)
        {

            if (cbbDataName.Text.Trim() == "")
            {
                MessageBox.Show("Không có bộ số liệu");
                return;
            }
            if (string.IsNullOrEmpty(txtSaveBackup.Text.Trim()))
            {
                MessageBox.Show("Chưa chọn vị trí lưu file");
                return;
            }
            TrangThai = "Đang thực hiện .... ";
            // On the server machine SQL Server writes the .bak file itself; from another machine
            // the backup is streamed back over the connection and saved locally.
            if (isServer) btBackup.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new RunDelegate(Backup));
            else btBackup.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new RunDelegate(BackupToClien));
        }

        public void Backup()
        {
            // The disk path is resolved by SQL Server on its own machine, which is why this method
            // is queued only when isServer is true.
            string _cmd = string.Format("BACKUP DATABASE {0} TO  DISK =N'{1}' ", QuoteName(cbbDataName.Text.Trim()), QuoteString(txtSaveBackup.Text.Trim()));
            C_Data.ThucThi(_cmd, true, "master");
            txtSaveBackup.Text = "";
            TrangThai = "";
            return;
        }

        public void BackupToClien()
        {
            // Installs a stored procedure from the embedded StoreBackup.sql script into the
            // selected database, runs it, and writes the first column of its first row to the
            // chosen local file through SaveAs.
            string path = txtSaveBackup.Text.Trim();

            Assembly currentAssembly = this.GetType().Assembly;
            Stream stream = currentAssembly.GetManifestResourceStream("Database.Resources.StoreBackup.sql");
            StreamReader streamReader = new StreamReader(stream);
            string sqlCreateStore = streamReader.ReadToEnd();
            C_Data.ThucThi(sqlCreateStore, false, cbbDataName.Text.Trim());

            if (C_Data.openConnection(cbbDataName.Text))
            {
                bool ok = true;
                SqlCommand cmd = new SqlCommand("Backup_ToolDatabase", C_Data.sqlConnection);
                // CommandTimeout is in seconds, so 900000 allows a little over ten days.
                cmd.CommandTimeout = 900000;
                cmd.CommandType = CommandType.StoredProcedure;
                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    SaveAs(dr, path);
                    C_Data.sqlConnection.Close();
                    TrangThai = "";
                    GC.Collect();
                    System.Windows.MessageBox.Show("Thành công!", "Thong bao");
                }
                catch (Exception ex)
                {
                    C_Data.sqlConnection.Close();
                    TrangThai = "";
                    GC.Collect();
                    System.Windows.MessageBox.Show(ex.Message, "Thong bao");
                }

            }


        }

        /// <summary>
        /// Creates the target folder if needed and overwrites any existing file. Only the first
        /// column of the first row is read, as SqlBytes, and copied in 4096-byte chunks, with
        /// offset advancing by each chunk's length until Read returns 0: a 10000-byte value is
        /// written as 4096, 4096 and 1808 bytes. An empty result set leaves an empty file, and
        /// errors are shown rather than thrown.
        /// </summary>
        public void SaveAs(SqlDataReader reader, string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            FileStream fs = new FileStream(path, FileMode.Create);
            try
            {
                if (reader.Read())
                {
                    SqlBytes sb = reader.GetSqlBytes(0);
                    Byte[] buffer = new byte[4096];
                    long offset = 0;
                    long bytes = 0;
                    while ((bytes = sb.Read(offset, buffer, 0, buffer.Length)) > 0)
                    {
                        offset += bytes;
                        fs.Write(buffer, 0, (int)bytes);
                        reader.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Thong bao");
            }
            finally
            {
                reader.Dispose();
                fs.Dispose();
                reader.Close();
                fs.Close();
            }

        }

        /// <summary>
        ///  kiem tra xem có phải là ổ đĩa không?
        /// </summary>
        /// <param name="_path"></param>
        /// <returns></returns>
        private bool CheckDrive(string _path)
        {
            // Accepts a path unless its drive is a network drive; an exception from DriveInfo is
            // shown and also rejects the path.
            try
            {
                DriveInfo drive = new DriveInfo(_path);
                if (drive.DriveType.Equals(DriveType.Network))
                {
                    MessageBox.Show("Đây là ổ đĩa Netword, không thực hiện được", "Error");
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                return false;
            }
            return true;
        }

        private void btchonfile_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the dialog clears the path, while a rejected network-drive pick leaves
            // the previous value unchanged.
            System.Windows.Forms.OpenFileDialog _filedlg = new System.Windows.Forms.OpenFileDialog();
            _filedlg.Filter = "File restore (.bak)|*.bak";
            if (_filedlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string _path = _filedlg.FileName;
                if (!CheckDrive(_path)) return;
                txtFilePathRestore.Text = _path;
            }
            else txtFilePathRestore.Text = "";
        }

        private void btRestore_Click(object sender, RoutedEventArgs e)
        {
            // Each failed check shows a message and returns; the first two also open the matching
            // picker to fill the missing value, but the restore must then be started again.
            if (string.IsNullOrEmpty(txtFilePathRestore.Text.Trim()))
            {
                MessageBox.Show("Chưa chọn file restore (file .bak)!", "Error");
                btchonfile_Click(sender, e);
                return;
            }
            if (string.IsNullOrEmpty(txtFilePathSave.Text.Trim()))
            {
                MessageBox.Show("Chưa chọn vị trí lưu file (file .mdf .ldf)!", "Error");
                btSavefile_Click(sender, e);
                return;
            }
            if (string.IsNullOrEmpty(txtTenBoSolieuRestore.Text.Trim()))
            {
                MessageBox.Show("Chưa đặt tên cho bộ số liệu!", "Error");
                txtTenBoSolieuRestore.Focus();
                return;
            }
            // Name comparison ignores case, so sales and SALES count as the same database.
            if (KiemTraTenBoSoLieu(txtTenBoSolieuRestore.Text.Trim()) == 1)
            {
                MessageBox.Show("Tên bộ số liệu đã có trong database!", "Error");
                txtTenBoSolieuRestore.Focus();
                return;
            }
            // Folder D:\Data and name SALES give D:\Data\SALES.MDF, which is compared, ignoring
            // case, with the FileMDF of each listed database.
            if (KiemTraDuongDanMDF(txtFilePathSave.Text + "\\" + txtTenBoSolieuRestore.Text.Trim() + ".MDF") > 0)
            {
                MessageBox.Show("Tại vị trí này đã có file " + txtTenBoSolieuRestore.Text.Trim() + ".mdf và " + txtTenBoSolieuRestore.Text.Trim() + ".ldf\nVui lòng chọn vị trí lưu file khác hoặc đặt tên bộ số liệu khác", "Error");
                txtTenBoSolieuRestore.Focus();
                return;
            }
            TrangThai = "Đang thực hiện .... ";
            btRestore.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new RunDelegate(Restore));

        }

        /// <summary>
        /// Reads the backup's file list, takes row 0 as the data file and row 1 as the log file,
        /// and moves them to the chosen folder as name.mdf and name.ldf, so the backup must list at
        /// least two files in that order. A null file list means the read failed, and the list is
        /// simply reloaded.
        /// </summary>
        public void Restore()
        {
            string _cmd = string.Format("RESTORE FILELISTONLY FROM DISK='{0}'", QuoteString(txtFilePathRestore.Text.Trim()));
            DataTable dataTable = C_Data.GetDataTable(_cmd, "master");
            if (dataTable == null)
            {
                btLogin_Click(null, null);
                return;
            }
            string name1 = dataTable.Rows[0]["LogicalName"].ToString().Trim();
            string name2 = dataTable.Rows[1]["LogicalName"].ToString().Trim();
            string name_database = txtTenBoSolieuRestore.Text.Trim();
            string path1 = txtFilePathRestore.Text.Trim();
            string path2 = txtFilePathSave.Text.Trim() + "\\" + name_database + ".mdf";
            string path3 = txtFilePathSave.Text.Trim() + "\\" + name_database + ".ldf";


            //Restore database
            _cmd = string.Format("RESTORE DATABASE {0} FROM  DISK =N'{1}' WITH MOVE '{2}' To '{3}', MOVE '{4}' To '{5}'", QuoteName(name_database), QuoteString(path1), QuoteString(name1), QuoteString(path2), QuoteString(name2), QuoteString(path3));
            // Snapshot isolation is switched on for the new database after the restore.
            C_Data.ThucThi(_cmd, true, "master");

            string _cmd2 = "ALTER DATABASE " + QuoteName(name_database) + " SET ALLOW_SNAPSHOT_ISOLATION ON";
            C_Data.ThucThi(_cmd2, false, "master");

            // btLogin_Click only queues Login_ReLoad, so the list refresh runs after this method
            // has cleared the path boxes.
            btLogin_Click(null, null);
            txtFilePathRestore.Text = "";
            txtFilePathSave.Text = "";

        }
        /// <summary>
        /// Returns 1 when a listed database has the same name, ignoring case and surrounding
        /// spaces, else 0.
        /// </summary>
        private int KiemTraTenBoSoLieu(string name_database)
        {
            foreach (C_Data _data in List_database)
            {
                if (_data.Ten.Trim().ToUpper().Equals(name_database.Trim().ToUpper())) return 1;
            }
            return 0;
        }

        private void btSavefile_Click(object sender, RoutedEventArgs e)
        {

            // Cancelling leaves txtFilePathSave empty, which makes btRestore_Click ask for the
            // folder again.
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "Chọn đường dẫn lưu dữ liệu";
            fbd.RootFolder = Environment.SpecialFolder.MyComputer;
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtFilePathSave.Text = fbd.SelectedPath;
            }
            else txtFilePathSave.Text = "";
        }

        /// <summary>
        /// Returns 1 when any listed database's FileMDF equals the given path, ignoring case, else
        /// 0.
        /// </summary>
        private int KiemTraDuongDanMDF(string name_path)
        {
            foreach (C_Data c_Data in List_database)
                if (c_Data.FileMDF.Trim().ToUpper().Equals(name_path.Trim().ToUpper())) return 1;

            return 0;
        }

        private void btSaveBackup_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog _savefiledlg = new System.Windows.Forms.SaveFileDialog();
            _savefiledlg.Filter = "File restore (.bak)|*.bak";
            // Suggests the database name followed by an underscore and the current day, month and
            // four-digit year.
            _savefiledlg.FileName = cbbDataName.Text.Trim() + "_" + DateTime.Now.ToString("ddMMyyyy");
            if (_savefiledlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string _path = _savefiledlg.FileName;
                if (!CheckDrive(_path)) return;
                txtSaveBackup.Text = _path;
            }
            else txtSaveBackup.Text = "";
        }

        /// <summary>
        /// A .mdf already used by a listed database is refused with that database's name; the
        /// lookup runs twice, once for the test and once for the message.
        /// </summary>
        private void btOpenAttack_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.OpenFileDialog _filedlg = new System.Windows.Forms.OpenFileDialog();
            _filedlg.Filter = "File attach (.mdf)|*.mdf";
            if (_filedlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string _path = _filedlg.FileName;
                if (!CheckDrive(_path))
                {
                    txtSaveAttack.Text = "";
                    return;
                }
                if (KiemTraMDFAttackChua(_path) != "")
                {
                    MessageBox.Show("File này của bộ số liệu " + KiemTraMDFAttackChua(_path) + " đang chạy!\nĐề nghị chọn file khác.", "Error!");
                    return;
                }
                else txtSaveAttack.Text = _path;
            }
            else txtSaveAttack.Text = "";
        }

        private void btAttack_Click(object sender, RoutedEventArgs e)
        {
            // Both files and a new, unused name are required before Attach is queued.
            if (txtSaveAttack.Text.Trim() == "")
            {
                MessageBox.Show("Chưa chọn file .mdf!", "Error");
                btOpenAttack_Click(sender, e);
                return;
            }
            if (txtSaveAttackLDF.Text.Trim() == "")
            {
                MessageBox.Show("Chưa chọn file .ldf!", "Error");
                btOpenAttackLDF_Click(sender, e);
                return;
            }
            if (txtTenBoSolieuAttack.Text.Trim() == "")
            {
                MessageBox.Show("Chưa nhập tên Database!", "Error");
                txtTenBoSolieuAttack.Focus();
                return;
            }
            if (KiemTraTenBoSoLieu(txtTenBoSolieuAttack.Text.Trim()) == 1)
            {
                MessageBox.Show("Vui lòng đặt tên khác, tên này đã có!", "Error");
                txtTenBoSolieuAttack.Focus();
                return;
            }

            TrangThai = "Đang thực thi ....";
            btAttack.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new RunDelegate(Attack));
        }

        /// <summary>
        /// Builds one batch that attaches the chosen .mdf and .ldf as a new database only if no
        /// database of that name exists, and turns AUTO_CLOSE off inside the same block. The name
        /// appears as a quoted string in the existence test and as a bracketed identifier in CREATE
        /// and ALTER.
        /// </summary>
        public void Attack()
        {
            string _path = txtSaveAttack.Text.Trim();
            string _pathLDF = txtSaveAttackLDF.Text.Trim();
            string _cmd = "If not Exists (select * from sys.databases where name = '" + QuoteString(txtTenBoSolieuAttack.Text.Trim()) + "') ";
            _cmd += "\n Begin CREATE DATABASE " + QuoteName(txtTenBoSolieuAttack.Text.Trim());
            _cmd += "\n ON ( FILENAME = N'" + QuoteString(_path) + "' ), \n( FILENAME = N'" + QuoteString(_pathLDF) + "' ) FOR ATTACH ";
            _cmd += "\n ALTER DATABASE " + QuoteName(txtTenBoSolieuAttack.Text.Trim()) + " SET AUTO_CLOSE OFF \nEnd ";
            C_Data.ThucThi(_cmd, true, "master");
            // Snapshot isolation is enabled in a separate command after the attach, as in Restore.
            string _cmd2 = "ALTER DATABASE " + QuoteName(txtTenBoSolieuAttack.Text.Trim()) + " SET ALLOW_SNAPSHOT_ISOLATION ON";
            C_Data.ThucThi(_cmd2, false, "master");

            btLogin_Click(null, null);
            txtSaveAttack.Text = "";
            txtSaveAttackLDF.Text = "";
        }

        /// <summary>
        /// Returns the name of the listed database whose FileMDF matches the path, ignoring case,
        /// or an empty string when none does; callers treat empty as free.
        /// </summary>
        public string KiemTraMDFAttackChua(string _path)
        {
            foreach (C_Data dt in List_database)
            {
                if (dt.FileMDF.Trim().ToUpper().Equals(_path.Trim().ToUpper())) return dt.Ten.Trim();
            }
            return "";
        }

        /// <summary>
        /// Same lookup against each entry's FileLDF.
        /// </summary>
        public string KiemTraLDFAttackChua(string _path)
        {
            foreach (C_Data dt in List_database)
            {
                if (dt.FileLDF.Trim().ToUpper().Equals(_path.Trim().ToUpper())) return dt.Ten.Trim();
            }
            return "";
        }

        private void btDelete_Click(object sender, RoutedEventArgs e)
        {
            if (cbbDataName.Text.Trim() == "")
            {
                MessageBox.Show("Không có bộ số liệu để xóa");
                return;
            }
            if (MessageBox.Show("Bạn có chắc chắn xóa bộ dữ liệu : " + cbbDataName.Text.Trim(), "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The confirmation shows the combo box text, but the command uses lbdata_delete,
                // which the selection handler keeps in step. When a session is using the database,
                // it is first switched to single-user, rolling back open transactions, and then
                // dropped.
                string _cmd = string.Format("if exists (SELECT * FROM sys.sysprocesses where DB_NAME(dbid) = '{0}') ALTER DATABASE {1} SET SINGLE_USER WITH ROLLBACK IMMEDIATE \r\nGO\r\n Drop database {2}", QuoteString(lbdata_delete.Text.Trim()), QuoteName(lbdata_delete.Text.Trim()), QuoteName(lbdata_delete.Text.Trim()));
                TrangThai = "Đang thực hiện .... ";
                // This BeginInvoke overload passes _cmd and then the array's single element as
                // ThucThi's two arguments, so the command runs in master and the list is then
                // reloaded.
                btDelete.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new ThucThiDelegate(ThucThi), _cmd, new object[] { "master" });
            }
        }

        private void btDetach_Click(object sender, RoutedEventArgs e)
        {
            if (cbbDataName.Text.Trim() == "")
            {
                MessageBox.Show("Không có bộ số liệu");
                return;
            }
            if (MessageBox.Show("Bạn có chắc chắn loại bỏ bộ dữ liệu : " + cbbDataName.Text.Trim(), "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Same as delete but ends with sp_detach_db, which removes the database from the
                // server and leaves its .mdf and .ldf files on disk.
                string _cmd = string.Format("if exists (SELECT * FROM sys.sysprocesses where DB_NAME(dbid) = '{0}') ALTER DATABASE {1} SET SINGLE_USER WITH ROLLBACK IMMEDIATE \r\nGO\r\n master.dbo.sp_detach_db @dbname = '{2}'", QuoteString(lbdata_detach.Text.Trim()), QuoteName(lbdata_detach.Text.Trim()), QuoteString(lbdata_detach.Text.Trim()));
                TrangThai = "Đang thực hiện .... ";
                btDetach.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new ThucThiDelegate(ThucThi), _cmd, new object[] { "master" });
            }
        }

        private void btCreateUse_Click(object sender, RoutedEventArgs e)
        {
            // A login name and a password are both required before CreateUser is queued.
            if (txtUseSetAddmin.Text.Trim() == "")
            {
                MessageBox.Show("Chưa vào tên đăng nhập!");
                txtUseSetAddmin.Focus();
            }
            else
                if (passwlogin.Password.Trim() == "")
            {
                MessageBox.Show("Chưa vào mật khâu!");
                passwlogin.Focus();
            }
            else
            {
                TrangThai = "Đang thực hiện .... ";
                btCreateUse.Dispatcher.BeginInvoke((DispatcherPriority.SystemIdle), new RunDelegate(CreateUser));
            }
        }

        /// <summary>
        /// Builds a script run inside one user database: it recreates the database user for the
        /// login, makes sure a db_fast role exists with EXECUTE, SELECT, DELETE, INSERT and UPDATE,
        /// adds the user to it and to the bulkadmin server role, then grants two server permissions
        /// from master. It then recreates the user in model and in tempdb, where it also gets
        /// db_owner; the batch ends in tempdb.
        /// </summary>
        public string StringPhanQuyenUser(string ten_user)
        {
            string _ten = QuoteName(ten_user);
            string _tenChuoi = QuoteString(ten_user);
            //Tạo quyền lòng
            string _strcmd = "";
            // Dropping an existing user first lets the script run again for the same login without
            // a duplicate-user error.
            _strcmd += string.Format("\nIF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'{0}') ", _tenChuoi);
            _strcmd += "\nBegin ";
            _strcmd += string.Format("\nDROP USER {0}", _ten);
            _strcmd += "\nEnd ";
            _strcmd += string.Format("\nCREATE USER {0} FOR LOGIN {1} ", _ten, _ten);
            _strcmd += "\nIF DATABASE_PRINCIPAL_ID('db_fast') IS NULL ";
            _strcmd += "\nBegin ";
            _strcmd += "\nCREATE ROLE db_fast ";
            _strcmd += "\nEnd ";
            _strcmd += "\nGRANT EXECUTE,SELECT,DELETE,INSERT,UPDATE TO db_fast ";
            _strcmd += string.Format("\nexec sp_addrolemember 'db_fast','{0}'", _tenChuoi);
            _strcmd += string.Format("\nexec sp_addsrvrolemember '{0}', 'bulkadmin'", _tenChuoi);
            // USE switches the rest of the batch to master, where the server-level grants are
            // made.
            _strcmd += "\nUSE master ";
            _strcmd += string.Format("\nGRANT ALTER TRACE TO {0} ", _ten);
            _strcmd += string.Format("\nGRANT VIEW SERVER STATE TO {0} ", _ten);

            //user for model
            _strcmd += "\nUSE model ";
            // model is the template for databases created later, so a user added here is carried
            // into them.
            _strcmd += string.Format("\nIF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'{0}') ", _tenChuoi);
            _strcmd += "\nBegin ";
            _strcmd += string.Format("\nDROP USER {0}", _ten);
            _strcmd += "\nEnd ";
            _strcmd += string.Format("\nCREATE USER {0} FOR LOGIN {1}", _ten, _ten);

            //user for tempdb
            _strcmd += "\nUSE tempdb ";
            _strcmd += string.Format("\nIF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'{0}') ", _tenChuoi);
            _strcmd += "\nBegin ";
            _strcmd += string.Format("\nDROP USER {0}", _ten);
            _strcmd += "\nEnd ";
            _strcmd += string.Format("\nCREATE USER {0} FOR LOGIN {1}", _ten, _ten);
            _strcmd += string.Format("\nEXEC SP_ADDROLEMEMBER N'db_owner', N'{0}'", _tenChuoi);
            return _strcmd;
        }

        /// <summary>
        /// Looks the login up in syslogins and creates it only when GetDataTable returns null for
        /// that lookup. In limited mode the login is created in master and StringPhanQuyenUser's
        /// script runs in every listed database; otherwise the login is created and added to
        /// sysadmin. Exceptions are shown and the status is cleared.
        /// </summary>
        public void CreateUser()
        {
            try
            {


                string _strcmd = "";
                _strcmd = string.Format("select loginname from master.dbo.syslogins where name = '{0}' ", QuoteString(txtUseSetAddmin.Text.Trim()));
                DataTable _dt = C_Data.GetDataTable(_strcmd, "master");
                bool check = false;
                if (_dt != null)
                {
                    check = true;
                }


                if (check == false)
                {

                    _strcmd = string.Format("\nCreate Login {0} With Password = '{1}', CHECK_POLICY = OFF ", QuoteName(txtUseSetAddmin.Text.Trim()), QuoteString(passwlogin.Password.Trim()));


                    //Tạo quyền lòng
                    if (radiogioihan.IsChecked == true)
                    {

                        string ten_user = txtUseSetAddmin.Text.Trim();
                        int count = List_database.Count;
                        string _strcmd2 = "";
                        if (count > 0)
                        {
                            C_Data.ThucThi(_strcmd, false, "master");
                            for (int i = 0; i < count; i++)
                            {
                                string string_use_database = ((C_Data)List_database[i]).Ten.Trim();

                                // Only the last database's script is run with true as the second
                                // argument; with no databases, the login command alone gets true.
                                if (i < count - 1)
                                {
                                    _strcmd2 = StringPhanQuyenUser(ten_user);
                                    C_Data.ThucThi(_strcmd2, false, string_use_database);
                                }

                                else
                                {
                                    _strcmd2 = StringPhanQuyenUser(ten_user);
                                    C_Data.ThucThi(_strcmd2, true, string_use_database);
                                }

                            }
                        }
                        if (count == 0)
                        {
                            C_Data.ThucThi(_strcmd, true, "master");
                        }

                    }
                    else
                    {
                        _strcmd = string.Format("\nCreate Login {0} With Password = '{1}', CHECK_POLICY = OFF ", QuoteName(txtUseSetAddmin.Text.Trim()), QuoteString(passwlogin.Password.Trim()));
                        _strcmd += string.Format("\n Exec sp_addsrvrolemember '{0}', 'sysadmin'", QuoteString(txtUseSetAddmin.Text.Trim()));
                        C_Data.ThucThi(_strcmd, true, "master");
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("Tên đăng nhập này đã có!", "Thong bao");
                }
                TrangThai = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                TrangThai = "";
            }

        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a database list is loaded.
            if (!(cbbDataName.Items.Count > 0)) return;
            try
            {
                Uri xuri = ((Hyperlink)sender).NavigateUri;
                string _path = xuri.LocalPath;
                // Lay duong dan truc tiep.
                string[] _temp_check = _path.Split('\\');
                // Cuts the last path segment and keeps the trailing backslash: C:\Data\SALES.mdf
                // loses SALES.mdf (9 characters) and becomes C:\Data\.
                _path = _path.Substring(0, (_path.Length - _temp_check[_temp_check.Count() - 1].Length));

                // The folder is handed to Process.Start; errors such as a missing folder are shown
                // in a message box.
                Process proc = new Process();
                proc.StartInfo.FileName = _path;
                proc.Start();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error!");

            }
        }


        /// <summary>
        /// Mirror of btOpenAttack_Click for the .ldf file, checked against each entry's FileLDF.
        /// </summary>
        private void btOpenAttackLDF_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog _filedlg = new System.Windows.Forms.OpenFileDialog();
            _filedlg.Filter = "File attach (.ldf)|*.ldf";
            if (_filedlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string _path = _filedlg.FileName;
                if (!CheckDrive(_path))
                {
                    txtSaveAttackLDF.Text = "";
                    return;
                }
                if (KiemTraLDFAttackChua(_path) != "")
                {
                    MessageBox.Show("File này của bộ số liệu " + KiemTraLDFAttackChua(_path) + " đang chạy!\nĐề nghị chọn file khác.", "Error!");
                    return;
                }
                else txtSaveAttackLDF.Text = _path;
            }
            else txtSaveAttackLDF.Text = "";
        }


        /// <summary>
        /// Runs the whole RichTextBox text as one query in the selected database and opens a
        /// FrmQuery window for each returned table. The success message appears only when the
        /// DataSet has no tables, as for an UPDATE; a null DataSet shows nothing.
        /// </summary>
        private void btQuery_Click(object sender, RoutedEventArgs e)
        {
            bool _kt = true;

            TextRange _textRange = new TextRange(rtxtQuery.Document.ContentStart, rtxtQuery.Document.ContentEnd);

            if (_textRange.Text.Trim() == "") return;
            DataSet _ds = C_Data.GetDataQuery(_textRange.Text, cbbDataName.Text);
            if (_ds != null)
            {
                foreach (DataTable _dt in _ds.Tables)
                {
                    _kt = false;
                    FrmQuery _Frmquery = new FrmQuery();
                    _Frmquery.Tb = _dt;
                    _Frmquery.Show();
                }
                if (_kt) MessageBox.Show("Thành công", "Thong bao!");
            }
        }


        #endregion


        #region All button hyper function
        /// <summary>
        /// Each of these handlers opens a separate tool window without waiting for it to close.
        /// </summary>
        private void Hyperlink_Click_ChangeSize(object sender, RoutedEventArgs e)
        {
            FrmSetSizeField _ThayDoiSize = new FrmSetSizeField();
            _ThayDoiSize.Title = @"Thay đổi số ký tự nhập tối đa của một trường ";
            _ThayDoiSize.Show();
        }
        private void CreateUserAdmin(object sender, RoutedEventArgs e)
        {
            CreateUserLogin _AddUser = new CreateUserLogin();
            _AddUser.Title = @"Tạo user đăng nhập vào chương trình với mật khẩu là ""frd2""";
            _AddUser.Show();
        }

        private void EditViewProc(object sender, RoutedEventArgs e)
        {
            AlterViewStore _AlterObject = new AlterViewStore();
            _AlterObject.Title = @"Chỉnh sửa VIEW/PROC";
            _AlterObject.Show();
        }
        private void AnHienMenu(object sender, RoutedEventArgs e)
        {
            AnHienMenu _AnHienMenu = new AnHienMenu();
            _AnHienMenu.Title = @"Hiện menu chuẩn cho các phiên bản sản xuất, thương mại, dịch vụ, xây lắp";
            _AnHienMenu.Show();
        }

        private void SetDmtk_15_48(object sender, RoutedEventArgs e)
        {
            DMTK_15_48 _DMTK_15_48 = new DMTK_15_48();
            _DMTK_15_48.Title = @"Tạo danh mục tài khoản theo quyết định 15 hoặc quyết định 48";
            _DMTK_15_48.Show();
        }
        private void TableToScript(object sender, RoutedEventArgs e)
        {
            TableToScript _TableToScript = new TableToScript();
            _TableToScript.Title = @"Tạo file .sql chứa dữ liệu của Table";
            _TableToScript.Show();
        }

        private void RunScript(object sender, RoutedEventArgs e)
        {
            RunScript _RunScript = new RunScript();
            _RunScript.Title = @"Chạy file .sql";
            _RunScript.Show();
        }        

        private void ChangeWsId(object sender, RoutedEventArgs e)
        {
            ChangeWsId _formChangeWsId = new ChangeWsId();
            _formChangeWsId.Show();
        }


        private void ReplaceTextReport(object sender, RoutedEventArgs e)
        {
            ReplaceTextReport _FormReplaceTextReport = new ReplaceTextReport();
            _FormReplaceTextReport.Show();
        }

        /// <summary>
        /// Reads an embedded text resource named Database.Resources. plus the given name; when no
        /// resource has that name, GetManifestResourceStream returns null and the StreamReader
        /// constructor throws ArgumentNullException.
        /// </summary>
        private string GetStringFile(string _QD)
        {
            Assembly currentAssembly = this.GetType().Assembly;
            Stream stream = currentAssembly.GetManifestResourceStream("Database.Resources." + _QD.Trim());
            StreamReader streamReader = new StreamReader(stream);
            return streamReader.ReadToEnd();
        }

        private void IncreasePerformance(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing runs without a selected database.
                if (!string.IsNullOrEmpty(cbbDataName.Text.Trim()))
                {
                    string sqlString = GetStringFile("PerformanceSQL.sql");
                    // Batches are split on a GO that starts a line after CRLF; a GO preceded only
                    // by LF stays inside its batch.
                    string[] sqlArray = sqlString.Split(new string[] { "\r\nGO" }, StringSplitOptions.None);

                    foreach (string sql in sqlArray)
                    {
                        // The connection is reopened for each batch, and every batch runs in
                        // master. When it cannot be opened, the script stops and the error is
                        // shown.
                        if (C_Data.openConnection("master"))
                        {
                            // Every @dbname in the batch becomes the selected name as a quoted
                            // literal, e.g. O'Hara becomes 'O''Hara'.
                            string _strSql = sql.Replace("@dbname", "'" + QuoteString(cbbDataName.Text.Trim()) + "'");
                            SqlCommand cmd = new SqlCommand(_strSql, C_Data.sqlConnection);
                            // CommandTimeout is in seconds, so 6000 allows 100 minutes per batch.
                            cmd.CommandTimeout = 6000;
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            throw new InvalidOperationException("Không mở được kết nối tới master");
                        }
                    }
                    MessageBox.Show("Hoàn thành!");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Builds one EXEC for a data-clearing procedure: the version FK11 picks the FK11
        /// procedures and any other value the FA11 ones, while the radio buttons choose clearing by
        /// year, with three 0/1 flags, or by unit code. The year is parsed in both modes, so a
        /// non-numeric year stops either one and shows the exception.
        /// </summary>
        private void btnXoaSL_Click(object sender, RoutedEventArgs e)
        {
            string _strsql_ctxoa = "";
            string _phienban = "";
            int _xoa_ct = 0;
            int _xoa_dm = 0;
            int _xoa_sd = 0;
            int _nam = 0;

            try
            {
                _nam = Convert.ToInt32(txtNamXoaSL.Text.Trim());
                _phienban = cbbPhienBan.Text.ToString().Trim().ToUpper();

                if (chkXoaCT.IsChecked == true)
                {
                    _xoa_ct = 1;
                }
                else
                {
                    _xoa_ct = 0;
                }

                if (chkXoaDM.IsChecked == true)
                {
                    _xoa_dm = 1;
                }
                else
                {
                    _xoa_dm = 0;
                }
                if (chkXoaSD.IsChecked == true)
                {
                    _xoa_sd = 1;
                }
                else
                {
                    _xoa_sd = 0;
                }

                // With FK11, clearing by year and only the first checkbox ticked, the command is
                // EXEC ZapDataFK11 @nam=<year>, @xoa_ct=1, @xoa_sd=0, @xoa_dm=0.
                if (_phienban.Equals("FK11"))
                {
                    if (rdoXoaNam.IsChecked == true)
                    {
                        _strsql_ctxoa = string.Format("EXEC ZapDataFK11 @nam={0}, @xoa_ct={1}, @xoa_sd={2}, @xoa_dm={3}", _nam, _xoa_ct, _xoa_sd, _xoa_dm);
                    }
                    else if (rdoXoaDvcs.IsChecked == true)
                    {
                        _strsql_ctxoa = string.Format("EXEC ZapDataFK11_dvcs @ma_dvcs=N'{0}'", QuoteString(txtDvcsXoaSL.Text.Trim().ToUpper()));
                    }
                }
                else
                {
                    if (rdoXoaNam.IsChecked == true)
                    {
                        _strsql_ctxoa = string.Format("EXEC ZapDataFA11 @nam={0}, @xoa_ct={1}, @xoa_sd={2}, @xoa_dm={3}", _nam, _xoa_ct, _xoa_sd, _xoa_dm);
                    }
                    else if (rdoXoaDvcs.IsChecked == true)
                    {
                        _strsql_ctxoa = string.Format("EXEC ZapDataFA11_dvcs @ma_dvcs=N'{0}'", QuoteString(txtDvcsXoaSL.Text.Trim().ToUpper()));
                    }

                }
                // The procedures are installed only after the user confirms, and the command then
                // runs in the selected database.
                if (MessageBox.Show("Bạn có chắc muốn thực hiện chức năng này. Vui lòng backup trước khi thực hiện!", "Database", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    CreateStoreXoaSL();
                    C_Data.ThucThi(_strsql_ctxoa, true, cbbDataName.Text.Trim());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void cbbPhienBan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Installs all four clearing procedures into the selected database from embedded scripts,
        /// batch by batch, whatever version is chosen. Each script is split on CRLF GO as in
        /// IncreasePerformance, and every batch is run with false as the second argument to
        /// C_Data.ThucThi.
        /// </summary>
        public void CreateStoreXoaSL()
        {
            if (!string.IsNullOrEmpty(cbbDataName.Text.Trim()))
            {

                string sqlString = GetStringFile("SQLXoaSoLieuFK11.sql");
                string[] sqlArray = sqlString.Split(new string[] { "\r\nGO" }, StringSplitOptions.None);

                foreach (string sql in sqlArray)
                {
                    C_Data.ThucThi(sql, false, cbbDataName.Text.Trim());
                }
            }


            if (!string.IsNullOrEmpty(cbbDataName.Text.Trim()))
            {
                string sqlString = GetStringFile("SQLXoaSoLieuFK11_dvcs.sql");
                string[] sqlArray = sqlString.Split(new string[] { "\r\nGO" }, StringSplitOptions.None);

                foreach (string sql in sqlArray)
                {
                    C_Data.ThucThi(sql, false, cbbDataName.Text.Trim());
                }
            }

            if (!string.IsNullOrEmpty(cbbDataName.Text.Trim()))
            {

                string sqlString = GetStringFile("SQLXoaSoLieuFA11.sql");
                string[] sqlArray = sqlString.Split(new string[] { "\r\nGO" }, StringSplitOptions.None);

                foreach (string sql in sqlArray)
                {
                    C_Data.ThucThi(sql, false, cbbDataName.Text.Trim());
                }
            }


            if (!string.IsNullOrEmpty(cbbDataName.Text.Trim()))
            {
                string sqlString = GetStringFile("SQLXoaSoLieuFA11_dvcs.sql");
                string[] sqlArray = sqlString.Split(new string[] { "\r\nGO" }, StringSplitOptions.None);

                foreach (string sql in sqlArray)
                {
                    C_Data.ThucThi(sql, false, cbbDataName.Text.Trim());
                }
            }
        }

        #endregion

    }
}
