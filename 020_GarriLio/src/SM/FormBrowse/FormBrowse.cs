/*
 * Wraps a browse window whose XamDataGrid shows a DataView, and turns its keys, clicks and toolbar
 * state into events for callers to subscribe to. The constructors build the grid's field layout
 * from a browse-field string. The DataView constructor also turns the view's Sort into grid sort
 * descriptions. The window's Loaded handler then binds the data, wires the keyboard and mouse
 * handlers, and enables toolbar buttons according to which events have subscribers, so subscribers
 * should be attached before the window loads. A keystroke passes through PreviewKeyDown (Ctrl
 * combinations, which set IsCtrlKey and KeyDownMe) and then KeyUp (function keys), which reads
 * both flags and clears them. The row-colouring methods swap the cell-area style for one with data
 * triggers, and the summary methods append summary definitions to the first field layout.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Infragistics;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System.Windows.Data;
using Infragistics.Documents.Excel;
using Microsoft.Win32;
using System.Windows.Input;
using ZalveMex;
using UserControl = System.Windows.Controls.UserControl;
using Binding = System.Windows.Data.Binding;
using Infragistics.Windows.Themes;
using DalnoLio;
using System.Windows.Markup;
using GarviDor;

namespace GarriLio.SM.FormBrowse

{
    public partial class FormBrowse
    {
        /// <summary>
        /// Every key delegate has the same (object, EventArgs) shape. The events below are raised
        /// with this wrapper as sender and a plain EventArgs, except two: FormBrowse_Loaded gets
        /// the window's sender and a RoutedEventArgs, and KeyUp_All gets the original KeyEventArgs.
        /// </summary>
        public delegate void Form_Loaded(object sender, EventArgs e);
        public delegate void GridKeyUp_Esc(object sender, EventArgs e);
        public delegate void GridKeyUp_F1(object sender, EventArgs e);
        public delegate void GridKeyUp_F2(object sender, EventArgs e);
        public delegate void GridKeyUp_F3(object sender, EventArgs e);
        public delegate void GridKeyUp_F4(object sender, EventArgs e);
        public delegate void GridKeyUp_F5(object sender, EventArgs e);
        public delegate void GridKeyUp_F6(object sender, EventArgs e);
        public delegate void GridKeyUp_F7(object sender, EventArgs e);
        public delegate void GridKeyUp_F8(object sender, EventArgs e);
        public delegate void GridKeyUp_F9(object sender, EventArgs e);
        public delegate void GridKeyUp_F10(object sender, EventArgs e);
        public delegate void GridKeyUp_F11(object sender, EventArgs e);
        public delegate void GridKeyUp_F12(object sender, EventArgs e);
        public delegate void GridKeyUp_CTRL_R(object sender, EventArgs e);
        public delegate void GridKeyUp_All(object sender, EventArgs e);

        /// <summary>
        /// Created together with the wrapper. Every constructor configures this same instance, and
        /// the rest of the class reads its grid, toolbar and oBrowse from it.
        /// </summary>
        public GarriLio.SM.SMFormBrowse.FrmBrowse frmBrw = new GarriLio.SM.SMFormBrowse.FrmBrowse();
        /// <summary>
        /// Asks BrowseHelper on each access, so the result follows the grid's current state and is
        /// never cached.
        /// </summary>
        public Infragistics.Windows.DataPresenter.DataRecord ActiveRecord { get { return BrowseHelper.GetActiveRecord(frmBrw.GrdBrowse); } }

        public Infragistics.Windows.DataPresenter.XamDataGrid DataGrid
        {
            get { return frmBrw.GrdBrowse; }
        }

        /// <summary>
        /// Holds the browse-field string. It feeds CreateFieldLayout, CreateSumFieldList and
        /// GenerateStringBrowse, so changing it affects only calls made afterwards.
        /// </summary>
        protected string _fields { get; set; }
        public string BrowseFields
        {
            get { return _fields; }
            set { this._fields = value; }
        }

        /// <summary>
        /// The Loaded handler binds this view as the grid's data source and then reads its Table.
        /// It therefore has to be set before the window loads, including when one of the
        /// string-only constructors was used.
        /// </summary>
        public DataView ObrowseView;
        /// <summary>
        /// Captured from the current cell-area style by each row-colouring call and put back by
        /// RemoveSetRowColor. A second colouring call captures the style set by the first one, so
        /// RemoveSetRowColor then restores that first colouring.
        /// </summary>
        public Style defaultDataRecordCellAreaStyle;

        /// <summary>
        /// Read when the window loads and on each click. When false, F3 gets no drill-down handler
        /// and single-click drill-down returns early.
        /// </summary>
        public bool AllowModifyVoucher = true;
        /// <summary>
        /// Set by PreviewKeyDown for Ctrl combinations so that the KeyUp of the same keystroke
        /// skips the plain F5, F6, F10 and F12 handlers. KeyUp clears it at its end, and
        /// PreviewKeyUp clears it for any other released key.
        /// </summary>
        private bool IsCtrlKey = false;
        /// <summary>
        /// Set on every key-down seen by this window and cleared after each KeyUp. F3 fires only
        /// when some key went down here since the previous key-up was processed.
        /// </summary>
        public bool KeyDownMe = false;

        /// <summary>
        /// Whether these events have subscribers matters beyond raising them: the null checks
        /// decide toolbar button enablement and whether a key is handled at all.
        /// </summary>
        public event Form_Loaded FormBrowse_Loaded;
        public event GridKeyUp_Esc Esc;
        public event GridKeyUp_F1 F1;
        public event GridKeyUp_F2 F2;
        public event GridKeyUp_F3 F3;
        public event GridKeyUp_F4 F4;
        public event GridKeyUp_F5 F5;
        public event GridKeyUp_F6 F6;
        public event GridKeyUp_F7 F7;
        public event GridKeyUp_F8 F8;
        public event GridKeyUp_F9 F9;
        public event GridKeyUp_F10 F10;
        public event GridKeyUp_F11 F11;
        public event GridKeyUp_F12 F12;
        /// <summary>
        /// CTRL_R, CTRL_F5, CTRL_F6, CTRL_F10, CTRL_F12 and CTRL_L are raised from PreviewKeyDown,
        /// not from KeyUp.
        /// </summary>
        public event GridKeyUp_CTRL_R CTRL_R;
        public event GridKeyUp_CTRL_R CTRL_F5;
        public event GridKeyUp_CTRL_R CTRL_F6;
        public event GridKeyUp_CTRL_R CTRL_F10;
        public event GridKeyUp_CTRL_R CTRL_F12;
        public event GridKeyUp_CTRL_R CTRL_L;
        public event GridKeyUp_All KeyUp_All;
        /// <summary>
        /// Every constructor sets this to false. While it stays false, UpdateVisibleMaNt0 runs on
        /// the data view after a data-source change, on load and after Ctrl+R.
        /// </summary>
        public bool VisibleMaNt0 { get; set; }
        /// <summary>
        /// These cache the toolbar buttons found by name. A lookup that returns null is retried on
        /// the next access.
        /// </summary>
        private Button _btnEdit = null;
        private Button _btnDetail = null;
        /// <summary>
        /// This constructor builds no field layout and does not hook the KeyUp dispatcher. Function
        /// keys are not routed until InitFormBrowse() runs, and that method only acts once
        /// ObrowseView is set.
        /// </summary>
        public FormBrowse()
        {
            VisibleMaNt0 = false;
            frmBrw.Loaded += frmBrw_Loaded;
            frmBrw.GrdBrowse.DataSourceChanged += FormBrowse_DataSourceChanged;
        }

        /// <summary>
        /// Edit is enabled only when F3 has a subscriber and the grid holds at least one record,
        /// and Detail follows the same rule with F5. The direct cast requires any new non-null data
        /// source to be a DataView.
        /// </summary>
        private void FormBrowse_DataSourceChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
            if (!VisibleMaNt0)
            {
                BrowseHelper.UpdateVisibleMaNt0((DataView)frmBrw.GrdBrowse.DataSource);
            }
        }

        /// <summary>
        /// Looks the button up on the toolbar by name the first time and reuses it afterwards.
        /// </summary>
        private Button btnEdit
        {
            get
            {
                if (_btnEdit != null) return _btnEdit;
                _btnEdit = frmBrw.ToolBar.FindName("btnEdit") as Button;
                return _btnEdit;
            }
        }

        private Button btnDetail
        {
            get
            {
                if (_btnDetail != null) return _btnDetail;
                _btnDetail = frmBrw.ToolBar.FindName("btnDetail") as Button;
                return _btnDetail;
            }
        }

        /// <summary>
        /// SysObj is not used; the call forwards to the DataView constructor.
        /// </summary>
        public FormBrowse(SysLib.SysObject SysObj, DataView dv, string strBrowse)
            : this(dv, strBrowse)
        {
        }
        /// <summary>
        /// Builds the layout from the view's table first, because the sort handling below reads
        /// FieldLayouts[0], which exists only after InitFormBrowse has added it.
        /// </summary>
        public FormBrowse(DataView dv, string strBrowse)
        {
            VisibleMaNt0 = false;
            ObrowseView = dv;
            BrowseFields = strBrowse;
            InitFormBrowse(ref frmBrw, strBrowse, dv.Table);

            //kiểm tra field chưa tồn tại thì thêm vào
            FieldLayout fieldlayout = DataGrid.FieldLayouts[0];
            // Each comma-separated Sort entry becomes a grid sort description, and a column
            // missing from the layout is added as a collapsed field so the grid can still sort on
            // it. Example: "a DESC, b" gives a descending, then b ascending.
            if (!string.IsNullOrEmpty(ObrowseView.Sort))
            {
                string[] splits = ObrowseView.Sort.Split(',');
                foreach (var _field in splits)
                {
                    string[] _infoSort = _field.Trim().Split(' ');
                    // The direction word is read from the second space-separated token. "desc" or
                    // "descending" in any case means descending, and any other word means
                    // ascending. With a double space, as in "a  DESC", the second token is empty,
                    // so a is sorted ascending.
                    if (_infoSort.Length > 1)
                    {
                        if (fieldlayout.Fields.Where(p => p.Name == _infoSort[0].Trim()).Count() == 0)
                        {
                            Field field = new Field(_infoSort[0]) { Visibility = Visibility.Collapsed };
                            fieldlayout.Fields.Add(field);
                        }

                        if (_infoSort[1].Trim().ToLower().Equals("desc") || _infoSort[1].Trim().ToLower().Equals("descending"))
                            fieldlayout.SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), System.ComponentModel.ListSortDirection.Descending, false));
                        else
                            fieldlayout.SortedFields.Add(new FieldSortDescription(_infoSort[0].Trim(), System.ComponentModel.ListSortDirection.Ascending, false));
                    }
                    else
                    {
                        if (fieldlayout.Fields.Where(p => p.Name == _field.Trim()).Count() == 0)
                        {
                            Field field = new Field(_field.Trim()) { Visibility = Visibility.Collapsed };
                            fieldlayout.Fields.Add(field);
                        }
                        fieldlayout.SortedFields.Add(new FieldSortDescription(_field.Trim(), System.ComponentModel.ListSortDirection.Ascending, false));
                    }
                }
                // These two handlers snapshot the sort list before a user sort and then rebuild
                // it. The rebuilt list keeps the earlier entries except the clicked field and
                // appends the new description last. Example: with [a desc, b asc], clicking c
                // gives [a desc, b asc, c], and clicking a gives [b asc, a]. A null
                // SortDescription just removes the field.
                FieldSortDescription[] tempSort = null;
                DataGrid.Sorting += new EventHandler<Infragistics.Windows.DataPresenter.Events.SortingEventArgs>((s, e) =>
                {
                    tempSort = new FieldSortDescription[fieldlayout.SortedFields.Count];
                    fieldlayout.SortedFields.CopyTo(tempSort, 0);
                });
                DataGrid.Sorted += new EventHandler<Infragistics.Windows.DataPresenter.Events.SortedEventArgs>((s, e) =>
                {
                    if (tempSort != null)
                    {
                        fieldlayout.SortedFields.Clear();
                        for (int i = 0; i < tempSort.Length; i++)
                        {
                            if (tempSort[i].FieldName != e.Field.Name)
                                fieldlayout.SortedFields.Add(tempSort[i]);
                        }
                        if (e.SortDescription != null) fieldlayout.SortedFields.Add(e.SortDescription);
                    }
                });

            }

            // Hooked only after the layout and sorting are in place, so the Loaded and
            // DataSourceChanged handlers always see a built layout.
            frmBrw.Loaded += frmBrw_Loaded;
            frmBrw.GrdBrowse.DataSourceChanged += FormBrowse_DataSourceChanged;
        }

        public FormBrowse(SysLib.SysObject SysObj, string strBrowse)
            : this(strBrowse)
        {
        }

        /// <summary>
        /// No data view is supplied here. The layout is built from the field string alone, with a
        /// null table.
        /// </summary>
        public FormBrowse(string strBrowse)
        {
            VisibleMaNt0 = false;
            BrowseFields = strBrowse;
            InitFormBrowse(ref frmBrw, strBrowse, null);

            frmBrw.Loaded += frmBrw_Loaded;
            frmBrw.GrdBrowse.DataSourceChanged += FormBrowse_DataSourceChanged;
        }

        /// <summary>
        /// The order matters here. The data source is bound before UpdateVisibleMaNt0 and
        /// CanDrillDown read it, and F3's drill-down handler is added before the buttons are
        /// enabled. Enablement is computed again after FormBrowse_Loaded, so F3 or F5 handlers
        /// attached by its subscribers also enable Edit and Detail.
        /// </summary>
        private void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            BrowseHelper.LoadedBrowse(frmBrw.oBrowse);
            frmBrw.GrdBrowse.DataSource = ObrowseView;

            // Unloaded removes the handlers attached further down in this method.
            frmBrw.Unloaded += frmBrw_Unloaded;

            if (!VisibleMaNt0)
            {
                BrowseHelper.UpdateVisibleMaNt0((DataView)frmBrw.GrdBrowse.DataSource);
            }
            // F3 gets the voucher drill-down only when the bound table passes CanDrillDown and
            // AllowModifyVoucher is true. The handler is added in addition to any F3 subscribers
            // the caller already attached.
            if (BrowseHelper.CanDrillDown((frmBrw.GrdBrowse.DataSource as DataView).Table))
            {
                if (AllowModifyVoucher)
                    F3 += (s, a) =>
                                {
                                    BrowseHelper.DrillDownVoucher(frmBrw.oBrowse);
                                };
            }
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
            // Print, Option, Refresh and Filter are disabled when F7, F9, CTRL_R or CTRL_L have no
            // subscriber. Nothing in this class re-enables them, so subscribing later leaves the
            // buttons disabled.
            if (F7 == null)
                (frmBrw.ToolBar.FindName("btnPrint") as Button).IsEnabled = false;
            if (F9 == null)
                (frmBrw.ToolBar.FindName("btnOption") as Button).IsEnabled = false;
            if (CTRL_R == null)
                (frmBrw.ToolBar.FindName("btnRefresh") as Button).IsEnabled = false;
            if (CTRL_L == null)
                (frmBrw.ToolBar.FindName("btnFilter") as Button).IsEnabled = false;
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
            frmBrw.PreviewKeyDown += frmBrw_PreviewKeyDown;
            frmBrw.PreviewKeyUp += frmBrw_PreviewKeyUp;

            frmBrw.GrdBrowse.MouseDoubleClick += GrdBrowse_MouseDoubleClick;
            frmBrw.GrdBrowse.PreviewMouseLeftButtonDown += GrdBrowse_PreviewMouseLeftButtonDown;
            frmBrw.UpdateLayout();
            if (FormBrowse_Loaded != null)
            {
                RoutedEventArgs arg = new RoutedEventArgs();
                FormBrowse_Loaded(sender, arg);
            }
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
            // Columns can be moved only within their logical row. Pinning to the near side is
            // allowed only when at least one field shows its fixed button; otherwise fixing is
            // switched off.
            DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            if (DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.No;

            // Summary fields are created only after the data is bound and the caller's Loaded
            // subscribers have run.
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            frmBrw.ChangeLanguage();
        }

        /// <summary>
        /// Handles drill-down on a single click. It runs only on a first click, with
        /// AllowModifyVoucher set, DrillDownType "1" and a drill-down control as the click target.
        /// The double-click handler covers every other DrillDownType, so the two never both act on
        /// the same type.
        /// </summary>
        void GrdBrowse_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1 || !AllowModifyVoucher) return;
                if (BrowseHelper.DrillDownType != "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                // Clicks that land outside a cell or on the filter row stop here without drilling.
                CellValuePresenter _presenter = (CellValuePresenter)BrowseHelper.FindAncestor(e.OriginalSource as DependencyObject);
                if (_presenter == null || _presenter.Record is FilterRecord) return;

                DataRowView _currDr = _presenter.Record.DataItem as DataRowView;
                string fieldname = _presenter.Field.Name;
                if (_currDr != null)
                {
                    if (_currDr.DataView.Table.Columns.Contains("candrilldown"))
                    {
                        if (!string.IsNullOrEmpty(_currDr["candrilldown"].ToString().Trim()))
                        {
                            // candrilldown holds ';'-separated "target:source" pairs. If the
                            // clicked field matches a source, drill-down proceeds as if the target
                            // field had been clicked. Example: "so_ct:ma_kh" makes a click on
                            // ma_kh drill as so_ct. Entries without a ':' are skipped.
                            string[] syntax = _currDr["candrilldown"].ToString().Trim().Split(';');
                            string canDrilByField = syntax.Where(x => x.Split(':').Length > 1 && x.Split(':')[1].Trim().Equals(fieldname)).FirstOrDefault();
                            if (!string.IsNullOrEmpty(canDrilByField))
                                fieldname = canDrilByField.Split(':')[0].Trim();
                        }
                    }
                }

                string controlType = e.OriginalSource.GetType().ToString();
                // A field that IsVcNo rejects and FieldVcnoEx does not list drills by the clicked
                // value through DrillDownCode. Any other field falls through to DrillDown on the
                // browse.
                if (!BrowseHelper.IsVcNo(fieldname) && !BrowseHelper.FieldVcnoEx.Any(x => x == fieldname))
                {
                    // Spaces and surrounding commas are removed, so " A01," becomes "A01". When
                    // the click hit a TextBlock, its displayed text replaces the cell value.
                    string arrValue = _presenter.Value.ToString().Trim().Trim(',');
                    if (controlType == "System.Windows.Controls.TextBlock")
                    {
                        TextBlock _dr = e.OriginalSource as TextBlock;
                        arrValue = _dr.Text.Trim().Trim(',');
                    }

                    // in trường hợp sửa mau_hd
                    if (fieldname == "mau_hd")
                    {
                        // The value becomes "<mau_hd>;<so_seri>" or, when there is no so_seri
                        // column, "<mau_hd>;<kh_hd>". Example: M1 with so_seri S1 gives "M1;S1",
                        // and with neither column it stays "M1;".
                        arrValue = arrValue + ";";
                        if (_currDr != null)
                            if (_currDr.DataView.Table.Columns.Contains("so_seri")) arrValue = arrValue + _currDr["so_seri"].ToString().Trim();
                            else if (_currDr.DataView.Table.Columns.Contains("kh_hd")) arrValue = arrValue + _currDr["kh_hd"].ToString().Trim();
                        // When the table has kh_hd, the mau_hd and kh_hd pair must exist in
                        // dmmauhd, checked with a parameterized query. If no row comes back, a
                        // message is shown and nothing is drilled.
                        if (_currDr.DataView.Table.Columns.Contains("kh_hd"))
                        {
                            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("SELECT 1 FROM dmmauhd WHERE mau_hd = @mau_hd AND ky_hieu_mau_hd = @ky_hieu_mau_hd");
                            cmd.Parameters.AddWithValue("@mau_hd", _currDr["mau_hd"].ToString().Trim());
                            cmd.Parameters.AddWithValue("@ky_hieu_mau_hd", _currDr["kh_hd"].ToString().Trim());
                            DataSet ds = DalnoLio.Sql.ExcuteReader(cmd);
                            if (ds.Tables[0].Rows.Count == 0)
                            {
                                DalnoLio.ExMessageBox.Show(-4562, "Ký hiệu [" + _currDr["kh_hd"].ToString().Trim() + "] của mẫu [" + _currDr["mau_hd"].ToString().Trim() + "] không có trong danh mục mẫu hóa đơn!", MessageBoxButton.OK, MessageBoxImage.Asterisk); return;
                            }

                        }
                    }
                    // Returns so that the voucher-level DrillDown below does not also run.
                    BrowseHelper.DrillDownCode(e.Source as XamDataGrid, arrValue, _presenter); return;
                }

                BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. e.Handled is never set, so the grid still
                // processes the click normally.
                ErrorLog.CatchMessage(ex);
            }

        }

        /// <summary>
        /// PreviewKeyUp fires before the bubbling KeyUp. Releasing F5, F6, F10, F12 or Ctrl keeps
        /// IsCtrlKey for that KeyUp to read. If Ctrl is released before F5, the Ctrl key-up clears
        /// the flag in KeyUp, and the later F5 release then raises F5.
        /// </summary>
        private void frmBrw_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F5 && e.Key != Key.F6 && e.Key != Key.F10 && e.Key != Key.F12 && e.Key != Key.LeftCtrl && e.Key != Key.RightCtrl)
                IsCtrlKey = false;
        }

        #region SetActiveRecord

        /// <summary>
        /// For callers that reload data: recomputes Edit and Detail enablement, then restores the
        /// active record through BrowseHelper.
        /// </summary>
        public void SetActiveRecord()
        {
            try
            {
                btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
                btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        #endregion

        /// <summary>
        /// Removes the handlers that Loaded attached, including Loaded itself. If the same window
        /// loads again, the setup in frmBrw_Loaded does not rerun.
        /// </summary>
        void frmBrw_Unloaded(object sender, RoutedEventArgs e)
        {
            frmBrw.Loaded -= frmBrw_Loaded;
            frmBrw.PreviewKeyDown -= frmBrw_PreviewKeyDown;
            frmBrw.PreviewKeyUp -= frmBrw_PreviewKeyUp;
            frmBrw.GrdBrowse.MouseDoubleClick -= GrdBrowse_MouseDoubleClick;
            frmBrw.GrdBrowse.PreviewMouseLeftButtonDown -= GrdBrowse_PreviewMouseLeftButtonDown;
            frmBrw.Loaded -= frmBrw_Loaded;
        }

        /// <summary>
        /// Double-click drill-down applies only when DrillDownType is not "1", and only when the
        /// target is a drill-down control.
        /// </summary>
        private void GrdBrowse_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (BrowseHelper.DrillDownType == "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        #region SetRowColorByTag

        /// <summary>
        /// Uses the foreground RGB colour (0,128,64) by default, without bold.
        /// </summary>
        public void SetRowColorByTag(string ColumnTag, string ArrValue)
        {
            SetRowColorByTag(ColumnTag, ArrValue, Color.FromRgb(0, 128, 64));
        }
        public void SetRowColorByTag(string ColumnTag, string ArrValue, Color color)
        {
            SetRowColorByTag(ColumnTag, ArrValue, color, false);
        }
        /// <summary>
        /// Builds a style based on the current cell-area style, or on the theme's default when
        /// there is none. It adds one DataTrigger per ';'-separated value on
        /// Record.DataItem.&lt;ColumnTag&gt;. Example: ColumnTag "t" with "1;3" colours rows whose
        /// t matches "1" or "3".
        /// </summary>
        public void SetRowColorByTag(string ColumnTag, string ArrValue, Color color, bool IsBold)
        {
            defaultDataRecordCellAreaStyle = frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle;
            Style newStyle = new System.Windows.Style(typeof(DataRecordCellArea));
            if (defaultDataRecordCellAreaStyle == null)
                newStyle.BasedOn = DataPresenterResourceSet<Infragistics.Windows.Themes.DataPresenterOffice2k7Blue.Locator>.DataRecordCellArea;
            else
                newStyle.BasedOn = defaultDataRecordCellAreaStyle;

            Binding bindingVcTypeCode = new Binding("Record.DataItem." + ColumnTag);
            bindingVcTypeCode.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            Setter Setter = new Setter(Control.ForegroundProperty, new SolidColorBrush(color));
            Setter SetterBold = new Setter(Control.FontWeightProperty, FontWeights.Bold);
            // The fully transparent border brush applies to every row, whether or not a trigger
            // matches.
            Setter SetterBorder = new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)));
            newStyle.Setters.Add(SetterBorder);

            // An empty ArrValue still yields one trigger, whose value is an empty string.
            string[] ArrVT = ArrValue.Split(';');
            DataTrigger[] dtVcTypeCode = new DataTrigger[ArrVT.Length];
            for (int i = 0; i < ArrVT.Length; i++)
            {
                dtVcTypeCode[i] = new DataTrigger();
                dtVcTypeCode[i].Binding = bindingVcTypeCode;
                dtVcTypeCode[i].Value = (object)ArrVT[i];
                dtVcTypeCode[i].Setters.Add(Setter);
                if (IsBold) dtVcTypeCode[i].Setters.Add(SetterBold);
                newStyle.Triggers.Add(dtVcTypeCode[i]);
            }
            try
            {
                frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle = newStyle;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Uses the background RGB colour (224,242,224) by default.
        /// </summary>
        public void SetRowColorByTag2(string ColumnTag, string ArrValue)
        {
            SetRowColorByTag2(ColumnTag, ArrValue, Color.FromRgb(224, 242, 224));
        }
        /// <summary>
        /// Unlike SetRowColorByTag, this method sets the background and uses one MultiDataTrigger,
        /// so every field/value pair must match. Example: fields "a;b" with values "1;X" colour
        /// only rows where a is 1 and b is X. The loop runs over the values, so ColumnTag needs at
        /// least as many entries.
        /// </summary>
        public void SetRowColorByTag2(string ColumnTag, string ArrValue, Color color)
        {
            defaultDataRecordCellAreaStyle = frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle;
            Style newStyle = new Style(typeof(DataRecordCellArea));
            if (defaultDataRecordCellAreaStyle == null)
                newStyle.BasedOn = DataPresenterResourceSet<Infragistics.Windows.Themes.DataPresenterOffice2k7Blue.Locator>.DataRecordCellArea;
            else
                newStyle.BasedOn = defaultDataRecordCellAreaStyle;

            string[] fields = ColumnTag.Split(';');
            string[] values = ArrValue.Split(';');

            MultiDataTrigger dataTgg = new MultiDataTrigger();
            for (int i = 0; i < values.Length; i++)
            {
                Binding bindingVcTypeCode = new Binding("Record.DataItem." + fields[i]);
                bindingVcTypeCode.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
                Condition condition = new Condition(bindingVcTypeCode, values[i]);
                dataTgg.Conditions.Add(condition);
            }
            Setter Setter = new Setter(Control.BackgroundProperty, new SolidColorBrush(color));

            dataTgg.Setters.Add(Setter);
            newStyle.Triggers.Add(dataTgg);
            try
            {
                frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle = newStyle;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Puts back the style captured by the last colouring call. Before any colouring call, this
        /// field is null, so the style is set to null.
        /// </summary>
        public void RemoveSetRowColor()
        {
            frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle = defaultDataRecordCellAreaStyle;
        }
        #endregion

        /// <summary>
        /// Runs before the grid handles the key. Each Ctrl combination below raises its event and
        /// marks the key handled only when someone subscribed, but it sets IsCtrlKey regardless.
        /// </summary>
        void frmBrw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            KeyDownMe = true;
            // Ctrl+P raises the same F7 event as the F7 key.
            if (e.Key == Key.P && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (F7 != null)
                {
                    var arg = new EventArgs();
                    F7(this, arg);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            // IsCtrlKey is set even when CTRL_F5 has no subscriber. The plain F5 handler is
            // therefore still skipped on this keystroke's key-up.
            if (e.Key == Key.F5 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F5 != null)
                {
                    var arg = new EventArgs();
                    CTRL_F5(this, arg);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            if (e.Key == Key.F6 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F6 != null)
                {
                    var arg = new EventArgs();
                    CTRL_F6(this, arg);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            if (e.Key == Key.F10 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F10 != null)
                {
                    var arg = new EventArgs();
                    CTRL_F10(this, arg);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            if (e.Key == Key.F12 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F12 != null)
                {
                    var arg = new EventArgs();
                    CTRL_F12(this, arg);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            // Without a CTRL_R subscriber the whole method returns. After a refresh, the sort
            // descriptions are cleared, which drops both the view-derived and the user sorts, and
            // the active record is restored. e.Handled is not set.
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs arg = new EventArgs();
                if (CTRL_R == null) return;
                CTRL_R(this, arg);
                if (!VisibleMaNt0)
                {
                    BrowseHelper.UpdateVisibleMaNt0((DataView)frmBrw.GrdBrowse.DataSource);
                }
                DataGrid.FieldLayouts[0].SortedFields.Clear();
                IsCtrlKey = true;
                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);

                //cập nhật report
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke((System.Action)(() =>
                {
                    // Queued at Background priority on the current thread's dispatcher, so it runs
                    // after pending higher-priority work such as layout of the refreshed grid.
                    EvbeVel.Report.Properties.Update();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }

            // The active cell is cleared before CTRL_L is raised, so no cell stays active while
            // the subscriber runs.
            if (e.Key == Key.L && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs arg = new EventArgs();
                if (CTRL_L == null) return;
                DataGrid.ActiveCell = null;
                CTRL_L(this, arg);
            }

            // Ctrl+S and Ctrl+E both call ExportToExcel, and neither marks the key handled.
            if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                ExportToExcel();
            if (e.Key == Key.E && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                ExportToExcel();

            // C is tested with Keyboard.IsKeyDown, not e.Key, so any key pressed while Ctrl, Shift
            // and C are held also copies. Clipboard errors, such as another process holding the
            // clipboard, are swallowed.
            if (Keyboard.IsKeyDown(Key.C) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))))
            {
                try
                {
                    Clipboard.SetText(SysFunc.GenerateStringBrowse(DataGrid, BrowseFields), TextDataFormat.Text);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// BrowseHelper prepares the window first, then the call blocks until the window closes.
        /// </summary>
        public void ShowDialog()
        {
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.ShowDialog();
        }

        /// <summary>
        /// Unlike ShowDialog, this returns as soon as the window is shown.
        /// </summary>
        public void Show()
        {
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.Show();
        }

        /// <summary>
        /// Rebuilds the layout from BrowseFields and ObrowseView.Table, and does nothing while
        /// ObrowseView is null. The old layout is discarded, so its sort descriptions, collapsed
        /// sort fields and summary definitions go with it.
        /// </summary>
        public void InitFormBrowse()
        {
            if (ObrowseView != null)
                InitFormBrowse(ref frmBrw, BrowseFields, ObrowseView.Table);
        }

        /// <summary>
        /// The window's Language follows the current thread culture, so WPF binding formatting of
        /// numbers and dates uses that culture. The KeyUp handler is removed before it is added, so
        /// repeated calls leave a single subscription.
        /// </summary>
        void InitFormBrowse(ref GarriLio.SM.SMFormBrowse.FrmBrowse oForm, string strBrowse, DataTable dt)
        {
            oForm.Language = XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            FieldLayout fLayout = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt);
            oForm.GrdBrowse.FieldLayouts.Clear();
            oForm.GrdBrowse.FieldLayouts.Add(fLayout);

            oForm.KeyUp -= new KeyEventHandler(GrdBrowse_KeyUp);
            oForm.KeyUp += new KeyEventHandler(GrdBrowse_KeyUp);

        }

        /// <summary>
        /// Call this after the data or the F3/F5 subscriptions change, so the sum fields and the
        /// button states are brought up to date.
        /// </summary>
        public void UpdateSumaryFields()
        {
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
        }

        void GrdBrowse_KeyUp(object sender, KeyEventArgs e)
        {
            // Any KeyUp_All subscriber gets the key instead of every key dispatch below. On this
            // path only KeyDownMe is cleared, and IsCtrlKey is left as it was.
            if (KeyUp_All != null)
            {
                KeyUp_All(this, e);
                KeyDownMe = false;
                return;
            }
            // Function keys run only their own subscribers. F5, F6, F10 and F12 are skipped when
            // this keystroke was part of a Ctrl combination, and F3 and F7 also mark the key
            // handled.
            switch (e.Key)
            {
                case Key.Escape:
                    if (Esc != null)
                    {
                        var args = new EventArgs();
                        Esc(this, args);
                    }
                    break;
                case Key.F1:
                    if (F1 != null)
                    {
                        var args = new EventArgs();
                        F1(this, args);
                    }
                    break;
                case Key.F2:
                    if (F2 != null)
                    {
                        var args = new EventArgs();
                        F2(this, args);
                    }
                    break;
                case Key.F3:
                    // Requiring KeyDownMe means F3 fires only if some key went down in this window
                    // since the previous key-up was processed.
                    if (F3 != null && KeyDownMe)
                    {
                        e.Handled = true;
                        var args = new EventArgs();
                        F3(this, args);
                    }
                    break;
                case Key.F4:
                    if (F4 != null)
                    {
                        var args = new EventArgs();
                        F4(this, args);
                    }
                    break;

                case Key.F5:
                    if (F5 != null && !IsCtrlKey)
                    {
                        var args = new EventArgs();
                        F5(this, args);
                    }
                    break;
                case Key.F6:
                    if (F6 != null && !IsCtrlKey)
                    {
                        var args = new EventArgs();
                        F6(this, args);
                    }
                    break;

                case Key.F7:
                    if (F7 != null)
                    {
                        e.Handled = true;
                        var args = new EventArgs();
                        F7(this, args);
                    }
                    break;
                case Key.F8:
                    if (F8 != null)
                    {
                        var args = new EventArgs();
                        F8(this, args);
                    }
                    break;

                case Key.F9:
                    if (F9 != null)
                    {
                        var args = new EventArgs();
                        F9(this, args);
                    }
                    break;
                case Key.F10:
                    if (F10 != null && !IsCtrlKey)
                    {
                        var args = new EventArgs();
                        F10(this, args);
                    }
                    break;

                case Key.F11:
                    if (F11 != null)
                    {
                        var args = new EventArgs();
                        F11(this, args);
                    }
                    break;
                case Key.F12:
                    if (F12 != null && !IsCtrlKey)
                    {
                        var args = new EventArgs();
                        F12(this, args);
                    }
                    break;
            }
            // Both flags are reset after every key-up, including keys with no case, so nothing
            // carries over to the next keystroke.
            IsCtrlKey = false;
            KeyDownMe = false;
        }
        /// <summary>
        /// Tinh tong summary
        /// </summary>
        /// <param name="fieldNames">Mang cac tong gui vao</param>
        /// <param name="stringFormat">Format</param>
        /// <param name="kindSum">Kind sum left, right</param>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {
            // Adds one definition per field name to oBrowse's first layout. They all share the
            // format and the same calculator instance, and calling the method twice adds duplicate
            // summaries.
            for (int i = 0; i < fieldNames.Length; i++)
                frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition()
                {
                    SourceFieldName = fieldNames[i],
                    StringFormat = stringFormat,
                    Calculator = kindSum
                });
        }
        /// <summary>
        /// Tinh tong summary theo bieu thuc filter
        /// </summary>
        /// <param name="fieldNames">Mang cac tong gui vao</param>
        /// <param name="stringFormat">Format</param>
        /// <param name="filter">Bieu thuc filter</param>
        /// <param name="kindSum">Kind sum left, right</param>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            // Values are computed once, here, and stored as fixed text with a
            // ValueSummaryCalculator, so they do not follow later data changes. Nothing is added
            // when there is no data, or when the filter count is neither 1 (shared by all fields)
            // nor equal to the field count.
            if (DataGrid.DataSource != null || ObrowseView != null)
            {
                if (fieldNames.Length == filter.Length || filter.Length == 1)
                {
                    // The grid's DataSource is used when it is a DataView, otherwise ObrowseView.
                    // ToTable copies the view's visible rows, so the view's own RowFilter applies
                    // before each filter below.
                    DataView dv = DataGrid.DataSource as DataView;
                    if (dv == null) dv = ObrowseView;
                    DataTable dt = dv.ToTable();
                    string field = "";
                    for (int i = 0; i < fieldNames.Length; i++)
                    {
                        field = fieldNames[i];
                        string _filter = string.Empty;
                        if (filter.Length == 1) _filter = filter[0]; else _filter = filter[i];
                        string _value = string.Empty;
                        // Maps the calculator's Name to a Compute aggregate. A DBNull result
                        // becomes 0, so no matching rows with format "N0" shows "0". An
                        // unrecognised Name leaves _value empty, and a definition with an empty
                        // format is still added.
                        switch (kindSum.Name)
                        {
                            case "Sum":
                                _value = Convert.ToDouble(dt.Compute("Sum(" + field + ")", _filter) != DBNull.Value ? dt.Compute("Sum(" + field + ")", _filter) : 0).ToString(stringFormat);
                                break;
                            case "Average":
                                _value = Convert.ToDouble(dt.Compute("Avg(" + field + ")", _filter) != DBNull.Value ? dt.Compute("Avg(" + field + ")", _filter) : 0).ToString(stringFormat);
                                break;
                            case "Count":
                                _value = Convert.ToDouble(dt.Compute("Count(" + field + ")", _filter) != DBNull.Value ? dt.Compute("Count(" + field + ")", _filter) : 0).ToString(stringFormat);
                                break;
                            case "Maximum":
                                _value = Convert.ToDouble(dt.Compute("Max(" + field + ")", _filter) != DBNull.Value ? dt.Compute("Max(" + field + ")", _filter) : 0).ToString(stringFormat);
                                break;
                            case "Minimum":
                                _value = Convert.ToDouble(dt.Compute("Min(" + field + ")", _filter) != DBNull.Value ? dt.Compute("Min(" + field + ")", _filter) : 0).ToString(stringFormat);
                                break;
                            default:
                                break;
                        }

                        frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition()
                        {
                            SourceFieldName = field,
                            StringFormat = _value,
                            Calculator = new ValueSummaryCalculator()
                        });

                    }
                }
            }
        }
        /// <summary>
        /// Them gia tri summary
        /// </summary>
        /// <param name="fieldNames">Mang gia tri field</param>
        /// <param name="value">Mang gia tri gui vao</param>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            // Expects one value per field, or one value shared by all. If the field's Tag is
            // non-null and the value parses as a decimal, the Tag is used as a composite format.
            // Example: Tag "{0:N2}" and "1234.5" give "1,234.50" under a culture with '.' decimals
            // and ',' groups. Otherwise the raw value is shown.
            if (fieldNames.Length == value.Length || value.Length == 1)
            {
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string _value = string.Empty;
                    if (value.Length == 1) _value = value[0]; else _value = value[i];
                    string _summary = string.Empty;
                    // Collects the Tag of every field with this name, and only the first one is
                    // used as the format.
                    List<object> field = frmBrw.oBrowse.FieldLayouts[0].Fields.Where(p => p.Name == fieldNames[i]).Select(p => p.Tag).ToList();
                    decimal _valueConvert;
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition()
                    {
                        SourceFieldName = fieldNames[i],
                        StringFormat = field.Count == 0 ? _value : (field[0] == null) ? _value : decimal.TryParse(_value, out _valueConvert) ? string.Format(field[0].ToString(), _valueConvert) : _value,
                        Calculator = new ValueSummaryCalculator()
                    });
                }
            }
        }
    }
}
