/*
 * Runs the accounting-regime setup once: Main connects the remoting object and reads the
 * arguments, then Run loads dmttqd into the shared table dt that FormLoc's circular list binds to.
 * Outside debug mode, Run returns unless the first ';'-separated field of the M_INSTALL system
 * variable is "1". It clears that flag in both the system object and the Sysvar table before
 * showing the FormLoc dialog.
 */
namespace SmInstall
{
    using System;
    using System.Windows;
    using System.Data;
    using SysLib;
    using GarriLio;
    using DalnoLio;
    using System.Data.SqlClient;
    public class StartUp : StartupBase
    {
        private DataRow drCommandInfo;
        [STAThread]
        private static void Main( string[] Args )
        {

            SysLib.RemotingClient.InitClientRemoteObject(ref StartupBase.SysObj);
            Menu_Id = "01.51.01";

            if (Args.Length > 0)
            {
                // An argument of "1" turns on debug mode, which skips the M_INSTALL check; any
                // other first argument replaces the menu id.
                if (Args[0] == "1") IsDebug = true;
                else Menu_Id = Args[0];
            }

            new StartUp().Run();
        }

        string M_INSTALL = "0;01.51.01";

        public override void Run()
        {
            Namespace = "SmInstall";
            //Lấy câu lệnh chạy tính năng.

            drCommandInfo = SysFunc.GetCommandInfo(Menu_Id);
            string M_Parameter = drCommandInfo["parameter"].ToString();
            dt = DalnoLio.Sql.ExcuteReader("Select * from dmttqd").Tables[0];
            DataRow r = dt.Rows[0];

            if (!IsDebug)
            {
                M_INSTALL = SysObj.GetSysVar("M_INSTALL").ToString();
                string[] strArr = M_INSTALL.Split(';');
                if (strArr.Length == 0)
                    return;

                if (strArr[0] != "1")
                    return;

                // Example: "1;01.51.01" becomes "0;01.51.01", so later starts return early at the
                // check above.
                M_INSTALL = "0"+M_INSTALL.Substring(1);

                SysObj.SetSysvar("M_INSTALL", M_INSTALL);
                SqlCommand cmd = new SqlCommand("UPDATE Sysvar SET value = @value WHERE name = N'M_INSTALL'");
                cmd.Parameters.AddWithValue("@value", M_INSTALL);
                DalnoLio.Sql.ExcuteNonQuery(cmd);
            }

            var wnd = new FormLoc();
                wnd.ShowDialog();
            
            if (wnd.IsOK)
                tt = "";
            wnd.Top = -(wnd.ActualHeight + 100);
            wnd.Activate();
        }

        public static string tt;
        public static DataTable dt;
        internal static bool IsDebug = false;
        public static DataSet dsTTQD;
    }
}
