/*
 * Runs SQL Server work for SysObject on numbered connection slots and keeps its option settings.
 * Each database method takes a slot index from QConnectNext, marks QConnectStatus 1 while it uses
 * QConnection at that index, and sets it back to 0 when done. If the slot has no connection yet,
 * one is created from ConnectionString. Errors are mostly shown in a MessageBox and turned into a
 * return value instead of being thrown. Options live in OptionStore under lower-case keys, and
 * per-template values in TemplateOptions can override them.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;

using System.Web.Services;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Runtime.Remoting; //for marshalbyrefobject
using System.Collections.ObjectModel; //for ObservableCollection
using System.Windows.Controls;

namespace SysLib
{
    /// <summary>
    /// SysObject
    /// </summary>
    public partial class SysObject : MarshalByRefObject, IDisposable

    {
        /// <summary>
        /// Returns as soon as the command has started. A BackgroundWorker waits for it to finish
        /// and then frees the slot, so the slot stays at 1 while the command runs. Callers get no
        /// row count, and any exception from EndExecuteNonQuery is caught and dropped.
        /// </summary>
        public void ASyncExcuteNonQuery(SqlCommand sqlcmd) //ASyncExcuteNonQuery, tạm thời chỉ áp dụng cho SQL Server
        {
            int nIndexConnect = QConnectNext();
            QConnectStatus[nIndexConnect] = 1;
            try
            {
                // A new command is built for the pooled connection. It copies only each
                // parameter's name, SqlDbType and value, and it takes its timeout from
                // nTimeOutExecute rather than from sqlcmd.
                SqlCommand cmd = new SqlCommand();//Clone đối tượng
                var Qconn = QConnection[nIndexConnect];
                try
                {
                    cmd.CommandText = sqlcmd.CommandText;
                    cmd.CommandType = sqlcmd.CommandType;
                    cmd.CommandTimeout = nTimeOutExecute;
                    foreach (SqlParameter item in sqlcmd.Parameters)
                    {
                        cmd.Parameters.Add(item.ParameterName, item.SqlDbType).Value = item.Value;
                    }
                    // The new connection is stored back in its slot so later calls on the same
                    // index reuse it.
                    if (Qconn == null)
                        Qconn = QConnection[nIndexConnect] = new SqlConnection(ConnectionString);
                    cmd.Connection = Qconn;
                    if (Qconn.State == ConnectionState.Closed)
                        Qconn.Open();
                    IAsyncResult asyncResult = cmd.BeginExecuteNonQuery();

                    // The worker does not start the command; it only blocks on the result that
                    // BeginExecuteNonQuery already produced.
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += (snd, evt) =>  //Sử dụng async và truyền tham số connection vào
                    {
                        try
                        {
                            cmd.EndExecuteNonQuery(asyncResult);

                        }
                        catch (System.Exception)
                        {

                        }
                        // Runs after success or failure alike, so the slot is always released once
                        // the command ends.
                        QConnectStatus[nIndexConnect] = 0;
                    };
                    bw.RunWorkerAsync();
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    // Only errors raised while starting the command reach here. The slot is
                    // released and the error is shown to the user, not rethrown.
                    SqlConnection.ClearPool(Qconn);
                    QConnectStatus[nIndexConnect] = 0;
                    MessageBoxResult dr = MessageBox.Show(ex.ToString(), SysEnv.MsgTitle, MessageBoxButton.OK,
                                     MessageBoxImage.Asterisk);
                }
            }
            catch (System.Exception ex)
            {
                QConnectStatus[nIndexConnect] = 0;
                MessageBoxResult dr = MessageBox.Show(ex.ToString());
            }
        }

        #region Update bảng bằng BulkCopy
        /// <summary>
        /// Replaces every row of sqlTable whose ct_stt_rec equals Stt_rec with the rows of tbCopy,
        /// in one transaction. Returns 0 on success and -1 after a failure that was caught and
        /// shown.
        /// </summary>
        public int UpdateCtTable(string sqlTable, DataTable tbCopy, string strFieldMapping, string Stt_rec)
        {
            int nRetVal = 0;

            int nIndexConnect = QConnectNext();
            QConnectStatus[nIndexConnect] = 1;
            SqlConnection Qconn = QConnection[nIndexConnect];

            SqlTransaction sqlTran = null;
            SqlBulkCopy sqlBulk = null;
            SqlCommand cmdDel = null;

            try
            {
                if (Qconn == null)
                    Qconn =
                    QConnection[nIndexConnect] =
                        new SqlConnection(ConnectionString);

                if (Qconn.State == ConnectionState.Closed)
                    Qconn.Open();

                // The delete and the bulk copy share this transaction, so a failed copy rolls the
                // delete back too.
                sqlTran = Qconn.BeginTransaction("UpdateTable");
                sqlBulk = new SqlBulkCopy(Qconn, SqlBulkCopyOptions.Default, sqlTran);
                cmdDel =
                    new SqlCommand("Delete from " + sqlTable + " where ct_stt_rec = @CtSttRec",
                        Qconn, sqlTran);
                cmdDel.Parameters.Add("@CtSttRec", SqlDbType.Char).Value = Stt_rec;

                // Each entry has the form destination=source, and entries are separated by ';'.
                // The right side names the tbCopy column and the left side names the table column.
                // For example, "a=b;c=d" maps tbCopy column b to a and d to c. An entry with no
                // '=', including the empty entry left by a trailing ';', throws and is handled by
                // the general catch.
                var arrMapping = strFieldMapping.Split(';');

                #region sqlBulk.BatchSize
                sqlBulk.BatchSize = 500;
                #endregion

                #region sqlBulk.DestinationTableName
                sqlBulk.DestinationTableName = sqlTable;
                #endregion

                #region sqlBulk.BulkCopyTimeout
                sqlBulk.BulkCopyTimeout = nTimeOutExecute;
                #endregion

                #region sqlBulk.ColumnMappings.Add(strFieldMapping)
                foreach (var strItem in arrMapping)
                {
                    var arrItem = strItem.Split('=');
                    SqlBulkCopyColumnMapping mapping = sqlBulk.ColumnMappings.Add(arrItem[1].Trim(), arrItem[0].Trim());
                }
                #endregion


                // Adds a newline before this entry only when SqlLog already holds text.
                if (IsLogCopy)
                    SqlLog += string.Format("{0}-->UpdateCtTable{1}", SqlLog != "" ? Environment.NewLine : "", CommandToString(this, tbCopy, sqlBulk));

                if (Qconn.State == ConnectionState.Closed)
                    Qconn.Open();

                // The delete runs first so the copied rows are not duplicated alongside the old
                // ones.
                var errDel = cmdDel.ExecuteNonQuery();

                sqlBulk.WriteToServer(tbCopy);
                sqlTran.Commit();
                SqlConnection.ClearPool(Qconn);
                QConnectStatus[nIndexConnect] = 0;
            }
            catch (SqlException ex) //DbException
            {
                // The broken connection is closed and replaced in its slot by a fresh one. A
                // failure to reopen it is ignored; later calls still work because they open any
                // closed connection before use.
                if (sqlTran != null)
                    sqlTran.Rollback();
                SqlConnection.ClearPool(Qconn);
                if (Qconn != null)
                    Qconn.Close();
                QConnection[nIndexConnect] = Qconn = new SqlConnection(ConnectionString);
                QConnectStatus[nIndexConnect] = 0;
                nRetVal = -1;
                try { Qconn.Open(); }
                catch (SqlException) { }
                MessageBoxResult dr = MessageBox.Show(ex.ToString(), SysEnv.MsgTitle, MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
            }
            catch (System.Exception ex)
            {
                // The mapping string is shown together with the error because a malformed mapping
                // is a common cause of failures other than SqlException.
                MessageBoxResult dr = MessageBox.Show(string.Format("{0}{1}-->strFieldMapping{2}", ex.ToString(),
                Environment.NewLine, strFieldMapping));
                if (sqlTran != null)
                    sqlTran.Rollback();
                SqlConnection.ClearPool(Qconn);
                if (Qconn != null)
                    Qconn.Close();
                QConnection[nIndexConnect] = Qconn = new SqlConnection(ConnectionString);
                Qconn.Open();
                QConnectStatus[nIndexConnect] = 0;
                nRetVal = -1;
                MessageBoxResult dr2 = MessageBox.Show(ex.ToString());
            }


            return nRetVal;
        }

        /// <summary>
        /// UpdateTable2SQL
        /// </summary>
        public int UpdateTable2SQL(string sqlTable, DataTable tbCopy, string strFieldMapping, string strWhere)
        {
            // Does the same delete-then-copy as UpdateCtTable, but the delete condition is
            // strWhere inserted as raw SQL text. A null or empty strWhere becomes 0=1, which
            // matches no rows, so tbCopy is only appended.
            int nRetVal = 0;

            int nIndexConnect = QConnectNext();
            QConnectStatus[nIndexConnect] = 1;
            if (string.IsNullOrEmpty(strWhere))
                strWhere = "0=1";
            SqlConnection Qconn = QConnection[nIndexConnect];
            SqlTransaction sqlTran;
            // If opening the connection or starting the transaction fails, the slot is released
            // and the exception is rethrown, unlike later failures, which return -1.
            try
            {
                if (Qconn == null)
                    Qconn = QConnection[nIndexConnect] = new SqlConnection(ConnectionString);
                if (Qconn.State != ConnectionState.Open)
                    Qconn.Open();
                sqlTran = Qconn.BeginTransaction("UpdateTable");
            }
            catch
            {
                QConnectStatus[nIndexConnect] = 0;
                throw;
            }
            SqlBulkCopy sqlBulk = new SqlBulkCopy(Qconn, SqlBulkCopyOptions.Default, sqlTran);
            SqlCommand cmdDel = new SqlCommand("Delete from " + sqlTable + " where " + strWhere,
                                                Qconn, sqlTran);
            try
            {
                var arrMapping = strFieldMapping.Split(';');
                #region sqlBulk.BatchSize
                sqlBulk.BatchSize = 500;
                #endregion

                #region sqlBulk.DestinationTableName
                sqlBulk.DestinationTableName = sqlTable;
                #endregion

                #region sqlBulk.BulkCopyTimeout
                sqlBulk.BulkCopyTimeout = nTimeOutExecute;
                #endregion

                #region sqlBulk.ColumnMappings.Add(strFieldMapping)
                foreach (var strItem in arrMapping)
                {
                    var arrItem = strItem.Split('=');
                    SqlBulkCopyColumnMapping mapping = sqlBulk.ColumnMappings.Add(arrItem[1].Trim(), arrItem[0].Trim());
                }
                #endregion

                if (Qconn.State == ConnectionState.Closed)
                    Qconn.Open();
                var errDel = cmdDel.ExecuteNonQuery();
                sqlBulk.WriteToServer(tbCopy);
                sqlTran.Commit();
                SqlConnection.ClearPool(Qconn);
                QConnectStatus[nIndexConnect] = 0;
            }
            catch (System.Data.SqlClient.SqlException ex) //DbException
            {
                // sqlTran is certain to be set here, because the setup block either assigned it or
                // rethrew.
                sqlTran.Rollback();
                SqlConnection.ClearPool(Qconn);
                if (Qconn != null)
                    Qconn.Close();
                QConnection[nIndexConnect] = Qconn = new SqlConnection(ConnectionString);
                Qconn.Open();
                QConnectStatus[nIndexConnect] = 0;
                nRetVal = -1;
                MessageBoxResult dr = MessageBox.Show(ex.ToString(), SysEnv.MsgTitle, MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
            }
            catch (System.Exception ex)
            {
                sqlTran.Rollback();
                SqlConnection.ClearPool(Qconn);
                if (Qconn != null)
                    Qconn.Close();
                QConnection[nIndexConnect] = Qconn = new SqlConnection(ConnectionString);
                Qconn.Open();
                QConnectStatus[nIndexConnect] = 0;
                nRetVal = -1;
                MessageBoxResult dr2 = MessageBox.Show(ex.ToString());
            }
            return nRetVal;
        }
        #endregion

        #region Options
        /// <summary>
        /// Keys are lower-cased before lookup. A missing key and a stored null both give "", so
        /// this overload never returns null.
        /// </summary>
        public object GetOption(string OptionName)
        {
            string tmp = OptionName.ToLower();
            object tmp0 = "";
            if (((IDictionary<string, object>)OptionStore).TryGetValue(tmp, out tmp0))
            {
                if (tmp0 == null) { return ""; } else { return tmp0; }
            }
            else { return ""; }

        }
        public object GetOption(string Template, string OptionName)
        {
            string tmp = OptionName.ToLower();
            // Find with two values depends on TemplateOptions.DefaultView being sorted on the
            // template column, then the option name. A matching row's Value is returned unchanged,
            // possibly DBNull. With no match, the lookup falls back to the global option.
            int rowIndex = TemplateOptions.DefaultView.Find(new object[] { Template, tmp });
            if (rowIndex >= 0)
                return TemplateOptions.DefaultView[rowIndex]["Value"];
            else return GetOption(tmp);
        }
        /// <summary>
        /// Thiết lập giá trị cho Option
        /// </summary>
        public void SetOption(string OptionName, object value)
        {
            // The value is stored before the switch, so it is kept even if the m_date side effect
            // throws. For example, a null value fails on ToString, and that error is ignored.
            string tmp = OptionName.ToLower();
            OptionStore[tmp] = value;
            try
            {
                switch (tmp)
                {
                    case "m_date":
                        Session.SetValue(value.ToString().Trim());
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Thêm 1 Option mới hoặc thay đổi giá trị của một Option đã tồn tại
        /// </summary>
        public void AddOption(string OptionName, object value)
        {
            // Same store as SetOption, but with no m_date session update.
            string tmp = OptionName.ToLower();
            OptionStore[tmp] = value;
        }
        public void RemoveOption(string name) //Xoá tham số
        {
            // The name is compared as given, not lower-cased. Since AddOption and SetOption store
            // lower-case keys, pass the lower-case name.
            if (OptionStore.Any(item => item.Key == name))
            {
                OptionStore.Remove(name);
            }
        }
        public void RemoveOption(string[] names) //Xoá tham số
        {
            // Each name is handled separately; names that are not present are skipped.
            foreach (string paran in names)
                if (OptionStore.Any(item => item.Key == paran))
                {
                    OptionStore.Remove(paran);
                }
        }

        #endregion Sessions

        public void UpdateDmdm()
        {
            // Loads the first table returned by the named command from c_Rs and caches it in
            // DmdmInfo.
            SqlCommand cmdSql = c_Rs.GetCommand("ALDARENVoucherExtFiledInfoControl");
            DmdmInfo = this.Service(cmdSql).Tables[0];

            // Setting Sort fails if the result has no DmdmInfo column.
            DmdmInfo.DefaultView.Sort = "DmdmInfo";
        }
        public void UpdatePostInfo()
        {
            // Same pattern as UpdateDmdm, filling DmPostInfo and sorting its view by the
            // DmPostInfo column.
            SqlCommand cmdSql = c_Rs.GetCommand("ALDARENVoucherPostInfo");
            DmPostInfo = this.Service(cmdSql).Tables[0];

            DmPostInfo.DefaultView.Sort = "DmPostInfo";
        }


        public void UpdateCommand(string Language)
        {
            // Rebuilds the command templates for the given language through InitCommandTemplate.
            this.InitCommandTemplate(Language);
        }
    }
}
