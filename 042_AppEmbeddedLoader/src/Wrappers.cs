// The one-call wrapper classes of the embedded-assembly resolver, worked out from their call sites and from
// the twin steps of 044's AssemblyLoader; the decoding step is 045's PayloadDecoder.
using System;
using System.IO;
using System.Reflection;

namespace App.EmbeddedLoader
{
    internal static class ExecutingAssembly { internal static Assembly Invoke() => Assembly.GetExecutingAssembly(); }
    internal static class AssemblyNameOf { internal static AssemblyName Call(Assembly assembly) => assembly.GetName(); }
    internal static class SimpleName { internal static string Call(AssemblyName name) => name.Name; }
    internal static class ResourceNames { internal static string[] Call(Assembly assembly) => assembly.GetManifestResourceNames(); }
    internal static class NameMatcher { internal static bool Invoke(string a, string b) => a == b; }
    internal static class ResourceStream { internal static Stream Call(Assembly assembly, string name) => assembly.GetManifestResourceStream(name); }
    internal static class StreamBytes { internal static byte[] Read(Stream stream) => PayloadDecoder.DecodePayload(stream); }
    internal static class AssemblyFromBytes { internal static Assembly Invoke(byte[] bytes) => Assembly.Load(bytes); }
    internal static class CurrentDomain { internal static AppDomain Invoke() => AppDomain.CurrentDomain; }
    internal static class ResolveHook { internal static void Call(AppDomain domain, ResolveEventHandler handler) => domain.AssemblyResolve += handler; }
    internal static class RequestedName { internal static string Call(ResolveEventArgs args) => args.Name; }
}
