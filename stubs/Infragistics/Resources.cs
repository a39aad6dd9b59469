// Stand-in for Infragistics' resource customizer and the editors' section list: the
// customizer keeps the strings set on it by name.
using System.Collections.Generic;
using System.Windows.Controls;

namespace Infragistics.Windows.Resources
{
    public static class Customizer
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static void SetCustomizedString(string name, string value)
        {
            strings[name] = value;
        }
    }
}

namespace Infragistics.Windows.Editors
{
    /// <summary>The focusable part inside a masked or numeric editor that holds its sections.</summary>
    public class SectionsList : Control
    {
    }
}
