/*
 * Sets up the app's startup state and holds static helpers shared across it. At startup it makes
 * sure the current user's registry key "MiriTorURL" exists and holds nine profile values, each
 * added as an empty string if missing. It then shows the login window as a modal dialog. Public
 * static fields hold the selected file and folder paths and two DataTables that other code reads
 * and writes. The helpers hash a file, read its bytes, build a file-name label from a row, remove
 * an array element and export a DataTable to an Excel workbook.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace ManageFile
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Opened writable (second argument true) so missing values can be added below.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("MiriTorURL", true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey("MiriTorURL", RegistryKeyPermissionCheck.ReadWriteSubTree);
                // If the key can't be created, startup returns here and the login dialog is not
                // shown.
                if (key == null) return;
                key.SetValue("SessionCode", "");
                key.SetValue("FullName", "");
                key.SetValue("FullNameWithNumber", "");
                key.SetValue("DOB", "");
                key.SetValue("Class", "");
                key.SetValue("Gender", "");
                key.SetValue("Mobile", "");
                key.SetValue("Email", "");
                key.SetValue("Address", "");
            }
            else
            {
                // Only value names absent from the existing key are written, so values already
                // stored are kept.
                string[] keysCheck = key.GetValueNames();
                if (!keysCheck.Contains("SessionCode")) key.SetValue("SessionCode", "");
                if (!keysCheck.Contains("FullName")) key.SetValue("FullName", "");
                if (!keysCheck.Contains("FullNameWithNumber")) key.SetValue("FullNameWithNumber", "");
                if (!keysCheck.Contains("DOB")) key.SetValue("DOB", "");
                if (!keysCheck.Contains("Class")) key.SetValue("Class", "");
                if (!keysCheck.Contains("Gender")) key.SetValue("Gender", "");
                if (!keysCheck.Contains("Mobile")) key.SetValue("Mobile", "");
                if (!keysCheck.Contains("Email")) key.SetValue("Email", "");
                if (!keysCheck.Contains("Address")) key.SetValue("Address", "");
            }
            // The key is closed before the modal dialog, so it is not held open while the login
            // window runs.
            key.Close();

            FrmLogin frmLogin = new FrmLogin();
            var showDialog = frmLogin.ShowDialog();
        }
        #region Init variable for starting settings app
        /// <summary>
        /// Static state shared by the whole app; it starts empty and is filled by other code.
        /// </summary>
        public static string SelectedFilePath = string.Empty;
        public static string SelectedFolderPath = string.Empty;
        public static DataTable PrimaryDataTable = new DataTable();
        public static DataTable SecondaryDataTable = new DataTable();
        public static string[] DefaultSettingNames = { "etclog/WriteLine.log" };
        #endregion

        public static string ComputeFileHash(string filename)
        {
            // Returns 32 lowercase hex characters: the 16-byte MD5 digest with each byte written
            // as "x2", so byte 0x0A becomes "0a".
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(fs);
            fs.Close();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
        public static byte[] ReadFileBytes(string filePath)
        {
            byte[] bytes = null;
            try
            {
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                // Create a byte array of file stream length
                BinaryReader br = new BinaryReader(fs);
                // The length is cast to int, so the whole file is read in one call.
                bytes = br.ReadBytes((int)fs.Length);
                br.Close();
            }catch(Exception ex)
            {
                // On any failure the error message is shown and null is returned, so callers must
                // check for null.
                MessageBoxResult messageBoxResult = MessageBox.Show(ex.Message);
            }
            return bytes;  //return the byte data
        }
        public static string BuildRowLabel(DataRow dr)
        {
            string label = "";
            string strChild1 = dr["ChildName1"].ToString().Trim();
            string strChild2 = dr["ChildName2"].ToString().Trim();
            string strChild3 = dr["ChildName3"].ToString().Trim();
            bool isChild1 = !string.IsNullOrEmpty(strChild1);
            bool isChild2 = !string.IsNullOrEmpty(strChild2);
            bool isChild3 = !string.IsNullOrEmpty(strChild3);
            // All three child columns must be non-blank after trimming; otherwise the label is "".
            bool isComplete = isChild1 && isChild2 && isChild3;
            if (isComplete)
            {
                // The first two columns add a fixed file name only on an exact, case-sensitive
                // match; other values add nothing. With "bua030s", "bua031s" and "intro", the
                // label becomes "crow.wavdove.wavintro.mp3".
                if (strChild1.Equals("dammy") || strChild1.Equals("Dummy")) label += "AttiBalaka.mp3";
                else if (strChild1.Equals("bua030s") || strChild1.Equals("ver008s")) label += "crow.wav";

                if (strChild2.Equals("dammy") || strChild2.Equals("dummy")) label += "AttiBalaka.mp3";
                else if (strChild2.Equals("bua031s") || strChild2.Equals("ver008s")) label += "dove.wav";
                else if (strChild2.Equals("bua030s") || strChild2.Equals("Dummy")) label += "crow.wav";

                // Inserting at the end of the string appends ".mp3" to the third column's value.
                label += strChild3.Insert(strChild3.Length, ".mp3");
                return label;
            }
            else
            {
                return "";
            }
        }

        public static T[] RemoveElementAt<T>(T[] source, int index)
        {
            // Builds a new array one element shorter. For {a,b,c,d} and index 1, the first copy
            // takes a, and the second copies c and d into positions 1 and 2, giving {a,c,d}. Both
            // copies assume 0 <= index < source.Length.
            T[] result = new T[source.Length - 1];
            if (index > 0) Array.Copy(source, 0, result, 0, index);
            if (index < source.Length - 1) Array.Copy(source, index + 1, result, index, source.Length - index - 1);
            return result;
        }

        public static bool ExportTableToExcel(DataTable dtExcels, string strColumns , string strHeader, string fullPath)
        {
            try
            {
                var wb = new Infragistics.Documents.Excel.Workbook();
                Infragistics.Documents.Excel.Worksheet wsNew;
                int step = 3;
                int row = 1;
                // strColumns lists columns split by ';', each as "column:header:width". For
                // example, "Name:Full name:5" reads the DataTable column Name, shows "Full name"
                // and sets the width to 5 * 40.
                string[] arrHeader = strColumns.Split(';');
                wsNew = wb.Worksheets.Add("Danh sách");
                // The title spans rows 1 to 2 and one merged column for each entry in strColumns.
                Infragistics.Documents.Excel.WorksheetMergedCellsRegion mergedCell = wsNew.MergedCellsRegions.Add(1, 1, 2, arrHeader.Length);
                mergedCell.CellFormat.Font.Bold = Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                mergedCell.CellFormat.Font.Italic = Infragistics.Documents.Excel.ExcelDefaultableBoolean.False;
                mergedCell.CellFormat.VerticalAlignment = Infragistics.Documents.Excel.VerticalCellAlignment.Center;
                mergedCell.Value = strHeader;
                mergedCell.CellFormat.Font.Height = 2000;
                int rowCount = dtExcels.Rows.Count;
                foreach (string headerRank in arrHeader)
                {
                    string[] arrHeaderRank = headerRank.Split(':');
                    wsNew.Rows[step].Cells[row].CellFormat.HorizontalAlignment = Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                    wsNew.Columns[row].Width = Global.parseInt(arrHeaderRank[2]) * 40;
                    wsNew.Rows[step].Cells[row].Value = arrHeaderRank[1];
                    Infragistics.Documents.Excel.WorksheetRowCollection rowTemp = wsNew.Rows;
                    // The header goes in row index 3, and step becomes 4, so data rows start at
                    // index 4 + i. Setting step back to 3 after each column puts every header on
                    // the same row.
                    int rowWs = step++;
                    rowTemp[rowWs].Cells[row].CellFormat.Font.Name = "Times new Roman";
                    for (int i = 0; i < rowCount; i++)
                    {
                        // A cell whose lookup throws, such as a column name not in the DataTable,
                        // is left empty and the export continues.
                        try
                        {
                            string cellValue = dtExcels.Rows[i][arrHeaderRank[0]].ToString();
                            wsNew.Rows[step + i].Cells[row].Value = string.IsNullOrEmpty(cellValue) ? "" : cellValue;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    row++;
                    step = 3;
                }
                wb.Save(fullPath, null);
                return true;
            }
            catch
            {
                // Any other failure, including the save, is reported only as false.
                return false;
            }
        }
    }
}
