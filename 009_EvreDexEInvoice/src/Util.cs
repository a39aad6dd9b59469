/*
 * Calls a SOAP web service without a prebuilt proxy: Invoke downloads the service's WSDL,
 * generates SOAP 1.2 client code from it, compiles that code in memory, creates the named class,
 * sets its proxy and timeout through reflection, and invokes the named method with the given
 * arguments. Before any request it sets process-wide TLS 1.2 and a certificate callback. Any
 * failure yields null instead of an exception.
 */
namespace EvreDex.EInvoice
{
    using System;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Reflection;
    using System.CodeDom;
    using System.IO;
    using System.Web.Services.Description;
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;

    public class Util
    {
        /// <summary>
        /// Returns the remote method's result, or null when the import reports warnings,
        /// compilation fails, or any step throws; the generated code goes into an unnamed
        /// namespace, so serviceName is the bare class name.
        /// </summary>
        public static object Invoke(string proxyServer, string servicePath, string serviceName, string methodName, object[] args)
        {
            try
            {
                // This changes ServicePointManager for the whole process, so every later request
                // is affected, not just this one.
                UseTls12WithCertificateCheck();

                WebProxy proxy = null;
                // With a proxyServer, local addresses bypass the proxy and the current Windows
                // credentials are sent; otherwise the system proxy is used.
                if (!string.IsNullOrEmpty(proxyServer))
                    proxy = new System.Net.WebProxy(proxyServer, true);
                if (!string.IsNullOrEmpty(proxyServer))
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                WebClient wc = new WebClient();
                if (!string.IsNullOrEmpty(proxyServer))
                    wc.Credentials = CredentialCache.DefaultNetworkCredentials;
                wc.Proxy = (string.IsNullOrEmpty(proxyServer) ? WebRequest.GetSystemWebProxy() : proxy);
                Stream stream = wc.OpenRead(servicePath + "?wsdl");
                ServiceDescription sd = ServiceDescription.Read(stream);
                ServiceDescriptionImporter si = new ServiceDescriptionImporter();
                si.ProtocolName = "Soap12";
                si.AddServiceDescription(sd, null, null);
                si.Style = System.Web.Services.Description.ServiceDescriptionImportStyle.Client;
                si.CodeGenerationOptions = CodeGenerationOptions.GenerateProperties;
                CodeNamespace cn = new CodeNamespace();
                CodeCompileUnit ccu = new CodeCompileUnit();
                ccu.Namespaces.Add(cn);
                ServiceDescriptionImportWarnings sdiw = si.Import(cn, ccu);
                // Any import warning, not only an error, skips compilation and returns null.
                if (sdiw == 0)
                {
                    CodeDomProvider cdp = CodeDomProvider.CreateProvider("C#");
                    string[] assemblyReferences = new string[] { "System.dll", "System.Web.Services.dll", "System.Web.dll", "System.Xml.dll", "System.Data.dll" };
                    CompilerParameters cpar = new CompilerParameters(assemblyReferences);
                    // The proxy assembly is rebuilt on every call; nothing is cached between
                    // calls.
                    cpar.GenerateInMemory = true;
                    CompilerResults cr = cdp.CompileAssemblyFromDom(cpar, ccu);
                    if (cr.Errors.Count > 0) return null;
                    object instance = cr.CompiledAssembly.CreateInstance(serviceName);
                    // The SOAP calls use the same proxy choice as the WSDL download.
                    SetPropertyObjectValue(ref instance, "Proxy", (string.IsNullOrEmpty(proxyServer) ? WebRequest.GetSystemWebProxy() : proxy));
                    SetPropertyObjectValue(ref instance, "Timeout", 60000000);
                    MethodInfo mi = instance.GetType().GetMethod(methodName);
                    return mi.Invoke(instance, args);
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a public property by name when it exists; a missing property or a failing setter is
        /// ignored.
        /// </summary>
        private static void SetPropertyObjectValue(ref object obj, string name, object value)
        {
            if (obj == null) return;
            try
            {
                System.Reflection.PropertyInfo pi = obj.GetType().GetProperty(name);
                if (pi != null)
                {
                    pi.SetValue(obj, value, null);
                }
            }
            catch (Exception ex)
            {
            }
        }

        internal static void UseTls12WithCertificateCheck()
        {
            try { ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptValidCertificate); } catch (Exception ex) { }
            // Only TLS 1.2 stays enabled, replacing any other protocols.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch (Exception ex) { }
        }

        private static bool AcceptValidCertificate(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A name mismatch, chain error or missing certificate rejects the connection.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
