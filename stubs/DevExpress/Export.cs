// A stand-in for DevExpress XtraReports' exports other than PDF, the ones that the report server's ExportCommandHandler
// calls: each writes the text bricks of the built pages as plain text, one line per row of
// bricks (same top), the cells of a row in left-to-right order separated by tabs. No file format is rebuilt.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Native;

namespace DevExpress.XtraReports.UI
{
    public partial class XtraReport
    {
        public void ExportToXls(string path) => ExportToText(path);
        public void ExportToXlsx(string path) => ExportToText(path);
        public void ExportToHtml(string path) => ExportToText(path);
        public void ExportToMht(string path) => ExportToText(path);
        public void ExportToRtf(string path) => ExportToText(path);

        private void ExportToText(string path)
        {
            if (Pages.Count == 0) CreateDocument();
            StringBuilder text = new StringBuilder();
            foreach (Page page in Pages)
            {
                List<TextBrick> bricks = new NestedBrickIterator(page.InnerBricks).All().OfType<TextBrick>().ToList();
                foreach (var row in bricks.GroupBy(b => b.Location.Y).OrderBy(g => g.Key))
                    text.AppendLine(string.Join("\t", row.OrderBy(b => b.Location.X).Select(b => b.Text)));
            }
            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
        }
    }
}
