/*
 * Wraps a FrmFrame browse window for one catalog: the constructor looks up the catalog's row in
 * dmdm by code, builds the grid columns from its field list against an empty schema query, merges
 * the caller's filter into the catalog's stored filter and binds the first loaded frame to the
 * grid. Key presses on the window become public events (F1 to F12, Enter, Ctrl+F4, KeyUp_All) for
 * callers to handle, and the class guards some of them by checking that a data row is active and
 * still exists in the table view. CheckExistsdm counts rows that match the catalog's key fields,
 * and after F8 the handler selects again the row whose keys match the row that was active before.
 * Listinfo must be loaded before Table_view, InitFrameBrowse or CheckExistsdm are used, and when
 * the lookup fails frmBrw is never assigned.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using ZalsaNex;
using GarriLio.SM.SMFrameBrowse;
using SysLib;

namespace GarriLio.SM.FrameBrowse
{
    public class FrameBrowse
    {
        /// <summary>
        /// The browse window this class drives; every key handler and reload goes through it.
        /// </summary>
        public FrmFrame frmBrw;
        public DataTable TabBrowse;
        /// <summary>
        /// Catalog definition row from dmdm; supplies table_view, full_field or full_field2, order,
        /// key and filter, and is handed to the window as its ListInfo.
        /// </summary>
        public DataRow Listinfo;
        /// <summary>
        /// Column definition string chosen by language; also reused to build the Ctrl+Shift+C
        /// clipboard text.
        /// </summary>
        public string BrowseFields;

        public DataRecord ActiveRecord
        {
            get { return BrowseHelper.GetActiveRecord(frmBrw.GrdBrowse); }
        }

        public event GridKeyUp_F1 F1;
        public event GridKeyUp_F2 F2;
        public event GridKeyUp_F3 F3;
        public event GridKeyUp_F4 F4;
        public event GridKeyUp_Ctrl_F4 Ctrl_F4;
        public event GridKeyUp_F5 F5;
        public event GridKeyUp_F6 F6;
        public event GridKeyUp_F7 F7;
        public event GridKeyUp_F8 F8;
        public event GridKeyUp_F9 F9;
        public event GridKeyUp_F10 F10;
        public event GridKeyUp_F11 F11;
        public event GridKeyUp_F12 F12;
        public event GridKeyUp_Enter Enter;
        public event Form_Closing Closing;
        public event GridKeyUp_All KeyUp_All;
                

        /// <summary>
        /// The SysObj overloads forward only the table code and filter; SysObj itself is not passed
        /// on.
        /// </summary>
        public FrameBrowse(SysObject SysObj, string SqlTable) : this(SysObj, SqlTable, "")
        {
        }

        public FrameBrowse(string SqlTable) : this(SqlTable, "")
        {
        }

        public FrameBrowse(SysObject SysObj, string SqlTable, string filter) : this(SqlTable, filter)
        {
        }

        /// <summary>
        /// Set on every key press that reaches the window and not cleared anywhere in this class.
        /// </summary>
        public bool HaveKeydown = false;
        private string _table_view = "";

        /// <summary>
        /// Cached on first read from Listinfo, so Listinfo must be non-null by then; if the column
        /// is blank the cache stays empty and it is read again each time.
        /// </summary>
        private string Table_view
        {
            get
            {
                if (_table_view == "") _table_view = Listinfo["table_view"].ToString().Trim();
                return _table_view;
            }
        }

        public FrameBrowse(string SqlTable, string filter)
        {
            // Loads the catalog definition whose ma_dm equals SqlTable; a null result only shows a
            // message and leaves the object without a window.
            Listinfo = DataLoader.GetSqlFieldValue("dmdm", "ma_dm", SqlTable);
            if (Listinfo == null)
            {
                MessageBox.Show("Khong tim thay danh muc");
            }
            else
            {
                // A blank filter becomes the always-true 1=1, so the merge below always runs and
                // the stored filter ends up at least 1=1.
                if (filter.Trim() == "") filter = "1=1";
                // M_LAN "V" picks full_field, any other language picks full_field2.
                string strBrowse = StartupBase.M_LAN.Equals("V")
                    ? Listinfo["full_field"].ToString()
                    : Listinfo["full_field2"].ToString();
                BrowseFields = strBrowse;

                frmBrw = new FrmFrame(StartupBase.SysObj, Table_view, SysFunc.GetFieldFromStrBrowse(strBrowse),
                    Listinfo["order"].ToString().Replace(";", ","));
                // The 1 = 0 condition returns no rows, only the column schema that the field
                // layout is built from.
                var sql = new SqlCommand
                {
                    CommandText = "Select * from " + Table_view + " where 1 = 0"
                };
                // Must run before the filter merge below, because it assigns Listinfo as
                // frmBrw.ListInfo.
                InitFrameBrowse(ref frmBrw, strBrowse, Sql.ExcuteReader(sql).Tables[0]);


                frmBrw.ToolBar.FrmBrowse = this;
                frmBrw.ToolBar.StyleFrmBrowse = 1;

                // The caller's filter is put in front of the stored one, for example "A" and
                // stored "B" give "A AND B"; the merged text is written back into the shared
                // Listinfo row.
                if (filter != "")
                {
                    if (frmBrw.ListInfo["filter"].ToString().Trim() != "")
                        frmBrw.ListInfo["filter"] = filter + " AND " + frmBrw.ListInfo["filter"].ToString().Trim();
                    else
                        frmBrw.ListInfo["filter"] = filter;
                }

                if (!string.IsNullOrEmpty(frmBrw.ListInfo["filter"].ToString().Trim()))
                    frmBrw.defaultfilter = frmBrw.ListInfo["filter"].ToString();

                // Loads the first frame of rows under the adjusted default filter; the one-way
                // binding makes the grid show dt's default view.
                frmBrw.dt = frmBrw.FrameLoader.GetFrame(frmBrw.GetAdjFilter(frmBrw.defaultfilter), 1, 1);
                frmBrw.SourceBinding.Source = frmBrw.dt.DefaultView;
                frmBrw.SourceBinding.Mode = System.Windows.Data.BindingMode.OneWay;
                frmBrw.GrdBrowse.SetBinding(DataPresenterBase.DataSourceProperty, frmBrw.SourceBinding);
            }
        }

        /// <summary>
        /// hien thi browse
        /// </summary>
        public void ShowDialog()
        {
            // Prepares the window through BrowseHelper, then opens it modally, so the call returns
            // only after the window closes.
            BrowseHelper.ShowBrowse(frmBrw);
            frmBrw.ShowDialog();
        }

        #region Override Event

        /// <summary>
        ///     Khoi tao Browse
        /// </summary>
        /// <param name="oForm">Form</param>
        /// <param name="strBrowse">Chuoi thong tin cot</param>
        /// <param name="dt">data</param>
        private void InitFrameBrowse(ref FrmFrame oForm, string strBrowse, DataTable dt)
        {
            // Sets the window language from the current thread culture, so culture-dependent
            // formatting follows it.
            oForm.Language = System.Windows.Markup.XmlLanguage.GetLanguage(Thread.CurrentThread.CurrentCulture.Name);
            // Builds one field layout from the column string and the empty schema table and adds
            // it to the grid.
            FieldLayout fl = SysFunc.CreateFieldLayout(oForm.GrdBrowse, strBrowse, dt, true);
            oForm.GrdBrowse.FieldLayouts.Add(fl);
            oForm.Left = 0;
            oForm.Top = 0;
            // PreviewKeyDown is used so that this class sees keys before the grid handles them.
            oForm.PreviewKeyDown += OForm_PreviewKeyDown;
            oForm.Closing += oForm_Closing;
            oForm.ListInfo = Listinfo;
        }

        /// <summary>
        /// Maps key presses to events: KeyUp_All fires first for every key, then the key chooses at
        /// most one specific event.
        /// </summary>
        private void OForm_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            HaveKeydown = true;

            if (KeyUp_All != null)
            {
                EventArgs e1 = new EventArgs();
                KeyUp_All(this, e1);
            }
            

            // Modifiers must equal exactly one of Ctrl, Shift or Alt, so Ctrl+F2 is dropped here,
            // while a combination such as Ctrl+Shift+F2 passes and reaches the switch.
            if ((Keyboard.Modifiers == ModifierKeys.Control ||
                 Keyboard.Modifiers == ModifierKeys.Shift ||
                 Keyboard.Modifiers == ModifierKeys.Alt) &&
                (e.Key == Key.F2 ||
                 e.Key == Key.F3 ||
                 e.Key == Key.F5 ||
                 e.Key == Key.F6 ||
                 e.Key == Key.F7 ||
                 e.Key == Key.F8)) return;

            // Ctrl+P raises F7 and Ctrl+N raises F4; these keys have no case in the switch, so
            // nothing else follows.
            if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (F7 != null && frmBrw.GrdBrowse.Records.Count > 0)
                {
                    EventArgs e1 = new EventArgs();
                    F7(this, e1);
                }
            }

            if (e.Key == Key.N && Keyboard.Modifiers ==  ModifierKeys.Control)
            {
                if (F4 != null)
                {
                    EventArgs e1 = new EventArgs();
                    F4(this, e1);
                }
            }

            // Ctrl+F4 raises only Ctrl_F4 and skips the switch, so F4 is not raised as well; F4
            // with Shift or no modifier still reaches the F4 case.
            if (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (Ctrl_F4 != null)
                {
                    EventArgs e1 = new EventArgs();
                    Ctrl_F4(this, e1);
                }
            }
            else
                switch (e.Key)
                {
                    case Key.F1:
                        if (F1 != null)
                        {
                            EventArgs e1 = new EventArgs();
                            F1(this, e1);
                        }
                        break;
                    // F2, F3, F6 and F8 act only on a real data row, not on a missing or non-data
                    // record such as a group row.
                    case Key.F2:
                        if (F2 != null)
                        {
                            if (frmBrw.GrdBrowse.ActiveRecord == null ||
                                frmBrw.GrdBrowse.ActiveRecord.RecordType != RecordType.DataRecord)
                                return;
                            EventArgs e1 = new EventArgs();
                            F2(this, e1);
                        }
                        break;
                    case Key.F3:
                        if (F3 != null)
                        {
                            if (frmBrw.GrdBrowse.ActiveRecord == null ||
                                frmBrw.GrdBrowse.ActiveRecord.RecordType != RecordType.DataRecord)
                                return;

                            // Before F3 is raised the row is checked in the table view; if its key
                            // no longer matches any row, a message is shown and the window reloads
                            // instead.
                            if (CheckExistsdm(((frmBrw.GrdBrowse.ActiveRecord as DataRecord).DataItem as DataRowView).Row) > 0)
                            {
                                EventArgs e1 = new EventArgs();
                                F3(this, e1);
                            }
                            else
                            {
                                ExMessageBox.Show(-490, "Mã không tồn tại!", MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk);
                                frmBrw.ReloadData();
                            }
                        }
                        break;
                    case Key.F4:
                        if (F4 != null)
                        {
                            EventArgs e1 = new EventArgs();
                            F4(this, e1);
                        }
                        break;
                    case Key.F5:
                        if (F5 != null)
                        {
                            EventArgs e1 = new EventArgs();
                            F5(this, e1);
                        }
                        break;
                    case Key.F6:
                        if (F6 != null)
                        {
                            if (frmBrw.GrdBrowse.ActiveRecord == null ||
                                frmBrw.GrdBrowse.ActiveRecord.RecordType != RecordType.DataRecord)
                                return;

                            EventArgs e1 = new EventArgs();
                            F6(this, e1);
                        }
                        break;
                    case Key.F7:
                        if (F7 != null && frmBrw.GrdBrowse.Records.Count > 0)
                        {
                            EventArgs e1 = new EventArgs();
                            F7(this, e1);
                        }
                        break;
                    case Key.F8:
                        if (F8 != null)
                        {
                            if (frmBrw.GrdBrowse.ActiveRecord == null ||
                                frmBrw.GrdBrowse.ActiveRecord.RecordType != RecordType.DataRecord)
                                return;

                            // The active row's values are copied into a detached row of the same
                            // schema, so its keys stay available after the F8 handler changes or
                            // reloads the grid.
                            if (CheckExistsdm(((frmBrw.GrdBrowse.ActiveRecord as DataRecord).DataItem as DataRowView).Row) > 0)
                            {
                                DataTable clone_dr = frmBrw.dt.Clone();
                                DataRow dr = clone_dr.NewRow();
                                // With one record the detached row keeps the default values of a
                                // new row; with more, every branch copies the active row.
                                if (frmBrw.GrdBrowse.Records.Count > 1)
                                {
                                    if (frmBrw.GrdBrowse.ActiveRecord.Index == 0)
                                        dr.ItemArray =
                                            ((frmBrw.GrdBrowse.ActiveRecord as
                                                DataRecord).DataItem as DataRowView).Row.ItemArray;
                                    if (frmBrw.GrdBrowse.ActiveRecord.Index < frmBrw.GrdBrowse.Records.Count - 1)
                                        dr.ItemArray =
                                            ((frmBrw.GrdBrowse.ActiveRecord as
                                                DataRecord).DataItem as DataRowView).Row.ItemArray;
                                    else
                                        dr.ItemArray =
                                            ((frmBrw.GrdBrowse.ActiveRecord as
                                                DataRecord).DataItem as DataRowView).Row.ItemArray;
                                }
                                EventArgs e1 = new EventArgs();
                                F8(this, e1);
                                // Runs at Background priority, after the F8 handler's work already
                                // queued on the dispatcher, and activates the first record whose
                                // key cells all match the saved row.
                                frmBrw.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) delegate
                                {
                                    string[] fields = frmBrw.ListInfo["key"].ToString().Split(new[] {(';')});
                                    for (int j = 0; j < frmBrw.GrdBrowse.Records.Count; j++)
                                    {
                                        int t = 0;
                                        DataRecord d = frmBrw.GrdBrowse.Records[j] as DataRecord;
                                        if (d == null) continue;
                                        foreach (string f in fields) 
                                        {
                                            // Keys are formatted as in CheckExistsdm: DateTime as
                                            // yyyyMMdd, other values as text with ' doubled, then
                                            // compared with the cell's text.
                                            string s = dr[f.Trim()].GetType().Name.Equals("DateTime")
                                                ? string.Format("{0:yyyyMMdd}", dr[f.Trim()])
                                                : dr[f.Trim()].ToString().Replace("'", "''");
                                            string sv = d.Cells[f.Trim()].Value.ToString();
                                            if (sv.Equals(s))
                                                t = t + 1;
                                            else
                                            {
                                                // The first key that differs stops the check, so t
                                                // reaches fields.Length only when every key matched,
                                                // for example two keys both equal give t = 2.
                                                break;
                                            }
                                        }
                                        if (t == fields.Length)
                                        {
                                            frmBrw.GrdBrowse.ActiveRecord = frmBrw.GrdBrowse.Records[j];
                                            return;
                                        }
                                    }
                                });
                            }
                            else
                            {
                                ExMessageBox.Show(-495, "Mã không tồn tại!", MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk);
                                frmBrw.ReloadData();
                            }
                        }
                        break;
                    case Key.F9:
                        if (F9 != null)
                        {
                            EventArgs e1 = new EventArgs();
                            F9(this, e1);
                        }
                        break;
                    case Key.F10:
                        if (F10 != null)
                        {
                            EventArgs e1 = new EventArgs();
                            F10(this, e1);
                        }
                        break;
                    case Key.F11:
                        if (F11 != null)
                        {
                            EventArgs e1 = new EventArgs();
                            F11(this, e1);
                        }
                        break;
                    case Key.F12:
                        if (F12 != null)
                        {
                            EventArgs e1 = new EventArgs();
                            F12(this, e1);
                        }
                        break;
                    case Key.Return:
                        if (Enter != null)
                        {
                            EventArgs e1 = new EventArgs();
                            Enter(this, e1);
                        }
                        break;
                    case Key.C:
                        // Ctrl and Shift together with C copy the grid's text built from
                        // BrowseFields; any exception from the clipboard call is dropped with no
                        // message.
                        if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                            (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)))
                        {
                            try
                            {
                                Clipboard.SetText(SysFunc.GenerateStringBrowse(frmBrw.GrdBrowse, BrowseFields),
                                    TextDataFormat.Text);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        break;
                }
        }

        /// <summary>
        /// Them moi du lieu
        /// </summary>
        public void AddNew()
        {
            // Raises F4 like the F4 key does, for callers that add a record without a key press.
            if (F4 != null)
            {
                EventArgs e1 = new EventArgs();
                F4(this, e1);
            }
        }
        #endregion

        #region Function
        /// <summary>
        /// Returns how many rows in the table view match NewRow on every catalog key; a null row
        /// gives 0 without a query.
        /// </summary>
        public int CheckExistsdm(DataRow NewRow)
        {
            if (NewRow == null) return 0;
            string[] strKey = Listinfo["key"].ToString().Split(new char[] {';'});
            string strfilter = "";
            foreach (string s in strKey)
            {
                // For keys "a;b" with values O'Neil and x the filter becomes a=N'O''Neil' and
                // b=N'x'; DateTime values are written as yyyyMMdd.
                string fieldValue = NewRow[s.Trim()].GetType().Name.Equals("DateTime")
                    ? string.Format("{0:yyyyMMdd}", NewRow[s.Trim()])
                    : NewRow[s.Trim()].ToString().Replace("'", "''");
                strfilter += (strfilter == "" ? "" : " and ") + s.Trim() + "=N'" + fieldValue + "'";
            }
            SqlCommand x = new SqlCommand();
            x.CommandText = "Select COUNT(1) from " + Table_view + " where " + strfilter;
            // The scalar COUNT result is converted through its text form to an int.
            return Convert.ToInt32(Sql.ExcuteScalar(x).ToString());
        }
        #endregion

        /// <summary>
        /// Forwards the window's closing to Closing; the cancel argument is not passed on, so
        /// handlers cannot stop the close through it.
        /// </summary>
        private void oForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Closing == null) return;
            EventArgs e1 = new EventArgs();
            Closing(this, e1);
        }
        #region Nested type: Form_Closing

        /// <summary>
        /// Every delegate below has the same (object, EventArgs) signature and is raised with an
        /// empty EventArgs.
        /// </summary>
        public delegate void Form_Closing(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_All

        public delegate void GridKeyUp_All(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_Ctrl_F4

        public delegate void GridKeyUp_Ctrl_F4(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_Enter

        public delegate void GridKeyUp_Enter(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F1

        public delegate void GridKeyUp_F1(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F10

        public delegate void GridKeyUp_F10(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F11

        public delegate void GridKeyUp_F11(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F12

        public delegate void GridKeyUp_F12(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F2

        public delegate void GridKeyUp_F2(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F3

        public delegate void GridKeyUp_F3(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F4

        public delegate void GridKeyUp_F4(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F5

        public delegate void GridKeyUp_F5(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F6

        public delegate void GridKeyUp_F6(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F7

        public delegate void GridKeyUp_F7(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F8

        public delegate void GridKeyUp_F8(object sender, EventArgs e);

        #endregion

        #region Nested type: GridKeyUp_F9

        public delegate void GridKeyUp_F9(object sender, EventArgs e);

        #endregion
    }
}
