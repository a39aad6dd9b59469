using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>Base window of the product's screens: Enter moves to the next control, Escape closes.</summary>
    public class Form : Window
    {
        /// <summary>Closed without confirming; the caller reads it after ShowDialog.</summary>
        public bool IsCancel { get; set; } = true;
        public bool IsReadOnly { get; set; }
        public bool IsOnCanceling { get; set; }
        public bool EscToClose { get; set; } = true;
        /// <summary>Id of the screen in the language files.</summary>
        public string LanguageID { get; set; }
        /// <summary>The session's language is Vietnamese (StartupBase.M_LAN).</summary>
        public bool IsVie { get { return StartupBase.IsVie; } }

        /// <summary>
        /// Sets the captions of the named elements under root (the window when null) for the
        /// language (the session's when null) from the screen's language file, Lang\Message\
        /// &lt;LanguageID&gt;.xml; an element the file has no caption for keeps its own.
        /// </summary>
        public void ChangeLanguage(string lan = null, DependencyObject root = null)
        {
            if (!string.IsNullOrEmpty(LanguageID)) SetCaptions(root ?? this, lan ?? StartupBase.M_LAN);
        }

        /// <summary>The caption goes to a window's title, a group's or tab's header, a label's or button's text.</summary>
        void SetCaptions(DependencyObject element, string lan)
        {
            FrameworkElement named = element as FrameworkElement;
            string caption = named == null || named.Name == "" ? null : ExMessageBox.GetCaption(LanguageID, named.Name, lan);
            if (caption != null)
            {
                if (named is Window) ((Window)named).Title = caption;
                else if (named is HeaderedContentControl) ((HeaderedContentControl)named).Header = caption;
                else if (named is ContentControl && ((ContentControl)named).Content is string) ((ContentControl)named).Content = caption;
                else if (named is TextBlock) ((TextBlock)named).Text = caption;
            }
            foreach (object child in LogicalTreeHelper.GetChildren(element))
                if (child is DependencyObject) SetCaptions((DependencyObject)child, lan);
        }

        public virtual void EditLanguage()
        {
        }

        public virtual void MultiRecordAction(BasicGridView grid, string action)
        {
        }

        public virtual bool OnCanFocus(Cell cell)
        {
            return true;
        }

        /// <summary>Whether Enter on this element moves focus to the next control.</summary>
        protected virtual bool IsEnterToPassObject(object sender)
        {
            return sender is TextBox || sender is ComboBox || sender is CheckBox;
        }

        /// <summary>
        /// Escape closes and Enter moves on only when no control has handled the key, not in a
        /// popup (a look-up list) and not from a TextBox that accepts returns.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            Visual source = e.OriginalSource as Visual;
            if (e.Handled || Keyboard.Modifiers != ModifierKeys.None || (source != null && !IsAncestorOf(source))) return;
            if (e.Key == Key.Escape && EscToClose)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == Key.Enter && IsEnterToPassObject(e.OriginalSource) && !(e.OriginalSource is TextBox && ((TextBox)e.OriginalSource).AcceptsReturn))
            {
                UIElement element = e.OriginalSource as UIElement;
                if (element != null && element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))) e.Handled = true;
            }
        }

        /// <summary>Nearest visual ancestor of type T.</summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child == null ? null : VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T)) parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>First visual descendant of type T with the given name (any name when null).</summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T;
                if (found != null && (childName == null || (child as FrameworkElement)?.Name == childName)) return found;
                found = FindChild<T>(child, childName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Nearest ancestor of type T, following the visual parent or else the templated parent.</summary>
        public static T FindParentOrTemplateParentOf<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                parent = (parent is Visual ? VisualTreeHelper.GetParent(parent) : null) ?? (parent as FrameworkElement)?.TemplatedParent;
                if (parent is T) return (T)parent;
            }
            return null;
        }
    }

    /// <summary>Window of a list's add/edit/view form.</summary>
    public class FormList : Form
    {
    }
}
