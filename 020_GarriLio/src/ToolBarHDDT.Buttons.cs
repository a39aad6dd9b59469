/*
 * Looks up and hides buttons on the tbHDDT toolbar by name, matching names case-insensitively; the
 * indexer searches the array that Items builds from the toolbar's current children.
 */
using DalnoLio;
using GarviDor;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for ToolBarHDDT.xaml
    /// </summary>
    public partial class ToolBarHDDT : UserControl
    {
        public DalnoLio.ToolBarButton this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name)) return null;
                // Returns the first match, so with duplicate names the later buttons are never
                // returned; no match gives null.
                var button = Items.FirstOrDefault(x => name.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                return button;
            }
        }
        public DalnoLio.ToolBarButton[] Items
        {
            get
            {
                // Builds a new array on each read, so it does not follow later changes to the
                // toolbar.
                return tbHDDT.Items.Cast<DalnoLio.ToolBarButton>().ToArray();
            }
        }
        public void SetHidden(string[] names)
        {
            if (names == null || names.Length == 0) return;
            foreach (DalnoLio.ToolBarButton btn in tbHDDT.Items)
            {
                if (btn == null || string.IsNullOrEmpty(btn.Name)) continue;
                // Hidden keeps the button's layout space; buttons not named keep their visibility,
                // so earlier hides stay.
                if (names.Any(x => btn.Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    btn.Visibility = Visibility.Hidden;
            }
        }
    }
}
