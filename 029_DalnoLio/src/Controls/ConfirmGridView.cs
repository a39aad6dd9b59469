using System;
using System.Windows;
using System.Windows.Controls;

namespace DalnoLio
{
    /// <summary>Values of ConfirmGridView.ButtonType.</summary>
    public static class ButtonType
    {
        /// <summary>Only the OK button (a form opened to view).</summary>
        public const int SaveSkip = 1;
    }

    /// <summary>OK and Cancel buttons of a confirm panel.</summary>
    public class ConfirmButtonPanel : StackPanel
    {
        public Button btnOk = new Button { Name = "btnOk", MinWidth = 80, Margin = new Thickness(2), IsDefault = false };
        public Button btnCancel = new Button { Name = "btnCancel", MinWidth = 80, Margin = new Thickness(2) };

        public ConfirmButtonPanel()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Right;
            btnOk.Content = StartupBase.IsVie ? "Nhận" : "OK";
            btnCancel.Content = StartupBase.IsVie ? "Hủy bỏ" : "Cancel";
            Children.Add(btnOk);
            Children.Add(btnCancel);
        }
    }

    /// <summary>
    /// Panel of a form's content with OK/Cancel buttons docked at its bottom. ButtonType 0 shows
    /// both buttons, 1 (ButtonType.SaveSkip) only OK.
    /// </summary>
    public class ConfirmGridView : DockPanel
    {
        public delegate void OkHandler(object sender, RoutedEventArgs e);

        public event OkHandler OnOk;
        /// <summary>Raised by Cancel; with no handler, Cancel closes the panel's window.</summary>
        public event RoutedEventHandler OnCancel;

        public ConfirmButtonPanel pnlButton = new ConfirmButtonPanel();

        public ConfirmGridView()
        {
            SetDock(pnlButton, Dock.Bottom);
            Children.Add(pnlButton);
            pnlButton.btnOk.Click += (s, e) => { if (OnOk != null) OnOk(this, e); };
            pnlButton.btnCancel.Click += (s, e) => { if (OnCancel != null) OnCancel(this, e); else Window.GetWindow(this)?.Close(); };
        }

        int buttonType;
        public int ButtonType
        {
            get { return buttonType; }
            set
            {
                buttonType = value;
                pnlButton.btnCancel.Visibility = value == DalnoLio.ButtonType.SaveSkip ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>Handlers of OnOk in the order they run.</summary>
        public Delegate[] ListEventOnOk()
        {
            return OnOk == null ? new Delegate[0] : OnOk.GetInvocationList();
        }
    }
}
