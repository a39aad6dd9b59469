/*
 * Shows a master grid bound to one DataView and keeps a second, detail DataView filtered to the
 * active master record by rebuilding its RowFilter from the relation key columns on every record
 * activation. The constructor builds the grid's field layout from the browse field list, turns the
 * master view's Sort string into grid sort descriptions, and hooks loading and activation. The
 * Loaded handler binds the data, disables toolbar buttons whose events have no subscriber, and
 * wires keys and mouse drill-down. Key presses raise the public events, and the summary helpers
 * add total rows to the first field layout. Subscribe to events before Show or ShowDialog, because
 * button states are fixed on load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

using System.ComponentModel;

using DalnoLio;

using Infragistics.Windows.DataPresenter;

using EvbeVel;

using SysLib;

using GarriLio.SM.SMFormBrowseHDDT;

using GarviDor;
using GarriLio.SM.SMFormBrowseHDDT2;

namespace GarriLio.SM.FormBrowseHDDT
{
    public class FormBrowseHDDT
    {
        /// <summary>
        /// Created with the object; the constructor fills it and both Show methods display this
        /// same instance.
        /// </summary>
        public FrmBrowseHDDT frmBrw = new FrmBrowseHDDT();
        /// <summary>
        /// Master view: its Sort string is read in the constructor, but it becomes the grid's data
        /// source only in the Loaded handler.
        /// </summary>
        public DataView ObrowseView;
        /// <summary>
        /// Detail view whose RowFilter is replaced each time a master data record is activated.
        /// </summary>
        public DataView ObrowseViewCt;
        /// <summary>
        /// Semicolon-separated column names; each one is read from the active master row and also
        /// used as a column name in the detail RowFilter, so it must exist in both views.
        /// </summary>
        public string sRelationKey;

        /// <summary>
        /// Extra RowFilter expression joined with "and" after the key conditions; it must stay
        /// non-null, since its Length is read on every activation.
        /// </summary>
        public string constCtFilter = "";

        public DataRecord ActiveRecord
        {
            get
            {
                return BrowseHelper.GetActiveRecord(frmBrw.GrdBrowse);
            }
        }

        public XamDataGrid DataGrid 
        { 
            get 
            { 
               return  frmBrw.GrdBrowse;
            }
        }
        public bool VisibleMaNt0 { get; set; }

        public string _fields { get; set; }
        /// <summary>
        /// Field list handed to CreateSumFieldList on load and by UpdateSumaryFields; changing it
        /// after load has no effect until UpdateSumaryFields is called.
        /// </summary>
        public string BrowseFields
        {
            get
            {
                return _fields;
            }
            set
            {
                _fields = value;
            }

        }

        public string _fieldsCt { get; set; }
        public string BrowseFieldsCt
        {
            get
            {
                return _fieldsCt;
            }
            set
            {
                _fieldsCt = value;
            }

        }

        /// <summary>
        /// Passes everything except SysObj to the five-argument constructor.
        /// </summary>
        public FormBrowseHDDT(SysObject SysObj, DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
            : this(dv, dvCt, strBrowse, strBrowseCt, sFieldKey)
        {

        }



        /// <summary>
        /// InitFormBrowse has to run before FieldLayouts[0] is read below, because it is the call
        /// that adds that layout.
        /// </summary>
        public FormBrowseHDDT(DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
        {
            VisibleMaNt0 = false;

            ObrowseView = dv;
            ObrowseViewCt = dvCt;
            sRelationKey = sFieldKey;
            BrowseFields = strBrowse;
            BrowseFieldsCt = strBrowseCt;
            InitFormBrowse(ref frmBrw, dv, dvCt, strBrowse, strBrowseCt, sFieldKey);

            // The sort handlers below capture this layout, so they keep acting on it for the life
            // of the grid.
            FieldLayout fl = this.DataGrid.FieldLayouts[0];

            // Each comma-separated part becomes one sort description, in order. For example, "A
            // DESC, B" sorts A descending and then B ascending.
            if (!string.IsNullOrEmpty(ObrowseView.Sort))
            {
                string[] lst_field = ObrowseView.Sort.Split(',');

                foreach (var _field in lst_field)
                {
                    // The first token is the field name and the second is the direction; any
                    // further tokens are ignored.
                    string[] _infoSort = _field.Trim().Split(' ');
                    if (_infoSort.Length > 1)
                    {
                        #region Co khai bao Asc hoac Desc
                        //Nếu field sort không tồn tại trong field layout, add thêm field sort với Hidden
                        if (fl.Fields.Where(p => p.Name == _infoSort[0].Trim()).Count() == 0)
                        {
                            // A collapsed field lets the grid sort by a column that is not in the
                            // browse field list.
                            Field fhide = new Field(_infoSort[0]);
                            fhide.Visibility = System.Windows.Visibility.Collapsed;
                            fl.Fields.Add(fhide);
                        }

                        // Only "desc" or "descending", in any case, gives a descending sort; "ASC"
                        // or any other word gives ascending.
                        if (_infoSort[1].Trim().ToLower().Equals("desc") || _infoSort[1].Trim().ToLower().Equals("descending"))
                            fl.SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), ListSortDirection.Descending, false));
                        else
                            fl.SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), ListSortDirection.Ascending, false));
                        #endregion
                    }
                    else
                    {
                        //Nếu field sort không tồn tại trong field layout, add thêm field sort với Hidden
                        if (fl.Fields.Where(p => p.Name == _field.Trim()).Count() == 0)
                        {
                            Field fhide = new Field(_field.Trim());
                            fhide.Visibility = System.Windows.Visibility.Collapsed;
                            fl.Fields.Add(fhide);
                        }

                        //Sort khi mặc định Ascending
                        fl.SortedFields.Add(new FieldSortDescription(_field.Trim(), ListSortDirection.Ascending, false));
                    }
                }

                // Snapshot shared by the two handlers: Sorting fills it and Sorted reads it.
                FieldSortDescription[] tempSort = null;

                // Copies the current sort list before the grid replaces it with the clicked field.
                DataGrid.Sorting += delegate(object s, Infragistics.Windows.DataPresenter.Events.SortingEventArgs e)
                {
                    tempSort = new FieldSortDescription[fl.SortedFields.Count];
                    fl.SortedFields.CopyTo(tempSort, 0);
                };

                // Rebuilds the list so a click adds to a multi-column sort instead of replacing
                // it. The previous descriptions are kept except the clicked field's, and the new
                // one goes last. For example, with [A asc, B desc] a click on A gives B desc
                // followed by the new A description.
                DataGrid.Sorted += delegate(object s, Infragistics.Windows.DataPresenter.Events.SortedEventArgs e)
                {
                    //Khi sort check vào field nào đó, nó sẽ clear và add thêm field đó mỗi lần, ta không muốn như thế nên phải xây dựng lại
                    if (tempSort != null)
                    {
                        fl.SortedFields.Clear();

                        for (int i = 0; i < tempSort.Length; i++)
                        {
                            if (tempSort[i].FieldName != e.Field.Name)
                                fl.SortedFields.Add(tempSort[i]);
                        }

                        //Thực hiện Sortting
                        if (e.SortDescription != null)
                            fl.SortedFields.Add(e.SortDescription);
                    }
                };
            }

            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
           
            frmBrw.GrdBrowse.RecordActivated += new EventHandler<Infragistics.Windows.DataPresenter.Events.RecordActivatedEventArgs>(GrdBrowse_RecordActivated);
            
        }

             
        /// <summary>
        /// Builds the filter by starting from " 1=1 " so that each key can simply append " AND col
        /// = 'value'". Values are always quoted as strings with single quotes doubled. For keys
        /// "K1;K2" and a row where K1 is O'B and K2 is 5, the filter is " 1=1  AND K1 = 'O''B' AND
        /// K2 = '5'".
        /// </summary>
        void GrdBrowse_RecordActivated(object sender, Infragistics.Windows.DataPresenter.Events.RecordActivatedEventArgs e)
        {
            try
            {
                BasicGridView grd = sender as BasicGridView;

                if (grd.ActiveRecord != null)
                {
                    // Group-by and other non-data records, and negative indexes, leave the detail
                    // filter as it was.
                    if (grd.ActiveRecord.Index >= 0 && grd.ActiveRecord.RecordType == RecordType.DataRecord)
                    {
                        string filter = " 1=1 ";

                        foreach (string s in sRelationKey.Split(';'))
                        {
                            // A record without a DataItem adds no key condition for that key.
                            if ((grd.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem == null) { continue; }

                            filter += string.Format(" AND {0} = '{1}'", s, ((grd.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView)[s].ToString().Replace("'", "''"));
                        }

                        if (constCtFilter.Length > 0)
                            filter = filter + " and " + constCtFilter;   

                        // An invalid expression throws here; the catch below logs it and leaves
                        // the previous filter in place.
                        ObrowseViewCt.RowFilter = filter;
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Each toolbar button is disabled when its matching event has no subscriber at this
        /// moment; attaching a handler later does not enable the button again.
        /// </summary>
        void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {

            var btnReleased = frmBrw.ToolBar.FindName("btnReleased") as System.Windows.Controls.Button;
            if (btnReleased != null)
                if (SHIFT_R == null)
                    btnReleased.IsEnabled = false;

            var btnAdjusted = frmBrw.ToolBar.FindName("btnAdjusted") as System.Windows.Controls.Button;
            if (btnAdjusted != null)
                if (SHIFT_A == null)
                    btnAdjusted.IsEnabled = false;

            var btnCancelling = frmBrw.ToolBar.FindName("btnCancelling") as System.Windows.Controls.Button;
            if (btnCancelling != null)
                if (SHIFT_C == null)
                    btnCancelling.IsEnabled = false;
            if (CTRL_R == null)
            {
                var btnRefresh = frmBrw.ToolBar.FindName("btnRefresh") as System.Windows.Controls.Button;
                btnRefresh.IsEnabled = false;
            }
            

            var btnView = frmBrw.ToolBar.FindName("btnView") as System.Windows.Controls.Button;
            if (btnView != null)
                if (SHIFT_V == null)
                {
                    btnView.IsEnabled = false;
                    // The View button is also hidden, not just disabled.
                    btnView.Visibility = Visibility.Collapsed;
                }

            // The data is bound here, so the record count below reflects the newly bound view.
            frmBrw.GrdBrowse.DataSource = ObrowseView;
            
            // Activation is queued at Background priority so that it runs after pending layout and
            // rendering work. With no records, the grid just takes focus.
            if (frmBrw.GrdBrowse.Records.Count > 0)
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(SetActiveRecord));
            else
                frmBrw.GrdBrowse.Focus();

            // Keyboard and mouse handlers are attached only once the window has loaded.
            frmBrw.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(frmBrw_PreviewKeyDown);
            frmBrw.GrdBrowse.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            frmBrw.oBrowse.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(oBrowse_PreviewMouseLeftButtonUp);

            frmBrw.UpdateLayout();

            // Subscribers run after binding and UpdateLayout but before the fixing and sum
            // settings below, so fields they change are seen by the fixing check.
            if( FormBrowse_Loaded != null )
            {
                RoutedEventArgs rea = new RoutedEventArgs();
                FormBrowse_Loaded(sender, rea);
            }

            // Fixing is allowed on the near side only if some field shows its fix button;
            // otherwise fixing is turned off.
            DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            if (DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == System.Windows.Visibility.Visible))
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.No;

            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            frmBrw.ChangeLanguage();

        }

        /// <summary>
        /// A single click drills down only when DrillDownType is "1"; the double-click handler
        /// covers every other type, so only one of the two paths is ever active.
        /// </summary>
        void oBrowse_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                //any selected text will be lose
                if (e.ClickCount > 1)
                    return;

                //if we are not suppose to drill down return
                if (BrowseHelper.DrillDownType != "1")
                    return;

                //Đối tượng kích chuột không phải là control drilldown, return
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType()))
                    return;

                BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Rebuilds the sum field list from the current BrowseFields.
        /// </summary>
        public void UpdateSumaryFields()
        {
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
        }

        /// <summary>
        /// Mirrors the single-click handler: drill-down happens here only when DrillDownType is not
        /// "1".
        /// </summary>
        void GrdBrowse_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //Nếu chọn thực hiện drilldown  = kích double click thì return
            if (BrowseHelper.DrillDownType == "1")
                return;

            //Đối tượng kích chuột không phải là control drilldown, return
            if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType()))
                return;

            BrowseHelper.DrillDown(frmBrw.oBrowse);
        }

        /// <summary>
        /// /Gán trị active record
        /// </summary>
        public void SetActiveRecord()
        {
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
        }

        public void SetActiveRecordCt()
        {
        }

        /// <summary>
        /// Each shortcut raises its event and sets Handled only when a subscriber exists; otherwise
        /// the key continues to the grid. The checks are independent, so a key held with both Shift
        /// and Ctrl can reach more than one block.
        /// </summary>
        void frmBrw_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            //Shift A: Adjusted
            if (e.Key == System.Windows.Input.Key.A && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_A != null)
                {
                    EventArgs es = new EventArgs();
                    SHIFT_A(this, es);
                    e.Handled = true;
                }
            }

            //Shift R: Released In
            if (e.Key == System.Windows.Input.Key.R && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_R != null)
                {
                    EventArgs es = new EventArgs();
                    SHIFT_R(this, es);
                    e.Handled = true;
                }
            } 
            
            if (e.Key == System.Windows.Input.Key.F5)
            {
                if (F5 != null)
                {
                    EventArgs es = new EventArgs();
                    F5(this, es);
                    e.Handled = true;
                }
            }

            //Shift C: Rejected
            if (e.Key == System.Windows.Input.Key.C && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_C != null)
                {
                    EventArgs es = new EventArgs();
                    SHIFT_C(this, es);
                    e.Handled = true;
                }
            }

            //Shift V: Release Out
            if (e.Key == System.Windows.Input.Key.V && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_V != null)
                {
                    EventArgs es = new EventArgs();
                    SHIFT_V(this, es);
                    e.Handled = true;
                }
            }

            //Ctrl S: Save To Excel
            if (e.Key == System.Windows.Input.Key.S && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
                ExportToExcel();

            //Ctrl R: Refresh
            if (e.Key == System.Windows.Input.Key.R && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
            {
                // Ctrl+R runs the subscribers first. It then clears the grid sort, queues
                // reactivation of a record if any exist, and queues a Properties update, both at
                // Background priority.
                EventArgs es = new EventArgs();
                if (CTRL_R != null)
                {
                    CTRL_R(this, es);
                    //Xóa sort trước
                    DataGrid.FieldLayouts[0].SortedFields.Clear();

                    //Khởi tạo dữ liệu ActiveRecord
                    if (frmBrw.GrdBrowse.Records.Count > 0)
                    {
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background
                        , new Action(
                            SetActiveRecord)
                        );
                    }


                    //Update Properties
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => {
                            EvbeVel.Report.Properties.Update();                            
                        }), System.Windows.Threading.DispatcherPriority.Background);
               
                }
            }


        }

        /// <summary>
        /// Modal: ShowDialog blocks until the window closes, while Show returns at once.
        /// </summary>
        public void ShowDialog()
        {
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.ShowDialog();
        }

        public void Show()
        {
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.Show();
        }

        /// <summary>
        /// The layout is built from strBrowse against the columns of dt.Table. The window is placed
        /// at the top-left corner and uses the current culture's language.
        /// </summary>
        private void InitFormBrowse(ref FrmBrowseHDDT oForm, DataView dt, DataView dtCt, string strBrowse, string strBrowseCt, string sFieldsKey)
        {
            oForm.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            FieldLayout flo = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt.Table);
            oForm.GrdBrowse.FieldLayouts.Add(flo);

            oForm.Left = 0;
            oForm.Top = 0;
        }


        /// <summary>
        /// The file name is the title passed through Cat_Dau, with ':', '/', '"' and '.' replaced
        /// by '_', plus today's short date with '/' turned into '-'. For example, the title "A/B.C"
        /// becomes "A_B_C (" followed by the date and ")".
        /// </summary>
        private void ExportToExcel()
        {
            // Create SaveFileDialog 
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();

            var fileName = SysFunc.Cat_Dau(frmBrw.Title.Trim()).Replace(':', '_').Replace('/', '_');
            fileName = fileName.Replace('"', '_').Replace(".", "_");
            fileName = fileName + " (" + DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";

            dialog.FileName = fileName;

            // The .xls format is limited to 65,536 rows and 256 columns, so only .xlsx is offered
            // when the bound view exceeds either limit.
            if ((frmBrw.oBrowse.DataSource as System.Data.DataView).Count > 65536
                || (frmBrw.oBrowse.DataSource as System.Data.DataView).Table.Columns.Count > 256)
                dialog.Filter = "Excel 2007|*.xlsx";
            else
                dialog.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";

            dialog.Title = "Save a file";

            if (!dialog.ValidateNames)
                dialog.FileName = "";

            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                // Export runs only when the user confirms with a non-empty file name.
                if (!string.IsNullOrEmpty(dialog.FileName))
                {
                    GridViewExporter ge = new GridViewExporter();
                    ge.Export((XamDataGrid)frmBrw.oBrowse, dialog.FileName, false);
                }
            }
        }

        public delegate void Form_Loaded(object sender, EventArgs e);
        public event Form_Loaded FormBrowse_Loaded;

        public delegate void GridKeyUp_Esc(object sender, EventArgs e);
        public event GridKeyUp_Esc Esc;

        /// <summary>
        /// SHIFT_A, SHIFT_R, SHIFT_C, SHIFT_V, CTRL_R and F5 are raised from the key handler;
        /// subscribing to any of them except F5 before load also keeps its toolbar button enabled.
        /// </summary>
        public delegate void GridKeyUp_SHIFT_A(object sender, EventArgs e);
        public event GridKeyUp_SHIFT_A SHIFT_A;

        public delegate void GridKeyUp_SHIFT_R(object sender, EventArgs e);
        public event GridKeyUp_SHIFT_R SHIFT_R;

        public delegate void GridKeyUp_SHIFT_C(object sender, EventArgs e);
        public event GridKeyUp_SHIFT_C SHIFT_C;

        public delegate void GridKeyUp_SHIFT_V(object sender, EventArgs e);
        public event GridKeyUp_SHIFT_V SHIFT_V;

        public delegate void GridKeyUp_CTRL_R(object sender, EventArgs e);
        public event GridKeyUp_CTRL_R CTRL_R;

        public delegate void GridKeyUp_F5(object sender, EventArgs e);
        public event GridKeyUp_F5 F5;

        public delegate void GridKeyUp_All(object sender, EventArgs e);
        public event GridKeyUp_All KeyUp_All;

        #region Add Total Summary for Grid

        /// <summary>
        /// Adds one summary per field, all with the same format, for the grid to compute with the
        /// given calculator.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {            
            for (int i = 0; i < fieldNames.Length; i++)
                frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
                    new SummaryDefinition
                        {
                            SourceFieldName = fieldNames[i],
                            StringFormat = stringFormat,
                            Calculator = kindSum
                        }
                    );
        }

        /// <summary>
        /// Computes each value now, on a DataTable copy of the current view, so the view's
        /// RowFilter applies and filterCal narrows it further. The text is stored as a fixed
        /// summary and does not update when the data changes. Nothing is added before load, when
        /// DataSource is still null, or when the filter count is neither 1 nor the field count.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            if (DataGrid.DataSource != null && (fieldNames.Length == filter.Length || filter.Length == 1))
            {
                DataView dv = DataGrid.DataSource as DataView;

                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string filterCal = string.Empty;
                    // A single filter applies to every field. For example, fields [X, Y] with
                    // filter [Z>0] use Z>0 for both.
                    if (filter.Length == 1)
                        filterCal = filter[0];
                    else
                        filterCal = filter[i];

                    string value = string.Empty;
                    // A calculator name other than these five leaves value empty, and a summary
                    // with empty text is still added.
                    switch (kindSum.Name)
                    {
                        // For example, a Sum of 1234.4 with the format "#,##0" shows "1,234" in an
                        // en-US culture.
                        case "Sum": value = FormatComputed(dv.ToTable().Compute("Sum(" + fieldNames[i] + ")", filterCal), stringFormat);
                            break;
                        case "Average":value = FormatComputed(dv.ToTable().Compute("Avg(" + fieldNames[i] + ")", filterCal), stringFormat);
                            break;
                        case "Count":value = Convert.ToDouble(dv.ToTable().Compute("Count(" + fieldNames[i] + ")", filterCal)).ToString(stringFormat);
                            break;
                        case "Maximum":value = FormatComputed(dv.ToTable().Compute("Max(" + fieldNames[i] + ")", filterCal), stringFormat);
                            break;
                        case "Minimum":value = FormatComputed(dv.ToTable().Compute("Min(" + fieldNames[i] + ")", filterCal), stringFormat);
                            break;

                    }

                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
                        new SummaryDefinition
                        {
                            SourceFieldName = fieldNames[i],
                            StringFormat = value,
                            Calculator = new ValueSummaryCalculator()
                        });
                }
            }
        }

        /// <summary>
        /// Returns empty text for null or DBNull, as from an aggregate over no matching rows; any
        /// other value is formatted as a double.
        /// </summary>
        private static string FormatComputed(object computed, string stringFormat)
        {
            if (computed == null || computed == DBNull.Value)
                return string.Empty;
            return Convert.ToDouble(computed).ToString(stringFormat);
        }

        /// <summary>
        /// Shows fixed texts. One value applies to every field, or there is one value per field;
        /// any other count adds nothing.
        /// </summary>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            if (fieldNames.Length == value.Length || value.Length == 1)
            {

                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string valueSetToSummary = string.Empty;
                    if (value.Length == 1)
                        valueSetToSummary = value[0];
                    else
                        valueSetToSummary = value[i];

                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
                        new SummaryDefinition
                        {
                            SourceFieldName = fieldNames[i],
                            StringFormat = valueSetToSummary,
                            Calculator = new ValueSummaryCalculator()
                        });
                }
            }
        }

        #endregion

    }
}
