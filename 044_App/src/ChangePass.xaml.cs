using System;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using DalnoLio;

namespace App
{
    /// <summary>
    /// FrmChangeSQLPass.xaml 的交互逻辑
    /// </summary>
    public partial class SqlPasswordWindow : DalnoLio.Form
    {
        public SqlPasswordWindow()
        {
            this.InitializeComponent();
            // Row 5 is declared with height 0, so GridRowHost stays hidden unless this branch
            // gives its row a height of 30.
            if (!this.IsVie)
            {
                var wpfIndex = Grid.GetRow(GridRowHost);
                var grid = (Grid)GridRowHost.Parent;
                grid.RowDefinitions[wpfIndex].Height = new GridLength(30.0);
                this.Height = 299.0;
            }
        }

        private void FrmChangeSQLPass_Loaded(object sender, RoutedEventArgs e)
        {
            // Background priority defers the focus move until loading and layout have finished, so
            // the focus is not lost again.
            this.Dispatcher.BeginInvoke(new Action(PassFocusToEditText), System.Windows.Threading.DispatcherPriority.Background, Array.Empty<object>());
        }

        /// <summary>
        /// 在FrmStartup刚进来时，显示原SQL密码框中的密码，所以增加此方法。
        /// </summary>
        /// <param name="connStr">数据库模式连接串</param>
        /// <param name="logonMode">登录模式</param>
        internal void PopulateConnectionFields(string connStr, int logonMode)
        {

            // Any failure while parsing the connection string is swallowed, and the fields keep
            // whatever they held before.
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(App2.ConnectionString);
                ServerBox.Text = builder.DataSource;        //当前服务器地址
                UserBox.Text = builder.UserID;
                // Only logon mode 1 fills in the old password and makes it display-only; other
                // modes leave it for the user to type.
                if (logonMode == 1)
                {
                    OldPassBox.Password = builder.Password;                //原SQL密码
                    OldPassBox.IsEnabled = false;    //不可以编辑（只显示）
                }
            }
            catch (Exception excp)
            {
                // ignored
            }

        }

        /// <summary>
        /// Returns true only when the typed old password differs from the one in the connection
        /// string. On an exception it returns false, so validation goes on and the server call
        /// decides instead.
        /// </summary>
        private bool ErrInChangeOldPassOrConfirmNewPass()
        {
            try
            {
                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(App2.ConnectionString);        //获得连接字符串的Builder
                return !(OldPassBox.Password == sqlBuilder.Password);   //确认输入旧密码是否匹配
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in this fixed order and stop at the first failure, putting focus on the
        /// offending box. The old password is verified before any rule on the new one is applied.
        /// </summary>
        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(OldPassBox.Password))             //如果原SQL密码为空
            {
                StartupBase.ShowMessage(2211, StringTable.GetString(526), MessageBoxButton.OK, MessageBoxImage.Information);
                OldPassBox.Focus();             //原SQL密码框被设置为焦点
            }
            else if (ErrInChangeOldPassOrConfirmNewPass())      //如果输入的原SQL密码确认输入错误
            {
                StartupBase.ShowMessage(2113, StringTable.GetString(607), MessageBoxButton.OK, MessageBoxImage.Information);
                OldPassBox.Focus();             //原SQL密码框被设置为焦点
            }
            else if (string.IsNullOrEmpty(NewPassBox.Password))      //新SQL密码为空
            {
                StartupBase.ShowMessage(1117, StringTable.GetString(759), MessageBoxButton.OK, MessageBoxImage.Information);
                NewPassBox.Focus();          //设置新SQL密码框的焦点
            }
            else if (!PasswordPolicyChecker.IsValidPassword(NewPassBox.Password))      //需符合密码安全规则
            {
                StartupBase.ShowMessage(1015, StringTable.GetString(826), MessageBoxButton.OK, MessageBoxImage.Information);
                NewPassBox.Focus();          //设置新SQL密码框的焦点
            }
            else if (string.IsNullOrEmpty(ConfirmPassBox.Password))      //确认密码为空
            {
                StartupBase.ShowMessage(1118, StringTable.GetString(1012), MessageBoxButton.OK, MessageBoxImage.Information);
                ConfirmPassBox.Focus();      //设置确认密码框的焦点
            }
            else if (NewPassBox.Password != ConfirmPassBox.Password)     //新SQL密码与确认新SQL密码不匹配
            {
                StartupBase.ShowMessage(1114, StringTable.GetString(1097), MessageBoxButton.OK, MessageBoxImage.Information);
                ConfirmPassBox.Focus();      //设置确认新SQL密码框的焦点
            }
            else        //修改SQL Server密码
            {
                // Any non-zero result is reported as a wrong old password, and the dialog stays
                // open so the user can retry.
                var result = PasswordPolicyChecker.ChangeSqlPassword(ServerBox.Text, UserBox.Text, OldPassBox.Password, NewPassBox.Password);
                if (result != 0)
                {
                    StartupBase.ShowMessage(2113, StringTable.GetString(607), MessageBoxButton.OK, MessageBoxImage.Information);    //原SQL密码错误
                    return;
                }
                this.DialogResult = true;
            }
        }

        /// <summary>
        /// The three password boxes always report true here; every other sender falls back to the
        /// shared rule.
        /// </summary>
        protected override bool IsEnterToPassObject(object sender)
        {
            if (sender == OldPassBox || sender == NewPassBox || sender == ConfirmPassBox) return true;
            return base.IsEnterToPassObject(sender);
        }

        private void PassFocusToEditText()
        {
            // Focus goes to the old password box when this holds, and otherwise to the new
            // password box.
            if (OldPassBox.IsEnabled)
            {
                OldPassBox.Focus();
            }
            else
            {
                NewPassBox.Focus();
            }
        }
    }

}
