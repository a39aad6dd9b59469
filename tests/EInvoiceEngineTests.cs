extern alias einvoice;
using System.Data;
using einvoice::EInvoice;
using EvleRia;
using SMPHHD;
using Xunit;

namespace Enterprise.Tests
{
    // ProcessEI and PrepareDataTax read options through SysObj, and SMPHHD.EInvoiceProcessor's
    // static init reads SysObj.DvcsCode, so none of 039's engine methods run under Mono. 040's
    // EInvoiceBridge keeps its own MergeDataTable and loads without a SysObject, as 039's
    // DestroyInfo does.
    // 040 is referenced under an alias: its namespace EInvoice would hide EvleRia.EInvoice.
    public class EInvoiceEngineTests
    {
        [Fact]
        public void MergeDataTableStacksRowsAndConvertsTheSecondTablesValues()
        {
            var da1 = new DataTable();
            da1.Columns.Add("stt_rec");
            da1.Columns.Add("tien", typeof(decimal));
            da1.Rows.Add("A1", 10m);
            var da2 = new DataTable();
            da2.Columns.Add("stt_rec");
            da2.Columns.Add("tien");
            da2.Columns.Add("ghi_chu");
            da2.Rows.Add("B1", "5", "x");

            var da = EInvoiceBridge.MergeDataTable(da1, da2);

            Assert.Equal(3, da.Columns.Count);
            Assert.Equal(typeof(decimal), da.Columns["tien"].DataType);
            Assert.Equal(2, da.Rows.Count);
            Assert.Equal(10m, da.Rows[0]["tien"]);
            Assert.Equal(5m, da.Rows[1]["tien"]);
            Assert.Equal("x", da.Rows[1]["ghi_chu"]);
        }

        [Fact]
        public void CancelRecordIsKeptForPartner4AndClearedByReset()
        {
            EInfo.Partner = 1;
            DestroyInfo.HuyTB = null;
            DestroyInfo.Load("BB01", "01/02/2026", "sai thue");
            Assert.False(DestroyInfo.IsExistInfo());

            EInfo.Partner = 4;
            DestroyInfo.Load("BB01", "01/02/2026", "sai thue");
            Assert.True(DestroyInfo.IsExistInfo());
            DestroyInfo.Reset();
            Assert.False(DestroyInfo.IsExistInfo());
        }
    }
}
