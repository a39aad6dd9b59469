using System.Windows;

namespace SmVcLib4
{
    /// <summary>
    /// Base of the voucher-entry windows, the windows that host VcNhacviec. IsEditMode is true while
    /// a voucher is being added or edited; VcNhacviec binds its own IsEditMode to it.
    /// </summary>
    public class FormTrans : DalnoLio.Form
    {
        public bool IsEditMode
        {
            get { return (bool)GetValue(IsEditModeProperty); }
            set { SetValue(IsEditModeProperty, value); }
        }

        public static readonly DependencyProperty IsEditModeProperty =
            DependencyProperty.Register("IsEditMode", typeof(bool), typeof(FormTrans), new PropertyMetadata(false));
    }
}
