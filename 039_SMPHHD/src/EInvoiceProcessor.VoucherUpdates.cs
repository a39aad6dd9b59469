/*
 * Static helpers that check, update and post e-invoice vouchers in SQL Server, and report vouchers
 * that are blocked from an action. The check methods run one query per voucher. When a voucher
 * fails, they add its ma_ct, stt_rec and so_ct to a shared table (dtCheck_DC, dtCheck_TT,
 * dtVoucher_released, dtVoucherEdit_sdhddt, dtVoucherEdit_postct00, dtVoucherEdit_hddt) or to the
 * MesCV_Released string. A matching Mes_ or show method then joins the collected so_ct values into
 * one message box, so all checks for a batch must run before it. These methods never clear what
 * they collect. The update methods set status, release-lock and receive-mail flags, and Update_hdb
 * goes on to run the voucher's posting procedure through Post. The static fields hold run-wide
 * settings shared by every caller of this class.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using DalnoLio;
using GarriLio;
using DataTable = System.Data.DataTable;
using Infragistics.Windows.Editors;
using FastEInvoiceService;

namespace SMPHHD
{
    public partial class EInvoiceProcessor : StartupBase
    {
        /// <summary>
        /// Shared message box used by every Mes_ method; the first argument of each Show call is a
        /// numeric message id.
        /// </summary>
        public static readonly MsgBoxEx Msg = new MsgBoxEx("SMPHHD");
        protected static SqlCommand cmd = new SqlCommand();
        protected static bool chekacc = true;
        public static string qshdddt = string.Empty;
        protected static int M_KT_NGAY_HDDT = 0;
        protected static int M_IMPORT_HDDT = 0;
        private static ComInfo com = Sys.RegInfo.LoadReginfo(SysObj.DvcsCode.Trim());
        protected static string stt_rec_hdb = string.Empty;
        public static string M_TEN_CK = string.Empty;
        public static string Type_HD = "";
        public static int M_NHIEU_TS = 0;
        public static string M_EMAIL_RELEASED = string.Empty;
        protected static bool isHuyHDDT = false;
        public static bool M_READ_FC = false;
        public static string M_SD_HDDT = string.Empty;
        public static string M_SD_TOKEN = string.Empty;

        public static string M_KHONG_THUE = string.Empty;
        public static string M_KO_TINH_THUE = string.Empty;
        public static string M_THUE_THUHO = string.Empty;
        public static string M_THUE_TS_35 = string.Empty;
        public static string M_THUE_TS_07 = string.Empty;
        public static string M_TIEN_0_THUE = string.Empty;
        public static string M_THEM_CK_HDDT = string.Empty;

        protected static string ip_tien = "";
        protected static string ip_tien_nt = "";
        /// <summary>
        /// Splitting on ';' gives six voucher codes. This array is also the starting value of
        /// ds_ma_ct_dc_giam_of_run.
        /// </summary>
        public static string[] ds_ma_ct_dc_giam = "HD3;PNF;HD4;HD5;HD7;PX7".Split(';');
        // The lists that GetDataFromPartner and DieuChinhLoai90 read: each engine's Run
        // points them at its own IsNhieuts and ds_ma_ct_dc_giam.
        protected static Func<string, bool> IsNhieutsOfRun = IsNhieuts;
        protected static string[] ds_ma_ct_dc_giam_of_run = ds_ma_ct_dc_giam;

        public static string VoucherCode = string.Empty;
        public static string M_MA_QS = string.Empty;

        public static string sttDieuChinh = string.Empty;
        public static DataTable DieuChinhInfo = null;
        protected static string sttThayThe = string.Empty;

        protected static string phThayThe = string.Empty;
        protected static string phDieuChinh = string.Empty;

        public static string serial = string.Empty;
        public static string pattern = string.Empty;
        public static string despattern = string.Empty;

        public static string M_PH_HDDT_HD4 = string.Empty;

        public static string M_RELEASED_FC = string.Empty;
        public static string M_TEMP_SUM_KM = string.Empty;

        public static int[] NCC635 = new[] { 1, 4, 5 };
        public static string[] error_list_fast = new string[] { "420", "435", "460", "601", "602", "604", "810" };
        public static string[] errCodeNotInList = new string[] { "1011", "131", "132", "133", "134", "135", "136", "152", "3000", "460", "500", "501", "502", "601", "602", "604", "611", "701", "702", "703", "705", "711", "730", "731", "78001", "78010", "78011", "78012", "78013", "78014", "78015", "78025", "800", "801", "802", "803", "804", "807", "808", "809", "812", "813", "814", "815", "816", "817", "818", "819", "835", "900", "901", "902" };
        static string[] _CtNhieuTs = null;

        protected static string _dien_giai_loai_thue90 = "";

        public static string M_READ_LAN = string.Empty;
        public static string M_DVCS = string.Empty;
        public static string _Para = string.Empty;

        public static int Xuly0 = -1;
        public static int M_LIMIT_HDDT = 100;
        public static int M_LIMIT_HDDT_CT = 300;
        public static bool isWarringLT = false;
        public static string M_NGAY_KY_HD = string.Empty;

        public static int reUpdateNgayHT = 0;

        public static int M_EDIT_DC_TT = 0;

        /// <summary>
        /// Comma-terminated list of so_ct values appended by the three-argument
        /// checkVoucher_Released. MesCheckVoucher_Released trims the last comma, but neither method
        /// resets the list, so later batches keep adding to it.
        /// </summary>
        public static string MesCV_Released=string.Empty;

        protected static void Post(int ispostck, string ma_ct, string _stt_rec)
        {
            SqlCommand storedProcedure = null;

            string sp_post = string.Empty;
            // strbrw
            Command_strbrw = SysFunc.GetStringBrowse(ma_ct, Menu_Id, M_LAN);
            if (Command_strbrw != null) { sp_post = Command_strbrw["sp_post"].ToString(); }

            if (sp_post != string.Empty)
            {
                // The procedure name is placed between brackets in the command text; only @stt_rec
                // is passed as a parameter.
                storedProcedure = new SqlCommand("exec [dbo].[" + sp_post + "] @stt_rec");
                // When isHuyHDDT is set, the dmct procedure replaces sp_post even though sp_post
                // was found.
                if (isHuyHDDT)
                {
                    string query = "SELECT [procedure] FROM dmct WHERE ma_ct = @ma_ct";
                    var procCmd = new SqlCommand(query);
                    procCmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
                    // The stored text is run as the whole command, with @stt_rec bound below, so
                    // it must be a complete statement. A ma_ct with no dmct row makes Rows[0]
                    // throw.
                    storedProcedure = new SqlCommand(Sql.ExcuteReader(procCmd).Tables[0].Rows[0][0].ToString());
                }
                storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar, 50).Value = _stt_rec;
                Sql.ExcuteNonQuery(storedProcedure);
            }
            else
            {
                string query = "SELECT [procedure] FROM dmct WHERE ma_ct = @ma_ct";
                var procCmd = new SqlCommand(query);
                procCmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
                // Same dmct lookup as the cancel path; it also throws when ma_ct has no dmct row.
                storedProcedure = new SqlCommand(Sql.ExcuteReader(procCmd).Tables[0].Rows[0][0].ToString());
                storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar, 50).Value = _stt_rec;
                Sql.ExcuteNonQuery(storedProcedure);
            }
        }
        /// <summary>
        /// Returns every row of dmPostHDDT. Post2 reads the ma_ct, table_name and column_name
        /// columns of daDmPostHDDT.
        /// </summary>
        public static DataTable GetDmPostHDDT()
        {
            var cmd = new SqlCommand("SELECT * FROM dmPostHDDT");
            return Sql.ExcuteReader(cmd).Tables[0];
        }
        /// <summary>
        /// Writes the invoice number into every table listed for this voucher code, then runs all
        /// the updates as one batch.
        /// </summary>
        public static void Post2(string so_ct_hddt, string ma_ct, string _stt_rec)
        {
            // CopyToDataTable throws InvalidOperationException when no row has this ma_ct, so
            // every voucher code passed here needs at least one row.
            var arr = daDmPostHDDT.AsEnumerable().Where(x => x["ma_ct"].ToString() == ma_ct).CopyToDataTable();
            string[] arr2 = arr.Rows.Cast<DataRow>().Select(r =>
            {
                // Example: table_name "t1 " and column_name "c1;c2" give "UPDATE t1 SET c1 =
                // @so_ct_hddt,c2 = @so_ct_hddt WHERE stt_rec = @stt_rec;". Table and column names
                // go into the text as they are stored.
                string[] arrCol = r["column_name"].ToString().Split(';');
                string cols_value = string.Join(",", arrCol.Select(x => $"{x} = @so_ct_hddt").ToArray());
                return $"UPDATE {r["table_name"].ToString().Trim()} SET {cols_value} WHERE stt_rec = @stt_rec;";
            }).ToArray();
            var cmd = new SqlCommand(string.Join("\n", arr2));
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = _stt_rec;
            cmd.Parameters.Add("@so_ct_hddt", SqlDbType.VarChar).Value = so_ct_hddt ?? string.Empty;
            DalnoLio.Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Returns the first rule that fails, in order: 1 when no dmqs row matching ma_qs is valid
        /// on ngay_ct (ngay_qs1 on or before it, ngay_qs2 empty or after it); 2 when no matching
        /// row is linked to user_id through dmuserqs; 3 when no matching row has ngay_ct on or
        /// before the given date; otherwise 0.
        /// </summary>
        public static int CheckQS(string ma_qs, string ngay_ct, int user_id)
        {
            var qscmd = new SqlCommand();
            qscmd.CommandText = "if not exists (select 1 from dmqs where ngay_qs1 <= @ngay_ct AND (ngay_qs2 IS NULL OR ngay_qs2 > @ngay_ct) and ma_qs like @ma_qs )";
            qscmd.CommandText += @"	select 1";
            qscmd.CommandText += @"	else";
            qscmd.CommandText += "	if not exists (select 1 from dmqs where ma_qs in (select ma_qs from dmuserqs where [user_id] = " + user_id.ToString() + ") and ma_qs like @ma_qs )";
            qscmd.CommandText += @"		select 2";
            qscmd.CommandText += @"	else";
            qscmd.CommandText += "	    if not exists (select 1 from dmqs where ngay_ct <= @ngay_ct and ma_qs like @ma_qs )";
            qscmd.CommandText += @"		    select 3";
            qscmd.CommandText += @"	    else";
            qscmd.CommandText += @"		    select 0";
            qscmd.Parameters.Add("@ngay_ct", SqlDbType.VarChar).Value = ngay_ct ?? string.Empty;
            // ma_qs is used with LIKE, so '%' and '_' in it act as wildcards. A null ma_qs throws
            // on Replace.
            qscmd.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = ma_qs.Replace("'", "'");
            return Convert.ToInt32(Sql.ExcuteScalar(qscmd));
        }

        /// <summary>
        /// The INSERT has no column list, so it depends on dmdeletevoucher taking exactly these two
        /// values in this order.
        /// </summary>
        public static void InsertDelVoucher(string stt_rec, string isdeletevoucher)
        {
            var storedProcedure = new SqlCommand("INSERT INTO dmdeletevoucher VALUES(@stt_rec, @isdelete_voucher)");
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.NVarChar).Value = stt_rec;
            storedProcedure.Parameters.Add("@isdelete_voucher", SqlDbType.Char).Value = isdeletevoucher;
            Sql.ExcuteNonQuery(storedProcedure);
        }
        /// <summary>
        /// Returns true only when a dmqs row exists and its mau_hd is not blank. A from_dmqs column
        /// with the value "1" forces false even when mau_hd is set.
        /// </summary>
        protected static bool CheckND51(string ma_qs) //Nghị định 51
        {
            bool isND51 = false;
            var dr = GetQs(ma_qs);
            if (dr != null && !string.IsNullOrEmpty(dr["mau_hd"].ToString().Trim()))
                isND51 = true;
            else
                isND51 = false;

            //lay them du lieu tu dmqs luu vao dmkyhieu
            if (dr != null && dr.Table.Columns.Contains("from_dmqs"))
                if (dr["from_dmqs"].ToString().Trim().Equals("1"))
                    isND51 = false;
            return isND51;
        }
        /// <summary>
        /// The LEFT JOIN keeps a dmqs row that has no dmmauhd match. The LIKE match can return
        /// several rows; only the first is used, and null is returned when there are none.
        /// </summary>
        private static DataRow GetQs(string ma_qs)
        {
            var qsCmd = new SqlCommand();
            qsCmd.CommandText = "SELECT * FROM dmqs a LEFT JOIN dmmauhd b ON a.mau_hd = b.mau_hd WHERE ma_qs LIKE @ma_qs;";
            qsCmd.Parameters.Add("@ma_qs", SqlDbType.VarChar).Value = ma_qs ?? string.Empty;
            DataTable dt = Sql.ExcuteReader(qsCmd).Tables[0];
            return dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        /// <summary>
        /// Sets the voucher to status 2 in the header table ph, stamps the date, time and user, and
        /// then posts it. Any blank argument makes it do nothing.
        /// </summary>
        protected static void Update_hdb(string stt_rec, string ma_ct, string ph)
        {
            if (stt_rec == "" || ma_ct == "" || ph == "") return;
            // check status hóa đơn
            var cmd = new SqlCommand("EXEC hddt_EnableCancel @Stt_rec");
            cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            var obj = Sql.ExcuteScalar(cmd);
            // Any non-null result from hddt_EnableCancel, whatever its value, leaves the voucher
            // untouched. Only an empty or NULL result lets the update and posting run.
            if (obj != null && obj != DBNull.Value) return;

            string tmp = "2";
            // STR(2) gives '2' padded to ten characters, and LTRIM turns that into '2'. Style 112
            // stores the date as yyyymmdd, style 108 stores the time as hh:mi:ss, and the user id
            // is placed in the text.
            var storedProcedure = new SqlCommand("UPDATE  " + ph + " set tinh_trang_hddt = LTRIM(STR(" + tmp + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            Sql.ExcuteNonQuery(storedProcedure);
            Post(0, ma_ct, stt_rec);
        }

        /// <summary>
        /// bool.Parse accepts "True" or "false" in any case with surrounding spaces trimmed; text
        /// such as "1" throws FormatException. True is sent as 1 and false as 0.
        /// </summary>
        public static void update_recieve_mail(string ma_ct, string stt_rec, string value)
        {
            int is_send = 0;
            bool bo = false;
            bo = bool.Parse(value.Trim());
            if (bo) is_send = 1;
            string str = "EXEC Update_RecieveMail @ma_ct,@stt_rec," + is_send.ToString().Trim();
            var storedProcedure = new SqlCommand(str);
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            Sql.ExcuteNonQuery(storedProcedure);
        }

        /// <summary>
        /// One EXEC per row, each in its own round trip. If a row has a flag that does not parse,
        /// the loop stops there, and the rows before it are already written.
        /// </summary>
        public static void update_recieve_mail2(System.Data.DataTable daSourcee)
        {
            for (int i = 0; i < daSourcee.Rows.Count; i++)
            {
                string ma_ct = daSourcee.Rows[i]["ma_ct"].ToString();
                string stt_rec = daSourcee.Rows[i]["stt_rec"].ToString();
                string isrecieve = daSourcee.Rows[i]["isrecieve_mail_hddt"].ToString();
                int is_send = 0;
                bool bo = false;
                bo = bool.Parse(isrecieve.Trim());
                if (bo) is_send = 1;
                string str = "EXEC Update_RecieveMail @ma_ct,@stt_rec," + is_send.ToString().Trim();
                var storedProcedure = new SqlCommand(str);
                storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct;
                storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
                Sql.ExcuteNonQuery(storedProcedure);
            }
        }
        /// <summary>
        /// Joins the so_ct of rows whose isrecieve_mail_hddt parses as true. Example: rows A true,
        /// B false, C true build ",A,C", which becomes "A,C". No match returns "".
        /// </summary>
        public static string getInv_UnRecMail(System.Data.DataTable dt)
        {
            string mes = string.Empty;
            foreach (DataRow r in dt.Rows)
            {
                if (bool.Parse(r["isrecieve_mail_hddt"].ToString().Trim()))
                    mes += "," + r["so_ct"].ToString().Trim();
            }
            if (mes.IndexOf(",") == 0) mes = mes.Substring(1, mes.Length - 1);
            return mes;
        }

        public EInvoiceProcessor()
        {
        }

        /// <summary>
        /// Returns true when CheckVoucher_Changes returns anything other than 1. The scalar must be
        /// an int, otherwise the cast throws.
        /// </summary>
        public static bool checkVoucher_Changes(string ma_ct, string stt_rec, string _date, string _time)
        {
            // Only the first ten characters are parsed, using the current culture. In the
            // "yyyy/MM/dd" format the '/' is the culture's date separator, not always a slash.
            _date = DateTime.Parse(_date.Substring(0, 10)).ToString("yyyy/MM/dd");
            bool check = false;
            string str = "EXEC CheckVoucher_Changes @ma_ct, @stt_rec, @date, @time";
            var storedProcedure = new SqlCommand(str);
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct.Trim();
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            storedProcedure.Parameters.Add("@date", SqlDbType.VarChar).Value = _date.Trim();
            storedProcedure.Parameters.Add("@time", SqlDbType.VarChar).Value = _time.Trim();
            int i = (int)Sql.ExcuteScalar(storedProcedure);
            if (i != 1) check = true;
            return check;
        }

        /// <summary>
        /// Sets the release flag to 0 for each row with one call per row.
        /// </summary>
        public static void Unlock_Released(DataTable dt)
        {
            foreach (DataRow r in dt.Rows)
                UpdateInvReleased(r["ma_ct"].ToString().Trim(), r["stt_rec"].ToString().Trim(), 0);
        }

        /// <summary>
        /// Gives Vietnamese text when M_LAN is "V" and English otherwise. Codes other than 2, 3, 4,
        /// 9 and 20 give "", which leaves empty brackets in the messages that use it.
        /// </summary>
        public static string getMesStatusHDDT(int st)
        {
            string mes = "";
            switch (st)
            {
                case 2:
                    mes = M_LAN.Equals("V") ? "phát hành" : "released";
                    break;
                case 3:
                    mes = M_LAN.Equals("V") ? "điều chỉnh" : "adjusted";
                    break;
                case 4:
                    mes = M_LAN.Equals("V") ? "thay thế" : "replace";
                    break;
                case 9:
                    mes = M_LAN.Equals("V") ? "hủy" : "cancel";
                    break;
                case 20:
                    mes = M_LAN.Equals("V") ? "xem trước mẫu in" : "preview";
                    break;
            }
            return mes;
        }
        /// <summary>
        /// Flags the voucher when the first value of the first row is nonzero. An empty result
        /// returns false, and a non-numeric value makes int.Parse throw.
        /// </summary>
        public static bool checkVoucher_Released(string ma_ct, string stt_rec, string so_ct)
        {
            bool check = false;
            string str = "EXEC CheckVoucher_Released @ma_ct, @stt_rec";
            var storedProcedure = new SqlCommand(str);
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            DataTable dt = Sql.ExcuteReader(storedProcedure).Tables[0];
            if (dt.Rows.Count > 0 && int.Parse(dt.Rows[0][0].ToString().Trim()) != 0)
            {
                MesCV_Released += so_ct.Trim() + ",";
                check = true;
            }
            return check;
        }

        /// <summary>
        /// Removes one trailing comma, so "A,B," becomes "A,B". The box is shown even when nothing
        /// was collected.
        /// </summary>
        public static void MesCheckVoucher_Released()
        {            
            if (MesCV_Released != string.Empty && MesCV_Released.LastIndexOf(',') == MesCV_Released.Length - 1)
                MesCV_Released = MesCV_Released.Substring(0, MesCV_Released.Length - 1);
            string mes = string.Empty;
            if (M_LAN.Equals("V"))
                mes = "Hóa đơn số " + MesCV_Released + " đã được phát hành!";
            else
                mes = "Invoice no " + MesCV_Released + " has been released!";
            Msg.Show(5153, "[" + mes + "]", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        /// <summary>
        /// The batch returns the highest of several flags: 1 if ph27 has stt_rec_dc, 2 if ct24 (or
        /// ct23, when that table exists) has both so_hdb and stt_rec_hdb, and 3 if the voucher is
        /// stt_rec1 in dmpxtt (when Type_HD is "ISSUE") or in dmhdtt. Because MAX is used, 3 wins
        /// over 1 and 2.
        /// </summary>
        public static bool checkDC_TT(string ma_ct, string stt_rec, string so_ct)
        {
            bool check = false;

            string str = " DECLARE @cmd NVARCHAR(max) SET @cmd = 'SELECT MAX(items) FROM (";
            // Inside the @cmd literal, '''' becomes '' in the dynamic SQL, an empty-string
            // comparison. @stt_rec reaches that SQL through sp_executesql.
            str += " SELECT CASE WHEN EXISTS(SELECT TOP 1 1 FROM ph27 WHERE stt_rec = @stt_rec AND ISNULL(stt_rec_dc,'''') <> '''') THEN 1 ELSE 0 END items UNION ALL";//điều chỉnh
            str += " SELECT CASE WHEN EXISTS (SELECT TOP 1 1 FROM ct24 WHERE stt_rec = @stt_rec AND ISNULL(so_hdb,'''') <> '''' AND ISNULL(stt_rec_hdb,'''') <> '''') THEN 2 ELSE 0 END items UNION ALL";//thay thế
            str += " SELECT CASE WHEN EXISTS (SELECT 1 FROM " + ((Type_HD == "ISSUE") ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec1 = @stt_rec) THEN 3 ELSE 0 END items'";
            str += " IF EXISTS(SELECT 1 FROM sys.tables WHERE NAME LIKE 'ct23')";
            str += " SET @cmd = @cmd + ' UNION ALL SELECT CASE WHEN EXISTS (SELECT TOP 1 1 FROM ct23 WHERE stt_rec = @stt_rec AND ISNULL(so_hdb,'''') <> '''' AND ISNULL(stt_rec_hdb,'''') <> '''') THEN 2 ELSE 0 END items'";
            str += " SET @cmd = @cmd + ') a' EXEC sp_executesql @cmd, N'@stt_rec VARCHAR(50)', @stt_rec";

            var storedProcedure = new SqlCommand(str);           
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar, 50).Value = stt_rec.Trim();
            // Results 1 and 2 go to dtCheck_DC and 3 goes to dtCheck_TT. A result of 0 adds
            // nothing and returns false. Each comparison runs the batch again.
            if ((int)Sql.ExcuteScalar(storedProcedure) == 1 || (int)Sql.ExcuteScalar(storedProcedure) == 2)
            {
                dtCheck_DC.Rows.Add(new object[] { ma_ct.Trim(), stt_rec.Trim(), so_ct.Trim() });
                check = true;
            }
            else if ((int)Sql.ExcuteScalar(storedProcedure) == 3)
            {
                dtCheck_TT.Rows.Add(new object[] { ma_ct.Trim(), stt_rec.Trim(), so_ct.Trim() });
                check = true;
            }
            return check;
        }
        /// <summary>
        /// The replacement list is shown only when the adjustment list is empty, so at most one of
        /// the two messages appears. Both use message id 5025.
        /// </summary>
        public static void Mes_checkDC_TT()
        {
            string DC = "";
            string TT = "";
            if(dtCheck_DC.Rows.Count>0)
            {
                for(int i=0; i< dtCheck_DC.Rows.Count; i++)
                {
                    DC += dtCheck_DC.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtCheck_DC.Rows.Count - 1) DC += ",";
                }
                Msg.Show(5025, "Hóa đơn số [" + DC +"] là hóa đơn điều chỉnh, không thể phát hành!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            if (dtCheck_DC.Rows.Count == 0)
            {
                if (dtCheck_TT.Rows.Count > 0)
                {
                    for (int i = 0; i < dtCheck_TT.Rows.Count; i++)
                    {
                        TT += dtCheck_TT.Rows[i]["so_ct"].ToString().Trim();
                        if (i < dtCheck_TT.Rows.Count - 1) TT += ",";
                    }
                    Msg.Show(5025, "Hóa đơn số [" + TT + "] là hóa đơn thay thế, không thể phát hành!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }
        /// <summary>
        /// Flags the voucher only when r_invoices holds exactly one row for it. A count of 0, or of
        /// 2 or more, returns false.
        /// </summary>
        public static bool checkVoucher_Released(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool check = false;
            string str = "SELECT COUNT(1) FROM r_invoices WHERE ma_ct = @ma_ct AND stt_rec = @stt_rec";
            var storedProcedure = new SqlCommand(str);
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct.Trim();
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            if ((int)Sql.ExcuteScalar(storedProcedure) == 1)
            {
                dtVoucher_released.Rows.Add(new object[] { ma_ct.Trim(), stt_rec.Trim(), so_ct.Trim()});
                check = true;
            }
            return check;
        }
        /// <summary>
        /// getMesStatusHDDT(st) supplies the action word in the message.
        /// </summary>
        public static void Mes_checkVoucher_Released(int st)
        {
            string SO_CT = "";
            if (dtVoucher_released.Rows.Count > 0)
            {
                for (int i = 0; i < dtVoucher_released.Rows.Count; i++)
                {
                    SO_CT += dtVoucher_released.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucher_released.Rows.Count - 1) SO_CT += ",";
                }
                Msg.Show(5023, "Hóa đơn số [" + SO_CT + "] đang được phát hành, không thể [" + getMesStatusHDDT(st) + "] !", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        /// <summary>
        /// Flags the voucher when CheckCt_SDHDDT returns anything other than 1. A NULL or missing
        /// result makes the int unboxing throw.
        /// </summary>
        public static bool checkCT_SDHDDT(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool check = false;
            string str = "EXEC CheckCt_SDHDDT @ma_ct, @stt_rec";
            var storedProcedure = new SqlCommand(str); 
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            if ((int)Sql.ExcuteScalar(storedProcedure) != 1)
            {
                dtVoucherEdit_sdhddt.Rows.Add(new object[] { ma_ct, stt_rec, so_ct});
                check = true;
            }
            return check;
        }
        public static void Mes_checkCT_SDHDDT(int st)
        {
            string SO_CT = "";
            if (dtVoucherEdit_sdhddt.Rows.Count > 0)
            {
                for (int i = 0; i < dtVoucherEdit_sdhddt.Rows.Count; i++)
                {
                    SO_CT += dtVoucherEdit_sdhddt.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucherEdit_sdhddt.Rows.Count - 1) SO_CT += ",";
                }
                Msg.Show(5021, "Hóa đơn số [" + SO_CT + "] không sử dụng hóa đơn điện tử hoặc đã xóa, không thể [" + getMesStatusHDDT(st) + "] !", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        /// <summary>
        /// Flags the voucher when the first value returned is anything other than 2. An empty
        /// result returns false.
        /// </summary>
        public static bool checkPostCT00(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool check = false;
            string str = "EXEC CheckHDDT_postct00 @ma_ct, @stt_rec";
            var storedProcedure = new SqlCommand(str);
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            DataTable dt = Sql.ExcuteReader(storedProcedure).Tables[0];
            if (dt.Rows.Count > 0 && int.Parse(dt.Rows[0][0].ToString().Trim()) != 2) 
            {
                dtVoucherEdit_postct00.Rows.Add(new object[] { ma_ct, stt_rec, so_ct });
                check = true;
            }
            return check;
        }
        public static void Mes_checkPostCT00(int st)
        {
            string SO_CT = "";
            if (dtVoucherEdit_postct00.Rows.Count > 0)
            {
                for (int i = 0; i < dtVoucherEdit_postct00.Rows.Count; i++)
                {
                    SO_CT += dtVoucherEdit_postct00.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucherEdit_postct00.Rows.Count - 1) SO_CT += ",";
                }
                Msg.Show(5012, "Hóa đơn số [" + SO_CT + "] chưa ghi sổ cái, không thể [" + getMesStatusHDDT(st) + "] !", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        /// <summary>
        /// Any nonzero result from CheckVoucherHDDT_Edit flags the voucher; showListVoucherEdit
        /// reports the collected list.
        /// </summary>
        public static bool checkVoucherEdit(string ma_ct, string stt_rec, string so_ct, int st)
        {
            bool check = false;
            string str = "EXEC CheckVoucherHDDT_Edit @ma_ct, @stt_rec";
            var storedProcedure = new SqlCommand(str); 
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            if ((int)Sql.ExcuteScalar(storedProcedure) != 0)
            {
                dtVoucherEdit_hddt.Rows.Add(new object[] { ma_ct, stt_rec, so_ct });
                check = true;
            }
            return check;
        }

        /// <summary>
        /// tt goes into the command text as a number, while ma_ct and stt_rec are bound as
        /// parameters.
        /// </summary>
        public static void UpdateInvReleased(string ma_ct, string stt_rec, int tt)
        {
            string str = "EXEC UpdateInvReleased @ma_ct, @stt_rec, " + tt.ToString().Trim();
            var storedProcedure = new SqlCommand(str);
            storedProcedure.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct ?? string.Empty;
            storedProcedure.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? string.Empty;
            Sql.ExcuteNonQuery(storedProcedure);

        }
        /// <summary>
        /// Puts every row's values inline as quoted literals and runs all the calls in one batch.
        /// Single quotes are doubled, so O'1 becomes 'O''1'.
        /// </summary>
        public static void UpdateInvReleased2(DataTable daSourcee, int tt)
        {
            string[] arr = daSourcee.Rows.Cast<DataRow>().Select(x =>
            {
                return $"EXEC UpdateInvReleased '{x["ma_ct"].ToString().Trim().Replace("'", "''")}', '{x["stt_rec"].ToString().Trim().Replace("'", "''")}', {tt.ToString().Trim()};";
            }).ToArray();

            Sql.ExcuteNonQuery(string.Join("\n", arr));
        }
        /// <summary>
        /// Lists the vouchers collected by checkVoucherEdit in one message, using message id 4569.
        /// </summary>
        public static void showListVoucherEdit(int st)
        {
            string SO_CT = "";
            if (dtVoucherEdit_hddt.Rows.Count > 0)
            {
                for (int i = 0; i < dtVoucherEdit_hddt.Rows.Count; i++)
                {
                    SO_CT += dtVoucherEdit_hddt.Rows[i]["so_ct"].ToString().Trim();
                    if (i < dtVoucherEdit_hddt.Rows.Count - 1)
                        SO_CT += ",";
                }
                Msg.Show(4569, "Hóa đơn số [" + SO_CT + "] đang chỉnh sửa, xóa không thể [" + getMesStatusHDDT(st) + "] !", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Changes the same DataSet in place and returns it. Master row 0's ngay_hd is rewritten as
        /// yyyy/MM/dd. Because the '-' separators are literal and then replaced, the slashes do not
        /// depend on culture.
        /// </summary>
        private static DataSet DataMinvoice(DataSet data)
        {
            if (data.Tables["Master"].Columns.Contains("ngay_hd"))
                data.Tables["Master"].Rows[0]["ngay_hd"] = DateTime.Parse(data.Tables["Master"].Rows[0]["ngay_hd"].ToString().Trim()).ToString("yyyy-MM-dd").Replace('-', '/');

            if (data.Tables.Contains("detail"))
            {
                // Adds the stt, thue_suat and t_thue columns when they are missing, so the loop
                // below can assign them.
                if (!data.Tables["detail"].Columns.Contains("stt")) data.Tables["detail"].Columns.Add("stt", typeof(int));
                if (!data.Tables["detail"].Columns.Contains("thue_suat")) data.Tables["detail"].Columns.Add("thue_suat", typeof(decimal));
                if (!data.Tables["detail"].Columns.Contains("t_thue")) data.Tables["detail"].Columns.Add("t_thue", typeof(decimal));


                int count = data.Tables["detail"].Rows.Count;
                // Reading Master row 0 requires a Master row and a thue_suat column, even when the
                // per-line rate is used instead.
                decimal thue_suat = data.Tables["Master"].Rows[0]["thue_suat"].ToDec();
                for (int i = 0; i < count; i++)
                {
                    // stt numbers the lines from 1 in table order.
                    data.Tables["detail"].Rows[i]["stt"] = i + 1;
                    // When IsNhieutsOfRun accepts VoucherCode, each line keeps its own thue_suati;
                    // otherwise every line gets the Master rate.
                    if (IsNhieutsOfRun(VoucherCode))
                        data.Tables["detail"].Rows[i]["thue_suat"] = data.Tables["detail"].Rows[i]["thue_suati"];
                    else
                        data.Tables["detail"].Rows[i]["thue_suat"] = thue_suat;

                    // t_thue is copied from the line's thue column without any calculation.
                    data.Tables["detail"].Rows[i]["t_thue"] = data.Tables["detail"].Rows[i]["thue"];
                }
            }

            return data;
        }
    }
}
