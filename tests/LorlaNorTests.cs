using System;
using System.Data;
using DalnoLio;
using LorlaNor;
using Xunit;

namespace Enterprise.Tests
{
    public class LorlaNorTests
    {
        // A currency row as DocSo.Read gets it from dmnt.
        static DataTable Dmnt()
        {
            var t = new DataTable();
            foreach (string c in "ma_nt begin1 point1 end1 endpoint1 doc_vie only1".Split())
                t.Columns.Add(c);
            t.Rows.Add("VND", "", "và", "đồng", "xu", "1", "chẵn");
            return t;
        }

        // M_READ_NUM_4 "2" reads a final 4 as "tư".
        static string Vie(double number, string readNum4 = "1")
        {
            StartupBase.Options["M_CHK_DAU_PHAY"] = "1";
            StartupBase.Options["M_READ_NUM_4"] = readNum4;
            Sys.Reset();
            return DocSo.Read("V", Dmnt().Rows, "VND", number, true);
        }

        [Fact]
        public void ReadsVietnameseWithFinalFourAsOptionSays()
        {
            Assert.Equal("Một triệu, hai trăm ba mươi bốn nghìn, không trăm năm mươi bốn đồng chẵn", Vie(1234054));
            Assert.Equal("Một triệu, hai trăm ba mươi tư nghìn, không trăm năm mươi tư đồng chẵn", Vie(1234054, "2"));
        }

        [Fact]
        public void VietnameseRulesForTeensOddsAndEmptyGroups()
        {
            Assert.Equal("Mười bốn đồng chẵn", Vie(14, "2"));
            Assert.Equal("Hai mươi mốt đồng chẵn", Vie(21));
            Assert.Equal("Một trăm linh năm đồng chẵn", Vie(105));
            Assert.Equal("Một triệu đồng chẵn", Vie(1000000));
        }

        [Fact]
        public void VietnameseDecimalsReadAsTwoDigits()
        {
            Assert.Equal("Mười hai đồng và năm mươi xu", Vie(12.5));
        }

        [Fact]
        public void ReadEngPutsDollarAfterTheWholePartAndCentAfterTheCents()
        {
            Assert.Equal("Twelve Dollar Fifty Cent", DocSo.ReadEng(12.5));
            Assert.Equal("One Thousand Two Hundred Thirty Four Dollar Only", DocSo.ReadEng(1234));
        }

        [Fact]
        public void GetDateStringKeepsTheWholeFormatAndDaySuffix()
        {
            Assert.Equal("Date: 21st January!", SysFunc.GetDateString(new DateTime(2024, 1, 21), "Date: {0:dx MMMM}!", "en-US"));
            Assert.Equal("12th February", SysFunc.GetDateString(new DateTime(2024, 2, 12), "{0:dx MMMM}", "en-US"));
            Assert.Equal("2024-03-03", SysFunc.GetDateString(new DateTime(2024, 3, 3), "yyyy-MM-dd"));
        }
    }
}
