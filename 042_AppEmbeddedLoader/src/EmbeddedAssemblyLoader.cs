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
                global::System.Reflection.Assembly assembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                string assemblyName = assembly.GetName().Name;
                foreach (string resourceName in assembly.GetManifestResourceNames()) {
                    if (assemblyName == resourceName) {
                        global::System.IO.Stream resourceStream = assembly.GetManifestResourceStream(resourceName);
                        byte[] buf = PayloadDecoder.DecodePayload(resourceStream);
                        embeddedAssembly = global::System.Reflection.Assembly.Load(buf);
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
            global::System.AppDomain.CurrentDomain.AssemblyResolve += new global::System.ResolveEventHandler(ResolveAssembly);
        }

        private static global::System.Reflection.Assembly ResolveAssembly(object sender, global::System.ResolveEventArgs args) {
            if ((embeddedAssembly != null)) {
                foreach (string resourceName in embeddedAssembly.GetManifestResourceNames()) {
                    // The requested name is checked against the bundled library's own resource
                    // names, so one loaded library answers for every dependency it carries.
                    if (resourceName == args.Name) {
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
