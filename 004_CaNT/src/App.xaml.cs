/*
 * On startup, sets up the shared SysObj through the remoting client, stores a menu id, then runs
 * StartUp.
 */
using System;
using System.Linq;
using System.Windows;

namespace CaNT
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            SysLib.RemotingClient.InitClientRemoteObject(ref DalnoLio.StartupBase.SysObj);
            StartUp st = new StartUp();
            // The first command-line argument overrides the default menu id, and any further
            // arguments are ignored.
            DalnoLio.StartupBase.Menu_Id = e.Args.Count() > 0 ? e.Args[0].ToString() : "01.20.50";
            st.Run();
        }
    }
}
