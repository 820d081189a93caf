using System.IO;
using System.IO.Compression;

namespace TERMinator.Windows.Services;

/// <summary>
/// Gzip helpers for trace bodies.
/// </summary>
public static class TraceGzip
{
    /// <summary>Upper bound on the compressed size of a buffer of the given length.</summary>
    public static long MaxCompressed(int size) => size + size / 64 + 1024;

    /// <summary>Inflates to exactly size bytes; anything else is null.</summary>
    public static byte[]? Gunzip(byte[] gz, int size)
    {
        // Size zero or below is rejected rather than yielding an empty array.
        if (size <= 0) return null;
        try
        {
            using var gs = new GZipStream(new MemoryStream(gz, false), CompressionMode.Decompress);
            var output = new byte[size];
            int got = 0, r;
            while (got < size && (r = gs.Read(output, got, size - got)) > 0) got += r;
            // Short output fails the size check; the extra ReadByte rejects data longer than size.
            return got == size && gs.ReadByte() < 0 ? output : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            return null;
        }
    }
}
