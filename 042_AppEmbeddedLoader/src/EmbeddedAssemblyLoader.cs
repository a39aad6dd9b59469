#pragma warning disable 1591

namespace App.EmbeddedLoader {
    internal class EmbeddedAssemblyLoader {
        private static readonly global::System.Reflection.Assembly embeddedAssembly;

        /// <summary>
        /// Runs once per AppDomain. If no resource name matches, embeddedAssembly stays null and
        /// the resolver below never supplies anything.
        /// </summary>
        static EmbeddedAssemblyLoader() {
            if ((embeddedAssembly == null)) {
                global::System.Reflection.Assembly assembly = ExecutingAssembly.Invoke();
                string assemblyName = SimpleName.Call(AssemblyNameOf.Call(assembly));
                foreach (string resourceName in ResourceNames.Call(assembly)) {
                    if (NameMatcher.Invoke(assemblyName, resourceName)) {
                        global::System.IO.Stream resourceStream = ResourceStream.Call(assembly, resourceName);
                        byte[] buf = StreamBytes.Read(resourceStream);
                        embeddedAssembly = AssemblyFromBytes.Invoke(buf);
                        // Stops at the first match, so at most one bundled library is loaded even
                        // if several resource names match.
                        return;
                    }
                }
            }
        }

        public EmbeddedAssemblyLoader() {
        }

        internal static void RegisterResolver() {
            // Must run before the first use of a type from the bundled library, or that load fails
            // before the handler exists.
            ResolveHook.Call(CurrentDomain.Invoke(), new global::System.ResolveEventHandler(ResolveAssembly));
        }

        private static global::System.Reflection.Assembly ResolveAssembly(object sender, global::System.ResolveEventArgs args) {
            if ((embeddedAssembly != null)) {
                foreach (string resourceName in ResourceNames.Call(embeddedAssembly)) {
                    // The requested name is checked against the bundled library's own resource
                    // names, so one loaded library answers for every dependency it carries.
                    if (NameMatcher.Invoke(resourceName, RequestedName.Call(args))) {
                        return embeddedAssembly;
                    }
                }
                return null;
            }
            // Reached only when embeddedAssembly is null, so this returns null and the runtime's
            // normal load failure follows.
            return embeddedAssembly;
        }
    }
}
#pragma warning restore 1591
