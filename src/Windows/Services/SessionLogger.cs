/*
 * Logs a terminal session to a text file. Start opens a UTF-8 writer that appends to the file and
 * turns on logging in the native layer. Each Flush pulls the buffered bytes from that layer,
 * strips escape sequences and writes the text that remains. Stop turns native logging off, flushes
 * what is left and closes the writer; Dispose only calls Stop.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TERMinator.Windows.Services;

public partial class SessionLogger : IDisposable
{
    private StreamWriter? _writer;
    private bool _enabled;
    /// <summary>
    /// Each Flush reads at most 65536 bytes in a single call.
    /// </summary>
    private readonly byte[] _logBuffer = new byte[65536];

    public bool IsEnabled => _enabled;

    /// <summary>
    /// Matches CSI sequences (ESC [ params letter), OSC strings ending in BEL or ESC \, and charset selects
    /// ESC ( or ) plus one char. A sequence split across two flushes is not matched.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[?=<>]?[0-9;]*[A-Za-z]|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)|\x1b[()][0-9A-B]")]
    private static partial Regex AnsiEscapeRegex();

    public void Start(string filePath)
    {
        // Closes any log already open, so calling Start twice switches to the new file.
        Stop();
        var dir = Path.GetDirectoryName(filePath);
        if (dir != null)
            Directory.CreateDirectory(dir);
        _writer = new StreamWriter(filePath, append: true, Encoding.UTF8)
        {
            AutoFlush = true,
        };
        NativeBridge.syncterm_set_logging_enabled(1);
        _enabled = true;
    }

    public void Stop()
    {
        if (!_enabled) return;
        _enabled = false;
        NativeBridge.syncterm_set_logging_enabled(0);
        // Runs after _enabled is cleared; this works because Flush checks _writer, not _enabled.
        Flush();
        _writer?.Dispose();
        _writer = null;
    }

    public void Flush()
    {
        if (_writer == null) return;
        int len = NativeBridge.syncterm_get_logged_data(_logBuffer, _logBuffer.Length);
        if (len <= 0) return;
        // Latin-1 turns each byte into exactly one char, so no byte is rejected or merged.
        var raw = Encoding.Latin1.GetString(_logBuffer, 0, len);
        var stripped = StripAnsiEscapes(raw);
        _writer.Write(stripped);
    }

    private static string StripAnsiEscapes(string input) =>
        AnsiEscapeRegex().Replace(input, string.Empty);

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
