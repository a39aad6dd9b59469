/*
 * Loads catalogue rows from v_dmvt for the item codes found in a detail table, then copies those
 * catalogue fields onto individual detail rows. GetListByVt builds the instance that UpdatePNF
 * reads. An instance without a loaded table makes UpdatePNF do nothing.
 */
using System.Linq;
using System.Windows;

using Sm.Windows.Controls;

using System;
using System.Data;
using System.Data.SqlClient;

namespace TordaZo
{
    /// <summary>
    /// Danh mục vật tư hàng hóa
    /// </summary>
    internal class Dmvt
    {
        /// <summary>
        /// Item types (loai_vt) for which the default warehouse is not copied into ma_kho_i.
        /// </summary>
        public static readonly string[] list7181 = new string[] { "71", "81" };
        private DataTable tbldmvt = null;

        /// <summary>
        /// Lấy danh sách theo danh mục vật tư nhập vào
        /// </summary>
        /// <param name="dt"></param>
        internal static Dmvt GetListByVt(DataTable dt)
        {
            var vt_dmvt = new Dmvt();
            if (!dt.Columns.Contains("ma_vt")) return vt_dmvt;

            // Codes are trimmed and de-duplicated, and a blank code is kept if present. With no
            // ma_vt column or no rows, an empty instance is returned.
            var ma_vt = dt.Rows.Cast<DataRow>().Select(x => x["ma_vt"].ToString().Trim()).Distinct().ToArray();
            if (ma_vt.Length == 0) return vt_dmvt;

            // All codes go as one ';'-separated parameter, tested by dbo.InList with the same
            // separator.
            var cmd = new SqlCommand("SELECT * FROM v_dmvt WHERE dbo.InList(ma_vt, @LstVt, ';') = 1");
            cmd.Parameters.Add("@LstVt", SqlDbType.VarChar).Value = string.Join(";", ma_vt);
            var ds = Sql.ExcuteReader(cmd);

            vt_dmvt.tbldmvt = ds.Tables[0];
            // The sort on ma_vt lets UpdatePNF look rows up with FindRows.
            vt_dmvt.tbldmvt.DefaultView.Sort = "ma_vt";

            return vt_dmvt;
        }

        /// <summary>
        /// Cập nhật thông tin danh mục vật tư vào dòng chi tiết
        /// </summary>
        /// <param name="row"></param>
        internal void UpdatePNF(DataRow row)
        {
            if (tbldmvt == null || tbldmvt.Rows.Count == 0) return;

            var ma_vt = row["ma_vt"].ToString().Trim();
            // The lookup uses the trimmed code, and only the first match is used. An unknown code
            // leaves the row unchanged.
            var rows = tbldmvt.DefaultView.FindRows(ma_vt);
            if (rows.Length == 0) return;

            var rowResult = rows[0];
            var loai_vt = rowResult["loai_vt"].ToString().Trim();
            var sua_ten_vt = rowResult["sua_ten_vt"].ToString().Trim();

            // The detail row must already have every column assigned here.
            row["sua_ten_vt"] = sua_ten_vt;
            row["loai_vt"] = loai_vt;
            row["vt_ton_kho"] = rowResult["vt_ton_kho"];
            row["vt_ton_kho"] = rowResult["vt_ton_kho"];
            row["tk_vt"] = rowResult["tk_vt"];
            row["sua_tk_vt"] = rowResult["sua_tk_vt"];
            row["dmvt_dvt"] = rowResult["dvt"];
            row["dmvt_dvt_hai"] = rowResult["dvt_hai"];
            row["dvt"] = rowResult["dvt"];
            row["gia_ton"] = rowResult["gia_ton"];
            row["tk_tl"] = rowResult["tk_tl"].ToString();
            row["tk_gv"] = rowResult["tk_gv"].ToString();
            row["tk_tl_dmvt"] = rowResult["tk_tl"].ToString();
            row["tk_ck_dmvt"] = rowResult["tk_ck"].ToString();
            row["tk_gv_dmvt"] = rowResult["tk_gv"].ToString();
            row["tk_km_dmvt"] = rowResult["tk_km"].ToString();
            // The default warehouse is copied only when it is non-blank and the item type is
            // neither "71" nor "81"; otherwise ma_kho_i keeps its value.
            if (rowResult["ma_kho_def"].ToString().Trim() != "" && !list7181.Any(x => x == loai_vt))
                row["ma_kho_i"] = rowResult["ma_kho_def"];
            row["chi_co_kho_nay"] = rowResult["chi_co_kho_nay"];
            row["chi_co_ts_nay"] = rowResult["chi_co_ts_nay"];
        }
    }
}
