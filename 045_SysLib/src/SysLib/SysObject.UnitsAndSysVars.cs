/*
 * Loads lookup tables and per-session system variables for a SysObject from stored procedures, and
 * keeps the current unit's options in those variables. UpdateInfo2 and UpdateInfo fill the shared
 * DataTable properties from multi-result DataSets, and the colname sorts set on default views are
 * what GetPostInfo's FindRows relies on. ChangeDmdvcs replaces the unit table with one row,
 * records the unit code and reloads unit options, which read and write the sessionFlags dictionary
 * through GetSysVar and SetSysvar. GetSysVar2 and AddSysvar2 use the separate sessionData
 * dictionary instead.
 */
using System;
using Newtonsoft.Json;
using System.Data;
using System.Dynamic;
using System.Data.SqlClient;
using System.Linq;

namespace SysLib
{
    public partial class SysObject : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Reads five result sets by position, so the stored procedure must return them in exactly
        /// this order or each property receives the wrong table.
        /// </summary>
        public void UpdateInfo2()
        {
            SqlCommand sp = SysUtils._global.CreateSqlCommand1("sp_l_sys_load_dm_2025");

            DataSet ds = SqlExecute.Execute(this, sp);

            DmdmInfo = ds.Tables[0];
            // Sorting on colname lets DefaultView.FindRows search by that column; GetPostInfo
            // depends on this for DmPostInfo.
            DmdmInfo.DefaultView.Sort = "colname";

            DmPostInfo = ds.Tables[1];
            DmPostInfo.DefaultView.Sort = "colname";

            DmctInfo = ds.Tables[2];

            FreeCodeInfo = ds.Tables[3];
            FreeCodeInfo.DefaultView.Sort = "colname";

            TemplateOptions = ds.Tables[4];
            TemplateOptions.DefaultView.Sort = "colname";

            // Clearing sessionFlags drops every system variable, including the unit options
            // written by LoadUnitOptions, so they stay empty until something sets them again.
            sessionFlags.Clear();
        }
        public void UpdateInfo()
        {
            SqlCommand sp = SysUtils._global.CreateSqlCommand1("Lo_sp_get_info");
            // UserInfo must already hold at least one row, since Rows[0] supplies both the unit
            // and the hash_key values.
            sp.AddSqlParameter("@ma_dvcs", SqlDbType.VarChar, SysUtils._global.GetValueString(UserInfo.Rows[0], "ma_dvcs"));
            // GetSysVar returns "" when this variable is unset, so the parameter is then an empty
            // string.
            sp.AddSqlParameter("@ma_nvatgiaodich", SqlDbType.VarChar, GetSysVar("M_sma_nvu"));
            sp.AddSqlParameter("@user_id", SqlDbType.Int, 0);
            sp.AddSqlParameter("@hash_key", SqlDbType.VarChar, SysUtils._global.GetValueString(UserInfo.Rows[0], "ma_dt"));

            DataSet ds = SqlExecute.Execute(this, sp);
            // An existing unit table is kept, so a unit chosen through ChangeDmdvcs survives this
            // refresh.
            if (DmdvcsInfo == null)
                DmdvcsInfo = ds.Tables[0];
            CommandInfo = ds.Tables[1];
            UserPro = ds.Tables[2];
            EnsureRequiredColumns(CommandInfo);
        }
        public void UpdateDmFile()
        {
            SqlCommand sp = SysUtils._global.CreateSqlCommand1("Lo_sp_get_dmfile");
            DmfileInfo = SqlExecute.Execute(this, sp).Tables[0];
        }
        public void UpdateDmdvcs()
        {
            // Loads only once; after UpdateInfo or ChangeDmdvcs has filled DmdvcsInfo this does
            // nothing.
            if (DmdvcsInfo == null)
            {
                SqlCommand sp = SysUtils._global.CreateSqlCommand1("Sp_l_dmdvcs");
                DmdvcsInfo = SqlExecute.Execute(this, sp).Tables[0];
            }
        }
        /// <summary>
        /// DmdvcsInfo must already be loaded with columns ma_dvcs, ten_dvcs and ten_dvcs2, because
        /// it is cleared and refilled in place.
        /// </summary>
        public void ChangeDmdvcs(string ma_dvcs, string ten_dvcs, string ten_dvcs2)
        {
            DmdvcsInfo.Rows.Clear();
            DataRow drM = DmdvcsInfo.NewRow();
            drM["ma_dvcs"] = ma_dvcs;
            drM["ten_dvcs"] = ten_dvcs;
            drM["ten_dvcs2"] = ten_dvcs2;
            DmdvcsInfo.Rows.Add(drM);

            DvcsCode = ma_dvcs;
            SetSysvar("M_ma_dvcs", ma_dvcs);
            LoadUnitOptions(DvcsCode);
        }
        public void UpdateOptionByCurrentUnit()
        {
            LoadUnitOptions(DvcsCode);
        }
        /// <summary>
        /// Every exception is swallowed, so a failure partway leaves the variables already set and
        /// the rest unchanged.
        /// </summary>
        private void LoadUnitOptions(string ma_dvcs)
        {
            try
            {
                if (string.IsNullOrEmpty(ma_dvcs))
                {
                    return;
                }
                ma_dvcs = SysUtils._global.GetValueString(ma_dvcs);
                DataTable dt = SqlFunctionScalar.GetTableDataSqlString(this, ma_dvcs);
                if (dt == null) return;

                string p22;
                // The language is only set when the table has more than 22 rows; with 30 rows and
                // item 26 equal to "ENG", p22 becomes "" and M_ma_ngonngu is left as it was.
                if (dt.Rows.Count > 22)
                {
                    p22 = ExUtils._global.GetValueString(ExUtils._global.GetItemDataTable(dt, 22));
                    if (dt.Rows.Count > 26)
                    {
                        string p26 = ExUtils._global.GetValueString(ExUtils._global.GetItemDataTable(dt, 26));
                        if (p26.Equals("ENG")) p22 = "";
                    }
                    if (!string.IsNullOrEmpty(p22))
                        SetSysvar("M_ma_ngonngu", p22);
                }
                DataTable dtTmp = SqlFunctionScalar.GetTableDataTable(this, ma_dvcs);
                // A missing or empty table leaves all option variables at their current values.
                if ((dtTmp == null) || (dtTmp.Rows.Count == 0)) return;
                DataRow dr = dtTmp.Rows[0];
                // Each variable takes the row's column when it is non-empty, otherwise keeps its
                // current value; with sua_vt "" the existing M_sua_vt is written back unchanged.
                SetSysvar("M_sma_vocst", GetRowValueOrDefault(dr, "ma_vocst", GetSysVar("M_sma_vocst").ToString()));
                SetSysvar("M_sma_vocst2", GetRowValueOrDefault(dr, "ma_vocst2", GetSysVar("M_sma_vocst2").ToString()));
                SetSysvar("M_sma_vocst3", GetRowValueOrDefault(dr, "ma_vocst3", GetSysVar("M_sma_vocst3").ToString()));
                SetSysvar("M_sma_vocst4", GetRowValueOrDefault(dr, "ma_vocst4", GetSysVar("M_sma_vocst4").ToString()));
                SetSysvar("M_sma_vocst5", GetRowValueOrDefault(dr, "ma_vocst5", GetSysVar("M_sma_vocst5").ToString()));
                SetSysvar("M_sma_vocst6", GetRowValueOrDefault(dr, "ma_vocst6", GetSysVar("M_sma_vocst6").ToString()));
                SetSysvar("M_sua_vt", GetRowValueOrDefault(dr, "sua_vt", GetSysVar("M_sua_vt").ToString()));
                SetSysvar("M_sua_gtvt", GetRowValueOrDefault(dr, "sua_gtvt", GetSysVar("M_sua_gtvt").ToString()));
                SetSysvar("M_sua_sl", GetRowValueOrDefault(dr, "sua_sl", GetSysVar("M_sua_sl").ToString()));
                SetSysvar("M_sua_gt", GetRowValueOrDefault(dr, "sua_gt", GetSysVar("M_sua_gt").ToString()));
                SetSysvar("M_sua_nt", GetRowValueOrDefault(dr, "sua_nt", GetSysVar("M_sua_nt").ToString()));
                SetSysvar("M_sua_dg", GetRowValueOrDefault(dr, "sua_dg", GetSysVar("M_sua_dg").ToString()));
                SetSysvar("M_sua_dg_nt", GetRowValueOrDefault(dr, "sua_dg_nt", GetSysVar("M_sua_dg_nt").ToString()));
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns the fallback smaucot0 when the field reads as "" or reading it throws.
        /// </summary>
        private static string GetRowValueOrDefault(DataRow dr, string smaucot, string smaucot0)
        {
            try
            {
                string v;
                v = SysUtils._global.GetValueString(SysUtils._global.GetContentField(dr, smaucot));
                if (v != "") return v;
            }
            catch (Exception)
            {
            }
            return smaucot0;
        }
        public DataTable GetPostInfo(string ma_ct)
        {
            // Matches ma_ct against the colname sort key; with no match an empty table from
            // SysUtils.CloneTable is returned, otherwise the matching rows are copied into a new
            // table so callers do not alter DmPostInfo.
            DataRowView[] drvs = DmPostInfo.DefaultView.FindRows(ma_ct);
            if (drvs.Length == 0) return SysUtils.CloneTable(DmPostInfo);
            else return drvs.Select(dr => dr.Row).CopyToDataTable();
        }

        public object GetSysVar(string SysName)
        {

            string sysName = SysUtils._global.GetValueString(SysName);
            object v;
            // Names ending in "$" always give "" without a lookup.
            if (sysName.EndsWith("$"))
                return "";
            v = "";
            // TryGetValue sets v to null for a missing key, overwriting the preset ""; a missing
            // key and a stored null both take the branch below, where names ending in "#" give
            // "$".
            bool getsysvar = sessionFlags.TryGetValue(sysName, out v);
            if (v == null)
            {
                if (sysName.EndsWith("#"))
                    return "$";
                return "";
            }
            return v;
        }
        public object GetSysVar2(string SysName)
        {

            string sysName = SysUtils._global.GetValueString(SysName);
            object v;
            v = "";
            // Same lookup on sessionData but without the "$" and "#" rules, so a missing or null
            // entry always gives "".
            bool getsysvar2 = sessionData.TryGetValue(sysName, out v);
            if (v == null) return "";
            return v;
        }

        public void AddSysvar(string SysName, object value)
        {
            SysUtils.AddDic(sessionFlags, SysUtils._global.GetValueString(SysName), value);
        }
        /// <summary>
        /// Identical to AddSysvar; both pass the trimmed-through-GetValueString name to
        /// SysUtils.AddDic on sessionFlags.
        /// </summary>
        public void SetSysvar(string SysName, object value)
        {
            SysUtils.AddDic(sessionFlags, SysUtils._global.GetValueString(SysName), value);
        }
        public void AddSysvar2(string SysName, object value)
        {
            SysUtils.AddDic(sessionData, SysUtils._global.GetValueString(SysName), value);
        }
    }
}
