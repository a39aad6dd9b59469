/*
 * Runs the view, edit, add and delete actions for rows of the TT133gltctmMau table, each keyed by
 * mau, page and stt. F2, F3 and F4 store the mode, the chosen row and its view in static fields,
 * then bind Qd15gltctm01F to a one-row copy, so the grid row changes only after OK. The dialog's
 * IsExitsStt check and UpdateStt read those same fields, so they must be set before either runs.
 * Confirmed edits and adds are written with parameterized commands built from the table's schema,
 * and UploadStt renumbers stored records within the current row's mau and page.
 */
using DalnoLio;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace TT133gltctm1
{
    public class StartUp
    {
        /// <summary>
        /// These hold the values from the last F2, F3 or F4 call; F8 leaves them as they were.
        /// </summary>
        public static DataView source = null;
        public static DataRowView currentItem = null;
        public static ZalveMex.ActionTask editMode = ZalveMex.ActionTask.None;
        public static CultureInfo enusCulture = new CultureInfo("en-US");

        /// <summary>
        /// Gives en-US a '.' decimal, ',' group and '-' date separator for GetSqlValue; a failure
        /// here is swallowed and leaves the culture's defaults.
        /// </summary>
        static StartUp()
        {
            try
            {
                enusCulture.NumberFormat.NumberDecimalSeparator = ".";
                enusCulture.NumberFormat.NumberGroupSeparator = ",";
                enusCulture.DateTimeFormat.DateSeparator = "-";
            }
            catch (Exception ex) { }
        }

        public static void F2(SysLib.SysObject sysObj, ZalveMex.ActionTask mode, DataRowView item)
        {
            Qd15gltctm01F frm = new Qd15gltctm01F();
            frm.Title = StartupBase.M_LAN == "V" ? "Xem chi tieu" : "View item";
            editMode = mode;
            currentItem = item;
            source = item.DataView;
            // Clone copies only the schema, so the dialog edits a detached copy and the grid row
            // stays untouched; F2 never reads the copy back.
            DataTable tbl = source.Table.Clone();
            tbl.Rows.Add(item.Row.ItemArray);
            frm.DataContext = tbl.DefaultView[0];
            frm.IsReadOnly = true;
            frm.ShowDialog();
        }

        public static void F3(SysLib.SysObject sysObj, ZalveMex.ActionTask mode, DataRowView item)
        {
            Qd15gltctm01F frm = new Qd15gltctm01F();
            frm.Title = StartupBase.M_LAN == "V" ? "Sua chi tieu" : "Edit item";
            editMode = mode;
            currentItem = item;
            source = item.DataView;
            DataTable tbl = source.Table.Clone();
            tbl.Rows.Add(item.Row.ItemArray);
            frm.DataContext = tbl.DefaultView[0];
            frm.IsReadOnly = false;
            if (frm.ShowDialog() == true)
            {
                // The SET part lists each writable column as name=@cN, where N is the column
                // ordinal; AddRowParameters fills those names from the same copy.
                string updateString = GetUpdateCommandString("TT133gltctmMau", tbl.Columns, tbl.Rows[0]);
                // The key uses the row's stored mau, page and stt from item; UpdateStt moves item's
                // stt along with the stored record when it renumbers.
                updateString += " WHERE mau=@mau AND page=@page AND stt=@stt";
                System.Diagnostics.Debug.WriteLine(updateString);
                var updateCommand = new System.Data.SqlClient.SqlCommand(updateString);
                AddRowParameters(updateCommand, tbl.Columns, tbl.Rows[0]);
                updateCommand.Parameters.AddWithValue("@mau", item["mau"]);
                updateCommand.Parameters.AddWithValue("@page", item["page"]);
                updateCommand.Parameters.AddWithValue("@stt", item["stt"]);
                DalnoLio.Sql.ExcuteNonQuery(updateCommand);
                // The edited values reach the grid row only after the UPDATE has run.
                item.Row.ItemArray = tbl.Rows[0].ItemArray;
            }
            // Runs even when the dialog is cancelled, committing any pending changes across the
            // whole table.
            item.DataView.Table.AcceptChanges();
        }

        public static void F4(SysLib.SysObject sysObj, ZalveMex.ActionTask mode, DataRowView item)
        {
            Qd15gltctm01F frm = new Qd15gltctm01F();
            frm.Title = StartupBase.M_LAN == "V" ? "Them chi tieu" : "Add item";
            if (mode == ZalveMex.ActionTask.New)
            {
                // Defaults are written to item before it is copied, so the dialog shows them and
                // they are saved on OK.
                item["lay_am"] = 0;
                item["bold"] = 0;
                item["in_ck"] = 1;
                item["ket_xuat"] = 1;
                item["cong_no"] = 0;
                item["tien0"] = 0;
                item["tien"] = 0;
                item["taisan"] = 0;
                item["kind"] = 2;
            }
            editMode = mode;
            currentItem = item;
            source = item.DataView;
            DataTable tbl = source.Table.Clone();
            tbl.Rows.Add(item.Row.ItemArray);
            frm.DataContext = tbl.DefaultView[0];
            frm.IsReadOnly = false;
            // On cancel the item is deleted from its view instead of being saved.
            if (frm.ShowDialog() == true)
            {
                // The row is committed locally before the INSERT runs, so a failed INSERT leaves
                // the grid already showing it.
                item.Row.ItemArray = tbl.Rows[0].ItemArray;
                item.DataView.Table.AcceptChanges();
                string insertString = GetInsertCommandString("TT133gltctmMau", tbl.Columns, tbl.Rows[0]);
                var insertCommand = new System.Data.SqlClient.SqlCommand(insertString);
                AddRowParameters(insertCommand, tbl.Columns, tbl.Rows[0]);
                DalnoLio.Sql.ExcuteNonQuery(insertCommand);
            }
            else
                item.Delete();
        }

        public static void F8(SysLib.SysObject sysObj, ZalveMex.ActionTask mode, DataRowView item)
        {
            // No is the default button, and an answer of No stops the delete.
            if (ExMessageBox.Show(1060, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;

            string delString = "DELETE TT133gltctmMau WHERE mau=@mau AND page=@page AND stt=@stt";
            var delCommand = new System.Data.SqlClient.SqlCommand(delString);
            delCommand.Parameters.AddWithValue("@mau", item["mau"]);
            delCommand.Parameters.AddWithValue("@page", item["page"]);
            delCommand.Parameters.AddWithValue("@stt", item["stt"]);
            DalnoLio.Sql.ExcuteNonQuery(delCommand);
            // The local row is removed only after the DELETE with the same key has run.
            item.Delete();
        }

        /// <summary>
        /// Reports a clash when another row in source has the same stt. In Edit mode the edited row
        /// itself is skipped, while New and Copy count every match. For example, with rows 1, 2 and
        /// 3 and row 2 being edited, 2 gives false and 3 gives true. Any other mode never reports a
        /// clash.
        /// </summary>
        public static bool IsExitsStt(decimal stt)
        {
            try
            {
                foreach (DataRowView row in source)
                {
                    decimal rowStt = DalnoLio.Sys.Data.ToDec(row["stt"]);
                    if (rowStt == stt)
                    {
                        if (editMode == ZalveMex.ActionTask.Edit && row != currentItem) return true;
                        if (editMode == ZalveMex.ActionTask.New || editMode == ZalveMex.ActionTask.Copy) return true;
                    }
                }
            }
            catch (Exception ex)
            { }
            // Also reached when enumeration throws, so an error counts as no clash.
            return false;
        }

        /// <summary>
        /// Renumbers rows around a target stt in both the database and source, and returns the
        /// target unchanged. Other modes change nothing.
        /// </summary>
        public static decimal UpdateStt(decimal stt)
        {
            decimal rowStt = 0;
            switch (editMode)
            {
                case ZalveMex.ActionTask.New:
                    // Rows are shifted from the highest stt down, so each target number is free
                    // before a row moves onto it. For example, inserting at 2 among 1, 2 and 3
                    // moves 3 to 4, then 2 to 3, leaving 2 free.
                    foreach (DataRowView row in source.Cast<DataRowView>().OrderByDescending(r => DalnoLio.Sys.Data.ToDec(r["stt"])).ToList())
                    {
                        rowStt = DalnoLio.Sys.Data.ToDec(row["stt"]);
                        if (rowStt >= stt)
                        {
                            UploadStt(rowStt, rowStt + 1);
                            row["stt"] = ++rowStt;
                        }
                    }
                    break;
                case ZalveMex.ActionTask.Edit:
                    decimal currStt = DalnoLio.Sys.Data.ToDec(currentItem["stt"]);
                    // The edited row waits on an unused number while its neighbours shift.
                    decimal freeStt = source.Cast<DataRowView>().Max(r => DalnoLio.Sys.Data.ToDec(r["stt"])) + 1;
                    // For example, moving 2 to 4 among 1 to 5 gives freeStt 6. Stored row 2 goes
                    // to 6, 3 goes to 2, 4 goes to 3, and then 6 goes to 4.
                    UploadStt(currStt, freeStt);
                    if (stt > currStt)
                    {
                        foreach (DataRowView row in source.Cast<DataRowView>().OrderBy(r => DalnoLio.Sys.Data.ToDec(r["stt"])).ToList())
                        {
                            rowStt = DalnoLio.Sys.Data.ToDec(row["stt"]);
                            // The edited row still holds currStt locally, so this range never
                            // includes it.
                            if (rowStt > currStt && rowStt <= stt)
                            {
                                UploadStt(rowStt, rowStt - 1);
                                row["stt"] = --rowStt;
                            }
                        }
                    }
                    else
                    {
                        foreach (DataRowView row in source.Cast<DataRowView>().OrderByDescending(r => DalnoLio.Sys.Data.ToDec(r["stt"])).ToList())
                        {
                            rowStt = DalnoLio.Sys.Data.ToDec(row["stt"]);
                            if (rowStt < currStt && rowStt >= stt)
                            {
                                UploadStt(rowStt, rowStt + 1);
                                row["stt"] = ++rowStt;
                            }
                        }
                    }
                    // When stt equals currStt neither loop matches, so the record simply returns
                    // from freeStt to its old number.
                    UploadStt(freeStt, stt);
                    currentItem["stt"] = stt;
                    break;
            }
            return stt;
        }

        /// <summary>
        /// Moves one stored record's stt. The record is located by currentItem's mau and page, so
        /// currentItem must be set before any call.
        /// </summary>
        public static void UploadStt(decimal oldStt, decimal newStt)
        {
            string updateString = "UPDATE TT133gltctmMau SET stt = @newStt WHERE mau=@mau AND page=@page AND stt=@oldStt";
            var updateCommand = new System.Data.SqlClient.SqlCommand(updateString);
            updateCommand.Parameters.AddWithValue("@newStt", newStt);
            updateCommand.Parameters.AddWithValue("@mau", currentItem["mau"]);
            updateCommand.Parameters.AddWithValue("@page", currentItem["page"]);
            updateCommand.Parameters.AddWithValue("@oldStt", oldStt);
            DalnoLio.Sql.ExcuteNonQuery(updateCommand);
        }

        private static string GetUpdateCommandString(string tableName, DataColumnCollection columns, DataRow row)
        {
            string columnList = "", setList = "";
            // Reads the table's identity columns. The key set on the result lets Rows.Find look
            // each column name up, so those columns are left out of the statement.
            var ds = Sql.ExcuteReader(new System.Data.SqlClient.SqlCommand("SELECT c.Name FROM sys.identity_columns c JOIN sys.Objects o ON c.object_id = o.object_id WHERE o.Name = '" + tableName + "'"));
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                ds.Tables[0].PrimaryKey = new[] { ds.Tables[0].Columns[0] };

            string[] fields = Sql.Schema.GetFieldList(tableName);

            foreach (DataColumn col in columns)
            {
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows.Find(col.ColumnName) != null) continue;
                // Columns of the grid's table that the database table lacks are skipped too.
                if (!fields.Any(x => x == col.ColumnName)) continue;

                columnList = columnList + "," + col.ColumnName;
                setList = setList + "," + col.ColumnName + "=@c" + col.Ordinal;
            }
            // At least one column must qualify: Substring(1) drops the leading comma, and on an
            // empty list it throws ArgumentOutOfRangeException.
            string commandString = string.Format("\nUPDATE {0} SET {1}", tableName, setList.Substring(1));
            return commandString;
        } 

        private static string GetInsertCommandString(string tableName, DataColumnCollection columns, DataRow row)
        {
            string columnList = "", paramList = "";
            var ds = Sql.ExcuteReader(new System.Data.SqlClient.SqlCommand("SELECT c.Name FROM sys.identity_columns c JOIN sys.Objects o ON c.object_id = o.object_id WHERE o.Name = '" + tableName + "'"));
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                ds.Tables[0].PrimaryKey = new[] { ds.Tables[0].Columns[0] };

            string[] fields = Sql.Schema.GetFieldList(tableName);

            foreach (DataColumn col in columns)
            {

                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows.Find(col.ColumnName) != null) continue;
                if (!fields.Any(x => x == col.ColumnName)) continue;

                columnList = columnList + "," + col.ColumnName;
                paramList = paramList + ",@c" + col.Ordinal;
            }
            // Built the same way as the UPDATE, producing for example INSERT INTO t (a,b) VALUES
            // (@c0,@c1).
            string commandString = string.Format("\nINSERT INTO {0} ({1}) VALUES ({2})", tableName, columnList.Substring(1), paramList.Substring(1));
            return commandString;
        }

        private static void AddRowParameters(System.Data.SqlClient.SqlCommand command, DataColumnCollection columns, DataRow row)
        {
            foreach (DataColumn col in columns)
            {
                object value = row[col.ColumnName];
                if (value == null || value is DBNull)
                    value = DBNull.Value;
                else if (col.DataType == typeof(DateTime))
                    value = ((DateTime)value).Date;
                command.Parameters.AddWithValue("@c" + col.Ordinal, value);
            }
        }

        /// <summary>
        /// Formats a value as a SQL literal: NULL for null or DBNull, and dates as 'MMM dd yyyy' in
        /// the adjusted en-US culture.
        /// </summary>
        private static string GetSqlValue(Type colType, object value)
        {
            if (value == null || value is DBNull)
                return "NULL";
            if (colType == typeof(DateTime))
                return "'" + ((DateTime)value).ToString("MMM dd yyyy", enusCulture) + "'";
            else if (colType == typeof(int) || colType == typeof(decimal) || colType == typeof(double))
            {
                // An int is unboxed and widened, and double or decimal go through Convert; 1234.5
                // formats as 1234.5 with no group separator.
                decimal doubleValue = colType == typeof(int) ? (int)value : Convert.ToDecimal(value);
                string retStr = doubleValue.ToString(enusCulture).Trim();
                if (retStr == "")
                    retStr = "0";
                return retStr;
            }
            // Any other type becomes a Unicode literal with quotes doubled, so it's becomes
            // N'it''s'.
            return "N'" + value.ToString().Replace("'", "''") + "'";
        }
    }
}
