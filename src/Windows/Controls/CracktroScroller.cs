/*
 * A WPF Grid that layers three children: a back draw layer (stars, planets, bouncing logo), a
 * Viewport3D holding a tumbling textured card, and a front draw layer (the shooter, the sine-wave
 * text, the water reflection and the rainbow lines). While loaded it hooks
 * CompositionTarget.Rendering. Each frame reads one stopwatch, moves the 3D card, steps the
 * shooter simulation, then invalidates both layers so their OnRender callbacks redraw from the
 * clock. Most motion is a pure function of elapsed seconds. The shooter instead integrates a
 * clamped per-frame delta over mutable object lists that UpdateShooter writes and DrawShooter
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TERMinator.Windows.Controls;

/// <summary>
/// Demo-style scroller: per-glyph rainbow text tracking a sine wave, drawn over a parallax
/// starfield, drifting planets, a bouncing logo and a tumbling 3D splash card, with a small
/// self-playing side-scrolling shooter. Mirrored reflection along a water line below.
/// </summary>
public sealed class CracktroScroller : Grid
{
    /// <summary>
    /// Pixels per second that the text moves left; DrawFront turns it into a wrapping offset.
    /// </summary>
    private const double ScrollSpeed = 140;
    private const double ScrollerFontSize = 32;
    private const double WaveAmplitude = 20;
    /// <summary>
    /// Target y for the vertical middle of a capital M's ink, before the wave offset is added.
    /// </summary>
    private const double ScrollerCenterY = 128;
    /// <summary>
    /// Mirror line: the front layer redraws everything flipped about this y and clips it to the
    /// strip below.
    /// </summary>
    private const double WaterY = 178;
    /// <summary>
    /// Drawn logo width; the height follows from the bitmap's aspect ratio.
    /// </summary>
    private const double LogoWidth = 290;
    private const double SplashWidth = 88;
    private const double SplashHeight = 110;
    private const double CameraFieldOfView = 45;
    /// <summary>
    /// Fly-by timing in seconds: the first starts at t = 9, then one per 17 s cycle. Each has 3.2 s
    /// flying past the camera, 0.8 s out of view and 2.6 s returning, leaving 10.4 s of normal
    /// tumbling. FlyByGone is also the scale growth factor in UpdateSplashCard and the first wave
    /// time.
    /// </summary>
    private const double FlyByFirst = 9;
    private const double FlyByEvery = 17;
    private const double FlyByDuration = 3.2;
    private const double FlyByGone = 0.8;
    private const double FlyByReturn = 2.6;
    /// <summary>
    /// Start is the initial phase as a fraction of each planet's wrap span, Speed is pixels per
    /// second, and crater entries are centre offsets and a radius in pixels. Band colours are
    /// cycled over the drawn stripes.
    /// </summary>
    private static readonly Planet[] Planets = new Planet[]
    {
        new(Start: 0.15, Y: 150, Radius: 12, Speed: 4, Base: Color.FromRgb(0x5A, 0x9B, 0xFF), Bands: Array.Empty<Color>(), Glow: Color.FromRgb(0x88, 0xCC, 0xFF), Ring: false, Craters: Array.Empty<(double, double, double)>()),
        new(Start: 0.75, Y: 58, Radius: 7, Speed: 6, Base: Color.FromRgb(0xB0, 0x7C, 0xE0), Bands: Array.Empty<Color>(), Glow: Color.FromRgb(0xB0, 0x7C, 0xE0), Ring: false, Craters: new (double, double, double)[] { (-2, -1, 1.5), (2.5, 2, 1.2) }),
        new(Start: 0.55, Y: 118, Radius: 30, Speed: 9, Base: Color.FromRgb(0xD9, 0x9A, 0x5B),
            Bands: new[] { Color.FromRgb(0xB8, 0x73, 0x33), Color.FromRgb(0xEA, 0xC0, 0x8A), Color.FromRgb(0x9C, 0x5A, 0x2E), Color.FromRgb(0xE0, 0xA9, 0x6D) },
            Glow: Color.FromRgb(0xFF, 0xCC, 0x88), Ring: true, Craters: Array.Empty<(double, double, double)>()),
        new(Start: 0.02, Y: 46, Radius: 18, Speed: 13, Base: Color.FromRgb(0xC8, 0x50, 0x3C), Bands: Array.Empty<Color>(), Glow: Color.FromRgb(0xFF, 0x77, 0x55), Ring: false,
            Craters: new (double, double, double)[] { (-6, -4, 3), (5, 3, 2.5), (-2, 8, 2), (8, -6, 1.6) }),
        new(Start: 0.90, Y: 172, Radius: 15, Speed: 17, Base: Color.FromRgb(0x2F, 0xB8, 0xA0), Bands: Array.Empty<Color>(), Glow: Color.FromRgb(0x66, 0xFF, 0xDD), Ring: false, Craters: Array.Empty<(double, double, double)>()),
    };
    private static readonly Pen RingOuterPen = FrozenPen(Color.FromArgb(0xB0, 0xE0, 0xCC, 0xA0), 2.5);
    private static readonly Pen RingInnerPen = FrozenPen(Color.FromArgb(0x80, 0xA8, 0x88, 0x60), 1.2);
    /// <summary>
    /// One shared frozen overlay laid on every planet disc to give it a highlight and a dark rim.
    /// </summary>
    private static readonly Brush PlanetShade = CreatePlanetShade();
    /// <summary>
    /// Fire levels run from 1 to 4; FireLevelNames is indexed by the level, so entry 0 is never
    /// shown.
    /// </summary>
    private const int MaxFireLevel = 4;
    /// <summary>
    /// Seconds spent at level 4 before the level drops back to 1.
    /// </summary>
    private const double MaxLevelHoldSeconds = 8;
    private const double PowerUpSpeed = 80;
    private const double DiagonalShotVy = 110;
    /// <summary>
    /// Clamp range for the ship's goal y.
    /// </summary>
    private const double ShipTop = 26;
    private const double ShipBottom = 166;
    /// <summary>
    /// Speeds in pixels per second.
    /// </summary>
    private const double ShotSpeed = 460;
    private const double EnemySpeed = 105;
    private const double PelletSpeed = 120;
    private static readonly string[] FireLevelNames = { "", "SINGLE", "DOUBLE", "TRIPLE", "QUAD" };
    private static readonly Brush CapsuleBrush = FrozenBrush(Color.FromRgb(0xFF, 0x33, 0x22));
    private static readonly Pen CapsulePen = FrozenPen(Color.FromRgb(0xFF, 0xDD, 0x66), 1);
    private static readonly Brush CapsuleShineBrush = FrozenBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF));
    private static readonly Typeface PopupTypeface = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// Ship coordinates are relative to its centre: the nose at x = 15 is where shots spawn, and
    /// the tail at x = -13 is where the flame is drawn.
    /// </summary>
    private static readonly Geometry ShipHull = FrozenPolygon((15, 0), (4, -3), (-9, -4), (-13, -2), (-13, 2), (-9, 4), (4, 3));
    private static readonly Geometry ShipWings = FrozenGeometry(
        Polygon((2, -3), (-8, -10), (-11, -10), (-6, -3)),
        Polygon((2, 3), (-8, 10), (-11, 10), (-6, 3)));
    /// <summary>
    /// Four triangular blades at 90 degree steps, each running from the centre to a tip at radius 9
    /// and back through a point 0.7 rad further on at radius 6.
    /// </summary>
    private static readonly Geometry FanGeometry = FrozenGeometry(Enumerable.Range(0, 4).Select(i => { double ang = i * (Math.PI / 2); return Polygon((0, 0), (Math.Cos(ang) * 9, Math.Sin(ang) * 9), (Math.Cos(ang + 0.7) * 6, Math.Sin(ang + 0.7) * 6)); }).ToArray());
    private static readonly Brush HullBrush = FrozenBrush(Color.FromRgb(0xE0, 0xE0, 0xF0));
    private static readonly Pen HullPen = FrozenPen(Color.FromRgb(0x5A, 0x5A, 0x7A), 0.8);
    private static readonly Brush WingBrush = FrozenBrush(Color.FromRgb(0x22, 0xE6, 0xFF));
    private static readonly Pen WingPen = FrozenPen(Color.FromRgb(0x0A, 0x6A, 0x80), 0.8);
    private static readonly Brush CockpitBrush = FrozenBrush(Color.FromRgb(0xFF, 0x2B, 0xD6));
    private static readonly Brush FlameOuterBrush = FrozenBrush(Color.FromRgb(0xFF, 0x8A, 0x00));
    private static readonly Brush FlameInnerBrush = FrozenBrush(Color.FromRgb(0xFF, 0xFF, 0xAA));
    private static readonly Brush ShotGlowBrush = FrozenBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0x55));
    private static readonly Brush ShotCoreBrush = FrozenBrush(Color.FromRgb(0xFF, 0xFF, 0xCC));
    private static readonly Brush FanBrush = FrozenBrush(Color.FromRgb(0xFF, 0xAA, 0x00));
    private static readonly Pen FanPen = FrozenPen(Color.FromRgb(0xFF, 0x33, 0x33), 1);
    private static readonly Brush PelletBrush = FrozenBrush(Color.FromRgb(0xFF, 0x55, 0xFF));
    private static readonly Color[] SparkColors = { Color.FromRgb(0xFF, 0xFF, 0xAA), Color.FromRgb(0xFF, 0xAA, 0x00), Color.FromRgb(0xFF, 0x55, 0x55) };

    private readonly string _text;
    /// <summary>
    /// The single time source, started on Loaded and stopped on Unloaded; updates and both draw
    /// layers read it.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Per-character cache of the outline geometry at the origin and its advance width, filled by
    /// Glyph.
    /// </summary>
    private readonly Dictionary<char, (Geometry Geometry, double Width)> _glyphs = new();
    /// <summary>
    /// Sum of all advances; zero doubles as the "not measured yet" flag in EnsureGlyphs.
    /// </summary>
    private double _textWidth;
    private double _glyphTop;
    /// <summary>
    /// Loaded lazily by DrawLogo; a failed load leaves null, and the next draw tries again.
    /// </summary>
    private BitmapSource? _logo;
    /// <summary>
    /// X spans 0 to 2000 and only sets the phase; y spans the 220 px height; layer 0 to 2 sets
    /// speed, brightness and size.
    /// </summary>
    private readonly (double X, double Y, int Layer)[] _stars;
    private readonly DrawLayer _backLayer;
    private readonly DrawLayer _frontLayer;
    /// <summary>
    /// Looks down negative z; UpdateSplashCard sets its position each frame so that the z = 0 plane
    /// maps one unit to one pixel.
    /// </summary>
    private readonly PerspectiveCamera _camera = new() { FieldOfView = CameraFieldOfView, LookDirection = new Vector3D(0, 0, -1), UpDirection = new Vector3D(0, 1, 0) };
    /// <summary>
    /// Applied in X, Y, Z order and then followed by _splashPosition inside the card's transform
    /// group; the angles are rewritten every frame.
    /// </summary>
    private readonly AxisAngleRotation3D _tumbleX = new(new Vector3D(1, 0, 0), 0);
    private readonly AxisAngleRotation3D _tumbleY = new(new Vector3D(0, 1, 0), 0);
    private readonly AxisAngleRotation3D _tumbleZ = new(new Vector3D(0, 0, 1), 0);
    private readonly TranslateTransform3D _splashPosition = new();
    /// <summary>
    /// Live shooter objects. Updates mark finished items by moving them out of range, and RemoveAll
    /// filters then drop them, so no list is edited while it is being enumerated.
    /// </summary>
    private readonly List<Shot> _shots = new();
    private readonly List<Enemy> _enemies = new();
    private readonly List<Pellet> _pellets = new();
    private readonly List<Spark> _sparks = new();
    private readonly List<ShockRing> _rings = new();
    private readonly List<PowerUp> _powerUps = new();
    private readonly List<Popup> _popups = new();
    private int _fireLevel = 1;
    private double _maxLevelSince;
    private double _nextPowerUpTime = 2;
    /// <summary>
    /// Unseeded, so the shooter plays differently on each run, unlike the fixed star layout.
    /// </summary>
    private readonly Random _rng = new();
    private double _shipX = 42;
    private double _shipY = 95;
    /// <summary>
    /// The time of the previous update, used to derive dt.
    /// </summary>
    private double _lastShooterTime;
    private double _nextShotTime;
    /// <summary>
    /// Wave state: the first wave is due at 0.8 s. The other fields hold the enemies still to
    /// enter, when the next one enters, and the shared centre line of the wave.
    /// </summary>
    private double _nextWaveTime = FlyByGone;
    private int _waveSpawnsLeft;
    private double _nextSpawnTime;
    private double _waveBaseY;

    /// <summary>
    /// Builds the fixed-height control and its children. They are added in the order back layer,
    /// viewport, front layer, so the 3D card appears between the background and the game and text.
    /// </summary>
    public CracktroScroller(string text)
    {
        _text = text;
        Height = 220;
        ClipToBounds = true;
        Background = Brushes.Black;

        // A fixed seed gives the same star layout on every run.
        var random = new Random(1989);
        _stars = new (double X, double Y, int Layer)[140];
        for (int i = 0; i < _stars.Length; i++)
        {
            _stars[i] = (random.NextDouble() * 2000, random.NextDouble() * 220, random.Next(3));
        }

        _backLayer = new DrawLayer(DrawBack);
        _frontLayer = new DrawLayer(DrawFront);
        var viewport = new Viewport3D { Camera = _camera, IsHitTestVisible = false, ClipToBounds = true };
        ModelVisual3D? card = BuildSplashCard();
        // If the card cannot be built, the viewport is still added but stays empty.
        if (card is not null)
        {
            viewport.Children.Add(card);
        }
        Children.Add(_backLayer);
        Children.Add(viewport);
        Children.Add(_frontLayer);
        // CompositionTarget.Rendering is a static event, so unhooking it on Unloaded stops the
        // per-frame work once the control leaves the tree. Loading again re-hooks it and resumes
        // the clock.
        Loaded += (_, _) => { _clock.Start(); CompositionTarget.Rendering += OnFrame; };
        Unloaded += (_, _) => { CompositionTarget.Rendering -= OnFrame; _clock.Stop(); };
    }

    /// <summary>
    /// State is updated before the invalidation so that the following OnRender calls see it; the
    /// layers read the clock again, so their time is slightly later than t.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        double t = _clock.Elapsed.TotalSeconds;
        UpdateSplashCard(t);
        UpdateShooter(t);
        _backLayer.InvalidateVisual();
        _frontLayer.InvalidateVisual();
    }

    private void DrawBack(DrawingContext dc)
    {
        double width = ActualWidth;
        if (width <= 0 || ActualHeight <= 0)
        {
            return;
        }

        double t = _clock.Elapsed.TotalSeconds;
        DrawStars(dc, width, t);
        DrawPlanets(dc, width, t);
        DrawLogo(dc, width, t);
    }

    /// <summary>
    /// The gradient origin sits up and to the left of the centre, giving a highlight there. The
    /// stops go from faint white at the centre to clear by 0.35, then darken to nearly opaque black
    /// at the rim.
    /// </summary>
    private static Brush CreatePlanetShade()
    {
        var shade = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.32, 0.30),
            Center = new Point(0.40, 0.38),
            RadiusX = 0.75,
            RadiusY = 0.75,
        };
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0x45, 255, 255, 255), 0.0));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0, 0, 0), 0.35));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0xC8, 0, 0, 0), 0.95));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0xE6, 0, 0, 0), 1.0));
        shade.Freeze();
        return shade;
    }

    /// <summary>
    /// Each planet wraps leftward over a span of width + 2r + 160. Example: width 800, r 30 gives
    /// span 1020; at t = 0 with Start 0.55 the offset is 561, so x = 800 + 30 + 80 − 561 = 349.
    /// Planets more than 2r + 10 beyond either edge are skipped.
    /// </summary>
    private static void DrawPlanets(DrawingContext dc, double width, double t)
    {
        // All planets share 80% opacity; the matching Pop is the last line of the method.
        dc.PushOpacity(0.8);
        foreach (Planet p in Planets)
        {
            double r = p.Radius;
            double span = width + 2 * r + 160;
            double x = width + r + 80 - ((t * p.Speed) + (p.Start * span)) % span;
            if (x < -r * 2 - 10 || x > width + r * 2 + 10)
            {
                continue;
            }

            var center = new Point(x, p.Y);
            // Built for each planet on each frame because the colour differs. Over a radius of
            // 1.3r the glow starts at 0.78 × 1.3r ≈ 1.01r, just outside the disc.
            var glow = new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0x55, p.Glow.R, p.Glow.G, p.Glow.B), 0.78));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, p.Glow.R, p.Glow.G, p.Glow.B), 1.0));
            dc.DrawEllipse(glow, null, center, r * 1.3, r * 1.3);
            // The ring is drawn in two halves: the back half before the body, so the disc covers
            // it, and the front half after it.
            if (p.Ring)
            {
                DrawRingHalf(dc, center, r, back: true);
            }

            // The clip keeps the base fill, the bands, the craters and the shade inside the
            // circle; the Pop below removes it before the front ring half is drawn.
            dc.PushClip(new EllipseGeometry(center, r, r));
            dc.DrawRectangle(new SolidColorBrush(p.Base), null, new Rect(x - r, p.Y - r, 2 * r, 2 * r));
            if (p.Bands.Length > 0)
            {
                // Nine equal stripes are measured, but only the even ones (0, 2, 4, 6, 8) are
                // painted, cycling through Bands. The wobble depends only on the stripe index, so
                // the band pattern is static.
                double bandHeight = (2 * r) / 9;
                for (int i = 0; i < 9; i += 2)
                {
                    Color c = p.Bands[(i / 2) % p.Bands.Length];
                    double wobble = Math.Sin(i * 1.7) * bandHeight * 0.3;
                    dc.DrawRectangle(new SolidColorBrush(c), null, new Rect(x - r, (p.Y - r) + (i * bandHeight) + wobble, 2 * r, bandHeight * 0.9));
                }
            }

            foreach ((double cx, double cy, double cr) in p.Craters)
            {
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0)), null, new Point(x + cx, p.Y + cy), cr, cr);
            }

            dc.DrawEllipse(PlanetShade, null, center, r, r);
            dc.Pop();
            if (p.Ring)
            {
                DrawRingHalf(dc, center, r, back: false);
            }
        }

        dc.Pop();
    }

    /// <summary>
    /// The ring is tilted −18 degrees about the centre. The clip keeps the upper half of the
    /// rotated frame for the back pass and the lower half for the front pass. The two Pops undo the
    /// clip and then the rotation.
    /// </summary>
    private static void DrawRingHalf(DrawingContext dc, Point center, double r, bool back)
    {
        dc.PushTransform(new RotateTransform(-18, center.X, center.Y));
        dc.PushClip(new RectangleGeometry(back
            ? new Rect(center.X - 3 * r, center.Y - 3 * r, 6 * r, 3 * r)
            : new Rect(center.X - 3 * r, center.Y, 6 * r, 3 * r)));
        dc.DrawEllipse(null, RingOuterPen, center, r * 1.9, r * 0.45);
        dc.DrawEllipse(null, RingInnerPen, center, r * 1.55, r * 0.33);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Layer speeds are 25, 80 and 135 px/s, brightness 90, 170 and 250, and only layer 2 stars are
    /// 2 px. Example: width 800, x0 100, layer 0, t 10 gives (100 + 250) % 804 = 350, so x = 450.
    /// </summary>
    private void DrawStars(DrawingContext dc, double width, double t)
    {
        foreach ((double x0, double y, int layer) in _stars)
        {
            double layerSpeed = 25 + layer * 55;
            double x = width - ((x0 + (t * layerSpeed)) % (width + 4));
            byte bright = (byte)(90 + layer * 80);
            double size = layer == 2 ? 2 : 1;
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(bright, bright, bright)), null, new Rect(x, y, size, size));
        }
    }

    /// <summary>
    /// The logo sways about the centre by ±35% of the spare width. It bounces with y = 4 at |sin| =
    /// 1 and y = 20 when sin = 0.
    /// </summary>
    private void DrawLogo(DrawingContext dc, double width, double t)
    {
        _logo ??= LoadLumaKeyedLogo();
        if (_logo is null)
        {
            return;
        }

        double logoHeight = LogoWidth * _logo.PixelHeight / _logo.PixelWidth;
        double x = ((width - LogoWidth) / 2) + (Math.Sin(t * 0.9) * (width - LogoWidth) * 0.35);
        double y = 4 + ((1 - Math.Abs(Math.Sin(t * 2.4))) * 16);
        dc.DrawImage(_logo, new Rect(x, y, LogoWidth, logoHeight));
    }

    /// <summary>
    /// Builds an 88 × 110 card centred at the origin, rotated by the three tumble axes and then
    /// translated by _splashPosition. Any exception while building yields null.
    /// </summary>
    private ModelVisual3D? BuildSplashCard()
    {
        try
        {
            var source = new BitmapImage(new Uri("pack://application:,,,/Assets/splash_screen.png"));
            source.Freeze();
            var mesh = new MeshGeometry3D();
            var hw = SplashWidth / 2;
            var hh = SplashHeight / 2;
            mesh.Positions = new Point3DCollection
            {
                new Point3D(-hw, -hh, 0),
                new Point3D(hw, -hh, 0),
                new Point3D(hw, hh, 0),
                new Point3D(-hw, hh, 0),
            };
            // V is flipped because mesh y points up while image rows run down.
            mesh.TextureCoordinates = new PointCollection { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) };
            // Triangles 0-1-2 and 0-2-3 wind counter-clockwise seen from +z, so the front material
            // faces the camera when the card is unrotated.
            mesh.TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 };

            var rotation = new Transform3DGroup();
            rotation.Children.Add(new RotateTransform3D(_tumbleX));
            rotation.Children.Add(new RotateTransform3D(_tumbleY));
            rotation.Children.Add(new RotateTransform3D(_tumbleZ));
            rotation.Children.Add(_splashPosition);

            // An emissive layer keeps the image visible whatever the lighting; the back face is
            // tinted grey with a weaker glow.
            var frontMaterial = new MaterialGroup();
            frontMaterial.Children.Add(new DiffuseMaterial(new ImageBrush(source)));
            frontMaterial.Children.Add(new EmissiveMaterial(new ImageBrush(source) { Opacity = 0.5 }));

            var backMaterial = new MaterialGroup();
            backMaterial.Children.Add(new DiffuseMaterial(new ImageBrush(source)) { Color = Color.FromRgb(0xB0, 0xB0, 0xB0) });
            backMaterial.Children.Add(new EmissiveMaterial(new ImageBrush(source) { Opacity = 0.35 }));
            var geometry = new GeometryModel3D(mesh, frontMaterial)
            {
                BackMaterial = backMaterial,
                Transform = rotation,
            };

            // The lights sit in the same group as the card, so they light it.
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(144, 144, 144)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(160, 160, 160), new Vector3D(0.25, -0.3, -1)));
            lights.Children.Add(geometry);
            return new ModelVisual3D { Content = lights };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Places the camera so the view is one pixel per unit at z = 0, then picks the card's depth
    /// and offset for an on-screen size and position. It applies the fly-by phases and sets the
    /// tumble angles.
    /// </summary>
    private void UpdateSplashCard(double t)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // With a 45 degree field of view at this distance, one world unit on the z = 0 plane
        // spans one pixel.
        double distance = (width / 2) / Math.Tan(Math.PI / 8);
        // Example: width 800 gives distance = 400 / tan(22.5°) ≈ 965.7.
        _camera.Position = new Point3D(0, 0, distance);

        // Phase runs from 0 to 1, so scale runs from 0.45 to 1.25.
        double phase = 0.5 + (0.5 * Math.Sin(t * 0.55));
        double scale = 0.45 + (FlyByGone * phase * phase);
        // Apparent size goes as distance / (distance − depth), so this depth makes the card appear
        // scale times its world size. Example: scale 0.5 gives depth = −distance, twice as far
        // away and half the size.
        double depth = distance * (1 - (1 / scale));
        // The on-screen half diagonal bounds the tumbling card, so the sway amplitude keeps it
        // inside the width. Vertically it stays about y = 89. The division by scale turns screen
        // pixels into world units at that depth, and y is negated because screen y runs down.
        double halfDiagonal = Math.Sqrt((SplashWidth * SplashWidth) + (SplashHeight * SplashHeight)) / 2 * scale;
        double screenX = (width / 2) + (Math.Sin(t * 0.63) * Math.Max(0, (width / 2) - halfDiagonal));
        double screenY = 89 + (Math.Sin(t * 1.21) * Math.Max(0, 89 - halfDiagonal));
        double offsetX = (screenX - (width / 2)) / scale;
        double offsetY = ((height / 2) - screenY) / scale;
        if (t >= FlyByFirst)
        {
            double flyByCycle = (t - FlyByFirst) % FlyByEvery;
            if (flyByCycle < FlyByDuration)
            {
                // Depth eases quadratically toward 1.2 × distance, behind the camera, so the card
                // flies through it. The offsets shrink to zero by progress 0.625, so it passes
                // through the centre.
                double progress = flyByCycle / FlyByDuration;
                double eased = progress * progress;
                depth += (distance * 1.2 - depth) * eased;
                double settle = 1 - Math.Min(1, progress * 1.6);
                offsetX *= settle;
                offsetY *= settle;
            }
            else if (flyByCycle < FlyByDuration + FlyByGone)
            {
                // Parked behind the camera, out of view.
                depth = distance * 1.2;
            }
            else if (flyByCycle < FlyByDuration + FlyByGone + FlyByReturn)
            {
                // The card returns from −14 × distance with a cubic ease-out back to its normal
                // depth and offsets.
                double progress = (flyByCycle - FlyByDuration - FlyByGone) / FlyByReturn;
                double eased = 1 - Math.Pow(1 - progress, 3);
                double farBack = -distance * 14;
                depth = farBack + ((depth - farBack) * eased);
                offsetX *= eased;
                offsetY *= eased;
            }
        }

        _splashPosition.OffsetX = offsetX;
        _splashPosition.OffsetY = offsetY;
        _splashPosition.OffsetZ = depth;
        // Different rates on each axis make the tumble irregular.
        _tumbleY.Angle = (t * 97) % 360;
        _tumbleX.Angle = (t * 53) % 360;
        _tumbleZ.Angle = (t * 31) % 360;
    }

    /// <summary>
    /// Advances the game in a fixed order: waves and spawns, enemies and their fire, power-ups,
    /// ship steering, pickups, the fire-level timeout, firing, and motion. Hit tests follow, then
    /// the particles. dt is clamped to 0–0.05 s so a stall or the first frame cannot jump objects
    /// far.
    /// </summary>
    private void UpdateShooter(double t)
    {
        double width = ActualWidth;
        if (width <= 0)
        {
            return;
        }

        double dt = Math.Clamp(t - _lastShooterTime, 0, 0.05);
        _lastShooterTime = t;
        // Waves come every 2.6–4.0 s: five enemies 0.2 s apart on a base y between 45 and 150.
        if (t >= _nextWaveTime)
        {
            _waveSpawnsLeft = 5;
            _nextSpawnTime = t;
            _waveBaseY = 45 + (_rng.NextDouble() * 105);
            _nextWaveTime = t + 2.6 + (_rng.NextDouble() * 1.4);
        }

        // At most one enemy enters per frame.
        if (_waveSpawnsLeft > 0 && t >= _nextSpawnTime)
        {
            _enemies.Add(new Enemy { X = width + 12, Y = _waveBaseY, BaseY = _waveBaseY });
            _waveSpawnsLeft--;
            _nextSpawnTime = t + 0.2;
        }

        foreach (Enemy enemy in _enemies)
        {
            enemy.X -= EnemySpeed * dt;
            // The y follows a sine of the enemy's own x, so every member of a wave traces the same
            // path, ±24 px.
            enemy.Y = enemy.BaseY + (Math.Sin(enemy.X * 0.035) * 24);
            // Each enemy fires at most once, only while between 80 px ahead of the ship and 80% of
            // the width, with a 1.2% chance per frame. The pellet is aimed at the ship's current
            // position; the length floor of 1 avoids division by zero.
            if (!enemy.Fired && enemy.X < width * 0.8 && enemy.X > _shipX + 80 && _rng.NextDouble() < 0.012)
            {
                enemy.Fired = true;
                double dx = _shipX - enemy.X;
                double dy = _shipY - enemy.Y;
                double length = Math.Max(1, Math.Sqrt((dx * dx) + (dy * dy)));
                _pellets.Add(new Pellet { X = enemy.X, Y = enemy.Y, Vx = (dx / length) * PelletSpeed, Vy = (dy / length) * PelletSpeed });
            }
        }

        _enemies.RemoveAll(enemy => enemy.X < -20);
        // Capsules appear every 1.8–2.6 s at y 40–160 and bob ±6 px, with a phase taken from
        // BaseY.
        if (t >= _nextPowerUpTime)
        {
            double powerUpY = 40 + (_rng.NextDouble() * 120);
            _powerUps.Add(new PowerUp { X = width + 10, Y = powerUpY, BaseY = powerUpY });
            _nextPowerUpTime = t + 1.8 + (_rng.NextDouble() * 0.8);
        }

        foreach (PowerUp powerUp in _powerUps)
        {
            powerUp.X -= PowerUpSpeed * dt;
            powerUp.Y = powerUp.BaseY + (Math.Sin((t * 3) + powerUp.BaseY) * 6);
        }

        // The ship's x sways between 26 and 58.
        _shipX = 42 + (Math.Sin(t * 0.7) * 16);
        // Target choice: the nearest capsule ahead if it lies within 70% of the width, else the
        // nearest enemy at least 30 px ahead, else any capsule ahead. Failing all of these, an
        // idle sine from 50 to 140 is used. The ship then moves at most 95 px/s toward the clamped
        // goal.
        PowerUp? bestPower = _powerUps.Where(powerUp => powerUp.X > _shipX).MinBy(powerUp => powerUp.X);
        Enemy? bestEnemy = _enemies.Where(enemy => enemy.X > _shipX + 30).MinBy(enemy => enemy.X);
        double? targetY = bestPower is not null && bestPower.X < width * 0.7 ? bestPower.Y : bestEnemy?.Y;
        targetY ??= bestPower?.Y;
        double goalY = Math.Clamp(targetY ?? 95 + (Math.Sin(t * 0.9) * 45), ShipTop, ShipBottom);
        _shipY += Math.Clamp(goalY - _shipY, -95 * dt, 95 * dt);

        // Pickup box is ±14 px by ±12 px. A capsule taken at level 4 shows "MAX" and does not
        // restart the hold timer; reaching level 4 starts it.
        foreach (PowerUp powerUp in _powerUps)
        {
            if (Math.Abs(powerUp.X - _shipX) >= 14 || Math.Abs(powerUp.Y - _shipY) >= 12)
            {
                continue;
            }

            powerUp.X = -100;
            string shownLabel = "MAX";
            if (_fireLevel < MaxFireLevel)
            {
                _fireLevel++;
                shownLabel = FireLevelNames[_fireLevel];
                if (_fireLevel == MaxFireLevel)
                {
                    _maxLevelSince = t;
                }
            }

            _rings.Add(new ShockRing { X = _shipX, Y = _shipY, Color = Color.FromRgb(0x55, 0xFF, 0xFF) });
            _popups.Add(new Popup { X = _shipX, Y = _shipY - 14, Text = shownLabel });
        }

        _powerUps.RemoveAll(powerUp => powerUp.X < -15);
        // After 8 s at level 4 the level drops to 1.
        if (_fireLevel == MaxFireLevel && t - _maxLevelSince > MaxLevelHoldSeconds)
        {
            _fireLevel = 1;
            _popups.Add(new Popup { X = _shipX, Y = _shipY - 14, Text = "POWER DOWN" });
        }

        // A volley every 0.2 s. Level 1 fires one shot; level 2 fires two parallel shots 8 px
        // apart. Level 3 fires one straight shot plus two diagonals, and level 4 fires two
        // parallel shots plus two diagonals. The diagonals are about atan(110/460) ≈ 13.4 degrees.
        if (t >= _nextShotTime)
        {
            double shipNoseX = _shipX + 15;
            switch (_fireLevel)
            {
                case 1: Fire(shipNoseX, _shipY, 0); break;
                case 2:
                    Fire(shipNoseX, _shipY - 4, 0);
                    Fire(shipNoseX, _shipY + 4, 0);
                    break;
                case 3:
                    Fire(shipNoseX, _shipY, 0);
                    Fire(shipNoseX, _shipY, -DiagonalShotVy);
                    Fire(shipNoseX, _shipY, DiagonalShotVy);
                    break;
                default:
                    Fire(shipNoseX, _shipY - 4, 0);
                    Fire(shipNoseX, _shipY + 4, 0);
                    Fire(shipNoseX, _shipY, -DiagonalShotVy);
                    Fire(shipNoseX, _shipY, DiagonalShotVy);
                    break;
            }

            _nextShotTime = t + 0.20;
        }

        foreach (Shot shot in _shots)
        {
            shot.X += ShotSpeed * dt;
            shot.Y += shot.Vy * dt;
        }

        // Popups rise 25 px/s and are removed after 0.9 s.
        foreach (Popup popup in _popups)
        {
            popup.Age += dt;
            popup.Y -= 25 * dt;
        }

        _popups.RemoveAll(popup => popup.Age >= 0.9);
        foreach (Pellet pellet in _pellets)
        {
            pellet.X += pellet.Vx * dt;
            pellet.Y += pellet.Vy * dt;
            // A pellet that reaches the ship makes a small burst with no ring and is removed; the
            // ship itself is unaffected.
            if (Math.Abs(pellet.X - _shipX) < 9 && Math.Abs(pellet.Y - _shipY) < 6)
            {
                Burst(pellet.X, pellet.Y, 4, false);
                pellet.X = -100;
            }
        }

        _pellets.RemoveAll(pellet => pellet.X < -10 || pellet.X > width + 10 || pellet.Y < -10 || pellet.Y > 230);
        // Each shot removes at most the first enemy in its ±10 by ±9 box and is then moved past
        // the right edge, so the cleanup below drops it.
        foreach (Shot shot in _shots)
        {
            Enemy? hit = _enemies.FirstOrDefault(enemy => Math.Abs(enemy.X - shot.X) < 10 && Math.Abs(enemy.Y - shot.Y) < 9);
            if (hit is null)
            {
                continue;
            }

            Burst(hit.X, hit.Y, 14, true);
            _enemies.Remove(hit);
            shot.X = width + 100;
        }

        _shots.RemoveAll(shot => shot.X > width + 10 || shot.Y < -10 || shot.Y > 230);
        foreach (Spark spark in _sparks)
        {
            spark.Age += dt;
            spark.X += spark.Vx * dt;
            spark.Y += spark.Vy * dt;
            // Sparks lose 3% of their speed per frame, so the drag depends on the frame rate.
            spark.Vx *= 0.97;
            spark.Vy *= 0.97;
        }

        _sparks.RemoveAll(spark => spark.Age >= spark.Life);
        foreach (ShockRing ring in _rings)
        {
            ring.Age += dt;
        }

        _rings.RemoveAll(ring => ring.Age >= 0.35);
    }

    /// <summary>
    /// Every shot moves right at ShotSpeed; only its vertical speed varies.
    /// </summary>
    private void Fire(double x, double y, double vy)
    {
        _shots.Add(new Shot { X = x, Y = y, Vy = vy });
    }

    /// <summary>
    /// Sprays count sparks at random angles at 40–160 px/s, each lasting 0.3–0.6 s; when ring is
    /// set it adds a shockwave in the default gold.
    /// </summary>
    private void Burst(double x, double y, int count, bool ring)
    {
        for (int i = 0; i < count; i++)
        {
            double angle = _rng.NextDouble() * Math.PI * 2;
            double speed = 40 + (_rng.NextDouble() * 120);
            _sparks.Add(new Spark
            {
                X = x,
                Y = y,
                Vx = Math.Cos(angle) * speed,
                Vy = Math.Sin(angle) * speed,
                Life = 0.3 + (_rng.NextDouble() * 0.3),
                Color = SparkColors[_rng.Next(SparkColors.Length)],
            });
        }

        if (ring)
        {
            _rings.Add(new ShockRing { X = x, Y = y });
        }
    }

    /// <summary>
    /// Draws pellets, capsules, shots, enemies, the ship, sparks, rings and popups, in that order,
    /// so later items are on top. DrawFront calls this twice per frame, the second time mirrored,
    /// and each call draws a new random flame length from _rng.
    /// </summary>
    private void DrawShooter(DrawingContext dc, double t)
    {
        foreach (Pellet pellet in _pellets)
        {
            dc.DrawEllipse(PelletBrush, null, new Point(pellet.X, pellet.Y), 3, 3);
            dc.DrawEllipse(Brushes.White, null, new Point(pellet.X, pellet.Y), 1.2, 1.2);
        }

        foreach (PowerUp powerUp in _powerUps)
        {
            double pulse = 0.5 + (0.5 * Math.Sin(t * 10));
            // The halo alpha pulses between 0x40 and 0x90.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(0x40 + (0x50 * pulse)), 0x55, 0xFF, 0xFF)), null, new Point(powerUp.X, powerUp.Y), 11, 11);
            dc.DrawRoundedRectangle(CapsuleBrush, CapsulePen, new Rect(powerUp.X - 7, powerUp.Y - 5, 14, 10), 5, 5);
            dc.DrawRectangle(CapsuleShineBrush, null, new Rect(powerUp.X - 4, powerUp.Y - 3, 5, 1.5));
        }

        foreach (Shot shot in _shots)
        {
            bool diagonal = shot.Vy != 0;
            if (diagonal)
            {
                // Diagonal shots are rotated about their tail point to match their direction of
                // travel.
                dc.PushTransform(new RotateTransform(Math.Atan2(shot.Vy, ShotSpeed) * 180 / Math.PI, shot.X, shot.Y));
            }

            dc.DrawRectangle(ShotGlowBrush, null, new Rect(shot.X - 3, shot.Y - 2.5, 18, 5));
            dc.DrawRectangle(ShotCoreBrush, null, new Rect(shot.X, shot.Y - 1, 12, 2));
            if (diagonal)
            {
                dc.Pop();
            }
        }

        foreach (Enemy enemy in _enemies)
        {
            // Translate to the enemy, spin the fan at 480 degrees per second, pop the spin, draw
            // the hub dot, then pop the translation.
            dc.PushTransform(new TranslateTransform(enemy.X, enemy.Y));
            dc.PushTransform(new RotateTransform((t * 480) % 360));
            dc.DrawGeometry(FanBrush, FanPen, FanGeometry);
            dc.Pop();
            dc.DrawEllipse(Brushes.White, null, new Point(0, 0), 2, 2);
            dc.Pop();
        }

        dc.PushTransform(new TranslateTransform(_shipX, _shipY));
        // The flame is 5–11 px long, rebuilt on every draw.
        double flame = 5 + (_rng.NextDouble() * 6);
        dc.DrawGeometry(FlameOuterBrush, null, FrozenPolygon((-13, -2.5), (-13 - flame, 0), (-13, 2.5)));
        dc.DrawGeometry(FlameInnerBrush, null, FrozenPolygon((-13, -1.2), (-13 - (flame * 0.55), 0), (-13, 1.2)));
        dc.DrawGeometry(WingBrush, WingPen, ShipWings);
        dc.DrawGeometry(HullBrush, HullPen, ShipHull);
        dc.DrawEllipse(CockpitBrush, null, new Point(3, -1), 3, 1.6);
        dc.Pop();

        foreach (Spark spark in _sparks)
        {
            // Alpha falls linearly to zero at the end of the spark's life.
            byte alpha = (byte)(255 * (1 - (spark.Age / spark.Life)));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(alpha, spark.Color.R, spark.Color.G, spark.Color.B)), null, new Rect(spark.X - 1, spark.Y - 1, 2, 2));
        }

        foreach (ShockRing ring in _rings)
        {
            var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(255 * (1 - (ring.Age / 0.35))), ring.Color.R, ring.Color.G, ring.Color.B)), 1.5);
            // The radius grows from 4 px at 70 px/s, reaching about 28.5 px at 0.35 s, while the
            // alpha fades.
            double radius = 4 + (ring.Age * 70);
            dc.DrawEllipse(null, pen, new Point(ring.X, ring.Y), radius, radius);
        }

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (Popup popup in _popups)
        {
            // Fully opaque for the first 60% of the 0.9 s life, then fading. Example: age 0.63
            // gives (1 − 0.7) × 2.5 = 0.75, so alpha 191.
            byte alpha = (byte)(255 * Math.Min(1, (1 - (popup.Age / 0.9)) * 2.5));
            FormattedText text = new(popup.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, PopupTypeface, 11, new SolidColorBrush(Color.FromArgb(alpha, 0x55, 0xFF, 0xFF)), pixelsPerDip);
            dc.DrawText(text, new Point(popup.X - (text.Width / 2), popup.Y - (text.Height / 2)));
        }
    }

    /// <summary>
    /// The first point starts a closed, filled figure and the rest follow as one polyline; an empty
    /// array throws on points[0].
    /// </summary>
    private static PathFigure Polygon(params (double X, double Y)[] points)
    {
        var figure = new PathFigure { StartPoint = new Point(points[0].X, points[0].Y), IsClosed = true, IsFilled = true };
        figure.Segments.Add(new PolyLineSegment(points.Skip(1).Select(p => new Point(p.X, p.Y)), true));
        return figure;
    }

    private static Geometry FrozenPolygon(params (double X, double Y)[] points)
    {
        return FrozenGeometry(Polygon(points));
    }

    /// <summary>
    /// Freezing makes these objects immutable, which lets them live in static fields and be shared
    /// across frames.
    /// </summary>
    private static Geometry FrozenGeometry(params PathFigure[] figures)
    {
        var geometry = new PathGeometry(figures);
        geometry.Freeze();
        return geometry;
    }

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(Color color, double thickness)
    {
        var pen = new Pen(FrozenBrush(color), thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Draws the shooter and the text, then the water. The water clips to the strip below WaterY,
    /// fills it with a dark gradient, and redraws both flipped at 32% opacity. Rainbow lines follow
    /// at the top, the water line and the bottom.
    /// </summary>
    private void DrawFront(DrawingContext dc)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Must run before the offset is computed, since it fills _textWidth.
        EnsureGlyphs();
        double t = _clock.Elapsed.TotalSeconds;
        DrawShooter(dc, t);
        // The offset wraps over text width plus control width, so the text enters at the right
        // edge and leaves fully past the left before restarting.
        double offset = (t * ScrollSpeed) % (_textWidth + width);
        double startX = width - offset;

        DrawScroller(dc, width, t, startX, false);

        dc.PushClip(new RectangleGeometry(new Rect(0, WaterY, width, height - WaterY)));
        dc.DrawRectangle(new LinearGradientBrush(Color.FromArgb(0xD0, 0x02, 0x0A, 0x30), Color.FromArgb(0xF0, 0, 0, 0x08), 90), null, new Rect(0, WaterY, width, height - WaterY));
        // The mirror maps y to 2 × WaterY − y. Example: y 160 goes to 196; y 128 goes to 228,
        // which falls outside the 220 px height.
        dc.PushTransform(new MatrixTransform(1, 0, 0, -1, 0, 2 * WaterY));
        dc.PushOpacity(64.0 / 200.0);
        DrawShooter(dc, t);
        DrawScroller(dc, width, t, startX, true);
        // The three Pops undo the opacity, the mirror and the clip.
        dc.Pop();
        dc.Pop();
        dc.Pop();
        DrawRainbowLine(dc, width, 0, 2, t);
        DrawRainbowLine(dc, width, WaterY - 1, 1, t + 0.5);
        DrawRainbowLine(dc, width, height - 2, 2, t + 1.0);
    }

    /// <summary>
    /// Walks the characters from startX, accumulating advances. It stops at the first glyph whose
    /// left edge is past the right edge and skips drawing glyphs fully off the left or blank, while
    /// still advancing. Each glyph's y and hue come from its screen x and the time, so both the
    /// wave and the colours travel.
    /// </summary>
    private void DrawScroller(DrawingContext dc, double width, double t, double startX, bool reflection)
    {
        double x = startX;
        int index = 0;
        foreach (char c in _text)
        {
            (Geometry geometry, double advance) = Glyph(c);
            if (x > width)
            {
                break;
            }

            if (x + advance < 0 || char.IsWhiteSpace(c))
            {
                x += advance;
                index++;
                continue;
            }

            // Subtracting _glyphTop puts the middle of an M at ScrollerCenterY, then adds the ±20
            // px wave.
            double y = ScrollerCenterY - _glyphTop + (Math.Sin((x * 0.018) + (t * 4.2)) * WaveAmplitude);
            // Only the reflection gets a horizontal shimmer of ±2.5 px, varied per character
            // index.
            double shimmer = reflection ? Math.Sin((t * 6) + (index * 0.9)) * 2.5 : 0;
            // The hue moves 0.6 degrees per pixel and 220 degrees per second.
            Color baseColor = Hsv((x * 0.6) + (t * 220), 0.85, 1);
            if (!reflection)
            {
                // A black drop shadow at +3, +3, drawn only for the upright text.
                dc.PushTransform(new TranslateTransform(x + 3, y + 3));
                dc.DrawGeometry(Brushes.Black, null, geometry);
                dc.Pop();
            }

            dc.PushTransform(new TranslateTransform(x + shimmer, y));
            // The fill is white at the top and reaches the hue by 55% of the glyph height; the
            // outline is a darkened hue.
            var fill = new LinearGradientBrush(Colors.White, baseColor, 90);
            fill.GradientStops[0].Offset = 0.05;
            fill.GradientStops[1].Offset = 0.55;
            dc.DrawGeometry(fill, new Pen(new SolidColorBrush(Darken(baseColor)), 1), geometry);
            dc.Pop();
            x += advance;
            index++;
        }
    }

    /// <summary>
    /// Seven stops across the width, 60 degrees of hue apart and shifted 180 degrees per second;
    /// the first and last stops share a colour.
    /// </summary>
    private static void DrawRainbowLine(DrawingContext dc, double width, double y, double thickness, double t)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        for (int i = 0; i <= 6; i++)
        {
            brush.GradientStops.Add(new GradientStop(Hsv((i * 60) + (t * 180), 1, 1), i / 6.0));
        }

        dc.DrawRectangle(brush, null, new Rect(0, y, width, thickness));
    }

    /// <summary>
    /// Runs once, when _textWidth first becomes positive; empty text leaves it at zero, so the
    /// measurement repeats on each call. _glyphTop is the vertical middle of the M's ink bounds.
    /// </summary>
    private void EnsureGlyphs()
    {
        if (_textWidth > 0)
        {
            return;
        }

        _textWidth = _text.Sum(c => Glyph(c).Width);
        _glyphTop = Glyph('M').Geometry.Bounds.Height / 2 + Glyph('M').Geometry.Bounds.Top;
    }

    /// <summary>
    /// Builds each character's outline at the origin in bold Consolas at 32 and caches it with its
    /// advance. WidthIncludingTrailingWhitespace gives spaces a real advance. The DPI is read only
    /// when a character is first built.
    /// </summary>
    private (Geometry Geometry, double Width) Glyph(char c)
    {
        if (_glyphs.TryGetValue(c, out var cached))
        {
            return cached;
        }

        var text = new FormattedText(c.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), ScrollerFontSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        Geometry geometry = text.BuildGeometry(new Point(0, 0));
        geometry.Freeze();
        var result = (geometry, text.WidthIncludingTrailingWhitespace);
        _glyphs[c] = result;
        return result;
    }

    /// <summary>
    /// Loads the logo as non-premultiplied BGRA and keys out black. Alpha becomes the brightest
    /// channel and each channel is scaled up by 255 / alpha, so drawing over black reproduces the
    /// source. Pure black pixels become fully transparent. Any failure returns null.
    /// </summary>
    private static BitmapSource? LoadLumaKeyedLogo()
    {
        try
        {
            var source = new FormatConvertedBitmap(new BitmapImage(new Uri("pack://application:,,,/Assets/header_logo.png")), PixelFormats.Bgra32, null, 0);
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            var pixels = new byte[width * height * 4];
            source.CopyPixels(pixels, width * 4, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Byte order is B, G, R, A. Example: (40, 80, 120) gives luma 120, channels (85,
                // 170, 255) and alpha 120.
                byte luma = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
                if (luma == 0)
                {
                    pixels[i + 3] = 0;
                    continue;
                }

                for (int channel = 0; channel < 3; channel++)
                {
                    pixels[i + channel] = (byte)(pixels[i + channel] * 255 / luma);
                }
                pixels[i + 3] = luma;
            }

            var keyed = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            keyed.Freeze();
            return keyed;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps 45% of each channel, for glyph outlines.
    /// </summary>
    private static Color Darken(Color c) => Color.FromRgb((byte)(c.R * 0.45), (byte)(c.G * 0.45), (byte)(c.B * 0.45));

    /// <summary>
    /// HSV to RGB with the hue in degrees; both modulo steps let a hue above 360 wrap. Example: hue
    /// 90, s 1, v 1 gives chroma 1 and secondary 0.5, so (127, 255, 0).
    /// </summary>
    private static Color Hsv(double hue, double saturation, double value)
    {
        double chroma = value * saturation;
        double modulo = (hue / 60) % 2;
        double secondary = chroma * (1 - Math.Abs(modulo - 1));
        double match = value - chroma;
        var (r, g, b) = (hue % 360) switch
        {
            < 60 => (chroma, secondary, 0.0),
            < 120 => (secondary, chroma, 0.0),
            < 180 => (0.0, chroma, secondary),
            < 240 => (0.0, secondary, chroma),
            < 300 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary),
        };
        return Color.FromRgb((byte)((r + match) * 255), (byte)((g + match) * 255), (byte)((b + match) * 255));
    }

    /// <summary>
    /// Moves right at ShotSpeed; Vy is vertical pixels per second.
    /// </summary>
    private sealed class Shot
    {
        public double X;
        public double Y;
        public double Vy;
    }

    /// <summary>
    /// BaseY is the wave's centre line; Fired limits each enemy to one pellet.
    /// </summary>
    private sealed class Enemy
    {
        public double X;
        public double Y;
        public double BaseY;
        public bool Fired;
    }

    private sealed record Planet(double Start, double Y, double Radius, double Speed, Color Base, Color[] Bands, Color Glow, bool Ring, (double X, double Y, double R)[] Craters);

    /// <summary>
    /// Velocity is fixed at launch, aimed at the ship.
    /// </summary>
    private sealed class Pellet
    {
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
    }

    /// <summary>
    /// Life is the lifetime in seconds; Age counts up to it.
    /// </summary>
    private sealed class Spark
    {
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double Age;
        public double Life;
        public Color Color;
    }

    /// <summary>
    /// Gold by default; pickup rings override it with cyan.
    /// </summary>
    private sealed class ShockRing
    {
        public double X;
        public double Y;
        public double Age;
        public Color Color = Color.FromRgb(0xFF, 0xDD, 0x88);
    }

    private sealed class PowerUp
    {
        public double X;
        public double Y;
        public double BaseY;
    }

    private sealed class Popup
    {
        public double X;
        public double Y;
        public double Age;
        public string Text = "";
    }

    /// <summary>
    /// A FrameworkElement whose OnRender calls the given callback, so InvalidateVisual reruns it;
    /// as a Grid child it stretches to fill the control.
    /// </summary>
    private sealed class DrawLayer : System.Windows.FrameworkElement
    {
        private readonly System.Action<DrawingContext> _draw;

        public DrawLayer(System.Action<DrawingContext> draw)
        {
            _draw = draw;
        }

        protected override void OnRender(DrawingContext dc)
        {
            _draw(dc);
        }
    }
}
