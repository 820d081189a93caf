/*
 * Runs the home screen's decorative animations and arranges its layout. The animations are a
 * scrolling marquee with jitter, case flips and glitch bursts, sliced glitches over the splash
 * image, bursts of static noise, a sweeping scanline, and a CRT shader pass on the Quick Connect
 * thumbnails. UpdateAnimationState starts all of them together when the view is loaded, visible
 * and its window is not minimized, and stops them when any of these stops holding. The glitch and
 * burst effects run as chains of one-shot timers that re-arm themselves only while _animating is
 * true. The static-burst and scanline effects take their sizes from the splash bitmap, so
 * StartAnimations loads that bitmap before starting them.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TERMinator.Windows.Controls;
using TERMinator.Windows.Effects;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Views;

/// <summary>
/// Interaction logic for HomeView.xaml
/// </summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// True from StartAnimations until StopAnimations. Every Schedule* method checks it, so a burst
    /// timer that finishes after a stop ends its chain instead of re-arming it.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// Kept so that OnUnloaded can detach the StateChanged handler from the same window it was
    /// attached to.
    /// </summary>
    private Window? _hostWindow;

    /// <summary>
    /// Base text for the marquee. The case-flip tick copies it on every tick, and StopAnimations
    /// restores it, so flipped letters never build up.
    /// </summary>
    public const string OriginalMarqueeText = ">>> You're looking at a fresh zero day drop from ByteSmith <<< TERMinator, a fresh new BBS terminal app for people who live their life 64K at a time. Greetings to all the crews still pushing pixels in 16 colors, all the SysOps who never sleep, and anyone still rocking a 1084S monitor like it's 1989. Special thx to pIXELwRAITH (pXw) for providing his excellent skillz and for making textmode look like pixel CG! If this thing breaks, you get to keep both pieces. Send fixes, not complaints. >>> end of line <<<";
    private DispatcherTimer? _marqueeJitterTimer;
    private DispatcherTimer? _marqueeCaseFlipTimer;
    private DispatcherTimer? _marqueeGlitchScheduleTimer;
    /// <summary>
    /// Scratch buffer the length of the marquee text, reused on every case-flip tick.
    /// </summary>
    private char[]? _caseFlipBuffer;
    /// <summary>
    /// Maps a character index in the marquee text to the UTC time at which its case flip expires.
    /// While the entry exists, that character is shown in the opposite case.
    /// </summary>
    private readonly Dictionary<int, DateTime> _activeCaseFlips = [];
    /// <summary>
    /// Separate list for the expired keys, because a Dictionary cannot have entries removed while
    /// it is being enumerated.
    /// </summary>
    private readonly List<int> _expiredFlipKeys = [];
    private readonly Random _rng = new();

    private DispatcherTimer? _splashGlitchScheduleTimer;
    /// <summary>
    /// Frozen splash bitmap, or null if loading failed. When it is null, the slice glitch skips
    /// each round and the static-burst and scanline effects never start.
    /// </summary>
    private BitmapSource? _splashBitmap;

    private DispatcherTimer? _staticBurstScheduleTimer;
    private DispatcherTimer? _staticBurstAnimTimer;
    private WriteableBitmap? _staticBurstBitmap;
    /// <summary>
    /// Number of noise frames still to draw in the current static burst.
    /// </summary>
    private int _staticBurstFramesLeft;
    private byte[]? _staticNoiseBuffer;

    private DispatcherTimer? _scanlineTimer;
    private WriteableBitmap? _scanlineBitmap;
    /// <summary>
    /// Top row of the current two-row scanline band. _prevScanlineRow holds the band drawn last, so
    /// it can be erased, and -1 means there is nothing to erase.
    /// </summary>
    private int _scanlineRow;
    private int _prevScanlineRow = -1;
    private byte[]? _scanlineClearBuffer;
    private byte[]? _scanlineDrawBuffer;

    private const string HeaderLogoUrl = "https://logo-site.example/terminator/";
    private const string SplashArtUrl = "https://splash-art.example/";

    private CrtSettings? _crtSettings;
    /// <summary>
    /// One effect per Quick Connect image, in the same index order as QuickConnectImages. Null
    /// means the CRT pass is off.
    /// </summary>
    private CrtShaderEffect[]? _crtThumbEffects;
    private DispatcherTimer? _crtAnimTimer;
    /// <summary>
    /// Its elapsed seconds are fed to every shader's Time on each animation tick.
    /// </summary>
    private readonly Stopwatch _crtClock = new();

    /// <summary>
    /// Visibility changes can pause or resume the animations. Any size or visibility change of the
    /// view or a thumbnail queues a shader geometry recompute, because the shaders need the
    /// thumbnails' device-pixel size.
    /// </summary>
    public HomeView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => UpdateAnimationState();

        FactsTicker.FactsRequested += (_, _) => ShowFactsOverlay();
        SizeChanged += (_, _) => QueueCrtGeometryUpdate();
        foreach (var img in QuickConnectImages)
        {
            img.SizeChanged += (_, _) => QueueCrtGeometryUpdate();
            img.IsVisibleChanged += (_, _) => QueueCrtGeometryUpdate();
        }
    }

    /// <summary>
    /// Side by side, the side column moves to row 0 and column 1; otherwise it is stacked below in
    /// row 1 and column 0. The overlay is hidden first because its size was taken from the top card
    /// when it opened, and the layout change would leave it mis-sized.
    /// </summary>
    public void SetSideBySide(bool sideBySide)
    {
        HideFactsOverlay();
        Grid.SetRow(HomeSideColumn, sideBySide ? 0 : 1);
        Grid.SetColumn(HomeSideColumn, sideBySide ? 1 : 0);
        HomeSideColumn.Margin = sideBySide
            ? new Thickness(24, 0, 0, 0)
            : new Thickness(0, 16, 0, 0);
        HomeBottomPanel.Width = sideBySide ? 420 : 600;
        HomeShortcutsPanel.Width = sideBySide ? 420 : 600;
        HomeSideColumn.VerticalAlignment = sideBySide ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        HomeBottomPanel.VerticalAlignment = sideBySide ? VerticalAlignment.Center : VerticalAlignment.Top;
        HomeTopPanel.VerticalAlignment = sideBySide ? VerticalAlignment.Center : VerticalAlignment.Top;
        // The second Quick Connect row is shown only in the side-by-side layout, so its thumbnails
        // can become visible here. The geometry update at the end covers them.
        QuickConnectRow2.Visibility = sideBySide ? Visibility.Visible : Visibility.Collapsed;
        HomeBottomCardBorder.Padding = sideBySide
            ? new Thickness(20)
            : new Thickness(20, 14, 20, 14);
        HomeLayoutGrid.VerticalAlignment = VerticalAlignment.Top;
        HomeLayoutGrid.Margin = sideBySide
            ? new Thickness(20, 12, 20, 20)
            : new Thickness(20);

        QueueCrtGeometryUpdate();
    }

    /// <summary>
    /// The facts list is bound once, on the first open. The overlay covers the top card at its
    /// current size, and the card fills 90% of it: a 800×500 top card gives a 720×450 facts card.
    /// Focus is moved to the overlay so that Escape reaches FactsOverlay_KeyDown.
    /// </summary>
    private void ShowFactsOverlay()
    {
        if (FactsList.ItemsSource is null)
        {
            FactsList.ItemsSource = HistoryTicker.AllFacts;
        }
        FactsOverlay.Width = HomeTopCard.ActualWidth;
        FactsOverlay.Height = HomeTopCard.ActualHeight;
        FactsCard.Width = HomeTopCard.ActualWidth * 0.9;
        FactsCard.Height = HomeTopCard.ActualHeight * 0.9;
        FactsOverlay.Visibility = Visibility.Visible;
        FactsOverlay.Focus();
    }

    private void HideFactsOverlay()
    {
        FactsOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Only Escape is handled here; any other key continues to route normally.
    /// </summary>
    private void FactsOverlay_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            HideFactsOverlay();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Marked handled so that the click does not also reach elements behind the backdrop.
    /// </summary>
    private void FactsBackdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideFactsOverlay();
        e.Handled = true;
    }

    private void FactsClose_Click(object sender, RoutedEventArgs e)
    {
        HideFactsOverlay();
    }

    /// <summary>
    /// Marked handled so that the release does not bubble on to parent handlers.
    /// </summary>
    private void HeaderLogo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenInBrowser(HeaderLogoUrl);
        e.Handled = true;
    }

    private void SplashContainer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenInBrowser(SplashArtUrl);
        e.Handled = true;
    }

    /// <summary>
    /// UseShellExecute lets the shell open the URL with its default handler. Any failure to start
    /// is swallowed, so a click never throws.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.Exception)
        {
            // Silently ignore errors when browser cannot launch
        }
    }

    /// <summary>
    /// Width / height ratio of the main content area (header + marquee + Quick
    /// Connect + shortcuts). Zero before measure; caller should defer to defaults.
    /// </summary>
    public double LayoutAspectRatio
    {
        get
        {
            // Example: a desired size of 1000×625 returns 1.6. If either dimension is zero, the
            // result is 0.
            var s = HomeLayoutGrid.DesiredSize;
            return s.Width > 0 && s.Height > 0 ? s.Width / s.Height : 0;
        }
    }

    // ------------------------------------------------------------------
    // CRT shader hookup for the Quick Connect thumbnails.
    //
    // The shader output geometry must be measured in *device pixels* -
    // see CrtShaderEffect.SetOutputGeometry - so UpdateCrtGeometry
    // recomputes it from the images' actual on-screen size and the
    // window DPI.
    // ------------------------------------------------------------------
    private Image[] QuickConnectImages =>
        [QuickConnectImage1, QuickConnectImage2, QuickConnectImage3, QuickConnectImage4];

    /// <summary>
    /// Configures (or removes) the CRT pass on the Quick Connect thumbnails.
    /// </summary>
    public void ApplyCrtSettings(CrtSettings settings)
    {
        // The settings are stored even when they are null or disabled, because StartAnimations
        // passes the stored value back through this method when animations resume.
        _crtSettings = settings;

        // The shader pass is removed if the settings are missing, disabled, or the shader is not
        // supported.
        if (settings == null || !settings.Enabled || !CrtShaderEffect.IsSupported)
        {
            DisableCrtEffect();
            return;
        }

        var images = QuickConnectImages;
        // The effects are created and attached only once. Later calls reuse them and only push new
        // settings.
        if (_crtThumbEffects == null)
        {
            _crtThumbEffects = new CrtShaderEffect[images.Length];
            for (int i = 0; i < images.Length; i++)
            {
                _crtThumbEffects[i] = new CrtShaderEffect();
                images[i].Effect = _crtThumbEffects[i];
            }
        }

        foreach (var eff in _crtThumbEffects)
            eff.ApplySettings(settings);

        // Geometry is pushed right away, so new settings take effect without waiting for a layout
        // event.
        UpdateCrtGeometry();

        // The time-driving timer runs only when these settings animate the shader and the view
        // itself is animating; otherwise any running timer is stopped.
        if (CrtShaderEffect.IsAnimated(settings) && _animating)
            StartCrtAnimation();
        else
            StopCrtAnimation();
    }

    /// <summary>
    /// Fully removes the shader pass. Installs no per-frame layout handlers.
    /// </summary>
    public void DisableCrtEffect()
    {
        // The timer is stopped first, so no further tick writes Time to effects that are about to
        // be detached.
        StopCrtAnimation();

        foreach (var img in QuickConnectImages)
            img.Effect = null;
        _crtThumbEffects = null;
    }

    /// <summary>
    /// Defers a geometry recompute to loaded priority. Called from layout
    /// events (never from inside a measure/arrange pass) so we can't loop
    /// against the layout system.
    /// </summary>
    private void QueueCrtGeometryUpdate()
    {
        // Nothing to recompute while the pass is off. Posting at Loaded priority runs the update
        // after the pending layout work has finished.
        if (_crtThumbEffects == null) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateCrtGeometry));
    }

    /// <summary>
    /// Pushes the thumbnails' device-pixel size and the scanline pitch to the
    /// shaders.
    /// </summary>
    private void UpdateCrtGeometry()
    {
        if (_crtThumbEffects == null || _crtSettings == null) return;

        // There is no presentation source while the view is not connected to a window, so the
        // update is skipped until a later event.
        var source = PresentationSource.FromVisual(this);
        if (source?.RootVisual == null || source.CompositionTarget == null) return;

        // TransformToDevice scales DIPs to device pixels. At 150% scaling M11 and M22 are 1.5, so
        // a 200×150 DIP thumbnail is reported as 300×225.
        var deviceMatrix = source.CompositionTarget.TransformToDevice;
        var images = QuickConnectImages;
        for (int i = 0; i < images.Length; i++)
        {
            var img = images[i];
            // Hidden or unmeasured thumbnails are skipped, and their effects keep the last
            // geometry they were given.
            if (!img.IsVisible || img.ActualWidth <= 0 || img.ActualHeight <= 0)
                continue;

            // Mapping the bounds into the root visual includes any scaling applied by ancestors,
            // so the size passed on is the size actually shown.
            var onWindow = img.TransformToAncestor(source.RootVisual)
                .TransformBounds(new Rect(0, 0, img.ActualWidth, img.ActualHeight));

            _crtThumbEffects[i].SetOutputGeometry(
                onWindow.Width * deviceMatrix.M11,
                onWindow.Height * deviceMatrix.M22,
                _crtSettings.ScanlinePitch);
        }
    }

    private void StartCrtAnimation()
    {
        // Returns at once if the timer is already running, so repeated ApplyCrtSettings calls do
        // not stack timers or reset the clock.
        if (_crtAnimTimer != null) return;
        _crtClock.Restart();
        // Render priority with a 33 ms interval updates the shaders about 30 times a second. Time
        // restarts from zero on each start.
        _crtAnimTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _crtAnimTimer.Tick += (_, _) =>
        {
            if (_crtThumbEffects == null) return;
            var t = _crtClock.Elapsed.TotalSeconds;
            foreach (var eff in _crtThumbEffects)
                eff.Time = t;
        };
        _crtAnimTimer.Start();
    }

    /// <summary>
    /// The clock is stopped as well; the next StartCrtAnimation calls Restart, which sets it back
    /// to zero.
    /// </summary>
    private void StopCrtAnimation()
    {
        _crtAnimTimer?.Stop();
        _crtAnimTimer = null;
        _crtClock.Stop();
    }

    /// <summary>
    /// The host window is looked up here because the view has no window while it is being
    /// constructed.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged += OnHostWindowStateChanged;
        }
        UpdateAnimationState();
    }

    /// <summary>
    /// The handler is detached so the window does not keep this view alive, and every animation is
    /// stopped.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged -= OnHostWindowStateChanged;
        }
        _hostWindow = null;
        StopAnimations();
    }

    private void OnHostWindowStateChanged(object? sender, System.EventArgs e)
    {
        UpdateAnimationState();
    }

    private void UpdateAnimationState()
    {
        // When the app is minimized, stop every per-frame Storyboard / DispatcherTimer
        // we own to free CPU. Re-activation re-runs StartAnimations().
        var shouldAnimate = IsLoaded && IsVisible && (_hostWindow?.WindowState != WindowState.Minimized);
        // Without a host window the null-conditional gives null, which is not Minimized, so only
        // IsLoaded and IsVisible decide. Work is done only when the state actually changes, so
        // repeated events cannot start anything twice.
        if (shouldAnimate && !_animating)
        {
            StartAnimations();
        }
        else if (!shouldAnimate && _animating)
        {
            StopAnimations();
        }
    }

    /// <summary>
    /// _animating is set first because every Schedule* method checks it. The splash glitch runs
    /// before the static burst and scanline sweep because it loads _splashBitmap, which they read.
    /// </summary>
    private void StartAnimations()
    {
        _animating = true;
        StartMarquee();
        StartMarqueeGlitch();
        StartSplashGlitch();
        StartStaticBurst();
        StartScanlineSweep();
        FactsTicker.Resume();
        if (_crtSettings != null)
            ApplyCrtSettings(_crtSettings);
    }

    /// <summary>
    /// _animating is cleared first, so any burst timer still pending ends without re-arming. The
    /// SizeChanged handler is removed in case the marquee was still waiting for a width. The
    /// marquee and overlays are then reset to their resting state.
    /// </summary>
    private void StopAnimations()
    {
        _animating = false;

        MarqueeCanvas.SizeChanged -= OnCanvasSizeChanged;

        _marqueeStoryboard?.Stop();
        _marqueeJitterTimer?.Stop();
        _marqueeCaseFlipTimer?.Stop();
        _marqueeGlitchScheduleTimer?.Stop();
        _splashGlitchScheduleTimer?.Stop();
        _staticBurstScheduleTimer?.Stop();
        _staticBurstAnimTimer?.Stop();
        _scanlineTimer?.Stop();
        StopCrtAnimation();
        FactsTicker.Pause();
        GlitchCanvas.Children.Clear();
        StaticBurstImage.Source = null;

        MarqueeJitter.X = 0;
        MarqueeJitter.Y = 0;
        MarqueeText.Opacity = 1.0;
        MarqueeText.Text = OriginalMarqueeText;
        _activeCaseFlips.Clear();
    }

    private Storyboard? _marqueeStoryboard;

    /// <summary>
    /// Measuring with infinite space gives the full single-line width of the text. Before the first
    /// layout the canvas width is 0, so setup waits for the canvas's first size change.
    /// </summary>
    private void StartMarquee()
    {
        MarqueeText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var textWidth = MarqueeText.DesiredSize.Width;
        var canvasWidth = MarqueeCanvas.ActualWidth;
        if (canvasWidth <= 0)
        {
            MarqueeCanvas.SizeChanged += OnCanvasSizeChanged;
            return;
        }
        SetupAnimation(textWidth, canvasWidth);
    }

    /// <summary>
    /// One-shot: the handler detaches itself before building the animation from the new width.
    /// </summary>
    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        MarqueeCanvas.SizeChanged -= OnCanvasSizeChanged;
        MarqueeText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var textWidth = MarqueeText.DesiredSize.Width;
        SetupAnimation(textWidth, e.NewSize.Width);
    }

    /// <summary>
    /// The text moves from the canvas's right edge until it is fully off the left edge. The
    /// duration is textWidth/45 seconds, but the distance also includes the canvas width: a 4500 px
    /// text on a 900 px canvas covers 5400 px in 100 s, which is 54 px/s.
    /// </summary>
    private void SetupAnimation(double textWidth, double canvasWidth)
    {
        _marqueeStoryboard?.Stop();

        var anim = new DoubleAnimation
        {
            From = canvasWidth,
            To = -textWidth,
            Duration = TimeSpan.FromSeconds(textWidth / 45.0),
            RepeatBehavior = RepeatBehavior.Forever
        };

        _marqueeStoryboard = new Storyboard();
        _marqueeStoryboard.Children.Add(anim);
        Storyboard.SetTarget(anim, MarqueeText);
        // The parentheses form the path syntax for the attached Canvas.Left property.
        Storyboard.SetTargetProperty(anim, new PropertyPath("(Canvas.Left)"));
        _marqueeStoryboard.Begin();
    }

    /// <summary>
    /// Three loops run side by side: horizontal jitter every 80 ms, case flips every 100 ms, and
    /// the randomly spaced glitch chain.
    /// </summary>
    private void StartMarqueeGlitch()
    {
        _marqueeJitterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _marqueeJitterTimer.Tick += OnMarqueeJitterTick;
        _marqueeJitterTimer.Start();

        _marqueeCaseFlipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _marqueeCaseFlipTimer.Tick += OnMarqueeCaseFlipTick;
        _marqueeCaseFlipTimer.Start();

        ScheduleNextMarqueeGlitch();
    }

    private void OnMarqueeJitterTick(object? sender, System.EventArgs e)
    {
        // Random horizontal offset in [-2, 2) DIP. Vertical jitter is left to the glitch bursts.
        MarqueeJitter.X = _rng.NextDouble() * 4.0 - 2.0;
    }

    /// <summary>
    /// The text is rebuilt from the original on every tick, so a letter reverts to its normal case
    /// as soon as its entry expires.
    /// </summary>
    private void OnMarqueeCaseFlipTick(object? sender, System.EventArgs e)
    {
        var now = DateTime.UtcNow;

        // Reuse char buffer to avoid per-tick string/array allocation.
        _caseFlipBuffer ??= new char[OriginalMarqueeText.Length];
        OriginalMarqueeText.CopyTo(0, _caseFlipBuffer, 0, OriginalMarqueeText.Length);
        var buffer = _caseFlipBuffer;

        // Reuse key collection.
        _expiredFlipKeys.Clear();
        foreach (var kvp in _activeCaseFlips)
            if (kvp.Value <= now)
                _expiredFlipKeys.Add(kvp.Key);
        foreach (var k in _expiredFlipKeys)
            _activeCaseFlips.Remove(k);

        // Next(1, 3) gives 1 or 2 attempts. A pick that lands on a non-letter is dropped, so a
        // tick may add no flip. Picking an index that is already active pushes its expiry 350 ms
        // further out.
        var newFlips = _rng.Next(1, 3);
        for (int i = 0; i < newFlips; i++)
        {
            var idx = _rng.Next(buffer.Length);
            if (char.IsLetter(buffer[idx]))
            {
                _activeCaseFlips[idx] = now.AddMilliseconds(350);
            }
        }

        foreach (var kvp in _activeCaseFlips)
        {
            var idx = kvp.Key;
            // Guards against an index beyond the buffer; only letters have a case to flip.
            if (idx < buffer.Length && char.IsLetter(buffer[idx]))
            {
                buffer[idx] = char.IsUpper(buffer[idx]) ? char.ToLower(buffer[idx]) : char.ToUpper(buffer[idx]);
            }
        }

        MarqueeText.Text = new string(buffer);
    }

    /// <summary>
    /// Waits between 1500 and 4000 ms. The timer is created once, and its interval is reset before
    /// every start.
    /// </summary>
    private void ScheduleNextMarqueeGlitch()
    {
        if (!_animating)
        {
            return;
        }
        var nextMs = 1500 + _rng.NextDouble() * 2500;
        if (_marqueeGlitchScheduleTimer is null)
        {
            _marqueeGlitchScheduleTimer = new DispatcherTimer();
            _marqueeGlitchScheduleTimer.Tick += OnMarqueeGlitchTrigger;
        }
        _marqueeGlitchScheduleTimer.Interval = TimeSpan.FromMilliseconds(nextMs);
        _marqueeGlitchScheduleTimer.Start();
    }

    /// <summary>
    /// The scheduler is stopped so that each trigger fires once. The text is pushed by up to ±2 DIP
    /// horizontally and ±1 DIP vertically and dimmed to 0.70–0.85 opacity. After 30–80 ms the
    /// vertical offset and opacity are restored and the next glitch is scheduled. The horizontal
    /// offset is left for the jitter timer.
    /// </summary>
    private void OnMarqueeGlitchTrigger(object? sender, System.EventArgs e)
    {
        _marqueeGlitchScheduleTimer?.Stop();

        MarqueeJitter.X = _rng.NextDouble() * 4.0 - 2.0;
        MarqueeJitter.Y = _rng.NextDouble() * 2.0 - 1.0;
        MarqueeText.Opacity = 0.7 + _rng.NextDouble() * 0.15;

        var burstMs = 30.0 + _rng.NextDouble() * 50.0;
        var burstTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(burstMs) };
        burstTimer.Tick += (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            MarqueeJitter.Y = 0;
            MarqueeText.Opacity = 1.0;
            ScheduleNextMarqueeGlitch();
        };
        burstTimer.Start();
    }

    private void StartSplashGlitch()
    {
        LoadSplashBitmap();
        ScheduleNextSplashGlitch();
    }

    /// <summary>
    /// Freezing makes the bitmap immutable, so the CroppedBitmap slices can share it. Any failure
    /// to load leaves the field null.
    /// </summary>
    private void LoadSplashBitmap()
    {
        try
        {
            var bmp = new BitmapImage(new System.Uri("pack://application:,,,/Assets/splash_screen.png"));
            bmp.Freeze();
            _splashBitmap = bmp;
        }
        catch
        {
            _splashBitmap = null;
        }
    }

    /// <summary>
    /// Waits between 2000 and 5000 ms, using the same create-once, re-interval pattern as the
    /// marquee scheduler.
    /// </summary>
    private void ScheduleNextSplashGlitch()
    {
        if (!_animating)
        {
            return;
        }
        var nextMs = 2000 + _rng.NextDouble() * 3000;
        if (_splashGlitchScheduleTimer is null)
        {
            _splashGlitchScheduleTimer = new DispatcherTimer();
            _splashGlitchScheduleTimer.Tick += OnSplashGlitchTrigger;
        }
        _splashGlitchScheduleTimer.Interval = TimeSpan.FromMilliseconds(nextMs);
        _splashGlitchScheduleTimer.Start();
    }

    private void OnSplashGlitchTrigger(object? sender, System.EventArgs e)
    {
        _splashGlitchScheduleTimer?.Stop();

        // If there is no bitmap or the image is not laid out yet, this round is skipped but the
        // chain is re-armed.
        if (_splashBitmap == null || SplashImage.ActualWidth <= 0 || SplashImage.ActualHeight <= 0)
        {
            ScheduleNextSplashGlitch();
            return;
        }

        var srcHeight = _splashBitmap.PixelHeight;
        // Between 3 and 6 slices per glitch.
        var sliceCount = _rng.Next(3, 7);
        var slices = new List<GlitchSlice>(sliceCount);
        for (int i = 0; i < sliceCount; i++)
        {
            var startY = _rng.Next(srcHeight);
            var maxH = Math.Min(srcHeight - startY, srcHeight / 5);
            // maxH is limited to a fifth of the image and to the rows below startY, but Next(5,
            // Math.Max(10, maxH)) always allows at least 5–9 rows. RenderSplashGlitch clamps any
            // overrun: with 400 source rows and startY 398, a height of 8 is cut to 2.
            var height = _rng.Next(5, Math.Max(10, maxH));
            var xOff = _rng.NextDouble() * 50.0 - 25.0;
            // Each slice shifts by ±25 DIP. About half the slices also get a 2–6 DIP colour-ghost
            // offset; the rest get 0.
            var rgbShift = _rng.Next(2) == 0 ? (_rng.NextDouble() * 4.0 + 2.0) : 0;
            slices.Add(new GlitchSlice(startY, height, xOff, rgbShift));
        }

        // After the slices have been shown for 30–80 ms, the burst timer clears them and schedules
        // the next glitch.
        RenderSplashGlitch(slices);

        var burstMs = 30.0 + _rng.NextDouble() * 50.0;
        var burstTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(burstMs) };
        burstTimer.Tick += (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            GlitchCanvas.Children.Clear();
            ScheduleNextSplashGlitch();
        };
        burstTimer.Start();
    }

    /// <summary>
    /// Source rows map to the screen by the height ratio alone. Each slice is drawn at the image's
    /// full displayed width, starting from the image's offset inside the container. Example: a 600
    /// DIP container with a 400 DIP image gives baseLeft = 100.
    /// </summary>
    private void RenderSplashGlitch(List<GlitchSlice> slices)
    {
        GlitchCanvas.Children.Clear();
        if (_splashBitmap == null) return;

        var imgW = SplashImage.ActualWidth;
        var imgH = SplashImage.ActualHeight;
        if (imgW <= 0 || imgH <= 0) return;

        var srcW = _splashBitmap.PixelWidth;
        var srcH = _splashBitmap.PixelHeight;
        var scale = imgH / srcH;

        var containerW = SplashContainer.ActualWidth;
        var containerH = SplashContainer.ActualHeight;
        var baseLeft = (containerW - imgW) / 2;
        var baseTop = (containerH - imgH) / 2;

        foreach (var slice in slices)
        {
            var clampedY = Math.Min(slice.StartY, srcH - 1);
            var clampedHeight = Math.Min(slice.Height, srcH - clampedY);
            if (clampedHeight <= 0) continue;

            // Each slice is a full-width strip of the source rows.
            var cropped = new CroppedBitmap(_splashBitmap, new Int32Rect(0, clampedY, srcW, clampedHeight));

            var screenTop = baseTop + clampedY * scale;
            var screenH = clampedHeight * scale;

            // Two translucent copies, shifted right and left by RgbShift, are added before the
            // main slice, so they show as ghosts on either side of it.
            if (slice.RgbShift > 0)
            {
                var img1 = new Image
                {
                    Source = cropped,
                    Width = imgW,
                    Height = screenH,
                    Stretch = Stretch.Fill,
                    Opacity = 0.35
                };
                RenderOptions.SetBitmapScalingMode(img1, BitmapScalingMode.NearestNeighbor);
                Canvas.SetLeft(img1, baseLeft + slice.XOffset + slice.RgbShift);
                Canvas.SetTop(img1, screenTop);
                GlitchCanvas.Children.Add(img1);

                var img2 = new Image
                {
                    Source = cropped,
                    Width = imgW,
                    Height = screenH,
                    Stretch = Stretch.Fill,
                    Opacity = 0.35
                };
                RenderOptions.SetBitmapScalingMode(img2, BitmapScalingMode.NearestNeighbor);
                Canvas.SetLeft(img2, baseLeft + slice.XOffset - slice.RgbShift);
                Canvas.SetTop(img2, screenTop);
                GlitchCanvas.Children.Add(img2);
            }

            var img = new Image
            {
                Source = cropped,
                Width = imgW,
                Height = screenH,
                Stretch = Stretch.Fill
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(img, baseLeft + slice.XOffset);
            Canvas.SetTop(img, screenTop);
            GlitchCanvas.Children.Add(img);
        }
    }

    /// <summary>
    /// The noise bitmap is a quarter of the splash size in each dimension; an 800×600 splash gives
    /// 200×150. If the splash failed to load, static bursts never start.
    /// </summary>
    private void StartStaticBurst()
    {
        if (_splashBitmap == null)
        {
            return;
        }
        var burstW = _splashBitmap.PixelWidth / 4;
        var burstH = _splashBitmap.PixelHeight / 4;
        _staticBurstBitmap = new WriteableBitmap(burstW, burstH, 96, 96, PixelFormats.Bgra32, null);
        StaticBurstImage.Source = _staticBurstBitmap;
        ScheduleNextStaticBurst();
    }

    /// <summary>
    /// Waits between 5000 and 8000 ms.
    /// </summary>
    private void ScheduleNextStaticBurst()
    {
        if (!_animating)
        {
            return;
        }
        var nextMs = 5000 + _rng.NextDouble() * 3000;
        if (_staticBurstScheduleTimer is null)
        {
            _staticBurstScheduleTimer = new DispatcherTimer();
            _staticBurstScheduleTimer.Tick += OnStaticBurstTrigger;
        }
        _staticBurstScheduleTimer.Interval = TimeSpan.FromMilliseconds(nextMs);
        _staticBurstScheduleTimer.Start();
    }

    private void OnStaticBurstTrigger(object? sender, System.EventArgs e)
    {
        _staticBurstScheduleTimer?.Stop();
        if (_staticBurstBitmap is null)
        {
            ScheduleNextStaticBurst();
            return;
        }

        // Between 2 and 13 frames. The first frame is drawn immediately, and each 60 ms tick
        // counts down by one. With 2 frames, the sequence is: draw, tick to 1 and draw, tick to 0
        // and clear.
        _staticBurstFramesLeft = _rng.Next(2, 14);

        if (_staticBurstAnimTimer is null)
        {
            _staticBurstAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _staticBurstAnimTimer.Tick += OnStaticBurstFrame;
        }
        _staticBurstAnimTimer.Start();

        DrawStaticNoise();
    }

    private void OnStaticBurstFrame(object? sender, System.EventArgs e)
    {
        _staticBurstFramesLeft--;
        if (_staticBurstFramesLeft <= 0)
        {
            _staticBurstAnimTimer?.Stop();

            if (_staticBurstBitmap is not null && _staticNoiseBuffer is not null)
            {
                var bw = _staticBurstBitmap.PixelWidth;
                var bh = _staticBurstBitmap.PixelHeight;
                // Zeroed bytes are fully transparent, so the overlay disappears until the next
                // burst.
                System.Array.Clear(_staticNoiseBuffer, 0, _staticNoiseBuffer.Length);
                _staticBurstBitmap.WritePixels(new Int32Rect(0, 0, bw, bh), _staticNoiseBuffer, bw * 4, 0);
            }

            ScheduleNextStaticBurst();
        }
        else
        {
            DrawStaticNoise();
        }
    }

    /// <summary>
    /// The buffer is reallocated only when the bitmap size changes. It is zeroed every frame, so
    /// unlit pixels stay transparent. Each pixel has an 18% chance of being a grey dot with
    /// brightness 120–254 and alpha 25–69.
    /// </summary>
    private void DrawStaticNoise()
    {
        if (_staticBurstBitmap is null)
        {
            return;
        }

        var w = _staticBurstBitmap.PixelWidth;
        var h = _staticBurstBitmap.PixelHeight;
        var stride = w * 4;
        var bufferSize = stride * h;

        if (_staticNoiseBuffer is null || _staticNoiseBuffer.Length != bufferSize)
        {
            _staticNoiseBuffer = new byte[bufferSize];
        }
        System.Array.Clear(_staticNoiseBuffer, 0, bufferSize);

        for (int i = 0; i < bufferSize; i += 4)
        {
            if (_rng.NextDouble() < 0.18)
            {
                byte brightness = (byte)_rng.Next(120, 255);
                _staticNoiseBuffer[i] = brightness;
                _staticNoiseBuffer[i + 1] = brightness;
                _staticNoiseBuffer[i + 2] = brightness;
                _staticNoiseBuffer[i + 3] = (byte)_rng.Next(25, 70);
            }
        }

        _staticBurstBitmap.WritePixels(new Int32Rect(0, 0, w, h), _staticNoiseBuffer, stride, 0);
    }

    /// <summary>
    /// The scanline overlay is the same pixel size as the splash image. It is redrawn about 30
    /// times a second.
    /// </summary>
    private void StartScanlineSweep()
    {
        if (_splashBitmap is null)
        {
            return;
        }

        var w = _splashBitmap.PixelWidth;
        var h = _splashBitmap.PixelHeight;
        _scanlineBitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        ScanlineImage.Source = _scanlineBitmap;
        _scanlineRow = 0;
        _prevScanlineRow = -1;

        _scanlineTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _scanlineTimer.Tick += OnScanlineTick;
        _scanlineTimer.Start();
    }

    /// <summary>
    /// On each tick the two-row band drawn last is erased, and a new band is drawn further down.
    /// The band colour bytes are in B, G, R, A order: a light green at alpha 48 of 255.
    /// </summary>
    private void OnScanlineTick(object? sender, System.EventArgs e)
    {
        if (_scanlineBitmap is null)
        {
            return;
        }

        var w = _scanlineBitmap.PixelWidth;
        var h = _scanlineBitmap.PixelHeight;
        var stride = w * 4;
        var bandBytes = stride * 2;

        if (_scanlineClearBuffer is null || _scanlineClearBuffer.Length != bandBytes)
        {
            _scanlineClearBuffer = new byte[bandBytes];
        }

        if (_scanlineDrawBuffer is null || _scanlineDrawBuffer.Length != bandBytes)
        {
            _scanlineDrawBuffer = new byte[bandBytes];
            for (int i = 0; i < _scanlineDrawBuffer.Length; i += 4)
            {
                _scanlineDrawBuffer[i] = 102;
                _scanlineDrawBuffer[i + 1] = 238;
                _scanlineDrawBuffer[i + 2] = 102;
                _scanlineDrawBuffer[i + 3] = 48;
            }
        }

        if (_prevScanlineRow >= 0 && _prevScanlineRow < h)
        {
            var clearHeight = Math.Min(2, h - _prevScanlineRow);
            _scanlineBitmap.WritePixels(new Int32Rect(0, _prevScanlineRow, w, clearHeight), _scanlineClearBuffer, stride, 0);
        }

        // The band moves h/240 rows per tick, with a minimum of 1. With 480 rows it moves 2 rows
        // per tick and a sweep takes 240 ticks, about 7.9 s. With 100 rows it moves 1 row per
        // tick, about 3.3 s per sweep. The modulo wraps it back to the top.
        var advance = h / 240.0;
        _scanlineRow = (_scanlineRow + Math.Max(1, (int)advance)) % h;
        // Only one row is drawn when the band starts on the last row.
        var drawHeight = Math.Min(2, h - _scanlineRow);
        if (drawHeight > 0)
        {
            _scanlineBitmap.WritePixels(new Int32Rect(0, _scanlineRow, w, drawHeight), _scanlineDrawBuffer, stride, 0);
        }

        _prevScanlineRow = _scanlineRow;
    }

    /// <summary>
    /// StartY and Height are rows of the source bitmap, and XOffset is in DIP. An RgbShift of 0
    /// means the slice is drawn without ghost copies.
    /// </summary>
    private record GlitchSlice(int StartY, int Height, double XOffset, double RgbShift);
}
