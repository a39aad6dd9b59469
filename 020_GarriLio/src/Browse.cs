using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GarriLio
{
    public static class Browse
    {
        /// <summary>
        /// The wait indicator that a filter window shows while its report loads; it closes once
        /// the dispatcher is idle, and ShowBrowse closes it once the browse window is idle.
        /// </summary>
        public static class Wait
        {
            static Window window;

            public static void Show()
            {
                if (window != null) return;
                window = new Window
                {
                    Width = 220, Height = 40, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                    Topmost = true, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new ProgressBar { IsIndeterminate = true, Margin = new Thickness(8) }
                };
                window.Show();
                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Close));
            }

            public static void Close()
            {
                if (window == null) return;
                window.Close();
                window = null;
            }
        }
    }
}
