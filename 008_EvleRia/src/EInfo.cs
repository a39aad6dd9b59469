/*
 * Holds invoice-service settings as static fields filled from a settings DataSet. Load must run
 * before the fields are read. It takes them from the first row of the first table, then picks the
 * login pair and triggers FastProxy.LoadPortalInfo.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DalnoLio;


namespace EvleRia
{
    public class EInfo
    {
        public static DataSet dsInfor = new DataSet();
        public static string urlFastService;
        public static string proxyServer;
        public static string CustomerID;
        public static string networkKey;
        public static int Partner;
        public static string serviceUser;
        public static string servicePass;
        public static string urlService;
        public static string urlVNPT_Business;
        public static string urlPortalService;
        public static string username;
        public static string password;

        public static string Unit;
        public static int IsPreview;

        /// <summary>
        /// Throws if the DataSet has no table or row, or if dich_vu_hddt is not an integer.
        /// urlFastService, proxyServer, Unit and IsPreview are not set here.
        /// </summary>
        public static void Load(DataSet ds)
        {           
            dsInfor = ds;
            var drInf = dsInfor.Tables[0].Rows[0];

            CustomerID          = drInf["ten_tk"].ToString();
            networkKey          = drInf["mk_tk"].ToString();
            Partner             = int.Parse(drInf["dich_vu_hddt"].ToString());
            serviceUser         = drInf["ten_tk_hddt"].ToString();
            servicePass         = drInf["mk_tk_hddt"].ToString();
            urlService          = drInf["url_hddt1"].ToString();
            urlVNPT_Business    = drInf["url_hddt2"].ToString();
            urlPortalService    = drInf["url_hddt3"].ToString();

            var dr              = FastProxy.UserReleasedInv();
            // A row from FastProxy.UserReleasedInv takes precedence; otherwise the credentials
            // stored with the settings row are used.
            if (dr != null)
            {
                username        = dr["user_hddt"].ToString();
                password        = dr["pass_hddt"].ToString();
            }
            else
            {
                username        = drInf["user_hddt"].ToString();
                password        = drInf["pass_hddt"].ToString();
            }

            // Called last, with the trimmed ma_kn value, after every field above has been
            // assigned.
            FastProxy.LoadPortalInfo(drInf["ma_kn"].ToString().Trim());
        }
    }

    /// <summary>The partner numbers that EInfo.Partner holds (dich_vu_hddt).</summary>
    public static class PartnerCode
    {
        public const int VNPT = 1;
    }
}
