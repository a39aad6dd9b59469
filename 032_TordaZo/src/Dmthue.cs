using Sm.Windows.Controls;

using System.Data;
using System.Linq;

namespace TordaZo
{
    /// <summary>
	/// Danh mục thuế GTGT
	/// </summary>
	public sealed class Dmthue
    {
        private static DataTable tbldmthue30 = null;
        private static DataTable tbldmthue90 = null;
        
        /// <summary>
        /// Danh mục thuế
        /// </summary>
        internal static DataTable Dmthue30
        {
            get
            {
				// The table is loaded once and cached for the process; the setter lets callers
				// replace or reset the cache.
				if (tbldmthue30 != null) return tbldmthue30;

				var ds = Sql.ExcuteReader("SELECT ma_thue, thue_suat, tk_thue_no FROM dmthue30");
				tbldmthue30= ds.Tables[0];
				// Sorted by ma_thue so GetTk_thue and TCT can use FindRows on the tax code.
				tbldmthue30.DefaultView.Sort = "ma_thue";
				return tbldmthue30;
            }
            set { tbldmthue30 = value; }
        }

        /// <summary>
        /// Danh mục thuế 904
        /// </summary>
        internal static DataTable Dmthue90
        {
            get
            {
                if (tbldmthue90 != null) return tbldmthue90;

                var ds = Sql.ExcuteReader("SELECT ma_thue, nhom_thue FROM dmthue90 WHERE status = '1'");
                tbldmthue90 = ds.Tables[0];
                // Sorted by nhom_thue, so GetMa_thueMap searches by tax group even though its
                // parameter is named ma_thue.
                tbldmthue90.DefaultView.Sort = "nhom_thue";
                return tbldmthue90;
            }
            set { tbldmthue90 = value; }
        }
        #region Methods

        /// <summary>
        /// Lấy mã thuế theo thuế suất
        /// </summary>
        /// <param name="thue_suat"></param>
        /// <returns></returns>
        public static string GetMa_thue(decimal thue_suat)
        {
            // Returns the first rate that matches exactly; an unmatched rate gives an empty
            // string.
            var row = Dmthue30.Rows.Cast<DataRow>().FirstOrDefault(x => Sys.Data.ToDec(x["thue_suat"]) == thue_suat);
            if (row == null) return "";
            return row["ma_thue"].ToString().Trim();
        }
        
        /// <summary>
        /// Lấy mã thuế (đã map) theo nhóm thuế
        /// </summary>
        /// <param name="ma_thue"></param>
        /// <returns></returns>
        public static string GetMa_thueMap(string ma_thue)
        {
            DataRowView[] rows = Dmthue90.DefaultView.FindRows(ma_thue);
            if (rows.Length == 0) return "";
            return rows[0]["ma_thue"].ToString().Trim();
        }

        /// <summary>
        /// Lấy tài khoản thuế theo mã thuế
        /// </summary>
        /// <param name="ma_thue"></param>
        /// <returns></returns>
        public static string GetTk_thue(string ma_thue)
        {
            DataRowView[] rows = Dmthue30.DefaultView.FindRows(ma_thue);
            if (rows.Length == 0) return "";
            return rows[0]["tk_thue_no"].ToString().Trim();
        }
		#endregion
	}
}
