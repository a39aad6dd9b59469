/*
 * Builds a DevExpress print preview for a report, along with the small handler objects that share
 * their state through public fields. ReportLoader.Load picks the thread culture, loads the dataset
 * schema through a SqlDataAdapter on a pooled connection and wires the report into a
 * ReportPrintTool and its preview form. It then creates the document and starts a one-second
 * DispatcherTimer. When the preview loads, a toolbar button is added to it, and the font settings
 * handler saves a chosen font and rebuilds the report from its stored context. IdlePrintHandler
 * and PrintPreviewState regenerate the document, bring the preview window to the front, and
 * dispose everything when the form closes.
 */
using App.Instances;
using DevExpress.XtraBars;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraReports.UI;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace SysReport
{
    public partial class ClsReport : MarshalByRefObject
    {
        #region 보고서 미리보기 기능
        internal sealed partial class PrintPreviewState
        {
            /// <summary>
            /// Expects to be subscribed to a Form's FormClosed event, because sender is cast and
            /// used without a null check. The key handler is detached before the form is disposed.
            /// </summary>
            internal void OnFormClosed(object sender, FormClosedEventArgs e)
            {
                Form TForm = sender as Form;
                TForm.KeyDown -= new System.Windows.Forms.KeyEventHandler(Context.Builder.Host.PreviewForm_KeyDown);
                TForm.Dispose();
                // Nulling PrintTool and Report after disposal leaves this state object holding no
                // reference to either of them.
                PrintTool.Dispose();
                PrintTool = null;
                Report.Dispose();
                Report = null;
                // Collecting, waiting for finalizers and then collecting again also reclaims
                // objects that are released only by finalizers run in the first pass.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }

            internal void ScheduleCleanup()
            {
                // The delegate is created once and cached in CleanupAction, so repeated calls
                // reuse it. Running it needs a WPF Application.Current, and the work runs after
                // higher-priority dispatcher work.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(CleanupAction ?? (CleanupAction = new Action(RunCleanup)), DispatcherPriority.Background, Array.Empty<object>());
            }

            internal void RunCleanup()
            {
                // Activates the preview, and calls SetForegroundWindow only when another window's
                // handle is currently in front; Focus runs in either case.
                PrintTool.PreviewForm.Activate();
                IntPtr TForeground = ClsReport.GetForegroundWindow();
                if (TForeground != PrintTool.PreviewForm.Handle)
                {
                    ClsReport.SetForegroundWindow(PrintTool.PreviewForm.Handle);
                }
                PrintTool.PreviewForm.Focus();
            }
        }

        internal sealed class ShowReportFormHandler
        {
            public PrintPreviewFormEx PreviewForm;
            public ShowReportContext Context;

            public ShowReportFormHandler()
            {
            }

            internal void OnSettingsClick(object sender, ItemClickEventArgs e)
            {
                FontDialog Fd = new FontDialog();

                Fd.AllowScriptChange = false;
                Fd.ShowColor = true;
                Fd.ShowEffects = true;

                // The stored value must contain at least two ';'-separated parts, with the font
                // name first and the size second.
                string TUserValue = Properties.Settings.Default.ReportFont;
                string[] TOption = TUserValue.Split(';');
                float TSize = 10;

                float.TryParse(TOption[1], out TSize);
                Font TFont = new Font(TOption[0], TSize);

                Fd.Font = TFont;

                if (Fd.ShowDialog() == DialogResult.OK)
                {
                    // Only a font whose style text matches the resource string is accepted. Any
                    // other choice shows a message, and nothing is saved.
                    if (Fd.Font.Style.ToString() != ResourceStringReader.ReadCompressedString(6062))
                        System.Windows.MessageBox.Show(ResourceStringReader.ReadCompressedString(6077));
                    else
                    {
                        string TPropertyName = ResourceStringReader.ReadCompressedString(6158);
                        string TReportUserValue = Fd.Font.Name;
                        string TTitleName = ResourceStringReader.ReadCompressedString(3965);
                        float TFloat = Fd.Font.Size;
                        // The saved setting is composed from the font name, a resource string and
                        // the font size converted to text.
                        Properties.Settings.Default.ReportFont = Conversion.GetAdmString(TReportUserValue, TTitleName, Conversion.GetTypeString(ref TFloat));
                        Properties.Settings.Default.Save();
                        // The order matters: the setting is saved first, then the open forms and
                        // this preview are closed, and ShowReport is called again with every
                        // stored context value so the report is rebuilt under the new setting.
                        Act.DisposeAllForms();
                        PreviewForm.Close();
                        Context.Host.ShowReport(Context.ReportNames, Context.ReportData, Context.OutputPath, Context.HasMultipleNames, Context.ExportEnabled, Context.SourceTable, Context.LanguageCode, Context.PreviewTitle, Context.PageSetupMode, Context.BandSettings, Context.ColumnWidths, Context.BandName);
                    }
                }
            }
        }

        internal sealed class BandPrinter
        {
            public XRSubreport Subreport;
            public PrintPreviewState CleanupHandler;

            public BandPrinter()
            {
            }

            /// <summary>
            /// XRSubReport 안의 보고서에 메인 데이터를 넘긴다.
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            internal void OnSubreportPrint(object sender, PrintEventArgs e)
            {
                // The source is reassigned from the shared context each time this handler runs, so
                // the subreport always uses the current main data.
                Subreport.ReportSource.DataSource = CleanupHandler.Context.Data;
            }
        }

        internal sealed class IdlePrintHandler
        {
            public DispatcherTimer PollTimer;
            public PrintPreviewState PrintHandler;

            public IdlePrintHandler()
            {
            }

            internal void OnPollTick(object sender, EventArgs e)
            {
                // Regenerates the document, then restores the system culture when the trimmed
                // language code equals the first resource string, or its upper-cased form equals
                // the second.
                PrintHandler.Report.CreateDocument();
                if (PrintHandler.Context.Builder.LanguageCode.Trim() == ResourceStringReader.ReadCompressedString(125) || PrintHandler.Context.Builder.LanguageCode.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                    Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                // Stopping the timer makes this tick run only once per Start.
                PollTimer.Stop();
                // Work is deferred in two stages: ScheduleCleanup is queued at ApplicationIdle,
                // and it in turn queues RunCleanup at Background priority.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(PrintHandler.ClosePreviewAction ?? (PrintHandler.ClosePreviewAction = new Action(PrintHandler.ScheduleCleanup)), DispatcherPriority.ApplicationIdle, Array.Empty<object>());
            }
        }

        internal sealed class PreviewQuery
        {
            /// <summary>
            /// Compared, after trimming, with two resource strings to decide whether a modified
            /// number culture is used while loading.
            /// </summary>
            public string ServerName;
            public DataSet Data;
            public string SelectCommand;
            public ClsReport Owner;
            /// <summary>
            /// Applied as the printer name when printing starts.
            /// </summary>
            public string Title;
            public string TableName;
            public string FilterText;
            public string SortText;
            public DataTable Table;
            public bool ShowPreview;

            public PreviewQuery()
            {
            }

            internal void OnPrintDocument(object sender, PrintDocumentEventArgs e)
            {
                // Runs on the printing system's StartPrint, overriding whichever printer was
                // selected with the query's Title.
                e.PrintDocument.PrinterSettings.PrinterName = Title;
            }
        }

        internal sealed class ReportLoader
        {
            public DalnoLio.ComInfo ComSettings;
            public PreviewQuery Data;

            public ReportLoader()
            {
            }

            internal void Load()
            {
                PreviewSetup TSetup = new PreviewSetup();
                TSetup.Loader = this;
                // The system culture is set first, so a server name that matches neither resource
                // string keeps that culture.
                Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                DataSet LoadDataSet;
                int TConnectionIndex;
                SqlDataAdapter TAdapter;
                if (Data.ServerName.Trim() == ResourceStringReader.ReadCompressedString(125) || Data.ServerName.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                {
                    // Clone gives a writable copy, so the shared system culture itself is left
                    // unchanged. The copy takes the number format of another specific culture but
                    // keeps the system currency symbol.
                    CultureInfo TCulture = (CultureInfo)DalnoLio.StartupBase.SysObj.SysCultureInfo.Clone();
                    TCulture.NumberFormat = CultureInfo.CreateSpecificCulture(ResourceStringReader.ReadCompressedString(153)).NumberFormat;
                    TCulture.NumberFormat.CurrencySymbol = DalnoLio.StartupBase.SysObj.SysCultureInfo.NumberFormat.CurrencySymbol;
                    Thread.CurrentThread.CurrentCulture = TCulture;
                }

                TSetup.Report = new XtraReport();
                LoadDataSet = Data.Data;
                // The same index selects both the status slot that is set to 1 and the connection
                // the adapter uses.
                TConnectionIndex = DalnoLio.StartupBase.SysObj.AvailableConnectionNo();
                DalnoLio.StartupBase.SysObj.QConnectStatus[TConnectionIndex] = 1;
                TAdapter = new SqlDataAdapter(Data.SelectCommand, DalnoLio.StartupBase.SysObj.QConnection[TConnectionIndex]);

                // SchemaType.Source loads only the table structure from the command, so no rows
                // are fetched by this call.
                TAdapter.FillSchema(LoadDataSet, SchemaType.Source);
                Data.Owner.PrepareReportData(LoadDataSet);

                TSetup.Report.DataSource = LoadDataSet;
                TSetup.Report.DataAdapter = TAdapter;
                ClsReport.MergeSharedFilters(TSetup.Report);

                TSetup.PrintTool = new ReportPrintTool(TSetup.Report);
                Act.ReplaceForm(ResourceStringReader.ReadCompressedString(6184), TSetup.PrintTool.PreviewForm);
                Act.DisposeAllForms();

                TSetup.PrintTool.PrintingSystem.StartPrint += new PrintDocumentEventHandler(Data.OnPrintDocument);
                // KeyPreview lets the form receive key presses before its focused control does, so
                // the owner's KeyDown handler sees them.
                TSetup.PrintTool.PreviewForm.KeyPreview = true;
                TSetup.PrintTool.PreviewForm.KeyDown += new System.Windows.Forms.KeyEventHandler(Data.Owner.PreviewForm_KeyDown);
                TSetup.Report.DataMember = Data.TableName;
                SetReportParameters(TSetup.Report, Data.FilterText, Data.SortText, Data.TableName, Data.Table, true, Data.ServerName, ComSettings);
                // The Load handlers run in subscription order: the owner's handler first, then the
                // one that adds the toolbar button.
                TSetup.PrintTool.PreviewForm.Load += new EventHandler(Data.Owner.PreviewForm_Load);
                TSetup.PrintTool.PreviewForm.Load += new EventHandler(TSetup.OnPreviewLoaded);
                TSetup.Report.ShowPrintMarginsWarning = true;
                // Setting parameters runs under the modified culture, and the system culture is
                // restored here, before the document is created.
                if (Data.ServerName.Trim() == ResourceStringReader.ReadCompressedString(125) || Data.ServerName.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                    Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;

                TSetup.Report.CreateDocument();

                TSetup.PollTimer = new DispatcherTimer();
                // The 1000 ms interval means OnTimerTick first runs about one second after the
                // document has been created.
                TSetup.PollTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
                TSetup.PollTimer.Tick += new EventHandler(TSetup.OnTimerTick);
                TSetup.PollTimer.Start();
            }
        }

        internal sealed partial class PreviewSetup
        {
            public XtraReport Report;
            public DispatcherTimer PollTimer;
            public ReportPrintTool PrintTool;
            public ReportLoader Loader;
            public Action IdleStep;
            public Action BackgroundStep;

            public PreviewSetup()
            {
            }

            internal void OnPreviewLoaded(object sender, EventArgs e)
            {
                // PreviewModel carries this setup and the preview form to the button's click
                // handler, and sender must be a PrintPreviewFormEx.
                PreviewModel TModel = new PreviewModel();
                TModel.worker = this;
                TModel.previewForm = sender as PrintPreviewFormEx;
                BarButtonItem TFontButton = new BarButtonItem(TModel.previewForm.PrintBarManager, ResourceStringReader.ReadCompressedString(6053));
                TFontButton.ItemClick += new ItemClickEventHandler(TModel.OnPrintSettingsClick);
                // The new button is inserted at position 22 of the first toolbar of the preview's
                // bar manager.
                BarItemLink TFontLink = TModel.previewForm.PrintBarManager.Bars[0].ItemLinks.Insert(22, TFontButton);
            }
        }
        #endregion
    }
}
