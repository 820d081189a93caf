/*
 * Runs a full-screen idle overlay that fades in, shows randomly chosen slides, and is closed by a
 * click or by enough mouse movement. Start runs once the control is loaded, because it needs the
 * real size and the hosting window. It builds a scrolling rain backdrop and starts two timers: one
 * changes slides and one runs each frame. The frame timer scrolls the rain and the credits and
 * moves the artwork and the miner to spots where they overlap little. After 15 minutes, or on
 * session lock, suspend or display-off, GoToSleep fades to black. StopEverything tears down the
 * timers, the clock and the system subscriptions.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TERMinator.Windows.Controls;

public sealed class ScreensaverOverlay : Grid
{
    /// <summary>
    /// Raised only when the 250 ms fade started by Dismiss completes, never by GoToSleep.
    /// </summary>
    public event EventHandler? Finished;

    /// <summary>
    /// Compared against the Manhattan distance in DIPs from the first pointer position seen.
    /// </summary>
    private const double MouseMoveThreshold = 12;
    /// <summary>
    /// Copied once at construction, and with no slides NextSlide does nothing.
    /// </summary>
    private readonly (string Caption, ImageSource Image)[] _slides;

    private static readonly TimeSpan SlideDuration = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1.0 / 30.0);
    /// <summary>
    /// Measured on _clock from Start, and the clock stops in StopEverything.
    /// </summary>
    private static readonly TimeSpan SleepAfter = TimeSpan.FromMinutes(15);

    private const double RainScrollSpeed = 40; // DIPs/s, tail to head
    private readonly Canvas _rainLayer = new() { ClipToBounds = true, Opacity = 0.18 };
    private readonly TranslateTransform _rainShift = new();
    /// <summary>
    /// Height of one rain copy, and _rainShift.Y wraps modulo this value.
    /// </summary>
    private double _rainHeight;

    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly TextBlock _caption;
    private readonly TranslateTransform _jitter = new();
    private readonly Random _rng = new();
    private DispatcherTimer? _slideTimer;
    private DispatcherTimer? _frameTimer;

    // Content jumps around the screen on its own, like DVD logos.
    private readonly Viewbox _drifter;
    private readonly TranslateTransform _drift = new();
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Clock time in seconds at the previous frame, used to derive each frame's delta.
    /// </summary>
    private double _lastFrameTime;
    /// <summary>
    /// Set by NextSlide, and OnFrame clears it when it jumps the artwork once the Viewbox has a
    /// measured width.
    /// </summary>
    private bool _artworkJumpPending = true;
    /// <summary>
    /// Starts at -1 so the first NextSlide computes (0 + r) % n and picks an index from 0 to n-2.
    /// </summary>
    private int _index = -1;

    private const double CreditsBandHeight = 64;
    private const double CreditsBottomMargin = 12;
    private const double CreditsSpeed = 110; // DIPs/s
    private readonly TextBlock _credits;
    private readonly TranslateTransform _creditsShift = new();
    /// <summary>
    /// Stays false until the first frame with measured widths, so the text starts at the right
    /// edge.
    /// </summary>
    private bool _creditsStarted;

    // A Gibson-style miner wanders the same free space as the code, placed so the two
    // overlap as little as possible.
    private const double MinerJumpInterval = 4; // seconds
    /// <summary>
    /// The bottom margin of 106 is 30 plus the 64 DIP credits band plus its 12 DIP margin.
    /// </summary>
    private readonly GibsonMinerPanel _miner = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(30, 30, 30, 106), // 30 px gap from the edges
    };
    private readonly TranslateTransform _minerDrift = new();
    /// <summary>
    /// The first placement does not wait for this time, and later jumps advance it by 4 s each.
    /// </summary>
    private double _nextMinerJump = MinerJumpInterval + 1;
    private bool _minerPlaced;

    /// <summary>
    /// Added as the last child so it covers everything, and it lets mouse hits through to the
    /// overlay.
    /// </summary>
    private readonly Border _blackout = new() { Background = Brushes.Black, Opacity = 0, IsHitTestVisible = false };

    /// <summary>
    /// Null until the first MouseMove, which only records where the pointer started.
    /// </summary>
    private Point? _mouseOrigin;
    private bool _started;
    private bool _closing;
    private bool _asleep;

    private static readonly Guid ConsoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");
    private const int WM_POWERBROADCAST = 0x0218;
    private const int PBT_POWERSETTINGCHANGE = 0x8013;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSettingGuid, int flags);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterPowerSettingNotification(IntPtr handle);
    private HwndSource? _hwndSource;
    /// <summary>
    /// Zero means no registration is held, and StopEverything resets it to zero after
    /// unregistering.
    /// </summary>
    private IntPtr _powerNotify = IntPtr.Zero;

    public ScreensaverOverlay(IEnumerable<(string Caption, ImageSource Image)> slides)
    {
        _slides = slides.ToArray();
        // Opacity starts at 0, and Start fades it in over 600 ms.
        Background = new SolidColorBrush(Color.FromRgb(2, 2, 4));
        Cursor = Cursors.None;
        Opacity = 0;

        // Added first, so the rain draws beneath every other child.
        Children.Add(_rainLayer);

        // The slide image is stretched to fill the 448x336 frame without smoothing between pixels.
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
        _image.RenderTransform = _jitter;

        var green = Color.FromRgb(0x55, 0xFF, 0xFF);
        var frame = new Border
        {
            Width = 448,
            Height = 336,
            BorderBrush = new SolidColorBrush(green),
            BorderThickness = new Thickness(1),
            Background = Brushes.Black,
            ClipToBounds = true,
            Child = _image,
            Effect = new DropShadowEffect
            {
                Color = green,
                ShadowDepth = 0,
                BlurRadius = 21,
                Opacity = 0.45,
            },
        };

        _caption = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(green),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 13, 0, 0),
        };

        // Frame and caption are stacked in one panel, so they drift and scale together.
        var drift = new StackPanel { Children = { frame, _caption } };

        // Content keeps its design size; the whole block only scales down to fit.
        _drifter = new Viewbox
        {
            Child = drift,
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(40, 40, 40, 116), // room left for Credits
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = _drift,
            CacheMode = new BitmapCache(),
        };
        _miner.RenderTransform = _minerDrift;
        Children.Add(_miner); // below the artwork so the two can cross
        Children.Add(_drifter);

        _credits = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            RenderTransform = _creditsShift,
            Effect = new DropShadowEffect
            {
                Color = green,
                ShadowDepth = 0,
                BlurRadius = 14,
                Opacity = 0.5,
            },
            CacheMode = new BitmapCache(),
        };
        // Animated hinting suits text whose position changes every frame.
        TextOptions.SetTextHintingMode(_credits, TextHintingMode.Animated);
        _credits.Inlines.Add(new Run("TERM") { Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0xFF)) });
        _credits.Inlines.Add(new Run("inator") { Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0xFF, 0xFF)) });
        _credits.Inlines.Add(new Run(" - Shoddily slapped together by Sam Sample, Artwork by Pat Painter (PPa).   No, we aren't really mining GibsonCoins, Sheesh, who do you think we are? :)") { Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0xDD, 0x55)) });

        // The credits run along a clipped band at the bottom of the screen.
        var band = new Canvas
        {
            Height = CreditsBandHeight,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, CreditsBottomMargin),
            ClipToBounds = true,
        };
        Canvas.SetTop(_credits, 10);
        band.Children.Add(_credits);
        Children.Add(band);

        // Added last, so the blackout covers all other children when it fades in.
        Children.Add(_blackout);

        // ActualWidth and PresentationSource are only meaningful once loaded. Unloaded also
        // detaches the static SystemEvents handlers, which would otherwise keep this control
        // referenced.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => StopEverything();
        // Any mouse button dismisses, and Handled stops the press from bubbling further.
        MouseDown += (_, e) => { Dismiss(); e.Handled = true; };
        MouseMove += OnMouseMove;
    }

    public void Dismiss()
    {
        // Makes Dismiss run once, so a second call during the fade cannot raise Finished twice.
        if (_closing) return;
        _closing = true;
        StopEverything();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        fade.Completed += (_, _) => Finished?.Invoke(this, EventArgs.Empty);
        // Animates from the current opacity, so a dismiss during the fade-in still fades out
        // smoothly.
        BeginAnimation(OpacityProperty, fade);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Never let the frame dictate the window size; the parent arranges to the full available area.
        base.MeasureOverride(constraint);
        // The base call still measures the children, so their ActualWidth and ActualHeight are
        // valid for Jump.
        return default;
    }

    private void Start()
    {
        if (_started) return;
        _started = true;

        // Clamped to 1 so the still bitmap is never zero-sized if layout has not produced a size.
        var width = Math.Max(1, ActualWidth);
        _rainHeight = Math.Max(1, ActualHeight);
        var rain = DigitalRain.RenderStill(width, _rainHeight, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Two copies, offset by the height, let the pattern scroll forever with no gap.
        var rainHost = new Canvas { RenderTransform = _rainShift };
        for (var copy = 0; copy < 2; copy++)
        {
            var image = new Image { Source = rain, Width = width, Height = _rainHeight, Stretch = Stretch.Fill };
            // Copy 0 sits at 0 and copy 1 directly above it. With a height of 800 and Y at 790,
            // copy 1 covers -10 to 790, and the wrap to 0 looks identical.
            Canvas.SetTop(image, -copy * _rainHeight);
            rainHost.Children.Add(image);
        }
        _rainLayer.Children.Add(rainHost);

        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)));

        // The first slide shows immediately, and later slides follow every 6 s.
        NextSlide();
        _slideTimer = new DispatcherTimer { Interval = SlideDuration };
        _slideTimer.Tick += (_, _) => NextSlide();
        _slideTimer.Start();

        _clock.Start();
        _frameTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = FrameInterval };
        _frameTimer.Tick += OnFrame;
        _frameTimer.Start();

        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // Without an HwndSource no display-off notification is registered, and only SystemEvents
        // can trigger sleep.
        _hwndSource = PresentationSource.FromVisual(this) as HwndSource;
        if (_hwndSource is not null)
        {
            _hwndSource.AddHook(PowerHook);
            var screenState = ConsoleDisplayState;
            // Flags 0 sends the notifications as WM_POWERBROADCAST to this window, where PowerHook
            // reads them.
            _powerNotify = RegisterPowerSettingNotification(_hwndSource.Handle, ref screenState, 0);
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed.TotalSeconds;
        // Delta is capped at 0.1 s, so a stalled dispatcher advances motion by at most 0.1 s.
        var delta = Math.Min(0.1, now - _lastFrameTime);
        _lastFrameTime = now;

        // Sleep is checked before the minimized test, so it still happens while minimized.
        if (now >= SleepAfter.TotalSeconds) { GoToSleep(); return; }
        if (Window.GetWindow(this) is { WindowState: WindowState.Minimized }) return;

        // At 40 DIP/s and 30 frames per second, the rain moves about 1.33 DIPs per frame.
        if (_rainHeight > 0) _rainShift.Y = (_rainShift.Y + RainScrollSpeed * delta) % _rainHeight;

        // Credits enter from the right, cross, and start over once they have left at the left.
        var creditsWidth = _credits.ActualWidth;
        if (creditsWidth > 0 && ActualWidth > 0)
        {
            if (!_creditsStarted) { _creditsShift.X = ActualWidth; _creditsStarted = true; }
            _creditsShift.X -= CreditsSpeed * delta;
            // The text resets only after its whole width has passed x = 0. With a 1920 wide screen
            // and 3000 DIPs of text, one pass takes (1920 + 3000) / 110, about 44.7 s.
            if (_creditsShift.X < -creditsWidth) _creditsShift.X = ActualWidth; // wrapped all the way off
        }

        if (_artworkJumpPending && _drifter.ActualWidth > 0)
        {
            _artworkJumpPending = false;
            // The artwork uses an 80 DIP margin and the miner 60, and each jump avoids the other's
            // current offset.
            Jump(_drift, _drifter, 80, _minerDrift, _miner);
        }
        if (!_minerPlaced || now >= _nextMinerJump)
        {
            if (_miner.ActualWidth > 0)
            {
                // Adding to the schedule, rather than restarting from now, keeps an even 4 s
                // cadence.
                if (_minerPlaced) _nextMinerJump += MinerJumpInterval;
                _minerPlaced = true;
                Jump(_minerDrift, _miner, 60, _drift, _drifter);
            }
        }
        // The miner is ticked every frame, including frames where it does not jump.
        _miner.Tick(now, delta);
    }

    /// <summary>
    /// Both elements are centered, and both margins raise their center by 38 DIPs, so the shifts
    /// compare directly. For a 1920x1080 area, margin 80 and a 600x400 element, maxX is 620 and
    /// maxY is (1080-80-64-12-400)/2 = 262.
    /// </summary>
    private void Jump(TranslateTransform shift, FrameworkElement element, double margin, TranslateTransform otherShift, FrameworkElement other)
    {
        var maxX = Math.Max(0, (ActualWidth - margin - element.ActualWidth) / 2);
        // The Credits band is permanently reserved at the bottom.
        var maxY = Math.Max(0, (ActualHeight - margin - CreditsBandHeight - CreditsBottomMargin - element.ActualHeight) / 2);
        double bestX = 0, bestY = 0, bestOverlap = double.MaxValue;
        // Tries up to 8 random offsets, stops early at zero overlap, and keeps the offset with the
        // smallest overlap area.
        for (var attempt = 0; attempt < 8 && bestOverlap > 0; attempt++)
        {
            var x = (_rng.NextDouble() * 2 - 1) * maxX;
            var y = (_rng.NextDouble() * 2 - 1) * maxY;
            // A positive dx or dy is how far the two boxes' extents overlap on that axis.
            var dx = (element.ActualWidth + other.ActualWidth) / 2 - Math.Abs(x - otherShift.X);
            var dy = (element.ActualHeight + other.ActualHeight) / 2 - Math.Abs(y - otherShift.Y);
            var overlap = Math.Max(0, dx) * Math.Max(0, dy);
            if (overlap < bestOverlap) { bestOverlap = overlap; bestX = x; bestY = y; }
        }
        // Whole pixels, so text and the dither keep their color phase and never swim.
        shift.X = Math.Round(bestX);
        shift.Y = Math.Round(bestY);
    }

    private void GoToSleep()
    {
        // Does nothing once asleep or closing, so the three sleep triggers cannot stack.
        if (_asleep || _closing) return;
        _asleep = true;
        StopEverything();
        var fade = new DoubleAnimation(1, TimeSpan.FromSeconds(1.5));
        fade.Completed += (_, _) =>
        {
            // Collapsing the other layers after the fade leaves only the black border visible. The
            // overlay's own background still takes mouse input, so a click can still dismiss it.
            foreach (UIElement child in Children)
                if (child != _blackout) child.Visibility = Visibility.Collapsed;
        };
        _blackout.BeginAnimation(OpacityProperty, fade);
    }

    private void StopEverything()
    {
        // Can run more than once, since the timers are null-checked and the notify handle is
        // zeroed after use.
        _slideTimer?.Stop();
        _frameTimer?.Stop();
        _clock.Stop();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        if (_powerNotify != IntPtr.Zero)
        {
            UnregisterPowerSettingNotification(_powerNotify);
            _powerNotify = IntPtr.Zero;
        }
        _hwndSource?.RemoveHook(PowerHook);
        _hwndSource = null;
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // SystemEvents can be raised off the UI thread, so GoToSleep is queued on the dispatcher.
        if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.ConsoleDisconnect)
            Dispatcher.BeginInvoke(GoToSleep);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
            Dispatcher.BeginInvoke(GoToSleep);
    }

    private IntPtr PowerHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Data follows the 16-byte GUID and the 4-byte DataLength in POWERBROADCAST_SETTING, so it
        // starts at offset 20.
        if (msg == WM_POWERBROADCAST && wParam.ToInt32() == PBT_POWERSETTINGCHANGE && lParam != IntPtr.Zero
            && Marshal.PtrToStructure<Guid>(lParam) == ConsoleDisplayState
            && Marshal.ReadInt32(lParam, 20) == 0) // Data: 0 = display off
        {
            Dispatcher.BeginInvoke(GoToSleep);
        }
        // Returns zero without setting handled, so other hooks still receive the message.
        return IntPtr.Zero;
    }

    private void NextSlide()
    {
        if (_slides.Length == 0) return;
        // Adding 1 to n-2 to the index never repeats the current slide. With n = 5 and index 2,
        // the result is (3 + r) % 5, which is one of 3, 4, 0 or 1.
        _index = _slides.Length == 1 ? 0 : (_index + 1 + _rng.Next(_slides.Length - 1)) % _slides.Length;

        var (caption, image) = _slides[_index];
        _image.Source = image;
        _artworkJumpPending = true; // announces at the new spot, once the block has resized
        DecryptText.Play(_caption, caption, TimeSpan.FromMilliseconds(700));
        GlitchBurst();
    }

    private void GlitchBurst()
    {
        var frame = 0;
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(45) };
        timer.Tick += (_, _) =>
        {
            // Six ticks jitter the image by -13 to 13 DIPs with opacity 1, 0.4, 1, 0.4, 1, 0.4.
            // The seventh tick resets everything and stops, about 315 ms in all.
            if (frame++ < 6)
            {
                _jitter.X = _rng.Next(-13, 14);
                _image.Opacity = frame % 2 == 0 ? 0.4 : 1.0;
            }
            else
            {
                timer.Stop();
                _jitter.X = 0;
                _image.Opacity = 1;
            }
        };
        timer.Start();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_mouseOrigin is not { } origin)
        {
            _mouseOrigin = p;
            return;
        }
        // Moving 8 DIPs right and 5 down gives 13, which exceeds 12 and dismisses.
        if (Math.Abs(p.X - origin.X) + Math.Abs(p.Y - origin.Y) > MouseMoveThreshold)
            Dismiss();
    }
}
