/*
 * Reads resources embedded in this assembly, looked up by bare name. Each property access opens
 * the stream again, so every icon getter returns a new Bitmap and RhinoGeometryOnlyFullname copies
 * the whole stream into a new byte array, which the caller then owns.
 */
using System.Drawing;
using System.IO;

namespace QwenAPI.Properties
{
    /// <summary>
    /// The icons and the internal database, embedded from Resources/ under their file names.
    /// </summary>
    internal static class Resources
    {
        private static Stream Open(string name) => typeof(Resources).Assembly.GetManifestResourceStream(name);

        internal static Bitmap qwenlogo => new Bitmap(Open("qwenlogo"));
        internal static Bitmap modellogo => new Bitmap(Open("modellogo"));
        internal static Bitmap autologo => new Bitmap(Open("autologo"));
        internal static Bitmap database => new Bitmap(Open("database"));

        internal static byte[] RhinoGeometryOnlyFullname
        {
            get
            {
                using (var stream = Open("RhinoGeometryOnlyFullname"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
