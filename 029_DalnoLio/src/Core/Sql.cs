using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DalnoLio
{
    /// <summary>
    /// SQL calls of the modules, run on the pooled connections of StartupBase.SysObj. The overloads
    /// with a bool take "no error": failures are not shown to the user.
    /// </summary>
    public static class Sql
    {
        public static DataSet ExcuteReader(SqlCommand command)
        {
            return StartupBase.SysObj.ExcuteReader(command);
        }

        /// <summary>With noError a failure is not shown in a message box; the DataSet then holds no table.</summary>
        public static DataSet ExcuteReader(SqlCommand command, bool noError)
        {
            return StartupBase.SysObj.ExcuteReader(command, noError);
        }

        public static DataSet ExcuteReader(string commandText)
        {
            return ExcuteReader(new SqlCommand(commandText));
        }

        public static int ExcuteNonQuery(SqlCommand command)
        {
            return StartupBase.SysObj.ExcuteNonQuery(command);
        }

        public static int ExcuteNonQuery(string commandText)
        {
            return ExcuteNonQuery(new SqlCommand(commandText));
        }

        /// <summary>With noError the statement's error is not shown in a message box.</summary>
        public static void ExcuteNonQuery(SqlCommand command, bool noError)
        {
            if (noError) StartupBase.SysObj.ExcuteNonQueryErr(command);
            else StartupBase.SysObj.ExcuteNonQuery(command);
        }

        public static object ExcuteScalar(SqlCommand command)
        {
            return StartupBase.SysObj.ExcuteScalar(command);
        }

        /// <summary>With noError the value is read through the quiet ExcuteReader: null on failure or without a row.</summary>
        public static object ExcuteScalar(SqlCommand command, bool noError)
        {
            if (!noError) return ExcuteScalar(command);
            DataSet data = ExcuteReader(command, true);
            return data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0 ? data.Tables[0].Rows[0][0] : null;
        }

        /// <summary>Copies the table into the SQL table of the same name.</summary>
        public static int ExcuteBulkCopy(DataTable table)
        {
            return ExcuteBulkCopy(table.TableName, table);
        }

        /// <summary>Copies every column of the table into the column of the same name.</summary>
        public static int ExcuteBulkCopy(string sqlTable, DataTable table)
        {
            string mapping = string.Join(";", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + c.ColumnName));
            return ExcuteBulkCopy(sqlTable, table, mapping);
        }

        /// <summary>fieldMapping: "destination=source" pairs separated by ';'.</summary>
        public static int ExcuteBulkCopy(string sqlTable, DataTable table, string fieldMapping)
        {
            return StartupBase.SysObj.ExcuteBulkCopy(sqlTable, table, fieldMapping);
        }

        public static class Schema
        {
            /// <summary>Column names of the table, in their order.</summary>
            public static string[] GetFieldList(string tableName)
            {
                SqlCommand command = new SqlCommand("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table ORDER BY ORDINAL_POSITION");
                command.Parameters.Add("@table", SqlDbType.NVarChar).Value = tableName;
                return ExcuteReader(command).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
            }
        }
    }
}
