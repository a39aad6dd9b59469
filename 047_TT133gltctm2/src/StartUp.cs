/*
 * Opens the item dialog to view, edit, add or delete rows of TT133gltctmMau and writes the changes
 * to the database as SQL text. Each dialog entry point first stores the row's view, the mode and
 * the row in static fields, which IsExitsma_so reads to look for a repeated ma_so. It then binds
 * the dialog to a one-row copy, so edits reach the original row only after the dialog returns
 * true. Update and insert statements are built column by column, skipping identity columns, with
 * each value formatted by GetSqlValue under a fixed en-US culture.
 */
using DalnoLio;
using ZalveMex;
using SysLib;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;


namespace TT133gltctm2
{
    public class StartUp
    {
        /// <summary>
        /// Shared culture for SQL literals, using "." for decimals, "," for grouping and "-" as the
        /// date separator whatever the machine settings are; any failure while setting these is
        /// ignored.
        /// </summary>
        public static CultureInfo enusCulture = new CultureInfo("en-US"); static StartUp()
        {
            try
            {
                enusCulture.NumberFormat.NumberDecimalSeparator = ".";
                enusCulture.NumberFormat.NumberGroupSeparator = ",";
                enusCulture.DateTimeFormat.DateSeparator = "-";
            }catch (Exception) { }
        }
        /// <summary>
        /// Set by F2, F3 and F4 before the dialog opens and read by IsExitsma_so while it is open.
        /// Being static, they hold the state of one dialog at a time.
        /// </summary>
        public static DataView source = null;
        public static ActionTask editMode = ActionTask.DsView;
        public static DataRowView currentItem = null;
        public static ActionTask currActionTask = ActionTask.DsView;
        /// <summary>
        /// Shows the row read-only; nothing is copied back or saved, whatever the dialog returns.
        /// </summary>
        public static void F2(SysObject sysObj, ActionTask mode, DataRowView item)
        {
            Qd15gltctm02F win = new Qd15gltctm02F();
            win.Title = (StartupBase.M_LAN == "V" ? "Xem chi tieu" : "View item");
            source = item.DataView;
            editMode = mode;
            currentItem = item;
            // Clone copies only the schema, so the dialog edits a separate one-row table and the
            // original row stays untouched while it is open.
            DataTable dt = item.DataView.Table.Clone();
            dt.Rows.Add(item.Row.ItemArray);
            win.DataContext = dt.DefaultView[0];
            win.IsReadOnly = true;
            win.ShowDialog();
        }
        public static void F3(SysObject sysObj, ActionTask mode, DataRowView item)
        {
            Qd15gltctm02F win = new Qd15gltctm02F();
            win.Title = (StartupBase.M_LAN == "V" ? "Sua chi tieu" : "Edit item");
            source = item.DataView;
            editMode = mode;
            currentItem = item;
            DataTable dt = item.DataView.Table.Clone();
            dt.Rows.Add(item.Row.ItemArray);
            win.DataContext = dt.DefaultView[0];
            win.IsReadOnly = false;
            // On OK the update runs before the edited values are copied back, so its WHERE keys
            // come from the original row and a changed mau, page or ma_so still matches the stored
            // record.
            if (win.ShowDialog() == true)
            {
                string cmd = GetUpdateCommandString("TT133gltctmMau", dt.Columns, dt.Rows[0]);
                cmd += " WHERE mau=@mau AND page=@page AND ma_so=@ma_so";
                SqlCommand sqlCommand = new SqlCommand(cmd);
                sqlCommand.Parameters.AddWithValue("@mau", item["mau"].ToString());
                sqlCommand.Parameters.AddWithValue("@page", item["page"].ToString());
                sqlCommand.Parameters.AddWithValue("@ma_so", item["ma_so"].ToString());
                Sql.ExcuteNonQuery(sqlCommand);
                item.Row.ItemArray = dt.Rows[0].ItemArray;
            }
            // Runs on OK and on cancel alike, clearing the table's pending changes.
            item.DataView.Table.AcceptChanges();
        }
        public static void F4(SysObject sysObj, ActionTask mode, DataRowView item)
        {
            Qd15gltctm02F win = new Qd15gltctm02F();
            win.Title = (StartupBase.M_LAN == "V" ? "Them chi tieu" : "Add item");
            // The defaults are written into the caller's row before it is copied, so the dialog
            // opens with them. In other modes the row's existing values are used as they are.
            if (mode == ActionTask.DsAdd)
            {
                item["lay_am"] = 1;
                item["bold"] = 0;
                item["in_ck"] = 1;
                item["ket_xuat"] = 1;
                item["cong_tru"] = 1;
                item["cong_no"] = 0;
                item["tien0"] = 0;
                item["tien"] = 0;
                item["taisan"] = 1;
                item["kind"] = 1;
                item["no_co"] = 1;
                item["dau_cuoi"] = 1;
                item["giam_tru"] = 0;
                item["chi_tiet"] = 0;
                item["hien_chi_tiet"] = 0;
                item["chapter"] = 1;
                item["cach_sd"] = 1;
                item["tang_giam"] = 0;
            }
            source = item.DataView;
            editMode = mode;
            currentItem = item;
            DataTable dt = item.DataView.Table.Clone();
            dt.Rows.Add(item.Row.ItemArray);
            win.DataContext = dt.DefaultView[0];
            win.IsReadOnly = false;
            // On OK the values are copied back and inserted; on cancel the row is deleted from its
            // table.
            if (win.ShowDialog() == true)
            {
                item.Row.ItemArray = dt.Rows[0].ItemArray;
                item.DataView.Table.AcceptChanges();       // để ko bị báo sửa khi edit row
                string cmd = GetInsertCommandString("TT133gltctmMau", dt.Columns, dt.Rows[0]);
                Sql.ExcuteNonQuery(new SqlCommand(cmd));
            }
            else
                item.Delete();
        }
        /// <summary>
        /// Asks for confirmation with No as the default answer and stops only on No. Otherwise it
        /// deletes the record keyed by mau, page and ma_so, then deletes the row locally.
        /// </summary>
        public static void F8(SysObject sysObj, ActionTask mode, DataRowView item)
        {           
            if (ExMessageBox.Show(1060, "Có chắc chắn xóa không?", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;

            string cmd = "DELETE TT133gltctmMau WHERE mau=@mau AND page=@page AND ma_so=@ma_so";
            SqlCommand sqlCommand = new SqlCommand(cmd);
            sqlCommand.Parameters.AddWithValue("@mau", item["mau"].ToString());
            sqlCommand.Parameters.AddWithValue("@page", item["page"].ToString());
            sqlCommand.Parameters.AddWithValue("@ma_so", item["ma_so"].ToString());
            Sql.ExcuteNonQuery(sqlCommand);
            item.Delete();
        }
        /// <summary>
        /// Reads the table's identity column names from the SQL Server catalog and makes the first
        /// result column a primary key so that Rows.Find can test each column name. It builds
        /// comma-joined col=value pairs and drops the leading comma with Substring(1). For example,
        /// columns a and b give a leading newline followed by "UPDATE T SET a=1,b=N'x'", and the
        /// caller appends the WHERE clause.
        /// </summary>
        private static string GetUpdateCommandString(string tableName, DataColumnCollection columns, DataRow row)
        {
            string strColumn, strValue;
            strColumn = strValue = "";
            DataSet ds = Sql.ExcuteReader(new SqlCommand("SELECT c.Name FROM sys.identity_columns c JOIN sys.Objects o ON c.object_id = o.object_id WHERE o.Name = '" + tableName + "'"));
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0) ds.Tables[0].PrimaryKey = new DataColumn[] { ds.Tables[0].Columns[0] };

            foreach (DataColumn col in columns)
            {
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows.Find(col.ColumnName) != null) continue;  // Ko UPDATE với cột là IDENTITY
                strColumn = strColumn + "," + col.ColumnName;
                strValue = strValue + "," + col.ColumnName + "=" + GetSqlValue(col.DataType, row[col.ColumnName]);
            }
            return string.Format("\nUPDATE {0} SET {1}", tableName, strValue.Substring(1));
        }
        /// <summary>
        /// Uses the same identity lookup as the update builder and builds matching column and value
        /// lists, leaving skipped identity columns to the database, e.g. "INSERT INTO T (a,b)
        /// VALUES (1,N'x')".
        /// </summary>
        private static string GetInsertCommandString(string tableName, DataColumnCollection columns, DataRow row)
        {
            string strColumn, strValue;
            strColumn = strValue = "";
            DataSet ds = Sql.ExcuteReader(new SqlCommand("SELECT c.Name FROM sys.identity_columns c JOIN sys.Objects o ON c.object_id = o.object_id WHERE o.Name = '" + tableName + "'"));
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0) ds.Tables[0].PrimaryKey = new DataColumn[] { ds.Tables[0].Columns[0] };

            foreach (DataColumn col in columns)
            {
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows.Find(col.ColumnName) != null) continue;  // Ko INSERT với cột là IDENTITY
                strColumn = strColumn + "," + col.ColumnName;
                strValue = strValue + "," + GetSqlValue(col.DataType, row[col.ColumnName]);
            }
            return string.Format("\nINSERT INTO {0} ({1}) VALUES ({2})", tableName, strColumn.Substring(1), strValue.Substring(1));
        }
        /// <summary>
        /// Turns a cell into SQL literal text. Null or DBNull gives NULL, dates are quoted as
        /// abbreviated month, day and year in en-US, and numbers are left unquoted. Anything else
        /// becomes an N-prefixed string with single quotes doubled, so it's becomes N'it''s'.
        /// </summary>
        private static string GetSqlValue(Type colType, object value)
        {
            if (value == null || value is DBNull)
                return "NULL";
            else
            {
                if (colType == typeof(DateTime))
                    return "'" + ((DateTime)value).ToString("MMM dd yyyy", enusCulture) + "'";
                else if (colType == typeof(int) || colType == typeof(decimal) || colType == typeof(double))
                {
                    // int, double and decimal values are all converted to decimal, so they print
                    // with "." and no grouping; a double 2.5 gives 2.5.
                    decimal dec = colType == typeof(int) ? (int)value : colType == typeof(double) ? (decimal)(double)value : (decimal)value;
                    string str = dec.ToString(enusCulture).Trim();
                    if (str == "") str = "0";
                    return str;
                }
                else return "N'" + value.ToString().Replace("'", "''") + "'";
            }
        }
        /// <summary>
        /// Reports whether a row in the current view already uses ma_so. In add or copy mode any
        /// match counts, in update mode only a match on a row other than currentItem counts, and in
        /// other modes nothing does. Stored values are trimmed before the comparison but the
        /// argument is not. Any exception, such as source being null, ends the search and returns
        /// false.
        /// </summary>
        public static bool IsExitsma_so(string ma_so)
        {         
            try
            {
                foreach (DataRowView drv in source)
                {
                    if (drv["ma_so"].ToString().Trim() == ma_so)
                    {
                        if (editMode == ActionTask.DsAdd || editMode == ActionTask.CopyMau) return true;
                        if (editMode == ActionTask.DsUpdate && drv != currentItem) return true;
                    }
                }
            }
            catch (Exception) {; }
            return false;
        }
    }
}
