/*
 * Manages report templates and their detail lines. Constructing a Manager queries the template
 * view, filtered by a group code and by the first segment of the M_MAU_TT_QD option, into the
 * static dtListTemplate. Show copies the instance event subscriptions into static handler fields
 * and opens FrmListTemplate modally. The static ShowDetail, InsertMauBc, ModifyMauBc and
 * DeleteMauBc read those static handlers: a set "-ing" handler replaces the default stored
 * procedure, and an "-ed" handler runs after it. ShowDetail loads a template's detail rows into
 * dtDetail, opens a FormBrowse1 whose keys and toolbar call the handlers, and writes each change
 * to the dmmaubcct table.
 */
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using ZalsaNex;
using GarviDor;
using GarriLio;
using GarriLio.SM.FormBrowse1;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GLMauBCLib4
{
    /// <summary>
    /// Almost all state is static, so every Manager instance shares the template list, the detail
    /// table, the open detail form, the browse settings and the handlers; a later instance
    /// overwrites what an earlier one set.
    /// </summary>
    public class Manager
    {
        #region Biến cục bộ

        public static string sqlTableName = "dmmaubc";
        /// <summary>
        /// View that ManagerAct selects the template list from.
        /// </summary>
        public static string sqlViewName = "v_dmmaubc";
        /// <summary>
        /// Detail table that every insert, update and delete wired up in ShowDetail writes to,
        /// always keyed by SqlTableKey.
        /// </summary>
        public static string sqlTableNameCT = "dmmaubcct";
        public static string SqlTableObjectMa_File = string.Empty;
        /// <summary>
        /// Key column name passed to the ListFunc row insert, update and delete helpers for detail
        /// rows.
        /// </summary>
        private static string SqlTableKey = "id";
        /// <summary>
        /// Semicolon-separated field names used to sort the detail grid ascending. Only the
        /// three-argument constructor sets it, and because it is static it carries over to later
        /// instances.
        /// </summary>
        private static string Sorts;
        /// <summary>
        /// Detail browse form created by the latest ShowDetail call. The event lambdas reach the
        /// grid through this field rather than through a local.
        /// </summary>
        public static FormBrowse1 _form;
        /// <summary>
        /// Replaced on each construction with the first table the template query returns.
        /// </summary>
        public static DataTable dtListTemplate = new DataTable();
        /// <summary>
        /// Replaced on every detail load and on every reload after import, insert or copy. The
        /// lambdas read the static field each time, so they always act on the latest table.
        /// </summary>
        public static DataTable dtDetail = new DataTable();
        private string Mau = string.Empty;

        /// <summary>
        /// Raw option text. Only the part before the first ';' is used as the template filter.
        /// </summary>
        public static string M_MAU_TT_QD = string.Empty;

        #endregion

        #region Biến hàm gọi report

        /// <summary>
        /// Null until Show runs, so ActiveRecordFrmListTemplate throws NullReferenceException if
        /// read before then.
        /// </summary>
        public FrmListTemplate _frm;
        /// <summary>
        /// Column spec for the detail grid: semicolon-separated entries, each giving a field, a
        /// width and an h= header. Because it is static, the two- and three-argument constructors
        /// change it for every later ShowDetail call.
        /// </summary>
        private static string strFormBrowse = "stt:n:45:h=Stt;ma_so:100:h=Mã số;chi_tieu:225:h=Chỉ tiêu abc;th_minh:100:h=Thuyết minh;cach_tinh:180:h=Cách tính;tk:100:h=Tk;chi_tieu2:225:h=Chỉ tiêu 2";
        /// <summary>
        /// Static copies that Show fills from the public events below. The static methods raise
        /// only these, so a subscription made after Show takes effect only when Show runs again.
        /// </summary>
        private static event Command modifyHandler;
        private static event Command insertHandler;
        private static event Command viewHandler;
        private static event Command copyHandler;
        private static event Command importHandler;
        private static event Command2 exitHandler;
        /// <summary>
        /// When set, the Inserting, Modifying and Deleting handlers replace the default stored
        /// procedure call entirely, and the matching "-ed" handler is then not raised.
        /// </summary>
        private static event Command2 mauInsertingHandler;
        private static event Command2 mauModifyingHandler;
        private static event Command2 mauDeletingHandler;
        private static event Command2 showDetailHandler;
        /// <summary>
        /// Raised only after the default stored procedure call succeeds, with the same MauEventArgs
        /// payload.
        /// </summary>
        private static event Command2 mauInsertedHandler;
        private static event Command2 mauModifiedHandler;
        private static event Command2 mauDeletedHandler;

        /// <summary>
        /// Subscriptions here are inert until Show copies them into the static fields.
        /// </summary>
        public event Command CommandModify;
        public event Command CommandInsert;
        public event Command CommandView;
        public event Command CommandCopy;
        public event Command CommandImport;
        public event Command2 CommandExit;

        public event Command2 CommandMauInserting;
        public event Command2 CommandMauModifing;
        public event Command2 CommandMauDeleting;
        public event Command2 CommandMauShowDetail;

        public event Command2 CommandMauInserted;
        public event Command2 CommandMauModified;
        public event Command2 CommandMauDeleted;

        /// <summary>
        /// Command gets the grid row to act on. Command2 receives a sender and a MauEventArgs
        /// instance carrying the row and a copy code.
        /// </summary>
        public delegate void Command(DataRowView drv);
        public delegate void Command2(object sender, EventArgs e);

        #endregion

        public FormBrowse1 FormDetail
        {
            // Returns the shared static form, so it reflects whichever Manager last called
            // ShowDetail.
            get { return _form; }
        }

        public Record ActiveRecordFrmListTemplate
        {
            // Active record of the template list grid. It depends on _frm, which only Show
            // creates.
            get { return _frm.XGTemplateReport.ActiveRecord; }
        }

        #region Hàm khởi tạo

        /// <summary>
        /// Exceptions from loading are logged and not rethrown, so a Manager can exist while
        /// dtListTemplate still holds an earlier instance's data.
        /// </summary>
        public Manager(string ReportGroupName)
        {
            try
            {
                ManagerAct(ReportGroupName);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// The browse spec is assigned only after ManagerAct succeeds. If loading throws,
        /// strFormBrowse keeps its previous value.
        /// </summary>
        public Manager(string ReportGroupName, string strBrowse)
        {
            try
            {
                ManagerAct(ReportGroupName);
                strFormBrowse = strBrowse;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Both the browse spec and the sort order are skipped if ManagerAct throws.
        /// </summary>
        public Manager(string ReportGroupName, string strBrowse, string Order)
        {
            try
            {
                ManagerAct(ReportGroupName);
                strFormBrowse = strBrowse;
                Sorts = Order;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Lấy dữ liệu để hiển thị lưới.
        /// </summary>
        /// <param name="ReportGroupName">Nhóm mẫu.</param>
        private void ManagerAct(string ReportGroupName)
        {
           
            // Stored statically so the query parameter below and any later caller see the same
            // group.
            SqlTableObjectMa_File = ReportGroupName;

            //cau lenh lay du lieu
            M_MAU_TT_QD = DalnoLio.Sys.Option["M_MAU_TT_QD"].ToString().Trim();
            // Split always returns at least one element, so arrMau[0] exists even for an empty
            // option (it is then ""). For example, "A;B" yields the filter "A".
            var arrMau = M_MAU_TT_QD.Split(';');

            // When the setup flag is "1", the view name is set to v_dmmaubc, the same value as its
            // initializer.
            var M_SETUP_VER55 = DalnoLio.Sys.Var["M_SETUP_VER55"].ToString().Trim();
            if (M_SETUP_VER55.Equals("1"))
                sqlViewName = "v_dmmaubc";
            // For each row, the effective code is mau_ttqd, or tt_qd when mau_ttqd is null or
            // empty. A row is kept when that code starts with the filter or is empty. With filter
            // "A": mau_ttqd '' and tt_qd 'AB' is kept, tt_qd 'B' is dropped, and both empty is
            // kept. An empty filter becomes '%' and keeps every row. Results are ordered by the
            // [order] column.
            String str = String.Format("Select * From {0} where 1=1 AND ma_maubc like @ma_maubc AND (CASE WHEN ISNULL(mau_ttqd, '') = '' THEN ISNULL(tt_qd, '') ELSE mau_ttqd END like @mau_ttqd + '%' OR CASE WHEN ISNULL(mau_ttqd, '') = '' THEN ISNULL(tt_qd, '') ELSE mau_ttqd END='') ORDER BY [order]", sqlViewName);
            //Code thu tuc
            SqlCommand cmdDanhMucBaoCao = new SqlCommand(str);
            // A null group is sent as '', which with LIKE matches only rows whose ma_maubc is
            // empty.
            cmdDanhMucBaoCao.Parameters.AddWithValue("@ma_maubc", SqlTableObjectMa_File ?? string.Empty);
            cmdDanhMucBaoCao.Parameters.AddWithValue("@mau_ttqd", arrMau[0]);

            DataSet result = Sql.ExcuteReader(cmdDanhMucBaoCao);

            dtListTemplate = result.Tables[0];

            // A DataTable can belong to only one DataSet, so removing it detaches it from the
            // result before it is kept as the shared list.
            result.Tables.Remove(dtListTemplate);
        }


        #endregion

        #region Hàm gọi report

        /// <summary>
        /// Hàm hiển thị giao diện.
        /// </summary>
        public void Show()
        {
            // Reading a field-like event inside the class gives the current delegate, so this
            // takes a snapshot of the subscribers at this moment.
            modifyHandler = CommandModify;
            insertHandler = CommandInsert;
            viewHandler = CommandView;
            copyHandler = CommandCopy;
            importHandler = CommandImport;
            exitHandler = CommandExit;

            mauInsertingHandler = CommandMauInserting;
            mauModifyingHandler = CommandMauModifing;
            mauDeletingHandler = CommandMauDeleting;
            showDetailHandler = CommandMauShowDetail;

            mauInsertedHandler = CommandMauInserted;
            mauModifiedHandler = CommandMauModified;
            mauDeletedHandler = CommandMauDeleted;

            // A new list form is created on every call. ShowDialog blocks until it closes.
            _frm = new FrmListTemplate();
            // Any language code other than "V" gets the English title.
            if (DalnoLio.StartupBase.M_LAN != "V")
                _frm.Title = "Report list";
            _frm.ShowDialog();
        }

        /// <summary>
        /// Hàm gọi hiển thị giao diện lưới chi tiết.
        /// </summary>
        /// <param name="drv">Dòng dữ liệu cần lấy.</param>
        public static void ShowDetail(DataRowView drv, Form parent)
        {
            // If a show-detail handler is set, it handles the request alone and nothing below
            // runs. Otherwise the detail rows are loaded, the browse form is built and wired, and
            // the form is shown modally. Exceptions during setup are logged; the wired lambdas run
            // later, outside this try.
            try
            {
                if (showDetailHandler != null)
                {
                    // The parent window is passed as the sender, and the copy code is empty.
                    showDetailHandler(parent, new MauEventArgs(drv, ""));
                    return;
                }

                // This command object is captured by the import, insert and copy lambdas and run
                // again to reload, so each reload fetches the same template's rows.
                SqlCommand cmd = new SqlCommand("Proc_ShowDmmaubc");
                cmd.CommandType = CommandType.StoredProcedure;
                // SqlClient truncates string values longer than the declared size, so only the
                // first 12 characters of file_maubc are sent.
                cmd.Parameters.Add("@mau_bc", SqlDbType.VarChar, 12).Value = drv["file_maubc"].ToString().Trim();


                //Code thu tuc
                DataSet result = Sql.ExcuteReader(cmd);

                dtDetail = result.Tables[0];

                // Detaches the table from its DataSet, as in ManagerAct.
                result.Tables.Remove(dtDetail);

                // The grid is bound to the default view of the freshly loaded table. Later reloads
                // rebind through DataGrid.DataSource.
                _form = new FormBrowse1(dtDetail.DefaultView, strFormBrowse);
                if (!string.IsNullOrEmpty(Sorts))
                {
                    // Each name becomes an ascending sort on the first field layout, applied in
                    // order: "a;b" sorts by a, then by b.
                    string[] arrSort = Sorts.Split(';');
                    for (int i = 0; i < arrSort.Length; i++)
                        _form.frmBrw.oBrowse.FieldLayouts[0].SortedFields.Add(new Infragistics.Windows.DataPresenter.FieldSortDescription(arrSort[i], System.ComponentModel.ListSortDirection.Ascending, false));
                }

                // The title joins the name column for the current language with the file code, and
                // the result is passed through Cat_Dau.
                if (DalnoLio.StartupBase.M_LAN.Equals("V"))
                    _form.frmBrw.Title = GarriLio.SysFunc.Cat_Dau(drv["ten_maubc"].ToString().Trim() + " - " + drv["file_maubc"].ToString());
                else
                    _form.frmBrw.Title = GarriLio.SysFunc.Cat_Dau(drv["ten_maubc2"].ToString().Trim() + " - " + drv["file_maubc"].ToString());

                // The "get data" button exists only when an import handler is subscribed.
                if (importHandler != null)
                {
                    ToolBarButton btnGetData = new ToolBarButton();
                    btnGetData.Text = DalnoLio.StartupBase.M_LAN.Equals("V") ? "Lấy dữ liệu" : "Get data";
                    btnGetData.Name = "btnGetData";
                    btnGetData.ImagePath = "Images\\PreView.png";
                    btnGetData.BorderBrush = null;

                    // After the handler runs, the same stored procedure is run again and the grid
                    // is rebound, so whatever the handler wrote is shown.
                    btnGetData.Click += (s, e) =>
                    {
                        importHandler(drv);

                        result = Sql.ExcuteReader(cmd);

                        dtDetail = result.Tables[0];

                        result.Tables.Remove(dtDetail);

                        _form.DataGrid.DataSource = dtDetail.DefaultView;
                    };

                    // The button goes in at position 4 of tbList. ItemCollection.Insert throws if
                    // that toolbar holds fewer than four items, and nothing is added if tbList is
                    // not found.
                    var tbList = _form.frmBrw.ToolBar.FindName("tbList") as ToolBar;

                    if (tbList != null)
                        tbList.Items.Insert(4, btnGetData);
                }
                //Function F2 view
                if (viewHandler != null)
                {
                    // F2 and the toolbar view command share one flow. They remember the active
                    // record, pass its row to the view handler, then restore the selection.
                    _form.F2 += (s, e) =>
                    {
                        if (_form.ActiveRecord != null)
                        {
                            DataRowView drv1 = _form.ActiveRecord.DataItem as DataRowView;

                            // Captured before the handler runs, because the handler may move or
                            // clear the selection.
                            Record activeRecord = _form.frmBrw.oBrowse.ActiveRecord;

                            viewHandler(drv1);

                            // Background priority queues the restore behind pending layout and
                            // binding work, so the selection is not lost to a refresh.
                            _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                            {
                                _form.frmBrw.oBrowse.ActiveRecord = activeRecord;
                            }));
                        }
                    };

                    _form.frmBrw.ToolBar.Cm_Xem += () =>
                    {
                        if (_form.ActiveRecord != null)
                        {
                            DataRowView drv1 = _form.ActiveRecord.DataItem as DataRowView;

                            Record activeRecord = _form.frmBrw.oBrowse.ActiveRecord;

                            viewHandler(drv1);

                            _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                            {
                                _form.frmBrw.oBrowse.ActiveRecord = activeRecord;
                            }));
                        }
                    };
                }

                //Function F3 sua
                if (modifyHandler != null)
                {
                    // F3 and the toolbar edit command share one flow. The handler edits the row in
                    // place, the row is written to dmmaubcct by its id, and AcceptChanges clears
                    // the row's modified state.
                    _form.F3 += (s, e) =>
                    {
                        if (_form.ActiveRecord != null)
                        {
                            DataRowView rowInfo = _form.ActiveRecord.DataItem as DataRowView;

                            Record activeRecord = _form.frmBrw.oBrowse.ActiveRecord;

                            // The save after this call happens whether or not the handler changed
                            // anything.
                            modifyHandler(rowInfo);

                            //Sau khi sửa lưu lại dữ liệu xuống máy chủ.
                            ListFunc.updateRowInDatabaseByKey(sqlTableNameCT, SqlTableKey, rowInfo.Row, rowInfo.Row, SqlTableKey);

                            //Chấp nhận dòng dữ liệu vừa sửa.
                            dtDetail.AcceptChanges();
                            // Runs at Background priority, after the save and AcceptChanges. It
                            // sets mau_bc on the local row from the parent template's file_maubc
                            // and restores the selection.
                            _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                            {
                                //Tại vì đang sửa vào từng mã báo cáo nên file_maubc phải giống từng mã báo cáo.
                                rowInfo["mau_bc"] = drv["file_maubc"];
                                _form.frmBrw.oBrowse.ActiveRecord = activeRecord;
                            }));
                        }
                    };

                    _form.frmBrw.ToolBar.Cm_Sua += () =>
                    {
                        if (_form.ActiveRecord != null)
                        {
                            DataRowView rowInfo = _form.ActiveRecord.DataItem as DataRowView;

                            Record activeRecord = _form.frmBrw.oBrowse.ActiveRecord;

                            modifyHandler(rowInfo);

                            ListFunc.updateRowInDatabaseByKey(sqlTableNameCT, SqlTableKey, rowInfo.Row, rowInfo.Row, SqlTableKey);

                            dtDetail.AcceptChanges();
                            _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                            {
                                //Tại vì đang sửa vào từng mã báo cáo nên file_maubc phải giống từng mã báo cáo.
                                rowInfo["mau_bc"] = drv["file_maubc"];
                                _form.frmBrw.oBrowse.ActiveRecord = activeRecord;
                            }));
                        }
                    };
                }

                //Function F4 them moi
                if (insertHandler != null)
                {
                    // F4 and the toolbar new command share one flow. AddNew starts a pending row
                    // and the handler fills it in. If the handler cancels the edit, IsNew is
                    // false, nothing is stamped or saved, and no reload happens.
                    _form.F4 += (s, e) =>
                    {
                        DataRowView rowInfo = dtDetail.DefaultView.AddNew();

                        insertHandler(rowInfo);

                        // Read before EndEdit, because committing the row clears IsNew.
                        bool isNew = rowInfo.IsNew;

                        if (isNew)
                        {
                            //Tại vì đang thêm vào từng mã báo cáo nên file_maubc phải giống từng mã báo cáo.
                            rowInfo["mau_bc"] = drv["file_maubc"];
                            rowInfo.EndEdit();

                            ListFunc.inserRowInDataBase(sqlTableNameCT, rowInfo.Row, SqlTableKey);

                            // Reloads from the server rather than keeping the local row, so
                            // server-filled values such as the id appear.
                            result = Sql.ExcuteReader(cmd);

                            dtDetail = result.Tables[0];

                            result.Tables.Remove(dtDetail);
                        }
                        
                        // When no row was added, this only accepts pending changes on the existing
                        // table.
                        dtDetail.AcceptChanges();

                        _form.DataGrid.DataSource = dtDetail.DefaultView;

                        // DataBind priority runs after the grid has rebuilt its records. The new
                        // row is located by matching ma_so after trimming.
                        if (isNew)
                            _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, (Action)(() =>
                            {
                                // Tracks the last record whose ma_so matches. If three records
                                // share ma_so "10" and none match on the creator stamps, the third
                                // (index 2) is selected.
                                int lastMatchIndex = -1;
                                for (int i = 0; i < _form.DataGrid.Records.Count; i++)
                                {
                                    DataRowView drv1 = (_form.DataGrid.Records[i] as DataRecord).DataItem as DataRowView;

                                    if (drv1["ma_so"].ToString().Trim() == rowInfo["ma_so"].ToString().Trim())
                                    {
                                        lastMatchIndex = i;

                                        // An exact match on the creator user, date and time
                                        // selects that record. If several records match exactly,
                                        // the last one wins.
                                        if (drv1["user_id0"].ToString() == rowInfo["user_id0"].ToString() && drv1["date0"].ToString() == rowInfo["date0"].ToString() && drv1["time0"].ToString() == rowInfo["time0"].ToString())
                                            _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[i];
                                    }
                                }

                                // Falls back to the last ma_so match only when nothing is active
                                // at this point.
                                if (_form.frmBrw.oBrowse.ActiveRecord == null && lastMatchIndex >= 0)
                                    _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[lastMatchIndex];
                            }));
                    };

                    //Nút thêm mới trên thanh công cụ
                    _form.frmBrw.ToolBar.Cm_Moi += () =>
                    {
                        // Same flow as F4, started from the toolbar.
                        DataRowView rowInfo = dtDetail.DefaultView.AddNew();

                        insertHandler(rowInfo);

                        bool isNew = rowInfo.IsNew;

                        if (isNew)
                        {
                            //Tại vì đang thêm vào từng mã báo cáo nên file_maubc phải giống từng mã báo cáo.
                            rowInfo["mau_bc"] = drv["file_maubc"];
                            rowInfo.EndEdit();

                            ListFunc.inserRowInDataBase(sqlTableNameCT, rowInfo.Row, SqlTableKey);

                            result = Sql.ExcuteReader(cmd);

                            dtDetail = result.Tables[0];

                            result.Tables.Remove(dtDetail);
                        }

                        dtDetail.AcceptChanges();

                        _form.DataGrid.DataSource = dtDetail.DefaultView;

                        if (isNew)
                            _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, (Action)(() =>
                            {
                                int lastMatchIndex = -1;
                                for (int i = 0; i < _form.DataGrid.Records.Count; i++)
                                {
                                    DataRowView drv1 = (_form.DataGrid.Records[i] as DataRecord).DataItem as DataRowView;

                                    if (drv1["ma_so"].ToString().Trim() == rowInfo["ma_so"].ToString().Trim())
                                    {
                                        lastMatchIndex = i;

                                        if (drv1["user_id0"].ToString() == rowInfo["user_id0"].ToString() && drv1["date0"].ToString() == rowInfo["date0"].ToString() && drv1["time0"].ToString() == rowInfo["time0"].ToString())
                                            _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[i];
                                    }
                                }

                                if (_form.frmBrw.oBrowse.ActiveRecord == null && lastMatchIndex >= 0)
                                    _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[lastMatchIndex];
                            }));
                    };
                }

                //Function Ctrl+F4 copy
                if (copyHandler != null)
                {
                    // Ctrl+F4 copy is detected in PreviewKeyDown from the live keyboard state, not
                    // from the event's key.
                    _form.frmBrw.PreviewKeyDown += (s, e) =>
                       {
                           // Modifiers must equal Control exactly, so Ctrl+Shift+F4 does not start
                           // a copy.
                           if (Keyboard.IsKeyDown(Key.F4) && Keyboard.Modifiers == ModifierKeys.Control)
                           {
                               // The copy handler receives a pending new row and fills it from
                               // whatever source it chooses. The rest follows the insert flow.
                               DataRowView rowInfo = dtDetail.DefaultView.AddNew();

                               copyHandler(rowInfo);

                               bool isNew = rowInfo.IsNew;

                               if (isNew)
                               {
                                   //Tại vì đang insert vào từng mã báo cáo nên file_maubc phải giống từng mã báo cáo.
                                   rowInfo["mau_bc"] = drv["file_maubc"];
                                   rowInfo.EndEdit();

                                   ListFunc.inserRowInDataBase(sqlTableNameCT, rowInfo.Row, SqlTableKey);

                                   result = Sql.ExcuteReader(cmd);

                                   dtDetail = result.Tables[0];

                                   result.Tables.Remove(dtDetail);
                               }
                               
                               dtDetail.AcceptChanges();

                               _form.DataGrid.DataSource = dtDetail.DefaultView;
                               
                               if (isNew)
                                   _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, (Action)(() =>
                                   {
                                       int lastMatchIndex = -1;
                                       for (int i = 0; i < _form.DataGrid.Records.Count; i++)
                                       {
                                           DataRowView drv1 = (_form.DataGrid.Records[i] as DataRecord).DataItem as DataRowView;

                                           if (drv1["ma_so"].ToString().Trim() == rowInfo["ma_so"].ToString().Trim())
                                           {
                                               lastMatchIndex = i;

                                               if (drv1["user_id0"].ToString() == rowInfo["user_id0"].ToString() && drv1["date0"].ToString() == rowInfo["date0"].ToString() && drv1["time0"].ToString() == rowInfo["time0"].ToString())
                                                   _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[i];
                                           }
                                       }

                                       if (_form.frmBrw.oBrowse.ActiveRecord == null && lastMatchIndex >= 0)
                                       {
                                           _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[lastMatchIndex];
                                       }
                                   }));

                               // Marks the key press handled so handlers later in the key routing
                               // do not process the same press.
                               e.Handled = true;
                           }
                       };

                    _form.F5 += (s, e) =>
                    {
                    };

                    //Nút copy trên thanh công cụ
                    _form.frmBrw.ToolBar.Cm_Copy += () =>
                    {
                        // Toolbar copy, the same flow as the Ctrl+F4 branch.
                        DataRowView rowInfo = dtDetail.DefaultView.AddNew();

                        copyHandler(rowInfo);

                        bool isNew = rowInfo.IsNew;

                        if (isNew)
                        {
                            //Tại vì đang insert vào từng mã báo cáo nên file_maubc phải giống từng mã báo cáo.
                            rowInfo["mau_bc"] = drv["file_maubc"];
                            rowInfo.EndEdit();

                            ListFunc.inserRowInDataBase(sqlTableNameCT, rowInfo.Row, SqlTableKey);

                            result = Sql.ExcuteReader(cmd);

                            dtDetail = result.Tables[0];

                            result.Tables.Remove(dtDetail);
                        }

                        dtDetail.AcceptChanges();

                        _form.DataGrid.DataSource = dtDetail.DefaultView;

                        if (isNew)
                            _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, (Action)(() =>
                            {
                                int lastMatchIndex = -1;
                                for (int i = 0; i < _form.DataGrid.Records.Count; i++)
                                {
                                    // Same matching as the insert flow: the last ma_so match is
                                    // kept, and an exact match on the creator stamps is selected.
                                    if (((_form.DataGrid.Records[i] as DataRecord).DataItem as DataRowView)["ma_so"].ToString().Trim() == rowInfo["ma_so"].ToString().Trim())
                                    {
                                        lastMatchIndex = i;

                                        if (((_form.DataGrid.Records[i] as DataRecord).DataItem as DataRowView)["user_id0"].ToString() == rowInfo["user_id0"].ToString() && ((_form.DataGrid.Records[i] as DataRecord).DataItem as DataRowView)["date0"].ToString() == rowInfo["date0"].ToString() && ((_form.DataGrid.Records[i] as DataRecord).DataItem as DataRowView)["time0"].ToString() == rowInfo["time0"].ToString())
                                            _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[i];
                                    }
                                }

                                if (_form.frmBrw.oBrowse.ActiveRecord == null && lastMatchIndex >= 0)
                                    _form.frmBrw.oBrowse.ActiveRecord = _form.frmBrw.oBrowse.Records[lastMatchIndex];
                            }));
                    };
                }

                //Function F8 delete
                _form.F8 += (s, e) =>
                {
                    // F8 asks for confirmation with No as the default. The row is deleted from
                    // dmmaubcct by its id before it is removed locally, so if the database call
                    // throws, the row stays in the grid.
                    if (_form.ActiveRecord != null)
                    {
                        if (ExMessageBox.Show(-1360, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            DataRowView rowInfo = _form.ActiveRecord.DataItem as DataRowView;

                            ListFunc.deleteRowInDatabaseByKey(sqlTableNameCT, SqlTableKey, rowInfo.Row);

                            // Delete marks the row, and AcceptChanges below removes it from the
                            // table and from the grid's view.
                            rowInfo.Delete();

                            rowInfo.EndEdit();

                            dtDetail.AcceptChanges();
                        }
                    }
                };

                _form.frmBrw.ToolBar.Cm_Xoa += () =>
                {
                    // Toolbar delete follows the same order as F8, with a different message id.
                    if (_form.ActiveRecord != null)
                    {
                        if (ExMessageBox.Show(-1365, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            DataRowView rowInfo = _form.ActiveRecord.DataItem as DataRowView;

                            ListFunc.deleteRowInDatabaseByKey(sqlTableNameCT, SqlTableKey, rowInfo.Row);

                            rowInfo.Delete();
                            rowInfo.EndEdit();

                            dtDetail.AcceptChanges();
                        }
                    }
                };

                //Function esc close
                _form.Esc += (s, e) => _form.frmBrw.Close();

                // Reactivating the parent happens only when an exit handler exists, because both
                // calls are wired together in this one lambda.
                if (exitHandler != null)
                    _form.frmBrw.Closing += (s, e) =>
                    {
                        parent.Activate();
                        exitHandler(s, e);
                    };

                // Cells are read-only in the grid, so every change goes through the handlers
                // above.
                _form.frmBrw.oBrowse.FieldSettings.AllowEdit = false;

                // Applied whenever the grid builds its field layout.
                _form.frmBrw.oBrowse.FieldLayoutInitialized += oBrowse_FieldLayoutInitialized;

                // ApplicationIdle defers focusing the grid until loading and rendering have
                // finished.
                _form.frmBrw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(() =>
                {
                    _form.frmBrw.oBrowse.Focus();
                }));

                // Identifier the browse window uses for its language resources.
                _form.frmBrw.LanguageID = "GLMauBCLib4_2";
                
                // Modal, so ShowDetail returns only after the detail form closes.
                _form.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Scans the first field layout. When a tk_no or tk_co field exists, it gets LinkEditor's
        /// cell style and is made non-editable; all other fields are left unchanged.
        /// </summary>
        private static void oBrowse_FieldLayoutInitialized(object sender, Infragistics.Windows.DataPresenter.Events.FieldLayoutInitializedEventArgs e)
        {
            var browse = sender as Infragistics.Windows.DataPresenter.XamDataGrid;
            foreach (Infragistics.Windows.DataPresenter.Field item in browse.FieldLayouts[0].Fields)
            {
                if (item.Name == "tk_no")
                {
                    browse.FieldLayouts[0].Fields["tk_no"].Settings.EditorStyle = LinkEditor.LinkCellStyle;
                    browse.FieldLayouts[0].Fields["tk_no"].Settings.AllowEdit = false;
                }

                if (item.Name == "tk_co")
                {
                    browse.FieldLayouts[0].Fields["tk_co"].Settings.EditorStyle = LinkEditor.LinkCellStyle;
                    browse.FieldLayouts[0].Fields["tk_co"].Settings.AllowEdit = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Reads detail rows directly from dmmaubcct, unlike ShowDetail's stored procedure. It
        /// matches with LIKE, so wildcards in fileReport broaden the match. The result replaces the
        /// shared dtDetail that an open detail form's lambdas also use. Returns null after logging
        /// on any failure.
        /// </summary>
        public DataTable GetDetailReport(string fileReport)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("Select * from dmmaubcct where mau_bc like @mau_bc");
                // Values longer than 12 characters are truncated when sent.
                cmd.Parameters.Add("@mau_bc", SqlDbType.VarChar, 12).Value = fileReport;

                DataSet result = Sql.ExcuteReader(cmd);

                dtDetail = result.Tables[0];

                result.Tables.Remove(dtDetail);

                return dtDetail;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }

            return null;
        }

        /// <summary>
        /// Hàm insert dữ liệu.
        /// </summary>
        /// <param name="drv">Dòng cần insert.</param>
        /// <param name="ma_bccopy">Mã báo cáo copy.</param>
        public static void InsertMauBc(DataRowView drv, string ma_bccopy)
        {
            // If the inserting handler is set, it receives the row and the copy code and does the
            // whole job instead of the stored procedure. The inserted handler is raised only after
            // the procedure succeeds. Any exception is logged, and the caller gets no signal.
            try
            {
                if (mauInsertingHandler != null)
                {
                    mauInsertingHandler(null, new MauEventArgs(drv, ma_bccopy));
                    return;
                }


                SqlCommand cmd = new SqlCommand("Proc_InsertDmmaubc");
                cmd.CommandType = CommandType.StoredProcedure;
                // Most values are passed as stored; only tt_qd and nh_bc are trimmed. A DBNull
                // cell becomes a NULL parameter, while tt_qd and nh_bc turn DBNull into an empty
                // string.
                cmd.Parameters.Add(new SqlParameter("@ma_maubc", drv["ma_maubc"]));
                cmd.Parameters.Add(new SqlParameter("@ten_maubc", drv["ten_maubc"]));
                cmd.Parameters.Add(new SqlParameter("@ten_maubc2", drv["ten_maubc2"]));
                cmd.Parameters.Add(new SqlParameter("@file_maubc", drv["file_maubc"]));
                cmd.Parameters.Add(new SqlParameter("@loai_maubc", drv["loai_maubc"]));
                cmd.Parameters.Add(new SqlParameter("@tt_qd", drv["tt_qd"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@nh_bc", drv["nh_bc"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@date", drv["date"]));
                cmd.Parameters.Add(new SqlParameter("@time", drv["time"]));
                cmd.Parameters.Add(new SqlParameter("@user_id", drv["user_id"]));
                cmd.Parameters.Add(new SqlParameter("@date0", drv["date0"]));
                cmd.Parameters.Add(new SqlParameter("@time0", drv["time0"]));
                cmd.Parameters.Add(new SqlParameter("@user_id0", drv["user_id0"]));
                // The copy code goes through as given; the handler path receives it too, through
                // MauEventArgs.
                cmd.Parameters.Add(new SqlParameter("@ma_bccopy", ma_bccopy));
                cmd.Parameters.Add(new SqlParameter("@order", drv["order"]));
                cmd.Parameters.Add(new SqlParameter("@nh_dh", drv["nh_dh"]));
                Sql.ExcuteNonQuery(cmd);

                if (mauInsertedHandler != null)
                {
                    mauInsertedHandler(null, new MauEventArgs(drv, ma_bccopy));
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Hàm chỉnh sữa dữ liệu.
        /// </summary>
        public static void ModifyMauBc(DataRowView drv)
        {
            // The handler override and the post-procedure event work as in InsertMauBc. Unlike the
            // insert, every text field is trimmed, and loai_maubc and the creator stamp fields
            // (date0, time0, user_id0) are not sent.
            try
            {
                if (mauModifyingHandler != null)
                {
                    mauModifyingHandler(null, new MauEventArgs(drv, ""));
                    return;
                }

                SqlCommand cmd = new SqlCommand("Proc_ModifyDmmaubc");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ma_maubc", drv["ma_maubc"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@ten_maubc", drv["ten_maubc"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@ten_maubc2", drv["ten_maubc2"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@file_maubc", drv["file_maubc"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@tt_qd", drv["tt_qd"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@nh_bc", drv["nh_bc"].ToString().Trim()));
                cmd.Parameters.Add(new SqlParameter("@date", drv["date"]));
                cmd.Parameters.Add(new SqlParameter("@time", drv["time"]));
                cmd.Parameters.Add(new SqlParameter("@user_id", drv["user_id"]));
                cmd.Parameters.Add(new SqlParameter("@order", drv["order"]));
                cmd.Parameters.Add(new SqlParameter("@nh_dh", drv["nh_dh"]));
                Sql.ExcuteNonQuery(cmd);

                if (mauModifiedHandler != null)
                {
                    mauModifiedHandler(null, new MauEventArgs(drv, ""));
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// The handler override and the post-procedure event work as in InsertMauBc. The template
        /// is identified to the procedure by both ma_maubc and file_maubc.
        /// </summary>
        public static void DeleteMauBc(DataRowView drv)
        {
            try
            {
                if (mauDeletingHandler != null)
                {
                    mauDeletingHandler(null, new MauEventArgs(drv, ""));
                    return;
                }

                SqlCommand cmd = new SqlCommand("Proc_DeleteDmmaubc");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ma_maubc", drv["ma_maubc"]));
                cmd.Parameters.Add(new SqlParameter("@file_maubc", drv["file_maubc"]));
                Sql.ExcuteNonQuery(cmd);

                if (mauDeletedHandler != null)
                {
                    mauDeletedHandler(null, new MauEventArgs(drv, ""));
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        #region Hàm cập nhật dữ liệu

        /// <summary>
        /// Hàm xóa dòng
        /// </summary>
        /// <param name="SqlTableName">Tên bảng cần xóa</param>
        /// <param name="DeleteKey">Điều kiện xóa</param>
        public static void DeleteRow(string SqlTableName, string DeleteKey)
        {
            //delete the rows in database base on DeleteKey
            string sqlStr;
            // DeleteKey is appended verbatim as the WHERE text: ("t", "id=5") gives "Delete from t
            // where id=5". Unlike the other methods, nothing is caught here, so exceptions reach
            // the caller.
            SqlCommand cmd = new SqlCommand();
            //Code thủ tục
            sqlStr = "Delete from " + SqlTableName;
            sqlStr = sqlStr + " where " + DeleteKey;
            cmd.CommandText = sqlStr;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// Hàm up dữ liệu
        /// </summary>
        /// <param name="SqlTableName">Bảng cần update</param>
        /// <param name="LocalTable">Bảng dữ liệu update</param>
        /// <returns></returns>
        public static bool UpLoadDataTable(string SqlTableName, DataTable LocalTable)
        {
            //insert the rows of LocalTable into database
            SqlCommand cmd = new SqlCommand();
            // Builds one parameterized INSERT covering the local columns that also appear in the
            // server table's field list, then runs it once per local row. It returns false at the
            // first SqlException, leaving earlier rows inserted. A table with no rows returns true
            // without executing anything.
            string sqlStr;

            //get structure of update table
            DataTable dtTable = ListFunc.GetSqlTableFieldList(SqlTableName);

            //Code thủ tục
            sqlStr = "Insert into " + SqlTableName + "(";
            string SqlFieldList = "";
            string SqlValueList = "";

            // get the field list for update
            foreach (DataColumn cl in LocalTable.Columns)
            {
                // A column is kept only when the field list has a row with the same name. Its
                // first match supplies the SQL type and length.
                DataRow[] rwSelect = dtTable.Select("name='" + cl.ColumnName + "'");
                if (rwSelect.Count() != 0)
                {
                    SqlFieldList = SqlFieldList + (string.IsNullOrEmpty(SqlFieldList) ? "" : ",") + cl.ColumnName;
                    // Column and parameter lists grow together. Local columns a, b and x, with
                    // only a and b on the server, give "Insert into T(a,b) values (@a,@b)".
                    SqlValueList = SqlValueList + (string.IsNullOrEmpty(SqlValueList) ? "" : ",") + "@" + cl.ColumnName;
                    // The length must parse as an integer; otherwise int.Parse throws
                    // FormatException, which is not caught.
                    cmd.Parameters.Add("@" + cl.ColumnName, ListFunc.GetSqlDBType(rwSelect[0]["datatype"].ToString()),
                      int.Parse(rwSelect[0]["length"].ToString()));
                }
            }

            // compose the command string
            sqlStr = sqlStr + SqlFieldList + ") values (" + SqlValueList + ")";
            cmd.CommandText = sqlStr;

            // bind fields to command parameters
            foreach (DataRow rw in LocalTable.Rows)
            {
                foreach (SqlParameter sqlP in cmd.Parameters)
                {
                    // Removes the leading '@' to recover the column name the parameter was built
                    // from.
                    string fieldName = sqlP.ParameterName.Substring(1);
                    sqlP.Value = rw[fieldName];
                }
                // Only SqlException is caught here; any other exception reaches the caller.
                try
                {
                    Sql.ExcuteNonQuery(cmd);
                }
                catch (System.Data.SqlClient.SqlException exSql)
                {
                    ErrorLog.CatchMessage(exSql);

                    return false;
                }
            }

            return true;
        }

        #endregion
    }
}
