/*
 * At startup, passes the shared static SysObj by reference to
 * RemotingClient.InitClientRemoteObject, then calls SynchroFile on it with the current directory
 * and EvreDex.Crypto.dll.
 */
using System.Windows;

namespace RalmeNix
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static SysLib.SysObject SysObj;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            SysLib.RemotingClient.InitClientRemoteObject(ref SysObj);
            SysObj.SynchroFile(".", "EvreDex.Crypto.dll");
        }
    }
}
