using System.Windows;

namespace DalnoLio
{
    /// <summary>
    /// 표준 메세지 박스.
    /// </summary>
    public sealed class MsgBoxEx
    {
        /// <summary>
        /// An empty or null id turns off the lookup, and the text is shown as it was given.
        /// </summary>
        public MsgBoxEx(string form_language_id)
        {
            FormLanguageId = form_language_id;
        }

        /// <summary>
        /// Message.xml문제열 조회의 주체가 되는 FormId
        /// </summary>
        private string FormLanguageId = "MessageLib";

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text, string title)
        {
            // All overloads default to the Asterisk icon and to Cancel as the default result. With
            // OK-only buttons, Cancel maps to Button3, which does not exist.
            return Show(id, text, title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text, string title)
        {
            return Show(text, title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text)
        {
            return Show(text, Sys.Var.M_FAST_VER, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text, string title, MessageBoxButton btn)
        {
            return Show(text, title, btn, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text, string title, MessageBoxButton btn)
        {
            return Show(id, text, title, btn, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text, MessageBoxButton btn)
        {
            return Show(text, Sys.Var.M_FAST_VER, btn, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text, MessageBoxButton btn)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, btn, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text, string title, MessageBoxButton btn, MessageBoxImage img)
        {
            return Show(text, title, btn, img, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text, string title, MessageBoxButton btn, MessageBoxImage img)
        {
            return Show(id, text, title, btn, img, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text, MessageBoxButton btn, MessageBoxImage img)
        {
            return Show(text, Sys.Var.M_FAST_VER, btn, img, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text, MessageBoxButton btn, MessageBoxImage img)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, btn, img, MessageBoxResult.Cancel);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text, MessageBoxButton btn, MessageBoxImage img, MessageBoxResult defbutton)
        {
            return Show(text, Sys.Var.M_FAST_VER, btn, img, defbutton);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text, MessageBoxButton btn, MessageBoxImage img, MessageBoxResult defbutton)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, btn, img, defbutton);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(string text, string title, MessageBoxButton btn, MessageBoxImage img, MessageBoxResult defbutton)
        {
            return ExMessageBox.Show(text, title, btn, img, defbutton);
        }

        /// <summary>
        /// 창이 뜨는 경우의 종류
        /// </summary>
        public MessageBoxResult Show(int id, string text, string title, MessageBoxButton btn, MessageBoxImage img, MessageBoxResult defbutton)
        {
            // Unlike ExMessageBox, the id is always looked up in this instance's form file, even
            // when it is negative.
            string msg = text;
            if (!string.IsNullOrEmpty(FormLanguageId))
                msg = ExMessageBox.GetMessage(FormLanguageId, id, StartupBase.M_LAN, text);

            // Goes through ExMessageBox, so the CustomMsgBox setting and the focus handling still
            // apply.
            return ExMessageBox.Show(msg, title, btn, img, defbutton);
        }
    }
}
