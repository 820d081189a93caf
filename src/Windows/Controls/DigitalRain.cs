/*
 * Fills a Canvas with falling columns of random glyphs. Start sizes everything from the current
 * ActualWidth and ActualHeight, building one TextBlock per 16-dip column that a repeating
 * translate animation carries from above the top edge to below the bottom. A 90 ms background
 * timer re-rolls one glyph in roughly a quarter of the columns. _columns and _columnBlocks are
 * parallel lists indexed by column, so the timer can edit a glyph array and rewrite its TextBlock.
 * RenderStill is static and shares only the constants, drawing one frozen frame without touching
 * any control.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TERMinator.Windows.Controls;

/// <summary>
/// Matrix "digital rain": columns of katakana/digit glyphs falling at different
/// speeds. Each column is one animated TextBlock showing a fixed run of glyphs
/// (drawn on separate lines) that slides from above the top edge down past the
/// bottom, repeating forever. A slow tick re-rolls a glyph within a few random
/// columns for shimmer.
/// </summary>
public sealed class DigitalRain : Canvas
{
    /// <summary>
    /// Pool of characters every glyph is drawn from, both live and in RenderStill.
    /// </summary>
    private const string Glyphs = "ｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝ0123456789";

    private static readonly Color Green = Color.FromRgb(0x33, 0xFF, 0x33);
    private const double ColumnWidth = 16;
    /// <summary>
    /// Line spacing, used both for laying out glyphs and for computing how far each column travels.
    /// </summary>
    private const double RainLineHeight = 17;

    /// <summary>
    /// Non-null once Start has run, which makes Start a one-time call.
    /// </summary>
    private DispatcherTimer? _mutateTimer;
    /// <summary>
    /// Glyph arrays per column, index-aligned with _columnBlocks.
    /// </summary>
    private readonly List<char[]> _columns = new();
    private readonly List<TextBlock> _columnBlocks = new();
    private readonly Random _rng = new();

    public DigitalRain()
    {
        // Hides the parts of columns that sit above the top or below the bottom during travel.
        ClipToBounds = true;
        // Keeps the rain from taking mouse input meant for elements behind it.
        IsHitTestVisible = false;
    }

    public void Start()
    {
        if (_mutateTimer != null) return;

        // Before layout both sizes are 0 and become 1, giving a single column.
        var width = Math.Max(1, ActualWidth);
        var height = Math.Max(1, ActualHeight);
        // Glyphs per column: height 340 gives 20 lines plus 8, so 28.
        var visibleSpan = (int)(height / RainLineHeight) + 8;

        // Rounded up so a partial column at the right edge is still filled: width 100 gives 7
        // columns.
        var columnCount = (int)Math.Ceiling(width / ColumnWidth);
        for (var col = 0; col < columnCount; col++)
        {
            var glyphs = new char[visibleSpan];
            for (var i = 0; i < visibleSpan; i++) glyphs[i] = RandomGlyph();

            var transform = new TranslateTransform();
            var column = new TextBlock
            {
                Text = string.Join("\n", glyphs),
                FontFamily = new FontFamily("Consolas, MS Gothic"),
                FontSize = 14,
                LineHeight = RainLineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = new SolidColorBrush(Green),
                OpacityMask = new LinearGradientBrush(Colors.Transparent, Colors.White, 90),
                RenderTransform = transform,
                CacheMode = new BitmapCache()
            };
            TextOptions.SetTextHintingMode(column, TextHintingMode.Animated);
            SetLeft(column, col * ColumnWidth);
            Children.Add(column);
            _columns.Add(glyphs);
            _columnBlocks.Add(column);

            // Starts fully above the top (28 glyphs × 17 = 476 dips up) and ends at the bottom
            // edge. Each column gets its own 2.5 to 6.5 s duration and a 0 to 1.5 s start delay.
            var travel = new DoubleAnimation(-visibleSpan * RainLineHeight, height,
                TimeSpan.FromSeconds(2.5 + _rng.NextDouble() * 4))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(_rng.NextDouble() * 1.5)
            };
            transform.BeginAnimation(TranslateTransform.YProperty, travel);
        }

        _mutateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(90)
        };
        _mutateTimer.Tick += (_, _) =>
        {
            if (_columns.Count == 0) return;
            // Mutates a quarter of the columns, at least one: 7 columns gives 1, 20 gives 5.
            for (var i = 0; i < Math.Max(1, _columns.Count / 4); i++)
            {
                var col = _rng.Next(_columns.Count);
                var glyphs = _columns[col];
                glyphs[_rng.Next(glyphs.Length)] = RandomGlyph();
                // The whole column text is rebuilt, since a TextBlock has no per-character update.
                _columnBlocks[col].Text = string.Join("\n", glyphs);
            }
        };
        _mutateTimer.Start();
    }

    public void Stop()
    {
        // Halts only the shimmer. The falling animations keep running, and _mutateTimer stays set.
        _mutateTimer?.Stop();
    }

    /// <summary>
    /// Renders one frame of the rain at the given dip size as a still, frozen bitmap.
    /// Each column's glyph run is drawn as one <see cref="FormattedText"/> into a
    /// <see cref="DrawingVisual"/> under an opacity mask, at three vertical offsets,
    /// and snapshotted with <see cref="System.Windows.Media.Imaging.RenderTargetBitmap"/>.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource RenderStill(double width, double height, double pixelsPerDip)
    {
        // Uses its own Random, independent of any DigitalRain instance.
        var rng = new Random();
        var typeface = new Typeface(new FontFamily("Consolas, MS Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var brush = new System.Windows.Media.SolidColorBrush(Green);
        brush.Freeze();

        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var columnCount = (int)Math.Ceiling(width / ColumnWidth);
            // Upper bound for run length; height 340 gives 20 + 4 = 24.
            var captureHeight = (int)(height / RainLineHeight) + 4;
            for (var col = 0; col < columnCount; col++)
            {
                // Run length from 6 up to captureHeight − 1, with at least 6 glyphs even for tiny
                // heights.
                var glyphCount = rng.Next(6, Math.Max(7, captureHeight));
                // Top edge ranges from a full run above the top (−glyphCount × 17) to half a run's
                // height above the bottom.
                var startY = rng.NextDouble() * (height + glyphCount * RainLineHeight * 0.5) - glyphCount * RainLineHeight;
                var text = new FormattedText(
                    string.Concat(Enumerable.Range(0, glyphCount)
                        .SelectMany(_ => new[] { Glyphs[rng.Next(Glyphs.Length)], '\n' })),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 14, brush, pixelsPerDip)
                {
                    LineHeight = RainLineHeight
                };
                // Draws the same run one full height above and below as well; whatever lands
                // outside 0..height falls outside the bitmap.
                foreach (var offset in new[] { -height, 0, height })
                {
                    // The mask is pushed per draw so the fade applies to each copy on its own.
                    dc.PushOpacityMask(new System.Windows.Media.LinearGradientBrush(Colors.Transparent, Colors.White, 90));
                    dc.DrawText(text, new System.Windows.Point(col * ColumnWidth, startY + offset));
                    dc.Pop();
                }
            }
        }

        // Pixel size scales with pixelsPerDip and is rounded up to at least 1. For example, 800
        // dips at 1.5 gives 1200 pixels at 144 DPI, so drawing in dips maps exactly onto the
        // bitmap.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(width * pixelsPerDip)),
            Math.Max(1, (int)Math.Ceiling(height * pixelsPerDip)),
            96 * pixelsPerDip, 96 * pixelsPerDip, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable so it can be shared freely.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Uses the instance Random, so it serves only Start and the mutate timer.
    /// </summary>
    private char RandomGlyph() => Glyphs[_rng.Next(Glyphs.Length)];
}
