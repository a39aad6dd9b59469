using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalnoLio;
using GarviDor;

namespace GarriLio
{
    public partial class PrintToolBar : UserControl
    {
        public PrintToolBar()
        {
            InitializeComponent();

            // In the designer, this skips the click wiring and the system-variable lookup.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // One handler catches Click as it bubbles up from every button. Buttons are told apart
            // by Name, so the names in the XAML must match the case labels below.
            tbReport.AddHandler(Button.ClickEvent, new RoutedEventHandler(ToolBarButton_Click));

            // The filter button shows only when the trimmed value of M_MH_LOC_CK is "1".
            if (StartupBase.SysObj.GetSysVar("M_MH_LOC_CK").ToString().Trim() != "1")
                btnFilter.Visibility = Visibility.Collapsed;
        }

        #region Toolbar events

        // Mỗi khi một nút trên toolbar được click thì gửi tổ hợp phím tương ứng đến form.
        // Dùng chung một sự kiện cho tất cả các nút, phân biệt nút theo Name của từng nút.
        private void ToolBarButton_Click(object sender, RoutedEventArgs e)
        {
            // Không phải nút Button thì bỏ qua.
            var btn = e.OriginalSource as Button;
            if (null == btn)
                return;

            try
            {
                // Nếu bấm vào nút triệu gọi hình thức khác thì chuyển đến dạng tương ứng mà không gửi tổ hợp phím nữa.
                // Ngược lại thì gửi tổ hợt phím đến form có toolbar.
                switch (btn.Name)
                {
                    // Lệnh không sử dụng tổ hợp phím nữa mà bắn sự kiện tương ứng.
                    case "btnCalculator":
                        System.Diagnostics.Process.Start(@"calc.exe");
                        break;

                    case "btnFeedBack":
                        BrowseHelper.CallFeedback();
                        break;

                    // Lệnh vẫn phải sử dụng tổ hợp phím.
                    case "btnEdit":
                        // The key sent here must match the shortcut the active screen handles for
                        // this action.
                        Win32.SendKey(ModifierKeys.None, Key.F3);
                        break;
                    case "btnHelp":
                        // While Enter is held, the click is ignored, so pressing Enter on a
                        // focused Help button does not send F1.
                        if (Keyboard.IsKeyDown(Key.Enter))
                            return;
                        Win32.SendKey(ModifierKeys.None, Key.F1);
                        break;
                    case "btnDetail":
                        Win32.SendKey(ModifierKeys.None, Key.F5);
                        break;
                    case "btnOption":
                        Win32.SendKey(ModifierKeys.None, Key.F9);
                        break;
                    case "btnPrint":
                        Win32.SendKey(ModifierKeys.None, Key.F7);
                        break;
                    case "btnExport":
                        Win32.SendKey(ModifierKeys.Control, Key.S);
                        break;
                    case "btnFilter":
                        Win32.SendKey(ModifierKeys.Control, Key.L);
                        break;
                    case "btnRefresh":
                        Win32.SendKey(ModifierKeys.Control, Key.R);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failing button leaves the toolbar
                // usable.
                ErrorLog.CatchMessage(ex);
            }
        }

        #endregion Toolbar events
    }
}
