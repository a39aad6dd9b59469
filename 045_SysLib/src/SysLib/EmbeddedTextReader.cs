/*
 * Reads a named resource embedded in this library's assembly and returns its whole content as one
 * string.
 */
using System.IO;
using System.Reflection;

namespace SysLib {
    class EmbeddedTextReader {

        internal static string ReadEmbeddedText(string resourceName) {
            string text = "";
            // Resources are looked up in the assembly holding this code, not in the caller's.
            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream resourceStream = assembly.GetManifestResourceStream(resourceName);
            using (resourceStream) {
                using (StreamReader reader = new StreamReader(resourceStream))
                    text = reader.ReadToEnd();

            }
            return text;
        }
    }
}
