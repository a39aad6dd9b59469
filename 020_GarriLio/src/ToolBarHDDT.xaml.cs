using System;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using GarviDor;
using DalnoLio;


namespace GarriLio
{
    /// <summary>
    /// Interaction logic for ToolBarHDDT.xaml
    /// </summary>
    public partial class ToolBarHDDT : System.Windows.Controls.UserControl
    {
        public ToolBarHDDT()
        {
            // The Click handler is added on the toolbar, so clicks from every button bubble to one
            // handler.
            InitializeComponent();

            /// tb click
            this.tbHDDT.AddHandler(Button.ClickEvent, new RoutedEventHandler(ToolBarButton_Click));
            // The check waits for Loaded because hosts subscribe to Cm_Replace after construction.
            this.Loaded += new RoutedEventHandler(ListToolBar_Loaded);
        }

        #region Context menu

        public delegate void Execute();

        /// <summary>
        /// The host handles Replace through this event. With no subscriber at load, the button is
        /// disabled.
        /// </summary>
        public event Execute Cm_Replace;
        /// <summary>
        /// Handles the Click event of the ToolBarButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ToolBarButton_Click(object sender, RoutedEventArgs e)
        {
            var b = e.OriginalSource as Button;

            try
            {
                // Dispatch is by x:Name, so renaming a button in XAML silently drops its action.
                switch (b.Name)
                {
                    // Most buttons send keyboard shortcuts, so the hosting screen must bind these
                    // same keys, e.g. Ctrl+R for refresh.
                    case "btnRefresh": Win32.SendKey(ModifierKeys.Control, Key.R); break;
                    case "btnView": Win32.SendKey(ModifierKeys.Shift, Key.V); break;
                    case "btnDetail": Win32.SendKey(ModifierKeys.None, Key.F5); break;
                    case "btnReleased": Win32.SendKey(ModifierKeys.Shift, Key.R); break;
                    case "btnReplace": Cm_Replace?.Invoke(); break;
                    case "btnAdjusted": Win32.SendKey(ModifierKeys.Shift, Key.A); break;
                    case "btnCancelling": Win32.SendKey(ModifierKeys.Shift, Key.C); break;
                    case "btnExport": Win32.SendKey(ModifierKeys.Control, Key.S); break;
                    case "btnCalculator": System.Diagnostics.Process.Start("calc.exe"); break;

                    case "btnFeedBack": BrowseHelper.CallFeedback(); break;

                    case "btnHelp": Win32.SendKey(ModifierKeys.None, Key.F1); break;
                }
            }
            catch (Exception ex)
            {
                // Failures from sending keys, starting the calculator or opening feedback are
                // reported here instead of escaping the click handler.
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Handles the Loaded event of the ListToolBar control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ListToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            // This only ever disables; nothing here re-enables the button later.
            if(Cm_Replace == null)
                (this.FindName("btnReplace") as Button).IsEnabled = false;
        }
        #endregion

        #region Number Record Property

        /// <summary>
        /// The number record property
        /// </summary>
        public static readonly DependencyProperty NumberRecordProperty =
            DependencyProperty.Register("NumberRecord", typeof(int), typeof(ToolBarHDDT),
                new PropertyMetadata(-1, OnNumberRecordPropertyChanged));

        /// <summary>
        /// Gets or sets the number of records.
        /// </summary>
        /// <value>
        /// The number of records.
        /// </value>
        public int NumberRecord
        {
            get => (int)GetValue(NumberRecordProperty);
            set => SetValue(NumberRecordProperty, value);
        }

        /// <summary>
        /// Called when [number record property changed].
        /// </summary>
        /// <param name="dependencyObject">The dependency object.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnNumberRecordPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var s = (ToolBarHDDT)dependencyObject;

            // The buttons are disabled when the count is zero or below, and a later positive
            // count re-enables them. The default -1 does not raise this callback, so the
            // buttons stay enabled until a value is set.
            if(s.NumberRecord <= 0)
            {
                (s.FindName("btnReleased") as Button).IsEnabled = false;
                (s.FindName("btnAdjusted") as Button).IsEnabled = false;
                (s.FindName("btnCancelling") as Button).IsEnabled = false;
                (s.FindName("btnReplace") as Button).IsEnabled = false;
                (s.FindName("btnView") as Button).IsEnabled = false;
            }    
            else
            {
                (s.FindName("btnReleased") as Button).IsEnabled = true;
                (s.FindName("btnAdjusted") as Button).IsEnabled = true;
                (s.FindName("btnCancelling") as Button).IsEnabled = true;
                (s.FindName("btnReplace") as Button).IsEnabled = s.Cm_Replace != null || !s.IsLoaded;
                (s.FindName("btnView") as Button).IsEnabled = true;
            }
        }

        #endregion
    }
}
