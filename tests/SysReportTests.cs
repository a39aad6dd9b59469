using System.Data;
using System.IO;
using System.Reflection;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using SysReport;
using Xunit;

namespace Enterprise.Tests
{
    public class SysReportTests
    {
        [Fact]
        public void ExportCommandHandler_TakesExportsOnlyForReportWithoutDetailBand()
        {
            XtraReport report = new XtraReport();
            ExportCommandHandler plain = new ExportCommandHandler("Report", report, new DataSet(), "report.vcs");
            Assert.True(plain.CanHandleCommand(PrintingSystemCommand.ExportXlsx, null));
            Assert.True(plain.CanHandleCommand(PrintingSystemCommand.ExportPdf, null));

            ExportCommandHandler withBand = new ExportCommandHandler("Report", report, new DataSet(), "report.vcs", new DetailBand());
            Assert.False(withBand.CanHandleCommand(PrintingSystemCommand.ExportXlsx, null));
        }

        [Fact]
        public void ExportCommandHandler_ExportsACopyOfTheLayoutAndLeavesThePreviewedReportAsItWas()
        {
            string layout = Path.GetTempFileName(), export = Path.GetTempFileName();
            try
            {
                XtraReport report = new XtraReport();
                DetailBand detail = new DetailBand();
                XRLabel label = new XRLabel { Name = "lblTen", TopF = 3 };
                label.DataBindings.Add(new XRBinding("Text", null, "dm.ten", ""));
                XRLine line = new XRLine { Name = "line" };
                XRLabel note = new XRLabel { Name = "lblNote", Text = "Note" };
                detail.Controls.Add(label);
                detail.Controls.Add(line);
                detail.Controls.Add(note);
                report.Bands.Add(detail);
                report.SaveLayout(layout);
                // Hidden on the previewed report only, as its parameters or scripts would hide it.
                note.Visible = false;
                DataSet data = new DataSet();
                data.Tables.Add("dm").Columns.Add("ten");
                data.Tables["dm"].Rows.Add("Alpha");

                ExportCommandHandler handler = new ExportCommandHandler("Report", report, data, layout);
                typeof(ExportCommandHandler).GetMethod("Export", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(handler, new object[] { PrintingSystemCommand.ExportXlsx, export });

                Assert.Contains("Alpha", File.ReadAllText(export));
                Assert.DoesNotContain("Note", File.ReadAllText(export));
                Assert.Equal(25f, label.HeightF);
                Assert.True(line.Visible);
            }
            finally
            {
                File.Delete(layout);
                File.Delete(export);
            }
        }
    }
}
