/*
 * Shows one string at a time from a fixed list, cycling through the list in shuffled order and
 * sliding a new string up into view every eight seconds. Resume and Pause start and stop an
 * eight-second DispatcherTimer. Each of its ticks calls ScrollToNext, which stages the next string
 * in NextText and starts a second, roughly 16 ms frame timer that drives OnAnimationTick for one
 * second. Each frame moves CurrentText up and fades it out while NextText rises into place; the
 * last frame copies the text into CurrentText and resets both layers. _isAnimating keeps
 * transitions from overlapping, and a left click raises FactsRequested.
 */
namespace TERMinator.Linux.Controls;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

public partial class HistoryTicker : UserControl
{
    /// <summary>
    /// Raised only on a left-button press, which is then marked handled.
    /// </summary>
    public event EventHandler? FactsRequested;

    /// <summary>
    /// Returns the list in declaration order, whatever the current shuffle position is.
    /// </summary>
    public static IReadOnlyList<string> AllFacts => Facts;

    /// <summary>
    /// Indexes _shuffledIndices, not Facts directly.
    /// </summary>
    private int _currentPosition = 0;
    /// <summary>
    /// Holds a permutation of 0..Facts.Length-1. It is rebuilt on each start and whenever
    /// _currentPosition runs past its end.
    /// </summary>
    private readonly List<int> _shuffledIndices = [];
    /// <summary>
    /// Set from the start of ScrollToNext until the final animation frame. While it is set,
    /// eight-second ticks are dropped, not queued.
    /// </summary>
    private bool _isAnimating = false;
    /// <summary>
    /// Non-null exactly while scrolling runs, which lets StartScrolling refuse a second start.
    /// </summary>
    private DispatcherTimer? _timer;
    private DispatcherTimer? _animTimer;
    /// <summary>
    /// Progress comes from real elapsed time, so late or irregular frame ticks don't stretch the
    /// one-second animation.
    /// </summary>
    private readonly Stopwatch _animClock = new();
    /// <summary>
    /// Captured once per transition, so a resize mid-animation doesn't change the travel distance.
    /// </summary>
    private double _animTargetHeight;
    private const double AnimDurationMs = 1000;
    /// <summary>
    /// About 60 ticks per second gives roughly 62 frames per transition, or fewer if ticks arrive
    /// late.
    /// </summary>
    private const double AnimFrameMs = 16;

    /// <summary>
    /// Assumes the markup gives each text block a TranslateTransform; any other transform type
    /// makes this cast throw.
    /// </summary>
    private TranslateTransform CurrentTransform => (TranslateTransform)CurrentText.RenderTransform!;
    private TranslateTransform NextTransform => (TranslateTransform)NextText.RenderTransform!;

    /// <summary>
    /// Any length works. If the array were empty, StartScrolling would return without starting the
    /// timer.
    /// </summary>
    private static readonly string[] Facts = new[]
    {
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
        "Points were users who picked up mail from a BBS node",
    };

    public HistoryTicker()
    {
        InitializeComponent();
        // Scrolling doesn't begin in the constructor; a caller must call Resume. Detaching from
        // the visual tree stops both timers.
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// Calling Resume while already running does nothing. Pause followed by Resume reshuffles and
    /// starts again from the first position.
    /// </summary>
    public void Resume() => StartScrolling();
    public void Pause() => StopScrolling();

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        StopScrolling();
    }

    /// <summary>
    /// Fisher–Yates shuffle: walking i from the end down to 1 and swapping with a random j in 0..i.
    /// With three entries, i=2 swaps with any of 0..2, then i=1 swaps with 0 or 1, which gives each
    /// ordering equal odds.
    /// </summary>
    private void ShuffleIndices()
    {
        _shuffledIndices.Clear();
        _shuffledIndices.AddRange(Enumerable.Range(0, Facts.Length));
        var rng = new Random();
        for (var i = _shuffledIndices.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (_shuffledIndices[i], _shuffledIndices[j]) = (_shuffledIndices[j], _shuffledIndices[i]);
        }
    }

    private void StartScrolling()
    {
        // The _timer check makes a repeated start a no-op instead of stacking a second tick
        // handler.
        if (Facts.Length == 0 || _timer is not null)
        {
            return;
        }

        ShuffleIndices();
        _currentPosition = 0;
        // Cleared here because a Pause during a transition leaves it set.
        _isAnimating = false;

        CurrentText.Text = Facts[_shuffledIndices[_currentPosition]];
        CurrentTransform.Y = 0;
        CurrentText.Opacity = 1;
        // NextText stays hidden until the first transition.
        NextText.Opacity = 0;

        // The first change happens eight seconds after starting, not immediately.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _timer.Tick += (_, _) => ScrollToNext();
        _timer.Start();
    }

    private void StopScrolling()
    {
        // Stopping mid-transition leaves the layers at their last frame; StartScrolling restores
        // the text, offset and opacities.
        _timer?.Stop();
        _timer = null;
        _animTimer?.Stop();
        _animTimer = null;
    }

    private void ScrollToNext()
    {
        if (_isAnimating)
        {
            return;
        }

        _isAnimating = true;
        _currentPosition++;
        // Past the last entry, the indices are reshuffled and the position starts over. With five
        // entries, position 4 becomes 5, which triggers a reshuffle and sets the position to 0.
        if (_currentPosition >= _shuffledIndices.Count)
        {
            ShuffleIndices();
            _currentPosition = 0;
        }

        // Prepare next text below, then animate both via DispatcherTimer
        NextText.Text = Facts[_shuffledIndices[_currentPosition]];
        // Bounds.Height is 0 before the first layout pass, so 48 is used as the travel distance
        // instead.
        var h = Bounds.Height;
        if (h <= 0)
        {
            h = 48;
        }

        _animTargetHeight = h;
        // NextText starts one control height below its resting place at full opacity, so it slides
        // in rather than fading in.
        NextTransform.Y = h;
        NextText.Opacity = 1;
        CurrentTransform.Y = 0;
        CurrentText.Opacity = 1;

        _animClock.Restart();
        // Stops any leftover frame timer so two timers never drive the transforms at once.
        _animTimer?.Stop();
        _animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AnimFrameMs) };
        _animTimer.Tick += OnAnimationTick;
        _animTimer.Start();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        // Clamped at 1 so the final frame lands exactly in place. With h=48 and 500 ms elapsed,
        // progress is 0.5: CurrentText sits at -24 with opacity 0.5, and NextText sits at 24.
        var progress = Math.Min(_animClock.Elapsed.TotalMilliseconds / AnimDurationMs, 1.0);
        var t = progress;
        // The easing is linear, so position and fade both change at a constant rate.
        var ease = t;

        CurrentTransform.Y = -_animTargetHeight * ease;
        CurrentText.Opacity = 1 - ease;
        NextTransform.Y = _animTargetHeight * (1 - ease);

        // Once progress reaches 1, the frame timer stops and the layers swap: CurrentText takes
        // the new text back at rest.
        if (progress >= 1.0)
        {
            _animTimer?.Stop();
            _animTimer = null;

            // Finalize: swap into CurrentText, hide animation layer
            CurrentText.Text = NextText.Text;
            CurrentTransform.Y = 0;
            CurrentText.Opacity = 1;
            NextText.Opacity = 0;
            // Parks NextText one height below, ready for the next transition.
            NextTransform.Y = _animTargetHeight;
            _isAnimating = false;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Presses with other buttons fall through unhandled to whatever else listens.
        var props = e.GetCurrentPoint(this).Properties;
        if (props.IsLeftButtonPressed)
        {
            FactsRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
