/*
 * Static helpers for the report browse grids. They build WPF cell styles that look like links when
 * the M_DD_LINK_CK option is "1", and they route a clicked cell either to a voucher editor or to a
 * catalog module loaded by reflection. They also prepare browse windows: quick-report
 * registration, focus, maximizing and a period suffix on the title. DrillDown is the entry point.
 * It remaps the clicked field through the row's candrilldown text, then sends voucher-number
 * fields to DrillDownCodeBy or DrillDownVoucher and other fields to an stt_rec lookup or
 * DrillDownCode. Loaded catalog modules are cached in lstModule, keyed by the lower-case field
 * name. Options and field lists are kept in static fields after their first read. SetTitle writes
 * DKL_VIE and DKL_ENG, which InitQuickReportArgs later uses as filter-text defaults.
 */
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Smdmlog4;
using DalnoLio;
using static DalnoLio.Sys;
using ZalveMex;
using GarviDor;
using GarriLio.SM.FormBrowse;
using GarriLio.SM.SMFormMstInfo;
using EvbeVel;
using SysLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GarriLio
{
    public class BrowseHelper
    {
        /// <summary>
        /// Filter-condition text in two languages, written by SetTitle for each period type and
        /// cleared by its default branch. InitQuickReportArgs reads them when
        /// QuickReport.Properties has no Dkloc or Dkloc2 of its own.
        /// </summary>
        public static string DKL_VIE = "";
        public static string DKL_ENG = "";
        /// <summary>
        /// Splitting on ';' gives four prefix strings.
        /// </summary>
        internal static readonly string[] LST_START_WITH = "mã;tài khoản;số thẻ tài sản;tk".Split(';');
        /// <summary>
        /// Filled on the first get of LinkCellStyle and LinkVcCellStyle and then returned as is. A
        /// later change of DrillDownType therefore does not restyle cells that use them.
        /// </summary>
        private static Style _codecellstyle;
        private static Style _vccellstyle;
        /// <summary>
        /// Overwritten on every GetLinkPadCellStyle call, so it only ever holds the most recently
        /// built pad style.
        /// </summary>
        private static Style _padcellstyle;
        /// <summary>
        /// Null until the FieldVcno getter fills in its defaults or SetFieldVcno replaces the list.
        /// </summary>
        private static List<string> _fieldVcno;
        private static List<string> _fieldVcnoEx;
        /// <summary>
        /// Cache of reflection-loaded catalog modules, keyed by the lower-case field name.
        /// DrillDownCode and DrillDownCodeBy append to it. Nothing in this class removes entries,
        /// so each assembly is loaded once and its instance is reused.
        /// </summary>
        internal static List<Module> lstModule = new List<Module>();
        /// <summary>
        /// An empty string means "not read yet". The DrillDownType getter re-reads the option on
        /// every access for as long as the value stays empty.
        /// </summary>
        public static string _ddt = "";
        /// <summary>
        /// Same lazy pattern for M_BRW_MAXIMIZE: "" means the option has not been read yet.
        /// </summary>
        private static string _maxbrw = "";
        private static string _vgroup = "";
        /// <summary>
        /// The template's visual tree is a single TextBlock bound to the editor's Value through
        /// TemplatedParent. The returned Style is one shared instance, so every field that uses it
        /// shows the same link look.
        /// </summary>
        public static Style LinkCellStyle
        {
            get
            {
                if (_codecellstyle != null) return _codecellstyle;
                var contentTemplate = new ControlTemplate(typeof (XamTextEditor));
                var factory = new FrameworkElementFactory(typeof (TextBlock));
                factory.SetBinding(TextBlock.TextProperty,
                                   new BindingEx("Value") { RelativeSource = RelativeSource.TemplatedParent });
                contentTemplate.VisualTree = factory;

                _codecellstyle = new Style(typeof (XamTextEditor));
                _codecellstyle.Setters.Add(new Setter(Control.TemplateProperty, contentTemplate));

                // These setters run before the style is returned and before any cell applies it.
                // The template is therefore still unsealed and the factory can still be changed
                // after it was set as VisualTree.
                if (DrillDownType == "1")
                {
                    factory.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
                    factory.SetValue(TextBlock.ForegroundProperty, Brushes.Blue);
                    var trigger = new Trigger
                                      {
                                          Property = UIElement.IsMouseOverProperty,
                                          Value = true,
                                      };
                    trigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
                    _codecellstyle.Triggers.Add(trigger);
                }
                return _codecellstyle;
            }
        }
        /// <summary>
        /// Same construction as LinkCellStyle, but the value passes through TrimConverter and the
        /// editor is right-aligned, so padded voucher numbers line up on the right.
        /// </summary>
        public static Style LinkVcCellStyle
        {
            get
            {
                if (_vccellstyle != null) return _vccellstyle;
                var contentTemplate = new ControlTemplate(typeof(XamTextEditor));
                var factory = new FrameworkElementFactory(typeof(TextBlock));
                factory.SetBinding(
                    TextBlock.TextProperty,
                    new BindingEx("Value")
                    {
                        RelativeSource = RelativeSource.TemplatedParent,
                        Converter = new TrimConverter()
                    });

                contentTemplate.VisualTree = factory;

                _vccellstyle = new Style(typeof(XamTextEditor));
                _vccellstyle.Setters.Add(new Setter(Control.TemplateProperty, contentTemplate));
                // Right alignment is set on the editor itself, not on the inner TextBlock, so it
                // holds whether or not the link look is applied.
                _vccellstyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));

                if (DrillDownType == "1")
                {
                    factory.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
                    factory.SetValue(TextBlock.ForegroundProperty, Brushes.Blue);
                    var trigger = new Trigger
                    {
                        Property = UIElement.IsMouseOverProperty,
                        Value = true,
                    };
                    trigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
                    _vccellstyle.Triggers.Add(trigger);
                }

                return _vccellstyle;
            }
        }
        /// <summary>
        /// Builds a new style on every call. A horizontal StackPanel holds an optional leading
        /// TextBlock, bound to the record's DataContext through PaddingConverter with fieldname as
        /// its parameter, followed by the trimmed value. Only the exact empty string skips the
        /// padding block.
        /// </summary>
        public static Style GetLinkPadCellStyle(string fieldname)
        {
            var contentTemplate = new ControlTemplate(typeof(XamTextEditor));
            var factory = new FrameworkElementFactory(typeof (StackPanel));
            factory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var cell = new FrameworkElementFactory(typeof(TextBlock));
            cell.SetBinding(TextBlock.TextProperty,
                    new BindingEx("Value")
                    {
                        RelativeSource = RelativeSource.TemplatedParent,
                        Converter = new TrimConverter()
                    });

            // Children are appended after VisualTree is assigned. This still takes effect because
            // the factory is not sealed until the style is applied.
            contentTemplate.VisualTree = factory;
            if (fieldname != "")
            {
                var factory1 = new FrameworkElementFactory(typeof (TextBlock));
                factory1.SetBinding(TextBlock.TextProperty, new Binding("DataContext")
                    {
                        RelativeSource = RelativeSource.TemplatedParent,
                        Converter = new PaddingConverter(),
                        ConverterParameter = fieldname
                    });
                factory.AppendChild(factory1);
            }
            // The padding block is appended first, so its text appears to the left of the value.
            factory.AppendChild(cell);
            _padcellstyle = new Style(typeof(XamTextEditor));
            _padcellstyle.Setters.Add(new Setter(Control.TemplateProperty, contentTemplate));

            // Underline, blue colour and hand cursor go only on the value TextBlock; the padding
            // text keeps the default look.
            if (DrillDownType == "1")
            {
                cell.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
                cell.SetValue(TextBlock.ForegroundProperty, Brushes.Blue);
                var trigger = new Trigger
                {
                    Property = UIElement.IsMouseOverProperty,
                    Value = true,
                };
                trigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
                _padcellstyle.Triggers.Add(trigger);
            }
            return _padcellstyle;
        }
        /// <summary>
        /// Compares the full type name with four fixed names by exact string equality. For example,
        /// typeof(TextBox) gives "System.Windows.Controls.TextBox" and returns true, while a class
        /// derived from TextBox has a different name and returns false.
        /// </summary>
        public static bool IsDrilDownControl(Type type)
        {
            const string strdrill = "System.Windows.Controls.TextBoxView;System.Windows.Controls.TextBlock;System.Windows.Controls.TextBox;Infragistics.Windows.Editors.XamTextEditor";
            var drillCtrl = strdrill.Split(';');
            var stype = type.ToString();
            if (stype == drillCtrl[0]) return true;
            if (stype == drillCtrl[1]) return true;
            if (stype == drillCtrl[2]) return true;
            if (stype == drillCtrl[3]) return true;
            return false;
        }

        /// <summary>
        /// Default list of the eleven column names that count as voucher numbers. It is created on
        /// first access unless SetFieldVcno has already replaced it.
        /// </summary>
        internal static List<string> FieldVcno
        {
            get
            {
                if (_fieldVcno != null) return _fieldVcno;
                _fieldVcno = new List<string>();
                _fieldVcno.AddRange(new[] { "so_ct", "so_ct0", "so_ct1", "so_ct2", "so_ct_nhap", "so_ct_xuat", "so_ct_thu", "so_ct_chi", "so_ct_trim", "so_ct_goc", "so_hds" });
                return _fieldVcno;
            }
        }
        /// <summary>
        /// Replaces the whole list with the ';'-separated names. Null or empty input keeps the
        /// current list. Entries are not trimmed, so names must be passed with no spaces around ';'
        /// to match in IsVcNo.
        /// </summary>
        public static void SetFieldVcno(string fields)
        {
            if (string.IsNullOrEmpty(fields)) return;
            _fieldVcno = fields.Split(';').ToList();
        }
        /// <summary>
        /// Lazily created two-entry list, built the same way as FieldVcno but with no setter in
        /// this class.
        /// </summary>
        internal static List<string> FieldVcnoEx
        {
            get
            {
                if (_fieldVcnoEx != null) return _fieldVcnoEx;
                _fieldVcnoEx = new List<string>();
                _fieldVcnoEx.AddRange(new[] { "ma_hd", "ma_hdm" });
                return _fieldVcnoEx;
            }
        }
        /// <summary>
        /// Exact, case-sensitive match against the current FieldVcno list, so "SO_CT" is not
        /// treated as a voucher number.
        /// </summary>
        public static bool IsVcNo(string column)
        {
            return FieldVcno.Any(x => x == column);
        }


        /// <summary>
        /// The table needs three things: a ma_ct column; at least one FieldVcno column or a
        /// candrilldown column; and stt_rec or stt_rec_pn. For example, columns ma_ct, so_ct,
        /// stt_rec_pn give true, while ma_ct and stt_rec alone give false.
        /// </summary>
        public static bool CanDrillDown(DataTable tbl)
        {
            if (!tbl.Columns.Contains("ma_ct")) return false;
            if (!FieldVcno.Any(x => tbl.Columns.Contains(x)))
            {
                if (!tbl.Columns.Contains("candrilldown")) return false;
            }
            if (!tbl.Columns.Contains("stt_rec") && !tbl.Columns.Contains("stt_rec_pn")) return false;
            return true;
        }


        /// <summary>
        /// The work is queued at Background priority, so ActiveCell is read after pending input and
        /// layout have run, not at the moment of the call. DrillDownFunc.DrillDown is consulted
        /// first, and setting Handle on the args stops all further routing.
        /// </summary>
        public static void DrillDown(XamDataGrid browse)
        {
            browse.Dispatcher.BeginInvoke(new Action(() =>
            {
                var cell = browse.ActiveCell;
                if (cell == null) return;
                var record = cell.Record;
                // The filter row carries no data item, so clicking it does nothing.
                if (record is FilterRecord) return;

                var drillArg = new DrillDownArgs(record, cell.Field);
                DrillDownFunc.DrillDown(browse, drillArg);
                if (drillArg.Handle) return;

                // Items must be DataRowView. The following steps index row directly.
                var row = record.DataItem as DataRowView;
                string fieldname = cell.Field.Name;
                // candrilldown holds ';'-separated "target:source" pairs. The first pair whose
                // source equals the clicked field renames the field to its target. For example,
                // "stt_rec_goc:stt_rec;ma_ct_goc" turns a click on stt_rec into stt_rec_goc. The
                // entry without ':' has one part and is skipped.
                if (row.DataView.Table.Columns.Contains("candrilldown"))
                {
                    if (!string.IsNullOrEmpty(row["candrilldown"].ToString().Trim()))
                    {
                        //2   stt_rec_goc:stt_rec;ma_ct_goc  (nghiep vu khac)
                        var temp = row["candrilldown"].ToString().Trim().Split(';');
                        var line = temp.Where(x => x.Split(':').Length > 1 && x.Split(':')[1].Trim().Equals(fieldname)).FirstOrDefault();
                        if (!string.IsNullOrEmpty(line)) fieldname = line.Split(':')[0].Trim();
                    }
                }
                // This pass applies the mapping to the already renamed field. With "a:b;c:a", a
                // click on b becomes a on the first pass and c on this one.
                if (row.DataView.Table.Columns.Contains("candrilldown"))
                {
                    if (!string.IsNullOrEmpty(row["candrilldown"].ToString().Trim()))
                    {
                        //2   stt_rec_goc:stt_rec;ma_ct_goc  (nghiep vu khac)
                        var temp = row["candrilldown"].ToString().Trim().Split(';');
                        var line = temp.Where(x => x.Split(':').Length > 1 && x.Split(':')[1].Trim().Equals(fieldname)).FirstOrDefault();
                        if (!string.IsNullOrEmpty(line)) fieldname = line.Split(':')[0].Trim();
                    }
                }

                string stt_rec = "", ma_ct = "";

                if (row.Row.Table.Columns.Contains("ma_ct")) ma_ct = row["ma_ct"].ToString();


                // Voucher-number fields for CMO, DMO, HD0 and PN0 go to a catalog module keyed by
                // so_ct_ plus the lower-case ma_ct. Every other ma_ct opens the voucher editor
                // through DrillDownVoucher.
                if (IsVcNo(fieldname))
                {
                    switch (ma_ct)
                    {
                        case "CMO":
                        case "DMO":
                        case "HD0":
                        case "PN0":
                            if (!row.Row.Table.Columns.Contains("stt_rec")) return;
                            stt_rec = row["stt_rec"].ToString().Trim();

                            // Worked example: ma_ct "HD0" with stt_rec "X1" gives the key
                            // "so_ct_hd0" and the value "X1;B". PN0 appends ";A", and CMO and DMO
                            // pass stt_rec unchanged.
                            var fieldname1 = string.Format("so_ct_{0}", ma_ct.ToLower());
                            var value = stt_rec;
                            switch (ma_ct)
                            {
                                case "HD0":
                                    value = stt_rec + ";B";
                                    break;
                                case "PN0":
                                    value = stt_rec + ";A";
                                    break;
                            }
                            DrillDownCodeBy(fieldname1, value);
                            break;
                        default:
                            DrillDownVoucher(browse);
                            break;
                    }
                }
                else
                {
                    // ma_dvcs is filled only when the column exists. An empty value makes
                    // GetStt_Rec_By_Value search without a unit filter.
                    string ma_dvcs = "";
                    if (row != null && row.DataView.Table.Columns.Contains("ma_dvcs")) ma_dvcs = row["ma_dvcs"].ToString().Trim();
                    switch (fieldname)
                    {
                        // so_hdb searches under HDA, or under HD1 when the row's own ma_ct is HD4.
                        // The lookup may then replace ma_ct through ref with the ma_ct stored on
                        // the found voucher.
                        case "so_hdb":
                            ma_ct = "HDA";
                            if (row != null)
                            {
                                if (row.DataView.Table.Columns.Contains("ma_ct"))  
                                    if (row["ma_ct"].ToString() == "HD4") ma_ct = "HD1";
                            }
                            stt_rec = GetStt_Rec_By_Value(ref ma_ct, cell.Value.ToString(), ma_dvcs);
                            break;
                        case "so_lsx":
                            ma_ct = "LSX";
                            stt_rec = GetStt_Rec_By_Value(ref ma_ct, cell.Value.ToString(), ma_dvcs);
                            break;
                        // When the row itself already has this ma_ct, the lookup is skipped,
                        // stt_rec stays empty and nothing opens. The row must have ma_ct and ma_kh
                        // columns, because both are indexed directly.
                        case "ma_hdm":
                            ma_ct = "HDM";
                            if (row["ma_ct"].ToString() != ma_ct)
                                stt_rec = GetStt_Rec_By_Value_hdb_hdm(ref ma_ct, cell.Value.ToString(), ma_dvcs, row["ma_kh"].ToString());
                            break;
                        // Unlike ma_hdm, the _me variant always searches, and it matches on
                        // document number and unit only, not on customer.
                        case "ma_hdm_me":
                            ma_ct = "HDM";
                            stt_rec = GetStt_Rec_By_Value(ref ma_ct, cell.Value.ToString(), ma_dvcs);
                            break;
                        case "ma_hd":
                            ma_ct = "HDB";
                            if (row["ma_ct"].ToString() != ma_ct)
                                stt_rec = GetStt_Rec_By_Value_hdb_hdm(ref ma_ct, cell.Value.ToString(), ma_dvcs, row["ma_kh"].ToString());
                            break;
                        // The _me variant always searches, matching on both document number and
                        // ma_kh.
                        case "ma_hd_me":
                            ma_ct = "HDB";
                            stt_rec = GetStt_Rec_By_Value_hdb_hdm(ref ma_ct, cell.Value.ToString(), ma_dvcs, row["ma_kh"].ToString());
                            break;
                        // Any other field is treated as a catalog code. DrillDownCode runs and the
                        // method returns before the voucher-open step.
                        default:
                            DrillDownCode(browse);
                            return;
                    }
                    // ma_ct here is the value the lookup wrote back, so the editor opens with the
                    // voucher type actually found.
                    if (!string.IsNullOrEmpty(stt_rec)) SysFunc.EditVoucherFromBrowse(ma_ct, stt_rec, StartupBase.SysObj.M_ProcessName);
                }
            }), DispatcherPriority.Background);
        }
        private static string GetStt_Rec_By_Value_hdb_hdm(ref string ma_ct, string value, string ma_dvcs, string ma_kh)
        {
            var sqlcmd = "SELECT 'SELECT stt_rec, ma_ct FROM [' + m_phdbf + '] WHERE LTRIM(RTRIM(so_ct)) = @so_ct and LTRIM(RTRIM(ma_kh))= @ma_kh";
            sqlcmd += "' FROM dmct WHERE ma_ct = @ma_ct";
            var cmd = new SqlCommand { CommandText = sqlcmd };
            cmd.Parameters.AddWithValue("@so_ct", value.Trim());
            cmd.Parameters.AddWithValue("@ma_kh", ma_kh.Trim());
            cmd.Parameters.AddWithValue("@ma_ct", ma_ct);
            var result = Sql.ExcuteScalar(cmd);
            // No dmct row, or a NULL result from the concatenation, ends the search with an empty
            // stt_rec.
            if (result == null || result == DBNull.Value) return ("");
            // The same SqlCommand is reused, so @so_ct and @ma_kh remain bound when the generated
            // text runs.
            cmd.CommandText = result.ToString().Trim();
            if (cmd.CommandText == "") return ("");

            var ds = Sql.ExcuteReader(cmd);
            // Only the first returned row is used when several vouchers share the same number.
            if (ds.Tables[0].Rows.Count == 0) return ("");
            var row = ds.Tables[0].Rows[0];
            var stt_rec = row[0].ToString().Trim();
            var tmpma_ct = row[1].ToString().Trim();
            ma_ct = tmpma_ct;
            return (stt_rec);
        }
        private static string GetStt_Rec_By_Value(ref string ma_ct, string value, string ma_dvcs)
        {
            var sqlcmd = "SELECT 'SELECT stt_rec, ma_ct FROM [' + m_phdbf + '] WHERE LTRIM(RTRIM(so_ct)) = @so_ct";
            if (ma_dvcs != "") sqlcmd += " AND ma_dvcs = @ma_dvcs";
            sqlcmd += "' FROM dmct WHERE ma_ct = @ma_ct";
            var cmd = new SqlCommand { CommandText = sqlcmd };
            cmd.Parameters.AddWithValue("@so_ct", value.Trim());
            cmd.Parameters.AddWithValue("@ma_dvcs", ma_dvcs);
            cmd.Parameters.AddWithValue("@ma_ct", ma_ct);
            var result = Sql.ExcuteScalar(cmd);
            if (result == null || result == DBNull.Value) return ("");
            cmd.CommandText = result.ToString().Trim();
            if (cmd.CommandText == "") return ("");

            var ds = Sql.ExcuteReader(cmd);
            if (ds.Tables[0].Rows.Count == 0) return ("");
            var row = ds.Tables[0].Rows[0];
            var stt_rec = row[0].ToString().Trim();
            var tmpma_ct = row[1].ToString().Trim();
            ma_ct = tmpma_ct;
            return (stt_rec);
        }

        /// <summary>
        /// Uses the active cell's value. Without an active cell there is nothing to open.
        /// </summary>
        public static void DrillDownCode(XamDataGrid browse)
        {
            var cell = browse.ActiveCell;
            if (cell == null) return;
            DrillDownCode(browse, cell.Value);
        }
        /// <summary>
        /// Opens only for a BasicGridView whose AllowDrillDown is true and only for a non-blank
        /// value. The presenter can be null when the cell is not realized, and the next overload
        /// then returns.
        /// </summary>
        public static void DrillDownCode(XamDataGrid browse, object value)
        {
            if (!(browse is BasicGridView) || !(browse as BasicGridView).AllowDrillDown) return;
            var cell = browse.ActiveCell;
            if (cell == null) return;
            if (value.ToString().Trim() == "") return;
            var presenter = CellValuePresenter.FromCell(cell);
            DrillDownCode(browse, value, presenter);
        }
        /// <summary>
        /// Resolves the field through the row's candrilldown mapping (a single pass), finds or
        /// loads the catalog module for it, then builds the value to pass. A few keys are handled
        /// specially: ma_gd, ma_td4, tk_no/tk_co, type_link and masothue_drill.
        /// </summary>
        public static void DrillDownCode(XamDataGrid browse, object value, CellValuePresenter presenter)
        {
            if (!(browse is BasicGridView) || !(browse as BasicGridView).AllowDrillDown) return;
            if (presenter == null) return;
            if (value.ToString().Trim() == "") return;
            var field = presenter.Field.Name.Trim();

            var row = presenter.Record.DataItem as DataRowView;
            if (row != null && row.DataView.Table.Columns.Contains("candrilldown"))
            {
                if (!string.IsNullOrEmpty(row["candrilldown"].ToString().Trim()))
                {
                    //2   stt_rec_goc:stt_rec;ma_ct_goc  (nghiep vu khac)
                    var temp = row["candrilldown"].ToString().Trim().Split(';');
                    var line = temp.Where(x => x.Split(':').Length > 1 && x.Split(':')[1].Trim().Equals(field)).FirstOrDefault();
                    if (!string.IsNullOrEmpty(line)) field = line.Split(':')[0].Trim();
                }
            }
            // Exact type equality, so only plain XamTextEditor cells drill down; numeric, date and
            // combo editors do not.
            if (!presenter.Editor.GetType().Equals(typeof(XamTextEditor))) return;
            // The lookup key is the trimmed lower-case field name, matching how entries are
            // stored.
            var detail = lstModule.Where(p => p.key == field.Trim().ToLower()).ToArray();
            if (detail.Length == 0)
            {
                // These fifteen account columns collapse to "tk", so they share a single catalog
                // lookup and a single cached module.
                var strTkCuc = new List<string> { "tk_01", "tk_du_01", "tk_02", "tk_du_02", "tk_03", "tk_du_03", "tk_04", "tk_du_04", "tk_05", "tk_du_05", "tk_06", "tk_du_06", "tk_07", "tk_du_07", "tk_giam_tru" };
                if (strTkCuc.Any(x => x == field)) field = "tk";
                // Maps the column to its DmdmInfo row through CodeFields, ExtendFields and
                // ExceptionFields. With no row, nothing opens.
                var rowdmgd = GetDmDrillDown(field);
                if (rowdmgd == null) return;
                // Clone copies only the schema of DmdmInfo, and the found row's values are then
                // added to this separate table.
                DataTable tblCopy = StartupBase.SysObj.DmdmInfo.Clone();
                tblCopy.Rows.Add(rowdmgd.ItemArray);
                // f2 is split on ';' and used as assembly file name, type name and method name, in
                // that order. An empty first part loads nothing, detail stays empty and the method
                // ends without action.
                var fieldStr = rowdmgd["f2"].ToString().Split(';');
                if (!string.IsNullOrEmpty(fieldStr[0]))
                {
                    // SynchroFile is called with the assembly file name before the file is loaded
                    // from Env.AppPath.
                    StartupBase.SysObj.SynchroFile(".", fieldStr[0].Trim());
                    var refmodule = Assembly.LoadFile(Path.Combine(Env.AppPath, fieldStr[0]));
                    var t1 = refmodule.GetType(fieldStr[1]);
                    // The module is cached only when the method is found. The instance comes from
                    // the type's parameterless constructor.
                    var theMethod1 = t1.GetMethod(fieldStr[2]);
                    if (theMethod1 != null)
                    {
                        var obj = Activator.CreateInstance(t1);
                        var item = new Module { key = field.ToLower(), refmodule = refmodule, t = t1, theMethod = theMethod1, obj = obj };
                        lstModule.Add(item);
                    }
                }
                // Re-query after a possible load, so a load that failed or was skipped still ends
                // with detail empty.
                detail = lstModule.Where(p => p.key == field.Trim().ToLower()).ToArray();
            }
            if (detail.Length != 0)
            {
                // The record's own DataPresenter supplies the source, which must be a DataView;
                // otherwise nothing opens.
                var view = ((DataPresenterBase)((Record)presenter.Record).DataPresenter).DataSource as DataView;
                if (view == null) return;
                var r = presenter.Record;
                var row1 = r.DataItem as DataRowView;
                var datavalue = value.ToString().Trim();
                // For ma_gd whose module type name starts with SMDMGD (compared after ToUpper),
                // the value becomes "ma_ct;code". For example, ma_ct "A" and code "01" give
                // "A;01". Without a ma_ct column the drill-down stops.
                if (detail[0].key.Equals("ma_gd"))
                {
                    if (detail[0].obj.GetType().ToString().ToUpper().StartsWith("SMDMGD"))
                    {
                        // Doi voi muc nay key se tach theo dinh dang voi so 2 la ma nxt de tim kiem
                        // Giai thich nghiep vu nay chay nhu sau : neu su dung widget nxt thi value ve se la gia tri ma_gd co dinh dang chung voi nxt vd 01-02
                        // nhung khi max widget thi ko tach duoc key khi do key bang ma_ct 
                        // neu dmgd chua cot ma_ct thi day goi truong hop max widget khi do  ta nhan duoc value bang ma_gd
                        if (!view.Table.Columns.Contains("ma_ct")) return;
                        var ma_ct1 = row1["ma_ct"].ToString();
                        datavalue = string.Format("{0};{1}", ma_ct1, value.ToString().Trim());
                    }
                }
                // ma_td4 is passed as "ma_vv;code". For example, ma_vv "V1" and code "X" give
                // "V1;X". Without a ma_vv column the drill-down stops.
                if (detail[0].key.Equals("ma_td4"))
                {
                    if (!view.Table.Columns.Contains("ma_vv")) return;
                    var ma_vv = row1["ma_vv"].ToString();
                    datavalue = string.Format("{0};{1}", ma_vv, value.ToString().Trim());
                }
                // An account value of exactly "#" opens nothing for tk_no or tk_co.
                if (detail[0].key.Equals("tk_no") || detail[0].key.Equals("tk_co"))
                {
                    if (datavalue.Equals("#")) return;
                }
                // The row must have a link_tra_cuu cell. Its text is handed to Process.Start as it
                // stands.
                if (detail[0].key.Equals("type_link"))
                {
                    var open_link = ((presenter.Record as DataRecord).Cells["link_tra_cuu"].Value).ToString();
                    Process.Start(open_link);

                }
                else if (detail[0].key.Equals("masothue_drill"))
                {


                    // The mouse position is taken before the lookup so the dialog opens where the
                    // user clicked. The dialog is shown modally only when getInfoMST returns a
                    // result.
                    var position = SysFunc.GetMousePosition();

                    var rsl = SysFunc.getInfoMST(datavalue);
                    if (rsl != null)
                    {
                        var frmMSTInfo = new FrmMstInfo(position, datavalue, rsl);

                        frmMSTInfo.ShowDialog();
                    }
                }
                else
                {
                    // Every other module is called with ActionTask.Edit and the resolved value,
                    // with no check that it ran.
                    object[] args = { ActionTask.Edit, datavalue };
                    SysFunc.CallModule(detail[0], args);
                }
            }
        }
        /// <summary>
        /// Same resolve-and-cache path as DrillDownCode, without the grid, editor and candrilldown
        /// checks. DrillDown calls it with keys such as "so_ct_hd0" and values such as "X1;B".
        /// </summary>
        public static void DrillDownCodeBy(string fieldname, string value)
        {
            var detail = lstModule.Where(p => p.key == fieldname.Trim().ToLower()).ToArray();
            if (detail.Length == 0)
            {
                var rowdmgd = GetDmDrillDown(fieldname);
                if (rowdmgd == null) return;
                DataTable tblCopy = StartupBase.SysObj.DmdmInfo.Clone();
                tblCopy.Rows.Add(rowdmgd.ItemArray);
                var field = rowdmgd["f2"].ToString().Split(';');
                if (!string.IsNullOrEmpty(field[0]))
                {
                    StartupBase.SysObj.SynchroFile(".", field[0].Trim());
                    var refmodule = Assembly.LoadFile(Path.Combine(Env.AppPath, field[0]));
                    var t1 = refmodule.GetType(field[1]);
                    var theMethod1 = t1.GetMethod(field[2]);
                    // Here the instance is created and cached even if GetMethod returned null,
                    // unlike in DrillDownCode.
                    var obj = Activator.CreateInstance(t1);
                    var item = new Module { key = fieldname.ToLower(), refmodule = refmodule, t = t1, theMethod = theMethod1, obj = obj };
                    lstModule.Add(item);
                }
                detail = lstModule.Where(p => p.key == fieldname.Trim().ToLower()).ToArray();
            }
            if (detail.Length != 0)
            {
                // The value is trimmed before the call, so trailing spaces from stt_rec never
                // reach the module.
                var datavalue = value.ToString().Trim();
                object[] args = { ActionTask.Edit, datavalue };

                SysFunc.CallModule(detail[0], args);
            }
        }


        /// <summary>
        /// Opens the voucher editor for the active record. ma_ct and stt_rec come from the row,
        /// with overrides for so_ct_goc, purchase vouchers and so_hds.
        /// </summary>
        public static void DrillDownVoucher(XamDataGrid browse)
        {
            if (!(browse is BasicGridView) || !(browse as BasicGridView).AllowDrillDown) return;
            var cell = browse.ActiveCell;
            var record = browse.ActiveRecord as DataRecord;
            if (record == null || record.Index < 0) return;
            // When no cell is active but a record is, the so_ct cell is used, provided the first
            // field layout has that field.
            if (cell == null && record != null && browse.FieldLayouts[0].Fields.Any(x => x.Name == "so_ct")) cell = record.Cells["so_ct"];
            if (cell == null) return;
            var field = cell.Field.Name.Trim();
            if (cell.Value.ToString().Trim() == "") return;
            // Needs a DataView source that passes CanDrillDown, which guarantees a ma_ct column
            // for the read below.
            var view = ((Record)record).DataPresenter.DataSource as DataView;
            if (view == null) return;
            if (!CanDrillDown(view.Table)) return;
            var row = record.DataItem as DataRowView;
            var ma_ct = row["ma_ct"].ToString();
            // so_ct_goc switches to the source voucher's type when ma_ct_goc exists.
            if (field == "so_ct_goc")
            {
                if (view.Table.Columns.Contains("ma_ct_goc")) ma_ct = row["ma_ct_goc"].ToString().Trim();

            }
            var stt_rec = "";
            // Neu la chung tu mua hang, thi dung maso de tim
            if (view.Table.Columns.Contains("stt_rec_pn") && SysFunc.Ma_ct_pn.Any(x => x == ma_ct)) stt_rec = row["stt_rec_pn"].ToString().Trim();
            if (stt_rec == "")
            {
                if (!view.Table.Columns.Contains("stt_rec")) return;
                stt_rec = row["stt_rec"].ToString().Trim();
                // Source-voucher clicks take stt_rec_goc over stt_rec when that column exists.
                if (field == "so_ct_goc")
                {
                    if (view.Table.Columns.Contains("stt_rec_goc")) stt_rec = row["stt_rec_goc"].ToString().Trim();
                }
            }
            // Applied last, so a non-blank stt_rec_vc33 on so_hds overrides every earlier choice
            // and forces ma_ct to PN3.
            if (field == "so_hds" && view.Table.Columns.Contains("stt_rec_vc33") && !string.IsNullOrEmpty(row["stt_rec_vc33"].ToString().Trim()))
            {
                if (field == "so_hds") ma_ct = "PN3";
                stt_rec = row["stt_rec_vc33"].ToString().Trim();
            }
            if (stt_rec == "") return;
            SysFunc.EditVoucherFromBrowse(ma_ct, stt_rec, StartupBase.SysObj.M_ProcessName);
        }

        // cho browse xaml
        public static string DrillDownType
        {
            // While StartupBase.SysObj is null this returns "" and caches nothing. Link styles
            // built at that point therefore get no underline, and they keep that look because they
            // are cached.
            get
            {
                if (_ddt == "" && StartupBase.SysObj != null) _ddt = StartupBase.SysObj.GetOption("M_DD_LINK_CK").ToString().Trim();
                return _ddt;
            }
        }
        /// <summary>
        /// Kiểm tra có phóng to windows khi xem báo cáo
        /// </summary>
        private static bool IsMaxBrowser
        {
            // Only the value "1" maximizes. The option is read once, unless it is stored as empty.
            get { if (_maxbrw == "") _maxbrw = StartupBase.SysObj.GetOption("M_BRW_MAXIMIZE").ToString().Trim(); return _maxbrw == "1"; }
        }
        /// <summary>
        /// The order of the queued work matters. Background items run before ApplicationIdle, so
        /// registration, title and focus happen first, then the maximize, and the wait window
        /// closes last. The size is changed at once, before any queued work runs.
        /// </summary>
        public static void ShowBrowse(Window frm)
        {
            // Read immediately, so the menu id current at call time drives the title and the
            // report defaults.
            var row = SysFunc.GetLocalCommandInfo(StartupBase.Menu_Id);
            frm.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                Browse.Wait.Close();
            }));
            frm.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The handler captures frm and row. It hands the grid of whichever of the eight
                // listed browse form types frm is to the report args. A form of another type sets
                // no browser.
                QuickReport.Register(new QuickReportHandler((s, e) =>
                {
                    InitQuickReportArgs(e, row);
                    if (frm is GarriLio.SM.SMFormBrowse2.FrmBrowse2) e.SetBrowser((frm as GarriLio.SM.SMFormBrowse2.FrmBrowse2).oBrowse);
                    if (frm is GarriLio.SM.SMFormBrowse.FrmBrowse) e.SetBrowser((frm as GarriLio.SM.SMFormBrowse.FrmBrowse).oBrowse);
                    if (frm is GarriLio.SM.SMFormBrowse1.FrmBrowse1) e.SetBrowser((frm as GarriLio.SM.SMFormBrowse1.FrmBrowse1).oBrowse);
                    if (frm is GarriLio.SM.SMFormBrowse.FrmBrowse3) e.SetBrowser((frm as GarriLio.SM.SMFormBrowse.FrmBrowse3).oBrowse);
                    if (frm is GarriLio.SM.FormBrowseDynamic.FrmBrowse) e.SetBrowser((frm as GarriLio.SM.FormBrowseDynamic.FrmBrowse).oBrowse);
                    if (frm is GarriLio.SM.SMFormBrowseHDDT.FrmBrowseHDDT) e.SetBrowser((frm as GarriLio.SM.SMFormBrowseHDDT.FrmBrowseHDDT).oBrowse);
                    if (frm is GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2) e.SetBrowser((frm as GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2).oBrowse);
                    if (frm is GarriLio.SM.SMFrameBrowse.FrmFrame) e.SetBrowser((frm as GarriLio.SM.SMFrameBrowse.FrmFrame).oBrowse);
                }));

                try
                {
                    if (row != null)
                    {
                        // The title suffix is applied now and the same call is also registered
                        // through Report.Properties.RegisterAction.
                        if (row.Table.Columns.Contains("loai_title_bc"))
                        {
                            SetTitle((Form)frm, row["loai_title_bc"].ToString().Trim());
                            Report.Properties.RegisterAction(() => SetTitle((Form)frm, row["loai_title_bc"].ToString().Trim()));
                       }
                    }
                    // Only one of these type checks can match a given form. Any exception while
                    // setting the title or focus is swallowed.
                    if (frm is GarriLio.SM.SMFormBrowse2.FrmBrowse2) (frm as GarriLio.SM.SMFormBrowse2.FrmBrowse2).oBrowse.Focus();
                    if (frm is GarriLio.SM.SMFormBrowse.FrmBrowse) (frm as GarriLio.SM.SMFormBrowse.FrmBrowse).oBrowse.Focus();
                    if (frm is GarriLio.SM.SMFormBrowse1.FrmBrowse1) (frm as GarriLio.SM.SMFormBrowse1.FrmBrowse1).oBrowse.Focus();
                    if (frm is GarriLio.SM.SMFormBrowse.FrmBrowse3) (frm as GarriLio.SM.SMFormBrowse.FrmBrowse3).oBrowse.Focus();
                    if (frm is GarriLio.SM.FormBrowseDynamic.FrmBrowse) (frm as GarriLio.SM.FormBrowseDynamic.FrmBrowse).oBrowse.Focus();
                    if (frm is GarriLio.SM.SMFormBrowseHDDT.FrmBrowseHDDT) (frm as GarriLio.SM.SMFormBrowseHDDT.FrmBrowseHDDT).oBrowse.Focus();
                    if (frm is GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2) (frm as GarriLio.SM.SMFormBrowseHDDT2.FrmBrowseHDDT2).oBrowse.Focus();
                    if (frm is GarriLio.SM.SMFrameBrowse.FrmFrame) (frm as GarriLio.SM.SMFrameBrowse.FrmFrame).oBrowse.Focus();
                }
                catch (Exception) { }
            }));

            // The window-size changes below happen only when M_BRW_MAXIMIZE is "1".
            if (!IsMaxBrowser) return;
            frm.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                frm.WindowState = WindowState.Maximized;
            }));

            // Van cho phóng to nhưng kích thước cửa sổ thu nhỏ để xem báo cáo
            var dWidth = frm.Width;
            var dHeight = frm.Height;
            // The original size is saved before the window is stretched to the work area. Every
            // StateChanged puts the saved size back, so leaving the maximized state returns to the
            // designed size rather than to full screen.
            frm.Width = SystemParameters.WorkArea.Width;
            frm.Height = SystemParameters.WorkArea.Height;
            frm.StateChanged += (s, e) =>
            {
           
                frm.Width = dWidth;
                frm.Height = dHeight;
            };
        }

        /// <summary>
        /// Each title and filter line falls back in turn. The report's own property comes first;
        /// for the titles, the menu row's bar or bar2 follows; for the filter lines, the text
        /// SetTitle last wrote follows. Every value is upper-cased. r is indexed only when a title
        /// is empty.
        /// </summary>
        private static void InitQuickReportArgs(QuickReportArgs e, DataRow r)
        {
            var title = QuickReport.Properties["Title"].ToString().Trim();
            var title2 = QuickReport.Properties["Title2"].ToString().Trim();
            var dk = QuickReport.Properties["Dkloc"].ToString().Trim();
            var dk2 = QuickReport.Properties["Dkloc2"].ToString().Trim();
            var subtitle = QuickReport.Properties["SubTitle"].ToString().Trim();
            var subtitle2 = QuickReport.Properties["SubTitle2"].ToString().Trim();
            if (title == "") title = r["bar"].ToString().Trim();
            if (title2 == "") title2 = r["bar2"].ToString().Trim();
            if (dk == "") dk = DKL_VIE.Trim();
            if (dk2 == "") dk2 = DKL_ENG.Trim();

            e.SetValue("Title", title.ToUpper());
            e.SetValue("Title2", title2.ToUpper());
            e.SetValue("Dkloc", dk.ToUpper());
            e.SetValue("Dkloc2", dk2.ToUpper());
            e.SetValue("SubTitle", subtitle.ToUpper());
            e.SetValue("SubTitle2", subtitle2.ToUpper());
            // The negative-number style and every registered field format string are passed on, so
            // the quick report formats numbers like the grid.
            e.SetValue("M_KIEU_SO_AM", Option.M_KIEU_SO_AM);
            foreach (var item in FieldFormatString.GetAll())
                e.SetValue(item.Key, item.Value);
        }

        /// <summary>
        /// Đặt tiêu đề
        /// </summary>
        public static void SetTitle(Form win, string type)
        {
            // Type codes "1" to "10" each build a title suffix in the language given by
            // StartupBase.M_LAN and set both filter lines. For example, type "3" with M_THANG 3 in
            // English gives " (Month 3 Year N)". An unknown code clears the filter lines and
            // leaves the title alone.
            if (win == null) return;

            var ngayct1 = Report.Properties["M_NGAY_CT1"];
            var ngayct2 = Report.Properties["M_NGAY_CT2"];

            var title = "";
            switch (type)
            {
                case "1":
                    if (ngayct1 == null && ngayct2 == null) return;
                    if (string.IsNullOrEmpty(ngayct1.ToString()) && string.IsNullOrEmpty(ngayct2.ToString())) return;

                    // The dd/MM/yyyy pattern applies only when the property holds a formattable
                    // value such as DateTime. Other values are inserted by their ToString.
                    title = string.Format(" ({0:dd/MM/yyyy} - {1:dd/MM/yyyy})", ngayct1, ngayct2);
                    DKL_VIE = string.Format("Từ ngày: {0:dd/MM/yyyy} Đến ngày: {1:dd/MM/yyyy}", ngayct1, ngayct2);
                    DKL_ENG = string.Format("From date: {0:dd/MM/yyyy} To date: {1:dd/MM/yyyy}", ngayct1, ngayct2);
                    break;
                case "2":
                    // Type "2" needs only the end date; a missing or empty one leaves title and
                    // filters unchanged.
                    if (ngayct2 == null || string.IsNullOrEmpty(ngayct2.ToString())) return;
                    if (StartupBase.M_LAN == "V") title = string.Format(" (đến ngày {0:dd/MM/yyyy})", ngayct2);
                    else title = string.Format(" (to date {0:dd/MM/yyyy})", ngayct2);
                    DKL_VIE = string.Format("Đến ngày: {0:dd/MM/yyyy}", ngayct2);
                    DKL_ENG = string.Format("To date: {0:dd/MM/yyyy}", ngayct2);
                    break;
                case "3":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Tháng {0} năm {1})", Report.Properties["M_THANG"], Report.Properties["M_NAM"]);
                    else title = string.Format(" (Month {0} Year {1})", Report.Properties["M_THANG"], Report.Properties["M_NAM"]);
                    DKL_VIE = string.Format("Tháng: {0} Năm: {1}", Report.Properties["M_THANG"], Report.Properties["M_NAM"]);
                    DKL_ENG = string.Format("Month: {0} Year: {1}", Report.Properties["M_THANG"], Report.Properties["M_NAM"]);
                    break;
                case "4":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Từ tháng {0} đến tháng {1} năm {2})", Report.Properties["M_THANG1"], Report.Properties["M_THANG2"], Report.Properties["M_NAM"]);
                    else title = string.Format(" (From month {0} to month {1}, year {2})", Report.Properties["M_THANG1"], Report.Properties["M_THANG2"], Report.Properties["M_NAM"]);
                    DKL_VIE = string.Format("Từ tháng: {0} Đến tháng: {1} năm: {2}", Report.Properties["M_THANG1"], Report.Properties["M_THANG2"], Report.Properties["M_NAM"]);
                    DKL_ENG = string.Format("From month: {0} To month: {1}, year: {2}", Report.Properties["M_THANG1"], Report.Properties["M_THANG2"], Report.Properties["M_NAM"]);
                    break;
                case "5":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Từ tháng {0} năm {1} đến tháng {2} năm {3})", Report.Properties["M_THANG1"], Report.Properties["M_NAM1"],
                                                                                                                Report.Properties["M_THANG2"], Report.Properties["M_NAM2"]);
                    else title = string.Format(" (From month {0} year {1} to month {2} year {3})", Report.Properties["M_THANG1"], Report.Properties["M_NAM1"],
                                                                                                                    Report.Properties["M_THANG2"], Report.Properties["M_NAM2"]);
                    DKL_VIE = string.Format("Từ tháng: {0} năm: {1} Đến tháng: {2} năm: {3}", Report.Properties["M_THANG1"], Report.Properties["M_NAM1"],
                                                                                                                Report.Properties["M_THANG2"], Report.Properties["M_NAM2"]);
                    DKL_ENG = string.Format("From month: {0} year: {1} To month: {2} year: {3}", Report.Properties["M_THANG1"], Report.Properties["M_NAM1"],
                                                                                                                Report.Properties["M_THANG2"], Report.Properties["M_NAM2"]);
                    break;
                case "6":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Kỳ {0} năm {1})", Report.Properties["M_KY"], Report.Properties["M_NAM"]);
                    else title = string.Format(" (Period {0} year {1})", Report.Properties["M_KY"], Report.Properties["M_NAM"]);
                    DKL_VIE = string.Format("Kỳ: {0} năm: {1}", Report.Properties["M_KY"], Report.Properties["M_NAM"]);
                    DKL_ENG = string.Format("Period: {0} year: {1}", Report.Properties["M_KY"], Report.Properties["M_NAM"]);
                    break;
                case "7":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Từ kỳ {0} đến kỳ {1} năm {2})", Report.Properties["M_KY1"], Report.Properties["M_KY2"], Report.Properties["M_NAM"]);
                    else title = string.Format(" (From period {0} to period {1}, year {2})", Report.Properties["M_KY1"], Report.Properties["M_KY2"], Report.Properties["M_NAM"]);
                    DKL_VIE = string.Format("Từ kỳ: {0} đến kỳ: {1} năm: {2}", Report.Properties["M_KY1"], Report.Properties["M_KY2"], Report.Properties["M_NAM"]);
                    DKL_ENG = string.Format("From period: {0} to period: {1}, year: {2})", Report.Properties["M_KY1"], Report.Properties["M_KY2"], Report.Properties["M_NAM"]);
                    break;
                case "8":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Từ kỳ {0} năm {1} đến kỳ {2} năm {3})", Report.Properties["M_KY1"], Report.Properties["M_NAM1"],
                                                                                                                Report.Properties["M_KY2"], Report.Properties["M_NAM2"]);
                    else title = string.Format(" (From period {0} year {1} to period {2} year {3})", Report.Properties["M_KY1"], Report.Properties["M_NAM1"],
                                                                                                                    Report.Properties["M_KY2"], Report.Properties["M_NAM2"]);
                    DKL_VIE = string.Format("Từ kỳ: {0} năm: {1} đến kỳ: {2} năm: {3}", Report.Properties["M_KY1"], Report.Properties["M_NAM1"],
                                                                                                                Report.Properties["M_KY2"], Report.Properties["M_NAM2"]);
                    DKL_ENG = string.Format("From period: {0} year {1} to period: {2} year: {3}", Report.Properties["M_KY1"], Report.Properties["M_NAM1"],
                                                                                                                Report.Properties["M_KY2"], Report.Properties["M_NAM2"]);
                    break;
                case "9":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Quý {0} năm {1})", Report.Properties["M_QUY"], Report.Properties["M_NAM"]);
                    else title = string.Format(" (Quarter {0} Year {1})", Report.Properties["M_QUY"], Report.Properties["M_NAM"]);
                    DKL_VIE = string.Format("Quý: {0} năm: {1}", Report.Properties["M_QUY"], Report.Properties["M_NAM"]);
                    DKL_ENG = string.Format("Quarter: {0} Year: {1}", Report.Properties["M_QUY"], Report.Properties["M_NAM"]);
                    break;
                case "10":
                    if (StartupBase.M_LAN == "V") title = string.Format(" (Năm {0})", Report.Properties["M_NAM"]);
                    else title = string.Format(" (Year {0})", Report.Properties["M_NAM"]);
                    DKL_VIE = string.Format("Năm: {0}", Report.Properties["M_NAM"]);
                    DKL_ENG = string.Format("Year: {0}", Report.Properties["M_NAM"]);
                    break;
                // Clearing here stops InitQuickReportArgs from showing the filter text of an
                // earlier report.
                default:
                    DKL_VIE = "";
                    DKL_ENG = "";
                    return;
            }

            // Lần đầu tiên gọi báo cáo, lưu tiêu đè gốc
            var title1 = (string)Report.Properties["TITLE_" + win.LanguageID];
            // Two property keys keep repeated calls from stacking suffixes. TITLE_ plus LanguageID
            // holds the base title, and the NEW_VALUE key holds the last title written. If the
            // window title still equals the last written title, the stored base is reused. For
            // example, with base "R", the first call writes "R (Year 5)" and a later call writes
            // "R (Year 6)", not "R (Year 5) (Year 6)".
            if (string.IsNullOrEmpty(title1))
            {
                title1 = win.Title.Trim();
                Report.Properties["TITLE_" + win.LanguageID] = SysFunc.Cat_Dau(title1);
            }
            else
            {
                var newvalue = (string)Report.Properties["TITLE_" + win.LanguageID + "NEW_VALUE"];
                var CurValue = win.Title.Trim();
                // A window title that differs from the last written one was changed elsewhere, so
                // it becomes the new base.
                if (CurValue != newvalue) title1 = CurValue;
                Report.Properties["TITLE_" + win.LanguageID] = SysFunc.Cat_Dau(title1);
            }
            title1 += title;
            title1 = SysFunc.Cat_Dau(title1);
            Report.Properties["TITLE_" + win.LanguageID + "NEW_VALUE"] = title1;
            win.Title = title1;
        }

        public static void LoadedBrowse(XamDataGrid oBrowse)
        {
            // Skipped in the designer because SetVisibleGroup reads options from
            // StartupBase.SysObj.
            if (DesignerProperties.GetIsInDesignMode(oBrowse)) return;
            SetVisibleGroup(oBrowse);
        }
        private static void SetVisibleGroup(XamDataGrid oBrowse)
        {
            // Read once and then cached, unless stored as empty. Only "0" collapses the group-by
            // area; any other value leaves the grid as it is.
            if (_vgroup == "") _vgroup = StartupBase.SysObj.GetOption("M_VISIBLE_GROUP").ToString().Trim();
            if (_vgroup == "0") oBrowse.IsGroupByAreaExpanded = false;
        }

        private static Dictionary<string, string> _codefields;
        /// <summary>
        /// Loaded once from dmtcn as column_name to ma_dm, with both sides trimmed. A duplicate
        /// trimmed column_name makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, string> CodeFields
        {
            get
            {
                if (_codefields == null)
                {
                    _codefields = new Dictionary<string, string>();
                    var ds = Sql.ExcuteReader(new SqlCommand("SELECT * FROM dmtcn ORDER BY column_name"));
                    foreach (DataRow row in ds.Tables[0].Rows)
                        _codefields.Add(row["column_name"].ToString().Trim(), row["ma_dm"].ToString().Trim());
                }
                return _codefields;
            }
        }

        /// <summary>
        /// CT68: Cac truong khong phai dmdm nhung co chuoi tu 3 ky tu
        /// </summary>
        public static Dictionary<string, string> ExtendFields = new Dictionary<string, string>();

        /// <summary>
        /// CT68: Cac truong khong phai dmdm va khong phai 3 ky tu
        /// </summary>
        public static Dictionary<string, string> ExceptionFields = new Dictionary<string, string>();

        /// <summary>
        /// Kiem tra ten truong co phai dmdm de f2 khi f2 hien thanh cong
        /// </summary>
        public static bool IsCodeField(string field)
        {
            // ExceptionFields wins over CodeFields and ExtendFields. All matches are exact and
            // case-sensitive.
            if (ExceptionFields.Any(x => x.Key == field)) return false;
            if (CodeFields.Any(x => x.Key == field)) return true;
            return ExtendFields.Any(x => x.Key == field);
        }

        /// <summary>
        /// Ham get ra dmdm theo column
        /// </summary>
        private static DataRow GetDmDrillDown(string column)
        {
            // An ExtendFields entry overrides a CodeFields entry for the same column. An
            // ExceptionFields entry or an empty mapping returns null before DmdmInfo is searched.
            var text = "";
            var xx = CodeFields.FirstOrDefault(x => x.Key == column);
            if (!string.IsNullOrEmpty(xx.Value)) text = xx.Value;
            xx = ExtendFields.FirstOrDefault(x => x.Key == column);
            if (!string.IsNullOrEmpty(xx.Value)) text = xx.Value;
            if (ExceptionFields.Any(x => x.Key == column)) return null;
            else if (string.IsNullOrEmpty(text)) return null;
            else
            {
                // Returns the first DmdmInfo row whose ma_dm equals the mapped text, or null when
                // none matches.
                var rows = StartupBase.SysObj.DmdmInfo.Select("ma_dm = '" + text + "'");
                if (rows.Any()) return rows[0];
                else return null;
            }
        }

        /// <summary>
        /// Rows in the base currency (M_MA_NT0) get ma_nt, ty_gia and ty_giaf set to DBNull so
        /// those cells show blank. The loop walks tbl.DefaultView, so a filter on dv itself does
        /// not limit which rows change.
        /// </summary>
        internal static void UpdateVisibleMaNt0(DataView dv)
        {
            if (dv == null) return;
            var tbl = dv.Table;
            if (!tbl.Columns.Contains("ma_nt")) return;
            var existTyGia = tbl.Columns.Contains("ty_gia");
            var existTyGiaf = tbl.Columns.Contains("ty_giaf");
            foreach (DataRowView row in tbl.DefaultView)
            {
                if (row["ma_nt"].ToString() != StartupBase.M_MA_NT0) continue;
                if (existTyGia) row["ty_gia"] = DBNull.Value;
                if (existTyGiaf) row["ty_giaf"] = DBNull.Value;
                row["ma_nt"] = DBNull.Value;
            }
        }

        /// <summary>
        /// Walks up the visual tree and returns the first CellValuePresenter, which may be obj
        /// itself. It returns null at the root.
        /// </summary>
        public static DependencyObject FindAncestor(DependencyObject obj)
        {
            if (obj is CellValuePresenter) return (obj);
            var parentObject = VisualTreeHelper.GetParent(obj);
            if (parentObject == null) return null;
            return FindAncestor(parentObject);
        }

        /// <summary>
        /// Opens the change history for the frame's ma_dm. A missing frame or Listinfo does
        /// nothing, and any exception is swallowed.
        /// </summary>
        public static void ShowHistory(GarriLio.SM.FrameBrowse.FrameBrowse framebrowse)
        {
            try
            {
                if (framebrowse == null) return;
                if (framebrowse.Listinfo == null)
                    return;
                var ma_dm = framebrowse.Listinfo["ma_dm"].ToString(); 
                Dmlog.ShowBrowse(ma_dm);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The registration is loaded for the current unit code. Non-demo copies launch the module
        /// with the current menu id as the only argument. Demo copies get message -501 instead.
        /// </summary>
        public static void CallFeedback()
        {
            StartupBase.SysObj.SynchroFile(".", "TallaVia.exe");
            var regInfo = RegInfo.LoadReginfo(StartupBase.SysObj.DvcsCode.Trim());
            if (!regInfo.IsDemo)
            {
                string[] str = { StartupBase.Menu_Id };
                SysFunc.CallModule("TallaVia.exe", str, Env.AppPath, "SmProcess86");
            }
            else
                ExMessageBox.Show(-501, "Chương trình chưa được cấp bản quyền sử dụng!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Keeps the name before ':' in each entry. For example, "ma_kh:100;ten_kh:200" gives
        /// "ma_kh,ten_kh", and an empty input gives "".
        /// </summary>
        public static string GetFields(string fieldsbrowse)
        {
            var temp = fieldsbrowse.Split(';').Select(x => x.Split(':')[0]).ToArray(); ;
            var str = string.Join(",", temp);
            return (str);
        }

        /// <summary>
        /// Same split as GetFields, returned as an array: "a:1;b:2" gives ["a","b"].
        /// </summary>
        public static string[] GetFieldList(string fieldsbrowse)
        {
            var temp = fieldsbrowse.Split(';').Select(x => x.Split(':')[0]).ToArray();
            return temp;
        }

        /// <summary>
        /// Queued at Background so it runs after the grid has loaded its records. The status-bar
        /// count is updated even when there are no records.
        /// </summary>
        public static void SetActiveRecord(XamDataGrid grid)
        {
            if (grid == null) return;
            grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Hien thị số dòng trên status bar
                ShowRecordCount(grid.Parent as Grid, grid.DataSource as DataView);

                if (grid.Records.Count == 0) return;
                try
                {
                    grid.Focus();

                    var records = grid.Records.DataPresenter.GetRecordsInView(true);
                    if (records.Length == 0) return;

                    if (grid.ActiveRecord == null)
                    {
                        // A leading filter row is skipped. With only the filter row in view, no
                        // record is activated.
                        if (records[0] is FilterRecord)
                        {
                            if (records.Length == 1) return;
                            grid.ActiveRecord = records[1];
                        }
                        else
                            grid.ActiveRecord = records[0];
                    }
                    var activeRecord = grid.ActiveRecord as DataRecord;
                    if (activeRecord == null) return;
                    // Activating the first cell gives keyboard input a target right away.
                    if (activeRecord.Cells.Count > 0) grid.ActiveCell = activeRecord.Cells[0];
                }
                catch (Exception) { }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Only works in a Grid with at least two rows and a child named pnlStatus that is a
        /// StatusBar with at least one item. data.Count counts rows after the view's filter. Any
        /// failure, including no such child, is swallowed.
        /// </summary>
        internal static void ShowRecordCount(Grid grd, DataView data)
        {
            if (grd == null || data == null) return;
            try
            {
                if (grd.RowDefinitions.Count < 2) return;
                var stb = grd.Children.Cast<FrameworkElement>().FirstOrDefault(x => x != null && x.Name == "pnlStatus");
                var pnlStatus = stb as StatusBar;
                if (pnlStatus.Items.Count == 0) return;
                var pnlNewcheck = (StatusBarItem)pnlStatus.Items[0];
                if (StartupBase.IsVie) pnlNewcheck.Content = string.Format("Số dòng: {0}", data.Count);
                else pnlNewcheck.Content = string.Format("Row count: {0}", data.Count);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null for no grid, no active record, a non-data record or the filter row, so
        /// callers need only a null check.
        /// </summary>
        public static DataRecord GetActiveRecord(XamDataGrid grd)
        {
            if (grd == null) return null;
            var record = grd.ActiveRecord as DataRecord;
            if (record == null || record is FilterRecord) return null;
            return record;
        }
        /// <summary>
        /// Each ';'-separated value in ArrValue becomes one DataTrigger on ColumnTag of the row,
        /// read through the enclosing CellValuePresenter. For example, ColumnTag "loai" with
        /// ArrValue "1;3" colours rows whose loai is "1" or "3". The same triggers are added to
        /// every field of the first layout.
        /// </summary>
        public static void SetRowColorByTag(XamDataGrid grid, string ColumnTag, string ArrValue, Color color, bool IsBold)
        {
            var binding = new Binding("Record.DataItem[" + ColumnTag + "]") 
            { 
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(CellValuePresenter), 1) 
            };

            var setterFontColor = new Setter(Control.ForegroundProperty, new SolidColorBrush(color));
            var setterFontBold = new Setter(Control.FontWeightProperty, FontWeights.Bold);
            // A fully transparent border is added to every field, not only to matching rows.
            var setterNoStroke = new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)));

            var arrValue = ArrValue.Split(';');
            var trigger = new DataTrigger[arrValue.Length];
            for (var i = 0; i < arrValue.Length; i++)
            {
                trigger[i] = new DataTrigger();
                trigger[i].Binding = binding;
                trigger[i].Value = arrValue[i];
                trigger[i].Setters.Add(setterFontColor);
                if (IsBold) trigger[i].Setters.Add(setterFontBold);
            }
            try
            {
                if (grid.FieldLayouts.Count > 0)
                {
                    foreach (var field in grid.FieldLayouts[0].Fields)
                    {
                        var fieldName = field.Name;
                        // An existing EditorStyle is changed in place. If it is already sealed,
                        // the Add throws and the error is logged, so fields after it in the loop
                        // are left as they were.
                        if (field.Settings.EditorStyle == null) field.Settings.EditorStyle = new Style(typeof(XamTextEditor));
                        field.Settings.EditorStyle.Setters.Add(setterNoStroke);

                        for (var j = 0; j < arrValue.Length; j++) field.Settings.EditorStyle.Triggers.Add(trigger[j]);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
        /// <summary>
        /// When the decimal separator is not ".", ',' and '.' are swapped through a temporary "x".
        /// For example, "#,##0.00" becomes "#.##0,00". Null or empty input is returned unchanged.
        /// </summary>
        public static string GetExcelFormatString(string fieldformat)
        {
            // Neu la Vn thi chi null hoac da la , 
            if (string.IsNullOrEmpty(fieldformat) ||
                Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") return fieldformat;
            else return fieldformat.Replace(",", "x").Replace(".", ",").Replace("x", ".");
        }

        /// <summary>
        /// Drops entries whose name before ':' appears in notshowfields. For example, "a:1;b:2;c:3"
        /// with ["b"] gives "a:1;c:3".
        /// </summary>
        public static string RemoveFields(string fields, string[] notshowfields)
        {
            var temp = fields.Split(';');
            var str = string.Join(";", temp.Where(a => !notshowfields.Any(b => b == a.Split(':')[0])).ToArray());
            return str;
        }

    }
}
