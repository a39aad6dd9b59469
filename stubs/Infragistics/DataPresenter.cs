// Stand-in for the Infragistics WPF DataPresenter (XamDataGrid and its records, fields and layouts).
// It keeps the data it is given and builds records and fields from the data source, and shows them in a
// WPF DataGrid: the data source's rows, a column for each field of the first layout headed by its label,
// each cell the cell's CellValuePresenter with the field's editor. A click or the Up and Down keys
// activate, the DataGrid's row selection is SelectedItems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter.Events;

namespace Infragistics.Windows.DataPresenter
{
    public enum RecordType { DataRecord, GroupByField, GroupByFieldLayout, ExpandableFieldRecord, SummaryRecord, FilterRecord }
    public enum AllowFieldMoving { Default, No, Yes, WithinLogicalRow }
    public enum AllowFieldFixing { Default, No, Near, Far, NearOrFar }
    public enum FixedFieldLocation { Scrollable, FixedNear, FixedFar }
    public enum GroupByAreaLocation { Default, AboveDataArea, BelowDataArea, None }
    public enum CellContainerGenerationMode { Recycle, Virtualize, PreLoad, LazyLoad }
    public enum LabelClickAction { Default, Nothing, SelectField, SortByOneFieldOnly, SortByMultipleFields }

    /// <summary>The grid's common base: holds the data source, the layouts and the records built from it.</summary>
    public class DataPresenterBase : Control
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register("DataSource", typeof(IEnumerable), typeof(DataPresenterBase),
            new FrameworkPropertyMetadata(null, (d, e) => ((DataPresenterBase)d).OnDataSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));

        public DataPresenterBase()
        {
            FieldLayouts = new FieldLayoutCollection(this);
            FieldSettings = new FieldSettings();
            FieldLayoutSettings = new FieldLayoutSettings();
            Records = new RecordCollection(this);
            RecordManager = new RecordManager(this);
            ScrollInfo = new GridScrollInfo(this);
            area = new RecordArea { AutoGenerateColumns = false, IsReadOnly = true, CanUserSortColumns = false, CanUserReorderColumns = false, Focusable = false };
            area.CellStyle = new Style(typeof(DataGridCell)) { Setters = { new Setter(FocusableProperty, false) } };
            // The grid, not the data area, has the keyboard; the selected rows keep the colours of an active selection.
            area.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = SystemColors.HighlightBrush;
            area.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = SystemColors.HighlightTextBrush;
            area.SelectionChanged += OnAreaSelectionChanged;
            AddVisualChild(area);
            AddLogicalChild(area);
            FieldLayouts.CollectionChanged += (s, e) => ShowFields();
            SelectedItems.Records.CollectionChanged += OnSelectedRecordsChanged;
        }

        /// <summary>The data area that shows the records.</summary>
        internal readonly DataGrid area;
        protected override int VisualChildrenCount { get { return 1; } }
        protected override Visual GetVisualChild(int index) { return area; }
        protected override IEnumerator LogicalChildren { get { return new object[] { area }.GetEnumerator(); } }

        public IEnumerable DataSource
        {
            get { return (IEnumerable)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        public FieldLayoutCollection FieldLayouts { get; }
        public FieldSettings FieldSettings { get; set; }
        public FieldLayoutSettings FieldLayoutSettings { get; set; }
        public RecordCollection Records { get; private set; }
        public RecordManager RecordManager { get; private set; }

        void OnDataSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is IBindingList ob) ob.ListChanged -= OnListChanged;
            else if (oldSource is INotifyCollectionChanged oc) oc.CollectionChanged -= OnCollectionChanged;
            if (newSource is IBindingList nb) nb.ListChanged += OnListChanged;
            else if (newSource is INotifyCollectionChanged nc) nc.CollectionChanged += OnCollectionChanged;
            RebuildRecords();
        }

        void OnListChanged(object sender, ListChangedEventArgs e) { RebuildRecords(); }
        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) { RebuildRecords(); }

        Dictionary<object, DataRecord> recordOfItem = new Dictionary<object, DataRecord>();
        /// <summary>The data record of an item of the data source, or null.</summary>
        internal DataRecord RecordOf(object item)
        {
            DataRecord record;
            return item != null && recordOfItem.TryGetValue(item, out record) ? record : null;
        }

        /// <summary>Makes one data record per item of the data source, keeping the records of items seen before.</summary>
        internal void RebuildRecords()
        {
            var old = recordOfItem;
            recordOfItem = new Dictionary<object, DataRecord>();
            var list = new List<Record>();
            if (DataSource != null)
            {
                var layout = EnsureLayout(DataSource);
                foreach (var item in DataSource)
                {
                    DataRecord rec;
                    if (item == null || !old.TryGetValue(item, out rec)) rec = new DataRecord(this, layout, item);
                    if (item != null) recordOfItem[item] = rec;
                    rec.Index = list.Count;
                    list.Add(rec);
                }
            }
            if (ActiveRecord != null && !list.Contains(ActiveRecord)) { ActiveRecord = null; ActiveCell = null; }
            Records.Reset(list);
            ShowFields();
        }

        /// <summary>Gives the data area the data source's rows and a column for each field of the first layout.</summary>
        void ShowFields()
        {
            var fields = FieldLayouts.Count > 0 ? FieldLayouts[0].Fields.ToList() : new List<Field>();
            if (!area.Columns.OfType<FieldColumn>().Select(c => c.Field).SequenceEqual(fields))
            {
                area.Columns.Clear();
                foreach (var field in fields) area.Columns.Add(new FieldColumn(this, field));
            }
            area.ItemsSource = DataSource;
        }

        readonly HashSet<FieldLayout> initializedLayouts = new HashSet<FieldLayout>();
        /// <summary>The first field layout, with a field for each property of the source's items when fields are generated;
        /// FieldLayoutInitialized follows the first time a layout is used.</summary>
        FieldLayout EnsureLayout(IEnumerable source)
        {
            FieldLayout layout;
            bool added = false;
            if (FieldLayouts.Count == 0) { layout = new FieldLayout(); added = true; }
            else layout = FieldLayouts[0];
            var auto = layout.Settings.AutoGenerateFields ?? FieldLayoutSettings.AutoGenerateFields ?? true;
            if (auto)
            {
                PropertyDescriptorCollection props = null;
                if (source is ITypedList tl) props = tl.GetItemProperties(null);
                else { var first = source.Cast<object>().FirstOrDefault(); if (first != null) props = TypeDescriptor.GetProperties(first); }
                if (props != null)
                    foreach (PropertyDescriptor p in props)
                        if (!layout.Fields.Contains(p.Name)) layout.Fields.Add(new Field(p.Name) { DataType = p.PropertyType });
            }
            if (added) FieldLayouts.Add(layout);
            if (initializedLayouts.Add(layout)) OnFieldLayoutInitialized(new FieldLayoutInitializedEventArgs(layout));
            return layout;
        }

        Record activeRecord;
        public Record ActiveRecord
        {
            get { return activeRecord; }
            set
            {
                if (activeRecord == value) return;
                activeRecord = value;
                if (activeCell != null && activeCell.Record != value) activeCell = null;
                OnRecordActivated(new RecordActivatedEventArgs(value));
                ShowActive();
            }
        }

        Cell activeCell;
        public Cell ActiveCell
        {
            get { return activeCell; }
            set
            {
                if (activeCell == value) return;
                if (activeCell != null)
                {
                    var d = new CellDeactivatingEventArgs(activeCell);
                    OnCellDeactivating(d);
                    if (d.Cancel) return;
                }
                if (value != null)
                {
                    var a = new CellActivatingEventArgs(value);
                    OnCellActivating(a);
                    if (a.Cancel) return;
                }
                activeCell = value;
                if (value != null)
                {
                    ActiveRecord = value.Record;
                    OnCellActivated(new CellActivatedEventArgs(value));
                    ShowActive();
                }
            }
        }

        bool clicking;
        /// <summary>Scrolls the data area to the active record and selects its row (a click leaves the selection to the
        /// data area); a keyboard left in another cell's editor goes back to the grid.</summary>
        void ShowActive()
        {
            var record = ActiveRecord as DataRecord;
            if (record == null || record.DataItem == null) return;
            if (!clicking && !area.SelectedItems.Contains(record.DataItem)) area.SelectedItem = record.DataItem;
            area.ScrollIntoView(record.DataItem);
            var presenter = CellValuePresenter.FromCell(ActiveCell);
            if (IsKeyboardFocusWithin && !IsKeyboardFocused && (presenter == null || !presenter.IsKeyboardFocusWithin)) Focus();
        }

        /// <summary>A click in the data area gives the grid the keyboard, unless it falls in the element that has it, and
        /// activates the cell (or the row's record) under the mouse; the click goes on to the cell once it is active.</summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            var source = e.OriginalSource as Visual;
            if (source == null || !area.IsAncestorOf(source)) return;
            var focused = Keyboard.FocusedElement as Visual;
            if (focused == null || !focused.IsAncestorOf(source)) Focus();
            var presenter = Utilities.GetAncestorFromType(source, typeof(CellValuePresenter), false) as CellValuePresenter;
            var row = Utilities.GetAncestorFromType(source, typeof(DataGridRow), true) as DataGridRow;
            var record = row == null ? null : RecordOf(row.Item);
            if (record == null) return;
            clicking = true;
            if (presenter != null && presenter.Cell != null) ActiveCell = presenter.Cell; else ActiveRecord = record;
            clicking = false;
            if (presenter != null && ActiveCell != presenter.Cell) e.Handled = true;
        }

        /// <summary>Up and Down activate the record above or below, in the active cell's field when a cell is active,
        /// unless that cell is being edited.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int step = e.Key == Key.Down ? 1 : e.Key == Key.Up ? -1 : 0;
            var presenter = CellValuePresenter.FromCell(ActiveCell);
            if (e.Handled || step == 0 || ActiveRecord == null || (presenter != null && presenter.IsInEditMode)) return;
            int index = ActiveRecord.Index + step;
            var next = index >= 0 && index < Records.Count ? Records[index] as DataRecord : null;
            if (next == null) return;
            if (ActiveCell != null) ActiveCell = next.Cells[ActiveCell.Field]; else ActiveRecord = next;
            e.Handled = true;
        }

        /// <summary>The scroll position of the data area.</summary>
        public GridScrollInfo ScrollInfo { get; }

        FilterRecord filterRecord;
        /// <summary>The records shown: the filter row first when record filtering is on, then the data records.</summary>
        public Record[] GetRecordsInView(bool includeRecordsWithoutPresenters)
        {
            var list = new List<Record>();
            if (FieldSettings.AllowRecordFiltering == true && FieldLayouts.Count > 0)
            {
                if (filterRecord == null || filterRecord.FieldLayout != FieldLayouts[0]) filterRecord = new FilterRecord(this, FieldLayouts[0]);
                list.Add(filterRecord);
            }
            list.AddRange(Records);
            return list.ToArray();
        }

        /// <summary>Carries out the commands that change the grid's state: the last record, the active cell's edit mode
        /// (in the editor that shows it) and the deletion of the selected records.</summary>
        public bool ExecuteCommand(RoutedCommand command)
        {
            var recs = Records;
            var presenter = CellValuePresenter.FromCell(ActiveCell);
            if (command == DataPresenterCommands.RecordLastOverall && recs.Count > 0) ActiveRecord = recs[recs.Count - 1];
            else if (command == DataPresenterCommands.StartEditMode && presenter != null) presenter.Editor.StartEditMode();
            else if ((command == DataPresenterCommands.EndEditModeAndAcceptChanges || command == DataPresenterCommands.EndEditModeAndDiscardChanges) && ActiveCell != null)
            {
                if (presenter != null) presenter.Editor.EndEditMode(command == DataPresenterCommands.EndEditModeAndAcceptChanges, false);
                if (presenter != null && presenter.IsKeyboardFocusWithin) Focus();
                if (command == DataPresenterCommands.EndEditModeAndAcceptChanges && ActiveRecord is DataRecord && RecordUpdated != null)
                    RecordUpdated(this, new RecordUpdatedEventArgs((DataRecord)ActiveRecord));
            }
            else if (command == DataPresenterCommands.DeleteSelectedDataRecords) DeleteSelectedDataRecords();
            return true;
        }

        /// <summary>The records selected: the data area's selected rows, which follow the records that code selects.</summary>
        public Infragistics.Windows.Selection.SelectedItemHolder SelectedItems { get; } = new Infragistics.Windows.Selection.SelectedItemHolder();

        bool selecting;
        void OnAreaSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (selecting || e.OriginalSource != area) return;
            selecting = true;
            SelectedItems.Records.Clear();
            foreach (var item in area.SelectedItems) { var record = RecordOf(item); if (record != null) SelectedItems.Records.Add(record); }
            selecting = false;
            OnSelectedItemsChanged(new SelectedItemsChangedEventArgs(typeof(Record)));
        }

        void OnSelectedRecordsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (selecting) return;
            selecting = true;
            area.SelectedItems.Clear();
            foreach (var record in SelectedItems.Records.OfType<DataRecord>()) area.SelectedItems.Add(record.DataItem);
            selecting = false;
        }

        /// <summary>Raises EditModeEnded for a cell whose editor has left edit mode.</summary>
        internal void EndedEditMode(Cell cell, Infragistics.Windows.Editors.ValueEditor editor, bool accepted)
        {
            OnEditModeEnded(new EditModeEndedEventArgs(cell, editor, accepted, EditModeEndingReason.Unknown));
        }

        /// <summary>Asks RecordsDeleting, then removes the selected data records' items from the data source and raises RecordsDeleted.</summary>
        void DeleteSelectedDataRecords()
        {
            var recs = SelectedItems.Records.OfType<DataRecord>().ToList();
            if (recs.Count == 0) return;
            var args = new RecordsDeletingEventArgs(recs);
            OnRecordsDeleting(args);
            if (args.Cancel) return;
            SelectedItems.Records.Clear();
            foreach (var r in recs)
            {
                r.IsDeleted = true;
                if (DataSource is IList list) list.Remove(r.DataItem);
            }
            OnRecordsDeleted(new RecordsDeletedEventArgs());
        }

        public event EventHandler<FieldLayoutInitializedEventArgs> FieldLayoutInitialized;
        public event EventHandler<RecordActivatedEventArgs> RecordActivated;
        public event EventHandler<CellActivatedEventArgs> CellActivated;
        public event EventHandler<EditModeEndedEventArgs> EditModeEnded;
        public event EventHandler<RecordsDeletingEventArgs> RecordsDeleting;
        public event EventHandler<RecordsDeletedEventArgs> RecordsDeleted;
        public event EventHandler<SortingEventArgs> Sorting;
        public event EventHandler<SortedEventArgs> Sorted;
        public event EventHandler<RecordUpdatedEventArgs> RecordUpdated;
        public event EventHandler<RecordAddedEventArgs> RecordAdded;

        /// <summary>Scrolls the data area to the record's row.</summary>
        public void BringRecordIntoView(Record record)
        {
            var data = record as DataRecord;
            if (data != null && data.DataItem != null) area.ScrollIntoView(data.DataItem);
        }

        protected virtual void OnFieldLayoutInitialized(FieldLayoutInitializedEventArgs e) { FieldLayoutInitialized?.Invoke(this, e); }
        protected virtual void OnRecordActivated(RecordActivatedEventArgs e) { RecordActivated?.Invoke(this, e); }
        protected virtual void OnCellActivating(CellActivatingEventArgs e) { }
        protected virtual void OnCellActivated(CellActivatedEventArgs e) { CellActivated?.Invoke(this, e); }
        protected virtual void OnCellDeactivating(CellDeactivatingEventArgs e) { }
        protected virtual void OnEditModeEnded(EditModeEndedEventArgs e) { EditModeEnded?.Invoke(this, e); }
        protected virtual void OnRecordsDeleting(RecordsDeletingEventArgs e) { RecordsDeleting?.Invoke(this, e); }
        protected virtual void OnRecordsDeleted(RecordsDeletedEventArgs e) { RecordsDeleted?.Invoke(this, e); }
        protected virtual void OnSelectedItemsChanged(SelectedItemsChangedEventArgs e) { }
    }

    public class XamDataGrid : DataPresenterBase
    {
        public static readonly DependencyProperty GroupByAreaLocationProperty = DependencyProperty.Register("GroupByAreaLocation", typeof(GroupByAreaLocation), typeof(XamDataGrid), new PropertyMetadata(GroupByAreaLocation.Default));
        public GroupByAreaLocation GroupByAreaLocation { get { return (GroupByAreaLocation)GetValue(GroupByAreaLocationProperty); } set { SetValue(GroupByAreaLocationProperty, value); } }
        public ScrollingMode ScrollingMode { get; set; }
        public bool IsGroupByAreaExpanded { get; set; }
        public CellContainerGenerationMode CellContainerGenerationMode { get; set; }
    }

    public class GridScrollInfo
    {
        readonly DataPresenterBase owner;
        internal GridScrollInfo(DataPresenterBase owner) { this.owner = owner; }
        /// <summary>Scrolls the data area sideways to the offset.</summary>
        public void SetHorizontalOffset(double offset)
        {
            var viewer = Utilities.GetDescendantFromType(owner.area, typeof(ScrollViewer), true) as ScrollViewer;
            if (viewer != null) viewer.ScrollToHorizontalOffset(offset);
        }
    }

    /// <summary>The grid's data area: a DataGrid that takes no keys of its own, as the grid moves the active record itself.</summary>
    class RecordArea : DataGrid
    {
        protected override void OnKeyDown(KeyEventArgs e) { }
    }

    /// <summary>A column of the data area for one field: headed by a LabelPresenter of its label, as wide as the field and
    /// hidden with it; each cell holds a DataRecordCellArea, in the layout's DataRecordCellAreaStyle, with the cell's
    /// CellValuePresenter.</summary>
    class FieldColumn : DataGridColumn
    {
        readonly DataPresenterBase grid;
        internal readonly Field Field;

        internal FieldColumn(DataPresenterBase grid, Field field)
        {
            this.grid = grid;
            Field = field;
            var label = new LabelPresenter { Field = field, Style = field.Settings.LabelPresenterStyle };
            label.SetBinding(ContentControl.ContentProperty, new Binding("Label") { Source = field, TargetNullValue = field.Name });
            Header = label;
            BindingOperations.SetBinding(this, VisibilityProperty, new Binding("Visibility") { Source = field });
            if (field.Width.HasValue && !field.Width.Value.IsAuto) Width = new DataGridLength(field.Width.Value.Value);
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var record = grid.RecordOf(dataItem);
            if (record == null) return null;
            var style = (record.FieldLayout != null ? record.FieldLayout.Settings.DataRecordCellAreaStyle : null) ?? grid.FieldLayoutSettings.DataRecordCellAreaStyle;
            var cellArea = new DataRecordCellArea { Record = record, Content = new CellValuePresenter(record.Cells[Field]) };
            if (style != null) cellArea.Style = style;
            return cellArea;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) { return GenerateElement(cell, dataItem); }
    }

    public enum ScrollingMode { Deferred, DeferredWithScrollTips, Immediate }

    /// <summary>Commands the grid carries out through ExecuteCommand.</summary>
    public static class DataPresenterCommands
    {
        static RoutedCommand Command(string name) { return new RoutedCommand(name, typeof(DataPresenterCommands)); }
        public static readonly RoutedCommand StartEditMode = Command("StartEditMode");
        public static readonly RoutedCommand EndEditModeAndAcceptChanges = Command("EndEditModeAndAcceptChanges");
        public static readonly RoutedCommand EndEditModeAndDiscardChanges = Command("EndEditModeAndDiscardChanges");
        public static readonly RoutedCommand RecordLastOverall = Command("RecordLastOverall");
        public static readonly RoutedCommand DeleteSelectedDataRecords = Command("DeleteSelectedDataRecords");
    }

    public class RecordManager
    {
        readonly DataPresenterBase owner;
        internal RecordManager(DataPresenterBase owner) { this.owner = owner; }

        /// <summary>The data records that pass every record filter of their layout.</summary>
        public IEnumerable<DataRecord> GetFilteredInDataRecords()
        {
            return owner.Records.OfType<DataRecord>().Where(r => r.FieldLayout == null || r.FieldLayout.RecordFilters.All(f => f.Matches(r)));
        }
    }

    public class RecordCollectionBase : ReadOnlyObservableCollection<Record>
    {
        internal RecordCollectionBase() : base(new ObservableCollection<Record>()) { SummaryResults = new SummaryResultCollection(this); }
        public DataPresenterBase DataPresenter { get; protected set; }
        public Record ParentRecord { get; internal set; }
        public SummaryResultCollection SummaryResults { get; private set; }
        /// <summary>Layout of the records held: the first record's, else the presenter's first.</summary>
        public FieldLayout FieldLayout
        {
            get
            {
                Record first = this.FirstOrDefault();
                if (first != null) return first.FieldLayout;
                return DataPresenter != null && DataPresenter.FieldLayouts.Count > 0 ? DataPresenter.FieldLayouts[0] : null;
            }
        }
        internal void Reset(IEnumerable<Record> records)
        {
            var items = (ObservableCollection<Record>)Items;
            items.Clear();
            foreach (var r in records) items.Add(r);
        }
    }

    public class RecordCollection : RecordCollectionBase
    {
        internal RecordCollection(DataPresenterBase owner) { DataPresenter = owner; }
        /// <summary>Builds the records again in the order of the data source.</summary>
        public void RefreshSort() { DataPresenter.RebuildRecords(); }
    }

    /// <summary>The children of a grouped level: GroupByRecords instead of data records.</summary>
    public class GroupByRecordCollection : RecordCollectionBase
    {
        internal GroupByRecordCollection(DataPresenterBase owner) { DataPresenter = owner; }
    }

    public abstract class Record : DependencyObject, Infragistics.Windows.Selection.ISelectableItem
    {
        internal Record(DataPresenterBase presenter, FieldLayout layout) { DataPresenter = presenter; FieldLayout = layout; }
        public DataPresenterBase DataPresenter { get; private set; }
        public FieldLayout FieldLayout { get; internal set; }
        public int Index { get; internal set; } = -1;
        public abstract RecordType RecordType { get; }
        public bool IsDeleted { get; internal set; }
        public bool IsActive
        {
            get { return DataPresenter != null && DataPresenter.ActiveRecord == this; }
            set { if (DataPresenter != null) { if (value) DataPresenter.ActiveRecord = this; else if (IsActive) DataPresenter.ActiveRecord = null; } }
        }
        public bool IsSelected { get; set; }
        public bool IsExpanded { get; set; } = true;
        public Record ParentRecord { get; internal set; }
        public DataRecord ParentDataRecord { get { for (var r = ParentRecord; r != null; r = r.ParentRecord) if (r is DataRecord d) return d; return null; } }
        public virtual bool HasChildren { get { return ChildRecords.Count > 0; } }
        public virtual string Description { get; set; }
        public object Tag { get; set; }
        /// <summary>The records under this one; only group records fill it here.</summary>
        public RecordCollection ChildRecords { get { return childRecords ?? (childRecords = new RecordCollection(DataPresenter) { ParentRecord = this }); } }
        RecordCollection childRecords;
    }

    /// <summary>A group of records that share one value of a grouped field.</summary>
    public class GroupByRecord : Record
    {
        internal GroupByRecord(DataPresenterBase presenter, FieldLayout layout) : base(presenter, layout) { }
        public object Value { get; internal set; }
        public override RecordType RecordType { get { return RecordType.GroupByField; } }
    }

    public class DataRecord : Record
    {
        internal DataRecord(DataPresenterBase presenter, FieldLayout layout, object item) : base(presenter, layout)
        {
            DataItem = item;
            Cells = new CellCollection(this);
        }
        public object DataItem { get; private set; }
        public CellCollection Cells { get; private set; }
        public override RecordType RecordType { get { return RecordType.DataRecord; } }
        public bool IsAddRecord { get { return false; } }
        public int DataItemIndex { get { return DataPresenter == null || DataPresenter.DataSource == null || DataItem == null ? -1 : DataPresenter.DataSource.Cast<object>().ToList().IndexOf(DataItem); } }
        public bool? IsFilteredOut { get { return FieldLayout != null && !FieldLayout.RecordFilters.All(f => f.Matches(this)); } }

        /// <summary>Reads a field's value from the data item (a DataRowView column or a property).</summary>
        internal object GetCellValue(Field field)
        {
            if (DataItem == null || field == null) return null;
            var p = TypeDescriptor.GetProperties(DataItem)[field.Name];
            return p == null ? null : p.GetValue(DataItem);
        }

        internal void SetCellValue(Field field, object value)
        {
            if (DataItem == null || field == null) return;
            var p = TypeDescriptor.GetProperties(DataItem)[field.Name];
            if (p == null) return;
            if (value == null && DataItem is System.Data.DataRowView) value = DBNull.Value;
            if (value != null && value != DBNull.Value && !p.PropertyType.IsInstanceOfType(value))
            {
                var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                value = Convert.ChangeType(value, t);
            }
            p.SetValue(DataItem, value);
            if (DataItem is IEditableObject eo && DataItem is System.Data.DataRowView) eo.EndEdit();
        }

        /// <summary>Commits the data item's pending edit; values set through the cells are already in it.</summary>
        public bool Update()
        {
            if (DataItem is IEditableObject eo) eo.EndEdit();
            return true;
        }
    }

    /// <summary>The filter row; its cells carry the record filter of their field.</summary>
    public class FilterRecord : DataRecord
    {
        internal FilterRecord(DataPresenterBase presenter, FieldLayout layout) : base(presenter, layout, null) { Cells = new FilterCellCollection(this); }
        public new FilterCellCollection Cells { get; private set; }
        public override RecordType RecordType { get { return RecordType.FilterRecord; } }
    }

    public class CellCollection : IEnumerable<Cell>
    {
        internal readonly DataRecord record;
        readonly Dictionary<Field, Cell> cells = new Dictionary<Field, Cell>();
        internal CellCollection(DataRecord record) { this.record = record; }
        public DataRecord Record { get { return record; } }
        IList<Field> Fields { get { return record.FieldLayout != null ? (IList<Field>)record.FieldLayout.Fields : new Field[0]; } }
        public int Count { get { return Fields.Count; } }
        public Cell this[int index] { get { return this[Fields[index]]; } }
        public Cell this[string name]
        {
            get
            {
                var f = record.FieldLayout.Fields[name];
                if (f == null) throw new ArgumentException("No field named " + name);
                return this[f];
            }
        }
        public Cell this[Field field]
        {
            get
            {
                Cell c;
                if (!cells.TryGetValue(field, out c)) cells[field] = c = CreateCell(field);
                return c;
            }
        }
        internal virtual Cell CreateCell(Field field) { return new Cell(record, field); }
        public IEnumerator<Cell> GetEnumerator() { return Fields.Select(f => this[f]).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class FilterCellCollection : CellCollection
    {
        internal FilterCellCollection(FilterRecord record) : base(record) { }
        internal override Cell CreateCell(Field field) { return new FilterCell((FilterRecord)record, field); }
        public new FilterCell this[int index] { get { return (FilterCell)base[index]; } }
    }

    public class Cell
    {
        internal Cell(DataRecord record, Field field) { Record = record; Field = field; }
        /// <summary>The presenter last made to show the cell.</summary>
        internal CellValuePresenter Presenter;
        public DataRecord Record { get; private set; }
        public Field Field { get; private set; }
        public DataPresenterBase DataPresenter { get { return Record.DataPresenter; } }
        public virtual object Value
        {
            get { return Record.GetCellValue(Field); }
            set { Record.SetCellValue(Field, value); IsDataChanged = true; }
        }
        /// <summary>True once the value was changed through the cell.</summary>
        public bool IsDataChanged { get; private set; }
        /// <summary>Leaves edit mode when this cell is the active one; its value is already in the data item.</summary>
        public bool EndEditMode()
        {
            if (IsActive) DataPresenter.ExecuteCommand(DataPresenterCommands.EndEditModeAndAcceptChanges);
            return true;
        }
        public bool IsActive
        {
            get { return DataPresenter != null && DataPresenter.ActiveCell == this; }
            set { if (DataPresenter != null && value) DataPresenter.ActiveCell = this; }
        }
    }

    public class FilterCell : Cell
    {
        internal FilterCell(FilterRecord record, Field field) : base(record, field) { }
        public RecordFilter RecordFilter
        {
            get
            {
                var filters = Record.FieldLayout.RecordFilters;
                var rf = filters[Field.Name];
                if (rf == null) filters.Add(rf = new RecordFilter(Field));
                return rf;
            }
        }
    }
}
