using System;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;

namespace App
{
    /// <summary>
    /// FrmChangeSQLPass.xaml 的交互逻辑
    /// </summary>
    public partial class SqlPasswordWindow : DalnoLio.Form
    {
        public SqlPasswordWindow()
        {
            PathBuilder.Invoke(this);
            // Row 5 is declared with height 0, so GridRowHost stays hidden unless this branch
            // gives its row a height of 30.
            if (!InstanceHolder087.Invoke(this))
            {
                var wpfIndex = PolicyEvaluator.Invoke(GridRowHost);
                var grid = (Grid)(object)SingletonHolder127.Call(GridRowHost);
                SingletonHolder1132.Call(SingletonHolder051.Call(InstanceHolder0132.Call(grid), wpfIndex), new GridLength(30.0));
                InstanceHolder010.Invoke(this, 299.0);
            }
        }

        private void FrmChangeSQLPass_Loaded(object sender, RoutedEventArgs e)
        {
            // Background priority defers the focus move until loading and layout have finished, so
            // the focus is not lost again.
            var operation = SingletonHolder1272.Call(YAxisScaler.Invoke(this), new Action(PassFocusToEditText), System.Windows.Threading.DispatcherPriority.Background, Array.Empty<object>());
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
                SqlConnectionStringBuilder builder = SingletonHolder133.Invoke(App2.ConnectionString);
                SingletonHolder70.Call(ServerBox, SingletonHolder60.Call(builder));        //当前服务器地址
                SingletonHolder70.Call(UserBox, SingletonHolder112.Call(builder));
                // Only logon mode 1 fills in the old password and makes it display-only; other
                // modes leave it for the user to type.
                if (logonMode == 1)
                {
                    InstanceHolder092.Call(OldPassBox, InkSmoother.Call(builder));                //原SQL密码
                    SingletonHolder28.Call(OldPassBox, false);    //不可以编辑（只显示）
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
                SqlConnectionStringBuilder sqlBuilder = SingletonHolder133.Invoke(App2.ConnectionString);        //获得连接字符串的Builder
                return !InstanceHolder0152.Invoke(PassBoxValueReader.Call(OldPassBox), InkSmoother.Call(sqlBuilder));   //确认输入旧密码是否匹配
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
            if (WrapLayout.Invoke(PassBoxValueReader.Call(OldPassBox)))             //如果原SQL密码为空
            {
                ZoomLimiter.Invoke(2211, StringTable.GetString(526), MessageBoxButton.OK, MessageBoxImage.Information);
                SingletonHolder48.Call(OldPassBox);             //原SQL密码框被设置为焦点
            }
            else if (ErrInChangeOldPassOrConfirmNewPass())      //如果输入的原SQL密码确认输入错误
            {
                ZoomLimiter.Invoke(2113, StringTable.GetString(607), MessageBoxButton.OK, MessageBoxImage.Information);
                SingletonHolder48.Call(OldPassBox);             //原SQL密码框被设置为焦点
            }
            else if (WrapLayout.Invoke(PassBoxValueReader.Call(NewPassBox)))      //新SQL密码为空
            {
                ZoomLimiter.Invoke(1117, StringTable.GetString(759), MessageBoxButton.OK, MessageBoxImage.Information);
                SingletonHolder48.Call(NewPassBox);          //设置新SQL密码框的焦点
            }
            else if (!PasswordPolicyChecker.IsValidPassword(PassBoxValueReader.Call(NewPassBox)))      //需符合密码安全规则
            {
                ZoomLimiter.Invoke(1015, StringTable.GetString(826), MessageBoxButton.OK, MessageBoxImage.Information);
                SingletonHolder48.Call(NewPassBox);          //设置新SQL密码框的焦点
            }
            else if (WrapLayout.Invoke(PassBoxValueReader.Call(ConfirmPassBox)))      //确认密码为空
            {
                ZoomLimiter.Invoke(1118, StringTable.GetString(1012), MessageBoxButton.OK, MessageBoxImage.Information);
                SingletonHolder48.Call(ConfirmPassBox);      //设置确认密码框的焦点
            }
            else if (LanChecker.Invoke(PassBoxValueReader.Call(NewPassBox),
                PassBoxValueReader.Call(ConfirmPassBox)))     //新SQL密码与确认新SQL密码不匹配
            {
                ZoomLimiter.Invoke(1114, StringTable.GetString(1097), MessageBoxButton.OK, MessageBoxImage.Information);
                SingletonHolder48.Call(ConfirmPassBox);      //设置确认新SQL密码框的焦点
            }
            else        //修改SQL Server密码
            {
                // Any non-zero result is reported as a wrong old password, and the dialog stays
                // open so the user can retry.
                var result = PasswordPolicyChecker.ChangeSqlPassword(InstanceHolder0822.Call(ServerBox), InstanceHolder0822.Call(UserBox), PassBoxValueReader.Call(OldPassBox), PassBoxValueReader.Call(NewPassBox));
                if (result != 0)
                {
                    ZoomLimiter.Invoke(2113, StringTable.GetString(607), MessageBoxButton.OK, MessageBoxImage.Information);    //原SQL密码错误
                    return;
                }
                InstanceHolder0092.Invoke(this, true);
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
            if (InstanceHolder068.Call(OldPassBox))
            {
                SingletonHolder48.Call(OldPassBox);
            }
            else
            {
                SingletonHolder48.Call(NewPassBox);
            }
        }
    }

}
