/*
 * Holds the helpers that the notify items share: quarter and reporting-date math for the reminder
 * windows, placeholder filling for display text, launching menu commands, and writing the can_view
 * marks that every item's IsNotify reads. CheckPermission must run on a table before its rows are
 * wrapped. CallMenu(INorlevel) relies on the item's menu_id column.
 */
using DalnoLio;
using ZalveMex;
using GarriLio;
using System;
using System.Data;
using System.Linq;
using System.Windows;

namespace SmcbnvLib
{
    class NotifyHelper
    {
        /// <summary>
        /// Các tháng báo cáo quý
        /// </summary>
        static readonly int[] THANG_BC_THEO_QUY = { 1, 4, 7, 10 };
        /// <summary>
        /// Returns 1 to 4 for months 1 to 12, and 0 for anything else.
        /// </summary>
        static int GetQuy(int thang)
        {
            if (thang >= 1 && thang <= 3)
                return 1;
            else if (thang >= 4 && thang <= 6)
                return 2;
            else if (thang >= 7 && thang <= 9)
                return 3;
            else if (thang >= 10 && thang <= 12)
                return 4;
            return 0;
        }                       

        /// <summary>
        /// Picks the first month of today's quarter and returns its last day: in August, quarter 3
        /// maps to month 7 and the result is July 31 of the same year.
        /// </summary>
        internal static DateTime GetHanBCQuy(DateTime today)
        {
            int monthBC = THANG_BC_THEO_QUY[GetQuy(today.Month) - 1];
            DateTime d = new DateTime(today.Year, monthBC, DateTime.DaysInMonth(today.Year, monthBC));
            return d;
        }

        /// <summary>
        /// Returns text unchanged when either argument is empty or the name is not listed.
        /// </summary>
        internal static string GetText(string name, string text)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(text)) return text;
            DateTime today = DateTime.Today;
            switch (name)
            {
                case "GTQUY":
                    {
                        DateTime hanBC = GetHanBCQuy(today);
                        // Going back three months from the reporting date lands in the previous
                        // quarter: in February, January 31 becomes October 31 of the prior year,
                        // giving quarter 4 and that year.
                        DateTime previousQuy = hanBC.AddMonths(-3);
                        int quy = GetQuy(previousQuy.Month);
                        if (quy == 1)//khi lùi tháng, năm đã tự quay ngược lại năm trước nếu cần
                        {
                            return string.Format(text, quy, previousQuy.Year);
                        }
                        return string.Format(text, quy, previousQuy.Year);
                    }
                case "GTTHANG":
                    {
                        // Uses the previous month and its year: in January, {0} is 12 and {1} is
                        // the prior year.
                        DateTime date = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                        return string.Format(text, date.Month, date.Year);
                    }
                case "TNDN":
                    {
                        DateTime date = GarriLio.NgayTC.GetStartDate(today);
                        // {0} is the month of the start date returned for today, and {1} is that
                        // date's year minus one.
                        return string.Format(text, date.Month, date.Year - 1);
                    }
                case "INMIN":
                case "INMAX":
                case "INHSD":
                    return string.Format(text, 1);
            }
            return text;
        }

        #region Sự kiện menu


        internal static void CallMenu(string menu_id)
        {
            // Unlike the INorlevel overload, this one checks view permission itself and passes the
            // menu id as the only parameter.
            if (!GarriLio.SysFunc.CheckPermission(ActionTask.View, menu_id)) return;
            System.Data.DataRow rowCommand = GarriLio.SysFunc.GetCommandInfo(menu_id);
            if (rowCommand == null) return;
            string procedure = rowCommand["procedure"].ToString().Trim();
            if (procedure == "") return;
            string[] parameters = new string[] { menu_id };
            CallMenu(procedure, parameters, DalnoLio.Sys.Data.ToBool(rowCommand["x86"]));
        }
        /// <summary>
        /// Does not check permission here, since a shown item already passed can_view in IsNotify.
        /// Passes the item's menu_id and Name, and swallows any failure.
        /// </summary>
        internal static void CallMenu(INorlevel cb)
        {
            if (cb == null) return;
            try
            {
                var menu_id = cb["menu_id"];
                var info = GarriLio.SysFunc.GetCommandInfo(menu_id);
                if (info == null) return;
                string procedure = info["procedure"].ToString();
                string[] pars = new string[] { menu_id, cb.Name };
                CallMenu(procedure, pars, DalnoLio.Sys.Data.ToBool(info["x86"]));
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// x86 commands run through SmProcess86 and all others through SmProcess, both from the
        /// application path.
        /// </summary>
        internal static void CallMenu(string procedure, string[] parameters, bool x86)
        {
            if (procedure == "") return;
            string moduleType = "SmProcess";
            if (x86) moduleType = "SmProcess86";
            GarriLio.SysFunc.CallModule(procedure, parameters, DalnoLio.Sys.Env.AppPath, moduleType);
        }




        /// <summary>
        /// Splits a comma list of menu ids and returns the CommandInfo rows whose trimmed menu_id
        /// matches any of them; returns null for an empty list or on error.
        /// </summary>
        static DataRow[] GetMenuList(string menu_id)
        {
            try
            {
                if (string.IsNullOrEmpty(menu_id)) return null;
                string[] items = menu_id.Split(new char[] { ',' });
                DataRow[] rows = DalnoLio.StartupBase.SysObj.CommandInfo.Rows.Cast<DataRow>().Where(x => items.Any(m => m == x["menu_id"].ToString().Trim())).ToArray();
                return rows;
            }
            catch (Exception)
            {
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Adds can_view when it is missing, then writes "OK" per row. CB and NV rows are marked by
        /// view permission on their menu_id, skipping empty ids. For CT, each distinct ma_ct is
        /// checked once and every row with it is marked. Unmarked rows, including those left
        /// unmarked by an exception, never notify.
        /// </summary>
        internal static void CheckPermission(string loai, DataTable tbl)
        {
            try
            {
                if (!tbl.Columns.Contains("can_view")) tbl.Columns.Add("can_view");
                switch (loai)
                {
                    case "CB":
                    case "NV":
                        foreach (DataRow r in tbl.Rows)
                        {
                            string menuid = r["menu_id"].ToString();
                            if (string.IsNullOrEmpty(menuid)) continue;
                            if (GarriLio.SysFunc.CheckPermission(ActionTask.View, menuid)) r["can_view"] = "OK";
                        }
                        break;
                    case "CT":
                        string[] v_Ma_ct = tbl.Rows.Cast<DataRow>().Select(x => x["ma_ct"].ToString()).Distinct().ToArray();
                        foreach (string ma_ct in v_Ma_ct)
                        {
                            if (!GarriLio.SysFunc.CheckCanView(ma_ct)) continue;
                            var cts = tbl.Rows.Cast<DataRow>().Where(x => x["ma_ct"].ToString() == ma_ct);
                            foreach (var ct in cts) ct["can_view"] = "OK";
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
