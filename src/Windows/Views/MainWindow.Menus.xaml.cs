/*
 * Builds the window's menu bar and layered host grid in code, then handles what its menu items and
 * window events lead to: closing, phonebook import and export, screenshots, the SSH log viewer,
 * the help window and the terminal's right-click menu. OnClosing runs in up to three passes. It
 * confirms open sessions on the main window, cancels the first close of a visible window in favour
 * of PowerOffAndCloseAsync, and finally saves bounds and disconnects. A session window stores its
 * bounds per board through SettingsService.Update. The main window writes its size and position
 * into Settings and calls Save. Event handlers at the end marshal requests onto the dispatcher or
 * unhook themselves after their first run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TERMinator.Windows.Effects;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;
using TERMinator.Windows.ViewModels;
using TERMinator.Windows.Controls;

namespace TERMinator.Windows.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    /// <summary>
    /// These fields stay null until InitializeComponent assigns them, so no handler that touches
    /// them may run before it.
    /// </summary>
    internal Menu MainMenu;
    internal MenuItem MenuPhonebook;
    internal MenuItem MenuImportPhonebook;
    internal MenuItem MenuExportPhonebook;
    internal MenuItem MenuSaveScreenshot;
    internal MenuItem MenuSnapshot;
    internal MenuItem MenuExit;
    internal MenuItem MenuCopy;
    internal MenuItem MenuPaste;
    internal MenuItem MenuSelectAll;
    internal MenuItem MenuDisconnect;
    internal MenuItem MenuSendLogin;
    internal MenuItem MenuModemSpeed;
    internal MenuItem MenuLogSession;
    internal MenuItem MenuSshLog;
    internal MenuItem MenuSendFile;
    internal MenuItem MenuReceiveFile;
    internal MenuItem MenuZmodem8k;
    internal MenuItem MenuSendXY;
    internal MenuItem MenuSendXmodem128;
    internal MenuItem MenuSendXmodem;
    internal MenuItem MenuSendYmodem;
    internal MenuItem MenuReceiveXY;
    internal MenuItem MenuRecvXmodem;
    internal MenuItem MenuRecvYmodem;
    internal MenuItem MenuRecvYmodemG;
    internal MenuItem MenuFullScreen;
    internal MenuItem MenuBossKey;
    internal MenuItem MenuScrollback;
    internal MenuItem MenuCommandLine;
    internal MenuItem MenuSideBySideHome;
    internal MenuItem MenuPhosphorColor;
    internal MenuItem MenuPhosphorGreen;
    internal MenuItem MenuPhosphorAmber;
    internal MenuItem MenuPhosphorWhite;
    internal MenuItem MenuCrt;
    internal MenuItem MenuModemLights;
    internal MenuItem MenuAlwaysOnTop;
    internal MenuItem MenuSettings;
    internal MenuItem MenuBootSequence;
    internal MenuItem MenuScreensaver;
    internal MenuItem MenuKeyClicks;
    internal MenuItem MenuMultiWindow;
    internal MenuItem MenuLinkedWindows;
    internal MenuItem MenuDiag;
    internal MenuItem MenuDiagTerminator;
    internal MenuItem MenuDiagSyncterm;
    internal MenuItem MenuDiagOldSyncterm;
    internal MenuItem MenuDiagAnsi;
    internal MenuItem MenuDiagDumb;
    internal MenuItem MenuHelp;
    internal MenuItem MenuChangelog;
    internal MenuItem MenuCheckUpdates;
    internal MenuItem MenuAbout;
    /// <summary>
    /// The hosts are added to one Grid in this order, so each later host draws above the earlier
    /// ones, and CrtPowerHost is topmost.
    /// </summary>
    internal ContentControl ContentArea;
    internal Grid EngineHost;
    internal Grid RainwireDeskHost;
    internal Grid RainwireMenuHost;
    internal Grid FxOverlayHost;
    internal Grid CrtPowerHost;

    /// <summary>
    /// Builds the window: the main menu docked on top, and the content area
    /// with the engine, desk, menu, effects and power-on hosts layered over it.
    /// </summary>
    public void InitializeComponent()
    {
        Style = (Style)FindResource("RetroWindow");
        MenuPhonebook       = NewMenuItem("_Phonebook");
        MenuImportPhonebook = NewMenuItem("_Import Phonebook...");
        MenuExportPhonebook = NewMenuItem("_Export Phonebook...");
        MenuSaveScreenshot  = NewMenuItem("Save _Screenshot...");
        MenuSnapshot        = NewMenuItem("Take BBS Snapshot");
        MenuExit            = NewMenuItem("E_xit");

        MenuCopy      = NewMenuItem("_Copy");
        MenuPaste     = NewMenuItem("_Paste");
        MenuSelectAll = NewMenuItem("Select _All");

        MenuDisconnect = NewMenuItem("_Disconnect");
        MenuSendLogin  = NewMenuItem("Send _Login");
        MenuModemSpeed = NewMenuItem("Modem _Speed");
        MenuLogSession = NewMenuItem("_Log Session");
        MenuSshLog     = NewMenuItem("SSH Debug Log");

        MenuSendFile      = NewMenuItem("_Send File (ZMODEM)...");
        MenuReceiveFile   = NewMenuItem("_Receive File (ZMODEM)...");
        MenuZmodem8k      = NewMenuItem("ZMODEM 8K Blocks");
        MenuSendXmodem128 = NewMenuItem("XMODEM (128)");
        MenuSendXmodem    = NewMenuItem("XMODEM");
        MenuSendYmodem    = NewMenuItem("YMODEM");
        MenuSendXY        = NewMenuItem("Send (X/YMODEM)", MenuSendXmodem128, MenuSendXmodem, MenuSendYmodem);
        MenuRecvXmodem    = NewMenuItem("XMODEM");
        MenuRecvYmodem    = NewMenuItem("YMODEM");
        MenuRecvYmodemG   = NewMenuItem("YMODEM-G");
        MenuReceiveXY     = NewMenuItem("Receive (X/YMODEM)", MenuRecvXmodem, MenuRecvYmodem, MenuRecvYmodemG);

        MenuFullScreen     = NewMenuItem("_Full Screen");
        MenuBossKey        = NewMenuItem("_Boss Key");
        MenuScrollback     = NewMenuItem("_Scrollback");
        MenuCommandLine    = NewMenuItem("_Command Line");
        MenuSideBySideHome = NewMenuItem("Side-by-Side Home");
        MenuPhosphorGreen  = NewMenuItem("Green");
        MenuPhosphorAmber  = NewMenuItem("Amber");
        MenuPhosphorWhite  = NewMenuItem("White");
        MenuPhosphorColor  = NewMenuItem("Color");
        MenuCrt            = NewMenuItem("CRT Effect");
        MenuModemLights    = NewMenuItem("Modem Lights");
        MenuAlwaysOnTop    = NewMenuItem("Always on _Top");

        MenuSettings        = NewMenuItem("_Settings...");
        MenuBootSequence    = NewMenuItem("Boot Sequence");
        MenuScreensaver     = NewMenuItem("Screensaver");
        MenuKeyClicks       = NewMenuItem("Key Clicks");
        MenuMultiWindow     = NewMenuItem("Multi-Window");
        MenuLinkedWindows   = NewMenuItem("Linked Windows");
        MenuDiagTerminator  = NewMenuItem("TERMinator");
        MenuDiagSyncterm    = NewMenuItem("SyncTERM");
        MenuDiagOldSyncterm = NewMenuItem("Old SyncTERM");
        MenuDiagAnsi        = NewMenuItem("ANSI");
        MenuDiagDumb        = NewMenuItem("Dumb");
        MenuDiag            = NewMenuItem("Diagnostics", MenuDiagTerminator, MenuDiagSyncterm,
                                          MenuDiagOldSyncterm, MenuDiagAnsi, MenuDiagDumb);
        // Each diagnostic item's Tag is its mode, its index in DiagModeNames.
        (MenuDiagTerminator.Tag, MenuDiagSyncterm.Tag, MenuDiagOldSyncterm.Tag, MenuDiagAnsi.Tag, MenuDiagDumb.Tag) = ("0", "1", "2", "3", "4");
        // The toggles tick and untick themselves on a click, raising Checked/Unchecked.
        foreach (var toggle in new[] { MenuZmodem8k, MenuSideBySideHome, MenuModemLights, MenuAlwaysOnTop, MenuBootSequence,
                                       MenuScreensaver, MenuKeyClicks, MenuMultiWindow, MenuLinkedWindows })
            toggle.IsCheckable = true;
        // Only a linked window shows Always on Top (SetUpSessionWindow).
        MenuAlwaysOnTop.Visibility = Visibility.Collapsed;

        MenuHelp         = NewMenuItem("_Help");
        MenuChangelog    = NewMenuItem("_Changelog");
        MenuCheckUpdates = NewMenuItem("Check for _Updates");
        MenuAbout        = NewMenuItem("_About");

        MainMenu = new Menu();
        MainMenu.Items.Add(NewMenuItem("_File", MenuPhonebook, MenuImportPhonebook, MenuExportPhonebook,
            new Separator(), MenuSaveScreenshot, MenuSnapshot, new Separator(), MenuExit));
        MainMenu.Items.Add(NewMenuItem("_Edit", MenuCopy, MenuPaste, MenuSelectAll));
        MainMenu.Items.Add(NewMenuItem("_Connection", MenuDisconnect, MenuSendLogin, MenuModemSpeed,
            MenuLogSession, MenuSshLog));
        MainMenu.Items.Add(NewMenuItem("_Transfer", MenuSendFile, MenuReceiveFile, MenuZmodem8k,
            new Separator(), MenuSendXY, MenuReceiveXY));
        MainMenu.Items.Add(NewMenuItem("_View", MenuFullScreen, MenuBossKey, MenuScrollback, MenuCommandLine,
            MenuSideBySideHome, new Separator(),
            NewMenuItem("_Phosphor", MenuPhosphorColor, MenuPhosphorGreen, MenuPhosphorAmber, MenuPhosphorWhite), MenuCrt, MenuModemLights, MenuAlwaysOnTop));
        MainMenu.Items.Add(NewMenuItem("_Options", MenuSettings, MenuBootSequence, MenuScreensaver,
            MenuKeyClicks, MenuMultiWindow, MenuLinkedWindows, MenuDiag));
        MainMenu.Items.Add(NewMenuItem("_Help", MenuHelp, MenuChangelog, MenuCheckUpdates,
            new Separator(), MenuAbout));

        MenuExit.Click         += MenuExit_Click;
        MenuChangelog.Click    += MenuChangelog_Click;
        MenuCheckUpdates.Click += MenuCheckUpdates_Click;
        MenuAbout.Click        += MenuAbout_Click;

        ContentArea      = new ContentControl();
        EngineHost       = new Grid();
        RainwireDeskHost = new Grid();
        RainwireMenuHost = new Grid();
        FxOverlayHost    = new Grid();
        CrtPowerHost     = new Grid();

        var hostGrid = new Grid();
        hostGrid.Children.Add(ContentArea);
        hostGrid.Children.Add(EngineHost);
        hostGrid.Children.Add(RainwireDeskHost);
        hostGrid.Children.Add(RainwireMenuHost);
        hostGrid.Children.Add(FxOverlayHost);
        hostGrid.Children.Add(CrtPowerHost);

        var root = new DockPanel();
        DockPanel.SetDock(MainMenu, Dock.Top);
        root.Children.Add(MainMenu);
        root.Children.Add(hostGrid);
        Content = root;
    }

    /// <summary>
    /// Adds each child in order, whether it is a MenuItem or a Separator; with no children the item
    /// is a plain clickable leaf.
    /// </summary>
    private static MenuItem NewMenuItem(string header, params object[] children)
    {
        var item = new MenuItem { Header = header };
        foreach (var child in children)
            item.Items.Add(child);
        return item;
    }

    /// <summary>
    /// Every OnClosing pass that gets past the power-off step sets _sessionClosing, then saves
    /// bounds and disconnects.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Only the main window asks about sessions, and only until it has been confirmed once, so
        // a later close pass does not ask again.
        if (!IsSession && !_sessionsConfirmed)
        {
            // Exited processes are pruned first so the count reflects live sessions only; if none
            // remain, the window closes without asking.
            _sessions.RemoveAll(p => p.HasExited);
            if (_sessions.Count > 0)
            {
                // A declined confirmation cancels the close and leaves both flags untouched.
                if (!ConfirmCloseSessions(_sessions.Count))
                {
                    e.Cancel = true;
                    return;
                }
                _sessionsConfirmed = true;
                // The shared close signal is raised only if one exists.
                _closeSessionsSignal?.Set();
            }
        }
        // The first close of a visible window is cancelled and handed to
        // PowerOffAndCloseAsync.
        if (!_poweredOffForClose && IsVisible && WindowState != WindowState.Minimized)
        {
            // The flag is set before the call so that any later close skips this branch; a hidden
            // or minimized window skips it at once and closes without the animation.
            e.Cancel = true;
            _poweredOffForClose = true;
            PowerOffAndCloseAsync();
            return;
        }
        _sessionClosing = true;
        if (IsSession)
        {
            // Remember where this board's session window was, so its
            // next side-by-side launch lands where this one did.
            if (GetNormalBounds() is { } sessionBounds && App.SessionConnection is { } sessionBoard)
                App.SettingsService.Update(s =>
                    s.SessionWindowBounds[sessionBoard.Id] =
                        [sessionBounds.Left, sessionBounds.Top,
                         sessionBounds.Right, sessionBounds.Bottom]);
            // The session disconnects before base.OnClosing runs.
            if (_terminalVm.IsConnected)
                _terminalVm.DisconnectCommand.Execute(null);
            base.OnClosing(e);
            // Force-exit if a connect is still in flight; otherwise let
            // WPF shut down normally.
            if (App.ConnectionManager.NativeConnectInProgress)
                Environment.Exit(0);
            return;
        }

        // Save window bounds
        var settings = App.SettingsService.Settings;
        // In full screen, Width and Height describe the full-screen size, so the state and size
        // saved on entering full screen are stored instead.
        if (_isFullScreen)
        {
            settings.WindowMaximized = _savedWindowState == WindowState.Maximized;
            settings.WindowWidth     = _savedWidth;
            settings.WindowHeight    = _savedHeight;
        }
        else
        {
            settings.WindowMaximized = WindowState == WindowState.Maximized;
            // A maximized or minimized window keeps the last saved Width and Height, so its
            // restore size is not overwritten.
            if (WindowState == WindowState.Normal)
            {
                settings.WindowWidth  = Width;
                settings.WindowHeight = Height;
            }
        }
        // Save the pre-connect bounds if there are any; otherwise save current
        var rectToSave = _preConnectBounds ?? GetNormalBounds();
        if (rectToSave is { } r)
            settings.WindowBounds = new[] { r.Left, r.Top, r.Right, r.Bottom };
        // The main window writes Settings directly and persists it once here, whereas the session
        // path goes through Update.
        App.SettingsService.Save();
        if (_terminalVm.IsConnected)
            _terminalVm.DisconnectCommand.Execute(null);
        base.OnClosing(e);
        if (App.ConnectionManager.NativeConnectInProgress)
            Environment.Exit(0);
    }

    /// <summary>
    /// Exports every saved connection to a zip or XML file the user picks; an empty phonebook stops
    /// with a notice before any dialog opens.
    /// </summary>
    public void ExportPhonebook()
    {
        if (App.PhonebookService.Connections.Count == 0)
        {
            MessageBox.Show(this, "There are no saved connections to export.",
                "Export Phonebook", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export Phonebook",
            Filter     = "TERMinator phonebook (*.zip)|*.zip|Connections XML (*.xml)|*.xml",
            DefaultExt = ".zip",
            FileName   = $"TERMinator_Export_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
        };
        // ShowDialog returns a nullable bool, so both false and null count as a cancel.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var count = PhonebookImportExportService.Export(App.PhonebookService, dlg.FileName);
            // The plural follows the count, so 1 gives "Exported 1 connection." and 3 gives
            // "Exported 3 connections.".
            MessageBox.Show(this, $"Exported {count} connection{(count == 1 ? "" : "s")}.",
                "Export Phonebook", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from the export is shown as a warning and not rethrown.
            MessageBox.Show(this, "Export failed:\n\n" + ex.Message,
                "Export Phonebook", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads connections from a file the user picks, either replacing or merging into the
    /// phonebook, then refreshes the views that list them.
    /// </summary>
    public void ImportPhonebook()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title           = "Import Phonebook",
            Filter          = "TERMinator phonebook (*.zip;*.xml)|*.zip;*.xml|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(this) != true) return;

        // Ask up front whether to replace or merge, so a cancel aborts
        // before anything is touched.
        var mode = MessageBox.Show(this,
            "Replace the current phonebook with the imported one?\n\n" +
            "Yes  - discard the existing connections\n" +
            "No   - merge the imported connections into the current list",
            "Import Phonebook",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
        // No is the default button, so pressing Enter merges.
        if (mode == MessageBoxResult.Cancel) return;

        try
        {
            // replace is true only for Yes; No merges.
            var count = PhonebookImportExportService.Import(
                App.PhonebookService, dlg.FileName, replace: mode == MessageBoxResult.Yes);
            // A zero count warns and returns before the views are refreshed.
            if (count == 0)
            {
                MessageBox.Show(this, "No connections were found in that file.",
                    "Import Phonebook", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Refresh whatever is showing the phonebook right now.
            _phonebookVm.Refresh();
            // Home's quick-connect list is reloaded as well as the phonebook view.
            _homeVm.LoadQuickConnects();

            MessageBox.Show(this, $"Imported {count} connection{(count == 1 ? "" : "s")}.",
                "Import Phonebook", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Import failed:\n\n" + ex.Message,
                "Import Phonebook", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Keeps a single help window: a second request activates the open one, and the Closed handler
    /// clears the field so the next request creates a new window.
    /// </summary>
    private void ShowHelp()
    {
        if (_helpWindow != null)
        {
            _helpWindow.Activate();
            return;
        }
        _helpWindow = new HelpWindow { Owner = this };
        _helpWindow.Closed += (_, _) => _helpWindow = null;
        _helpWindow.Show();
    }

    /// <summary>
    /// Help > SSH Debug Log — shows the SSH transport log captured while a
    /// connection negotiates.
    /// </summary>
    private void ShowSshDebugLog()
    {
        // The log is read through ConnectionManager's static accessor, so it does not depend on
        // the current window's connection.
        string coreLog = ConnectionManager.GetSshDebugLog();

        // A whitespace-only log counts as empty and is replaced by guidance text.
        if (string.IsNullOrWhiteSpace(coreLog))
            coreLog = "No SSH debug log has been captured yet.\n\nThe log is written while an SSH or Telnet/SSL connection negotiates, so connect to a board using one of those protocols and look again.";

        var win = new SshDebugWindow(coreLog)
        {
            Owner = this,
        };
        // The viewer is modal and blocks this window until it closes.
        win.ShowDialog();
    }

    /// <summary>
    /// Renders the terminal screen to a PNG file the user picks. The file name
    /// is stamped so repeated captures never clobber an earlier one.
    /// </summary>
    private void SaveScreenshot()
    {
        // Without a terminal view there is nothing to capture, so it returns silently.
        if (_terminalView == null) return;

        var image = _terminalView.TerminalCanvas.CaptureSnapshot();
        if (image == null)
        {
            MessageBox.Show(this, "Could not capture the terminal — the screen has not been rendered yet.",
                "TERMinator - Screenshot", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The stamp has one-second resolution.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The active board's name is used, or "TERMinator" when no connection is set; each invalid
        // file-name character becomes an underscore, so "My:BBS" turns into "My_BBS".
        string board = _activeConnection?.Name ?? "TERMinator";
        foreach (char c in Path.GetInvalidFileNameChars())
            board = board.Replace(c, '_');

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Save Screenshot",
            Filter     = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
            FileName   = $"{board}_{stamp}.png",
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            // File.Create replaces an existing file of the chosen name.
            using (var stream = File.Create(dlg.FileName))
                encoder.Save(stream);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the screenshot:\n\n" + ex.Message,
                "TERMinator - Screenshot", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Right-click context menu over the terminal — Copy, Paste, Scrollback,
    /// Hide Cursor, Send File, Save Screenshot, Take BBS Snapshot, Logging,
    /// Disconnect. Copy needs a selection; the rest need a connection.
    /// </summary>
    private void BuildTerminalContextMenu()
    {
        // The menu is rebuilt on every right-click, so its labels and enabled states reflect the
        // moment it opens.
        if (_terminalView == null) return;

        var menu   = new ContextMenu();
        var canvas = _terminalView.TerminalCanvas;
        bool connected = _terminalVm.IsConnected;

        // A local helper adds an item that is enabled or greyed out and runs the given action on
        // click.
        void Add(string header, bool enabled, Action action)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        // Copy depends only on an active selection and is enabled even when disconnected.
        Add("Copy", canvas.IsSelecting, () =>
        {
            var text = canvas.CopySelection();
            if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
        });
        // Paste needs both text on the clipboard and a live connection; the text is sent as typed
        // input.
        Add("Paste", Clipboard.ContainsText() && connected, () =>
        {
            var text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text)) _terminalVm.SendString(text);
        });
        Add(canvas.IsScrolledBack ? "Back to Live Screen" : "Scrollback",
            connected, ToggleScrollback);

        menu.Items.Add(new Separator());

        // The new cursor setting is written to the canvas, the home view model and the saved
        // settings, so all three agree.
        Add(canvas.UserHideCursor ? "Show Cursor" : "Hide Cursor", connected, () =>
        {
            bool hide = !canvas.UserHideCursor;
            canvas.UserHideCursor = hide;
            _homeVm.HideCursor = hide;
            App.SettingsService.Update(s => s.UserHideCursor = hide);
        });

        menu.Items.Add(new Separator());

        Add("Send File (ZMODEM)...", connected, ShowSendFileDialog);

        menu.Items.Add(new Separator());

        Add("Save Screenshot...", connected, SaveScreenshot);
        // Not offered on a linked window.
        if (!IsLinked)
            Add("Take BBS Snapshot", connected, CaptureBbsSnapshot);

        menu.Items.Add(new Separator());

        Add(_terminalVm.IsLogging ? "Stop Logging" : "Start Logging",
            connected, () => _terminalVm.ToggleLogging());

        menu.Items.Add(new Separator());

        Add("Disconnect", connected, () => _terminalVm.DisconnectCommand.Execute(null));

        // The menu is attached to the canvas and opened immediately, replacing whatever menu the
        // last right-click built.
        canvas.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Toggles the terminal canvas between the live screen and its
    /// scrollback buffer.
    /// </summary>
    private void ToggleScrollback()
    {
        // ToggleScrollback returns false when there is no history; on success IsScrolledBack tells
        // which way it went, and only entering scrollback shows the hint.
        if (_terminalView == null) return;
        var canvas = _terminalView.TerminalCanvas;

        if (!canvas.ToggleScrollback())
            _terminalView.ShowToast("Nothing to scroll back to yet");
        else if (canvas.IsScrolledBack)
            _terminalView.ShowToast("Scrollback: mouse wheel scrolls, any key returns");

        // Focus goes back to the terminal either way, so keystrokes reach it after a menu or
        // toast.
        _terminalView.FocusTerminal();
    }

    /// <summary>
    /// Hooks the terminal's right-click, once, to open the context menu.
    /// </summary>
    private void AttachTerminalContextMenu()
    {
        // The flag stops a second subscription, which would build and open the menu twice per
        // click.
        if (_terminalView == null || _contextMenuHooked) return;
        _contextMenuHooked = true;
        _terminalView.TerminalCanvas.MouseRightButtonUp += (_, e) =>
        {
            BuildTerminalContextMenu();
            // Marking the event handled keeps the right-click from reaching any other handler.
            e.Handled = true;
        };
    }

    /// <summary>
    /// The handler unhooks itself first, so the session connects only on the first render.
    /// </summary>
    private void OnSessionContentRendered(object sender, EventArgs e)
    {
        ContentRendered -= OnSessionContentRendered;
        OnConnectRequested(App.SessionConnection);
    }

    /// <summary>
    /// The power-on animation likewise runs once, over the content area, inside CrtPowerHost.
    /// </summary>
    private void OnPowerOnContentRendered(object sender, EventArgs e)
    {
        ContentRendered -= OnPowerOnContentRendered;
        CrtPower.PowerOn(ContentArea, CrtPowerHost);
    }

    /// <summary>
    /// Builds a coloured run, bold or normal, for composing rich TextBlock content.
    /// </summary>
    internal static Run MakeRun(string text, Brush brush, bool bold = false)
    {
        return new Run(text)
        {
            Foreground = brush,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
    }

    /// <summary>
    /// Adds a run with inherited formatting.
    /// </summary>
    internal static void AddText(TextBlock tb, string text)
    {
        tb.Inlines.Add(new Run(text));
    }

    /// <summary>
    /// The request is queued on the window's dispatcher, so it runs on the UI thread whatever
    /// thread raised the event.
    /// </summary>
    private void OnBringToFrontRequested(object sender, bool e)
    {
        Dispatcher.BeginInvoke(new Action(BringSessionToFront));
    }

    private void OnCloseRequested(object sender, bool e)
    {
        // _sessionClosing is set before Close so the close is marked as a session close on its way
        // in.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _sessionClosing = true;
            Close();
        }));
    }
}
