/*
 * Builds the main window's secondary dialogs in code: changelog, update prompt, About with its
 * scroller and music, open-source licenses, and the connection-failed notice. It also handles the
 * window's global keys, fullscreen toggling and the auto-login send. Every dialog is shown modally
 * with ShowDialog, and the About dialog opens the licenses dialog as its own child. AddRun and
 * AddLink fill a wrapping TextBlock with styled inlines, and AddLink relies on OpenInBrowser,
 * which falls back to xdg-open when the Avalonia launcher fails. The fullscreen toggle keeps its
 * saved window geometry in fields, so a restore only works after an earlier save.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    private async void ShowChangelogDialog()
    {
        var dialog = MakeDialog("Changelog", 540);

        var accent = new SolidColorBrush(Color.FromRgb(255, 170, 0));
        var dim = new SolidColorBrush(Color.FromRgb(136, 136, 153));
        var body = new SolidColorBrush(Color.FromRgb(204, 204, 204));
        var additions = new SolidColorBrush(Color.FromRgb(85, 221, 85));
        var termPink = new SolidColorBrush(Color.FromRgb(255, 85, 255));
        var termCyan = new SolidColorBrush(Color.FromRgb(85, 255, 255));

        var tb = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        tb.Inlines!.Add(MakeRun("TERM", termPink, true));
        tb.Inlines.Add(MakeRun("inator", termCyan, true));
        tb.Inlines.Add(MakeRun(" - BBS Terminal\n", body));
        tb.Inlines.Add(MakeRun($"Version {AppInfoText.Version}\n\n", dim));

        tb.Inlines.Add(MakeRun("─── What's New ───\n\n", accent, true));
        // Each changelog line is styled by its prefix: a line starting with lowercase 'v' becomes
        // a bold accent heading. A line starting with "• " has the bullet drawn in the accent
        // colour and the rest in green, so "• Fixed x" yields an accent "• " and a green "Fixed
        // x". An empty line matches neither prefix and falls through to a plain blank line.
        foreach (var line in AppInfoText.Changelog)
        {
            if (line.StartsWith('v'))
                tb.Inlines.Add(MakeRun(line + "\n", accent, true));
            else if (line.StartsWith("• "))
            {
                tb.Inlines.Add(MakeRun("• ", accent));
                tb.Inlines.Add(MakeRun(line.Substring(2) + "\n", additions));
            }
            else
                tb.Inlines.Add(MakeRun(line + "\n", additions));
        }

        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Height = 420,
            Margin = new Thickness(20),
            Content = tb,
        };

        // Escape is handled on the dialog itself because this dialog has no button for IsCancel to
        // hook into.
        dialog.KeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };
        await dialog.ShowDialog(this);
    }

    private async void ShowUpdateDialog()
    {
        var win = new UpdateWindow(
            getSessionWarning: () =>
            {
                // Exited entries are pruned first so the count below reflects only windows still
                // running.
                _sessions.RemoveAll(p => p.HasExited);
                int open = _sessions.Count;
                bool live = _terminalVm.IsConnected;
                // The live call and the open-window count pick one of four results. If the call is
                // live with 2 windows, the combined warning is returned. With no call and 1
                // window, the singular text is used; with no call and 3 windows, the plural text
                // names "3". Null means there is nothing to warn about.
                if (live && open > 0)
                    return "Installing hangs up this call and closes your BBS windows.";
                if (live)
                    return "Installing hangs up this call.";
                if (open > 0)
                    return open == 1
                        ? "Installing closes your open BBS window and hangs up its call."
                        : $"Installing closes your {open} open BBS windows and hangs up their calls.";
                return null;
            },
            onConfirmed: () =>
            {
                // The flag is set and the sessions are signalled before Close(), so both are
                // already in place when the main window starts closing.
                _sessionsConfirmed = true;
                SignalSessionsToClose();
                Close();
            },
            openInBrowser: OpenInBrowser);
        await win.ShowDialog(this);
    }

    /// <summary>
    /// Adds a Run to a TextBlock with optional foreground color and bold flag.
    /// </summary>
    private static void AddRun(TextBlock tb, string text, IBrush? brush = null, bool bold = false)
    {
        // The weight is always set explicitly, and the foreground only when a brush is given;
        // otherwise the run inherits the TextBlock's colour.
        var r = new Avalonia.Controls.Documents.Run(text);
        r.FontWeight = bold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
        if (brush is not null) r.Foreground = brush;
        tb.Inlines!.Add(r);
    }

    /// <summary>
    /// Adds a clickable <see cref="TextBlock"/> that opens <paramref name="uri"/> in the user's
    /// browser. Used for credit/license URLs so they don't appear as sealed text.
    /// </summary>
    private void AddLink(TextBlock tb, string text, string uri)
    {
        // The link is its own TextBlock inside an InlineUIContainer because a plain Run cannot
        // take a hand cursor or pointer events. Copying the parent's font keeps it sized like the
        // surrounding text.
        var link = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFAA00")),
            Cursor = new Cursor(StandardCursorType.Hand),
            TextDecorations = Avalonia.Media.TextDecorations.Underline,
            // Match the body text metrics inside the parent TextBlock
            FontFamily = tb.FontFamily,
            FontSize = tb.FontSize,
        };
        link.PointerReleased += (_, e) =>
        {
            // Only a left-button release opens the link; marking it handled stops the event from
            // bubbling to the parent.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            OpenInBrowser(uri);
            e.Handled = true;
        };
        // Baseline alignment keeps the embedded control sitting on the same text line as the runs
        // around it.
        tb.Inlines!.Add(new Avalonia.Controls.Documents.InlineUIContainer(link)
        {
            BaselineAlignment = Avalonia.Media.BaselineAlignment.Baseline
        });
    }

    /// <summary>
    /// Opens <paramref name="uri"/> via Avalonia's launcher with a Linux fallback so it works from
    /// both X11 and Wayland sessions (xdg-open handles the dispatch).
    /// </summary>
    private void OpenInBrowser(string uri)
    {
        // The outer catch covers synchronous failures, such as new Uri throwing on a malformed
        // string, before any task exists.
        try
        {
            // The continuation runs on the default (thread-pool) scheduler, not the UI thread. It
            // starts xdg-open when the launch task faulted or reported false; the || short-circuit
            // avoids reading Result from a faulted task.
            _ = this.Launcher.LaunchUriAsync(new Uri(uri)).ContinueWith(t =>
            {
                if (t.IsFaulted || !t.Result)
                {
                    // With UseShellExecute false, xdg-open is started directly and the uri is
                    // passed as its argument, not as a shell command line. A failure here is only
                    // logged to stderr.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", uri) { UseShellExecute = false }); }
                    catch (System.Exception ex) { Console.Error.WriteLine($"Could not open {uri}: {ex.Message}"); }
                }
            }, System.Threading.Tasks.TaskScheduler.Default);
        }
        catch (System.Exception ex) { Console.Error.WriteLine($"Could not open {uri}: {ex.Message}"); }
    }

    private async void ShowAboutDialog()
    {
        var aboutDialog = MakeDialog("About TERMinator", 540);

        // ───── Top: crack-intro credits scroller ────────────────────
        var aboutPanel = new StackPanel();
        var cracktro = new CracktroScroller(
            ">>> You're looking at a fresh zero day drop from AllaRex <<< " +
            "TERMinator, a fresh new BBS terminal app for people who live their life 64K at a time. " +
            "Greetings to all the crews still pushing pixels in 16 colors, all the SysOps who never sleep, " +
            "and anyone still rocking a 1084S monitor like it's 1989. Special thx to vERDiGRiS (vRDg) " +
            "for providing his excellent skillz and for making textmode look like pixel CG! If this thing " +
            "breaks, you get to keep both pieces. Send fixes, not complaints. >>> end of line <<<")
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        // The scroller is the panel's first child, so it sits above the text body and buttons.
        aboutPanel.Children.Add(cracktro);

        // ───── Bottom: text body + buttons ──────────────────────────
        var bottomPanel = new StackPanel { Margin = new Thickness(20, 16, 20, 12) };
        aboutPanel.Children.Add(bottomPanel);

        var tb = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var termPink = new SolidColorBrush(Color.FromRgb(255, 85, 255));
        var termCyan = new SolidColorBrush(Color.FromRgb(85, 255, 255));
        var accentColor = new SolidColorBrush(Color.FromRgb(255, 170, 0));
        var dim = new SolidColorBrush(Color.FromRgb(136, 136, 153));
        var body = new SolidColorBrush(Color.FromRgb(204, 204, 204));
        var greenColor = new SolidColorBrush(Color.FromRgb(85, 221, 85));

        AddRun(tb, "TERM", termPink,  true);
        AddRun(tb, "inator", termCyan, true);
        AddRun(tb, " - BBS Terminal\n", body);
        AddRun(tb, $"Version {AppInfoText.Version}\n\n", dim);
        AddRun(tb, "─── Credits ───\n\n", accentColor, true);

        // Music attribution doesn't fit AppInfoText.Credits' (label, url) shape — render
        // it as plain text in its own paragraph.
        AddRun(tb, "MOD Tracker Music by Marlow of Quietfield\n\n", greenColor);

        // A credit with a null url is drawn as plain green text; any other becomes a clickable
        // link to its url.
        foreach (var (label, url) in AppInfoText.Credits)
        {
            if (url is null) AddRun(tb, label, greenColor);
            else AddLink(tb, label, url);
        }

        // MaxHeight, unlike the fixed Height used by the other dialogs, lets a short credits list
        // shrink the scroller while a long one scrolls.
        var textScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            MaxHeight = 360,
            Content = tb,
        };
        bottomPanel.Children.Add(textScroller);

        // LastChildFill is off so the OK button keeps its width at the right edge instead of
        // stretching across the rest of the row.
        var buttonRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };

        var licensesBtn = new Button { Content = "Open Source Licenses...", Width = 170, Padding = new Thickness(4, 2) };
        // The licenses dialog is owned by the About dialog, so it stacks modally over it while the
        // About dialog, and its music, stay open.
        licensesBtn.Click += async (_, _) => await ShowLicensesDialog(aboutDialog);
        DockPanel.SetDock(licensesBtn, Dock.Left);
        buttonRow.Children.Add(licensesBtn);

        var okBtn = new Button { Content = "OK", Width = 90, IsDefault = true, IsCancel = true };
        okBtn.Click += (_, _) => aboutDialog.Close();
        DockPanel.SetDock(okBtn, Dock.Right);
        buttonRow.Children.Add(okBtn);

        bottomPanel.Children.Add(buttonRow);

        aboutDialog.Content = aboutPanel;
        // Enter and Escape close the dialog from anywhere in it, on top of the OK button's
        // IsDefault/IsCancel.
        aboutDialog.KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Escape) aboutDialog.Close(); };
        // Tracks the dialog's music for the whole time it's open (it's modal), and
        // guarantees it stops however the dialog closes — OK, Esc, or the X button.
        App.AudioService.PlayAboutMusic();
        // The stop is tied to Closed rather than to the OK button, so the music stops on every
        // close path. The handler is attached before ShowDialog, so it is already in place when
        // the dialog opens.
        aboutDialog.Closed += (_, _) => App.AudioService.StopAboutMusic();
        await aboutDialog.ShowDialog(this);
    }

    /// <summary>
    /// Scrollable Open Source Licenses dialog reachable from the About window.
    /// </summary>
    private async System.Threading.Tasks.Task ShowLicensesDialog(Avalonia.Controls.Window owner)
    {
        var licDialog = MakeDialog("Open Source Licenses", 640);

        var licPanel = new StackPanel { Margin = new Thickness(20) };

        var licText = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        AddRun(licText, "TERMinator includes the following open source software:\n\n");
        AddRun(licText, "SyncTERM 1.8b\nCopyright 2007 Dana Whitfield\nLicense: GNU GPL v2\n");
        AddLink(licText, "syncterm.net",                                  "https://syncterm.net");
        AddRun(licText, "\n\n────────────────────────────────────────\n\n");

        AddRun(licText, "cryptlib\nCopyright 1992-2023 Morgan Ashby\nLicense: Sleepycat License\n");
        AddLink(licText, "cryptlib.com",                                  "https://www.cryptlib.com");
        AddRun(licText, "\n\n────────────────────────────────────────\n\n");

        AddRun(licText, "libxmp 4.6.0\nCopyright 1996-2024 Lee Harrow & Sam Penwick\nLicense: MIT\n");
        AddLink(licText, "github.com/libxmp/libxmp",                      "https://github.com/libxmp/libxmp");
        AddRun(licText, "\n\n────────────────────────────────────────\n\n");

        AddRun(licText, "LibVLC / LibVLCSharp / VideoLAN.LibVLC\nCopyright VideoLAN\nLicense: LGPL 2.1\nSource: ");
        AddLink(licText, "code.videolan.org/videolan/LibVLCSharp",        "https://code.videolan.org/videolan/LibVLCSharp");
        AddRun(licText, "\n\n────────────────────────────────────────\n\n");

        AddRun(licText, "libsndfile\nCopyright 1999-2023 Robin Calder and contributors\nLicense: GNU LGPL 2.1 (with libogg, libvorbis, FLAC, Opus under BSD; mpg123, LAME under LGPL)\n");
        AddLink(licText, "github.com/libsndfile/libsndfile",              "https://github.com/libsndfile/libsndfile");
        AddRun(licText, "\n\n────────────────────────────────────────\n\n");

        AddRun(licText, "libjxl (JPEG XL)\nCopyright the JPEG XL Project Authors\nLicense: BSD 3-Clause (with Brotli, Highway under MIT / Apache 2.0; Little CMS under MIT)\n");
        AddLink(licText, "github.com/libjxl/libjxl",                      "https://github.com/libjxl/libjxl");
        AddRun(licText, "\n\n────────────────────────────────────────\n\n");

        AddRun(licText, "CommunityToolkit.Mvvm\nCopyright Microsoft\nLicense: MIT\n");
        AddLink(licText, "github.com/CommunityToolkit/dotnet",            "https://github.com/CommunityToolkit/dotnet");
        AddRun(licText, "\n\n────────────────────────────────────────\n\n");

        AddRun(licText, "Avalonia UI\nCopyright AvaloniaUI OC\nLicense: MIT\n");
        AddLink(licText, "github.com/AvaloniaUI/Avalonia",                "https://github.com/AvaloniaUI/Avalonia");

        licPanel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Height = 360,
            Content = licText,
        });

        var licOk = new Button
        {
            Content = "OK",
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            IsDefault = true,
            IsCancel = true,
        };
        licOk.Click += (_, _) => licDialog.Close();
        licPanel.Children.Add(licOk);

        licDialog.Content = licPanel;
        licDialog.KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Escape) licDialog.Close(); };

        await licDialog.ShowDialog(owner);
    }

    private async System.Threading.Tasks.Task SendLoginSequence()
    {
        // Nothing is sent without an active connection, or if either the stored username or the
        // stored password is null or empty.
        if (_activeConnection == null) return;

        var username = _activeConnection.Username;
        var password = App.CredentialService.GetPassword(_activeConnection.Id);
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return;

        MenuSendLogin.IsEnabled = false;
        try
        {
            await App.ConnectionManager.SendLoginSequenceAsync(username, password);
        }
        finally
        {
            // The item is re-enabled only if the connection is still up, so it stays disabled
            // after a send during which the line dropped or that threw.
            if (App.ConnectionManager.State == ConnectionState.Connected)
                MenuSendLogin.IsEnabled = true;
        }
    }

    // Alt+Enter toggles fullscreen
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Alt+Enter is checked first, so it toggles fullscreen on any screen, with or without a
        // connection.
        if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Alt) != 0)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
        else if (e.Key == Key.I && (e.KeyModifiers & KeyModifiers.Alt) != 0 && MenuSendLogin.IsEnabled)
        {
            // The login send is fire-and-forget; its own finally block restores the menu state.
            _ = SendLoginSequence();
            e.Handled = true;
        }
        else if (_terminalView != null && ContentArea.Content == _terminalView)
        {
            // Consume the Alt keys themselves on the terminal screen while connected.
            if ((e.Key == Key.LeftAlt || e.Key == Key.RightAlt) && _terminalVm.IsConnected)
            {
                e.Handled = true;
            }
        }
    }

    private void OnWindowKeyUp(object? sender, KeyEventArgs e)
    {
        // This mirrors the key-down rule for releases, so the terminal screen swallows both the
        // press and the release of Alt.
        if (_terminalView != null && ContentArea.Content == _terminalView)
        {
            // Consume Alt key releases on the terminal screen while connected.
            if ((e.Key == Key.LeftAlt || e.Key == Key.RightAlt) && _terminalVm.IsConnected)
            {
                e.Handled = true;
            }
        }
    }

    private void ToggleFullScreen()
    {
        // A restore needs an earlier save. WindowState is restored before position and size so
        // that the geometry is applied to the restored state.
        if (_isFullScreen)
        {
            // Restore previous state
            WindowState = _savedWindowState;
            // The saved coordinates are cast back to int because PixelPoint takes integer pixels.
            Position = new Avalonia.PixelPoint((int)_savedLeft, (int)_savedTop);
            Width = _savedWidth;
            Height = _savedHeight;
            MainMenu.IsVisible = true;
            _isFullScreen = false;
        }
        else
        {
            // Save current state and go fullscreen
            _savedWindowState = WindowState;
            _savedTop = Position.Y;
            _savedLeft = Position.X;
            _savedWidth = Width;
            _savedHeight = Height;
            MainMenu.IsVisible = false;
            WindowState = WindowState.FullScreen;
            _isFullScreen = true;
        }
    }

    private async System.Threading.Tasks.Task ShowConnectionFailedDialog(string bbsName, bool timedOut, int timeoutSec)
    {
        var title = timedOut ? "CONNECTION TIMED OUT" : "CONNECTION FAILED";
        // With timedOut true and timeoutSec 15, the message reads "Could not reach <name> within
        // 15 seconds."; otherwise the generic failure text is used and timeoutSec is ignored.
        var message = timedOut
            ? $"Could not reach {bbsName} within {timeoutSec} seconds."
            : $"Failed to connect to {bbsName}.";

        var dlg = new Window
        {
            Title = title,
            Width = 380,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC")),
        };

        var panel = new StackPanel { Margin = new Thickness(24) };

        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFAA00")),
            Margin = new Thickness(0, 0, 0, 12)
        });

        panel.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 14,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC")),
            Margin = new Thickness(0, 0, 0, 20)
        });

        var btn = new Button
        {
            Content = "OK",
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };
        btn.Click += (_, _) => dlg.Close();

        // Activating the window and focusing OK on open lets Enter dismiss the dialog at once,
        // without a click first.
        dlg.Opened += (_, _) =>
        {
            dlg.Activate();
            btn.Focus();
        };

        panel.Children.Add(btn);
        dlg.Content = panel;
        // Without IsCancel on the button, Escape is handled here together with Enter.
        dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape || e.Key == Key.Enter) dlg.Close(); };
        await dlg.ShowDialog(this);
    }
}
