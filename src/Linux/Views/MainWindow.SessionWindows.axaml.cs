using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    private async System.Threading.Tasks.Task ShowMessageBox(string title, string message, int autoCloseSeconds = 0)
    {
        var msgBox = new Window { Title = title, Width = 400, Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC")) };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16) });

        var okButton = new Button { Content = "OK", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        okButton.Click += (_, _) => msgBox.Close();
        // Focus goes to OK once the box is open, so Enter and Escape act on it at once.
        msgBox.Opened += (_, _) => { msgBox.Activate(); okButton.Focus(); };

        // "Closing in Ns" under the MESSAGE, not the title bar where nobody was looking.
        DispatcherTimer? timer = null;
        if (autoCloseSeconds > 0)
        {
            var secondsLeft = autoCloseSeconds;
            var countdown = new TextBlock
            {
                Text = $"Closing in {secondsLeft}s",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#FF888899")),
                Margin = new Thickness(0, -8, 0, 12),
            };
            panel.Children.Add(countdown);

            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                // With 5 seconds, ticks show 4 down to 1, and the fifth tick closes the box.
                secondsLeft--;
                if (secondsLeft <= 0)
                {
                    timer.Stop();
                    msgBox.Close();
                    return;
                }
                countdown.Text = $"Closing in {secondsLeft}s";
            };
            // OK and Escape close the box too, so the countdown stops on any close.
            msgBox.Closed += (_, _) => timer.Stop();

            // Extra height makes room for the countdown line.
            msgBox.Height += 20;
        }

        panel.Children.Add(okButton);
        msgBox.Content = panel;
        // Started after the content is set, so the first tick updates a countdown that is already
        // shown.
        timer?.Start();

        msgBox.KeyDown += (_, e) =>
        {
            // Enter closes too, matching the default OK button even when focus has moved.
            if (e.Key is Avalonia.Input.Key.Escape or Avalonia.Input.Key.Enter)
                msgBox.Close();
        };

        await msgBox.ShowDialog(this);
    }

    // ---- Windows, not tabs ---------------------------------------------

    private Process? LaunchSession(SavedConnection connection, int[]? startBounds = null,
        bool activate = true)
    {
        // Exited children are pruned first so the cascade offset counts only live windows.
        _sessions.RemoveAll(p => p.HasExited);

        // The connection rides as JSON rather than an id, so the child needs no
        // phonebook lookup.
        var json = System.Text.Json.JsonSerializer.Serialize(connection);
        // Base64 keeps the JSON a single argument with no quoting or whitespace trouble.
        var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));

        try
        {
            var startInfo = SessionStartInfo();
            startInfo.ArgumentList.Add("--session");
            startInfo.ArgumentList.Add(encoded);
            startInfo.ArgumentList.Add("--parent");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            // Explicit bounds are used only when there are exactly four values: left, top, right,
            // bottom.
            if (startBounds != null && startBounds.Length == 4)
            {
                var bounds = startBounds;
                startInfo.ArgumentList.Add("--cascade");
                startInfo.ArgumentList.Add($"{bounds[0]},{bounds[1]},{bounds[2]},{bounds[3]}");
            }
            else if (startBounds == null && GetNormalBounds() is { } normal)
            {
                var rect = ToScreenRect(normal);
                // The stagger grows with each live tracked session. With two already open, the new
                // window is offset 96 pixels right and down.
                var offset = 32 * (_sessions.Count + 1);
                startInfo.ArgumentList.Add("--cascade");
                startInfo.ArgumentList.Add($"{rect[0] + offset},{rect[1] + offset},{rect[2] + offset},{rect[3] + offset}");
            }
            if (!activate)
            {
                startInfo.ArgumentList.Add("--focus");
                startInfo.ArgumentList.Add("0");
            }

            var process = Process.Start(startInfo);
            // Only windows opened without explicit bounds are tracked. These are the ones the
            // close prompt counts and the cascade offsets from.
            if (process != null && startBounds == null) _sessions.Add(process);
            return process;
        }
        catch (Exception ex)
        {
            // Not awaited, so a failed start returns null straight away while the message stays
            // up.
            _ = ShowMessageBox("TERMinator", $"Couldn't open a window for {connection.Name}:\n\n{ex.Message}");
            return null;
        }
    }

    // ---- Linked windows -------------------------------------------------

    private static bool IsLinked => App.SessionConnection?.Linked == true;

    /// Signal file the linked parent raises this window through.
    private static string RaiseSignalPath(int pid) =>
        Path.Combine(Path.GetTempPath(), $"TERMinator-Raise-{pid}");

    /// The last moment the user touched the BBS board - the gesture that opens a linked window.
    private long _boardGestureAt;

    private void StampBoardGesture()
    {
        // Only input to a connected terminal that is on screen counts as a board gesture.
        if (_terminalView != null && ReferenceEquals(ContentArea.Content, _terminalView)
            && _terminalVm.IsConnected)
            _boardGestureAt = Environment.TickCount64;
    }

    private static void SetLinkedWindows(bool on)
    {
        // Saving is skipped when nothing changed.
        if (App.SettingsService.Settings.LinkedWindows == on) return;

        App.SettingsService.Settings.LinkedWindows = on;
        App.SettingsService.Save();
    }

    /// Open (or leave alone, if already open) the window named by a signal from the
    /// BBS, ONLY while Linked windows is on AND behind a gesture. The settings
    /// are re-read first - the window's own settings are loaded once at startup.
    private void OpenLinkedWindow(OscExtras.LinkRequest request)
    {
        var kind = request.Kind;
        var token = request.Token;
        var title = request.Title;

        // Only a top-level window opens linked windows. A linked window's own frames never do, and
        // neither does a request with no kind or a token that isn't a link token.
        if (IsLinked || kind.Length == 0 || !OscExtras.IsLinkToken(token)) return;

        if (!_terminalVm.IsConnected || _activeConnection is not { } active) return;

        // Linked windows may have been turned off in another window since this one loaded its
        // settings, so the file is re-read before the check.
        App.SettingsService.ReloadIfChanged();
        if (!_terminalVm.ConnectionManager.LinkedWindowsOn
            || !App.SettingsService.Settings.LinkedWindows) return;

        // One board gesture is ONE frame. Consume it, act on it only within the
        // gesture window, and never again for this gesture.
        var gesture = _boardGestureAt;
        _boardGestureAt = 0;
        // The gesture is taken and zeroed before this check, so a frame that arrives too late
        // still uses it up. Zero means no gesture, and a stamp older than LinkGestureWindowMs is
        // ignored.
        if (gesture == 0 || Environment.TickCount64 - gesture > LinkGestureWindowMs)
            return;

        // One window per kind. A live one is left as it is; one whose process has exited is
        // dropped so it can be opened again.
        if (_linkedWindows.TryGetValue(kind, out var existing))
        {
            if (!existing.HasExited) return;
            _linkedWindows.Remove(kind);
        }

        var board = string.IsNullOrWhiteSpace(active.Name) ? active.Host : active.Name;
        var connection = new SavedConnection
        {
            // Fixed per kind: a reconnect reuses the window it already has.
            Id = $"{active.Id}-{kind}",
            Name = $"{board} — {(title.Length > 0 ? title : kind.ToUpperInvariant())}",
            Host = active.Host,
            Port = active.Port,
            Protocol = active.Protocol,
            SaveCredentials = false,
            FontName = active.FontName,
            // What the frame asks for overrides, else what the board is in -
            // so a plain request lands at the board's size.
            ScreenMode = LinkedScreenMode(active.ScreenMode,
                request.Int("cols"), request.Int("rows")),
            ShowStatusBar = active.ShowStatusBar,
            Linked = true,
            LinkToken = token,
            LinkBoard = board,
        };

        // Opened beside the window that said so, staggered by how many are
        // already open. The frame may chart WHERE each window goes.
        var parentMode = ConnectionManager.GetScreenModeDimensions(active.ScreenMode).Item1;
        // The width ratio uses columns only. For example, a 132-column child beside an 80-column
        // parent opens 1.65 times as wide.
        var openedMode = ConnectionManager.GetScreenModeDimensions(connection.ScreenMode).Item1;

        request.Args.TryGetValue("place", out var place);
        // Focus is taken unless the frame says exactly focus=0.
        var focus = !request.Args.TryGetValue("focus", out var focusArg) || focusArg != "0";

        // When the parent's bounds are unknown, LinkedStartBounds gives null and this passes an
        // empty array. LaunchSession then adds no --cascade and, since startBounds isn't null,
        // doesn't track the child in _sessions. That keeps linked children out of the close
        // prompt's count.
        var process = LaunchSession(connection,
            LinkedStartBounds(OpenLinkedCount(), place, openedMode / (double)parentMode)
            ?? Array.Empty<int>(), focus);
        // Stored per kind only when the start succeeded. On failure LaunchSession has already
        // shown its own message.
        if (process != null) _linkedWindows[kind] = process;
    }

    /// Which screen mode a linked window opens in. With no override the
    /// window matches the BBS's; an override wins, but we never offer a mode
    /// narrower than what was asked for.
    private static int LinkedScreenMode(int parentMode, int? cols, int? rows)
    {
        // With neither cols nor rows given, the parent's mode is reused as it is. With only one
        // given, the other comes from the parent.
        if (cols == null && rows == null) return parentMode;

        var (parentCols, parentRows) = ConnectionManager.GetScreenModeDimensions(parentMode);

        // Columns are clamped to 20–255 and rows to 5–100 before the search.
        var reqCols = Math.Clamp(cols ?? parentCols, 20, 255);
        var reqRows = Math.Clamp(rows ?? parentRows, 5, 100);

        // If no mode is big enough for the clamped request, mode 8 is the result.
        var best = 8;
        var bestArea = int.MaxValue;
        foreach (var mode in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 })
        {
            var (mCols, mRows) = ConnectionManager.GetScreenModeDimensions(mode);
            if (mCols < reqCols || mRows < reqRows) continue;
            // Among the modes that fit, the smallest area wins. On a tie, the lower mode number
            // stays.
            if (mCols * mRows >= bestArea) continue;
            best = mode;
            bestArea = mCols * mRows;
        }
        return best;
    }

    private void RaiseLinkedWindow(string kind)
    {
        if (!_linkedWindows.TryGetValue(kind, out var process)) return;

        try
        {
            if (process.HasExited)
            {
                _linkedWindows.Remove(kind);
                return;
            }

            // Signalled to that one process rather than poked globally: raising
            // the WRONG board's window is the very cross-talk to avoid.
            File.WriteAllText(RaiseSignalPath(process.Id), string.Empty);
        }
        catch { /* window gone, or a racing owner cleared it between the two reads */ }
    }

    private int OpenLinkedCount()
    {
        var open = 0;
        foreach (var process in _linkedWindows.Values)
            try { if (!process.HasExited) open++; } catch { }
        return open;
    }

    /// Start bounds for a new linked window, beside this one - or, when the
    /// frame asks, to the LEFT, BELOW or ABOVE it. An unknown place falls back
    /// to right of here rather than placing the window somewhere odd.
    private int[] LinkedStartBounds(int open, string? place = null, double widthScale = 1.0)
    {
        // null! stands for unknown parent bounds. The caller turns it into an empty array.
        if (GetNormalBounds() is not { } normal) return null!;

        var rect = ToScreenRect(normal);
        // Clamped below, so generous.
        var width = (int)Math.Round((rect[2] - rect[0]) * Math.Clamp(widthScale, 0.25, 4.0));
        var height = rect[3] - rect[1];
        var offset = 32 * open;

        // An offset of 32 times the open count staggers each further window. "left" and "above"
        // subtract the new window's own size so it ends up flush against the parent.
        var (x, y) = place switch
        {
            "left" => (rect[0] - width - offset, rect[1] + offset),
            "below" => (rect[0] + offset, rect[3] + offset),
            "above" => (rect[0] + offset, rect[1] - height - offset),
            _ => (rect[2] + offset, rect[1] + offset),
        };

        // ...but kept on the working area of the screen the PARENT is on.
        var screen = default(Avalonia.PixelRect?);
        // The screen is looked up from the parent's top-left corner, falling back to the primary
        // screen.
        try { screen = (Screens.ScreenFromPoint(normal.Position) ?? Screens.Primary)?.WorkingArea; }
        catch { /* no screen info - the bounds stand unclamped */ }

        if (screen is { } area)
        {
            // Pulled back inside the work area. For example, x = 1900 with width 800 on a
            // 1920-wide area becomes 1120. The left and top edges win if the window is larger than
            // the area.
            var fittedX = Math.Max(area.X, Math.Min(x, area.Right - width));
            var fittedY = Math.Max(area.Y, Math.Min(y, area.Bottom - height));
            return [fittedX, fittedY, fittedX + width, fittedY + height];
        }

        return [x, y, x + width, y + height];
    }

    /// How a new TERMinator child should be started - the AppImage itself under
    /// an AppImage (its own process path is the throwaway squashfs mount),
    /// otherwise this same executable.
    private static ProcessStartInfo SessionStartInfo()
    {
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        // A stale APPIMAGE pointing at a missing file falls through to the normal path.
        if (!string.IsNullOrEmpty(appImage) && File.Exists(appImage))
            return new ProcessStartInfo(appImage) { UseShellExecute = false };

        // Running under `dotnet TERMinator.dll`, the process path is dotnet itself -
        // relaunching that with no arguments just prints its help screen.
        var self = Environment.ProcessPath
                   ?? Path.Combine(AppContext.BaseDirectory, "TERMinator");
        var startInfo = new ProcessStartInfo(self) { UseShellExecute = false };
        // Under the dotnet host, the app's own assembly must be the first argument, ahead of
        // --session.
        if (Path.GetFileNameWithoutExtension(self) == "dotnet")
            startInfo.ArgumentList.Add(typeof(App).Assembly.Location);
        return startInfo;
    }

    private async System.Threading.Tasks.Task<bool> ConfirmCloseSessions(int count)
    {
        var closeAll = false;

        var dialog = new Window
        {
            Title = "Close TERMinator",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC")),
        };

        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 20) };
        panel.Children.Add(new TextBlock
        {
            Text = count == 1 ? "1 BBS window is still open" : $"{count} BBS windows are still open",
            Foreground = new SolidColorBrush(Color.Parse("#FFFFAA00")),
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = count == 1
                ? "Closing TERMinator hangs up that call too."
                : "Closing TERMinator hangs up every one of those calls.",
            Foreground = new SolidColorBrush(Color.Parse("#FF888899")),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 18),
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var closeAllButton = new Button { Content = "CLOSE ALL", Margin = new Thickness(0, 0, 10, 0), IsDefault = true };
        closeAllButton.Classes.Add("amber");
        closeAllButton.Click += (_, _) => { closeAll = true; dialog.Close(); };

        var cancelButton = new Button { Content = "CANCEL", IsCancel = true };
        cancelButton.Click += (_, _) => dialog.Close();

        buttons.Children.Add(closeAllButton);
        buttons.Children.Add(cancelButton);
        panel.Children.Add(buttons);

        dialog.Content = panel;
        dialog.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) dialog.Close(); };

        await dialog.ShowDialog(this);
        return closeAll;
    }

    private async System.Threading.Tasks.Task ConfirmThenCloseAsync(int count)
    {
        // Cancel, Escape or closing the dialog leaves closeAll false, so nothing happens.
        if (!await ConfirmCloseSessions(count)) return;

        // Set before Close so OnClosing goes on without asking a second time.
        _sessionsConfirmed = true;
        // Children are signalled before this window closes. They poll the file and close
        // themselves.
        SignalSessionsToClose();
        Close();
    }

    /// Tell the session windows, by file, that the parent is closing.
    private static void SignalSessionsToClose()
    {
        try { File.WriteAllText(CloseSessionsSignalPath(Environment.ProcessId), string.Empty); }
        catch (Exception ex) { Console.Error.WriteLine($"[MainWindow] Couldn't signal the BBS windows to close: {ex.Message}"); }
    }

    /// A parent killed at the worst moment leaves its signal behind; the next one doesn't inherit it.
    private static void ClearCloseSessionsSignal()
    {
        try
        {
            // This parent's own signal is cleared first, so children from a new run aren't closed
            // by a leftover file under the same pid.
            File.Delete(CloseSessionsSignalPath(Environment.ProcessId));

            // A parent that died uncleanly leaves ITS signal behind for whatever
            // pid is next to inherit - anything over a minute old is stale.
            foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), "TERMinator-CloseSessions-*"))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromMinutes(1))
                    File.Delete(file);
        }
        catch { /* tmp unreadable or the file raced away - nothing to clear */ }
    }

    /// Normal bounds as a screen rectangle in pixels: left, top, right, bottom.
    private int[] ToScreenRect(NormalBounds bounds)
    {
        double scale = 1;
        // Position is already in pixels, but Width and Height are in device-independent units. At
        // 1.5 scaling, a 640-wide window spans 960 pixels.
        try { scale = Screens.ScreenFromPoint(bounds.Position)?.Scaling ?? DesktopScaling; }
        catch { /* no screen info - the scale stays 1 */ }
        // A zero or negative scale would collapse the rectangle, so 1 is used instead.
        if (scale <= 0) scale = 1;
        return
        [
            bounds.Position.X,
            bounds.Position.Y,
            bounds.Position.X + (int)Math.Round(bounds.Width * scale),
            bounds.Position.Y + (int)Math.Round(bounds.Height * scale),
        ];
    }

    /// Bounds for this session window: where it last was, else the cascade the parent gave it.
    private int[] SessionStartBounds()
    {
        var connection = App.SessionConnection;
        // Saved bounds win only if there are four values. Otherwise the cascade from the command
        // line is used.
        return App.SettingsService.Settings.SessionWindowBounds.TryGetValue(connection.Id, out var saved)
               && saved is { Length: 4 }
            ? saved
            : App.SessionCascade;
    }

    // ---- Session-window setup --------------------------------------------

    /// Everything about this window that belongs to its set: no phonebook, no set switching.
    private void SetUpSessionWindow()
    {
        foreach (var menuItem in (MenuItem[])
                 [MenuPhonebook, MenuImportPhonebook, MenuExportPhonebook, MenuCommandLine,
                     MenuSideBySideHome, MenuBootSequence, MenuScreensaver, MenuMultiWindow, MenuCheckUpdates])
            menuItem.IsVisible = false;

        // Between linked windows the dialing and the manuals have no audience.
        if (IsLinked)
        {
            MenuSendLogin.IsVisible = false;
            MenuSnapshot.IsVisible = false;

            var linkId = App.SessionConnection.Id;
            MenuAlwaysOnTop.IsVisible = true;
            MenuAlwaysOnTop.IsChecked = Topmost =
                App.SettingsService.Settings.LinkedWindowsOnTop.Contains(linkId);
            MenuAlwaysOnTop.PropertyChanged += (_, e) =>
            {
                if (e.Property == MenuItem.IsCheckedProperty)
                    SetLinkedOnTop(linkId, MenuAlwaysOnTop.IsChecked);
            };

            // "Window" → "Show <board>" raising a window that may have been
            // opened (or left) behind another.
            var raiseSignal = RaiseSignalPath(Environment.ProcessId);
            // A signal left from an earlier run with this pid is deleted so the window doesn't
            // jump forward at startup.
            try { File.Delete(raiseSignal); } catch { }
            _raiseSignalWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _raiseSignalWatch.Tick += (_, _) =>
            {
                if (!File.Exists(raiseSignal)) return;
                // The file is deleted before raising so that one signal raises the window once.
                try { File.Delete(raiseSignal); } catch { }
                BringSessionToFront();
            };
            _raiseSignalWatch.Start();
            Closed += (_, _) =>
            {
                _raiseSignalWatch.Stop();
                try { File.Delete(raiseSignal); } catch { }
            };
        }

        // A window started with no parent pid has nothing to watch for a close signal.
        if (App.ParentProcessId <= 0) return;

        var signal = CloseSessionsSignalPath(App.ParentProcessId);

        _closeSignalWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _closeSignalWatch.Tick += (_, _) =>
        {
            if (!File.Exists(signal)) return;

            // The timer is stopped first so a later tick can't call Close again while it is
            // already closing.
            _closeSignalWatch.Stop();
            _sessionClosing = true;
            Close();
        };
        _closeSignalWatch.Start();
    }

    /// "Always on top" for a linked window, remembered against its id.
    private void SetLinkedOnTop(string id, bool on)
    {
        Topmost = on;
        App.SettingsService.Update(s =>
        {
            if (on) s.LinkedWindowsOnTop.Add(id);
            else s.LinkedWindowsOnTop.Remove(id);
        });
    }

    private static void SetMultiWindow(bool on)
    {
        if (App.SettingsService.Settings.MultiWindow == on)
            return;

        App.SettingsService.Settings.MultiWindow = on;
        App.SettingsService.Save();
    }

    /// Close this window once, through the dispatcher.
    private void CloseSession()
    {
        if (_sessionClosing) return;

        _sessionClosing = true;
        // Posting lets the current handler finish before the window closes. The flag stops repeat
        // posts.
        Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }

    /// Another window changed the settings or the phonebook: show it now.
    private void RefreshFromSessions()
    {
        App.SettingsService.ReloadIfChanged();

        // The phonebook views are rebuilt only when the phonebook file actually changed.
        if (!App.PhonebookService.ReloadIfChanged())
            return;

        _phonebookVm.Refresh();
        _homeVm.LoadQuickConnects();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Open session windows get a question first, naming what closing
        // will hang up.
        if (!IsSession && !_sessionsConfirmed)
        {
            // Only the main window asks. Children that have already exited don't count toward the
            // prompt.
            _sessions.RemoveAll(p => p.HasExited);
            if (_sessions.Count > 0)
            {
                // The close is cancelled and retried from ConfirmThenCloseAsync once the user
                // agrees.
                e.Cancel = true;
                _ = ConfirmThenCloseAsync(_sessions.Count);
                return;
            }
        }

        // The power-off, once - after the question above, so cancelling costs nothing.
        if (!_poweredOffForClose && IsVisible && WindowState != WindowState.Minimized)
        {
            e.Cancel = true;
            _poweredOffForClose = true;
            _ = PowerOffAndCloseAsync();
            return;
        }

        _sessionClosing = true;

        // A session window has no main-window settings to record; its seat is saved
        // against its connection.
        if (IsSession)
        {
            _closeSignalWatch?.Stop();

            // Where this window was, for the next time it opens.
            if (GetNormalBounds() is { } normal
                && App.SessionConnection is { } connection)
            {
                var rect = ToScreenRect(normal);
                // Saved under the connection id. A reconnect under the same id, such as a linked
                // window of the same kind, reopens here.
                App.SettingsService.Update(s => s.SessionWindowBounds[connection.Id] = rect);
            }

            // The disconnect happens before base.OnClosing, while the terminal is still alive.
            if (_terminalVm.IsConnected) _terminalVm.DisconnectCommand.Execute(null);
            base.OnClosing(e);

            // A native connect still in progress can't be torn down cleanly - exit the process.
            if (App.ConnectionManager.NativeConnectInProgress)
                Environment.Exit(0);

            return;
        }
        var settings = App.SettingsService.Settings;

        // In full screen the current size is the screen's, so the size from before F11 is kept
        // instead.
        if (_isFullScreen)
        {
            // Normal state is remembered from before F11; LOCATION is still current.
            settings.WindowMaximized = _savedWindowState == WindowState.Maximized;
            settings.WindowWidth = _savedWidth;
            settings.WindowHeight = _savedHeight;
        }
        else
        {
            settings.WindowMaximized = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                // Remember the size so the next window opens at the same scale.
                settings.WindowWidth = Width;
                settings.WindowHeight = Height;
            }
        }

        // Pre-connect bounds win over the current ones when present.
        if ((_preConnectBounds ?? GetNormalBounds()) is { } normalBounds)
        {
            settings.WindowBounds = ToScreenRect(normalBounds);
            // Keep the sizing keys coherent with the saved bounds.
            settings.WindowWidth = normalBounds.Width;
            settings.WindowHeight = normalBounds.Height;
        }

        App.SettingsService.Save();

        if (_terminalVm.IsConnected) _terminalVm.DisconnectCommand.Execute(null);
        base.OnClosing(e);
    }

    // --- CRT effects ------------------------------------------------------
    //
    // One window, opened from the Settings screen and kept open across
    // navigation; every change applies to the terminal, the home screen and
    // the console effect alike.

    private void ShowCrtOptions()
    {
        // Only one CRT window exists. A second request brings the first one forward.
        if (_crtOptionsWindow is not null)
        {
            _crtOptionsWindow.Activate();
            return;
        }

        var crt = App.SettingsService.Settings.Crt;

        var dialog = new CrtSettingsWindow(crt, live =>
        {
            // Each live change is copied into the settings object before the apply calls, which
            // read from it.
            crt.CopyFrom(live);
            ApplyCrtToTerminal();
            ApplyCrtToHome();
            ApplyConsoleEffect();
        });

        dialog.Closed += (_, _) =>
        {
            _crtOptionsWindow = null;
            // Settings are written to disk only on close, not on every slider move.
            App.SettingsService.Save();
        };

        _crtOptionsWindow = dialog;
        dialog.Show(this);
    }

    private void ApplyCrtToTerminal()
    {
        try
        {
            _terminalView?.ApplyCrtSettings(App.SettingsService.Settings.Crt);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"CRT effect could not be applied: {ex}");
            // A failed apply turns the effect off rather than leaving the view half set up.
            _terminalView?.DisableCrtEffect();
        }
    }

    private void ApplyCrtToHome()
    {
        try
        {
            _homeView?.ApplyCrtSettings(App.SettingsService.Settings.Crt);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"CRT effect could not be applied to the home screen: {ex}");
            _homeView?.DisableCrtEffect();
        }
    }
}
