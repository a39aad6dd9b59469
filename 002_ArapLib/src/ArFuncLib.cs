/*
 * Reads a customer's opening balance through the GetSdkh13 stored procedure, and checks whether a
 * receipt or payment voucher is already tied up in the settlement tables cttt20 and cttt30. The
 * Option.M_CDKH13 setting decides whether the balance is looked up at all and whether the account
 * takes part. IsTt picks which private check applies from the voucher code and transaction code.
 * Each check runs a parameterized existence query through IsExist, and IsTt warns the user when
 * any of them finds a row.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;

using static DalnoLio.Sys;

using Sql = DalnoLio.Sql;
using ExMessageBox = DalnoLio.ExMessageBox;

namespace ArapLib
{
    public class ArFuncLib
    {
        /// <summary>
        ///     Số dư đầu kỳ 13
        /// </summary>
        /// <param name="ma_kh">Mã khách hàng( nếu giá trị đoc từ option là '1' )</param>
        /// <param name="tk">Tài khoản</param>
        /// <returns>Số dư đẩu kỳ</returns>
        public static double GetSdkh13(string ma_kh, string tk)
        {
            // Option "0" turns the lookup off, "1" looks up by customer only, and "2" needs both
            // customer and account, so an empty account returns 0 under "2".
            if (Option.M_CDKH13 == "0") return 0;
            if (string.IsNullOrEmpty(ma_kh.Trim())) return 0;
            if (Option.M_CDKH13 == "2" && string.IsNullOrEmpty(tk.Trim())) return 0;
            // Under option "1" an empty account is sent, so the stored procedure receives no
            // account filter value.
            if (Option.M_CDKH13 == "1") tk = "";
            var command = new SqlCommand("exec GetSdkh13 @ma_kh, @tk");
            command.Parameters.Add("@ma_kh", SqlDbType.VarChar).Value = ma_kh;
            command.Parameters.Add("@tk", SqlDbType.VarChar).Value = tk;
            var dt = new DataTable();
            try
            {
                var ds = Sql.ExcuteReader(command, true);
                // A missing dataset, an empty first table or a DBNull du13 all give 0 rather than
                // an error.
                if (ds == null || ds.Tables.Count == 0) return 0d;
                dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    var value = dt.Rows[0]["du13"];
                    // The column is read as decimal and then converted, so the procedure must
                    // return du13 as a decimal type or the cast throws.
                    if (value != System.DBNull.Value) return (double)(decimal)value;
                    return 0;
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is logged and mapped to 0; other exceptions reach the caller.
                GarviDor.ErrorLog.CatchMessage(e);
            }
            return 0;
        }

        /// <summary>
        ///     Số dư đầu kỳ 13
        /// </summary>
        /// <param name="ma_kh">Mã khách hàng( nếu giá trị đoc từ option là '1' )</param>
        /// <param name="tk">Tài khoản</param>
        /// <returns>Số dư đẩu kỳ</returns>
        public static double GetSdkh13(string ma_kh, string tk, string ma_ct = "@")
        {
            if (Option.M_CDKH13 == "0") return 0;
            if (string.IsNullOrEmpty(ma_kh.Trim())) return 0;
            if (Option.M_CDKH13 == "2" && string.IsNullOrEmpty(tk.Trim())) return 0;
            if (Option.M_CDKH13 == "1") tk = "";
            var command = new SqlCommand("exec GetSdkh13 @ma_kh, @tk");
            command.Parameters.Add("@ma_kh", SqlDbType.VarChar).Value = ma_kh;
            command.Parameters.Add("@tk", SqlDbType.VarChar).Value = tk;
            var dt = new DataTable();
            try
            {
                var ds = Sql.ExcuteReader(command, true);
                if (ds == null || ds.Tables.Count == 0) return 0d;
                dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    var value = dt.Rows[0]["du13"];
                    if (value != System.DBNull.Value)
                    {
                        var du13 = (double)(decimal)value;
                        var signFlipVoucherCodes = new string[] { "PN3", "PNA", "PNB", "PNC", "PXF", "PNG", "PN1", "PN2", "BN1", "PC1" };
                        var signFlipAccountPrefixes = new string[] { "3", "4", "5", "7" };
                        ma_ct = ma_ct.Trim();
                        tk = tk.Trim();
                        // The sign is flipped only when the trimmed voucher code is in the list
                        // and the account starts with 3, 4, 5 or 7; for example ma_ct "PC1" with
                        // tk "331" and du13 500 returns -500. Under option "1" tk is empty here,
                        // so no prefix matches and the sign never flips.
                        if (signFlipVoucherCodes.Any(x => x.Equals(ma_ct)) && signFlipAccountPrefixes.Any(x => tk.StartsWith(x))) return -du13;
                        return du13;

                    }
                    return 0;
                }
            }
            catch (SqlException e)
            {
                GarviDor.ErrorLog.CatchMessage(e);
            }
            return 0;
        }

        /// <summary>
        /// Returns true and warns the user when the voucher is already linked; an empty stt_rec, or
        /// any voucher code outside the four handled ones, gives false.
        /// </summary>
        public static bool IsTt(string stt_rec, string ma_ct, string ma_gd)
        {
            if (stt_rec == "") return false;
            var res = false;
            switch (ma_ct)
            {
                case "PT1":
                case "BC1":
                    // For example, ma_gd "4" runs both checks, "1" runs neither, and any other
                    // value runs only the cttt20 check.
                    if (ma_gd == "4") res |= DaPb30(stt_rec);
                    if (ma_gd != "1") res |= DaTt20(stt_rec);
                    break;
                case "PC1":
                case "BN1":
                    if (ma_gd == "4") res |= DaPb20(stt_rec);
                    if (ma_gd != "1") res |= DaTt30(stt_rec);
                    break;
                default:
                    break;
            }
            if (res)    ExMessageBox.Show(-10, "Không sửa được hoá đơn đã thanh toán!", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
            return res;
        }

        /// <summary>
        /// Kiểm tra tra phân bổ 20 .Xem hóa đơn (pn) đã được phân bổ hay chưa
        /// </summary>
        private static bool DaPb20(string stt_rec)
        {
            if (!IsExist("SELECT 1 FROM cttt20 WHERE stt_rec_tt = @stt_rec", stt_rec)) return false;
            return true;
        }

        /// <summary>
        /// Kiểm tra 30 (xem phiếu chi + bc đã cấn trừ vào phần tt+ pn chưa)
        /// </summary>
        private static bool DaTt30(string stt_rec)
        {
            if (!IsExist("SELECT 1 FROM cttt30 WHERE stt_rec = @stt_rec", stt_rec)) return false;
            return true;
        }

        /// <summary>
        /// Kiểm tra 30 (xem pn đã được thanh toán)
        /// </summary>
        private static bool DaPb30(string stt_rec)
        {
            // Finds cttt30 rows whose stt_rec_tt points at a settlement record that itself
            // references this stt_rec through stt_rec_pn.
            if (!IsExist("SELECT 1 FROM cttt30 as a JOIN (SELECT stt_rec FROM cttt30 WHERE stt_rec_pn = @stt_rec) as b" +
                " ON a.stt_rec_tt = b.stt_rec", stt_rec)) return false;
            return true;
        }

        /// <summary>
        /// Kiểm tra 20 (xem phiếu thu + bc đã cấn trớ vào phần pn+ tt)
        /// </summary>
        private static bool DaTt20(string stt_rec)
        {
            if (!IsExist("SELECT 1 FROM cttt20 WHERE stt_rec = @stt_rec", stt_rec)) return false;
            return true;
        }

        private static bool IsExist(string commandText, string stt_rec)
        {
            var command = new SqlCommand(commandText);
            // A null key is sent as an empty string instead of DBNull.
            command.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec ?? "";
            var ds = Sql.ExcuteReader(command);
            // Any row in the first result table counts as existing; a null dataset counts as not
            // existing.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0) return true;
            return false;
        }
    }
}
