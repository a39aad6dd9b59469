// The string table that FrmLogin reads. Its data is not in the tree; StringTable reads it by number
// from the part's embedded table and decodes nothing.
namespace ManageFile.Core
{
    /// <summary>The part's hidden strings, read by number from the embedded ManageFile.Core.StringTable table (absent).</summary>
    internal static class StringTable
    {
        static readonly System.Resources.ResourceManager data = new System.Resources.ResourceManager("ManageFile.Core.StringTable", typeof(StringTable).Assembly);
        internal static string ReadString(int id) { return data.GetString(id.ToString()); }
    }
}
