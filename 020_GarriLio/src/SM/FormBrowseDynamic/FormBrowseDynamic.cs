/*
 * Wraps a FrmBrowse window around a XamDataGrid whose columns, summaries, sorting and grouping
 * come from a browse string (BrowseFields) read from the dynamicreport table, and turns keyboard,
 * mouse and toolbar input into events for the owning screen. InitComponents, or the three-argument
 * constructor, picks the template for the procedure, language and user, keeps its select, join and
 * browse strings, and adds a column button and a template button to the toolbar. The owner
 * subscribes to the key events and ReloadDataSource, gives the grid a DataView, then calls
 * ShowDialog, which builds the field layout from BrowseFields and that view's table. When a
 * template or column choice changes, ReLoadTemplate asks the owner to requery through
 * ReloadDataSource, rebuilds the layout and then raises LoadTemplate. PreviewKeyDown handles Ctrl
 * combinations and sets flags that KeyUp reads before it raises the plain F-key events.
 */
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Helpers;
using DalnoLio;
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Data;
using System.IO;
using System.Drawing;
using System.Threading;
using Infragistics.Windows.Themes;
using Infragistics.Windows.Controls;
using ExMessageBox = DalnoLio.ExMessageBox;
using Microsoft.Win32;
using static DalnoLio.Sys;
using ZalsaNex;
using Window = System.Windows.Window;
using Data = DalnoLio.Sys.Data;
using GarviDor;
using Sql = DalnoLio.Sql;

namespace GarriLio.SM.FormBrowseDynamic
{
    public class FormBrowseDynamic
    {
        #region Event Delegate
        /// <summary>
        /// Every key delegate has the same (sender, EventArgs) shape; the separate types only label
        /// which key an event belongs to.
        /// </summary>
        public delegate void Form_Loaded(object sender, EventArgs e);

        public delegate void GridKeyUp_All(object sender, EventArgs e);

        public delegate void GridKeyUp_CTRL_R(object sender, EventArgs e);

        public delegate void GridKeyUp_Esc(object sender, EventArgs e);

        public delegate void GridKeyUp_F1(object sender, EventArgs e);

        public delegate void GridKeyUp_F10(object sender, EventArgs e);

        public delegate void GridKeyUp_F11(object sender, EventArgs e);

        public delegate void GridKeyUp_F12(object sender, EventArgs e);

        public delegate void GridKeyUp_F2(object sender, EventArgs e);

        public delegate void GridKeyUp_F3(object sender, EventArgs e);

        public delegate void GridKeyUp_F4(object sender, EventArgs e);
        public delegate void GridKeyUp_F5(object sender, EventArgs e);

        public delegate void GridKeyUp_F6(object sender, EventArgs e);

        public delegate void GridKeyUp_F7(object sender, EventArgs e);

        public delegate void GridKeyUp_F8(object sender, EventArgs e);

        public delegate void GridKeyUp_F9(object sender, EventArgs e);

        /// <summary>
        /// Handlers receive the browse string, the select column list and the join clause that
        /// together describe one template.
        /// </summary>
        public delegate void GridLoadTemplate(string vbrowse, string select, string join);
        public delegate void GridReLoadDataSource(string vbrowse, string select, string join);
        #endregion
        /// <summary>
        /// Set by PreviewKeyDown whenever a Ctrl combination it knows was pressed, and cleared at
        /// the end of KeyUp. While it is set, KeyUp does not raise the plain F5, F6, F10 or F12
        /// events, so Ctrl+F5 does not also fire F5.
        /// </summary>
        bool IsCtrlKey = false;
        /// <summary>
        /// Static, so every instance shares it and the most recent InitComponents or
        /// UpdateSumaryFields call sets it; ReloadBrowse falls back to it only when the
        /// per-instance myProcedure is null.
        /// </summary>
        public static string procedure = "";
        public static string ten_bang = "";
        public static string nhom_mau="";
        /// <summary>
        /// Static; btnTemplate_Click sets it to the id returned by the template dialog.
        /// </summary>
        public static string idtemplate = "";
        /// <summary>
        /// Per-instance copies of the procedure and nhom_mau values, so ReloadBrowse queries with
        /// this browse's own values even after another instance has overwritten the static fields.
        /// </summary>
        string myProcedure;
        string myNhomMau;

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
        public event GridKeyUp_CTRL_R CTRL_R;
        /// <summary>
        /// The Ctrl events reuse the GridKeyUp_CTRL_R delegate type. They are raised from
        /// PreviewKeyDown, not from KeyUp.
        /// </summary>
        public event GridKeyUp_CTRL_R CTRL_F5;
        public event GridKeyUp_CTRL_R CTRL_F6;
        public event GridKeyUp_CTRL_R CTRL_F10;
        public event GridKeyUp_CTRL_R CTRL_F12;
        public event GridKeyUp_CTRL_R CTRL_L;
        /// <summary>
        /// When a handler is attached, KeyUp raises only this event and returns before the per-key
        /// switch, so none of the single-key events fire.
        /// </summary>
        public event GridKeyUp_All KeyUp_All;

        public FrmBrowse frmBrw = new FrmBrowse();
        /// <summary>
        /// Read in frmBrw_Loaded and on single-click drill down, so it must be set before the
        /// window loads to control whether F3 gets the voucher drill-down handler.
        /// </summary>
        public bool AllowModifyVoucher = true;
        /// <summary>
        /// Set on every PreviewKeyDown in this window and cleared on KeyUp. F3 fires only when the
        /// key also went down here, so a key released after it was pressed in another window does
        /// not open an edit.
        /// </summary>
        public bool KeyDownMe = false;
        /// <summary>
        /// Select column list and join clause of the current template, loaded from the select_cols
        /// and join_clauses columns. They are passed to ReloadDataSource and LoadTemplate so the
        /// owner can requery.
        /// </summary>
        public string SelectedFields = "";
        public string JoinClause = "";

        public event GridLoadTemplate LoadTemplate=null;
        public event GridReLoadDataSource ReloadDataSource = null;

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
                return frmBrw.GrdBrowse;
            }
        }
        /// <summary>
        /// Returns null when the grid's data source is not a DataView; InitFormBrowse then does
        /// nothing. Setting it replaces the grid's data source, which raises DataSourceChanged and
        /// refreshes the edit and detail buttons.
        /// </summary>
        public DataView ObrowseView
        {
            get
            {
                if (frmBrw.GrdBrowse.DataSource is DataView)
                    return (frmBrw.GrdBrowse.DataSource as DataView);
                else
                    return null;
            }
            set
            {
                frmBrw.GrdBrowse.DataSource = value;
            }
        }

        protected string _fields { get; set; }

        /// <summary>
        /// Browse string: fields separated by ';', and each field's parts separated by ':'. The
        /// first part is the field name; later parts hold a numeric width and tokens such as S,
        /// AVERAGE, MAX, MIN, COUNT, ORDER and GROUP=n, as rebuilt in btnTemplate_Click.
        /// </summary>
        public string BrowseFields
        {
            get { return _fields; }
            set { _fields = value; }
        }

        /// <summary>
        /// When false (the default), each new DataView is passed to BrowseHelper.UpdateVisibleMaNt0
        /// in GrdBrowse_DataSourceChanged.
        /// </summary>
        public bool VisibleMaNt0 { get; set; }
        /// <summary>
        /// Only wires the window and grid events; no template is read and no toolbar buttons are
        /// added until InitComponents is called.
        /// </summary>
        public FormBrowseDynamic()
        {
            VisibleMaNt0 = false;
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.Unloaded += new RoutedEventHandler(frmBrw_Unloaded);
            frmBrw.GrdBrowse.DataSourceChanged += new BasicGridView.ExEvent(GrdBrowse_DataSourceChanged);
            frmBrw.KeyUp += new KeyEventHandler(GrdBrowse_KeyUp);
            frmBrw.PreviewKeyDown +=new KeyEventHandler(frmBrw_PreviewKeyDown);
            frmBrw.GrdBrowse.MouseDoubleClick += new MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            frmBrw.GrdBrowse.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(GrdBrowse_PreviewMouseLeftButtonUp);
        }
        public FormBrowseDynamic(string _procedure, string _ten_bang) : this(_procedure ,_ten_bang ,"") { }

        public FormBrowseDynamic(string _procedure, string _ten_bang, string _nhom_mau)
        {
            VisibleMaNt0 = false;
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.Unloaded += new RoutedEventHandler(frmBrw_Unloaded);
            frmBrw.GrdBrowse.DataSourceChanged += new BasicGridView.ExEvent(GrdBrowse_DataSourceChanged);
            frmBrw.KeyUp += new KeyEventHandler(GrdBrowse_KeyUp);
            frmBrw.PreviewKeyDown += new KeyEventHandler(frmBrw_PreviewKeyDown);
            frmBrw.GrdBrowse.MouseDoubleClick += new MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            frmBrw.GrdBrowse.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(GrdBrowse_PreviewMouseLeftButtonUp);
            InitComponents(_procedure, _ten_bang, _nhom_mau);
        }
        public void InitComponents(string _procedure, string _ten_bang)
        {
            InitComponents(_procedure, _ten_bang, "");

        }
        /// <summary>
        /// Stores the identifiers in both the static and the per-instance fields, queries the
        /// matching template and loads its select, join and browse strings. If no row matches, the
        /// three strings keep their earlier values, and BrowseFields stays null on a fresh
        /// instance.
        /// </summary>
        public void InitComponents(string _procedure, string _ten_bang, string _nhom_mau)
        {
            procedure = _procedure;
            ten_bang = _ten_bang;
            nhom_mau = _nhom_mau;
            myProcedure = _procedure;
            myNhomMau = _nhom_mau;


            // TOP 1 returns a single template. ORDER BY ISNULL(b.id, -1) DESC puts templates that
            // have a dmbcuser row for the user first, then templates with a higher [default].
            // Example: template 3 with default 1 and no user row scores -1, while template 5 with
            // default 0 and a user row scores 5, so template 5 is chosen. The @procedure and @user
            // values are matched with LIKE, so '%' or '_' in them act as wildcards.
            string sql = "select TOP 1 a.* from dynamicreport a LEFT JOIN dmbcuser b ON a.[procedure] = b.ma_file AND a.id = b.id" +
                "\tAND b.user_name LIKE @user where a.[procedure] LIKE @procedure AND (ISNULL(a.nhom_mau, '') = '' OR dbo.ListExist(@Nhom_mau, a.nhom_mau, ';') = 1) AND a.lan = @lan ORDER BY ISNULL(b.id, -1) DESC, [default] DESC";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = procedure;
            cmd.Parameters.Add("@lan", SqlDbType.NVarChar).Value = StartupBase.M_LAN;
            cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = User.M_User_Name;
            cmd.Parameters.Add("@Nhom_mau", SqlDbType.NVarChar).Value = nhom_mau;

            DataTable dt = Sql.ExcuteReader(cmd).Tables[0];

            if (dt.Rows.Count >= 1)
            {
                int index = 0;
                DataRow row = dt.Rows[0];

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (Convert.ToInt16(row["default"]) == 0)
                        index = i;

                }
                // Always reads the first row; with TOP 1 there is at most one.
                SelectedFields = row["select_cols"].ToString();
                JoinClause = row["join_clauses"].ToString();
                BrowseFields = row["browse"].ToString();

            }

            // Buttons are inserted only when the toolbar has a tbReport element. Inserting at
            // index 4 and then 5 requires at least four existing items, or Insert throws.
            var toolBar = frmBrw.ToolBar.FindName("tbReport") as ToolBar;

            if (toolBar != null)
            {
                ToolBarButton buttonCol = new ToolBarButton
                {
                    Text = StartupBase.M_LAN.Equals("V") ? "Chọn cột" : "Select columns",
                    Name = "btnSelectCol",
                    ImagePath = "Images\\PreView.png",
                    BorderBrush = null
                };
                // The column-chooser button opens FrmSelectColumn through btnF11_Click; the
                // template button opens the template manager.
                buttonCol.Click += btnF11_Click;
                toolBar.Items.Insert(4, buttonCol);


                ToolBarButton buttonTemp = new ToolBarButton
                {
                    Text = StartupBase.M_LAN.Equals("V") ? "Mẫu" : "Select template",
                    Name = "btnTemplate",
                    ImagePath = "Images\\Copy.png",
                    BorderBrush = null
                };
                buttonTemp.Click += btnTemplate_Click;
                toolBar.Items.Insert(5, buttonTemp);
            }
        }


        /// <summary>
        /// Repeats the template query with the per-instance procedure and nhom_mau and pushes the
        /// result through ReLoadTemplate. When nothing matches, it reloads with the current select,
        /// join and browse strings instead.
        /// </summary>
        public void ReloadBrowse()
        {
            string sql = "select TOP 1 a.* from dynamicreport a LEFT JOIN dmbcuser b ON a.[procedure] = b.ma_file AND a.id = b.id" +
                "\tAND b.user_name LIKE @user where a.[procedure] LIKE @procedure AND (ISNULL(a.nhom_mau, '') = '' OR dbo.ListExist(@Nhom_mau, a.nhom_mau, ';') = 1) AND a.lan = @lan ORDER BY ISNULL(b.id, -1) DESC, [default] DESC";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = myProcedure ?? procedure;
            cmd.Parameters.Add("@lan", SqlDbType.NVarChar).Value = StartupBase.M_LAN;
            cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = User.M_User_Name;
            cmd.Parameters.Add("@Nhom_mau", SqlDbType.NVarChar).Value = myNhomMau ?? nhom_mau;

            DataTable dt = Sql.ExcuteReader(cmd).Tables[0];

            var _select = SelectedFields;
            var _join = JoinClause;
            var _vbrowse = BrowseFields;

            if (dt.Rows.Count >= 1)
            {
                DataRow row = dt.Rows[0];

                _select = row["select_cols"].ToString();
                _join = row["join_clauses"].ToString();
                _vbrowse = row["browse"].ToString();
            }

            ReLoadTemplate(_vbrowse, _select, _join);

            // Edit is enabled only when an F3 handler exists and the grid has records; Detail
            // follows the same rule with F5. The rule is repeated wherever the records or handlers
            // can change.
            btnEdit.IsEnabled = (F3 != null && (frmBrw.GrdBrowse.Records.Count > 0));
            btnDetail.IsEnabled = (F5 != null && (frmBrw.GrdBrowse.Records.Count > 0));
        }


        /// <summary>
        /// Runs on every data source change, so button states and the UpdateVisibleMaNt0 adjustment
        /// follow each requery.
        /// </summary>
        void GrdBrowse_DataSourceChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            btnEdit.IsEnabled = (F3 != null && (frmBrw.GrdBrowse.Records.Count > 0));
            btnDetail.IsEnabled = (F5 != null && (frmBrw.GrdBrowse.Records.Count > 0));
            if(!VisibleMaNt0)
                BrowseHelper.UpdateVisibleMaNt0(frmBrw.GrdBrowse.DataSource as DataView);
        }
        #region btnEdit
        Button _btnEdit =null;
        /// <summary>
        /// Finds btnEdit in the toolbar on first use and caches it. A failed lookup leaves the
        /// cache null, so it is retried next time, and setting IsEnabled on the missing button
        /// throws.
        /// </summary>
        Button btnEdit
        {
            get
            {
                if (_btnEdit != null) return _btnEdit;
                _btnEdit = frmBrw.ToolBar.FindName("btnEdit") as Button;
                return _btnEdit;
            }
        }
        #endregion

        #region btnDetail
        Button _btnDetail = null;
        Button btnDetail
        {
            get
            {
                if (_btnDetail != null) return _btnDetail;
                _btnDetail = frmBrw.ToolBar.FindName("btnDetail") as Button;
                return _btnDetail;
            }
        }
        #endregion
        /// <summary>
        /// Expects the grid's data source to be a DataView by now, because its Table is read
        /// without a null check. Handlers for F3, F5, F7, F11, CTRL_R and CTRL_L must be attached
        /// before load, since the matching toolbar buttons are disabled when none exists.
        /// </summary>
        void frmBrw_Loaded(object sender, RoutedEventArgs e)
        {
            BrowseHelper.LoadedBrowse(frmBrw.oBrowse);
            if (BrowseHelper.CanDrillDown((frmBrw.GrdBrowse.DataSource as DataView).Table))
            {
                // Adds a voucher drill down as an F3 handler only for drillable tables and when
                // vouchers may be modified; this also makes btnEdit enabled below.
                if (AllowModifyVoucher)
                    F3 += (s, a) =>
                    {
                        BrowseHelper.DrillDownVoucher(frmBrw.oBrowse);
                    };
            }


            btnEdit.IsEnabled = (F3 != null && (frmBrw.GrdBrowse.Records.Count > 0));
            btnDetail.IsEnabled = (F5 != null && (frmBrw.GrdBrowse.Records.Count > 0));

            if (F7 == null)
                (frmBrw.ToolBar.FindName("btnPrint") as Button).IsEnabled = false;

            if (F11 == null)
                (frmBrw.ToolBar.FindName("btnOption") as Button).IsEnabled = false;

            if (CTRL_R == null)
                (frmBrw.ToolBar.FindName("btnRefresh") as Button).IsEnabled = false;

            if (CTRL_L == null)
                (frmBrw.ToolBar.FindName("btnFilter") as Button).IsEnabled = false;

            // Raised after button states are set but before the sort/group setup, so the owner's
            // handler still sees the grid before SortGroupDataGrid runs.
            if (FormBrowse_Loaded != null)
            {
                RoutedEventArgs f = new RoutedEventArgs();
                FormBrowse_Loaded(sender, f);
            }

            SysFunc.SortGroupDataGrid(frmBrw.GrdBrowse);

            (DataGrid.FieldLayoutSettings).AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            (DataGrid.FieldSettings).AllowFixing = AllowFieldFixing.Near;

            frmBrw.ChangeLanguage();
            // Queued at Background priority so the active record is chosen after the grid has
            // processed its pending layout work.
            frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
            }));
        }

        /// <summary>
        /// Detaches this wrapper's window and mouse handlers, then clears frmBrw once the
        /// dispatcher is idle. After that, any member that reaches frmBrw throws, so an instance
        /// cannot be shown again after its window unloads.
        /// </summary>
        void frmBrw_Unloaded(object sender, RoutedEventArgs e)
        {
            frmBrw.Loaded -= new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.Unloaded -= new RoutedEventHandler(frmBrw_Unloaded);

            frmBrw.PreviewKeyDown -= new KeyEventHandler(frmBrw_PreviewKeyDown);
            frmBrw.GrdBrowse.MouseDoubleClick -= new MouseButtonEventHandler(GrdBrowse_MouseDoubleClick);
            frmBrw.GrdBrowse.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(GrdBrowse_PreviewMouseLeftButtonUp);
            frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                frmBrw = null;
            }));
        }
        /// <summary>
        /// Single-click drill down applies only when DrillDownType is "1", voucher changes are
        /// allowed, and the click landed on a control BrowseHelper accepts. Clicks with ClickCount
        /// above 1 are left to GrdBrowse_MouseDoubleClick.
        /// </summary>
        void GrdBrowse_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1)
                    return;
                if (!AllowModifyVoucher)
                    return;

                if (BrowseHelper.DrillDownType != "1")
                    return;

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
        /// Double-click drill down is the path for every DrillDownType other than "1"; it still
        /// requires a control that BrowseHelper accepts. Errors are logged instead of being thrown
        /// to the grid.
        /// </summary>
        void GrdBrowse_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (BrowseHelper.DrillDownType == "1")
                    return;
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
        /// Holds the cell area style that was in place before SetRowColorByTag2 last ran, so
        /// RemoveSetRowColor can restore it.
        /// </summary>
        public Style defaultDataRecordCellAreaStyle;
        /// <summary>
        /// Uses the default green RGB(0,128,64) and normal weight; the coloring itself is done by
        /// BrowseHelper.SetRowColorByTag.
        /// </summary>
        public void SetRowColorByTag(string ColumnTag, string ArrValue)
        {
            SetRowColorByTag(ColumnTag, ArrValue, System.Windows.Media.Color.FromRgb(0, 128, 64));
        }

        public void SetRowColorByTag(string ColumnTag, string ArrValue, System.Windows.Media.Color color)
        {
            SetRowColorByTag(ColumnTag, ArrValue, color, false);
        }
        public void SetRowColorByTag(string ColumnTag, string ArrValue, System.Windows.Media.Color color, bool IsBold)
        {
            BrowseHelper.SetRowColorByTag(frmBrw.oBrowse, ColumnTag, ArrValue, color, IsBold);

        }


        public void SetRowColorByTag2(string ColumnTag, string ArrValue)
        {
            SetRowColorByTag2(ColumnTag, ArrValue, System.Windows.Media.Color.FromRgb(224, 242, 224));
        }

        /// <summary>
        /// Replaces the record cell area style with one whose background changes when every
        /// column/value pair matches. Example: ColumnTag "status;kind" and ArrValue "1;A" color
        /// only rows whose status is 1 and whose kind is A. Each call replaces the coloring from
        /// the previous call.
        /// </summary>
        public void SetRowColorByTag2(string ColumnTag, string ArrValue, System.Windows.Media.Color color)
        {
            // A second call saves the first call's custom style here, so RemoveSetRowColor then
            // restores that style rather than the original.
            defaultDataRecordCellAreaStyle = frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle;
            
            var StyleForOddRecords = new Style(typeof(Infragistics.Windows.DataPresenter.DataRecordCellArea));

            // With no style to inherit, the new style is based on the theme's DataRecordCellArea
            // style so the cells keep their normal look.
            if (defaultDataRecordCellAreaStyle == null)
                StyleForOddRecords.BasedOn = DataPresenterResourceSet<Infragistics.Windows.Themes.DataPresenterOffice2k7Blue.Locator>.DataRecordCellArea;
            else
                StyleForOddRecords.BasedOn = defaultDataRecordCellAreaStyle;

            string[] lstColumnTag = ColumnTag.Split(';');
            string[] lstArrValue = ArrValue.Split(';');
            var trigger = new MultiDataTrigger();
            // Loops over the values and reads the column with the same index, so ColumnTag needs
            // at least as many ';' entries as ArrValue or the index runs out of range.
            for (int i = 0; i < lstArrValue.Length; i++)
            {
                // Binds from the cell area itself through Record.DataItem to the named column of
                // the row's data item.
                var binding = new Binding("Record.DataItem." + lstColumnTag[i]);
                binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
                Condition condition = new Condition(binding, lstArrValue[i]);
                trigger.Conditions.Add(condition);
            }
           
            var setter = new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush(color));
            trigger.Setters.Add(setter);
            StyleForOddRecords.Triggers.Add(trigger);

            try
            {
                frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle = StyleForOddRecords;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Restores the style saved by SetRowColorByTag2; if that method was never called, the
        /// saved style is null and the custom cell area style is cleared.
        /// </summary>
        public void RemoveSetRowColor()
        {
            frmBrw.oBrowse.FieldLayoutSettings.DataRecordCellAreaStyle = defaultDataRecordCellAreaStyle;
        }

        /// <summary>
        /// Ctrl combinations are caught here, before the grid handles the key. An event is raised
        /// and the key marked handled only when a subscriber exists, but IsCtrlKey is set either
        /// way so KeyUp skips the plain F-key event.
        /// </summary>
        void frmBrw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            KeyDownMe = true;
            // Ctrl+P raises F7, the same event as the F7 key and the print button.
            if (e.Key == Key.P && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (F7 != null)
                {
                    EventArgs f = new EventArgs();
                    F7(this, f);
                    e.Handled = true;
                }

                IsCtrlKey = true;
            }
            if (e.Key == Key.F5 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F5 != null)
                {
                    EventArgs f = new EventArgs();
                    CTRL_F5(this, f);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            if (e.Key == Key.F6 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F6 != null)
                {
                    EventArgs f = new EventArgs();
                    CTRL_F6(this, f);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            if (e.Key == Key.F10 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F10 != null)
                {
                    EventArgs f = new EventArgs();
                    CTRL_F10(this, f);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }

            if (e.Key == Key.F12 && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (CTRL_F12 != null)
                {
                    EventArgs f = new EventArgs();
                    CTRL_F12(this, f);
                    e.Handled = true;
                }
                IsCtrlKey = true;
            }


            // Ctrl+S and Ctrl+E both open the Excel export.
            if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                ExportToExcel();

            }


            if (e.Key == Key.L && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs f = new EventArgs();
                // With no CTRL_L subscriber the method returns here, and the checks further down
                // do not run for this key.
                if (CTRL_L == null) return;
                DataGrid.ActiveCell = null;
                CTRL_L(this, f);

            }

            // Before the owner refreshes, Ctrl+R clears sorting and removes the group header style
            // so the rebuilt view starts unsorted and ungrouped. The active record is set again
            // only if the refreshed grid has records.
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs f = new EventArgs();
                if (CTRL_R == null) return;
                DataGrid.FieldLayouts[0].SortedFields.Clear();

                // The header style is compared by reference with the StyleHeaderPrefixAreaForGroup
                // resource; FindResource throws if that resource cannot be found.
                if (DataGrid.FieldLayoutSettings.HeaderPrefixAreaStyle == (Style)DataGrid.FindResource("StyleHeaderPrefixAreaForGroup"))
                    DataGrid.FieldLayoutSettings.HeaderPrefixAreaStyle = null;

                CTRL_R(this, f);
                frmBrw.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (frmBrw.oBrowse.Records.Count > 0)
                    {
                        BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);

              
                IsCtrlKey = true;


                // Queued at Background priority on the current dispatcher so it runs after the
                // refresh work queued above.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => { EvbeVel.Report.Properties.Update(); }), System.Windows.Threading.DispatcherPriority.Background);
            }
            if (e.Key == Key.E && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                ExportToExcel();

            // Reads keyboard state rather than e.Key, so any key going down while Ctrl, Shift and
            // C are held copies the grid text, built from BrowseFields, to the clipboard.
            // Clipboard errors are swallowed.
            if (Keyboard.IsKeyDown(Key.C) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)))
            {
                try
                {
                    Clipboard.SetText(SysFunc.GenerateStringBrowse(DataGrid, BrowseFields), System.Windows.TextDataFormat.Text);
                }
                catch { }

            }
        }

        /// <summary>
        /// Rebuilds the field layout from BrowseFields before the window appears, so the grid's
        /// DataView must already be set; the call blocks until the window closes.
        /// </summary>
        public void ShowDialog()
        {
            InitFormBrowse();
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.ShowDialog();
        }

        /// <summary>
        /// Rebuilds the browse string from the grid's current state before opening the template
        /// manager. Example: field "amount:200:S", shown 180 wide, with a Sum summary and grouped
        /// as the first sort: "200" becomes "180" and "S" becomes " ", giving "amount:180: ".
        /// Removing ": " leaves "amount:180"; then ":S" and ":ORDER:GROUP=0" are appended.
        /// </summary>
        void btnTemplate_Click(object sender, RoutedEventArgs e)
        {
            string[] lstBrowsFields = BrowseFields.Split(';');
            for (int i = 0; i < lstBrowsFields.Length; i++)
            {
                string field = lstBrowsFields[i];
                string[] config = field.Split(':');
                for (int j = 0; j < config.Length; j++)
                {
                    string fieldConfig = config[j];
                    Decimal value = -1;
                    // Any numeric part is taken as a width and replaced with the column's current
                    // resolved width rounded to 0 places.
                    if (Decimal.TryParse(fieldConfig, out value))
                    {
                        config[j] = SysFunc.Round(frmBrw.oBrowse.FieldLayouts[0].Fields[config[0]].CellWidthResolved, 0).ToString();
                    }
                    else if (config[j].Equals("S") || config[j].Equals("AVERAGE") || config[j].Equals("MAX") || config[j].Equals("MIN") || config[j].Equals("COUNT") || config[j].Contains("ORDER") || config[j].Contains("GROUP="))
                    {
                        // Summary and sort tokens are blanked so they can be removed by the ": "
                        // replace below and written again from the grid's live summaries and
                        // sorting.
                        config[j] = " ";
                    }
                }
                field = string.Join(":", config, 0, config.Length);
                field = field.Replace(": ", "");
                string sum = "";
                foreach (var item in frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions)
                {
                    // A field that still carries an ":S=" part keeps it, and no summary token is
                    // added.
                    if (item.SourceFieldName == config[0] && !field.Contains(":S="))
                    {
                        if (item.Calculator == SummaryCalculator.Sum)
                            sum += ":S";
                        else if (item.Calculator == SummaryCalculator.Average)
                            sum += ":AVERAGE";
                        else if (item.Calculator == SummaryCalculator.Maximum)
                            sum += ":MAX";
                        else if (item.Calculator == SummaryCalculator.Minimum)
                            sum += ":MIN";
                        else if (item.Calculator == SummaryCalculator.Count)
                            sum += ":COUNT";
                    }
                }
                field += sum;
                string orderField = "";
                for (int b = 0; b < frmBrw.oBrowse.FieldLayouts[0].SortedFields.Count; b++)
                {
                    var order = frmBrw.oBrowse.FieldLayouts[0].SortedFields[b];
                    if (order.FieldName == config[0])
                    {
                        orderField = ":ORDER";
                        if (order.IsGroupBy)
                            orderField += ":GROUP=" + b;
                        break;
                    }
                }
                field += orderField;
                lstBrowsFields[i] = field;
            }
            string _vbrowse = string.Join(";", lstBrowsFields, 0, lstBrowsFields.Length);

            FormManageTemplateColumns _select = new FormManageTemplateColumns();
            _select._select = SelectedFields;
            _select._join = JoinClause;
            _select._vbrowse = _vbrowse;

            _select.ShowDialog();

            idtemplate = _select._id;
            // An empty browse string from the dialog means nothing was chosen and the current
            // template stays.
            if (!string.IsNullOrEmpty(_select._vbrowse))
            {
                // A different browse string means another template was picked, so the select and
                // join change and the grid is requeried. When the string is unchanged, a save
                // keeps the rebuilt string with the current widths and sorts.
                if (!_vbrowse.Equals(_select._vbrowse))
                {
                    SelectedFields = _select._select;
                    JoinClause = _select._join;
                    ReLoadTemplate(_select._vbrowse, _select._select, _select._join);
                }
                else
                {
                    if (_select.isSave)
                    {
                        BrowseFields = _vbrowse;
                        _select.isSave = false;
                    }
                    else if (_select.isSelectFunction)
                        BrowseFields = _select._vbrowse;
                }
            }

        }

        /// <summary>
        /// Applies the chosen columns only when the dialog reports isOk; cancelling leaves the
        /// select, join and browse strings as they were.
        /// </summary>
        void btnF11_Click(object sender, RoutedEventArgs e)
        {
            FrmSelectColumn SelectColumn = new FrmSelectColumn();
            SelectColumn.lstColumnUsed = BrowseFields;
            SelectColumn.ShowDialog();

            if (!SelectColumn.isOk) return;
            SelectedFields = SelectColumn._select;
            JoinClause = SelectColumn._join;
            BrowseFields = SelectColumn._vbrowse;

            ReLoadTemplate(SelectColumn._vbrowse, SelectColumn._select, SelectColumn._join);
        }

        /// <summary>
        /// The order matters: BrowseFields is updated first because InitFormBrowse reads it.
        /// ReloadDataSource gives the owner a chance to requery and replace the DataView before the
        /// layout is rebuilt from that view's table. Without a subscriber, the layout is rebuilt
        /// over the old data. LoadTemplate is raised last, on the finished layout.
        /// </summary>
        void ReLoadTemplate(string _vbrowse, string _select, string _join)
        {
            this.BrowseFields = _vbrowse;
            if (ReloadDataSource != null)
                ReloadDataSource(_vbrowse, _select, _join);
            //update lại layout

            InitFormBrowse();

            if (LoadTemplate != null)
                LoadTemplate(_vbrowse, _select, _join);
        }

        /// <summary>
        /// Does nothing when the grid's data source is not a DataView.
        /// </summary>
        public void InitFormBrowse()
        {
            if (ObrowseView != null)
                InitFormBrowse(BrowseFields, ObrowseView.Table);
        }
        /// <summary>
        /// Sets the window language from the current thread culture, replaces the field layouts
        /// with the single layout SysFunc.CreateFieldLayout builds from the browse string and
        /// table, and rebuilds the summaries. Other members read FieldLayouts[0], which relies on
        /// this single layout.
        /// </summary>
        void InitFormBrowse(string strBrowse, DataTable dt)
        {
            frmBrw.Language = XmlLanguage.GetLanguage(Thread.CurrentThread.CurrentCulture.Name);
            frmBrw.GrdBrowse.FieldLayouts.Clear();
            var layout = SysFunc.CreateFieldLayout(frmBrw.GrdBrowse, strBrowse, dt);
            frmBrw.GrdBrowse.FieldLayouts.Add(layout);

            frmBrw.GrdBrowse.FieldLayouts[0].SummaryDefinitions.Clear();
            UpdateSumaryFields();
        }
        /// <summary>
        /// A non-empty procedure updates both the static and the per-instance values and, after
        /// summaries are rebuilt, triggers ReloadBrowse. ReloadBrowse ends in InitFormBrowse, which
        /// calls the parameterless overload with an empty procedure, so that second pass does not
        /// reload again.
        /// </summary>
        public void UpdateSumaryFields(string _procedure)
        {
            if (!string.IsNullOrEmpty(_procedure))
            {
                procedure = _procedure;
                myProcedure = _procedure;
            }

            if (DataGrid.FieldLayoutSettings.HeaderPrefixAreaStyle == (Style)DataGrid.FindResource("StyleHeaderPrefixAreaForGroup"))
                DataGrid.FieldLayoutSettings.HeaderPrefixAreaStyle = null;


            //xóa các field sắp xếp
            DataGrid.FieldLayouts[0].SortedFields.Clear();

            //update summary
            SysFunc.CreateSumFieldList(frmBrw.GrdBrowse, BrowseFields);
            // Summaries were just rebuilt and sorting cleared, so the button states are refreshed
            // against the current record count.
            btnEdit.IsEnabled = (F3 != null && (frmBrw.GrdBrowse.Records.Count > 0));
            btnDetail.IsEnabled = (F5 != null && (frmBrw.GrdBrowse.Records.Count > 0));
            
            if(!String.IsNullOrEmpty(_procedure))
                ReloadBrowse();
        }

        public void UpdateSumaryFields()
        {
            UpdateSumaryFields(String.Empty);
        }

        /// <summary>
        /// Raises the plain key events when the key is released. F3 also requires KeyDownMe, and
        /// F5, F6, F10 and F12 are skipped after a Ctrl combination. Both flags are cleared at the
        /// end, so each key press is considered once.
        /// </summary>
        void GrdBrowse_KeyUp(object sender, KeyEventArgs e)
        {
            if (KeyUp_All != null)
            {
                KeyUp_All(this, new EventArgs());
                KeyDownMe = false;
                return;
            }

            switch (e.Key)
            {
                case Key.Escape:
                    if (Esc != null)
                    {
                        EventArgs a = new EventArgs();
                        Esc(this, a);
                    }
                    break;
                case Key.F1:
                    if (F1 != null)
                    {
                        EventArgs a = new EventArgs();
                        F1(this, a);
                    }
                    break;
                case Key.F2:
                    if (F2 != null)
                    {
                        EventArgs a = new EventArgs();
                        F2(this, a);
                    }
                    break;
                case Key.F3:
                    if (F3 != null && KeyDownMe)
                    {
                        // F3 and F7 are the only cases marked handled, which stops the key from
                        // going on to other handlers.
                        e.Handled = true;
                        EventArgs a = new EventArgs();
                        F3(this, a);
                    }
                    break;
                case Key.F4:
                    if (F4 != null)
                    {
                        EventArgs a = new EventArgs();
                        F4(this, a);
                    }
                    break;
                case Key.F5:
                    if (F5 != null && IsCtrlKey == false)
                    {
                        EventArgs a = new EventArgs();
                        F5(this, a);
                    }
                    break;
                case Key.F6:
                    if (F6 != null && IsCtrlKey == false)
                    {
                        EventArgs a = new EventArgs();
                        F6(this, a);
                    }
                    break;
                case Key.F7:
                    if (F7 != null)
                    {
                        e.Handled = true;
                        EventArgs a = new EventArgs();
                        F7(this, a);
                    }
                    break;
                case Key.F8:
                    if (F8 != null)
                    {
                        EventArgs a = new EventArgs();
                        F8(this, a);
                    }
                    break;
                case Key.F9:
                    if (F9 != null)
                    {
                        EventArgs a = new EventArgs();
                        F9(this, a);
                    }
                    break;
                case Key.F10:
                    if (F10 != null && IsCtrlKey == false)
                    {
                        EventArgs a = new EventArgs();
                        F10(this, a);
                    }
                    break;
                case Key.F11:
                    if (F11 != null)
                    {
                        EventArgs a = new EventArgs();
                        F11(this, a);
                    }
                    break;
                case Key.F12:
                    if (F12 != null && IsCtrlKey == false)
                    {
                        EventArgs a = new EventArgs();
                        F12(this, a);
                    }
                    break;
            }
            IsCtrlKey = false;
            KeyDownMe = false;
        }


        /// <summary>
        /// Builds a default file name from the window title with characters such as ':', '/',
        /// '&lt;', '=', '"' and '.' turned into '_'. SysFunc.Cat_Dau is applied, and the current
        /// date in the culture's short pattern is appended, with '/' replaced by '-'.
        /// </summary>
        private void ExportToExcel()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            string filename = SysFunc.Cat_Dau(frmBrw.Title.Trim().
                Replace(':', '_')
                .Replace('/', '_')
                .Replace('<', '_')
                .Replace('=', '_')
                .Replace('"', '_'));
            filename = filename.Replace('"', '_').Replace(".", "_");
            filename = filename + " (" + DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";
            dlg.FileName = filename;


            // The .xls format holds at most 65536 rows and 256 columns, so larger DataViews can
            // only be saved as .xlsx; smaller ones can use either format.
            if(frmBrw.oBrowse.DataSource is DataView && ((frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256))
            dlg.Filter = "Excel 2007|*.xlsx";
            else
            dlg.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            dlg.Title = "Save a file";
            if (!dlg.ValidateNames)
                dlg.FileName = "";
            if (dlg.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(dlg.FileName))
                {
                    GridViewExporter ex = new GridViewExporter();

                    ex.Export(frmBrw.oBrowse, dlg.FileName, false);
                }
            }
            // The file dialog can change the process's current directory, so it is reset to the
            // application path; the active record is then restored whether or not a file was
            // saved.
            Directory.SetCurrentDirectory(Env.AppPath);
            SetActiveRecord();
        }

      
        /// <summary>
        /// Adds one live summary per field, all using the same calculator and format string.
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, SummaryCalculator kindSum)
        {
            for (int i = 0; i < fieldNames.Length; i++)
                frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition { SourceFieldName = fieldNames[i], StringFormat = stringFormat, Calculator = kindSum });
        }
        /// <summary>
        /// Computes fixed totals once instead of live summaries. filter holds either one expression
        /// shared by all fields or one per field; any other count adds nothing. Example: fieldNames
        /// {"amount"}, filter {"kind='A'"}, "N0" and Sum compute Sum(amount) over rows of kind A.
        /// If nothing matches, the DBNull result becomes 0 formatted as "0".
        /// </summary>
        public void AddTotalSummary(string[] fieldNames, string stringFormat, string[] filter, SummaryCalculator kindSum)
        {
            if ((DataGrid.DataSource != null || ObrowseView != null) 
                && (fieldNames.Length == filter.Length || filter.Length == 1))
            {
                DataView dt = DataGrid.DataSource as DataView;
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string strfilter = string.Empty;
                    if (filter.Length == 1)
                        strfilter = filter[0];
                    else
                        strfilter = filter[i];
                    string result = string.Empty;
                    switch (kindSum.Name)
                    {
                        case "Sum":
                            // Compute runs over dt.ToTable(), a copy of the view's current rows,
                            // so the view's row filter applies. The result does not change if the
                            // data is edited later.
                            if (dt.ToTable().Compute("Sum(" + fieldNames[i] + ")", strfilter) != System.DBNull.Value) result = Convert.ToDouble(dt.ToTable().Compute("Sum(" + fieldNames[i] + ")", strfilter)).ToString(stringFormat);
                            else
                                result = Convert.ToDouble(0).ToString(stringFormat);
                            break;
                        case "Average":
                            if (dt.ToTable().Compute("Avg(" + fieldNames[i] + ")", strfilter) != System.DBNull.Value) result = Convert.ToDouble(dt.ToTable().Compute("Avg(" + fieldNames[i] + ")", strfilter)).ToString(stringFormat);
                            else
                                result = Convert.ToDouble(0).ToString(stringFormat);
                            break;
                        case "Count":
                            if (dt.ToTable().Compute("Count(" + fieldNames[i] + ")", strfilter) != System.DBNull.Value) result = Convert.ToDouble(dt.ToTable().Compute("Count(" + fieldNames[i] + ")", strfilter)).ToString(stringFormat);
                            else
                                result = Convert.ToDouble(0).ToString(stringFormat);
                            break;
                        case "Maximum":
                            if (dt.ToTable().Compute("Max(" + fieldNames[i] + ")", strfilter) != System.DBNull.Value) result = Convert.ToDouble(dt.ToTable().Compute("Max(" + fieldNames[i] + ")", strfilter)).ToString(stringFormat);
                            else
                                result = Convert.ToDouble(0).ToString(stringFormat);
                            break;
                        case "Minimum":
                            if (dt.ToTable().Compute("Min(" + fieldNames[i] + ")", strfilter) != System.DBNull.Value) result = Convert.ToDouble(dt.ToTable().Compute("Min(" + fieldNames[i] + ")", strfilter)).ToString(stringFormat);
                            else
                                result = Convert.ToDouble(0).ToString(stringFormat);
                            break;
                    }
                    // The computed text is stored as the StringFormat of a ValueSummaryCalculator,
                    // so the summary shows that text. A kindSum name not listed in the switch
                    // leaves it empty.
                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition { SourceFieldName = fieldNames[i], StringFormat = result, Calculator = new ValueSummaryCalculator() });
                }
            }
        }

        /// <summary>
        /// Shows fixed values as summaries: value holds one entry for all fields or one per field,
        /// and any other count adds nothing. When the grid field's Tag holds a format string and
        /// the value parses as a decimal, the value is formatted with it. Example: Tag "{0:N2}" and
        /// value "1500" give "1,500.00" under an en-US culture; otherwise the raw text is shown.
        /// </summary>
        public void AddValueSummary(string[] fieldNames, string[] value)
        {

            if ((fieldNames.Length == value.Length || value.Length == 1))
            {
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string strvalue = string.Empty;
                    if (value.Length == 1)
                        strvalue = value[0];
                    else
                        strvalue = value[i];
                    string FormatString = string.Empty;
                    var lstFormatString =
                    frmBrw.oBrowse.FieldLayouts[0].Fields.Where(p => p.Name == fieldNames[i])
                                                        .Select(p => p.Tag).ToList();

                    decimal gtri = 0;

                    frmBrw.oBrowse.FieldLayouts[0].SummaryDefinitions.Add(new ExSummaryDefinition
                    {
                        SourceFieldName = fieldNames[i],
                        StringFormat = lstFormatString.Count == 0 ? strvalue :
                                        lstFormatString[0] == null ? strvalue :
                                        Decimal.TryParse(strvalue, out gtri) ? string.Format(lstFormatString[0].ToString(), gtri) : strvalue,
                        Calculator = new ValueSummaryCalculator()
                    });
                }
            }
        }

        /// <summary>
        /// Refreshes the edit and detail button states and reselects the active record; any error
        /// is logged instead of thrown, so it is safe to call after an export or reload.
        /// </summary>
        public void SetActiveRecord()
        {
            try
            { 
                btnEdit.IsEnabled = (F3 != null && (frmBrw.GrdBrowse.Records.Count > 0));
                btnDetail.IsEnabled = (F5 != null && (frmBrw.GrdBrowse.Records.Count > 0));

                BrowseHelper.SetActiveRecord(frmBrw.GrdBrowse);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
    }
  
}
