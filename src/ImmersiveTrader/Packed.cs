/*
 * Returns an embedded resource stream, unpacking it into memory when its first two bytes are the
 * gzip magic 0x1F 0x8B. A name ending in .gz is returned as stored.
 */
#nullable enable
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace ImmersiveTrader
{
    // Opens an embedded resource, unpacking it when it is gzip-compressed
    // without being named .gz.
    internal static class Packed
    {
        internal static Stream? Open(Assembly assembly, string resource)
        {
            Stream? stream = assembly.GetManifestResourceStream(resource);
            if (stream == null) return null;
            if (resource.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) return stream;
            int first = stream.ReadByte();
            int second = stream.ReadByte();
            // Rewinds so an uncompressed resource is returned from its start; this requires a
            // seekable stream.
            stream.Position = 0;
            if (first != 0x1F || second != 0x8B) return stream;
            MemoryStream unpacked = new MemoryStream();
            // The resource stream is disposed after copying, and the caller gets the in-memory
            // copy at position 0.
            using (stream)
            using (GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress))
                gzip.CopyTo(unpacked);
            unpacked.Position = 0;
            return unpacked;
        }
    }
}
