using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class ManageFileTests
    {
        // 016: FrmBrowse's list of file stores: the first record's elements give the columns, and a store whose
        // name holds an underscore is marked to add.
        [Fact]
        public void ConvertToTable_takes_the_columns_from_the_first_record_and_marks_names_with_an_underscore()
        {
            var xml = XElement.Parse("<table id='1'><file><name>kho_a</name><FileName>a.db</FileName></file>"
                + "<file><name>khob</name><FileName>b.db</FileName></file></table>");
            var table = ManageFile.DatabaseManager.ConvertToTable(xml);
            Assert.Equal(new[] { "name", "FileName", "Add" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "kho_a", "a.db", true }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "khob", "b.db", false }, table.Rows[1].ItemArray);
            Assert.Equal(0, ManageFile.DatabaseManager.ConvertToTable(new XElement("table")).Columns.Count);
        }
    }
}
