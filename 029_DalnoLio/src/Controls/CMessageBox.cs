using System.Windows.Forms;

namespace DalnoLio.SmWinMessage
{
    /// <summary>The message box of ExMessageBox when no custom box is configured (Windows Forms box).</summary>
    public static class CMessageBox
    {
        public static DialogResult Show(string lang, string text)
        {
            return MessageBox.Show(text);
        }

        public static DialogResult Show(string lang, string text, string caption)
        {
            return MessageBox.Show(text, caption);
        }

        public static DialogResult Show(string lang, string text, string caption, MessageBoxButtons buttons)
        {
            return MessageBox.Show(text, caption, buttons);
        }

        public static DialogResult Show(string lang, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static DialogResult Show(string lang, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }
    }
}
