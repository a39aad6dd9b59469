using System.Windows;
using System.Windows.Controls;

namespace DalnoLio
{
    /// <summary>Message dialog of MsgBox: text, icon, buttons in the session language.</summary>
    public class MsgDialog : Window
    {
        public TextBlock txt = new TextBlock();
        public MessageBoxResult ButtonResult { get; set; }

        public MsgDialog(string msg, string title)
        {
            Title = title;
        }

        public void SetMessageIcon(MessageBoxImage img)
        {
        }

        public void SetMessageButton(MessageBoxButton btn, string lang)
        {
        }

        public void SetMessageDefaultButton(MessageBoxResult result)
        {
        }

        /// <summary>Size of the message text.</summary>
        public void SetSize(double width, double height)
        {
            txt.Width = width;
            txt.Height = height;
        }
    }
}
