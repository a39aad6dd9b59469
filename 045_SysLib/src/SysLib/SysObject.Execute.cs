/*
 * Runs SQL commands and bulk loads against SQL Server through connection slots shared across
 * calls. Each call gets a slot index from getQconnect and sets QConnectStatus to 1 for it. It
 * creates the slot's SqlConnection from getConnectString if the slot is empty and opens it when
 * closed. On success it closes the connection and sets the status back to 0. The caller's command
 * is never run directly: its text, type and parameters are copied onto a fresh SqlCommand.
 * Failures are either shown in a message box, leaving a default return value, or returned to the
 * caller as message text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;

namespace SysLib
{
    public partial class SysObject : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Returns the affected row count from ExecuteNonQuery, for example 3 after an UPDATE that
        /// touched three rows. On an exception it shows a message box and returns 0, so 0 looks the
        /// same as an update that matched nothing.
        /// </summary>
        public int ExcuteNonQueryA(SqlCommand sqlcmd)
        {
            int nResult = 0;

            //識別此次連線
            int nIndex = getQconnect();
            QConnectStatus[nIndex] = 1;
            try
            {
                //使用Command複製
                SqlCommand sqlcmdCopy = new SqlCommand();
                sqlcmdCopy.CommandText = sqlcmd.CommandText;
                sqlcmdCopy.CommandType = sqlcmd.CommandType;
                // The caller's own CommandTimeout is not copied; every copy uses nTimeOutExecute.
                sqlcmdCopy.CommandTimeout = nTimeOutExecute;
                // Only each parameter's name, SqlDbType and value are carried over, and the copy
                // is what executes, so output values never reach the caller's parameters.
                foreach (SqlParameter param in sqlcmd.Parameters)
                    sqlcmdCopy.Parameters.Add(param.ParameterName, param.SqlDbType).Value = param.Value;

                // With DEBUGSQL on, the command is appended to SqlLog through format 1027. A line
                // break goes in only when the log already holds text, so the first entry has no
                // leading blank line.
                if (SysEnv.DEBUGSQL) SqlLog = SqlLog + String.Format(Msg.GetMsg(1027), SqlLog==""?"": Environment.NewLine, ToString(sqlcmdCopy));

                //Connection每次都要重新開啟
                if (QConnection[nIndex] == null) QConnection[nIndex] = new SqlConnection(getConnectString());
                sqlcmdCopy.Connection = QConnection[nIndex];
                if (QConnection[nIndex].State == ConnectionState.Closed) QConnection[nIndex].Open();

                nResult = sqlcmdCopy.ExecuteNonQuery();

                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;
            }
            catch (SqlException ex)
            {
                // On a SqlException the connection is closed and the status reset before the
                // message from Msg.GetMsg is shown, so the slot can be used again afterwards.
                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;

                MessageBoxResult MsgRst = System.Windows.MessageBox.Show(Msg.GetMsg(ex), SysEnv.AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBoxResult MsgRst = System.Windows.MessageBox.Show(ex.Message);
            }

            return nResult;
        }

        /// <summary>
        /// Public entry that forwards to ExcuteNonQueryA unchanged.
        /// </summary>
        public int ExcuteNonQuery(SqlCommand sqlcmd)
        {
            return ExcuteNonQueryA(sqlcmd);
        }

        /// <summary>
        /// Runs the same path as ExcuteNonQueryA but never shows a message box and returns text
        /// instead. On success it returns message 1059 with {0} filled by the row count, so 5 rows
        /// fills in 5. On failure it returns message 1066 followed by the SQL error text or the
        /// exception message.
        /// </summary>
        string ExecuteNonQueryReturningError(SqlCommand sqlcmd)
        {
            int nResult = 0;

            //識別此次連線
            int nIndex = getQconnect();
            QConnectStatus[nIndex] = 1;
            //使用Command複製
            SqlCommand sqlcmdCopy = new SqlCommand();
            try
            {
                sqlcmdCopy.CommandText = sqlcmd.CommandText;
                sqlcmdCopy.CommandType = sqlcmd.CommandType;

                sqlcmdCopy.CommandTimeout = nTimeOutExecute;
                foreach (SqlParameter param in sqlcmd.Parameters)
                    sqlcmdCopy.Parameters.Add(param.ParameterName, param.SqlDbType).Value = param.Value;

                if (SysEnv.DEBUGSQL) SqlLog = SqlLog + String.Format(Msg.GetMsg(1027), SqlLog == "" ? "" : Environment.NewLine, ToString(sqlcmdCopy));

                //Connection每次都要重新開啟
                if (QConnection[nIndex] == null) QConnection[nIndex] = new SqlConnection(getConnectString());
                sqlcmdCopy.Connection = QConnection[nIndex];
                if (QConnection[nIndex].State == ConnectionState.Closed) QConnection[nIndex].Open();

                nResult = sqlcmdCopy.ExecuteNonQuery();

                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;
                return string.Format(Msg.GetMsg(1059), nResult); // 1059:執行成功！異動筆數:{0}
            }
            catch (SqlException ex)
            {
                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;

                return Msg.GetMsg(1066) + Msg.GetMsg(ex);
            }
            catch (Exception ex)
            {
                return Msg.GetMsg(1066) + ex.Message;
            }
        }

        /// <summary>
        /// Public wrapper that returns the status string from ExecuteNonQueryReturningError.
        /// </summary>
        public string ExcuteNonQueryErr(SqlCommand sqlcmd)
        {
            return ExecuteNonQueryReturningError(sqlcmd);
        }
       
        /// <summary>
        /// Returns the first column of the first row, DBNull.Value for a database NULL, or null
        /// when no rows come back. On failure it shows a message box and also returns null, so null
        /// alone does not tell failure from an empty result.
        /// </summary>
        public object ExcuteScalarA(SqlCommand sqlcmd)
        {
            object oResult = null;

            //識別此次連線
            int nIndex = getQconnect();
            QConnectStatus[nIndex] = 1;
            //使用Command複製
            SqlCommand sqlcmdCopy = new SqlCommand();

            try
            {
                sqlcmdCopy.CommandText = sqlcmd.CommandText;
                sqlcmdCopy.CommandType = sqlcmd.CommandType;

                sqlcmdCopy.CommandTimeout = nTimeOutExecute;
                foreach (SqlParameter param in sqlcmd.Parameters)
                    sqlcmdCopy.Parameters.Add(param.ParameterName, param.SqlDbType).Value = param.Value;

                //Connection每次都要重新開啟
                if (QConnection[nIndex] == null) QConnection[nIndex] = new SqlConnection(getConnectString());
                sqlcmdCopy.Connection = QConnection[nIndex];
                if (SysEnv.DEBUGSQL)
                {
                    SqlLog = SqlLog + String.Format(Msg.GetMsg(1027), SqlLog == "" ? "" : Environment.NewLine,  ToString(sqlcmdCopy));
                }

                if (QConnection[nIndex].State == ConnectionState.Closed) QConnection[nIndex].Open();
                oResult = sqlcmdCopy.ExecuteScalar();

                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;
            }
            catch (SqlException ex)
            {
                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;

                MessageBoxResult MsgRst = System.Windows.MessageBox.Show(Msg.GetMsg(ex), SysEnv.AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBoxResult MsgRst = System.Windows.MessageBox.Show(ex.Message);
            }

            return oResult;
        }

        /// <summary>
        /// Public wrapper over ExcuteScalarA.
        /// </summary>
        public object ExcuteScalar(SqlCommand sqlcmd)
        {
            return ExcuteScalarA(sqlcmd);
        }

        /// <summary>
        /// Returns the scalar on success. On failure it returns a string of message 1066 plus the
        /// error text, so when the query itself yields a string, the caller must inspect the
        /// content to tell a value from an error.
        /// </summary>
        object ExecuteScalarReturningError(SqlCommand sqlcmd)
        {
            object oResult = null;

            //識別此次連線
            int nIndex = getQconnect();
            QConnectStatus[nIndex] = 1;
            //使用Command複製
            SqlCommand sqlcmdCopy = new SqlCommand();

            try
            {
                sqlcmdCopy.CommandText = sqlcmd.CommandText;
                sqlcmdCopy.CommandType = sqlcmd.CommandType;

                sqlcmdCopy.CommandTimeout = nTimeOutExecute;
                foreach (SqlParameter param in sqlcmd.Parameters)
                    sqlcmdCopy.Parameters.Add(param.ParameterName, param.SqlDbType).Value = param.Value;

                //Connection每次都要重新開啟
                if (QConnection[nIndex] == null) QConnection[nIndex] = new SqlConnection(getConnectString());
                sqlcmdCopy.Connection = QConnection[nIndex];
                if (SysEnv.DEBUGSQL)
                {
                    SqlLog = SqlLog + String.Format(Msg.GetMsg(1027), SqlLog == "" ? "" : Environment.NewLine,  ToString(sqlcmdCopy));
                }

                if (QConnection[nIndex].State == ConnectionState.Closed) QConnection[nIndex].Open();
                oResult = sqlcmdCopy.ExecuteScalar();

                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;

                return oResult;
            }
            catch (SqlException ex)
            {
                QConnection[nIndex].Close();
                QConnectStatus[nIndex] = 0;

                return Msg.GetMsg(1066) + Msg.GetMsg(ex);
            }

            catch (Exception ex)
            {
                return Msg.GetMsg(1066) + ex.Message;
            }

        }

        /// <summary>
        /// Public wrapper over ExecuteScalarReturningError.
        /// </summary>
        public object ExcuteScalarErr(SqlCommand sqlcmd)
        {
            return ExecuteScalarReturningError(sqlcmd);
        }
        
        /// <summary>
        /// Copies every row of tbCopy into sqlTable with SqlBulkCopy over the slot's connection. It
        /// returns 0 on success and -1 on failure, not the number of rows copied.
        /// </summary>
        public int ExcuteBulkCopy(string sqlTable, DataTable tbCopy, string strFieldMapping)
        {
            int nResult = 0;

            //識別此次連線
            int nIndex = getQconnect();
            QConnectStatus[nIndex] = 1;
            SqlConnection mConnection;
            mConnection = QConnection[nIndex];
            // An empty slot gets a new connection, stored both in the slot and in the local
            // variable the rest of the method uses.
            if (mConnection == null) QConnection[nIndex] = mConnection = new SqlConnection(getConnectString());

            SqlBulkCopy bulkCopy = new SqlBulkCopy(mConnection);

            try
            {
                // A 1,200-row table is therefore sent as batches of 500, 500 and 200.
                bulkCopy.BatchSize = 500;     // Sets the size in terms of rows of the batch.

                // Each ';'-separated pair is written destination=source. For example,
                // "CustNo=CUST_ID;Name=CUST_NAME" maps DataTable column CUST_ID to table column
                // CustNo and CUST_NAME to Name.
                string[] arrMap = strFieldMapping.Split(new char[] { ';' });
                bulkCopy.DestinationTableName = sqlTable;

                foreach (string strMap in arrMap)
                {
                    string[] arrMap1 = strMap.Split(new char[] { '=' });
                    // Add takes the source column first and the destination second, so index 1
                    // comes before index 0. A pair without '=' raises IndexOutOfRangeException and
                    // lands in the general catch. This includes an empty mapping string and the
                    // empty piece left by a trailing ';'.
                    SqlBulkCopyColumnMapping map1 = bulkCopy.ColumnMappings.Add(arrMap1[1], arrMap1[0]);
                }

                if (mConnection.State == ConnectionState.Closed) mConnection.Open();
                bulkCopy.WriteToServer(tbCopy);

                mConnection.Close();
                QConnectStatus[nIndex] = 0;
            }
            catch (SqlException ex)
            {
                mConnection.Close();

                if (mConnection != null) mConnection.Dispose();

                // After a failed load, the slot gets a newly created connection in place of the
                // disposed one, opened when the server can be reached. The status is reset either way.
                QConnection[nIndex] = mConnection = new SqlConnection(getConnectString());
                QConnectStatus[nIndex] = 0;
                nResult = -1;
                try { mConnection.Open(); }
                catch (SqlException) { }
                MessageBoxResult MsgRst = System.Windows.MessageBox.Show(Msg.GetMsg(ex), SysEnv.AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                mConnection.Close();

                if (mConnection != null) mConnection.Dispose();

                QConnection[nIndex] = mConnection = new SqlConnection(getConnectString());
                mConnection.Open();
                QConnectStatus[nIndex] = 0;
                nResult =-1;
                // The general failure path wraps the exception message in format 1075, and the
                // method still returns -1.
                MessageBoxResult MsgRst = System.Windows.MessageBox.Show(string.Format(Msg.GetMsg(1075), ex.Message));
            }

            return nResult;
        }
    }
}
