// The voucher-entry window of the voucher library (SmVcLib4), missing from the tree: the window that
// hosts VcNhacviec. Written from its callers: VcNhacviec binds its IsEditMode to the window's.
using System.Windows;

namespace SmVcLib4
{
    /// <summary>
    /// Base of the voucher-entry windows. IsEditMode is true while a voucher is being added or edited,
    /// so the controls placed on the window follow it.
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
