/*
 * Reads the dmkh rows for one customer code and returns the first result table.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Sm.Windows.Controls;

namespace TordaZo
{
    class Dmkh
    {
        /// <summary>
        /// Lấy danh sách
        /// </summary>
        /// <param name="ma_kh"></param>
        /// <returns></returns>
        internal static DataTable GetListBykh(string ma_kh)
        {
            var cmd = new SqlCommand("SELECT * FROM dmkh WHERE ma_kh = @Ma_kh");
            cmd.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = string.Join(";", ma_kh);
            // Unlike the Detector lookups, this call passes no second argument, and the code
            // assumes the result has at least one table.
            DataSet ds = Sql.ExcuteReader(cmd);
            return ds.Tables[0];
        }
    }
}
