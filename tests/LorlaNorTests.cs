using System;
using System.Data;
using DalnoLio;
using LorlaNor;
using Xunit;

namespace Enterprise.Tests
{
    public class LorlaNorTests
    {
        // A currency row as DocSo.Read gets it from dmnt. doc_vie and doc_eng "0" read the decimals
        // by value; read_num_type "1" reads every lower group in full.
        static DataTable Dmnt(string doc = "1", string readNumType = "")
        {
            var t = new DataTable();
            foreach (string c in "ma_nt begin1 point1 end1 endpoint1 doc_vie only1 begin2 point2 end2 endpoint2 doc_eng only2 read_num_type".Split())
                t.Columns.Add(c);
            t.Rows.Add("VND", "", "và", "đồng", "xu", doc, "chẵn", "", "and", "Dong", "Xu", doc, "Only", readNumType);
            return t;
        }

        // M_READ_NUM_4 "2" reads a final 4 as "tư".
        static string Vie(double number, string readNum4 = "1", string doc = "1", string readNumType = "")
        {
            StartupBase.Options["M_CHK_DAU_PHAY"] = "1";
            StartupBase.Options["M_READ_NUM_4"] = readNum4;
            Sys.Reset();
            return DocSo.Read("V", Dmnt(doc, readNumType).Rows, "VND", number, true);
        }

        static string Eng(double number, string doc)
        {
            StartupBase.Options["M_CHK_DAU_PHAY"] = "1";
            Sys.Reset();
            return DocSo.Read("E", Dmnt(doc).Rows, "VND", number, true);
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
            Assert.Equal("Một triệu, không trăm linh năm nghìn đồng chẵn", Vie(1005000, readNumType: "1"));
        }

        [Fact]
        public void VietnameseDecimalsReadAsTwoDigitsOrByValue()
        {
            Assert.Equal("Mười hai đồng và năm mươi xu", Vie(12.5));
            Assert.Equal("Mười hai và năm xu đồng", Vie(12.5, doc: "0"));
            Assert.Equal("Mười hai và không năm xu đồng", Vie(12.05, doc: "0"));
        }

        [Fact]
        public void ReadsEnglishWithTheRowsWordsAsTwoDigitsOrByValue()
        {
            Assert.Equal("Twelve Dong and Fifty Xu", Eng(12.5, "1"));
            Assert.Equal("Twelve and Five Xu Dong", Eng(12.5, "0"));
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
