/*
 * Runs the report designer over a list of layout files and records each result in the database,
 * and also provides small helpers that bring a designer form to the front or copy one layout to
 * another path. ExecuteJob prepares one shared DataSet and splits the pipe-separated path list.
 * For each path that exists, or each missing one when ShowPreview is set, it builds an XtraReport
 * bound to that data, merges shared filters, writes or loads the layout and opens a modal
 * designer. A focus helper is queued on the WPF dispatcher before each modal call, and the thread
 * culture is switched per path and restored after the designer closes. Exceptions are traced, not
 * rethrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using App.Instances;

namespace SysReport
{
    public partial class ClsReport : MarshalByRefObject
    {
        internal sealed partial class DesignJob
        {
            /// <summary>
            /// Blocks on each designer in turn, so paths are handled strictly in order; the single
            /// try covers the whole loop, so one exception ends every remaining path.
            /// </summary>
            internal void ExecuteJob()
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // The DataSet is prepared once and bound to every report built below.
                    DataSet reportData = ReportDataSet;
                    Printer.PrepareReportData(reportData);
                    // Example: "a.repx|b.repx" gives two paths; an empty segment from a doubled
                    // pipe fails File.Exists and takes the missing-file branch.
                    string[] layoutPaths = ReportPaths.Split(new char[] { '|' });
                    for (int i = 0; i < layoutPaths.Length; i++)
                    {
                        if (File.Exists(layoutPaths[i]))
                        {
                            DesignerShowAction showAction = new DesignerShowAction();
                            // Reset to the system culture first, so the choice below always starts
                            // from it.
                            Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                            bool useSystemFormat;
                            // True when the trimmed name equals resource 125 exactly or,
                            // upper-cased, equals resource 132; any other name keeps the system
                            // culture unchanged.
                            if (!(CultureName.Trim() == ResourceStringReader.ReadCompressedString(125)))
                                useSystemFormat = CultureName.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132);
                            else
                                useSystemFormat = true;
                            XtraReport report;
                            if (useSystemFormat)
                            {
                                // Clone gives a writable copy, so the date format can be swapped
                                // without altering the shared system culture; only the system
                                // short date pattern is carried over.
                                CultureInfo culture = (CultureInfo)DalnoLio.StartupBase.SysObj.SysCultureInfo.Clone();
                                culture.DateTimeFormat = new CultureInfo(ResourceStringReader.ReadCompressedString(153)).DateTimeFormat;
                                culture.DateTimeFormat.ShortDatePattern = DalnoLio.StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
                                Thread.CurrentThread.CurrentCulture = culture;
                            }
                            report = new XtraReport();
                            report.DataSource = reportData;
                            ClsReport.MergeSharedFilters(report);
                            // Clears attributes such as read-only, so SaveLayout can write to the
                            // file.
                            File.SetAttributes(layoutPaths[i], System.IO.FileAttributes.Normal);
                            // With ShowPreview set, the existing file is overwritten with the
                            // layout of this freshly built report; otherwise the stored layout is
                            // loaded into it.
                            if (ShowPreview)
                                report.SaveLayout(layoutPaths[i]);
                            else
                                report.LoadLayout(layoutPaths[i]);
                            showAction.designForm = new XRDesignFormEx();
                            showAction.designForm.Shown += new EventHandler(Printer.OnDesignerShown);
                            showAction.designForm.FileName = layoutPaths[i];
                            showAction.designForm.OpenReport(report);
                            // ShowDialog does not return until the designer closes, so the
                            // focusing step is queued on the dispatcher at Background priority
                            // beforehand rather than called afterwards.
                            Application.Current.Dispatcher.BeginInvoke(new Action(showAction.OpenDesigner), DispatcherPriority.Background, Array.Empty<object>());
                            showAction.designForm.ShowDialog();
                            // The form and report are disposed and the collector is forced to
                            // collect, run finalizers and collect again, so objects freed through
                            // finalizers are gone before the next path opens.
                            showAction.designForm.Dispose();
                            showAction.designForm = null;
                            report.Dispose();
                            report = null;
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                            // Repeats the culture test from above, so the system culture is put
                            // back only where it was replaced.
                            if (CultureName.Trim() == ResourceStringReader.ReadCompressedString(125) || CultureName.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                                Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                        }
                        else
                        {
                            // A missing path with ShowPreview off is not created, but the database
                            // step below may still run for it.
                            if (ShowPreview)
                            {
                                DesignerReopenAction reopenAction = new DesignerReopenAction();
                                Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                                XtraReport newReport;
                                if (CultureName.Trim() == ResourceStringReader.ReadCompressedString(125) || CultureName.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                                {
                                    CultureInfo culture = (CultureInfo)DalnoLio.StartupBase.SysObj.SysCultureInfo.Clone();
                                    culture.DateTimeFormat = new CultureInfo(ResourceStringReader.ReadCompressedString(153)).DateTimeFormat;
                                    culture.DateTimeFormat.ShortDatePattern = DalnoLio.StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
                                    Thread.CurrentThread.CurrentCulture = culture;
                                }
                                newReport = new XtraReport();
                                newReport.DataSource = reportData;
                                ClsReport.MergeSharedFilters(newReport);
                                // Writing the blank report's layout creates the file that the
                                // designer then edits under this path.
                                newReport.SaveLayout(layoutPaths[i]);
                                reopenAction.designForm = new XRDesignFormEx();
                                reopenAction.designForm.Shown += new EventHandler(Printer.OnDesignerShown);
                                reopenAction.designForm.FileName = layoutPaths[i];
                                reopenAction.designForm.OpenReport(newReport);
                                // Uses the TopMost-toggling variant, unlike the existing-file
                                // branch.
                                Application.Current.Dispatcher.BeginInvoke(new Action(reopenAction.ReopenDesigner), DispatcherPriority.Background, Array.Empty<object>());
                                reopenAction.designForm.ShowDialog();
                                reopenAction.designForm.Dispose();
                                reopenAction.designForm = null;
                                newReport.Dispose();
                                newReport = null;
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                GC.Collect();
                                if (CultureName.Trim() == ResourceStringReader.ReadCompressedString(125) || CultureName.Trim().ToUpper() == ResourceStringReader.ReadCompressedString(132))
                                    Thread.CurrentThread.CurrentCulture = DalnoLio.StartupBase.SysObj.SysCultureInfo;
                            }
                        }
                        // The database step runs for every path, except a missing one with KeepOpen
                        // set. It is otherwise skipped only when PrinterName is blank.
                        if (!string.IsNullOrEmpty(PrinterName))
                        {
                            // With KeepOpen set, the whole file content and its title are stored
                            // when the file exists. Otherwise only the PrinterName reference is sent.
                            if (KeepOpen && File.Exists(layoutPaths[i]))
                            {
                                // The file is read after the designer has closed, so the stored
                                // bytes are the layout as last saved there.
                                byte[] content = File.ReadAllBytes(layoutPaths[i]);
                                string fileTitle = Path.GetFileName(layoutPaths[i]);
                                SqlCommand command = new SqlCommand();
                                command.CommandText = ResourceStringReader.ReadCompressedString(6187);
                                command.Parameters.Add(ResourceStringReader.ReadCompressedString(6367), SqlDbType.Image).Value = content;
                                command.Parameters.Add(ResourceStringReader.ReadCompressedString(6386), SqlDbType.VarChar).Value = fileTitle;
                                command.Parameters.Add(ResourceStringReader.ReadCompressedString(3793), SqlDbType.Int).Value = PrinterName;
                                command.Parameters.Add(ResourceStringReader.ReadCompressedString(6407), SqlDbType.NVarChar).Value = DalnoLio.Sys.User.M_User_Name;
                                DalnoLio.StartupBase.SysObj.ExcuteNonQuery(command);
                            }
                            else if (!KeepOpen)
                            {
                                SqlCommand command = new SqlCommand();
                                command.CommandText = ResourceStringReader.ReadCompressedString(6418);
                                command.Parameters.Add(ResourceStringReader.ReadCompressedString(3793), SqlDbType.Int).Value = PrinterName;
                                DalnoLio.StartupBase.SysObj.ExcuteNonQuery(command);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only traced; the caller sees a normal return, and any paths
                    // after the failing one are skipped.
                    System.Diagnostics.Trace.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Carries the form from ExecuteJob to the queued dispatcher call; designForm must be set
        /// before OpenDesigner runs.
        /// </summary>
        internal sealed class DesignerShowAction
        {
            public XRDesignFormEx designForm;

            internal void OpenDesigner()
            {
                designForm.Activate();
                // SetForegroundWindow is called only when a different window is currently in
                // front.
                IntPtr foreground = ClsReport.GetForegroundWindow();
                if (foreground != designForm.Handle)
                {
                    ClsReport.SetForegroundWindow(designForm.Handle);
                }
                designForm.Focus();
            }
        }

        internal sealed class DesignerReopenAction
        {
            public XRDesignFormEx designForm;

            internal void ReopenDesigner()
            {
                // Switching TopMost on and straight off raises the form above other windows
                // without leaving it pinned on top.
                designForm.TopMost = true;
                designForm.TopMost = false;
                designForm.Activate();
                IntPtr foreground = ClsReport.GetForegroundWindow();
                if (foreground != designForm.Handle)
                {
                    ClsReport.SetForegroundWindow(designForm.Handle);
                }
                designForm.Focus();
            }
        }

        /// <summary>
        /// Copies one layout from exportPath to settingsKey; when exportPath is missing, the layout
        /// of a blank report is written instead.
        /// </summary>
        internal sealed class CopyJob
        {
            public string exportPath;
            public string settingsKey;

            internal void ProcessSingleReport()
            {
                try
                {
                    XtraReport report = new XtraReport();
                    if (File.Exists(exportPath))
                    {
                        report.LoadLayout(exportPath);
                    }
                    // Missing parent folders of settingsKey are created first, so SaveLayout does
                    // not fail on the path.
                    if (!Directory.Exists(Path.GetDirectoryName(settingsKey)))
                        ClsReport.CreateParentDirectories(new DirectoryInfo(Path.GetDirectoryName(settingsKey)));
                    // An existing file at settingsKey is replaced; errors such as an invalid path
                    // are only traced.
                    report.SaveLayout(settingsKey);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.ToString());
                }
            }
        }

        internal sealed class DesignerShownJob
        {
            public XRDesignFormEx designForm;

            /// <summary>
            /// Repeats the raise-and-focus steps of ReopenDesigner for the form held in designForm.
            /// </summary>
            internal void OpenDesignerView()
            {
                designForm.TopMost = true;
                designForm.TopMost = false;
                designForm.Activate();
                IntPtr foreground = ClsReport.GetForegroundWindow();
                if (foreground != designForm.Handle)
                {
                    ClsReport.SetForegroundWindow(designForm.Handle);
                }
                designForm.Focus();
            }
        }

        internal sealed partial class PdfExportJob
        {
            /// <summary>
            /// Inputs are held as public fields with no checks, so a null value is not caught when
            /// it is set.
            /// </summary>
            public DataSet Data;
            public ClsReport Owner;
            public string FileList;
            public string Language;
            public string ProviderName;
            public string ConnectionString;
            public DataTable Table;
            public DalnoLio.ComInfo PrinterInfo;
            public string Mode;
            public string Tag;
        }
    }
}
