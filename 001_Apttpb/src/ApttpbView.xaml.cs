/*
 * Lets the user distribute the amounts of records in one grid across the detail rows of a second
 * grid, and remove those entries again. grdPh is bound to the ph table and grdCt to the ct table.
 * Activating a grdPh record narrows ct to its matching rows and recomputes each row's amounts from
 * sums in cttt30. The buttons pass the active or ticked grdPh records to the PhanBo helper, and
 * ticked records are processed one at a time through chained dispatcher callbacks. Ss_num, chk_Ph,
 * Arr_so_ct_hd and the Stt_rec/Ma_ct fields carry filter state between SetSource, SetSource2 and
 * the Refresh methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using DalnoLio;
using GarviDor;
using GarriLio;
using System.Data.SqlClient;
using Infragistics.Windows.Themes;
using System.Windows.Media;

namespace Apttpb
{
    /// <summary>
    /// Interaction logic for ApttpbView.xaml
    /// </summary>
    public partial class ApttpbView : Form
    {
        /// <summary>
        /// Header table shown in grdPh through its DefaultView. Its rows carry a bool "chon" column
        /// that the tick, select-all and batch logic read and write.
        /// </summary>
        public DataTable ph;
        /// <summary>
        /// Detail table shown in grdCt. grdPh_RecordActivated writes computed amount and tag
        /// columns into its rows and rewrites its DefaultView.RowFilter.
        /// </summary>
        public DataTable ct;

        /// <summary>
        /// Reads and writes the shared StartUp.CmdQuery, so setting it here changes the command for
        /// every user of StartUp. Refresh and Refresh2 expect it to return at least two tables,
        /// header first and detail second.
        /// </summary>
        public SqlCommand CmdQuery { set { StartUp.CmdQuery = value; } get { return StartUp.CmdQuery; } }
        #region Private field

        /// <summary>
        /// Resolved from the form's resources in Form_Loaded; its Value is true when
        /// StartupBase.M_LAN is "V".
        /// </summary>
        private CodeValueBindingObject Voucher_Lan0;
        /// <summary>
        /// Helper that carries out Auto, Delete, F3 and F8 against grid records.
        /// </summary>
        private PhanBo pb = new PhanBo();
        /// <summary>
        /// When this is empty or not found in Str_ma_ct_pb, the form runs in the mode tied to
        /// Stt_rec_hd; otherwise detail rows are filtered by GetFilter.
        /// </summary>
        public string Ma_ct_hd = "PC1";
        /// <summary>
        /// Contains is a substring test on this comma-joined string, not a lookup of whole list
        /// items.
        /// </summary>
        private string Str_ma_ct_pb = "PC1,BN1,DMO,PN6,PXF,PK1,PN9";
        /// <summary>
        /// Added to the header filter as an IN list only when option M_PB_DVCS_CK is "1" and this
        /// is non-empty. The value is inserted between quotes as it is.
        /// </summary>
        public string Ma_dvcs_hd = "";
        /// <summary>
        /// OR-list of (tk_i, ma_kh) conditions built by get_Chuois from the detail rows linked to
        /// Stt_rec_hd. It is empty when no rows are linked.
        /// </summary>
        private string Str_so_ct_hd;
        /// <summary>
        /// Header filter built in two passes during the first SetSource or SetSource2 call.
        /// </summary>
        private string Str_filter_ph = "";
        /// <summary>
        /// Compared with ct.stt_rec_pn in the Stt_rec_hd mode.
        /// </summary>
        public string Stt_rec_hd = "";
        /// <summary>
        /// Empty adds no extra condition, "notRecordActive" makes the detail filter match nothing,
        /// and any other value adds an equality test on stt_rec0.
        /// </summary>
        public string Stt_rec0 = "";
        /// <summary>
        /// While this is 1, the next SetSource or SetSource2 call rebuilds the header filter and
        /// then increments it. Refresh and Refresh2 reset it to 1 in the Stt_rec_hd mode.
        /// </summary>
        private int Ss_num = 1;

        /// <summary>
        /// Refresh clears it and SetSource reads its Count in the Stt_rec_hd mode, so it must be
        /// assigned before either runs in that mode.
        /// </summary>
        public List<string> Arr_so_ct_hd;
        #endregion

        #region Public Constructor
        /// <summary>
        /// Sizes the window and installs the highlight style for rows tagged "*" before any data is
        /// bound.
        /// </summary>
        public ApttpbView()
        {
            InitializeComponent();

            this.Width = 960;
            this.Height = 680;

            // Set tô màu
            SetRowColorByTag("tag", "*", System.Windows.Media.Color.FromRgb(248,241,192));

            // The record filter row of grdCt stays off unless the trimmed system variable equals
            // "1".
            if(StartupBase.SysObj.GetSysVar("M_PBHD_SHOW_FILTER_CT").ToString().Trim() != "1")
              grdCt.FieldSettings.AllowRecordFiltering = false;
        }
        #endregion

        //HotKeys handle
        private void grdCt_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled stops Escape from reaching other handlers after the form
            // closes.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// Holds the grid's cell-area style as it was before SetRowColorByTag replaced it, so the
        /// new style can inherit from it.
        /// </summary>
        private Style defaultDataRecordCellAreaStyle;
        /// <summary>
        /// Set false when the first-pass header filter leaves no rows. After that, the Stt_rec_hd
        /// mode hides all detail rows. Nothing shown here sets it back to true.
        /// </summary>
        private bool chk_Ph = true;

        /// <summary>
        /// Replaces the sort of the first grdCt layout: pbHd sorts by ngay_ct0 then so_ct0, and any
        /// other sender sorts by ngay_dh. The null check covers calls made before grdCt is
        /// assigned, such as a Checked event raised while the XAML is loading. The handler never
        /// reads e, so grdCt_FieldLayoutInitialized can pass null.
        /// </summary>
        private void loaiPb_Checked(object sender, RoutedEventArgs e)
        {
            if (grdCt == null) return;

            RadioButton object_Sender = sender as RadioButton;

            // Clearing first keeps sort descriptions from piling up each time the radio selection
            // changes.
            grdCt.FieldLayouts[0].SortedFields.Clear();

            if (object_Sender.Name == "pbHd")
            {
                grdCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription("ngay_ct0", ListSortDirection.Ascending, false));
                grdCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription("so_ct0", ListSortDirection.Ascending, false));
            }
            else
            {
                grdCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription("ngay_dh", ListSortDirection.Ascending, false));
            }
        }

        /// <summary>
        /// Builds a DataRecordCellArea style with one DataTrigger per ';'-separated value. Each
        /// trigger paints the row when its data item's ColumnTag column equals that value. For
        /// example, ("tag", "*") gives one trigger matching the "*" that grdPh_RecordActivated
        /// writes into tagged ct rows.
        /// </summary>
        public void SetRowColorByTag(string ColumnTag, string ArrValue, Color color)
        {
            defaultDataRecordCellAreaStyle = grdCt.FieldLayoutSettings.DataRecordCellAreaStyle;
            Style newStyle = new Style(typeof(DataRecordCellArea));
            if (defaultDataRecordCellAreaStyle == null)
                newStyle.BasedOn = DataPresenterResourceSet<DataPresenterOffice2k7Blue.Locator>.DataRecordCellArea;
            else
                newStyle.BasedOn = defaultDataRecordCellAreaStyle;

            // The path runs from the cell area itself to its record's data item, so the column is
            // read by name from each row.
            Binding tagBinding = new Binding("Record.DataItem." + ColumnTag);
            tagBinding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);

            // All triggers share this one setter and brush, so every matching value gets the same
            // color.
            Setter backSetter = new Setter(Control.BackgroundProperty, new SolidColorBrush(color));

            // "A;B" would give two triggers; a value without ';' gives exactly one.
            string[] arrValue = ArrValue.Split(';');
            DataTrigger[] dataTrigger = new DataTrigger[arrValue.Length];
            for (int i = 0; i < arrValue.Length; i++)
            {
                dataTrigger[i] = new DataTrigger();
                dataTrigger[i].Binding = tagBinding;
                dataTrigger[i].Value = arrValue[i];
                dataTrigger[i].Setters.Add(backSetter);
                newStyle.Triggers.Add(dataTrigger[i]);
            }
            // A failed assignment is logged rather than aborting the constructor.
            try
            {
                grdCt.FieldLayoutSettings.DataRecordCellAreaStyle = newStyle;
            }
            catch (Exception exc)
            {
                ErrorLog.CatchMessage(exc);
            }
        }

        /// <summary>
        /// F5 reruns the query and rebinds, and Escape closes the form; F3 and F8 do nothing here.
        /// Ctrl+Tab moves focus from grdPh to grdCt, then from grdCt to Btn_pb.
        /// </summary>
        private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)
                {
                    case Key.F3:
                        break;
                    case Key.F5:
                        Refresh();
                        break;
                    case Key.F8:
                        break;
                    case Key.Escape:
                        e.Handled = true;
                        Close();
                        break;
                }
            }
            // Checked separately from the unmodified keys, so a single keystroke falls into at
            // most one of the two switches.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.Tab:
                        if (grdPh.IsFocused)
                        {
                            if (grdCt.ActiveRecord == null && grdCt.Records.Count > 0) grdCt.ActiveRecord = grdCt.Records[0];
                            grdCt.Focus();
                        }
                        else if (grdCt.IsFocused) Btn_pb.Focus();
                        break;
                }
            }
        }

        /// <summary>
        /// Reruns CmdQuery and hands the new tables to SetSource, returning early when fewer than
        /// two tables come back. Because the tables are new objects, SetSource rebinds both grids
        /// at background priority.
        /// </summary>
        private void Refresh()
        {
            DataSet ds = Sql.ExcuteReader(CmdQuery);
            if (ds == null || ds.Tables.Count < 2) return;
            if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
            {
                // Forces SetSource to rebuild the header filter from the fresh data.
                Ss_num = 1;

                SqlCommand cmdIndex = new SqlCommand("get_soct_pb");
                cmdIndex.CommandType = CommandType.StoredProcedure;
                // @ma_ct is passed as Char(3) and @stt_rec0 as Char(4).
                cmdIndex.Parameters.Add("@ma_ct", SqlDbType.Char, 3).Value = Ma_ct_hd;
                cmdIndex.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = Stt_rec_hd;
                cmdIndex.Parameters.Add("@stt_rec0", SqlDbType.Char, 4).Value = Stt_rec0;
                // The first column of every returned row becomes one so_ct value for
                // get_arr_so_ct.
                DataTable tb_ts = Sql.ExcuteReader(cmdIndex).Tables[0];
                Arr_so_ct_hd.Clear();
                foreach (DataRow r in tb_ts.Rows) Arr_so_ct_hd.Add(r[0].ToString());
            }
            // Runs in both modes; only the so_ct reload above depends on Ma_ct_hd.
            SetSource(ds.Tables[0], ds.Tables[1]);
        }

        /// <summary>
        /// Same as Refresh, except SetSource2 binds and restores the active records synchronously.
        /// Callers such as pb_Click can therefore read the new grdPh.Records as soon as this
        /// returns.
        /// </summary>
        private void Refresh2()
        {
            DataSet ds = Sql.ExcuteReader(CmdQuery);
            if (ds == null || ds.Tables.Count < 2) return;
            if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
            {
                Ss_num = 1;

                SqlCommand cmdIndex = new SqlCommand("get_soct_pb");
                cmdIndex.CommandType = CommandType.StoredProcedure;
                cmdIndex.Parameters.Add("@ma_ct", SqlDbType.Char, 3).Value = Ma_ct_hd;
                cmdIndex.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = Stt_rec_hd;
                cmdIndex.Parameters.Add("@stt_rec0", SqlDbType.Char, 4).Value = Stt_rec0;
                DataTable tb_ts = Sql.ExcuteReader(cmdIndex).Tables[0];
                Arr_so_ct_hd.Clear();
                foreach (DataRow r in tb_ts.Rows) Arr_so_ct_hd.Add(r[0].ToString());
            }
            SetSource2(ds.Tables[0], ds.Tables[1]);
        }

        /// <summary>
        /// The chon column is hidden with zero width when StartUp.Stt_rec is set. pb_Click and
        /// xoa_Click test that Hidden visibility to choose between active-record mode and
        /// ticked-record mode.
        /// </summary>
        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            if (StartUp.Stt_rec != "")
            {
                grdPh.FieldLayouts[0].Fields["chon"].Visibility = Visibility.Hidden;
                grdPh.FieldLayouts[0].Fields["chon"].Width = new FieldLength(0);
            }
            Voucher_Lan0 = (CodeValueBindingObject)FindResource("Voucher_Lan0");
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");

            // Because the fields themselves are passed, SetSource applies its filters to the
            // existing views but does not reassign either grid's DataSource.
            SetSource(ph, ct);
            grdPh.Focus();

            // Queued at background priority so the language change runs after the work queued by
            // SetSource.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ChangeLanguage(StartupBase.M_LAN, this);
            }), System.Windows.Threading.DispatcherPriority.Background, null);
        }

        /// <summary>
        /// Reads the active header's keys and narrows ct to its candidate rows. It then runs two
        /// cttt30 sums and writes the derived amounts into every ct row. Example: tien_hd 1000, 300
        /// from other headers and 200 from this one give t_tien_dt 300, tien_dt 200, tien_con_pt0
        /// 700, tien_con_pt 500, and add 200 to da_pb.
        /// </summary>
        private void grdPh_RecordActivated(object sender, RecordActivatedEventArgs e)
        {
            BasicGridView grid = sender as BasicGridView;
            if (grid.ActiveRecord == null) return;
            DataRecord record = grid.ActiveRecord as DataRecord;
            // The filter row has no data row behind it, so it has no key cells to read.
            if (record is FilterRecord) return;

            string stt_rec = record.Cells["stt_rec"].Value.ToString().Trim();
            string ma_dvcs = record.Cells["ma_dvcs"].Value.ToString().Trim();
            string ma_kh = record.Cells["ma_kh"].Value.ToString().Trim();
            string tk_i = record.Cells["tk_i"].Value.ToString().Trim();
            string ma_nt = record.Cells["ma_nt"].Value.ToString().Trim();

            // The filter leaves out the tag clause so the stt_rec list below covers every
            // candidate row for this ma_kh, tk and ma_nt, not only rows already touched.
            ct.DefaultView.RowFilter = GetFilter(ma_dvcs, ma_kh, tk_i, ma_nt, false);

            // Per-detail sums that this header has already placed, grouped so there is one row per
            // (stt_rec_tt, tk).
            string storeQuery = "SELECT stt_rec_tt, tk, SUM(ISNULL(tien_dt, 0)) tien_dt FROM cttt30 " +
                " WHERE stt_rec = @Stt_rec AND tk = @Tk AND ma_kh = @Ma_kh " +
                " GROUP BY stt_rec_tt, tk";

            SqlCommand storeCommand = new SqlCommand(storeQuery);
            storeCommand.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            storeCommand.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk_i;
            storeCommand.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = ma_kh;

            DataSet storeData = Sql.ExcuteReader(storeCommand);

            DataRowCollection storeRows = null;
            if (storeData != null && storeData.Tables.Count > 0 && storeData.Tables[0].Rows.Count > 0)
            {
                // The key on (stt_rec_tt, tk) lets Rows.Find look rows up by a ct row's (stt_rec,
                // tk). GROUP BY keeps that pair unique.
                storeData.Tables[0].PrimaryKey = new[] { storeData.Tables[0].Columns[0], storeData.Tables[0].Columns[1] };
                storeRows = storeData.Tables[0].Rows;
            }

            // Every stt_rec visible after the filter above, joined with commas for dbo.InList. An
            // empty view gives an empty list.
            var dpOpeningGrid = ct.DefaultView.Cast<DataRowView>().Select(x => x["stt_rec"].ToString()).ToArray();

            // The same sums placed by every other header, limited to the candidate detail rows.
            storeQuery = "SELECT stt_rec_tt, tk, SUM(ISNULL(tien_dt, 0)) tien_dt FROM cttt30 " +
                " WHERE stt_rec != @Stt_rec AND dbo.InList(stt_rec_tt, @List, ',') = 1 AND tk = @Tk AND ma_kh = @Ma_kh " +
                " GROUP BY stt_rec_tt, tk";

            SqlCommand storeCommand2 = new SqlCommand(storeQuery);
            storeCommand2.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            storeCommand2.Parameters.Add("@List", SqlDbType.VarChar).Value = string.Join(",", dpOpeningGrid);
            storeCommand2.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk_i;
            storeCommand2.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = ma_kh;

            var storeData2 = Sql.ExcuteReader(storeCommand2);

            DataRowCollection storeRows2 = null;
            if (storeData2 != null && storeData2.Tables.Count > 0 && storeData2.Tables[0].Rows.Count > 0)
            {
                storeData2.Tables[0].PrimaryKey = new[] { storeData2.Tables[0].Columns[0], storeData2.Tables[0].Columns[1] };
                storeRows2 = storeData2.Tables[0].Rows;
            }

            // tien_da_pb totals this header's sums over all ct rows; tien_ct_pb holds the current
            // row's share.
            decimal tien_da_pb = 0;
            decimal tien_ct_pb = 0;
            // Walks every ct row, not only the filtered view. Rows with no match in either sum get
            // zeros.
            foreach (DataRow row in ct.Rows)
            {
                DataRow storeRow;
                // The assignment inside the condition keeps the found row for the branch body.
                if (storeRows2 != null && (storeRow = storeRows2.Find(new[] { row["stt_rec"], row["tk"] })) != null)
                {
                    row["t_tien_dt"] = storeRow["tien_dt"];
                }
                else
                {
                    row["tien_con_pt"] = row["tien_hd"];
                    row["t_tien_dt"] = 0;
                }

                // A row with no entry from this header gets tien_dt 0 and adds nothing to the
                // total.
                if (storeRows != null && (storeRow = storeRows.Find(new[] { row["stt_rec"], row["tk"] })) != null)
                    row["tien_dt"] = storeRow["tien_dt"];
                else
                    row["tien_dt"] = 0;

                // Amount still open before this header's share.
                row["tien_con_pt0"] = PhanBo.ToDec(row["tien_hd"]) - PhanBo.ToDec(row["t_tien_dt"]);
                // The assignment inside the subtraction captures this row's tien_dt for the
                // running total on the next line.
                row["tien_con_pt"] = PhanBo.ToDec(row["tien_con_pt0"]) - (tien_ct_pb = PhanBo.ToDec(row["tien_dt"]));

                tien_da_pb += tien_ct_pb;
            }

            // Written through the grid cells, which pushes the values into the underlying ph row.
            record.Cells["da_pb"].Value = tien_da_pb;
            record.Cells["tien_chua_pb"].Value = PhanBo.ToDec(record.Cells["t_tien_nt"].Value) - tien_da_pb;
            // Resets the ct row states to Unchanged after the derived columns were written.
            ct.AcceptChanges();
            // The Stt_rec_hd mode applies the same three-way Stt_rec0 rule as SetSource but uses
            // like. The other mode applies GetFilter with the tag clause.
            if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                ct.DefaultView.RowFilter = "stt_rec_pn like '" + Stt_rec_hd + "'" + (Stt_rec0 != ""
                     ? Stt_rec0 == "notRecordActive" ? " and 1 = 0" : " and stt_rec0 like '" + Stt_rec0 + "'"
                     : " and 1=1");
            else
                ct.DefaultView.RowFilter = GetFilter(ma_dvcs, ma_kh, tk_i, ma_nt, true);

            // Any exception below, including duplicate keys when setting PrimaryKey, skips the
            // rest of the tagging and the first-record activation. It is only written to debug
            // output.
            try
            {
                // Fetches who placed each entry and when, per (stt_rec_tt, tk, ma_kh).
                SqlCommand command = new SqlCommand("SELECT a.stt_rec_tt, a.tk, a.ma_kh, a.date_pb, a.time_pb, a.user_id_pb, b.user_name as user_name_pb " +
                    " FROM cttt30 a " +
                    " LEFT JOIN userinfo b ON a.user_id_pb = b.user_id " +
                    " WHERE a.stt_rec = @Stt_rec AND a.tk = @Tk AND a.ma_kh = @Ma_kh"
                );

                command.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
                command.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = ma_kh;
                command.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk_i;

                DataSet updata = Sql.ExcuteReader(command);

                DataRowCollection updataRows = null;
                if (updata != null && updata.Tables.Count > 0 && updata.Tables[0].Rows.Count > 0)
                {
                    // A three-column key; cttt30 rows repeating all three values make this
                    // assignment throw.
                    updata.Tables[0].PrimaryKey = new[] { updata.Tables[0].Columns[0], updata.Tables[0].Columns[1], updata.Tables[0].Columns[2] };
                    updataRows = updata.Tables[0].Rows;
                }

                DataRow updataRow = null;
                foreach (DataRow row in ct.Rows)
                {
                    if (updataRows != null && (updataRow = updataRows.Find(new[] { row["stt_rec"], row["tk"], row["ma_kh"] })) != null)
                    {
                        // "*" is the value the constructor's style highlights and GetFilter's tag
                        // clause keeps visible.
                        row["tag"] = "*";
                        row["date_pb"] = updataRow["date_pb"];
                        row["time_pb"] = updataRow["time_pb"];
                        row["user_id_pb"] = updataRow["user_id_pb"];
                        row["user_name_pb"] = updataRow["user_name_pb"];
                    }
                    else
                    {
                        row["tag"] = "";
                        row["date_pb"] = DBNull.Value;
                        row["time_pb"] = DBNull.Value;
                        row["user_id_pb"] = DBNull.Value;
                        row["user_name_pb"] = DBNull.Value;
                    }
                }

                // Activating the first detail record gives pb_f3_Click and xoa_f8_Click a target.
                if (grdCt.Records.Count > 0) grdCt.ActiveRecord = grdCt.Records[0];
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc.Message);
            }
        }
        #region Calculated
        /// <summary>
        /// Builds a DataView filter string with each value inside single quotes as given. With
        /// Pb_dvcs_ck "1" it also compares ma_dvcs. Example: ma_kh "X", tk "Y", ma_nt "Z", tag
        /// false gives "ma_kh = 'X' AND tk = 'Y' AND ma_nt = 'Z'".
        /// </summary>
        private string GetFilter(string ma_dvcs, string ma_kh, string tk, string ma_nt, bool tag)
        {
            string filter = "";
            if (StartUp.Pb_dvcs_ck == "1")
                filter = string.Format("ma_dvcs = '{0}' AND ma_kh = '{1}' AND tk = '{2}' AND ma_nt = '{3}'", ma_dvcs, ma_kh, tk, ma_nt);
            else
                filter = string.Format("ma_kh = '{0}' AND tk = '{1}' AND ma_nt = '{2}'", ma_kh, tk, ma_nt);
            // Keeps rows that are tagged or that still have any nonzero remaining, placed or open
            // amount.
            if (tag)
                filter += " AND (tag = '*' OR tien_con_pt0 <> 0 OR tien_dt <> 0 OR tien_con_pt <> 0)";
            return filter;
        }
        #endregion

        /// <summary>
        /// With chon hidden, runs pb.Auto on the active header. Otherwise it validates the ticked
        /// headers and queues them through Phanbodachon. Both paths choose LoaiPb.HDon when pbHd is
        /// checked and LoaiPb.TThu otherwise.
        /// </summary>
        private void pb_Click(object sender, RoutedEventArgs e)
        {
            // The keys of the ticked vouchers are captured before Refresh2 rebinds the grid, and
            // the matching new records and their positions are looked up afterwards.
            string[] chonKeys = grdPh.Records.Cast<Record>().Select(a => a as DataRecord).Where(b => (bool)(b.DataItem as DataRowView)[("chon")]).Select(b => PhKey(b)).ToArray();
            // SetSource2 rebinds synchronously, so the lookups below see the new record objects.
            Refresh2();
            // The ticked keys are matched against the rebound records because the old DataRecord
            // objects were replaced.
            DataRecord[] drs = grdPh.Records.Cast<Record>().Select(a => a as DataRecord).Where(b => chonKeys.Contains(PhKey(b))).ToArray();
            // Positions in the rebound list, used later to reactivate each processed record in
            // turn.
            int[] selectedIndexes = drs.Select(record => Array.IndexOf(grdPh.Records.Cast<DataRecord>().ToArray(), record)).ToArray();
            // Drops any cell edit still open so a half-typed value is not seen by the work below.
            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);
            // Active-record mode needs at least one record in each grid, otherwise message -1245
            // is shown.
            if (grdPh.FieldLayouts[0].Fields["chon"].Visibility == Visibility.Hidden)
            {
                if (grdPh.Records.Count == 0 || grdCt.Records.Count == 0)
                {
                    ExMessageBox.Show(-1245/*Không có chứng từ để phân bổ!*/, "Không có chứng từ để phân bổ!", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord) return;
                pb.Auto(grdPh.ActiveRecord as DataRecord, grdCt, pbHd.IsChecked.GetValueOrDefault() ? LoaiPb.HDon : LoaiPb.TThu);
            }
            else
            {
                if (drs.Length == 0)
                {
                    ExMessageBox.Show(11/*Chưa chọn chứng từ!*/, "Chưa chọn chứng từ!", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Any stops at the first record CanModify refuses, and the click returns with no
                // message of its own.
                if (drs.Any(x => !PhanBo.CanModify(x.Cells[("stt_rec")].Value.ToString(), x.Cells[("ma_ct")].Value.ToString(), "F3"))) return;
                // True means Apttpb-CheckAuto reported an existing entry for at least one ticked
                // header; the batch does not start.
                if (CheckchonDapb(drs))
                {
                    ExMessageBox.Show(-1270/*Phải xóa phân bổ của các hóa đơn trước*/, "Phải xóa phân bổ của các hóa đơn trước!", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Checked once over all ticked headers together, through the temp-table batch in
                // Checkhdpb.
                if (!Checkhdpb(drs))
                {
                    ExMessageBox.Show(-1245/*"Không có chứng từ để phân bổ!*/, "Không có chứng từ để phân bổ!", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Set before the batch starts; the active-record path of xoa_Click sets it back to
                // false.
                StartUp.IsPhanboCheckChon = true;
                Phanbodachon(drs, 0);
            }
            // Captured before the queued batch steps run, so it is the record active after
            // Refresh2.
            Record curActiveRecord = grdPh.ActiveRecord;

            // Background priority is lower than the Send priority used by Phanbodachon, so this
            // reselection runs after every queued step has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var i in selectedIndexes)
                {
                    // This index is taken from the record list after the refresh.
                    grdPh.ActiveRecord = grdPh.Records?[i];
                }
                // The loop leaves the last processed record active; this puts back the record that
                // was active before the batch.
                grdPh.ActiveRecord = curActiveRecord;
            }), System.Windows.Threading.DispatcherPriority.Background, null);
        }

        /// <summary>
        /// Composite match key of trimmed stt_rec, tk_i and ma_kh joined by "|". For example "A",
        /// "B", "C" give "A|B|C".
        /// </summary>
        private string PhKey(DataRecord r)
        {
            DataRowView d = r.DataItem as DataRowView;
            return d["stt_rec"].ToString().Trim() + "|" + d["tk_i"].ToString().Trim() + "|" + d["ma_kh"].ToString().Trim();
        }

        /// <summary>
        /// Removes duplicate headers, loads them into a temporary #list table and runs
        /// Apttpb-Checkhd in one batch. Returns true only when the first cell of the first result
        /// is "1"; no rows gives false.
        /// </summary>
        private bool Checkhdpb(DataRecord[] records)
        {
            // PhItemComparer decides which items count as duplicates, so each distinct item yields
            // one INSERT.
            PhItem[] phItems = records.Select(x =>
            {
                DataRowView d = (DataRowView)x.DataItem;
                return new PhItem(d["stt_rec"].ToString().Trim(), d["ma_dvcs"].ToString().Trim(), d["ma_kh"].ToString().Trim(), d["tk_i"].ToString().Trim());
            }).Distinct(new PhItemComparer()).ToArray();
            // SELECT INTO with WHERE 1 = 0 copies the column shape of cttt30 into #list without
            // copying any rows.
            string queCheckHdpb = "SELECT stt_rec, ma_dvcs, ma_kh, tk INTO #list FROM cttt30 WHERE 1 = 0\n";
            // Doubling each quote keeps every value inside its own string literal.
            queCheckHdpb += string.Join("\n", phItems.Select(x => string.Format("INSERT INTO #list VALUES('{0}', '{1}', '{2}', '{3}')", x.Stt_rec.Replace("'", "''"), x.Ma_dvcs.Replace("'", "''"), x.Ma_kh.Replace("'", "''"), x.Tk.Replace("'", "''"))).ToArray());
            // The procedure reads #list within the same batch, before the DROP on the next line.
            queCheckHdpb += "\nEXEC [dbo].[Apttpb-Checkhd]";
            queCheckHdpb += "\nDROP TABLE #list";
            SqlCommand command = new SqlCommand(queCheckHdpb);
            DataSet ds = Sql.ExcuteReader(command);
            // No result table or no rows is read as nothing to process.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return false;
            // Only the exact trimmed value "1" counts as true.
            return ds.Tables[0].Rows[0][0].ToString().Trim() == "1";
        }

        /// <summary>
        /// Runs Apttpb-CheckAuto once per header and returns true on the first "1". Headers with no
        /// result are skipped, and false means none reported "1". pb_Click stops on true; xoa_Click
        /// stops on false.
        /// </summary>
        private bool CheckchonDapb(DataRecord[] records)
        {
            foreach (DataRecord d in records)
            {
                SqlCommand command = new SqlCommand("EXEC [dbo].[Apttpb-CheckAuto] @Stt_rec, @tk,@Ma_kh");
                command.Parameters.Add("@Stt_rec", SqlDbType.Char).Value = (d.DataItem as DataRowView)["stt_rec"].ToString().Trim();
                command.Parameters.Add("@tk", SqlDbType.Char).Value = (d.DataItem as DataRowView)["tk_i"].ToString().Trim();
                command.Parameters.Add("@Ma_kh", SqlDbType.Char).Value = (d.DataItem as DataRowView)["ma_kh"].ToString().Trim();
                DataSet ds = Sql.ExcuteReader(command);
                // An empty result moves on to the next header instead of ending the check.
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    continue;
                }
                else if (ds.Tables[0].Rows[0][0].ToString().Trim() == "1")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Processes records[index] inside a Send-priority dispatcher callback, which queues the
        /// next index. For 3 records, callbacks run for 0, 1 and 2, then index 3 clears every tick
        /// and queues message -2655. An empty array ends at once with no message.
        /// </summary>
        private void Phanbodachon(DataRecord[] records, int index)
        {
            if (records.Length == 0) return;
            if (index >= records.Length)
            {
                SelectAll(false);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ExMessageBox.Show(-2655/*Đã phân bổ xong!*/, "Đã phân bổ xong!", MessageBoxButton.OK, MessageBoxImage.Information);
                }), System.Windows.Threading.DispatcherPriority.Background, null);
            }
            else
                Dispatcher.BeginInvoke(new Action<DataRecord[], int>((a, i) =>
                {
                    // The record is taken from the array passed to the callback, not from the
                    // grid's current list.
                    var record = a[i];
                    // Activating the record raises grdPh_RecordActivated, so grdCt holds this
                    // header's detail rows and amounts before pb.Auto runs.
                    grdPh.ActiveRecord = record;
                    pb.Auto(grdPh.ActiveRecord as DataRecord, grdCt, pbHd.IsChecked.GetValueOrDefault() ? LoaiPb.HDon : LoaiPb.TThu);
                    Phanbodachon(a, i + 1);
                }), System.Windows.Threading.DispatcherPriority.Send, records, index);
        }

        /// <summary>
        /// Passes the string to Apttpb-Updata as one VarChar parameter; xoa_Click sends a
        /// comma-joined list of stt_rec values and ignores the result.
        /// </summary>
        private DataSet UpdateDatapb(string stt_rec)//cập nhật dữ liệu sau cho lần phân bổ kế
        {
            SqlCommand command = new SqlCommand("EXEC [dbo].[Apttpb-Updata] @Stt_rec");
            command.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            DataSet ds = Sql.ExcuteReader(command);
            return ds;
        }
        /// <summary>
        /// With chon hidden, deletes for the active header only. Otherwise it needs ticked headers,
        /// at least one already processed, and a Yes answer before Xoadachon runs.
        /// </summary>
        private void xoa_Click(object sender, RoutedEventArgs e)
        {
            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);
            // The hidden chon column selects active-record mode, the same rule used by pb_Click.
            if (grdPh.FieldLayouts[0].Fields["chon"].Visibility == Visibility.Hidden)
            {
                StartUp.IsPhanboCheckChon = false;
                if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord) return;
                pb.Delete(grdPh.ActiveRecord as DataRecord, grdCt, true);
            }
            else
            {
                // The (bool) cast reads the chon value stored in each row.
                DataRecord[] drs = grdPh.Records.Cast<Record>().Select(a => a as DataRecord).Where(b => (bool)(b.DataItem as DataRowView)[("chon")]).ToArray();
                if (drs.Length == 0)
                {
                    ExMessageBox.Show(12/*Chưa chọn chứng từ!*/, "Chưa chọn chứng từ!", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                string txt_stt_recs = string.Join(",", drs.Select(b => (b.DataItem as DataRowView)[("stt_rec")].ToString()).ToArray());

                // Runs before CheckchonDapb queries, so the check sees whatever the procedure
                // changes.
                UpdateDatapb(txt_stt_recs);

                // False means no ticked header reported an entry, so there is nothing to delete.
                if (!CheckchonDapb(drs))
                {
                    ExMessageBox.Show(-1280/*Phiếu này chưa được phân bổ!*/, "Phiếu này chưa được phân bổ!", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // No is the default button and ends the click without changes.
                if (ExMessageBox.Show(-2665/*Có chắc chắn xóa không?*/, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;
                StartUp.IsPhanboCheckChon = true;
                Xoadachon(drs, 0);

            }
        }

        /// <summary>
        /// Same chain as Phanbodachon but calls pb.Delete, and clears the ticks at the end without
        /// a message.
        /// </summary>
        private void Xoadachon(DataRecord[] records, int index)
        {
            if (records.Length == 0) return;
            if (index >= records.Length)
            {
                SelectAll(false);
            }
            else
                Dispatcher.BeginInvoke(new Action<DataRecord[], int>((a, i) =>
                {
                    var record = a[i];
                    grdPh.ActiveRecord = record;
                    pb.Delete(grdPh.ActiveRecord as DataRecord, grdCt, true);
                    Xoadachon(a, i + 1);
                    // Runs after the next step is queued but before it executes, so with Ma_ct_hd
                    // "PC1" the tables are re-read between deletions.
                    if (Ma_ct_hd.Equals("PC1")) Refresh();
                }), System.Windows.Threading.DispatcherPriority.Send, records, index);
        }

        /// <summary>
        /// Both grids need a real active record. Refresh2 then rebinds and restores positions
        /// synchronously, and pb.F3 works on the active header and detail pair.
        /// </summary>
        private void pb_f3_Click(object sender, RoutedEventArgs e)
        {
            if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord) return;
            if (grdCt.ActiveRecord == null || grdCt.ActiveRecord is FilterRecord) return;
            Refresh2();
            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);
            // Checked again because the rebind in Refresh2 can leave a grid without an active
            // record.
            if (grdPh.ActiveRecord != null && grdCt.ActiveRecord != null)
                pb.F3(grdPh.ActiveRecord as DataRecord, grdCt.ActiveRecord as DataRecord);

        }

        /// <summary>
        /// Same guards as pb_f3_Click but without a refresh before pb.F8.
        /// </summary>
        private void xoa_f8_Click(object sender, RoutedEventArgs e)
        {
            if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord) return;
            if (grdCt.ActiveRecord == null || grdCt.ActiveRecord is FilterRecord) return;
            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);
            if (grdPh.ActiveRecord != null && grdCt.ActiveRecord != null)
                pb.F8(grdPh.ActiveRecord as DataRecord, grdCt.ActiveRecord as DataRecord);
        }

        private void huy_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Turns each row's tk and ma_kh into "(tk_i like '..' AND ma_kh like '..')", joined by OR.
        /// Two rows give "(..) OR (..)", and an empty table gives "". The tk value is written under
        /// the name tk_i, so the result filters ph rows.
        /// </summary>
        public string get_Chuois(DataTable tb_1)
        {
            string kq = "";
            int count_tb = tb_1.Rows.Count;
            for (int i = 0; i < count_tb; i++)
            {
                if (i == count_tb - 1)
                    kq += "(tk_i like '" + tb_1.Rows[i]["tk"] + "' AND ma_kh like '" + tb_1.Rows[i]["ma_kh"] + "')";
                else
                    kq += "(tk_i like '" + tb_1.Rows[i]["tk"] + "' AND ma_kh like '" + tb_1.Rows[i]["ma_kh"] + "') OR ";
            }
            return kq;
        }

        /// <summary>
        /// Like get_Chuois, but reads tk_i, ma_kh and so_ct from header rows, so each term matches
        /// one exact triple.
        /// </summary>
        public string get_Chuois_ph(DataTable tb_1)
        {
            string kq = "";
            int count_tb = tb_1.Rows.Count;
            for (int i = 0; i < count_tb; i++)
            {
                if (i == count_tb - 1)
                    kq += "(tk_i like '" + tb_1.Rows[i]["tk_i"] + "' AND ma_kh like '" + tb_1.Rows[i]["ma_kh"] + "' AND so_ct like '" + tb_1.Rows[i]["so_ct"] + "')";
                else
                    kq += "(tk_i like '" + tb_1.Rows[i]["tk_i"] + "' AND ma_kh like '" + tb_1.Rows[i]["ma_kh"] + "'  AND so_ct like '" + tb_1.Rows[i]["so_ct"] + "') OR ";
            }
            // An empty table yields "1 = 0", which matches nothing.
            if (kq == "") return "1 = 0"; else
                return kq;
        }

        /// <summary>
        /// OR-list of so_ct like terms, one per list item.
        /// </summary>
        public string get_arr_so_ct(List<string> arr_str)
        {
            string kq = "";
            int count_tb = arr_str.Count;
            for (int i = 0; i < count_tb; i++)
            {
                if (i == count_tb - 1)
                    kq += "(so_ct like '" + arr_str[i] + "')";
                else
                    kq += "(so_ct like '" + arr_str[i] + "') OR ";
            }
            // An empty list falls back to matching only empty so_ct values.
            if (kq != "") return kq; else
                return "so_ct like ''";
        }

        /// <summary>
        /// Keeps the active grid positions, filters both views and rebinds any table that is a new
        /// object. All binding and reselection are queued at background priority.
        /// </summary>
        public void SetSource(DataTable ph, DataTable ct)
        {
            int indexPh = 0;
            int indexCt = 0;

            // Indices are saved before the data changes and reapplied, clamped, in the final
            // callback.
            if (grdPh.ActiveRecord != null) indexPh = grdPh.ActiveRecord.Index;
            if (grdCt.ActiveRecord != null) indexCt = grdCt.ActiveRecord.Index;

            if (ph != null && ct != null)
            {
                if (ph.Rows.Count > 0)
                {
                    string tien_code = StartupBase.M_MA_NT0;
                    foreach (DataRow dr in ph.Rows)
                    {
                        // The object comparison is exact, so a currency code with trailing spaces
                        // does not match M_MA_NT0.
                        if (dr["ma_nt"].Equals(tien_code))
                        {
                            dr["ty_gia"] = System.DBNull.Value;
                            dr["ty_giaf"] = System.DBNull.Value;
                        }
                    }
                    // The detail filter set here comes from the first header row only; activating
                    // a record replaces it.
                    var ma_dvcs = ph.Rows[0]["ma_dvcs"].ToString().Trim();
                    var ma_kh = ph.Rows[0]["ma_kh"].ToString().Trim();
                    var tk_i = ph.Rows[0]["tk_i"].ToString().Trim();
                    var ma_nt = ph.Rows[0]["ma_nt"].ToString().Trim();

                    if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                    {
                        ct.DefaultView.RowFilter = "stt_rec_pn = '" + Stt_rec_hd + "'" + (Stt_rec0 != ""
                        ? Stt_rec0 == "notRecordActive" ? " and 1 = 0" : " and stt_rec0 = '" + Stt_rec0 + "'"
                        : " and 1=1");
                        // chk_Ph is still true on the first call, because it is set further down
                        // in this method.
                        if (!chk_Ph) ct.DefaultView.RowFilter = " 1=0";
                    }
                    else
                        ct.DefaultView.RowFilter = GetFilter(ma_dvcs, ma_kh, tk_i, ma_nt, true);
                }
                else ct.DefaultView.RowFilter = "1=0";
            }

            // The header filter is built only once per reset of Ss_num.
            if (Ss_num == 1)
            {
                #region filter_check_phan_bo
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    // Detail rows linked to Stt_rec_hd; their (tk, ma_kh) pairs become
                    // Str_so_ct_hd.
                    DataRow[] fr_ct1 = ct.Select("stt_rec_pn = '" + Stt_rec_hd + "'" +
                        (Stt_rec0 != "" ? Stt_rec0 == "notRecordActive" ? " and 1 = 0" : " and stt_rec0 = '" + Stt_rec0 + "'"
                            : " and 1=1"));

                    // CopyToDataTable throws on an empty sequence, so an empty clone is used
                    // instead.
                    DataTable tb1 = fr_ct1.Count() == 0 ? ct.Clone() : fr_ct1.CopyToDataTable();

                    Str_so_ct_hd = get_Chuois(tb1);
                }


                // NotDB is true unless option M_PB_DVCS_CK is "1"; ma_dvcs is only filtered when
                // it is false.
                bool NotDB = StartupBase.SysObj.GetOption("M_PB_DVCS_CK").ToString().Trim() != "1";
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    string ma_dvcs = "";
                    if (ph.Rows.Count > 0)
                        ma_dvcs = ph.Rows[0]["ma_dvcs"].ToString().Trim();
                    if (Str_so_ct_hd != "")
                    {
                        // AND binds tighter than OR, so the middle part means (so_ct listed AND
                        // tien_chua_pb = 0) OR tien_chua_pb > 0. A row with 50 left passes
                        // whatever its so_ct; a row with 0 passes only if its so_ct is in
                        // Arr_so_ct_hd.
                        Str_filter_ph = "(" + Str_so_ct_hd + ") AND ((" +
                            get_arr_so_ct(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct = 'DMO' AND ma_gd = '')";
                        if (!NotDB && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph += " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }
                    else
                    {
                        // With no linked detail rows, only headers whose tk_i and ma_kh are both
                        // empty can match.
                        Str_filter_ph = "(tk_i = '' AND ma_kh = '') AND ((" +
                            get_arr_so_ct(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct = 'DMO' AND ma_gd = '')";
                        if (!NotDB && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph += " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }

                    DataTable tb;

                    // An empty first pass leads to get_Chuois_ph returning "1 = 0" below.
                    DataRow[] fr_ph = ph.Select(Str_filter_ph);
                    if (fr_ph.Count() == 0) tb = ct.Clone();
                    else tb = fr_ph.CopyToDataTable();

                    // The view is filtered by the exact (tk_i, ma_kh, so_ct) triples from the
                    // first pass. Every header row sharing a triple is shown, whatever its
                    // tien_chua_pb.
                    Str_filter_ph = "(" + get_Chuois_ph(tb) + ") AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'DMO' AND ma_gd LIKE '')";
                    if (!NotDB && Ma_dvcs_hd != "")
                        Str_filter_ph += " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";

                    ph.DefaultView.RowFilter = Str_filter_ph;
                    // No visible header row turns chk_Ph off for later calls.
                    if (ph.DefaultView.ToTable().Rows.Count == 0)
                        chk_Ph = false;
                }
                #endregion
                // Ss_num becomes 2, so later calls skip this block until a Refresh resets it.
                Ss_num++;
            }

            // Reference comparison: only a new table object causes grdPh to rebind.
            if (this.ph != ph)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    grdPh.DataSource = ph.DefaultView;
                }), System.Windows.Threading.DispatcherPriority.Background, null);

            if (this.ct != ct)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    grdCt.DataSource = ct.DefaultView;
                }), System.Windows.Threading.DispatcherPriority.Background, null);

            // The detail sort is reapplied on every call, for new and existing views alike.
            ct.DefaultView.Sort = "ngay_ct, so_ct, ma_kh";

            this.ph = ph;
            this.ct = ct;

            // Runs after the queued rebinds. For example, a saved index of 5 with 3 records
            // becomes 2, and an empty grid gives -1 and is skipped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (indexPh >= grdPh.Records.Count) indexPh = grdPh.Records.Count - 1;
                    if (indexCt >= grdCt.Records.Count) indexCt = grdCt.Records.Count - 1;

                    if (grdPh.Records.Count > 0 && indexPh >= 0) grdPh.ActiveRecord = grdPh.Records[indexPh];

                    if (grdCt.Records.Count > 0 && indexCt >= 0) grdCt.ActiveRecord = grdCt.Records[indexCt];
                }
                catch (Exception)
                {

                }
            }), System.Windows.Threading.DispatcherPriority.Background, null);
        }
        /// <summary>
        /// Same filtering as SetSource, but binds and reselects synchronously and does not clamp
        /// the saved positions.
        /// </summary>
        public void SetSource2(DataTable ph, DataTable ct)
        {
            int indexPh = 0;
            int indexCt = 0;

            if (grdPh.ActiveRecord != null) indexPh = grdPh.ActiveRecord.Index;
            if (grdCt.ActiveRecord != null) indexCt = grdCt.ActiveRecord.Index;

            // Uses the same detail-filter rules as SetSource.
            if (ph != null && ct != null)
            {
                if (ph.Rows.Count > 0)
                {
                    string tien_code = StartupBase.M_MA_NT0;
                    foreach (DataRow dr in ph.Rows)
                    {
                        if (dr["ma_nt"].Equals(tien_code))
                        {
                            dr["ty_gia"] = System.DBNull.Value;
                            dr["ty_giaf"] = System.DBNull.Value;
                        }
                    }
                    var ma_dvcs = ph.Rows[0]["ma_dvcs"].ToString().Trim();
                    var ma_kh = ph.Rows[0]["ma_kh"].ToString().Trim();
                    var tk_i = ph.Rows[0]["tk_i"].ToString().Trim();
                    var ma_nt = ph.Rows[0]["ma_nt"].ToString().Trim();

                    if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                    {
                        ct.DefaultView.RowFilter = "stt_rec_pn = '" + Stt_rec_hd + "'" + (Stt_rec0 != ""
                        ? Stt_rec0 == "notRecordActive" ? " and 1 = 0" : " and stt_rec0 = '" + Stt_rec0 + "'"
                        : " and 1=1");
                        if (!chk_Ph) ct.DefaultView.RowFilter = " 1=0";
                    }
                    else
                        ct.DefaultView.RowFilter = GetFilter(ma_dvcs, ma_kh, tk_i, ma_nt, true);
                }
                else ct.DefaultView.RowFilter = "1=0";
            }

            // Builds the same one-time, two-pass header filter as SetSource.
            if (Ss_num == 1)
            {
                #region filter_check_phan_bo
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    DataRow[] fr_ct1 = ct.Select("stt_rec_pn = '" + Stt_rec_hd + "'" +
                        (Stt_rec0 != "" ? Stt_rec0 == "notRecordActive" ? " and 1 = 0" : " and stt_rec0 = '" + Stt_rec0 + "'"
                            : " and 1=1"));

                    DataTable tb1 = fr_ct1.Count() == 0 ? ct.Clone() : fr_ct1.CopyToDataTable();

                    Str_so_ct_hd = get_Chuois(tb1);
                }


                bool NotDB = StartupBase.SysObj.GetOption("M_PB_DVCS_CK").ToString().Trim() != "1";
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    string ma_dvcs = "";
                    if (ph.Rows.Count > 0)
                        ma_dvcs = ph.Rows[0]["ma_dvcs"].ToString().Trim();
                    if (Str_so_ct_hd != "")
                    {
                        Str_filter_ph = "(" + Str_so_ct_hd + ") AND ((" +
                            get_arr_so_ct(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct = 'DMO' AND ma_gd = '')";
                        if (!NotDB && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph += " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }
                    else
                    {
                        Str_filter_ph = "(tk_i = '' AND ma_kh = '') AND ((" +
                            get_arr_so_ct(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct = 'DMO' AND ma_gd = '')";
                        if (!NotDB && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph += " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }

                    DataTable tb;

                    DataRow[] fr_ph = ph.Select(Str_filter_ph);
                    if (fr_ph.Count() == 0) tb = ct.Clone();
                    else tb = fr_ph.CopyToDataTable();

                    Str_filter_ph = "(" + get_Chuois_ph(tb) + ") AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'DMO' AND ma_gd LIKE '')";
                    if (!NotDB && Ma_dvcs_hd != "")
                        Str_filter_ph += " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";

                    ph.DefaultView.RowFilter = Str_filter_ph;
                    if (ph.DefaultView.ToTable().Rows.Count == 0)
                        chk_Ph = false;
                }
                #endregion
                Ss_num++;
            }

            // Assigned directly, so the new records exist as soon as this method returns.
            if (this.ph != ph)
                grdPh.DataSource = ph.DefaultView;

            if (this.ct != ct)
                grdCt.DataSource = ct.DefaultView;

            // Reapplied on every call, as in SetSource.
            ct.DefaultView.Sort = "ngay_ct, so_ct, ma_kh";

            this.ph = ph;
            this.ct = ct;

            try
            {
                // A saved index past the end throws. The empty catch swallows it, which also skips
                // the grdCt step.
                if (grdPh.Records.Count > 0 && indexPh >= 0) grdPh.ActiveRecord = grdPh.Records[indexPh];
                if (grdCt.Records.Count > 0 && indexCt >= 0) grdCt.ActiveRecord = grdCt.Records[indexCt];
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reapplies the radio-chosen sort once the layout exists, since loaiPb_Checked indexes
        /// FieldLayouts[0].
        /// </summary>
        private void grdCt_FieldLayoutInitialized(object sender, FieldLayoutInitializedEventArgs e)
        {
            if (pbHd.IsChecked.GetValueOrDefault())
                loaiPb_Checked(pbHd, null);
            else
                loaiPb_Checked(pbTt, null);
        }

        /// <summary>
        /// Drills down on a single click only, and only when BrowseHelper.DrillDownType is "1" and
        /// the clicked element's type is accepted. Errors are logged.
        /// </summary>
        private void grd_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A second click of a double-click is ignored.
                if (e.ClickCount > 1) return;
                if (BrowseHelper.DrillDownType != "1") return;
                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                BrowseHelper.DrillDown(sender as XamDataGrid);
            }
            catch (Exception exc)
            {
                ErrorLog.CatchMessage(exc);
            }
        }

        /// <summary>
        /// Ctrl+A ticks every grdPh record, Ctrl+U clears every tick, and an unmodified Space
        /// toggles the active record.
        /// </summary>
        private void grdPh_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.A)
                    SelectAll(true);
                if (e.Key == Key.U)
                    SelectAll(false);
            }
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Space)
            {
                SelectEntry();
            }
        }

        /// <summary>
        /// Toggles chon on the active data record: true becomes false and false becomes true. Null
        /// or DBNull becomes false. Filter and other non-data records are ignored.
        /// </summary>
        private void SelectEntry()
        {
            var record = grdPh.ActiveRecord as DataRecord;
            if (record == null || record.RecordType != RecordType.DataRecord) return;
            var ct = record.Cells["chon"];
            // A missing value starts as false, so the first Space on such a row does not tick it.
            if (ct.Value == null || ct.Value is DBNull)
                ct.Value = false;
            else
                ct.Value = (bool)ct.Value == false;
        }

        /// <summary>
        /// Sets chon to the same value on every grdPh record. Batch completion clears ticks through
        /// it with false.
        /// </summary>
        private void SelectAll(bool tag)
        {
            DataRecord grdPhActiveRecord;
            for (int i = 0; i < grdPh.Records.Count; i++)
            {
                grdPhActiveRecord = (grdPh.Records[i] as DataRecord);
                grdPhActiveRecord.Cells["chon"].Value = tag;
                grdPhActiveRecord.Cells["chon"].EndEditMode();
                // Ending the edit and calling Update commit each value to its data row, where the
                // DataRowView reads in pb_Click and xoa_Click find it.
                grdPhActiveRecord.Update();
            }
        }
    }
}
