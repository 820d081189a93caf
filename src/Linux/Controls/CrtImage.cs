using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.SceneGraph;
using SkiaSharp;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Controls;

/// <summary>
/// The cached per-tab terminal canvas, presented through the CRT shader
/// post-pass. Binds <see cref="Source"/> like an <see cref="Image"/>, but when the
/// tab's CRT effect is on it draws a <see cref="CrtDrawOperation"/> filling its
/// bounds over the same bitmap. It self-sizes from <see cref="Source"/>'s pixel size.
/// </summary>
public class CrtImage : Control
{
    public static readonly StyledProperty<Bitmap?> SourceProperty =
        AvaloniaProperty.Register<CrtImage, Bitmap?>(nameof(Source));

    public Bitmap? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>The tab's effect settings; the enabled state lives here.</summary>
    public CrtSettings? Crt { get; private set; }

    /// <summary>Live clock (seconds) fed into the per-frame effect uniforms.</summary>
    public double Time { get; set; }

    /// <summary>
    /// The owning tab canvas's layout scale. The effect parameters are scaled by this
    /// (× the window render scale) so they stay constant on screen.
    /// </summary>
    public double LayoutScale { get; set; } = 1.0;

    static CrtImage()
    {
        AffectsRender<CrtImage>(SourceProperty);
        AffectsMeasure<CrtImage>(SourceProperty);
        SourceProperty.Changed.AddClassHandler<CrtImage>((img, _) => img.RebuildSkImage());
    }

    /// <summary>
    /// Install (or clear, when <c>settings</c> is null) this tab's CRT config,
    /// then invalidate so it takes effect next frame.
    /// </summary>
    public void ApplyCrt(CrtSettings? settings)
    {
        Crt = settings;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var bm = Source;
        // Reports the bitmap's pixel size as the desired size, so layout gives one
        // device-independent unit per pixel; with no Source the control asks for zero size.
        return bm == null ? default : new Size(bm.PixelSize.Width, bm.PixelSize.Height);
    }

    // SKImage views are retired into this queue rather than disposed at once when
    // Source changes — the previous frame may still reference them. Only images
    // beyond the two most recent retired ones are disposed.
    private readonly Queue<SKImage> _retired = new();
    private SKImage? _skImage;

    private void RebuildSkImage()
    {
        // The old view is queued rather than disposed, because a frame already recorded may still
        // draw from it.
        if (_skImage != null) _retired.Enqueue(_skImage);
        _skImage = null;
        while (_retired.Count > 2) _retired.Dequeue().Dispose();
        // A null Source leaves _skImage null, which makes Render skip the shader path.
        _skImage = TerminalCanvas.ToSKImage(Source);
    }

    public override void Render(DrawingContext dc)
    {
        var src = Source;
        // Zero-sized bounds or no bitmap draws nothing at all.
        if (src == null || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);

        if (Crt is { Enabled: true } c && CrtShader.IsSupported && _skImage != null)
        {
            try
            {
                // Fold in the window's DPI along with the layout scale.
                double rs = (VisualRoot?.RenderScaling ?? 1.0) * Math.Max(0.01, LayoutScale);
                var p = CrtParams.From(c, Bounds.Height, rs, Time);
                dc.Custom(new CrtDrawOperation(rect, _skImage, p));
                return;
            }
            catch
            {
                // Shader unavailable on this DrawingContext — fall through to the plain blit.
            }
        }

        // Nearest-neighbour sampling keeps terminal pixels sharp when the bitmap is stretched to
        // the bounds.
        using (dc.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
            dc.DrawImage(src, new Rect(0, 0, src.PixelSize.Width, src.PixelSize.Height), rect);
    }
}
