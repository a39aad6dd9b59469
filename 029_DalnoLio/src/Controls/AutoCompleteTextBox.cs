using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter;
using ZalsaNex;
using ZalveMex;

namespace DalnoLio
{
    /// <summary>
    /// Code entry box with a look-up list: on leaving it the typed code is looked up in the list
    /// (SpNameSelect when it is a DataTable, else the table_view of the ListID's dmdm row, keyed by
    /// its value column) and RowResult is the row found. An unknown code opens the list (schGrid
    /// in a popup) to pick from; the buttons below the list open the list's view, edit, add and
    /// copy commands (dmdm f2, f3, f4, ctrl_f4).
    /// </summary>
    public class AutoCompleteTextBox : TextBoxAutoComplete
    {
        public BasicGridView schGrid = new BasicGridView();
        readonly Popup listPopup = new Popup { Placement = PlacementMode.Bottom, StaysOpen = false, Width = 450, Height = 250 };
        FrameBrowseProvider provider;
        DmdmItem dmdmItem;

        public AutoCompleteTextBox()
        {
            base.ParentControl = this;
            listPopup.PlacementTarget = this;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttons, Dock.Bottom);
            foreach (Button button in new[] { btnSearchXem, btnSearchSua, btnSearchThem, btnSearchCopy })
            {
                button.IsEnabled = button.Focusable = false;
                button.MinWidth = 60;
                buttons.Children.Add(button);
            }
            btnSearchXem.Click += (s, e) => OpenListCommand("f2", ActionTask.View);
            btnSearchSua.Click += (s, e) => OpenListCommand("f3", ActionTask.Edit);
            btnSearchThem.Click += (s, e) => OpenListCommand("f4", ActionTask.Add);
            btnSearchCopy.Click += (s, e) => OpenListCommand("ctrl_f4", ActionTask.Copy);
            listPopup.Child = new DockPanel { Children = { buttons, schGrid } };
            schGrid.MouseDoubleClick += (s, e) => { PickActive(); Focus(); };
            schGrid.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) PickActive();
                else if (e.Key == Key.Escape) IsShowGrid = false;
                else return;
                Focus();
                e.Handled = true;
            };
        }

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

        /// <summary>Whether the list is open; opening it loads the rows that match the typed text.</summary>
        public bool IsShowGrid
        {
            get { return listPopup.IsOpen; }
            set
            {
                if (value && !listPopup.IsOpen)
                {
                    ReLoadControl();
                    DataTable table = SpNameSelect as DataTable ?? (provider == null ? null : provider.SearchFrame(ListFilter, Text.Trim(), 30));
                    schGrid.DataSource = table == null ? null : table.DefaultView;
                }
                listPopup.IsOpen = value;
            }
        }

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

        /// <summary>
        /// Reads the dmdm row of ListID when none, or another list's, is held, and fills the key
        /// field (FieldValue: dmdm value, or ValueMemberPath for SpNameSelect) and the shown fields
        /// (FieldsShow: the field names of dmdm full_field) that are empty.
        /// </summary>
        public void ReLoadControl()
        {
            if (SpNameSelect is DataTable)
            {
                if (string.IsNullOrEmpty(FieldValue)) FieldValue = ValueMemberPath;
                return;
            }
            if (string.IsNullOrEmpty(ListID) || StartupBase.SysObj == null) return;
            if (Listinfo == null || Listinfo["ma_dm"].ToString().Trim() != ListID.Trim())
            {
                DataTable info = StartupBase.SysObj.GetDmdmInfo(ListID.Trim());
                Listinfo = info.Rows.Count > 0 ? info.Rows[0] : null;
                FieldValue = FieldsShow = null;
                provider = null;
            }
            if (Listinfo == null) return;
            if (dmdmItem == null) dmdmItem = new DmdmItem(this);
            dmdmItem.ListId = Listinfo;
            dmdmItem.SetEnableButton();
            if (string.IsNullOrEmpty(FieldValue)) FieldValue = Listinfo["value"].ToString().Trim();
            if (string.IsNullOrEmpty(FieldsShow))
            {
                FieldsShow = string.Join(",", Listinfo["full_field"].ToString().Split(';').Select(x => x.Split(':')[0].Trim()).Where(x => x != ""));
                provider = null;
            }
            if (provider == null) EditFrameBrowseProvider();
        }

        /// <summary>Builds the list's loader over the dmdm table_view, with its shown fields and order.</summary>
        public void EditFrameBrowseProvider()
        {
            if (Listinfo == null) return;
            provider = new FrameBrowseProvider(Listinfo["table_view"].ToString().Trim(), string.IsNullOrEmpty(FieldsShow) ? "*" : FieldsShow,
                Listinfo["order"].ToString().Replace(";", ","));
        }

        /// <summary>The dmdm filter and the box's Filter, joined with and; "" when neither is set.</summary>
        string ListFilter
        {
            get { return string.Join(" and ", new[] { Listinfo == null ? "" : Listinfo["filter"].ToString().Trim(), (Filter ?? "").Trim() }.Where(x => x != "").Select(x => "(" + x + ")")); }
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
        public new Window ParentControl { get { return Window.GetWindow(this); } }

        /// <summary>Looks the typed code up and sets RowResult to the row found, or null.</summary>
        public void SearchInit()
        {
            ReLoadControl();
            string code = Text.Trim();
            if (SpNameSelect is DataTable) RowResult = SelectedItem == null ? null : SelectedItem.Row;
            else if (Listinfo == null || code == "") RowResult = null;
            else
            {
                string filter = ListFilter;
                RowResult = DataLoader.GetSqlFieldValue(Listinfo["table_view"].ToString().Trim(), (filter == "" ? "" : filter + " and ") + FieldValue, code);
            }
        }

        /// <summary>Takes the active (or first) row of the open list, then checks the code as on leaving the box.</summary>
        public bool TakeFirst()
        {
            if (IsShowGrid && schGrid.Records.Count > 0)
            {
                if (schGrid.ActiveRecord == null) schGrid.ActiveRecord = schGrid.Records[0];
                PickActive();
            }
            return CheckLostFocus();
        }

        /// <summary>
        /// True when the typed code is in the list (or is empty and AllowEmty is set, or the box has
        /// no list); otherwise opens the list to pick from and returns false.
        /// </summary>
        public bool CheckLostFocus()
        {
            SearchInit();
            if (RowResult != null || (AllowEmty && Text.Trim() == "") || (Listinfo == null && !(SpNameSelect is DataTable))) return true;
            IsShowGrid = true;
            return false;
        }

        /// <summary>Puts the code of the list's active row in the box and looks it up, as the list shows only FieldsShow.</summary>
        void PickActive()
        {
            DataRecord record = schGrid.ActiveRecord as DataRecord;
            DataRowView row = record == null ? null : record.DataItem as DataRowView;
            if (row == null) return;
            Text = row[FieldValue].ToString().Trim();
            SearchInit();
            IsShowGrid = false;
        }

        /// <summary>Leaving the box, except for its own list, looks the code up before the callers' handlers read RowResult.</summary>
        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            Visual to = e.NewFocus as Visual;
            if (e.OriginalSource == this && !(to != null && (to == schGrid || schGrid.IsAncestorOf(to)))) CheckLostFocus();
            base.OnPreviewLostKeyboardFocus(e);
        }

        /// <summary>Down moves into the open list.</summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Down && IsShowGrid && schGrid.Records.Count > 0)
            {
                schGrid.SetActiveRecord();
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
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
            LastFocusedTextBox = this;
            if (SelectAllOnFocus) SelectAll();
        }

        /// <summary>IsDataChanged tells whether the text differs from OldValue.</summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            IsDataChanged = Text != OldValue;
        }

        /// <summary>
        /// Runs the module that the list's column names as "assembly;type;method" (as the grids'
        /// drill-down runs dmdm f2) with the action and the typed code, after closing the list.
        /// </summary>
        void OpenListCommand(string column, ActionTask action)
        {
            string[] module = Listinfo[column].ToString().Split(';');
            IsShowGrid = false;
            StartupBase.SysObj.SynchroFile(".", module[0].Trim());
            Type type = Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, module[0].Trim())).GetType(module[1].Trim());
            type.GetMethod(module[2].Trim()).Invoke(Activator.CreateInstance(type), new object[] { action, Text.Trim() });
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

        /// <summary>Captions of the list's buttons in the session language.</summary>
        public void EditLanguage()
        {
            btnSearchXem.Content = StartupBase.IsVie ? "Xem" : "View";
            btnSearchSua.Content = StartupBase.IsVie ? "Sửa" : "Edit";
            btnSearchThem.Content = StartupBase.IsVie ? "Thêm" : "New";
            btnSearchCopy.Content = StartupBase.IsVie ? "Sao chép" : "Copy";
        }
    }

    /// <summary>The text part of an AutoCompleteTextBox (the box itself); remembers the last one that had focus.</summary>
    public class TextBoxAutoComplete : TextBox
    {
        public static TextBoxAutoComplete LastFocusedTextBox;
        public AutoCompleteTextBox ParentControl { get; set; }
    }
}
