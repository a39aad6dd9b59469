// Stand-in for the Infragistics WPF selection types (the grid's selected items).
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Infragistics.Windows.DataPresenter;

namespace Infragistics.Windows.Selection
{
    /// <summary>An item the grid can select: a record here.</summary>
    public interface ISelectableItem { }

    /// <summary>The grid's selected items; enumerating it gives the selected records.</summary>
    public class SelectedItemHolder : IEnumerable<ISelectableItem>
    {
        public SelectedRecordCollection Records { get; } = new SelectedRecordCollection();
        public IEnumerator<ISelectableItem> GetEnumerator() { foreach (var r in Records) yield return r; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Infragistics.Windows.DataPresenter
{
    public class SelectedRecordCollection : ObservableCollection<Record> { }
}
