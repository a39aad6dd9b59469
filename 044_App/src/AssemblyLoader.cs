#pragma warning disable 1591

namespace App
{
    
    /// <summary>
    /// Holds one assembly unpacked from this assembly's resources and hands it back when the
    /// runtime fails to resolve a matching name.
    /// </summary>
    internal   class AssemblyLoader
    {
        private static readonly global::System.Reflection.Assembly embeddedAssembly;
    
        static AssemblyLoader()
        {
            if (embeddedAssembly == null)
            {
                // Runs once per AppDomain, so the resource is unpacked at most once; if no
                // resource name matches, embeddedAssembly stays null.
                global::System.Reflection.Assembly executingAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                string name = executingAssembly.GetName().Name;
                foreach (string resourceName in executingAssembly.GetManifestResourceNames())
                {
                    if (name == resourceName)
                    {
                        global::System.IO.Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(name);
                        byte[] assemblyBytes = PayloadDecoder.DecodePayload(manifestResourceStream);
                        embeddedAssembly = global::System.Reflection.Assembly.Load(assemblyBytes);
                        // Only the first matching resource is loaded.
                        break;
                    }
                }
            }
        }
    
        public AssemblyLoader()
        {
        }
    
        internal static void HookAssemblyResolve()
        {
            // Must run before any type from the embedded assembly is touched, or the load fails
            // before this handler is attached.
            global::System.AppDomain.CurrentDomain.AssemblyResolve += new global::System.ResolveEventHandler(OnAssemblyResolve);
        }
    
        private static global::System.Reflection.Assembly OnAssemblyResolve(object sender, global::System.ResolveEventArgs args)
        {
            if (embeddedAssembly != null)
            {
                foreach (string resourceName in embeddedAssembly.GetManifestResourceNames())
                {
                    // Returns the assembly only for a matching requested name; any other name gets
                    // null, so other resolvers can still try.
                    if (resourceName == args.Name)
                    {
                        return embeddedAssembly;
                    }
                }
                return null;
            }
            return embeddedAssembly;
        }
    }
}

#pragma warning restore 1591
