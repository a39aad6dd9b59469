using System.Data;
using System.Windows;
using System.Windows.Controls;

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
        public DataRowView RowResult { get; set; }
        public string FieldValue { get; set; }
        public bool AllowEmty { get; set; }
        public bool AllowSetting { get; set; }
        public bool IsShowGrid { get; set; }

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
