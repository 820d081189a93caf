using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using WpfAnimatedGif;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using TERMinator.Windows.Controls;
using TERMinator.Windows.Effects;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;
using TERMinator.Windows.ViewModels;

namespace TERMinator.Windows.Views
{
    public partial class TerminalView : UserControl
    {
        /// <summary>
        /// The view model supplies connection state, the connection manager, media resolution and
        /// audio; it is also set as DataContext so XAML bindings see the same instance.
        /// </summary>
        private readonly TerminalViewModel _viewModel;
        /// <summary>
        /// One-second ticker that rewrites elapsed time and byte counts; ShowConnected starts it,
        /// OnLoaded restarts it when a session is already open, and HideConnecting and OnUnloaded
        /// stop it.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// Stored in UTC and read back against DateTime.UtcNow, so local clock shifts such as
        /// daylight saving do not jump the elapsed time shown.
        /// </summary>
        private DateTime _connectTime;
        /// <summary>
        /// Starts at -1 so the first screen update with any non-negative cursor type counts as a
        /// change.
        /// </summary>
        private int _lastLoggedCursorType = -1;

        // ANSI/TAP+ picture channels (up to 8)
        private const int MaxImageChannels = 8;

        /// <summary>
        /// Per-channel state for the eight TAP+ image channels; Active means a picture is loaded
        /// and either shown or waiting to be restored, and Container is the element that gets sized
        /// and positioned.
        /// </summary>
        private class ImageChannel
        {
            public bool Active;
            /// <summary>
            /// Set by imgmove, imgresize and imgset; while true ShowImage keeps the stored
            /// placement instead of centring, and HideImage clears it. Because ShowImage may still
            /// be waiting for its file, a move sent before the file arrives is stored here and used
            /// once the picture loads.
            /// </summary>
            public bool PositionSet;

            // Positioned Grid hosting the Image (positioned by UpdateImagePosition)
            public Grid Container;
            // The actual Image control
            public Image ImageControl;

            // Stored row/col/cellW/cellH for repositioning on resize
            public double Row = 1, Col = 1, CellW = 78, CellH = 23;
        }

        /// <summary>
        /// Exposes the XAML-named canvas to code outside this view.
        /// </summary>
        public TerminalCanvas TerminalCanvas => Terminal;

        /// <summary>
        /// Filled with one entry per channel in the constructor, so every index 0-7 is non-null
        /// afterwards and ids from commands only need a range check.
        /// </summary>
        private ImageChannel[] _imageChannels = new ImageChannel[MaxImageChannels];

        // Overlay position tracking for each image channel (row/col/cellW/cellH in BBS coordinates)
        private double _bgRow = 1, _bgCol = 1, _bgCellW = 80, _bgCellH = 25;
        /// <summary>
        /// Logo placement in cells, used until a logoset command replaces it; with these defaults
        /// the logo spans 78 columns and 3 rows from the top-left cell.
        /// </summary>
        private double _logoRow = 1, _logoCol = 1, _logoCellW = 78, _logoCellH = 3;
        /// <summary>
        /// Last visualizer style, kept with the geometry fields so the visualizer can be shown
        /// again with the same look after a resize or unhide.
        /// </summary>
        private string _vizStyle = "bars";
        /// <summary>
        /// Video placement in cells; TryPlayVideo overwrites it with a centred 80% region on every
        /// play once the screen size is known, so videomove and videoset only stick when sent after
        /// play.
        /// </summary>
        private double _videoRow = 1, _videoCol = 1, _videoCellW = 78, _videoCellH = 23;

        // TAP+ State
        private bool _bgActive;
        /// <summary>
        /// True from the start of playback setup in TryPlayVideo until HideVideo; a "video off"
        /// command only collapses the container and leaves this set, so an unhide or "video on" can
        /// show the running video again.
        /// </summary>
        private bool _videoActive;

        // LibVLCSharp player
        private LibVLC? _libVLC;
        /// <summary>
        /// At most one player exists at a time; TryPlayVideo calls HideVideo, which disposes the
        /// previous player, before creating the next one.
        /// </summary>
        private MediaPlayer? _mediaPlayer;
        /// <summary>
        /// Set only after the logo picture has loaded; HideLogo, the position update and the
        /// visibility restore paths all read it.
        /// </summary>
        private bool _logoActive;
        private bool _vizActive;
        /// <summary>
        /// Last geometry passed to ShowVisualizer, in cells, replayed by RepositionOverlays and by
        /// both unhide paths.
        /// </summary>
        private double _vizRow, _vizCol, _vizCellW, _vizCellH;
        /// <summary>
        /// Set by SetTapPlusHidden; while true no TAP+ overlay is made visible, though commands
        /// still load content and set Active flags so it can be shown later.
        /// </summary>
        private bool _tapPlusHidden;
        /// <summary>
        /// Tracks whether the terminal is showing scrollback; while set, the TAP+ overlays and the
        /// PIC slots are collapsed.
        /// </summary>
        private bool _scrollbackOverlayHidden;

        // PIC slots (id 0-7)
        private const int MaxPicSlots = 8;

        /// <summary>
        /// State for one PIC slot: the loaded picture, its inclusive cell rectangle from the Show
        /// command, and its native pixel size used to keep its shape.
        /// </summary>
        private class PicSlot
        {
            public bool Active;
            public Grid Container;
            public Image ImageControl;
            public int Row1, Col1, Row2, Col2;
            public int PixelW, PixelH; // native pixel dimensions for aspect ratio
        }
        /// <summary>
        /// Filled in the constructor like the image channels, so HandlePicCommand only range-checks
        /// ids before indexing.
        /// </summary>
        private PicSlot[] _picSlots = new PicSlot[MaxPicSlots];

        // ==================== Modem Lights (status bar) ====================

        private readonly DispatcherTimer _ledTimer;
        /// <summary>
        /// Byte counts seen on the previous LED tick; any change between ticks is treated as line
        /// activity.
        /// </summary>
        private long _ledLastRx;
        private long _ledLastTx;
        /// <summary>
        /// Environment.TickCount64 deadlines in milliseconds until which each LED stays lit after
        /// its last burst.
        /// </summary>
        private long _rxLitUntil;
        private long _txLitUntil;

        // ==================== Toast Notifications ====================
        private DispatcherTimer? _toastTimer;

        // ==================== CRT Effect ====================

        private CrtShaderEffect? _crtEffect;
        /// <summary>
        /// Last settings passed to ApplyCrtSettings; UpdateCrtGeometry reads its ScanlinePitch.
        /// </summary>
        private CrtSettings? _crtSettings;
        /// <summary>
        /// Measures the seconds fed to the shader's Time while animation runs; restarted from zero
        /// by each StartCrtAnimation.
        /// </summary>
        private readonly Stopwatch _crtClock = new();
        /// <summary>
        /// Non-null exactly while CRT animation is running, which lets StartCrtAnimation return
        /// early on repeat calls.
        /// </summary>
        private DispatcherTimer? _crtAnimTimer;
        /// <summary>
        /// Keeps the geometry handlers attached to the canvas only once, however many times the
        /// effect is removed and recreated.
        /// </summary>
        private bool _crtSizeHooked;

        // ==================== Connecting Screen: Progress Log ====================

        private readonly Queue<(string Text, Brush Brush)> _connectLogQueue = new();
        /// <summary>
        /// Non-null while a typing run is in progress; WhenConnectLogTypedAsync uses its presence
        /// to decide whether to wait at all.
        /// </summary>
        private DispatcherTimer? _connectLogTimer;
        /// <summary>
        /// The line currently being typed, or null between lines; _connectLogTypingText and
        /// _connectLogTypingPos hold its full text and how many characters are shown.
        /// </summary>
        private TextBlock? _connectLogTypingLine;
        private string _connectLogTypingText = string.Empty;
        private int _connectLogTypingPos;
        /// <summary>
        /// Upper bound on TextBlocks kept in the log panel; once it is passed the oldest lines are
        /// removed from the top.
        /// </summary>
        private const int MaxConnectLogLines = 300;
        /// <summary>
        /// Shared completion signal for WhenConnectLogTypedAsync callers, created on demand and
        /// completed then cleared when typing stops.
        /// </summary>
        private TaskCompletionSource? _connectLogTyped;

        /// <summary>
        /// Static and frozen, so every instance of the view shares these brushes and they cannot be
        /// changed after creation.
        /// </summary>
        private static readonly Brush ConnectLogCommandBrush = FrozenBrush(255, 170, 0);
        private static readonly Brush ConnectLogInfoBrush = FrozenBrush(85, 221, 85);
        private static readonly Brush ConnectLogSuccessBrush = FrozenBrush(51, 255, 51);
        private static readonly Brush ConnectLogErrorBrush = FrozenBrush(255, 85, 85);
        private static readonly FontFamily ConnectLogFont = new FontFamily("Consolas");

        public TerminalView(TerminalViewModel viewModel)
        {
            // InitializeComponent must run first because everything below uses elements created
            // from XAML, such as OverlayGrid and Terminal.
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // Create image channel containers
            for (int i = 0; i < MaxImageChannels; i++)
            {
                // Uniform stretch keeps the picture's shape inside its container;
                // UpdateImagePosition also sizes the container to the fitted size once the pixel
                // size is known.
                var img = new Image { Stretch = System.Windows.Media.Stretch.Uniform };

                // Left/top alignment makes the Margin an absolute offset inside OverlayGrid, which
                // is how every position method in this view places its overlay.
                var container = new Grid
                {
                    Background = System.Windows.Media.Brushes.Transparent,
                    Visibility = Visibility.Collapsed,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                container.Children.Add(img);

                // The channel object keeps references to both elements so later commands can reach
                // them by index without searching the visual tree.
                _imageChannels[i] = new ImageChannel { Container = container, ImageControl = img };

                // Insert into OverlayGrid after its first two children, beneath the video and logo overlays
                int overlayInsertIndex = 2 + i;
                // Channel i lands at index 2 + i, so channels 0-7 fill indexes 2-9; in a Grid
                // later children draw on top when no ZIndex is set, so higher channels cover lower
                // ones where they overlap.
                OverlayGrid.Children.Insert(overlayInsertIndex, container);

            }

            // Create PicSlot containers (PIC id=0-7)
            for (int i = 0; i < MaxPicSlots; i++)
            {
                var img = new Image { Stretch = System.Windows.Media.Stretch.Uniform };

                var container = new Grid
                {
                    Background = System.Windows.Media.Brushes.Transparent,
                    Visibility = Visibility.Collapsed,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                container.Children.Add(img);

                _picSlots[i] = new PicSlot { Container = container, ImageControl = img };

                // Insert PIC channels after the TAP+ channels in the overlay stack
                int overlayInsertIndex = 10 + i;
                // Index 10 + i equals 2 + MaxImageChannels + i, directly after the eight image
                // channels, so PIC pictures draw above every TAP+ image channel; changing either
                // count or the starting index shifts this order.
                OverlayGrid.Children.Insert(overlayInsertIndex, container);
            }

            // Forward dimension changes (already on UI thread via Terminal's Dispatcher.Invoke)
            Terminal.TerminalDimensionsChanged += (cols, rows) =>
            {
                // Re-raised as this view's own event so owners can react to a column or row change
                // without subscribing to the canvas.
                TerminalDimensionsChanged?.Invoke(cols, rows);
            };

            // Update logging indicator
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TerminalViewModel.IsLogging))
                {
                    // Only the IsLogging change is handled here; other property changes are
                    // ignored.
                    LoggingIndicator.Text = _viewModel.IsLogging ? "LOGGING" : string.Empty;
                }
            };

            // The button only raises the event; cancelling the connection is left to whoever
            // handles CancelConnectRequested.
            CancelConnectButton.Click += (_, _) => CancelConnectRequested?.Invoke();
            
            // Reposition overlays when the terminal is resized or recenters its BBS render rect.
            Terminal.SizeChanged += (_, _) => RepositionOverlays();
            // Render-rect changes only move the PIC slots here; TAP+ overlays follow SizeChanged
            // through RepositionOverlays, and the CRT geometry has its own handlers.
            Terminal.RenderRectChanged += (_, _) =>
            {
                // Dispatch at Render priority so Arrange() has completed first
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RepositionPics));
            };

            // Hide overlays while viewing scrollback.
            Terminal.ScrollbackChanged += offset =>
            {
                // Any non-zero scrollback offset hides the overlays, and returning to offset 0
                // restores them.
                SetScrollbackOverlayHidden(offset > 0);
            };

            // Status bar timer
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Ticks are ignored while disconnected, see UpdateStatusBar.
            _statusTimer.Tick += (_, _) => UpdateStatusBar();

            // At 50 ms and Render priority the LED panel updates about 20 times a second, quick
            // enough for the 90 ms hold in UpdateModemLights to show as short blinks.
            _ledTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _ledTimer.Tick += (_, _) => UpdateModemLights();
            // Sets the initial panel visibility from settings; the timer itself does not start
            // until ShowConnected.
            ApplyModemLightsSetting();

            // Event handlers that need the connection manager are attached in OnLoaded rather than
            // here, so they can be removed again when the view unloads.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public void FocusTerminal() => Terminal.Focus();

        // ==================== Toast Notification ====================

        public void ShowToast(string message, double seconds = 2.0)
        {
            // Shows the message and restarts the hide countdown, so a toast that arrives while
            // another is visible replaces its text and gets the new duration from now.
            ToastText.Text = message;
            ToastBorder.Visibility = Visibility.Visible;

            // Created on first use; its 2-second interval is replaced a few lines down by the
            // requested duration.
            if (_toastTimer == null)
                _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            // Removing before adding keeps exactly one HideToast subscription however many toasts
            // are shown.
            _toastTimer.Tick -= HideToast;
            _toastTimer.Tick += HideToast;
            _toastTimer.Start();
        }

        private void HideToast(object? sender, EventArgs e)
        {
            // Stopping the timer here keeps it from ticking again after the toast is gone.
            _toastTimer?.Stop();
            ToastBorder.Visibility = Visibility.Collapsed;
        }

        // ==================== CRT Effect ====================

        /// <summary>
        /// Apply or remove the CRT pixel-shader effect on the terminal canvas.
        /// </summary>
        public void ApplyCrtSettings(CrtSettings settings)
        {
            // Settings are stored before any check; null settings, a disabled setting or a machine
            // where the shader is unsupported all remove the effect and stop its animation.
            _crtSettings = settings;
            if (settings == null || !settings.Enabled || !CrtShaderEffect.IsSupported)
            {
                Terminal.Effect = null;
                _crtEffect = null;
                StopCrtAnimation();
                return;
            }

            // The effect instance is created once and reused while enabled, so later calls only
            // push new settings into it.
            if (_crtEffect == null)
            {
                _crtEffect = new CrtShaderEffect();
                Terminal.Effect = _crtEffect;
                // SizeChanged and RenderRectChanged both feed UpdateCrtGeometry, so the shader
                // follows both a resized control and a recentred BBS picture.
                if (!_crtSizeHooked)
                {
                    Terminal.SizeChanged += OnCrtHostSizeChanged;
                    Terminal.RenderRectChanged += OnCrtPictureRectChanged;
                    _crtSizeHooked = true;
                }
            }

            // Geometry is refreshed after every settings change because the scanline pitch comes
            // from the new settings.
            _crtEffect.ApplySettings(settings);
            UpdateCrtGeometry();

            // The animation timer runs only when the settings call for time-based effects;
            // otherwise the shader stays static and no 33 ms timer ticks.
            if (CrtShaderEffect.IsAnimated(settings))
                StartCrtAnimation();
            else
                StopCrtAnimation();
        }

        public void DisableCrtEffect()
        {
            try
            {
                // Same removal as ApplyCrtSettings with disabled settings, but any exception is
                // swallowed; _crtSettings and the size hooks stay, and UpdateCrtGeometry then
                // returns early because the effect is null.
                Terminal.Effect = null;
                _crtEffect = null;
                StopCrtAnimation();
            }
            catch
            {
                // Best-effort; shutdown may race with rendering.
            }
        }

        private void OnCrtHostSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateCrtGeometry();

        private void OnCrtPictureRectChanged(object? sender, EventArgs e) => UpdateCrtGeometry();

        /// <summary>
        /// Sync shader resolution with the output device pixels, and tell it
        /// where the BBS picture rect sits inside the terminal control.
        /// </summary>
        private void UpdateCrtGeometry()
        {
            // Nothing to do until an effect exists; this check is why the geometry handlers can
            // stay attached after the effect is removed.
            if (_crtEffect == null || _crtSettings == null) return;

            // Example: an 800x600 canvas at 125% scaling gives 1000x750 device pixels; Math.Max
            // keeps each at least 1 before layout has sized the control.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double w = Terminal.ActualWidth;
            double h = Terminal.ActualHeight;
            double px = Math.Max(1, w * dpi.DpiScaleX);
            double py = Math.Max(1, h * dpi.DpiScaleY);

            // The BBS picture rect becomes fractions of the canvas: a rect at (40, 30) sized
            // 720x540 in an 800x600 canvas becomes (0.05, 0.05, 0.9, 0.9); a zero-sized canvas
            // uses the whole area (0, 0, 1, 1).
            Rect pic = Terminal.GetBbsScreenRect();
            Rect contentInHost = w > 0 && h > 0
                ? new Rect(pic.X / w, pic.Y / h, pic.Width / w, pic.Height / h)
                : new Rect(0, 0, 1, 1);

            _crtEffect.SetOutputGeometry(px, py, contentInHost, _crtSettings.ScanlinePitch);
        }

        private void StartCrtAnimation()
        {
            // A running timer is kept as is; otherwise the clock restarts from zero and a new
            // Render-priority timer starts ticking about 30 times a second.
            if (_crtAnimTimer != null) return;
            _crtClock.Restart();
            _crtAnimTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _crtAnimTimer.Tick += (_, _) =>
            {
                // The timer and the effect are separate objects, so each tick checks the effect is
                // still present before writing the elapsed seconds into Time.
                if (_crtEffect != null) _crtEffect.Time = _crtClock.Elapsed.TotalSeconds;
            };
            _crtAnimTimer.Start();
        }

        private void StopCrtAnimation()
        {
            // Stops and drops the timer so the next StartCrtAnimation builds a fresh one; when no
            // animation is running the null-conditional makes this a no-op apart from stopping the
            // clock.
            _crtAnimTimer?.Stop();
            _crtAnimTimer = null;
            _crtClock.Stop();
        }

        // Hide or restore the TAP+ overlays (background, image channels, logo, video, visualizer).
        public void SetTapPlusHidden(bool hidden)
        {
            // Hiding collapses every TAP+ overlay without touching its content or Active flag;
            // showing restores only overlays whose Active flag is set.
            _tapPlusHidden = hidden;
            if (hidden)
            {
                BgContainer.Visibility = Visibility.Collapsed;
                for (int i = 0; i < MaxImageChannels; i++)
                    _imageChannels[i].Container.Visibility = Visibility.Collapsed;
                LogoContainer.Visibility = Visibility.Collapsed;
                VideoContainer.Visibility = Visibility.Collapsed;
                Visualizer.Hide();
            }
            else
            {
                // Both flags must be clear before anything is shown; if scrollback is still hiding
                // overlays, SetScrollbackOverlayHidden restores them when scrollback ends.
                if (!_scrollbackOverlayHidden)
                {
                    if (_bgActive)
                        BgContainer.Visibility = Visibility.Visible;
                    for (int i = 0; i < MaxImageChannels; i++)
                    {
                        if (_imageChannels[i].Active)
                            _imageChannels[i].Container.Visibility = Visibility.Visible;
                    }
                    if (_logoActive)
                        LogoContainer.Visibility = Visibility.Visible;
                    if (_videoActive)
                        VideoContainer.Visibility = Visibility.Visible;
                    // The visualizer comes back through ShowVisualizer, which recomputes its pixel
                    // geometry from the stored cell values.
                    if (_vizActive)
                        ShowVisualizer(_vizRow, _vizCol, _vizCellW, _vizCellH, _vizStyle);
                }
            }
        }

        private void SetScrollbackOverlayHidden(bool hidden)
        {
            // Returning on an unchanged flag stops repeated scroll events on the same side of zero
            // from re-running the whole show or hide pass.
            if (_scrollbackOverlayHidden == hidden)
            {
                return;
            }

            _scrollbackOverlayHidden = hidden;

            // PIC slots are handled before the TAP+ check because they do not obey the TAP+ hide
            // flag.
            for (int i = 0; i < MaxPicSlots; i++)
            {
                if (_picSlots[i].Active)
                {
                    _picSlots[i].Container.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
                }
            }

            // With TAP+ hidden, the TAP+ overlays are already collapsed and must stay so;
            // SetTapPlusHidden(false) restores them later and reads this scrollback flag when it
            // does.
            if (_tapPlusHidden)
            {
                return;
            }

            // Hiding leaves every Active flag untouched, so the restore branch below can tell what
            // was on screen.
            if (hidden)
            {
                BgContainer.Visibility = Visibility.Collapsed;
                for (int i = 0; i < MaxImageChannels; i++)
                {
                    _imageChannels[i].Container.Visibility = Visibility.Collapsed;
                }
                LogoContainer.Visibility = Visibility.Collapsed;
                VideoContainer.Visibility = Visibility.Collapsed;
                Visualizer.Hide();
                return;
            }

            // The restore mirrors SetTapPlusHidden: only overlays that still have content come
            // back.
            if (_bgActive)
            {
                BgContainer.Visibility = Visibility.Visible;
            }

            for (int i = 0; i < MaxImageChannels; i++)
            {
                if (_imageChannels[i].Active)
                {
                    _imageChannels[i].Container.Visibility = Visibility.Visible;
                }
            }

            if (_logoActive)
            {
                LogoContainer.Visibility = Visibility.Visible;
            }

            if (_videoActive)
            {
                VideoContainer.Visibility = Visibility.Visible;
            }

            if (_vizActive)
            {
                ShowVisualizer(_vizRow, _vizCol, _vizCellW, _vizCellH, _vizStyle);
            }
        }

        public void SetFontData(byte[] fontData)
        {
            Terminal.SetFontData(fontData);
        }

        // ==================== Connection UI ====================

        public void ShowConnecting(string bbsName)
        {
            // Resets the connect screen: pending and partly typed log lines are dropped, the
            // typing timer is stopped, visible lines and status text are cleared, then the overlay
            // is shown.
            ConnectingText.Text = $"Connecting to {bbsName}...";
            ResetConnectLog();
            ConnectLogLines.Children.Clear();
            ConnectStatusText.Text = string.Empty;
            ConnectingOverlay.Visibility = Visibility.Visible;
        }

        private static Brush FrozenBrush(byte r, byte g, byte b)
        {
            // Frozen brushes are immutable and can be shared across every view and thread.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public void AppendConnectLog(string text, ConnectionTracer.LineKind kind)
        {
            // Any kind other than Command, Success and Error, including Info, uses the info
            // colour.
            Brush brush = kind switch
            {
                ConnectionTracer.LineKind.Command => ConnectLogCommandBrush,
                ConnectionTracer.LineKind.Success => ConnectLogSuccessBrush,
                ConnectionTracer.LineKind.Error => ConnectLogErrorBrush,
                _ => ConnectLogInfoBrush,
            };

            // Command lines get a "> " prefix so they read as typed input; the prefix is typed out
            // along with the rest of the text.
            _connectLogQueue.Enqueue((kind == ConnectionTracer.LineKind.Command ? $"> {text}" : text, brush));

            // Typing starts on the first append and runs at about 60 ticks a second until the
            // queue is empty, when StopConnectLogTyping clears the timer so a later append starts
            // it again.
            if (_connectLogTimer == null)
            {
                _connectLogTimer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                _connectLogTimer.Tick += (_, _) => TypeConnectLog();
                _connectLogTimer.Start();
            }
        }

        // Resolves once everything appended so far has typed out (or maxWait elapses),
        // so the connect overlay holds for roughly as long as the recent log took to type.
        // Trivially completes when no typing was ever running.
        public Task WhenConnectLogTypedAsync(TimeSpan maxWait)
        {
            // A null timer means nothing is queued or typing, so callers continue at once.
            if (_connectLogTimer == null)
            {
                return Task.CompletedTask;
            }

            // Every caller that waits during one typing run shares this source;
            // RunContinuationsAsynchronously keeps their continuations from running inside the
            // timer tick that completes it.
            _connectLogTyped ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // WhenAny completes on whichever task finishes first and does not fault, so reaching
            // maxWait simply ends the wait while typing carries on.
            return Task.WhenAny(_connectLogTyped.Task, Task.Delay(maxWait));
        }

        private void TypeConnectLog()
        {
            // Scale with backlog so the log keeps up with fast connections (e.g. telnet)
            // while a long single line still types visibly.
            int budget = 3 + (_connectLogQueue.Count * 3);
            // Example: with four lines queued the budget is 3 + 4 * 3 = 15 characters; a
            // 10-character line finishes using 10, and the other 5 start the next line in the same
            // tick.
            while (budget > 0)
            {
                if (_connectLogTypingLine == null)
                {
                    // An empty queue with no line in progress ends the run: the timer stops and
                    // waiting callers are released.
                    if (!_connectLogQueue.TryDequeue(out var item))
                    {
                        StopConnectLogTyping();
                        break;
                    }

                    // A new TextBlock is made per line so each keeps its own colour; it starts
                    // empty and fills as characters are revealed.
                    _connectLogTypingText = item.Text;
                    _connectLogTypingPos = 0;
                    _connectLogTypingLine = new TextBlock
                    {
                        FontFamily = ConnectLogFont,
                        FontSize = 15,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = item.Brush,
                        Margin = new Thickness(0, 0, 0, 2),
                    };
                    ConnectLogLines.Children.Add(_connectLogTypingLine);

                    // Trimming from the front keeps at most 300 lines, always dropping the oldest.
                    while (ConnectLogLines.Children.Count > MaxConnectLogLines)
                    {
                        ConnectLogLines.Children.RemoveAt(0);
                    }
                }

                // A step of zero happens only for an empty line, which then counts as done at once
                // without spending any budget.
                int step = Math.Min(budget, _connectLogTypingText.Length - _connectLogTypingPos);
                _connectLogTypingPos += step;
                budget -= step;

                bool done = _connectLogTypingPos >= _connectLogTypingText.Length;
                // The block character acts as a cursor at the end of an unfinished line and
                // disappears once the line is complete.
                _connectLogTypingLine.Text = _connectLogTypingText[.._connectLogTypingPos] + (done ? string.Empty : "█");

                if (done)
                {
                    _connectLogTypingLine = null;
                }
            }

            // Scrolls after every tick so the newest text stays in view.
            ConnectLogScroll.ScrollToEnd();
        }

        private void StopConnectLogTyping()
        {
            // Stops and releases the timer and completes any pending wait; when nothing is running
            // both null-conditionals make this a no-op.
            _connectLogTimer?.Stop();
            _connectLogTimer = null;
            _connectLogTyped?.TrySetResult();
            _connectLogTyped = null;
        }

        private void ResetConnectLog()
        {
            // Drops queued lines and the partial line; TextBlocks already shown are left for the
            // caller to clear.
            _connectLogQueue.Clear();
            _connectLogTypingLine = null;
            StopConnectLogTyping();
        }

        public void SetConnectStatus(string text) => ConnectStatusText.Text = text;

        public void ShowConnected(SavedConnection connection)
        {
            // Hides the connect overlay, fills the status bar from the saved connection and starts
            // both the clock and LED timers.
            ConnectingOverlay.Visibility = Visibility.Collapsed;
            ResetConnectLog();

            string protocolStr = connection.Protocol.ToString().ToUpper();
            StatusName.Text = $"{connection.Name} ({protocolStr})";

            // Screen mode dimensions come from ConnectionManager, so an 80-column, 25-row mode
            // shows "80x25".
            var (cols, rows) = ConnectionManager.GetScreenModeDimensions(connection.ScreenMode);
            StatusMode.Text = $"{cols}x{rows}";

            _connectTime = DateTime.UtcNow;
            StatusTime.Text = "00:00:00";
            StatusBytes.Text = "↑ 0  ↓ 0";
            _statusTimer.Start();

            // Zeroing the LED baselines means the first tick sees any bytes already moved as a
            // burst and flashes.
            _ledLastRx = _ledLastTx = 0;
            _rxLitUntil = _txLitUntil = 0;
            // Re-read here so a settings change made while disconnected takes effect on the next
            // session.
            ApplyModemLightsSetting();
            _ledTimer.Start();
        }

        public void HideConnecting()
        {
            // Tears the session UI down: connect overlay and log, both timers, all LEDs off, and
            // every status bar field emptied.
            ConnectingOverlay.Visibility = Visibility.Collapsed;
            ResetConnectLog();
            _statusTimer.Stop();
            _ledTimer.Stop();
            ModemPanel.AllOff();
            StatusName.Text = string.Empty;
            StatusTime.Text = string.Empty;
            StatusMode.Text = string.Empty;
            StatusBytes.Text = string.Empty;
        }

        private void UpdateStatusBar()
        {
            // Ticks while disconnected change nothing, leaving the last values shown.
            if (!_viewModel.IsConnected) return;

            var elapsed = DateTime.UtcNow - _connectTime;
            StatusTime.Text = elapsed.ToString(@"hh\:mm\:ss");

            // Stats come back as a three-value tuple; only the first two are shown, ↑ for sent
            // bytes and ↓ for received.
            var (txBytes, rxBytes, _) = _viewModel.ConnectionManager.GetConnectionStats();
            StatusBytes.Text = $"↑ {FormatBytes(txBytes)}  ↓ {FormatBytes(rxBytes)}";
        }

        private static string FormatBytes(long bytes)
        {
            // Binary units with one decimal: 512 gives "512B", 1536 gives "1.5K" and 2,097,152
            // gives "2.0M".
            if (bytes >= 1_048_576)
                return $"{bytes / 1_048_576.0:F1}M";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F1}K";
            return $"{bytes}B";
        }

        // ==================== Modem lights ====================

        public void ApplyModemLightsSetting()
        {
            // Read from the global settings service on each call, so calling this again after the
            // setting changes updates the panel.
            ModemPanel.Visibility = App.SettingsService.Settings.ShowModemLights
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdateModemLights()
        {
            // A dropped connection found here stops the LED timer itself and turns every LED off,
            // so the lights go dark without a separate call.
            if (!_viewModel.IsConnected)
            {
                _ledTimer.Stop();
                ModemPanel.AllOff();
                return;
            }
            // A hidden panel skips the work but keeps the timer running, so the lights resume as
            // soon as the setting is turned back on.
            if (ModemPanel.Visibility != Visibility.Visible) return;

            var manager = _viewModel.ConnectionManager;
            var (txBytes, rxBytes, _) = manager.GetConnectionStats();
            long nowMs = Environment.TickCount64;

            // Activity means the byte count changed since the previous 50 ms tick.
            bool rxBurst = rxBytes != _ledLastRx;
            bool txBurst = txBytes != _ledLastTx;
            _ledLastRx = rxBytes;
            _ledLastTx = txBytes;

            // Each burst sets the lit window to 90 ms from now, covering roughly the next one or
            // two ticks after traffic stops.
            if (rxBurst) _rxLitUntil = nowMs + 90;
            if (txBurst) _txLitUntil = nowMs + 90;

            // During a burst each LED is on three ticks in four at random so it flickers; between
            // bursts it simply stays on until its window ends.
            bool rxLedOn = rxBurst ? Random.Shared.Next(4) != 0 : nowMs < _rxLitUntil;
            bool txLedOn = txBurst ? Random.Shared.Next(4) != 0 : nowMs < _txLitUntil;
            // A configured baud rate below 9600 drops carrier detect.
            int effectiveBaud = manager.EffectiveBaud;
            // An EffectiveBaud of 0 does not count as slow, so CD and HS stay on; 2400 turns both
            // off, while 9600 and above keep them on.
            bool cdGlitch = effectiveBaud != 0 && effectiveBaud < 9600;

            // OH and AA are always off and MR and TR always on; only CD, HS, RD and SD vary with
            // the session.
            ModemPanel.Set(
                cd: !cdGlitch,
                oh: false,
                mr: true,
                tr: true,
                rd: rxLedOn,
                sd: txLedOn,
                hs: !cdGlitch,
                aa: false);
        }

        // ==================== Event Handlers ====================

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for the same instance, so each handler is removed
            // before being added to keep exactly one subscription.
            Terminal.InputGenerated -= OnTerminalInput;
            _viewModel.ScreenUpdatedEvent -= OnScreenUpdated;
            _viewModel.ConnectionManager.FontChanged -= OnFontChanged;
            _viewModel.TapPlusCommandReceived -= OnTapPlusCommand;
            _viewModel.ConnectionManager.PicCommandReceived -= OnPicCommand;

            Terminal.InputGenerated += OnTerminalInput;
            _viewModel.ScreenUpdatedEvent += OnScreenUpdated;
            _viewModel.ConnectionManager.FontChanged += OnFontChanged;
            _viewModel.TapPlusCommandReceived += OnTapPlusCommand;
            _viewModel.ConnectionManager.PicCommandReceived += OnPicCommand;
            // Resumes the status clock when the view reloads during a session; ShowConnected
            // starts it otherwise.
            if (_viewModel.IsConnected)
                _statusTimer.Start();

            FocusTerminal();
        }

        /// <summary>
        /// Raised with (cols, rows) whenever the canvas reports new dimensions.
        /// </summary>
        public event Action<int, int>? TerminalDimensionsChanged;
        /// <summary>
        /// Raised when the cancel button on the connecting overlay is clicked.
        /// </summary>
        public event Action? CancelConnectRequested;
        
        public double StatusBarActualHeight => StatusBar.ActualHeight;

        private void OnTerminalInput(byte[] data)
        {
            // Input generated while disconnected is dropped and makes no click.
            if (_viewModel.IsConnected)
            {
                _viewModel.ConnectionManager.SendData(data);
                // Inputs of up to 8 bytes get a key click sound, and larger ones do not; the
                // argument to Play is true only for a single space byte.
                if (data.Length <= 8)
                {
                    App.KeyClickService.Play(data.Length == 1 && data[0] == 0x20);
                }
            }
        }

        private void OnScreenUpdated()
        {
            // UpdatePalette and UpdateScreen trigger OnRender callbacks which must happen on the UI thread
            // This event handler should already be on the UI thread since it's forwarded from ConnectionManager
            var manager = _viewModel.ConnectionManager;

            // Update current palette before rendering (syncterm colors 0-15)
            Terminal.UpdatePalette(manager.Palette);

            // Screen size and cursor state are read from the manager into locals and handed to the
            // canvas in one UpdateScreen call.
            int newWidth = manager.ScreenWidth;
            int newHeight = manager.ScreenHeight;
            int cursorX = manager.CursorX;
            int cursorY = manager.CursorY;
            // The cursor is drawn only when the host shows it and the user has not hidden it.
            bool cursorVisible = manager.CursorVisible && !Terminal.UserHideCursor;
            int cursorType = manager.CursorType;
            int cursorStart = manager.CursorStart;
            int cursorEnd = manager.CursorEnd;
            int cursorBlinks = manager.CursorBlinks;
            int ciolibFg = manager.CiolibFg;

            // Track cursor type transitions
            if (cursorType != _lastLoggedCursorType)
            {
                _lastLoggedCursorType = cursorType;
            }

            // The palette was updated above before this call, so the new frame is drawn with the
            // current colours.
            Terminal.UpdateScreen(
                manager.ScreenBuffer,
                manager.ScreenFg,
                manager.ScreenBg,
                newWidth,
                newHeight,
                cursorX,
                cursorY,
                cursorVisible,
                cursorType,
                cursorStart,
                cursorEnd,
                cursorBlinks,
                ciolibFg
            );

            // Called on every screen update, after the text buffer has been handed to the canvas.
            Terminal.RefreshSixelOverlay();

            // Terminal.UpdateScreen() queues an OnRender() callback on the UI thread.
            // No need for additional InvokeAsync — it will render on the next frame.
        }

        private void DumpCSharpState(string path, int[] screenBuffer, int width, int height)
        {
            // Writes a plain-text diagnostic file: screen size, buffer length, font and sixel
            // state from the canvas and native bridge, glyph rows for four sample characters, and
            // the non-blank cells of the first three rows.
            using var w = new StreamWriter(path);
            w.WriteLine($"Screen: {width}x{height}");
            w.WriteLine($"ScreenBuffer.Length: {screenBuffer.Length}");
            w.WriteLine($"FontDataHeight: {Terminal.FontDataHeight}");
            w.WriteLine($"HasSixelData: {NativeBridge.syncterm_has_sixel_data()}");
            w.WriteLine($"CurrentFontId: {NativeBridge.syncterm_get_current_font_id()}");
            w.WriteLine($"BitmapSize: {Terminal.BitmapWidth}x{Terminal.BitmapHeight}");

            // Sample glyph for a few test characters
            var testChars = new[] { 0x2F, 0x5F, 0xAF, 0xDB }; // '/', '_', '»', '█'
            w.WriteLine("\nFont bitmap data for test characters:");
            foreach (int ch in testChars)
            {
                var glyph = Terminal.GetFontRows(ch);
                // A null glyph is written as a note instead of failing, so the dump completes
                // without font data.
                if (glyph == null)
                    w.WriteLine($"  ch=0x{ch:X2}: NO FONT DATA");
                else
                    w.WriteLine($"  ch=0x{ch:X2}: {string.Join(" ", glyph.Select(b => $"{b:X2}"))}");
            }

            // Sample screen buffer cells in first few rows
            int rowsToDump = Math.Min(3, height);
            for (int row = 0; row < rowsToDump; row++)
            {
                w.WriteLine($"\nRow {row} (packed cells):");
                for (int col = 0; col < width; col++)
                {
                    // Cells are stored row-major: row 2, column 5 on an 80-column screen is index
                    // 2 * 80 + 5 = 165; the break guards a buffer shorter than width * height.
                    int idx = row * width + col;
                    if (idx >= screenBuffer.Length) break;
                    // Each int packs one cell: character in bits 0-7, attribute in bits 8-15,
                    // foreground in the 7 bits from bit 16, and background in bits 24-31.
                    int packed = screenBuffer[idx];
                    int ch = packed & 0xFF;
                    int attr = (packed >> 8) & 0xFF;
                    int fg = (packed >> 16) & 0x7F;
                    int bg = (packed >> 24) & 0xFF;
                    // Spaces with foreground and background both 0 are skipped to keep the dump
                    // short.
                    if (ch != 0x20 || fg != 0 || bg != 0)
                        w.WriteLine($"  [{col:D2}] packed=0x{packed:X8} ch=0x{ch:X2} attr=0x{attr:X2} fg={fg} bg={bg}");
                }
            }
        }

        private void OnFontChanged(byte[] fontData)
        {
            // Queued on the dispatcher so the font is applied on the UI thread whichever thread
            // raises FontChanged.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Terminal.SetFontData(fontData);
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }
        private void OnTapPlusCommand(string command)
        {
            // Ignore TAP+ commands when TAP+ is disabled.
            if (!_viewModel.IsTapPlusEnabled)
            {
                return;
            }

            // Commands are semicolon-separated with the verb first, e.g. "imgset;2;5;10;40;1"
            // places channel 1 over rows 2-10 and columns 5-40; a case whose guard fails to parse
            // matches nothing and the command is ignored.
            var parts = command.Split(';');
            if (parts.Length == 0) return;

            // Only the verb is lower-cased, so file names pass through unchanged, and the
            // "on"/"off" values of video and visualizer are compared case-sensitively.
            switch (parts[0].ToLowerInvariant())
            {
                case "imgshow" when parts.Length >= 2:
                    // A missing or non-numeric channel defaults to 0, and ids outside 0-7 are
                    // ignored.
                    int imgId = parts.Length >= 3 && int.TryParse(parts[2], out int iid) ? iid : 0;
                    if (imgId >= 0 && imgId < MaxImageChannels)
                        ShowImage(parts[1], imgId);
                    break;

                case "imghide":
                    // With no id field channel 0 is hidden.
                    int hideId = parts.Length >= 2 && int.TryParse(parts[1], out int hid) ? hid : 0;
                    if (hideId >= 0 && hideId < MaxImageChannels)
                        HideImage(hideId);
                    break;

                // A move keeps the channel's size and changes only its top-left cell; coordinates
                // use the invariant culture, so "2.5" parses under any locale.
                case "imgmove" when parts.Length >= 3 &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mvRow) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mvCol):
                    int mvImgId = parts.Length >= 4 && int.TryParse(parts[3], out int mid) ? mid : 0;
                    if (mvImgId >= 0 && mvImgId < MaxImageChannels)
                    {
                        _imageChannels[mvImgId].Row = mvRow;
                        _imageChannels[mvImgId].Col = mvCol;
                        _imageChannels[mvImgId].PositionSet = true;
                        UpdateImagePosition(mvImgId);
                    }
                    break;

                // A resize keeps the top-left cell and sets width and height in cells.
                case "imgresize" when parts.Length >= 3 &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rsW) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rsH):
                    int rsImgId = parts.Length >= 4 && int.TryParse(parts[3], out int rid) ? rid : 0;
                    if (rsImgId >= 0 && rsImgId < MaxImageChannels)
                    {
                        _imageChannels[rsImgId].CellW = rsW;
                        _imageChannels[rsImgId].CellH = rsH;
                        _imageChannels[rsImgId].PositionSet = true;
                        UpdateImagePosition(rsImgId);
                    }
                    break;

                // The bottom-right cell is inclusive: rows 2-10 and columns 5-40 give a region 36
                // cells wide and 9 high.
                case "imgset" when parts.Length >= 5 &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double setRow) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double setCol) &&
                    double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double setBRow) &&
                    double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double setBCol):
                    int setImgId = parts.Length >= 6 && int.TryParse(parts[5], out int sid) ? sid : 0;
                    if (setImgId >= 0 && setImgId < MaxImageChannels)
                    {
                        _imageChannels[setImgId].Row = setRow;
                        _imageChannels[setImgId].Col = setCol;
                        _imageChannels[setImgId].CellW = setBCol - setCol + 1;
                        _imageChannels[setImgId].CellH = setBRow - setRow + 1;
                        _imageChannels[setImgId].PositionSet = true;
                        UpdateImagePosition(setImgId);
                    }
                    break;

                case "logoshow" when parts.Length >= 2:
                    ShowLogo(parts[1]);
                    break;

                case "logohide":
                    HideLogo();
                    break;

                // Same inclusive corners as imgset, with no channel id.
                case "logoset" when parts.Length >= 5 &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lRow) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lCol) &&
                    double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lBRow) &&
                    double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lBCol):
                    _logoRow = lRow;
                    _logoCol = lCol;
                    _logoCellW = lBCol - lCol + 1;
                    _logoCellH = lBRow - lRow + 1;
                    UpdateLogoPosition();
                    break;

                // Seek takes milliseconds, negative values become 0, and it acts only while a
                // video is playing; errors from the player are swallowed.
                case "seek" when parts.Length >= 2:
                    if (int.TryParse(parts[1], out int seekMs) && _videoActive && _mediaPlayer != null)
                    {
                        try { _mediaPlayer.Time = Math.Max(0, (long)seekMs); } catch { }
                    }
                    break;

                // Playback setup runs asynchronously and may first wait for the file to arrive.
                case "play" when parts.Length >= 2:
                    TryPlayVideo(parts[1]);
                    break;

                case "stop":
                    // Plain "stop" (no id) stops everything; ids 0-7 target a single channel.
                    int stopId = -1;
                    if (parts.Length >= 2 && int.TryParse(parts[1], out var parsedStopId))
                    {
                        stopId = parsedStopId;
                    }

                    // "stop;9" and "stop;x" both fall into the stop-everything branch, which still
                    // leaves the background, logo and tiles in place; only stopall clears those
                    // and audio as well.
                    if (stopId >= 0 && stopId < MaxImageChannels)
                    {
                        HideImage(stopId);
                    }
                    else
                    {
                        for (int i = 0; i < MaxImageChannels; i++)
                        {
                            HideImage(i);
                        }

                        HideVideo();
                        HideVisualizer();
                    }
                    break;

                case "stopall":
                    StopAllTapPlus();
                    break;

                // With four coordinates the region is set first; the container is shown only if a
                // video is already active, so this never starts playback.
                case "video" when parts.Length >= 2 && parts[1] == "on":
                    if (parts.Length >= 6 &&
                        double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vTr) &&
                        double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vTc) &&
                        double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vBr) &&
                        double.TryParse(parts[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vBc))
                    {
                        _videoRow = vTr;
                        _videoCol = vTc;
                        _videoCellW = vBc - vTc + 1;
                        _videoCellH = vBr - vTr + 1;
                        UpdateVideoPosition();
                    }
                    if (_videoActive && !_tapPlusHidden)
                    {
                        VideoContainer.Visibility = Visibility.Visible;
                    }
                    break;

                // Only the container is hidden; the player keeps running and _videoActive stays
                // set.
                case "video" when parts.Length >= 2 && parts[1] == "off":
                    VideoContainer.Visibility = Visibility.Collapsed;
                    break;

                // Moves the top-left cell and keeps the current size.
                case "videomove" when parts.Length >= 3 &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vmRow) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vmCol):
                    _videoRow = vmRow;
                    _videoCol = vmCol;
                    UpdateVideoPosition();
                    break;

                case "videoset" when parts.Length >= 5 &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vsRow) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vsCol) &&
                    double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vsBRow) &&
                    double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vsBCol):
                    _videoRow = vsRow;
                    _videoCol = vsCol;
                    _videoCellW = vsBCol - vsCol + 1;
                    _videoCellH = vsBRow - vsRow + 1;
                    UpdateVideoPosition();
                    break;

                // Without coordinates the visualizer covers the whole screen from cell (1, 1) in
                // "bars" style; a style field is read only when all four coordinates parse.
                case "visualizer" when parts.Length >= 2 && parts[1] == "on":
                    {
                        double vRow = 1, vCol = 1;
                        double vW = Terminal.Columns;
                        double vH = Terminal.Rows;
                        string style = "bars";
                        if (parts.Length >= 6 &&
                            double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vzTr) &&
                            double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vzTc) &&
                            double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vzBRow) &&
                            double.TryParse(parts[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vzBCol))
                        {
                            vRow = vzTr;
                            vCol = vzTc;
                            vW = vzBCol - vzTc + 1;
                            vH = vzBRow - vzTr + 1;
                            if (parts.Length >= 7) style = parts[6];
                        }
                        ShowVisualizer(vRow, vCol, vW, vH, style);
                        break;
                    }

                case "visualizer" when parts.Length >= 2 && parts[1] == "off":
                    HideVisualizer();
                    break;

                // Loads asynchronously and may wait for the file first.
                case "bgshow" when parts.Length >= 2:
                    ShowBackground(parts[1]);
                    break;

                // Corners are inclusive, so 1;1;25;80 covers an 80x25 region.
                case "bgset" when parts.Length >= 5 &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double bsR) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double bsC) &&
                    double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double bgBottom) &&
                    double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double bgRight):
                    _bgRow = bsR; _bgCol = bsC; _bgCellW = bgRight - bsC + 1; _bgCellH = bgBottom - bsR + 1;
                    // The canvas gets the corners truncated to integers, so 2.7 becomes 2, while
                    // the overlay keeps the fractional values.
                    Terminal.SetBackgroundRegion((int)bsR, (int)bsC, (int)bgBottom, (int)bgRight);
                    UpdateBackgroundPosition();
                    break;

                case "bghide":
                    HideBackground();
                    break;

                // Values outside 0-1 are clamped, so "1.5" gives full opacity; HideBackground
                // resets it to 1.
                case "bgopacity" when parts.Length >= 2 && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double opacity):
                    BgContainer.Opacity = Math.Clamp(opacity, 0.0, 1.0);
                    break;

                // The tileset image loads asynchronously with the given tile width and height,
                // waiting for the file if needed.
                case "tileset" when parts.Length >= 4:
                    if (int.TryParse(parts[2], out int tw) && int.TryParse(parts[3], out int th))
                    {
                        LoadTileset(parts[1], tw, th);
                    }
                    break;
                case "tilemap" when parts.Length >= 5:
                    {
                    if (int.TryParse(parts[1], out int tmStartCol) &&
                        int.TryParse(parts[2], out int tmStartRow) &&
                        int.TryParse(parts[3], out int tmCols) &&
                        int.TryParse(parts[4], out int tmRows))
                    {
                        Terminal.SetTileRegion(tmStartCol, tmStartRow, tmCols, tmRows);
                        }
                    }
                    break;
                case "tile" when parts.Length >= 4:
                    {
                    if (int.TryParse(parts[1], out int tCol) &&
                        int.TryParse(parts[2], out int tRow) &&
                        int.TryParse(parts[3], out int tTileId))
                    {
                            Terminal.SetTile(tCol, tRow, tTileId);
                        }
                    }
                    break;
                // Tile ids in the comma list that fail to parse become -1 instead of rejecting the
                // whole row.
                case "tiles" when parts.Length >= 4:
                    {
                    if (int.TryParse(parts[1], out int tRowC) &&
                        int.TryParse(parts[2], out int tRowR))
                    {
                        var tileIds = parts[3].Split(',').Select(s =>
                            int.TryParse(s.Trim(), out var v) ? v : -1).ToArray();
                        Terminal.SetTileRow(tRowC, tRowR, tileIds);
                    }
                    }
                    break;
                case "tilefill" when parts.Length >= 6:
                    {
                        if (int.TryParse(parts[1], out int tfCol) &&
                            int.TryParse(parts[2], out int tfRow) &&
                            int.TryParse(parts[3], out int tfW) &&
                            int.TryParse(parts[4], out int tfH) &&
                            int.TryParse(parts[5], out int tfTile))
                        {
                            Terminal.FillTiles(tfCol, tfRow, tfW, tfH, tfTile);
                        }
                    }
                    break;
                case "tileopacity" when parts.Length >= 2:
                    if (double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double tOp))
                        Terminal.SetTileOpacity(tOp);
                    break;
                case "tilemapclear":
                    Terminal.ClearTiles();
                    break;
                case "tilescale" when parts.Length >= 2:
                    if (int.TryParse(parts[1], out int tScale))
                        Terminal.SetTileScale(tScale);
                    break;
                // Batch begin and end are forwarded as separate commands; pairing them is left to
                // the sender and the canvas.
                case "tilebegin":
                    Terminal.TileBeginBatch();
                    break;
                case "tileend":
                    Terminal.TileEndBatch();
                    break;
                // Runs must come in pairs: "3,5,2,7" passes with four values while "3,5,2" is
                // dropped for its odd count; values that fail to parse become -1.
                case "tilerle" when parts.Length >= 4:
                    if (int.TryParse(parts[1], out int tlRow) &&
                        int.TryParse(parts[2], out int tlCol))
                    {
                        var rleRuns = parts[3].Split(',').Select(s => int.TryParse(s.Trim(), out var v) ? v : -1).ToArray();
                        if (rleRuns.Length >= 2 && rleRuns.Length % 2 == 0)
                            Terminal.TileRle(tlRow, tlCol, rleRuns);
                    }
                    break;
                case "tilescroll" when parts.Length >= 3:
                    if (int.TryParse(parts[1], out int tsRows) &&
                        int.TryParse(parts[2], out int tsBg))
                        Terminal.TileScroll(tsRows, tsBg);
                    break;
                case "tilecopy" when parts.Length >= 7:
                    if (int.TryParse(parts[1], out int tcSr) &&
                        int.TryParse(parts[2], out int tcSc) &&
                        int.TryParse(parts[3], out int tcDr) &&
                        int.TryParse(parts[4], out int tcDc) &&
                        int.TryParse(parts[5], out int tcCnt) &&
                        int.TryParse(parts[6], out int tcRCnt))
                        Terminal.TileCopy(tcSr, tcSc, tcDr, tcDc, tcCnt, tcRCnt);
                    break;
                case "tileswap" when parts.Length >= 3:
                    if (int.TryParse(parts[1], out int tsId1) &&
                        int.TryParse(parts[2], out int tsId2))
                        Terminal.TileSwap(tsId1, tsId2);
                    break;
                // Handled exactly like tileset.
                case "tilesetswap" when parts.Length >= 4:
                    if (int.TryParse(parts[2], out int tswTw) &&
                        int.TryParse(parts[3], out int tswTh))
                        LoadTileset(parts[1], tswTw, tswTh); // reuse tileset load
                    break;

                // Answered with SendTapReply; when TAP+ is disabled the early return above means
                // no reply is sent.
                case "tapquery":
                    SendTapReply();
                    break;
            }
        }

        private void SendTapReply()
        {
            // The reply is framed as ESC ] ... ESC \, an OSC string closed by a string terminator,
            // and sent as ASCII bytes.
            byte[] reply = System.Text.Encoding.ASCII.GetBytes("\x1B]800;tapreply\x1B\\");
            _viewModel.ConnectionManager.SendData(reply);
        }

        private async void ShowImage(string displayName, int channel)
        {
            // This is async void, so callers continue at once and commands that follow run before
            // the picture has loaded.
            if (channel == 0)
            {
                HideVideo(); // channel 0 replaces any playing video
            }
            // If the name does not resolve yet the loop below polls again; if it never resolves
            // the channel is left as it was.
            string? resolved = _viewModel.ResolveMediaFile(displayName);
            if (resolved == null)
            {
                for (int i = 0; i < 40; i++) // wait up to ~10s for the file to land on disk
                {
                    await Task.Delay(250);
                    resolved = _viewModel.ResolveMediaFile(displayName);
                    if (resolved != null) break;
                }
                if (resolved == null) return; // file not available locally
            }
            try
            {
                var ch = _imageChannels[channel];
                var uri = new Uri(resolved);
                // GIFs go through WpfAnimatedGif so they animate; OnLoad caching decodes the file
                // fully at EndInit and releases it, so the file can change afterwards.
                if (Path.GetExtension(resolved).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    // Native animated GIF via WpfAnimatedGif
                    var src = new BitmapImage();
                    src.BeginInit();
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.UriSource = uri;
                    src.EndInit();
                    ImageBehavior.SetAnimatedSource(ch.ImageControl, src);
                }
                else
                {
                    // Clearing any earlier animated source first stops a previous GIF on this
                    // channel from overriding the new still picture.
                    ImageBehavior.SetAnimatedSource(ch.ImageControl, null);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = uri;
                    bmp.EndInit();
                    ch.ImageControl.Source = bmp;
                }

                // Without an explicit position the picture is centred in 80% of the screen: on
                // 80x25 the slot is 64x20 cells at column 9, row 3.5.
                if (!ch.PositionSet)
                {
                    int cols = Terminal.Columns;
                    int rows = Terminal.Rows;
                    if (cols > 0 && rows > 0)
                    {
                        ch.CellW = cols * 0.8;
                        ch.CellH = rows * 0.8;
                        ch.Col = (cols - ch.CellW) / 2.0 + 1;
                        ch.Row = (rows - ch.CellH) / 2.0 + 1;
                    }
                }
                // The picture is loaded and marked active even while TAP+ is hidden, so
                // SetTapPlusHidden(false) can show it later.
                if (!_tapPlusHidden)
                {
                    ch.Container.Visibility = Visibility.Visible;
                }
                // Active must be set before UpdateImagePosition, which returns early for inactive
                // channels.
                ch.Active = true;
                UpdateImagePosition(channel);
            }
            catch (Exception)
            {
                // File may be incomplete or corrupt; fail silently
            }
        }

        private void HideImage(int channel)
        {
            var ch = _imageChannels[channel];
            // An inactive channel is left alone, so stop commands can loop over every channel.
            if (!ch.Active) return;

            ch.Container.Visibility = Visibility.Collapsed;

            // Dispose GIF animation frames before clearing source
            ImageBehavior.SetAnimatedSource(ch.ImageControl, null);
            ch.ImageControl.Source = null;

            ch.Active = false;
            // Clearing PositionSet means the next imgshow on this channel is centred again unless
            // a new placement arrives first.
            ch.PositionSet = false;
        }

        private void UpdateImagePosition(int channel)
        {
            // Converts the stored cell placement to pixels inside the BBS screen rect, then fits
            // the picture into that slot and centres it.
            var ch = _imageChannels[channel];
            if (!ch.Active) return;

            var rect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0) return;
            // Cell size is the BBS rect divided by the current columns and rows; a zero count
            // returns early so nothing divides by zero before the screen size is known.
            double cellW = rect.Width / cols;
            double cellH = rect.Height / rows;

            var p = TapCoordinateMapper.CellsToPixels(ch.Row, ch.Col, ch.CellW, ch.CellH, cellW, cellH);
            double slotW = p.Width;
            double slotH = p.Height;

            double nativeW = 0, nativeH = 0;
            if (ch.ImageControl.Source is BitmapSource bmpSrc)
            {
                nativeW = bmpSrc.PixelWidth;
                nativeH = bmpSrc.PixelHeight;
            }
            // Fit example: a 400x200 slot and a 100x100 picture give scale min(4, 2) = 2, a
            // 200x200 container, and offsets of 100 horizontally and 0 vertically.
            if (nativeW > 0 && nativeH > 0)
            {
                double scaleX = slotW / nativeW;
                double scaleY = slotH / nativeH;
                double scale = Math.Min(scaleX, scaleY);
                double w = nativeW * scale;
                double h = nativeH * scale;
                double offsetX = (slotW - w) / 2.0;
                double offsetY = (slotH - h) / 2.0;

                ch.Container.Width = w;
                ch.Container.Height = h;
                ch.Container.Margin = new Thickness(
                    rect.X + p.Left + offsetX,
                    rect.Y + p.Top + offsetY,
                    0, 0);
            }
            else
            {
                // With no pixel size known the container takes the whole slot and relies on
                // Uniform stretch.
                ch.Container.Width = slotW;
                ch.Container.Height = slotH;
                ch.Container.Margin = new Thickness(
                    rect.X + p.Left,
                    rect.Y + p.Top,
                    0, 0);
            }
        }

        // ==================== PIC Commands ====================

        /// <summary>
        /// PIC commands: "HideAll", "Hide;id=N", "Show;id=N;rect=ROW1,COL1,ROW2,COL2;path=PATH".
        /// </summary>
        private void OnPicCommand(string command)
        {
            // Queued on the dispatcher, so each command is handled on the UI thread after this
            // returns, in arrival order with other work of the same priority.
            Dispatcher.BeginInvoke(new Action(() => HandlePicCommand(command)));
        }

        private void HandlePicCommand(string command)
        {
            // Exact string match; HideAll and Hide commands are honoured even while disconnected,
            // unlike Show.
            if (command == "HideAll")
            {
                HideAllPics();
                return;
            }
            if (command.StartsWith("Hide;id=", StringComparison.Ordinal))
            {
                // Index 8 is just past "Hide;id="; ids outside 0-7 or non-numeric are ignored.
                if (int.TryParse(command.AsSpan(8), out var hideId) && hideId >= 0 && hideId < MaxPicSlots)
                    HidePic(hideId);
                return;
            }
            if (!command.StartsWith("Show;", StringComparison.Ordinal))
                return;

            // Ignore PIC display commands while disconnected.
            if (_viewModel.ConnectionManager.State == ConnectionState.Disconnected)
                return;

            // The path is everything after the first ";path=", so it may contain semicolons, but
            // it must come after the id and rect fields.
            int pathIdx = command.IndexOf(";path=", StringComparison.Ordinal);
            if (pathIdx < 0) return;
            // 6 is the length of ";path=".
            string path = command[(pathIdx + 6)..];

            int id = -1;
            int[]? rect = null;
            // Example: "Show;id=2;rect=1,1,10,40;path=pic.png" scans "id=2;rect=1,1,10,40" and
            // yields id 2 and rect {1, 1, 10, 40}; unknown fields are skipped and a later id or
            // rect replaces an earlier one.
            foreach (var seg in command[5..pathIdx].Split(';'))
            {
                if (seg.StartsWith("id=", StringComparison.Ordinal) &&
                    int.TryParse(seg.AsSpan(3), out var parsedId))
                {
                    id = parsedId;
                }
                else if (seg.StartsWith("rect=", StringComparison.Ordinal))
                {
                    var nums = seg[5..].Split(',');
                    // A rect is accepted only with exactly four integers; otherwise it stays null
                    // and the command is dropped below.
                    if (nums.Length == 4 && nums.All(x => int.TryParse(x, out _)))
                        rect = nums.Select(int.Parse).ToArray();
                }
            }
            // The rect values are passed in their Show order: row1, col1, row2, col2.
            if (id < 0 || id >= MaxPicSlots || rect == null || path.Length == 0) return;
            ShowPic(id, path, rect[0], rect[1], rect[2], rect[3]);
        }

        private void ShowPic(int id, string path, int row1, int col1, int row2, int col2)
        {
            // A file that does not exist returns with the slot unchanged, while an exception while
            // loading goes to the catch, which hides the slot.
            var slot = _picSlots[id];
            try
            {
                // Relative paths resolve against the process's current directory.
                string fullPath = Path.GetFullPath(path);
                if (!File.Exists(fullPath)) return;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(fullPath);
                bmp.EndInit();
                // Both the animated and plain sources are cleared before the new one is assigned,
                // so switching between a GIF and a still picture leaves nothing behind.
                ImageBehavior.SetAnimatedSource(slot.ImageControl, null);
                slot.ImageControl.Source = null;
                if (Path.GetExtension(fullPath).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    // Always loop PIC GIFs forever
                    ImageBehavior.SetRepeatBehavior(slot.ImageControl, RepeatBehavior.Forever);
                    ImageBehavior.SetAnimatedSource(slot.ImageControl, bmp);
                }
                else
                {

                    slot.ImageControl.Source = bmp;
                }
                // Native size is stored for UpdatePicPosition to keep the picture's shape.
                slot.PixelW = bmp.PixelWidth;
                slot.PixelH = bmp.PixelHeight;
                slot.Row1 = row1; slot.Col1 = col1; slot.Row2 = row2; slot.Col2 = col2;
                slot.Active = true;
                // PIC slots respect only the scrollback flag, not the TAP+ hide flag.
                slot.Container.Visibility = _scrollbackOverlayHidden ? Visibility.Collapsed : Visibility.Visible;
                UpdatePicPosition(id);
            }
            catch { HidePic(id); }
        }

        private void HidePic(int id)
        {
            var slot = _picSlots[id];
            // Inactive slots are left alone, which lets HideAllPics simply loop over every id.
            if (!slot.Active) return;
            slot.Container.Visibility = Visibility.Collapsed;
            ImageBehavior.SetAnimatedSource(slot.ImageControl, null);
            slot.ImageControl.Source = null;
            slot.Active = false;
        }

        public void HideAllPics()
        {
            // Hides every slot; inactive ones are skipped inside HidePic.
            for (int i = 0; i < MaxPicSlots; i++) HidePic(i);
        }

        private void RepositionPics()
        {
            // Inactive slots return early inside UpdatePicPosition.
            for (int i = 0; i < MaxPicSlots; i++) UpdatePicPosition(i);
        }

        private void UpdatePicPosition(int id)
        {
            var slot = _picSlots[id];
            if (!slot.Active) return;

            var rect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0) 
            {
                return;
            }
            double cellW = rect.Width / cols;
            double cellH = rect.Height / rows;

            // Width and height come from the inclusive corners, so columns 1-40 and rows 1-5 give
            // 40 by 5 cells.
            var p = TapCoordinateMapper.CellsToPixels(
                slot.Row1, slot.Col1,
                slot.Col2 - slot.Col1 + 1, slot.Row2 - slot.Row1 + 1,
                cellW, cellH);
            double slotW = p.Width;
            double slotH = p.Height;

            double w = slotW;
            double h = slotH;
            if (slot.PixelW > 0 && slot.PixelH > 0)
            {
                // Treat each BBS cell as 8x16 native pixels
                double natW = slot.PixelW * cellW / 8.0;
                double natH = slot.PixelH * cellH / 16.0;
                // Example: with 10x20-pixel cells a 160x64 picture maps to 200x80, and in a
                // 400x100 slot scale = min(2, 1.25) = 1.25, giving 250x100 placed 75 pixels in
                // from the left; the scale can exceed 1 and enlarge.
                double scale = Math.Min(slotW / natW, slotH / natH);
                w = natW * scale;
                h = natH * scale;
            }

            // Without a native size the picture fills the slot and both centring offsets are zero.
            slot.Container.Width = w;
            slot.Container.Height = h;
            slot.Container.Margin = new Thickness(
                rect.X + p.Left + (slotW - w) / 2.0,
                rect.Y + p.Top + (slotH - h) / 2.0,
                0, 0);
        }

        private async void ShowBackground(string displayName)
        {
            // Same resolve-and-wait pattern as ShowImage; an unresolved name leaves the background
            // as it was.
            string? resolved = _viewModel.ResolveMediaFile(displayName);
            if (resolved == null)
            {
                for (int i = 0; i < 40; i++) // wait up to ~10s for the file to land on disk
                {
                    await Task.Delay(250);
                    resolved = _viewModel.ResolveMediaFile(displayName);
                    if (resolved != null) break;
                }
                if (resolved == null) return; // file not available locally
            }
            try
            {
                var uri = new Uri(resolved);
                if (Path.GetExtension(resolved).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    // Native animated GIF via WpfAnimatedGif
                    var src = new BitmapImage();
                    src.BeginInit();
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.UriSource = uri;
                    src.EndInit();
                    ImageBehavior.SetAnimatedSource(BgOverlay, src);
                }
                else
                {
                    ImageBehavior.SetAnimatedSource(BgOverlay, null);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = uri;
                    bmp.EndInit();
                    BgOverlay.Source = bmp;
                }
                _bgActive = true;
                // The canvas is told a background is active; HideBackground tells it again when
                // the background goes away.
                Terminal.SetBackgroundActive(true);
                if (!_tapPlusHidden)
                {
                    BgContainer.Visibility = Visibility.Visible;
                }
                UpdateBackgroundPosition();
            }
            catch (Exception)
            {
                // File may be incomplete or corrupt
            }
        }

        private void HideBackground()
        {
            if (!_bgActive) return;
            BgContainer.Visibility = Visibility.Collapsed;
            ImageBehavior.SetAnimatedSource(BgOverlay, null);
            BgOverlay.Source = null;
            // Opacity is reset so a later background starts fully opaque whatever bgopacity set
            // before.
            BgContainer.Opacity = 1.0;
            _bgActive = false;
            Terminal.SetBackgroundActive(false);
        }

        private void UpdateBackgroundPosition()
        {
            // Until bgset changes it, the region is 80x25 cells from cell (1, 1).
            if (!_bgActive) return;
            var rect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0) return;
            double cellW = rect.Width / cols;
            double cellH = rect.Height / rows;
            var p = TapCoordinateMapper.CellsToPixels(_bgRow, _bgCol, _bgCellW, _bgCellH, cellW, cellH);
            BgContainer.Width = p.Width;
            BgContainer.Height = p.Height;
            BgContainer.Margin = new Thickness(
                rect.X + p.Left,
                rect.Y + p.Top,
                0, 0);
        }

        private async void LoadTileset(string displayName, int tileW, int tileH)
        {
            // Same resolve-and-wait pattern; once loaded, the atlas goes to the canvas together
            // with the tile width and height.
            string? resolved = _viewModel.ResolveMediaFile(displayName);
            if (resolved == null)
            {
                for (int i = 0; i < 40; i++) // wait up to ~10s for the file to land on disk
                {
                    await Task.Delay(250);
                    resolved = _viewModel.ResolveMediaFile(displayName);
                    if (resolved != null) break;
                }
                if (resolved == null) return; // file not available locally
            }
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(resolved);
                bmp.EndInit();
                // Frozen so the canvas gets an immutable bitmap that any thread can read.
                bmp.Freeze();
                Terminal.SetTileAtlas(bmp, tileW, tileH);
            }
            catch (Exception)
            {
                // File may be incomplete or corrupt
            }
        }


        private async void ShowLogo(string displayName)
        {
            // Same pattern as ShowBackground for the logo overlay, without notifying the canvas.
            string? resolved = _viewModel.ResolveMediaFile(displayName);
            if (resolved == null)
            {
                for (int i = 0; i < 40; i++) // wait up to ~10s for the file to land on disk
                {
                    await Task.Delay(250);
                    resolved = _viewModel.ResolveMediaFile(displayName);
                    if (resolved != null) break;
                }
                if (resolved == null) return; // file not available locally
            }
            try
            {
                if (Path.GetExtension(resolved).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    var src = new BitmapImage();
                    src.BeginInit();
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.UriSource = new Uri(resolved);
                    src.EndInit();
                    ImageBehavior.SetAnimatedSource(LogoOverlay, src);
                }
                else
                {
                    ImageBehavior.SetAnimatedSource(LogoOverlay, null);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(resolved);
                    bmp.EndInit();
                    LogoOverlay.Source = bmp;
                }
                if (!_tapPlusHidden)
                {
                    LogoContainer.Visibility = Visibility.Visible;
                }
                // Active is set once the picture has loaded so UpdateLogoPosition below does not
                // return early.
                _logoActive = true;
                UpdateLogoPosition();
            }
            catch (Exception)
            {
                // File may be incomplete or corrupt
            }
        }

        private void HideLogo()
        {
            // Does nothing when no logo is shown; otherwise it clears both the animated and plain
            // sources.
            if (!_logoActive) return;
            LogoContainer.Visibility = Visibility.Collapsed;
            ImageBehavior.SetAnimatedSource(LogoOverlay, null);
            LogoOverlay.Source = null;
            _logoActive = false;
        }

        private void UpdateLogoPosition()
        {
            if (!_logoActive) return;
            var rect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0) return;
            double cellW = rect.Width / cols;
            double cellH = rect.Height / rows;
            var p = TapCoordinateMapper.CellsToPixels(_logoRow, _logoCol, _logoCellW, _logoCellH, cellW, cellH);
            LogoContainer.Width = p.Width;
            LogoContainer.Height = p.Height;
            LogoContainer.Margin = new Thickness(
                rect.X + p.Left,
                rect.Y + p.Top,
                0, 0);
        }

        private async void TryPlayVideo(string displayName)
        {
            // Resolves the file, stops image channel 0 and any current video, sets a centred
            // default region and starts a new LibVLC player.
            string? resolved = _viewModel.ResolveMediaFile(displayName);
            if (resolved == null)
            {
                for (int i = 0; i < 40; i++) // wait up to ~10s for the file to land on disk
                {
                    await Task.Delay(250);
                    resolved = _viewModel.ResolveMediaFile(displayName);
                    if (resolved != null) break;
                }
                if (resolved == null) return; // file not available locally
            }

            // The extension check runs after the wait, so an unsupported file is dropped only once
            // it resolves, and nothing is stopped.
            string ext = Path.GetExtension(resolved).ToLowerInvariant();
            // Only MP4/M4V/WebM are played through LibVLC
            if (ext != ".mp4" && ext != ".m4v" && ext != ".webm") return;

            // Stop IMGSHOW playback on channel 0 when switching to LibVLC
            HideImage(0);

            // HideVideo disposes the previous player before a new one replaces _mediaPlayer.
            HideVideo();
            try
            {
                // Default to a centered region covering 80% of the screen.
                int cols = Terminal.Columns;
                int rows = Terminal.Rows;
                if (cols > 0 && rows > 0)
                {
                    // Same default as ShowImage, e.g. 64x20 cells at column 9, row 3.5 on 80x25;
                    // it replaces any earlier video placement.
                    _videoCellW = cols * 0.8;
                    _videoCellH = rows * 0.8;
                    _videoCol = (cols - _videoCellW) / 2.0 + 1;
                    _videoRow = (rows - _videoCellH) / 2.0 + 1;
                }
                // Marked active before the player exists so UpdateVideoPosition below does the
                // layout.
                _videoActive = true;
                UpdateVideoPosition();
                if (!_tapPlusHidden)
                {
                    VideoContainer.Visibility = Visibility.Visible;
                }

                // One LibVLC instance is created lazily and reused for every video until
                // OnUnloaded disposes it.
                if (_libVLC == null)
                {
                    _libVLC = new LibVLC();
                }

                var media = new Media(_libVLC, new Uri(resolved));
                _mediaPlayer = new MediaPlayer(media);
                media.Dispose(); // MediaPlayer keeps its own reference

                // MediaVolume is multiplied by 100 and truncated, so 0.755 gives 75.
                _mediaPlayer.Volume = (int)(_viewModel.MediaVolume * 100);

                // Update position after playback starts so aspect ratio is known
                _mediaPlayer.Playing += (s, e) =>
                {
                    // The handler marshals to the dispatcher before touching layout, and by then
                    // the playing media's size is available for the aspect ratio.
                    Dispatcher.BeginInvoke(new Action(() => UpdateVideoPosition()));
                };

                // The player is attached to the view before Play so the first frames render into
                // it.
                VideoOverlay.MediaPlayer = _mediaPlayer;
                _mediaPlayer.Play();
            }
            catch (Exception)
            {
                // LibVLC may be missing or file corrupt
            }
        }

        private void HideVideo()
        {
            // Runs only when a video was started; errors from stopping or disposing are swallowed
            // so the container and flag are always reset.
            if (!_videoActive) return;
            try
            {
                _mediaPlayer?.Stop();
                VideoOverlay.MediaPlayer = null; // detach before disposal
                _mediaPlayer?.Dispose();
                _mediaPlayer = null;
            }
            catch { }
            VideoContainer.Visibility = Visibility.Collapsed;
            _videoActive = false;
        }

        private void UpdateVideoPosition()
        {
            // Places the container like the other overlays, then forces the player's aspect ratio
            // to the slot's pixel shape.
            if (!_videoActive) return;
            var rect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0) return;
            double cellW = rect.Width / cols;
            double cellH = rect.Height / rows;
            var p = TapCoordinateMapper.CellsToPixels(_videoRow, _videoCol, _videoCellW, _videoCellH, cellW, cellH);
            VideoContainer.Width = p.Width;
            VideoContainer.Height = p.Height;
            VideoContainer.Margin = new Thickness(
                rect.X + p.Left,
                rect.Y + p.Top,
                0, 0);
            // LibVLC AspectRatio uses width:height in pixels
            if (_mediaPlayer != null)
            {
                // Example: a 640.7x300.2 slot gives "640:300"; a slot under one pixel in either
                // direction leaves the ratio unchanged.
                int pixelW = (int)p.Width;
                int pixelH = (int)p.Height;
                if (pixelW > 0 && pixelH > 0)
                {
                    _mediaPlayer.AspectRatio = $"{pixelW}:{pixelH}";
                }
            }
        }

        private void ShowVisualizer(double row, double col, double width, double height, string style)
        {
            // Geometry and style are stored and _vizActive set before the size check, so a call
            // made before the screen has dimensions is replayed later by RepositionOverlays.
            _vizRow = row;
            _vizCol = col;
            _vizCellW = width;
            _vizCellH = height;
            _vizStyle = style;
            _vizActive = true;
            var rect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0) return;
            double cellW = rect.Width / cols;
            double cellH = rect.Height / rows;
            var geom = TapCoordinateMapper.CellsToPixels(row, col, width, height, cellW, cellH);
            // The analyzer is set on each call, so the visualizer reads from whatever analyzer the
            // view model holds now.
            Visualizer.SetAnalyzer(_viewModel.AudioAnalyzer);
            // With TAP+ hidden the state is recorded but nothing is shown.
            if (!_tapPlusHidden)
            {
                Visualizer.Show(
                    rect.X + geom.Left,
                    rect.Y + geom.Top,
                    geom.Width,
                    geom.Height,
                    style);
            }
        }

        private void HideVisualizer()
        {
            // Clearing the flag stops the resize and unhide paths from showing it again.
            _vizActive = false;
            Visualizer.Hide();
        }

        private void RepositionOverlays()
        {
            // Each position method returns early when its overlay is inactive, so this can run on
            // every resize; the visualizer is checked here because ShowVisualizer has no such
            // guard.
            UpdateBackgroundPosition();
            for (int i = 0; i < MaxImageChannels; i++)
            {
                UpdateImagePosition(i);
            }
            RepositionPics();
            UpdateLogoPosition();
            UpdateVideoPosition();
            if (_vizActive)
            {
                ShowVisualizer(_vizRow, _vizCol, _vizCellW, _vizCellH, _vizStyle);
            }
        }

        /// <summary>
        /// Stop all TAP+ media: images, video, visualizer, background, logo, tiles and audio.
        /// </summary>
        public void StopAllTapPlus()
        {
            // Unlike "stop", this also removes the background, logo and tiles and stops audio
            // through the view model.
            for (int i = 0; i < MaxImageChannels; i++)
            {
                HideImage(i);
            }
            HideVideo();
            HideVisualizer();
            HideBackground();
            HideLogo();
            Terminal.ClearTiles();

            _viewModel.StopAllAudio();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the handlers attached in OnLoaded so an unloaded view stops receiving
            // input, screen and media events, then clears every overlay.
            _statusTimer.Stop();
            Terminal.InputGenerated -= OnTerminalInput;
            _viewModel.ScreenUpdatedEvent -= OnScreenUpdated;
            _viewModel.ConnectionManager.FontChanged -= OnFontChanged;
            _viewModel.TapPlusCommandReceived -= OnTapPlusCommand;
            _viewModel.ConnectionManager.PicCommandReceived -= OnPicCommand;

            // Clean up PIC slots
            HideAllPics();

            // Stop media overlays and release the player.
            HideBackground();
            for (int i = 0; i < MaxImageChannels; i++)
            {
                HideImage(i);
            }
            HideLogo();
            HideVideo();
            HideVisualizer();
            Terminal.ClearTiles();

            // Player and LibVLC are disposed and nulled so a reloaded view creates fresh ones
            // lazily.
            _mediaPlayer?.Dispose();
            _mediaPlayer = null;
            _libVLC?.Dispose();
            _libVLC = null;
        }
    }
}
