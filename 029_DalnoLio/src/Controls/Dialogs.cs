using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DalnoLio
{
    /// <summary>Message dialog of MsgBox: text, icon, buttons in the session language.</summary>
    public class MsgDialog : Window
    {
        public TextBlock txt = new TextBlock();
        public MessageBoxResult ButtonResult { get; set; }
        private readonly StackPanel buttons = new StackPanel();

        public MsgDialog(string msg, string title)
        {
            Title = title;
            txt.Text = msg;
            txt.TextWrapping = TextWrapping.Wrap;
            txt.Margin = new Thickness(12);
            buttons.Orientation = Orientation.Horizontal;
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            buttons.Margin = new Thickness(8);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(txt);
            Content = panel;
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 280;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
        }

        /// <summary>Shows the system icon of the kind (error, question, warning, information) left of the text; None shows none.</summary>
        public void SetMessageIcon(MessageBoxImage img)
        {
            Icon icon = img == MessageBoxImage.Error ? SystemIcons.Hand : img == MessageBoxImage.Question ? SystemIcons.Question
                : img == MessageBoxImage.Warning ? SystemIcons.Exclamation : img == MessageBoxImage.Information ? SystemIcons.Asterisk : null;
            if (icon == null) return;
            System.Windows.Controls.Image image = new System.Windows.Controls.Image { Width = 32, Height = 32, Margin = new Thickness(12, 12, 0, 12), VerticalAlignment = VerticalAlignment.Top };
            image.Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            DockPanel.SetDock(image, Dock.Left);
            ((DockPanel)Content).Children.Insert(1, image);
        }

        /// <summary>
        /// Adds the buttons, labelled in Vietnamese for lang "V" and in English otherwise. Closing
        /// the window without a button answers as MessageBox does: OK, else Cancel, else No.
        /// </summary>
        public void SetMessageButton(MessageBoxButton btn, string lang)
        {
            bool vie = lang == "V";
            buttons.Children.Clear();
            if (btn == MessageBoxButton.OK || btn == MessageBoxButton.OKCancel) AddButton(MessageBoxResult.OK, vie ? "Đồng ý" : "OK");
            if (btn == MessageBoxButton.YesNo || btn == MessageBoxButton.YesNoCancel)
            {
                AddButton(MessageBoxResult.Yes, vie ? "Có" : "Yes");
                AddButton(MessageBoxResult.No, vie ? "Không" : "No");
            }
            if (btn == MessageBoxButton.OKCancel || btn == MessageBoxButton.YesNoCancel) AddButton(MessageBoxResult.Cancel, vie ? "Hủy bỏ" : "Cancel");
            ButtonResult = btn == MessageBoxButton.OK ? MessageBoxResult.OK : btn == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        }

        private void AddButton(MessageBoxResult result, string text)
        {
            Button b = new Button { Content = text, Tag = result, MinWidth = 75, Margin = new Thickness(4, 0, 0, 0) };
            b.IsCancel = result == MessageBoxResult.Cancel;
            b.Click += (s, e) => { ButtonResult = result; Close(); };
            buttons.Children.Add(b);
        }

        /// <summary>The button of this answer takes Enter and the focus; the first button when none matches.</summary>
        public void SetMessageDefaultButton(MessageBoxResult result)
        {
            Button first = null;
            foreach (Button b in buttons.Children)
            {
                if (first == null) first = b;
                if ((MessageBoxResult)b.Tag == result) first = b;
            }
            if (first == null) return;
            first.IsDefault = true;
            Loaded += (s, e) => first.Focus();
        }

        /// <summary>Size of the message text.</summary>
        public void SetSize(double width, double height)
        {
            txt.Width = width;
            txt.Height = height;
        }
    }
}
