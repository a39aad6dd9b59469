/*
 * Catches every Button click that bubbles up from inside this group box, hands it to the INorlevel
 * item bound as that button's DataContext, and shows any exception's message in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SmcbnvLib.Components {
	public partial class NotifyGroupItem : GroupBox {
		public NotifyGroupItem() {
			InitializeComponent();
			AddHandler(Button.ClickEvent, new RoutedEventHandler(OnButtonClick));
		}

		public string Loai { get; set; }

		private void OnButtonClick(object sender, RoutedEventArgs e) {
			Button button = e.OriginalSource as Button;
			if (button?.DataContext == null) return;
			try {
				// Buttons whose data is not an INorlevel are ignored.
				if (!(button.DataContext is INorlevel item)) return;
				item.OnClick(button, e);
			}
			catch (Exception ex) {
				MessageBox.Show(ex.Message);
			}
		}
	}
}
