/*
 * Connects a ConnectionManager to the WPF UI by copying its status and state into observable
 * properties. It also moves its disconnect, screen-update, bell and audio-command events onto the
 * application dispatcher before raising its own events. ConnectTo passes the emulated speed and
 * download folder to the native layer, connects, then may start session logging and hand on a
 * cached font bitmap. Session logging is shared by the automatic start on connect, ToggleLogging
 * and both disconnect paths. Each path checks the logger's IsEnabled flag.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TERMinator.Windows.ViewModels;

public partial class TerminalViewModel : ObservableObject
{
    private readonly ConnectionManager _connectionManager;
    private readonly SessionLogger _sessionLogger;
    private readonly AudioService _audioService;
    private readonly SettingsService _settingsService;
    private readonly CredentialService _credentialService;

    [ObservableProperty] private string _statusText = "Disconnected";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _windowTitle = "TERMinator - BBS Terminal";
    [ObservableProperty] private bool _isLogging;

    /// <summary>
    /// Set only after Connect succeeds; Disconnect does not clear it, so it keeps referring to the
    /// last connection.
    /// </summary>
    private SavedConnection? _currentConnection;

    /// <summary>
    /// Re-entry guard for the ScreenUpdated → Dispatcher marshal. If a redraw is
    /// already queued, further ScreenUpdated notifications are skipped; the queued
    /// redraw picks up the latest screen state via a single FetchScreen call.
    /// </summary>
    private int _redrawQueued;

    public TERMinator.Windows.Services.ConnectionManager ConnectionManager => _connectionManager;
    public SavedConnection? CurrentConnection => _currentConnection;

    public event Action? DisconnectedEvent;
    public event Action? ScreenUpdatedEvent;
    public event Action<string>? TapPlusCommandReceived;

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

        // Only these two property names are copied; any other property change on the manager is
        // ignored, and the copy runs on whichever thread raises PropertyChanged.
        _connectionManager.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConnectionManager.StatusText))
            {
                StatusText = _connectionManager.StatusText;
            }
            if (e.PropertyName == nameof(ConnectionManager.State))
            {
                // Any state other than Connected counts as not connected.
                IsConnected = _connectionManager.State == ConnectionState.Connected;
            }
        };

        _connectionManager.Disconnected += () =>
        {
            // Posted to the UI thread, as Disconnect waits there for the poll loop to end. With no
            // App.Current, nothing here runs, including StopLogging and DisconnectedEvent.
            App.Current?.Dispatcher.BeginInvoke(() =>
            {
                IsConnected = false;
                StatusText = "Disconnected";
                StopLogging();
                DisconnectedEvent?.Invoke();
            });
        };

        _connectionManager.ScreenUpdated += () =>
        {
            // Coalesce rapid-fire Update callbacks.
            if (Interlocked.Exchange(ref _redrawQueued, 1) != 0)
            {
                // The flag was already 1, so a redraw is waiting; this notification is dropped and
                // the waiting redraw fetches the newer screen.
                return;
            }
            var dispatcher = App.Current?.Dispatcher;
            if (dispatcher == null)
            {
                // Without a dispatcher nothing will run to clear the flag, so it is reset here;
                // otherwise every later notification would be dropped.
                Interlocked.Exchange(ref _redrawQueued, 0);
                return;
            }
            dispatcher.InvokeAsync(() =>
            {
                // Cleared before FetchScreen, so a notification arriving during the fetch queues
                // one more redraw instead of being lost.
                Interlocked.Exchange(ref _redrawQueued, 0);
                _connectionManager.FetchScreen();
                // Only flush the session log when session logging is enabled.
                if (_sessionLogger.IsEnabled)
                    _sessionLogger.Flush();
                ScreenUpdatedEvent?.Invoke();
            }, DispatcherPriority.Input);
        };

        _connectionManager.BellReceived += () =>
        {
            // The setting and boss-key check run on the thread that raised the bell; only the
            // playback is posted to the UI thread.
            if (_settingsService.Settings.PlayBellSound && !App.BossKeyActive)
            {
                App.Current?.Dispatcher.BeginInvoke(() =>
                {
                    _audioService.PlayBell();
                });
            }
        };

        _connectionManager.AudioCommandReceived += cmd =>
        {
            // Each audio command reaches the audio service first, then TapPlusCommandReceived
            // listeners, both on the UI thread and in that order.
            App.Current?.Dispatcher.BeginInvoke(() =>
            {
                _audioService.HandleAudioCommand(cmd);
                TapPlusCommandReceived?.Invoke(cmd);
            });
        };
    }

    public bool ConnectTo(SavedConnection connection, string? password = null)
    {
        // A stored password is read only when none was passed and the connection saves
        // credentials; a passed empty string is kept as is.
        if (password == null && connection.SaveCredentials)
        {
            password = _credentialService.GetPassword(connection.Id);
        }

        // Set throttle before connecting
        var bps = _settingsService.Settings.EmulatedBaud;
        TERMinator.Windows.Services.NativeBridge.syncterm_set_emulated_bps(bps);

        // Override download directory if configured
        var downloadDir = _settingsService.Settings.DownloadDirectory;
        // A null or empty setting leaves the native download directory as it was.
        if (!string.IsNullOrEmpty(downloadDir))
        {
            TERMinator.Windows.Services.NativeBridge.syncterm_set_download_dir(downloadDir);
        }

        var result = _connectionManager.Connect(connection, password);
        // When Connect fails, the current connection, LastConnected, logging and the font event
        // are all left untouched.
        if (result)
        {
            _currentConnection = connection;
            // Changes the passed object in place; nothing here saves it.
            connection.LastConnected = DateTime.Now;

            if (_settingsService.Settings.EnableSessionLogging)
            {
                StartLogging(connection);
            }

            // Fire font data loaded if bitmap was cached
            var fontBitmap = _connectionManager.CachedFontBitmap;
            // Subscribers get the manager's cached bitmap only when one exists; otherwise
            // FontDataLoaded is not raised.
            if (fontBitmap != null)
                FontDataLoaded?.Invoke(fontBitmap);
        }
        return result;
    }

    public event Action<byte[]>? FontDataLoaded;

    // MARK: - Tap Plus audio

    public string? ResolveMediaFile(string displayName) => _audioService.ResolveFile(displayName);
    public double MediaVolume => _audioService.Volume;
    public AudioAnalyzer? AudioAnalyzer => _audioService.AudioAnalyzer;
    public void StopAllAudio() => _audioService.StopAll();
    public bool IsTapPlusEnabled => _settingsService.Settings.SoundtrackEnabled;

    [RelayCommand]
    private void Disconnect()
    {
        // Logging stops and audio is silenced before the manager disconnects; DisconnectedEvent is
        // raised directly on the calling thread.
        StopLogging();
        _audioService.StopAll();
        _connectionManager.Disconnect();
        DisconnectedEvent?.Invoke();
    }

    [RelayCommand]
    private void CopySelection()
    {
        // No-op at the view-model level.
    }

    [RelayCommand]
    private void Paste()
    {
        // Nothing is sent while disconnected; a clipboard exception leaves text null, so nothing
        // is sent then either.
        if (!IsConnected) return;

        string? text = null;
        try { text = System.Windows.Clipboard.GetText(); } catch { /* clipboard unavailable */ }
        if (!string.IsNullOrEmpty(text))
        {
            _connectionManager.SendString(text);
        }
    }

    /// <summary>Sends text to the remote as typed (the context menu's Paste).</summary>
    public void SendString(string text) => _connectionManager.SendString(text);

    [RelayCommand]
    public void ToggleLogging()
    {
        if (_sessionLogger.IsEnabled)
        {
            StopLogging();
        }
        else
        {
            // Turning logging on while disconnected does nothing, and IsLogging stays false.
            if (IsConnected)
            {
                var logDir = _settingsService.Settings.LogDirectory;
                if (string.IsNullOrEmpty(logDir))
                {
                    logDir = Path.Combine(AppSettings.GetAppDataDir(), "logs");
                }
                // Named from the local time in yyyyMMdd_HHmmss form, without the connection name
                // used by StartLogging.
                var fileName = $"session_{DateTime.Now:yyyyMMdd_HHmmss}.log";
                var path = Path.Combine(logDir, fileName);
                _sessionLogger.Start(path);
                // Set directly here, unlike StartLogging, which posts the change to the
                // dispatcher.
                IsLogging = true;
            }
        }
    }

    private void StartLogging(SavedConnection connection)
    {
        var logDir = _settingsService.Settings.LogDirectory;
        if (string.IsNullOrEmpty(logDir))
        {
            logDir = Path.Combine(AppSettings.GetAppDataDir(), "logs");
        }

        // Splitting on invalid file-name characters and joining with underscores turns each such
        // character into an underscore, so "a/b:c" becomes "a_b_c".
        var safeName = string.Join("_", connection.Name.Split(Path.GetInvalidFileNameChars()));
        var fileName = $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.log";
        var path = Path.Combine(logDir, fileName);
        _sessionLogger.Start(path);
        // ConnectTo calls this on a pool thread; the handlers of IsLogging change controls on the
        // UI thread.
        App.Current?.Dispatcher.InvokeAsync(() => IsLogging = true);
    }

    private void StopLogging()
    {
        // Stop runs only while a log is active, so when several disconnect paths call this, the
        // log is stopped just once.
        if (_sessionLogger.IsEnabled)
        {
            _sessionLogger.Stop();
            IsLogging = false;
        }
    }
}
