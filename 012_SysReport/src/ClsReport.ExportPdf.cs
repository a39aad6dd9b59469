/*
 * Exports report layouts to PDF. Execute prepares the job's data set once, then loads each layout
 * path in the pipe-separated FileList into its own XtraReport bound to that data set, builds the
 * document and writes it to the file in Tag. A PrintSession is made per layout and holds the
 * report and print tool, which its OnFormClosed handler releases. NameMatcher and KeyMatcher are
 * small string-equality predicates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using System.Drawing.Printing;
using DalnoLio;
using App.Instances;

namespace SysReport
{
    public partial class ClsReport : MarshalByRefObject
    {
        internal sealed partial class PdfExportJob
        {
            internal void Execute()
            {
                try
                {
                    DataSet ds = Data;
                    Owner.PrepareReportData(ds);
                    // Empty or whitespace-only entries, such as the one after a trailing pipe, are
                    // skipped below.
                    string[] arr = FileList.Split(new char[] { '|' });

                    for (int i = 0; i < arr.Length; i++)
                    {
                        if ("" != arr[i].Trim())
                        {
                            PrintSession session = new PrintSession();
                            session.Job = this;
                            // The culture is reset on every pass, so a culture change made for one
                            // layout never carries into the next.
                            Thread.CurrentThread.CurrentCulture = StartupBase.SysObj.SysCultureInfo;
                            // When the upper-cased language matches either resource value, en-US
                            // is used but with the system's number format and short date pattern.
                            if (Language.ToUpper() == ResourceStringReader.ReadCompressedString(125) || Language.ToUpper().ToDr() == ResourceStringReader.ReadCompressedString(132))
                            {
                                CultureInfo culture = new CultureInfo("en-US");
                                culture.NumberFormat = StartupBase.SysObj.SysCultureInfo.NumberFormat;
                                culture.DateTimeFormat.ShortDatePattern = StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
                                Thread.CurrentThread.CurrentCulture = culture;
                            }
                            session.Report = new XtraReport();
                            session.Report.DataSource = ds;
                            MergeSharedFilters(session.Report);
                            session.PrintTool = new ReportPrintTool(session.Report);
                            session.PrintTool.PreviewForm.FormClosed += session.OnFormClosed;
                            session.PrintTool.PreviewForm.KeyPreview = true;
                            session.Report.LoadLayout(arr[i]);
                            SetReportParameters(session.Report, ProviderName, ConnectionString, FileList, Table, true, Language, PrinterInfo);
                            session.PrintTool.PreviewForm.Load += Owner.PreviewForm_Load;
                            // Passing false builds the pages in the foreground, so the document is
                            // complete before the steps below run.
                            session.Report.CreateDocument(false);
                            // When Mode matches this resource value, the current layout is saved
                            // to a file, reloaded into a separate report on the same data set,
                            // printed, and the file is deleted.
                            if (Mode == ResourceStringReader.ReadCompressedString(807))
                            {
                                session.Report.SaveLayout(ResourceStringReader.ReadCompressedString(4638));
                                XtraReport copyRep = new XtraReport();
                                copyRep.DataSource = ds;
                                MergeSharedFilters(copyRep);
                                copyRep.LoadLayout(ResourceStringReader.ReadCompressedString(4638));
                                copyRep.CreateDocument(false);
                                copyRep.Print();
                                copyRep.StopPageBuilding();
                                File.Delete(ResourceStringReader.ReadCompressedString(4638));
                                // Sets a column in the first row of that table to 2, then rebuilds
                                // the main document so the PDF shows the changed value. A table
                                // with no rows throws here.
                                ds.Tables[ResourceStringReader.ReadCompressedString(8)].Rows[0][ResourceStringReader.ReadCompressedString(56)] = 2;
                                session.Report.CreateDocument(false);
                            }
                            // The document is written to the PDF file that ExportPdf was given.
                            session.Report.ExportToPdf(Tag);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure ends the whole loop, so later layouts are not exported.
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Holds the report and print tool for one layout, plus the job that made it, so the
        /// preview form's close handler can reach them.
        /// </summary>
        internal sealed class PrintSession
        {
            public ReportPrintTool PrintTool;
            public XtraReport Report;
            public PdfExportJob Job;

            public PrintSession()
            {
            }

            /// <summary>
            /// Unhooks the owner's key handler, disposes the form, tool and report, then forces two
            /// garbage collections around the finalizer wait.
            /// </summary>
            internal void OnFormClosed(object sender, FormClosedEventArgs e)
            {
                System.Windows.Forms.Form frm = sender as System.Windows.Forms.Form;
                frm.KeyDown -= Job.Owner.PreviewForm_KeyDown;
                frm.Dispose();
                PrintTool.Dispose();
                PrintTool = null;
                Report.Dispose();
                Report = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        internal sealed class NameMatcher
        {
            public string TargetName;

            public NameMatcher()
            {
            }

            /// <summary>
            /// Uses ordinal string equality; a null TargetName matches only a null name.
            /// </summary>
            internal bool Matches(string name) => name == TargetName;
        }

        internal sealed class KeyMatcher
        {
            public string FirstKey;
            public string SecondKey;

            public KeyMatcher()
            {
            }

            /// <summary>
            /// True when the key equals either stored key; the static Equals also handles null on
            /// both sides.
            /// </summary>
            internal bool MatchesKey(string key) => string.Equals(FirstKey, key) || string.Equals(SecondKey, key);
        }
    }
}
