using System.Data;
using Sm.Windows.Controls;

namespace TordaZo
{
    /// <summary>
    /// Thuế suất theo hoá đơn
    /// </summary>
    public class TCT
    {
        /// <summary>
        /// Lấy thuế suất theo giá trị thuế trên hoá đơn
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static decimal GetThue_suat(string val)
        {
            // An unknown value gives a rate of 0 rather than an error.
            string ma_thue = Mapping.GetMa_thue(val);
            DataRowView[] rows = Dmthue.Dmthue30.DefaultView.FindRows(ma_thue);
            if (rows.Length == 0) return 0m;
            return Sys.Data.ToDec(rows[0]["thue_suat"]);
        }
    }
}
