using DalnoLio;
using System.Windows.Input;

namespace GarriLio
{
    public class WinAPISenkey
    {
        /// <summary>
        /// Passes straight through to Win32.SendKey with the same arguments.
        /// </summary>
        public static void SenKey(ModifierKeys keyModify, Key key)
        {
            DalnoLio.Win32.SendKey(keyModify, key);
        }
    }
}
