/*
 * Works out the checks and messages around issuing electronic invoices, and writes invoice numbers
 * and issue status back to the database. Post2 and UpdateInvReleased2 each build one batch of SQL
 * statements and run it in a single call. checkDC_TT puts a voucher into the static dtCheck_DC or
 * dtCheck_TT table. The Mes_ methods and showListVoucherEdit read those tables, and the other
 * static tables, once the checks have filled them. Each one joins the so_ct values of its table
 * into a comma list and shows one message box, or shows nothing when its table is empty.
 */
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
        /// <summary>
        /// Splitting on ';' gives four voucher codes: HD3, HD4, HD7 and PX7.
        /// </summary>
        public static string[] ds_ma_ct_dc_giam = "HD3;HD4;HD7;PX7".Split(new char[] { ';' });
        public static string[] errCodeNotInList = new string[] { "802" };

        public static void Post2(string so_ct_hddt, string ma_ct, string _stt_rec)
        {
            var daSource = daDmPostHDDT.AsEnumerable()
                                .Where(x => x["ma_ct"].ToString() == ma_ct)
                                .CopyToDataTable();
            var exec_str = daSource.Rows.Cast<DataRow>().Select(r =>
            {
                var columns = r["column_name"].ToString().Split(';');
                var tem = String.Join(",", columns.Select(x => string.Format("{0} = @so_ct_hddt", x)).ToArray());
                return String.Format("UPDATE {0} SET {1} WHERE stt_rec = @stt_rec;", r["table_name"].ToString().Trim(), tem);
            })?.ToArray();
            // The UPDATEs are joined with newlines into one batch, so they all share the two
            // parameters and run in one round trip.
            var cmd = new SqlCommand(string.Join("\n", exec_str));
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = _stt_rec;
            // A null invoice number is stored as an empty string rather than DBNull.
            cmd.Parameters.Add("@so_ct_hddt", SqlDbType.NVarChar).Value = so_ct_hddt ?? string.Empty;

            Sql.ExcuteNonQuery(cmd);
        }

        public static void MesCheckVoucher_Released()
        {
         
            // The empty-string test is needed because, for "", LastIndexOf returns -1 and Length -
            // 1 is also -1, so Substring(0, -1) would throw. For "PX1,PX2," the trailing comma is
            // dropped, giving "PX1,PX2".
            if (MesCV_Released != string.Empty && MesCV_Released.LastIndexOf(",") == MesCV_Released.Length - 1)
                MesCV_Released = MesCV_Released.Substring(0, MesCV_Released.Length - 1);
            string _mes = string.Empty;
            // The Vietnamese text is used only when M_LAN is exactly "V"; any other value gives
            // the English text.
            if (M_LAN.Equals("V")) _mes = "Phiếu xuất số " + MesCV_Released + " đã được phát hành!";
            else _mes = "Invoice no " + MesCV_Released + " has been released!";
            Msg.Show(5153, "[" + _mes + "]", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);


        }
        /// <summary>
        /// The query takes MAX over a set of codes: 1 when ph27 has a non-empty stt_rec_dc, 2 when
        /// ct24 (or ct23) has both so_hdb and stt_rec_hdb, 3 when the dmpxtt table (for Type_HD
        /// "ISSUE") or dmhdtt has a row with stt_rec1, and 0 otherwise. Because it is MAX, a
        /// voucher that hits both 1 and 3 scores 3 and goes into dtCheck_TT, not dtCheck_DC.
        /// </summary>
        public static bool checkDC_TT(string ma_ct, string stt_rec, string so_ct)
        {
            bool _flag = false;

            // Quotes are doubled because the inner query sits inside the @cmd string literal.
            // sp_executesql then passes @stt_rec into it as a real parameter.
            var cmdText = " DECLARE @cmd NVARCHAR(max) SET @cmd = 'SELECT MAX(items) FROM (";
            cmdText += " SELECT CASE WHEN EXISTS(SELECT TOP 1 1 FROM ph27 WHERE stt_rec = @stt_rec AND ISNULL(stt_rec_dc,'''') <> '''') THEN 1 ELSE 0 END items UNION ALL";
            cmdText += " SELECT CASE WHEN EXISTS (SELECT TOP 1 1 FROM ct24 WHERE stt_rec = @stt_rec AND ISNULL(so_hdb,'''') <> '''' AND ISNULL(stt_rec_hdb,'''') <> '''') THEN 2 ELSE 0 END items UNION ALL";
            cmdText += " SELECT CASE WHEN EXISTS (SELECT 1 FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec1 = @stt_rec) THEN 3 ELSE 0 END items'";
            // ct23 is added only when it exists, so the dynamic SQL never refers to a table that
            // the database lacks.
            cmdText += " IF EXISTS(SELECT 1 FROM sys.tables WHERE NAME LIKE 'ct23')";
            cmdText += " SET @cmd = @cmd + ' UNION ALL SELECT CASE WHEN EXISTS (SELECT TOP 1 1 FROM ct23 WHERE stt_rec = @stt_rec AND ISNULL(so_hdb,'''') <> '''' AND ISNULL(stt_rec_hdb,'''') <> '''') THEN 2 ELSE 0 END items'";
            cmdText += " SET @cmd = @cmd + ') a' EXEC sp_executesql @cmd, N'@stt_rec VARCHAR(8000)', @stt_rec";
            SqlCommand cmd = new SqlCommand(cmdText);
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec.Trim();
            // MAX over integer literals returns an int, so the unboxing cast matches the scalar's
            // type.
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
        /// <summary>
        /// The adjustment list takes precedence: the replacement list is shown only when dtCheck_DC
        /// is empty, so each call shows at most one message.
        /// </summary>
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
        /// <summary>
        /// getMesStatusHDDT(st) supplies the name of the blocked action that goes into the message.
        /// </summary>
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

        /// <summary>
        /// Follows the same join-and-show pattern as Mes_checkVoucher_Released, over
        /// dtVoucherEdit_sdhddt.
        /// </summary>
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

        /// <summary>
        /// Follows the same pattern over dtVoucherEdit_postct00, with message number 5012.
        /// </summary>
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
      
        public static void UpdateInvReleased2(DataTable daSourcee, int tt)
        {
            SqlCommand cmd = new SqlCommand();
            // The parameters are added inside the Select, so they exist only once ToArray has run.
            // This must therefore happen before CommandText is set and the command runs.
            var _exec_str = daSourcee.Rows.Cast<DataRow>().Select((x, i) =>
                {
                    cmd.Parameters.Add("@ma_ct" + i, SqlDbType.VarChar).Value = x["ma_ct"].ToString().Trim();
                    cmd.Parameters.Add("@stt_rec" + i, SqlDbType.VarChar).Value = x["stt_rec"].ToString().Trim();
                    return string.Format("EXEC UpdateInvReleased @ma_ct{0}, @stt_rec{0}, {1};",
                    i,
                    tt.ToString().Trim());
                }).ToArray();
            // An empty table returns here, so no blank command is ever sent.
            if (_exec_str.Length == 0) return;
            cmd.CommandText = string.Join("\n", _exec_str);
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Follows the same pattern over dtVoucherEdit_hddt, with message number 4569.
        /// </summary>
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

    }
}
