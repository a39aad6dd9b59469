/*
 * Prints every existing report layout file named in the session's pipe-separated report list,
 * binding each one to the session DataSet and setting its parameters before printing. When the
 * session names a band type, subreports built from the title entries are loaded from files beside
 * the layout and stacked inside that band. Each subreport gets its data from a SubreportPrinter
 * just before it prints. For certain source paths the thread culture is swapped for a custom one
 * while that file prints, then reset. When the export format matches, one extra copy is printed
 * from a saved layout before the regular copies, and a cell in the data is changed between the
 * two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Drawing.Printing;
using System.Globalization;

using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;

using DalnoLio;
using LorlaNor;
using SysLib;
using GarviDor;
using DevExpress.XtraEditors.Controls;
using App.Instances;

namespace SysReport
{
    public partial class ClsReport : MarshalByRefObject
    {
        internal sealed partial class ExportJobHolder
        {
            internal void Run()
            {
                try
                {
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    // Cleared before any file is processed; nothing in this method sets it back to
                    // true.
                    Session.owner.PrintSuccess = false;
                    // Names that do not exist on disk are skipped without a message by the check
                    // below.
                    string[] reportFiles = Session.reportNames.Split(new char[] { '|' });
                    for (int index = 0; index < reportFiles.Length; index++)
                    {
                        if (File.Exists(reportFiles[index]))
                        {
                            ReportData reportData = new ReportData();
                            // Every file starts from the system culture, whatever the previous
                            // iteration left.
                            Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;

                            bool useCustomCulture;
                            // This reduces to: use the custom culture when the trimmed path equals
                            // resource 125 exactly, or its upper-case form equals resource 132.
                            // The restore step near the end of the loop tests the same two cases.
                            if (Session.sourcePath.Trim() != ResourceStringReader.ReadCompressedString(125))
                                useCustomCulture = Session.sourcePath.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132);
                            else
                                useCustomCulture = true;

                            if (useCustomCulture)
                            {
                                // The clone is a writable copy, so replacing the date format
                                // leaves the shared system culture unchanged.
                                CultureInfo culture = (CultureInfo)DalnoLio.StartupBase.SysObj.SysCultureInfo.Clone();
                                // Takes the whole date/time format of another culture but keeps
                                // the system short date pattern.
                                culture.DateTimeFormat = new CultureInfo(ResourceStringReader.ReadCompressedString(153)).DateTimeFormat;
                                culture.DateTimeFormat.ShortDatePattern = DalnoLio.StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
                                Thread.CurrentThread.CurrentCulture = culture;
                            }

                            XtraReport report = new XtraReport();
                            // The handler is created on the first file and cached in the session,
                            // so every report subscribes the same delegate instance.
                            report.PrintingSystem.EndPrint += Session.pageHandler ?? (Session.pageHandler = new PrintDocumentEventHandler(Session.OnPrintPage));
                            report.LoadLayout(reportFiles[index]);
                            reportData.Data = Session.reportData;
                            // Runs on the same DataSet for every file, so its changes accumulate
                            // across files.
                            Session.owner.PrepareReportData(reportData.Data);
                            if (SysReport.Properties.Settings.Default.ShowWatermark)
                                Session.owner.AddWatermark(report.PrintingSystem, ResourceStringReader.ReadCompressedString(86));
                            report.DataSource = reportData.Data;
                            ClsReport.MergeSharedFilters(report);

                            // Title entries have the form "name" or "name:offset". fieldEntries
                            // keeps the offsets for subreport placement, while fieldNames keeps
                            // only the names. For example, "A:10|B" yields names A and B.
                            string[] fieldEntries = Session.documentTitle.Split(new char[] { '|' });
                            string[] fieldNames = new string[fieldEntries.Length];
                            fieldEntries.CopyTo(fieldNames, 0);
                            for (int i = 0; i < fieldNames.Length; i++)
                                fieldNames[i] = fieldNames[i].Split(new char[] { ':' })[0];

                            SetReportParameters(report, Session.exportFolder, string.Join(ResourceStringReader.ReadCompressedString(3650), fieldNames),
                                Session.reportNames, Session.reportTable, true, Session.sourcePath, ComInfoRef);

                            DevExpress.XtraReports.UI.Band targetBand = null;
                            if (!string.IsNullOrEmpty(Session.tempFolder))
                            {
                                foreach (DevExpress.XtraReports.UI.Band band in report.Bands)
                                {
                                    // Compares the band's runtime type name with the session value
                                    // and keeps only the first match.
                                    if (band.GetType().Name == Session.tempFolder)
                                    {
                                        targetBand = band;
                                        break;
                                    }
                                }

                                if (targetBand != null)
                                {
                                    string reportFolder = Path.GetDirectoryName(reportFiles[index]);
                                    // Subreport top equals height × position plus the running sum
                                    // of offsets. For "A:10|B:5", A sits at 10 and B at 40 + 15 =
                                    // 55.
                                    float offset = 0f;
                                    float height = 40f;
                                    int position = 0;
                                    while (position < fieldEntries.Length)
                                    {
                                        // Every printer shares one ReportData, so all subreports
                                        // bind to the same DataSet.
                                        SubreportPrinter printer = new SubreportPrinter();
                                        printer.Data = reportData;
                                        string[] entry = fieldEntries[position].Split(new char[] { ':' });
                                        printer.Subreport = new XRSubreport();
                                        // The position suffix gives each subreport a distinct name
                                        // within the band.
                                        printer.Subreport.Name = ResourceStringReader.ReadCompressedString(5906) + position.ToString();
                                        string subreportPath = reportFolder + ResourceStringReader.ReadCompressedString(4126) + entry[0] + ResourceStringReader.ReadCompressedString(3639);
                                        // position still advances when the file is missing, so a
                                        // skipped entry leaves a 40-unit gap and its offset is not
                                        // added.
                                        if (File.Exists(subreportPath))
                                        {
                                            printer.Subreport.ReportSourceUrl = subreportPath;
                                            // Loading from ReportSourceUrl brings in the layout
                                            // only, so the data source is attached in BeforePrint.
                                            printer.Subreport.BeforePrint += new PrintEventHandler(printer.OnPrintSubreport);
                                            printer.Subreport.HeightF = height;
                                            if (entry.Length > 1)
                                                offset += Convert.ToSingle(entry[1]);
                                            printer.Subreport.LocationF = new PointF(0f, height * position + offset);
                                            targetBand.Controls.Add(printer.Subreport);
                                        }
                                        position++;
                                    }
                                }
                            }

                            if (Session.exportFormat == ResourceStringReader.ReadCompressedString(807))
                            {
                                // Saving the layout captures the injected subreports. The copy
                                // gets its data source and filters before the layout is loaded,
                                // then prints once, and the temporary file is deleted.
                                report.SaveLayout(ResourceStringReader.ReadCompressedString(4638));
                                XtraReport layoutCopy = new XtraReport();
                                layoutCopy.DataSource = reportData.Data;
                                ClsReport.MergeSharedFilters(layoutCopy);
                                layoutCopy.LoadLayout(ResourceStringReader.ReadCompressedString(4638));
                                layoutCopy.CreateDocument(false);
                                layoutCopy.Print();
                                layoutCopy.Dispose();
                                File.Delete(ResourceStringReader.ReadCompressedString(4638));
                                // Throws if that table has no rows. The regular copies printed
                                // below read this changed value, because they use the same
                                // DataSet.
                                reportData.Data.Tables[ResourceStringReader.ReadCompressedString(8)].Rows[0][ResourceStringReader.ReadCompressedString(56)] = 2;
                            }

                            // A copy count of zero or less prints nothing here.
                            for (int copy = 0; copy < Session.copies; copy++)
                            {
                                report.CreateDocument(false);
                                report.Print();
                            }
                            report.Dispose();
                            report = null;

                            // A full collection runs after each report so its resources are
                            // released before the next file loads.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();

                            if (Session.sourcePath.Trim() == ResourceStringReader.ReadCompressedString(125)
                                || Session.sourcePath.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                                Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                        }
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch (Exception e)
                {
                    // Any failure stops the remaining files and shows the full exception text.
                    DevExpress.XtraEditors.XtraMessageBox.Show(e.ToString());
                }
            }
        }

        /// <summary>
        /// Wraps the DataSet in a reference type so the report and all subreport printers point to
        /// one shared holder.
        /// </summary>
        internal sealed class ReportData
        {
            public DataSet Data;
        }

        internal sealed class SubreportPrinter
        {
            public XRSubreport Subreport;
            public ReportData Data;

            internal void OnPrintSubreport(object sender, PrintEventArgs e)
            {
                // Requires ReportSource to be loaded already; it is assigned again every time the
                // subreport prints.
                Subreport.ReportSource.DataSource = Data.Data;
            }
        }

        internal sealed partial class DesignJob
        {
            public DataSet ReportDataSet;
            public ClsReport Printer;
            public string ReportPaths;
            public string CultureName;
            public bool ShowPreview;
            public string PrinterName;
            public bool KeepOpen;
        }
    }
}
