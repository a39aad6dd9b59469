// Stand-in for the e-invoice providers' SOAP 1.2 web services: a small server on loopback that publishes
// a WSDL (document/literal, SOAP 1.2 binding, soap12:address = its own address) for the operations it is
// given, and answers each call with what the operation's handler computes from the request's parameters.
// A handler that throws is answered with a SOAP fault.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Stubs.Soap
{
    public sealed class SoapServer : IDisposable
    {
        const string Tns = "http://tempuri.org/";
        static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Operation> operations = new Dictionary<string, Operation>();
        readonly string serviceName;

        public string Url { get; private set; }

        public SoapServer(string serviceName)
        {
            this.serviceName = serviceName;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/" + serviceName + ".asmx";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>Adds an operation; each parameter is "name" (xsd string) or "name:int".</summary>
        public SoapServer On(string name, string[] parameters, Func<IDictionary<string, string>, string> handler)
        {
            operations[name] = new Operation { Parameters = parameters.Select(p => p.Split(':')).ToArray(), Handler = handler };
            return this;
        }

        public SoapServer Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                try { Answer(ctx); } catch { } finally { ctx.Response.Close(); }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string body;
            int status = 200;
            if (ctx.Request.HttpMethod == "GET")
                body = Wsdl();
            else
            {
                var request = XDocument.Load(ctx.Request.InputStream);
                var call = request.Root.Element(Soap12 + "Body").Elements().First();
                Operation op;
                string reply;
                try
                {
                    if (!operations.TryGetValue(call.Name.LocalName, out op)) throw new InvalidOperationException("Unknown operation " + call.Name.LocalName);
                    reply = op.Handler(call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value));
                    body = Envelope(new XElement(XName.Get(call.Name.LocalName + "Response", Tns),
                        new XElement(XName.Get(call.Name.LocalName + "Result", Tns), reply)));
                }
                catch (Exception ex)
                {
                    status = 500;
                    body = Envelope(new XElement(Soap12 + "Fault",
                        new XElement(Soap12 + "Code", new XElement(Soap12 + "Value", "soap:Receiver")),
                        new XElement(Soap12 + "Reason", new XElement(Soap12 + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), ex.Message))));
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = ctx.Request.HttpMethod == "GET" ? "text/xml; charset=utf-8" : "application/soap+xml; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static string Envelope(XElement content)
        {
            return new XElement(Soap12 + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap12.NamespaceName),
                new XElement(Soap12 + "Body", content)).ToString(SaveOptions.DisableFormatting);
        }

        string Wsdl()
        {
            XNamespace w = "http://schemas.xmlsoap.org/wsdl/", s = "http://www.w3.org/2001/XMLSchema", b = "http://schemas.xmlsoap.org/wsdl/soap12/";
            XNamespace tns = Tns;
            Func<string, XElement[], XElement> element = (name, fields) =>
                new XElement(s + "element", new XAttribute("name", name), new XElement(s + "complexType", new XElement(s + "sequence", fields)));
            Func<string, string, XElement> field = (name, type) => new XElement(s + "element", new XAttribute("minOccurs", type == "string" ? 0 : 1),
                new XAttribute("maxOccurs", 1), new XAttribute("name", name), new XAttribute("type", "s:" + type));
            var doc = new XElement(w + "definitions",
                new XAttribute(XNamespace.Xmlns + "wsdl", w.NamespaceName), new XAttribute(XNamespace.Xmlns + "s", s.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "soap12", b.NamespaceName), new XAttribute(XNamespace.Xmlns + "tns", Tns),
                new XAttribute("targetNamespace", Tns),
                new XElement(w + "types", new XElement(s + "schema", new XAttribute("elementFormDefault", "qualified"), new XAttribute("targetNamespace", Tns),
                    operations.SelectMany(o => new[] {
                        element(o.Key, o.Value.Parameters.Select(p => field(p[0], p.Length > 1 ? p[1] : "string")).ToArray()),
                        element(o.Key + "Response", new[] { field(o.Key + "Result", "string") }) }))),
                operations.Keys.SelectMany(o => new[] {
                    new XElement(w + "message", new XAttribute("name", o + "SoapIn"), new XElement(w + "part", new XAttribute("name", "parameters"), new XAttribute("element", "tns:" + o))),
                    new XElement(w + "message", new XAttribute("name", o + "SoapOut"), new XElement(w + "part", new XAttribute("name", "parameters"), new XAttribute("element", "tns:" + o + "Response"))) }),
                new XElement(w + "portType", new XAttribute("name", serviceName + "Soap"),
                    operations.Keys.Select(o => new XElement(w + "operation", new XAttribute("name", o),
                        new XElement(w + "input", new XAttribute("message", "tns:" + o + "SoapIn")),
                        new XElement(w + "output", new XAttribute("message", "tns:" + o + "SoapOut"))))),
                new XElement(w + "binding", new XAttribute("name", serviceName + "Soap12"), new XAttribute("type", "tns:" + serviceName + "Soap"),
                    new XElement(b + "binding", new XAttribute("transport", "http://schemas.xmlsoap.org/soap/http")),
                    operations.Keys.Select(o => new XElement(w + "operation", new XAttribute("name", o),
                        new XElement(b + "operation", new XAttribute("soapAction", Tns + o), new XAttribute("style", "document")),
                        new XElement(w + "input", new XElement(b + "body", new XAttribute("use", "literal"))),
                        new XElement(w + "output", new XElement(b + "body", new XAttribute("use", "literal")))))),
                new XElement(w + "service", new XAttribute("name", serviceName),
                    new XElement(w + "port", new XAttribute("name", serviceName + "Soap12"), new XAttribute("binding", "tns:" + serviceName + "Soap12"),
                        new XElement(b + "address", new XAttribute("location", Url)))));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + doc.ToString(SaveOptions.DisableFormatting);
        }

        public void Dispose()
        {
            listener.Close();
        }

        sealed class Operation
        {
            public string[][] Parameters;
            public Func<IDictionary<string, string>, string> Handler;
        }
    }
}
