/*
 * Lets the user pick columns from a related detail table and merges the choices into the caller's
 * table of used columns. On load it finds catalogue rows whose semicolon list in doi_ma contains
 * the current field, fetches dynamicreportDetail rows for the same procedure but another table,
 * takes the first one whose table matches, and parses its browse string into a checkable list. On
 * OK, checked columns missing from tbUsed are added with new positions and unchecked ones are
 * removed. The caller must set tbLstCol, tbUsed, field and parentRow before showing the form.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Microsoft.SqlServer.Server;
namespace GarriLio.SM.FormBrowseDynamic
{
    using System.Data.SqlClient;
    using System.Windows.Controls;
    using Infragistics.Windows.DataPresenter;
    using Infragistics.Windows.DataPresenter.Events;
    using Infragistics.Windows.Editors;
    using DalnoLio;
    using GarviDor;
    using System.Windows.Threading;
    public partial class FrmSelectSubColumn : DalnoLio.Form
    {

        /// <summary>
        /// Its schema is cloned for the pick list, so it must be set before the form loads.
        /// </summary>
        public DataTable tbLstCol = null;
        public DataTable tbUsed = null;
        /// <summary>
        /// Dereferenced in the OK handler; whether it belongs to tbUsed decides how new rows are
        /// positioned.
        /// </summary>
        public DataRowView parentRow = null;
        
        String tableJoin = null;
        /// <summary>
        /// Name of the column being expanded; used in the catalogue filter and stored as col_join
        /// on added rows.
        /// </summary>
        public String field = "";
        /// <summary>
        /// Receives the first newly added field name, if it was still empty.
        /// </summary>
        public String fieldResult = "";
        public FrmSelectSubColumn()
        {
            this.InitializeComponent();

            GridMain.Margin = new Thickness(0, 0, 0, -7);
        }
        

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // The four patterns match field as one item of a semicolon list: in the middle, first,
            // last, or alone. For field "ma_kh" they match "a;ma_kh;b", "ma_kh;b", "a;ma_kh" and
            // "ma_kh".
            DataRow[] lstRows = StartupBase.SysObj.DmdmInfo.Select("doi_ma LIKE '%;" + field+  ";%' OR doi_ma LIKE '"+field+ ";%' OR doi_ma LIKE '%;" + field+ "' OR doi_ma LIKE '"+field+"'");
            if (lstRows.Length > 0)
            {

                #region truy vấn tên bảng detail
                // Rows for the same procedure, leaving out the table already being browsed;
                // String.Concat turns each value into a string parameter.
                SqlCommand command1 = new SqlCommand("select * from dynamicreportDetail where [procedure] LIKE @procedure AND ten_bang NOT LIKE @ten_bang");
                command1.Parameters.AddWithValue("@procedure", String.Concat(FormBrowseDynamic.procedure));
                command1.Parameters.AddWithValue("@ten_bang", String.Concat(FormBrowseDynamic.ten_bang));
                System.Data.DataTable detail = DalnoLio.Sql.ExcuteReader(command1).Tables[0];

                if (detail.Rows.Count > 0)
                {
                    DataRow selectedRow = null;
                    // Keeps only the first detail row, in query order, whose trimmed ten_bang
                    // equals the trimmed ma_dm of any catalogue row.
                    foreach (DataRow row1 in detail.Rows)
                    {
                        foreach (DataRow row2 in lstRows)
                        {
                            if( row1["ten_bang"].ToString().Trim().Equals(row2["ma_dm"].ToString().Trim()))
                            {
                                selectedRow = row1; break;
                            }
                        }
                        if (selectedRow!= null)
                        {
                            break;
                        }
                    }
                    
                    if (selectedRow != null)
                    {
                        tableJoin = selectedRow["ten_bang"].ToString();

                        // Clone copies only the schema, so the list starts empty with tbLstCol's
                        // columns.
                        DataTable tbListJoinCol = tbLstCol.Clone();
                        String[] dtArray = null;
                        // M_LAN "V" selects the vbrowse layout; any other value falls back to
                        // ebrowse.
                        if (StartupBase.M_LAN == "V")
                            dtArray = selectedRow["vbrowse"].ToString().Split(';');
                        else dtArray = selectedRow["ebrowse"].ToString().Split(';');
                        // Each semicolon segment becomes one row. For "ma_vt:100:h=Item" column 0
                        // gets "ma_vt", column 1 gets "Item" and column 2 the whole segment; the
                        // width token and any other token are ignored.
                        for (int i = 0; i < dtArray.Length; i++)
                        {
                            String vrow = dtArray[i];
                            String[] dtArray1 = vrow.Split(':');
                            DataRow r = tbListJoinCol.NewRow();
                            for (int j = 0; j < dtArray1.Length; j++)
                            {
                                if (j == 0)
                                {
                                    r[0] = dtArray1[j];                                              
                                    // Split always returns at least one part, so every row gets 0
                                    // in column 4 before the used check below.
                                    r[4] = 0;
                                }
                                else
                                {
                                    if (r == null) continue;
                                    String[] dtArray2 = dtArray1[j].Split('=');
                                    if (dtArray2.Length == 2 && dtArray2[0].ToLower().Equals("h"))
                                        r[1] = dtArray2[1];
                                }
                            }
                            r[2] = vrow;
                            r[5] = selectedRow["key_join"];
                            r[7] = selectedRow["col_pair"];

                            // A column counts as already chosen when tbUsed has a row with the
                            // same field and this form's field as col_join; that row starts
                            // checked.
                            DataRow[] lsUsedListExitColRows = tbUsed.Select("field LIKE '" + r[0].ToString() + "' and col_join LIKE '"+field+"'");
                            if (lsUsedListExitColRows.Length != 0)
                                r["isused"] = 1;

                            tbListJoinCol.Rows.Add(r);
                        }

                        // If no detail row matched, the grid keeps no data source and OK closes
                        // without touching tbUsed.
                        GrdListSubCol.DataSource = tbListJoinCol.DefaultView;
                    }
                }
                #endregion truy vấn tên bảng detail & bảng dynamicreport
            }
        }

        



        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // A null view means the load step found nothing to list.
            DataView dv = GrdListSubCol.DataSource as DataView;
            if (dv == null)
            {
                Close();
                return;
            }
            
            // Parent row inside tbUsed: new columns go right after it. Otherwise they are appended
            // after the highest position.
            if (tbUsed == parentRow.Row.Table)
            {
                int index1 = Convert.ToInt16(parentRow["position"]);
                // Captured before any row is added, so only rows that already followed the parent
                // are moved later.
                DataRow[] selectedRows1 = tbUsed.Select("position > " + index1);
                int j = 1;
                foreach (DataRowView row in dv)
                {
                    if (Convert.ToInt16(row["isused"]) == 1)
                    {
                        // Skips columns that are already in tbUsed, so pressing OK twice adds no
                        // duplicates.
                        DataRow[] selectedRows = tbUsed.Select("field LIKE '" + row[0].ToString() + "' and col_join LIKE '"+field+"'");
                        if (selectedRows.Length == 0)
                        {
                            DataRow r = tbUsed.NewRow();
                            if (String.IsNullOrEmpty(fieldResult))
                                fieldResult = row[0].ToString();
                            // Copies by position: name, label, raw segment, then the new position,
                            // the expanded field, the joined table, and the list row's key_join
                            // (column 5) and col_pair (column 7) values.
                            r[0] = row[0];
                            r[1] = row[1];
                            r[2] = row[2];
                            // With the parent at position 3, two new rows get 4 and 5, and j ends
                            // at 3, the amount each following row is moved.
                            r[3] = index1 + j;
                            r[4] = field;
                            r[5] = tableJoin;
                            r[6] = row[5];
                            r[8] = row[7];
                            tbUsed.Rows.Add(r);
                            j = j + 1;
                        }
                    }
                    else
                    {
                        DataRow[] selectedRows = tbUsed.Select("field LIKE '" + row[0].ToString() + "' and col_join LIKE '" + field + "'");
                        if (selectedRows.Length != 0)
                        {
                            
                            foreach (DataRow r in selectedRows)
                            {
                                // Delete followed by AcceptChanges removes the rows from the
                                // table; AcceptChanges also commits every other pending change in
                                // tbUsed.
                                r.Delete();
                            }
                            tbUsed.AcceptChanges();

                        }
                    }

                }

                foreach (DataRow row in selectedRows1)
                {
                    // Rows removed above are detached and can no longer be written, so they are
                    // skipped.
                    if(row.RowState != DataRowState.Detached)
                        row["position"] = Convert.ToInt32(row["position"]) + j;
                }
            }
            else
            {
                int position = 0;
                foreach (DataRow r in tbUsed.Rows)
                {
                    // Field<int> throws if a position is null or not stored as int; an empty table
                    // leaves position at 0, so the first new row gets 1.
                    int pos1 = r.Field<int>("position");
                    position = Math.Max(position, pos1);
                }

                foreach (DataRowView row in dv)
                {
                    if (Convert.ToInt16(row["isused"]) == 1)
                    {
                        DataRow[] selectedRows = tbUsed.Select("field LIKE '" + row[0].ToString() + "' and col_join LIKE '" + field + "'");
                        if (selectedRows.Length == 0)
                        { 
                            DataRow r = tbUsed.NewRow();
                            if (String.IsNullOrEmpty(fieldResult))
                                fieldResult = row[0].ToString();
                            r[0] = row[0];
                            r[1] = row[1];
                            r[2] = row[2];
                            // Each added row takes the next number after the current maximum, so
                            // the new columns keep the list order at the end.
                            r[3] = position + 1;
                            r[4] = field;
                            r[5] = tableJoin;
                            r[6] = row[5];
                            r[8] = row[7];
                            tbUsed.Rows.Add(r);
                            position = position + 1;
                        }
                    }
                    else
                    {
                        DataRow[] selectedRows = tbUsed.Select("field LIKE '" + row[0].ToString() + "' and col_join LIKE '" + field + "'");
                        if (selectedRows.Length != 0)
                        {

                            // Same removal as in the other branch: unchecking a column drops every
                            // tbUsed row for it under this field.
                            foreach (DataRow r in selectedRows)
                            {
                                r.Delete();
                            }
                                tbUsed.AcceptChanges();

                        }
                    }

                }
            }

            Close();
        }

        
    }
}
