/*
 * Wraps a WPF browse window (FrmBrowseHDDT) holding a master XamDataGrid and exposes it to callers
 * through events, properties and summary helpers. The constructor builds the grid's field layout
 * from the field list and the master DataView; the data itself is bound only when the window's
 * Loaded event fires. That Loaded handler disables toolbar buttons whose events have no
 * subscriber, binds ObrowseView, wires keyboard, click and double-click handlers, raises
 * FormBrowse_Loaded and builds summary fields. Callers therefore subscribe to the shortcut events
 * before calling Show or ShowDialog, because button states are decided once, at load time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System.Data;
using Infragistics.Windows.Controls.Events;
using System;
using System.Runtime.InteropServices;
using ZalsaNex.BLL;
using ZalsaNex;
using V97Tools;
using DalnoLio;
using ZalveMex;
using GarriLio.V97Editor;
using EvbeVel.Report;
using GarriLio.V45FmLib;
using SmDataLibV4.Function;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Threading;
using GarviDor;




///Phần mới làm quản lý trạng thái 2 nút nhấn ở toolbar
///Ngày thực hiện: 04/06/2009
///
#region "TDMH - 19:55 04/06/2009 - Thêm mới"
namespace GarriLio.SM.FormBrowseHDDT

{
    public class FormBrowseHDDT
    {


        #region "TDMH - 20:30 04/06/2009 - Chỉnh sửa - Thêm ngày"
        /// <summary>
        /// Master rows; the constructor stores this view, and frmBrw_Loaded binds it to the grid,
        /// so replacing it after load does not rebind the grid.
        /// </summary>
        public System.Data.DataView ObrowseView;
        public System.Data.DataView ObrowseViewCt;
        /// <summary>
        /// Semicolon-separated key field names; GrdBrowse_RecordActivated splits it on ';' and
        /// reads each name as a column of the active row.
        /// </summary>
        public string sRelationKey;
        /// <summary>
        /// Trả về record hiện tại của lưới 
        /// - Phục vụ việc load các xử lý chi tiết
        /// </summary>
        public DataRecord ActiveRecord
        {
            // Read from the grid on every access rather than cached, so it follows the user's
            // current selection; before the window loads and binds data, the grid has no record to
            // return.
            get
            {
                return BrowseHelper.GetActiveRecord(frmBrw.GrdBrowse);
            }
        }

        /// <summary>
        /// Trả về lưới master
        /// </summary>
        public XamDataGrid DataGrid
        {
            get
            {
                return frmBrw.GrdBrowse;
            }
        }

        /// <summary>
        /// Only ever set to false in the constructor within this class; any other value must come
        /// from a caller.
        /// </summary>
        public bool VisibleMaNt0 { get; set; }

        public string _fields { get; set; }

        /// <summary>
        /// Same storage as the public _fields property, so writing either one changes both;
        /// UpdateSumaryFields and the Loaded handler read this list when building summary fields.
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

        /// <summary>
        /// Same storage as _fieldsCt; in this class it is only assigned, never read for layout.
        /// </summary>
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
        #endregion

        #region " Form_Loaded "
        public delegate void Form_Loaded (object sender, EventArgs e); //Khai báo Delegate
        /// <summary>
        /// Raised at the end of frmBrw_Loaded, after data binding and UpdateLayout, with the window
        /// as sender and a RoutedEventArgs, so subscribers see a grid that already holds its rows.
        /// </summary>
        public event Form_Loaded FormBrowse_Loaded; //khai báo sự kiện 
        #endregion

        #region " GridKeyUp_Esc "
        public delegate void GridKeyUp_Esc (object sender, EventArgs e); //Khai báo Delegate
        public event GridKeyUp_Esc Esc; //khai báo sự kiện 
        #endregion " GridKeyUp_Esc "

        #region " GridKeyUp_SHIFT_A "
        public delegate void GridKeyUp_SHIFT_A (object sender, EventArgs e); //Khai báo Delegate
        /// <summary>
        /// Subscribing before the window loads keeps the adjust toolbar button enabled; Shift+A in
        /// the window raises this with the wrapper as sender.
        /// </summary>
        public event GridKeyUp_SHIFT_A SHIFT_A; //khai báo sự kiện 
        #endregion " GridKeyUp_SHIFT_A "

        #region " GridKeyUp_SHIFT_R "
        public delegate void GridKeyUp_SHIFT_R (object sender, EventArgs e); //Khai báo Delegate
        /// <summary>
        /// Subscribing before load keeps the release button enabled; Shift+R raises it.
        /// </summary>
        public event GridKeyUp_SHIFT_R SHIFT_R; //khai báo sự kiện 
        #endregion " GridKeyUp_SHIFT_R "

        #region " GridKeyUp_SHIFT_C "
        public delegate void GridKeyUp_SHIFT_C (object sender, EventArgs e); //Khai báo Delegate
        /// <summary>
        /// Subscribing before load keeps the cancelling button enabled; Shift+C raises it.
        /// </summary>
        public event GridKeyUp_SHIFT_C SHIFT_C; //khai báo sự kiện 
        #endregion " GridKeyUp_SHIFT_C "

        #region " GridKeyUp_SHIFT_V "
        public delegate void GridKeyUp_SHIFT_V (object sender, EventArgs e); //Khai báo Delegate
        /// <summary>
        /// With no subscriber at load time, the view button is both disabled and collapsed; Shift+V
        /// raises it.
        /// </summary>
        public event GridKeyUp_SHIFT_V SHIFT_V; //khai báo sự kiện 
        #endregion " GridKeyUp_SHIFT_V "

        #region "  GridKeyUp_CTRL_R"
        public delegate void GridKeyUp_CTRL_R (object sender, EventArgs e); //Khai báo Delegate
        /// <summary>
        /// Without a subscriber, the refresh button is disabled at load and Ctrl+R does nothing;
        /// with one, Ctrl+R raises it and then reselects a record and updates report properties.
        /// </summary>
        public event GridKeyUp_CTRL_R CTRL_R; //khai báo sự kiện 
        #endregion " GridKeyUp_CTRL_R "

        #region "  GridKeyUp_F5"
        public delegate void GridKeyUp_F5 (object sender, EventArgs e); //Khai báo Delegate
        /// <summary>
        /// F5 raises this with no modifier check, so Ctrl+F5 or Shift+F5 also trigger it.
        /// </summary>
        public event GridKeyUp_F5 F5; //khai báo sự kiện 
        #endregion " GridKeyUp_F5 "

        #region " GridKeyUp_All "
        public delegate void GridKeyUp_All (object sender, EventArgs e); //Khai báo Delegate
        public event GridKeyUp_All KeyUp_All; //khai báo sự kiện 
        #endregion " GridKeyUp_All "
        #region "TDMH - 20:30 04/06/2009 - Chỉnh sửa - Thêm ngày"
        ///Khởi tạo form

        public GarriLio.SM.SMFormBrowseHDDT.FrmBrowseHDDT frmBrw = new GarriLio.SM.SMFormBrowseHDDT.FrmBrowseHDDT();

        public string constCtFilter = "";
        /// <summary>
        /// The order of steps matters: InitFormBrowse adds the first field layout before
        /// FieldLayouts[0] is read. The window itself already exists because frmBrw is created by
        /// its field initializer before this body runs. Only the layout and handlers are prepared
        /// here; binding waits for Loaded.
        /// </summary>
        public FormBrowseHDDT (DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
        {
            VisibleMaNt0 = false;
            ObrowseView = dv;
            ObrowseViewCt = dvCt;
            sRelationKey = sFieldKey;
            BrowseFields = strBrowse;
            BrowseFieldsCt = strBrowseCt;
            //Khởi tạo lại form browse, gán các fields, hiển thị tiếng
            InitFormBrowse(ref frmBrw, dv, dvCt, strBrowse, strBrowseCt, sFieldKey);

            var fl = DataGrid.FieldLayouts[0];

            //Đăng ký sự kiện
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);

            frmBrw.GrdBrowse.RecordActivated += new EventHandler<RecordActivatedEventArgs>(GrdBrowse_RecordActivated);
        }











        /// <summary>
        /// Acts only on a real data row: it needs a non-null active record with a non-negative
        /// index and RecordType.DataRecord, which skips header, summary and group rows.
        /// </summary>
        private void GrdBrowse_RecordActivated (object sender, RecordActivatedEventArgs e)
        {
            try
            {
                DalnoLio.BasicGridView xamGrid = sender as BasicGridView;

                if (xamGrid.ActiveRecord != null)
                {
                    if (xamGrid.ActiveRecord.Index >= 0 && xamGrid.ActiveRecord.RecordType == RecordType.DataRecord)
                    {
                        string sFilter = " 1=1 ";
                        foreach (string key in sRelationKey.Split(';'))
                        {
                            if ((xamGrid.ActiveRecord as DataRecord).DataItem == null) continue;
                            sFilter += string.Format(" AND {0} = '{1}'", key, (((xamGrid.ActiveRecord as DataRecord).DataItem as System.Data.DataRowView)[key]).ToString());
                        }
                        if (constCtFilter.Length > 0)
                            sFilter = sFilter + " and " + constCtFilter;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception in the selection handler from escaping into the
                // grid's event dispatch; ErrorLog.CatchMessage receives it instead.
                GarviDor.ErrorLog.CatchMessage(ex);
            }
        }

        #endregion

        #region "TDMH - 19:30 04/06/2009 - Thêm mới"
        /// <summary>
        /// Runs once the window is loaded, so toolbar buttons found by name reflect which events
        /// were subscribed by that moment; subscribing later does not re-enable them.
        /// </summary>
        private void frmBrw_Loaded (object sender, RoutedEventArgs e)
        {
            #region "TDMH - 20:00 04/06/2009 - Chỉnh sửa - Thêm ngày"
            //Tìm button trên thanh công cụ để đặt mặc định disable
            Button btnRelease = frmBrw.ToolBar.FindName("btnReleased") as Button;
            // A missing button is skipped, so a toolbar without it still loads.
            if (btnRelease != null)
            {
                if (SHIFT_R == null)
                    btnRelease.IsEnabled = false;
            }

            //Tìm button trên thanh công cụ để đặt mặc định disable
            Button btnAdjust = frmBrw.ToolBar.FindName("btnAdjusted") as Button;
            if (btnAdjust != null)
            {
                if (SHIFT_A == null)
                    btnAdjust.IsEnabled = false;
            }

            Button btnCancelling = frmBrw.ToolBar.FindName("btnCancelling") as Button;
            if (btnCancelling != null)
            {
                if (SHIFT_C == null)
                    btnCancelling.IsEnabled = false;

            }



            if (CTRL_R == null)
            {
                Button btnResfes = frmBrw.ToolBar.FindName("btnRefresh") as Button;
                btnResfes.IsEnabled = false;

            }



            Button btnView = frmBrw.ToolBar.FindName("btnView") as Button;
            if (btnView != null)
            {
                if (SHIFT_V == null)
                {
                    btnView.IsEnabled = false;
                    btnView.Visibility = Visibility.Collapsed;
                }
            }
            #endregion
            // Binding happens here rather than in the constructor, so Records.Count below counts
            // rows from ObrowseView; an empty view takes the else branch and just focuses the
            // grid.
            frmBrw.GrdBrowse.DataSource = ObrowseView;

            //Nếu datasource > 0
            if (frmBrw.GrdBrowse.Records.Count > 0)
            {
                //Gọi đăng ký hàm thực thi để tránh lỗi Current item thuộc vào dispatcher
                Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(SetActiveRecord));
            }
            else
            {
                frmBrw.GrdBrowse.Focus();
            }

            //Đăng ký sự kiện nhấn phím trên form browse (Nếu kí tự được nhập)
            frmBrw.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(frmBrw_PreviewKeyDown);

            //đăng ký sự kiện nhấn đúp vào lưới
            frmBrw.GrdBrowse.MouseDoubleClick += new MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);

            //đăng ký sự kiện click vào lưới
            frmBrw.oBrowse.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(oBrowse_PreviewMouseLeftButtonUp);

            // Forces measure and arrange before FormBrowse_Loaded fires, so subscribers that read
            // grid records or layout get current values.
            frmBrw.UpdateLayout();

            #region " Thiết đặt cho thuộc tính sự kiện "
            if (FormBrowse_Loaded != null)
            {
                System.Windows.RoutedEventArgs args = new RoutedEventArgs();
                FormBrowse_Loaded(sender, args);
            }
            #endregion
            // Fields may be reordered only inside their logical row. Fixing is offered only when
            // at least one field in the first layout shows a fixed button; otherwise it is turned
            // off for every field.
            DataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            if (DataGrid.FieldLayouts[0].Fields.Any(x => x.FixedButtonVisibility == Visibility.Visible))
                DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.Near;
            else DataGrid.FieldSettings.AllowFixing = AllowFieldFixing.No;

            // Builds summary fields from BrowseFields after binding, so they are computed over the
            // loaded rows; ChangeLanguage runs last, after the toolbar, grid and summaries are
            // set.
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            frmBrw.ChangeLanguage();
        }
        #endregion

        #region "TDMH - 19:55 04/06/2009 - Chỉnh sửa - Thêm ngày"
        ///Phần mới làm drill down browse
        ///Ngày thực hiện: 29/04/2009
        ///

        #region " Drill down Browse "

        /// <summary>
        /// Event PreviewMouseLeftButtonUp cua dataview
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void oBrowse_PreviewMouseLeftButtonUp (object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Returning on ClickCount > 1 stops the second click of a double click from
                // drilling down again; double clicks are handled in GrdBrowse_MouseDoubleClick.
                if (e.ClickCount > 1)
                    return;

                // DrillDownType "1" means single-click drill-down; any other value leaves
                // drill-down to the double-click handler, so the two paths never both act on the
                // same gesture.
                if (BrowseHelper.DrillDownType != "1")
                    return;

                // Drill-down runs only when the clicked element's type passes IsDrilDownControl,
                // so clicks on the other parts of the grid that the check does not accept are
                // ignored.
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType()))
                    return;
                BrowseHelper.DrillDown(frmBrw.oBrowse);
            }
            catch (Exception ex)
            {
                GarviDor.ErrorLog.CatchMessage(ex);
            }
        }

        #endregion
        #endregion "Drill down Browse

        /// <summary>
        /// Re-runs the summary field build from BrowseFields; call it after changing BrowseFields
        /// or the bound data, since the Loaded handler builds summaries only once.
        /// </summary>
        public void UpdateSumaryFields ()
        {
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
        }

        #region " Double click "

        /// <summary>
        /// Mirror of the single-click handler: it acts only when DrillDownType is not "1", so
        /// exactly one of the two handlers can drill down for a given setting.
        /// </summary>
        void GrdBrowse_MouseDoubleClick (object sender, MouseButtonEventArgs e)
        {
            if (BrowseHelper.DrillDownType == "1")
                return;
            if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType()))
                return;
            BrowseHelper.DrillDown(frmBrw.oBrowse);
        }

        #endregion

        #region " Set Active Record "

        /// <summary>
        /// Passed to Dispatcher.BeginInvoke at Background priority both after load and after
        /// Ctrl+R, so it runs once the grid has finished generating records.
        /// </summary>
        public void SetActiveRecord ()
        {
            BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
        }
        public void SetActiveRecordCt()
        {

        }

        #endregion

        #region "TDMH - 19:30 04/06/2009 - Thêm mới"
        /// <summary>
        /// Sự kiện PreviewKeyDown của Browse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void frmBrw_PreviewKeyDown (object sender, KeyEventArgs e)
        {
            #region "TDMH - 20:00 04/06/2009 - Thêm mới - Thêm ngày"
            #region " Xứ lý phím tắt "
            // Each Shift shortcut accepts either Shift key, and it marks the key handled only when
            // a subscriber exists; otherwise the key falls through to the focused control as
            // normal input.
            if (e.Key == System.Windows.Input.Key.A && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_A != null)
                {
                    System.EventArgs args = new EventArgs();
                    SHIFT_A(this, args);
                    e.Handled = true;
                }
            }

            if (e.Key == System.Windows.Input.Key.R && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_R != null)
                {
                    System.EventArgs args = new EventArgs();
                    SHIFT_R(this, args);
                    e.Handled = true;
                }
            }

            if (e.Key == System.Windows.Input.Key.F5 )
            {
                if (F5 != null)
                {
                    System.EventArgs args = new EventArgs();
                    F5(this, args);
                    e.Handled = true;
                }
            }


            if (e.Key == System.Windows.Input.Key.C && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_C != null)
                {
                    System.EventArgs args = new EventArgs();
                    SHIFT_C(this, args);
                    e.Handled = true;
                }
            }

            if (e.Key == System.Windows.Input.Key.V && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (SHIFT_V != null)
                {
                    System.EventArgs args = new EventArgs();
                    SHIFT_V(this, args);
                    e.Handled = true;
                }
            }

            //' Export
            if (e.Key == System.Windows.Input.Key.S && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
                ExportToExcel();

            //' Reselect
            if (e.Key == System.Windows.Input.Key.R && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
            {
                // If there is no CTRL_R subscriber the method returns here, so neither the
                // reselect nor the report update below is queued.
                System.EventArgs args = new EventArgs();
                if (CTRL_R == null)
                    return;
                CTRL_R(this, args);
                // Counted after the subscriber has run, so a refresh that empties the grid skips
                // reselection; both queued actions run at Background priority after the handler
                // returns, in the order they were queued.
                if (frmBrw.GrdBrowse.Records.Count > 0)
                {
                    //'Gọi đăng ký hàm thực thi để tránh lỗi Current item thuộc vào dispatcher
                    Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(SetActiveRecord));
                }
                // reset dsr
                Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Queued even when the grid is empty, so report properties are updated after
                    // every Ctrl+R that has a subscriber.
                    EvbeVel.Report.Properties.Update();
                }), DispatcherPriority.Background);
            }
            #endregion
            #endregion
        }

        #endregion

        #region "TDMH - 20:30 04/06/2009 - Chỉnh sửa - Thêm ngày"
        ///Phần mới làm lại ko dùng reselect.. làm lại theo kiểu passing láy giá trị ở cha des xuống commander..

        ///Ngày thực hiện: 12/05/2009
        ///

        #region "Show Dialog"
        /// <summary>
        /// Hiển thị browse dạng dialog
        /// </summary>
        public void ShowDialog ()
        {
            // ShowBrowse is called before showing in both Show and ShowDialog; this variant blocks
            // the caller until the window closes.
            BrowseHelper.ShowBrowse(frmBrw);

            //Hiển thị
            frmBrw.ShowDialog();
        }

        /// <summary>
        /// Full hình browse --- Hàm về sau thay thế cho show dialog
        /// </summary>
        public void Show ()
        {
            // Non-modal: returns as soon as the window is shown, so the events above fire later
            // while the caller keeps running.
            BrowseHelper.ShowBrowse(frmBrw);

            //Hiển thị
            frmBrw.Show();
        }

        #endregion
        #endregion

        #region "TDMH - 19:30 04/06/2009 - Thêm mới"
        /// <summary>
        /// Khởi tạo lại form banking giao dịch 
        /// </summary>
        /// <param name="dt"></param>
        private void InitFormBrowse (ref GarriLio.SM.SMFormBrowseHDDT.FrmBrowseHDDT oForm, DataView dt, DataView dtCt, string strBrowse, string strBrowseCt, string sFieldsKey)
        {
            // Taking the WPF Language from the thread's current culture makes culture-sensitive
            // bindings in the grid format numbers and dates the same way the rest of the
            // application does.
            oForm.Language = XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);

            // The master layout is built from strBrowse and the columns of dt.Table, the view's
            // underlying table, so the columns come from the table and not from any filter on the
            // view.
            FieldLayout layout = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt.Table);

            //'add master vào browse
            oForm.GrdBrowse.FieldLayouts.Add(layout);

            oForm.Left = 0;
            oForm.Top = 0;
        }

        /// <summary>
        /// Builds a default file name from the window title and today's date, lets the user choose
        /// a path and format, then exports oBrowse through GridViewExporter only when the dialog
        /// returns true with a non-empty name.
        /// </summary>
        private void ExportToExcel ()
        {
            var saveFileDialog1 = new SaveFileDialog();
            // After Cat_Dau, characters that cannot appear in file names are replaced: a result
            // such as A:B/C.D becomes A_B_C_D, and double quotes also become underscores.
            var sFileName = SysFunc.Cat_Dau(frmBrw.Title.Trim()).Replace(':', '_').Replace('/', '_');
            sFileName = sFileName.Replace('\"', '_').Replace(".", "_");
            // The date uses the current culture's short pattern with '/' swapped for '-'; for a
            // dd/MM/yyyy pattern the name ends in " (dd-MM-yyyy)".
            sFileName = sFileName + " (" + DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
            saveFileDialog1.FileName = sFileName;
            // More than 65536 rows or 256 columns exceeds the classic .xls sheet size, so only the
            // .xlsx format is offered; smaller views may choose either format.
            if ((frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256)
                saveFileDialog1.Filter = "Excel 2007|*.xlsx";
            else saveFileDialog1.Filter = @"Excel 2003|*.xls|Excel 2007|*.xlsx";
            saveFileDialog1.Title = "Save a file";
            if (saveFileDialog1.ValidateNames == false)
                saveFileDialog1.FileName = "";
            var res = saveFileDialog1.ShowDialog();
            if (res == true)
            {
                if (!string.IsNullOrEmpty(saveFileDialog1.FileName))
                {
                    var Exporter = new GridViewExporter();
                    Exporter.Export(frmBrw.oBrowse, saveFileDialog1.FileName, false);
                }
            }
        }
        #endregion

        #region "TDMH - 19:30 04/06/2009 - Thêm mới"
        /// <summary>
        /// Thêm tổng cho trường hiện tại
        /// </summary>
        /// <param name="fieldName"></param>
        public void AddTotalSummary (string[] fieldNames, String stringFormat, SummaryCalculator kindSum)
        {
            // Adds one live summary per field, all with the same format and calculator; an empty
            // array adds nothing, and repeated calls add more definitions rather than replacing
            // earlier ones.
            for (int zz = 0; zz < fieldNames.Length; zz++)
                frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition
                {
                    SourceFieldName = fieldNames[zz],
                    StringFormat = stringFormat,
                    Calculator = kindSum
                });
        }

        /// <summary>
        /// Thêm tổng cho trường hiện tại ( Filter là mảng string có kích thước = kích thước mảng FieldNames hoặc kích thước mảng bằng 0 (Áp dụng cho chung) )
        /// </summary>
        /// <param name="fieldNames"></param>
        /// <param name="filter">Mảng field điều kiện</param>
        /// <param name="kindSum"></param>
        /// <param name="filter"></param>
        public void AddTotalSummary (string[] fieldNames, String stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            // Precomputes each total from the grid's bound DataView and shows the result as fixed
            // text. Nothing is added when the grid has no DataView yet or when the filter count
            // neither matches the field count nor equals one. Example: fields {A, B} with filter
            // {"X > 0"} use that filter for both fields, while three filters for two fields add
            // nothing.
            if (DataGrid.DataSource != null)
            {
                if ((fieldNames.Length == filter.Length) || (filter.Length == 1))
                {
                    // ToTable copies the rows the view currently exposes, so the view's row filter
                    // and sort apply before Compute adds its own filter expression.
                    DataView dtv = DataGrid.DataSource as DataView;
                    for (int zz = 0; zz < fieldNames.Length; zz++)
                    {
                        string filterK = string.Empty;
                        if (filter.Length == 1)
                            filterK = filter[0];
                        else
                            filterK = filter[zz];
                        string val = string.Empty;
                        // Chosen by calculator name only. For an unknown name val stays empty, and
                        // a summary with empty text is still added for that field.
                        switch (kindSum.Name)
                        {
                            case "Sum":
                                val = FormatComputed(dtv.ToTable().Compute("Sum(" + fieldNames[zz] + ")", filterK), stringFormat);
                                break;
                            case "Average":
                                val = FormatComputed(dtv.ToTable().Compute("Avg(" + fieldNames[zz] + ")", filterK), stringFormat);
                                break;
                            case "Count":
                                // Count never returns DBNull, so it is formatted directly; for
                                // example, zero matching rows with format "N0" gives "0".
                                val = Convert.ToDouble(dtv.ToTable().Compute("Count(" + fieldNames[zz] + ")", filterK)).ToString(stringFormat);
                                break;
                            case "Maximum":
                                val = FormatComputed(dtv.ToTable().Compute("Max(" + fieldNames[zz] + ")", filterK), stringFormat);
                                break;
                            case "Minimum":
                                val = FormatComputed(dtv.ToTable().Compute("Min(" + fieldNames[zz] + ")", filterK), stringFormat);
                                break;
                            default:
                                break;
                        }
                        // The computed text is stored as StringFormat and paired with
                        // ValueSummaryCalculator, so the grid shows the value fixed at this
                        // moment; it does not update when the rows change.
                        frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition
                        {
                            SourceFieldName = fieldNames[zz],
                            StringFormat = val,
                            Calculator = new ValueSummaryCalculator()
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Sum, Avg, Max and Min over zero matching rows give DBNull, which becomes an empty
        /// string; other results are converted to double, so Sum over 1.5 and 2.5 with "N2" gives
        /// 4.00 in the current culture's notation.
        /// </summary>
        private static string FormatComputed (object computed, string stringFormat)
        {
            if (computed == null || computed == DBNull.Value)
                return string.Empty;
            return Convert.ToDouble(computed).ToString(stringFormat);
        }

        /// <summary>
        /// Thêm tổng cho trường hiện tại ( Value là string[]) : Chỉ cho hiển thị
        /// </summary>
        /// <param name="fieldNames"></param>
        /// <param name="value">Mảng các giá trị ( kich thước = kích thước mảng fieldnames hoặc kích thước mảng = 1 => Áp dụng cho chung)</param>
        public void AddValueSummary (string[] fieldNames, string[] value)
        {
            // A single value is applied to every field: fields {A, B, C} with value {"-"} put "-"
            // under all three. Mismatched lengths add nothing. Like the other overloads, each call
            // adds new definitions to the first field layout of oBrowse.
            if ((fieldNames.Length == value.Length) || (value.Length == 1))
            {
                for (int zz = 0; zz < fieldNames.Length; zz++)
                {
                    string val = string.Empty;
                    if (value.Length == 1)
                        val = value[0];
                    else
                        val = value[zz];
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new SummaryDefinition
                    {
                        SourceFieldName = fieldNames[zz],
                        StringFormat = val,
                        Calculator = new ValueSummaryCalculator()
                    });
                }
            }
        }
        #endregion
    }
}
#endregion
