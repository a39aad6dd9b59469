/*
 * Startup sets up a shared system object on StartupBase and reads unit info from it. Without unit
 * info, it shows a message and shuts down unless the user is ADMIN. Otherwise it sets Menu_Id from
 * the first argument, defaulting to "MWFSKEW", and opens frmFeedBack modally.
 */
using MdiEx.Ctrl.data;
using System;
using System.Linq;
using DalnoLio;
using LorlaNor;
using System.Windows;
using System.Windows.Controls;

namespace TallaVia
{
    /// <summary>
    /// App.xaml startup logic.
    /// </summary>
    public partial class App : Application
    {
        void Application_Startup(object sender, StartupEventArgs e)
        {
            // SysObj must be assigned first because GetUnitInfo is called on it next.
            StartupBase.SysObj = SysOption.subInit();

            ComInfo unitInfo = StartupBase.SysObj.GetUnitInfo();

            if (unitInfo == null)
            {
                MessageBoxResult dialogResult = MessageBox.Show("Bạn có cấu hình [4010] hay không ?", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // The trimmed, upper-cased Windows user name is compared, so "admin" also skips
                // shutdown, and the handler simply returns.
                if (!string.Equals(Environment.UserName.ToUpper().Trim(), "ADMIN"))
                {
                    Application.Current.Shutdown();
                }
            }
            else
            {
                // Only the first argument is passed to PgmOption.subInit, and any others are
                // ignored.
                StartupBase.Menu_Id = e.Args.Count() > 0 ? PgmOption.subInit(e.Args[0]) : "MWFSKEW";
                frmFeedBack _win = new frmFeedBack();
                // ShowDialog blocks until the window closes.
                _win.ShowDialog();
            }
        }
    }
}
