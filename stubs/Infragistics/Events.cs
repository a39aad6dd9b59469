// Stand-in for the Infragistics WPF DataPresenter event arguments.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Infragistics.Windows.DataPresenter.Events
{
    public enum EditModeEndingReason { Unknown, EnterKeyNewRecord, Tab, Enter, Escape, LostFocus }

    public class FieldLayoutInitializedEventArgs : EventArgs
    {
        public FieldLayoutInitializedEventArgs(FieldLayout layout) { FieldLayout = layout; }
        public FieldLayout FieldLayout { get; private set; }
    }

    public class RecordActivatedEventArgs : RoutedEventArgs
    {
        public RecordActivatedEventArgs(Record record) { Record = record; }
        public Record Record { get; private set; }
    }

    public class CellActivatingEventArgs : CancelEventArgs
    {
        public CellActivatingEventArgs(Cell cell) { Cell = cell; }
        public Cell Cell { get; private set; }
    }

    public class CellActivatedEventArgs : RoutedEventArgs
    {
        public CellActivatedEventArgs(Cell cell) { Cell = cell; }
        public Cell Cell { get; private set; }
    }

    public class CellDeactivatingEventArgs : CancelEventArgs
    {
        public CellDeactivatingEventArgs(Cell cell) { Cell = cell; }
        public Cell Cell { get; private set; }
    }

    public class EditModeEndedEventArgs : RoutedEventArgs
    {
        public EditModeEndedEventArgs(Cell cell, Infragistics.Windows.Editors.ValueEditor editor, bool changesAccepted, EditModeEndingReason reason)
        {
            Cell = cell; Editor = editor;
        }
        public Cell Cell { get; private set; }
        public Infragistics.Windows.Editors.ValueEditor Editor { get; private set; }
    }

    public class RecordsDeletingEventArgs : CancelEventArgs
    {
        public RecordsDeletingEventArgs(IList<DataRecord> records) { Records = records; DisplayPromptMessage = true; }
        public IList<DataRecord> Records { get; private set; }
        public bool DisplayPromptMessage { get; set; }
    }

    public class RecordsDeletedEventArgs : RoutedEventArgs { }

    public class RecordAddedEventArgs : RoutedEventArgs
    {
        public RecordAddedEventArgs(DataRecord record) { Record = record; }
        public DataRecord Record { get; private set; }
    }

    public class RecordUpdatedEventArgs : RoutedEventArgs
    {
        public RecordUpdatedEventArgs(DataRecord record) { Record = record; }
        public DataRecord Record { get; private set; }
    }

    public class SortingEventArgs : CancelEventArgs
    {
        public SortingEventArgs(Field field, FieldSortDescription sortDescription) { Field = field; SortDescription = sortDescription; }
        public Field Field { get; private set; }
        public FieldSortDescription SortDescription { get; private set; }
    }

    public class SortedEventArgs : RoutedEventArgs
    {
        public SortedEventArgs(Field field, FieldSortDescription sortDescription) { Field = field; SortDescription = sortDescription; }
        public Field Field { get; private set; }
        public FieldSortDescription SortDescription { get; private set; }
    }

    public class SelectedItemsChangedEventArgs : RoutedEventArgs
    {
        public SelectedItemsChangedEventArgs(Type type) { Type = type; }
        public Type Type { get; private set; }
    }
}
