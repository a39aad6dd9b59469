/*
 * Starts the helper from its command line: argument 0 becomes the window title, argument 1 is
 * parsed as the window handle that replies go to, and a third argument makes the window send a
 * load message after loading. The window is set hidden, 1x1 and off-screen, then shown through
 * Startup.Run.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using DalnoLio;

namespace SmProcess86
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static IntPtr handleMain = IntPtr.Zero;
        public static Window1 win;
        Startup oStart= new Startup();
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                if (e.Args.Length < 2) return;
                // A non-numeric handle throws here and is caught, so no window is shown.
                handleMain = new IntPtr(Convert.ToInt32(e.Args[1].ToString()));
                
                if (e.Args.Length == 2)
                    win = new Window1(false);
                else
                    win = new Window1(true);
                win.Visibility = Visibility.Hidden;
                win.WindowStartupLocation =WindowStartupLocation.Manual;
                win.Title=e.Args[0];
                win.Left = -200;
                win.Top=-200;
                win.Width = 1;
                win.Height = 1;
                oStart.Run();
            }
            catch (Exception){ }
        }
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
        }
    }
}
