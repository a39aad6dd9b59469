using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TallaVia
{
    /// <summary>The sending machine, recorded with each feedback.</summary>
    internal static class Clientinfo
    {
        /// <summary>The machine's first IPv4 address; empty when it has none.</summary>
        internal static string GetIPAddress()
        {
            IPAddress ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? string.Empty : ip.ToString();
        }

        internal static string GetPermitSysId()
        {
            return Environment.MachineName;
        }
    }
}
