/*
 * Provides the command toolbar for list browse screens, routing every button click through one
 * handler. It enables or disables its row-dependent buttons from the NumberRecord dependency
 * property. When the control loads it collapses buttons whose command events have no subscriber.
 * The host must set FrmBrowse and StyleFrmBrowse and attach its event handlers before the Loaded
 * event, because ListToolBar_Loaded casts FrmBrowse into frame, form or form2 by StyleFrmBrowse
 * and tests each event for null once. A click then raises a host event, sends a keystroke, opens
 * another module, or, for the set-value button with no subscriber, runs a bulk SQL UPDATE over the
 * rows matched by the browse filters and refreshes the grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using DalnoLio;
using ZalveMex;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Threading;
using GarriLio.SM.FormBrowse;
using GarriLio.SM.FrameBrowse;
using GarriLio.SM.FormBrowse2;
using GarviDor;
using Infragistics.Windows.DataPresenter;

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for ListToolBar.xaml
    /// </summary>
    public partial class ListToolBar : UserControl
    {
        #region Dependency Properties


        /// <summary>
        /// NumberRecord defaults to -1, so the row buttons count as having no records until the
        /// host sets a count. WPF does not run the change callback for the default value itself, so
        /// the buttons keep their XAML state until NumberRecord is first changed.
        /// </summary>
        public static readonly DependencyProperty NumberRecordProperty =
            DependencyProperty.Register("NumberRecord",
                typeof(int),
                typeof(ListToolBar),
                new PropertyMetadata(-1, OnNumberRecordPropertyChanged));

        /// <summary>
        /// Parameterless delegate shared by all command events; each button's handler raises its
        /// event with no arguments.
        /// </summary>
        public delegate void Execute();
        public event Execute Cm_Xem;
        /// <summary>
        /// From here to Cm_DoiMa, each event is tested for null only in ListToolBar_Loaded, so a
        /// handler attached after loading does not bring its collapsed button back. btnNew raises
        /// Cm_Moi, btnEdit Cm_Sua, btnDelete Cm_Xoa, btnPrint Cm_In, btnCopy Cm_Copy and btnChange
        /// Cm_DoiMa.
        /// </summary>
        public event Execute Cm_Moi;
        public event Execute Cm_Sua;
        public event Execute Cm_Xoa;
        public event Execute Cm_In;
        public event Execute Cm_Copy;
        public event Execute Cm_DoiMa;
        /// <summary>
        /// When Cm_History has no subscriber, btnHistory falls back to
        /// BrowseHelper.ShowHistory(frame), and the button still shows if logging is on for the
        /// list.
        /// </summary>
        public event Execute Cm_History;
        /// <summary>
        /// When Cm_SetValue has no subscriber, btnSetvalue runs the built-in bulk update against
        /// frame.frmBrw instead.
        /// </summary>
        public event Execute Cm_SetValue;

        /// <summary>
        /// Host-supplied browse object, cast with "as" in ListToolBar_Loaded, so an object of the
        /// wrong type leaves the matching field null rather than throwing.
        /// </summary>
        public object FrmBrowse;
        /// <summary>
        /// 1 selects FrameBrowse, 2 FormBrowse and 3 FormBrowse2; any other value leaves frame,
        /// form and form2 null and hides btnSetting. Several click branches test for 1 before
        /// reading frame.
        /// </summary>
        public int StyleFrmBrowse;

        /// <summary>
        /// Set only when StyleFrmBrowse is 1; the edit, delete, setting, history and set-value
        /// branches of the click handler read it.
        /// </summary>
        public FrameBrowse frame;
        public FormBrowse form;
        public FormBrowse2 form2;

        /// <summary>
        /// CLR wrapper over NumberRecordProperty; setting it runs OnNumberRecordPropertyChanged
        /// when the value changes.
        /// </summary>
        public int NumberRecord
        {
            get { return (int)GetValue(NumberRecordProperty); }
            set { SetValue(NumberRecordProperty, value); }
        }

        /// <summary>
        /// Any positive count enables the seven row-dependent buttons; zero or a negative count
        /// disables them. For example, NumberRecord = 3 enables btnEdit, while 0 after the list
        /// empties disables it. Buttons such as btnNew and btnExport are untouched. Each of the
        /// seven names must resolve to a Button in the XAML.
        /// </summary>
        private static void OnNumberRecordPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            ListToolBar Temp = (ListToolBar)dependencyObject;

            if (Temp.NumberRecord > 0)
            {
                (Temp.FindName("btnEdit") as Button).IsEnabled = true;
                (Temp.FindName("btnDelete") as Button).IsEnabled = true;
                (Temp.FindName("btnCopy") as Button).IsEnabled = true;
                (Temp.FindName("btnView") as Button).IsEnabled = true;
                (Temp.FindName("btnChange") as Button).IsEnabled = true;
                (Temp.FindName("btnPrint") as Button).IsEnabled = true;
                (Temp.FindName("btnSetvalue") as Button).IsEnabled = true;
            }
            else
            {
                (Temp.FindName("btnEdit") as Button).IsEnabled = false;
                (Temp.FindName("btnDelete") as Button).IsEnabled = false;
                (Temp.FindName("btnCopy") as Button).IsEnabled = false;
                (Temp.FindName("btnView") as Button).IsEnabled = false;
                (Temp.FindName("btnChange") as Button).IsEnabled = false;
                (Temp.FindName("btnPrint") as Button).IsEnabled = false;
                (Temp.FindName("btnSetvalue") as Button).IsEnabled = false;
            }
        }

        #endregion

        /// <summary>
        /// Registering for Button.ClickEvent on the control itself catches clicks bubbling up from
        /// every Button inside it, so one handler serves the whole toolbar. Setup that depends on
        /// host properties waits for Loaded, because the host sets them after construction.
        /// </summary>
        public ListToolBar()
        {
            InitializeComponent();
            this.AddHandler(Button.ClickEvent, new RoutedEventHandler(ToolBarButton_Click));
            this.Loaded += ListToolBar_Loaded;
        }

        /// <summary>
        /// btnGetChrErr is collapsed first and shown again only for style 1, so every other style
        /// hides it. Loaded can fire again when the control re-enters the visual tree, and this
        /// logic then runs again.
        /// </summary>
        void ListToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            (this.FindName("btnGetChrErr") as Button).Visibility = Visibility.Collapsed;
            if (StyleFrmBrowse == 1)
            {
                frame = this.FrmBrowse as FrameBrowse;
                (this.FindName("btnGetChrErr") as Button).Visibility = Visibility.Visible;
            }
            else if (StyleFrmBrowse == 2)
            {
                form = this.FrmBrowse as FormBrowse;
                btnSetting.Visibility = Visibility.Collapsed; 
            }
            else if (StyleFrmBrowse == 3)
            {
                form2 = this.FrmBrowse as FormBrowse2;
                btnSetting.Visibility = Visibility.Collapsed;
            }
            else
                btnSetting.Visibility = Visibility.Collapsed; 

            #region btnNew
            // These checks only collapse buttons and never make one visible again, so a button
            // hidden once stays hidden for the control's lifetime.
            if (Cm_Moi == null) (this.FindName("btnNew") as Button).Visibility = Visibility.Collapsed;
            #endregion
            #region btnEdit
            if (Cm_Sua == null) (this.FindName("btnEdit") as Button).Visibility = Visibility.Collapsed;
            #endregion

            #region btnDelete
            if (Cm_Xoa == null) (this.FindName("btnDelete") as Button).Visibility = Visibility.Collapsed;
            #endregion

            #region btnPrint
            if (Cm_In == null) (this.FindName("btnPrint") as Button).Visibility = Visibility.Collapsed;
            #endregion

            #region btnCopy
            if (Cm_Copy == null) (this.FindName("btnCopy") as Button).Visibility = Visibility.Collapsed;
            #endregion

            #region btnChange
            if (Cm_DoiMa == null) (this.FindName("btnChange") as Button).Visibility = Visibility.Collapsed;
            #endregion

            #region btnHistory
            // btnHistory stays visible only when a frame with Listinfo exists and either
            // Cm_History has a subscriber or Smdmlog4.LogInfo.IsUseLog returns true for the list's
            // ma_dm.
            if (frame == null || frame.Listinfo == null)
                (this.FindName("btnHistory") as Button).Visibility = Visibility.Collapsed;
            else
            {
                string ma_dm = frame.Listinfo["ma_dm"].ToString();
                if (Cm_History == null && !Smdmlog4.LogInfo.IsUseLog(ma_dm))
                    (this.FindName("btnHistory") as Button).Visibility = Visibility.Collapsed;
            }
            #endregion
        }


        /// <summary>
        /// Uses e.OriginalSource so it reacts to the Button actually clicked, and ignores any
        /// source that is not a Button. Inside the switch, "return" leaves the handler while
        /// "break" only leaves the switch. Any exception is passed to ErrorLog.CatchMessage instead
        /// of propagating.
        /// </summary>
        private void ToolBarButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = e.OriginalSource as Button;
            if (btn == null) return;

            try
            {
                switch (btn.Name)
                {
                    // srecord starts at 0, so outside style 1 the index test below always passes.
                    // In style 1 the handler returns when frame has no active record, and
                    // otherwise takes the grid's active record index.
                    case "btnEdit":
                        int srecord = 0;
                        if (StyleFrmBrowse == 1)
                        {
                            if (frame.ActiveRecord == null) return;
                            srecord = frame.frmBrw.GrdBrowse.ActiveRecord.Index;
                        }

                        if (Cm_Sua != null && srecord != -1)
                        {
                            if (frame != null)
                            {
                                // Before raising Cm_Sua, checks that the active row still exists
                                // through CheckExistsdm on the DataRow behind the grid record. A
                                // result of 0 shows message -470, reloads the grid and skips the
                                // edit.
                                if (frame.CheckExistsdm(((frame.frmBrw.GrdBrowse.ActiveRecord as DataRecord).DataItem as DataRowView).Row) == 0)
                                {

                                    DalnoLio.ExMessageBox.Show(-470, "Mã không tồn tại!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    frame.frmBrw.ReloadData();
                                    break;
                                }
                            }
                            Cm_Sua();
                        }
                            
                        break;
                    case "btnNew":
                        if (Cm_Moi != null)
                            Cm_Moi();
                        break;
                    case "btnDelete":

                        // The existence check runs only when frame has an active record whose
                        // DataItemIndex is not -1; otherwise Cm_Xoa is raised without it. A
                        // missing row shows message -475, reloads the grid and skips Cm_Xoa.
                        bool IsDeleteRow = frame != null && frame.ActiveRecord != null && frame.ActiveRecord.DataItemIndex != -1;
                        if (IsDeleteRow)
                            if (frame.CheckExistsdm(((frame.frmBrw.GrdBrowse.ActiveRecord as DataRecord).DataItem as DataRowView).Row) == 0)
                            {
                                DalnoLio.ExMessageBox.Show(-475, "Mã không tồn tại!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                frame.frmBrw.ReloadData();
                                break;
                            }


                        if (Cm_Xoa != null)
                            Cm_Xoa();
                        break;
                    case "btnPrint":
                        if (Cm_In != null)
                            Cm_In();
                        break;
                    case "btnCopy":
                        // In style 1, copying requires an active record of type DataRecord; any
                        // other record type, or none, ends the handler without raising Cm_Copy.
                        if (StyleFrmBrowse == 1)
                        {
                            if (frame.frmBrw.GrdBrowse.ActiveRecord == null ||
                            frame.frmBrw.GrdBrowse.ActiveRecord.RecordType != RecordType.DataRecord) return;
                        }
                      
                        if (Cm_Copy != null)
                            Cm_Copy();
                        break;
                    case "btnChange":
                        // The active index is saved before Cm_DoiMa runs, so the selection can be
                        // restored after its handler changes the grid. Other styles keep irecord
                        // at 0 but skip the restore because they fail the style test.
                        int irecord = 0;
                        if (StyleFrmBrowse == 1)
                        {
                            if (frame.frmBrw.GrdBrowse.ActiveRecord == null ||
                            frame.frmBrw.GrdBrowse.ActiveRecord.RecordType != RecordType.DataRecord) return;
                            irecord = frame.frmBrw.GrdBrowse.ActiveRecord.Index;

                        }

                        if (Cm_DoiMa != null)
                            Cm_DoiMa();

                        if (StyleFrmBrowse == 1 && irecord != -1)
                        {
                            // Posted at Background priority so it runs after the work queued by
                            // Cm_DoiMa. Example: with irecord 5, six or more records reselect
                            // record 5, three records fall back to record 0, and zero records
                            // select nothing.
                            frame.frmBrw.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                           {
                               if (frame.frmBrw.GrdBrowse.Records.Count > irecord)
                                   frame.frmBrw.GrdBrowse.ActiveRecord = frame.frmBrw.GrdBrowse.Records[irecord];
                               else if (frame.frmBrw.GrdBrowse.Records.Count > 0)
                                   frame.frmBrw.GrdBrowse.ActiveRecord = frame.frmBrw.GrdBrowse.Records[0];
                           }));
                        }
                        break;
                    case "btnView":
                        // Viewing is done by sending an F2 keystroke rather than raising an event,
                        // after the same DataRecord check used by copy in style 1.
                        if (StyleFrmBrowse == 1)
                        {
                            if (frame.frmBrw.GrdBrowse.ActiveRecord == null ||
                            frame.frmBrw.GrdBrowse.ActiveRecord.RecordType != RecordType.DataRecord) return;
                        }
                        DalnoLio.Win32.SendKey(ModifierKeys.None, Key.F2);
                        break;
                    case "btnExport":
                        // Export is a Ctrl+S keystroke; no event is raised.
                        DalnoLio.Win32.SendKey(ModifierKeys.Control, Key.S);
                        break;
                    case "btnGetChrErr": // Ctrl G
                        // Sends Ctrl+G; the button is visible only for style 1, as set in
                        // ListToolBar_Loaded.
                        DalnoLio.Win32.SendKey(ModifierKeys.Control, Key.G);
                        break;
                    case "btnCalculator":
                        Process.Start("calc.exe");
                        break;
                    // Synchronizes two files, then calls the module named in column f3 of the
                    // first "dmdm" info row. It passes ActionTask.View and the trimmed id and
                    // ma_dm joined by ";", for example id " 12 " and ma_dm "VT" give "12;VT".
                    // Nothing happens without a frame holding Listinfo.
                    case "btnSetting":
                        if (frame != null && frame.Listinfo != null)
                        {
                            StartupBase.SysObj.SynchroFile(".", "SMDM.exe");
                            StartupBase.SysObj.SynchroFile(@".\Lang\Message", "SMDM.xml");
                            DataRow dr = StartupBase.SysObj.GetDmdmInfo("dmdm").Rows[0];
                            object[] args = new object[] { ActionTask.View, frame.Listinfo["id"].ToString().Trim() + ";" + frame.Listinfo["ma_dm"].ToString().Trim() };
                            SysFunc.CallModule(dr["f3"].ToString(), args);
                        }
                        break;
                    case "btnSetvalue":
                        if (Cm_SetValue != null)
                        {
                            Cm_SetValue();
                        }
                        else
                        {
                            try
                            {
                                var f = frame.frmBrw;
                                // Returns silently when the browse declares no updatable fields or
                                // has no active cell.
                                if (f.CanUpdateValueFields == null || f.CanUpdateValueFields.Length == 0) return;
                                if (f.oBrowse.ActiveCell == null) return;
                                Cell cell = f.oBrowse.ActiveCell;
                                string sLabel = cell.Field.Label.ToString();
                                string txtValue = "";
                                var sFields = f.oBrowse.FieldLayouts[0].Fields;

                                // The dialog is pre-filled with the active cell's value only when
                                // that cell's field is updatable; otherwise it starts blank.
                                if (frame.frmBrw.CanUpdateValueFields.Any(x=>x==cell.Field.Name)) txtValue = cell.Value.ToString();
                                FrmSetValue FSetValue = new FrmSetValue(sLabel, txtValue);

                                FSetValue.cbField.ItemsProvider = new Infragistics.Windows.Editors.ComboBoxItemsProvider();

                                // The combo lists every updatable field, shown by its grid label
                                // when the first field layout has that field and by its raw name
                                // otherwise.
                                foreach (string field in frame.frmBrw.CanUpdateValueFields)
                                {
                                    if(sFields.Any(x=>x.Name==field))
                                        FSetValue.cbField.ItemsProvider.Items.Add(new Infragistics.Windows.Editors.ComboBoxDataItem(field, sFields[field].Label.ToString()));
                                    else
                                        FSetValue.cbField.ItemsProvider.Items.Add(new Infragistics.Windows.Editors.ComboBoxDataItem(field, field));

                                }


                                // With ValuePath "Value", cbField.Value yields the field name
                                // passed as the first argument of each ComboBoxDataItem, not its
                                // display label.
                                FSetValue.cbField.ValuePath = "Value";

                                // Preselects the active cell's field when it is updatable,
                                // otherwise the first entry.
                                if (frame.frmBrw.CanUpdateValueFields.Any(x=>x==cell.Field.Name)) FSetValue.cbField.Value = cell.Field.Name;
                                else
                                    FSetValue.cbField.SelectedIndex = 0;

                                // Only an OK result (true) continues; Cancel or closing, or no
                                // field chosen, leaves the data untouched.
                                bool? result = FSetValue.ShowDialog();
                                if (result != true) return;
                                if (FSetValue.cbField.Value == null || FSetValue.cbField.Value.ToString().Trim() == "") return;

                                string sNewValue = FSetValue.txtNewValue.Text.Trim();
                                string sTable = frame.Listinfo["table_name"].ToString().Trim();
                                var skey = frame.Listinfo["key"].ToString().Trim();
                                var sFieldName= FSetValue.cbField.Value.ToString();
                                // The WHERE clause joins the browse's default filter, its current
                                // filter and an exclusion of loai_vt '81'. For example, "1=1" and
                                // "ma_vt LIKE 'A%'" give "1=1 AND ma_vt LIKE 'A%' AND loai_vt <>
                                // '81'". Table and column names are placed in brackets, and the
                                // new value goes through the @Value parameter.
                                var sFilter = frame.frmBrw.GetCurrentFilter();
                                sFilter = frame.frmBrw.defaultfilter + " AND " + sFilter;
                                sFilter += " AND loai_vt <> '81'";
                                var sqlCom = new SqlCommand(string.Format("UPDATE [{0}] SET [{1}] = @Value WHERE {2}", sTable, sFieldName, sFilter));
                                sqlCom.Parameters.Add("@Value", SqlDbType.VarChar).Value = sNewValue;

                                // Field-specific rules either validate and abort, or replace
                                // sqlCom. Fields without a case run the generic command built
                                // above.
                                switch (sFieldName.Trim())
                                {
                                    // dvt is refused when ExistsDVT2 is true for the new value.
                                    // Otherwise the item codes from GetListVTPhatSinh are quoted
                                    // with embedded quotes doubled into an IN list, for example A
                                    // and B'1 become ('A','B''1').
                                    case "dvt":
                                        string dvt = sNewValue ;
                                        bool ExistDVT2 = DBUtils.ExistsDVT2(sTable, dvt);


                                        if (ExistDVT2)
                                        {
                                            int errcode = -2;
                                            string errmsg = StartupBase.M_LAN.Equals("V") ? "Có vật tư trùng Đvt 2" : "Already exists UOM 2";
                                            DalnoLio.ExMessageBox.Show(errcode, errmsg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }

                                        DataTable dtVT = DBUtils.GetListVTPhatSinh();
                                        List<string> Arrvt = new List<string>();
                                        int count = dtVT .Rows.Count;
                                        string sVT = "('')";
                                        if (dtVT != null && count > 0)
                                        {
                                            foreach (DataRow dr in dtVT.Rows)
                                            {
                                                Arrvt.Add("'"+ dr["ma_vt"].ToString().Trim().Replace("'", "''")+"'");
                                            }
                                            sVT =  '(' + string.Join(",", Arrvt) + ')';
                                        }

                                        // When type-81 items exist or any codes were collected,
                                        // the user must confirm, and No aborts. The rebuilt
                                        // command excludes the collected codes and passes the
                                        // value as NVarChar instead of VarChar.
                                        if (DBUtils.ExistsLoaiVT81(sTable) || count > 0)
                                        {
                                            MessageBoxResult rs = DalnoLio.ExMessageBox.Show(StartupBase.M_LAN.Equals("V") ? "Đã có vật tư phát sinh số liệu, chương trình sẽ không cập nhật đvt cho các vật tư này. Có chắc chắn thực hiện không?" : "There are already data generated materials, the program will not update the unit for these materials. Proceed?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                                            
                                            if (rs == MessageBoxResult.No)
                                                return;
                                        }
                                            

                                        string s = "UPDATE [" + sTable + "] SET [" + sFieldName + "] = @Value WHERE loai_vt <> '81' AND "
                                                        + sFilter;
                                        if (count > 0)
                                            s += " AND ma_vt NOT IN " + sVT;

                                        sqlCom = new SqlCommand(s);
                                        sqlCom.Parameters.Add("@Value", SqlDbType.NVarChar).Value = sNewValue;
                                        break;

                                    // tk_vt must pass IsTkHopLe with the flag true, otherwise
                                    // message -1 is shown and nothing is updated.
                                    case "tk_vt":
                                        string sTK_VT = sNewValue;
                                        bool IsHopLe = DBUtils.IsTkHopLe(sTK_VT, true);

                                        if (!IsHopLe)
                                        {
                                            int errcode = -1;
                                            string errmsg = StartupBase.M_LAN.Equals("V") ? "Tk khai báo phải là tk chi tiết nhất" : "The declared account must be the most detailed account";
                                            DalnoLio.ExMessageBox.Show(errcode, errmsg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;

                                        }
                      

                                        sqlCom = new SqlCommand("UPDATE [" + sTable + "] SET [" + sFieldName + "] = @Value WHERE loai_vt <> '81' AND "
                                                        + sFilter + " ");
                                        sqlCom.Parameters.Add("@Value", SqlDbType.VarChar).Value = sNewValue;
                                        break;
                                    // gia_ton updates only rows with vt_ton_kho = '1' and takes
                                    // its value from the masked text box rather than txtNewValue.
                                    case "gia_ton":

                                        sqlCom = new SqlCommand("UPDATE [" + sTable + "] SET [" + sFieldName + "] = @Value WHERE vt_ton_kho = '1' AND "
                                                        + sFilter + " ");

                                        sqlCom.Parameters.Add("@Value", SqlDbType.VarChar).Value = FSetValue.txtNewValueMasked.Text;
                                        break;
                                    case "tk_cl_vt":
                                        // tk_cl_vt is checked like tk_vt but reports code -4, and
                                        // it keeps the generic command built before the switch.
                                        IsHopLe = DBUtils.IsTkHopLe(sNewValue, true);
                                        if (!IsHopLe)
                                        {
                                            int errcode = -4;
                                            string errmsg = StartupBase.M_LAN.Equals("V") ? "Tk khai báo phải là tk chi tiết nhất" : "The declared account must be the most detailed account";

                                            DalnoLio.ExMessageBox.Show(errcode, errmsg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }

                                        break;
                                    case "tk_gv":
                                        // tk_gv and tk_dt call IsTkHopLe with the flag false and
                                        // report code -3 on failure; both keep the generic
                                        // command.
                                        IsHopLe = DBUtils.IsTkHopLe(sNewValue, false);
                                        if (!IsHopLe)
                                        {

                                            int errcode = -3;
                                            string errmsg = StartupBase.M_LAN.Equals("V") ? "Tk khai báo không tồn tại hoặc không còn sử dụng" : "The declared account is not exist or no longer been used";

                                            DalnoLio.ExMessageBox.Show(errcode, errmsg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }
                                        break;
                                    case "tk_dt":
                                        IsHopLe = DBUtils.IsTkHopLe(sNewValue, false);
                                        if (!IsHopLe)
                                        {
                                            int errcode = -3;
                                            string errmsg = StartupBase.M_LAN.Equals("V") ? "Tk khai báo không tồn tại hoặc không còn sử dụng" : "The declared account is not exist or no longer been used";

                                            DalnoLio.ExMessageBox.Show(errcode, errmsg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                string sLog = StartupBase.SysObj.SqlString(sqlCom);
                                // Runs the chosen command; an exception here reaches the inner
                                // catch and is logged, so the grid is not refreshed.
                                DalnoLio.Sql.ExcuteNonQuery(sqlCom);
                                // If the grid filters on the updated field, the first condition's
                                // operator is kept and its value replaced with the new text, so
                                // the edited rows still match. For example, "= X" set to Y becomes
                                // "= Y". Any further conditions are dropped.
                                RecordFilter r = frame.frmBrw.oBrowse.FieldLayouts[0].RecordFilters[sFieldName];


                                if (r.Conditions.Count > 0)
                                {

                                    Infragistics.Windows.Controls.ComparisonCondition cond = r.Conditions[0] as Infragistics.Windows.Controls.ComparisonCondition;

                                    r.Conditions.Clear();
                                    r.Conditions.Add(new Infragistics.Windows.Controls.ComparisonCondition(cond.Operator, FSetValue.txtNewValue.Text));
                                }

                                // Calling timer_Tick directly reloads the browse at once. The
                                // first record is then activated at Background priority, after the
                                // reload's queued work.
                                frame.frmBrw.timer_Tick(null, null);

                                frame.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() =>
                                {
                                    if (frame.frmBrw.GrdBrowse.Records.Count > 0)
                                        frame.frmBrw.GrdBrowse.ActiveRecord = frame.frmBrw.GrdBrowse.Records[0];
                                }));
                            }
                            catch (Exception exSet)
                            {
                                // Errors in the built-in set-value path are logged here and do not
                                // reach the outer catch.
                                ErrorLog.CatchMessage(exSet);
                            }
                        }



                        break;
                    case "btnHistory":
                        // A subscribed Cm_History takes priority; otherwise the history view is
                        // shown for frame, which is null outside style 1.
                        if (Cm_History != null)
                            Cm_History();
                        else
                            BrowseHelper.ShowHistory(this.frame);
                        break;
                    case "btnFeedBack":
                        // Feedback is handed entirely to BrowseHelper.CallFeedback and does not
                        // depend on the browse style.
                        BrowseHelper.CallFeedback();
                        break;
                    case "btnHelp":
                        // A click that arrives while Return is held down is ignored, so only other
                        // activations send F1.
                        if (Keyboard.IsKeyDown(Key.Return))
                            return;
                        DalnoLio.Win32.SendKey(ModifierKeys.None, Key.F1);
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                // Catches failures from every branch, including null frame access in
                // style-specific paths, and logs them through ErrorLog.CatchMessage.
                ErrorLog.CatchMessage(ex);
            }
        }
    }
}
