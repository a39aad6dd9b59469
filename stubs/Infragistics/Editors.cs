// Stand-in for the Infragistics WPF editors, written from their callers in this tree. Each editor keeps
// its Value and Text; there is no template of its own.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.Helpers;

namespace Infragistics.Windows.Editors
{
    public abstract class ValueEditor : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueEditor)d).OnValueChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(ValueEditor));
        public static readonly DependencyProperty ValueTypeProperty = DependencyProperty.Register("ValueType", typeof(Type), typeof(ValueEditor), new PropertyMetadata(typeof(object)));

        public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public bool IsReadOnly { get { return (bool)GetValue(IsReadOnlyProperty); } set { SetValue(IsReadOnlyProperty, value); } }
        public Type ValueType { get { return (Type)GetValue(ValueTypeProperty); } set { SetValue(ValueTypeProperty, value); } }
        public bool IsInEditMode { get; private set; }

        public virtual bool CanEditType(Type type) { return true; }
        public virtual bool CanRenderType(Type type) { return true; }

        protected virtual void OnValueChanged(object previousValue, object currentValue)
        {
            Text = currentValue == null ? null : Convert.ToString(currentValue);
        }

        /// <summary>Whether the editor accepts the value; the base accepts any value of its ValueType.</summary>
        public virtual bool ValidateValue(object value, out Exception error)
        {
            error = null;
            if (value == null || ValueType == null || ValueType.IsInstanceOfType(value)) return true;
            try { Convert.ChangeType(value, Nullable.GetUnderlyingType(ValueType) ?? ValueType); return true; }
            catch (Exception ex) { error = ex; return false; }
        }

        public bool StartEditMode() { if (IsReadOnly) return false; IsInEditMode = true; return true; }
        public void EndEditMode(bool acceptChanges, bool force) { IsInEditMode = false; }
    }

    public class TextEditorBase : ValueEditor { }

    public class XamTextEditor : TextEditorBase { }

    public class XamMaskedEditor : TextEditorBase
    {
        public string Mask { get; set; }
    }

    public class XamNumericEditor : XamMaskedEditor { }

    public class XamDateTimeEditor : XamMaskedEditor { }

    public class XamCheckEditor : ValueEditor
    {
        public bool? IsChecked { get { return Value as bool?; } set { Value = value; } }
    }

    /// <summary>An item of a combo editor's list: the value kept and the text shown.</summary>
    public class ComboBoxDataItem : DependencyObjectNotifier
    {
        public ComboBoxDataItem() { }
        public ComboBoxDataItem(object value, string displayText) { Value = value; DisplayText = displayText; }
        public object Value { get; set; }
        public string DisplayText { get; set; }
        public object Tag { get { return tag; } set { tag = value; RaisePropertyChangedEvent(); } }
        object tag;
        public override string ToString() { return DisplayText; }
    }

    public class ComboBoxItemsProvider : DependencyObject
    {
        public IEnumerable ItemsSource { get; set; }
        public string DisplayMemberPath { get; set; }
        public string ValuePath { get; set; }
    }

    public class XamComboEditor : TextEditorBase
    {
        public IEnumerable ItemsSource { get; set; }
        public ComboBoxItemsProvider ItemsProvider { get; set; }
        public string DisplayMemberPath { get; set; }
        public string ValuePath { get; set; }
        public string DisplayText { get { return Text; } }
        public bool LimitToList { get; set; }

        IEnumerable Items { get { return ItemsSource ?? (ItemsProvider != null ? ItemsProvider.ItemsSource : null); } }
        string ValueMember { get { return ValuePath ?? (ItemsProvider != null ? ItemsProvider.ValuePath : null); } }

        static object Member(object item, string path)
        {
            if (item is ComboBoxDataItem cdi) return cdi.Value;
            if (string.IsNullOrEmpty(path) || item == null) return item;
            var p = System.ComponentModel.TypeDescriptor.GetProperties(item)[path];
            return p == null ? item : p.GetValue(item);
        }

        /// <summary>The position in the list of the item whose value is Value, or -1.</summary>
        public int SelectedIndex
        {
            get
            {
                int i = 0;
                if (Items != null)
                    foreach (var item in Items) { if (Equals(Convert.ToString(Member(item, ValueMember)), Convert.ToString(Value))) return i; i++; }
                return -1;
            }
            set
            {
                int i = 0;
                if (Items != null)
                    foreach (var item in Items) { if (i++ == value) { Value = Member(item, ValueMember); return; } }
                Value = null;
            }
        }

        public override bool ValidateValue(object value, out Exception error)
        {
            error = null;
            if (!LimitToList || value == null || Items == null) return true;
            foreach (var item in Items)
                if (Equals(Convert.ToString(Member(item, ValueMember)), Convert.ToString(value))) return true;
            error = new ArgumentException("The value is not in the list.");
            return false;
        }

        public event RoutedEventHandler DropDownOpened;
        public event RoutedEventHandler DropDownClosed;
    }
}
