namespace SysLib
{
    /// <summary>Text helpers of the report module (SysReport): encrypted connection keys.</summary>
    public static class Asys
    {
        public static bool IsNullOrEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>Reverses SmEncrypt.ShiftPrintable(text, "", 0), the printable shift cipher.</summary>
        public static string Decrypt(string s)
        {
            return SmEncrypt.ShiftPrintable(s, "", 1);
        }
    }
}
