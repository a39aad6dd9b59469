// Stand-in for the Infragistics WPF DataPresenter fields, layouts, settings, filters and summaries.
// Every object keeps what is set on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Infragistics.Windows.Controls;
using Infragistics.Windows.Helpers;

namespace Infragistics.Windows.Helpers
{
    /// <summary>A DependencyObject that raises PropertyChanged for each of its property changes.</summary>
    public class DependencyObjectNotifier : DependencyObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChangedEvent([CallerMemberName] string name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            RaisePropertyChangedEvent(e.Property.Name);
        }
    }
}

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>The base of Field; the exporters cast fields to it to read Name and Label.</summary>
    public abstract class FieldItem : DependencyObjectNotifier
    {
        public abstract string Name { get; set; }
        public abstract object Label { get; set; }
    }

    public class Field : FieldItem
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(Field), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(Field));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(FieldLength?), typeof(Field));

        public Field() { Settings = new FieldSettings(); }
        public Field(string name) : this() { Name = name; }

        public override string Name { get; set; }
        public Type DataType { get; set; }
        public FieldLayout Owner { get; internal set; }
        public int Index { get { return Owner == null ? -1 : Owner.Fields.IndexOf(this); } }
        public override object Label { get { return GetValue(LabelProperty) ?? Name; } set { SetValue(LabelProperty, value); } }
        public Visibility Visibility { get { return (Visibility)GetValue(VisibilityProperty); } set { SetValue(VisibilityProperty, value); } }
        public FieldLength? Width { get { return (FieldLength?)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public FieldSettings Settings { get; set; }
        public object Tag { get; set; }
        public Visibility FixedButtonVisibility { get; set; }
        public FixedFieldLocation FixedLocation { get; set; }
        public bool IsExpandableResolved { get { return DataType != null && DataType != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(DataType); } }
        public double CellWidthResolved { get { return Width.HasValue && !Width.Value.IsAuto ? Width.Value.Value : 100; } }
        /// <summary>Sizes the field to its content.</summary>
        public void PerformAutoSize() { Width = FieldLength.Auto; }

        FieldSettings Layout { get { return Owner != null ? Owner.FieldSettings : null; } }
        FieldSettings Grid { get { return Owner != null && Owner.DataPresenter != null ? Owner.DataPresenter.FieldSettings : null; } }
        T Resolve<T>(Func<FieldSettings, T?> get, T fallback) where T : struct
        {
            return get(Settings) ?? (Layout != null ? get(Layout) : null) ?? (Grid != null ? get(Grid) : null) ?? fallback;
        }

        public bool AllowEditResolved { get { return Resolve(s => s.AllowEdit, true); } }
        public double CellMaxWidthResolved { get { return Resolve(s => s.CellMaxWidth, double.PositiveInfinity); } }
    }

    /// <summary>A field width or height: a number of pixels, or automatic.</summary>
    public struct FieldLength
    {
        public FieldLength(double value) { Value = value; IsAuto = false; }
        public double Value { get; private set; }
        internal bool IsAuto { get; private set; }
        public static FieldLength Auto { get { return new FieldLength { IsAuto = true }; } }
    }

    public class FieldSettings : DependencyObjectNotifier
    {
        public bool? AllowEdit { get; set; }
        public bool? AllowRecordFiltering { get; set; }
        public AllowFieldFixing AllowFixing { get; set; }
        public Style EditorStyle { get; set; }
        /// <summary>Type of the editor the cells are edited with.</summary>
        public Type EditorType { get; set; }
        public Style CellValuePresenterStyle { get; set; }
        public Style LabelPresenterStyle { get; set; }
        public double? CellMaxWidth { get; set; }
        public FieldLength? Height { get; set; }
        public LabelClickAction LabelClickAction { get; set; }
    }

    public class FieldLayoutSettings : DependencyObjectNotifier
    {
        public bool? AutoGenerateFields { get; set; }
        public AllowFieldMoving AllowFieldMoving { get; set; }
        public Style HeaderPrefixAreaStyle { get; set; }
        public Style DataRecordCellAreaStyle { get; set; }
        public bool? AllowDelete { get; set; }
        public AllowClipboardOperations AllowClipboardOperations { get; set; }
    }

    [Flags]
    public enum AllowClipboardOperations { None = 0, Copy = 1, Cut = 2, Paste = 4, ClearContents = 8, All = 15 }

    public class FieldLayout : DependencyObjectNotifier
    {
        public FieldLayout()
        {
            Fields = new FieldCollection(this);
            Settings = new FieldLayoutSettings();
            FieldSettings = new FieldSettings();
            RecordFilters = new RecordFilterCollection();
            SummaryDefinitions = new SummaryDefinitionCollection();
            SortedFields = new FieldSortDescriptionCollection();
        }
        public string Key { get; set; }
        public DataPresenterBase DataPresenter { get; internal set; }
        public FieldCollection Fields { get; }
        public FieldLayoutSettings Settings { get; set; }
        public FieldSettings FieldSettings { get; set; }
        public RecordFilterCollection RecordFilters { get; }
        public SummaryDefinitionCollection SummaryDefinitions { get; }
        public FieldSortDescriptionCollection SortedFields { get; }
    }

    public class FieldCollection : ObservableCollection<Field>
    {
        readonly FieldLayout owner;
        internal FieldCollection(FieldLayout owner) { this.owner = owner; }
        public Field this[string name] { get { return this.FirstOrDefault(f => f.Name == name); } }
        public bool Contains(string name) { return this[name] != null; }
        public int IndexOf(string name) { var f = this[name]; return f == null ? -1 : IndexOf(f); }
        protected override void InsertItem(int index, Field item) { item.Owner = owner; base.InsertItem(index, item); }
    }

    public class FieldLayoutCollection : ObservableCollection<FieldLayout>
    {
        internal FieldLayoutCollection(DataPresenterBase owner) { DataPresenter = owner; }
        public DataPresenterBase DataPresenter { get; private set; }
        protected override void InsertItem(int index, FieldLayout item) { item.DataPresenter = DataPresenter; base.InsertItem(index, item); }
    }

    public class FieldSortDescription
    {
        public FieldSortDescription() { }
        public FieldSortDescription(string fieldName, ListSortDirection direction, bool isGroupBy) { FieldName = fieldName; Direction = direction; IsGroupBy = isGroupBy; }
        public string FieldName { get; set; }
        public Field Field { get; set; }
        public ListSortDirection Direction { get; set; }
        public bool IsGroupBy { get; set; }
    }

    public class FieldSortDescriptionCollection : ObservableCollection<FieldSortDescription> { }

    /// <summary>The conditions that a field's values must meet for a record to show.</summary>
    public class RecordFilter
    {
        public RecordFilter() { Conditions = new ConditionGroup(); }
        public RecordFilter(Field field) : this() { Field = field; }
        public Field Field { get; set; }
        public string FieldName { get { return Field != null ? Field.Name : null; } }
        public ConditionGroup Conditions { get; private set; }
        public void Clear() { Conditions.Clear(); }

        internal bool Matches(DataRecord record)
        {
            if (Field == null || Conditions.Count == 0) return true;
            return Conditions.IsMatch(record.GetCellValue(Field), null);
        }
    }

    public class RecordFilterCollection : ObservableCollection<RecordFilter>
    {
        public RecordFilter this[string fieldName] { get { return this.FirstOrDefault(f => f.FieldName == fieldName); } }
    }

    /// <summary>Works out one summary over the records of a layout.</summary>
    public abstract class SummaryCalculator
    {
        public abstract string Name { get; }
        public abstract string DisplayName { get; }
        public virtual string Description { get { return DisplayName; } }
        public abstract bool CanProcessDataType(Type dataType);
        public abstract void BeginCalculation(SummaryResult summaryResult);
        public abstract void Aggregate(object dataValue, SummaryResult summaryResult, Record record);
        public abstract object EndCalculation(SummaryResult summaryResult);

        public static SummaryCalculator Sum { get; } = new SumSummaryCalculator();
        public static SummaryCalculator Count { get; } = new AggregateCalculator("Count", v => v.Count);
        public static SummaryCalculator Average { get; } = new AggregateCalculator("Average", v => v.Count == 0 ? (object)null : v.Average());
        public static SummaryCalculator Minimum { get; } = new AggregateCalculator("Minimum", v => v.Count == 0 ? (object)null : v.Min());
        public static SummaryCalculator Maximum { get; } = new AggregateCalculator("Maximum", v => v.Count == 0 ? (object)null : v.Max());
    }

    /// <summary>A summary worked out from the list of non-null decimal values.</summary>
    class AggregateCalculator : SummaryCalculator
    {
        readonly string name;
        readonly Func<List<decimal>, object> result;
        readonly List<decimal> values = new List<decimal>();
        public AggregateCalculator(string name, Func<List<decimal>, object> result) { this.name = name; this.result = result; }
        public override string Name { get { return name; } }
        public override string DisplayName { get { return name; } }
        public override bool CanProcessDataType(Type dataType) { return true; }
        public override void BeginCalculation(SummaryResult summaryResult) { values.Clear(); }
        public override void Aggregate(object dataValue, SummaryResult summaryResult, Record record)
        {
            if (dataValue == null || dataValue == DBNull.Value) return;
            decimal d;
            if (name == "Count") values.Add(0);
            else if (decimal.TryParse(Convert.ToString(dataValue), out d)) values.Add(d);
        }
        public override object EndCalculation(SummaryResult summaryResult) { return result(values); }
    }

    public class SumSummaryCalculator : SummaryCalculator
    {
        decimal total;
        public override string Name { get { return "Sum"; } }
        public override string DisplayName { get { return "Sum"; } }
        public override bool CanProcessDataType(Type dataType) { return dataType != null && (dataType.IsPrimitive || dataType == typeof(decimal)); }
        public override void BeginCalculation(SummaryResult summaryResult) { total = 0; }
        public override void Aggregate(object dataValue, SummaryResult summaryResult, Record record)
        {
            if (dataValue == null || dataValue == DBNull.Value) return;
            total += Convert.ToDecimal(dataValue);
        }
        public override object EndCalculation(SummaryResult summaryResult) { return total; }
    }

    public class SummaryDefinition : DependencyObjectNotifier
    {
        public string Key { get; set; }
        public string SourceFieldName { get; set; }
        public SummaryCalculator Calculator { get; set; }
        public string StringFormat { get; set; }
    }

    public class SummaryDefinitionCollection : ObservableCollection<SummaryDefinition>
    {
        public SummaryDefinition this[string key] { get { return this.FirstOrDefault(d => d.Key == key); } }
        public SummaryDefinition Add(SummaryCalculator calculator, string sourceFieldName)
        {
            var d = new SummaryDefinition { Calculator = calculator, SourceFieldName = sourceFieldName, Key = sourceFieldName };
            Add(d);
            return d;
        }
    }

    /// <summary>The value of one summary definition over a set of records.</summary>
    public class SummaryResult
    {
        public SummaryResult(SummaryDefinition definition) { SummaryDefinition = definition; }
        public SummaryDefinition SummaryDefinition { get; private set; }
        public object Value { get; internal set; }
        public Field SourceField { get; internal set; }
        /// <summary>The value written with the definition's StringFormat.</summary>
        public string DisplayText { get { return string.IsNullOrEmpty(SummaryDefinition.StringFormat) ? Convert.ToString(Value) : string.Format(SummaryDefinition.StringFormat, Value); } }

        /// <summary>Runs the definition's calculator over the given records.</summary>
        public object Calculate(IEnumerable<DataRecord> records)
        {
            var calc = SummaryDefinition.Calculator ?? SummaryCalculator.Sum;
            var first = records.FirstOrDefault(r => r.FieldLayout != null);
            if (first != null) SourceField = first.FieldLayout.Fields[SummaryDefinition.SourceFieldName];
            calc.BeginCalculation(this);
            foreach (var r in records)
            {
                var f = r.FieldLayout != null ? r.FieldLayout.Fields[SummaryDefinition.SourceFieldName] : null;
                calc.Aggregate(f != null ? r.GetCellValue(f) : null, this, r);
            }
            return Value = calc.EndCalculation(this);
        }
    }
}

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>The summaries of a record collection, worked out when read.</summary>
    public class SummaryResultCollection : IEnumerable<SummaryResult>
    {
        internal SummaryResultCollection(RecordCollectionBase records) { Records = records; }
        public RecordCollectionBase Records { get; private set; }
        List<SummaryResult> Results()
        {
            var layout = Records.OfType<DataRecord>().Select(r => r.FieldLayout).FirstOrDefault(l => l != null)
                ?? (Records.DataPresenter != null && Records.DataPresenter.FieldLayouts.Count > 0 ? Records.DataPresenter.FieldLayouts[0] : null);
            if (layout == null) return new List<SummaryResult>();
            var data = Records.OfType<DataRecord>().ToList();
            return layout.SummaryDefinitions.Select(d => { var r = new SummaryResult(d); r.Calculate(data); return r; }).ToList();
        }
        public int Count { get { return Results().Count; } }
        public SummaryResult this[int index] { get { return Results()[index]; } }
        public IEnumerator<SummaryResult> GetEnumerator() { return Results().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
