/*
 * Drives a WPF form with two Infragistics grids: grdPh shows rows of the ph table and grdCt shows
 * rows of the ct table. SetSource (used at load and on F5) and SetSource2 (used before the Auto
 * and F3 actions) bind both tables' DefaultViews, apply row filters built from Ma_ct_hd,
 * Stt_rec_hd, Arr_so_ct_hd and Ma_dvcs_hd, and restore the active record positions. Activating a
 * grdPh row recomputes the amount columns of every ct row from stored-procedure results, totals
 * them back into that grdPh row, and marks ct rows found in cttt20 with tag '*', which the row
 * style paints. The buttons hand the active grdPh record, or each checked ("chon") one in turn
 * through the dispatcher, to pb. The fields ph, ct, Str_filter_ph, Ss_num and chk_Ph carry state
 * between these calls, and the first SetSource or SetSource2 call fixes the grdPh filter for the
 * rest of the form's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;

using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Themes;
using Infragistics.Windows.Editors;

using GarviDor;
using DalnoLio;
using System.Data.SqlClient;
using System.Diagnostics;
using GarriLio;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;

namespace Arttpb
{
    /// <summary>
    /// Interaction logic for ArttpbView.xaml
    /// </summary>
    public partial class ArttpbView : Form
    {
        /// <summary>
        /// Receives the Auto, Delete, F3 and F8 calls from the button handlers; the one instance
        /// serves every call made by this form.
        /// </summary>
        PhanBo pb = new PhanBo();

        /// <summary>
        /// Tables currently behind the grids; SetSource and SetSource2 compare new tables against
        /// these to decide whether a grid's DataSource must be reassigned, and
        /// grdPh_RecordActivated writes computed values straight into ct rows.
        /// </summary>
        DataTable ph = null, ct = null;
        /// <summary>
        /// Looked up from resources in Form_Loaded; its Value becomes true only when the language
        /// code is "V".
        /// </summary>
        CodeValueBindingObject Voucher_Lan0;

        /// <summary>
        /// Each entry becomes one "so_ct like '...'" clause through get_Arr_so_ct_hd when the first
        /// grdPh filter is built, so the list must be assigned before the first SetSource or
        /// SetSource2 call whenever Ma_ct_hd falls outside Str_ma_ct_pb.
        /// </summary>
        public List<string> Arr_so_ct_hd;
        /// <summary>
        /// Appended as "ma_dvcs IN ('...')" to the grdPh filter only when the M_PB_DVCS_CK option
        /// is "1" and this value is not empty.
        /// </summary>
        public string Ma_dvcs_hd;
        /// <summary>
        /// OR-joined tk_i/ma_kh clauses produced by get_Chuois from the ct rows whose stt_rec
        /// matches Stt_rec_hd.
        /// </summary>
        private string Str_so_ct_hd;
        /// <summary>
        /// Ma_ct_hd is tested with string.Contains against this comma-separated text; codes found
        /// here filter ct through GetFilter, all others restrict ct to Stt_rec_hd and also build
        /// the grdPh filter.
        /// </summary>
        private string Str_ma_ct_pb = "PT1,BC1,CMO,HD3,HD4,HD5,HD6,PNF,PN2,PK1,HD9";
        /// <summary>
        /// The default "PT1" appears in Str_ma_ct_pb, so unless a caller changes it the GetFilter
        /// branch is taken and no grdPh filter is built.
        /// </summary>
        public string Ma_ct_hd = "PT1";
        /// <summary>
        /// Built once, on the first SetSource or SetSource2 call, and reapplied to each later
        /// ph.DefaultView when not empty.
        /// </summary>
        private string Str_filter_ph = "";
        /// <summary>
        /// Used as a DataView LIKE pattern against ct.stt_rec.
        /// </summary>
        public string Stt_rec_hd = "";
        /// <summary>
        /// Only compared with 1; it is incremented after the first filtering pass, so that pass
        /// never runs again.
        /// </summary>
        private int Ss_num = 1;
        /// <summary>
        /// Becomes false when the first grdPh filter leaves no rows; after that, in the
        /// non-Str_ma_ct_pb branch, ct is filtered with "1=0" and shows nothing.
        /// </summary>
        private bool chk_Ph = true;

        /// <summary>
        /// Captured by SetRowColorByTag so the new row style can be based on whatever style the
        /// grid already had.
        /// </summary>
        Style defaultDataRecordCellAreaStyle = null;

        /// <summary>
        /// InitializeComponent must run first because SetRowColorByTag and the filter setting both
        /// read grdCt.
        /// </summary>
        public ArttpbView()
        {
            InitializeComponent();

            Width = 960;
            Height = 680;

            // The tag value "*" is what grdPh_RecordActivated writes into ct rows found in the
            // cttt20 lookup, so those rows are drawn in this color.
            SetRowColorByTag("tag", "*", Color.FromRgb(248, 241, 192));

            // Record filtering on grdCt stays available only when this system variable is "1".
            if (StartupBase.SysObj.GetSysVar("M_PBHD_SHOW_FILTER_CT").ToString().Trim() != "1")
                grdCt.FieldSettings.AllowRecordFiltering = false;
        }

        #region Event

        #region [Dock] -  [Top]
        /// <summary>
        /// Shared Checked handler for the pbHd and pbTt radio buttons, also called directly from
        /// grdCt_FieldLayoutInitialized with null event args; only the sender's Name is read. It
        /// returns while grdCt has not been created yet.
        /// </summary>
        private void loaiPb_Checked(object sender, RoutedEventArgs e)
        {
            if (grdCt == null) return;

            RadioButton rdb = sender as RadioButton;

            // Clearing first keeps sort fields from piling up when the selection switches back and
            // forth.
            grdCt.FieldLayouts[0].SortedFields.Clear();

            // pbHd sorts grdCt by ngay_ct then so_ct; any other sender sorts by ngay_dh alone.
            if (rdb.Name == "pbHd")
            {
                grdCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription("ngay_ct", ListSortDirection.Ascending, false));
                grdCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription("so_ct", ListSortDirection.Ascending, false));
            }
            else
            {
                grdCt.FieldLayouts[0].SortedFields.Add(new FieldSortDescription("ngay_dh", ListSortDirection.Ascending, false));
            }
        }

        /// <summary>
        /// Reapplies the current StartupBase.M_LAN after the base class has done its own language
        /// edit.
        /// </summary>
        public override void EditLanguage()
        {
            base.EditLanguage();
            base.ChangeLanguage(StartupBase.M_LAN);
        }

        /// <summary>
        /// Builds a DataRecordCellArea style that inherits the grid's existing style, or the
        /// Office2k7Blue theme style when none is set, and adds one DataTrigger per ';'-separated
        /// value of ArrValue; every trigger shares one background setter. For example, ColumnTag
        /// "tag" with ArrValue "A;B" gives two triggers, coloring rows whose tag is "A" or "B". A
        /// second call bases its style on the first, so earlier triggers stay in effect through
        /// BasedOn.
        /// </summary>
        public void SetRowColorByTag(string ColumnTag, string ArrValue, System.Windows.Media.Color color)
        {
            defaultDataRecordCellAreaStyle = grdCt.FieldLayoutSettings.DataRecordCellAreaStyle;

            Style newDataRecordCellAreaStyle = new Style(typeof(DataRecordCellArea));
            if (defaultDataRecordCellAreaStyle == null)
                newDataRecordCellAreaStyle.BasedOn = DataPresenterResourceSet<DataPresenterOffice2k7Blue.Locator>.DataRecordCellArea;
            else
                newDataRecordCellAreaStyle.BasedOn = defaultDataRecordCellAreaStyle;

            // Tạo đối tượng Binding
            Binding bnd = new Binding("Record.DataItem." + ColumnTag);
            // With RelativeSource Self the binding starts at the DataRecordCellArea itself, so the
            // path walks its Record to the DataItem and then to the named column.
            bnd.RelativeSource = new RelativeSource(RelativeSourceMode.Self);

            // Tạo đối tượng set backgd cho dòng
            Setter setter = new Setter(Control.BackgroundProperty, new SolidColorBrush(color));

            // Tách các giá trị ArrValue tìm thấy.
            string[] temp = ArrValue.Split(';');

            // Tạo đối tượng điều kiện thay đổi màu dòng
            DataTrigger[] trigger = new DataTrigger[temp.Length];

            for (int i = 0; i < temp.Length; i++)
            {
                trigger[i] = new DataTrigger();
                trigger[i].Binding = bnd;
                trigger[i].Value = temp[i];
                trigger[i].Setters.Add(setter);
                newDataRecordCellAreaStyle.Triggers.Add(trigger[i]);
            }

            // If the grid rejects the style, the error is logged through ErrorLog.CatchMessage and
            // the grid keeps its previous style.
            try
            {
                // Gán đối tượng DataRecordCellAreaStyle xuống grid
                grdCt.FieldLayoutSettings.DataRecordCellAreaStyle = newDataRecordCellAreaStyle;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        #endregion

        #region [Main] - [Header]
        /// <summary>
        /// Without modifiers, F5 drops any open grdPh edit and reloads, Escape closes the form, and
        /// F3 and F8 do nothing here. Ctrl+Tab moves focus from grdPh to grdCt, activating its
        /// first record if none is active, and from grdCt to Btn_pb; IsFocused is true only when
        /// the grid element itself holds focus, not a cell editor inside it.
        /// </summary>
        private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ( Keyboard.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)
                {
                    case Key.F3:
                        break;

                    case Key.F5:
                        // The open cell editor's value is discarded rather than written into the
                        // table that Refresh is about to replace.
                        grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);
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

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.Tab:
                        if (grdPh.IsFocused)
                        {
                            if (grdCt.ActiveRecord == null && grdCt.Records.Count > 0)
                                grdCt.ActiveRecord = grdCt.Records[0];

                            grdCt.Focus();
                        }
                        else if (grdCt.IsFocused)
                        {
                            Btn_pb.Focus();
                        }
                        break;
                }
            }
        }
        #endregion

        #region [Main] - [Left]
        /// <summary>
        /// StartUp.CmdQuery must return at least two tables: table 0 becomes ph and table 1 becomes
        /// ct. A null result or fewer tables leaves both grids as they were.
        /// </summary>
        private void Refresh()
        {
            DataSet ds = Sql.ExcuteReader(StartUp.CmdQuery);
            if (ds == null || ds.Tables.Count < 2) return;
            SetSource(ds.Tables[0], ds.Tables[1]);
        }

        /// <summary>
        /// Same query as Refresh, but SetSource2 binds the grids and restores positions directly
        /// instead of queuing that work, so it is done when this returns; pb_Click reads
        /// grdPh.Records right afterwards.
        /// </summary>
        private void Refresh2()
        {
            DataSet ds = Sql.ExcuteReader(StartUp.CmdQuery);
            if (ds == null || ds.Tables.Count < 2) return;

            SetSource2(ds.Tables[0], ds.Tables[1]);
        }
        #endregion

        #region [Main] - [Right]

        /// <summary>
        /// A non-empty StartUp.Stt_rec hides the "chon" column and gives it zero width; pb_Click
        /// and xoa_Click test that column's Visibility to choose between acting on the active
        /// record and acting on all checked records.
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

            Style numStyle = null;
            numStyle = (Style)FindResource("numStyle");

            // ph and ct are passed as the fields themselves, so the this.ph != ph and this.ct !=
            // ct checks in SetSource are false and no DataSource is assigned by this call; the
            // position restore is still queued.
            SetSource(ph, ct);

            grdPh.Focus();
            base.ChangeLanguage(StartupBase.M_LAN);
            // When StartUp.Ma_nt equals StartupBase.M_MA_NT0, the amount columns of both grids
            // switch to the numStyle editor style.
            if (StartUp.Ma_nt == StartupBase.M_MA_NT0)
            {
                grdPh.FieldLayouts[0].Fields["t_tien_nt"].Settings.EditorStyle = numStyle;
                grdPh.FieldLayouts[0].Fields["da_pb"].Settings.EditorStyle = numStyle;
                grdPh.FieldLayouts[0].Fields["tien_chua_pb"].Settings.EditorStyle = numStyle;

                grdCt.FieldLayouts[0].Fields["tien_hd"].Settings.EditorStyle = numStyle;
                grdCt.FieldLayouts[0].Fields["t_tien_dt"].Settings.EditorStyle = numStyle;
                grdCt.FieldLayouts[0].Fields["tien_con_pt0"].Settings.EditorStyle = numStyle;
                grdCt.FieldLayouts[0].Fields["tien_dt"].Settings.EditorStyle = numStyle;
                grdCt.FieldLayouts[0].Fields["tien_con_pt"].Settings.EditorStyle = numStyle;
            }
        }

        /// <summary>
        /// Runs each time a grdPh row becomes active, including when pb_Click, Phanbodachon and
        /// Xoadachon set ActiveRecord. It recomputes tien_dt, t_tien_dt, tien_con_pt0 and
        /// tien_con_pt for every ct row, writes the total into the grdPh row's da_pb and
        /// tien_chua_pb, sets ct's filter, and then tags ct rows from cttt20. Filter records are
        /// skipped.
        /// </summary>
        private void grdPh_RecordActivated(object sender, RecordActivatedEventArgs e)
        {
            // This local shadows the grdPh field with the sender.
            BasicGridView grdPh = sender as BasicGridView;
            if (grdPh.ActiveRecord == null)
                return;

            DataRecord dataRecord = grdPh.ActiveRecord as DataRecord;
            if (dataRecord is FilterRecord)
                return;

            #region Tính toán pbild
            string stt_rec = dataRecord.Cells["stt_rec"].Value.ToString();
            string ma_dvcs = dataRecord.Cells["ma_dvcs"].Value.ToString();
            string ma_kh = dataRecord.Cells["ma_kh"].Value.ToString();
            string tk = dataRecord.Cells["tk_i"].Value.ToString();
            string ma_nt = dataRecord.Cells["ma_nt"].Value.ToString();

            ct.DefaultView.RowFilter = GetFilter(ma_dvcs, ma_kh, tk, ma_nt, false);

            // Arttpb-Loadtt returns up to two tables: table 0 supplies tien_dt and table 1
            // supplies t_tien_dt for each ct row.
            SqlCommand cmd = new SqlCommand("EXEC [dbo].[Arttpb-Loadtt] @Stt_rec, @Ma_kh, @Tk, @Ma_dvcs");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            cmd.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = ma_kh;
            cmd.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk;
            cmd.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = ma_dvcs;
            var ds = Sql.ExcuteReader(cmd);

            DataRowCollection dt_t = null;
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                // Rows.Find needs a primary key; the first three result columns become the key and
                // are matched in the order stt_rec, ma_kh, tk, so the procedure must return them
                // in that order. An empty result leaves dt_t null and every ct row takes the zero
                // branch.
                ds.Tables[0].PrimaryKey = new DataColumn[] { ds.Tables[0].Columns[0], ds.Tables[0].Columns[1], ds.Tables[0].Columns[2] };
                dt_t = ds.Tables[0].Rows;
            }

            DataRowCollection dt_pb = null;
            if (ds.Tables.Count > 1 && ds.Tables[1].Rows.Count > 0)
            {
                ds.Tables[1].PrimaryKey = new DataColumn[] { ds.Tables[1].Columns[0], ds.Tables[1].Columns[1], ds.Tables[1].Columns[2] };
                dt_pb = ds.Tables[1].Rows;
            }

            decimal tong_pb = 0;
            decimal decTien;

            DataRow dr;
            // This loop walks ct.Rows, all rows regardless of the view filter just set.
            foreach (DataRow drCt in ct.Rows)
            {
                // A ct row with no match in table 1 gets t_tien_dt 0.
                if (dt_pb != null && (dr = dt_pb.Find(new object[] { drCt["stt_rec"], drCt["ma_kh"], drCt["tk"] })) != null)
                {
                    drCt["t_tien_dt"] = dr["tien_dt"];
                }
                else
                {
                    drCt["tien_con_pt"] = drCt["tien_hd"];
                    drCt["t_tien_dt"] = 0;
                }

                // A ct row with no match in table 0 gets tien_dt 0.
                if (dt_t != null && (dr = dt_t.Find(new object[] { drCt["stt_rec"], drCt["ma_kh"], drCt["tk"] })) != null)
                    drCt["tien_dt"] = dr["tien_dt"];
                else
                    drCt["tien_dt"] = 0;

                // Worked example: tien_hd 1000, t_tien_dt 300 and tien_dt 200 give tien_con_pt0
                // 700 and tien_con_pt 500, and add 200 to tong_pb.
                drCt["tien_con_pt0"] = PhanBo.ToDec(drCt["tien_hd"]) - PhanBo.ToDec(drCt["t_tien_dt"]);
                drCt["tien_con_pt"] = PhanBo.ToDec(drCt["tien_con_pt0"]) - (decTien = PhanBo.ToDec(drCt["tien_dt"]));
                tong_pb += decTien;
            }

            // da_pb is the sum of tien_dt over every ct row, filtered or not; with t_tien_nt 1500
            // and that sum 200, tien_chua_pb becomes 1300.
            dataRecord.Cells["da_pb"].Value = tong_pb;
            dataRecord.Cells["tien_chua_pb"].Value = PhanBo.ToDec(dataRecord.Cells["t_tien_nt"].Value) - tong_pb;

            // Commits the computed values, so the ct rows are left Unchanged instead of Modified.
            ct.AcceptChanges();

            // Contains("") is true, so the explicit empty test is what sends an empty Ma_ct_hd
            // into the first branch. For a listed code such as "PT1", GetFilter with tag true
            // shows matching ct rows that are tagged '*' or have any non-zero amount.
            if(!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
            {
                ct.DefaultView.RowFilter = "stt_rec like '" + Stt_rec_hd + "'";

                if (!chk_Ph)
                    ct.DefaultView.RowFilter = "1 = 0";
            }
            else
            {
                ct.DefaultView.RowFilter =GetFilter(ma_dvcs, ma_kh, tk, ma_nt, true);
            }
            #endregion

            #region Lý do được/không được  phân bổ
            // The cttt20 query's key columns are stt_rec_tt, tk and ma_kh, so a ct row is tagged
            // when its stt_rec equals a stt_rec_tt recorded for the active grdPh row's stt_rec, tk
            // and ma_kh. Failures are only written to Debug output.
            try
            {
                cmd = new SqlCommand("SELECT a.stt_rec_tt, a.tk, a.ma_kh, a.date_pb, a.time_pb, a.user_id_pb, b.user_name as user_name_pb FROM cttt20 a LEFT JOIN userinfo b ON a.user_id_pb = b.user_id WHERE a.stt_rec = @Stt_rec AND a.tk = @Tk AND a.ma_kh = @Ma_kh");
                cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
                cmd.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = ma_kh;
                cmd.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk;

                var pbds = Sql.ExcuteReader(cmd);

                dt_t = null;
                if (pbds != null && pbds.Tables.Count > 0 && pbds.Tables[0].Rows.Count > 0)
                {
                    pbds.Tables[0].PrimaryKey = new DataColumn[] { pbds.Tables[0].Columns[0], pbds.Tables[0].Columns[1], pbds.Tables[0].Columns[2] };
                    dt_t = pbds.Tables[0].Rows;
                }

                dr = null;
                // A match sets tag '*' and copies the date, time and user columns; no match clears
                // them to DBNull, so tags from a previously active grdPh row do not linger.
                foreach (DataRow ctdr in ct.Rows)
                    if (dt_t != null && (dr = dt_t.Find(new object[] { ctdr["stt_rec"], ctdr["tk"], ctdr["ma_kh"] })) != null)
                    {
                        ctdr["tag"] = "*";
                        ctdr["date_pb"] = dr["date_pb"];
                        ctdr["time_pb"] = dr["time_pb"];
                        ctdr["user_id_pb"] = dr["user_id_pb"];
                        ctdr["user_name_pb"] = dr["user_name_pb"];
                    }
                    else
                    {
                        ctdr["tag"] = "";
                        ctdr["date_pb"] = DBNull.Value;
                        ctdr["time_pb"] = DBNull.Value;
                        ctdr["user_id_pb"] = DBNull.Value;
                        ctdr["user_name_pb"] = DBNull.Value;
                    }


                // After each activation the first grdCt record becomes active.
                if (grdCt.Records.Count > 0)
                    grdCt.ActiveRecord = grdCt.Records[0];
            }
            catch(Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Builds a DataView RowFilter expression from the given values, inserted unchanged. With
        /// StartUp.M_PB_DVCS_CK other than "1", GetFilter("D1", "K1", "131", "X", false) gives
        /// "ma_kh like 'K1' AND tk like '131' AND ma_nt LIKE 'X'". When tag is true the clause
        /// added keeps only rows that are tagged '*' or have a non-zero amount.
        /// </summary>
        private string GetFilter(string ma_dvcs, string ma_kh, string tk, string ma_nt, bool tag)
        {
            string str = "";
            if (StartUp.M_PB_DVCS_CK == "1")
                str = string.Format("ma_dvcs like '{0}' AND ma_kh like '{1}' AND tk like '{2}' AND ma_nt LIKE '{3}'", ma_dvcs, ma_kh, tk, ma_nt);
            else
                str = string.Format("ma_kh like '{0}' AND tk like '{1}' AND ma_nt LIKE '{2}'", ma_kh, tk, ma_nt);

            if (tag)
                str += " AND (tag = '*' OR tien_con_pt0 <> 0 OR tien_dt <> 0 OR tien_con_pt <> 0)";

            return str;
        }

        private void pb_Click(object sender, RoutedEventArgs e)
        {
            // The keys of the checked rows are captured before Refresh2 reloads the tables,
            // because the reload replaces the records; the matching new records and their
            // positions are looked up afterwards.
            string[] checkedKeys = grdPh.Records
                .Select(a => a as DataRecord)
                .Where(b => (bool)(b.DataItem as DataRowView)["chon"]).Select(b => PhKey(b)).ToArray();

            #region Load số dư
            Refresh2();
            #endregion

            // After the reload the records carrying a captured key are found again, in grdPh
            // order.
            DataRecord[] checkedRecords = grdPh.Records
                .Select(a => a as DataRecord)
                .Where(b => checkedKeys.Contains(PhKey(b))).ToArray();

            // Positions are taken in the reloaded record list and used by the dispatcher block at
            // the end.
            int[] selectedIndexes = checkedRecords
                .Select(record => Array.IndexOf(grdPh.Records.Cast<DataRecord>().ToArray(), record)).ToArray();

            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);

            // Hidden "chon" means single-record mode: only the active grdPh record is passed to
            // pb.Auto.
            if (grdPh.FieldLayouts[0].Fields["chon"].Visibility == Visibility.Hidden)
            {
                StartUp.IsPhanboCheckChon = false;

                if (grdPh.Records.Count == 0 || grdCt.Records.Count == 0)
                {
                    ExMessageBox.Show(-2625, "Không có chứng từ để phân bổ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord)
                    return;

                // LoaiPb.HD is passed when pbHd is checked, otherwise LoaiPb.TT.
                pb.Auto(grdPh.ActiveRecord as DataRecord, grdCt, pbHd.IsChecked == true ? LoaiPb.HD : LoaiPb.TT);
            }
            else
            {
                // Checked mode goes through these checks in order, stopping at the first that
                // fails: nothing checked, any record refused by PhanBo.CanModify with "F3",
                // CheckchonDapb finding one already done, and Checkhdpb not returning "1"; only
                // then is the chained run started.
                if (checkedRecords.Length == 0)
                {
                    ExMessageBox.Show(11, "Chưa chọn chứng từ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                if (checkedRecords.Any(x => !PhanBo.CanModify(x.Cells["stt_rec"].Value.ToString(), x.Cells["ma_ct"].Value.ToString(), "F3")))
                    return;

                if (CheckchonDapb(checkedRecords))
                {
                    ExMessageBox.Show(-2650, "Phải xóa phân bổ của các hóa đơn trước!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (!Checkhdpb(checkedRecords)) 
                {
                    ExMessageBox.Show(-2625, "Không có chứng từ để phân bổ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                StartUp.IsPhanboCheckChon = true;
                Phanbodachon(checkedRecords, 0);              
            }

            #region Phân biệt cho lần sau Reset lại filter theo User

            // Phanbodachon only queues its steps, so this is still the record that was active at
            // click time. The block below is queued at Background priority, below the Normal
            // priority of the queued steps, so it runs after them; each ActiveRecord assignment
            // reruns grdPh_RecordActivated, refreshing the amounts for every previously checked
            // record before the original one is made active again.
            Record curActiveRecord = grdPh.ActiveRecord;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                foreach (int selectedIndex in selectedIndexes)
                {
                    // Indexes are taken from the record list after the reload.
                    grdPh.ActiveRecord = grdPh.Records?[selectedIndex];
                }

                grdPh.ActiveRecord = curActiveRecord;
            }), System.Windows.Threading.DispatcherPriority.Background);
            #endregion
        }

        /// <summary>
        /// Trimmed stt_rec, tk_i and ma_kh joined by '|', for example "R1|131|K1"; it identifies a
        /// record across a reload.
        /// </summary>
        private string PhKey(DataRecord record)
        {
            DataRowView drv = record.DataItem as DataRowView;
            return drv["stt_rec"].ToString().Trim() + "|" + drv["tk_i"].ToString().Trim() + "|" + drv["ma_kh"].ToString().Trim();
        }

        /// <summary>
        /// Calls Arttpb-CheckAuto once per record with trimmed Char parameters and returns true at
        /// the first record whose first result cell is "1"; empty results are skipped and false
        /// comes back when no record qualifies. pb_Click stops when this is true, while xoa_Click
        /// requires it to be true.
        /// </summary>
        private bool CheckchonDapb(DataRecord[] records) 
        {
            foreach (DataRecord record in records)
            {
                SqlCommand cmd = new SqlCommand("EXEC [dbo].[Arttpb-CheckAuto] @Stt_rec, @tk,@Ma_kh");
                cmd.Parameters.Add("@Stt_rec", SqlDbType.Char).Value = (record.DataItem as DataRowView)["stt_rec"].ToString().Trim();
                cmd.Parameters.Add("@tk", SqlDbType.Char).Value = (record.DataItem as DataRowView)["tk_i"].ToString().Trim();
                cmd.Parameters.Add("@Ma_kh", SqlDbType.Char).Value = (record.DataItem as DataRowView)["ma_kh"].ToString().Trim();

                var dataset = Sql.ExcuteReader(cmd);
                if (dataset.Tables.Count == 0 || dataset.Tables[0].Rows.Count == 0)
                {
                    continue;
                }

                if (dataset.Tables[0].Rows[0][0].ToString().Trim() == "1")
                    return true;
               
            }

            return false;
        }

        private bool Checkhdpb(DataRecord[] records)
        {
            // Items that PhItemComparer judges equal are sent only once.
            PhItem[] list = records.Select(x =>
            {
                DataRowView drv = x.DataItem as DataRowView;
                return new PhItem(drv["stt_rec"].ToString().Trim(), drv["ma_dvcs"].ToString().Trim(), drv["ma_kh"].ToString().Trim(), drv["tk_i"].ToString().Trim());
            }).Distinct(new PhItemComparer()).ToArray();
                     
            // One batch: SELECT INTO with WHERE 1 = 0 creates an empty #list shaped like cttt30's
            // four columns, one INSERT follows per item with single quotes doubled (O'K becomes
            // 'O''K'), then the procedure runs and #list is dropped. Two items give a batch of
            // five lines.
            string query = "SELECT stt_rec, ma_dvcs, ma_kh, tk INTO #list FROM cttt30 WHERE 1 = 0\n";
            query += string.Join("\n", list.Select(x => string.Format("INSERT INTO #list VALUES('{0}', '{1}', '{2}', '{3}')", x.Stt_rec.Replace("'", "''"), x.Ma_dvcs.Replace("'", "''"), x.Ma_kh.Replace("'", "''"), x.Tk.Replace("'", "''"))).ToArray());
            query += "\nEXEC [dbo].[Arttpb-Checkhd]";
            query += "\nDROP TABLE #list";

            SqlCommand cmd = new SqlCommand(query);
            var ds = Sql.ExcuteReader(cmd);

            // Returns true only when the first cell of the first result table is "1"; no rows
            // means false.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return false;

            return ds.Tables[0].Rows[0][0].ToString().Trim() == "1";
        }

        /// <summary>
        /// Handles one record per dispatcher operation: each step makes the record active, which
        /// runs grdPh_RecordActivated and refreshes ct for it, calls pb.Auto, and queues the next
        /// index. After the last record every "chon" box is cleared and the completion message is
        /// queued at Background priority; an empty array returns without clearing anything or
        /// showing the message.
        /// </summary>
        private void Phanbodachon(DataRecord[] records, int index)
        {
            if (records.Length == 0)
                return;

            if (index >= records.Length)
            {
                SelectAll(false);
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    ExMessageBox.Show(-2655 , "Đã phân bổ xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }), System.Windows.Threading.DispatcherPriority.Background);

                return;
            }

            // The array and index travel as dispatcher arguments, so each queued step reads its
            // own index.
            Dispatcher.BeginInvoke((Action<DataRecord[], int>)((a, i) =>
            {
                DataRecord dataRecord = a[i];
                grdPh.ActiveRecord = (Record)dataRecord;
                pb.Auto(grdPh.ActiveRecord as DataRecord, grdCt, pbHd.IsChecked == true ? LoaiPb.HD : LoaiPb.TT);
                Phanbodachon(a, i + 1);
            }), new object[] { records, index });
        }

        /// <summary>
        /// Mirrors pb_Click without reloading first: single-record mode deletes for the active
        /// record; checked mode requires at least one checked record, requires CheckchonDapb to be
        /// true, and asks for confirmation with No as the default before starting Xoadachon.
        /// </summary>
        private void xoa_Click(object sender, RoutedEventArgs e)
        {
            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);

            if (grdPh.FieldLayouts[0].Fields["chon"].Visibility == Visibility.Hidden)
            {
                StartUp.IsPhanboCheckChon = false;

                if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord)
                    return;

                pb.Delete(grdPh.ActiveRecord as DataRecord, grdCt);
            }
            else
            {
                DataRecord[] checkedRecords = grdPh.Records
                .Select(a => a as DataRecord)
                .Where(b => (bool)(b.DataItem as DataRowView)["chon"]).ToArray();

                if (checkedRecords.Length == 0)
                {
                   ExMessageBox.Show(12, "Chưa chọn chứng từ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
               }
                else if (!CheckchonDapb(checkedRecords))
                {
                    ExMessageBox.Show(-2660, "Phiếu này chưa được phân bổ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    if (ExMessageBox.Show(-2665, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;                   
                    StartUp.IsPhanboCheckChon = true;

                    Xoadachon(checkedRecords, 0);            
                }         
            }
        }

        /// <summary>
        /// Same one-record-per-dispatcher-step chain as Phanbodachon, calling pb.Delete; at the end
        /// it only clears the "chon" boxes, with no message.
        /// </summary>
        private void Xoadachon(DataRecord[] records, int index)
        {
            if (records.Length == 0)
                return;

            if (index >= records.Length)
            {
                SelectAll(false);
                return;
            }

            Dispatcher.BeginInvoke((Action<DataRecord[],int>)((a, i) =>
            {
                DataRecord dataRecord = a[i];
                grdPh.ActiveRecord = (Record)dataRecord;
                pb.Delete(grdPh.ActiveRecord as DataRecord, grdCt);
                Xoadachon(a, i + 1);
            }), new object[] { records, index });
        }

        /// <summary>
        /// Needs an active data record in both grids. After Refresh2 the active records are the
        /// ones at the same indexes in the reloaded tables, which is why they are checked again
        /// before pb.F3.
        /// </summary>
        private void pb_f3_Click(object sender, RoutedEventArgs e)
        {
            if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord)
                return;

            if (grdCt.ActiveRecord == null || grdCt.ActiveRecord is FilterRecord)
                return;

            #region Load số dư
            Refresh2();
            #endregion

            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);

            if (grdPh.ActiveRecord != null && grdCt.ActiveRecord != null)
                pb.F3(grdPh.ActiveRecord as DataRecord, grdCt.ActiveRecord as DataRecord);
        }

        /// <summary>
        /// Same checks as pb_f3_Click but with no reload before pb.F8.
        /// </summary>
        private void xoa_f8_Click(object sender, RoutedEventArgs e)
        {
            if (grdPh.ActiveRecord == null || grdPh.ActiveRecord is FilterRecord)
                return;

            if (grdCt.ActiveRecord == null || grdCt.ActiveRecord is FilterRecord)
                return;

            grdPh.ExecuteCommand(DataPresenterCommands.EndEditModeAndDiscardChanges);

            if (grdPh.ActiveRecord != null && grdCt.ActiveRecord != null)
                pb.F8(grdPh.ActiveRecord as DataRecord, grdCt.ActiveRecord as DataRecord);
        }

        private void huy_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #endregion
        /// <summary>
        /// Turns each row's tk and ma_kh into "(tk_i like '...' AND ma_kh like '...')" joined by
        /// OR, so ct values can filter ph's tk_i column. Two rows give "(tk_i like '131' AND ma_kh
        /// like 'K1') OR (tk_i like '331' AND ma_kh like 'K2')"; an empty table gives "".
        /// </summary>
        public string get_Chuois(DataTable tb_1)
        {
            string chuois = "";
            int soluongrows = tb_1.Rows.Count;
            for (int i = 0; i < soluongrows; i++)
            {
                if (i == soluongrows - 1)
                {
                    chuois = chuois + "(tk_i like '"+tb_1.Rows[i]["tk"]?.ToString()+"' AND ma_kh like '"+ tb_1.Rows[i]["ma_kh"]?.ToString() + "')";
                }
                else {
                    chuois = chuois + "(tk_i like '" + tb_1.Rows[i]["tk"]?.ToString() + "' AND ma_kh like '" + tb_1.Rows[i]["ma_kh"]?.ToString() + "') OR ";
                }
            }
            return chuois;
        }
        /// <summary>
        /// Like get_Chuois but reads tk_i and adds so_ct to each clause; an empty table gives "1 =
        /// 0", which matches no row.
        /// </summary>
        public string get_Chuois_ph(DataTable tb_1)
        {
            string chuois = "";
            int soluongrows = tb_1.Rows.Count;
            for (int i = 0; i < soluongrows; i++)
            {
                if (i == soluongrows - 1)
                {
                    chuois = chuois + "(tk_i like '" + tb_1.Rows[i]["tk_i"]?.ToString() + "' AND ma_kh like '" + tb_1.Rows[i]["ma_kh"]?.ToString() + "' AND so_ct like '" + tb_1.Rows[i]["so_ct"]?.ToString() + "')";
                }
                else
                {
                    chuois = chuois + "(tk_i like '" + tb_1.Rows[i]["tk_i"]?.ToString() + "' AND ma_kh like '" + tb_1.Rows[i]["ma_kh"]?.ToString() + "'  AND so_ct like '" + tb_1.Rows[i]["so_ct"]?.ToString() + "') OR ";
                }
            }
            if (chuois == "") return "1 = 0";
            return chuois;
        }
        /// <summary>
        /// One "(so_ct like '...')" clause per entry joined by OR; an empty list gives "so_ct like
        /// ''".
        /// </summary>
        public string get_Arr_so_ct_hd(List<string> arr_str)
        {
            string chuois = "";
            int soluongrows = arr_str.Count;
            for (int i = 0; i < soluongrows; i++)
            {
                if (i == soluongrows - 1)
                {
                    chuois = chuois + "(so_ct like '" + arr_str[i] + "')";
                }
                else {
                    chuois = chuois + "(so_ct like '" + arr_str[i] + "') OR ";
                }
            }
            if (chuois != "") return chuois;
            else return "so_ct like ''";
            
        }


        /// <summary>
        /// Escape inside grdCt closes the form whatever modifier keys are held.
        /// </summary>
        private void grdCt_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
        /// <summary>
        /// Binds new ph and ct tables, keeping the active record indexes of both grids. The ct
        /// filter follows the same branch rule as grdPh_RecordActivated but takes its values from
        /// ph's first row, not the active one; the grdPh filter is built on the first call only.
        /// DataSource assignment and the position restore are queued at Background priority, so
        /// they happen after this method returns.
        /// </summary>
        public void SetSource(DataTable ph, DataTable ct)
        {
            int indexPh = 0;
            int indexCt = 0;

            if (grdPh.ActiveRecord != null)
                indexPh = grdPh.ActiveRecord.Index;

            if (grdCt.ActiveRecord != null)
                indexCt = grdCt.ActiveRecord.Index;
            #region Lọc dữ liệu theo quy tắc phân bổ dữ liệu
            if (ph != null && ct != null)
            {
                if (ph.Rows.Count > 0)
                {
                    // Rows in the currency StartupBase.M_MA_NT0 get ty_gia and ty_giaf set to
                    // DBNull, so both columns must accept nulls.
                    string ma_nt = StartupBase.M_MA_NT0;
                    foreach (DataRow dr in ph.Rows)
                    {
                        if (dr["ma_nt"].Equals(ma_nt))
                        {
                            dr["ty_gia"] = DBNull.Value;
                            dr["ty_giaf"] = DBNull.Value;
                        }
                    }

                    string ma_dvcs = ph.Rows[0]["ma_dvcs"].ToString().Trim();
                    string ma_kh = ph.Rows[0]["ma_kh"].ToString().Trim();
                    string tk = ph.Rows[0]["tk_i"].ToString().Trim();
                    string ma_nt_hd = ph.Rows[0]["ma_nt"].ToString().Trim();

                   

                    if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                    {
                        ct.DefaultView.RowFilter = "stt_rec like '" + Stt_rec_hd + "'";

                        if (!chk_Ph)
                            ct.DefaultView.RowFilter = "1=0";
                    }
                    else
                    {
                        ct.DefaultView.RowFilter = GetFilter(ma_dvcs, ma_kh, tk, ma_nt_hd, true);
                    }
                        
                }
                else
                    ct.DefaultView.RowFilter = "1=0";
            }
            #endregion
            #region Lọc filter dòng ph
            // The voucher-list filter is built only on the first call, because Ss_num is then
            // incremented. Later loads reapply that same filter to the new ph.DefaultView, and chk_Ph
            // keeps the value it was given then.
            if (Ss_num == 1)
            {
                
                #region Lọc filter dệu phân bổ của ct
                // Str_so_ct_hd comes from the ct rows matching Stt_rec_hd; with none, the empty
                // clone makes it "".
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    DataRow[] dataRow = ct.Select("stt_rec like '" + Stt_rec_hd + "'");
                    DataTable tb_2 = null;
                    if (dataRow.Count() == 0) tb_2 = ct.Clone();
                    else tb_2 = dataRow.CopyToDataTable();
                    Str_so_ct_hd = get_Chuois(tb_2);
                }
                // isDvcsCk is true when the option is not "1", so the ma_dvcs clause below is
                // added only when the option is "1" and Ma_dvcs_hd is not empty.
                bool isDvcsCk = StartupBase.SysObj.GetOption("M_PB_DVCS_CK").ToString().Trim() != "1";                
                #endregion
                #region Lọc filter dòng Nợ phải lấy ra số chứng từ của hóa đơn đã phân bổ.
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    if (Str_so_ct_hd != "")
                    {
                        // AND binds tighter than OR, so the middle part keeps a row with
                        // tien_chua_pb above 0, or one with tien_chua_pb 0 whose so_ct is in
                        // Arr_so_ct_hd. Example: tien_chua_pb 50 is kept; 0 with a listed so_ct is
                        // kept; 0 otherwise is dropped. Rows must also have ma_gd 2, 3 or 9, or
                        // ma_ct CMO with an empty ma_gd.
                        Str_filter_ph = "(" + Str_so_ct_hd + ") AND ((" + get_Arr_so_ct_hd(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'CMO' AND ma_gd LIKE '')";
                        if (!isDvcsCk && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph = Str_filter_ph + " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }
                    else
                    {
                        // With no matching ct rows, only ph rows whose tk_i and ma_kh are empty
                        // can pass.
                        Str_filter_ph = "(tk_i like '' AND ma_kh like '') AND ((" + get_Arr_so_ct_hd(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'CMO' AND ma_gd LIKE '')";
                        if (!isDvcsCk && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph = Str_filter_ph + " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }
                    DataTable tb_2;
                    // With no matching rows an empty clone is used, so get_Chuois_ph returns "1 =
                    // 0" and grdPh shows nothing.
                    DataRow[] dataRow = ph.Select(Str_filter_ph);
                    if (dataRow.Count() == 0) tb_2 = ct.Clone();
                    else tb_2 = dataRow.CopyToDataTable();

                    // The final filter names the surviving rows by tk_i, ma_kh and so_ct, with no
                    // tien_chua_pb test, so rows reapplied on later loads stay visible after their
                    // amounts change.
                    Str_filter_ph = "(" + get_Chuois_ph(tb_2) + ") AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'CMO' AND ma_gd LIKE '')";
                    if (!isDvcsCk && Ma_dvcs_hd != "")
                    {
                        Str_filter_ph = Str_filter_ph + " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                    }
                    ph.DefaultView.RowFilter = Str_filter_ph;
                    // This runs after this call has already set the ct filter, so the "1=0" that
                    // chk_Ph false causes takes effect from the next load or activation.
                    if(ph.DefaultView.ToTable().Rows.Count == 0)
                    {
                        chk_Ph = false;
                    }
                }
                #endregion
                this.Ss_num++;
            }
            else if (Str_filter_ph != "")
                ph.DefaultView.RowFilter = Str_filter_ph;
            #endregion
            // A grid's DataSource is reassigned only when a different table instance arrives.
            if (this.ph != ph)
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    grdPh.DataSource = ph.DefaultView;
                }), System.Windows.Threading.DispatcherPriority.Background);

            if (this.ct != ct)
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    grdCt.DataSource = ct.DefaultView;
                }), System.Windows.Threading.DispatcherPriority.Background);

            // ct's view is sorted by ngay_ct, so_ct and ma_kh on every call.
            ct.DefaultView.Sort = "ngay_ct, so_ct, ma_kh";

            this.ph = ph;
            this.ct = ct;

            // Saved indexes are clamped to the new record counts; an empty grid gives -1 and is
            // skipped. Exceptions in the restore are ignored.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    if (indexPh >= grdPh.Records.Count)
                        indexPh = grdPh.Records.Count - 1;

                    if (indexCt >= grdCt.Records.Count)
                        indexCt = grdCt.Records.Count - 1;

                    if (grdPh.Records.Count > 0 && indexPh >= 0)
                        grdPh.ActiveRecord = grdPh.Records[indexPh];

                    if (grdCt.Records.Count > 0 && indexCt >= 0)
                        grdCt.ActiveRecord = grdCt.Records[indexCt];
                }
                catch (Exception)
                {
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Same filtering as SetSource, but it assigns DataSource and restores the active records
        /// directly rather than queuing them, so this work is finished when it returns; the saved
        /// indexes are not clamped here.
        /// </summary>
        public void SetSource2(DataTable ph, DataTable ct)
        {
            int indexPh = 0;
            int indexCt = 0;

            if (grdPh.ActiveRecord != null)
                indexPh = grdPh.ActiveRecord.Index;

            if (grdCt.ActiveRecord != null)
                indexCt = grdCt.ActiveRecord.Index;
            #region Lọc dữ liệu theo quy tắc phân bổ dữ liệu
            // Same ct filter rule as in SetSource, taken from ph's first row.
            if (ph != null && ct != null)
            {
                if (ph.Rows.Count > 0)
                {
                    string ma_nt = StartupBase.M_MA_NT0;
                    foreach (DataRow dr in ph.Rows)
                    {
                        if (dr["ma_nt"].Equals(ma_nt))
                        {
                            dr["ty_gia"] = DBNull.Value;
                            dr["ty_giaf"] = DBNull.Value;
                        }
                    }

                    string ma_dvcs = ph.Rows[0]["ma_dvcs"].ToString().Trim();
                    string ma_kh = ph.Rows[0]["ma_kh"].ToString().Trim();
                    string tk = ph.Rows[0]["tk_i"].ToString().Trim();
                    string ma_nt_hd = ph.Rows[0]["ma_nt"].ToString().Trim();



                    if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                    {
                        ct.DefaultView.RowFilter = "stt_rec like '" + Stt_rec_hd + "'";

                        if (!chk_Ph)
                            ct.DefaultView.RowFilter = "1=0";
                    }
                    else
                    {
                        ct.DefaultView.RowFilter = GetFilter(ma_dvcs, ma_kh, tk, ma_nt_hd, true);
                    }

                }
                else
                    ct.DefaultView.RowFilter = "1=0";
            }
            #endregion
            #region Lọc filter dòng ph
            // Whichever of SetSource and SetSource2 runs first builds Str_filter_ph; Ss_num stops
            // the other from building it again.
            if (Ss_num == 1)
            {

                #region Lọc filter dệu phân bổ của ct
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    DataRow[] dataRow = ct.Select("stt_rec like '" + Stt_rec_hd + "'");
                    DataTable tb_2 = null;
                    if (dataRow.Count() == 0) tb_2 = ct.Clone();
                    else tb_2 = dataRow.CopyToDataTable();
                    Str_so_ct_hd = get_Chuois(tb_2);
                }
                bool isDvcsCk = StartupBase.SysObj.GetOption("M_PB_DVCS_CK").ToString().Trim() != "1";
                #endregion
                #region Lọc filter dòng Nợ phải lấy ra số chứng từ của hóa đơn đã phân bổ.
                if (!Str_ma_ct_pb.Contains(Ma_ct_hd) || Ma_ct_hd == "")
                {
                    if (Str_so_ct_hd != "")
                    {
                        Str_filter_ph = "(" + Str_so_ct_hd + ") AND ((" + get_Arr_so_ct_hd(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'CMO' AND ma_gd LIKE '')";
                        if (!isDvcsCk && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph = Str_filter_ph + " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }
                    else
                    {
                        Str_filter_ph = "(tk_i like '' AND ma_kh like '') AND ((" + get_Arr_so_ct_hd(Arr_so_ct_hd) + ") AND tien_chua_pb = 0 OR tien_chua_pb > 0) AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'CMO' AND ma_gd LIKE '')";
                        if (!isDvcsCk && Ma_dvcs_hd != "")
                        {
                            Str_filter_ph = Str_filter_ph + " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                        }
                    }
                    DataTable tb_2;
                    DataRow[] dataRow = ph.Select(Str_filter_ph);
                    if (dataRow.Count() == 0) tb_2 = ct.Clone();
                    else tb_2 = dataRow.CopyToDataTable();

                    Str_filter_ph = "(" + get_Chuois_ph(tb_2) + ") AND (ma_gd IN ('2','3','9') OR ma_ct LIKE 'CMO' AND ma_gd LIKE '')";
                    if (!isDvcsCk && Ma_dvcs_hd != "")
                    {
                        Str_filter_ph = Str_filter_ph + " AND ma_dvcs IN ('" + Ma_dvcs_hd + "')";
                    }
                    ph.DefaultView.RowFilter = Str_filter_ph;
                    if (ph.DefaultView.ToTable().Rows.Count == 0)
                    {
                        chk_Ph = false;
                    }
                }
                #endregion
                this.Ss_num++;
            }
            else if (Str_filter_ph != "")
                ph.DefaultView.RowFilter = Str_filter_ph;
            #endregion
            // Assigned directly, so grdPh.Records reflects the new table for the record lookups in
            // pb_Click.
            if (this.ph != ph)
                grdPh.DataSource = ph.DefaultView;

            if (this.ct != ct)
                grdCt.DataSource = ct.DefaultView;

            ct.DefaultView.Sort = "ngay_ct, so_ct, ma_kh";

            this.ph = ph;
            this.ct = ct;


            // Any failure while restoring the active records is ignored.
            try
            {
                if (grdPh.Records.Count > 0 && indexPh >= 0)
                    grdPh.ActiveRecord = grdPh.Records[indexPh];

                if (grdCt.Records.Count > 0 && indexCt >= 0)
                    grdCt.ActiveRecord = grdCt.Records[indexCt];
            }
            catch (Exception)
            {
            }
        }

        #region các thuộc tính cơ bản
        /// <summary>
        /// The default "#,0" is a .NET numeric format with group separators and no decimals, so
        /// 1234567 shows as 1,234,567 in a culture that groups with commas.
        /// </summary>
        public static readonly DependencyProperty M_IP_TIENProperty = DependencyProperty.Register("M_IP_TIEN", typeof(string), typeof(ArttpbView), new UIPropertyMetadata("#,0"));
        #endregion



        /// <summary>
        /// loaiPb_Checked reads FieldLayouts[0], so the sort is applied once grdCt's layout exists,
        /// using whichever radio button is checked.
        /// </summary>
        private void grdCt_FieldLayoutInitialized(object sender, FieldLayoutInitializedEventArgs e)
        {
            if (pbHd.IsChecked == true)
                loaiPb_Checked(pbHd, null);
            else
                loaiPb_Checked(pbTt, null);
        }

        /// <summary>
        /// Only single clicks are handled, and only when BrowseHelper.DrillDownType is "1" and the
        /// clicked element's type is accepted by BrowseHelper.IsDrilDownControl; errors are logged.
        /// </summary>
        private void grd_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1) return;
                if (BrowseHelper.DrillDownType != "1") return;

                if (!BrowseHelper.IsDrilDownControl(e.OriginalSource.GetType())) return;
                BrowseHelper.DrillDown(sender as XamDataGrid);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Ctrl+A checks and Ctrl+U unchecks every grdPh record; Space toggles the active one. None
        /// of these keys is marked handled.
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

            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                if (e.Key == Key.Space)
                    SelectEntry();
            }
        }

        /// <summary>
        /// A null or DBNull "chon" cell becomes false, and a bool value is inverted, so the first
        /// Space on an empty cell sets false.
        /// </summary>
        private void SelectEntry()
        {
            DataRecord dataRecord = grdPh.ActiveRecord as DataRecord;
            if (dataRecord == null || dataRecord.RecordType != RecordType.DataRecord)
                return;

            Cell cell = dataRecord.Cells["chon"];

            if (cell.Value == null || cell.Value is DBNull)
                cell.Value = false;
            else
                cell.Value = !(bool)cell.Value;
        }

        /// <summary>
        /// Sets "chon" on every top-level grdPh record, ends each cell's edit mode and calls Update
        /// so the value is written back to the underlying row.
        /// </summary>
        private void SelectAll(bool tag)
        {
            DataRecord dataRecord;
            for (int i = 0; i < grdPh.Records.Count; i++)
            {
                dataRecord = grdPh.Records[i] as DataRecord;
                dataRecord.Cells["chon"].Value = tag;
                dataRecord.Cells["chon"].EndEditMode();
                dataRecord.Update();
            }
        }
    }
}
