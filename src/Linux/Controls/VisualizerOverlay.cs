/*
 * Draws an audio visualizer over a rectangle of its parent: a translucent black backdrop, then one
 * of four effects picked by a style string and fed from the analyzer's band array. Show stores the
 * rectangle and style and starts a timer whose ticks only invalidate the control. All effect state
 * (the fire heat grid, scope phases and star positions) advances inside Render, so it moves once
 * per drawn frame. Changing style or hiding resets that state. Bars and scope draw nothing without
 * at least 16 bands, while fire and starfield keep animating with zero audio energy.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Renders audio visualizations on top of the terminal canvas.
/// Four styles: bars (frequency bars), scope (oscilloscope),
/// fire (flames), starfield (parallax warp field).
/// </summary>
public class VisualizerOverlay : Control
{
    /// <summary>
    /// Bars draws one column per band, scope reads the bands as four groups of four, starfield as
    /// 0-3, 4-11 and 12-15, and fire spreads its 64 columns over them.
    /// </summary>
    private const int NumBands = 16;
    private const int FireW = 64;
    private const int FireH = 32;
    private const float FireCooling = 1.0f;       // heat lost per row step
    private const int NumStars = 80;
    private const float StarBaseSpeed = 0.015f;   // base star movement per tick (monitor-independent)
    private const float StarAudioSpeed = 0.8f;    // extra movement per unit of audio energy

    /// <summary>
    /// Stays null until SetAnalyzer is called; every draw method treats a null analyzer the same as
    /// missing band data.
    /// </summary>
    private AudioAnalyzer? _analyzer;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Gates both Render and the timer's invalidation, so a tick that arrives after Hide draws
    /// nothing.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Show stores this lowercased, and Render falls back to bars for any unknown value.
    /// </summary>
    private string _style = "bars";

    // Visualizer area
    private double _visLeft;
    private double _visTop;
    private double _visWidth;
    private double _visHeight;

    // ---- Fire state ----
    private readonly Color[] _firePalette = new Color[256];
    private readonly IBrush[] _fireBrushes = new IBrush[256];
    /// <summary>
    /// Row-major heat grid indexed y * FireW + x, with row 0 at the top; values stay within 0..255
    /// so they index the palette directly.
    /// </summary>
    private float[] _fireHeat = new float[FireW * FireH];

    // ---- Scope state ----
    private static readonly float[][] ScopeCycles =
    {
        new[] { 1.0f, 1.5f, 2.0f, 2.7f },
        new[] { 3.0f, 4.2f, 5.5f, 6.8f },
        new[] { 8.0f, 10.0f, 12.5f, 15.0f },
        new[] { 17.0f, 21.0f, 26.0f, 32.0f },
    };
    /// <summary>
    /// One phase per scope wave, accumulated every frame and zeroed by ResetEffectState;
    /// ScopeCycles gives how many sine cycles each of a wave's four bands spans across the width.
    /// </summary>
    private readonly float[] _scopePhase = new float[4];

    // ---- Starfield state ----
    private class Star
    {
        public float X, Y;          // Position (-1..1 normalized, center = 0,0)
        public float Z;             // Depth (0=center, 1=edge)
        public float Speed;         // Per-star speed multiplier
        public Color BaseColor;
        public int Band;            // Audio band (0=bass, 1=mid, 2=high)
    }
    /// <summary>
    /// Stars are mutated in place by DrawStarfield and RespawnStar; only construction and
    /// ResetEffectState replace them.
    /// </summary>
    private Star[] _stars;
    private static readonly Random Rng = new();

    // Shared brushes
    private static readonly IBrush BgBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
    /// <summary>
    /// Thirteen brushes, one per segment height, built in the static constructor.
    /// </summary>
    private static readonly IBrush[] BarBrushes;
    private static readonly IPen ScopeBassPen = new Pen(new SolidColorBrush(Color.FromRgb(255, 100, 30)), 3);
    private static readonly IPen ScopeLowMidPen = new Pen(new SolidColorBrush(Color.FromRgb(255, 220, 50)), 2.5);
    private static readonly IPen ScopeHighMidPen = new Pen(new SolidColorBrush(Color.FromRgb(50, 220, 50)), 2.5);
    private static readonly IPen ScopeTreblePen = new Pen(new SolidColorBrush(Color.FromRgb(50, 200, 255)), 2);

    /// <summary>
    /// Builds the bar ramp: i = 0 gives pure green (0,255,0), i = 6 lands exactly on t = 0.5 and
    /// takes the else branch as yellow (255,255,0), and i = 12 gives red (255,0,0).
    /// </summary>
    static VisualizerOverlay()
    {
        BarBrushes = new IBrush[13];
        for (int i = 0; i <= 12; i++)
        {
            float t = i / 12f;
            byte r, g;
            if (t < 0.5f) { r = (byte)(255 * t * 2); g = (byte)(200 + 55 * (1 - t * 2)); }
            else { r = 255; g = (byte)(255 * (1 - (t - 0.5f) * 2)); }
            BarBrushes[i] = new SolidColorBrush(Color.FromRgb(r, g, 0));
        }
    }

    /// <summary>Set the audio analyzer to read band data from.</summary>
    public void SetAnalyzer(AudioAnalyzer analyzer) => _analyzer = analyzer;

    /// <summary>
    /// Not hit-testable, so pointer input passes through to the control underneath. The 256 palette
    /// brushes are created once here and reused for every fire cell.
    /// </summary>
    public VisualizerOverlay()
    {
        IsHitTestVisible = false;

        // Initialize fire palette
        for (int i = 0; i < 256; i++)
        {
            byte r, g, b;
            // Ramp: 0..63 goes black to red, 64..127 raises green to 189 (orange), 128..191 raises
            // green 192..255 (yellow), and 192..255 adds blue toward white.
            if (i < 64)
            {
                r = (byte)(i * 4); g = 0; b = 0;                                        // Red
            }
            else if (i < 128)
            {
                r = 255; g = (byte)((i - 64) * 3); b = 0;                               // Orange
            }
            else if (i < 192)
            {
                r = 255; g = (byte)(192 + (i - 128)); b = 0;                            // Yellow
            }
            else
            {
                r = 255; g = 255; b = (byte)Math.Min((i - 192) * 4, 255);               // White
            }
            _firePalette[i] = Color.FromRgb(r, g, b);
            _fireBrushes[i] = new SolidColorBrush(_firePalette[i]);
        }

        // Initialize starfield
        _stars = new Star[NumStars];
        // Scattered stars start spread over the radius with random depth, so the first frame is
        // not a burst from the centre.
        for (int i = 0; i < NumStars; i++)
            _stars[i] = CreateStar(scattered: true);
    }

    /// <summary>Show the visualizer overlay at the specified area.</summary>
    public void Show(double left, double top, double width, double height, string style = "bars")
    {
        var normalized = style.ToLowerInvariant();
        // Only a style change resets the effect, so calling Show again with the same style just
        // moves the area and the animation carries on.
        if (normalized != _style)
            ResetEffectState();

        _visLeft = left; _visTop = top; _visWidth = width; _visHeight = height;
        _style = normalized;
        _active = true;
        IsVisible = true;
        // StartAnimation stops any running timer first, so repeated Show calls do not stack
        // timers.
        StartAnimation();
    }

    /// <summary>Hide the visualizer overlay and stop animation.</summary>
    public void Hide()
    {
        _active = false;
        IsVisible = false;
        _timer?.Stop();
        // Resetting here means the next Show starts every effect fresh, even with an unchanged
        // style.
        ResetEffectState();
    }

    /// <summary>True when the visualizer overlay is visible and animating.</summary>
    public bool IsActive => _active;

    private void StartAnimation()
    {
        _timer?.Stop();
        // 33 ms gives roughly 30 frames per second; the tick only requests a redraw.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => { if (_active) InvalidateVisual(); };
        _timer.Start();
    }

    private void ResetEffectState()
    {
        _fireHeat = new float[FireW * FireH];
        for (var i = 0; i < NumStars; i++)
            _stars[i] = CreateStar(scattered: true);
        Array.Clear(_scopePhase);
    }

    // -------------------------------------------------------------------
    // Rendering dispatcher
    // -------------------------------------------------------------------

    public override void Render(DrawingContext dc)
    {
        // An empty area draws nothing, not even the backdrop, and effect state does not advance.
        if (!_active || _visWidth <= 0 || _visHeight <= 0) return;

        dc.DrawRectangle(BgBrush, null,
            new Rect(_visLeft, _visTop, _visWidth, _visHeight));

        switch (_style)
        {
            case "bars": DrawBars(dc); break;
            case "scope": DrawScope(dc); break;
            case "fire": DrawFire(dc); break;
            case "starfield": DrawStarfield(dc); break;
            default: DrawBars(dc); break;
        }
    }

    // -------------------------------------------------------------------
    // Bars
    // -------------------------------------------------------------------

    private void DrawBars(DrawingContext dc)
    {
        float[]? bands = _analyzer?.CurrentBands;
        if (bands == null || bands.Length < NumBands) return;

        int numSegs = 12;
        // Layout trace for a 480 x 140 area: totalH = 10, barGap = 10, barW = (480 - 170) / 16 =
        // 19.375, totalW = 460, so bars start 10 in from the left. innerH = 120 and baseY sits one
        // segment above the bottom edge.
        double totalH = Math.Max(_visHeight / (numSegs + 2), 2);
        double barGap = Math.Max(_visWidth / 48, 2);
        // Seventeen gaps are budgeted but totalW uses fifteen, and the leftover is split as equal
        // side margins by barLeft.
        double barW = Math.Max((_visWidth - barGap * 17) / 16, barGap);
        double totalW = barW * 16 + barGap * 15;
        double barLeft = _visLeft + (_visWidth - totalW) / 2;
        double segH = totalH;
        double innerH = _visHeight - segH * 2;
        double baseY = _visTop + _visHeight - segH;

        for (int b = 0; b < NumBands; b++)
        {
            double mag = Math.Clamp(bands[b], 0f, 1f) * innerH;
            // Continuing the trace, a band level of 0.5 gives mag = 60 and lit = 6 segments. Any
            // positive level lights at least one segment.
            if (mag <= 0) continue;

            double x = barLeft + b * (barW + barGap);
            int lit = Math.Max((int)(mag / totalH), 1);
            double segGap = Math.Max(totalH * 0.15, 1);

            for (int s = 0; s < lit; s++)
            {
                // With y growing downward, topY is the segment's lower edge on screen and botY its
                // upper edge; segGap is cut from the top of each segment.
                double topY = baseY - s * totalH;
                double botY = topY - totalH + segGap;
                // The clamp keeps stacks taller than thirteen segments on the last (red) brush,
                // which can happen when totalH is held at its 2-pixel minimum.
                int colorIdx = Math.Clamp(s, 0, 12);
                dc.DrawRectangle(BarBrushes[colorIdx], null,
                    new Rect(x, botY, barW, topY - botY));
            }
        }
    }

    // -------------------------------------------------------------------
    // Oscilloscope — 4 independent phase-offset sine waves
    // -------------------------------------------------------------------

    private void DrawScope(DrawingContext dc)
    {
        float[]? bands = _analyzer?.CurrentBands;
        if (bands == null || bands.Length < NumBands) return;

        // Each wave value is a sum of four sines weighted by band levels in 0..1, so with all four
        // levels at 1 it can reach four times amp.
        double amp = _visHeight / 2 * 0.9;
        // Vertical offset of each wave's centre line as a fraction of the area height, spreading
        // the four waves from -15% to +15%.
        float[] vg = { -0.15f, -0.05f, 0.05f, 0.15f };
        var bgPens = new IPen[] { ScopeBassPen, ScopeLowMidPen, ScopeHighMidPen, ScopeTreblePen };
        float[] baseSpeed = { 0.08f, 0.12f, 0.18f, 0.25f };
        const int numPts = 128;
        double stepW = _visWidth / Math.Max(numPts - 1, 1);
        const float TWO_PI = (float)(Math.PI * 2.0);

        for (int gi = 0; gi < 4; gi++)
        {
            // Wave gi reads bands gi*4 to gi*4+3, so wave 0 is bands 0-3 with the bass pen and
            // wave 3 is bands 12-15 with the treble pen.
            int band = gi * 4;
            float b0 = bands[band + 0], b1 = bands[band + 1];
            float b2 = bands[band + 2], b3 = bands[band + 3];
            float level = (b0 + b1 + b2 + b3) / 4f;
            // Phase grows by the base speed plus up to 0.4 with audio; e.g. wave 0 at level 0.5
            // advances 0.08 + 0.2 = 0.28 rad per frame.
            _scopePhase[gi] += baseSpeed[gi] + level * 0.4f;
            float phase = _scopePhase[gi];
            float[] cy = ScopeCycles[gi];
            var center = _visTop + _visHeight / 2 + vg[gi] * _visHeight;

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // Start point
                float t0 = 0;
                // Each band's sine has its own cycle count and a phase multiplier (1, 1.3, 0.7,
                // 1.6), so the four components drift against each other.
                float v0 = b0 * MathF.Sin(t0 * cy[0] * TWO_PI + phase)
                         + b1 * MathF.Sin(t0 * cy[1] * TWO_PI + phase * 1.3f)
                         + b2 * MathF.Sin(t0 * cy[2] * TWO_PI + phase * 0.7f)
                         + b3 * MathF.Sin(t0 * cy[3] * TWO_PI + phase * 1.6f);
                ctx.BeginFigure(new Point(_visLeft, center - v0 * amp), false);
                for (int j = 1; j < numPts; j++)
                {
                    // t runs from 0 to 127/128, while x spans the full width through stepW = width
                    // / 127.
                    float t = (float)j / numPts;
                    double x = _visLeft + j * stepW;
                    float v = b0 * MathF.Sin(t * cy[0] * TWO_PI + phase)
                            + b1 * MathF.Sin(t * cy[1] * TWO_PI + phase * 1.3f)
                            + b2 * MathF.Sin(t * cy[2] * TWO_PI + phase * 0.7f)
                            + b3 * MathF.Sin(t * cy[3] * TWO_PI + phase * 1.6f);
                    ctx.LineTo(new Point(x, center - v * amp));
                }
            }
            // Stroke only; the geometry is never filled.
            dc.DrawGeometry(null, bgPens[gi], geo);
        }
    }

    // -------------------------------------------------------------------
    // Fire (cooling + palette)
    // -------------------------------------------------------------------

    private void DrawFire(DrawingContext dc)
    {
        // Without bands, mag is 0 and the seed rows hold only noise, so the fire keeps flickering.
        float[]? bands = _analyzer?.CurrentBands;

        // Re-randomize bottom 3 rows with audio-reactive fire intensity
        for (int y = FireH - 3; y < FireH; y++)
        {
            // Seed heat is mag times 320, 260 or 200 (bottom to upper seed row) plus ±40 or ±30
            // noise, clamped to 0..255; e.g. mag 0.5 on the bottom row gives 160 ± 40.
            float maxH = y == FireH - 1 ? 320f : (y == FireH - 2 ? 260f : 200f);
            float noiseAmp = y == FireH - 1 ? 40f : 30f;
            for (int x = 0; x < FireW; x++)
            {
                // x * 16 / 64 puts four fire columns on each band: x = 0..3 read band 0 and x =
                // 60..63 read band 15.
                int bandIdx = Math.Clamp(x * NumBands / FireW, 0, 15);
                float mag = bands != null && bandIdx < bands.Length ? bands[bandIdx] : 0f;
                float noise = (float)(Rng.NextDouble() * noiseAmp * 2 - noiseAmp);
                _fireHeat[y * FireW + x] = Math.Clamp(mag * maxH + noise, 0f, 255f);
            }
        }

        // Cooling pass
        for (int y = 0; y < FireH - 2; y++)
        {
            for (int x = 0; x < FireW; x++)
            {
                // Each cell averages the three cells two rows below (neighbours clamped at the
                // edges) and the one directly below, then subtracts FireCooling. Rows are
                // processed top down, so rows y+1 and y+2 still hold last frame's values and heat
                // climbs about one row per frame. Four neighbours at 200 give 199.
                int lx = Math.Max(x - 1, 0), rx = Math.Min(x + 1, FireW - 1);
                float below = _fireHeat[(y + 2) * FireW + x];
                float bl = _fireHeat[(y + 2) * FireW + lx];
                float br = _fireHeat[(y + 2) * FireW + rx];
                float bb = _fireHeat[(y + 1) * FireW + x];
                float avg = (below + bl + br + bb) / 4f;
                // The upper seed row (FireH - 3) is overwritten here by its average, so only the
                // bottom two rows keep raw seed values when drawn.
                _fireHeat[y * FireW + x] = Math.Max(avg - FireCooling, 0f);
            }
        }

        // Draw fire heatmap
        double cellW = _visWidth / FireW;
        double cellH = _visHeight / FireH;

        for (int y = 0; y < FireH; y++)
            for (int x = 0; x < FireW; x++)
            {
                int colorIdx = Math.Clamp((int)_fireHeat[y * FireW + x], 0, 255);
                // Cells with heat of 2 or less are skipped and leave the backdrop showing.
                if (colorIdx <= 2) continue;
                double px = _visLeft + x * cellW;
                double py = _visTop + y * cellH;
                // The extra half pixel overlaps neighbouring cells, covering seams from fractional
                // cell sizes.
                dc.DrawRectangle(_fireBrushes[colorIdx], null,
                    new Rect(px, py, cellW + 0.5, cellH + 0.5));
            }
    }

    // -------------------------------------------------------------------
    // Starfield (radial parallax warp)
    // -------------------------------------------------------------------

    private void DrawStarfield(DrawingContext dc)
    {
        float[]? bands = _analyzer?.CurrentBands;

        // Extract audio energy per band group
        float[] bandEnergy = new float[3];
        // With fewer than 16 bands the energies stay zero, and stars move at base speed only.
        if (bands != null && bands.Length >= NumBands)
        {
            bandEnergy[0] = (bands[0] + bands[1] + bands[2] + bands[3]) / 4f;
            float mid = 0;
            for (int i = 4; i <= 11; i++) mid += bands[i];
            bandEnergy[1] = mid / 8f;
            bandEnergy[2] = (bands[12] + bands[13] + bands[14] + bands[15]) / 4f;
        }

        double cx = _visLeft + _visWidth / 2;
        double cy = _visTop + _visHeight / 2;
        // Star coordinates in -1..1 map onto the area through these half extents, so a wide area
        // stretches the field horizontally.
        double sw = _visWidth / 2, sh = _visHeight / 2; // screen-space half extents

        for (int i = 0; i < NumStars; i++)
        {
            Star s = _stars[i];
            float e = bandEnergy[s.Band];

            // Star moves outward from center along radial direction
            float radSpeed = StarBaseSpeed + e * StarAudioSpeed; // monitor-independent base + audio
            // The 0.001 floor avoids dividing by zero for a star at the origin.
            float dist = MathF.Max(MathF.Sqrt(s.X * s.X + s.Y * s.Y), 0.001f);
            float dirX = s.X / dist;
            float dirY = s.Y / dist;

            // Position update: outward move grows with distance from center, creates parallax
            float t = radSpeed * s.Speed * 0.01f; // scale factor keeps movement subtle
            // The second term is proportional to position, so speed grows with distance. E.g. X =
            // 0.5, Y = 0, radSpeed 0.015, Speed 1 gives 0.00015 + 0.0075 ≈ 0.0077 per frame.
            s.X += dirX * t + s.X * radSpeed * s.Speed;
            s.Y += dirY * t + s.Y * radSpeed * s.Speed;

            // Depth tracks distance from center
            s.Z = MathF.Min(s.Z + radSpeed * s.Speed * 0.5f, 1f);

            // Respawn if off-screen
            double screenX = cx + s.X * sw;
            double screenY = cy + s.Y * sh;
            // The 5-pixel margin lets a star leave the area fully before it respawns. The position
            // computed above is still the one drawn this frame, and the new near-centre position
            // shows from the next frame.
            if (screenX < _visLeft - 5 || screenX > _visLeft + _visWidth + 5 ||
                screenY < _visTop - 5 || screenY > _visTop + _visHeight + 5)
            {
                RespawnStar(s);
            }

            // Visual properties
            float starSpeed = (StarAudioSpeed + s.Z * 1.2f) * (0.5f + e * 1.5f); // visual streak
            // Ranges from 0.175 (quiet, new star) to 1.0 (loud, full depth); it dims the RGB
            // channels rather than setting alpha.
            float alpha = (0.35f + e * 0.65f) * (0.5f + s.Z * 0.5f);

            var col = Color.FromRgb(
                (byte)Math.Clamp(s.BaseColor.R * alpha, 0, 255),
                (byte)Math.Clamp(s.BaseColor.G * alpha, 0, 255),
                (byte)Math.Clamp(s.BaseColor.B * alpha, 0, 255));

            double dx = screenX - cx, dy = screenY - cy;
            double len = Math.Sqrt(dx * dx + dy * dy);

            // Gradient trail
            if (len > 1)
            {
                double ddx = dx / len, ddy = dy / len;
                // Tail length ranges from 2 px at Z = 0 with silence up to 20 * 4.5 = 90 px at
                // full depth and full energy.
                double tailLen = (4 + s.Z * 16) * (0.5 + e * 4);
                double tailX = screenX - ddx * tailLen, tailY = screenY - ddy * tailLen;
                var tail = Color.FromArgb(60, col.R, col.G, col.B);
                // The gradient uses absolute coordinates, running from a faint tail (alpha 60) to
                // the full colour at the star.
                var gb = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(tailX, tailY, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(screenX, screenY, RelativeUnit.Absolute)
                };
                gb.GradientStops.Add(new GradientStop(tail, 0));
                gb.GradientStops.Add(new GradientStop(col, 1));
                double lw = Math.Max(starSpeed * 0.5, 1.5);
                dc.DrawLine(new Pen(gb, lw), new Point(tailX, tailY), new Point(screenX, screenY));
            }

            // Star dot
            var sb = new SolidColorBrush(col);
            double dotSz = starSpeed;
            dc.DrawRectangle(sb, null,
                new Rect(screenX - dotSz / 2, screenY - dotSz / 2, dotSz, dotSz));
        }
    }

    private Star CreateStar(bool scattered = false)
    {
        float angle = (float)(Rng.NextDouble() * Math.PI * 2);
        // Scattered: spawn across whole radius; else: spawn near center
        float dist = scattered ? 0.05f + (float)Rng.NextDouble() * 0.75f : 0.02f;

        float x = MathF.Cos(angle) * dist, y = MathF.Sin(angle) * dist;
        float speed = 0.3f + (float)Rng.NextDouble() * 0.7f;

        // 3 bands: bass (warm red), mid (green), high (blue/cool)
        int band = Rng.Next(3);
        Color c;
        switch (band)
        {
            case 0: c = Color.FromRgb(255, (byte)(80 + Rng.Next(80)), (byte)(20 + Rng.Next(40))); break;    // warm red
            case 1: c = Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(200 + Rng.Next(55)), (byte)(50 + Rng.Next(50))); break; // green
            default: c = Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(180 + Rng.Next(75)), (byte)(255)); break; // cool blue-white
        }

        return new Star { X = x, Y = y, Z = scattered ? (float)Rng.NextDouble() : 0f,
                          Speed = speed, BaseColor = c, Band = band };
    }

    /// <summary>
    /// Resets a star in place with the same values CreateStar gives when not scattered (radius
    /// 0.02, depth 0, same speed and colour ranges), so the two must change together.
    /// </summary>
    private void RespawnStar(Star s)
    {
        float a = (float)(Rng.NextDouble() * Math.PI * 2);
        s.X = MathF.Cos(a) * 0.02f; s.Y = MathF.Sin(a) * 0.02f;
        s.Z = 0f;
        s.Speed = 0.3f + (float)Rng.NextDouble() * 0.7f;
        s.Band = Rng.Next(3);
        switch (s.Band)
        {
            case 0: s.BaseColor = Color.FromRgb(255, (byte)(80 + Rng.Next(80)), (byte)(20 + Rng.Next(40))); break;
            case 1: s.BaseColor = Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(200 + Rng.Next(55)), (byte)(50 + Rng.Next(50))); break;
            default: s.BaseColor = Color.FromRgb((byte)(50 + Rng.Next(50)), (byte)(180 + Rng.Next(75)), 255); break;
        }
    }
}
