using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using DalnoLio;
using System.Runtime.Remoting;

namespace App
{
    /// <summary>
    /// Interaction logic for MainView2.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void ApplyCulture(string maDvcs)
        {
            // The method returns before any culture change when the check on the unit code
            // succeeds.
            if (WrapLayout.Invoke(maDvcs)) return;

            //Ma_dvcs
            maDvcs = VoucherTracker.Call(maDvcs);
            try
            {
                // Culture changes apply only when the unit code matches one of the two
                // string-table keys; every other code changes nothing inside the try block.
                if (InstanceHolder0152.Invoke(maDvcs, StringTable.GetString(3888)) || InstanceHolder0152.Invoke(maDvcs, StringTable.GetString(4026)))
                {
                    if (InstanceHolder0152.Invoke(InstanceHolder1322.Call(SingletonHolder72.Call(InstanceHolder0022.Call(HeaderBuilder.Invoke(), StringTable.GetString(3888))), 0, 1), StringTable.GetString(3911)))
                    {
                        StartupBase.SysObj.SysCultureInfo = DragHandler.Invoke(StringTable.GetString(3914), true);
                    }
                    else
                    {
                        StartupBase.SysObj.SysCultureInfo = DragHandler.Invoke(StringTable.GetString(3925), true);
                        SingletonHolder71.Call(SingletonHolder045.Call(StartupBase.SysObj.SysCultureInfo), StringTable.GetString(3936));
                    }

                    string lan = InstanceHolder1322.Call(SingletonHolder72.Call(InstanceHolder0022.Call(HeaderBuilder.Invoke(), StringTable.GetString(3969))), 0, 1);
                    // Language-specific format settings are applied only when the first character
                    // read from the header is not empty.
                    if (LanChecker.Invoke(lan, ""))
                    {
                        OverlayPresenter.Call(SingletonHolder045.Call(StartupBase.SysObj.SysCultureInfo), lan);
                        EnvelopeWriter.Call(SingletonHolder045.Call(StartupBase.SysObj.SysCultureInfo), SingletonHolder8.Invoke(StringTable.GetString(4002), StringTable.GetString(4023), lan));
                    }

                    if (LanChecker.Invoke(SingletonHolder72.Call(InstanceHolder0022.Call(HeaderBuilder.Invoke(), StringTable.GetString(4026))), "")) SingletonHolder079.Call(InstanceHolder026.Call(StartupBase.SysObj.SysCultureInfo), InstanceHolder1322.Call(SingletonHolder72.Call(InstanceHolder0022.Call(HeaderBuilder.Invoke(), StringTable.GetString(4026))), 0, 1));

                    if (LanChecker.Invoke(SingletonHolder72.Call(InstanceHolder0022.Call(HeaderBuilder.Invoke(), StringTable.GetString(3888))), "")) InstanceHolder1312.Call(InstanceHolder026.Call(StartupBase.SysObj.SysCultureInfo), InstanceHolder1322.Call(SingletonHolder72.Call(InstanceHolder0022.Call(HeaderBuilder.Invoke(), StringTable.GetString(3888))), 0, 1));
                }
            }

            catch (Exception)
            {

            }

            // Runs even when the try block throws, because the catch discards the exception and
            // execution continues.
            SingletonHolder35.Invoke();
        }

        private void StartBackgroundLoad()
        {
            Thread t = SingletonHolder131.Invoke(new ParameterizedThreadStart(LoadMenuData));
            ThreadStarter.Call(t);
        }

        private void cboLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cbo = (sender as ComboBox);
                // A combo index of 1 maps to language "2"; every other index, including -1 when
                // nothing is selected, maps to "1".
                string lang = SingletonHolder1122.Call(cbo) == 1 ? "2" : "1";
                // Returns early when the language is unchanged, so choosing the current entry
                // again does not reload commands or menus.
                if (StartupBase.M_LAN == lang) return;

                // Nothing is stored or reloaded before a user is logged in.
                if (StartupBase.SysObj.UserInfo == null) return;

                // The command selection is read here because the reloads below can reset it; line
                // 100 puts it back.
                int count = SingletonHolder1122.Call(CommandList);

                // The assignment inside the call updates M_LAN before the header value and the
                // local setting are written, so both store the new language.
                InstanceHolder023.Call(HeaderBuilder.Invoke(), "LAN", StartupBase.M_LAN = lang);

                SingletonHolder024.Call(App2.LocalSettings, "isLang", StartupBase.M_LAN);

                // The usage log is saved while the old command set is still loaded, before the
                // system object is switched to the new language.
                SaveUsageLog();
                SingletonHolder36.Call(StartupBase.SysObj, lang, 0);
                LoadCommands();
                ResetMenu();
                ApplyLabelSettings();

                // The loop runs only when the root element is a Grid with more than one child, and
                // it removes only the last child.
                if (SingletonHolder39.Invoke(this) is Grid g && SingletonHolder89.Call(OutlineTracer.Call(g)) > 1)
                {
                    InstanceHolder0452.Call(OutlineTracer.Call(g), SingletonHolder89.Call(OutlineTracer.Call(g)) - 1);
                    StartRefreshThread(false);
                }
                SelectionSetter.Call(CommandList, count);

                CommandBox.RaiseInvalidated();
            }
            catch (Exception ex)
            {
                SingletonHolder104.Invoke(ex);
            }
        }

        /// <summary>
        /// Keeps a valid selection (index 0 when none is set) before the system object and the
        /// startup data are reloaded.
        /// </summary>
        private void ResetSelection()
        {
            if (SingletonHolder1122.Call(CommandList) < 0) SelectionSetter.Call(CommandList, 0);

            SingletonHolder122.Call(StartupBase.SysObj);

            (ImageScaler.Invoke() as App2).LoadStartupData(2);

            StartupInitializer.Initialize();

            SingletonHolder120.Call(StartupBase.SysObj);
        }

        private void LogOut()
        {
            // Starts the refresh thread with false before the menu load, matching the call made on
            // a language switch.
            StartRefreshThread(false);
            StartBackgroundLoad();

            StampedFileCache.StartWorker(App2.LicenseText);
        }

        private void ShowLoading()
        {
            StartRefreshThread(true);
        }


        /// <summary>
        /// Runs on the worker thread from StartBackgroundLoad; every exception is discarded, so a
        /// failed load leaves the menu commands unloaded with no error shown.
        /// </summary>
        private void LoadMenuData(object state)
        {
            try
            {
                var dt = SingletonHolder1302.Call(InstanceHolder098.Call(FrameStepper.Invoke(SingletonHolder054.Invoke("MENU_USER"))), 0);
                foreach (DataRow dtrow in SingletonHolder021.Call(dt))
                {
                    // Each MENU_USER row is run with its MA_NHOM and MA_CT values, one row after
                    // another in table order.
                    ExecuteCommand(SingletonHolder72.Call(InstanceHolder031.Call(dtrow, "MA_NHOM")), SingletonHolder72.Call(InstanceHolder031.Call(dtrow, "MA_CT")), true, false);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private class MenuCache
        {
            private static Dictionary<string, ProgressDialog> menuEntries = new Dictionary<string, ProgressDialog> ();

            private static void SetEntry(string menuKey, ProgressDialog dialog)
            {
                // Scans every entry for a key match instead of looking the key up directly; when
                // nothing matches, FirstOrDefault returns a default pair, so the check on the next
                // line decides whether a previous dialog exists.
                var first = menuEntries.FirstOrDefault(entry => InstanceHolder0152.Invoke(SingletonHolder25.Invoke(ref entry), menuKey));
                // A dialog already stored under this key is passed on and removed before the new
                // one is stored, so each menu key holds at most one dialog.
                if (InstanceHolder0152.Invoke(SingletonHolder25.Invoke(ref first), menuKey))
                {
                    SingletonHolder79.Call(SingletonHolder003.Invoke(ref first));
                    var iii = SingletonHolder95.Call(menuEntries, menuKey);
                }
                // Runs on every call, so after this line the key always maps to the dialog just
                // passed in.
                InstanceHolder033.Call(menuEntries, menuKey, dialog);
            }

            /// <summary>
            /// Mode 1 creates and stores a dialog for the key, mode 2 drops the stored one; any
            /// other mode does nothing.
            /// </summary>
            public static void UpdateMenuEntry(string menuKey, int mode)
            {
                ProgressDialog ii = null;

                switch (mode)
                {
                    case 1:
                        // The new dialog is built, set up with the key and completed before it is
                        // stored, so SetEntry receives it in its final state.
                        ii = new ProgressDialog(100);
                        c0da86655db6b49405cde2c68e90d13a1.Call(ii, menuKey);
                        InstanceHolder046.Call(ii, true);

                        ii.CompleteProgress();

                        SetEntry(menuKey, ii);
                        break;

                    case 2:
                        var first = menuEntries.FirstOrDefault(entry => InstanceHolder0152.Invoke(SingletonHolder25.Invoke(ref entry), menuKey));
                        // No entry matched this key, so there is nothing to drop and the cache
                        // stays unchanged.
                        if (LanChecker.Invoke(SingletonHolder25.Invoke(ref first), menuKey)) break;
                        SingletonHolder79.Call(SingletonHolder003.Invoke(ref first));
                        var i = SingletonHolder95.Call(menuEntries, menuKey);
                        break;
                }
            }

            public static void ShowMenuEntry()
            {
                UpdateMenuEntry(StartupBase.Menu_Id, 1);
            }

            public static void HideMenuEntry()
            {
                UpdateMenuEntry(StartupBase.Menu_Id, 2);
            }

            /// <summary>
            /// Each stored dialog gets its own try block, so one failing entry does not stop the
            /// rest from being handled before the dictionary is emptied.
            /// </summary>
            public static void ClearMenuEntries()
            {
                foreach (var entry in menuEntries)
                {
                    try
                    {
                        var current = entry;
                        SingletonHolder79.Call(SingletonHolder003.Invoke(ref current));
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // Runs only after the loop, because the dictionary cannot change while it is being
                // enumerated.
                SingletonHolder14.Call(menuEntries);
            }
        }
    }
}
