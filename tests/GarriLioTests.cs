using System;
using System.Data;
using System.Linq;
using DalnoLio;
using GarriLio;
using Xunit;

namespace Enterprise.Tests
{
    public class GarriLioTests
    {
        [Fact]
        public void NgayTC_FiscalPeriodsFollowTheYearStartOption()
        {
            Sys.Var["M_NGAY_DN"] = new DateTime(2020, 4, 1);
            Assert.Equal(new DateTime(2020, 4, 1), NgayTC.StartOfPeriod(2020, 1));
            Assert.Equal(new DateTime(2021, 3, 1), NgayTC.StartOfPeriod(2020, 12));
            Assert.Equal(new DateTime(2020, 4, 30), NgayTC.EndOfPeriod(2020, 1));
            Assert.Equal(new DateTime(2020, 4, 1), NgayTC.GetStartDate(new DateTime(2021, 3, 15)));
            Assert.Equal(2020, NgayTC.GetYearOfDate(new DateTime(2021, 3, 15)));
            Assert.Equal(12, NgayTC.GetPeriodOfDate(new DateTime(2021, 3, 15)));

            // A start on the 15th: 10 May still falls in the first period, which ends 14 May.
            Sys.Var["M_NGAY_DN"] = new DateTime(2020, 4, 15);
            Assert.Equal(1, NgayTC.GetPeriodOfDate(new DateTime(2024, 5, 10)));
            Assert.Equal(new DateTime(2024, 5, 14), NgayTC.EndOfPeriod(2024, 1));

            Sys.Var["M_NGAY_DN"] = new DateTime(2020, 1, 1);
            Assert.Equal(new DateTime(2021, 3, 31), NgayTC.EndOfPeriod(2021, 3));
        }

        [Fact]
        public void FieldFormatString_RightAlignedFormatsAlsoRegisterAlignmentOnce()
        {
            FieldFormatString.Clear();
            FieldFormatString.Add("tien", "N0");
            FieldFormatString.Add("tien", "N0");
            FieldFormatString.Add("ten", "D");
            var all = FieldFormatString.GetAll();
            Assert.Equal("tien", all["N0"]);
            Assert.Equal("tien", all["HR"]);
            Assert.Equal("tien", all["I0"]);
            Assert.Equal("ten", all["D"]);
        }

        [Fact]
        public void TableGroupItem_GroupsRowsByTheTextOfTheKeyFields()
        {
            var table = new DataTable();
            table.Columns.Add("tk");
            table.Columns.Add("ma_kh");
            table.Columns.Add("tien", typeof(decimal));
            table.Columns.Add("ftag", typeof(int));
            table.Columns.Add("fsort");
            table.Rows.Add("111", "A", 5m);
            table.Rows.Add("111", "A", 7m);
            table.Rows.Add("112", "A", 1m);
            var type = typeof(NgayTC).Assembly.GetType("GarriLio.TableGroupItem");
            var fields = new[] { "tk", "ma_kh" };
            var keys = table.Rows.Cast<DataRow>().Select(r => Activator.CreateInstance(type, r, fields)).ToArray();

            Assert.Equal("111\tA", keys[0].ToString());
            Assert.Equal(keys[0], keys[1]);
            Assert.NotEqual(keys[0], keys[2]);
            Assert.True(((IComparable)keys[0]).CompareTo(keys[2]) < 0);
            Assert.Equal(2, keys.Distinct().Count());
            var groupRow = (DataRow)type.GetProperty("Data").GetValue(keys[0]);
            Assert.Equal(1, groupRow["ftag"]);
            Assert.Equal(DataRowState.Detached, groupRow.RowState);
        }
    }
}
