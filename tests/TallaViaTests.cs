using Xunit;

namespace Enterprise.Tests
{
    public class TallaViaTests
    {
        [Fact]
        public void DecryptString_reads_a_password_of_the_mail_configuration()
        {
            Assert.Equal("mat-khau-123", TallaVia.StartUp.DecryptString("wyLyylWmiF4pT8MCkYLKMQ=="));
        }
    }
}
