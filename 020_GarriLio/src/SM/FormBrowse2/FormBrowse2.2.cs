using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using DalnoLio;
using GarriLio.SM.SMFormBrowse2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace GarriLio.SM.FormBrowse2
{
    public class FormBrowse2
    {
        #region Variables

        #region BrowseButton

        private Button _btnEdit = null;
        private Button btnEdit
        {
            get
            {
                if (this._btnEdit != null) return _btnEdit;
                var button = this.frmBrw.ToolBar.FindName("btnEdit") as Button;
                this._btnEdit = button;
                return _btnEdit;
            }
        }

        private Button _btnDetail = null;
        private Button btnDetail
        {
            get
            {
                if (this._btnDetail != null) return _btnDetail;
                var button = this.frmBrw.ToolBar.FindName("btnDetail") as Button;
                this._btnDetail = button;
                return _btnDetail;
            }
        }

        #endregion

        public delegate void Form_Loaded(object sender, EventArgs e);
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
        public delegate void GridKeyUp_Esc(object sender, EventArgs e);
        public delegate void GridKeyUp_All(object sender, EventArgs e);

        public event EventHandler<RecordActivatedEventArgs> RecordActivated;
        public event Form_Loaded FormBrowse_Loaded;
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
        public event GridKeyUp_CTRL_R CTRL_R;
        public event GridKeyUp_CTRL_R CTRL_L;
        public event GridKeyUp_All KeyUp_All;
        public event EventHandler PrepareExportExcel;
        public delegate void CustomizeExportExcelHandler(object sender, CusExcelEventArgs e);
        public event CustomizeExportExcelHandler CustomizeExportExcel;

        public DataView ObrowseView;
        public DataView ObrowseViewCt;
        public string sRelationKey;
        public FrmBrowse2 frmBrw = new FrmBrowse2();
        public string constCtFilter = "";

        public DataRecord ActiveRecord
        {
            get
            {
                return BrowseHelper.GetActiveRecord(this.frmBrw.GrdBrowse);
            }
        }

        public XamDataGrid DataGrid
        {
            get
            {
                return frmBrw.GrdBrowse;
            }
        }

        public bool VisibleMaNt0 { get; set; }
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

        #endregion

        public FormBrowse2(DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
        {
            VisibleMaNt0 = false;
            this.ObrowseView = dv;
            this.ObrowseViewCt = dvCt;
            // The detail view starts with a filter that matches no row, so the detail grid stays
            // empty until a master record is activated and sets the real filter.
            dvCt.RowFilter = "1=0";
            this.sRelationKey = sFieldKey;
            this.BrowseFields = strBrowse;
            this.BrowseFieldsCt = strBrowseCt;
            this.InitFormBrowse(ref frmBrw, dv, dvCt, strBrowse, strBrowseCt, sFieldKey);
            this.frmBrw.Loaded += new RoutedEventHandler(this.frmBrw_Loaded);

            this.frmBrw.GrdBrowse.RecordActivated += this.GrdBrowse_RecordActivated;
        }

        private void GrdBrowse_RecordActivated(object sender, RecordActivatedEventArgs e)
        {
            try
            {
                // A subscriber to RecordActivated replaces the built-in master–detail filtering
                // entirely; the detail view is then never refiltered here.
                if (RecordActivated != null) { RecordActivated(sender, e); return; }
                if (this.frmBrw.GrdBrowseCt.DataSource == null) return;
                DataView dvCt = this.frmBrw.GrdBrowseCt.DataSource as DataView;
                BasicGridView g = sender as BasicGridView;
                if (g.ActiveRecord == null) return;
                if (g.ActiveRecord.Index < 0) return;
                if (g.ActiveRecord.RecordType != RecordType.DataRecord) return;
                // The filter starts as an always-true term so every key can be appended with " AND
                // " without tracking the first one. With key "a;b" and values x and O'Neil the
                // result is " 1=1  AND a = 'x' AND b = 'O''Neil'".
                string filter = " 1=1 ";
                foreach (var item in this.sRelationKey.Split(';'))
                {
                    if ((g.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem == null) continue;
                    // Every key value is compared as a quoted string, and single quotes are
                    // doubled so a value containing one does not end the literal early.
                    filter += String.Format(" AND {0} = '{1}'", item, ((g.ActiveRecord as DataRecord).DataItem as DataRowView)[item].ToString().Replace("'", "''"));
                }
                
                // constCtFilter is a fixed extra condition that is ANDed onto every detail filter;
                // it must be a valid RowFilter expression on its own.
                if (this.constCtFilter.Length > 0)
                    filter += " and " + this.constCtFilter;

                dvCt.RowFilter = filter;
            }
            catch (Exception ex) { GarviDor.ErrorLog.CatchMessage(ex); }
        }

        private void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            BrowseHelper.LoadedBrowse(frmBrw.oBrowse);
            this.UpdateVisibleMaNt0();

            // Drilldown
            if (BrowseHelper.CanDrillDown(ObrowseView.Table))
                this.F3 += (s, a) =>
                {
                    BrowseHelper.DrillDownVoucher(frmBrw.oBrowse);
                };

            // Button states are computed here before the grids get their data, then again after
            // FormBrowse_Loaded, because that handler may subscribe F3 or F5 late.
            btnEdit.IsEnabled = this.F3 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

            btnDetail.IsEnabled = this.F5 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

            // Toolbar buttons are disabled only when no handler is attached at load time; handlers
            // added later do not re-enable them.
            if (this.F7 == null) (frmBrw.ToolBar.FindName("btnPrint") as Button).IsEnabled = false;
            if (this.F11 == null) (frmBrw.ToolBar.FindName("btnOption") as Button).IsEnabled = false;
            if (this.CTRL_R == null) (frmBrw.ToolBar.FindName("btnRefresh") as Button).IsEnabled = false;
            if (this.CTRL_L == null) (frmBrw.ToolBar.FindName("btnFilter") as Button).IsEnabled = false;

            this.frmBrw.GrdBrowse.DataSource = ObrowseView;
            this.frmBrw.GrdBrowseCt.DataSource = ObrowseViewCt;

            // Set Maximized
            this.frmBrw.WindowState = System.Windows.WindowState.Maximized;

            // Activating the first record is deferred to background priority so the grid has
            // finished generating records from the newly set data source.
            if (this.frmBrw.GrdBrowse.Records.Count > 0) Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(this.SetActiveRecord));
            else this.frmBrw.GrdBrowse.Focus();

            this.frmBrw.PreviewKeyDown += new KeyEventHandler(frmBrw_PreviewKeyDown);
            this.frmBrw.GrdBrowse.MouseDoubleClick += this.GrdBrowse_MouseDoubleClick;
            this.frmBrw.oBrowseCt.MouseDoubleClick += this.GrdBrowse_MouseDoubleClick;

            this.frmBrw.GrdBrowse.PreviewMouseLeftButtonDown += this.GrdBrowse_PreviewMouseLeftButtonDown;
            this.frmBrw.oBrowseCt.PreviewMouseLeftButtonDown += this.GrdBrowse_PreviewMouseLeftButtonDown;

            this.frmBrw.UpdateLayout();

            if (FormBrowse_Loaded != null)
            {
                var arg = new RoutedEventArgs();
                this.FormBrowse_Loaded(sender, arg);
            }

            // Recomputed after FormBrowse_Loaded because handlers attached there would otherwise
            // leave Edit and Detail disabled.
            btnEdit.IsEnabled = this.F3 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

            btnDetail.IsEnabled = this.F5 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

            this.DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinBand;
            // If any master field shows its fixing button, fields may be fixed on either side;
            // otherwise fixing is limited to the left. FieldLayouts[0] must exist, which
            // InitFormBrowse ensures.
            if (this.DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                this.DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.FixedAlways;
            else this.DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.FixedToLeft;

            this.frmBrw.GrdBrowseCt.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinBand;
            if (this.frmBrw.GrdBrowseCt.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                this.frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = AllowFieldFixing.FixedAlways;
            else this.frmBrw.GrdBrowseCt.FieldSettings.AllowFixing = AllowFieldFixing.FixedToLeft;

            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowseCt, BrowseFieldsCt);
            frmBrw.ChangeLanguage();
        }

        private void GrdBrowse_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double click is left to GrdBrowse_MouseDoubleClick, so single-click drill-down
                // fires only once per click sequence.
                if (e.ClickCount > 1) return;
                // DrillDownType "1" means drill-down on single click; any other value means double
                // click, which is why the two mouse handlers test it oppositely.
                if (GarriLio.BrowseHelper.DrillDownType != "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                GarriLio.BrowseHelper.DrillDown(sender as BasicGridView);
            }
            catch (Exception ex) { GarviDor.ErrorLog.CatchMessage(ex); }
        }

        /// <summary>
        /// Call after changing BrowseFields or BrowseFieldsCt so the summary rows match the new
        /// field lists.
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
                if (GarriLio.BrowseHelper.DrillDownType == "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                GarriLio.BrowseHelper.DrillDown(sender as BasicGridView);
            }
            catch (Exception ex) { GarviDor.ErrorLog.CatchMessage(ex); }
        }

        public void SetActiveRecord()
        {
            try
            {
                btnEdit.IsEnabled = this.F3 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

                btnDetail.IsEnabled = this.F5 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

                GarriLio.BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
            }
            catch (Exception ex) { GarviDor.ErrorLog.CatchMessage(ex); }
        }

        /// <summary>
        /// Edit and Detail availability always follows the master grid's record count, even when
        /// focus moves to the detail grid.
        /// </summary>
        public void SetActiveRecordCt()
        {
            try
            {
                btnEdit.IsEnabled = this.F3 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

                btnDetail.IsEnabled = this.F5 != null && this.frmBrw.GrdBrowse.Records.Count > 0;

                GarriLio.BrowseHelper.SetActiveRecord(frmBrw.GrdBrowseCt);
            }
            catch (Exception ex) { GarviDor.ErrorLog.CatchMessage(ex); }
        }

        private void frmBrw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+P runs the F7 handler and marks the key handled only when one exists, so
            // otherwise the key passes on to the focused control.
            if (e.Key == Key.P && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (this.F7 != null)
                {
                    var arg = new EventArgs();
                    this.F7(this, arg);
                    e.Handled = true;
                }
            }

            if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                ExportToExcel();
            }

            //CTRL + Tab chuyển đổi giữa master và detail
            if (e.Key == Key.Tab && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                bool masterFocus = Infragistics.Windows.Helpers.FocusWithinManager.CheckFocusWithinHelper(this.frmBrw.GrdBrowse);
                if (masterFocus)
                {
                    if (this.frmBrw.GrdBrowseCt.Records.Count > 0) Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(this.SetActiveRecordCt));
                }
                else
                {
                    if (this.frmBrw.GrdBrowse.Records.Count > 0) Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(this.SetActiveRecord));
                }
            }

            //Refresh
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                var arg = new EventArgs();
                // Returning here skips all later shortcut checks in this handler for this key
                // press.
                if (this.CTRL_R == null) return;
                this.CTRL_R(this, arg);
                // After a refresh the grid may hold new records, so reactivating the first record
                // is deferred until the grid has rebuilt them.
                if (this.frmBrw.GrdBrowse.Records.Count > 0) Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(this.SetActiveRecord));
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    EvbeVel.Report.Properties.Update();
                }), DispatcherPriority.Background);
            }
            //Filter List
            if (e.Key == Key.L && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                var arg = new EventArgs();
                if (this.CTRL_L == null) return;
                // The active cell is cleared before filtering so no cell stays in edit mode while
                // the filter handler changes the view.
                this.DataGrid.ActiveCell = null;
                this.CTRL_L(this, arg);
            }

            //Excel
            if (e.Key == Key.E && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) ExportToExcel();

            //Copy
            //Sao chép nhiều dòng 
            if (Keyboard.IsKeyDown(Key.C)
                    && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    && (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)))
            {
                try
                {
                    if (this.frmBrw.GrdBrowse.IsKeyboardFocusWithin)
                        Clipboard.SetText(
                        SysFunc.GenerateStringBrowse(this.frmBrw.GrdBrowse, this.BrowseFields),
                            TextDataFormat.Text);

                    if (this.frmBrw.GrdBrowseCt.IsKeyboardFocusWithin)
                        Clipboard.SetText(
                        SysFunc.GenerateStringBrowse(this.frmBrw.GrdBrowseCt, this.BrowseFieldsCt),
                            TextDataFormat.Text);
                }
                catch (Exception) { }
            }
        }

        public void ShowDialog()
        {
            BrowseHelper.ShowBrowse(this.frmBrw);
            this.frmBrw.ShowDialog();
        }

        public void Show()
        {
            BrowseHelper.ShowBrowse(this.frmBrw);
            this.frmBrw.Show();
        }

        #region Functions

        private void InitFormBrowse(ref FrmBrowse2 oForm, DataView dt, DataView dtCt, string strBrowse, string strBrowseCt, string sFieldsKey)
        {
            // The window language follows the current thread culture so number and date formats in
            // the grids match it.
            oForm.Language = XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            var layout = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt.Table);
            oForm.GrdBrowse.FieldLayouts.Add(layout);
            var layoutCt = SysFunc.CreateFieldLayout(oForm.GrdBrowseCt, strBrowseCt, dtCt.Table);
            oForm.GrdBrowseCt.FieldLayouts.Add(layoutCt);
            oForm.Left = 0;
            oForm.Top = 0;
            // Both grids share one key handler, so F1 to F12 raise the same events whether the
            // master or the detail grid has focus.
            this.frmBrw.GrdBrowse.KeyUp += this.GrdBrowse_KeyUp;
            this.frmBrw.GrdBrowseCt.KeyUp += this.GrdBrowse_KeyUp;
        }

        private void UpdateVisibleMaNt0()
        {
            //Nếu đã hiển thị các cột là màn tham số thì Không update lại nữa.
            if (this.VisibleMaNt0) return;
            BrowseHelper.UpdateVisibleMaNt0(ObrowseView);
            BrowseHelper.UpdateVisibleMaNt0(ObrowseViewCt);
        }

        private void GrdBrowse_KeyUp(object sender, KeyEventArgs e)
        {
            // Any KeyUp_All subscriber suppresses all function-key events from the grids.
            if (this.KeyUp_All != null) return;

            switch (e.Key)
            {
                case Key.F1:
                    if (this.F1 != null)
                    {
                        var arg = new EventArgs();
                        this.F1(this, arg);
                    }
                    break;
                case Key.F2:
                    if (this.F2 != null)
                    {
                        var arg = new EventArgs();
                        this.F2(this, arg);
                    }
                    break;
                case Key.F3:
                    if (this.F3 != null)
                    {
                        var arg = new EventArgs();
                        this.F3(this, arg);
                    }
                    break;
                case Key.F4:
                    if (this.F4 != null)
                    {
                        var arg = new EventArgs();
                        this.F4(this, arg);
                    }
                    break;
                case Key.F5:
                    if (this.F5 != null)
                    {
                        var arg = new EventArgs();
                        this.F5(this, arg);
                    }
                    break;
                case Key.F6:
                    if (this.F6 != null)
                    {
                        var arg = new EventArgs();
                        this.F6(this, arg);
                    }
                    break;
                case Key.F7:
                    if (this.F7 != null)
                    {
                        var arg = new EventArgs();
                        this.F7(this, arg);
                    }
                    break;
                case Key.F8:
                    if (this.F8 != null)
                    {
                        var arg = new EventArgs();
                        this.F8(this, arg);
                    }
                    break;
                case Key.F9:
                    if (this.F9 != null)
                    {
                        var arg = new EventArgs();
                        this.F9(this, arg);
                    }
                    break;
                case Key.F10:
                    if (this.F10 != null)
                    {
                        var arg = new EventArgs();
                        this.F10(this, arg);
                    }
                    break;
                case Key.F11:
                    if (this.F11 != null)
                    {
                        var arg = new EventArgs();
                        this.F11(this, arg);
                    }
                    break;
                case Key.F12:
                    if (this.F12 != null)
                    {
                        var arg = new EventArgs();
                        this.F12(this, arg);
                    }
                    break;
            }
        }

        private void ExportToExcel()
        {
            if (this.PrepareExportExcel != null) this.PrepareExportExcel(this, new EventArgs());

            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            // Characters that cannot appear in a file name, plus dots, are replaced with
            // underscores, and the date suffix has slashes turned into dashes for the same reason.
            string FileName = SysFunc.Cat_Dau(this.frmBrw.Title.Trim()).Replace(':', '_').Replace('/', '_');
            FileName = FileName.Replace('"', '_').Replace(".", "_");

            FileName = FileName + " (" + DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";

            dialog.FileName = FileName;

            // The older .xls format holds at most 65536 rows and 256 columns, so larger data
            // offers only .xlsx.
            if ((this.frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (this.frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256) dialog.Filter = "Excel 2007|*.xlsx";
            else dialog.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            dialog.Title = "Save a file";
            if (!dialog.ValidateNames) dialog.FileName = "";
            if (dialog.ShowDialog() != true) return;
            if (string.IsNullOrEmpty(dialog.FileName))
            {
                return;
            }

            // A CustomizeExportExcel subscriber takes over the whole export and receives the
            // chosen dialog; the default exporter is then not used.
            if (this.CustomizeExportExcel != null)
            {
                this.CustomizeExportExcel(this, new CusExcelEventArgs(this.frmBrw.oBrowse, this.frmBrw.oBrowseCt, sRelationKey, dialog));
            }
            else
            {
                var exView = new GridViewExporter2();
                exView.Export(this.frmBrw.oBrowse, this.frmBrw.oBrowseCt, sRelationKey, dialog.FileName, false);
            }
        }

        /// <summary>
        /// One summary definition is added per field, all sharing the same format and calculator.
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

        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            // filter holds either one expression applied to every field or one per field; any
            // other length adds nothing. No summaries are added while the grid has no data source.
            if (this.DataGrid.DataSource != null &&
                (fieldNames.Length == filter.Length || filter.Length == 1))
            {
                DataView dv = this.DataGrid.DataSource as DataView;
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string tempFilter = string.Empty;
                    if (filter.Length == 1) tempFilter = filter[0];
                    else tempFilter = filter[i];

                    string temSum = string.Empty;
                    // The total is computed once now over the current view's rows matching the
                    // filter and stored as fixed text; it does not update when the data changes. A
                    // kindSum name outside these five leaves the text empty.
                    switch (kindSum.Name)
                    {
                        case "Sum":
                            temSum =
                                Convert.ToDouble(dv.ToTable().Compute("Sum(" + fieldNames[i] + ")", tempFilter)).
                                    ToString(stringFormat);
                            break;

                        case "Average":
                            temSum =
                                Convert.ToDouble(dv.ToTable().Compute("Avg(" + fieldNames[i] + ")", tempFilter)).
                                    ToString(stringFormat);
                            break;

                        case "Count":
                            temSum =
                                Convert.ToDouble(dv.ToTable().Compute("Count(" + fieldNames[i] + ")", tempFilter)).
                                    ToString(stringFormat);
                            break;

                        case "Maximum":
                            temSum =
                                Convert.ToDouble(dv.ToTable().Compute("Max(" + fieldNames[i] + ")", tempFilter)).
                                    ToString(stringFormat);
                            break;

                        case "Minimum":
                            temSum =
                                Convert.ToDouble(dv.ToTable().Compute("Min(" + fieldNames[i] + ")", tempFilter)).
                                    ToString(stringFormat);
                            break;
                    }

                    this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                    {
                        SourceFieldName = fieldNames[i],
                        StringFormat = temSum,
                        Calculator = new DalnoLio.ValueSummaryCalculator()
                    });
                }
            }
        }

        /// <summary>
        /// value holds either one text for every field or one per field; any other length adds
        /// nothing. The texts are shown as they are, without calculation.
        /// </summary>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            if (fieldNames.Length == value.Length || value.Length == 1)
            {
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string temSum = string.Empty;
                    if (value.Length == 1) temSum = value[0];
                    else temSum = value[i];

                    this.frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition()
                    {
                        SourceFieldName = fieldNames[i],
                        StringFormat = temSum,
                        Calculator = new DalnoLio.ValueSummaryCalculator()
                    });
                }
            }
        }
        #endregion
    }
}
