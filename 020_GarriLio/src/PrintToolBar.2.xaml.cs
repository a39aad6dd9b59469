using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalnoLio;
using GarviDor;

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for PrintToolBar.xaml
    /// </summary>
    public partial class PrintToolBar : UserControl
    {
        public PrintToolBar()
        {
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            // One handler on the toolbar catches Click as it bubbles up from every button, so each
            // button needs no wiring of its own. It is skipped in the designer, where nothing
            // should be sent.
            tbReport.AddHandler(Button.ClickEvent, new RoutedEventHandler(ToolBarButton_Click));
        }

        /// <summary>
        /// Each button is mapped by name to the shortcut key the hosting report form handles.
        /// </summary>
        void ToolBarButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = e.OriginalSource as Button;
            try
            {
                switch (btn.Name)
                {
                    case "btnEdit":
                        Win32.SendKey(ModifierKeys.None, System.Windows.Input.Key.F3);
                        break;
                    case "btnPrint":
                        Win32.SendKey(ModifierKeys.None, System.Windows.Input.Key.F7);
                        break;
                    case "btnDetail":
                        Win32.SendKey(ModifierKeys.None, System.Windows.Input.Key.F5);
                        break;
                    case "btnOption":
                        Win32.SendKey(ModifierKeys.None, System.Windows.Input.Key.F9);
                        break;
                    case "btnExport":
                        Win32.SendKey(ModifierKeys.Control, System.Windows.Input.Key.S);
                        break;
                    case "btnRefresh":
                        Win32.SendKey(ModifierKeys.Control, System.Windows.Input.Key.R);
                        break;
                    case "btnFilter":
                        Win32.SendKey(ModifierKeys.Control, System.Windows.Input.Key.L);
                        break;
                    case "btnCalculator":
                        Process.Start("calc.exe");
                        break;
                    case "btnFeedBack":
                        BrowseHelper.CallFeedback();
                        break;
                    case "btnHelp":
                        // Nothing is sent while Return is held, so a button activated with Enter
                        // does not also raise F1.
                        if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Return)) return;
                        Win32.SendKey(ModifierKeys.None, System.Windows.Input.Key.F1);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, not rethrown, so a click never propagates an exception to
                // the UI.
                ErrorLog.CatchMessage(ex);
            }
        }
        /// <summary>
        /// Tra ra mot button trong thanh menu qua ten
        /// </summary>
        public ToolBarButton this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name)) return null;
                ToolBarButton btn = Items.FirstOrDefault(x => name.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                return btn;
            }
        }
        /// <summary>
        /// Lay cac button trong toolbar
        /// </summary>
        public ToolBarButton[] Items
        {
            get
            {
                // Every toolbar item must be a ToolBarButton, otherwise Cast throws.
                return tbReport.Items.Cast<ToolBarButton>().ToArray();
            }
        }
        /// <summary>
        /// Hide the toolbar buttons based on the name. example: toolbar.SetHidden(new[] { "btnEdit", "btnPrint" })
        /// </summary>
        public void SetHidden(string[] names)
        {
            // A null or empty list changes nothing. Buttons not named stay as they are, and names
            // are matched without regard to case.
            if (names == null || names.Length == 0) return;
            foreach (ToolBarButton btn in tbReport.Items)
            {
                if (btn == null || string.IsNullOrEmpty(btn.Name)) continue;
                if (names.Any(x => btn.Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    btn.Visibility = Visibility.Hidden;

            }
        }
    }
}
