/*
 * Merges two DataTables into a new one by stacking their rows, and removes the rows for one
 * stt_rec key from a DataSet's first two tables. MergeDataTable first collects the distinct
 * name/type pairs of both inputs as columns, then creates one empty row per input row, then fills
 * da1's rows followed by da2's. Exceptions are swallowed throughout, so a failing step leaves
 * cells empty rather than stopping the merge.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DalnoLio;

namespace EInvoice
{
    public partial class EInvoiceBridge : SMPHHD.EInvoiceProcessor
    {
        public static DataTable MergeDataTable(DataTable da1, DataTable da2)
        {
            DataTable temp = new DataTable();
            DataTable columns = new DataTable();
            columns.Clear();
            columns.Columns.Add("name");
            columns.Columns.Add("type");
            foreach (DataColumn dc1 in da1.Columns)
            {
                String name = dc1.ColumnName;
                String type = dc1.DataType.ToString();
                DataRow dr1 = columns.NewRow();
                dr1["name"] = name;
                dr1["type"] = type;
                columns.Rows.Add(dr1);
            }
            foreach (DataColumn dc2 in da2.Columns)
            {
                String name = dc2.ColumnName;
                String type = dc2.DataType.ToString();
                DataRow dr2 = columns.NewRow();
                dr2["name"] = name;
                dr2["type"] = type;
                columns.Rows.Add(dr2);
            }

            DataView view = new DataView(columns);
            // Distinct is taken over the name and type pair together, so a column named alike in
            // both tables but typed differently gives two entries.
            DataTable distinctValues = view.ToTable(true, "name", "type");


            for (Int32 c1 = 0; c1 < distinctValues.Rows.Count; c1++)
            {
                try
                {
                    // For the second entry of such a pair, adding a duplicate column name throws
                    // and is skipped, so the column keeps the entry that came first.
                    temp.Columns.Add(distinctValues.Rows[c1]["name"].ToString(), Type.GetType(distinctValues.Rows[c1]["type"].ToString()));

                }
                catch (Exception)
                {

                }
            }
            // All rows are created up front so both copy passes can write by index. For example,
            // with 3 rows in da1 and 2 in da2, temp gets 5 rows, and da2's row 0 lands in temp row
            // 3.
            for (Int32 c2 = 0; c2 < da1.Rows.Count + da2.Rows.Count; c2++)
            {
                DataRow drtemp = temp.NewRow();
                temp.Rows.Add(drtemp);
            }
            // define datatable 1
            try
            {
                // A single try wraps the whole pass, so one failing assignment ends the copying of
                // every later da1 row.
                for (Int32 r1 = 0; r1 < da1.Rows.Count; r1++)
                {

                    foreach (DataColumn dc1 in da1.Columns)
                    {
                        foreach (DataColumn dctemp in temp.Columns)
                        {
                            if (dc1.ColumnName.Equals(dctemp.ColumnName))
                                temp.Rows[r1][dc1.ColumnName] = da1.Rows[r1][dc1.ColumnName];


                        }

                    }
                }
            }
            catch (Exception)
            {

            }

            try
            {
                for (Int32 r1 = 0; r1 < da2.Rows.Count; r1++)
                {
                    foreach (DataColumn dc1 in da2.Columns)
                    {
                        foreach (DataColumn dctemp in temp.Columns)
                        {
                            if (dc1.ColumnName.Equals(dctemp.ColumnName))
                            {
                                // When the types match, the value is copied as is. Otherwise only
                                // String and Decimal target columns receive it, and cells of other
                                // types stay DBNull.
                                if (dc1.DataType.ToString() == dctemp.DataType.ToString())
                                    temp.Rows[r1 + da1.Rows.Count][dc1.ColumnName] = da2.Rows[r1][dc1.ColumnName];
                                else
                                {
                                    // neu 2 co kieu khac nhau

                                    if (dctemp.DataType.ToString() == "System.String") // neu kieu cot hien tai la string thi convert sang string

                                        temp.Rows[r1 + da1.Rows.Count][dc1.ColumnName] = da2.Rows[r1][dc1.ColumnName].ToString();
                                    else if (dctemp.DataType.ToString() == "System.Decimal")
                                    {
                                        // The raw value is assigned to a Decimal column. If the
                                        // DataRow cannot convert it, the error is ignored and only
                                        // this cell stays empty.
                                        try
                                        {
                                            temp.Rows[r1 + da1.Rows.Count][dc1.ColumnName] = da2.Rows[r1][dc1.ColumnName];
                                        }
                                        catch (Exception)
                                        {

                                        }

                                    }

                                }
                            }
                        }

                    }
                }
            }
            catch (Exception)
            {

            }

            return temp;
        }

        /// <summary>
        /// Removes every row whose stt_rec equals the given key from tables 0 and 1 of the DataSet.
        /// </summary>
        private static void DropRowFromFrame(DataSet ds, String stt_rec)
        {
            try
            {
                // Single quotes are doubled so the key is matched literally inside the filter
                // expression, and a null key is treated as empty.
                String filter = "stt_rec='" + (stt_rec ?? "").Replace("'", "''") + "'";
                if (ds.Tables[0].DefaultView.Count > 0)
                {
                    // Select returns an array, so rows can be removed while looping over it
                    // without changing the collection being enumerated.
                    DataRow[] dr = ds.Tables[0].Select(filter);
                    foreach (DataRow item in dr)
                        ds.Tables[0].Rows.Remove(item);
                }
                if (ds.Tables[1].DefaultView.Count > 0)
                {
                    DataRow[] dr = ds.Tables[1].Select(filter);
                    foreach (DataRow item in dr)
                        ds.Tables[1].Rows.Remove(item);
                }
            }
            catch (Exception ex)
            {
                // Errors, such as the DataSet having fewer than two tables, are logged instead of
                // thrown. Removals already done in table 0 stay.
                GarviDor.ErrorLog.CatchMessage(ex);
            }
        }
    }

}
