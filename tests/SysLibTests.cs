using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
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

        [Fact]
        public void AsysDecrypt_ReversesPrintableShiftOfConnectionKey()
        {
            string cipher = "\u005ci\u00bdd~s\u009b\u00b2\u0081\u00a3\u008e\u00965\u0090Sr\u0088\u0089\u00a8}\u008a$Ze\u009b\u00a0\u008d\u00a0\u00a6rl\u008e";
            Assert.Equal("Data Source=.;Initial Catalog=SM", SysLib.Asys.Decrypt(cipher));
        }

        public class Served : MarshalByRefObject
        {
            public int Pid() { return 42; }
        }

        [Fact]
        public void RemotingClient_ReachesObjectMarshalledAtConfiguredPortAndUri()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Remoting.xml"),
                $"<remoting host=\"localhost\" port=\"{port}\" service=\"SysObject\" uri=\"ReportObj{port}\" secret=\"\" />");
            System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(
                new System.Runtime.Remoting.Channels.Tcp.TcpChannel(port), false);
            RemotingServices.Marshal(new Served(), "ReportObj" + port);

            Served proxy = null;
            SysLib.RemotingClient.InitClientRemoteReportObject(ref proxy, dir);
            Assert.True(RemotingServices.IsTransparentProxy(proxy));
            Assert.Equal(42, proxy.Pid());
        }
    }
}
