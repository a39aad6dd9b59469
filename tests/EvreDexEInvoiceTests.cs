using System;
using EvreDex.EInvoice;
using Stubs.Soap;
using Xunit;

namespace Enterprise.Tests
{
    public class EvreDexEInvoiceTests
    {
        [Fact]
        public void Invoke_calls_the_service_its_wsdl_describes_and_gives_null_on_a_fault()
        {
            using (var server = new SoapServer("PublishService")
                .On("Sum", new[] { "account", "a:int", "b:int" }, p =>
                {
                    if (p["account"] != "admin") throw new UnauthorizedAccessException("ERR:1");
                    return p["account"] + "=" + (int.Parse(p["a"]) + int.Parse(p["b"]));
                }).Start())
            {
                Assert.Equal("admin=5", Util.Invoke(null, server.Url, "PublishService", "Sum", new object[] { "admin", 2, 3 }));
                Assert.Null(Util.Invoke(null, server.Url, "PublishService", "Sum", new object[] { "guest", 2, 3 }));
            }
        }
    }
}
