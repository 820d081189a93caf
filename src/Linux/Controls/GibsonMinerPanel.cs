/*
 * Simulates a cryptocurrency miner readout and draws it onto a caller's DrawingContext. The
 * constructor seeds a random balance, block height and first block time. Tick then advances share
 * progress, balance, found blocks and the border flash from a time t and a step dt, and rebuilds
 * the visible text at most once per TextUpdateInterval. Draw places its lines at fixed vertical
 * offsets that the Size getter repeats, so the two must change together. Each text line caches its
 * FormattedText until its text changes, and the log keeps only the newest LogLines entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace TERMinator.Linux.Controls;

/// <summary>
/// A GibsonCoin "miner" readout (funny joke — it hashes nothing: shares tick
/// up, the hashrate wanders, and the rig grinds blocks it never earns).
/// </summary>
internal sealed class GibsonMinerPanel
{
    public const double BoxWidth = 310;
    private const int LogLines = 5;
    private const double LogLineHeight = 13;
    private const double BlockReward = 6.25;
    private const double TextUpdateInterval = 1.0; // seconds
    private const double Padding = 12;
    private const double PaddingY = 10;
    private const double BorderThickness = 1.5;
    /// <summary>
    /// Width available for log text inside padding and border: 310 - 2·12 - 2·1.5 = 283.
    /// </summary>
    private const double ContentWidth = BoxWidth - 2 * Padding - 2 * BorderThickness; // log trim width

    // ── static brushes/pens: shared by every panel ──────────────────────
    private static readonly FontFamily MonoFont = new("JetBrains Mono, DejaVu Sans Mono, monospace");
    private static readonly Color Gold = Color.FromRgb(255, 215, 0);
    private static readonly IBrush GoldBrush = new SolidColorBrush(Gold);
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.FromRgb(85, 221, 85));
    private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.FromRgb(51, 255, 51));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.FromRgb(255, 85, 85));
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.FromRgb(122, 122, 140));
    private static readonly IBrush AmberBrush = new SolidColorBrush(Color.FromRgb(255, 170, 0));
    private static readonly IBrush CoinLetterBrush = new SolidColorBrush(Color.FromRgb(106, 72, 0));
    private static readonly IBrush BoxBrush = new SolidColorBrush(Color.FromArgb(238, 6, 6, 16));
    private static readonly IBrush BarBackBrush = new SolidColorBrush(Color.FromRgb(16, 16, 32));
    private static readonly IPen BarBorderPen = new Pen(new SolidColorBrush(Color.FromRgb(42, 42, 74)), 1, null, default, PenLineJoin.Miter);
    private static readonly IPen CoinPen = new Pen(new SolidColorBrush(Color.FromRgb(138, 98, 0)), BorderThickness, null, default, PenLineJoin.Miter);
    private static readonly IPen GoldPen = new Pen(GoldBrush, BorderThickness, null, default, PenLineJoin.Miter);
    private static readonly IPen WhitePen = new Pen(Brushes.White, BorderThickness, null, default, PenLineJoin.Miter);
    /// <summary>
    /// Moving the gradient origin up and left of the center puts the pale stop off-center, which
    /// gives the coin a lit highlight.
    /// </summary>
    private static readonly IBrush CoinBrush = new RadialGradientBrush
    {
        GradientOrigin = new RelativePoint(0.35, 0.3, RelativeUnit.Relative),
        Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.FromRgb(255, 243, 160), 0), new GradientStop(Color.FromRgb(200, 146, 0), 1) },
    };
    private static readonly IBrush BarFillBrush = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.FromRgb(85, 255, 255), 0), new GradientStop(Color.FromRgb(34, 136, 255), 1) },
    };

    /// <summary>
    /// Starts at 0, so the first Tick with t &gt;= 0 refreshes the text straight away.
    /// </summary>
    private double _nextTextUpdate;
    /// <summary>
    /// Fraction from 0 to 1 toward the next simulated share, and also the fill of the progress bar.
    /// </summary>
    private double _progress;
    private double _balanceValue;
    /// <summary>
    /// Uses the same time base as Tick's t and is compared against it directly.
    /// </summary>
    private double _nextBlockTime;
    private double _flashUntil;
    private long _blockHeight;
    private int _accepted;
    private int _submitted;
    private bool _borderWhite;
    /// <summary>
    /// Zero means the height has not been measured yet. The Size getter fills it in once and keeps
    /// it.
    /// </summary>
    private double _height;

    private readonly Line _title = new(14, GoldBrush, bold: true);
    private readonly Line _rig = new(10, DimBrush);
    private readonly Line _hashrate = new(13, GreenBrush, bold: true);
    private readonly Line _hardware = new(10, AmberBrush);
    private readonly Line _balance = new(13, GoldBrush, bold: true);
    private readonly Line _coinLetter = new(14, CoinLetterBrush, bold: true);
    private readonly List<Line> _log = [];
    private readonly Random _rng = new();

    public GibsonMinerPanel()
    {
        // The starting balance falls in [12.48213377, 15.48213377).
        _balanceValue = 12.48213377 + _rng.NextDouble() * 3;
        _blockHeight = 482113 + _rng.Next(5000);
        // The first block arrives between 6 and 12 time units after t = 0.
        _nextBlockTime = 6 + _rng.NextDouble() * 6;

        _title.Text = "GIBSONCOIN MINER";
        _rig.Text = "rig GIBSON-01  pool stratum+tcp://gibson.pool:1337";
        _coinLetter.Text = "G";
        _hashrate.Text = "HASH  1,337.00 GH/s";
        _hardware.Text = "GPU0 84°C  FAN 100%  PWR 410W";
        _balance.Text = string.Create(
            CultureInfo.InvariantCulture, $"BALANCE  {_balanceValue:F8} GBC");
        AddLog("connecting to pool... authorized", SuccessBrush);
    }

    public Size Size
    {
        get
        {
            // Adds the same offsets Draw uses: the 30-unit coin/title row, padding, border, rig +
            // 6, hashrate + 4, bar 8 + 6, log 5·13 + 6, hardware + 4, then balance. Line heights
            // are read only on the first call, so later text changes never resize the panel.
            if (_height <= 0)
                _height = 30 + 2 * PaddingY + 2 * BorderThickness + _rig.Formatted.Height + 6
                        + _hashrate.Formatted.Height + 4
                        + 8 + 6 + LogLines * LogLineHeight + 6
                        + _hardware.Formatted.Height + 4 + _balance.Formatted.Height;
            return new Size(BoxWidth, _height);
        }
    }

    public void Tick(double t, double dt)
    {
        // Progress grows at 0.35–0.65 per unit of time, so a share lands about every 1.5–2.9
        // units. With dt = 0.016, each tick adds 0.0056–0.0104.
        _progress += dt * (0.35 + _rng.NextDouble() * 0.3);
        if (_progress >= 1)
        {
            _progress = 0;
            _submitted++;
            // About 92% of shares are accepted. Counters and log text are updated before the line
            // is built, so the ratio includes this share.
            var accepted = _rng.NextDouble() > 0.08;
            if (accepted) _accepted++;
            AddLog(accepted ? $"✔ share accepted ({_accepted}/{_submitted})"
                            : $"✘ share rejected ({_accepted}/{_submitted})",
                accepted ? SuccessBrush : ErrorBrush);
        }

        // The balance drifts up by 0.00042 per unit of time, on top of block rewards.
        _balanceValue += dt * 0.00042;

        // At most one block is handled per Tick, even if t has jumped past several intervals. The
        // next block is scheduled 12–20 units after the current t.
        if (t >= _nextBlockTime)
        {
            _blockHeight++;
            _balanceValue += BlockReward;
            AddLog(string.Create(CultureInfo.InvariantCulture,
                $"*** BLOCK #{_blockHeight:N0} FOUND! +{BlockReward} GBC ***"), GoldBrush);
            _flashUntil = t + 0.7;
            _nextBlockTime = t + 12 + _rng.NextDouble() * 8;
        }

        // block-found border flash
        _borderWhite = t < _flashUntil && (int)(t * 12) % 2 == 0;

        // The next update is set from t rather than added to the old value, so missed intervals
        // cause one refresh, not a burst.
        if (t < _nextTextUpdate) return;
        _nextTextUpdate = t + TextUpdateInterval;

        // Hashrate swings 1337 ± 120 on a sine with period 2π/0.7 ≈ 9 units, plus 0–40 of noise.
        var hashrate = 1337 + Math.Sin(t * 0.7) * 120 + _rng.NextDouble() * 40;
        _hashrate.Text = string.Create(CultureInfo.InvariantCulture,
            $"HASH  {hashrate:N2} GH/s");
        _hardware.Text =
            $"GPU0 {84 + _rng.Next(5)}°C  FAN 100%  PWR {410 + _rng.Next(25)}W";
        _balance.Text = string.Create(CultureInfo.InvariantCulture,
            $"BALANCE  {_balanceValue:F8} GBC");
        // About 80% of refreshes add a nonce line. Its hash starts with "0000" and then 12 random
        // hex digits.
        if (_rng.NextDouble() < 0.8)
            AddLog($"nonce 0x{_rng.Next():X8}  hash 0000{RandomHex(12)}", DimBrush);
    }

    public void Draw(DrawingContext dc, double x, double y)
    {
        var size = Size;
        // Insetting the rectangle by half the 1.5 stroke, and shrinking it by one full stroke,
        // keeps the whole border inside BoxWidth × height.
        const double h = 0.75; // half the border stroke

        // background + border (white while a block flash is on)
        dc.DrawRectangle(BoxBrush, _borderWhite ? WhitePen : GoldPen,
            new Rect(x + h, y + h, size.Width - BorderThickness, size.Height - BorderThickness),
            6, 6);

        // pl/pt is the content origin. cx/cy is the center of the 24-unit coin, because Padding
        // (12) is half its diameter.
        var pl = x + Padding + BorderThickness;
        var pt = y + PaddingY + BorderThickness;
        var cx = pl + Padding;
        var cy = pt + Padding;

        // coin + title
        dc.DrawEllipse(CoinBrush, CoinPen, new Rect(pl, pt, 24, 24));
        var letter = _coinLetter.Formatted;
        dc.DrawText(letter, new Point(cx - letter.Width / 2, cy - letter.Height / 2));
        var title = _title.Formatted;
        dc.DrawText(title, new Point(pl + 32, cy - title.Height / 2));

        // four monospace lines + log
        var yy = pt + 30;
        dc.DrawText(_rig.Formatted, new Point(pl, yy));
        yy += _rig.Formatted.Height + 6;
        dc.DrawText(_hashrate.Formatted, new Point(pl, yy));
        yy += _hashrate.Formatted.Height + 4;

        // Progress bar (decorative share-cadence indicator).
        const double barWidth = ContentWidth - 1;
        const double barHeight = 7;
        dc.DrawRectangle(BarBackBrush, BarBorderPen,
            new Rect(pl + 0.5, yy + 0.5, barWidth, barHeight));
        var barTop = yy + 1;
        const double barInnerHeight = barHeight - 1;
        // The fill sits inside the border, one unit in on each side. For example, progress 0.5
        // gives (282 − 1) · 0.5 = 140.5.
        var fill = Math.Max(0, (barWidth - 1) * _progress);
        if (fill > 0)
            dc.FillRectangle(BarFillBrush, new Rect(pl + 1, barTop, fill, barInnerHeight));
        yy += 8 + 6;

        // Clipping to exactly LogLines rows keeps the log from overlapping the hardware line.
        using (dc.PushClip(new Rect(pl, yy, ContentWidth, LogLines * LogLineHeight)))
        {
            var ly = yy;
            foreach (var line in _log)
            {
                dc.DrawText(line.Formatted, new Point(pl, ly));
                ly += LogLineHeight;
            }
        }
        // Advances by the full log area even when fewer than LogLines entries exist, so the lines
        // below stay put.
        yy += LogLines * LogLineHeight + 6;
        dc.DrawText(_hardware.Formatted, new Point(pl, yy));
        yy += _hardware.Formatted.Height + 4;
        dc.DrawText(_balance.Formatted, new Point(pl, yy));
    }

    /// <summary>
    /// Each entry is limited to one line of ContentWidth with an ellipsis. Entries beyond LogLines
    /// are dropped from the front, oldest first.
    /// </summary>
    private void AddLog(string text, IBrush brush)
    {
        var line = new Line(10, brush) { Text = text };
        // These limits are set on the cached FormattedText. They would be lost if Text were
        // reassigned, and log lines never are.
        line.Formatted.MaxTextWidth = ContentWidth;
        line.Formatted.Trimming = TextTrimming.CharacterEllipsis;
        line.Formatted.MaxLineCount = 1;
        _log.Add(line);
        while (_log.Count > LogLines) _log.RemoveAt(0);
    }

    /// <summary>
    /// Builds a string of length lowercase hex digits drawn from _rng.
    /// </summary>
    private string RandomHex(int length)
    {
        const string hexChars = "0123456789abcdef";
        var chars = new char[length];
        for (var i = 0; i < length; i++) chars[i] = hexChars[_rng.Next(hexChars.Length)];
        return new string(chars);
    }

    /// <summary>A single line of monospace text with an invariant-culture layout.</summary>
    private sealed class Line(double size, IBrush brush, bool bold = false)
    {
        private string _text = string.Empty;
        private FormattedText? _formatted;
        public IBrush Brush { get; } = brush;

        public string Text
        {
            get => _text;
            // The cached layout is cleared only when the text really changes, so setting the same
            // string each refresh costs nothing.
            set { if (_text == value) return; _text = value; _formatted = null; }
        }

        /// <summary>
        /// Built lazily on first read with the mono font, the given size and weight, and the Brush.
        /// </summary>
        public FormattedText Formatted => _formatted ??= new FormattedText(
            _text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(MonoFont, weight: bold ? FontWeight.Bold : FontWeight.Normal), size, Brush);
    }
}
