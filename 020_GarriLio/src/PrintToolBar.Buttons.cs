using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalnoLio;
using GarviDor;

namespace GarriLio
{
    public partial class PrintToolBar : UserControl
    {
        /// <summary>
        /// Tra ra mot button trong thanh menu qua ten
        /// </summary>
        public ToolBarButton this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name)) return null;
                ToolBarButton btn = Items.FirstOrDefault(x => name.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                return btn;
            }
        }
        /// <summary>
        /// Lay cac button trong toolbar
        /// </summary>
        public ToolBarButton[] Items
        {
            get
            {
                // Every toolbar item must be a ToolBarButton, otherwise Cast throws.
                return tbReport.Items.Cast<ToolBarButton>().ToArray();
            }
        }
        /// <summary>
        /// Hide the toolbar buttons based on the name. example: toolbar.SetHidden(new[] { "btnEdit", "btnPrint" })
        /// </summary>
        public void SetHidden(string[] names)
        {
            // A null or empty list changes nothing. Buttons not named stay as they are, and names
            // are matched without regard to case.
            if (names == null || names.Length == 0) return;
            foreach (ToolBarButton btn in tbReport.Items)
            {
                if (btn == null || string.IsNullOrEmpty(btn.Name)) continue;
                if (names.Any(x => btn.Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    btn.Visibility = Visibility.Hidden;

            }
        }
    }
}
