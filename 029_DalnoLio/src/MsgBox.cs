/*
 * Builds and shows the MsgDialog window used when the custom message box is chosen. The shorter
 * Show overloads fill in OK, Asterisk and a Cancel default in turn and all end in the six-argument
 * one. That overload sets text, icon, buttons with lang and default button, then shows the window
 * modally and returns its ButtonResult. Create applies the same setup but returns the window
 * unshown.
 */
using System.Windows;

namespace DalnoLio
{
    /// <summary>
    /// 표준 메세지 박스.
    /// </summary>
    public sealed class MsgBox
    {
        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public static MessageBoxResult Show(string lang, string msg, string title)
        {
            return Show(lang, msg, title, MessageBoxButton.OK);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public static MessageBoxResult Show(string lang, string msg, string title, MessageBoxButton btn)
        {
            return Show(lang, msg, title, btn, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public static MessageBoxResult Show(string lang, string msg, string title, MessageBoxButton btn, MessageBoxImage img)
        {
            return Show(lang, msg, title, btn, img, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public static MessageBoxResult Show(string lang, string msg, string title, MessageBoxButton btn, MessageBoxImage img, MessageBoxResult defbutton)
        {
            MsgDialog box = new MsgDialog(msg, title);
            box.txt.Text = msg;
            box.SetMessageIcon(img);
            box.SetMessageButton(btn, lang);
            box.SetMessageDefaultButton(defbutton);

            // ShowDialog blocks until the window closes, so ButtonResult is read only afterwards.
            box.ShowDialog();
            return box.ButtonResult;
        }

        /// <summary>
        /// The caller shows the returned dialog and reads its ButtonResult.
        /// </summary>
        public static MsgDialog Create(string lang, string msg, string title, MessageBoxButton btn, MessageBoxImage img, MessageBoxResult defbutton)
        {
            MsgDialog box = new MsgDialog(msg, title);
            box.txt.Text = msg;
            box.SetMessageIcon(img);
            box.SetMessageButton(btn, lang);
            box.SetMessageDefaultButton(defbutton);

            return box;
        }
    }
}
