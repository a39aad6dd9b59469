/*
 * Builds, previews and prints DevExpress reports from a pipe-separated list of layout files, all
 * sharing one DataSet. ShowReportContext.GenerateReports wraps the prepared data in a
 * ReportContext and, for each layout file that exists, creates a PrintPreviewState holding the
 * XtraReport and its ReportPrintTool. For each of these it wires preview-form and printing events,
 * sets the thread culture, adds subreports into a named band and registers an export command
 * handler. It then either prints at once or hands the state to a one-second DispatcherTimer.
 * DelayedPrint.OnIdleRefresh later re-creates a job's document, stops its timer and queues the
 * job's print action at ApplicationIdle priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Threading;

using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraBars;
using DevExpress.XtraPrinting;

using System.IO;

using App.Instances;

namespace SysReport {
    public partial class ClsReport : MarshalByRefObject {

        internal sealed partial class DelayedPrint {
            /// <summary>
            /// Rebuilds the job's document, then resets the thread culture if the signature type
            /// matches either resource string (the second is compared upper-cased). It stops
            /// DelayTimer so the tick runs once, and posts PrintAction to the WPF dispatcher at
            /// ApplicationIdle so it runs after pending UI work; PrintAction is created from
            /// QueueCleanup on first use and cached on Job.
            /// </summary>
            internal void OnIdleRefresh(object sender, EventArgs e) {
                Job.ReportDocument.CreateDocument();
                if (Job.Context.SignatureType.Trim() == ResourceStringReader.ReadCompressedString(125)
                    || Job.Context.SignatureType.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                    Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                DelayTimer.Stop();
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    Job.PrintAction ?? (Job.PrintAction = new Action(Job.QueueCleanup)),
                    DispatcherPriority.ApplicationIdle,
                    new object[0]);
            }
        }

        /// <summary>
        /// Holds the inputs for one GenerateReports run; the caller fills the fields before calling
        /// it.
        /// </summary>
        internal sealed class ShowReportContext {
            public DataSet ReportData;
            public ClsReport Host;
            public string ReportNames;
            public string LanguageCode;
            public string PreviewTitle;
            /// <summary>
            /// Pipe-separated entries of the form "name" or "name:offset", one per subreport row.
            /// </summary>
            public string BandSettings;
            public string OutputPath;
            public DataTable SourceTable;
            public DalnoLio.ComInfo ComSettings;
            public bool HasMultipleNames;
            public bool ExportEnabled;
            public string PageSetupMode;
            public string ColumnWidths;
            public string BandName;
            /// <summary>
            /// Filled on first use inside GenerateReports, so every report in the loop subscribes
            /// the same delegate instance.
            /// </summary>
            public PrintDocumentEventHandler PrintDocumentHandler;
            public EventHandler PreviewShownHandler;

            /// <summary>
            /// Any exception, including one from a later file, shows its message and ends the loop,
            /// so the remaining files are not processed.
            /// </summary>
            internal void GenerateReports() {
                try {
                    // One ReportContext serves every file, so all reports bind to the same DataSet
                    // instance.
                    ReportContext context = new ReportContext();
                    context.Builder = this;
                    Cursor.Current = Cursors.WaitCursor;
                    context.Data = ReportData;
                    // Runs once, before the loop, on the shared data.
                    Host.PrepareReportData(context.Data);
                    string[] reportFiles = ReportNames.Split('|');
                    for (int idx = 0; idx < reportFiles.Length; idx++) {
                        if (File.Exists(reportFiles[idx])) {
                            PrintPreviewState state = new PrintPreviewState();
                            state.Context = context;
                            // Resets the culture for each file so a culture set for an earlier
                            // file does not carry over.
                            Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                            bool useLocalCulture = LanguageCode.Trim() == ResourceStringReader.ReadCompressedString(125)
                                || LanguageCode.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132);
                            if (useLocalCulture) {
                                // Uses the culture named by resource 153 but takes its number
                                // format and short date pattern from the system culture.
                                CultureInfo culture = new CultureInfo(ResourceStringReader.ReadCompressedString(153));
                                culture.NumberFormat = DalnoLio.StartupBase.SysObj.SysCultureInfo.NumberFormat;
                                culture.DateTimeFormat.ShortDatePattern = DalnoLio.StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
                                Thread.CurrentThread.CurrentCulture = culture;
                            }

                            state.Report = new XtraReport();
                            state.Report.DataSource = state.Context.Data;
                            MergeSharedFilters(state.Report);
                            state.PrintTool = new ReportPrintTool(state.Report);
                            Act.ReplaceForm(ResourceStringReader.ReadCompressedString(6181), state.PrintTool.PreviewForm);
                            Act.DisposeAllForms();
                            state.PrintTool.PreviewForm.FormClosed += new FormClosedEventHandler(state.OnFormClosed);
                            state.PrintTool.PreviewForm.Load += HandlerCache.FormResizedHandler ?? (HandlerCache.FormResizedHandler = new EventHandler(HandlerCache.Instance.MaximizeOnLoad));
                            state.PrintTool.PrintingSystem.StartPrint += PrintDocumentHandler ?? (PrintDocumentHandler = new PrintDocumentEventHandler(HandlePrintDocument));
                            state.PrintTool.PreviewForm.KeyPreview = true;
                            state.PrintTool.PreviewForm.KeyDown += new KeyEventHandler(Host.PreviewForm_KeyDown);
                            // The layout is loaded only after DataSource and the event handlers
                            // have been attached to the report and its preview form.
                            state.Report.LoadLayout(reportFiles[idx]);

                            // For "A:5|B" this gives paperKinds ["A:5","B"] and paperNames
                            // ["A","B"]; the names are joined with the resource 3650 separator and
                            // passed as a parameter.
                            string[] paperKinds = BandSettings.Split('|');
                            string[] paperNames = new string[paperKinds.Length];
                            paperKinds.CopyTo(paperNames, 0);
                            for (int k = 0; k < paperNames.Length; k++)
                                paperNames[k] = paperNames[k].Split(':')[0];

                            SetReportParameters(
                                state.Report
                              , OutputPath
                              , string.Join(ResourceStringReader.ReadCompressedString(3650), paperNames)
                              , ReportNames
                              , SourceTable
                              , true
                              , LanguageCode
                              , ComSettings);
                            state.PrintTool.PreviewForm.Shown += new EventHandler(Host.PreviewForm_Shown);
                            state.PrintTool.PreviewForm.Shown += PreviewShownHandler ?? (PreviewShownHandler = new EventHandler(HandlePreviewShown));

                            // Takes the first band whose trimmed name equals BandName; BandName
                            // itself is not trimmed. If no band matches, no subreports are added.
                            Band band = null;
                            if (!string.IsNullOrEmpty(BandName)) {
                                foreach (Band item in state.Report.Bands) {
                                    if (item.Name.Trim() == BandName) {
                                        band = item;
                                        break;
                                    }
                                }

                                if (band != null) {
                                    string folder = Path.GetDirectoryName(reportFiles[idx]);
                                    float offset = 0f;
                                    float rowHeight = 40f;
                                    // Each row is 40 units high plus a running offset. For
                                    // "A:5|B:10" row 0 sits at y=5 and row 1 at 40+15=55. The
                                    // offset grows only when a row's file exists, but the row
                                    // index always advances, so a missing file leaves an empty
                                    // slot.
                                    for (int row = 0; row < paperKinds.Length; row++) {
                                        BandPrinter printer = new BandPrinter();
                                        printer.CleanupHandler = state;
                                        string[] paperKind = paperKinds[row].Split(':');
                                        printer.Subreport = new XRSubreport();
                                        printer.Subreport.Name = ResourceStringReader.ReadCompressedString(5906) + row.ToString();
                                        // The subreport path is the layout's folder + resource
                                        // 4126 + the row name + resource 3639; a row is added only
                                        // when that file exists.
                                        if (File.Exists(string.Concat(folder, ResourceStringReader.ReadCompressedString(4126), paperKind[0], ResourceStringReader.ReadCompressedString(3639)))) {
                                            printer.Subreport.ReportSourceUrl = string.Concat(folder, ResourceStringReader.ReadCompressedString(4126), paperKind[0], ResourceStringReader.ReadCompressedString(3639));
                                            printer.Subreport.BeforePrint += printer.OnSubreportPrint;
                                            printer.Subreport.HeightF = rowHeight;
                                            // Convert.ToSingle parses with the current thread
                                            // culture, which may be the one set above; text that
                                            // does not parse throws and falls to the outer catch.
                                            if (paperKind.Length > 1) offset += Convert.ToSingle(paperKind[1]);
                                            printer.Subreport.LocationF = new PointF(0f, rowHeight * row + offset);
                                            band.Controls.Add(printer.Subreport);
                                        }
                                    }
                                }
                            }

                            // The band may be null here when BandName is empty or matched nothing.
                            state.PrintTool.PrintingSystem.AddCommandHandler(new ExportCommandHandler(OutputPath, state.Report, state.Context.Data, reportFiles[idx], band));
                            state.Report.RequestParameters = false;
                            state.Report.ExportOptions.Xlsx.ExportMode = XlsxExportMode.SingleFile;
                            // In this mode the report's layout is saved to a temporary path,
                            // loaded into a separate copy, rendered once and discarded. The file
                            // is then deleted and a field in the first row of a resource-named
                            // table is set to 2. An empty table makes Rows[0] throw, which the
                            // outer catch reports.
                            if (PageSetupMode == ResourceStringReader.ReadCompressedString(807)) {
                                state.Report.SaveLayout(ResourceStringReader.ReadCompressedString(4638));
                                XtraReport copy = new XtraReport();
                                copy.DataSource = state.Context.Data;
                                MergeSharedFilters(copy);
                                copy.LoadLayout(ResourceStringReader.ReadCompressedString(4638));
                                copy.RequestParameters = false;
                                copy.CreateDocument();
                                copy.Dispose();
                                File.Delete(ResourceStringReader.ReadCompressedString(4638));
                                state.Context.Data.Tables[ResourceStringReader.ReadCompressedString(8)].Rows[0][ResourceStringReader.ReadCompressedString(56)] = 2;
                                state.Report.RequestParameters = false;
                            }

                            // With several names or files, each report is printed directly and the
                            // culture is restored. A single report instead goes to a polling
                            // timer.
                            if (HasMultipleNames || reportFiles.Length > 1) {
                                state.Report.Print();
                                if (LanguageCode.Trim() == ResourceStringReader.ReadCompressedString(125)
                                    || LanguageCode.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                                    Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                            }
                            else {
                                // The poll handler gets this file's state and ticks every 1000 ms.
                                IdlePrintHandler poll = new IdlePrintHandler();
                                poll.PrintHandler = state;
                                poll.PollTimer = new DispatcherTimer();
                                poll.PollTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);  //設定幾秒後一次執行
                                poll.PollTimer.Tick += new EventHandler(poll.OnPollTick);
                                poll.PollTimer.Start();
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }

            /// <summary>
            /// Sets the printer name from PreviewTitle on every print start of a report subscribed
            /// in GenerateReports.
            /// </summary>
            internal void HandlePrintDocument(object sender, PrintDocumentEventArgs e) {
                e.PrintDocument.PrinterSettings.PrinterName = PreviewTitle;
            }

            /// <summary>
            /// Expects sender to be a PrintPreviewFormEx. It adds a settings button at position 22
            /// of the form's first toolbar, whose click goes to a new ShowReportFormHandler bound
            /// to this context.
            /// </summary>
            internal void HandlePreviewShown(object sender, EventArgs e) {
                ShowReportFormHandler preview = new ShowReportFormHandler();
                preview.Context = this;
                preview.PreviewForm = sender as PrintPreviewFormEx;
                BarButtonItem button = new BarButtonItem(preview.PreviewForm.PrintBarManager, ResourceStringReader.ReadCompressedString(6053));
                button.ItemClick += new ItemClickEventHandler(preview.OnSettingsClick);
                preview.PreviewForm.PrintBarManager.Bars[0].ItemLinks.Insert(22, button);
            }
        }

        /// <summary>
        /// Pairs the shared DataSet with the ShowReportContext that built it, so per-file states
        /// can reach both.
        /// </summary>
        internal sealed class ReportContext {
            public DataSet Data;
            public ShowReportContext Builder;
        }

        internal sealed partial class PrintPreviewState {
            /// <summary>
            /// Per-file preview state: the report, its print tool and the shared context; the
            /// form's FormClosed event is routed to this object.
            /// </summary>
            public ReportPrintTool PrintTool;
            public XtraReport Report;
            public ReportContext Context;
            public Action CleanupAction;
            public Action ClosePreviewAction;
        }
    }
}
