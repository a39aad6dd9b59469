/*
 * Lets the user pick, edit or delete a saved column template for the current dynamic browse
 * procedure and language. Load reads the dynamicreport rows, labels each with a currency text from
 * its mau value and preselects one row. The load button records that row as the user's choice in
 * dmbcuser, copies its browse, select, join and id values into the public fields and closes. The
 * edit button opens a dialog and reloads the list afterwards, so the grid shows the dialog's
 * changes.
 */
using System;
using System.Data;
using ZalveMex;
using System.Windows;
using DalnoLio;
using System.Windows.Controls;
using System.Data.SqlClient;
using Infragistics.Windows.DataPresenter;




namespace GarriLio.SM.FormBrowseDynamic
{
    /// <summary>
    /// Interaction logic for FormManageTemplateColumns.xaml
    /// </summary>
    public partial class FormManageTemplateColumns : Form
    {
        /// <summary>
        /// Rows bound to the grid and refilled on each Load; the delete handler removes rows
        /// through the grid's view.
        /// </summary>
        private DataTable tbTruong;
        /// <summary>
        /// Set only by the load button, from the chosen row's select_cols, join_clauses, browse and
        /// id. Until then they stay null, and the edit dialog receives whatever they hold.
        /// </summary>
        public string _select;
        public string _join;
        public string _vbrowse;
        public string _id;
        /// <summary>
        /// Becomes true only after the load button has stored the choice, which lets a caller tell
        /// a chosen template from a plain exit.
        /// </summary>
        public bool isSelectFunction =false;
        public bool isSave = false;
        public FormManageTemplateColumns()
        {
            InitializeComponent();
            isSelectFunction = false;
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            this.Load();
        }

        private void Load()
        {
            // ischoose is 1 when the current user has this template recorded in dmbcuser, and null
            // otherwise. Templates with an empty nhom_mau are shown to every group; the others
            // only when dbo.ListExist matches the form's group against the row's
            // semicolon-separated list.
            SqlCommand sqlcom = new SqlCommand("select a.*,(select 1 from dmbcuser b WHERE a.[procedure] = b.ma_file AND b.user_name LIKE @user_name AND a.id = b.id) as ischoose from dynamicreport a where a.[procedure] LIKE @procedure AND(ISNULL(a.nhom_mau, '') = '' OR  dbo.ListExist(@nhom_mau, a.nhom_mau, ';') = 1) AND LAN = @lan ORDER BY a.stt");
            sqlcom.Parameters.Add("@user_name", SqlDbType.NVarChar).Value = StartupBase.SysObj.UserInfo.Rows[0]["user_name"].ToString();
            sqlcom.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure ?? "";
            sqlcom.Parameters.Add("@nhom_mau", SqlDbType.NVarChar).Value = FormBrowseDynamic.nhom_mau ?? "";
            sqlcom.Parameters.Add("@lan", SqlDbType.NVarChar).Value = StartupBase.M_LAN ?? "";
            tbTruong = Sql.ExcuteReader(sqlcom).Tables[0];
            // A display-only column added after the query: a mau of "0" is labelled VND, and any
            // other value gets the foreign-currency label for the current language.
            tbTruong.Columns.Add("ten_mau", typeof(string));
            for (int i = 0; i < tbTruong.Rows.Count; i++)
            {
                if (StartupBase.M_LAN == "V")
                {
                    if (tbTruong.Rows[i]["mau"].ToString() == "0") tbTruong.Rows[i]["ten_mau"] = "VND";
                    else tbTruong.Rows[i]["ten_mau"] = "Ngoại tệ";
                }
                else
                {
                    if (tbTruong.Rows[i]["mau"].ToString() == "0") tbTruong.Rows[i]["ten_mau"] = "VND";
                    else tbTruong.Rows[i]["ten_mau"] = "FC";
                }
            }
            GrdTemplate.DataSource = tbTruong.DefaultView;
            if (tbTruong.Rows.Count >= 1)
            {
                // Picks the row to activate. It is the last row with a non-null ischoose, because
                // this loop does not break; otherwise the first row whose default is "1";
                // otherwise row 0. For ischoose values null, 1, null the index is 1. The index is
                // applied to GrdTemplate.Records, so it relies on the grid listing records in
                // table order.
                int index = -1;
                for (int i = 0; i < tbTruong.Rows.Count; i++)
                {
                    if (tbTruong.Rows[i]["ischoose"] != DBNull.Value) index = i;
                }
                if (index == -1)
                {
                    for (int i = 0; i < tbTruong.Rows.Count; i++)
                    {
                        if (tbTruong.Rows[i]["default"].ToString().Trim() == "1")
                        {
                            index = i;
                            break;
                        }
                    }
                }
                if (index == -1) index = 0;
                GrdTemplate.ActiveRecord = GrdTemplate.Records[index];
            }
            GrdTemplate.Focus();
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (GrdTemplate.ActiveRecord != null)
            {
                DataRowView dr = (GrdTemplate.ActiveRecord as DataRecord).DataItem as DataRowView;
                // Both statements run in one command: the user's previous choice for this
                // procedure is deleted before the new one is inserted, so this form leaves a
                // single dmbcuser row for that pair.
                SqlCommand sqlcom = new SqlCommand("DELETE dmbcuser WHERE [ma_file] = @procedureUpdate AND user_name = @user_nameUpdate; INSERT INTO dmbcuser(ma_file,user_name,id) VALUES(@ma_file,@user_name,@id);");
                sqlcom.Parameters.Add("@procedureUpdate", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                sqlcom.Parameters.Add("@user_nameUpdate", SqlDbType.NVarChar).Value = Sys.User.M_User_Name;
                sqlcom.Parameters.Add("@ma_file", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                sqlcom.Parameters.Add("@user_name", SqlDbType.NVarChar).Value = Sys.User.M_User_Name;
                sqlcom.Parameters.Add("@id", SqlDbType.Int).Value = dr["id"];
                Sql.ExcuteNonQuery(sqlcom);
                _vbrowse = dr["browse"].ToString();
                _select = dr["select_cols"].ToString();
                _join = dr["join_clauses"].ToString();
                _id = dr["id"].ToString();

                ExMessageBox.Show(-3000, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Information);
                isSelectFunction = true;
                this.Close();
            }

        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            FrmSaveListColumns frmSaveList = new FrmSaveListColumns();
            // The dialog starts from the last loaded template's strings, not from the active row.
            // Only the order, name, type and code come from the active row.
            frmSaveList.v_browse = _vbrowse;
            frmSaveList.select_cols = _select;
            frmSaveList.join_clauses = _join;
            frmSaveList.isSave = false;
            if (GrdTemplate.ActiveRecord != null)
            {
                DataRecord dr = GrdTemplate.ActiveRecord as DataRecord;

                frmSaveList.txtstt.Value = dr.Cells["stt"].Value;
                frmSaveList.txtName.Text = dr.Cells["ten_dstruong"].Value.ToString();
                // mau must be integer text, because it becomes the combo box index.
                frmSaveList.cboxLoai.SelectedIndex = int.Parse(dr.Cells["mau"].Value.ToString());
                frmSaveList.txtMa_mau.Text = dr.Cells["ma_mau"].Value.ToString();
            }
            frmSaveList.ShowDialog();
            isSave = frmSaveList.isSave;
            // Reloading discards edits made in the grid and reselects a row by the same rules as
            // the first load.
            Load();


        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (GrdTemplate.ActiveRecord != null)
            {
                DataRowView dr = (GrdTemplate.ActiveRecord as DataRecord).DataItem as DataRowView;
                // Counts templates for this procedure and language only. It skips the group filter
                // used by Load, so templates hidden from this user still count.
                SqlCommand sqlcom = new SqlCommand("select 1 from dynamicreport where [procedure] = @procedure AND lan = @lan ORDER BY stt");
                sqlcom.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                sqlcom.Parameters.Add("@lan", SqlDbType.NVarChar).Value = StartupBase.M_LAN ?? "";
                // Deletion needs more than one template, so that at least one remains; otherwise a
                // message is shown and nothing is deleted.
                if (Sql.ExcuteReader(sqlcom).Tables[0].Rows.Count > 1)
                {
                    if (ExMessageBox.Show(-3002, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        // Matches on id, so only the selected row for this procedure and
                        // language is removed.
                        SqlCommand sqlcomDelete = new SqlCommand("DELETE dynamicreport WHERE [procedure] = @procedure AND id = @id AND LAN = @lan;");
                        sqlcomDelete.Parameters.Add("@procedure", SqlDbType.NVarChar).Value = FormBrowseDynamic.procedure;
                        sqlcomDelete.Parameters.Add("@id", SqlDbType.Int).Value = dr["id"];
                        sqlcomDelete.Parameters.Add("@lan", SqlDbType.NVarChar).Value = StartupBase.M_LAN ?? "";
                        Sql.ExcuteNonQuery(sqlcomDelete);
                        // Also removes the row from the bound view, so the grid updates without a
                        // reload.
                        dr.Delete();
                    }
                }
                else
                    ExMessageBox.Show(-3006, "Phải có ít nhất một mẫu, không xóa mẫu này!", MessageBoxButton.OK, MessageBoxImage.Information);

            }

        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }



    }

}
