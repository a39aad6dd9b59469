// Stand-in for the Infragistics WPF editors, written from their callers in this tree. Each editor keeps
// its Value and Text; there is no template of its own.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.Helpers;

namespace Infragistics.Windows.Editors
{
    public abstract class ValueEditor : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueEditor)d).OnValueChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((ValueEditor)d).RaiseEvent(new RoutedPropertyChangedEventArgs<string>((string)e.OldValue, (string)e.NewValue, TextChangedEvent))));
        public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent("TextChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<string>), typeof(ValueEditor));
        /// <summary>Raised after Text changes, with the old and new text.</summary>
        public event RoutedPropertyChangedEventHandler<string> TextChanged { add { AddHandler(TextChangedEvent, value); } remove { RemoveHandler(TextChangedEvent, value); } }
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(ValueEditor));
        public static readonly DependencyProperty ValueTypeProperty = DependencyProperty.Register("ValueType", typeof(Type), typeof(ValueEditor), new PropertyMetadata(typeof(object)));

        public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public bool IsReadOnly { get { return (bool)GetValue(IsReadOnlyProperty); } set { SetValue(IsReadOnlyProperty, value); } }
        public Type ValueType { get { return (Type)GetValue(ValueTypeProperty); } set { SetValue(ValueTypeProperty, value); } }
        public bool IsInEditMode { get; private set; }
        /// <summary>Whether the value passes ValidateValue.</summary>
        public bool IsValueValid { get { Exception error; return ValidateValue(Value, out error); } }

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

    public class TextEditorBase : ValueEditor
    {
        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register("Format", typeof(string), typeof(TextEditorBase));
        /// <summary>The .NET format the value is shown with, e.g. "#,0.00".</summary>
        public string Format { get { return (string)GetValue(FormatProperty); } set { SetValue(FormatProperty, value); } }

        protected override void OnValueChanged(object previousValue, object currentValue)
        {
            var formattable = currentValue as IFormattable;
            if (formattable != null && !string.IsNullOrEmpty(Format)) Text = formattable.ToString(Format, null);
            else base.OnValueChanged(previousValue, currentValue);
        }
    }

    public class XamTextEditor : TextEditorBase
    {
        public TextAlignment TextAlignment { get; set; }
        /// <summary>Caret position in the text; kept between 0 and TextLength.</summary>
        public int SelectionStart { get { return Math.Min(selectionStart, TextLength); } set { selectionStart = Math.Max(0, value); } }
        int selectionStart;
        public int TextLength { get { return Text == null ? 0 : Text.Length; } }
    }

    public class XamMaskedEditor : TextEditorBase
    {
        /// <summary>Raised before the editor runs one of its commands; the stand-in spins nothing once it is let through.</summary>
        public event EventHandler<Infragistics.Windows.Controls.Events.ExecutingCommandEventArgs> ExecutingCommand;

        public XamMaskedEditor()
        {
            foreach (RoutedCommand command in new[] { MaskedEditorCommands.SpinUp, MaskedEditorCommands.SpinDown })
                CommandBindings.Add(new CommandBinding(command, (s, e) =>
                {
                    if (ExecutingCommand != null) ExecutingCommand(this, new Infragistics.Windows.Controls.Events.ExecutingCommandEventArgs(command));
                }));
        }

        /// <summary>Selects the whole text; nothing is drawn here, so there is no selection to keep.</summary>
        public void SelectAll() { }
    }

    public static class MaskedEditorCommands
    {
        public static readonly RoutedCommand SpinUp = new RoutedCommand("SpinUp", typeof(XamMaskedEditor));
        public static readonly RoutedCommand SpinDown = new RoutedCommand("SpinDown", typeof(XamMaskedEditor));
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
        IEnumerable itemsSource;
        /// <summary>The items given in code; ItemsSource, when set, takes their place.</summary>
        public System.Collections.ObjectModel.ObservableCollection<object> Items { get; } = new System.Collections.ObjectModel.ObservableCollection<object>();
        public IEnumerable ItemsSource { get { return itemsSource ?? Items; } set { itemsSource = value; } }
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

        /// <summary>The item of the list whose value is Value, or null.</summary>
        public object SelectedItem
        {
            get
            {
                if (Items != null)
                    foreach (var item in Items) if (Equals(Convert.ToString(Member(item, ValueMember)), Convert.ToString(Value))) return item;
                return null;
            }
            set { Value = value == null ? null : Member(value, ValueMember); }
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

        public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged;

        protected override void OnValueChanged(object previousValue, object currentValue)
        {
            base.OnValueChanged(previousValue, currentValue);
            if (SelectedItemChanged != null) SelectedItemChanged(this, new RoutedPropertyChangedEventArgs<object>(previousValue, currentValue));
        }

        public event RoutedEventHandler DropDownOpened;
        public event RoutedEventHandler DropDownClosed;
    }
}

namespace Infragistics.Windows.Controls.Events
{
    public class ExecutingCommandEventArgs : System.ComponentModel.CancelEventArgs
    {
        public ExecutingCommandEventArgs(System.Windows.Input.RoutedCommand command) { Command = command; }
        public System.Windows.Input.RoutedCommand Command { get; private set; }
    }
}
