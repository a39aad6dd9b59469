/*
 * Search popup placed over a browse window that filters the window's grid as the user types.
 * Typing starts a 300 ms timer that KeyDown stops and KeyUp restarts, so ExecuteFilter runs only
 * after a pause; Up, Down and Return run any pending filter at once, then focus the first grid
 * record and close the popup. Escape reloads the unfiltered default rows and resets the window's
 * scroll state. The popup also closes when the parent window deactivates or the text box loses
 * keyboard focus.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using ZalsaNex;
using GarriLio.SM.SMFrameBrowse;
using SysLib;

namespace GarriLio.SM.FrameBrowse
{
    /// <summary>
    /// Interaction logic for FrmSearch.xaml
    /// </summary>
    public partial class FrmSearch
    {
        public GarriLio.SM.SMFrameBrowse.FrmFrame Father
        {
            // The parent is always found from the window holding PlacementTarget; the setter
            // discards its value.
            get { return (FrmFrame)Window.GetWindow(PlacementTarget); }
            set { }
        }

        public string oldText;
       /// <summary>
       /// Debounce timer: started on key up, stopped on key down, so it fires only 300 ms after the
       /// last key.
       /// </summary>
       public DispatcherTimer KeyTimer = new DispatcherTimer();
       /// <summary>
       /// True while a filter is waiting on the timer, so navigation keys know to run it
       /// immediately.
       /// </summary>
       public bool isProcessTimer = false;
        public FrmSearch()
        {
            InitializeComponent();

            KeyTimer.IsEnabled = false;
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

        private void KeyTimer_Tick(object sender, EventArgs e)
        {
            KeyTimer.Stop();
            isProcessTimer = false;
            ExecuteFilter();
        }

        private void txtValue_KeyUp(object sender, KeyEventArgs e)
        {
            FrmFrame win = Father;

            switch (e.Key)
            {
                case Key.Left:
                case Key.Right:
                    break;

                case Key.Up:
                case Key.Down:
                    // A pending filter is run right away, so the selection below refers to the
                    // filtered rows.
                    if (isProcessTimer)
                    {
                        KeyTimer.Stop();
                        KeyTimer_Tick(this, null);
                    }
                    // Queued at Background priority so the grid has taken in the new rows before
                    // the first one is activated.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        (Action)
                            (() =>
                            {
                                if (win.GrdBrowse.Records.Count > 0)
                                {
                                    win.GrdBrowse.ActiveRecord = win.GrdBrowse.Records[0] as DataRecord;
                                    win.GrdBrowse.Focus();
                                }
                            }));
                    IsOpen = false;
                    break;

                case Key.Return:
                    // Filter
                    if (isProcessTimer)
                    {
                        KeyTimer.Stop();
                        KeyTimer_Tick(this, null);
                    }
                   
                    Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        (Action)
                        delegate()
                        {
                            if (win.GrdBrowse.Records.Count > 0)
                            {
                                 win.GrdBrowse.ActiveRecord = win.GrdBrowse.Records[0] as DataRecord;
                                win.GrdBrowse.Focus();
                            }
                        });

                   IsOpen = false;
                    break;

                case Key.Escape:
                    // The flag is raised during the reload and lowered after it.
                    win.isGridProcessKey = true;

                    KeyTimer.Stop();
                    // Clear & reload
                    win.dt.Clear();
                    win.dt.Merge(win.FrameLoader.GetFrame(win.GetAdjFilter(win.defaultfilter), 1, win.nRow));

                    win.Scr.Maximum = win.FrameLoader.GetRowCount();
                    win.Scr.Value = 1;
                    win.nTop = 0;

                    win.isGridProcessKey = false;
                   
                    Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        (Action)
                        delegate()
                        {
                            win.Focus();
                            if (win.GrdBrowse.Records.Count > 0)
                            {
                                win.GrdBrowse.ActiveRecord = win.GrdBrowse.Records[0] as DataRecord;
                            }
                        });
                    IsOpen = false;
                    break;

                default:
                    // Any other key, such as a typed character, restarts the 300 ms wait instead
                    // of filtering at once.
                    isProcessTimer = true;
                    KeyTimer.Stop();
                    KeyTimer.Start();
                    break;
            }
        }

        public delegate void UpdateFilter();

        private void FrmSearch_Loaded(object sender, RoutedEventArgs e)
        {
            // In the designer there is no real parent window to subscribe to.
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            Father.Deactivated += Father_Deactivated;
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
            KeyTimer.Stop();
        }

        private void Popup_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Father == null) return;
            // Detaches the handler added on load, so the parent keeps no reference to a removed
            // popup.
            Father.Deactivated -= Father_Deactivated;
        }
    }
}
