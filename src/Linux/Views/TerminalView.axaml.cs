/*
 * Hosts the terminal canvas and everything layered over it: a status bar with elapsed time, byte
 * counts and modem lights, a connecting overlay that types trace lines out character by character,
 * and the TAP+ and PIC media overlays. TAP+ commands arrive as semicolon-separated strings and
 * drive eight image channels, a background, a logo, a LibVLC video, an audio visualizer and the
 * canvas tile engine. PIC commands show up to eight images decoded with SkiaSharp, with animation
 * when a file has several frames. Every overlay is placed in cell coordinates, mapped through
 * TapCoordinateMapper against the canvas's screen rect, and re-placed whenever the canvas resizes.
 * Handlers are wired when the view is attached to the visual tree and removed, with media
 * released, when it is detached.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views
{
    public partial class TerminalView : UserControl
    {
        /// <summary>
        /// Number of TAP+ image channels; command channel numbers outside 0 to 7 are ignored rather
        /// than clamped.
        /// </summary>
        private const int MaxImageChannels = 8;

        private readonly TerminalViewModel _viewModel;
        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// UTC moment ShowConnected ran; the status timer subtracts it from the current time to
        /// show elapsed time.
        /// </summary>
        private DateTime _connectTime;
        /// <summary>
        /// Ticks every 50 ms while connected to animate the modem panel; it stops itself once the
        /// view model reports a disconnect.
        /// </summary>
        private readonly DispatcherTimer _ledTimer;
        /// <summary>
        /// Transfer counters seen on the previous LED tick; any difference from the current
        /// counters counts as activity.
        /// </summary>
        private long _ledLastRx;
        private long _ledLastTx;
        /// <summary>
        /// Environment.TickCount64 deadlines in milliseconds; an RX or TX light stays lit until its
        /// deadline passes, so short bursts remain visible.
        /// </summary>
        private long _rxLitUntil;
        private long _txLitUntil;
        private int _lastLoggedCursorType = -1;
        /// <summary>
        /// Indexed directly by channel number; every entry is created in the constructor, so
        /// lookups never see null.
        /// </summary>
        private readonly ImageChannel[] _imageChannels = new ImageChannel[MaxImageChannels];
        // Random-access image pool (PIC slots).
        private const int MaxPicSlots = 8;
        /// <summary>
        /// Each slot keeps a generation counter so that a slow background decode can tell it has
        /// been superseded by a later Show or Hide.
        /// </summary>
        private readonly PicSlot[] _picSlots = new PicSlot[MaxPicSlots];
        /// <summary>
        /// Budget for all decoded frames of a single PIC image; DecodePicFrames derives its frame
        /// limit from it.
        /// </summary>
        private const long PicMaxDecodedBytes = 256L * 1024 * 1024;
        /// <summary>
        /// The restore paths read this flag to decide whether the background container may be made
        /// visible again.
        /// </summary>
        private bool _bgActive;
        /// <summary>
        /// Default background area of 80 columns by 25 rows from cell 1,1; a bgset command replaces
        /// it.
        /// </summary>
        private double _bgRow = 1, _bgCol = 1, _bgCellW = 80, _bgCellH = 25;
        private bool _videoActive;
        /// <summary>
        /// Default logo strip of 78 by 3 cells at row 1, column 1, used until a logoset command
        /// arrives.
        /// </summary>
        private double _logoRow = 1, _logoCol = 1, _logoCellW = 78, _logoCellH = 3;
        /// <summary>
        /// Created lazily on the first video play and shared by later plays; disposed on detach.
        /// </summary>
        private LibVLC? _libVLC;
        private MediaPlayer? _mediaPlayer;
        private bool _logoActive;
        /// <summary>
        /// Visualizer style and area are kept so the visualizer can be redrawn after a resize or
        /// after the overlays come back from being hidden.
        /// </summary>
        private string _vizStyle = "bars";
        private bool _vizActive;
        /// <summary>
        /// TryPlayVideo overwrites these with a centred area covering 80 percent of the grid, so
        /// only video, videomove and videoset commands sent after play keep a custom placement.
        /// </summary>
        private double _videoRow = 1, _videoCol = 1, _videoCellW = 78, _videoCellH = 23;
        /// <summary>
        /// Remain zero until the first ShowVisualizer call; they are only read while _vizActive is
        /// set.
        /// </summary>
        private double _vizRow, _vizCol, _vizCellW, _vizCellH;
        /// <summary>
        /// Set by the host. When either this flag or _scrollbackOverlayHidden is true, the TAP+
        /// overlays stay hidden.
        /// </summary>
        private bool _tapPlusHidden;
        /// <summary>
        /// True while the canvas is scrolled back. Besides the TAP+ overlays, it also hides PIC
        /// slots, which ignore _tapPlusHidden.
        /// </summary>
        private bool _scrollbackOverlayHidden;
        private DispatcherTimer? _toastTimer;
        /// <summary>
        /// Once the connect log holds more lines than this, the oldest lines are removed from the
        /// top.
        /// </summary>
        private const int MaxConnectLogLines = 300;
        private static readonly Avalonia.Media.FontFamily ConnectLogFont = new("JetBrains Mono, DejaVu Sans Mono, monospace");
        private static readonly Avalonia.Media.IBrush ConnectLogCommandBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0xFF, 0xAA, 0x00));
        private static readonly Avalonia.Media.IBrush ConnectLogInfoBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x55, 0xDD, 0x55));
        private static readonly Avalonia.Media.IBrush ConnectLogSuccessBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x33, 0xFF, 0x33));
        private static readonly Avalonia.Media.IBrush ConnectLogErrorBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0xFF, 0x55, 0x55));
        /// <summary>
        /// Lines still waiting to be typed, each with its colour already chosen; TypeConnectLog
        /// drains the queue from the front.
        /// </summary>
        private readonly System.Collections.Generic.Queue<(string Text, Avalonia.Media.IBrush Brush)> _connectLogQueue = new();
        /// <summary>
        /// Null whenever no typing is in progress; AppendConnectLog uses a null timer as the signal
        /// to start a new one.
        /// </summary>
        private DispatcherTimer? _connectLogTimer;
        /// <summary>
        /// The TextBlock currently being typed. Null means the next tick must dequeue a new line.
        /// </summary>
        private TextBlock? _connectLogTypingLine;
        private string _connectLogTypingText = string.Empty;
        /// <summary>
        /// Number of characters of _connectLogTypingText shown so far.
        /// </summary>
        private int _connectLogTypingPos;
        /// <summary>
        /// Shared by every WhenConnectLogTypedAsync caller and completed when typing stops, whether
        /// the queue drained or the log was reset.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource? _connectLogTyped;

        /// <summary>
        /// Raised with columns first, then rows, whenever the canvas reports new grid dimensions.
        /// </summary>
        public event Action<int, int>? TerminalDimensionsChanged;
        /// <summary>
        /// Raised by the cancel button on the connecting overlay; the view itself takes no other
        /// action.
        /// </summary>
        public event Action? CancelConnectRequested;

        public TerminalCanvas TerminalCanvas => Terminal;
        public void ApplyCrtSettings(Models.CrtSettings settings) => Terminal.ApplyCrt(settings);
        public void DisableCrtEffect() => Terminal.ApplyCrt(null);
        public double StatusBarActualHeight => StatusBar.Bounds.Height;
        /// <summary>
        /// Parameterless constructor that builds the view model from the application-wide services.
        /// </summary>
        public TerminalView() : this(new TerminalViewModel(App.ConnectionManager, App.SessionLogger, App.AudioService, App.SettingsService, App.CredentialService)) { }

        /// <summary>
        /// InitializeComponent must run first because every named control used below comes from the
        /// markup.
        /// </summary>
        public TerminalView(TerminalViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // Create image channel overlays.
            for (int i = 0; i < MaxImageChannels; i++)
            {
                // Fill stretch lets the container size, computed later to keep the aspect ratio,
                // decide the drawn size.
                var img = new Image { Stretch = Avalonia.Media.Stretch.Fill };
                var container = new Grid
                {
                    Background = Avalonia.Media.Brushes.Transparent,
                    IsVisible = false,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                };
                container.Children.Add(img);
                _imageChannels[i] = new ImageChannel { Container = container, ImageControl = img };
                // Channels are inserted at OverlayGrid children indexes 2 to 9, so channel 7 is
                // drawn above channel 0, and all channels sit below the PIC slots inserted next at
                // indexes 10 to 17.
                OverlayGrid.Children.Insert(2 + i, container);
            }

            // Create the PicSlot overlays.
            for (int i = 0; i < MaxPicSlots; i++)
            {
                var img = new Image { Stretch = Avalonia.Media.Stretch.Fill };
                var container = new Grid
                {
                    Background = Avalonia.Media.Brushes.Transparent,
                    IsVisible = false,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                };
                container.Children.Add(img);
                // Each slot owns its own timer, so several animated images can run at different
                // frame rates.
                var slot = new PicSlot
                {
                    Container = container,
                    ImageControl = img,
                    Timer = new DispatcherTimer()
                };
                // The lambda captures the slot object rather than an index, so the tick always
                // advances the frames of this slot.
                slot.Timer.Tick += (_, _) => AdvancePicFrame(slot);
                _picSlots[i] = slot;
                // Above the image channels, below the video overlay.
                OverlayGrid.Children.Insert(10 + i, container);
            }

            // Forward terminal dimension changes.
            Terminal.TerminalDimensionsChanged += (cols, rows) =>
            {
                // Re-raises the canvas event unchanged so the host does not need to reference the
                // canvas.
                TerminalDimensionsChanged?.Invoke(cols, rows);
            };

            // Observe ViewModel state changes to update status bar.
            _viewModel.PropertyChanged += (_, e) =>
            {
                // Only IsLogging changes reach the status bar here; the other status fields are
                // refreshed by the timers.
                if (e.PropertyName == nameof(TerminalViewModel.IsLogging))
                {
                    LoggingIndicator.Text = _viewModel.IsLogging ? "LOGGING" : string.Empty;
                }
            };

            CancelConnectButton.Click += (_, _) => CancelConnectRequested?.Invoke();

            // Subscribed here and again on attach; the attach handler removes the handler before
            // adding it, so only one subscription remains.
            Terminal.ScrollbackChanged += OnScrollbackChanged;

            // Re-position overlays when the terminal canvas resizes.
            Terminal.PropertyChanged += (_, e) =>
            {
                // A change in canvas bounds moves every overlay, since cell-to-pixel mapping
                // depends on the screen rect.
                if (e.Property == BoundsProperty)
                    RepositionOverlays();
            };

            // Re-scale pic overlays when columns/font change.
            Terminal.TerminalDimensionsChanged += (_, _) =>
            {
                // Posted rather than run inline so that the canvas has applied the new columns and
                // font before the PIC rects are measured again.
                Dispatcher.UIThread.Post(RepositionPics);
            };

            // Refreshes elapsed time and byte counts once a second; started by ShowConnected and
            // on attach while connected.
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _statusTimer.Tick += (_, _) => UpdateStatusBar();

            // 50 ms is fast enough for the 90 ms RX and TX flashes to show.
            _ledTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _ledTimer.Tick += (_, _) => UpdateModemLights();
            // Sets the panel's initial visibility from settings before the first connection.
            ApplyModemLightsSetting();

            // Wire events.
            AttachedToVisualTree += OnAttachedToVisualTree;
            // Event wiring that needs the view model and connection manager happens in these
            // handlers, so it is undone whenever the view leaves the tree.
            DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        /// <summary>
        /// Give keyboard focus to the terminal canvas.
        /// </summary>
        public void FocusTerminal() => Terminal.Focus();

        /// <summary>
        /// Show a short toast notification at bottom-center of the terminal.
        /// </summary>
        public void ShowToast(string message, double seconds = 2.0)
        {
            // Calling this again while a toast is showing replaces the text and restarts the
            // countdown.
            ToastText.Text = message;
            ToastBorder.IsVisible = true;

            // The timer is created once; its initial interval is overwritten below with the
            // requested duration.
            _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            // Removing the handler before adding it keeps exactly one subscription across repeated
            // calls.
            _toastTimer.Tick -= HideToast;
            _toastTimer.Tick += HideToast;
            _toastTimer.Start();
        }

        /// <summary>
        /// Runs once per toast, because it stops the timer itself.
        /// </summary>
        private void HideToast(object? sender, EventArgs e)
        {
            _toastTimer?.Stop();
            ToastBorder.IsVisible = false;
        }

        /// <summary>
        /// Temporarily hide TAP+ overlays without losing state (e.g. when sync program finishes).
        /// </summary>
        public void SetTapPlusHidden(bool hidden)
        {
            // Un-hiding restores only the overlays whose active flag is set, and only if the
            // canvas is not also scrolled back. Showing the visualizer again recomputes its rect
            // from the stored cell area.
            _tapPlusHidden = hidden;
            if (hidden)
            {
                BgContainer.IsVisible = false;
                for (int i = 0; i < MaxImageChannels; i++)
                    _imageChannels[i].Container.IsVisible = false;
                LogoContainer.IsVisible = false;
                VideoContainer.IsVisible = false;
                Visualizer.Hide();
            }
            else if (!_scrollbackOverlayHidden)
            {
                // Restore everything
                if (_bgActive) BgContainer.IsVisible = true;
                for (int i = 0; i < MaxImageChannels; i++)
                    if (_imageChannels[i].Active) _imageChannels[i].Container.IsVisible = true;
                if (_logoActive) LogoContainer.IsVisible = true;
                if (_videoActive) VideoContainer.IsVisible = true;
                if (_vizActive) ShowVisualizer(_vizRow, _vizCol, _vizCellW, _vizCellH, _vizStyle);
            }
        }

        /// <summary>
        /// Toggle every TAP+ overlay's visibility based on whether the user is
        /// viewing scrollback (non-zero offset) — overlays live in OverlayGrid
        /// above the terminal canvas and would otherwise mask the scrollback
        /// text. Mirrors the same state-machine as SetTapPlusHidden(), but
        /// driven by scroll position rather than a host-set flag.
        /// </summary>
        private void OnScrollbackChanged(int scrollOffset)
        {
            // Any positive offset counts as viewing scrollback; zero is the live screen.
            bool hide = scrollOffset > 0;
            // Ignores repeated notifications with the same state, so scrolling within scrollback
            // does not toggle the overlays again on every step.
            if (hide == _scrollbackOverlayHidden) return;
            _scrollbackOverlayHidden = hide;

            // TAP+ overlays (BgContainer/LogoContainer/VideoContainer/Visualizer are
            // also gated by _tapPlusHidden below — only restore them when the user
            // isn't simultaneously hidden by the sync-program path).
            for (int i = 0; i < MaxPicSlots; i++)
                if (_picSlots[i].Active)
                    _picSlots[i].Container.IsVisible = !hide;
            // Hiding follows the same steps as SetTapPlusHidden. Restoring additionally requires
            // the host flag to be clear, so both sources must agree before anything reappears.
            if (hide)
            {
                BgContainer.IsVisible = false;
                for (int i = 0; i < MaxImageChannels; i++)
                    _imageChannels[i].Container.IsVisible = false;
                LogoContainer.IsVisible = false;
                VideoContainer.IsVisible = false;
                Visualizer.Hide();
            }
            else if (!_tapPlusHidden)
            {
                if (_bgActive) BgContainer.IsVisible = true;
                for (int i = 0; i < MaxImageChannels; i++)
                    if (_imageChannels[i].Active) _imageChannels[i].Container.IsVisible = true;
                if (_logoActive) LogoContainer.IsVisible = true;
                if (_videoActive) VideoContainer.IsVisible = true;
                if (_vizActive) ShowVisualizer(_vizRow, _vizCol, _vizCellW, _vizCellH, _vizStyle);
            }
        }

        public void SetFontData(byte[] fontData)
        {
            Terminal.SetFontData(fontData);
        }

        /// <summary>
        /// Clears the previous attempt's log and status before showing the overlay, so lines from
        /// an earlier connect never mix with the new one.
        /// </summary>
        public void ShowConnecting(string bbsName)
        {
            ConnectingText.Text = $"Connecting to {bbsName}...";
            // Also completes any pending WhenConnectLogTypedAsync waiters from the previous
            // attempt.
            ResetConnectLog();
            ConnectLogLines.Children.Clear();
            ConnectStatusText.Text = string.Empty;
            ConnectingOverlay.IsVisible = true;
        }

        /// <summary>
        /// Queues a trace line for the typing animation. Command lines get a "&gt; " prefix and the
        /// command colour; any kind not listed falls back to the info colour.
        /// </summary>
        public void AppendConnectLog(string text, Services.ConnectionTracer.LineKind kind)
        {
            Avalonia.Media.IBrush brush = kind switch
            {
                Services.ConnectionTracer.LineKind.Command => ConnectLogCommandBrush,
                Services.ConnectionTracer.LineKind.Success => ConnectLogSuccessBrush,
                Services.ConnectionTracer.LineKind.Error => ConnectLogErrorBrush,
                _ => ConnectLogInfoBrush,
            };
            string displayed = kind == Services.ConnectionTracer.LineKind.Command ? "> " + text : text;
            _connectLogQueue.Enqueue((displayed, brush));
            // A running timer will reach the new line on its own; only an idle log needs a timer
            // started.
            if (_connectLogTimer == null)
            {
                // Render priority and a 16 ms interval give roughly one typing step per display
                // frame.
                _connectLogTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
                _connectLogTimer.Tick += (_, _) => TypeConnectLog();
                _connectLogTimer.Start();
            }
        }

        /// <summary>
        /// Lets the caller wait until queued lines finish typing, but never longer than maxWait.
        /// With no typing in progress the task is already complete.
        /// </summary>
        public System.Threading.Tasks.Task WhenConnectLogTypedAsync(TimeSpan maxWait)
        {
            if (_connectLogTimer == null)
                return System.Threading.Tasks.Task.CompletedTask;
            // All callers share one source. RunContinuationsAsynchronously keeps awaiting code
            // from running inline inside the timer tick that completes it.
            _connectLogTyped ??= new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // WhenAny finishes with whichever comes first, the typing or the delay, and never
            // faults because of the timeout.
            return System.Threading.Tasks.Task.WhenAny(_connectLogTyped.Task, System.Threading.Tasks.Task.Delay(maxWait));
        }

        /// <summary>
        /// One timer tick: reveals up to a character budget across the current line and the
        /// following ones, finishing a line before starting the next.
        /// </summary>
        private void TypeConnectLog()
        {
            // The budget grows with the backlog so a long queue catches up faster. With four
            // queued lines, 3 + 4 × 3 = 15 characters are revealed this tick; with an empty queue,
            // 3.
            int budget = 3 + _connectLogQueue.Count * 3;
            while (budget > 0)
            {
                // A null typing line means the previous line finished, so the next one is dequeued
                // and given its own TextBlock.
                if (_connectLogTypingLine == null)
                {
                    // Nothing left to type: stopping here releases the timer and completes any
                    // waiters.
                    if (!_connectLogQueue.TryDequeue(out var next))
                    {
                        StopConnectLogTyping();
                        break;
                    }
                    _connectLogTypingText = next.Text;
                    _connectLogTypingPos = 0;
                    _connectLogTypingLine = new TextBlock
                    {
                        FontFamily = ConnectLogFont,
                        FontSize = 15,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = next.Brush,
                        Margin = new Avalonia.Thickness(0, 0, 0, 2),
                    };
                    ConnectLogLines.Children.Add(_connectLogTypingLine);
                    // Trims from the top so only the newest 300 lines stay in the panel.
                    while (ConnectLogLines.Children.Count > MaxConnectLogLines)
                        ConnectLogLines.Children.RemoveAt(0);
                }
                // Takes the smaller of the remaining budget and the characters left in the line.
                // An empty line gives a step of zero and is finished at once without using budget.
                int step = Math.Min(budget, _connectLogTypingText.Length - _connectLogTypingPos);
                _connectLogTypingPos += step;
                budget -= step;
                bool done = _connectLogTypingPos >= _connectLogTypingText.Length;
                // While the line is still typing, a block character acts as the cursor; the
                // finished line is shown without it.
                _connectLogTypingLine.Text = done
                    ? _connectLogTypingText
                    : _connectLogTypingText[.._connectLogTypingPos] + "█";
                // Clearing the reference makes the next loop pass dequeue the following line.
                if (done) _connectLogTypingLine = null;
            }

            // Posted at Loaded priority so scrolling happens after the new text has been laid out
            // and the extent includes it.
            Dispatcher.UIThread.Post(() => ConnectLogScroll.ScrollToEnd(), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Shared by queue drain and reset. Nulling the timer lets AppendConnectLog start a fresh
        /// one later.
        /// </summary>
        private void StopConnectLogTyping()
        {
            _connectLogTimer?.Stop();
            _connectLogTimer = null;
            // TrySetResult does nothing if the source is already complete, and nulling it gives
            // the next wait a new source.
            _connectLogTyped?.TrySetResult();
            _connectLogTyped = null;
        }

        /// <summary>
        /// Drops untyped lines and the partial line reference, but leaves text already shown in the
        /// panel.
        /// </summary>
        private void ResetConnectLog()
        {
            _connectLogQueue.Clear();
            _connectLogTypingLine = null;
            StopConnectLogTyping();
        }

        public void SetConnectStatus(string text)
        {
            ConnectStatusText.Text = text;
        }

        /// <summary>
        /// Switches from the connecting overlay to live status: fills the name, protocol and screen
        /// size, resets the counters, and starts the status and LED timers.
        /// </summary>
        public void ShowConnected(Models.SavedConnection connection)
        {
            ConnectingOverlay.IsVisible = false;
            // Any lines still queued are discarded once the connection succeeds.
            ResetConnectLog();

            // Status bar.
            string protoName = connection.Protocol.ToString().ToUpper();
            StatusName.Text = $"{connection.Name} ({protoName})";

            // The status shows width by height for the connection's screen mode, for example
            // "80x25".
            var dims = Services.ConnectionManager.GetScreenModeDimensions(connection.ScreenMode);
            StatusMode.Text = $"{dims.width}x{dims.height}";

            // Resetting the time, the counters and the LED deadlines keeps a previous session's
            // values from leaking into the new one.
            _connectTime = DateTime.UtcNow;
            StatusTime.Text = "00:00:00";
            StatusBytes.Text = "↑ 0  ↓ 0";
            _statusTimer.Start();

            // Starting from zero means the first tick with any traffic counts as activity and
            // flashes the lights.
            _ledLastRx = _ledLastTx = 0;
            _rxLitUntil = _txLitUntil = 0;
            ApplyModemLightsSetting();
            _ledTimer.Start();
        }

        /// <summary>
        /// Clears the overlay, the status bar and the modem panel, and stops both timers.
        /// </summary>
        public void HideConnecting()
        {
            ConnectingOverlay.IsVisible = false;
            ResetConnectLog();
            _statusTimer.Stop();
            _ledTimer.Stop();
            // Turns the lights off explicitly, because stopping the LED timer alone would leave
            // the last pattern lit.
            ModemPanel.AllOff();
            StatusName.Text = string.Empty;
            StatusTime.Text = string.Empty;
            StatusMode.Text = string.Empty;
            StatusBytes.Text = string.Empty;
        }

        /// <summary>
        /// Timer tick: shows elapsed time since _connectTime and the connection manager's transmit
        /// and receive totals.
        /// </summary>
        private void UpdateStatusBar()
        {
            // After a disconnect the last values stay on screen until HideConnecting clears them.
            if (!_viewModel.IsConnected)
                return;

            // Update elapsed time.
            var elapsed = DateTime.UtcNow - _connectTime;
            // Formatted as two-digit hours, minutes and seconds, for example 01:02:03.
            StatusTime.Text = elapsed.ToString(@"hh\:mm\:ss");

            // Update byte count.
            var (tx, rx, _) = _viewModel.ConnectionManager.GetConnectionStats();
            StatusBytes.Text = $"↑ {FormatBytes(tx)}  ↓ {FormatBytes(rx)}";
        }

        /// <summary>
        /// Binary units with one decimal place: 500 gives "500B", 1536 gives "1.5K", 2621440 gives
        /// "2.5M".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1_048_576)
                return $"{bytes / 1_048_576.0:F1}M";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F1}K";
            return $"{bytes}B";
        }

        /// <summary>
        /// Reads the current setting each time, so calling this after a settings change takes
        /// effect immediately.
        /// </summary>
        public void ApplyModemLightsSetting()
            => ModemPanel.IsVisible = App.SettingsService.Settings.ShowModemLights;

        /// <summary>
        /// LED tick: derives RX and TX activity from counter changes and the carrier light from the
        /// effective baud rate.
        /// </summary>
        private void UpdateModemLights()
        {
            // The timer stops itself on disconnect, so it cannot keep running after the session
            // ends.
            if (!_viewModel.IsConnected)
            {
                _ledTimer.Stop();
                ModemPanel.AllOff();
                return;
            }
            // With the panel hidden, the counter snapshots are not updated either, so the first
            // visible tick may flash once.
            if (!ModemPanel.IsVisible)
                return;

            var conn = _viewModel.ConnectionManager;
            var (tx, rx, _) = conn.GetConnectionStats();
            // TickCount64 is monotonic milliseconds, so the lit-until deadlines are unaffected by
            // wall clock changes.
            long now = Environment.TickCount64;

            // DTR/RTS/CTS/DSR hold while connected; RI is dark and carrier
            // is dark below 9600 baud. RX/TX flash on activity.
            bool rxChanged = rx != _ledLastRx;
            bool txChanged = tx != _ledLastTx;
            _ledLastRx = rx; _ledLastTx = tx;
            // Activity keeps the light lit for 90 ms, almost two ticks, so a single packet still
            // shows.
            if (rxChanged) _rxLitUntil = now + 90;
            if (txChanged) _txLitUntil = now + 90;

            // On a tick with new activity the light is lit three times in four, with
            // Random.Shared.Next(4) != 0, giving a flicker during sustained traffic; otherwise it
            // follows the hold deadline.
            bool rx90 = rxChanged
                ? Random.Shared.Next(4) != 0
                : now < _rxLitUntil;
            bool tx90 = txChanged
                ? Random.Shared.Next(4) != 0
                : now < _txLitUntil;

            int baud = conn.EffectiveBaud;
            // A baud of zero counts as full speed, so 0 and 9600 or more light the speed-dependent
            // lights, while 2400 leaves them dark.
            bool speed = baud == 0 || baud >= 9600;

            // RX activity drives rd, TX activity drives sd, the baud check drives cd and hs, aa is
            // always off, and the rest are always on.
            ModemPanel.Set(
                cd: speed, aa: false,
                tr: true, oh: true,
                rd: rx90, sd: tx90,
                hs: speed, mr: true);
        }

        /// <summary>
        /// Each handler is removed before it is added, so attaching twice, or after the
        /// constructor's scrollback subscription, leaves exactly one handler per event.
        /// </summary>
        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Terminal.InputGenerated -= OnTerminalInput;
            _viewModel.ScreenUpdatedEvent -= OnScreenUpdated;
            _viewModel.ConnectionManager.FontChanged -= OnFontChanged;
            _viewModel.TapPlusCommandReceived -= OnTapPlusCommand;
            _viewModel.ConnectionManager.PicCommandReceived -= OnPicCommand;
            Terminal.ScrollbackChanged -= OnScrollbackChanged;
            Terminal.InputGenerated += OnTerminalInput;
            _viewModel.ScreenUpdatedEvent += OnScreenUpdated;
            _viewModel.ConnectionManager.FontChanged += OnFontChanged;
            _viewModel.TapPlusCommandReceived += OnTapPlusCommand;
            _viewModel.ConnectionManager.PicCommandReceived += OnPicCommand;
            Terminal.ScrollbackChanged += OnScrollbackChanged;
            // Restarts the clock when the view is re-attached during a live session, because
            // detach stopped it.
            if (_viewModel.IsConnected)
                _statusTimer.Start();
            FocusTerminal();
        }

        /// <summary>
        /// Sends canvas keystrokes to the connection only while connected; input while offline is
        /// dropped.
        /// </summary>
        private void OnTerminalInput(byte[] data)
        {
            if (_viewModel.IsConnected)
            {
                _viewModel.ConnectionManager.SendData(data);
                // Only short inputs of eight bytes or fewer play a key click; longer ones play
                // none. The flag passed is whether the input is exactly one space byte.
                if (data.Length <= 8)
                    App.KeyClickService.Play(data.Length == 1 && data[0] == 0x20);
            }
        }

        /// <summary>
        /// Copies a snapshot of the connection manager's screen state into the canvas: palette
        /// first, then cells, colours and cursor, then the sixel layer.
        /// </summary>
        private void OnScreenUpdated()
        {
            var conn = _viewModel.ConnectionManager;
            Terminal.UpdatePalette(conn.Palette);
            int w = conn.ScreenWidth, h = conn.ScreenHeight;
            var buffer = conn.ScreenBuffer;
            var fg = conn.ScreenFg;
            var bg = conn.ScreenBg;

            int cursorX = conn.CursorX, cursorY = conn.CursorY;
            // The user's hide-cursor choice overrides a cursor the remote side wants visible.
            bool cursorVisible = conn.CursorVisible && !Terminal.UserHideCursor;
            int cursorType = conn.CursorType;
            int cursorStart = conn.CursorStart;
            int cursorEnd = conn.CursorEnd;
            int cursorBlinks = conn.CursorBlinks;
            int ciolibFg = conn.CiolibFg;

            if (cursorType != _lastLoggedCursorType)
                _lastLoggedCursorType = cursorType;

            // The palette was updated before this call, so the cells are drawn with the current
            // colours.
            Terminal.UpdateScreen(buffer, fg, bg, w, h, cursorX, cursorY, cursorVisible,
                cursorType, cursorStart, cursorEnd, cursorBlinks, ciolibFg);
            Terminal.RefreshSixelOverlay();
        }

        /// <summary>Dump raw buffer + font bitmap data for comparison with C# reference.</summary>
        private void DumpCSharpState(string path, int[] screenBuffer, int width, int height)
        {
            // Writes a text dump to the given path: screen size, font and bitmap info, font rows
            // for four sample codes, and the non-blank cells of the first three rows.
            using var writer = new StreamWriter(path);
            writer.WriteLine($"Screen: {width}x{height}");
            writer.WriteLine($"ScreenBuffer.Length: {screenBuffer.Length}");
            writer.WriteLine($"FontDataHeight: {Terminal.FontDataHeight}");
            writer.WriteLine($"HasSixelData: {NativeBridge.syncterm_has_sixel_data()}");
            writer.WriteLine($"CurrentFontId: {NativeBridge.syncterm_get_current_font_id()}");
            writer.WriteLine($"BitmapSize: {Terminal.BitmapWidth}x{Terminal.BitmapHeight}");

            // Dump font rows of a few test characters
            int[] testChars = { 47, 95, 175, 219 }; // '/', '_', '°', '▓'
            writer.WriteLine("\nFont bitmap data for test characters:");
            for (int cc = 0; cc < testChars.Length; cc++)
            {
                int ch = testChars[cc];
                var rows = Terminal.GetFontRows(ch);
                if (rows == null)
                {
                    writer.WriteLine($"  ch=0x{ch:X2}: NO FONT DATA");
                    continue;
                }
                writer.WriteLine($"  ch=0x{ch:X2}: {string.Join(" ", rows.Select(b => $"{b:X2}"))}");
            }

            // Dump first 3 rows of packed buffer
            int maxRows = Math.Min(3, height);
            for (int y = 0; y < maxRows; y++)
            {
                writer.WriteLine($"\nRow {y} (packed cells):");
                for (int x = 0; x < width; x++)
                {
                    // Row-major index. The bounds check stops early if the buffer is shorter than
                    // width × height.
                    int idx = y * width + x;
                    if (idx >= screenBuffer.Length) break;
                    int packed = screenBuffer[idx];
                    // Each packed int holds the character in bits 0 to 7, the attribute in bits 8
                    // to 15, the foreground in bits 16 to 22 (masked with 0x7F) and the background
                    // in bits 24 to 31.
                    int ch = packed & 0xFF;
                    int attr = (packed >> 8) & 0xFF;
                    int fg = (packed >> 16) & 0x7F;
                    int bg = (packed >> 24) & 0xFF;
                    // Cells that are a space with foreground and background both zero are skipped
                    // to keep the dump short.
                    if (ch != ' ' || fg != 0 || bg != 0)
                    {
                        writer.WriteLine($"  [{x:D2}] packed=0x{packed:X8} ch=0x{ch:X2} attr=0x{attr:X2} fg={fg} bg={bg}");
                    }
                }
            }
        }

        private void OnFontChanged(byte[] fontData)
        {
            // The font event may be raised away from the UI thread, so the canvas is updated
            // through the dispatcher.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                Terminal.SetFontData(fontData);
            });
        }

        /// <summary>
        /// Dispatches one TAP+ command: field 0 is the verb (case-insensitive) and the remaining
        /// fields are its arguments. Commands are ignored while TAP+ is disabled, and unknown verbs
        /// or commands that fail to parse do nothing.
        /// </summary>
        private void OnTapPlusCommand(string command)
        {
            if (!_viewModel.IsTapPlusEnabled)
                return;

            // Split always returns at least one element, so parts[0] exists even for an empty
            // command.
            var parts = command.Split(';');
            if (parts.Length == 0) return;

            switch (parts[0].ToLowerInvariant())
            {
                case "imgshow":
                    if (parts.Length >= 2)
                    {
                        // The channel is optional: a missing or non-numeric third field means
                        // channel 0, while a negative or too-large number drops the command.
                        int ch = parts.Length >= 3 && int.TryParse(parts[2], out var cv) ? cv : 0;
                        if (ch >= 0 && ch < MaxImageChannels)
                            ShowImage(parts[1], ch);
                    }
                    break;

                case "imghide":
                {
                    // imghide takes only a channel, with the same default of 0.
                    int ch = parts.Length >= 2 && int.TryParse(parts[1], out var cv) ? cv : 0;
                    if (ch >= 0 && ch < MaxImageChannels)
                        HideImage(ch);
                    break;
                }

                case "imgmove":
                    if (parts.Length >= 3 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var ir) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var ic))
                    {
                        int ch = parts.Length >= 4 && int.TryParse(parts[3], out var cv) ? cv : 0;
                        if (ch >= 0 && ch < MaxImageChannels)
                        {
                            // Moving sets PositionSet, so a later imgshow on this channel keeps
                            // the position instead of centring the image.
                            _imageChannels[ch].Row = ir;
                            _imageChannels[ch].Col = ic;
                            _imageChannels[ch].PositionSet = true;
                            UpdateImagePosition(ch);
                        }
                    }
                    break;

                case "imgresize":
                    if (parts.Length >= 3 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var iw) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var ih))
                    {
                        int ch = parts.Length >= 4 && int.TryParse(parts[3], out var cv) ? cv : 0;
                        if (ch >= 0 && ch < MaxImageChannels)
                        {
                            _imageChannels[ch].CellW = iw;
                            _imageChannels[ch].CellH = ih;
                            _imageChannels[ch].PositionSet = true;
                            UpdateImagePosition(ch);
                        }
                    }
                    break;

                // imgset takes inclusive corner cells row1;col1;row2;col2 and then an optional
                // channel.
                case "imgset":
                    if (parts.Length >= 5 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var isRow1) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var isCol1) &&
                        double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var isRow2) &&
                        double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var isCol2))
                    {
                        int ch = parts.Length >= 6 && int.TryParse(parts[5], out var cv) ? cv : 0;
                        if (ch >= 0 && ch < MaxImageChannels)
                        {
                            _imageChannels[ch].Row = isRow1;
                            _imageChannels[ch].Col = isCol1;
                            // Inclusive corners become a size: columns 5 to 20 give CellW 16, and
                            // rows 3 to 10 give CellH 8.
                            _imageChannels[ch].CellW = isCol2 - isCol1 + 1.0;
                            _imageChannels[ch].CellH = isRow2 - isRow1 + 1.0;
                            _imageChannels[ch].PositionSet = true;
                            UpdateImagePosition(ch);
                        }
                    }
                    break;

                case "logoshow":
                    if (parts.Length >= 2)
                        ShowLogo(parts[1]);
                    break;

                case "logohide":
                    HideLogo();
                    break;

                case "logoset":
                    if (parts.Length >= 5 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lr1) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lc1) &&
                        double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lr2) &&
                        double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var lc2))
                    {
                        // Stores the area even when no logo is showing; UpdateLogoPosition returns
                        // early then, and ShowLogo applies the stored area later.
                        _logoRow = lr1;
                        _logoCol = lc1;
                        _logoCellW = lc2 - lc1 + 1.0;
                        _logoCellH = lr2 - lr1 + 1.0;
                        UpdateLogoPosition();
                    }
                    break;

                // Seeks the playing video to a millisecond position; negative values go to zero,
                // and errors from the player are ignored.
                case "seek":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out var seekMs))
                    {
                        if (_videoActive && _mediaPlayer != null)
                        {
                            try { _mediaPlayer.Time = Math.Max(0, seekMs); } catch { }
                        }
                    }
                    break;

                case "play":
                    if (parts.Length >= 2)
                        TryPlayVideo(parts[1]);
                    break;

                case "stop":
                    // With a valid channel only that image is hidden. With no channel, or an
                    // invalid one, all image channels, the video and the visualizer stop, while
                    // the background, logo, tiles and audio stay, unlike stopall.
                    if (parts.Length >= 2 && int.TryParse(parts[1], out var stopCh) && stopCh >= 0 && stopCh < MaxImageChannels)
                        HideImage(stopCh);
                    else
                    {
                        for (int i = 0; i < MaxImageChannels; i++) HideImage(i);
                        HideVideo();
                        HideVisualizer();
                    }
                    break;

                case "stopall":
                    StopAllTapPlus();
                    break;

                // video;on can also carry top;left;bottom;right cells. It only makes an already
                // playing video visible and never starts playback; video;off hides the container
                // but keeps the player running.
                case "video":
                    if (parts.Length >= 2 && parts[1] == "on")
                    {
                        if (parts.Length >= 6 &&
                            double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vRow) &&
                            double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var vCol) &&
                            double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var vBottom) &&
                            double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var vRight))
                        {
                            _videoRow = vRow;
                            _videoCol = vCol;
                            _videoCellW = vRight - vCol + 1;
                            _videoCellH = vBottom - vRow + 1;
                            UpdateVideoPosition();
                        }
                        if (_videoActive && !_tapPlusHidden)
                            VideoContainer.IsVisible = true;
                    }
                    else if (parts.Length >= 2 && parts[1] == "off")
                    {
                        VideoContainer.IsVisible = false;
                    }
                    break;

                case "videomove":
                    if (parts.Length >= 3 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var vmRow) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vmCol))
                    {
                        _videoRow = vmRow;
                        _videoCol = vmCol;
                        UpdateVideoPosition();
                    }
                    break;

                case "videoset":
                    if (parts.Length >= 5 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var vsRow) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vsCol) &&
                        double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var vsBottom) &&
                        double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var vsRight))
                    {
                        _videoRow = vsRow;
                        _videoCol = vsCol;
                        _videoCellW = vsRight - vsCol + 1;
                        _videoCellH = vsBottom - vsRow + 1;
                        UpdateVideoPosition();
                    }
                    break;

                case "visualizer":
                    if (parts.Length >= 2 && parts[1] == "on")
                    {
                        // Without the four coordinates the visualizer covers the whole grid in
                        // bars style.
                        double vizRow = 1, vizCol = 1, vizW = Terminal.Columns, vizH = Terminal.Rows;
                        string vizStyle = "bars";
                        if (parts.Length >= 6 &&
                            double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var r1) &&
                            double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var c1) &&
                            double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var r2) &&
                            double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var c2))
                        {
                            vizRow = r1;
                            vizCol = c1;
                            vizW = c2 - c1 + 1;
                            vizH = r2 - r1 + 1;
                            // A style is only read when all four coordinates parsed; otherwise
                            // bars is used.
                            if (parts.Length >= 7)
                                vizStyle = parts[6];
                        }
                        ShowVisualizer(vizRow, vizCol, vizW, vizH, vizStyle);
                    }
                    else if (parts.Length >= 2 && parts[1] == "off")
                    {
                        HideVisualizer();
                    }
                    break;

                case "bgshow":
                    if (parts.Length >= 2)
                        ShowBackground(parts[1]);
                    break;

                case "bgset":
                    if (parts.Length >= 5 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var br1) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var bc1) &&
                        double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var br2) &&
                        double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var bc2))
                    {
                        _bgRow = br1;
                        _bgCol = bc1;
                        _bgCellW = bc2 - bc1 + 1;
                        _bgCellH = br2 - br1 + 1;
                        // The canvas also receives the region, with coordinates truncated to whole
                        // cells, for example 2.7 becomes 2.
                        Terminal.SetBackgroundRegion((int)br1, (int)bc1, (int)br2, (int)bc2);
                        UpdateBackgroundPosition();
                    }
                    break;

                case "bghide":
                    HideBackground();
                    break;

                case "bgopacity":
                    if (parts.Length >= 2 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var op))
                    {
                        // Clamped to the range 0 to 1, so 1.7 becomes full opacity and -0.2
                        // becomes fully transparent.
                        BgContainer.Opacity = Math.Clamp(op, 0.0, 1.0);
                    }
                    break;

                // --- TAP+ Tile Map Engine ---

                case "tileset":
                    // tileset;name;width;height loads an image atlas cut into tiles of the given
                    // pixel size; tilesetswap below takes the same form.
                    if (parts.Length >= 4 &&
                        int.TryParse(parts[2], out var tw) &&
                        int.TryParse(parts[3], out var th))
                    {
                        LoadTileset(parts[1], tw, th);
                    }
                    break;

                case "tilemap":
                    if (parts.Length >= 5 &&
                        int.TryParse(parts[1], out var tmx) &&
                        int.TryParse(parts[2], out var tmy) &&
                        int.TryParse(parts[3], out var tmw) &&
                        int.TryParse(parts[4], out var tmh))
                    {
                        Terminal.SetTileRegion(tmx, tmy, tmw, tmh);
                    }
                    break;

                case "tile":
                    if (parts.Length >= 4 &&
                        int.TryParse(parts[1], out var tti) &&
                        int.TryParse(parts[2], out var tc) &&
                        int.TryParse(parts[3], out var tti2))
                    {
                        Terminal.SetTile(tti, tc, tti2);
                    }
                    break;

                case "tiles":
                    if (parts.Length >= 4 &&
                        int.TryParse(parts[1], out var ttr) &&
                        int.TryParse(parts[2], out var ttc))
                    {
                        // The comma list is passed with any entry that fails to parse replaced by
                        // -1, so "3, x,5" becomes 3, -1, 5.
                        var indices = parts[3].Split(',').Select(s => int.TryParse(s.Trim(), out var v) ? v : -1).ToArray();
                        Terminal.SetTileRow(ttr, ttc, indices);
                    }
                    break;

                case "tilefill":
                    if (parts.Length >= 6 &&
                        int.TryParse(parts[1], out var tfc0) &&
                        int.TryParse(parts[2], out var tfr0) &&
                        int.TryParse(parts[3], out var tfc1) &&
                        int.TryParse(parts[4], out var tfr1) &&
                        int.TryParse(parts[5], out var tfi))
                    {
                        Terminal.FillTiles(tfc0, tfr0, tfc1, tfr1, tfi);
                    }
                    break;

                case "tileopacity":
                    if (parts.Length >= 2 &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top))
                    {
                        Terminal.SetTileOpacity(top);
                    }
                    break;

                case "tilemapclear":
                    Terminal.ClearTiles();
                    break;

                case "tilescale":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out var tscale))
                        Terminal.SetTileScale(tscale);
                    break;

                case "tilebegin":
                    Terminal.TileBeginBatch();
                    break;

                case "tileend":
                    Terminal.TileEndBatch();
                    break;

                case "tilerle":
                    if (parts.Length >= 4 &&
                        int.TryParse(parts[1], out var trs) &&
                        int.TryParse(parts[2], out var trc))
                    {
                        var runs = parts[3].Split(',').Select(s => int.TryParse(s.Trim(), out var v) ? v : -1).ToArray();
                        // The run list must hold whole pairs: an odd count or fewer than two
                        // values drops the command.
                        if (runs.Length >= 2 && runs.Length % 2 == 0)
                            Terminal.TileRle(trs, trc, runs);
                    }
                    break;

                case "tilescroll":
                    if (parts.Length >= 3 &&
                        int.TryParse(parts[1], out var tso) &&
                        int.TryParse(parts[2], out var tsl))
                    {
                        Terminal.TileScroll(tso, tsl);
                    }
                    break;

                case "tilecopy":
                    if (parts.Length >= 7 &&
                        int.TryParse(parts[1], out var tcc0) &&
                        int.TryParse(parts[2], out var tcr0) &&
                        int.TryParse(parts[3], out var tcw) &&
                        int.TryParse(parts[4], out var tch) &&
                        int.TryParse(parts[5], out var tcc1) &&
                        int.TryParse(parts[6], out var tcr1))
                    {
                        Terminal.TileCopy(tcc0, tcr0, tcw, tch, tcc1, tcr1);
                    }
                    break;

                case "tileswap":
                    if (parts.Length >= 3 &&
                        int.TryParse(parts[1], out var ts1) &&
                        int.TryParse(parts[2], out var ts2))
                    {
                        Terminal.TileSwap(ts1, ts2);
                    }
                    break;

                case "tilesetswap":
                    if (parts.Length >= 4 &&
                        int.TryParse(parts[2], out var tsw) &&
                        int.TryParse(parts[3], out var tsh))
                    {
                        LoadTileset(parts[1], tsw, tsh);
                    }
                    break;

                case "tapquery":
                    SendTapReply();
                    break;
            }
        }

        private void SendTapReply()
        {
            // Replies with an OSC sequence: ESC ] followed by "800;tapreply", ended with the ESC \
            // string terminator.
            var bytes = System.Text.Encoding.ASCII.GetBytes("\x1B]800;tapreply\x1B\\");
            _viewModel.ConnectionManager.SendData(bytes);
        }

        /// <summary>
        /// async void returns to the command dispatcher at the first await. Any failure to load the
        /// file is swallowed and the channel keeps its previous state.
        /// </summary>
        private async void ShowImage(string displayName, int channel)
        {
            // Channel 0 shares its place with the video, so showing an image there stops any
            // playing video.
            if (channel == 0)
                HideVideo();

            var filePath = _viewModel.ResolveMediaFile(displayName);
            if (filePath == null)
            {
                // The file may still be downloading in the background;
                // retry for a few seconds without blocking rendering.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    // Up to 40 tries 250 ms apart, about ten seconds, before giving up without
                    // showing anything.
                    await System.Threading.Tasks.Task.Delay(250);
                    filePath = _viewModel.ResolveMediaFile(displayName);
                    if (filePath != null) break;
                }
                if (filePath == null)
                    return;
            }

            try
            {
                // The channel is looked up after the wait, so commands that arrived in the
                // meantime, such as imgmove, are already applied.
                var ch = _imageChannels[channel];
                var bitmap = new Bitmap(filePath);
                ch.ImageControl.Source = bitmap;

                // Without a host-set position the image is centred in 80 percent of the grid: 80
                // columns give CellW 64 at Col (80 − 64) / 2 + 1 = 9; 25 rows give CellH 20 at Row
                // 3.5.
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
                // While the host keeps overlays hidden the channel still becomes active, so a
                // later un-hide shows it.
                if (!_tapPlusHidden)
                    ch.Container.IsVisible = true;
                // Active is set before positioning, because UpdateImagePosition does nothing for
                // an inactive channel.
                ch.Active = true;
                UpdateImagePosition(channel);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing for an inactive channel. Clearing PositionSet means the next imgshow
        /// centres the image again.
        /// </summary>
        private void HideImage(int channel)
        {
            var ch = _imageChannels[channel];
            if (!ch.Active)
                return;
            ch.Container.IsVisible = false;
            ch.ImageControl.Source = null;
            ch.Active = false;
            ch.PositionSet = false;
        }

        // --- Random-access images (PIC) ---------------------

        private void OnPicCommand(string command)
        {
            // PIC handling touches controls, so it always runs later on the UI thread.
            Dispatcher.UIThread.Post(() => HandlePicCommand(command));
        }

        private void HandlePicCommand(string command)
        {
            // Accepted forms are "HideAll", "Hide;id=N" and "Show;" followed by id=, rect= and
            // path= fields, with path last.
            if (command == "HideAll")
            {
                HideAllPics();
                return;
            }
            const string hidePrefix = "Hide;id=";
            // The id must parse and lie between 0 and 7; anything else ends handling without
            // effect.
            if (command.StartsWith(hidePrefix, StringComparison.Ordinal))
            {
                if (int.TryParse(command.AsSpan(hidePrefix.Length), out var id) &&
                    id >= 0 && id < MaxPicSlots)
                    HidePic(id);
                return;
            }
            // Show is ignored while disconnected; Hide and HideAll still work.
            if (!command.StartsWith("Show;", StringComparison.Ordinal)) return;
            if (_viewModel.ConnectionManager.State == Services.ConnectionState.Disconnected) return;

            // path always comes last and may contain ';'
            int pathIdx = command.IndexOf(";path=", StringComparison.Ordinal);
            if (pathIdx < 0) return;
            // Everything after ";path=" is the path, so
            // "Show;id=2;rect=1,1,10,40;path=/tmp/a;b.gif" yields the path "/tmp/a;b.gif".
            string path = command[(pathIdx + 6)..];

            int id2 = -1;
            int[]? rect = null;
            // Fields between "Show;" and the path; unknown fields are skipped, and a repeated
            // field keeps its last valid value.
            foreach (var field in command[5..pathIdx].Split(';'))
            {
                if (field.StartsWith("id=", StringComparison.Ordinal) &&
                    int.TryParse(field.AsSpan(3), out var fid))
                    id2 = fid;
                else if (field.StartsWith("rect=", StringComparison.Ordinal))
                {
                    var parts = field[5..].Split(',');
                    // The rect must be exactly four integers in the order row1, col1, row2, col2;
                    // otherwise it stays null and the command is dropped.
                    if (parts.Length == 4 && parts.All(p => int.TryParse(p, out _)))
                        rect = parts.Select(int.Parse).ToArray();
                }
            }
            // Show needs a valid id, a rect and a non-empty path; otherwise nothing changes.
            if (id2 < 0 || id2 >= MaxPicSlots || rect == null || path.Length == 0) return;

            ShowPic(id2, path, rect[0], rect[1], rect[2], rect[3]);
        }

        private async void ShowPic(int id, string path, int row1, int col1, int row2, int col2)
        {
            // Shows a PIC image in a slot: decodes it away from the UI thread, then swaps it in
            // only if no later Show or Hide for the slot happened in between.
            var slot = _picSlots[id];
            // This call's token. Every later Show, and every HidePic, increments the counter and
            // so invalidates it.
            int generation = ++slot.Generation;

            PicFrame[]? frames = null;
            try
            {
                // The path is made absolute, and a missing file ends the call without changing the
                // slot.
                string full = Path.GetFullPath(path);
                if (!File.Exists(full)) return;
                // Decoding runs on the thread pool; an exception leaves frames null and is handled
                // below as a failed load.
                frames = await System.Threading.Tasks.Task.Run(() => DecodePicFrames(full));
            }
            catch (Exception)
            {
            }

            // Superseded by a Hide or another Show while decoding.
            if (generation != slot.Generation)
            {
                // Frames from a superseded decode are disposed here because no slot will ever own
                // them.
                DisposePicFrames(frames);
                return;
            }
            // A failed or empty decode clears whatever the slot showed before.
            if (frames == null || frames.Length == 0)
            {
                // Load failed — show no image.
                HidePic(id);
                return;
            }

            // Disposes the slot's old frames before the new ones take their place.
            StopPicFrames(slot);
            slot.Frames = frames;
            slot.FrameIndex = 0;
            // The first frame's pixel size drives the aspect-ratio fit in UpdatePicPosition.
            slot.ImageControl.Source = frames[0].Bitmap;
            slot.PixelW = frames[0].Bitmap.PixelSize.Width;
            slot.PixelH = frames[0].Bitmap.PixelSize.Height;
            slot.Row1 = row1;
            slot.Col1 = col1;
            slot.Row2 = row2;
            slot.Col2 = col2;
            slot.Active = true;

            // PIC slots follow only the scrollback flag and are not hidden by SetTapPlusHidden.
            slot.Container.IsVisible = !_scrollbackOverlayHidden;
            UpdatePicPosition(id);

            // Animated GIF: swap the bitmap after each frame's delay.
            if (frames.Length > 1)
            {
                // Each tick shows the next frame and resets the interval to that frame's duration.
                slot.Timer.Interval = frames[0].Duration;
                slot.Timer.Start();
            }
        }

        /// <summary>One decoded GIF frame: the fully composited bitmap plus the hold time.</summary>
        internal sealed record PicFrame(Bitmap Bitmap, TimeSpan Duration);

        // Decode each frame into its own composited bitmap so that
        // RequiredFrame can refer back to earlier frames.
        internal static PicFrame[]? DecodePicFrames(string path)
        {
            // Decodes a file into composited frames. If Skia cannot create a codec, Avalonia's
            // decoder is tried as a single still frame, and exceptions from it propagate to the
            // caller.
            byte[] data = File.ReadAllBytes(path);
            // The Skia data and codec are disposed when the method returns, on every path.
            using var skData = SkiaSharp.SKData.CreateCopy(data);
            using var codec = SkiaSharp.SKCodec.Create(skData);
            if (codec == null)
            {
                // Skia refused the data — let Avalonia's decoder try.
                using var stream = new MemoryStream(data);
                return new[] { new PicFrame(new Bitmap(stream), TimeSpan.Zero) };
            }

            // Frames are decoded to premultiplied BGRA, the same layout used for the Avalonia
            // bitmaps built below.
            var info = new SkiaSharp.SKImageInfo(
                codec.Info.Width, codec.Info.Height,
                SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
            // A zero or negative dimension gives null, which the caller treats as a failed load.
            if (info.Width <= 0 || info.Height <= 0) return null;

            var sourceFrames = codec.FrameInfo;
            // Bytes for one decoded frame. At 640 by 480, a stride of 2560 bytes gives 1,228,800
            // bytes per frame.
            long decodedBytes = (long)info.RowBytes * info.Height;
            // Limits frames to the 256 MiB budget, but at least one and at most the codec's count.
            // At 640 by 480 that is 268,435,456 / 1,228,800 = 218 frames, so a 300-frame GIF is
            // cut at 218; a still image reporting zero frames still gets one.
            int maximumFrames = (int)Math.Clamp(
                PicMaxDecodedBytes / decodedBytes, 1, Math.Max(1, codec.FrameCount));
            var skiaFrames = new SkiaSharp.SKBitmap[maximumFrames];
            var frames = new System.Collections.Generic.List<PicFrame>(maximumFrames);
            try
            {
                for (int i = 0; i < maximumFrames; i++)
                {
                    var canvasBitmap = new SkiaSharp.SKBitmap(info);
                    skiaFrames[i] = canvasBitmap;

                    // The required frame is the earlier frame this one draws over; -1 means it
                    // starts from a blank canvas.
                    int required = i < sourceFrames.Length ? sourceFrames[i].RequiredFrame : -1;
                    // A required frame must be earlier than this one and already decoded;
                    // otherwise the frame is decoded on its own over transparency.
                    if (required >= i || required >= 0 && skiaFrames[required] == null)
                        required = -1;

                    using (var canvas = new SkiaSharp.SKCanvas(canvasBitmap))
                    {
                        // Clearing first and then copying the required frame provides the prior
                        // content that a partial frame is drawn over.
                        canvas.Clear(SkiaSharp.SKColors.Transparent);
                        if (required >= 0)
                            canvas.DrawBitmap(skiaFrames[required], 0, 0);
                    }

                    // Passing the required index tells the codec the canvas already holds that
                    // frame, so it only draws this frame's changes.
                    var options = required >= 0
                        ? new SkiaSharp.SKCodecOptions(i, required)
                        : new SkiaSharp.SKCodecOptions(i);
                    // Decodes straight into the canvas bitmap's pixel memory.
                    var result = codec.GetPixels(info, canvasBitmap.GetPixels(), options);
                    // IncompleteInput is accepted, so a truncated file still yields whatever part
                    // of the frame was decoded.
                    if (result != SkiaSharp.SKCodecResult.Success &&
                        result != SkiaSharp.SKCodecResult.IncompleteInput)
                    {
                        // A later frame that fails ends the animation with the frames decoded so
                        // far; a failed first frame makes the whole load fail.
                        if (frames.Count > 0) break;
                        return null;
                    }

                    int delayMilliseconds = i < sourceFrames.Length ? sourceFrames[i].Duration : 0;
                    // Delays of 10 ms or less become 100 ms, then anything under 20 ms is raised
                    // to 20: 0 gives 100, 15 gives 20, and 50 stays 50.
                    if (delayMilliseconds <= 10) delayMilliseconds = 100;
                    delayMilliseconds = Math.Max(delayMilliseconds, 20);
                    // Builds an Avalonia bitmap from the canvas pixels at 96 DPI, using the
                    // canvas's stride.
                    var bitmap = new Bitmap(
                        Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul,
                        canvasBitmap.GetPixels(), new Avalonia.PixelSize(info.Width, info.Height),
                        new Avalonia.Vector(96, 96), canvasBitmap.RowBytes);
                    frames.Add(new PicFrame(bitmap, TimeSpan.FromMilliseconds(delayMilliseconds)));
                }
                // Frames are only added after a successful decode, so a non-empty list is returned
                // as the result.
                return frames.Count > 0 ? frames.ToArray() : null;
            }
            catch
            {
                // On an exception, the Avalonia bitmaps built so far are disposed before the
                // exception is rethrown to ShowPic.
                DisposePicFrames(frames.ToArray());
                throw;
            }
            finally
            {
                // Skia canvases are released on every path; only the Avalonia bitmaps in the
                // returned array outlive the call.
                foreach (var frame in skiaFrames) frame?.Dispose();
            }
        }

        /// <summary>
        /// Null-tolerant, so callers can pass the result of a failed decode straight in.
        /// </summary>
        internal static void DisposePicFrames(PicFrame[]? frames)
        {
            if (frames == null) return;
            for (int i = 0; i < frames.Length; i++) frames[i].Bitmap.Dispose();
        }

        /// <summary>
        /// Detaches and disposes the slot's frames. The image source is cleared before disposal so
        /// the control no longer points at the bitmaps being disposed.
        /// </summary>
        private static void StopPicFrames(PicSlot slot)
        {
            slot.Timer.Stop();
            slot.ImageControl.Source = null;
            DisposePicFrames(slot.Frames);
            slot.Frames = null;
            slot.FrameIndex = 0;
        }

        /// <summary>
        /// Animation tick: moves to the next frame, wrapping back to the first, and schedules the
        /// tick after that with the new frame's duration.
        /// </summary>
        private void AdvancePicFrame(PicSlot slot)
        {
            // A slot that is hidden, or holds a single frame, stops its timer instead of
            // advancing.
            if (!slot.Active || slot.Frames == null || slot.Frames.Length < 2)
            {
                slot.Timer.Stop();
                return;
            }

            // With three frames the index cycles 0, 1, 2, 0.
            slot.FrameIndex = (slot.FrameIndex + 1) % slot.Frames.Length;
            var frame = slot.Frames[slot.FrameIndex];
            slot.ImageControl.Source = frame.Bitmap;
            // The timer is stopped and started again so the new interval counts from now.
            slot.Timer.Stop();
            slot.Timer.Interval = frame.Duration;
            slot.Timer.Start();
        }

        /// <summary>
        /// Hides a slot and disposes its frames.
        /// </summary>
        private void HidePic(int id)
        {
            var slot = _picSlots[id];
            // The generation is incremented even for an inactive slot, so a decode still in
            // progress for it is discarded when it finishes.
            slot.Generation++;
            if (!slot.Active)
                return;
            slot.Container.IsVisible = false;
            StopPicFrames(slot);
            slot.Active = false;
        }

        public void HideAllPics()
        {
            for (int i = 0; i < MaxPicSlots; i++) HidePic(i);
        }

        /// <summary>
        /// Called after a grid change; inactive slots are skipped inside UpdatePicPosition.
        /// </summary>
        private void RepositionPics()
        {
            for (int i = 0; i < MaxPicSlots; i++)
                UpdatePicPosition(i);
        }

        /// <summary>
        /// Maps the slot's inclusive cell rect to pixels, then fits and centres the image inside
        /// it.
        /// </summary>
        private void UpdatePicPosition(int id)
        {
            var slot = _picSlots[id];
            if (!slot.Active)
                return;

            // Character size is the screen rect divided by the grid; a grid with no columns or
            // rows skips placement.
            var screenRect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0)
                return;

            // With an 800 pixel wide screen area and 80 columns, charW is 10.
            double charW = screenRect.Width / cols;
            double charH = screenRect.Height / rows;
            var rect = TapCoordinateMapper.CellsToPixels(
                slot.Row1, slot.Col1,
                slot.Col2 - slot.Col1 + 1, slot.Row2 - slot.Row1 + 1,
                charW, charH);
            double width = rect.Width, height = rect.Height;

            // Fit the bitmap into the rect preserving aspect, treating a
            // cell as 8 px wide and 16 px high.
            if (slot.PixelW > 0 && slot.PixelH > 0)
            {
                // The image is measured as if each 8 by 16 pixel block filled one cell. With charW
                // 10 and charH 20, a 320 by 200 image becomes 400 by 250.
                double cellW = slot.PixelW * charW / 8.0;
                double cellH = slot.PixelH * charH / 16.0;
                // The smaller ratio wins, so the image fits entirely inside the rect. In a 400 by
                // 200 rect, min(1, 0.8) gives 0.8 and a size of 320 by 200.
                double scale = Math.Min(rect.Width / cellW, rect.Height / cellH);
                width = cellW * scale;
                height = cellH * scale;
            }

            slot.Container.Width = width;
            slot.Container.Height = height;
            // Half of any leftover space goes on each side, centring the image. In the example,
            // the 80 spare pixels give a left offset of 40.
            slot.Container.Margin = new Avalonia.Thickness(
                screenRect.X + rect.Left + (rect.Width - width) / 2.0,
                screenRect.Y + rect.Top + (rect.Height - height) / 2.0,
                0, 0);
        }

        /// <summary>
        /// Loads the logo after waiting up to about ten seconds for the file, then places it in the
        /// stored logo area; load errors are swallowed.
        /// </summary>
        private async void ShowLogo(string displayName)
        {
            var filePath = _viewModel.ResolveMediaFile(displayName);
            if (filePath == null)
            {
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    await System.Threading.Tasks.Task.Delay(250);
                    filePath = _viewModel.ResolveMediaFile(displayName);
                    if (filePath != null) break;
                }
                if (filePath == null)
                    return;
            }

            try
            {
                var bitmap = new Bitmap(filePath);
                LogoOverlay.Source = bitmap;
                if (!_tapPlusHidden)
                    LogoContainer.IsVisible = true;
                _logoActive = true;
                UpdateLogoPosition();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing when no logo is active; otherwise hides it and releases the image source.
        /// </summary>
        private void HideLogo()
        {
            if (!_logoActive)
                return;
            LogoContainer.IsVisible = false;
            LogoOverlay.Source = null;
            _logoActive = false;
        }

        /// <summary>
        /// Places the logo container exactly over its cell area. The image's aspect ratio is not
        /// preserved, so it fills the whole area.
        /// </summary>
        private void UpdateLogoPosition()
        {
            if (!_logoActive)
                return;

            var screenRect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0)
                return;

            double charW = screenRect.Width / cols;
            double charH = screenRect.Height / rows;

            // Row and column are 1-based cells and the width and height are in cells; the mapper
            // turns them into pixels relative to the screen rect.
            var rect = TapCoordinateMapper.CellsToPixels(
                _logoRow, _logoCol, _logoCellW, _logoCellH, charW, charH);

            LogoContainer.Width = rect.Width;
            LogoContainer.Height = rect.Height;
            LogoContainer.Margin = new Avalonia.Thickness(
                screenRect.X + rect.Left,
                screenRect.Y + rect.Top,
                0, 0);
        }

        /// <summary>
        /// Fits a channel's bitmap inside its cell area by its raw pixel size, without the 8 by 16
        /// cell correction used for PIC slots, and centres it.
        /// </summary>
        private void UpdateImagePosition(int channel)
        {
            var ch = _imageChannels[channel];
            if (!ch.Active) return;

            var screenRect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0) return;

            double charW = screenRect.Width / cols;
            double charH = screenRect.Height / rows;

            var rect = TapCoordinateMapper.CellsToPixels(
                ch.Row, ch.Col, ch.CellW, ch.CellH, charW, charH);

            // Compute intrinsic aspect ratio to preserve it
            double srcW = 0, srcH = 0;
            // A source that is not a Bitmap, or no source at all, leaves the sizes at zero and
            // uses the plain fill placement below.
            if (ch.ImageControl.Source is Bitmap bmp)
            {
                srcW = bmp.PixelSize.Width;
                srcH = bmp.PixelSize.Height;
            }

            if (srcW > 0 && srcH > 0)
            {
                double scaleX = rect.Width / srcW;
                double scaleY = rect.Height / srcH;
                // In a 640 by 300 rect, an 800 by 600 image scales by min(0.8, 0.5) = 0.5 to 400
                // by 300, with a left offset of 120.
                double scale = Math.Min(scaleX, scaleY); // Fit without stretching
                double renderedW = srcW * scale;
                double renderedH = srcH * scale;

                // Center the rendered image within the tap+ region
                double offsetX = (rect.Width - renderedW) / 2.0;
                double offsetY = (rect.Height - renderedH) / 2.0;

                ch.Container.Width = renderedW;
                ch.Container.Height = renderedH;
                ch.Container.Margin = new Avalonia.Thickness(
                    screenRect.X + rect.Left + offsetX,
                    screenRect.Y + rect.Top + offsetY,
                    0, 0);
            }
            else
            {
                // Without a usable size the container covers the whole area.
                ch.Container.Width = rect.Width;
                ch.Container.Height = rect.Height;
                ch.Container.Margin = new Avalonia.Thickness(
                    screenRect.X + rect.Left,
                    screenRect.Y + rect.Top,
                    0, 0);
            }
        }

        /// <summary>
        /// Plays an MP4, M4V or WebM file in the video overlay through LibVLC. Other extensions, or
        /// a file that never appears, are ignored without any effect.
        /// </summary>
        private async void TryPlayVideo(string displayName)
        {
            var filePath = _viewModel.ResolveMediaFile(displayName);
            if (filePath == null)
            {
                // The file is downloaded asynchronously. Retry a few times.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    await System.Threading.Tasks.Task.Delay(250);
                    filePath = _viewModel.ResolveMediaFile(displayName);
                    if (filePath != null) break;
                }
                if (filePath == null)
                {
                    return;
                }
            }

            // The extension check is case-insensitive, so ".MP4" is accepted.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext != ".mp4" && ext != ".m4v" && ext != ".webm")
            {
                return;
            }

            // Image channel 0 and any current video are cleared first, because they share the same
            // screen place.
            HideImage(0);
            HideVideo();

            try
            {
                // Every play recentres the video in 80 percent of the grid, replacing any
                // placement set earlier.
                int cols = Terminal.Columns;
                int rows = Terminal.Rows;
                if (cols > 0 && rows > 0)
                {
                    _videoCellW = cols * 0.8;
                    _videoCellH = rows * 0.8;
                    _videoCol = (cols - _videoCellW) / 2.0 + 1;
                    _videoRow = (rows - _videoCellH) / 2.0 + 1;
                }

                // Active is set before positioning, because UpdateVideoPosition skips inactive
                // video.
                _videoActive = true;
                UpdateVideoPosition();
                if (!_tapPlusHidden)
                    VideoContainer.IsVisible = true;

                // A single LibVLC instance is reused by every later play until the view is
                // detached.
                if (_libVLC == null)
                {
                    _libVLC = new LibVLC();
                }

                var media = new Media(_libVLC, new Uri(filePath));
                _mediaPlayer = new MediaPlayer(media);
                media.Dispose();

                // Media volume from 0 to 1 is scaled to LibVLC's percent; 0.75 becomes 75.
                _mediaPlayer.Volume = (int)(_viewModel.MediaVolume * 100);
                // The handler marshals to the UI thread before repositioning, since it touches
                // controls.
                _mediaPlayer.Playing += (s, e) =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => UpdateVideoPosition());
                };
                // The view is connected to the player before Play, so the first frames have a
                // target to render into.
                VideoOverlay.MediaPlayer = _mediaPlayer;
                _mediaPlayer.Play();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops and disposes the player and hides the container; inactive video returns at once.
        /// </summary>
        private void HideVideo()
        {
            if (!_videoActive)
                return;

            try
            {
                // The overlay is detached from the player before the player is stopped and
                // disposed.
                VideoOverlay.MediaPlayer = null;
                _mediaPlayer?.Stop();
                _mediaPlayer?.Dispose();
                _mediaPlayer = null;
            }
            catch
            {
                // Ignore teardown errors.
            }

            // The container is hidden and the flag cleared even if teardown threw.
            VideoContainer.IsVisible = false;
            _videoActive = false;
        }

        /// <summary>
        /// Records the area and style first, so they survive an unknown grid or hidden overlays and
        /// can be shown again later by the restore and resize paths.
        /// </summary>
        private void ShowVisualizer(double row, double col, double width, double height, string style)
        {
            _vizRow = row;
            _vizCol = col;
            _vizCellW = width;
            _vizCellH = height;
            _vizStyle = style;
            _vizActive = true;

            var screenRect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            // With an unknown grid size the visualizer is marked active but not drawn until a
            // later resize.
            if (cols <= 0 || rows <= 0) return;

            double charW = screenRect.Width / cols;
            double charH = screenRect.Height / rows;

            var rect = TapCoordinateMapper.CellsToPixels(row, col, width, height, charW, charH);

            // The analyzer is set again on every call, so the visualizer always reads from the
            // view model's current analyzer.
            Visualizer.SetAnalyzer(_viewModel.AudioAnalyzer);
            // Only the host flag is checked here; both restore paths call this only once
            // scrollback is back at the live screen.
            if (!_tapPlusHidden)
                Visualizer.Show(
                    screenRect.X + rect.Left,
                    screenRect.Y + rect.Top,
                    rect.Width,
                    rect.Height,
                    style);
        }

        /// <summary>
        /// Clears the flag so resizes and restores stop showing the visualizer again.
        /// </summary>
        private void HideVisualizer()
        {
            _vizActive = false;
            Visualizer.Hide();
        }

        /// <summary>
        /// Re-places every overlay after a bounds change; the individual methods skip inactive
        /// overlays.
        /// </summary>
        private void RepositionOverlays()
        {
            UpdateBackgroundPosition();
            for (int i = 0; i < MaxImageChannels; i++)
                UpdateImagePosition(i);
            RepositionPics();
            UpdateLogoPosition();
            UpdateVideoPosition();
            if (_vizActive)
                ShowVisualizer(_vizRow, _vizCol, _vizCellW, _vizCellH, _vizStyle);
        }

        /// <summary>
        /// Places the video container over its cell area and makes the player's aspect ratio match
        /// the container.
        /// </summary>
        private void UpdateVideoPosition()
        {
            if (!_videoActive)
                return;

            var screenRect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0)
                return;

            double charW = screenRect.Width / cols;
            double charH = screenRect.Height / rows;

            var rect = TapCoordinateMapper.CellsToPixels(
                _videoRow, _videoCol, _videoCellW, _videoCellH, charW, charH);

            VideoContainer.Width = rect.Width;
            VideoContainer.Height = rect.Height;
            VideoContainer.Margin = new Avalonia.Thickness(
                screenRect.X + rect.Left,
                screenRect.Y + rect.Top,
                0, 0);

            // The aspect string is the container size in whole pixels, for example "640:300", so
            // the picture fills the box instead of keeping its own shape.
            if (_mediaPlayer != null)
            {
                int w = (int)rect.Width;
                int h = (int)rect.Height;
                if (w > 0 && h > 0)
                    _mediaPlayer.AspectRatio = $"{w}:{h}";
            }
        }

        /// <summary>
        /// Shows the background image after waiting up to about ten seconds for the file; load
        /// errors are swallowed.
        /// </summary>
        private async void ShowBackground(string displayName)
        {
            var filePath = _viewModel.ResolveMediaFile(displayName);
            if (filePath == null)
            {
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    await System.Threading.Tasks.Task.Delay(250);
                    filePath = _viewModel.ResolveMediaFile(displayName);
                    if (filePath != null) break;
                }
                if (filePath == null)
                    return;
            }

            try
            {
                var bitmap = new Bitmap(filePath);
                BgOverlay.Source = bitmap;
                _bgActive = true;
                // Tells the canvas a background is present before the container is shown.
                Terminal.SetBackgroundActive(true);
                if (!_tapPlusHidden)
                    BgContainer.IsVisible = true;
                UpdateBackgroundPosition();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing when no background is active; otherwise hides it, resets its state and
        /// informs the canvas.
        /// </summary>
        private void HideBackground()
        {
            if (!_bgActive)
                return;
            BgContainer.IsVisible = false;
            BgOverlay.Source = null;
            // Opacity is reset so the next background starts fully opaque, whatever bgopacity set
            // before.
            BgContainer.Opacity = 1.0;
            _bgActive = false;
            Terminal.SetBackgroundActive(false);
        }

        /// <summary>
        /// Places the background container over its stored cell area, with no aspect fitting.
        /// </summary>
        private void UpdateBackgroundPosition()
        {
            if (!_bgActive)
                return;

            var screenRect = Terminal.GetBbsScreenRect();
            int cols = Terminal.Columns;
            int rows = Terminal.Rows;
            if (cols <= 0 || rows <= 0)
                return;

            double charW = screenRect.Width / cols;
            double charH = screenRect.Height / rows;

            var rect = TapCoordinateMapper.CellsToPixels(
                _bgRow, _bgCol, _bgCellW, _bgCellH, charW, charH);

            BgContainer.Width = rect.Width;
            BgContainer.Height = rect.Height;
            BgContainer.Margin = new Avalonia.Thickness(
                screenRect.X + rect.Left,
                screenRect.Y + rect.Top,
                0, 0);
        }

        /// <summary>
        /// Loads a tile atlas after the usual wait for the file; on any load error the canvas keeps
        /// its current atlas.
        /// </summary>
        private async void LoadTileset(string displayName, int tileW, int tileH)
        {
            var filePath = _viewModel.ResolveMediaFile(displayName);
            if (filePath == null)
            {
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    await System.Threading.Tasks.Task.Delay(250);
                    filePath = _viewModel.ResolveMediaFile(displayName);
                    if (filePath != null) break;
                }
                if (filePath == null)
                    return;
            }

            try
            {
                var bitmap = new Bitmap(filePath);
                // The tile width and height tell the canvas how to cut the atlas into tiles.
                Terminal.SetTileAtlas(bitmap, tileW, tileH);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears TAP+ images, video, visualizer, background, logo, tiles and audio. PIC slots are
        /// left as they are.
        /// </summary>
        public void StopAllTapPlus()
        {
            for (int i = 0; i < MaxImageChannels; i++) HideImage(i);
            HideVideo();
            HideVisualizer();
            HideBackground();
            HideLogo();
            Terminal.ClearTiles();
            _viewModel.StopAllAudio();
        }

        /// <summary>
        /// Reverses the attach wiring and tears down every overlay and media resource, so a later
        /// attach starts clean.
        /// </summary>
        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Only the status clock is stopped here; it is started again on attach while
            // connected.
            _statusTimer.Stop();
            Terminal.InputGenerated -= OnTerminalInput;
            _viewModel.ScreenUpdatedEvent -= OnScreenUpdated;
            _viewModel.ConnectionManager.FontChanged -= OnFontChanged;
            _viewModel.TapPlusCommandReceived -= OnTapPlusCommand;
            Terminal.ScrollbackChanged -= OnScrollbackChanged;
            _viewModel.ConnectionManager.PicCommandReceived -= OnPicCommand;
            // PICs are cleared here too, unlike StopAllTapPlus.
            HideAllPics();
            HideBackground();
            for (int i = 0; i < MaxImageChannels; i++)
                HideImage(i);
            HideLogo();
            HideVideo();
            HideVisualizer();
            Terminal.ClearTiles();
            _mediaPlayer?.Dispose();
            _mediaPlayer = null;
            // LibVLC is released; the next TryPlayVideo creates a new instance.
            _libVLC?.Dispose();
            _libVLC = null;
        }

        /// <summary>
        /// State for one TAP+ image channel: its overlay controls and its area in cells, with
        /// 1-based row and column.
        /// </summary>
        private class ImageChannel
        {
            public bool Active;
            /// <summary>
            /// Set by imgmove, imgresize or imgset; while false, imgshow centres the image
            /// automatically.
            /// </summary>
            public bool PositionSet;
            public Grid Container = null!;
            public Image ImageControl = null!;
            /// <summary>
            /// Default area of 78 by 23 cells from cell 1,1, used when positioning before any
            /// explicit placement.
            /// </summary>
            public double Row = 1;
            public double Col = 1;
            public double CellW = 78;
            public double CellH = 23;
        }

        /// <summary>
        /// State for one PIC slot: its inclusive cell rect, its decoded frames, its animation timer
        /// and its overlay controls.
        /// </summary>
        private class PicSlot
        {
            public bool Active;
            public int Row1;
            public int Col1;
            public int Row2;
            public int Col2;
            /// <summary>
            /// Pixel size of the first decoded frame, used for the aspect fit.
            /// </summary>
            public int PixelW;
            public int PixelH;
            /// <summary>
            /// Incremented by every Show and Hide; a decode whose token no longer matches is
            /// discarded.
            /// </summary>
            public int Generation;
            /// <summary>
            /// Owned by the slot and disposed by StopPicFrames when the slot is replaced or hidden.
            /// </summary>
            public PicFrame[]? Frames;
            public int FrameIndex;
            public DispatcherTimer Timer = null!;
            public Grid Container = null!;
            public Image ImageControl = null!;
        }
    }
}
