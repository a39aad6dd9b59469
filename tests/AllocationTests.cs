using System.Linq;
using Apttpb;
using Xunit;

namespace Enterprise.Tests
{
    public class AllocationTests
    {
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
