// Stand-in for the Infragistics WPF DataPresenter cell and label presenters, written from their callers
// in this tree. Nothing is rendered, so no presenter is made for a cell: FromCell gives null.
using System.Windows;
using System.Windows.Controls;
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
        public Cell Cell { get; set; }
        public ValueEditor Editor { get; set; }
        public bool IsInEditMode { get { return Editor != null && Editor.IsInEditMode; } }
        public object Value { get { return Cell != null ? Cell.Value : null; } set { if (Cell != null) Cell.Value = value; } }

        /// <summary>The presenter that shows the cell; none is made here.</summary>
        public static CellValuePresenter FromCell(Cell cell) { return null; }
    }

    public class FilterCellValuePresenter : CellValuePresenter
    {
        public ComparisonOperator? Operator { get; set; }
    }

    /// <summary>The element that shows a record; made on request, as nothing is laid out here.</summary>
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
    /// <summary>The area that holds a data record's cells.</summary>
    public class DataRecordCellArea : System.Windows.Controls.Control
    {
        public DataRecord Record { get; set; }
    }
}
