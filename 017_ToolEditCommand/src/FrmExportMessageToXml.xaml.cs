/*
 * Scans C# project folders for message-box calls that carry a numeric ID and writes each message
 * it finds into one XML file per project under the application's Lang\Message folder. The
 * constructor loads the LanguageDictionary table once. The apply button checks the folder and
 * keyword, then ScanMessageBox finds every .csproj and reads each .cs file under that project's
 * folder line by line. Each matching call is parsed with GetID, GetTextMessageBox and
 * ConvertToFormatString. GetMessage then appends a row holding the caption, the converted text and
 * an ecaption taken from the dictionary or from ControlFunction.TranslateText, while FileProvider
 * supplies the recursive file lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DalnoLio;
using DalnoLio.ControlLib;
using System.IO;

namespace ToolEditCommand {
    /// <summary>
    /// Interaction logic for FrmExportMessageToXml.xaml
    /// </summary>
    public partial class FrmExportMessageToXml : Form {
        /// <summary>
        /// One folder picker serves every browse click, and it opens at whatever path the text box
        /// holds.
        /// </summary>
        System.Windows.Forms.FolderBrowserDialog PathBrowser = new System.Windows.Forms.FolderBrowserDialog();
        string M_Connect_String = string.Empty;
        /// <summary>
        /// Filled once by the constructor and only read by GetMessage; if the query failed it is an
        /// empty table with no columns.
        /// </summary>
        DataTable tbDictionary = new DataTable();

        /// <summary>
        /// Stays true unless the close button is used, so a caller can tell a cancel from a
        /// finished scan.
        /// </summary>
        public bool Ok = true;
        /// <summary>
        /// ScanMessageBox sets this to each project's assembly name in turn, so after a scan it
        /// holds the name of the last project processed.
        /// </summary>
        public string FileName = string.Empty;

        public FrmExportMessageToXml(string M_Connect_String) {
            InitializeComponent();
            
            // The folder starts as the shared App.messagePath, which btnBrowse_Click updates, so
            // the last chosen folder is offered again next time.
            txtPath.Text = App.messagePath;
            this.M_Connect_String = M_Connect_String;
            // Loaded before any scan so GetMessage can look texts up in memory instead of querying
            // once per message.
            tbDictionary = LoadLanguageDictionary();
        }

        #region FUNCTIONS
        /// <summary>
        /// Reads every row of LanguageDictionary into a table. On any error the message is shown
        /// and a new empty table is returned, so a failed load does not stop the form from opening.
        /// </summary>
        public DataTable LoadLanguageDictionary() {

            DataTable dt = new DataTable();
            DataSet ds = new DataSet();

            try {
                using (SqlConnection conn = new SqlConnection(M_Connect_String)) {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();

                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT * FROM LanguageDictionary";

                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(ds);
                    // Only the first result set is kept.
                    if (ds.Tables.Count > 0)
                        dt = ds.Tables[0];
                }
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
            return dt;
        }

        /// <summary>
        /// Turns a captured message expression into a template with numbered placeholders. Without
        /// a quote-bracket-quote sequence, a string.Format call is cut down to its first quoted
        /// literal and anything else is returned unchanged. Otherwise quotes and plus signs are
        /// removed, spaces are collapsed and bracketed expressions are numbered. Example: "Row "["
        /// + id + "]" exists" becomes Row [ id ] exists, then Row [id] exists, then Row [0] exists.
        /// </summary>
        private string ConvertToFormatString(string text) {
            if (!text.Contains("\"[\"")) {
                if (text.ToUpper().Contains("STRING.FORMAT"))
                    text = GetSubString(text, "\"", "\"");

                return text;
            }

            string sRet = string.Empty;

            text = text.Replace("\"", "");
            text = text.Replace("+", "");
            // A single pass turns three spaces into two, so the replacement repeats until no
            // double space is left.
            while (text.Contains("  "))    //sub space = 1
                text = text.Replace("  ", " ");
            text = text.Replace("[ ", "[");
            text = text.Replace(" ]", "]");

            int index = 0;
            string s = text;
            // Each pass numbers the first remaining bracket pair in s, then cuts s to the text
            // after the new placeholder so the next pass reaches the following pair. The loop
            // stops when the brackets run out or the placeholder cannot be found.
            while (s.Contains("[") && s.Contains("]")) {
                string sub = GetSubString(s, "[", "]");
                text = text.Replace("[" + sub + "]", "[" + index.ToString() + "]");

                s = text;
                int id = s.IndexOf("[" + index.ToString() + "]");
                if (id < 0)
                    break;

                try {
                    s = s.Substring(id + ("[" + index.ToString() + "]").Length);
                }
                catch {
                    break;
                }

                index++;
            }

            sRet = text;
            return sRet;
        }
        /// <summary>
        /// Returns the text between the first &lt;AssemblyName&gt; and &lt;/AssemblyName&gt; tags
        /// of the project file at Path.
        /// </summary>
        private string GetFileName(string Path) {
            StreamReader sr = new StreamReader(Path);
            string csProj = sr.ReadToEnd();
            sr.Close();
            string b = "<AssemblyName>";
            string e = "</AssemblyName>";
            // If the project file has no AssemblyName element, the project file name is used
            // instead.
            int startIndex = csProj.IndexOf(b) + b.Length;
            // When the opening tag is missing, IndexOf gives -1, so startIndex is 13. That is one
            // less than the tag's 14 characters, which is what the first test below catches.
            int endIndex = csProj.IndexOf(e);
            if (startIndex < b.Length || endIndex < startIndex)
                return System.IO.Path.GetFileNameWithoutExtension(Path);
            return csProj.Substring(startIndex, endIndex - startIndex);
        }
        /// <summary>
        /// Returns the text between begin and end markers, and shows any error in a message box
        /// while returning an empty string. With different markers it counts opening and closing
        /// markers until the counts match. Example: for "Row [id] exists", startIndex is 5, the
        /// loop stops after one opening and one closing marker with totalLen2 at 3, and the result
        /// is the 2 characters "id".
        /// </summary>
        private string GetSubString(string text, string begin, string end) {
            string sRet = string.Empty;
            try {
                int b = 0;
                int e = 0;
                // With equal markers, e is measured from just after the first marker. So for
                // string.Format("Row {0}", x), b becomes 15, e is 7, and the result is Row {0}.
                if (begin.Equals(end)) {
                    b = text.IndexOf(begin);
                    b = (b < 0) ? 0 : b;
                    e = text.Substring((b != 0) ? b + 1 : b).IndexOf(end);
                    e = (e < 0) ? 0 : e;
                    b = (b != 0) ? b + 1 : b;
                    sRet = text.Substring(b, e);
                    return sRet;
                }

                b = text.IndexOf(begin);
                // If begin is absent, the result is everything before the first end marker, or an
                // empty string if that is missing too.
                if (b < 0) {
                    b = 0;
                    e = text.IndexOf(end);
                    e = (e < 0) ? 0 : e;
                    sRet = text.Substring((b != 0) ? b + 1 : b, e);
                    return sRet;
                }

                string s = text;
                int startIndex = 0;
                int totalLen = text.Length;
                int B = 0;
                int E = 0;
                int totalLen2 = 0;
                // B counts opening markers passed and E counts closing ones, while totalLen2 adds
                // up how far past closing markers the scan has moved. The loop ends as soon as the
                // two counts are equal.
                while (s != "") {
                    b = s.IndexOf(begin) + 1;
                    e = s.IndexOf(end);

                    if (B == 0)
                        startIndex = (b >= 0) ? b : 0;

                    if (b > 0 && b < e) {
                        try {
                            s = s.Substring(b);
                        }
                        catch { }

                        B++;
                    }
                    else if ((e > 0 && e < b) || (e > 0 && b <= 0) || (e == 0 && B > 0)) {
                        try {
                            s = s.Substring(e + 1);
                        }
                        catch { }

                        totalLen2 = totalLen2 + e + 1;
                        E++;
                    }

                    if (B == E) {
                        break;
                    }
                }

                sRet = text.Substring(startIndex, (totalLen2 - 1 > 0) ? totalLen2 - 1 : 1);
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return sRet;
        }
        /// <summary>
        /// Pulls the message text out of a call's argument list split on commas. With at most three
        /// pieces, the second piece, or the only one, is returned. Otherwise pieces from after any
        /// leading integer IDs up to endIndex are joined without their commas. Example: 5, "a",
        /// "b", "c", x, 1); splits into six pieces, endIndex 3 drops to 2 because piece 3 has a
        /// quote, index is 1 for the leading 5, and the result is "a" "b" with their spaces.
        /// </summary>
        private string GetTextMessageBox(string text) {
            string msg = string.Empty;
            string[] strParams = text.Split(',');

            try {
                //Tinh tu sau` index 1 (2 ky tu dau la` id) -- tru di 1 ky tu "," cuoi
                int index = 0;
                // The last three pieces are taken to be trailing arguments. With four or fewer
                // pieces, the second piece, or the only piece, is used as the text.
                int endIndex = strParams.Length - 3;
                if (endIndex <= 0)
                    return (strParams.Length > 1) ? strParams[1] : strParams[0];

                // A quoted piece at endIndex drops only that one piece; otherwise two more pieces
                // are dropped.
                if (strParams[endIndex].Contains("\"")) //truong hop ID, contro
                    endIndex--;
                else
                    endIndex = endIndex - 2;

                int id;
                if (int.TryParse(strParams[0], out id))
                    index = index + 1;

                if (int.TryParse(strParams[1], out id))
                    index = index + 1;

                for (int i = index; i <= endIndex; i++)
                    msg = msg + strParams[i];

                // When no piece was joined, and also on any exception, the third piece is taken as
                // the text.
                if (endIndex < index)
                    msg = strParams[2];
            }
            catch {
                msg = strParams[2];
            }

            return msg;
        }
        /// <summary>
        /// Returns the first argument when it parses as an integer and the call splits into at
        /// least four comma-separated pieces. Every other case gives "-1", which ScanMessageBox
        /// treats as a message box without an ID. So -80, "Saved", 1); still yields "-1", because
        /// it splits into only three pieces.
        /// </summary>
        private string GetID(string text) {
            /* showmessagebox
             * 1.text only
             * -80: "Them thanh cong!";
               ExMessageBox.Show(-80, cboBank.Text + "\n\r" + cboBankAddress.Text + "\n\r" + cboCurrency.Text, 1);
             * 2. text + message
             * ExMessageBox.Show(-84, cboBank.Text + "\n\r" + cboBankAddress.Text + "\n\r" + cboCurrency.Text + "\n\r" + "Un", 1);
             * 3. new Message
             * ExMessageBox.Show(new Message(-80, "Save successfully", 4));
             * 4. ID + message
             * ExMessageBox.Show(-80, new Message(" " + ID.Text + " Exist" + "\n\r" + txtName.Text));
             */

            if (text.Contains("ExMessageBox"))
                text = text.Substring(text.IndexOf("(") + 1);

            //check truong hop invalid
            string[] strParams = text.Split(',');
            if (strParams.Length < 4) //id + 3 strings
                return "-1";

            if (strParams.Length > 0) {
                int id;
                if (int.TryParse(strParams[0].Trim(), out id))
                    return strParams[0].Trim();
            }

            return "-1";
        }

        #endregion

        #region EVENTS
        /// <summary>
        /// Walks every .csproj under the chosen folder and scans the .cs files under each project's
        /// folder for lines containing the keyword. It returns false after showing an error when no
        /// project is found or anything throws, and true otherwise. The warning about calls without
        /// an ID is shown once, after all projects.
        /// </summary>
        private bool ScanMessageBox() {
            try {
                List<string> listFiles = FileProvider.GetAllFiles(new DirectoryInfo(txtPath.Text), "*.csproj");
                if (listFiles.Count <= 0) {
                    MessageBox.Show("Không tìm thấy file .csproj trong thư mục " + txtPath.Text, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    btnBrowse.Focus();
                    return false;
                }

                string keyMsg = txtKey1.Text + ".Show(";
                FileName = string.Empty;

                bool isInvalidMB = false;
                foreach (string projPath in listFiles) {
                    // projDir wraps the .csproj file path, so Parent is the project's folder. .cs
                    // files in nested project folders are therefore read once for each enclosing
                    // project.
                    DirectoryInfo projDir = new DirectoryInfo(projPath);
                    List<string> list_property = FileProvider.GetAllFiles(new DirectoryInfo(projDir.Parent.FullName), "*.cs");
                    FileName = GetFileName(projPath);
                    string str_directory = System.Windows.Forms.Application.StartupPath + "\\Lang\\Message\\";

                    if (!Directory.Exists(str_directory))
                        Directory.CreateDirectory(str_directory);

                    string str_path = str_directory + FileName + ".xml";
                    // Declining keeps the old file, and GetMessage then adds only IDs that are not
                    // already in it.
                    if (File.Exists(str_path)) {
                        try {
                            if (MessageBox.Show(FileName + ".xml Đã tồn tại, có muốn xóa hay không?", "Thong Bao", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                File.Delete(str_path);
                        }
                        catch { }
                    }

                    foreach (string filePath in list_property) {
                        FileInfo fileInfo = new FileInfo(filePath);
                        StreamReader fileStream = new StreamReader(filePath);
                        if (fileStream == null)
                            continue;

                        List<string> list = new List<string>();
                        int x = 0;
                        string line = "";
                        // A continue inside this do-while jumps to the EndOfStream test, so
                        // skipped lines still end the loop at the end of the file. ReadLine
                        // returning null covers an empty file.
                        do {
                            string s = fileStream.ReadLine();
                            if (s == null)
                                break;
                            // The keyword match ignores case and can sit anywhere on the line;
                            // only lines that start with // after trimming are skipped as
                            // comments.
                            int kwIndex = s.ToUpper().IndexOf(txtKey1.Text.ToUpper());
                            if (s.Trim().IndexOf("//") == 0) //Comment
                                continue;

                            if (kwIndex < 0)
                                continue;

                            if (s.Contains("class ExMessage"))
                                continue;

                            x = 1;
                            // Both parsers receive the text after the first "(" that follows the
                            // keyword.
                            s = s.Substring(kwIndex);
                            line = GetTextMessageBox(s.Substring(s.IndexOf("(") + 1)).Trim();
                            string ID = GetID(s.Substring(s.IndexOf("(") + 1));
                            if (ID == "-1") //ExMessageBox.Show(new Message(" " + ID.Text + " Exist" + "\n\r" + txtName.Text));
                                isInvalidMB = true;
                            else {
                                string text = string.Empty;
                                // For string.Format calls, "[{" and "}]" are first reduced to
                                // plain brackets before conversion.
                                if (line.Contains("string.Format")) {
                                    text = line.Replace("[{", "[");
                                    text = text.Replace("}]", "]");
                                    text = ConvertToFormatString(text).Replace("\"", "").Trim();
                                }
                                else
                                    text = ConvertToFormatString(line).Replace("\"", "").Trim();

                                // The stored caption is the captured text with its quotes removed.
                                // The vcaption gets the converted template with the "tk " and "Tk
                                // " replacements applied.
                                line = line.Replace("\"", "");
                                // Captured text that contains Message is not written.
                                if (!line.Contains("Message"))
                                    GetMessage(FileName, ID.ToString(), line, text.Replace("tk ", "tài khoản ").Replace("Tk ", " Tài khoản "));
                            }
                        } while (fileStream.EndOfStream == false);

                        fileStream.Close();
                    }
                }
                if (isInvalidMB)
                    MessageBox.Show("\nCảnh báo: Project tồn tại MessageBox chưa đặt ID!");
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The form closes only when the scan reports success. An empty folder or keyword only
        /// moves focus to the matching control.
        /// </summary>
        private void btnApply_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrEmpty(txtPath.Text)) {
                MessageBox.Show("Chưa chọn đường dẫn!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                btnBrowse.Focus();
            }
            else if (string.IsNullOrEmpty(txtKey1.Text)) {
                MessageBox.Show("Chưa nhập từ khóa!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                txtKey1.Focus();
            }
            else if (ScanMessageBox())
                this.Close();
        }
        /// <summary>
        /// The chosen folder is also stored in App.messagePath, so later instances of this form
        /// start there.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e) {
            PathBrowser.SelectedPath = txtPath.Text;
            if (PathBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                txtPath.Text = PathBrowser.SelectedPath;
                App.messagePath = PathBrowser.SelectedPath;
            }
        }
        #endregion

        #region SCAN_MESSAGEBOX
        /// <summary>
        /// Adds one row to winForm.xml in the Lang\Message folder unless a row with the same id is
        /// already there, then writes the whole file back. The DataSet is named Form, and its
        /// Object table holds id, caption, vcaption and ecaption. An empty winForm or messageId
        /// does nothing, and the return value is always empty.
        /// </summary>
        public string GetMessage(string winForm, string messageId, string caption, string viContent) {
            if (winForm == "" || messageId == "")
                return string.Empty;

            DataSet ds = new DataSet("Form");
            string streamn = System.Windows.Forms.Application.StartupPath + "\\Lang\\Message\\";
            if (!Directory.Exists(streamn))
                Directory.CreateDirectory(streamn);
            string stream = streamn + winForm + ".xml";

            if (!File.Exists(stream)) {
                ds.Tables.Add(new DataTable("Object"));
                ds.Tables[0].Columns.Add("id", typeof(string));
                ds.Tables[0].Columns.Add("caption", typeof(string));
                ds.Tables[0].Columns.Add("vcaption", typeof(string));
                ds.Tables[0].Columns.Add("ecaption", typeof(string));
            }
            else
                ds.ReadXml(stream);

            // An existing file that yields no table gets the same four-column schema as a new one.
            if (ds.Tables.Count == 0) {
                ds.Tables.Add(new DataTable("Object"));
                ds.Tables[0].Columns.Add("id", typeof(string));
                ds.Tables[0].Columns.Add("caption", typeof(string));
                ds.Tables[0].Columns.Add("vcaption", typeof(string));
                ds.Tables[0].Columns.Add("ecaption", typeof(string));
            }

            // Only the stored id is trimmed before comparing, so messageId must already be
            // trimmed, and GetID returns it trimmed.
            if (!ds.Tables[0].AsEnumerable().Any(x => x.Field<string>("id").Trim() == messageId)) {
                string enContent = string.Empty;
                DataRow[] tbResult = null;
                try {
                    // In a DataTable filter, [ opens a character class, so it becomes [[] to match
                    // a literal bracket such as a [0] placeholder, and single quotes are doubled.
                    // No wildcards are added, so the pattern must match the whole vcaption.
                    tbResult = tbDictionary.Select("vcaption like '" + viContent.Replace("[", "[[]").Replace("'", "''") + "'");
                }
                catch { }
                // tbResult is null when Select threw, for example when the dictionary failed to
                // load and has no vcaption column. That case and an empty match both fall back to
                // ControlFunction.TranslateText with "vi|en".
                if (tbResult == null)
                    enContent = ControlFunction.TranslateText(viContent, "vi|en", Encoding.UTF8);
                else {
                    // With several matches, the first row's ecaption is used.
                    if (tbResult.Length > 0)
                        enContent = tbResult[0]["ecaption"].ToString();
                    else
                        enContent = ControlFunction.TranslateText(viContent, "vi|en", Encoding.UTF8);
                }

                ds.Tables[0].Rows.Add(new object[4] { messageId, caption, viContent, enContent });
            }

            // The file is rewritten even when no row was added.
            ds.WriteXml(stream);
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Ok is cleared before closing so the caller sees that the form was cancelled.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e) {
            Ok = false;
            this.Close();
        }
    }

    public static class FileProvider {
        /// <summary>
        /// Runs Directory.GetFiles once per '|'-separated pattern and joins the results. For
        /// example, "*.cs|*.xaml" gives the .cs files, then the .xaml files, and a file matching
        /// two patterns appears twice.
        /// </summary>
        public static string[] GetFiles(string sourceFolder, string filters, System.IO.SearchOption searchOption) {
            return filters.Split('|').SelectMany(filter => System.IO.Directory.GetFiles(sourceFolder, filter, searchOption)).ToArray();
        }
        /// <summary>
        /// Collects matching files in dir and, recursively, in its subfolders, skipping folders
        /// named bin, obj, debug or properties in any letter case. A folder whose listing throws
        /// contributes an empty list and is not descended into.
        /// </summary>
        public static List<string> GetAllFiles(DirectoryInfo dir, string Extension) {
            List<string> ListFile = new List<string>();
            try {
                ListFile = GetFiles(dir.FullName, Extension, SearchOption.TopDirectoryOnly).ToList();
            }
            catch {
                return new List<string>();
            }

            DirectoryInfo[] subdirs = dir.GetDirectories();
            foreach (var item in subdirs) {
                if (item.Name.ToUpper().Equals("BIN") || item.Name.ToUpper().Equals("OBJ") || item.Name.ToUpper().Equals("DEBUG") || item.Name.ToUpper().Equals("PROPERTIES"))
                    continue;

                ListFile.AddRange(GetAllFiles(item, Extension));
            }

            return ListFile;
        }
    }
}
