/*
 * Builds and runs parameterized INSERT, UPDATE and DELETE statements for a SQL table from a
 * DataRow, choosing each parameter's SqlDbType from a column-metadata table that
 * GetSqlTableFieldList fetches by table name. Each write method loads that metadata first and
 * returns its starting value 1 without running anything when no metadata rows come back. It then
 * walks the row's columns, drops those named in a semicolon-separated exclusion string, adds one
 * parameter per column found in the metadata, and runs the command through com.ExecuteNonQuery. A
 * SqlException from any step is handed to SqlErrorLib.SqlError.FillSqlError, and the method
 * returns whatever ret held at that point. Smaller helpers read a table's current identity value
 * and a column's length, and render a command as readable text.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace ZalsaNex
{
    public class ListFunc
    {
        #region funciones que insertan, actualizan en una tabla de la BBDD un registro (DataRow) paso los parametros correctos.
        /// <summary>
        /// Returns 1 when the table has no metadata or a SqlException is caught; otherwise it
        /// returns the com.ExecuteNonQuery result. The parameters sent depend on the metadata's
        /// SQLTYPE for each column.
        /// </summary>
        public static int inserRowInDataBase(string SqlTableName, DataRow newRow, string NonUpdateColumns)
        {
            int ret = 1;
            try
            {

                string columnName = string.Empty;
                // The literal "{0}" and "{1}" survive this first Format so the second Format
                // further down can fill in the lists; for a table named Clientes this gives
                // "INSERT INTO Clientes ({0}) VALUES ({1})".
                string campos = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", SqlTableName, "{0}", "{1}");
                string columnList = String.Empty;
                string parameterList = string.Empty;
                // An empty exclusion string splits into a single empty entry, which no real column
                // name equals, so no column is excluded.
                string[] arrNonUpdateColumns = NonUpdateColumns.Split(new char[] { ';' });
                bool noUpdate;
                DataTable tColumnInfo = GetSqlTableFieldList(SqlTableName);
                if (tColumnInfo.Rows.Count == 0)
                    return ret;

                SqlCommand command = new SqlCommand();

                //Completamos el newRow con los valores por defecto de la tabla
                ListFunc.SetNotNullValue(ref newRow, tColumnInfo);

                DataRow[] drsColumnInfo = tColumnInfo.AsEnumerable().ToArray();
                // The loop walks every column of the row's DataTable, not only the ones the SQL
                // table has; the metadata lookup below filters them.
                for (int i = 0; i < newRow.ItemArray.Count(); i++)
                {
                    columnName = newRow.Table.Columns[i].ColumnName;
                    noUpdate = false;
                    // Linear scan of the exclusion list that stops at the first name that matches
                    // exactly, with case counting.
                    for (int j = 0; ((noUpdate == false) && (j < arrNonUpdateColumns.Count())); j++)
                        if (columnName == arrNonUpdateColumns[j])
                            noUpdate = true;
                    if (noUpdate == false)
                    {

                        // The insert matches on the metadata's "ColumnName" field, while the
                        // update and delete filter on "Column_name". A column absent from the
                        // metadata is left out of both the column list and the parameter list.
                        DataRow columnInfo = drsColumnInfo.FirstOrDefault(q => q["ColumnName"].ToString() == columnName);
                        //De la tabla de colmnas a actualizar, preguntamos si la columna se encuentra en ella
                        if (columnInfo != null)
                        {
                            String sqlType = columnInfo["SQLTYPE"].ToString().ToUpper();
                            switch (sqlType)
                            {
                                case "TIMESTAMP":
                                    // For TIMESTAMP and DATE, `continue` skips both the parameter
                                    // and the list entries below, so a null date column is left
                                    // out of the INSERT entirely.
                                    if (newRow[columnName] == DBNull.Value || newRow[columnName] == null)
                                        continue;
                                    // TIMESTAMP values are sent as SmallDateTime after passing
                                    // through ConvertFunc.DateToDB. The value goes through a local
                                    // copy because that call takes a ref argument.
                                    SqlParameter paramSmallDateTime = command.Parameters.Add("@" + columnName, System.Data.SqlDbType.SmallDateTime);
                                    DateTime dateT = (DateTime)newRow[columnName];
                                    paramSmallDateTime.Value = ConvertFunc.DateToDB(ref dateT);
                                    break;

                                case "DATE":
                                    if (newRow[columnName] == DBNull.Value || newRow[columnName] == null)
                                        continue;
                                    command.Parameters.Add("@" + columnName, System.Data.SqlDbType.DateTime).Value = (DateTime)newRow[columnName];
                                    break;

                                case "DECIMAL":
                                case "NUMERIC":
                                    // The decimal value is passed as it stands, so DBNull reaches
                                    // the server as a NULL parameter.
                                    command.Parameters.Add("@" + columnName, System.Data.SqlDbType.Decimal).Value = newRow[columnName];
                                    break;

                                default:
                                    // Unlisted types are parsed from the SQLTYPE name and sent as
                                    // text. A DBNull value becomes an empty string in a text
                                    // column and is sent as DBNull in any other.
                                    command.Parameters.Add("@" + columnName, ListFunc.GetSqlDBType(columnInfo["SQLTYPE"].ToString())).Value = newRow[columnName] == DBNull.Value && !sqlType.Contains("CHAR") && !sqlType.Contains("TEXT") ? (object)DBNull.Value : newRow[columnName].ToString();
                                    break;
                            }
                            // Each included column adds a bracketed name and a matching parameter;
                            // columns Id and Nombre give "[Id], [Nombre]" and "@Id, @Nombre".
                            columnList += (String.IsNullOrEmpty(columnList) ? "" : ", ") + "[" + columnName + "]";
                            parameterList += (String.IsNullOrEmpty(parameterList) ? "" : ", ") + "@" + columnName;

                        }
                    }
                }
                // Fills the two placeholders kept from the first Format with the finished lists.
                campos = String.Format(campos, columnList, parameterList);

                command.CommandText = campos;

                ret = com.ExecuteNonQuery(command);
            }
            catch (SqlException ex)
            {
                SqlErrorLib.SqlError.FillSqlError(ex);

            }
            return ret;
        }

        /// <summary>
        /// Insert with no excluded columns.
        /// </summary>
        public static int inserRowInDataBase(string SqlTableName, DataRow newRow)
        {
            return ListFunc.inserRowInDataBase(SqlTableName, newRow, string.Empty);
        }

        /// <summary>
        /// Fuciton que actualiza una columna de la BD a partir de él datarow
        /// </summary>
        /// <param name="SqlTableName">Nombre de la SQLtabla</param>
        /// <param name="SqlTableKey">Nombre de la clave de la tabla sql</param>
        /// <param name="OldRow">DataRow con la informacion anterior (valores de la clave)</param>
        /// <param name="EditRow">DataRow con los valores a actualizar.</param>
        /// <param name="NonUpdateColumns">Cadena con los campos no editables</param>
        /// <returns>El resultado de la ejecución de la sentencia</returns>
        public static int updateRowInDatabaseByKey(string SqlTableName, string SqlTableKey, DataRow OldRow, DataRow EditRow, string NonUpdateColumns)
        {
            // Follows the same pattern as the insert. The SET list comes from EditRow, and the
            // WHERE values come from OldRow for the columns named in SqlTableKey.
            int ret = 1;
            try
            {

                string columnName = string.Empty;
                // Leaves "{0}" in place so that the SET list can be formatted in after the loop.
                string campos = string.Format("update {0} SET {1} ", SqlTableName, "{0}");

                string camposActualizados = string.Empty;
                string[] arrNonUpdateColumns = NonUpdateColumns.Split(new char[] { ';' });
                bool noUpdate;
                DataTable tColumnInfo = GetSqlTableFieldList(SqlTableName);
                if (tColumnInfo.Rows.Count == 0)
                    return ret;
                SqlCommand command = new SqlCommand();
                for (int i = 0; i < EditRow.ItemArray.Count(); i++)
                {
                    columnName = EditRow.Table.Columns[i].ColumnName;
                    noUpdate = false;
                    for (int j = 0; ((noUpdate == false) && (j < arrNonUpdateColumns.Count())); j++)
                        if (columnName == arrNonUpdateColumns[j])
                            noUpdate = true;
                    if (noUpdate == false)
                    {
                        // DataTable.Select with a filter expression built from the column name in
                        // quotes, matched against the metadata's "Column_name" field.
                        DataRow[] drArray = tColumnInfo.Select(String.Format("{0} = '{1}'", "Column_name", columnName));
                        if (drArray.Count() > 0)
                        {
                            // Appends one assignment each pass; after columns A and B the text
                            // holds "[A] = @A , [B] = @B". Only the first pass omits the comma.
                            camposActualizados = String.Format("{0} {1} [{2}] = @{3}", camposActualizados, (String.IsNullOrEmpty(camposActualizados) ? "" : ","), columnName, columnName);
                            string sqlType = drArray[0]["SQLTYPE"].ToString().ToUpper();
                            switch (sqlType)
                            {
                                case "TIMESTAMP":
                                    // Here a TIMESTAMP value is sent as eight-character text in
                                    // yyyyMMdd form, not as SmallDateTime as in the insert. DBNull
                                    // stays DBNull.
                                    command.Parameters.Add("@" + columnName, System.Data.SqlDbType.VarChar, 8).Value = EditRow[columnName] != DBNull.Value ? String.Format("{0:yyyyMMdd}", EditRow[columnName]) : (object)DBNull.Value;
                                    break;

                                case "DATE":
                                    // DATE values go as DateTime, and DBNull is sent as a NULL
                                    // parameter instead of being skipped.
                                    command.Parameters.Add("@" + columnName, System.Data.SqlDbType.DateTime, 8).Value = EditRow[columnName] == DBNull.Value ? DBNull.Value : (object)EditRow[columnName];
                                    break;

                                case "DECIMAL":
                                case "NUMERIC":
                                    command.Parameters.Add("@" + columnName, System.Data.SqlDbType.Decimal).Value = EditRow[columnName];
                                    break;
                                // INT gets its own case here, unlike the insert, where INT goes
                                // through GetSqlDBType in the default branch.
                                case "INT":
                                    command.Parameters.Add("@" + columnName, System.Data.SqlDbType.Int).Value = EditRow[columnName];
                                    break;

                                default:
                                    // Unlisted types go as text. Unlike the insert, DBNull is not
                                    // skipped here and is sent as DBNull.
                                    command.Parameters.Add("@" + columnName, GetSqlDBType(drArray[0]["SQLTYPE"].ToString())).Value = EditRow[columnName] == DBNull.Value ? (object)DBNull.Value : EditRow[columnName].ToString();
                                    break;
                            }
                        }
                    }
                }

                // Puts the finished assignment list into the SET clause.
                campos = String.Format(campos, camposActualizados);
                DataRow[] drArrayKey = null;
                // Key columns are separated by ';'. Each key's parameter name ends in "Old", so a
                // key column that is also being updated keeps @X for its new value and @XOld for
                // its old value without a name clash.
                string[] keyColumns = SqlTableKey.Split(new char[] { ';' });
                campos += " WHERE ";
                for (int i = 0; i < keyColumns.Count(); i++)
                {
                    if (i > 0) campos += " AND ";
                    drArrayKey = tColumnInfo.Select(String.Format("{0} = '{1}'", "Column_name", keyColumns[i]));
                    if (drArrayKey.Count() > 0)
                    {
                        // The WHERE clause uses OldRow values, so the row is still found when its
                        // key is one of the columns being changed.
                        campos = String.Format("{0} [{1}] = @{2}Old", campos, keyColumns[i], keyColumns[i]);

                        switch (drArrayKey[0]["SQLTYPE"].ToString().ToUpper())
                        {
                            case "TIMESTAMP":
                                command.Parameters.Add("@" + keyColumns[i] + "Old", System.Data.SqlDbType.VarChar, 8).Value = OldRow[keyColumns[i]] != DBNull.Value ? String.Format("{0:yyyyMMdd}", OldRow[keyColumns[i]]) : (object)DBNull.Value;
                                break;
                            case "DATE":
                                command.Parameters.Add("@" + keyColumns[i] + "Old", System.Data.SqlDbType.DateTime, 8).Value = OldRow[keyColumns[i]] == DBNull.Value ? DBNull.Value : OldRow[keyColumns[i]];
                                break;
                            case "DECIMAL":
                            case "NUMERIC":
                                command.Parameters.Add("@" + keyColumns[i] + "Old", System.Data.SqlDbType.Decimal).Value = OldRow[keyColumns[i]];
                                break;
                            case "INT":
                                command.Parameters.Add("@" + keyColumns[i] + "Old", System.Data.SqlDbType.Int).Value = OldRow[keyColumns[i]];
                                break;
                            default:
                                command.Parameters.Add("@" + keyColumns[i] + "Old", ListFunc.GetSqlDBType(drArrayKey[0]["SQLTYPE"].ToString())).Value = OldRow[keyColumns[i]];
                                break;
                        }
                    }
                }

                command.CommandText = campos;



                // A key column missing from the metadata adds no condition after its " AND ".
                ret = com.ExecuteNonQuery(command);
            }
            catch (SqlException ex)
            {
                SqlErrorLib.SqlError.FillSqlError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Update with no excluded columns.
        /// </summary>
        public static int updateRowInDatabaseByKey(string SqlTableName, string SqlTableKey, DataRow OldRow, DataRow editRow)
        {
            return updateRowInDatabaseByKey(SqlTableName, SqlTableKey, OldRow, editRow, String.Empty);
        }

        #endregion

        #region funciones que actualizan/borran en una tabla de la BBDD de una/varias columnas a partir de un registro.
        /// <summary>
        /// Fuction que borra una fila de la base de datos apartir de su clave y su datarow.
        /// </summary>
        /// <param name="SqlTableName">Nombre de la tabla</param>
        /// <param name="SqlTableKey">Clave de la linea a borrar</param>
        /// <param name="OldRow">Datarow con los datos originales.</param>
        /// <returns></returns>
        public static int deleteRowInDatabaseByKey(string SqlTableName, string SqlTableKey, DataRow OldRow)
        {

            // Returns 1 when the table has no metadata or a SqlException is caught; otherwise it
            // returns the com.ExecuteNonQuery result.
            int ret = 1;
            try
            {

                SqlCommand command = new SqlCommand();
                DataTable tColumnInfo = GetSqlTableFieldList(SqlTableName);
                if (tColumnInfo.Rows.Count == 0)
                    return ret;
                string[] keyColumns = SqlTableKey.Split(new char[] { ';' });
                // Only key columns found in the metadata contribute conditions, each compared to
                // an OldRow value.
                string campos = string.Format("delete from  {0} WHERE ", SqlTableName);
                for (int i = 0; i < keyColumns.Count(); i++)
                {
                    if (i > 0) campos += " AND ";
                    DataRow[] drArrayKey = tColumnInfo.Select(String.Format("{0} = '{1}'", "Column_name", keyColumns[i]));
                    if (drArrayKey.Count() > 0)
                    {
                        campos = String.Format("{0} [{1}] = @{2}", campos, keyColumns[i], keyColumns[i]);
                        switch (drArrayKey[0]["SQLTYPE"].ToString().ToUpper())
                        {
                            case "TIMESTAMP":
                                // A TIMESTAMP key is sent as eight-character Char text in yyyyMMdd
                                // form, and DBNull is passed on as it is.
                                command.Parameters.Add("@" + keyColumns[i], System.Data.SqlDbType.Char, 8).Value = OldRow[keyColumns[i]] == DBNull.Value ? OldRow[keyColumns[i]] : String.Format("{0:yyyyMMdd}", OldRow[keyColumns[i]]);
                                break;
                            case "DECIMAL":
                            case "NUMERIC":
                                command.Parameters.Add("@" + keyColumns[i], System.Data.SqlDbType.Decimal).Value = OldRow[keyColumns[i]];
                                break;
                            default:
                                // Other key types are sent as the value's text, with the SqlDbType
                                // taken from the metadata's SQLTYPE name.
                                command.Parameters.Add("@" + keyColumns[i], ListFunc.GetSqlDBType(drArrayKey[0]["SQLTYPE"].ToString())).Value = OldRow[keyColumns[i]].ToString();
                                break;
                        }
                    }
                }
                command.CommandText = campos;

                ret = com.ExecuteNonQuery(command);
            }
            catch (SqlException ex)
            {
                SqlErrorLib.SqlError.FillSqlError(ex);
            }
            return ret;
        }

        #endregion

        /// <summary>
        /// Fucntion que devuelve la inforamción de los campos de la tabla
        /// </summary>
        /// <param name="SqlTable">Tabla sql</param>
        /// <returns></returns>
        public static DataTable GetSqlTableFieldList(string SqlTable)
        {
            // Runs the command named GetSqlTableFieldList with the table name as its only
            // parameter and returns the first result table.
            string SqlQuery = "GetSqlTableFieldList";
            SqlCommand command = com.CreateCommand(SqlQuery);
            // Strips square brackets, so "[dbo].[Pedidos]" is sent as "dbo.Pedidos".
            SqlTable = SqlTable.Replace("[", "").Replace("]", "");
            command.Parameters.Add("@SqlTable", System.Data.SqlDbType.VarChar).Value = SqlTable.Trim();
            DataTable data = new DataTable();
            try
            {
                // When a SqlException is caught, the method returns the new empty DataTable. The
                // write methods read that as "no columns" and return 1.
                data = com.FillDataSet(command).Tables[0];
            }
            catch (SqlException ex)
            {
                SqlErrorLib.SqlError.FillSqlError(ex);
            }
            return data;
        }

        /// <summary>
        /// Funtion que retorna el tipo de columna string en SqlDbType
        /// </summary>
        /// <param name="StringSqlType"></param>
        /// <returns></returns>
        public static SqlDbType GetSqlDBType(string StringSqlType)
        {
            // Only the exact lowercase text "timestamp" is mapped to datetime. Any other name is
            // parsed case-insensitively, so "varchar" and "NVARCHAR" both resolve. A name that no
            // SqlDbType member matches makes Enum.Parse throw ArgumentException.
            string columnType = StringSqlType == "timestamp" ? "datetime" : StringSqlType;
            return (System.Data.SqlDbType)Enum.Parse(typeof(System.Data.SqlDbType), columnType, true);
        }

        public static int GetValueIdentityCurrent(string SqlTableName)
        {
            int ret;
            // IDENT_CURRENT returns the last identity value generated for the named table in any
            // session or scope.
            string SqlQuery = "SELECT IDENT_CURRENT(@SqlTable) as Ident";
            SqlCommand command = com.CreateCommand(SqlQuery);
            command.Parameters.Add("@SqlTable", System.Data.SqlDbType.VarChar).Value = SqlTableName;
            DataTable data = new DataTable();
            try
            {
                data = com.FillDataSet(command).Tables[0];

            }
            catch (SqlException ex)
            {
                SqlErrorLib.SqlError.FillSqlError(ex);
            }
            // Reads the single "Ident" cell of the first row as text and turns it into an int with
            // ConvertFunc.StrToInt.
            ret = ConvertFunc.StrToInt(data.Rows[0]["Ident"].ToString());
            return ret;
        }
        public static int GetLengthColumn(DataTable TableFields, string ColumnName)
        {
            // Looks up the column by its "Column_name" field in a metadata table of the shape
            // GetSqlTableFieldList returns.
            System.Data.DataRow[] columnInfo = TableFields.Select(String.Format("{0} = '{1}'", "Column_name", ColumnName));

            int ret = 0;
            // An unknown column gives 0.
            if (columnInfo.Length == 0) return ret;
            // Only the exact uppercase names VARCHAR, CHAR and NVARCHAR use the character length;
            // VARCHAR(50) gives 50. Every other type uses the numeric precision, so DECIMAL(18,2)
            // gives 18.
            if ((columnInfo[0]["SQLTYPE"].ToString() == "VARCHAR") || (columnInfo[0]["SQLTYPE"].ToString() == "CHAR") || (columnInfo[0]["SQLTYPE"].ToString() == "NVARCHAR"))
            {
                ret = ConvertFunc.StrToInt(columnInfo[0]["CHARACTER_MAXIMUM_LENGTH"].ToString());
            }
            else
            {
                ret = ConvertFunc.StrToInt(columnInfo[0]["NUMERIC_PRECISION"].ToString());
            }
            return ret;
        }

        public static void SetNotNullValue(ref DataRow drAlter, DataTable ColumnInfo)
        {
            // Both lists end in ';', and a cell's SQLTYPE must equal an entry exactly, with case
            // counting, for that list to apply.
            string emptyStringTypes =  "SyncDateStart;SyncDateModify" + ';';
            string zeroTypes = "AUTO;AUTORESPUESTA;SYCTIME" + ';';
            try
            {
                for (int i = 0; i < drAlter.ItemArray.Count(); i++)
                {
                    // A cell counts as empty when its text is empty, which covers DBNull as well
                    // as empty strings.
                    if (String.IsNullOrEmpty(drAlter[i].ToString()))
                    {
                        string ColumnName = drAlter.Table.Columns[i].ColumnName;
                        // Matches the row's column name against the trimmed "ColumnName" field of
                        // the metadata; when several rows match, only the first is used.
                        string[] sqlTypes = (from r in ColumnInfo.AsEnumerable()
                                                where r["ColumnName"].ToString().Trim() == ColumnName
                                                select r.Field<string>("SQLTYPE")
                                                ).ToArray();

                        if (sqlTypes.Count() > 0)
                        {
                            string sqlType = sqlTypes.First();
                            // Types in the first list get an empty string and types in the second
                            // list get 0. Every other matched type gets DBNull, so an empty string
                            // in such a column becomes NULL.
                            if (emptyStringTypes.Split(new char[] { ';' }).Contains(sqlType))
                                drAlter[i] = String.Empty;
                            else if (zeroTypes.Split(new char[] { ';' }).Contains(sqlType))
                                drAlter[i] = 0;
                            else
                                drAlter[i] = DBNull.Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {

                // Any exception is handed to GarviDor.msgError.setError and the loop stops there,
                // so later columns keep their original values.
                GarviDor.msgError.setError(e);
            }

        }
        /// <summary>
        /// Renders a command as text, writing two lines per parameter: the name in quotes, then a
        /// SET line with the value. The command text comes last; for a stored procedure it is
        /// followed by a list of name= entries. Parameter types not listed in the switch produce no
        /// lines.
        /// </summary>
        public static string SqlString(SqlCommand cmd)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            string line = "";

            foreach (SqlParameter p in cmd.Parameters)
            {
                if (cmd.CommandType == System.Data.CommandType.StoredProcedure)
                {
                    // For stored procedures, collects a comma-separated list of "@" plus each
                    // ParameterName plus "=", which is appended after the procedure name at the
                    // end.
                    line += (string.IsNullOrEmpty(line) ? "" : ", ") + "@" + p.ParameterName + "=";
                }
                switch (p.SqlDbType)
                {
                    case System.Data.SqlDbType.Char:
                    case System.Data.SqlDbType.NChar:
                    case System.Data.SqlDbType.NVarChar:
                    case System.Data.SqlDbType.VarChar:
                        if (p.Size > 0) builder.AppendFormat("'{0}', ", p.ParameterName, p.SqlDbType, p.Size); else builder.AppendFormat("'{0}', ", p.ParameterName, p.SqlDbType);
                        builder.AppendLine();
                        // Single quotes inside text values are doubled so the SET line stays a
                        // valid quoted literal.
                        builder.AppendFormat("SET {0} = '{1}'", p.ParameterName, p.Value.ToString().Replace("'", "''"));
                        builder.AppendLine();
                        break;
                    case System.Data.SqlDbType.DateTime:
                    case System.Data.SqlDbType.SmallDateTime:
                        builder.AppendFormat("'{0:G}', ", p.ParameterName);
                        builder.AppendLine();
                        builder.AppendFormat("SET {0} = '{1}'", p.ParameterName, p.Value);
                        builder.AppendLine();
                        break;
                    case System.Data.SqlDbType.Bit:
                        builder.AppendFormat("{0}, ", p.ParameterName);
                        builder.AppendLine();
                        // Bit values print as 1 when their text is "true" in any case and as 0 for
                        // anything else.
                        builder.AppendFormat("SET {0} = {1}", p.ParameterName, (p.Value.ToString().ToLower() == "true" ? "1" : "0"));
                        builder.AppendLine();
                        break;
                    case System.Data.SqlDbType.BigInt:
                    case System.Data.SqlDbType.Float:
                    case System.Data.SqlDbType.Int:
                    case System.Data.SqlDbType.Money:
                    case System.Data.SqlDbType.Real:
                    case System.Data.SqlDbType.SmallInt:
                    case System.Data.SqlDbType.SmallMoney:
                    case System.Data.SqlDbType.TinyInt:
                        builder.AppendFormat("'{0}', ", p.ParameterName, p.SqlDbType);
                        builder.AppendLine();
                        // Numeric types print their value unquoted, using the value's default
                        // ToString.
                        builder.AppendFormat("SET {0} = {1}", p.ParameterName, p.Value);
                        builder.AppendLine();
                        break;
                    case System.Data.SqlDbType.Decimal:
                        builder.AppendFormat("'{0}', ", p.ParameterName, ".");
                        builder.AppendLine();
                        builder.AppendFormat("SET {0} = {1}", p.ParameterName, p.Value);
                        builder.AppendLine();
                        break;
                    case System.Data.SqlDbType.Binary:
                        builder.AppendFormat("'{0}', ", p.ParameterName, "Binario");
                        builder.AppendLine();
                        builder.AppendFormat("SET {0} = {1}", p.ParameterName, p.Value);
                        builder.AppendLine();
                        break;
                }

            }

            // A stored procedure is rendered as its name followed by the collected name= list; any
            // other command type ends with its raw CommandText.
            if (cmd.CommandType == System.Data.CommandType.StoredProcedure)
            {
                builder.Append(String.Format(" {0} {1}", cmd.CommandText, line));
            }
            else
            {
                builder.Append(cmd.CommandText);
            }
            return builder.ToString();
        }

    }

}
