/*
 * Builds a ComInfo snapshot of company and staff details in layers. FromDef copies baseline values
 * from Sys.Reg and Sys.Option. FromTable then overrides the name, address, M_MA_THUE and ComType
 * from fixed rows of a supplied table, and passes the result to LoadInfoByUnit to overlay values
 * for one unit fetched through StartupBase.SysObj.GetInfoByUnit. If the table is null or fails its
 * row-6 check, FromNone keeps the defaults but replaces name and address with fixed notice text
 * and sets IsDemo.
 */
using System;
using System.Data;
using System.Windows;
using ZalveMex;
using GarviDor;

namespace DalnoLio
{
    /// <summary>
    /// As a struct, each factory edits its own copy returned by FromDef, so assigning fields of
    /// temp or reg never changes another ComInfo value.
    /// </summary>
    public struct ComInfo
    {
        public string M_TEN_CTY { get; private set; }
        public string M_TEN_CTY2 { get; private set; }
        public string M_DIA_CHI { get; private set; }
        public string M_DIA_CHI2 { get; private set; }
        public string M_MA_THUE { get; private set; }
        public string M_TK_NH { get; private set; }
        public string M_NH { get; private set; }
        public string M_PHONE { get; private set; }
        public string M_EMAIL { get; private set; }
        public string M_WEB { get; private set; }
        public string M_TEN_KTT { get; private set; }
        public string M_TEN_KTT2 { get; private set; }
        public string M_TEN_GD { get; private set; }
        public string M_TEN_GD2 { get; private set; }
        public string M_THU_QUY { get; private set; }
        public string M_THU_QUY2 { get; private set; }
        public string M_THU_KHO { get; private set; }
        public string M_THU_KHO2 { get; private set; }
        public string M_TEN_GOI_GD { get; private set; }
        public string M_TEN_GOI_KTT { get; private set; }
        public string ComType { get; private set; }
        public bool IsDemo { get; private set; }

        /// <summary>
        /// Baseline used by every other factory; values come from Sys.Reg, from named Sys.Option
        /// members, or from Sys.Option by string key.
        /// </summary>
        internal static ComInfo FromDef()
        {
            return new ComInfo
            {
                M_TEN_CTY = Sys.Reg.M_TEN_CTY,
                M_TEN_CTY2 = Sys.Reg.M_TEN_CTY2,
                M_DIA_CHI = Sys.Reg.M_DIA_CHI,
                M_DIA_CHI2 = Sys.Reg.M_DIA_CHI2,
                M_MA_THUE = Sys.Option.M_MA_THUE,
                M_PHONE = Sys.Option.M_PHONE,
                M_TK_NH = Sys.Option.M_TK_NH,
                M_NH = Sys.Option["M_NH"].ToString(),
                M_EMAIL = Sys.Option["M_EMAIL"].ToString(),
                M_WEB = Sys.Option["M_WEB"].ToString(),
                M_TEN_KTT = Sys.Option["M_TEN_KTT"].ToString(),
                M_TEN_KTT2 = Sys.Option["M_TEN_KTT2"].ToString(),
                M_TEN_GD = Sys.Option["M_TEN_GD"].ToString(),
                M_TEN_GD2 = Sys.Option["M_TEN_GD2"].ToString(),
                M_THU_QUY = Sys.Option["M_THU_QUY"].ToString(),
                M_THU_QUY2 = Sys.Option["M_THU_QUY2"].ToString(),
                M_THU_KHO = Sys.Option["M_THU_KHO"].ToString(),
                M_THU_KHO2 = Sys.Option["M_THU_KHO2"].ToString(),
                M_TEN_GOI_GD = Sys.Option["M_TEN_GOI_GD"].ToString(),
                M_TEN_GOI_KTT = Sys.Option["M_TEN_GOI_KTT"].ToString(),
                ComType = Sys.Reg.ComType,
                IsDemo = Sys.Reg.IsDemo,
            };
        }

        /// <summary>
        /// Starts from FromDef, so the per-person and contact fields keep their option values and
        /// only the name, address, ComType and IsDemo fields are replaced.
        /// </summary>
        internal static ComInfo FromNone()
        {
            ComInfo temp = FromDef();
            temp.M_TEN_CTY = "PHẦN MỀM CHƯA ĐĂNG KÝ BẢN QUYỀN";
            temp.M_TEN_CTY2 = "UNREGISTERED VERSION";
            temp.M_DIA_CHI = "Liên hệ với Contoso để biết thêm chi tiết";
            temp.M_DIA_CHI2 = "Liên hệ với Contoso để biết thêm chi tiết";
            temp.M_MA_THUE = Sys.Option.M_MA_THUE;
            temp.ComType = "SX";
            temp.IsDemo = true;
            return temp;
        }

        internal static ComInfo FromTable(DataTable tbl, string ma_dvcs)
        {
            // The null check short-circuits before Rows[6] is read. The ToUpper comparison accepts
            // "true", "True" or "TRUE", and any other content gives FromNone. A table with fewer
            // than 14 rows throws, because row 13 is read below.
            if (tbl == null || !tbl.Rows[6]["content"].ToString().ToUpper().Equals("TRUE"))
                return FromNone();

            ComInfo temp = FromDef();
            temp.M_TEN_CTY = tbl.Rows[0]["content"].ToString().Trim();
            temp.M_TEN_CTY2 = tbl.Rows[1]["content"].ToString().Trim();
            temp.M_DIA_CHI = tbl.Rows[2]["content"].ToString().Trim();
            temp.M_DIA_CHI2 = tbl.Rows[3]["content"].ToString().Trim();
            temp.M_MA_THUE = tbl.Rows[11]["content"].ToString().Trim();
            // "[NOMST]" anywhere in row 13 blanks M_MA_THUE even when row 11 supplied a value.
            String isnomst = tbl.Rows[13]["content"].ToString().Trim();
            if (isnomst.Contains("[NOMST]"))
                temp.M_MA_THUE = "";
            temp.ComType = tbl.Rows[10]["content"].ToString().Trim();
            temp.IsDemo = false;
            // Unit-specific values are applied last, so they win over both Sys.Option and table
            // values.
            return LoadInfoByUnit(temp, ma_dvcs);
        }

        /// <summary>
        /// Only the first row of the unit lookup is used, and a null or empty result returns reg
        /// unchanged.
        /// </summary>
        private static ComInfo LoadInfoByUnit(ComInfo reg, string ma_dvcs)
        {
            try
            {
                DataTable infotbl = StartupBase.SysObj.GetInfoByUnit(ma_dvcs);
                if (infotbl == null || infotbl.Rows.Count == 0)
                    return reg;

                DataRow rs = infotbl.Rows[0];
                // Each field keeps its earlier value when the column is missing or holds only
                // blanks.
                reg.M_PHONE = GetStr(rs, "dien_thoai", reg.M_PHONE);
                reg.M_TK_NH = GetStr(rs, "tk_nh", reg.M_TK_NH);
                reg.M_NH = GetStr(rs, "ten_nh", reg.M_NH);
                reg.M_EMAIL = GetStr(rs, "e_mail", reg.M_EMAIL);
                reg.M_WEB = GetStr(rs, "web_site", reg.M_WEB);
                reg.M_TEN_KTT = GetStr(rs, "ho_ten_ktt", reg.M_TEN_KTT);
                reg.M_TEN_KTT2 = GetStr(rs, "ho_ten_ktt2", reg.M_TEN_KTT2);
                reg.M_TEN_GD = GetStr(rs, "ho_ten_giamdoc", reg.M_TEN_GD);
                reg.M_TEN_GD2 = GetStr(rs, "ho_ten_giamdoc2", reg.M_TEN_GD2);
                reg.M_THU_QUY = GetStr(rs, "ho_ten_thuquy", reg.M_THU_QUY);
                reg.M_THU_QUY2 = GetStr(rs, "ho_ten_thuquy2", reg.M_THU_QUY2);
                reg.M_THU_KHO = GetStr(rs, "ho_ten_thukho", reg.M_THU_KHO);
                reg.M_THU_KHO2 = GetStr(rs, "ho_ten_thukho2", reg.M_THU_KHO2);
                reg.M_TEN_GOI_GD = GetStr(rs, "ten_goi_gd", reg.M_TEN_GOI_GD);
                reg.M_TEN_GOI_KTT = GetStr(rs, "ten_goi_ktt", reg.M_TEN_GOI_KTT);
            }
            catch (Exception)
            {
            }
            // If GetInfoByUnit or row access throws, the exception is swallowed and reg is
            // returned with whatever fields were assigned before the throw.
            return reg;
        }

        /// <summary>
        /// Returns defval for a missing column (the indexer throws and the exception is caught),
        /// for DBNull (ToString gives ""), or for whitespace. For example, "  " trims to "" and
        /// gives defval, while " 0909 " returns "0909".
        /// </summary>
        private static string GetStr(DataRow r, string colname, string defval)
        {
            try
            {
                String s = "";
                s = r[colname].ToString().Trim();
                if (s != "")
                    return s;
            }
            catch(Exception)
            {
            }
            return defval;
        }
    }
}
