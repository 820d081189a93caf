using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Views;

/// <summary>The kind of message a message box carries.</summary>
public enum MsgBoxIcon
{
    Info,
}

public partial class MainWindow : Window, ICommandLineHost
{
    // ---- The command-line host -------------------------------------------

    public IReadOnlyList<SavedConnection> Boards => App.PhonebookService.Connections;

    public string VersionText => AppInfoText.Version;

    public bool CrtEnabled => App.SettingsService.Settings.Crt.Enabled;

    public void SetCrtEnabled(bool enabled)
    {
        App.SettingsService.Settings.Crt.Enabled = enabled;
        App.SettingsService.Save();
        ApplyCrtToTerminal();
        ApplyCrtToHome();
        ApplyConsoleEffect();
    }

    /// A board for a typed dial, not saved until the user says so.
    public SavedConnection? CreateConnection(string host, int port, ConnectionProtocol protocol, string username) =>
        new()
        {
            Name = host,
            Host = host,
            Port = port,
            Protocol = protocol,
            Username = username,
            ScreenMode = App.SettingsService.Settings.DefaultScreenMode,
        };

    /// Dials from the command line; the call comes back to it when it ends.
    public void ConnectTo(SavedConnection connection)
    {
        _returnToCommandLine = true;
        _commandLineSessionBoard = string.IsNullOrWhiteSpace(connection.Name) ? connection.Host : connection.Name;
        _commandLineSessionConnected = false;
        CloseCommandLine();
        OnConnectRequested(connection);
    }

    public void AddBoard(SavedConnection board)
    {
        App.PhonebookService.Add(board);
        _phonebookVm.Refresh();
        _homeVm.LoadQuickConnects();
    }

    public void RemoveBoard(SavedConnection board)
    {
        App.PhonebookService.Remove(board.Id);
        _phonebookVm.Refresh();
        _homeVm.LoadQuickConnects();
    }

    public SavedConnection? GetQuickConnect(int slot) => slot switch
    {
        1 => _homeVm.QuickConnect1,
        2 => _homeVm.QuickConnect2,
        3 => _homeVm.QuickConnect3,
        4 => _homeVm.QuickConnect4,
        _ => null,
    };

    public void SetQuickConnect(int slot, SavedConnection board) => _homeVm.SetQuickConnect(slot, board);

    // The console takes the keyboard back once the picker and the box are gone.
    async void ICommandLineHost.ExportPhonebook() { await ExportPhonebook(); _commandLine?.FocusInput(); }

    async void ICommandLineHost.ImportPhonebook() { await ImportPhonebook(); _commandLine?.FocusInput(); }

    /// The pseudo-BIOS script the boot screen and the console's "boot" type out.
    public IReadOnlyList<string> BootLines =>
    [
        $"TERMinator BIOS v{AppInfoText.Version}",
        "Memory Test: 640K OK",
        $"Modem: {ModemSpeeds.Label(App.SettingsService.Settings.EmulatedBaud)}",
        $"Phonebook: {App.PhonebookService.Connections.Count} boards",
        "",
    ];

    public int EmulatedBaud => App.SettingsService.Settings.EmulatedBaud;

    public void SetEmulatedBaud(int bps)
    {
        App.SettingsService.Settings.EmulatedBaud = bps;
        App.SettingsService.Save();
        NativeBridge.syncterm_set_emulated_bps(bps);
        UpdateModemSpeedMenu();
    }

    public void ShowMatrix() => ShowMatrixRain();

    public int TotalCalls => App.SettingsService.Settings.TotalCalls;

    public string Phosphor => App.SettingsService.Settings.Phosphor;

    public void SetPhosphor(string mode)
    {
        App.SettingsService.Settings.Phosphor = mode;
        App.SettingsService.Save();
        ApplyPhosphor(null);
        UpdatePhosphorMenu();
    }

    public void LoadGui()
    {
        CloseCommandLine();
        NavigateToHome();
        // Home lay under the console and doesn't load again, so it takes the keyboard here.
        _homeView?.Focus();
    }

    public void QuitApp() => Close();

    // ---- Title, boss key, phosphor ---------------------------------------

    private void SetAppTitle()
    {
        // A linked window with a board title names both; a session window names its board.
        _appTitle = App.SessionConnection is { } connection
            ? connection is { Linked: true } linked && _boardTitle.Length > 0
              && !string.IsNullOrWhiteSpace(linked.LinkBoard)
                ? $"{linked.LinkBoard} — {_boardTitle} - TERMinator"
                : (string.IsNullOrWhiteSpace(connection.Name) ? connection.Host : connection.Name) + " - TERMinator"
            : "TERMinator - BBS Terminal";
        // The boss screen owns the title while it is up.
        if (_bossOverlay == null)
            Title = _appTitle;
    }

    private void ToggleBossHide()
    {
        if (_bossOverlay != null)
        {
            FxOverlayHost.Children.Remove(_bossOverlay);
            _bossOverlay = null;
            App.BossKeyActive = false;
            Title = _appTitle;
            // The keyboard goes back to whatever owns it, the command line first.
            if (_commandLine != null && FxOverlayHost.Children.Contains(_commandLine))
                _commandLine.FocusInput();
            else if (_terminalView != null && ContentArea.Content == _terminalView)
                _terminalView.FocusTerminal();
        }
        else
        {
            _bossOverlay = new BossKeyOverlay();
            FxOverlayHost.Children.Add(_bossOverlay);
            App.BossKeyActive = true;
            Title = "Q3 Budget Forecast.xlsx - Excel";
        }
    }

    /// The tint of a phosphor mode; "Color" (or anything unknown) is none.
    private static Color? PhosphorTint(string? mode) => mode switch
    {
        "Green" => Color.Parse("#33FF66"),
        "Amber" => Color.Parse("#FFB000"),
        "White" => Color.Parse("#FFE8C8"),
        _ => null,
    };

    /// Tints the screen; null takes the saved mode, a name previews that mode.
    private void ApplyPhosphor(string? mode)
    {
        var tint = PhosphorTint(mode ?? App.SettingsService.Settings.Phosphor);
        // Home carries its own glass, so the content glass stays clear over it.
        bool home = _homeView != null && ContentArea.Content == _homeView;
        ContentPhosphorLayer.Configure(null, home ? null : tint);
        _homeView?.SetPhosphor(tint);
        _commandLine?.ApplyScreenEffect(App.SettingsService.Settings.Crt, tint);
    }

    private void UpdatePhosphorMenu()
    {
        var mode = App.SettingsService.Settings.Phosphor;
        MenuPhosphorColor.IsChecked = mode is not ("Green" or "Amber" or "White");
        MenuPhosphorGreen.IsChecked = mode == "Green";
        MenuPhosphorAmber.IsChecked = mode == "Amber";
        MenuPhosphorWhite.IsChecked = mode == "White";
    }

    private void ApplyConsoleEffect() =>
        _commandLine?.ApplyScreenEffect(App.SettingsService.Settings.Crt,
            PhosphorTint(App.SettingsService.Settings.Phosphor));

    // ---- Command line -----------------------------------------------------

    private void ShowCommandLine(string? notice, bool intro)
    {
        _commandLine ??= new CommandLineOverlay(this);
        if (!FxOverlayHost.Children.Contains(_commandLine))
            FxOverlayHost.Children.Add(_commandLine);
        if (intro)
            _commandLine.PlayBootIntro();
        else if (notice != null)
            _commandLine.WriteNotice(notice);
        _commandLine.FocusInput();
        ApplyConsoleEffect();
    }

    private void CloseCommandLine()
    {
        if (_commandLine != null)
            FxOverlayHost.Children.Remove(_commandLine);
    }

    private void EnterCommandLineFromGui() => ShowCommandLine(null, true);

    // ---- Layout and notifications ----------------------------------------

    /// Lays the Rainwire menu exactly over the terminal canvas.
    private void FitRainwireMenu()
    {
        var terminal = _terminalView != null && ContentArea.Content == _terminalView
            ? _terminalView.TerminalCanvas : null;
        if (terminal is not { IsEffectivelyVisible: true } || RainwireMenuHost.Bounds.Width <= 0
            || terminal.TransformToVisual(RainwireMenuHost) is not { } matrix)
        {
            _rainwireMenu.Margin = default;
            return;
        }
        var r = new Rect(terminal.Bounds.Size).TransformToAABB(matrix);
        // The canvas can reach past the host, so the margins are kept from going negative.
        _rainwireMenu.Margin = new Thickness(
            Math.Max(r.Left, 0), Math.Max(r.Top, 0),
            Math.Max(RainwireMenuHost.Bounds.Width - r.Right, 0),
            Math.Max(RainwireMenuHost.Bounds.Height - r.Bottom, 0));
    }

    private void BringSessionToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = _stateBeforeMinimize;
        Activate();
        // The boss screen keeps its decoy in place.
        if (_bossOverlay == null
            && App.ConnectionManager.State == ConnectionState.Connected
            && _terminalView != null && ContentArea.Content != _terminalView)
            NavigateToTerminal();
    }

    /// Notifications are pointless while the user is already looking at the terminal.
    private bool BoardNotificationSuppressed() =>
        App.BossKeyActive
        || (IsActive && WindowState != WindowState.Minimized
            && _terminalView != null && ContentArea.Content == _terminalView);

    private async Task PowerOffAndCloseAsync()
    {
        await CrtPower.PowerOffAsync(ContentHost, CrtPowerHost);
        Close();
    }

    // ---- Menu toggles -------------------------------------------------------

    private void UpdateModemSpeedMenu()
    {
        int bps = App.SettingsService.Settings.EmulatedBaud;
        foreach (var item in MenuModemSpeed.Items.OfType<MenuItem>())
            item.IsChecked = item.Tag is int i && i == bps;
    }

    private void ApplyDisplaySettings()
    {
        var settings = App.SettingsService.Settings;
        MenuBootSequence.IsChecked = settings.ShowBootSequence;
        MenuScreensaver.IsChecked = settings.ScreensaverEnabled;
        MenuSideBySideHome.IsChecked = settings.HomeSideBySide;
        ApplyPhosphor(null);
        UpdatePhosphorMenu();
    }

    private void ApplyModemSettings()
    {
        var settings = App.SettingsService.Settings;
        NativeBridge.syncterm_set_emulated_bps(settings.EmulatedBaud);
        UpdateModemSpeedMenu();
        MenuModemLights.IsChecked = settings.ShowModemLights;
        MenuKeyClicks.IsChecked = settings.KeyClicksEnabled;
        _terminalView?.ApplyModemLightsSetting();
        if (settings.KeyClicksEnabled) App.KeyClickService.WarmUp();
    }

    private void SetHomeSideBySide(bool on)
    {
        App.SettingsService.Update(s => s.HomeSideBySide = on);
        _homeView?.SetSideBySide(on);
        // The window takes the shape of the new layout once it is laid out, not the old one's.
        if (_homeView != null && ContentArea.Content == _homeView)
        {
            _homeView.UpdateLayout();
            FitWindowToHome();
        }
        else
            _fitHomeOnReturn = true;
    }

    private void SetKeyClicksEnabled(bool on)
    {
        App.SettingsService.Update(s => s.KeyClicksEnabled = on);
        if (on) App.KeyClickService.WarmUp();
    }

    private void SetScreensaverEnabled(bool on) => App.SettingsService.Update(s => s.ScreensaverEnabled = on);

    private void SetShowBootSequence(bool on) => App.SettingsService.Update(s => s.ShowBootSequence = on);

    private void SetShowModemLights(bool on)
    {
        App.SettingsService.Update(s => s.ShowModemLights = on);
        _terminalView?.ApplyModemLightsSetting();
    }

    private void SetZmodem8k(bool on)
    {
        App.SettingsService.Update(s => s.Zmodem8k = on);
        NativeBridge.syncterm_zmodem_set_8k(on ? 1 : 0);
    }

    // ---- Key previews --------------------------------------------------------

    private void OnWindowPreviewKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
            _altEnterHeld = false;
        // The release of the boss chord ends its latch, and is itself swallowed.
        if (_bossKeyHeld is { } held && e.Key == held)
        {
            _bossKeyHeld = null;
            _swallowBossText = false;
            e.Handled = true;
            return;
        }
        if (_bossOverlay != null)
        {
            e.Handled = true;
            return;
        }
        if (_trace.OwnsKeyboard)
        {
            _trace.HandleKey(e, false);
            e.Handled = true;
        }
    }

    private void OnWindowPreviewTextInput(object? sender, TextInputEventArgs e)
    {
        // The boss chord's own text never reaches a focused control; the trace caption's text
        // passes on to it.
        if (_swallowBossText || _bossOverlay != null)
            e.Handled = true;
        // Typed text goes to the Rainwire menu while it is up over the terminal.
        else if (_rainwireMenu.IsUp && ContentArea.Content == _terminalView)
        {
            _rainwireMenu.HandleText(e.Text);
            e.Handled = true;
        }
    }

    // ---- Boot screen, screensaver, idle watch ---------------------------------

    private void ShowBootSequence()
    {
        var overlay = new BootSequenceOverlay(BootLines);
        _bootOverlay = overlay;
        overlay.CommandLineRequested += (_, _) =>
        {
            // "C" ends the intro without Finished; the boot screen goes before the command line.
            FxOverlayHost.Children.Remove(overlay);
            _bootOverlay = null;
            ShowCommandLine(null, true);
        };
        overlay.Finished += (_, _) => _bootOverlay = null;
        ShowFxOverlay(overlay, handler => overlay.Finished += handler);
    }

    private void ShowScreensaver()
    {
        // Only one effect at a time.
        if (FxOverlayHost.Children.OfType<ScreensaverOverlay>().Any())
            return;

        var files = Directory.EnumerateFiles(SnapshotService.GetSnapshotsDir(), "*.png").Order().ToList();
        var signature = string.Join("|", files);
        if (_saverSlides == null || signature != _saverSlidesSignature)
        {
            _saverSlides?.ForEach(s => s.Image.Dispose());
            _saverSlides = new List<(string File, Bitmap Image)>();
            foreach (var file in files)
            {
                try { _saverSlides.Add((file, new Bitmap(file))); }
                catch { /* unreadable snapshot - left out */ }
            }
            _saverSlidesSignature = signature;
        }

        // Each slide is captioned with the board whose snapshot it is.
        var slides = _saverSlides.Select(s => (
            App.PhonebookService.Connections.FirstOrDefault(c => c.SnapshotPath == s.File)?.Name
                ?? Path.GetFileNameWithoutExtension(s.File),
            s.Image));
        var saver = new ScreensaverOverlay(slides);
        ShowFxOverlay(saver, handler => saver.Finished += handler);
    }

    private void StartIdleWatch()
    {
        AddHandler(KeyDownEvent, OnAnyInput, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, OnAnyInput, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, OnAnyInput, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _idleTimer.Tick += (_, _) =>
        {
            // Never over another effect or the command line, nor while a board is on screen.
            if (!App.SettingsService.Settings.ScreensaverEnabled || FxOverlayHost.Children.Count > 0
                || _terminalVm.IsConnected || DateTime.UtcNow - _lastInputUtc <= ScreensaverIdleTime)
                return;
            ShowScreensaver();
        };
        _idleTimer.Start();
        Closed += (_, _) => _idleTimer.Stop();
    }

    private System.Threading.Tasks.Task ShowMessageBox(string title, string message, MsgBoxIcon icon) =>
        ShowMessageBox(title, message, 0);
}
