/*
 * On startup, obtains a remote system object, builds the main window from its connection string
 * and an optional terminal ID argument, shows it modally, and then shuts the application down.
 */
using System;
using System.Windows;
using System.Data.SqlClient;
using SysLib;
using DalnoLio;

namespace ToolEditCommand
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string messagePath = string.Empty;

        private void Application_Startup(object sender, StartupEventArgs e)
        {

            // Fills StartupBase.SysObj by reference; if it stays null the application shuts down
            // without opening a window.
            RemotingClient.InitClientRemoteObject(ref StartupBase.SysObj);

            if (StartupBase.SysObj == null) { Current.Shutdown(); return; }

            try
            {
                string terminalID = "";
                // The first command-line argument is the terminal ID; with no arguments it stays
                // empty.
                if (e.Args.Length > 0) terminalID = e.Args[0];

                // Parsed only to put the database name in the window title.
                SqlConnectionStringBuilder strBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(StartupBase.SysObj.M_ConnectString);

                MainView view = new MainView(StartupBase.SysObj.M_ConnectString, terminalID);
                view.Title = "DORVOVIA: Database " + strBuilder.InitialCatalog;
                // Blocks until the window closes, so shutdown follows it.
                view.ShowDialog();

            }
            catch (Exception err)
            {
                // Errors are only shown; the application still shuts down below.
                MessageBox.Show(err.Message);
            }

            Current.Shutdown();
        }

    }
}
