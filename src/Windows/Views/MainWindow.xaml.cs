/*
 * Builds and wires the main window. The constructor creates the home, phonebook, terminal and
 * settings view models from the shared App services and routes their events into navigation. It
 * also connects connection-manager events to the trace manager, board notifier, Rainwire menu,
 * desk and file drops, queuing each handler onto the UI thread through Dispatcher. Menu items are
 * bound to settings. The window then takes one of two start paths: a session window returns early
 * after its own setup, while the launcher shows home, restores its saved size and then plays the
 * boot sequence or the power-on animation. Saved bounds and dark caption attributes are applied
 * once the native window handle exists in SourceInitialized.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TERMinator.Windows.Controls;
using TERMinator.Windows.Models;
using TERMinator.Windows.RainwireWm;
using TERMinator.Windows.Services;
using static TERMinator.Windows.Services.OscExtras;
using TERMinator.Windows.ViewModels;

namespace TERMinator.Windows.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    /// <summary>
    /// Created empty once and never replaced, since the field is readonly.
    /// </summary>
    private readonly List<Process> _sessions = [];
    /// <summary>
    /// Starts at construction time, so any idle interval measured against it counts from window
    /// creation until the first input stamps it.
    /// </summary>
    private DateTime _lastInputUtc = DateTime.UtcNow;
    private readonly Queue<Key> _recentKeys = new();
    /// <summary>
    /// Created at field initialization so it already exists when the constructor adds it to
    /// RainwireMenuHost and hooks its events.
    /// </summary>
    private readonly RainwireMenu _rainwireMenu = new();
    private string _appTitle = string.Empty;
    /// <summary>
    /// Board-supplied title; set only while linked and cleared to empty on disconnect, each time
    /// followed by SetAppTitle.
    /// </summary>
    private string _boardTitle = string.Empty;
    /// <summary>
    /// Processes keyed by string; readonly, so entries change but the dictionary itself is never
    /// swapped.
    /// </summary>
    private readonly Dictionary<string, Process> _linkedWindows = [];

    public MainWindow()
    {
        // Must run first: everything below reads named XAML elements such as ContentArea and the
        // menu items.
        InitializeComponent();
        // Runs while both titles are still empty.
        SetAppTitle();

        _homeVm = new HomeViewModel(
            App.PhonebookService,
            App.SettingsService);
        _phonebookVm = new PhonebookViewModel(
            App.PhonebookService,
            App.CredentialService,
            App.SettingsService);
        _terminalVm = new TerminalViewModel(
            App.ConnectionManager,
            App.SessionLogger,
            App.AudioService,
            App.SettingsService,
            App.CredentialService);
        _settingsVm = new SettingsViewModel(App.SettingsService);

        _homeVm.ConnectRequested += OnConnectRequested;
        _homeVm.PhonebookRequested += () => NavigateToPhonebook();
        _homeVm.SettingsRequested += () => NavigateToSettings();
        _homeVm.PickQuickConnectRequested += OnPickQuickConnect;
        _homeVm.CrtRequested += ShowCrtOptions;
        // Flipping the check goes through the Checked/Unchecked handlers attached further down, so
        // the home toggle and the menu item share SetHomeSideBySide.
        _homeVm.ToggleLayoutRequested += () => MenuSideBySideHome.IsChecked = !MenuSideBySideHome.IsChecked;
        _homeVm.CommandLineRequested += () =>
        {
            // Command-line mode opens only after the user confirms it.
            if (ConfirmCommandLineMode())
            {
                ShowCommandLine(null, true);
            }
        };

        _phonebookVm.ConnectRequested += OnConnectRequested;
        _phonebookVm.EditRequested += OnEditConnection;
        _phonebookVm.BackRequested += () => NavigateAfterSettings();

        // Every argument is a callback, so the trace manager reads current state on each call. The
        // canvas is offered only while the terminal view is showing, and volume is 0 when the
        // soundtrack is off. The display name falls back to Host when Name is blank. The key is
        // the trimmed, lower-cased host plus port, e.g. host " MyBBS " on port 23 gives
        // "mybbs:23".
        _trace = new TraceSessionManager(EngineHost,
            () => (_terminalView != null && ContentArea.Content == _terminalView)
                ? _terminalView.TerminalCanvas : null,
            bytes => NativeBridge.syncterm_send_data(bytes, bytes.Length),
            () =>
            {
                if (_terminalView != null && ContentArea.Content == _terminalView)
                {
                    _terminalView.FocusTerminal();
                }
            },
            () => App.SettingsService.Settings.TraceEnabled,
            () => App.SettingsService.Settings.TraceCacheLimitMb,
            () => App.SettingsService.Settings.SoundtrackEnabled
                ? AudioService.ToAmplitude(App.SettingsService.Settings.ModPlayerVolume) : 0f,
            () => _activeConnection == null ? null
                : (string.IsNullOrWhiteSpace(_activeConnection.Name)
                    ? _activeConnection.Host : _activeConnection.Name),
            () => _activeConnection == null ? null
                : $"{_activeConnection.Host.Trim().ToLowerInvariant()}:{_activeConnection.Port}");
        // Reads _trace when the settings page asks, not when the lambda is stored.
        _settingsVm.TraceFilesInUse = () => _trace.FilesInUse;
        // Connection events are queued onto the window's dispatcher with BeginInvoke before
        // touching UI-bound objects.
        _terminalVm.ConnectionManager.TraceCommandReceived += command =>
            Dispatcher.BeginInvoke(() => _trace.Handle(command));
        _terminalVm.ConnectionManager.TraceBinaryReceived += frame =>
            Dispatcher.BeginInvoke(() => _trace.HandleBinary(frame));
        _terminalVm.ConnectionManager.BoardClipboardWrite += text =>
            Dispatcher.BeginInvoke(() =>
            {
                // A clipboard failure is swallowed; the toast appears only after SetText succeeds
                // and a terminal view exists.
                try { Clipboard.SetText(text); _terminalView?.ShowToast("Copied from the BBS", 2); }
                catch { }
            });
        _boardNotifier = new BoardNotifier(this,
            BoardNotificationSuppressed,
            () => BringSessionToFront());
        _terminalVm.ConnectionManager.BoardNotification += (title, body) =>
            Dispatcher.BeginInvoke(() =>
            {
                // The on/off flag is checked when the queued work runs, not when the event was
                // raised.
                if (!_terminalVm.ConnectionManager.BoardNotificationsOn)
                {
                    return;
                }
                // An empty title becomes the connection's Name, or Host if Name is blank, or
                // "TERMinator" when no connection is active.
                if (title.Length == 0)
                {
                    var c = _activeConnection;
                    title = c != null ? (string.IsNullOrWhiteSpace(c.Name) ? c.Host : c.Name) : "TERMinator";
                }
                _boardNotifier.Post(title, body);
            });
        _terminalVm.ConnectionManager.LinkRequested += request =>
            Dispatcher.BeginInvoke(() => OpenLinkedWindow(request));
        _terminalVm.ConnectionManager.BoardTitleChanged += title =>
            Dispatcher.BeginInvoke(() =>
            {
                // Board titles are ignored unless the window is linked.
                if (!IsLinked)
                {
                    return;
                }
                _boardTitle = title;
                SetAppTitle();
            });
        _terminalVm.ConnectionManager.LinkRaise += kind =>
            Dispatcher.BeginInvoke(() => RaiseLinkedWindow(kind));
        // Any key or mouse press stamps a gesture; the key handler also coexists with
        // OnWindowPreviewKeyDown added later.
        PreviewKeyDown += (_, _) => StampBoardGesture();
        PreviewMouseDown += (_, _) => StampBoardGesture();
        // Native trace modules follow the setting at startup; the save handler repeats this when
        // settings change.
        NativeBridge.syncterm_trace_set_modules(TraceModules.Capabilities(App.SettingsService.Settings.TraceEnabled));

        // Rainwire: its menu (scripted by the board through _UI) and windows.
        _rainwireMenu.Send += reply => _terminalVm.ConnectionManager.SendData(
            Encoding.UTF8.GetBytes("\x1b_Rainwire:UI;" + reply + "\x1b\\"));
        // Menu replies go back to the board UTF-8 encoded inside an ESC _ … ESC \ string tagged
        // "Rainwire:UI;". The menu is refit whenever it shows, hides or its host resizes.
        RainwireMenuHost.Children.Add(_rainwireMenu);
        _rainwireMenu.IsVisibleChanged += (_, _) => FitRainwireMenu();
        RainwireMenuHost.SizeChanged += (_, _) => FitRainwireMenu();

        // The emulated display, in the menu's coordinates.
        _rainwireMenu.PictureRect = () =>
        {
            var canvas = (_terminalView != null && ContentArea.Content == _terminalView)
                ? _terminalView.TerminalCanvas : null;
            // No rectangle while the terminal is hidden, so the menu gets null rather than stale
            // coordinates.
            if (canvas == null || !canvas.IsVisible)
            {
                return null;
            }
            try
            {
                return canvas.TransformToVisual(_rainwireMenu).TransformBounds(canvas.GetBbsScreenRect());
            }
            catch (InvalidOperationException)
            {
                return null; // not attached to a presentation source yet
            }
        };
        // Closing the menu hands keyboard focus back to the terminal when it is showing.
        _rainwireMenu.Hidden += () =>
        {
            if (_terminalView != null && ContentArea.Content == _terminalView)
            {
                _terminalView.FocusTerminal();
            }
        };
        _terminalVm.ConnectionManager.UiMessageReceived += msg =>
            Dispatcher.BeginInvoke(() => _rainwireMenu.Handle(msg));
        // The desk gets the same terminal-only canvas and focus callbacks as the trace manager.
        _rainwireDesk = new RainwireDesk(RainwireDeskHost,
            () => (_terminalView != null && ContentArea.Content == _terminalView)
                ? _terminalView.TerminalCanvas : null,
            () =>
            {
                if (_terminalView != null && ContentArea.Content == _terminalView)
                {
                    _terminalView.FocusTerminal();
                }
            });
        // Initial look comes from settings; the save handler reapplies the same three values.
        _rainwireDesk.ApplySmoothing(App.SettingsService.Settings.FontSmoothing);
        _rainwireMenu.SmoothPixels = App.SettingsService.Settings.FontSmoothing;
        _rainwireDesk.ApplyLook(App.SettingsService.Settings.RainwireGraphicalWindows);
        // Needs the desk's Session and Layer, so the desk must be constructed first. DrainMessages
        // lets the drops poll desk messages on demand.
        _fileDrops = new RainwireFileDrops(
            _rainwireDesk.Session,
            _rainwireDesk.Layer,
            id => _trace.LayerFor(id),
            text => _terminalView?.ShowToast(text, 6),
            RunDropSend,
            RunDropReceive)
        {
            DrainMessages = _rainwireDesk.PollNow
        };
        // Module layers opened by the trace manager are announced to the file drops.
        _trace.LayerOpened += _fileDrops.ModuleLayerOpened;
        _fileDrops.AttachScene(_rainwireMenu);
        // Drops are accepted window-wide; the preview handlers see OS file drags before child
        // controls do.
        AllowDrop = true;
        PreviewDragEnter += OnOsFilesDragOver;
        PreviewDragOver += OnOsFilesDragOver;
        PreviewDragLeave += (_, _) => _fileDrops.DragLeft();
        PreviewDrop += OnOsFilesDrop;

        // Two handlers: the menu reset is queued, while the rest runs through Invoke, so the
        // raising thread waits for it.
        _terminalVm.DisconnectedEvent += () => Dispatcher.BeginInvoke(_rainwireMenu.Reset);
        _terminalVm.DisconnectedEvent += () => Dispatcher.Invoke(() =>
        {
            // Clears trace, desk, drops, notifier and board title, then ends the call stats with
            // the session's sent and resent byte counts.
            _trace.CloseAll();
            _rainwireDesk.Reset();
            _fileDrops.Reset();
            _boardNotifier.Reset();
            _boardTitle = string.Empty;
            SetAppTitle();
            var (callSent, callResent) = _terminalVm.ConnectionManager.LastSessionBytes;
            App.CallStatsService.EndCall(callSent, callResent);
            _terminalView?.StopAllTapPlus();
            _terminalView?.HideAllPics();
            var siteName = _activeConnection?.Name ?? "BBS";
            // The disconnect dialog is skipped while the session window is closing or linked; home
            // is shown in every case.
            if (!_sessionClosing && !IsLinked)
            {
                ShowDisconnectedDialog(siteName);
            }
            NavigateToHome();
        });

        _settingsVm.SaveRequested += () =>
        {
            var traceNow = App.SettingsService.Settings.TraceEnabled;
            NativeBridge.syncterm_trace_set_modules(TraceModules.Capabilities(traceNow));
            // Turning tracing off also disables the manager; turning it on only updates the native
            // modules.
            if (!traceNow)
            {
                _trace.Disable();
            }
            _terminalView?.TerminalCanvas.SetFontSmoothing(App.SettingsService.Settings.FontSmoothing);
            _rainwireDesk?.ApplySmoothing(App.SettingsService.Settings.FontSmoothing);
            _rainwireMenu.SmoothPixels = App.SettingsService.Settings.FontSmoothing;
            _rainwireDesk?.ApplyLook(App.SettingsService.Settings.RainwireGraphicalWindows);
            // Compares the menu check to the saved layout before ApplyDisplaySettings and
            // navigation run; when they differ the window is refit to the home view.
            var homeLayoutChanged = MenuSideBySideHome.IsChecked != App.SettingsService.Settings.HomeSideBySide;
            ApplyDisplaySettings();
            ApplyModemSettings();
            NavigateAfterSettings();
            if (homeLayoutChanged)
            {
                FitWindowToHome();
            }
        };
        _settingsVm.CrtSettingsRequested += ShowCrtOptions;
        _settingsVm.ScreensaverTestRequested += ShowScreensaver;
        _settingsVm.PhosphorPreviewRequested += mode => ApplyPhosphor(mode);
        _settingsVm.CancelRequested += () => NavigateAfterSettings();

        // Subscribed on App.ConnectionManager, the same instance passed to the terminal view
        // model.
        App.ConnectionManager.ZmodemDetected += OnZmodemDetected;

        MenuPhonebook.Click += (_, _) => NavigateToPhonebook();
        MenuImportPhonebook.Click += (_, _) => ImportPhonebook();
        MenuExportPhonebook.Click += (_, _) => ExportPhonebook();
        MenuDisconnect.Click += (_, _) => _terminalVm.DisconnectCommand.Execute(null);
        MenuSendLogin.Click += async (_, _) => await SendLoginSequence();
        MenuCopy.Click += (_, _) => CopyFromTerminal();
        MenuPaste.Click += (_, _) => _terminalVm.PasteCommand.Execute(null);
        MenuSelectAll.Click += (_, _) => SelectAllInTerminal();
        MenuSendFile.Click += (_, _) => ShowSendFileDialog();
        MenuReceiveFile.Click += (_, _) => ShowReceiveTransfer();
        MenuSendXmodem.Click += (_, _) => ShowXmodemSendDialog(36, "XMODEM");
        MenuSendXmodem128.Click += (_, _) => ShowXmodemSendDialog(1060, "XMODEM");
        MenuSendYmodem.Click += (_, _) => ShowXmodemSendDialog(40, "YMODEM");
        MenuRecvXmodem.Click += (_, _) => ShowXmodemReceive(36, "XMODEM");
        MenuRecvYmodem.Click += (_, _) => ShowXmodemReceive(40, "YMODEM");
        MenuRecvYmodemG.Click += (_, _) => ShowXmodemReceive(104, "YMODEM-G");
        // Toggles logging, then mirrors the result into the check mark; the PropertyChanged
        // handler keeps it in sync when logging changes elsewhere.
        MenuLogSession.Click += (_, _) =>
        {
            _terminalVm.ToggleLoggingCommand.Execute(null);
            MenuLogSession.IsChecked = _terminalVm.IsLogging;
        };
        _terminalVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TerminalViewModel.IsLogging))
            {
                MenuLogSession.IsChecked = _terminalVm.IsLogging;
            }
        };
        MenuSettings.Click += (_, _) => NavigateToSettings();
        MenuFullScreen.Click += (_, _) => ToggleFullScreen();
        MenuScrollback.Click += (_, _) => ToggleScrollback();
        MenuSnapshot.Click += (_, _) => CaptureBbsSnapshot();
        MenuSaveScreenshot.Click += (_, _) => SaveScreenshot();
        MenuHelp.Click += (_, _) => ShowHelp();
        MenuSshLog.Click += (_, _) => ShowSshDebugLog();
        MenuCrt.Click += (_, _) => ShowCrtOptions();

        // Check states are set before their Checked/Unchecked handlers are attached, so loading
        // settings doesn't write them back. The native ZMODEM flag is therefore pushed explicitly.
        MenuSideBySideHome.IsChecked = App.SettingsService.Settings.HomeSideBySide;
        MenuZmodem8k.IsChecked = App.SettingsService.Settings.Zmodem8k;
        NativeBridge.syncterm_zmodem_set_8k(MenuZmodem8k.IsChecked ? 1 : 0);
        MenuZmodem8k.Checked += (_, _) => SetZmodem8k(true);
        MenuZmodem8k.Unchecked += (_, _) => SetZmodem8k(false);
        MenuSideBySideHome.Checked += (_, _) => SetHomeSideBySide(true);
        MenuSideBySideHome.Unchecked += (_, _) => SetHomeSideBySide(false);
        MenuBootSequence.IsChecked = App.SettingsService.Settings.ShowBootSequence;
        MenuBootSequence.Checked += (_, _) => SetShowBootSequence(true);
        MenuBootSequence.Unchecked += (_, _) => SetShowBootSequence(false);

        MenuCommandLine.Click += (_, _) =>
        {
            if (ContentArea.Content == _homeView && ConfirmCommandLineMode())
            {
                ShowCommandLine(null, true);
            }
        };

        // One checkable item per rate, with the rate in Tag and a separator after the 0 entry. The
        // resource-reference style makes code-built items match the XAML menu theme.
        foreach (var bps in ModemSpeeds.Rates)
        {
            var item = new MenuItem
            {
                Header = ModemSpeeds.Label(bps),
                IsCheckable = true,
                Tag = bps
            };
            item.SetResourceReference(StyleProperty, typeof(MenuItem));
            // The foreach variable is fresh each iteration, so each item sets its own rate.
            item.Click += (_, _) => SetEmulatedBaud(bps);
            MenuModemSpeed.Items.Add(item);
            if (bps == 0)
            {
                var sep = new Separator();
                sep.SetResourceReference(StyleProperty, MenuItem.SeparatorStyleKey);
                MenuModemSpeed.Items.Add(sep);
            }
        }
        // Check marks are refreshed each time the submenu opens and once now.
        MenuModemSpeed.SubmenuOpened += (_, _) => UpdateModemSpeedMenu();
        UpdateModemSpeedMenu();
        MenuModemLights.IsChecked = App.SettingsService.Settings.ShowModemLights;
        MenuModemLights.Checked += (_, _) => SetShowModemLights(true);
        MenuModemLights.Unchecked += (_, _) => SetShowModemLights(false);
        foreach (var item in DiagModeItems())
        {
            // Tag must be a numeric string; anything else makes int.Parse throw on click.
            item.Click += (s, _) => SetDiagMode(int.Parse((string)((MenuItem)s).Tag));
        }
        RefreshDiagMenu();
        MenuMultiWindow.IsChecked = App.SettingsService.Settings.MultiWindow;
        MenuMultiWindow.Checked += (_, _) => SetMultiWindow(true);
        MenuMultiWindow.Unchecked += (_, _) => SetMultiWindow(false);
        MenuLinkedWindows.IsChecked = App.SettingsService.Settings.LinkedWindows;
        MenuLinkedWindows.Checked += (_, _) => SetLinkedWindows(true);
        MenuLinkedWindows.Unchecked += (_, _) => SetLinkedWindows(false);
        MenuKeyClicks.IsChecked = App.SettingsService.Settings.KeyClicksEnabled;
        MenuKeyClicks.Checked += (_, _) => SetKeyClicksEnabled(true);
        MenuKeyClicks.Unchecked += (_, _) => SetKeyClicksEnabled(false);
        MenuBossKey.Click += (_, _) => ToggleBossKey();
        MenuScreensaver.IsChecked = App.SettingsService.Settings.ScreensaverEnabled;
        MenuScreensaver.Checked += (_, _) => SetScreensaverEnabled(true);
        MenuScreensaver.Unchecked += (_, _) => SetScreensaverEnabled(false);
        StartIdleWatch();
        MenuPhosphorColor.Click += (_, _) => SetPhosphor("Color");
        MenuPhosphorGreen.Click += (_, _) => SetPhosphor("Green");
        MenuPhosphorAmber.Click += (_, _) => SetPhosphor("Amber");
        MenuPhosphorWhite.Click += (_, _) => SetPhosphor("White");
        UpdatePhosphorMenu();

        // Session windows skip the launcher's close signal. A launcher creates a manual-reset,
        // initially unsignaled named event keyed by its own process id, and refreshes from
        // sessions whenever it is activated.
        if (IsSession)
        {
            SetUpSessionWindow();
        }
        else
        {
            // The per-launcher close signal.
            _closeSessionsSignal = new EventWaitHandle(
                false, EventResetMode.ManualReset, CloseSessionsSignalName(Environment.ProcessId));
            Activated += (_, _) => RefreshFromSessions();
        }

        PreviewKeyDown += OnWindowPreviewKeyDown;
        PreviewKeyUp += OnWindowPreviewKeyUp;
        PreviewTextInput += (_, e) =>
        {
            // Typed text goes to the Rainwire menu while it is up over the terminal, and is
            // swallowed while the trace manager owns the keyboard.
            if (_rainwireMenu.IsUp && ContentArea.Content == _terminalView)
            {
                _rainwireMenu.HandleText(e.Text);
                e.Handled = true;
            }
            else if (_trace.OwnsKeyboard)
            {
                e.Handled = true;
            }
        };

        // Session windows take their start bounds from SessionStartBounds; the launcher uses the
        // saved bounds.
        var s0 = App.SettingsService.Settings;
        var sessionBounds = IsSession ? SessionStartBounds() : s0.WindowBounds;
        if (IsSession && App.SessionNoActivate)
        {
            ShowActivated = false;
        }
        bool startMaximized = !IsSession && s0.WindowMaximized;
        // Bounds count only with four values and positive width and height, e.g. [100,50,900,650]
        // passes while [100,50,100,650] gives null.
        RECT? savedBounds = (sessionBounds is { Length: 4 } sb && sb[2] > sb[0] && sb[3] > sb[1])
            ? new RECT { Left = sb[0], Top = sb[1], Right = sb[2], Bottom = sb[3] }
            : null;
        // Saved bounds win over a plain maximize; the maximized flag is passed on to
        // SetNormalBounds.
        if (savedBounds.HasValue)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        else if (startMaximized)
        {
            WindowState = WindowState.Maximized;
        }
        SourceInitialized += (_, _) =>
        {
            // The handle exists only from SourceInitialized on, so the message hook, bounds and
            // DWM attributes wait for it.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(WndProc);
            if (savedBounds is { } rect)
            {
                SetNormalBounds(rect, startMaximized);
            }
            // Ask DWM for a dark non-client area and a fixed caption color.
            if (source != null)
            {
                var dark = 1;
                DwmSetWindowAttribute(source.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
                // DWM takes COLORREF (0x00BBGGRR): this is #1A1A2E.
                var caption = 0x2E1A1A;
                DwmSetWindowAttribute(source.Handle, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
            }
        };
        // The session path returns here, skipping home navigation, the boot sequence and the
        // power-on animation. A diag mode passed at launch is switched on first.
        if (IsSession)
        {
            if (App.SessionDiagMode != 0)
            {
                SetDiagOn(true);
                SetDiagMode(App.SessionDiagMode);
                RefreshDiagMenu();
            }
            ContentRendered += OnSessionContentRendered;
            return;
        }
        else
        {
            NavigateToHome();
            // Home is sized to its content only when no valid saved bounds were restored.
            if (savedBounds == null)
            {
                FitWindowToHome();
            }
        }

        // Either the boot sequence runs, or content starts at zero scale and
        // OnPowerOnContentRendered expands it after the first render.
        if (App.SettingsService.Settings.ShowBootSequence)
        {
            ShowBootSequence();
        }
        else
        {
            // Start collapsed; ContentRendered pops it.
            ContentArea.RenderTransform = new ScaleTransform(0, 0);
            ContentRendered += OnPowerOnContentRendered;
        }
    }
}
