/*
 * Supports a report designer and the loading of report templates. OnGetCustomRowCellEdit picks the
 * cell editor for each property-grid row by field name, using MatchesFilter and the shared
 * designDataSet and excludedPaths fields. FindDataSetInRows and FindDesignPanel search grid rows
 * and control trees recursively, and ApplyCellAlignment places labels beside a reference control
 * using the shared defaultLanguage. The static helpers read a registry flag, split template paths
 * into segments, build a template path from a data row, and refresh a local template file from the
 * database when its stored hash differs.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using DevExpress.XtraEditors.Repository;
using LorlaNor;

using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;


using System.Data.SqlClient;
using System.IO;
using System.Resources;
using System.Windows.Forms;

using Microsoft.Win32;

using DalnoLio;
using DevExpress.XtraVerticalGrid;
using DevExpress.XtraReports.UserDesigner;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraVerticalGrid.Rows;
using App.Instances;

namespace SysReport
{
public partial class ClsReport: MarshalByRefObject
{

    private bool MatchesFilter(string targetName)
    {
        // Returns true when any entry in excludedPaths matches the name, or when the name equals
        // one resource string; otherwise false.
        NameMatcher matcher = new NameMatcher();
        matcher.TargetName = targetName;
        // matcher.Matches serves as the predicate, so the excluded entries are tested in order and
        // the test stops at the first match.
        if (excludedPaths.Any(matcher.Matches))
            return true;
        else if (matcher.TargetName == ResourceStringReader.ReadCompressedString(311))
            return true;
        else
            return false;
    }


    // XR  * INI *
    /// <summary>
    /// Gán sự kiện GetCustomRowCellEdit
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// <remarks>
    /// Tạo RepositoryItemLookUpEdit cho ColumnEdit có BaseEdit là RepositoryItemLookUpEdit còn ngược lại Tạo
    ///  RepositoryItemTextEdit trả lại lên giao diện
    /// </remarks>
    private void OnGetCustomRowCellEdit(object sender, DevExpress.XtraVerticalGrid.Events.GetCustomRowCellEditEventArgs e)
    {
        // Editors are chosen in a fixed order: NOTE gets a read-only text editor, then one
        // resource-named field gets a table lookup, then any other name passing MatchesFilter gets
        // a plain text editor; every other row keeps the grid's default editor.
        string fieldEdit = e.Row.Properties.FieldName;

        if (fieldEdit == "NOTE")
        {
            RepositoryItemTextEdit tmpEdt = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();

            // The NOTE row's value is read as a DataSet by FindDataSetInRows, so here it is shown
            // but cannot be typed into.
            tmpEdt.ReadOnly = true;

            e.RepositoryItem = tmpEdt;
            return;
        }

        if (fieldEdit == ResourceStringReader.ReadCompressedString(349))
        {
            // With no design DataSet there are no table names to offer, so a plain text editor
            // replaces an empty lookup.
            if (designDataSet == null)
            {
                e.RepositoryItem = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
                return;
            }

            RepositoryItemLookUpEdit tmpEdt = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit();

            // The lookup offers one item per table name, in table order; a DataSet with tables
            // "Master" and "Detail" gives exactly those two choices.
            BindingList<string> listItemEdit = new BindingList<string>();

            foreach (DataTable item in designDataSet.Tables)
            {
                listItemEdit.Add(item.TableName);
            }

            tmpEdt.DataSource = listItemEdit;

            e.RepositoryItem = tmpEdt;
            return;
        }

        // Reached only when neither special field matched; a row that fails the filter leaves
        // e.RepositoryItem unchanged.
        if (MatchesFilter(e.Row.Properties.FieldName))
            e.RepositoryItem = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
    }


    /// <summary>
    /// Lấy thông tin master listItem (Nhà sx, vỏ xe)
    /// </summary>
    /// <param name="vGridRows"></param>
    /// <returns></returns>
    /// <remarks>
    /// Hàm truy tìm dòng ghi chú và trả lại Dataset chưa thông tin master listItem (Nhà sx, vỏ xe)
    /// </remarks>
    private DataSet FindDataSetInRows(VGridRows vGridRows)
    {
        // Depth-first search in display order: a row is checked before its children. The first
        // NOTE row ends the search, and if its value is not a DataSet the result is null without
        // looking further.
        foreach (BaseRow row in vGridRows)
        {
            if (row is null)
                continue;

            if (row.Properties.FieldName == "NOTE")
                return row.Properties.Value as DataSet;

            if (row.ChildRows.Count > 0)
            {
                // A null result from a subtree lets the search go on with the next sibling row.
                DataSet found = FindDataSetInRows(row.ChildRows);
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Lấy control đầu tiên trong một Container
    /// </summary>
    /// <param name="control"></param>
    /// <returns></returns>
    private object FindDesignPanel(Control control)
    {
        // A null container gives null, and a direct child that is an XRDesignPanel is returned
        // first. Recursion happens only for children that have controls of their own, so leaf
        // controls are not searched further.
        if (control == null) return null;
        foreach (Control ct in control.Controls)
        {
            if (ct is XRDesignPanel)
                return ct;

            foreach (Control ctChild in ct.Controls)
            {
                object fCtrol = FindDesignPanel(ct);
                if (fCtrol != null) return fCtrol;
            }
        }
        return null;
    }
    // XR  * END *


    private static bool IsRegistryFlagSet()
    {
        // A missing key counts as the flag being off.
        RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\seimitsu\printing");
        if (reg == null) return false;
        string singDB = (string)reg.GetValue("single_DB");
        // Only the exact string "Y" sets the flag; a missing value reads as null and gives false.
        return singDB == "Y";
    }


    public static void SetControlsFontFamily(object parent_control, string titleReport, string refReport, string filePath, DataTable dtReport, bool isFirst, string lang)
    {
        // Company info and the shared strings are prepared first, and commI is then passed on to
        // SetReportParameters.
        ComInfo commI = Lib.GetComInfo("");
        Res.InitializeStrings();
        SetReportParameters(parent_control, titleReport, refReport, filePath, dtReport, isFirst, lang, commI);
    }


    /// <summary>
    /// Căn tên, giá trị theo dạng 2 Column và tuy theo Control có truyền vào ( nếu có Control Value thì đặt vị trí tập trung)
    /// </summary>
    /// <param name="ctrlName"></param>
    /// <param name="ctrlValue"></param>
    /// <param name="ctrlLblValueSize"></param>
    /// <param name="ctrlAlignLine"></param>
    private static void ApplyCellAlignment(XRControl ctrlName, XRControl ctrlValue, XRControl ctrlLblValueSize, XRControl ctrlAlignLine)
    {
        // The anchor is ctrlAlignLine when given, else ctrlLblValueSize; the reference is
        // ctrlValue when given, else ctrlName. The method exits if either is missing or the anchor
        // is hidden.
        XRControl tmpCtrlAlignLine = ctrlLblValueSize;
        if (ctrlAlignLine != null) tmpCtrlAlignLine = ctrlAlignLine;

        if (tmpCtrlAlignLine == null)
            return;

        XRControl tmpControl = ctrlName;
        if (ctrlValue != null)
            tmpControl = ctrlValue;

        if (tmpControl == null)
        {            
            return;
        }
        
        if (!tmpCtrlAlignLine.Visible)
            return;

        // Alignment is applied only when defaultLanguage is empty or "Ms".
        if (defaultLanguage != "" && defaultLanguage != "Ms")
            return;

        // With one label, the anchor sits right of the reference at the same Top: reference Left
        // 100, Width 50 gives anchor Left 150. With two, the labels chain: ctrlLblValueSize at 150
        // with Width 30 puts ctrlAlignLine at 180.
        if (ctrlLblValueSize == null || ctrlAlignLine == null)
        {
            tmpCtrlAlignLine.Top = tmpControl.Top;
            tmpCtrlAlignLine.Left = tmpControl.Left + tmpControl.Width;
            tmpCtrlAlignLine.TextAlignment = TextAlignment.MiddleLeft;
        }
        else
        {
            ctrlLblValueSize.Top = tmpControl.Top;
            ctrlLblValueSize.Left = tmpControl.Left + tmpControl.Width;
            ctrlLblValueSize.TextAlignment = TextAlignment.MiddleLeft;

            ctrlAlignLine.Top = ctrlLblValueSize.Top;
            ctrlAlignLine.Left = ctrlLblValueSize.Left + ctrlLblValueSize.Width;
            ctrlAlignLine.TextAlignment = TextAlignment.MiddleLeft;
        }
    }

    public static string GetMau(string filePath)
    {
        // Uses the third-from-last backslash segment: "C:\Rpt\X-3\JA\a.repx" gives "X-3". A path
        // with fewer than three segments gives a negative index and throws.
        string[] strPath = filePath.Split('\\');


        switch (strPath[strPath.Length - 3])
        {
            case "X-3":
                return "X-3";
            case "X+2":
                return ResourceStringReader.ReadCompressedString(3528);
            default:
                return strPath[strPath.Length - 3];
        }
    }

    public static string GetLan(string filePath)
    {
        string[] strPath = filePath.Split('\\');

        // Uses the second-from-last segment, the folder that holds the file; "JA", "EN" and "VI"
        // map to resource strings, and any other name is returned as it is.
        switch (strPath[strPath.Length - 2])
        {
            case "JA": return ResourceStringReader.ReadCompressedString(3554);
            case "EN": return ResourceStringReader.ReadCompressedString(3577);
            case "VI": return ResourceStringReader.ReadCompressedString(3584);
            default: return strPath[strPath.Length - 2];
        }
    }
#region

    /// <summary>
    /// Đường dẫn thiết kế của Report : là thiết kế của biểu mẫu nào
    /// </summary>
    /// <param name="currentRecord"></param>
    /// <returns></returns>
    public static string GetPathTemplateReport (DataRow currentRecord)
    {
        string path = Drive.CombinePath(currentRecord[ResourceStringReader.ReadCompressedString(3593)].ToString(), currentRecord[ResourceStringReader.ReadCompressedString(3600)].ToString());

        // Folder, subfolder and file names are the last path segments of three columns of the
        // record.
        string folderName = Path.GetFileName(currentRecord[ResourceStringReader.ReadCompressedString(3593)].ToString());
        string subFolderName = Path.GetFileName(currentRecord[ResourceStringReader.ReadCompressedString(3600)].ToString());
        string fileName = Path.GetFileName(currentRecord[ResourceStringReader.ReadCompressedString(3607)].ToString());
        string[] arrAdditional = null;

        // A non-empty last segment of CRPT_PATH_ADDITIONAL is split on '|' into extra template
        // file names.
        if (currentRecord["CRPT_PATH_ADDITIONAL"] != DBNull.Value && !string.IsNullOrEmpty(Path.GetFileName(currentRecord["CRPT_PATH_ADDITIONAL"].ToString())))
        {
            // Thiết kế kết hợp
            arrAdditional = Path.GetFileName(currentRecord["CRPT_PATH_ADDITIONAL"].ToString()).Split(new char[] { '|' });
        }

        string strDefault = path;

        // Returns "" unless all three names are non-empty. The file's extension becomes ".vcs":
        // base "D:\T" and file "r.repx" give "D:\T\r.vcs". Each additional name is also changed to
        // ".vcs", joined directly to strDefault, and appended after a '|'.
        if (!string.IsNullOrEmpty(subFolderName) && !string.IsNullOrEmpty(folderName) && !string.IsNullOrEmpty(fileName))
        {
            path = Path.Combine(path, fileName.Replace(Path.GetExtension(fileName), ".vcs"));
            if (arrAdditional != null)
            {
                for (int i = 0; i < arrAdditional.Length; i++)
                    path = path + "|" + strDefault + arrAdditional[i].Replace(Path.GetExtension(arrAdditional[i]), ".vcs");
            }
            return path;
        }
        else return "";
    }
#endregion

    // Business ////////////////////////////////////////////////////////////////////
    public static void GetTemplateBC(string id, string pathFile)
    {
        try {
            // Only when the query returns exactly one row does anything happen; zero or several
            // rows leave the file untouched.
            SqlCommand comm = clsCommon.CreateSqlCommandProcStoreEx("sma_sf_018");
            
            comm.Parameters.Add("@pCRPT_ID", SqlDbType.Int).Value = id;
            
            DataTable dtTable = clsCommon.execCommandGetDataSet(comm).Tables[0];
            if (dtTable.Rows.Count == 1)
            {
                DataRow row = dtTable.Rows[0];
                // Parent directories are created before the file is written.
                if (!File.Exists(pathFile)) CreateParentDirectories(new DirectoryInfo(Path.GetDirectoryName(pathFile)));

                if (File.Exists(pathFile))
                {
                    // Attributes are reset to Normal so a read-only file can be overwritten.
                    File.SetAttributes(pathFile, FileAttributes.Normal);

                    // If the local file's hash equals the stored CRPT_DATA, the local copy is kept
                    // and no content is downloaded.
                    if (row["CRPT_DATA"].ToString().Equals(clsCommon.GetFileHash(pathFile))) return;
                }

                comm = clsCommon.CreateSqlCommandProcStoreEx(ResourceStringReader.ReadCompressedString(3819));
                comm.Parameters.Add("@pCRPT_ID", SqlDbType.Int).Value = id;
                // A second procedure supplies the file bytes, read from the first row of its first
                // table.
                byte[] btContent = (byte[])clsCommon.execCommandGetDataSet(comm).Tables[0].Rows[0][ResourceStringReader.ReadCompressedString(3906)];

                // FileMode.Create truncates an existing file, or creates a new one.
                FileStream fsWrite = new FileStream(pathFile, FileMode.Create);
                fsWrite.Write(btContent, 0, btContent.Length);
                fsWrite.Close();                
            }
        }
        catch (Exception ex)
        {
            // Exceptions are only shown in a message box and never rethrown, so the caller gets no
            // sign that the call failed.
            System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(ex.Message);
        }
    }
}

}
