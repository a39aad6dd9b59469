/*
 * A password control whose template holds a PasswordBox and a TextBox that show the same text,
 * kept in step through the _pass field. Each change handler copies the edited box into _pass and
 * into the other box, with isInternalChanged set so the echoed change event is ignored. The boxes
 * exist only after OnApplyTemplate; before that Password just stores the value. Keyboard focus
 * arriving on the control itself is passed on with a simulated Tab key.
 */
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
        /// <summary>
        /// Backing store for IsShow, default false; this class only gets and sets it.
        /// </summary>
        public static readonly DependencyProperty IsShowProperty = DependencyProperty.Register("IsShow", typeof(bool), typeof(PassBox), new FrameworkPropertyMetadata(false));
        

        /// <summary>
        /// Set while the control itself writes into a box or moves focus, so the change and focus
        /// handlers skip their work instead of looping.
        /// </summary>
        private bool isInternalChanged = false;
        private PasswordBox passwordBox = null;
        private TextBox plainTextBox = null;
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
                // Before the template is applied passwordBox is null and only _pass is kept;
                // OnApplyTemplate copies it in. Afterwards the PasswordChanged handler mirrors it
                // into the text box when that box is hidden.
                if (passwordBox != null) passwordBox.Password = _pass;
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
            // Runs at Background priority, after the click is handled; the flag stops
            // OnPreviewGotKeyboardFocus from sending a second Tab when this.Focus() moves focus.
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

            passwordBox = this.GetTemplateChild("txtPass") as PasswordBox;
            plainTextBox = this.GetTemplateChild("txtText") as TextBox;
            isInternalChanged = true;
            // Both boxes start with the stored password; the flag keeps the two assignments from
            // triggering the mirror handlers.
            passwordBox.Password = plainTextBox.Text = _pass;
            isInternalChanged = false;
        }

        private void txtText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            if (isInternalChanged || passwordBox == null) return;
            // Only the visible box is treated as the source, so edits to the text box are ignored
            // while the password box is shown.
            if (passwordBox.Visibility == Visibility.Visible) return;

            isInternalChanged = true;
            passwordBox.Password = _pass = plainTextBox.Text;
            isInternalChanged = false;
        }

        private void txtPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            if (isInternalChanged || plainTextBox == null) return;
            if (plainTextBox.Visibility == Visibility.Visible) return;

            isInternalChanged = true;
            plainTextBox.Text = _pass = passwordBox.Password;
            isInternalChanged = false;
        }

        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            base.OnPreviewGotKeyboardFocus(e);
            // Focus reaching an inner box is left alone; only focus landing on the control from
            // outside is forwarded.
            if (e.NewFocus == passwordBox || e.NewFocus == plainTextBox) return;
            if (isInternalChanged) return;
            if (this.IsKeyboardFocusWithin) return;
            
            // The Tab is sent after the focus change completes, moving focus onward from the
            // control itself.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
               
                Win32.SendKey(ModifierKeys.None, Key.Tab);
                
                }), DispatcherPriority.Background);

        }
       
    }
}
