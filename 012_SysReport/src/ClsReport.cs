/*
 * Serves as the remotable entry point the launcher calls to print, preview, count pages of,
 * export, copy and design report layouts. Most public calls copy their arguments into a small job
 * or context object, attach company information from Lib.GetComInfo, and run that object's method
 * with Dispatcher.Invoke on the owner window's dispatcher, so report UI work happens on the
 * window's thread. GetPageCount instead builds its report inline. Layout lists are '|'-separated
 * paths. SetReportParameters fills parameters and fonts before a document is built, and the
 * designer handlers wire Escape-to-close and a customised property grid once the design form is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using DevExpress.XtraVerticalGrid;
using DevExpress.XtraVerticalGrid.Events;
using Microsoft.Win32;
using DalnoLio;
using GarviDor;
using LorlaNor;
using DevExpress.XtraEditors.Repository;
using System.ComponentModel;
using DevExpress.XtraPrinting;
using System.Windows.Forms;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraReports.Parameters;
using App.Instances;
using MessageBox = System.Windows.MessageBox;
using Form = System.Windows.Forms.Form;
using TextAlignment = DevExpress.XtraPrinting.TextAlignment;

namespace SysReport
{
    public partial class ClsReport : MarshalByRefObject
    {
        #region Main body
        /// <summary>The launcher's main window; every job runs on its dispatcher.</summary>
        private readonly Window ownerWindow;

        /// <summary>Cleared when a print or count starts.</summary>
        internal bool PrintSuccess;

        /// <summary>The data set the last report was built from; the designer's property grid offers its tables.</summary>
        private DataSet designDataSet;

        /// <summary>Property-grid fields that always get a plain text editor, besides the one fixed name in MatchesFilter.</summary>
        private readonly string[] excludedPaths = new string[0];

        /// <summary>The language ApplyCellAlignment lays out for ("" or "Ms").</summary>
        private static string defaultLanguage = "";

        /// <summary>The script references every report gets: this assembly, whose public statics (GetMau, GetLan,
        /// GetPathTemplateReport, ...) report scripts call.</summary>
        private static readonly string[] sharedFilters = { typeof(ClsReport).Assembly.Location };

        /// <summary>
        /// The window is kept only for its Dispatcher, which every dispatched job goes through, so
        /// form must be non-null before any public call that dispatches.
        /// </summary>
        public ClsReport(Window form)
        {
            ownerWindow = form;
        }

        /// <summary>
        /// Win32 imports for reading and setting the foreground window.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Prints or previews each layout of the '|'-separated list (PreviewContext.PrintReports).</summary>
        public void Run(string filePath, DataSet dataSource, string titleReport, bool isPreview, bool isSilent, string refReport, DataTable dtReport, string lang, string printerName, string pre_show)
        {
            // Arguments land in context properties whose names differ from the argument names:
            // lang becomes SignatureType, printerName StatusText and pre_show ExportFormat. Keep
            // this mapping in step when changing either side.
            PreviewContext context = new PreviewContext();
            context.Host = this;
            context.PageList = filePath;
            context.Data = dataSource;
            context.ReportName = titleReport;
            context.IsPreview = isPreview;
            context.IsSilent = isSilent;
            context.BandLayout = refReport;
            context.ParameterTable = dtReport;
            context.SignatureType = lang;
            context.StatusText = printerName;
            context.ExportFormat = pre_show;
            // Company information is read before the job is dispatched, so it is fetched on the
            // calling thread.
            context.ConnectionInfo = Lib.GetComInfo("");
            // Invoke blocks until PrintReports finishes on the window's thread. Background
            // priority lets pending input and rendering run first.
            ownerWindow.Dispatcher.Invoke(DispatcherPriority.Background, new Action(context.PrintReports));
        }

        /// <summary>Previews, or prints at once, each layout of the '|'-separated list (ShowReportContext.GenerateReports).</summary>
        public void ShowReport(string filePath, DataSet dataSource, string titleReport, bool isPrint, bool isExport, DataTable dtReport, string lang, string printerName, string pre_show, string subReports, string columnWidths, string bandtypeforadd)
        {
            // The mapping is again by position: isPrint is stored as HasMultipleNames, titleReport
            // as OutputPath, printerName as PreviewTitle and pre_show as PageSetupMode.
            ShowReportContext context = new ShowReportContext();
            context.Host = this;
            context.ReportNames = filePath;
            context.ReportData = dataSource;
            context.OutputPath = titleReport;
            context.HasMultipleNames = isPrint;
            context.ExportEnabled = isExport;
            context.SourceTable = dtReport;
            context.LanguageCode = lang;
            context.PreviewTitle = printerName;
            context.PageSetupMode = pre_show;
            context.BandSettings = subReports;
            context.ColumnWidths = columnWidths;
            context.BandName = bandtypeforadd;
            context.ComSettings = Lib.GetComInfo("");
            ownerWindow.Dispatcher.Invoke(DispatcherPriority.Background, new Action(context.GenerateReports));
        }

        /// <summary>Previews a report over the rows that the select command reads (ReportLoader.Load).</summary>
        internal static void ShowReportPreview(ClsReport owner, string tableName, DataSet dataSource, string filterText, string selectCommand, bool showPreview, string sortText, DataTable dtReport, string lang, string printerName)
        {
            // loader.Data must exist before its fields are set. lang is stored as ServerName and
            // printerName as Title.
            ReportLoader loader = new ReportLoader();
            loader.Data = new PreviewQuery();
            loader.Data.Owner = owner;
            loader.Data.TableName = tableName;
            loader.Data.Data = dataSource;
            loader.Data.FilterText = filterText;
            loader.Data.SelectCommand = selectCommand;
            loader.Data.ShowPreview = showPreview;
            loader.Data.SortText = sortText;
            loader.Data.Table = dtReport;
            loader.Data.ServerName = lang;
            loader.Data.Title = printerName;
            loader.ComSettings = Lib.GetComInfo("");
            // Being static, this reaches the window through owner, so owner must be non-null.
            owner.ownerWindow.Dispatcher.Invoke(DispatcherPriority.Background, new Action(loader.Load));
        }

        /// <summary>
        /// Sets a report up for printing, walking it from the report down through every control (isFirst marks the
        /// top call). The top report's parameters get what the layout asks for by name: the company information
        /// (ComInfo's M_TEN_CTY, M_DIA_CHI, ...), the report strings of Res (ReportPreparer, M_PAGE_F_REP, M_RSFONT,
        /// M_RTFONT), the given titleReport, refReport, filePath and lang, and the columns of dtReport's first row
        /// (these win); a parameter that nothing names keeps its value. Every control gets the report font,
        /// "name;size", in its own style: the user's ReportFont, else Res.M_RSFONT, else Res.M_RTFONT. In each
        /// container the controls named stem + "Name", "Value", "Size" and "Line" are laid out as a name/value pair by
        /// ApplyCellAlignment.
        /// </summary>
        internal static void SetReportParameters(object parent_control, string titleReport, string refReport, string filePath, DataTable dtReport, bool isFirst, string lang, ComInfo ci)
        {
            // Anything that is not an XRControl, null included, ends the walk for that branch.
            XRControl parent = parent_control as XRControl;
            if (parent == null) return;
            XtraReport report = parent_control as XtraReport;
            // The recursive calls pass isFirst as false, so only the control passed in at the top
            // gets its parameters filled, and only when it is an XtraReport.
            if (isFirst && report != null)
            {
                // Keys are case-insensitive, so a parameter named m_ten_cty still matches
                // M_TEN_CTY. Later writes win: ComInfo properties first, then the Res strings and
                // arguments, then dtReport's columns. For example, a dtReport column named
                // titleReport replaces the titleReport argument.
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Every public property of ComInfo is read by reflection, so a property added
                // there becomes a usable parameter name without changes here. ci must be non-null
                // on this path.
                foreach (PropertyInfo property in typeof(ComInfo).GetProperties())
                    values[property.Name] = property.GetValue(ci, null);
                values["ReportPreparer"] = Res.ReportPreparer;
                values["M_PAGE_F_REP"] = Res.M_PAGE_F_REP;
                values["M_RSFONT"] = Res.M_RSFONT;
                values["M_RTFONT"] = Res.M_RTFONT;
                values["titleReport"] = titleReport;
                values["refReport"] = refReport;
                values["filePath"] = filePath;
                values["lang"] = lang;
                // Only the first row is used; a null or empty table adds nothing.
                if (dtReport != null && dtReport.Rows.Count > 0)
                    foreach (DataColumn column in dtReport.Columns)
                        values[column.ColumnName] = dtReport.Rows[0][column];
                object value;
                // Parameters with no matching key keep the value stored in the layout.
                foreach (Parameter parameter in report.Parameters)
                    if (values.TryGetValue(parameter.Name, out value))
                        parameter.Value = value;
            }

            // A size that is missing or does not parse reads as 10, the font dialogs' default.
            string font = new[] { Properties.Settings.Default.ReportFont, Res.M_RSFONT, Res.M_RTFONT }.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f));
            // font is the first non-blank of the three settings. If all are blank, the control's
            // font is left untouched.
            if (font != null)
            {
                // Example: "Arial;9" gives Arial at 9, and "Arial" alone gives Arial at 10. The
                // size is parsed with the current thread culture. The control's existing style,
                // such as bold, is kept, or Regular when it has no font.
                string[] fontParts = font.Split(';');
                float fontSize;
                parent.Font = new System.Drawing.Font(fontParts[0].Trim(), fontParts.Length > 1 && float.TryParse(fontParts[1], out fontSize) ? fontSize : 10f, parent.Font?.Style ?? System.Drawing.FontStyle.Regular);
            }
            // Children are handled before this level's pairs, so nested containers are finished
            // before their parent's pairs are aligned.
            foreach (XRControl control in parent.Controls)
                SetReportParameters(control, titleReport, refReport, filePath, dtReport, false, lang, ci);
            foreach (XRControl control in parent.Controls)
            {
                // Example: "lblTotalName" gives stem "lblTotal", so siblings named
                // "lblTotalValue", "lblTotalSize" and "lblTotalLine" are looked up. A missing
                // sibling is passed as null, and the match is case-sensitive.
                if (!control.Name.EndsWith("Name")) continue;
                string stem = control.Name.Substring(0, control.Name.Length - "Name".Length);
                Func<string, XRControl> pairPart = suffix => parent.Controls.FirstOrDefault(c => c.Name == stem + suffix);
                ApplyCellAlignment(control, pairPart("Value"), pairPart("Size"), pairPart("Line"));
            }
        }

        /// <summary>Keeps the data set a report is built from, so the designer's property grid can offer its tables.</summary>
        internal void PrepareReportData(DataSet data)
        {
            // Overwritten by each report built and by ConfigureDesignerGrid, so it holds whichever
            // happened last.
            designDataSet = data;
        }

        /// <summary>Puts the text on every page of the printing system as its watermark.</summary>
        internal void AddWatermark(PrintingSystem printingSystem, string text)
        {
            printingSystem.Watermark.Text = text;
        }

        /// <summary>Escape closes the preview window.</summary>
        internal void PreviewForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Assumes the handler is attached to a Form; any other sender arrives as null.
            if (e.KeyCode == Keys.Escape) (sender as Form).Close();
        }

        /// <summary>Escape closes the design window.</summary>
        private void OnDesignFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) (sender as Form).Close();
        }

        /// <summary>Raises the preview window above the others once it is shown.</summary>
        internal void PreviewForm_Shown(object sender, EventArgs e)
        {
            // A fresh refresher is created for each Shown event. A sender that is not a
            // PrintPreviewFormEx arrives as null.
            PreviewRefresher refresher = new PreviewRefresher();
            refresher.previewForm = sender as PrintPreviewFormEx;
            refresher.RefreshPreview();
        }

        /// <summary>Brings the loaded preview window to the front after the dispatcher's pending work.</summary>
        internal void PreviewForm_Load(object sender, EventArgs e)
        {
            // The refresher is queued rather than run now, so it acts after the form's load work.
            DeferredPreviewRefresher refresher = new DeferredPreviewRefresher();
            refresher.previewForm = sender as PrintPreviewFormEx;
            refresher.QueueDeferredRefresh();
        }

        /// <summary>Cached handlers of the preview windows; their bodies are ClsReport's statics.</summary>
        internal sealed partial class HandlerCache
        {
            internal static readonly HandlerCache Instance = new HandlerCache();
            /// <summary>
            /// Static and null until something assigns it; the value is shared by every ClsReport.
            /// </summary>
            internal static EventHandler FormResizedHandler;

            internal void MaximizeOnShown(object sender, EventArgs e) => ClsReport.MaximizeOnShown(sender, e);

            internal void MaximizeOnLoad(object sender, EventArgs e) => ClsReport.MaximizeOnLoad(sender, e);
        }
        #endregion

        /// <summary>
        /// Runs on the design form's first key press. It subscribes OnDesignFormKeyDown and removes
        /// itself, so later presses go straight to the Escape handler. The event's handler list is
        /// fixed when the event is raised, so that first press does not reach the newly added
        /// handler.
        /// </summary>
        private void AttachKeyHandlers(object sender, KeyEventArgs e)
        {
            Form form = sender as Form;
            form.KeyDown += OnDesignFormKeyDown;
            form.KeyDown -= AttachKeyHandlers;
            // Handled stays false so the key still reaches the focused control.
            e.Handled = false;
            form.Activate();
        }

        #region Lấy số trang cần in
        /// <summary>
        /// Only the first path in the list whose file exists is loaded and counted; later paths are
        /// never opened. Returns 0 when no file exists or anything throws.
        /// </summary>
        public int GetPageCount(string filePath, DataSet dataSource, string titleReport, string refReport, DataTable dtReport, string lang)
        {
            try
            {
                ComInfo _ci = Lib.GetComInfo("");
                Res.InitializeStrings();
                PrintSuccess = false;

                string[] file = filePath.Split('|');
                for (int i = 0; i < file.Length; i++)
                {
                    if (Lib.IsExistFileName(file[i]))
                    {
                        // When lang is "1" or "2" after trimming, the thread switches to a copy of
                        // the system culture. That copy has another date format but keeps the
                        // system's short-date pattern.
                        if (lang.Trim() == "1" || lang.Trim().ToUpper() == "2")
                        {
                            // Clone gives a writable copy, so the shared system culture object
                            // itself is not changed.
                            System.Globalization.CultureInfo culture = (System.Globalization.CultureInfo)DalnoLio.StartupBase.SysObj.SysCultureInfo.Clone();
                            culture.DateTimeFormat = new System.Globalization.CultureInfo(ResourceStringReader.ReadCompressedString(153)).DateTimeFormat;
                            culture.DateTimeFormat.ShortDatePattern = DalnoLio.StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
                            Thread.CurrentThread.CurrentCulture = culture;
                        }

                        XtraReport report = new XtraReport();
                        report.LoadLayout(file[i]);
                        // isFirst is true so the top report's parameters are set before the
                        // document is built.
                        SetReportParameters(report, titleReport, refReport, file[i], dtReport, true, lang, _ci);

                        DataSet data = dataSource;
                        PrepareReportData(data);
                        if (Properties.Settings.Default.ShowWatermark) AddWatermark(report.PrintingSystem, ResourceStringReader.ReadCompressedString(86));

                        report.DataSource = data;
                        MergeSharedFilters(report);
                        // The document must be built here because the page count is read from the
                        // generated pages.
                        report.CreateDocument(false);

                        // Restores the system culture for the same lang values that changed it.
                        if (lang.Trim() == "1" || lang.Trim().ToUpper() == "2") Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                        return report.PrintingSystem.Pages.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text is shown and the method falls through to 0, so 0 also
                // stands for failure.
                MessageBoxResult rs = MessageBox.Show(ex.ToString());
            }

            return 0;
        }
        #endregion

        #region PrintReport
        public void PrintReport(string filePath, DataSet dataSource, string titleReport, short numberCopy, bool isHDMau, string refReport, DataTable dtReport, bool save, string lang, string printerName, string pre_show)
        {
            // Passes an empty ma_dvcs to the full overload, which hands it to Lib.GetComInfo.
            PrintReport(filePath, dataSource, titleReport, numberCopy, isHDMau, refReport, dtReport, save, lang, printerName, pre_show, "");
        }

        public void PrintReport(string filePath, DataSet dataSource, string titleReport, short numberCopy, bool isHDMau, string refReport, DataTable dtReport, bool save, string lang, string printerName, string pre_show, string ma_dvcs)
        {
            // Fields are mapped by position: lang goes to sourcePath, printerName to outputFolder,
            // titleReport to exportFolder and refReport to fileNamePattern.
            PrintReportJob job = new PrintReportJob();
            job.reportData = dataSource;
            job.owner = this;
            job.reportNames = filePath;
            job.sourcePath = lang;
            job.outputFolder = printerName;
            job.exportFolder = titleReport;
            job.fileNamePattern = refReport;
            job.reportTable = dtReport;
            job.exportFormat = pre_show;
            job.copies = numberCopy;

            try
            {
                BatchPrinter printer = new BatchPrinter();
                printer.job = job;
                printer.comInfo = Lib.GetComInfo(ma_dvcs);
                // Res strings are initialised before dispatch, so they are ready when the batch
                // runs.
                Res.InitializeStrings();

                // Runs PrintBatch synchronously at Background priority. Errors from the batch come
                // back through Invoke to the catch below.
                object newWindowThread = ownerWindow.Dispatcher.Invoke(DispatcherPriority.Background, new Action(printer.PrintBatch));
            }
            catch (Exception ex)
            {
                MessageBoxResult rs = MessageBox.Show(ex.ToString());
            }
        }

        public void PrintReport(string filePath, DataSet dataSource, string titleReport, short numberCopy, bool isHDMau, DataTable dtReport, bool save, string lang, string printerName, string pre_show, string subReports, string tableForSubreports, string bandtypeforadd)
        {
            // Passes an empty ma_dvcs to the full overload.
            PrintReport(filePath, dataSource, titleReport, numberCopy, isHDMau, dtReport, save, lang, printerName, pre_show, subReports, tableForSubreports, bandtypeforadd, "");
        }

        public void PrintReport(string filePath, DataSet dataSource, string titleReport, short numberCopy, bool isHDMau, DataTable dtReport, bool save, string lang, string printerName, string pre_show, string subReports, string tableForSubreports, string bandtypeforadd, string ma_dvcs)
        {
            // subReports is stored as documentTitle, tableForSubreports as archiveFolder and
            // bandtypeforadd as tempFolder; the rest follows the PrintReportJob mapping.
            ExportJob job = new ExportJob();
            job.owner = this;
            job.reportNames = filePath;
            job.sourcePath = lang;
            job.outputFolder = printerName;
            job.reportData = dataSource;
            job.documentTitle = subReports;
            job.exportFolder = titleReport;
            job.reportTable = dtReport;
            job.tempFolder = bandtypeforadd;
            job.archiveFolder = tableForSubreports;
            job.exportFormat = pre_show;
            job.copies = numberCopy;

            try
            {
                ExportJobHolder holder = new ExportJobHolder();
                holder.Session = job;
                holder.ComInfoRef = Lib.GetComInfo(ma_dvcs);
                Res.InitializeStrings();

                object newWindowThread = ownerWindow.Dispatcher.Invoke(DispatcherPriority.Background, new Action(holder.Run));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Returns true straight away when the setting reads as true. Otherwise the setting is a
        /// ';'-separated list, and the result is true only if a printer named exactly printerName
        /// exists and its first three characters equal one item. Example: with "ABC;XYZ" and
        /// printer "ABC Laser", "ABC" matches, so the result is true. Items of any other length
        /// never match.
        /// </summary>
        private bool IsPrinterListed(string printerName)
        {
            string txtPrintPDF = Convert.ToString(DalnoLio.StartupBase.SysObj.GetSetting(ResourceStringReader.ReadCompressedString(164)));

            // The text is upper-cased before Sys.Data.ToBool reads it.
            if (Sys.Data.ToBool(txtPrintPDF.ToUpper())) return true;

            string[] s = txtPrintPDF.Split(';');

            ManagementScope scope = new ManagementScope(ResourceStringReader.ReadCompressedString(205));
            scope.Connect();
            // Lists installed printers through WMI. The name comparison below is exact and
            // case-sensitive.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");

            string name = null;

            foreach (ManagementObject queryObj in searcher.Get())
            {
                if (printerName == Convert.ToString(queryObj["Name"]))
                {
                    name = (string)queryObj["Name"];

                    foreach (var item in s)
                    {
                        if (name.Substring(0, 3) == item)
                            return true;
                    }

                }
            }

            return false;
        }
        #endregion

        #region View design report
        public void ViewDesignReport(string filePath, string id, DataSet dataSource, bool isNew, bool isSaveBC, string lang)
        {
            DesignJob job = new DesignJob();
            // isNew is stored as ShowPreview, id as PrinterName, isSaveBC as KeepOpen and lang as
            // CultureName.
            job.ReportDataSet = dataSource;
            job.Printer = this;
            job.ReportPaths = filePath;
            job.CultureName = lang;
            job.ShowPreview = isNew;
            job.PrinterName = id;
            job.KeepOpen = isSaveBC;

            try
            {
                object newWindowThread = ownerWindow.Dispatcher.Invoke(DispatcherPriority.Background, new Action(job.ExecuteJob));
            }
            catch (Exception ex)
            {
                MessageBoxResult rs = MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Recurses up to the root first, then creates each missing directory on the way back down,
        /// so parents always exist before their children. Existing directories are left alone.
        /// </summary>
        private static void CreateParentDirectories(DirectoryInfo directoryInfo)
        {
            if (directoryInfo.Parent != null)
                CreateParentDirectories(directoryInfo.Parent);

            if (!directoryInfo.Exists)
                directoryInfo.Create();
        }
        #endregion

        #region CopyReport
        public void CopyReport(string fileNewPath, string fileOldPath)
        {
            // fileOldPath goes to exportPath and fileNewPath to settingsKey. This call has no
            // try/catch, so errors from the job reach the caller.
            CopyJob job = new CopyJob();
            job.exportPath = fileOldPath;
            job.settingsKey = fileNewPath;

            object newWindowThread = ownerWindow.Dispatcher.Invoke(DispatcherPriority.Background, new Action(job.ProcessSingleReport));
        }
        #endregion

        #region View design report
        private void OnDesignerShown(object sender, EventArgs e)
        {
            DesignerShownJob job = new DesignerShownJob();
            // sender must be an XRDesignFormEx. Otherwise designForm is null and the next line
            // throws.
            job.designForm = sender as DevExpress.XtraReports.UserDesigner.XRDesignFormEx;
            // Detaches itself first, so this setup runs once per form even if Shown is raised
            // again.
            job.designForm.Shown -= new EventHandler(OnDesignerShown);
            // The form sees every key first; its first key press wires OnDesignFormKeyDown, which closes it on Escape.
            job.designForm.KeyPreview = true;
            job.designForm.KeyDown += AttachKeyHandlers;
            // The property grid is customised only when IsRegistryFlagSet returns true.
            if (IsRegistryFlagSet())
                ConfigureDesignerGrid(job.designForm);

            // BeginInvoke queues OpenDesignerView on the application's dispatcher and returns at
            // once, so the view opens after the Shown handlers finish.
            DispatcherOperation designPanelLoadedOperation = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(job.OpenDesignerView), DispatcherPriority.Background);
        }
        #endregion

        /// <summary>
        /// A null lease means this remoted object never expires, so the caller's proxy stays valid
        /// while it is idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region Export Pdf
        public void ExportPdf(string filePath, DataSet dataSource, string titleReport, bool isHDMau, string refReport, DataTable dtReport, string lang, string filePdf, bool isActiveStartup, string pre_show)
        {
            // Passes an empty ma_dvcs to the full overload.
            ExportPdf(filePath, dataSource, titleReport, isHDMau, refReport, dtReport, lang, filePdf, isActiveStartup, pre_show, "");
        }

        public void ExportPdf(string filePath, DataSet dataSource, string titleReport, bool isHDMau, string refReport, DataTable dtReport, string lang, string filePdf, bool isActiveStartup, string pre_show, string ma_dvcs)
        {
            // titleReport is stored as ProviderName, refReport as ConnectionString, filePdf as
            // Tag, pre_show as Mode and lang as Language.
            PdfExportJob job = new PdfExportJob();
            job.Data = dataSource;
            job.Owner = this;
            job.FileList = filePath;
            job.Language = lang;
            job.ProviderName = titleReport;
            job.ConnectionString = refReport;
            job.Table = dtReport;
            job.Mode = pre_show;
            job.Tag = filePdf;
            job.PrinterInfo = Lib.GetComInfo(ma_dvcs);

            Res.InitializeStrings();

            // Uses Normal priority, unlike the Background priority of the other jobs, so it is not
            // queued behind pending input. It has no try/catch.
            ownerWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(job.Execute));
        }
        #endregion

        #region Method
        /// <summary>
        /// Takes the property grid from the design panel's PropertyGridService and registers
        /// type-wide editors for BorderSide and TextAlignment. Per-row choices are left to
        /// OnGetCustomRowCellEdit.
        /// </summary>
        private void ConfigureDesignerGrid(DevExpress.XtraReports.UserDesigner.XRDesignFormEx form)
        {
            object designPanel = FindDesignPanel(form);
            DevExpress.XtraReports.UserDesigner.XRDesignPanel xrDesignPanel = designPanel as DevExpress.XtraReports.UserDesigner.XRDesignPanel;
            var service = xrDesignPanel.GetService(typeof(DevExpress.XtraReports.UserDesigner.Native.PropertyGridService)) as DevExpress.XtraReports.UserDesigner.Native.PropertyGridService;
            PropertyGridControl gridControl = service.PropertyGrid;
            // as DataSet gives null for any other kind of data source, which replaces the
            // previously kept set.
            designDataSet = xrDesignPanel.Report.DataSource as DataSet;

            //To support all border
            RepositoryItemLookUpEdit repositoryItemLookUp = new RepositoryItemLookUpEdit();
            // The list holds 16 entries: None, All, the four single sides, the six pairs and the
            // four triples. The four-side case appears only as BorderSide.All.
            BindingList<BorderSide> list = new BindingList<BorderSide>();
            list.Add(BorderSide.None);
            list.Add(BorderSide.All);
            list.Add(BorderSide.Left);
            list.Add(BorderSide.Top);
            list.Add(BorderSide.Right);
            list.Add(BorderSide.Bottom);
            list.Add(BorderSide.Left | BorderSide.Top);
            list.Add(BorderSide.Left | BorderSide.Right);
            list.Add(BorderSide.Left | BorderSide.Bottom);
            list.Add(BorderSide.Top | BorderSide.Right);
            list.Add(BorderSide.Top | BorderSide.Bottom);
            list.Add(BorderSide.Right | BorderSide.Bottom);
            list.Add(BorderSide.Left | BorderSide.Top | BorderSide.Right);
            list.Add(BorderSide.Left | BorderSide.Top | BorderSide.Bottom);
            list.Add(BorderSide.Left | BorderSide.Right | BorderSide.Bottom);
            list.Add(BorderSide.Top | BorderSide.Right | BorderSide.Bottom);
            repositoryItemLookUp.DataSource = list;
            // DefaultEditors maps a type to an editor, so this lookup is used for every BorderSide
            // row in the grid.
            int i1 = gridControl.DefaultEditors.Add(typeof(BorderSide), repositoryItemLookUp);

            //To support vertical on text
            RepositoryItemImageComboBox imageComboVertical = new RepositoryItemImageComboBox();
            // AddEnum adds one item for each TextAlignment member.
            imageComboVertical.Items.AddEnum(typeof(TextAlignment));
            int i2 = gridControl.DefaultEditors.Add(typeof(TextAlignment), imageComboVertical);

            // Subscribed every time the grid is configured.
            gridControl.CustomRowCellEdit += new GetCustomRowCellEditEventHandler(OnGetCustomRowCellEdit);
        }
        #endregion
    }
}
