/*
 * Builds a SQL-style filter from the words typed in txtValue and reloads the owner window's grid
 * with it. The fields searched come from the window's ListInfo, except that lookup type "2" swaps
 * them for a column named "search" when the table has one. Each typed word becomes a LIKE test. A
 * word must match within one field, and any one field may match. The result is combined with the
 * window's extra and default filters, and the first frame of rows is fetched into win.dt,
 * resetting the scrollbar and top row.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using static DalnoLio.Sys;
using GarriLio.SM.SMFrameBrowse;

namespace GarriLio.SM.FrameBrowse
{
    public partial class FrmSearch : Popup
    {
        public void ExecuteFilter()
        {
            var win = Father;
            // The flag stays true while the grid is rebuilt and is cleared only as the last step.
            win.isGridProcessKey = true;

            string fieldSearch = win.ListInfo["field_search"].ToString();
            if (Option.M_LOOKUP_TYPE.Equals("2")) {
                if (!string.IsNullOrEmpty(win.ListInfo["table_name"].ToString().Trim()))
                {
                    // Counts columns named "search" in the list's table; one or more makes that
                    // column the only search field.
                    SqlCommand sql = new SqlCommand("select count(1) from information_schema.columns where table_name like @table_name and column_name like 'search'");
                    sql.Parameters.AddWithValue("@table_name", win.ListInfo["table_name"].ToString().Trim());
                    int intCount = Convert.ToInt16(DalnoLio.Sql.ExcuteScalar(sql));
                    if(intCount >0) fieldSearch = "search";
                }
            }
            // Each ';'-separated field gets its own parenthesised group, and the groups are joined
            // with OR.
            string[] searchField = fieldSearch.Split(';');
            string filter = "";
            for (int i = 0; i < searchField.Count(); i++)
            {
                filter += i > 0 ? " OR " : "";
                filter += "(";
                // For fields "a;b", text "x y" and contains mode, the result is ((a like N'%x%')
                // and (a like N'%y%')) OR ((b like N'%x%') and (b like N'%y%')).
                string[] searchValue = txtValue.Text.Trim().Split(' ');
                for (int j = 0; j < searchValue.Length; j++)
                {
                    if (j > 0) filter += " and ";
                    if (DalnoLio.Sys.Option.M_LOOKUP_TYPE.Equals("1"))
                    {
                        if (win.ListInfo["lookup_pos"].ToString().Equals("1")) // bat dau voi tu khoa
                        {
                            // Matches the word at the start of the value or after a space inside
                            // it.
                            filter += "(" + searchField[i] + " like N'" + searchValue[j].Replace("'", "''") + "%'";
                            filter += " or " + searchField[i] + " like N'% " + searchValue[j].Replace("'", "''") + "%')";
                        }
                        else // chua
                        {
                            filter += "(" + searchField[i] + " like N'%" + searchValue[j].Replace("'", "''") + "%')";
                        }
                    }
                    else
                    {
                        if (win.ListInfo["lookup_pos"].ToString().Equals("1")) // bat dau voi tu khoa
                        {
                            // For lookup types other than "1", each word is first passed through
                            // SysFunc.Cat_Dau.
                            filter += "(" + searchField[i] + " like N'" + SysFunc.Cat_Dau(searchValue[j].Replace("'", "''")) + "%'";
                            filter += " or " + searchField[i] + " like N'% " + SysFunc.Cat_Dau(searchValue[j].Replace("'", "''")) + "%')";
                        }
                        else // chua
                            filter += "(" + searchField[i] + " like N'%" + SysFunc.Cat_Dau(searchValue[j].Replace("'", "''")) + "%')";
                    }
                }
                filter += ")";
            }
            // The list's own filter, when set, is ANDed around the whole search expression.
            if (!string.IsNullOrEmpty(win.ListInfo["filter"].ToString()))
                filter = "(" + win.ListInfo["filter"].ToString() + ") and (" + filter + ")";

            win.filter = filter;
            win.dt.Clear();
            // Clears the table and merges in rows 1 to nRow that match the default filter AND the
            // new filter.
            win.dt.Merge(win.FrameLoader.GetFrame(win.GetAdjFilter(win.defaultfilter + " AND " + filter), 1, win.nRow));
            // The scrollbar range is the row count for the new filter, and the view returns to the
            // top.
            win.Scr.Maximum = win.FrameLoader.GetRowCount();
            win.Scr.Value = 1;
            win.nTop = 0;
            win.isGridProcessKey = false;
        }
    }
}
