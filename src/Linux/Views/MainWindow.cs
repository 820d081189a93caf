using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.RainwireWm;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;
using TERMinator.Linux.Views;
using TERMinator.Linux.Effects;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    // Processes of the session windows launched from this window.
    private readonly List<Process> _sessions = new();
    private readonly RainwireMenu _rainwireMenu = new();
    private string _appTitle = string.Empty;
    private string _boardTitle = string.Empty;
    private DateTime _lastInputUtc = DateTime.UtcNow;
    private readonly Queue<Key> _recentKeys = new();
    private readonly Dictionary<string, Process> _linkedWindows = new();

    public MainWindow()
    {
        InitializeComponent();
        SetAppTitle();

        _homeVm = new HomeViewModel(App.PhonebookService, App.SettingsService);
        _phonebookVm = new PhonebookViewModel(App.PhonebookService, App.CredentialService, App.SettingsService);
        _terminalVm = new TerminalViewModel(App.ConnectionManager, App.SessionLogger, App.AudioService, App.SettingsService, App.CredentialService);
        _settingsVm = new SettingsViewModel(App.SettingsService);

        // Wire up navigation events
        _homeVm.ConnectRequested += OnConnectRequested;
        _homeVm.PhonebookRequested += () => NavigateToPhonebook();
        _homeVm.SettingsRequested += () => NavigateToSettings();
        _homeVm.PickQuickConnectRequested += OnPickQuickConnect;
        _homeVm.CrtRequested += ShowCrtOptions;
        _homeVm.ToggleLayoutRequested += () => MenuSideBySideHome.IsChecked = MenuSideBySideHome.IsChecked != true;
        _homeVm.CommandLineRequested += EnterCommandLineFromGui;

        _phonebookVm.ConnectRequested += OnConnectRequested;
        _phonebookVm.EditRequested += OnEditConnection;
        _phonebookVm.BackRequested += () => NavigateAfterSettings();
        _phonebookVm.ConfirmDeleteRequested += OnConfirmDelete;

        // Every callback reads the current connection and settings at call time, so the manager
        // follows reconnects and settings changes without being rebuilt.
        _trace = new TraceSessionManager(
            EngineHost,
            () =>
            {
                // Only the connected BBS screen overlays; the Home screen stays untouched.
                return _terminalView != null && ContentArea.Content == _terminalView
                    ? _terminalView.TerminalCanvas
                    : null;
            },
            bytes => NativeBridge.syncterm_send_data(bytes, bytes.Length),
            () =>
            {
                // Focus returns to the terminal only when it is the current content, so Home and
                // Settings keep their focus.
                if (_terminalView != null && ContentArea.Content == _terminalView)
                    _terminalView.FocusTerminal();
            },
            isEnabled: () => App.SettingsService.Settings.TraceEnabled,
            cacheLimitMb: () => App.SettingsService.Settings.TraceCacheLimitMb,
            audioVolume: () => App.SettingsService.Settings.SoundtrackEnabled ? 1f : 0f,
            // Session name + host:port for this BBS's cache folder.
            sessionName: () => _activeConnection is { } a
                ? (string.IsNullOrWhiteSpace(a.Name) ? a.Host : a.Name)
                : null,
            sessionKey: () => _activeConnection is { } a ? $"{a.Host.Trim().ToLowerInvariant()}:{a.Port}" : null);

        // Settings can view the trace files in use right now.
        _settingsVm.TraceFilesInUse = () => _trace.FilesInUse;

        // Route trace control (ESC _ Trace;) into the display layer.
        _terminalVm.ConnectionManager.TraceCommandReceived += command =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _trace.Handle(command));

        // Binary trace frames also reach the display layer.
        _terminalVm.ConnectionManager.TraceBinaryReceived += frame =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _trace.HandleBinary(frame));

        // Board clipboard write → system clipboard (main thread).
        _terminalVm.ConnectionManager.BoardClipboardWrite += text =>
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // The clipboard can be null when there is no top level, and the board's write is
                // then dropped.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                    await clipboard.SetTextAsync(text);
            });

        // The board's own notifications → the host notifier. Dropped while the
        // toggle is off.
        _boardNotifier = new BoardNotifier(BoardNotificationSuppressed, BringSessionToFront);
        // Board events arrive off the UI thread and are posted before the notifier is used.
        _terminalVm.ConnectionManager.BoardNotification += (title, body) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The toggle is checked when the post runs, not when the event fires, so a
                // notification queued just before the toggle went off is still dropped.
                if (!_terminalVm.ConnectionManager.BoardNotificationsOn)
                    return;
                // An empty board title falls back to the connection name, then the host when the
                // name is blank, then "TERMinator" when nothing is connected.
                if (title.Length == 0) // no board title set → fall back to the BBS name
                    title = _activeConnection is { } a
                        ? (string.IsNullOrWhiteSpace(a.Name) ? a.Host : a.Name)
                        : "TERMinator";
                _boardNotifier.Post(title, body);
            });

        // A connected Rainwire board asked to open a sibling window of the same BBS.
        _terminalVm.ConnectionManager.LinkRequested += request =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OpenLinkedWindow(request));

        // The connected board retitled its own window — fold it into the title.
        _terminalVm.ConnectionManager.BoardTitleChanged += title =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A board title only joins the window title while linked siblings exist, so an
                // unlinked window keeps the app's own title.
                if (!IsLinked)
                    return; // no linked siblings — the title stays the app's alone
                _boardTitle = title;
                SetAppTitle();
            });

        // The connected board raised a window of the named kind.
        _terminalVm.ConnectionManager.LinkRaise += kind =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => RaiseLinkedWindow(kind));

        // Any window key or click counts as keying the board. Tunneled handlers that
        // also take handled events see the input wherever it goes.
        AddHandler(InputElement.KeyDownEvent, (_, _) => StampBoardGesture(), RoutingStrategies.Tunnel, true);
        // Tunnel routing with handledEventsToo set to true stamps a gesture even when a child
        // control marks the key or click handled.
        AddHandler(InputElement.PointerPressedEvent, (_, _) => StampBoardGesture(), RoutingStrategies.Tunnel, true);

        // Remember the last non-minimized window state.
        PropertyChanged += (_, e) =>
        {
            // Minimized is never stored, so restoring from minimized always has a Normal or
            // Maximized state to return to.
            if (e.Property == WindowStateProperty && WindowState != WindowState.Minimized)
                _stateBeforeMinimize = WindowState;
        };

        // Release the board notifier on close.
        Closed += (_, _) => _boardNotifier.Dispose();

        // Turn on the diagnostic trace streams that match the tracing setting.
        NativeBridge.syncterm_trace_set_modules(
            TraceModules.Capabilities(App.SettingsService.Settings.TraceEnabled));

        // Rainwire menu replies go back to the host.
        _rainwireMenu.Send += reply =>
            _terminalVm.ConnectionManager.SendData(
                Encoding.UTF8.GetBytes("\x1B_Rainwire:UI;" + reply + "\x1B\\"));

        // The menu is added to its host before the fit handlers are hooked up, so the first fit
        // has a parent to measure.
        RainwireMenuHost.Children.Add(_rainwireMenu);
        _rainwireMenu.UpChanged += FitRainwireMenu;
        // Refit whenever the menu host is resized.
        RainwireMenuHost.SizeChanged += (_, _) => FitRainwireMenu();
        _rainwireMenu.PictureRect = () =>
        {
            var canvas = _terminalView != null && ContentArea.Content == _terminalView
                ? _terminalView.TerminalCanvas
                : null;
            // A rect is given only while the terminal canvas is showing, visible and can be mapped
            // into the menu's space. Otherwise the menu gets null.
            if (canvas is { IsEffectivelyVisible: true } && canvas.TransformToVisual(_rainwireMenu) is { } matrix)
                return canvas.GetBbsScreenRect().TransformToAABB(matrix);
            return null;
        };
        _rainwireMenu.Hidden += () =>
        {
            // Hiding the menu hands focus back to the terminal only while the terminal screen is
            // showing.
            if (_terminalView != null && ContentArea.Content == _terminalView)
                _terminalView.FocusTerminal();
        };
        _terminalVm.ConnectionManager.UiMessageReceived += msg =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _rainwireMenu.Handle(msg));

        // The Rainwire window manager draws over the board's screen.
        _rainwireDesk = new RainwireDesk(RainwireDeskHost,
            () => _terminalView != null && ContentArea.Content == _terminalView
                ? _terminalView.TerminalCanvas : null,
            () =>
            {
                if (_terminalView != null && ContentArea.Content == _terminalView)
                    _terminalView.FocusTerminal();
            });
        _rainwireDesk.ApplySmoothing(App.SettingsService.Settings.FontSmoothing);
        _rainwireMenu.SmoothPixels = App.SettingsService.Settings.FontSmoothing;
        // Apply the saved Rainwire look.
        _rainwireDesk.ApplyLook(App.SettingsService.Settings.RainwireGraphicalWindows);
        // File drops onto the Rainwire desktop and menu.
        _fileDrops = new RainwireFileDrops(_rainwireDesk.Session, _rainwireDesk.Layer,
            id => _trace.LayerFor(id),
            text => _terminalView?.ShowToast(text, 6.0),
            RunDropSend) { DrainMessages = _rainwireDesk.PollNow };
        _fileDrops.AttachScene(_rainwireMenu);
        // Native X11 drop target, attached once the window is open.
        Opened += (_, _) => _osFileDrop ??= X11FileDropTarget.TryAttach(
            this, _fileDrops.CanTake, _fileDrops.Drop, _fileDrops.DragLeft);
        // Nothing is disposed when the attach returned null, so a failed attach closes quietly.
        Closed += (_, _) => _osFileDrop?.Dispose();

        // Wire disconnect event
        _terminalVm.DisconnectedEvent += () =>
        {
            Console.Error.WriteLine("[MainWindow] DisconnectedEvent fired! Showing disconnect dialog.");
            // The event can fire off the UI thread. The chrome is hidden synchronously, either
            // directly or through Invoke, before the async dialog and navigation are queued.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                CleanupAfterClose();
            else
                Avalonia.Threading.Dispatcher.UIThread.Invoke(CleanupAfterClose);
            // Both branches queue the dialog and navigation the same way, so Home is reached after
            // the chrome is already gone.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                _terminalView?.StopAllTapPlus();
                _terminalView?.HideAllPics();
                // A connection without a name shows as "BBS" in the message.
                var name = _activeConnection?.Name ?? "BBS";
                // A sibling window closing must not pop a window-modal dialog over the primary.
                if (!_sessionClosing && !IsLinked)
                    await ShowMessageBox("Disconnected", $"Disconnected from {name}.", 10);
                NavigateToHome();
            });
        };

        // Wire settings events
        _settingsVm.SaveRequested += () =>
        {
            // Mirror tracing on/off into the trace modules.
            bool tracing = App.SettingsService.Settings.TraceEnabled;
            NativeBridge.syncterm_trace_set_modules(TraceModules.Capabilities(tracing));
            // Turning tracing off closes the trace files right away.
            if (!tracing)
                _trace.Disable();
            // Smoothing goes to the terminal canvas, the desk and the menu so all three layers
            // draw alike.
            _terminalView?.TerminalCanvas.SetFontSmoothing(App.SettingsService.Settings.FontSmoothing);
            _rainwireDesk?.ApplySmoothing(App.SettingsService.Settings.FontSmoothing);
            _rainwireMenu.SmoothPixels = App.SettingsService.Settings.FontSmoothing;
            _rainwireDesk?.ApplyLook(App.SettingsService.Settings.RainwireGraphicalWindows);
            ApplyModemSettings();
            // Go back to wherever Settings was opened from.
            NavigateAfterSettings();
            // Display settings are applied after navigation, so they act on the screen that is
            // being returned to.
            ApplyDisplaySettings();
        };
        _settingsVm.CancelRequested += () => NavigateAfterSettings();
        // The "..." buttons beside the download and log folders pick a folder.
        _settingsVm.BrowseFolderRequested += async (title, current) =>
        {
            IStorageFolder? start = null;
            try { start = await StorageProvider.TryGetFolderFromPathAsync(current); } catch { }
            var picked = await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = title, SuggestedStartLocation = start });
            return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        };

        // The CRT Options overlay opens on top of Settings.
        _settingsVm.CrtSettingsRequested += ShowCrtOptions;
        _settingsVm.ScreensaverTestRequested += ShowScreensaver;
        _settingsVm.PhosphorPreviewRequested += ApplyPhosphor;

        // Wire terminal paste
        _terminalVm.PasteRequested += async () =>
        {
            // Without a clipboard, paste yields null rather than an empty string.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            return clipboard != null ? await clipboard.GetTextAsync() : null;
        };

        // Wire ZMODEM detection
        App.ConnectionManager.ZmodemDetected += OnZmodemDetected;

        // Wire menu events
        MenuPhonebook.Click += (_, _) => NavigateToPhonebook();
        MenuImportPhonebook.Click += async (_, _) => await ImportPhonebook();
        MenuExportPhonebook.Click += async (_, _) => await ExportPhonebook();
        MenuDisconnect.Click += (_, _) => _terminalVm.DisconnectCommand.Execute(null);
        MenuSendLogin.Click += async (_, _) => await SendLoginSequence();
        MenuCopy.Click += (_, _) => CopyFromTerminal();
        MenuPaste.Click += (_, _) => _terminalVm.PasteCommand.Execute(null);
        MenuSelectAll.Click += (_, _) => SelectAllInTerminal();
        MenuSendFile.Click += (_, _) => ShowSendFileDialog();
        MenuReceiveFile.Click += (_, _) => ShowReceiveTransfer();
        MenuSendXmodem.Click += (_, _) => ShowXmodemSendDialog(36, "XMODEM");
        MenuSendXmodem128.Click += (_, _) =>
            ShowXmodemSendDialog(1060,
                "XMODEM");
        MenuSendYmodem.Click += (_, _) =>
            ShowXmodemSendDialog(40, "YMODEM");
        MenuRecvXmodem.Click += (_, _) =>
            ShowXmodemReceive(36, "XMODEM");
        MenuRecvYmodem.Click += (_, _) =>
            ShowXmodemReceive(40, "YMODEM");
        MenuRecvYmodemG.Click += (_, _) =>
            ShowXmodemReceive(104, "YMODEM-G");
        MenuLogSession.Click += (_, _) =>
        {
            _terminalVm.ToggleLoggingCommand.Execute(null);
            MenuLogSession.IsChecked = _terminalVm.IsLogging;
        };
        _terminalVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TerminalViewModel.IsLogging))
                MenuLogSession.IsChecked = _terminalVm.IsLogging;
        };
        MenuSettings.Click += (_, _) => NavigateToSettings();
        MenuFullScreen.Click += (_, _) => ToggleFullScreen();
        MenuScrollback.Click += (_, _) => ToggleScrollback();
        MenuCrt.Click += (_, _) => ShowCrtOptions();
        MenuSnapshot.Click += (_, _) => CaptureBbsSnapshot();
        MenuSaveScreenshot.Click += async (_, _) => await SaveScreenshot();
        MenuHelp.Click += (_, _) => ShowHelp();
        MenuSshLog.Click += async (_, _) => await ShowSshDebugLog();
        MenuExit.Click += (_, _) => Close();
        MenuAbout.Click += (_, _) => ShowAboutDialog();
        MenuChangelog.Click += (_, _) => ShowChangelogDialog();
        MenuCheckUpdates.Click += (_, _) => ShowUpdateDialog();

        // ZMODEM 8K blocks, from the saved setting.
        MenuZmodem8k.IsChecked = App.SettingsService.Settings.Zmodem8k;
        // The native ZMODEM block setting is pushed once at start. After that the IsChecked
        // listener keeps it in sync.
        NativeBridge.syncterm_zmodem_set_8k(MenuZmodem8k.IsChecked == true ? 1 : 0);
        MenuZmodem8k.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetZmodem8k(MenuZmodem8k.IsChecked);
        };

        // Side-by-side Home layout, from the saved setting.
        MenuSideBySideHome.IsChecked = App.SettingsService.Settings.HomeSideBySide;
        MenuSideBySideHome.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetHomeSideBySide(MenuSideBySideHome.IsChecked);
        };

        MenuBootSequence.IsChecked = App.SettingsService.Settings.ShowBootSequence;
        MenuBootSequence.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetShowBootSequence(MenuBootSequence.IsChecked);
        };

        // Command-line mode only exists on Home.
        MenuCommandLine.Click += (_, _) =>
        {
            // The menu item does nothing outside Home, whatever screen is showing.
            if (ContentArea.Content != _homeView)
                return;
            EnterCommandLineFromGui();
        };

        // CRT Options → Screensaver options.
        MenuScreensaver.IsChecked = App.SettingsService.Settings.ScreensaverEnabled;
        MenuScreensaver.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetScreensaverEnabled(MenuScreensaver.IsChecked);
        };
        MenuPhosphorColor.Click += (_, _) => SetPhosphor("Color");
        MenuPhosphorGreen.Click += (_, _) => SetPhosphor("Green");
        MenuPhosphorAmber.Click += (_, _) => SetPhosphor("Amber");
        MenuPhosphorWhite.Click += (_, _) => SetPhosphor("White");
        UpdatePhosphorMenu();

        foreach (var bps in ModemSpeeds.Rates)
        {
            var item = new MenuItem
            {
                Header = ModemSpeeds.Label(bps),
                ToggleType = MenuItemToggleType.Radio,
                Tag = bps
            };
            item.Click += (_, _) => SetEmulatedBaud(bps);
            MenuModemSpeed.Items.Add(item);
            // A separator follows the unthrottled entry.
            if (bps == 0)
                MenuModemSpeed.Items.Add(new Separator());
        }

        // The radio marks are refreshed on every open, so a speed changed elsewhere shows
        // correctly.
        MenuModemSpeed.SubmenuOpened += (_, _) => UpdateModemSpeedMenu();
        UpdateModemSpeedMenu();

        MenuModemLights.IsChecked = App.SettingsService.Settings.ShowModemLights;
        MenuModemLights.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetShowModemLights(MenuModemLights.IsChecked);
        };
        MenuKeyClicks.IsChecked = App.SettingsService.Settings.KeyClicksEnabled;
        MenuKeyClicks.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetKeyClicksEnabled(MenuKeyClicks.IsChecked);
        };

        MenuMultiWindow.IsChecked = App.SettingsService.Settings.MultiWindow;
        MenuMultiWindow.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetMultiWindow(MenuMultiWindow.IsChecked);
        };
        MenuLinkedWindows.IsChecked = App.SettingsService.Settings.LinkedWindows;
        MenuLinkedWindows.PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuItem.IsCheckedProperty)
                SetLinkedWindows(MenuLinkedWindows.IsChecked);
        };

        // A session window sets itself up; the lobby refreshes its sessions each
        // time it is activated.
        if (IsSession)
            SetUpSessionWindow();
        else
        {
            // Only the lobby clears the close-sessions signal and refreshes its session list each
            // time it is activated.
            ClearCloseSessionsSignal();
            Activated += (_, _) => RefreshFromSessions();
        }

        // Boss key.
        MenuBossHide.Click += (_, _) => ToggleBossHide();

        // Window-level key handling so it works from Home/Phonebook/Settings too.
        KeyDown += OnWindowKeyDown;
        KeyUp += OnWindowKeyUp;
        // Tunneling previews of key and text input.
        AddHandler(KeyDownEvent, OnWindowPreviewKeyDown, RoutingStrategies.Tunnel, false);
        AddHandler(TextInputEvent, OnWindowPreviewTextInput, RoutingStrategies.Tunnel, false);
        AddHandler(KeyUpEvent, OnWindowPreviewKeyUp, RoutingStrategies.Tunnel, false);
        // Losing focus means the key-up for a held boss key will never arrive — drop
        // the release latch so the next press isn't swallowed silently.
        Deactivated += (_, _) =>
        {
            // Without this, a boss key held while focus leaves would keep the latch set, and the
            // next press would be swallowed.
            _bossKeyHeld = null;
            _swallowBossText = false;
        };

        // Restore window position and size. A session window takes its start
        // bounds from the launching lobby.
        var s = App.SettingsService.Settings;
        // A session window starts from the bounds handed over by the lobby. The lobby starts from
        // its own saved bounds.
        var bounds = IsSession ? SessionStartBounds() : s.WindowBounds;
        // A session started without activation doesn't take the keyboard focus.
        if (IsSession && App.SessionNoActivate)
            ShowActivated = false;
        // Only the lobby restores the maximized state. A session window always starts from the
        // lobby's bounds.
        var startMaximized = !IsSession && s.WindowMaximized;
        // When the saved bounds can't be restored, the lobby fits itself to Home on open instead.
        // A session window never does this.
        if (!RestoreSavedBounds(bounds) && !IsSession)
            _fitHomeOnOpen = true;
        if (startMaximized) WindowState = WindowState.Maximized;

        // Follow changes of the window's bounds.
        this.GetObservable(BoundsProperty).Subscribe(new ActionObserver<Rect>(OnBoundsChanged));

        // Remember a normal window's position/size whenever it is moved, so they're
        // on disk however the window later closes.
        PositionChanged += (_, _) => RememberNormalBounds();

        // On open, a session connects straight away; otherwise fit the window and power on.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // This runs at Loaded priority after open, so the bounds stored first are the real
            // opened ones.
            RememberNormalBounds();
            if (IsSession)
            {
                // A session connects here, after the window is shown, instead of in the
                // constructor.
                OnConnectRequested(App.SessionConnection);
                return;
            }

            // The flag is cleared before fitting, so the first-open fit happens once.
            if (_fitHomeOnOpen)
            {
                _fitHomeOnOpen = false;
                FitWindowToHome(true);
            }
            else
                ConformWindowToHome();

            // Power-on: the boot screen when enabled, otherwise the plain CRT warm-up.
            if (_bootOverlay is { } bootOverlay)
            {
                // With the boot overlay, the power-on effect runs on the overlay and the boot
                // animation is told the same duration so the two stay in step.
                CrtPower.PowerOn(bootOverlay, CrtPowerHost);
                bootOverlay.Start(CrtPower.PowerOnDuration);
            }
            else
                CrtPower.PowerOn(ContentHost, CrtPowerHost);
        }, Avalonia.Threading.DispatcherPriority.Loaded);

        StartIdleWatch();

        // A session window goes straight into its BBS — no Home screen, no boot screen.
        if (IsSession)
            return;

        NavigateToHome();

        if (s.ShowBootSequence)
        {
            ShowBootSequence();
            return;
        }

        // Without the boot sequence the content starts collapsed for the plain warm-up.
        ContentHost.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        // Scale 0,0 about the centre hides the content until the plain warm-up in the Opened
        // handler grows it back. Only reached when the boot sequence is off, because that branch
        // returns first.
        ContentHost.RenderTransform = new ScaleTransform(0, 0);
    }
}
