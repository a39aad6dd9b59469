/*
 * Runs a window that lists report templates in a grid and lets the user open, add, edit, delete,
 * copy, paste and translate them. At load the grid is bound to ReportManager's data and a language
 * flag is set. Function keys on the grid call the same handlers as the buttons, passing null
 * sender and args. Open and copy both split the template path on '|' and resolve an id for each
 * file before passing it to ReportLib.GetTemplateBC. After each dialog or change the grid is
 * rebound to the source used at load.
 */
using DevExpress.XtraReports.UI;
using Infragistics.Windows.DataPresenter;
using Microsoft.Win32;
using DalnoLio;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Text;

namespace EvbeVel
{
    /// <summary>
    /// Interaction logic for the FrmListTemplate.xaml
    /// </summary>
    public partial class FrmListTemplate : Form
    {
        /// <summary>
        /// Resource object fetched in Form_Loaded; its Value is true only when the startup language
        /// code is exactly "V".
        /// </summary>
        CodeValueBindingObject Voucher_Lan0;
        /// <summary>
        /// Public handle to the grid, assigned at the end of Form_Loaded, so it stays null until
        /// the window has loaded.
        /// </summary>
        public BasicGridView XGTemplateRp;


        public bool IsModify
        {
            get { return (bool)GetValue(IsModifyProperty); }
            set { SetValue(IsModifyProperty, value); }
        }
        /// <summary>
        /// Registered with a default of false; the IsModify wrapper above only reads and writes
        /// this dependency property.
        /// </summary>
        public static readonly DependencyProperty IsModifyProperty =
            DependencyProperty.Register("IsModify", typeof(bool), typeof(FrmListTemplate), new UIPropertyMetadata(false));

        public FrmListTemplate()
        {
            InitializeComponent();
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // FindResource throws if the key is missing, so the XAML must define a resource named
            // Voucher_Lan0 of this type.
            Voucher_Lan0 = (CodeValueBindingObject)FindResource("Voucher_Lan0");
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");

            XGTemplateReport.DataSource = ReportManager.dt.DefaultView;
            // Hooked on key-up, so each shortcut fires once per key release rather than repeating
            // while the key is held.
            XGTemplateReport.PreviewKeyUp += new KeyEventHandler(XGTemplateReport_PreviewKeyUp);
            XGTemplateRp = XGTemplateReport;
        }
        private void XGTemplateReport_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Each shortcut calls a handler with null sender and args; the double-click handler
            // treats null args as a keyboard request and skips its hit test.
            switch (e.Key)
            {
                case Key.F2:
                    XGTemplateReport_PreviewMouseDoubleClick(null, null);
                    break;
                case Key.F3:
                    BtnModify_Click(null, null);
                    break;
                case Key.F4:
                    BtnInsert_Click(null, null);
                    break;
                case Key.F8:
                    BtnDelete_Click(null, null);
                    break;

                case Key.F9:
                    // F9 translates the selected template into a second layout file and registers
                    // it as a new row; it needs exactly one selected record.
                    if (XGTemplateReport.ActiveRecord == null || XGTemplateReport.SelectedItems.Count() != 1)
                        break;

                    string pathRepx = string.Empty;
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.DefaultExt = ".repx";
                    dlg.ValidateNames = false;
                    // Cancelling the dialog leaves the handler before anything is copied, so there
                    // is no temp file to remove.
                    if (dlg.ShowDialog() != true)
                        return;

                    pathRepx = dlg.FileName;
                    DataRecord dr = XGTemplateReport.ActiveRecord as DataRecord;
                    string path = ReportManager.Drive.GetFile(dr.DataItem as DataRowView);
                    // Working copy in the user's temp folder; the overwrite flag lets a copy left
                    // over from an earlier run be replaced.
                    string pathTmp = Environment.GetEnvironmentVariable("Temp") + "\\tmp.repx";
                    File.Copy(path, pathTmp, true);
                    // Setting the attributes to Archive alone drops any ReadOnly flag copied from
                    // the source, so the delete in finally can succeed.
                    File.SetAttributes(pathTmp, FileAttributes.Archive);
                    try
                    {
                        XtraReport xtraReport = new XtraReport();
                        xtraReport.LoadLayout(pathTmp);

                        DataTable dt = new DataTable();
                        SqlCommand cmd = new SqlCommand("SELECT * FROM languagedictionary");
                        dt = Sql.ExcuteReader(cmd).Tables[0];

                        // Empty container with one Object table holding caption, vcaption and
                        // ecaption columns, passed to the translate call together with the
                        // dictionary rows and the "vi|en" pair.
                        DataSet ds = new DataSet("Form");
                        ds.Tables.Add(new DataTable("Object"));
                        ds.Tables[0].Columns.Add("caption", typeof(string));
                        ds.Tables[0].Columns.Add("vcaption", typeof(string));
                        ds.Tables[0].Columns.Add("ecaption", typeof(string));

                        ReportLib.SetControlsTranslate(xtraReport, ds, pathRepx, dt, "vi|en", Encoding.UTF8);

                        // The translated layout is written to the path the user picked, not to the
                        // temp copy.
                        xtraReport.SaveLayout(pathRepx);
                        xtraReport.ClosePreview();

                        // Clones every column of the selected row into a new row of the same
                        // table, changes only lan to "Anh" and inserts it; if the returned id is
                        // "0", the designer is not opened and the form stays open.
                        DataRow drInsert = (dr.DataItem as DataRowView).Row.Table.NewRow();
                        drInsert.ItemArray = (dr.DataItem as DataRowView).Row.ItemArray;
                        drInsert["lan"] = "Anh";
                        string id = ReportManager.InsertTemplateReport(drInsert);
                        if (!id.Equals("0"))
                        {
                            // The designer receives the new id but the lan value of the originally
                            // selected row.
                            ReportManager.ReportObj.ViewDesignReport(pathRepx, id, ReportManager.DataSetReport, false, true, dr.Cells["lan"].Value.ToString());
                            this.Close();
                        }

                        XGTemplateReport.DataSource = ReportManager.dt.DefaultView;
                    }
                    catch (Exception ex)
                    {
                        GarviDor.ErrorLog.CatchMessage(ex);
                    }
                    finally
                    {
                        // Runs whether translation succeeds or throws, so the temp copy is removed
                        // after every attempt that reaches the try block.
                        if (File.Exists(pathTmp))
                            File.Delete(pathTmp);
                    }
                    break;
            }
        }

        private void XGTemplateReport_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With real mouse args, only a double-click inside a record's cell area goes on,
                // so clicks on headers or empty space are ignored; with null args (F2) this check
                // is skipped.
                if (e != null && Infragistics.Windows.Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject, typeof(DataRecordCellArea), true) == null)
                    return;
                if (XGTemplateReport.ActiveRecord == null)
                    return;

                DataRecord dr = XGTemplateReport.ActiveRecord as DataRecord;
                string path = ReportManager.GetPathTemplateReport(dr);

                if (string.IsNullOrEmpty(path))
                    return;

                // The path may hold several files joined by '|'; for example,
                // dir\Main.repx|dir\Sub.repx gives two items, and each is opened in turn.
                string[] sPath = path.Split('|');
                for (var i = 0; i < sPath.Length; i++)
                {
                    string item = sPath[i];
                    string[] arr = item.Split('\\');
                    // File name without its extension: dir\Main.repx gives Main. A name with no
                    // dot makes Substring throw, which ends in the catch below.
                    string fileReport = arr[arr.Length - 1].Substring(0, arr[arr.Length - 1].LastIndexOf('.'));

                    DataRowView drv = dr.DataItem as DataRowView;

                    string id = string.Empty;
                    // When the file name equals the row's trimmed report column, the row's own id
                    // is used; any other file looks up its id from the row id and the file name.
                    if (fileReport.Equals(drv["report"].ToString().Trim()))
                        id = drv["id"].ToString();
                    else
                        id = ReportLib.GetID(drv["id"].ToString(), fileReport);

                    // An empty id ends the whole loop, so later files in the path are not opened.
                    if (string.IsNullOrEmpty(id))
                        return;

                    ReportLib.GetTemplateBC(id, item);

                    // An existing file opens in the designer with the create flag false; for a
                    // missing file the user is asked first, and it opens with the flag true only
                    // on Yes.
                    if (File.Exists(item))
                        ReportManager.ReportObj.ViewDesignReport(item, id, ReportManager.DataSetReport, false, true, drv["lan"].ToString());
                    else if (ExMessageBox.Show(-875, "Mẫu báo cáo không tồn tại, muốn tạo mới không?", MessageBoxButton.YesNo, MessageBoxImage.Question).Equals(MessageBoxResult.Yes))
                        ReportManager.ReportObj.ViewDesignReport(item, id, ReportManager.DataSetReport, true, true, drv["lan"].ToString());
                }
                return;
            }
            catch
            {
                // Any exception in the steps above ends with this one message box and is not
                // logged.
                ExMessageBox.Show(-880, "Mẫu report không hợp quy định!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void BtnInsert_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With one row selected, the dialog edits that record with ReadOnly false;
                // afterwards the grid is rebound and the same position is selected again by index.
                if (XGTemplateReport.ActiveRecord != null && XGTemplateReport.SelectedItems.Count() == 1)
                {
                    int index = XGTemplateReport.ActiveRecord.Index;
                    DataRecord dr = XGTemplateReport.ActiveRecord as DataRecord;
                    // The report cell is trimmed before the dialog binds, so the dialog sees the
                    // name without padding spaces.
                    dr.Cells["report"].Value = dr.Cells["report"].Value.ToString().Trim();
                    FrmDetailTemplateReport frm = new FrmDetailTemplateReport();
                    frm.Owner = this;
                    frm.ReadOnly = false;
                    frm.DataContext = dr;
                    frm.ShowDialog();
                    XGTemplateReport.DataSource = ReportManager.dt.DefaultView;
                    XGTemplateReport.ActiveRecord = XGTemplateReport.Records[index];
                }
                else
                {
                    // Without a single selection, a blank row is added to the table behind the
                    // current view, and the dialog is bound to the grid's first record.
                    DataRow drInsert = (XGTemplateReport.DataSource as DataView).Table.NewRow();
                    (XGTemplateReport.DataSource as DataView).Table.Rows.Add(drInsert);

                    FrmDetailTemplateReport frm = new FrmDetailTemplateReport();
                    frm.Owner = this;
                    frm.ReadOnly = false;
                    frm.DataContext = XGTemplateReport.Records[0];
                    frm.ShowDialog();
                    XGTemplateReport.DataSource = ReportManager.dt.DefaultView;
                }
            }
            catch (Exception ex)
            {
                GarviDor.ErrorLog.CatchMessage(ex);
            }
        }
        private void BtnModify_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the same dialog as insert, but with ReadOnly true; any exception here is
                // caught and ignored without a message.
                if (XGTemplateReport.ActiveRecord != null && XGTemplateReport.SelectedItems.Count() == 1)
                {
                    DataRecord dr = XGTemplateReport.ActiveRecord as DataRecord;
                    dr.Cells["report"].Value = dr.Cells["report"].Value.ToString().Trim();
                    FrmDetailTemplateReport frm = new FrmDetailTemplateReport();
                    frm.Owner = this;
                    frm.ReadOnly = true;
                    frm.DataContext = dr;
                    frm.ShowDialog();
                    XGTemplateReport.DataSource = ReportManager.dt.DefaultView;
                }
                else
                    ExMessageBox.Show(-900, "Xin vui lòng chọn một mẫu báo cáo sẽ sửa!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (XGTemplateReport.ActiveRecord != null && XGTemplateReport.SelectedItems.Count() == 1)
                {
                    if (ExMessageBox.Show(-910, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No).Equals(MessageBoxResult.Yes))
                    {
                        DataRecord dr = (DataRecord)XGTemplateReport.ActiveRecord;
                        // The template to delete is identified by the four columns ma_file, mau,
                        // lan and report, not by id.
                        TemplateReport report = new TemplateReport()
                        {
                            ma_file = dr.Cells["ma_file"].Value.ToString(),
                            mau = dr.Cells["mau"].Value.ToString(),
                            lan = dr.Cells["lan"].Value.ToString(),
                            report = dr.Cells["report"].Value.ToString()
                        };
                        // After rebinding, the row above the deleted one is selected; for example,
                        // deleting index 3 selects index 2.
                        int index = XGTemplateReport.ActiveRecord.Index - 1;
                        if (ReportManager.DeleteTemplateReport(report))
                        {
                            XGTemplateReport.DataSource = ReportManager.dt.DefaultView;

                            XGTemplateReport.ActiveRecord = XGTemplateReport.Records[index];
                        }
                        else ExMessageBox.Show(-915, "Giao tác xóa mẫu báo cáo không thành công!", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                    ExMessageBox.Show(-920, "Xin chọn một mẫu báo cáo sẽ xóa!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }
        private void XGTemplateReport_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C and Ctrl+V act only when exactly one record is selected, and the modifier
            // test requires Control alone, so Ctrl+Shift+C does nothing.
            if (XGTemplateReport.ActiveRecord != null && XGTemplateReport.SelectedItems.Count() == 1)
            {
                if (Keyboard.IsKeyDown(Key.C) && Keyboard.Modifiers.Equals(ModifierKeys.Control))
                {
                    string path = ReportManager.GetPathTemplateReport(XGTemplateReport.ActiveRecord as DataRecord);
                    if (!string.IsNullOrEmpty(path))
                    {
                        var sPath = path.Split('|');
                        for (var i = 0; i < sPath.Length; i++)
                        {
                            string item = sPath[i];
                            string[] arr = item.Split('\\');
                            string fileReport = arr[arr.Length - 1].Substring(0, arr[arr.Length - 1].LastIndexOf('.'));
                            DataRowView drv = (XGTemplateReport.ActiveRecord as DataRecord).DataItem as DataRowView;
                            string id = string.Empty;
                            if (fileReport.Equals(drv["report"].ToString().Trim()))
                                id = drv["id"].ToString();
                            else
                                id = ReportLib.GetID(drv["id"].ToString(), fileReport);
                            // Each file in the path is prepared the same way as when opening, but
                            // an empty id skips only that file instead of stopping the loop.
                            if (!string.IsNullOrEmpty(id))
                                ReportLib.GetTemplateBC(id, item);
                        }
                        // Only the first file of the path goes onto the clipboard as a file drop;
                        // the true flag keeps the data available after the application exits.
                        if (File.Exists(path.Split('|')[0]))
                        {
                            DataObject dataObject = new DataObject();
                            dataObject.SetData(DataFormats.FileDrop, new string[] { path.Split('|')[0] });
                            Clipboard.SetDataObject(dataObject, true);
                        }
                    }
                }
                else if (Keyboard.IsKeyDown(Key.V) && Keyboard.Modifiers.Equals(ModifierKeys.Control))
                {
                    // Paste accepts a single file-drop entry, asks before overwriting, and
                    // requires a name ending in .repx, a case-sensitive test.
                    if (Clipboard.GetDataObject() == null)
                        return;

                    // ghi đè
                    if (!(ExMessageBox.Show(-925, "Có ghi đè mẫu báo cáo này không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes))
                        return;

                    System.Windows.IDataObject dataObject = Clipboard.GetDataObject();
                    // nếu là dạng file
                    if (!dataObject.GetDataPresent(DataFormats.FileDrop, true))
                        return;
                    object filenames = dataObject.GetData(DataFormats.FileDrop, true);
                    // không cho paste nhiều file 1 lúc
                    if (((Array)filenames).Length != 1)
                        return;

                    string file = ((Array)filenames).GetValue(0).ToString();
                    //nếu không phải file repx thì không cho
                    if (!file.EndsWith(".repx"))
                        return;

                    // A non-zero result from CopyReport for the row id stops the paste before any
                    // file is written.
                    if (ReportManager.CopyReport((((DataRecord)XGTemplateReport.ActiveRecord).DataItem as DataRowView)["id"].ToString(), file) != 0)
                        return;

                    string p = ReportManager.GetPathTemplateReport(XGTemplateReport.ActiveRecord as DataRecord);
                    if (string.IsNullOrEmpty(p))
                        return;


                    // The path is read again after CopyReport, and the chosen file overwrites the
                    // first entry of that path.
                    File.Copy(file, p.Split('|')[0], true);
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
        }
    }

    /// <summary>
    /// Converter that returns true only for a non-null value whose string form is empty or
    /// whitespace; null gives false. ConvertBack throws, so it suits one-way bindings only.
    /// </summary>
    public class IsEmptyStringConverter : System.Windows.Data.IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // For example, "  " trims to empty and gives true, while "A" gives false.
                if (string.IsNullOrEmpty(value.ToString().Trim()))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
