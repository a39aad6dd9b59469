/*
 * Shows a grid of filter criteria loaded from the stored procedure GetAdvFilter3 for the current
 * filterID, and turns the operator and values entered on each row into SQL condition strings, one
 * per table named in tableList. On Loaded, LoadDataSource fetches the field and operator tables
 * and restores earlier values from the static tblAdvSource snapshot, then the field table is bound
 * to xamDataGrid1. _GenerateSQLString refreshes that snapshot and calls GetFilter, which fills
 * arrStrTable and arrStrFilter at matching indexes. Key, focus and edit handlers drive navigation
 * and operator selection, and btnChonTruong_Click merges column choices made in a dialog back into
 * the grid's table.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using DalnoLio;
using System.Collections;
using Infragistics.Windows.Controls.Events;
using System.ComponentModel;
using System.Data.SqlClient;
using GarriLio;
using DalnoLio.ControlLib;
using GarviDor;
using Infragistics.Windows.DataPresenter.Events;
using System.Windows.Threading;

namespace EvbeVel
{
    /// <summary>
    /// Interaction logic for ControlDetailFilter3.xaml
    /// </summary>
    public partial class ControlDetailFilter3 : UserControl
    {
        /// <summary>
        /// Field-definition table bound to the grid. After loading it refers to the same DataTable
        /// object as xam2table, so changes made through either name are shared.
        /// </summary>
        public DataTable tb;
        /// <summary>
        /// First table of the GetAdvFilter3 result. It is removed from its DataSet at load, because
        /// a DataTable can belong to only one DataSet at a time.
        /// </summary>
        public DataTable xam2table;
        /// <summary>
        /// Second table of the GetAdvFilter3 result. It is kept from load until Unloaded clears and
        /// disposes it.
        /// </summary>
        private DataTable tbPhepToan = null;

        /// <summary>
        /// Shared by every instance. The constructor sets "." as the decimal separator and no group
        /// separator, so ConvertDataToSql writes 1234.5 as 1234.5 rather than 1,234.5.
        /// </summary>
        public static CultureInfo enusCulture = new CultureInfo("en-US");

        public string sqlString;
        /// <summary>
        /// Output of GetFilter. It has one entry per element of arrStrTable at the same index, and
        /// an entry stays null when its table got no condition.
        /// </summary>
        public string[] arrStrFilter;
        public string[] arrStrTable;
        /// <summary>
        /// Set to true once the column dialog has changed the criteria rows. Nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool IsChangeListFieldSearch = false;

        public string strFilter = "";
        /// <summary>
        /// Semicolon-separated table names whose order fixes the layout of arrStrFilter. With the
        /// default single space, the list has one empty entry, so only rows whose table_name is
        /// empty map to a table.
        /// </summary>
        public string tableList = " ";
        /// <summary>
        /// Static, so it is shared across instances and outlives each control. It holds a copy of
        /// the grid's table taken in _GenerateSQLString, which LoadDataSource uses to restore
        /// entered values and which _GenerateSQLString reuses as the grid's source when the binding
        /// is gone.
        /// </summary>
        private static DataTable tblAdvSource = null;

        /// <summary>
        /// When this is non-empty, GetFilter prefixes it to column names, so alias "a" and column
        /// so_ct give a.so_ct.
        /// </summary>
        public static readonly DependencyProperty TableAliasProperty = DependencyProperty.Register(
            "TableAlias", typeof(string), typeof(ControlDetailFilter3), new UIPropertyMetadata(""));
        public string TableAlias
        {
            get { return (string)GetValue(TableAliasProperty); }
            set { SetValue(TableAliasProperty, value); }
        }

        public static readonly DependencyProperty GroupBoxStyleResourceKeyProperty = DependencyProperty.Register("GroupBoxStyleResourceKey", typeof(string), typeof(ControlDetailFilter3),
               new UIPropertyMetadata(string.Empty, new PropertyChangedCallback(GroupBoxStyleResourceKeyChanged)));
        public string GroupBoxStyleResourceKey
        {
            get { return (string)GetValue(GroupBoxStyleResourceKeyProperty); }
            set { SetValue(GroupBoxStyleResourceKeyProperty, value); }
        }
        /// <summary>
        /// Looks up the new key as a resource and applies it to group1 only if it is a Style. A key
        /// that cannot be found makes FindResource throw, and the message is shown in a box instead
        /// of being propagated.
        /// </summary>
        private static void GroupBoxStyleResourceKeyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ControlDetailFilter3 ctrl = sender as ControlDetailFilter3;
            try
            {
                Style theStyle = ctrl.FindResource(args.NewValue) as Style;
                if (theStyle != null)
                    ctrl.group1.Style = theStyle;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// The default of true is overwritten on Loaded from the has_advfilter3 flag in the current
        /// menu's command info.
        /// </summary>
        public static readonly DependencyProperty IsEnableSelectFieldProperty = DependencyProperty.Register(
            "IsEnableSelectField", typeof(Boolean), typeof(ControlDetailFilter3), new UIPropertyMetadata(true));
        public Boolean IsEnableSelectField
        {
            get { return (Boolean)GetValue(IsEnableSelectFieldProperty); }
            set { SetValue(IsEnableSelectFieldProperty, value); }
        }

        public static readonly DependencyProperty IsShowCheckTableListProperty = DependencyProperty.Register(
                    "IsShowCheckTableList", typeof(Boolean), typeof(ControlDetailFilter3), new UIPropertyMetadata(true));
        public Boolean IsShowCheckTableList
        {
            get { return (Boolean)GetValue(IsShowCheckTableListProperty); }
            set { SetValue(IsShowCheckTableListProperty, value); }
        }
        public static readonly DependencyProperty filterIDProperty = DependencyProperty.Register(
            "filterID", typeof(string), typeof(ControlDetailFilter3), new UIPropertyMetadata(""));
        public string filterID
        {
            get { return (string)GetValue(filterIDProperty); }
            set { SetValue(filterIDProperty, value); }
        }
        public static readonly DependencyProperty tableNameProperty = DependencyProperty.Register(
           "tableName", typeof(string), typeof(ControlDetailFilter3), new UIPropertyMetadata(""));
        public string tableName
        {
            get { return (string)GetValue(tableNameProperty); }
            set { SetValue(tableNameProperty, value); }
        }
        public static readonly DependencyProperty ParentWinProperty = DependencyProperty.Register(
            "ParentWin", typeof(Window), typeof(ControlDetailFilter3), new UIPropertyMetadata(null));
        public Window ParentWin
        {
            get { return (Window)GetValue(ParentWinProperty); }
            set { SetValue(ParentWinProperty, value); }
        }
        /// <summary>
        /// Setting the separators again on every construction only repeats the same values on the
        /// shared culture.
        /// </summary>
        public ControlDetailFilter3()
        {
            InitializeComponent();

            enusCulture.NumberFormat.NumberDecimalSeparator = ".";
            enusCulture.NumberFormat.NumberGroupSeparator = "";
        }

        /// <summary>
        /// Releases resources, bindings and the grid's source, then empties and disposes the
        /// tables. The grid is unbound first, so it is no longer viewing the rows being cleared.
        /// tblAdvSource is static and is not touched, so its snapshot survives for the next load.
        /// </summary>
        private void ControlDetailFilter3_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Resources.Clear();
                // The handler is attached only briefly inside btnChonTruong_Click. Removing a
                // handler that is not attached does nothing.
                this.SizeChanged -= new SizeChangedEventHandler(_ControlDetailFilter_SizeChanged);
                BindingOperations.ClearAllBindings(this);

                xamDataGrid1.DataSource = null;

                if (tb != null)
                {
                    tb.Clear();
                    tb.Dispose();
                }
                if (xam2table != null)
                {
                    xam2table.Clear();
                    xam2table.Dispose();
                }
                if (tbPhepToan != null)
                {

                    tbPhepToan.Clear();
                    tbPhepToan.Dispose();
                }

                GrdSearch = null;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Public reference to xamDataGrid1. It is set on Loaded and set to null on Unloaded.
        /// </summary>
        public XamDataGrid GrdSearch; 

        private void ControlDetailFilterWin_Loaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            // The menu's command info decides whether field selection is enabled: only the value
            // "1" in has_advfilter3 enables it.
            DataRow info = SysFunc.GetLocalCommandInfo(StartupBase.Menu_Id);
            this.IsEnableSelectField = info["has_advfilter3"].ToString() == "1";

            DataSet ds = LoadDataSource();
            // Both the field table and the operator table are needed. With fewer tables the grid
            // is left without data.
            if (ds.Tables.Count < 2) return;

            tbPhepToan = ds.Tables[1];

            xam2table = ds.Tables[0];
            GrdSearch = xamDataGrid1;
            ds.Tables.Remove(xam2table);

            tb = xam2table;

            // When StartupBase.M_LAN is anything other than "V", captions and operator names are
            // replaced by the caption2 and ten_pt2 columns.
            if (!StartupBase.M_LAN.Equals("V"))
            {
                foreach (DataRow r in tb.Rows)
                {
                    r["caption"] = r["caption2"];
                    r["pheptoan"] = r["ten_pt2"];
                }
            }

            // Binding to DefaultView means the sort later set on the table's DefaultView in
            // btnChonTruong_Click also orders the grid.
            xamDataGrid1.DataSource = tb.DefaultView;
        }

        /// <summary>
        /// If the grid no longer has a DataView as its source, the cached snapshot is rebound and
        /// no new copy is taken. Otherwise a copy of the current table becomes the new snapshot. In
        /// both cases GetFilter then rebuilds arrStrFilter. Errors are logged, and the previous
        /// arrStrFilter is kept.
        /// </summary>
        public void _GenerateSQLString()
        {
            try
            {
                DataView view = xamDataGrid1.DataSource as DataView;
                if (view == null && tblAdvSource != null)
                    xamDataGrid1.DataSource = tblAdvSource.DefaultView; //why ? because changing mouse will lost databind
                else
                {
                    if (view != null)
                        tblAdvSource = view.Table.Copy();
                }
                strFilter = "";
                arrStrFilter = GetFilter();
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        //get list and name of fields
        private DataSet LoadDataSource()
        {
            // Runs GetAdvFilter3 for filterID and returns its DataSet, whose first table holds one
            // row per filterable column. Values the user entered earlier are copied back from
            // tblAdvSource when a snapshot exists.
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "GetAdvFilter3";
            cmd.Parameters.Add("@filter_id", SqlDbType.VarChar).Value = this.filterID;
            cmd.CommandType = CommandType.StoredProcedure;
            DataSet ds = Sql.ExcuteReader(cmd);

            DataTable table = ds.Tables[0];
            // Columns.Add with only a name creates string columns, so both value columns start
            // empty on a fresh load.
            table.Columns.Add("giatri1");
            table.Columns.Add("giatri2");


            // On the first load no snapshot exists, so every row starts with empty values.
            if (tblAdvSource == null || ds.Tables.Count < 1) return ds;
            // FindRows needs the view sorted on exactly the three key columns. The sort is cleared
            // afterwards, since the same DefaultView can serve as the grid's source.
            tblAdvSource.DefaultView.Sort = "filter_id, table_name, column_id";
            foreach (DataRow r in table.Rows)
            {
                // Rows that are not showable keep empty values. The showable column must hold a
                // non-null boolean, because the cast throws otherwise.
                if (!((bool)r["showable"])) continue;

                // filter_id, table_name and column_id together identify one criterion. Only the
                // first match is used.
                DataRowView[] foundRows = tblAdvSource.DefaultView.FindRows(new object[] { r["filter_id"], r["table_name"], r["column_id"] });
                if (foundRows.Length == 0)
                {
                    continue;
                }

                r["giatri1"] = foundRows[0]["giatri1"];
                r["giatri2"] = foundRows[0]["giatri2"];
            }
            tblAdvSource.DefaultView.Sort = "";

            return ds;
        }

        private void btnChonTruong_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits a copy of tb, so the grid's table changes only through the merge
            // below, and only when the dialog reports IsChange.
            ChoseColumnUser3 f = new ChoseColumnUser3(filterID, tableList);
            f.xam2table = xam2table;
            f.tb = tb.Copy();
            f.ShowDialog();

            if (!f.IsChange) return;
            if (f.tb == null) return;
            DataView view = xamDataGrid1.DataSource as DataView;
            var table = view.Table;
            // This snapshot is taken before any rows are added, so rows added by the merge are
            // never considered for removal in the second loop.
            var rows = table.AsEnumerable().ToArray();

            f.tb.AcceptChanges();
            // Only dialog rows with available = 1 count. Grid rows with no such match are removed
            // afterwards.
            f.tb.DefaultView.RowFilter = "available =1";
            foreach (DataRowView r in f.tb.DefaultView)
            {
                if (!StartupBase.M_LAN.Equals("V"))
                {
                    r["caption"] = r["caption2"];
                }
                // Rows are matched on trimmed table_name and column_id. A new row is added from
                // the dialog row's ItemArray, which works because the dialog table is a copy of tb
                // with the same column order. For an existing row only the listed columns are
                // updated, so giatri1 and giatri2 keep the values already entered.
                var row = rows.FirstOrDefault(x => x["table_name"].ToString().Trim() == r["table_name"].ToString().Trim() && x["column_id"].ToString().Trim() == r["column_id"].ToString().Trim());
                if (row == null)
                    table.Rows.Add(r.Row.ItemArray);
                else
                {
                    row["caption"] = r["caption"];
                    row["orders"] = r["orders"];
                    row["ma_dm"] = r["ma_dm"];
                    row["available"] = r["available"];
                    row["showable"] = r["showable"];
                    row["ma_pt"] = r["ma_pt"];
                    row["pheptoan"] = r["pheptoan"];
                }
            }
            var rowViews = f.tb.DefaultView.Cast<DataRowView>().ToArray();
            foreach (DataRow r in rows)
            {
                // Removes each original grid row that has no available match in the dialog. For
                // example, a column the user unticked disappears from the grid.
                var drv = rowViews.FirstOrDefault(x => x["table_name"].ToString().Trim() == r["table_name"].ToString().Trim() && x["column_id"].ToString().Trim() == r["column_id"].ToString().Trim()); if (drv == null) table.Rows.Remove(r);

            }
            // The grid is ordered by orders, and AcceptChanges commits the added, edited and
            // removed rows.
            table.DefaultView.Sort = "orders";
            table.AcceptChanges();
            IsChangeListFieldSearch = true;

            // When autocomplete boxes exist, the containing window, cast to Form, has its width
            // changed by one and back. The SizeChanged handler, which reloads every
            // AutoCompleteTextBox, is attached only for the duration of these two assignments.
            ArrayList autoBoxArray = GetChildsByType(xamDataGrid1, typeof(AutoCompleteTextBox));
            if (autoBoxArray.Count > 0)
            {
                Form p = (Form)Form.FindParent<Window>(this);
                this.SizeChanged += new SizeChangedEventHandler(_ControlDetailFilter_SizeChanged);
                p.Width = p.Width + 1;
                p.Width = p.Width - 1;
                this.SizeChanged -= new SizeChangedEventHandler(_ControlDetailFilter_SizeChanged);
            }
        }

        /// <summary>
        /// Returns the position of tableName in tableList, or -1 if it is not there. Only the list
        /// side is lowercased and trimmed, so callers pass a name that is already lowercase and
        /// trimmed. With tableList "A;b", the name "b" gives 1 and "x" gives -1.
        /// </summary>
        private int GetTableIndex(string tableName)
        {
            int index = -1;
            string[] tblArr = tableList.ToLower().Trim().Split(';');
            for (int j = 0; j < tblArr.Length; j++)
            {
                if (tblArr[j].Trim().ToLower().Equals(tableName))
                {
                    index = j;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Builds a depth-first text listing of the visual tree below d, one element per line, with
        /// one dash of indent per level.
        /// </summary>
        public string GetVisualTree(DependencyObject d, int level)
        {
            string strDisplay = "";
            string space = "";
            for (int i = 0; i < level; i++) space += "-";
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
                strDisplay += space + child.ToString() + "\n";
                strDisplay += this.GetVisualTree(child, level + 1);
            }
            return strDisplay;
        }

        /// <summary>
        /// Searches depth-first below d. The type must match exactly, so subclasses are not
        /// collected, and each element comes before its own descendants.
        /// </summary>
        public ArrayList GetChildsByType(DependencyObject d, Type _type)
        {
            ArrayList lst = new ArrayList();
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
                if (child.GetType().Equals(_type))
                    lst.Add(child);
                lst.AddRange(GetChildsByType(child, _type));
            }
            return lst;
        }

        /// <summary>
        /// Each time an AutoCompleteTextBox loads, the first ScrollViewer found inside the grid is
        /// set to always show its horizontal scroll bar.
        /// </summary>
        private void autoBox_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollViewer scroll = Infragistics.Windows.Utilities.GetDescendantFromType(xamDataGrid1, typeof(ScrollViewer), false) as ScrollViewer;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            AutoCompleteTextBox autoBox = sender as AutoCompleteTextBox;
        }


        /// <summary>
        /// Cancels the date editor's SpinUp and SpinDown commands, so these commands cannot step
        /// the date value.
        /// </summary>
        private void dateEditor_ExecutingCommand(object sender, ExecutingCommandEventArgs e)
        {
            if (e.Command == MaskedEditorCommands.SpinDown) e.Cancel = true;
            if (e.Command == MaskedEditorCommands.SpinUp) e.Cancel = true;
        }

        /// <summary>
        /// For every AutoCompleteTextBox in the grid, pushes its ListID and Filter bindings back to
        /// their source and clears Filter when it is not bound. It then empties the search and show
        /// field lists and calls ReLoadControl. Any error is shown in a message box.
        /// </summary>
        private void ReloadAllAutoTextControl()
        {
            try
            {
                ArrayList autoBoxArray = GetChildsByType(xamDataGrid1, typeof(AutoCompleteTextBox));
                for (int i = 0; i < autoBoxArray.Count; i++)
                {
                    AutoCompleteTextBox txt = autoBoxArray[i] as AutoCompleteTextBox;
                  
                    System.Windows.Data.BindingExpression be = txt.GetBindingExpression(AutoCompleteTextBox.ListIDProperty);
                    if (be != null) be.UpdateSource();

                    be = txt.GetBindingExpression(AutoCompleteTextBox.FilterProperty);
                    if (be != null) be.UpdateSource();
                    else txt.Filter = string.Empty;

                    txt.FieldsSearch = string.Empty;
                    txt.FieldsShow = string.Empty;

                    txt.ReLoadControl();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void _ControlDetailFilter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            ReloadAllAutoTextControl();
        }

        /// <summary>
        /// This handler runs only when the grid has records and an active cell and record.
        /// </summary>
        private void xamDataGrid1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Infragistics.Windows.DataPresenter.XamDataGrid grid = sender as Infragistics.Windows.DataPresenter.XamDataGrid;
            if (grid.Records.Count > 0 && grid.ActiveCell != null && grid.ActiveRecord != null)
            {
                if (e.Key.Equals(Key.Return))
                {
                    // MoveNext is queued at Background priority, so it runs after the grid has
                    // finished handling the Return key itself.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        MoveNext(grid);
                    }));
                }

                string columnName = "";
                if (e.Key == Key.Return && xamDataGrid1.ActiveCell != null)
                    columnName = xamDataGrid1.ActiveCell.Field.Name;
                // Letters and digits start edit mode, so the typed key goes into the cell editor.
                if ((e.Key >= Key.A &&
                   e.Key <= Key.Z) || (e.Key >= Key.D0 &&
                   e.Key <= Key.D9) || (e.Key >= Key.NumPad0 &&
                   e.Key <= Key.NumPad9))
                    xamDataGrid1.ExecuteCommand(DataPresenterCommands.StartEditMode);

                // Any other key that is not an arrow or Return also starts editing when the active
                // cell is the pheptoan field.
                if (!e.Key.Equals(Key.Up) && !e.Key.Equals(Key.Down) && !e.Key.Equals(Key.Left) && !e.Key.Equals(Key.Right)
                    && !e.Key.Equals(Key.Return))
                {
                    columnName = xamDataGrid1.ActiveCell.Field.Name;
                    if (columnName.Equals("pheptoan")) xamDataGrid1.ExecuteCommand(DataPresenterCommands.StartEditMode);
                }
            }

            // Ctrl+T builds the filters and shows each table name beside its condition. Both
            // arrays come from the same tableList split, so their lengths match.
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                Keyboard.IsKeyDown(Key.T))
            {
                _GenerateSQLString();

                string strFilterMsg = "";
                for (int i = 0; i < this.arrStrFilter.Length; i++)
                    strFilterMsg += "\n Filter  " + this.arrStrTable[i] + " =      " + this.arrStrFilter[i];
                System.Windows.MessageBox.Show(strFilterMsg);
            }
        }

        /// <summary>
        /// Field indexes are positional, and maxIndex 3 is the last value field. Below it, the
        /// cursor moves right, except that on field 2 with any operator other than "between" it
        /// jumps to field 1 of the next record, wrapping to the first record. For example, with
        /// ma_pt "=" on record 0 field 2, it goes to record 1 field 1, while with "between" it goes
        /// to record 0 field 3. From field 3 onward it always moves to field 1 of the next record,
        /// wrapping around.
        /// </summary>
        private void MoveNext(Infragistics.Windows.DataPresenter.XamDataGrid grid)
        {
            int curFieldIndex = grid.ActiveCell.Field.Index;
            int curRecordIndex = grid.ActiveRecord.Index;

            int nextFieldIndex;
            string dataType = "";
            int maxIndex = 3;
            if (grid.ActiveRecord == null) return;
            Infragistics.Windows.DataPresenter.DataRecord r = grid.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord;
            System.Data.DataRowView rowView = r.DataItem as System.Data.DataRowView;

            if (grid.ActiveCell.Field.Index < maxIndex)
            {
                nextFieldIndex = grid.ActiveCell.Field.Index + 1;
                dataType = rowView["data_type"].ToString();
                if (rowView["ma_pt"].ToString().Trim().ToLower().Equals("between") || !(curFieldIndex == 2))
                    grid.ActiveCell = r.Cells[nextFieldIndex];
                else
                {
                    if (curRecordIndex + 1 < grid.Records.Count)
                        grid.ActiveCell = ((Infragistics.Windows.DataPresenter.DataRecord)grid.Records[curRecordIndex + 1]).Cells[1];
                    else
                        grid.ActiveCell = ((Infragistics.Windows.DataPresenter.DataRecord)grid.Records[0]).Cells[1];
                }
            }
            else
            {
                if (grid.ActiveRecord.Index < grid.Records.Count - 1)
                {
                    grid.ActiveRecord = grid.Records[grid.ActiveRecord.Index + 1];
                    grid.ActiveCell = ((Infragistics.Windows.DataPresenter.DataRecord)grid.ActiveRecord).Cells[1];
                }
                else grid.ActiveCell = ((Infragistics.Windows.DataPresenter.DataRecord)grid.Records[0]).Cells[1];
            }
        }

        /// <summary>
        /// Re-reads Text from its binding source when the box loads, so it shows the row's current
        /// operator.
        /// </summary>
        private void txtPhepToan_Loaded(object sender, RoutedEventArgs e)
        {
            AutoCompleteTextBox txtPT = sender as AutoCompleteTextBox;
            BindingExpression be = txtPT.GetBindingExpression(AutoCompleteTextBox.TextProperty);
            be.UpdateTarget();
        }

        /// <summary>
        /// When editing of the pheptoan cell ends, copies the chosen operator's pt code into ma_pt.
        /// A deleted or detached result row is skipped, because reading fields from a deleted
        /// DataRow throws.
        /// </summary>
        private void xamDataGrid1_EditModeEnded(object sender, EditModeEndedEventArgs e)
        {
            string fieldname;
            fieldname = e.Cell.Field.Name;
            switch (fieldname)
            {
                case "pheptoan":
                    DataRecord r = e.Cell.Record;
                    DataRowView rowView = r.DataItem as DataRowView;

                    AutoCompleteTextBox autoBox = ControlFunction.GetAutoCompleteControl(e.Editor as ControlHostEditor);
                    if (autoBox.RowResult == null) return;
                    DataRow row = autoBox.RowResult;
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) return;
                    r.Cells["ma_pt"].Value = row["pt"];

                    // Lowercased here to match GetFilter, which also lowercases ma_pt. The "is
                    // emptied" operator takes no values, so both value cells are set to DBNull.
                    string pt = row["pt"].ToString().Trim().ToLower();
                    switch (pt)
                    {
                        case "is emptied":
                            r.Cells["giatri1"].Value = r.Cells["giatri2"].Value = DBNull.Value;
                            break;
                        default:
                            break;
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// If the list info already loaded into the box has a ma_dm that differs from its current
        /// ListID, the box is reset and reloaded before it takes focus.
        /// </summary>
        private void autoBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            AutoCompleteTextBox autoBox = sender as AutoCompleteTextBox;
            if (autoBox != null)
                if (!string.IsNullOrEmpty(autoBox.ListID))
                {
                    if (autoBox.Listinfo != null)
                    {
                        if (!autoBox.Listinfo["ma_dm"].ToString().Trim().Equals(autoBox.ListID.Trim()))
                        {
                            autoBox.Listinfo = null;
                            autoBox.FieldsSearch = "";
                            autoBox.FieldsShow = "";
                            autoBox.Filter = "";
                            autoBox.ReLoadControl();
                            autoBox.EditFrameBrowseProvider();
                        }
                    }
                }
        }

        /// <summary>
        /// One flag shared by all numeric boxes. It reflects the text of whichever box last raised
        /// TextChanged.
        /// </summary>
        private bool isNull = false;
        private void numericBox_TextChanged(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
            NumericTextBox txtNumeric = sender as NumericTextBox;
            isNull = string.IsNullOrEmpty(txtNumeric.Text.Trim());
        }

        private void numericBox_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (isNull)
            {
                // Queued at ApplicationIdle, so the empty box's Value is set to DBNull only after
                // the focus change and pending work have finished.
                this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(()=>
               {
                   NumericTextBox txtNumeric = sender as NumericTextBox;
                   txtNumeric.Value = DBNull.Value;
               }));
            }
        }

        /// <summary>
        /// For rows whose column_id is so_ct or so_ct0, right-aligns the first text editor found
        /// inside each of the two value cells.
        /// </summary>
        private void xamDataGrid1_CellActivated(object sender, CellActivatedEventArgs e)
        {
            if (xamDataGrid1.ActiveCell == null) return;
            Infragistics.Windows.DataPresenter.Cell currentCell = xamDataGrid1.ActiveCell;
            Infragistics.Windows.DataPresenter.DataRecord r = currentCell.Record;

            DataRowView rowView = r.DataItem as DataRowView;
            string colname = rowView["column_id"].ToString(); 
            if (colname == "so_ct" || colname == "so_ct0")
            {
                Infragistics.Windows.Editors.XamTextEditor txt;
                CellValuePresenter cellpresenter = CellValuePresenter.FromCell(r.Cells["giatri1"]);
                ControlHostEditor ctrlHostEditor = cellpresenter.Editor as ControlHostEditor;
                ArrayList lst = GetChildsByType(ctrlHostEditor, typeof(Infragistics.Windows.Editors.XamTextEditor));
                if (lst.Count > 0)
                {
                    txt = lst[0] as Infragistics.Windows.Editors.XamTextEditor;
                    txt.TextAlignment = System.Windows.TextAlignment.Right;
                }

                cellpresenter = CellValuePresenter.FromCell(r.Cells["giatri2"]);
                ctrlHostEditor = cellpresenter.Editor as ControlHostEditor;
                lst = GetChildsByType(ctrlHostEditor, typeof(Infragistics.Windows.Editors.XamTextEditor));
                if (lst.Count > 0)
                {
                    txt = lst[0] as Infragistics.Windows.Editors.XamTextEditor;
                    txt.TextAlignment = System.Windows.TextAlignment.Right;
                }
            }
        }

        /// <summary>
        /// Walks every grid record and appends a condition ending in " AND " to the entry of that
        /// row's table. A row is skipped when its table is not in tableList, when it has no
        /// operator, or when giatri1 is empty and the operator is not "is emptied". Trace for an
        /// "=" text row on so_ct with value X1: the entry gets "LTRIM(RTRIM(so_ct))  = N'X1' AND ",
        /// and the final pass trims it to "LTRIM(RTRIM(so_ct))  = N'X1' ".
        /// </summary>
        public string[] GetFilter()
        {
            string pheptoan = "";
            string Colname = "";
            string giatri1 = "";
            string giatri2 = "";

            arrStrTable = tableList.Split(';');
            int n = arrStrTable.Length;
            // Entries start as null. In C#, += on a null string concatenates as if the string were
            // empty.
            string[] arrStrFilter = new string[n];

            for (int i = 0; i < xamDataGrid1.Records.Count; i++)
            {
                Infragistics.Windows.DataPresenter.DataRecord r = xamDataGrid1.Records[i] as Infragistics.Windows.DataPresenter.DataRecord;
                Infragistics.Windows.DataPresenter.CellCollection cells = r.Cells;
                DataRowView rowView = r.DataItem as DataRowView;

                string id = rowView["pheptoan"].ToString().Trim().ToLower();
                string col_id = rowView["column_id"].ToString().Trim();
                string dataType = rowView["data_type"].ToString();
                pheptoan = rowView["ma_pt"].ToString().Trim().ToLower();
                // Single quotes are doubled here for the LIKE forms. The comparison operators
                // instead format the raw cell value through ConvertDataToSql.
                giatri1 = rowView["giatri1"].ToString().Trim().Replace("'", "''");

                int tb_index = GetTableIndex(rowView["table_name"].ToString().Trim().ToLower());
                if (tb_index == -1 || pheptoan == "") continue;

                if (giatri1 == "" && pheptoan != "is emptied") continue;


                // For ma_vv_me, the value is expanded through the GetChildrenProjectsOf function
                // into a condition on ma_vv, and TableAlias is not applied.
                if (col_id == "ma_vv_me")
                {
                    arrStrFilter[tb_index] += " ma_vv IN (SELECT ma_vv FROM GetChildrenProjectsOf('" + giatri1 + "')) AND ";
                    continue;
                }
                else
                {
                    Colname = col_id;
                    if (!string.IsNullOrEmpty(TableAlias))
                        Colname = TableAlias + "." + Colname;
                }
                // Operator codes are compared in lowercase, and both the joined and the spaced
                // spellings are accepted.
                switch (pheptoan)
                {
                    // "is emptied" tests by data type: null for datetime, zero for numeric, empty
                    // for text, and null or blank for any other type.
                    case "is emptied":
                        switch (dataType)
                        {
                            case "datetime":
                                arrStrFilter[tb_index] += string.Format(" {0} IS NULL AND ", Colname);
                                break;
                            case "numeric":
                                arrStrFilter[tb_index] += string.Format(" ISNULL({0}, 0) = 0 AND ", Colname);
                                break;
                            case "text":
                                arrStrFilter[tb_index] += string.Format(" ISNULL({0}, '') = '' AND ", Colname);
                                break;
                            default:
                                arrStrFilter[tb_index] += string.Format(" ({0} IS NULL OR datalength(rtrim({0}))=0) AND ", Colname);
                                break;

                        }
                        break;
                    case "startswith":
                    case "starts with":
                        arrStrFilter[tb_index] += string.Format(" {0} LIKE N'{1}%' AND ", Colname, giatri1);
                        break;
                    case "endswith":
                    case "ends with":
                        arrStrFilter[tb_index] += string.Format(" {0} LIKE N'%{1}' AND ", Colname, giatri1);
                        break;
                    case "like":
                        arrStrFilter[tb_index] += string.Format(" {0} LIKE N'%{1}%' AND ", Colname, giatri1);
                        break;
                    case "notlike":
                    case "not like":
                        arrStrFilter[tb_index] += string.Format(" {0} NOT LIKE N'%{1}%' AND ", Colname, giatri1);
                        break;
                    // so_ct columns are trimmed on the column side, and "#" becomes the !=
                    // comparison.
                    case "=":
                        giatri1 = this.ConvertDataToSql(rowView["giatri1"], dataType, cells["giatri1"]);
                        if (col_id.StartsWith("so_ct")) Colname = string.Format("LTRIM(RTRIM({0})) ", Colname);
                        arrStrFilter[tb_index] += string.Format("{0} = {1} AND ", Colname, giatri1);
                        break;
                    case "#":
                        giatri1 = this.ConvertDataToSql(rowView["giatri1"], dataType, cells["giatri1"]);
                        if (col_id.StartsWith("so_ct")) Colname = string.Format("LTRIM(RTRIM({0})) ", Colname);
                        arrStrFilter[tb_index] += string.Format("{0} != {1} AND ", Colname, giatri1);
                        break;
                    case ">=":
                        giatri1 = this.ConvertDataToSql(rowView["giatri1"], dataType, cells["giatri1"]);
                        if (col_id.StartsWith("so_ct")) Colname = string.Format("LTRIM(RTRIM({0})) ", Colname);
                        arrStrFilter[tb_index] += string.Format("{0} >= {1} AND ", Colname, giatri1);
                        break;
                    case "<=":
                        giatri1 = this.ConvertDataToSql(rowView["giatri1"], dataType, cells["giatri1"]);
                        if (col_id.StartsWith("so_ct")) Colname = string.Format("LTRIM(RTRIM({0})) ", Colname);
                        arrStrFilter[tb_index] += string.Format("{0} <= {1} AND ", Colname, giatri1);
                        break;
                    // Numeric lists have quotes removed and are then quoted item by item, so "1,
                    // 2" gives '1', '2'. Text lists turn each comma into "', '" inside one quoted
                    // block, so "a,b" gives 'a', 'b' with any spaces kept.
                    case "in":
                        if (col_id.StartsWith("so_ct")) Colname = string.Format("LTRIM(RTRIM({0})) ", Colname);
                        switch (dataType)
                        {
                            case "datetime": break;
                            case "numeric":
                                giatri1 = QuoteListItems(giatri1.Replace("'", ""));
                                arrStrFilter[tb_index] += string.Format(" {0} IN ({1}) AND ", Colname, giatri1);
                                break;
                            case "text":
                                giatri1 = giatri1.Replace(",", "', '");
                                arrStrFilter[tb_index] += string.Format(" {0} IN ('{1}') AND ", Colname, giatri1);
                                break;
                        }
                        break;
                    case "notin":
                    case "not in":
                        if (col_id.StartsWith("so_ct")) Colname = string.Format("LTRIM(RTRIM({0})) ", Colname);
                        switch (dataType)
                        {
                            case "datetime": break;
                            case "numeric":
                                giatri1 = QuoteListItems(giatri1.Replace("'", ""));
                                arrStrFilter[tb_index] += string.Format(" {0} NOT IN ({1}) AND ", Colname, giatri1);
                                break;
                            case "text":
                                giatri1 = giatri1.Replace(",", "', '");
                                arrStrFilter[tb_index] += string.Format(" {0} NOT IN ('{1}') AND ", Colname, giatri1);
                                break;
                        }
                        break;
                    // Both bounds go through ConvertDataToSql. datetime and numeric use BETWEEN,
                    // and other types use a >= and <= pair.
                    case "between":
                        giatri1 = this.ConvertDataToSql(rowView["giatri1"], dataType, cells["giatri1"]);
                        giatri2 = this.ConvertDataToSql(rowView["giatri2"], dataType, cells["giatri2"]);

                        switch (dataType)
                        {
                            case "datetime":
                            case "numeric":
                                arrStrFilter[tb_index] += string.Format(" {0} BETWEEN {1} AND {2} AND ", Colname, giatri1, giatri2);
                                break;
                            default:
                                arrStrFilter[tb_index] += string.Format(" {0} >= {1} AND {0} <= {2} AND ", Colname, giatri1, giatri2);
                                break;
                        }

                        break;
                    // Any operator code not listed above is treated as equality.
                    default:
                        giatri1 = this.ConvertDataToSql(rowView["giatri1"], dataType, cells["giatri1"]);
                        if (col_id.StartsWith("so_ct"))
                            arrStrFilter[tb_index] += string.Format(" LTRIM(RTRIM({0})) = {1} AND ", Colname, giatri1);
                        else
                            arrStrFilter[tb_index] += string.Format(" {0} = {1} AND ", Colname, giatri1);
                        break;
                }
            }

            // Removes the trailing "AND " from each entry when its last four characters contain
            // "AND". Entries that got no condition stay null.
            for (int i = 0; i < n; i++)
            {
                int index = GetTableIndex(arrStrTable[i].ToLower().Trim());
                if (arrStrFilter[index] != null)
                {
                    if (arrStrFilter[index].Length > 4)
                    {
                        if (arrStrFilter[index].Substring(arrStrFilter[index].Length - 4, 4).Contains("AND"))
                            arrStrFilter[index] = arrStrFilter[index].Substring(0, arrStrFilter[index].Length - 4);
                    }
                }
                else
                    arrStrFilter[index] = null;
            }

            return arrStrFilter;
        }

        /// <summary>
        /// Formats one value as an SQL literal according to its data type. Text becomes N'...' with
        /// single quotes doubled. A date is read from the cell's DateTextBox as 'yyyyMMdd'; if no
        /// such box is found, the result is an empty string.
        /// </summary>
        public string ConvertDataToSql(object value, string datatype, Infragistics.Windows.DataPresenter.Cell cell)
        {
            string data = "";
            switch (datatype)
            {
                case "text":
                    data = string.Format("N'{0}'", Convert.ToString(value).Replace("'","''"));
                    break;
                case "datetime":
                    CellValuePresenter cellpresenter = CellValuePresenter.FromCell(cell);
                    ControlHostEditor ctrlHostEditor = cellpresenter.Editor as ControlHostEditor;
                    ArrayList lst = GetChildsByType(ctrlHostEditor, typeof(DateTextBox));
                    if (lst.Count > 0)
                    {
                        DateTextBox dateTxt = lst[0] as DateTextBox;
                        data = string.Format("'{0:yyyyMMdd}'", dateTxt.dValue);
                    }
                    break;
                // A number is taken from the cell's NumericTextBox using the en-US culture, so
                // 1234.5 becomes '1234.5'. Without that box, the raw value is quoted, and null or
                // DBNull gives an unquoted 0.
                case "numeric":
                    cellpresenter = CellValuePresenter.FromCell(cell);
                    ctrlHostEditor = cellpresenter.Editor as ControlHostEditor;
                    lst = GetChildsByType(ctrlHostEditor, typeof(NumericTextBox));
                    if (lst.Count > 0)
                    {
                        NumericTextBox numeBox = lst[0] as NumericTextBox;
                        data = string.Format("'{0}'", numeBox.nValue.ToString(enusCulture));
                    }
                    else
                    {
                        if (value == null || value == DBNull.Value)
                            data = "0";
                        else
                            data = string.Format("'{0}'", value.ToString().Replace("'", "''"));
                    }
                    break;
                default:
                    data = string.Format("'{0}'", Convert.ToString(value).Replace("'", "''"));
                    break;
            }
            return data;
        }

        /// <summary>
        /// Splits on commas, trims each item, doubles its single quotes and wraps it in quotes. For
        /// example, "1, 2,3" gives '1', '2', '3', and an empty string gives ''.
        /// </summary>
        private static string QuoteListItems(string values)
        {
            return string.Join(", ", values.Split(',').Select(v => "'" + v.Trim().Replace("'", "''") + "'"));
        }

        /// <summary>
        /// Moves the caret to the end of the existing text whenever the editor gains focus.
        /// </summary>
        private void textbox_GotFocus(object sender, RoutedEventArgs e)
        {
            Infragistics.Windows.Editors.XamTextEditor txt = sender as Infragistics.Windows.Editors.XamTextEditor;
            txt.SelectionStart = txt.TextLength;
        }

    }
}
