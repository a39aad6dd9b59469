using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SysLib
{
    /// <summary>Stored-procedure commands by name.</summary>
    internal static class c_Rs
    {
        internal static SqlCommand GetCommand(string name)
        {
            return new SqlCommand(name) { CommandType = CommandType.StoredProcedure };
        }
    }

    /// <summary>Command, read, execute and report calls of the system forms, on the SysObject's pool.</summary>
    public static class Ctrl
    {
        /// <summary>Raised for each report a form asks for; the host that shows reports subscribes.</summary>
        public static event ReportHandler OnReport;

        public static SqlCommand Cmd(string name) { return c_Rs.GetCommand(name); }
        public static DataSet Read(SysObject sys, SqlCommand cmd) { return sys.ExcuteReader(cmd); }
        public static int Exec(SysObject sys, SqlCommand cmd) { return sys.ExcuteNonQuery(cmd); }

        public static void Report(string formName, ReportArgs args)
        {
            args.FormName = formName;
            ReportHandler h = OnReport;
            if (h != null) h(args);
        }
    }

    internal static class SqlExecute
    {
        internal static DataSet Execute(SysObject sys, SqlCommand cmd) { return sys.ExcuteReader(cmd); }
    }

    /// <summary>Per-unit lookups used by SysObject.LoadUnitOptions.</summary>
    internal static class SqlFunctionScalar
    {
        /// <summary>The unit's information row (sv_GetDMDONVInfoByUnit) as one value per row, in column order.</summary>
        internal static DataTable GetTableDataSqlString(SysObject sys, string ma_dvcs)
        {
            DataTable info = sys.GetInfoByUnit(ma_dvcs);
            if (info == null || info.Rows.Count == 0) return null;
            DataTable dt = new DataTable();
            dt.Columns.Add("value", typeof(object));
            foreach (object v in info.Rows[0].ItemArray) dt.Rows.Add(v);
            return dt;
        }

        /// <summary>The unit's editing options.</summary>
        internal static DataTable GetTableDataTable(SysObject sys, string ma_dvcs)
        {
            SqlCommand cmd = c_Rs.GetCommand("sv_GetDmdvcsOption");
            cmd.Parameters.Add("@ma_dvcs", SqlDbType.VarChar).Value = ma_dvcs;
            DataSet ds = sys.ExcuteReader(cmd);
            return ds.Tables.Count == 0 ? null : ds.Tables[0];
        }
    }

    /// <summary>Ends the asynchronous statements that SysObject starts.</summary>
    internal static class SysDB
    {
        internal static int iSqlExecute(SqlCommand cmd, IAsyncResult asyncResult) { return cmd.EndExecuteNonQuery(asyncResult); }

        internal static void Close(SqlConnection conn)
        {
            if (conn != null && conn.State != ConnectionState.Closed) conn.Close();
        }
    }

    public partial class SysObject
    {
        internal sealed partial class CommandConnectionState
        {
            internal SqlCommand Command;
            internal SqlConnection Connection;
            internal AsyncState State;
        }

        internal sealed class AsyncState
        {
            internal IAsyncResult AsyncResult;
            internal SysObject Owner;
            internal int Step;
        }
    }

    internal static class SqlCommandExtensions
    {
        internal static SqlParameter AddSqlParameter(this SqlCommand cmd, string name, SqlDbType type, object value)
        {
            SqlParameter p = cmd.Parameters.Add(name, type);
            p.Value = value ?? DBNull.Value;
            return p;
        }
    }

    /// <summary>Value helpers of the loaders (one shared instance, as the callers use it).</summary>
    internal class SysUtils
    {
        internal static readonly SysUtils _global = new SysUtils();

        internal SqlCommand CreateSqlCommand1(string name) { return c_Rs.GetCommand(name); }

        /// <summary>Trimmed text of a value; null and DBNull give "".</summary>
        internal string GetValueString(object value)
        {
            return value == null || value == DBNull.Value ? "" : value.ToString().Trim();
        }

        internal string GetValueString(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? GetValueString(row[column]) : "";
        }

        internal object GetContentField(DataRow row, string column) { return row[column]; }

        internal static DataTable CloneTable(DataTable dt) { return dt.Clone(); }

        internal static void AddDic(Dictionary<string, object> dic, string key, object value) { dic[key] = value; }
    }

    internal class ExUtils
    {
        internal static readonly ExUtils _global = new ExUtils();

        internal string GetValueString(object value) { return SysUtils._global.GetValueString(value); }

        /// <summary>First value of row n; null when the table is shorter.</summary>
        internal object GetItemDataTable(DataTable dt, int n) { return n < dt.Rows.Count ? dt.Rows[n][0] : null; }
    }
}
