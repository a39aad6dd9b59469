using System;
using System.Linq;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using DalnoLio.Sys;
using GarriLio.SM.SMFrameBrowse;

namespace GarriLio.SM.FrameBrowse
{
    public partial class FrmSearch : Popup
    {
        public delegate void UpdateFilter();

        public FrmFrame Father
        {
            get
            {
                // The parent window is always taken from the window holding PlacementTarget.
                // Assignments to this property are ignored, so PlacementTarget must be set before
                // Father is used.
                return (FrmFrame)Window.GetWindow(this.PlacementTarget);
            }
            set
            {
            }
        }

        public DispatcherTimer KeyTimer = new DispatcherTimer();
        public bool isProcessTimer = false;

        public string oldText;
        public FrmSearch()
        {
            InitializeComponent();
            KeyTimer.IsEnabled = false;
            // Debounce interval. The filter runs once typing has paused for 300 ms, not on every
            // keystroke.
            KeyTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            KeyTimer.Tick += KeyTimer_Tick;
        }
        public FrmSearch(FrmFrame parentForm, string Firsttext)
        {
            Father = parentForm;
            InitializeComponent();
            KeyTimer.IsEnabled = false;
            KeyTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            KeyTimer.Tick += KeyTimer_Tick;
        }

        void KeyTimer_Tick(object sender, EventArgs e)
        {
            KeyTimer.Stop();
            isProcessTimer = false;
            ExecuteFilter();
        }

        private void txtValue_KeyUp(object sender, KeyEventArgs e)
        {
            var win = Father;
            switch (e.Key)
            {
                case Key.Left:
                case Key.Right:
                    {
                    }
                    break;

                case Key.Up:
                case Key.Down:
                    // If a filter is still waiting on the timer, it runs now, synchronously, so
                    // the grid holds the filtered rows before focus moves to it.
                    if (isProcessTimer)
                    {
                        KeyTimer.Stop();
                        KeyTimer_Tick(this, null);
                    }
                    // Background priority defers this until after the popup closes and the grid
                    // updates, so Records reflects the new data. An empty result leaves focus
                    // where it is.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        if (win.GrdBrowse.Records.Count > 0)
                        {
                            win.GrdBrowse.ActiveRecord = win.GrdBrowse.Records[0] as Infragistics.Windows.DataPresenter.DataRecord;
                            win.GrdBrowse.Focus();
                        }
                    }));
                    IsOpen = false;
                    break;

                case Key.Return:
                    if (isProcessTimer)
                    {
                        KeyTimer.Stop();
                        KeyTimer_Tick(this, null);
                    }
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        if (win.GrdBrowse.Records.Count > 0)
                        {
                            win.GrdBrowse.ActiveRecord = win.GrdBrowse.Records[0] as Infragistics.Windows.DataPresenter.DataRecord;
                            win.GrdBrowse.Focus();
                        }
                    }));
                    IsOpen = false;
                    break;

                case Key.Escape:
                    // The flag stays set for the whole reload and is cleared afterward, the same
                    // way ExecuteFilter brackets its reload.
                    win.isGridProcessKey = true;
                    KeyTimer.Stop();
                    win.dt.Clear();
                    // Reloads the first page of nRow rows using only the default filter.
                    // win.filter is left unchanged here.
                    win.dt.Merge(win.FrameLoader.GetFrame(win.GetAdjFilter(win.defaultfilter), 1, win.nRow));
                    win.Scr.Maximum = win.FrameLoader.GetRowCount();
                    win.Scr.Value = 1;
                    win.nTop = 0;
                    win.isGridProcessKey = false;
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        win.Focus();

                        if (win.GrdBrowse.Records.Count > 0)
                        {
                            win.GrdBrowse.ActiveRecord = win.GrdBrowse.Records[0] as Infragistics.Windows.DataPresenter.DataRecord;
                        }
                    }));
                    IsOpen = false;
                    break;

                default:
                    // Any key not handled above, including modifiers, counts as typing. Stopping
                    // and then starting resets the 300 ms wait.
                    isProcessTimer = true;
                    KeyTimer.Stop();
                    KeyTimer.Start();
                    break;
            }
        }

        public void ExecuteFilter()
        {
            var win = Father;
            win.isGridProcessKey = true;

            string fieldSearch = win.ListInfo["field_search"].ToString();
            if (Option.M_LOOKUP_TYPE.Equals("2")) {
                if (!string.IsNullOrEmpty(win.ListInfo["table_name"].ToString().Trim()))
                {
                    // Used only when lookup type is "2" and table_name is not blank. If that table
                    // has a column named "search", it replaces the configured search fields.
                    SqlCommand sql = new SqlCommand("select count(1) from information_schema.columns where table_name like @table_name and column_name like 'search'");
                    sql.Parameters.AddWithValue("@table_name", win.ListInfo["table_name"].ToString().Trim());
                    int intCount = Convert.ToInt16(DalnoLio.Sql.ExcuteScalar(sql));
                    if(intCount >0) fieldSearch = "search";
                }
            }
            // Example: fields "code;name" and text "ab cd" give (code matches ab and code matches
            // cd) OR (name matches ab and name matches cd). Every word must match within one
            // field.
            string[] searchField = fieldSearch.Split(';');
            string filter = "";
            for (int i = 0; i < searchField.Count(); i++)
            {
                filter += i > 0 ? " OR " : "";
                filter += "(";
                // Split(' ') turns repeated spaces into empty words, which produce like N'%'
                // patterns that match any non-null value.
                string[] searchValue = txtValue.Text.Trim().Split(' ');
                for (int j = 0; j < searchValue.Length; j++)
                {
                    if (j > 0) filter += " and ";
                    if (DalnoLio.Sys.Option.M_LOOKUP_TYPE.Equals("1"))
                    {
                        // With lookup_pos "1", a word must start the field or follow a space.
                        // Otherwise it may appear anywhere in the field.
                        if (win.ListInfo["lookup_pos"].ToString().Equals("1")) // bat dau voi tu khoa
                        {
                            // Doubling single quotes keeps the typed text inside the N'...'
                            // literal.
                            filter += "(" + searchField[i] + " like N'" + searchValue[j].Replace("'", "''") + "%'";
                            filter += " or " + searchField[i] + " like N'% " + searchValue[j].Replace("'", "''") + "%')";
                        }
                        else // chua
                        {
                            filter += "(" + searchField[i] + " like N'%" + searchValue[j].Replace("'", "''") + "%')";
                        }
                    }
                    else
                    {
                        if (win.ListInfo["lookup_pos"].ToString().Equals("1")) // bat dau voi tu khoa
                        {
                            filter += "(" + searchField[i] + " like N'" + SysFunc.Cat_Dau(searchValue[j].Replace("'", "''")) + "%'";
                            filter += " or " + searchField[i] + " like N'% " + SysFunc.Cat_Dau(searchValue[j].Replace("'", "''")) + "%')";
                        }
                        else // chua
                            filter += "(" + searchField[i] + " like N'%" + SysFunc.Cat_Dau(searchValue[j].Replace("'", "''")) + "%')";
                    }
                }
                filter += ")";
            }
            // The list's own filter is always ANDed in, so a search never widens the base list.
            if (!string.IsNullOrEmpty(win.ListInfo["filter"].ToString()))
                filter = "(" + win.ListInfo["filter"].ToString() + ") and (" + filter + ")";

            win.filter = filter;
            win.dt.Clear();
            // Both the default filter and the search filter apply. The scrollbar is reset to the
            // new total row count, and the view returns to the top.
            win.dt.Merge(win.FrameLoader.GetFrame(win.GetAdjFilter(win.defaultfilter + " AND " + filter), 1, win.nRow));
            win.Scr.Maximum = win.FrameLoader.GetRowCount();
            win.Scr.Value = 1;
            win.nTop = 0;
            win.isGridProcessKey = false;
        }

        private void FrmSearch_Loaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            // Closes the popup whenever the parent window loses activation.
            Father.Deactivated += new EventHandler(Father_Deactivated);
        }

        private void Father_Deactivated(object sender, EventArgs e)
        {
            IsOpen = false;
        }

        private void txtValue_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            IsOpen = false;
        }

        private void txtValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Stopping the timer on KeyDown means a held key never fires the filter partway
            // through. KeyUp restarts the timer for ordinary keys.
            KeyTimer.Stop();
        }

        private void Popup_Unloaded(object sender, RoutedEventArgs e)
        {
            // Father is null when PlacementTarget has no containing window.
            if (Father == null) return;
            // Removing with a new delegate works because delegates compare equal when their target
            // and method match.
            Father.Deactivated -= new EventHandler(Father_Deactivated);
        }
    }
}
