/*
 * Runs a database command as a BackgroundWorker DoWork handler, then closes its connection and
 * resets the owner's status entry for this step; two filters match dictionary pairs by key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace SysLib
{
    public partial class SysObject : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// 后台连接的执行内容
        /// </summary>
        internal sealed partial class CommandConnectionState
        {
            internal void LoadPagesWork(object sender, DoWorkEventArgs e)
            {
                try
                {
                    int ik = SysDB.iSqlExecute(Command, State.AsyncResult);   
                }
                catch (Exception e1)
                {
                    // The error is only shown, not rethrown, so the cleanup below still runs.
                    MessageBoxResult r = MessageBox.Show("执行存储过程出错" + "!\n" + e1.Message);
                }
                SysDB.Close(Connection);
                // Runs after success or failure alike.
                State.Owner.QConnectStatus[State.Step] = 0;
            }
        }

        internal sealed class CaseKeyFilter
        {
            public string KeyName;

            /// <summary>
            /// Ordinal, case-sensitive comparison; a null KeyName matches only a null key.
            /// </summary>
            internal bool Matches(KeyValuePair<string, object> pair) => pair.Key == KeyName;
        }

        internal sealed class NameKeyFilter
        {
            public string KeyName;

            internal bool Matches(KeyValuePair<string, object> pair) => pair.Key == KeyName;
        }
    }
}
