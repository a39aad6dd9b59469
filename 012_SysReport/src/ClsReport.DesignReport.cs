using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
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
            /// Opens each '|'-separated layout path in turn, then records it in the database. One
            /// try block covers the whole loop, so an exception on any path logs it and skips all
            /// the remaining paths.
            /// </summary>
            internal void ExecuteJob()
            {
                try
                {
                    // Runs before any path is handled, so every file starts from the same initial
                    // state.
                    OverrideCursorSetter.Invoke(WaitCursorGetter.Invoke());
                    DataSet reportData = ReportDataSet;
                    Printer.PrepareReportData(reportData);
                    // Paths are split only on '|'. An empty ReportPaths gives no iterations unless
                    // the splitter returns empty entries.
                    string[] aaa = PathListSplitter.Call(ReportPaths, new char[] { '|' });
                    for (int i = 0; i < aaa.Length; i++)
                    {
                        if (FileExistenceCheck.Invoke(aaa[i]))
                        {
                            // A new action object per file, so each scheduled OpenDesigner call
                            // keeps its own form reference.
                            DesignerShowAction showAction = DesignerShowActionCreator.Invoke();
                            // Resets to the system culture first so a culture swapped in for the
                            // previous file does not carry over.
                            ThreadCultureSetter.Call(CurrentThreadGetter.Invoke(), DalnoLio.StartupBase.SysObj.SysCultureInfo);
                            bool useSystemFormat;
                            // System formatting applies when the first check on the culture name
                            // passes, or else when the second check on its derived value does. The
                            // same two-part test decides the restore below, so the two must stay
                            // in step.
                            if (!TextEquality.Call(TextTrimmer.Call(CultureName), ResourceStringReader.ReadCompressedString(125)))
                                useSystemFormat = TextEquality.Call(TextUpperCaser.Call(TextTrimmer.Call(CultureName)), ResourceStringReader.ReadCompressedString(132));
                            else
                                useSystemFormat = true;
                            XtraReport report;
                            if (useSystemFormat)
                            {
                                // Works on a clone so the shared SysCultureInfo keeps its own date
                                // and number patterns.
                                CultureInfo culture = (CultureInfo)CultureCloner.Call(DalnoLio.StartupBase.SysObj.SysCultureInfo);
                                DateTimeFormatAssigner.Call(culture, DateFormatGetter.Call(CultureCreator.Invoke(ResourceStringReader.ReadCompressedString(153))));
                                // The clone's number format takes its pattern from the system
                                // culture, while its date format comes from the resource-named
                                // source above.
                                FormatPatternAssigner.Call(DateFormatGetter.Call(culture), ShortDatePatternGetter.Call(DateFormatGetter.Call(DalnoLio.StartupBase.SysObj.SysCultureInfo)));
                                ThreadCultureSetter.Call(CurrentThreadGetter.Invoke(), culture);
                            }
                            // The report is created after the culture is set, so it is built under
                            // the culture chosen for this file.
                            report = ReportCreator.Invoke();
                            ReportDataSourceAssigner.Call(report, reportData);
                            ClsReport.MergeSharedFilters(report);
                            // Clears attributes such as read-only so the save or load below does
                            // not fail on the file.
                            FileAttributeSetter.Invoke(aaa[i], System.IO.FileAttributes.Normal);
                            // With ShowPreview set, the existing file is overwritten by a freshly
                            // built report. Otherwise the stored layout is loaded into the report.
                            if (ShowPreview)
                                LayoutSaver.Call(report, aaa[i]);
                            else
                                LayoutLoader.Call(report, aaa[i]);
                            showAction.designForm = DesignFormCreator.Invoke();
                            DesignFormShownSubscriber.Call(showAction.designForm, new EventHandler(Printer.OnDesignerShown));
                            DesignerFileNameAssigner.Call(showAction.designForm, aaa[i]);
                            DesignerReportOpener.Call(showAction.designForm, report);
                            // Opening is queued on the application dispatcher at Background
                            // priority rather than called directly. The form must not be disposed
                            // before that action has run.
                            DispatcherBeginInvoker.Call(ApplicationDispatcherGetter.Call(CurrentApplicationGetter.Invoke()), new Action(showAction.OpenDesigner), DispatcherPriority.Background, Array.Empty<object>());
                            DesignFormDialogShower.Call(showAction.designForm);
                            // The form is disposed before the report it displays.
                            ObjectDisposer.Call(showAction.designForm);
                            showAction.designForm = null;
                            ObjectDisposer.Call(report);
                            // References are dropped before the following calls so they can
                            // release the form and report.
                            report = null;
                            GarbageCollector.Invoke();
                            FinalizerWaiter.Invoke();
                            GarbageCollector.Invoke();
                            // Restores the system culture only when the test from the top of the
                            // iteration had swapped it.
                            if (TextEquality.Call(TextTrimmer.Call(CultureName), ResourceStringReader.ReadCompressedString(125)) || TextEquality.Call(TextUpperCaser.Call(TextTrimmer.Call(CultureName)), ResourceStringReader.ReadCompressedString(132)))
                                ThreadCultureSetter.Call(CurrentThreadGetter.Invoke(), DalnoLio.StartupBase.SysObj.SysCultureInfo);
                        }
                        else
                        {
                            // A missing path with ShowPreview off is not created, but the database
                            // step below may still run for it.
                            if (ShowPreview)
                            {
                                DesignerReopenAction reopenAction = DesignerReopenActionCreator.Invoke();
                                ThreadCultureSetter.Call(CurrentThreadGetter.Invoke(), DalnoLio.StartupBase.SysObj.SysCultureInfo);
                                XtraReport newReport;
                                if (TextEquality.Call(TextTrimmer.Call(CultureName), ResourceStringReader.ReadCompressedString(125)) || TextEquality.Call(TextUpperCaser.Call(TextTrimmer.Call(CultureName)), ResourceStringReader.ReadCompressedString(132)))
                                {
                                    CultureInfo culture = (CultureInfo)CultureCloner.Call(DalnoLio.StartupBase.SysObj.SysCultureInfo);
                                    DateTimeFormatAssigner.Call(culture, DateFormatGetter.Call(CultureCreator.Invoke(ResourceStringReader.ReadCompressedString(153))));
                                    FormatPatternAssigner.Call(DateFormatGetter.Call(culture), ShortDatePatternGetter.Call(DateFormatGetter.Call(DalnoLio.StartupBase.SysObj.SysCultureInfo)));
                                    ThreadCultureSetter.Call(CurrentThreadGetter.Invoke(), culture);
                                }
                                newReport = ReportCreator.Invoke();
                                ReportDataSourceAssigner.Call(newReport, reportData);
                                ClsReport.MergeSharedFilters(newReport);
                                // A new layout is written to the missing path first, so the
                                // designer opens an existing file.
                                LayoutSaver.Call(newReport, aaa[i]);
                                reopenAction.designForm = DesignFormCreator.Invoke();
                                DesignFormShownSubscriber.Call(reopenAction.designForm, new EventHandler(Printer.OnDesignerShown));
                                DesignerFileNameAssigner.Call(reopenAction.designForm, aaa[i]);
                                DesignerReportOpener.Call(reopenAction.designForm, newReport);
                                DispatcherBeginInvoker.Call(ApplicationDispatcherGetter.Call(CurrentApplicationGetter.Invoke()), new Action(reopenAction.ReopenDesigner), DispatcherPriority.Background, Array.Empty<object>());
                                DesignFormDialogShower.Call(reopenAction.designForm);
                                ObjectDisposer.Call(reopenAction.designForm);
                                reopenAction.designForm = null;
                                ObjectDisposer.Call(newReport);
                                newReport = null;
                                GarbageCollector.Invoke();
                                FinalizerWaiter.Invoke();
                                GarbageCollector.Invoke();
                                if (TextEquality.Call(TextTrimmer.Call(CultureName), ResourceStringReader.ReadCompressedString(125)) || TextEquality.Call(TextUpperCaser.Call(TextTrimmer.Call(CultureName)), ResourceStringReader.ReadCompressedString(132)))
                                    ThreadCultureSetter.Call(CurrentThreadGetter.Invoke(), DalnoLio.StartupBase.SysObj.SysCultureInfo);
                            }
                        }
                        // The database step runs for every path, except a missing one with KeepOpen
                        // set. It is otherwise skipped only when PrinterName is blank.
                        if (!BlankTextCheck.Invoke(PrinterName))
                        {
                            // With KeepOpen set, the whole file content and its title are stored
                            // when the file exists. Otherwise only the PrinterName reference is sent.
                            if (KeepOpen && FileExistenceCheck.Invoke(aaa[i]))
                            {
                                // Reads the file after the designer is disposed, so the bytes are
                                // whatever is on disk at that point.
                                byte[] content = FileBytesReader.Invoke(aaa[i]);
                                string fileTitle = FileTitleGetter.Invoke(aaa[i]);
                                SqlCommand command = SqlCommandCreator.Invoke();
                                CommandTextAssigner.Call(command, ResourceStringReader.ReadCompressedString(6187));
                                ParameterValueAssigner.Call(ParameterAdder.Call(CommandParametersGetter.Call(command), ResourceStringReader.ReadCompressedString(6367), SqlDbType.Image), content);
                                ParameterValueAssigner.Call(ParameterAdder.Call(CommandParametersGetter.Call(command), ResourceStringReader.ReadCompressedString(6386), SqlDbType.VarChar), fileTitle);
                                ParameterValueAssigner.Call(ParameterAdder.Call(CommandParametersGetter.Call(command), ResourceStringReader.ReadCompressedString(3793), SqlDbType.Int), PrinterName);
                                ParameterValueAssigner.Call(ParameterAdder.Call(CommandParametersGetter.Call(command), ResourceStringReader.ReadCompressedString(6407), SqlDbType.NVarChar), CurrentUserNameGetter.Invoke());
                                NonQueryExecutor.Invoke(command);
                            }
                            else if (!KeepOpen)
                            {
                                SqlCommand command = SqlCommandCreator.Invoke();
                                CommandTextAssigner.Call(command, ResourceStringReader.ReadCompressedString(6418));
                                ParameterValueAssigner.Call(ParameterAdder.Call(CommandParametersGetter.Call(command), ResourceStringReader.ReadCompressedString(3793), SqlDbType.Int), PrinterName);
                                NonQueryExecutor.Invoke(command);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged. The caller gets no exception and no indication of
                    // which path failed.
                    LogWriter.Invoke(ExceptionTextBuilder.Call(ex));
                }
            }
        }

        internal sealed class DesignerShowAction
        {
            public XRDesignFormEx designForm;

            internal void OpenDesigner()
            {
                FormActivator.Call(designForm);
                IntPtr foreground = ClsReport.GetForegroundWindow();
                // Calls SetForegroundWindow only when the foreground check on the current
                // foreground and form handles passes.
                if (HandleInequality.Invoke(foreground, WindowHandleGetter.Call(designForm)))
                {
                    ClsReport.SetForegroundWindow(WindowHandleGetter.Call(designForm));
                }
                FormFocuser.Call(designForm);
            }
        }

        internal sealed class DesignerReopenAction
        {
            public XRDesignFormEx designForm;

            internal void ReopenDesigner()
            {
                // Sets the flag true and then false before showing. DesignerShownJob repeats this
                // exact sequence, so changes should be made in both places.
                FormTopMostSetter.Call(designForm, true);
                FormTopMostSetter.Call(designForm, false);
                FormActivator.Call(designForm);
                IntPtr foreground = ClsReport.GetForegroundWindow();
                if (HandleInequality.Invoke(foreground, WindowHandleGetter.Call(designForm)))
                {
                    ClsReport.SetForegroundWindow(WindowHandleGetter.Call(designForm));
                }
                FormFocuser.Call(designForm);
            }
        }

        internal sealed class CopyJob
        {
            public string exportPath;
            public string settingsKey;

            /// <summary>
            /// Copies the layout at exportPath to settingsKey. A missing exportPath gives a blank
            /// report, which is still saved.
            /// </summary>
            internal void ProcessSingleReport()
            {
                try
                {
                    XtraReport report = ReportCreator.Invoke();
                    if (FileExistenceCheck.Invoke(exportPath))
                    {
                        LayoutLoader.Call(report, exportPath);
                    }
                    // Parent directories are created only when the check on the derived path
                    // fails, so the save below has a folder to write into.
                    if (!DirectoryExistenceCheck.Invoke(DirectoryNameGetter.Invoke(settingsKey)))
                        ClsReport.CreateParentDirectories(DirectoryInfoCreator.Invoke(DirectoryNameGetter.Invoke(settingsKey)));
                    // Saving overwrites any file already at settingsKey.
                    LayoutSaver.Call(report, settingsKey);
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, the same as in ExecuteJob.
                    LogWriter.Invoke(ExceptionTextBuilder.Call(ex));
                }
            }
        }

        internal sealed class DesignerShownJob
        {
            public XRDesignFormEx designForm;

            internal void OpenDesignerView()
            {
                FormTopMostSetter.Call(designForm, true);
                FormTopMostSetter.Call(designForm, false);
                FormActivator.Call(designForm);
                IntPtr foreground = ClsReport.GetForegroundWindow();
                if (HandleInequality.Invoke(foreground, WindowHandleGetter.Call(designForm)))
                {
                    ClsReport.SetForegroundWindow(WindowHandleGetter.Call(designForm));
                }
                FormFocuser.Call(designForm);
            }
        }

        internal sealed partial class PdfExportJob
        {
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
