using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Threading;

namespace TERMinator.Windows.Services;
using Controls;

/// <summary>
/// Runs the trace door modules a board asks for, one session per module id
/// and at most two at a time. Each shows as a layer over the terminal:
/// exclusive ones cover it whole, others sit over a rectangle of cells.
/// </summary>
public sealed class TraceSessionManager
{
    const int MaxSessions = 2;

    /// <summary>How long hidden windows are kept around for a quick comeback
    /// before the door is told they've gone.</summary>
    private static readonly TimeSpan HiddenKeep = TimeSpan.FromMinutes(10);

    private readonly Grid _layerHost;
    private readonly Func<TerminalCanvas?> _terminal;
    private readonly Action<byte[]> _sendToBoard;
    private readonly Action _exclusiveEnded;
    private readonly Func<bool> _enabled;
    private readonly Func<int> _cacheLimitMb;
    private readonly Func<float> _audioVolume;
    private readonly Func<string?> _bbsName;
    private readonly Func<string?> _bbsKey;

    /// <summary>Running sessions, keyed by module id.</summary>
    private readonly Dictionary<string, Session> _sessions =
        new(StringComparer.OrdinalIgnoreCase);

    private sealed class Session
    {
        public required TraceModules.Module Module;
        public required EngineModuleHost Host;
        public required EngineHostLayer Layer;
        public int Row1, Col1, Row2, Col2;
        public bool Hidden;
        public DispatcherTimer? HiddenTimer;
        /// <summary>Sends Data events to the board as binary frames.</summary>
        public bool Binary;
    }

    /// <summary>Gamepads, forwarded to every visible session.</summary>
    private readonly GamepadService _pads = new();
    /// <summary>
    /// Replaced whole, never changed in place, so a pad handler always loops over one complete
    /// array. It is volatile because those handlers read it without a lock.
    /// </summary>
    private volatile EngineModuleHost[] _padTargets = Array.Empty<EngineModuleHost>();

    /// <summary>Uploads being received, keyed by module id plus, for shared
    /// assets, the asset's hash, so several transfers can run at once without
    /// their chunks getting mixed up.</summary>
    private readonly Dictionary<string, Upload> _uploads =
        new(StringComparer.OrdinalIgnoreCase);
    private sealed class Upload
    {
        public required string Sha256;
        public required int Size;
        /// <summary>Original Open arguments, replayed when the module arrives.</summary>
        public required string OpenArgs;
        public required MemoryStream Data;
        /// <summary>A shared asset rather than a module: kept in the asset
        /// cache, and reported with a Have frame instead of opening.</summary>
        public bool IsAsset;
        public bool Gzip;
    }
    private static string UploadKey(string id, string? assetHash) =>
        assetHash is null ? id : id + "#" + assetHash;

    /// <summary>Shared assets each session is using, keyed by module id, kept
    /// out of cache eviction while in use.</summary>
    private readonly Dictionary<string, List<string>> _assets =
        new(StringComparer.OrdinalIgnoreCase);

    private void UpdatePadTargets()
    {
        // Only visible sessions get pad input; hidden ones keep the pads running but hear nothing.
        _padTargets = _sessions.Values.Where(s => !s.Hidden)
            .Select(s => s.Host).ToArray();
        // The host may not be in a window yet when the first session starts, so the hooks are
        // attached on the first call that finds one.
        if (_window is null)
        {
            var window = Window.GetWindow(_layerHost);
            if (window is not null)
            {
                _window = window;
                // Alt+Tab away has to stop listening: games treat shoulder
                // and pause buttons as keys while they listen.
                window.Activated += (_, _) => _pads.Active = true;
                window.Deactivated += (_, _) => _pads.Active = false;
                _pads.Active = window.IsActive;
            }
        }
        // Pads are polled while any session exists, hidden ones included.
        if (_sessions.Count > 0) _pads.Start(); else _pads.Stop();
    }

    private Window? _window;

    public bool HasExclusive =>
        _sessions.Values.Any(s => s.Module.Exclusive && !s.Hidden);

    /// <summary>True while the door is drawing input of its own: an
    /// exclusive window, or a layer with text input switched on.</summary>
    public bool OwnsKeyboard =>
        _sessions.Values.Any(s => !s.Hidden
            && (s.Module.Exclusive || s.Layer.TextInputOn));

    public TraceSessionManager(
        Grid layerHost,
        Func<TerminalCanvas?> terminal,
        Action<byte[]> sendToBoard,
        Action exclusiveEnded,
        Func<bool> enabled,
        Func<int> cacheLimitMb,
        Func<float> audioVolume,
        Func<string?> bbsName,
        Func<string?> bbsKey)
    {
        _bbsName = bbsName;
        _bbsKey = bbsKey;
        _audioVolume = audioVolume;
        _enabled = enabled;
        _cacheLimitMb = cacheLimitMb;
        _layerHost = layerHost;
        _terminal = terminal;
        _sendToBoard = sendToBoard;
        _exclusiveEnded = exclusiveEnded;

        // Follow the terminal as it resizes, scrolls, or moves, and stop when
        // the BBS screen is closed.
        _layerHost.LayoutUpdated += (_, _) => UpdatePlacement();

        _pads.DeviceChanged += (pad, connected) =>
        {
            foreach (var host in _padTargets) host.SendPadDevice(pad, connected);
        };
        _pads.ButtonChanged += (pad, button, pressed) =>
        {
            foreach (var host in _padTargets) host.SendPadButton(pad, button, pressed);
        };
        _pads.AxisChanged += (pad, axis, value) =>
        {
            foreach (var host in _padTargets) host.SendPadAxis(pad, axis, value);
        };
    }

    private void TellDoorClosed(string id, int code, string? error = null) =>
        TellDoor($"Closed;module={id};code={code}"
            + (error is null ? "" : ";error=" + error));

    private void TellDoor(string message) =>
        _sendToBoard(Encoding.ASCII.GetBytes(
            "\x1b_TERMinator:TRACE;" + message + "\x1b\\"));

    /// <summary>
    /// Splits on the first '=' only, so values may contain '='. Fields without '=' are dropped, and
    /// a repeated key keeps its first value: "a=1;b=x=y;a=2;c" gives a=1, b=x=y.
    /// </summary>
    private static Dictionary<string, string> ParseFields(string args) =>
        args.Split(';')
            .Select(f => f.Split('=', 2))
            .Where(kv => kv.Length == 2)
            .GroupBy(kv => kv[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First()[1],
                StringComparer.OrdinalIgnoreCase);

    public void Handle(string command)
    {
        // At most three parts, so the arguments keep their own ';'. "module=" is 7 characters:
        // "Data;module=chess;b64=QQ==" gives verb Data, id chess and args "b64=QQ==".
        var parts = command.Split(';', 3);
        if (parts.Length < 2 || !parts[1].StartsWith("module=",
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var verb = parts[0];
        var id = parts[1][7..];
        var args = parts.Length > 2 ? parts[2] : "";
        _sessions.TryGetValue(id, out var session);

        switch (verb)
        {
            case "Open":
                Open(id, session, args);
                break;
            case "Data":
                if (session == null) break;
                // Bad base64 decodes to nothing and is then dropped by the length check.
                var bytes = args.StartsWith("b64=", StringComparison.OrdinalIgnoreCase)
                    ? FromBase64(args[4..])
                    : Encoding.UTF8.GetBytes(args);
                // A Data payload must be 1 to 65535 bytes; anything else is dropped without reply.
                if (bytes.Length > 0 && bytes.Length <= 65535)
                    session.Host.SendData(bytes);
                break;
            case "OpenUrl":
                if (session == null) break;
                OpenUrl(session, ParseFields(args).GetValueOrDefault("url"));
                break;
            case "Paste":
                // A door asking for the clipboard: only while its own text
                // input is up and the player has just acted.
                if (session is null || session.Hidden
                    || !session.Layer.TextInputOn
                    || !session.Host.TakeGesture()) break;
                session.Layer.PasteFromClipboard();
                break;
            case "Hide":
                if (session != null) Hide(session);
                break;
            case "Show":
                if (session != null)
                {
                    Unhide(session);
                    UpdatePlacement();
                }
                break;
            case "Close":
                if (session != null)
                {
                    // A door going on to another module: keep the old one's
                    // last frame in place until the new one shows.
                    if (ParseFields(args).GetValueOrDefault("hold") == "1") Hold(session);
                    Close(session);
                }
                else
                {
                    // No running session: forget any transfer aimed at it.
                    foreach (var key in _uploads.Keys
                        .Where(k => k == id || k.StartsWith(id + "#",
                            StringComparison.OrdinalIgnoreCase)).ToList())
                        _uploads.Remove(key);
                }
                break;
            case "Asset":
                OfferAsset(id, args);
                break;
            case "Import":
                _ = ImportAsync(id, args);
                break;
            case "Put":
                ReceiveChunk(id, args);
                break;
            case "PutDone":
                FinishUpload(id, ParseFields(args).GetValueOrDefault("asset"));
                break;
        }
    }

    /// <summary>True for an http(s) address small enough for a browser to
    /// open and free of hidden parts; shared with the board's own links.</summary>
    public static bool IsWebUrl(string url) =>
        url.Length > 0
        && Encoding.UTF8.GetByteCount(url) <= 2048
        && !url.Any(c => c <= ' ' || char.IsControl(c))
        && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && uri.Host.Length > 0
        && uri.UserInfo.Length == 0;

    /// <summary>Opens a web link the door asked for, only right after the
    /// player has acted in a visible session.</summary>
    private static void OpenUrl(Session session, string? b64)
    {
        // 4096 base64 characters decode to at most 3072 bytes; IsWebUrl then applies its own
        // 2048-byte limit.
        if (string.IsNullOrEmpty(b64) || b64.Length > 4096
            || session.Hidden) return;
        string url;
        try { url = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        catch (FormatException) { return; }
        // TakeGesture is checked last, so a link that fails validation does not use up the
        // player's gesture.
        if (!IsWebUrl(url) || !session.Host.TakeGesture()) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException) { /* nothing registered for the scheme */ }
    }

    /// <summary>Handles a binary frame: a header line, a newline, then the
    /// raw payload. Data and Put take the payload as is; anything else is
    /// handled like a text command.</summary>
    public void HandleBinary(byte[] frame)
    {
        // Without a newline the whole frame is the header and the payload is empty.
        var newline = Array.IndexOf(frame, (byte)'\n');
        var header = Encoding.ASCII.GetString(frame, 0, newline < 0 ? frame.Length : newline);
        ReadOnlySpan<byte> payload = newline < 0
            ? ReadOnlySpan<byte>.Empty : frame.AsSpan(newline + 1);
        var parts = header.Split(';', 3);
        if (parts.Length < 2 || !parts[1].StartsWith("module=",
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var id = parts[1][7..];
        var args = parts.Length > 2 ? parts[2] : "";

        switch (parts[0])
        {
            case "Data":
                if (_sessions.TryGetValue(id, out var session)
                    && payload.Length > 0 && payload.Length <= 65535)
                    session.Host.SendData(payload);
                break;
            case "Put":
                ReceiveChunk(id, ParseFields(args), payload.ToArray());
                break;
            default:
                // Other verbs see only the header; any payload is discarded.
                Handle(header);
                break;
        }
    }

    /// <summary>Builds a binary frame for the board. Control bytes, '=',
    /// DEL and 0xFF are escaped as '=' followed by the byte plus 64.</summary>
    private static byte[] BinaryFrame(string header, ReadOnlySpan<byte> payload)
    {
        // Room for the prefix, the terminator and roughly one escape per 16 payload bytes; the
        // list grows past this if more are needed.
        var frame = new List<byte>(header.Length + payload.Length + payload.Length / 16 + 32);
        void Put(byte b)
        {
            // Each escaped byte goes out as '=' and the byte plus 64, wrapping in a byte: 0x0A
            // becomes "=J", ESC (0x1B) "=[", '=' "=}", DEL "=\xBF" and 0xFF "=?". No raw ESC is
            // ever written, so the only ESC backslash in the frame is the terminator.
            if (b < 32 || b == '=' || b == 127 || b == 255)
            {
                frame.Add((byte)'=');
                frame.Add((byte)(b + 64));
                return;
            }
            frame.Add(b);
        }
        frame.AddRange(Encoding.ASCII.GetBytes("\x1b_TERMinator:TRACE;Bin;"));
        // The header's own newline goes through Put too, so on the wire the header and payload are
        // separated by "=J" rather than a raw newline.
        foreach (var b in Encoding.ASCII.GetBytes(header + "\n")) Put(b);
        foreach (var b in payload) Put(b);
        frame.Add(0x1b);
        frame.Add((byte)'\\');
        return frame.ToArray();
    }

    private static byte[] FromBase64(string text)
    {
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return Array.Empty<byte>(); }
    }

    /// <summary>Files a running session's module files need cached, whichever
    /// board they arrived from.</summary>
    public IReadOnlyCollection<string> FilesInUse
    {
        get
        {
            var set = new List<string>();
            set.AddRange(_sessions.Values.Select(s => s.Module.CachePath).OfType<string>());
            set.AddRange(_assets.Values.SelectMany(a => a));
            return set;
        }
    }

    private string[] InUse(params string[] extra)
    {
        var set = new List<string>();
        set.AddRange(extra);
        set.AddRange(_assets.Values.SelectMany(a => a));
        return set.ToArray();
    }

    /// <summary>The board offers a shared asset by hash; a cached copy is
    /// used, otherwise it is asked for.</summary>
    private void OfferAsset(string id, string args)
    {
        var fields = ParseFields(args);
        var sha = fields.GetValueOrDefault("sha256", "").ToLowerInvariant();
        var valid = sha.Length == 64 && sha.All(Uri.IsHexDigit);
        var size = int.TryParse(fields.GetValueOrDefault("size"), out var parsedSize)
            && parsedSize > 0 && parsedSize <= 64 * 1024 * 1024;
        if (!_enabled() || !valid || !size)
        {
            TellDoorClosed(id, -1, !_enabled() ? "disabled" : "bad-asset");
            return;
        }
        var path = TraceModules.CachedAssetPath(sha);
        var cached = new FileInfo(path);
        // A copy the player imported counts as cached only for a board already granted it;
        // otherwise, or on a size mismatch, the board is asked to send the file.
        var imported = cached.Exists && TraceModules.IsImported(path)
            && !TraceModules.IsGranted(path, _bbsKey() ?? "");
        if (cached.Exists && cached.Length == parsedSize && !imported)
        {
            KeepAsset(id, path);
            TellDoor($"Have;module={id};sha256={sha}");
            return;
        }
        // Keyed by id plus hash, so a new offer of the same asset replaces a pending one, while
        // different assets transfer side by side.
        _uploads[UploadKey(id, sha)] = new Upload
        {
            Sha256 = sha, Size = parsedSize, OpenArgs = "", Data = new MemoryStream(),
            IsAsset = true
        };
        TellDoor($"NeedAsset;module={id};sha256={sha}");
    }

    private void KeepAsset(string id, string path)
    {
        if (!_assets.TryGetValue(id, out var paths))
            _assets[id] = paths = [];
        if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase)) paths.Add(path);
        // A failed timestamp update is ignored; the asset is still kept and recorded.
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        TraceModules.RecordUse(path, id, true, _bbsName());
    }

    /// <summary>The board names a file by its hash. A copy the player
    /// imported earlier is used, once this board is allowed to; otherwise
    /// the player picks their own copy, which must hash to one of the named
    /// ones. The file never leaves the player's PC.</summary>
    private async Task ImportAsync(string id, string args)
    {
        var fields = ParseFields(args);
        // Only well-formed hashes count, lowercased, without duplicates, at most 16.
        var hashes = fields.GetValueOrDefault("sha256", "")
            .ToLowerInvariant().Split(',')
            .Where(h => h.Length == 64 && h.All(Uri.IsHexDigit))
            .Distinct().Take(16).ToList();
        // Control characters are stripped and the name is cut to 60 characters before it appears
        // in a prompt.
        var name = new string(fields.GetValueOrDefault("name", "")
            .Where(c => !char.IsControl(c)).Take(60).ToArray()).Trim();
        if (name.Length == 0) name = "a file";
        if (!_enabled())
        {
            TellDoor($"NoImport;module={id};reason=disabled");
            return;
        }
        if (hashes.Count == 0)
        {
            TellDoor($"NoImport;module={id};reason=bad-import");
            return;
        }
        // Ask shows a modal dialog whose nested message loop can deliver another Import while this
        // one waits. Only one import conversation runs at a time; the flag is set after the early
        // refusals and cleared in finally on every exit.
        if (_importAsking)
        {
            TellDoor($"NoImport;module={id};reason=busy");
            return;
        }
        var bbsKey = _bbsKey() ?? "unknown";
        var board = _bbsName() ?? bbsKey;
        _importAsking = true;
        try
        {
            foreach (var h in hashes)
            {
                var path = TraceModules.CachedAssetPath(h);
                // The first listed hash with an earlier import wins; its board grant is asked for
                // only once.
                if (File.Exists(path) && TraceModules.IsImported(path))
                {
                    if (!TraceModules.IsGranted(path, bbsKey)
                        && !Ask("USE YOUR FILE?",
                            board + " would like its door to use your copy of "
                            + (TraceModules.ImportedName(path) ?? name)
                            + ", which you imported earlier.\n\nThe file stays on "
                            + "your PC: the board never receives it.",
                            "ALLOW", "DON'T ALLOW"))
                    {
                        TellDoor($"NoImport;module={id};reason=declined");
                        return;
                    }
                    TraceModules.RecordImport(path, name, bbsKey, board);
                    KeepAsset(id, path);
                    TellDoor($"Have;module={id};sha256={h}");
                    return;
                }
            }
            var message = board + " would like to use your own copy of " + name
                + ".\n\nChoose the file and TERMinator checks it is the right one. "
                + "It stays on your PC: the board never receives it.";
            // Cancelling the file picker returns to the same question; only NOT NOW or a matching
            // file ends the loop.
            while (true)
            {
                if (!Ask("USE YOUR OWN FILE", message, "CHOOSE FILE...", "NOT NOW"))
                {
                    TellDoor($"NoImport;module={id};reason=declined");
                    return;
                }
                var dlg = new OpenFileDialog { Title = "Choose your copy of " + name,
                    CheckFileExists = true };
                if (dlg.ShowDialog(Window.GetWindow(_layerHost)) == true)
                {
                    var (h, ok) = await TraceModules.ImportFileAsync(dlg.FileName, hashes);
                    if (ok && h is not null)
                    {
                        var path = TraceModules.CachedAssetPath(h);
                        TraceModules.RecordImport(path, name, bbsKey, board);
                        KeepAsset(id, path);
                        TellDoor($"Have;module={id};sha256={h}");
                        return;
                    }
                    // No hash means the file couldn't be read or was too large; a hash that isn't
                    // ok means it matched none of the named ones.
                    message = h is null
                        ? "That file couldn't be read, or is over 1024 MB.\n\n" + board
                            + " is asking for your own copy of " + name + "."
                        : "That file isn't the copy of " + name
                            + " this door knows (it may be a different version "
                            + "or release).\n\nTry another file?";
                }
            }
        }
        finally { _importAsking = false; }
    }

    /// <summary>Files a drop-receive from the Rainwire desk has brought down
    /// into <paramref name="folder"/> (received files → Rainwire Drive): each
    /// is kept as the player's own copy, granted to this board, so its doors
    /// can use it (Import) without the player choosing it again. The files in
    /// the folder are only read.</summary>
    public void DesktopFileInbox(string folder) => _ = InboxAsync(folder);

    private async Task InboxAsync(string folder)
    {
        if (!_enabled()) return;
        var bbsKey = _bbsKey() ?? "unknown";
        var board = _bbsName() ?? bbsKey;
        string[] files;
        try { files = Directory.GetFiles(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var file in files)
        {
            string hash;
            try
            {
                using var stream = File.OpenRead(file);
                hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // The import copies the file into the store under its hash, checking it again.
            var (h, ok) = await TraceModules.ImportFileAsync(file, [hash]);
            if (ok && h is not null)
                TraceModules.RecordImport(TraceModules.CachedAssetPath(h),
                    Path.GetFileName(file), bbsKey, board);
        }
    }

    /// <summary>One player question, answered yes or not; shared by the
    /// import prompts so they all look and behave alike.</summary>
    private bool Ask(string title, string message, string yes, string no)
    {
        var owner = Window.GetWindow(_layerHost);
        var dlg = new Window
        {
            Title = title,
            Width = 460, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            Style = (Style)Application.Current.FindResource("RetroWindow"),
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("AccentAmberBrush"),
            Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = (Brush)Application.Current.FindResource("TextPrimaryBrush"),
            Margin = new Thickness(0, 0, 0, 20) });
        var answer = false;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var useFile = new Button { Content = yes, MinWidth = 100,
            Padding = new Thickness(10, 0, 10, 0), IsDefault = true,
            Margin = new Thickness(0, 0, 10, 0) };
        var decline = new Button { Content = no, MinWidth = 100,
            Padding = new Thickness(10, 0, 10, 0), IsCancel = true };
        // Only the yes button returns true; Esc, the close box and the no button all return false.
        useFile.Click += (_, _) => { answer = true; dlg.Close(); };
        decline.Click += (_, _) => dlg.Close();
        buttons.Children.Add(useFile);
        buttons.Children.Add(decline);
        panel.Children.Add(buttons);
        dlg.Content = panel;
        dlg.ShowDialog();
        return answer;
    }

    private bool _importAsking;

    private void ReceiveChunk(string id, string args)
    {
        var fields = ParseFields(args);
        ReceiveChunk(id, fields, FromBase64(fields.GetValueOrDefault("data", "")));
    }

    private void ReceiveChunk(string id, Dictionary<string, string> fields, byte[] chunk)
    {
        var key = UploadKey(id, fields.GetValueOrDefault("asset")?.ToLowerInvariant());
        // Chunks for an upload no longer pending, for example after Close, are ignored.
        if (!_uploads.TryGetValue(key, out var upload)) return;
        var gzip = fields.GetValueOrDefault("enc") == "gz";
        // A gzip upload is limited on its compressed length, which TraceGzip sizes from the
        // declared unpacked size.
        var limit = gzip ? TraceGzip.MaxCompressed(upload.Size) : upload.Size;
        // Chunks must arrive in order with no gaps or resends: each offset must equal the bytes
        // held so far. Any chunk that is empty, goes past the limit, names an encoding other than
        // gz, or switches gzip on or off after the first chunk discards the whole upload.
        if (!long.TryParse(fields.GetValueOrDefault("offset"), out var offset)
            || offset != upload.Data.Length || chunk.Length == 0
            || upload.Data.Length + chunk.Length > limit
            || (fields.GetValueOrDefault("enc") is not null && !gzip)
            || (offset > 0 && gzip != upload.Gzip))
        {
            _uploads.Remove(key);
            TellDoorClosed(id, -1, "bad-upload");
            return;
        }
        upload.Gzip = gzip;
        upload.Data.Write(chunk);
    }

    private void FinishUpload(string id, string? assetHash)
    {
        var key = UploadKey(id, assetHash?.ToLowerInvariant());
        if (!_uploads.Remove(key, out var upload)) return;

        var bytes = upload.Gzip
            ? TraceGzip.Gunzip(upload.Data.ToArray(), upload.Size)
            : upload.Data.ToArray();
        var received = bytes is null
            ? "" : Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Size and SHA-256 must both match what was announced, and gunzip is capped at the
        // declared size.
        if (bytes is null || bytes.Length != upload.Size || received != upload.Sha256)
        {
            // Never start a module that didn't arrive intact.
            TellDoorClosed(id, -1, upload.IsAsset ? "bad-asset" : "bad-module");
            return;
        }

        var path = upload.IsAsset
            ? TraceModules.CachedAssetPath(received)
            : TraceModules.CachedModulePath(received);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            if (!upload.IsAsset) TraceModules.RecordUse(path, id, false, _bbsName());
            // The file just written is passed as in use, together with every asset a session
            // holds, so the cache limit cannot evict it straight away.
            TraceModules.EnforceCacheLimit(_cacheLimitMb(), InUse(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TellDoorClosed(id, -1, "cache");
            return;
        }
        if (upload.IsAsset)
        {
            KeepAsset(id, path);
            TellDoor($"Have;module={id};sha256={received}");
            return;
        }

        _sessions.TryGetValue(id, out var session);
        // A module upload ends by replaying the Open that asked for it, with the same rect, flags
        // and version.
        Open(id, session, upload.OpenArgs);
    }

    private void Open(string id, Session? session, string args)
    {
        var fields = ParseFields(args);
        // Without a valid rect the module gets the whole screen; int.MaxValue is capped to the
        // terminal size in UpdatePlacement. Cells are 1-based and inclusive: rect=3,10,12,50 means
        // rows 3-12 and columns 10-50.
        var (row1, col1, row2, col2) = (1, 1, int.MaxValue, int.MaxValue);
        if (fields.TryGetValue("rect", out var rect))
        {
            // rows1,cols1,rows2,cols2: cells the module lives in. Sizes are
            // capped by the terminal's size afterwards.
            var parts = rect.Split(',');
            if (parts.Length == 4
                && int.TryParse(parts[0], out var r1) && int.TryParse(parts[1], out var c1)
                && int.TryParse(parts[2], out var r2) && int.TryParse(parts[3], out var c2)
                && r1 >= 1 && c1 >= 1 && r2 >= r1 && c2 >= c1)
            {
                (row1, col1, row2, col2) = (r1, c1, r2, c2);
            }
        }

        // Everything up to the next closing brace applies only to a new session; opening an
        // existing one just moves, unhides and reconfigures it.
        if (session == null)
        {
            if (!_enabled())
            {
                TellDoorClosed(id, -1, "disabled");
                return;
            }
            TraceModules.Module? module = null;
            if (fields.TryGetValue("wasm", out var sha))
            {
                var hash = sha.ToLowerInvariant();
                var valid = hash.Length == 64
                    && hash.All(Uri.IsHexDigit);
                var sized = int.TryParse(fields.GetValueOrDefault("size"), out var size)
                    && size > 0 && size <= 16 * 1024 * 1024;
                if (!valid || !sized)
                {
                    TellDoorClosed(id, -1, "bad-module");
                    return;
                }
                if (TraceModules.HostPath is null || _terminal() is null)
                {
                    // No engine host installed, or no terminal to show it on.
                    TellDoorClosed(id, -1, "not-installed");
                    return;
                }
                var exclusive = fields.GetValueOrDefault("exclusive") == "1";
                module = TraceModules.WasmModule(id, hash, exclusive);
                if (module is null)
                {
                    // Keyed by id alone, unlike assets; FinishUpload matches a PutDone with no
                    // asset field to it.
                    _uploads[id] = new Upload
                    {
                        Sha256 = hash,
                        Size = size,
                        OpenArgs = args,
                        Data = new MemoryStream()
                    };
                    TellDoor($"Need;module={id};wasm={hash}");
                    return;
                }
                TraceModules.RecordUse(module.CachePath!, id, false, _bbsName());
            }
            if (module is null || _terminal() is null)
            {
                TellDoorClosed(id, -1, "not-installed");
                return;
            }

            // Hidden sessions make way for a new one.
            MakeRoom();
            if (_sessions.Count >= MaxSessions
                || (module.Exclusive && HasExclusive))
            {
                TellDoorClosed(id, -1, "busy");
                return;
            }

            // A trace door built against a newer TERMinator won't work here;
            // send it home rather than let it fail confusingly.
            if (fields.TryGetValue("v", out var version)
                && int.TryParse(version, out var wanted)
                && wanted > module.Version)
            {
                TellDoorClosed(id, -1, "version");
                return;
            }

            EngineModuleHost host;
            try
            {
                host = EngineModuleHost.Start(
                    module.ExePath!,
                    module.PrepareArgs?.Invoke() ?? [],
                    module.CapacityWidth,
                    module.CapacityHeight,
                    _audioVolume);
            }
            catch (Exception)
            {
                TellDoorClosed(id, -1, "start-failed");
                return;
            }

            var layer = module.Exclusive
                ? new EngineHostLayer(host, true)
                : new EngineHostLayer(host, false)
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };

            var started = new Session { Module = module, Host = host, Layer = layer };
            // Handed to the dispatcher because the host raises this outside the UI flow. The bin
            // setting is read at send time, so a later Open can change the framing.
            host.DataForDoor += bytes => _layerHost.Dispatcher.BeginInvoke(() =>
            {
                if (bytes.Length == 0
                    || !_sessions.ContainsKey(started.Module.Id)) return;
                host.CountSent(bytes.Length);
                if (started.Binary)
                    _sendToBoard(BinaryFrame("Data;module=" + started.Module.Id,
                        bytes));
                else
                    TellDoor("Data;module=" + started.Module.Id + ";b64="
                        + Convert.ToBase64String(bytes));
            });
            // A door that switches its text input off has handed the
            // keyboard back to the terminal.
            void OnTextInput(EngineHostLayer _, bool on)
            {
                // Text input going off hands the keyboard back only if no visible exclusive
                // session still holds it.
                if (!on && !HasExclusive) _exclusiveEnded();
            }
            layer.TextInputChanged += OnTextInput;
            void OnClosed(EngineHostLayer _, int exitCode)
            {
                // Only the session this host started may close itself. A late exit from a host
                // whose id has since been reopened finds a different Session and is ignored. Close
                // from our side removes the entry first, so it never reports Closed twice.
                if (_sessions.TryGetValue(started.Module.Id, out var current)
                    && ReferenceEquals(current, started))
                {
                    var why = exitCode != 0 ? host.CrashReason : "";
                    Close(started);
                    TellDoorClosed(started.Module.Id, exitCode,
                        why.Length > 0 ? why : null);
                }
            }
            layer.Closed += OnClosed;
            host.PadRumble += (pad, low, high, ms) => _pads.Rumble(pad, low, high, ms);

            session = started;
            _sessions[id] = session;
            _layerHost.Children.Add(layer);
            // The first window of a door switch keeps the last game frame in
            // place until this one has a frame of its own; one that doesn't a
            // backstop timer releases instead, so a hold can never get stuck.
            if (_held.ContainsKey(id))
            {
                // The first frame of the new session releases the held cover. The 10 s backstop
                // releases it only while the cover is still shown and the id is free or still this
                // session.
                layer.FirstFrame += _ => ReleaseHeld(id);
                var backstop = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10)
                };
                backstop.Tick += (_, _) =>
                {
                    backstop.Stop();
                    if (_held.TryGetValue(id, out var gap)
                        && _layerHost.Children.IndexOf(gap) >= 0
                        && (!_sessions.TryGetValue(id, out var current)
                            || ReferenceEquals(current, started)))
                        ReleaseHeld(id);
                };
                backstop.Start();
            }
            LayerOpened?.Invoke(id, layer);
            UpdatePadTargets();
            // Gives the new host the pads and buttons already connected or held, since it missed
            // those events.
            _pads.Replay(host.SendPadDevice, host.SendPadButton, host.SendPadAxis);
        }

        (session.Row1, session.Col1, session.Row2, session.Col2) =
            (row1, col1, row2, col2);
        // Read before Unhide clears it, so Ready can say resumed=1.
        var wasHidden = session.Hidden;
        Unhide(session);
        // Reset on every Open: one without bin=1 goes back to base64 Data frames.
        session.Binary = fields.GetValueOrDefault("bin") == "1";
        UpdatePlacement();
        // Wasm modules are told they're ready, and whether they were resumed.
        if (fields.ContainsKey("wasm"))
            TellDoor("Ready;module=" + id + (wasHidden ? ";resumed=1" : ""));
    }

    private void Hide(Session session)
    {
        if (session.Hidden) return;
        // Read before hiding, because HasExclusive stops counting this session once it is hidden.
        var exclusive = session.Module.Exclusive || session.Layer.TextInputOn;
        session.Hidden = true;
        session.Layer.Visibility = Visibility.Collapsed;
        session.Layer.Suspend(true);
        UpdatePadTargets();
        session.HiddenTimer?.Stop();
        session.HiddenTimer = new DispatcherTimer { Interval = HiddenKeep };
        // After HiddenKeep (10 min) the session is closed and reported with code 0, "expired",
        // unless it has been shown or replaced meanwhile.
        session.HiddenTimer.Tick += (_, _) =>
        {
            session.HiddenTimer?.Stop();
            if (session.Hidden && _sessions.TryGetValue(session.Module.Id, out var cur)
                && ReferenceEquals(cur, session))
            {
                Close(session);
                TellDoorClosed(session.Module.Id, 0, "expired");
            }
        };
        session.HiddenTimer.Start();
        if (exclusive && !HasExclusive) _exclusiveEnded();
    }

    private void Unhide(Session session)
    {
        session.HiddenTimer?.Stop();
        session.HiddenTimer = null;
        if (!session.Hidden) return;
        session.Hidden = false;
        session.Layer.Suspend(false);
        UpdatePadTargets();
    }

    /// <summary>Closes hidden sessions until there is room for another.</summary>
    private void MakeRoom()
    {
        foreach (var s in _sessions.Values.Where(s => s.Hidden).ToList())
        {
            if (_sessions.Count < MaxSessions) return;
            Close(s);
            TellDoorClosed(s.Module.Id, 0, "expired");
        }
    }

    private void Close(Session session)
    {
        session.HiddenTimer?.Stop();
        // Removing first makes Close a no-op on a second call. Assets are released with the
        // session.
        if (!_sessions.Remove(session.Module.Id)) return;
        _assets.Remove(session.Module.Id);

        // Taken while the layer still exists; the keyboard goes back only when no visible
        // exclusive session remains.
        var exclusive = session.Module.Exclusive || session.Layer.TextInputOn;
        _layerHost.Children.Remove(session.Layer);
        UpdatePadTargets();
        session.Host.Dispose();
        if (exclusive && !HasExclusive) _exclusiveEnded();
    }

    /// <summary>Raised when a session's layer has been added (module id,
    /// layer).</summary>
    public event Action<string, EngineHostLayer>? LayerOpened;

    public EngineHostLayer? LayerFor(string id) =>
        _sessions.TryGetValue(id, out var session) ? session.Layer : null;

    private readonly Dictionary<string, FrameworkElement> _held =
        new(StringComparer.OrdinalIgnoreCase);
    private DispatcherTimer? _heldTimer;

    /// <summary>Keeps a closing session's last frame on top while the next
    /// one starts, so switching doors doesn't flash the game through. There
    /// is one such cover per module, released as soon as its session has a
    /// frame of its own - or after a backstop, so it can't linger.</summary>
    private void Hold(Session session)
    {
        // Only a visible layer has a frame worth keeping; a null snapshot means no cover.
        if (session.Hidden || session.Layer.Visibility != Visibility.Visible) return;
        if (session.Layer.HeldSnapshot() is not { } gap) return;
        ReleaseHeld(session.Module.Id);
        var at = _layerHost.Children.IndexOf(session.Layer);
        // A layer no longer in the host puts the cover on top.
        _layerHost.Children.Insert(at < 0 ? _layerHost.Children.Count : at, gap);
        _held[session.Module.Id] = gap;
        // A door that never links the next one releases via this timer,
        // which waits while a transfer is running.
        ArmHeldTimer(_transfers > 0 ? null : TimeSpan.FromSeconds(60));
    }

    private void ReleaseHeld(string id)
    {
        if (!_held.Remove(id, out var gap)) return;
        _layerHost.Children.Remove(gap);
    }

    private void ReleaseAllHeld()
    {
        foreach (var gap in _held.Values) _layerHost.Children.Remove(gap);
        _held.Clear();
        _heldTimer?.Stop();
    }

    private void ArmHeldTimer(TimeSpan? after)
    {
        _heldTimer?.Stop();
        if (after is null || _held.Count == 0) return;
        _heldTimer ??= new DispatcherTimer();
        // Removed then added, so the handler is attached once however often the timer is re-armed.
        _heldTimer.Tick -= HeldTimerTick;
        _heldTimer.Tick += HeldTimerTick;
        _heldTimer.Interval = after.Value;
        _heldTimer.Start();
    }

    private void HeldTimerTick(object? sender, EventArgs e) => ReleaseAllHeld();

    /// <summary>The handoff art keeps the screen through a transfer - a
    /// resume can take long on a slow board - and lasts 15 s after the
    /// last one, for a door that was never linked again.</summary>
    public void TransferStarted()
    {
        _transfers++;
        _heldTimer?.Stop();
    }

    public void TransferEnded()
    {
        // Clamped so an unmatched end can't push the count negative and stall the timer.
        _transfers = Math.Max(0, _transfers - 1);
        if (_transfers == 0)
            ArmHeldTimer(TimeSpan.FromSeconds(15));
    }

    private int _transfers;

    /// <summary>Tears down every session because trace doors are switched off,
    /// telling the door each one is gone so it doesn't keep drawing to a
    /// screen that has vanished.</summary>
    public void Disable()
    {
        ReleaseAllHeld();
        _uploads.Clear();
        _assets.Clear();
        foreach (var session in _sessions.Values.ToList())
        {
            Close(session);
            TellDoorClosed(session.Module.Id, -1, "disabled");
        }
    }

    public void CloseAll()
    {
        ReleaseAllHeld();
        _uploads.Clear();
        _assets.Clear();
        foreach (var session in _sessions.Values.ToList()) Close(session);
    }

    /// <summary>
    /// Runs on every LayoutUpdated, so each property is set only when it changes; setting it
    /// regardless would schedule another layout pass.
    /// </summary>
    public void UpdatePlacement()
    {
        if (_sessions.Count == 0) return;

        var terminal = _terminal();
        if (terminal == null || !terminal.IsVisible || terminal.Columns <= 0 || terminal.Rows <= 0)
        {
            // No BBS screen to sit over; trace doors can't run without one.
            if (terminal == null) CloseAll();
            return;
        }

        var displayRect = terminal.GetBbsScreenRect();
        var cellW = displayRect.Width / terminal.Columns;
        var cellH = displayRect.Height / terminal.Rows;

        GeneralTransform toLayer;
        try
        {
            toLayer = terminal.TransformToVisual(_layerHost);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        var termTopLeft = toLayer.TransformBounds(new Rect(0, 0, terminal.ActualWidth, terminal.ActualHeight));
        var full = new Thickness(
            Math.Max(Math.Round(termTopLeft.Left), 0),
            Math.Max(Math.Round(termTopLeft.Top), 0),
            Math.Max(Math.Round(_layerHost.ActualWidth - termTopLeft.Right), 0),
            Math.Max(Math.Round(_layerHost.ActualHeight - termTopLeft.Bottom), 0));

        foreach (var session in _sessions.Values)
        {
            // Exclusive layers stretch over the whole terminal through their margin and stay shown
            // while scrolled back.
            if (session.Module.Exclusive)
            {
                if (session.Layer.Margin != full) session.Layer.Margin = full;
                session.Layer.Visibility = session.Hidden
                    ? Visibility.Collapsed : Visibility.Visible;
                continue;
            }

            if (session.Hidden || terminal.IsScrolledBack)
            {
                // Hidden, or off the visible part of the screen: nothing to
                // dock to, but the game keeps running.
                session.Layer.Visibility = Visibility.Collapsed;
                continue;
            }

            // Clipped to the terminal. With 800x480 pixels over 80x24 cells, a cell is 10x20, and
            // rect 3,10,12,50 becomes x 90, y 40, 410 wide and 200 high. A rect starting past the
            // last row or column gets zero size.
            var bottom = Math.Min(session.Row2, terminal.Rows);
            var right = Math.Min(session.Col2, terminal.Columns);
            var cellRect = new Rect(
                displayRect.X + (session.Col1 - 1) * cellW,
                displayRect.Y + (session.Row1 - 1) * cellH,
                Math.Max(0, right - session.Col1 + 1) * cellW,
                Math.Max(0, bottom - session.Row1 + 1) * cellH);
            var moduleArea = toLayer.TransformBounds(cellRect);

            var margin = new Thickness(Math.Round(moduleArea.X), Math.Round(moduleArea.Y), 0, 0);
            var width = Math.Round(moduleArea.Width);
            var height = Math.Round(moduleArea.Height);
            if (session.Layer.Margin != margin) session.Layer.Margin = margin;
            if (session.Layer.Width != width) session.Layer.Width = width;
            if (session.Layer.Height != height) session.Layer.Height = height;

            if (session.Layer.Visibility != Visibility.Visible)
                session.Layer.Visibility = Visibility.Visible;
        }
    }
}
