using SysLib;

namespace MdiEx.Ctrl.data
{
    /// <summary>The session of the launcher that started this program.</summary>
    internal static class SysOption
    {
        internal static SysObject subInit()
        {
            SysObject sys = null;
            RemotingClient.InitClientRemoteObject(ref sys);
            return sys;
        }
    }

    /// <summary>The program's argument: the menu the launcher started it for.</summary>
    internal static class PgmOption
    {
        internal static string subInit(string arg)
        {
            return arg.Trim();
        }
    }
}
