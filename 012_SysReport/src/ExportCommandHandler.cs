/*
 * Exports a report to PDF, HTML, MHT, RTF, XLS or XLSX as a print-preview command handler.
 * HandleCommand asks the user for a path and passes it to Export. Export builds a fresh copy of
 * the report from its layout file and the same DataSet, copies parameter values, script references
 * and control visibility by name from the previewed report, and snaps each band's controls to a
 * row grid built by RowGrid and applied by ArrangeControls. It then renders the copy, lets
 * BrickSizeAdjuster widen its pages, and writes the file. Visibility must be collected before it
 * is restored, and arranging must finish before CreateDocument so the rendered pages reflect it.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Native;
using DevExpress.XtraReports.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace SysReport
{
    public partial class ExportCommandHandler : ICommandHandler
    {
        string title = "";
        /// <summary>
        /// The previewed report supplies the parameter values, script references and visibility; it
        /// is read here and never changed or exported.
        /// </summary>
        XtraReport report = null;
        /// <summary>
        /// Bound to the exported copy and to every replacement subreport source created in
        /// RestoreVisibility.
        /// </summary>
        DataSet data = null;
        /// <summary>
        /// Layout file loaded into the copy by Export.
        /// </summary>
        string fileName = "";
        /// <summary>
        /// Set only by the second constructor; while it is non-null, CanHandleCommand declines
        /// every command, so such a handler never exports.
        /// </summary>
        Band bandDetails = null;
        public ExportCommandHandler(string _title, XtraReport _report, DataSet ds, string _filename)
        {
            title = _title;
            report = _report;
            data = ds;
            fileName = _filename;
        }

        public ExportCommandHandler(string _title, XtraReport _report, DataSet ds, string _filename, Band detail)
        {
            title = _title;
            report = _report;
            data = ds;
            fileName = _filename;
            bandDetails = detail;
        }

        #region Encrypt
        static readonly string[] arUnit = {"",
                                    "\x61\x6C\x70\x68\x61-\x61\x72\x63\x68\x61\x62\x6C\x65\x2D\x30\x30\x31\x37\x39\x66\x39\x32\x30\x34\x34\x37\x33\x63\x39\x39",
                                    "\x61\x6C\x70\x68\x61-\x61\x72\x63\x68\x61\x62\x6C\x65\x2D\x63\x62\x39\x63\x38\x66\x30\x66\x64\x64\x38\x63\x33\x38\x61\x35",
                                    "\x61\x6C\x70\x68\x61-\x61\x72\x63\x68\x61\x62\x6C\x65\x2D\x35\x30\x31\x62\x32\x37\x36\x33\x64\x32",
                                    "\x61\x6C\x70\x68\x61-\x64\x69\x67\x69\x74",
                                    "\x67\x61\x6D\x6D\x61-\x61\x72\x63\x68\x61\x62\x6C\x65\x2D\x39\x64\x65\x35\x62\x32\x32\x66\x32\x32\x39",
                                    "\x67\x61\x6D\x6D\x61-\x72\x6F\x6D\x61\x6E",
                                    "\x67\x61\x6D\x6D\x61-\x75\x6E\x69\x63\x6F\x64\x65",
                                    "\x64\x65\x6C\x74\x61-\x68\x65\x78\x61\x2D\x64\x65\x63\x69\x6D\x61\x6C\x2D\x31\x38\x30\x31\x62\x35\x61\x39\x38\x64",
                                    "\x65\x70\x73\x69\x6C\x6F\x6E",
                                    "\x7A\x65\x74\x61",
                                    "\x65\x74\x61",
                                    "\x74\x68\x65\x74\x61",
                                    "\x69\x6F\x74\x61-\x75\x6E\x69\x63\x6F\x64\x65",
                                    "\x6B\x61\x70\x70\x61"};

        private static string CodeChange(string sPara)
        {
            for (int i = 1; i < arUnit.Length; i++)
                for (int j = 0; j < arUnit[i].Length; j++)
                    sPara = sPara.Replace(arUnit[i][j], arUnit[0][i - 1]);
            return sPara;
        }
        #endregion

        /// <summary>
        /// Records every control's Visible flag under its Name, depth first through nested
        /// controls. Dictionary.Add throws on a repeated name, so two controls sharing a name
        /// anywhere in the tree make the export fail.
        /// </summary>
        private void CollectVisibility(XRControlCollection _TableCol, Dictionary<string, bool> _tVisible)
        {
            foreach (XRControl ctrl in _TableCol)
            {
                _tVisible.Add(ctrl.Name, ctrl.Visible);
                if (ctrl.Controls.Count > 0)
                {
                    CollectVisibility(ctrl.Controls, _tVisible);
                }
            }
        }

        /// <summary>
        /// Applies the recorded flags to the copy's controls by name. A control whose name was not
        /// recorded keeps the visibility from its layout file.
        /// </summary>
        private void RestoreVisibility(Dictionary<string, bool> _tVisible, XRControlCollection _TableCol)
        {
            foreach (XRControl ctrl in _TableCol)
            {
                if (ctrl.GetType() == typeof(XRSubreport))
                {
                    // A subreport is not matched by name: its source is replaced by a new empty
                    // report over the same DataSet and Dpi, and the walk continues into that new
                    // report's controls.
                    var subreport = ctrl as XRSubreport;
                    var xrreport = new XtraReport();
                    xrreport.DataSource = data;
                    xrreport.Dpi = subreport.Dpi;
                    subreport.ReportSource = xrreport;
                    RestoreVisibility(_tVisible, subreport.ReportSource.Controls);
                }
                else
                {
                    if (_tVisible.ContainsKey(ctrl.Name)) ctrl.Visible = _tVisible[ctrl.Name];
                    if (ctrl.Controls.Count > 0)
                    {
                        RestoreVisibility(_tVisible, ctrl.Controls);
                    }
                }
            }
        }

        /// <summary>
        /// Moves controls to grid rows and stretches their heights to row boundaries. firstCol maps
        /// a rounded Y in band coordinates to the top of its grid row, and beginY is the enclosing
        /// container's offset in the band. When visible is false, a control's height is still
        /// changed but its TopF stays where it is.
        /// </summary>
        private void ArrangeControls(XtraReport report, Band band, XRControlCollection _TableCol, float[] firstCol, float beginY, bool visible, int level)
        {
            try
            {
                float maxWithTable = 0;

                foreach (XRControl ctrl in _TableCol)
                {
                    if (ctrl.Controls.Count > 0)
                    {

                        // Controls inside a table cell are arranged from the cell's grid row, with
                        // visible false, so they keep their own TopF.
                        if (ctrl.GetType() == typeof(XRTableCell))
                        {
                            var height = firstCol[Convert.ToInt32(beginY + Math.Round(ctrl.TopF))];
                            ArrangeControls(report, band, ctrl.Controls, firstCol, height, false, level + 1);
                        }
                        else
                        {
                            // Only top-level containers and tables are resized here; other nested
                            // containers are only walked through.
                            if (level == 0 || ctrl.GetType() == typeof(XRTable))
                            {
                                var top = firstCol[Convert.ToInt32(beginY + Math.Round(ctrl.TopF))];
                                if (visible) ctrl.TopF = top;
                                float bottom;
                                if (Convert.ToInt32(Math.Round(top + ctrl.HeightF)) > firstCol.Length - 1) bottom = firstCol[firstCol.Length - 1];
                                else bottom = firstCol[Convert.ToInt32(Math.Round(top + ctrl.HeightF))];

                                // Worked example: grid rows start at 0, 20 and 45, and a control
                                // has TopF 22 and HeightF 10. Top is grid[22] = 20 and grid[30] =
                                // 20, which equals top, so the scan from 30 finds grid[45] = 45
                                // and the height becomes 25. With no later row, bottom stays equal
                                // to top.
                                if (top == bottom)
                                {
                                    int index = Convert.ToInt32(Math.Round(top + ctrl.HeightF));
                                    for (; index < firstCol.Length; index++)
                                    {
                                        if (firstCol[index] != bottom)
                                        {
                                            bottom = firstCol[index];
                                            break;
                                        }
                                    }
                                }

                                // The height becomes the distance from the control's row top to
                                // the row boundary found, so it spans whole rows.
                                bottom = bottom - top;
                                ctrl.HeightF = bottom;
                            }
                            // Each container adds its offset to the enclosing one, so deeper
                            // levels keep adding to it instead of replacing it.
                            ArrangeControls(report, band, ctrl.Controls, firstCol, beginY + ctrl.TopF, visible, level + 1);
                        }
                    }
                    else if (ctrl.GetType() == typeof(XRLine))
                    {
                        // Lines with no children are hidden in the export.
                        ctrl.Visible = false;
                    }
                    else
                    {
                        if (ctrl.GetType() == typeof(XRLabel) ||
                        ctrl.GetType() == typeof(XRTableCell) ||
                        ctrl.GetType() == typeof(XRCheckBox) ||
                        ctrl.GetType() == typeof(XRRichText) ||
                        ctrl.GetType() == typeof(XRLine))
                        {
                            // A Text binding to a member containing a dot puts the member path,
                            // without the "[prefix]" and "[suffix]" tags, in Text.
                            foreach (XRBinding bin in ctrl.DataBindings)
                            {
                                if (bin.PropertyName == "Text" && bin.DataMember.Contains("."))
                                {
                                    ctrl.Text = bin.DataMember.Replace("[prefix]", "").Replace("[suffix]", "");
                                }
                            }

                            // Controls with visible text and no bindings keep their designed
                            // place; empty or bound ones go on the grid.
                            if (!string.IsNullOrEmpty(ctrl.Text.Trim()) && !getType(report, ctrl, band))
                                continue;

                            if (ctrl.GetType() == typeof(XRTableCell))
                            {
                                // Stores the table's height (cell, then row, then table) once per
                                // collection, before any row is resized.
                                if (maxWithTable == 0) maxWithTable = ctrl.Parent.Parent.HeightF;
                            }

                            var top = firstCol[Convert.ToInt32(beginY + Math.Round(ctrl.TopF))];
                            if (visible) ctrl.TopF = top;
                            float bottom;
                            if (Convert.ToInt32(Math.Round(top + ctrl.HeightF)) > firstCol.Length - 1) bottom = firstCol[firstCol.Length - 1];
                            else bottom = firstCol[Convert.ToInt32(Math.Round(top + ctrl.HeightF))];

                            if (top == bottom)
                            {
                                int index = Convert.ToInt32(Math.Round(top + ctrl.HeightF));
                                for (; index < firstCol.Length; index++)
                                {
                                    if (firstCol[index] != bottom)
                                    {
                                        bottom = firstCol[index];
                                        break;
                                    }
                                }
                            }

                            bottom = bottom - top;
                            ctrl.HeightF = bottom;

                            // If the table's rows now add up to more than the stored table height,
                            // this cell's row is hidden and the rest of this collection is
                            // skipped.
                            if (ctrl.GetType() == typeof(XRTableCell))
                            {
                                float containerHight = 0;
                                for (int tableByRow = 0; tableByRow < ctrl.Parent.Parent.Controls.Count; tableByRow++) containerHight += ctrl.Parent.Parent.Controls[tableByRow].HeightF;
                                if (Math.Round(containerHight) > maxWithTable)
                                {
                                    for (int tableByRow = 0; tableByRow < ctrl.Parent.Controls.Count; tableByRow++) ctrl.Parent.Controls[tableByRow].Visible = false;
                                    var tmpOld = ctrl;
                                    // Hides ancestors from the cell upward until the next parent
                                    // is an XRTable, which hides the cell's row.
                                    do
                                    {
                                        tmpOld.Parent.Visible = false;
                                        tmpOld = tmpOld.Parent;
                                    }
                                    while (tmpOld.Parent.GetType() != typeof(XRTable));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the walk of this collection only. Controls after it stay
                // unchanged, and the caller's walk, in its own try, goes on.
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }

        #region Print
        #region Print_PDF

        /// <summary>
        /// Accepts the six export commands that Export has a format for, and only when no detail
        /// band was given.
        /// </summary>
        public virtual bool CanHandleCommand(PrintingSystemCommand command, IPrintControl control)
        {
            switch (command)
            {
                case PrintingSystemCommand.ExportPdf:
                case PrintingSystemCommand.ExportHtm:
                case PrintingSystemCommand.ExportMht:
                case PrintingSystemCommand.ExportRtf:
                case PrintingSystemCommand.ExportXls:
                case PrintingSystemCommand.ExportXlsx:
                    return bandDetails == null;
            }
            return false;
        }

        /// <summary>
        /// Exports the report in the command's format to a file the user names (the title is the proposed name).
        /// </summary>
        public virtual void HandleCommand(PrintingSystemCommand command, object[] args, IPrintControl control, ref bool handled)
        {
            // handled is set before the dialog, so a cancelled dialog also keeps the default
            // export from running.
            if (!CanHandleCommand(command, control)) return;
            handled = true;
            // Any accepted command other than the first five maps to ".xlsx", matching Export's
            // default branch.
            string extension = command == PrintingSystemCommand.ExportPdf ? ".pdf" : command == PrintingSystemCommand.ExportHtm ? ".htm"
                : command == PrintingSystemCommand.ExportMht ? ".mht" : command == PrintingSystemCommand.ExportRtf ? ".rtf"
                : command == PrintingSystemCommand.ExportXls ? ".xls" : ".xlsx";
            string path;
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.FileName = title + extension;
                // Display text and pattern are both "*" plus the extension, so the dialog offers
                // only that format.
                dialog.Filter = "*" + extension + "|*" + extension;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                path = dialog.FileName;
            }
            Export(command, path);
        }

        /// <summary>
        /// Exports a copy of the report, loaded from its layout file over the same data, so the previewed report
        /// stays as it is. The copy takes the previewed report's parameter values by name, its script references and
        /// its controls' visibility. The copy's controls of every band are then laid on one row grid, so that the
        /// exported rows line up, and its pages are widened to their widest bricks.
        /// </summary>
        internal void Export(PrintingSystemCommand command, string path)
        {
            using (XtraReport copy = new XtraReport())
            {
                copy.DataSource = data;
                copy.LoadLayout(fileName);
                // Parameters are matched by name against the previewed report. A parameter that
                // exists only in the copy keeps its value from the layout.
                foreach (var parameter in copy.Parameters)
                    foreach (var shown in report.Parameters)
                        if (shown.Name == parameter.Name) parameter.Value = shown.Value;
                copy.ScriptReferences = report.ScriptReferences;
                Dictionary<string, bool> visibility = new Dictionary<string, bool>();
                // Names come from the previewed report and are applied to the copy, whose controls
                // carry the same names from the same layout.
                CollectVisibility(report.Controls, visibility);
                RestoreVisibility(visibility, copy.Controls);
                // Each band is arranged on its own grid, starting at offset 0 and level 0, with
                // tops moved.
                foreach (XRControl item in copy.Bands)
                    if (item is Band band) ArrangeControls(copy, band, band.Controls, RowGrid(band), 0, true, 0);
                // Rendering happens after arranging, so the pages use the arranged sizes, and
                // before the adjuster, which needs the pages.
                copy.CreateDocument(false);
                // The adjuster's report must be set before AdjustBrickSizes, which reads the
                // copy's pages through it.
                BrickSizeAdjuster adjuster = new BrickSizeAdjuster();
                adjuster.report = copy;
                adjuster.AdjustBrickSizes(copy, EventArgs.Empty);
                switch (command)
                {
                    case PrintingSystemCommand.ExportPdf: copy.ExportToPdf(path); break;
                    case PrintingSystemCommand.ExportHtm: copy.ExportToHtml(path); break;
                    case PrintingSystemCommand.ExportMht: copy.ExportToMht(path); break;
                    case PrintingSystemCommand.ExportRtf: copy.ExportToRtf(path); break;
                    case PrintingSystemCommand.ExportXls: copy.ExportToXls(path); break;
                    default: copy.ExportToXlsx(path); break;
                }
            }
        }

        /// <summary>
        /// The row grid of a band for ArrangeControls: for every rounded Y from 0 to the lowest bottom of the band's
        /// controls (nested ones in band coordinates), the top of the grid row it falls in, the rows starting at
        /// the controls' tops.
        /// </summary>
        internal static float[] RowGrid(Band band)
        {
            // The seed 0 makes grid[0] valid and means every Y maps to a row top no greater than
            // itself.
            List<float> tops = new List<float> { 0 };
            float height = band.HeightF;
            // Height grows to the lowest bottom of any control, nested ones included, so every
            // grid index ArrangeControls can compute exists.
            CollectTops(band.Controls, 0, tops, ref height);
            // The scan below needs ascending tops, but the recursion adds them in tree order.
            tops.Sort();
            // Example: a band 30 high with controls at tops 0 and 10, heights 10 and 25, gives
            // tops {0, 10} and height 35. That makes a 36-entry grid with grid[0..9] = 0 and
            // grid[10..35] = 10. An empty band gives ceil(HeightF) + 1 zeros.
            float[] grid = new float[(int)Math.Ceiling(height) + 1];
            for (int y = 0, row = 0; y < grid.Length; y++)
            {
                while (row + 1 < tops.Count && tops[row + 1] <= y) row++;
                grid[y] = tops[row];
            }
            return grid;
        }

        private static void CollectTops(XRControlCollection controls, float offset, List<float> tops, ref float height)
        {
            foreach (XRControl ctrl in controls)
            {
                // Nested tops add the parent's rounded top, giving band coordinates; duplicates
                // are stored once.
                float top = (float)Math.Round(offset + ctrl.TopF);
                if (!tops.Contains(top)) tops.Add(top);
                height = Math.Max(height, top + ctrl.HeightF);
                CollectTops(ctrl.Controls, top, tops, ref height);
            }
        }

        /// <summary>A control that shows text is laid on the grid only when its text comes from the data (it has a
        /// binding); fixed captions stay where they are designed.</summary>
        private bool getType(XtraReport report, XRControl ctrl, Band band) => ctrl.DataBindings.Count > 0;

        /// <summary>
        /// Widens rendered pages whose bricks are wider than the brick they sit on. The signature
        /// fits an EventHandler, although Export calls it directly.
        /// </summary>
        internal sealed class BrickSizeAdjuster
        {
            public XtraReport report;

            internal void AdjustBrickSizes(object sender, EventArgs e)
            {
                int level = 0;
                // The loop stops only when the pages are gone or after 21 passes (level 0 to 20).
                // With pages present, all 21 passes run.
                while (report.PrintingSystem.Pages.Count > 0 && level <= 20)
                {
                    // Each page of the printing system is compared as a brick against the nested
                    // bricks of every report page.
                    IEnumerable<Brick> bricks = report.PrintingSystem.Pages.Cast<Brick>();
                    foreach (Brick brick in bricks)
                        foreach (Page page in report.Pages)
                        {
                            NestedBrickIterator iterator = new NestedBrickIterator(page.InnerBricks);
                            while (iterator.MoveNext())
                            {
                                VisualBrick _item = iterator.CurrentBrick as VisualBrick;
                                if (_item != null)
                                {
                                    // Only a visual brick at exactly the same location as the
                                    // compared brick and wider than it counts.
                                    if (_item.Size.Width > brick.Size.Width &&
                                        _item.Location.X == brick.Location.X &&
                                        _item.Location.Y == brick.Location.Y)
                                    {
                                        // The page takes the brick's width and the larger of the
                                        // two heights, so a page never gets shorter here.
                                        page.Size = new SizeF(_item.Size.Width, _item.Size.Height > page.Size.Height ? _item.Size.Height : page.Size.Height);
                                    }
                                }
                            }
                        }
                    level++;
                }
            }
        }

        #endregion
        #endregion
    }
}
