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
            WindowStyler.Invoke(this);

            InstanceHolder0482.Invoke(
                this, InstanceHolder0732.Call(AppDirectory.Invoke()));
        }

        /// <summary>
        /// Both buttons share this handler; any button whose tag text does not match the OK string
        /// takes the cancel path.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var content = ButtonTagReader.Call(button);
            if (InstanceHolder0152.Invoke(content, StringTable.GetString(416)))
            {
                // Login OK, Close Login
                InstanceHolder0092.Invoke(this, true);
                // Without this return the cancel path below would also run after a confirmed
                // close.
                return;
            }
            // login Cancel
            SingletonHolder79.Invoke(this);
        }
    }
}
