/*
 * Turns SqlDataReader results into DataTables and a DataSet, and fetches one row by key. Each
 * result's columns come from GetSchemaTable; a result with no schema, as from a statement
 * returning no rows, becomes a one-column table holding the affected-row count.
 * DataReaderToDataSet walks the result sets in order with NextResult, so a batch of several
 * statements yields one table per result. GetSqlFieldValue builds a select statement and returns
 * its first row or null.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;


namespace ZalsaNex
{
    public class DataLoader
    {
        private BackgroundWorker loadWorker = new BackgroundWorker();

        public delegate void LoadFinish(object sender, EventArgs e);

        public event LoadFinish FinishEvent;
        public DataLoader()
        {
        }

        /// <summary>
        /// Builds only the column structure of the reader's current result; no rows are read, so
        /// the reader is not advanced.
        /// </summary>
        public static DataTable LoadDataTableStruct(SqlDataReader reader)
        {
            var schemaTable = reader.GetSchemaTable();
            var dt = new DataTable();

            if (schemaTable != null)
            {
                for (int i = 0; i < schemaTable.Rows.Count; i++)
                {
                    DataRow dataRow = schemaTable.Rows[i];//取得對應這column的所有schema資料
                    string columnName = (string)dataRow["ColumnName"];//取得該欄的欄位名稱
                    // Each schema row describes one result column, whose ColumnName and DataType
                    // become the new DataColumn.
                    var column = new DataColumn(columnName, (Type)dataRow["DataType"]);//取得該欄的資料型態
                    dt.Columns.Add(column);
                }
            }
            else
            {  //取不到Schema
               //建立一個虛擬欄位
                var column = new DataColumn("nolabelcolumn");
                dt.Columns.Add(column);

                DataRow dataRow = dt.NewRow();
                // With no schema, the table gets one row whose only cell is RecordsAffected, e.g.
                // 3 after an update of three rows.
                dataRow[0] = reader.RecordsAffected;
                dt.Rows.Add(dataRow);
            }

            return dt;


        }

        public static DataSet DataReaderToDataSet(SqlDataReader reader)
        {
            var ds = new DataSet();
            // The do/while handles the first result before NextResult advances, and stops once no
            // further result set exists.
            do
            {
                var schemaTable = reader.GetSchemaTable();
                var dt = new DataTable();
                if (schemaTable != null)
                {
                    for (int i = 0; i < schemaTable.Rows.Count; i++)
                    {
                        DataRow dataRow = schemaTable.Rows[i];//取得對應這column的所有schema資料
                        string columnName = (string)dataRow["ColumnName"];//取得該欄的欄位名稱
                        var column = new DataColumn(columnName, (Type)dataRow["DataType"]);//取得該欄的資料型態
                        dt.Columns.Add(column);
                    }


                    ds.Tables.Add(dt);

                    while (reader.Read())
                    {
                        var row = dt.NewRow();
                        // Values are copied by ordinal, matching the column order built from the
                        // schema rows above.
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[i] = reader[i];
                        dt.Rows.Add(row);
                    }

                }
                else
                {  //取不到Schema
                   //建立一個虛擬欄位
                    var column = new DataColumn("nolabelcolumn");
                    dt.Columns.Add(column);


                    ds.Tables.Add(dt);

                    DataRow dataRow = dt.NewRow();
                    dataRow[0] = reader.RecordsAffected;
                    dt.Rows.Add(dataRow);
                }
            } while (reader.NextResult());

            return ds;
        }



        public static DataRow GetSqlFieldValue(string SqlTable, string Fields, string PrimaryKey, string sValue)
        {
            SqlCommand cmd = new SqlCommand();
            DataTable dt = new DataTable();
            // Table, field and key names are joined into the text as given; only the compared
            // value goes in as a parameter.
            string sel = String.Concat("select ", Fields, " from ", SqlTable, " where ", PrimaryKey, " = @value");
            cmd.CommandText = sel;
            cmd.Parameters.Add("@value", SqlDbType.NChar).Value = sValue;
            try
            {
                dt = cmd.QuerySQL().Tables[0];
            }
            catch (SqlException ex)
            {
                ex.Msg();
            }
            // If the query throws SqlException, dt is still the empty table made above, so the
            // method returns null just as for no match.
            if (dt.Rows.Count == 0) return null;
            return dt.Rows[0];

        }

        public static DataRow GetSqlFieldValue(string SqlTable, string PrimaryKey, string sValue)
        {
            // "*" selects every column of the matching row.
            return GetSqlFieldValue(SqlTable, "*", PrimaryKey, sValue);
        }
    }
}
