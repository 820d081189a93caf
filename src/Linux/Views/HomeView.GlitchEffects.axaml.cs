/*
 * Drives four randomised visual effects on the home view: a brief jitter and dim of the marquee
 * text, horizontal slice glitches over the splash image, short bursts of grey static, and a
 * translucent band that sweeps down the splash area. Each effect runs on DispatcherTimers, so all
 * work happens on the UI thread, and each cycle arms the next one after it ends; the splash,
 * static and sweep schedulers stop re-arming once _animating is false. StartSplashGlitch must run
 * first, because it loads _splashBitmap, and the static and sweep effects return early without it.
 * Their pixel data is built in Bgra8888 premultiplied byte buffers and copied into locked
 * WriteableBitmaps.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Controls;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;


namespace TERMinator.Linux.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Offsets the marquee by X in [-2, 2) and Y in [-1, 1) and sets its opacity to [0.7, 0.85). A
    /// one-shot timer of 30 to 80 ms then restores Y and opacity and arms the next glitch.
    /// </summary>
    private void OnMarqueeGlitchTrigger(object? sender, System.EventArgs e)
    {
        _marqueeGlitchScheduleTimer?.Stop();
        _marqueeJitter.X = (_rng.NextDouble() * 4) - 2;
        _marqueeJitter.Y = (_rng.NextDouble() * 2) - 1;
        MarqueeText.Opacity = 0.7 + (_rng.NextDouble() * 0.15);

        double duration = 0.03 + (_rng.NextDouble() * 0.05);
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(duration) };
        timer.Tick += (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            _marqueeJitter.Y = 0;
            MarqueeText.Opacity = 1;
            ScheduleNextMarqueeGlitch();
        };
        timer.Start();
    }

    private void StartSplashGlitch()
    {
        LoadSplashBitmap();
        ScheduleNextSplashGlitch();
    }

    private void LoadSplashBitmap()
    {
        _splashBitmap = SplashImage.Source as Bitmap;
    }

    private void ScheduleNextSplashGlitch()
    {
        // Each call creates a new timer with a random gap of 2 to 5 seconds.
        if (!_animating) return;
        double seconds = 2 + (_rng.NextDouble() * 3);
        _splashGlitchScheduleTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(seconds) };
        _splashGlitchScheduleTimer.Tick += OnSplashGlitchTrigger;
        _splashGlitchScheduleTimer.Start();
    }

    private void OnSplashGlitchTrigger(object? sender, System.EventArgs e)
    {
        _splashGlitchScheduleTimer?.Stop();

        // When the bitmap is missing or the image has not been laid out yet, nothing is drawn but
        // the cycle is still re-armed, so the effect starts once layout is done.
        if (_splashBitmap == null || SplashImage.Bounds.Width <= 0 || SplashImage.Bounds.Height <= 0)
        {
            ScheduleNextSplashGlitch();
            return;
        }

        int bitmapHeight = _splashBitmap.PixelSize.Height;
        // The upper bound of Next is exclusive, so this gives 3 to 6 slices.
        int sliceCount = _rng.Next(3, 7);
        var slices = new List<GlitchSlice>(sliceCount);

        for (int i = 0; i < sliceCount; i++)
        {
            int startY = _rng.Next(bitmapHeight);
            // A slice is at most a fifth of the image tall and should not run past the bottom. For
            // example, with height 500 and startY 450, maxH is min(50, 100) = 50. When maxH is
            // below 10, the upper bound of 10 can let h overrun, and RenderSplashGlitch clamps it.
            int maxH = System.Math.Min(bitmapHeight - startY, bitmapHeight / 5);
            int h = _rng.Next(5, System.Math.Max(10, maxH));
            double xOff = (_rng.NextDouble() * 50) - 25;
            // About half the slices get a shift of 2 to 6 pixels for the doubled-edge look. The
            // rest get 0, which skips the extra layers.
            double rgbShift = _rng.Next(2) == 0 ? (_rng.NextDouble() * 4) + 2 : 0;
            slices.Add(new GlitchSlice(startY, h, xOff, rgbShift));
        }

        RenderSplashGlitch(slices);

        // The slices stay on screen for 30 to 80 ms. The canvas is then emptied and the next
        // glitch is scheduled.
        double duration = 0.03 + (_rng.NextDouble() * 0.05);
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(duration) };
        timer.Tick += (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            GlitchCanvas.Children.Clear();
            ScheduleNextSplashGlitch();
        };
        timer.Start();
    }

    /// <summary>
    /// Maps bitmap pixel rows into the displayed image's coordinates. The image is assumed to be
    /// centred inside SplashContainer, so the canvas offset is half the spare space on each axis.
    /// Each slice is stretched to the full displayed width.
    /// </summary>
    private void RenderSplashGlitch(List<GlitchSlice> slices)
    {
        GlitchCanvas.Children.Clear();
        if (_splashBitmap == null) return;

        double containerW = SplashImage.Bounds.Width;
        double containerH = SplashImage.Bounds.Height;
        if (containerW <= 0 || containerH <= 0) return;

        int bitmapW = _splashBitmap.PixelSize.Width;
        int bitmapH = _splashBitmap.PixelSize.Height;
        // Only a vertical scale is needed because every layer's width is set to containerW. For
        // example, bitmapH 400 and containerH 200 give 0.5, so a slice at row 100 with height 20
        // is drawn at viewboxY + 50 with height 10.
        double scaleY = containerH / bitmapH;
        double viewboxX = (SplashContainer.Bounds.Width - containerW) / 2;
        double viewboxY = (SplashContainer.Bounds.Height - containerH) / 2;

        foreach (var slice in slices)
        {
            int clampedY = System.Math.Min(slice.StartY, bitmapH - 1);
            int clampedH = System.Math.Min(slice.Height, bitmapH - clampedY);
            if (clampedH <= 0) continue;

            var cropped = CreateCroppedBitmap(_splashBitmap, 0, clampedY, bitmapW, clampedH);
            if (cropped == null) continue;

            double y = viewboxY + clampedY * scaleY;
            double heightMapped = clampedH * scaleY;

            // Adds two translucent, untinted copies of the slice, shifted right and left by
            // RgbShift. They are added before the main layer so it draws on top of them.
            if (slice.RgbShift > 0)
            {
                var gLayer = new Image { Source = cropped, Width = containerW, Height = heightMapped, Stretch = Stretch.Fill, Opacity = 0.35 };
                // Interpolation is switched off so the stretched slice keeps hard pixel edges.
                RenderOptions.SetBitmapInterpolationMode(gLayer, BitmapInterpolationMode.None);
                Canvas.SetLeft(gLayer, viewboxX + slice.XOffset + slice.RgbShift);
                Canvas.SetTop(gLayer, y);
                GlitchCanvas.Children.Add(gLayer);

                var rLayer = new Image { Source = cropped, Width = containerW, Height = heightMapped, Stretch = Stretch.Fill, Opacity = 0.35 };
                RenderOptions.SetBitmapInterpolationMode(rLayer, BitmapInterpolationMode.None);
                Canvas.SetLeft(rLayer, viewboxX + slice.XOffset - slice.RgbShift);
                Canvas.SetTop(rLayer, y);
                GlitchCanvas.Children.Add(rLayer);
            }

            var mainLayer = new Image { Source = cropped, Width = containerW, Height = heightMapped, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapInterpolationMode(mainLayer, BitmapInterpolationMode.None);
            Canvas.SetLeft(mainLayer, viewboxX + slice.XOffset);
            Canvas.SetTop(mainLayer, y);
            GlitchCanvas.Children.Add(mainLayer);
        }
    }

    /// <summary>
    /// Lazily creates a quarter-resolution overlay. The zero-filled buffer is fully transparent in
    /// premultiplied BGRA, so the overlay starts invisible. Returns early for bitmaps smaller than
    /// 4 pixels on either side.
    /// </summary>
    private void StartStaticBurst()
    {
        if (_splashBitmap == null) return;

        if (_staticBurstBitmap == null)
        {
            int w = _splashBitmap.PixelSize.Width / 4;
            int h = _splashBitmap.PixelSize.Height / 4;
            if (w <= 0 || h <= 0) return;

            _staticBurstBitmap = new WriteableBitmap(
                new PixelSize(w, h),
                new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);

            _staticNoiseBuffer = new byte[w * h * 4];
            WriteWholeBitmap(_staticBurstBitmap, _staticNoiseBuffer);
            StaticBurstImage.Source = _staticBurstBitmap;
        }

        ScheduleNextStaticBurst();
    }

    private void ScheduleNextStaticBurst()
    {
        if (!_animating) return;
        double secs = 5 + (_rng.NextDouble() * 3.0);

        // The scheduling timer and its handler are created once and reused, and only the 5 to 8
        // second interval changes.
        if (_staticBurstScheduleTimer == null)
        {
            _staticBurstScheduleTimer = new DispatcherTimer();
            _staticBurstScheduleTimer.Tick += OnStaticBurstTrigger;
        }
        _staticBurstScheduleTimer.Interval = System.TimeSpan.FromSeconds(secs);
        _staticBurstScheduleTimer.Start();
    }

    private void OnStaticBurstTrigger(object? sender, System.EventArgs e)
    {
        _staticBurstScheduleTimer?.Stop();

        if (_staticBurstBitmap == null)
        {
            ScheduleNextStaticBurst();
            return;
        }

        // The first noise frame is drawn here, and each 60 ms tick draws another until the counter
        // reaches zero. For example, a count of 3 shows three frames and clears on the third tick.
        // The count ranges from 2 to 13 frames.
        _staticBurstFramesLeft = _rng.Next(2, 14);

        if (_staticBurstAnimTimer == null)
        {
            _staticBurstAnimTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(60) };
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
            if (_staticBurstBitmap != null && _staticNoiseBuffer != null)
            {
                // Clearing the buffer and writing it back makes the overlay transparent again
                // between bursts.
                System.Array.Clear(_staticNoiseBuffer);
                WriteWholeBitmap(_staticBurstBitmap, _staticNoiseBuffer);
                StaticBurstImage.InvalidateVisual();
            }
            ScheduleNextStaticBurst();
        }
        else
        {
            DrawStaticNoise();
        }
    }

    private void DrawStaticNoise()
    {
        if (_staticBurstBitmap == null || _staticNoiseBuffer == null) return;
        var data = _staticNoiseBuffer;
        System.Array.Clear(data);

        for (int i = 0; i < data.Length; i += 4)
        {
            // About 18% of pixels light up, with grey 120 to 254 and alpha 25 to 69. The colour is
            // premultiplied with rounding: grey 200 at alpha 51 gives (10200 + 127) / 255 = 40.
            if (_rng.NextDouble() < 0.18)
            {
                int gray = _rng.Next(120, 255);
                int alpha = _rng.Next(25, 70);
                byte v = (byte)((gray * alpha + 127) / 255);
                data[i] = v;
                data[i + 1] = v;
                data[i + 2] = v;
                data[i + 3] = (byte)alpha;
            }
        }

        WriteWholeBitmap(_staticBurstBitmap, data);
        StaticBurstImage.InvalidateVisual();
    }

    private void StartScanlineSweep()
    {
        if (_splashBitmap == null) return;

        // The full-size overlay is created only once and starts transparent. The row state is
        // reset only then, so a restart continues the sweep where it was.
        if (_scanlineBitmap == null)
        {
            int width = _splashBitmap.PixelSize.Width;
            int height = _splashBitmap.PixelSize.Height;
            if (width <= 0 || height <= 0) return;

            _scanlineBitmap = new WriteableBitmap(
                new PixelSize(width, height),
                new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);

            WriteWholeBitmap(_scanlineBitmap, new byte[width * height * 4]);
            ScanlineImage.Source = _scanlineBitmap;
            _scanlineRow = 0;
            _prevScanlineRow = -1;
        }

        // A restart stops the running timer before replacing it. Ticks come about every 33 ms.
        _scanlineTimer?.Stop();
        _scanlineTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(33) };
        _scanlineTimer.Tick += OnScanlineTick;
        _scanlineTimer.Start();
    }

    private void OnScanlineTick(object? sender, System.EventArgs e)
    {
        if (_scanlineBitmap == null) return;

        int width = _scanlineBitmap.PixelSize.Width;
        int height = _scanlineBitmap.PixelSize.Height;
        int stride = width * 4;
        int rows = 2;
        int bandBytes = stride * rows;

        // Both two-row buffers are cached and rebuilt only if the bitmap width changes the band
        // size.
        if (_scanlineClearBuffer == null || _scanlineClearBuffer.Length != bandBytes)
            _scanlineClearBuffer = new byte[bandBytes];

        if (_scanlineDrawBuffer == null || _scanlineDrawBuffer.Length != bandBytes)
        {
            // Bytes are written in B, G, R, A order, which gives a dim green at alpha 48. The
            // colour values are already below alpha, as premultiplied format requires.
            byte bs = 19, gs = 45, rs = 19;
            _scanlineDrawBuffer = new byte[bandBytes];
            for (int i = 0; i < bandBytes; i += 4)
            {
                _scanlineDrawBuffer[i] = rs;
                _scanlineDrawBuffer[i + 1] = gs;
                _scanlineDrawBuffer[i + 2] = bs;
                _scanlineDrawBuffer[i + 3] = 48;
            }
        }

        using (var fb = _scanlineBitmap.Lock())
        {
            // The band drawn on the previous tick is erased before the new one is drawn, so only
            // one band is visible.
            if (_prevScanlineRow >= 0 && _prevScanlineRow < height)
            {
                WriteRows(fb, _scanlineClearBuffer, _prevScanlineRow, System.Math.Min(rows, height - _prevScanlineRow), stride);
            }
            // The step scales so that a sweep takes about 240 ticks. For example, height 720 gives
            // a step of 3, or about 8 seconds at 33 ms per tick. Below 480 rows the step stays at
            // 1.
            double scale = height / 240.0;
            int step = System.Math.Max(1, (int)scale);
            _scanlineRow = (_scanlineRow + step) % height;
            // Clamps the band at the bottom edge. A row of height - 1 draws a single row.
            int drawRows = System.Math.Min(rows, height - _scanlineRow);
            if (drawRows > 0)
            {
                WriteRows(fb, _scanlineDrawBuffer, _scanlineRow, drawRows, stride);
            }
        }

        _prevScanlineRow = _scanlineRow;
        ScanlineImage.InvalidateVisual();
    }

    /// <summary>
    /// The source rows are contiguous at srcStride, but the destination advances by fb.RowBytes,
    /// which may include padding beyond width * 4.
    /// </summary>
    private static void WriteRows(ILockedFramebuffer fb, byte[] src, int row, int rows, int srcStride)
    {
        for (int r = 0; r < rows; r++)
        {
            Marshal.Copy(src, r * srcStride, fb.Address + (row + r) * fb.RowBytes, srcStride);
        }
    }

    /// <summary>
    /// src must hold at least width * height * 4 bytes laid out without row padding. The
    /// framebuffer lock is released when the method returns.
    /// </summary>
    private static void WriteWholeBitmap(WriteableBitmap bmp, byte[] src)
    {
        using var fb = bmp.Lock();
        int height = bmp.PixelSize.Height;
        int stride = bmp.PixelSize.Width * 4;
        for (int r = 0; r < height; r++)
        {
            Marshal.Copy(src, r * stride, fb.Address + r * fb.RowBytes, stride);
        }
    }

    /// <summary>
    /// Renders the w by h region at (x, y) of the source into a new bitmap of that size. Any
    /// failure returns null, and RenderSplashGlitch then skips that slice.
    /// </summary>
    private static RenderTargetBitmap? CreateCroppedBitmap(Bitmap source, int x, int y, int w, int h)
    {
        try
        {
            var rtb = new RenderTargetBitmap(new PixelSize(w, h));
            using (var ctx = rtb.CreateDrawingContext())
            {
                var src = new Rect(x, y, w, h);
                var dst = new Rect(0, 0, w, h);
                ctx.DrawImage(source, src, dst);
            }
            return rtb;
        }
        catch { return null; }
    }
}
