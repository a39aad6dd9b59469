using DalnoLio;
using GarviDor;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for ToolBarHDDT.xaml
    /// </summary>
    public partial class ToolBarHDDT : UserControl
    {
        /// <summary>
        /// Defaults to -1, yet the callback runs only on a change, so the record buttons stay
        /// enabled until a value is set.
        /// </summary>
        public static readonly DependencyProperty NumberRecordProperty = DependencyProperty.Register("NumberRecord", typeof(int), typeof(ToolBarHDDT),
                                                                                        new PropertyMetadata(-1, OnNumberRecordPropertyChanged));
        public delegate void Execute();
        public event Execute Cm_Replace;

        public ToolBarHDDT()
        {
            InitializeComponent();
            // One handler for all buttons: Click bubbles up to the ToolBar and the button is told
            // apart by its x:Name.
            tbHDDT.AddHandler(Button.ClickEvent, new RoutedEventHandler(ToolBarButton_Click));
            Loaded += ListToolBar_Loaded;
        }

        void ToolBarButton_Click(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the clicked element; anything not a Button is ignored.
            var btn = e.OriginalSource as Button;
            if (btn == null) return;
            try
            {
                switch (btn.Name)
                {
                    case "btnView":
                        // Actions go out as keystrokes to the focused window, so the list screen
                        // must bind these exact shortcuts, for example Shift+V to view.
                        Win32.SendKey(ModifierKeys.Shift, Key.V);
                        break;
                    case "btnDetail":
                        Win32.SendKey(ModifierKeys.None, Key.F5);
                        break;
                    case "btnReleased":
                        Win32.SendKey(ModifierKeys.Shift, Key.R);
                        break;
                    case "btnReplace":
                        if (Cm_Replace != null) Cm_Replace();
                        break;
                    case "btnAdjusted":
                        Win32.SendKey(ModifierKeys.Shift, Key.A);
                        break;
                    case "btnCancelling":
                        Win32.SendKey(ModifierKeys.Shift, Key.C);
                        break;
                    case "btnCalculator":
                        System.Diagnostics.Process.Start("calc.exe");
                        break;
                    case "btnExport":
                        Win32.SendKey(ModifierKeys.Control, Key.S);
                        break;
                    case "btnRefresh":
                        Win32.SendKey(ModifierKeys.Control, Key.R);
                        break;
                    case "btnFeedBack":
                        BrowseHelper.CallFeedback();
                        break;
                    case "btnHelp":
                        Win32.SendKey(ModifierKeys.None, Key.F1);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as calc.exe not starting, is logged instead of thrown back
                // into the UI.
                ErrorLog.CatchMessage(ex);
            }
        }

        void ListToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Replace works only through the Cm_Replace event, so the button is disabled when
            // nothing subscribed before Loaded.
            if (Cm_Replace == null) (this.FindName("btnReplace") as Button).IsEnabled = false;
        }

        public int NumberRecord
        {
            get { return (int)GetValue(NumberRecordProperty); }
            set { SetValue(NumberRecordProperty, value); }
        }
        private static void OnNumberRecordPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            ToolBarHDDT listView = (ToolBarHDDT)dependencyObject;
            // Zero or fewer records disables the record actions. A later positive count does not
            // enable them again.
            if (listView.NumberRecord <= 0)
            {
                (listView.FindName("btnReleased") as Button).IsEnabled = false;
                (listView.FindName("btnAdjusted") as Button).IsEnabled = false;
                (listView.FindName("btnCancelling") as Button).IsEnabled = false;
                (listView.FindName("btnReplace") as Button).IsEnabled = false;
                (listView.FindName("btnView") as Button).IsEnabled = false;
            }
        }
        public DalnoLio.ToolBarButton this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name)) return null;
                // Name match ignores case; returns null when no button matches.
                var button = Items.FirstOrDefault(x => name.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                return button;
            }
        }
        public DalnoLio.ToolBarButton[] Items
        {
            get
            {
                // The cast throws if the ToolBar holds any item that is not a ToolBarButton.
                return tbHDDT.Items.Cast<DalnoLio.ToolBarButton>().ToArray();
            }
        }
        public void SetHidden(string[] names)
        {
            if (names == null || names.Length == 0) return;
            foreach (DalnoLio.ToolBarButton btn in tbHDDT.Items)
            {
                if (btn == null || string.IsNullOrEmpty(btn.Name)) continue;
                // Hidden keeps the button's space in the layout, unlike Collapsed.
                if (names.Any(x => btn.Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    btn.Visibility = Visibility.Hidden;
            }
        }
    }
}
