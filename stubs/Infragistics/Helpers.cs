// Stand-in for the Infragistics WPF helpers and utilities.
using System;
using System.Windows;
using System.Windows.Media;

namespace Infragistics.Windows.Helpers
{
    /// <summary>A resource dictionary loaded from its Source.</summary>
    public class CachedResourceDictionary : ResourceDictionary { }
}

namespace Infragistics.Windows
{
    public static class Utilities
    {
        static DependencyObject Parent(DependencyObject d)
        {
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D) { var p = VisualTreeHelper.GetParent(d); if (p != null) return p; }
            return d is FrameworkElement fe ? fe.Parent : d is FrameworkContentElement fce ? fce.Parent : null;
        }

        /// <summary>The nearest ancestor of the given type (or one derived from it when allowSubclass).</summary>
        public static DependencyObject GetAncestorFromType(DependencyObject descendant, Type type, bool allowSubclass)
        {
            for (var d = descendant == null ? null : Parent(descendant); d != null; d = Parent(d))
                if (d.GetType() == type || (allowSubclass && type.IsInstanceOfType(d))) return d;
            return null;
        }

        /// <summary>The first descendant, depth first through the visual tree, of the given type (or a derived one when allowSubclass).</summary>
        public static DependencyObject GetDescendantFromType(DependencyObject ancestor, Type type, bool allowSubclass)
        {
            if (!(ancestor is Visual)) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(ancestor); i++)
            {
                var c = VisualTreeHelper.GetChild(ancestor, i);
                if (c.GetType() == type || (allowSubclass && type.IsInstanceOfType(c))) return c;
                var d = GetDescendantFromType(c, type, allowSubclass);
                if (d != null) return d;
            }
            return null;
        }
    }
}

namespace Infragistics.Windows.Helpers
{
    public static class FocusWithinManager
    {
        /// <summary>Whether the element or one of its descendants has keyboard focus.</summary>
        public static bool CheckFocusWithinHelper(DependencyObject element)
        {
            var focused = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
            for (var d = focused; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) ?? (d as FrameworkElement)?.Parent : (d as FrameworkContentElement)?.Parent)
                if (d == element) return true;
            return false;
        }
    }
}
