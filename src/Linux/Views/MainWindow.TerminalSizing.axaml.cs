using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.RainwireWm;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    // Prompter for the password-auth fallback. Returns null when the dialog
    // is cancelled.
    private async Task<string?> PromptForPassword(SavedConnection connection)
    {
        // No username on file: ask for one too, rather than handing ssh an
        // empty login name (which falls back to whoever is running TERMinator).
        bool needUsername = string.IsNullOrEmpty(connection.Username);
        var dialog = new Window
        {
            Title = $"Password for {connection.Host}",
            Width = 400,
            Height = needUsername ? 250 : 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC")),
        };

        var stack = new StackPanel { Margin = new Avalonia.Thickness(20) };

        TextBox? usernameBox = null;
        if (needUsername)
        {
            stack.Children.Add(new TextBlock { Text = "Username:", Margin = new Avalonia.Thickness(0, 0, 0, 8) });
            usernameBox = new TextBox { Margin = new Avalonia.Thickness(0, 0, 0, 12) };
            stack.Children.Add(usernameBox);
        }

        stack.Children.Add(new TextBlock { Text = needUsername ? "Password:" : $"Password for {connection.Username}@{connection.Host}:", Margin = new Avalonia.Thickness(0, 0, 0, 8) });

        var passwordBox = new TextBox { Margin = new Avalonia.Thickness(0, 0, 0, 16), PasswordChar = '•' };
        stack.Children.Add(passwordBox);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        string? result = null;
        var connectButton = new Button { Content = "Connect", Width = 90, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        connectButton.Click += (_, _) =>
        {
            // A typed username replaces the saved one only when it isn't blank, and it is trimmed.
            // A blank entry leaves the connection unchanged.
            if (usernameBox is not null && !string.IsNullOrWhiteSpace(usernameBox.Text))
                connection.Username = usernameBox.Text!.Trim();
            result = passwordBox.Text;
            dialog.Close(true);
        };

        var cancelButton = new Button { Content = "Cancel", Width = 90 };
        cancelButton.Click += (_, _) => dialog.Close(false);

        buttonPanel.Children.Add(connectButton);
        buttonPanel.Children.Add(cancelButton);
        stack.Children.Add(buttonPanel);

        dialog.Content = stack;

        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter mirrors the Connect button exactly, so keyboard and mouse give the same
                // result.
                if (usernameBox is not null && !string.IsNullOrWhiteSpace(usernameBox.Text))
                    connection.Username = usernameBox.Text!.Trim();
                result = passwordBox.Text;
                dialog.Close(true);
            }
            else if (e.Key == Key.Escape)
            {
                dialog.Close(false);
            }
        };

        var dialogResult = await dialog.ShowDialog<object?>(this);
        // Only a true result counts as confirmed. Closing the window any other way returns null,
        // and nothing is saved.
        if (dialogResult is bool do_save && do_save)
        {
            if (connection.SaveCredentials && result is not null)
            {
                App.CredentialService.SavePassword(connection.Id, result);
            }
            // The phonebook is updated only when the username box was shown and produced a name.
            if (usernameBox is not null && !string.IsNullOrEmpty(connection.Username))
            {
                // Remember the username they gave us — otherwise we'd ask every
                // connection from now on.
                App.PhonebookService.Update(connection);
            }
            return result;
        }

        return null;
    }

    /// <summary>
    /// Handle a link-open request from the terminal. Addresses come from escape
    /// sequences on the far end of the connection, so the scheme is vetted
    /// before anything is handed off.
    /// </summary>
    private void OpenBoardLink(string url)
    {
        // Disallowed schemes return without refocusing the terminal.
        if (!OscExtras.IsAllowedUri(url))
            return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no handler for the scheme, or none configured: nothing to do */ }
        _terminalView?.FocusTerminal();   // don't strand the keyboard off-window
    }

    private async Task<bool> OnConfirmDelete(string name)
    {
        var dialog = new Window
        {
            Title = "Confirm Delete",
            Width = 360,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC")),
        };

        var stack = new StackPanel { Margin = new Avalonia.Thickness(20) };

        stack.Children.Add(new TextBlock
        {
            Text = $"Delete connection \"{name}\"?",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 16),
        });

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        bool confirmed = false;
        var deleteButton = new Button { Content = "DELETE", Width = 90, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        // Closing the window by any other means leaves confirmed false, so it counts as a cancel.
        deleteButton.Click += (_, _) => { confirmed = true; dialog.Close(); };

        var cancelButton = new Button { Content = "Cancel", Width = 90 };
        cancelButton.Click += (_, _) => { dialog.Close(); };

        buttonPanel.Children.Add(deleteButton);
        buttonPanel.Children.Add(cancelButton);
        stack.Children.Add(buttonPanel);

        dialog.Content = stack;
        await dialog.ShowDialog(this);
        return confirmed;
    }

    private void OnTerminalDimensionsChanged(int cols, int rows)
    {
        // Defer by one tick to break re-entry cycles.
        Dispatcher.UIThread.InvokeAsync(() => AdjustWindowForTerminal(cols, rows));
    }

    private void AdjustWindowForTerminal(int cols, int rows)
    {
        if (_terminalView is null) return;

        // Terminal grid contribution to window pixels:
        //   width  = cols × 8
        //   height = rows × the font's cell height.
        int cellWidth = _terminalView.TerminalCanvas.FontDataHeight;
        double termW = cols * 8.0;
        // When the profile has a display aspect, this height is replaced below. The aspect then
        // decides the shape, not rows times the cell.
        double termH = rows * (double)cellWidth;

        // Window aspect tracks the active profile's display aspect when it has
        // one, so termH just follows from termW.
        if (_terminalView.TerminalCanvas.DisplayAspect is { } adapt and > 0)
            termH = termW / adapt;

        // Non-terminal chrome measured straight from the rendered visual tree.
        // Falls back to a generous guess on first apply before the layout has
        // run.
        double chromeW = Width - ContentArea.Bounds.Width;
        double chromeH = Height - ContentArea.Bounds.Height;
        // Before the first layout, ContentArea has no bounds, so the difference is zero or NaN.
        // The fixed guesses are used until real measurements exist.
        if (chromeW <= 0 || double.IsNaN(chromeW)) chromeW = 16;
        if (chromeH <= 0 || double.IsNaN(chromeH)) chromeH = 60;

        // Status bar height contribution.
        double statusBarH = _terminalView.StatusBarActualHeight;
        if (statusBarH <= 0) statusBarH = 28;   // first-apply guess
        // Stored for OnBoundsChanged, which subtracts it when computing canvas height on user
        // resizes.
        _statusBarHeight = statusBarH;

        // Remember the canvas aspect so later user resizes keep it.
        _terminalAspectRatio = termW / termH;
        _aspectRatioLocked = true;

        // Keep the current width; solve Height so the canvas matches the
        // terminal's aspect.
        double newHeight = Math.Ceiling(termH * ((Width - chromeW) / termW)) + statusBarH + chromeH;

        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        double screenW = (screen?.WorkingArea.Width ?? 1600) / (screen?.Scaling ?? 1);
        double screenH = (screen?.WorkingArea.Height ?? 900) / (screen?.Scaling ?? 1);

        double newWidth = Width;

        // On a small monitor the derived height overflows: cap it at the
        // screen and shrink the width so the canvas keeps its aspect.
        if (newHeight > screenH)
        {
            newHeight = screenH;
            // Solves the width from the capped height with the same scale factor, so the canvas
            // keeps termW:termH. The status bar and chrome are subtracted before scaling because
            // they don't scale.
            newWidth = termW * ((newHeight - chromeH - statusBarH) / termH) + chromeW;
        }
        // The minimum size wins over the aspect. At the minimums the canvas shape can drift from
        // the terminal's.
        newHeight = Math.Max(newHeight, MinHeight);
        newWidth = Math.Max(newWidth, MinWidth);

        // Setting Width and Height below raises bounds changes. This flag makes OnBoundsChanged
        // ignore them instead of treating them as a user drag.
        _adjustingSize = true;
        Width = newWidth;
        Height = newHeight;
        // Seeds the previous bounds for OnBoundsChanged. Its width and height must be positive, or
        // the first user drag would only be recorded, not corrected.
        _lastTerminalBounds = new Rect(0, 0, newWidth, newHeight);

        // Pull the window back on-screen if it now overflows the bottom or right edge.
        if (Position.Y + newHeight > screenH)
            Position = new PixelPoint(Position.X, Math.Max(0, (int)(screenH - newHeight)));
        if (Position.X + newWidth > screenW)
            Position = new PixelPoint(Math.Max(0, (int)(screenW - newWidth)), Position.Y);

        // The flag is cleared on a later dispatcher pass, not here. Bounds notifications from the
        // assignments above can still arrive after this method returns.
        Dispatcher.UIThread.Post(() => _adjustingSize = false);
    }

    /// <summary>
    /// Called after every bounds change. Given the new total size, derives the
    /// other axis from the remembered chrome so the terminal canvas keeps its
    /// aspect. Works correctly regardless of whether the user grew or shrank
    /// the window.
    /// </summary>
    private void OnBoundsChanged(Rect bounds)
    {
        RememberNormalBounds();
        // Normal bounds are remembered even for changes this class makes itself. Only the aspect
        // correction is skipped.
        if (_adjustingSize || _fitting) return;

        // While unlocked, a home-screen aspect may still apply to a normal,
        // visible window: the dragged axis drives the other one.
        if (!_aspectRatioLocked && HomeResizeAspect() is { } anchoredAspect &&
            IsVisible && WindowState == WindowState.Normal && !_isFullScreen)
        {
            Rect previous = _lastHomeBounds;
            _lastHomeBounds = bounds;
            // The first event after a reset only records bounds. Without a previous size it can't
            // tell which edge moved.
            if (previous.Width <= 0 || previous.Height <= 0)
                return;

            var (anchoredChromeW, anchoredChromeH) = ContentChrome();
            double anchoredCanvasW = Math.Max(1, bounds.Width - anchoredChromeW);
            double anchoredCanvasH = Math.Max(1, bounds.Height - anchoredChromeH);
            // A tolerance of 0.01 stops the correction from fighting rounding. Each correction is
            // rounded to whole pixels, so an exact match is rare.
            if (Math.Abs(anchoredCanvasW / anchoredCanvasH - anchoredAspect) < 0.01)
                return;

            bool byWidth = Math.Abs(bounds.Width - previous.Width) > 0.5;
            bool byHeight = Math.Abs(bounds.Height - previous.Height) > 0.5;
            if (!byWidth && !byHeight)
                return;

            _adjustingSize = true;
            // Only a pure height change drives the width. A width change, or both changing
            // together (as in a corner drag), drives the height.
            if (byHeight && !byWidth)
                Width = Math.Max(MinWidth, Math.Round(anchoredCanvasH * anchoredAspect + anchoredChromeW));
            else
                Height = Math.Max(MinHeight, Math.Round(anchoredCanvasW / anchoredAspect + anchoredChromeH));
            _lastHomeBounds = new Rect(0, 0, Width, Height);
            Dispatcher.UIThread.Post(() => _adjustingSize = false);
            return;
        }

        if (!_aspectRatioLocked || _terminalAspectRatio <= 0) return;
        // Skip while maximized or fullscreen.
        if (WindowState == WindowState.Maximized || WindowState == WindowState.FullScreen || _isFullScreen)
        {
            // Clearing the previous bounds makes the first resize after leaving maximized or
            // fullscreen a record-only step. Otherwise the jump from the full-screen size would be
            // read as a drag.
            _lastTerminalBounds = default;
            return;
        }

        var prev = _lastTerminalBounds;
        _lastTerminalBounds = bounds;
        if (prev.Width <= 0 || prev.Height <= 0) return;

        // Single source of truth for what's not the terminal canvas.
        var (chromeW, chromeH) = ContentChrome();
        double canvasW = Math.Max(1, bounds.Width - chromeW);
        // Unlike canvasW, this is not clamped to 1. A window too short to hold the chrome and
        // status bar gives zero or less and is left alone.
        double canvasH = bounds.Height - chromeH - _statusBarHeight;

        if (canvasH <= 0) return;
        if (Math.Abs(canvasW / canvasH - _terminalAspectRatio) < 0.01) return;

        bool wChanged = Math.Abs(bounds.Width  - prev.Width)  > 0.5;
        bool hChanged = Math.Abs(bounds.Height - prev.Height) > 0.5;
        if (!wChanged && !hChanged) return;

        _adjustingSize = true;
        if (hChanged && !wChanged)
            // Vertical edge drag → width follows the locked profile canvas aspect.
            Width  = Math.Max(MinWidth,  Math.Round(canvasH * _terminalAspectRatio + chromeW));
        else
            // Horizontal or both → height follows the profile canvas aspect.
            Height = Math.Max(MinHeight, Math.Round(canvasW / _terminalAspectRatio + _statusBarHeight + chromeH));
        // The corrected size becomes the new reference. The next event then compares against what
        // this method set, not the size the user dragged to.
        _lastTerminalBounds = new Rect(0, 0, Width, Height);
        Dispatcher.UIThread.Post(() => _adjustingSize = false);
    }

    private void OnZmodemDetected(int direction)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // RainWire file drops have their own explicit send/receive plan. Consume
            // the detector event before the generic ZMODEM picker can open.
            if (_fileDrops.HandleZmodem(direction))
                return;

            if (!App.SettingsService.Settings.AutoDetectZmodem)
            {
                // With auto-detect off, the detection is still cleared so the pending flag doesn't
                // stay set.
                NativeBridge.syncterm_clear_zmodem_detected();
                return;
            }
            // -100 opens the receive dialog and -101 opens the send picker. Any other value does
            // nothing here.
            if (direction == -100)
            {
                ShowReceiveTransfer();
            }
            else if (direction == -101)
            {
                ShowSendFileDialog();
            }
        });
    }

    private async void ShowReceiveTransfer()
    {
        App.ConnectionManager.SetTransferInProgress(true);
        var dlg = new TransferDialog(App.ConnectionManager);
        dlg.StartReceive();
        _trace.TransferStarted();
        try { await dlg.ShowDialog(this); }
        finally { _trace.TransferEnded(); }
        _rainwireDesk.RefocusAfterDialog();
        NativeBridge.syncterm_clear_zmodem_detected();
    }

    private async void ShowSendFileDialog()
    {
        _trace.TransferStarted();
        try { await ShowSendFileDialogCore(); }
        finally { _trace.TransferEnded(); }
    }

    private async Task ShowSendFileDialogCore()
    {
        var storageProvider = StorageProvider;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select file(s) to send",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("All Files") { Patterns = ["*"] }],
        });

        if (files.Count > 0)
        {
            var paths = files.Select(f => f.Path.LocalPath).ToArray();
            App.ConnectionManager.SetTransferInProgress(true);
            var dlg = new TransferDialog(App.ConnectionManager);
            dlg.StartSend(paths);
            await dlg.ShowDialog(this);
            _rainwireDesk.RefocusAfterDialog();
            NativeBridge.syncterm_clear_zmodem_detected();
        }
        else
        {
            // A cancelled picker must still clear the detection, or the pending transfer state
            // would remain.
            NativeBridge.syncterm_clear_zmodem_detected();
        }
    }

    private async void RunDropSend(string[] paths)
    {
        App.ConnectionManager.SetTransferInProgress(true);
        var dlg = new TransferDialog(App.ConnectionManager);
        dlg.StartSend(paths);
        _trace.TransferStarted();
        try { await dlg.ShowDialog(this); }
        finally { _trace.TransferEnded(); }
        _rainwireDesk.RefocusAfterDialog();
        NativeBridge.syncterm_clear_zmodem_detected();
    }

    private async void ShowXmodemSendDialog(int mode, string protocolName)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = $"Select a file to send via {protocolName}",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("All Files") { Patterns = ["*"] }],
        });
        if (files.Count == 0)
            return;

        App.ConnectionManager.SetTransferInProgress(true);
        var dlg = new TransferDialog(App.ConnectionManager) { Title = $"{protocolName} Upload" };
        dlg.StartXmodemSend(files[0].Path.LocalPath, mode);
        await dlg.ShowDialog(this);
        _rainwireDesk.RefocusAfterDialog();
    }

    private async void ShowXmodemReceive(int mode, string protocolName)
    {
        string? saveTo = null;
        // Bit 4 selects the path that saves to a file chosen here. Flag 512 is added only after a
        // file is picked, so cancelling returns with no transfer started.
        if ((mode & 4) != 0)
        {
            // This receive writes the bytes to a file: start the picker in
            // the configured Download folder and suggest a filename.
            // SuggestedFileName alone doesn't change the initial directory,
            // so the folder is resolved explicitly.
            var dir = App.SettingsService.Settings.DownloadDirectory;
            if (string.IsNullOrWhiteSpace(dir))
                dir = AppSettings.GetDefaultDownloadDir();
            // Failures creating or resolving the folder are swallowed. The picker then opens at
            // its default location instead.
            try { Directory.CreateDirectory(dir); } catch { }
            IStorageFolder? startIn = null;
            try { startIn = await StorageProvider.TryGetFolderFromPathAsync(dir); } catch { }

            var saveFile = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the incoming XMODEM file as",
                SuggestedFileName = "download.bin",
                SuggestedStartLocation = startIn,
                ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType("All Files") { Patterns = ["*"] }],
            });
            if (saveFile is null)
                return;
            saveTo = saveFile.Path.LocalPath;
            mode |= 512;
        }

        App.ConnectionManager.SetTransferInProgress(true);
        var dlg = new TransferDialog(App.ConnectionManager) { Title = $"{protocolName} Download" };
        dlg.StartXmodemReceive(saveTo, mode);
        await dlg.ShowDialog(this);
        _rainwireDesk.RefocusAfterDialog();
    }
}
