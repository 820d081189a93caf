/*
 * Drives the home screen's animated decorations and layout: a scrolling marquee with jitter and
 * case-flip glitches, scheduled glitch and static effects, a scanline sweep, a facts overlay, and
 * CRT shading on the quick-connect images. Attaching to or detaching from the visual tree, the
 * host window's minimize state, and SetCovered all lead into UpdateAnimationState, which starts or
 * stops the animations as one group. CRT settings are kept in _crtSettings so StartAnimations can
 * reapply them when animation resumes. Size and visibility changes queue one deferred
 * recomputation of the CRT scale. Clicking the header logo or the splash art opens a link through
 * the top-level launcher, with xdg-open as a fallback.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Models;
using TERMinator.Linux.Controls;

namespace TERMinator.Linux.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Moves the marquee. SetupAnimation replaces it on each run, and StopAnimations sets it back
    /// to null.
    /// </summary>
    private DispatcherTimer? _marqueeTimer;
    /// <summary>
    /// The marquee position comes from elapsed time rather than a tick count, so a late or skipped
    /// tick does not slow the scroll.
    /// </summary>
    private Stopwatch _marqueeClock = new();
    /// <summary>
    /// True between StartAnimations and StopAnimations. UpdateAnimationState checks it so the
    /// timers are not started twice or stopped twice.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// Set through SetCovered. It pauses animation while the view stays in the visual tree.
    /// </summary>
    private bool _covered;
    private Window? _hostWindow;
    private double _textWidth;
    private double _canvasWidth;
    /// <summary>
    /// The case-flip tick rebuilds the text from this value every time, so flips never pile up.
    /// StopAnimations also restores it.
    /// </summary>
    internal const string OriginalMarqueeText = ">>> You're looking at a fresh zero day drop from AllaRex <<< TERMinator, a fresh new BBS terminal app for people who live their life 64K at a time. Greetings to all the crews still pushing pixels in 16 colors, all the SysOps who never sleep, and anyone still rocking a 1084S monitor like it's 1989. Special thx to PixelMonk (pXm) for providing his excellent skillz and for making textmode look like pixel CG! If this thing breaks, you get to keep both pieces. Send fixes, not complaints. >>> end of line <<<";

    private DispatcherTimer? _marqueeJitterTimer;
    private DispatcherTimer? _marqueeCaseFlipTimer;
    private DispatcherTimer? _marqueeGlitchScheduleTimer;
    private DispatcherTimer? _splashGlitchScheduleTimer;
    private Bitmap? _splashBitmap;
    private DispatcherTimer? _staticBurstScheduleTimer;
    private DispatcherTimer? _staticBurstAnimTimer;
    private WriteableBitmap? _staticBurstBitmap;
    private int _staticBurstFramesLeft;
    private byte[]? _staticNoiseBuffer;
    private DispatcherTimer? _scanlineTimer;
    private WriteableBitmap? _scanlineBitmap;
    private int _scanlineRow;
    private int _prevScanlineRow = -1;
    private byte[]? _scanlineClearBuffer;
    private byte[]? _scanlineDrawBuffer;
    private readonly Random _rng = new();
    /// <summary>
    /// Maps a character index in the marquee text to the UTC time its flipped case expires. If an
    /// index is picked again, its expiry just moves later.
    /// </summary>
    private readonly Dictionary<int, DateTime> _activeCaseFlips = new();
    /// <summary>
    /// Read from MarqueeText's RenderTransform when the view attaches. It is null if that transform
    /// is not a TranslateTransform.
    /// </summary>
    private TranslateTransform? _marqueeJitter;
    private const string HeaderLogoUrl = "https://modem-crew.example/terminator/";
    private const string SplashArtUrl = "https://art-board.example/";
    private CrtSettings? _crtSettings;
    /// <summary>
    /// True while CRT shading is applied to the quick-connect images. Geometry updates and
    /// animation ticks do nothing while it is false.
    /// </summary>
    private bool _crtApplied;
    private DispatcherTimer? _crtAnimTimer;
    private readonly Stopwatch _crtClock = new();
    /// <summary>
    /// Lets a burst of size or visibility events collapse into a single posted geometry update.
    /// </summary>
    private bool _crtGeometryQueued;

    public HomeView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        // Home holds the keyboard while it is shown, so its keys (the Konami code's arrows) stay
        // out of the menu bar.
        Focusable = true;
        Loaded += (_, _) => Focus();
        FactsTicker.FactsRequested += (_, _) => ShowFactsOverlay();
        FactsOverlay.KeyDown += FactsOverlay_KeyDown;
        FactsBackdrop.PointerPressed += FactsBackdrop_PointerPressed;
        FactsClose.Click += (_, _) => HideFactsOverlay();
        HeaderLogo.PointerReleased += HeaderLogo_PointerReleased;
        SplashContainer.PointerReleased += SplashContainer_PointerReleased;
        // A resize of the view or of any quick-connect image, or a change in an image's
        // visibility, alters the on-screen scale the CRT shading needs.
        SizeChanged += (_, _) => QueueCrtGeometryUpdate();
        foreach (var q in QuickConnectImages)
        {
            q.SizeChanged += (_, _) => QueueCrtGeometryUpdate();
            q.PropertyChanged += (_, e) =>
            {
                if (e.Property == IsVisibleProperty)
                    QueueCrtGeometryUpdate();
            };
        }
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _marqueeJitter = MarqueeText.RenderTransform as TranslateTransform;
        _hostWindow = TopLevel.GetTopLevel(this) as Window;
        if (_hostWindow != null)
            _hostWindow.PropertyChanged += OnHostWindowPropertyChanged;
        // The visual root exists at this point, so animations can start right away.
        UpdateAnimationState();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribing removes the window's reference to this handler, so later window state
        // changes no longer reach a detached view.
        if (_hostWindow != null)
            _hostWindow.PropertyChanged -= OnHostWindowPropertyChanged;
        _hostWindow = null;
        StopAnimations();
    }

    private void OnHostWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only minimize and restore matter here. Other window property changes are ignored.
        if (e.Property == Window.WindowStateProperty)
            UpdateAnimationState();
    }

    public void SetCovered(bool covered)
    {
        _covered = covered;
        UpdateAnimationState();
    }

    private void UpdateAnimationState()
    {
        // All three conditions must hold: the view is in a visual root, it is not covered, and the
        // window is not minimized. A null host window counts as not minimized. Action is taken
        // only when the state changes, so repeated calls do nothing.
        bool shouldAnimate = this.GetVisualRoot() != null
            && !_covered
            && _hostWindow?.WindowState != WindowState.Minimized;
        if (shouldAnimate && !_animating)
            StartAnimations();
        else if (!shouldAnimate && _animating)
            StopAnimations();
    }

    private void StartAnimations()
    {
        _animating = true;
        StartMarquee();
        StartMarqueeGlitch();
        StartSplashGlitch();
        StartStaticBurst();
        StartScanlineSweep();
        FactsTicker.Resume();
        // Reapplying CRT here lets its animation timer start, because ApplyCrtSettings starts that
        // timer only while _animating is true.
        if (_crtSettings != null)
            ApplyCrtSettings(_crtSettings);
    }

    private void StopAnimations()
    {
        _animating = false;
        // Drops a pending wait for the canvas width in case StartMarquee was still waiting for it.
        MarqueeCanvas.PropertyChanged -= OnCanvasBoundsChanged;
        _marqueeTimer?.Stop();
        _marqueeTimer = null;
        _marqueeJitterTimer?.Stop();
        _marqueeCaseFlipTimer?.Stop();
        _marqueeGlitchScheduleTimer?.Stop();
        _splashGlitchScheduleTimer?.Stop();
        _staticBurstScheduleTimer?.Stop();
        _staticBurstAnimTimer?.Stop();
        _scanlineTimer?.Stop();
        _scanlineTimer = null;
        StopCrtAnimation();
        FactsTicker.Pause();
        GlitchCanvas.Children.Clear();
        // Zeroing the noise buffer and writing it back blanks the static overlay, so a burst cut
        // off partway does not stay frozen on screen.
        if (_staticBurstBitmap != null && _staticNoiseBuffer != null)
        {
            Array.Clear(_staticNoiseBuffer);
            WriteWholeBitmap(_staticBurstBitmap, _staticNoiseBuffer);
            StaticBurstImage.InvalidateVisual();
        }
        if (_marqueeJitter != null)
        {
            _marqueeJitter.X = 0;
            _marqueeJitter.Y = 0;
        }
        // Clears any glitch left on the marquee: full opacity, original text, and no pending case
        // flips.
        MarqueeText.Opacity = 1;
        MarqueeText.Text = OriginalMarqueeText;
        _activeCaseFlips.Clear();
    }

    public void SetSideBySide(bool sideBySide)
    {
        // The overlay's size is copied from the top card when it opens, so it would be wrong after
        // the layout changes.
        HideFactsOverlay();

        // Side by side puts the side column in row 0, column 1, uses 420-wide panels and shows the
        // second quick-connect row. Stacked puts the column in row 1, column 0 and uses 600-wide
        // panels.
        Grid.SetRow(HomeSideColumn, sideBySide ? 0 : 1);
        Grid.SetColumn(HomeSideColumn, sideBySide ? 1 : 0);
        HomeSideColumn.Margin = sideBySide ? new Thickness(24, 0, 0, 0) : new Thickness(0, 16, 0, 0);

        HomeBottomPanel.Width = sideBySide ? 420 : 600;
        HomeShortcutsPanel.Width = sideBySide ? 420 : 600;
        HomeSideColumn.VerticalAlignment = sideBySide ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        HomeBottomPanel.VerticalAlignment = sideBySide ? VerticalAlignment.Center : VerticalAlignment.Top;
        HomeTopPanel.VerticalAlignment = sideBySide ? VerticalAlignment.Center : VerticalAlignment.Top;

        QuickConnectRow2.IsVisible = sideBySide;

        HomeBottomCard.Padding = sideBySide
            ? new Thickness(20)
            : new Thickness(20, 14, 20, 14);

        HomeLayoutGrid.VerticalAlignment = VerticalAlignment.Top;
        HomeLayoutGrid.Margin = sideBySide ? new Thickness(20, 12, 20, 20) : new Thickness(20);

        QueueCrtGeometryUpdate();
    }

    public Size NaturalLayoutSize
    {
        get
        {
            // Re-measuring with unbounded space returns the grid's preferred size instead of a
            // size clamped by the current window.
            HomeLayoutGrid.InvalidateMeasure();
            HomeLayoutGrid.Measure(Size.Infinity);
            return HomeLayoutGrid.DesiredSize;
        }
    }

    public double LayoutAspectRatio
    {
        get
        {
            // Uses the last measured size without measuring again. It returns 0 if no measure has
            // happened yet or if either side is zero. For example, 1200 by 800 gives 1.5.
            var s = HomeLayoutGrid.DesiredSize;
            return s.Width > 0 && s.Height > 0 ? s.Width / s.Height : 0;
        }
    }

    /// <summary>
    /// DownOnly lets the viewbox shrink the layout to fit but never enlarge it beyond its natural
    /// size.
    /// </summary>
    public void SetFitShrinkOnly(bool shrinkOnly) => HomeViewbox.StretchDirection = shrinkOnly ? StretchDirection.DownOnly : StretchDirection.Both;

    private void ShowFactsOverlay()
    {
        // The list is built once, on the first opening, with each fact prefixed by "> ".
        if (FactsList.ItemsSource == null)
            FactsList.ItemsSource = HistoryTicker.AllFacts.Select(f => "> " + f).ToList();

        double w = HomeTopCard.Bounds.Width, h = HomeTopCard.Bounds.Height;
        // If the top card has not been laid out yet, the overlay stays hidden. Otherwise the
        // overlay covers the card and the inner card takes 90% of it: an 800 by 500 top card gives
        // a 720 by 450 facts card.
        if (w <= 0 || h <= 0) return;

        FactsOverlay.Width = w;
        FactsOverlay.Height = h;
        FactsCard.Width = w * 0.9;
        FactsCard.Height = h * 0.9;

        FactsOverlay.IsVisible = true;
        // Focus moves to the overlay so Escape reaches FactsOverlay_KeyDown.
        FactsOverlay.Focus();
    }

    private void HideFactsOverlay()
    {
        FactsOverlay.IsVisible = false;
    }

    private void FactsOverlay_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;

        HideFactsOverlay();
        e.Handled = true;
    }

    private void FactsBackdrop_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        HideFactsOverlay();
        // Marking the press handled stops it from reaching the controls beneath the backdrop.
        e.Handled = true;
    }

    private void HeaderLogo_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only the left button opens the link. Other buttons pass through unhandled.
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        OpenInBrowser(HeaderLogoUrl);
        e.Handled = true;
    }

    private void SplashContainer_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        OpenInBrowser(SplashArtUrl);
        e.Handled = true;
    }

    private void OpenInBrowser(string url)
    {
        try
        {
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher != null)
            {
                // If the launch faults or reports false, xdg-open runs in a continuation on the
                // default task scheduler, not on the UI thread. TryXdgOpen touches no UI, so that
                // works.
                _ = launcher.LaunchUriAsync(new Uri(url)).ContinueWith(t =>
                {
                    if (t.IsFaulted || !t.Result)
                        TryXdgOpen(url);
                }, System.Threading.Tasks.TaskScheduler.Default);
                return;
            }
        }
        catch (Exception)
        {
        }
        // Reached when there is no launcher or when setting up the launch threw an exception.
        TryXdgOpen(url);
    }

    private static void TryXdgOpen(string url)
    {
        try
        {
            // If xdg-open cannot be started, for example because it is not installed, the
            // exception is swallowed and the click simply does nothing.
            Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns a new array on every access.
    /// </summary>
    private CrtImage[] QuickConnectImages => new[] { QuickConnectImage1, QuickConnectImage2, QuickConnectImage3, QuickConnectImage4 };

    public void ApplyCrtSettings(CrtSettings settings)
    {
        // The settings are stored even when they are disabled, so a later StartAnimations sees the
        // current choice.
        _crtSettings = settings;
        if (settings == null || !settings.Enabled || !CrtShader.IsSupported)
        {
            DisableCrtEffect();
            return;
        }
        _crtApplied = true;
        foreach (var q in QuickConnectImages)
            q.ApplyCrt(settings);
        UpdateCrtGeometry();
        // The per-frame timer runs only if the settings are animated and the view itself is
        // animating. Otherwise any running timer is stopped.
        if (CrtParams.IsAnimated(settings) && _animating)
            StartCrtAnimation();
        else
            StopCrtAnimation();
    }

    public void SetPhosphor(Color? tint)
    {
        // Passes only the tint. The first argument is always null here.
        PhosphorLayer.Configure(null, tint);
    }

    public void DisableCrtEffect()
    {
        StopCrtAnimation();
        foreach (var q in QuickConnectImages)
            q.ApplyCrt(null);
        _crtApplied = false;
    }

    private void QueueCrtGeometryUpdate()
    {
        // While a post is pending, further requests are dropped. The Loaded priority lets layout
        // settle before the bounds are read.
        if (!_crtApplied || _crtGeometryQueued)
            return;
        _crtGeometryQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _crtGeometryQueued = false;
            UpdateCrtGeometry();
        }, DispatcherPriority.Loaded);
    }

    private void UpdateCrtGeometry()
    {
        if (!_crtApplied || _crtSettings == null)
            return;
        var root = this.GetVisualRoot() as Visual;
        if (root == null)
            return;
        foreach (var q in QuickConnectImages)
        {
            if (!q.IsVisible || q.Bounds.Width <= 0 || q.Bounds.Height <= 0)
                continue;
            // The scale is the square root of the absolute determinant of the 2x2 part of the
            // transform to the root, which is the geometric mean of the X and Y scales. For
            // example, a viewbox scale of 0.5 on both axes gives sqrt(0.25) = 0.5.
            var m = q.TransformToVisual(root);
            double scaleX = m.HasValue
                    ? Math.Sqrt(Math.Abs(m.Value.M11 * m.Value.M22 - m.Value.M12 * m.Value.M21))
                    : 1.0;
            // A missing transform, a zero or negative result, or NaN or infinity falls back to 1
            // so the shading is not distorted.
            if (scaleX <= 0 || double.IsNaN(scaleX) || double.IsInfinity(scaleX))
                scaleX = 1.0;
            q.LayoutScale = scaleX;
            q.InvalidateVisual();
        }
    }

    private void StartCrtAnimation()
    {
        // If the timer is already running it is left alone, so the CRT clock is not reset.
        if (_crtAnimTimer != null)
            return;
        _crtClock.Restart();
        // Ticks about every 33 ms, which is roughly 30 frames per second. Each tick passes the
        // elapsed seconds to every visible image as its Time.
        _crtAnimTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _crtAnimTimer.Tick += (_, _) =>
        {
            if (!_crtApplied)
                return;
            double clock = _crtClock.Elapsed.TotalSeconds;
            foreach (var q in QuickConnectImages)
            {
                if (q.IsVisible)
                {
                    q.Time = clock;
                    q.InvalidateVisual();
                }
            }
        };
        _crtAnimTimer.Start();
    }

    private void StopCrtAnimation()
    {
        _crtAnimTimer?.Stop();
        _crtAnimTimer = null;
        // Stopping the clock as well means the next start restarts the shader time from zero.
        _crtClock.Stop();
    }

    private void StartMarquee()
    {
        MarqueeText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _textWidth = MarqueeText.DesiredSize.Width;
        _canvasWidth = MarqueeCanvas.Bounds.Width;

        // The canvas may not be laid out yet, with a width of 0. In that case setup waits for the
        // canvas's next Bounds change.
        if (_canvasWidth <= 0)
        {
            MarqueeCanvas.PropertyChanged += OnCanvasBoundsChanged;
            return;
        }

        SetupAnimation(_textWidth, _canvasWidth);
    }

    private void OnCanvasBoundsChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty)
        {
            // The handler unsubscribes itself on the first Bounds change, whatever width that
            // change reports.
            MarqueeCanvas.PropertyChanged -= OnCanvasBoundsChanged;
            _canvasWidth = MarqueeCanvas.Bounds.Width;
            if (_canvasWidth > 0)
            {
                MarqueeText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _textWidth = MarqueeText.DesiredSize.Width;
                SetupAnimation(_textWidth, _canvasWidth);
            }
        }
    }

    private void SetupAnimation(double textWidth, double canvasWidth)
    {
        _marqueeTimer?.Stop();
        // The text starts just past the right edge of the canvas.
        Canvas.SetLeft(MarqueeText, canvasWidth);

        const double pixelsPerSecond = 45.0;
        // One cycle takes textWidth / 45 seconds, while the text travels canvasWidth + textWidth
        // so it fully leaves on the left. For text 900 px wide on a 600 px canvas, the cycle is 20
        // s over 1500 px, which is an effective 75 px/s. At 10 s the fraction is 0.5, so the left
        // edge is 600 - 750 = -150.
        var duration = textWidth / pixelsPerSecond;
        // Empty text gives a zero duration, so the text stays parked off the right edge and no
        // timer is created.
        if (duration <= 0)
            return;

        var distance = canvasWidth + textWidth;

        _marqueeClock.Restart();
        _marqueeTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16.0)
        };
        _marqueeTimer.Tick += (_, _) =>
        {
            var elapsed = _marqueeClock.Elapsed.TotalSeconds;
            // The modulo wraps elapsed time into the current cycle, so the scroll repeats without
            // drift.
            var fraction = (elapsed % duration) / duration;
            Canvas.SetLeft(MarqueeText, canvasWidth - distance * fraction);
        };
        _marqueeTimer.Start();
    }

    private void StartMarqueeGlitch()
    {
        _marqueeJitterTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(80)
        };
        _marqueeJitterTimer.Tick += OnMarqueeJitterTick;
        _marqueeJitterTimer.Start();

        _marqueeCaseFlipTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _marqueeCaseFlipTimer.Tick += OnMarqueeCaseFlipTick;
        _marqueeCaseFlipTimer.Start();

        ScheduleNextMarqueeGlitch();
    }

    private void OnMarqueeJitterTick(object? sender, EventArgs e)
    {
        // Shifts the text horizontally by a random amount in [-2, 2) pixels on each 80 ms tick.
        _marqueeJitter!.X = _rng.NextDouble() * 4 - 2;
    }

    private void OnMarqueeCaseFlipTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        var chars = OriginalMarqueeText.ToCharArray();

        var toRemove = new List<int>();
        foreach (var kvp in _activeCaseFlips)
            if (kvp.Value <= now) toRemove.Add(kvp.Key);
        foreach (var idx in toRemove)
            _activeCaseFlips.Remove(idx);

        // Next(1, 3) picks one or two indices. Picks that land on a non-letter are discarded, so
        // some ticks add no flip. Each flip lasts 350 ms.
        int flipCount = _rng.Next(1, 3);
        for (int n = 0; n < flipCount; n++)
        {
            int idx = _rng.Next(chars.Length);
            if (char.IsLetter(chars[idx]))
                _activeCaseFlips[idx] = now.AddMilliseconds(350);
        }

        // Every index still active has its case inverted on the fresh copy, so a flip stays
        // visible until it expires, across roughly three or four ticks.
        foreach (var idx in _activeCaseFlips.Keys)
        {
            if (idx < chars.Length && char.IsLetter(chars[idx]))
                chars[idx] = char.IsUpper(chars[idx]) ? char.ToLower(chars[idx]) : char.ToUpper(chars[idx]);
        }

        MarqueeText.Text = new string(chars);
    }

    private void ScheduleNextMarqueeGlitch()
    {
        // Once animations have stopped, no further glitch is scheduled.
        if (!_animating) return;

        // Waits a random 1.5 to 4 seconds before the next glitch.
        double delaySeconds = 1.5 + _rng.NextDouble() * 2.5;
        _marqueeGlitchScheduleTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(delaySeconds)
        };
        _marqueeGlitchScheduleTimer.Tick += OnMarqueeGlitchTrigger;
        _marqueeGlitchScheduleTimer.Start();
    }
}
