/*
 * Wraps a FrmBrowse1 window around a DataView and turns keyboard and mouse input into events and
 * drill-down calls. The (DataView, string) constructor runs InitFormBrowse, which builds the
 * grid's field layout from the browse-field string and hooks the grid's KeyUp. The Loaded handler
 * then binds ObrowseView, hides toolbar buttons whose F-key event has no subscriber, hooks the key
 * and mouse handlers and raises FormBrowse_Loaded. Subscribers must attach before Show or
 * ShowDialog, since button visibility is fixed at load. The summary helpers add definitions to the
 * first field layout of oBrowse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Themes;
using Microsoft.Win32;
using DalnoLio;
using ZalveMex;
using GarviDor;
using SysLib;
using EvbeVel;

namespace GarriLio.SM.FormBrowse1
{
    public class FormBrowse1
    {
        /// <summary>
        /// Bound to the grid only when the window loads, and read by the public InitFormBrowse for
        /// its table's columns, so it must be set before either runs.
        /// </summary>
        public DataView ObrowseView;
        protected string _fields { get; set; }
        /// <summary>
        /// Browse-field string passed unchanged to SysFunc.CreateFieldLayout, CreateSumFieldList
        /// and GenerateStringBrowse; its syntax is defined there.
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
        #region event

        public event Form_Loaded FormBrowse_Loaded;

        /// <summary>
        /// Each F-key event fires from the window's PreviewKeyDown while it has a subscriber; F2,
        /// F3, F4, F5, F7, F8 and F11 also decide at load whether the View, Edit, New, Copy, Print,
        /// Delete and Option buttons are shown.
        /// </summary>
        public event GridKeyUp_Esc Esc;

        public event GridKeyUp_F1 F1;

        public event GridKeyUp_F2 F2;

        public event GridKeyUp_F3 F3;

        public event GridKeyUp_F4 F4;

        /// <summary>
        /// Raised instead of F4 only when Control is the sole modifier; Ctrl+Shift+F4 falls through
        /// to the switch and raises F4.
        /// </summary>
        public event GridKeyUp_Ctrl_F4 Ctrl_F4;

        public event GridKeyUp_F5 F5;

        public event GridKeyUp_F6 F6;

        public event GridKeyUp_F7 F7;

        public event GridKeyUp_F8 F8;

        public event GridKeyUp_F9 F9;

        public event GridKeyUp_F10 F10;

        public event GridKeyUp_F11 F11;

        public event GridKeyUp_F12 F12;

        /// <summary>
        /// Raised from the grid's KeyUp for every key, passing the original KeyEventArgs as the
        /// EventArgs.
        /// </summary>
        public event GridKeyUp_All KeyUp_All;
        #endregion
        public Infragistics.Windows.DataPresenter.DataRecord ActiveRecord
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
                return frmBrw.GrdBrowse;
            }
        }

        /// <summary>
        /// Created by the field initializer, so it exists before any constructor body runs;
        /// InitFormBrowse receives it by ref and most members below reach the window and grid
        /// through it.
        /// </summary>
        public GarriLio.SM.SMFormBrowse1.FrmBrowse1 frmBrw = new GarriLio.SM.SMFormBrowse1.FrmBrowse1();

        /// <summary>
        /// Only the single-click drill-down path reads this; when false that path returns before
        /// looking at the cell.
        /// </summary>
        public bool AllowModifyVoucher = true;

        /// <summary>
        /// Hooks Loaded only: the caller must set ObrowseView and BrowseFields and call the public
        /// InitFormBrowse before showing, or the layout built from BrowseFields is never added and
        /// the grid's KeyUp is not hooked.
        /// </summary>
        public FormBrowse1()
        {
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
        }

        /// <summary>
        /// Chains to the (DataView, string) constructor, which does all the set-up.
        /// </summary>
        public FormBrowse1(SysObject SysObj, DataView dv, string strBrowse)
            : this(dv, strBrowse)
        {            
        }

        public FormBrowse1(DataView dv, string strBrowse)
        {
            ObrowseView = dv;
            BrowseFields = strBrowse;

            // Runs at construction so the layout exists by the time the Loaded handler reads
            // FieldLayouts[0].
            InitFormBrowse(ref frmBrw, dv, strBrowse);
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
        }

        /// <summary>
        /// Order matters here: data is bound before the first record is selected, and the field
        /// moving and fixing settings are written after FormBrowse_Loaded, so a subscriber that
        /// changes them in that event is overridden.
        /// </summary>
        private void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            BrowseHelper.LoadedBrowse(frmBrw.oBrowse);

            #region

            // Edit is looked up in ListToolBar while the other buttons are in ToolBar; a button
            // that is not found is left as it is.
            Button btnEdit = (frmBrw.ListToolBar.FindName("btnEdit") as Button);
            if (btnEdit != null)
                btnEdit.Visibility = F3 == null ? Visibility.Collapsed : Visibility.Visible;

            Button btnNew = (frmBrw.ToolBar.FindName("btnNew") as Button);
            if (btnNew != null)
                btnNew.Visibility = F4 == null ? Visibility.Collapsed : Visibility.Visible;

            Button btnView = (frmBrw.ToolBar.FindName("btnView") as Button);
            if (btnView != null)
                btnView.Visibility = F2 == null ? Visibility.Collapsed : Visibility.Visible;

            Button btnCopy = (frmBrw.ToolBar.FindName("btnCopy") as Button);
            if (btnCopy != null)
                btnCopy.Visibility = F5 == null ? Visibility.Collapsed : Visibility.Visible;

            Button btnPrint = (frmBrw.ToolBar.FindName("btnPrint") as Button);
            if (btnPrint != null)
                btnPrint.Visibility = F7 == null ? Visibility.Collapsed : Visibility.Visible;

            Button btnDelete = (frmBrw.ToolBar.FindName("btnDelete") as Button);
            if (btnDelete != null)
                btnDelete.Visibility = F8 == null ? Visibility.Collapsed : Visibility.Visible;

            Button btnOption = (frmBrw.ToolBar.FindName("btnOption") as Button);
            if (btnOption != null)
                btnOption.Visibility = F11 == null ? Visibility.Collapsed : Visibility.Visible;

            #endregion

            // Binding happens here rather than in the constructor, so a view assigned to
            // ObrowseView before the window loads is the one shown.
            frmBrw.GrdBrowse.DataSource = ObrowseView;
            
            // Background priority runs the selection after the dispatcher's higher-priority work
            // such as layout and rendering, so the grid has been laid out before the first record
            // is made active and focused.
            if (frmBrw.GrdBrowse.Records.Count > 0)
                frmBrw.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                  (Action)(() => { frmBrw.GrdBrowse.ActiveRecord = frmBrw.GrdBrowse.Records[0] as DataRecord; frmBrw.GrdBrowse.Focus(); }));

            frmBrw.PreviewKeyDown += new KeyEventHandler(frmBrw_PreviewKeyDown);
            // These handlers are attached only on load, so no key or mouse dispatch happens before
            // the window is shown.
            frmBrw.GrdBrowse.MouseDoubleClick += GrdBrowse_MouseDoubleClick;
            frmBrw.GrdBrowse.PreviewMouseLeftButtonDown += GrdBrowse_PreviewMouseLeftButtonDown;
            frmBrw.UpdateLayout();

            // Passes the window as sender with a new RoutedEventArgs, after binding and handler
            // hookup.
            if (FormBrowse_Loaded != null)
            {
                RoutedEventArgs dr = new RoutedEventArgs();
                FormBrowse_Loaded(sender, dr);
            }
            
            DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            // Fixing is allowed on the near side only if some field of the first layout shows its
            // fixed button; otherwise it is switched off for all fields.
            if (DataGrid.FieldLayouts[0].Fields.Any(x=>x.FixedButtonVisibility == System.Windows.Visibility.Visible))
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.No;
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            frmBrw.ChangeLanguage();
        }

        /// <summary>
        /// Single-click drill-down, used only when BrowseHelper.DrillDownType is "1"; double clicks
        /// are handled by GrdBrowse_MouseDoubleClick for the other types. The handler never sets
        /// e.Handled, so the grid still processes the click.
        /// </summary>
        void GrdBrowse_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1) return; //Only click 1
                if (!AllowModifyVoucher) return; //unabe modify voucher
                if (BrowseHelper.DrillDownType != "1") return;
                // Clicks on controls IsDrilDownControl rejects, and clicks outside a cell or on
                // the filter row, end here without any drill-down.
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                
                CellValuePresenter cvp = (CellValuePresenter)BrowseHelper.FindAncestor(e.OriginalSource as DependencyObject);
                if (cvp == null) return;                                                // This is not cell drill down
                
                if (cvp.Record is FilterRecord) return;                                 // This is filter record

                DataRowView drv = cvp.Record.DataItem as DataRowView;
                string fieldname = cvp.Field.Name;

                #region candrilldown
                // A non-empty candrilldown column in the row lists ';'-separated "target:clicked"
                // pairs; the first pair whose clicked part equals the clicked field's name
                // replaces fieldname with its target. For example, with "a:b;c:d" and a click on
                // field d, fieldname becomes c. Only the name changes: the value drilled is still
                // the clicked cell's.
                if (drv != null && drv.DataView.Table.Columns.Contains("candrilldown"))
                {
                    if (!string.IsNullOrEmpty(drv[("candrilldown")].ToString().Trim()))
                    {
                        //Cần kiểm tra thêm field này có được phép drilldown không
                        //candrilldown: field1:field1_,field2:field2_,field4:ctid_
                        //candrilldown: field_begin : field_end ;

                        string[] lst = drv["candrilldown"].ToString().Trim().Split(';');
                        // Entries without a ':' are skipped, and the name comparison is
                        // case-sensitive.
                        string tmp = lst.Where(x => x.Split(':').Length > 1 && x.Split(':')[1].Trim().Equals(fieldname)).FirstOrDefault();
                        if (!string.IsNullOrEmpty(tmp))
                            fieldname = tmp.Split(':')[0].Trim();
                    }
                }
                #endregion
                string cellControlType = e.OriginalSource.GetType().ToString();

                // Fields for which IsVcNo is false and which are not in FieldVcnoEx drill by the
                // cell's value through DrillDownCode; the rest call DrillDown on the whole browse.
                if (!BrowseHelper.IsVcNo(fieldname) && !BrowseHelper.FieldVcnoEx.Any(x => x == fieldname))
                {
                    #region FindAudit drill down
                    // Spaces and then commas are trimmed from both ends, so " 12," becomes "12".
                    // When the click hit a TextBlock its displayed text replaces the underlying
                    // value.
                    string vcnoValue = cvp.Value.ToString().Trim().Trim(',');
                    if (cellControlType == "System.Windows.Controls.TextBlock")
                    {
                        TextBlock tb = e.OriginalSource as TextBlock;
                        vcnoValue = tb.Text.Trim().Trim(',');
                    }
                    #endregion
                    // For mau_hd the value becomes "mau_hd;series", where series is so_seri if the
                    // table has that column, otherwise kh_hd; with value X and so_seri Y the code
                    // receives "X;Y".
                    if (fieldname == "mau_hd")
                    {
                        vcnoValue += ";";
                        if (drv != null)
                            if (drv.DataView.Table.Columns.Contains("so_seri"))
                                vcnoValue += drv["so_seri"].ToString().Trim();
                            else if (drv.DataView.Table.Columns.Contains("kh_hd"))
                                vcnoValue += drv["kh_hd"].ToString().Trim();

                        // When a kh_hd column exists, the pair of mau_hd and kh_hd must be found
                        // in dmmauhd; otherwise a message is shown and the drill-down stops.
                        if (drv.DataView.Table.Columns.Contains("kh_hd"))
                        {
                            // Parameters carry the trimmed row values; a first table with no rows
                            // means the pair is absent.
                            SqlCommand cmd = new SqlCommand("SELECT 1 FROM dmmauhd WHERE mau_hd = @mau_hd AND ky_hieu_mau_hd = @kh_hd");
                            cmd.Parameters.AddWithValue("@mau_hd", drv["mau_hd"].ToString().Trim());
                            cmd.Parameters.AddWithValue("@kh_hd", drv["kh_hd"].ToString().Trim());
                            DataSet ds = DalnoLio.Sql.ExcuteReader(cmd);
                            if (ds.Tables[0].Rows.Count == 0)
                            {
                                ExMessageBox.Show(-4562, "Ký hiệu [" + drv["kh_hd"].ToString().Trim() + "] của mẫu [" + drv["mau_hd"].ToString().Trim() + "] không có trong danh mục mẫu hóa đơn!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }
                        }
                    }
                    BrowseHelper.DrillDownCode(e.Source as XamDataGrid, vcnoValue, cvp);

                }
                else
                    BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception ex)
            {
                // Any exception in this path, from a failed cast to a query error, is logged
                // through ErrorLog instead of reaching the grid.
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Used for every DrillDownType except "1"; unlike the single-click path it reads neither
        /// candrilldown nor the field kind and always calls DrillDown on the browse.
        /// </summary>
        void GrdBrowse_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BrowseHelper.DrillDownType == "1") return;
            if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
            BrowseHelper.DrillDown(frmBrw.oBrowse);
        }

        /// <summary>
        /// Hooked on the window's tunnelling PreviewKeyDown, so keys pressed anywhere in the window
        /// arrive here before the grid; e.Handled is never set, so the grid still receives every
        /// key, including its KeyUp.
        /// </summary>
        private void frmBrw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //Key combinations
            if (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (Ctrl_F4 != null)
                {
                    EventArgs dr = new EventArgs();
                    Ctrl_F4(this, dr);
                }
            }
            else
                switch (e.Key)
                {
                    case Key.Escape:
                        if (Esc != null)
                        {
                            EventArgs dr = new EventArgs();
                            Esc(this, dr);
                        }
                        break;
                    case Key.F1:
                        if (F1 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F1(this, dr);
                        }
                        break;

                    case Key.F2:
                        if (F2 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F2(this, dr);
                        }
                        break;

                    case Key.F3:
                        if (F3 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F3(this, dr);
                        }
                        break;

                    case Key.F4:
                        if (F4 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F4(this, dr);
                        }
                        break;

                    case Key.F5:
                        if (F5 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F5(this, dr);
                        }
                        break;

                    case Key.F6:
                        if (F6 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F6(this, dr);
                        }
                        break;

                    case Key.F7:
                        if (F7 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F7(this, dr);
                        }
                        break;

                    case Key.F8:
                        if (F8 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F8(this, dr);
                        }
                        break;

                    case Key.F9:
                        if (F9 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F9(this, dr);
                        }
                        break;

                    case Key.F10:
                        if (F10 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F10(this, dr);
                        }
                        break;

                    case Key.F11:
                        if (F11 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F11(this, dr);
                        }
                        break;

                    case Key.F12:
                        if (F12 != null)
                        {
                            EventArgs dr = new EventArgs();
                            F12(this, dr);
                        }
                        break;
                    default:
                        break;
                }


            // Shortcuts checked after the F-key dispatch: Ctrl+P raises F7, but only with the left
            // Ctrl key, and Ctrl+N raises F4 with either Ctrl key.
            if (e.Key == Key.P && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                if (F7 != null)
                {
                    EventArgs dr = new EventArgs();
                    F7(this, dr);
                }
            }

            if (e.Key == Key.N && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (F4 != null)
                {
                    EventArgs dr = new EventArgs();
                    F4(this, dr);
                }
            }

            // Ctrl+S and Ctrl+E both open the Excel export.
            if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                ExportToExcel();
            }

            if (e.Key == Key.E && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                ExportToExcel();
            }
            //Copy columns and row to Clipboard
            if ((Keyboard.IsKeyDown(Key.C)) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)))
            {
                // Reached when C, Ctrl and Shift are all held, tested through Keyboard.IsKeyDown
                // rather than e.Key, so any key going down while they are held also copies. Any
                // exception from building the text or writing the clipboard is swallowed, so a
                // failed copy does nothing visible.
                try
                {
                    System.Windows.Clipboard.SetText(SysFunc.GenerateStringBrowse(this.DataGrid, BrowseFields),
                                                             TextDataFormat.Text);
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Every event delegate below shares the (object, EventArgs) shape; the key events are
        /// raised with this FormBrowse1 as sender, while FormBrowse_Loaded gets the window.
        /// </summary>
        public delegate void Form_Loaded(object sender, EventArgs e);

        public delegate void GridKeyUp_Esc(object sender, EventArgs e);
        public delegate void GridKeyUp_F1(object sender, EventArgs e);

        public delegate void GridKeyUp_F2(object sender, EventArgs e);

        public delegate void GridKeyUp_F3(object sender, EventArgs e);

        public delegate void GridKeyUp_F4(object sender, EventArgs e);

        public delegate void GridKeyUp_Ctrl_F4(object sender, EventArgs e);

        public delegate void GridKeyUp_F5(object sender, EventArgs e);

        public delegate void GridKeyUp_F6(object sender, EventArgs e);

        public delegate void GridKeyUp_F7(object sender, EventArgs e);

        public delegate void GridKeyUp_F8(object sender, EventArgs e);

        public delegate void GridKeyUp_F9(object sender, EventArgs e);

        public delegate void GridKeyUp_F10(object sender, EventArgs e);

        public delegate void GridKeyUp_F11(object sender, EventArgs e);

        public delegate void GridKeyUp_F12(object sender, EventArgs e);

        /// <summary>
        /// Bat tat ca cac phim keyup trong luoi
        /// </summary>
        public delegate void GridKeyUp_All(object sender, EventArgs e);

        /// <summary>
        /// BrowseHelper.ShowBrowse runs first in both Show and ShowDialog; this one blocks until
        /// the window closes.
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
        /// Needed after the parameterless constructor; calling it again after a constructor that
        /// already ran it adds another layout and another KeyUp hook, so KeyUp_All would fire twice
        /// per key.
        /// </summary>
        public void InitFormBrowse()
        {
            InitFormBrowse(ref frmBrw, ObrowseView, _fields);
        }

        /// <summary>
        /// Sets the window language from the current thread culture, which WPF uses when formatting
        /// bound values, builds the layout from strBrowse and the view's table, and places the
        /// window at position (0,0).
        /// </summary>
        private void InitFormBrowse(ref GarriLio.SM.SMFormBrowse1.FrmBrowse1 oForm, DataView dt, string strBrowse)
        {
            oForm.Language = XmlLanguage.GetLanguage(Thread.CurrentThread.CurrentCulture.Name);
            FieldLayout fl = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt.Table);
            oForm.GrdBrowse.FieldLayouts.Add(fl);
           
            oForm.Left = 0;
            oForm.Top = 0;
            
            oForm.GrdBrowse.KeyUp += new KeyEventHandler(GrdBrowse_KeyUp);
        }

        void GrdBrowse_KeyUp(object sender, KeyEventArgs e)
        {
            // Only KeyUp_All is raised here. The window's PreviewKeyDown has already raised the
            // F-key event for the same key, and Ctrl+F4 as Ctrl_F4 alone, so the dispatch below is
            // not reached.
            if (KeyUp_All != null)
                KeyUp_All(this, e);
            return;
            #region
            switch (e.Key)
            {
                case Key.F1:
                    if (F1 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F1(this, dr);
                    }
                    break;

                case Key.F2:
                    if (F2 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F2(this, dr);
                    }
                    break;

                case Key.F3:
                    if (F3 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F3(this, dr);
                    }
                    break;

                case Key.F4:
                    if (F4 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F4(this, dr);
                    }
                    break;

                case Key.F5:
                    if (F5 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F5(this, dr);
                    }
                    break;

                case Key.F6:
                    if (F6 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F6(this, dr);
                    }
                    break;

                case Key.F7:
                    if (F7 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F7(this, dr);
                    }
                    break;

                case Key.F8:
                    if (F8 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F8(this, dr);
                    }
                    break;

                case Key.F9:
                    if (F9 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F9(this, dr);
                    }
                    break;

                case Key.F10:
                    if (F10 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F10(this, dr);
                    }
                    break;

                case Key.F11:
                    if (F11 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F11(this, dr);
                    }
                    break;

                case Key.F12:
                    if (F12 != null)
                    {
                        EventArgs dr = new EventArgs();
                        F12(this, dr);
                    }
                    break;
                case Key.Escape:
                    break;
                default:
                    break;
            }
            #endregion
        }

        /// <summary>
        /// Suggests a file name from the window title, exports oBrowse to the chosen path and then
        /// reselects the first record.
        /// </summary>
        private void ExportToExcel()
        {
            SaveFileDialog sfd = new SaveFileDialog();

            // ':', '/', '"' and '.' become '_', then the short date is appended in brackets with
            // '/' turned into '-': a title reduced by Cat_Dau to "List: A/B" with pattern
            // dd/MM/yyyy gives "List_ A_B (dd-MM-yyyy)" filled with today's date. Other date
            // separators, such as '.', are kept because the dot replacement runs earlier.
            string tmpFileName = SysFunc.Cat_Dau(frmBrw.Title.Trim()).Replace(':', '_').Replace('/', '_');
            tmpFileName = tmpFileName.Replace('"', '_').Replace(".", "_");
            tmpFileName = tmpFileName + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
            sfd.FileName = tmpFileName;
            
            // Excel 2003 2^16 rows and 2^8 columns
            if ((frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256)
                sfd.Filter = "Excel 2007|*.xlsx";
            else
                sfd.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            sfd.Title = "Save a file";
            // ValidateNames defaults to true, so the suggested name is normally kept; an empty
            // name after the dialog skips the export.
            if (!sfd.ValidateNames) sfd.FileName = "";
            if (sfd.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(sfd.FileName))
                {
                    GridViewExporter gve = new GridViewExporter();
                    gve.Export(frmBrw.oBrowse, sfd.FileName, false);
                }
            }
            // Focus goes back to the first record after the dialog, deferred the same way as at
            // load, whether or not a file was saved.
            if (frmBrw.GrdBrowse.Records.Count > 0)
                frmBrw.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                  (Action)(() =>
                  {
                      frmBrw.GrdBrowse.ActiveRecord = frmBrw.GrdBrowse.Records[0] as DataRecord;
                      frmBrw.GrdBrowse.Focus();
                  }));
        }

        /// <summary>
        /// Adds one live summary per field to the first layout of oBrowse, computed by the grid
        /// with kindSum and shown with stringFormat; field names are not checked.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {
            for (int i = 0; i < fieldNames.Length; i++)
            {
                frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
                    new ExSummaryDefinition()
                    {
                        SourceFieldName = fieldNames[i],
                        StringFormat = stringFormat,
                        Calculator = kindSum
                    } as SummaryDefinition);
            }
        }

        /// <summary>
        /// Insert total field of browse
        /// </summary>
        /// <param name="fieldNames">List FieldName of browse, Ex: {"f02","f03","f04"}</param>
        /// <param name="stringFormat">string format, Ex: "{0}", "{0:N}", {0,10:N2}","{0,10:N2} Ghi chú"</param>
        /// <param name="filter">Fields filter, Ex: new string[] { "f04 = 'A'" } or new string[] { "f04 = 'A'", "f04 = 'B'", "f04 = 'C'" }</param>
        /// <param name="kindSum">Kind of computation: new ValueSummaryCalculator()), Count, Maximum, Minimum, Average</param>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            // Computes each value once from a ToTable copy of the grid's DataView and shows it as
            // fixed text via ValueSummaryCalculator, so the totals do not follow later edits or
            // grid filters. filter must have one entry per field or a single entry for all; any
            // other length, or a null DataSource, adds nothing.
            if (DataGrid.DataSource != null && (fieldNames.Length == filter.Length || filter.Length == 1))
            {
                DataView dtParent = DataGrid.DataSource as DataView;
                DataTable dt = dtParent.ToTable();
                string fieldName = "";
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    fieldName = fieldNames[i];
                    string strFilter = string.Empty;
                    // With fields {"f02","f03"} and filter {"f04 = 'A'"}, both fields use f04 =
                    // 'A'; with two filters, f02 takes the first and f03 the second.
                    if (filter.Length == 1) strFilter = filter[0]; else strFilter = filter[i];

                    string result = string.Empty;
                    // kindSum.Name picks the aggregate; any other name leaves result empty, so an
                    // empty summary text is added.
                    switch (kindSum.Name)
                    {                        
                        case "Sum":
                            result = FormatComputed(dt.Compute("Sum(" + fieldName + ")", strFilter), stringFormat);
                            break;
                        case "Average":
                            result = FormatComputed(dt.Compute("Avg(" + fieldName + ")", strFilter), stringFormat);
                            break;
                        case "Count":
                            result = Convert.ToDouble(dt.Compute("Count(" + fieldName + ")", strFilter)).ToString(stringFormat);
                            break;
                        case "Maximum":
                            result = FormatComputed(dt.Compute("Max(" + fieldName + ")", strFilter), stringFormat);
                            break;
                        case "Minimum":
                            result = FormatComputed(dt.Compute("Min(" + fieldName + ")", strFilter), stringFormat);
                            break;
                    }

                    // The computed text itself becomes the StringFormat of the new definition.
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
                        new ExSummaryDefinition()
                        {
                            SourceFieldName = fieldName,
                            StringFormat = result,
                            Calculator = new ValueSummaryCalculator()
                        });
                }
            }
        }

        /// <summary>
        /// Sum, Avg, Max and Min return DBNull when no row matches the filter, which becomes an
        /// empty string; otherwise the value is formatted as a double in the current culture, so
        /// 1234.5 with "N2" gives "1,234.50" under en-US.
        /// </summary>
        private static string FormatComputed(object value, string format)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToDouble(value).ToString(format);
        }

        /// <summary>
        /// Only Calculator is ValueSummaryCalculator
        /// </summary>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {
            // value must have one entry per field or one for all; otherwise nothing is added.
            if (fieldNames.Length == value.Length || value.Length == 1)
            {
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string vl = string.Empty;                    
                    if (value.Length == 1) vl = value[0]; else vl = value[i];

                    string result = string.Empty;
                    // The Tag of the field with this name in the first layout is used as a
                    // composite format: with Tag "{0:N0}" and value "1500", the text becomes
                    // "1,500" under en-US. No matching field, a null Tag or a value that is not a
                    // decimal in the current culture leaves the raw value.
                    List<object> tag = frmBrw.oBrowse.FieldLayouts[0].Fields.Where(p => p.Name == fieldNames[i]).Select(p => p.Tag).ToList();
                    decimal number = 0;
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(
                        new ExSummaryDefinition()
                        {
                            SourceFieldName = fieldNames[i],
                            StringFormat = tag.Count == 0 ? vl : tag[0] == null ? vl : decimal.TryParse(vl, out number) ? string.Format(tag[0].ToString(), number) : vl,
                            Calculator = new ValueSummaryCalculator()
                        });
                }
            }
        }
    }
}
