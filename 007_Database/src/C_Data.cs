/*
 * Reads descriptive details about a SQL Server database and runs queries and scripts against it
 * through one static SqlConnection. Every static helper replaces, opens and closes that connection
 * on each call: openConnection adds an Initial Catalog to FrmMain.stringConnection, and
 * CloseConnection runs in a finally block. Calls must therefore not overlap, or one would close
 * another's connection. Get_Data fills an instance's properties through several such queries, some
 * against master and some against the named database. Errors are shown in a message box and reach
 * the caller as null, false or an empty string, never as exceptions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace Database
{
    public class C_Data
    {
        #region /***Thuộc tính***/
        private string _ten;
        private string _sanpham;
        private string _file_mdf;
        private string _file_ldf;
        private string _phienban;
        private string _ngay_ct00;
        private string _size;
        /// <summary>
        /// Each openConnection call assigns a new connection here and CloseConnection disposes it,
        /// so it holds a usable connection only between those two calls.
        /// </summary>
        public static SqlConnection sqlConnection;
        public static int dong;

        public string Ten   //Tên viết tắt
        {
            get { return _ten; }
            set { _ten = value; }
        }

        public string Size   //Dung lượng dữ liệu
        {
            get { return _size; }
            set { _size = value; }
        }

        public string SanPham   //Sản phẩm
        {
            get { return _sanpham; }
            set { _sanpham = value; }
        }

        public string FileMDF   //Vị trí dữ liệu
        {
            get { return _file_mdf; }
            set { _file_mdf = value; }
        }

        public string FileLDF   //Vị trí dữ liệu
        {
            get { return _file_ldf; }
            set { _file_ldf = value; }
        }

        public string PhienBan  //Phiên bản
        {
            get { return _phienban; }
            set { _phienban = value; }
        }

        public string Ngay_CT00 //Ngày ct00
        {
            get { return _ngay_ct00; }
            set { _ngay_ct00 = value; }
        }

        #endregion
        #region /***Contructor***/

        public C_Data()
        {
            // Every property starts as an empty string, so it never reads as null, even when
            // Get_Data was not called.
            _ten = _size = _phienban = _ngay_ct00 = _file_ldf = _file_mdf = _sanpham= "";
            
        }
        #endregion
        #region /***Hàm public***/
        /// <summary>
        /// Builds the same string openConnection uses, without opening anything.
        /// </summary>
        public static string ConnectionString(string _DataInfo)
        {
            var con = FrmMain.stringConnection;
            con += ";Initial Catalog = " + _DataInfo;
            return con;
        }

        public static bool openConnection(string _DataInfo)
        {
            var con = FrmMain.stringConnection;
            con += ";Initial Catalog = " + _DataInfo;
            try
            {
                sqlConnection = new SqlConnection(con);
                sqlConnection.Open();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error!");
                return false;
            }
        }

        /// <summary>
        /// Each getter opens and closes its own connection. The file paths are taken from the first
        /// and second rows of the sys.master_files query, in the order the server returns them.
        /// </summary>
        public void Get_Data(string str_data)
        {
            Ngay_CT00 = GetDateCT00(str_data);
            PhienBan = GetVersion(str_data);
            SanPham = GetSanPham(str_data);
            Size = GetSize(str_data);
            var dt = GetName_Path(str_data);
            FileMDF = dt == null ? "" : dt.Rows[0][0].ToString().Trim();
            FileLDF = dt == null ? "" : dt.Rows[1][0].ToString().Trim();
        }

        #endregion

        /// <summary>
        /// Queries master, so it works for any database on the instance; single quotes in the name
        /// are doubled to keep it inside the string literal.
        /// </summary>
        private DataTable GetName_Path(string str_data)
        {
            string query = string.Format("SELECT physical_name FROM sys.master_files WHERE DB_NAME(database_id) = '{0}'",str_data.Trim().Replace("'", "''"));
            DataTable tb = GetDataTable(query, "master");
            return tb;
        }
        /// <summary>
        /// sys.master_files counts size in 8 KB pages, so 1280 pages gives 1280 * 8 / 1024 = "10.00
        /// MB", with separators following the current culture. When no file matches, the sum is one
        /// NULL row, which becomes an empty string.
        /// </summary>
        private string GetSize(string str_data)
        {
            string query = string.Format("SELECT  sum(size) as Size FROM sys.master_files WHERE DB_NAME(database_id) = '{0}'", str_data.Trim().Replace("'", "''"));
            DataTable tb = GetDataTable(query, "master");
            if (tb != null)
            {
                if (string.IsNullOrEmpty(tb.Rows[0][0].ToString()))
                    return "";
                else
                    return ((double.Parse(tb.Rows[0][0].ToString().Trim()) * 8) / 1024).ToString("N2") + " MB";
            }
            else
                return "";
        }

        /// <summary>
        /// Reads the sysvar value stored under the name M_FAST_VER. If sysvar lacks a value or name
        /// column, the batch selects an empty string instead, so there is still one row to read.
        /// </summary>
        private string GetSanPham(string str_data)
        {
            string query = "";
            query += " If(EXISTS(SELECT * from INFORMATION_SCHEMA.[COLUMNS] WHERE TABLE_NAME = 'sysvar' AND COLUMN_NAME = 'value'))";
            query += " Begin ";
            query += "    If(EXISTS(SELECT * from INFORMATION_SCHEMA.[COLUMNS] WHERE TABLE_NAME = 'sysvar' AND COLUMN_NAME = 'name'))";
            query += "         Begin ";
            query += "             declare @cmd nvarchar(500) ";
            // Running the select through sp_executesql compiles it only when reached; written
            // inline, a missing column would fail compilation of the whole batch.
            query += "             set @cmd = 'select value from sysvar where rtrim(name) = ''M_FAST_VER''' ";
            query += "             exec sp_executesql @cmd ";
            query += "         End ";
            query += "    Else select ''";
            query += " End ";
            query += " Else select N''";
            DataTable tb = GetDataTable(query, str_data);
            // If sysvar has no M_FAST_VER row, GetDataTable returns null for the empty result and
            // this yields "".
            if (tb != null)
                return tb.Rows[0][0].ToString().Trim();
            else
                return "";
        }
        
        /// <summary>
        /// Lay phien ban
        /// </summary>
        /// <param name="str_data"></param>
        /// <returns></returns>
        private string GetVersion(string str_data)
        {
            #region /***const string***/
            string query = "";
            query += " If(EXISTS(SELECT * from INFORMATION_SCHEMA.[COLUMNS] WHERE TABLE_NAME = 'sysvar' AND COLUMN_NAME = 'value'))";
            query += " Begin ";
            query += "    If(EXISTS(SELECT * from INFORMATION_SCHEMA.[COLUMNS] WHERE TABLE_NAME = 'sysvar' AND COLUMN_NAME = 'name'))";
            query += "         Begin ";
            query += "             declare @cmd nvarchar(500) ";
            // Same pattern as GetSanPham, reading the entry named M_DATABASE_VERSION.
            query += "              set @cmd = 'select value from sysvar where rtrim(name) = ''M_DATABASE_VERSION''' ";
            query += "             exec sp_executesql @cmd ";
            query += "         End ";
            query += "    Else select ''";
            query += " End ";
            query += " Else select N''";
            #endregion
            DataTable tb = GetDataTable(query, str_data);
            if (tb != null)
                return tb.Rows[0][0].ToString().Trim();
            else
                return "";
        }

        /// <summary>
        /// Lấy ngày ct00
        /// </summary>
        /// <param name="str_data"></param>
        /// <returns></returns>
        private string GetDateCT00(string str_data)
        {
            string query = "";
            query += " If(EXISTS(SELECT * from INFORMATION_SCHEMA.[COLUMNS] WHERE TABLE_NAME = 'ct00' AND COLUMN_NAME = 'date'))";
            // EXEC defers compiling the select for the same reason as the dynamic SQL in
            // GetSanPham.
            query += "        EXEC ('select Max([date]) from ct00')";
            query += " Else select ''";
            DataTable tb = GetDataTable(query, str_data);
            // Max over an empty ct00 still returns one NULL row, whose text is empty, giving "".
            // Otherwise the value is cast to DateTime and formatted as a two-digit day, a
            // two-digit month and a four-digit year joined by " - ".
            if (tb != null)
                return string.IsNullOrEmpty(tb.Rows[0][0].ToString().Trim()) ? "" : string.Format("{0:dd - MM - yyyy}",(DateTime)tb.Rows[0][0]);
            else
                return "";
        }

        /// <summary>
        /// Hàm truy vấn câu lệnh
        /// </summary>
        /// <param name="query"></param>
        /// <param name="_dataInfo"></param>
        /// <returns></returns>
        public static DataTable GetDataTable(string query, string _dataInfo)
        {
            // An empty result is returned as null, just like a failed connection or a query error.
            // Callers check only for null before reading Rows[0]. The command timeout is 6000
            // seconds.
            if (openConnection(_dataInfo))
            {
                try
                {
                    SqlCommand oCmd = new SqlCommand(query, sqlConnection);
                    oCmd.CommandTimeout = 6000;
                    SqlDataAdapter da = new SqlDataAdapter(oCmd);
                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    if (dt.Rows.Count > 0)
                    {
                        return dt;
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error!");
                    return null;
                }
                finally
                {
                    // Runs on every path, including the returns inside try.
                    CloseConnection();
                }
            }
            return null;
        }

        /// <summary>
        /// Hàm truy vấn câu lệnh
        /// </summary>
        /// <param name="query"></param>
        /// <param name="_dataInfo"></param>
        /// <returns></returns>
        public static DataSet GetDataQuery(string query, string _dataInfo)
        {
            // Unlike GetDataTable, this returns the DataSet even when its tables are empty, and it
            // keeps the default SqlCommand timeout of 30 seconds.
            if (openConnection(_dataInfo))
            {
                try
                {
                    if (sqlConnection.State != ConnectionState.Open)
                        openConnection(_dataInfo);
                    SqlCommand oCmd = new SqlCommand(query, sqlConnection);
                    SqlDataAdapter da = new SqlDataAdapter(oCmd);
                    DataSet dt = new DataSet();
                    da.Fill(dt);
                    return dt;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error!");
                    return null;
                }
                finally
                {
                    CloseConnection();
                }
                
            }
            return null;
        }

        public static void CloseConnection()
        {
            // Needs sqlConnection to have been assigned by openConnection.
            sqlConnection.Close();
            sqlConnection.Dispose();
        }

        /// <summary>
        /// Hàm Thực thi
        /// </summary>
        /// <param name="_sqlcmd">câu lệnh</param>
        /// <param name="flag">True - hiển thị thông báo</param>
        /// <param name="_dataInfo">Bộ số liệu</param>
        public static void ThucThi(string _sqlcmd, bool flag, string _dataInfo)
        {
            // GO is a separator for client tools, not T-SQL, so the script is split there. The
            // match is exact: "A\r\nGO\r\nB" gives two batches, while a lowercase go or a GO line
            // ended by a bare "\n" stays inside its batch.
            string[] cmds = _sqlcmd.Split(new string[] { "\r\nGO\r\n" }, StringSplitOptions.None);
            if (openConnection(_dataInfo))
            {
                try
                {
                    // Batches run in order without a transaction. If one fails, the loop stops,
                    // earlier batches stay applied and the success message is skipped.
                    foreach (var item in cmds)
                    {
                        if (item.Trim() != "")
                        {
                            SqlCommand comd = new SqlCommand(item, sqlConnection);
                            comd.CommandTimeout = 6000;
                            comd.ExecuteNonQuery();
                        }
                    }
                    if (flag)
                        MessageBox.Show("Thành công!", "Thong bao");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error!");
                }
                finally
                {
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// Hàm cập nhật các trường thay đổi
        /// </summary>
        /// <param name="_field">trường cần đổi</param>
        /// <param name="_size">độ dài trường cần đổi</param>
        /// <param name="_dataInfo">Bộ số liệu</param>
        /// <returns></returns>
        public static DataSet GetFieldChange(string _field, int _size, string _dataInfo)
        {
            // Passes the field name and size to ChangeFieldSize as typed parameters instead of
            // splicing them into the text.
            if (openConnection(_dataInfo))
            {
                try
                {
                    SqlCommand oCmd = new SqlCommand();
                    oCmd.Connection = sqlConnection;
                    oCmd.CommandText = "Exec ChangeFieldSize @field, @size";
                    oCmd.Parameters.Add("@field", SqlDbType.VarChar).Value = _field;
                    oCmd.Parameters.Add("@size", SqlDbType.Int).Value = _size;
                    SqlDataAdapter da = new SqlDataAdapter(oCmd);
                    DataSet dt = new DataSet();
                    da.Fill(dt);
                    return dt;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error!");
                    return null;
                }
                finally
                {
                    CloseConnection();
                }
            }
            return null;
        }
    }
}
