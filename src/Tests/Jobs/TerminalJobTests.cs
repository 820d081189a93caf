/*
 * Drives the running application through real calls to a LocalBoard on the loopback interface and
 * checks what a live session does: dropped lines, sending the saved login, clipboard and
 * scrollback, the cursor, link clicks, modem pacing and lights, session logs, the SSH log window,
 * screen captures and call statistics. Each test starts a fresh app with TestApp.Start, dials with
 * Call or the phonebook, and, where it leaves a call up, ends with HangUp so that no connection is
 * left for the next test. Screen text is read through Row from the engine's buffer, not from
 * pixels. Waits go through TestApp.Until, which polls a condition and returns false once its time
 * runs out.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using SkiaSharp;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.ViewModels;
using TERMinator.Linux.Views;
using Xunit;
using static TERMinator.Tests.Jobs.SessionJobTests;

namespace TERMinator.Tests.Jobs;

/// <summary>
/// Jobs on a live call: a lost line, sending the saved login, copy/paste/select all,
/// scrollback, hiding the cursor, OSC 8 links, modem speed and lights, session log, the SSH
/// debug log, screenshot, BBS snapshot, call statistics and rank.
/// </summary>
public class TerminalJobTests
{
    /// <summary>
    /// Latin-1 maps each byte to one char, so the bytes the board received come back as a string of
    /// the same length, byte for byte.
    /// </summary>
    private static string Received(LocalBoard board) => Encoding.Latin1.GetString(board.Received);

    /// <summary>Dials the board and waits until the connected terminal has the keyboard.</summary>
    private static async Task<TerminalView> Call(MainWindow window, LocalBoard board, SavedConnection? entry = null)
    {
        // Uses the board's own entry unless the caller passes one, for example an entry that
        // carries a username or a chosen name.
        var terminal = await board.Dial(window, entry ?? board.Entry());
        // The call is up once the connect log has gone; the window then takes the terminal's shape
        // (posted), and only after that do screen cells stay where the test measures them.
        var connecting = terminal.FindControl<Border>("ConnectingOverlay")!;
        // The overlay has to be hidden and the canvas focused before keystrokes and clicks land on
        // the terminal rather than on the connect log.
        Assert.True(await TestApp.Until(() => !connecting.IsVisible && terminal.TerminalCanvas.IsFocused));
        // Runs the dispatcher jobs already queued, among them the posted resize, so that the cell
        // positions CellPoint computes hold for the rest of the test.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return terminal;
    }

    /// <summary>The centre of a screen cell, in window coordinates.</summary>
    private static Point CellPoint(TerminalCanvas canvas, MainWindow window, int x, int y)
    {
        // The rectangle where the board's screen is drawn inside the canvas, which may be smaller
        // than the canvas itself.
        var r = canvas.GetBbsScreenRect();
        // Cell centre: for a 640-pixel-wide rectangle with 80 columns, cell x = 4 lies at r.X +
        // 4.5 × 8 = r.X + 36; rows are handled the same way.
        var p = new Point(r.X + (x + 0.5) * r.Width / canvas.Columns, r.Y + (y + 0.5) * r.Height / canvas.Rows);
        // Converts canvas coordinates into window coordinates, because the headless mouse calls
        // take points in the window.
        return canvas.TranslatePoint(p, window)!.Value;
    }

    /// <summary>Waits until the clipboard text meets the condition.</summary>
    private static async Task<bool> ClipboardHolds(MainWindow window, Func<string, bool> condition)
    {
        // Clipboard writes can complete after the menu click returns, so this polls for up to 10
        // seconds.
        var end = DateTime.UtcNow.AddSeconds(10);
        // A null clipboard counts as empty text, so the condition always gets a string.
        while (!condition(await window.Clipboard!.GetTextAsync() ?? ""))
        {
            // On timeout it returns false instead of throwing, so the caller's Assert.True reports
            // the failure.
            if (DateTime.UtcNow > end) return false;
            // A condition that is never true makes Until act as a 50 ms sleep that still lets the
            // UI thread run.
            await TestApp.Until(() => false, 0.05);
        }
        return true;
    }

    /// <summary>
    /// The board answers but sends nothing; with a 5-second timeout the idle call is dropped as a
    /// disconnect (the same box as a hang-up), and the status text gives the reason.
    /// </summary>
    [AvaloniaFact]
    public async Task L16_BoardSendsNothing_LineDroppedAfterTheTimeout()
    {
        var window = TestApp.Start();
        App.SettingsService.Update(s => s.ConnectionTimeoutSeconds = 5);
        using var board = new LocalBoard("");
        await board.Dial(window, board.Entry());

        await CloseBox(window, "Disconnected", "Disconnected from Local Board.");
        Assert.True(await Home(window));
        Assert.Equal("Connection timed out", App.ConnectionManager.StatusText);
    }

    /// <summary>
    /// Send Login types the saved username and then the password, each ending in CR, paced
    /// character by character.
    /// </summary>
    [AvaloniaFact]
    public async Task L17_SendLogin_TypesUserCr_Pause_PasswordCr()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("Login: ");
        var entry = board.Entry();
        entry.Username = "sysop";
        entry.SaveCredentials = true;
        // The password goes into the credential store before the call, and SaveCredentials is set
        // on the entry, so the menu item finds a login to send.
        App.CredentialService.SavePassword(entry.Id, "s3cret");
        await Call(window, board, entry);

        Assert.True(window.FindControl<MenuItem>("MenuSendLogin")!.IsEnabled);
        var started = Stopwatch.StartNew();
        TestApp.Click(window, "MenuSendLogin");
        // Timing starts at the click; userDone is the moment the last byte of "sysop\r" has
        // arrived.
        Assert.True(await TestApp.Until(() => Received(board).EndsWith("sysop\r")));
        var userDone = started.Elapsed;
        // Waits for the whole sequence, in order, after the username.
        Assert.True(await TestApp.Until(() => Received(board).EndsWith("sysop\rs3cret\r")));
        // 50 ms a character and a 500 ms pause after the username's CR.
        Assert.True(started.Elapsed - userDone >= TimeSpan.FromMilliseconds(500 + 6 * 50 - 60));
        // "sysop\r" is six characters with five 50 ms gaps between them: 250 ms, less 30 ms of
        // slack, gives at least 220 ms.
        Assert.True(userDone >= TimeSpan.FromMilliseconds(5 * 50 - 30));
        await HangUp(window);
    }

    /// <summary>
    /// Paste sends the clipboard to the board; Copy takes the mouse selection if there is one,
    /// otherwise the whole screen after Select All.
    /// </summary>
    [AvaloniaFact]
    public async Task L18_Paste_SendsClipboard_Copy_TakesSelectionOrWholeScreen_SelectAll()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JFirst line here\r\nSecond line\r\n");
        var terminal = await Call(window, board);
        var canvas = terminal.TerminalCanvas;
        // Row 1 holding the second line shows that the whole opening screen has been drawn before
        // the mouse works on it.
        Assert.True(await TestApp.Until(() => Row(1) == "Second line"));

        await window.Clipboard!.SetTextAsync("pasted to the board");
        TestApp.Click(window, "MenuPaste");
        Assert.True(await TestApp.Until(() => Received(board).EndsWith("pasted to the board")));

        // A drag over "First" selects it; Copy takes just that.
        window.MouseDown(CellPoint(canvas, window, 0, 0), MouseButton.Left);
        // A drag from column 0 to column 4 covers both end cells, so five characters are selected.
        window.MouseMove(CellPoint(canvas, window, 4, 0));
        window.MouseUp(CellPoint(canvas, window, 4, 0), MouseButton.Left);
        TestApp.Click(window, "MenuCopy");
        // Only the selected cells are copied, not the rest of row 0.
        Assert.True(await ClipboardHolds(window, t => t == "First"));

        // Select All, then Copy: the whole screen.
        TestApp.Click(window, "MenuSelectAll");
        TestApp.Click(window, "MenuCopy");
        // Rows are copied with \n as separator, and trailing blanks are trimmed from each row.
        Assert.True(await ClipboardHolds(window, t => t.StartsWith("First line here\nSecond line\n")));
        await HangUp(window);
    }

    /// <summary>
    /// Forty lines are more than the screen holds, so the first ones are kept only in scrollback.
    /// </summary>
    [AvaloniaFact]
    public async Task L19_Scrollback_ShowsLinesThatScrolledOff()
    {
        var window = TestApp.Start();
        var lines = string.Concat(Enumerable.Range(1, 40).Select(i => $"line {i:00}\r\n"));
        using var board = new LocalBoard("\x1b[2J" + lines);
        var terminal = await Call(window, board);
        // The last line reaching the bottom row means the earlier lines have scrolled off the live
        // screen.
        Assert.True(await TestApp.Until(() => Row(23) == "line 40"));

        TestApp.Click(window, "MenuScrollback");
        // The menu switches the canvas into scrollback synchronously, so the check needs no wait.
        Assert.True(terminal.TerminalCanvas.IsScrolledBack);
        Assert.Equal("Scrollback: mouse wheel scrolls, any key returns", terminal.FindControl<TextBlock>("ToastText")!.Text);
        TestApp.Click(window, "MenuCopy");
        // In scrollback, Copy starts at the oldest stored line, which is no longer on the live
        // screen.
        Assert.True(await ClipboardHolds(window, t => t.StartsWith("line 01\nline 02\n")));

        // Any key returns to the live screen, and goes to the board.
        window.KeyTextInput("x");
        // The keystroke both leaves scrollback and is sent, as the next check shows.
        Assert.False(terminal.TerminalCanvas.IsScrolledBack);
        Assert.True(await TestApp.Until(() => Received(board).EndsWith("x")));

        // Alt+H hangs up on request.
        window.KeyPress(Key.H, RawInputModifiers.Alt, PhysicalKey.H, "h");
        // Alt+H ends the call through the same Disconnected box as a board hang-up.
        await CloseBox(window, "Disconnected", "Disconnected from Local Board.");
        Assert.True(await Home(window));
    }

    /// <summary>Whether the cursor's bottom scan line is drawn in the current frame.</summary>
    private static bool CursorDrawn(TerminalCanvas canvas)
    {
        // Captures the frame the canvas would paint; the snapshot, the image and the bitmap are
        // each disposed when the method returns.
        using var frame = canvas.CaptureSnapshot()!;
        using var image = TerminalCanvas.ToSKImage(frame)!;
        using var bitmap = SKBitmap.FromImage(image);
        // Cells are 8 pixels wide in the frame, and the cursor's last scan line is the bottom
        // pixel row of its cell; a cursor at column 5, row 0 is sampled at x = 44, y =
        // FontDataHeight − 1.
        int x = App.ConnectionManager.CursorX * 8 + 4, y = (App.ConnectionManager.CursorY + 1) * canvas.FontDataHeight - 1;
        // Any colour other than black at that pixel counts as the cursor being drawn.
        return bitmap.GetPixel(x, y) != SKColors.Black;
    }

    /// <summary>
    /// Hide Cursor from the right-click menu stops the cursor from being drawn at all, not just in
    /// the off phase of its blink.
    /// </summary>
    [AvaloniaFact]
    public async Task L20_HideCursor_FromTheContextMenu_StopsDrawingIt()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JArt> ");
        var terminal = await Call(window, board);
        var canvas = terminal.TerminalCanvas;
        // Waits until the cursor is seen drawn at least once, so the later check that it never
        // appears means something.
        Assert.True(await TestApp.Until(() => CursorDrawn(canvas)));

        window.MouseDown(CellPoint(canvas, window, 10, 10), MouseButton.Right);
        window.MouseUp(CellPoint(canvas, window, 10, 10), MouseButton.Right);
        MenuItem? hide = null;
        // The context menu opens as a popup, so its items are searched among the window's visual
        // descendants by their header.
        Assert.True(await TestApp.Until(() => (hide = window.GetVisualDescendants().OfType<MenuItem>()
            .FirstOrDefault(m => m.Header as string == "Hide Cursor")) != null));
        hide!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // The cursor blinks; over more than a blink cycle it is never drawn.
        Assert.False(await TestApp.Until(() => CursorDrawn(canvas), 1.5));
        await HangUp(window);
    }

    [AvaloniaFact]
    public async Task L21_ClickingAnOsc8Link_OpensItWithXdgOpen_UnsafeSchemeNot()
    {
        // The link opener is replaced by a shell script found first on PATH, which appends its
        // arguments to a file instead of opening anything.
        var window = TestApp.Start();
        var bin = Directory.CreateTempSubdirectory("terminator-bin-").FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" >> {opened}\n");
        // The script needs the execute bit to be run from PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the temporary directory makes its script win over the system opener for this
        // process; the finally below puts PATH back even when an assert fails.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // Two OSC 8 links, one per row: the first with a file: scheme, the second with https,
            // each closed by an empty OSC 8.
            using var board = new LocalBoard("\x1b[2J\x1b]8;;file:///etc/passwd\x1b\\Local file\x1b]8;;\x1b\\\r\n"
                + "\x1b]8;;https://board.example/door\x1b\\Visit the door\x1b]8;;\x1b\\\r\n");
            var terminal = await Call(window, board);
            var canvas = terminal.TerminalCanvas;
            Assert.True(await TestApp.Until(() => Row(1) == "Visit the door"));
            // Column 2 of both rows falls inside link text, so both cells are links before the
            // clicks.
            Assert.True(canvas.IsOscLinkCell(2, 0) && canvas.IsOscLinkCell(2, 1));

            window.MouseDown(CellPoint(canvas, window, 2, 0), MouseButton.Left);
            window.MouseUp(CellPoint(canvas, window, 2, 0), MouseButton.Left);
            window.MouseDown(CellPoint(canvas, window, 2, 1), MouseButton.Left);
            // Both links are clicked, but only one may reach the opener.
            window.MouseUp(CellPoint(canvas, window, 2, 1), MouseButton.Left);

            Assert.True(await TestApp.Until(() => File.Exists(opened)));
            // After the first launch shows up, it waits another half second so that a later launch
            // would still be written to the file.
            await TestApp.Until(() => false, 0.5);
            // The file holds only the https link, followed by the newline echo adds.
            Assert.Equal("https://board.example/door\n", File.ReadAllText(opened));
            await HangUp(window);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>Which of HS AA CD OH RD SD TR MR are lit.</summary>
    private static string Lit(TerminalView terminal) => string.Join(" ",
        terminal.FindControl<ModemLights>("ModemPanel")!.GetLogicalDescendants().OfType<Ellipse>()
            .Select((led, i) => ((ISolidColorBrush)led.Fill!).Color == Color.FromRgb(0xFF, 0x3B, 0x2F) ? ModemLights.Labels[i] : null)
            .Where(l => l != null));

    /// <summary>
    /// Emulated 300 bps paces what the board sends onto the screen and changes which lights are
    /// lit; View ▸ Modem Lights hides the strip.
    /// </summary>
    [AvaloniaFact]
    public async Task L22_L23_ModemSpeed300_PacesTheScreen_DimsHighSpeed_LightsCanBeHidden()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JReady\r\n");
        var terminal = await Call(window, board);
        // At the default speed, HS is the first lit label, and CD and OH are lit next to each
        // other.
        Assert.True(await TestApp.Until(() => Lit(terminal).StartsWith("HS") && Lit(terminal).Contains("CD OH")));

        // The 300 bps entry is found by its Tag among the Modem Speed submenu items.
        var speed = window.FindControl<MenuItem>("MenuModemSpeed")!.Items.OfType<MenuItem>().Single(m => m.Tag is 300);
        speed.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The choice is written to the saved settings file at once, under emulatedBaud.
        Assert.Equal(300, (int)TestApp.SavedSettings()["emulatedBaud"]!);
        Assert.True(speed.IsChecked);
        // At 300 bps HS goes dark, and only OH, TR and MR are left lit.
        Assert.True(await TestApp.Until(() => Lit(terminal) == "OH TR MR"));

        // 60 characters at 300 bps (10 bits each) take about two seconds to arrive.
        var text = new string('x', 60);
        // 60 characters of 10 bits at 300 bps take 600 / 300 = 2 seconds; the range 1.5–6 allows
        // for scheduling slack.
        var sent = Stopwatch.StartNew();
        board.Send(text);
        // The first character arriving and the full row are waited for separately, so the row
        // fills in over time instead of all at once.
        Assert.True(await TestApp.Until(() => Row(1).Length > 0));
        Assert.True(await TestApp.Until(() => Row(1) == text));
        Assert.InRange(sent.Elapsed.TotalSeconds, 1.5, 6);

        // View ▸ Modem Lights off: saved, and the strip goes.
        window.FindControl<MenuItem>("MenuModemLights")!.IsChecked = false;
        // Unchecking the menu item saves showModemLights as false and hides the panel, with no
        // wait needed.
        Assert.False((bool)TestApp.SavedSettings()["showModemLights"]!);
        Assert.False(terminal.FindControl<ModemLights>("ModemPanel")!.IsVisible);
        await HangUp(window);
    }

    /// <summary>
    /// Log Session writes only the text the board sends while the log is on, with the escape
    /// sequences taken out.
    /// </summary>
    [AvaloniaFact]
    public async Task L24_LogSession_WritesWhatTheBoardSent_WithoutEscapes()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JBefore the log\r\n");
        var terminal = await Call(window, board);
        // This opening line is sent before logging starts, so it must not appear in the log file.
        Assert.True(await TestApp.Until(() => Row(0) == "Before the log"));

        TestApp.Click(window, "MenuLogSession");
        Assert.True(window.FindControl<MenuItem>("MenuLogSession")!.IsChecked);
        // The status bar indicator changes after the click, so it is polled.
        Assert.True(await TestApp.Until(() => terminal.FindControl<TextBlock>("LoggingIndicator")!.Text == "LOGGING"));
        // An OSC 8 link ended by ESC \ and a title ended by BEL in the same chunk: only the OSCs go,
        // as do the private-mode CSIs (cursor off and on, ESC [ = 1 h).
        board.Send("\x1b[?25l\x1b[1;32mWelcome to the log\x1b[0m\r\n\x1b]8;;http://127.0.0.1/\x1b\\Link\x1b]8;;\x1b\\ kept\x1b]2;Title\x07\r\n\x1b[=1hSecond logged line\r\n\x1b[?25h");
        // Row 3 holding the last line means the whole chunk has been processed before the log is
        // stopped.
        Assert.True(await TestApp.Until(() => Row(3) == "Second logged line"));
        // A second click turns logging off, which lets the file be read in full.
        TestApp.Click(window, "MenuLogSession");

        // Exactly one file matching session_*.log is expected in the logs folder.
        var log = Assert.Single(Directory.GetFiles(Path.Combine(TestApp.DataDir, "logs"), "session_*.log"));
        // SGR colour codes, the OSC link and title, and the private-mode sequences are all
        // removed; the link text and the CRLFs are kept.
        Assert.Equal("Welcome to the log\r\nLink kept\r\nSecond logged line\r\n", File.ReadAllText(log));
        await HangUp(window);
    }

    /// <summary>
    /// With EnableSessionLogging on, each call is logged from its start to a file named after the
    /// board.
    /// </summary>
    [AvaloniaFact]
    public async Task L24_EnableSessionLogging_LogsEveryCall_ToTheBoardsNamedFile()
    {
        var window = TestApp.Start();
        App.SettingsService.Update(s => s.EnableSessionLogging = true);
        using var board = new LocalBoard("");
        // The slash in the name cannot stay in a file name; the pattern below expects it as an
        // underscore.
        await Call(window, board, board.Entry("Auto/Log Board"));
        board.Send("\x1b[2J\x1b[33mLogged from the start\x1b[0m\r\n");
        Assert.True(await TestApp.Until(() => Row(0) == "Logged from the start"));
        // The automatic log shows as the Log Session menu item being checked.
        Assert.True(window.FindControl<MenuItem>("MenuLogSession")!.IsChecked);
        await HangUp(window, "Auto/Log Board");

        // The file name is the board's name with / replaced by _, followed by a suffix.
        var log = Assert.Single(Directory.GetFiles(Path.Combine(TestApp.DataDir, "logs"), "Auto_Log Board_*.log"));
        // The screen text is sent after the call is up, so the log holds that line and nothing
        // from before.
        Assert.Equal("Logged from the start\r\n", File.ReadAllText(log));
    }

    [AvaloniaFact]
    public async Task L24_EnableSessionLogging_TheOpeningScreenWaitsForTheLog()
    {
        // ConnectTo opens the automatic log only once the line is up and the poll loop runs, so
        // the board's opening screen can be shown before the log file is open.
        TestApp.Start();
        // The connection manager is dialled directly, bypassing the phonebook and the terminal
        // view.
        App.SettingsService.Update(s => s.EnableSessionLogging = true);
        using var board = new LocalBoard("\x1b[2J\x1b[33mOpening screen\x1b[0m\r\n");
        Assert.True(App.ConnectionManager.Connect(board.Entry()));
        Assert.True(await TestApp.Until(() => Row(0) == "Opening screen"));

        var log = Path.Combine(TestApp.DataDir, "logs", "late.log");
        // The logger is started by hand at a chosen path, after the opening screen has already
        // been shown.
        App.SessionLogger.Start(log);
        board.Send("Next line\r\n");
        Assert.True(await TestApp.Until(() => Row(1) == "Next line"));
        App.SessionLogger.Stop();
        App.ConnectionManager.Disconnect();
        // The file is expected to hold the opening screen as well as the line sent after Start.
        Assert.Equal("Opening screen\r\nNext line\r\n", File.ReadAllText(log));
    }

    /// <summary>
    /// A failed SSH call opens the debug log window with the negotiation, and Call ▸ SSH Log opens
    /// it again later.
    /// </summary>
    [AvaloniaFact]
    public async Task L25_SshCallFails_DebugLogWindowShowsTheNegotiation_AndTheMenuReopensIt()
    {
        // The stand-in engine carries no SSH: the call fails, as a refused SSH login would.
        var window = TestApp.Start();
        using var board = new LocalBoard("");
        // The entry points at the local board's port but asks for SSH.
        var entry = board.Entry("SSH Board", ConnectionProtocol.SSH);
        App.PhonebookService.Add(entry);
        TestApp.Click(window, "MenuPhonebook");
        var phonebook = (PhonebookViewModel)((Control)window.FindControl<ContentControl>("ContentArea")!.Content!).DataContext!;
        phonebook.SelectedConnection = phonebook.Connections.Single(c => c.Id == entry.Id);
        phonebook.ConnectToSelectedCommand.Execute(null);

        SshDebugWindow? log = null;
        // The log window is found among the desktop's windows as the SshDebugWindow owned by the
        // main window.
        Assert.True(await TestApp.Until(() => (log = TestApp.Desktop.Windows.OfType<SshDebugWindow>().FirstOrDefault(w => w.Owner == window)) != null));
        var text = log!.FindControl<TextBox>("LogTextBox")!.Text!;
        // The log records the host and port that were dialled.
        Assert.Contains($"Host: 127.0.0.1:{board.Port}", text);
        Assert.Contains("ERROR: SSH is not available", text);
        log.Close();
        // Once the call has failed and the log window is closed, the view returns to Home.
        Assert.True(await Home(window));

        // The menu item reopens the log after the call has ended, still holding the last
        // negotiation.
        TestApp.Click(window, "MenuSshLog");
        Assert.True(await TestApp.Until(() => (log = TestApp.Desktop.Windows.OfType<SshDebugWindow>().FirstOrDefault(w => w.Owner == window)) != null));
        Assert.Contains("ERROR: SSH is not available", log!.FindControl<TextBox>("LogTextBox")!.Text);
        log.Close();
    }

    [AvaloniaFact]
    public async Task L26_Screenshot_SavesThePngOfTheScreen()
    {
        // The save picker cannot be answered headless: this saves the captured frame as
        // SaveScreenshot does with the picked path, and reads the PNG back.
        var window = TestApp.Start();
        // Ten spaces with a background colour set paint the first ten cells of row 0 in that
        // colour.
        using var board = new LocalBoard("\x1b[2J\x1b[41m          \x1b[0m\r\n");
        var terminal = await Call(window, board);
        var canvas = terminal.TerminalCanvas;
        // Waits until the engine's buffer holds the colour for cell 0 of row 0.
        Assert.True(await TestApp.Until(() => App.ConnectionManager.ScreenBg[0] == 0xAA0000));
        // A short pause gives the canvas time to draw the frame that holds that colour.
        await TestApp.Until(() => false, 0.2);

        // Written to the data directory; the name follows the board name and _shot.png.
        var file = Path.Combine(TestApp.DataDir, "Local Board_shot.png");
        using (var stream = File.Create(file))
            canvas.CaptureSnapshot()!.Save(stream);

        using var png = SKBitmap.Decode(file);
        // The PNG has the size of the canvas's own bitmap, not the size on screen.
        Assert.Equal((canvas.BitmapWidth, canvas.BitmapHeight), (png.Width, png.Height));
        // The pixel at (4, 4) lies inside the first cell of row 0, which carries the background
        // colour.
        Assert.Equal(new SKColor(0xAA, 0, 0), png.GetPixel(4, 4));
        // The pixel one text row lower lies in row 1, which was never coloured and stays black.
        Assert.Equal(SKColors.Black, png.GetPixel(4, canvas.FontDataHeight + 4));
        await HangUp(window);
    }

    [AvaloniaFact]
    public async Task L27_CtrlShiftS_SavesTheBoardSnapshot_AndPointsThePhonebookAtIt()
    {
        // Ctrl+Shift+S saves a PNG of the screen under snapshots, named after the entry's Id, and
        // records its path in the phonebook.
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2J\x1b[44mSnapshot me\x1b[0m\r\n");
        var entry = board.Entry();
        var terminal = await Call(window, board, entry);
        Assert.True(await TestApp.Until(() => Row(0) == "Snapshot me"));
        // A short pause lets the canvas draw the text before the snapshot is taken.
        await TestApp.Until(() => false, 0.2);

        window.KeyPress(Key.S, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.S, "S");
        var file = Path.Combine(TestApp.DataDir, "snapshots", $"snapshot_{entry.Id}.png");
        Assert.True(await TestApp.Until(() => File.Exists(file)));
        using var png = SKBitmap.Decode(file);
        // The saved picture has a positive width of at most 800 pixels.
        Assert.True(png.Width is > 0 and <= 800);

        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(TestApp.DataDir, "phonebook.json")))!.AsArray()
            .Single(c => (string)c!["id"]! == entry.Id)!;
        // The entry in phonebook.json now points at the file that was just written.
        Assert.Equal(file, (string)saved["snapshotPath"]!);
        await HangUp(window);
    }

    /// <summary>
    /// Two calls to one phonebook entry raise the call count, set the date of the last call, and
    /// appear in the command line's stats and rank.
    /// </summary>
    [AvaloniaFact]
    public async Task L28_TwoCalls_AreCounted_AndListedByStatsAndRank()
    {
        var window = TestApp.Start();
        // The entry starts with no port; each block below points it at the board that is
        // answering.
        var entry = new SavedConnection { Name = "Stats Board", Host = "127.0.0.1", Protocol = ConnectionProtocol.Raw };
        using (var first = new LocalBoard("\x1b[2JCall one\r\n"))
        {
            // This local copy of the entry is given the first board's port before dialling.
            entry.Port = first.Port;
            await Call(window, first, entry);
            await HangUp(window, "Stats Board");
        }
        using (var second = new LocalBoard("\x1b[2JCall two\r\n"))
        {
            // The same phonebook entry, now answering on the second board's port.
            App.PhonebookService.UpdateEntry(entry.Id, c => c.Port = second.Port);
            TestApp.Click(window, "MenuPhonebook");
            var phonebook = (PhonebookViewModel)((Control)window.FindControl<ContentControl>("ContentArea")!.Content!).DataContext!;
            phonebook.SelectedConnection = phonebook.Connections.Single(c => c.Id == entry.Id);
            phonebook.ConnectToSelectedCommand.Execute(null);
            // The second board's text on row 0 shows that the entry now reaches the new port.
            Assert.True(await TestApp.Until(() => Row(0) == "Call two"));
            await HangUp(window, "Stats Board");
        }
        // Both calls are counted in the saved totalCalls.
        Assert.Equal(2, (int)TestApp.SavedSettings()["totalCalls"]!);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(TestApp.DataDir, "phonebook.json")))!.AsArray()
            .Single(c => (string)c!["id"]! == entry.Id)!;
        // Only the date part of lastConnected is compared, so the time of the call does not
        // matter.
        Assert.Equal(DateTime.Today, ((DateTime)saved["lastConnected"]!).Date);

        TestApp.Click(window, "MenuCommandLine");
        // The command line opens as an overlay inside FxOverlayHost, and exactly one is expected
        // there.
        var console = window.FindControl<Panel>("FxOverlayHost")!.Children.OfType<CommandLineOverlay>().Single();
        var input = console.GetLogicalDescendants().OfType<TextBox>().Single();
        foreach (var command in new[] { "stats", "stats Stats Board", "rank" })
        {
            input.Text = command;
            // Each command is run by setting the text and raising Enter as a KeyDown on the
            // TextBox, the same as pressing the key.
            input.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = input });
        }
        // The console's output is read from its TextBlocks, blank lines taken as empty strings.
        var lines = console.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
        // Only the first 22 characters are compared, "  2 calls to 1 board, ", because the rest of
        // that line is not fixed.
        Assert.Contains("  2 calls to 1 board, ", lines.Select(l => l.Length > 22 ? l[..22] : l));
        Assert.Contains(lines, l => l.StartsWith("  Stats Board") && l.Contains("    2  "));
        Assert.Contains("  calls      : 2", lines);
        // Each board sent its 14-byte screen.
        Assert.Contains("  received   : 28 B", lines);
        // Two calls rank as LAMER.
        Assert.Contains("  rank  : LAMER  (2 calls)", lines);
    }
}
