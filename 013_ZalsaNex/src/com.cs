using System;
using System.Data;
using System.Data.SqlClient;
using GarviDor;
using SysLib;

namespace ZalsaNex
{
    /// <summary>
    /// Runs the library's commands on the database of the running program. A SqlException reaches
    /// the caller, which reports it.
    /// </summary>
    internal static class com
    {
        /// <summary>The connection string of the program's SysObject (SysEnv.Current).</summary>
        private static string ConnectionString
        {
            get { return SysEnv.Current?.M_ConnectString; }
        }

        public static SqlCommand CreateCommand(string commandText)
        {
            return new SqlCommand(commandText);
        }

        public static DataSet FillDataSet(SqlCommand command)
        {
            DataSet ds = new DataSet();
            using (SqlConnection connection = Open(command))
                new SqlDataAdapter(command).Fill(ds);
            return ds;
        }

        public static int ExecuteNonQuery(SqlCommand command)
        {
            using (SqlConnection connection = Open(command))
                return command.ExecuteNonQuery();
        }

        // A text of one word with no spaces ("spGetFrame", "GetSqlTableFieldList") names a stored
        // procedure, so its parameters are passed to it.
        private static SqlConnection Open(SqlCommand command)
        {
            if (command.CommandType == CommandType.Text && command.CommandText.Trim().Split().Length == 1)
                command.CommandType = CommandType.StoredProcedure;
            command.Connection = new SqlConnection(ConnectionString);
            command.Connection.Open();
            return command.Connection;
        }
    }

    internal static class ComExtensions
    {
        public static DataSet Fill(this SqlCommand command)
        {
            return com.FillDataSet(command);
        }

        public static DataSet QuerySQL(this SqlCommand command)
        {
            return com.FillDataSet(command);
        }

        public static void Msg(this Exception ex)
        {
            if (ex is SqlException sqlEx)
                ErrorLog.CatchMessage(sqlEx);
            else
                ErrorLog.CatchMessage(ex);
        }
    }

    internal static class ConvertFunc
    {
        /// <summary>
        /// The number in the text, or 0 when it holds none (as the text of a DBNull value).
        /// </summary>
        public static int StrToInt(string s)
        {
            int.TryParse(s, out int n);
            return n;
        }

        public static object DateToDB(ref DateTime date)
        {
            return date;
        }
    }
}

namespace SqlErrorLib
{
    internal static class SqlError
    {
        public static void FillSqlError(SqlException ex)
        {
            GarviDor.ErrorLog.CatchMessage(ex);
        }
    }
}
