using System.Data;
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
    }
}
