/*
 * Shows the executing assembly's name data as the window's data context. The window closes on the
 * cancel button, or when a one-minute timer first ticks. Clicked hyperlinks are opened outside the
 * window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace App {
  /// <summary>
  /// About.xaml 的交互逻辑
  /// </summary>
  public partial class SplashWindow : Window {
    public SplashWindow() {
      InitializeComponent();
      DataContext = Assembly.GetExecutingAssembly().GetName();

      //Set 1 min to close window
      DispatcherTimer dispatcher = new DispatcherTimer();
      dispatcher.Tick += (o, e) => { Close(); };
      // TimeSpan(0, 1, 0) means hours, minutes and seconds, so the first tick, and with it the
      // close, comes one minute after construction.
      dispatcher.Interval = new TimeSpan(0, 1, 0);
      dispatcher.Start();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e) { Close(); }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
      // Hands the link's absolute URI to Process.Start so the system opens it.
      Process.Start(e.Uri.AbsoluteUri);
      e.Handled = true; //将该事件标记为已处理
    }
  }
}
