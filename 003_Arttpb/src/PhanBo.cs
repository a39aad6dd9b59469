/*
 * Allocates a payment across the invoice rows of a grid and keeps the grid's DataView rows in step
 * with the database. Each public action in PhanBo first asks CanModify for server permission, then
 * changes the database through stored procedures named in StartUp.Procedure or in batched EXEC
 * text, and then rewrites the matching row fields. Auto fills rows greedily in date order through
 * Phan_bo, and Delete clears every row tagged "*". F3 edits one row through a dialog that works on
 * a DataF3, which carries the old and new amounts. PhItem and PhItemComparer give four-field value
 * equality for use in sets or lookups.
 */
using System;
using DalnoLio;
using GarriLio;
using Infragistics.Windows.DataPresenter;
using System.Data.SqlClient;
using System.Linq;
using System.Data;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;

namespace Arttpb
{
    class PhanBo
    {
        /// <summary>
        /// Edits the allocation for a single row. The DataF3 built from both records is shown in
        /// the dialog, and only an explicit false result from ShowDialog cancels.
        /// </summary>
        public void F3(DataRecord recPh, DataRecord recCt)
        {
            if (recPh == null || recCt == null) return;
            DataF3 data = new DataF3(recPh, recCt);

            if (!CanModify(data.Stt_rec, data.Ma_ct, "F3")) return;

            // Tien is read from tien_chua_pb, so a value of zero or less means nothing is left to
            // allocate.
            if (data.Tien <= 0)
            {
                ExMessageBox.Show(-2630, "Phiếu đã phân bổ hết, không thể phân bổ tiếp!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            ArttpbF3 view = new ArttpbF3();
            view.Title = GetTitle(recCt.Cells["ngay_ct"].Value, recCt.Cells["so_ct"].Value.ToString().Trim());
            view.Data = data;
            if (view.ShowDialog() == false) return;

            // The data is read back from the dialog, because the dialog may have replaced the
            // object it was given.
            data = view.Data;
            data.Update(recPh, recCt);
        }

        /// <summary>
        /// Asks for confirmation, with No as the default button, before the removal is handed to
        /// DataF8.Delete.
        /// </summary>
        public void F8(DataRecord recPh, DataRecord recCt)
        {
            if (recPh == null || recCt == null) return;

            string ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            string stt_rec = recPh.Cells["stt_rec"].Value.ToString();

            if (!CanModify(stt_rec, ma_ct, "F8")) return;

            if (ExMessageBox.Show(-2635, "Xóa phân bổ cho hóa đơn hiện thời?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                return;

            DataF8.Delete(recPh, recCt);
        }

        /// <summary>
        /// Builds the dialog title in the language chosen by M_LAN ("V" or any other value). A
        /// DBNull date leaves the date part empty; otherwise the date is formatted, for example 5
        /// March 2024 becomes 05-03-2024.
        /// </summary>
        string GetTitle(Object ngay_ct, string so_hd)
        {
            string s_ngay_ct = "";
            if (!(ngay_ct is DBNull))
                s_ngay_ct = ((DateTime)ngay_ct).ToString("dd-MM-yyyy");

            string title = string.Empty;
            if (StartupBase.M_LAN.Equals("V"))
            {
                title = "Nhap tien thanh toan dot nay cho hoa don so " + so_hd + ", ngày " + s_ngay_ct;
            }
            else
            {
                title = "Input payments amount for invoice no. " + so_hd + ", date " + s_ngay_ct;
            }
            return SysFunc.Cat_Dau(title);
        }

        /// <summary>
        /// Runs Procedure[1] and treats a first cell other than "1" as a refusal, showing a message
        /// for "F3" or "F8" and returning false. A null or empty result set counts as permission.
        /// Any other action string returns false without a message.
        /// </summary>
        public static bool CanModify(string stt_rec, string ma_ct, string action)
        {
            SqlCommand CmdQuery = new SqlCommand(StartUp.Procedure[1]);
            CmdQuery.CommandType = CommandType.StoredProcedure;
            CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            CmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;

            DataSet ds = Sql.ExcuteReader(CmdQuery);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                if (ds.Tables[0].Rows[0][0].ToString() != "1")
                {
                    switch (action)
                    {
                        case "F3":
                            ExMessageBox.Show(-2640, "Không sửa được phiếu này!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            break;

                        case "F8":
                            ExMessageBox.Show(-2645, "Không xoá được phân bổ của phiếu này!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            break;
                    }
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Refuses to run while any row is already tagged "*", so an automatic allocation always
        /// starts from a fully cleared grid.
        /// </summary>
        public void Auto(DataRecord recPh, BasicGridView grdCt, LoaiPb pb)
        {
            if (recPh == null || grdCt == null) return;

            string ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            string stt_rec = recPh.Cells["stt_rec"].Value.ToString();

            if (!CanModify(stt_rec, ma_ct, "F3")) return;

            if (grdCt.Records.Any(x => (x as DataRecord).Cells["tag"].Value.ToString() == "*"))
            {
                if(!StartUp.IsPhanboCheckChon)
                    ExMessageBox.Show(-2650, "Phải xóa phân bổ của các hóa đơn trước!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // Thuc hien sort tang dan theo ngay_ct, so_ct
            string sort = "ngay_dh";
            // The ascending sort makes Phan_bo walk the oldest rows first: by order date for other
            // allocation types, or by invoice date and then number for Hoa_don.
            if (pb == LoaiPb.Hoa_don)
                sort = "ngay_ct,so_ct";
            (grdCt.DataSource as DataView).Sort = sort;

            // Goi thu tuc phan bo doi voi dong cap nhat
            if (Phan_bo(recPh, grdCt))
                if (!StartUp.IsPhanboCheckChon)
                    ExMessageBox.Show(-2655, "Đã phân bổ xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            (grdCt.DataSource as DataView).Sort = "";
        }

        public void Delete(DataRecord recPh, BasicGridView grdCt)
        {
            if (recPh == null || grdCt == null) return;

            string ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            string stt_rec = recPh.Cells["stt_rec"].Value.ToString();
            string tk = recPh.Cells["tk_i"].Value.ToString();
            string ma_kh = recPh.Cells["ma_kh"].Value.ToString();

            if (!CanModify(stt_rec, ma_ct, "F8")) return;

            if (!grdCt.Records.Any(x => (x as DataRecord).Cells["tag"].Value.ToString() == "*"))
            {
                if (!StartUp.IsPhanboCheckChon)
                    ExMessageBox.Show(-2660, "Phiếu này chưa được phân bổ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (!StartUp.IsPhanboCheckChon)
                if(ExMessageBox.Show(-2665, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;

            // Ham nay phai chay truoc DeleteView
            DeleteOnServer(stt_rec, ma_ct, tk, ma_kh);
            // Reset only after the server call, so the rows still hold their "*" tags and amounts
            // while the database is updated.
            DeleteView(recPh, grdCt);


            var array = grdCt.Records;
            for (int j = 0; j < array.Count; j++)
            {
                string stt_rec0 = recPh.Cells["stt_rec"].Value.ToString();
                string stt_rec1 = (array[j] as DataRecord).Cells["stt_rec"].Value.ToString();

                SqlCommand update_command = new SqlCommand("EXEC dbo.Arttpb;71 @Stt_rec, @Ma_ct, @Stt_rec_tt");
                update_command.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec0;
                update_command.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = "";
                update_command.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = stt_rec1;
                Sql.ExcuteNonQuery(update_command);
            }
        }

        /// <summary>
        /// Undoes the allocation in memory only. The header goes back to nothing allocated, and
        /// each tagged row gets its remaining amount restored from tien_con_pt0, with its allocated
        /// amount, stamp fields and tag cleared.
        /// </summary>
        void DeleteView(DataRecord recPh, BasicGridView grdCt)
        {
            DataRowView drvPh = recPh.DataItem as DataRowView;

            // Cap nhat lai record hoa don
            drvPh["da_pb"] = 0;
            // With da_pb at zero, the unallocated amount equals the full total t_tien_nt.
            drvPh["tien_chua_pb"] = drvPh["t_tien_nt"];

            // Cap nhat lai record phan bo
            foreach (DataRowView drv in grdCt.DataSource as DataView)
                if (drv["tag"].ToString() == "*")
                {
                    drv["tag"] = "";
                    drv["tien_con_pt"] = (decimal)drv["tien_con_pt0"];
                    drv["tien_dt"] = 0;
                    drv["date_pb"] = DBNull.Value;
                    drv["time_pb"] = DBNull.Value;
                    drv["user_id_pb"] = DBNull.Value;
                    drv["user_name_pb"] = DBNull.Value;
                }
        }

        /// <summary>
        /// Runs Procedure[5], keyed by record, voucher code, account and customer code, to remove
        /// the stored allocation.
        /// </summary>
        void DeleteOnServer(string stt_rec, string ma_ct, string tk, string ma_kh)
        {
            SqlCommand CmdQuery = new SqlCommand(StartUp.Procedure[5]);
            CmdQuery.CommandType = CommandType.StoredProcedure;
            CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            CmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;
            CmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = tk;
            CmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = ma_kh;
            Sql.ExcuteNonQuery(CmdQuery);
        }

        /// <summary>
        /// Works out what is still unallocated by subtracting the stored sum of tien_dt from
        /// t_tien_nt. Only rows of cttt20 with a non-blank stt_rec_tt are counted. For example, a
        /// total of 1000 with stored amounts of 200 and 100 gives 700. With no matching rows the
        /// full total is returned. The result is also written into the record's tien_chua_pb cell.
        /// </summary>
        decimal GetTienPb(DataRecord rec)
        {
            string sql = "SELECT stt_rec, SUM(tien_dt) as tien_dt FROM cttt20 WHERE stt_rec_tt IS NOT NULL AND RTRIM(stt_rec_tt) != '' AND stt_rec = @Stt_rec AND tk = @Tk AND ma_kh = @Ma_kh GROUP BY stt_rec";
            Debug.WriteLine(sql);
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = rec.Cells["stt_rec"].Value.ToString();
            cmd.Parameters.Add("@Tk", SqlDbType.VarChar).Value = rec.Cells["tk_i"].Value.ToString();
            cmd.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = rec.Cells["ma_kh"].Value.ToString();
            DataSet ds = Sql.ExcuteReader(cmd);
            decimal t_tien = ToDec(rec.Cells["t_tien_nt"].Value);
            decimal tien_dt = 0;
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                tien_dt = ToDec(ds.Tables[0].Rows[0]["tien_dt"]);
            rec.Cells["tien_chua_pb"].Value = t_tien - tien_dt;
            return t_tien - tien_dt;
        }

        /// <summary>
        /// Greedy allocation. Each row takes the smaller of its remaining amount and what is left
        /// to allocate, until nothing is left. For example, 500 left over rows with 200, 0 and 400
        /// remaining gives 200 to the first row, skips the second, and gives 300 to the third,
        /// leaving 100 on it. All database changes are sent in one batch at the end.
        /// </summary>
        bool Phan_bo(DataRecord recPh, BasicGridView grdCt)
        {
            DataF3 d = new DataF3();
            d.Tien = GetTienPb(recPh);

            if (d.Tien <= 0)
            {
                if (!StartUp.IsPhanboCheckChon)
                    ExMessageBox.Show(-2670, "Phiếu đã phân bổ hết, không thể phân bổ tiếp!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            string strCommand = "";
            SqlCommand cmdUpdate = new SqlCommand();
            // index numbers the parameter set for each allocated row, so every EXEC in the batch
            // gets parameter names of its own.
            int index = 0;
            
            d.Stt_rec = recPh.Cells["stt_rec"].Value.ToString();
            d.Ma_ct = recPh.Cells["ma_ct"].Value.ToString();
            d.Ma_kh = recPh.Cells["ma_kh"].Value.ToString();
            d.Tk_i = recPh.Cells["tk_i"].Value.ToString();
            d.Tk_tt = recPh.Cells["tk_tt"].Value.ToString();

            d.Dien_giai = recPh.Cells["dien_giaii"].Value.ToString();
            decimal _da_pb = 0;

            DataRowView drvPh = recPh.DataItem as DataRowView;
            DataView dv = grdCt.DataSource as DataView;
            foreach (DataRowView drv in dv)
            {
                // Both fields start at the row's remaining amount. Tien_con_pt keeps that figure,
                // and Tien_dt is then capped at what is still left to allocate.
                d.Tien_dt = d.Tien_con_pt = ToDec(drv["tien_con_pt"]);
                if (d.Tien < d.Tien_dt)
                    d.Tien_dt = d.Tien;
                // Rows with nothing remaining get no allocation, and they are neither tagged nor
                // written.
                if (d.Tien_dt <= 0)
                    continue;

                d.Stt_rec_tt = drv["stt_rec"].ToString();

                drv["tag"] = "*";
                // The row's remaining amount drops by the amount allocated in this pass. In the
                // example above the third row goes from 400 to 100.
                drv["tien_con_pt"] = d.Tien_con_pt - d.Tien_dt;
                drv["tien_dt"] = d.Tien_dt;

                drv["date_pb"] = DateTime.Today.Date;
                drv["time_pb"] = DateTime.Now.ToString("HH:mm:ss");
                drv["user_id_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
                drv["user_name_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_name"];

                strCommand += GetUpdateCommand(cmdUpdate,
                                               index++,
                                               d.Stt_rec,
                                               d.Stt_rec_tt,
                                               d.Ma_kh,
                                               d.Tk_i,
                                               d.Tk_tt,
                                               d.Dien_giai,
                                               d.Ma_ct,
                                               (decimal)drv["tien_dt"]);

                // Once the amount left reaches zero the loop stops, so later rows keep their
                // values and stay untagged.
                d.Tien -= d.Tien_dt;
                _da_pb += d.Tien_dt;
                if (d.Tien <= 0)
                    break;
            }

            // Cap nhat lai record hoa don
            drvPh["da_pb"] = _da_pb;
            // da_pb is set to this run's total rather than added to, and tien_chua_pb is then
            // derived from it.
            drvPh["tien_chua_pb"] = ToDec(drvPh["t_tien_nt"]) - _da_pb;

            // Cap nhat ve lai csdl
            strCommand += "\nEXEC dbo.Arttpb;70 @Stt_rec, @Ma_ct";
            // @Stt_rec_tt is bound to the last allocated row's key, or to an empty string if no
            // row took an amount.
            strCommand += "\nEXEC dbo.Arttpb;71 @Stt_rec, @Ma_ct, @Stt_rec_tt";
            cmdUpdate.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = d.Stt_rec;
            cmdUpdate.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = d.Ma_ct;
            cmdUpdate.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = d.Stt_rec_tt ?? "";
            cmdUpdate.CommandText = strCommand;
            Sql.ExcuteNonQuery(cmdUpdate);

            return true;
        }

        /// <summary>
        /// Adds one indexed parameter set to the shared command and returns the matching EXEC text.
        /// The returned text must be appended to the same command's CommandText, or the parameter
        /// names will not resolve.
        /// </summary>
        string GetUpdateCommand(SqlCommand cmdUpdate, int index, string stt_rec, string stt_rec_tt, string ma_kh, string tk, string tk_tt, string dien_giai, string ma_ct, decimal tien_dt)
        {
            int user_id = (int)StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
            string cmd = @"
EXEC ArttpbF3 @Stt_rec{0}, @Stt_rec_tt{0}, @Tk{0}, @Tk_tt{0}, @Dien_giai{0}, @Ma_ct{0}, @Tien_dt{0}, 1, @User_id{0},'', @Ma_kh{0};";
            // string.Format puts the index into every placeholder, so index 2 produces names such
            // as @Stt_rec2 and @Tien_dt2.
            cmd = string.Format(cmd, index);
            cmdUpdate.Parameters.Add("@Stt_rec" + index, SqlDbType.VarChar).Value = stt_rec;
            cmdUpdate.Parameters.Add("@Stt_rec_tt" + index, SqlDbType.VarChar).Value = stt_rec_tt;
            cmdUpdate.Parameters.Add("@Tk" + index, SqlDbType.VarChar).Value = tk;
            cmdUpdate.Parameters.Add("@Tk_tt" + index, SqlDbType.NVarChar).Value = tk_tt;
            cmdUpdate.Parameters.Add("@Dien_giai" + index, SqlDbType.NVarChar).Value = dien_giai;
            cmdUpdate.Parameters.Add("@Ma_ct" + index, SqlDbType.VarChar).Value = ma_ct;
            cmdUpdate.Parameters.Add("@Tien_dt" + index, SqlDbType.Decimal).Value = tien_dt;
            cmdUpdate.Parameters.Add("@User_id" + index, SqlDbType.Int).Value = user_id;
            cmdUpdate.Parameters.Add("@Ma_kh" + index, SqlDbType.NVarChar).Value = ma_kh;
            return cmd;
        }

        /// <summary>
        /// Null and DBNull become 0. Any other value is unboxed as decimal, so a boxed value of
        /// another numeric type throws InvalidCastException.
        /// </summary>
        public static decimal ToDec(object value)
        {
            if (value == null || value is DBNull)
                return 0;
            return (decimal)value;
        }

        /// <summary>
        /// Formats a decimal with en-US culture and turns any comma into a period, so 1234.5m gives
        /// "1234.5". Null or DBNull gives an empty string.
        /// </summary>
        public static string ToS(object value)
        {
            if (value == null || value is DBNull)
                return "";

            string s = ((decimal)value).ToString(new System.Globalization.CultureInfo("en-US"));
            return s.Replace(',', '.');
            
        }
    }
    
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
    /// Two items are equal when all four fields match. The hash is taken from the same four fields
    /// joined by dashes, so equal items always hash alike.
    /// </summary>
    public class PhItemComparer : IEqualityComparer<PhItem>
    {
        public bool Equals(PhItem x, PhItem y)
        {
            return x.Stt_rec == y.Stt_rec && x.Ma_dvcs == y.Ma_dvcs && x.Ma_kh == y.Ma_kh && x.Tk == y.Tk;
        }

        public int GetHashCode(PhItem obj)
        {
            string s = string.Format("{0}-{1}-{2}-{3}", obj.Stt_rec, obj.Ma_dvcs, obj.Ma_kh, obj.Tk);
            return s.GetHashCode();
        }
    }

    public class DataF3
    {
        // So con phai tra
        public decimal Tien { get; set; }
        // Tong tien con phai tra tu truoc
        public decimal Tien_con_pt0 { get; set; }
        // Tong tien con phai tra sau cung
        public decimal Tien_con_pt { get; set; }
        // Tien dot nay DB
        public decimal Tien_dt { get; set; }
        // Tien dot nay truoc khi sua
        public decimal Tien_dt0 { get; set; }
        // Ma chung tu
        public string Ma_ct { get; set; }
        /// <summary>
        /// Copied from the header record by the constructor and not used elsewhere in this class.
        /// </summary>
        public string Ma_nt { get; set; }
        // Tham chieu den stt_rec trong phieu goc (phieu ban hang)
        public string Stt_rec { get; set; }
        // Stt_rec trong phieu chua ghi DB (phieu thu tien)
        public string Stt_rec_tt { get; set; }
        // Ma khach hang cua chung tu
        public string Ma_kh { get; set; }
        // Tai khoan co cua chung tu
        public string Tk_i { get; set; }
        // Tai khoan no cua chung tu
        public string Tk_tt { get; set; }
        // Dien giai
        public string Dien_giai { get; set; }

        public DataF3() { }

        /// <summary>
        /// Header fields come from recPh and the per-row amounts from recCt. Tien_dt0 keeps the
        /// amount before editing, so UpdateView can adjust the header by the difference.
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

        decimal Get_t_tien_nt(DataRecord rec)
        {
            return PhanBo.ToDec(rec.Cells["tien_chua_pb"].Value);
        }

        /// <summary>
        /// Recomputes the row's remaining amount from its starting figure before writing: 1000
        /// starting with 300 allocated gives 700. The server is updated first, then the view.
        /// </summary>
        public void Update(DataRecord recPh, DataRecord recCt)
        {
            Tien_con_pt = Tien_con_pt0 - Tien_dt;

            UpdateOnServer();
            UpdateView(recPh, recCt);
        }

        void UpdateView(DataRecord recPh, DataRecord recCt)
        {
            DataRowView drvPh = recPh.DataItem as DataRowView;
            DataRowView drv = recCt.DataItem as DataRowView;

            // Cap nhat lai record phan bo
            drv["tien_con_pt"] = Tien_con_pt;
            drv["tien_dt"] = Tien_dt;
            drv["tag"] = "*";

            drv["date_pb"] = DateTime.Today.Date;
            drv["time_pb"] = DateTime.Now.ToString("HH:mm:ss");
            drv["user_id_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
            drv["user_name_pb"] = StartupBase.SysObj.UserInfo.Rows[0]["user_name"];

            // Cap nhat lai record hoa don
            drvPh["da_pb"] = PhanBo.ToDec(drvPh["da_pb"]) - Tien_dt0 + Tien_dt;
            // With da_pb 500, an old amount of 200 and a new amount of 300, da_pb becomes 600, and
            // tien_chua_pb becomes t_tien_nt minus 600.
            drvPh["tien_chua_pb"] = PhanBo.ToDec(drvPh["t_tien_nt"]) - PhanBo.ToDec(drvPh["da_pb"]);
        }

        /// <summary>
        /// Sends the edited row to Procedure[2] along with the current user's id. That id is cast
        /// to int, which throws if the stored value is not an int.
        /// </summary>
        internal void UpdateOnServer()
        {
            int user_id = (int)StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
            SqlCommand CmdQuery = new SqlCommand(StartUp.Procedure[2]);
            CmdQuery.CommandType = CommandType.StoredProcedure;
            CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = Stt_rec;
            CmdQuery.Parameters.Add("@Stt_rec_tt", SqlDbType.VarChar).Value = Stt_rec_tt;
            CmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = Tk_i;
            CmdQuery.Parameters.Add("@Tk_tt", SqlDbType.VarChar).Value = Tk_tt;
            CmdQuery.Parameters.Add("@Dien_giai", SqlDbType.NVarChar).Value = Dien_giai;
            CmdQuery.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Ma_ct;
            CmdQuery.Parameters.Add("@Tien_dt", SqlDbType.Decimal).Value = Tien_dt;
            CmdQuery.Parameters.Add("@User_id", SqlDbType.Int).Value = user_id;
            CmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = Ma_kh;

            Sql.ExcuteNonQuery(CmdQuery);
        }
    }
}
