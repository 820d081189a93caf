/*
 * Cycles through the static Facts list in random order, showing one fact at a time in CurrentText
 * and sliding the next one up from below in NextText. A DispatcherTimer fires every 8 seconds, and
 * each tick takes the next index from a shuffled permutation and runs a one-second slide. After
 * the slide, both text elements are reset so that CurrentText holds the new fact. Scrolling runs
 * only between Resume and Pause, and unloading the control stops it as well. A left click raises
 * FactsRequested instead of changing the display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TERMinator.Windows.Controls;

/// <summary>
/// 1999-style news ticker showing random BBS/computing history facts.
/// Scrolls vertically with smooth animations.
/// </summary>
public partial class HistoryTicker : UserControl
{
    /// <summary>
    /// Display order comes from _shuffledIndices, so the order of entries here has no effect on
    /// what the ticker shows.
    /// </summary>
    private static readonly string[] Facts =
    [
        "1945: ENIAC, the first general-purpose electronic computer, is completed",
        "1947: The transistor is invented at Bell Labs",
        "1958: Jack Kilby demonstrates the first integrated circuit",
        "1964: BASIC programming language is created at Dartmouth",
        "1965: Gordon Moore predicts transistor doubling every two years",
        "1968: Douglas Engelbart demos the mouse, hypertext, and video conferencing",
        "1969: ARPANET sends its first message from UCLA to Stanford",
        "1970: UNIX is created at Bell Labs",
        "1971: Intel releases the 4004, the first commercial microprocessor",
        "1972: The C programming language is developed at Bell Labs",
        "1973: Xerox Alto becomes the first computer with a graphical user interface",
        "1974: Vint Cerf and Bob Kahn develop the TCP/IP protocol",
        "1975: The Altair 8800 launches the personal computer revolution",
        "1976: Steve Wozniak builds the Apple I in a garage",
        "1977: The Apple II, TRS-80, and Commodore PET debut",
        "1978: The first BBS goes online in Chicago",
        "1979: VisiCalc launches, the killer app that sold Apple IIs",
        "1981: IBM PC released with 16KB RAM and no hard drive",
        "1981: The Osborne 1 becomes the first portable computer",
        "1982: The Commodore 64 launches, selling 17 million units",
        "1982: Time magazine names the computer \"Machine of the Year\"",
        "1983: TCP/IP becomes the standard protocol for ARPANET",
        "1984: Apple Macintosh debuts with legendary Super Bowl ad",
        "1985: Commodore Amiga 1000 brings multimedia to home computing",
        "1986: Intel releases the 386 processor at 16 MHz",
        "1987: The Amiga 500 becomes the best-selling Amiga ever",
        "1987: IBM PS/2 introduces the VGA graphics standard",
        "1987: GIF image format is introduced by CompuServe",
        "1988: MS-DOS 4.0 adds support for hard drives over 32MB",
        "1990: The World Wide Web goes live on Christmas Day",
        "1991: Linus Torvalds releases the first Linux kernel",
        "1993: Mosaic browser brings the web to the masses",
        "FidoNet at its peak connects over 35,000 BBS systems",
        "A 1200 baud modem could transfer 1MB in about 2 hours",
        "The C64 had more computing power than the Apollo 11",
        "The Amiga could display 4,096 colors when PCs had 16",
        "Early hard drives cost about $100,000 per gigabyte",
        "ANSI art became the dominant art form on BBS systems",
        "The sound of a modem connecting was music to our ears",
        "Door games like Legend of the Red Dragon defined BBS gaming",
        "SysOps were the unsung heroes of the early online world",
        "CBBS, the first BBS, was created by Ward Christensen in 1978",
        "TradeWars 2002 was one of the most popular BBS door games",
        "The XMODEM protocol revolutionized file transfers on BBSes",
        "ZMODEM became the gold standard for BBS file transfers",
        "FidoNet used store-and-forward to relay mail between BBSes",
        "The term \"shareware\" was coined in the BBS era",
        "BBSes pioneered online communities before the internet",
        "The \"elite\" BBS scene used leet speak long before the internet",
        "Calling long distance to reach a BBS could cost a fortune",
        "BBS door games ran as external programs launched by the BBS",
        "File ratios required uploading to earn download credits",
        "ANSI bombs could crash terminals with malicious escape codes",
        "The demoscene grew from the BBS warez scene",
        "QWK packets let users read BBS messages offline",
        "Blueboxing and phreaking were closely tied to BBS culture",
        "Many BBSes had only one phone line - busy signals were common",
        "14.4k modems were blazing fast in the early 90s",
        "28.8k and 56k modems arrived just as BBSes began to fade",
        "Echomail let BBSes share message forums across FidoNet",
        "NetMail was FidoNet's version of email between systems",
        "Many SysOps ran BBSes from their bedrooms as teenagers",
        "Some BBSes are still running today on Telnet",
        "1979: Hayes introduces the Smartmodem with AT commands",
        "1980: Usenet launches, connecting universities via UUCP",
        "1983: CompuServe introduces CB Simulator, early chat rooms",
        "1984: FidoNet is created by Tom Jennings in San Francisco",
        "1985: Quantum Link launches, later becoming AOL",
        "1986: LISTSERV creates the first email mailing lists",
        "1988: IRC (Internet Relay Chat) is created in Finland",
        "The Hayes AT command set became the industry standard",
        "2400 baud modems made real-time chat practical on BBSes",
        "V.32bis modems brought 14.4 kbps speeds in 1991",
        "V.34 modems reached 28.8 kbps, then 33.6 kbps",
        "V.90 and V.92 achieved 56 kbps - the analog limit",
        "Prodigy, CompuServe, and GEnie were early online services",
        "The Source was one of the first consumer online services",
        "Synchronet BBS software is still actively developed today",
        "Mystic BBS keeps the BBS tradition alive on modern systems",
        "The FOSSIL driver standardized serial port access for BBSes",
        "YMODEM added batch file transfers to XMODEM",
        "Kermit protocol was popular on mainframes and minicomputers",
        "BiModem allowed simultaneous chat and file transfers",
        "HSLink could transfer files in both directions at once",
        "The Telnet protocol gave BBSes new life on the internet",
        "SSH connections now secure modern BBS communications",
        "SyncTERM keeps classic terminal emulation alive today",
        "Zone 1 was North America in FidoNet addressing",
        "A FidoNet address looked like 1:123/456.7",
        "Points were users who picked up mail from a BBS node"
    ];

    /// <summary>
    /// This is an index into _shuffledIndices, not into Facts; the fact shown is
    /// Facts[_shuffledIndices[_currentPosition]].
    /// </summary>
    private int _currentPosition;
    /// <summary>
    /// Set while a slide is running, so a timer tick that lands mid-animation is skipped rather
    /// than starting a second slide.
    /// </summary>
    private bool _isAnimating;
    /// <summary>
    /// Non-null exactly while scrolling is active; StartScrolling uses this to ignore repeated
    /// Resume calls.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Holds a permutation of 0..Facts.Length-1, rebuilt by ShuffleIndices each time scrolling
    /// starts or the current pass is used up.
    /// </summary>
    private readonly List<int> _shuffledIndices = [];

    public event EventHandler? FactsRequested;

    /// <summary>
    /// Exposes the same array instance as a read-only list, so callers can list every fact without
    /// going through the ticker.
    /// </summary>
    public static IReadOnlyList<string> AllFacts => Facts;

    public HistoryTicker()
    {
        InitializeComponent();
        // Stopping on Unloaded keeps the timer from continuing to tick for a control that is no
        // longer in the tree.
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopScrolling();
    }

    /// <summary>
    /// Resume scrolling animation (call when panel becomes visible).
    /// </summary>
    public void Resume()
    {
        // Starting again reshuffles and shows a fresh first fact immediately, rather than
        // continuing where Pause left off.
        StartScrolling();
    }

    /// <summary>
    /// Pause scrolling animation (call when panel is hidden).
    /// </summary>
    public void Pause()
    {
        // Only the timer stops; a slide that is already running is left to finish on its own.
        StopScrolling();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // The event carries no data, and marking the click handled keeps it from bubbling up to
        // ancestor elements.
        FactsRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void ShuffleIndices()
    {
        _shuffledIndices.Clear();
        _shuffledIndices.AddRange(Enumerable.Range(0, Facts.Length));

        var rng = new Random();
        // This is a Fisher–Yates shuffle: walking i down from the last slot and swapping with a
        // random j in 0..i gives every ordering an equal chance. For example, with three facts, i
        // = 2 draws j from 0..2, then i = 1 draws j from 0..1.
        for (int i = _shuffledIndices.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (_shuffledIndices[i], _shuffledIndices[j]) = (_shuffledIndices[j], _shuffledIndices[i]);
        }
    }

    private void StartScrolling()
    {
        // An empty list would make the indexing below throw, and an existing timer means scrolling
        // is already running.
        if (Facts.Length == 0 || _timer is not null)
            return;

        ShuffleIndices();
        _currentPosition = 0;

        // The first fact is set directly with no animation; the first slide happens one full
        // interval (8 seconds) later.
        CurrentText.Text = Facts[_shuffledIndices[_currentPosition]];
        CurrentTransform.Y = 0;
        CurrentText.Opacity = 1;

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(8)
        };
        _timer.Tick += (_, _) => ScrollToNext();
        _timer.Start();
    }

    private void StopScrolling()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void ScrollToNext()
    {
        if (_isAnimating)
            return;

        _isAnimating = true;

        _currentPosition++;
        // After the last index the list is reshuffled, so a full pass shows each fact once. The
        // new pass may begin with the fact just shown, which puts the same text on screen twice in
        // a row.
        if (_currentPosition >= _shuffledIndices.Count)
        {
            ShuffleIndices();
            _currentPosition = 0;
        }

        NextText.Text = Facts[_shuffledIndices[_currentPosition]];

        var height = ActualHeight;
        // Before layout ActualHeight is 0, which would leave no distance to slide, so 48 is used
        // as the travel distance instead.
        if (height <= 0)
            height = 48;

        var duration = TimeSpan.FromSeconds(1.0);

        // Prepare for animation
        NextTransform.BeginAnimation(TranslateTransform.YProperty, null);
        NextTransform.Y = height;
        NextText.BeginAnimation(OpacityProperty, null);
        NextText.Opacity = 1;

        // Calling BeginAnimation with null removes any held animation; without that, the animated
        // value would keep overriding the local values assigned here, and the text could start
        // from where the last slide ended.
        CurrentTransform.BeginAnimation(TranslateTransform.YProperty, null);
        CurrentTransform.Y = 0;
        CurrentText.BeginAnimation(OpacityProperty, null);
        CurrentText.Opacity = 1;

        // Animate current text scrolling out to the top
        var currentOut = new DoubleAnimation(0, -height, duration);
        // Only the outgoing text fades; the incoming one slides in at full opacity.
        var currentFadeOut = new DoubleAnimation(1, 0, duration);

        // Animate next text scrolling in from the bottom
        var nextIn = new DoubleAnimation(height, 0, duration);

        // When animation completes, swap the text content
        nextIn.Completed += (_, _) =>
        {
            // Clear animations
            CurrentTransform.BeginAnimation(TranslateTransform.YProperty, null);
            CurrentText.BeginAnimation(OpacityProperty, null);
            NextTransform.BeginAnimation(TranslateTransform.YProperty, null);
            NextText.BeginAnimation(OpacityProperty, null);

            // Swap content
            CurrentText.Text = NextText.Text;
            // CurrentText takes over the new fact at rest, and NextText is hidden and parked
            // below, using the height captured when this slide began.
            CurrentTransform.Y = 0;
            CurrentText.Opacity = 1;
            NextText.Opacity = 0;
            NextTransform.Y = height;

            // Clearing the flag only after the swap lets the next timer tick start a slide.
            // Because all three animations run for the same one-second duration, nextIn finishing
            // marks the end of the whole slide.
            _isAnimating = false;
        };

        // All three animations start in the same call with equal durations, so the outgoing and
        // incoming text move in lockstep.
        CurrentTransform.BeginAnimation(TranslateTransform.YProperty, currentOut);
        CurrentText.BeginAnimation(OpacityProperty, currentFadeOut);
        NextTransform.BeginAnimation(TranslateTransform.YProperty, nextIn);
    }
}
