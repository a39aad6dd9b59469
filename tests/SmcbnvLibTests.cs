using System;
using System.Data;
using SmcbnvLib;
using Xunit;

namespace Enterprise.Tests
{
    public class SmcbnvLibTests
    {
        static Nhacviec Row(string content, string canView)
        {
            DataTable t = new DataTable();
            foreach (string c in new[] { "name", "content", "notify_text", "notify_text2", "can_view" }) t.Columns.Add(c);
            return new Nhacviec(t.Rows.Add("KHOASO", content, "Khóa sổ", "Close the books", canView));
        }

        [Fact]
        public void Nhacviec_IsNotifyOnlyInsideItsWindowOfTheMonthAndWhenPermitted()
        {
            int day = DateTime.Today.Day;
            Assert.True(Row("1;" + day + ";1", "OK").IsNotify);
            Assert.False(Row("1;" + day + ";1", "").IsNotify);
            Assert.False(Row("0;" + day + ";1", "OK").IsNotify);
            Assert.False(Row("1;" + day + ";0", "OK").IsNotify);
            // The window is [TuNgay, TuNgay + SoNgay): one that ended yesterday is over.
            Assert.False(Row("1;" + (day - 1) + ";1", "OK").IsNotify);
            Assert.False(Row("1;32;5", "OK").IsNotify);
        }
    }
}
