using System.Linq;
using Apttpb;
using DalnoLio;
using Xunit;

namespace Enterprise.Tests
{
    public class AllocationTests
    {
        [Fact]
        public void LoaiPb_InvoiceNamesOfBothParts_TakeTheInvoiceSortOfAuto()
        {
            // The views pass HDon/HD or TThu/TT; PhanBo.Auto sorts by invoice only for Hoa_don.
            Assert.Equal(LoaiPb.Hoa_don, LoaiPb.HDon);
            Assert.Equal(LoaiPb.Hoa_don, LoaiPb.HD);
            Assert.Equal(LoaiPb.TThu, LoaiPb.TT);
            Assert.NotEqual(LoaiPb.Hoa_don, LoaiPb.TThu);
        }

        [Fact]
        public void PhItemComparer_BatchCheck_ListsEachVoucherOnce_AndKeepsOnesThatDifferInOneField()
        {
            PhItem[] items =
            {
                new PhItem("A1", "CTY", "NCC1", "331"),
                new PhItem("A1", "CTY", "NCC1", "331"),
                new PhItem("A1", "CN", "NCC1", "331"),
                new PhItem("A1", "CTY", "NCC1", "3311"),
            };
            PhItem[] distinct = items.Distinct(new PhItemComparer()).ToArray();
            Assert.Equal(3, distinct.Length);
            Assert.Equal(new[] { "CTY", "CN", "CTY" }, distinct.Select(x => x.Ma_dvcs).ToArray());
        }
    }
}
