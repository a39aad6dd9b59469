using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using ZalveMex;
using ZalsaNex;

namespace GarriLio
{
    /// <summary>
    /// Shared helpers of the browse framework and the modules: browse strings
    /// ("field:width:h=Label:flags;..."), command rows and rights, module calls and rounding.
    /// </summary>
    public static class SysFunc
    {
        /// <summary>Voucher types whose browse rows open the receipt through stt_rec_pn.</summary>
        public static string[] Ma_ct_pn = new string[0];

        static readonly Dictionary<string, DataRow> localCommands = new Dictionary<string, DataRow>();

        // The column of the user row that lists the menus where the user may do a task.
        static readonly Dictionary<ActionTask, string> rightColumns = new Dictionary<ActionTask, string>
        {
            { ActionTask.View, "r_read" }, { ActionTask.Add, "r_add" }, { ActionTask.Copy, "r_add" }, { ActionTask.Edit, "r_edit" },
            { ActionTask.Change, "r_edit" }, { ActionTask.Delete, "r_del" }, { ActionTask.Print, "r_print" }
        };

        // Numeric flags of a browse item and the option that holds their display format.
        static readonly Dictionary<string, string> formatOptions = new Dictionary<string, string>
        {
            { "N", "M_IP_TIEN" }, { "N0", "M_IP_TIEN" }, { "N1", "M_IP_TIEN_NT" }, { "R", "M_IP_TY_GIA" },
            { "Q", "M_IP_SL" }, { "Q1", "M_IP_SL" }, { "P0", "M_IP_GIA" }, { "P1", "M_IP_GIA_NT" }
        };

        public static decimal Round(decimal value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        public static double Round(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        public static string Cat_Dau(string s)
        {
            return DalnoLio.ControlLib.ControlFunction.Cat_Dau(s);
        }

        public static DataRow GetCommandInfo(object menuId)
        {
            return StartupBase.GetCommandRow(Convert.ToString(menuId).Trim());
        }

        /// <summary>Like GetCommandInfo, kept in this process after the first read.</summary>
        public static DataRow GetLocalCommandInfo(string menuId)
        {
            DataRow row;
            if (!localCommands.TryGetValue(menuId ?? "", out row))
            {
                row = GetCommandInfo(menuId);
                if (row != null) localCommands[menuId ?? ""] = row;
            }
            return row;
        }

        /// <summary>
        /// The menu must be in the user's command list (it holds only the menus granted to him)
        /// and, for a task that has its own right, in that right's column of the user row: the
        /// menu ids, separated by commas or semicolons, where he may view, add (or copy), edit
        /// (or change the code), delete or print.
        /// </summary>
        public static bool CheckPermission(ActionTask task, string menuId)
        {
            if (GetCommandInfo(menuId) == null) return false;
            string column;
            if (!rightColumns.TryGetValue(task, out column)) return true;
            return StartupBase.SysObj.UserInfo.Rows[0][column].ToString().Split(',', ';').Any(x => x.Trim() == menuId.Trim());
        }

        /// <summary>A voucher type may be viewed when one of its commands (by their ma_ct) may.</summary>
        public static bool CheckCanView(string ma_ct)
        {
            var ct = (ma_ct ?? "").Trim().Replace("'", "''");
            return StartupBase.SysObj.CommandInfo.Select("ma_ct = '" + ct + "'").Any(x => CheckPermission(ActionTask.View, x["menu_id"].ToString()));
        }

        /// <summary>Runs a cached drill-down module method with the given arguments.</summary>
        public static void CallModule(Module module, object[] args)
        {
            module.theMethod.Invoke(module.obj, args);
        }

        /// <summary>
        /// module is "assembly[;type[;method]]" (dmdm f2/f3); without a type the assembly's StartUp
        /// class is used, without a method its Run.
        /// </summary>
        public static void CallModule(string module, object[] args)
        {
            var parts = module.Split(';').Select(x => x.Trim()).ToArray();
            var assembly = Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, parts[0]));
            var type = parts.Length > 1 && parts[1] != "" ? assembly.GetType(parts[1]) : assembly.GetTypes().First(x => x.Name == "StartUp");
            var method = type.GetMethod(parts.Length > 2 && parts[2] != "" ? parts[2] : "Run");
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), args);
        }

        /// <summary>
        /// Opens a module program of the application folder with its arguments, as the launcher
        /// does: a .NET module with StartUp.FastLoader goes to the running host that processType
        /// names (SmProcess, or SmProcess86 for the x86 commands) as "&lt;&lt;file|args|window|wait/&gt;",
        /// one character per message 0xA123, and the host calls FastLoader with the arguments split
        /// at ';'. Without that host window, or for any other program, the program is started.
        /// </summary>
        public static void CallModule(string program, string[] args, string appPath, string processType)
        {
            var file = Path.Combine(appPath, program.Split(';')[0].Trim());
            Type startUp = null;
            try { startUp = Assembly.Load(File.ReadAllBytes(file)).GetTypes().FirstOrDefault(x => x.Name == "StartUp"); }
            catch (BadImageFormatException) { }
            var host = FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, processType == "SmProcess86" ? StartupBase.GetMainTitle() : StartupBase.GetModuleTitle());
            if (startUp == null || startUp.GetMethod("FastLoader") == null || host == IntPtr.Zero)
            {
                Process.Start(file, string.Join(" ", args.Select(x => "\"" + x + "\"")));
                return;
            }
            var message = "<<" + file + "|" + string.Join(";", args) + "|" + Process.GetCurrentProcess().MainWindowHandle + "|" + StartupBase.SysObj.HandleWaiting + "/>";
            foreach (var c in message) SendMessage(host, 0xA123, IntPtr.Zero, new IntPtr(c));
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>Opens a voucher through the command whose ma_ct is the voucher type.</summary>
        public static void EditVoucherFromBrowse(string ma_ct, string stt_rec, string processName)
        {
            var commands = StartupBase.SysObj.CommandInfo;
            var row = commands.Select("ma_ct = '" + ma_ct.Trim().Replace("'", "''") + "'").FirstOrDefault();
            if (row == null) return;
            CallModule(row["procedure"].ToString(), new[] { row["menu_id"].ToString().Trim(), stt_rec }, Sys.Env.AppPath, processName);
        }

        /// <summary>The SQL field list of a browse string: "ma:80:h=Code;ten:200" gives "ma,ten".</summary>
        public static string GetFieldFromStrBrowse(string strBrowse)
        {
            return string.Join(",", strBrowse.Split(';').Select(x => x.Split(':')[0].Trim()).Where(x => x != ""));
        }

        /// <summary>Builds the grid's field layout from a browse string over the table's columns.</summary>
        public static FieldLayout CreateFieldLayout(DataPresenterBase grid, string strBrowse, DataTable dt)
        {
            return CreateFieldLayout(grid, strBrowse, dt, false);
        }

        /// <summary>
        /// Browse items give name, width, h=label and flags (IV hides the column, FL shows its fix
        /// button, numeric flags set the number format). With addOthers the table's columns that
        /// the string lacks are added collapsed, so their cells can still be read.
        /// </summary>
        public static FieldLayout CreateFieldLayout(DataPresenterBase grid, string strBrowse, DataTable dt, bool addOthers)
        {
            var layout = new FieldLayout();
            layout.Settings.AutoGenerateFields = false;
            foreach (var item in strBrowse.Split(';').Where(x => x.Trim() != ""))
            {
                var parts = item.Split(':');
                var field = new Field(parts[0].Trim()) { FixedButtonVisibility = Visibility.Collapsed };
                for (int i = 1; i < parts.Length; i++)
                {
                    var p = parts[i].Trim();
                    double width;
                    if (p.StartsWith("h=", StringComparison.OrdinalIgnoreCase)) field.Label = p.Substring(2);
                    else if (double.TryParse(p, out width)) field.Width = new FieldLength(width);
                    else if (p.Equals("IV", StringComparison.OrdinalIgnoreCase)) field.Visibility = Visibility.Collapsed;
                    else if (p.Equals("FL", StringComparison.OrdinalIgnoreCase)) field.FixedButtonVisibility = Visibility.Visible;
                    else if (formatOptions.ContainsKey(p.ToUpper()))
                    {
                        var format = StartupBase.SysObj.GetOption(formatOptions[p.ToUpper()]).ToString().Trim();
                        var style = new Style(typeof(Infragistics.Windows.Editors.XamNumericEditor));
                        style.Setters.Add(new Setter(Infragistics.Windows.Editors.XamMaskedEditor.FormatProperty, format));
                        field.Settings.EditorStyle = style;
                        FieldFormatString.Add(field.Name, p.ToUpper());
                    }
                }
                layout.Fields.Add(field);
            }
            if (dt != null && addOthers)
                foreach (DataColumn column in dt.Columns)
                    if (!layout.Fields.Any(x => x.Name.Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)))
                        layout.Fields.Add(new Field(column.ColumnName) { Visibility = Visibility.Collapsed, FixedButtonVisibility = Visibility.Collapsed });
            return layout;
        }

        /// <summary>
        /// Adds the totals and the sort that the browse items carry: S or AS sums the column,
        /// AVERAGE, MAX, MIN and COUNT give those totals, in the column's number format; ORDER
        /// sorts on the column and GROUP=n also groups by it, n being its place among the sorted
        /// columns. A column that has totals already gets none.
        /// </summary>
        public static void CreateSumFieldList(DataPresenterBase grid, string strBrowse)
        {
            if (grid.FieldLayouts.Count == 0 || string.IsNullOrEmpty(strBrowse)) return;
            var layout = grid.FieldLayouts[0];
            var calculators = new Dictionary<string, SummaryCalculator>
            {
                { "S", SummaryCalculator.Sum }, { "AS", SummaryCalculator.Sum }, { "AVERAGE", SummaryCalculator.Average },
                { "MAX", SummaryCalculator.Maximum }, { "MIN", SummaryCalculator.Minimum }, { "COUNT", SummaryCalculator.Count }
            };
            var sorted = new List<Tuple<int, FieldSortDescription>>();
            foreach (var item in strBrowse.Split(';'))
            {
                var parts = item.Split(':').Select(x => x.Trim().ToUpper()).ToArray();
                var name = item.Split(':')[0].Trim();
                if (!layout.Fields.Any(x => x.Name == name)) continue;
                var format = parts.Skip(1).FirstOrDefault(formatOptions.ContainsKey);
                if (!layout.SummaryDefinitions.Any(x => x.SourceFieldName == name))
                    foreach (var calculator in parts.Skip(1).Where(calculators.ContainsKey).Select(x => calculators[x]).Distinct())
                        layout.SummaryDefinitions.Add(new SummaryDefinition { SourceFieldName = name, Calculator = calculator,
                            StringFormat = "{0:" + (format == null ? "" : StartupBase.SysObj.GetOption(formatOptions[format]).ToString().Trim()) + "}" });
                var group = parts.FirstOrDefault(x => x.StartsWith("GROUP="));
                if (parts.Contains("ORDER") && !layout.SortedFields.Any(x => x.FieldName == name))
                    sorted.Add(Tuple.Create(group == null ? int.MaxValue : int.Parse(group.Substring(6)), new FieldSortDescription(name, ListSortDirection.Ascending, group != null)));
            }
            foreach (var sort in sorted.OrderBy(x => x.Item1)) layout.SortedFields.Add(sort.Item2);
        }

        /// <summary>
        /// The browse string as the grid now shows it: items in the grid's column order, with the
        /// current widths and labels. Items the grid lacks keep their text at the end.
        /// </summary>
        public static string GenerateStringBrowse(DataPresenterBase grid, string strBrowse)
        {
            var items = strBrowse.Split(';').Where(x => x.Trim() != "").ToList();
            if (grid.FieldLayouts.Count == 0) return strBrowse;
            var fields = grid.FieldLayouts[0].Fields;
            var result = new List<string>();
            foreach (var field in fields.Where(x => x.Visibility == Visibility.Visible))
            {
                var item = items.FirstOrDefault(x => x.Split(':')[0].Trim() == field.Name);
                if (item == null) continue;
                items.Remove(item);
                var parts = item.Split(':').ToList();
                double width;
                int w = parts.FindIndex(x => double.TryParse(x, out width));
                var widthText = Round(field.CellWidthResolved, 0).ToString();
                if (w > 0) parts[w] = widthText; else parts.Insert(1, widthText);
                int h = parts.FindIndex(x => x.StartsWith("h=", StringComparison.OrdinalIgnoreCase));
                if (h > 0) parts[h] = parts[h].Substring(0, 2) + field.Label;
                result.Add(string.Join(":", parts));
            }
            result.AddRange(items);
            return string.Join(";", result);
        }

        /// <summary>Puts the group-by columns first in the sort order, as they are grouped.</summary>
        public static void SortGroupDataGrid(DataPresenterBase grid)
        {
            foreach (var layout in grid.FieldLayouts)
            {
                var sorted = layout.SortedFields.OrderBy(x => x.IsGroupBy ? 0 : 1).ToList();
                layout.SortedFields.Clear();
                foreach (var s in sorted) layout.SortedFields.Add(s);
            }
        }

        /// <summary>
        /// Narrows the target's table to the rows that the source's table of the same name holds
        /// (compared on the columns both have), keeping the target's view sort.
        /// </summary>
        public static void DSCopyWithFilter(DataSet source, ref DataSet target, string table)
        {
            DataTable src = source.Tables[table], dst = target.Tables[table];
            var cols = dst.Columns.Cast<DataColumn>().Where(c => src.Columns.Contains(c.ColumnName)).Select(c => c.ColumnName).ToArray();
            Func<DataRow, string> key = r => string.Join("\u0001", cols.Select(c => r[c].ToString()));
            var keep = new HashSet<string>(src.Rows.Cast<DataRow>().Select(key));
            foreach (var r in dst.Rows.Cast<DataRow>().Where(r => !keep.Contains(key(r))).ToList()) dst.Rows.Remove(r);
        }

        public static void DSCopyWithFilter(DataSet source, ref DataSet target, int table)
        {
            DSCopyWithFilter(source, ref target, source.Tables[table].TableName);
        }

        /// <summary>Fills the "search" column with the unaccented text of the catalog's search fields.</summary>
        public static void SetStrSearch(string tableName, ref DataTable table)
        {
            if (!table.Columns.Contains("search")) return;
            var row = DataLoader.GetSqlFieldValue("dmdm", "ma_dm", tableName);
            if (row == null) return;
            var columns = table.Columns;
            var fields = row["field_search"].ToString().Split(';').Select(x => x.Trim()).Where(x => x != "" && columns.Contains(x)).ToArray();
            var rows = table.Rows;
            foreach (DataRow r in rows)
                r["search"] = Cat_Dau(string.Join(" ", fields.Select(x => r[x].ToString().Trim())));
        }

        /// <summary>The characters of a code that a code may not hold (all but letters, digits and _-./), "" when none.</summary>
        public static string CheckInValidCode(string code)
        {
            return new string(code.Where(c => !char.IsLetterOrDigit(c) && "_-./".IndexOf(c) < 0).Distinct().ToArray());
        }

        /// <summary>
        /// The browse settings row (sp_post, ...) of a voucher type under a menu in a language, as
        /// sv_GetStringBrowse gives it; null when there is none.
        /// </summary>
        public static DataRow GetStringBrowse(string ma_ct, string menuId, string language)
        {
            var cmd = new SqlCommand("exec sv_GetStringBrowse @ma_ct, @menu_id, @lan");
            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct.Trim();
            cmd.Parameters.Add("@menu_id", SqlDbType.VarChar).Value = menuId.Trim();
            cmd.Parameters.Add("@lan", SqlDbType.VarChar).Value = language;
            return Sql.ExcuteReader(cmd).Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
        }

        public static T FindChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            return DalnoLio.Form.FindChild<T>(parent, name);
        }

        /// <summary>The mouse position on the screen, in device-independent units of the main window.</summary>
        public static Point GetMousePosition()
        {
            var window = Application.Current != null ? Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) : null;
            return window == null ? new Point() : window.PointToScreen(Mouse.GetPosition(window));
        }

        /// <summary>The tax-office information of a tax code (key/value rows), or null.</summary>
        public static DataTable getInfoMST(string mst)
        {
            return Sys.Func.GetMstInfo(mst);
        }
    }
}
