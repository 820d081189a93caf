using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using TERMinator.Windows.Models;
using TERMinator.Windows.ViewModels;

namespace TERMinator.Windows.Services;

/// <summary>
/// Manages terminal connections and native SyncTERM integration.
/// </summary>
public sealed class ConnectionManager : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The debug log lives in the per-user roaming application data folder, and every line is
    /// appended to the same file.
    /// </summary>
    private static readonly string _logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TERMinator", "connect_debug.log");

    internal static void Log(string msg)
    {
        // Logging must never throw into connect or poll code. Any IO failure, such as a missing
        // folder or a locked file, drops the line silently.
        try
        {
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n";
            File.AppendAllText(_logPath, line);
        }
        catch { }
    }
    /// <summary>
    /// These start sized for 80x25 to match the pre-init ScreenWidth/ScreenHeight defaults.
    /// ResizeScreenBuffer only ever grows them, so their length can exceed width*height.
    /// </summary>
    private int[] _screenBuffer = new int[80 * 25];
    private int[] _screenFg = new int[80 * 25];
    private int[] _screenBg = new int[80 * 25];
    private int[] _palette = new int[16];
    private int _lastFontId = -1;
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;
    private static readonly AsyncLocal<bool> _onPollLoop = new();
    private bool _initialized;
    private bool _disposed;
    private volatile bool _transferInProgress;
    private readonly byte[] _logBuffer = new byte[8192];
    private readonly byte[] _traceBuffer = new byte[72 * 1024];
    private readonly byte[] _picBuffer = new byte[2048];
    private readonly byte[] _uiBuffer = new byte[16384];

    // Pull-poll cadence. The managed side only repaints when the native side raises a
    // dirty flag. ACTIVE is used right after traffic; IDLE is the steady-state wait.
    private const int ActivePollMs = 16;
    private const int IdlePollMs = 50;
    private byte[]? _cachedFontBitmap;
    private bool _hasReceivedData; // Track if we've ever received data from the host
    /// <summary>
    /// Once a missing export is seen, it stays disabled for the life of this manager.
    /// </summary>
    private bool _picMissing;      // EntryPointNotFound once → stop hammering the PIC import
    private bool _uiMissing;       // EntryPointNotFound once → stop hammering the ui_poll import

    // OSC 800 audio command parser state
    private bool _inOsc800;
    private readonly StringBuilder _oscAccum = new();

    private ConnectionState _state = ConnectionState.Disconnected;
    private string _statusText = "Disconnected";
    public volatile bool NativeConnectInProgress; // Track if native Connect() is blocking
    /// <summary>
    /// This is read after the blocking native connect returns, so an abort requested mid-connect
    /// takes effect then.
    /// </summary>
    public volatile bool ConnectAborted; // Set when user hits disconnect during connect

    // ── Events ──────────────────────────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ScreenUpdated;
    public event Action<int>? ZmodemDetected;
    public event Action? BellReceived;
    public event Action<string>? AudioCommandReceived;  // OSC 800 audio command from BBS
    public event Action<string>? TraceCommandReceived;  // Text trace packet from the native trace queue
    public event Action<byte[]>? TraceBinaryReceived;   // Binary trace batch from the native trace queue
    public event Action<string>? PicCommandReceived;    // $PIC: imperative command for the imported-PNG layer (native PICBRIDGE)
    public event Action<string>? UiMessageReceived;     // $UI: native-overlay message from the terminal loop (QRCODE, ...)

    // OSC 9 / OSC 99 — desktop notification from the BBS (window flash + badge).
    public event Action<string>? BoardTitleChanged;      // OSC 0/2 title string
    public event Action<string>? BoardClipboardWrite;    // OSC 52 decoded payload
    public event Action<string, string>? BoardNotification; // (body, title) from OSC 9/99

    /// <summary>OSC 9 "i'm notifying" — false mutes notifications (still flashes).</summary>
    public bool BoardNotificationsOn { get; private set; }

    // OSC 7071 — linked windows. "Please open this URL in a linked SyncTERM" and the
    // siblings' "bring your window to front" pings. The receiving window decides.
    public event Action<OscExtras.LinkRequest>? LinkRequested;
    public event Action<string>? LinkRaise;              // raise-kind ("home"/"local"/"remote"/"board")
    public bool LinkedWindowsOn { get; private set; }

    public event Action? Disconnected;
    public event Action<byte[]>? FontChanged; // Raised when active font bitmap changes
    public ConnectionState State
    {
        get => _state;
        private set { _state = value; OnPropertyChanged(); }
    }
    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }
    public bool IsInitialized => _initialized;
    public int ScreenWidth => _initialized ? NativeBridge.syncterm_get_screen_width() : 80;
    public int ScreenHeight => _initialized ? NativeBridge.syncterm_get_screen_height() : 25;
    public int[] ScreenBuffer => _screenBuffer;
    public int[] ScreenFg => _screenFg;
    public int[] ScreenBg => _screenBg;
    public int[] Palette => _palette;
    public byte[]? CachedFontBitmap => _cachedFontBitmap;
    public int CursorX => NativeBridge.syncterm_get_cursor_x();
    public int CursorY => NativeBridge.syncterm_get_cursor_y();
    public bool CursorVisible => NativeBridge.syncterm_is_cursor_visible() != 0;
    /// <summary>
    /// The fallbacks below apply when the native library lacks the matching export.
    /// </summary>
    public int CursorType { get { try { return NativeBridge.syncterm_get_cursor_type(); } catch (EntryPointNotFoundException) { return 2; } } }
    public int CursorStart { get { try { return NativeBridge.syncterm_get_cursor_start(); } catch (EntryPointNotFoundException) { return 14; } } }
    public int CursorEnd { get { try { return NativeBridge.syncterm_get_cursor_end(); } catch (EntryPointNotFoundException) { return 15; } } }
    public int CursorBlinks { get { try { return NativeBridge.syncterm_get_cursor_blinks(); } catch (EntryPointNotFoundException) { return 1; } } }
    public int CiolibFg { get { try { return NativeBridge.syncterm_get_ciolib_fg(); } catch (EntryPointNotFoundException) { return 0xAAAAAA; } } }

    // ── Initialize / Cleanup ────────────────────────────────────────────

    public bool Initialize()
    {
        // Calling this again is harmless. A failed native init (anything but 1) leaves
        // _initialized false so a later call retries.
        if (_initialized) return true;
        NativeBridge.syncterm_set_files_dir(AppSettings.GetAppDataDir());
        var result = NativeBridge.syncterm_init();
        if (result != 1) return false;
        NativeBridge.syncterm_set_terminal_size(80, 25);
        NativeBridge.syncterm_transfer_init();
        _initialized = true;
        return true;
    }

    // ── Connection ──────────────────────────────────────────────────────

    public bool Connect(SavedConnection connection, string? password = null)
    {
        // Only valid from Disconnected on an initialized engine. A second Connect while connecting
        // or connected is refused.
        if (!_initialized || State != ConnectionState.Disconnected) return false;
        ConnectAborted = false;
        Log($"Connect: starting to {connection.Host}:{connection.Port}, _initialized={_initialized}, State={State}");

        State = ConnectionState.Connecting;
        StatusText = $"Connecting to {connection.Host}:{connection.Port}...";

        // Stale cells and palette from the previous session are wiped before the new host can
        // draw.
        Array.Clear(_screenBuffer, 0, _screenBuffer.Length);
        Array.Clear(_screenFg, 0, _screenFg.Length);
        Array.Clear(_screenBg, 0, _screenBg.Length);
        Array.Clear(_palette, 0, _palette.Length);

        NativeBridge.syncterm_set_hide_status_line(1);

        // Set screen mode before connecting
        NativeBridge.syncterm_set_screen_mode(connection.ScreenMode);

        // Commodore modes pin the matching C64/C128 font.
        if (IsCommodoreMode(connection.ScreenMode))
        {
            // A Commodore mode always wins over the connection's chosen font.
            NativeBridge.syncterm_set_font(CommodoreFontFor(connection.ScreenMode));
        }
        else if (!string.IsNullOrEmpty(connection.FontName))
        {
            // Map this app's Amiga font names to the native "(Amiga)"-suffixed names.
            string nativeFontName = connection.FontName switch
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
            // Names not in the map pass through unchanged.
            NativeBridge.syncterm_set_font(nativeFontName);
        }

        // Set terminal size from connection's screen mode
        var (cols, rows) = GetScreenModeDimensions(connection.ScreenMode);
        NativeBridge.syncterm_set_terminal_size(cols, rows);
        // The status line is hidden while the mode and font change, then set from the connection
        // here.
        NativeBridge.syncterm_set_hide_status_line(connection.ShowStatusBar ? 0 : 1);

		// Per-connection APC cache under the app's writable data directory.
		NativeBridge.syncterm_set_apc_cache_dir(GetApcCacheDir(connection));

        // Prepare the native audio stream for ESC[(v... / ESC[)... commands.
        App.AudioService.PrepareSyncTermAudio();

		string? nativeUsername = connection.Username;
		bool usesBlankSshLogin = connection.UsesBlankSshLogin;
		// Blank SSH login never sends a password, even one passed in.
		if (usesBlankSshLogin)
		{
			password = null;
		}

		// If the native library has no blank-login export, the username "bbs" is sent instead.
		try { NativeBridge.syncterm_set_ssh_blank_login(usesBlankSshLogin ? 1 : 0); } catch (EntryPointNotFoundException) { if (usesBlankSshLogin) nativeUsername = "bbs"; }

        BoardNotificationsOn = App.SettingsService.Settings.BoardNotifications;
        // Linked windows are on if either the global setting or this connection enables them. The
        // link token is only sent for linked connections.
        LinkedWindowsOn = App.SettingsService.Settings.LinkedWindows || connection.Linked;
        OscExtras.SetInfo(OscExtras.AppInfo(BoardNotificationsOn, LinkedWindowsOn,
            connection.Linked ? connection.LinkToken : null));

		// This is set only around the blocking native call. The finally block clears it even if
		// the call throws.
		NativeConnectInProgress = true;
		Log("Connect: calling syncterm_connect...");
        int result;
        try
        {
            result = NativeBridge.syncterm_connect(
                connection.Host, connection.Port, connection.GetNativeProtocol(),
                nativeUsername, password);
        }
        finally
        {
		    NativeConnectInProgress = false;
        }
		Log($"Connect: syncterm_connect returned {result}, ConnectAborted={ConnectAborted}");

		// An abort is checked before the result, so it wins even when the native connect
		// succeeded. The engine is then destroyed and reinitialised.
		if (ConnectAborted)
        {
			Log($"Connect: aborted path, result={result}, doing full cleanup");
			CleanupNativeState();
            State = ConnectionState.Disconnected;
            StatusText = "Connection aborted";
			Log("Connect: abort cleanup done");
            return false;
        }
        // A plain failure leaves native state as it is and only resets the managed state.
        if (result != 1)
        {
			Log("Connect: failed normally");
            State = ConnectionState.Disconnected;
            StatusText = "Connection failed";
            return false;
        }

        State = ConnectionState.Connected;
        StatusText = $"Connected to {connection.Host}:{connection.Port}";
        LastSessionBytes = (0, 0);
        // Together with the poll loop's timer, this drives the "Connection timed out" check.
        _hasReceivedData = false; // Reset for new connection - connection timeout check
        // The buffers are sized before the first screen or palette pull so the native copy fits.
        ResizeScreenBuffer();
        NativeBridge.syncterm_get_palette(_palette);
        NativeBridge.syncterm_set_logging_enabled(1);

        // Cache initial font bitmap
        _cachedFontBitmap = GetFontBitmap();
        // The baseline font id stops the poll loop from raising FontChanged for the font that was
        // just cached.
        _lastFontId = NativeBridge.syncterm_get_current_font_id();

        StartPolling();
        return true;
    }

    public void Disconnect()
    {
        // Polling stops first so the loop cannot touch native state while it is being destroyed.
        StopPolling();
        // Byte counts are read before cleanup destroys the engine.
        SnapshotSessionBytes();
        CleanupNativeState();
        State = ConnectionState.Disconnected;
        StatusText = "Disconnected";
    }

    /// <summary>Force full reset without waiting for native Connect. Used when user aborts connection.</summary>
    public void ForceReset()
    {
        StopPolling();
        State = ConnectionState.Disconnected;
        StatusText = "Disconnected";

        if (_initialized)
        {
            // Teardown errors are ignored. _initialized is cleared regardless, and the engine is
            // rebuilt at the end.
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

        Initialize();
    }

    private void CleanupNativeState()
    {
        NativeBridge.syncterm_set_logging_enabled(0);
        // The OSC 800 parser is reset even when the engine was never initialised.
        _inOsc800 = false;
        _oscAccum.Clear();

        if (!_initialized) return;
        NativeBridge.syncterm_disconnect();
        NativeBridge.syncterm_transfer_cleanup();
        NativeBridge.syncterm_destroy();
        _initialized = false;
        // The engine is reinitialised right away so the manager can connect again after any
        // cleanup.
        Initialize();
        NativeBridge.syncterm_clear_screen();
    }

    public void SendData(byte[] data) => NativeBridge.syncterm_send_data(data, data.Length);
    public void SendKey(int keyCode) => NativeBridge.syncterm_send_key(keyCode);
    public void SendString(string str) => NativeBridge.syncterm_send_string(str);
    public void PushInput(byte[] data) => NativeBridge.syncterm_push_input(data, data.Length);

    /// <summary>
    /// Auto-login: sends username, presses Enter, waits for BBS prompt, sends password.
    /// Runs on a background thread after connection.
    /// </summary>
    public async Task SendLoginSequenceAsync(string username, string password)
    {
        // The state is checked only once. Keystrokes keep going out even if the link drops midway.
        if (State != ConnectionState.Connected) return;

        // Type username char by char
        foreach (char c in username)
        {
            // Each char is masked to 7 bits, so non-ASCII text is altered; for example 'é' (0xE9)
            // becomes 'i' (0x69).
            SendData(new[] { (byte)(c & 0x7F) });
            await Task.Delay(IdlePollMs); // Small delay between keystrokes
        }

        // CR/Enter
        SendData(new byte[] { 0x0D });

        // Wait for password prompt (most BBS systems echo our newline then prompt)
        await Task.Delay(500);

        // Type password char by char
        foreach (char c in password)
        {
            SendData(new[] { (byte)(c & 0x7F) });
            await Task.Delay(IdlePollMs);
        }

        // CR after password
        SendData(new byte[] { 0x0D });
    }
    public void SetTerminalSize(int width, int height)
    {
        NativeBridge.syncterm_set_terminal_size(width, height);
        ResizeScreenBuffer();
    }
    public void ClearScreen() => NativeBridge.syncterm_clear_screen();
    public void SetTransferInProgress(bool active) => _transferInProgress = active;

    /// <summary>Read the native byte/connection de-dup counters (see syncterm_get_connection_stats).</summary>
    public (long bytesRx, long connectsWritten, long connectsSuppressed) GetConnectionStats()
    {
        // Four slots are handed to the native call, but only the first three are returned.
        var s = new long[4];
        NativeBridge.syncterm_get_connection_stats(s);
        return (s[0], s[1], s[2]);
    }

    /// <summary>Bytes of the most recent (or current) terminal session; kept after
    /// the connection closes so the status bar still shows the last transfer.</summary>
    public (long Sent, long Received) LastSessionBytes { get; private set; }
    private void SnapshotSessionBytes()
    {
        try
        {
            var (rx, written, _) = GetConnectionStats();
            // A session with no traffic keeps the previous snapshot rather than zeroing it.
            if (rx > 0 || written > 0) LastSessionBytes = (rx, written);
        }
        catch { }
    }
    public int EffectiveBaud => NativeBridge.syncterm_get_effective_bps();

    public byte[]? GetFontBitmap()
    {
        // The buffer holds 256 glyphs of up to 32 bytes each, plus 2: 8194 bytes. The result is
        // trimmed to the length returned, and 0 or negative yields null.
        var buffer = new byte[256 * 32 + 2];
        var result = NativeBridge.syncterm_get_font_bitmap(buffer, buffer.Length);
        if (result <= 0) return null;
        var bitmap = new byte[result];
        Array.Copy(buffer, bitmap, result);
        return bitmap;
    }

    /// <summary>
    /// Get the terminal character dimensions (columns, rows) for a given screen mode.
    /// </summary>
    public static (int cols, int rows) GetScreenModeDimensions(int screenMode)
    {
        return screenMode switch
        {
            0 => (80, 25),   // SCREEN_MODE_CURRENT / auto-detect
            1 => (80, 30),
            2 => (80, 40),   // SCREEN_MODE_80X40
            3 => (80, 50),   // SCREEN_MODE_80X50
            4 => (132, 25),  // SCREEN_MODE_132X25
            5 => (132, 30),
            6 => (132, 40),  // SCREEN_MODE_132X40
            7 => (132, 50),  // SCREEN_MODE_132X50
            8 => (132, 60),  // SCREEN_MODE_132X60
            9 => (40, 25),   // SCREEN_MODE_SYNCBBS_C64
            10 => (40, 25),  // SCREEN_MODE_SYNCBBS_C128
            11 => (80, 25),  // SCREEN_MODE_SYNCBBS_C128_80X25
            _ => (80, 25),
        };
    }

    /// <summary>SID_CBM_* / Commodore 40-col screen modes (string codes 9/10/11).</summary>
    public static bool IsCommodoreMode(int screenMode)
        => screenMode is 9 or 10 or 11;

    /// <summary>
    /// Display aspect ratio (width ÷ height) for a screen mode. 80×25 is 4:3; other
    /// grids scale with their column and row counts.
    /// </summary>
    public static double? GetDisplayAspect(int screenMode)
    {
        // The C64 and C128 40-column modes use a fixed ratio. Mode 11 falls through to the grid
        // formula.
        if (screenMode is 9 or 10)
        {
            return 1.2; // PAL-1 TV source
        }

        // Examples: 132x25 gives 4/3 * 1.65 * 1 = 2.2, and 80x50 gives 4/3 * 1 * 0.5 ≈ 0.667.
        var (cols, rows) = GetScreenModeDimensions(screenMode);
        return cols > 0 && rows > 0
            ? ((4.0 / 3.0) * (cols / 80.0) * (25.0 / rows))
            : (4.0 / 3.0);
    }

    /// <summary>Native C64/C128 font name for the mode (null for non-Commodore).</summary>
    public static string? CommodoreFontFor(int screenMode) => screenMode switch
    {
        9 => "Commodore 64 (Lower)",   // SCREEN_MODE_SYNCBBS_C64
        10 => "Commodore 128 (Lower)", // SCREEN_MODE_SYNCBBS_C128
        11 => "Commodore 128 (Lower)", // SCREEN_MODE_SYNCBBS_C128_80X25
        _ => null
    };

    /// <summary>C64/C128 *display* font names (seeded in this app's palette).</summary>
    public static readonly string[] CommodoreFonts =
    [
        "Commodore 64 (Lower)", "Commodore 64 (UPPER)",
        "Commodore 128 (Lower)", "Commodore 128 (UPPER)"
    ];

    public static bool IsCommodoreFont(string? fontName) =>
        fontName is not null && Array.IndexOf(CommodoreFonts, fontName) >= 0;

    /// <summary>Force a screen pull; for UI hosting changes (e.g. the terminal
    /// panel resizing when the split pane grips move). No-op while disconnected or clean.</summary>
    public void FetchScreen()
    {
        // Nothing is copied unless the native side reports a dirty screen.
        if (State != ConnectionState.Connected || NativeBridge.syncterm_is_screen_dirty() == 0) return;
        ResizeScreenBuffer();
        NativeBridge.syncterm_get_screen_buffer_rgb(_screenBuffer, _screenFg, _screenBg, _screenBuffer.Length);
        NativeBridge.syncterm_get_palette(_palette);
    }

    /// <summary>
    /// Let the WPF dispatcher process any redraw queued by the terminal loop before
    /// native state is destroyed.
    /// </summary>
    private static void FlushQueuedRedraw()
    {
        try
        {
            // This blocks the caller until the dispatcher reaches Input priority, so queued
            // Render-priority redraws run first. A shut-down dispatcher is ignored, and the
            // one-second limit keeps a UI thread that waits in Disconnect from hanging both.
            Application.Current?.Dispatcher.Invoke(() => { }, DispatcherPriority.Input, CancellationToken.None, TimeSpan.FromSeconds(1));
        }
        catch { }
    }

    /// <summary>
    /// Build a APC cache directory for the specified connection's image cache files.
    /// </summary>
    private static string GetApcCacheDir(SavedConnection connection)
    {
		// An unnamed connection uses host_port. Invalid filename chars become '_', and trailing
		// dots and spaces are trimmed. For example, "My:BBS." becomes "My_BBS", and a name left
		// empty becomes "default".
		string label = string.IsNullOrWhiteSpace(connection.Name)
			? $"{connection.Host}_{connection.Port}"
			: connection.Name;
		char[] invalid = Path.GetInvalidFileNameChars();
		string safe = new(label.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
		safe = safe.TrimEnd('.', ' ');

    	return Path.Combine(AppSettings.GetAppDataDir(), "cache", safe.Length > 0 ? safe : "default");
    }

    // ── Private ─────────────────────────────────────────────────────────

    private void ResizeScreenBuffer()
    {
        var w = NativeBridge.syncterm_get_screen_width();
        var h = NativeBridge.syncterm_get_screen_height();
        var size = w * h;
        // The buffers grow but never shrink. Fg and bg are kept at least as long as the cell
        // buffer.
        if (_screenBuffer.Length < size) _screenBuffer = new int[size];
        if (_screenFg.Length < _screenBuffer.Length) _screenFg = new int[_screenBuffer.Length];
        if (_screenBg.Length < _screenBuffer.Length) _screenBg = new int[_screenBuffer.Length];
    }

    private void StartPolling()
    {
        // Any earlier loop is cancelled so only one poll loop runs at a time.
        StopPolling();
        _pollCts = new CancellationTokenSource();
        var ct = _pollCts.Token;
        _pollTask = Task.Run(() => PollLoop(ct), ct);
    }

    private void StopPolling()
    {
        // The loop holds its own token copy, so cancelling before disposal is what stops it.
        _pollCts?.Cancel();
        var task = _pollTask;
        _pollTask = null;
        // Wait for the loop to leave native code, unless called from the loop itself.
        if (task != null && !_onPollLoop.Value)
        {
            try { task.Wait(); } catch (AggregateException) { }
        }
        _pollCts?.Dispose();
        _pollCts = null;
    }

	private async Task PollLoop(CancellationToken ct)
	{
		_onPollLoop.Value = true;
		var connectTimer = Stopwatch.StartNew();
		// The timeout is read once per connection. The timer starts when polling starts, after
		// connect returns.
		long connectionTimeoutMs = AppSettings.ValidConnectionTimeout(App.SettingsService.Settings.ConnectionTimeoutSeconds) * 1000L;
		while (!ct.IsCancellationRequested)
		{
			try
			{
				// Check if connection is still alive
				bool connected = NativeBridge.syncterm_is_connected() == 1;
				if (!connected)
				{
					// Pending redraws run before native state is torn down. Cancellation is
					// rechecked afterwards because Disconnect or ForceReset may have run during
					// the flush.
					FlushQueuedRedraw();
					if (ct.IsCancellationRequested) break;
					SnapshotSessionBytes();
					CleanupNativeState();
					State = ConnectionState.Disconnected;
					StatusText = "Connection lost";
					// This runs on the thread-pool poll thread, not the UI thread, and the State
					// change notifications do too.
					Disconnected?.Invoke();
					break;
				}

				// Check for connection timeout (configured time without any data)
				if (!_hasReceivedData && connectTimer.ElapsedMilliseconds > connectionTimeoutMs)
				{
					FlushQueuedRedraw();
					if (ct.IsCancellationRequested) break;
					SnapshotSessionBytes();
					CleanupNativeState();
					State = ConnectionState.Disconnected;
					StatusText = "Connection timed out";
					Disconnected?.Invoke();
					break;
				}

				// Yield to transfer flow while a file transfer is in progress.
				if (_transferInProgress)
				{
					// Native processing is skipped while a transfer runs, but the liveness and
					// timeout checks above still apply.
					await Task.Delay(IdlePollMs, ct);
					continue;
				}

				int lastProcessed = 0;
				bool hadDataNow = false;
				bool disconnectDetected = false;

				// Within one burst, the repaint check fires at most every ActivePollMs.
				long processBurstMs = Environment.TickCount64 + ActivePollMs;

				// Poll in a tight burst while data flows (up to 64 iterations), repainting
				// at most once every ActivePollMs while the burst lasts.
				for (int i = 0; i < 64; i++)
				{
					int processed = NativeBridge.syncterm_process_data();
					if (Environment.TickCount64 >= processBurstMs)
					{
						processBurstMs = Environment.TickCount64 + ActivePollMs;
						if (NativeBridge.syncterm_is_screen_dirty() != 0 || NativeBridge.syncterm_is_sixel_dirty() != 0)
							ScreenUpdated?.Invoke();
					}

					// The ZMODEM codes are negative, so besides raising the event they also end
					// the burst at the break below.
					if (processed == -100)
					{
						ZmodemDetected?.Invoke(-100);
					}
					else if (processed == -101)
					{
						ZmodemDetected?.Invoke(-101);
					}

					// Check bell (BEL char 0x07) after processing data
					if (NativeBridge.syncterm_check_bell() != 0)
					{
						BellReceived?.Invoke();
					}

					// Drain queued audio commands before consuming this read result.
					while (NativeBridge.syncterm_check_audio_command() != 0)
					{
						var cmdBuf = new byte[4096];
						int len = NativeBridge.syncterm_get_audio_command(cmdBuf, cmdBuf.Length);
						if (len > 0)
						{
							string cmd = NativeBridge.GetNativeString(cmdBuf, len);
							AudioCommandReceived?.Invoke(cmd);
						}
					}

					// Drain trace packets: a leading 1 marks a binary batch, otherwise text.
					int traceLen;
					while ((traceLen = NativeBridge.syncterm_trace_poll(_traceBuffer, _traceBuffer.Length)) > 0)
					{
						// For a binary batch, the marker byte is stripped, so a 1-byte packet
						// yields an empty array.
						if (_traceBuffer[0] == 1)
							TraceBinaryReceived?.Invoke(_traceBuffer.AsSpan(1, traceLen - 1).ToArray());
						else
							TraceCommandReceived?.Invoke(Encoding.UTF8.GetString(_traceBuffer, 0, traceLen));
					}

					// $PIC: commands for the imported-PNG layer.
					if (!_picMissing)
					{
						try
						{
							int picLen;
							// Each queue is drained fully before the next read of host data.
							while ((picLen = NativeBridge.syncterm_pic_poll(_picBuffer, _picBuffer.Length)) > 0)
								PicCommandReceived?.Invoke(Encoding.UTF8.GetString(_picBuffer, 0, picLen));
						}
						catch (EntryPointNotFoundException) { _picMissing = true; }
					}

					// $UI: native-overlay messages.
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

                    // OSC 9 / OSC 99 / OSC 0|2 / OSC 52 activity poll.
                    string? title = OscExtras.PollTitle();
                    if (title is not null) BoardTitleChanged?.Invoke(title);
                    string? clip = OscExtras.PollClipboard();
                    if (clip is not null) BoardClipboardWrite?.Invoke(clip);
                    while (true)
                    {
                        var note = OscExtras.PollNotify();
                        if (note is null) break;
                        BoardNotification?.Invoke(note.Value.Item1, note.Value.Item2);
                    }
                    // OSC 7071 — dial a link / raise a window.
                    while (true)
                    {
                        var lreq = OscExtras.PollLink();
                        if (lreq is null) break;
                        if (lreq.Open) LinkRequested?.Invoke(lreq);
                        else LinkRaise?.Invoke(lreq.Kind);
                    }

					// Drained so the native log queue cannot grow, except while the session logger reads it
					// or is about to open the automatic log (which then takes the opening screen).
					if (!App.SessionLogger.IsEnabled && !App.SettingsService.Settings.EnableSessionLogging)
						NativeBridge.syncterm_get_logged_data(_logBuffer, _logBuffer.Length);

					// Only positive counts mark the session as having received data. Zero or any
					// negative code ends the burst.
					if (processed > 0)
					{
						lastProcessed = processed;
						_hasReceivedData = true;
					}
					else
					{
						// -102 counts as activity, which selects the short delay.
						hadDataNow = processed == -102;
						disconnectDetected = processed < 0;
						break;
					}
				}

				// Repaint once per burst.
				if (NativeBridge.syncterm_is_screen_dirty() != 0 || NativeBridge.syncterm_is_sixel_dirty() != 0) ScreenUpdated?.Invoke();

				// Check for font change
				int currentFontId = NativeBridge.syncterm_get_current_font_id();
				// The id is updated even if the bitmap fetch returns null, so that font is not
				// retried until the id changes again.
				if (currentFontId != _lastFontId)
				{
					_lastFontId = currentFontId;
					var newFont = GetFontBitmap();
					if (newFont != null)
					{
						_cachedFontBitmap = newFont;
						FontChanged?.Invoke(newFont);
					}
				}

				// Adjust delay based on activity
				const int activeDelay = ActivePollMs;
				const int idleDelay = IdlePollMs;

                // After activity the next wait is 16 ms; otherwise it is 50 ms.
                bool hadData = lastProcessed > 0 || hadDataNow;
                int delay = hadData ? activeDelay : idleDelay;

				// After a negative code, a cancellable managed delay is used instead of the native
				// wait.
				if (disconnectDetected)
				{
					await Task.Delay(delay, ct);
					continue;
				}

				// Wait on the native pump for new data, up to the chosen delay.
				NativeBridge.syncterm_wait_for_data(delay);
				ct.ThrowIfCancellationRequested();
			}
			catch (OperationCanceledException) { break; }
			catch (Exception) { /* swallow native transient errors */ }
		}
	}

    /// <summary>
    /// Scans a chunk of received data for OSC 800 BBS audio command sequences.
    /// Sequence: ESC ] 8 0 0 ; {command-string} BEL
    /// </summary>
    private void ScanForOsc800(byte[] data, int length)
    {
        // Parser state carries across calls, but the 6-byte prefix is only recognised when it lies
        // wholly inside one chunk.
        for (int j = 0; j < length; j++)
        {
            byte b = data[j];
            if (_inOsc800)
            {
                if (b == 0x07) // BEL = end of OSC
                {
                    DispatchOsc800(_oscAccum.ToString());
                    _inOsc800 = false;
                    _oscAccum.Clear();
                }
                else if (b == 0x1B) // ESC might be start of ESC \ (ST)
                {
                    // Check if next byte is '\' (ST)
                    if (j + 1 < length && data[j + 1] == '\\')
                    {
                        DispatchOsc800(_oscAccum.ToString());
                        _inOsc800 = false;
                        _oscAccum.Clear();
                        j++; // skip '\'
                    }
                    else
                    {
                        // Something else, end OSC
                        _inOsc800 = false;
                        _oscAccum.Clear();
                    }
                }
                else if (_oscAccum.Length < 4096)
                {
                    // Each byte is appended as the char of the same code, with no UTF-8 decoding.
                    _oscAccum.Append((char)b);
                }
                else
                {
                    // A command longer than 4096 chars is discarded whole, not truncated.
                    _inOsc800 = false;
                    _oscAccum.Clear();
                }
            }
            else
            {
                // Look for ESC ] 8 0 0 ;
                if (b == 0x1B && j + 5 < length &&
                    data[j + 1] == ']' && data[j + 2] == '8' && data[j + 3] == '0' && data[j + 4] == '0' && data[j + 5] == ';')
                {
                    _inOsc800 = true;
                    _oscAccum.Clear();
                    j += 5; // Skip past the prefix
                }
            }
        }
    }

    /// <summary>
    /// Dispatches a complete OSC 800 BBS command string.
    /// </summary>
    private void DispatchOsc800(string command)
    {
        // An empty OSC 800 body raises no event.
        if (string.IsNullOrEmpty(command)) return;
        AudioCommandReceived?.Invoke(command);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Get the SSH debug log (handshake attempts and errors) for diagnostics.
    /// </summary>
    public static string GetSshDebugLog()
    {
        try
        {
            var buf = new byte[16384];
            int len = NativeBridge.syncterm_get_ssh_debug_log(buf, buf.Length);
            if (len <= 0) return string.Empty;
            return Encoding.UTF8.GetString(buf, 0, len);
        }
        catch (EntryPointNotFoundException)
        {
            return "(SSH debug log not available — native DLL needs to be rebuilt)";
        }
    }

    public void Dispose()
    {
        // Disposal is idempotent.
        if (_disposed) return;
        _disposed = true;
        StopPolling();
        if (_initialized)
        {
            NativeBridge.syncterm_transfer_cleanup();
            NativeBridge.syncterm_destroy();
        }
    }
}
