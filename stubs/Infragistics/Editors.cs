// Stand-in for the Infragistics WPF editors. Each editor keeps its Value and Text: Text shows Value (with
// Format, a combo editor its item's display text) and what is typed is read back into Value, both in the
// culture of the editor's Language when it or an ancestor sets one, else in the thread's. Their looks
// are in Themes/Generic.xaml: a text box, a check box for the check editor, a drop-down list for the combo.
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Helpers;

namespace Infragistics.Windows.Editors
{
    public abstract class ValueEditor : Control
    {
        static ValueEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ValueEditor), new FrameworkPropertyMetadata(typeof(ValueEditor)));
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) =>
            {
                ((ValueEditor)d).OnValueChanged(e.OldValue, e.NewValue);
                ((ValueEditor)d).RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
            }));
        internal static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(ValueEditor));
        /// <summary>Raised after Value changes, with the old and new value.</summary>
        internal event RoutedPropertyChangedEventHandler<object> ValueChanged { add { AddHandler(ValueChangedEvent, value); } remove { RemoveHandler(ValueChangedEvent, value); } }
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueEditor)d).OnTextChanged((string)e.OldValue, (string)e.NewValue)));
        public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent("TextChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<string>), typeof(ValueEditor));
        /// <summary>Raised after Text changes, with the old and new text.</summary>
        public event RoutedPropertyChangedEventHandler<string> TextChanged { add { AddHandler(TextChangedEvent, value); } remove { RemoveHandler(TextChangedEvent, value); } }
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(ValueEditor),
            new PropertyMetadata(false, (d, e) => ((ValueEditor)d).ShowReadOnly()));

        public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public bool IsReadOnly { get { return (bool)GetValue(IsReadOnlyProperty); } set { SetValue(IsReadOnlyProperty, value); } }
        internal Type ValueType { get; set; } = typeof(object);
        public bool IsInEditMode { get; private set; }
        /// <summary>Whether the value passes ValidateValue.</summary>
        public bool IsValueValid { get { Exception error; return ValidateValue(Value, out error); } }

        public virtual bool CanEditType(Type type) { return true; }
        public virtual bool CanRenderType(Type type) { return true; }

        protected virtual void OnValueChanged(object previousValue, object currentValue)
        {
            ShowValue();
        }

        /// <summary>The text that shows a value.</summary>
        protected virtual string TextOf(object value) { return value == null ? null : Convert.ToString(value, Culture); }

        /// <summary>The culture of the editor's Language when it or an ancestor sets one, else the thread's.</summary>
        internal CultureInfo Culture
        {
            get { return DependencyPropertyHelper.GetValueSource(this, LanguageProperty).BaseValueSource == BaseValueSource.Default ? CultureInfo.CurrentCulture : Language.GetSpecificCulture(); }
        }

        /// <summary>Text follows a change of the editor's Language.</summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == LanguageProperty) ShowValue();
        }

        bool showingValue, readingText;
        /// <summary>Shows Value as Text, but not while Text is being read into Value.</summary>
        internal void ShowValue()
        {
            if (readingText) return;
            showingValue = true;
            SetCurrentValue(TextProperty, TextOf(Value));
            showingValue = false;
        }

        /// <summary>Raises TextChanged; text typed or set, not shown from Value, is read into Value first.</summary>
        void OnTextChanged(string oldText, string newText)
        {
            if (!showingValue)
            {
                readingText = true;
                SetCurrentValue(ValueProperty, ValueFromText(newText));
                readingText = false;
            }
            RaiseEvent(new RoutedPropertyChangedEventArgs<string>(oldText, newText, TextChangedEvent));
        }

        /// <summary>The value the text stands for: as ValueType (a number for a numeric editor, a date for a date editor,
        /// else the text itself); blank text is null, and text that does not read as one leaves Value as it is.</summary>
        object ValueFromText(string text)
        {
            var type = Nullable.GetUnderlyingType(ValueType) ?? ValueType;
            if (type == typeof(object)) type = this is XamNumericEditor ? typeof(decimal) : this is XamDateTimeEditor ? typeof(DateTime) : typeof(string);
            if (type == typeof(string)) return text;
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return Convert.ChangeType(text, type, Culture); }
            catch (SystemException) { return Value; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ShowReadOnly();
        }

        /// <summary>The look's part (PART_Editor) lets the mouse and keyboard pass by while the editor is read-only.</summary>
        void ShowReadOnly()
        {
            var part = GetTemplateChild("PART_Editor") as UIElement;
            if (part != null) part.Focusable = part.IsHitTestVisible = !IsReadOnly;
        }

        /// <summary>The keyboard given to the editor goes on to its part, with the text selected.</summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            var part = GetTemplateChild("PART_Editor") as UIElement;
            if (e.NewFocus == this && part != null && part.Focus() && part is TextBox) ((TextBox)part).SelectAll();
        }

        object startValue;
        /// <summary>The editor is in edit mode while it has the keyboard, unless read-only.</summary>
        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (!(bool)e.NewValue) EndEditMode(true, false);
            else if (!IsReadOnly) { startValue = Value; IsInEditMode = true; }
        }

        /// <summary>Whether the editor accepts the value; the base accepts any value of its ValueType.</summary>
        public virtual bool ValidateValue(object value, out Exception error)
        {
            error = null;
            if (value == null || ValueType == null || ValueType.IsInstanceOfType(value)) return true;
            try { Convert.ChangeType(value, Nullable.GetUnderlyingType(ValueType) ?? ValueType); return true; }
            catch (Exception ex) { error = ex; return false; }
        }

        /// <summary>Enters edit mode by taking the keyboard, unless read-only.</summary>
        public bool StartEditMode()
        {
            if (IsReadOnly) return false;
            if (!IsKeyboardFocusWithin) Focus();
            return IsInEditMode;
        }

        /// <summary>Leaves edit mode, putting back the value it started with unless acceptChanges, and shows the value;
        /// the editor of a grid cell tells the grid.</summary>
        public void EndEditMode(bool acceptChanges, bool force)
        {
            if (!IsInEditMode) return;
            if (!acceptChanges) SetCurrentValue(ValueProperty, startValue);
            IsInEditMode = false;
            ShowValue();
            var presenter = Parent as CellValuePresenter;
            if (presenter != null && presenter.Cell != null) presenter.Cell.DataPresenter.EndedEditMode(presenter.Cell, this, acceptChanges);
        }
    }

    public class TextEditorBase : ValueEditor
    {
        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register("Format", typeof(string), typeof(TextEditorBase),
            new PropertyMetadata(null, (d, e) => ((ValueEditor)d).ShowValue()));
        /// <summary>The .NET format the value is shown with, e.g. "#,0.00".</summary>
        public string Format { get { return (string)GetValue(FormatProperty); } set { SetValue(FormatProperty, value); } }

        protected override string TextOf(object value)
        {
            var formattable = value as IFormattable;
            return formattable != null && !string.IsNullOrEmpty(Format) ? formattable.ToString(Format, Culture) : base.TextOf(value);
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

        /// <summary>Selects the whole text.</summary>
        public void SelectAll()
        {
            var text = GetTemplateChild("PART_Editor") as TextBox;
            if (text != null) text.SelectAll();
        }
    }

    public static class MaskedEditorCommands
    {
        public static readonly RoutedCommand SpinUp = new RoutedCommand("SpinUp", typeof(XamMaskedEditor));
        public static readonly RoutedCommand SpinDown = new RoutedCommand("SpinDown", typeof(XamMaskedEditor));
    }

    public class XamNumericEditor : XamMaskedEditor { }

    /// <summary>A date editor; the date is shown in the short date pattern unless Format says otherwise.</summary>
    public class XamDateTimeEditor : XamMaskedEditor
    {
        static XamDateTimeEditor() { FormatProperty.OverrideMetadata(typeof(XamDateTimeEditor), new PropertyMetadata("d")); }
    }

    public class XamCheckEditor : ValueEditor
    {
        static XamCheckEditor() { DefaultStyleKeyProperty.OverrideMetadata(typeof(XamCheckEditor), new FrameworkPropertyMetadata(typeof(XamCheckEditor))); }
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
        static XamComboEditor() { DefaultStyleKeyProperty.OverrideMetadata(typeof(XamComboEditor), new FrameworkPropertyMetadata(typeof(XamComboEditor))); }

        IEnumerable itemsSource;
        public IEnumerable ItemsSource { get { return itemsSource; } set { itemsSource = value; ShowItems(); ShowValue(); } }
        public ComboBoxItemsProvider ItemsProvider { get; set; }
        public string DisplayMemberPath { get; set; }
        public string ValuePath { get; set; }
        public string DisplayText { get { return Text; } }
        public bool LimitToList { get; set; }

        IEnumerable Items { get { return ItemsSource ?? (ItemsProvider != null ? ItemsProvider.ItemsSource : null); } }
        string ValueMember { get { return ValuePath ?? (ItemsProvider != null ? ItemsProvider.ValuePath : null); } }
        string DisplayMember { get { return DisplayMemberPath ?? (ItemsProvider != null ? ItemsProvider.DisplayMemberPath : null); } }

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
            get { return ItemOf(Value); }
            set { Value = value == null ? null : Member(value, ValueMember); }
        }

        object ItemOf(object value)
        {
            if (Items != null)
                foreach (var item in Items) if (Equals(Convert.ToString(Member(item, ValueMember)), Convert.ToString(value))) return item;
            return null;
        }

        /// <summary>The display text of the item that has the value; the value itself when no item has it.</summary>
        protected override string TextOf(object value)
        {
            var item = ItemOf(value);
            if (item == null) return base.TextOf(value);
            var data = item as ComboBoxDataItem;
            return data != null ? data.DisplayText : Convert.ToString(Member(item, DisplayMember));
        }

        ComboBox list;
        bool showingItems;
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            list = GetTemplateChild("PART_Editor") as ComboBox;
            if (list == null) return;
            list.SelectionChanged += (s, e) => { e.Handled = true; if (!showingItems) SelectedItem = list.SelectedItem; };
            list.DropDownOpened += (s, e) => { ShowItems(); if (DropDownOpened != null) DropDownOpened(this, new RoutedEventArgs()); };
            list.DropDownClosed += (s, e) => { if (DropDownClosed != null) DropDownClosed(this, new RoutedEventArgs()); };
            ShowItems();
        }

        /// <summary>Gives the drop-down list the editor's items and selects the one whose value is Value.</summary>
        void ShowItems()
        {
            if (list == null) return;
            showingItems = true;
            if (list.ItemsSource != Items) list.ItemsSource = Items;
            list.DisplayMemberPath = DisplayMember;
            list.SelectedItem = SelectedItem;
            showingItems = false;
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
            ShowItems();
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
