using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TERMinator.Linux.Services;

// Drains the native log buffer, strips ANSI escape sequences, appends to file.
public partial class SessionLogger : IDisposable
{
    private StreamWriter? _writer;
    private bool _enabled;
    /// <summary>
    /// Each Flush reads at most this many bytes. Anything more stays in the native buffer until the
    /// next Flush.
    /// </summary>
    private readonly byte[] _logBuffer = new byte[65536]; // 64KB chunk per drain

    public bool IsEnabled => _enabled;

    public void Start(string filePath)
    {
        // Starting again closes any current log first, so only one writer is ever open.
        Stop();

        string? dir = Path.GetDirectoryName(filePath);
        if (dir != null) Directory.CreateDirectory(dir);

        _writer = new StreamWriter(filePath, append: true, Encoding.UTF8);
        _writer.AutoFlush = true;

        // When the native library is absent, the file is still opened and IsEnabled is true, but
        // Flush writes nothing.
        try { NativeBridge.syncterm_set_logging_enabled(1); }
        catch (DllNotFoundException) { }
        _enabled = true;
    }

    public void Stop()
    {
        if (!_enabled) return;
        _enabled = false;

        try { NativeBridge.syncterm_set_logging_enabled(0); }
        catch (DllNotFoundException) { }

        // The remaining data is drained before the writer closes. Flush is called while _writer is
        // still set.
        Flush();
        _writer?.Dispose();
        _writer = null;
    }

    public void Flush()
    {
        if (_writer == null) return;

        int count;
        try { count = NativeBridge.syncterm_get_logged_data(_logBuffer, _logBuffer.Length); }
        catch (DllNotFoundException) { return; }

        if (count <= 0) return;

        // Latin-1 maps every byte to one char, so any byte sequence decodes without loss or error.
        string raw = Encoding.Latin1.GetString(_logBuffer, 0, count);
        string clean = StripAnsiEscapes(raw);
        _writer.Write(clean);
    }

    private static string StripAnsiEscapes(string input) =>
        AnsiEscapeRegex().Replace(input, string.Empty);

    /// <summary>
    /// This matches CSI sequences (ESC [ params letter), OSC sequences ending in BEL or ESC \, and charset
    /// selects (ESC ( or ESC ) plus one character). A sequence split across two drains is not
    /// matched.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[?=<>]?[0-9;]*[A-Za-z]|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)|\x1b[()][0-9A-B]")]
    private static partial Regex AnsiEscapeRegex();

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
