/*
 * Lets the user pick and order the columns of a dynamic browse report, then turns the chosen list
 * into a SELECT column list, LEFT JOIN clauses and a browse layout string. Form_Loaded parses the
 * caller-set lstColumnUsed into tbUsed, the chosen columns ordered by their position value. It
 * also parses the current table's vbrowse or ebrowse layout from dynamicreportDetail into
 * tbLstCol, every offered column, with the grid showing only those whose isused flag is 0. The
 * move, add, delete and sub-column handlers edit both tables in place, flipping isused so an added
 * column leaves the available list and a deleted one returns to it. On OK, GenerateString fills
 * _select, _join and _vbrowse and sets isOk, for the caller to read after the dialog closes. F3
 * opens a grid for maintaining the dynamicreportDetail rows of the current procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalnoLio;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Input;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using ZalveMex;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;


namespace GarriLio.SM.FormBrowseDynamic
{
    /// <summary>
    /// Interaction logic for FormSelectColumn.xaml
    /// </summary>
    public partial class FrmSelectColumn : DalnoLio.Form
    {
        /// <summary>
        /// Chosen columns bound to GrdColUsed. The code writes its columns by index: 0 field, 1
        /// name, 2 format, 3 position, 4 col_join, 5 tab_join, 6 key_join, 7 hasdetail, 8 col_pair.
        /// Display order comes from position, which may have gaps after deletes, so the move
        /// handlers look for the nearest neighbour rather than position ± 1.
        /// </summary>
        DataTable tbUsed;
        /// <summary>
        /// Every column offered for the current table, bound to GrdListCol through a view filtered
        /// on isused = 0. Indices used in code: 0 field, 1 name, 2 format, 3 position, 4 isused, 5
        /// key_join, 6 hasdetail, 7 col_pair.
        /// </summary>
        DataTable tbLstCol;
        public string lstColumnUsed = "";
        /// <summary>
        /// Set true only when OK passes the empty-list check, so a caller can tell a confirmed
        /// close from a cancel or window close.
        /// </summary>
        public bool isOk = false;
        /// <summary>
        /// Outputs filled by GenerateString on OK: the select list with each column prefixed by a
        /// table alias, the concatenated LEFT JOIN text, and the ';'-separated layout string.
        /// </summary>
        public string _select;
        public string _join;
        public string _vbrowse;
        /// <summary>
        /// Filled each time F3 is pressed and shared with _browse_F4, which adds new rows to this
        /// same table so they show in the open browse grid.
        /// </summary>
        private DataTable _tbdynamicreportDetail = new DataTable();
        public FrmSelectColumn()
        {
            this.InitializeComponent();
            // A negative bottom margin pulls the OK/Cancel strip down by 7 units.
            this.Gridokcancel.Margin = new Thickness(0, 0, 0, -7);
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // Catalog information whose doi_ma column holds a ';'-separated list of field names
            // and whose ma_dm names a catalog table. It is used below to decide whether a field
            // gets the hasdetail flag.
            DataTable _tb = StartupBase.SysObj.DmdmInfo;
            SqlCommand _cmd = new SqlCommand("select * from dynamicreportDetail where [procedure] LIKE @procedure");
            // A null procedure is sent as an empty string, so the LIKE then matches only rows with
            // an empty procedure.
            _cmd.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = (object)FormBrowseDynamic.procedure ?? "";
            DataTable _tbDetail = Sql.ExcuteReader(_cmd).Tables[0];
            DataRow[] _lstDetail = null;

            // Detail rows whose ';'-separated ten_bang list does not contain the current table
            // name, i.e. the entries for other tables of the same procedure.
            DataRow[] _lstRemove = _tbDetail.AsEnumerable().Where(x => !IsOK(x["ten_bang"].ToString().ToUpper(), FormBrowseDynamic.ten_bang.ToUpper())).ToArray();

            tbUsed = new DataTable();
            tbUsed.Columns.Add("field", typeof(string));
            tbUsed.Columns.Add("name", typeof(string));
            tbUsed.Columns.Add("format", typeof(string));
            tbUsed.Columns.Add("position", typeof(int));
            tbUsed.Columns.Add("col_join", typeof(string));
            tbUsed.Columns.Add("tab_join", typeof(string));
            tbUsed.Columns.Add("key_join", typeof(string));
            tbUsed.Columns.Add("hasdetail", typeof(int));
            tbUsed.Columns.Add("col_pair", typeof(string));

            tbLstCol = new DataTable();
            tbLstCol.Columns.Add("field", typeof(string));
            tbLstCol.Columns.Add("name", typeof(string));
            tbLstCol.Columns.Add("format", typeof(string));
            tbLstCol.Columns.Add("position", typeof(int));
            tbLstCol.Columns.Add("isused", typeof(int));
            tbLstCol.Columns.Add("key_join", typeof(string));
            tbLstCol.Columns.Add("hasdetail", typeof(int));
            tbLstCol.Columns.Add("col_pair", typeof(string));

            // lstColumnUsed holds entries separated by ';', each shaped like
            // "field:h=Heading:j=col|table|key:...". Empty entries are skipped, so an empty string
            // yields no rows. Each row's position is its index in this string.
            string[] _arryCol = lstColumnUsed.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Example: "ma_kh_ten_kh:200:j=ma_kh|dmkh|ma_kh:h=Customer" gives field "ten_kh", name
            // "Customer", col_join "ma_kh", tab_join "dmkh", key_join "ma_kh", and keeps the whole
            // entry as format.
            for (int i = 0; i < _arryCol.Length; i++)
            {
                string _col = _arryCol[i];
                string[] _cols = _col.Split(':');
                DataRow _dr = tbUsed.NewRow();
                // The complete entry text is kept as the format so GenerateString can rebuild the
                // layout tokens later.
                _dr[2] = _col;
                _dr[3] = i;

                for (int j = 0; j < _cols.Length; j++)
                {
                    if (j == 0)
                        _dr[0] = _cols[j];
                    else
                    {
                        // Only tokens with exactly one '=' are read, and only the h and j keys
                        // matter. Width and other tokens stay only inside format.
                        string[] _temp = _cols[j].Split('=');
                        if (_temp.Length == 2)
                        {
                            if (_temp[0].ToLower().Equals("h"))
                                _dr[1] = _temp[1];
                            else if (_temp[0].ToLower().Equals("j"))
                            {
                                // A j value must have three '|'-separated parts, in the order
                                // local column, joined table, key column in that table.
                                string[] _joins = _temp[1].Split('|');
                                _dr[4] = _joins[0];
                                _dr[5] = _joins[1];
                                _dr[6] = _joins[2];

                                // Removes the first occurrence of "col_join_" from the field so
                                // tbUsed stores the joined table's own column. GenerateString adds
                                // the prefix back as the alias. The text is escaped so '_' and
                                // other characters are matched literally.
                                Regex _reg = new Regex(Regex.Escape(_joins[0].ToString() + "_"));
                                _dr[0] = _reg.Replace(_dr[0].ToString(), "", 1);
                            }
                        }
                    }
                }

                string _field = _dr[0].ToString();
                // hasdetail becomes 1 when some DmdmInfo row lists this field in doi_ma and its
                // ma_dm equals the ten_bang of a detail row for another table.
                _dr[7] = 0;
                _lstDetail = _tb.AsEnumerable().Where(x => IsOK(x["doi_ma"].ToString().ToUpper(), _field.ToUpper())).ToArray();
                if (_lstDetail.Length != 0 && _lstRemove.Length != 0)
                {
                    foreach (DataRow _row in _lstDetail)
                    {
                        string _ma_dm = _row["ma_dm"].ToString().Trim();
                        if (_lstRemove.Any(x => _ma_dm == x["ten_bang"].ToString().Trim()))
                            _dr[7] = 1;
                    }
                }

                tbUsed.Rows.Add(_dr);
            }

            //Lấy thêm cột col_pair tjác vào tbUsed
            _cmd = new SqlCommand("select * from dynamicreportDetail where [procedure] LIKE @procedure");
            _cmd.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = (object)FormBrowseDynamic.procedure ?? "";
            DataTable _tbCol_pair = Sql.ExcuteReader(_cmd).Tables[0];
            for (int i = 0; i < this.tbUsed.Rows.Count; i++)
            {
                DataRow[] _ltrow = _tbCol_pair.Rows.Cast<DataRow>().Where(x => x["key_join"].ToString().Trim() == tbUsed.Rows[i]["key_join"].ToString().Trim() && x["ten_bang"].ToString().Trim().ToUpper() == tbUsed.Rows[i]["tab_join"].ToString().Trim().ToUpper()).ToArray();
                if (_ltrow.Count() != 0)
                {
                    tbUsed.Rows[i]["col_pair"] = _ltrow[0]["col_pair"];
                }
            }

            DataTable _tbfiltertable = null;
            // This lookup uses an exact trimmed, case-insensitive name, unlike the list-based IsOK
            // test above. If no row matches, an empty clone is used, the block below is skipped,
            // and neither grid is bound.
            DataRow[] _dr2 = _tbCol_pair.Rows.Cast<DataRow>().Where(x => x["ten_bang"].ToString().Trim().ToUpper() == FormBrowseDynamic.ten_bang.ToUpper()).ToArray();
            if (_dr2.Count() == 0)
            {
                _tbfiltertable = _tbCol_pair.Clone();
            }
            else
                _tbfiltertable = _dr2.CopyToDataTable();

            if (_tbfiltertable.Rows.Count > 0)
            {
                string[] _selectArr = null;
                // The Vietnamese layout (vbrowse) is used when M_LAN is "V", otherwise the English
                // one (ebrowse). Only the first matching row is read.
                if (StartupBase.M_LAN == "V")
                    _selectArr = _tbfiltertable.Rows[0]["vbrowse"].ToString().Split(';');
                else
                    _selectArr = _tbfiltertable.Rows[0]["ebrowse"].ToString().Split(';');

                int _posSelect = 0;
                // The split keeps empty entries, so a trailing ';' in the layout yields one extra
                // row with an empty field.
                for (int i = 0; i < _selectArr.Length; i++)
                {
                    string _col = _selectArr[i];
                    string[] _cols = _col.Split(':');
                    DataRow _dr = tbLstCol.NewRow();
                    _dr[2] = _col;
                    _dr[3] = _posSelect;
                    _posSelect++;
                    for (int j = 0; j < _cols.Length; j++)
                    {
                        if (j == 0)
                        {
                            _dr[0] = _cols[j];
                            _dr[6] = 0;
                            // For a field listed in some DmdmInfo doi_ma, hasdetail is 1 if any
                            // detail row of this procedure for another table has a ten_bang equal
                            // to that catalog's ma_dm. This runs one database query per such
                            // field.
                            _lstDetail = _tb.AsEnumerable().Where(x => IsOK(x["doi_ma"].ToString().ToUpper(), _dr[0].ToString().ToUpper())).ToArray();
                            if (_lstDetail.Length != 0)
                            {
                                _cmd = new SqlCommand("select * from dynamicreportDetail where [procedure] LIKE @procedure AND ten_bang NOT LIKE @ten_bang");
                                _cmd.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = (object)FormBrowseDynamic.procedure ?? "";
                                _cmd.Parameters.Add("@ten_bang", SqlDbType.NVarChar).Value = (object)FormBrowseDynamic.ten_bang ?? "";
                                DataTable _tableDynamicCheckDetail = Sql.ExcuteReader(_cmd).Tables[0];
                                if (_tableDynamicCheckDetail.Rows.Count > 0)
                                {
                                    foreach (DataRow _row in _tableDynamicCheckDetail.Rows)
                                    {
                                        foreach (DataRow _row1 in _lstDetail)
                                        {
                                            if (_row["ten_bang"].ToString().Trim().ToUpper().Equals(_row1["ma_dm"].ToString().Trim().ToUpper()))
                                            {
                                                _dr[6] = 1;
                                            }
                                        }
                                    }
                                }
                            }

                            // With no wildcards the LIKE acts as an equality test. A match means
                            // the column is already chosen, so isused = 1 keeps it out of the
                            // filtered available list.
                            if (tbUsed.Select("field LIKE '" + _cols[j].Trim() + "'").Length == 0)
                                _dr[4] = 0;
                            else
                                _dr[4] = 1;
                        }
                        else if (_dr != null)
                        {
                            string[] _temp = _cols[j].Split('=');
                            if (_temp.Length == 2)
                            {
                                // Only the heading key is read here. A j token in the layout does
                                // not fill join columns in tbLstCol.
                                if (_temp[0].ToLower().Equals("h"))
                                    _dr[1] = _temp[1];
                            }
                        }
                    }
                    if (_dr != null)
                        tbLstCol.Rows.Add(_dr);
                }

                this.GrdColUsed.DataSource = tbUsed.DefaultView;

                // The filter is what makes add and delete look like moves between the two grids.
                // Flipping a row's isused hides it from or shows it in GrdListCol.
                tbLstCol.DefaultView.RowFilter = "isused = 0";
                this.GrdListCol.DataSource = tbLstCol.DefaultView;
            }
        }

        /// <summary>
        /// Walks tbUsed in position order and builds three strings. The select list gets "a.col"
        /// for base columns and "tab_col.field as col_field" for joined ones. The join list gets
        /// one LEFT JOIN per distinct alias. The layout list gets each row's format with its
        /// heading replaced by the current name. At least one row is required, because the trailing
        /// separators are cut off at the end.
        /// </summary>
        public void GenerateString(out string _select, out string _join, out string _vbrowse)
        {
            string slcString = "";
            string joinString = "";
            string vbrowseString = "";

            DataView dv = tbUsed.DefaultView;
            // This sets the sort on tbUsed's DefaultView, the same view bound to GrdColUsed, and
            // copies the rows out in that order.
            dv.Sort = "position asc";
            DataTable sortedTbUsed = dv.ToTable();
            Dictionary<string, string> _dicCol_pair = new Dictionary<string, string>();

            foreach (DataRow _row in sortedTbUsed.Rows)
            {
                _dicCol_pair.Clear();
                if (!string.IsNullOrEmpty(_row["col_pair"].ToString().Trim()))
                {
                    // col_pair is a ','-separated list of "column:replacement" pairs, each needing
                    // a ':' and a distinct left side. Where a row's field or key_join appears on
                    // the left, the replacement column name is used in the SQL instead.
                    string[] _col_pairArr = _row["col_pair"].ToString().Trim().Split(',');
                    foreach (string _col_pair in _col_pairArr)
                    {
                        string[] temp = _col_pair.Split(':');
                        _dicCol_pair.Add(temp[0], temp[1]);
                    }
                }

                // Rows added by btnAdd never set col_join, so they always take this base-table
                // branch.
                if (string.IsNullOrEmpty(_row["col_join"].ToString()))
                {
                    string vbString = _row["format"].ToString();
                    string[] vbArr = vbString.Split(':');
                    vbString = "";

                    // Example: format "ma_vt:100:h=Mã" with name "Item" becomes
                    // ":ma_vt:100:h=Item", and Substring(1) drops the leading ':' to give
                    // "ma_vt:100:h=Item;".
                    foreach (string _vb in vbArr)
                    {
                        if (!string.IsNullOrEmpty(_vb))
                            if (!_vb.ToLower().StartsWith("h="))
                                vbString = vbString + ":" + _vb;
                            else
                            {
                                vbString = vbString + ":h=" + _row["name"].ToString();
                            }
                    }

                    vbrowseString = vbrowseString + vbString.Substring(1) + ";";

                    if (_dicCol_pair.ContainsKey(_row["field"].ToString()))
                        slcString = slcString + "a." + _dicCol_pair[_row["field"].ToString()] + ", ";
                    else
                        slcString = slcString + "a." + _row["field"].ToString() + ", ";
                }
                else
                {
                    string vbString = _row["format"].ToString();
                    // Drops the first token, the stored field, because the layout entry is rebuilt
                    // below with the col_join prefix put back in front of the field.
                    vbString = vbString.Substring(vbString.IndexOf(':'));
                    string[] vbArr = vbString.Split(':');
                    vbString = "";

                    foreach (string _vb in vbArr)
                    {
                        if (!string.IsNullOrEmpty(_vb))
                            if (!_vb.ToLower().StartsWith("j=") && !_vb.ToLower().StartsWith("h="))
                                vbString = vbString + ":" + _vb;

                            else if (_vb.ToLower().StartsWith("h="))
                                vbString = vbString + ":h=" + _row["name"].ToString();
                    }

                    // Example: field "ten_kh", col_join "ma_kh", tab_join "dmkh", key_join
                    // "ma_kh", format "ma_kh_ten_kh:200:j=ma_kh|dmkh|ma_kh:h=Tên", name
                    // "Customer". The entry becomes
                    // "ma_kh_ten_kh:J=ma_kh|dmkh|ma_kh:200:h=Customer".
                    vbString = ":J=" + _row["col_join"].ToString() + "|" + _row["tab_join"].ToString() + "|" + _row["key_join"].ToString() + "" + vbString;
                    vbrowseString = vbrowseString + _row["col_join"].ToString() + "_" + _row["field"].ToString() + vbString + ";";

                    // Continuing the example, this adds "dmkh_ma_kh.ten_kh as ma_kh_ten_kh, ". The
                    // alias is tab_join + "_" + col_join, so two local columns joining the same
                    // table get separate aliases.
                    if (_dicCol_pair.ContainsKey(_row["field"].ToString()))
                        slcString = slcString + _row["tab_join"].ToString() + "_" + _row["col_join"].ToString() + "." + _dicCol_pair[_row["field"].ToString()] + " as " + _row["col_join"].ToString() + "_" + _row["field"].ToString() + ", ";
                    else
                        slcString = slcString + _row["tab_join"].ToString() + "_" + _row["col_join"].ToString() + "." + _row["field"].ToString() + " as " + _row["col_join"].ToString() + "_" + _row["field"].ToString() + ", ";

                    // For the example this gives " LEFT JOIN dmkh dmkh_ma_kh ON dmkh_ma_kh.ma_kh =
                    // a.ma_kh". A col_pair entry for key_join replaces the key column on the
                    // joined side.
                    string jString = " LEFT JOIN " + _row["tab_join"].ToString() + " " + _row["tab_join"].ToString() + "_" + _row["col_join"].ToString() + " ON " + _row["tab_join"].ToString() + "_" + _row["col_join"].ToString() + "." + _row["key_join"].ToString().Trim() + " = a." + _row["col_join"].ToString().Trim();
                    if (_dicCol_pair.ContainsKey(_row["key_join"].ToString().Trim()))
                        jString = " LEFT JOIN " + _row["tab_join"].ToString() + " " + _row["tab_join"].ToString() + "_" + _row["col_join"].ToString() + " ON " + _row["tab_join"].ToString() + "_" + _row["col_join"].ToString() + "." + _dicCol_pair[_row["key_join"].ToString().Trim()] + " = a." + _row["col_join"].ToString().Trim();
                    // Several fields read through the same join produce identical join text, and
                    // this check keeps that text only once.
                    if (!joinString.Contains(jString))
                        joinString += jString;
                }
            }

            // Cuts the final ';' and the final ", ". With no rows both strings are empty and
            // Substring would throw, which is why the OK handler checks the count first.
            _vbrowse = vbrowseString.Substring(0, vbrowseString.Length - 1);
            _select = slcString.Substring(0, slcString.Length - 2);
            _join = joinString;
        }

        /// <summary>
        /// Moves the active chosen column one place up by exchanging positions with the nearest row
        /// that has a smaller position. Example: positions 0, 2, 5 with 5 active gives the active
        /// row 4 and the neighbour 5, so the order flips even across gaps.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (this.GrdColUsed.ActiveRecord != null)
            {
                if (this.GrdColUsed.ActiveRecord.RecordType == RecordType.DataRecord)
                {
                    DataRowView drv = (this.GrdColUsed.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                    int pos = Convert.ToInt16(drv["position"]);
                    var lstUp = tbUsed.Select("position <= " + (pos - 1).ToString()).OrderByDescending(t => t.Field<int>("position")).ToList();

                    // At the top no smaller position exists and nothing changes.
                    if (lstUp.Count > 0)
                    {
                        drv["position"] = pos - 1;
                        lstUp[0]["position"] = pos;
                    }

                    this.GrdColUsed.Records.RefreshSort();
                    // Runs after the grid re-sorts. If the record just above the active one is out
                    // of view, the active record is scrolled into view.
                    this.GrdColUsed.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        //Đảm bảo dòng vừa di chuyển nằm trong vùng nhìn thấy được
                        var currentIndex = GrdColUsed.ActiveRecord.Index;
                        if (!(currentIndex - 1 < 0))
                            currentIndex--;

                        if (!this.GrdColUsed.GetRecordsInView(false).Contains(this.GrdColUsed.Records[currentIndex]))
                            this.GrdColUsed.BringRecordIntoView(this.GrdColUsed.ActiveRecord);
                    }));
                }
            }
        }

        /// <summary>
        /// Mirror of btnUp_Click. It exchanges with the nearest larger position, giving the active
        /// row pos + 1 and the neighbour pos, and does nothing at the bottom.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (this.GrdColUsed.ActiveRecord != null)
            {
                if (this.GrdColUsed.ActiveRecord.RecordType == RecordType.DataRecord)
                {
                    DataRowView drv = (this.GrdColUsed.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                    int pos = Convert.ToInt16(drv["position"]);
                    var lstUp = tbUsed.Select("position >= " + (pos + 1).ToString()).OrderBy(t => t.Field<int>("position")).ToList();

                    if (lstUp.Count > 0)
                    {
                        drv["position"] = pos + 1;
                        lstUp[0]["position"] = pos;
                    }

                    this.GrdColUsed.Records.RefreshSort();
                    this.GrdColUsed.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        //Đảm bảo dòng vừa di chuyển nằm trong vùng nhìn thấy được
                        var currentIndex = GrdColUsed.ActiveRecord.Index;
                        if (!(currentIndex + 1 > GrdColUsed.Records.Count - 1))
                            currentIndex++;

                        if (!this.GrdColUsed.GetRecordsInView(false).Contains(this.GrdColUsed.Records[currentIndex]))
                            this.GrdColUsed.BringRecordIntoView(this.GrdColUsed.ActiveRecord);
                    }));
                }
            }
        }

        /// <summary>
        /// Copies the active available column into tbUsed. If a chosen row is active, the new row
        /// is inserted before it. Otherwise it is appended after the highest position.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (this.GrdListCol.ActiveRecord != null && this.GrdListCol.ActiveRecord.RecordType == RecordType.DataRecord)
                if (this.GrdColUsed.ActiveRecord != null && this.GrdColUsed.ActiveRecord.RecordType == RecordType.DataRecord)
                {
                    //Chèn trước dòng đang chọn
                    DataRowView drv = (this.GrdColUsed.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                    DataRowView drvold = (this.GrdListCol.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                    int pos = Convert.ToInt16(drv["position"]);
                    // Shifts the active row and everything after it down one place so the new row
                    // can take the active row's position. Example: positions 0, 1, 2 with 1 active
                    // become 0, 2, 3, and the new row gets 1.
                    var lstUp = tbUsed.Select("position >= " + pos.ToString());
                    foreach (DataRow row in lstUp)
                        row["position"] = Convert.ToInt32(row["position"]) + 1;

                    DataRow _newdr = tbUsed.NewRow();
                    _newdr[0] = drvold[0];
                    _newdr[1] = drvold[1];
                    _newdr[2] = drvold[2];
                    _newdr[3] = pos;
                    tbUsed.Rows.Add(_newdr);

                    //Set active dòng vừa thêm
                    this.GrdColUsed.Records.RefreshSort();
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        // The active record is still the row that was pushed down one index, so
                        // the record just before it is the one inserted.
                        this.GrdColUsed.ActiveRecord = this.GrdColUsed.Records[this.GrdColUsed.ActiveRecord.Index - 1];
                    }));

                    // The values were copied out first because setting isused to 1 removes this
                    // row from GrdListCol's filtered view.
                    drvold.Row[4] = 1;
                }
                else
                {
                    //Chèn cuối lưới, không có dòng nào được chọn
                    DataRowView drvold = (this.GrdListCol.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                    // maxpos starts at 0, so appending to an empty list gives position 1.
                    int maxpos = 0;
                    foreach (DataRow row in tbUsed.Rows)
                    {
                        var pos = row.Field<int>("position");
                        maxpos = Math.Max(maxpos, pos);
                    }
                    DataRow _newdr = tbUsed.NewRow();
                    _newdr[0] = drvold[0];
                    _newdr[1] = drvold[1];
                    _newdr[2] = drvold[2];
                    _newdr[3] = maxpos + 1;
                    tbUsed.Rows.Add(_newdr);

                    //Set active dòng vừa thêm
                    GrdColUsed.Records.RefreshSort();
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        this.GrdColUsed.ExecuteCommand(Infragistics.Windows.DataPresenter.DataPresenterCommands.RecordLastOverall);
                    }));

                    drvold.Row[4] = 1;
                }
        }

        /// <summary>
        /// Removes the active chosen row and clears isused on the first available row with the same
        /// field, so that column reappears in GrdListCol. The remaining positions keep their gap,
        /// which the move handlers tolerate.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.GrdColUsed.ActiveRecord != null && this.GrdColUsed.ActiveRecord.RecordType == RecordType.DataRecord)
            {
                DataRowView drv = (this.GrdColUsed.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                foreach (DataRow row in tbLstCol.Rows)
                {
                    if (row["field"].ToString().Equals(drv["field"].ToString()))
                    {
                        row[4] = 0;
                        break;
                    }
                }
                tbUsed.Rows.Remove(drv.Row);
                this.GrdColUsed.Records.RefreshSort();
            }
        }
        /// <summary>
        /// Opens the sub-column dialog for the row stored in the clicked button's Tag and hands it
        /// both tables to edit directly. After it closes, the grid is re-sorted and the row whose
        /// field equals fieldResult is activated and scrolled into view.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            FrmSelectSubColumn _frm = new FrmSelectSubColumn();
            _frm.field = ((sender as Button).Tag as DataRowView)["field"].ToString();
            _frm.parentRow = (sender as Button).Tag as DataRowView;
            _frm.tbLstCol = tbLstCol;
            _frm.tbUsed = tbUsed;
            _frm.Owner = this;
            _frm.ShowDialog();
            this.GrdColUsed.Records.RefreshSort();
            this.GrdColUsed.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                {
                    // Runs at background priority so the search sees the records in their
                    // re-sorted order.
                    for (int i = 0; i < GrdColUsed.Records.Count; i++)
                    {
                        if (GrdColUsed.Records[i].RecordType == RecordType.DataRecord)
                        {
                            DataRowView drv = (GrdColUsed.Records[i] as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                            if (drv["field"].ToString() == _frm.fieldResult)
                            {
                                GrdColUsed.ActiveRecord = GrdColUsed.Records[i];
                                GrdColUsed.BringRecordIntoView(GrdColUsed.ActiveRecord);
                                return;
                            }
                        }
                    }
                }));
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            isOk = true;
            DataView dv = tbUsed.DefaultView;
            // An empty list is refused with a message and isOk goes back to false, which also
            // keeps GenerateString from trimming empty strings.
            if (!(dv.Count > 0))
            {
                ExMessageBox.Show(1352, "Chưa khai báo chọn trường ở danh sách hiển thị!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                isOk = false;
            }
            else
            {
                // Writes straight into the public output fields before closing, so the caller
                // reads them after the dialog returns.
                GenerateString(out _select, out _join, out _vbrowse);
                this.Close();
            }
        }

        private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// F3 loads every dynamicreportDetail row for the current procedure and shows them in a
        /// browse grid. That grid's F3 edits the active row, F4 inserts a row and F8 deletes one.
        /// Insert and Delete buttons with the same actions are added to its toolbar.
        /// </summary>
        private void Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                SqlCommand _cmd = new SqlCommand("select * from dynamicreportDetail where [procedure] LIKE @procedure");
                _cmd.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = (object)FormBrowseDynamic.procedure ?? "";
                _tbdynamicreportDetail = Sql.ExcuteReader(_cmd).Tables[0];

                string _vbrowse = "";
                if (StartupBase.M_LAN.Equals("V"))
                    _vbrowse = "ten_bang:250:H=Tên bảng;vbrowse:250;ebrowse:250;key_join:100:h=Trường khóa";
                else
                    _vbrowse = "ten_bang:250:H=Table name;vbrowse:250;ebrowse:250;key_join:100:h=Key column";
                GarriLio.SM.FormBrowse.FormBrowse _browse = new GarriLio.SM.FormBrowse.FormBrowse(_tbdynamicreportDetail.DefaultView, _vbrowse);
                _browse.F3 += new GarriLio.SM.FormBrowse.FormBrowse.GridKeyUp_F3(_browse_F3);
                _browse.F4 += new GarriLio.SM.FormBrowse.FormBrowse.GridKeyUp_F4(_browse_F4);
                _browse.F8 += new GarriLio.SM.FormBrowse.FormBrowse.GridKeyUp_F8(_browse_F8);

                ToolBarButton _btnInsert = new ToolBarButton();
                _btnInsert.Text = StartupBase.M_LAN.Equals("V") ? "Thêm" : "Insert";
                _btnInsert.Name = "btnInsert";
                _btnInsert.ImagePath = @"Images\AddNew.png";
                _btnInsert.BorderBrush = null;
                _btnInsert.Click += new RoutedEventHandler(btnF4_Click);
                var toolbarReport = _browse.frmBrw.ToolBar.FindName("tbReport") as ToolBar;
                // The buttons go in only if the toolbar named "tbReport" is found, at indexes 2
                // and 3 in that order.
                if (toolbarReport != null) toolbarReport.Items.Insert(2, _btnInsert);

                ToolBarButton _btnDelete = new ToolBarButton();
                _btnDelete.Text = StartupBase.M_LAN.Equals("V") ? "Xóa" : "Delete";
                _btnDelete.Name = "btnDelete";
                _btnDelete.ImagePath = @"Images\Delete.png";
                _btnDelete.BorderBrush = null;
                _btnDelete.Click += new RoutedEventHandler((s, a) =>
                {
                    if (_browse.ActiveRecord != null)
                    {
                        DataRowView dr = _browse.ActiveRecord.DataItem as DataRowView;
                        // The delete matches procedure and table name exactly, while the loads use
                        // LIKE. The row is also removed from the in-memory view so the grid
                        // updates without a reload.
                        _cmd = new SqlCommand("DELETE dynamicreportDetail WHERE [procedure] = @procedureUpdate and ten_bang = @ten_bang");
                        _cmd.Parameters.Add("@procedureUpdate", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                        _cmd.Parameters.Add("@ten_bang", SqlDbType.NVarChar).Value = dr["ten_bang"].ToString();
                        Sql.ExcuteNonQuery(_cmd);
                        dr.Delete();
                    }
                });
                if (toolbarReport != null) toolbarReport.Items.Insert(3, _btnDelete);

                _browse.ShowDialog();
            }
        }

        /// <summary>
        /// F8 in the browse grid does the same delete as the toolbar Delete button, on the active
        /// row of the grid that raised the event.
        /// </summary>
        void _browse_F8(object sender, EventArgs e)
        {
            GarriLio.SM.FormBrowse.FormBrowse _browse = sender as GarriLio.SM.FormBrowse.FormBrowse;
            if (_browse.ActiveRecord != null)
            {
                DataRowView dr = _browse.ActiveRecord.DataItem as DataRowView;
                SqlCommand _cmd = new SqlCommand("DELETE dynamicreportDetail WHERE [procedure] = @procedureUpdate and ten_bang = @ten_bang");

                _cmd.Parameters.Add("@procedureUpdate", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                _cmd.Parameters.Add("@ten_bang", SqlDbType.NVarChar).Value = dr["ten_bang"].ToString();
                Sql.ExcuteNonQuery(_cmd);
                dr.Delete();
            }
        }

        /// <summary>
        /// The toolbar Insert button forwards to the F4 handler.
        /// </summary>
        private void btnF4_Click(object sender, RoutedEventArgs e)
        {
            _browse_F4(sender, e);
        }

        /// <summary>
        /// Opens the detail editor in Save mode with no source row. If it returns true with a table
        /// name, a row with that name, browse text and key is added to _tbdynamicreportDetail,
        /// whose view is what the open browse grid shows.
        /// </summary>
        void _browse_F4(object sender, EventArgs e)
        {
            FrmDetailDynamicReport _detail = new FrmDetailDynamicReport(null);
            _detail._action = ActionTask.Save;

            if (_detail.ShowDialog().GetValueOrDefault())
            {
                if (!string.IsNullOrEmpty(_detail.table_name))
                {
                    DataRow _drDynamic = _tbdynamicreportDetail.NewRow();
                    _drDynamic["ten_bang"] = _detail.table_name;
                    _drDynamic["browse"] = _detail.vbrowse;
                    _drDynamic["key_join"] = _detail.key_join;
                    _tbdynamicreportDetail.Rows.Add(_drDynamic);
                }
            }
        }

        /// <summary>
        /// Opens the detail editor in Update mode on the active row. vbrowse, ebrowse and key_join
        /// are copied back from the editor whatever the dialog result.
        /// </summary>
        void _browse_F3(object sender, EventArgs e)
        {
            GarriLio.SM.FormBrowse.FormBrowse _browse = sender as GarriLio.SM.FormBrowse.FormBrowse;
            if (_browse.ActiveRecord != null)
            {
                DataRowView dr = _browse.ActiveRecord.DataItem as DataRowView;
                FrmDetailDynamicReport _detail = new FrmDetailDynamicReport(dr);
                _detail._action = ActionTask.Update;
                _detail.ShowDialog();
                dr["vbrowse"] = _detail.vbrowse;
                dr["ebrowse"] = _detail.ebrowse;
                dr["key_join"] = _detail.key_join;
            }
        }

        /// <summary>
        /// Lets the user edit the active chosen row's raw format string. If the editor confirms,
        /// format and heading name are both replaced, and GenerateString later writes that name
        /// into the h= token.
        /// </summary>
        private void GrdColUsed_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.GrdColUsed.ActiveRecord != null)
            {
                var activeRecord = this.GrdColUsed.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord;
                var activeRow = activeRecord.DataItem as DataRowView;
                string str = activeRow["format"].ToString();
                FrmStrBrowse2 _frm = new FrmStrBrowse2(str);
                _frm.ShowDialog();
                if (_frm.isOk)
                {
                    activeRow["format"] = _frm.txtStrBrowse.Text;
                    activeRow["name"] = _frm.name;
                }
            }
        }

        /// <summary>
        /// Moves the active row to the top. Every row above it moves down by one, and the active
        /// row takes one less than the smallest new position. Example: positions 0, 1, 2, 3 with 3
        /// active become 1, 2, 3, and the active row gets 0. Index 0 is skipped because it is
        /// already first.
        /// </summary>
        private void btnTop_Click(object sender, RoutedEventArgs e)
        {
            if (this.GrdColUsed.ActiveRecord != null)
            {
                if (this.GrdColUsed.ActiveRecord.RecordType == RecordType.DataRecord && this.GrdColUsed.ActiveRecord.Index != 0)
                {
                    DataRowView drv = (this.GrdColUsed.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                    int pos = Convert.ToInt16(drv["position"]);
                    var lstUp = tbUsed.Select("position <= " + (pos - 1).ToString()).OrderByDescending(t => t.Field<int>("position")).ToList();
                    foreach (DataRow row in lstUp)
                        row["position"] = Convert.ToInt16(row["position"]) + 1;

                    int _newPos = lstUp.Min(x => Convert.ToInt16(x["position"])) - 1;
                    drv["position"] = _newPos;

                    this.GrdColUsed.Records.RefreshSort();
                    this.GrdColUsed.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        //Đảm bảo dòng vừa di chuyển nằm trong vùng nhìn thấy được
                        var currentIndex = GrdColUsed.ActiveRecord.Index;
                        if (!(currentIndex - 1 < 0))
                            currentIndex--;

                        if (!this.GrdColUsed.GetRecordsInView(false).Contains(this.GrdColUsed.Records[currentIndex]))
                            this.GrdColUsed.BringRecordIntoView(this.GrdColUsed.ActiveRecord);
                    }));
                }
            }
        }

        /// <summary>
        /// Moves the active row to the bottom. Every row below it moves up by one, and the active
        /// row takes one more than the largest new position. Example: positions 0, 1, 2, 3 with 0
        /// active become 0, 1, 2, and the active row gets 3. The last index is skipped.
        /// </summary>
        private void btnBottom_Click(object sender, RoutedEventArgs e)
        {
            if (this.GrdColUsed.ActiveRecord != null)
            {
                if (this.GrdColUsed.ActiveRecord.RecordType == RecordType.DataRecord && this.GrdColUsed.ActiveRecord.Index != this.GrdColUsed.Records.Count - 1)
                {
                    DataRowView drv = (this.GrdColUsed.ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord).DataItem as DataRowView;
                    int pos = Convert.ToInt16(drv["position"]);
                    var lstUp = tbUsed.Select("position > " + pos.ToString()).OrderByDescending(t => t.Field<int>("position")).ToList();
                    foreach (DataRow row in lstUp)
                        row["position"] = Convert.ToInt16(row["position"]) - 1;

                    int _newPos = lstUp.Max(x => Convert.ToInt16(x["position"])) + 1;
                    drv["position"] = _newPos;

                    this.GrdColUsed.Records.RefreshSort();
                    this.GrdColUsed.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        //Đảm bảo dòng vừa di chuyển nằm trong vùng nhìn thấy được
                        var currentIndex = GrdColUsed.ActiveRecord.Index;
                        if (!(currentIndex + 1 > GrdColUsed.Records.Count - 1))
                            currentIndex++;

                        if (!this.GrdColUsed.GetRecordsInView(false).Contains(this.GrdColUsed.Records[currentIndex]))
                            this.GrdColUsed.BringRecordIntoView(this.GrdColUsed.ActiveRecord);
                    }));
                }
            }
        }

        /// <summary>
        /// Reports whether value equals any trimmed item of the ';'-separated list, comparing
        /// case-sensitively. Callers upper-case both sides first. Example: ("DMKH; DMVT", "DMVT")
        /// is true. Two empty strings match, and an empty value against a non-empty list does not.
        /// </summary>
        private static bool IsOK(string list, string value)
        {
            if (string.IsNullOrEmpty(list) && string.IsNullOrEmpty(value))
                return true;
            else if (string.IsNullOrEmpty(value))
                return false;
            else
            {
                string[] arry = list.Split(';');
                return arry.Any(x => x.Trim() == value.Trim());
            }
        }
    }
}
