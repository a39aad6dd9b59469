/*
 * Creates a new administrator login in the userinfo table of a chosen database. The name is typed
 * in upper case, must be at least three characters after trimming and must not already exist.
 * Rights columns are copied from a template user. The template is the user named ABC when it has
 * non-empty rights and r_add, otherwise the first user having both. With no template, the row is
 * inserted without any rights columns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Threading;

namespace Database
{
    /// <summary>
    /// Interaction logic for CreateUserLogin.xaml
    /// </summary>
    public partial class CreateUserLogin : Window
    {
        public CreateUserLogin()
        {
            InitializeComponent();
            // Forcing upper case as the user types means the stored name and the existence check
            // both use upper-case text.
            this.txtUseSetAddmin.CharacterCasing = CharacterCasing.Upper;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.cbbListData.Items.Clear();
            foreach (C_Data item in FrmMain.List_database)
            {
                this.cbbListData.Items.Add(item.Ten);
            }
        }

        private void btCreateUse_Click(object sender, RoutedEventArgs e)
        {
            // The length test also rejects an empty name, so any name of two characters or fewer
            // is refused.
            if (this.txtUseSetAddmin.Text.Trim() == "" || this.txtUseSetAddmin.Text.Trim().Length <= 2)
            {
                System.Windows.MessageBox.Show("Chưa vào tên đăng nhập hoặc quá ngắn");
                return;
            }


            // Quotes are doubled so a name containing ' stays one literal. The stored name is
            // trimmed on both sides before the comparison.
            string str_UserExist = string.Format("select * from userinfo where rtrim(ltrim(user_name)) = '{0}'", this.txtUseSetAddmin.Text.Trim().Replace("'", "''"));
            DataSet UserExist = C_Data.GetDataQuery(str_UserExist, this.cbbListData.Text.Trim());
            if (UserExist.Tables[0].Rows.Count > 0)
            {
                System.Windows.MessageBox.Show("Tên đăng nhập này đã có");
                this.txtUseSetAddmin.Focus();
                return;
            }

            // The IF/ELSE IF returns either the rows for ABC or the first other user with both
            // rights and r_add filled. When neither exists, no SELECT runs.
            string v = @"IF EXISTS(SELECT 1 FROM userinfo WHERE user_name LIKE 'ABC'
	AND ISNULL(LTRIM(RTRIM(rights)),'') <> ''
	 AND ISNULL(LTRIM(RTRIM(r_add)),'') <> '')
BEGIN
		SELECT * FROM userinfo WHERE user_name LIKE 'ABC'
	
END
ELSE IF EXISTS(SELECT 1 FROM userinfo WHERE ISNULL(LTRIM(RTRIM(rights)),'') <> ''
	 AND ISNULL(LTRIM(RTRIM(r_add)),'') <> '')
BEGIN
	SELECT TOP(1) * FROM userinfo WHERE ISNULL(LTRIM(RTRIM(rights)),'') <> ''
	 AND ISNULL(LTRIM(RTRIM(r_add)),'') <> ''
END	";
            DataTable User = C_Data.GetDataTable(v, this.cbbListData.Text.Trim());
            string s = string.Empty;
            if (User.Rows.Count > 0)
            {
                // The new row gets is_admin 1 and admin_root 0. The six copied rights values fill
                // {1} to {6} in column order, each with its quotes doubled.
                s = string.Format(@"insert userinfo([user_name], [password],  comment, is_admin, admin_root, rights, r_del, r_edit, r_add, r_read, r_print) values('{0}', 'PASSWORD_PLACEHOLDER','PASSWORD_HASH_PLACEHOLDER', 'fsdalkjfds', 1, 0, '{1}', '{2}', '{3}', '{4}', '{5}', '{6}')",
                    this.txtUseSetAddmin.Text.Replace("'", "''"), User.Rows[0]["rights"].ToString().Replace("'", "''"), User.Rows[0]["r_del"].ToString().Replace("'", "''"), User.Rows[0]["r_edit"].ToString().Replace("'", "''"), User.Rows[0]["r_add"].ToString().Replace("'", "''"), User.Rows[0]["r_read"].ToString().Replace("'", "''"), User.Rows[0]["r_print"].ToString().Replace("'", "''"));
            }
            else
                s = string.Format("insert userinfo([user_name], [password],  comment, is_admin, admin_root) values('{0}', 'PASSWORD_PLACEHOLDER','PASSWORD_HASH_PLACEHOLDER', 'fsdalkjfds', 1, 0)", this.txtUseSetAddmin.Text.Replace("'", "''"));
            C_Data.ThucThi(s, true, this.cbbListData.Text);
        }
    }
}
