// The one-call wrapper classes of the embedded-assembly resolver, worked out from their call sites and from
// the twin steps of 044's AssemblyLoader; the decoding step is 045's PayloadDecoder.
using System;
using System.IO;
using System.Reflection;

namespace App.EmbeddedLoader
{
    internal static class SingletonHolder12 { internal static Assembly Invoke() => Assembly.GetExecutingAssembly(); }
    internal static class SingletonHolder110 { internal static AssemblyName Call(Assembly assembly) => assembly.GetName(); }
    internal static class SingletonHolder42 { internal static string Call(AssemblyName name) => name.Name; }
    internal static class SingletonHolder36 { internal static string[] Call(Assembly assembly) => assembly.GetManifestResourceNames(); }
    internal static class NameMatcher { internal static bool Invoke(string a, string b) => a == b; }
    internal static class SingletonHolder101 { internal static Stream Call(Assembly assembly, string name) => assembly.GetManifestResourceStream(name); }
    internal static class StreamBytes { internal static byte[] Read(Stream stream) => PayloadDecoder.DecodePayload(stream); }
    internal static class SingletonHolder87 { internal static Assembly Invoke(byte[] bytes) => Assembly.Load(bytes); }
    internal static class SingletonHolder116 { internal static AppDomain Invoke() => AppDomain.CurrentDomain; }
    internal static class SingletonHolder22 { internal static void Call(AppDomain domain, ResolveEventHandler handler) => domain.AssemblyResolve += handler; }
    internal static class SingletonHolder72 { internal static string Call(ResolveEventArgs args) => args.Name; }
}
