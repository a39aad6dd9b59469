using System.Data;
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
    }
}
