using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>A Grid whose rows and columns are given as one text each, e.g. RowHeights="25,0,0,25,*".</summary>
    public class GridLayout : Grid
    {
        public static readonly DependencyProperty RowHeightsProperty = DependencyProperty.Register("RowHeights", typeof(string), typeof(GridLayout),
            new PropertyMetadata(null, (d, e) => ((GridLayout)d).SetRows((string)e.NewValue)));

        public string RowHeights
        {
            get { return (string)GetValue(RowHeightsProperty); }
            set { SetValue(RowHeightsProperty, value); }
        }

        public static readonly DependencyProperty ColumnWidthsProperty = DependencyProperty.Register("ColumnWidths", typeof(string), typeof(GridLayout),
            new PropertyMetadata(null, (d, e) => ((GridLayout)d).SetColumns((string)e.NewValue)));

        public string ColumnWidths
        {
            get { return (string)GetValue(ColumnWidthsProperty); }
            set { SetValue(ColumnWidthsProperty, value); }
        }

        void SetRows(string heights)
        {
            RowDefinitions.Clear();
            if (string.IsNullOrEmpty(heights)) return;
            GridLengthConverter converter = new GridLengthConverter();
            foreach (string h in heights.Split(','))
                RowDefinitions.Add(new RowDefinition { Height = (GridLength)converter.ConvertFromInvariantString(h.Trim()) });
        }

        void SetColumns(string widths)
        {
            ColumnDefinitions.Clear();
            if (string.IsNullOrEmpty(widths)) return;
            GridLengthConverter converter = new GridLengthConverter();
            foreach (string w in widths.Split(','))
                ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)converter.ConvertFromInvariantString(w.Trim()) });
        }
    }

    /// <summary>
    /// Attached FormVisibleState: the form state in which the element hides; "Closing" collapses it once its
    /// window starts closing.
    /// </summary>
    public static class VisibleAssist
    {
        public static readonly DependencyProperty FormVisibleStateProperty = DependencyProperty.RegisterAttached("FormVisibleState", typeof(string), typeof(VisibleAssist),
            new PropertyMetadata(null, (d, e) =>
            {
                FrameworkElement element = d as FrameworkElement;
                if (element == null || (string)e.NewValue != "Closing") return;
                element.Loaded += (s, a) =>
                {
                    Window window = Window.GetWindow(element);
                    if (window != null) window.Closing += (w, c) => element.Visibility = Visibility.Collapsed;
                };
            }));

        public static void SetFormVisibleState(DependencyObject obj, string value) { obj.SetValue(FormVisibleStateProperty, value); }
    }

    public class ExTabControl : XamTabControl
    {
    }

    public class ExTabItem : TabItemEx
    {
    }

    /// <summary>Tool bar button with an image and a caption beside it.</summary>
    public class ToolBarButton : Button
    {
        readonly TextBlock caption = new TextBlock();
        readonly Image image = new Image { Width = 16, Height = 16 };
        string imagePath;

        public ToolBarButton()
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(image);
            panel.Children.Add(caption);
            Content = panel;
        }

        public string Text { get { return caption.Text; } set { caption.Text = value; } }

        /// <summary>The image file, relative to the program's folder; a missing file shows no image.</summary>
        public string ImagePath
        {
            get { return imagePath; }
            set
            {
                imagePath = value;
                string file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, value ?? "");
                image.Source = System.IO.File.Exists(file) ? new System.Windows.Media.Imaging.BitmapImage(new System.Uri(file)) : null;
            }
        }
    }

    public class ExButton : Button
    {
    }

    /// <summary>Date entry box.</summary>
    public class DateTextBox : Infragistics.Windows.Editors.XamDateTimeEditor
    {
        /// <summary>The date entered; an empty box reads as default(DateTime).</summary>
        public System.DateTime dValue { get { return Value is System.DateTime ? (System.DateTime)Value : default(System.DateTime); } }
        /// <summary>The text reads as a date, or the box is empty.</summary>
        public bool IsValueValid { get { System.DateTime d; return string.IsNullOrWhiteSpace(Text) || System.DateTime.TryParse(Text, out d); } }
    }

    /// <summary>Entry box with an input mask.</summary>
    public class MaskedTextBox : Infragistics.Windows.Editors.XamMaskedEditor
    {
        /// <summary>The values the box takes, comma-separated; the first is the default.</summary>
        public string InputMask { get; set; } = "";
    }

    /// <summary>Resource a form binds its controls' enabled state to.</summary>
    public class EditModeBindingObject : INotifyPropertyChanged
    {
        bool isEditMode;
        public bool IsEditMode
        {
            get { return isEditMode; }
            set { isEditMode = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsEditMode")); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Resource holding a code (Text) and a flag (Value) that XAML triggers bind to.</summary>
    public class CodeValueBindingObject : INotifyPropertyChanged
    {
        string text;
        bool value;
        public string Text
        {
            get { return text; }
            set { text = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Text")); }
        }
        public bool Value
        {
            get { return value; }
            set { this.value = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Value")); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Summary row definition of the browse grids.</summary>
    public class ExSummaryDefinition : SummaryDefinition
    {
    }

    /// <summary>Summary that adds nothing up: the row shows the definition's StringFormat text, fixed when the summary is built.</summary>
    public class ValueSummaryCalculator : SummaryCalculator
    {
        public override string Name { get { return "Value"; } }
        public override string DisplayName { get { return "Value"; } }
        public override bool CanProcessDataType(System.Type dataType) { return true; }
        public override void BeginCalculation(SummaryResult summaryResult) { }
        public override void Aggregate(object dataValue, SummaryResult summaryResult, Record record) { }
        public override object EndCalculation(SummaryResult summaryResult) { return null; }
    }
}
