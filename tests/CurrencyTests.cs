using DalnoLio;
using LorlaNor;
using System.Data;
using Xunit;

namespace Enterprise.Tests
{
    // 004 CaNT's example box: newForm.ReadNumber reads the amount with the currency row the form
    // edits (the v_dmnt row with the read_num_type column that StartUp.GetRow adds).
    public class CurrencyTests
    {
        static DataTable Row(string docFlag, string readNumType)
        {
            var t = new DataTable();
            foreach (string c in "ma_nt begin1 point1 end1 endpoint1 doc_vie only1 begin2 point2 end2 endpoint2 doc_eng only2 ma_nt0 read_num_type".Split())
                t.Columns.Add(c);
            t.Rows.Add("USD", "", "và", "đô la", "xen", docFlag, "chẵn", "", "and", "Dollars", "Cents", docFlag, "Only", "VND", readNumType);
            return t;
        }

        static string Read(string lan, string docFlag, double amount, string readNumType = "0")
        {
            StartupBase.Options["M_CHK_DAU_PHAY"] = "1";
            StartupBase.Options["M_READ_NUM_4"] = "1";
            Sys.Reset();
            return DocSo.Read(lan, Row(docFlag, readNumType).Rows, "USD", amount, true);
        }

        [Fact]
        public void ExampleReadsTheAmountWithTheCurrencyWordsInEnglish()
        {
            Assert.Equal("Twelve Dollars and Fifty Cents", Read("E", "1", 12.5));
        }

        [Fact]
        public void DecimalFlagZeroReadsTheDecimalsByValueBeforeTheEndWord()
        {
            Assert.Equal("Mười hai và năm xen đô la", Read("V", "0", 12.5));
            Assert.Equal("Twelve and Five Cents Dollars", Read("E", "0", 12.5));
        }

        [Fact]
        public void ReadNumTypeOneReadsEveryLowerGroupInFull()
        {
            Assert.Equal("Một triệu, năm nghìn đô la chẵn", Read("V", "1", 1005000));
            Assert.Equal("Một triệu, không trăm linh năm nghìn đô la chẵn", Read("V", "1", 1005000, "1"));
        }
    }
}
