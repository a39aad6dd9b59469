/*
 * Helpers for report handling: path parsing picks the currency group and language from the two
 * folders above a report file, and SQL lookups on dmbc, dmbcxemlt and ctinhd find related reports
 * and stored print output. SetControlsTranslate walks a DevExpress report tree to swap captions
 * and data bindings for second-language forms. GetTemplateBC keeps a local template file in step
 * with the database copy by comparing the stored hash_code with GetMD5HashFromFile of the disk
 * file. The only shared state is an option value that IsCtXemLT caches on first use.
 */
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using GarriLio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EvbeVel
{
    public class ReportLib
    {
        /// <summary>
        /// '#' marks the option as not yet read; IsCtXemLT replaces it with the trimmed M_VIEW_LT
        /// option on its first call and reuses that value afterwards.
        /// </summary>
        static string inxemlt = "#";
        /// <summary>
        /// Takes the folder two levels above the file: for C:\Rpt\VND\V\a.repx the split gives
        /// [..., "VND", "V", "a.repx"], so index Length-3 is "VND". VND and NT are mapped and any
        /// other folder name is returned as is; a path with fewer than three segments throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string GetMau(string filePath)
        {
            string[] sArr = filePath.Split(new char[] { '\\' });
            switch (sArr[sArr.Length - 3])
            {
                case "VND": { return "VND"; }
                case "NT": { return "Ngoại tệ"; }
                default:
                    return sArr[sArr.Length - 3];
            }
        }
        /// <summary>
        /// Same scheme one level up: the folder directly holding the file is the language code, so
        /// C:\Rpt\VND\V\a.repx gives "Việt"; B, E and V are mapped and other names pass through
        /// unchanged.
        /// </summary>
        public static string GetLan(string filePath)
        {
            string[] sArr = filePath.Split(new char[] { '\\' });
            switch (sArr[sArr.Length - 2])
            {
                case "B": { return " Việt - Anh"; }
                case "E": { return "Anh"; }
                case "V": { return "Việt"; }
                default:
                    return sArr[sArr.Length - 2];
            }
        }
        public static bool IsSetMode()
        {
            if (ReportManager.GetMode()) return true;
            return false;
        }

        /// <summary>
        /// 	Xu ly xem lai report xem thuoc tinh "IsCtXemLT" (XemLt hay Khong?) 
        /// </summary>
        public static bool IsCtXemLT(string ma_file)
        {
            // The option is read once; no shown code resets the cached value, so later changes to
            // it are not picked up.
            if (inxemlt == "#") inxemlt = Sys.Option["M_VIEW_LT"].ToString().Trim();
            // With the option off, every file gives false without a database query.
            if (inxemlt != "1") return false;
            SqlCommand sqlCommand = new SqlCommand("SELECT TOP 1  id FROM dmbcxemlt WHERE ma_file = @ma_file");
            sqlCommand.Parameters.Add("@ma_file", SqlDbType.NVarChar).Value = ma_file ?? string.Empty;
            object rt = Sql.ExcuteScalar(sqlCommand);
            // A file qualifies only when dmbcxemlt has a row for it; no row or a NULL id both give
            // false.
            if (rt == null || rt == DBNull.Value) return false;
            return true;
        }

        /// <summary>
        /// Translates a report tree in place. Unmatched texts are appended to dsExport.Tables[0] as
        /// three-value rows, so that table needs at least three columns; filename, languagePair and
        /// encoding are only passed down the recursion.
        /// </summary>
        public static void SetControlsTranslate(object parent_control, DataSet dsExport, string filename, DataTable dsLANG, string languagePair, System.Text.Encoding encoding)
        {
            // The type is checked by full name, so only an exact XtraReport gets its
            // calculated-field expressions translated; nested controls skip this block.
            if (parent_control.GetType().FullName.Equals("DevExpress.XtraReports.UI.XtraReport"))
            {
                DevExpress.XtraReports.UI.XtraReport xReport = parent_control as DevExpress.XtraReports.UI.XtraReport;
                foreach (DevExpress.XtraReports.UI.CalculatedField calField in xReport.CalculatedFields)
                {
                    string txtExpress = calField.Expression;
                    if (txtExpress.Contains("'"))
                    {
                        // Splitting on quotes puts quoted literals at odd indexes, also when the
                        // expression starts with a quote. Only those literals are looked up.
                        string[] arrExpressTrans = txtExpress.Split(new char[] { '\'' });
                        for (int i = 1; i < arrExpressTrans.Length; i += 2)
                        {
                            string src = string.Empty;
                            string des = string.Empty;
                            EnumerableRowCollection<DataRow> eDataRow = dsLANG.AsEnumerable().Where(c => c.Field<string>("caption").ToLower().Trim() == arrExpressTrans[i].ToLower().Trim());
                            // Matching ignores case and surrounding spaces; an all-caps literal
                            // such as 'TOTAL' gets an uppercased ecaption so its casing is kept.
                            if (eDataRow.Count() > 0)
                                des = arrExpressTrans[i] == arrExpressTrans[i].ToUpper() ? eDataRow.First()["ecaption"].ToString().ToUpper() : eDataRow.First()["ecaption"].ToString();
                            else
                            {
                                // An untranslated literal is recorded in all three columns and
                                // stays unchanged in the expression.
                                dsExport.Tables[0].Rows.Add(new object[] { arrExpressTrans[i], arrExpressTrans[i], arrExpressTrans[i] });
                            }
                            arrExpressTrans[i] = !string.IsNullOrEmpty(des) ? des : !string.IsNullOrEmpty(src) ? src : arrExpressTrans[i];
                        }
                        // Rejoining on the same quote restores the expression with only the
                        // literal parts swapped.
                        calField.Expression = string.Join("'", arrExpressTrans);
                    }
                }
            }

            // Recursion runs for every control with children before the type filter, so labels
            // inside tables and panels are reached even though the containers themselves are
            // skipped.
            foreach (DevExpress.XtraReports.UI.XRControl control in ((DevExpress.XtraReports.UI.XRControl)parent_control).Controls)
            {
                if (control.Controls.Count > 0)
                    SetControlsTranslate(control, dsExport, filename, dsLANG, languagePair, encoding);

                // Exact type comparison: subclasses of these three controls are not processed.
                if (!(control.GetType().Equals(typeof(DevExpress.XtraReports.UI.XRLabel)) || (control.GetType().Equals(typeof(DevExpress.XtraReports.UI.XRTableCell))) || (control.GetType().Equals(typeof(DevExpress.XtraReports.UI.XRCheckBox)))))
                    continue;

                // These three labels are only renamed with a 2 suffix; their text and bindings
                // stay untouched.
                if (control.Name == "lblten_cty")
                    control.Name = "lblten_cty2";
                else if (control.Name == "lbldia_chi")
                    control.Name = "lbldia_chi2";
                else if (control.Name == "lblpageinfo")
                    control.Name = "lblpageinfo2";
                else
                {
                    // Empty texts and texts containing label or tablecell are left as they are.
                    if (!string.IsNullOrEmpty(control.Text.Trim()) && !control.Text.ToLower().Contains("label") && !control.Text.ToLower().Contains("tablecell"))
                    {
                        string source = string.Empty;
                        string destination = string.Empty;
                        // Unlike the expression lookup, caption is compared case-sensitively with
                        // the uppercased text, so only captions stored in upper case can match.
                        EnumerableRowCollection<DataRow> eDataRow = dsLANG.AsEnumerable().Where(c => c.Field<string>("caption").Trim() == control.Text.ToUpper().Trim());
                        if (eDataRow.Count() > 0)
                            destination = control.Text == control.Text.ToUpper() ? eDataRow.First()["ecaption"].ToString().ToUpper() : eDataRow.First()["ecaption"].ToString();
                        else
                        {
                            dsExport.Tables[0].Rows.Add(new object[] { control.Text.Trim(), control.Text.Trim(), source });
                        }
                        // Falls back to the trimmed text, so an untranslated text loses its
                        // surrounding spaces.
                        control.Text = !string.IsNullOrEmpty(destination) ? destination : !string.IsNullOrEmpty(source) ? source : control.Text.Trim();
                    }

                    // New bindings are collected first and swapped in after the loop, since the
                    // collection is cleared before they are added.
                    DevExpress.XtraReports.UI.XRBinding[] xRBindings = new DevExpress.XtraReports.UI.XRBinding[control.DataBindings.Count];
                    for (int i = 0; i < control.DataBindings.Count; i++)
                    {
                        DevExpress.XtraReports.UI.XRBinding xRBinding = control.DataBindings[i];
                        string dMem = xRBinding.DataMember;
                        if (xRBinding.PropertyName.Equals("Text"))
                        {
                            // The last dot segment is the field name: a Text binding to
                            // Table.ten_vt starts with TEN, so its member becomes Table.ten_vt2,
                            // while Table.ma_vt keeps its member.
                            string name = xRBinding.DataMember.Split(new char[] { '.' })[xRBinding.DataMember.Split(new char[] { '.' }).Length - 1];
                            if (name.ToUpper().StartsWith("TEN"))
                                dMem = xRBinding.DataMember.Trim() + "2";
                        }
                        // Every binding is recreated, non-Text ones included, with property,
                        // source and format string copied.
                        DevExpress.XtraReports.UI.XRBinding newXRBinding = new DevExpress.XtraReports.UI.XRBinding(xRBinding.PropertyName, xRBinding.DataSource, dMem, xRBinding.FormatString);
                        xRBindings[i] = newXRBinding;
                    }
                    control.DataBindings.Clear();
                    control.DataBindings.AddRange(xRBindings);
                }
            }
        }

        private static string GetPrefix(string strInput, string format)
        {
            return strInput.Substring(0, strInput.IndexOf(format));
        }

        private static string GetSub(string strInput, string format)
        {
            return strInput.Substring(strInput.IndexOf(format) + format.Length, strInput.Length - 2 - strInput.IndexOf(format));
        }
        /// <summary>
        /// Finds a report sharing mau and lan with report parentID whose report column matches the
        /// LIKE pattern; returns that id, or an empty string when nothing matches.
        /// </summary>
        public static string GetID(string parentID, string report)
        {
            SqlCommand sqlCommand = new SqlCommand("SELECT a.id FROM dmbc a JOIN dmbc b ON a.mau=b.mau AND a.lan=b.lan WHERE b.id = @id AND a.report LIKE @report");
            sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = parentID;
            sqlCommand.Parameters.Add("@report", SqlDbType.Char).Value = report;
            object result = Sql.ExcuteScalar(sqlCommand);
            if (result != null)
                return result.ToString();
            return string.Empty;
        }
        /// <summary>
        /// Looks up print output by hash_code and returns the first row, or null when none matches.
        /// With isShow the print_data bytes are written to %Temp%\tmp.pdf, a process is started for
        /// that file, and the call blocks until it exits before deleting the file.
        /// </summary>
        public static DataRow FindInhd(string hasCode, bool isShow)
        {
            DataRow result = null;
            try
            {
                SqlCommand sqlCommand = new SqlCommand("select * from ctinhd where hash_code like @hash_code");
                sqlCommand.Parameters.Add("@hash_code", SqlDbType.VarChar, 128).Value = hasCode;
                DataTable data = Sql.ExcuteReader(sqlCommand).Tables[0];
                if (data.Rows.Count != 0)
                {
                    result = data.Rows[0];
                    if (isShow)
                    {
                        // A NULL print_data makes this cast throw; the catch shows the message and
                        // the found row is still returned.
                        var arr = (byte[])result["print_data"];
                        string FilePath = Environment.GetEnvironmentVariable("Temp") + "\\tmp.pdf";
                        var newFile = new FileStream(FilePath, FileMode.Create);
                        newFile.Write(arr, 0, arr.Length);
                        newFile.Close();
                        System.Diagnostics.Process browserCT = new System.Diagnostics.Process();
                        browserCT.StartInfo.FileName = FilePath;
                        browserCT.Start();
                        browserCT.WaitForExit();
                        File.Delete(FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Returns the MD5 of the file contents as 32 lowercase hex characters, the form compared
        /// with dmbc.hash_code in GetTemplateBC.
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            System.Security.Cryptography.MD5 md5 = new MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(file);
            file.Close();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
                sb.Append(retVal[i].ToString("x2"));
            return sb.ToString();
        }
        /// <summary>
        /// Recurses up to the root, whose Parent is null, then creates each missing level on the
        /// way back down.
        /// </summary>
        public static void CreateDirectory(DirectoryInfo dirInfo)
        {
            if (dirInfo.Parent != null)
                CreateDirectory(dirInfo.Parent);
            if (!dirInfo.Exists)
                dirInfo.Create();
        }
        /// <summary>
        /// Nothing happens unless exactly one dmbc row with that id has rpt_data.
        /// </summary>
        public static void GetTemplateBC(string id, string pathFile)
        {
            try
            {
                //Kiểm tra tờ khai
                SqlCommand sqlCommand = new SqlCommand("select hash_code from dmbc where id like @id AND rpt_data IS NOT NULL");
                sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;
                DataTable dt = Sql.ExcuteReader(sqlCommand).Tables[0];
                if (dt.Rows.Count == 1)
                {
                    DataRow dr = dt.Rows[0];
                    if (!File.Exists(pathFile))
                        CreateDirectory(new DirectoryInfo(Path.GetDirectoryName(pathFile)));
                    if (File.Exists(pathFile))
                    {
                        // Clears attributes such as read-only so the later FileMode.Create
                        // overwrite can succeed.
                        File.SetAttributes(pathFile, FileAttributes.Normal);
                        // A matching hash means the disk copy is current, so the download is
                        // skipped.
                        if (dr["hash_code"].ToString().Equals(GetMD5HashFromFile(pathFile)))
                            return;
                    }
                    sqlCommand = new SqlCommand("select rpt_data from dmbc where id like @id");
                    sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    var arr = (byte[])Sql.ExcuteReader(sqlCommand).Tables[0].Rows[0]["rpt_data"];
                    // FileMode.Create truncates an existing file, so the stored bytes replace it
                    // completely.
                    FileStream newFile = new FileStream(pathFile, FileMode.Create);
                    newFile.Write(arr, 0, arr.Length);
                    newFile.Close();
                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
    }
}
