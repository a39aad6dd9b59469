/*
 * Shows a master grid and a detail grid in one window, where the detail DataView is refiltered to
 * rows matching the active master record on the relation key columns. The constructor builds one
 * field layout per grid and hides all detail rows. It also turns each DataView's Sort string into
 * grid sort descriptions and hooks sorting so a clicked column is added to the existing keys
 * instead of replacing them. The window's Loaded handler binds both views, enables toolbar buttons
 * by which events have subscribers, and wires key and mouse handlers. Key presses are raised as
 * the public F1–F12, CTRL_R and CTRL_L events, and the summary helpers add footer definitions to
 * frmBrw.oBrowse's first field layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Helpers;
using Microsoft.Win32;
using DalnoLio;
using GarriLio;
using GarriLio.SM.SMFormBrowse2;
using SMWin = System.Windows;

namespace GarriLio.SM.FormBrowse2
{
    public partial class FormBrowse2
    {

        /// <summary>
        /// Master source bound to GrdBrowse. ObrowseViewCt is the detail source, whose RowFilter is
        /// rewritten each time a master record is activated.
        /// </summary>
        public DataView ObrowseView;
        public DataView ObrowseViewCt;
        /// <summary>
        /// Semicolon-separated column names, e.g. "A;B", each read from the active master row and
        /// compared in the detail filter, so every name must exist in both views.
        /// </summary>
        public string sRelationKey;
        public FrmBrowse2 frmBrw = new FrmBrowse2();
        /// <summary>
        /// Extra filter expression joined with "and" onto every detail filter; an empty string adds
        /// nothing. It is read with .Length, so it must not be set to null.
        /// </summary>
        public string constCtFilter = "";
        public DataRecord ActiveRecord
        {
            get
            {
                return BrowseHelper.GetActiveRecord(this.frmBrw.GrdBrowse);
            }
        }
        public XamDataGrid DataGrid { get { return frmBrw.GrdBrowse; } }
        /// <summary>
        /// Set to false by the constructor; while false, the Loaded handler passes both views to
        /// BrowseHelper.UpdateVisibleMaNt0. Set it to true before the window loads to skip that
        /// call.
        /// </summary>
        public bool VisibleMaNt0 { set; get; }

        /// <summary>
        /// Backing value for BrowseFields, the master field list passed to CreateFieldLayout and
        /// CreateSumFieldList; _fieldsCt plays the same role for the detail grid.
        /// </summary>
        public string _fields { set; get; }
        public string BrowseFields
        {
            set { _fields = value; }
            get { return _fields; }
        }

        public string _fieldsCt { set; get; }
        public string BrowseFieldsCt
        {
            set { _fieldsCt = value; }
            get { return _fieldsCt; }
        }

        /// <param name="dv">Nguon cap 1</param>
        /// <param name="dvCt">Nguon cap 2</param>
        /// <param name="strBrowse">Caption cap1</param>
        /// <param name="strBrowseCt">Caption cap2</param>
        /// <param name="sFieldKey">Khóa liên kết nguồn 1 - nguồn2</param>
        public FormBrowse2(SysLib.SysObject SysObj, DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
            : this(dv, dvCt, strBrowse, strBrowseCt, sFieldKey)
        {
        }
        /// <summary>
        /// Order matters here: InitFormBrowse must add the field layouts before the sort parsing
        /// below indexes FieldLayouts[0], and the Loaded and RecordActivated handlers are attached
        /// last, so they run only once the window is shown.
        /// </summary>
        public FormBrowse2(DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
        {
            VisibleMaNt0 = false;
            ObrowseView = dv; ObrowseViewCt = dvCt;
            // "1=0" matches no row, so the detail grid stays empty until a master record is
            // activated and GrdBrowse_RecordActivated replaces this filter.
            dvCt.RowFilter = "1=0";

            sRelationKey = sFieldKey;
            BrowseFields = strBrowse;
            BrowseFieldsCt = strBrowseCt;
            InitFormBrowse(ref frmBrw, dv, dvCt, strBrowse, strBrowseCt, sFieldKey);
            // Turns the view's Sort into grid sort descriptions. Example: "A DESC, B" splits on
            // commas into "A DESC" and " B". The first trims and splits to ["A","DESC"] and sorts
            // descending. The second has one token and sorts ascending.
            if (!string.IsNullOrEmpty(ObrowseView.Sort))
            {
                string[] _tempSorts = ObrowseView.Sort.Split(',');
                foreach (string _field in _tempSorts)
                {
                    string[] _infoSort = _field.Trim().Split(' ');
                    if (_infoSort.Length > 1)
                    {
                        // A sort column that is absent from the layout is added as a collapsed
                        // field, so the grid can sort by it without showing it.
                        if (DataGrid.FieldLayouts[0].Fields.Where(p => p.Name == _infoSort[0].Trim()).Count() == 0)
                        {
                            Field p = new Field(_infoSort[0]);
                            p.Visibility = Visibility.Collapsed;
                            DataGrid.FieldLayouts[0].Fields.Add(p);
                        }
                        // The direction word is compared case-insensitively; any word other than
                        // desc or descending, such as ASC, sorts ascending.
                        if (_infoSort[1].Trim().ToLower().Equals("desc") || _infoSort[1].Trim().ToLower().Equals("descending"))
                            DataGrid.FieldLayouts[0].SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), System.ComponentModel.ListSortDirection.Descending, false));
                        else
                            DataGrid.FieldLayouts[0].SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), System.ComponentModel.ListSortDirection.Ascending, false));
                    }
                    else
                    {
                        if (DataGrid.FieldLayouts[0].Fields.Where(p => p.Name == _field.Trim()).Count() == 0)
                        {
                            Field p = new Field(_field.Trim());
                            p.Visibility = Visibility.Collapsed;
                            DataGrid.FieldLayouts[0].Fields.Add(p);
                        }
                        DataGrid.FieldLayouts[0].SortedFields.Add(new FieldSortDescription(_field.Trim(), System.ComponentModel.ListSortDirection.Ascending, false));
                    }

                }
                // Shared by the two handlers below: Sorting snapshots the current sort keys, and
                // Sorted uses that snapshot to rebuild the list.
                FieldSortDescription[] tempSort = null;
                DataGrid.Sorting += (s, e) =>
                {
                    // Taken before the grid applies the header click, so the snapshot still holds
                    // every key that was in force.
                    tempSort = new FieldSortDescription[DataGrid.FieldLayouts[0].SortedFields.Count];
                    DataGrid.FieldLayouts[0].SortedFields.CopyTo(tempSort, 0);
                };

                // Rebuilds the keys as the snapshot minus the clicked field, with the new
                // description appended last. Example: [A asc, B desc] and a click on C gives [A,
                // B, C]; a click on B gives [A, B in the new direction]. When e.SortDescription is
                // null, the clicked field is simply dropped.
                DataGrid.Sorted += (s, e) =>
                {
                    // Null until the first Sorting event has fired, and in that case the grid's
                    // own result is left as is.
                    if (tempSort != null)
                    {
                        DataGrid.FieldLayouts[0].SortedFields.Clear();
                        for (int i = 0; i < tempSort.Length; i++)
                        {
                            if (tempSort[i].FieldName != e.Field.Name)
                                DataGrid.FieldLayouts[0].SortedFields.Add(tempSort[i]);
                        }
                        if (e.SortDescription != null)
                            DataGrid.FieldLayouts[0].SortedFields.Add(e.SortDescription);
                    }
                };
            }
            // Same parsing for the detail view, but no collapsed field is added here, so a detail
            // sort column is used only by name.
            if (!string.IsNullOrEmpty(ObrowseViewCt.Sort))
            {
                string[] _tempSorts = ObrowseViewCt.Sort.Split(',');
                foreach (string _field in _tempSorts)
                {
                    string[] _infoSort = _field.Trim().Split(' ');
                    if (_infoSort.Length > 1)
                    {
                        if (_infoSort[1].Trim().ToLower().Equals("desc") || _infoSort[1].Trim().ToLower().Equals("descending"))
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), System.ComponentModel.ListSortDirection.Descending, false));
                        else
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), System.ComponentModel.ListSortDirection.Ascending, false));
                    }
                    else
                    {
                        frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription(_field.Trim(), System.ComponentModel.ListSortDirection.Ascending, false));
                    }
                }
                // A separate snapshot variable, so sorting one grid never restores the other
                // grid's keys.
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
        /// Refilters the detail view to the active master row. When a RecordActivated subscriber
        /// exists, it receives the event instead and no filter is built. Example: key "A;B" with A
        /// = x'y and B = 5 gives " 1=1  AND A = 'x''y' AND B = '5'". Every value is quoted as text,
        /// and single quotes are doubled for the DataView expression syntax.
        /// </summary>
        private void GrdBrowse_RecordActivated(object sender, RecordActivatedEventArgs e)
        {
            try
            {
                if (RecordActivated != null)
                {
                    RecordActivated(sender, e);
                    return;
                }
                // The detail DataSource is assigned only in the Loaded handler, so activations
                // before the window loads are ignored.
                if (frmBrw.GrdBrowseCt.DataSource == null) return;
                var DataSourceCt = frmBrw.GrdBrowseCt.DataSource as DataView;
                var grid = sender as BasicGridView;
                if (grid.ActiveRecord != null)
                {
                    // Only real data rows drive the filter; group-by rows, summary rows and other
                    // record types, or a negative index, leave the detail filter unchanged.
                    if (grid.ActiveRecord.Index >= 0 && grid.ActiveRecord.RecordType == Infragistics.Windows.DataPresenter.RecordType.DataRecord)
                    {
                        string sfilter = " 1=1 ";
                        foreach (string oField in sRelationKey.Split(';'))
                        {
                            // A row without a DataItem adds no key condition, so the filter stays
                            // " 1=1 " plus constCtFilter and shows every detail row.
                            if ((grid.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem == null) continue;
                            sfilter += string.Format(" AND {0} = '{1}'", oField, ((grid.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView)[oField].ToString().Replace("'", "''"));
                        }
                        if (constCtFilter.Length > 0) sfilter = sfilter + " and " + constCtFilter;
                        DataSourceCt.RowFilter = sfilter;
                    }
                }
            }
            catch (Exception z)
            {
                // Errors are passed to ErrorLog.CatchMessage and not rethrown, so a bad key column
                // leaves the previous detail filter in place.
                GarviDor.ErrorLog.CatchMessage(z);
            }
        }

        /// <summary>
        /// Load-time setup. Button states are computed once before binding and again after
        /// FormBrowse_Loaded subscribers have run. The second pass matters because those
        /// subscribers may attach F3 or F5 handlers.
        /// </summary>
        void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            BrowseHelper.LoadedBrowse(frmBrw.oBrowse);
            UpdateVisibleMaNt0();
            // When drill-down is possible for the master table, an F3 handler is attached here,
            // before the buttons are evaluated, so btnEdit counts it as a subscriber.
            if (BrowseHelper.CanDrillDown(ObrowseView.Table))
            {
                this.F3 += (s, a) =>
                {
                    BrowseHelper.DrillDownVoucher(frmBrw.oBrowse);
                };
            }
            btnEdit.IsEnabled = this.F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = this.F5 != null && frmBrw.GrdBrowse.Records.Count > 0;

            // Print, Option, Refresh and Filter are disabled when their event has no subscriber at
            // this point; nothing in this class enables them again. Each button is looked up by
            // name on the toolbar.
            if (this.F7 == null) (frmBrw.ToolBar.FindName("btnPrint") as System.Windows.Controls.Button).IsEnabled = false;
            if (this.F11 == null) (frmBrw.ToolBar.FindName("btnOption") as System.Windows.Controls.Button).IsEnabled = false;
            if (this.CTRL_R == null) (frmBrw.ToolBar.FindName("btnRefresh") as System.Windows.Controls.Button).IsEnabled = false;
            if (this.CTRL_L == null) (frmBrw.ToolBar.FindName("btnFilter") as System.Windows.Controls.Button).IsEnabled = false;


            // The views are bound only now. Until this point the detail grid has no DataSource,
            // which GrdBrowse_RecordActivated checks for.
            frmBrw.GrdBrowse.DataSource = ObrowseView;
            frmBrw.GrdBrowseCt.DataSource = ObrowseViewCt;
            frmBrw.WindowState = System.Windows.WindowState.Maximized;
            // Activating a record is queued at Background priority so it runs after the pending
            // layout and render work for the newly bound grid. With no rows, the grid just takes
            // focus.
            if (frmBrw.GrdBrowse.Records.Count > 0)
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(SetActiveRecord));
            else
                frmBrw.GrdBrowse.Focus();
            // Both grids share one double-click handler and one preview-click handler; the detail
            // grid is hooked through oBrowseCt.
            frmBrw.PreviewKeyDown += new KeyEventHandler(frmBrw_PreviewKeyDown);
            frmBrw.GrdBrowse.MouseDoubleClick += new MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            frmBrw.oBrowseCt.MouseDoubleClick += new MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            frmBrw.GrdBrowse.PreviewMouseLeftButtonDown += GrdBrowse_PreviewMouseLeftButtonDown;
            frmBrw.oBrowseCt.PreviewMouseLeftButtonDown += GrdBrowse_PreviewMouseLeftButtonDown;
            frmBrw.UpdateLayout();
            // Raised with a fresh RoutedEventArgs and the window as sender, so subscribers can add
            // handlers or settings after binding and before the final button and layout setup.
            if (FormBrowse_Loaded != null)
            {
                RoutedEventArgs eProperty = new RoutedEventArgs();
                FormBrowse_Loaded(sender, eProperty);
            }
            btnEdit.IsEnabled = this.F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = this.F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
            DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            // Column fixing is offered (near side only) just when some field already shows its fix
            // button; otherwise fixing is turned off for that grid.
            if (DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                ((XamDataGrid)DataGrid).FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else
                ((XamDataGrid)DataGrid).FieldSettings.AllowFixing = AllowFieldFixing.No;
            frmBrw.GrdBrowseCt.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            if (frmBrw.GrdBrowseCt.FieldLayouts[0].Fields.Any(x=>x.FixedButtonVisibility== Visibility.Visible))
                frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else
                frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = AllowFieldFixing.No;


            // Summary field lists are built last, after binding and after FormBrowse_Loaded
            // subscribers may have changed BrowseFields.
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowseCt, BrowseFieldsCt);
            frmBrw.ChangeLanguage();
        }

        /// <summary>
        /// Single-click drill-down, used only when BrowseHelper.DrillDownType is "1". The
        /// double-click handler below covers every other value, so the two never both fire for one
        /// setting.
        /// </summary>
        private void GrdBrowse_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The second press of a double click is skipped, so one double click does not
                // drill down twice.
                if (e.ClickCount > 1) return;
				if (BrowseHelper.DrillDownType!="1") return;
				// Drill-down happens only when the clicked element's type is accepted by
				// IsDrilDownControl.
				if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
				BrowseHelper.DrillDown(sender as BasicGridView);
            }
            catch (Exception z)
            {
                GarviDor.ErrorLog.CatchMessage(z);
            }
        }

        /// <summary>
        /// Call after changing BrowseFields or BrowseFieldsCt to rebuild both grids' summary lists.
        /// </summary>
        public void UpdateSumaryFields()
        {
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowseCt, BrowseFieldsCt);
        }

        private void GrdBrowse_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
				if (BrowseHelper.DrillDownType=="1") return;
				if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
				BrowseHelper.DrillDown(sender as BasicGridView);
            }
            catch (Exception z)
            {
                GarviDor.ErrorLog.CatchMessage(z);
            }
        }

        /// <summary>
        /// Runs queued from the dispatcher. It refreshes the Edit and Detail buttons from the F3
        /// and F5 subscribers and the master row count, then activates a master record.
        /// </summary>
        public void SetActiveRecord()
        {
            try
            {
                btnEdit.IsEnabled = this.F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
                btnDetail.IsEnabled = this.F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
            }
            catch (Exception z)
            {
                GarviDor.ErrorLog.CatchMessage(z);
            }

        }
        /// <summary>
        /// Same as SetActiveRecord but activates a detail record; button states still depend on the
        /// master grid's row count.
        /// </summary>
        public void SetActiveRecordCt()
        {
            try
            {
                btnEdit.IsEnabled = this.F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
                btnDetail.IsEnabled = this.F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowseCt);
            }
            catch (Exception z)
            {
                GarviDor.ErrorLog.CatchMessage(z);
            }
        }
        /// <summary>
        /// Cached toolbar lookups. The first access calls FindName; a null result is not cached, so
        /// the search is repeated on every access until it succeeds.
        /// </summary>
        System.Windows.Controls.Button _btnEdit = null;
        System.Windows.Controls.Button _btnDetail = null;
        System.Windows.Controls.Button btnEdit
        {
            get
            {
                if (_btnEdit != null) return _btnEdit;
                else
                {
                    _btnEdit = frmBrw.ToolBar.FindName("btnEdit") as System.Windows.Controls.Button;
                    return _btnEdit;
                }
            }
        }

        System.Windows.Controls.Button btnDetail
        {
            get
            {
                if (_btnDetail != null) return _btnDetail;
                else
                {
                    _btnDetail = frmBrw.ToolBar.FindName("btnDetail") as System.Windows.Controls.Button;
                    return _btnDetail;
                }
            }
        }

        /// <summary>
        /// Window-level preview, so these Ctrl shortcuts are seen before either grid handles the
        /// key. Only Ctrl+P sets e.Handled; every other combination still reaches the grids.
        /// </summary>
        void frmBrw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
			// Ctrl+P raises the same F7 event as the F7 key on a grid.
			if (e.Key == Key.P && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
			{
				if (this.F7 != null)
				{
					{
						EventArgs eProperty = new EventArgs();
						F7(this, eProperty);
						e.Handled = true;
					}
				}
			}
			// Ctrl+S and Ctrl+E both call ExportToExcel.
			if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
			{
				this.ExportToExcel();
			}
            if (e.Key == Key.Tab)
            {
                // Ctrl+Tab switches between the grids, but only the left Ctrl key counts here.
                // With focus in the master grid it activates a detail record, otherwise a master
                // record, queued at Background priority and only when the target grid has rows.
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    if (FocusWithinManager.CheckFocusWithinHelper(frmBrw.GrdBrowse))
                    {
                        if (frmBrw.GrdBrowseCt.Records.Count > 0)
                            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(SetActiveRecordCt));
                    }
                    else
                    {
                        if (frmBrw.GrdBrowse.Records.Count > 0)
                            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(SetActiveRecord));
                    }
                }
            }
            // Ctrl+R runs the CTRL_R handlers, then clears the master sort and queues a record
            // activation and an EvbeVel.Report.Properties.Update call. With no subscriber it
            // returns at once, skipping the rest of this method.
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs eProperty = new EventArgs();
                if (CTRL_R == null) return;
                CTRL_R(this, eProperty);
                DataGrid.FieldLayouts[0].SortedFields.Clear();
                if (frmBrw.GrdBrowse.Records.Count > 0)
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(SetActiveRecord));
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => { EvbeVel.Report.Properties.Update(); }), System.Windows.Threading.DispatcherPriority.Background);
            }
            if (e.Key == Key.L && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs eProperty = new EventArgs();
                if (CTRL_L == null) return;
                // The master grid's active cell is cleared before the CTRL_L handlers run; with no
                // subscriber the method returns here.
                DataGrid.ActiveCell = null;
                CTRL_L(this, eProperty);
            }

            if (e.Key == Key.E && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) ExportToExcel();
            // Ctrl+Shift+C tests live key states rather than e.Key. It copies the text from
            // GenerateStringBrowse for whichever grid holds keyboard focus, and clipboard errors
            // are ignored.
            if (Keyboard.IsKeyDown(Key.C) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)))
            {
                try
                {
                    if (frmBrw.GrdBrowse.IsKeyboardFocusWithin)
                        Clipboard.SetText(SysFunc.GenerateStringBrowse(frmBrw.GrdBrowse, BrowseFields), TextDataFormat.Text);
                    if (frmBrw.GrdBrowseCt.IsKeyboardFocusWithin)
                        Clipboard.SetText(SysFunc.GenerateStringBrowse(frmBrw.GrdBrowseCt, BrowseFieldsCt), TextDataFormat.Text);
                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Hien thi Window dang Modal
        /// </summary>
        public void ShowDialog()
        {
            // BrowseHelper.ShowBrowse is applied to the window before it opens; ShowDialog blocks
            // until the window closes, while Show returns at once.
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.ShowDialog();
        }
        /// <summary>
        /// Hien thi Window dang Modeless
        /// </summary>
        public void Show()
        {
            BrowseHelper.ShowBrowse(frmBrw);
            this.frmBrw.Show();
        }

        /// <summary>
        /// Builds one field layout per grid from its field list and its view's Table, then hooks
        /// the function-key handler on both grids. Only the properties of oForm are changed; the
        /// reference itself is never reassigned.
        /// </summary>
        private void InitFormBrowse(ref FrmBrowse2 oForm, DataView dt, DataView dtCt, string strBrowse, string strBrowseCt, string sFieldsKey)
        {
            // The window's Language follows the thread's current culture, which WPF uses when
            // formatting bound values.
            oForm.Language = XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            FieldLayout fi = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt.Table);
            oForm.GrdBrowse.FieldLayouts.Add(fi);
            FieldLayout fi1 = SysFunc.CreateFieldLayout(oForm.GrdBrowseCt, strBrowseCt, dtCt.Table);
            oForm.GrdBrowseCt.FieldLayouts.Add(fi1);
            oForm.Left = 0; oForm.Top = 0;
            oForm.GrdBrowse.KeyUp += new KeyEventHandler(GrdBrowse_KeyUp);
            oForm.GrdBrowseCt.KeyUp += new KeyEventHandler(GrdBrowse_KeyUp);
        }

        /// <summary>
        /// Skipped when VisibleMaNt0 is true; otherwise both views are passed to BrowseHelper.
        /// </summary>
        private void UpdateVisibleMaNt0()
        {
            if (!VisibleMaNt0)
            {
                BrowseHelper.UpdateVisibleMaNt0(ObrowseView);
                BrowseHelper.UpdateVisibleMaNt0(ObrowseViewCt);
            }
        }



        /// <summary>
        /// Maps a released function key on either grid to the matching F1–F12 event, with this
        /// wrapper as sender. When KeyUp_All has a subscriber, it receives every key instead and no
        /// F-key event is raised. Other keys and unsubscribed events do nothing.
        /// </summary>
        void GrdBrowse_KeyUp(object sender, KeyEventArgs e)
        {
            if (KeyUp_All != null)
            {
                KeyUp_All(this, e);
                return;
            }
            switch (e.Key)
            {
                case Key.F1:
                    {
                        if (F1 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F1(this, eProperty);
                        }
                        break;
                    }
                case Key.F2:
                    {
                        if (F2 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F2(this, eProperty);
                        }
                        break;
                    }
                case Key.F3:
                    {
                        if (F3 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F3(this, eProperty);
                        }
                        break;
                    }
                case Key.F4:
                    {
                        if (F4 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F4(this, eProperty);
                        }
                        break;
                    }
                case Key.F5:
                    {
                        if (F5 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F5(this, eProperty);
                        }
                        break;
                    }
                case Key.F6:
                    {
                        if (F6 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F6(this, eProperty);
                        }
                        break;
                    }
                case Key.F7:
                    {
                        if (F7 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F7(this, eProperty);
                        }
                        break;
                    }
                case Key.F8:
                    {
                        if (F8 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F8(this, eProperty);
                        }
                        break;
                    }
                case Key.F9:
                    {
                        if (F9 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F9(this, eProperty);
                        }
                        break;
                    }
                case Key.F10:
                    {
                        if (F10 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F10(this, eProperty);
                        }
                        break;
                    }
                case Key.F11:
                    {
                        if (F11 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F11(this, eProperty);
                        }
                        break;
                    }
                case Key.F12:
                    {
                        if (F12 != null)
                        {
                            EventArgs eProperty = new EventArgs();
                            F12(this, eProperty);
                        }
                        break;
                    }
            }

        }
        /// <summary>
        /// Public hooks raised by the handlers above. CTRL_L shares the delegate type of CTRL_R.
        /// </summary>
        public delegate void Form_Loaded(object sender, EventArgs e);
        public event Form_Loaded FormBrowse_Loaded;
        public delegate void GridKeyUp_F1(object sender, EventArgs e);
        public event GridKeyUp_F1 F1;
        public delegate void GridKeyUp_F2(object sender, EventArgs e);
        public event GridKeyUp_F2 F2;
        public delegate void GridKeyUp_F3(object sender, EventArgs e);
        public event GridKeyUp_F3 F3;
        public delegate void GridKeyUp_F4(object sender, EventArgs e);
        public event GridKeyUp_F4 F4;
        public delegate void GridKeyUp_F5(object sender, EventArgs e);
        public event GridKeyUp_F5 F5;
        public delegate void GridKeyUp_F6(object sender, EventArgs e);
        public event GridKeyUp_F6 F6;
        public delegate void GridKeyUp_F7(object sender, EventArgs e);
        public event GridKeyUp_F7 F7;
        public delegate void GridKeyUp_F8(object sender, EventArgs e);
        public event GridKeyUp_F8 F8;
        public delegate void GridKeyUp_F9(object sender, EventArgs e);
        public event GridKeyUp_F9 F9;
        public delegate void GridKeyUp_F10(object sender, EventArgs e);
        public event GridKeyUp_F10 F10;
        public delegate void GridKeyUp_F11(object sender, EventArgs e);
        public event GridKeyUp_F11 F11;
        public delegate void GridKeyUp_F12(object sender, EventArgs e);
        public event GridKeyUp_F12 F12;
        public delegate void GridKeyUp_CTRL_R(object sender, EventArgs e);
        public event GridKeyUp_CTRL_R CTRL_R;
        public event GridKeyUp_CTRL_R CTRL_L;
        public delegate void GridKeyUp_All(object sender, EventArgs e);
        public event GridKeyUp_All KeyUp_All;
        public delegate void GridKeyUp_Esc(object sender, EventArgs e);
        /// <summary>
        /// When subscribed, it takes over master record activation, and the built-in detail
        /// filtering is not performed.
        /// </summary>
        public event EventHandler<RecordActivatedEventArgs> RecordActivated;
        public event EventHandler PrepareExportExcel;
        /// <summary>
        /// Adds one grid-calculated summary per field, all sharing the same format and calculator.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {
            for (int i = 0; i < fieldNames.Length; i++)
                this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                {
                    SourceFieldName = fieldNames[i],
                    StringFormat = stringFormat,
                    Calculator = kindSum
                });
        }

        /// <summary>
        /// Precomputes summaries from the rows currently in the master view and stores each result
        /// as fixed text, so later data changes do not update them. One filter is shared by all
        /// fields, or there is one per field. Any other length, or a null DataSource, adds nothing.
        /// An unrecognised kindSum.Name still adds a definition, with empty text.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            if (DataGrid.DataSource != null)
                if (fieldNames.Length == filter.Length || filter.Length == 1)
                {
                    DataView dv = DataGrid.DataSource as DataView;
                    for (int i = 0; i < fieldNames.Length; i++)
                    {
                        string currFilter = string.Empty;
                        if (filter.Length == 1)
                            currFilter = filter[0];
                        else
                            currFilter = filter[i];
                        string value = string.Empty;
                        switch (kindSum.Name)
                        {
                            case "Sum":
                                // DataView.ToTable copies the rows visible through the view, so
                                // the view's RowFilter applies as well as currFilter. For example,
                                // Sum(A) with "X > 0" sums A over the visible rows where X is
                                // positive.
                                value = FormatComputed(dv.ToTable().Compute("Sum(" + fieldNames[i] + ")", currFilter), stringFormat);
                                break;
                            case "Average":
                                value = FormatComputed(dv.ToTable().Compute("Avg(" + fieldNames[i] + ")", currFilter), stringFormat);
                                break;
                            case "Count":
                                // Count bypasses FormatComputed because Count returns a number
                                // even when no row matches.
                                value = Convert.ToDouble(dv.ToTable().Compute("Count(" + fieldNames[i] + ")", currFilter)).ToString(stringFormat);
                                break;
                            case "Maximum":
                                value = FormatComputed(dv.ToTable().Compute("Max(" + fieldNames[i] + ")", currFilter), stringFormat);
                                break;
                            case "Minimum":
                                value = FormatComputed(dv.ToTable().Compute("Min(" + fieldNames[i] + ")", currFilter), stringFormat);
                                break;
                        }

                        // The computed text becomes the StringFormat of a definition using
                        // ValueSummaryCalculator.
                        this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                        {
                            SourceFieldName = fieldNames[i],
                            StringFormat = value,
                            Calculator = new ValueSummaryCalculator(),

                        });
                    }
                }
        }
        /// <summary>
        /// Sum, Avg, Max and Min over no matching rows return DBNull, which becomes an empty
        /// string. Otherwise the value is converted to double and formatted; 1234.5 with "N2" gives
        /// "1,234.50" under an en-US culture.
        /// </summary>
        private static string FormatComputed(object computed, string stringFormat)
        {
            if (computed == null || computed == DBNull.Value) return string.Empty;
            return Convert.ToDouble(computed).ToString(stringFormat);
        }
        /// <summary>
        /// Adds fixed-text summaries: one text shared by every field, or one text per field. When
        /// the lengths differ and value has more than one entry, nothing is added.
        /// </summary>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            if (fieldNames.Length == value.Length || value.Length == 1)
            {
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string currValue = string.Empty;
                    if (value.Length == 1)
                        currValue = value[0];
                    else
                        currValue = value[i];

                    this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                    {
                        SourceFieldName = fieldNames[i],
                        StringFormat = currValue,
                        Calculator = new ValueSummaryCalculator()
                    });
                }
            }
        }
    }
}
