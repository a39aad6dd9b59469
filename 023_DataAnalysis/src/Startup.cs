/*
 * Holds the application's startup path and the static database and file helpers that the rest of
 * the program shares. Run fills SysObj over remoting, calls GetConnectInfo to build
 * M_Connect_String from fastdb.xml and the password already stored in _passWord, then shows
 * FormMain modally. Every SQL helper opens its own SqlConnection from M_Connect_String, so
 * GetConnectInfo must succeed before any of them is used. The import and export helpers move data
 * between grids or DataTables and files through save or open dialogs, or from Excel workbooks and
 * XML files into SQL Server tables with SqlBulkCopy.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.CodeDom;
using Microsoft.CSharp;
using System.IO;
using System.Reflection;
using System.Windows.Markup;
using DalnoLio;
using SysLib;
using System.Data;
using System.Data.SqlClient;
using Infragistics.Windows.DataPresenter;
using GarriLio;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics;
using System.Xml.Linq;

namespace DataAnalysis
{
    public enum DbObjectTypes
    {
        TABLE,
        VIEW,
        FUNCTION,
        PROCEDURE,
        TRIGGER
    }

    public class Startup : StartupBase
    {
        /// <summary>
        /// Set only by Run. It stays null until Run has shown the form.
        /// </summary>
        private static FormMain _form = null;

        /// <summary>
        /// Must be assigned before GetConnectInfo, which copies it into the Password part of the
        /// connection string.
        /// </summary>
        public static string _passWord = string.Empty;
        private static string path = string.Empty;

        /// <summary>
        /// M_Connect_String is built by GetConnectInfo and read by every data helper below.
        /// dataSource, initCatalog and userID keep the parts it was built from.
        /// </summary>
        public static string M_Connect_String = string.Empty,
            dataSource = string.Empty,
            initCatalog = string.Empty,
            M_SAVE_LOG = string.Empty,
            userID = string.Empty, strPath = "";
        public static FormMain _Form
        {
            get { return _form; }
        }
        /// <summary>
        /// Returns false without showing anything if the connection info cannot be read or tested.
        /// Otherwise it hides the main window and blocks on FormMain, then closes the main window
        /// when that dialog returns.
        /// </summary>
        public bool Run()
        {

            // SysObj is passed by ref, so it must be filled here before SynchroFile and GetSysVar
            // are called on it.
            RemotingClient.InitClientRemoteObject(ref SysObj);
            SysObj.SynchroFile(".", "EvreDex.Crypto.dll");
            if (GetConnectInfo())
            {
                M_SAVE_LOG = SysObj.GetSysVar("M_SAVE_LOG").ToString().Trim();
                Application.Current.MainWindow.Hide();

                _form = new FormMain();
                _form.ShowDialog();
                Application.Current.MainWindow.Close();
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Reads fastdb.xml from the folder of the executing assembly. For each Setting named
        /// SqlServerConnectString, it builds the connection string from every Value child whose
        /// Default element is "1". It then opens and closes one test connection. Returns true only
        /// when both steps succeed.
        /// </summary>
        public static bool GetConnectInfo()
        {
            try
            {
                // Cleared first because the loop below appends to it with +=, and this method can
                // be called again.
                M_Connect_String = string.Empty;
                path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                path = System.IO.Path.GetDirectoryName(path);
                XDocument doc = XDocument.Load(path + @"\fastdb.xml");
                XElement root = doc.Element("configuration");
                var nodes = root.Elements("Setting");
                foreach (XElement node in nodes)
                {
                    switch (node.Attribute("name").Value)
                    {
                        case "SqlServerConnectString":
                            var children = node.Elements("Value");
                            foreach (XElement child in children)
                            {
                                if (child.Element("Default").Value == "1")
                                {
                                    dataSource = child.Element("DataSource").Value;
                                    initCatalog = child.Element("InitialCatalog").Value;
                                    userID = child.Element("UserID").Value;
                                    M_Connect_String += "Data Source=" + dataSource;
                                    M_Connect_String += ";Initial Catalog=" + initCatalog;
                                    M_Connect_String += ";User ID=" + userID;
                                    M_Connect_String += ";Password=" + _passWord;
                                    // The 60-second timeout is added unless some part of the
                                    // string already contains "timeout", compared
                                    // case-insensitively.
                                    if (!M_Connect_String.ToLower().Contains("timeout"))
                                        M_Connect_String += ";Connection Timeout=60";
                                }
                            }
                            break;
                    }
                }
                try
                {
                    SqlConnection cnn = new SqlConnection(M_Connect_String);
                    cnn.Open();
                    cnn.Close();
                }
                catch
                {
                    System.Windows.MessageBox.Show("Mật khẩu đăng nhập không đúng!", "Fast Accounting", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs cmd on a new connection. Errors are shown in a message box and not rethrown, so the
        /// caller cannot tell whether the command ran.
        /// </summary>
        public static void ExcuteNonQuery(SqlCommand cmd)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(M_Connect_String))
                {
                    if (conn.State == ConnectionState.Closed) conn.Open();
                    cmd.Connection = conn;
                    // CommandTimeout is in seconds, so this allows 60000 seconds.
                    cmd.CommandTimeout = 60000;

                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Unlike ExcuteNonQuery, this has no catch, so connection and query errors reach the
        /// caller.
        /// </summary>
        public static System.Data.DataTable ExcuteReader(SqlCommand cmd)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            using (SqlConnection cnn = new SqlConnection(M_Connect_String))
            {
                if (cnn.State == ConnectionState.Closed) cnn.Open();
                cmd.Connection = cnn;
                cmd.CommandTimeout = 60000;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                cnn.Close();
            }
            return dt;
        }
        /// <summary>
        /// Assumes grid.DataSource is a DataView. With more than 65536 rows or 256 columns, the
        /// .xls format's limits, only .xlsx is offered. For example, 70000 rows gives the single
        /// Excel 2007 filter.
        /// </summary>
        public static void ExportToExcel(XamDataGrid grid)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            if ((grid.DataSource as System.Data.DataView).Count > 65536 || (grid.DataSource as System.Data.DataView).Table.Columns.Count > 256)
                dlg.Filter = "Excel 2007|*.xlsx";
            else
                dlg.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            dlg.Title = "Save an Image File";
            dlg.ShowDialog();
            // A cancelled dialog leaves FileName empty, so nothing is written. After a save, the
            // file is opened with its associated program.
            if (!string.IsNullOrEmpty(dlg.FileName))
            {
                GridViewExporter excel = new GridViewExporter();
                var stream = File.Open(dlg.FileName, FileMode.Create);
                excel.Export(grid, stream, dlg.FileName);
                stream.Close();
                System.Diagnostics.Process.Start(dlg.FileName);
            }
        }
        public static void ExportToXML(System.Data.DataTable tb)
        {
            Microsoft.Win32.SaveFileDialog sdlg = new Microsoft.Win32.SaveFileDialog();
            sdlg.Filter = "Xml |*.xml";
            sdlg.Title = "Save an Image File";
            sdlg.ShowDialog();
            // Adds a copy because a DataTable can belong to only one DataSet. WriteSchema stores
            // column types so the file can be read back with the same types.
            DataSet ds = new DataSet();
            ds.Tables.Add(tb.Copy());
            if (!string.IsNullOrEmpty(sdlg.FileName))
            {
                ds.WriteXml(sdlg.FileName, XmlWriteMode.WriteSchema);

            }
        }
        /// <summary>
        /// Bulk-inserts the first table of a chosen XML file into the table named in the record's
        /// table_name cell. Any error, including a rethrown bulk-copy failure, ends in the outer
        /// message box.
        /// </summary>
        public static void ImportFromXML(Infragistics.Windows.DataPresenter.DataRecord dr)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog odlg = new Microsoft.Win32.OpenFileDialog();
                odlg.Filter = "xml files|*.xml";
                odlg.Multiselect = false;
                if (odlg.ShowDialog() == true)
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(odlg.FileName);
                    string mess = "";
                    // Lists the target table's columns in ordinal order and leaves out the
                    // identity column, so the server still generates its values.
                    string schemaSrc = "select column_name,data_type from information_schema.columns where table_name LIKE @table_name"
                            + " and COLUMNPROPERTY(object_id(TABLE_NAME), COLUMN_NAME, 'IsIdentity') = 0 order by ordinal_position";
                    SqlCommand schemaCmd = new SqlCommand(schemaSrc);
                    schemaCmd.Parameters.AddWithValue("@table_name", dr.Cells["table_name"].Value.ToString().Trim());
                    DataTable dtSchemaSrc = Startup.ExcuteReaderDataSet(schemaCmd, out mess).Tables[0];
                    SqlConnection cnnSrc = new SqlConnection(M_Connect_String);
                    SqlTransaction transaction;

                    SqlBulkCopy bulkcopy;
                    try
                    {
                        cnnSrc.Open();
                    }
                    catch (Exception eex)
                    {
                        System.Windows.MessageBox.Show(eex.Message);
                    }
                    transaction = cnnSrc.BeginTransaction();


                    bulkcopy = new SqlBulkCopy(cnnSrc, SqlBulkCopyOptions.Default, transaction);

                    bulkcopy.BatchSize = 500;
                    bulkcopy.DestinationTableName = "[" + dr.Cells["table_name"].Value.ToString().Trim() + "]";
                    // Maps only XML columns whose trimmed name matches a non-identity column. For
                    // example, with XML columns id, name and note against a table with identity id
                    // and a name column, only name is copied.
                    foreach (DataColumn column in ds.Tables[0].Columns)
                    {
                        foreach (DataRow row in dtSchemaSrc.Rows)
                        {
                            if (column.ColumnName.Trim().Equals(row["column_name"].ToString().Trim()))
                            {
                                bulkcopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                                break;
                            }
                        }
                    }

                    // All 500-row batches run in one transaction, so a failure rolls back every
                    // batch written so far.
                    try
                    {
                        bulkcopy.WriteToServer(ds.Tables[0]);
                        transaction.Commit();
                    }
                    catch
                    {
                        if (transaction.Connection != null) transaction.Rollback();
                        throw;
                    }
                    finally
                    {
                        bulkcopy.Close();
                        transaction.Dispose();
                        cnnSrc.Close();
                    }
                }

            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// Writes two hex digits per byte with a "0x" prefix. For example, { 0x0A, 0xFF } becomes
        /// "0x0AFF" and an empty array gives "0x". ba must not be null.
        /// </summary>
        public static string ConvertArrayByteToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return "0x" + hex.ToString().ToUpper().Trim();
        }
        /// <summary>
        /// Returns base-table names in alphabetical order, or null. ExcuteReaderDataSet catches its
        /// own errors, so a query that fails before filling gives a DataSet with no tables and null
        /// is returned here.
        /// </summary>
        public static DataTable GetListTable()
        {
            try
            {
                SqlCommand sql = new SqlCommand("SELECT table_name FROM information_schema.tables where table_type like 'BASE TABLE' ORDER BY table_name");
                string mess = "";
                DataSet ds = ExcuteReaderDataSet(sql, out mess);
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0].Copy();
                }
            }
            catch
            { }
            return null;
        }
        /// <summary>
        /// Collects server info messages, such as PRINT output, one per line into message. Errors
        /// are shown rather than thrown, and message stays empty when they occur.
        /// </summary>
        public static DataSet ExcuteReaderDataSet(SqlCommand cmd, out string message)
        {
            DataSet ds = new DataSet();
            message = "";
            try
            {
                string _mess = "";
                using (SqlConnection cnn = new SqlConnection(M_Connect_String))
                {
                    // The handler is attached before Open so it also catches messages raised while
                    // the connection opens.
                    cnn.InfoMessage += new SqlInfoMessageEventHandler(
                        (s, e) =>
                        {
                            _mess = _mess + e.Message + Environment.NewLine;
                        });
                    cmd.CommandTimeout = 60000;
                    if (cnn.State == ConnectionState.Closed) cnn.Open();
                    cmd.Connection = cnn;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);
                    cnn.Close();
                }
                message = _mess;
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.ToString()); }
            return ds;
        }
        /// <summary>
        /// Uses the Jet provider. HDR=Yes takes the first row as column names, and IMEX=1 reads
        /// mixed-type columns as text. Any failure shows the exception and returns null.
        /// </summary>
        public static System.Data.DataTable GetDataFromExcel(string _fileName)
        {
            string _HDR = "Yes";
            string sConnection =
                    "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _fileName +
                    ";Extended Properties=\"Excel 8.0;HDR=" + _HDR + ";IMEX=1\"";
            System.Data.DataTable dt = null;

            // Create Connection to Excel Workbook
            using (System.Data.OleDb.OleDbConnection cnDataSource =
                new System.Data.OleDb.OleDbConnection(sConnection))
            {
                // Open connection
                try
                {
                    cnDataSource.Open();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }

                try
                {
                    //Get Excel Work Sheet Information
                    System.Data.DataTable dtSheet =
                    cnDataSource.GetOleDbSchemaTable(
                            System.Data.OleDb.OleDbSchemaGuid.Tables,
                            new object[] { null, null, null, "TABLE" });



                    // Each pass replaces dt, so the returned table is the one read for the last
                    // schema row. A workbook with no such rows returns null.
                    foreach (DataRow dr in dtSheet.Rows)
                    {
                        string tablename = dr["TABLE_NAME"].ToString();

                        System.Data.OleDb.OleDbCommand selectCommand =
                            new System.Data.OleDb.OleDbCommand("SELECT * FROM [" + tablename + "]", cnDataSource);
                        selectCommand.CommandType = System.Data.CommandType.Text;

                        dt = new System.Data.DataTable(tablename);
                        System.Data.OleDb.OleDbDataAdapter dataAdp =
                            new System.Data.OleDb.OleDbDataAdapter(selectCommand);
                        dataAdp.Fill(dt);

                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Information);
                    cnDataSource.Close();
                    return null;
                }

                cnDataSource.Close();
            }
            return dt;
        }
        /// <summary>
        /// tablename goes into the SQL text and the bulk-copy destination as given, so it must
        /// already be a valid name. Errors are shown, not rethrown, and the connection is closed in
        /// every case.
        /// </summary>
        public static void UploadDataToTable(string tablename, DataTable dtData)
        {
            SqlConnection connection = new SqlConnection(M_Connect_String);
            try
            {
                // WHERE 1 = 0 returns no rows but fills _dt with the table's column list, which is
                // used below for mapping.
                SqlCommand _command = new SqlCommand("SELECT * FROM " + tablename + " WHERE 1 = 0");
                _command.Connection = connection;
                if (connection.State == ConnectionState.Closed) connection.Open();
                DataTable _dt = new DataTable();
                SqlDataAdapter _da = new SqlDataAdapter(_command);
                _da.Fill(_dt);

                SqlCommand cmd = new SqlCommand(); //Define your cmd as sqlCommand        

                cmd.CommandTimeout = 60000;
                if (connection.State == ConnectionState.Closed) connection.Open();
                cmd.Connection = connection;
                SqlBulkCopy objbulk = new SqlBulkCopy(connection);

                objbulk.DestinationTableName = tablename;

                // Only destination columns that dtData also contains, matched by name, are mapped.
                // Other columns in dtData are ignored, and unmapped table columns get their
                // defaults or NULL.
                foreach (DataColumn dc in _dt.Columns)
                {
                    if (dtData.Columns.Contains(dc.ColumnName))
                        objbulk.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                }


                objbulk.WriteToServer(dtData);
                objbulk.Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString());
            }
            finally
            {
                connection.Close();
            }

        }
    }
}
