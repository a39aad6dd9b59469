namespace SmInstall
{
    using System;
    using System.Windows;
    using DalnoLio;
    using System.IO;
    using System.Data.SqlClient;
    using System.Linq;
    using Infragistics.Windows.Editors;
    public partial class FormLoc : FormList
    {
        /// <summary>
        /// Set only after Update succeeds; OnClosing refuses to close the window while it is false.
        /// </summary>
        public bool IsOK = false;
        public FormLoc()
        {
            this.InitializeComponent();
        }
        void Form_Loaded(object sender, RoutedEventArgs e)
        {
            FillLists();
            cboHTSS.Focus();
        }

        /// <summary>
        /// Fills the four lists whose values Update turns into folders: the circulars from dmttqd
        /// (StartUp.dt: code in its first column, name in its second, circular 200 first as MsgText
        /// reads it), the bookkeeping forms from the folders under Install\HTSS, and yes (1) or
        /// no (0) for the two sub-account choices.
        /// </summary>
        private void FillLists()
        {
            cboTT.ItemsSource = StartUp.dt.DefaultView;
            cboTT.ValuePath = StartUp.dt.Columns[0].ColumnName;
            cboTT.DisplayMemberPath = StartUp.dt.Columns[1].ColumnName;
            string htss = Path.Combine(Sys.Env.AppPath, "Install", "HTSS");
            cboHTSS.ItemsSource = Directory.Exists(htss) ? Directory.GetDirectories(htss).Select(Path.GetFileName).ToArray() : new string[0];
            foreach (XamComboEditor cbo in new[] { cboChiaTk, cboPsNt })
                cbo.ItemsSource = new[] { new ComboBoxDataItem("1", this.IsVie ? "Có" : "Yes"), new ComboBoxDataItem("0", this.IsVie ? "Không" : "No") };
            foreach (XamComboEditor cbo in new[] { cboHTSS, cboTT, cboChiaTk, cboPsNt })
                cbo.SelectedIndex = 0;
        }

        /// <summary>
        /// The dialog cannot be dismissed until a choice has been applied, so the setup step is
        /// never skipped by closing the window.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (this.IsOK == false)
            {
                e.Cancel = true;
                ExMessageBox.Show("Chưa chọn danh mục tài khoản và hình thức sổ sách kế toán"
                   , MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
            }
            else
                base.OnClosing(e);
        }

        private void btnNhan_Click(object sender, RoutedEventArgs e)
        {
            if (!Update())
                return;
            this.IsOK = true;
            // Hidden rather than closed, so ShowDialog returns with IsOK already true before the
            // confirmation message appears.
            this.Hide();
            ExMessageBox.Show(this.MsgText, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
        }
        private string MsgText
        {
            get
            {
                if (this.IsVie == false)
                    return "Accounting regime information has been updated.";
                else
                {
                    string msg = "Đã cập nhật xong danh mục tài khoản và sổ sách báo cáo theo ";
                    // Index 0 of cboTT is treated as circular 200; every other index reports 133.
                    msg += (cboTT.SelectedIndex == 0 ? "thông tư 200" : "thông tư 133") + ".";
                    msg += "\n - " + cboChiaTk.Text.ToString().Trim();
                    msg += " chia tiểu khoản theo dõi ts, nv ngắn hạn, dài hạn.";
                    msg += "\n - " + cboPsNt.Text.ToString().Trim();
                    msg += " chia tiểu khoản theo dõi phát sinh ngoại tệ.";
                    return msg;
                }
            }
        }

        /// <summary>
        /// Returns false when the Install folder is missing or any step fails; errors are shown
        /// to the user.
        /// </summary>
        private bool Update()
        {
            try
            {
                //Thư mục cha
                string path = Path.Combine(Sys.Env.AppPath, "Install");

                if (!Directory.Exists(path))
                {
                    if (this.IsVie)
                        ExMessageBox.Show(
                            String.Format(@"Thư mục '{0}' không tồn tại.", path)
                            , MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                    else
                        ExMessageBox.Show(
                            String.Format(@"Directory '{0}' is not existed.", path)
                            , MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                    return false;
                }

                //Thư mục trong root hiện ra nên update trước
                this.UpdateDir(Path.Combine(path, String.Format("{0}", cboTT.Value)));
                this.UpdateDir(this.GetDetailPath(path));
                this.UpdateDir(Path.Combine(path, "HTSS", String.Format("{0}", cboHTSS.Value)));
                this.UpdateDir(path);
            }
            catch (Exception ex)
            {
                if (StartUp.IsDebug)
                    MessageBox.Show(ex.Message);
                else
                    ExMessageBox.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                return false;
            }
            return true;
        }
        private string GetDetailPath(string root)
        {
            // The variant folder name joins both option values, e.g. values "1" and "0" give
            // Install/<regulation>/10.
            string path = Path.Combine(root, String.Format("{0}", cboTT.Value));
            path = Path.Combine(path, string.Format("{0}{1}", cboChiaTk.Value, cboPsNt.Value));
            return path;
        }
        /// <summary>
        /// A missing folder is skipped silently. Files run in the order GetFiles returns them, and
        /// the first failing script stops the rest; its error, with the file name, goes to Update.
        /// </summary>
        private void UpdateDir(string path)
        {
            string file = "";
            try
            {
                if (!Directory.Exists(path))
                    return;

                DirectoryInfo di = new DirectoryInfo(path);

                FileInfo[] lstFile = di.GetFiles("*.sql", SearchOption.TopDirectoryOnly);

                foreach (FileInfo item in lstFile)
                {
                    file = item.FullName;
                    string cmdText = File.ReadAllText(file);
                    // Each file is sent whole as one command, so scripts must not rely on batch
                    // separators.
                    Sql.ExcuteNonQuery(new SqlCommand(cmdText), !StartUp.IsDebug);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("File: {0}\n\n{1}", file, ex.Message), ex);
            }
        }
    }
}
