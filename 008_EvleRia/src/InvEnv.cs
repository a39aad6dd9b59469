/*
 * Exposes settings read once, on first use of the class, as static read-only values trimmed of
 * surrounding spaces, plus one value that is fetched lazily and then cached.
 */
using System;
using DalnoLio;
using System.Windows.Forms;

namespace EvleRia
{
    public class InvEnv
    {
        public static readonly ComInfo Reg = Sys.RegInfo.LoadReginfo(StartupBase.SysObj.DvcsCode);
        public static readonly string M_NUM_SEPARATOR = Sys.Option["M_NUM_SEPARATOR"].ToString().Trim();
        public static readonly string M_NUM_POINT = Sys.Option["M_NUM_POINT"].ToString().Trim();

        public static readonly string M_SD_TOKEN = Sys.Option["M_SD_TOKEN"].ToString().Trim();
        public static readonly string M_IMPORT_HDDT = Sys.Option["M_IMPORT_HDDT"].ToString().Trim();
        public static readonly string M_MSBM_TS2 = Sys.Option["M_MSBM_TS2"].ToString().Trim();
        
        public static readonly string M_PATTERN_VNPT = Sys.Option["M_PATTERN_VNPT"].ToString().Trim();

        /// <summary>
        /// Unlike the fields above, these come from Sys.Var rather than Sys.Option.
        /// </summary>
        public static readonly string M_TEMPLATE_FEV = Sys.Var["M_TEMPLATE_FEV"].ToString().Trim();
        public static readonly string M_TEMPLATE_ISSUE = Sys.Var["M_TEMPLATE_ISSUE"].ToString().Trim();
        public static readonly string M_TEMPLATE_VNPT = Sys.Var["M_TEMPLATE_VNPT"].ToString().Trim();
        /// <summary>
        /// The lookup key has a hyphen, "M_TEMPLATE_M-INVOICE", though the field name uses
        /// underscores.
        /// </summary>
        public static readonly string M_TEMPLATE_M_INVOICE = Sys.Var["M_TEMPLATE_M-INVOICE"].ToString().Trim();     
        public static readonly string M_PATTERN_VNPT_TT78 = Sys.Var["M_PATTERN_VNPT_TT78"].ToString().Trim();
        
        /// <summary>
        /// An empty string means "not loaded yet".
        /// </summary>
        private static string _ds_ma_ct_sdhd = "";
        public static string DS_MA_CT_SDHD
        {
            get
            {
                // The check is on emptiness, so if the fetched value is itself "", nothing is
                // cached and every later read calls GetSysVar again.
                if (_ds_ma_ct_sdhd != "") return _ds_ma_ct_sdhd;
                else
                {
                    _ds_ma_ct_sdhd = (StartupBase.SysObj.GetSysVar("SOBKSDHD_MA_CTS")).ToString();
                    return _ds_ma_ct_sdhd;
                }
            }
        }
    }
}
