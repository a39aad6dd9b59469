/*
 * Connects the remote system object once, in the static constructor, before any instance exists;
 * Run then shows the window App prepared.
 */
using DalnoLio;
using SmProcess86.Properties;

namespace SmProcess86
{
    class Startup
    {
        static Startup()
        {
            SysLib.RemotingClient.InitClientRemoteObject(ref StartupBase.SysObj, Sys.Env.AppPath);
            
            
        }
        public void Run() 
        {
            App.win.Show();
        }
    }
}
