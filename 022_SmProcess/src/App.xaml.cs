/*
 * Runs the process as a hidden, off-screen, one-pixel window configured from the command line:
 * argument 0 becomes the window title and argument 1 is parsed as the integer handle of the window
 * that replies are sent to. Startup's static constructor connects the remoting client object when
 * App creates its Startup instance, so that connection exists before Run shows the window.
 */
using DalnoLio;
using SysLib;
using System;
using System.Windows;

namespace SmProcess
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static IntPtr handleMain = IntPtr.Zero;
        public static Window1 win=null;
        Startup oStart = new Startup();
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // With fewer than two arguments, win stays null and no window is shown.
                if (e.Args.Length < 2) return;
                handleMain = (IntPtr)(Convert.ToInt32(e.Args[1].ToString()));
                // Exactly two arguments give Window1(false); with three or more, for example "T
                // 1234 x", the window replies once loaded.
                if (e.Args.Length == 2) win = new Window1(false);
                else win = new Window1(true);
                win.Visibility = Visibility.Hidden;
                win.WindowStartupLocation = WindowStartupLocation.Manual ;
                win.Title = e.Args[0];
                win.Left = -200;
                win.Top = -200;
                win.Width = 1;
                win.Height = 1;
                Current.MainWindow = win ;
                oStart.Run();
                
            }
            catch(Exception)
            {
            }
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {

        }
    }
    internal class Startup
    {
        static Startup()
        {
            RemotingClient.InitClientRemoteObject(ref StartupBase.SysObj, Sys.Env.AppPath);
        }
        public void Run()
        {
            App.win.Show();
        }
    }
}
