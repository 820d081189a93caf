/*
 * Connects a ConnectionManager's state and events to bindable properties and events for the
 * terminal view. The constructor subscribes to the manager's property changes and to its
 * disconnect, screen-update, bell and audio-command events, and it posts most of the resulting
 * work onto Avalonia's UI thread. ConnectTo sets the native baud and download options and then
 * connects; on success it starts session logging and hands the cached font to the view. Screen
 * updates are merged through the _redrawQueued flag, so one posted redraw fetches the screen,
 * flushes the log and notifies the view.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.ViewModels;

public partial class TerminalViewModel : ObservableObject
{
    private readonly ConnectionManager _connectionManager;
    private readonly SessionLogger _sessionLogger;
    private readonly AudioService _audioService;
    private readonly SettingsService _settingsService;
    private readonly CredentialService _credentialService;

    [ObservableProperty]
    private string _statusText = "Disconnected";

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string _windowTitle = "TERMinator - BBS Terminal";

    [ObservableProperty]
    private bool _isLogging;

    private SavedConnection? _currentConnection;
    /// <summary>
    /// Set to 1 while a redraw is posted and not yet run; changed only through Interlocked, because
    /// updates can arrive from any thread.
    /// </summary>
    private int _redrawQueued;

    public ConnectionManager ConnectionManager => _connectionManager;
    public SavedConnection? CurrentConnection => _currentConnection;

    public event Action? DisconnectedEvent;
    public event Action? ScreenUpdatedEvent;

    // TAP+ event forwarded to view for coordinated audio + screen response
    public event Action<string>? TapPlusCommandReceived;

    // Fires when a connection is established and the cached font bitmap is available.
    public event Action<byte[]>? FontDataLoaded;

    public TerminalViewModel(
        ConnectionManager connectionManager,
        SessionLogger sessionLogger,
        AudioService audioService,
        SettingsService settingsService,
        CredentialService credentialService)
    {
        _connectionManager = connectionManager;
        _sessionLogger = sessionLogger;
        _audioService = audioService;
        _settingsService = settingsService;
        _credentialService = credentialService;

        _connectionManager.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConnectionManager.StatusText))
                StatusText = _connectionManager.StatusText;
            // Any state other than Connected, including intermediate ones, reports false.
            if (e.PropertyName == nameof(ConnectionManager.State))
                IsConnected = _connectionManager.State == ConnectionState.Connected;
        };

        _connectionManager.Disconnected += () =>
        {
            // Posting makes the property changes and DisconnectedEvent handlers run on the UI
            // thread.
            Dispatcher.UIThread.Post(() =>
            {
                IsConnected = false;
                StatusText = "Disconnected";
                StopLogging();
                DisconnectedEvent?.Invoke();
            }, DispatcherPriority.Default);
        };

        _connectionManager.ScreenUpdated += () =>
        {
            // Exchange returns the old value, so only the first update after a redraw runs posts
            // one. For example, 50 updates before the UI thread gets to it cause one post.
            if (Interlocked.Exchange(ref _redrawQueued, 1) != 0)
                return;

            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before FetchScreen, so updates that arrive during the fetch
                // queue a further redraw instead of being dropped.
                Interlocked.Exchange(ref _redrawQueued, 0);
                _connectionManager.FetchScreen();
                if (_sessionLogger.IsEnabled)
                    _sessionLogger.Flush();
                ScreenUpdatedEvent?.Invoke();
            }, DispatcherPriority.Input);
        };

        _connectionManager.BellReceived += () =>
        {
            // The setting and boss-key checks run on the raising thread, so a suppressed bell
            // posts nothing.
            if (_settingsService.Settings.PlayBellSound && !App.BossKeyActive)
            {
                Dispatcher.UIThread.Post(() => _audioService.PlayBell());
            }
        };

        _connectionManager.AudioCommandReceived += cmd =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                _audioService.HandleAudioCommand(cmd);
                TapPlusCommandReceived?.Invoke(cmd);
            });
        };
    }

    /// <summary>
    /// Returns false without connecting if the manager is not initialized or the native library
    /// cannot be loaded.
    /// </summary>
    public bool ConnectTo(SavedConnection connection, string? password = null)
    {
        if (!_connectionManager.IsInitialized)
            return false;

        // An explicit password wins. The credential store is read only when none is passed and the
        // connection saves credentials.
        if (password is null && connection.SaveCredentials)
            password = _credentialService.GetPassword(connection.Id);

        // Set emulated baud rate — throttles remote scroll speed
        try
        {
            NativeBridge.syncterm_set_emulated_bps(_settingsService.Settings.EmulatedBaud);
        }
        catch (DllNotFoundException)
        {
            return false;
        }

        // Set download directory for Zmodem/Ymodem/Kermit receives
        var downloadDir = _settingsService.Settings.DownloadDirectory;
        // A null or empty directory skips the native call, so any directory set earlier is left in
        // place.
        if (!string.IsNullOrEmpty(downloadDir))
        {
            try
            {
                NativeBridge.syncterm_set_download_dir(downloadDir);
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        // The connection time, session logging and font delivery below apply only when this
        // succeeds.
        var connected = _connectionManager.Connect(connection, password);

        if (connected)
        {
            _currentConnection = connection;
            connection.LastConnected = DateTime.Now;

            if (_settingsService.Settings.EnableSessionLogging)
            {
                StartLogging(connection);
            }

            // Deliver cached font bitmap to view
            var fontBitmap = _connectionManager.CachedFontBitmap;
            // FontDataLoaded is raised only when the manager holds a cached bitmap.
            if (fontBitmap != null)
                FontDataLoaded?.Invoke(fontBitmap);
        }

        return connected;
    }

    // ── Media file resolution ──────────

    /// <summary>
    /// Resolves a BBS-resolved display name to an OS file path.
    /// </summary>
    public string? ResolveMediaFile(string displayName) => _audioService.ResolveFile(displayName);

    /// <summary>
    /// Volume from the audio service.
    /// </summary>
    public double MediaVolume => _audioService.Volume;

    /// <summary>
    /// Real-time audio analyzer for spectrum visualization.
    /// </summary>
    public AudioAnalyzer? AudioAnalyzer => _audioService.AudioAnalyzer;

    /// <summary>Stop all audio immediately.</summary>
    public void StopAllAudio() => _audioService.StopAll();

    /// <summary>
    /// Returns true if TAP+ commands should be handled.
    /// Wired to the SoundtrackEnabled setting.
    /// </summary>
    public bool IsTapPlusEnabled => _settingsService.Settings.SoundtrackEnabled;

    /// <summary>
    /// Logging and audio stop before the manager disconnects. The view is told directly rather than
    /// waiting on the manager's event.
    /// </summary>
    [RelayCommand]
    private void Disconnect()
    {
        StopLogging();
        _audioService.StopAll();
        _connectionManager.Disconnect();
        DisconnectedEvent?.Invoke();
    }

    [RelayCommand]
    private void CopySelection()
    {
    }

    public event Func<Task<string?>>? PasteRequested;

    [RelayCommand]
    private async Task Paste()
    {
        // Pasting does nothing while disconnected, and nothing is sent if no handler is attached,
        // the handler throws, or it returns empty text.
        if (!IsConnected)
            return;

        string? text = null;
        if (PasteRequested != null)
        {
            try { text = await PasteRequested(); }
            catch { }
        }

        if (!string.IsNullOrEmpty(text))
            _connectionManager.SendString(text);
    }

    [RelayCommand]
    private void ToggleLogging()
    {
        // Acts as a toggle: an active log is stopped, and a new one starts only while connected;
        // otherwise nothing happens.
        if (_sessionLogger.IsEnabled)
        {
            StopLogging();
        }
        else if (IsConnected)
        {
            var dir = _settingsService.Settings.LogDirectory;
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(AppSettings.GetAppDataDir(), "logs");

            // Unlike StartLogging, this file name has no connection name, only the local time to
            // the second.
            var filename = $"session_{DateTime.Now:yyyyMMdd_HHmmss}.log";
            var path = Path.Combine(dir, filename);
            _sessionLogger.Start(path);
            IsLogging = true;
        }
    }

    private void StartLogging(SavedConnection connection)
    {
        var dir = _settingsService.Settings.LogDirectory;
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(AppSettings.GetAppDataDir(), "logs");

        // Characters that are invalid in file names are replaced by underscores, so "My/BBS"
        // becomes "My_BBS".
        var safeName = string.Join("_", connection.Name.Split(Path.GetInvalidFileNameChars()));
        var filename = $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.log";
        var path = Path.Combine(dir, filename);
        _sessionLogger.Start(path);
        // ConnectTo calls this on a pool thread; the views bound to IsLogging change on the UI
        // thread.
        Dispatcher.UIThread.Post(() => IsLogging = true);
    }

    private void StopLogging()
    {
        // The guard means a call after logging has already stopped does nothing, so both
        // Disconnect and the Disconnected handler can call it.
        if (_sessionLogger.IsEnabled)
        {
            _sessionLogger.Stop();
            IsLogging = false;
        }
    }
}
