/*
 * Handles the v2 message verbs for clipboard, opening links, sounds and toasts, and drives
 * per-block animation and decoration during painting. Messages are semicolon-separated key=value
 * fields, and base64 payloads are decoded through FieldB64. An animation stores a kind, a start
 * time and a duration on the block. Painting calls AnimPush before drawing a block, AnimUnpush
 * after it, and AnimAfter for overlays, and each reads progress from AnimT, which clears the kind
 * once time runs out. DrawDecor, DrawFlat and DrawGradPanel paint from numbered block fields, and
 * DrawV2 routes the v2 component kinds to their painters.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu
{
    // v2 decor, animation, and input -------------------------------------
    //
    // Animations are client-side and time-based — the server never sends
    // per-frame ticks; it just picks a kind/duration (op 8) and the next
    // repaint interpolates.

    // ── input ──────────────────────────────────────────────────────────

    private static string FieldB64(string msg, string key)
    {
        // Fields are scanned in order, and the first one whose key matches is the only one
        // decoded.
        foreach (string c in msg.Split(';'))
        {
            // The "=" suffix stops a key from matching a longer key that starts with it, such as
            // "b64" against a field "b64x=…".
            if (!c.StartsWith(key + "=", StringComparison.Ordinal)) continue;
            // Bad base64 returns an empty string at once, without looking at later fields that
            // have the same key.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(c[(key.Length + 1)..])); }
            catch (FormatException) { return ""; }
        }
        // A missing key also gives an empty string, so callers cannot tell an absent field from an
        // empty one.
        return "";
    }

    /// <summary>
    /// Returns false for verbs it does not handle, so the caller can dispatch them elsewhere.
    /// </summary>
    private bool HandleV2(string verb, string msg)
    {
        switch (verb)
        {
            case "Clipboard":
                ClipboardSet(FieldB64(msg, "b64"));
                return true;
            case "Open":
            {
                string url = FieldB64(msg, "b64");
                // Only text that starts with an http or https scheme, in any case, reaches
                // OpenLink. Other text is dropped, but the verb still counts as handled.
                if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    OpenLink(url);
                return true;
            }
            case "Sound":
                // This is a substring test on the whole message: "name=alert" gives 0, "name=ping"
                // gives 1, and anything else, including no name at all, gives the chime.
                SceneSound(msg.Contains("name=alert") ? 0 : msg.Contains("name=ping") ? 1 : 2);
                return true;
            case "SceneToast":
                _toast = FieldB64(msg, "b64");
                // Toast colors come from scene palette entries 1 and 4 with the top byte masked
                // off. With no scene, the previous colors stay.
                if (_scene is { } scene)
                {
                    _toastBg = scene.Colors[1] & 0xFFFFFFu;
                    _toastFg = scene.Colors[4] & 0xFFFFFFu;
                }
                // The toast lasts 8 seconds from now, and the redraw shows it at once.
                _toastUntil = DateTime.UtcNow.AddMilliseconds(8000);
                Redraw();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// This is async void, so every exception is caught here to keep failures off the dispatcher. A
    /// control with no top level copies nothing.
    /// </summary>
    private async void ClipboardSet(string text)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(text);
        }
        catch (Exception) { }
    }

    // 0 alert, 1 ping, else chime: short enveloped sine tones, mono 44.1 kHz.
    private static void SceneSound(int kind)
    {
        (double Hz, int Ms)[] tones = kind switch
        {
            0 => new[] { (660.0, 140), (440.0, 220) },
            1 => new[] { (1320.0, 110) },
            _ => new[] { (880.0, 130), (1320.0, 260) },
        };
        // All tones are appended end to end into one buffer and played with a single call.
        var pcm = new List<short>();
        foreach (var (hz, ms) in tones)
        {
            // Sample count: 140 ms gives 44100 × 140 / 1000 = 6174 samples.
            int n = 44100 * ms / 1000;
            for (int k = 0; k < n; k++)
            {
                double t = k / 44100.0;
                // Each tone gets a linear attack over the first 220.5 samples (5 ms), then decays
                // exponentially to e^-3, about 5%, by its last sample. The peak of 9000 stays well
                // under the short range.
                double env = Math.Min(1, k / 220.5) * Math.Exp(-3.0 * k / n);
                pcm.Add((short)(Math.Sin(2 * Math.PI * hz * t) * env * 9000));
            }
        }
        // Plays mono at 44100 Hz. If the native library or its entry point is missing, the sound
        // is skipped silently.
        try { NativeBridge.audio_bridge_play_pcm(4, pcm.ToArray(), pcm.Count, 44100, 1); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    // ── animation ──────────────────────────────────────────────────────

    private void StartAnim(SBlock b, byte kind, int ms)
    {
        // Resetting the start time makes a running animation start over from zero.
        b.Anim = kind;
        b.AnimAt = DateTime.UtcNow;
        // A non-positive duration uses the default for its kind, for example kind 2 with 0 ms runs
        // 2600 ms.
        b.AnimMs = ms > 0 ? ms : kind switch
        {
            1 => 450,
            2 => 2600,
            3 => 900,
            4 => 320,
            _ => 400,
        };
        Redraw();
    }

    /// <summary>
    /// Returns progress from 0 to 1, and kind 0 reads as finished. The 1 ms floor avoids dividing
    /// by zero. Reaching the end clears Anim, so this getter is what ends an animation.
    /// </summary>
    private static double AnimT(SBlock b)
    {
        if (b.Anim == 0) return 1;
        double t = (DateTime.UtcNow - b.AnimAt).TotalMilliseconds / Math.Max(b.AnimMs, 1.0);
        if (t >= 1) { b.Anim = 0; return 1; }
        // A start time later than now gives a negative ratio, which reads as 0.
        return Math.Max(t, 0);
    }

    // 1 slides in from below while fading in, 4 pops, 5 fades in.
    private DrawingContext.PushedState[]? AnimPush(DrawingContext dc, SBlock b)
    {
        // A non-null result must be handed to AnimUnpush once the block is drawn.
        if (b.Anim == 0) return null;
        double t = AnimT(b);
        if (t >= 1) return null;
        Rect box = b.Box;
        switch (b.Anim)
        {
            case 1:
            {
                // The offset eases out quadratically. At t = 0.5, drop is 0.25, so the block sits
                // 3.5 units low, rounded to device pixels. Opacity reaches full at t = 0.625.
                double drop = (1 - t) * (1 - t);
                double dpi = SceneDpi;
                return new[]
                {
                    dc.PushTransform(Matrix.CreateTranslation(0, Math.Round(drop * 14 * _u * dpi) / dpi)),
                    dc.PushOpacity(Math.Min(t * 1.6, 1))
                };
            }
            case 5:
                return new[] { dc.PushOpacity(t) };
            case 4:
            {
                // Scale peaks at 1.28 halfway and returns to 1. It is applied about the box centre
                // by moving the centre to the origin, scaling, then moving it back.
                double k = 1 + 0.28 * Math.Sin(t * Math.PI);
                double cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
                return new[]
                {
                    dc.PushTransform(Matrix.CreateTranslation(-cx, -cy) * Matrix.CreateScale(k, k)
                                     * Matrix.CreateTranslation(cx, cy))
                };
            }
            default:
                return null;
        }
    }

    private static void AnimUnpush(DrawingContext.PushedState[]? pushed)
    {
        if (pushed == null) return;
        // States are disposed in reverse, so the transform pushed first is popped last.
        for (int i = pushed.Length - 1; i >= 0; i--) pushed[i].Dispose();
    }

    // Overlays for 1–3: 3 flashes, 2 fades out, 1 holds.
    private void AnimAfter(DrawingContext dc, SBlock b)
    {
        if (b.Anim is not (1 or 2 or 3)) return;
        double t = AnimT(b);
        if (t >= 1) return;
        var accent = Scol(Sc.Accent);
        double r = 6 * _u;
        if (b.Anim == 3)
        {
            // Kind 3 fill alpha rises from 0 to 90 and back to 0 over the animation.
            double pulse = Math.Sin(t * Math.PI);
            dc.DrawRectangle(B(WithA(accent, (byte)(90 * pulse))), null, b.Box, r, r);
            return;
        }
        // Kind 2 fades its fill (alpha 45) and border (alpha 220) linearly to zero. Kind 1 keeps
        // both constant until it ends.
        double fade = 1 - (b.Anim == 2 ? t : 0);
        dc.DrawRectangle(B(WithA(accent, (byte)(45 * fade))),
                         new Pen(B(WithA(accent, (byte)(220 * fade))), 1.2 * _u),
                         b.Box, r, r);
    }

    // ── decor ──────────────────────────────────────────────────────────

    private void DrawDecor(DrawingContext dc, SBlock b)
    {
        // 96 halo, 97 rail.
        if (b.Has(96) && (b.U32(96) & None) == 0)
        {
            // Draws three outlines from i = 3 down to 1, each spread i units outside the box.
            // Alphas are 13, 20 and 40, and widths are 6, 4 and 2 units, so the outer rings are
            // wider and fainter.
            var halo = C(b.U32(96));
            for (int i = 3; i >= 1; i--)
                dc.DrawRectangle(null, new Pen(B(WithA(halo, (byte)(40 / i))),
                                   2 * i * _u), Inset(b.Box, -i * _u),
                                   8 * _u, 8 * _u);
        }
        // A 3-unit bar on the left edge, inset 4 units top and bottom, and never shorter than 2
        // units.
        if (b.Has(97) && (b.U32(97) & None) == 0)
            dc.DrawRectangle(B(C(b.U32(97))), null,
                             R(b.Box.X, b.Box.Y + 4 * _u, 3 * _u,
                               Math.Max(b.Box.Height - 8 * _u, 2 * _u)),
                             1.5 * _u, 1.5 * _u);
    }

    // 148 share of the inner width, clamped by 149 min and 150 max.
    private double? FracW(SBlock k, double inner)
    {
        // Null means there is no share field or the width is unbounded, so the caller uses its own
        // width.
        if (!k.Has(148) || !double.IsFinite(inner)) return null;
        double w = inner * k.F(148, 0);
        double min = k.F(149, 0) * _u, max = k.F(150, 0) * _u;
        if (max > 0) w = Math.Min(w, max);
        // Min wins over max. For example, a share of 0.5 of 400 gives 200, a max of 150 caps it to
        // 150, and a min of 180 raises it to 180. A max of zero or less means no cap.
        return Math.Max(w, min);
    }

    // 12 fill, 146 stroke, 145 radius, 151 hover fill, 147 fill alpha.
    // With a gradient end (94) too, the fill becomes a gradient.
    private void DrawFlat(DrawingContext dc, SBlock b)
    {
        var fill = Ucol(b, 12);
        var stroke = Ucol(b, 146);
        // The hover fill replaces the normal fill only while not waiting and only when it resolves
        // to a color.
        if (b.Has(151) && !_waiting && IsHover(b))
        {
            var hc = Ucol(b, 151);
            if (hc is { } h) fill = h;
        }
        if (fill == null && stroke == null) return;
        IBrush? br = null;
        if (fill is { } f)
        {
            // The fill alpha is replaced outright by field 147, cut to a byte.
            if (b.Has(147)) f = WithA(f, (byte)b.U(147, 0));
            br = Ucol(b, 94) is { } e ? HGrad(f, e) : B(f);
        }
        // The stroke width is never under 1.
        Pen? p = stroke is { } s ? new Pen(B(s), Math.Max(_u, 1)) : null;
        double r = b.F(145, 0) * _u;
        // Insetting by half the pen thickness keeps the stroke inside the box.
        Rect rr = p != null ? Inset(b.Box, p.Thickness / 2) : b.Box;
        if (r > 0) dc.DrawRectangle(br, p, rr, r, r); else dc.DrawRectangle(br, p, rr);
    }

    // Diagonal gradient panel: base fill at both corners, mixed toward
    // the end color in between; 95 makes the midpoint drift.
    // Returns false when the block carries none, so callers know whether
    // they owe themselves the plain fallback.
    private bool DrawGradPanel(DrawingContext dc, SBlock b, Color bg, Pen? pen, double radius)
    {
        // Draws nothing when there is no end color or the end color has None bits set.
        if (!b.Has(94) || (b.U32(94) & None) != 0) return false;
        var end = C(b.U32(94));
        // With 95 set, the middle stop swings sinusoidally over the whole diagonal from 0 to 1.
        // Otherwise it stays at the centre.
        double at = b.Flag(95) ? 0.5 + 0.5 * Math.Sin(Now / 4000) : 0.5;
        var g = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(bg, 0),
                              new GradientStop(Mix(bg, end, .75), at),
                              new GradientStop(bg, 1) }
        };
        dc.DrawRectangle(g, pen, b.Box, radius, radius);
        return true;
    }

    /// <summary>
    /// Only kinds 26, 27, 30 and 32 draw here; any other kind draws nothing.
    /// </summary>
    private void DrawV2(DrawingContext dc, SceneTree s, SBlock b, Rect clip)
    {
        switch (b.Kind)
        {
            case 26:
                DrawInput(dc, s, b);
                break;
            case 27:
                DrawVList(dc, s, b, clip);
                break;
            case 30:
                DrawChip(dc, b);
                break;
            case 32:
                DrawViewer(dc, s, b);
                break;
        }
    }
}
