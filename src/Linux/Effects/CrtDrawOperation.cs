/*
 * Turns CrtSettings into a flat block of shader uniforms and draws a captured terminal image
 * through a Skia runtime effect inside an Avalonia custom draw operation. CrtParams.From clamps
 * and derives the values: a scanline count from the scaled height, an RGB tint from a hex string,
 * and time in seconds. The draw operation keeps those values with the image. When Avalonia calls
 * Render, it leases the Skia canvas, sets the uniforms by name and paints the bounds with the
 * effect's shader. Without a GPU context, a compiled effect or a shader result, it draws the image
 * plainly over the bounds, and it writes each status line to standard error only when it differs
 * from the last.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Effects
{
    /// <summary>
    /// The uniform values handed to the CRT shader, minus the output
    /// size, which is derived from the draw bounds.
    /// </summary>
    internal readonly struct CrtParams
    {
        /// <summary>
        /// BuildUniforms passes each value to the shader as it is; From derives the scanline count
        /// and clamps the mask pitch, beam width and pixel scale.
        /// </summary>
        public float Curvature { get; init; }
        public float ScanlineIntensity { get; init; }
        public float ScanlineCount { get; init; }
        public float MaskIntensity { get; init; }
        public float MaskPitch { get; init; }
        public float Glow { get; init; }
        public float Vignette { get; init; }
        public float Brightness { get; init; }
        public float Aberration { get; init; }
        public float Flicker { get; init; }
        public float Time { get; init; }
        public float TintR { get; init; }
        public float TintG { get; init; }
        public float TintB { get; init; }
        public float TintAmount { get; init; }
        public float Overscan { get; init; }
        public float BloomThreshold { get; init; }
        public float BeamWidth { get; init; }
        public float Interlace { get; init; }
        public float VerticalHold { get; init; }
        public float Noise { get; init; }
        public float ScanSweep { get; init; }
        public float PixelScale { get; init; }

        /// <summary>
        /// The height is multiplied by scaling before dividing by the pitch, so height 600 at
        /// scaling 2 with pitch 3 gives 1200 / 3 = 400 scanlines. A pitch below 1, including 0,
        /// counts as 1, and seconds passes straight through as Time.
        /// </summary>
        public static CrtParams From(CrtSettings s, double outputHeight, double scaling, double seconds)
        {
            var logicalHeight = Math.Max(1, outputHeight * scaling);
            var tint = ParseTint(s.TintColor);
            return new CrtParams
            {
                Curvature = (float)s.Curvature,
                ScanlineIntensity = (float)s.ScanlineIntensity,
                ScanlineCount = (float)(logicalHeight / Math.Max(1, s.ScanlinePitch)),
                MaskIntensity = (float)s.MaskIntensity,
                MaskPitch = (float)Math.Max(1, s.MaskPitch),
                Glow = (float)s.Glow,
                Vignette = (float)s.Vignette,
                Brightness = (float)s.Brightness,
                Aberration = (float)s.Aberration,
                Flicker = (float)s.Flicker,
                Time = (float)seconds,
                TintR = tint.r,
                TintG = tint.g,
                TintB = tint.b,
                TintAmount = (float)s.TintAmount,
                Overscan = (float)s.Overscan,
                BloomThreshold = (float)s.BloomThreshold,
                BeamWidth = (float)Math.Max(0.05, s.BeamWidth),
                Interlace = (float)s.Interlace,
                VerticalHold = (float)s.VerticalHold,
                Noise = (float)s.Noise,
                ScanSweep = (float)s.ScanSweep,
                PixelScale = (float)Math.Max(0.1, scaling),
            };
        }

        /// <summary>
        /// True when the settings ask for a picture that changes over time.
        /// </summary>
        public static bool IsAnimated(CrtSettings s) =>
            s.Flicker > 0 || s.Interlace > 0 || s.VerticalHold > 0 || s.Noise > 0 || s.ScanSweep > 0;

        /// <summary>
        /// Accepts exactly six hex digits after any leading '#' characters, so "#33FF66" yields
        /// (0x33/255, 1, 0x66/255) = (0.2, 1, 0.4). Null, blank, three-digit or non-hex input falls
        /// back to white (1, 1, 1) instead of throwing.
        /// </summary>
        private static (float r, float g, float b) ParseTint(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return (1f, 1f, 1f);
            hex = hex.TrimStart('#');
            if (hex.Length == 6 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            {
                return (((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
            }
            return (1f, 1f, 1f);
        }
    }

    /// <summary>
    /// Custom draw operation that runs the CRT shader over a pre-captured image
    /// of the terminal through Skia's runtime effects. Where the runtime
    /// effect isn't available the plain image is drawn unchanged.
    /// </summary>
    internal sealed class CrtDrawOperation : ICustomDrawOperation
    {
        private readonly SKImage _content;
        private readonly CrtParams _p;
        /// <summary>
        /// When false, Dispose leaves the image alone for whoever created it to free.
        /// </summary>
        private readonly bool _ownsContent;

        public CrtDrawOperation(Rect bounds, SKImage content, CrtParams p, bool ownsContent = true)
        {
            Bounds = bounds;
            _content = content;
            _p = p;
            _ownsContent = ownsContent;
        }

        public Rect Bounds { get; }
        /// <summary>
        /// The operation never takes hit tests and never reports itself equal to another operation.
        /// </summary>
        public bool HitTest(Point p) => false;
        public bool Equals(ICustomDrawOperation? other) => false;

        public void Dispose()
        {
            if (_ownsContent)
                _content.Dispose();
        }

        public void Render(ImmediateDrawingContext context)
        {
            // Without the Skia lease feature nothing is drawn at all, not even the plain image.
            var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (lease == null)
                return;

            using var api = lease.Lease();
            var canvas = api.SkCanvas;
            // Runtime effects only run on a GPU-backed canvas, so degrade plain
            // on the CPU raster backend.
            if (api.GrContext == null)
            {
                ReportOnce("CRT: software rendering in use, effect disabled (an SkSL runtime effect cannot run on Skia's CPU backend)");
                DrawPlain(canvas);
                return;
            }

            var effect = CrtShader.Effect;
            if (effect == null)
            {
                // ReportOnce only suppresses an exact repeat of the previous message, so appending
                // the compile error keeps distinct failures visible.
                ReportOnce("CRT: shader unavailable, effect disabled"
                    + (CrtShader.Error is { Length: > 0 } e ? " - " + e : ""));
                DrawPlain(canvas);
                return;
            }

            var w = (float)Bounds.Width;
            var h = (float)Bounds.Height;
            // Zero-sized bounds draw nothing, and this check also keeps the scale below from being
            // zero.
            if (w <= 0 || h <= 0)
                return;

            // Using the pre-captured console image
            var image = _content;
            // Stretches the image to the bounds in local coordinates: an 800x600 image in 400x300
            // bounds scales by 0.5 on each axis. Clamp repeats edge pixels for any sample the
            // effect takes outside the image.
            var matrix = SKMatrix.CreateScale(w / Math.Max(1, image.Width), h / Math.Max(1, image.Height));
            using var shader = SKShader.CreateImage(image, SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, matrix);
            var uniforms = BuildUniforms(effect, _p, w, h);
            // The key must match the child shader name the effect declares, just as the names in
            // BuildUniforms must match its uniforms.
            var children = new SKRuntimeEffectChildren(effect) { ["Input"] = shader };
            // A null result also falls back to the plain image.
            using var result = effect.ToShader(false, uniforms, children);
            if (result == null)
            {
                DrawPlain(canvas);
                return;
            }

            ReportOnce("CRT: active");

            using var paint = new SKPaint { Shader = result, IsAntialias = false };
            // The shader works in 0..w, 0..h, so the canvas is moved to the bounds' origin instead
            // of offsetting the rect. Restore undoes the move for later drawing on the leased
            // canvas.
            canvas.Save();
            canvas.Translate((float)Bounds.X, (float)Bounds.Y);
            canvas.DrawRect(SKRect.Create(0, 0, w, h), paint);
            canvas.Restore();
        }

        /// <summary>Builds the uniform block for the CRT shader.</summary>
        internal static SKRuntimeEffectUniforms BuildUniforms(SKRuntimeEffect effect, CrtParams p, float outW, float outH)
        {
            var u = new SKRuntimeEffectUniforms(effect);
            u["OutputSize"] = new[] { outW, outH };
            u["Curvature"] = p.Curvature;
            u["ScanlineIntensity"] = p.ScanlineIntensity;
            u["ScanlineCount"] = p.ScanlineCount;
            u["MaskIntensity"] = p.MaskIntensity;
            u["MaskPitch"] = p.MaskPitch;
            u["Glow"] = p.Glow;
            u["Vignette"] = p.Vignette;
            u["Brightness"] = p.Brightness;
            u["Aberration"] = p.Aberration;
            u["Flicker"] = p.Flicker;
            u["Time"] = p.Time;
            u["Tint"] = new[] { p.TintR, p.TintG, p.TintB, 1f };
            u["TintAmount"] = p.TintAmount;
            u["Overscan"] = p.Overscan;
            u["BloomThreshold"] = p.BloomThreshold;
            u["BeamWidth"] = p.BeamWidth;
            u["Interlace"] = p.Interlace;
            u["VerticalHold"] = p.VerticalHold;
            u["Noise"] = p.Noise;
            u["ScanSweep"] = p.ScanSweep;
            u["PixelScale"] = p.PixelScale;
            return u;
        }

        /// <summary>
        /// Shared by every instance and holds the last message printed.
        /// </summary>
        private static string? _reported;

        /// <summary>
        /// A message is printed only when it differs from the previous one, so messages that
        /// alternate are each printed again.
        /// </summary>
        private static void ReportOnce(string message)
        {
            if (_reported == message)
                return;
            _reported = message;
            Console.Error.WriteLine(message);
        }

        /// <summary>
        /// Draws the captured image stretched over Bounds, with no effect and no antialiasing.
        /// </summary>
        private void DrawPlain(SKCanvas canvas)
        {
            using var paint = new SKPaint { IsAntialias = false };
            canvas.DrawImage(_content,
                SKRect.Create((float)Bounds.X, (float)Bounds.Y, (float)Bounds.Width, (float)Bounds.Height),
                paint);
        }
    }
}
