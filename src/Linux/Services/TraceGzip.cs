using System;
using System.IO;
using System.IO.Compression;

namespace TERMinator.Linux.Services;

/// <summary>
/// Bitmap-snap codec: inflates a gzip-compressed snapshot with System.IO.Compression
/// GZipStream.
///
/// Platform-free (no Avalonia/EmuThread dependency) so the round-trip is directly unit-testable.
/// </summary>
public static class TraceGzip
{
    /// <summary>
    /// Worst-case compressed size for <paramref name="size"/> bytes: the input size,
    /// plus size/64, plus 1 KiB for header/footer.
    /// </summary>
    public static long MaxCompressed(int size) => (long)size + size / 64 + 1024;

    /// <summary>
    /// Inflate a snap back to exactly <paramref name="size"/> bytes, or null if the gzip data
    /// is bad / the inflated length disagrees — callers treat null as "snap absent".
    /// </summary>
    public static byte[] Gunzip(byte[] gz, int size)
    {
        // A non-positive size can never yield a usable snap.
        if (size <= 0) return null;
        // Malformed gzip data surfaces as exceptions from Read, which are caught below and turned
        // into null.
        try
        {
            using var gzStream = new GZipStream(new MemoryStream(gz, writable: false),
                CompressionMode.Decompress);
            // Allocated at the exact expected size; this bounds memory no matter how far the data
            // could inflate.
            var bmpTemp = new byte[size];
            int totalRead = 0;
            while (totalRead < size)
            {
                // Read may return fewer bytes than asked before the end of the stream, so it loops
                // until the buffer is full or the stream ends.
                int read = gzStream.Read(bmpTemp, totalRead, size - totalRead);
                if (read <= 0) break;
                totalRead += read;
            }
            // Also reject TRAILING inflated bytes: data longer than size
            // must NOT be silently truncated.
            if (totalRead != size || gzStream.ReadByte() >= 0)
                return null; // size mismatch — can't use this snap
            return bmpTemp;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            // Only data and stream errors are mapped to null; any other exception still propagates
            // to the caller.
            return null; // corrupt data / truncated stream
        }
    }
}
