/*
 * Wraps a FrmBrowseHDDT2 window that has a master grid (GrdBrowse) and a detail grid
 * (GrdBrowseCt). Callers fill ObrowseView, ObrowseViewCt, the field strings, sRelationKey and
 * constCtFilter, and subscribe to the events, all before the window loads. On Loaded, the views
 * are bound and toolbar buttons with no subscribed event are disabled. The same handler then wires
 * the mouse and key handlers and builds the sum rows. When a master record becomes active, the
 * detail view is filtered to the rows whose key columns match it. Helper methods add footer
 * summaries, switch the detail area on or off, drill down, and export both grids to Excel.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using DalnoLio;
using System.Windows.Input;
using System.Data.OleDb;
using System.Data.SqlClient;
using Infragistics.Documents.Excel;
using System.IO;
using Microsoft.Win32;
using GarviDor;
using EvbeVel;

namespace GarriLio.SM.FormBrowseHDDT2
{
    public partial class FormBrowseHDDT2
    {
        /// <summary>
        /// Each delegate has the same (object, EventArgs) shape. The Loaded handler checks whether
        /// SHIFT_A, SHIFT_R, SHIFT_C, CTRL_R and SHIFT_V have subscribers to decide which toolbar
        /// buttons stay enabled, so subscribe to them before the window loads.
        /// </summary>
        public delegate void Form_Loaded(object sender, EventArgs e);
        public delegate void GridKeyUp_Esc(object sender, EventArgs e);
        public delegate void GridKeyUp_SHIFT_A(object sender, EventArgs e);
        public delegate void GridKeyUp_SHIFT_R(object sender, EventArgs e);
        public delegate void GridKeyUp_SHIFT_C(object sender, EventArgs e);
        public delegate void GridKeyUp_SHIFT_V(object sender, EventArgs e);
        public delegate void GridKeyUp_CTRL_R(object sender, EventArgs e);
        public delegate void GridKeyUp_F5(object sender, EventArgs e);
        public delegate void GridKeyUp_All(object sender, EventArgs e);

        public event Form_Loaded FormBrowse_Loaded;
        public event GridKeyUp_Esc Esc;
        public event GridKeyUp_SHIFT_A SHIFT_A;
        public event GridKeyUp_SHIFT_R SHIFT_R;
        public event GridKeyUp_SHIFT_C SHIFT_C;
        public event GridKeyUp_SHIFT_V SHIFT_V;
        public event GridKeyUp_CTRL_R CTRL_R;
        public event GridKeyUp_F5 F5;
        public event GridKeyUp_All KeyUp_All;

        /// <summary>
        /// Created together with this object. Every grid accessor and handler here works on this
        /// one window instance.
        /// </summary>
        public GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2 frmBrw = new GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2();
        /// <summary>
        /// Nguồn dữ liệu browse view
        /// </summary>
        public DataView ObrowseView;
        /// <summary>
        /// The detail view. GrdBrowse_RecordActivated replaces its RowFilter each time the master
        /// record changes.
        /// </summary>
        public DataView ObrowseViewCt;


        /// <summary>
        /// Both ActiveRecord and DataGrid refer to the master grid GrdBrowse, not the detail grid.
        /// </summary>
        public DataRecord ActiveRecord { get { return BrowseHelper.GetActiveRecord(frmBrw.GrdBrowse); } }
        public XamDataGrid DataGrid { get { return frmBrw.GrdBrowse; } }

        /// <summary>
        /// Nếu có giá trị thì field này là ẩn ko lấy trong mã nt
        /// </summary>
        public bool VisibleMaNt0 { get; set; } = false;

        /// <summary>
        /// _fields backs BrowseFields, so writing either one changes the other. The string is
        /// passed to SysFunc.CreateSumFieldList on load and in UpdateSumaryFields.
        /// </summary>
        public string _fields { get; set; }
        public string BrowseFields { get { return _fields; } set { _fields = value; } }

        public string _fieldsCt { get; set; }
        public string BrowseFieldsCt { get { return _fieldsCt; } set { _fieldsCt = value; } }

        /// <summary>
        /// Semicolon-separated column names. Each name is read from the active master row and
        /// compared in the detail RowFilter, so it must exist in both tables. It is also passed to
        /// the Excel exporter.
        /// </summary>
        public string sRelationKey = "";
        /// <summary>
        /// An extra RowFilter clause joined with "and" after the key conditions. When empty, no
        /// clause is added.
        /// </summary>
        public string constCtFilter = "";

        /// <summary>
        /// Rebuilds the detail filter from the newly active master record. Example: with
        /// sRelationKey "A;B" and a master row where A=7 and B=x'y, the filter becomes " 1=1  AND A
        /// = '7' AND B = 'x''y'". The quote is doubled so the literal stays closed. Any exception
        /// goes to ErrorLog.CatchMessage and leaves the previous filter in place.
        /// </summary>
        private void GrdBrowse_RecordActivated(object sender, RecordActivatedEventArgs e)
        {
            try
            {
                // Before a detail view is bound there is nothing to filter.
                if (frmBrw.GrdBrowseCt.DataSource == null)
                    return;
                DataView dvvCt = frmBrw.GrdBrowseCt.DataSource as DataView;
                BasicGridView grdBrw = sender as BasicGridView;
                if (grdBrw.ActiveRecord != null)
                {
                    // Negative indexes and non-data records, such as group-by or summary rows, are
                    // skipped, so the detail grid keeps the filter of the last real record.
                    if (grdBrw.ActiveRecord.Index >= 0 && grdBrw.ActiveRecord.RecordType == RecordType.DataRecord)
                    {
                        // Starting with an always-true condition lets every key append " AND ..."
                        // the same way.
                        String sFilter = " 1=1 ";
                        foreach (var item in sRelationKey.Split(';'))
                        {
                            // With no DataItem the key is skipped. Only " 1=1 " plus constCtFilter
                            // remains, so every detail row that passes constCtFilter shows.
                            if ((grdBrw.ActiveRecord as DataRecord).DataItem == null)
                                continue;
                            else
                                sFilter += string.Format(" AND {0} = '{1}'", item, ((grdBrw.ActiveRecord as DataRecord).DataItem as DataRowView)[item].ToString().Replace("'", "''"));
                        }
                        //cỘNG THÊM ĐIỀU KIỆN ở ctFilter
                        if (constCtFilter.Length > 0)
                            sFilter = sFilter + " and " + constCtFilter;


                        // Setting RowFilter re-filters the bound view in place, so GrdBrowseCt
                        // refreshes without rebinding.
                        dvvCt.RowFilter = sFilter;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Steps run in order: buttons are set from the event subscriptions, the views are bound,
        /// handlers are attached, and FormBrowse_Loaded is raised. Field fixing and sum rows are
        /// configured last, using the layouts that exist at that point.
        /// </summary>
        void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            //Kiem tra hien thoi trang button Released Shifr+R
            Button btnReleased = frmBrw.ToolBar.FindName("btnReleased") as Button;
            // Buttons are found by name in the toolbar, and one that is not found is left alone.
            if (btnReleased != null)
            {
                if (SHIFT_R == null)
                    btnReleased.IsEnabled = false;
            }

            //Kiem tra hien thoi trang button Adjusted Shifr+A
            Button btnAdjust = frmBrw.ToolBar.FindName("btnAdjusted") as Button;
            if (btnAdjust != null)
            {
                if (SHIFT_A == null)
                    btnAdjust.IsEnabled = false;
            }
            //Kiem tra hien thoi trang button Cancelling Shifr+C
            Button btnCancelling = frmBrw.ToolBar.FindName("btnCancelling") as Button;
            if (btnCancelling != null)
            {
                if (SHIFT_C == null)
                    btnCancelling.IsEnabled = false;
            }
            //Kiem tra hien thoi trang button CTRL+R
            Button btnReresh = frmBrw.ToolBar.FindName("btnRefresh") as Button;
            if (CTRL_R == null)
            {
                btnReresh.IsEnabled = false;
            }

            //Kiem tra hien thoi trang button SHIFT+V
            Button btnView = frmBrw.ToolBar.FindName("btnView") as Button;
            if (btnView != null)
            {
                // Unlike the other buttons, View is also collapsed, so it takes no toolbar space
                // when SHIFT_V has no handler.
                if (SHIFT_V == null)
                {
                    btnView.IsEnabled = false;
                    btnView.Visibility = Visibility.Collapsed;
                }
            }



            // Binding happens here, not at construction, so ObrowseView and ObrowseViewCt must be
            // assigned before the window loads.
            frmBrw.GrdBrowse.DataSource = ObrowseView;
            frmBrw.GrdBrowseCt.DataSource = ObrowseViewCt;
            // Activation is queued at Background priority so it runs after the grid has generated
            // its records. An empty grid just takes keyboard focus.
            if (frmBrw.GrdBrowse.Records.Count > 0)
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SetActiveRecord));
            else
                frmBrw.GrdBrowse.Focus();

            
            frmBrw.PreviewKeyDown += new KeyEventHandler(frmBrw_PreviewKeyDown);

            frmBrw.GrdBrowse.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            // A single click on oBrowse and a double click on GrdBrowse both lead to drill-down.
            // BrowseHelper.DrillDownType decides which of the two acts.
            frmBrw.oBrowse.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(oBrowse_PreviewMouseLeftButtonUp);
            frmBrw.UpdateLayout();
            //Call event sub form

            if (FormBrowse_Loaded != null)
            {
                // The subscriber gets the original sender but a new, empty RoutedEventArgs.
                RoutedEventArgs b = new RoutedEventArgs();
                FormBrowse_Loaded(sender,b);
            }

            //Allow Field Moving
            DataGrid.FieldLayoutSettings.AllowFieldMoving = Infragistics.Windows.DataPresenter.AllowFieldMoving.WithinLogicalRow;

            // Field fixing is offered only when at least one field of the first layout shows its
            // fix button. This needs the layout added in InitFormBrowse to exist.
            if (DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                DataGrid.FieldSettings.AllowFixing = Infragistics.Windows.DataPresenter.AllowFieldFixing.Near;
            else
                DataGrid.FieldSettings.AllowFixing = Infragistics.Windows.DataPresenter.AllowFieldFixing.No;

            //Allow Field Moving
            frmBrw.GrdBrowseCt.FieldLayoutSettings.AllowFieldMoving = Infragistics.Windows.DataPresenter.AllowFieldMoving.WithinLogicalRow;

            if (frmBrw.GrdBrowseCt.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = Infragistics.Windows.DataPresenter.AllowFieldFixing.Near;
            else
                frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = Infragistics.Windows.DataPresenter.AllowFieldFixing.No;

            // Sum rows come from the two field strings. UpdateSumaryFields repeats these calls
            // after the strings change.
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowseCt, BrowseFieldsCt);
            frmBrw.ChangeLanguage();
        }

        /// <summary>
        /// Single-click drill-down acts only when DrillDownType is "1", only on the first click,
        /// and only when IsDrilDownControl accepts the clicked element's type. Errors are logged.
        /// </summary>
        void oBrowse_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1) return;
                if (BrowseHelper.DrillDownType != "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;

                BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        public void UpdateSumaryFields()
        {
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowseCt, BrowseFieldsCt);
        }

        /// <summary>
        /// The double-click path does nothing when DrillDownType is "1", so for any one setting
        /// only one of the two handlers drills down.
        /// </summary>
        void GrdBrowse_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BrowseHelper.DrillDownType == "1") return;
            if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;

            BrowseHelper.DrillDown(frmBrw.oBrowse);
        }

        /// <summary>
        /// Set Active Record
        /// </summary>
        public void SetActiveRecord()
        {
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
        }
        public void SetActiveRecordCt()
        {
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowseCt);
        }

        /// <summary>
        /// Show browse
        /// </summary>
        public void ShowDialog()
        {
            // BrowseHelper.ShowBrowse prepares the window first. ShowDialog blocks until the
            // window closes, while Show returns at once.
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.ShowDialog();
        }

        public void Show()
        {
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.Show();
        }


        /// <summary>
        /// Khởi tạo lưới Browse
        /// </summary>
        /// <param name="oForm"></param>
        /// <param name="dt"></param>
        /// <param name="strBrowse"></param>
        private void InitFormBrowse(ref GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2 oForm, DataView dt, DataView dtCt, string strBrowse, string strBrowseCt, string sFieldsKey)
        {

            // The window language follows the thread culture, so the grids format numbers and
            // dates the same way. Both views must be non-null because their Tables feed
            // CreateFieldLayout.
            oForm.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            //Tạo ra Field Layout mới theo hình thức xulyxau hiện tại
            FieldLayout oLayout = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt.Table);
            // Each grid gets one layout here. The Loaded handler's FieldLayouts[0] refers to these
            // layouts.
            oForm.GrdBrowse.FieldLayouts.Add(oLayout);

            FieldLayout oLayoutCt = SysFunc.CreateFieldLayout(oForm.GrdBrowseCt, strBrowseCt, dtCt.Table);
            oForm.GrdBrowseCt.FieldLayouts.Add(oLayoutCt);

            // Places the window at the top-left corner of the screen.
            oForm.Left = 0;
            oForm.Top = 0;
        }

        #region Export File Excel


        private void ExportToExcel()
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            // The default file name is the title after SysFunc.Cat_Dau, with ':', '/', '"' and '.'
            // replaced by '_'. Today's date is appended in brackets using the short date pattern,
            // with '/' turned into '-'.
            string filename = SysFunc.Cat_Dau((frmBrw.Title).Trim()).Replace(':', '_').Replace('/', '_');
            filename = filename.Replace('"', '_').Replace(".", "_");



            filename = filename + " (" + DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
            saveFileDialog1.FileName = filename;


            // More than 65536 rows or 256 columns exceeds the .xls sheet limits, so only .xlsx is
            // offered in that case.
            if ((frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256)
                saveFileDialog1.Filter = "Excel 2007|*.xlsx";
            else
                saveFileDialog1.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";

            // Show save file dialog box
            saveFileDialog1.Title = "Save a file";
            if (!saveFileDialog1.ValidateNames) saveFileDialog1.FileName = "";
            Nullable<bool> result = saveFileDialog1.ShowDialog();
            // Process save file dialog box results 
            if (result == true)
            {
                // Save Document 
                if (saveFileDialog1.FileName != "")
                {
                   // Export runs only when the dialog returned true and a file name is set. It
                   // receives both grids and sRelationKey.
                   GridViewExporter2 ex = new GridViewExporter2();
                   
                    ex.Export(this.frmBrw.oBrowse, frmBrw.oBrowseCt, sRelationKey, saveFileDialog1.FileName, false);

                }
            }
        }

        #endregion


        /// <summary>
        /// Adds one footer summary per field name to the first layout of oBrowse, all with the same
        /// format and calculator. A field name listed twice gets two summaries.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {
            for (int i = 0; i < fieldNames.Length; i++)
            {
                frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
            new SummaryDefinition()
            {
                SourceFieldName = fieldNames[i],
                StringFormat = stringFormat,
                Calculator = kindSum
            }
            );
            }

        }

        /// <summary>
        /// Computes totals with DataTable.Compute on a ToTable copy of the master view's current
        /// rows, then shows them as fixed text through ValueSummaryCalculator. filter must have one
        /// entry per field, or a single entry used for all fields; any other length adds nothing.
        /// Example: fields {X,Y} with filter {"Z=1"} sums both X and Y over the rows where Z=1.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            if (DataGrid.DataSource != null && (fieldNames.Length == filter.Length || filter.Length == 1))
            {
                DataTable dtTmp = (DataGrid.DataSource as DataView).ToTable();
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string filter1 = string.Empty;
                    if (filter.Length == 1)
                        filter1 = filter[0];
                    else
                        filter1 = filter[i];

                    string totalValue = string.Empty;
                    // Only calculators named Sum, Average, Count, Maximum or Minimum produce a
                    // value. Any other name leaves totalValue empty, and that empty text still
                    // becomes the summary's StringFormat.
                    switch (kindSum.Name)
                    {
                        case "Sum":
                            totalValue = ToDoubleOrZero(dtTmp.Compute("Sum(" + fieldNames[i] + ")", filter1)).ToString(stringFormat);
                            break;
                        case "Average":
                            totalValue = ToDoubleOrZero(dtTmp.Compute("Avg(" + fieldNames[i] + ")", filter1)).ToString(stringFormat);
                            break;
                        case "Count":
                            // Count returns 0 rather than DBNull when no row matches, so it is
                            // converted directly.
                            totalValue = Convert.ToDouble(dtTmp.Compute("Count(" + fieldNames[i] + ")", filter1)).ToString(stringFormat);
                            break;
                        case "Maximum":
                            totalValue = ToDoubleOrZero(dtTmp.Compute("Max(" + fieldNames[i] + ")", filter1)).ToString(stringFormat);
                            break;
                        case "Minimum":
                            totalValue = ToDoubleOrZero(dtTmp.Compute("Min(" + fieldNames[i] + ")", filter1)).ToString(stringFormat);
                            break;
                    }

                    // The already formatted text goes into StringFormat, so the summary cell shows
                    // that text as is. For example, 1234.5 with "N2" under an en-US culture shows
                    // "1,234.50".
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
            new SummaryDefinition()
            {
                SourceFieldName = fieldNames[i],
                StringFormat = totalValue,
                Calculator = new ValueSummaryCalculator()
            }
            );

                }
            }

        }

        private static double ToDoubleOrZero(object value)
        {
            return value == null || value == DBNull.Value ? 0 : Convert.ToDouble(value);
        }

        /// <summary>
        /// Like the filter overload, but the caller supplies the text for each field. A single
        /// entry is used for every field, and mismatched lengths add nothing.
        /// </summary>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            if (fieldNames.Length == value.Length || value.Length == 1)
            {
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string stringFormat = string.Empty;
                    if (value.Length == 1)
                        stringFormat = value[0];
                    else
                        stringFormat = value[i];

                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
            new SummaryDefinition()
            {
                SourceFieldName = fieldNames[i],
                StringFormat = stringFormat,
                Calculator = new ValueSummaryCalculator()
            }
            );
                }
            }

        }

        /// <summary>
        /// Hiding sets both detail rows of the layout to zero height and removes the master's
        /// group-by area. Showing restores an Auto row and a star row of weight 100, with the
        /// group-by area above the data.
        /// </summary>
        public void SetHiddenCt(bool isHidden)
        {
            if (isHidden)
            {
                this.frmBrw.rDefinition2.Height = new GridLength(0, GridUnitType.Pixel);
                this.frmBrw.rDefinition3.Height = new GridLength(0, GridUnitType.Pixel);
                this.frmBrw.GrdBrowse.GroupByAreaLocation = GroupByAreaLocation.None;
            }
            else
            {
                this.frmBrw.rDefinition2.Height = GridLength.Auto;
                this.frmBrw.rDefinition3.Height = new GridLength(100, GridUnitType.Star);
                this.frmBrw.GrdBrowse.GroupByAreaLocation = GroupByAreaLocation.AboveDataArea;
            }
        }

        public void editClick()
        {
            // Drills into the voucher only when BrowseHelper.CanDrillDown accepts the master
            // view's table.
            if (BrowseHelper.CanDrillDown((frmBrw.GrdBrowse.DataSource as DataView).Table))
                BrowseHelper.DrillDownVoucher(this.frmBrw.oBrowse);
        }
    }
}
