/*
 * Post-processes whatever is already drawn under this control across the whole window. Configure
 * stores the enabled CRT settings and a tint; when the CRT settings are animated and the control
 * is attached, a render-priority timer invalidates it about 30 times a second. Render turns the
 * settings, height, render scaling and clock time into CrtParams, folds the tint in, and hands
 * both to a BackdropEffectDrawOperation. That operation leases the Skia canvas, snapshots the
 * device pixels under its bounds, and redraws them through the CRT runtime shader, or else a
 * luminance tint matrix, or, when no snapshot is possible, a desaturate-and-modulate tint pass.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using TERMinator.Linux.Models;
using DrawingContext = Avalonia.Media.DrawingContext;

namespace TERMinator.Linux.Effects;

/// <summary>
/// Whole-window backdrop treatments: the phosphor/tint pass and (when the active effects
/// use it) the CRT shader. It samples what has already been rendered beneath it.
///
/// Every visible change must call InvalidateVisual.
/// </summary>
public sealed class ScreenEffectOverlay : Control
{
    private CrtSettings? _crt;
    private Color? _tint;
    /// <summary>
    /// Null whenever not animating; UpdateAnimation tests it so a second timer is never created.
    /// </summary>
    private DispatcherTimer? _animTimer;
    /// <summary>
    /// Supplies the shader's time in seconds; it restarts from zero each time the timer is created
    /// and stops with it.
    /// </summary>
    private readonly Stopwatch _clock = new();

    public ScreenEffectOverlay()
    {
        // Lets clicks pass through to the controls underneath.
        IsHitTestVisible = false;
        // UpdateAnimation requires a visual root, so a Configure before attaching starts no timer;
        // attaching starts it, detaching drops it.
        AttachedToVisualTree += (_, _) => UpdateAnimation();
        DetachedFromVisualTree += (_, _) => StopAnimation();
    }

    public void Configure(CrtSettings? crt, Color? tint)
    {
        // A disabled settings object counts as none, so IsIdle can become true and Render skips
        // drawing.
        _crt = crt is { Enabled: true } ? crt : null;
        _tint = tint;
        UpdateAnimation();
        InvalidateVisual();
    }

    public bool IsIdle => _crt == null && _tint == null;

    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // A zero desired size keeps the overlay from affecting layout; it still draws over
        // whatever bounds it is arranged into.
        return new Size();
    }

    private void UpdateAnimation()
    {
        if (_crt is { } crt && CrtParams.IsAnimated(crt) && this.GetVisualRoot() != null)
        {
            if (_animTimer == null)
            {
                _clock.Restart();
                _animTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
                _animTimer.Tick += (_, _) => InvalidateVisual();
                _animTimer.Start();
            }
        }
        else
        {
            StopAnimation();
        }
    }

    private void StopAnimation()
    {
        _animTimer?.Stop();
        _animTimer = null;
        _clock.Stop();
    }

    public override void Render(DrawingContext dc)
    {
        if (IsIdle || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
        // Channels become 0..1 floats, e.g. (85, 221, 85) gives about (0.333, 0.867, 0.333).
        var tint = _tint is { } c ? (c.R / 255f, c.G / 255f, c.B / 255f) : ((float r, float g, float b)?)null;
        CrtParams? crtParams = null;
        // When the shader is unsupported, crtParams stays null and the draw operation is
        // tint-only.
        if (_crt is { } crt && CrtShader.IsSupported)
        {
            try
            {
                var scale = VisualRoot?.RenderScaling ?? 1.0;
                var built = CrtParams.From(crt, Bounds.Height, scale, _clock.Elapsed.TotalSeconds);
                // The uniforms are later sized from the snapshot, which is already in device
                // pixels.
                built = built with { PixelScale = 1f };
                if (tint is { } t)
                {
                    // The tint is baked into the shader output here, so the draw operation skips
                    // its own tint matrix on the shader path.
                    built = built with { TintR = t.r, TintG = t.g, TintB = t.b, TintAmount = 1f };
                }
                crtParams = built;
            }
            catch (Exception)
            {
                // Without the shader the phosphor tint below still applies on its own.
            }
        }

        // Values are captured now, so a later Configure only affects frames rendered after it.
        dc.Custom(new BackdropEffectDrawOperation(rect, crtParams, tint));
    }
}

internal sealed class BackdropEffectDrawOperation : ICustomDrawOperation
{
    /// <summary>
    /// Boosts tinted output, e.g. Scale(0.333) is about 102 rather than 85.
    /// </summary>
    private const float TintBrightness = 1.2f;

    private readonly CrtParams? _crt;
    private readonly (float r, float g, float b)? _tint;

    public BackdropEffectDrawOperation(Rect bounds, CrtParams? crt, (float r, float g, float b)? tint)
    {
        Bounds = bounds;
        _crt = crt;
        _tint = tint;
    }

    public Rect Bounds { get; }

    public bool HitTest(Point p) => false;

    /// <summary>
    /// No operation is ever treated as equal to a previous one.
    /// </summary>
    public bool Equals(ICustomDrawOperation? other) => false;

    public void Dispose()
    {
    }

    public void Render(ImmediateDrawingContext context)
    {
        // Without a Skia lease nothing is drawn at all.
        if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } leaseFeature)
        {
            return;
        }

        using var lease = leaseFeature.Lease();
        var canvas = lease.SkCanvas;
        var fullRect = SKRect.Create((float)Bounds.X, (float)Bounds.Y, (float)Bounds.Width, (float)Bounds.Height);
        var surface = lease.SkSurface;
        if (surface == null)
        {
            // No surface to sample; fall back to a tint-only pass.
            BlendTint(canvas, fullRect);
            return;
        }

        // Maps the logical rect to device pixels; negative edges are clipped to zero, and a region
        // outside the device clip is skipped.
        var bounds = SKRectI.Round(canvas.TotalMatrix.MapRect(fullRect));
        if (bounds.Left < 0) bounds.Left = 0;
        if (bounds.Top < 0) bounds.Top = 0;
        if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.IntersectsWith(canvas.DeviceClipBounds))
        {
            return;
        }

        SKImage? snapshot;
        try
        {
            // A snapshot that throws is treated the same as one that returns null.
            snapshot = surface.Snapshot(bounds);
        }
        catch (Exception)
        {
            snapshot = null;
        }

        if (snapshot == null)
        {
            BlendTint(canvas, fullRect);
            return;
        }

        try
        {
            canvas.Save();
            // The snapshot is in device pixels, so drawing it at identity, shifted to its origin,
            // puts each pixel back in place.
            canvas.ResetMatrix();
            canvas.Translate(bounds.Left, bounds.Top);
            var drawRect = SKRect.Create(0, 0, snapshot.Width, snapshot.Height);

            // The shader already bakes the tint into its output colors.
            if (_crt is { } crt && lease.GrContext != null && CrtShader.Effect is { } effect)
            {
                using var input = SKShader.CreateImage(snapshot);
                var uniforms = CrtDrawOperation.BuildUniforms(effect, crt, snapshot.Width, snapshot.Height);
                var children = new SKRuntimeEffectChildren(effect) { ["Input"] = input };
                using var shader = effect.ToShader(true, uniforms, children);
                if (shader != null)
                {
                    // Src replaces the pixels under the rect instead of blending over them, which
                    // would double the image.
                    using var paint = new SKPaint { Shader = shader, IsAntialias = false, BlendMode = SKBlendMode.Src };
                    canvas.DrawRect(drawRect, paint);
                    // The finally block still restores the canvas and disposes the snapshot.
                    return;
                }
            }

            // No shader: a luminance tint matrix applied to the snapshot directly.
            if (_tint is { } tint)
            {
                using var paint = new SKPaint
                {
                    IsAntialias = false,
                    BlendMode = SKBlendMode.Src,
                    ColorFilter = SKColorFilter.CreateColorMatrix(LuminanceMatrix(tint))
                };
                canvas.DrawImage(snapshot, drawRect, paint);
            }
        }
        finally
        {
            canvas.Restore();
            snapshot.Dispose();
        }
    }

    /// <summary>
    /// Each output channel is the luminance 0.299R+0.587G+0.114B times that tint channel times 1.2,
    /// with alpha unchanged; a white pixel under tint (0.333, 0.867, 0.333) gives about 0.4, 1.04
    /// and 0.4.
    /// </summary>
    private static float[] LuminanceMatrix((float r, float g, float b) tint) => new float[]
    {
        0.299f * tint.r * TintBrightness, 0.587f * tint.r * TintBrightness, 0.114f * tint.r * TintBrightness, 0, 0,
        0.299f * tint.g * TintBrightness, 0.587f * tint.g * TintBrightness, 0.114f * tint.g * TintBrightness, 0, 0,
        0.299f * tint.b * TintBrightness, 0.587f * tint.b * TintBrightness, 0.114f * tint.b * TintBrightness, 0, 0,
        0, 0, 0, 1, 0
    };

    /// <summary>
    /// Fallback for when the backdrop can't be sampled: desaturates what is already drawn
    /// and modulates it by the tint.
    /// </summary>
    private void BlendTint(SKCanvas canvas, SKRect rect)
    {
        if (_tint is not { } tint)
        {
            return;
        }

        // A white source in Saturation mode gives every pixel zero saturation, keeping its hue and
        // luminosity, so the Modulate pass then multiplies a grayscale image by the tint.
        using var desaturate = new SKPaint { Color = SKColors.White, BlendMode = SKBlendMode.Saturation };
        canvas.DrawRect(rect, desaturate);
        using var fill = new SKPaint
        {
            Color = new SKColor(Scale(tint.r), Scale(tint.g), Scale(tint.b)),
            BlendMode = SKBlendMode.Modulate
        };
        canvas.DrawRect(rect, fill);
    }

    /// <summary>
    /// A channel of 0.867 gives about 265, which is clamped to 255.
    /// </summary>
    private static byte Scale(float channel) =>
        (byte)Math.Clamp(channel * TintBrightness * 255f, 0f, 255f);
}
