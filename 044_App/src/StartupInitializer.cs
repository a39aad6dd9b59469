using System;
using System.Resources;
using System.Runtime.CompilerServices;
using ZalveMex;
using DalnoLio;
using GarviDor;
using SmcbnvLib;
using Infragistics.Windows.DataPresenter;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace App
{
    internal class StartupInitializer
    {
        internal static String ConfigDirectory = "";
        internal static String LogDirectory = "";
        internal static void Initialize()
        {
            StartupBase.RefreshCulture();
            // Both directories are assigned before InitializeServices, so the services set up
            // there can rely on these fields.
            ConfigDirectory = Convert.ToString(StartupBase.Options[StringTable.GetString(222)]).Trim();
            LogDirectory = Convert.ToString(AppDomain.CurrentDomain.GetData(StringTable.GetString(255))).Trim();
            InitializeServices();
        }
        internal static void InitializeServices()
        {
            // Uses the same string entry as the config path, so the two stay consistent.
            DalnoLio.StartupBase.SysObj.RemoveOption(StringTable.GetString(222));
            DalnoLio.StartupBase.SysObj.RemoveOption(new string[]
            {
                StringTable.GetString(278),
                StringTable.GetString(297)
            });
        }
    }
}
