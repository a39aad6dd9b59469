// The main window's command box: the user types a menu id or part of a
// title, a drop-down lists the matching rows of SysObj.CommandInfo, and Enter runs the command
// (MainWindow.ShowSelectedCommand). The list follows the typed text on the ticks of Worker, which the
// window starts once loaded and stops when it closes.
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DalnoLio;

namespace App
{
    public class CommandTextBox : UserControl
    {
        /// <summary>The list of matching commands; Text is the typed text, SelectedRow the picked row.</summary>
        public class CommandSelector : ListBox
        {
            internal CommandTextBox Owner;
            public string Text { get { return Owner.SearchBox.Text; } }
            public DataRow SelectedRow { get { return SelectedItem is DataRowView view ? view.Row : null; } }
        }

        public TextBox SearchBox { get; } = new TextBox();
        public TextBox TextBox { get { return SearchBox; } }
        public CommandSelector Selector { get; } = new CommandSelector();
        public Popup DropDown { get; } = new Popup();
        public DispatcherTimer Worker { get; } = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

        string listedText;

        public CommandTextBox()
        {
            Selector.Owner = this;
            Selector.MaxHeight = 300;
            DropDown.Child = Selector;
            DropDown.PlacementTarget = SearchBox;
            DropDown.Placement = PlacementMode.Bottom;
            Grid grid = new Grid();
            grid.Children.Add(SearchBox);
            grid.Children.Add(DropDown);
            Content = grid;
            Worker.Tick += Worker_Tick;
            SearchBox.LostKeyboardFocus += (s, e) => { if (!Selector.IsKeyboardFocusWithin) DropDown.IsOpen = false; };
            SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
            Selector.MouseDoubleClick += (s, e) => RunSelected();
        }

        void Worker_Tick(object sender, EventArgs e)
        {
            if (SearchBox.Text == listedText) return;
            listedText = SearchBox.Text;
            RaiseInvalidated();
            DropDown.IsOpen = SearchBox.IsKeyboardFocused && listedText != "";
        }

        void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && Selector.Items.Count > 0)
                Selector.SelectedIndex = (Selector.SelectedIndex + 1) % Selector.Items.Count;
            else if (e.Key == Key.Up && Selector.SelectedIndex > 0)
                Selector.SelectedIndex--;
            else if (e.Key == Key.Enter)
                RunSelected();
            else if (e.Key == Key.Escape)
                DropDown.IsOpen = false;
        }

        void RunSelected()
        {
            if (SearchBox.Text != listedText)
            {
                listedText = SearchBox.Text;
                RaiseInvalidated();
            }
            DropDown.IsOpen = false;
            MainWindow window = Window.GetWindow(this) as MainWindow;
            if (window != null) window.ShowSelectedCommand();
        }

        /// <summary>Lists again the commands whose id starts with, or whose title holds, the typed text.</summary>
        public void RaiseInvalidated()
        {
            DataTable commands = StartupBase.SysObj == null ? null : StartupBase.SysObj.CommandInfo;
            if (commands == null || !commands.Columns.Contains(CommandTableColumn.CmdId)) return;
            string title = TitleColumn(commands);
            string text = SearchBox.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
            DataView view = new DataView(commands);
            view.RowFilter = text == "" ? "" : string.Format("{0} LIKE '{2}%' OR {1} LIKE '%{2}%'", CommandTableColumn.CmdId, title, text);
            Selector.DisplayMemberPath = title;
            Selector.ItemsSource = view;
            if (Selector.SelectedIndex < 0 && view.Count > 0) Selector.SelectedIndex = 0;
        }

        /// <summary>The command's id and its title in the session's language.</summary>
        public string GetDisplayText(DataRow row)
        {
            return string.Concat(row[CommandTableColumn.CmdId].ToString().Trim(), " - ", row[TitleColumn(row.Table)].ToString().Trim());
        }

        static string TitleColumn(DataTable commands)
        {
            return StartupBase.IsVie || !commands.Columns.Contains(CommandTableColumn.Cmd2) ? CommandTableColumn.Cmd : CommandTableColumn.Cmd2;
        }
    }
}
