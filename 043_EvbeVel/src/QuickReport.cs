/*
 * Plugs a quick report into the report list and print path through handlers that fill a
 * QuickReportArgs, of which only the first registered one is ever run. AddQuickReport appends four
 * quick-report rows to a report list table, GenReport runs the handler and builds the report from
 * one or two grids, and SwitchDataSet later replaces the print data set with the grid's rows plus
 * a tbInfo row built from the same args. GenReport stores its args in the static args list, and
 * SwitchDataSet reshapes data only once that list holds an entry.
 */
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using GarriLio;
using GarriLio.SM.SMFrameBrowse;
using SmQuickReport;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;

namespace EvbeVel
{
    public class QuickReport
    {
        /// <summary>
        /// Handlers in registration order; GenReport and AddQuickReport only ever call list[0].
        /// </summary>
        static List<QuickReportHandler> list = new List<QuickReportHandler>();
        /// <summary>
        /// Holds at most one QuickReportArgs, replaced by each GenReport call that gets past its
        /// first check; SwitchDataSet reads it.
        /// </summary>
        static List<QuickReportArgs> args = new List<QuickReportArgs>();

        /// <summary>
        /// Kiểm tra có Report Quick tùy biến
        /// </summary>
        public static bool IsSmQuickReport(string filename)
        {
            try
            {
                // A name containing '|' is rejected; otherwise only the file name part is tested
                // for the prefix, so SmQuickReport_1 also matches. A null name throws and ends in
                // false.
                string[] arr = filename.Split(new char[] { '|' }).ToArray();
                if (arr.Length > 1) return false;
                if (System.IO.Path.GetFileName(filename).StartsWith("SmQuickReport"))
                    return true;
            }
            catch (Exception)
            {

            }
            return false;
        }

        public static Report Properties = new Report();
        /// <summary>
        /// Any value other than "1" stops Register and AddQuickReport, while handlers already
        /// registered stay in the list.
        /// </summary>
        private static string _Quick_Report = "1";
        public static string M_Quick_Report
        {
            get
            {
                return _Quick_Report;
            }
            set
            {
                _Quick_Report = value;
            }
        }

        /// <summary>
        /// Kiểm tra có sự kiên tùy biến report quick hay không
        /// </summary>
        public static bool IsExist()
        {
            return list.Any();
        }

        public static void Register(QuickReportHandler action)
        {
            if (M_Quick_Report != "1") return;
            // Equal delegates are stored once.
            if (list.Any(x => x == action)) return;
            list.Add(action);
        }

        public static void UnRegister(QuickReportHandler action)
        {
            if (!list.Any(x => x == action)) return;
            list.Remove(action);
        }


        public static void GenReport(string filename)
        {
            // Needs a handler and a quick report file name; otherwise the stored args keep their
            // previous content.
            if (!(list.Any() && IsSmQuickReport(filename))) return;
            QuickReportArgs args = new QuickReportArgs();
            QuickReportHandler run = list[0];
            // The handler fills args in place, including Browses; the sender is passed as null.
            run(null, args);
            QuickReport.args.Clear();
            QuickReport.args.Add(args);
            // No grid means no report; with one grid a single-grid report is made, with two or
            // more only the first two are used.
            if (args.Browses.Count < 1) return;
            if (args.Browses.Count < 2)
                ReporGenerator.Create(filename, args.Browses[0], args);
            else
                ReporGenerator.Create(filename, args.Browses[0], args.Browses[1], args);

        }

        public static DataSet SwitchDataSet(string filename, DataSet ds, string title)
        {
            try
            {
                // Returns ds unchanged unless GenReport has stored args and the file is a quick
                // report.
                if (!(QuickReport.args.Any() && IsSmQuickReport(filename))) return ds;
                DataTable dt = null;
                QuickReportArgs args = QuickReport.args[0];
                XamDataGrid browse = args.Browses[0];
                DataView view = browse.DataSource as DataView;
                Window wd = Window.GetWindow(browse);
                // Inside an FrmFrame window the data comes from ds itself; elsewhere it is rebuilt
                // from the grid.
                if (wd is FrmFrame && ds.Tables.Count != 0)
                {
                    if (ds.Tables.Count == 1)
                        dt = ds.Tables[0];
                    else
                    {
                        // With several tables, a first table whose name contains INFO is passed
                        // over and the second one is taken as data.
                        if (ds.Tables.Count > 1 && ds.Tables[0].TableName.ToUpper().Contains("INFO"))
                            dt = ds.Tables[1];
                        else
                            dt = ds.Tables[0];
                    }
                    // A DataTable can belong to only one DataSet, so it is detached from ds before
                    // being added to newDs.
                    ds.Tables.Remove(dt);
                }
                else
                {
                    // Only records passing the grid's own filters are copied; CopyToDataTable
                    // throws on an empty sequence, hence the schema-only clone.
                    DataRow[] filTable = browse.RecordManager.GetFilteredInDataRecords().Select(x => (x.DataItem as DataRowView).Row).ToArray();
                    if (filTable.Length == 0)
                        dt = view.Table.Clone();
                    else
                        dt = filTable.CopyToDataTable();
                    // The view's RowFilter is applied on top of the grid filter by materializing
                    // the default view.
                    if (!string.IsNullOrEmpty(view.RowFilter))
                    {
                        dt.DefaultView.RowFilter = view.RowFilter;
                        dt = dt.DefaultView.ToTable();
                    }
                    // HR fields from args that exist as string columns have leading spaces trimmed
                    // in every row.
                    var fieldHR = args.GetHRFields().Where(x => dt.Columns.Contains(x)).Where(a => dt.Columns[a].DataType == typeof(string)).ToArray();
                    if (dt.Rows.Count > 0)
                    {
                        foreach (var c in fieldHR)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                row[c] = row[c].ToString().TrimStart();
                            }
                        }
                    }
                    // Grid sort fields take precedence over the view's Sort string: ngay_ct
                    // ascending and so_ct descending give "ngay_ct, so_ct DESC". The sort is set
                    // on dt.DefaultView only.
                    if (!string.IsNullOrEmpty(view.Sort) || browse.FieldLayouts[0].SortedFields.Any())
                    {
                        string sortExt = view.Sort;
                        if (browse.FieldLayouts[0].SortedFields.Any())
                        {
                            var arr = browse.FieldLayouts[0].SortedFields.Select(x =>
                            {
                                if (x.Direction == System.ComponentModel.ListSortDirection.Ascending)
                                    return x.FieldName;
                                else
                                    return x.FieldName + " DESC";
                            }).ToArray();
                            sortExt = string.Join(", ", arr);
                        }
                        dt.DefaultView.Sort = sortExt;
                    }
                    // CopyToDataTable and ToTable create new tables, so the source table's name is
                    // copied back.
                    dt.TableName = view.Table.TableName;
                }
                var newDs = new DataSet();
                var dtInfo = new DataTable("tbInfo");
                // Each args entry becomes a column defaulting to its value, so the single new row
                // carries all of them; Title and Title2 take the uppercased title parameter
                // instead.
                foreach (KeyValuePair<string, object> item in args)
                {
                    var datacol = new DataColumn(item.Key);
                    if (datacol.ColumnName.Equals("Title") || datacol.ColumnName.Equals("Title2"))
                        datacol.DefaultValue = title.ToUpper();
                    else
                        datacol.DefaultValue = item.Value;
                    dtInfo.Columns.Add(datacol);
                }
                dtInfo.Rows.Add(dtInfo.NewRow());
                newDs.Tables.Add(dtInfo);
                // The result holds tbInfo first and the data table second.
                newDs.Tables.Add(dt);
                return newDs;
            }
            catch (Exception)
            {

            }
            // Any exception returns the original data set.
            return ds;
        }

        /// <summary>
        /// Appends the quick report in four variants, one per mau and lan combination, all with id
        /// -999 and ma_file QUICKREPORT. dt needs every column set below; exceptions are swallowed,
        /// and rows added before one stay.
        /// </summary>
        public static void AddQuickReport(DataTable dt, string ma_file)
        {
            try
            {
                if (!list.Any()) return;
                if (M_Quick_Report != "1") return;
                QuickReportArgs args = new QuickReportArgs();
                QuickReportHandler run = list[0];
                run(null, args);
                DataRow newRow = dt.NewRow();
                if (dt.Rows.Count == 0) newRow["default"] = 1;
                newRow["id"] = -999;
                newRow["stt"] = 999;
                newRow["ma_file"] = "QUICKREPORT";
                newRow["nhom_bc"] = "";
                // These report codes get the SmQuickReport_1 file name, all others SmQuickReport.
                List<string> lisReport = new List<string>() { "GLBK2", "GLTH2TK", "GLCD3", "CAKUTV", "COHDBK1", "COHDTH1" };
                if (lisReport.Any(x => x == ma_file))
                {
                    newRow["report"] = "SmQuickReport_1";
                }
                else newRow["report"] = "SmQuickReport";
                newRow["caption"] = "Báo cáo nhanh";
                newRow["caption2"] = "Quick report";
                newRow["status"] = "1";
                newRow["hidden"] = 9;
                newRow["default"] = 0;
                newRow["so_lien"] = 1;
                newRow["pre_show"] = 0;
                newRow["is_hddt"] = 0;
                newRow["subreport"] = "";
                newRow["refreport"] = "";
                newRow["mau_ttqd"] = "";
                newRow["tt68"] = "";
                // Titles are indexed [mau, lan] with an empty nhom_bc; a missing cell falls back
                // to the handler's Title for the Việt column and Title2 for the Anh column.
                string[,] title = GetListTitleQuicReport(ma_file, "");
                if (string.IsNullOrEmpty(title[0, 0])) title[0, 0] = args["Title"].ToString();
                if (string.IsNullOrEmpty(title[1, 0])) title[1, 0] = args["Title"].ToString();
                if (string.IsNullOrEmpty(title[0, 1])) title[0, 1] = args["Title2"].ToString();
                if (string.IsNullOrEmpty(title[1, 1])) title[1, 1] = args["Title2"].ToString();
                newRow["title"] = title[0, 0];
                newRow["mau"] = "VND";
                newRow["lan"] = "Việt";
                // ItemArray copies the values, so one template row serves all four adds with only
                // title, mau and lan changed in between.
                dt.Rows.Add(newRow.ItemArray);
                newRow["title"] = title[0, 1];
                newRow["mau"] = "VND";
                newRow["lan"] = "Anh";
                dt.Rows.Add(newRow.ItemArray);
                newRow["title"] = title[1, 0];
                newRow["mau"] = "Ngoại tệ";
                newRow["lan"] = "Việt";
                dt.Rows.Add(newRow.ItemArray);
                newRow["title"] = title[1, 1];
                newRow["mau"] = "Ngoại tệ";
                newRow["lan"] = "Anh";
                dt.Rows.Add(newRow.ItemArray);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Builds a 2x2 title grid indexed [mau, lan]. Values are clamped into 0..1, so mau 5 lands
        /// in row 1 and -2 in row 0; later rows for the same cell overwrite earlier ones, and cells
        /// without a row stay null.
        /// </summary>
        public static string[,] GetListTitleQuicReport(string ma_file, string nhom_bc)
        {
            SqlCommand sqlcommand = new SqlCommand("SELECT * FROM dmquickreport WHERE ma_file = @ma_file AND nhom_bc = @nhom_bc;");
            sqlcommand.Parameters.Add("@ma_file ", SqlDbType.NVarChar).Value = ma_file;
            sqlcommand.Parameters.Add("@nhom_bc ", SqlDbType.VarChar).Value = nhom_bc;
            DataTable dt_res = DalnoLio.Sql.ExcuteReader(sqlcommand).Tables[0];
            string[,] res = new string[2, 2];
            foreach (DataRow item in dt_res.Rows)
            {
                int mau = DalnoLio.Sys.Data.ToInt(item["mau"]);
                int lan = DalnoLio.Sys.Data.ToInt(item["lan"]);
                if (mau < 0) mau = 0;
                if (mau > 1) mau = 1;
                if (lan < 0) lan = 0;
                if (lan > 1) lan = 1;
                res[mau, lan] = item["title"].ToString();
            }
            return res;
        }
    }
}
