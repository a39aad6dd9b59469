using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace DalnoLio
{
    public partial class PassBox : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty IsShowProperty = DependencyProperty.Register("IsShow", typeof(bool), typeof(PassBox), new FrameworkPropertyMetadata(false));
        

        private bool isInternalChanged = false;
        private PasswordBox pb = null;
        private TextBox tb = null;
        public PassBox()
        {
            InitializeComponent();
        }
        private string _pass = "";
        public string Password
        {
            set
            {
                _pass = value;
                if (pb != null) pb.Password = _pass;
            }
            get
            {
                return _pass;
            }
        }

        public bool IsShow
        {
            set
            {
                SetValue(IsShowProperty, value);
            }
            get
            {
                return (bool)GetValue(IsShowProperty);
            }
        }

 
        private void chk_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                isInternalChanged = true;
                this.Focus();
            
                Win32.SendKey(ModifierKeys.None, Key.Tab);
                isInternalChanged = false;
            }), DispatcherPriority.Background);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            pb = this.GetTemplateChild("txtPass") as PasswordBox;
            tb = this.GetTemplateChild("txtText") as TextBox;
            isInternalChanged = true;
            pb.Password = tb.Text = _pass;
            isInternalChanged = false;
        }

        private void txtText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            if (isInternalChanged || pb == null) return;
            if (pb.Visibility == Visibility.Visible) return;

            isInternalChanged = true;
            pb.Password = _pass = tb.Text;
            isInternalChanged = false;
        }

        private void txtPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            if (isInternalChanged || tb == null) return;
            if (tb.Visibility == Visibility.Visible) return;

            isInternalChanged = true;
            tb.Text = _pass = pb.Password;
            isInternalChanged = false;
        }

        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            base.OnPreviewGotKeyboardFocus(e);
            if (e.NewFocus == pb || e.NewFocus == tb) return;
            if (isInternalChanged) return;
            if (this.IsKeyboardFocusWithin) return;
            
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
               
                Win32.SendKey(ModifierKeys.None, Key.Tab);
                
                }), DispatcherPriority.Background);

        }
       
    }
}
