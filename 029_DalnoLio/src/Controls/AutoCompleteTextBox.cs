using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalnoLio
{
    /// <summary>
    /// Code entry box with a look-up list (schGrid) of the rows whose value field starts with the
    /// typed text; RowResult is the row picked.
    /// </summary>
    public class AutoCompleteTextBox : TextBox
    {
        public BasicGridView schGrid = new BasicGridView();
        public Button btnSearchXem = new Button();
        public Button btnSearchThem = new Button();
        public Button btnSearchCopy = new Button();
        public Button btnSearchSua = new Button();
        public Button btnSearchField = new Button();
        public Button btnSearchCalLot = new Button();

        public bool IsDataChanged { get; set; }
        public string OldValue { get; set; }
        public DataRow RowResult { get; set; }
        public string FieldValue { get; set; }
        public bool AllowEmty { get; set; }
        public bool AllowSetting { get; set; }
        public bool IsShowGrid { get; set; }

        /// <summary>Look-up source: a DataTable whose rows the box picks from.</summary>
        public static readonly DependencyProperty SpNameSelectProperty = DependencyProperty.Register("SpNameSelect", typeof(object), typeof(AutoCompleteTextBox));
        public object SpNameSelect { get { return GetValue(SpNameSelectProperty); } set { SetValue(SpNameSelectProperty, value); } }
        public static readonly DependencyProperty SpNameSearchProperty = DependencyProperty.Register("SpNameSearch", typeof(object), typeof(AutoCompleteTextBox));
        public object SpNameSearch { get { return GetValue(SpNameSearchProperty); } set { SetValue(SpNameSearchProperty, value); } }
        public static readonly DependencyProperty SearchDesignProperty = DependencyProperty.Register("SearchDesign", typeof(object), typeof(AutoCompleteTextBox));
        public object SearchDesign { get { return GetValue(SearchDesignProperty); } set { SetValue(SearchDesignProperty, value); } }
        public string DbConn { get; set; }
        public string SendParamsSearch { get; set; }
        public string ValueMemberPath { get; set; }
        public string DisplayMemberPath { get; set; }
        public bool Mandatory { get; set; }

        /// <summary>Code of the list (dmdm.ma_dm) the box looks up; Listinfo is its dmdm row.</summary>
        public static readonly DependencyProperty ListIDProperty = DependencyProperty.Register("ListID", typeof(string), typeof(AutoCompleteTextBox));
        public string ListID { get { return (string)GetValue(ListIDProperty); } set { SetValue(ListIDProperty, value); } }
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(AutoCompleteTextBox));
        public string Filter { get { return (string)GetValue(FilterProperty); } set { SetValue(FilterProperty, value); } }
        public DataRow Listinfo { get; set; }
        public string FieldsSearch { get; set; }
        public string FieldsShow { get; set; }

        /// <summary>Reads the dmdm row of ListID again when none is held.</summary>
        public void ReLoadControl()
        {
            if (Listinfo != null || string.IsNullOrEmpty(ListID) || StartupBase.SysObj == null) return;
            DataTable info = StartupBase.SysObj.GetDmdmInfo(ListID.Trim());
            Listinfo = info.Rows.Count > 0 ? info.Rows[0] : null;
        }

        public void EditFrameBrowseProvider()
        {
        }

        /// <summary>The code typed in the box.</summary>
        public string Value { get { return Text; } set { Text = value; } }

        /// <summary>The row of SpNameSelect whose ValueMemberPath column equals the typed code, or null.</summary>
        public DataRowView SelectedItem
        {
            get
            {
                DataTable table = SpNameSelect as DataTable;
                if (table == null || string.IsNullOrEmpty(ValueMemberPath) || !table.Columns.Contains(ValueMemberPath)) return null;
                foreach (DataRowView row in table.DefaultView)
                    if (row[ValueMemberPath].ToString().Trim() == Text.Trim()) return row;
                return null;
            }
        }

        /// <summary>Raised before the box, or the part of it that has the keyboard focus, loses it.</summary>
        public event KeyboardFocusChangedEventHandler PreviewLostFocus
        {
            add { AddHandler(PreviewLostKeyboardFocusEvent, value); }
            remove { RemoveHandler(PreviewLostKeyboardFocusEvent, value); }
        }

        /// <summary>Window the box stands in.</summary>
        public Window ParentControl { get { return Window.GetWindow(this); } }

        public void SearchInit()
        {
        }

        public bool TakeFirst()
        {
            return true;
        }

        public bool CheckLostFocus()
        {
            return true;
        }

        /// <summary>Gives the box the keyboard focus.</summary>
        public void SetFocus()
        {
            Focus();
        }

        /// <summary>When set, the whole text is selected each time the box gets the keyboard focus.</summary>
        public bool SelectAllOnFocus { get; set; }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (SelectAllOnFocus) SelectAll();
        }

        /// <summary>Whether the box has the keyboard focus; setting true gives it the focus.</summary>
        public bool IsFocus
        {
            get { return IsKeyboardFocusWithin; }
            set { if (value) Focus(); }
        }

        public bool CanFocus()
        {
            return IsEnabled && !IsReadOnly;
        }

        public void EditLanguage()
        {
        }
    }

    /// <summary>The text part of an AutoCompleteTextBox; remembers the last one that had focus.</summary>
    public class TextBoxAutoComplete : TextBox
    {
        public static TextBoxAutoComplete LastFocusedTextBox;
        public AutoCompleteTextBox ParentControl { get; set; }
    }
}
