using System.Windows.Controls;
using System.Windows.Data;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;

namespace DalnoLio
{
    /// <summary>Combo item that can be ticked (CheckCombobox keeps the CheckBox that shows it).</summary>
    public class ExComboBoxDataItem : ComboBoxDataItem
    {
        internal CheckBox _checkBox;

        public bool? IsChecked
        {
            get { return _checkBox == null ? false : _checkBox.IsChecked; }
            set { if (_checkBox != null) _checkBox.IsChecked = value; }
        }
    }

    /// <summary>A Binding given its path at construction.</summary>
    public class BindingEx : Binding
    {
        public BindingEx(string path) : base(path)
        {
        }
    }

    /// <summary>A record shown by a BarBox.</summary>
    public class DataRecordItem
    {
        public Record Record { get; set; }
    }

    /// <summary>Box showing one record of a grid; BarBoxContextMenu acts on it.</summary>
    public class BarBox : Control
    {
        public DataRecordItem DataItem { get; set; }
    }
}
