/*
 * Wraps a CRT pixel shader as a WPF effect. Each tunable is a dependency property tied to a
 * numbered shader constant register, so setting the property pushes its value to the shader. The
 * constructor pushes every default once. ApplySettings copies a CrtSettings onto the appearance
 * properties, with floors on mask pitch and beam width. SetOutputGeometry derives texel size,
 * picture rectangle, output size and scanline count from pixel dimensions. Static helpers check
 * shader model 3.0 support, report whether settings need per-frame Time updates, and build a
 * tint-only instance.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Effects;

/// <summary>
/// WPF pixel-shader effect: CRT scanlines, curvature, mask, glow, vignette,
/// flicker, chromatic aberration, tint, interlace and noise.
/// </summary>
public sealed class CrtShaderEffect : ShaderEffect
{
    /// <summary>
    /// All instances share one PixelShader, loaded from the .ps resource in this assembly.
    /// </summary>
    private static readonly PixelShader Shader = new()
    {
        UriSource = new Uri(
            "pack://application:,,,/TERMinator;component/Shaders/CrtEffect.ps")
    };

    /// <summary>
    /// Sampler register 0. With its default value the shader samples the element the effect is
    /// applied to.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
        ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(CrtShaderEffect), 0);

    /// <summary>
    /// In Scalar, the second argument is the shader constant register the value is written to and
    /// must match the register the shader reads. The third is the default. Registers 0 through 22
    /// are each used once in this class.
    /// </summary>
    public static readonly DependencyProperty CurvatureProperty =
        Scalar("Curvature", 0, 0.0);

    public static readonly DependencyProperty ScanlineIntensityProperty =
        Scalar("ScanlineIntensity", 1, 0.35);

    public static readonly DependencyProperty ScanlineCountProperty =
        Scalar("ScanlineCount", 2, 240.0);

    public static readonly DependencyProperty MaskIntensityProperty =
        Scalar("MaskIntensity", 3, 0.0);

    public static readonly DependencyProperty MaskPitchProperty =
        Scalar("MaskPitch", 4, 3.0);

    public static readonly DependencyProperty GlowProperty =
        Scalar("Glow", 5, 0.25);

    public static readonly DependencyProperty VignetteProperty =
        Scalar("Vignette", 6, 0.15);

    public static readonly DependencyProperty BrightnessProperty =
        Scalar("Brightness", 7, 1.15);

    public static readonly DependencyProperty AberrationProperty =
        Scalar("Aberration", 8, 0.0);

    public static readonly DependencyProperty FlickerProperty =
        Scalar("Flicker", 9, 0.0);

    public static readonly DependencyProperty TimeProperty =
        Scalar("Time", 10, 0.0);

    /// <summary>
    /// The default texel size matches a 640x400 source; SetOutputGeometry replaces it with the real
    /// size.
    /// </summary>
    public static readonly DependencyProperty TexelSizeProperty =
        DependencyProperty.Register(
            nameof(TexelSize), typeof(Size), typeof(CrtShaderEffect),
            new UIPropertyMetadata(new Size(1.0 / 640, 1.0 / 400),
                PixelShaderConstantCallback(11)));

    /// <summary>
    /// The tint colour goes to register 12. White is the default, and ParseTint also falls back to
    /// it.
    /// </summary>
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(
            nameof(Tint), typeof(Color), typeof(CrtShaderEffect),
            new UIPropertyMetadata(Colors.White,
                PixelShaderConstantCallback(12)));

    public static readonly DependencyProperty TintAmountProperty =
        Scalar("TintAmount", 13, 0.0);

    /// <summary>
    /// OutputSize is the picture area in pixels, as derived in SetOutputGeometry, not the full
    /// texture size.
    /// </summary>
    public static readonly DependencyProperty OutputSizeProperty =
        DependencyProperty.Register(
            nameof(OutputSize), typeof(Size), typeof(CrtShaderEffect),
            new UIPropertyMetadata(new Size(1280, 800),
                PixelShaderConstantCallback(14)));

    public static readonly DependencyProperty OverscanProperty =
        Scalar("Overscan", 15, 0.0);

    public static readonly DependencyProperty BloomThresholdProperty =
        Scalar("BloomThreshold", 16, 0.35);

    public static readonly DependencyProperty BeamWidthProperty =
        Scalar("BeamWidth", 17, 1.0);

    public static readonly DependencyProperty InterlaceProperty =
        Scalar("Interlace", 18, 0.0);

    public static readonly DependencyProperty VerticalHoldProperty =
        Scalar("VerticalHold", 19, 0.0);

    public static readonly DependencyProperty NoiseProperty =
        Scalar("Noise", 20, 0.0);

    public static readonly DependencyProperty ScanSweepProperty =
        Scalar("ScanSweep", 21, 0.0);

    /// <summary>
    /// PictureRect packs the visible part of the texture as (x, y, width, height) in 0..1 units;
    /// the default is the whole texture.
    /// </summary>
    public static readonly DependencyProperty PictureRectProperty =
        DependencyProperty.Register(
            nameof(PictureRect), typeof(Point4D), typeof(CrtShaderEffect),
            new UIPropertyMetadata(new Point4D(0, 0, 1, 1),
                PixelShaderConstantCallback(22)));

    public CrtShaderEffect()
    {
        PixelShader = Shader;

        // Without these calls, registers keep no value until their property changes, so defaults
        // would never reach the shader. Any new property needs its own call here.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(CurvatureProperty);
        UpdateShaderValue(ScanlineIntensityProperty);
        UpdateShaderValue(ScanlineCountProperty);
        UpdateShaderValue(MaskIntensityProperty);
        UpdateShaderValue(MaskPitchProperty);
        UpdateShaderValue(GlowProperty);
        UpdateShaderValue(VignetteProperty);
        UpdateShaderValue(BrightnessProperty);
        UpdateShaderValue(AberrationProperty);
        UpdateShaderValue(FlickerProperty);
        UpdateShaderValue(TimeProperty);
        UpdateShaderValue(TexelSizeProperty);
        UpdateShaderValue(TintProperty);
        UpdateShaderValue(TintAmountProperty);
        UpdateShaderValue(OutputSizeProperty);
        UpdateShaderValue(OverscanProperty);
        UpdateShaderValue(BloomThresholdProperty);
        UpdateShaderValue(BeamWidthProperty);
        UpdateShaderValue(InterlaceProperty);
        UpdateShaderValue(VerticalHoldProperty);
        UpdateShaderValue(NoiseProperty);
        UpdateShaderValue(ScanSweepProperty);
        UpdateShaderValue(PictureRectProperty);
    }

    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>
    /// Registers a double property whose changes are written to the given constant register.
    /// </summary>
    private static DependencyProperty Scalar(string name, int register, double def)
        => DependencyProperty.Register(
            name, typeof(double), typeof(CrtShaderEffect),
            new UIPropertyMetadata(def, PixelShaderConstantCallback(register)));

    public Point4D PictureRect
    {
        get => (Point4D)GetValue(PictureRectProperty);
        set => SetValue(PictureRectProperty, value);
    }

    public double Curvature
    {
        get => (double)GetValue(CurvatureProperty);
        set => SetValue(CurvatureProperty, value);
    }

    public double ScanlineIntensity
    {
        get => (double)GetValue(ScanlineIntensityProperty);
        set => SetValue(ScanlineIntensityProperty, value);
    }

    public double ScanlineCount
    {
        get => (double)GetValue(ScanlineCountProperty);
        set => SetValue(ScanlineCountProperty, value);
    }

    public double MaskIntensity
    {
        get => (double)GetValue(MaskIntensityProperty);
        set => SetValue(MaskIntensityProperty, value);
    }

    public double MaskPitch
    {
        get => (double)GetValue(MaskPitchProperty);
        set => SetValue(MaskPitchProperty, value);
    }

    public double Glow
    {
        get => (double)GetValue(GlowProperty);
        set => SetValue(GlowProperty, value);
    }

    public double Vignette
    {
        get => (double)GetValue(VignetteProperty);
        set => SetValue(VignetteProperty, value);
    }

    public double Brightness
    {
        get => (double)GetValue(BrightnessProperty);
        set => SetValue(BrightnessProperty, value);
    }

    public double Aberration
    {
        get => (double)GetValue(AberrationProperty);
        set => SetValue(AberrationProperty, value);
    }

    public double Flicker
    {
        get => (double)GetValue(FlickerProperty);
        set => SetValue(FlickerProperty, value);
    }

    /// <summary>
    /// Nothing in this class advances Time; callers set it per frame when IsAnimated reports that a
    /// time-based term is on.
    /// </summary>
    public double Time
    {
        get => (double)GetValue(TimeProperty);
        set => SetValue(TimeProperty, value);
    }

    public double TintAmount
    {
        get => (double)GetValue(TintAmountProperty);
        set => SetValue(TintAmountProperty, value);
    }

    public double Overscan
    {
        get => (double)GetValue(OverscanProperty);
        set => SetValue(OverscanProperty, value);
    }

    public double BloomThreshold
    {
        get => (double)GetValue(BloomThresholdProperty);
        set => SetValue(BloomThresholdProperty, value);
    }

    public double BeamWidth
    {
        get => (double)GetValue(BeamWidthProperty);
        set => SetValue(BeamWidthProperty, value);
    }

    public double Interlace
    {
        get => (double)GetValue(InterlaceProperty);
        set => SetValue(InterlaceProperty, value);
    }

    public double VerticalHold
    {
        get => (double)GetValue(VerticalHoldProperty);
        set => SetValue(VerticalHoldProperty, value);
    }

    public double Noise
    {
        get => (double)GetValue(NoiseProperty);
        set => SetValue(NoiseProperty, value);
    }

    public double ScanSweep
    {
        get => (double)GetValue(ScanSweepProperty);
        set => SetValue(ScanSweepProperty, value);
    }

    public Size TexelSize
    {
        get => (Size)GetValue(TexelSizeProperty);
        set => SetValue(TexelSizeProperty, value);
    }

    public Color Tint
    {
        get => (Color)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public Size OutputSize
    {
        get => (Size)GetValue(OutputSizeProperty);
        set => SetValue(OutputSizeProperty, value);
    }

    /// <summary>
    /// Only the appearance terms are copied; Time, TexelSize, OutputSize, PictureRect and
    /// ScanlineCount come from SetOutputGeometry or the caller.
    /// </summary>
    public void ApplySettings(CrtSettings settings)
    {
        ScanlineIntensity = settings.ScanlineIntensity;
        Curvature = settings.Curvature;
        MaskIntensity = settings.MaskIntensity;
        // Mask pitch is at least 1, so a setting of 0 or less becomes 1.
        MaskPitch = Math.Max(1.0, settings.MaskPitch);
        Glow = settings.Glow;
        Vignette = settings.Vignette;
        Brightness = settings.Brightness;
        Aberration = settings.Aberration;
        Flicker = settings.Flicker;
        TintAmount = settings.TintAmount;
        // A blank or unparseable colour string gives white.
        Tint = ParseTint(settings.TintColor);
        Overscan = settings.Overscan;
        BloomThreshold = settings.BloomThreshold;
        // Beam width is at least 0.05; a setting of 0 becomes 0.05.
        BeamWidth = Math.Max(0.05, settings.BeamWidth);
        Interlace = settings.Interlace;
        VerticalHold = settings.VerticalHold;
        Noise = settings.Noise;
        ScanSweep = settings.ScanSweep;
    }

    /// <summary>
    /// This overload uses the whole texture as the picture.
    /// </summary>
    public void SetOutputGeometry(double widthPx, double heightPx, double scanlinePitch)
        => SetOutputGeometry(widthPx, heightPx, new Rect(0, 0, 1, 1), scanlinePitch);

    /// <summary>
    /// Configures the shader for a known output size.
    /// <paramref name="picture"/> is the normalized visible sub-rectangle of the
    /// bound texture; output pixels and scanlines are computed per that rectangle.
    /// </summary>
    public void SetOutputGeometry(double widthPx, double heightPx, Rect picture,
        double scanlinePitch)
    {
        // Width and height are at least 1 pixel, so the 1/width and 1/height texel values stay
        // finite.
        var width = Math.Max(1, widthPx);
        var height = Math.Max(1, heightPx);
        // A rectangle that is empty, has no positive width or height (NaN fails the > 0 test), or
        // has a NaN origin is replaced by the whole texture.
        if (picture.IsEmpty || !(picture.Width > 0) || !(picture.Height > 0)
            || double.IsNaN(picture.X) || double.IsNaN(picture.Y))
        {
            picture = new Rect(0, 0, 1, 1);
        }

        // The origin is clamped below 1 and the size trimmed to fit inside the texture. Example:
        // picture (0.2, 0.1, 1, 1) on 1000x500 gives pw 0.8 and ph 0.9, so OutputSize is 800x450;
        // with pitch 2, ScanlineCount is 225.
        var px = Math.Clamp(picture.X, 0, 0.999);
        var py = Math.Clamp(picture.Y, 0, 0.999);
        var pw = Math.Min(picture.Width, 1.0 - px);
        var ph = Math.Min(picture.Height, 1.0 - py);
        var pictureW = Math.Max(1, width * pw);
        var pictureH = Math.Max(1, height * ph);
        // Texel size uses the full texture dimensions, not the picture area.
        TexelSize = new Size(1.0 / width, 1.0 / height);
        PictureRect = new Point4D(px, py, pw, ph);
        OutputSize = new Size(pictureW, pictureH);
        // Pitch is at least 1, so there are never more scanlines than picture rows.
        ScanlineCount = pictureH / Math.Max(1.0, scanlinePitch);
    }

    /// <summary>
    /// True when any per-frame term is active.
    /// </summary>
    public static bool IsAnimated(CrtSettings settings)
        => settings.Flicker > 0 || settings.Interlace > 0 || settings.VerticalHold > 0
           || settings.Noise > 0 || settings.ScanSweep > 0;

    /// <summary>A tint-only effect with all CRT terms switched off.</summary>
    public static CrtShaderEffect? CreateTintOnly(Color tint)
        => !IsSupported ? null : new CrtShaderEffect
        {
            Tint = tint, TintAmount = 1, Brightness = 1.2, Curvature = 0,
            Overscan = 0, ScanlineIntensity = 0, ScanlineCount = 1, BeamWidth = 1,
            MaskIntensity = 0, MaskPitch = 3, Glow = 0, BloomThreshold = 1,
            Vignette = 0, Aberration = 0, Flicker = 0, Interlace = 0,
            VerticalHold = 0, Noise = 0, ScanSweep = 0,
        };

    /// <summary>
    /// True when the GPU supports the shader model our pixel shader targets (ps_3_0).
    /// </summary>
    public static bool IsSupported
        => RenderCapability.IsPixelShaderVersionSupported(3, 0);

    /// <summary>
    /// ColorConverter accepts named colours and '#' hex forms. A FormatException, or any result
    /// that is not a Color, falls back to white.
    /// </summary>
    private static Color ParseTint(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return Colors.White;
        }

        try
        {
            if (ColorConverter.ConvertFromString(hex) is Color color)
            {
                return color;
            }
        }
        catch (FormatException)
        {
            // Fall through to white.
        }

        return Colors.White;
    }
}
