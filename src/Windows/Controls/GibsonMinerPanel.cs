/*
 * Draws a fixed-width, click-through status card that imitates a cryptocurrency miner. Every value
 * it shows is made up from a private Random, and nothing is sent or received. The constructor
 * builds the layout once and keeps references to the parts it changes later: the text lines, the
 * progress transform and the border brush. Each Tick(t, dt) call advances share progress, balance
 * and block timing from the elapsed time, flashes the border after a block, and refreshes the text
 * at most once per TextUpdateInterval. AddLog keeps a rolling window of the newest lines.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TERMinator.Windows.Controls;

public sealed class GibsonMinerPanel : Border
{
    private static readonly Color Gold = Color.FromRgb(0xFF, 0xD7, 0x00);
    private static readonly Brush GoldBrush = Frozen(Gold);
    private static readonly Brush GreenBrush = Frozen(Color.FromRgb(0x55, 0xDD, 0x55));
    private static readonly Brush SuccessBrush = Frozen(Color.FromRgb(0x33, 0xFF, 0x33));
    private static readonly Brush ErrorBrush = Frozen(Color.FromRgb(0xFF, 0x55, 0x55));
    private static readonly Brush DimBrush = Frozen(Color.FromRgb(0x7A, 0x7A, 0x8C));
    private static readonly Brush AmberBrush = Frozen(Color.FromRgb(0xFF, 0xAA, 0x00));
    private static readonly FontFamily ConsoleFont = new("Consolas");
    /// <summary>
    /// The log panel is LogLines * LogLineHeight = 5 * 13 = 65 units tall and clips its content,
    /// and AddLog keeps at most five children, so older lines drop off the top.
    /// </summary>
    private const int LogLines = 5;
    private const double LogLineHeight = 13;
    private const double BlockReward = 6.25;
    private const double TextUpdateInterval = 1.0;

    private readonly TextBlock _hashrate;
    private readonly TextBlock _hardware;
    private readonly TextBlock _balance;
    private readonly StackPanel _log;
    /// <summary>
    /// Starts at ScaleX 0 so the bar is empty; Tick sets ScaleX to _progress in 0..1, and the
    /// left-middle render origin makes the fill grow from the left edge.
    /// </summary>
    private readonly ScaleTransform _progressScale = new(0, 1);
    /// <summary>
    /// Unlike the Frozen brushes this one stays mutable, because Tick swaps its Color between white
    /// and gold for the block flash.
    /// </summary>
    private readonly SolidColorBrush _borderBrush = new(Gold);
    private readonly Random _rng = new();
    /// <summary>
    /// Times here are compared against Tick's t. _nextTextUpdate starts at 0, so the first Tick
    /// with t &gt;= 0 fills the hashrate, hardware and balance lines, which are empty until then.
    /// </summary>
    private double _nextTextUpdate;
    private double _progress;
    private double _balanceValue;
    private double _nextBlockTime;
    private double _flashUntil;
    private long _blockHeight;
    private int _accepted;
    private int _submitted;
    private bool _borderWhite;

    public GibsonMinerPanel()
    {
        Width = 310;
        Background = Frozen(Color.FromArgb(238, 6, 6, 16));
        BorderBrush = _borderBrush;
        BorderThickness = new Thickness(1.5);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(12, 10, 12, 10);
        // Hit testing is off, so mouse clicks pass through the card to whatever lies beneath it.
        IsHitTestVisible = false;

        _balanceValue = 12.48213377 + _rng.NextDouble() * 3;
        _blockHeight = 482113 + _rng.Next(5000);
        // The first block arrives somewhere between t = 6 and t = 12; later blocks are scheduled
        // in Tick.
        _nextBlockTime = 6 + _rng.NextDouble() * 6;

        var stack = new StackPanel();

        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var coin = new Grid { Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0) };
        coin.Children.Add(new Ellipse
        {
            Fill = new RadialGradientBrush(Color.FromRgb(0xFF, 0xF3, 0xA0), Color.FromRgb(0xC8, 0x92, 0x00))
            {
                GradientOrigin = new Point(0.35, 0.3)
            },
            Stroke = Frozen(Color.FromRgb(0x8A, 0x62, 0x00)),
            StrokeThickness = 1.5
        });
        coin.Children.Add(new TextBlock
        {
            Text = "G",
            FontFamily = ConsoleFont,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Foreground = Frozen(Color.FromRgb(0x6A, 0x48, 0x00)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel.SetDock(coin, Dock.Left);
        title.Children.Add(coin);
        var titleText = Line("GIBSONCOIN MINER", 14, GoldBrush, bold: true);
        titleText.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(titleText);
        stack.Children.Add(title);

        stack.Children.Add(Line("rig GIBSON-01  pool stratum+tcp://gibson.pool:1337", 10, DimBrush));

        // LogLineHeight doubles as the font size here and for the balance line.
        _hashrate = Line("", LogLineHeight, GreenBrush, bold: true);
        _hashrate.Margin = new Thickness(0, 6, 0, 4);
        stack.Children.Add(_hashrate);

        var barFill = new Rectangle
        {
            Fill = new LinearGradientBrush(Color.FromRgb(0x55, 0xFF, 0xFF), Color.FromRgb(0x22, 0x88, 0xFF), 0),
            RenderTransformOrigin = new Point(0, 0.5),
            RenderTransform = _progressScale
        };
        var bar = new Border
        {
            Height = 8,
            BorderBrush = Frozen(Color.FromRgb(0x2A, 0x2A, 0x4A)),
            BorderThickness = new Thickness(1),
            Background = Frozen(Color.FromRgb(0x10, 0x10, 0x20)),
            Child = barFill
        };
        stack.Children.Add(bar);

        _log = new StackPanel { Height = LogLines * LogLineHeight, Margin = new Thickness(0, 6, 0, 6), ClipToBounds = true };
        stack.Children.Add(_log);

        _hardware = Line("", 10, AmberBrush);
        stack.Children.Add(_hardware);

        _balance = Line("", LogLineHeight, GoldBrush, bold: true);
        _balance.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(_balance);

        Child = stack;

        AddLog("connecting to pool... authorized", SuccessBrush);
    }

    public void Tick(double t, double dt)
    {
        // Progress grows by 0.35 to 0.65 per second of dt, so a share completes roughly every 1.5
        // to 2.9 seconds. For example, dt = 0.5 with a draw of 0.15 adds 0.5 * 0.5 = 0.25. Any
        // overshoot past 1 is dropped by the reset to 0.
        _progress += dt * (0.35 + _rng.NextDouble() * 0.3);
        if (_progress >= 1)
        {
            _progress = 0;
            _submitted++;
            // About 92 percent of shares pass, since the draw must exceed 0.08.
            bool ok = _rng.NextDouble() > 0.08;
            if (ok)
                _accepted++;
            AddLog(ok ? $"✔ share accepted ({_accepted}/{_submitted})" : $"✘ share rejected ({_accepted}/{_submitted})",
                   ok ? SuccessBrush : ErrorBrush);
        }
        _progressScale.ScaleX = _progress;

        _balanceValue += dt * 0.00042;

        // At most one block is found per call even if t jumped far ahead, and the next one is
        // scheduled 12 to 20 seconds after this t, not after the old target.
        if (t >= _nextBlockTime)
        {
            _blockHeight++;
            _balanceValue += BlockReward;
            AddLog(FormattableString.Invariant($"*** BLOCK #{_blockHeight:N0} FOUND! +{BlockReward} GBC ***"), GoldBrush);
            _flashUntil = t + 0.7;
            _nextBlockTime = t + 12 + _rng.NextDouble() * 8;
        }

        // For 0.7 s after a block the border alternates every 1/12 s. At t = 3.00, (int)36 is
        // even, so it is white; at t = 3.09, (int)37.08 = 37 is odd, so it is gold. The brush is
        // written only when the state changes.
        bool flash = t < _flashUntil && (int)(t * 12) % 2 == 0;
        if (flash != _borderWhite)
        {
            _borderWhite = flash;
            _borderBrush.Color = flash ? Colors.White : Gold;
        }

        // Everything below runs at most once per TextUpdateInterval (one second of t), while
        // progress, balance and the flash above update on every call.
        if (t < _nextTextUpdate)
            return;
        _nextTextUpdate = t + TextUpdateInterval;

        // Stays between 1337 - 120 = 1217 and 1337 + 120 + 40 = 1497.
        double hashrate = 1337 + Math.Sin(t * 0.7) * 120 + _rng.NextDouble() * 40;
        // Invariant formatting keeps the digit separators the same regardless of the current
        // culture, as in the balance and block lines.
        _hashrate.Text = FormattableString.Invariant($"HASH  {hashrate:N2} GH/s");
        _hardware.Text = $"GPU0 {84 + _rng.Next(5)}°C  FAN 100%  PWR {410 + _rng.Next(25)}W";
        _balance.Text = FormattableString.Invariant($"BALANCE  {_balanceValue:F8} GBC");

        // Roughly four in five of the calls that reach this point add a filler nonce line.
        if (_rng.NextDouble() < 0.8)
            AddLog($"nonce 0x{_rng.Next():X8}  hash 0000{RandomHex(12)}", DimBrush);
    }

    private void AddLog(string text, Brush brush)
    {
        var line = Line(text, 10, brush);
        line.Height = LogLineHeight;
        line.TextTrimming = TextTrimming.CharacterEllipsis;
        _log.Children.Add(line);
        // Removing from the front keeps only the newest LogLines entries; since the panel never
        // holds more than five before this add, the loop removes at most one line.
        while (_log.Children.Count > LogLines)
            _log.Children.RemoveAt(0);
    }

    private string RandomHex(int length)
    {
        const string chars = "0123456789abcdef";
        var arr = new char[length];
        for (int i = 0; i < length; i++)
            arr[i] = chars[_rng.Next(chars.Length)];
        return new string(arr);
    }

    private static TextBlock Line(string text, double size, Brush brush, bool bold = false) => new()
    {
        Text = text,
        FontFamily = ConsoleFont,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Foreground = brush
    };

    /// <summary>
    /// Frozen brushes are read-only, which lets the static instances be shared by every panel;
    /// _borderBrush is the one brush that must stay mutable.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
