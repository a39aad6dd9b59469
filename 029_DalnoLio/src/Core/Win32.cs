using System.Windows.Input;
using DalnoLio.ControlLib;

namespace DalnoLio
{
    /// <summary>Win32 calls of the screens under their short name.</summary>
    public static class Win32
    {
        public static void SendKey(ModifierKeys modifier, Key key)
        {
            WinAPISenkey.SenKey(modifier, key);
        }
    }
}
