using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Sm.Windows.Controls;

namespace TordaZo
{
    /// <summary>
	/// Lưu danh mục vật tư xuất hoá đơn
	/// </summary>
	public sealed class DmvtInv
    {

        /// <summary>
        /// Lấy danh sách vật tư xuất hoá đơn
        /// </summary>
        /// <param name="tbl"></param>
        /// <returns></returns>
        public static DataTable GetInvToSave(DataTable tbl)
        {
            if (tbl == null) return null;
            // Without the needed columns an empty table with the same schema comes back, never
            // null, unless tbl itself is null.
            if (!tbl.Columns.Contains("mst_inv") || !tbl.Columns.Contains("ten_vt_inv")) return tbl.Clone();

            var rows = tbl.Rows.Cast<DataRow>().Where(x =>
            {
                // Rows are kept only when both the tax code and the invoice item name are
                // non-blank.
                if (x["mst_inv"].ToString().Trim() == "") return false;
                return x["ten_vt_inv"].ToString().Trim() != "";
            }).ToArray();

            return rows.Any() ? rows.CopyToDataTable() : tbl.Clone();
        }

        public static void Update(DataTable tbl)
        {
           
        }
    }
}
