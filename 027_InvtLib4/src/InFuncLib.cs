/*
 * Reads stock quantities from SQL Server stored procedures for a given ma_kho, ma_vt and ma_vv,
 * optionally with one or two unit codes. Each method builds a parameterized SqlCommand, runs it
 * through Sql.ExcuteReader and uses the first result table. Appending ";2" to a procedure name
 * calls numbered procedure 2 of that procedure group instead of the unnumbered one. The two-unit
 * methods also pass Sys.Option.M_TON_KHO13_2DVT, read at call time, as @Type.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DalnoLio;
using GarviDor;
namespace InvtLib4
{
    public class InFuncLib
    {
        /// <summary>
        /// Passes an empty string as dvt, so it behaves the same as calling the four-argument
        /// overload with "".
        /// </summary>
        public static DataTable GetListTon13(string ma_kho, string ma_vt, string ma_vv)
        {
            return GetListTon13(ma_kho, ma_vt, ma_vv, "");
        }
        public static DataTable GetListTon13(string ma_kho, string ma_vt, string ma_vv, string dvt)
        {
            // Calls numbered procedure 2 of the GetTon13 group and returns its whole first table
            // rather than a single value.
            SqlCommand cmd = new("exec [GetTon13];2 @ma_kho, @ma_vt, @ma_vv, @Dvt");
            cmd.Parameters.Add("@ma_kho", SqlDbType.VarChar).Value = ma_kho;
            cmd.Parameters.Add("@ma_vt", SqlDbType.VarChar).Value = ma_vt;
            cmd.Parameters.Add("@ma_vv", SqlDbType.VarChar).Value = ma_vv;
            cmd.Parameters.Add("@Dvt", SqlDbType.NVarChar).Value = dvt;
            DataTable dt = new();
            try
            {
                dt = Sql.ExcuteReader(cmd).Tables[0];
                // Returns null, not an empty table, when there are no rows or a SqlException was
                // logged, so callers must check for null. Other exception types are not caught.
                if (dt.Rows.Count > 0)
                {
                    return dt;
                }
            }
            catch (SqlException ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            return null;
        }
        public static object GetTon13(string ma_kho, string ma_vt, string ma_vv) 
        {
            return GetTon13(ma_kho, ma_vt, ma_vv, "");
        }
        public static object GetTon13(string ma_kho, string ma_vt, string ma_vv, string dvt)
        {
            // Stays 0 when there are no rows, the parse fails or a SqlException is logged. The
            // result is returned as a boxed decimal.
            decimal ton13 = 0;
            SqlCommand cmd = new("exec [GetTon13] @ma_kho, @ma_vt, @ma_vv, @Dvt");
            cmd.Parameters.Add("@ma_kho", SqlDbType.VarChar).Value = ma_kho;
            cmd.Parameters.Add("@ma_vt", SqlDbType.VarChar).Value = ma_vt;
            cmd.Parameters.Add("@ma_vv", SqlDbType.VarChar).Value = ma_vv;
            cmd.Parameters.Add("@Dvt", SqlDbType.NVarChar).Value = dvt;
            DataTable dt = new();
            try
            {
                dt = Sql.ExcuteReader(cmd).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // Only column ton13 of the first row is read. If TryParse fails, it sets ton13
                    // to 0.
                    _ = decimal.TryParse(dt.Rows[0]["ton13"].ToString(), out ton13);
                }
            }
            catch (SqlException ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            return ton13;
        }
        public static object GetTon13_2DVT(string ma_kho, string ma_vt, string ma_vv, string dvt, string dvt2)
        {
            string type = Sys.Option.M_TON_KHO13_2DVT;
            DataTable emptyTable = new();
            SqlCommand cmd = new("exec [GetTon13-2DVT] @Ma_kho, @Ma_vt, @Ma_vv, @Dvt, @Dvt2, @Type");
            cmd.Parameters.Add("@Ma_kho", SqlDbType.VarChar).Value = ma_kho;
            cmd.Parameters.Add("@Ma_vt", SqlDbType.VarChar).Value = ma_vt;
            cmd.Parameters.Add("@Ma_vv", SqlDbType.VarChar).Value = ma_vv;
            cmd.Parameters.Add("@Dvt", SqlDbType.NVarChar).Value = dvt;
            cmd.Parameters.Add("@Dvt2", SqlDbType.NVarChar).Value = dvt2;
            cmd.Parameters.Add("@Type", SqlDbType.Char).Value = type;
            // This call has no try/catch, so unlike GetTon13 a SqlException reaches the caller.
            DataSet ds = Sql.ExcuteReader(cmd);
            // A new empty DataTable is returned when the procedure yields no result set, so this
            // method never returns null.
            if (ds.Tables.Count > 0) return ds.Tables[0]; else return emptyTable;
        }
        public static object GetListTon13_2DVT(string ma_kho, string ma_vt, string ma_vv, string dvt, string dvt2)
        {
            string type = Sys.Option.M_TON_KHO13_2DVT;
            DataTable emptyTable = new();
            // Takes the same parameters as GetTon13_2DVT but runs numbered procedure 2 of the
            // group.
            SqlCommand cmd = new("exec [GetTon13-2DVT];2 @Ma_kho, @Ma_vt, @Ma_vv, @Dvt, @Dvt2, @Type");
            cmd.Parameters.Add("@Ma_kho", SqlDbType.VarChar).Value = ma_kho;
            cmd.Parameters.Add("@Ma_vt", SqlDbType.VarChar).Value = ma_vt;
            cmd.Parameters.Add("@Ma_vv", SqlDbType.VarChar).Value = ma_vv;
            cmd.Parameters.Add("@Dvt", SqlDbType.NVarChar).Value = dvt;
            cmd.Parameters.Add("@Dvt2", SqlDbType.NVarChar).Value = dvt2;
            cmd.Parameters.Add("@Type", SqlDbType.Char).Value = type;
            DataSet ds = Sql.ExcuteReader(cmd);
            if (ds.Tables.Count > 0) return ds.Tables[0]; else return emptyTable;
        }
    }
}
