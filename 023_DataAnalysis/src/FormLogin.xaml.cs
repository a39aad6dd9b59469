/*
 * Login form: on OK it stores the typed password in Startup._passWord and calls Run on a new
 * Startup. When Run returns false, focus returns to the password box.
 */
using System.Windows;


namespace DataAnalysis
{
    /// <summary>
    ///     Interaction logic for FormLogin.xaml
    /// </summary>
    public partial class FrmLogin
    {
        public FrmLogin()
        {
            InitializeComponent();
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            txtpassword.Focus();
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            Startup _s = new Startup();
            Startup._passWord = txtpassword.Password;
            if (!_s.Run())
                txtpassword.Focus();
        }
    }
}
