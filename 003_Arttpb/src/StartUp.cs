/*
 * Starts the payment allocation screen and holds the static state that PhanBo and the dialogs
 * read. Show loads the menu's command info, splits its stored procedure list into Procedure, opens
 * the filter dialog and then calls Pb_tt. Pb_tt queries Procedure[0] for two tables and hands them
 * to the main view. The static constructor sets format defaults first, so they stay in place if
 * reading the options fails.
 */
using Arttpb;
using DalnoLio;
using GarriLio;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;

namespace Arttpb
{
    public class StartUp : StartupBase
    {
        /// <summary>
        /// Shared static command that Pb_tt replaces on each load.
        /// </summary>
        public static SqlCommand CmdQuery;
        /// <summary>
        /// Indexed by position: 0 loads data, 1 is the permission check, 2 updates a single row,
        /// and 5 deletes allocations.
        /// </summary>
        public static string[] Procedure;
        public static string Title;
        public static string M_IP_TIEN_NT;
        public static string M_IP_TIEN;
        public static string M_IP_TY_GIA;
        public static string M_PB_DVCS_CK;
        public static string Ma_nt;
        public static string Stt_rec;
        /// <summary>
        /// When true, Auto, Delete and Phan_bo skip their message boxes, and Delete also skips its
        /// confirmation.
        /// </summary>
        public static bool IsPhanboCheckChon;

        DataRow drCommandInfo;

        public override void Run()
        {
            Namespace = "Arttpb";
            Show(Menu_Id);
        }

        ArttpbView view = null;

        static StartUp()
        {
            Title = "";
            M_IP_TIEN_NT = "#,0.00";
            M_IP_TIEN = "#,0";
            M_IP_TY_GIA = "-#,0.00";
            M_PB_DVCS_CK = "0";
            Ma_nt = "";
            Stt_rec = "";
            IsPhanboCheckChon = false;
            try
            {
                // Any exception in this block is caught and ignored, so the default formats set
                // above stay in effect.
                SysLib.RemotingClient.InitClientRemoteObject(ref SysObj);
                M_IP_TIEN_NT = SysObj.GetOption("M_IP_TIEN_NT").ToString() ?? "";
                M_IP_TIEN = SysObj.GetOption("M_IP_TIEN").ToString() ?? "";
                M_IP_TY_GIA = SysObj.GetOption("M_IP_TY_GIA").ToString() ?? "";
                Ma_nt = "";
            }
            catch (Exception e)
            {
            }
        }
        
        private void Show(string id)
        {
            // If the command info is missing or empty, the application shuts down before any
            // window opens.
            drCommandInfo = SysFunc.GetCommandInfo(id);

            M_IP_TIEN_NT = SysObj.GetOption("M_IP_TIEN_NT").ToString() ?? "";
            M_IP_TIEN = SysObj.GetOption("M_IP_TIEN").ToString() ?? "";
            M_IP_TY_GIA = SysObj.GetOption("M_IP_TY_GIA").ToString() ?? "";
            M_PB_DVCS_CK = SysObj.GetOption("M_PB_DVCS_CK").ToString();
            
            if (drCommandInfo == null || drCommandInfo.ItemArray.Length == 0)
            {
                Application.Current.Shutdown();
                return;
            }

            // The order of the names in store_proc decides which procedure each Procedure index
            // runs.
            Procedure = drCommandInfo["store_proc"].ToString().Split(';');
            Title = SysFunc.Cat_Dau(M_LAN.Equals("V") ? drCommandInfo["bar"].ToString() : drCommandInfo["bar2"].ToString());

            view = new ArttpbView();
            ArttpbLoc loc = new ArttpbLoc();
            loc.Title = SysFunc.Cat_Dau(M_LAN.Equals("V") ? drCommandInfo["bar"].ToString() : drCommandInfo["bar2"].ToString());
            // Cancelling the filter dialog shuts the application down. Otherwise its currency code
            // becomes Ma_nt for the load.
            if (loc.ShowDialog() == false)
            {
                Application.Current.Shutdown();
                return;
            }
            Ma_nt = loc.txtMa_nt.Text;

            loc.TitleView = SysFunc.Cat_Dau(M_LAN.Equals("V") ? drCommandInfo["bar"].ToString() : drCommandInfo["bar2"].ToString());
            Pb_tt("", loc);
        }

        /// <summary>
        /// An empty stt_rec means a filtered load, with the payment account read from the filter
        /// form, which must then be an ArttpbLoc. A non-empty stt_rec loads a single record.
        /// </summary>
        public void Pb_tt(string stt_rec, IPhanbo loc)
        {
            string tk_tt = "";

            if (stt_rec == "")
                tk_tt = (loc as ArttpbLoc).txtTk_tt.Text.Trim();

            CmdQuery = new SqlCommand(Procedure[0]);
            CmdQuery.CommandType = CommandType.StoredProcedure;

            // Dates are sent as yyyyMMdd text. A trailing % is appended to the account and unit
            // filters.
            CmdQuery.Parameters.Add("@Ngay_ct1", SqlDbType.VarChar).Value = ((DateTime)loc.M_NGAY_CT1).ToString("yyyyMMdd");
            CmdQuery.Parameters.Add("@Ngay_ct2", SqlDbType.VarChar).Value = ((DateTime)loc.M_NGAY_CT2).ToString("yyyyMMdd");
            CmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = loc.Ma_kh.Trim();
            CmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = loc.M_TK.ToString().Trim() + "%";
            CmdQuery.Parameters.Add("@Tk_tt", SqlDbType.VarChar).Value = tk_tt;
            CmdQuery.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = loc.Ma_Dvcs.Trim() + "%";
            CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            CmdQuery.Parameters.Add("@Ma_nt", SqlDbType.VarChar).Value = Ma_nt;

            DataSet ds = Sql.ExcuteReader(CmdQuery);

            // If fewer than two tables come back, the method returns without showing the view and
            // without changing Stt_rec.
            if (ds == null || ds.Tables.Count < 2)
                return;

            Stt_rec = stt_rec;

            // For a single-record load, the currency comes from the first header row instead of
            // the filter form.
            if (stt_rec != "" && ds.Tables[0].Rows.Count > 0)
            {
                Ma_nt = ds.Tables[0].Rows[0]["ma_nt"].ToString().Trim();
            }

            if (view == null)
                view = new ArttpbView();
            view.Title = loc.TitleView;
            view.SetSource(ds.Tables[0], ds.Tables[1]);
            // When the caller is not the filter form, the view is kept off the taskbar and gets a
            // fixed title in the current language.
            if (!(loc is ArttpbLoc))
            {
                view.ShowInTaskbar = false;
                view.Title = M_LAN.Equals("V") ? "Phan bo so tien thanh toan cho cac hoa don" : "Allocation of payment for bills";
            }
            view.ShowDialog();
        }
    }
}
