using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalnoLio;
using SmVcLib4;

namespace SmcbnvLib.Components {
	/// <summary>
	/// Bảng khai báo cảnh báo, nhắc việc và thông báo
	/// </summary>
	public partial class NotifyPanel : Border {
		/// <summary>
		/// Static, so the minimised state is shared by every panel and a newly created panel opens
		/// as a bell if the last one was minimised.
		/// </summary>
		private static bool IsMinimum;
		public NotifyPanel() {
			InitializeComponent();
			if (IsMinimum) OnMinimum();
			ChangeLanguage();
		}

		/// <summary>
		/// Đổi ngôn ngữ nếu cần
		/// </summary>
		private void ChangeLanguage() {
			if (StartupBase.IsVie) return;
			lblTitle.Text = @"Warning, reminder, notification";
			btnCb.Content = @"Warning";
			btnNv.Content = @"Reminder";
			btnTb.Content = @"Notification";
			btnClose.Content = @"Close";
			btnDong.ToolTip = @"Close";
			btnMin.ToolTip = @"Minimum";
			btnKb.ToolTip = @"Setting";
			chkShow.Content = @"Show only once a day";
		}

		/// <summary>
		/// Các nút di chuyển và tắt
		/// </summary>
		private void btn_Click(object sender, RoutedEventArgs e) {
			var btn = (Button)sender;
			switch (btn.Name) {
				case "btnClose":
				case "btnDong":
					OnClose();
					break;
				case "btnMin":
					OnMinimum();
					break;
				case "btnBell":
					OnbtnBell();
					break;
				case "btnKb":
					OnKhaibao();
					break;
				default:
					// The tab buttons carry their tab index in Tag, so btnCb, btnNv and btnTb
					// select tabs 0, 1 and 2.
					tabCtrl.SelectedIndex = Sys.Data.ToInt(btn.Tag);
					break;
			}
		}

		/// <summary>
		/// Đóng chức năng này. Phục vụ nhu cầu dành cho người dùng đóng mà không cần thao tác trong form
		/// </summary>
		public void Close() {
			OnClose();
		}

		private void OnClose() {
			// The panel only closes when hosted directly in a Grid; under any other parent it
			// stays.
			if (!(Parent is Grid gridParent)) return;
			gridParent.Children.Remove(this);
		}

		private void OnMinimum() {
			IsMinimum = true;
			Background = Brushes.Transparent;
			BorderBrush = Brushes.Transparent;
			titlebar.Background = Brushes.Transparent;
			// Size is applied at Background priority so it runs after the pending layout pass
			// instead of being overridden by it.
			Dispatcher.BeginInvoke(new Action(() => {
				Margin = new Thickness(0, 0, 0, 2);
				Width = 24;
				Height = 24;
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		private void OnbtnBell() {
			IsMinimum = false;
			titlebar.Background = Brushes.White;
			// These colours match the Background and BorderBrush set in the XAML, restoring the
			// look that OnMinimum cleared.
			Background = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
			BorderBrush = new SolidColorBrush(Color.FromArgb(255, 21, 21, 21));
			Dispatcher.BeginInvoke(new Action(() => {
				Margin = new Thickness(0);
				Width = 400;
				Height = 200;
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		private void OnKhaibao() {
			// Only the warning and reminder tabs have a settings menu; on the notification tab
			// this does nothing.
			switch (tabCtrl.SelectedIndex) {
				case 0:
					NotifyHelper.CallMenu("01.30.13");
					break;
				case 1:
					NotifyHelper.CallMenu("01.30.15");
					break;
			}
		}

		private void NotifyPanel_Loaded(object sender, RoutedEventArgs e) {
			// Kiểm tra thử quyền có cho truy cập hay không. Nếu không thì tự động chuyển sang tab khác đã được phép
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// Runs after load so permission settings that disable tab buttons are already
				// applied; the first enabled tab among warning, reminder, notification is chosen.
				if (!btnCb.IsEnabled && btnNv.IsEnabled)
					tabCtrl.SelectedIndex = Sys.Data.ToInt(btnNv.Tag);
				if (!btnCb.IsEnabled && !btnNv.IsEnabled && btnTb.IsEnabled)
					tabCtrl.SelectedIndex = Sys.Data.ToInt(btnTb.Tag);
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		internal static void TbRemoveNotUseBtn(UIElement element) {
			if (element == null) return;
			// ApplicationIdle lets the hosted form finish building its visual tree before its
			// close button and icon are searched for.
			element.Dispatcher.BeginInvoke(new Action(() => {
				var button = Form.FindChild<Button>(element, "btnClose");
			if (button!=null) button.Visibility = Visibility.Collapsed;
			var img = (Image)FindImage(element, "favicon.png");
			if (img!=null) img.Visibility = Visibility.Collapsed;
			}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		/// <summary>
		/// Tìm kiếm hình ảnh có tên tệp trong Source trùng với tên cho trước
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="srcname">Tên hình</param>
		/// <returns></returns>
		public static UIElement FindImage(UIElement parent, string srcname) {
			// Depth-first search; the first matching Image in visual order is returned, and null
			// when none matches.
			for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++) {
				var child = (UIElement)System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
				if (child is Image) {
					var img = child as Image;
					if (img.Source != null) {
						var cSource = img.Source.ToString();
						if (string.IsNullOrEmpty(cSource)) continue;
						// Only the file name part of the image source is compared, ignoring case,
						// so any path or pack URI ending in that name matches.
						if (srcname.Equals(Path.GetFileName(cSource), StringComparison.OrdinalIgnoreCase)
							) {
							return img;
						}
					}
				}

				var v = FindImage(child, srcname);
				if (v != null) return v;
			}
			return null;
		}

		/// <summary>
		/// Hiển thị bảng thông báo. Khi cần sẽ được Hook lên form mẹ
		/// </summary>
		internal void ShowPanel() {
			Dispatcher.BeginInvoke(new Action(() => {
				Init();
				Visibility = Visibility.Visible;
			}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private void Init() {
            // Cờ "SHOW_NORLEVEL": bắt đầu bằng 0 thì chỉ hiển thị một lần trong ngày
            var v = Sys.Setting["SHOW_NORLEVEL"];
			if (!string.IsNullOrEmpty(v))
				chkShow.IsChecked = v.StartsWith("0");

			// Saves the inverse of the checkbox: checked ("once a day") saves false, unchecked
			// saves true.
			Notify.SaveSetting(!chkShow.IsChecked == true);
		}

		private void tabCtrl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Only the notification tab hosts a form in Tb; with no child there is nothing to
			// trim.
			if (tabCtrl.SelectedIndex != 2 || Tb.Children.Count < 1) return;

			Dispatcher.BeginInvoke(new Action(() => {
				TbRemoveNotUseBtn(Tb.Children[0]);
			}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private void chkShow_Checked(object sender, RoutedEventArgs e) {
			Notify.SaveSetting(!chkShow.IsChecked == true);
		}

		private void chkShow_Unchecked(object sender, RoutedEventArgs e) {
			Notify.SaveSetting(!chkShow.IsChecked == true);
		}
	}
}
