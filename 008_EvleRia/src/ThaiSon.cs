using System.Data;

namespace EvleRia
{
    /// <summary>
    /// Thái Sơn before circular 78 (partner 2): the same service and calls as ThaiSon2.
    /// </summary>
    class ThaiSon : ThaiSon2
    {
        /// <summary>
        /// Looks the invoice up by its provider code alone: form, series and number go out empty.
        /// </summary>
        public static string DownHoaDon(string url, string ma_hd)
        {
            DataTable tbl = new DataTable();
            tbl.Columns.Add("mau_hddt");
            tbl.Columns.Add("so_seri_hddt");
            tbl.Columns.Add("so_ct_hddt");
            tbl.Rows.Add("", "", "");
            DataSet ds = new DataSet();
            ds.Tables.Add(tbl);
            return DownHoaDon(url, ma_hd, ds);
        }
    }
}
