using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace TERMinator.Windows.Services;

/// <summary>
/// Client side of the board's extra OSC channels: window title (OSC 0/1/2), clipboard write
/// (OSC 52), desktop notifications (OSC 9, OSC 777;notify) and linked-window control (OSC 7 /
/// OSC 1400). The engine queues every such sequence in one queue, tagged with its OSC number;
/// each poll drains that queue into the slots below. A library without these entry points is
/// detected once and then skipped.
/// </summary>
public static class OscExtras
{
    /// <summary>One linked-window frame: <c>open;kind=…;token=…;title=…[;cols=…;rows=…;place=…;focus=0]</c>
    /// asks for a window, <c>raise;kind=…</c> brings one to the front.</summary>
    public sealed class LinkRequest
    {
        public bool Open { get; init; }
        public string Kind => Args.GetValueOrDefault("kind", "");
        public string Token => Args.GetValueOrDefault("token", "");
        public string Title => Args.GetValueOrDefault("title", "");
        public IReadOnlyDictionary<string, string> Args { get; init; } = new Dictionary<string, string>();

        /// <summary>Null when the key is absent or not a whole number.</summary>
        public int? Int(string key) =>
            Args.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n : null;
    }

    // Latest title and clipboard text win; notifications and link frames are kept in order.
    private static string? _title;
    private static string? _clipboard;
    private static readonly Queue<(string, string)> _notes = new();
    private static readonly Queue<LinkRequest> _links = new();
    private static byte[] _buffer = new byte[4096];
    private static bool _missing;

    /// <summary>What the client advertises to the board, e.g. <c>version=1.1.7;notify=1;link=1;token=…</c>.
    /// The token is sent only by a linked window, which has peers to know of.</summary>
    public static string AppInfo(bool notifications, bool linkedWindows, string? linkToken) =>
        $"version={AppInfoText.Version};notify={(notifications ? 1 : 0)};link={(linkedWindows ? 1 : 0)}"
        + (linkToken != null ? ";token=" + linkToken : "");

    public static void SetInfo(string info)
    {
        if (_missing) return;
        try { syncterm_set_osc_info(info); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { _missing = true; }
    }

    public static string? PollTitle()
    {
        Drain();
        var title = _title;
        _title = null;
        return title;
    }

    public static string? PollClipboard()
    {
        Drain();
        var text = _clipboard;
        _clipboard = null;
        return text;
    }

    /// <summary>(title, body); the title is empty for a bare OSC 9.</summary>
    public static (string, string)? PollNotify()
    {
        Drain();
        return _notes.Count > 0 ? _notes.Dequeue() : null;
    }

    public static LinkRequest? PollLink()
    {
        Drain();
        return _links.Count > 0 ? _links.Dequeue() : null;
    }

    /// <summary>A token the board hands out to tie linked windows together: 8-64 letters, digits,
    /// '-' or '_', so it passes unchanged through the info string and the session's command line.</summary>
    public static bool IsLinkToken(string token) =>
        token.Length is >= 8 and <= 64 && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Only web and mail links from the board are handed to the desktop opener: no files,
    /// scripts, custom handlers, hidden user parts or anything the opener could read as an option.</summary>
    public static bool IsAllowedUri(string url) =>
        url.Length is > 0 and <= 2048
        && !url.Any(c => c <= ' ' || char.IsControl(c))
        && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeMailto
            || (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
               && uri.Host.Length > 0 && uri.UserInfo.Length == 0);

    private static void Drain()
    {
        if (_missing) return;
        try
        {
            while (true)
            {
                int len = syncterm_osc_poll(out var kind, _buffer, _buffer.Length);
                if (len < 0)
                {
                    // The entry stays queued; retry it with a bigger buffer, up to 1 MiB.
                    if (_buffer.Length >= 1 << 20) return;
                    _buffer = new byte[_buffer.Length * 2];
                    continue;
                }
                if (len == 0) return;
                Take(kind, Encoding.UTF8.GetString(_buffer, 0, len));
            }
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { _missing = true; }
    }

    private static void Take(int kind, string payload)
    {
        switch (kind)
        {
            case 0 or 1 or 2:
                _title = payload;
                break;
            case 52:
                // "<selection>;<base64>". A "?" query is not base64, so it is dropped unanswered.
                var semi = payload.IndexOf(';');
                if (semi < 0) break;
                try { _clipboard = Encoding.UTF8.GetString(Convert.FromBase64String(payload[(semi + 1)..])); }
                catch (FormatException) { }
                break;
            case 9:
                _notes.Enqueue(("", payload));
                break;
            case 777:
                // "notify;<title>;<body>"
                var parts = payload.Split(';', 3);
                if (parts[0] == "notify")
                    _notes.Enqueue((parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : ""));
                break;
            case 7 or 1400:
                var fields = payload.Split(';');
                if (fields[0] is not ("open" or "raise")) break;
                var args = new Dictionary<string, string>();
                foreach (var field in fields.AsSpan(1))
                {
                    var eq = field.IndexOf('=');
                    if (eq > 0) args[field[..eq]] = field[(eq + 1)..];
                }
                _links.Enqueue(new LinkRequest { Open = fields[0] == "open", Args = args });
                break;
        }
    }

    private const string DllName = "syncterm-native";

    // Native entry points.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int syncterm_osc_poll(out int kind, byte[] buffer, int bufferLen);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void syncterm_set_osc_info([MarshalAs(UnmanagedType.LPUTF8Str)] string info);
}
