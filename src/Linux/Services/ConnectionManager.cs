using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Services;

/// <summary>
/// Manages a connection lifecycle: init -> connect -> poll data -> disconnect.
/// Runs the SyncTERM processing loop on a background thread.
/// </summary>
public sealed class ConnectionManager : INotifyPropertyChanged, IDisposable
{
    private static readonly string _logPath = Path.Combine(
        AppSettings.GetAppDataDir(), "connect_debug.log");

    internal static void Log(string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}";
        // File logging failures are ignored so logging can never break a connect. The same line
        // still goes to stderr.
        try { File.AppendAllText(_logPath, line + "\n"); } catch { }
        Console.Error.WriteLine(line);
    }

    private CancellationTokenSource? _pollCts;
    private bool _initialized;
    private bool _disposed;
    private volatile bool _transferInProgress;
    // Serializes native engine use between the poll loop and Disconnect.
    private readonly object _nativeLock = new object();

    // Polling interval while a connection is active.
    private const int ActivePollMs = 16;   // ~60fps
    private const int IdlePollMs = 50;     // 20fps

    private bool _hasReceivedData = false;

    private int[] _screenBuffer = new int[2000]; // 80x25 default
    private int[] _screenFg = new int[2000];
    private int[] _screenBg = new int[2000];
    private int[] _palette = new int[16];
    private byte[]? _cachedFontBitmap;
    private int _lastFontId = -1;
    private readonly byte[] _logBuffer = new byte[8192];
    private readonly byte[] _traceBuffer = new byte[48 * 1536];
    private readonly byte[] _picBuffer = new byte[2048];
    private bool _picMissing;
    private readonly byte[] _uiBuffer = new byte[16384];
    private bool _uiMissing;

    // OSC 800 audio-command state machine
    private bool _inOsc800 = false;
    private readonly StringBuilder _oscAccum = new StringBuilder();

    private ConnectionState _state = ConnectionState.Disconnected;
    private string _statusText = "Disconnected";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when screen data has been updated (safe to read buffer).</summary>
    public event Action? ScreenUpdated;

    /// <summary>Raised when ZModem transfer is detected. Parameter: -100=receive, -101=send.</summary>
    public event Action<int>? ZmodemDetected;

    /// <summary>Raised when BEL character received.</summary>
    public event Action? BellReceived;

    /// <summary>Raised when an OSC audio command arrives (JSON string).</summary>
    public event Action<string>? AudioCommandReceived;

    /// <summary>Raised when an OSC 8;1 protocol-trace command arrives.</summary>
    public event Action<string>? TraceCommandReceived;

    /// <summary>Raised when a binary OSC 8;1 command arrives (server image pixel data).</summary>
    public event Action<byte[]>? TraceBinaryReceived;

    /// <summary>Raised when an OSC 9;9 PIC command arrives (NetRunner virtual display).</summary>
    public event Action<string>? PicCommandReceived;

    /// <summary>Raised when an OSC 9;8 UI-message command arrives (NetRunner).</summary>
    public event Action<string>? UiMessageReceived;

    /// <summary>Raised when the board sets its title over OSC 0/1/2.</summary>
    public event Action<string>? BoardTitleChanged;

    /// <summary>Raised when the board copies text to the clipboard over OSC 52.</summary>
    public event Action<string>? BoardClipboardWrite;

    /// <summary>Raised when the board raises a desktop notification.</summary>
    public event Action<string, string>? BoardNotification;

    /// <summary>Whether board notifications are currently bridged.</summary>
    public bool BoardNotificationsOn { get; private set; }

    /// <summary>Raised when the board asks to link or unlink windows.</summary>
    public event Action<OscExtras.LinkRequest>? LinkRequested;

    /// <summary>Raised when the board asks to raise this process's window.</summary>
    public event Action<string>? LinkRaise;

    /// <summary>Whether OSC 7 / OSC 1400 window control is active.</summary>
    public bool LinkedWindowsOn { get; private set; }

    /// <summary>Raised when the connection is lost or disconnects.</summary>
    public event Action? Disconnected;

    /// <summary>Raised when the native terminal font changes (e.g. ESC[=1J). Parameter: bytes of the font bitmap.</summary>
    public event Action<byte[]>? FontChanged;

    /// <summary>Built-in Commodore modes (TERM_MODE_E_C64 / E_C128 / ECS_C128):
    /// only the CBM font set renders correctly. Dimensions: 40x25, 40x25, 80x25.</summary>
    public static bool IsCommodoreMode(int screenMode) =>
        screenMode is >= 9 and <= 11;

    /// <summary>Visual aspect for a screen mode: 1.2 for the 8x8 C64 and C128
    /// modes, otherwise 4:3 scaled by the mode's columns and rows relative
    /// to 80x25.</summary>
    public static double? GetDisplayAspect(int screenMode)
    {
        // C64 and C128 40-column modes use a fixed aspect of 1.2. Mode 11 goes through the formula
        // and gets 4/3 with 80x25. Another case: mode 4 (132x25) gives 4/3 × 1.65 = 2.2.
        if (screenMode is 9 or 10)
            return 1.2;
        var (width, height) = GetScreenModeDimensions(screenMode);
        return width > 0 && height > 0
            ? 4.0 / 3.0 * (width / 80d) * (25d / height)
            : 4.0 / 3.0;
    }

    /// <summary>The Commodore font for Commodore modes; no other mode forces one.</summary>
    public static string? CommodoreFontFor(int screenMode) => screenMode switch
    {
        9                => "Commodore 64 (Lower)",
        10               => "Commodore 128 (Lower)",
        11               => "Commodore 128 (Lower)",
        _ => null,
    };

    /// <summary>The Commodore-only font names.</summary>
    public static readonly string[] CommodoreFonts =
    [
        "Commodore 64 (Lower)", "Commodore 64 (UPPER)",
        "Commodore 128 (Lower)", "Commodore 128 (UPPER)",
    ];

    public static bool IsCommodoreFont(string? fontName) =>
        fontName != null && Array.IndexOf(CommodoreFonts, fontName) >= 0;

    /// <summary>Connection state.</summary>
    public ConnectionState State
    {
        get => _state;
        private set { _state = value; OnPropertyChanged(nameof(State)); }
    }

    /// <summary>NativeConnectInProgress is true while syncterm_connect runs.
    /// ConnectAborted is set by the UI on timeout and checked after
    /// syncterm_connect returns to clean up a connection that arrived late.</summary>
    public volatile bool NativeConnectInProgress;
    public volatile bool ConnectAborted;

    /// <summary>Status description.</summary>
    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
    }

    /// <summary>Whether the SyncTERM engine has been initialized.</summary>
    public bool IsInitialized => _initialized;

    /// <summary>Current terminal width.</summary>
    public int ScreenWidth => _initialized ? NativeBridge.syncterm_get_screen_width() : 80;

    /// <summary>Current terminal height.</summary>
    public int ScreenHeight => _initialized ? NativeBridge.syncterm_get_screen_height() : 25;

    /// <summary>Screen buffer in CP437 codepoints (row-major). Valid after Connected.</summary>
    public int[] ScreenBuffer => _screenBuffer;
    /// <summary>24-bit RGB foreground per cell (parallel to ScreenBuffer).</summary>
    public int[] ScreenFg => _screenFg;
    /// <summary>24-bit RGB background per cell (parallel to ScreenBuffer).</summary>
    public int[] ScreenBg => _screenBg;
    /// <summary>Palette colors as returned by the native side.</summary>
    public int[] Palette => _palette;
    /// <summary>Font glyph bitmap of the current font, synced to the terminal.</summary>
    public byte[]? CachedFontBitmap => _cachedFontBitmap;

    /// <summary>Cursor X position.</summary>
    public int CursorX => NativeBridge.syncterm_get_cursor_x();
    /// <summary>Cursor Y position.</summary>
    public int CursorY => NativeBridge.syncterm_get_cursor_y();
    /// <summary>Whether cursor is visible.</summary>
    public bool CursorVisible => NativeBridge.syncterm_is_cursor_visible() != 0;
    /// <summary>Cursor type. Default: 2.</summary>
    public int CursorType
    {
        get { try { return NativeBridge.syncterm_get_cursor_type(); } catch (EntryPointNotFoundException) { return 2; } }
    }
    /// <summary>Cursor shape start scanline. Default: 14.</summary>
    public int CursorStart
    {
        get { try { return NativeBridge.syncterm_get_cursor_start(); } catch (EntryPointNotFoundException) { return 14; } }
    }
    /// <summary>Cursor shape end scanline. Default: 15.</summary>
    public int CursorEnd
    {
        get { try { return NativeBridge.syncterm_get_cursor_end(); } catch (EntryPointNotFoundException) { return 15; } }
    }
    /// <summary>Whether the cursor blinks. Default: 1 (blink).</summary>
    public int CursorBlinks
    {
        get { try { return NativeBridge.syncterm_get_cursor_blinks(); } catch (EntryPointNotFoundException) { return 1; } }
    }
    /// <summary>Current BBS attribute foreground color (0xRRGGBB).</summary>
    public int CiolibFg
    {
        get { try { return NativeBridge.syncterm_get_ciolib_fg(); } catch (EntryPointNotFoundException) { return 0xAAAAAA; } }
    }

    /// <summary>Initialize the SyncTERM engine.</summary>
    public bool Initialize()
    {
        if (_initialized) return true;

        // Set files dir from app settings so native libs can find resource files
        var filesDir = AppSettings.GetAppDataDir();
        NativeBridge.syncterm_set_files_dir(filesDir);

        var result = NativeBridge.syncterm_init();
        if (result != 1)
        {
            return false;
        }

        // Set terminal size
        NativeBridge.syncterm_set_terminal_size(80, 25);
        NativeBridge.syncterm_transfer_init();

        _initialized = true;
        return true;
    }

    /// <summary>Connect to a BBS and start polling for data.</summary>
    public bool Connect(SavedConnection connection, string? password = null)
    {
        Log($"Connect: starting to {connection.Host}:{connection.Port}, _initialized={_initialized}, State={State}");
        if (!_initialized || State == ConnectionState.Connected)
        {
            Log($"Connect: early return, initialized={_initialized} state={State}");
            return false;
        }

        ConnectAborted = false;
        State = ConnectionState.Connecting;
        StatusText = $"Connecting to {connection.Host}:{connection.Port}...";

        // Clear stale screen data from previous connection
        System.Array.Clear(_screenBuffer);
        System.Array.Clear(_screenFg);
        System.Array.Clear(_screenBg);
        System.Array.Clear(_palette);

        // Hide SyncTERM's bottom status bar before the size is set.
        NativeBridge.syncterm_set_hide_status_line(1);

        // Set screen mode BEFORE font selection: Commodore modes force their
        // CBM font.
        NativeBridge.syncterm_set_screen_mode(connection.ScreenMode);

        // Set terminal font — Topaz Plus (Amiga) font name mapping for legacy
        if (IsCommodoreMode(connection.ScreenMode))
        {
            // Built-in Commodore mode: its CBM set wins regardless of the
            // connection's stored font.
            NativeBridge.syncterm_set_font(CommodoreFontFor(connection.ScreenMode)!);
        }
        else if (!string.IsNullOrEmpty(connection.FontName))
        {
            string mappedFont = connection.FontName switch
            {
                "Topaz 1200 Plus" => "Topaz Plus (Amiga)",
                "Topaz Plus" => "Topaz Plus (Amiga)",
                "P0T NOoDLE" => "P0T NOoDLE (Amiga)",
                "mO'sOul" => "mO'sOul (Amiga)",
                "MicroKnight Plus" => "MicroKnight Plus (Amiga)",
                "MicroKnight" => "MicroKnight (Amiga)",
                "Topaz" => "Topaz (Amiga)",
                _ => connection.FontName
            };
            NativeBridge.syncterm_set_font(mappedFont);
        }
        var (width, height) = GetScreenModeDimensions(connection.ScreenMode);
        NativeBridge.syncterm_set_terminal_size(width, height);
        NativeBridge.syncterm_set_hide_status_line(connection.ShowStatusBar ? 0 : 1);

        // APC raster cache lives under the connection's sanitized name.
        NativeBridge.syncterm_set_apc_cache_dir(GetApcCacheDir(connection));

        // Prepare SyncTERM's audio output.
        App.AudioService.PrepareSyncTermAudio();

        var username = connection.Username;
        var usesBlankSshLogin = connection.UsesBlankSshLogin;
        if (usesBlankSshLogin)
            password = null; // suppress the password prompt

        // Native builds without syncterm_set_ssh_blank_login only recognize
        // a literal "bbs" login, so fall back to it there.
        try
        {
            // An older native library without this export throws here. With the blank-login flag
            // set, that path falls back to the literal "bbs" user name instead.
            NativeBridge.syncterm_set_ssh_blank_login(usesBlankSshLogin ? 1 : 0);
        }
        catch (EntryPointNotFoundException)
        {
            if (usesBlankSshLogin)
                username = "bbs";
        }

        // Board-notifications OSC: on if requested in Settings AND the channel
        // is really available. Decided once at connect.
        BoardNotificationsOn = App.SettingsService.Settings.BoardNotifications && BoardNotifier.Available;

        // Linked-windows control: on if requested in Settings OR the connection
        // was made from another of the group's windows.
        LinkedWindowsOn = App.SettingsService.Settings.LinkedWindows || connection.Linked;
        OscExtras.SetInfo(OscExtras.AppInfo(
            BoardNotificationsOn,
            LinkedWindowsOn,
            // Only a group member has peers to know of.
            connection.Linked ? connection.LinkToken : null));

        Log($"Connect: calling syncterm_connect({connection.Host}, {connection.Port}, proto={connection.GetNativeProtocol()})...");
        // The flag stays true only for the duration of the blocking native call; the finally
        // clears it even if the call throws.
        NativeConnectInProgress = true;
        int result;
        try
        {
            result = NativeBridge.syncterm_connect(
                connection.Host,
                connection.Port,
                connection.GetNativeProtocol(),
                username,
                password);
        }
        finally
        {
            NativeConnectInProgress = false;
        }
        Log($"Connect: syncterm_connect returned {result}, ConnectAborted={ConnectAborted}");

        // This is checked after the native connect returns whatever its result, so a connection
        // that succeeds after the UI gave up is still destroyed and never reaches Connected.
        if (ConnectAborted)
        {
            // UI already declared timeout; run the same native cleanup as a
            // disconnect before any subsequent connect attempt.
            Log($"Connect: aborted path, result={result}, doing full cleanup");
            CleanupNativeState();
            State = ConnectionState.Disconnected;
            StatusText = "Connection aborted";
            Log($"Connect: abort cleanup done");
            return false;
        }

        if (result != 1)
        {
            Log($"Connect: failed normally");
            State = ConnectionState.Disconnected;
            StatusText = "Connection failed";
            return false;
        }

        State = ConnectionState.Connected;
        StatusText = $"Connected to {connection.Host}:{connection.Port}";
        // The previous session's byte counts are reset to zero here, and SnapshotSessionBytes
        // later refills them at disconnect or loss.
        LastSessionBytes = (0, 0);
        Log($"Connect: connection established, finalizing setup...");
        ResizeScreenBuffer();
        NativeBridge.syncterm_get_palette(_palette); // Sync initial palette to _palette

        // Enable logging of processed data
        NativeBridge.syncterm_set_logging_enabled(1);

        _cachedFontBitmap = GetFontBitmap();
        // The poll loop compares against this id, so recording it now stops the first pass from
        // raising a spurious FontChanged.
        _lastFontId = NativeBridge.syncterm_get_current_font_id();

        _hasReceivedData = false;

        Log($"Connect: starting poll loop");
        StartPolling();
        return true;
    }

    /// <summary>Disconnect from current BBS.</summary>
    public void Disconnect()
    {
        StopPolling();
        lock (_nativeLock)
        {
            SnapshotSessionBytes();
            CleanupNativeState();
        }

        State = ConnectionState.Disconnected;
        StatusText = "Disconnected";
    }

    /// <summary>
    /// Unconditional emergency reset: stops the poll loop, tears down native
    /// state, marks self Disconnected. Safe to call when not initialized or
    /// not connected. Does NOT fire Disconnected.
    /// </summary>
    public void ForceReset()
    {
        StopPolling();
        State = ConnectionState.Disconnected;
        StatusText = "Disconnected";

        if (_initialized)
        {
            try
            {
                NativeBridge.syncterm_set_logging_enabled(0);
                NativeBridge.syncterm_disconnect();
                NativeBridge.syncterm_transfer_cleanup();
                NativeBridge.syncterm_destroy();
            }
            catch { }
            _initialized = false;
        }

        _inOsc800 = false;
        _oscAccum.Clear();
        // ForceReset always ends by initializing again, even when it started uninitialized, so a
        // failed init leaves IsInitialized false.
        Initialize();
    }

    /// <summary>
    /// OSC parser state and native logging are reset even when the engine is not initialized. The
    /// native teardown is followed by a re-init, so the engine is ready again for the next Connect.
    /// </summary>
    private void CleanupNativeState()
    {
        // Always clean up OSC parser state
        try { NativeBridge.syncterm_set_logging_enabled(0); } catch (DllNotFoundException) { }
        _inOsc800 = false;
        _oscAccum.Clear();

        if (!_initialized)
            return;

        NativeBridge.syncterm_disconnect();
        NativeBridge.syncterm_transfer_cleanup();
        NativeBridge.syncterm_destroy();
        _initialized = false;
        // The engine is initialized again straight away so that Connect, which refuses when not
        // initialized, works next time. The clear below needs the new instance.
        Initialize();
        // Blank the screen at once so the last frame does not linger.
        NativeBridge.syncterm_clear_screen();
    }

    /// <summary>Send raw data (key input) to the BBS.</summary>
    public void SendData(byte[] data)
    {
        NativeBridge.syncterm_send_data(data, data.Length);
    }

    /// <summary>Send a single key code.</summary>
    public void SendKey(int keyCode)
    {
        NativeBridge.syncterm_send_key(keyCode);
    }

    /// <summary>Send a string to the BBS (e.g. auto-login).</summary>
    public void SendString(string str)
    {
        NativeBridge.syncterm_send_string(str);
    }

    /// <summary>Push raw input data to be processed (e.g. from serial).</summary>
    public void PushInput(byte[] data)
    {
        NativeBridge.syncterm_push_input(data, data.Length);
    }

    /// <summary>Type username + CR, wait, type password + CR. Uses character-by-character delivery
    /// with pacing.</summary>
    public async Task SendLoginSequenceAsync(string username, string password)
    {
        if (State != ConnectionState.Connected) return;

        // Type username char-by-char with pacing
        foreach (var ch in username)
        {
            // Each character is masked to 7 bits, so non-ASCII characters in credentials are sent
            // altered. Pacing is 50 ms per character plus 500 ms after the user name, so an
            // 8-character name takes about 0.9 s.
            SendData(new byte[] { (byte)(ch & 0x7F) });
            await Task.Delay(50); // 50ms per char
        }
        SendData([0x0D]); // CR
        await Task.Delay(500); // Wait for server to switch to password mode

        // Type password
        foreach (var ch in password)
        {
            SendData(new byte[] { (byte)(ch & 0x7F) });
            await Task.Delay(50); // 50ms per char
        }
        SendData([0x0D]); // CR
    }

    /// <summary>Resize the terminal (e.g. after window resize or orientation change).</summary>
    public void SetTerminalSize(int width, int height)
    {
        NativeBridge.syncterm_set_terminal_size(width, height);
        ResizeScreenBuffer();
    }

    /// <summary>Clear the screen buffer.</summary>
    public void ClearScreen()
    {
        NativeBridge.syncterm_clear_screen();
    }

    /// <summary>Pause the data-processing thread during SFTP/SCP transfers.</summary>
    public void SetTransferInProgress(bool active) => _transferInProgress = active;

    /// <summary>Get connection stats: bytes sent, bytes received, drops.</summary>
    public (long sent, long received, long drops) GetConnectionStats()
    {
        var stats = new long[4];
        NativeBridge.syncterm_get_connection_stats(stats);
        return (stats[0], stats[1], stats[2]);
    }

    /// <summary>Bytes the last session carried (snapshotted at disconnect).</summary>
    public (long sent, long received) LastSessionBytes { get; private set; }

    private void SnapshotSessionBytes()
    {
        try
        {
            var s = new long[4];
            NativeBridge.syncterm_get_connection_stats(s);
            // Keep the previous snapshot rather than recording zeros.
            if (s[0] > 0 || s[1] > 0)
                LastSessionBytes = (s[0], s[1]);
        }
        catch { }
    }

    /// <summary>Get effective BPS (for cps line calculation).</summary>
    public int EffectiveBaud => NativeBridge.syncterm_get_effective_bps();

    /// <summary>
    /// Get the current font bitmap from the native side, trimmed to the
    /// length it reports. Returns null when none is available.
    /// </summary>
    public byte[]? GetFontBitmap()
    {
        // The buffer is fixed at 8194 bytes. A font that reports more than that would be returned
        // cut to the buffer size, because result is used as the length.
        var buffer = new byte[8194];
        int result = NativeBridge.syncterm_get_font_bitmap(buffer, buffer.Length);
        if (result <= 0) return null;

        // Trim the data to actual size
        var png = new byte[result];
        Array.Copy(buffer, png, result);
        return png;
    }

    /// <summary>Get terminal dimensions for a given screen mode.</summary>
    public static (int width, int height) GetScreenModeDimensions(int screenMode)
    {
        return screenMode switch
        {
            0 => (80, 25),
            1 => (80, 30),
            2 => (80, 40),
            3 => (80, 50),
            4 => (132, 25),
            5 => (132, 30),
            6 => (132, 40),
            7 => (132, 50),
            8 => (132, 60),
            9 => (40, 25),    // C64
            10 => (40, 25),   // C128 40 columns
            11 => (80, 25),   // C128 80 columns
            _ => (80, 25),
        };
    }

    /// <summary>Copy the screen buffer and palette from the native side when
    /// the screen is dirty.</summary>
    public void FetchScreen()
    {
        if (State != ConnectionState.Connected || NativeBridge.syncterm_is_screen_dirty() == 0)
            return;

        ResizeScreenBuffer();
        // The copy length is the full buffer length, which may exceed the current cell count after
        // a shrink.
        NativeBridge.syncterm_get_screen_buffer_rgb(_screenBuffer, _screenFg, _screenBg, _screenBuffer.Length);
        NativeBridge.syncterm_get_palette(_palette);
    }

    private void ResizeScreenBuffer()
    {
        int w = NativeBridge.syncterm_get_screen_width();
        int h = NativeBridge.syncterm_get_screen_height();
        // Buffers only grow and never shrink, so after a smaller mode Length can exceed width
        // times height. Readers should use ScreenWidth times ScreenHeight, not Length.
        int len = w * h;
        if (_screenBuffer.Length < len)
            _screenBuffer = new int[len];
        if (_screenFg.Length < _screenBuffer.Length)
            _screenFg = new int[_screenBuffer.Length];
        if (_screenBg.Length < _screenBuffer.Length)
            _screenBg = new int[_screenBuffer.Length];
    }

    private void StartPolling()
    {
        StopPolling();
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;
        // The token is captured before the call, so a later StopPolling that swaps _pollCts still
        // cancels this loop. The returned task is not observed.
        _ = Task.Run(() => PollLoop(token), token);
    }

    private void StopPolling()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    /// <summary>
    /// Runs on a thread-pool thread, so every event raised here fires off the UI thread and
    /// handlers must marshal to the UI themselves. The loop ends on cancellation, on a lost
    /// connection or on the no-data timeout, and only the last two raise Disconnected.
    /// </summary>
    private async Task PollLoop(CancellationToken ct)
    {
        var connectionTimer = System.Diagnostics.Stopwatch.StartNew();
        var connectionTimeoutMs = (long)AppSettings.ValidConnectionTimeout(App.SettingsService.Settings.ConnectionTimeoutSeconds) * 1000;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                Monitor.Enter(_nativeLock);
                if (ct.IsCancellationRequested)
                    break;
                // Check if still connected
                var connected = NativeBridge.syncterm_is_connected();
                // Connection loss is detected only here, at the top of each pass. A negative
                // return from process_data just sets socketClosed and waits, so this probe is what
                // finally tears the session down.
                if (connected != 1)
                {
                    // Let any queued redraw reach the UI thread before cleanup.
                    Monitor.Exit(_nativeLock);
                    FlushQueuedRedraw();
                    Monitor.Enter(_nativeLock);
                    // If Disconnect or ForceReset cancelled the loop while the flush was waiting,
                    // those callers own the cleanup, and running CleanupNativeState here as well
                    // would destroy native state twice.
                    if (ct.IsCancellationRequested)
                        break;

                    SnapshotSessionBytes();
                    CleanupNativeState();
                    Monitor.Exit(_nativeLock);
                    State = ConnectionState.Disconnected;
                    StatusText = "Connection lost";
                    Disconnected?.Invoke();
                    break;
                }

                // Pause during SFTP/SCP transfers
                if (_transferInProgress)
                {
                    Monitor.Exit(_nativeLock);
                    await Task.Delay(IdlePollMs, ct);
                    continue;
                }

                // Process up to 64 chunks, stopping early when no data was
                // returned or a special return code arrived.
                int receivedCount = 0;
                bool readKeyYield = false;
                bool socketClosed = false;
                // Screen-update events are rate-limited to one per ActivePollMs (16 ms) inside the
                // chunk loop, so a burst of 64 chunks raises at most a few redraws instead of 64.
                var uiLockoutUntil = Environment.TickCount64 + ActivePollMs;
                // The loop is capped at 64 chunks so that a continuous stream cannot starve the
                // font check, the timeout check and the final dirty notification below.
                for (int loops = 0; loops < 64; loops++)
                {
                    var rawR = NativeBridge.syncterm_process_data();
                    if (Environment.TickCount64 >= uiLockoutUntil)
                    {
                        uiLockoutUntil = Environment.TickCount64 + ActivePollMs;
                        if (NativeBridge.syncterm_is_screen_dirty() != 0 ||
                            NativeBridge.syncterm_is_sixel_dirty() != 0)
                            ScreenUpdated?.Invoke();
                    }
                    if (rawR == -100)
                        ZmodemDetected?.Invoke(-100);
                    else if (rawR == -101)
                        ZmodemDetected?.Invoke(-101);

                    if (NativeBridge.syncterm_check_bell() != 0)
                        BellReceived?.Invoke();

                    // Drain queued audio commands.
                    while (NativeBridge.syncterm_check_audio_command() != 0)
                    {
                        var cmdBuffer = new byte[4096];
                        var cmdLen = NativeBridge.syncterm_get_audio_command(cmdBuffer, cmdBuffer.Length);
                        if (cmdLen <= 0)
                            break;
                        var json = NativeBridge.GetNativeString(cmdBuffer, cmdLen);
                        AudioCommandReceived?.Invoke(json);
                    }

                    int traceLen;
                    // The trace buffer is shared and reused on every poll. Each frame is copied
                    // (ToArray, GetString) before it is handed to subscribers, so handlers never
                    // see it overwritten.
                    while ((traceLen = NativeBridge.syncterm_trace_poll(_traceBuffer, _traceBuffer.Length)) > 0)
                    {
                        // A binary frame is marked with 0x01 and handed over
                        // as raw bytes.
                        if (_traceBuffer[0] == 1)
                            TraceBinaryReceived?.Invoke(_traceBuffer.AsSpan(1, traceLen - 1).ToArray());
                        else
                            TraceCommandReceived?.Invoke(Encoding.UTF8.GetString(_traceBuffer, 0, traceLen));
                    }

                    // NetRunner virtual-display commands (OSC 9;9); skip when
                    // the native entry point is missing.
                    if (!_picMissing)
                    {
                        try
                        {
                            int picLen;
                            while ((picLen = NativeBridge.syncterm_pic_poll(_picBuffer, _picBuffer.Length)) > 0)
                                PicCommandReceived?.Invoke(Encoding.UTF8.GetString(_picBuffer, 0, picLen));
                        }
                        catch (EntryPointNotFoundException) { _picMissing = true; }
                    }

                    // NetRunner UI commands (OSC 9;8).
                    if (!_uiMissing)
                    {
                        try
                        {
                            int uiLen;
                            while ((uiLen = NativeBridge.syncterm_ui_poll(_uiBuffer, _uiBuffer.Length)) > 0)
                                UiMessageReceived?.Invoke(Encoding.UTF8.GetString(_uiBuffer, 0, uiLen));
                        }
                        catch (EntryPointNotFoundException) { _uiMissing = true; }
                    }

                    // Board-asserted OS window title (OSC 0/1/2).
                    var title = OscExtras.PollTitle();
                    if (title != null)
                        BoardTitleChanged?.Invoke(title);

                    // Board clipboard write (OSC 52).
                    var clip = OscExtras.PollClipboard();
                    if (clip != null)
                        BoardClipboardWrite?.Invoke(clip);

                    // Board desktop notifications.
                    while (OscExtras.PollNotify() is var note && note != null)
                        BoardNotification?.Invoke(note.Value.Item1, note.Value.Item2);

                    // Window control (OSC 7 / OSC 1400): open requests go to
                    // LinkRequested, all others raise a window.
                    while (OscExtras.PollLink() is var req && req != null)
                    {
                        if (req.Open)
                            LinkRequested?.Invoke(req);
                        else
                            LinkRaise?.Invoke(req.Kind);
                    }

                    // The result is discarded. The call runs every chunk so the native log queue
                    // is drained and cannot grow, except while the session logger reads it or is
                    // about to open the automatic log (which then takes the opening screen).
                    if (!App.SessionLogger.IsEnabled && !App.SettingsService.Settings.EnableSessionLogging)
                        NativeBridge.syncterm_get_logged_data(_logBuffer, _logBuffer.Length);

                    if (rawR > 0)
                    {
                        // This holds only the size of the last chunk, not a running total. It is
                        // tested only for being greater than zero, to pick the fast frame
                        // interval.
                        receivedCount = rawR;
                        _hasReceivedData = true;
                    }
                    else
                    {
                        // -102 is a key-read yield; any negative return waits
                        // at frame pace instead of waiting for data.
                        readKeyYield = rawR == -102;
                        // Every negative code, including -100, -101 and -102, ends the chunk loop
                        // and also counts as socketClosed, so the pass waits with Task.Delay
                        // rather than wait_for_data.
                        socketClosed = rawR < 0;
                        break;
                    }
                }

                // If we haven't received any data within the connection timeout,
                // the connection likely failed or hung. Disconnect instead of polling forever.
                if (!_hasReceivedData && connectionTimer.ElapsedMilliseconds > connectionTimeoutMs)
                {
                    Log("PollLoop: connection timed out — no data received within the timeout window");
                    Monitor.Exit(_nativeLock);
                    FlushQueuedRedraw();
                    Monitor.Enter(_nativeLock);
                    if (ct.IsCancellationRequested)
                        break;
                    SnapshotSessionBytes();
                    CleanupNativeState();
                    Monitor.Exit(_nativeLock);
                    State = ConnectionState.Disconnected;
                    StatusText = "Connection timed out";
                    Disconnected?.Invoke();
                    break;
                }

                // Notify for any screen change left after the processing loop.
                if (NativeBridge.syncterm_is_screen_dirty() != 0 ||
                    NativeBridge.syncterm_is_sixel_dirty() != 0)
                    ScreenUpdated?.Invoke();

                // Auto-detect and apply font changes (e.g. ESC[=1J)
                var currentFontId = NativeBridge.syncterm_get_current_font_id();
                if (currentFontId != _lastFontId)
                {
                    _lastFontId = currentFontId;
                    var newFontBitmap = GetFontBitmap();
                    if (newFontBitmap != null)
                    {
                        _cachedFontBitmap = newFontBitmap;
                        FontChanged?.Invoke(newFontBitmap);
                    }
                }

                // A pass is 16 ms when data or a key-read yield arrived, otherwise 50 ms. These
                // literals repeat ActivePollMs and IdlePollMs, so keep them in step.
                int frameInterval = (receivedCount > 0 || readKeyYield) ? 16 : 50;
                if (socketClosed)
                {
                    // The next iteration's is_connected probe does the
                    // cleanup if the connection is gone.
                    Monitor.Exit(_nativeLock);
                    await Task.Delay(frameInterval, ct);
                    continue;
                }
                // Wait for incoming data, at most one frame interval.
                NativeBridge.syncterm_wait_for_data(frameInterval);
                ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // Don't kill the poll loop on transient processing errors.
            }
            finally
            {
                if (Monitor.IsEntered(_nativeLock))
                    Monitor.Exit(_nativeLock);
            }
        }
    }

    /// <summary>Scan incoming bytes for OSC 800 sequences that carry
    /// audio-command text.</summary>
    private void ScanForOsc800(byte[] data, int length)
    {
        // Parser state lives in fields, so a sequence split across calls is kept. The opening "ESC
        // ] 8 0 0 ;" must still arrive whole within one call, because i + 5 < length is checked.
        for (int i = 0; i < length; i++)
        {
            byte b = data[i];

            if (_inOsc800)
            {
                if (b == 0x07) // BEL terminator
                {
                    DispatchOsc800(_oscAccum.ToString());
                    _inOsc800 = false;
                    _oscAccum.Clear();
                }
                else if (b == 0x1B) // ESC (possible ESC\ terminator)
                {
                    if (i + 1 < length && data[i + 1] == 0x5C) // '\'
                    {
                        DispatchOsc800(_oscAccum.ToString());
                        _inOsc800 = false;
                        _oscAccum.Clear();
                        i++; // consume the '\' too
                    }
                    else
                    {
                        // An ESC that is not followed by a backslash in the same buffer drops the
                        // whole sequence, so an ESC\ split across two calls is lost.
                        _inOsc800 = false;
                        _oscAccum.Clear();
                    }
                }
                else
                {
                    // Text over 4096 characters abandons the sequence rather than dispatching it
                    // truncated. Each byte is widened straight to a char, so non-ASCII bytes are
                    // read as Latin-1.
                    if (_oscAccum.Length < 4096)
                        _oscAccum.Append((char)b);
                    else
                    {
                        _inOsc800 = false;
                        _oscAccum.Clear();
                    }
                }
            }
            else if (b == 0x1B && i + 5 < length &&
                     data[i + 1] == 0x5D && // ']'
                     data[i + 2] == 0x38 && // '8'
                     data[i + 3] == 0x30 && // '0'
                     data[i + 4] == 0x30 && // '0'
                     data[i + 5] == 0x3B)   // ';'
            {
                _inOsc800 = true;
                _oscAccum.Clear();
                i += 5;
            }
        }
    }

    private void DispatchOsc800(string command)
    {
        if (string.IsNullOrEmpty(command)) return;
        AudioCommandReceived?.Invoke(command);
    }

    /// <summary>Wait (up to one second) for the Avalonia UI thread to process
    /// queued work at Input priority before the connection is torn down.</summary>
    private static void FlushQueuedRedraw()
    {
        try
        {
            // The empty delegate at Input priority returns only once the dispatcher has run the
            // earlier, higher-priority work, such as a queued redraw. The one-second limit and the
            // swallowed exceptions keep teardown from hanging when the UI thread is busy or
            // already shut down.
            Dispatcher.UIThread.Invoke(() => { },
                DispatcherPriority.Input, default, TimeSpan.FromSeconds(1));
        }
        catch { }
    }

    /// <summary>The per-connection APC raster cache folder, named from the
    /// saved connection. A connection with no usable name falls back to
    /// host_port.</summary>
    private static string GetApcCacheDir(SavedConnection connection)
    {
        var raw = (string.IsNullOrWhiteSpace(connection.Name)
            ? $"{connection.Host}_{connection.Port}"
            : connection.Name).Trim();
        // Control characters and the characters \"<>|:*?\\/ become underscores, so names "a/b" and
        // "a:b" share one cache folder.
        var safe = new string(raw.Select(c =>
            c < 0x20 || "\"<>|:*?\\/".IndexOf(c) >= 0 ? '_' : c).ToArray());
        // Trailing dots and spaces are dropped.
        safe = safe.TrimEnd('.', ' ');
        // A name made only of dots or spaces trims down to empty and uses "default", which may
        // then be shared between connections.
        return Path.Combine(AppSettings.GetAppDataDir(), "cache",
            safe.Length > 0 ? safe : "default");
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Get the native module's internal SSH debug log.
    /// Useful for diagnosing SSH connection issues.
    /// </summary>
    public static string GetSshDebugLog()
    {
        try
        {
            var buf = new byte[16384];
            int n = NativeBridge.syncterm_get_ssh_debug_log(buf, buf.Length);
            if (n <= 0) return string.Empty;
            return System.Text.Encoding.UTF8.GetString(buf, 0, n);
        }
        catch (EntryPointNotFoundException)
        {
            return "(SSH debug log not available — native library needs to be rebuilt)";
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopPolling();
        // Dispose tears the engine down without calling disconnect and without raising
        // Disconnected or changing State.
        if (_initialized)
        {
            NativeBridge.syncterm_transfer_cleanup();
            NativeBridge.syncterm_destroy();
        }
    }
}
