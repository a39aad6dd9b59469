namespace ManageFile
{
    /// <summary>Helpers the windows share.</summary>
    internal static class Global
    {
        /// <summary>The whole number the text holds, or 0 when it holds none.</summary>
        internal static int parseInt(string text)
        {
            int value;
            int.TryParse(text, out value);
            return value;
        }
    }

    /// <summary>Values the windows share.</summary>
    internal static class GlobalVariable
    {
        internal static readonly LanguageText Language = new LanguageText();
    }

    /// <summary>
    /// The four labels that FrmBrowse joins with a row's values into App.SelectedFolderPath, the connection
    /// string of FrmMain; FrmLogin joins the same four with its boxes, so they are the same hidden strings.
    /// </summary>
    internal class LanguageText
    {
        internal string Sources_folder { get { return Core.StringTable.ReadString(2353); } }
        internal string File_name { get { return Core.StringTable.ReadString(2378); } }
        internal string Client_code { get { return Core.StringTable.ReadString(2413); } }
        internal string Source_folder { get { return Core.StringTable.ReadString(2432); } }
    }
}
