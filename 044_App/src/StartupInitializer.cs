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
            SingletonHolder35.Invoke();
            // Both directories are assigned before InitializeServices, so the services set up
            // there can rely on these fields.
            ConfigDirectory = SingletonHolder008.Call(SingletonHolder72.Call(InstanceHolder0022.Call(HeaderBuilder.Invoke(), StringTable.GetString(222))));
            LogDirectory = SingletonHolder008.Call(SingletonHolder72.Call(InstanceHolder0982.Call(AppDirectory.Invoke(), StringTable.GetString(255))));
            InitializeServices();
        }
        internal static void InitializeServices()
        {
            // Uses the same string entry as the config path, so the two stay consistent.
            SingletonHolder080.Call(DalnoLio.StartupBase.SysObj, StringTable.GetString(222));
            InstanceHolder061.Call(DalnoLio.StartupBase.SysObj, new string[]
            {
                StringTable.GetString(278),
                StringTable.GetString(297)
            });
        }
    }
}
