using System.Data;
using System.Data.SqlClient;
using DalnoLio;

namespace TallaVia
{
    /// <summary>Stored-procedure commands of the feedback form.</summary>
    internal static class DBSqlClient
    {
        internal static SqlCommand CreateCommand(string procedure)
        {
            SqlCommand cmd = new SqlCommand(procedure);
            cmd.CommandType = CommandType.StoredProcedure;
            return cmd;
        }
    }

    /// <summary>Runs the form's commands on the session's database.</summary>
    internal static class DataAccess
    {
        internal static DataSet ExecuteDataSet(SqlCommand cmd)
        {
            return StartupBase.SysObj.ExcuteReader(cmd);
        }
    }
}
