/*
 * Renders an animated intro strip: a black backdrop with parallax stars and drifting planets, a
 * bouncing luma-keyed logo, a spinning image card projected in perspective, a small self-playing
 * shooter, a sine-wave text scroller mirrored into a water band, and three hue-cycling lines.
 * Every animation reads one Stopwatch, which is started and stopped as the control enters or
 * leaves the visual tree. A 16 ms render-priority timer advances the shooter simulation with that
 * time and then requests a redraw. Render draws the layers back to front from that state, filling
 * glyph, brush and bitmap caches the first time each is needed. The shooter's entity lists change
 * only inside UpdateShooter, while DrawShooter runs twice per frame, once normally and once under
 * the mirror transform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Demo-style intro control: a sine text scroller with a water reflection over
/// a star field, drifting planets, a bouncing logo, a spinning 3D splash card,
/// a self-playing shooter and rainbow lines. Driven by a ~60 Hz timer.
/// </summary>
public sealed class CracktroScroller : Control
{
    /// <summary>
    /// With the wrap in Render, a 3000 px text on an 800 px control repeats every (3000 + 800) /
    /// 140 ≈ 27 s.
    /// </summary>
    private const double ScrollSpeed = 140;       // px/s
    private const double ScrollerFontSize = 32;
    /// <summary>
    /// Peak offset of the glyph sine wave, so letters rise and fall 20 px around ScrollerCenterY.
    /// </summary>
    private const double WaveAmplitude = 20;
    private const double ScrollerCenterY = 128;
    /// <summary>
    /// Render mirrors the shooter and the text about this line, and the water band fills from here
    /// to the bottom edge.
    /// </summary>
    private const double WaterY = 178;           // reflection line
    private const double LogoWidth = 290;        // drawn width of header_logo.png
    /// <summary>
    /// DrawSplashCard's corner table uses half of each size, 44 and 55.
    /// </summary>
    private const double SplashWidth = 88;       // splash_screen.png card size
    private const double SplashHeight = 110;
    /// <summary>
    /// Horizontal field of view in degrees; DrawSplashCard turns half of it into a focal length
    /// based on the control width.
    /// </summary>
    private const double CameraFieldOfView = 45;
    /// <summary>
    /// The first fly-by starts at t = 9 and repeats every 17 s. Each cycle spends 3.2 s flying
    /// away, 0.8 s hidden and 2.6 s returning, so it ends 6.6 s in. FlyByGone is also used as the
    /// planet opacity and in the splash scale range.
    /// </summary>
    private const double FlyByFirst = 9;   // first card flyover (seconds)
    private const double FlyByEvery = 17;  // then once per cycle
    private const double FlyByDuration = 3.2;
    private const double FlyByGone = 0.8;  // card stays hidden (seconds)
    private const double FlyByReturn = 2.6;
    /// <summary>
    /// A font fallback list; the bold typeface built from it is shared by the scroller glyphs and
    /// the popup text.
    /// </summary>
    private static readonly FontFamily MonoFont =
        new("JetBrains Mono, DejaVu Sans Mono, monospace");
    private static readonly Typeface ScrollerTypeface =
        new(MonoFont, FontStyle.Normal, FontWeight.Bold);

    private readonly string _text;
    /// <summary>
    /// Holds each character's outline (null when none is produced) and its advance width. Glyph
    /// fills it.
    /// </summary>
    private readonly Dictionary<char, (Geometry? Geometry, double Advance)> _glyphs = new();
    /// <summary>
    /// Keyed by integer hue 0..359, so this cache and the pen cache hold at most 360 entries each.
    /// </summary>
    private readonly Dictionary<int, IBrush> _glyphFills = new();
    private readonly Dictionary<int, IPen> _glyphPens = new();
    /// <summary>
    /// Keyed by integer phase 0..359.
    /// </summary>
    private readonly Dictionary<int, IBrush> _rainbowBrushes = new();
    /// <summary>
    /// Total advance of _text. Zero also means "not yet measured" to EnsureGlyphs.
    /// </summary>
    private double _textWidth;
    /// <summary>
    /// Vertical centre of the 'M' outline, subtracted so that capitals centre on ScrollerCenterY.
    /// </summary>
    private double _glyphTop;

    // Logo: header_logo.png keyed by luminance, loaded once when first drawn.
    private Bitmap? _logo;
    /// <summary>
    /// Set before the load is tried, so a failed load is never retried.
    /// </summary>
    private bool _logoTried;

    // Splash card: splash_screen.png spinning in 3D, loaded once when first drawn.
    private Bitmap? _splash;
    private bool _splashTried;

    /// <summary>
    /// A fresh timer is created on each attach and dropped on detach.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// The one time base for all animation. Start resumes rather than resets, so time carries on
    /// across a detach and re-attach.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Positions lie in a 2000×220 field. Shade is a layer index 0..2 that picks speed, brightness
    /// and size.
    /// </summary>
    private readonly (double X, double Y, int Shade)[] _stars;
    /// <summary>
    /// Static, so it is shared by all instances; it holds at most three brushes because shade takes
    /// three values.
    /// </summary>
    private static readonly Dictionary<byte, IBrush> StarBrushes = new();

    public CracktroScroller(string text)
    {
        _text = text;
        // A fixed 220 px height matches the star field and the layout constants. ClipToBounds
        // keeps planets and the card inside the control.
        Height = 220;
        ClipToBounds = true;

        // A fixed seed gives the same star field on every construction.
        var rng = new Random(1989);
        _stars = new (double X, double Y, int Shade)[140];
        for (int i = 0; i < _stars.Length; i++)
            _stars[i] = (rng.NextDouble() * 2000, rng.NextDouble() * 220, rng.Next(3));

        // Each attach starts the clock and a new 16 ms (about 60 Hz) timer. Each tick steps the
        // game with the clock's time before invalidating, so the next Render sees the updated
        // entities.
        AttachedToVisualTree += (_, _) =>
        {
            _clock.Start();
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _timer.Tick += (_, _) =>
            {
                UpdateShooter(_clock.Elapsed.TotalSeconds);
                InvalidateVisual();
            };
            _timer.Start();
        };
        // Stopping the timer halts both the simulation and the redraw while the control is
        // detached.
        DetachedFromVisualTree += (_, _) =>
        {
            _timer?.Stop();
            _timer = null;
            _clock.Stop();
        };
    }

    public override void Render(DrawingContext dc)
    {
        double width = Bounds.Width;
        double height = Bounds.Height;
        // Nothing is drawn until layout gives the control a real size.
        if (width <= 0 || height <= 0)
            return;

        // One time value per frame keeps every layer in step.
        double t = _clock.Elapsed.TotalSeconds;

        // Layer order decides what overlaps. The water band later covers the lower part of
        // everything drawn here, then the mirrored shooter and text go on top of it.
        dc.FillRectangle(Brushes.Black, new Rect(0, 0, width, height));

        DrawStars(dc, width, t);       // backdrop first
        DrawPlanets(dc, width, t);

        DrawLogo(dc, width, t);
        DrawSplashCard(dc, width, height, t);
        DrawShooter(dc, t);            // behind the text, in front of the splash card

        // The scroll wrap below needs _textWidth, so the text is measured on the first Render.
        EnsureGlyphs();

        // Scroll right to left, wrapping.
        double cycle = _textWidth + width;
        // cycle is the distance from the text entering at the right edge until its last glyph
        // leaves the left edge. Example: for width 800 and text 3000 at t = 10, scrollX = 1400, so
        // the text starts at x = −600.
        double scrollX = (t * ScrollSpeed) % cycle;
        double startX = width - scrollX;

        DrawScroller(dc, width, t, startX, reflection: false);

        // Water: the band beneath the reflection line, filled dark blue, with
        // the shooter and the scroller mirrored about that line at 32% opacity.
        using (dc.PushClip(new Rect(0, WaterY, width, height - WaterY)))
        {
            // The brush is a vertical gradient relative to this rectangle, from translucent navy
            // at the surface to near black.
            dc.FillRectangle(WaterBrush, new Rect(0, WaterY, width, height - WaterY));
            // This matrix maps y to 2·WaterY − y = 356 − y. With height 220, the clipped band
            // 178..220 shows the content from y 136..178, flipped.
            using (dc.PushTransform(new Matrix(1, 0, 0, -1, 0, 2 * WaterY)))
            using (dc.PushOpacity(0.32))
            {
                DrawShooter(dc, t);
                DrawScroller(dc, width, t, startX, reflection: true);
            }
        }

        // Lines sit at the top edge, just above the water and at the bottom edge. The 0.5 s and 1
        // s offsets shift their hue by 90° and 180°.
        DrawRainbowLine(dc, width, 0, 2, t);
        DrawRainbowLine(dc, width, WaterY - 1, 1, t + 0.5);
        DrawRainbowLine(dc, width, height - 2, 2, t + 1.0);
    }

    private void DrawStars(DrawingContext dc, double width, double t)
    {
        foreach (var star in _stars)
        {
            // The three layers move at 25, 80 and 135 px/s with grey shades 90, 170 and 250, so
            // faster stars are brighter, and the fastest are 2 px wide.
            double speed = 25 + star.Shade * 55;           // parallax layers
            // The modulo by width + 4 keeps x within (−4, width]. The extra 4 px let a star leave
            // fully before it reappears on the right.
            double x = width - ((star.X + t * speed) % (width + 4));
            byte shade = (byte)(90 + star.Shade * 80);
            double size = star.Shade == 2 ? 2 : 1;
            dc.FillRectangle(StarBrush(shade), new Rect(x, star.Y, size, size));
        }
    }

    /// <summary>
    /// Creates one grey brush per shade the first time it is asked for.
    /// </summary>
    private static IBrush StarBrush(byte shade)
    {
        if (StarBrushes.TryGetValue(shade, out var brush))
            return brush;
        brush = new SolidColorBrush(Color.FromRgb(shade, shade, shade));
        StarBrushes[shade] = brush;
        return brush;
    }

    // Backdrop planets, each drifting right to left at its own speed; one is
    // banded and ringed, two carry craters.
    private sealed record Planet(
        double Start, double Y, double Radius, double Speed,
        Color Base, Color[] Bands, Color Glow, bool Ring,
        (double X, double Y, double R)[] Craters);

    /// <summary>
    /// Planets are drawn in array order, so later ones paint over earlier ones. Start is a phase
    /// fraction of the travel span, Speed is in px/s, Y is the centre line, and crater offsets are
    /// relative to the centre.
    /// </summary>
    private static readonly Planet[] Planets =
    {
        new(Start: 0.15, Y: 150, Radius: 12, Speed: 4,
            Base: Color.FromRgb(0x5A, 0x9B, 0xFF),
            Bands: System.Array.Empty<Color>(),
            Glow: Color.FromRgb(0x88, 0xCC, 0xFF),
            Ring: false,
            Craters: System.Array.Empty<(double X, double Y, double R)>()),
        new(Start: 0.75, Y: 58, Radius: 7, Speed: 6,
            Base: Color.FromRgb(0xB0, 0x7C, 0xE0),
            Bands: System.Array.Empty<Color>(),
            Glow: Color.FromRgb(0xB0, 0x7C, 0xE0),
            Ring: false,
            Craters: new[]
            {
                (X: -2.0, Y: -1.0, R: 1.5),
                (X: 2.5, Y: 2.0, R: 1.2)
            }),
        new(Start: 0.55, Y: 118, Radius: 30, Speed: 9,
            Base: Color.FromRgb(0xD9, 0x9A, 0x5B),
            Bands: new[]
            {
                Color.FromRgb(0xB8, 0x73, 0x33),
                Color.FromRgb(0xEA, 0xC0, 0x8A),
                Color.FromRgb(0x9C, 0x5A, 0x2E),
                Color.FromRgb(0xE0, 0xA9, 0x6D)
            },
            Glow: Color.FromRgb(0xFF, 0xCC, 0x88),
            Ring: true,
            Craters: System.Array.Empty<(double X, double Y, double R)>()),
        new(Start: 0.02, Y: 46, Radius: 18, Speed: 13,
            Base: Color.FromRgb(0xC8, 0x50, 0x3C),
            Bands: System.Array.Empty<Color>(),
            Glow: Color.FromRgb(0xFF, 0x77, 0x55),
            Ring: false,
            Craters: new[]
            {
                (X: -6.0, Y: -4.0, R: 3.0),
                (X: 5.0, Y: 3.0, R: 2.5),
                (X: -2.0, Y: 8.0, R: 2.0),
                (X: 8.0, Y: -6.0, R: 1.6)
            }),
        // dark teal planet drifting across
        new(Start: 0.9, Y: 172, Radius: 15, Speed: FlyByEvery,
            Base: Color.FromRgb(0x2F, 0xB8, 0xA0),
            Bands: System.Array.Empty<Color>(),
            Glow: Color.FromRgb(0x66, 0xFF, 0xDD),
            Ring: false,
            Craters: System.Array.Empty<(double X, double Y, double R)>())
    };

    // Sphere shading shared by all planets; glow brushes are cached per colour
    private static readonly IBrush PlanetShade = CreatePlanetShade();
    /// <summary>
    /// Translucent black disks mark craters under the shading overlay.
    /// </summary>
    private static readonly IBrush CraterBrush =
        new SolidColorBrush(Color.FromArgb(112, 0, 0, 0));
    /// <summary>
    /// Two elliptical strokes form the ring; DrawRingHalf draws each of them in two halves.
    /// </summary>
    private static readonly IPen RingOuterPen =
        new Pen(new SolidColorBrush(Color.FromArgb(176, 0xE0, 0xCC, 0xA0)), 2.5);
    private static readonly IPen RingInnerPen =
        new Pen(new SolidColorBrush(Color.FromArgb(128, 0xA8, 0x88, 0x60)), 1.2);

    /// <summary>
    /// Flat-colour and glow brush caches keyed by colour, shared by all instances.
    /// </summary>
    private static readonly Dictionary<Color, IBrush> PlanetBrushes = new();
    private static readonly Dictionary<Color, IBrush> PlanetGlows = new();

    private static IBrush Flat(Color color)
    {
        if (PlanetBrushes.TryGetValue(color, out var b))
            return b;
        b = new SolidColorBrush(color);
        PlanetBrushes[color] = b;
        return b;
    }

    /// <summary>
    /// The highlight sits up and to the left: white at 27% alpha at the origin, clear by 35%,
    /// darkening to 90% black at the rim. Drawn over a flat disk, this reads as a lit sphere.
    /// </summary>
    private static IBrush CreatePlanetShade() => new RadialGradientBrush
    {
        GradientOrigin = new RelativePoint(0.32, 0.30, RelativeUnit.Relative),
        Center = new RelativePoint(0.40, 0.38, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(0.75, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(69, 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.35),
            new GradientStop(Color.FromArgb(200, 0, 0, 0), 0.95),
            new GradientStop(Color.FromArgb(230, 0, 0, 0), 1)
        }
    };

    /// <summary>
    /// Inside 78% of its radius the brush holds the first stop's 33% alpha. On the 1.3·r ellipse
    /// that point is about 1.01·r, so the fade to clear runs from just past the planet edge out to
    /// 1.3·r.
    /// </summary>
    private static IBrush PlanetGlow(Color glow)
    {
        if (PlanetGlows.TryGetValue(glow, out var b))
            return b;
        b = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.FromArgb(85, glow.R, glow.G, glow.B), 0.78),
                new GradientStop(Color.FromArgb(0, glow.R, glow.G, glow.B), 1)
            }
        };
        PlanetGlows[glow] = b;
        return b;
    }

    private static void DrawPlanets(DrawingContext dc, double width, double t)
    {
        // the whole backdrop is drawn at reduced opacity
        using var fade = dc.PushOpacity(FlyByGone);
        foreach (var p in Planets)
        {
            double r = p.Radius;
            // The span covers the width, the disk and an 80 px margin on each side. As spin % span
            // runs from 0 to span, cx moves from width + r + 80 to −r − 80. For width 800 and r =
            // 30, span = 1020 and the ringed planet crosses in about 113 s.
            double span = width + 2 * r + 160;
            double spin = t * p.Speed + p.Start * span;
            double cx = width + r + 80 - (spin % span);
            // Skips planets whose glow, ring and margin are all off screen. The 2·r bound covers
            // the ring's 1.9·r half-width.
            if (cx < -r * 2 - 10 || cx > width + r * 2 + 10)
                continue;
            var center = new Point(cx, p.Y);

            // The glow comes first so the body covers its centre; the back half of the ring goes
            // between the glow and the body.
            dc.DrawEllipse(PlanetGlow(p.Glow), null, center, r * 1.3, r * 1.3);
            if (p.Ring)
                DrawRingHalf(dc, center, r, back: true);

            // Everything inside is clipped to the disk, so bands, craters and shading never spill
            // past the planet outline.
            using (dc.PushGeometryClip(new EllipseGeometry(
                       new Rect(cx - r, p.Y - r, 2 * r, 2 * r))))
            {
                dc.FillRectangle(Flat(p.Base), new Rect(cx - r, p.Y - r, 2 * r, 2 * r));
                if (p.Bands.Length > 0)
                {
                    // The disk is cut into nine slices, and the even slices 0, 2, 4, 6 and 8 get a
                    // band. The five bands cycle through the colour list, so with four colours the
                    // fifth repeats the first. Each band is 90% of a slice tall, shifted by a
                    // fixed sine offset of up to 30% of a slice.
                    double bandH = 2 * r / 9;
                    for (int i = 0; i < 9; i += 2)
                    {
                        var band = p.Bands[(i / 2) % p.Bands.Length];
                        double wobble = Math.Sin(i * 1.7) * bandH * 0.3;
                        dc.FillRectangle(Flat(band),
                            new Rect(cx - r, p.Y - r + i * bandH + wobble,
                                2 * r, bandH * 0.9));
                    }
                }
                foreach (var (cxOff, cyOff, cr) in p.Craters)
                    dc.DrawEllipse(CraterBrush, null,
                        new Point(cx + cxOff, p.Y + cyOff), cr, cr);
                // Shading goes last, over the base, bands and craters.
                dc.DrawEllipse(PlanetShade, null, center, r, r);
            }

            // The front ring half is drawn after the body so it crosses in front of the planet.
            if (p.Ring)
                DrawRingHalf(dc, center, r, back: false);
        }
    }

    // front/back ring split at the equator
    private static void DrawRingHalf(DrawingContext dc, Point center, double r, bool back)
    {
        // tilt the ring by -18 degrees around the planet's center
        var world = Matrix.CreateTranslation(-center.X, -center.Y) *
                    Matrix.CreateRotation(Matrix.ToRadians(-18)) *
                    Matrix.CreateTranslation(center.X, center.Y);
        // The transform is pushed before the clip, so the half-plane clip turns with the ring. The
        // back half keeps the part above the centre and is drawn before the body, which hides its
        // middle; the front half keeps the part below.
        using (dc.PushTransform(world))
        using (dc.PushClip(back
            ? new Rect(center.X - 3 * r, center.Y - 3 * r, 6 * r, 3 * r)
            : new Rect(center.X - 3 * r, center.Y, 6 * r, 3 * r)))
        {
            // Outer ellipse 1.9·r by 0.45·r, inner 1.55·r by 0.33·r; the flattening makes the ring
            // look seen almost edge-on.
            dc.DrawEllipse(null, RingOuterPen, center, r * 1.9, r * 0.45);
            dc.DrawEllipse(null, RingInnerPen, center, r * 1.55, r * 0.33);
        }
    }

    // The logo swings from side to side and bounces near the top.
    private void DrawLogo(DrawingContext dc, double width, double t)
    {
        // Loaded on the first draw. If the load fails, _logo stays null and the logo is skipped
        // from then on.
        if (!_logoTried)
        {
            _logoTried = true;
            _logo = LoadLumaKeyedLogo();
        }
        if (_logo is null)
            return;

        // Height keeps the bitmap's aspect ratio at the fixed 290 px width.
        double logoHeight = LogoWidth * _logo.PixelSize.Height / _logo.PixelSize.Width;
        // Centred, swinging by up to 35% of the free width to each side, with a period of 2π/0.9 ≈
        // 7 s.
        double x = (width - LogoWidth) / 2 + Math.Sin(t * 0.9) * (width - LogoWidth) * 0.35;
        // Taking |sin| makes y run 20 → 4 → 20 with a sharp turn at 20, like a bounce off a floor,
        // every π/2.4 ≈ 1.3 s.
        double y = 4 + (1 - Math.Abs(Math.Sin(t * 2.4))) * 16;
        dc.DrawImage(_logo, new Rect(x, y, LogoWidth, logoHeight));
    }

    // header_logo.png keyed by luminance: each pixel's brightest channel
    // becomes its alpha, and the colour is scaled up by it into a
    // straight-alpha bitmap.
    private static Bitmap? LoadLumaKeyedLogo()
    {
        try
        {
            using var decoded = LoadAsset("avares://TERMinator/Assets/header_logo.png");
            if (decoded is null)
                return null;
            PixelSize size = decoded.PixelSize;
            // An unpremultiplied BGRA target lets the loop write colour and alpha independently.
            var writeable = new WriteableBitmap(size, new Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888,
                Avalonia.Platform.AlphaFormat.Unpremul);
            using (var target = writeable.Lock())
            {
                // The decode goes into the locked buffer. Its bytes are then copied to a managed
                // array, edited, and copied back before the lock is released.
                decoded.CopyPixels(target, Avalonia.Platform.AlphaFormat.Unpremul);
                // The buffer holds size.Height rows of RowBytes bytes each.
                int length = target.RowBytes * size.Height;
                var pixels = new byte[length];
                System.Runtime.InteropServices.Marshal.Copy(
                    target.Address, pixels, 0, length);
                // Bytes are in B, G, R, A order. Example: B 40, G 80, R 120 gives max 120, so the
                // pixel becomes B 85, G 170, R 255 with alpha 120. Pure black becomes fully
                // transparent.
                for (int i = 0; i + 3 < length; i += 4)
                {
                    byte max = Math.Max(pixels[i],
                        Math.Max(pixels[i + 1], pixels[i + 2]));
                    if (max == 0)
                    {
                        pixels[i + 3] = 0;
                        continue;
                    }
                    // straight = channel * 255 / max; the max channel is the coverage
                    for (int c = 0; c < 3; c++)
                        pixels[i + c] = (byte)(pixels[i + c] * 255 / max);
                    pixels[i + 3] = max;
                }
                System.Runtime.InteropServices.Marshal.Copy(
                    pixels, 0, target.Address, length);
            }
            return writeable;
        }
        catch (Exception)
        {
            // Any failure during loading or conversion means no logo.
            return null;
        }
    }

    private static Bitmap? LoadAsset(string uri)
    {
        try
        {
            // The URI is resolved by Avalonia's asset loader. A missing asset or a decode error
            // throws, and the method returns null.
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(uri));
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Splash card: splash_screen.png spins in 3D and drifts across the sky
    // above the water. The card is a plane in space; the screen quad is its
    // perspective projection.
    private void DrawSplashCard(DrawingContext dc, double width, double height, double t)
    {
        // Loaded once on first draw, like the logo; a failed load leaves the card undrawn.
        if (!_splashTried)
        {
            _splashTried = true;
            _splash = LoadAsset("avares://TERMinator/Assets/splash_screen.png");
        }
        if (_splash is null)
            return;

        // focal length from the FOV
        double focal = width / 2 / Math.Tan(CameraFieldOfView * Math.PI / 360);
        double zOut = 0.5 + 0.5 * Math.Sin(t * 0.55);   // 0 in, 1 out
        double scale = 0.45 + FlyByGone * zOut * zOut;        // 0.45..1.25
        // This zOffset makes the depth focal − zOffset equal to focal/scale, so the card centre
        // projects with a factor of exactly scale. Example: scale 0.45 puts it at depth ≈ 2146
        // when focal is 966.
        double zOffset = focal * (1 - 1 / scale);

        // Half the card diagonal at this scale, √(88² + 110²)/2 ≈ 70.4 px at scale 1. It keeps the
        // centre far enough from the edges for the spinning card.
        double bounds = Math.Sqrt(SplashWidth * SplashWidth + SplashHeight * SplashHeight) / 2 * scale;
        double cx = width / 2 + Math.Sin(t * 0.63) *
                    Math.Max(0, width / 2 - bounds);
        double cyCenter = WaterY / 2;                  // keep the card above the water
        double cy = cyCenter + Math.Sin(t * 1.21) *
                    Math.Max(0, cyCenter - bounds);
        // Dividing by scale undoes the projection factor, so the projected centre lands on (cx,
        // cy). y is flipped because screen y grows downward.
        double x = (cx - width / 2) / scale;
        double y = (height / 2 - cy) / scale;

        // fly-by: from FlyByFirst on, once every FlyByEvery seconds the card
        // recedes, stays hidden for a moment, then comes back
        if (t >= FlyByFirst)
        {
            // The 17 s cycle runs 0–3.2 s away, 3.2–4.0 s hidden, 4.0–6.6 s returning, and normal
            // for the rest. Example: at t = 30, local = 4, so the return phase begins with sweep
            // 0.
            double local = (t - FlyByFirst) % FlyByEvery;   // 0 = card flies by
            if (local < FlyByDuration)
            {
                double sweep = local / FlyByDuration;       // 0..1
                double ease = sweep * sweep;                // accelerate away
                // zOffset is eased toward 1.2·focal, which lies past the camera plane at focal.
                // Once a corner's depth drops below 1, the corner loop returns and the card
                // disappears before the hidden phase starts.
                zOffset += (1.2 * focal - zOffset) * ease;
                // The offset reaches the centre 62.5% of the way through the sweep (1/1.6).
                x *= 1 - Math.Min(1, sweep * 1.6);           // drawn toward the center
                y *= 1 - Math.Min(1, sweep * 1.6);
            }
            else if (local < FlyByDuration + FlyByGone)
                return;                                 // hidden
            else if (local < FlyByDuration + FlyByGone + FlyByReturn)
            {
                double sweep = (local - FlyByDuration - FlyByGone) / FlyByReturn;
                // Cubic ease-out, fast at first and slow as it settles. At sweep 0 zOffset is
                // −14·focal (tiny and far away); at sweep 1 it is back to the normal value.
                double ease = 1 - Math.Pow(1 - sweep, 3);   // ease back in
                double start = -focal * 14;                // starts far away
                zOffset = start + (zOffset - start) * ease;
                x *= ease;
                y *= ease;
            }
        }

        // spin on all three axes
        double ax = Matrix.ToRadians((t * 53) % 360);
        double ay = Matrix.ToRadians((t * 97) % 360);
        double az = Matrix.ToRadians((t * 31) % 360);

        // Corners are centred on the origin with y pointing up, ordered top-left, top-right,
        // bottom-right, bottom-left. UnitSquareTo maps the image corners onto them in that order.
        var corners = new (double X, double Y, double Z)[]
        {
            (-44, 55, 0),   // TL
            (44, 55, 0),    // TR
            (44, -55, 0),   // BR
            (-44, -55, 0)   // BL
        };
        var screen = new Point[4];
        for (int i = 0; i < 4; i++)
        {
            var (px, py, pz) = Rotate(corners[i].X, corners[i].Y, corners[i].Z,
                ax, ay, az);
            px += x;
            py += y;
            pz += zOffset;
            // The camera sits at z = focal, and larger z projects larger; depth is the distance to
            // it along z.
            double depth = focal - pz;
            // If any corner is within 1 unit of the camera or behind it, the whole card is skipped
            // this frame.
            if (depth < 1)
                return;                             // behind the camera
            double k = focal / depth;
            // World y is inverted because screen y grows downward.
            screen[i] = new Point(width / 2 + px * k, height / 2 - py * k);
        }

        // the board's normal decides which face is toward the viewer
        var (nx, ny, nz) = Rotate(0, 0, 1, ax, ay, az);
        // Dot product of the normal with the vector from the card centre (x, y, zOffset) to the
        // camera at (0, 0, focal). A positive result means the image side faces the viewer.
        bool front = nx * -x + ny * -y + nz * (focal - zOffset) > 0;

        // The matrix maps image pixel coordinates straight onto the projected quad, so drawing the
        // bitmap at its own pixel size under it fills the quad.
        Matrix? m = UnitSquareTo(screen, _splash.PixelSize.Width,
            _splash.PixelSize.Height);
        // A degenerate quad gives no matrix, and nothing is drawn.
        if (m is not { } matrix)
            return;

        using (dc.PushTransform(matrix))
        {
            // high-quality sampling for the transformed card
            using var sampling = dc.PushRenderOptions(new RenderOptions
            {
                BitmapInterpolationMode = BitmapInterpolationMode.HighQuality
            });
            var source = new Rect(0, 0, _splash.PixelSize.Width, _splash.PixelSize.Height);
            dc.DrawImage(_splash, source);
            if (!front)                             // back face: darkened
            {
                // The overlay opacity is 1 − fade. At nz = 0, fade ≈ 0.74, so the black overlay is
                // about 26% opaque. From nz ≈ −0.6 downward, fade clamps to 1 and the overlay
                // disappears.
                double fade = Math.Clamp(0.69 * (0.5647 + 0.627 * Math.Max(0, -nz))
                                         + 0.35, 0, 1);
                using (dc.PushOpacity(1 - fade))
                    dc.FillRectangle(Brushes.Black, source);
            }
        }
    }

    /// <summary>
    /// Rotates about x, then y, then z, with angles in radians. The card corners and its normal
    /// both go through this same order, so they stay consistent.
    /// </summary>
    private static (double X, double Y, double Z) Rotate(
        double x, double y, double z, double ax, double ay, double az)
    {
        double cosX = Math.Cos(ax), sinX = Math.Sin(ax);
        double y1 = y * cosX - z * sinX;
        z = y * sinX + z * cosX;
        y = y1;

        double cosY = Math.Cos(ay), sinY = Math.Sin(ay);
        double x2 = x * cosY + z * sinY;
        z = -x * sinY + z * cosY;
        x = x2;

        double cosZ = Math.Cos(az), sinZ = Math.Sin(az);
        double x3 = x * cosZ - y * sinZ;
        y = x * sinZ + y * cosZ;
        x = x3;

        return (x, y, z);
    }

    // Projective mapping of the image rectangle onto the projected quad.
    private static Matrix? UnitSquareTo(Point[] quad, double imageWidth, double imageHeight)
    {
        double x0 = quad[0].X, y0 = quad[0].Y;
        double x1 = quad[1].X, y1 = quad[1].Y;
        double x2 = quad[2].X, y2 = quad[2].Y;
        double x3 = quad[3].X, y3 = quad[3].Y;

        // Square-to-quad projective solve: the unit-square corners (0,0), (1,0), (1,1) and (0,1)
        // map to quad[0..3]. sumX and sumY vanish when the quad is a parallelogram.
        double sx = x1 - x2;
        double sy = y1 - y2;
        double dx1 = x3 - x2;
        double dy1 = y3 - y2;
        double sumX = x0 - x1 + x2 - x3;
        double sumY = y0 - y1 + y2 - y3;
        double cross = sx * dy1 - dx1 * sy;

        double a, b, g, d, e, h, u, v;
        // For a parallelogram the mapping is affine, so the perspective terms u and v are zero.
        if (Math.Abs(sumX) < 1e-9 && Math.Abs(sumY) < 1e-9)
        {
            u = v = 0;
            a = x1 - x0;
            b = x2 - x1;
            g = x0;
            d = y1 - y0;
            e = y2 - y1;
            h = y0;
        }
        else
        {
            // A zero determinant leaves the perspective terms unsolvable, so no matrix is
            // returned.
            if (Math.Abs(cross) < 1e-9)
                return null;
            // For unit coordinates s, t the result is (a·s + b·t + g, d·s + e·t + h) divided by
            // (u·s + v·t + 1).
            u = (sumX * dy1 - dx1 * sumY) / cross;
            v = (sx * sumY - sumX * sy) / cross;
            a = x1 - x0 + u * x1;
            b = x3 - x0 + v * x3;
            g = x0;
            d = y1 - y0 + u * y1;
            e = y3 - y0 + v * y3;
            h = y0;
        }

        if (imageWidth <= 0 || imageHeight <= 0)
            return null;

        // Avalonia's matrix uses row vectors, so the first row multiplies x and the second
        // multiplies y. Dividing those rows by the image width and height turns pixel coordinates
        // into unit-square coordinates.
        return new Matrix(
            a / imageWidth, d / imageWidth, u / imageWidth,
            b / imageHeight, e / imageHeight, v / imageHeight,
            g, h, 1);
    }

    // The shooter: a self-playing ship that fires at waves of spinning
    // enemies, dodges nothing, and collects power-up capsules that raise its
    // fire level.
    private double _lastShooterTime;
    /// <summary>
    /// The next volley may fire once t reaches this time.
    /// </summary>
    private double _nextShotTime;
    /// <summary>
    /// Enemies still to spawn in the current wave, released one at a time.
    /// </summary>
    private int _waveSpawnsLeft;
    private double _nextSpawnTime;
    private double _waveBaseY;
    /// <summary>
    /// The first wave appears 0.8 s after the clock starts.
    /// </summary>
    private double _nextWaveTime = 0.8;

    private const int MaxFireLevel = 4;
    private const double MaxLevelHoldSeconds = 8.0;
    private const double PowerUpSpeed = 80;
    private const double DiagonalShotVy = 110;
    /// <summary>
    /// Indexed by fire level 1..4; index 0 is unused.
    /// </summary>
    private static readonly string[] FireLevelNames =
        { "", "SINGLE", "DOUBLE", "TRIPLE", "QUAD" };
    private static readonly IBrush CapsuleBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x33, 0x22));
    private static readonly IPen CapsulePen = new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0xDD, 0x66)));
    private static readonly IBrush CapsuleShineBrush = new SolidColorBrush(Color.FromArgb(192, 255, 255, 255));

    /// <summary>
    /// The ship's target y is clamped to this range.
    /// </summary>
    private const double ShipTop = 26, ShipBottom = 166;
    private const double ShotSpeed = 460;
    private const double EnemySpeed = 105;
    private const double PelletSpeed = 120;

    /// <summary>
    /// Ship outline in local coordinates with the nose at x = +15. DrawShooter translates it to the
    /// ship's position.
    /// </summary>
    private static readonly Geometry ShipHull =
        Polygon((15, 0), (4, -3), (-9, -4), (-13, -2), (-13, 2), (-9, 4), (4, 3));
    private static readonly Geometry ShipWings = Polygons(
        new[] { (2.0, -3.0), (-8, -10), (-11, -10), (-6, -3) },
        new[] { (2.0, 3.0), (-8, 10), (-11, 10), (-6, 3) });
    /// <summary>
    /// Four blades 90° apart, each a triangle from the centre to radius 9 and to radius 6, 0.7 rad
    /// further round.
    /// </summary>
    private static readonly Geometry FanGeometry = Polygons(
        Enumerable.Range(0, 4).Select(i =>
        {
            double a = i * Math.PI / 2;
            return new[] { (0.0, 0.0), (Math.Cos(a) * 9, Math.Sin(a) * 9),
                (Math.Cos(a + 0.7) * 6, Math.Sin(a + 0.7) * 6) };
        }).ToArray());

    private static readonly IBrush HullBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xF0));
    private static readonly IPen HullPen = new Pen(new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x7A)), 0.8);
    private static readonly IBrush WingBrush = new SolidColorBrush(Color.FromRgb(0x22, 0xE6, 0xFF));
    private static readonly IPen WingPen = new Pen(new SolidColorBrush(Color.FromRgb(0x0A, 0x6A, 0x80)), 0.8);
    private static readonly IBrush CockpitBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x2B, 0xD6));
    private static readonly IBrush FlameOuterBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x00));
    private static readonly IBrush FlameInnerBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xAA));
    private static readonly IBrush ShotGlowBrush = new SolidColorBrush(Color.FromArgb(96, 0xFF, 0xFF, 0x55));
    private static readonly IBrush ShotCoreBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xCC));
    private static readonly IBrush FanBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x00));
    private static readonly IPen FanPen = new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0x33, 0x33)), 1);
    private static readonly IBrush PelletBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0xFF));
    private static readonly Color[] SparkColors =
        { Color.FromRgb(0xFF, 0xFF, 0xAA), Color.FromRgb(0xFF, 0xAA, 0x00), Color.FromRgb(0xFF, 0x55, 0x55) };
    private static readonly IBrush WaterBrush = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(208, 2, 10, 48), 0),
            new GradientStop(Color.FromArgb(240, 0, 0, 8), 1)
        }
    };

    /// <summary>
    /// The entity classes are mutable reference types, so the update loops change their fields in
    /// place inside foreach.
    /// </summary>
    private sealed class Shot
    {
        public double X, Y, Vy;
    }

    private sealed class Enemy
    {
        /// <summary>
        /// BaseY is the wave's line, and Y is recomputed from it every tick. Fired marks that the
        /// enemy's single pellet has been used.
        /// </summary>
        public double X, Y, BaseY;
        public bool Fired;
    }

    private sealed class Pellet
    {
        public double X, Y, Vx, Vy;
    }

    private sealed class Spark
    {
        public double X, Y, Vx, Vy, Age, Life;
        public Color Color;
    }

    private sealed class ShockRing
    {
        public double X, Y, Age;
        /// <summary>
        /// Amber is the default for enemy kills; power-up pickups set cyan instead.
        /// </summary>
        public Color Color = Color.FromRgb(0xFF, 0xDD, 0x88);
    }

    private sealed class PowerUp
    {
        public double X, Y, BaseY;
    }

    private sealed class Popup
    {
        public double X, Y, Age;
        public string Text = "";
    }

    private readonly List<Shot> _shots = new();
    private readonly List<Enemy> _enemies = new();
    private readonly List<Pellet> _pellets = new();
    private readonly List<Spark> _sparks = new();
    private readonly List<ShockRing> _rings = new();
    private readonly List<PowerUp> _powerUps = new();
    private readonly List<Popup> _popups = new();
    /// <summary>
    /// Ranges 1..MaxFireLevel and selects the volley pattern.
    /// </summary>
    private int _fireLevel = 1;
    /// <summary>
    /// When the maximum level was reached; the level holds for MaxLevelHoldSeconds from this time.
    /// </summary>
    private double _maxLevelSince;
    private double _nextPowerUpTime = 2;
    /// <summary>
    /// Unseeded, so the game differs on each run, unlike the star field.
    /// </summary>
    private readonly Random _rng = new();
    private double _shipX = 42;
    private double _shipY = 95;

    private void UpdateShooter(double t)
    {
        var bounds = Bounds;
        double width = bounds.Width;
        if (width <= 0)
            return;
        // The first tick and any pause advance at most 50 ms, so entities never jump.
        double dt = Math.Clamp(t - _lastShooterTime, 0, 0.05);
        _lastShooterTime = t;

        // a new wave of five enemies every few seconds
        if (t >= _nextWaveTime)
        {
            // Five enemies 0.2 s apart take 0.8 s to spawn, well within the 2.6–4.0 s gap before
            // the next wave resets the count.
            _waveSpawnsLeft = 5;
            _nextSpawnTime = t;
            _waveBaseY = 45 + _rng.NextDouble() * 105;
            _nextWaveTime = t + 2.6 + _rng.NextDouble() * 1.4;
        }
        if (_waveSpawnsLeft > 0 && t >= _nextSpawnTime)
        {
            // Enemies spawn just off the right edge, all on the wave's base y.
            _enemies.Add(new Enemy { X = width + 12, Y = _waveBaseY, BaseY = _waveBaseY });
            _waveSpawnsLeft--;
            _nextSpawnTime = t + 0.20;
        }

        foreach (var enemy in _enemies)
        {
            enemy.X -= EnemySpeed * dt;
            // Y depends on x rather than time, so every enemy in a wave follows the same ±24 px
            // sine path.
            enemy.Y = enemy.BaseY + Math.Sin(enemy.X * 0.035) * 24;
            // now and then an enemy fires one pellet aimed at the ship
            if (!enemy.Fired && enemy.X < width * 0.8 && enemy.X > _shipX + 80 &&
                _rng.NextDouble() < 0.012)
            {
                // An enemy fires at most once, only between 80% of the width and 80 px ahead of
                // the ship, with a 1.2% chance per tick (about 0.7 per second at 60 Hz).
                enemy.Fired = true;
                double dx = _shipX - enemy.X, dy = _shipY - enemy.Y;
                // The floor of 1 avoids a zero length if enemy and ship coincide. The pellet keeps
                // the aim taken at the moment it fires.
                double d = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
                _pellets.Add(new Pellet
                {
                    X = enemy.X, Y = enemy.Y,
                    Vx = dx / d * PelletSpeed, Vy = dy / d * PelletSpeed
                });
            }
        }
        _enemies.RemoveAll(e => e.X < -20);

        // power-up capsules drift in from the right
        if (t >= _nextPowerUpTime)
        {
            // A capsule appears every 1.8–2.6 s at y 40..160 and bobs ±6 px around that line.
            double y = 40 + _rng.NextDouble() * 120;
            _powerUps.Add(new PowerUp { X = width + 10, Y = y, BaseY = y });
            _nextPowerUpTime = t + 1.8 + _rng.NextDouble() * 0.8;
        }
        foreach (var power in _powerUps)
        {
            power.X -= PowerUpSpeed * dt;
            power.Y = power.BaseY + Math.Sin(t * 3 + power.BaseY) * 6;
        }

        // The ship's x sways between 26 and 58.
        _shipX = 42 + Math.Sin(t * 0.7) * 16;
        // steer toward the nearest capsule ahead when it is close, else the
        // nearest enemy ahead, else idle up and down
        PowerUp? target = _powerUps.Where(p => p.X > _shipX)
            .MinBy(p => p.X);
        Enemy? enemy2 = _enemies.Where(e => e.X > _shipX + 30).MinBy(e => e.X);
        // Target priority: a capsule ahead within 70% of the width; otherwise the nearest enemy
        // more than 30 px ahead; otherwise a farther capsule; otherwise an idle sine between 50
        // and 140. The result is clamped to 26..166.
        double targetY = Math.Clamp(
            (target is not null && target.X < width * 0.7
                 ? target.Y
                 : (enemy2?.Y ?? target?.Y))
            ?? 95 + Math.Sin(t * 0.9) * 45,
            ShipTop, ShipBottom);
        // The ship moves at most 95 px/s toward the target, about 1.6 px per 16.7 ms tick.
        _shipY += Math.Clamp(targetY - _shipY, -95 * dt, 95 * dt);

        // power-up pickup raises the fire level and shows its name
        foreach (var power in _powerUps)
            if (Math.Abs(power.X - _shipX) < 14 &&
                Math.Abs(power.Y - _shipY) < 12)
            {
                // Parked far left so the RemoveAll below discards it.
                power.X = -100;
                string tag = "MAX";
                // At the cap the tag stays MAX and the hold timer is not restarted, so further
                // capsules do not extend the maximum level.
                if (_fireLevel < MaxFireLevel)
                {
                    _fireLevel++;
                    tag = FireLevelNames[_fireLevel];
                    if (_fireLevel == MaxFireLevel)
                        _maxLevelSince = t;   // hold before power-down
                }
                _rings.Add(new ShockRing { X = _shipX, Y = _shipY,
                    Color = Color.FromRgb(0x55, 0xFF, 0xFF) });
                _popups.Add(new Popup { X = _shipX, Y = _shipY - 14, Text = tag });
            }
        _powerUps.RemoveAll(p => p.X < -15);

        // the maximum level holds for a while, then powers down
        if (_fireLevel == MaxFireLevel && t - _maxLevelSince > MaxLevelHoldSeconds)
        {
            // Fire drops straight back to single 8 s after reaching level 4.
            _fireLevel = 1;
            _popups.Add(new Popup { X = _shipX, Y = _shipY - 14, Text = "POWER DOWN" });
        }

        // fire from the nose, spread by fire level
        if (t >= _nextShotTime)
        {
            // The muzzle is the hull's nose tip (+15), and a volley fires every 0.2 s. Levels 3
            // and higher add diagonal shots at ±110 px/s vertical, about 13° off horizontal
            // against ShotSpeed 460.
            double muzzleX = _shipX + 15;
            switch (_fireLevel)
            {
                case 1:
                    Fire(muzzleX, _shipY, 0);
                    break;
                case 2:
                    Fire(muzzleX, _shipY - 4, 0);
                    Fire(muzzleX, _shipY + 4, 0);
                    break;
                case 3:
                    Fire(muzzleX, _shipY, 0);
                    Fire(muzzleX, _shipY, -DiagonalShotVy);
                    Fire(muzzleX, _shipY, DiagonalShotVy);
                    break;
                default:
                    Fire(muzzleX, _shipY - 4, 0);
                    Fire(muzzleX, _shipY + 4, 0);
                    Fire(muzzleX, _shipY, -DiagonalShotVy);
                    Fire(muzzleX, _shipY, DiagonalShotVy);
                    break;
            }
            _nextShotTime = t + 0.20;
        }

        foreach (var shot in _shots)
        {
            shot.X += ShotSpeed * dt;
            shot.Y += shot.Vy * dt;
        }
        foreach (var p in _popups)
        {
            p.Age += dt;
            p.Y -= 25 * dt;
        }
        // Popups last 0.9 s and rise at 25 px/s.
        _popups.RemoveAll(p => p.Age >= 0.9);

        foreach (var pellet in _pellets)
        {
            pellet.X += pellet.Vx * dt;
            pellet.Y += pellet.Vy * dt;
            // a pellet that lands on the ship bursts into sparks without a ring
            if (Math.Abs(pellet.X - _shipX) < 9 && Math.Abs(pellet.Y - _shipY) < 6)
            {
                // A pellet that hits leaves the ship unchanged: it only makes four sparks and is
                // then removed.
                Burst(pellet.X, pellet.Y, 4, ring: false);
                pellet.X = -100;
            }
        }
        // Pellets are dropped beyond the width ±10 px, above −10, or below 230 (ShipBottom + 64).
        _pellets.RemoveAll(p => p.X < -10 || p.X > width + 10 ||
                                p.Y < -10 || p.Y > ShipBottom + 64);

        // a shot destroys the first enemy it touches
        foreach (var shot in _shots)
        {
            // Finds the first enemy within 10 px horizontally and 9 px vertically. Removing it
            // from _enemies is fine here because the loop walks _shots.
            var hit = _enemies.FirstOrDefault(e =>
                Math.Abs(e.X - shot.X) < 10 && Math.Abs(e.Y - shot.Y) < 9);
            if (hit is not null)
            {
                Burst(hit.X, hit.Y, 14, ring: true);
                _enemies.Remove(hit);
                // move the shot out of play
                shot.X = width + 100;
            }
        }
        // This also removes shots moved to width + 100 after a hit.
        _shots.RemoveAll(s => s.X > width + 10 || s.Y < -10 || s.Y > ShipBottom + 64);

        foreach (var spark in _sparks)
        {
            spark.Age += dt;
            spark.X += spark.Vx * dt;
            spark.Y += spark.Vy * dt;
            // The damping is applied per tick rather than per second, so the slowdown follows the
            // tick rate.
            spark.Vx *= 0.97;
            spark.Vy *= 0.97;
        }
        // Sparks live between 0.3 and 0.6 s.
        _sparks.RemoveAll(s => s.Age >= s.Life);

        foreach (var ring in _rings)
            ring.Age += dt;
        // Rings last 0.35 s.
        _rings.RemoveAll(r => r.Age >= 0.35);
    }

    /// <summary>
    /// Only the vertical speed is stored; the update loop adds ShotSpeed horizontally.
    /// </summary>
    private void Fire(double x, double y, double vy) =>
        _shots.Add(new Shot { X = x, Y = y, Vy = vy });

    /// <summary>
    /// Creates count sparks at random angles with speeds of 40–160 px/s and a random palette
    /// colour. When ring is set, it adds an amber shock ring.
    /// </summary>
    private void Burst(double x, double y, int count, bool ring)
    {
        for (int i = 0; i < count; i++)
        {
            double angle = _rng.NextDouble() * Math.PI * 2;
            double speed = 40 + _rng.NextDouble() * 120;
            _sparks.Add(new Spark
            {
                X = x, Y = y,
                Vx = Math.Cos(angle) * speed,
                Vy = Math.Sin(angle) * speed,
                Life = 0.3 + _rng.NextDouble() * 0.3,
                Color = SparkColors[_rng.Next(SparkColors.Length)]
            });
        }
        if (ring)
            _rings.Add(new ShockRing { X = x, Y = y });
    }

    /// <summary>
    /// Only draws. The order is pellets, capsules, shots, enemies, ship, sparks, rings, popups, so
    /// the effects overlay the ship.
    /// </summary>
    private void DrawShooter(DrawingContext dc, double t)
    {
        foreach (var pellet in _pellets)
        {
            dc.DrawEllipse(PelletBrush, null, new Point(pellet.X, pellet.Y), 3, 3);
            dc.DrawEllipse(Brushes.White, null, new Point(pellet.X, pellet.Y), 1.2, 1.2);
        }

        // power-up pickups: a red capsule outlined in yellow on a cyan
        // pulsing glow
        foreach (var power in _powerUps)
        {
            // All capsules share a pulse of 10 rad/s (about 1.6 Hz) with glow alpha 64..144. A new
            // brush is built each draw because the alpha changes.
            double glow = 0.5 + 0.5 * Math.Sin(t * 10);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(64 + 80 * glow), 0x55, 0xFF, 0xFF)),
                null, new Point(power.X, power.Y), 11, 11);
            dc.DrawRectangle(CapsuleBrush, CapsulePen,
                new Rect(power.X - 7, power.Y - 5, 14, 10), 5, 5);
            dc.FillRectangle(CapsuleShineBrush,
                new Rect(power.X - 4, power.Y - 3, 5, 1.5));
        }

        foreach (var shot in _shots)
        {
            // angled shots are drawn rotated along their velocity
            bool angled = shot.Vy != 0;
            // The default state is disposed only when a transform was actually pushed.
            DrawingContext.PushedState state = default;
            if (angled)
            {
                // Angle of the velocity (460, Vy); for Vy = 110 that is about 13.4°.
                double deg = Math.Atan2(shot.Vy, ShotSpeed) * 180 / Math.PI;
                state = dc.PushTransform(Matrix.CreateTranslation(-shot.X, -shot.Y) *
                    Matrix.CreateRotation(deg * Math.PI / 180) *
                    Matrix.CreateTranslation(shot.X, shot.Y));
            }
            // The glow is 18×5 starting 3 px behind the shot; the core is 12×2.
            dc.FillRectangle(ShotGlowBrush,
                new Rect(shot.X - 3, shot.Y - 2.5, 18, 5));
            dc.FillRectangle(ShotCoreBrush,
                new Rect(shot.X, shot.Y - 1, 12, 2));
            if (angled)
                state.Dispose();
        }

        foreach (var enemy in _enemies)
        {
            // Rotating before translating spins each fan about its own centre at 480°/s.
            var state = dc.PushTransform(Matrix.CreateRotation(Matrix.ToRadians((t * 480) % 360))
                * Matrix.CreateTranslation(enemy.X, enemy.Y));
            try
            {
                dc.DrawGeometry(FanBrush, FanPen, FanGeometry);
                dc.DrawEllipse(Brushes.White, null, new Point(0, 0), 2, 2);
            }
            finally
            {
                state.Dispose();
            }
        }

        // Ship parts are drawn in local coordinates around the origin.
        var ship = dc.PushTransform(Matrix.CreateTranslation(_shipX, _shipY));
        try
        {
            // flickering exhaust flame behind the hull
            double flame = 5 + _rng.NextDouble() * 6;
            dc.DrawGeometry(FlameOuterBrush, null, Polygon(
                (-13, -2.5), (-13 - flame, 0), (-13, 2.5)));
            dc.DrawGeometry(FlameInnerBrush, null, Polygon(
                (-13, -1.2), (-13 - flame * 0.55, 0), (-13, 1.2)));

            dc.DrawGeometry(WingBrush, WingPen, ShipWings);
            dc.DrawGeometry(HullBrush, HullPen, ShipHull);
            dc.DrawEllipse(CockpitBrush, null, new Point(3, -1), 3, 1.6);
        }
        finally
        {
            ship.Dispose();
        }

        foreach (var spark in _sparks)
        {
            // Alpha falls linearly from 255 to 0 over the spark's life.
            byte alpha = (byte)(255 * (1 - spark.Age / spark.Life));
            dc.FillRectangle(
                new SolidColorBrush(Color.FromArgb(alpha, spark.Color.R, spark.Color.G, spark.Color.B)),
                new Rect(spark.X - 1, spark.Y - 1, 2, 2));
        }

        foreach (var ring in _rings)
        {
            var penBrush = new SolidColorBrush(
                Color.FromArgb((byte)(255 * (1 - ring.Age / 0.35)),
                               ring.Color.R, ring.Color.G, ring.Color.B));
            // The radius grows from 4 to about 28.5 px over 0.35 s while the alpha fades to 0.
            dc.DrawEllipse(null, new Pen(penBrush, 1.5),
                new Point(ring.X, ring.Y),
                4 + ring.Age * 70, 4 + ring.Age * 70);
        }

        foreach (var popup in _popups)
        {
            // Full opacity until age 0.54 s, where 2.5·(1 − age/0.9) = 1, then a linear fade to 0
            // at 0.9 s.
            byte alpha = (byte)(255 * Math.Min(1, 2.5 * (1 - popup.Age / 0.9)));
            var text = new FormattedText(popup.Text,
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                ScrollerTypeface, 11, new SolidColorBrush(Color.FromArgb(alpha, 0x55, 0xFF, 0xFF)));
            // The text is centred on the popup's point.
            dc.DrawText(text, new Point(popup.X - text.Width / 2,
                                        popup.Y - text.Height / 2));
        }
    }

    private static Geometry Polygon(params (double X, double Y)[] points) =>
        Polygons(points);

    /// <summary>
    /// Each figure becomes a filled, closed polygon starting at its first point. All figures share
    /// one geometry, so they draw in a single call.
    /// </summary>
    private static Geometry Polygons(params (double X, double Y)[][] figures)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var figure in figures)
            {
                context.BeginFigure(new Point(figure[0].X, figure[0].Y), isFilled: true);
                for (int i = 1; i < figure.Length; i++)
                    context.LineTo(new Point(figure[i].X, figure[i].Y));
                context.EndFigure(isClosed: true);
            }
        }
        return geometry;
    }

    private void DrawScroller(DrawingContext dc, double width, double t,
                              double startX, bool reflection)
    {
        double x = startX;
        int letter = 0;
        foreach (char ch in _text)
        {
            var glyph = Glyph(ch);
            var geometry = glyph.Geometry;
            double advance = glyph.Advance;
            // Drawing stops once the pen passes the right edge.
            if (x > width)
                break;
            // Glyphs entirely left of the screen, and whitespace, are not drawn but still add
            // their advance.
            if (x + advance >= 0 && geometry is not null && !char.IsWhiteSpace(ch))
            {
                // The wave phase mixes screen x and time, so the wave travels left at 4.2/0.018 ≈
                // 233 px/s, faster than the 140 px/s text.
                double y = ScrollerCenterY - _glyphTop + Math.Sin(x * 0.018 + t * 4.2) * WaveAmplitude;
                // Only the reflection wobbles sideways, by ±2.5 px with a per-letter phase, like a
                // rippling surface.
                double wobble = reflection ? Math.Sin(t * 6 + letter * 0.9) * 2.5 : 0;
                // Hue comes from screen x and time, and the double modulo keeps negative values in
                // 0..359. Example: x = −100 at t = 0 gives −60, which becomes 300.
                int hue = (int)(((x * 0.6 + t * 220) % 360 + 360) % 360);

                if (!reflection)
                {
                    // drop shadow for contrast against the star field
                    using (dc.PushTransform(Matrix.CreateTranslation(x + 3, y + 3)))
                        dc.DrawGeometry(Brushes.Black, null, geometry);
                }

                // The same geometry serves both passes. In the mirrored pass, Render's flip
                // transform stays in effect beneath this translation.
                using (dc.PushTransform(Matrix.CreateTranslation(x + wobble, y)))
                    dc.DrawGeometry(GlyphFill(hue), GlyphPen(hue), geometry);
            }
            x += advance;
            letter++;
        }
    }

    private IBrush GlyphFill(int hue)
    {
        if (_glyphFills.TryGetValue(hue, out var brush))
            return brush;
        // A vertical gradient: white at the top, reaching the saturated hue at 55% of the glyph
        // height.
        brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Colors.White, 0.05),
                new GradientStop(Hsv(hue, 0.85, 1.0), 0.55)
            }
        };
        _glyphFills[hue] = brush;
        return brush;
    }

    private IPen GlyphPen(int hue)
    {
        if (_glyphPens.TryGetValue(hue, out var pen))
            return pen;
        // The outline is the same hue at 45% brightness.
        pen = new Pen(new SolidColorBrush(Darken(Hsv(hue, 0.85, 1.0))), 1);
        _glyphPens[hue] = pen;
        return pen;
    }

    private void DrawRainbowLine(DrawingContext dc, double width, double y,
                                 double thickness, double t)
    {
        // The phase turns 180° per second. Integer phases keep the cache at no more than 360
        // brushes.
        int phase = (int)((t * 180 % 360 + 360) % 360);
        if (!_rainbowBrushes.TryGetValue(phase, out var brush))
        {
            var stops = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            };
            // Seven stops 60° apart. The first and last share a hue, so the line runs through the
            // full colour wheel from left to right.
            for (int i = 0; i <= 6; i++)
                stops.GradientStops.Add(new GradientStop(Hsv((i * 60 + phase) % 360, 1.0, 1.0), i / 6.0));
            brush = stops;
            _rainbowBrushes[phase] = brush;
        }
        dc.FillRectangle(brush, new Rect(0, y, width, thickness));
    }

    private void EnsureGlyphs()
    {
        // Measured once. An empty text sums to zero and so is measured again on every call.
        if (_textWidth > 0)
            return;
        _textWidth = _text.Sum(c => Glyph(c).Advance);
        // vertically center on the capital letters, not on ascender/descender overhang
        var capital = Glyph('M').Geometry;
        // The centre of the 'M' bounds; 16 is the fallback when no outline is produced.
        _glyphTop = capital is null ? 16 : capital.Bounds.Height / 2 + capital.Bounds.Top;
    }

    private (Geometry? Geometry, double Advance) Glyph(char c)
    {
        if (_glyphs.TryGetValue(c, out var cached))
            return cached;

        // Each character is laid out alone at 32 px bold.
        var formatted = new FormattedText(
            c.ToString(),
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            ScrollerTypeface,
            ScrollerFontSize,
            Brushes.White);

        // The geometry is built at the origin so DrawScroller can place it by translation. Using
        // the width including trailing whitespace gives spaces a nonzero advance.
        var entry = (formatted.BuildGeometry(new Point(0, 0)),
                     formatted.WidthIncludingTrailingWhitespace);
        _glyphs[c] = entry;
        return entry;
    }

    private static Color Darken(Color c) =>
        Color.FromRgb((byte)(c.R * 0.45), (byte)(c.G * 0.45), (byte)(c.B * 0.45));

    /// <summary>
    /// Converts HSV to RGB, with hue in degrees 0..360 and saturation and value in 0..1. Example:
    /// hue 30, s 0.85, v 1 gives c 0.85, x 0.425, m 0.15, so the result is (255, 146, 38).
    /// </summary>
    private static Color Hsv(double hue, double saturation, double value)
    {
        double c = value * saturation;
        double hp = hue / 60.0;
        // x is the middle component, rising and falling within each 60° sector.
        double x = c * (1 - Math.Abs(hp % 2 - 1));
        (double r, double g, double b) = hp switch
        {
            < 1 => (c, x, 0.0),
            < 2 => (x, c, 0.0),
            < 3 => (0.0, c, x),
            < 4 => (0.0, x, c),
            < 5 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        // m lifts every channel so the largest one reaches value.
        double m = value - c;
        return Color.FromRgb(
            (byte)((r + m) * 255),
            (byte)((g + m) * 255),
            (byte)((b + m) * 255));
    }
}
