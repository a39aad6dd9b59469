/*
 * Splits a payment document's unallocated amount (the header record, recPh) across the detail rows
 * of a grid, and removes those allocations again. F3 edits one row's share through a dialog, F8
 * removes one row's share, Auto fills rows greedily in date order, and Delete clears every share
 * of the header. Each entry point first asks CanModify, which runs StartUp.Procedure[1]. It then
 * writes to the server and mirrors the change into the bound DataRowViews, so the grid matches
 * without a reload. They share StartUp.Procedure, the current user row in
 * StartupBase.SysObj.UserInfo, and StartUp.IsPhanboCheckChon, which hides the message boxes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using GarriLio;

namespace Apttpb
{
    /// <summary>
    /// Holds the four strings that PhItemComparer compares.
    /// </summary>
    public class PhItem
    {
        public string Stt_rec { get; set; }
        public string Ma_dvcs { get; set; }
        public string Ma_kh { get; set; }
        public string Tk { get; set; }
        public PhItem(string stt_rec, string ma_dvcs, string ma_kh, string tk)
        {
            Stt_rec = stt_rec;
            Ma_dvcs = ma_dvcs;
            Ma_kh = ma_kh;
            Tk = tk;
        }
    }
    /// <summary>
    /// Two items are equal when all four strings are equal, using ordinary string equality.
    /// </summary>
    public class PhItemComparer : System.Collections.Generic.IEqualityComparer<PhItem>
    {
        public bool Equals(PhItem x, PhItem y)
        {
            return x.Stt_rec == y.Stt_rec
                && x.Ma_dvcs == y.Ma_dvcs
                && x.Ma_kh == y.Ma_kh
                && x.Tk == y.Tk;
        }

        public int GetHashCode(PhItem obj)
        {
            // Equal items build identical joined strings, so their hashes match, as Equals
            // requires.
            string s = string.Format("{0}-{1}-{2}-{3}", obj.Stt_rec, obj.Ma_dvcs, obj.Ma_kh, obj.Tk);
            return s.GetHashCode();
        }
    }

    class PhanBo
    {
        /// <summary>
        /// Builds a DataF3 from the header and the chosen row, checks permission, and refuses when
        /// nothing is left to allocate. It then lets the dialog edit the share and saves it through
        /// DataF3.Update, which writes to the server before the view.
        /// </summary>
        public void F3(DataRecord recPh, DataRecord recCt)
        {
            if (recPh == null || recCt == null)
                return;


            DataF3 data = new DataF3(recPh, recCt);
            if (!CanModify(data.Stt_rec, data.Ma_ct, "F3"))
                return;

            // Tien is the header's tien_chua_pb, so zero or a negative value means the whole
            // amount is already allocated.
            if (data.Tien <= 0)
            {
                ExMessageBox.Show(-1250, "Phiếu đã phân bổ hết, không thể phân bổ tiếp!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            ApttpbF3 f = new ApttpbF3();
            // The raw ngay_ct0 value is passed because GetTitle turns DBNull into an empty date.
            f.Title = GetTitle(recCt.Cells["ngay_ct0"].Value, recCt.Cells["so_ct0"].Value.ToString().Trim());
            f.Data = data;
            // Only an explicit false result cancels the edit.
            if (f.ShowDialog() == false)
                return;
            // The edited values are read back from the dialog's Data, so the dialog may either
            // change the object or replace it.
            data = f.Data;
            data.Update(recPh, recCt);
        }
        /// <summary>
        /// Removes one row's allocation after the permission check and a Yes/No prompt whose
        /// default button is No.
        /// </summary>
        public void F8(DataRecord recPh, DataRecord recCt)
        {
            if (recPh == null || recCt == null)
                return;

            string ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            string stt_rec = recPh.Cells["stt_rec"].Value.ToString();
            if (!CanModify(stt_rec, ma_ct, "F8"))
                return;

            if (ExMessageBox.Show(-1255, "Xóa phân bổ cho hóa đơn hiện thời?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                return;

            // DataF8.Delete shows its own message and leaves the view unchanged when the server
            // reports that nothing was removed.
            DataF8.Delete(recPh, recCt);
        }

        /// <summary>
        /// The date is formatted dd-MM-yyyy, or left empty for DBNull, and the language is chosen
        /// by StartupBase.M_LAN being "V". A DBNull date therefore ends the English title with
        /// "date " and nothing after it. The text then passes through SysFunc.Cat_Dau.
        /// </summary>
        private string GetTitle(object ngay_ct, string so_hd)
        {
            string s_ngay_ct = "";
            // Any value other than DBNull is cast directly to DateTime.
            if (!(ngay_ct is DBNull)) s_ngay_ct = ((DateTime)ngay_ct).ToString("dd-MM-yyyy");


            string tt = "";
            if (StartupBase.M_LAN.Equals("V"))
            {
                tt = "Nhap tien thanh toan dot nay cho hoa don so " + so_hd + ", ngày " + s_ngay_ct;
            }
            else
            {
                tt = "Input payments amount for invoice no. " + so_hd + ", date " + s_ngay_ct;
            }

            return SysFunc.Cat_Dau(tt);
        }


        /// <summary>
        /// Only a first cell of the first row that is not "1" blocks the action. A null result, no
        /// tables or no rows all allow it. For example, a result of "0" with action "F8" shows
        /// message -1265 and returns false. An action other than F3 or F8 blocks without any
        /// message.
        /// </summary>
        public static bool CanModify(string stt_rec, string ma_ct, string action)
        {
            SqlCommand CmdQuery = new SqlCommand(StartUp.Procedure[1]);
            CmdQuery.CommandType = CommandType.StoredProcedure;
            CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            CmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;

            DataSet ds = Sql.ExcuteReader(CmdQuery);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                if (ds.Tables[0].Rows[0][0].ToString() != "1")
                {
                    switch (action)
                    {
                        case "F3": ExMessageBox.Show(-1260, "Không sửa được phiếu này!", MessageBoxButton.OK, MessageBoxImage.Asterisk); break;
                        case "F8": ExMessageBox.Show(-1265, "Không xoá được phân bổ của phiếu này!", MessageBoxButton.OK, MessageBoxImage.Asterisk); break;
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Allocates automatically, and only when no row is tagged yet; otherwise existing shares
        /// must be deleted first. Sorting the view before Phan_bo makes the shares go to the
        /// earliest rows first, and the sort is cleared afterwards.
        /// </summary>
        public void Auto(DataRecord recPh, BasicGridView grdCt, LoaiPb pb)
        {
            if (recPh == null || grdCt == null)
                return;

            string ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            string stt_rec = recPh.Cells["stt_rec"].Value.ToString();
            if (!CanModify(stt_rec, ma_ct, "F3"))
                return;

            // The tag "*" marks a row that holds a share. Phan_bo and DataF3.UpdateView set it,
            // and the DeleteView methods clear it.
            if (grdCt.Records.Any(x => ((x as DataRecord).Cells["tag"].Value.ToString()) == "*"))
            {
                // When StartUp.IsPhanboCheckChon is true the message is skipped, but the method
                // still stops.
                if (!StartUp.IsPhanboCheckChon) ExMessageBox.Show(-1270, "Phải xóa phân bổ của các hóa đơn trước!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            string columnSort = "ngay_dh";
            // Rows are ordered by ngay_dh, or by ngay_ct0 then so_ct0 for LoaiPb.Hoa_don.
            if (pb == LoaiPb.Hoa_don) columnSort = "ngay_ct0,so_ct0";

            (grdCt.DataSource as DataView).Sort = columnSort;

            // Phan_bo returns false when nothing is left to allocate; the sort is reset either
            // way.
            if (Phan_bo(recPh, grdCt))
            {
                if (!StartUp.IsPhanboCheckChon) ExMessageBox.Show(-1275, "Đã phân bổ xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            (grdCt.DataSource as DataView).Sort = "";
        }
        /// <summary>
        /// Clears every share of the header. The server delete runs first, then the view is reset,
        /// then Apttpb;71 runs once per grid record. When td is true, the check that some row is
        /// tagged is skipped.
        /// </summary>
        public void Delete(DataRecord recPh, BasicGridView grdCt, bool td)
        {
            if (recPh == null || grdCt == null)
                return;

            string ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            string stt_rec = recPh.Cells["stt_rec"].Value.ToString();
            string tk = recPh.Cells["tk_i"].Value.ToString();
            string ma_kh = recPh.Cells["ma_kh"].Value.ToString();
            if (!CanModify(stt_rec, ma_ct, "F8"))
                return;

            if (td == false)
            {
                // All returns true on an empty grid, so an empty grid counts as not allocated.
                if (grdCt.Records.All(x => ((x as DataRecord).Cells["tag"].Value.ToString()) != "*"))
                {
                    if (!StartUp.IsPhanboCheckChon) ExMessageBox.Show(-1280, "Phiếu này chưa được phân bổ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }

            // With messages suppressed, the delete goes ahead without a confirmation prompt.
            if (!StartUp.IsPhanboCheckChon)
            {
                if (ExMessageBox.Show(-1285, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;
            }

            DeleteOnServer(stt_rec, ma_ct, tk, ma_kh);
            DeleteView(recPh, grdCt);
            RecordCollectionBase recordsBase = grdCt.Records;
            // Runs for every record in the grid, not only the tagged ones, with @Ma_ct empty and
            // each row's stt_rec as @Stt_rec_tt.
            for (int i = 0; i < recordsBase.Count; i++)
            {
                string st_rec = recPh.Cells["stt_rec"].Value.ToString();
                string st_rec0 = ((recordsBase[i] as DataRecord).Cells["stt_rec"].Value.ToString());
                string strSQL = "EXEC dbo.Apttpb;71 @Stt_rec, @Ma_ct, @Stt_rec_tt";
                SqlCommand command = new SqlCommand(strSQL);
                command.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = st_rec;
                command.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = "";
                command.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = st_rec0;
                Sql.ExcuteNonQuery(command);
            }
        }

        /// <summary>
        /// Resets the header to no allocation (da_pb 0, tien_chua_pb equal to t_tien_nt) and undoes
        /// each tagged row.
        /// </summary>
        private void DeleteView(DataRecord recPh, BasicGridView grdCt)
        {
            DataRowView drvPh = recPh.DataItem as DataRowView;
            drvPh["da_pb"] = 0;
            drvPh["tien_chua_pb"] = drvPh["t_tien_nt"];

            foreach (DataRowView drvCt in grdCt.DataSource)
            {
                if (drvCt["tag"].ToString() == "*")
                {
                    drvCt["tag"] = "";
                    // tien_con_pt0 holds the row's balance before any allocation, so copying it
                    // back removes the row's share.
                    drvCt["tien_con_pt"] = (decimal)drvCt["tien_con_pt0"];
                    drvCt["tien_dt"] = 0;
                    drvCt["date_pb"] = DBNull.Value;
                    drvCt["time_pb"] = DBNull.Value;
                    drvCt["user_id_pb"] = DBNull.Value;
                    drvCt["user_name_pb"] = DBNull.Value;
                }
            }
        }
        /// <summary>
        /// Removes the header's shares on the server through Procedure[5], keyed by stt_rec, ma_ct,
        /// tk and ma_kh; its result is not read.
        /// </summary>
        private void DeleteOnServer(string stt_rec, string ma_ct, string tk, string ma_kh)
        {
            SqlCommand _cmdQuery = new SqlCommand(StartUp.Procedure[5]);
            _cmdQuery.CommandType = CommandType.StoredProcedure;
            _cmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            _cmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;
            _cmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk;
            _cmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = ma_kh;
            Sql.ExcuteNonQuery(_cmdQuery);
        }

        /// <summary>
        /// Sums the tien_dt saved in cttt30 for this header, counting only rows with a non-blank
        /// stt_rec_tt, and subtracts the sum from t_tien_nt. The difference is written into the
        /// tien_chua_pb cell and returned. For example, t_tien_nt 1000 with saved shares 200 and
        /// 100 gives 700; with no saved rows the full 1000 is returned.
        /// </summary>
        private decimal GetTienPb(DataRecord rec)
        {
            string queryString = "SELECT stt_rec, SUM(tien_dt) as tien_dt FROM cttt30 WHERE stt_rec_tt IS NOT NULL AND RTRIM(stt_rec_tt) != '' AND stt_rec = @Stt_rec AND tk = @Tk AND ma_kh = @Ma_kh GROUP BY stt_rec";
            System.Diagnostics.Debug.WriteLine(queryString);
            SqlCommand command = new SqlCommand(queryString);
            command.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = rec.Cells["stt_rec"].Value.ToString();
            command.Parameters.Add("@Tk", SqlDbType.VarChar).Value = rec.Cells["tk_i"].Value.ToString();
            command.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = rec.Cells["ma_kh"].Value.ToString();
            DataSet ds = Sql.ExcuteReader(command);

            decimal t_tien_nt = ToDec(rec.Cells["t_tien_nt"].Value);
            decimal tien_dt = 0;
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                tien_dt = ToDec(ds.Tables[0].Rows[0]["tien_dt"]);

            rec.Cells["tien_chua_pb"].Value = t_tien_nt - tien_dt;
            return t_tien_nt - tien_dt;
        }


        /// <summary>
        /// Greedy allocation. Each row in the current sort order gets the smaller of the remaining
        /// amount and its tien_con_pt, and rows with nothing owed are skipped. The loop stops once
        /// the amount runs out. Every row's EXEC is added to one batch that runs in a single call
        /// at the end. For example, remaining 500 and row balances 200, 0, 400 give shares 200,
        /// none and 300.
        /// </summary>
        private bool Phan_bo(DataRecord recPh, BasicGridView grdCt)
        {
            DataF3 data = new DataF3();

            // The remaining amount is recomputed from the server rather than taken from the cached
            // cell.
            data.Tien = GetTienPb(recPh);
            if (data.Tien <= 0)
            {
                if (!StartUp.IsPhanboCheckChon) ExMessageBox.Show(-1290, "Phiếu đã phân bổ hết, không thể phân bổ tiếp!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            DataRowView drvPh = recPh.DataItem as DataRowView;

            decimal ty_gia = ToDec(drvPh["ty_gia"]);
            data.Stt_rec = drvPh["stt_rec"].ToString();
            data.Ma_ct = drvPh["ma_ct"].ToString();
            data.Ma_kh = drvPh["ma_kh"].ToString();
            data.Tk_i = drvPh["tk_i"].ToString();
            data.Tk_tt = drvPh["tk_tt"].ToString();
            string dien_giaii = drvPh["dien_giaii"].ToString();
            decimal tien_dt_tong = 0;

            string cmd = "";
            SqlCommand command = new SqlCommand();
            // These shared parameters are declared once and reused by every EXEC in the batch.
            command.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = data.Stt_rec;
            command.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = data.Ma_ct;
            command.Parameters.Add("@Ma_kh", SqlDbType.NVarChar).Value = data.Ma_kh;
            command.Parameters.Add("@Tk", SqlDbType.VarChar).Value = data.Tk_i;
            command.Parameters.Add("@Tk_tt", SqlDbType.NVarChar).Value = data.Tk_tt;
            command.Parameters.Add("@Dien_giai", SqlDbType.NVarChar).Value = dien_giaii;
            int index = 0;
            DataView dv = grdCt.DataSource as DataView;
            foreach (DataRowView drvCt in dv)
            {
                // The share starts as the row's full balance and is capped by the remaining amount
                // on the next line.
                data.Tien_dt = data.Tien_con_pt = ToDec(drvCt["tien_con_pt"]);
                if (data.Tien < data.Tien_dt) data.Tien_dt = data.Tien;
                if (data.Tien_dt <= 0) continue;

                data.Stt_rec_tt = drvCt["stt_rec"].ToString();
                drvCt["tag"] = "*";
                // The row balance drops by its share, for example 400 minus 300 leaves 100.
                drvCt["tien_con_pt"] = data.Tien_con_pt - data.Tien_dt;
                drvCt["tien_dt"] = data.Tien_dt;
                drvCt["date_pb"] = DateTime.Today.Date;
                drvCt["time_pb"] = DateTime.Now.ToString("hh:mm:ss");
                drvCt["user_id_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
                drvCt["user_name_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_name"];

                // Each row gets its own indexed parameters, so one command can carry many EXECs.
                cmd += GetUpdateCommand(command, index, data.Stt_rec_tt, (decimal)drvCt["tien_dt"]);
                index++;

                data.Tien = data.Tien - data.Tien_dt;
                tien_dt_tong += data.Tien_dt;
                if (data.Tien <= 0) break;
            }

            // da_pb is set to this run's total rather than added to the old value; Auto calls this
            // only when no row is tagged.
            drvPh["da_pb"] = tien_dt_tong;
            drvPh["tien_chua_pb"] = ToDec(drvPh["t_tien_nt"]) - ToDec(drvPh["da_pb"]);

            // AcceptChanges makes the edited rows count as unchanged in both tables.
            drvPh.DataView.Table.AcceptChanges();
            dv.Table.AcceptChanges();

            cmd += "\nEXEC dbo.Apttpb;70 @Stt_rec, @Ma_ct";
            // @Stt_rec_tt is the key of the last row given a share, or "" when no row received
            // one.
            cmd += "\nEXEC dbo.Apttpb;71 @Stt_rec, @Ma_ct, @Stt_rec_tt";
            command.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = data.Stt_rec_tt ?? "";
            System.Diagnostics.Debug.WriteLine(cmd);
            command.CommandText = cmd;
            Sql.ExcuteNonQuery(command);
            // Returns true even when no row received a share.
            return true;
        }

        private string GetUpdateCommand(SqlCommand command, int index, string stt_rec_tt, decimal tien_dt)
        {
            int user_id = (int)StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
            if (!command.Parameters.Contains("@User_id"))
                command.Parameters.Add("@User_id", SqlDbType.Int).Value = user_id;
            string result = "\nEXEC ApttpbF3 @Stt_rec, @Stt_rec_tt{0}, @Tk, @Tk_tt, @Dien_giai, @Ma_ct, @Tien_dt{0}, 1, @User_id, '', @Ma_kh;";
            result = string.Format(result, index);
            command.Parameters.Add("@Stt_rec_tt" + index, SqlDbType.VarChar).Value = stt_rec_tt;
            command.Parameters.Add("@Tien_dt" + index, SqlDbType.Decimal).Value = tien_dt;
            return result;
        }

        /// <summary>
        /// null and DBNull give 0. Any other value is unboxed, so it must be a boxed decimal or the
        /// cast throws InvalidCastException.
        /// </summary>
        public static decimal ToDec(object value)
        {
            if (value == null || value is DBNull) return 0;
            return (decimal)value;
        }


        /// <summary>
        /// null and DBNull give an empty string; otherwise en-US formatting is used, for example
        /// 1234.5m gives "1234.5".
        /// </summary>
        public static string ToS(object value)
        {
            if (value == null || value is DBNull) return "";
            string result = ((decimal)value).ToString(new System.Globalization.CultureInfo("en-US"));
            return result.Replace(',', '.');
        }
    }

    /// <summary>
    /// Carries one row's allocation between F3, its dialog and the server. Tien_dt0 keeps the share
    /// as it was loaded, so UpdateView can adjust da_pb by the difference.
    /// </summary>
    public class DataF3
    {
        public decimal Tien { get; set; }
        public decimal Tien_con_pt0 { get; set; }
        public decimal Tien_con_pt { get; set; }
        public decimal Tien_dt { get; set; }
        public decimal Tien_dt0 { get; set; }
        public string Ma_ct { get; set; }
        public string Ma_nt { get; set; }
        public string Stt_rec { get; set; }
        public string Stt_rec_tt { get; set; }
        public string Ma_kh { get; set; }
        public string Tk_i { get; set; }
        public string Tk_tt { get; set; }
        public string Dien_giai { get; set; }

        /// <summary>
        /// Used by Phan_bo, which fills the fields itself.
        /// </summary>
        public DataF3()
        {
        }

        /// <summary>
        /// Header fields come from recPh and row fields from recCt; Tien is the header's remaining
        /// tien_chua_pb.
        /// </summary>
        public DataF3(DataRecord recPh, DataRecord recCt)
        {
            Ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            Ma_nt = recPh.Cells["ma_nt"].Value.ToString();
            Stt_rec = recPh.Cells["stt_rec"].Value.ToString();
            Stt_rec_tt = recCt.Cells["stt_rec"].Value.ToString();
            Ma_kh = recPh.Cells["ma_kh"].Value.ToString();
            Tk_i = recPh.Cells["tk_i"].Value.ToString();
            Tk_tt = recPh.Cells["tk_tt"].Value.ToString();
            Dien_giai = recPh.Cells["dien_giaii"].Value.ToString();
            Tien = Get_t_tien_nt(recPh);
            Tien_con_pt0 = PhanBo.ToDec(recCt.Cells["tien_con_pt0"].Value);
            Tien_con_pt = PhanBo.ToDec(recCt.Cells["tien_con_pt"].Value);
            Tien_dt0 = Tien_dt = PhanBo.ToDec(recCt.Cells["tien_dt"].Value);
        }
        /// <summary>
        /// Reads the tien_chua_pb cell through ToDec, so an empty cell gives 0.
        /// </summary>
        private decimal Get_t_tien_nt(DataRecord rec)
        {
            return PhanBo.ToDec(rec.Cells["tien_chua_pb"].Value);
        }
        /// <summary>
        /// The row balance is recomputed from the pre-allocation tien_con_pt0, so the old share is
        /// not subtracted twice. For example, 800 minus a new share of 300 gives 500. The server is
        /// written before the view.
        /// </summary>
        public void Update(DataRecord recPh, DataRecord recCt)
        {
            Tien_con_pt = Tien_con_pt0 - Tien_dt;
            UpdateOnServer();
            UpdateView(recPh, recCt);
        }
        private void UpdateView(DataRecord recPh, DataRecord recCt)
        {
            DataRowView drvPh = recPh.DataItem as DataRowView;
            DataRowView drvCt = recCt.DataItem as DataRowView;

            drvCt["tien_con_pt"] = Tien_con_pt;
            drvCt["tien_dt"] = Tien_dt;
            drvCt["tag"] = "*";
            drvCt["date_pb"] = DateTime.Today.Date;
            drvCt["time_pb"] = DateTime.Now.ToString("hh:mm:ss");
            drvCt["user_id_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
            drvCt["user_name_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_name"];

            // For example, da_pb 500 with an old share of 200 and a new share of 300 becomes 600,
            // and with t_tien_nt 1000 tien_chua_pb becomes 400.
            drvPh["da_pb"] = PhanBo.ToDec(drvPh["da_pb"]) - Tien_dt0 + Tien_dt;
            drvPh["tien_chua_pb"] = PhanBo.ToDec(drvPh["t_tien_nt"]) - PhanBo.ToDec(drvPh["da_pb"]);

            drvPh.DataView.Table.AcceptChanges();
            drvCt.DataView.Table.AcceptChanges();
        }

        /// <summary>
        /// Saves the row's share through Procedure[2] together with the current user's id.
        /// </summary>
        private void UpdateOnServer()
        {
            int user_id = (int)StartupBase.SysObj.UserInfo.Rows[0]["user_id"];

            SqlCommand _CmdQuery = new SqlCommand(StartUp.Procedure[2]);
            _CmdQuery.CommandType = CommandType.StoredProcedure;
            _CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = Stt_rec;
            _CmdQuery.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = Stt_rec_tt;
            _CmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = Tk_i;
            _CmdQuery.Parameters.Add("@Tk_tt", SqlDbType.VarChar).Value = Tk_tt;
            _CmdQuery.Parameters.Add("@Dien_giai", SqlDbType.NVarChar).Value = Dien_giai;
            _CmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Ma_ct;
            _CmdQuery.Parameters.Add("@Tien_dt", SqlDbType.Decimal).Value = Tien_dt;
            _CmdQuery.Parameters.Add("@User_id", SqlDbType.Int).Value = user_id;
            _CmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = Ma_kh;
            Sql.ExcuteNonQuery(_CmdQuery);
        }
    }
    /// <summary>
    /// Can be created only through the static Delete, which binds both records and then runs Load,
    /// the server delete and the view reset in that order.
    /// </summary>
    class DataF8
    {
        private DataF8()
        {
        }
        public static void Delete(DataRecord recPh, DataRecord recCt)
        {
            DataF8 data = new DataF8();
            data.Ph = recPh;
            data.Ct = recCt;
            data.Delete();
        }

        private DataRecord Ph { get; set; }
        private DataRecord Ct { get; set; }
        string Stt_rec { get; set; }
        string Stt_rec_tt { get; set; }
        decimal Tien_con_pt { get; set; }
        decimal Tien_con_pt0 { get; set; }
        decimal Tien_dt { get; set; }
        string Ma_ct { get; set; }
        string Ma_nt { get; set; }
        string Ma_kh { get; set; }
        string Tk { get; set; }

        private void Delete()
        {
            if (Ph == null || Ct == null)
                return;

            Load();

            // A result of 0, or a null or DBNull scalar, means nothing was removed, so the view is
            // left as it was.
            if (DeleteOnServer() == 0)
            {
                ExMessageBox.Show(-1295, "Chưa phân bổ hoặc phân bổ đã bị xóa!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            DeleteView();
        }
        private void Load()
        {
            Stt_rec = Ph.Cells["stt_rec"].Value.ToString();
            Stt_rec_tt = Ct.Cells["stt_rec"].Value.ToString();
            Ma_ct = Ph.Cells["ma_ct"].Value.ToString();
            // Ma_nt is read from the row record, unlike the other keys, which come from the
            // header.
            Ma_nt = Ct.Cells["ma_nt"].Value.ToString();
            Ma_kh = Ph.Cells["ma_kh"].Value.ToString();
            Tk = Ph.Cells["tk_i"].Value.ToString();
            Tien_con_pt0 = PhanBo.ToDec(Ct.Cells["tien_con_pt0"].Value);
            Tien_con_pt = PhanBo.ToDec(Ct.Cells["tien_con_pt"].Value);
            Tien_dt = PhanBo.ToDec(Ct.Cells["tien_dt"].Value);
        }
        /// <summary>
        /// Returns the scalar from Procedure[3]; it must be a boxed int or the cast throws.
        /// </summary>
        private int DeleteOnServer()
        {
            SqlCommand _CmdQuery = new SqlCommand(StartUp.Procedure[3]);
            _CmdQuery.CommandType = CommandType.StoredProcedure;
            _CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = Stt_rec;
            _CmdQuery.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = Stt_rec_tt;
            _CmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Ma_ct;
            _CmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = Tk;
            _CmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = Ma_kh;
            object obj = Sql.ExcuteScalar(_CmdQuery);
            if (obj == null || obj is DBNull) return 0;
            return (int)obj;
        }
        /// <summary>
        /// Restores the row to tien_con_pt0 and takes its share off the header. For example, da_pb
        /// 600 with a share of 300 becomes 300, and with t_tien_nt 1000 tien_chua_pb becomes 700.
        /// </summary>
        private void DeleteView()
        {
            DataRowView drvPh = Ph.DataItem as DataRowView;
            DataRowView drvCt = Ct.DataItem as DataRowView;

            drvCt["tien_con_pt"] = Tien_con_pt0;
            drvCt["tien_dt"] = 0;
            drvCt["tag"] = "";
            drvPh["da_pb"] = PhanBo.ToDec(drvPh["da_pb"]) - Tien_dt;
            drvPh["tien_chua_pb"] = PhanBo.ToDec(drvPh["t_tien_nt"]) - PhanBo.ToDec(drvPh["da_pb"]);
            drvCt["date_pb"] = DBNull.Value;
            drvCt["time_pb"] = DBNull.Value;
            drvCt["user_id_pb"] = DBNull.Value;
            drvCt["user_name_pb"] = DBNull.Value;
        }
    }
}
