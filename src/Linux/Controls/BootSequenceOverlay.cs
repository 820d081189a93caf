using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Boot screen drawn over the main window: the boot script types out, a key or click ends
/// it early, and "C" at the prompt requests command line mode.
/// </summary>
public sealed class BootSequenceOverlay : Grid
{
    /// <summary>
    /// The whole script types out in this fixed time regardless of its length.
    /// </summary>
    internal static readonly TimeSpan TypingDuration = TimeSpan.FromSeconds(0.5);
    private static readonly TimeSpan HoldDuration = TimeSpan.FromMilliseconds(150);
    private const string LoadPrompt = "Press any key to load TERMinator or \"C\" for command line mode";
    /// <summary>
    /// Extra units after each line, which act as a short pause before the next line starts.
    /// </summary>
    private const int LinePauseUnits = 4;

    private static readonly Color Green = Color.FromRgb(85, 221, 85);
    private static readonly FontFamily BootFont = new("JetBrains Mono, DejaVu Sans Mono, monospace");

    private readonly string[] _lines;
    private readonly int _totalUnits;
    private readonly Stopwatch _typingClock = new();
    private readonly TextBlock _text;
    private readonly TextBlock _hint;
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
        Background = new SolidColorBrush(Color.FromRgb(5, 5, 8));
        _text = new TextBlock
        {
            FontFamily = BootFont,
            FontSize = 15,
            Foreground = new SolidColorBrush(Green),
            Margin = new Thickness(36, 28, 36, 28),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        Children.Add(_text);
        _hint = new TextBlock
        {
            Text = "press any key to skip",
            FontFamily = BootFont,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 102)),
            Margin = new Thickness(0, 0, 18, 12),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Children.Add(_hint);
        Focusable = true;
        // Posted at Input priority so focus is taken after attach completes, letting keys reach
        // the overlay.
        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Input);
        PointerPressed += (_, e) =>
        {
            Advance(false);
            e.Handled = true;
        };
    }

    /// <summary>Starts the type-out after the given delay.</summary>
    public void Start(TimeSpan delay)
    {
        // Start can run only once and never after a skip or finish.
        if (_started || _waitingForKey || _finished)
        {
            return;
        }
        _started = true;
        if (delay <= TimeSpan.Zero)
        {
            BeginTyping();
            return;
        }
        _startDelayTimer = new DispatcherTimer { Interval = delay };
        _startDelayTimer.Tick += (_, _) =>
        {
            // This is a one-shot delay, so the timer stops itself before typing begins.
            _startDelayTimer.Stop();
            BeginTyping();
        };
        _startDelayTimer.Start();
    }

    /// <summary>Key press forwarded by the host; "C" requests command line mode at the prompt.</summary>
    public void HandleKey(Key key) => Advance(key == Key.C);

    /// <summary>Fills the window without ever shrinking it to the text.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        return new Size(0, 0);
    }

    /// <summary>
    /// Key or click: mid type-out it fast-forwards to the full screen; once the screen is up
    /// (prompt shown, or the brief hold after the last line), it ends the intro.
    /// </summary>
    private void Advance(bool commandLineKey)
    {
        if (_finished)
        {
            return;
        }
        if (_waitingForKey)
        {
            // Command line mode also marks the intro finished but raises only
            // CommandLineRequested, not Finished.
            if (commandLineKey)
            {
                StopTimers();
                _finished = true;
                CommandLineRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Finish();
            }
            return;
        }
        // A key pressed during the delay, typing or hold jumps straight to the full screen and
        // waits for a second key.
        StopTimers();
        _waitingForKey = true;
        _hint.IsVisible = false;
        // Using _totalUnits builds the complete script without depending on elapsed time.
        var screen = BuildScreen(_lines, _totalUnits) + "\n" + LoadPrompt;
        var cursorOn = true;
        _text.Text = screen + "█";
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _blinkTimer.Tick += (_, _) =>
        {
            cursorOn = !cursorOn;
            _text.Text = screen + (cursorOn ? "█" : " ");
        };
        _blinkTimer.Start();
    }

    /// <summary>
    /// Maps real elapsed time onto progress through the full screen instead of a
    /// timer-driven character counter, eliminating per-tick drift.
    /// </summary>
    private void BeginTyping()
    {
        // Guards against a delayed start firing after a skip or a second call.
        if (_typeTimer != null || _waitingForKey || _finished)
        {
            return;
        }
        _typingClock.Start();
        // Render-priority so each tick is composited before dispatcher input is processed.
        _typeTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        _typeTimer.Tick += (_, _) => TypeTick();
        _typeTimer.Start();
    }

    private void TypeTick()
    {
        var fraction = Math.Min(1, _typingClock.Elapsed.TotalSeconds / TypingDuration.TotalSeconds);
        // For example, 40% of 0.5 s with 200 total units shows 80 units.
        var units = (int)Math.Round(fraction * _totalUnits);
        var screen = BuildScreen(_lines, units);
        if (fraction < 1)
        {
            _text.Text = screen + "█";
            return;
        }
        _text.Text = screen;
        _typeTimer?.Stop();
        // After the full text shows, the intro ends by itself after a short hold unless a key
        // arrives first.
        _holdTimer = new DispatcherTimer { Interval = HoldDuration };
        _holdTimer.Tick += (_, _) =>
        {
            _holdTimer?.Stop();
            Finish();
        };
        _holdTimer.Start();
    }

    private void Finish()
    {
        if (_finished)
        {
            return;
        }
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

    /// <summary>Type-out work units: one per character plus a trailing LinePauseUnits per line.</summary>
    internal static int TotalUnits(IReadOnlyList<string> lines) =>
        Math.Max(1, lines.Sum(line => line.Length + LinePauseUnits));

    /// <summary>Screen text after <paramref name="units"/> work units have been typed.</summary>
    internal static string BuildScreen(IReadOnlyList<string> lines, int units)
    {
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            var lineUnits = line.Length + LinePauseUnits;
            // A line is written with its newline only once its pause units are also used up.
            if (units >= lineUnits)
            {
                sb.Append(line).Append('\n');
                units -= lineUnits;
                continue;
            }
            // Partial progress shows a prefix of the current line; units that fall within the
            // pause show the whole line but no newline yet.
            sb.Append(line, 0, Math.Min(units, line.Length));
            break;
        }
        return sb.ToString();
    }
}
