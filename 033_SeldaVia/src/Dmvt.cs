/*
 * Loads item master rows from v_dmvt for the item codes in a table, then copies item settings onto
 * single detail rows. GetListByVt must build the instance first. When the table has no ma_vt
 * column or no rows, the instance keeps a null table and UpdatePNF then does nothing.
 */
using System.Data;
using System.Data.SqlClient;

using DalnoLio;
using System;
using System.Linq;

namespace SeldaVia
{
    class Dmvt
    {

        /// <summary>
        /// Item types (loai_vt) for which UpdatePNF does not copy the default warehouse.
        /// </summary>
        public static readonly string[] NoDefaultWarehouseTypes = new[] {"71", "81"};

        private DataTable tbldmvt = null;

        public Dmvt()
        {
        }

        internal static Dmvt GetListByVt(DataTable dt)
        {
            var myDmvt = new Dmvt();
            if (!dt.Columns.Contains("ma_vt")) return myDmvt;
            // Codes are trimmed and de-duplicated before being joined with ';' for dbo.InList.
            var lstVt = dt.Rows.Cast<DataRow>().Select(x => x["ma_vt"].ToString().Trim()).Distinct().ToArray();
            if (lstVt.Length == 0) return myDmvt;

            var cmd = new SqlCommand("SELECT * FROM v_dmvt WHERE dbo.InList(ma_vt, @LstVt, ';') = 1");
            cmd.Parameters.Add("@LstVt", SqlDbType.VarChar).Value = string.Join(";", lstVt);
            DataSet ds = Sql.ExcuteReader(cmd);
            myDmvt.tbldmvt = ds.Tables[0];
            // The view is sorted by ma_vt so that UpdatePNF can find an item with FindRows.
            myDmvt.tbldmvt.DefaultView.Sort = "ma_vt";
            return myDmvt;
        }

        /// <summary>
        /// The row must already have every target column. A code with no item match leaves the row
        /// as it was, and only the first match is used.
        /// </summary>
        internal void UpdatePNF(DataRow row)
        {
            if (tbldmvt == null || tbldmvt.Rows.Count == 0) return;
            var ma_vt = row["ma_vt"].ToString().Trim();
            var rowsResult = tbldmvt.DefaultView.FindRows(ma_vt);
            if (rowsResult.Length == 0) return;
            var rowResult = rowsResult[0];
            var loai_vt = rowResult["loai_vt"].ToString().Trim();
            var sua_ten = rowResult["sua_ten_vt"].ToString().Trim();
            row["sua_ten_vt"] = sua_ten;
            row["loai_vt"] = loai_vt;
            row["vt_ton_kho"] = rowResult["vt_ton_kho"];
            row["vt_ton_kho"] = rowResult["vt_ton_kho"];
            row["tk_vt"] = rowResult["tk_vt"];
            row["sua_tk_vt"] = rowResult["sua_tk_vt"];
            row["dmvt_dvt"] = rowResult["dvt"];
            row["dmvt_dvt_hai"] = rowResult["dvt_hai"];
            row["dvt"] = rowResult["dvt"];
            row["gia_ton"] = rowResult["gia_ton"];

            // The account columns are written as strings, so a DBNull becomes an empty string.
            row["tk_tl"] = rowResult["tk_tl"].ToString();
            row["tk_gv"] = rowResult["tk_gv"].ToString();
            row["tk_tl_dmvt"] = rowResult["tk_tl"].ToString();
            row["tk_ck_dmvt"] = rowResult["tk_ck"].ToString();
            row["tk_gv_dmvt"] = rowResult["tk_gv"].ToString();
            row["tk_km_dmvt"] = rowResult["tk_km"].ToString();

            // Example: ma_kho_def "K1" with loai_vt "71" leaves ma_kho_i untouched, while any type
            // outside the list gets "K1". A blank ma_kho_def is never copied.
            if (rowResult["ma_kho_def"].ToString().Trim() != "" && !NoDefaultWarehouseTypes.Any(x=>x == loai_vt))
                row["ma_kho_i"] = rowResult["ma_kho_def"];

            row["chi_co_kho_nay"] = rowResult["chi_co_kho_nay"];
            row["chi_co_ts_nay"] = rowResult["chi_co_ts_nay"];
        }
    }
}
