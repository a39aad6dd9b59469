using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;

namespace App
{
    /// <summary>
    /// Login.xaml 的交互逻辑
    /// </summary>
    public partial class PasswordPromptWindow : DalnoLio.Form
    {
        /// <summary>
        /// Shared setup runs before the content is loaded from the application directory.
        /// </summary>
        public PasswordPromptWindow()
        {
            this.InitializeComponent();

            this.Title = AppDomain.CurrentDomain.FriendlyName;
        }

        /// <summary>
        /// Both buttons share this handler; any button whose tag text does not match the OK string
        /// takes the cancel path.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var buttonName = button.Name;
            if (buttonName == StringTable.GetString(416))
            {
                // Login OK, Close Login
                this.DialogResult = true;
                // Without this return the cancel path below would also run after a confirmed
                // close.
                return;
            }
            // login Cancel
            this.Close();
        }
    }
}
