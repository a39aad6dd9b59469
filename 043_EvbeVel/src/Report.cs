using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using GarriLio;
using System.Windows;


namespace EvbeVel
{
    /// <summary>
    /// Holds report state shared through the static Properties instance: a named value store and a
    /// list of callbacks that Update runs in the order they were registered. The nested Checker
    /// decides, once per process, whether the current menu is a voucher and then whether a table
    /// may be printed under per-unit licensing. Printing keeps a separate static name-to-string map
    /// whose keys ignore case and outer spaces.
    /// </summary>
    public class Report
    {
        private List<Action> _actionList = new List<Action>();
        private Dictionary<string, object> _dic = new Dictionary<string, object>();

        public static Report Properties = new Report();

        public void RegisterAction(Action action)
        {
            _actionList.Add(action);
        }

        public void Update()
        {
            foreach (Action action in _actionList)
                action.Invoke();
        }

        public object this[string name]
        {
            get { return GetValue(name); }
            set { SetValue(name, value); }
        }

        public object GetValue(string name)
        {
            // A missing name returns an empty string rather than null or an exception, so callers
            // cannot tell an unset key from one set to "".
            if (_dic.Any(x => x.Key == name))
                return _dic[name];
            else
                return "";
        }

        public void SetValue(string name, object value)
        {
            _dic[name] = value;
        }

        public class Auto
        {
            public static void PrintIt()
            {
               
            }
        }
        
        public class Checker
        {
            /// <summary>
            /// "#" marks "not looked up yet". After the first call the field holds the trimmed
            /// voucher code, or "" when no command row was found, and later calls reuse it without
            /// querying again.
            /// </summary>
            private static string ma_ct = "#";
            public static bool IsVoucher()
            {
                if (ma_ct != "#")
                    return ma_ct != "";
                else 
                {
                    ma_ct = "";
                    DataRow r = GarriLio.SysFunc.GetLocalCommandInfo(DalnoLio.StartupBase.Menu_Id);
                    if (r == null)
                        return false;
                    else
                        ma_ct = r["ma_ct"].ToString().Trim();

                    return ma_ct != "";
                }
            }

            public static bool IsValidUnit2Print(DataSet ds)
            {
                if (ds == null || ds.Tables.Count == 0)
                    return true;

                return IsValidUnit2Print(ds.Tables[0]);
            }

            public static bool IsValidUnit2Print(DataTable tbl)
            {
                // The data check only applies when the menu is a voucher and the licence is per
                // unit. In every other case printing is allowed.
                if (!IsVoucher() || !IsLicByUnit())
                    return true;

                if (tbl == null || tbl.Rows.Count == 0)
                    return true;

                if (!tbl.Columns.Contains("stt_rec") || !tbl.Columns.Contains("ma_dvcs"))
                    return true;

                string ma_dvcs = DalnoLio.StartupBase.SysObj.DvcsCode.Trim();
                // Reads through DefaultView, so any row filter on the view limits the rows
                // checked. Rows with a blank stt_rec are ignored. Any other row whose ma_dvcs
                // differs from the current unit code blocks printing.
                var issue = tbl.DefaultView.Cast<DataRowView>()
                    .Where(a => a["stt_rec"].ToString().Trim() != "")
                    .Any(x => x["ma_dvcs"].ToString().Trim() != ma_dvcs);

                if (issue)
                    return false;
                else
                    return true;
            }

            public static bool IsLicByUnit()
            {
                return DalnoLio.Sys.Reg.IsLicByUnit();
            }
        }

        public class Printing
        {
            private static Dictionary<string, string> list = new Dictionary<string, string>();
            public static string GetValue(string name)
            {
                if (string.IsNullOrEmpty(name))
                    return "";

                // Names are stored upper-cased and trimmed, so " abc" and "ABC" refer to the same
                // entry.
                name = name.Trim().ToUpper();
                if (list.ContainsKey(name))
                    return list[name];
                else
                    return "";
            }

            /// <summary>
            /// An empty or null name is ignored. An existing name is overwritten.
            /// </summary>
            public static void SetValue(string name, string value)
            {
                if (string.IsNullOrEmpty(name))
                    return;

                name = name.Trim().ToUpper();
                if (list.ContainsKey(name))
                    list[name] = value;
                else
                    list.Add(name, value);
            }
        }        
    }    
}
