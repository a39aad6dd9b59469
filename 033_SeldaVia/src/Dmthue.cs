/*
 * Caches the dmthue30 rates and the active dmthue90 rows in static fields. Each table is loaded on
 * its first read and its view sorted so lookups can use FindRows. Setting a property to null makes
 * the next read reload it.
 */
using System.Data;
using System.Linq;
using DalnoLio;

namespace SeldaVia
{
    public  sealed class Dmthue
    {
        /// <summary>
        /// The cache is shared by all callers for as long as the type is loaded.
        /// </summary>
        private static DataTable tbldmthue30 = null, tbldmthue90 = null;

        internal static DataTable Dmthue30
        {
            get
            {
                if (tbldmthue30 != null) return tbldmthue30;

                DataSet ds = Sql.ExcuteReader("SELECT ma_thue, thue_suat, tk_thue_no FROM dmthue30");
                tbldmthue30 = ds.Tables[0];
                tbldmthue30.DefaultView.Sort = "ma_thue";
                return tbldmthue30;
            }
            set { tbldmthue30 = value; }
        }

        internal static DataTable Dmthue90
        {
            get
            {
                if (tbldmthue90 != null) return tbldmthue90;

                DataSet ds = Sql.ExcuteReader("SELECT ma_thue, nhom_thue FROM dmthue90 WHERE status = '1'");
                tbldmthue90 = ds.Tables[0];
                tbldmthue90.DefaultView.Sort = "nhom_thue";
                return tbldmthue90;
            }
            set { tbldmthue90 = value; }
        }


        /// <summary>
        /// Scans rows in table order and returns the code of the first row whose rate equals
        /// thue_suat, or "" when none matches; for example 10 finds the first row with rate 10.
        /// </summary>
        public static string GetMa_thue(decimal thue_suat)
        {
            var row = Dmthue30.Rows.Cast<DataRow>().FirstOrDefault(x => Sys.Data.ToDec(x["thue_suat"]) == thue_suat);
            if (row == null) return "";
            return row["ma_thue"].ToString().Trim();
        }

        public static string GetMa_thueMap(string ma_thue)
        {
            // The argument is matched against nhom_thue, the view's sort key, and the result is
            // that row's ma_thue.
            var rows = Dmthue90.DefaultView.FindRows(ma_thue);
            if (rows.Length != 0)  return rows[0]["ma_thue"].ToString().Trim();
            return "";
        }

        public static string GetTk_thue(string ma_thue)
        {
            // Matches by ma_thue, the sort key set when the table is loaded, and returns "" when
            // nothing matches.
            var rows = Dmthue30.DefaultView.FindRows(ma_thue);
            if (rows.Length == 0) return "";
            return rows[0]["tk_thue_no"].ToString().Trim();
        }
    }
}
