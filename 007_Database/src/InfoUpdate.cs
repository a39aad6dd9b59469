/*
 * Carries everything one queued stt_rec update needs: the new and old id, the table and column to
 * change, the connection to run on and the panel where errors are written.
 */
using System.Data.SqlClient;
using System.Windows.Controls;

namespace Database
{
    public struct InfoUpdate
    {
        public string NewValue { get; set; }

        public string OldValue { get; set; }

        public string Table { get; set; }

        public string Column { get; set; }

        public SqlConnection Connection { get; set; }

        public StackPanel TaskList { get; set; }

        /// <summary>
        /// The call to this() is needed because a struct's auto-properties must be fully assigned
        /// before their setters can be used in its constructor.
        /// </summary>
        public InfoUpdate(string newValue, string oldVaue, string table, string column, SqlConnection conn, StackPanel taskList)
            : this()
        {
            NewValue = newValue;
            OldValue = oldVaue;
            Table = table;
            Column = column;
            Connection = conn;
            TaskList = taskList;
        }
    }
}
