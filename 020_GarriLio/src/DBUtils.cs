/*
 * Runs small lookup queries against the database through Sql.ExcuteReader. Three methods turn the
 * first result table into a yes/no answer, and one returns the table itself. Each method builds a
 * SqlCommand, runs it, then reads ds.Tables[0]; a caught SqlException leaves ds as the DataSet
 * created at the start.
 */
using DalnoLio;
using System;
using System.Data;
using System.Linq;

namespace GarriLio
{
    internal static class DBUtils
    {
        #region const strings

        static readonly string DMVT = "dmvt";

        #endregion

        public static bool ExistsLoaiVT81(string tableName)
        {
            DataSet ds = new DataSet();
            try
            {
                // LIKE '%81%' matches 81 anywhere in loai_vt, so values such as 181 or 810 count
                // too.
                var cmd = new System.Data.SqlClient.SqlCommand("select 1 from " + tableName + " where loai_vt like '%81%'");
                var v = StartupBase.SysObj.SqlString(cmd);
                ds = Sql.ExcuteReader(cmd);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {

            }

            return ds.Tables[0].Rows.Count > 0;
        }

        public static bool ExistsDVT2(string tableName, string dvt)
        {
            DataSet ds = new DataSet();
            try
            {
                // Both sides are trimmed before comparison, and the second condition drops rows
                // with a blank or null dvt_hai. A null or empty dvt therefore never matches: null
                // becomes "", and no remaining row has a blank dvt_hai.
                var cmd = new System.Data.SqlClient.SqlCommand("select 1 from " + tableName + " where rtrim(ltrim(dvt_hai)) = @dvt and ISNULL(rtrim(ltrim(dvt_hai)), '') <> ''");
                cmd.Parameters.Add("@dvt", System.Data.SqlDbType.NVarChar).Value = dvt ?? "";
                var v = StartupBase.SysObj.SqlString(cmd);
                ds = Sql.ExcuteReader(cmd);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {

            }

            return ds.Tables[0].Rows.Count > 0;
        }

        public static DataTable GetListVTPhatSinh()
        {
            DataSet ds = new DataSet();
            try
            {
                var cmd = new System.Data.SqlClient.SqlCommand("exec dbo.GetMaVTPhatSinh @ma_dmvt");
                // Passed as a Char parameter, not NVarChar as in the other queries.
                cmd.Parameters.Add("@ma_dmvt", System.Data.SqlDbType.Char).Value = DMVT;
                ds = Sql.ExcuteReader(cmd);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {

            }

            return ds.Tables[0];
        }

        /// <summary>
        /// Kiểm tra tk
        /// </summary>
        public static bool IsTkHopLe(string tk, bool isCheckTkChiTiet = true)
        {
            DataSet ds = new DataSet();
            // tk must not be null; Trim runs outside the try, so it would throw to the caller.
            string tkValue = tk.Trim();
            // A null trang_thai_sd counts as 1, so accounts with no status are treated as in use.
            string txt = "select 1 from dmtk where rtrim(ltrim(tk)) = @tk and ISNULL(trang_thai_sd, 1) = 1";
            // With the default true, only accounts whose loai_tk is '1' pass.
            if (isCheckTkChiTiet)
                txt += " and loai_tk = '1'";
            try
            {
                var cmd = new System.Data.SqlClient.SqlCommand(txt);
                cmd.Parameters.Add("@tk", System.Data.SqlDbType.NVarChar).Value = tkValue;
                ds = Sql.ExcuteReader(cmd);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {

            }

            return ds != null && ds.Tables[0].Rows.Count > 0;
        }
    }
}
