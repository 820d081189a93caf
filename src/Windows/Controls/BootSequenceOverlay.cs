/*
 * Shows a boot screen that types itself out, then hands control back through events. Start can
 * wait for a delay first. A 15 ms render-priority timer then reveals text in step with a stopwatch
 * over TypingDuration, and after a short hold it raises Finished. A key or click while text is
 * still appearing jumps to the full screen plus a load prompt with a blinking cursor. The next
 * input raises Finished, or CommandLineRequested if the key is C. The flags _started,
 * _waitingForKey and _finished gate these phases, and StopTimers halts every timer on any path
 * out. Keys arrive through HandleKey; clicks are wired inside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TERMinator.Windows.Controls;

public sealed class BootSequenceOverlay : Grid
{
    internal static readonly TimeSpan TypingDuration = TimeSpan.FromSeconds(0.5);
    private static readonly TimeSpan HoldDuration = TimeSpan.FromMilliseconds(150);
    private static readonly Color Green = Color.FromRgb(0x55, 0xdd, 0x55);
    private const string LoadPrompt =
        "Press any key to load TERMinator or \"C\" for command line mode";
    /// <summary>
    /// Each line costs its length plus these units, so once a line is fully shown nothing new
    /// appears for four units before the next line starts.
    /// </summary>
    private const int LinePauseUnits = 4;
    private readonly string[] _lines;
    private readonly int _totalUnits;
    private readonly TextBlock _text;
    private readonly TextBlock _hint;
    private readonly Stopwatch _typingClock = new();
    private DispatcherTimer? _startDelayTimer;
    private DispatcherTimer? _typeTimer;
    private DispatcherTimer? _holdTimer;
    private DispatcherTimer? _blinkTimer;
    private bool _started;
    private bool _waitingForKey;
    private bool _finished;

    public event EventHandler? Finished;
    public event EventHandler? CommandLineRequested;

    public BootSequenceOverlay(IEnumerable<string> lines)
    {
        _lines = lines.ToArray();
        _totalUnits = TotalUnits(_lines);
        Background = new SolidColorBrush(Color.FromRgb(0x05, 0x05, 0x08));
        _text = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 15,
            Foreground = new SolidColorBrush(Green),
            Margin = new Thickness(36, 28, 36, 28),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Children.Add(_text);
        _hint = new TextBlock
        {
            Text = "press any key to skip",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x66)),
            Margin = new Thickness(0, 0, 18, 12),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Children.Add(_hint);
        Focusable = true;
        FocusVisualStyle = null;
        // Focus is taken through the dispatcher at Input priority, not inside the Loaded handler
        // itself, so that key presses are routed to this overlay.
        Loaded += (_, _) =>
        {
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                _ = Focus();
                _ = Keyboard.Focus(this);
            });
        };
        // A click acts like any key other than C: it skips the typing, or finishes once the prompt
        // is showing.
        MouseDown += (_, e) => { Advance(false); e.Handled = true; };
    }

    public void Start(TimeSpan delay)
    {
        // Start only works once; calls after a skip or finish are ignored.
        if (_started || _waitingForKey || _finished) return;
        _started = true;
        if (delay <= TimeSpan.Zero) { BeginTyping(); return; }
        _startDelayTimer = new DispatcherTimer { Interval = delay };
        // The delay timer is stopped on its first tick, so typing begins only once.
        _startDelayTimer.Tick += (_, _) => { _startDelayTimer!.Stop(); BeginTyping(); };
        _startDelayTimer.Start();
    }

    public void HandleKey(Key key) => Advance(key == Key.C);

    /// <summary>
    /// Children are still measured, but the overlay asks for zero size, so its text does not
    /// enlarge the parent; it fills whatever space arrangement gives it.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        _ = base.MeasureOverride(constraint);
        return new Size(0, 0);
    }

    private void Advance(bool commandLineKey)
    {
        if (_finished) return;
        if (_waitingForKey)
        {
            if (commandLineKey)
            {
                StopTimers();
                // _finished is set here directly, not through Finish, so only CommandLineRequested
                // is raised and Finished is not.
                _finished = true;
                CommandLineRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Finish();
            }
            return;
        }
        StopTimers();
        _waitingForKey = true;
        _hint.Visibility = Visibility.Collapsed;
        // At full units BuildScreen ends every line with '\n', so the extra "\n" leaves a blank
        // line before the prompt; lines ["A"] give "A\n\n" followed by the prompt.
        string screen = BuildScreen(_lines, _totalUnits) + "\n" + LoadPrompt;
        // The blink closure captures this local and flips it every 500 ms, switching between the
        // block and a space.
        bool cursorOn = true;
        _text.Text = screen + "█";
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _blinkTimer.Tick += (_, _) =>
        {
            cursorOn = !cursorOn;
            _text.Text = screen + (cursorOn ? "█" : " ");
        };
        _blinkTimer.Start();
    }

    private void BeginTyping()
    {
        // This guards against a second typing timer and against typing after a skip that came
        // during the start delay.
        if (_typeTimer is not null || _waitingForKey || _finished) return;
        _typingClock.Start();
        _typeTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(15),
        };
        _typeTimer.Tick += (_, _) => TypeTick();
        _typeTimer.Start();
    }

    private void TypeTick()
    {
        // Progress comes from the stopwatch, not from counting ticks, so late ticks do not slow
        // the typing. With 40 total units, at 0.25 s progress is 0.5 and 20 units are shown.
        double progress = Math.Min(1, _typingClock.Elapsed.TotalSeconds / TypingDuration.TotalSeconds);
        string revealed = BuildScreen(_lines, (int)Math.Round(progress * _totalUnits));
        if (progress < 1)
        {
            _text.Text = revealed + "█";
            return;
        }
        // The last frame drops the block cursor before the hold starts.
        _text.Text = revealed;
        _typeTimer?.Stop();
        _holdTimer = new DispatcherTimer { Interval = HoldDuration };
        // The hold timer runs once; Finish checks _finished, so a skip that already finished makes
        // this a no-op.
        _holdTimer.Tick += (_, _) => { _holdTimer?.Stop(); Finish(); };
        _holdTimer.Start();
    }

    private void Finish()
    {
        // Finish is idempotent, so Finished is raised at most once.
        if (_finished) return;
        _finished = true;
        StopTimers();
        Finished?.Invoke(this, EventArgs.Empty);
    }

    private void StopTimers()
    {
        _startDelayTimer?.Stop();
        _typeTimer?.Stop();
        _holdTimer?.Stop();
        _blinkTimer?.Stop();
    }

    internal static int TotalUnits(IReadOnlyList<string> lines)
        => Math.Max(1, lines.Sum(line => line.Length + LinePauseUnits));

    /// <summary>
    /// BuildScreen spends units line by line. A line it can fully pay for is appended with '\n'.
    /// Otherwise it appends a prefix and stops, and pause units show nothing. With ["ab","cde"]: 8
    /// units give "ab\n" (6 spent) then "cd"; 5 units give just "ab" with no newline, because the
    /// pause is not yet paid.
    /// </summary>
    internal static string BuildScreen(IReadOnlyList<string> lines, int units)
    {
        var sb = new StringBuilder();
        foreach (string line in lines)
        {
            int total = line.Length + LinePauseUnits;
            if (units >= total) { _ = sb.Append(line).Append('\n'); units -= total; continue; }
            _ = sb.Append(line, 0, Math.Min(units, line.Length)); break;
        }
        return sb.ToString();
    }
}
