using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Xml.Linq;

namespace SysLib
{
    /// <summary>
    /// Reaches, from a module, the SysObject and the ReportObject that the launcher marshals over
    /// TCP. Port, service name, report URI and secret are those of the launcher's configuration;
    /// the module reads them from Remoting.xml in its application folder.
    /// </summary>
    public static class RemotingClient
    {
        static readonly MyClientSponsor sponsor = new MyClientSponsor();

        public static void InitClientRemoteObject(ref SysObject sysObj)
        {
            InitClientRemoteObject(ref sysObj, AppDomain.CurrentDomain.BaseDirectory);
        }

        public static void InitClientRemoteObject(ref SysObject sysObj, string appPath)
        {
            RemotingSettings s = RemotingSettings.Load(appPath);
            RegisterChannel(s);
            sysObj = (SysObject)Activator.GetObject(typeof(SysObject), s.Url(s.ServiceName));
            SysEnv.Current = sysObj;
        }

        /// <summary>
        /// The report object lives in SysReport (above this part), so its type comes from the caller.
        /// Its lease is kept alive by the client sponsor while the module runs.
        /// </summary>
        public static void InitClientRemoteReportObject<T>(ref T reportObj) where T : MarshalByRefObject
        {
            RemotingSettings s = RemotingSettings.Load(AppDomain.CurrentDomain.BaseDirectory);
            RegisterChannel(s);
            reportObj = (T)Activator.GetObject(typeof(T), s.Url(s.ReportUri));
            try
            {
                ILease lease = (ILease)RemotingServices.GetLifetimeService(reportObj);
                if (lease != null) lease.Register(sponsor);
            }
            catch (RemotingException)
            {
            }
        }

        static void RegisterChannel(RemotingSettings s)
        {
            lock (sponsor)
            {
                if (ChannelServices.GetChannel("tcp") != null) return;
                IDictionary properties = new Hashtable();
                properties["port"] = 0;
                if (!string.IsNullOrEmpty(s.Secret))
                {
                    properties["secure"] = true;
                    properties["password"] = s.Secret;
                    properties["domain"] = Environment.UserDomainName;
                    properties["username"] = Environment.UserName;
                }
                BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Low };
                ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), !string.IsNullOrEmpty(s.Secret));
            }
        }
    }

    /// <summary>Contents of Remoting.xml: &lt;remoting host port service uri secret /&gt;.</summary>
    internal sealed class RemotingSettings
    {
        internal string Host, Port, ServiceName, ReportUri, Secret;

        internal string Url(string name)
        {
            return string.Format("tcp://{0}:{1}/{2}", Host, Port, name);
        }

        internal static RemotingSettings Load(string appPath)
        {
            XElement e = XDocument.Load(Path.Combine(appPath ?? AppDomain.CurrentDomain.BaseDirectory, "Remoting.xml")).Root;
            return new RemotingSettings
            {
                Host = (string)e.Attribute("host") ?? "localhost",
                Port = (string)e.Attribute("port"),
                ServiceName = (string)e.Attribute("service"),
                ReportUri = (string)e.Attribute("uri"),
                Secret = (string)e.Attribute("secret"),
            };
        }
    }
}
