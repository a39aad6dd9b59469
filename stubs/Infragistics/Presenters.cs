// Stand-in for the Infragistics WPF DataPresenter cell and label presenters. The grid's data area makes a
// CellValuePresenter for each cell it shows, holding the editor of the cell's field; FromCell gives it.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Infragistics.Windows.Controls;
using Infragistics.Windows.Editors;

namespace Infragistics.Windows.DataPresenter
{
    public class DataItemPresenter : ContentControl
    {
        public Field Field { get; set; }
        public DataRecord Record { get; set; }
    }

    public class CellValuePresenter : DataItemPresenter
    {
        public CellValuePresenter() { }

        /// <summary>Shows the cell in the editor its field asks for (EditorStyle's type, else EditorType, else one for the
        /// value's type), read-only unless the field allows editing; each value entered in it is written to the cell.</summary>
        internal CellValuePresenter(Cell cell)
        {
            Cell = cell;
            Field = cell.Field;
            Record = cell.Record;
            DataContext = cell.Record;
            cell.Presenter = this;
            var settings = Field.Settings;
            if (settings.CellValuePresenterStyle != null) Style = settings.CellValuePresenterStyle;
            var property = TypeDescriptor.GetProperties(Record.DataItem)[Field.Name];
            var type = Field.DataType ?? (property != null ? property.PropertyType : null);
            if (type != null) type = Nullable.GetUnderlyingType(type) ?? type;
            var editorType = settings.EditorStyle != null ? settings.EditorStyle.TargetType : settings.EditorType
                ?? (type == typeof(bool) ? typeof(XamCheckEditor) : type == typeof(DateTime) ? typeof(XamDateTimeEditor)
                : type != null && (type.IsPrimitive || type == typeof(decimal)) ? typeof(XamNumericEditor) : typeof(XamTextEditor));
            Editor = (ValueEditor)Activator.CreateInstance(editorType);
            if (settings.EditorStyle != null) Editor.Style = settings.EditorStyle;
            if (type != null) Editor.ValueType = type;
            Editor.IsReadOnly = !Field.AllowEditResolved;
            if (!BindingOperations.IsDataBound(Editor, ValueEditor.ValueProperty))
                Editor.SetBinding(ValueEditor.ValueProperty, new Binding(Field.Name)
                {
                    Source = Record.DataItem,
                    Mode = property != null && property.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                });
            Editor.ValueChanged += (s, e) => { if (e.OriginalSource == Editor && Editor.IsInEditMode && !Equals(Cell.Value, e.NewValue)) Cell.Value = e.NewValue; };
            Content = Editor;
        }

        /// <summary>The cell becomes its grid's active cell when its editor takes the keyboard.</summary>
        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if ((bool)e.NewValue && Cell != null) Cell.DataPresenter.ActiveCell = Cell;
        }

        public Cell Cell { get; set; }
        public ValueEditor Editor { get; set; }
        public bool IsInEditMode { get { return Editor != null && Editor.IsInEditMode; } }
        public object Value { get { return Cell != null ? Cell.Value : null; } set { if (Cell != null) Cell.Value = value; } }

        /// <summary>The presenter last made to show the cell; null for a cell never shown.</summary>
        public static CellValuePresenter FromCell(Cell cell) { return cell == null ? null : cell.Presenter; }
    }

    public class FilterCellValuePresenter : CellValuePresenter
    {
        public ComparisonOperator? Operator { get; set; }
    }

    /// <summary>An element for a record, made on request; the data area's rows are DataGrid rows, so it is laid out nowhere.</summary>
    public class RecordPresenter : ContentControl
    {
        public Record Record { get; set; }
        public static RecordPresenter FromRecord(Record record) { return record is DataRecord ? new DataRecordPresenter { Record = record } : null; }
    }

    public class DataRecordPresenter : RecordPresenter { }

    public class LabelPresenter : ContentControl
    {
        public Field Field { get; set; }
    }
}

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>The area that holds a data record's cell in the data area; its look (Themes/Generic.xaml) paints its Background.</summary>
    public class DataRecordCellArea : System.Windows.Controls.ContentControl
    {
        static DataRecordCellArea() { DefaultStyleKeyProperty.OverrideMetadata(typeof(DataRecordCellArea), new FrameworkPropertyMetadata(typeof(DataRecordCellArea))); }
        public DataRecord Record { get; set; }
    }
}
