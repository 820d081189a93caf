/*
 * Runs the window-level behaviour of a TERMinator window, which may be the main roster window, a
 * session window that owns one connection in its own process, or a linked child window a board
 * asked for. LaunchSession starts session windows as new processes and passes the connection as
 * base64 JSON on the command line. Named event handles let a parent raise or close those processes
 * from outside. OnWindowPreviewKeyDown routes keys in a fixed priority: the rainwire menu, then
 * trace playback, the boss screen, full-window effects, and last the shortcuts. Most setting
 * toggles write through App.SettingsService, and menu check marks are refreshed from the stored
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TERMinator.Windows.Services;
using TERMinator.Windows.Models;
using TERMinator.Windows.Controls;

namespace TERMinator.Windows.Views
{
    public partial class MainWindow : Window, TERMinator.Windows.Controls.ICommandLineHost
    {
        // running inside a linked window
        private static bool IsLinked => App.SessionConnection?.Linked ?? false;

        // the raise signal, scoped by pid so several linked windows don't wake each other
        private static string RaiseSignalName(int pid) => $"Local\\TERMinator-Raise-{pid}";

        private void SetAppTitle()
        {
            // Picks one of three titles. A linked window with both a board title and a link board
            // reads "link board — board title - TERMinator". Any other session uses the connection
            // name, or the host when the name is blank. The main window has no session connection
            // and gets the fixed product title.
            _appTitle = App.SessionConnection is { } connection
                ? connection is { Linked: true } linked && _boardTitle.Length > 0
                      && !string.IsNullOrWhiteSpace(linked.LinkBoard)
                    ? $"{linked.LinkBoard} — {_boardTitle} - TERMinator"
                    : (string.IsNullOrWhiteSpace(connection.Name) ? connection.Host : connection.Name)
                      + " - TERMinator"
                : "TERMinator - BBS Terminal - v1.1.7";
            // _appTitle is always stored, so ToggleBossKey can put the real title back when the
            // decoy comes down.
            if (_bossOverlay == null)
                Title = _appTitle; // boss key owns the title while it's up
        }

        private void BringSessionToFront()
        {
            // A minimized window is passed to the native ShowWindow call through its handle before
            // Activate runs.
            if (WindowState == WindowState.Minimized)
                ShowWindow(new WindowInteropHelper(this).Handle, 9);
            Activate();
            // Navigates only when connected and some other view is showing. While the boss screen
            // is up nothing changes underneath it.
            if (_bossOverlay == null
                && App.ConnectionManager.State == ConnectionState.Connected
                && _terminalView != null && ContentArea.Content != _terminalView)
                NavigateToTerminal();
        }

        private void ToggleBossKey()
        {
            // Works as a toggle. An existing overlay is torn down and the real title and focus
            // come back; otherwise a new overlay goes into the effect host with a decoy
            // spreadsheet title.
            if (_bossOverlay != null)
            {
                FxOverlayHost.Children.Remove(_bossOverlay);
                _bossOverlay = null;
                // BoardNotificationSuppressed reads App.BossKeyActive, so clearing it lets board
                // notifications show again.
                App.BossKeyActive = false;
                Title = _appTitle;
                // keyboard flows back to whatever owns it, the command line first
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
                // Focus moves to the overlay so keystrokes stop reaching the terminal.
                // OnWindowPreviewKeyDown then treats any key as the signal to dismiss it.
                Keyboard.Focus(_bossOverlay);
            }
        }

        private void ApplyDisplaySettings()
        {
            // Copies the stored display settings onto the menu check marks and reapplies the
            // phosphor look. It only reads settings and never saves.
            var settings = App.SettingsService.Settings;
            MenuBootSequence.IsChecked   = settings.ShowBootSequence;
            MenuScreensaver.IsChecked    = settings.ScreensaverEnabled;
            MenuSideBySideHome.IsChecked = settings.HomeSideBySide;
            ApplyPhosphor(null);
            UpdatePhosphorMenu();
        }

        private void ApplyModemSettings()
        {
            var settings = App.SettingsService.Settings;
            // The stored emulated speed goes to the native bridge first. The speed menu is then
            // rechecked to match it.
            NativeBridge.syncterm_set_emulated_bps(settings.EmulatedBaud);
            UpdateModemSpeedMenu();
            MenuModemLights.IsChecked = settings.ShowModemLights;
            MenuKeyClicks.IsChecked = settings.KeyClicksEnabled;
            _terminalView?.ApplyModemLightsSetting();
            // The click service is warmed up only when clicks are enabled.
            if (settings.KeyClicksEnabled) App.KeyClickService.WarmUp();
        }

        private void SetKeyClicksEnabled(bool enabled)
        {
            // Saves only when the value really changes. WarmUp still runs on every enable, even
            // when the setting was already on.
            if (App.SettingsService.Settings.KeyClicksEnabled != enabled)
            {
                App.SettingsService.Settings.KeyClicksEnabled = enabled;
                App.SettingsService.Save();
            }
            if (enabled) App.KeyClickService.WarmUp();
        }

        private void SetShowModemLights(bool show)
        {
            if (App.SettingsService.Settings.ShowModemLights != show)
            {
                App.SettingsService.Settings.ShowModemLights = show;
                App.SettingsService.Save();
            }
            _terminalView?.ApplyModemLightsSetting();
        }

        /// <summary>
        /// Unlike the other toggles, this one saves unconditionally, then applies the rate natively
        /// and rechecks the menu.
        /// </summary>
        public void SetEmulatedBaud(int bps)
        {
            App.SettingsService.Settings.EmulatedBaud = bps;
            App.SettingsService.Save();
            NativeBridge.syncterm_set_emulated_bps(bps);
            UpdateModemSpeedMenu();
        }

        private void UpdateModemSpeedMenu()
        {
            int bps = App.SettingsService.Settings.EmulatedBaud;
            // Each speed item carries its rate as an int Tag. The item equal to the stored rate is
            // checked and all others are cleared, so a rate with no matching item leaves none
            // checked.
            foreach (MenuItem item in MenuModemSpeed.Items.OfType<MenuItem>())
                item.IsChecked = item.Tag is int i && i == bps;
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so key
            // holds the actual key in both cases.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // The rainwire menu takes keys only while the terminal view is showing. Keys it does
            // not handle return unmarked, so they still reach the focused element but skip every
            // shortcut below.
            if (_rainwireMenu.IsUp && ContentArea.Content == _terminalView)
            {
                // alt+enter still toggles full screen while the menu is up
                if (key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                {
                    // The repeat check stops a held Alt+Enter from flipping full screen on and
                    // off. The key is marked handled either way.
                    if (!e.IsRepeat) ToggleFullScreen();
                    e.Handled = true;
                }
                else if (_rainwireMenu.HandleKey(key))
                    e.Handled = true;
                return;
            }

            // trace playback owns the keyboard
            if (_trace.OwnsKeyboard)
            {
                // During trace playback only Alt+Enter does anything. Every other key, repeats
                // included, is marked handled so none of them reaches the terminal.
                if (key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Alt) != 0
                    && !e.IsRepeat)
                    ToggleFullScreen();
                e.Handled = true;
                return;
            }

            // any key ends the boss screen
            if (_bossOverlay != null)
            {
                // The first press dismisses the boss screen. Repeats of the held key are swallowed
                // rather than toggling it back on.
                if (!e.IsRepeat) ToggleBossKey();
                e.Handled = true;
                return;
            }

            // pause, or ctrl+shift+b for keyboards that don't have it
            if (key == Key.Pause ||
                (key == Key.B && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
            {
                if (!e.IsRepeat) ToggleBossKey();
                e.Handled = true;
                return;
            }

            // a full-window effect eats every key unless the command line is on top
            if (FxOverlayHost.Children.Count > 0)
            {
                // Only the topmost child decides. With the command line on top, keys fall through
                // to the shortcuts below even if effects sit underneath it.
                if (FxOverlayHost.Children[FxOverlayHost.Children.Count - 1] is not CommandLineOverlay)
                {
                    // ToList snapshots each set, so the loops do not enumerate the live children
                    // collection while overlays handle keys or are dismissed.
                    foreach (var boot in FxOverlayHost.Children.OfType<BootSequenceOverlay>().ToList())
                        boot.HandleKey(key);
                    foreach (var rain in FxOverlayHost.Children.OfType<MatrixRainOverlay>().ToList())
                        rain.Dismiss();
                    foreach (var saver in FxOverlayHost.Children.OfType<ScreensaverOverlay>().ToList())
                        saver.Dismiss();
                    e.Handled = true;
                    return;
                }
            }
            else TrackKonamiCode(key);

            // Alt+Enter works in any view. Each shortcut below also requires its menu item to be
            // enabled, so a shortcut fires only when the matching menu command could.
            if (key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                ToggleFullScreen();
                e.Handled = true;
            }
            else if (key == Key.H && (Keyboard.Modifiers & ModifierKeys.Alt) != 0 && MenuDisconnect.IsEnabled)
            {
                _terminalVm.DisconnectCommand.Execute(null);
                e.Handled = true;
            }
            else if (key == Key.I && (Keyboard.Modifiers & ModifierKeys.Alt) != 0 && MenuSendLogin.IsEnabled)
            {
                SendLoginSequence();
                e.Handled = true;
            }
            else if (key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0
                     && (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && MenuSnapshot.IsEnabled)
            {
                CaptureBbsSnapshot();
                e.Handled = true;
            }
            else if (_terminalView != null && ContentArea.Content == _terminalView && e.Key == Key.System
                     && e.SystemKey != Key.F10)
            {
                // Alt and Alt+key are kept from the menu bar during a call. F10 goes on to the board
                // or desk window; OnWindowPreviewKeyUp keeps its key-up from the menu bar.
                if (_terminalVm.IsConnected)
                    e.Handled = true;
            }
        }

        private void OnWindowPreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Key-ups are swallowed for the same owners that swallowed the key-downs, so a stray
            // key-up never reaches the terminal.
            if (_bossOverlay != null || _trace.OwnsKeyboard)
            {
                e.Handled = true;
                return;
            }
            if (_terminalView != null && ContentArea.Content == _terminalView)
            {
                // key-up of an alt combo still targets the window, so it has to die here
                if (e.Key == Key.System || e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)
                {
                    if (_terminalVm.IsConnected)
                        e.Handled = true;
                }
            }
        }

        private void ToggleFullScreen()
        {
            // Leaving full screen restores the style, state, position and size captured on entry,
            // then shows the menu again.
            if (_isFullScreen)
            {
                WindowStyle = _savedWindowStyle;
                WindowState = _savedWindowState;
                Top = _savedTop;
                Left = _savedLeft;
                Width = _savedWidth;
                Height = _savedHeight;
                MainMenu.Visibility = Visibility.Visible;
                _isFullScreen = false;
            }
            else
            {
                // The geometry is captured before anything changes. The saved fields only mean
                // something while _isFullScreen is true.
                _savedWindowStyle = WindowStyle;
                _savedWindowState = WindowState;
                _savedTop = Top;
                _savedLeft = Left;
                _savedWidth = Width;
                _savedHeight = Height;

                // A maximized window first drops to Normal, so that the later borderless Maximized
                // state is applied afresh.
                if (WindowState == WindowState.Maximized)
                    WindowState = WindowState.Normal;
                MainMenu.Visibility = Visibility.Collapsed;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _isFullScreen = true;
            }
        }

        private void FitRainwireMenu()
        {
            // The menu is fitted only over a visible terminal canvas that is the current content.
            // Otherwise its margins reset to zero and it fills the host.
            var terminal = _terminalView != null && ContentArea.Content == _terminalView
                ? _terminalView.TerminalCanvas : null;
            if (terminal == null || !terminal.IsVisible || RainwireMenuHost.ActualWidth <= 0)
            {
                _rainwireMenu.Margin = new Thickness();
                return;
            }
            try
            {
                // Each margin is the gap between the canvas bounds, mapped into the host, and the
                // matching host edge, floored at zero. Example: a 1000 by 700 host with the canvas
                // at 100,50 through 900,650 gives margins 100, 50, 100, 50.
                var r = terminal.TransformToVisual(RainwireMenuHost)
                    .TransformBounds(new Rect(0, 0, terminal.ActualWidth, terminal.ActualHeight));
                _rainwireMenu.Margin = new Thickness(
                    Math.Max(r.Left, 0), Math.Max(r.Top, 0),
                    Math.Max(RainwireMenuHost.ActualWidth - r.Right, 0),
                    Math.Max(RainwireMenuHost.ActualHeight - r.Bottom, 0));
            }
            catch (InvalidOperationException)
            {
                // TransformToVisual throws InvalidOperationException when the two elements share
                // no visual ancestor. The menu then falls back to zero margins.
                _rainwireMenu.Margin = new Thickness();
            }
        }

        /// <summary>
        /// Notifications are held back while the boss screen is up, or while the window is active,
        /// not minimized and showing the terminal view.
        /// </summary>
        private bool BoardNotificationSuppressed() =>
            App.BossKeyActive
            || (IsActive && WindowState != WindowState.Minimized
                && _terminalView != null && ContentArea.Content == _terminalView);

        // opens the connection in a separate process of this program
        private Process? LaunchSession(SavedConnection connection,
            RECT? start = null, bool activate = true)
        {
            // for the window count
            _sessions.RemoveAll(p => p.HasExited);

            // The connection travels as base64 of its UTF-8 JSON, so spaces and quotes in names
            // stay inside a single command-line argument.
            var payload = Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(
                    JsonSerializer.Serialize(connection)));
            var arg = $"--session {payload} --parent {Environment.ProcessId}";
            // given bounds, or cascaded from this window by the number of open sessions
            if (start is { } bounds)
                arg += $" --cascade {bounds.Left},{bounds.Top},{bounds.Right},{bounds.Bottom}";
            else if (GetNormalBounds() is { } parent)
            {
                // The cascade offset grows by 32 for each tracked live session. With two sessions
                // open, the new window is placed 96 right of and below this window's normal
                // bounds.
                int cascade = 32 * (_sessions.Count + 1);
                arg += $" --cascade {parent.Left + cascade},{parent.Top + cascade},"
                    + $"{parent.Right + cascade},{parent.Bottom + cascade}";
            }
            if (!activate) arg += " --focus 0";
            // Diagnostics are passed on only to cascaded launches, never to launches given
            // explicit bounds.
            if (s_diagOn && s_diagMode != 0 && start is null)
                arg += $" --diag {s_diagMode}";

            try
            {
                var process = Process.Start(new ProcessStartInfo(
                    Environment.ProcessPath!, arg) { UseShellExecute = false });
                // Only launches without explicit bounds go into _sessions, so linked windows never
                // push the cascade offset. OpenLinkedWindow tracks its own processes in
                // _linkedWindows.
                if (process != null && start is null)
                    _sessions.Add(process);
                return process;
            }
            catch (Exception ex)
            {
                // A failed start is reported in a warning box and returns null. OpenLinkedWindow
                // then records no window.
                MessageBox.Show(this, $"Couldn't open a window for {connection.Name}:\n\n{ex.Message}",
                    "TERMinator", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        private void StampBoardGesture()
        {
            // Stamps the time of a board gesture only while connected with the terminal showing.
            // OpenLinkedWindow accepts a link request only within LinkGestureWindowMs of this
            // stamp.
            if (_terminalView != null && ContentArea.Content == _terminalView
                && _terminalVm.IsConnected)
                _boardGestureAt = Environment.TickCount64;
        }

        private static void SetLinkedWindows(bool on)
        {
            // Saves only when the value actually changes.
            if (App.SettingsService.Settings.LinkedWindows == on) return;
            App.SettingsService.Settings.LinkedWindows = on;
            App.SettingsService.Save();
        }

        private void OpenLinkedWindow(TERMinator.Windows.Services.OscExtras.LinkRequest request)
        {
            var kind = request.Kind;
            var token = request.Token;
            var title = request.Title;
            // A request is dropped inside a linked window, so linked windows never open further
            // ones. It is also dropped when the kind is empty or IsLinkToken rejects the token.
            if (IsLinked || kind.Length == 0 || !TERMinator.Windows.Services.OscExtras.IsLinkToken(token)) return;
            if (!_terminalVm.IsConnected || _activeConnection is not { } parent) return;
            // Settings are reloaded first because another process may have turned linked windows
            // off. Both the connection manager's flag and the stored setting must be on.
            App.SettingsService.ReloadIfChanged();
            if (!_terminalVm.ConnectionManager.LinkedWindowsOn
                || !App.SettingsService.Settings.LinkedWindows) return;

            // the gesture is used up whether or not it qualifies
            var gestureAt = _boardGestureAt;
            _boardGestureAt = 0;
            // A zero stamp, or one older than LinkGestureWindowMs, rejects the request. The stamp
            // has already been cleared, so one gesture can open at most one window.
            if (gestureAt == 0 || Environment.TickCount64 - gestureAt > LinkGestureWindowMs) return;

            // Only one window per kind. A live window blocks a duplicate request, and an exited
            // one is forgotten so it can be replaced.
            if (_linkedWindows.TryGetValue(kind, out var existing))
            {
                if (!existing.HasExited) return;
                _linkedWindows.Remove(kind);
            }

            var board = string.IsNullOrWhiteSpace(parent.Name) ? parent.Host : parent.Name;
            // The child copies the parent's address and display options but never saves
            // credentials. Its Id is the parent's Id plus the kind, so stored bounds and
            // always-on-top state are kept separately for each board and kind.
            var child = new SavedConnection
            {
                Id = $"{parent.Id}-{kind}",
                Name = $"{board} — {(title.Length > 0 ? title : kind.ToUpperInvariant())}",
                Host = parent.Host,
                Port = parent.Port,
                Protocol = parent.Protocol,
                SaveCredentials = false,
                FontName = parent.FontName,
                ScreenMode = LinkedScreenMode(parent.ScreenMode,
                    request.Int("cols"), request.Int("rows")),
                ShowStatusBar = parent.ShowStatusBar,
                Linked = true,
                LinkToken = token,
                LinkBoard = board,
            };

            // the child's width follows its column count relative to the parent's
            int parentCols = ConnectionManager.GetScreenModeDimensions(parent.ScreenMode).Item1;
            int narrowCols = ConnectionManager.GetScreenModeDimensions(child.ScreenMode).Item1;
            // focus=0 opens the window without activating it. Any other value, or no focus
            // argument, activates it.
            request.Args.TryGetValue("place", out var place);
            bool activate = !request.Args.TryGetValue("focus", out var focus) || focus != "0";
            // The width scale is child columns divided by parent columns in double arithmetic. An
            // 80-column parent with a 40-column child gives 0.5, which halves the width.
            var process = LaunchSession(child,
                LinkedStartBounds(OpenLinkedCount(), place, (double)narrowCols / parentCols) ?? default(RECT),
                activate);
            // Only a process that actually started is remembered under its kind.
            if (process != null) _linkedWindows[kind] = process;
        }

        // the smallest screen mode that holds the requested columns and rows
        private static int LinkedScreenMode(int parentMode, int? cols, int? rows)
        {
            // When neither size is given, the parent's mode is kept. A missing size takes the
            // parent's value, then columns are clamped to 20..255 and rows to 5..100.
            if (cols == null && rows == null) return parentMode;
            var (parentCols, parentRows) = ConnectionManager.GetScreenModeDimensions(parentMode);
            int wantCols = Math.Clamp(cols ?? parentCols, 20, 255);
            int wantRows = Math.Clamp(rows ?? parentRows, 5, 100);
            // Among modes 0 through 8, the mode with the fewest cells that fits both sizes wins.
            // The strict comparison keeps the lower mode on a tie, and mode 8 is returned when no
            // mode fits.
            int best = 8;
            int bestCells = int.MaxValue;
            for (int mode = 0; mode <= 8; mode++)
            {
                var (c, r) = ConnectionManager.GetScreenModeDimensions(mode);
                if (c < wantCols || r < wantRows || c * r >= bestCells) continue;
                (best, bestCells) = (mode, c * r);
            }
            return best;
        }

        // lets the linked window's process take the foreground, then signals it to raise
        private void RaiseLinkedWindow(string kind)
        {
            if (!_linkedWindows.TryGetValue(kind, out var process)) return;
            try
            {
                if (process.HasExited) { _linkedWindows.Remove(kind); return; }
                // AllowSetForegroundWindow lets the child take the foreground, which Windows
                // otherwise refuses a background process. The named event then wakes the raise
                // wait registered in SetUpSessionWindow.
                AllowSetForegroundWindow(process.Id);
                // If the child has not created its event yet, TryOpenExisting fails and nothing is
                // signalled.
                if (EventWaitHandle.TryOpenExisting(RaiseSignalName(process.Id), out var signal))
                    try { signal.Set(); } finally { signal.Dispose(); }
            }
            catch { }
        }

        private int OpenLinkedCount()
        {
            int count = 0;
            foreach (var process in _linkedWindows.Values)
            {
                // HasExited can throw for a process that cannot be queried. Such a process is left
                // out of the count.
                try { if (!process.HasExited) count++; } catch { }
            }
            return count;
        }

        // beside the parent, stepping outward per open window, kept inside the
        // work area of the parent's monitor
        private RECT? LinkedStartBounds(int open, string place = null, double widthScale = 1)
        {
            // Without normal bounds for this window there is nothing to place against, so the
            // method returns null.
            var parentBounds = GetNormalBounds();
            if (parentBounds is not { } parent) return null;

            // The width is the parent's width times the scale, clamped to 0.25..4. Example: an
            // 800-wide parent at scale 0.5 gives width 400.
            int width = (int)Math.Round((parent.Right - parent.Left) * Math.Clamp(widthScale, 0.25, 4));
            int height = parent.Bottom - parent.Top;
            int step = 32 * open;
            // Placement defaults to the right side. Example: parent 100,100 to 900,700, width 400,
            // one open window (step 32) gives left 932 and top 132.
            var (left, top) = (place ?? "right") switch
            {
                "left" => (parent.Left - width - step, parent.Top + step),
                "below" => (parent.Left + step, parent.Bottom + step),
                "above" => (parent.Left + step, parent.Top - height - step),
                _ => (parent.Right + step, parent.Top + step),
            };
            var bounds = new RECT
            {
                Left = left, Top = top,
                Right = left + width, Bottom = top + height,
            };

            var monitor = MonitorFromWindow(new WindowInteropHelper(this).Handle, 2);
            var windowMonitor = new MONITORINFO
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            var primaryMonitor = new MONITORINFO
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            // If either monitor query fails, the unclamped bounds are returned.
            if (!GetMonitorInfo(monitor, ref windowMonitor)
                || !GetMonitorInfo(MonitorFromWindow(IntPtr.Zero, 1), ref primaryMonitor))
                return bounds;

            // shift the work area by the primary monitor's work-area offset
            int shiftX = primaryMonitor.rcWork.Left - primaryMonitor.rcMonitor.Left;
            int shiftY = primaryMonitor.rcWork.Top - primaryMonitor.rcMonitor.Top;
            var work = new RECT
            {
                Left = windowMonitor.rcWork.Left - shiftX,
                Top = windowMonitor.rcWork.Top - shiftY,
                Right = windowMonitor.rcWork.Right - shiftX,
                Bottom = windowMonitor.rcWork.Bottom - shiftY,
            };
            // Clamps the window inside the work area, and the left and top edges win when the
            // window is larger than it. Example: with work right at 1920 and width 400, left may
            // be at most 1520, so 932 stays.
            int x = Math.Max(work.Left, Math.Min(bounds.Left, work.Right - width));
            int y = Math.Max(work.Top, Math.Min(bounds.Top, work.Bottom - height));
            return new RECT
            {
                Left = x, Top = y, Right = x + width, Bottom = y + height,
            };
        }

        // asks before closing while other session windows are still open
        private bool ConfirmCloseSessions(int count)
        {
            // Builds a modal dialog in code, owned by this window, centred on it and styled
            // RetroWindow.
            var dialog = new Window
            {
                Title = "Close TERMinator",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
            };
            dialog.Style = (Style)FindResource("RetroWindow");

            var body = new StackPanel { Margin = new Thickness(28, 24, 28, 20) };
            // The heading and the note below it switch between singular and plural on count.
            body.Children.Add(new TextBlock
            {
                Text = count == 1
                    ? "1 BBS window is still open"
                    : $"{count} BBS windows are still open",
                Foreground = (Brush)FindResource("AccentAmberBrush"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            body.Children.Add(new TextBlock
            {
                Text = count == 1
                    ? "Closing TERMinator hangs up that call too."
                    : "Closing TERMinator hangs up every one of those calls.",
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 18),
            });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var close = new Button { Content = "CLOSE ALL", Style = (Style)FindResource("AmberButton"), IsDefault = true, Margin = new Thickness(0, 0, 10, 0) };
            // Only CLOSE ALL sets DialogResult true. Cancel, Escape or closing the dialog leave it
            // false or null, and both of those return false.
            close.Click += (_, _) => dialog.DialogResult = true;
            var cancel = new Button { Content = "CANCEL", IsCancel = true };
            buttons.Children.Add(close);
            buttons.Children.Add(cancel);
            body.Children.Add(buttons);

            dialog.Content = body;
            return dialog.ShowDialog() == true;
        }

        // the stored bounds of this session's connection, else the launch cascade
        private int[] SessionStartBounds()
        {
            // Valid only in a session window, where App.SessionConnection is set. Stored bounds
            // count only when exactly four values were saved under this connection's Id.
            var connection = App.SessionConnection!;
            if (App.SettingsService.Settings.SessionWindowBounds.TryGetValue(connection.Id, out var stored)
                && stored is { Length: 4 })
                return stored;
            return App.SessionCascade;
        }

        // a session window owns one connection, so the roster commands are hidden
        private void SetUpSessionWindow()
        {
            // Commands that act on the roster or on the whole program are collapsed in every
            // session window.
            foreach (var item in new[] { MenuPhonebook, MenuImportPhonebook, MenuExportPhonebook,
                                         MenuCommandLine, MenuSideBySideHome,
                                         MenuBootSequence, MenuScreensaver,
                                         MenuMultiWindow, MenuCheckUpdates })
                item.Visibility = Visibility.Collapsed;

            // Linked windows also lose login and snapshot, and gain an always-on-top item stored
            // per connection Id. Their raise wait stays armed for every signal and runs on a pool
            // thread, so it goes back to the dispatcher with BeginInvoke.
            if (IsLinked)
            {
                MenuSendLogin.Visibility = Visibility.Collapsed;
                MenuSnapshot.Visibility = Visibility.Collapsed;
                var id = App.SessionConnection!.Id;
                MenuAlwaysOnTop.Visibility = Visibility.Visible;
                // IsChecked and Topmost are set before the handlers are attached, so the initial
                // state does not trigger a settings save.
                MenuAlwaysOnTop.IsChecked = Topmost =
                    App.SettingsService.Settings.LinkedWindowsOnTop.Contains(id);
                MenuAlwaysOnTop.Checked += (_, _) => SetLinkedOnTop(id, true);
                MenuAlwaysOnTop.Unchecked += (_, _) => SetLinkedOnTop(id, false);

                // the parent signals this window to come to the front
                ThreadPool.RegisterWaitForSingleObject(
                    new EventWaitHandle(false, EventResetMode.AutoReset,
                        RaiseSignalName(Environment.ProcessId)),
                    (_, _) => Dispatcher.BeginInvoke(BringSessionToFront), null, -1, false);
            }

            // the parent can signal its sessions to close; the wait lands on a pool thread
            if (App.ParentProcessId > 0
                && EventWaitHandle.TryOpenExisting(
                    CloseSessionsSignalName(App.ParentProcessId), out var supersede))
                ThreadPool.RegisterWaitForSingleObject(supersede,
                    (_, _) => Dispatcher.BeginInvoke(() => { _sessionClosing = true; Close(); }),
                    null, -1, true);
        }

        private void SetLinkedOnTop(string id, bool on)
        {
            Topmost = on;
            // Topmost changes immediately. The Id is added to or removed from the stored set
            // through Update.
            App.SettingsService.Update(s =>
            {
                if (on) s.LinkedWindowsOnTop.Add(id);
                else s.LinkedWindowsOnTop.Remove(id);
            });
        }

        private static void SetMultiWindow(bool on)
        {
            // Saves only when the value actually changes.
            if (App.SettingsService.Settings.MultiWindow == on) return;
            App.SettingsService.Settings.MultiWindow = on;
            App.SettingsService.Save();
        }

        // closes once, on the dispatcher
        private void CloseSession()
        {
            // _sessionClosing turns repeat calls into no-ops. The close-signal callback sets the
            // same flag. BeginInvoke defers Close to the dispatcher, so this can be called from
            // any thread.
            if (_sessionClosing) return;
            _sessionClosing = true;
            Dispatcher.BeginInvoke(Close);
        }

        private void RefreshFromSessions()
        {
            // other processes may have saved settings or the phonebook meanwhile
            App.SettingsService.ReloadIfChanged();
            // The phonebook list and quick connects refresh only when ReloadIfChanged reports that
            // the phonebook changed.
            if (App.PhonebookService.ReloadIfChanged())
            {
                _phonebookVm.Refresh();
                _homeVm.LoadQuickConnects();
            }
        }
    }
}
