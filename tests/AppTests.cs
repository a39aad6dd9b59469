using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Xml.Linq;
using App;
using Xunit;

namespace Enterprise.Tests
{
    public class AppTests
    {
        // LoadConfigFile turns the config's connection entry into ConfigTable through this.
        [Fact]
        public void XmlTableLoader_ToDataTable_ReadsRecordsNamedLikeTheFirstAsStringColumns()
        {
            XElement entry = XElement.Parse(
                "<item><name>connection</name>" +
                "<connection><server>srv1</server><user>sa</user></connection>" +
                "<connection><server>srv2</server><user>u2</user></connection></item>");
            entry.Element("name").Remove();
            entry.Add(new XElement("other", new XElement("server", "x")));

            DataTable table = XmlTableLoader.ToDataTable(entry);

            Assert.Equal(new[] { "server", "user" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
            Assert.Equal(typeof(string), table.Columns["user"].DataType);
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("srv2", table.Rows[1]["server"]);
            Assert.Equal(0, XmlTableLoader.ToDataTable(new XElement("empty")).Columns.Count);
        }

        // The graphic menu finds a hot spot's region with this fill; each pixel is recorded once.
        [Fact]
        public void FloodFillTool_FillFrom_RecordsEachPixelOfTheRegionOnce()
        {
            FloodFillTool tool = new FloodFillTool(null);
            using (Bitmap source = new Bitmap(4, 3))
            using (tool.MapBitmap = new EditableBitmap(source, PixelFormat.Format32bppArgb))
                tool.FillFrom(new Point(1, 1));

            Assert.Equal(12, tool.Segments.Select(s => s.Y * 4 + s.X).Distinct().Count());
            Assert.Equal(12, tool.Segments.Length);
        }
    }
}
