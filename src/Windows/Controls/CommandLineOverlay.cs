/*
 * Runs a text shell over the phonebook and the host application. Each key press arrives in
 * OnInputKeyDown: Enter passes the line to Execute, which echoes it, answers a pending y/n
 * question if there is one, records history, and dispatches to a registered Command by name or
 * alias. Commands write colored TextBlocks into one output StackPanel, which TrimAndScroll caps at
 * 1000 entries and keeps scrolled to the end. Network commands run through RunAsync, whose shared
 * CancellationTokenSource marks the shell busy and is what Ctrl+C cancels. The same control also
 * carries an optional CRT pixel shader, driven by a dispatcher timer while the shader animates.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TERMinator.Windows.Effects;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;
using Color = System.Windows.Media.Color;

namespace TERMinator.Windows.Controls;

/// <summary>
/// The command line home screen: a shell with Tab completion and Up/Down history for
/// working with the phonebook and calling boards.
/// </summary>
public sealed class CommandLineOverlay : Grid
{
    // ---- colors ---- //

    private static readonly Brush TextBrush = Frozen(Color.FromRgb(85, 221, 85));
    /// <summary>
    /// Every brush is created once, frozen and shared by all the TextBlocks and Runs the screen
    /// writes, so writing a line never allocates a new brush.
    /// </summary>
    private static readonly Brush SuccessBrush = Frozen(Color.FromRgb(51, 255, 51));
    private static readonly Brush DimBrush = Frozen(Color.FromRgb(136, 136, 153));
    private static readonly Brush AccentBrush = Frozen(Color.FromRgb(255, 170, 0));
    private static readonly Brush ErrorBrush = Frozen(Color.FromRgb(255, 85, 85));
    private static readonly Brush PromptTermBrush = Frozen(Color.FromRgb(255, 85, 255));
    private static readonly Brush PromptInatorBrush = Frozen(Color.FromRgb(85, 255, 255));
    /// <summary>
    /// The "&gt; " of the prompt is drawn in the same cyan as "inator".
    /// </summary>
    private static readonly Brush PromptArrowBrush = PromptInatorBrush;

    private static readonly FontFamily ConsoleFont = new("Consolas");
    private const double ConsoleFontSize = 15;

    /// <summary>
    /// Counts child elements of the output panel, not visual lines: a wrapped TextBlock or the
    /// single boot-screen TextBlock each count as one.
    /// </summary>
    private const int MaxOutputLines = 1000;

    // The groups "help" lists, in order.
    private static readonly string[] Groups = ["Boards", "Network", "System"];

    /// <summary>
    /// One table serves three jobs: TryParseProtocol reads these words, ProtocolName prints them,
    /// and DialCompletions offers them after a dial target.
    /// </summary>
    private static readonly (string Word, ConnectionProtocol Protocol)[] Protocols =
    [
        ("telnet", ConnectionProtocol.Telnet),
        ("ssh", ConnectionProtocol.SSH),
        ("telnets", ConnectionProtocol.TelnetS),
        ("ws", ConnectionProtocol.WebSocket),
        ("wss", ConnectionProtocol.SecureWebSocket),
        ("raw", ConnectionProtocol.Raw),
    ];

    /// <summary>
    /// ProbeAsync gives each TCP connect this long before reporting "no answer".
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Pause between boards while war dialing.</summary>
    private static readonly TimeSpan WardialGap = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Supplies the phonebook, settings and actions such as connecting or loading the GUI; the
    /// shell only reads and calls it.
    /// </summary>
    private readonly ICommandLineHost _host;
    /// <summary>
    /// Filled once by RegisterCommands; FindCommand returns the first name or alias match in this
    /// order.
    /// </summary>
    private readonly List<Command> _commands = [];

    /// <summary>
    /// Holds every echoed prompt and output line, oldest first, above the input row.
    /// </summary>
    private readonly StackPanel _output = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBox _input;
    private readonly DockPanel _inputRow;

    /// <summary>
    /// Trimmed command lines, with a line only added when it differs from the previous entry.
    /// </summary>
    private readonly List<string> _history = [];
    /// <summary>
    /// Runs from 0 to _history.Count; the value Count means "past the newest entry", which shows an
    /// empty line.
    /// </summary>
    private int _historyPosition;

    /// <summary>
    /// Non-null exactly while a RunAsync job is in flight; Execute refuses new commands while it is
    /// set and Ctrl+C cancels it.
    /// </summary>
    private CancellationTokenSource? _busy;
    /// <summary>
    /// A one-shot answer handler: the next entered line goes to it instead of being run as a
    /// command, and Ctrl+C drops it.
    /// </summary>
    private Action<bool>? _pendingConfirm;
    /// <summary>
    /// Set by every Call, so redial repeats the last board called from this shell before falling
    /// back to the phonebook's most recent call.
    /// </summary>
    private SavedConnection? _lastCalled;
    /// <summary>
    /// Only set by dial, and cleared once save adds it to the phonebook.
    /// </summary>
    private SavedConnection? _lastDialed;

    /// <summary>
    /// Guards TypeBootSequence and PlayBootIntro so a second boot cannot start while one is still
    /// typing.
    /// </summary>
    private bool _booting;

    /// <summary>
    /// _crtEffect and _crtSettings are both set only while the full CRT shader is active; the
    /// tint-only effect is not kept here.
    /// </summary>
    private CrtShaderEffect? _crtEffect;
    private CrtSettings? _crtSettings;
    private DispatcherTimer? _crtTimer;
    /// <summary>
    /// Supplies the shader's Time value in seconds since the clock was last started.
    /// </summary>
    private readonly Stopwatch _crtClock = new();

    /// <summary>
    /// Builds the layout top down: output lines, then a prompt and TextBox docked in one row, all
    /// inside a vertical-only ScrollViewer. Commands are registered before the welcome text is
    /// written.
    /// </summary>
    public CommandLineOverlay(ICommandLineHost host)
    {
        _host = host;

        // I-beam: the cursor says this black panel is the terminal screen.
        Background = new SolidColorBrush(Color.FromRgb(0x05, 0x05, 0x08));
        Cursor = Cursors.IBeam;

        _input = new TextBox
        {
            FontFamily = ConsoleFont,
            FontSize = ConsoleFontSize,
            Foreground = TextBrush,
            CaretBrush = TextBrush,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            FocusVisualStyle = null,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // PreviewKeyDown sees Enter, Tab, arrows and Ctrl shortcuts before the TextBox handles
        // them, so handled keys never reach the TextBox.
        _input.PreviewKeyDown += OnInputKeyDown;

        // Docked left so the TextBox, added after it, takes the rest of the row's width.
        var prompt = CreatePromptBlock(echo: null);
        DockPanel.SetDock(prompt, Dock.Left);

        _inputRow = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
        _inputRow.Children.Add(prompt);
        _inputRow.Children.Add(_input);

        // The input row sits inside the scrolling column under the output, so it scrolls with the
        // text like a real terminal.
        var column = new StackPanel { Margin = new Thickness(36, 28, 36, 28) };
        column.Children.Add(_output);
        column.Children.Add(_inputRow);

        // Horizontal scrolling is disabled so that long lines wrap; the viewer itself is not
        // focusable so clicks and keys stay with the input.
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = column,
        };
        Children.Add(_scroll);

        // The animation timer is only started here when the effect was applied before the control
        // was loaded, since ApplyScreenEffect skips it while IsLoaded is false.
        Loaded += (_, _) =>
        {
            FocusInput();
            // Only start the animation clock while a CRT filter is actually visible.
            if (_crtSettings is not null && CrtShaderEffect.IsAnimated(_crtSettings))
            {
                StartCrtClock();
            }
        };
        // Stopping on unload leaves no timer ticking for a screen that is off the visual tree.
        Unloaded += (_, _) => StopCrtClock();
        // The shader needs the new pixel size on every resize.
        SizeChanged += (_, _) => UpdateCrtGeometry();

        // Clicking anywhere keeps the line ready for typing.
        MouseLeftButtonUp += (_, _) => FocusInput();

        // Commands must exist before any line is typed, and the welcome text names "help".
        RegisterCommands();
        WriteWelcome();
    }

    /// <summary>
    /// The last line is a single space rather than an empty string, giving a visible blank gap
    /// below the banner.
    /// </summary>
    private void WriteWelcome()
    {
        WriteLine("TERMinator command line v" + _host.VersionText, AccentBrush);
        WriteLine("Type \"help\" for commands. Tab completes commands and board names.", DimBrush);
        WriteLine(" ", TextBrush);
    }

    // ------------------------------------------------------------------ //
    // Boot sequence
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Plays the boot sequence, then shows the welcome text and the prompt.
    /// </summary>
    public async void PlayBootIntro()
    {
        // A boot already playing wins; this call then adds no second welcome either.
        if (_booting)
        {
            return;
        }

        // Unlike the "boot" command, the intro follows the typed sequence with a blank line and
        // the welcome banner.
        await TypeBootSequence();
        WriteLine(" ", TextBrush);
        WriteWelcome();
        _scroll.ScrollToEnd();
        FocusInput();
    }

    /// <summary>Pull focus onto the command line so straight away you can type.</summary>
    public void FocusInput()
    {
        // Queued at Input priority instead of run now, so focus moves after the current event has
        // been handled; the caret then goes to the end of any text already present.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            _input.Focus();
            Keyboard.Focus(_input);
            _input.CaretIndex = _input.Text.Length;
        }));
    }

    /// <summary>Write a line into the screen, for the home screen's own events (CRT toggle, etc.).</summary>
    public void WriteNotice(string text) => WriteLine(text, AccentBrush);

    // ------------------------------------------------------------------ //
    // CRT effects
    // ------------------------------------------------------------------ //

    /// <summary>Applies the CRT filter and the tube's color, or clears them.</summary>
    public void ApplyScreenEffect(CrtSettings crt, Color? phosphorTint)
    {
        // Both conditions are needed for the full shader; otherwise the else branch falls back to
        // a plain tint or no effect.
        if (crt.Enabled && CrtShaderEffect.IsSupported)
        {
            _crtSettings = crt;
            // The same effect instance is reused across setting changes, so only a switch back
            // from off creates a new one.
            _crtEffect ??= new CrtShaderEffect();
            _crtEffect.ApplySettings(crt);
            // With no tint given, Tint and TintAmount are left as they are on the reused effect.
            if (phosphorTint is Color tint)
            {
                _crtEffect.Tint = tint;
                _crtEffect.TintAmount = 1;
            }

            Effect = _crtEffect;
            UpdateCrtGeometry();

            // When not yet loaded, the Loaded handler starts the clock later; a non-animated
            // setting stops any running timer.
            if (CrtShaderEffect.IsAnimated(crt) && IsLoaded)
            {
                StartCrtClock();
            }
            else
            {
                StopCrtClock();
            }
        }
        else
        {
            // Clearing both fields makes UpdateCrtGeometry and the timer tick skip their work.
            _crtSettings = null;
            _crtEffect = null;
            StopCrtClock();
            // A tube color without the CRT filter still gets a tint-only effect; with neither, the
            // control has no effect at all.
            Effect = phosphorTint is Color tint ? CrtShaderEffect.CreateTintOnly(tint) : null;
        }
    }

    private void UpdateCrtGeometry()
    {
        // Before the first layout ActualWidth and ActualHeight are zero, so there is nothing to
        // size yet.
        if (_crtEffect is null || _crtSettings is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // The shader thinks in device pixels; WPF thinks in device independent ones.
        var dpi = VisualTreeHelper.GetDpi(this);
        // For example, 800 by 600 DIPs at a 150 percent scale gives the shader 1200 by 900 device
        // pixels.
        _crtEffect.SetOutputGeometry(ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY, _crtSettings.ScanlinePitch);
    }

    private void StartCrtClock()
    {
        // Returning early keeps one timer only, so repeated Start calls cannot double the tick
        // rate.
        if (_crtTimer is not null)
        {
            return;
        }

        // Restarting puts the shader's Time back at zero each time animation begins.
        _crtClock.Restart();
        // 33 ms is roughly 30 updates a second, run at Render priority alongside frame drawing.
        _crtTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _crtTimer.Tick += (_, _) =>
        {
            if (_crtEffect is not null)
            {
                _crtEffect.Time = _crtClock.Elapsed.TotalSeconds;
            }
        };
        _crtTimer.Start();
    }

    private void StopCrtClock()
    {
        // Nulling the timer lets the next StartCrtClock build a fresh one.
        _crtTimer?.Stop();
        _crtTimer = null;
        _crtClock.Stop();
    }

    // ------------------------------------------------------------------ //
    // Sizing: a screen fills whatever it's given, but must never ask for more
    // ------------------------------------------------------------------ //

    protected override Size MeasureOverride(Size constraint)
    {
        // The content is measured within the constraint, but the screen asks for no space of
        // its own: the container decides how big it is.
        base.MeasureOverride(constraint);
        // Children still get a DesiredSize from the measure call above, but the panel reports
        // none, so the parent's arrange size alone sets the screen's size.
        return new Size(0, 0);
    }

    // ------------------------------------------------------------------ //
    // Commands
    // ------------------------------------------------------------------ //

    private void RegisterCommands()
    {
        // Both completion helpers ignore their argument and return every candidate; Complete
        // filters them by the typed prefix.
        IEnumerable<string> BoardNames(string _) => _host.Boards.Select(b => b.Name);

        // Offers each board twice, by name and as host:port, for commands that accept either.
        IEnumerable<string> BoardNamesAndHosts(string _) =>
            _host.Boards.Select(b => b.Name).Concat(_host.Boards.Select(b => $"{b.Host}:{b.Port}"));

        // Each Add gives name, help group, aliases, usage line, summary, handler and an optional
        // argument completer; the handler receives the trimmed text after the command word.
        Add("list", "Boards", ["ls", "dir", "phonebook"], "list [filter]", "Show the boards in your phonebook", List);
        Add("recent", "Boards", [], "recent", "Boards you called most recently", _ => Recent());
        Add("info", "Boards", [], "info <#|name>", "Show a board's connection details", Info, BoardNames);
        Add("stats", "Boards", [], "stats [#|name]", "Your call log: calls, time online and data, for every board or one", Stats, BoardNames);
        Add("connect", "Boards", ["call"], "connect <#|name>", "Connect to a phonebook board by number or name", Connect, BoardNames);
        Add("redial", "Boards", [], "redial", "Call the last board again", _ => Redial());
        Add("dial", "Boards", [], "dial <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", "Connect to any address without adding it to the phonebook (ssh: user@host)", Dial, DialCompletions);
        Add("add", "Boards", [], "add <name> <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", "Add a board to the phonebook (names may contain spaces)", AddBoard);
        Add("save", "Boards", [], "save [name]", "Save the last board you dialed to the phonebook", Save);
        Add("remove", "Boards", ["rm", "del"], "remove <#|name>", "Remove a board from the phonebook (asks first)", Remove, BoardNames);
        Add("qc", "Boards", [], "qc [<1-4> <#|name>|clear]", "Show the Quick Connect slots, or set / clear one", QuickConnect, QuickConnectCompletions);
        Add("export", "Boards", [], "export", "Export the phonebook to a file", _ => _host.ExportPhonebook());
        Add("import", "Boards", [], "import", "Import a phonebook from a file", _ => _host.ImportPhonebook());

        Add("resolve", "Network", ["nslookup"], "resolve <host|#|name>", "Look up a host's addresses (doesn't contact the board)", Resolve, BoardNamesAndHosts);
        Add("ping", "Network", [], "ping <#|name|host[:port]>", "See whether a board answers, and how fast (makes one real call)", Ping, BoardNamesAndHosts);
        Add("wardial", "Network", [], "wardial", "Ping every board in your phonebook to see if the board is up", _ => Wardial());

        Add("crt", "System", [], "crt [on|off]", "Show or switch CRT mode",
            Crt, _ => ["on", "off"]);
        Add("baud", "System", ["speed"], "baud [off|300|1200|2400|9600|14.4k|19.2k|28.8k|33.6k|56k]",
            "Show or set the emulated modem speed", Baud, _ => ModemSpeeds.ShortNames);
        Add("phosphor", "System", [], "phosphor [color|green|amber|white]",
            "Show or switch the monochrome tube color", Phosphor, _ => ["color", "green", "amber", "white"]);
        Add("whoami", "System", [], "whoami", "Your operator profile", _ => WhoAmI());
        Add("rank", "System", ["elite"], "rank", "Your elite status and how far to the next rank", _ => Rank());
        Add("date", "System", [], "date", "The current date and time",
            _ => WriteLine(DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture), TextBrush));
        Add("uptime", "System", [], "uptime", "How long TERMinator has been running", _ => Uptime());
        Add("motd", "System", [], "motd", "Message of the day", _ => Motd());
        Add("ver", "System", ["version"], "ver", "Show the TERMinator version", _ => WriteLine("TERMinator v" + _host.VersionText, AccentBrush));
        Add("about", "System", [], "about", "About TERMinator and the people behind it", _ => About());
        Add("changelog", "System", [], "changelog", "What's new in each version", _ => Changelog());
        Add("clear", "System", ["cls"], "clear", "Clear the screen", _ => _output.Children.Clear());
        // The completer offers all visible names and aliases, matching what "help <command>"
        // accepts.
        Add("help", "System", ["?"], "help [command]", "List the commands, or show how to use one", Help, _ => CommandNames());
        Add("gui", "System", ["exit"], "gui", "Load the graphical TERMinator home screen", _ => _host.LoadGui());
        Add("fact", "System", [], "fact", "A random piece of computing and BBS history", _ => Fact());
        Add("hack", "System", [], "hack <#|name>", "Totally real hacking. Definitely.", Hack, BoardNames);
        // Replays only the typed sequence; no welcome banner follows, unlike PlayBootIntro.
        Add("boot", "System", [], "boot", "Clear the screen and replay the boot sequence", args => TypeBootSequence());
        Add("quit", "System", [], "quit", "Close TERMinator", _ => _host.QuitApp());

        // For the thus-far undiscovered.
        Add("matrix", "System", [], "matrix", "Enter the digital rain", _ => _host.ShowMatrix(), hidden: true);
        // Hidden commands are left out of help and Tab completion but FindCommand still finds
        // them, so typing the name runs them.
        Add("sudo", "System", [], "sudo <anything>", "Try it", _ => WriteLine("nice try.", ErrorBrush), hidden: true);
    }

    private void Add(
        string name,
        string group,
        string[] aliases,
        string usage,
        string summary,
        Action<string> run,
        Func<string, IEnumerable<string>>? completeArgs = null,
        bool hidden = false)
    {
        // Registration order is the order commands appear within each help group.
        _commands.Add(new Command(name, group, aliases, usage, summary, run, completeArgs, hidden));
    }

    // ------------------------------------------------------------------ //
    // The commands
    // ------------------------------------------------------------------ //

    private void Help(string args)
    {
        // Any argument text, aliases included, is looked up the same way Execute looks up a
        // command word.
        if (args.Length > 0)
        {
            if (FindCommand(args) is not { } command)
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

        // Groups fixes the order of sections; a command whose group is missing from it would never
        // be listed.
        foreach (var group in Groups)
        {
            WriteLine(group, AccentBrush);
            foreach (var command in _commands.Where(c => c.Group == group && !c.Hidden))
            {
                // Names are padded to nine characters so the summaries line up in one column.
                WriteLine($"  {command.Name,-9} {command.Summary}", TextBrush);
            }
        }

        WriteLine(" ", TextBrush);
        WriteLine("\"help <command>\" shows how to use one.", DimBrush);
        WriteLine(
            "Tab: complete   Up/Down: history   Esc: clear the line   " +
            "Ctrl+C: clear / cancel   Ctrl+L: clear the screen",
            DimBrush);
    }

    private void List(string filter)
    {
        var boards = _host.Boards;
        if (boards.Count == 0)
        {
            WriteLine("The phonebook is empty. Try \"add\" or \"dial\".", DimBrush);
            return;
        }

        // Column widths here match the row format below: 3 for the number, 28 for the name, 8 for
        // the protocol.
        WriteLine($"  {"#",3}  {"NAME",-28} {"PROTO",-8} ADDRESS", AccentBrush);

        var shown = 0;
        // The loop index, not a filtered count, gives the number, so "#3" still means the third
        // board even when a filter hides the first two.
        for (var i = 0; i < boards.Count; i++)
        {
            var board = boards[i];
            // The filter matches case-insensitively in either the board's name or its host; an
            // empty filter shows everything.
            if (filter.Length > 0 &&
                !board.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                !board.Host.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Names longer than 28 characters are cut by Truncate to 27 characters plus an
            // ellipsis so the row keeps its width.
            WriteLine($"  {i + 1,3}  {Truncate(board.Name, 28),-28} {ProtocolName(board.Protocol),-8} {board.Host}:{board.Port}", TextBrush);
            shown++;
        }

        if (shown == 0)
        {
            WriteLine("No boards match \"" + filter + "\".", DimBrush);
        }
    }

    private void Recent()
    {
        // RecentlyCalled already drops boards never called and sorts newest first, so this keeps
        // the ten latest calls.
        var recent = RecentlyCalled().Take(10).ToList();
        if (recent.Count == 0)
        {
            WriteLine("No calls yet.", DimBrush);
            return;
        }

        foreach (var board in recent)
        {
            WriteLine($"  {board.LastConnected:yyyy-MM-dd HH:mm}  {Truncate(board.Name, 28),-28} {board.Host}:{board.Port}", TextBrush);
        }
    }

    private void Info(string args)
    {
        if (ResolveBoard(args) is not { } board)
        {
            return;
        }

        WriteLine("  " + board.Name, AccentBrush);
        WriteLine($"  address   : {board.Host}:{board.Port}", TextBrush);
        WriteLine("  protocol  : " + ProtocolName(board.Protocol), TextBrush);
        if (!string.IsNullOrEmpty(board.Username))
        {
            WriteLine("  username  : " + board.Username, TextBrush);
        }

        // A LastConnected left at its default value stands for a board never called.
        WriteLine("  last call : " + (board.LastConnected != default ? board.LastConnected.ToString("yyyy-MM-dd HH:mm") : "never"), TextBrush);
    }

    private void Stats(string args)
    {
        static string Duration(double seconds) => CallStatsService.FormatDuration(seconds);
        static string Size(long bytes) => CallStatsService.FormatBytes(bytes);

        var service = App.CallStatsService;

        if (args.Length > 0)
        {
            // A single board.
            if (ResolveBoard(args) is not { } board)
            {
                return;
            }

            // Stats are looked up by the board's Id; a null result and a zero call count both
            // print the same "no calls" line.
            var stats = service.Get(board.Id);
            WriteLine("  " + board.Name, AccentBrush);
            if (stats is null || stats.Calls == 0)
            {
                WriteLine("  No calls logged yet.", DimBrush);
                return;
            }

            WriteLine($"  calls      : {stats.Calls}", TextBrush);
            WriteLine($"  first call : {stats.FirstCall:yyyy-MM-dd HH:mm}", TextBrush);
            WriteLine($"  last call  : {stats.LastCall:yyyy-MM-dd HH:mm}", TextBrush);
            // The average per call cannot divide by zero because zero-call stats returned above.
            WriteLine($"  online     : {Duration(stats.SecondsOnline)}  (about {Duration(stats.SecondsOnline / stats.Calls)} a call)", TextBrush);
            WriteLine("  received   : " + Size(stats.BytesReceived), TextBrush);
            WriteLine("  sent       : " + Size(stats.BytesSent), TextBrush);
            return;
        }

        // Only boards with at least one call count toward the totals and the table.
        var boards = service.All.Where(s => s.Calls > 0).ToList();
        if (boards.Count == 0)
        {
            WriteLine("No calls logged yet.", DimBrush);
            return;
        }

        WriteLine("CALL LOG", AccentBrush);
        WriteLine($"  {boards.Sum(s => s.Calls)} calls to {boards.Count} board{(boards.Count == 1 ? "" : "s")}, " +
                  $"{Duration(boards.Sum(s => s.SecondsOnline))} online, " +
                  $"{Size(boards.Sum(s => s.BytesReceived))} received, {Size(boards.Sum(s => s.BytesSent))} sent", TextBrush);
        WriteLine(" ", TextBrush);
        WriteLine($"  {"BOARD",-28} {"CALLS",5}  {"ONLINE",-9}  LAST CALL", AccentBrush);

        // Most time online first.
        foreach (var stats in boards.OrderByDescending(s => s.SecondsOnline).Take(10))
        {
            WriteLine($"  {Truncate(stats.Name, 28),-28} {stats.Calls,5}  {Duration(stats.SecondsOnline),-9}  {stats.LastCall:yyyy-MM-dd HH:mm}", TextBrush);
        }

        // The table shows the ten boards with most time online; this line tells how many were left
        // out.
        if (boards.Count > 10)
        {
            WriteLine($"  ... and {boards.Count - 10} more", DimBrush);
        }

        WriteLine("\"stats <#|name>\" shows one board.", DimBrush);
    }

    private void Baud(string args)
    {
        // Whitespace-only input shows the current speed rather than failing to parse; a speed of
        // zero or below is reported as off.
        if (args.Trim().Length == 0)
        {
            var speed = _host.EmulatedBaud;
            WriteLine(speed > 0 ? "Emulated speed is " + ModemSpeeds.Label(speed) + "." : "Speed emulation is OFF (full speed).", TextBrush);
            return;
        }

        // Parsing and the accepted spellings belong to ModemSpeeds; the usage line lists the same
        // short names the completer offers.
        if (!ModemSpeeds.TryParse(args, out var baud))
        {
            WriteLine("usage: baud [" + string.Join("|", ModemSpeeds.ShortNames) + "]", ErrorBrush);
            return;
        }

        _host.SetEmulatedBaud(baud);
        WriteLine(baud > 0 ? "Emulated speed set to " + ModemSpeeds.Label(baud) + "." : "Speed emulation OFF.", SuccessBrush);
    }

    private void Connect(string args)
    {
        if (ResolveBoard(args) is { } board)
        {
            // ResolveBoard already printed why when it returns null, so nothing more is written
            // here.
            Call(board, board.Name);
        }
    }

    private void Redial()
    {
        // _lastCalled is only set within this shell; after a restart it is null and the board with
        // the newest LastConnected is used.
        if ((_lastCalled ?? RecentlyCalled().FirstOrDefault()) is not { } board)
        {
            WriteLine("Nothing to redial yet.", ErrorBrush);
            return;
        }

        Call(board, board.Name);
    }

    private void Dial(string args)
    {
        // At most two tokens, target and protocol; a target with spaces is therefore rejected.
        var tokens = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length is < 1 or > 2)
        {
            WriteLine("usage: dial <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", ErrorBrush);
            return;
        }

        // Telnet is the default when no protocol word is given.
        var protocol = ConnectionProtocol.Telnet;
        if (tokens.Length == 2 && !TryParseProtocol(tokens[1], out protocol))
        {
            WriteLine($"Unknown protocol \"{tokens[1]}\". Use telnet, ssh, telnets, ws, wss or raw.", ErrorBrush);
            return;
        }

        // The protocol must be known before the target is parsed, because it picks the default
        // port when none is typed.
        if (!TryParseTarget(tokens[0], protocol, out var host, out var port, out var username))
        {
            WriteLine($"\"{tokens[0]}\" isn't a valid host[:port].", ErrorBrush);
            return;
        }

        // The connection is made without entering the phonebook; keeping it in _lastDialed is what
        // lets "save" add it later.
        var dialed = _host.CreateConnection(host, port, protocol, username);
        _lastDialed = dialed;
        Call(dialed, "dial");
    }

    private void Call(SavedConnection connection, string label)
    {
        // Recorded before connecting so redial works even if the call fails.
        _lastCalled = connection;
        WriteLine($"ATDT {connection.Host}:{connection.Port}  ({label}, {ProtocolName(connection.Protocol)})", AccentBrush);
        _host.ConnectTo(connection);
    }

    private void AddBoard(string args)
    {
        // The protocol word, target and name are peeled from the end, since only the name may
        // contain spaces.
        var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        var protocol = ConnectionProtocol.Telnet;
        // A protocol is only taken from the last word when at least three words remain, so "add
        // ssh host:22" keeps "ssh" as the name. For "add My Board host:23 ssh", words become [My,
        // Board, host:23], the name "My Board".
        if (words.Count >= 3 && TryParseProtocol(words[^1], out var parsed))
        {
            protocol = parsed;
            words.RemoveAt(words.Count - 1);
        }

        // After the optional protocol is removed, at least a name and a target must remain.
        if (words.Count < 2)
        {
            WriteLine("usage: add <name> <host[:port]> [telnet|ssh|telnets|ws|wss|raw]", ErrorBrush);
            return;
        }

        var target = words[^1];
        words.RemoveAt(words.Count - 1);
        var name = string.Join(' ', words);

        if (!TryParseTarget(target, protocol, out var host, out var port, out var username))
        {
            WriteLine($"\"{target}\" isn't a valid host[:port].", ErrorBrush);
            return;
        }

        // An address is a duplicate when the port matches and the host matches ignoring case,
        // whatever the name or protocol.
        if (FindByAddress(host, port) is { } duplicate)
        {
            WriteLine($"{host}:{port} is already in the phonebook as \"{duplicate.Name}\".", ErrorBrush);
            return;
        }

        // The number printed is the phonebook's count after adding, matching list's one-based
        // numbering for a board placed last.
        var board = _host.CreateConnection(host, port, protocol, username);
        board.Name = name;
        _host.AddBoard(board);
        WriteLine($"Added \"{name}\" as #{_host.Boards.Count}.", SuccessBrush);
    }

    private void Save(string args)
    {
        // Only a board from "dial" can be saved; boards already in the phonebook never set
        // _lastDialed.
        if (_lastDialed is null)
        {
            WriteLine("Nothing to save. \"dial\" a board first.", ErrorBrush);
            return;
        }

        if (FindByAddress(_lastDialed.Host, _lastDialed.Port) is { } duplicate)
        {
            WriteLine($"{_lastDialed.Host}:{_lastDialed.Port} is already in the phonebook as \"{duplicate.Name}\".", ErrorBrush);
            return;
        }

        // Without a name argument the board keeps whatever name CreateConnection gave it.
        if (args.Length > 0)
        {
            _lastDialed.Name = args;
        }

        _host.AddBoard(_lastDialed);
        WriteLine($"Saved \"{_lastDialed.Name}\" as #{_host.Boards.Count}.", SuccessBrush);
        // Cleared so the same dialed board cannot be saved a second time.
        _lastDialed = null;
    }

    private void Remove(string args)
    {
        if (ResolveBoard(args) is not { } board)
        {
            return;
        }

        // Nothing is removed yet: the question is answered by the next line the user enters.
        WriteLine($"Remove \"{board.Name}\" ({board.Host}:{board.Port}) from the phonebook? (y/n)", AccentBrush);
        // Execute calls this with true only for "y" or "yes" in any case; any other line, even an
        // empty one, keeps the board.
        _pendingConfirm = yes =>
        {
            if (yes)
            {
                _host.RemoveBoard(board);
                WriteLine("Removed \"" + board.Name + "\".", SuccessBrush);
            }
            else
            {
                WriteLine("Kept it.", DimBrush);
            }
        };
    }

    private void QuickConnect(string args)
    {
        // With no arguments, list the slots; otherwise set or clear one.
        var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Split into at most two parts, so "qc 2 My Board" gives ["2", "My Board"] and board names
        // can contain spaces.
        if (parts.Length == 0)
        {
            for (var slot = 1; slot <= 4; slot++)
            {
                var assigned = _host.GetQuickConnect(slot);
                WriteLine(
                    assigned is null ? $"  {slot}: (empty)" : $"  {slot}: {assigned.Name}  {assigned.Host}:{assigned.Port}",
                    assigned is null ? DimBrush : TextBrush);
            }

            return;
        }

        // Anything other than a slot number 1 to 4 followed by a second part prints the usage
        // line.
        if (parts.Length == 1 || !int.TryParse(parts[0], out var index) || index is < 1 or > 4)
        {
            WriteLine("usage: qc [<1-4> <#|name>|clear]", ErrorBrush);
            return;
        }

        // "qc 2 clear" empties the slot.
        if (parts[1].Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            // Passing null tells the host to empty the slot.
            _host.SetQuickConnect(index, null);
            WriteLine($"Quick Connect {index} cleared.", SuccessBrush);
            return;
        }

        // The second part resolves like any board query, by number or name.
        if (ResolveBoard(parts[1]) is not { } board)
        {
            return;
        }

        _host.SetQuickConnect(index, board);
        WriteLine($"Quick Connect {index} is now \"{board.Name}\".", SuccessBrush);
    }

    private void Resolve(string args)
    {
        // A board query is tried first, silently, and its host used; failing that, the text is
        // read as host[:port] with the port dropped.
        var host = args.Length == 0
            ? null
            : ResolveBoard(args, report: false)?.Host ?? (TrySplitHostPort(args, out var rawHost, out _) ? rawHost : null);
        if (host is null)
        {
            WriteLine("usage: resolve <host|#|name>", ErrorBrush);
            return;
        }

        // The lookup runs through RunAsync, so Ctrl+C cancels it and the shell reports busy until
        // it finishes.
        RunAsync(async token =>
        {
            var clock = Stopwatch.StartNew();
            // The elapsed time printed covers only this DNS lookup.
            var addresses = await Dns.GetHostAddressesAsync(host, token);
            WriteLine($"{host}  ({clock.ElapsedMilliseconds} ms)", AccentBrush);
            foreach (var address in addresses)
            {
                WriteLine($"  {(address.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4")}  {address}", TextBrush);
            }

            if (addresses.Length == 0)
            {
                WriteLine("  no addresses", DimBrush);
            }
        });
    }

    private void Ping(string args)
    {
        string host;
        int port;
        string label;

        // A matching board wins over reading the text as an address; nothing is reported if no
        // board matches.
        if (ResolveBoard(args, report: false) is { } board)
        {
            host = board.Host;
            port = board.Port;
            label = board.Name;
        }
        else if (args.Length > 0 && TrySplitHostPort(args, out var rawHost, out var rawPort))
        {
            host = rawHost;
            // With no port typed, the probe goes to port 23.
            port = rawPort ?? 23;
            label = host;
        }
        else
        {
            WriteLine("usage: ping <#|name|host[:port]>", ErrorBrush);
            return;
        }

        // The probe goes through RunAsync, so it can be cancelled and blocks other commands until
        // it ends.
        RunAsync(async token =>
        {
            WriteLine($"ATDT {host}:{port} ...", DimBrush);
            // A timeout returns normally with "no answer"; a user cancel instead throws out to
            // RunAsync, which prints the cancel line.
            var (up, ms, detail) = await ProbeAsync(host, port, token);
            WriteLine(up ? $"CARRIER {host}:{port}  time={ms}ms  ({label})" : $"NO CARRIER {host}:{port}  ({detail})",
                up ? SuccessBrush : ErrorBrush);
        });
    }

    private void Wardial()
    {
        // Snapshot the list so a board added or removed mid-scan doesn't corrupt it.
        var boards = _host.Boards.ToList();
        // The list is copied above, so the count and numbering used here are those at the start of
        // the scan.
        if (boards.Count == 0)
        {
            WriteLine("The phonebook is empty. Nothing to dial.", DimBrush);
            return;
        }

        RunAsync(async token =>
        {
            WriteLine($"war dialing {boards.Count} boards (Ctrl+C to stop)...", AccentBrush);
            var answered = 0;

            // Boards are probed one at a time, in phonebook order, so a full scan can take up to
            // three seconds per silent board.
            for (var i = 0; i < boards.Count; i++)
            {
                // Checked before each probe, so Ctrl+C also stops the scan between boards.
                token.ThrowIfCancellationRequested();

                var board = boards[i];
                var (up, ms, detail) = await ProbeAsync(board.Host, board.Port, token);
                if (up)
                {
                    answered++;
                }

                // The "NO CARRIER" text is padded to the same width as "CARRIER" plus the time, so
                // board names align.
                var status = up ? $"CARRIER     {ms,5}ms" : "NO CARRIER         ";
                var note = up ? string.Empty : "  (" + detail + ")";
                WriteLine($"  {i + 1,3}  {status}  {Truncate(board.Name, 28),-28} {board.Host}:{board.Port}{note}",
                    up ? SuccessBrush : ErrorBrush);

                // The pause is skipped after the last board, so the summary appears right after
                // the final probe.
                if (i < boards.Count - 1)
                {
                    await Task.Delay(WardialGap, token);
                }
            }

            WriteLine($"{answered}/{boards.Count} boards answered.", AccentBrush);
        });
    }

    /// <summary>
    /// Opens one TCP connection to see whether the board answers, and how fast, then drops it.
    /// </summary>
    private static async Task<(bool Up, long Milliseconds, string Detail)> ProbeAsync(string host, int port, CancellationToken token)
    {
        // Linking keeps user cancellation and adds its own deadline; either one cancels the
        // connect.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ProbeTimeout);

        var clock = Stopwatch.StartNew();
        // The client is disposed when the method returns, so a probe holds the connection only as
        // long as the connect.
        using var client = new TcpClient();

        try
        {
            // Success means only that the TCP connection opened; nothing is sent or read.
            await client.ConnectAsync(host, port, timeout.Token);
            return (true, clock.ElapsedMilliseconds, string.Empty);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Ran out the clock rather than being cancelled by the user.
            return (false, clock.ElapsedMilliseconds, "no answer");
        }
        catch (SocketException error)
        {
            // Refused and not-found errors get short labels; every other socket error shows its
            // message.
            var detail = error.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "refused",
                SocketError.HostNotFound or SocketError.NoData => "host not found",
                _ => error.Message,
            };
            return (false, clock.ElapsedMilliseconds, detail);
        }
    }

    private void Crt(string args)
    {
        // Lower-cased first, so "ON" and "On" behave like "on"; an empty argument only reports the
        // state.
        switch (args.ToLowerInvariant())
        {
            case "":
                WriteLine("CRT mode is " + (_host.CrtEnabled ? "ON" : "OFF") + ".", TextBrush);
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

    /// <summary>
    /// Shows or switches the screen color.
    /// </summary>
    private void Phosphor(string args)
    {
        // Input is lower-cased and mapped to the capitalized names passed to the host; null stands
        // for no argument and "?" for an unknown word.
        var color = args.ToLowerInvariant() switch
        {
            "" => null,
            "color" => "Color",
            "green" => "Green",
            "amber" => "Amber",
            "white" => "White",
            _ => "?",
        };

        if (color is null)
        {
            WriteLine("Phosphor is " + _host.Phosphor + ".", TextBrush);
            return;
        }

        if (color == "?")
        {
            WriteLine("usage: phosphor [color|green|amber|white]", ErrorBrush);
            return;
        }

        _host.SetPhosphor(color);
        WriteLine("Phosphor " + color + ".", SuccessBrush);
    }

    private void Rank()
    {
        // The rank name, the rank just reached and the next rank all come from the same call
        // count.
        var calls = _host.TotalCalls;
        var rank = EliteRank.NameFor(calls);
        // Takes the last rank in EliteRank.All whose call threshold the count meets, and uses its
        // threshold as the start of the progress bar.
        var current = EliteRank.All.Last(r => calls >= r.Calls).Calls;
        var next = EliteRank.NextFor(calls);

        WriteLine("ELITE STATUS", AccentBrush);
        WriteLine($"  rank  : {rank}  ({calls} call{(calls == 1 ? "" : "s")})", TextBrush);

        if (next is { } target)
        {
            // The bar is 20 characters wide. For example, 15 calls with the current rank at 10 and
            // the next at 25 gives 5/15 of 20, rounded to 7 hashes and 13 dashes.
            var filled = (int)Math.Round((double)(calls - current) / (target.Calls - current) * 20);
            WriteLine($"  next  : {target.Name} at {target.Calls} calls  [{new string('#', filled)}{new string('-', 20 - filled)}]  {target.Calls - calls} to go", TextBrush);
        }
        else
        {
            WriteLine("  next  : none. You're a " + rank + ". Respect.", SuccessBrush);
        }

        WriteLine("", TextBrush);
        foreach (var (level, name) in EliteRank.All)
        {
            var line = $"  {name,-8}{level,4}+ calls";
            // The current rank is highlighted, ranks below its threshold shown as passed, and
            // higher ones dimmed.
            WriteLine(name == rank ? line + "   <- you" : line, name == rank ? AccentBrush : level < current ? SuccessBrush : DimBrush);
        }

        WriteLine("", TextBrush);
        WriteLine("Every successful BBS connection counts.", DimBrush);
    }

    private void WhoAmI()
    {
        // The newest call in the phonebook, or null when no board has been called.
        var last = RecentlyCalled().FirstOrDefault();

        WriteLine("  handle    : " + Environment.UserName, TextBrush);
        var calls = _host.TotalCalls;
        var next = EliteRank.NextFor(calls);
        var toNext = next is { } r ? $", {r.Calls - calls} more to " + r.Name : string.Empty;
        WriteLine($"  rank      : {EliteRank.NameFor(calls)}  ({calls} call{(calls == 1 ? "" : "s")}{toNext})", TextBrush);
        WriteLine($"  boards    : {_host.Boards.Count} in phonebook", TextBrush);
        WriteLine("  last call : " + (last is null ? "never" : $"{last.Name} ({last.LastConnected:yyyy-MM-dd HH:mm})"), TextBrush);
        WriteLine("  client    : TERMinator v" + _host.VersionText, TextBrush);
    }

    private void Uptime()
    {
        // Hours are not wrapped at 24, so 26 hours running shows as "26:mm:ss".
        var up = DateTime.Now - Process.GetCurrentProcess().StartTime;
        WriteLine($"{DateTime.Now:HH:mm:ss} up {(int)up.TotalHours}:{up.Minutes:00}:{up.Seconds:00}, " +
                  $"{_host.Boards.Count} boards, CRT {(_host.CrtEnabled ? "ON" : "OFF")}", TextBrush);
    }

    private void Motd()
    {
        // Hours 0 to 4 get the late-night greeting; the rest split at noon and 6 pm.
        var timeOfDay = DateTime.Now.Hour switch
        {
            < 5 => "Burning the midnight oil",
            < 12 => "Good morning",
            < 18 => "Good afternoon",
            _ => "Good evening",
        };

        WriteLine($"{timeOfDay}, {Environment.UserName}. Welcome to TERMinator v{_host.VersionText}.", AccentBrush);

        var facts = HistoryTicker.AllFacts;
        if (facts.Count > 0)
        {
            // Indexing by day of year keeps one fact for the whole day. For example, day 45 with
            // 40 facts picks index 5.
            WriteLine("Fact of the day: " + facts[DateTime.Today.DayOfYear % facts.Count], TextBrush);
        }
    }

    private void Fact()
    {
        var facts = HistoryTicker.AllFacts;
        if (facts.Count > 0)
        {
            // Random.Shared picks a fresh fact on each call, unlike the stable fact in motd.
            WriteLine(facts[Random.Shared.Next(facts.Count)], TextBrush);
        }
    }

    private async Task TypeBootSequence()
    {
        // The flag is set before the first await and cleared after the last, so overlapping calls
        // return here instead of interleaving.
        if (_booting)
        {
            return;
        }

        _booting = true;

        // BootSequenceOverlay supplies the text, its total length in units, how long typing should
        // take, and the visible text for a given number of units.
        var lines = _host.BootLines;
        var totalUnits = BootSequenceOverlay.TotalUnits(lines);

        // Clears all earlier output; the whole sequence lives in one TextBlock that is rewritten
        // each frame.
        _output.Children.Clear();
        var screen = new TextBlock { FontFamily = ConsoleFont, FontSize = ConsoleFontSize, Foreground = TextBrush };
        _output.Children.Add(screen);

        // No prompt while it plays: the line comes back once the boot sequence has finished.
        _inputRow.Visibility = Visibility.Collapsed;

        var clock = Stopwatch.StartNew();

        while (true)
        {
            // Progress is taken from wall-clock time rather than counted frames, so slow frames
            // skip ahead instead of slowing the sequence down.
            var fraction = Math.Min(1, clock.Elapsed.TotalSeconds / BootSequenceOverlay.TypingDuration.TotalSeconds);
            // For example, halfway through the duration with 400 total units, the screen shows 200
            // units of typed text.
            var typed = BootSequenceOverlay.BuildScreen(lines, (int)Math.Round(fraction * totalUnits));

            // The final frame drops the block cursor and any trailing newlines, then leaves the
            // loop.
            if (fraction >= 1)
            {
                screen.Text = typed.TrimEnd('\n');
                break;
            }

            screen.Text = typed + "█"; // Block cursor after the typed text.
            _scroll.ScrollToEnd();
            // About 15 ms between frames while typing.
            await Task.Delay(15);
        }

        // The prompt row returns only once typing has finished, and focus goes straight back to
        // it.
        _booting = false;
        _inputRow.Visibility = Visibility.Visible;
        _scroll.ScrollToEnd();
        FocusInput();
    }

    private void Hack(string args)
    {
        if (args.Length == 0)
        {
            WriteLine("usage: hack <#|name>", ErrorBrush);
            return;
        }

        if (ResolveBoard(args) is not { } board)
        {
            return;
        }

        // The steps are fixed text with only the board's name filled in; nothing is sent over the
        // network.
        var target = board.Name;
        string[] steps =
        [
            "[*] target acquired: " + target,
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
            for (var i = 0; i < steps.Length; i++)
            {
                // The first line comes quickly, then a pause before each later step; the token
                // makes Ctrl+C end the show early.
                await Task.Delay(i == 0 ? 150 : 420, token);
                // Lines marked "[!]" print in the error color.
                WriteLine(steps[i], steps[i].StartsWith("[!]", StringComparison.Ordinal) ? ErrorBrush : TextBrush);
            }
        });
    }

    private void About()
    {
        WriteLine("TERMinator - BBS Terminal", AccentBrush);
        WriteLine("Version " + _host.VersionText, TextBrush);
        WriteLine("", TextBrush);
        WriteLine("─── Credits ───", AccentBrush);
        WriteLine("", TextBrush);
        foreach (var line in AppInfoText.CreditsLines())
        {
            WriteLine(line, TextBrush);
        }
    }

    private void Changelog()
    {
        WriteLine("TERMinator - BBS Terminal", AccentBrush);
        WriteLine("Version " + _host.VersionText, TextBrush);
        WriteLine("", TextBrush);
        WriteLine("─── What's New ───", AccentBrush);
        WriteLine("", TextBrush);
        foreach (var line in AppInfoText.Changelog)
        {
            // Lines starting with "v" are treated as version headings and highlighted.
            WriteLine(line, line.StartsWith('v') ? AccentBrush : TextBrush);
        }
    }

    // ------------------------------------------------------------------ //
    // Line editing
    // ------------------------------------------------------------------ //

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System; the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Key click for every fresh keystroke; Caps Lock and the modifier keys stay silent.
        if (!e.IsRepeat
            && key is not Key.CapsLock
                   and not Key.LeftShift and not Key.RightShift
                   and not Key.LeftCtrl and not Key.RightCtrl
                   and not Key.LeftAlt and not Key.RightAlt
                   and not Key.LWin and not Key.RWin)
        {
            // The click sound runs for every non-repeating key except the modifier and Caps Lock
            // keys; the flag tells the service the key was Space.
            App.KeyClickService.Play(key == Key.Space);
        }

        // True only when Ctrl alone is held, so Ctrl+Shift+C or Ctrl+Alt+L fall through unhandled.
        var control = Keyboard.Modifiers == ModifierKeys.Control;

        // Keys not listed here are left for the TextBox to handle as normal typing.
        switch (e.Key)
        {
            case Key.Return:
                var line = _input.Text;
                // The box is cleared before running the line, so a command that sets the input
                // itself is not overwritten.
                _input.Clear();
                Execute(line);
                e.Handled = true;
                break;

            case Key.Tab:
                Complete();
                e.Handled = true;
                break;

            case Key.Up:
                RecallHistory(-1);
                e.Handled = true;
                break;

            case Key.Down:
                RecallHistory(1);
                e.Handled = true;
                break;

            case Key.Escape:
                // Esc clears the line.
                _input.Clear();
                e.Handled = true;
                break;

            case Key.L when control:
                _output.Children.Clear();
                e.Handled = true;
                break;

            // With text selected, Ctrl+C is left unhandled and the TextBox handles it.
            case Key.C when control && _input.SelectionLength == 0:
                if (_busy is not null)
                {
                    // Cancelling only signals the token; the running job ends and RunAsync prints
                    // the cancel message.
                    _busy.Cancel();
                }
                else
                {
                    // With nothing running, Ctrl+C abandons the typed line, shown with "^C", and
                    // drops any pending y/n question.
                    Echo(_input.Text + "^C");
                    _input.Clear();
                    _pendingConfirm = null;
                }
                e.Handled = true;
                break;
        }
    }

    private void Execute(string line)
    {
        // Every entered line is echoed behind a prompt, including blank lines and y/n answers.
        Echo(line);

        var trimmed = line.Trim();

        // A pending question takes the line before anything else, so the answer is never run as a
        // command or added to history.
        if (_pendingConfirm is not null)
        {
            // Cleared before the handler runs, so a handler may set a new question without it
            // being erased.
            var confirm = _pendingConfirm;
            _pendingConfirm = null;
            confirm(trimmed.Equals("y", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase));
            return;
        }

        // Blank lines produce only the echoed prompt.
        if (trimmed.Length == 0)
        {
            return;
        }

        // Repeating the same command twice stores it once, so Up does not step through identical
        // entries.
        if (_history.Count == 0 || _history[^1] != trimmed)
        {
            _history.Add(trimmed);
        }

        // Each entered command resets browsing to the empty slot after the newest entry.
        _historyPosition = _history.Count;

        // History is recorded even when the shell is busy and the command is refused.
        if (_busy is not null)
        {
            WriteLine("busy. Press Ctrl+C to cancel.", DimBrush);
            return;
        }

        // The first space splits the command word from its arguments; "connect  My Board" gives
        // name "connect" and args "My Board".
        var space = trimmed.IndexOf(' ');
        var name = space < 0 ? trimmed : trimmed[..space];
        var args = space < 0 ? string.Empty : trimmed[(space + 1)..].Trim();

        // Lookup is case-insensitive over names and aliases, hidden commands included.
        if (FindCommand(name) is not { } command)
        {
            WriteLine($"'{name}' is not a command. Type \"help\" for the list.", ErrorBrush);
            return;
        }

        // Any exception from a synchronous handler becomes an error line instead of leaving the
        // key handler.
        try
        {
            command.Run(args);
        }
        catch (Exception error)
        {
            WriteLine("error: " + error.Message, ErrorBrush);
        }
    }

    /// <summary>Runs async work with a cancellable line; Ctrl+C stops it between steps.</summary>
    private async void RunAsync(Func<CancellationToken, Task> work)
    {
        // Setting _busy here is what Execute checks; Execute only calls a command when _busy is
        // null, so at most one job runs.
        _busy = new CancellationTokenSource();

        try
        {
            // Cancellation anywhere in the work, by Ctrl+C through this token, ends up in the
            // OperationCanceledException handler below.
            await work(_busy.Token);
        }
        catch (OperationCanceledException)
        {
            // Both cancellation and other failures print a line and return the shell to idle
            // rather than escaping the async void method.
            WriteLine("^C  cancelled", DimBrush);
        }
        catch (Exception error)
        {
            WriteLine("error: " + error.Message, ErrorBrush);
        }
        finally
        {
            // Runs after success, cancel or error alike, so the shell always leaves the busy
            // state.
            _busy.Dispose();
            _busy = null;
        }
    }

    /// <summary>Up/Down cycle through earlier commands, shell-history style.</summary>
    private void RecallHistory(int step)
    {
        // With no history, Up and Down leave the line untouched.
        if (_history.Count == 0)
        {
            return;
        }

        // Clamped so Up stops at the oldest entry and Down stops at the empty slot. For history
        // [a, b]: Up shows b, Up shows a, Up still a, Down b, Down empty.
        _historyPosition = Math.Clamp(_historyPosition + step, 0, _history.Count);
        SetInput(_historyPosition < _history.Count ? _history[_historyPosition] : string.Empty);
    }

    private void Complete()
    {
        // Completion works on the whole line, not the caret position.
        var text = _input.Text;
        var space = text.IndexOf(' ');

        string prefix;     // everything already typed, carried through to the completed line
        string partial;    // the word to complete
        IEnumerable<string> candidates;

        // With no space typed, the line is a command word and completes against visible command
        // names and aliases.
        if (space < 0)
        {
            prefix = string.Empty;
            partial = text;
            candidates = CommandNames();
        }
        else if (FindCommand(text[..space]) is { CompleteArgs: { } complete })
        {
            // The command word and its space are kept as typed; only the argument text is
            // completed.
            prefix = text[..(space + 1)];
            partial = text[(space + 1)..].TrimStart();
            // The partial argument is passed in because dial and qc offer different candidates
            // once a space appears inside it.
            candidates = complete(partial);
        }
        else
        {
            return;
        }

        // Matching, removing duplicates and sorting all ignore case, so "Star" and "star" complete
        // the same way.
        var matches = candidates
            .Where(c => c.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (matches.Count == 0)
        {
            return;
        }

        // A lone match replaces the partial word; a command name also gets a trailing space so its
        // argument can be typed at once.
        if (matches.Count == 1)
        {
            // The candidate replaces the typed partial, so its casing wins over what was typed.
            SetInput(prefix + matches[0] + (space < 0 ? " " : string.Empty));
            return;
        }

        // Several matches: complete as far as they agree, then show the choices.
        var common = CommonPrefix(matches);
        // With boards "Starbase One" and "Starbase Two", typing "Star" extends the line to
        // "Starbase " and stops there.
        if (common.Length > partial.Length)
        {
            SetInput(prefix + common);
            return;
        }

        // When the matches share nothing beyond the typed text, the line is echoed and the choices
        // listed under it, leaving the input unchanged.
        Echo(text);
        WriteLine("  " + string.Join("   ", matches), DimBrush);
    }

    // ------------------------------------------------------------------ //
    // Helpers
    // ------------------------------------------------------------------ //

    /// <summary>dial completes your boards as host:port, then the protocol.</summary>
    private IEnumerable<string> DialCompletions(string args)
    {
        // Before any space, candidates are board addresses; after one, each protocol word is
        // joined to the typed target so matching runs over the whole argument.
        var spaceIndex = args.IndexOf(' ');
        if (spaceIndex < 0)
        {
            return _host.Boards.Select(b => $"{b.Host}:{b.Port}");
        }

        var target = args[..spaceIndex];
        return Protocols.Select(p => target + " " + p.Word);
    }

    /// <summary>qc completes a slot number, then any board name (or clear).</summary>
    private IEnumerable<string> QuickConnectCompletions(string args)
    {
        var spaceIndex = args.IndexOf(' ');
        if (spaceIndex < 0)
        {
            // The slot numbers 1 to 4, matching the range QuickConnect accepts.
            return ["1", "2", "3", "4"];
        }

        var slot = args[..spaceIndex];
        // Candidates repeat the typed slot so they match the partial argument, with "clear"
        // offered alongside the board names.
        return _host.Boards.Select(b => slot + " " + b.Name).Append(slot + " clear");
    }

    /// <summary>
    /// Hidden commands are left out, and so is "?" although it remains usable as an alias of help.
    /// </summary>
    private IEnumerable<string> CommandNames() => _commands.Where(c => !c.Hidden).SelectMany(c => c.Aliases.Prepend(c.Name)).Where(n => n != "?");

    /// <summary>
    /// Returns the first command whose name or any alias equals the input, ignoring case; null when
    /// none does.
    /// </summary>
    private Command? FindCommand(string name) =>
        _commands.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || c.Aliases.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)));

    private void SetInput(string text)
    {
        _input.Text = text;
        // The caret goes to the end so typing continues after the recalled or completed text.
        _input.CaretIndex = text.Length;
    }

    /// <summary>
    /// Resolves a board by index ("2", "#2") or by name, exact match first, then
    /// starts-with, then contains.
    /// </summary>
    private SavedConnection? ResolveBoard(string query, bool report = true)
    {
        // The report flag chooses between explaining a failure on screen and failing silently, as
        // ping and resolve need before trying other readings.
        var boards = _host.Boards;
        if (query.Length == 0)
        {
            if (report)
            {
                WriteLine("Which board? Give a number or a name (see \"list\").", ErrorBrush);
            }
            return null;
        }

        // Anything that parses as a number, with or without a leading "#", is treated as an index;
        // "-1" or "0" report a missing board instead of a name search.
        if (int.TryParse(query.TrimStart('#'), out var index))
        {
            if (index >= 1 && index <= boards.Count)
            {
                return boards[index - 1];
            }

            if (report)
            {
                // Indexes are one-based to match the numbers list prints.
                WriteLine($"There is no board #{index}. The phonebook has {boards.Count}.", ErrorBrush);
            }
            return null;
        }

        // An exact name wins only when exactly one board has it; two boards with the same name
        // fall through to the broader searches below.
        var exact = boards.Where(b => b.Name.Equals(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
        {
            return exact[0];
        }

        // Contains is used only when no name starts with the query, so "net" picks a name starting
        // with "Net" over one merely containing it.
        var starting = boards.Where(b => b.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (starting.Count == 0)
        {
            starting = boards.Where(b => b.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        if (starting.Count == 1)
        {
            return starting[0];
        }

        // Silent callers get null for both no match and several matches.
        if (!report)
        {
            return null;
        }

        if (starting.Count == 0)
        {
            WriteLine("No board matches \"" + query + "\".", ErrorBrush);
        }
        else
        {
            // An ambiguous query lists up to ten of the candidates so the user can narrow it.
            WriteLine($"\"{query}\" matches {starting.Count} boards:", ErrorBrush);
            foreach (var board in starting.Take(10))
            {
                WriteLine("  " + board.Name, DimBrush);
            }
        }
        return null;
    }

    /// <summary>
    /// The same host and port rule add and save use to refuse duplicates: port exact, host ignoring
    /// case.
    /// </summary>
    private SavedConnection? FindByAddress(string host, int port) =>
        _host.Boards.FirstOrDefault(b => b.Port == port && b.Host.Equals(host, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Boards whose LastConnected is still its default value count as never called and are left
    /// out.
    /// </summary>
    private IEnumerable<SavedConnection> RecentlyCalled() =>
        _host.Boards.Where(b => b.LastConnected != default).OrderByDescending(b => b.LastConnected);

    private void Echo(string text)
    {
        // An echoed line reuses the prompt layout so past commands look as they did when typed.
        _output.Children.Add(CreatePromptBlock(text));
        TrimAndScroll();
    }

    private void WriteLine(string text, Brush brush)
    {
        _output.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = ConsoleFont,
            FontSize = ConsoleFontSize,
            Foreground = brush,
            TextWrapping = TextWrapping.Wrap,
        });
        // Each line triggers a trim and scroll, so the panel never holds more than MaxOutputLines
        // children.
        TrimAndScroll();
    }

    private void TrimAndScroll()
    {
        // The oldest entries go first, so long sessions keep only the latest 1000 lines.
        while (_output.Children.Count > MaxOutputLines)
        {
            _output.Children.RemoveAt(0);
        }

        _scroll.ScrollToEnd();
    }

    /// <summary>"TERM" magenta + "inator" cyan + "> " cyan + optional echo, as one wrapping line.</summary>
    private static TextBlock CreatePromptBlock(string? echo)
    {
        // Wrapping lets a long echoed command continue on the next line under the prompt.
        var block = new TextBlock
        {
            FontFamily = ConsoleFont,
            FontSize = ConsoleFontSize,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        block.Inlines.Add(new Run("TERM") { Foreground = PromptTermBrush, FontWeight = FontWeights.Bold });
        block.Inlines.Add(new Run("inator") { Foreground = PromptInatorBrush, FontWeight = FontWeights.Bold });
        // Every echoed line and the live prompt share these three runs, so both look the same.
        block.Inlines.Add(new Run("> ") { Foreground = PromptArrowBrush, FontWeight = FontWeights.Bold });

        if (echo is not null)
        {
            block.Inlines.Add(new Run(echo) { Foreground = TextBrush });
        }

        return block;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush can no longer change and can be shared between elements freely.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// FirstOrDefault on the tuple array yields a default tuple whose Word is null when the
    /// protocol is not in the table, and the enum name in lower case is used instead.
    /// </summary>
    private static string ProtocolName(ConnectionProtocol protocol) =>
        Protocols.FirstOrDefault(p => p.Protocol == protocol).Word ?? protocol.ToString().ToLowerInvariant();

    private static bool TryParseProtocol(string text, out ConnectionProtocol protocol)
    {
        foreach (var (word, candidate) in Protocols)
        {
            if (word.Equals(text, StringComparison.OrdinalIgnoreCase))
            {
                protocol = candidate;
                return true;
            }
        }

        // Callers read protocol only when this returns true; the Telnet value here just satisfies
        // the out parameter.
        protocol = ConnectionProtocol.Telnet;
        return false;
    }

    /// <summary>Parses target[:port], where SSH targets may carry a user@host prefix.</summary>
    private static bool TryParseTarget(string text, ConnectionProtocol protocol, out string host, out int port, out string? username)
    {
        username = null;

        // The last "@" splits off a username, for any protocol, so "user@host:22" gives user
        // "user" and target "host:22"; a leading "@" is not a username.
        var at = text.LastIndexOf('@');
        if (at > 0)
        {
            username = text[..at];
            text = text[(at + 1)..];
        }

        port = 0;
        if (!TrySplitHostPort(text, out host, out var parsedPort))
        {
            return false;
        }

        // With no typed port, the protocol's default from SavedConnection is used.
        port = parsedPort ?? SavedConnection.GetDefaultPort(protocol);
        return true;
    }

    /// <summary>host:port, with [host]:port accepted for IPv6.</summary>
    private static bool TrySplitHostPort(string text, out string host, out int? port)
    {
        // The whole text stands as the host until a port is found, so a bare name like "host"
        // succeeds with a null port.
        host = text;
        port = null;

        // Bracket form lets an IPv6 address carry a port: "[::1]:2323" gives host "::1" and port
        // 2323.
        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']');
            if (close < 0)
            {
                return false;
            }

            host = text[1..close];
            var rest = text[(close + 1)..];
            // "[::1]" alone is valid and has no port.
            if (rest.Length == 0)
            {
                return host.Length > 0;
            }

            // After the bracket only ":port" may follow, and the port must fall within 1 to 65535.
            if (!rest.StartsWith(':') || !int.TryParse(rest[1..], out var bracketPort) || bracketPort is < 1 or > 65535)
            {
                return false;
            }

            port = bracketPort;
            return host.Length > 0;
        }

        // Only a single colon is read as a port separator, so an unbracketed IPv6 address such as
        // "fe80::1" is kept whole as the host with no port.
        var colon = text.LastIndexOf(':');
        // A colon that is the first character is not taken as a port separator.
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            if (!int.TryParse(text[(colon + 1)..], out var parsedPort) || parsedPort is < 1 or > 65535)
            {
                return false;
            }

            host = text[..colon];
            port = parsedPort;
        }

        // A port that fails to parse or is out of range returned false above; otherwise success
        // needs only a non-empty host.
        return host.Length > 0;
    }

    private static string CommonPrefix(IReadOnlyList<string> values)
    {
        // Callers pass a non-empty list; the prefix starts as the whole first value and can only
        // shrink.
        var first = values[0];
        var length = first.Length;

        foreach (var value in values.Skip(1))
        {
            // Each later value cuts the prefix to its own length, then to the first position where
            // the characters differ ignoring case.
            length = Math.Min(length, value.Length);
            for (var i = 0; i < length; i++)
            {
                // For "Starbase One" and "Starbase Two" the first difference is at index 9,
                // leaving "Starbase ".
                if (char.ToLowerInvariant(first[i]) != char.ToLowerInvariant(value[i]))
                {
                    length = i;
                    break;
                }
            }
        }

        // The first value's own casing is returned.
        return first[..length];
    }

    /// <summary>
    /// The result is exactly max characters wide: 27 kept characters plus the ellipsis when max is
    /// 28.
    /// </summary>
    private static string Truncate(string text, int max) => text.Length > max ? text[..(max - 1)] + "…" : text;

    /// <summary>
    /// CompleteArgs is null for commands that take no completable arguments, and Complete then does
    /// nothing after a space.
    /// </summary>
    private sealed record Command(
        string Name,
        string Group,
        string[] Aliases,
        string Usage,
        string Summary,
        Action<string> Run,
        Func<string, IEnumerable<string>>? CompleteArgs = null,
        bool Hidden = false);
}
