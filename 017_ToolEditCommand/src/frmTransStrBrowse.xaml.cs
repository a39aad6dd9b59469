/*
 * Translates the display strings of browse definitions and titles in a SQL Server database, using
 * a dictionary table loaded into memory when the window opens. A browse text holds sections
 * separated by '|'. Each section holds entries separated by ';', and each entry holds words
 * separated by ':'; the h= and s= words are looked up by GetECaption and replaced in place. The
 * window can translate one section at a time for preview, or rewrite every stored value across
 * several tables through SyncAllStringBrowse and SyncAllTitleStringBrowse, which list untranslated
 * items in FrmTransStrBrowseResult. All queries share one connection that Loaded opens.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ToolEditCommand;

namespace ToolEditCommand
{
    /// <summary>
    /// Interaction logic for FrmTransStrBrowse.xaml
    /// </summary>
    public partial class FrmTransStrBrowse : DalnoLio.Form
    {
        public FrmTransStrBrowse()
        {
            InitializeComponent();
        }

        #region properties
        /// <summary>
        /// One connection shared by every query in this window; it stays open after GetConnectInfo,
        /// and the Execute methods reopen it only when they find it closed.
        /// </summary>
        SqlConnection sqlConnection = new SqlConnection();
        /// <summary>
        /// Null until Loaded runs, so GetECaption and GetTitleECaption must not be called before
        /// then.
        /// </summary>
        DataSet dsLanguageDictionary;
        SqlCommand cmd = new SqlCommand();

        /// <summary>
        /// Must be set before the window loads, because Loaded opens the connection with it; the
        /// parameterless constructor leaves it empty.
        /// </summary>
        public String strConnectionString = "";
        /// <summary>
        /// When true, Loaded translates every section at once instead of filling the section
        /// picker.
        /// </summary>
        private bool g_IsQuickTrans = false;
        #endregion

        public FrmTransStrBrowse(string M_Connection_String, string EBrowse,bool IsQuickTrans)
        {
            InitializeComponent();

            strConnectionString = M_Connection_String;

            this.txtEbrowse.Text = EBrowse;
            g_IsQuickTrans = IsQuickTrans;
        }

        private void frmTransStrBrowse_Loaded(object sender, RoutedEventArgs e)
        {
            this.GetConnectInfo();

            // The whole dictionary is cached once; GetECaption and GetTitleECaption read Tables[0],
            // and an empty table stands in if this load failed.
            dsLanguageDictionary = ExecuteDataSet("Select * From languagedictionary");
            if (dsLanguageDictionary.Tables.Count == 0)
            {
                DataTable dtEmpty = dsLanguageDictionary.Tables.Add();
                dtEmpty.Columns.Add("vcaption", typeof(string));
                dtEmpty.Columns.Add("ecaption", typeof(string));
            }

            // Quick mode translates each '|' section separately and rejoins them in the same
            // order, so the result has as many sections as the source.
            if (g_IsQuickTrans)
            {
                string[] listEBrowse = this.txtEbrowse.Text.Split(new char[] { '|' });
                for (int i = 0; i < listEBrowse.Length; i++)
                {
                    listEBrowse[i] = TransStringBrowse(listEBrowse[i]);
                }

                this.txtTranEbrowse.Text = string.Join("|", listEBrowse);
            }
            else
            {
                // Otherwise the translated box starts as a copy of the source, and selecting item
                // 0 makes the selection handler show the first section in grdBrowse.
                this.txtTranEbrowse.Text = this.txtEbrowse.Text;
                LoadItemCombo(this.txtEbrowse.Text);
                this.cboStringItem.SelectedValue = 0;
            }
        }

        public void GetConnectInfo()
        {
            // Open throws if the connection is already open, so this is only reached with a new or
            // closed connection.
            sqlConnection.ConnectionString = strConnectionString;
            sqlConnection.Open();
        }

        public void LoadStringBrowse()
        {
            // Parses the whole source text as one section, without splitting on '|'.
            DataTable dt = SplitStringBrowse(this.txtEbrowse.Text);
            this.grdBrowse.DataSource = dt.DefaultView;
        }

        public void LoadItemCombo(string s)
        {
            // One combo entry per '|' section, holding its index: "a|b|c" gives 0, 1 and 2. An
            // empty text still gives the single entry 0.
            string[] arr = s.Split(new char[] { '|' });

            this.cboStringItem.Items.Clear();

            for (int i = 0; i < arr.Length; i++)
            {
                this.cboStringItem.Items.Add(i);
            }
        }

        /// <summary>
        /// Errors are shown in a message box rather than thrown, so callers get an empty DataSet
        /// and check its Tables before use.
        /// </summary>
        public DataSet ExecuteDataSet(String strCommand)
        {
            DataSet ds = new DataSet();
            try
            {
                if (sqlConnection == null)
                {
                    sqlConnection = new SqlConnection();
                    GetConnectInfo();
                }
                else if (sqlConnection.State == ConnectionState.Closed)
                    sqlConnection.Open();
                // A batch of several SELECT statements fills one table per statement, in order;
                // the sync methods rely on this to address results by position in Tables.
                SqlDataAdapter da = new SqlDataAdapter(strCommand, sqlConnection);
                da.Fill(ds);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ExecuteDataSet(): " + ex.ToString());
            }
            return ds;

        }

        /// <summary>
        /// Unlike ExecuteDataSet, this does not catch, so a failed statement throws to the caller's
        /// try block.
        /// </summary>
        public void ExecuteNonQuery(SqlCommand cmd)
        {
            if (sqlConnection == null)
            {
                sqlConnection = new SqlConnection();
                GetConnectInfo();
            }
            else if (sqlConnection.State == ConnectionState.Closed)
                sqlConnection.Open();

            cmd.Connection = sqlConnection;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds a two-column table (Field, Header) with one row per ';' entry of a single
        /// section, for display in the grids.
        /// </summary>
        public DataTable SplitStringBrowse(string strBrowse)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Field", typeof(string));
            dt.Columns.Add("Header", typeof(string));

            //s=sttrec:h=Tieu de|sstrec1:h=Tieu de 2
            string[] arrBrowse = strBrowse.Split(new char[] { ';' });

            foreach (string ss in arrBrowse)
            {
                string value = "";
                string field = "";

                string[] words = ss.Split(new char[] { ':' });

                //Lay chuoi h=?
                value = words.Where(x => x.ToLower().Contains("h=")).FirstOrDefault();
                // Example: the entry "code:h= Name" splits into "code" and "h= Name". The h= word
                // loses its first two characters and is trimmed, giving Header "Name" and Field
                // "code:h=Name". An entry without an h= word gives an empty row, so the row count
                // equals the entry count.
                if (value != null && value.Trim().Length > 0)
                {
                    value = value.Substring(2, value.Length - 2).Trim();
                    field = words[0] + ":h=" + value;
                }
                else
                {
                    value = "";
                    field = "";
                }

                dt.Rows.Add(new string[] { field, value });
            }

            dt = dt.DefaultView.ToTable(false);
            return dt;
        }

        /// <summary>
        /// For each ';' entry, the first ':' word containing h= and the first containing s=,
        /// matched case-insensitively, go through GetECaption, and every occurrence of that word in
        /// the entry is replaced with the result.
        /// </summary>
        public string TransStringBrowse(string strBrowse)
        {
            string[] arrBrowse = strBrowse.Split(new char[] { ';' });

            int index = 0;
            foreach (string ss in arrBrowse)
            {
                //sttrec5:h=[M_VITRI] Diem Nhan;...
                string[] words = ss.Split(new char[] { ':' });

                //Chuyen tieu de
                string value = words.Where(x => x.ToLower().Contains("h=")).FirstOrDefault();
                if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
                {
                    string valueTran = GetECaption(value);
                    // Example: the entry "code:h=Old", with a dictionary row whose vcaption is
                    // "Old" and ecaption is "New", becomes "code:h=New". A word with no dictionary
                    // row comes back unchanged, so the Replace does nothing.
                    arrBrowse[index] = arrBrowse[index].Replace(value, valueTran);
                }

                //Chuyen combo
                value = words.Where(x => x.ToLower().Contains("s=")).FirstOrDefault();
                if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
                {
                    string valueTranCombo = GetECaption(value);
                    arrBrowse[index] = arrBrowse[index].Replace(value, valueTranCombo);
                }
                // index tracks the entry position because the foreach variable cannot be written
                // back into arrBrowse.
                index++;
            }

            strBrowse = string.Join(";", arrBrowse);
            return strBrowse;
        }

        /// <summary>
        /// Works like the one-argument overload, but adds a (tablename, key, entry) row to dt for
        /// each entry that has no h= word. A blank input is returned unchanged and records nothing.
        /// </summary>
        public string TransStringBrowse(string strBrowse, string tablename, string key, ref DataTable dt)
        {
            if (!string.IsNullOrEmpty(strBrowse.Trim()))
            {
                //sttrec5:h=[M_VITRI] Diem Nhan;...
                string[] arrBrowse = strBrowse.Split(new char[] { ';' });

                int index = 0;
                foreach (string ss in arrBrowse)
                {
                    //sttrec5:h=[M_VITRI] Diem Nhan;...
                    string[] words = ss.Split(new char[] { ':' });

                    //Chuyen tieu de
                    string value = words.Where(x => x.ToLower().Contains("h=")).FirstOrDefault();
                    if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
                    {
                        string valueTran = GetECaption(value);
                        arrBrowse[index] = arrBrowse[index].Replace(value, valueTran);
                    }
                    else
                    {
                        // An entry whose h= word only lacks a dictionary match is not recorded
                        // here. An empty entry, such as the one after a trailing ';', is recorded.
                        dt.Rows.Add(tablename, key, ss);
                    }

                    //Chuyen combo
                    value = words.Where(x => x.ToLower().Contains("s=")).FirstOrDefault();
                    if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
                    {
                        string valueTranCombo = GetECaption(value);
                        arrBrowse[index] = arrBrowse[index].Replace(value, valueTranCombo);
                    }
                    index++;
                }

                strBrowse = string.Join(";", arrBrowse);
            }
            return strBrowse;
        }

        /// <summary>
        /// Looks up the whole title. When GetTitleECaption returns "" (no match, or an empty
        /// translation), the title is kept and a (tablename, key, title) row is added to dt.
        /// </summary>
        public string TransTitleStringBrowse(string strBrowse, string tablename, string key, ref DataTable dt)
        {
            if (!string.IsNullOrEmpty(strBrowse.Trim()))
            {
                string valueTran = GetTitleECaption(strBrowse);
                if (!string.IsNullOrEmpty(valueTran))
                {
                    strBrowse = valueTran;
                }
                else
                {
                    dt.Rows.Add(tablename, key, strBrowse);
                }
            }
            return strBrowse;
        }

        /// <summary>
        /// Rewrites every browse column of five tables in place. Each '|' section is translated
        /// with the dt-recording overload, and each row is written back one at a time.
        /// </summary>
        public void SyncAllStringBrowse()
        {
            DataSet ds = ExecuteDataSet("Select menu_id, Ebrowse1, Ebrowse2 From Command; Select ma_dm, field2, full_field2 From dmdm;Select ma_bao_cao, ebrowse1 From dmbusinesscenter where user_id is null;Select ma_imex, ebrowse1 from dmimex;Select ma_imex, ebrowse2 from dmimexct");

            // ExecuteDataSet has already shown the error when the batch failed; fewer than five
            // tables means nothing is updated.
            if (ds.Tables.Count < 5)
                return;

            // These names are pasted into the UPDATE text below, so each must equal the real table
            // name in the matching SELECT.
            ds.Tables[0].TableName = "command";
            ds.Tables[1].TableName = "dmdm";
            ds.Tables[2].TableName = "dmbusinesscenter";
            ds.Tables[3].TableName = "dmimex";
            ds.Tables[4].TableName = "dmimexct";

            DataTable dtField = new DataTable();
            dtField.TableName = "FieldError";
            dtField.Columns.Add("tablename", typeof(string));
            dtField.Columns.Add("key", typeof(string));
            dtField.Columns.Add("field", typeof(string));

            try
            {
                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    // Column 0 is the key selected first in each SELECT, so only columns from 1 on
                    // are translated, one column at a time across all rows.
                    for (int j = 1; j < ds.Tables[i].Columns.Count; j++)
                    {
                        for (int z = 0; z < ds.Tables[i].Rows.Count; z++)
                        {
                            string tablename = ds.Tables[i].TableName;
                            string field = ds.Tables[i].Columns[j].ColumnName;
                            string primary = ds.Tables[i].Columns[0].ColumnName;

                            // A NULL value becomes "", which is why the WHERE clause compares
                            // IsNull(field, '').
                            string valueField = ds.Tables[i].Rows[z][j].ToString();

                            string[] arrField = valueField.Split(new char[] { '|' });

                            for (int y = 0; y < arrField.Length; y++)
                            {
                                arrField[y] = TransStringBrowse(arrField[y], tablename, ds.Tables[i].Rows[z][0].ToString(), ref dtField);
                            }

                            string valueTransField = string.Join("|", arrField);

                            SqlCommand cmd = new SqlCommand();
                            cmd.CommandType = CommandType.Text;

                            // The @oldvalue check makes the UPDATE match no row when the value
                            // changed after it was read. Every row gets an UPDATE, even when the
                            // translation left it unchanged. Example: table dmdm, field field2 and
                            // key ma_dm give "Update dmdm Set field2=@fieldvalue Where
                            // ma_dm=@keyvalue and IsNull(field2, '')=@oldvalue".
                            cmd.CommandText = "Update " + tablename + " Set " + field + "=@fieldvalue Where " + primary + "=@keyvalue and IsNull(" + field + ", '')=@oldvalue";

                            cmd.Parameters.Add("@fieldvalue", SqlDbType.NVarChar).Value = valueTransField;
                            cmd.Parameters.Add("@keyvalue", SqlDbType.VarChar).Value = ds.Tables[i].Rows[z][0].ToString();
                            cmd.Parameters.Add("@oldvalue", SqlDbType.NVarChar).Value = valueField;

                            // Each UPDATE runs as its own command with no transaction. An
                            // exception stops the loop with earlier rows already written, and the
                            // result window is not shown.
                            ExecuteNonQuery(cmd);
                        }
                    }
                }

                // Type 0 makes the result window export under the field file name.
                FrmTransStrBrowseResult frmBrowseResult = new FrmTransStrBrowseResult(0, dtField);
                frmBrowseResult.ShowDialog();

            }
            catch (Exception ex)
            {
                MessageBox.Show("SyncAllStringBrowse() =" + ex.ToString());
            }
        }

        /// <summary>
        /// Resets every caption2/ten2 column from its caption/ten source, then translates each copy
        /// as one whole title. Because the copy is reset first, a repeated run starts again from
        /// the source text.
        /// </summary>
        public void SyncAllTitleStringBrowse()
        {
            try
            {
                string sql = "";
                // A failure here is only shown; the method still goes on to translate whatever the
                // columns hold.
                sql = "Update dmdm Set caption2 = IsNull(caption, '');";
                sql += "Update dmbusinesscenter Set ten2 = IsNull(ten, '');";
                sql += "Update dmimex Set ten2 = IsNull(ten, '');";
                sql += "Update dmimexct Set ten2 = IsNull(ten, '');";
                sql += "Update advfilter3 Set caption2 = IsNull(caption, '') Where available = 1 and showable = 1;";

                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;
                ExecuteNonQuery(cmd);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update ten2 = ten error:" + ex.ToString());
            }

            // advfilter3 has no single key column, so the key is built from three trimmed columns
            // and aliased to the expression text itself. The UPDATE below uses that alias as its
            // key column name, so its WHERE compares the same concatenation with @keyvalue.
            DataSet ds = ExecuteDataSet("Select ma_dm, caption2 From dmdm;Select ma_bao_cao, ten2 From dmbusinesscenter where user_id is null;Select ma_imex, ten2 From dmimex;Select ma_imex, ten2 From dmimexct;select (rtrim(filter_id) + rtrim(table_name) + rtrim(column_id)) as 'rtrim(filter_id) + rtrim(table_name) + rtrim(column_id)', caption2 from advfilter3 where available = 1 and showable = 1");

            if (ds.Tables.Count < 5)
                return;

            ds.Tables[0].TableName = "dmdm";
            ds.Tables[1].TableName = "dmbusinesscenter";
            ds.Tables[2].TableName = "dmimex";
            ds.Tables[3].TableName = "dmimexct";
            ds.Tables[4].TableName = "advfilter3";

            DataTable dtField = new DataTable();
            dtField.TableName = "FieldError";
            dtField.Columns.Add("tablename", typeof(string));
            dtField.Columns.Add("key", typeof(string));
            dtField.Columns.Add("field", typeof(string));

            try
            {
                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    for (int j = 1; j < ds.Tables[i].Columns.Count; j++)
                    {
                        for (int z = 0; z < ds.Tables[i].Rows.Count; z++)
                        {
                            string tablename = ds.Tables[i].TableName;
                            string field = ds.Tables[i].Columns[j].ColumnName;
                            string primary = ds.Tables[i].Columns[0].ColumnName;

                            string valueField = ds.Tables[i].Rows[z][j].ToString();

                            // Titles are looked up whole, not split on '|' or ';' as in the browse
                            // sync.
                            string valueTransField = TransTitleStringBrowse(valueField, tablename, ds.Tables[i].Rows[z][0].ToString(),ref dtField);

                            SqlCommand cmd = new SqlCommand();
                            cmd.CommandType = CommandType.Text;

                            cmd.CommandText = "Update " + tablename + " Set " + field + "=@fieldvalue Where " + primary + "=@keyvalue and IsNull(" + field + ", '')=@oldvalue";

                            cmd.Parameters.Add("@fieldvalue", SqlDbType.NVarChar).Value = valueTransField;
                            cmd.Parameters.Add("@keyvalue", SqlDbType.VarChar).Value = ds.Tables[i].Rows[z][0].ToString();
                            cmd.Parameters.Add("@oldvalue", SqlDbType.NVarChar).Value = valueField;

                            ExecuteNonQuery(cmd);
                        }
                    }
                }

                // Type 1 selects the title file name on export.
                FrmTransStrBrowseResult frmBrowseResult = new FrmTransStrBrowseResult(1, dtField);
                frmBrowseResult.ShowDialog();

            }
            catch (Exception ex)
            {
                MessageBox.Show("SyncAllStringBrowse() =" + ex.ToString());
            }
        }

        /// <summary>
        /// Looks up the text after the first '=' of a word such as "h=Old", trimmed and with quotes
        /// doubled for the DataTable.Select filter. Returns the prefix, '=' and the trimmed
        /// translation. Callers pass only words containing h= or s=, so words[1] exists.
        /// </summary>
        public string GetECaption(string vCaption)
        {
            string ecaption = string.Empty;
            string[] words = vCaption.Split(new char[] { '=' });
            DataRow[] rows = this.dsLanguageDictionary.Tables[0].Select("vcaption = '" + words[1].Trim().Replace("'", "''") + "'");
            if (rows.Length > 0)
            {
                ecaption = rows[0]["ecaption"].ToString().Trim();
                // A translation that itself holds '=' keeps only the part between its first and
                // second '=', then drops the [M_MA_NT] and [M_MA_NT0] tokens. Example: "h=Old"
                // with ecaption "h=New [M_MA_NT]" gives "New " and returns "h=New".
                if (ecaption.Contains("="))
                {
                    ecaption = ecaption.Split(new char[] { '=' })[1];
                    if (ecaption.Trim().Contains("[M_MA_NT]"))
                    {
                        ecaption = ecaption.Replace("[M_MA_NT]", "");
                    }

                    if (ecaption.Trim().Contains("[M_MA_NT0]"))
                    {
                        ecaption = ecaption.Replace("[M_MA_NT0]", "");
                    }
                }

                return words[0] + "=" + ecaption.Trim();
            }
            else
            {
                // A miss returns the word unchanged, so callers can always Replace with the
                // result.
                return vCaption;
            }
        }

        /// <summary>
        /// Same lookup on the whole trimmed text, but a miss returns "", which
        /// TransTitleStringBrowse treats as untranslated.
        /// </summary>
        public string GetTitleECaption(string vCaption)
        {
            string ecaption = string.Empty;
            DataRow[] rows = this.dsLanguageDictionary.Tables[0].Select("vcaption = '" + vCaption.Trim().Replace("'", "''") + "'");
            if (rows.Length > 0)
            {
                ecaption = rows[0]["ecaption"].ToString().Trim();
                if (ecaption.Contains("="))
                {
                    ecaption = ecaption.Split(new char[] { '=' })[1];
                    if (ecaption.Trim().Contains("[M_MA_NT]"))
                    {
                        ecaption = ecaption.Replace("[M_MA_NT]", "");
                    }

                    if (ecaption.Trim().Contains("[M_MA_NT0]"))
                    {
                        ecaption = ecaption.Replace("[M_MA_NT0]", "");
                    }
                }

                // Unlike GetECaption, no prefix is added back.
                return ecaption.Trim();
            }
            else
            {
                return "";
            }
        }

        private void txtEbrowse_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rebuilding the combo after an edit keeps its indexes in line with the '|' sections
            // of the new text.
            LoadItemCombo(this.txtEbrowse.Text.Trim());
        }

        private void cboStringItem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = 0;
            if (this.cboStringItem.Items.Count > 0)
            {
                // With nothing selected, SelectedValue is null and Convert.ToInt32 turns it into
                // 0, so the first section is used.
                index = Convert.ToInt32(this.cboStringItem.SelectedValue);
                string browse = this.txtEbrowse.Text.Split(new char[] { '|' })[index];
                DataTable dt = SplitStringBrowse(browse);
                this.grdBrowse.DataSource = dt.DefaultView;

                // Clearing the translated grid stops it from showing the translation of another
                // section.
                this.grdTransBrowse.DataSource = null;
            }
        }

        private void btnTransBrowse_Click(object sender, RoutedEventArgs e)
        {
            int index = 0;
            if (this.cboStringItem.Items.Count > 0)
            {
                index = Convert.ToInt32(this.cboStringItem.SelectedValue);
                string browse = TransStringBrowse(this.txtEbrowse.Text.Split(new char[] { '|' })[index]);

                DataTable dt = SplitStringBrowse(browse);
                this.grdTransBrowse.DataSource = dt.DefaultView;

                // Only this section of the translated text is replaced. Sections missing from
                // txtTranEbrowse are first taken from the source text.
                string[] arrEBrowse = this.txtTranEbrowse.Text.Split(new char[] { '|' });
                string[] arrSource = this.txtEbrowse.Text.Split(new char[] { '|' });
                if (arrEBrowse.Length < arrSource.Length)
                {
                    int n = arrEBrowse.Length;
                    Array.Resize(ref arrEBrowse, arrSource.Length);
                    Array.Copy(arrSource, n, arrEBrowse, n, arrSource.Length - n);
                }
                // Example: with source "a|b|c", translated box "x" and index 2, the array is ["x",
                // "b", "c"] after the copy, then ["x", "b", browse].
                arrEBrowse[index] = browse;
                this.txtTranEbrowse.Text = string.Join("|", arrEBrowse);
            }
        }

        private void btnSyncBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The default button is No, so pressing Enter alone does not start the database
            // rewrite.
            if (MessageBox.Show("Please backup data. Are you sure?", "Sync string browse (command and dmdm)", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                SyncAllStringBrowse();
                MessageBox.Show("Sync field finish!", "Sync string browse", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void btnSyncTitleBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Please backup data. Are you sure?", "Sync string browse (command and dmdm)", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                SyncAllTitleStringBrowse();
                MessageBox.Show("Sync title finish!", "Sync string browse", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
    }
}
