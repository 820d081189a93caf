/*
 * Builds the main window's small code-built dialogs (quick-connect picker, changelog, about box,
 * licenses) and the helpers behind the terminal copy, snapshot and diagnostic-mode commands. Each
 * dialog is a RetroWindow-styled Window assembled in code, owned by this window (the licenses box
 * by the about box), and shown modally, so the calling handler resumes only after it closes and
 * then acts on what the user chose. Diagnostic mode lives in static fields shared by every
 * MainWindow; SetDiagOn and SetDiagMode change it, forward the mode to the native terminal core,
 * and redraw the Diag menu on all open main windows. Snapshot capture and quick-connect changes
 * hand their results to the view models so the phonebook and home views reload.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WpfAnimatedGif;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;
using TERMinator.Windows.ViewModels;

namespace TERMinator.Windows.Views;

public partial class MainWindow : Window, Controls.ICommandLineHost
{
    // ── Quick Connect picker ─────────────────────────────────────────────────

    private void OnPickQuickConnect(int slot)
    {
        // With an empty phonebook the picker would be an empty list, so the user is told to add
        // entries and no dialog opens.
        var connections = App.PhonebookService.Connections;
        if (connections.Count == 0)
        {
            MessageBox.Show("No phonebook entries. Add connections in the Phonebook first.",
                "No Connections", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Window
        {
            Title  = "Select Connection",
            Width  = 520,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner  = this,
            ResizeMode = ResizeMode.NoResize,
            Style  = (Style)FindResource("RetroWindow"),
        };

        // The list sits above a button row; each item carries its SavedConnection in Tag, which is
        // read back after the dialog closes.
        var panel = new StackPanel { Margin = new Thickness(16) };
        var list  = new ListBox
        {
            Height = 440,
            Background = (Brush)FindResource("BackgroundDarkBrush"),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            Foreground = (Brush)FindResource("AccentGreenBrush"),
        };
        foreach (var conn in connections)
        {
            var item = new ListBoxItem
            {
                Content    = $"{conn.Name}  —  {conn.DisplayAddress}",
                Tag        = conn,
                Foreground = (Brush)FindResource("AccentGreenBrush"),
                Padding    = new Thickness(8, 6, 8, 6)
            };
            list.Items.Add(item);
        }
        // Double-clicking a blank area leaves SelectedItem null, so it is ignored; otherwise
        // setting DialogResult closes the dialog as if SELECT were pressed.
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem != null) dialog.DialogResult = true; };

        // CLEAR and SELECT both end the dialog with DialogResult true, so this flag is the only
        // way to tell them apart afterwards.
        bool cleared = false;
        var btnPanel = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var clearBtn = new Button { Content = "CLEAR", Width = 90, Style = (Style)FindResource("DangerButton") };
        clearBtn.Click += (_, _) => { cleared = true; dialog.DialogResult = true; };
        DockPanel.SetDock(clearBtn, Dock.Left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // SELECT starts disabled and the SelectionChanged handler below enables it once an item is
        // picked, so Enter cannot accept an empty choice.
        var selectBtn = new Button { Content = "SELECT", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true, IsEnabled = false };
        selectBtn.Click += (_, _) => { dialog.DialogResult = true; };
        list.SelectionChanged += (_, _) => selectBtn.IsEnabled = list.SelectedItem != null;
        // IsCancel lets Escape or CANCEL close with DialogResult false, which skips both branches
        // below and leaves the slot unchanged.
        var cancelBtn = new Button { Content = "CANCEL", Width = 90, IsCancel = true };
        right.Children.Add(selectBtn);
        right.Children.Add(cancelBtn);
        btnPanel.Children.Add(clearBtn);
        btnPanel.Children.Add(right);

        panel.Children.Add(list);
        panel.Children.Add(btnPanel);
        dialog.Content = panel;

        // ShowDialog blocks until the dialog closes; null or false (closed or cancelled) changes
        // nothing.
        if (dialog.ShowDialog() == true)
        {
            if (cleared)
            {
                _homeVm.ClearQuickConnect(slot);
            }
            else if (list.SelectedItem is ListBoxItem { Tag: SavedConnection conn })
            {
                _homeVm.SetQuickConnect(slot, conn);
            }
        }
    }

    // ── Terminal view access ─────────────────────────────────────────────────

    private void CopyFromTerminal()
    {
        // CopySelectionToClipboard reports false when nothing was copied; only then is the whole
        // screen selected and copied, and that selection stays in place afterwards.
        if (_terminalView != null && !_terminalView.TerminalCanvas.CopySelectionToClipboard())
        {
            // No selection — fall back to copying the whole screen
            _terminalView.TerminalCanvas.SelectAll();
            _terminalView.TerminalCanvas.CopySelectionToClipboard();
        }
    }

    private void SelectAllInTerminal()
    {
        // Does nothing when no terminal view exists.
        _terminalView?.TerminalCanvas.SelectAll();
    }

    // ── BBS snapshot ─────────────────────────────────────────────────────────

    /// <summary>
    /// Captures the current terminal screen as a snapshot of the active connection.
    /// A capture failure is reported to the user.
    /// </summary>
    private void CaptureBbsSnapshot()
    {
        // A snapshot needs both a rendered canvas and the connection it belongs to; without either
        // the command is ignored without any message.
        if (_terminalView == null || _activeConnection == null)
        {
            return;
        }

        try
        {
            // A null result from CaptureAndSave is treated as the screen not being rendered yet,
            // which is a warning rather than an error.
            if (App.SnapshotService.CaptureAndSave(_terminalView.TerminalCanvas, _activeConnection) == null)
            {
                MessageBox.Show(this,
                    "Could not capture the terminal — the screen has not been rendered yet.",
                    "TERMinator - Snapshot", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reloading both view models lets the new snapshot appear in the phonebook and on the
            // quick-connect tiles.
            _phonebookVm.Refresh();
            _homeVm.LoadQuickConnects();
        }
        catch (Exception ex)
        {
            // Any exception from capture or refresh is shown with its message instead of escaping
            // the menu command.
            MessageBox.Show(this, $"Failed to save snapshot:\n\n{ex.Message}",
                "TERMinator - Snapshot", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Menu handlers ────────────────────────────────────────────────────────


    private void MenuExit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MenuChangelog_Click(object sender, RoutedEventArgs e)
    {
        // SizeToContent.Height with a fixed width lets the dialog fit the 420-pixel scroll area
        // plus its margins.
        var changelogDialog = new Window
        {
            Title                 = "Changelog",
            Width                 = 540,
            SizeToContent         = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner                 = this,
            ResizeMode            = ResizeMode.NoResize,
            Style                 = (Style)FindResource("RetroWindow"),
        };
        // PreviewKeyDown catches Enter before child controls handle it; the dialog has no buttons,
        // so this and the title bar are its ways to close.
        changelogDialog.PreviewKeyDown += (_, args) => { if (args.Key == Key.Return) changelogDialog.Close(); };

        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextPrimaryBrush") };
        var amber = (Brush)FindResource("AccentAmberBrush");
        var dim   = (Brush)FindResource("TextSecondaryBrush");
        var green = new SolidColorBrush(Color.FromRgb(0x55, 0xDD, 0x55));
        var magenta = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0xFF));
        var cyan    = new SolidColorBrush(Color.FromRgb(0x55, 0xFF, 0xFF));

        tb.Inlines.Add(MakeRun("TERM", magenta, true));
        tb.Inlines.Add(MakeRun("inator", cyan, true));
        tb.Inlines.Add(MakeRun(" - BBS Terminal\n", tb.Foreground, false));
        tb.Inlines.Add(MakeRun("Version 1.1.7\n\n", dim, false));
        tb.Inlines.Add(MakeRun("─── What's New ───\n\n", amber, true));

        foreach (var line in AppInfoText.Changelog)
        {
            // Any line starting with 'v' is drawn as an amber bold heading; for example "v1.1.7"
            // becomes a heading while "• Fixed X" falls to the bullet branch.
            if (line.StartsWith('v'))
                tb.Inlines.Add(MakeRun(line + "\n", amber, true));
            else if (line.StartsWith("• "))
            {
                // The bullet glyph and its text get separate colours; line[2..] drops the
                // two-character "• " prefix so it is not printed twice.
                tb.Inlines.Add(MakeRun("• ", amber, false));
                tb.Inlines.Add(MakeRun(line[2..] + "\n", green, false));
            }
            else
                tb.Inlines.Add(MakeRun(line + "\n", green, false));
        }

        changelogDialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height  = 420,
            Margin  = new Thickness(20),
            Content = tb
        };

        changelogDialog.ShowDialog();
    }

    private void MenuCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // UpdateWindow gets two callbacks: the first returns a warning about what installing would
        // close, or null when nothing needs a warning; the second runs when installing should
        // proceed.
        var win = new UpdateWindow(this, () =>
        {
            // Entries that report HasExited are dropped first, so the count below covers only
            // sessions still running.
            _sessions.RemoveAll(p => p.HasExited);
            int open = _sessions.Count;
            // An active call takes precedence: with one BBS window open and a live connection the
            // first message is used, not the single-window one.
            if (_terminalVm.IsConnected)
                return open > 0
                    ? "Installing hangs up this call and closes your BBS windows."
                    : "Installing hangs up this call.";
            if (open > 0)
                return open == 1
                    ? "Installing closes your open BBS window and hangs up its call."
                    : $"Installing closes your {open} open BBS windows and hangs up their calls.";
            return null;
        }, () =>
        {
            // The flag is set and the signal raised before Close, so code waiting on the signal or
            // checking the flag during closing sees the sessions as already confirmed.
            _sessionsConfirmed = true;
            _closeSessionsSignal?.Set();
            Close();
        });
        win.ShowDialog();
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        var amber = (Brush)FindResource("AccentAmberBrush");
        var green = new SolidColorBrush(Color.FromRgb(0x55, 0xDD, 0x55));

        var aboutDialog = new Window
        {
            Title                 = "About TERMinator",
            Width                 = 540,
            SizeToContent         = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner                 = this,
            ResizeMode            = ResizeMode.NoResize,
            Style                 = (Style)FindResource("RetroWindow"),
        };

        // Local helper so credit lines can pass null and get the green default colour.
        void AddRun(TextBlock target, string text, Brush? brush, bool bold) =>
            target.Inlines.Add(MakeRun(text, brush ?? green, bold));

        var root = new StackPanel();
        // The scrolling banner heads the dialog, above the body panel that holds the credits and
        // buttons.
        root.Children.Add(new Controls.CracktroScroller(
            ">>> You're looking at a fresh zero day drop from AllaRex <<< TERMinator, a fresh new BBS terminal app for people who live their life 64K at a time. Greetings to all the crews still pushing pixels in 16 colors, all the SysOps who never sleep, and anyone still rocking a 1084S monitor like it's 1989. Special thx to vOXELWRAiTH (vXW) for providing his excellent skillz and for making textmode look like pixel CG! If this thing breaks, you get to keep both pieces. Send fixes, not complaints. >>> end of line <<<"));

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 12) };
        root.Children.Add(body);

        // MaxHeight rather than Height lets short credits shrink the dialog while long ones scroll
        // past 360 pixels.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 360,
        };
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground   = (Brush)FindResource("TextPrimaryBrush"),
        };
        AddRun(tb, "TERM", new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0xFF)), true);
        AddRun(tb, "inator", new SolidColorBrush(Color.FromRgb(0x55, 0xFF, 0xFF)), true);
        AddRun(tb, " - BBS Terminal\n", tb.Foreground, false);
        AddRun(tb, "Version 1.1.7\n\n", (Brush)FindResource("TextSecondaryBrush"), false);
        AddRun(tb, "─── Credits ───\n\n", amber, true);
        AddRun(tb, "MOD Tracker Music by Jester of Sanity\n\n", null, false);

        // Credit lines with a URL become clickable links.
        foreach (var (text, url) in AppInfoText.Credits)
        {
            if (url == null)
                AddRun(tb, text, null, false);
            else
                Link(tb, text, url);
        }

        scroll.Content = tb;
        body.Children.Add(scroll);

        // LastChildFill is off so the OK button keeps its width at the right edge instead of
        // stretching over the row.
        var btnPanel = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };

        var licensesBtn = new Button { Content = "Open Source Licenses...", Width = 170, Padding = new Thickness(4, 2, 4, 2) };
        // The licenses dialog is owned by the about box, so it centres over it and stays modal
        // above it.
        licensesBtn.Click += (_, _) => ShowLicensesDialog(aboutDialog);
        DockPanel.SetDock(licensesBtn, Dock.Left);
        btnPanel.Children.Add(licensesBtn);

        // OK is both default and cancel, so Enter and Escape each close the dialog.
        var okBtn = new Button { Content = "OK", Width = 90, IsDefault = true, IsCancel = true };
        okBtn.Click += (_, _) => aboutDialog.Close();
        DockPanel.SetDock(okBtn, Dock.Right);
        btnPanel.Children.Add(okBtn);

        body.Children.Add(btnPanel);
        aboutDialog.Content = root;

        // Play the about-box music while the dialog is open
        App.AudioService.PlayAboutMusic();

        // Music starts before ShowDialog blocks, and this Closed handler is the only place it
        // stops, covering OK, Escape and the title-bar close alike.
        aboutDialog.Closed += (_, _) =>
        {
            App.AudioService.StopAboutMusic();
        };

        aboutDialog.ShowDialog();
    }

    /// <summary>The diagnostic mode menu items, in the same order as DiagModeNames.</summary>
    private MenuItem[] DiagModeItems() =>
        new[] { MenuDiagTerminator, MenuDiagSyncterm, MenuDiagOldSyncterm, MenuDiagAnsi, MenuDiagDumb };

    /// <summary>Sets this window's Diag menu visibility/checkmarks from the static state.</summary>
    private void RefreshDiagMenu()
    {
        // The whole Diag menu is hidden while diagnostic mode is off.
        MenuDiag.Visibility = s_diagOn ? Visibility.Visible : Visibility.Collapsed;
        // Mode 0 shows the plain header; for example with diagnostics on and s_diagMode 2 the
        // header reads "_Diag (" plus DiagModeNames[2] plus ")", where the underscore marks the
        // access key.
        MenuDiag.Header = s_diagOn && s_diagMode != 0 ? $"_Diag ({DiagModeNames[s_diagMode]})" : "_Diag";
        var items = DiagModeItems();
        // Exactly one item is checked, the one whose index equals the current mode; a mode outside
        // the array's range checks none.
        for (int i = 0; i < items.Length; i++)
            items[i].IsChecked = i == s_diagMode;
    }

    /// <summary>Refreshes the Diag menu on every open main window (the state is shared).</summary>
    private static void RefreshAllDiagMenus()
    {
        // Every open MainWindow reads the same static fields, so each one redraws its own menu
        // from them.
        foreach (var w in Application.Current.Windows.OfType<MainWindow>())
            w.RefreshDiagMenu();
    }

    private static void SetDiagMode(int mode)
    {
        // The static field is updated first so the menu refresh below reflects the new mode even
        // if the native call fails.
        s_diagMode = mode;

        // Mirror the choice into the terminal core.
        try { NativeBridge.syncterm_set_term_mode(mode); } catch (Exception) { }

        RefreshAllDiagMenus();
    }

    private static void SetDiagOn(bool on)
    {
        s_diagOn = on;
        // Turning diagnostics off also resets the mode to 0, so a later re-enable starts from mode
        // 0 rather than the old choice.
        if (!on)
            SetDiagMode(0);
        RefreshAllDiagMenus();
    }

    private void ShowLicensesDialog(Window owner)
    {
        var dialog = new Window
        {
            Title = "Open Source Licenses",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Style = (Style)FindResource("RetroWindow"),
        };

        // Panel order is the scrolling license text, then the button row.
        var panel = new StackPanel { Margin = new Thickness(20) };

        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
        };

        AddText(tb, "TERMinator includes the following open source software:\n\n");

        AddText(tb, "SyncTERM 1.8b\n");
        AddText(tb, "Copyright 2007 Stephen Hurd\n");
        AddText(tb, "License: GNU GPL v2\n");
        Link(tb, "syncterm.net", "https://syncterm.net");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "cryptlib\n");
        AddText(tb, "Copyright 1992-2023 Peter Gutmann\n");
        AddText(tb, "License: Sleepycat License\n");
        Link(tb, "cryptlib.com", "https://www.cryptlib.com");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "libxmp 4.6.0\n");
        AddText(tb, "Copyright 1996-2024 Claudio Matsuoka & Hipolito Carraro Jr\n");
        AddText(tb, "License: MIT\n");
        Link(tb, "github.com/libxmp/libxmp", "https://github.com/libxmp/libxmp");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "LibVLC / LibVLCSharp / VideoLAN.LibVLC.Windows\n");
        AddText(tb, "Copyright VideoLAN\n");
        AddText(tb, "License: LGPL 2.1\n");
        AddText(tb, "Source: ");
        Link(tb, "code.videolan.org/videolan/LibVLCSharp", "https://code.videolan.org/videolan/LibVLCSharp");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "libsndfile 1.2.2\n");
        AddText(tb, "Copyright 1999-2023 Erik de Castro Lopo and contributors\n");
        AddText(tb, "License: GNU LGPL 2.1 (bundles libogg, libvorbis, FLAC, Opus under BSD; mpg123, LAME under LGPL)\n");
        Link(tb, "github.com/libsndfile/libsndfile", "https://github.com/libsndfile/libsndfile");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "libjxl 0.12.0 (JPEG XL)\n");
        AddText(tb, "Copyright the JPEG XL Project Authors\n");
        AddText(tb, "License: BSD 3-Clause. Bundled with Brotli, Highway, Little CMS, the GCC runtime and winpthreads; license texts are in the jxl\\licenses folder\n");
        Link(tb, "github.com/libjxl/libjxl", "https://github.com/libjxl/libjxl");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "NAudio\n");
        AddText(tb, "Copyright Mark Heath\n");
        AddText(tb, "License: MIT\n");
        Link(tb, "github.com/naudio/NAudio", "https://github.com/naudio/NAudio");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "CommunityToolkit.Mvvm\n");
        AddText(tb, "Copyright Microsoft\n");
        AddText(tb, "License: MIT\n");
        Link(tb, "github.com/CommunityToolkit/dotnet", "https://github.com/CommunityToolkit/dotnet");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "WpfAnimatedGif\n");
        AddText(tb, "Copyright Thomas Levesque\n");
        AddText(tb, "License: Apache 2.0\n");
        Link(tb, "github.com/XamlAnimatedGif/WpfAnimatedGif", "https://github.com/XamlAnimatedGif/WpfAnimatedGif");

        AddText(tb, "\n\n────────────────────────────────────────\n\n");

        AddText(tb, "System.Security.Cryptography.ProtectedData\n");
        AddText(tb, "Copyright Microsoft / .NET Foundation\n");
        AddText(tb, "License: MIT\n");
        Link(tb, "github.com/dotnet/runtime", "https://github.com/dotnet/runtime");

        // A fixed 360-pixel height with automatic scrollbars keeps the dialog size steady however
        // long the list grows.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 360,
            Content = tb,
        };
        panel.Children.Add(scroll);

        var btnPanel = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        btnPanel.LastChildFill = false;

        // Diagnostic-mode toggle.
        var diagButton = new Button { Content = s_diagOn ? "Diag on" : "Diag off", Width = 90 };
        diagButton.Click += (_, _) =>
        {
            // The new state is saved to settings before it is applied, carrying over the last code
            // pages and last connection id into a fresh AppSettings object.
            var next = !s_diagOn;
            AppSettingsService.Save(new AppSettings
            {
                DiagMode = next,
                LastCpInput = App.SettingsService.Settings.LastCpInput,
                LastCpOutput = App.SettingsService.Settings.LastCpOutput,
                LastConnectionUuid = App.SettingsService.Settings.LastConnectionUuid,
            });

            // SetDiagOn redraws the Diag menu on every main window; turning it off also resets the
            // mode to 0.
            SetDiagOn(next);
            diagButton.Content = next ? "Diag on" : "Diag off";

            // The banner appears only when switching on, naming the label new snapshots will
            // carry.
            if (next)
                ShowDiagBanner($"Exp DIAG ENABLED! New Snapshots flagged as {DiagBadge.CurrentLabel}");
        };
        DockPanel.SetDock(diagButton, Dock.Left);
        btnPanel.Children.Add(diagButton);

        // As in the about box, OK serves as both default and cancel so Enter or Escape closes the
        // dialog.
        var okBtn = new Button { Content = "OK", Width = 90, IsDefault = true, IsCancel = true };
        okBtn.Click += (_, _) => dialog.Close();
        DockPanel.SetDock(okBtn, Dock.Right);
        btnPanel.Children.Add(okBtn);

        panel.Children.Add(btnPanel);
        dialog.Content = panel;
        dialog.ShowDialog();
    }
}
