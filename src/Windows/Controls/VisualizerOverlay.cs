/*
 * Draws an audio-reactive effect inside the rectangle passed to Show, reading 16 band levels from
 * the analyzer's CurrentBands on every render. Show stores the rectangle and style, and resets the
 * animation state when the style changes. It also starts a 33 ms DispatcherTimer whose ticks only
 * invalidate the visual. OnRender then sends each frame to one of four renderers. The fire,
 * starfield and scope renderers advance their own state inside each render call, so motion moves
 * forward once per render. Hide stops the timer and clears that state.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.Controls;

/// <summary>
/// 16-band audio visualizer overlay with bars, scope, fire and starfield styles.
/// Repaints itself from its own 33ms animation timer while shown.
/// </summary>
public class VisualizerOverlay : FrameworkElement
{
    // Visual geometry: matches the 16 spectrum analyzer bins
    private const int NumBands = 16;

    // Fire effect constants (64 cols x 32 rows)
    private const int FireW = 64;
    private const int FireH = 32;
    /// <summary>
    /// Subtracted from every propagated heat cell each frame, so flames fade as they rise.
    /// </summary>
    private const float FireCooling = 1.0f;

    // Starfield constants
    private const int NumStars = 80;
    /// <summary>
    /// Star speed when the band group is silent; the group level times StarAudioSpeed is added to
    /// it.
    /// </summary>
    private const float StarBaseSpeed = 0.015f;
    /// <summary>
    /// Also used as the base term of the star size formula in DrawStarfield.
    /// </summary>
    private const float StarAudioSpeed = 0.8f;

    // ---- State ----
    private AudioAnalyzer? _analyzer;
    /// <summary>
    /// Replaced by a new timer on every Show.
    /// </summary>
    private DispatcherTimer? _timer;
    private bool _active;
    /// <summary>
    /// Target rectangle in element coordinates; OnRender draws nothing while its width or height is
    /// zero or negative.
    /// </summary>
    private double _visLeft, _visTop, _visWidth, _visHeight;

    // ---- Shared static brushes/pens ----
    // Background: semi-transparent dark
    private static readonly Brush BgBrush;

    // Bar brushes: 13 discrete segments, green -> yellow -> red
    private static readonly Brush[] BarBrushes;

    // Scope pens: orange, yellow, green, cyan tiers
    private static readonly Pen ScopeBassPen;
    private static readonly Pen ScopeLowMidPen;
    private static readonly Pen ScopeHighMidPen;
    private static readonly Pen ScopeTreblePen;

    // Scope cycle counts per tier
    private static readonly float[][] ScopeCycles =
    {
        new float[] { 1f,  1.5f, 2f,   2.7f },
        new float[] { 3f,  4.2f, 5.5f, 6.8f },
        new float[] { 8f,  10f,  12.5f,15f  },
        new float[] { 17f, 21f,  26f,  32f  }
    };

    /// <summary>
    /// Brushes and pens are frozen so that every instance can share them without change
    /// notifications.
    /// </summary>
    static VisualizerOverlay()
    {
        // Background brush
        BgBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
        BgBrush.Freeze();

        // Scope pens
        ScopeBassPen = new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0x64, 0x1E)), 3.0);
        ScopeBassPen.Freeze();
        ScopeLowMidPen = new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0xDC, 0x32)), 2.5);
        ScopeLowMidPen.Freeze();
        ScopeHighMidPen = new Pen(new SolidColorBrush(Color.FromRgb(0x32, 0xDC, 0x32)), 2.5);
        ScopeHighMidPen.Freeze();
        ScopeTreblePen = new Pen(new SolidColorBrush(Color.FromRgb(0x32, 0xC8, 0xFF)), 2.0);
        ScopeTreblePen.Freeze();

        // Bar brushes: 13 segments from green (f=0) through yellow to red
        BarBrushes = new Brush[13];
        for (int s = 0; s <= 12; s++)
        {
            // Worked colors: s=0 gives (0,255,0) green, s=3 gives (127,227,0), s=6 gives
            // (255,255,0) yellow and s=12 gives (255,0,0) red.
            float f = s / 12f;
            byte r, g;
            if (f < 0.5f)
            {
                float t = f * 2f;
                r = (byte)(255f * t);
                g = (byte)(200f + 55f * (1f - t));
            }
            else
            {
                float t = (f - 0.5f) * 2f;
                r = 255;
                g = (byte)(255f * (1f - t));
            }
            BarBrushes[s] = new SolidColorBrush(Color.FromRgb(r, g, 0));
            BarBrushes[s].Freeze();
        }
    }

    // ---- Style-mode animated state (mutable per-frame) ----
    private string _style = "bars";
    /// <summary>
    /// Fire palette indexed by heat 0..255. Red ramps up by 4 per step until 64, then green rises,
    /// and from 192 blue rises to near white.
    /// </summary>
    private readonly Color[] _firePalette = new Color[256];
    private readonly Brush[] _fireBrushes = new Brush[256];
    /// <summary>
    /// Row-major heat grid, index row*FireW+col, with row 0 at the top. It is not readonly because
    /// ResetEffectState replaces it with a zeroed array.
    /// </summary>
    private float[] _fireHeat = new float[FireW * FireH];
    /// <summary>
    /// Phase per scope tier, accumulated on every render so the waves scroll.
    /// </summary>
    private readonly float[] _scopePhase = new float[4];
    /// <summary>
    /// Stars are mutated and respawned in place, so the array always holds NumStars entries.
    /// </summary>
    private Star[] _stars;
    private static readonly Random Rng = new();

    /// <summary>
    /// X and Y are offsets from the rectangle centre, where ±1 reaches the edge. Z is a depth from
    /// 0 to 1 that grows as the star moves. Band picks a group (lows, mids or highs), not a
    /// spectrum bin.
    /// </summary>
    private class Star
    {
        public float X, Y, Z;
        public float Speed;
        public Color BaseColor;
        public int Band;
    }

    public VisualizerOverlay()
    {
        // The overlay never takes mouse hits, so input reaches the elements underneath.
        IsHitTestVisible = false;

        // 256-color fire palette: black -> red -> yellow -> white
        for (int i = 0; i < 256; i++)
        {
            byte r, g, b;
            if (i < FireW)
            {
                r = (byte)(i * 4);
                g = 0;
                b = 0;
            }
            else if (i < 128)
            {
                r = 255;
                g = (byte)((i - FireW) * 3);
                b = 0;
            }
            else if (i < 192)
            {
                r = 255;
                g = (byte)(192 + (i - 128));
                b = 0;
            }
            else
            {
                r = 255;
                g = 255;
                b = (byte)Math.Min((i - 192) * 4, 255);
            }
            _firePalette[i] = Color.FromRgb(r, g, b);
            _fireBrushes[i] = new SolidColorBrush(_firePalette[i]);
            _fireBrushes[i].Freeze();
        }

        // Initialize starfield with random scattered stars
        _stars = new Star[NumStars];
        // Scattered stars start spread across the field at random depths, so the first frame is
        // not empty.
        for (int i = 0; i < NumStars; i++)
            _stars[i] = CreateStar(scattered: true);
    }

    // ---- Public API ----

    public void SetAnalyzer(AudioAnalyzer? analyzer) => _analyzer = analyzer;

    public void Show(double left, double top, double width, double height, string style = "bars")
    {
        // Style is compared in lower case, and any name other than scope, fire or starfield
        // renders as bars.
        var newStyle = style.ToLowerInvariant();
        // State is reset only on a style change, so calling Show again with the same style, for
        // example to move the rectangle, keeps the animation continuous.
        if (newStyle != _style)
            ResetEffectState();
        _visLeft = left;
        _visTop = top;
        _visWidth = width;
        _visHeight = height;
        _style = newStyle;
        _active = true;
        Visibility = Visibility.Visible;
        StartAnimation();
    }

    public void Hide()
    {
        _active = false;
        Visibility = Visibility.Collapsed;
        // Clearing state on hide means the next Show starts from an empty fire and fresh stars.
        _timer?.Stop();
        ResetEffectState();
    }

    public bool IsActive => _active;

    // ---- Animation timer lifecycle ----

    private void StartAnimation()
    {
        // Stopping the previous timer keeps repeated Show calls from leaving several timers
        // invalidating at once.
        _timer?.Stop();
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _timer.Tick += (_, _) =>
        {
            // Ticks only request a repaint; all animation stepping happens in OnRender.
            if (_active) InvalidateVisual();
        };
        _timer.Start();
    }

    private void ResetEffectState()
    {
        // A fresh array is all zero, which gives a fully dark fire.
        _fireHeat = new float[FireW * FireH];
        for (int i = 0; i < NumStars; i++)
            _stars[i] = CreateStar(scattered: true);
        Array.Clear(_scopePhase, 0, _scopePhase.Length);
    }

    // ---- WPF rendering entry point ----

    protected override void OnRender(DrawingContext dc)
    {
        // The background is also skipped here, so an inactive or empty rectangle leaves nothing on
        // screen.
        if (!_active || _visWidth <= 0 || _visHeight <= 0) return;

        var rect = new Rect(_visLeft, _visTop, _visWidth, _visHeight);

        // Background: semi-transparent dark overlay
        dc.DrawRectangle(BgBrush, null, rect);

        switch (_style)
        {
            case "scope":
                DrawScope(dc);
                break;
            case "fire":
                DrawFire(dc);
                break;
            case "starfield":
                DrawStarfield(dc);
                break;
            default:
                DrawBars(dc);
                break;
        }
    }

    // ---- Bars renderer ----

    private void DrawBars(DrawingContext dc)
    {
        var levels = _analyzer?.CurrentBands;
        // With a missing or short level array, only the background is shown.
        if (levels == null || levels.Length < NumBands) return;

        // Visual parameters
        int bandCount = 12;
        double seg = Math.Max(_visHeight / (bandCount + 2), 2);
        // Worked example at width 480: gap 10 and bulb (480-170)/16 = 19.375. The drawn width is
        // 460, so offsetX leaves one gap on each side.
        double gap = Math.Max(_visWidth / 48, 2);
        double bulbW = Math.Max((_visWidth - gap * 17) / 16, gap);

        // Total visual width from the computed bulb width and gap
        double visWidth = bulbW * 16 + gap * 15;
        double offsetX = _visLeft + (_visWidth - visWidth) / 2;

        double margin = seg;
        double padH = _visHeight - margin * 2;
        // Bars grow upward from one segment-height margin above the rectangle bottom.
        double baseY = _visTop + _visHeight - margin;

        for (int b = 0; b < NumBands; b++)
        {
            double level = Math.Clamp(levels[b], 0f, 1f);
            double litH = level * padH;
            if (litH <= 0) continue;

            double x = offsetX + b * (bulbW + gap);
            // Any non-zero level lights at least one segment. The full height padH/seg is
            // bandCount segments, so a level of 1 lights about 12.
            int litSegs = Math.Max((int)(litH / seg), 1);
            // The empty strip between stacked segments: 15% of a segment, at least 1 px.
            double gapY = Math.Max(seg * 0.15, 1);

            for (int s = 0; s < litSegs; s++)
            {
                double yBottom = baseY - s * seg;
                double yTop = yBottom - seg + gapY;
                // Colour follows the segment's height in the stack, not the band, so every bar
                // runs green at the bottom to red at the top.
                int brushIdx = Math.Clamp(s, 0, bandCount);

                dc.DrawRectangle(BarBrushes[brushIdx], null,
                    new Rect(x, yTop, bulbW, yBottom - yTop));
            }
        }
    }

    // ---- Scope renderer ----

    private void DrawScope(DrawingContext dc)
    {
        var levels = _analyzer?.CurrentBands;
        if (levels == null || levels.Length < NumBands) return;

        // Each lane can swing up to 45% of the height, scaled by the sum of its four weighted
        // sines.
        double amplitude = (_visHeight / 2) * 0.9;

        // Vertical sub-lane offsets as fraction of total height: -15%, -5%, +5%, +15%
        float[] laneOffsets = { -0.15f, -0.05f, 0.05f, 0.15f };

        // Tier pens (bass, low-mid, high-mid, treble)
        Pen[] tierPens = { ScopeBassPen, ScopeLowMidPen, ScopeHighMidPen, ScopeTreblePen };

        // Phase increment multipliers per tier
        float[] tierPhaseSpeed = { 0.08f, 0.12f, 0.18f, 0.25f };

        int pointCount = 128;
        // Dividing by pointCount-1 puts the last of the 128 points on the right edge.
        double step = _visWidth / Math.Max(pointCount - 1, 1);
        float twoPI = MathF.PI * 2;

        for (int tier = 0; tier < 4; tier++)
        {
            // Tier n uses bands 4n..4n+3, each weighting one sine with its own cycle count from
            // ScopeCycles.
            int baseIdx = tier * 4;
            float l0 = levels[baseIdx];
            float l1 = levels[baseIdx + 1];
            float l2 = levels[baseIdx + 2];
            float l3 = levels[baseIdx + 3];

            // Tier average energy for phase speed modulation
            float avgEnergy = (l0 + l1 + l2 + l3) * 0.25f;
            // Louder tiers scroll faster. For tier 0 the phase gains 0.08 rad per frame when
            // silent and 0.28 at an average level of 0.5.
            _scopePhase[tier] += tierPhaseSpeed[tier] + avgEnergy * 0.4f;
            float phase = _scopePhase[tier];

            float[] cycles = ScopeCycles[tier];
            double laneCenterY = _visTop + _visHeight / 2 + laneOffsets[tier] * _visHeight;

            // Build path via StreamGeometry
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // First point at t=0
                float t0 = 0f;
                // The phase multipliers 1, 1.3, 0.7 and 1.6 make the four components drift at
                // different rates, so the wave shape keeps changing.
                float amp0 = l0 * MathF.Sin(t0 * cycles[0] * twoPI + phase)
                           + l1 * MathF.Sin(t0 * cycles[1] * twoPI + phase * 1.3f)
                           + l2 * MathF.Sin(t0 * cycles[2] * twoPI + phase * 0.7f)
                           + l3 * MathF.Sin(t0 * cycles[3] * twoPI + phase * 1.6f);
                ctx.BeginFigure(new Point(_visLeft, laneCenterY - amp0 * amplitude), isFilled: false, isClosed: false);

                // Subsequent points
                for (int i = 1; i < pointCount; i++)
                {
                    // t runs from 0 to 127/128 across the lane and feeds the cycle counts.
                    float t = (float)i / pointCount;
                    double x = _visLeft + i * step;
                    float amp = l0 * MathF.Sin(t * cycles[0] * twoPI + phase)
                              + l1 * MathF.Sin(t * cycles[1] * twoPI + phase * 1.3f)
                              + l2 * MathF.Sin(t * cycles[2] * twoPI + phase * 0.7f)
                              + l3 * MathF.Sin(t * cycles[3] * twoPI + phase * 1.6f);
                    // Subtracting moves positive amplitude upward on screen.
                    ctx.LineTo(new Point(x, laneCenterY - amp * amplitude), isStroked: true, isSmoothJoin: true);
                }
            }
            // Freezing the finished geometry lets WPF render it without tracking changes.
            geo.Freeze();

            // Single stroke pass
            dc.DrawGeometry(null, tierPens[tier], geo);
        }
    }

    // ---- Fire renderer (64x32 heat grid) ----

    private void DrawFire(DrawingContext dc)
    {
        var analyzer = _analyzer;
        // With no analyzer, energy is 0 and only jitter seeds the base, giving a low flicker of up
        // to 40 heat.
        var levels = analyzer?.CurrentBands;

        // Seed the bottom 3 rows with audio energy
        for (int row = FireH - 3; row < FireH; row++)
        {
            // The bottom row can reach 320 before clamping to 255, so levels of about 0.8 and
            // above saturate it; the two rows above peak lower.
            float maxHeat = row == FireH - 1 ? 320f : row == FireH - 2 ? 260f : 200f;
            float maxJitter = row == FireH - 1 ? 40f : 30f;
            for (int col = 0; col < FireW; col++)
            {
                // col*16/64 gives four columns per band, for example column 37 maps to band 9.
                int bandIdx = Math.Clamp(col * NumBands / FireW, 0, 15);
                float energy = levels != null && bandIdx < levels.Length ? levels[bandIdx] : 0f;
                // Uniform jitter in ±maxJitter, so flames flicker even at steady levels.
                float jitter = (float)(Rng.NextDouble() * maxJitter * 2 - maxJitter);
                _fireHeat[row * FireW + col] = Math.Clamp(energy * maxHeat + jitter, 0f, 255f);
            }
        }

        // Propagate upward: average of 4 cells below, minus cooling
        for (int row = 0; row < FireH - 2; row++)
        {
            for (int col = 0; col < FireW; col++)
            {
                // At the edges the neighbour column is clamped to the cell's own column.
                int lCol = Math.Max(col - 1, 0);
                int rCol = Math.Min(col + 1, FireW - 1);
                float below = _fireHeat[(row + 2) * FireW + col];
                float belowL = _fireHeat[(row + 2) * FireW + lCol];
                float belowR = _fireHeat[(row + 2) * FireW + rCol];
                float below2 = _fireHeat[(row + 1) * FireW + col];
                // Example: cells of 200, 180, 220 two rows down and 100 one row down average to
                // 175, which becomes 174 after cooling.
                _fireHeat[row * FireW + col] = Math.Max((below + belowL + belowR + below2) / 4f - FireCooling, 0f);
            }
        }

        // Render 64x32 grid of colored cells
        double cellWidth = _visWidth / FireW;
        double cellHeight = _visHeight / FireH;

        for (int row = 0; row < FireH; row++)
        {
            for (int col = 0; col < FireW; col++)
            {
                int heat = Math.Clamp((int)_fireHeat[row * FireW + col], 0, 255);
                // Cells with heat of 2 or less are left undrawn so the dark background shows
                // through.
                if (heat <= 2) continue; // skip near-black cells
                double x = _visLeft + col * cellWidth;
                double y = _visTop + row * cellHeight;
                dc.DrawRectangle(_fireBrushes[heat], null,
                    new Rect(x, y, cellWidth + 0.5, cellHeight + 0.5));
            }
        }
    }

    // ---- Starfield renderer (80 stars) ----

    private void DrawStarfield(DrawingContext dc)
    {
        var bands = _analyzer?.CurrentBands;

        // Compute 3 group energy levels (lows, mids, highs)
        float[] groupLevels = new float[3];
        // Without a full 16-band array, all three group levels stay 0 and the stars drift at base
        // speed and dim.
        if (bands != null && bands.Length >= NumBands)
        {
            groupLevels[0] = (bands[0] + bands[1] + bands[2] + bands[3]) / 4f;
            float midSum = 0;
            for (int i = 4; i <= 11; i++) midSum += bands[i];
            groupLevels[1] = midSum / 8f;
            groupLevels[2] = (bands[12] + bands[13] + bands[14] + bands[15]) / 4f;
        }

        double centerX = _visLeft + _visWidth / 2;
        double centerY = _visTop + _visHeight / 2;
        double halfW = _visWidth / 2;
        double halfH = _visHeight / 2;

        for (int i = 0; i < NumStars; i++)
        {
            var star = _stars[i];
            int groupIdx = star.Band;
            float amplitude = groupLevels[groupIdx];
            // Example: a group level of 0.5 gives 0.015 + 0.4 = 0.415.
            float speed = StarBaseSpeed + amplitude * StarAudioSpeed;

            // Radial movement from origin
            float len = MathF.Max(MathF.Sqrt(star.X * star.X + star.Y * star.Y), 0.001f);
            float dirX = star.X / len;
            float dirY = star.Y / len;
            float delta = speed * star.Speed * 0.01f;

            // The term proportional to X and Y makes stars speed up as they move away from the
            // centre. At X=0.1 with speed 0.015 and Speed 1, X gains 0.0015 plus a 0.00015 step.
            star.X += dirX * delta + star.X * speed * star.Speed;
            star.Y += dirY * delta + star.Y * speed * star.Speed;
            // Depth rises with travel and stops at 1; it drives size, brightness and trail length.
            star.Z = MathF.Min(star.Z + speed * star.Speed * 0.5f, 1.0f);

            // Respawn if star left the visible area
            double sx = centerX + star.X * halfW;
            double sy = centerY + star.Y * halfH;
            // Stars are respawned once they are 5 px beyond the rectangle.
            if (sx < _visLeft - 5 || sx > _visLeft + _visWidth + 5 ||
                sy < _visTop - 5 || sy > _visTop + _visHeight + 5)
            {
                RespawnStar(star);
            }

            // Example: Z=1 gives 1.0 px when silent and 4.0 px at a group level of 1.
            float size = (StarAudioSpeed + star.Z * 1.2f) * (0.5f + amplitude * 1.5f);
            // Brightness ranges from 0.175 for a new star in silence to 1 for a full-depth star at
            // full level.
            float brightness = (0.35f + amplitude * 0.65f) * (0.5f + star.Z * 0.5f);
            var color = Color.FromRgb(
                (byte)Math.Clamp((int)(star.BaseColor.R * brightness), 0, 255),
                (byte)Math.Clamp((int)(star.BaseColor.G * brightness), 0, 255),
                (byte)Math.Clamp((int)(star.BaseColor.B * brightness), 0, 255)
            );

            // Star trail: gradient line from behind the star to its position
            double dx = sx - centerX;
            double dy = sy - centerY;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            // Near the centre the outward direction is undefined, so no trail is drawn.
            if (dist > 1.0)
            {
                double nx = dx / dist;
                double ny = dy / dist;
                // Trail length in pixels; Z=0.5 at level 0.25 gives 12 × 1.5 = 18 px.
                double trailStrength = (4f + star.Z * 16f) * (0.5 + amplitude * 4f);
                double offX = sx - nx * trailStrength;
                double offY = sy - ny * trailStrength;

                // The tail fades from alpha 60 to full colour at the star; Absolute mapping places
                // these endpoints in drawing coordinates.
                var gradient = new LinearGradientBrush(
                    Color.FromArgb(60, color.R, color.G, color.B),
                    color,
                    new Point(offX, offY),
                    new Point(sx, sy)
                )
                {
                    MappingMode = BrushMappingMode.Absolute
                };
                var trailPen = new Pen(gradient, Math.Max((double)size * 0.5, 1.5));
                dc.DrawLine(trailPen, new Point(offX, offY), new Point(sx, sy));
            }

            // Draw star as square dot
            var starBrush = new SolidColorBrush(color);
            dc.DrawRectangle(starBrush, null,
                new Rect(sx - size / 2, sy - size / 2, size, size));
        }
    }

    // ---- Starfield helpers ----

    private Star CreateStar(bool scattered = false)
    {
        float theta = (float)(Rng.NextDouble() * Math.PI * 2);
        // Scattered stars start at radius 0.05 to 0.8; other stars start at 0.02, just off the
        // centre.
        float r = scattered ? 0.05f + (float)Rng.NextDouble() * 0.75f : 0.02f;

        // Distribute colors by band (0..2)
        int band = Rng.Next(3);
        Color baseColor;
        switch (band)
        {
            case 0:
                // Warm orange (Lows)
                baseColor = Color.FromRgb(255, (byte)(80 + Rng.Next(80)), (byte)(20 + Rng.Next(40)));
                break;
            case 1:
                // Green (Mids)
                baseColor = Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(200 + Rng.Next(55)), (byte)(50 + Rng.Next(50)));
                break;
            default:
                // Cool blue (Highs)
                baseColor = Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(180 + Rng.Next(75)), (byte)255);
                break;
        }

        return new Star
        {
            X = MathF.Cos(theta) * r,
            Y = MathF.Sin(theta) * r,
            Z = scattered ? (float)Rng.NextDouble() : 0.0f,
            Speed = 0.3f + (float)Rng.NextDouble() * 0.7f,
            BaseColor = baseColor,
            Band = band
        };
    }

    /// <summary>
    /// Reuses the Star object, giving it the same values as an unscattered CreateStar: near the
    /// centre, depth 0, and new speed, group and colour.
    /// </summary>
    private void RespawnStar(Star star)
    {
        float theta = (float)(Rng.NextDouble() * Math.PI * 2);
        float r = 0.02f;
        star.X = MathF.Cos(theta) * r;
        star.Y = MathF.Sin(theta) * r;
        star.Z = 0.0f;
        star.Speed = 0.3f + (float)Rng.NextDouble() * 0.7f;
        star.Band = Rng.Next(3);
        star.BaseColor = star.Band switch
        {
            0 => Color.FromRgb(255, (byte)(80 + Rng.Next(80)), (byte)(20 + Rng.Next(40))),
            1 => Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(200 + Rng.Next(55)), (byte)(50 + Rng.Next(50))),
            _ => Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(180 + Rng.Next(75)), (byte)255)
        };
    }
}
