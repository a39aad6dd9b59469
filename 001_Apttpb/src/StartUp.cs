/*
 * Entry point of the allocation screen. Run sets the namespace and calls Show, which loads the
 * command info for Menu_Id and splits its store_proc field on ';' into Procedure. Pb_tt uses
 * Procedure[0] and PhanBo uses indexes 1, 2, 3 and 5. After the filter dialog, Pb_tt loads two
 * tables and shows them in ApttpbView.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DalnoLio;
using GarriLio;
namespace Apttpb
{
    public class StartUp : StartupBase
    {
        DataRow drCommandInfo;
        public static SqlCommand CmdQuery;
        public static String[] Procedure;
        private ApttpbView view = null;
        public static string M_IP_TIEN_NT = "#,0.00";
        public static string M_IP_TIEN = "#,0";
        public static string M_IP_TY_GIA = "#,0";
        public static String Ma_nt = "";
        public static string Stt_rec = "";
        public static bool IsPhanboCheckChon = false;
        public override void Run()
        {
            Namespace = "Apttpb";
            Show(Menu_Id);
        }

        /// <summary>
        /// Reads the number-format options; any exception is swallowed, leaving the default
        /// formats.
        /// </summary>
        static StartUp()
        {
            try
            {
                SysLib.RemotingClient.InitClientRemoteObject(ref SysObj);
                M_IP_TIEN_NT = SysObj.GetOption("M_IP_TIEN_NT").ToString() ?? "";
                M_IP_TIEN = SysObj.GetOption("M_IP_TIEN").ToString() ?? "";
                M_IP_TY_GIA = SysObj.GetOption("M_IP_TY_GIA").ToString() ?? "";
                Ma_nt = "";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null value means the option has not been read yet.
        /// </summary>
        public static String M_PB_DVCS_CK = null;
        /// <summary>
        /// Reads the option on first access and caches it in M_PB_DVCS_CK.
        /// </summary>
        public static String Pb_dvcs_ck
        {
            get
            {
                if (M_PB_DVCS_CK != null)
                    return M_PB_DVCS_CK;

                M_PB_DVCS_CK = SysObj.GetOption("M_PB_DVCS_CK").ToString();
                return M_PB_DVCS_CK;
            }
        }

        void Show(string id)
        {
            drCommandInfo = SysFunc.GetCommandInfo(id);
            // Missing command info ends the whole process.
            if (drCommandInfo == null || drCommandInfo.ItemArray.Length == 0) Environment.Exit(0);
            // The position of each name in store_proc decides which procedure each index in
            // Procedure calls.
            Procedure = drCommandInfo["store_proc"].ToString().Split(';');
            view = new ApttpbView();
            ApttpbLoc loc = new ApttpbLoc();
            loc.Title = SysFunc.Cat_Dau(M_LAN.Equals("V") ? drCommandInfo["bar"].ToString() : drCommandInfo["bar2"].ToString());
            // Cancelling the filter dialog returns without opening the view.
            if (loc.ShowDialog() == false) return;
            Ma_nt = loc.txtMa_nt.Text;
            loc.TitleView = loc.Title;
            Pb_tt("", loc);
        }
        /// <summary>
        /// An empty stt_rec means filter mode, which reads tk_tt from the ApttpbLoc dialog. A
        /// non-empty stt_rec loads that single document and takes Ma_nt from its first row. The
        /// query must return at least two tables, or nothing is shown.
        /// </summary>
        public void Pb_tt(string stt_rec, IPhanbo loc)
        {
            string tk_tt = "";
            // The cast requires an ApttpbLoc whenever stt_rec is empty.
            if (stt_rec == "") tk_tt = (loc as ApttpbLoc).p_txtTk_tt.Text.Trim();

            CmdQuery = new SqlCommand(Procedure[0]);
            CmdQuery.CommandType = CommandType.StoredProcedure;
            // Dates are sent as yyyyMMdd strings, and "%" is appended to each prefix filter.
            CmdQuery.Parameters.Add("@Ngay_ct1", SqlDbType.VarChar).Value = ((DateTime)loc.M_NGAY_CT1).ToString("yyyyMMdd");
            CmdQuery.Parameters.Add("@Ngay_ct2", SqlDbType.VarChar).Value = ((DateTime)loc.M_NGAY_CT2).ToString("yyyyMMdd");
            CmdQuery.Parameters.Add("@Ma_kh", SqlDbType.VarChar).Value = loc.Ma_kh.Trim() + "%";
            CmdQuery.Parameters.Add("@Tk", SqlDbType.VarChar).Value = loc.M_TK.ToString().Trim() + "%";
            CmdQuery.Parameters.Add("@Tk_tt", SqlDbType.VarChar).Value = tk_tt;
            CmdQuery.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = loc.Ma_Dvcs.Trim() + "%";
            CmdQuery.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
            CmdQuery.Parameters.Add("@Ma_nt", SqlDbType.VarChar).Value = Ma_nt;
            DataSet ds = Sql.ExcuteReader(CmdQuery);
            if (ds == null || ds.Tables.Count < 2) return;
            Stt_rec = stt_rec;
            if (stt_rec != "")
            {
                if (ds.Tables[0].Rows.Count > 0) Ma_nt = ds.Tables[0].Rows[0]["ma_nt"].ToString().Trim();

            }
            if (view == null) view = new ApttpbView();
            view.Title = loc.TitleView;
            view.SetSource(ds.Tables[0], ds.Tables[1]);
            if (!(loc is ApttpbLoc))
            {
                view.ShowInTaskbar = false;
                view.Title = M_LAN.Equals("V") ? "Phan bo so tien thanh toan cho cac hoa don" : "Allocation of payment for bills";
            }
            // SysFunc.Ma_ct_pn is replaced by a fixed list only while the view is open, and
            // restored afterwards.
            String[] ma_ct_pn = SysFunc.Ma_ct_pn;
            SysFunc.Ma_ct_pn = new String[] { "PNA", "PNB", "PNC", "PNG", "PN1", "PK1", "PN3" };

            view.ShowDialog();

            SysFunc.Ma_ct_pn = ma_ct_pn;
            // When called from the filter screen, closing the view ends the process.
            if (loc is ApttpbLoc) Environment.Exit(0);
        }
    }
}
