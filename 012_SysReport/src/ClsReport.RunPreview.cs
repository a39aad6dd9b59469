/*
 * Builds DevExpress reports from a pipe-separated list of layout files, all bound to one shared
 * DataSet, and either previews them or hands them to a delay timer. PreviewContext holds the run's
 * inputs, and PrintReports creates one PrintJob per existing file. For each job it wires the
 * preview form's events, loads the layout and parameters, and builds the document. PrintJob
 * disposes its form, tool and report when the preview closes, and can queue a background
 * dispatcher call that brings the preview to the front. FontSettingsHandler backs an added toolbar
 * button that saves a chosen font, closes the preview and calls Host.Run again with the stored
 * arguments.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using App.Instances;
using DevExpress.XtraBars;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraReports.UI;

namespace SysReport
{
    public partial class ClsReport : MarshalByRefObject
    {
        internal sealed partial class PreviewContext
        {
            public DataSet Data;
            public ClsReport Host;
            /// <summary>
            /// File paths separated by '|'; the whole string is also passed to SetReportParameters
            /// and reused by Host.Run after a font change.
            /// </summary>
            public string PageList;
            /// <summary>
            /// After trimming, "0" or "BRE" (any case) switches the thread culture to en-GB while
            /// keeping the system number format and short date pattern.
            /// </summary>
            public string SignatureType;
            /// <summary>
            /// Used as the printer name when printing starts, see OnPrintPage.
            /// </summary>
            public string StatusText;
            public string ReportName;
            public string BandLayout;
            public DataTable ParameterTable;
            public DalnoLio.ComInfo ConnectionInfo;
            public bool IsPreview;
            public bool IsSilent;
            /// <summary>
            /// The value "RptPOReport" triggers an extra direct print of a copy before the main
            /// document is rebuilt.
            /// </summary>
            public string ExportFormat;
            /// <summary>
            /// Both handlers are created on first use and stored, so every job in the loop
            /// subscribes the same delegate instance.
            /// </summary>
            public PrintDocumentEventHandler PrintDocumentHandler;
            public EventHandler CompletedHandler;

            internal void PrintReports()
            {
                try
                {
                    Res.InitializeStrings();
                    DataSet ds = Data;
                    // The data is prepared once, before the loop, so every layout file binds to
                    // the same prepared DataSet.
                    Host.PrepareReportData(ds);
                    string[] ReportFile = PageList.Split('|');
                    for (int i = 0; i < ReportFile.Length; i++)
                    {
                        // Missing paths are skipped with no message; an empty PageList splits into
                        // one empty entry, which File.Exists rejects.
                        if (File.Exists(ReportFile[i]))
                        {
                            PrintJob job = new PrintJob();
                            job.Context = this;
                            // The culture is reset at the start of each file so an en-GB switch
                            // from the previous file does not carry over.
                            Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                            if (SignatureType.Trim().Equals("0") || SignatureType.Trim().ToUpper().Equals("BRE"))
                            {
                                // Month names and long patterns come from en-GB, while numbers and
                                // the short date follow the system culture.
                                CultureInfo info = new CultureInfo("en-GB");
                                info.NumberFormat = DalnoLio.StartupBase.SysObj.SysCultureInfo.NumberFormat;
                                info.DateTimeFormat.ShortDatePattern = DalnoLio.StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
                                Thread.CurrentThread.CurrentCulture = info;
                            }

                            job.ReportDocument = new XtraReport();
                            job.ReportDocument.DataSource = ds;
                            MergeSharedFilters(job.ReportDocument);
                            job.PrintTool = new ReportPrintTool(job.ReportDocument);
                            Act.ReplaceForm(ResourceStringReader.ReadCompressedString(3545), job.PrintTool.PreviewForm);
                            Act.DisposeAllForms();

                            // Each job gets its own close handler, so closing one preview disposes
                            // only that job's form, tool and report.
                            job.PrintTool.PreviewForm.FormClosed += new FormClosedEventHandler(job.OnPreviewFormClosed);
                            job.PrintTool.PreviewForm.Shown += HandlerCache.Instance.MaximizeOnShown;
                            // On the first job the null-coalescing assignment stores the new
                            // delegate; later jobs reuse it.
                            job.PrintTool.PrintingSystem.StartPrint += PrintDocumentHandler ?? (PrintDocumentHandler = new PrintDocumentEventHandler(OnPrintPage));
                            job.PrintTool.PreviewForm.KeyPreview = true;
                            job.PrintTool.PreviewForm.KeyDown += new KeyEventHandler(Host.PreviewForm_KeyDown);
                            job.ReportDocument.LoadLayout(ReportFile[i]);
                            // Runs after LoadLayout so it works on the loaded layout rather than
                            // the empty report.
                            SetReportParameters(job.ReportDocument, ReportName, BandLayout, PageList, ParameterTable, true, SignatureType, ConnectionInfo);
                            // The export handler is given this file's path, not the whole list.
                            job.PrintTool.PrintingSystem.AddCommandHandler(new ExportCommandHandler(ReportName, job.ReportDocument, ds, ReportFile[i]));
                            job.PrintTool.PreviewForm.Load += new EventHandler(Host.PreviewForm_Load);
                            job.PrintTool.PreviewForm.Load += CompletedHandler ?? (CompletedHandler = new EventHandler(AddFontButton));

                            // false builds the pages in the foreground, so the document is
                            // complete before the code below reads or prints it.
                            job.ReportDocument.CreateDocument(false);
                            job.ReportDocument.ExportOptions.Xlsx.ExportMode = XlsxExportMode.SingleFile;
                            // The current layout is saved to a file, loaded into a separate report
                            // on the same DataSet, printed directly, and the file is deleted. A
                            // field in the first row is then set to 2, and the main document is
                            // rebuilt so it shows the new value.
                            if (ExportFormat.Equals("RptPOReport"))
                            {
                                job.ReportDocument.SaveLayout(ResourceStringReader.ReadCompressedString(4638));
                                XtraReport copyReport = new XtraReport();
                                copyReport.DataSource = ds;
                                MergeSharedFilters(copyReport);
                                copyReport.LoadLayout(ResourceStringReader.ReadCompressedString(4638));
                                copyReport.CreateDocument(false);
                                copyReport.Print();
                                copyReport.Dispose();
                                File.Delete(ResourceStringReader.ReadCompressedString(4638));
                                ds.Tables[ResourceStringReader.ReadCompressedString(8)].Rows[0][ResourceStringReader.ReadCompressedString(56)] = 2;
                                job.ReportDocument.CreateDocument(false);
                            }
                            // Any list with two or more files is always previewed; only a single
                            // file without IsPreview goes to the delay timer.
                            if (IsPreview || ReportFile.Length > 1)
                            {
                                job.PrintTool.ShowPreview();
                                if (SignatureType.Trim().Equals("0") || SignatureType.Trim().ToUpper().Equals("BRE"))
                                    Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                            }
                            else
                            {
                                DelayedPrint delayed = new DelayedPrint();
                                delayed.Job = job;
                                delayed.DelayTimer = new DispatcherTimer();
                                // The interval is 1000 ms.
                                delayed.DelayTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
                                delayed.DelayTimer.Tick += new EventHandler(delayed.OnIdleRefresh);
                                delayed.DelayTimer.Start();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception in any file ends the loop, so later files in the list are not
                    // processed; the message shows the exception's source and text.
                    System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(string.Format(ResourceStringReader.ReadCompressedString(6036), ex.Source, ex.Message));
                }
            }

            internal void OnPrintPage(object sender, PrintDocumentEventArgs e)
            {
                // Sets the target printer to StatusText whenever the printing system starts a
                // print.
                e.PrintDocument.PrinterSettings.PrinterName = StatusText;
            }

            internal void AddFontButton(object sender, EventArgs e)
            {
                FontSettingsHandler handler = new FontSettingsHandler();
                handler.Context = this;
                // Runs on the preview form's Load, so the sender is cast to PrintPreviewFormEx and
                // the button is inserted at position 22 of the form's first bar.
                handler.PreviewForm = sender as PrintPreviewFormEx;
                BarButtonItem btnfont = new BarButtonItem(handler.PreviewForm.PrintBarManager, "Print2");
                btnfont.ItemClick += new ItemClickEventHandler(handler.ShowFontDialog);
                BarItemLink fontLink = handler.PreviewForm.PrintBarManager.Bars[0].ItemLinks.Insert(22, btnfont);
            }
        }

        internal sealed class PrintJob
        {
            public ReportPrintTool PrintTool;
            public XtraReport ReportDocument;
            public PreviewContext Context;
            public Action CleanupAction;
            public Action PrintAction;

            internal void OnPreviewFormClosed(object sender, FormClosedEventArgs e)
            {
                Form form = sender as Form;
                // Removing a new delegate works because delegates with the same target and method
                // compare equal, so this detaches the handler added in PrintReports.
                form.KeyDown -= new KeyEventHandler(Context.Host.PreviewForm_KeyDown);
                form.Dispose();
                PrintTool.Dispose();
                PrintTool = null;
                ReportDocument.Dispose();
                ReportDocument = null;
                // Forces a full collection, including finalizers, after the report resources are
                // released.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }

            internal void QueueCleanup()
            {
                // Uses the WPF application's dispatcher; Background priority lets input and
                // rendering work run before ProcessQueuedPrint. The delegate is cached in
                // CleanupAction so repeated calls reuse one instance.
                Dispatcher dispatcher = System.Windows.Application.Current.Dispatcher;
                Action action = CleanupAction;
                if (action == null)
                {
                    action = CleanupAction = new Action(ProcessQueuedPrint);
                }
                DispatcherOperation operation = dispatcher.BeginInvoke(action, DispatcherPriority.Background);
            }

            internal void ProcessQueuedPrint()
            {
                PrintTool.PreviewForm.Show();
                IntPtr foreground = ClsReport.GetForegroundWindow();
                // SetForegroundWindow is called only when another window holds the foreground;
                // Activate is always called afterwards.
                if (foreground != PrintTool.PreviewForm.Handle)
                {
                    bool activated = ClsReport.SetForegroundWindow(PrintTool.PreviewForm.Handle);
                }
                PrintTool.PreviewForm.Activate();
            }
        }

        internal sealed class FontSettingsHandler
        {
            public PrintPreviewFormEx PreviewForm;
            public PreviewContext Context;

            internal void ShowFontDialog(object sender, ItemClickEventArgs e)
            {
                FontDialog fontDialog = new FontDialog();
                fontDialog.ShowColor = false;
                fontDialog.ShowApply = true;
                fontDialog.ShowEffects = true;
                // The ReportFont setting is stored as "name;size"; the font name is the part
                // before ';' and the size is parsed from the part after it.
                string fontSetting = Properties.Settings.Default.ReportFont;
                float fFontSize = 10f;
                float.TryParse(fontSetting.Split(';')[1], out fFontSize);
                Font itemFont = new Font(fontSetting.Split(';')[0], fFontSize);
                fontDialog.Font = itemFont;

                if (fontDialog.ShowDialog() == DialogResult.OK)
                {
                    // The chosen size, as text, must equal a value read from resources; any other
                    // size is refused with a message, and nothing is saved.
                    if (!fontDialog.Font.Size.ToString().Equals(ResourceStringReader.ReadCompressedString(6062)))
                        System.Windows.MessageBox.Show("Font not support. Please try again!");
                    else
                    {
                        string fKeyValue = "SysFontSize";
                        string fontName = fontDialog.Font.Name;
                        string separator = ";";
                        float fontSize = fontDialog.Font.SizeInPoints;
                        // Saved in the same "name;size" form that is parsed above, so the next
                        // dialog opens with this font.
                        Properties.Settings.Default.ReportFont = string.Concat(fontName, separator, fontSize.ToString());
                        Properties.Settings.Default.Save();
                        PreviewForm.Close();
                        // The run is started again with the context's stored arguments so the
                        // reports are rebuilt after the preview has closed.
                        Context.Host.Run(Context.PageList, Context.Data, Context.ReportName, Context.IsPreview, Context.IsSilent, Context.BandLayout, Context.ParameterTable, Context.SignatureType, Context.StatusText, Context.ExportFormat);
                    }
                }
            }
        }

        internal sealed partial class DelayedPrint
        {
            /// <summary>
            /// Pairs the delay timer with the job it was started for in PrintReports.
            /// </summary>
            public DispatcherTimer DelayTimer;
            public PrintJob Job;
        }
    }
}
