/*
 * Reads every dmkh column for the rows whose ma_kh equals the given code and returns the first
 * table of the result.
 */
using System.Data;
using System.Data.SqlClient;
using DalnoLio;

namespace SeldaVia
{
    class Dmkh
    {
        internal static DataTable GetListBykh(string ma_kh)
        {
            SqlCommand cmd = new SqlCommand("SELECT * FROM dmkh WHERE ma_kh = @Ma_kh");
            cmd.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = string.Join(";", ma_kh);
            DataSet ds = Sql.ExcuteReader(cmd);
            return ds.Tables[0];
        }
    }
}
