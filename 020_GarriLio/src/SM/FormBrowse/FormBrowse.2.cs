using System;
using System.Data;
using System.Windows;
using DalnoLio;
using System.Windows.Media;
using System.Linq;
using GarviDor;
using System.Windows.Input;
using GarriLio.SM.SMFormBrowse;
using Infragistics.Windows.DataPresenter;
using DalnoLio.Sys;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Markup;
using GarriLio.PublicFunc;
using Microsoft.Win32;
using System.IO;
using System.Collections.Generic;
using Infragistics.Windows.DataPresenter.Events;
using System.Windows.Threading;
using Infragistics.Windows.Editors;
using System.Windows.Data;
using System.Data.SqlClient;

namespace GarriLio.SM.FormBrowse
{
    public class FormBrowse
    {
        protected string _fields { get; set; }

        public string BrowseFields
        {
            set { _fields = value;}
            get { return _fields; }
        }

        public  DataRecord ActiveRecord
        {
            get
            {
                return BrowseHelper.GetActiveRecord(frmBrw.GrdBrowse);
            }
        }

        public XamDataGrid DataGrid
        {
            get { return frmBrw.GrdBrowse; }
        }

        public GarriLio.SM.SMFormBrowse.FrmBrowse frmBrw = new GarriLio.SM.SMFormBrowse.FrmBrowse();
        

        public delegate void Form_Loaded(object sender, EventArgs e);
        public event Form_Loaded FormBrowse_Loaded;

        public delegate void GridKeyUp_Esc(object sender, EventArgs e);
        public event GridKeyUp_Esc Esc;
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
        public event GridKeyUp_CTRL_R CTRL_F5;
        public event GridKeyUp_CTRL_R CTRL_F6;
        public event GridKeyUp_CTRL_R CTRL_F10;
        public event GridKeyUp_CTRL_R CTRL_F12;
        public event GridKeyUp_CTRL_R CTRL_L;
        public delegate void GridKeyUp_All(object sender, EventArgs e);
        public event GridKeyUp_All KeyUp_All;


        public DataView ObrowseView;
        public bool AllowModifyVoucher = true;
        public bool KeyDownMe = false;
        private bool IsCtrlKey;
        public bool VisibleMaNt0
        {
            set;
            get;
        }

        public Style defaultDataRecordCellAreaStyle;
        private Button _btnEdit = null;
        private Button btnEdit
        {
            get
            {
                if (_btnEdit != null) return _btnEdit;
                _btnEdit = frmBrw.ToolBar.FindName("btnEdit") as Button;
                return _btnEdit;
            }
        }

        private Button _btnDetail = null;
        private Button btnDetail
        {
            get
            {
                if (_btnDetail != null) return _btnDetail;
                _btnDetail = frmBrw.ToolBar.FindName("btnDetail") as Button;
                return _btnDetail;
            }
        }

        public FormBrowse()
        {
            VisibleMaNt0 = false;
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.GrdBrowse.DataSourceChanged += GrdBrowse_DataSourceChanged;
        }
        void GrdBrowse_DataSourceChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Edit and Detail must be re-evaluated on every rebind, because the record count may
            // have changed.
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
            if(!VisibleMaNt0)
                BrowseHelper.UpdateVisibleMaNt0(frmBrw.GrdBrowse.DataSource as DataView);
        }
        public FormBrowse(DataView dv, string strBrowse)
            : this(dv, strBrowse, null)
        {
        }
        /// <summary>
        /// A null AddParams means ExportToExcel does no title substitution.
        /// </summary>
        public FormBrowse(DataView dv, string strBrowse, params string[] AddParams)
        {
            VisibleMaNt0 = false;
            ObrowseView = dv;
            BrowseFields = strBrowse;
            frmBrw.AddParams = AddParams;
            InitFormBrowse(ref frmBrw, strBrowse, dv.Table);
            // The layout added by InitFormBrowse is expected at index 0. Other members read
            // FieldLayouts[0] as well.
            FieldLayout fl = DataGrid.FieldLayouts[0];
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.GrdBrowse.DataSourceChanged += GrdBrowse_DataSourceChanged;
         }

        public FormBrowse(string strBrowse)
        {
            VisibleMaNt0 = false;
            BrowseFields = strBrowse;
            InitFormBrowse(ref frmBrw, strBrowse, null);
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.GrdBrowse.DataSourceChanged += GrdBrowse_DataSourceChanged;
        }

        private void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            BrowseHelper.LoadedBrowse(frmBrw.oBrowse);

            frmBrw.GrdBrowse.DataSource = ObrowseView;
            frmBrw.Unloaded += new RoutedEventHandler(frmBrw_Unloaded);
            if (!VisibleMaNt0)
                BrowseHelper.UpdateVisibleMaNt0(frmBrw.GrdBrowse.DataSource as DataView);
            // The drill-down F3 handler is attached on every Loaded event. If the window loads
            // more than once, it is added again each time.
            if (BrowseHelper.CanDrillDown((frmBrw.GrdBrowse.DataSource as DataView).Table))
            {
                if (AllowModifyVoucher)
                    F3 += new GridKeyUp_F3(delegate(object s, EventArgs a)
                    {
                        BrowseHelper.DrillDownVoucher(frmBrw.oBrowse);
                    });
            }

            // Edit and Detail are enabled only when handlers exist and there are rows. This is
            // repeated after FormBrowse_Loaded because subscribers may attach F3 or F5 there.
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
            if (F7 == null)
                (frmBrw.ToolBar.FindName("btnPrint") as Button).IsEnabled = false;
            if (F9 == null)
                (frmBrw.ToolBar.FindName("btnOption") as Button).IsEnabled = false;
            if (CTRL_R == null)
                (frmBrw.ToolBar.FindName("btnRefresh") as Button).IsEnabled = false;
            if (CTRL_L == null)
                (frmBrw.ToolBar.FindName("btnFilter") as Button).IsEnabled = false;
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
            frmBrw.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(frmBrw_PreviewKeyDown);
            frmBrw.PreviewKeyUp += new System.Windows.Input.KeyEventHandler(frmBrw_PreviewKeyUp);
            this.frmBrw.GrdBrowse.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            this.frmBrw.GrdBrowse.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(GrdBrowse_PreviewMouseLeftButtonDown);
            frmBrw.UpdateLayout();
            if (FormBrowse_Loaded != null)
            {
                RoutedEventArgs r = new RoutedEventArgs();
                FormBrowse_Loaded(sender, r);
            }
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;


            DataGrid.FieldLayoutSettings.AllowFieldMoving = Infragistics.Windows.DataPresenter.AllowFieldMoving.WithinLogicalRow;
            // Columns can only be pinned to the near side, and only when at least one field shows
            // a fixed button.
            if (DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                DataGrid.FieldSettings.AllowFixing = Infragistics.Windows.DataPresenter.AllowFieldFixing.Near;
            else
                DataGrid.FieldSettings.AllowFixing = Infragistics.Windows.DataPresenter.AllowFieldFixing.No;
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);

            frmBrw.ChangeLanguage();
        }

        void GrdBrowse_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Single-click drill-down only runs when DrillDownType is "1". Double-click
                // handling covers every other type, so exactly one path is active at a time.
                // Returning on ClickCount > 1 keeps the second click of a double-click from
                // drilling again.
                if (e.ClickCount > 1) return;
                if (BrowseHelper.DrillDownType != "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                CellValuePresenter cp = BrowseHelper.FindAncestor(e.OriginalSource as DependencyObject) as CellValuePresenter;
                if (cp == null) return;
                if (cp.Record is FilterRecord) return; //skips events caused within the filter row.
                DataRowView dr = cp.Record.DataItem as DataRowView;
                string cellKey = cp.Field.Name;
                if (dr != null)
                {
                    if (dr.DataView.Table.Columns.Contains("candrilldown"))
                    {
                        if (!string.IsNullOrEmpty(dr["candrilldown"].ToString().Trim()))
                        {
                            string[] arrFld = dr["candrilldown"].ToString().Trim().Split(';');
                            // Each entry in "candrilldown" has the form "target:shownField",
                            // separated by ';'. When the clicked field matches the part after the
                            // colon, the drill-down is keyed on the part before it. An entry with
                            // no colon makes Split(':')[1] throw, and the catch below only logs
                            // that error.
                            string ss = arrFld.Where(x => x.Split(':')[1].Trim().Equals(cellKey)).FirstOrDefault();
                            if (!string.IsNullOrEmpty(ss))
                                cellKey = ss.Split(':')[0].Trim();
                        }
                    }
                }
                string StrSourceClick = e.OriginalSource.GetType().ToString();
                // Cells that are not voucher-number fields drill into the code they hold.
                // Voucher-number fields fall through and open the voucher, but only when
                // AllowModifyVoucher is true.
                if (!BrowseHelper.IsVcNo(cellKey) &&
                    !(BrowseHelper.FieldVcnoEx.Any(x => x == cellKey)))
                {
                    string strDrillDownValue = cp.Value.ToString().Trim().Trim(',');
                    // The text of the TextBlock that was clicked takes priority over the cell
                    // value, because the displayed text can differ from the underlying value.
                    if (StrSourceClick == "System.Windows.Controls.TextBlock")
                    {
                        TextBlock tb = e.OriginalSource as TextBlock;
                        strDrillDownValue = tb.Text.Trim().Trim(',');
                    }
                    // For the "mau_hd" column the drill value becomes "template;series": "so_seri"
                    // is used when the table has it, otherwise "kh_hd". For example, template
                    // "01GTKT" with kh_hd "AA/20E" gives "01GTKT;AA/20E".
                    if (cellKey == "mau_hd")
                    {
                        strDrillDownValue += ";";
                        if (dr != null)
                        {
                            if (dr.DataView.Table.Columns.Contains("so_seri"))
                                strDrillDownValue += dr["so_seri"].ToString().Trim();
                            else if (dr.DataView.Table.Columns.Contains("kh_hd"))
                                strDrillDownValue += dr["kh_hd"].ToString().Trim();
                        }
                        // This check reads dr without the null test used just above, so it assumes
                        // the row is always a DataRowView. When the template and symbol pair is
                        // not in dmmauhd, a message is shown and the drill-down is cancelled.
                        if (dr.DataView.Table.Columns.Contains("kh_hd"))
                        {
                            SqlCommand cmdMau = new SqlCommand("SELECT 1 FROM dmmauhd WHERE mau_hd = @mau_hd AND ky_hieu_mau_hd = @kh_hd");
                            cmdMau.Parameters.AddWithValue("@mau_hd", dr["mau_hd"].ToString().Trim());
                            cmdMau.Parameters.AddWithValue("@kh_hd", dr["kh_hd"].ToString().Trim());
                            DataSet dsMau = DalnoLio.Sql.ExcuteReader(cmdMau);
                            if (dsMau.Tables[0].Rows.Count == 0)
                            {
                                ExMessageBox.Show(-4562, "Ký hiệu [" + dr["kh_hd"].ToString().Trim() + "] của mẫu [" + dr["mau_hd"].ToString().Trim() + "] không có trong danh mục mẫu hóa đơn!", MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                        }
                    }
                    BrowseHelper.DrillDownCode(e.Source as XamDataGrid, strDrillDownValue, cp);
                    return;
                }
                if (!AllowModifyVoucher) return;
                BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception f)
            {
                ErrorLog.CatchMessage(f);
            }
        }

        void frmBrw_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            IsCtrlKey = false;
        }

        public void SetActiveRecord()
        {
            try
            {
                btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
                btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);  
            }
            catch (Exception fe)
            {
                GarviDor.ErrorLog.CatchMessage(fe);
            }
        }

        void frmBrw_Unloaded(object sender, RoutedEventArgs e)
        {
            // The Loaded handler is removed, so a window that is reopened will not rebind its
            // grid.
            frmBrw.Loaded -= new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.PreviewKeyDown -= new System.Windows.Input.KeyEventHandler(frmBrw_PreviewKeyDown);
            frmBrw.PreviewKeyUp -= new System.Windows.Input.KeyEventHandler(frmBrw_PreviewKeyUp);
            this.frmBrw.GrdBrowse.MouseDoubleClick -= new System.Windows.Input.MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            this.frmBrw.GrdBrowse.PreviewMouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(GrdBrowse_PreviewMouseLeftButtonDown);
            frmBrw.Loaded -= new RoutedEventHandler(frmBrw_Loaded);
        }

        void GrdBrowse_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (BrowseHelper.DrillDownType == "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                BrowseHelper.DrillDown(frmBrw.oBrowse); 
            }
            catch (Exception f)
            {
                ErrorLog.CatchMessage(f);
            }
        }
        public void SetRowColorByTag(string ColumnTag, string ArrValue)
        {
            SetRowColorByTag(ColumnTag, ArrValue, Color.FromRgb((byte)0, (byte)128, (byte)64));
        }
        public void SetRowColorByTag(string ColumnTag, string ArrValue, Color color)
        {
            SetRowColorByTag(ColumnTag, ArrValue, color, false);
        }
        public void SetRowColorByTag(string ColumnTag, string ArrValue, Color color, bool IsBold)
        {
            BrowseHelper.SetRowColorByTag(frmBrw.oBrowse, ColumnTag, ArrValue, color, IsBold);
        }

        public void SetRowColorByTag2(string ColumnTag, string ArrValue)
        {
            SetRowColorByTag2(ColumnTag, ArrValue, Color.FromRgb(224, 242, 224));
        }
        public void SetRowColorByTag2(string ColumnTag, string ArrValue, Color color)
        {
            // The current style is saved so that RemoveSetRowColor can restore it. Calling this
            // method again overwrites the saved style with the previous highlight style.
            defaultDataRecordCellAreaStyle = frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle;
            Style backgroundHighlightStyle = new Style(typeof(DataRecordCellArea));
            if (defaultDataRecordCellAreaStyle == null)
                backgroundHighlightStyle.BasedOn = Infragistics.Windows.Themes.DataPresenterResourceSet<Infragistics.Windows.Themes.DataPresenterOffice2k7Blue.Locator>.DataRecordCellArea;
            else
                backgroundHighlightStyle.BasedOn = defaultDataRecordCellAreaStyle;
            string[] columnTags = ColumnTag.Split(';');
            string[] values = ArrValue.Split(';');
            MultiDataTrigger dataTrigger = new MultiDataTrigger();
            // columnTags must have at least as many entries as values, or indexing throws. All
            // conditions must match together for a row to be highlighted.
            for (int i = 0; i < values.Length; i++)
            {
                Binding b = new Binding("Record.DataItem." + columnTags[i]);
                b.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
                Condition conditionvar = new Condition(b, values[i]);
                dataTrigger.Conditions.Add(conditionvar);
            }
            Setter valueSetter = new Setter(Control.BackgroundProperty, new SolidColorBrush(color));
            dataTrigger.Setters.Add(valueSetter);
            backgroundHighlightStyle.Triggers.Add(dataTrigger);
            try
            {
                frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle = backgroundHighlightStyle;
            }
            catch(Exception e)
            {
                ErrorLog.CatchMessage(e);
            }
        }

        public void RemoveSetRowColor()
        {
            frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle = defaultDataRecordCellAreaStyle;
        }

        void frmBrw_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            KeyDownMe = true;
            if (e.Key == System.Windows.Input.Key.P && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (F7 != null)
                {
                    EventArgs a = new EventArgs();
                    F7(this, a);
                    e.Handled = true;
                }
                // IsCtrlKey tells the KeyUp handler to skip the plain F5, F6, F10 and F12 handlers
                // when the key was part of a Ctrl shortcut.
                IsCtrlKey = true;
            }
            if (e.Key == System.Windows.Input.Key.F5 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F5 != null)
                {
                    EventArgs a = new EventArgs();
                    CTRL_F5(this, a);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }
            if (e.Key == System.Windows.Input.Key.F6 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F6 != null)
                {
                    EventArgs a = new EventArgs();
                    CTRL_F6(this, a);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }
            if (e.Key == System.Windows.Input.Key.F10 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F10 != null)
                {
                    EventArgs a = new EventArgs();
                    CTRL_F10(this, a);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }
            if (e.Key == System.Windows.Input.Key.F12 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F12 != null)
                {
                    EventArgs a = new EventArgs();
                    CTRL_F12(this, a);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }
            if (e.Key == System.Windows.Input.Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs a = new EventArgs();
                // Ctrl+R returns before setting IsCtrlKey when no handler is attached. After a
                // refresh, MaNt0 visibility and the active record are reapplied, and the report
                // update is queued at background priority so it runs after the grid has rebound.
                if (CTRL_R == null) return;
                CTRL_R(this, a);
                if (!VisibleMaNt0)
                    BrowseHelper.UpdateVisibleMaNt0(frmBrw.GrdBrowse.DataSource as DataView);
                IsCtrlKey = true;
                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    EvbeVel.Report.Properties.Update();
                }));
            }
            if (e.Key == System.Windows.Input.Key.L && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs a = new EventArgs();
                if (CTRL_L == null)return;
                // Clearing the active cell keeps any pending cell edit from interfering with the
                // filter.
                DataGrid.ActiveCell = null;
                CTRL_L(this, a); 
            }
            if (e.Key == System.Windows.Input.Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                ExportToExcel();
            if (e.Key == System.Windows.Input.Key.E && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                ExportToExcel();
            // This checks key state rather than e.Key, so Ctrl+Shift+C fires whichever key raised
            // the event. Clipboard failures are ignored.
            if (Keyboard.IsKeyDown(Key.C) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)))
            {
                try
                {
                    Clipboard.SetText(SysFunc.GenerateStringBrowse(DataGrid, BrowseFields), TextDataFormat.Text); 
                }
                catch (Exception) { }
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

        public void InitFormBrowse()
        {
            if (ObrowseView != null)
                InitFormBrowse(ref frmBrw, BrowseFields, ObrowseView.Table);
        }

        private void InitFormBrowse(ref FrmBrowse oForm, string strBrowse, DataTable dt)
        {
            oForm.Language = XmlLanguage.GetLanguage(Thread.CurrentThread.CurrentCulture.Name);
            FieldLayout fl = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt);
            oForm.GrdBrowse.FieldLayouts.Add(fl);
            oForm.KeyUp += new System.Windows.Input.KeyEventHandler(GrdBrowse_KeyUp);
        }

        public void UpdateSumaryFields()
        {
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            btnEdit.IsEnabled = F3 != null && frmBrw.GrdBrowse.Records.Count > 0;
            btnDetail.IsEnabled = F5 != null && frmBrw.GrdBrowse.Records.Count > 0;
        }
        private void GrdBrowse_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // When a KeyUp_All handler exists, every individual key event is suppressed, although
            // KeyUp_All itself is never raised here.
            if(KeyUp_All!=null)
            {}
            else
            {
            switch (e.Key)
            {
                case Key.Escape:
                    if (Esc != null)
                    {
                        EventArgs a = new EventArgs();
                        Esc(this, a);
                    } break;
                case Key.F1:
                    if (F1 != null)
                    {
                        EventArgs a = new EventArgs();
                        F1(this, a);
                    } break;
                case Key.F2:
                    if (F2 != null)
                    {
                        EventArgs a = new EventArgs();
                        F2(this, a);
                    } break;
                case Key.F3:
                    // F3 fires only if the key went down while this window had focus. This stops a
                    // keystroke begun in another window from opening an edit here.
                    if (F3 != null&&KeyDownMe)
                    {
                        e.Handled = true;
                        EventArgs a = new EventArgs();
                        F3(this, a);
                    } break;
                case Key.F4:
                    if (F4 != null)
                    {
                        EventArgs a = new EventArgs();
                        F4(this, a);
                    } break;
                case Key.F5:
                    if (F5 != null&&!IsCtrlKey)
                    {
                        EventArgs a = new EventArgs();
                        F5(this, a);
                    } break;
                case Key.F6:
                    if (F6 != null && !IsCtrlKey)
                    {
                        EventArgs a = new EventArgs();
                        F6(this, a);
                    } break;
                case Key.F7:
                    if (F7 != null)
                    {
                        e.Handled = true;
                        EventArgs a = new EventArgs();
                        F7(this, a);
                    } break;
                case Key.F8:
                    if (F8 != null)
                    {
                        EventArgs a = new EventArgs();
                        F8(this, a);
                    } break;
                case Key.F9:
                    if (F9 != null)
                    {
                        EventArgs a = new EventArgs();
                        F9(this, a);
                    } break;
                case Key.F10:
                    if (F10 != null && !IsCtrlKey)
                    {
                        EventArgs a = new EventArgs();
                        F10(this, a);
                    } break;
                case Key.F11:
                    if (F11 != null)
                    {
                        EventArgs a = new EventArgs();
                        F11(this, a);
                    } break;
                case Key.F12:
                    if (F12 != null && !IsCtrlKey)
                    {
                        EventArgs a = new EventArgs();
                        F12(this, a);
                    } break;
            }
            IsCtrlKey = false;
            }
            KeyDownMe = false;
        }

        private void ExportToExcel()
        {
            var dialog = new SaveFileDialog();
            string strFileName = frmBrw.Title.Trim();
            if (frmBrw.AddParams != null)
                strFileName = strFileName.Replace(frmBrw.AddParams[0], frmBrw.AddParams[1]);
            strFileName = SysFunc.Cat_Dau(strFileName).Replace(':', '_').Replace('/', '_');
            strFileName = strFileName.Replace('"', '_').Replace(".", "_");
            // The date is appended with '/' replaced by '-' so the name stays valid for a file.
            // For example, "Report" becomes "Report (25-12-2023)".
            strFileName = strFileName +
                     " (" +
                DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-")
                + ")";
            dialog.FileName = strFileName;
            // The .xls format holds at most 65536 rows and 256 columns. When the view exceeds
            // either limit, only .xlsx is offered.
            if ((frmBrw.oBrowse.DataSource is DataView) && ((frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256))            // > 65536 dong xls file
                dialog.Filter = "Excel 2007|*.xlsx";
            else
                dialog.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            dialog.Title = "Save a file";
            if (!dialog.ValidateNames)
                dialog.FileName = "";
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                if (!string.IsNullOrEmpty(dialog.FileName))
                {
                    GridViewExporter ee = new GridViewExporter();
                    ee.Export(frmBrw.oBrowse, dialog.FileName, false);
                }
            }
            // The save dialog may change the process working directory, so it is reset to the
            // application path afterwards.
            Directory.SetCurrentDirectory(Env.AppPath);
            SetActiveRecord();
        }

        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {
            for (int i = 0; i < fieldNames.Length; i++)
                frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition() { SourceFieldName = fieldNames[i], StringFormat = stringFormat, Calculator = kindSum });
        }

        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            // filter either has one entry shared by every field or one entry per field. Any other
            // length skips the method silently.
            if ((DataGrid.DataSource != null || ObrowseView != null) && (fieldNames.Length == filter.Length || filter.Length == 1))
            {
                DataView dv = DataGrid.DataSource as DataView;
                if (dv == null)
                    dv = ObrowseView;
                DataTable dt = dv.ToTable();
                string strFieldName = "";
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    strFieldName = fieldNames[i];
                    string strFilter = string.Empty;
                    if (filter.Length == 1)
                        strFilter = filter[0];
                    else
                        strFilter = filter[i];
                    string strFormatSum = string.Empty;
                    switch (kindSum.Name)
                    {
                        case "Sum":
                            // Compute returns DBNull when no row matches the filter, and the total
                            // then shows as 0. The result is stored pre-formatted in StringFormat
                            // with a ValueSummaryCalculator, so the figure is fixed at the time of
                            // this call and does not follow later edits or filtering.
                            strFormatSum = Convert.ToDouble((dt.Compute("Sum(" + strFieldName + ")", strFilter) == DBNull.Value ? 0 : dt.Compute("Sum(" + strFieldName + ")", strFilter))).ToString(stringFormat);
                            break;
                        case "Average":
                            strFormatSum = Convert.ToDouble((dt.Compute("Avg(" + strFieldName + ")", strFilter) == DBNull.Value ? 0 : dt.Compute("Avg(" + strFieldName + ")", strFilter))).ToString(stringFormat);
                            break;
                        case "Count":
                            strFormatSum = Convert.ToDouble((dt.Compute("Count(" + strFieldName + ")", strFilter) == DBNull.Value ? 0 : dt.Compute("Count(" + strFieldName + ")", strFilter))).ToString(stringFormat);
                            break;
                        case "Maximum":
                            strFormatSum = Convert.ToDouble((dt.Compute("Max(" + strFieldName + ")", strFilter) == DBNull.Value ? 0 : dt.Compute("Max(" + strFieldName + ")", strFilter))).ToString(stringFormat);
                            break;
                        case "Minimum":
                            strFormatSum = Convert.ToDouble((dt.Compute("Min(" + strFieldName + ")", strFilter) == DBNull.Value ? 0 : dt.Compute("Min(" + strFieldName + ")", strFilter))).ToString(stringFormat);
                            break;
                    }
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition() { SourceFieldName = strFieldName, StringFormat = strFormatSum, Calculator = new ValueSummaryCalculator() });
                }
            }
        }

        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            // value either has one entry used for every field or exactly one entry per field.
            // Other lengths add nothing.
            if (fieldNames.Length == value.Length || value.Length == 1)
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string strValue = string.Empty;
                    if (value.Length == 1)
                        strValue = value[0];
                    else
                        strValue = value[i];
                    string strFormatSum = string.Empty;
                    List<object> lstField = frmBrw.oBrowse.FieldLayouts[0].Fields.Where(p => p.Name == fieldNames[i]).Select(p => p.Tag).ToList();
                    decimal deOut;
                    // When the field's Tag holds a format string and the value parses as a
                    // decimal, the value is formatted with that Tag. Otherwise the raw string is
                    // shown.
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition() { SourceFieldName = fieldNames[i], StringFormat = lstField.Count == 0 ? strValue : lstField[0] == null ? strValue : (decimal.TryParse(strValue, out deOut) ? string.Format(lstField[0].ToString(), deOut) : strValue), Calculator = new ValueSummaryCalculator() });
                }
        }
    }
}
