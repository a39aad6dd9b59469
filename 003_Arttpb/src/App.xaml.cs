/*
 * On startup, connects the shared system object through remoting, takes the menu id from the first
 * command-line argument or the fixed default "04.08.05", and runs the startup routine. Once that
 * routine returns, the application shuts itself down unless its process is named SmProcess.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DalnoLio;
using SysLib;

namespace Arttpb
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Application_Startup
        /// </summary>
        void Application_Startup(object sender, StartupEventArgs e)
        {
            // StartupBase.SysObj is passed by reference so the call can set the shared field
            // itself, which other code, such as the filter form's GetOption calls, later reads.
            RemotingClient.InitClientRemoteObject(ref StartupBase.SysObj);
            // Only the first argument is read; any further arguments are ignored.
            StartupBase.Menu_Id = e.Args.Count() > 0 ? e.Args[0].ToString() : "04.08.05";
            new StartUp().Run();

            if (!Process.GetCurrentProcess().ProcessName.Equals("SmProcess"))
                Application.Current.Shutdown();
        }
    }
}
