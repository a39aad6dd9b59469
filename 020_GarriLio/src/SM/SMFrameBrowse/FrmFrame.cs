using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using ZalsaNex;
using GarriLio.SM.FrameBrowse;

namespace GarriLio.SM.SMFrameBrowse
{
    /// <summary>
    /// The catalog window of FrameBrowse. The grid shows one frame of nRow rows that
    /// FrameBrowseProvider reads from the catalog view; the scroll bar beside it spans all rows of
    /// the filter, and moving it loads the frame at its position. Typing opens the FrmSearch
    /// pop-up, which filters the rows.
    /// </summary>
    public class FrmFrame : Form
    {
        public BasicGridView GrdBrowse = new BasicGridView();
        public BasicGridView oBrowse;
        public ListToolBar ToolBar = new ListToolBar();
        public ScrollBar Scr = new ScrollBar { Orientation = Orientation.Vertical, Minimum = 1, SmallChange = 1 };
        public FrameBrowseProvider FrameLoader;
        public Binding SourceBinding = new Binding();
        public DataTable dt = new DataTable();
        public DataRow ListInfo;
        /// <summary>The catalog's own filter; filter holds the search typed in FrmSearch.</summary>
        public string defaultfilter = "1=1";
        public string filter = "";
        /// <summary>Fields the set-value button may update; null turns the button off.</summary>
        public string[] CanUpdateValueFields;
        /// <summary>Set while the frame is reloaded, so the scroll bar's change loads nothing.</summary>
        public bool isGridProcessKey;
        public double nRow = 30;
        public double nTop;
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        public FrmFrame(SysLib.SysObject sysObj, string tableView, string fields, string order)
        {
            oBrowse = GrdBrowse;
            FrameLoader = new FrameBrowseProvider(tableView, fields, order);
            var panel = new DockPanel();
            DockPanel.SetDock(ToolBar, Dock.Top);
            DockPanel.SetDock(Scr, Dock.Right);
            panel.Children.Add(ToolBar);
            panel.Children.Add(Scr);
            panel.Children.Add(GrdBrowse);
            Content = panel;

            var count = new Binding("Records.Count") { Source = GrdBrowse, Mode = BindingMode.OneWay };
            ToolBar.SetBinding(ListToolBar.NumberRecordProperty, count);
            timer.Tick += timer_Tick;
            Scr.ValueChanged += (s, e) => { if (!isGridProcessKey) { timer.Stop(); timer.Start(); } };
            GrdBrowse.PreviewKeyDown += GrdBrowse_PreviewKeyDown;
            GrdBrowse.PreviewTextInput += GrdBrowse_PreviewTextInput;
            Loaded += (s, e) => ReloadData();
        }

        public string GetAdjFilter(string sFilter)
        {
            return string.IsNullOrWhiteSpace(sFilter) ? "1=1" : sFilter;
        }

        public string GetCurrentFilter()
        {
            return string.IsNullOrWhiteSpace(filter) ? "1=1" : filter;
        }

        string FullFilter
        {
            get { return GetAdjFilter(defaultfilter + " AND " + GetCurrentFilter()); }
        }

        /// <summary>Loads the frame at the scroll bar's position again.</summary>
        public void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            LoadFrame(Scr.Value);
        }

        void LoadFrame(double begin)
        {
            isGridProcessKey = true;
            dt.Clear();
            dt.Merge(FrameLoader.GetFrame(FullFilter, begin, nRow));
            nTop = begin - 1;
            isGridProcessKey = false;
        }

        /// <summary>Counts the rows of the filter again and reloads the current frame.</summary>
        public void ReloadData()
        {
            isGridProcessKey = true;
            Scr.Maximum = Math.Max(1, FrameLoader.GetRowCount());
            if (Scr.Value > Scr.Maximum) Scr.Value = Scr.Maximum;
            isGridProcessKey = false;
            LoadFrame(Scr.Value);
            if (GrdBrowse.ActiveRecord == null && GrdBrowse.Records.Count > 0) GrdBrowse.ActiveRecord = GrdBrowse.Records[0];
        }

        /// <summary>Reloads and makes active the record whose catalog key equals the row's.</summary>
        public void ReloadData(DataRow row)
        {
            ReloadData();
            if (row == null || ListInfo == null) return;
            var keys = ListInfo["key"].ToString().Split(';').Select(x => x.Trim()).ToArray();
            var record = GrdBrowse.Records.OfType<DataRecord>().FirstOrDefault(r =>
                keys.All(k => r.Cells[k].Value.ToString().Trim() == row[k].ToString().Trim()));
            if (record != null) GrdBrowse.ActiveRecord = record;
        }

        /// <summary>All rows of the current filter, as table "Table".</summary>
        public DataSet GetAllData()
        {
            var table = FrameLoader.GetFrame(FullFilter, 1, Math.Max(1, FrameLoader.GetRowCount()));
            table.TableName = "Table";
            var ds = new DataSet();
            ds.Tables.Add(table.Copy());
            return ds;
        }

        // Up on the first row and Down on the last row move the frame by one row.
        void GrdBrowse_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var active = GrdBrowse.ActiveRecord;
            if (active == null) return;
            int index = active.Index;
            if (e.Key == Key.Down && index == GrdBrowse.Records.Count - 1 && nTop + nRow < Scr.Maximum)
                MoveFrame(1, index, e);
            else if (e.Key == Key.Up && index == 0 && nTop > 0)
                MoveFrame(-1, index, e);
        }

        void MoveFrame(int step, int index, KeyEventArgs e)
        {
            isGridProcessKey = true;
            Scr.Value += step;
            isGridProcessKey = false;
            LoadFrame(Scr.Value);
            if (GrdBrowse.Records.Count > index) GrdBrowse.ActiveRecord = GrdBrowse.Records[index];
            e.Handled = true;
        }

        // A typed character opens the search pop-up over the grid with that character.
        void GrdBrowse_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]) || ListInfo == null) return;
            var search = new FrmSearch { PlacementTarget = GrdBrowse, Placement = PlacementMode.Bottom };
            search.txtValue.Text = e.Text;
            search.IsOpen = true;
            search.txtValue.Focus();
            search.txtValue.CaretIndex = search.txtValue.Text.Length;
            search.isProcessTimer = true;
            search.KeyTimer.Start();
            e.Handled = true;
        }
    }
}
