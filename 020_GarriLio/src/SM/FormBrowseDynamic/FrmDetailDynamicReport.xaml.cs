/*
 * Edits the column lists of one table in a dynamic report detail entry. The table's columns are
 * read from information_schema.columns, each with a check flag and separate vformat and eformat
 * texts. The stored vbrowse and ebrowse strings, shaped like "col:format;col2", are parsed into
 * that grid on load and rebuilt from the checked rows on OK. The caller sets _action before
 * showing the form. Update edits the entry for the constructor's table and locks the name box;
 * Save inserts an entry for a table that is typed in and read on lost focus.
 */
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using ZalveMex;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GarriLio.SM.FormBrowseDynamic
{
    /// <summary>
    /// Interaction logic for FrmDetailDynamicReport.xaml
    /// </summary>
    public partial class FrmDetailDynamicReport : Form
    {
        /// <summary>
        /// Updated from the name box on lost focus and on OK; in Update mode it is the key of the
        /// UPDATE.
        /// </summary>
        public string table_name = "";
        public string key_join = "";
        /// <summary>
        /// Semicolon-separated column:format lists, read from the given row in the constructor and
        /// rebuilt on OK.
        /// </summary>
        public string vbrowse = "";
        public string ebrowse = "";
        /// <summary>
        /// Must be set before the form loads; Form_Loaded and OK handle only Update and Save.
        /// </summary>
        public ActionTask _action;
        /// <summary>
        /// May be null, which leaves the strings empty. Update mode reads key_join from it without
        /// a check, so that mode needs a row.
        /// </summary>
        public DataRowView _dvInfo = null;
        /// <summary>
        /// Null until Form_Loaded runs in Update mode or a lost focus finds columns; OK reads its
        /// rows, so one of these must happen first.
        /// </summary>
        DataTable _tbdynamicreportDetail;

        public FrmDetailDynamicReport(DataRowView dvInfo)
        {
            this.InitializeComponent();
            this._dvInfo = dvInfo;
            if (this._dvInfo != null)
            {
                this.table_name = this._dvInfo["ten_bang"].ToString();
                this.vbrowse = this._dvInfo["vbrowse"].ToString().Trim();
                this.ebrowse = this._dvInfo["ebrowse"].ToString().Trim();
            }
         
        }
        #region "Event"
      
        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            if (this._action == ActionTask.Update)
            {
                // Every column starts unchecked with empty formats; the stored strings then mark
                // and fill them.
                SqlCommand sqlcom = new SqlCommand("select column_name, 0 as IsChecked, cast('' as nvarchar(max)) as vformat, cast('' as nvarchar(max)) as eformat from information_schema.columns where table_name like @table_name");
                sqlcom.Parameters.Add("@table_name", SqlDbType.VarChar).Value = this.table_name;
                this._tbdynamicreportDetail = Sql.ExcuteReader(sqlcom).Tables[0];
                if (!string.IsNullOrEmpty(vbrowse))
                {
                    string[] arr = vbrowse.Split(';');
                    foreach (string item in arr)
                    {
                        // Everything after the first colon is the format, joined again with
                        // colons. "amount:N2:x" gives column amount and format "N2:x", and an item
                        // without a colon gives an empty format.
                        string[] arr2 = item.Split(':');
                        DataRow[] drs = _tbdynamicreportDetail.Select("column_name LIKE '" + arr2[0].Trim() + "'");
                        // An entry is skipped when its name matches no column, or more than one
                        // through LIKE wildcards.
                        if (drs.Length == 1)
                        {
                            drs[0]["vformat"] = string.Join(":", arr2, 1, arr2.Length - 1);
                            drs[0]["IsChecked"] = 1;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(ebrowse))
                {
                    string[] arr = ebrowse.Split(';');
                    foreach (string item in arr)
                    {
                        string[] arr2 = item.Split(':');
                        DataRow[] drs = _tbdynamicreportDetail.Select("column_name LIKE '" + arr2[0].Trim() + "'");
                        if (drs.Length == 1)
                        {
                            drs[0]["eformat"] = string.Join(":", arr2, 1, arr2.Length - 1);
                            // A column listed only in ebrowse is still checked, and OK then writes
                            // every checked column into both strings.
                            drs[0]["IsChecked"] = 1;
                        }
                    }
                }
                GridColumns.DataSource = _tbdynamicreportDetail.DefaultView;
                this.txtten_bang.Text = this.table_name;
                txtkey.Text = _dvInfo["key_join"].ToString();
                this.txtten_bang.IsEnabled = false;
            }
            else
                this.txtten_bang.Focus();
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // Both strings are rebuilt from scratch, so unchecked columns drop out. A checked
            // "amount" with vformat "N2" adds "amount:N2;", and one with an empty format adds
            // "amount;". A format that already starts with a colon gets no second one.
            vbrowse = ""; ebrowse = "";
            for (int i = 0; i < this._tbdynamicreportDetail.Rows.Count; i++)
            {
                if (this._tbdynamicreportDetail.Rows[i]["IsChecked"].ToString().Trim().Equals("1"))
                {
                    vbrowse += this._tbdynamicreportDetail.Rows[i]["column_name"].ToString().Trim();
                    if (!string.IsNullOrEmpty(_tbdynamicreportDetail.Rows[i]["vformat"].ToString().Trim()))
                        vbrowse += (_tbdynamicreportDetail.Rows[i]["vformat"].ToString().Trim().StartsWith(":") ? "" : ":") + _tbdynamicreportDetail.Rows[i]["vformat"].ToString().Trim();
                    vbrowse += ";";

                    ebrowse += this._tbdynamicreportDetail.Rows[i]["column_name"].ToString().Trim();
                    if (!string.IsNullOrEmpty(_tbdynamicreportDetail.Rows[i]["eformat"].ToString().Trim()))
                        ebrowse += (_tbdynamicreportDetail.Rows[i]["eformat"].ToString().Trim().StartsWith(":") ? "" : ":") + _tbdynamicreportDetail.Rows[i]["eformat"].ToString().Trim();
                    ebrowse += ";";
                }
            }
            // Removes the final separator, so "a;b:N2;" becomes "a;b:N2". With nothing checked,
            // both strings stay empty.
            if (vbrowse.Length > 0) vbrowse = vbrowse.Substring(0, vbrowse.Length - 1);
            if (ebrowse.Length > 0) ebrowse = ebrowse.Substring(0, ebrowse.Length - 1);
            table_name = txtten_bang.Text.Trim();
            key_join = txtkey.Text.Trim();
            switch (this._action)
            {
                case ActionTask.Update:
                    {
                        // The name box is disabled in Update mode, so table_name still equals the
                        // stored ten_bang that the WHERE looks up.
                        SqlCommand sqlcom = new SqlCommand("UPDATE dynamicreportDetail SET vbrowse = @vbrowse,ebrowse = @ebrowse,key_join = @key_join  WHERE [procedure] = @procedureUpdate AND ten_bang = @ten_bang");
                        sqlcom.Parameters.Add("@procedureUpdate", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                        sqlcom.Parameters.Add("@ten_bang", SqlDbType.NVarChar).Value = this.table_name;
                        sqlcom.Parameters.Add("@vbrowse", SqlDbType.NVarChar).Value = this.vbrowse;
                        sqlcom.Parameters.Add("@ebrowse", SqlDbType.NVarChar).Value = this.ebrowse;
                        sqlcom.Parameters.Add("@key_join", SqlDbType.NVarChar).Value = this.key_join;
                        Sql.ExcuteNonQuery(sqlcom);
                        break;
                    }
                case ActionTask.Save:
                    {
                        SqlCommand sqlcom = new SqlCommand("INSERT INTO dynamicreportDetail([procedure],ten_bang,vbrowse,ebrowse,key_join) VALUES(@procedureUpdate,@ten_bang,@vbrowse,@ebrowse,@key_join)");
                        sqlcom.Parameters.Add("@procedureUpdate", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                        sqlcom.Parameters.Add("@ten_bang", SqlDbType.NVarChar).Value = this.table_name;
                        sqlcom.Parameters.Add("@vbrowse", SqlDbType.NVarChar).Value = this.vbrowse;
                        sqlcom.Parameters.Add("@ebrowse", SqlDbType.NVarChar).Value = this.ebrowse;
                        sqlcom.Parameters.Add("@key_join", SqlDbType.NVarChar).Value = this.key_join;
                        Sql.ExcuteNonQuery(sqlcom);
                        break;
                    }
            }
            this.Close();
        }

        private void txtten_bang_LostFocus(object sender, RoutedEventArgs e)
        {
            // Returns only when the box is empty and table_name is not. Otherwise it reads the
            // columns again, replacing the grid's table and any checks made so far.
            if (string.IsNullOrEmpty(this.txtten_bang.Text.Trim()) && !this.table_name.Equals(this.txtten_bang.Text.Trim())) return;
            this.table_name = this.txtten_bang.Text.Trim();
            SqlCommand sqlcom = new SqlCommand("select column_name, 0 as IsChecked, cast('' as nvarchar(max)) as vformat, cast('' as nvarchar(max)) as eformat from information_schema.columns where table_name like @table_name");
            sqlcom.Parameters.Add("@table_name", SqlDbType.VarChar).Value = this.table_name;
            this._tbdynamicreportDetail = Sql.ExcuteReader(sqlcom).Tables[0];
            // When no columns are found, the grid keeps its previous source.
            if (this._tbdynamicreportDetail.Rows.Count == 0) return;
            // Suggests a join key from the first DmdmInfo row whose ma_dm matches the table name,
            // overwriting the key box.
            DataRow[] drs = StartupBase.SysObj.DmdmInfo.Select("ma_dm like '" + table_name + "'");
            if (drs.Length > 0)
                txtkey.Text = drs[0]["key"].ToString();
            GridColumns.DataSource = this._tbdynamicreportDetail.DefaultView;
        }





       

        #endregion
    }
}
