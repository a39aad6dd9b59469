using Xunit;

namespace Enterprise.Tests
{
    public class SysLibTests
    {
        [Fact]
        public void PassEncoder_RoundTripsUnicodeAndHidesText()
        {
            string plain = "Mật khẩu 123";
            string encoded = SysLib.SysUtil.PassEncoder.Encode(plain);
            Assert.NotEqual(plain, encoded);
            Assert.Equal(plain, SysLib.SysUtil.PassEncoder.Decode(encoded));
        }
    }
}
