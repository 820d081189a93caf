using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Jobs;

/// <summary>The command line mode: one case per verb it offers, its keys, and a call from it returning to it.</summary>
public class CommandLineJobTests
{
    /// <summary>The command line as a user opens it: View ▸ Command Line Mode on Home.</summary>
    private sealed class Shell
    {
        /// <summary>
        /// Overlay is the single CommandLineOverlay instance found when the shell opened; IsShown
        /// checks for this same instance in the host, so a console rebuilt as a new control would
        /// read as not shown.
        /// </summary>
        public MainWindow Window { get; }
        public CommandLineOverlay Overlay { get; }

        private Shell(MainWindow window, CommandLineOverlay overlay) => (Window, Overlay) = (window, overlay);

        /// <summary>
        /// The order matters: start the app, clear the phonebook, click the menu item, find the
        /// overlay, then wait for the prompt to take focus, so that no keystroke is typed into the
        /// boot intro.
        /// </summary>
        public static async Task<Shell> Open()
        {
            var window = TestApp.Start();
            // A first run seeds the phonebook with real boards on the internet; the tests call
            // only boards on 127.0.0.1, so they start from an empty phonebook.
            foreach (var seeded in App.PhonebookService.Connections.ToList())
                App.PhonebookService.Remove(seeded.Id);
            // The click is raised as a routed event, not pointer input; the next line looks the
            // overlay up at once, so it relies on the handler having added it by the time
            // RaiseEvent returns.
            window.FindControl<MenuItem>("MenuCommandLine")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Single throws if the host holds no overlay or more than one.
            var shell = new Shell(window, Host(window).Children.OfType<CommandLineOverlay>().Single());
            Assert.True(await shell.AtPrompt());
            return shell;
        }

        /// <summary>
        /// The null-forgiving operator means a missing host panel fails at its first use, not here.
        /// </summary>
        public static Panel Host(MainWindow window) => window.FindControl<Panel>("FxOverlayHost")!;

        /// <summary>
        /// Being in the host's children, not visibility, counts as shown: the console leaves the
        /// host while a call is on the terminal and is added back after it.
        /// </summary>
        public bool IsShown => Host(Window).Children.Contains(Overlay);

        /// <summary>The boot intro types out first; the prompt takes the keyboard when it is done.</summary>
        public Task<bool> AtPrompt() => TestApp.Until(() =>
            Overlay.GetVisualDescendants().OfType<TextBox>().SingleOrDefault() is { IsEffectivelyVisible: true, IsFocused: true });

        /// <summary>Every line on the console, the echoed prompt lines included.</summary>
        public List<string> Lines
        {
            get
            {
                // The casts follow a fixed tree: the overlay's only ScrollViewer holds a
                // StackPanel whose first child is the output panel; each TextBlock there is one
                // entry.
                var output = (StackPanel)((StackPanel)Overlay.Children.OfType<ScrollViewer>().Single().Content!).Children[0];
                // A block built from several Runs is read as their texts joined, so a prompt and
                // the typed command split into two runs still read as "TERMinator> ver"; inlines
                // that are not Runs add nothing, and a block with no text reads as "".
                return output.Children.OfType<TextBlock>()
                    .Select(t => t.Inlines is { Count: > 0 } runs ? string.Concat(runs.OfType<Run>().Select(r => r.Text)) : t.Text ?? "")
                    .ToList();
            }
        }

        /// <summary>Types a line and Enter; returns what the console printed after echoing it.</summary>
        public string Type(string line)
        {
            // KeyTextInput goes to the focused control, which AtPrompt has made the prompt
            // TextBox.
            Window.KeyTextInput(line);
            // Enter submits the line; this returns at once, so only verbs that answer
            // synchronously have printed by the time After reads the console.
            Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Window.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            return After(line);
        }

        /// <summary>For a verb that works in the background: types it and waits for the text.</summary>
        public async Task<string> Type(string line, string until, double seconds = 10)
        {
            Type(line);
            // The current output is passed as the assertion message, so a timeout shows what the
            // verb printed before it stalled.
            Assert.True(await TestApp.Until(() => After(line).Contains(until), seconds), After(line));
            return After(line);
        }

        private string After(string line)
        {
            var lines = Lines;
            // LastIndexOf picks the newest echo, so typing "ver" twice reads only the second
            // answer; with no echo found it returns -1 and Skip(0) returns the whole console.
            // Example: lines ["TERMinator> ver", "TERMinator v1"] give echo 0 and the result
            // "TERMinator v1".
            int echo = lines.LastIndexOf("TERMinator> " + line);
            // Lines are joined with "\n", which tests split back apart; a verb that prints nothing
            // yields "".
            return string.Join("\n", lines.Skip(echo + 1));
        }
    }

    /// <summary>
    /// The file is read fresh each time, so assertions check what was written to disk, not
    /// in-memory settings.
    /// </summary>
    private static string SettingsJson() => File.ReadAllText(Path.Combine(TestApp.DataDir, "settings.json"));

    /// <summary>
    /// GetProperty throws when the key is absent, so a setting that should be cleared must be
    /// written as JSON null to be checked here.
    /// </summary>
    private static JsonElement Setting(string name) => JsonDocument.Parse(SettingsJson()).RootElement.GetProperty(name);

    /// <summary>
    /// Defaults point at loopback port 2323 over Telnet; adding the entry opens no connection, and
    /// the returned entry carries the Id that UpdateEntry and quick-connect settings use.
    /// </summary>
    private static SavedConnection AddEntry(string name, string host = "127.0.0.1", int port = 2323)
    {
        var entry = new SavedConnection { Name = name, Host = host, Port = port, Protocol = ConnectionProtocol.Telnet };
        App.PhonebookService.Add(entry);
        return entry;
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
    private static int ClosedPort()
    {
        // Port 0 lets the operating system pick a free port; stopping the listener leaves that
        // port closed, so a connect to it is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A dialog the program has open over its window.</summary>
    internal static Window? Dialog(Window owner, string title) =>
        TestApp.Desktop.Windows.FirstOrDefault(w => w.Owner == owner && w.IsVisible && w.Title == title);

    /// <summary>The call started from the console reached the board: its screen is on the terminal.</summary>
    private static async Task AssertOnline(Shell shell, string screen)
    {
        // The checks go in order: the connection is up, the board's greeting is on terminal row 0,
        // the console has left the host, and the content area shows the terminal.
        Assert.True(await TestApp.Until(() => App.ConnectionManager.State == ConnectionState.Connected));
        Assert.True(await TestApp.Until(() => SessionJobTests.Row(0) == screen));
        Assert.False(shell.IsShown);
        Assert.IsType<TerminalView>(shell.Window.FindControl<ContentControl>("ContentArea")!.Content);
    }

    /// <summary>
    /// The board hangs up; once the "Disconnected" box is closed the console returns. (Every call
    /// a test makes ends here, so no box is left open for a later test to find.)
    /// </summary>
    private static async Task HangUpToShell(Shell shell, LocalBoard board)
    {
        // The box is captured inside the polling lambda so the window found can be closed after
        // the wait; AtPrompt then proves the console has the keyboard back.
        board.HangUp();
        Window? box = null;
        Assert.True(await TestApp.Until(() => (box = Dialog(shell.Window, "Disconnected")) != null));
        box!.Close();
        Assert.True(await TestApp.Until(() => shell.IsShown));
        Assert.True(await shell.AtPrompt());
    }

    // ------------------------------------------------------------------ Boards

    [AvaloniaFact]
    public async Task List_NumbersThePhonebook_AndFiltersByNameOrHost()
    {
        var shell = await Shell.Open();
        // The phonebook was emptied by Shell.Open, so this first answer is the empty message.
        Assert.Equal("The phonebook is empty. Try \"add\" or \"dial\".", shell.Type("list"));

        AddEntry("Starbase", "bbs.example.org", 23);
        AddEntry("Lonely Node", "10.0.0.9", 2323);
        // "ls", "dir" and "phonebook" all list; the table is a header plus one line per board,
        // numbered from 1 in phonebook order, hence three lines for two boards.
        var table = shell.Type("ls").Split('\n');
        Assert.Equal(3, table.Length);
        Assert.Matches(@"^\s+1\s+Starbase\s+telnet\s+bbs\.example\.org:23$", table[1]);
        Assert.Matches(@"^\s+2\s+Lonely Node\s+telnet\s+10\.0\.0\.9:2323$", table[2]);

        // The filter also matches hosts: "10.0.0" keeps Lonely Node and drops Starbase.
        Assert.DoesNotContain("Starbase", shell.Type("dir 10.0.0"));
        Assert.EndsWith("\nNo boards match \"zzz\".", shell.Type("phonebook zzz"));
    }

    [AvaloniaFact]
    public async Task Recent_ListsCalledBoards_NewestFirst()
    {
        var shell = await Shell.Open();
        Assert.Equal("No calls yet.", shell.Type("recent"));

        // Distinct ports keep the three addresses apart; Never Called gets no LastConnected, so
        // recent shows two lines, newest first, with times as yyyy-MM-dd HH:mm.
        var old = AddEntry("Old Haunt", port: 1);
        var fresh = AddEntry("Fresh Board", port: 2);
        AddEntry("Never Called", port: 3);
        App.PhonebookService.UpdateEntry(old.Id, c => c.LastConnected = new DateTime(2024, 1, 2, 3, 4, 0));
        App.PhonebookService.UpdateEntry(fresh.Id, c => c.LastConnected = new DateTime(2025, 6, 7, 8, 9, 0));

        var lines = shell.Type("recent").Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^\s+2025-06-07 08:09\s+Fresh Board\s+127\.0\.0\.1:2$", lines[0]);
        Assert.Matches(@"^\s+2024-01-02 03:04\s+Old Haunt\s+127\.0\.0\.1:1$", lines[1]);
    }

    [AvaloniaFact]
    public async Task Info_ShowsABoardsDetails_ByNumberOrName()
    {
        var shell = await Shell.Open();
        var entry = AddEntry("Starbase", "bbs.example.org", 2323);
        App.PhonebookService.UpdateEntry(entry.Id, c => c.Username = "sysop");

        // A board with no LastConnected shows "never" for its last call; "#1" and the name prefix
        // "star" both resolve to this entry.
        var expected = "  Starbase\n  address   : bbs.example.org:2323\n  protocol  : telnet\n  username  : sysop\n  last call : never";
        Assert.Equal(expected, shell.Type("info #1"));
        Assert.Equal(expected, shell.Type("info star"));
        // A number past the end reports how many boards there are.
        Assert.Equal("There is no board #2. The phonebook has 1.", shell.Type("info 2"));
        AddEntry("Starlight", port: 2424);
        // Once a prefix fits two boards, the verb lists the matches instead of choosing one.
        Assert.Equal("\"star\" matches 2 boards:\n  Starbase\n  Starlight", shell.Type("info star"));
    }

    [AvaloniaFact]
    public async Task Stats_ShowsTheCallLog_AfterACall()
    {
        var shell = await Shell.Open();
        Assert.Equal("No calls logged yet.", shell.Type("stats"));

        // The greeting "Stats Board\r\n" is 11 characters plus CR and LF, 13 bytes, which is the
        // received figure the log shows.
        using var board = new LocalBoard("Stats Board\r\n");
        App.PhonebookService.Add(board.Entry());
        // The name "Local Board" comes from LocalBoard.Entry(), as the ATDT lines in later tests
        // show.
        shell.Type("connect Local Board");
        await AssertOnline(shell, "Stats Board");
        await HangUpToShell(shell, board);

        var log = shell.Type("stats");
        Assert.StartsWith("CALL LOG\n  1 calls to 1 board, ", log);
        Assert.Matches(@"\n  Local Board\s+1  ", log);
        var one = shell.Type("stats 1");
        Assert.Contains("  calls      : 1", one);
        Assert.Contains("  received   : 13 B", one);
    }

    [AvaloniaFact]
    public async Task Connect_CallsTheBoard_AndHangingUpReturnsToTheConsole()
    {
        var shell = await Shell.Open();
        using var board = new LocalBoard("Connected to Local\r\n");
        App.PhonebookService.Add(board.Entry());

        // "call" is another name for connect; before dialing it prints the address, the entry name
        // and the protocol, raw for LocalBoard.Entry().
        Assert.Equal($"ATDT 127.0.0.1:{board.Port}  (Local Board, raw)", shell.Type("call 1"));
        await AssertOnline(shell, "Connected to Local");

        await HangUpToShell(shell, board);
        // After the hang-up, the console's last line names the board.
        Assert.Equal("Disconnected from Local Board", shell.Lines[^1]);
    }

    [AvaloniaFact]
    public async Task Redial_CallsTheMostRecentBoard()
    {
        var shell = await Shell.Open();
        Assert.Equal("Nothing to redial yet.", shell.Type("redial"));

        using var board = new LocalBoard("Called again\r\n");
        var entry = board.Entry();
        // Yesterday's LastConnected makes this the most recent call; the other entry, never called
        // and on a closed port, would fail if redial picked it.
        entry.LastConnected = DateTime.Now.AddDays(-1);
        App.PhonebookService.Add(entry);
        AddEntry("Never Called", port: ClosedPort());

        Assert.Equal($"ATDT 127.0.0.1:{board.Port}  (Local Board, raw)", shell.Type("redial"));
        await AssertOnline(shell, "Called again");
        await HangUpToShell(shell, board);
    }

    [AvaloniaFact]
    public async Task Dial_CallsAnAddress_WithoutSavingIt()
    {
        var shell = await Shell.Open();
        using var board = new LocalBoard("Dialed direct\r\n");

        // With no phonebook entry, "dial" appears where an entry name would; the empty phonebook
        // afterwards shows dialing saved nothing.
        Assert.Equal($"ATDT 127.0.0.1:{board.Port}  (dial, raw)", shell.Type($"dial 127.0.0.1:{board.Port} raw"));
        await AssertOnline(shell, "Dialed direct");
        Assert.Empty(App.PhonebookService.Connections);
        await HangUpToShell(shell, board);
    }

    [AvaloniaFact]
    public async Task Dial_ToNothing_ComesBackSayingItCouldNotConnect()
    {
        var shell = await Shell.Open();
        // The refused call brings up "CONNECTION FAILED" instead of the terminal; once it is
        // closed the console returns with the host named.
        shell.Type($"dial 127.0.0.1:{ClosedPort()} raw");

        Window? box = null;
        Assert.True(await TestApp.Until(() => (box = Dialog(shell.Window, "CONNECTION FAILED")) != null));
        box!.Close();
        Assert.True(await TestApp.Until(() => shell.IsShown));
        Assert.Equal("Couldn't connect to 127.0.0.1", shell.Lines[^1]);
    }

    [AvaloniaFact]
    public async Task Add_SavesABoard_AndRefusesADuplicateAddress()
    {
        var shell = await Shell.Open();

        // The protocol word after the address is optional and "ssh" maps to
        // ConnectionProtocol.SSH; the file check shows the add is written to phonebook.json at
        // once.
        Assert.Equal("Added \"Test Board\" as #1.", shell.Type("add Test Board 127.0.0.1:2323 ssh"));
        var board = Assert.Single(App.PhonebookService.Connections);
        Assert.Equal(("Test Board", "127.0.0.1", 2323, ConnectionProtocol.SSH), (board.Name, board.Host, board.Port, board.Protocol));
        Assert.Contains("\"Test Board\"", File.ReadAllText(Path.Combine(TestApp.DataDir, "phonebook.json")));

        // Duplicates are detected by host and port, not by name: "Again" is refused for the same
        // address.
        Assert.Equal("127.0.0.1:2323 is already in the phonebook as \"Test Board\".", shell.Type("add Again 127.0.0.1:2323"));
        Assert.Single(App.PhonebookService.Connections);
    }

    [AvaloniaFact]
    public async Task Save_AddsTheLastDialedAddressToThePhonebook()
    {
        var shell = await Shell.Open();
        // Save works from the last dialed address; with no dial yet it prints a hint instead.
        Assert.Equal("Nothing to save. \"dial\" a board first.", shell.Type("save"));

        using var board = new LocalBoard("Worth keeping\r\n");
        shell.Type($"dial 127.0.0.1:{board.Port} raw");
        await AssertOnline(shell, "Worth keeping");
        await HangUpToShell(shell, board);

        // The saved entry keeps the host, port and raw protocol of the earlier dial under the new
        // name.
        Assert.Equal("Saved \"Keeper\" as #1.", shell.Type("save Keeper"));
        var saved = Assert.Single(App.PhonebookService.Connections);
        Assert.Equal(("Keeper", "127.0.0.1", board.Port, ConnectionProtocol.Raw), (saved.Name, saved.Host, saved.Port, saved.Protocol));
    }

    [AvaloniaFact]
    public async Task Remove_AsksFirst_ThenRemovesOnYes()
    {
        var shell = await Shell.Open();
        AddEntry("Test Board");

        // "rm" and "del" both remove, by name or number; the question makes the next line typed
        // its answer.
        Assert.Equal("Remove \"Test Board\" (127.0.0.1:2323) from the phonebook? (y/n)", shell.Type("rm Test Board"));
        // "n" leaves the entry in place.
        Assert.Equal("Kept it.", shell.Type("n"));
        Assert.Single(App.PhonebookService.Connections);

        shell.Type("del 1");
        Assert.Equal("Removed \"Test Board\".", shell.Type("y"));
        Assert.Empty(App.PhonebookService.Connections);
        Assert.DoesNotContain("Test Board", shell.Type("list"));
    }

    [AvaloniaFact]
    public async Task Qc_SetsShowsAndClearsAQuickConnectSlot()
    {
        var shell = await Shell.Open();
        var entry = AddEntry("Starbase", "bbs.example.org", 23);

        // Slots run 1 to 4; the board is found by name prefix and the slot is stored as the
        // entry's Id in settings.json.
        Assert.Equal("Quick Connect 2 is now \"Starbase\".", shell.Type("qc 2 star"));
        Assert.Equal(entry.Id, Setting("quickConnect2Id").GetString());
        Assert.Equal("  1: (empty)\n  2: Starbase  bbs.example.org:23\n  3: (empty)\n  4: (empty)", shell.Type("qc"));

        Assert.Equal("Quick Connect 2 cleared.", shell.Type("qc 2 clear"));
        // Clearing writes null rather than dropping the key.
        Assert.Equal(JsonValueKind.Null, Setting("quickConnect2Id").ValueKind);
        // Slot 5 is out of range, so the usage line is printed.
        Assert.Equal("usage: qc [<1-4> <#|name>|clear]", shell.Type("qc 5 star"));
    }

    [AvaloniaFact]
    public async Task Export_OfAnEmptyPhonebook_SaysThereIsNothingToExport()
    {
        var shell = await Shell.Open();
        // Export answers with a dialog, not console text.
        shell.Type("export");

        Window? box = null;
        Assert.True(await TestApp.Until(() => (box = Dialog(shell.Window, "Export Phonebook")) != null));
        Assert.Contains(box!.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "There are no saved connections to export.");
        // Closing it, the desktop may hand the window no activation back (X11 without a window
        // manager does not): the console takes the keyboard back itself.
        var activated = typeof(Avalonia.Platform.IWindowBaseImpl).GetProperty("Activated")!;
        // Reflection swaps the platform's Activated callback for null so closing the box brings no
        // activation back to the main window.
        var onActivated = activated.GetValue(shell.Window.PlatformImpl);
        activated.SetValue(shell.Window.PlatformImpl, null);
        box.Close();
        // The condition never holds, so this is a plain 0.2-second wait before the callback is
        // restored for later tests.
        await TestApp.Until(() => false, 0.2);
        activated.SetValue(shell.Window.PlatformImpl, onActivated);
        // Reaching the prompt and then getting an answer to "ver" shows the console took focus
        // back without any activation.
        Assert.True(await shell.AtPrompt());
        Assert.Equal("TERMinator v" + AppInfoText.Version, shell.Type("ver"));
    }

    [AvaloniaFact]
    public async Task Import_WithThePickerCancelled_LeavesThePhonebookAlone()
    {
        // Headless, the file picker answers as a cancelled one: nothing is chosen.
        var shell = await Shell.Open();
        AddEntry("Starbase");
        // Import prints nothing at once; the half-second wait lets the cancelled picker return
        // before the phonebook is checked.
        Assert.Equal("", shell.Type("import"));
        await TestApp.Until(() => false, 0.5);
        Assert.Equal("Starbase", Assert.Single(App.PhonebookService.Connections).Name);
        // No window owned by the main window means no error or result box was opened either.
        Assert.DoesNotContain(TestApp.Desktop.Windows, w => w.Owner == shell.Window);
    }

    // ------------------------------------------------------------------ Network

    [AvaloniaFact]
    public async Task Resolve_LooksUpAHostsAddresses()
    {
        var shell = await Shell.Open();
        // "nslookup" is another name for resolve, which works in the background, so the test waits
        // for an address line; the header gives the host and the lookup time in ms.
        var answer = await shell.Type("nslookup localhost", "IPv");
        Assert.Matches(@"^localhost  \(\d+ ms\)\n", answer);
        Assert.Contains("  IPv4  127.0.0.1", answer);
        // Without a host, the usage line is printed.
        Assert.Equal("usage: resolve <host|#|name>", shell.Type("resolve"));
    }

    [AvaloniaFact]
    public async Task Ping_SaysCarrierForAListeningBoard_AndNoCarrierOtherwise()
    {
        var shell = await Shell.Open();
        // An empty greeting is enough: ping only needs the port to accept the connection.
        using var board = new LocalBoard("");
        App.PhonebookService.Add(board.Entry());

        var up = await shell.Type("ping Local Board", "CARRIER");
        Assert.Matches($@"^ATDT 127\.0\.0\.1:{board.Port} \.\.\.\nCARRIER 127\.0\.0\.1:{board.Port}  time=\d+ms  \(Local Board\)$", up);

        int closed = ClosedPort();
        // A closed port prints NO CARRIER with "refused" as the reason.
        var down = await shell.Type($"ping 127.0.0.1:{closed}", "NO CARRIER");
        Assert.EndsWith($"NO CARRIER 127.0.0.1:{closed}  (refused)", down);
    }

    [AvaloniaFact]
    public async Task Wardial_PingsEveryBoard_AndCountsTheAnswers()
    {
        var shell = await Shell.Open();
        // An empty phonebook gives a message and no sweep.
        Assert.Equal("The phonebook is empty. Nothing to dial.", shell.Type("wardial"));

        using var board = new LocalBoard("");
        App.PhonebookService.Add(board.Entry());
        AddEntry("Dead Board", port: ClosedPort());

        // The sweep runs in the background; the test waits for its closing summary.
        var sweep = (await shell.Type("wardial", "boards answered.")).Split('\n');
        // The first line counts the boards, then one numbered line per board in phonebook order,
        // then answered/total.
        Assert.Equal("war dialing 2 boards (Ctrl+C to stop)...", sweep[0]);
        Assert.Matches(@"^\s+1  CARRIER\s+\d+ms  Local Board", sweep[1]);
        Assert.Matches(@"^\s+2  NO CARRIER\s+Dead Board\s+127\.0\.0\.1:\d+  \(refused\)$", sweep[2]);
        Assert.Equal("1/2 boards answered.", sweep[3]);
    }

    // ------------------------------------------------------------------ System

    [AvaloniaFact]
    public async Task Crt_SwitchesTheCrtEffect_AndSavesIt()
    {
        var shell = await Shell.Open();
        // CRT starts off; the setting lives under "crt" as an object with an "enabled" flag.
        Assert.Equal("CRT mode is OFF.", shell.Type("crt"));
        Assert.Equal("CRT mode ON.", shell.Type("crt on"));
        Assert.True(Setting("crt").GetProperty("enabled").GetBoolean());
        Assert.Equal("CRT mode is ON.", shell.Type("crt"));
        Assert.Equal("usage: crt [on|off]", shell.Type("crt maybe"));
    }

    [AvaloniaFact]
    public async Task Baud_SetsTheEmulatedModemSpeed_AndSavesIt()
    {
        var shell = await Shell.Open();
        // "speed" is another name for baud; a listed rate is stored as emulatedBaud and read back
        // through ModemSpeeds.Label.
        Assert.Equal("Speed emulation is OFF (full speed).", shell.Type("baud"));
        Assert.StartsWith("Emulated speed set to ", shell.Type("speed 2400"));
        Assert.Equal(2400, Setting("emulatedBaud").GetInt32());
        Assert.Equal("Emulated speed is " + ModemSpeeds.Label(2400) + ".", shell.Type("baud"));
        // 1234 is not a listed rate, so the usage line is printed.
        Assert.StartsWith("usage: baud [off|300|", shell.Type("baud 1234"));
    }

    [AvaloniaFact]
    public async Task Phosphor_SetsTheTubeColour_AndSavesIt()
    {
        var shell = await Shell.Open();
        // The default phosphor is Color; setting one from the console also checks its item in the
        // window's menu.
        Assert.Equal("Phosphor is Color.", shell.Type("phosphor"));
        Assert.Equal("Phosphor Amber.", shell.Type("phosphor amber"));
        Assert.Equal("Amber", Setting("phosphor").GetString());
        Assert.True(shell.Window.FindControl<MenuItem>("MenuPhosphorAmber")!.IsChecked);
        Assert.Equal("usage: phosphor [color|green|amber|white]", shell.Type("phosphor pink"));
    }

    [AvaloniaFact]
    public async Task Whoami_ShowsTheOperatorProfile()
    {
        var shell = await Shell.Open();
        AddEntry("Starbase");
        var profile = shell.Type("whoami").Split('\n');
        // The profile lines come in a fixed order; the test expects the rank for 0 calls and no
        // last call.
        Assert.Equal($"  handle    : {Environment.UserName}", profile[0]);
        Assert.StartsWith($"  rank      : {EliteRank.NameFor(0)}  (0 calls, ", profile[1]);
        Assert.Equal("  boards    : 1 in phonebook", profile[2]);
        Assert.Equal("  last call : never", profile[3]);
        Assert.Equal($"  client    : TERMinator v{AppInfoText.Version}", profile[4]);
    }

    [AvaloniaFact]
    public async Task Rank_ShowsTheEliteRank_AndTheRankTable()
    {
        var shell = await Shell.Open();
        // "elite" is another name for rank; at 0 calls the progress bar is 20 empty dashes.
        var lines = shell.Type("elite").Split('\n');
        Assert.Equal("ELITE STATUS", lines[0]);
        Assert.Equal($"  rank  : {EliteRank.NameFor(0)}  (0 calls)", lines[1]);
        Assert.Matches(@"^  next  : \S+ at \d+ calls  \[-{20}\]  \d+ to go$", lines[2]);
        // The rank table has one "+ calls" line per entry in EliteRank.All, and "<- you" marks the
        // current rank.
        Assert.Contains(lines, l => l.StartsWith($"  {EliteRank.NameFor(0),-8}   0+ calls   <- you"));
        Assert.Equal(EliteRank.All.Count, lines.Count(l => l.Contains("+ calls")));
    }

    [AvaloniaFact]
    public async Task Date_PrintsTheCurrentDateAndTime()
    {
        var shell = await Shell.Open();
        // The format is parsed with the invariant culture; the range allows a second of clock skew
        // and a slow run.
        var printed = DateTime.ParseExact(shell.Type("date"), "ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        Assert.InRange((DateTime.Now - printed).TotalSeconds, -1, 60);
    }

    [AvaloniaFact]
    public async Task Uptime_PrintsTheProcessUptime_BoardsAndCrt()
    {
        var shell = await Shell.Open();
        AddEntry("Starbase");
        // The uptime line counts the one board added and shows CRT OFF, the default.
        Assert.Matches(@"^\d\d:\d\d:\d\d up \d+:\d\d:\d\d, 1 boards, CRT OFF$", shell.Type("uptime"));
    }

    [AvaloniaFact]
    public async Task Motd_GreetsAndGivesTheFactOfTheDay()
    {
        var shell = await Shell.Open();
        var lines = shell.Type("motd").Split('\n');
        Assert.EndsWith($", {Environment.UserName}. Welcome to TERMinator v{AppInfoText.Version}.", lines[0]);
        var facts = HistoryTicker.AllFacts;
        // The fact is picked by day of the year modulo the fact count: on day 45 with 40 facts it
        // is fact 5.
        Assert.Equal("Fact of the day: " + facts[DateTime.Today.DayOfYear % facts.Count], lines[1]);
    }

    [AvaloniaFact]
    public async Task Ver_PrintsTheVersion()
    {
        var shell = await Shell.Open();
        Assert.Equal("TERMinator v" + AppInfoText.Version, shell.Type("ver"));
        Assert.Equal("TERMinator v" + AppInfoText.Version, shell.Type("version"));
    }

    [AvaloniaFact]
    public async Task About_PrintsTheCredits()
    {
        var shell = await Shell.Open();
        var lines = shell.Type("about").Split('\n');
        // Blank credit lines are printed as a single space, so the expected lines map empty
        // strings to " ".
        Assert.Equal(["TERMinator - BBS Terminal", "Version " + AppInfoText.Version, " ", "─── Credits ───", " "], lines[..5]);
        Assert.Equal(AppInfoText.CreditsLines().Select(l => l.Length == 0 ? " " : l), lines[5..]);
    }

    [AvaloniaFact]
    public async Task Changelog_PrintsEveryRelease()
    {
        var shell = await Shell.Open();
        var lines = shell.Type("changelog").Split('\n');
        Assert.Equal("─── What's New ───", lines[3]);
        // Changelog lines are compared from index 5 on, with empty lines mapped to a space as in
        // about.
        Assert.Equal(AppInfoText.Changelog.Select(l => l.Length == 0 ? " " : l), lines[5..]);
        Assert.Contains("v1.0.0", lines);
    }

    [AvaloniaFact]
    public async Task Clear_EmptiesTheConsole()
    {
        var shell = await Shell.Open();
        shell.Type("ver");
        shell.Type("cls");
        // Clearing removes everything, echoed prompts included.
        Assert.Empty(shell.Lines);
    }

    [AvaloniaFact]
    public async Task Help_ListsTheVerbsByGroup_AndShowsOnesUsage()
    {
        var shell = await Shell.Open();
        var list = shell.Type("help").Split('\n');
        // Group headings are the lines that are not indented and are shorter than ten characters.
        Assert.Equal(["Boards", "Network", "System"], list.Where(l => !l.StartsWith(' ') && l.Length < 10));
        foreach (var verb in new[] { "list", "recent", "info", "stats", "connect", "redial", "dial", "add", "save", "remove",
                     "qc", "export", "import", "resolve", "ping", "wardial", "crt", "baud", "phosphor", "whoami", "rank",
                     "date", "uptime", "motd", "ver", "about", "changelog", "clear", "help", "gui", "fact", "hack", "boot", "quit" })
            Assert.Contains(list, l => l.StartsWith($"  {verb,-9} "));
        // "matrix" and "sudo" work, as tests below show, but are left out of the list.
        Assert.DoesNotContain(list, l => l.StartsWith("  matrix") || l.StartsWith("  sudo"));

        // "?" is another name for help; given a verb, it prints the usage, a description and the
        // other names.
        Assert.Equal("  list [filter]\n  Show the boards in your phonebook\n  also: ls, dir, phonebook", shell.Type("? ls"));
        Assert.Equal("No such command: nosuch", shell.Type("help nosuch"));
    }

    [AvaloniaFact]
    public async Task Gui_LeavesTheConsoleForHome()
    {
        var shell = await Shell.Open();
        // "exit" is another name for gui; the console leaves the host and Home fills the content
        // area.
        shell.Type("exit");
        Assert.False(shell.IsShown);
        Assert.IsType<HomeView>(shell.Window.FindControl<ContentControl>("ContentArea")!.Content);

        // Home holds the keyboard: the Konami code's arrows stay out of the menu bar.
        foreach (var key in new[] { Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Right, Key.Left, Key.Right })
        {
            shell.Window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
            shell.Window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
        }
        // No open submenu means the arrow keys were handled by Home and never moved focus into the
        // menu bar.
        Assert.DoesNotContain(shell.Window.FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>(), m => m.IsSubMenuOpen);
    }

    [AvaloniaFact]
    public async Task Fact_PrintsAHistoryFact()
    {
        var shell = await Shell.Open();
        // The printed line must be one of the listed facts, exactly.
        Assert.Contains(shell.Type("fact"), HistoryTicker.AllFacts);
    }

    [AvaloniaFact]
    public async Task Hack_PlaysTheJokeAgainstABoard()
    {
        var shell = await Shell.Open();
        AddEntry("Starbase");
        Assert.Equal("usage: hack <#|name>", shell.Type("hack"));

        // The joke runs in the background until ACCESS DENIED; its first line names the board
        // found from "star".
        var lines = (await shell.Type("hack star", "ACCESS DENIED")).Split('\n');
        Assert.Equal("[*] target acquired: Starbase", lines[0]);
        Assert.Equal("[!] ACCESS DENIED. Maybe just call in and say hi.", lines[^1]);
    }

    [AvaloniaFact]
    public async Task Boot_ClearsTheScreen_AndReplaysTheBootLines()
    {
        var shell = await Shell.Open();
        shell.Type("ver");
        // Boot clears the console and replays the intro, so the prompt must take focus again
        // before lines are read.
        shell.Type("boot");
        Assert.True(await shell.AtPrompt());
        // The whole boot text is one TextBlock; the phonebook reads 0 boards because Shell.Open
        // emptied it.
        var screen = Assert.Single(shell.Lines);
        Assert.Contains($"TERMinator BIOS v{AppInfoText.Version}", screen);
        Assert.Contains("Memory Test: 640K OK", screen);
        Assert.Contains("Phonebook: 0 boards", screen);
    }

    [AvaloniaFact]
    public async Task Quit_ClosesTheProgram()
    {
        var shell = await Shell.Open();
        bool closed = false;
        // The handler is attached before typing so the Closed event is not missed.
        shell.Window.Closed += (_, _) => closed = true;
        shell.Type("quit");
        Assert.True(await TestApp.Until(() => closed));
    }

    [AvaloniaFact]
    public async Task Matrix_StartsTheDigitalRain()
    {
        var shell = await Shell.Open();
        var shown = new List<object>();
        // Every addition to the host is recorded, so the rain counts even if it has left the host
        // by the time of the assertion.
        Shell.Host(shell.Window).Children.CollectionChanged += (_, e) => shown.AddRange(e.NewItems?.Cast<object>() ?? []);
        shell.Type("matrix");
        Assert.Single(shown.OfType<MatrixRainOverlay>());
    }

    [AvaloniaFact]
    public async Task Sudo_SaysNiceTry()
    {
        var shell = await Shell.Open();
        // Any sudo line gets the same answer and nothing runs.
        Assert.Equal("nice try.", shell.Type("sudo rm -rf /"));
    }

    // ------------------------------------------------------------------ Keys

    [AvaloniaFact]
    public async Task Keys_CompleteRecallClearAndCancel()
    {
        var shell = await Shell.Open();
        AddEntry("Starbase");
        // A direct handle to the prompt lets the test read its text and reset it between steps.
        var input = shell.Overlay.GetVisualDescendants().OfType<TextBox>().Single();
        // Press sends only a key down; these key handlers act on it without a release.
        void Press(Key key, RawInputModifiers modifiers = RawInputModifiers.None) =>
            shell.Window.KeyPress(key, modifiers, PhysicalKey.None, null);

        shell.Window.KeyTextInput("wh");
        // Tab completes a verb prefix that fits one verb, adding a trailing space; Escape then
        // empties the line.
        Press(Key.Tab);
        Assert.Equal("whoami ", input.Text);
        Press(Key.Escape);
        Assert.Equal("", input.Text);

        shell.Window.KeyTextInput("info st");
        // After a verb, Tab completes a board name from its prefix.
        Press(Key.Tab);
        Assert.Equal("info Starbase", input.Text);
        input.Text = "";

        shell.Type("ver");
        // Up recalls the last line entered.
        Press(Key.Up);
        Assert.Equal("ver", input.Text);
        input.Text = "";

        // While hack runs, other verbs are refused with a hint; Ctrl+C cancels it and prints "^C
        // cancelled".
        shell.Type("hack 1");
        Assert.Equal("busy. Press Ctrl+C to cancel.", shell.Type("ver"));
        Press(Key.C, RawInputModifiers.Control);
        Assert.True(await TestApp.Until(() => shell.Lines[^1] == "^C  cancelled"));

        // Ctrl+L clears the console like "clear".
        Press(Key.L, RawInputModifiers.Control);
        Assert.Empty(shell.Lines);
    }

    // ------------------------------------------------------------------ Errors

    [AvaloniaFact]
    public async Task AnUnknownVerb_IsNamedAsNotACommand()
    {
        var shell = await Shell.Open();
        // Only the first word is named in the error; the rest of the line is ignored.
        Assert.Equal("'frobnicate' is not a command. Type \"help\" for the list.", shell.Type("frobnicate now"));
    }

    [AvaloniaFact]
    public async Task AVerbMissingItsArgument_SaysWhatItNeeds()
    {
        var shell = await Shell.Open();
        // Each verb without its argument prints what it needs, and none of them adds an entry.
        Assert.Equal("Which board? Give a number or a name (see \"list\").", shell.Type("connect"));
        Assert.Equal("usage: dial <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", shell.Type("dial"));
        Assert.Equal("usage: add <name> <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", shell.Type("add Lonely"));
        Assert.Equal("usage: ping <#|name|host[:port]>", shell.Type("ping"));
        Assert.Empty(App.PhonebookService.Connections);
    }
}
