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
using static ZalveMex.Enums;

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
            if (WrapLayout.c8b6144a9af95e5b4bb2318d9afe25ebf(maDvcs)) return;

            //Ma_dvcs
            maDvcs = VoucherTracker.c300286617f20ef740fd98b730b03790a(maDvcs);
            try
            {
                // Culture changes apply only when the unit code matches one of the two
                // string-table keys; every other code changes nothing inside the try block.
                if (InstanceHolder0152.c8b6144a9af95e5b4bb2318d9afe25ebf(maDvcs, StringTable.GetString(3888)) || InstanceHolder0152.c8b6144a9af95e5b4bb2318d9afe25ebf(maDvcs, StringTable.GetString(4026)))
                {
                    if (InstanceHolder0152.c8b6144a9af95e5b4bb2318d9afe25ebf(InstanceHolder1322.c300286617f20ef740fd98b730b03790a(SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder0022.c300286617f20ef740fd98b730b03790a(HeaderBuilder.c8b6144a9af95e5b4bb2318d9afe25ebf(), StringTable.GetString(3888))), 0, 1), StringTable.GetString(3911)))
                    {
                        StartupBase.SysObj.SysCultureInfo = DragHandler.c8b6144a9af95e5b4bb2318d9afe25ebf(StringTable.GetString(3914), true);
                    }
                    else
                    {
                        StartupBase.SysObj.SysCultureInfo = DragHandler.c8b6144a9af95e5b4bb2318d9afe25ebf(StringTable.GetString(3925), true);
                        SingletonHolder71.c300286617f20ef740fd98b730b03790a(SingletonHolder045.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj.SysCultureInfo), StringTable.GetString(3936));
                    }

                    string lan = InstanceHolder1322.c300286617f20ef740fd98b730b03790a(SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder0022.c300286617f20ef740fd98b730b03790a(HeaderBuilder.c8b6144a9af95e5b4bb2318d9afe25ebf(), StringTable.GetString(3969))), 0, 1);
                    // Language-specific format settings are applied only when the first character
                    // read from the header is not empty.
                    if (LanChecker.c8b6144a9af95e5b4bb2318d9afe25ebf(lan, ""))
                    {
                        OverlayPresenter.c300286617f20ef740fd98b730b03790a(SingletonHolder045.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj.SysCultureInfo), lan);
                        EnvelopeWriter.c300286617f20ef740fd98b730b03790a(SingletonHolder045.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj.SysCultureInfo), SingletonHolder8.c8b6144a9af95e5b4bb2318d9afe25ebf(StringTable.GetString(4002), StringTable.GetString(4023), lan));
                    }

                    if (LanChecker.c8b6144a9af95e5b4bb2318d9afe25ebf(SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder0022.c300286617f20ef740fd98b730b03790a(HeaderBuilder.c8b6144a9af95e5b4bb2318d9afe25ebf(), StringTable.GetString(4026))), "")) SingletonHolder079.c300286617f20ef740fd98b730b03790a(InstanceHolder026.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj.SysCultureInfo), InstanceHolder1322.c300286617f20ef740fd98b730b03790a(SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder0022.c300286617f20ef740fd98b730b03790a(HeaderBuilder.c8b6144a9af95e5b4bb2318d9afe25ebf(), StringTable.GetString(4026))), 0, 1));

                    if (LanChecker.c8b6144a9af95e5b4bb2318d9afe25ebf(SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder0022.c300286617f20ef740fd98b730b03790a(HeaderBuilder.c8b6144a9af95e5b4bb2318d9afe25ebf(), StringTable.GetString(3888))), "")) InstanceHolder1312.c300286617f20ef740fd98b730b03790a(InstanceHolder026.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj.SysCultureInfo), InstanceHolder1322.c300286617f20ef740fd98b730b03790a(SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder0022.c300286617f20ef740fd98b730b03790a(HeaderBuilder.c8b6144a9af95e5b4bb2318d9afe25ebf(), StringTable.GetString(3888))), 0, 1));
                }
            }

            catch (Exception)
            {

            }

            // Runs even when the try block throws, because the catch discards the exception and
            // execution continues.
            SingletonHolder35.c8b6144a9af95e5b4bb2318d9afe25ebf();
        }

        private void StartBackgroundLoad()
        {
            Thread t = SingletonHolder131.c8b6144a9af95e5b4bb2318d9afe25ebf(new ParameterizedThreadStart(LoadMenuData));
            ThreadStarter.c300286617f20ef740fd98b730b03790a(t);
        }

        private void cboLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cbo = (sender as ComboBox);
                // A combo index of 1 maps to language "2"; every other index, including -1 when
                // nothing is selected, maps to "1".
                string lang = SingletonHolder1122.c300286617f20ef740fd98b730b03790a(cbo) == 1 ? "2" : "1";
                // Returns early when the language is unchanged, so choosing the current entry
                // again does not reload commands or menus.
                if (StartupBase.M_LAN == lang) return;

                // Nothing is stored or reloaded before a user is logged in.
                if (StartupBase.SysObj.UserInfo == null) return;

                // The command selection is read here because the reloads below can reset it; line
                // 100 puts it back.
                int count = SingletonHolder1122.c300286617f20ef740fd98b730b03790a(CommandList);

                // The assignment inside the call updates M_LAN before the header value and the
                // local setting are written, so both store the new language.
                InstanceHolder023.c300286617f20ef740fd98b730b03790a(HeaderBuilder.c8b6144a9af95e5b4bb2318d9afe25ebf(), "LAN", StartupBase.M_LAN = lang);

                SingletonHolder024.c300286617f20ef740fd98b730b03790a(App2.LocalSettings, "isLang", StartupBase.M_LAN);

                // The usage log is saved while the old command set is still loaded, before the
                // system object is switched to the new language.
                SaveUsageLog();
                SingletonHolder36.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj, lang, 0);
                LoadCommands();
                ResetMenu();
                ApplyLabelSettings();

                // The loop runs only when the root element is a Grid with more than one child, and
                // it removes only the last child.
                if (SingletonHolder39.c8b6144a9af95e5b4bb2318d9afe25ebf(this) is Grid g && SingletonHolder89.c300286617f20ef740fd98b730b03790a(OutlineTracer.c300286617f20ef740fd98b730b03790a(g)) > 1)
                {
                    InstanceHolder0452.c300286617f20ef740fd98b730b03790a(OutlineTracer.c300286617f20ef740fd98b730b03790a(g), SingletonHolder89.c300286617f20ef740fd98b730b03790a(OutlineTracer.c300286617f20ef740fd98b730b03790a(g)) - 1);
                    StartRefreshThread(false);
                }
                SelectionSetter.c300286617f20ef740fd98b730b03790a(CommandList, count);

                CommandBox.c7f22743e59944062b1fa4d99c47cd98c();
            }
            catch (Exception ex)
            {
                SingletonHolder104.c8b6144a9af95e5b4bb2318d9afe25ebf(ex);
            }
        }

        /// <summary>
        /// Keeps a valid selection (index 0 when none is set) before the system object and the
        /// startup data are reloaded.
        /// </summary>
        private void ResetSelection()
        {
            if (SingletonHolder1122.c300286617f20ef740fd98b730b03790a(CommandList) < 0) SelectionSetter.c300286617f20ef740fd98b730b03790a(CommandList, 0);

            SingletonHolder122.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj);

            (ImageScaler.c8b6144a9af95e5b4bb2318d9afe25ebf() as App2).LoadStartupData(2);

            StartupInitializer.Initialize();

            SingletonHolder120.c300286617f20ef740fd98b730b03790a(StartupBase.SysObj);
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
                var dt = SingletonHolder1302.c300286617f20ef740fd98b730b03790a(InstanceHolder098.c300286617f20ef740fd98b730b03790a(FrameStepper.c8b6144a9af95e5b4bb2318d9afe25ebf(SingletonHolder054.c8b6144a9af95e5b4bb2318d9afe25ebf("MENU_USER"))), 0);
                foreach (DataRow dtrow in SingletonHolder021.c300286617f20ef740fd98b730b03790a(dt))
                {
                    // Each MENU_USER row is run with its MA_NHOM and MA_CT values, one row after
                    // another in table order.
                    ExecuteCommand(SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder031.c300286617f20ef740fd98b730b03790a(dtrow, "MA_NHOM")), SingletonHolder72.c300286617f20ef740fd98b730b03790a(InstanceHolder031.c300286617f20ef740fd98b730b03790a(dtrow, "MA_CT")), true, false);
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
                var first = menuEntries.FirstOrDefault(entry => InstanceHolder0152.c8b6144a9af95e5b4bb2318d9afe25ebf(SingletonHolder25.c8b6144a9af95e5b4bb2318d9afe25ebf(ref entry), menuKey));
                // A dialog already stored under this key is passed on and removed before the new
                // one is stored, so each menu key holds at most one dialog.
                if (InstanceHolder0152.c8b6144a9af95e5b4bb2318d9afe25ebf(SingletonHolder25.c8b6144a9af95e5b4bb2318d9afe25ebf(ref first), menuKey))
                {
                    SingletonHolder79.c300286617f20ef740fd98b730b03790a(SingletonHolder003.c8b6144a9af95e5b4bb2318d9afe25ebf(ref first));
                    var iii = SingletonHolder95.c300286617f20ef740fd98b730b03790a(menuEntries, menuKey);
                }
                // Runs on every call, so after this line the key always maps to the dialog just
                // passed in.
                InstanceHolder033.c300286617f20ef740fd98b730b03790a(menuEntries, menuKey, dialog);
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
                        c0da86655db6b49405cde2c68e90d13a1.c300286617f20ef740fd98b730b03790a(ii, menuKey);
                        InstanceHolder046.c300286617f20ef740fd98b730b03790a(ii, true);

                        ii.CompleteProgress();

                        SetEntry(menuKey, ii);
                        break;

                    case 2:
                        var first = menuEntries.FirstOrDefault(entry => InstanceHolder0152.c8b6144a9af95e5b4bb2318d9afe25ebf(SingletonHolder25.c8b6144a9af95e5b4bb2318d9afe25ebf(ref entry), menuKey));
                        // No entry matched this key, so there is nothing to drop and the cache
                        // stays unchanged.
                        if (LanChecker.c8b6144a9af95e5b4bb2318d9afe25ebf(SingletonHolder25.c8b6144a9af95e5b4bb2318d9afe25ebf(ref first), menuKey)) break;
                        SingletonHolder79.c300286617f20ef740fd98b730b03790a(SingletonHolder003.c8b6144a9af95e5b4bb2318d9afe25ebf(ref first));
                        var i = SingletonHolder95.c300286617f20ef740fd98b730b03790a(menuEntries, menuKey);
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
                        SingletonHolder79.c300286617f20ef740fd98b730b03790a(SingletonHolder003.c8b6144a9af95e5b4bb2318d9afe25ebf(ref current));
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // Runs only after the loop, because the dictionary cannot change while it is being
                // enumerated.
                SingletonHolder14.c300286617f20ef740fd98b730b03790a(menuEntries);
            }
        }
    }
}
