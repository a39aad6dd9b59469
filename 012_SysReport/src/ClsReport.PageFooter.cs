/*
 * Sets page-number footer text while a DevExpress report prints, and holds the settings of one
 * report job. BuildPageFooter is a print-on-page handler: it picks a text layout from the sender's
 * type name and writes the result into the sender as an XRLabel.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using SysLib;
using DevExpress.XtraReports.UI;
using SysReport;

namespace SysReport
{
    public partial class ClsReport : MarshalByRefObject
    {
        internal sealed partial class HandlerCache
        {
            internal void BuildPageFooter(object sender, PrintOnPageEventArgs e)
            {
                string vPageNum = "";

                // The sender's ToString text is compared with full type names, and a sender
                // matching none of them gets an empty string. PageIndex is zero-based, so the
                // first of 5 pages shows 1 of 5.
                if (sender.ToString() == "DevExpress.XtraPrinting.TextBrick")
                {
                    vPageNum = "หน้าที่ " + (e.PageIndex + 1).ToString() + " จาก " +
                        e.PageCount.ToString();
                }
                else if (sender.ToString() == "DevExpress.XtraReports.UI.XRLabel")
                {
                    // Labels add today's date as dd/MM/yyyy, and page-info controls also add the
                    // 24-hour time.
                    vPageNum = "หน้าที่ " + (e.PageIndex + 1).ToString() + " จาก " +
                        e.PageCount.ToString() + " " + DateTime.Now.Date.ToString("dd/MM/yyyy");
                }
                else if (sender.ToString() == "DevExpress.XtraReports.UI.XRPageInfo")
                {
                    vPageNum = "หน้าที่ " + (e.PageIndex + 1).ToString() + " จาก " +
                        e.PageCount.ToString() + " " + DateTime.Now.Date.ToString("dd/MM/yyyy") +
                        " " + DateTime.Now.ToString("HH:mm:ss");
                }

                (sender as DevExpress.XtraReports.UI.XRLabel).Text = vPageNum;
            }
        }

        internal sealed partial class ReportJob
        {
            /// <summary>
            /// Plain public fields with no checks, which stay null until a caller sets them.
            /// </summary>
            public string Caption;
            public DataSet ReportData;
            public ClsReport Owner;
            public string ReportKeys;
            public string PageNumberText;
            public string BandLayout;
            public string DateText;
            public DataTable PageTable;
            public string BandName;
            public string OutputMode;
            public string CertSubject;
            public string FooterNote;

            public ReportJob()
            {
            }
        }
    }
}
