using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views
{
    public partial class MainWindow : Window, Controls.ICommandLineHost
    {
        // Both full-window overlays show/hide through the same shape.
        private void ShowFxOverlay(Control overlay, Action<EventHandler> subscribeFinished)
        {
            FxOverlayHost.Children.Add(overlay);
            subscribeFinished(delegate
            {
                // Removing the overlay can leave focus nowhere, so a command line that is still
                // shown takes the focus back.
                FxOverlayHost.Children.Remove(overlay);
                
                // After overlay is removed, check if fallback command line is still there and focus it
                if (_commandLine != null && FxOverlayHost.Children.Contains(_commandLine))
                {
                    _commandLine.FocusInput();
                }
            });
        }

        private void TrackKonamiCode(Key key)
        {
            // Only on the home screen.
            if (_homeView == null || ContentArea.Content != _homeView)
            {
                _recentKeys.Clear();
                return;
            }

            _recentKeys.Enqueue(key);
            // The queue keeps only the newest KonamiCode.Length keys, so one wrong key doesn't
            // break a later correct sequence.
            while (_recentKeys.Count > KonamiCode.Length)
                _recentKeys.Dequeue();

            if (_recentKeys.Count == KonamiCode.Length && _recentKeys.SequenceEqual(KonamiCode))
            {
                // Cleared on a match so the next key cannot set the effect off again.
                _recentKeys.Clear();
                ShowMatrixRain();
            }
        }

        private void ShowMatrixRain()
        {
            var rain = new Controls.MatrixRainOverlay();
            ShowFxOverlay(rain, handler => rain.Finished += handler);
        }

        // Tunnel before the focused control sees anything: the Rainwire menu, the trace
        // caption, the boss screen and the effect overlays each get the key first.
        private void OnWindowPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // The Rainwire menu only takes keys while the terminal is the content; on other
            // screens it does not block input.
            if (_rainwireMenu.IsUp && ContentArea.Content == _terminalView)
            {
                // Alt-Return still toggles full screen while the menu is up.
                if (e.Key == Key.Return && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                {
                    // _altEnterHeld blocks key-repeat from toggling full screen over and over
                    // while Alt-Return is held down.
                    if (!_altEnterHeld)
                    {
                        _altEnterHeld = true;
                        ToggleFullScreen();
                    }
                    e.Handled = true;
                    return;
                }
                if (_rainwireMenu.HandleKey(e.Key, e.KeyModifiers))
                    e.Handled = true;
                return;
            }

            if (_trace.OwnsKeyboard)
            {
                // Alt-Return still goes through; everything else goes to the caption, and
                // printable text is left unhandled when the caption takes text.
                if (e.Key == Key.Return && (e.KeyModifiers & KeyModifiers.Alt) != 0)
                {
                    if (!_altEnterHeld)
                    {
                        _altEnterHeld = true;
                        ToggleFullScreen();
                    }
                }
                else
                    _trace.HandleKey(e, true);
                // Printable keys with no Alt, Control or Meta stay unhandled while the caption
                // takes text, so the text-input event still reaches it. The character must be at
                // least a space and not DEL (127).
                e.Handled = !(_trace.TakesText
                              && (e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) == 0
                              && e.KeySymbol is { Length: > 0 } s && s[0] >= ' ' && s[0] != 127);
                return;
            }

            // Swallow the repeats of the key that toggled the boss screen until it is released.
            if (_bossKeyHeld is { } bossHeld && e.Key == bossHeld)
            {
                e.Handled = true;
                return;
            }

            // While the boss screen is up, any key dismisses it.
            if (_bossOverlay is not null)
            {
                // Dismissing also records the key, so its repeats are swallowed by the check above
                // until it is released.
                ToggleBossHide();
                _bossKeyHeld = e.Key;
                _swallowBossText = true;
                e.Handled = true;
                return;
            }

            // Pause, or Ctrl+Shift+B, shows the boss screen.
            if (e.Key == Key.Pause || (e.Key == Key.B && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift)))
            {
                ToggleBossHide();
                _bossKeyHeld = e.Key;
                _swallowBossText = true;
                e.Handled = true;
                return;
            }

            if (FxOverlayHost.Children.Count > 0)
            {
                // The command-line overlay must receive keys itself; only Alt-Return is taken here.
                var children = FxOverlayHost.Children;
                // Only the topmost child is checked; when a command-line overlay sits on top, keys
                // pass through to it unhandled.
                if (children[children.Count - 1] is Controls.CommandLineOverlay)
                {
                    if (e.Key == Key.Return && (e.KeyModifiers & KeyModifiers.Alt) != 0)
                    {
                        ToggleFullScreen();
                        e.Handled = true;
                    }
                    return;
                }
                else
                {
                    // The lists are copied first because Dismiss can remove an overlay from
                    // Children while the loop runs.
                    var bootSequences = FxOverlayHost.Children.OfType<Controls.BootSequenceOverlay>().ToList();
                    foreach (var bootSeq in bootSequences)
                    {
                        bootSeq.HandleKey(e.Key);
                    }

                    var matrixRains = FxOverlayHost.Children.OfType<Controls.MatrixRainOverlay>().ToList();
                    foreach (var mr in matrixRains)
                    {
                        mr.Dismiss();
                    }
                    var screensavers = FxOverlayHost.Children.OfType<Controls.ScreensaverOverlay>().ToList();
                    foreach (var ss in screensavers)
                    {
                        ss.Dismiss();
                    }
                    // While any other effect overlay is up, every key is consumed, so none reaches
                    // the content below.
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.Return && (e.KeyModifiers & KeyModifiers.Alt) != 0)
            {
                if (!_altEnterHeld)
                {
                    _altEnterHeld = true;
                    ToggleFullScreen();
                }
                e.Handled = true;
                return;
            }

            // Ctrl+Shift+S takes a BBS snapshot; taken here, before the terminal sends it on as
            // a control code.
            if (e.Key == Key.S
                && (e.KeyModifiers & (KeyModifiers.Shift | KeyModifiers.Control)) == (KeyModifiers.Shift | KeyModifiers.Control)
                && MenuSnapshot.IsEnabled)
            {
                CaptureBbsSnapshot();
                e.Handled = true;
                return;
            }

            // Alt+H hangs up while connected.
            if (e.Key == Key.H && (e.KeyModifiers & KeyModifiers.Alt) != 0 && MenuDisconnect.IsEnabled)
            {
                _terminalVm.DisconnectCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Runs last, so keys handled above never add to the sequence.
            TrackKonamiCode(e.Key);
        }

        // The window's current screen, falling back through smaller facts when the lookup
        // can't answer, and never throwing.
        private Avalonia.Platform.Screen? CurrentScreen()
        {
            try
            {
                return Screens.ScreenFromPoint(Position)
                    ?? Screens.ScreenFromWindow(this)
                    ?? Screens.Primary
                    ?? Screens.All.FirstOrDefault();
            }
            catch
            {
                // Lookups by point or window can throw during mapping or screen changes; in that
                // case only the primary or first screen is used.
                return Screens.Primary ?? Screens.All.FirstOrDefault();
            }
        }
        
        // A saved geometry only comes back on the screen it was saved on.
        private bool RestoreSavedBounds(int[]? wb)
        {
            // The array holds left, top, right, bottom in device pixels; an empty or inverted
            // rectangle is rejected.
            if (wb == null || wb.Length != 4 || wb[2] <= wb[0] || wb[3] <= wb[1]) return false;

            var at = new PixelPoint(wb[0], wb[1]);
            Avalonia.Platform.Screen? panel = null;
            // A point that lies on no current screen, such as a saved spot on a monitor now
            // unplugged, makes the restore fail, so the caller falls back.
            try { panel = Screens.ScreenFromPoint(at); } catch { }
            if (panel == null) return false;

            double scale = panel.Scaling > 0 ? panel.Scaling : 1.0;
            // For example, a 3000 px wide saved rectangle on a 1.5-scale panel gives 2000 logical
            // pixels.
            double w = (wb[2] - wb[0]) / scale;
            double h = (wb[3] - wb[1]) / scale;

            // Clamp to this panel's own usable area.
            double maxW = panel.WorkingArea.Width / scale;
            double maxH = panel.WorkingArea.Height / scale;

            // A size that would sit below the window minimum is treated as bad data, not clamped
            // up.
            if (w < MinWidth || h < MinHeight) return false;

            // Position takes device pixels; Width/Height are logical.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position              = at;
            Width                 = Math.Min(w, maxW);
            Height                = Math.Min(h, maxH);

            // Seed it with what we just set, so closing without moving or resizing still saves
            // these bounds.
            _lastNormalBounds = new NormalBounds(at, Width, Height);
            return true;
        }

        private void RememberNormalBounds()
        {
            // Only a visible, normal, windowed state is recorded, so full-screen or maximised
            // sizes never replace the normal bounds.
            if (!IsVisible || _isFullScreen || WindowState != WindowState.Normal) return;
            // Zero sizes turn up while the window is mapped or unmapped; don't save those.

            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            _lastNormalBounds = new NormalBounds(Position, ClientSize.Width, ClientSize.Height);
        }

        // Refreshed while the window is somewhere to be looked at, but never at the cost of
        // blanking a good saved answer.
        private NormalBounds? GetNormalBounds()
        {
                RememberNormalBounds();
                return _lastNormalBounds;
        }

        private void SetNormalBounds(NormalBounds b)
        {
                if (_isFullScreen) return;
                if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
                // The flag stays set until the posted callback runs, so the resize events these
                // assignments cause are not taken as a user resize.
                _adjustingSize = true;
                Position = b.Position;
                Width    = b.Width;
                Height   = b.Height;
                Dispatcher.UIThread.Post(() => { _adjustingSize = false; });
            }

        // The space the window spends around the content area, falling back to the menu's
        // height when the layout hasn't been measured yet.
        private (double, double) ContentChrome()
        {
            double dx = ClientSize.Width - ContentArea.Bounds.Width;
            double dy = ClientSize.Height - ContentArea.Bounds.Height;
            // Before the first layout, Bounds are zero and the difference would be the whole
            // client size, so the width chrome is taken as zero.
            if (ContentArea.Bounds.Width <= 0 || double.IsNaN(dx) || dx < 0) dx = 0;
            if (ContentArea.Bounds.Height <= 0 || double.IsNaN(dy) || dy < 0)
                dy = MainMenu.IsVisible && MainMenu.Bounds.Height > 0 ? MainMenu.Bounds.Height : 28;
            return (dx, dy);
        }

        // The home page's natural size decides the window's size, scaled down evenly when the
        // screen is too small for it.
        private void FitWindowToHome(bool centerOnScreen = false)
        {
            if (WindowState != WindowState.Normal || _isFullScreen) return;
            if (_homeView == null || ContentArea.Content != _homeView) return;

            var screen = CurrentScreen();
            var factor = screen != null && screen.Scaling > 0 ? screen.Scaling
                       : DesktopScaling > 0 ? DesktopScaling : 1;
            var area = screen?.WorkingArea ?? new PixelRect(0, 0, (int)(1600 * factor), (int)(900 * factor));
            // Logicals from here on: the home form lays out in logical pixels, and Window.Width
            // is logical too, while PixelRect and Position are device.

            _homeView.SetFitShrinkOnly(true);
            Size natural;
            try { natural = _homeView.NaturalLayoutSize; }
            finally { _homeView.SetFitShrinkOnly(false); }
            if (natural.Width <= 0 || natural.Height <= 0) return;

            var (chromeW, chromeH) = ContentChrome();
            var (deco, decoTop) = WindowDecorations();

            // The working area is in device pixels; dividing by the scale turns it into logical
            // pixels before the chrome is taken off. The floor of 1 keeps the later ratios from
            // being zero or negative.
            var maxW = Math.Max(1, area.Width / factor - chromeW - deco);
            var maxH = Math.Max(1, area.Height / factor - chromeH - decoTop);

            // One fit factor for both axes, so the aspect is held.
            var scale = Math.Min(1.0, Math.Min(maxW / natural.Width, maxH / natural.Height));
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1.0;

            var newW = Math.Max(MinWidth,  natural.Width  * scale + chromeW);
            var newH = Math.Max(MinHeight, natural.Height * scale + chromeH);

            // Keep the window centred where it was (or on the screen), clamped to the working area.
            var frameSize = FrameSize ?? ClientSize;
            var frameW = frameSize.Width * factor;
            var frameH = frameSize.Height * factor;
            // Before the window is shown its Position means nothing, so it is centred on the
            // working area.
            var homeCx = centerOnScreen || !IsVisible ? area.X + area.Width / 2.0 : Position.X + frameW / 2.0;
            var homeCy = centerOnScreen || !IsVisible ? area.Y + area.Height / 2.0 : Position.Y + frameH / 2.0;
            var newFrameW = (newW + deco) * factor;
            var newFrameH = (newH + decoTop) * factor;
            // Math.Max keeps the clamp's upper bound from dropping below the lower one when the
            // frame is larger than the area, which would make Clamp throw.
            var px = (int)Math.Round(Math.Clamp(homeCx - newFrameW / 2.0, area.X, Math.Max(area.X, area.Right - newFrameW)));
            var py = (int)Math.Round(Math.Clamp(homeCy - newFrameH / 2.0, area.Y, Math.Max(area.Y, area.Bottom - newFrameH)));

            _fitting = true;
            _adjustingSize = true;
            Width = newW;
            Height = newH;
            if (IsVisible && !_isFullScreen) Position = new PixelPoint(px, py);
            _lastHomeBounds = new Rect(0, 0, newW, newH);
            // Posted at Loaded priority so the flags clear and the bounds are saved only after the
            // new size has been laid out.
            Dispatcher.UIThread.Post(() => { _adjustingSize = false; _fitting = false; RememberNormalBounds(); }, DispatcherPriority.Loaded);
        }

        // The frame's own measure of the window's decoration, or a 32px title bar when the
        // frame size isn't known yet.
        private (double w, double h) WindowDecorations()
        {
            // A frame smaller than the client, or an empty client, means the frame hasn't been
            // measured yet.
            if (FrameSize is { } f && f.Width >= ClientSize.Width && f.Height >= ClientSize.Height
                && ClientSize.Width > 0)
                return (f.Width - ClientSize.Width, f.Height - ClientSize.Height);
            return (0, 32);
        }

        // After a user resize on Home, bring the height back in line with the home layout's
        // aspect ratio, keeping the window on its screen.
        private void ConformWindowToHome()
        {
            if (IsSession || HomeResizeAspect() is not { } aspect) return;
            if (WindowState != WindowState.Normal || _isFullScreen) return;
            // Without this guard the resize made here would fire the resize handler again and
            // start a loop.
            if (_adjustingSize) return;   // FitWindowToHome's own resize will be measured next

            var screen = CurrentScreen();
            var factor = screen != null && screen.Scaling > 0 ? screen.Scaling
                       : DesktopScaling > 0 ? DesktopScaling : 1;
            var area = screen?.WorkingArea ?? new PixelRect(0, 0, (int)(1600 * factor), (int)(900 * factor));

            var (chromeW, chromeH) = ContentChrome();
            var (deco, decoTop) = WindowDecorations();
            var clientW = Math.Max(1, ClientSize.Width - chromeW);
            // The aspect is width over height of the content; for example, 960 wide at 1.6 gives
            // 600 rows of height.
            var lines = Math.Round(clientW / aspect);
            var maxLines = area.Height / factor - chromeH - decoTop;
            if (maxLines > 0 && lines > maxLines)
            {
                // If the height won't fit, the height is floored to what does fit and the width is
                // worked back from it, so the ratio is kept.
                lines = Math.Floor(maxLines);
                clientW = Math.Round(lines * aspect);
            }

            var newW = Math.Max(MinWidth, clientW + chromeW);
            var newH = Math.Max(MinHeight, lines + chromeH);
            // A change of under one pixel is skipped, so rounding alone never starts another
            // resize.
            if (Math.Abs(newW - ClientSize.Width) < 1 && Math.Abs(newH - ClientSize.Height) < 1) return;

            var frameW = (newW + deco) * factor;
            var frameH = (newH + decoTop) * factor;
            var px = (int)Math.Round(Math.Clamp(Position.X, area.X, Math.Max(area.X, area.Right - frameW)));
            var py = (int)Math.Round(Math.Clamp(Position.Y, area.Y, Math.Max(area.Y, area.Bottom - frameH)));

            _adjustingSize = true;
            Width = newW;
            Height = newH;
            if (px != Position.X || py != Position.Y) Position = new PixelPoint(px, py);
            _lastHomeBounds = new Rect(0, 0, newW, newH);
            Dispatcher.UIThread.Post(() => { _adjustingSize = false; RememberNormalBounds(); }, DispatcherPriority.Loaded);
        }

        private double? HomeResizeAspect()
        {
            // Only on Home, in a normal window, and only with a usable ratio from the live layout.
            if (_homeView == null || ContentArea.Content != _homeView || _isFullScreen || WindowState != WindowState.Normal) return null;
            return _homeView is { LayoutAspectRatio: > 0 } v ? v.LayoutAspectRatio : default(double?);
        }

        private void NavigateToHome()
        {
            if (IsSession)   // Launcher window: no home to return to, so just close the session.
            {
                CloseSession();
                return;
            }

            _activeConnection = null;
            _aspectRatioLocked = false;
            // Cleared so the next connection starts with no terminal size or aspect lock carried
            // over.
            _lastTerminalBounds = default;
            // Put the window back where it was before the connection.
            if (_preConnectBounds is { } prior)
            {
                SetNormalBounds(prior);
                _preConnectBounds = null;
            }
            _homeVm.LoadQuickConnects();

            // Create the view lazily and keep it.
            _homeView ??= new HomeView { DataContext = _homeVm };
            _homeView.SetSideBySide(App.SettingsService.Settings.HomeSideBySide);
            ApplyCrtToHome();
            ApplyPhosphor(null);
            ContentArea.Content = _homeView;
            _lastHomeBounds = default;
            if (_fitHomeOnReturn)
            {
                _fitHomeOnReturn = false;
                FitWindowToHome();
            }
            SetAppTitle();
            UpdateMenuState(false);

            // A session opened from the command line goes back to it, with a message saying
            // whether the board was ever reached.
            if (_returnToCommandLine)
            {
                _returnToCommandLine = false;
                var board = _commandLineSessionBoard ?? "the board";
                ShowCommandLine(_commandLineSessionConnected
                    ? $"Disconnected from {board}"
                    : $"Couldn't connect to {board}", false);
            }
        }

        private void NavigateToPhonebook()
        {
            _phonebookVm.Refresh();
            // Created lazily and kept.
            _phonebookView ??= new PhonebookView { DataContext = _phonebookVm };
            ContentArea.Content = _phonebookView;
            ApplyPhosphor(null);
            SetAppTitle();
            UpdateMenuState(false);
        }

        private void NavigateToTerminal()
        {
            // The terminal view is created once, so its events are wired only once.
            if (_terminalView == null)
            {
                _terminalView = new TerminalView(_terminalVm);
                // Subscribed only here, inside the null check, so the handlers are never attached
                // twice.
                _terminalView.TerminalDimensionsChanged += OnTerminalDimensionsChanged;
                _terminalView.RainwireTrayHost.Content = _rainwireMenu.Tray;
                _terminalView.TerminalCanvas.OscLinkActivated += OpenBoardLink;
                _terminalView.TerminalCanvas.ScrollbackChanged += _ => { _trace.UpdatePlacement(); };
                _terminalView.TerminalCanvas.SizeChanged += (_, _) => { FitRainwireMenu(); };
                AttachTerminalContextMenu();
            }

            ContentArea.Content = _terminalView;
            ApplyPhosphor(null);
            SetAppTitle();
            UpdateMenuState(true);
            // A desk that is up was laid out without a terminal while another screen was shown.
            if (_rainwireDesk?.Session.Active == true) _rainwireDesk.Layer.Relayout();
            _terminalView.FocusTerminal();
        }

        private void NavigateToSettings()
        {
            // Created once and kept, not rebuilt per visit.
            _settingsView ??= new SettingsView { DataContext = _settingsVm };
            _settingsVm.Reload();
            _settingsVm.RefreshCacheSize();
            ContentArea.Content = _settingsView;
            ApplyPhosphor(null);
            SetAppTitle();
            UpdateMenuState(false);
        }

        // Back to the terminal if there is a connection, otherwise home.
        private void NavigateAfterSettings()
        {
            // Checks the live connection state, not the view, so settings or the phonebook opened
            // during a session return to the terminal.
            if (App.ConnectionManager.State == ConnectionState.Connected)
                NavigateToTerminal();
            else
            {
                NavigateToHome();
            }
        }

        private void UpdateMenuState(bool connected)
        {
            RainwireMenuHost.IsVisible = RainwireDeskHost.IsVisible = connected;
            MenuDisconnect.IsEnabled = connected;
            MenuCopy.IsEnabled = connected;
            MenuPaste.IsEnabled = connected;
            MenuSelectAll.IsEnabled = connected;
            MenuSendFile.IsEnabled = connected;
            MenuReceiveFile.IsEnabled = connected;
            MenuSendXY.IsEnabled = connected;
            MenuReceiveXY.IsEnabled = connected;
            MenuLogSession.IsEnabled = connected;
            MenuSnapshot.IsEnabled = connected;
            MenuSaveScreenshot.IsEnabled = connected;
            MenuScrollback.IsEnabled = connected;
            // Only for a connection with a saved username and password to send.
            MenuSendLogin.IsEnabled = connected && _activeConnection != null
                && !string.IsNullOrEmpty(_activeConnection.Username)
                && !string.IsNullOrEmpty(App.CredentialService.GetPassword(_activeConnection.Id));
        }

        private async void OnConnectRequested(Models.SavedConnection connection)
        {
            // In launcher mode each connection gets its own session window.
            if (LaunchesSessions)
            {
                LaunchSession(connection, null, true);
                return;
            }
            _activeConnection = connection;

            string? password = null;
            if (connection.SaveCredentials)
            {
                password = App.CredentialService.GetPassword(connection.Id);
            }

            if (connection.Protocol == Models.ConnectionProtocol.SSH
                && connection.SaveCredentials
                && string.IsNullOrEmpty(password))
            {
                // An SSH entry set to save credentials but with no stored password asks for one; a
                // null answer means the prompt was dismissed and the connect is dropped.
                password = await PromptForPassword(connection);
                if (password == null)
                {
                    if (_returnToCommandLine)
                    {
                        _returnToCommandLine = false;
                        ShowCommandLine("connection cancelled", false);
                    }
                    return;
                }
            }

            // Remember the window before NavigateToTerminal changes what it asks for.
            _preConnectBounds = GetNormalBounds();
            NavigateToTerminal();
            _terminalView!.TerminalCanvas.ResetDisplay();
            _terminalView.ShowConnecting(connection.Name);
            var connectLogShown = System.Diagnostics.Stopwatch.StartNew();

            // User aborted the previous connect; wait for it so the earlier native
            // call can finish its cleanup and the driver is released.
            if (_abortedConnectTask != null)
            {
                Console.Error.WriteLine("[MainWindow] Waiting for previous connect to finish...");
                _terminalView.AppendConnectLog("waiting for the previous attempt to release the line...",
                    ConnectionTracer.LineKind.Info);
                await _abortedConnectTask;
                Console.Error.WriteLine("[MainWindow] Previous connect finished, proceeding");
                _abortedConnectTask = null;
            }

            _connectCancelled = false;
            // The previous source is disposed before a new one is made, so each attempt gets its
            // own token and earlier cancels don't carry over.
            _connectCts?.Dispose();
            _connectCts = new CancellationTokenSource();
            // Subscribed per attempt and removed once the race ends, so a cancel only ever reaches
            // the attempt in progress.
            _terminalView.CancelConnectRequested += OnCancelConnect;
            var tracer = new ConnectionTracer(
                connection,
                (text, kind) => _terminalView?.AppendConnectLog(text, kind),
                status => _terminalView?.SetConnectStatus(status));
            tracer.Start();
            Console.Error.WriteLine($"[MainWindow] Starting ConnectTo for {connection.Host}:{connection.Port}");

            // Race the connect against the configured timeout; Cancel ends the delay early.
            var connectTask = Task.Run(() => _terminalVm.ConnectTo(connection, password));
            var connectTimeoutSec = AppSettings.ValidConnectionTimeout(App.SettingsService.Settings.ConnectionTimeoutSeconds);
            // ValidConnectionTimeout gives whole seconds; for example 30 becomes a 30000 ms delay.
            var timeoutTask = Task.Delay(connectTimeoutSec * 1000, _connectCts.Token);
            var winner = await Task.WhenAny(connectTask, timeoutTask);

            // Win or lose, the attempt is over: a late Cancel must not act on it.
            _terminalView.CancelConnectRequested -= OnCancelConnect;

            // Cancel also ends the delay early, so a cancelled attempt can arrive here with the
            // timeout task as winner and the connect still running; both cases abort the native
            // connect. The disconnect runs off the UI thread so a blocking native call cannot
            // freeze the window.
            if (_connectCancelled || (winner == timeoutTask && !connectTask.IsCompleted))
            {
                Console.Error.WriteLine($"[MainWindow] Connection {(_connectCancelled ? "cancelled" : "timed out")}, interrupting...");
                _terminalVm.ConnectionManager.ConnectAborted = true;
                Task.Run(() =>
                {
                    Console.Error.WriteLine("[MainWindow] Calling syncterm_disconnect...");
                    try { NativeBridge.syncterm_disconnect(); }
                    catch (Exception ex) { Console.Error.WriteLine($"[MainWindow] disconnect failed: {ex.Message}"); }
                    Console.Error.WriteLine("[MainWindow] syncterm_disconnect done");
                });
                // The unfinished connect task is kept so the next OnConnectRequested awaits it
                // before starting another attempt.
                _abortedConnectTask = connectTask;
                // A cancel already navigated home in OnCancelConnect, so the tracer is closed as
                // cancelled and nothing more is shown.
                if (_connectCancelled) { tracer.Complete(false, false, true); return; }
            }

            // On a timeout the connect task may still be running, so it is not awaited here; the
            // result counts as a failure.
            var connected = winner == timeoutTask ? false : await connectTask;
            tracer.Complete(connected, winner == timeoutTask && !connected, _connectCancelled);
            string? sshDebug = null;
            if (connection.Protocol is Models.ConnectionProtocol.SSH or Models.ConnectionProtocol.TelnetS)
                sshDebug = ConnectionManager.GetSshDebugLog();

            if (!connected)
            {
                // A cancel has already hidden the connecting view and gone home, so no failure
                // dialog is shown.
                if (_connectCancelled) return;   // NavigateToHome already ran in OnCancelConnect

                Console.Error.WriteLine("[MainWindow] Showing connection failed message");
                // A blank-login SSH entry that the server refuses gets a hint about saving
                // credentials instead of the raw debug log.
                if (connection.UsesBlankSshLogin && sshDebug is not null
                    && sshDebug.Contains(BlankLoginNeedsCredentials, StringComparison.Ordinal))
                {
                    await ShowMessageBox("TERMinator",
                            $"{connection.Name}: This board wants an SSH username/password: tick Save credentials and enter them in the phonebook entry.", 0);
                }
                else if (connection.Protocol is Models.ConnectionProtocol.SSH or Models.ConnectionProtocol.TelnetS)
                {
                    var dlg = new SshDebugWindow(
                        !string.IsNullOrEmpty(sshDebug)
                            ? sshDebug
                            : $"Connection to {connection.Host}:{connection.Port} failed.\n" +
                              $"Protocol: {connection.Protocol}\n" +
                              $"Username: {connection.Username}\n\n" +
                              "(No SSH debug log was captured — the connection may have failed before SSH negotiation.)");
                    await dlg.ShowDialog(this);
                }
                else
                {
                    var timedOut = winner == timeoutTask;
                    await ShowConnectionFailedDialog(connection.Name, timedOut, connectTimeoutSec);
                }

                _terminalView!.HideConnecting();
                NavigateToHome();
            }
            else
            {
                Console.Error.WriteLine("[MainWindow] Connection succeeded, showing terminal");
                _commandLineSessionConnected = true;

                // Linked connections are not counted in the call total, the last-connected time or
                // the call stats.
                if (!connection.Linked)
                {
                    App.SettingsService.Update(s => s.TotalCalls++);
                    App.PhonebookService.UpdateEntry(connection.Id, c => c.LastConnected = connection.LastConnected);
                    App.CallStatsService.BeginCall(connection);
                }

                // Keep the connect log up until it has finished typing, and for at least the
                // minimum display time.
                var connectLogWait = new List<Task>
                {
                    _terminalView!.WhenConnectLogTypedAsync(MaxConnectLogTypingWait)
                };
                // For example, if the log has been up 0.4 s and the minimum is 1.5 s, a further
                // 1.1 s delay is added alongside the typing wait.
                var held = connectLogShown.Elapsed;
                if (held < MinConnectLogDisplay)
                {
                    connectLogWait.Add(Task.Delay(MinConnectLogDisplay - held));
                }

                await Task.WhenAll(connectLogWait);
                // The user may have left the terminal or the line may have dropped during the
                // wait, so the connected view is only shown when both still hold.
                if (ContentArea.Content != _terminalView || !_terminalVm.IsConnected) return;

                _terminalView.ShowConnected(connection);
                _terminalView.TerminalCanvas.PetsciiMode = ConnectionManager.IsCommodoreMode(connection.ScreenMode);
                _terminalView.TerminalCanvas.DisplayAspect = ConnectionManager.GetDisplayAspect(connection.ScreenMode);
                ApplyCrtToTerminal();

                var fontBitmap = App.ConnectionManager.CachedFontBitmap;
                if (fontBitmap != null)
                    _terminalView.SetFontData(fontBitmap);

                _terminalView.TerminalCanvas.SetFontSmoothing(App.SettingsService.Settings.FontSmoothing);

                var (connectCols, connectRows) = ConnectionManager.GetScreenModeDimensions(connection.ScreenMode);
                // Posted rather than run inline, so the resize happens after the display changes
                // above have been applied.
                Dispatcher.UIThread.InvokeAsync(() => AdjustWindowForTerminal(connectCols, connectRows));
                _terminalView.FocusTerminal();
            }
        }

        private void OnCancelConnect()
        {
            _connectCancelled = true;
            _connectCts?.Cancel();
            _terminalView?.HideConnecting();
            NavigateToHome();
        }
    }
}
