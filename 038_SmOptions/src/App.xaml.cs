/*
 * Sets up the remoting client object and a menu id on StartupBase before starting StartUp, and
 * logs any exception left unhandled on the UI dispatcher.
 */
using DalnoLio;
using GarviDor;
using SysLib;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace SmOptions
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            RemotingClient.InitClientRemoteObject(ref StartupBase.SysObj);
            // Only the first argument is read; with none, the id is "01.01.49".
            StartupBase.Menu_Id = (e.Args.Count() > 0) ? e.Args[0].ToString() : "01.01.49";
            new StartUp().Run();            
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // e.Handled stays false, so WPF's default handling continues after logging.
            ErrorLog.CatchMessage(e.Exception);
            //錯誤發生後 app將強制結束
        }
    }
}
