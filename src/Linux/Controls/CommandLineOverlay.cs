/*
 * Runs a full-window text console: a typed line is split into a command word and the rest, then
 * dispatched through a table of registered commands that print coloured lines into a scrolling
 * panel. Board commands find phonebook entries through the host interface by list number or name,
 * and settings and connection actions are handed back to that host. Slow network work runs in a
 * single cancellable slot; Execute refuses new commands while it runs, and Ctrl+C stops it. A
 * yes/no question parks a callback that the next Enter answers. Up/Down history, Tab completion
 * and a timed boot animation share the same output panel and input row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using Brush = Avalonia.Media.IBrush;

namespace TERMinator.Linux.Controls;

/// <summary>
/// A keyboard shell over the phonebook and settings. Every board command takes a
/// board's name or its number from "list", so an address never has to be typed.
/// </summary>
public sealed class CommandLineOverlay : Grid
{
    private const double ConsoleFontSize = 15;
    /// <summary>
    /// Cap on the number of child blocks kept in the output panel. Echoed prompts count as well as
    /// printed lines, and the oldest blocks go first once the cap is passed.
    /// </summary>
    private const int MaxOutputLines = 1000;

    /// <summary>
    /// Sets the order of the sections in the "help" listing. A command shows there only if its
    /// group is one of these.
    /// </summary>
    private static readonly string[] Groups = ["Boards", "Network", "System"];

    /// <summary>
    /// How long ProbeAsync waits for a TCP connect before it reports "no answer".
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Pause between boards during "wardial". No pause follows the last board.
    /// </summary>
    private static readonly TimeSpan WardialGap = TimeSpan.FromMilliseconds(400);

    private static readonly FontFamily ConsoleFont = new("JetBrains Mono, DejaVu Sans Mono, monospace");
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0x55, 0xDD, 0x55));
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(0x33, 0xFF, 0x33));
    private static readonly Brush DimBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x99));
    private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x00));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0x55));
    private static readonly Brush PromptTermBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0xFF));
    private static readonly Brush PromptInatorBrush = new SolidColorBrush(Color.FromRgb(0x55, 0xFF, 0xFF));
    private static readonly Brush PromptArrowBrush = PromptInatorBrush;

    /// <summary>
    /// One table serves both directions: TryParseProtocol maps a typed word to a protocol,
    /// ProtocolName maps a protocol back to its word, and DialCompletions offers these words after
    /// a dial target.
    /// </summary>
    private static readonly (string Name, ConnectionProtocol Protocol)[] Protocols =
    [
        ("telnet", ConnectionProtocol.Telnet),
        ("ssh", ConnectionProtocol.SSH),
        ("telnets", ConnectionProtocol.TelnetS),
        ("ws", ConnectionProtocol.WebSocket),
        ("wss", ConnectionProtocol.SecureWebSocket),
        ("raw", ConnectionProtocol.Raw),
    ];

    private readonly ICommandLineHost _host;
    private readonly List<Command> _commands = new();
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _output = new();
    private readonly TextBox _input;
    private readonly DockPanel _inputRow;
    private readonly List<string> _history = new();
    /// <summary>
    /// Added to the grid after the scroll viewer, so it is drawn over the text.
    /// </summary>
    private readonly ScreenEffectOverlay _screenEffect = new ScreenEffectOverlay();

    private int _historyPosition; // == _history.Count means "at the prompt", not inside it
    /// <summary>
    /// Non-null only while RunAsync has a job in flight. Execute refuses new commands then, and
    /// Ctrl+C cancels this source.
    /// </summary>
    private CancellationTokenSource? _busy;
    /// <summary>
    /// Answer handler for an open y/n question. Execute hands the next line to it instead of
    /// running a command, and Ctrl+C drops it.
    /// </summary>
    private Action<bool>? _pendingConfirm;
    /// <summary>
    /// The last connection passed to Call, whether it came from connect, redial or dial. Redial
    /// prefers it to the phonebook's most recent entry.
    /// </summary>
    private SavedConnection? _lastCalled;
    /// <summary>
    /// The last ad hoc connection made by dial, kept for "save" and cleared once it is saved.
    /// </summary>
    private SavedConnection? _lastDialed;
    /// <summary>
    /// True while the boot animation is typing. A second request to play it returns at once.
    /// </summary>
    private bool _booting;

    public CommandLineOverlay(ICommandLineHost host)
    {
        _host = host;

        // Opaque near-black, which keeps the home screen hidden while the overlay covers it.
        Background = new SolidColorBrush(Color.FromRgb(0x05, 0x05, 0x08));
        Cursor = new Cursor(StandardCursorType.Ibeam);

        // Built in code rather than markup: a bare input line with no border,
        // no background and no focus ring.
        _input = new TextBox
        {
            FontFamily = ConsoleFont,
            FontSize = ConsoleFontSize,
            Foreground = TextBrush,
            CaretBrush = TextBrush,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            MinHeight = 0,
            VerticalContentAlignment = VerticalAlignment.Center,
            AcceptsReturn = false,
            AcceptsTab = false,
        };

        // Tunnel routing lets this handler see Enter, Tab, the arrows and Escape before the
        // TextBox acts on them. Marking a key handled stops the box's own behaviour for it.
        _input.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);

        // The template's inner border is not reached by the TextBox's own Background and
        // BorderThickness, so it is flattened by style in each state the theme restyles.
        Styles.Add(FlatInputChrome(null));
        Styles.Add(FlatInputChrome(":pointerover"));
        Styles.Add(FlatInputChrome(":focus"));

        // Built by the same method as echoed lines, with no echo, so the live prompt matches the
        // history above it.
        var prompt = CreatePromptBlock(null);
        DockPanel.SetDock(prompt, Dock.Left);

        _inputRow = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
        _inputRow.Children.Add(prompt);
        _inputRow.Children.Add(_input);

        var content = new StackPanel { Margin = new Thickness(36, 28, 36, 28) };
        content.Children.Add(_output);
        content.Children.Add(_inputRow);

        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = content,
        };

        Children.Add(_scroll);
        Children.Add(_screenEffect);

        Loaded += (_, _) => FocusInput();
        // A left click anywhere on the overlay puts focus back in the input line, so typing still
        // works after clicking the output.
        PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                FocusInput();
            }
        };

        // Registration order also sets the order of commands within each help group, and it
        // decides which command FindCommand returns if two share a name.
        RegisterCommands();
        WriteWelcome();
    }

    /// <summary>
    /// Banner printed at construction and printed again after the boot animation has wiped the
    /// screen.
    /// </summary>
    private void WriteWelcome()
    {
        WriteLine($"TERMinator command line v{_host.VersionText}", AccentBrush);
        WriteLine("Type \"help\" for commands. Tab completes commands and board names.", DimBrush);
        WriteLine(" ", TextBrush);
    }

    /// <summary>Plays the boot sequence: types it onto a clean screen, then puts the welcome banner back.</summary>
    public async void PlayBootIntro()
    {
        // Blocks a second start while an animation is still typing. TypeBootSequence checks the
        // flag too, but this check also keeps the banner from being printed twice.
        if (_booting)
        {
            return;
        }

        // Awaited so the banner lands below the finished boot text and is not wiped by the clear
        // that starts the animation.
        await TypeBootSequence();

        WriteLine(" ", TextBrush);
        WriteWelcome();
        ScrollToEnd();
        FocusInput();
    }

    public void FocusInput() =>
        // Posted, not done inline, so the input is focussed once the overlay is shown.
        Dispatcher.UIThread.Post(() =>
        {
            _input.Focus();
            // The caret moves to the end, so recalled or partly typed text is added to rather than
            // split.
            _input.CaretIndex = (_input.Text ?? string.Empty).Length;
        }, DispatcherPriority.Input);

    /// <summary>Prints a line in the house style, for host events with nowhere else to go.</summary>
    public void WriteNotice(string text) => WriteLine(text, AccentBrush);

    /// <summary>Applies the CRT settings and phosphor tint to the overlay's screen effect.</summary>
    public void ApplyScreenEffect(CrtSettings crt, Color? phosphorTint) => _screenEffect.Configure(crt, phosphorTint);

    /// <summary>
    /// Lays out the children but asks for no size of its own, so the overlay takes
    /// whatever area its parent gives it.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // The children still get their measure pass so they can be arranged. Only the reported
        // desired size is dropped.
        base.MeasureOverride(availableSize);
        return new Size(0, 0);
    }

    private void RegisterCommands()
    {
        // Completion sources here ignore the partial argument they receive. Complete filters their
        // output by prefix itself.
        IEnumerable<string> BoardNames(string _) => _host.Boards.Select(b => b.Name);
        // Offers both board names and host:port strings, for commands that accept either a board
        // or a raw address.
        IEnumerable<string> BoardNamesAndHosts(string _) => _host.Boards.Select(b => b.Name)
            .Concat(_host.Boards.Select(b => $"{b.Host}:{b.Port}"));

        Add("list", "Boards", ["ls", "dir", "phonebook"], "list [filter]", "Show the boards in your phonebook",
            List);
        Add("recent", "Boards", [], "recent", "Boards you called most recently", _ => Recent());
        Add("info", "Boards", [], "info <#|name>", "Show a board's connection details", Info, BoardNames);
        Add("stats", "Boards", [], "stats [#|name]", "Your call log: calls, time online and data, for every board or one", Stats, BoardNames);
        Add("connect", "Boards", ["call"], "connect <#|name>", "Connect to a phonebook board by number or name", Connect, BoardNames);
        Add("redial", "Boards", [], "redial", "Call the last board again", _ => Redial());
        Add("dial", "Boards", [], "dial <host[:port]> [telnet|ssh|telnets|ws|wss|raw]",
            "Connect to any address without adding it to the phonebook (ssh: user@host)", Dial, DialCompletions);
        Add("add", "Boards", [], "add <name> <host[:port]> [telnet|ssh|telnets|ws|wss|raw]",
            "Add a board to the phonebook (names may contain spaces)", AddBoard);
        Add("save", "Boards", [], "save [name]", "Save the last board you dialed to the phonebook", Save);
        Add("remove", "Boards", ["rm", "del"], "remove <#|name>", "Remove a board from the phonebook (asks first)", Remove, BoardNames);
        Add("qc", "Boards", [], "qc [<1-4> <#|name>|clear]", "Show the Quick Connect slots, or set / clear one", QuickConnect, QuickConnectCompletions);
        Add("export", "Boards", [], "export", "Export the phonebook to a file", _ => _host.ExportPhonebook());
        Add("import", "Boards", [], "import", "Import a phonebook from a file", _ => _host.ImportPhonebook());

        Add("resolve", "Network", ["nslookup"], "resolve <host|#|name>", "Look up a host's addresses (doesn't contact the board)", Resolve, BoardNamesAndHosts);
        Add("ping", "Network", [], "ping <#|name|host[:port]>", "See whether a board answers, and how fast (makes one real call)", Ping, BoardNamesAndHosts);
        Add("wardial", "Network", [], "wardial", "Ping every board in your phonebook to see if the board is up", _ => Wardial());

        Add("crt", "System", [], "crt [on|off]", "Show or switch CRT mode", Crt, _ => ["on", "off"]);

        Add("baud", "System", ["speed"], "baud [off|300|1200|2400|9600|14.4k|19.2k|28.8k|33.6k|56k]",
            "Show or set the emulated modem speed", Baud, _ => ModemSpeeds.ShortNames);

        Add("phosphor", "System", [], "phosphor [color|green|amber|white]", "Show or switch the monochrome tube color",
            Phosphor, _ => ["color", "green", "amber", "white"]);

        Add("whoami", "System", [], "whoami", "Your operator profile", _ => WhoAmI());
        Add("rank", "System", ["elite"], "rank", "Your elite status and how far to the next rank",
            _ => Rank());
        // Invariant culture keeps the day and month names the same whatever the system locale.
        Add("date", "System", [], "date", "The current date and time",
            _ => WriteLine(DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture), TextBrush));
        Add("uptime", "System", [], "uptime", "How long TERMinator has been running", _ => Uptime());

        Add("motd", "System", [], "motd", "Message of the day", _ => Motd());
        Add("ver", "System", ["version"], "ver", "Show the TERMinator version",
            _ => WriteLine("TERMinator v" + _host.VersionText, AccentBrush));
        Add("about", "System", [], "about", "About TERMinator and the people behind it", _ => About());
        Add("changelog", "System", [], "changelog", "What's new in each version", _ => Changelog());
        Add("clear", "System", ["cls"], "clear", "Clear the screen", _ => _output.Children.Clear());
        Add("help", "System", ["?"], "help [command]", "List the commands, or show how to use one", Help,
            _ => CommandNames());
        Add("gui", "System", ["exit"], "gui", "Load the graphical TERMinator home screen", _ => _host.LoadGui());
        Add("fact", "System", [], "fact", "A random piece of computing and BBS history", _ => Fact());
        Add("hack", "System", [], "hack <#|name>", "Totally real hacking. Definitely.", Hack, BoardNames);

        // The task from TypeBootSequence is not awaited, so Execute returns while the animation
        // carries on through its own delays. It runs outside RunAsync and does not mark the shell
        // busy.
        Add("boot", "System", [], "boot", "Clear the screen and replay the boot sequence",
            args => TypeBootSequence());

        Add("quit", "System", [], "quit", "Close TERMinator", _ => _host.QuitApp());

        // Hidden: kept out of help and tab completion.
        Add("matrix", "System", [], "matrix", "Enter the digital rain", _ => _host.ShowMatrix(), hidden: true);
        Add("sudo", "System", [], "sudo <anything>", "Try it", _ => WriteLine("nice try.", ErrorBrush), hidden: true);
    }

    /// <summary>
    /// Each entry keeps its usage and summary for help, an optional completion source for the text
    /// after the command word, and a hidden flag. Hidden commands stay out of help and Tab
    /// completion but can still be run.
    /// </summary>
    private void Add(string name, string group, string[] aliases, string usage, string summary,
        Action<string> run, Func<string, IEnumerable<string>>? completeArgs = null, bool hidden = false) =>
        _commands.Add(new Command(name, group, aliases, usage, summary, run, completeArgs, hidden));

    private void Help(string args)
    {
        if (args.Length > 0)
        {
            // FindCommand also accepts aliases, so "help ls" shows the list command.
            var command = FindCommand(args);
            if (command is null)
            {
                WriteLine("No such command: " + args, ErrorBrush);
                return;
            }

            WriteLine("  " + command.Usage, AccentBrush);
            WriteLine("  " + command.Summary, TextBrush);
            if (command.Aliases.Length > 0)
            {
                WriteLine("  also: " + string.Join(", ", command.Aliases), DimBrush);
            }
            return;
        }

        foreach (string group in Groups)
        {
            WriteLine(group, AccentBrush);
            foreach (var command in _commands.Where(c => c.Group == group && !c.Hidden))
            {
                // Names are left-aligned in nine columns so the summaries line up. A longer name
                // pushes its summary to the right.
                WriteLine($"  {command.Name,-9} {command.Summary}", TextBrush);
            }
        }

        WriteLine(" ", TextBrush);
        WriteLine("\"help <command>\" shows how to use one.", DimBrush);
        WriteLine("Tab: complete   Up/Down: history   Esc: clear the line   Ctrl+C: clear / cancel   Ctrl+L: clear the screen", DimBrush);
    }

    // ------------------------------ boards ------------------------------

    private void List(string filter)
    {
        var boards = _host.Boards;
        if (boards.Count == 0)
        {
            WriteLine("The phonebook is empty. Try \"add\" or \"dial\".", DimBrush);
            return;
        }

        WriteLine($"  {"#",3}  {"NAME",-28} {"PROTO",-8} ADDRESS", AccentBrush);
        int shown = 0;

        // The filter matches the name or host as a case-insensitive substring, but the printed
        // number is each board's position in the full phonebook. Those numbers therefore stay
        // valid for connect, info and the other board commands.
        for (int i = 0; i < boards.Count; i++)
        {
            var board = boards[i];
            if (filter.Length > 0
                && !board.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !board.Host.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Truncate keeps names inside the 28-column field, so the protocol and address columns
            // line up.
            WriteLine($"  {i + 1,3}  {Truncate(board.Name, 28),-28} {ProtocolName(board.Protocol),-8} {board.Host}:{board.Port}");
            shown++;
        }

        // Tells a filter that matched nothing apart from an empty phonebook, which was handled
        // above.
        if (shown == 0)
        {
            WriteLine($"No boards match \"{filter}\".", DimBrush);
        }
    }

    private void Recent()
    {
        // Counts only boards with a set LastConnected, newest first, and caps the list at ten.
        var boards = RecentlyCalled().Take(10).ToList();
        if (boards.Count == 0)
        {
            WriteLine("No calls yet.", DimBrush);
            return;
        }

        foreach (var board in boards)
        {
            WriteLine($"  {board.LastConnected:yyyy-MM-dd HH:mm}  {Truncate(board.Name, 28),-28} {board.Host}:{board.Port}");
        }
    }

    private void Info(string args)
    {
        var board = ResolveBoard(args);
        if (board is null)
        {
            return;
        }

        WriteLine("  " + board.Name, AccentBrush);
        WriteLine($"  address   : {board.Host}:{board.Port}");
        WriteLine("  protocol  : " + ProtocolName(board.Protocol));
        if (!string.IsNullOrEmpty(board.Username))
        {
            WriteLine("  username  : " + board.Username);
        }
        // A default LastConnected marks a board that has never been called.
        WriteLine("  last call : " + (board.LastConnected == default ? "never" : board.LastConnected.ToString("yyyy-MM-dd HH:mm")));
    }

    /// <summary>
    /// This machine's own log of calls, from <see cref="CallStatsService"/>: totals
    /// across every board, or the figures for one.
    /// </summary>
    private void Stats(string args)
    {
        var stats = App.CallStatsService;

        if (args.Length > 0)
        {
            var board = ResolveBoard(args);
            if (board is null)
            {
                return;
            }

            var mine = stats.Get(board.Id);
            WriteLine("  " + board.Name, AccentBrush);

            // A board with no record and a record with zero calls are treated alike. This also
            // keeps the per-call average below from dividing by zero.
            if (mine is null || mine.Calls == 0)
            {
                WriteLine("  No calls logged yet.", DimBrush);
                return;
            }

            WriteLine($"  calls      : {mine.Calls}");
            WriteLine($"  first call : {mine.FirstCall:yyyy-MM-dd HH:mm}");
            WriteLine($"  last call  : {mine.LastCall:yyyy-MM-dd HH:mm}");
            WriteLine($"  online     : {CallStatsService.FormatDuration(mine.SecondsOnline)}  (about {CallStatsService.FormatDuration(mine.SecondsOnline / mine.Calls)} a call)");
            WriteLine("  received   : " + CallStatsService.FormatBytes(mine.BytesReceived));
            WriteLine("  sent       : " + CallStatsService.FormatBytes(mine.BytesSent));
            return;
        }

        // Records with no calls are dropped before the totals are taken, so the board count covers
        // only boards actually called.
        var boards = stats.All.Where(s => s.Calls > 0).ToList();
        if (boards.Count == 0)
        {
            WriteLine("No calls logged yet.", DimBrush);
            return;
        }

        WriteLine("CALL LOG", AccentBrush);
        WriteLine($"  {boards.Sum(s => s.Calls)} calls to {boards.Count} board{(boards.Count == 1 ? "" : "s")}, " +
                  $"{CallStatsService.FormatDuration(boards.Sum(s => s.SecondsOnline))} online, " +
                  $"{CallStatsService.FormatBytes(boards.Sum(s => s.BytesReceived))} received, " +
                  $"{CallStatsService.FormatBytes(boards.Sum(s => s.BytesSent))} sent");
        WriteLine(" ");
        WriteLine($"  {"BOARD",-28} {"CALLS",5}  {"ONLINE",-9}  LAST CALL", AccentBrush);

        // The table shows the ten boards with the most time online. The totals line above still
        // covers all of them.
        foreach (var row in boards.OrderByDescending(s => s.SecondsOnline).Take(10))
        {
            WriteLine($"  {Truncate(row.Name, 28),-28} {row.Calls,5}  {CallStatsService.FormatDuration(row.SecondsOnline),-9}  {row.LastCall:yyyy-MM-dd HH:mm}");
        }

        if (boards.Count > 10)
        {
            WriteLine($"  ... and {boards.Count - 10} more", DimBrush);
        }

        WriteLine("\"stats <#|name>\" shows one board.", DimBrush);
    }

    private void Baud(string args)
    {
        // An empty or whitespace-only argument shows the current setting. A current speed of zero
        // or less means emulation is off.
        if (args.Trim().Length == 0)
        {
            int current = _host.EmulatedBaud;
            WriteLine(current > 0 ? "Emulated speed is " + ModemSpeeds.Label(current) + "." : "Speed emulation is OFF (full speed).");
            return;
        }

        // ModemSpeeds decides which text is accepted. A parsed speed of zero or less turns
        // emulation off instead of setting a speed.
        if (!ModemSpeeds.TryParse(args, out int bps))
        {
            WriteLine("usage: baud [" + string.Join("|", ModemSpeeds.ShortNames) + "]", ErrorBrush);
            return;
        }

        _host.SetEmulatedBaud(bps);
        WriteLine(bps > 0 ? "Emulated speed set to " + ModemSpeeds.Label(bps) + "." : "Speed emulation OFF.", SuccessBrush);
    }

    private void Connect(string args)
    {
        // ResolveBoard prints its own error, so a null result needs no further message here.
        var board = ResolveBoard(args);
        if (board is not null)
        {
            Call(board, board.Name);
        }
    }

    private void Redial()
    {
        // Prefers the last connection called in this session, which may be an unsaved dial target.
        // Otherwise it falls back to the phonebook entry with the newest LastConnected.
        var board = _lastCalled ?? RecentlyCalled().FirstOrDefault();
        if (board is null)
        {
            WriteLine("Nothing to redial yet.", ErrorBrush);
            return;
        }

        Call(board, board.Name);
    }

    private void Dial(string args)
    {
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Accepts exactly one target word and at most one protocol word. Any extra word is a usage
        // error.
        if (parts.Length is > 2 or 0)
        {
            WriteLine("usage: dial <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", ErrorBrush);
            return;
        }

        // Telnet applies when no protocol is given. The protocol also decides the default port
        // that TryParseTarget falls back to.
        var protocol = ConnectionProtocol.Telnet;
        if (parts.Length == 2 && !TryParseProtocol(parts[1], out protocol))
        {
            WriteLine($"Unknown protocol \"{parts[1]}\". Use telnet, ssh, telnets, ws, wss or raw.", ErrorBrush);
            return;
        }

        // For example, "dial user@host ssh" gives username "user", host "host" and the SSH default
        // port.
        if (!TryParseTarget(parts[0], protocol, out string host, out int port, out string? username))
        {
            WriteLine($"\"{parts[0]}\" isn't a valid host[:port].", ErrorBrush);
            return;
        }

        var connection = _host.CreateConnection(host, port, protocol, username);
        // Remembered so a later "save" can add this connection to the phonebook.
        _lastDialed = connection;
        Call(connection, "dial");
    }

    private void Call(SavedConnection connection, string label)
    {
        // Recorded before the connection is handed to the host, so redial reaches it whatever
        // ConnectTo then does.
        _lastCalled = connection;
        WriteLine($"ATDT {connection.Host}:{connection.Port}  ({label}, {ProtocolName(connection.Protocol)})",
            AccentBrush);
        _host.ConnectTo(connection);
    }

    private void AddBoard(string args)
    {
        // The protocol word is looked for only when there are at least three words, so "add ssh
        // host:22" takes ssh as the name. Example: "add Old Town BBS host:23 raw" gives protocol
        // Raw, target "host:23" and name "Old Town BBS".
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        var protocol = ConnectionProtocol.Telnet;
        if (parts.Count >= 3 && TryParseProtocol(parts[^1], out var parsed))
        {
            protocol = parsed;
            parts.RemoveAt(parts.Count - 1);
        }

        if (parts.Count < 2)
        {
            WriteLine("usage: add <name> <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", ErrorBrush);
            return;
        }

        // The last remaining word is always the address. Everything before it, joined with single
        // spaces, is the name, so runs of spaces inside a name collapse to one.
        string target = parts[^1];
        parts.RemoveAt(parts.Count - 1);
        string name = string.Join(' ', parts);

        if (!TryParseTarget(target, protocol, out string host, out int port, out string? username))
        {
            WriteLine($"\"{target}\" isn't a valid host[:port].", ErrorBrush);
            return;
        }

        // A duplicate means the same host, ignoring case, and the same port. Name and protocol are
        // not compared.
        if (FindByAddress(host, port) is { } existing)
        {
            WriteLine($"{host}:{port} is already in the phonebook as \"{existing.Name}\".", ErrorBrush);
            return;
        }

        var added = _host.CreateConnection(host, port, protocol, username);
        added.Name = name;
        _host.AddBoard(added);
        // The number printed is the phonebook's count after adding.
        WriteLine($"Added \"{name}\" as #{_host.Boards.Count}.", SuccessBrush);
    }

    private void Save(string args)
    {
        if (_lastDialed is null)
        {
            WriteLine("Nothing to save. \"dial\" a board first.", ErrorBrush);
            return;
        }

        if (FindByAddress(_lastDialed.Host, _lastDialed.Port) is { } existing)
        {
            WriteLine($"{_lastDialed.Host}:{_lastDialed.Port} is already in the phonebook as \"{existing.Name}\".", ErrorBrush);
            return;
        }

        // An argument replaces the name the dialed connection had. Without one, the name
        // CreateConnection gave it stays.
        if (args.Length > 0)
        {
            _lastDialed.Name = args;
        }

        _host.AddBoard(_lastDialed);
        WriteLine($"Saved \"{_lastDialed.Name}\" as #{_host.Boards.Count}.", SuccessBrush);
        // Cleared so the same connection cannot be saved a second time.
        _lastDialed = null;
    }

    private void Remove(string args)
    {
        var board = ResolveBoard(args);
        if (board is null)
        {
            return;
        }

        // Nothing is removed yet. The question is printed, and the answer arrives through Execute
        // on the next Enter.
        WriteLine($"Remove \"{board.Name}\" ({board.Host}:{board.Port}) from the phonebook? (y/n)", AccentBrush);
        // The closure captures the board found now, so the answer acts on that entry even if list
        // numbers shift in the meantime.
        _pendingConfirm = yes =>
        {
            // Only "y" or "yes", in any case, count as yes. Any other line, including an empty
            // one, keeps the board.
            if (yes)
            {
                _host.RemoveBoard(board);
                WriteLine($"Removed \"{board.Name}\".", SuccessBrush);
            }
            else
            {
                WriteLine("Kept it.", DimBrush);
            }
        };
    }

    private void QuickConnect(string args)
    {
        // Splits into at most two parts, so a board name with spaces stays whole in the second
        // part: "qc 2 Old Town BBS" gives "2" and "Old Town BBS".
        var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length == 0)
        {
            for (int slot = 1; slot <= 4; slot++)
            {
                var entry = _host.GetQuickConnect(slot);
                WriteLine(entry is null
                    ? $"  {slot}: (empty)"
                    : $"  {slot}: {entry.Name}  {entry.Host}:{entry.Port}",
                    entry is null ? DimBrush : TextBrush);
            }
            return;
        }

        // These all fall to the usage line: a slot number with no board after it, a first word
        // that is not a number, or a slot outside 1 to 4.
        if (parts.Length == 1 || !int.TryParse(parts[0], out int number) || number is < 1 or > 4)
        {
            WriteLine("usage: qc [<1-4> <#|name>|clear]", ErrorBrush);
            return;
        }

        // "clear" is checked before any board lookup, so a board literally named clear can be
        // assigned only by its number.
        if (parts[1].Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            _host.SetQuickConnect(number, null);
            WriteLine($"Quick Connect {number} cleared.", SuccessBrush);
            return;
        }

        var board = ResolveBoard(parts[1]);
        if (board is null)
        {
            return;
        }

        _host.SetQuickConnect(number, board);
        WriteLine($"Quick Connect {number} is now \"{board.Name}\".", SuccessBrush);
    }

    // ------------------------------ network ------------------------------

    /// <summary>
    /// Plain DNS lookup of a board's host or a typed host; the board itself is not contacted.
    /// </summary>
    private void Resolve(string args)
    {
        // The query is first tried silently as a board. Only if that fails is it parsed as a host,
        // and any port in it is ignored because DNS needs only the name.
        string? host = ResolveBoard(args, report: false)?.Host;
        if (host is null)
        {
            if (args.Length == 0 || !TrySplitHostPort(args, out host, out _))
            {
                WriteLine("usage: resolve <host|#|name>", ErrorBrush);
                return;
            }
        }

        // The lookup runs through RunAsync, so the shell stays busy and Ctrl+C cancels the lookup
        // through the token.
        RunAsync(async token =>
        {
            var clock = Stopwatch.StartNew();
            var addresses = await Dns.GetHostAddressesAsync(host, token);

            WriteLine($"{host}  ({clock.ElapsedMilliseconds} ms)", AccentBrush);
            foreach (var address in addresses)
            {
                // Any address family other than IPv6 is labelled IPv4.
                string family = address.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
                WriteLine($"  {family}  {address}");
            }

            if (addresses.Length == 0)
            {
                WriteLine("  no addresses", DimBrush);
            }
        });
    }

    /// <summary>
    /// A real TCP connect and nothing else: opens the socket, times it, closes it.
    /// </summary>
    private void Ping(string args)
    {
        string host;
        int port;
        string label;

        // Boards win over host parsing, so "ping 2" means phonebook entry 2 when it exists.
        if (ResolveBoard(args, report: false) is { } board)
        {
            host = board.Host;
            port = board.Port;
            label = board.Name;
        }
        else if (args.Length > 0 && TrySplitHostPort(args, out host, out int? typed))
        {
            // A typed host with no port is probed on 23, whatever protocol it may really use.
            port = typed ?? 23;
            label = host;
        }
        else
        {
            WriteLine("usage: ping <#|name|host[:port]>", ErrorBrush);
            return;
        }

        RunAsync(async token =>
        {
            WriteLine($"ATDT {host}:{port} ...", DimBrush);
            var (connected, milliseconds, error) = await ProbeAsync(host, port, token);

            WriteLine(connected
                    ? $"CARRIER {host}:{port}  time={milliseconds}ms  ({label})"
                    : $"NO CARRIER {host}:{port}  ({error})",
                connected ? SuccessBrush : ErrorBrush);
        });
    }

    /// <summary>
    /// <see cref="ProbeAsync"/> against every board in the phonebook, with a short
    /// pause between boards.
    /// </summary>
    private void Wardial()
    {
        // Takes a snapshot of the list, so phonebook changes during the run do not change which
        // boards get probed.
        var boards = _host.Boards.ToList();
        if (boards.Count == 0)
        {
            WriteLine("The phonebook is empty. Nothing to dial.", DimBrush);
            return;
        }

        RunAsync(async token =>
        {
            WriteLine($"war dialing {boards.Count} boards (Ctrl+C to stop)...", AccentBrush);
            int answered = 0;

            for (int i = 0; i < boards.Count; i++)
            {
                // Checked on each pass, so Ctrl+C also stops the run between boards, not only
                // during a probe or a pause.
                token.ThrowIfCancellationRequested();
                var board = boards[i];
                var (connected, milliseconds, error) = await ProbeAsync(board.Host, board.Port, token);

                if (connected)
                {
                    answered++;
                }

                // Both versions of the status column are nineteen characters wide, so the names
                // and addresses line up whether or not a board answered.
                WriteLine(
                    $"  {i + 1,3}  {(connected ? $"CARRIER     {milliseconds,5}ms" : "NO CARRIER         ")}  {Truncate(board.Name, 28),-28} {board.Host}:{board.Port}{(connected ? string.Empty : "  (" + error + ")")}",
                    connected ? SuccessBrush : ErrorBrush);

                if (i < boards.Count - 1)
                {
                    await Task.Delay(WardialGap, token);
                }
            }

            WriteLine($"{answered}/{boards.Count} boards answered.", AccentBrush);
        });
    }

    /// <returns>
    /// Whether the port took the connection, the handshake time in milliseconds,
    /// and a short reason when it didn't.
    /// </returns>
    private static async Task<(bool Connected, long Milliseconds, string? Error)> ProbeAsync(
        string host, int port, CancellationToken token)
    {
        // The linked source cancels on either the caller's token or the timeout, so one token
        // carries both a user cancel and the time limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ProbeTimeout);

        // Timing starts before the client is created, so the figure includes setup as well as the
        // handshake.
        var clock = Stopwatch.StartNew();
        using var client = new TcpClient();

        try
        {
            await client.ConnectAsync(host, port, timeout.Token);
            return (true, clock.ElapsedMilliseconds, null);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The filter tells the two cancellations apart. A timeout becomes "no answer" here,
            // while a user cancel passes on to RunAsync, which reports it.
            return (false, clock.ElapsedMilliseconds, "no answer");
        }
        catch (SocketException exception)
        {
            // Refusal and name-lookup failures get short words. Other socket errors show the
            // exception's message, and non-socket exceptions propagate to RunAsync.
            string error = exception.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "refused",
                SocketError.HostNotFound or SocketError.NoData => "host not found",
                _ => exception.Message,
            };
            return (false, clock.ElapsedMilliseconds, error);
        }
    }

    // ------------------------------ system ------------------------------

    private void Crt(string args)
    {
        // Arguments are lower-cased first, so "ON" works too. An empty argument shows the current
        // state.
        switch (args.ToLowerInvariant())
        {
            case "":
                WriteLine("CRT mode is " + (_host.CrtEnabled ? "ON" : "OFF") + ".");
                return;
            case "on":
                _host.SetCrtEnabled(true);
                WriteLine("CRT mode ON.", SuccessBrush);
                return;
            case "off":
                _host.SetCrtEnabled(false);
                WriteLine("CRT mode OFF.", SuccessBrush);
                return;
            default:
                WriteLine("usage: crt [on|off]", ErrorBrush);
                return;
        }
    }

    private void Phosphor(string args)
    {
        // Maps the input to the capitalised setting name passed to the host. Null means show the
        // current value, and "?" marks unrecognised input.
        string? phosphor = args.ToLowerInvariant() switch
        {
            "" => null,
            "color" => "Color",
            "green" => "Green",
            "amber" => "Amber",
            "white" => "White",
            _ => "?",
        };

        if (phosphor is null)
        {
            WriteLine("Phosphor is " + _host.Phosphor + ".");
        }
        else if (phosphor == "?")
        {
            WriteLine("usage: phosphor [color|green|amber|white]", ErrorBrush);
        }
        else
        {
            _host.SetPhosphor(phosphor);
            WriteLine("Phosphor " + phosphor + ".", SuccessBrush);
        }
    }

    private void Rank()
    {
        int calls = _host.TotalCalls;
        string rank = EliteRank.NameFor(calls);
        // The threshold of the highest rank already reached: the last entry in EliteRank.All whose
        // threshold is at or below the call count.
        int currentThreshold = EliteRank.All.Last(r => calls >= r.Item1).Item1;

        WriteLine("ELITE STATUS", AccentBrush);
        WriteLine($"  rank  : {rank}  ({calls} call{(calls == 1 ? "" : "s")})");

        if (EliteRank.NextFor(calls) is { } next)
        {
            var (nextName, nextThreshold) = next;
            int span = nextThreshold - currentThreshold;
            // Builds a 20-cell bar of progress from the current threshold to the next. For
            // example, at 15 calls between thresholds 10 and 25: the span is 15, and done =
            // round(5 / 15 * 20) = 7, giving seven # and thirteen -.
            int done = (int)Math.Round((double)(calls - currentThreshold) / span * 20);
            WriteLine($"  next  : {nextName} at {nextThreshold} calls  [{new string('#', done)}{new string('-', 20 - done)}]  {nextThreshold - calls} to go");
        }
        else
        {
            WriteLine($"  next  : none. You're a {rank}. Respect.", SuccessBrush);
        }

        WriteLine("");
        foreach (var (threshold, name) in EliteRank.All)
        {
            var line = $"  {name,-8}{threshold,4}+ calls";
            // The current rank is matched by name. Ranks with lower thresholds are drawn as
            // reached, and higher ones are dimmed.
            if (name == rank)
            {
                WriteLine(line + "   <- you", AccentBrush);
            }
            else
            {
                WriteLine(line, threshold < currentThreshold ? SuccessBrush : DimBrush);
            }
        }

        WriteLine("");
        WriteLine("Every successful BBS connection counts.", DimBrush);
    }

    private void WhoAmI()
    {
        var last = RecentlyCalled().FirstOrDefault();
        WriteLine($"  handle    : {Environment.UserName}");
        int calls = _host.TotalCalls;
        // NextFor yields the next rank's name and then its threshold, so Item2 - calls is the
        // number of calls still needed.
        string next = EliteRank.NextFor(calls) is { } upcoming
            ? $", {upcoming.Item2 - calls} more to {upcoming.Item1}"
            : string.Empty;
        WriteLine($"  rank      : {EliteRank.NameFor(calls)}  ({calls} call{(calls == 1 ? "" : "s")}{next})");
        WriteLine($"  boards    : {_host.Boards.Count} in phonebook");
        WriteLine("  last call : " + (last is null ? "never" : $"{last.Name} ({last.LastConnected:yyyy-MM-dd HH:mm})"));
        WriteLine("  client    : TERMinator v" + _host.VersionText);
    }

    private void Uptime()
    {
        // Hours are the truncated total, not the hour component, so a run of 26 hours 5 minutes
        // prints 26:05 instead of wrapping to 2.
        var uptime = DateTime.Now - Process.GetCurrentProcess().StartTime;
        WriteLine($"{DateTime.Now:HH:mm:ss} up {(int)uptime.TotalHours}:{uptime.Minutes:00}:{uptime.Seconds:00}, " +
                  $"{_host.Boards.Count} boards, CRT {(_host.CrtEnabled ? "ON" : "OFF")}");
    }

    /// <summary>The daily greeting: a time-of-day salutation, the version, and today's history fact.</summary>
    private void Motd()
    {
        // The arms are tried in order, so each one needs only an upper bound: hour 3 gives the
        // midnight-oil greeting and hour 14 gives "Good afternoon".
        string greeting = DateTime.Now.Hour switch
        {
            < 5 => "Burning the midnight oil",
            < 12 => "Good morning",
            < 18 => "Good afternoon",
            _ => "Good evening",
        };

        WriteLine($"{greeting}, {Environment.UserName}. Welcome to TERMinator v{_host.VersionText}.", AccentBrush);

        var facts = HistoryTicker.AllFacts;
        if (facts.Count > 0)
        {
            // Picks the fact by day of year modulo the list length, so it stays the same all day
            // and changes the next day. Day 40 with 12 facts picks index 4.
            WriteLine("Fact of the day: " + facts[DateTime.Today.DayOfYear % facts.Count], TextBrush);
        }
    }

    private void Fact()
    {
        var facts = HistoryTicker.AllFacts;
        if (facts.Count > 0)
        {
            // A random pick each time. The count check above keeps Next from being called with
            // zero.
            WriteLine(facts[Random.Shared.Next(facts.Count)], TextBrush);
        }
    }

    /// <summary>
    /// Types the boot sequence onto a freshly cleared screen, with the prompt hidden
    /// until it is done. Used at startup and by the "boot" command.
    /// </summary>
    private async Task TypeBootSequence()
    {
        if (_booting)
        {
            return;
        }

        _booting = true;

        // Uses BootSequenceOverlay's unit count, typing duration and screen builder for the text
        // and the pacing.
        var lines = _host.BootLines;
        int totalUnits = BootSequenceOverlay.TotalUnits(lines);

        // The whole output is wiped and replaced by one TextBlock that is rewritten each frame,
        // instead of adding a block per line.
        _output.Children.Clear();
        var screen = new TextBlock
        {
            FontFamily = ConsoleFont,
            FontSize = ConsoleFontSize,
            Foreground = TextBrush,
        };
        _output.Children.Add(screen);
        _inputRow.IsVisible = false;

        var clock = Stopwatch.StartNew();

        while (true)
        {
            // Progress follows elapsed time, not frame count, so a slow frame reveals more text at
            // once and the animation still ends on time. At half the typing duration, half the
            // units, rounded, are shown.
            double progress = Math.Min(1, clock.Elapsed.TotalSeconds / BootSequenceOverlay.TypingDuration.TotalSeconds);
            int revealed = (int)Math.Round(progress * totalUnits);
            string typed = BootSequenceOverlay.BuildScreen(lines, revealed);

            if (progress >= 1)
            {
                // The final frame drops the cursor block and any trailing newlines.
                screen.Text = typed.TrimEnd('\n');
                break;
            }

            screen.Text = typed + "█"; // the terminal cursor held over the next character
            ScrollToEnd();
            // Waits about 15 ms between frames. The await hands the UI thread back while waiting.
            await Task.Delay(15);
        }

        _booting = false;
        _inputRow.IsVisible = true;
        ScrollToEnd();
        FocusInput();
    }

    private void Hack(string args)
    {
        // An empty argument gets hack's own usage line instead of ResolveBoard's general question.
        if (args.Length == 0)
        {
            WriteLine("usage: hack <#|name>", ErrorBrush);
            return;
        }

        var board = ResolveBoard(args);
        if (board is null)
        {
            return;
        }

        string target = board.Name;
        string[] steps =
        [
            $"[*] target acquired: {target}",
            "[*] spoofing caller ID ... 555-0199",
            "[*] bypassing firewall  [#####-----]  50%",
            "[*] bypassing firewall  [##########] 100%",
            "[*] injecting ANSI payload ...",
            "[*] cracking sysop password: ********",
            "[!] The SysOp broke into chat: \"I can see you. Want to play a door game instead?\"",
            "[!] ACCESS DENIED. Maybe just call in and say hi.",
        ];

        RunAsync(async token =>
        {
            for (int i = 0; i < steps.Length; i++)
            {
                await Task.Delay(i == 0 ? 150 : 420, token);
                // Lines starting with "[!]" print in the error colour.
                WriteLine(steps[i], steps[i].StartsWith("[!]", StringComparison.Ordinal) ? ErrorBrush : TextBrush);
            }
        });
    }

    // ----------------------------------------------------------- input -----

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        bool alt = (e.KeyModifiers & KeyModifiers.Alt) != 0;

        // Lock and modifier keys on their own make no click.
        if (e.Key is not (Key.CapsLock or Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt))
        {
            // The flag asks for the space-bar sound. The click plays before the Alt check below,
            // so Alt combinations click too.
            App.KeyClickService.Play(e.Key == Key.Space);
        }

        // Alt combinations are left untouched for the TextBox and the window to handle.
        if (alt)
        {
            return;
        }

        // An exact comparison, so Ctrl+Shift+C and Ctrl+Shift+L do not count as these shortcuts.
        bool ctrl = e.KeyModifiers == KeyModifiers.Control;

        switch (e.Key)
        {
            case Key.Enter:
                string line = _input.Text ?? string.Empty;
                _input.Clear();
                Execute(line);
                e.Handled = true;
                break;
            case Key.Tab:
                Complete();
                e.Handled = true;
                break;
            // Up moves back toward older entries, and Down moves toward the live prompt.
            case Key.Up:
                RecallHistory(-1);
                e.Handled = true;
                break;
            case Key.Down:
                RecallHistory(1);
                e.Handled = true;
                break;
            case Key.Escape:
                _input.Clear();
                e.Handled = true;
                break;
            case Key.L when ctrl:
                _output.Children.Clear();
                e.Handled = true;
                break;

            // Ctrl+C copies when text is selected; otherwise it cancels the running
            // command, or abandons the line and any pending question.
            case Key.C when ctrl && _input.SelectionStart == _input.SelectionEnd:
                if (_busy is not null)
                {
                    _busy.Cancel();
                }
                else
                {
                    // The abandoned line is echoed with ^C so it stays visible in the scrollback.
                    Echo((_input.Text ?? string.Empty) + "^C");
                    _input.Clear();
                    _pendingConfirm = null;
                }
                e.Handled = true;
                break;
        }
    }

    private void Execute(string line)
    {
        // Every entered line is echoed first, including empty ones.
        Echo(line);
        string text = line.Trim();

        // An open question takes the line whatever it says, even a command name. The handler is
        // cleared before it runs, so the callback can ask a new question.
        if (_pendingConfirm is not null)
        {
            var confirm = _pendingConfirm;
            _pendingConfirm = null;
            confirm(text.Equals("y", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase));
            return;
        }

        if (text.Length == 0)
        {
            return;
        }

        // Only a repeat of the newest entry is skipped, so repeating a command does not fill the
        // history. The position returns to the prompt after each entry.
        if (_history.Count == 0 || _history[^1] != text)
        {
            _history.Add(text);
        }
        _historyPosition = _history.Count;

        // The line is still added to history when it is refused because a job is running.
        if (_busy is not null)
        {
            WriteLine("busy. Press Ctrl+C to cancel.", DimBrush);
            return;
        }

        // Splits at the first space and passes the rest, trimmed, as one string, so each command
        // does its own word splitting. "connect  Old Town" gives name "connect" and args "Old
        // Town".
        int space = text.IndexOf(' ');
        string name = space < 0 ? text : text.Substring(0, space);
        string args = space < 0 ? string.Empty : text.Substring(space + 1).Trim();

        var command = FindCommand(name);
        if (command is null)
        {
            WriteLine($"'{name}' is not a command. Type \"help\" for the list.", ErrorBrush);
            return;
        }

        // Failures thrown synchronously print as an error line. Failures inside RunAsync jobs are
        // caught there instead.
        try
        {
            command.Run(args);
        }
        catch (Exception exception)
        {
            WriteLine("error: " + exception.Message, ErrorBrush);
        }
    }

    /// <summary>Runs a slow command, holding the shell until it's done and making it cancellable.</summary>
    private async void RunAsync(Func<CancellationToken, Task> work)
    {
        // Set before the work starts, so Execute treats the shell as busy from the first step of
        // the job.
        _busy = new CancellationTokenSource();

        try
        {
            await work(_busy.Token);
        }
        catch (OperationCanceledException)
        {
            // Covers a Ctrl+C cancel, including one that interrupts a Task.Delay. ProbeAsync turns
            // its own timeouts into results, so those never reach this handler.
            WriteLine("^C  cancelled", DimBrush);
        }
        catch (Exception exception)
        {
            // Catching every exception here keeps failures from escaping an async void method.
            WriteLine("error: " + exception.Message, ErrorBrush);
        }
        finally
        {
            // Cleared on every path, so the shell accepts commands again once the job ends.
            _busy.Dispose();
            _busy = null;
        }
    }

    private void RecallHistory(int step)
    {
        if (_history.Count == 0)
        {
            return;
        }

        // Clamped to 0 through Count, where Count is the blank prompt. With three entries, Up from
        // the prompt gives index 2, the newest, and Down from index 2 returns to an empty line.
        _historyPosition = Math.Clamp(_historyPosition + step, 0, _history.Count);
        SetInput(_historyPosition < _history.Count ? _history[_historyPosition] : string.Empty);
    }

    private void Complete()
    {
        string text = _input.Text ?? string.Empty;
        int space = text.IndexOf(' ');

        IEnumerable<string> candidates;
        string stem;
        string partial;

        // With no space yet, the whole line is a partial command name or alias.
        if (space < 0)
        {
            stem = string.Empty;
            partial = text;
            candidates = CommandNames();
        }
        else
        {
            // After a space, the command's own completion source is used. An unknown command word,
            // or a command with no source, ends completion.
            var command = FindCommand(text.Substring(0, space));
            if (command?.CompleteArgs is null)
            {
                return;
            }

            // stem keeps the command word and its first space. The candidates are whole argument
            // strings: for "dial host:23 s" the source returns "host:23 ssh" and the other
            // protocol forms, which replace everything after the stem.
            stem = text.Substring(0, space + 1);
            partial = text.Substring(space + 1).TrimStart();
            candidates = command.CompleteArgs(partial);
        }

        // Matching ignores case, and candidates that differ only in case are merged.
        var matches = candidates
            .Where(c => c.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (matches.Count == 0)
        {
            return;
        }

        if (matches.Count == 1)
        {
            // A single match completes the word. A trailing space is added only after a command
            // name, ready for its argument.
            SetInput(stem + matches[0] + (space < 0 ? " " : string.Empty));
            return;
        }

        // With several matches, the line is extended to their shared prefix if that adds anything.
        // "ph" matches phonebook and phosphor and becomes "pho".
        string common = CommonPrefix(matches);
        if (common.Length > partial.Length)
        {
            SetInput(stem + common);
            return;
        }

        // When no progress is possible, the line is echoed and the matches are listed below it,
        // leaving the input unchanged.
        Echo(text);
        WriteLine("  " + string.Join("   ", matches), DimBrush);
    }

    /// <summary>
    /// For the first word it offers each board's host:port. After a space it offers the typed
    /// target followed by each protocol word.
    /// </summary>
    private IEnumerable<string> DialCompletions(string args)
    {
        int space = args.IndexOf(' ');
        if (space < 0)
        {
            return _host.Boards.Select(b => $"{b.Host}:{b.Port}");
        }

        string target = args.Substring(0, space);
        return Protocols.Select(p => target + " " + p.Name);
    }

    /// <summary>
    /// For the first word it offers the slot numbers. After that it offers the slot joined with
    /// each board name or with "clear".
    /// </summary>
    private IEnumerable<string> QuickConnectCompletions(string args)
    {
        int space = args.IndexOf(' ');
        if (space < 0)
        {
            return ["1", "2", "3", "4"];
        }

        string slot = args.Substring(0, space);
        return _host.Boards.Select(b => slot + " " + b.Name).Append(slot + " clear");
    }

    /// <summary>
    /// Names and aliases of visible commands only. "?" is left out of completion.
    /// </summary>
    private IEnumerable<string> CommandNames() =>
        _commands.Where(c => !c.Hidden).SelectMany(c => c.Aliases.Prepend(c.Name)).Where(n => n != "?");

    /// <summary>Finds a command by its name or any of its aliases.</summary>
    private Command? FindCommand(string name) => _commands.FirstOrDefault(c =>
        c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
        c.Aliases.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)));

    private void SetInput(string text)
    {
        _input.Text = text;
        _input.CaretIndex = text.Length;
    }

    // ----------------------------------------------------------- boards ----

    /// <summary>
    /// Turns whatever was typed into a phonebook entry: a list number, an exact name,
    /// or a name fragment that matches only one board.
    /// </summary>
    private SavedConnection? ResolveBoard(string query, bool report = true)
    {
        var boards = _host.Boards;

        // With report set to false, Resolve and Ping can try a board silently before falling back
        // to a host.
        if (query.Length == 0)
        {
            if (report)
            {
                WriteLine("Which board? Give a number or a name (see \"list\").", ErrorBrush);
            }
            return null;
        }

        // Anything that parses as a number, with or without a leading #, is only ever an index. A
        // board whose name is all digits can therefore be reached only by its number.
        if (int.TryParse(query.TrimStart('#'), out int index))
        {
            // Numbers are 1-based, as printed by "list".
            if (index >= 1 && index <= boards.Count)
            {
                return boards[index - 1];
            }

            if (report)
            {
                WriteLine($"There is no board #{index}. The phonebook has {boards.Count}.", ErrorBrush);
            }
            return null;
        }

        // An exact name, ignoring case, wins only if it is unique. Two boards with the same name
        // fall through to the prefix test, which then finds both.
        var exact = boards.Where(b => b.Name.Equals(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
        {
            return exact[0];
        }

        // Prefix matches come first. The substring search runs only when no name starts with the
        // query, so "alp" picks "Alpha" over "Old Alps".
        var starts = boards.Where(b => b.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (starts.Count == 0)
        {
            starts = boards.Where(b => b.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        if (starts.Count == 1)
        {
            return starts[0];
        }

        if (report)
        {
            if (starts.Count == 0)
            {
                WriteLine($"No board matches \"{query}\".", ErrorBrush);
            }
            else
            {
                // Several names and no way to say which one, so show them instead.
                WriteLine($"\"{query}\" matches {starts.Count} boards:", ErrorBrush);
                // Only the first ten candidates are listed.
                foreach (var board in starts.Take(10))
                {
                    WriteLine("  " + board.Name, DimBrush);
                }
            }
        }

        return null;
    }

    private SavedConnection? FindByAddress(string host, int port) =>
        _host.Boards.FirstOrDefault(b => b.Port == port && b.Host.Equals(host, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A default LastConnected marks a board never called, so it is left out. The rest come newest
    /// first.
    /// </summary>
    private IEnumerable<SavedConnection> RecentlyCalled() =>
        _host.Boards.Where(b => b.LastConnected != default).OrderByDescending(b => b.LastConnected);

    // --------------------------------------------------------- output ------

    /// <summary>The version and the credits.</summary>
    private void About()
    {
        WriteLine("TERMinator - BBS Terminal", AccentBrush);
        WriteLine("Version " + _host.VersionText, TextBrush);
        WriteLine("");
        WriteLine("─── Credits ───", AccentBrush);
        WriteLine("");

        foreach (string line in AppInfoText.CreditsLines())
        {
            WriteLine(line, TextBrush);
        }
    }

    /// <summary>The version and what each release changed.</summary>
    private void Changelog()
    {
        WriteLine("TERMinator - BBS Terminal", AccentBrush);
        WriteLine("Version " + _host.VersionText, TextBrush);
        WriteLine("");
        WriteLine("─── What's New ───", AccentBrush);
        WriteLine("");

        foreach (string entry in AppInfoText.Changelog)
        {
            // Entries starting with "v" are treated as version headings and highlighted.
            WriteLine(entry, entry.StartsWith('v') ? AccentBrush : TextBrush);
        }
    }

    private void Echo(string text)
    {
        // Echoed lines carry the prompt, so the scrollback reads like the live input row.
        _output.Children.Add(CreatePromptBlock(text));
        TrimAndScroll();
    }

    private void WriteLine(string? text, Brush? brush = null)
    {
        // Null or empty text is printed as a single space, so a blank line still adds a row.
        _output.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(text) ? " " : text,
            FontFamily = ConsoleFont,
            FontSize = ConsoleFontSize,
            Foreground = brush ?? TextBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        TrimAndScroll();
    }

    private void TrimAndScroll()
    {
        // Removes the oldest blocks first. A boot screen or an echoed prompt counts as one block,
        // like any line.
        while (_output.Children.Count > MaxOutputLines)
        {
            _output.Children.RemoveAt(0);
        }

        if (!_screenEffect.IsIdle)
        {
            // New text is new content for the screen effect to redraw over.
            _screenEffect.InvalidateVisual();
        }

        ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        // Post too, after the measure: a TextBlock added a moment ago is not in the
        // scroll viewer's extent yet at the moment this is first called.
        _scroll.ScrollToEnd();
        Dispatcher.UIThread.Post(() => _scroll.ScrollToEnd(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The prompt: <c>TERM</c> in magenta, then <c>inator&gt; </c> in cyan, followed by
    /// an echoed line when one is given.
    /// </summary>
    private static TextBlock CreatePromptBlock(string? echo)
    {
        var block = new TextBlock
        {
            FontFamily = ConsoleFont,
            FontSize = ConsoleFontSize,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        block.Inlines!.Add(new Run("TERM")
            { Foreground = PromptTermBrush, FontWeight = FontWeight.Bold });
        block.Inlines.Add(new Run("inator")
            { Foreground = PromptInatorBrush, FontWeight = FontWeight.Bold });
        block.Inlines.Add(new Run("> ")
            { Foreground = PromptArrowBrush, FontWeight = FontWeight.Bold });

        if (echo is not null)
        {
            // The echoed text uses the plain text colour and normal weight, unlike the bold prompt
            // before it.
            block.Inlines.Add(new Run(echo) { Foreground = TextBrush });
        }

        return block;
    }

    /// <summary>Clears the background and border of a TextBox template's inner border, optionally in one state.</summary>
    private static Style FlatInputChrome(string? pseudoClass)
    {
        // Selector: a TextBox, optionally in the given pseudo-class state, then the Border named
        // PART_BorderElement inside its template.
        var style = new Style(x =>
        {
            var textBox = x.OfType<TextBox>();
            if (pseudoClass is not null)
            {
                textBox = textBox.Class(pseudoClass);
            }

            return textBox.Template().OfType<Border>().Name("PART_BorderElement");
        });

        style.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
        return style;
    }

    // --------------------------------------------------------- parsing -----

    private static string ProtocolName(ConnectionProtocol protocol) =>
        Protocols.FirstOrDefault(p => p.Protocol == protocol).Name ?? protocol.ToString().ToLowerInvariant();

    private static bool TryParseProtocol(string text, out ConnectionProtocol protocol)
    {
        foreach (var (name, value) in Protocols)
        {
            if (name.Equals(text, StringComparison.OrdinalIgnoreCase))
            {
                protocol = value;
                return true;
            }
        }

        // Telnet is assigned on failure only because an out parameter must be set. Callers check
        // the return value.
        protocol = ConnectionProtocol.Telnet;
        return false;
    }

    /// <summary>Splits <c>[user@]host[:port]</c>, falling back to the protocol's default port.</summary>
    private static bool TryParseTarget(string text, ConnectionProtocol protocol, out string host, out int port, out string? username)
    {
        username = null;
        // The last "@" separates user from host, so a user part containing "@" stays whole. A
        // leading "@" at index 0 is not treated as a separator.
        int at = text.LastIndexOf('@');
        if (at > 0)
        {
            username = text.Substring(0, at);
            text = text.Substring(at + 1);
        }

        // Assigned before the early return because out parameters must be set on every path.
        port = 0;
        if (!TrySplitHostPort(text, out host, out int? typed))
        {
            return false;
        }

        // With no typed port, the protocol's default from SavedConnection is used.
        port = typed ?? SavedConnection.GetDefaultPort(protocol);
        return true;
    }

    /// <summary>Splits <c>host[:port]</c> or <c>[ipv6][:port]</c>; a bare IPv6 address is taken as a host.</summary>
    private static bool TrySplitHostPort(string text, out string host, out int? port)
    {
        host = text;
        port = null;

        // Bracketed form: a bracketed IPv6 address followed by ":2323" gives that address as the
        // host and 2323 as the port. The bracketed address alone gives the host with no port.
        if (text.StartsWith('['))
        {
            int close = text.IndexOf(']');
            if (close < 0)
            {
                return false;
            }

            host = text.Substring(1, close - 1);
            string rest = text.Substring(close + 1);
            if (rest.Length == 0)
            {
                return host.Length > 0;
            }

            // After the closing bracket, only ":port" with a port from 1 to 65535 is accepted.
            if (!rest.StartsWith(':') || !int.TryParse(rest.Substring(1), out int bracketed) || bracketed is < 1 or > 65535)
            {
                return false;
            }

            port = bracketed;
            return host.Length > 0;
        }

        int colon = text.LastIndexOf(':');
        // A colon counts as a port separator only when it is the only colon and is not the first
        // character. With several colons, as in an unbracketed IPv6 address, the whole text is the
        // host.
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            // The port must be a whole number from 1 to 65535. Text such as "host:0" or "host:x"
            // fails the whole parse.
            if (!int.TryParse(text.Substring(colon + 1), out int parsed) || parsed is < 1 or > 65535)
            {
                return false;
            }

            host = text.Substring(0, colon);
            port = parsed;
        }

        // Also rejects an empty host.
        return host.Length > 0;
    }

    private static string CommonPrefix(IReadOnlyList<string> values)
    {
        // Compares case-insensitively but returns the first value's casing: "phonebook" and
        // "phosphor" give "pho". Complete passes the matches sorted, so the first value is the
        // alphabetically first match.
        string first = values[0];
        int length = first.Length;

        foreach (string value in values.Skip(1))
        {
            // The running length only shrinks, so each later value can only shorten the shared
            // prefix.
            length = Math.Min(length, value.Length);
            for (int i = 0; i < length; i++)
            {
                if (char.ToLowerInvariant(first[i]) != char.ToLowerInvariant(value[i]))
                {
                    length = i;
                    break;
                }
            }
        }

        return first.Substring(0, length);
    }

    /// <summary>
    /// Longer text is cut to max - 1 characters plus an ellipsis, so the result is exactly max
    /// long. A 30-character name at 28 becomes 27 characters followed by "…".
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length > max ? text.Substring(0, max - 1) + "…" : text;

    /// <summary>
    /// Run receives the trimmed text after the command word. CompleteArgs receives the partial
    /// argument text that Tab is completing.
    /// </summary>
    private sealed record Command(string Name, string Group, string[] Aliases, string Usage, string Summary,
        Action<string> Run, Func<string, IEnumerable<string>>? CompleteArgs = null, bool Hidden = false);
}
