// Replacement of NetVerge's server-side helper (the one NotesHttpHandler calls through
// NetVerge.HttpServer): reads a text resource embedded in an assembly.
using System.IO;
using System.Reflection;

namespace NetVerge.HttpServer
{
    public static class MiscHelpers
    {
        public static string ReadEmbeddedResource(string name, Assembly assembly)
        {
            using var stream = assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Embedded resource not found", name);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
