/*
 * Edits an XML message file in a grid and keeps a copy of it in the SQL Server dmfile table. The
 * constructor loads the LanguageDictionary table and then reads the file into the DataSet; the
 * first table of that DataSet is the grid's source. Saving (on OK or when closing) commits the
 * pending grid edit before writing the DataSet back to file_name. OK then stores the written
 * file's bytes and hash in dmfile, and RollBack overwrites the local file with the stored bytes
 * and reloads the grid. F9 fills the active row's ecaption from the dictionary, falling back to an
 * online translation.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using DalnoLio.ControlLib;
using GarviDor;
using System.Data.SqlClient;
using DalnoLio;
using System.Text;

namespace ToolEditCommand
{
    public partial class FrmEditMessage : Form
    {
        #region Declaration
        /// <summary>
        /// Holds the XML file's contents; the grid is bound to its first table.
        /// </summary>
        DataSet ds = new DataSet("Form");

        string file_name = string.Empty;

        string M_Connect_String = string.Empty;

        /// <summary>
        /// Lookup table for F9, matched on vcaption with ecaption as the result; if loading fails
        /// it stays a table with no columns.
        /// </summary>
        DataTable tbDictionary = new DataTable();
        #endregion


        public FrmEditMessage(string fileName, string M_Connect_String)
        {
            InitializeComponent();
            try
            {
                file_name = fileName;
                this.M_Connect_String = M_Connect_String;
                // A failure here or in ReadXml is reported but does not stop the window from being
                // built.
                tbDictionary = LoadLanguageDictionary();
                ds.ReadXml(fileName);
                if (ds.Tables.Count > 0)
                { GridData.DataSource = ds.Tables[0].DefaultView; }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Returns every row of LanguageDictionary, or an empty table after showing the error when
        /// the query fails.
        /// </summary>
        public DataTable LoadLanguageDictionary()
        {
            DataTable dt = new DataTable();
            DataSet ds = new DataSet();

            try
            {
                using (SqlConnection cn = new SqlConnection(M_Connect_String))
                {
                    cn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = cn;
                    cmd.CommandText = "SELECT * FROM LanguageDictionary";
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(ds);
                    if(ds.Tables.Count>0) dt = ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return dt;
        }
        #region Save
        #region Closing
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Yes is the default answer; the close is never cancelled, so answering No
                // discards unsaved edits.
                if (MessageBox.Show("Bạn có muốn lưu lại các thay đổi?", "", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    // Commits the cell being edited into the DataTable; without it the last typed
                    // change would be missing from the written file.
                    GridData.ExecuteCommand(DataPresenterCommands.EndEditModeAndAcceptChanges);
                    ds.WriteXml(file_name);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        #endregion

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridData.ExecuteCommand(DataPresenterCommands.EndEditModeAndAcceptChanges);
                // The file is written first because the hash and byte content sent below are read
                // back from this file on disk.
                ds.WriteXml(file_name);

                using (SqlConnection cn = new SqlConnection(M_Connect_String))
                {
                    cn.Open();

                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = cn;
                    cmd.CommandText = "UPDATE [dmfile] SET [hash_code] = @hash_code,[file_contain] = @file_contain,[date_time] = @date_time,[host] = @host WHERE path LIKE @path AND file_name LIKE @file_name;";
                    cmd.CommandText += "INSERT INTO [dmfile]([start_up],[path],[file_name],[hash_code],[file_contain],[is_obfuscator],[date_time],[host]) ";
                    cmd.CommandText += "SELECT 0,@path,@file_name,@hash_code,@file_contain,0,@date_time,@host ";
                    cmd.CommandText += "WHERE NOT EXISTS( SELECT 1 FROM [dmfile] WHERE path LIKE @path AND file_name LIKE @file_name);";

                    // All message files share this fixed path, so only the file name tells their
                    // rows apart.
                    cmd.Parameters.Add("@path", SqlDbType.NVarChar).Value = @".\Lang\Message";
                    cmd.Parameters.Add("@file_name", SqlDbType.NVarChar).Value = Path.GetFileName(file_name);
                    cmd.Parameters.Add("@hash_code", SqlDbType.NVarChar).Value = Sys.Data.GetMD5HashFromFile(file_name);
                    cmd.Parameters.Add("@file_contain", SqlDbType.Image).Value = Sys.Data.ReadAllBytes(file_name);
                    cmd.Parameters.Add("@date_time", SqlDbType.SmallDateTime).Value = DateTime.Now;
                    cmd.Parameters.Add("@host", SqlDbType.NVarChar).Value = System.Environment.MachineName;
                    cmd.ExecuteNonQuery();
                }
                MessageBox.Show("Quá trình hoàn tất!");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        #region RollBack

        private void btnRollBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fetches the stored copy from dmfile by file name and fixed path; when several
                // rows match, the first one is used.
                DataTable dt = new DataTable();
              
                using (SqlConnection cn = new SqlConnection(M_Connect_String))
                {
                    cn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = cn;
                    cmd.CommandText = "SELECT file_contain FROM [dmfile] WHERE file_name LIKE @file_name AND path LIKE @path;";
                    cmd.Parameters.Add("@file_name", SqlDbType.NVarChar).Value = Path.GetFileName(file_name);
                    cmd.Parameters.Add("@path", SqlDbType.NVarChar).Value = @".\Lang\Message";

                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(dt);
                    cn.Close();
                }
                if (dt.Rows.Count == 0)
                {
                    MessageBox.Show("Không tìm thấy file trên server");
                    return;
                }
                // FileMode.Create truncates the existing file so the stored bytes replace it
                // entirely; a null file_contain makes the cast throw, which is reported by the
                // catch.
                FileStream f = new FileStream(file_name, FileMode.Create, FileAccess.ReadWrite);
                byte[] data = (byte[])dt.Rows[0]["file_contain"];
                f.Write(data, 0, data.Length);
                f.Close();
                
                //Load lại
                ds.Clear();
                ds.ReadXml(file_name);
                if (ds.Tables.Count > 0)
                { GridData.DataSource = ds.Tables[0].DefaultView; }
                MessageBox.Show("Quá trình hoàn tất!");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Only F9 with an active data record acts. The vcaption is matched exactly against the
        /// dictionary, and its ecaption is used when a row is found. When nothing matches, or the
        /// Select call throws (for example, when the dictionary has no vcaption column),
        /// TranslateText is asked for a Vietnamese-to-English translation instead.
        /// </summary>
        private void GridData_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F9) return;
            var selectedRecord = GridData.ActiveRecord as DataRecord;
            if (selectedRecord == null) return;
            var krasnoyarsk = string.Empty;
            var vcaption = selectedRecord.Cells["vcaption"].Value.ToString();
            DataRow[] rows = null;
            try
            {
                // Brackets are escaped as [[] so they match literally in the LIKE filter, and
                // single quotes are doubled for the string literal; for example, it's [x] becomes
                // it''s [[]x].
                rows = tbDictionary.Select("vcaption like '" + vcaption.Replace("[", "[[]").Replace("'", "''") + "'");
            }
            catch (Exception)
            {
            }
            if (rows==null)   krasnoyarsk = DalnoLio.ControlLib.ControlFunction.TranslateText(vcaption, "vi|en", Encoding.UTF8);
            else
            {
                if(rows.Length!=0)  krasnoyarsk = rows[0]["ecaption"].ToString();
                else krasnoyarsk = DalnoLio.ControlLib.ControlFunction.TranslateText(vcaption, "vi|en", Encoding.UTF8);
            }
            // The result is written to the record at the active record's index in the grid's
            // top-level Records, in its ecaption cell.
            var x = GridData.Records[selectedRecord.Index] as DataRecord;
            if (x!= null) x.Cells["ecaption"].Value =krasnoyarsk;
        }
        #endregion

    }
}
