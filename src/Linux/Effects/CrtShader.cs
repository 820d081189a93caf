/*
 * Holds an SKSL program that turns a child shader named Input into a CRT-style picture, and
 * compiles it on first demand into one SKRuntimeEffect shared by every caller. For each fragment,
 * the shader normalises the position and barrel-distorts it. It then samples the input with red
 * and blue pulled apart, adds a thresholded 8-tap glow, and applies tint, scanlines, interlace,
 * grille, vignette, hum, flicker, brightness, sweep and grain. Finally it zeroes anything outside
 * the tube and clamps colour to premultiplied alpha. Reading Effect or IsSupported triggers the
 * single compile attempt, and Error keeps the message when that attempt fails.
 */
using System;
using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace TERMinator.Linux.Effects;

/// <summary>
/// The CRT emulation as an SKSL runtime shader, compiled once on first use.
/// </summary>
internal static class CrtShader
{
    /// <summary>
    /// The uniform names here are the contract with whoever builds a shader from the effect, since
    /// values are bound by name. OutputSize must be the drawn rect in DIPs, because tex multiplies
    /// UVs back by it to address the pixel-space child. Worked example for CurveUV: with Curvature
    /// 0.5 (amount 1) and Overscan 0, the corner (1,1) maps to about (1.014, 1.031). That lands
    /// outside, so inside is 0 and the corner is black. With Overscan 0.0625 the same corner gives
    /// y = 1.0 and x ≈ 0.967, so it stays on the tube face.
    /// </summary>
    private const string Sksl =
        "\n" +
        "uniform shader Input;\n" +
        "\n" +
        "uniform float2 OutputSize;        // render rect size in the shader's own (DIP) space\n" +
        "uniform float  PixelScale;        // DIPs -> device pixels, for the pitches that must be crisp\n" +
        "uniform float  Curvature;         // 0 = flat, 1 = strongly bowed tube\n" +
        "uniform float  ScanlineIntensity; // 0..1 depth of the raster lines\n" +
        "uniform float  ScanlineCount;     // raster lines down the screen\n" +
        "uniform float  MaskIntensity;     // 0..1 aperture-grille strength\n" +
        "uniform float  MaskPitch;         // output pixels per RGB triad\n" +
        "uniform float  Glow;              // phosphor bloom amount\n" +
        "uniform float  Vignette;          // corner darkening (exponent)\n" +
        "uniform float  Brightness;        // output gain\n" +
        "uniform float  Aberration;        // R/B horizontal separation\n" +
        "uniform float  Flicker;           // mains-hum brightness wobble\n" +
        "uniform float  Time;              // seconds, animated by the host\n" +
        "uniform float4 Tint;              // monochrome phosphor color\n" +
        "uniform float  TintAmount;        // 0 = full color, 1 = monochrome\n" +
        "uniform float  Overscan;          // pulls the picture back inside the curve\n" +
        "uniform float  BloomThreshold;    // only pixels above this bloom\n" +
        "uniform float  BeamWidth;         // raster beam thickness, 0..1\n" +
        "uniform float  Interlace;         // alternating-field dimming\n" +
        "uniform float  VerticalHold;      // rolling hum bar\n" +
        "uniform float  Noise;             // static / snow\n" +
        "uniform float  ScanSweep;         // bright refresh line sweeping down\n" +
        "\n" +
        "const float PI = 3.14159265;\n" +
        "\n" +
        "// Sample the source in UV space. The child shader is in pixels, so scale back up.\n" +
        "//\n" +
        "// \u26A0\uFE0F sample(Input, coord), NOT Input.eval(coord). SkiaSharp 2.88 bundles a Skia whose SKSL\n" +
        "// still models a child shader as a 'fragmentProcessor' with no .eval member, and the newer\n" +
        "// spelling fails to COMPILE at runtime with: type 'fragmentProcessor' does not have a field\n" +
        "// named 'eval'. Nothing catches that at build time \u2014 the shader source is a string.\n" +
        "half4 tex(float2 uv) { return sample(Input, uv * OutputSize); }\n" +
        "\n" +
        "// Barrel-distort the sample position so the picture bows out like a tube face,\n" +
        "// then divide back down so the source edges land on the screen edges instead of\n" +
        "// being pushed off it. Without the overscan term a strong curve simply clips\n" +
        "// the outer rows and columns.\n" +
        "float2 CurveUV(float2 uv, float amount, float overscan) {\n" +
        "    uv = uv * 2.0 - 1.0;\n" +
        "    float2 off = abs(uv.yx) * float2(0.1666667, 0.25);\n" +
        "    uv += uv * off * off * amount;\n" +
        "    uv /= (1.0 + overscan);\n" +
        "    return uv * 0.5 + 0.5;\n" +
        "}\n" +
        "\n" +
        "// x modulo y. \u26A0\uFE0F This SKSL has no mod() either \u2014 fract() is the portable spelling.\n" +
        "float Mod(float x, float y) { return x - y * floor(x / y); }\n" +
        "\n" +
        "// Cheap value noise -- enough for grain, and it costs one sin.\n" +
        "float Hash(float2 p) {\n" +
        "    return fract(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453);\n" +
        "}\n" +
        "\n" +
        "half4 main(float2 fragCoord) {\n" +
        "    float2 uv0 = fragCoord / OutputSize;\n" +
        "\n" +
        "    // Rolling hum bar: a soft band drifting up the screen that both darkens\n" +
        "    // and slightly pulls the picture, the way a tube with the vertical hold\n" +
        "    // just off does.\n" +
        "    float barPhase = fract(uv0.y - Time * 0.12);\n" +
        "    float bar = pow(clamp(sin(barPhase * PI), 0.0, 1.0), 8.0);\n" +
        "\n" +
        "    float2 uvIn = uv0;\n" +
        "    uvIn.y += VerticalHold * 0.004 * bar;\n" +
        "\n" +
        "    float2 uv = CurveUV(uvIn, Curvature * 2.0, Overscan);\n" +
        "\n" +
        "    // Anything the curvature pushed off the tube face contributes nothing.\n" +
        "    // \u26A0\uFE0F Written as a comparison rather than step(): this SKSL has no step().\n" +
        "    float inside = (uv.x >= 0.0 && uv.x <= 1.0 && uv.y >= 0.0 && uv.y <= 1.0) ? 1.0 : 0.0;\n" +
        "\n" +
        "    float2 cuv = clamp(uv, 0.0, 1.0);\n" +
        "    half4 center = tex(cuv);\n" +
        "    float alpha = float(center.a);\n" +
        "\n" +
        "    // Texel size in UV terms -- HLSL got this as a uniform; here it is just 1/OutputSize.\n" +
        "    float2 texel = 1.0 / OutputSize;\n" +
        "\n" +
        "    // Chromatic aberration: pull red and blue apart horizontally.\n" +
        "    float ab = Aberration * texel.x * 4.0;\n" +
        "    float3 col;\n" +
        "    col.r = float(tex(float2(clamp(cuv.x + ab, 0.0, 1.0), cuv.y)).r);\n" +
        "    col.g = float(center.g);\n" +
        "    col.b = float(tex(float2(clamp(cuv.x - ab, 0.0, 1.0), cuv.y)).b);\n" +
        "\n" +
        "    // Phosphor glow: cheap 8-tap ring blur, thresholded so only genuinely\n" +
        "    // bright pixels bloom instead of the whole picture going soft.\n" +
        "    float2 o = texel * 1.5;\n" +
        "    float3 g  = float3(tex(cuv + float2( o.x, 0.0)).rgb);\n" +
        "    g += float3(tex(cuv + float2(-o.x, 0.0)).rgb);\n" +
        "    g += float3(tex(cuv + float2(0.0,  o.y)).rgb);\n" +
        "    g += float3(tex(cuv + float2(0.0, -o.y)).rgb);\n" +
        "    g += float3(tex(cuv + float2( o.x,  o.y)).rgb);\n" +
        "    g += float3(tex(cuv + float2(-o.x,  o.y)).rgb);\n" +
        "    g += float3(tex(cuv + float2( o.x, -o.y)).rgb);\n" +
        "    g += float3(tex(cuv + float2(-o.x, -o.y)).rgb);\n" +
        "    g *= 0.125;\n" +
        "    g = max(g - BloomThreshold, 0.0) / max(1.0 - BloomThreshold, 0.001);\n" +
        "    col += g * Glow;\n" +
        "\n" +
        "    // Monochrome phosphor (green/amber/white tubes).\n" +
        "    float lum = dot(col, float3(0.299, 0.587, 0.114));\n" +
        "    col = mix(col, lum * Tint.rgb, TintAmount);\n" +
        "\n" +
        "    // Raster lines. The beam is a gaussian across the line rather than a plain\n" +
        "    // cosine, so BeamWidth can go from a soft wide sweep to a tight bright\n" +
        "    // filament with dark gaps either side.\n" +
        "    float linePos = fract(uv.y * ScanlineCount) - 0.5;\n" +
        "    float sigma = max(BeamWidth * BeamWidth * 0.25, 0.0001);\n" +
        "    float beam = exp(-(linePos * linePos) / sigma);\n" +
        "    col *= mix(1.0, beam, ScanlineIntensity);\n" +
        "\n" +
        "    // Interlace: dim alternate raster lines, swapping fields every frame.\n" +
        "    float field = Mod(floor(Time * 60.0), 2.0);\n" +
        "    float odd = Mod(floor(uv.y * ScanlineCount), 2.0);\n" +
        "    col *= 1.0 - Interlace * 0.5 * abs(odd - field);\n" +
        "\n" +
        "    // Aperture grille, measured in real output pixels so it stays put when\n" +
        "    // the window is resized.\n" +
        "    // \u26A0\uFE0F MaskPitch is specified in DEVICE pixels so the grille stays crisp on a HiDPI\n" +
        "    // screen. The shader works in DIPs (Skia evaluates a shader in local space, and the\n" +
        "    // rect is drawn in DIPs), so the width has to be converted before dividing.\n" +
        "    float m = fract(uv0.x * OutputSize.x * PixelScale / max(MaskPitch, 1.0)) * 3.0;\n" +
        "    float3 mask;\n" +
        "    mask.r = clamp(1.0 - abs(m - 0.5), 0.0, 1.0);\n" +
        "    mask.g = clamp(1.0 - abs(m - 1.5), 0.0, 1.0);\n" +
        "    mask.b = clamp(1.0 - abs(m - 2.5), 0.0, 1.0);\n" +
        "    col *= mix(float3(1.0), clamp(mask * 1.5 + 0.25, 0.0, 1.0), MaskIntensity);\n" +
        "\n" +
        "    // Vignette.\n" +
        "    float2 v = uv * (1.0 - uv);\n" +
        "    col *= pow(clamp(v.x * v.y * 16.0, 0.0, 1.0), Vignette);\n" +
        "\n" +
        "    // Rolling bar darkening.\n" +
        "    col *= 1.0 - VerticalHold * 0.30 * bar;\n" +
        "\n" +
        "    // Mains-hum flicker.\n" +
        "    col *= 1.0 + Flicker * 0.08 * sin(Time * 47.0);\n" +
        "\n" +
        "    col *= Brightness;\n" +
        "\n" +
        "    // Rolling refresh line: a bright band sweeping down the tube, the way an\n" +
        "    // out-of-sync CRT shows its own scan. Mostly proportional to what is\n" +
        "    // already lit, plus a small additive floor so the sweep stays visible\n" +
        "    // crossing black areas.\n" +
        "    float sweepY = fract(Time * 0.30);\n" +
        "    float sd = abs(uv.y - sweepY);\n" +
        "    sd = min(sd, 1.0 - sd);                       // wrap instead of popping\n" +
        "    float sweep = exp(-(sd * sd) / 0.0004);\n" +
        "    col += (col * 0.8 + 0.05) * sweep * ScanSweep;\n" +
        "\n" +
        "    // Static / snow, added last so the grain sits on top of the picture.\n" +
        "    float grain = Hash(uv0 * OutputSize * PixelScale + Time * 60.0) - 0.5;\n" +
        "    col += grain * Noise * 0.35;\n" +
        "\n" +
        "    col *= inside;\n" +
        "    alpha *= inside;\n" +
        "\n" +
        "    // Skia works in premultiplied alpha -- never let a channel exceed alpha.\n" +
        "    col = min(clamp(col, 0.0, 1.0), float3(alpha));\n" +
        "    return half4(half3(col), half(alpha));\n" +
        "}\n";

    /// <summary>
    /// Cached compiled effect. It stays null when compilation failed or threw, and before the first
    /// read of Effect.
    /// </summary>
    private static SKRuntimeEffect? _effect;
    /// <summary>
    /// Records that compilation was attempted, so a failed compile is not repeated on every later
    /// read.
    /// </summary>
    private static bool _tried;
    /// <summary>
    /// Message from the failed attempt: either the compiler's diagnostic or the exception text.
    /// </summary>
    private static string? _error;

    /// <summary>
    /// Lazily compiles Sksl on the first read and returns the same instance, or null, on every read
    /// after that.
    /// </summary>
    internal static SKRuntimeEffect? Effect
    {
        get
        {
            // Once attempted, the cached outcome is returned as is, including null after a
            // failure; nothing retries the compile.
            if (_tried)
            {
                return _effect;
            }
            // Set before compiling, so that even an attempt that throws counts as tried and is not
            // run again.
            _tried = true;

            try
            {
                // SKSL syntax or type errors do not throw here. Create returns null and reports
                // the diagnostic through the out parameter, which is how an unsupported function
                // in the shader text surfaces at runtime.
                _effect = SKRuntimeEffect.Create(Sksl, out _error);
                // A null result is the compile-failure case; the diagnostic is logged to stderr,
                // while callers only see Effect as null.
                if (_effect is null)
                {
                    // Logging is the only place the compiler's message appears outside Error, so
                    // it is the first thing to check when the shader source is edited.
                    Console.Error.WriteLine($"[CRT] shader failed to compile: {_error}");
                }
            }
            catch (Exception ex)
            {
                // An exception from creation is handled like a compile failure: its message
                // becomes Error, and Effect stays null instead of the exception reaching the
                // caller.
                _error = ex.Message;
                // Prefixed the same way as the compile-failure message, so both failure kinds
                // appear together in stderr.
                Console.Error.WriteLine($"[CRT] shader unavailable: {ex.Message}");
            }
            // Returns the instance on success, or null after either failure path.
            return _effect;
        }
    }

    /// <summary>
    /// Checking support forces the compile attempt, so the first call pays the compile cost and
    /// later calls only read the cached result.
    /// </summary>
    internal static bool IsSupported => Effect is not null;
    /// <summary>
    /// Holds the failure message only after Effect or IsSupported has been read, because nothing
    /// else runs the compile.
    /// </summary>
    internal static string? Error => _error;
}
