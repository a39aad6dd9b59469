/*
 * Sends one keystroke, optionally with a single modifier, through the user32 keybd_event function,
 * in the order modifier down, key down, modifier up, key up.
 */
using System;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using GarviDor;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using Infragistics.Windows.Helpers;
using Newtonsoft.Json.Linq;
using System.Windows.Input;
using System.Runtime.InteropServices;

namespace DalnoLio.ControlLib
{
    public class WinAPISenkey
    {
        [DllImport("user32", EntryPoint = "keybd_event", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// dwFlags value that marks an event as a release; passing 0 instead marks it as a press.
        /// </summary>
        private const byte KEYEVENTF_KEYUP = 2;

        public static void SenKey(ModifierKeys keyModify, Key key)
        {
            // Starts as the Alt virtual-key code. A combination such as Control|Shift matches no
            // case, so it keeps this code and still presses Alt, because only None skips the
            // modifier.
            byte bModify = 0x12;
            switch (keyModify)
            {
                case ModifierKeys.Alt:
                    bModify = 0x12;
                    break;
                case ModifierKeys.Control:
                    bModify = 0x11;
                    break;
                case ModifierKeys.Shift:
                    bModify = 0x10;
                    break;
                case ModifierKeys.Windows:
                    bModify = 0x5B;
                    break;
                default:
                    break;
            }
            // Maps the WPF Key to its Win32 virtual-key code, which is cast to byte for
            // keybd_event.
            byte bKey = (byte)KeyInterop.VirtualKeyFromKey(key);
            if (keyModify != ModifierKeys.None)
                keybd_event(bModify, 0, 0, UIntPtr.Zero);
            keybd_event(bKey, 0, 0, UIntPtr.Zero);
            // The modifier is released before the main key.
            if (keyModify != ModifierKeys.None)
                keybd_event(bModify, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(bKey, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
    }
}
