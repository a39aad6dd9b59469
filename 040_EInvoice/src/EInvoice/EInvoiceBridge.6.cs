using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DalnoLio;

namespace EInvoice
{
    public partial class EInvoiceBridge : SMPHHD.EInvoiceProcessor
    {
        #region Phát hành hóa đơn điện tử

        private static string[] VoucherMultiTaxRates = null;

        public static readonly DalnoLio.MsgBoxEx Msg = new DalnoLio.MsgBoxEx("EVROTRO");
        public static string[] ds_ma_ct_dc_giam = "HD3;HD4;HD7;PX7".Split(new char[] { ';' });
        public static string[] errCodeNotInList = new string[] { "802" };

        public static void Post2(string so_ct_hddt, string ma_ct, string _stt_rec)
        {
            // CopyToDataTable throws InvalidOperationException when no daDmPostHDDT row matches
            // ma_ct. At least one mapping row must exist for each voucher code.
            var daSource = daDmPostHDDT.AsEnumerable()
                                .Where(x => x["ma_ct"].ToString() == ma_ct)
                                .CopyToDataTable();
            var exec_str = daSource.Rows.Cast<DataRow>().Select(r =>
            {
                // column_name holds a semicolon list. With table_name "t1" and column_name "a;b"
                // this yields "UPDATE t1 SET a = @so_ct_hddt,b = @so_ct_hddt WHERE stt_rec =
                // @stt_rec;". All statements run as one batch.
                var columns = r["column_name"].ToString().Split(';');
                var tem = String.Join(",", columns.Select(x => string.Format("{0} = @so_ct_hddt", x)).ToArray());
                return String.Format("UPDATE {0} SET {1} WHERE stt_rec = @stt_rec;", r["table_name"].ToString().Trim(), tem);
            })?.ToArray();
            var cmd = new SqlCommand(string.Join("\n", exec_str));
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = _stt_rec;
            cmd.Parameters.Add("@so_ct_hddt", SqlDbType.NVarChar).Value = so_ct_hddt ?? string.Empty;

            Sql.ExcuteNonQuery(cmd);
        }
        public static int CheckQS(string ma_qs, string ngay_ct, int user_id)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.CommandText = "if not exists (select 1 from dmqs where ngay_qs1 <= @ngay_ct AND (ngay_qs2 IS NULL OR ngay_qs2 > @ngay_ct) and ma_qs like @ma_qs )";

            cmd.CommandText += "\tselect 1";

            cmd.CommandText += "else";

            cmd.CommandText += "\tif not exists (select 1 from dmqs where ma_qs in (select ma_qs from dmuserqs where [user_id] = " + user_id.ToString() + ") and ma_qs like @ma_qs )";

            cmd.CommandText += "\t\tselect 2";

            cmd.CommandText += "\telse";

            cmd.CommandText += "\t    if not exists (select 1 from dmqs where ngay_ct <= @ngay_ct and ma_qs like @ma_qs )";

            cmd.CommandText += "\t\t    select 3";

            cmd.CommandText += "\t    else";

            cmd.CommandText += "\t\t    select 0";

            cmd.Parameters.Add("@ngay_ct", SqlDbType.VarChar).Value = ngay_ct ?? string.Empty;
            cmd.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = ma_qs;

            return Convert.ToInt32(DalnoLio.Sql.ExcuteScalar(cmd));
        }

        public static void InsertDelVoucher(string stt_rec, string isdeletevoucher)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO dmdeletevoucher VALUES(@stt_rec, @isdelete_voucher)");
            cmd.Parameters.Add("@stt_rec", SqlDbType.NVarChar).Value = stt_rec;
            cmd.Parameters.Add("@isdelete_voucher", SqlDbType.Char).Value = isdeletevoucher;
            Sql.ExcuteNonQuery(cmd);
        }

        /// <summary>
        /// True la mau_hoa_don ko rỗng
        /// </summary>
        /// <param name="ma_qs"></param>
        /// <returns></returns>
        private static bool CheckND51(string ma_qs)
        {
            // True only when the series exists, its mau_hd is non-blank, and it is not marked
            // from_dmqs = "1". That mark overrides a filled mau_hd.
            bool flag = false;
            DataRow dr = GetQs(ma_qs);
            if (dr != null && !string.IsNullOrEmpty(dr["mau_hd"].ToString().Trim())) flag = true;
            else flag = false;
            if (dr != null && dr.Table.Columns.Contains("from_dmqs")) if (dr["from_dmqs"].ToString().Trim().Equals("1")) flag = false;
            return flag;
        }

        private static DataRow GetQs(string ma_qs)
        {
            SqlCommand cmd = new SqlCommand();

                // The LEFT JOIN keeps a series that has no matching template. Only the first
                // matching row is returned, and null when none match. dmqs comes first in the
                // select list, so a read of "mau_hd" picks up the dmqs column.
                cmd.CommandText = "SELECT * FROM dmqs a LEFT JOIN dmmauhd b ON a.mau_hd = b.mau_hd WHERE ma_qs LIKE @ma_qs;";
            cmd.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = ma_qs ?? string.Empty;
            DataTable dt = Sql.ExcuteReader(cmd).Tables[0];
            if (dt.Rows.Count == 0) return null;
            return dt.Rows[0];
        }

        /// <summary>
        ///  update info @HD_tinh_trang_hddt: 2-phat hanh, 3-dieu chinh, 4-thay the, 9-huy
        /// </summary>
        /// <param name="stt_rec"></param>
        /// <param name="ma_ct"></param>
        /// <param name="ph"></param>
        private static void Update_hdb(string stt_rec, string ma_ct, string ph)
        {
            // Blank arguments skip everything, including the Post call. ph is put into the SQL as
            // a table name.
            if (stt_rec == "" || ma_ct == "" || ph == "") return;

            SqlCommand cmd = new SqlCommand("EXEC hddt_EnableCancel @Stt_rec");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            var rs = Sql.ExcuteScalar(cmd);
            // Any non-null result from hddt_EnableCancel leaves the status untouched and skips
            // Post.
            if (rs != null && !rs.Equals(DBNull.Value)) return;
            // Only status 2 (released) is written here, stamped with the server date (yyyyMMdd),
            // the time (hh:mm:ss) and M_USER_ID.
            string _status = "2";
            //update user_id when update hdb
            var cmdText = "UPDATE  " + ph + " set tinh_trang_hddt = " +
                            "LTRIM(STR(" + _status + "))" +  ",[date]=CONVERT(varchar(8), getdate(), 112)" +
                                      ",[time]=CONVERT(VARCHAR(8),GETDATE(),108)" +
                                       ",[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                            " WHERE stt_rec = @Stt_rec";
            
             cmd = new SqlCommand(cmdText);
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            Sql.ExcuteNonQuery(cmd);
            // Runs after the status update, so Post sees the voucher already marked released.
            Post(0, ma_ct, stt_rec);
        }


        public static void update_recieve_mail(string ma_ct, string stt_rec, string value)
        {
            int iv = 0;
            // bool.Parse accepts only "True"/"False" (any case, surrounding spaces allowed) and
            // throws FormatException otherwise. The flag is sent to the procedure as 1 or 0.
            if (bool.Parse(value.Trim()))
                iv = 1;
            string cmdText = "EXEC Update_RecieveMail @ma_ct, @stt_rec, " + iv.ToString().Trim();
            SqlCommand cmd = new SqlCommand(cmdText);
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            Sql.ExcuteNonQuery(cmd);
        }
        public static void update_recieve_mail2(DataTable daSourcee)
        {
            for (int i = 0; i < daSourcee.Rows.Count; i++)
            {
                string ma_ct = daSourcee.Rows[i]["ma_ct"].ToString();
                string stt_rec = daSourcee.Rows[i]["stt_rec"].ToString();
                string value = daSourcee.Rows[i]["isrecieve_mail_hddt"].ToString();
                int iv = 0;
                if (bool.Parse(value.Trim()))
                    iv = 1;
                string cmdText = "EXEC Update_RecieveMail @ma_ct, @stt_rec, " + iv.ToString().Trim();
                SqlCommand cmd = new SqlCommand(cmdText);
                cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct;
                cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
                Sql.ExcuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Collects so_ct of rows whose isrecieve_mail_hddt is true, e.g. "PX01,PX02". Returns an
        /// empty string when none are true.
        /// </summary>
        public static string getInv_UnRecMail(DataTable dt)
        {
            string list_inv = string.Empty;
            foreach (DataRow dr in dt.Rows)
            {
                if (bool.Parse(dr["isrecieve_mail_hddt"].ToString().Trim()))
                    list_inv += "," + dr["so_ct"].ToString().Trim();
            }
            if (list_inv.IndexOf(",") == 0) list_inv = list_inv.Substring(1, list_inv.Length - 1);
            return list_inv;
        }

        public static bool checkVoucher_Changes(string ma_ct, string stt_rec, string _date, string _time)
        {
            // _date needs at least 10 characters, or Substring throws. The '/' in the format
            // becomes the current culture's date separator.
            _date = DateTime.Parse(_date.Substring(0, 10)).ToString("yyyy/MM/dd");
            bool _flag = false;
            SqlCommand cmd = new SqlCommand("EXEC CheckVoucher_Changes @ma_ct, @stt_rec, @date, @time");
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct.Trim();
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            cmd.Parameters.Add("@date", SqlDbType.VarChar).Value = _date.Trim();
            cmd.Parameters.Add("@time", SqlDbType.VarChar).Value = _time.Trim();
            // A result of 1 means the voucher is unchanged, so false is returned. Any other
            // integer returns true. The cast throws if the procedure returns no row.
            if ((int)Sql.ExcuteScalar(cmd) == 1) _flag = false;
            else _flag = true;

            return _flag;
        }
        /// <summary>
        /// Resets the release status to 0 with one call per row. UpdateInvReleased2 does the same
        /// work in one batch.
        /// </summary>
        public static void Unlock_Released(DataTable dt)
        {
            
            foreach (DataRow dr in dt.Rows)
            {
               
                UpdateInvReleased(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), 0);
            }
        }
      
        /// <summary>
        /// Codes other than 2, 3, 4, 9 and 20 give an empty string, so the warning shows "[]".
        /// M_LAN "V" selects Vietnamese and any other value selects English.
        /// </summary>
        public static string getMesStatusHDDT(int st)
        {
            string _mes = "";
            switch (st)
            {
                case 2: _mes = M_LAN.Equals("V") ? "phát hành" : "released"; break;
                case 3: _mes = M_LAN.Equals("V") ? "điều chỉnh" : "adjusted"; break;
                case 4: _mes = M_LAN.Equals("V") ? "thay thế" : "replace"; break;
                case 9: _mes = M_LAN.Equals("V") ? "hủy" : "cancel"; break;
                case 20: _mes = M_LAN.Equals("V") ? "xem trước mẫu in" : "preview"; break;
            }
            return _mes;
        }
        public static bool checkVoucher_Released(string ma_ct, string stt_rec, string so_ct)
        {
            bool _flag = false;
            SqlCommand cmd = new SqlCommand("EXEC CheckVoucher_Released @ma_ct, @stt_rec");
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            DataTable dt = Sql.ExcuteReader(cmd).Tables[0];
            // No result row counts as not released. Numbers of released vouchers pile up in
            // MesCV_Released with a trailing comma, and nothing in this method clears it.
            if (dt.Rows.Count > 0 && int.Parse(dt.Rows[0][0].ToString().Trim()) != 0)
            {
                MesCV_Released = MesCV_Released + so_ct.Trim() + ",";
                _flag = true;
            }
            return _flag;
        }
        public static void MesCheckVoucher_Released()
        {
         
            // Drops the trailing comma left by checkVoucher_Released, e.g. "PX01,PX02," becomes
            // "PX01,PX02".
            if (MesCV_Released != string.Empty && MesCV_Released.LastIndexOf(",") == MesCV_Released.Length - 1)
                MesCV_Released = MesCV_Released.Substring(0, MesCV_Released.Length - 1);
            string _mes = string.Empty;
            if (M_LAN.Equals("V")) _mes = "Phiếu xuất số " + MesCV_Released + " đã được phát hành!";
            else _mes = "Invoice no " + MesCV_Released + " has been released!";
            Msg.Show(5153, "[" + _mes + "]", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);


        }
        public static bool checkDC_TT(string ma_ct, string stt_rec, string so_ct)
        {
            bool _flag = false;

            // Builds a query in @cmd and runs it through sp_executesql. This lets the ct23 branch
            // be added only when that table exists, so the query never names a missing table.
            // Quotes are doubled because this text sits inside the @cmd string literal.
            var cmdText = " DECLARE @cmd NVARCHAR(max) SET @cmd = 'SELECT MAX(items) FROM (";
            // The outer query takes MAX(items), so the highest code wins. 3 (a row in the
            // replacement table) beats 2 (ct24/ct23 has so_hdb and stt_rec_hdb), which beats 1
            // (ph27 has stt_rec_dc). A voucher that is both adjusting and replacing lands in
            // dtCheck_TT.
            cmdText += " SELECT CASE WHEN EXISTS(SELECT TOP 1 1 FROM ph27 WHERE stt_rec = @stt_rec AND ISNULL(stt_rec_dc,'''') <> '''') THEN 1 ELSE 0 END items UNION ALL";
            cmdText += " SELECT CASE WHEN EXISTS (SELECT TOP 1 1 FROM ct24 WHERE stt_rec = @stt_rec AND ISNULL(so_hdb,'''') <> '''' AND ISNULL(stt_rec_hdb,'''') <> '''') THEN 2 ELSE 0 END items UNION ALL";
            // Stock-issue mode (Type_HD "ISSUE") looks in dmpxtt. Every other Type_HD value looks
            // in dmhdtt.
            cmdText += " SELECT CASE WHEN EXISTS (SELECT 1 FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec1 = @stt_rec) THEN 3 ELSE 0 END items'";
            cmdText += " IF EXISTS(SELECT 1 FROM sys.tables WHERE NAME LIKE 'ct23')";
            cmdText += " SET @cmd = @cmd + ' UNION ALL SELECT CASE WHEN EXISTS (SELECT TOP 1 1 FROM ct23 WHERE stt_rec = @stt_rec AND ISNULL(so_hdb,'''') <> '''' AND ISNULL(stt_rec_hdb,'''') <> '''') THEN 2 ELSE 0 END items'";
            cmdText += " SET @cmd = @cmd + ') a' EXEC sp_executesql @cmd, N'@stt_rec VARCHAR(8000)', @stt_rec";
            SqlCommand cmd = new SqlCommand(cmdText);
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            // Codes 1 and 2 both count as adjusting. Rows are added as (ma_ct, stt_rec, so_ct) to
            // match the three columns of the check tables.
            if ((int)Sql.ExcuteScalar(cmd) == 1 || (int)Sql.ExcuteScalar(cmd) == 2)
            {
                dtCheck_DC.Rows.Add(ma_ct.Trim(), stt_rec.Trim(), so_ct.Trim() );
                _flag = true;
                
            }
            else if ((int)Sql.ExcuteScalar(cmd) == 3)
            {
                dtCheck_TT.Rows.Add(ma_ct.Trim(), stt_rec.Trim(), so_ct.Trim());
                _flag = true;
            }
            else _flag = false;

            return _flag;
        }
        public static void Mes_checkDC_TT()
        {
            string _mes = "";
            string _mes_tt = "";
            if (dtCheck_DC.Rows.Count > 0)
            {

                for (int i = 0; i < dtCheck_DC.Rows.Count; i++)
                {
                    _mes += dtCheck_DC.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtCheck_DC.Rows.Count - 1) _mes += ",";
                }
                Msg.Show(5025, "Phiếu xuất số [" + _mes + "] là phiếu xuất điều chỉnh, không thể phát hành!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            if (dtCheck_DC.Rows.Count == 0)
            {
                // Replacement vouchers are reported only when no adjusting vouchers were found. If
                // both kinds exist, only the adjusting warning appears.
                if (dtCheck_TT.Rows.Count > 0)
                {

                    for (int i = 0; i < dtCheck_TT.Rows.Count; i++)
                    {
                        _mes_tt += dtCheck_TT.Rows[i]["so_ct"].ToString().Trim();
                        if (i < dtCheck_TT.Rows.Count - 1) _mes_tt += ",";
                    }
                    Msg.Show(5025, "Phiếu xuất số [" + _mes_tt + "] là phiếu xuất thay thế, không thể phát hành!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
            }
        }
        public static bool checkVoucher_Released(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool _flag = false;
            SqlCommand cmd = new SqlCommand("SELECT COUNT(1) FROM r_invoices WHERE ma_ct = @ma_ct AND stt_rec = @stt_rec");
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct.Trim();
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            // Only an exact count of 1 in r_invoices marks the voucher as being released.
            if ((int)Sql.ExcuteScalar(cmd) == 1)
            {
                dtVoucher_released.Rows.Add( ma_ct.Trim(), stt_rec.Trim(), so_ct.Trim() );
                _flag = true;
            }
            return _flag;
        }
        public static void Mes_checkVoucher_Released(int st)
        {
            string _mes = "";
            if (dtVoucher_released.Rows.Count > 0)
            {

                for (int i = 0; i < dtVoucher_released.Rows.Count; i++)
                {
                    _mes += dtVoucher_released.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucher_released.Rows.Count - 1) _mes += ",";
                }
                Msg.Show(5023, "Phiếu xuất số [" + _mes + "] đang được phát hành, không thể [" + getMesStatusHDDT(st) + "] !", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
        }

        public static bool checkCT_SDHDDT(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool _flag = false;
            SqlCommand cmd = new SqlCommand("EXEC CheckCt_SDHDDT @ma_ct, @stt_rec");
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            // Any result other than 1 means the voucher is not set up for e-invoicing or has been
            // deleted.
            if ((int)Sql.ExcuteScalar(cmd) != 1)
            {
                dtVoucherEdit_sdhddt.Rows.Add( ma_ct, stt_rec, so_ct );
                _flag = true;
            }
            return _flag;
        }
        public static void Mes_checkCT_SDHDDT(int st)
        {
            string _mes = "";
            if (dtVoucherEdit_sdhddt.Rows.Count > 0)
            {

                for (int i = 0; i < dtVoucherEdit_sdhddt.Rows.Count; i++)
                {
                    _mes += dtVoucherEdit_sdhddt.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucherEdit_sdhddt.Rows.Count - 1) _mes += ",";
                }
                Msg.Show(5021, "Phiếu xuất số [" + _mes + "] không sử dụng phiếu xuất điện tử hoặc đã xóa, không thể [" + getMesStatusHDDT(st) + "] !", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
        }

        public static bool checkPostCT00(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool _flag = false;
            SqlCommand cmd = new SqlCommand("EXEC CheckHDDT_postct00 @ma_ct, @stt_rec");
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            DataTable dt = Sql.ExcuteReader(cmd).Tables[0];
            // 2 is the only posted status. Any other value flags the voucher as not posted to the
            // ledger, and an empty result flags nothing.
            if (dt.Rows.Count > 0 && int.Parse(dt.Rows[0][0].ToString().Trim()) != 2)
            {
                dtVoucherEdit_postct00.Rows.Add( ma_ct, stt_rec, so_ct );
                _flag = true;
            }
            return _flag;
        }
        public static void Mes_checkPostCT00(int st)
        {
            string _mes = "";
            if (dtVoucherEdit_postct00.Rows.Count > 0)
            {

                for (int i = 0; i < dtVoucherEdit_postct00.Rows.Count; i++)
                {
                    _mes += dtVoucherEdit_postct00.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucherEdit_postct00.Rows.Count - 1) _mes += ",";
                }
                Msg.Show(5012, "Phiếu xuất số [" + _mes + "] chưa ghi sổ cái, không thể [" + getMesStatusHDDT(st) + "] !", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
        }
      
        public static bool checkVoucherEdit(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool _flag = false;
            SqlCommand cmd = new SqlCommand("EXEC CheckVoucherHDDT_Edit @ma_ct, @stt_rec");
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            if ((int)Sql.ExcuteScalar(cmd) != 0)
            {
                dtVoucherEdit_hddt.Rows.Add( ma_ct, stt_rec, so_ct );
                _flag = true;
            }
            return _flag;
        }
        public static void UpdateInvReleased(string ma_ct, string stt_rec, int tt)
        {
            // tt is an int, so it goes into the text directly. 0 is the value used to unlock.
            SqlCommand cmd = new SqlCommand("EXEC UpdateInvReleased @ma_ct, @stt_rec, " + tt.ToString().Trim());
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            Sql.ExcuteNonQuery(cmd);
        }
        public static void UpdateInvReleased2(DataTable daSourcee, int tt)
        {
            SqlCommand cmd = new SqlCommand();
            // Each row gets its own numbered parameters. With two rows and tt = 0 the batch is
            // "EXEC UpdateInvReleased @ma_ct0, @stt_rec0, 0;" followed by the same call with
            // @ma_ct1, @stt_rec1. Two parameters per row means SQL Server's 2100-parameter limit
            // allows at most 1050 rows per call.
            var _exec_str = daSourcee.Rows.Cast<DataRow>().Select((x, i) =>
                {
                    cmd.Parameters.Add("@ma_ct" + i, SqlDbType.VarChar).Value = x["ma_ct"].ToString().Trim();
                    cmd.Parameters.Add("@stt_rec" + i, SqlDbType.VarChar).Value = x["stt_rec"].ToString().Trim();
                    return string.Format("EXEC UpdateInvReleased @ma_ct{0}, @stt_rec{0}, {1};",
                    i,
                    tt.ToString().Trim());
                }).ToArray();
            // ToArray above has already run the lambda, so every parameter is attached before
            // CommandText is set. An empty table sends nothing to the server.
            if (_exec_str.Length == 0) return;
            cmd.CommandText = string.Join("\n", _exec_str);
            Sql.ExcuteNonQuery(cmd);
        }
        public static void showListVoucherEdit(int st)
        {
            string _mes = "";
            if (dtVoucherEdit_hddt.Rows.Count > 0)
            {

                for (int i = 0; i < dtVoucherEdit_hddt.Rows.Count; i++)
                {
                    _mes += dtVoucherEdit_hddt.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucherEdit_hddt.Rows.Count - 1) _mes += ",";
                }
                Msg.Show(4569, "Phiếu xuất số [" + _mes + "] đang chỉnh sửa, xóa không thể [" + getMesStatusHDDT(st) + "] !", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
        }
        #endregion

        private static DataSet DataMinvoice(DataSet data)
        {
            //Master
            if (data.Tables["Master"].Columns.Contains("ngay_hd"))
                data.Tables["Master"].Rows[0]["ngay_hd"] = DateTime.Parse
                    (data.Tables["Master"].Rows[0]["ngay_hd"].ToString().Trim()).ToString("yyyy-MM-dd").Replace('-', '/');

            // edit detail
            if (data.Tables.Contains("detail"))
            {
                // Columns are added only when missing, so running this twice adds no duplicates.
                if (!data.Tables["detail"].Columns.Contains("stt")) data.Tables["detail"].Columns.Add("stt", typeof(int));
                if (!data.Tables["detail"].Columns.Contains("thue_suat")) data.Tables["detail"].Columns.Add("thue_suat", typeof(decimal));
                if(!data.Tables["detail"].Columns.Contains("t_thue")) data.Tables["detail"].Columns.Add("t_thue", typeof(decimal));
                var detailRowsCount = data.Tables["detail"].Rows.Count;

                var _thue_sut = Sys.Data.ToDec(data.Tables["Master"].Rows[0]["thue_suat"]);

                for (int i = 0; i < detailRowsCount; i++)
                {
                    // stt is numbered from 1 in row order.
                    data.Tables["detail"].Rows[i]["stt"] = i + 1;
                    // In multi-rate mode the rate comes from each line's thue_suati, so that
                    // column must exist. Otherwise every line takes the Master rate. The mode is
                    // chosen by VoucherCode, not by the data passed in.
                    if (IsNhieuts(VoucherCode)) data.Tables["detail"].Rows[i]["thue_suat"] = data.Tables["detail"].Rows[i]["thue_suati"];
                    else data.Tables["detail"].Rows[i]["thue_suat"] = _thue_sut;
                    data.Tables["detail"].Rows[i]["t_thue"] = data.Tables["detail"].Rows[i]["thue"];
                }
            }

            return data;

        }
    }
}
