/*
 * Manages files attached to records through a document object that holds a list of document ids
 * and a list of file names, which it also exposes as "\r"-joined strings. The static methods let
 * the user pick files, drop those Dmdoc reports as already attached, upload the rest and wrap the
 * returned rows in a new Doc. Other methods read a stored file from the dmdoc table (keyed by
 * stt_rec and doc_id) or the dmdoc2 table (keyed by ma_dm, ma and doc_id). SaveAs writes the
 * stored bytes where the user chooses. SynchroFile keeps a local copy in the user's Documents
 * folder, matched by MD5 hash, and Open launches that copy.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using DalnoLio;
using static DalnoLio.Sys;

namespace Smdmdoc4
{
    public sealed class Doc
    {
        /// <summary>
        /// Ids and FileNames are kept as separate arrays; when built from uploaded rows they come
        /// from the same rows in the same order, so position n of each describes one file.
        /// </summary>
        int[] Ids = null;
        string[] FileNames = null;
        private Doc() { }
        /// <summary>
        /// Stores the given arrays as they are, so later changes to them by the caller show through
        /// the properties.
        /// </summary>
        public Doc(int[] ids, string[] filenames)
        {
            this.Ids = ids;
            this.FileNames = filenames;
        }
        public Doc(string ids, string filenames)
        {
            // Splitting on '\r' only and then trimming also removes the '\n' of a CRLF pair:
            // "12\r\n34" splits into "12" and "\n34", which become 12 and 34 after trimming and
            // conversion. A null argument throws here.
            this.Ids = ids.Split('\r').Select(x => x.Trim().TryToInt()).ToArray();
            this.FileNames = filenames.Split('\r').Select(x => x.Trim()).ToArray();
        }
        /// <summary>
        /// Dạng gửi đi từ C# sang Delphi														 
        /// </summary>
        public string Doc_Ids
        {
            get
            {
                // Null and empty both give "", and otherwise ids are joined with "\r", e.g. {5, 7}
                // becomes "5\r7", the form the string constructor parses back.
                if (this.Ids == null || this.Ids.Length == 0)
                    return "";
                return string.Join("\r", this.Ids.Select(x => x.ToString()).ToArray());
            }
        }
        /// <summary>
        /// Danh sách filename srtting cách nhau bằng "\r"
        /// </summary>
        public string Doc_FileNames
        {
            get
            {
                if (this.FileNames == null || this.FileNames.Length == 0)
                    return "";
                return string.Join("\r", this.FileNames);
            }
        }
        /// <summary>
        /// Dạng xử lý gửi từ Delphi sang C#
        /// </summary>
        public int[] Doc_Id_List
        {
            get
            {
                // Returns a fresh empty array instead of null so callers can iterate without
                // checks; a non-empty result is the stored array itself, not a copy.
                if (this.Ids == null || this.Ids.Length == 0)
                    return new int[] { };
                return Ids;
            }
        }
        public string[] Doc_File_List
        {
            get
            {
                if (this.FileNames == null || this.FileNames.Length == 0)
                    return new string[] { };
                return this.FileNames;
            }
        }
        /// <summary>
        /// Joins two "\r"-separated lists, skipping an empty side so no blank entry appears:
        /// Concat("1\r2", "3") gives "1\r2\r3", Concat("", "3") gives "3". When both are empty the
        /// second argument is returned unchanged, which may be null.
        /// </summary>
        public static string Concat(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
                return second;
            if (string.IsNullOrEmpty(second))
                return first;
            return String.Join("\r", new string[] { first, second });
        }
        #region Delegate - GetFiles
        /// <summary>
        /// Returns null when the user cancels, picks nothing, every pick is already attached, or
        /// the upload returns no rows; otherwise returns the ids and names of the newly uploaded
        /// files for stt_rec.
        /// </summary>
        public static Doc GetFiles(string stt_rec, string ma_ct)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Filter = "Xml files (*.xml)|*.xml|PDF files (*.pdf)|*.pdf|Excel files (*.xls;*.xlsx)|*.xls;*.xlsx|All files (*.*)|*.*";
            // FilterIndex is one-based, so 4 preselects the "All files" entry.
            dialog.FilterIndex = 4;
            dialog.RestoreDirectory = true;

            if (dialog.ShowDialog() != true)
                return null;

            var filenames = dialog.FileNames;
            if (filenames == null || filenames.Length == 0)
                return null;

            // The returned names are compared against the file-name part of each selected path,
            // ignoring case, so a returned "a.pdf" removes a selection of C:\x\A.PDF.
            var dupfiles = Dmdoc.HasExisted(stt_rec, filenames);
            if (!(dupfiles == null || dupfiles.Length == 0))   //Nếu có dupfile
                filenames = filenames.Where(a => !dupfiles.Any(b => b.Equals(Path.GetFileName(a), StringComparison.OrdinalIgnoreCase))).ToArray();

            // Stops before uploading when filtering has removed every selected file.
            if (!filenames.Any())
                return null;

            DataTable dt = Dmdoc.Upload(stt_rec, ma_ct, filenames);

            if (dt == null || dt.Rows.Count == 0)
                return null;

            // Rows are grouped by stt_rec and only the first group is kept, so rows carrying any
            // other stt_rec value are ignored; ids and names are read from the same rows in the
            // same order.
            var t = dt.Rows.Cast<DataRow>().GroupBy(x => x["stt_rec"].ToString()).Select(s => new DocFileGroup<int[], string[]>(s.Select(a => a["doc_id"].ToInt()).ToArray(), s.Select(a => a["file_name"].ToString()).ToArray())).ToArray().FirstOrDefault();
            if (t == null) return null;
            return new Doc(t.Ids, t.FileNames);
        }
        /// <summary>
        /// Uploads without new names by passing null for newnames to the overload below.
        /// </summary>
        public static Doc UploadFiles(string stt_rec, string ma_ct, string[] filenames)
        {
            return UploadFiles(stt_rec, ma_ct, filenames, null);
        }
        /// <summary>
        /// Uploads the given paths without a dialog or duplicate check; newnames goes to
        /// Dmdoc.Upload as given. Returns null for no input or no returned rows.
        /// </summary>
        public static Doc UploadFiles(string stt_rec, string ma_ct, string[] filenames, string[] newnames)
        {
            if (filenames == null || filenames.Length == 0)
                return null;

            DataTable dt = Dmdoc.Upload(stt_rec, ma_ct, filenames, newnames);

            if (dt == null || dt.Rows.Count == 0)
                return null;
            // Sorts rows by file_name and groups them all under one constant key, so every
            // returned row lands in the single resulting group.
            var t = dt.Rows.Cast<DataRow>().OrderBy(o => o["file_name"]).GroupBy(x => 1).Select(s => new DocFileGroup<int[], string[]>(s.Select(a => a["doc_id"].ToInt()).ToArray(), s.Select(a => a["file_name"].ToString()).ToArray())).ToArray().FirstOrDefault();
            if (t == null) return null;
            return new Doc(t.Ids, t.FileNames);
        }
        #endregion

        #region Delegate - GetFiles2
        /// <summary>
        /// Same flow as GetFiles, but checks and uploads against a catalog code and item code
        /// through HasExisted2 and Upload2.
        /// </summary>
        public static Doc GetFiles2(string ma_dm, string ma)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Filter = "Xml files (*.xml)|*.xml|PDF files (*.pdf)|*.pdf|Excel files (*.xls;*.xlsx)|*.xls;*.xlsx|All files (*.*)|*.*";
            dialog.FilterIndex = 4;
            dialog.RestoreDirectory = true;

            if (dialog.ShowDialog() != true)
                return null;

            var filenames = dialog.FileNames;
            if (filenames == null || filenames.Length == 0)
                return null;

            var dupfiles = Dmdoc.HasExisted2(ma_dm, ma, filenames);
            if (!(dupfiles == null || dupfiles.Length == 0))   //Nếu có dupfile
                filenames = filenames.Where(a => !dupfiles.Any(b => b.Equals(Path.GetFileName(a), StringComparison.OrdinalIgnoreCase))).ToArray();

            if (!filenames.Any())
                return null;

            DataTable dt = Dmdoc.Upload2(ma_dm, ma, filenames);

            if (dt == null || dt.Rows.Count == 0)
                return null;

            // Groups by the returned ma column and keeps only the first group.
            var t = dt.Rows.Cast<DataRow>().GroupBy(x => x["ma"].ToString()).Select(s => new DocFileGroup<int[], string[]>(s.Select(a => a["doc_id"].ToInt()).ToArray(), s.Select(a => a["file_name"].ToString()).ToArray())).ToArray().FirstOrDefault();
            if (t == null) return null;
            return new Doc(t.Ids, t.FileNames);
        }
        #endregion





        #region Delegate - SaveAs
        /// <summary>
        /// Save document to local file
        /// </summary>
        /// <param name="stt_rec">Voucher id of the file</param>
        /// <param name="doc_id">Id of the file in dmdoc data table</param>
        public static void SaveAs(string stt_rec, int doc_id)
        {
            try
            {
                // Column order matters: index 0 is read as the file name and index 1 as the stored
                // bytes below.
                var cmd = new SqlCommand("SELECT file_name,file_contain FROM dmdoc WHERE stt_rec = @Stt_rec AND doc_id = @Doc_id;");
                cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
                cmd.Parameters.Add("@Doc_id", SqlDbType.Int).Value = doc_id;
                var dt = Sql.ExcuteReader(cmd);
                if (dt == null || dt.Tables.Count == 0)
                    return;

                var doc = dt.Tables[0];
                // A missing row or a NULL file_contain ends the call silently, without a message.
                if (doc.Rows.Count == 0 || (doc.Rows[0][1] == DBNull.Value))
                    return;

                var filename = doc.Rows[0][0].ToString().Trim();
                if (string.IsNullOrEmpty(filename))
                    return;

                // The extension is split off so the dialog shows the bare name and reapplies the
                // extension through DefaultExt and AddExtension.
                var ext = Path.GetExtension(filename);
                filename = Path.GetFileNameWithoutExtension(filename);

                var sfd = new SaveFileDialog();
                sfd.Filter = "Xml files (*.xml)|*.xml|Web files (*.html)|*.html|PDF files (*.pdf)|*.pdf|Excel files (*.xls;*.xlsx)|*.xls;*.xlsx|All files (*.*)|*.*";
                sfd.FileName = filename;

                // Filter splits into alternating description and pattern entries, and the loop
                // finds the last entry containing the extension, then turns it into a one-based
                // filter number. For ".pdf", entry 5 ("*.pdf") matches first from the end, and (5
                // + 1) / 2 = 3, the PDF filter. An empty extension matches entry 9 ("*.*"), giving
                // 5, "All files".
                var splitted = sfd.Filter.Split('|');
                var index = -1;
                for (int i = splitted.Length - 1; i >= 0; i--)
                {
                    var temp = splitted[i];
                    if (!temp.Contains(ext))
                        continue;

                    index = (i + 1) / 2;
                    break;
                }

                sfd.FilterIndex = index;
                sfd.DefaultExt = ext;
                sfd.AddExtension = true;
                sfd.RestoreDirectory = true;

                if (sfd.ShowDialog() != true)
                    return;

                // Writes the stored bytes to the chosen path, replacing any file already there;
                // any exception in this method is shown to the user instead of thrown.
                File.WriteAllBytes(sfd.FileName, (byte[])doc.Rows[0][1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        #region Delegate - SaveAs2
        /// <summary>
        /// Save document to local file
        /// </summary>
        /// <param name="ma_dm">Catalog code of the file</param>
        /// <param name="ma">Item code of the file</param>
        /// <param name="doc_id">Id of the file in dmdoc2 data table</param>
        public static void SaveAs2(string ma_dm, string ma, int doc_id)
        {
            try
            {
                // Same as SaveAs but on dmdoc2, where a file is identified by ma, ma_dm and doc_id
                // together.
                var cmd = new SqlCommand("SELECT file_name,file_contain FROM dmdoc2 WHERE ma =  @Ma AND ma_dm = @Ma_dm AND doc_id = @Doc_id;");
                cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
                cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
                cmd.Parameters.Add("@Doc_id", SqlDbType.Int).Value = doc_id;
                var dt = Sql.ExcuteReader(cmd);
                if (dt == null || dt.Tables.Count == 0)
                    return;

                var doc = dt.Tables[0];
                if (doc.Rows.Count == 0 || (doc.Rows[0][1] == DBNull.Value))
                    return;

                var filename = doc.Rows[0][0].ToString().Trim();
                if (string.IsNullOrEmpty(filename))
                    return;

                var ext = Path.GetExtension(filename);
                filename = Path.GetFileNameWithoutExtension(filename);

                var sfd = new SaveFileDialog();
                // This filter has no Web entry, so the numbers shift: ".pdf" matches entry 3
                // ("*.pdf"), giving (3 + 1) / 2 = 2.
                sfd.Filter = "Xml files (*.xml)|*.xml|PDF files (*.pdf)|*.pdf|Excel files (*.xls;*.xlsx)|*.xls;*.xlsx|All files (*.*)|*.*";
                sfd.FileName = filename;

                var splitted = sfd.Filter.Split('|');
                var index = -1;
                for (int i = splitted.Length - 1; i >= 0; i--)
                {
                    var temp = splitted[i];
                    if (!temp.Contains(ext))
                        continue;

                    index = (i + 1) / 2;
                    break;
                }

                sfd.FilterIndex = index;
                sfd.DefaultExt = ext;
                sfd.AddExtension = true;
                sfd.RestoreDirectory = true;

                if (sfd.ShowDialog() != true)
                    return;

                File.WriteAllBytes(sfd.FileName, (byte[])doc.Rows[0][1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }
        #endregion




        #endregion

        #region Delegate - Open
        /// <summary>
        /// Companion files copied next to a downloaded .html document so it can load them from its
        /// own folder.
        /// </summary>
        private static readonly string[] JsAndImgFiles = "details.js;sign-check.jpg;viewinvoice-bg.jpg".Split(';');
        /// <summary>
        /// Copies each file from the Hddv folder under the application path only when it exists
        /// there and is not yet in destFolder, so existing copies are never overwritten; every
        /// error is swallowed.
        /// </summary>
        private static void SynchroJsAndImgFiles(string destFolder)
        {
            try
            {
                var appFolder = Path.Combine(Env.AppPath, "Hddv");
                foreach (var filename in JsAndImgFiles)
                {
                    var sourceFile = Path.Combine(appFolder, filename);
                    var destFile = Path.Combine(destFolder, filename);
                    if (File.Exists(sourceFile) && !File.Exists(destFile))
                        File.Copy(sourceFile, destFile);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Synchronize dmdoc file with file client
        /// </summary>
        /// <param name="stt_rec">Voucher id of the file</param>
        /// <param name="doc_id">Id of the file in dmdoc data table</param>
        /// <returns>Full filepath on the local client</returns>
        public static string SynchroFile(string stt_rec, int doc_id)
        {

            // Returns the local path of a copy whose MD5 matches hash_code, downloading it when no
            // match exists; returns "" when the row or its content is missing or an error occurs.
            try
            {
                var cmd = new SqlCommand("SELECT file_name,hash_code FROM dmdoc WHERE stt_rec = @Stt_rec AND doc_id = @Doc_id;");
                cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
                cmd.Parameters.Add("@Doc_id", SqlDbType.Int).Value = doc_id;
                var dt = Sql.ExcuteReader(cmd);

                // A null result from ExcuteReader throws here; the catch below shows the message
                // and returns "".
                var doc = dt.Tables[0];
                if (doc.Rows.Count == 0)
                    return "";

                var dr = doc.Rows[0];
                var hashCode = dr["hash_code"].ToString();
                var filename = dr["file_name"].ToString().Trim();
                // Copies go to the user's Documents folder, shared across all records, which is
                // why the name collision handling below is needed.
                var tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var filename0 = Path.GetFileNameWithoutExtension(filename);
                var ext = Path.GetExtension(filename);

                filename = Path.Combine(tempFolder, Path.GetFileName(filename));

                // Tries the plain name, then name_1 up to name_98: an existing file with the
                // stored hash is reused at once, and the first name not on disk is taken for the
                // download. Example: report.pdf exists with another hash, report_1.pdf does not
                // exist, so the file is written as report_1.pdf. If all 99 candidates exist
                // without a match, the loop ends on report_99.pdf and that file is overwritten.
                for (int i = 1; i < 100; i++)
                {
                    if (!File.Exists(filename))
                        break;

                    var hash = Data.GetMD5HashFromFile(filename);
                    // Plain string equality, so the helper's hash text and the stored hash_code
                    // must use the same format, including letter case.
                    if (hash == hashCode)
                        return filename;

                    filename = Path.Combine(tempFolder, string.Format("{0}_{1}{2}", filename0, i, ext));
                }


                // Content is fetched by stt_rec and hash rather than doc_id, so any row of that
                // record with the same hash supplies the bytes.
                cmd = new SqlCommand("SELECT file_contain FROM dmdoc WHERE stt_rec = @Stt_rec AND hash_code = @Hash_code;");
                cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
                cmd.Parameters.Add("@Hash_code", SqlDbType.VarChar).Value = hashCode;
                var file = Sql.ExcuteScalar(cmd);
                if (file == null || file == DBNull.Value)
                    return "";

                var folder = Path.GetDirectoryName(filename);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                File.WriteAllBytes(filename, (byte[])file);
                // Only .html files, compared ignoring case, get the companion script and image
                // files.
                if (ext.Equals(".html", StringComparison.OrdinalIgnoreCase))
                    SynchroJsAndImgFiles(tempFolder);
                return filename;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return "";
            }

        }

        #region Delegate - SynchroFile2
        /// <summary>
        /// Synchronize dmdoc2 file with file client
        /// </summary>
        /// <param name="ma_dm">Catalog code of the file</param>
        /// <param name="ma">Item code of the file</param>
        /// <param name="doc_id">Id of the file in dmdoc2 data table</param>
        /// <returns>Full filepath on the local client</returns>
        public static string SynchroFile2(string ma_dm, string ma, int doc_id)
        {

            try
            {
                // Same lookup as SynchroFile but on dmdoc2 with ma, ma_dm and doc_id.
                var cmd = new SqlCommand("SELECT file_name,hash_code FROM dmdoc2 WHERE ma =  @Ma AND ma_dm = @Ma_dm AND doc_id = @Doc_id;");
                cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
                cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
                cmd.Parameters.Add("@Doc_id", SqlDbType.Int).Value = doc_id;
                var dt = Sql.ExcuteReader(cmd);

                var doc = dt.Tables[0];
                if (doc.Rows.Count == 0)
                    return "";

                var dr = doc.Rows[0];
                var hashCode = dr["hash_code"].ToString();
                var filename = dr["file_name"].ToString().Trim();
                var tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var filename0 = Path.GetFileNameWithoutExtension(filename);
                var ext = Path.GetExtension(filename);

                filename = Path.Combine(tempFolder, Path.GetFileName(filename));

                // Same probe as in SynchroFile: reuse a matching copy, otherwise take the first
                // free name from name, name_1 up to name_98.
                for (int i = 1; i < 100; i++)
                {
                    if (!File.Exists(filename))
                        break;

                    var hash = Data.GetMD5HashFromFile(filename);
                    if (hash == hashCode)
                        return filename;

                    filename = Path.Combine(tempFolder, string.Format("{0}_{1}{2}", filename0, i, ext));
                }


                // The content lookup is scoped to the same ma and ma_dm and matched by hash
                // instead of doc_id.
                cmd = new SqlCommand("SELECT file_contain FROM dmdoc2 WHERE ma =  @Ma AND ma_dm = @Ma_dm AND hash_code = @Hash_code;");
                cmd.Parameters.Add("@Ma", SqlDbType.VarChar).Value = ma;
                cmd.Parameters.Add("@Ma_dm", SqlDbType.VarChar).Value = ma_dm;
                cmd.Parameters.Add("@Hash_code", SqlDbType.VarChar).Value = hashCode;
                var file = Sql.ExcuteScalar(cmd);
                if (file == null || file == DBNull.Value)
                    return "";

                var folder = Path.GetDirectoryName(filename);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                // Unlike SynchroFile, no companion files are copied here, even for .html.
                File.WriteAllBytes(filename, (byte[])file);

                return filename;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return "";
            }

        }
        #endregion
        /// <summary>
        /// Open and view or edit document
        /// </summary>
        /// <param name="stt_rec">Voucher id of the file</param>
        /// <param name="doc_id">Id of the file in dmdoc data table</param>
        public static void Open(string stt_rec, int doc_id)
        {
            // SynchroFile has already reported any error, so an empty path just ends the call.
            var path = SynchroFile(stt_rec, doc_id);
            if (string.IsNullOrEmpty(path))
                return;

            // Process.Start with a file path opens it in the program associated with its
            // extension.
            System.Diagnostics.Process.Start(path);
        }

        #region Delegate - Open2
        /// <summary>
        /// Open and view or edit document2
        /// </summary>
        /// <param name="ma_dm">Catalog code of the file</param>
        /// <param name="ma">Item code of the file</param>
        /// <param name="doc_id">Id of the file in dmdoc2 data table</param>
        public static void Open2(string ma_dm, string ma, int doc_id)
        {
            // Empty means SynchroFile2 found nothing or has already shown its error.
            var path = SynchroFile2(ma_dm, ma, doc_id);
            if (string.IsNullOrEmpty(path))
                return;

            System.Diagnostics.Process.Start(path);
        }
        #endregion
        #endregion

    }
}
