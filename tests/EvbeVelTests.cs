using EvbeVel;
using Xunit;

namespace Enterprise.Tests
{
    public class EvbeVelTests
    {
        [Fact]
        public void ReportLib_ReadsCurrencyAndLanguageFromTheTemplatePath()
        {
            Assert.Equal("Ngoại tệ", ReportLib.GetMau("C:\\App\\Report\\NT\\B\\GLBK.repx"));
            Assert.Equal(" Việt - Anh", ReportLib.GetLan("C:\\App\\Report\\NT\\B\\GLBK.repx"));
            Assert.Equal("VND", ReportLib.GetMau("Report\\VND\\E\\A.repx"));
            Assert.Equal("Anh", ReportLib.GetLan("Report\\VND\\E\\A.repx"));
            Assert.Equal("X", ReportLib.GetMau("X\\Y\\A.repx"));
        }
    }
}
