using Infragistics.Windows.DataPresenter;
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.ComponentModel;
using System.Linq;
using GarriLio.SM.SMFormBrowseHDDT2;

namespace GarriLio.SM.FormBrowseHDDT2
{
    public class FormBrowseHDDT2
    {
        public DataView ObrowseView;
        public DataView ObrowseViewCt;
        public String sRelationKey;
        public DataRecord ActiveRecord
        {
            get { return BrowseHelper.GetActiveRecord(frmBrw.GrdBrowse); }
        }
        public XamDataGrid DataGrid
        {
            get { return frmBrw.GrdBrowse; }
        }
        public bool VisibleMaNt0 {get;set;}
        public string _fields { get; set; }
        public string BrowseFields
        {
            get { return _fields; }
            set { _fields = value; }
        }
        public string _fieldsCt { get; set; }
        public string BrowseFieldsCt
        {
            get { return _fieldsCt; }
            set { _fieldsCt = value; }
        }

        public GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2 frmBrw = new GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2();
        /// <summary>
        /// Keyup Events Delegate of Form Browse: Esc
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void GridKeyUp_Esc(object sender, EventArgs e);

        /// <summary>
        /// Keyup Events Delegate of Form Browse: Shift+A
        /// </summary>
        /// <param name="sender"></param> 
        /// <param name="e"></param>
        public delegate void GridKeyUp_SHIFT_A(object sender, EventArgs e);

        /// <summary>
        /// Keyup Events Delegate of Form Browse: Shift+R
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void GridKeyUp_SHIFT_R(object sender, EventArgs e);

        /// <summary>
        /// Keyup Events Delegate of Form Browse: Shift+C
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void GridKeyUp_SHIFT_C(object sender, EventArgs e);

        /// <summary>
        /// Keyup Events Delegate of Form Browse: Shift+V
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void GridKeyUp_SHIFT_V(object sender, EventArgs e);

        /// <summary>
        /// Keyup Events Delegate of Form Browse: Control+R
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void GridKeyUp_CTRL_R(object sender, EventArgs e);

        /// <summary>
        /// Keyup Events Delegate of Form Browse: F5
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void GridKeyUp_F5(object sender, EventArgs e);

        public delegate void GridKeyUp_All(object sender, EventArgs e);
        /// <summary>
        /// Loaded Events Delegate of Form Browse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void Form_Loaded(object sender, EventArgs e);

        /// <summary>
        /// Loaded Events Delegate of Form Browse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event Form_Loaded FormBrowse_Loaded;

        /// <summary>
        /// Keyup Events of Form Browse: Esc
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event GridKeyUp_Esc Esc;

        /// <summary>
        /// Keyup Events of Form Browse: Shift+A
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event GridKeyUp_SHIFT_A SHIFT_A;

        /// <summary>
        /// Keyup Events of Form Browse: Shift+R
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event GridKeyUp_SHIFT_R SHIFT_R;

        /// <summary>
        /// Keyup Events of Form Browse: Shift+C
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event GridKeyUp_SHIFT_C SHIFT_C;

        /// <summary>
        /// Keyup Events of Form Browse: Shift+V
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event GridKeyUp_SHIFT_V SHIFT_V;

        /// <summary>
        /// Keyup Events of Form Browse: Control+R
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event GridKeyUp_CTRL_R CTRL_R;

        /// <summary>
        /// Keyup Events of Form Browse: F5
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public event GridKeyUp_F5 F5;

        public event GridKeyUp_All KeyUp_All;

        /// <summary>
        /// True collapses rows 2 and 3 to zero height and moves the group-by area below the data.
        /// False restores row 2 to auto and row 3 to star height, with the group-by area above.
        /// </summary>
        public void SetHiddenCt(bool isHidden)
        {
            if (isHidden)
            {
                // Row Hide
                frmBrw.rDefinition2.Height = new GridLength(0, GridUnitType.Pixel);
                frmBrw.rDefinition3.Height = new GridLength(0, GridUnitType.Pixel);
                frmBrw.GrdBrowse.GroupByAreaLocation = GroupByAreaLocation.BelowDataArea;


            }
            else
            {
                // Set Lai Height
                frmBrw.rDefinition2.Height = new GridLength(0, GridUnitType.Auto);
                frmBrw.rDefinition3.Height = new GridLength(100, GridUnitType.Star);
                frmBrw.GrdBrowse.GroupByAreaLocation = GroupByAreaLocation.AboveDataArea;
            }
        }
        /// <summary>
        /// Drills down only when BrowseHelper.CanDrillDown accepts the bound table.
        /// </summary>
        public void editClick()
        {
            var dt = ((XamDataGrid)DataGrid).DataSource as DataView;
            if (BrowseHelper.CanDrillDown(dt.Table))
                BrowseHelper.DrillDownVoucher(frmBrw.oBrowse);
        }
        /// <summary>
        /// SysObj is not used; this overload only forwards to the main constructor.
        /// </summary>
        public FormBrowseHDDT2(SysLib.SysObject SysObj,DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
            : this(dv, dvCt, strBrowse, strBrowseCt,sFieldKey)
        {
        }

        /// <summary>
        /// Extra RowFilter clause ANDed onto each detail filter; empty means none. It is read on
        /// each header activation, so a change applies from the next activation.
        /// </summary>
        public string constCtFilter = "";

        /// <summary>
        /// Layouts are built first because the sort parsing below works on FieldLayouts[0].
        /// </summary>
        public FormBrowseHDDT2(DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
        {

            VisibleMaNt0 = false;
            ObrowseView = dv;
            ObrowseViewCt = dvCt;
            this.sRelationKey = sFieldKey;
            BrowseFields = strBrowse;
            BrowseFieldsCt = strBrowseCt;

            InitFormBrowse(ref frmBrw, dv, dvCt, strBrowse, strBrowseCt, sFieldKey);
            var fieldlayout = DataGrid.FieldLayouts[0];

            // Translate the view's Sort string into grid sort keys, e.g. "f1 DESC, f2" gives f1
            // descending then f2 ascending. Only "desc" or "descending", in any case, sorts
            // descending; any other second word sorts ascending.
            if (!string.IsNullOrEmpty(ObrowseView.Sort))
            {
                var arrSort = ObrowseView.Sort.Split(',');
                foreach (var _field in arrSort)
                {
                    var _infoSort = _field.Trim().Split(' ');
                    if (_infoSort.Length > 1)
                    {
                        // A sort column absent from the browse fields is added as a collapsed
                        // field, because a sort key must name a field of the layout.
                        if (fieldlayout.Fields.Where(p => p.Name == _infoSort[0].Trim()).Count() == 0)
                        {
                            var _newField = new Field(_infoSort[0]);
                            _newField.Visibility = Visibility.Collapsed;
                            fieldlayout.Fields.Add(_newField);
                        }
                        if (_infoSort[1].Trim().ToLower().Equals("desc") || _infoSort[1].Trim().ToLower().Equals("descending"))
                            fieldlayout.SortedFields.Add(
                                        new FieldSortDescription(_infoSort[0].Trim(),
                                           ListSortDirection.Descending, false));
                        else
                            fieldlayout.SortedFields.Add(
                                        new FieldSortDescription(_infoSort[0].Trim(),
                                            ListSortDirection.Ascending, false));
                    }
                    else
                    {
                        if (fieldlayout.Fields.Where(p => p.Name == _field.Trim()).Count() == 0)
                        {
                            var _newField = new Field(_field.Trim());
                            _newField.Visibility = Visibility.Collapsed;
                            fieldlayout.Fields.Add(_newField);
                        }
                        fieldlayout.SortedFields.Add(
                                    new FieldSortDescription(_field.Trim(),
                                       ListSortDirection.Ascending, false));
                    }
                }
                FieldSortDescription[] tempSort = null;
                // Snapshot the header sort list before the grid applies a header click, because
                // the grid's own sort would replace the keys parsed from the view's Sort string.
                DataGrid.Sorting += (s, e) =>
                {
                    tempSort = new FieldSortDescription[fieldlayout.SortedFields.Count];
                    fieldlayout.SortedFields.CopyTo(tempSort, 0);
                };
                // Rebuild from the snapshot. Earlier keys keep their order, and the clicked field
                // is removed and, if still sorted, appended last. Example: keys "a, b" and a click
                // on "a" give "b, a" with the new direction. When SortDescription is null, the
                // clicked field is simply dropped.
                DataGrid.Sorted += (s, e) =>
                {
                    if (tempSort != null)
                    {
                        fieldlayout.SortedFields.Clear();
                        for (int i = 0; i < tempSort.Length; i++)
                        {
                            if (tempSort[i].FieldName!=e.Field.Name)
                                fieldlayout.SortedFields.Add(tempSort[i]);
                        }
                        if (e.SortDescription!=null)
                            fieldlayout.SortedFields.Add(e.SortDescription);
                    }
                };
            }

            // Same parsing for the detail grid, except no hidden fields are added, so each sort
            // column must already be in the detail layout.
            if (!string.IsNullOrEmpty(ObrowseViewCt.Sort))
            {
                var arrSort = ObrowseViewCt.Sort.Split(',');
                foreach (var item in arrSort)
                {
                    var _assign = item.Trim().Split(' ');
                    if (_assign.Length > 1)
                    {
                        if (_assign[1].Trim().ToLower().Equals("desc") || _assign[1].Trim().ToLower().Equals("descending"))
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(
                                        new FieldSortDescription(_assign[0].Trim(),
                                           ListSortDirection.Descending, false));
                        else
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(
                                        new FieldSortDescription(_assign[0].Trim(),
                                            ListSortDirection.Ascending, false));
                    }
                    else
                        frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(
                                        new FieldSortDescription(item.Trim(),
                                           ListSortDirection.Ascending, false));
                }
                // Same rebuild as for the header grid, keeping the detail sort keys in click
                // order.
                FieldSortDescription[] tempSort = null;
                frmBrw.GrdBrowseCt.Sorting += (s, e) =>
                {
                    tempSort = new FieldSortDescription[frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Count];
                    frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.CopyTo(tempSort, 0);
                };
                frmBrw.GrdBrowseCt.Sorted += (s, e) =>
                {
                    if (tempSort != null)
                    {
                        frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Clear();
                        for (int i = 0; i < tempSort.Length; i++)
                        {
                            if (tempSort[i].FieldName != e.Field.Name)
                                frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(tempSort[i]);
                        }
                        if (e.SortDescription != null)
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(e.SortDescription);
                    }
                };
            }
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.GrdBrowse.RecordActivated += GrdBrowse_RecordActivated;

        }

        /// <summary>
        /// Filters the detail view to the rows whose relation keys equal the activated header row's
        /// values.
        /// </summary>
        private void GrdBrowse_RecordActivated(object sender, Infragistics.Windows.DataPresenter.Events.RecordActivatedEventArgs e)
        {
            try
            {
                if (frmBrw.GrdBrowseCt.DataSource == null)
                    return;

                var dataView = frmBrw.GrdBrowseCt.DataSource as DataView;


                var oGrid = sender as DalnoLio.BasicGridView;
                if (oGrid.ActiveRecord != null)
                {
                    // Summary, group-by and other non-data rows leave the previous detail filter
                    // in place.
                    if (oGrid.ActiveRecord.Index >= 0 && oGrid.ActiveRecord.RecordType == RecordType.DataRecord)
                    {
                        // Starts with "1=1" so every key can be appended with " AND". Example:
                        // sRelationKey "k1;k2" with values "A'1" and "7" gives " 1=1  AND k1 =
                        // 'A''1' AND k2 = '7'". Quotes are doubled to stay inside the RowFilter
                        // literal.
                        var sFilter = " 1=1 ";
                        foreach (var item in sRelationKey.Split(';'))
                        {
                            if ((oGrid.ActiveRecord as DataRecord).DataItem == null)
                            {
                                continue;
                            }
                            sFilter += string.Format(" AND {0} = '{1}'", item, ((oGrid.ActiveRecord as DataRecord).DataItem as DataRowView)[item].ToString().Replace("'", "''"));
                        }

                        if (constCtFilter.Length > 0)
                            sFilter = sFilter + " and " + constCtFilter;
                        dataView.RowFilter = sFilter;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so moving through the header grid goes on.
                GarviDor.ErrorLog.CatchMessage(ex);
            }

        }
        private void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            // Toolbar buttons whose shortcut has no subscriber are disabled. Hosts must therefore
            // subscribe to SHIFT_R, SHIFT_A, SHIFT_C, CTRL_R and SHIFT_V before the window loads;
            // btnView is also collapsed.
            var fbtnDel = frmBrw.ToolBar.FindName("btnReleased") as System.Windows.Controls.Button;
            if (fbtnDel != null)
                if (SHIFT_R == null) fbtnDel.IsEnabled = false;
            var fbtnCancel = frmBrw.ToolBar.FindName("btnAdjusted") as System.Windows.Controls.Button;
            if (fbtnCancel != null)
                if (SHIFT_A == null) fbtnCancel.IsEnabled = false;

            var fbtnClear = frmBrw.ToolBar.FindName("btnCancelling") as System.Windows.Controls.Button;
            if (fbtnClear != null)
                if (SHIFT_C == null) fbtnClear.IsEnabled = false;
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
                    btnView.Visibility = Visibility.Collapsed;
                }
            // Data is bound only here, after the constructor has built the field layouts.
            frmBrw.GrdBrowse.DataSource = ObrowseView;
            frmBrw.GrdBrowseCt.DataSource = ObrowseViewCt;
            // Activation is queued at Background priority so it runs after the grid has generated
            // its records. With no records the grid just takes focus.
            if (frmBrw.GrdBrowse.Records.Count > 0)
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SetActiveRecord));
            else frmBrw.GrdBrowse.Focus();

            frmBrw.PreviewKeyDown += frmBrw_PreviewKeyDown;



            frmBrw.GrdBrowse.MouseDoubleClick += GrdBrowse_MouseDoubleClick;
            frmBrw.oBrowse.PreviewMouseLeftButtonUp += oBrowse_PreviewMouseLeftButtonUp;


            frmBrw.UpdateLayout();

            // Raised after UpdateLayout so handlers see the grids bound and laid out.
            if (FormBrowse_Loaded != null)
            {
                RoutedEventArgs _e = new RoutedEventArgs();
                FormBrowse_Loaded(sender, _e);
            }

            #region [+] Tab tắt: Chia lại cột khi đóng mở form nhiều lần.
            // Column moving is limited to the logical row. Column pinning is offered only when
            // some field shows its fixed button.
            DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            if (DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.No;

            frmBrw.GrdBrowseCt.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            if (frmBrw.GrdBrowseCt.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else
                frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = AllowFieldFixing.No;
            #endregion

            // Total rows are built after binding and after the host's Loaded handler has run.
            SysFunc.CreateSumFieldList(DalnoLio.StartupBase.SysObj, frmBrw.GrdBrowse, BrowseFields);
            SysFunc.CreateSumFieldList(DalnoLio.StartupBase.SysObj, frmBrw.GrdBrowseCt, BrowseFieldsCt);
            frmBrw.ChangeLanguage();
        }

        /// <summary>
        /// Single-click drill-down, used only in mode "1". The double-click handler drills in every
        /// other mode, so each mode uses one gesture.
        /// </summary>
        void oBrowse_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The second click of a double click is ignored so it does not drill a second
                // time.
                if (e.ClickCount > 1)
                    return;
                if (BrowseHelper.DrillDownType != "1")
                    return;

                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType()))
                    return;
                BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception ex)
            {
                GarviDor.ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Rebuilds both grids' total rows from BrowseFields and BrowseFieldsCt; call it after
        /// changing either.
        /// </summary>
        public void UpdateSumaryFields()
        {
            SysFunc.CreateSumFieldList(DalnoLio.StartupBase.SysObj, frmBrw.GrdBrowse, BrowseFields);
            SysFunc.CreateSumFieldList(DalnoLio.StartupBase.SysObj, frmBrw.GrdBrowseCt, BrowseFieldsCt);
        }
        /// <summary>
        /// Double-click drill-down, used whenever the single-click mode "1" is not set.
        /// </summary>
        void GrdBrowse_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BrowseHelper.DrillDownType == "1")
                return;
            if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType()))
                return;
            BrowseHelper.DrillDown(frmBrw.oBrowse);
        }

        public void SetActiveRecord()
        {
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
        }
        public void SetActiveRecordCt()
        {
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowseCt);
        }
        /// <summary>
        /// PreviewKeyDown lets the host's shortcuts run before the grid handles the key. A Shift
        /// shortcut is marked handled only when it has a subscriber; otherwise the key reaches the
        /// grid as usual.
        /// </summary>
        private void frmBrw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.A && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_A != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_A(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_R != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_R(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.F5)
            {
                if (F5 != null)
                {
                    EventArgs a = new EventArgs();
                    F5(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.C && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_C != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_C(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.V && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_V != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_V(this, a);
                    e.Handled = true;
                }
            }
            // Ctrl+S always exports, with or without subscribers, and is not marked handled.
            if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                ExportToExcel();
            // After the host refreshes, the header sort is cleared. Record activation and the
            // report property update are queued at Background priority so they follow the
            // rebinding.
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs a = new EventArgs();
                if (CTRL_R != null)
                {
                    CTRL_R(this, a);
                    DataGrid.FieldLayouts[0].SortedFields.Clear();
                    if (frmBrw.GrdBrowse.Records.Count > 0)
                    {
                        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SetActiveRecord));
                    }
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => { EvbeVel.Report.Properties.Update(); }), DispatcherPriority.Background);

                }
            }

        }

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
        /// Both layouts come from the browse field strings and the tables' schema. The window opens
        /// at the screen's top-left.
        /// </summary>
        private void InitFormBrowse(ref FrmBrowseHDDT2 oForm, DataView dt, DataView dtCt, string strBrowse, string strBrowseCt, string sFieldsKey)
        {
            oForm.Language = XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);

            FieldLayout fieldLayout = SysFunc.CreateFieldLayout(DalnoLio.StartupBase.SysObj, oForm.GrdBrowse, strBrowse, dt.Table);
            oForm.GrdBrowse.FieldLayouts.Add(fieldLayout);

            FieldLayout fieldLayoutCt = SysFunc.CreateFieldLayout(DalnoLio.StartupBase.SysObj, oForm.GrdBrowseCt, strBrowseCt, dtCt.Table);
            oForm.GrdBrowseCt.FieldLayouts.Add(fieldLayoutCt);

            oForm.Left = 0;
            oForm.Top = 0;

        }

        private void ExportToExcel()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            // Colons, slashes and double quotes, which Windows forbids in file names, become
            // underscores. Dots are replaced too, so the name carries no extension of its own. The
            // date uses "-" in place of "/".
            string fileName = SysFunc.Cat_Dau(frmBrw.Title.Trim()).Replace(':', '_').Replace('/', '_');
            fileName = fileName.Replace('\"', '_').Replace(".", "_");
            fileName = fileName + " (" + DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
            dlg.FileName = fileName;

            // An .xls sheet holds at most 65,536 rows and 256 columns, so larger views are offered
            // only .xlsx.
            if ((frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256)
                dlg.Filter = "Excel 2007|*.xlsx";
            else
                dlg.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            dlg.Title = "Save a file";
            if (dlg.ValidateNames == false)
                dlg.FileName = "";
            if (dlg.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(dlg.FileName))
                {
                    GridViewExporter2 oExport = new GridViewExporter2();
                    // Exports the header and detail grids together, linked by the same relation
                    // key as the detail filter.
                    oExport.Export(frmBrw.oBrowse, frmBrw.oBrowseCt, this.sRelationKey, dlg.FileName, false);
                }
            }
        }
        /// <summary>
        /// Adds one total per field, all with the same format and calculator.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {
            for (int i = 0; i < fieldNames.Length; i++)
                this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                {
                    SourceFieldName = fieldNames[i],
                    StringFormat = stringFormat,
                    Calculator = kindSum,
                });
        }

        /// <summary>
        /// Totals are computed once over the bound view's current rows, since ToTable copies only
        /// rows passing its RowFilter, and are shown as fixed text. filter is either one clause for
        /// all fields or one per field; any other count adds nothing.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            if (this.DataGrid.DataSource != null)
            {
                if (fieldNames.Length == filter.Length || filter.Length == 1)
                {
                    var dView = this.DataGrid.DataSource as DataView;
                    for (int i = 0; i < fieldNames.Length; i++)
                    {
                        string mFilter = string.Empty;
                        if (filter.Length == 1)
                            mFilter = filter[0];
                        else
                            mFilter = filter[i];
                        string result = string.Empty;
                        switch (kindSum.Name)
                        {
                            case "Sum":
                                result = Convert.ToDouble(dView.ToTable().Compute("Sum(" + fieldNames[i] + ")", mFilter)).ToString(stringFormat);
                                break;
                            case "Average":
                                result = Convert.ToDouble(dView.ToTable().Compute("Avg(" + fieldNames[i] + ")", mFilter)).ToString(stringFormat);
                                break;
                            case "Count":
                                result = Convert.ToDouble(dView.ToTable().Compute("Count(" + fieldNames[i] + ")", mFilter)).ToString(stringFormat);
                                break;
                            case "Maximum":
                                result = Convert.ToDouble(dView.ToTable().Compute("Max(" + fieldNames[i] + ")", mFilter)).ToString(stringFormat);
                                break;
                            case "Minimum":
                                result = Convert.ToDouble(dView.ToTable().Compute("Min(" + fieldNames[i] + ")", mFilter)).ToString(stringFormat);
                                break;
                        }
                        this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                        {
                            SourceFieldName = fieldNames[i],
                            StringFormat = result,
                            Calculator = new DalnoLio.ValueSummaryCalculator(),
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Shows fixed texts as totals, either one value for all fields or one per field; other
        /// counts add nothing.
        /// </summary>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            if (fieldNames.Length == value.Length || value.Length == 1)
            {
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string result = string.Empty;
                    if (value.Length == 1)
                        result = value[0];
                    else
                        result = value[i];

                    this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                    {
                        SourceFieldName = fieldNames[i],
                        StringFormat = result,
                        Calculator = new DalnoLio.ValueSummaryCalculator(),
                    });
                }
            }
        }
    }
}
