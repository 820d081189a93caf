/*
 * Attaching to the visual tree starts a stopwatch and a 30 fps DispatcherTimer, and its Frame
 * callback advances all animated state: rain scroll, slide rotation, caption decryption, image
 * glitch, credits position and the jump offsets of the artwork block and miner. PlaceLayers then
 * moves the layers through shared TranslateTransforms and invalidates only what changed. Each
 * DrawLayer calls back into a Paint method that reads the overlay's fields. EnsureAssets
 * pre-renders the rain, frame-glow and credits bitmaps from the first frame that has a nonzero
 * size. Dismiss stops the timer after its fade-out, and GoToSleep stops it before fading in black.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls
{
    // Fullscreen TERMinator screensaver: a dark backdrop that fades in over the window behind it, scrolling digital
    // rain, a framed artwork slide with a decrypting caption, a wandering miner sprite and a credits marquee along
    // the bottom. Moving the mouse (or clicking) fades it out and raises Finished; after 15 minutes it stops
    // animating and fades to black.
    public sealed class ScreensaverOverlay : Panel
    {
        /// <summary>
        /// Seconds a slide stays up. Frame compares this with _slideStart before calling NextSlide.
        /// </summary>
        const double SlideSeconds = 6.0;
        /// <summary>
        /// Manhattan distance, in layout units, that the pointer must travel from its first
        /// recorded position before the overlay dismisses.
        /// </summary>
        const double MouseMoveThreshold = 12.0;
        /// <summary>
        /// Layout units per second that the rain layer moves down. The shift wraps at the overlay
        /// height.
        /// </summary>
        const double RainScrollSpeed = 40.0;
        const double RainOpacity = 0.18;
        /// <summary>
        /// Seconds between miner jumps. The first scheduled jump comes from _nextMinerJump's
        /// starting value.
        /// </summary>
        const double MinerJumpInterval = 4.0;
        /// <summary>
        /// The credits band is 64 tall and sits 12 above the bottom edge. Jump and BlockSize
        /// subtract both values from the vertical room left for the block and the miner.
        /// </summary>
        const double CreditsBandHeight = 64.0;
        const double CreditsBottomMargin = 12.0;
        /// <summary>
        /// Layout units per second that the credits move left.
        /// </summary>
        const double CreditsSpeed = 110.0;
        /// <summary>
        /// Top of the text within the band. PaintCredits subtracts CreditsPad to cancel the padding
        /// built into the bitmap.
        /// </summary>
        const double CreditsTopInBand = 10.0;
        /// <summary>
        /// Logical frame size before scaling. BlockSize only ever shrinks the frame-plus-caption
        /// block to fit and never enlarges it.
        /// </summary>
        private const double FrameWidth = 448, FrameHeight = 336, CaptionGap = 13;
        private const double CaptionFontSize = 16;
        /// <summary>
        /// GlowPad is how far the glow bitmap reaches past the frame on each side, in unscaled
        /// units.
        /// </summary>
        private const double BlockMargin = 40, MinerMargin = 30, GlowPad = 26;
        /// <summary>
        /// Pool from which Churn draws substitutes for caption characters that are not yet
        /// revealed.
        /// </summary>
        private const string DecryptGlyphs = "!<>-_\\/[]{}=+*^?#%&$@01";
        /// <summary>
        /// Transparent border around the credits text inside its bitmap. It leaves room for the
        /// glow passes, which reach up to 12 away.
        /// </summary>
        private const double CreditsPad = 24;
        /// <summary>
        /// Text that follows the two-colored title in the credits line. The cyan glow pass includes
        /// it as well.
        /// </summary>
        private const string CreditsTail =
            " - Shoddily slapped together by AllaRex, Artwork by obteVex (dorteVel).   " +
            "No, we aren't really mining GibsonCoins, Sheesh, who do you think we are? :)";
        /// <summary>After 15 minutes the animation stops entirely and a black layer fades in over it.</summary>
        static readonly TimeSpan SleepAfter = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Comma-separated font fallback list, used by the caption and by the credits.
        /// </summary>
        static readonly FontFamily MonoFont =
            new FontFamily("JetBrains Mono, DejaVu Sans Mono, monospace");
        static readonly Color Cyan = Color.FromRgb(85, 255, 255);
        static readonly IBrush CyanBrush = new SolidColorBrush(Cyan);
        static readonly IPen CyanPen = new Pen(CyanBrush, 1);
        /// <summary>
        /// About 33 ms per tick. Movement uses stopwatch deltas, so the animation speed does not
        /// depend on how many ticks actually fire.
        /// </summary>
        static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1.0 / 30);
        static readonly IBrush MagentaBrush = new SolidColorBrush(Color.FromRgb(255, 85, 255));
        static readonly IBrush CreditsGreenBrush = new SolidColorBrush(Color.FromRgb(85, 221, 85));

        /// <summary>
        /// Control whose Render hands off to a callback. Each visual layer can therefore be moved,
        /// faded and invalidated on its own while drawing from the overlay's fields.
        /// </summary>
        private sealed class DrawLayer : Control
        {
            readonly Action<DrawingContext> _draw;
            public DrawLayer(Action<DrawingContext> draw) => _draw = draw;
            public override void Render(DrawingContext dc) => _draw(dc);
        }

        /// <summary>
        /// Materialized once. It may be empty, in which case no image is drawn and the caption
        /// stays empty.
        /// </summary>
        readonly (string Caption, Bitmap Bitmap)[] _slides;
        readonly DrawLayer _rainLayer, _minerLayer, _blockLayer, _creditsLayer;
        readonly DrawLayer _sleepLayer;
        /// <summary>
        /// Frame mutates these every tick, so layers move without triggering a layout pass.
        /// </summary>
        readonly TranslateTransform _rainMove = new TranslateTransform(), _minerMove = new TranslateTransform(), _blockMove = new TranslateTransform();
        readonly GibsonMinerPanel _miner = new GibsonMinerPanel();
        readonly Random _rng = new Random();
        readonly Stopwatch _clock = new Stopwatch();
        (int Index, string Caption, double Jitter, double ImageOpacity, double Scale) _blockDrawn;
        DispatcherTimer _timer;
        FxTween _fade;
        /// <summary>
        /// _artworkJumpPending starts true, so the first Frame positions the block before the miner
        /// is placed for the first time.
        /// </summary>
        bool _started, _closing, _asleep, _artworkJumpPending = true;
        /// <summary>
        /// Stays -1 until NextSlide picks a slide, and remains -1 when there are no slides.
        /// </summary>
        int _index = -1;
        /// <summary>
        /// Stopwatch time of the next miner jump. It is advanced by MinerJumpInterval rather than
        /// reset from the frame time, so jumps fall at 5, 9, 13 seconds and so on.
        /// </summary>
        double _nextMinerJump = 5;
        Bitmap _rain, _frameGlow, _credits;
        /// <summary>
        /// _driftX/_driftY and _minerX/_minerY are offsets of each item's center from the design
        /// center, not absolute coordinates.
        /// </summary>
        double _creditsWidth, _rainForWidth, _rainForHeight, _captionHeight, _lastTime, _rainShift, _driftX, _driftY, _minerX, _minerY;
        double _creditsX;
        bool _creditsStarted;
        string _captionShown = string.Empty, _captionFor;
        FormattedText _caption;
        /// <summary>
        /// Null until the first pointer move.
        /// </summary>
        Point? _pointerOrigin;
        bool _minerPlaced;

        /// <summary>
        /// Raised when the Dismiss fade-out completes.
        /// </summary>
        public event EventHandler Finished;

        public ScreensaverOverlay(IEnumerable<(string Caption, Bitmap Bitmap)> slides)
        {
            // Copied into an array so Frame and NextSlide can index and count the slides.
            _slides = slides.ToArray();
            Background = new SolidColorBrush(Color.FromRgb(2, 2, 4));
            Cursor = new Cursor(StandardCursorType.None);
            ClipToBounds = true;
            // Starts invisible. Start fades Opacity up to 1 over 600 ms.
            Opacity = 0;

            _rainLayer = new DrawLayer(PaintRain) { Opacity = RainOpacity, RenderTransform = _rainMove };
            _minerLayer = new DrawLayer(dc => _miner.Draw(dc, 0, 0)) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, RenderTransform = _minerMove, IsVisible = false };
            _blockLayer = new DrawLayer(PaintBlock) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, RenderTransform = _blockMove, ClipToBounds = true };
            _creditsLayer = new DrawLayer(PaintCredits) { Height = CreditsBandHeight, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, CreditsBottomMargin), ClipToBounds = true };
            _sleepLayer = new DrawLayer(dc => dc.FillRectangle(Brushes.Black, new Rect(Bounds.Size))) { Opacity = 0, IsVisible = false };
            // Children render in list order: rain at the back, then miner, block and credits, with
            // the sleep layer covering everything.
            Children.AddRange(new Control[] { _rainLayer, _minerLayer, _blockLayer, _creditsLayer, _sleepLayer });

            // Start does its work only once because of _started. Detaching only stops the timer.
            AttachedToVisualTree += (_, _) => Start();
            DetachedFromVisualTree += (_, _) => StopTimer();
            // The click is marked handled so it does not bubble on to ancestors.
            PointerPressed += (_, e) => { Dismiss(); e.Handled = true; };
            PointerMoved += OnPointerMoved;
        }

        /// <summary>
        /// The children are still measured, but the desired size reported is zero, so the overlay
        /// takes whatever size its parent arranges it to.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) { base.MeasureOverride(availableSize); return default; }

        /// <summary>
        /// Runs once because of _closing. The fade starts from the current opacity, so dismissing
        /// during the fade-in fades from the partial value, and the fade-in's callback checks
        /// _closing so it stops overwriting Opacity.
        /// </summary>
        public void Dismiss()
        {
            if (_closing) return;
            _closing = true;
            double from = Opacity;
            _fade = FxTween.Run(TimeSpan.FromMilliseconds(250), t => Opacity = from * (1 - t),
                () => { StopTimer(); Finished?.Invoke(this, EventArgs.Empty); }, null);
        }

        void Start()
        {
            if (_started) return;
            _started = true;
            _clock.Restart();
            // The first slide starts at time 0, matching the freshly restarted stopwatch.
            NextSlide(0);
            FxTween.Run(TimeSpan.FromMilliseconds(600), t => { if (!_closing) Opacity = t; }, null, null);
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = FrameInterval };
            _timer.Tick += (_, _) => Frame();
            _timer.Start();
        }

        /// <summary>
        /// Can be called more than once. The null-conditional skips a timer that is already gone,
        /// and stopping the stopwatch freezes the time Frame reads.
        /// </summary>
        void StopTimer()
        {
            _timer?.Stop();
            _timer = null;
            _clock.Stop();
        }

        void Frame()
        {
            double w = Bounds.Width, h = Bounds.Height;
            if (w <= 0 || h <= 0) return;
            EnsureAssets(w, h);
            // dt is capped at 0.1 s, so a stalled dispatcher cannot make the rain or credits leap.
            // For example, a 2 s stall moves the rain only 4 units.
            double t = _clock.Elapsed.TotalSeconds, dt = Math.Min(0.1, t - _lastTime);
            _lastTime = t;

            // Sleep is checked before the minimized test, so it still happens while the window is
            // minimized.
            if (t >= SleepAfter.TotalSeconds) { GoToSleep(); return; }
            // While minimized nothing advances, but the stopwatch keeps running, so slide and jump
            // timing resume against the current time when the window is restored.
            if (TopLevel.GetTopLevel(this) is Window window && window.WindowState == WindowState.Minimized)
                return;

            // The modulo keeps the shift below h. PaintRain draws a second copy one height above,
            // so a shift of h looks the same as 0.
            _rainShift = (_rainShift + RainScrollSpeed * dt) % Math.Max(1, h);
            _rainMove.Y = _rainShift;

            // Passing t rather than _slideStart + SlideSeconds starts the new slide's timing fresh
            // after any pause.
            if (t - _slideStart >= SlideSeconds) NextSlide(t);
            // The caption decrypts over 0.7 s, its scrambled characters churning every 30 ms.
            double sinceSlide = t - _slideStart;
            // Math.Max guards against the -1 index.
            string caption = _slides.Length != 0 ? _slides[Math.Max(0, _index)].Caption : string.Empty;
            // Churn runs at most every 30 ms, and the same scrambled string persists between runs.
            // NextSlide resets _nextCaptionChurn to 0, so a new slide churns on its first frame.
            // For example, at 0.35 s the progress is 0.5, so half of the caption is revealed.
            if (sinceSlide >= 0.7)
                _captionShown = caption;
            else if (t >= _nextCaptionChurn)
            {
                _nextCaptionChurn = t + 0.03;
                _captionShown = Churn(caption, sinceSlide / 0.7);
            }

            // For the first six 45 ms frames of a slide the image jitters sideways and every other frame dims.
            int glitchFrame = (int)((t - _glitchStart) / 0.045);
            // glitchFrame counts 45 ms steps since the slide began. For example, 0.1 s in gives
            // step 2.
            if (glitchFrame >= 0 && glitchFrame < 6)
            {
                // A new jitter and opacity are chosen only when the step changes, so a step
                // spanning several ticks keeps one offset. The odd steps 1, 3 and 5 draw at 0.4
                // opacity.
                if (glitchFrame != _glitchFrame)
                {
                    _glitchFrame = glitchFrame;
                    // Random horizontal offset from -13 to 13 inclusive.
                    _jitterX = _rng.Next(-13, 14);
                    _imageOpacity = (glitchFrame + 1) % 2 == 0 ? 0.4 : 1;
                }
            }
            else
            {
                _jitterX = 0;
                _imageOpacity = 1;
            }

            // RenderCredits sets _creditsWidth. While it is zero the credits bitmap is not ready,
            // and the band does not move.
            if (_creditsWidth > 0)
            {
                if (!_creditsStarted)
                {
                    // The text begins just past the right edge.
                    _creditsX = w;
                    _creditsStarted = true;
                }
                _creditsX -= CreditsSpeed * dt;
                // Once the text's right end passes the left edge, it restarts at the right edge.
                if (_creditsX < -_creditsWidth) _creditsX = w;
                _creditsLayer.InvalidateVisual();
            }

            var (blockWidth, blockHeight) = BlockSize();
            Size minerSize = _miner.Size;
            // The block jumps once per slide and avoids the miner's current offset. The miner then
            // jumps on its own schedule and avoids the block's new offset.
            if (_artworkJumpPending)
            {
                _artworkJumpPending = false;
                (double jumpX, double jumpY) = Jump(w, h, BlockMargin, blockWidth, blockHeight, _minerX, _minerY, minerSize.Width, minerSize.Height);
                _driftX = jumpX; _driftY = jumpY;
            }
            if (!_minerPlaced || t >= _nextMinerJump)
            {
                if (_minerPlaced) _nextMinerJump += MinerJumpInterval;
                _minerPlaced = true;
                (double jumpX, double jumpY) = Jump(w, h, MinerMargin, minerSize.Width, minerSize.Height, _driftX, _driftY, blockWidth, blockHeight);
                _minerX = jumpX; _minerY = jumpY;
            }
            _miner.Tick(t, dt);
            PlaceLayers(w, h, blockWidth, blockHeight, minerSize);
        }

        /// <summary>
        /// Block and miner are both centered on a point 38 above the vertical middle, then moved by
        /// their offsets.
        /// </summary>
        void PlaceLayers(double w, double h, double blockWidth, double blockHeight, Size minerSize)
        {
            // Setting Width/Height costs layout work, so set it only when the size actually changed.
            double designCenterY = h / 2.0 - 38;
            if (_minerPlaced)
            {
                if (_minerLayer.Width != minerSize.Width || _minerLayer.Height != minerSize.Height)
                { _minerLayer.Width = minerSize.Width; _minerLayer.Height = minerSize.Height; }
                _minerMove.X = w / 2.0 - minerSize.Width / 2 + _minerX;
                _minerMove.Y = designCenterY - minerSize.Height / 2 + _minerY;
                // The miner stays hidden until it has been placed for the first time.
                _minerLayer.IsVisible = true;
                _minerLayer.InvalidateVisual();
            }

            // Block scale relative to the logical frame. For example, a 224-wide block gives 0.5
            // and a glow padding of 13.
            double scale = blockWidth / FrameWidth;
            // The glow overhangs the frame by GlowPad on every side, so the layer and its position are padded accordingly.
            double padded = GlowPad * scale;
            double layerW = blockWidth + 2 * padded, layerH = blockHeight + 2 * padded;
            if (_blockLayer.Width != layerW || _blockLayer.Height != layerH)
            { _blockLayer.Width = layerW; _blockLayer.Height = layerH; }
            _blockMove.X = w / 2.0 - blockWidth / 2 + _driftX - padded;
            _blockMove.Y = designCenterY - blockHeight / 2 + _driftY - padded;
            // Position is left out of this tuple because moving is handled by _blockMove alone, so
            // movement never forces a repaint.
            var blockState = (_index, _captionShown, _jitterX, _imageOpacity, scale);
            if (blockState != _blockDrawn) { _blockDrawn = blockState; _blockLayer.InvalidateVisual(); }
        }

        (double X, double Y) Jump(double w, double h, double margin, double width, double height, double otherX, double otherY, double otherWidth, double otherHeight)
        {
            // Picks a random center offset for a width-by-height item that keeps it margin away
            // from the edges and above the credits band. It tries up to 8 candidates, keeps the
            // one overlapping the other item least, and stops early at zero overlap. For example,
            // with a width of 1280, margin 40 and item width 448, maxX = (1280 - 80 - 448) / 2 =
            // 376.
            double maxX = Math.Max(0, (w - 2 * margin - width) / 2);
            double maxY = Math.Max(0, (h - 2 * margin - CreditsBandHeight - CreditsBottomMargin - height) / 2);
            double x = 0, y = 0, bestOverlap = double.MaxValue;
            for (int i = 0; i < 8 && bestOverlap > 0; i++)
            {
                double nx = (_rng.NextDouble() * 2 - 1) * maxX;
                double ny = (_rng.NextDouble() * 2 - 1) * maxY;
                // Both offsets are measured from the same center, so overlap along an axis is the
                // half-sizes summed minus the distance between centers. Negative values mean the
                // items are apart on that axis.
                double overlapX = (width + otherWidth) / 2 - Math.Abs(nx - otherX);
                double overlapY = (height + otherHeight) / 2 - Math.Abs(ny - otherY);
                double overlap = Math.Max(0, overlapX) * Math.Max(0, overlapY);
                if (overlap < bestOverlap) { bestOverlap = overlap; x = nx; y = ny; }
            }
            // Whole pixels, so the layers never land on fractional positions.
            return (Math.Round(x), Math.Round(y));
        }

        void GoToSleep()
        {
            // Runs once and is skipped if a dismiss is already fading. The timer stops first, so
            // the last frame stays frozen under the black fade, and once it finishes the other
            // layers are hidden.
            if (_asleep || _closing) return;
            _asleep = true;
            StopTimer();
            _sleepLayer.IsVisible = true;
            FxTween.Run(TimeSpan.FromSeconds(1.5), t => _sleepLayer.Opacity = t,
                () => { _rainLayer.IsVisible = _minerLayer.IsVisible = _blockLayer.IsVisible = _creditsLayer.IsVisible = false; }, null);
        }

        void NextSlide(double now)
        {
            _slideStart = now;
            _artworkJumpPending = true;
            _glitchStart = now;
            _glitchFrame = -1;
            _nextCaptionChurn = 0;
            if (_slides.Length == 0) return;
            // Picks any slide but the current one.
            _index = _slides.Length == 1 ? 0 : (_index + 1 + _rng.Next(_slides.Length - 1)) % _slides.Length;
        }

        /// <summary>
        /// Slide timing state shared by Frame and NextSlide.
        /// </summary>
        double _slideStart, _nextCaptionChurn, _jitterX, _imageOpacity = 1;
        /// <summary>
        /// Negative infinity until the first NextSlide sets it.
        /// </summary>
        double _glitchStart = double.NegativeInfinity;
        int _glitchFrame = -1;

        string Churn(string text, double progress)
        {
            // A prefix proportional to progress is revealed from the left, and whitespace is never
            // scrambled. For example, with 10 characters at progress 0.35, the first 3 are
            // revealed.
            if (text.Length == 0) return text;
            int revealed = (int)(Math.Clamp(progress, 0, 1) * text.Length);
            var chars = new char[text.Length];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = i < revealed || char.IsWhiteSpace(text[i]) ? text[i] : DecryptGlyphs[_rng.Next(DecryptGlyphs.Length)];
            return new string(chars);
        }

        void PaintRain(DrawingContext dc)
        {
            // The rain is painted at 0 and at -h. Combined with the downward translation, this
            // tiles it vertically with no gap.
            double w = Bounds.Width, h = Bounds.Height;
            if (_rain == null || w <= 0 || h <= 0) return;
            dc.DrawImage(_rain, new Rect(0, 0, w, h));
            dc.DrawImage(_rain, new Rect(0, -h, w, h));
        }

        // The block is the logical 448x336 frame, scaled by _blockDrawn.Scale: the glow, the cyan-bordered frame,
        // the image inside it, and the caption centered under it.
        void PaintBlock(DrawingContext dc)
        {
            // Scale comes from the snapshot, so the paint matches the state that triggered the
            // invalidate.
            double scale = _blockDrawn.Scale;
            if (scale <= 0) return;
            // The translation is applied before the scale, so GlowPad is scaled too and lands on
            // the padded origin that PlaceLayers reserved.
            using (dc.PushTransform(Matrix.CreateTranslation(GlowPad, GlowPad) * Matrix.CreateScale(scale, scale)))
            {
                if (_frameGlow != null)
                    dc.DrawImage(_frameGlow, new Rect(-GlowPad, -GlowPad, FrameWidth + 2 * GlowPad, FrameHeight + 2 * GlowPad));
                // The half-unit inset centers the 1-wide border stroke on the frame edge.
                dc.DrawRectangle(Brushes.Black, CyanPen, new Rect(0.5, 0.5, 447, 335));
                if (_index >= 0 && _index < _slides.Length)
                {
                    // Inside the border. The clip keeps the jittered image from spilling over it.
                    var frame = new Rect(1, 1, 446, 334);
                    using (dc.PushClip(frame))
                    using (dc.PushOpacity(_imageOpacity))
                    using (dc.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
                        dc.DrawImage(_slides[_index].Bitmap, frame.Translate(new Vector(_jitterX, 0)));
                }
                FormattedText caption = Caption();
                if (caption != null)
                    dc.DrawText(caption, new Point((FrameWidth - caption.Width) / 2, 349));
            }
        }

        void PaintCredits(DrawingContext dc)
        {
            if (_credits == null) return;
            // The bitmap is shifted back by the pad so the text itself starts at _creditsX.
            dc.DrawImage(_credits, new Rect(_creditsX - CreditsPad, CreditsTopInBand - CreditsPad, _credits.Size.Width, _credits.Size.Height));
        }

        FormattedText Caption()
        {
            // The FormattedText is rebuilt only when the shown string changes: on each 30 ms churn
            // during decryption and once more at the full reveal.
            if (_captionShown.Length == 0) return null;
            if (_caption == null || _captionFor != _captionShown)
            {
                _captionFor = _captionShown;
                _caption = new FormattedText(_captionShown, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(MonoFont, weight: FontWeight.Bold), CaptionFontSize, CyanBrush);
            }
            return _caption;
        }

        (double W, double H) BlockSize()
        {
            // Caption height is measured once from a sample string and cached. For example, if
            // captionBottom were 370 in a 480-high window, availH = 480 - 80 - 64 - 12 = 324 and
            // the scale is 324 / 370 ≈ 0.876.
            if (_captionHeight <= 0) _captionHeight = new FormattedText("Mg", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(MonoFont, weight: FontWeight.Bold), CaptionFontSize, CyanBrush).Height;
            double captionBottom = FrameHeight + CaptionGap + _captionHeight;
            double availW = Math.Max(1, Bounds.Width - 2 * BlockMargin);
            double availH = Math.Max(1, Bounds.Height - 2 * BlockMargin - CreditsBandHeight - CreditsBottomMargin);
            double scale = Math.Min(1, Math.Min(availW / FrameWidth, availH / captionBottom));
            return (FrameWidth * scale, captionBottom * scale);
        }

        // The rain is built once per size (not every frame) and painted twice for the seamless scroll.
        // Failure just leaves the layer blank, never fatal.
        void EnsureAssets(double w, double h)
        {
            // The render scaling falls back to 1 when it is missing or invalid. The rain is
            // rebuilt when either dimension drifts by more than 1. Glow and credits are built once
            // at the scaling seen first, and because a failed render returns null, ??= retries it
            // on the next frame.
            double scaling = VisualRoot?.RenderScaling ?? 1;
            if (scaling <= 0 || double.IsNaN(scaling)) scaling = 1;
            if (_rain == null || Math.Abs(_rainForWidth - w) > 1 || Math.Abs(_rainForHeight - h) > 1)
            {
                try
                {
                    _rain = DigitalRain.RenderStill(w, h, scaling);
                    _rainForWidth = w;
                    _rainForHeight = h;
                    _rainLayer.InvalidateVisual();
                }
                catch (Exception)
                {
                    _rain = null;
                }
            }
            _frameGlow ??= RenderFrameGlow(scaling);
            _credits ??= RenderCredits(scaling);
        }

        /// The frame's glow: 13 nested rounded rectangles at 5% cyan, so the alpha builds up toward the frame.
        static Bitmap RenderFrameGlow(double scaling)
        {
            try
            {
                // 500 x 388 is the frame plus GlowPad on each side.
                var target = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(500 * scaling), (int)Math.Ceiling(388 * scaling)), new Vector(96 * scaling, 96 * scaling));
                using (DrawingContext dc = target.CreateDrawingContext())
                {
                    // Drawn from largest to smallest, so the area nearest the frame is covered by
                    // all 13 translucent layers. The outermost spread of 26 equals GlowPad and
                    // reaches the bitmap edge.
                    for (int radius = 13; radius >= 1; radius--)
                    {
                        double spread = radius * 2;
                        dc.DrawRectangle(new SolidColorBrush(Cyan, 0.05), null, new Rect(GlowPad - spread, GlowPad - spread, FrameWidth + 2 * spread, FrameHeight + 2 * spread), spread * 0.5, spread * 0.5);
                    }
                }
                return target;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// The credits marquee: "TERM" in magenta, "inator" in cyan and the tail in green, over a soft cyan glow made
        /// of offset passes of the whole line.
        Bitmap RenderCredits(double scaling)
        {
            try
            {
                var bold = new Typeface(MonoFont, weight: FontWeight.Bold);
                // Every run uses invariant culture at size 34, and the three colored runs are laid
                // side by side using their widths.
                FormattedText Run(string text, IBrush brush) => new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, bold, 34, brush);
                FormattedText g1 = Run("TERM", MagentaBrush), g2 = Run("inator", CyanBrush), g3 = Run(CreditsTail, CreditsGreenBrush);
                // The glow is the whole line in cyan, drawn 24 times at 7% opacity inside an outer
                // 50%: 8 directions at each of 3 radii.
                FormattedText glow = Run("TERMinator" + CreditsTail, CyanBrush);

                // Sets the shared width that Frame uses for scrolling and wrapping.
                _creditsWidth = g1.Width + g2.Width + g3.Width;
                double w = _creditsWidth + 2 * CreditsPad;
                double h = Math.Max(g1.Height, g3.Height) + 2 * CreditsPad;
                var target = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(w * scaling), (int)Math.Ceiling(h * scaling)), new Vector(96 * scaling, 96 * scaling));
                using (DrawingContext dc = target.CreateDrawingContext())
                {
                    var at = new Point(CreditsPad, CreditsPad);
                    using (dc.PushOpacity(0.5))
                        foreach (double radius in new[] { 4.0, 8.0, 12.0 })
                            for (int pass = 0; pass < 8; pass++)
                            {
                                // Steps of 45 degrees give 8 evenly spaced directions.
                                double angle = pass * Math.PI / 4;
                                using (dc.PushOpacity(0.07))
                                    dc.DrawText(glow, at + new Vector(Math.Cos(angle) * radius, Math.Sin(angle) * radius));
                            }
                    dc.DrawText(g1, at);
                    dc.DrawText(g2, at + new Vector(g1.Width, 0));
                    dc.DrawText(g3, at + new Vector(g1.Width + g2.Width, 0));
                }
                return target;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The first move only records the origin: the mouse counts once it has moved away from that point.
        void OnPointerMoved(object sender, PointerEventArgs e)
        {
            Point p = e.GetPosition(this);
            if (_pointerOrigin is not Point origin) { _pointerOrigin = p; return; }
            // For example, moving 8 right and 5 down totals 13, which exceeds the threshold and
            // dismisses.
            if (Math.Abs(p.X - origin.X) + Math.Abs(p.Y - origin.Y) > MouseMoveThreshold) Dismiss();
        }
    }
}
