/*
 * Runs maintenance work against SQL Server through Startup's connection string and its
 * ExcuteReaderDataSet helper. The tasks are: collecting the statements that move columns from one
 * user-defined type to another, executing scripts batch by batch, backing up procedure and
 * function definitions to .sql files, listing and reading script files, and exporting a
 * field-length XML. BackupProcedures and BackupFunctions pick objects by name and pass each to
 * SaveDefinition. SaveDefinition has SaveScript write GO lines between definitions, the same lines
 * ExcuteNonQuery splits on when getStatus runs a script. Each querying method reassigns the shared
 * cmd field, and getStatus and getGetDatabaseFieldLengthXml report failure through the string
 * fields st and stUploadFile instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Controls;
using System.Xml.Serialization;



namespace DataAnalysis
{
    public class resource
    {

        /// <summary>
        /// Reassigned by each method that runs a query, so it holds only the most recent call's
        /// command.
        /// </summary>
        SqlCommand cmd = null;
        public string er = "";
        public bool stb = true;
        /// <summary>
        /// Set by getStatus to "OK" or to "Fail;Error: " plus the message. er is cleared only on
        /// success.
        /// </summary>
        public string st = "";



        /// <summary>
        /// Stays "OK" until getGetDatabaseFieldLengthXml fails. A later success does not reset it.
        /// </summary>
        public string stUploadFile = "OK";

        /// <summary>
        /// Collects the statements that change every column typed with the user-defined type _udt_o
        /// to _udt_n. Column names come from INFORMATION_SCHEMA.COLUMNS by DOMAIN_NAME. For each
        /// name the stored procedure runs, and every row of every result table it returns is read
        /// from its query column, giving one statement per row.
        /// </summary>
        public DataTable layQuery(string _udt_o, string _udt_n)
        {
            DataTable tablequery = new DataTable("queryTable");
            DataColumn col = new DataColumn("query", typeof(string));
            tablequery.Columns.Add(col);

            // DISTINCT returns each column name once even if several tables use it, so the
            // procedure runs once per name.
            string query = "SELECT DISTINCT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE DOMAIN_NAME = @domain_name";
            cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("@domain_name", SqlDbType.NVarChar)).Value = _udt_o;

            string _er = "";
            string stError = "";
            DataTable _dt = Startup.ExcuteReaderDataSet(cmd, out _er).Tables[0];
            int total_rows = _dt.Rows.Count;
            for (int j = 0; j < total_rows; j++)
            {
                DataSet ds = new DataSet();
                cmd = new SqlCommand("EXEC [dbo].[00_Sua_cot_UDT] @column_name, @old_udt_name, @new_udt_name");
                cmd.Parameters.Add(new SqlParameter("@column_name", SqlDbType.VarChar)).Value = _dt.Rows[j]["COLUMN_NAME"].ToString();
                cmd.Parameters.Add(new SqlParameter("@old_udt_name", SqlDbType.VarChar)).Value = _udt_o;
                cmd.Parameters.Add(new SqlParameter("@new_udt_name", SqlDbType.VarChar)).Value = _udt_n;
                ds = Startup.ExcuteReaderDataSet(cmd, out stError);
                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    DataTable _dataTable = ds.Tables[i];
                    for (int k = 0; k < _dataTable.Rows.Count; k++)
                    {
                        // The GO test trims and upper-cases, so " go " is dropped too. Rows that
                        // are kept keep their original, untrimmed text.
                        if (_dataTable.Rows[k]["query"].ToString().Trim().ToUpper() != "GO")
                        {
                            DataRow row = tablequery.NewRow();
                            row[0] = _dataTable.Rows[k]["query"].ToString();
                            tablequery.Rows.Add(row);
                        }
                    }
                }

            }
            return tablequery;

        }

 

        /// <summary>
        /// Runs the script held in cmd's text and returns "OK" or "Fail;Error: " with the first
        /// failing batch's message, also storing that value in st.
        /// </summary>
        public string getStatus(SqlCommand cmd)
        {
            string message = "";
            ExcuteNonQuery(cmd, out message);
            if (message == "")
            {
                er = "";
                st = "OK";
            }
            else
                st = "Fail;Error: " + message;
            return st;
        }

        public void ExcuteNonQuery(SqlCommand cmd, out string message)

        {
            string _er = "";
            // The text is split only at lines holding GO alone (any case, surrounding spaces
            // ignored), so a GOTO or a name starting with GO stays in its batch. Example:
            // "SELECT 1\nGO\nSELECT 2" gives "SELECT 1\n" and "\nSELECT 2". Blank batches are dropped.
            string[] lCommands = Array.FindAll(Regex.Split(cmd.CommandText, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase), s => !string.IsNullOrWhiteSpace(s));
            // Each batch runs on its own new connection, so batches before a failure stay applied
            // and batches after it never run.
            foreach (var cm in lCommands)
            {
                // The batch command is built from the text alone, so parameters attached to cmd
                // are not passed on.
                var _cmd = new SqlCommand(cm);
                ExcuteNonQuery1(_cmd, out _er);
                if (_er != "")
                    break;
            }
            // Empty when every batch succeeded or when the text held no batches.
            message = _er;
        }

 

        /// <summary>
        /// An empty message means success. Any exception, whether from opening the connection or
        /// running the command, is caught and its Message is returned.
        /// </summary>
        public static void ExcuteNonQuery1(SqlCommand cmd, out string message)
        {
            try
            {
                using (SqlConnection _cnn = new SqlConnection(Startup.M_Connect_String))
                {
                    if (_cnn.State == ConnectionState.Closed)
                        _cnn.Open();
                    cmd.Connection = _cnn;
                    // CommandTimeout is in seconds, so a batch may run up to 60000 seconds before
                    // timing out.
                    cmd.CommandTimeout = 60000;
                    cmd.ExecuteNonQuery();
                    _cnn.Close();
                }
                message = "";
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
        }

        /// <summary>
        /// Writes the stored definition of the named object to name.sql under path. syscomments
        /// holds definitions as text chunks, and ordering by number then colid puts each numbered
        /// group's chunks in sequence for SaveScript.
        /// </summary>
        private void SaveDefinition(string name, string path, DbObjectTypes type)
        {
            DataSet ds = new DataSet();
            string message = "";
            cmd = new SqlCommand("SELECT number, colid, text FROM syscomments WHERE OBJECT_NAME(id) = @name ORDER By number, colid");
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar)).Value = name;
            ds = Startup.ExcuteReaderDataSet(cmd, out message);
            string sql = string.Empty;
            // The name appears in two places, each with its own escaping: quotes are doubled for
            // the string literal and ] is doubled for the bracketed identifier. Example: a'b]
            // becomes 'a''b]' and [a'b]]].
            string nameLiteral = name.Replace("'", "''");
            string nameIdentifier = name.Replace("]", "]]");

            switch (type)
            {
                case DbObjectTypes.PROCEDURE:
                    // type.ToString() yields the enum member name, giving DROP PROCEDURE or DROP
                    // FUNCTION. Any other type leaves the header empty.
                    sql = string.Format("IF EXISTS(SELECT 1 FROM sys.objects WHERE name = '{0}' AND type = 'P')\n DROP {1} [{2}]\n", nameLiteral, type.ToString(), nameIdentifier);
                    break;

                case DbObjectTypes.FUNCTION:
                    sql = string.Format("IF EXISTS(SELECT 1 FROM sys.objects WHERE name = '{0}' AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))\n DROP {1} [{2}]\n", nameLiteral, type.ToString(), nameIdentifier);
                    break;
            }

            // Without definition rows, no file is created or overwritten.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return;

            string filePath = Path.Combine(path, name + ".sql");
            SaveScript(ds.Tables[0].Rows, filePath, sql);
        }

        private void SaveScript(DataRowCollection rows, string path, string dropString)
        {
            try
            {
                // FileMode.Create overwrites an existing file of the same name.
                FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                StreamWriter scriptWriter = new StreamWriter(fileStream);
                string currenNumber = "";
                scriptWriter.Write(dropString);
                foreach (DataRow text in rows)
                {
                    // currenNumber starts empty, so a GO line is written before the first chunk
                    // and again whenever number changes. Chunks sharing a number are joined
                    // directly. Example: rows (1,1,"CREATE PROC p AS") and (1,2," SELECT 1") give
                    // the header, then "\nGO\n", then "CREATE PROC p AS SELECT 1".
                    if(currenNumber!= text["number"].ToString()) scriptWriter.Write("\nGO\n");
                    scriptWriter.Write(text["text"].ToString());                   
                    currenNumber = text["number"].ToString();
                }
                scriptWriter.Close(); fileStream.Close();
            }
            catch (Exception ex)
            {
                // Write errors reach only the debug output, and callers get no indication.
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Backs up the procedures named in the comma-separated procName into StoreProcedure under
        /// Startup.strPath. A blank procName still adds one empty-name parameter, so unlike
        /// BackupFunctions the name filter always applies.
        /// </summary>
        public void BackupProcedures(string procName)
        {
            string pathProcedure = Path.Combine(Startup.strPath, "StoreProcedure");
            Directory.CreateDirectory(pathProcedure); 
            if (!Directory.Exists(pathProcedure))
                return;

            cmd = new SqlCommand();
            cmd.CommandText = "SELECT * FROM sys.objects WHERE type = 'P' AND name in (" + AddNameParameters(cmd, procName) + ") ORDER BY Name";
            DataSet dt = new DataSet();
            string stError = "";
            dt = Startup.ExcuteReaderDataSet(cmd, out stError);
            if (dt.Tables.Count == 0 || dt.Tables[0].Rows.Count == 0)
                return;
            DataRowCollection rows = dt.Tables[0].Rows;
            foreach (DataRow procedure in rows)
            {
                SaveDefinition(procedure["name"].ToString(), pathProcedure, DbObjectTypes.PROCEDURE);
            }
        }

        public void BackupFunctions(string FuncName)
        {
            string pathFunction = Path.Combine(Startup.strPath, "Functions");
            Directory.CreateDirectory(pathFunction);
            if (!Directory.Exists(pathFunction))
                return;

            cmd = new SqlCommand();
            string query = "SELECT * FROM sys.objects WHERE type in (N'FN', N'IF', N'TF', N'FS', N'FT')";
            // A blank FuncName drops the name filter, so every function is backed up.
            if (!string.IsNullOrEmpty(FuncName.Trim())) query += " AND name in (" + AddNameParameters(cmd, FuncName) + ")";
            query += " ORDER BY Name";
            cmd.CommandText = query;
            DataSet dt = new DataSet();
            string stError = "";
            dt = Startup.ExcuteReaderDataSet(cmd, out stError);
            if (dt.Tables.Count == 0 || dt.Tables[0].Rows.Count == 0)
                return;
            DataRowCollection rows = dt.Tables[0].Rows;           
            foreach (DataRow function in rows)
            {
                SaveDefinition(function["name"].ToString(), pathFunction, DbObjectTypes.FUNCTION);
            }
        }

        private static string AddNameParameters(SqlCommand command, string nameList)
        {
            List<string> placeholders = new List<string>();
            foreach (string item in nameList.Split(','))
            {
                string name = item.Trim();
                if (name.Length > 1 && (name[0] == 'N' || name[0] == 'n') && name[1] == '\'')
                    name = name.Substring(1);
                if (name.Length >= 2 && name[0] == '\'' && name[name.Length - 1] == '\'')
                    name = name.Substring(1, name.Length - 2).Replace("''", "'");
                string parameterName = "@name" + placeholders.Count;
                command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.NVarChar)).Value = name;
                placeholders.Add(parameterName);
            }
            return string.Join(", ", placeholders);
        }

        public string[] GetFileList(string path)
        {
            try
            {
                // Only .sql files directly in path are returned. Any error, such as a missing
                // folder, gives an empty array.
                return Directory.GetFiles(path, "*.sql");
            }
            catch (Exception)
            {
            }
            return new string[0];
        }

        public string GetStreamText(string resourceName)
        {
            string text = "";
            // resourceName is a file path. The whole file is read as UTF-8 unless a byte order
            // mark indicates another encoding.
            using (StreamReader tt = new StreamReader(resourceName))
            {
                text = tt.ReadToEnd();
            }
            return text;
        }

        public void getGetDatabaseFieldLengthXml()
        {
            try
            {
                string stError = "";
                // Two levels up from Startup.strPath. For example, C:\a\b\c gives C:\a.
                string stPath = Path.GetDirectoryName(Path.GetDirectoryName(Startup.strPath));
                string stFile = stPath + @"\DataFieldLength.xml";

                if (!Directory.Exists(stPath)) Directory.CreateDirectory(stPath);
                // The previous file is removed before the query, so it is not kept if the export
                // then throws.
                if (File.Exists(stFile)) File.Delete(stFile);

                cmd = new SqlCommand("EXEC [GetDatabaseFieldLengthXml]");

                DataSet data = Startup.ExcuteReaderDataSet(cmd, out stError);
                // WriteSchema stores the table schema with the data so column types can be
                // restored when the file is read back. On failure the catch stores the whole
                // exception text, including type and stack trace, not only its message.
                data.WriteXml(stFile, XmlWriteMode.WriteSchema);
            }            
            catch (Exception er) { stUploadFile = "Fail;Error: " + er; }

        }


    }
}
