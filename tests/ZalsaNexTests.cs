using System.Data;
using Xunit;
using ZalsaNex;

namespace Enterprise.Tests
{
    public class ZalsaNexTests
    {
        // Rows as the GetSqlTableFieldList procedure returns them.
        static DataTable Fields()
        {
            var t = new DataTable();
            t.Columns.Add("Column_name");
            t.Columns.Add("SQLTYPE");
            t.Columns.Add("CHARACTER_MAXIMUM_LENGTH");
            t.Columns.Add("NUMERIC_PRECISION");
            t.Rows.Add("ma_nt", "VARCHAR", "3", "");
            t.Rows.Add("begin1", "NUMERIC", "", "16");
            return t;
        }

        [Fact]
        public void GetLengthColumnGivesTextLengthOrPrecision()
        {
            Assert.Equal(3, ListFunc.GetLengthColumn(Fields(), "ma_nt"));
            Assert.Equal(16, ListFunc.GetLengthColumn(Fields(), "begin1"));
            Assert.Equal(0, ListFunc.GetLengthColumn(Fields(), "no_such"));
        }
    }
}
