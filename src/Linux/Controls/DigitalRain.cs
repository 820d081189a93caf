using System.Collections.Generic;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Matrix-style falling-glyph backdrop: thin columns of half-width katakana and
/// digits drifting down with a fading trail, green (#33FF33) over darkness. Each
/// column loops from above the top edge to the bottom at its own pace.
/// </summary>
public sealed class DigitalRain : Canvas
{
    // Half-width katakana block plus ASCII digits.
    private const string Glyphs = "ｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝ0123456789";
    private static readonly Color Green = Color.FromRgb(0x33, 0xFF, 0x33);
    // Pin a font stack that actually has the katakana glyphs.
    private static readonly FontFamily RainFont = new(
        "JetBrains Mono, DejaVu Sans Mono, Noto Sans Mono CJK JP, Noto Sans CJK JP, monospace");
    private const double ColumnWidth = 16;
    private const double RainLineHeight = 17;

    private DispatcherTimer? _fallTimer;
    private DispatcherTimer? _mutateTimer;
    private readonly List<Column> _columns = new();
    private readonly Random _rng = new();
    // Driven off a real clock instead of per-frame deltas, so missed ticks don't
    // freeze the fall mid-way; positions always follow elapsed time.
    private readonly Stopwatch _clock = new();
    private double _travelFrom;
    private double _travelTo;

    public DigitalRain()
    {
        ClipToBounds = true;
        IsHitTestVisible = false;
    }

    public void Start()
    {
        if (_fallTimer != null) return;
        if (Bounds.Width < 1 || Bounds.Height < 1)
        {
            // Not laid out yet — wait for a real size.
            SizeChanged += OnFirstSize;
            return;
        }
        // Extra safety after the size check; both dimensions stay at least 1.
        double w = Math.Max(1, Bounds.Width);
        double h = Math.Max(1, Bounds.Height);
        // Extra rows so each block starts fully above the top edge.
        int rows = (int)(h / RainLineHeight) + 8;
        int columns = (int)Math.Ceiling(w / ColumnWidth);
        // Starting a full block height above the top makes each block enter with no glyph visible.
        _travelFrom = -rows * RainLineHeight;
        // A pass ends when the block's top reaches the bottom edge, so its whole height has left
        // the view.
        _travelTo = h;

        for (int i = 0; i < columns; i++)
        {
            var chars = new char[rows];
            for (int r = 0; r < rows; r++) chars[r] = RandomGlyph();
            var fall = new TranslateTransform(0, _travelFrom);
            var block = new TextBlock
            {
                Text = string.Join('\n', chars),
                FontFamily = RainFont,
                FontSize = 14,
                LineHeight = RainLineHeight,
                Foreground = new SolidColorBrush(Green),
                OpacityMask = FadeMask(),
                RenderTransform = fall,
            };
            Canvas.SetLeft(block, i * ColumnWidth);
            Canvas.SetTop(block, 0);
            Children.Add(block);
            _columns.Add(new Column
            {
                Chars = chars,
                Block = block,
                Fall = fall,
                BeginSeconds = _rng.NextDouble() * 1.5,
                DurationSeconds = 2.5 + _rng.NextDouble() * 4.0,
            });
        }

        _clock.Restart();
        _fallTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16.0),
        };
        _fallTimer.Tick += (_, _) => FallTick();
        _fallTimer.Start();

        // Periodically swap a random glyph in about a quarter of the columns.
        _mutateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(90),
        };
        _mutateTimer.Tick += (_, _) =>
        {
            if (_columns.Count == 0) return;
            // At least one column changes per tick, even when fewer than four columns exist.
            for (int k = 0; k < Math.Max(1, _columns.Count / 4); k++)
            {
                var col = _columns[_rng.Next(_columns.Count)];
                col.Chars[_rng.Next(col.Chars.Length)] = RandomGlyph();
                // The whole block text is rebuilt because TextBlock holds one string, not the char
                // array.
                col.Block.Text = string.Join('\n', col.Chars);
            }
        };
        _mutateTimer.Start();
    }

    // Derived from elapsed wall time on every tick, so nothing resumes "from"
    // an old position after ticks are missed.
    private void FallTick()
    {
        double now = _clock.Elapsed.TotalSeconds;
        double range = _travelTo - _travelFrom;
        foreach (var col in _columns)
        {
            double y;
            // A column that has not reached its start delay waits parked fully above the view.
            if (now < col.BeginSeconds) y = _travelFrom;
            else
            {
                double phase = (now - col.BeginSeconds) / col.DurationSeconds;
                // The fractional part of phase wraps the column; for example phase 2.25 puts it a
                // quarter of the way along its travel.
                y = _travelFrom + (phase - Math.Floor(phase)) * range;
            }
            col.Fall.Y = y;
        }
    }

    public void Stop()
    {
        _fallTimer?.Stop();
        _fallTimer = null;
        _mutateTimer?.Stop();
        _mutateTimer = null;
        // The columns leave Children on stopping, so a later Start builds one fresh set.
        foreach (var col in _columns) Children.Remove(col.Block);
        _columns.Clear();
        _clock.Stop();
    }

    // Vertical fade from transparent at the top of a block to opaque at its bottom.
    private static LinearGradientBrush FadeMask()
    {
        var fade = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        };
        fade.GradientStops.Add(new GradientStop(Colors.Transparent, 0.00));
        fade.GradientStops.Add(new GradientStop(Colors.White, 1.00));
        return fade;
    }

    /// <summary>
    /// A static sample of the rain for the splash animation: columns of random
    /// glyphs at scattered heights, each with a fading tail.
    /// </summary>
    public static Bitmap RenderStill(double width, double height, double scaling)
    {
        var rng = new Random();
        var typeface = new Typeface(RainFont, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        var brush = new SolidColorBrush(Green);

        // A non-positive or NaN scaling falls back to 1 so the pixel size stays valid.
        if (scaling <= 0 || double.IsNaN(scaling)) scaling = 1;
        var target = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)Math.Ceiling(width * scaling)), Math.Max(1, (int)Math.Ceiling(height * scaling))),
            new Vector(96 * scaling, 96 * scaling));
        using (var dc = target.CreateDrawingContext())
        {
            int columns = (int)Math.Ceiling(width / ColumnWidth);
            // Four extra rows let a column be taller than the visible height.
            int rows = (int)(height / RainLineHeight) + 4;
            for (int i = 0; i < columns; i++)
            {
                // Column length is 6 up to rows − 1 glyphs; Math.Max keeps the upper bound above 6
                // for short heights.
                int len = rng.Next(6, Math.Max(7, rows));
                // Scatter phases across columns instead of starting every block
                // at the top edge — a uniform start reads as a curtain falling.
                double top = rng.NextDouble() * (height + len * RainLineHeight * 0.5) - len * RainLineHeight;
                // `len` glyphs one per line: fold them into one block the same
                // way Start does for the live animation.
                var folded = new char[len * 2 - 1];
                for (int r = 0; r < len; r++)
                {
                    folded[r * 2] = Glyphs[rng.Next(Glyphs.Length)];
                    if (r * 2 + 1 < folded.Length) folded[r * 2 + 1] = '\n';
                }
                var text = new FormattedText(new string(folded),
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    typeface, 14, brush)
                {
                    LineHeight = RainLineHeight,
                };
                double blockHeight = len * RainLineHeight;
                // Draw each column at -height, 0 and +height so a block cut off
                // at one edge continues at the other.
                foreach (double dy in new[] { -height, 0, height })
                {
                    var origin = new Point(i * ColumnWidth, top + dy);
                    // The mask rect matches the block so each copy fades from its own top, not
                    // from the bitmap's top.
                    using (dc.PushOpacityMask(FadeMask(), new Rect(origin, new Size(ColumnWidth, blockHeight))))
                        dc.DrawText(text, origin);
                }
            }
        }
        return target;
    }

    private char RandomGlyph() => Glyphs[_rng.Next(Glyphs.Length)];

    private sealed class Column
    {
        public char[] Chars = Array.Empty<char>();
        public TextBlock Block = null!;
        public TranslateTransform Fall = null!;
        // Each column begins falling at BeginSeconds and takes DurationSeconds per
        // pass, both randomized so columns don't move in lock-step.
        public double BeginSeconds;
        public double DurationSeconds;
    }

    private void OnFirstSize(object? o, SizeChangedEventArgs e)
    {
        if (Bounds.Width < 1 || Bounds.Height < 1) return;
        // Unhooks before Start, since Start would otherwise re-subscribe while the handler is
        // still attached.
        SizeChanged -= OnFirstSize;
        Start();
    }
}
