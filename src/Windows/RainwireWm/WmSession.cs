// Rainwire window-management protocol — the client half.
//
// The remote host drives desktop windows in-band over the terminal
// connection with `ESC _ Rainwire:WM;verb;k=v... ESC \`. Values are
// %-escaped; window output and typed input travel base64-encoded.
//
// Whole module is inert until a Hello arrives: no window, no buffer.

using System;
using System.Collections.Generic;
using System.Linq;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.RainwireWm;

/// <summary>Wire message: strict parsing and %-escaped encoding. Pure
/// logic, no Avalonia.</summary>
public sealed class WmMessage
{
    /// <summary>Every message body starts with this.</summary>
    public const string Prefix = "Rainwire:WM;";
    public const int Version = 1;
    public const int MaxData = 2048;
    /// <summary>Longest body accepted by <see cref="Parse(ReadOnlySpan{byte})"/>.</summary>
    public const int MaxLen = 8000;
    public const int MaxArgs = 32;
    public string Verb { get; }
    public List<KeyValuePair<string, string>> Args { get; } = new();
    public WmMessage(string verb, params string[] kv)
    {
        Verb = verb;
        // Arguments come in key/value pairs; an odd trailing element is ignored.
        for (int i = 0; i + 1 < kv.Length; i += 2) Args.Add(new(kv[i], kv[i + 1]));
    }
    public string Get(string key)
    {
        foreach (var kv in Args) if (kv.Key == key) return kv.Value;
        // A missing key and an empty value are indistinguishable: both return "".
        return "";
    }
    /// <summary>Plain signed integer of at most six characters, within ±99999.</summary>
    public bool TryInt(string key, out int value)
    {
        value = 0;
        var s = Get(key);
        // Six characters allow "-99999" or "+99999"; the range check below then rejects six-digit
        // magnitudes such as "999999", so n cannot overflow.
        if (s.Length == 0 || s.Length > 6) return false;
        int i = 0, sign = 1, n = 0;
        if (s[0] is '-' or '+') { sign = s[0] == '-' ? -1 : 1; i = 1; }
        // A bare sign with no digits is rejected.
        if (i == s.Length) return false;
        for (; i < s.Length; i++)
        {
            if (s[i] is < '0' or > '9') return false;
            n = n * 10 + (s[i] - '0');
        }
        n *= sign;
        if (n is < -99999 or > 99999) return false;
        value = n;
        return true;
    }
    public byte[]? Data()
    {
        // A missing "b64" yields an empty array, not null; only malformed base64 gives null.
        try { return Convert.FromBase64String(Get("b64")); }
        catch (FormatException) { return null; }
    }

    // ---- encoding -----------------------------------------------------------

    /// <summary>ESC _ Prefix verb ;k=v ... ESC \ with every value %-escaped.</summary>
    public byte[] Encode()
    {
        var b = new List<byte>(64) { 0x1B, (byte)'_' };
        b.AddRange(System.Text.Encoding.ASCII.GetBytes(Prefix + Verb));
        foreach (var (k, v) in Args)
        {
            b.Add((byte)';');
            b.AddRange(System.Text.Encoding.ASCII.GetBytes(k));
            b.Add((byte)'=');
            Escape(b, v);
        }
        b.Add(0x1B); b.Add((byte)'\\');
        return b.ToArray();
    }

    /// <summary>Split opaque data into ≤2KB Input/Data messages.</summary>
    public static List<WmMessage> DataMessages(string verb, int id, ReadOnlySpan<byte> data)
    {
        var list = new List<WmMessage>();
        while (data.Length > 0)
        {
            // Each chunk holds at most MaxData raw bytes, about 2732 base64 characters, well under
            // MaxLen. Example: 5000 bytes give chunks of 2048, 2048 and 904. Empty data gives no
            // messages.
            int n = Math.Min(data.Length, MaxData);
            list.Add(new(verb, "id", id.ToString(),
                "b64", Convert.ToBase64String(data[..n])));
            data = data[n..];
        }
        return list;
    }

    private static void Escape(List<byte> b, string value)
    {
        var u = System.Text.Encoding.UTF8.GetBytes(value);
        for (int i = 0; i < u.Length; i++)
        {
            byte c = u[i];
            // A C2 lead byte followed by 80..9F is the UTF-8 form of a C1 control
            // (U+0080..U+009F); both bytes are escaped so no raw 8-bit control reaches the
            // terminal. Example: U+0085 becomes "%c2%85".
            bool mb = c == 0xC2 && i + 1 < u.Length && u[i + 1] >= 0x80 && u[i + 1] <= 0x9F;
            if (c is (byte)'%' or (byte)';' or (byte)'=' or < 32 or 127 || mb)
            {
                Hex(b, (byte)c);
                if (mb) Hex(b, u[++i]); // exactly 8 bits represented, losslessly
            }
            else b.Add((byte)c);
        }
    }
    private static void Hex(List<byte> b, byte c)
    {
        b.Add((byte)'%');
        b.Add((byte)"0123456789abcdef"[c >> 4]);
        b.Add((byte)"0123456789abcdef"[c & 15]);
    }

    // ---- decoding -----------------------------------------------------------

    /// <summary>Strict parse of a verb body (slice after ESC _). Null on any
    /// malformation.</summary>
    public static WmMessage? Parse(ReadOnlySpan<byte> body)
    {
        ReadOnlySpan<byte> pfx = "Rainwire:WM;"u8;
        // The prefix is optional here, so a body with or without "Rainwire:WM;" parses the same;
        // the length limit applies to what remains after it.
        if (body.StartsWith(pfx)) body = body[pfx.Length..];
        if (body.Length == 0 || body.Length > MaxLen) return null;
        int sep = body.IndexOf((byte)';');
        var verb = sep < 0 ? body : body[..sep];
        if (!ValidVerb(verb)) return null;
        var m = new WmMessage(System.Text.Encoding.ASCII.GetString(verb));
        var rest = sep < 0 ? default : body[(sep + 1)..];
        // Each pass consumes one ";k=v" field. A trailing ';' leaves an empty rest on the next
        // pass and rejects the whole message, as does a field without '='.
        while (sep >= 0)
        {
            if (rest.Length == 0) return null;
            sep = rest.IndexOf((byte)';');
            var field = sep < 0 ? rest : rest[..sep];
            rest = sep < 0 ? default : rest[(sep + 1)..];
            int eq = field.IndexOf((byte)'=');
            // The argument count is checked before adding, so at most MaxArgs pairs are kept and
            // the next field fails the parse rather than being dropped.
            if (eq < 0 || !ValidKey(field[..eq]) || m.Args.Count >= MaxArgs) return null;
            var val = Unescape(field[(eq + 1)..]);
            if (val == null) return null;
            m.Args.Add(new(System.Text.Encoding.ASCII.GetString(field[..eq]), val));
        }
        return m;
    }

    /// <summary>Text convenience: the body's UTF-8 bytes through
    /// <see cref="Parse(ReadOnlySpan{byte})"/>.</summary>
    public static WmMessage? Parse(string body) =>
        Parse(System.Text.Encoding.UTF8.GetBytes(body));

    /// <summary>%-escaped value → UTF-8 text. Null on a bad escape.</summary>
    private static string? Unescape(ReadOnlySpan<byte> v)
    {
        // Fast path: a value without '%' is decoded as-is; malformed UTF-8 in either path becomes
        // replacement characters rather than failing.
        if (v.IndexOf((byte)'%') < 0) return System.Text.Encoding.UTF8.GetString(v);
        var b = new List<byte>(v.Length);
        for (int i = 0; i < v.Length; i++)
        {
            if (v[i] != '%') { b.Add(v[i]); continue; }
            // A '%' needs two following bytes; "%4" or a lone trailing '%' makes the value
            // invalid.
            if (i + 2 >= v.Length) return null;
            int hi = HexValue(v[i + 1]), lo = HexValue(v[i + 2]);
            if (hi < 0 || lo < 0) return null;
            b.Add((byte)(hi << 4 | lo)); i += 2;
        }
        return System.Text.Encoding.UTF8.GetString(b.ToArray());
    }
    private static int HexValue(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - '0',
        >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
        >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
        _ => -1,
    };
    private static bool ValidVerb(ReadOnlySpan<byte> s)
    {
        if (s.Length == 0 || s.Length > 16) return false;
        // Verbs are ASCII letters only, 1 to 16 of them.
        foreach (var c in s) if (c is not ((>= 65 and <= 90) or (>= 97 and <= 122))) return false;
        return true;
    }
    private static bool ValidKey(ReadOnlySpan<byte> s)
    {
        if (s.Length == 0 || s.Length > 16) return false;
        // Keys are lowercase ASCII letters, digits or '_', 1 to 16 of them, so they never need
        // escaping on encode.
        foreach (var c in s) if (c is not ((>= 97 and <= 122) or (>= 48 and <= 57) or (byte)'_')) return false;
        return true;
    }

    public override string ToString()
    {
        var s = new System.Text.StringBuilder(Verb);
        foreach (var (k, v) in Args) s.Append(';').Append(k).Append('=')
            .Append(k == "b64" ? $"<{v.Length} b64>" : v);
        return s.ToString();
    }
}

/// <summary>Optional native entry points of the wrapper library; a library
/// without them is detected once and then skipped.</summary>
internal static class WmNative
{
    private const string DllName = "syncterm-native";
    [System.Runtime.InteropServices.DllImport(DllName,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern void syncterm_wm_set_enabled(int enabled);
    [System.Runtime.InteropServices.DllImport(DllName,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int syncterm_wm_poll(byte[] buffer, int bufferLen);
    /// <summary>False once the entry point is proven absent; later calls
    /// then cost nothing.</summary>
    public static bool Available { get; private set; } = true;
    public static bool Enable(bool on)
    {
        // After the first missing-library or missing-entry-point failure, every later call returns
        // at once without touching native code.
        if (!Available) return false;
        try { syncterm_wm_set_enabled(on ? 1 : 0); return true; }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        { Available = false; return false; }
    }
    public static int Poll(byte[] buffer)
    {
        if (!Available) return 0;
        try { return syncterm_wm_poll(buffer, buffer.Length); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        { Available = false; return 0; }
    }
    public static void Send(byte[] bytes) => NativeBridge.syncterm_send_data(bytes, bytes.Length);
}

public sealed record WmItem(string Id, string Key, string Label);

public sealed class WmWindow
{
    public int Id { get; init; }
    public string Title { get; set; } = "";
    public int X { get; init; }
    public int Y { get; init; }
    public string State { get; set; } = "normal";
    public WmTerminal Terminal { get; init; } = null!;
    public bool CloseRequested { get; set; }
    /// <summary>Font name the host asked for this window.</summary>
    public string Font { get; init; } = "";
}

/// <summary>The client: protocol state machine + model. A view subscribes to
/// the events and forwards gestures back through the methods.</summary>
public sealed class WmSession
{
    public const int MaxWindows = 32;

    /// <summary>Send one outbound message (the ESC-encoded form).</summary>
    private readonly Action<byte[]> _send;
    private readonly Dictionary<int, WmWindow> _windows = new();
    private readonly List<WmItem> _items = new();
    /// <summary>Host fonts by name.</summary>
    public const int MaxFonts = 8;
    private readonly Dictionary<string, (WmFont font, int seen)> _fonts = new();
    private int _focused; // 0 = none
    public string Mode { get; private set; } = "";
    public WmTheme Theme { get; private set; } = new();

    public WmSession(Action<byte[]> send) => _send = send;
    /// <summary>A session starts inactive and ignores everything but Hello and
    /// the file verbs until one arrives.</summary>
    public bool Active { get; private set; }
    /// <summary>Set by the host's Suspend, cleared by Resume; typed input is
    /// not forwarded meanwhile.</summary>
    public bool Suspended { get; private set; }
    /// <summary>Live icons, insertion-ordered (the desktop arranges them).</summary>
    public IReadOnlyList<WmItem> Items => _items;
    /// <summary>Live windows keyed by WID.</summary>
    public IReadOnlyDictionary<int, WmWindow> Windows => _windows;

    // ---- events (all optional) ----------------------------------------------
    public event Action? Started;                       // Hello accepted
    public event Action? ItemsChanged;
    public event Action? ThemeChanged;                  // palette and/or fonts
    public event Action<WmWindow>? Opened;
    public event Action<WmWindow>? TitleChanged;
    public event Action<WmWindow>? Output;              // decoded bytes are in Terminal
    public event Action<int>? Closed;                   // WID
    public event Action? SuspendChanged;
    public event Action? Ended;
    /// <summary>The answer to a probing grab: WID, would-be-accepted and the
    /// module's label.</summary>
    public event Action<int, bool, string>? DragInfo;
    public event Action<IReadOnlyList<int>>? FileGo;
    public event Action<int, int, string>? FileNo;
    public event Action<int, string, long>? FileGet;
    public event Action<string, bool, string, long, string>? DragFile;
    public event Action<int, bool, string, string>? DragFileScene;
    public void Handle(ReadOnlySpan<byte> body)
    {
        var m = WmMessage.Parse(body);
        if (m != null) Handle(m);
    }
    public void Handle(WmMessage m)
    {
        if (m.Verb == "Hello")
        {
            // A Hello without a version of at least 1 is ignored entirely, leaving the current
            // state untouched.
            if (!m.TryInt("v", out int v) || v < 1) return;
            // A repeated Hello tears down the previous desk first, so windows, icons, fonts and
            // theme never carry over.
            EndDesk();
            Active = true;
            Mode = m.Get("mode");
            Started?.Invoke();
            return;
        }
        // File verbs are handled before the Active check, so they work even before Hello.
        if (HandleFileVerb(m)) return;
        if (!Active) return; // Ignored until the first Hello

        // A missing or invalid id leaves wid at 0, which never matches a window since Open
        // requires a positive id.
        m.TryInt("id", out int wid);
        _windows.TryGetValue(wid, out var w);

        switch (m.Verb)
        {
            case "Item":
            {
                var id = m.Get("id");
                // Icons are capped at 64 with ids of 1 to 64 characters; a duplicate id is ignored
                // rather than replacing the existing icon.
                if (id.Length > 0 && id.Length <= 64 && _items.Count < 64 &&
                    _items.All(i => i.Id != id))
                { _items.Add(new WmItem(id, m.Get("key"), m.Get("label"))); ItemsChanged?.Invoke(); }
                return;
            }
            case "Open":
            {
                // An id already open, a non-positive id or a full window table drops the Open
                // without any reply.
                if (w != null || wid <= 0 || _windows.Count >= MaxWindows) return;
                if (!m.TryInt("w", out int cw) || !m.TryInt("h", out int rows)) return;
                m.TryInt("x", out int x); m.TryInt("y", out int y);
                var state = m.Get("state");
                w = new WmWindow
                {
                    Id = wid, Title = m.Get("title"), X = x, Y = y,
                    State = state is "min" or "max" ? state : "normal",
                    Terminal = new WmTerminal(cw, rows),
                    Font = m.Get("font").Length <= 64 ? m.Get("font") : "",
                };
                // The id is copied into a local so the reply closure captures this window's id.
                int id = wid;
                w.Terminal.Reply = bytes => Input(id, bytes);
                _windows[wid] = w;
                // A newly opened window takes focus locally without a Focused message being sent
                // back.
                _focused = wid;
                Opened?.Invoke(w);
                return;
            }
            case "Theme":
                Theme = WmTheme.From(m);
                ThemeChanged?.Invoke();
                return;
            case "Font":
                AddFont(m);
                return;
            case "Title":
                if (w == null) break;
                w.Title = m.Get("title");
                TitleChanged?.Invoke(w);
                return;
            case "Data":
                if (w == null) break;
                var bytes = m.Data();
                if (bytes == null) break;
                w.Terminal.Feed(bytes);
                Output?.Invoke(w);
                return;
            case "Close":
                if (w == null) break;
                _windows.Remove(wid);
                if (_focused == wid) _focused = 0;
                Closed?.Invoke(wid);
                return;
            case "DragInfo":
                // The host answered a probing grab; ignored for an unknown WID.
                if (w == null) break;
                DragInfo?.Invoke(wid, m.Get("ok") == "1", m.Get("label"));
                return;
            case "Suspend":
                // Suspend and Resume raise SuspendChanged only on an actual change; repeats do
                // nothing.
                if (Suspended) break;
                Suspended = true;
                SuspendChanged?.Invoke();
                return;
            case "Resume":
                if (!Suspended) break;
                Suspended = false;
                SuspendChanged?.Invoke();
                return;
            case "Bye":
                EndDesk();
                return;
        }
    }

    /// <summary>Forget everything: done before a new Hello and on disconnect.
    /// The session stays reusable, exactly like a fresh one.</summary>
    public void Reset() => EndDesk();
    // ---- file offers (Rainwire:WM, in-band) ------------------------------------
    // FileGo names the picked offers, FileNo reports a refusal, FileGet asks
    // for a file by name and size, DragFile answers a drag.

    /// <summary>True for the verbs this subsystem owns; all others pass
    /// <c>false</c>.</summary>
    private bool HandleFileVerb(WmMessage m)
    {
        switch (m.Verb)
        {
            case "FileGo":
            {
                var list = new List<int>();
                foreach (var s in m.Get("n").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (int.TryParse(s, out int n) && n > 0 && n <= 100000 && !list.Contains(n)) list.Add(n);
                if (list.Count > 0) FileGo?.Invoke(list);
                return true;
            }
            case "FileNo":
                // A missing count reports 0 and a missing origin reports -1.
                int no = m.TryInt("n", out int v) ? v : 0;
                FileNo?.Invoke(no, m.TryInt("from", out int f) ? f : -1, m.Get("reason"));
                return true;
            case "FileGet":
                m.TryInt("from", out int from);
                FileGet?.Invoke(from, m.Get("name"), ParseSize(m.Get("size")));
                return true;
            case "DragFile":
                DragFile?.Invoke(m.Get("module"), m.Get("ok") == "1", m.Get("name"), ParseSize(m.Get("size")), m.Get("reason"));
                // The scene event fires in addition to DragFile, only for a positive scene.
                if (int.TryParse(m.Get("scene"), out int ds) && ds > 0)
                    DragFileScene?.Invoke(ds, m.Get("ok") == "1", m.Get("label"), m.Get("hint"));
                return true;
            default:
                return false;
        }
    }

    /// <summary>Decimal size of at most 16 digits and up to 2^53-1, or -1.</summary>
    private static long ParseSize(string s) =>
        s.Length is > 0 and <= 16 && s.All(char.IsAsciiDigit) &&
        long.TryParse(s, out long n) && n <= 9007199254740991L ? n : -1;

    private void EndDesk()
    {
        bool had = Active;
        // Keys are copied first because the dictionary is modified during the loop; each window
        // raises Closed.
        foreach (var wid in _windows.Keys.ToList()) { _windows.Remove(wid); Closed?.Invoke(wid); }
        _items.Clear(); _fonts.Clear(); Theme = new WmTheme();
        Active = false; Suspended = false; Mode = ""; _focused = 0;
        // Ended fires only if the session was active, so a Reset on an idle session is silent.
        if (had) Ended?.Invoke(); // the session stays reusable
    }

    /// <summary>The registered font with this name, once fully received.</summary>
    public WmFont? FontNamed(string name) =>
        name.Length > 0 && _fonts.TryGetValue(name, out var f) && f.seen == f.font.Data.Length
            ? f.font : null;

    private void AddFont(WmMessage m)
    {
        string name = m.Get("name");
        if (name.Length > 64 || name.Length == 0 ||
            !m.TryInt("h", out int h) || h is < 6 or > 32 || !m.TryInt("at", out int at)) return;
        var chunk = m.Data();
        if (chunk == null) return;
        // A new name, a changed height or an offset of 0 starts a fresh buffer of 256 glyphs of h
        // rows. Example: h=16 needs 4096 bytes.
        if (!_fonts.TryGetValue(name, out var e) || e.font.Height != h || at == 0)
        {
            // A restart is accepted only at offset 0; a new name also needs a free slot among
            // MaxFonts.
            if (at != 0 || (!_fonts.ContainsKey(name) && _fonts.Count >= MaxFonts)) return;
            e = (new WmFont { Data = new byte[256 * h], Height = h }, 0);
        }
        // Chunks must arrive in order with no gaps or overlap and must not run past the buffer;
        // anything else is dropped.
        if (at != e.seen || at + chunk.Length > e.font.Data.Length) return;
        chunk.CopyTo(e.font.Data, at);
        e.seen += chunk.Length;
        _fonts[name] = e;
        // ThemeChanged fires once, when the last byte lands.
        if (e.seen == e.font.Data.Length) ThemeChanged?.Invoke();
    }

    // ---- outbound gestures ----------------------------------------------------
    private void Send(WmMessage m) { if (Active) _send(m.Encode()); }

    public void Resized(int id, int w, int h)
    {
        if (!_windows.TryGetValue(id, out var win)) return;
        // Sizes are clamped to 20..500 columns and 5..300 rows before comparing, so a clamped
        // repeat sends nothing.
        w = Math.Clamp(w, 20, 500); h = Math.Clamp(h, 5, 300);
        if (w == win.Terminal.Width && h == win.Terminal.Height) return;
        win.Terminal.Resize(w, h);
        Send(new WmMessage("Resized", "id", id.ToString(), "w", w.ToString(), "h", h.ToString()));
    }
    public void Moved(int id, int x, int y)
    {
        if (!_windows.ContainsKey(id)) return;
        Send(new WmMessage("Moved", "id", id.ToString(),
            "x", Math.Clamp(x, -99999, 99999).ToString(), "y", Math.Clamp(y, -99999, 99999).ToString()));
    }
    public void SetState(int id, string state)
    {
        if (state is not ("normal" or "min" or "max") || !_windows.TryGetValue(id, out var win)) return;
        if (win.State == state) return;
        win.State = state;
        Send(new WmMessage("State", "id", id.ToString(), "state", state));
    }
    public void Focused(int id)
    {
        if (id == _focused || !_windows.ContainsKey(id)) return;
        // Focus is recorded before sending, so a repeated call for the same window sends nothing.
        _focused = id; // before the call, so an echo can't loop
        Send(new WmMessage("Focused", "id", id.ToString()));
    }
    public void RequestClose(int id)
    {
        // Only the first close request per window is sent; the window stays until the host's
        // Close.
        if (!_windows.TryGetValue(id, out var win) || win.CloseRequested) return;
        win.CloseRequested = true;
        Send(new WmMessage("Close", "id", id.ToString()));
    }
    public bool Launch(string itemId)
    {
        if (!_items.Any(i => i.Id == itemId)) return false;
        Send(new WmMessage("Launch", "item", itemId));
        return true;
    }
    public void Input(int id, ReadOnlySpan<byte> bytes)
    {
        // Input is dropped while suspended or for an unknown window.
        if (!_windows.ContainsKey(id) || Suspended) return;
        foreach (var m in WmMessage.DataMessages("Input", id, bytes)) Send(m);
    }

    // ---- drag & drop ------------------------------------------------------------
    public void Drag(int id, int x, int y)
    {
        if (!_windows.ContainsKey(id)) return;
        Send(new WmMessage("Drag", "id", id.ToString(), "x", x.ToString(), "y", y.ToString()));
    }
    /// <summary>Offer from window <paramref name="id"/> (or from
    /// <paramref name="scene"/> when positive) at host cell (x,y), with the
    /// file's <paramref name="name"/> and <paramref name="size"/>;
    /// <paramref name="module"/> rides along when given.</summary>
    public void FileOffer(int n, int count, int id, string module, int x, int y, string name, long size, int scene = 0)
    {
        var kv = new List<string> { "n", n.ToString(), "count", count.ToString() };
        if (module != null) kv.AddRange(new[] { "module", module });
        if (scene > 0) kv.AddRange(new[] { "scene", scene.ToString() });
        else kv.AddRange(new[] { "id", id.ToString() });
        kv.AddRange(new[] { "x", Math.Clamp(x, -99999, 99999).ToString(), "y", Math.Clamp(y, -99999, 99999).ToString(),
            "name", name, "size", size.ToString() });
        // Unlike the gestures routed through Send, this goes out even when the session is
        // inactive.
        _send(new WmMessage("FileOffer", kv.ToArray()).Encode());
    }
    /// <summary>Release outside the session's windows.</summary>
    public void DropOut(int from, int x, int y) =>
        _send(new WmMessage("DropOut", "from", from.ToString(), "x", x.ToString(), "y", y.ToString()).Encode());
    /// <summary>DropOut for a module-owned drag (no window was grabbed); the
    /// scene rides along when positive.</summary>
    public void DropOutModule(string module, int scene = 0) =>
        _send((scene > 0
            ? new WmMessage("DropOut", "module", module, "scene", scene.ToString())
            : new WmMessage("DropOut", "module", module)).Encode());
    /// <summary>Release in the host (to=0) or on session window <paramref name="to"/>.</summary>
    public void Drop(int from, int x, int y, int to, int tx, int ty)
    {
        if (!_windows.ContainsKey(from)) return;
        // An unknown target is sent as 0, the host.
        if (to != 0 && !_windows.ContainsKey(to)) to = 0; // unknown target falls back to the host
        Send(new WmMessage("Drop", "from", from.ToString(), "x", x.ToString(), "y", y.ToString(),
            "to", to.ToString(), "tx", tx.ToString(), "ty", ty.ToString()));
    }
}
