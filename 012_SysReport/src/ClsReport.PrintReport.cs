/*
 * Nested helper classes that run report preview and printing through the WPF dispatcher.
 * PreviewSetup, once its PollTimer fires, queues a Background-priority step, and that step queues
 * an ApplicationIdle step, so the preview form is activated and focused only after pending
 * dispatcher work has run. PreviewModel rebuilds the preview after a font choice by closing the
 * form, disposing the worker's report and calling ShowReportPreview with the query held by the
 * worker's loader. BatchPrinter walks the '|'-separated layout list of a PrintReportJob and prints
 * each layout the requested number of times. ExportJob and ExportJobHolder carry the same kind of
 * settings for exporting.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using App.Instances;
using DevExpress.XtraBars;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraReports.UI;

using DalnoLio;
using LorlaNor;

namespace SysReport {
    public partial class ClsReport : MarshalByRefObject {
        internal sealed partial class PreviewSetup {
            /// <summary>
            /// Stops the timer first, so each start of the timer leads to one activation sequence.
            /// The Action is cached in BackgroundStep on the first tick and reused on later ticks.
            /// </summary>
            internal void OnTimerTick(object sender, EventArgs e) {
                PollTimer.Stop();
                Application.Current.Dispatcher.BeginInvoke(
                    BackgroundStep ?? (BackgroundStep = new Action(QueueIdlePass)),
                    DispatcherPriority.Background);
            }

            /// <summary>
            /// Second hop: waiting for ApplicationIdle lets work queued at higher priorities,
            /// including the Background step that queued this one, finish before the form is
            /// brought forward.
            /// </summary>
            internal void QueueIdlePass() {
                Application.Current.Dispatcher.BeginInvoke(
                    IdleStep ?? (IdleStep = new Action(RunPrintPass)),
                    DispatcherPriority.ApplicationIdle);
            }

            /// <summary>
            /// Activates the preview form and calls SetForegroundWindow only when
            /// GetForegroundWindow reports a different handle. It then gives the form focus.
            /// </summary>
            internal void RunPrintPass() {
                PrintTool.PreviewForm.Activate();
                IntPtr foreground = GetForegroundWindow();
                if (foreground != PrintTool.PreviewForm.Handle) {
                    SetForegroundWindow(PrintTool.PreviewForm.Handle);
                }
                PrintTool.PreviewForm.Focus();
            }
        }

        /// <summary>
        /// Holds the open preview form and the PreviewSetup whose Report and Loader are used when
        /// the preview is rebuilt.
        /// </summary>
        internal sealed class PreviewModel {
            public PrintPreviewFormEx previewForm;
            public PreviewSetup worker;

            /// <summary>
            /// Lets the user pick a report font, starting from the ReportFont setting. The setting
            /// is read as name;size, so 'Arial;12' gives the name 'Arial' and the size 12. The
            /// setting must contain a ';' because index 1 of the split is read.
            /// </summary>
            internal void OnPrintSettingsClick(object sender, ItemClickEventArgs e) {
                System.Windows.Forms.FontDialog fontDialog = new System.Windows.Forms.FontDialog();
                fontDialog.ShowColor = false;
                fontDialog.ShowEffects = true;
                fontDialog.FontMustExist = true;

                string sFontSetting = Properties.Settings.Default.ReportFont;
                float fSize = 10f;
                float.TryParse(sFontSetting.Split(';')[1], out fSize);
                Font font = new Font(sFontSetting.Split(';')[0], fSize);
                fontDialog.Font = font;

                // The preview is rebuilt only on OK. The open form is closed and the old report is
                // disposed and cleared before ShowReportPreview runs again with the same values
                // stored in worker.Loader.Data.
                if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    previewForm.Close();
                    worker.Report.Dispose();
                    worker.Report = null;

                    PreviewQuery data = worker.Loader.Data;
                    ShowReportPreview(data.Owner, data.TableName, data.Data, data.FilterText,
                        data.SelectCommand, data.ShowPreview, data.SortText, data.Table,
                        data.ServerName, data.Title);
                }
            }
        }

        internal sealed class PreviewRefresher {
            public PrintPreviewFormEx previewForm;

            /// <summary>
            /// Setting TopMost on and then off raises the form above other windows without leaving
            /// it pinned on top. The activate, foreground check and focus steps used by
            /// PreviewSetup follow.
            /// </summary>
            internal void RefreshPreview() {
                previewForm.TopMost = true;
                previewForm.TopMost = false;
                previewForm.Activate();
                IntPtr foreground = GetForegroundWindow();
                if (foreground != previewForm.Handle) {
                    SetForegroundWindow(previewForm.Handle);
                }
                previewForm.Focus();
            }
        }

        internal sealed class DeferredPreviewRefresher {
            public PrintPreviewFormEx previewForm;
            public Action deferredRefresh;

            /// <summary>
            /// Queues ApplyPreviewRefresh at Background priority. The delegate is cached in
            /// deferredRefresh, so repeated calls reuse one Action instance.
            /// </summary>
            internal void QueueDeferredRefresh() {
                Application.Current.Dispatcher.BeginInvoke(
                    deferredRefresh ?? (deferredRefresh = new Action(ApplyPreviewRefresh)),
                    DispatcherPriority.Background);
            }

            internal void ApplyPreviewRefresh() {
                previewForm.Activate();
                IntPtr foreground = GetForegroundWindow();
                if (foreground != previewForm.Handle) {
                    SetForegroundWindow(previewForm.Handle);
                }
                previewForm.Focus();
            }
        }

        /// <summary>
        /// Settings for one batch print run, read by BatchPrinter. The ComInfo it needs is held by
        /// BatchPrinter itself.
        /// </summary>
        internal sealed class PrintReportJob {
            public DataSet reportData;
            public ClsReport owner;
            public string reportNames;
            public string sourcePath;
            public string outputFolder;
            public string exportFolder;
            public string fileNamePattern;
            public DataTable reportTable;
            public string exportFormat;
            public short copies;
            public PrintDocumentEventHandler pageHandler;

            /// <summary>
            /// Subscribed to StartPrint of every report BatchPrinter builds, so the printer name is
            /// set from outputFolder as each print starts.
            /// </summary>
            internal void OnPrintPage(object sender, PrintDocumentEventArgs e) {
                e.PrintDocument.PrinterSettings.PrinterName = outputFolder;
            }
        }

        internal sealed class BatchPrinter {
            public ComInfo comInfo;
            public PrintReportJob job;

            /// <summary>
            /// For each non-blank entry in reportNames, builds a new XtraReport over reportData,
            /// hooks the StartPrint handler, loads the layout file, applies parameters and prints
            /// the report copies times. Any exception skips the remaining entries and is shown in a
            /// message box.
            /// </summary>
            internal void PrintBatch() {
                try {
                    DataSet reportData = job.reportData;
                    Mouse.OverrideCursor = Cursors.Wait;

                    job.owner.PrintSuccess = false;
                    // For example, 'a.repx|b.repx|' yields three entries, and the blank check
                    // skips the empty last one.
                    string[] aReportFile = job.reportNames.Split('|');
                    for (int r = 0; r < aReportFile.Length; r++) {
                        if (!Misc.IsNotNullOrEmptyOrWhiteSpace(aReportFile[r])) continue;

                        // When sourcePath matches either resource string, the thread culture
                        // becomes the system culture with another culture's number format but the
                        // system currency symbol. Clone gives a writable copy, so the shared
                        // SysCultureInfo is not changed.
                        bool lSetCulture = job.sourcePath.Trim() == ResourceStringReader.ReadCompressedString(125)
                            || job.sourcePath.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132);

                        if (lSetCulture) {
                            CultureInfo culFormat = (CultureInfo)StartupBase.SysObj.SysCultureInfo.Clone();
                            culFormat.NumberFormat = new CultureInfo(ResourceStringReader.ReadCompressedString(153)).NumberFormat;
                            culFormat.NumberFormat.CurrencySymbol = StartupBase.SysObj.SysCultureInfo.NumberFormat.CurrencySymbol;
                            Thread.CurrentThread.CurrentCulture = culFormat;
                        }

                        XtraReport xrpb = new XtraReport();
                        xrpb.DataSource = reportData;
                        MergeSharedFilters(xrpb);

                        // The handler is created once per job and cached in pageHandler, so every
                        // report in the loop subscribes the same delegate.
                        xrpb.PrintingSystem.StartPrint += job.pageHandler
                            ?? (job.pageHandler = new PrintDocumentEventHandler(job.OnPrintPage));

                        xrpb.LoadLayout(aReportFile[r]);
                        SetReportParameters(xrpb, job.exportFolder, job.fileNamePattern, aReportFile[r],
                            job.reportTable, true, job.sourcePath, comInfo);

                        job.owner.PrepareReportData(reportData);

                        if (Properties.Settings.Default.ShowWatermark) {
                            job.owner.AddWatermark(xrpb.PrintingSystem, ResourceStringReader.ReadCompressedString(86));
                        }

                        // For this export format, the loaded layout is saved to a temporary file
                        // and loaded into a second report, which is shown in a print dialog before
                        // the file is deleted. The value 2 is then written into the first row of a
                        // table in reportData before the regular copies print.
                        if (job.exportFormat == ResourceStringReader.ReadCompressedString(807)) {
                            xrpb.SaveLayout(ResourceStringReader.ReadCompressedString(4638));

                            XtraReport xrpCopy = new XtraReport();
                            xrpCopy.DataSource = reportData;
                            MergeSharedFilters(xrpCopy);
                            xrpCopy.LoadLayout(ResourceStringReader.ReadCompressedString(4638));
                            xrpCopy.ShowPrintMarginsWarning = false;
                            xrpCopy.CreateDocument();
                            xrpCopy.PrintDialog();

                            File.Delete(ResourceStringReader.ReadCompressedString(4638));

                            reportData.Tables[ResourceStringReader.ReadCompressedString(8)].Rows[0][ResourceStringReader.ReadCompressedString(56)] = 2;
                        }

                        // With copies at zero or below, the loop never runs and xrpb prints
                        // nothing.
                        for (int c = 0; c < job.copies; c++) {
                            xrpb.ShowPrintMarginsWarning = false;
                            xrpb.Print();
                        }

                        xrpb.Dispose();
                        xrpb = null;

                        // Collects, waits for pending finalizers, then collects again, so objects
                        // released by those finalizers are reclaimed too.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();

                        // Same test as lSetCulture. The thread culture goes back to the system
                        // culture after this layout has printed.
                        if (job.sourcePath.Trim() == ResourceStringReader.ReadCompressedString(125)
                            || job.sourcePath.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132)) {
                            Thread.CurrentThread.CurrentCulture = StartupBase.SysObj.SysCultureInfo;
                        }
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                } catch (Exception ex) {
                    MessageBoxResult rc = MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Settings for an export run. Its OnPrintPage likewise sets the printer name from
        /// outputFolder when printing starts.
        /// </summary>
        internal sealed class ExportJob {
            public ClsReport owner;
            public string reportNames;
            public string sourcePath;
            public string outputFolder;
            public DataSet reportData;
            public string documentTitle;
            public string exportFolder;
            public DataTable reportTable;
            public string tempFolder;
            public string archiveFolder;
            public string exportFormat;
            public short copies;
            public PrintDocumentEventHandler pageHandler;

            internal void OnPrintPage(object sender, PrintDocumentEventArgs e) {
                e.PrintDocument.PrinterSettings.PrinterName = outputFolder;
            }
        }

        internal sealed partial class ExportJobHolder {
            /// <summary>
            /// Pairs a ComInfo with the ExportJob it is used with.
            /// </summary>
            public ComInfo ComInfoRef;
            public ExportJob Session;
        }
    }
}
