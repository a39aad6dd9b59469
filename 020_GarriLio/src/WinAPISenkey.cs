using System.Runtime.ExceptionServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32.SafeHandles;
using System.Windows.Input;

namespace GarriLio
{
    /// <summary>
    /// Thin wrapper that forwards straight to DalnoLio.Win32.SendKey with the same modifier and key.
    /// </summary>
    public class WinAPISenkey
    {
        /// <summary>
        /// Hàm giả lập bàn phím
        /// </summary>
        /// <param name="keyModify">Phím bổ trợ</param>
        /// <param name="key">Phím bấm</param>
        public static void SenKey(ModifierKeys keyModify, Key key)
        {
            DalnoLio.Win32.SendKey(keyModify,(Key) key);

        }

    }
}
