/*
 * Handlers behind the File and View menus and the terminal's right-click menu. They cover
 * phonebook export and import through a file picker and a service, the help and SSH log windows,
 * PNG screenshots, scrollback toggling, and per-session cleanup after a call closes. The async
 * actions report their outcome with a message box or toast, and the try-wrapped saves and imports
 * write failures to standard error and show the message instead of rethrowing. The right-click
 * menu is rebuilt on every opening from current state (connection, selection, clipboard,
 * scrollback, logging), so its labels and enabled flags match that moment, and
 * AttachTerminalContextMenu hooks it at most once per window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using TERMinator.Linux.ViewModels;
using TERMinator.Linux.Views;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Services;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    #region File menu - Phonebook export / import

    /// <summary>
    /// Returns early with a message when the phonebook is empty, so the picker never opens for
    /// nothing; the suggested name is stamped with local date and time to the second.
    /// </summary>
    private async Task ExportPhonebook()
    {
        if (App.PhonebookService.Connections.Count == 0)
        {
            await ShowMessageBox("Export Phonebook",
                "There are no saved connections to export.", MsgBoxIcon.Info);
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Phonebook",
            SuggestedFileName = $"TERMinator_Export_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
            DefaultExtension = "zip",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("TERMinator phonebook") { Patterns = new[] { "*.zip" } },
                new FilePickerFileType("Connections XML") { Patterns = new[] { "*.xml" } },
            },
        });
        // A null file means the picker was cancelled, which ends silently.
        if (file == null) return;

        try
        {
            // The service receives only the local path, so which of the two offered types the user
            // picked reaches it through the file name; it returns the number of connections
            // written.
            var count = PhonebookImportExportService.Export(App.PhonebookService, file.Path.LocalPath);
            await ShowMessageBox("Export Phonebook",
                $"Exported {count} connection{(count == 1 ? "" : "s")}.", MsgBoxIcon.Info);
        }
        catch (Exception ex)
        {
            // The full exception, stack included, goes to standard error while the user sees only
            // the message.
            Console.Error.WriteLine($"Phonebook export failed: {ex}");
            await ShowMessageBox("Export Phonebook",
                "Export failed:\n\n" + ex.Message, MsgBoxIcon.Info);
        }
    }

    /// <summary>
    /// Picks a file, asks replace or merge, imports, then refreshes the views; cancelling either
    /// dialog leaves the phonebook untouched.
    /// </summary>
    private async Task ImportPhonebook()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Phonebook",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("TERMinator phonebook") { Patterns = new[] { "*.zip", "*.xml" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } },
            },
        });
        if (files == null || files.Count == 0) return;

        // Null is cancel; true means replace and false means merge, passed on as replace.Value.
        var replace = await ShowImportChoice();
        if (replace == null) return;

        try
        {
            var count = PhonebookImportExportService.Import(
                App.PhonebookService, files[0].Path.LocalPath, replace.Value);

            // A zero count shows a message and skips the view refresh below.
            if (count == 0)
            {
                await ShowMessageBox("Import Phonebook",
                    "No connections were found in that file.", MsgBoxIcon.Info);
                return;
            }

            // Both the phonebook view model and the home screen's quick connects are reloaded so
            // each shows the imported entries.
            _phonebookVm.Refresh();
            _homeVm.LoadQuickConnects();
            await ShowMessageBox("Import Phonebook",
                $"Imported {count} connection{(count == 1 ? "" : "s")}.", MsgBoxIcon.Info);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Phonebook import failed: {ex}");
            await ShowMessageBox("Import Phonebook",
                "Import failed:\n\n" + ex.Message, MsgBoxIcon.Info);
        }
    }

    /// <summary>Asks whether an import should replace the phonebook or merge into it.
    /// Null if the dialog was cancelled.</summary>
    private async Task<bool?> ShowImportChoice()
    {
        // Starts as null so closing the dialog from its title bar counts as cancel.
        bool? result = null;

        var dialog = new Window
        {
            Title = "Import Phonebook",
            Width = 460,
            Height = 190,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC")),
        };

        var body = new StackPanel { Margin = new Avalonia.Thickness(20) };
        body.Children.Add(new TextBlock
        {
            Text = "Replace the current phonebook with the imported one, "
                + "or merge the imported connections into it?",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 16),
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 10,
        };

        var replaceBtn = new Button { Content = "REPLACE", Width = 110 };
        // Each button sets the result before closing, because ShowDialog completes on close and
        // the method then returns whatever result holds.
        replaceBtn.Click += (_, _) => { result = true; dialog.Close(); };

        var mergeBtn = new Button { Content = "MERGE", Width = 110 };
        mergeBtn.Click += (_, _) => { result = false; dialog.Close(); };

        var cancelBtn = new Button { Content = "CANCEL", Width = 110 };
        cancelBtn.Click += (_, _) => { result = null; dialog.Close(); };

        buttons.Children.Add(replaceBtn);
        buttons.Children.Add(mergeBtn);
        buttons.Children.Add(cancelBtn);
        body.Children.Add(buttons);
        dialog.Content = body;

        // Escape cancels and Return chooses merge, the choice that keeps existing entries.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { result = null; dialog.Close(); }
            else if (e.Key == Key.Return) { result = false; dialog.Close(); }
        };

        // Awaiting ShowDialog waits until the dialog closes; this window is its owner.
        await dialog.ShowDialog(this);
        return result;
    }

    #endregion

    #region File menu - Help

    private void ShowHelp()
    {
        // Keeps a single help window: an open one is only brought forward, and the Closed handler
        // clears the field so the next call creates a new one.
        if (_helpWindow != null) { _helpWindow.Activate(); return; }
        _helpWindow = new HelpWindow();
        _helpWindow.Closed += (_, _) => _helpWindow = null;
        _helpWindow.Show(this);
    }

    private async Task ShowSshDebugLog()
    {
        var tail = ConnectionManager.GetSshDebugLog();
        // A null, empty or whitespace-only log is replaced by hint text so the window never opens
        // blank.
        if (string.IsNullOrWhiteSpace(tail))
        {
            tail = "No SSH debug log has been captured yet.\n\n"
                 + "The log is written while an SSH or Telnet/SSL connection "
                 + "negotiates, so connect to a board using one of those protocols "
                 + "and look again.";
        }
        // Awaited as a modal dialog owned by this window, so the method finishes only when it is
        // closed.
        var win = new SshDebugWindow(tail);
        await win.ShowDialog(this);
    }

    #endregion

    #region File menu - Screenshot

    /// <summary>
    /// Saves a PNG of what the terminal canvas is currently drawing.
    /// </summary>
    private async Task SaveScreenshot()
    {
        if (_terminalView == null) return;

        var bitmap = _terminalView.TerminalCanvas.CaptureSnapshot();
        // CaptureSnapshot yields null until the canvas has rendered at least once.
        if (bitmap == null)
        {
            await ShowMessageBox("TERMinator - Screenshot",
                "Could not capture the terminal - the screen has not been "
                + "rendered yet.", MsgBoxIcon.Info);
            return;
        }

        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Falls back to "TERMinator" with no active connection; each character invalid in file
        // names becomes an underscore, so "A/B" turns into "A_B".
        var name = _activeConnection?.Name ?? "TERMinator";
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Screenshot",
            SuggestedFileName = $"{name}_{stamp}.png",
            DefaultExtension = "png",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("PNG image")
                {
                    Patterns = new[] { "*.png" },
                },
            },
        });

        if (file == null) return;   // cancelled - a pick is never an error

        try
        {
            // File.Create truncates an existing file, which the overwrite prompt has already
            // confirmed; the stream is disposed at the end of the try block.
            using var stream = File.Create(file.Path.LocalPath);
            bitmap.Save(stream); // Bitmap.Save defaults to PNG - no codec to pass
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Screenshot save failed: {ex}");
            await ShowMessageBox("TERMinator - Screenshot",
                "Could not save the screenshot:\n\n" + ex.Message,
                MsgBoxIcon.Info);
        }
    }

    #endregion

    #region View menu - Scrollback

    /// <summary>
    /// View → Scrollback. Toggles between the live screen and a view of everything
    /// that scrolled off the top, with a toast reporting the result.
    /// </summary>
    private void ToggleScrollback()
    {
        if (_terminalView is not { } view) return;
        var canvas = view.TerminalCanvas;

        // False means there was nothing to show. True with IsScrolledBack set means scrollback was
        // entered and gets a usage hint; true otherwise means a return to the live screen, which
        // shows no toast.
        if (!canvas.ToggleScrollback())
        {
            view.ShowToast("Nothing to scroll back to yet");
        }
        else if (canvas.IsScrolledBack)
        {
            view.ShowToast("Scrollback: mouse wheel scrolls, any key returns");
        }

        // Menu items take focus when invoked; hand it back to the terminal so the
        // next keypress goes there.
        view.FocusTerminal();
    }
    #endregion

    #region Right-click menu

    private void AttachTerminalContextMenu()
    {
        // The flag is set before subscribing so repeated calls never add a second handler.
        if (_terminalView == null || _contextMenuHooked) return;
        _contextMenuHooked = true;

        _terminalView.TerminalCanvas.PointerPressed += (_, e) =>
        {
            // Only the right button opens the menu; other presses pass through unhandled.
            if (!e.GetCurrentPoint(_terminalView.TerminalCanvas).Properties.IsRightButtonPressed)
                return;

            ShowTerminalContextMenu();
            // Marking it handled keeps later handlers on the route from acting on the same
            // right-click.
            e.Handled = true;
        };
    }

    /// <summary>
    /// Async void because it is started from an event handler; the clipboard is read before the
    /// menu is built, so the menu opens only after that await.
    /// </summary>
    private async void ShowTerminalContextMenu()
    {
        if (_terminalView == null) return;

        var canvas = _terminalView.TerminalCanvas;

        var connected = _terminalVm.IsConnected;
        var hasClipboard = false;
        // Any failure while reading the clipboard leaves hasClipboard false, which disables Paste.
        try
        {
            var clipboard = Clipboard;
            if (clipboard != null)
            {
                var text = await clipboard.GetTextAsync();
                hasClipboard = !string.IsNullOrEmpty(text);
            }
        }
        catch
        {
            // clipboard access can fail on some desktops
        }

        var menu = new ContextMenu();
        var items = new List<Control>();

        // Local helper that creates an item, binds its click action and appends it, so the order
        // of calls is the order in the menu.
        void Item(string header, bool enabled, Action action)
        {
            var mi = new MenuItem { Header = header, IsEnabled = enabled };
            mi.Click += (_, _) => action();
            items.Add(mi);
        }

        // Copy is enabled only while a selection is in progress.
        Item("Copy", canvas.IsSelecting,
            () => CopyFromTerminal());
        Item("Paste", hasClipboard && connected,
            () => _terminalVm.PasteCommand.Execute(null));
        // The label follows the current scrollback state, and the click runs the same toggle as
        // the View menu.
        Item(canvas.IsScrolledBack ? "Back to Live Screen" : "Scrollback",
            connected, () => ToggleScrollback());
        items.Add(new Separator());

        Item(canvas.UserHideCursor ? "Show Cursor" : "Hide Cursor",
            connected, () =>
            {
                // Toggle rather than set
                canvas.UserHideCursor = !canvas.UserHideCursor;
                // Forces a redraw so the cursor change shows at once.
                canvas.InvalidateVisual();
            });
        items.Add(new Separator());

        Item("Send File (ZMODEM)...", connected,
            () => ShowSendFileDialog());
        items.Add(new Separator());

        // The task is discarded; SaveScreenshot catches its own save errors and reports them.
        Item("Save Screenshot...", connected, () => _ = SaveScreenshot());
        // The snapshot item is left out entirely when IsLinked is true.
        if (!IsLinked)
            Item("Take BBS Snapshot", connected, () => CaptureBbsSnapshot());
        items.Add(new Separator());

        Item(_terminalVm.IsLogging ? "Stop Logging" : "Start Logging",
            connected, () =>
            {
                // One toggle starts or stops, as the label says.
                _terminalVm.ToggleLoggingCommand.Execute(null);
            });
        items.Add(new Separator());

        Item("Disconnect", connected,
            () => _terminalVm.DisconnectCommand.Execute(null));

        // Items are assigned only after the list is complete, and the menu opens anchored to the
        // canvas.
        menu.ItemsSource = items;
        menu.Open(canvas);
    }

    #endregion

    #region Close / cleanup

    /// <summary>
    /// Resets the per-session helpers and clears the board title before refreshing the window
    /// title.
    /// </summary>
    private void CleanupAfterClose()
    {
        _trace.CloseAll();
        _rainwireMenu.Reset();
        _rainwireDesk.Reset();
        _fileDrops.Reset();
        _boardNotifier.Reset();
        _boardTitle = string.Empty;
        SetAppTitle();

        // Snapshot bytes before disconnect clears the counter
        var (sent, received) = _terminalVm.ConnectionManager.LastSessionBytes;
        // The byte totals of the last session close the call record in the stats service.
        App.CallStatsService.EndCall(sent, received);
    }

    #endregion

    #region Idle detection (footer input icon)

    /// <summary>
    /// Stamps the most recent input in UTC, which local clock changes do not shift.
    /// </summary>
    private void OnAnyInput(object? sender, EventArgs e) => _lastInputUtc = DateTime.UtcNow;

    /// <summary>
    /// Clears both the resize guard and the fit guard, then records the normal bounds.
    /// </summary>
    private void CompleteRestore()
    {
        _adjustingSize = false;
        _fitting = false;   // release the fit guard after Restore has landed
        RememberNormalBounds();
    }

    /// <summary>
    /// Unlike restore, only _adjustingSize is cleared; _fitting is left as it was.
    /// </summary>
    private void CompleteMaximize()
    {
        _adjustingSize = false;
        RememberNormalBounds();
    }

    private void OnWindowResize()
    {
        // Always reset the guard — never leave it stuck after any resize completes
        _adjustingSize = false;
    }

    #endregion

    #region Local call-stats panel

    /// <summary>
    /// Builds a text run in the given brush; the bold flag picks the weight, and being internal
    /// static lets other classes reuse it.
    /// </summary>
    internal static Run MakeRun(string text, IBrush brush, bool bold = false) =>
        new Run(text) { Foreground = brush, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal };

    #endregion
}
