/*
 * A WPF feedback window collects a failure category, a rich-text description, contact fields and
 * an optional attachment, then records the report and mails it. The Loaded handler first reads the
 * factory name, the recipient label and the user's mail rows from SQL. Sending, by button or
 * Alt+G, runs CheckInput and then SendFeedback. SendFeedback calls AddTransaction, which gets a
 * transaction id, uploads the attachment by FTP and inserts the record, and then mails each CC
 * address a message from CreateMessage and BuildBody. strFactory and uploadedFileName are state
 * shared between these steps, and the preview path turns hashes of the factory name and a random
 * key into a URL.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using System.Data;
using DalnoLio;
using System.Data.SqlClient;
using GarriLio;
using System.Net.Mime;
using System.Data.SqlTypes;
using TallaVia.Properties;


namespace TallaVia
{
    public partial class frmFeedBack : DalnoLio.Form
    {
        #region Property
        /// <summary>
        /// Registered under the name "description" with an empty-string default; the description
        /// property below reads and writes it through GetValue and SetValue.
        /// </summary>
        public static DependencyProperty DesProperty = DependencyProperty.Register("description", typeof(string), typeof(frmFeedBack), new UIPropertyMetadata(""));

        public string description
        {
            get { return (string)GetValue(DesProperty); }
            set { SetValue(DesProperty, value); }
        }
        #endregion

        /// <summary>A new feedback window each time (a closed window cannot be shown again).</summary>
        internal static frmFeedBack NewInstance { get { return new frmFeedBack(); } }

        /// <summary>
        /// Built once in the constructor from settings. It is null when the Port setting is neither
        /// 1 nor 2, and SendFeedback uses it as it stands.
        /// </summary>
        private SmtpClient smtpClient;
        private FrmWaiting waiting;
        private string strPassword;
        private string strUrl;
        /// <summary>
        /// Menu id the constructor passes to StartupBase.GetMenuName to set the window title.
        /// </summary>
        private string strMenu_Id = "IT002003";
        private string strFactory = string.Empty;
        private string strMa_mien = string.Empty;
        /// <summary>
        /// Cryptographic generator that feeds NextIndex, which PadString uses for the random file
        /// prefix and the preview key.
        /// </summary>
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        /// <summary>
        /// Filled by BuildBody from the first checked failure option and written into the mail
        /// body.
        /// </summary>
        private string strFailureType = string.Empty;
        private string strDefaultDate = Constant.DefaultDate;
        /// <summary>
        /// Set by AddTransaction to the stored attachment name, for example "aB3xZ||report.pdf",
        /// and read later by BuildBody for the notes cell.
        /// </summary>
        private string uploadedFileName = string.Empty;
        /// <summary>
        /// Set in the Loaded handler. ShowPreview uses it as the Cc value when SenderBox is blank.
        /// </summary>
        private string strDefaultEmail = string.Empty;
        /// <summary>
        /// Set when Escape goes down inside this window. The key-up handler then closes the window,
        /// so the close happens on release.
        /// </summary>
        private bool ESCWasDown = false;

        public frmFeedBack()
        {
            InitializeComponent();

            // PingTest only checks that a DNS name resolves. On failure the message is shown and
            // the close waits until Loaded, so the rest of the constructor still runs first.
            if (!PingTest())
            {
                ExMessageBox.Show(-1, "Máy bạn không thể gửi mail vì bị chặn port 587. Bạn vui lòng liên lạc IT xác nhận, nếu cần in form này ra giấy ký Phòng IT IT XAC NHAN, lam cong van trinh xin mo , gui cho IT mail,sau do Gui mail cho ky thuat Northwind xac nhan. Cảm ơn", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Loaded += (s, e) => Close();
            }

             // Secret part of the SHA-1 input that ShowPreview builds together with the factory
             // hash and a random key.
             strPassword = "<SIGNING_SECRET>";
             strUrl = Settings.Default.PreviewUrl;
            // The Port setting is a provider code, not a port number: 1 gives the GMail host on
            // port 25, 2 gives the Outlook host on port 587.
            smtpClient = CreateSmtpClient(Settings.Default.Username, Settings.Default.Password, Settings.Default.Port);

            Title = StartupBase.GetMenuName(strMenu_Id);

            // The Loaded handler fills strFactory, strMa_mien and strDefaultEmail, which the send
            // and preview paths read later.
            this.Loaded += new RoutedEventHandler(TallaVia_0_Loaded);
        }

        private void txtContent_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt+Enter puts a line break into the TextBox in place of the selection. Marking the
            // key handled keeps Enter from being processed any further.
            if ((Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) && Keyboard.IsKeyDown(Key.Return))
            {
                TextBox textBox = sender as TextBox;

                textBox.SelectedText = Environment.NewLine;

                textBox.CaretIndex = textBox.SelectionStart + 1;

                textBox.SelectionLength = 1;

                e.Handled = true;
            }
        }

        private void btnGui_Click(object sender, RoutedEventArgs e)
        {
            // SendFeedback runs only when every check in CheckInput passes.
            if (CheckInput())
                SendFeedback();
        }


        private void btnDong_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks run in a fixed order: failure option, description, attachment path, sender,
        /// recipient present, recipient well formed, note. The first failure shows its message,
        /// focuses the control and returns false.
        /// </summary>
        private bool CheckInput()
        {
            if (OptionOne.IsChecked == false && OptionTwo.IsChecked == false && OptionThree.IsChecked == false && OptionFour.IsChecked == false)
            {

                MessageBoxResult res = ExMessageBox.Show(11, "vUI LÒNG CHỌN 1 LỖI", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                OptionOne.Focus();
                return false;
            }
            // Text of the whole rich-text document, trimmed, so a description of only spaces or
            // blank lines counts as empty.
            string content = new TextRange(ContentEditor.Document.ContentStart, ContentEditor.Document.ContentEnd).Text.Trim();
            if (content == string.Empty)
            {
                MessageBoxResult res = ExMessageBox.Show(20, "Vui lòng mô tả lỗi chi tiết", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                ContentEditor.Focus();
                return false;
            }

            // A blank path means no attachment. Only a path that is not blank and names a missing
            // file fails this check.
            if (FilePathBox.Text != "" && !File.Exists(FilePathBox.Text))
            {
                MessageBoxResult res = ExMessageBox.Show(21, string.Format(Properties.Resources.KiemTra_CCEmail, Path.GetFileName(FilePathBox.Text)), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                FilePathBox.Focus();
                return false;
            }

            if (string.IsNullOrEmpty(SenderBox.Text.Trim()))
            {
                MessageBoxResult res = ExMessageBox.Show(12, Properties.Resources.KiemTra_CauHinhPC, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                SenderBox.Focus();
                return false;
            }

            if (string.IsNullOrEmpty(RecipientBox.Text.Trim()))
            {
                ExMessageBox.Show(13, Properties.Resources.KiemTra_TenNguoiGui, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                RecipientBox.Focus();
                return false;
            }

            try
            {
                // The MailAddress constructor throws on a malformed address. Any exception here
                // counts as invalid input, and the untrimmed text is what gets parsed.
                MailAddress m = new MailAddress(RecipientBox.Text);
            }
            catch
            {
                MessageBoxResult res = ExMessageBox.Show(40, Properties.Resources.KiemTra_Email, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                RecipientBox.Focus();
                return false;
            }

            if (string.IsNullOrEmpty(NoteBox.Text.Trim()))
            {
                ExMessageBox.Show(14, Properties.Resources.KiemTra_Dienthoai, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                NoteBox.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the provider code to a host and port. For example, code 2 becomes
        /// CreateSmtpClient(user, pw, Constant.OutlookUrl, 587). Any other code returns null.
        /// </summary>
        private static SmtpClient CreateSmtpClient(string username, string password, int port)
        {
            switch (port)
            {
                case 1:
                    return CreateSmtpClient(username, password, Constant.GMailUrl, 25);
                case 2:
                    return CreateSmtpClient(username, password, Constant.OutlookUrl, 587);
                default:
                    return null;
            }
        }

        /// <summary>
        /// SSL is on, delivery goes over the network, and the explicit credentials replace the
        /// default Windows credentials.
        /// </summary>
        private static SmtpClient CreateSmtpClient(string username, string password, string url, int port)
        {
            SmtpClient client = new SmtpClient();

            client.Port = port;
            client.Host = url;
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.UseDefaultCredentials = false;
            client.Credentials = new System.Net.NetworkCredential(username, password);

            return client;
        }

        /// <summary>
        /// Builds one message for a single recipient. The sender is the Username setting, and
        /// DisplayName falls back to Username when blank; the Loaded handler normally sets
        /// DisplayName to strFactory.
        /// </summary>
        private MailMessage CreateMessage(string to)
        {
            if (string.IsNullOrEmpty(Settings.Default.DisplayName))
                Settings.Default.DisplayName = Settings.Default.Username;

            MailAddress from = new MailAddress(Settings.Default.Username, Settings.Default.DisplayName, Encoding.UTF8);
            MailAddress toAddress = new MailAddress(to);
            MailMessage message = new MailMessage(from, toAddress);

            message.ReplyTo = from;
            message.SubjectEncoding = Encoding.UTF8;

            // The subject is the recipient-box text followed directly by the factory name, with no
            // separator.
            message.Subject = String.Concat(RecipientBox.Text, strFactory);

            // The subject is sent as UTF-8 and the HTML body as UTF-16 (Encoding.Unicode).
            message.BodyEncoding = Encoding.Unicode;

            message.IsBodyHtml = true;

            // BuildBody runs again for each message, so every recipient gets a body built from the
            // form at the moment it is sent.
            message.Body = BuildBody();

            return message;
        }

        private String BuildBody()
        {
            // The first checked option in this order supplies the failure-type text; strFailureType
            // keeps its previous value when none is checked.
            if (OptionOne.IsChecked == true) strFailureType = OptionOne.Content.ToString();
            else if (OptionTwo.IsChecked == true) strFailureType = OptionTwo.Content.ToString();
            else if (OptionThree.IsChecked == true) strFailureType = OptionThree.Content.ToString();
            else if (OptionFour.IsChecked == true) strFailureType = OptionFour.Content.ToString();
            // The notes cell stays empty unless an attachment path was given. With an attachment
            // it holds fixed text, the HTML-encoded stored file name and
            // Constant.AttachmentSuffix, and that suffix goes in without encoding.
            string CC = "";

            if (!string.IsNullOrEmpty(FilePathBox.Text)) CC = string.Concat("Mời bạn đồng ý để gửi mail cho những người nhận dưới đây!", WebUtility.HtmlEncode(uploadedFileName), Constant.AttachmentSuffix);

            // One table row per field. Every value taken from the form or settings is
            // HTML-encoded, so text such as "<b>" or "&" shows literally and can't change the
            // markup.
            string sContentMail = String.Concat("<table class=\"ContenGMail\" style=\"width: 100%;height: 130px;font-size:11px;font-weight:bold\"><tr><td><Label style=\"width: 16%;\">Account:</Label><Label style=\"width: 84%;\">", WebUtility.HtmlEncode(strFactory),
                                           "</Label></td></tr><tr><td><Label>IP:</Label><Label>", WebUtility.HtmlEncode(SenderBox.Text.Trim()),
                                           "</Label></td></tr><tr><td><Label>Email:</Label><Label>", WebUtility.HtmlEncode(RecipientBox.Text.Trim()),
                                           "</Label></td></tr><tr><td><Label>Name:</Label><Label>", WebUtility.HtmlEncode(TitleBox.Text.Trim()),
                                           "</Label></td></tr><tr><td><Label>Phone:</Label><Label>", WebUtility.HtmlEncode(NoteBox.Text.Trim()),
                                           "</Label></td></tr><tr><td><Label style=\"width: 52%;\">Send from:</Label><Label>", WebUtility.HtmlEncode(StartupBase.Menu_Id),
                                           "</Label></td></tr><tr><td><Label style=\"width: 52%;\">Failure type: </Label><Label style=\"width: 48%;\">", WebUtility.HtmlEncode(strFailureType),
                                           "</Label></td></tr><tr><td><Label style=\"width: 52%;\">Subject:</Label><Label>", WebUtility.HtmlEncode(new TextRange(ContentEditor.Document.ContentStart, ContentEditor.Document.ContentEnd).Text.Trim()),
                                           "</Label></td></tr><tr><td><Label>Notes:</Label><Label>", CC, "</Label></td></tr></table>");

            return sContentMail;
        }

        private void SendFeedback()
        {

            // The waiting window steps through progress values 100 and 150 (upload in
            // AddTransaction), 500 (record saved) and 600 (mail done).
            waiting = new FrmWaiting(600);
            waiting.SetMessage("Đang Gửi Mail Chờ Xíu Nhe! ");
            waiting.Show();

            {
                try
                {
                    double p = 0;
                    // The transaction is logged, and any file uploaded, before any mail goes out.
                    // This order matters because AddTransaction sets uploadedFileName, which BuildBody
                    // later writes into each message. If logging or the upload throws, no mail is
                    // sent and the catch below reports the error.
                    AddTransaction();
                    p = 500;
                    waiting.SetProgress(p);
                    // Mail is sent only when both the Username and CCUser settings are non-blank.
                    // Otherwise this step is skipped and success is still reported.
                    if (Settings.Default.Username.Trim() != string.Empty && Settings.Default.CCUser.Trim() != string.Empty)
                    {
                        string[] mailAddresses = Settings.Default.CCUser.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var address in mailAddresses)
                        {
                            MailMessage message = CreateMessage(address);
                            // Send blocks until the server answers. If a later address fails, the
                            // earlier messages have already gone out and control jumps to the
                            // catch.
                            smtpClient.Send(message);

                        }
                    }
                    p = 600;
                    waiting.SetProgress(p);
                    waiting.Close();
                    ExMessageBox.Show(140, Properties.Resources.GuiMail_Thanhcong, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // The window closes only on success. After a failure it stays open with the
                    // form filled in.
                    Close();
                }
                catch (Exception ex)
                {
                    waiting.Close();
                    // Shows the full exception text, stack trace included, through the
                    // GuiMail_Thatbai format, using the plain WPF MessageBox.
                    MessageBoxResult messageBoxResult = MessageBox.Show(string.Format(Properties.Resources.GuiMail_Thatbai, ex.ToString()));
                }
            }
        }

        /// <summary>
        /// Returns 32 lowercase hex characters. The input is encoded as ASCII, so characters
        /// outside ASCII are replaced before hashing.
        /// </summary>
        private string GetMd5Hash(string input)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            StringBuilder stringBuilder = new StringBuilder();

            for (int i = 0; i < hashBytes.Length; i++)
            {
                stringBuilder.Append(hashBytes[i].ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 40 lowercase hex characters. The hasher is disposed
        /// in the finally block on every path.
        /// </summary>
        private static string GetSha1Hash(string input)
        {
            SHA1Managed sHA1Managed = new SHA1Managed();
            try
            {
                byte[] hashBytes = sHA1Managed.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder stringBuilder = new StringBuilder(hashBytes.Length * 2);
                foreach (byte b in hashBytes)
                {
                    stringBuilder.Append(b.ToString("x2"));
                }

                return stringBuilder.ToString();
            }
            finally
            {
                sHA1Managed?.Dispose();
            }
        }

        public string PadString(int length)
        {
            // Repeats the character set length times and picks one random character from each
            // copy, so PadString(5) returns five characters, each drawn independently.
            return new string(Enumerable.Repeat(Constant.ConstrandomString, length).Select(ch => ch[NextIndex(ch.Length)]).ToArray());
        }

        /// <summary>
        /// Reduces four random bytes to an index with a modulo. For example, a max of 62 and a
        /// value of 1000 give 1000 % 62 = 8. A max of zero or less returns 0.
        /// </summary>
        private int NextIndex(int max)
        {
            byte[] buffer = new byte[4];
            random.GetBytes(buffer);
            return max <= 0 ? 0 : (int)(BitConverter.ToUInt32(buffer, 0) % (uint)max);
        }

        /// <summary>
        /// Gathers everything for the feedback record, uploads any attachment, and calls
        /// InsertFeedback. Any exception goes up to SendFeedback's catch, so no mail is sent.
        /// </summary>
        private void AddTransaction()
        {
            string TrxDate = strDefaultDate;
            string TransactionId = strDefaultDate;
            string UserTag = strDefaultDate;
            string str_transaction = "AD_TRANS_ID_INSERT";
            SqlCommand cmd = DBSqlClient.CreateCommand(str_transaction);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@v_menu", SqlDbType.VarChar).Value = StartupBase.Menu_Id;
            // First result set of the stored procedure. Its columns are named by format strings,
            // and when no row comes back all three values keep Constant.DefaultDate.
            DataTable trxTable = DataAccess.ExecuteDataSet(cmd).Tables[0];
            if (trxTable.Rows.Count > 0)
            {
                TrxDate = trxTable.DefaultView[0]["dd/MM/yyy"].ToString();
                TransactionId = trxTable.DefaultView[0]["yyyyMMddHHmmss"].ToString();
                UserTag = trxTable.DefaultView[0]["yyyy-MM-dd HH:mm:ss.fff"].ToString();
            }

            string EMail = RecipientBox.Text.Trim();
            string Factory = strFactory;
            string MaMien = strMa_mien;
            string FactoryKey = GetMd5Hash(Factory);
            string SenderText = SenderBox.Text.Trim();
            string NoteText = NoteBox.Text.Trim();
            string TitleText = TitleBox.Text.Trim();
            // Rating is 1 to 3 from the category buttons, taking the first checked in order, and
            // defaults to 1.
            int rating = 1;
            if (CategoryOne.IsChecked == true) rating = 1;
            else if (CategoryTwo.IsChecked == true) rating = 2;
            else if (CategoryThree.IsChecked == true) rating = 3;

            // Codes don't follow button order: OptionThree gives 1, OptionTwo 2, OptionOne 3 and
            // OptionFour 0. If none is checked the code stays 1, though CheckInput already
            // requires one.
            int faultCode = 1;
            if (OptionThree.IsChecked == true) faultCode = 1;
            else if (OptionTwo.IsChecked == true) faultCode = 2;
            else if (OptionOne.IsChecked == true) faultCode = 3;
            else if (OptionFour.IsChecked == true) faultCode = 0;

            string strContent = new TextRange(ContentEditor.Document.ContentStart, ContentEditor.Document.ContentEnd).Text.Trim();
            // Line breaks become "<br>" so the stored description keeps its lines when shown as
            // HTML.
            strContent = strContent.Replace(Environment.NewLine, "<br>");
            string Version = StartupBase.SysObj.VersionInfo.DefaultView[0][Constant.VersionColumn].ToString();
            string MenuId = StartupBase.Menu_Id;
            string storedFileName = "";
            if (!string.IsNullOrEmpty(FilePathBox.Text))
            {
                waiting.SetProgress(100);
                // The stored name is five random characters, then "||", then the original file
                // name, for example "aB3xZ||report.pdf". The same string becomes the FTP path, is
                // saved in uploadedFileName for the mail body, and is passed to InsertFeedback.
                storedFileName = string.Concat(PadString(5), "||", Path.GetFileName(FilePathBox.Text.Trim()));
                // Set before the upload, so the name is already recorded even if UploadFile then
                // throws.
                uploadedFileName = storedFileName;
                UploadFile(storedFileName);
                waiting.SetProgress(150);
            }
            // Client IP and permit id come from Clientinfo and are stored with the record.
            string CURRENTIP_ADDRESS = Clientinfo.GetIPAddress();
            string PermitSysId = Clientinfo.GetPermitSysId();
            string UserId = StartupBase.SysObj.UserInfo.Rows[0][Constant.UserColumn].ToString();
            // The stored file name is passed along, and stays empty when there is no attachment.
            string strInsert = StartUp.CachedUpdateLookup.InsertFeedback(FactoryKey, Factory, MaMien, SenderText, TitleText, EMail, NoteText, rating, faultCode, strContent, Version, MenuId, TrxDate, TransactionId, UserTag, storedFileName, CURRENTIP_ADDRESS,
PermitSysId, UserId);
        }

        private void btnXem_Click(object sender, RoutedEventArgs e)
        {
            ShowPreview();
        }

        /// <summary>
        /// Builds a signed preview URL. paraFile is the MD5 of the factory name, key is eight
        /// random characters, and uID is the SHA-1 of paraFile, key and strPassword joined, so each
        /// call has a new key and signature.
        /// </summary>
        private void ShowPreview()
        {
            string paraFile = GetMd5Hash(strFactory);
            string key = PadString(8);
            string uID = GetSha1Hash(string.Concat(paraFile, key, strPassword));
            // Uses the sender-box text, or strDefaultEmail when it is blank. The value is
            // URI-escaped before it goes into the link.
            string Cc = SenderBox.Text.Trim() == String.Empty ? strDefaultEmail : SenderBox.Text.Trim();

            var process = new Process();
            // Shell execution opens the formatted URL with the system's default handler.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.FileName = string.Format(Constant.PreviewFormat, new object[] { strUrl, paraFile, key, uID, Uri.EscapeDataString(Cc ?? string.Empty) });

            bool rs = process.Start();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link through the shell. Handled stops the Hyperlink from navigating on its
            // own.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Opens a file picker limited to the supported extensions and keeps the pick only if it is
        /// 20 MB or smaller. While the dialog is open, the working directory moves to the folder of
        /// the current path.
        /// </summary>
        private void btnfile_Click(object sender, RoutedEventArgs e)
        {
            string path = Directory.GetCurrentDirectory();
            string fileInfo = FilePathBox.Text;
            double maxFileSize = 20; // Max attachment size 20Mb
            string[] fileformat = Constant.SupportFormatFile.Split(new char[] { ',' });
            string separator = ";";
            // Each comma-separated extension is trimmed, formatted with Constant.ExtensionFormat
            // and joined with ";". For example, "pdf, jpg" gives two patterns in one filter.
            string filter = string.Join(separator, fileformat.Select(ext => string.Format(Constant.ExtensionFormat, ext.ToString().Trim())).ToArray());
            string fileName = "";

            if (fileInfo.Trim() != "")
            {
                fileInfo = Path.GetDirectoryName(FilePathBox.Text);
                if (fileInfo.Trim() != "" && Directory.Exists(fileInfo))
                    Directory.SetCurrentDirectory(fileInfo);
                fileName = Path.GetFileName(FilePathBox.Text);
            }

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.FileName = fileName;
            dlg.Filter = string.Format(Properties.Resources.FileMa, filter);

            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                FileInfo fileInfoo = new FileInfo(dlg.FileName);
                // The limit is 20 × 1,048,576 = 20,971,520 bytes. A larger file clears the path
                // box instead of being kept.
                if (fileInfoo.Length > maxFileSize * 1048576)
                {
                    FilePathBox.Clear();
                    MessageBoxResult res = ExMessageBox.Show(15, Properties.Resources.ValidFileMaximumSize, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    FilePathBox.Focus();
                }
                else
                    FilePathBox.Text = dlg.FileName;
            }
            // Puts back the working directory saved at the start, whether or not a file was
            // picked.
            Directory.SetCurrentDirectory(path);
        }

        /// <summary>
        /// Fills the shared factory fields, sets the status text and the mail display name, shows
        /// the recipient label, binds the user's mail rows to ResultGrid and chooses
        /// strDefaultEmail.
        /// </summary>
        private void TallaVia_0_Loaded(object sender, RoutedEventArgs e)
        {
            ComInfo p = ComInfo.GetComInfo(StartupBase.SysObj.DvcsCode.Trim());
            strFactory = p.Factory;
            strMa_mien = p.Ma_mien;

            StartupBase.SetStatusText(string.Format(Properties.Resources.WelcomTo, strFactory));
            Settings.Default.DisplayName = strFactory;

            SqlCommand cmd = DBSqlClient.CreateCommand("OM_Mail_Select");
            cmd.Parameters.Add("@v_menu", SqlDbType.VarChar).Value = StartupBase.Menu_Id;

            string strTen_Nguoi_Nhan = "";
            // When the first run returns a row, the query is run a second time to read the
            // recipient column.
            if (DataAccess.ExecuteDataSet(cmd).Tables[0].Rows.Count > 0)
                strTen_Nguoi_Nhan = string.Concat(Constant.ReceiverPrefix, DataAccess.ExecuteDataSet(cmd).Tables[0].DefaultView[0][Constant.ReceiverColumn].ToString(), Constant.ReceiverSuffix);

            StatusLabel.Inlines.Add(new Bold(new Run(strTen_Nguoi_Nhan)));

            // The Alt shortcuts are attached only here, so they work only once loading has
            // finished.
            this.PreviewKeyDown += new KeyEventHandler(TallaVia_PreviewKeyDown);

            cmd = DBSqlClient.CreateCommand(Constant.UserMailSelect);
            cmd.Parameters.Add(Constant.UserParameter, SqlDbType.VarChar).Value = StartupBase.SysObj.UserInfo.Rows[0][Constant.UserColumn].ToString();

            DataTable dt = DataAccess.ExecuteDataSet(cmd).Tables[0];
            ResultGrid.DataContext = dt.DefaultView;
            // First row's email, or the user id from UserInfo when there are no rows or the email
            // is blank.
            strDefaultEmail = dt.Rows.Count == 0 || dt.DefaultView[0][Constant.EmailColumn].ToString() == string.Empty ? StartupBase.SysObj.UserInfo.Rows[0][Constant.UserColumn].ToString() : dt.DefaultView[0][Constant.EmailColumn].ToString();
            OptionOne.Focus();
        }

        /// <summary>
        /// Alt+H closes, Alt+G validates and sends, and Alt+X previews. They are tested in that
        /// order, so H wins when several keys are held.
        /// </summary>
        private void TallaVia_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (Keyboard.IsKeyDown(Key.H))
                    Close();
                else if (Keyboard.IsKeyDown(Key.G))
                {
                    if (CheckInput())
                        SendFeedback();
                }
                else if (Keyboard.IsKeyDown(Key.X))
                    ShowPreview();
            }
        }
        /// <summary>
        /// Stores the selected file on the FTP server under fileCar, using passive mode, no
        /// keep-alive and a content length taken from the file size.
        /// </summary>
        public void UploadFile(string fileCar)
        {
            string server = Settings.Default.FtpServer;
            string username = "<FTP_USER>";
            string pw = "<FTP_PASSWORD>";
            FileInfo fileInfos = new FileInfo(FilePathBox.Text.Trim());
            FtpWebRequest request;
            request = (FtpWebRequest)WebRequest.Create("ftp://" + server + "/" + fileCar);
            request.Credentials = new NetworkCredential(username, pw);
            request.KeepAlive = false;
            request.UsePassive = true; // use passive mode to allow firewall to allow the connection
            request.ContentLength = fileInfos.Length;
            request.Method = "STOR";
            int buffLength = 16384;
            byte[] buff = new byte[buffLength];
            FileStream fs = fileInfos.OpenRead();
            try
            {
                Stream strm = request.GetRequestStream();
                int contentLen;
                // Copies in 16 KB chunks until Read returns 0, the end of the file.
                while ((contentLen = fs.Read(buff, 0, buffLength)) != 0)
                {
                    strm.Write(buff, 0, contentLen);
                }
                strm.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                // The exception goes up to AddTransaction and on to SendFeedback's catch, so a
                // failed upload stops the mail.
                throw ex;
            }
        }

        /// <summary>
        /// The empty override skips the base DalnoLio.Form closing logic and never sets Cancel, so
        /// closing always goes ahead.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// True when the host name resolves; any exception gives false. No connection is made to
        /// the mail server or port.
        /// </summary>
        private bool PingTest()
        {
            try
            {
                IPHostEntry myResult = Dns.GetHostEntry("www.google.com");
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void TallaVia_0_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only records the key press. The close happens in the key-up handler.
            if (Keyboard.IsKeyDown(Key.Escape)) this.ESCWasDown = true;
        }

        private void TallaVia_0_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Any key release after Escape went down closes the window.
            if (this.ESCWasDown) Close();
        }
    }
}
