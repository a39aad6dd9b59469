/*
 * Uploads the documents listed for one key into SQL Server inside a single transaction, converting
 * some of them first through an external XML-driven tool. Button_Click picks the data-table rows
 * for the key given to the constructor and finds each file under the source folder. It uploads a
 * file only when its hash differs from the row's Width value. When a row's Xml column is empty,
 * MergeXmlFiles first fills the XML templates beside the executable, and StartXmlProcess runs the
 * tool. The converted copy is then uploaded in place of the source file.
 */
using ManageFile.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows;

namespace ManageFile
{
    public partial class FrmPath : Window
    {
        // Window's own Resources property hides Properties.Resources inside this class; this name brings the part's strings back.
        private class Resources : Properties.Resources { }

        /// <summary>
        /// Key set once by the constructor; it filters the rows, selects the extra subfolder and is
        /// sent as the KeyNo parameter.
        /// </summary>
        string sPath = string.Empty;

        public FrmPath(string sPath)
        {
            InitializeComponent();
            this.sPath = sPath;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // An empty or missing source folder stops here, so the last-character check below
            // never runs on an empty string.
            if (Directory.Exists(SourceTextBox.Text))
            {
                // The row filter is the key wrapped between two resource strings; the null check
                // on the next line also guards dr.
                DataRow[] dr = App.PrimaryDataTable?.Select(Resources.SelectParentFileNameAll + sPath+ Resources.ComDeli);
                if (App.PrimaryDataTable != null)
                {
                    SqlConnection objConn = new SqlConnection(App.SelectedFolderPath);
                    objConn.Open();
                    // Every row's update shares this one transaction; disposing it in finally
                    // without Commit discards all updates made before an exception.
                    SqlTransaction objTrans = objConn.BeginTransaction();
                    SqlCommand objComm = new SqlCommand();
                    objComm.Transaction = objTrans;
                    objComm.Connection = objConn;
                    try
                    {                   
                        for (int i = 0; i < dr.Length; i++)
                        {
                            // Ensures exactly one trailing backslash, e.g. "D:\In" becomes
                            // "D:\In\" and "D:\In\" stays as is.
                            string filePath = SourceTextBox.Text + (SourceTextBox.Text.Substring(SourceTextBox.Text.Length - 1) != @"\" ? @"\" : "");
                            // Only for this one key the files sit in a subfolder named after the
                            // key, e.g. "D:\In\" + key + "\" + file name.
                            if (sPath == Resources.PayDischarge)
                            {
                                filePath += sPath + @"\";
                            }
                            filePath += dr[i][Resources.FileName].ToString();

                            if (File.Exists(filePath))
                            {
                                string fileName = App.ComputeFileHash(filePath);
                                // Rows whose Width value already equals the file's current hash
                                // are skipped, so unchanged files are not uploaded again.
                                if (!dr[i][Resources.Width].ToString().Equals(fileName))
                                {
                                    // An empty Xml column marks a file that must be converted
                                    // before upload; other files are uploaded as read.
                                    if (dr[i][Resources.Xml].ToString().Equals(Resources.EmptyString))
                                    {
                                        string strObject = Path.GetFullPath(Resources.JvpPhStr);
                                        string strXmlPath = TargetTextBox.Text;
                                        List<string> objList = new List<string>();
                                        objList.Add(filePath);
                                        // The single file is passed as a one-item list; the
                                        // conversion output folder is the full path of JvpPhStr
                                        // and the tool path comes from TargetTextBox.
                                        if (!MergeXmlFiles(strObject, strXmlPath, objList))
                                        {
                                            MessageBox.Show(Resources.FileMsg + filePath + Resources.NotProcessed);
                                            // break ends the loop but still reaches Commit, so
                                            // updates already executed for earlier rows are kept.
                                            break;
                                        }

                                        // The converted file is expected under the same name in
                                        // the output folder, and its hash replaces the source
                                        // hash.
                                        filePath = Path.GetFullPath(Resources.JvpPhStr) + @"\" + dr[i][Resources.FileName].ToString();
                                        if (!File.Exists(filePath))
                                        {
                                            MessageBoxResult notFound = MessageBox.Show(Resources.FileMsg + filePath + Resources.NotExists);
                                            break;
                                        }

                                        fileName = App.ComputeFileHash(filePath);
                                    }

                                    byte[] b = App.ReadFileBytes(filePath);
                                    // The command object is reused for every row, so its
                                    // parameters are cleared before each new set is added.
                                    objComm.Parameters.Clear();
                                    objComm.CommandText = Resources.ExecSpUpdMarine;
                                    objComm.Parameters.Add(Resources.KeyNo, SqlDbType.NVarChar).Value = sPath;
                                    objComm.Parameters.Add(Resources.VoyNo, SqlDbType.NVarChar).Value = dr[i][Resources.FileName].ToString();
                                    // The FolderPath parameter carries the hash of the uploaded
                                    // file, not a folder.
                                    objComm.Parameters.Add(Resources.FolderPath, SqlDbType.NVarChar).Value = fileName;
                                    objComm.Parameters.Add(Resources.DocFile, SqlDbType.Image).Value = b;
                                    objComm.Parameters.Add(Resources.DocDateFile, SqlDbType.SmallDateTime).Value = DateTime.Now;
                                    objComm.Parameters.Add(Resources.Username, SqlDbType.NVarChar).Value = Environment.UserName;
                                    objComm.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // A missing source file only shows a message; the loop continues
                                // with the next row.
                                MessageBoxResult result = MessageBox.Show(Resources.FileMsg + filePath + Resources.NotExists);
                            }
                        }
                        objTrans.Commit();
                        MessageBox.Show(Resources.UploadSuccess);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxResult result = MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        objComm.Dispose();
                        objTrans.Dispose();
                        objConn.Dispose();
                    }
                }
            }
            else
            {
                MessageBox.Show(Resources.ChkPath);
            }
        }

        /// <summary>
        /// Returns false after showing a message if a template is missing, the tool reports
        /// failure, or any step throws. Otherwise it returns true once every file has been copied,
        /// queued or converted.
        /// </summary>
        public bool MergeXmlFiles(string xmlObject, string xmlPath, List<string> objList)
        {
            string strXmlPath = AppDomain.CurrentDomain.BaseDirectory + Resources.XmlExt;
            string strXmlSettingPath = AppDomain.CurrentDomain.BaseDirectory + Resources.XmlSettingExt;
            string strXmlAllNotExistPath = AppDomain.CurrentDomain.BaseDirectory + Resources.XmlAllNotExistExt;
            string strXmlAllPath = AppDomain.CurrentDomain.BaseDirectory + Resources.XmlAllExt;

            if (!File.Exists(strXmlPath))
            {
                MessageBoxResult notFound = MessageBox.Show(Resources.XmlFileNotExist);
                return false;
            }
            else if (!File.Exists(strXmlAllNotExistPath))
            {
                MessageBox.Show(Resources.XmlNotExist);
                return false;
            }
            else
            {
                // Clears read-only flags so the templates can be overwritten by Save; both files
                // must already exist or this throws.
                File.SetAttributes(strXmlAllNotExistPath, FileAttributes.Normal);
                File.SetAttributes(strXmlAllPath, FileAttributes.Normal);
                XDocument xdoc = XDocument.Load(strXmlPath);
                int i = 0;
                try
                {
                    // Points the template's first XmlFileList name attribute at the output folder.
                    XAttribute folderAttribute = xdoc.Descendants(Resources.XmlFile).Elements(Resources.XmlFileList).Attributes(Resources.XmlName).First();
                    folderAttribute.Value = xmlObject;
                    // Keeps a detached copy of the first XmlList entry as a prototype, then strips
                    // all entries so only listed files are added back.
                    XElement fileElement = new XElement(xdoc.Descendants(Resources.XmlFile).Elements(Resources.XmlList).First());
                    xdoc.Descendants(Resources.XmlList).Remove();
                    // Runs one extra pass (i == Count) to flush queued entries, e.g. one file
                    // gives passes 0 and 1.
                    for (i = 0; i <= objList.Count; i++)
                    {
                        if (xdoc.Descendants(Resources.XmlList).Count() > 0 && i == objList.Count)
                        {
                            // The queued entries are written to the AllNotExist file and converted
                            // together in one tool run.
                            xdoc.Save(strXmlAllNotExistPath);
                            if (StartXmlProcess(xmlPath, strXmlAllNotExistPath, strXmlAllNotExistPath) == 1)
                            {
                                return false;
                            }
                            xdoc.Descendants(Resources.XmlList).Remove();
                        }

                        if (i < objList.Count)
                        {
                            string sFileAllPath = objList[i];
                            // A path without a backslash makes the Substring on the next line
                            // throw, which the catch turns into false.
                            string sFileName = objList[i].Substring(objList[i].LastIndexOf(@"\") + 1);
                            string sFilePath = objList[i].Substring(0, objList[i].LastIndexOf(@"\"));
                            // Names containing either copy extension are copied into the output
                            // folder, overwriting any existing copy, with no conversion.
                            if (sFileName.ToLower().Contains(Resources.CopyExt) || sFileName.ToLower().Contains(Resources.CopyExtAlt))
                            {
                                File.Copy(objList[i], xmlObject + @"\" + sFileName, true);
                            }
                            else if (sFileName.EndsWith(Resources.ConvertExt) || sFileName.EndsWith(Resources.ConvertExtAlt))
                            {
                                bool isOrdinaryFile;
                                // A file is ordinary when its trimmed name is non-blank and not
                                // among the lower-cased default setting names, and its folder part
                                // is non-blank.
                                if (!string.IsNullOrEmpty(sFileName.Trim()) && !((IEnumerable<string>)App.DefaultSettingNames).Contains(sFileName.Trim().ToLower()))
                                    isOrdinaryFile = !string.IsNullOrEmpty(sFilePath.Trim());
                                else
                                    isOrdinaryFile = false;

                                if (isOrdinaryFile)
                                {
                                    // Each entry is a fresh copy of the previous one with its
                                    // XmlPath replaced, so entries never share a node.
                                    fileElement = new XElement(fileElement);
                                    fileElement.SetAttributeValue(Resources.XmlPath, sFileAllPath);
                                    xdoc.Descendants(Resources.XmlFile).First().Add(fileElement);
                                }
                                else if (((IEnumerable<string>)App.DefaultSettingNames).Contains(sFileName.Trim().ToLower()))
                                {
                                    // A default settings file is converted immediately on its own,
                                    // using the separate settings template saved to the All file.
                                    XDocument xdocSetting = XDocument.Load(strXmlSettingPath);
                                    XAttribute settingAttribute = xdocSetting.Descendants(Resources.XmlFile).Elements(Resources.XmlFileList).Attributes(Resources.XmlName).First();
                                    settingAttribute.Value = xmlObject;
                                    XElement settingElement = new XElement(xdocSetting.Descendants(Resources.XmlFile).Elements(Resources.XmlList).First());
                                    xdocSetting.Descendants(Resources.XmlList).Remove();
                                    settingElement = new XElement(settingElement);
                                    settingElement.SetAttributeValue(Resources.XmlPath, sFileAllPath);
                                    xdocSetting.Descendants(Resources.XmlFile).First().Add(settingElement);
                                    xdocSetting.Save(strXmlAllPath);
                                    if (StartXmlProcess(xmlPath, strXmlAllPath, strXmlAllPath) == 1)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBoxResult result = MessageBox.Show(Resources.XmlProcessError);
                    MessageBoxResult result2 = MessageBox.Show(ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 1 without starting anything when the file has no XmlList entries. Otherwise it
        /// returns the tool's exit code, which callers treat as failure only when it is 1.
        /// </summary>
        int StartXmlProcess(string xmlPath, string xmlInput, string xmlOutput)
        {
            XDocument xdoc = XDocument.Load(xmlOutput);
            if (xdoc.Descendants(Resources.XmlList).Count() == 0) return 1;
            else
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = xmlPath;
                // The tool receives the input file between two resource argument strings;
                // xmlOutput is only inspected for entries.
                startInfo.Arguments = Resources.ArgumentsStart + xmlInput + Resources.Arguments;
                startInfo.RedirectStandardOutput = false;
                startInfo.UseShellExecute = true;
                System.Diagnostics.Process strProcess = new System.Diagnostics.Process();
                strProcess.StartInfo = startInfo;
                try
                {
                    strProcess.Start();
                    // Blocks the UI thread until the tool exits, so conversions run strictly one
                    // after another.
                    strProcess.WaitForExit();
                    if (strProcess.ExitCode == 1)
                    {
                        string strErrMsg = "";
                        using (System.IO.StreamReader reader = strProcess.StandardError)
                        {
                            String s;
                            while ((s = reader.ReadLine()) != null)
                            {
                                // Blank error lines are dropped and each kept line ends with a
                                // newline.
                                if (!string.IsNullOrEmpty(s))
                                {
                                    strErrMsg = strErrMsg + s;
                                    strErrMsg = strErrMsg + Environment.NewLine;
                                }
                            }
                        }

                        MessageBoxResult result = MessageBox.Show(strErrMsg);
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxResult result = MessageBox.Show(ex.Message);
                }

                return strProcess.ExitCode;
            }
        }
    }
}
