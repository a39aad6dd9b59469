/*
 * Looks up the toolbar's buttons by name and hides the buttons whose names match a given list. The
 * name lookup and the Items array both read the items held in tbList.
 */
#region

using Infragistics.Windows.Controls;
using Infragistics.Windows.Editors;
using DalnoLio;
using ZalveMex;
using GarviDor;
using GarriLio.SM.FormBrowse;
using GarriLio.SM.FormBrowse2;
using GarriLio.SM.FrameBrowse;
using GarriLio.SM.SMFrameBrowse;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Keyboard = System.Windows.Input.Keyboard;

using Infragistics.Windows.DataPresenter;

#endregion

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for ListToolBar.xaml
    /// </summary>
    public partial class ListToolBar
    {
        #region Public Properties

        /// <summary>
        /// Case-insensitive lookup that returns the first matching button, or null when the name is
        /// null, empty or unmatched.
        /// </summary>
        public ToolBarButton this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                    return null;
                // Calling Equals on the argument rather than on x.Name means buttons with a null
                // Name simply fail to match.
                var item = Items.FirstOrDefault(x => name.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                return item;
            }
        }

        public ToolBarButton[] Items
        {
            get
            {
                // Cast throws if tbList holds any item that is not a ToolBarButton. Each read
                // builds a new array.
                return tbList.Items.Cast<ToolBarButton>().ToArray();
            }
        }

        public void SetHidden(string[] names)
        {
            if (names == null || names.Length == 0)
                return;
            // Reads tbList directly and skips unnamed or non-button items, so this loop cannot hit
            // the cast failure in Items.
            foreach (var btn in tbList.Items)
            {
                if (!(btn is ToolBarButton) || String.IsNullOrEmpty((btn as ToolBarButton).Name))
                    continue;
                // This only collapses buttons. Buttons already hidden stay hidden even when their
                // names are absent from this call.
                if (names.Any(x => (btn as ToolBarButton).Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    (btn as ToolBarButton).Visibility = Visibility.Collapsed;
            }

        }
        #endregion
    }
}
