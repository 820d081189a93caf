/*
 * Parses two binary payloads, a weather report and a headline list, into _wx and _wire, and paints
 * each as a boxed widget on the menu grid. OnWeather and OnWire skip four bytes, read an
 * eight-byte header, up to ten colours and then text whose lengths come from single bytes, and
 * then ask for a Redraw. OnWirePic later attaches a decoded thumbnail to one story by its index.
 * DrawWeather lays out the current conditions and a forecast row inside _wxBox, using DrawWxIcon,
 * SunOrMoon and Cloud for the glyphs. DrawWire measures rows through WireLay, which is cached by
 * width and scale, scrolls them by elapsed time and draws them twice so the list wraps. WireReset
 * clears both widgets but keeps the last headline list in _wireKeep.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    /// <summary>
    /// Bytes 4 to 8 hold the condition kind, a day flag, the forecast day count, the colour count
    /// and the width, and the header ends at byte 12. Four bytes per colour follow, then six
    /// strings, then a four-byte header and three strings for each day. With three colours, the
    /// first string's length byte sits at 12 + 3 × 4 = 24.
    /// </summary>
    void OnWeather(byte[] p)
    {
        int o = 4;
        // Reads one length byte, moving o past it before Str runs, and passes that length on. o is
        // shared by every read below, so the order of the S calls is the order of the strings in
        // the payload.
        string S() => Str(p, ref o, p[o++]);
        int days = p[o + 2], colors = p[o + 3];
        // Kind is capped at 11, the last weather glyph, and Width is held between 15 and 50
        // whatever the byte says.
        var w = new Weather { Kind = Math.Min((int)p[o], 11), Day = p[o + 1] != 0, Width = Math.Clamp((int)p[o + 4], 15, 50) };
        o += 8;
        // Each colour moves the offset by four bytes, but only the first ten are kept, and only
        // their low 24 bits.
        for (int i = 0; i < colors; i++)
        {
            if (i < 10) w.Colors[i] = U32(p, o) & 0xFFFFFF;
            o += 4;
        }
        w.Title = S();
        w.Place = S();
        w.Temp = S();
        w.Cond = S();
        w.Line1 = S();
        w.Line2 = S();
        // A day is read only while its four-byte header fits in the payload, so a short payload
        // gives fewer days than the count byte announces.
        for (int d = 0; d < days && o + 4 <= p.Length; d++)
        {
            // Bytes 2 and 3 of the day header are not read; the o += 4 below skips them.
            int kind = Math.Min((int)p[o], 11), precip = p[o + 1];
            o += 4;
            string name = S(), hi = S(), lo = S();
            // A precipitation byte equal to 255 is stored as -1.
            w.Days.Add(new WxDay(kind, precip == 255 ? -1 : precip, name, hi, lo));
        }
        _wx = w;
        Redraw();
    }

    // One glyph: the weather kinds, then a few plain symbols.
    void DrawIcon(DrawingContext dc, int icon, Color col, Rect r)
    {
        Geometry Poly(Point[] pts)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++) c.LineTo(pts[i], true, false);
            }
            g.Freeze();
            return g;
        }
        // The glyph is sized by the shorter side of r and centred in it; below 4 units nothing is
        // drawn.
        var s = Math.Min(r.Width, r.Height);
        if (s < 4) return;
        var c = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        // Maps glyph coordinates, given in units of s from the centre, onto the drawing; Z(0.5, 0)
        // lands on the right edge of a square r.
        Point Z(double x, double y) => new(c.X + x * s, c.Y + y * s);
        // Weather kinds draw their own glyphs.
        if (icon <= 11)
        {
            // Weather glyphs are always drawn in their day form here and take their colours from
            // DrawWxIcon, not from col.
            DrawWxIcon(dc, icon, true, c, s);
            return;
        }
        var b = B(col);
        // Stroke width is 11% of the glyph size, never under one unit, with round caps and joins.
        var pen = new Pen(b, Math.Max(s * 0.11, 1)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        // Icon numbers above 20 match no case and draw nothing.
        switch (icon)
        {
            case 12: // dot
                dc.DrawEllipse(b, null, c, s * 0.22, s * 0.22);
                break;
            case 13: // star
                var star = new Point[10];
                for (int i = 0; i < 10; i++)
                {
                    // Ten points 36 degrees apart, starting straight up, alternate between radius
                    // 0.48 and 0.2; the +0.04 lowers the whole star a little.
                    var a = -Math.PI / 2 + i * Math.PI / 5;
                    var rr = i % 2 == 0 ? 0.48 : 0.2;
                    star[i] = Z(Math.Cos(a) * rr, Math.Sin(a) * rr + 0.04);
                }
                dc.DrawGeometry(b, null, Poly(star));
                break;
            case 14: // heart
                // Two circles form the lobes, and a triangle hanging from their lower edges forms
                // the point.
                dc.DrawEllipse(b, null, Z(-0.18, -0.12), s * 0.22, s * 0.22);
                dc.DrawEllipse(b, null, Z(0.18, -0.12), s * 0.22, s * 0.22);
                dc.DrawGeometry(b, null, Poly([Z(-0.39, -0.04), Z(0.39, -0.04), Z(0, 0.4)]));
                break;
            case 15: // check
                dc.DrawLine(pen, Z(-0.32, 0.02), Z(-0.10, 0.26));
                dc.DrawLine(pen, Z(-0.10, 0.26), Z(0.34, -0.26));
                break;
            case 16: // cross
                dc.DrawLine(pen, Z(-0.28, -0.28), Z(0.28, 0.28));
                dc.DrawLine(pen, Z(-0.28, 0.28), Z(0.28, -0.28));
                break;
            case 17: // triangle up
                dc.DrawGeometry(b, null, Poly([Z(0, -0.36), Z(0.36, 0.26), Z(-0.36, 0.26)]));
                break;
            case 18: // triangle down
                dc.DrawGeometry(b, null, Poly([Z(0, 0.36), Z(0.36, -0.26), Z(-0.36, -0.26)]));
                break;
            case 19: // circle with clock hands
                dc.DrawEllipse(null, pen, c, s * 0.40, s * 0.40);
                dc.DrawLine(pen, c, Z(0, -0.24));
                dc.DrawLine(pen, c, Z(0.17, 0.06));
                break;
            case 20: // moon
                // The crescent does not use col; SunOrMoon gives the moon its own fixed colour.
                SunOrMoon(dc, false, c, s * 0.5, col);
                break;
        }
    }

    /// <summary>
    /// Requires _wx to be set; the Wc value indexes the ten colours stored by OnWeather.
    /// </summary>
    Color Wxcol(Wc c) => C(_wx!.Colors[(int)c]);

    // ---- drawing -------------------------------------------------------------------------

    void DrawWeather(DrawingContext dc)
    {
        // Nothing is drawn until a report has arrived and layout has given the widget a box.
        if (_wx == null || _wxBox.IsEmpty) return;
        var w = _wx;
        var box = _wxBox;
        var bg = Wxcol(Wc.Bg);
        double radius = _st.Radius * _u;
        Pen? edge = null;
        if (_st.Border > 0) { edge = new Pen(B(Wxcol(Wc.Border)), _st.Border * _u); edge.Freeze(); }
        dc.DrawRoundedRectangle(B(WithA(bg, WireA)), edge, box, radius, radius);
        // Hover lays the hover colour at alpha 40 over the background.
        if (_wxHot) dc.DrawRoundedRectangle(B(WithA(Wxcol(Wc.Hover), 40)), null, box, radius, radius);
        var title = Text(w.Title.ToUpperInvariant(), UiBold, 12, Wxcol(Wc.Title));
        double tx = box.X + MarkW * _u;
        // A 4-unit band of background, 6 units wider than the title on each side, hides the border
        // where the title sits on it.
        if (_st.Border > 0) dc.DrawRectangle(B(WithA(bg, WireA)), null, R(tx - 6 * _u, box.Y - 2 * _u, title.Width + 12 * _u, 4 * _u));
        dc.DrawText(title, new Point(tx, box.Y - title.Height / 2));
        DrawWidgetButtons(dc, box, "weather", WidgetFlags("weather"), bg, Wxcol(Wc.Border), Wxcol(Wc.Title), false);
        // Pad in from the edge and below the header, so the content stays clear of the border.
        double pad = 12 * _u;
        var field = R(box.X + pad, box.Y + pad + 2 * _u, Math.Max(box.Width - 2 * pad, 1), Math.Max(box.Height - 2 * pad - 2 * _u, 1));
        dc.PushClip(new RectangleGeometry(field));
        // The side layout needs the widget flagged wide and a field over 160 units; the conditions
        // then take the left 40%.
        bool forecastSide = Wide("weather") && field.Width > 160 * _u;
        var left = forecastSide ? R(field.X, field.Y, field.Width * 0.4, field.Height) : field;
        // Place starts 2 units above the field top; WxLine returns the y below it, or the same y
        // if Place is empty.
        double y = WxLine(dc, w.Place, Ui, WireTagSize, Wxcol(Wc.Dim), left.X, left.Y - 2 * _u, left.Width) + 2 * _u;
        var temp = Text(w.Temp, UiBold, 22, Wxcol(Wc.Text));
        // One row: condition glyph, reading, then two status lines beside it. The glyph is
        // limited to the height that is left.
        double avail = Math.Max(Math.Min(temp.Height, left.Bottom - y), 0), icon = Math.Min(avail, 32 * _u);
        // Glyphs under 8 units are skipped, and the reading then starts at the left edge.
        if (icon >= 8 * _u) DrawWxIcon(dc, w.Kind, w.Day, new Point(left.X + icon / 2, y + avail / 2), icon);
        double cx = left.X + (icon >= 8 * _u ? icon + 8 * _u : 0);
        dc.DrawText(temp, new Point(cx, y));
        cx += temp.Width + 10 * _u;
        // The two status lines are centred on the row.
        double cy = y + Math.Max(avail - 2 * Text("X", Ui, WireTagSize, Colors.White).Height - 2 * _u, 0) / 2;
        // Each status line gets at least 10 units of width, even when the reading has used up the
        // row.
        cy = WxLine(dc, w.Cond, UiBold, 12, Wxcol(Wc.Text), cx, cy, Math.Max(left.Right - cx, 10));
        WxLine(dc, w.Line1, Ui, WireTagSize, Wxcol(Wc.Dim), cx, cy, Math.Max(left.Right - cx, 10));
        y += avail + 2 * _u;
        // The last line below the row, if there is room.
        double row = Text("X", Ui, WireTagSize, Colors.White).Height;
        // The one-unit allowance lets a line that ends right at the bottom, give or take rounding,
        // still be drawn.
        if (y + row <= left.Bottom + 1) y = WxLine(dc, w.Line2, Ui, WireTagSize, Wxcol(Wc.Dim), left.X, y, left.Width);
        // Forecast: beside the current conditions when wide, below them otherwise; each day a
        // name, an icon and its temperatures.
        var fc = forecastSide ? R(left.Right + 12 * _u, field.Y, field.Right - left.Right - 12 * _u, field.Height) : R(field.X, y + 6 * _u, field.Width, field.Bottom - y - 6 * _u);
        // The forecast is dropped when it has no days, or its area is shorter than HelpH or
        // narrower than 60 units.
        if (w.Days.Count > 0 && fc.Height >= HelpH * _u && fc.Width >= 60 * _u)
        {
            // A rule at least one pixel high, in the border colour at alpha 80, separates the
            // forecast from the conditions above.
            if (!forecastSide) dc.DrawRectangle(B(WithA(Wxcol(Wc.Border), 80)), null, R(fc.X, fc.Y - 4 * _u, fc.Width, Math.Max(1, _u)));
            // As many cells of 32 units (side) or 46 (below) as fit, at least one and no more than
            // the days: 300 wide below with _u 1 gives 6 cells of 50, so a seventh day is not
            // shown.
            int n = Math.Min(w.Days.Count, Math.Max(1, (int)(fc.Width / ((forecastSide ? 32 : 46) * _u))));
            double cell = fc.Width / n;
            for (int i = 0; i < n; i++)
            {
                var d = w.Days[i];
                double cc = fc.X + cell * i + cell / 2;
                var nm = Text(d.Name, UiBold, WireTagSize, Wxcol(Wc.Dim));
                dc.DrawText(nm, new Point(cc - nm.Width / 2, fc.Y));
                // High and low do not always fit one centred line: when they do not, the high sits
                // above the low, with the icon beside the pair.
                var both = Text(d.Hi + " " + d.Lo, Ui, WireTagSize, Wxcol(Wc.Text));
                // Stacking applies when the joined text is wider than the cell less a 6-unit
                // margin.
                bool each = both.Width > cell - 6 * _u;
                var tp = each ? Text(d.Hi, UiBold, WireTagSize, Wxcol(Wc.Text)) : both;
                var tn = each ? Text(d.Lo, Ui, WireTagSize, Wxcol(Wc.Dim)) : null;
                if (each)
                {
                    double wd = Math.Max(tp.Width, tn!.Width), hg = tp.Height + tn.Height - 1 * _u;
                    // The icon beside the stack fits the width the text leaves less 7 units, the
                    // stack height and 20 units; under 8 it is dropped.
                    double swatch = Math.Min(Math.Min(cell - wd - 7 * _u, hg), 20 * _u);
                    if (swatch < 8 * _u) swatch = 0;
                    // Left edge of the icon-and-text group centred on the cell, with the 3-unit
                    // gap only when an icon is drawn.
                    double languageX = cc - (swatch + (swatch > 0 ? 3 * _u : 0) + wd) / 2;
                    double iy = fc.Y + nm.Height + 1 * _u;
                    if (swatch > 0) DrawWxIcon(dc, d.Kind, true, new Point(languageX + swatch / 2, iy + hg / 2), swatch);
                    // Centre of the text column; high and low are each centred on it, the low
                    // overlapping the high by one unit.
                    double tx2 = languageX + swatch + (swatch > 0 ? 3 * _u : 0) + wd / 2;
                    dc.DrawText(tp, new Point(tx2 - tp.Width / 2, iy));
                    dc.DrawText(tn, new Point(tx2 - tn.Width / 2, iy + tp.Height - 1 * _u));
                }
                else
                {
                    // Icon between the name and the temperatures, sized to the space left.
                    double f = Math.Min(Math.Min(cell * 0.6, fc.Height - nm.Height - tp.Height - 4 * _u), 34 * _u);
                    if (f >= 10 * _u) DrawWxIcon(dc, d.Kind, true, new Point(cc, fc.Y + nm.Height + f / 2 + 1 * _u), f);
                    dc.DrawText(tp, new Point(cc - tp.Width / 2, fc.Y + nm.Height + Math.Max(f, 0) + 2 * _u));
                }
            }
        }
        // Removes the clip pushed for the field.
        dc.Pop();
    }

    // One line trimmed with an ellipsis to the width; returns the y below it.
    double WxLine(DrawingContext dc, string s, Typeface face, double size, Color c, double x, double y, double width)
    {
        // An empty string draws nothing and takes no height.
        if (s.Length == 0) return y;
        var ft = Text(s, face, size, c);
        // The 10-unit floor keeps a usable width when the caller's space is gone; one line with
        // character ellipsis keeps the text to a single row.
        ft.MaxTextWidth = Math.Max(width, 10);
        ft.MaxLineCount = 1;
        ft.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(ft, new Point(x, y));
        return y + ft.Height;
    }

    /// <summary>Weather condition glyph for kinds 0..11; day selects sun or moon.</summary>
    void DrawWxIcon(DrawingContext dc, int kind, bool day, Point c, double s)
    {
        // Without a report the fallback RGB values are used, so glyphs can be drawn before
        // OnWeather has run.
        Color Ic(Wc x, uint def) => _wx == null ? C(def) : Wxcol(x);
        if (s < 6) return;
        var sun = Ic(Wc.Tech, 0xF2D23C);
        var rod = Ic(Wc.Retro, 0x5CA8F0);
        var drop = Ic(Wc.Bbs, 0xE8F0FF);
        var gust = Ic(Wc.Tech, 0xF2D23C);
        // Cloud shades are fixed; the lighter one is dimmed at night.
        var cloudP = day ? Color.FromRgb(220, 226, 236) : Color.FromRgb(164, 174, 192);
        var cloudD = Color.FromRgb(140, 150, 168);
        switch (kind)
        {
            case 0:
                SunOrMoon(dc, day, c, s * 0.5, sun);
                break;
            case 1:
            case 2:
                // A smaller sun or moon sits up and to the left, with a cloud over its lower
                // right; kind 2's cloud is 0.66 of s wide instead of 0.5.
                SunOrMoon(dc, day, new Point(c.X - s * 0.14, c.Y - s * 0.14), s * 0.38, sun);
                Cloud(dc, new Point(c.X + s * 0.1, c.Y + s * 0.14), s * (kind == 1 ? 0.5 : 0.66), cloudP);
                break;
            case 3: // overcast: two clouds
                Cloud(dc, new Point(c.X - s * 0.12, c.Y - s * 0.1), s * 0.55, cloudD);
                Cloud(dc, new Point(c.X + s * 0.06, c.Y + s * 0.08), s * 0.78, cloudP);
                break;
            case 4: // fog: three bands
                var fog = new Pen(B(cloudP), s * 0.08) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                fog.Freeze();
                for (int i = 0; i < 3; i++)
                {
                    // Bands sit at −0.22, 0 and +0.22 of s from the centre; the middle one is
                    // shortened by 0.06 of s at each end.
                    double y = c.Y - s * 0.22 + i * s * 0.22, w = i == 1 ? 0.06 : 0;
                    dc.DrawLine(fog, new Point(c.X - s * (0.4 - w), y), new Point(c.X + s * (0.4 - w), y));
                }
                break;
            // A cloud with a bolt, drops or flakes beneath it.
            default:
                // Every kind from 5 up falls here, as does any kind not matched above; kinds 7 and
                // 11 get the darker cloud.
                Cloud(dc, new Point(c.X, c.Y - s * 0.14), s * 0.8, kind is 11 or 7 ? cloudD : cloudP);
                // by is the line under the cloud from which the bolt or the marks hang.
                double by = c.Y + s * 0.14;
                if (kind == 11)
                {
                    var bolt = new StreamGeometry();
                    using (var g = bolt.Open())
                    {
                        // A closed six-point zigzag filled in the gust colour; kind 11 shows only
                        // the bolt.
                        g.BeginFigure(new Point(c.X + s * 0.04, by - s * 0.04), true, true);
                        g.LineTo(new Point(c.X - s * 0.12, by + s * 0.2), true, false);
                        g.LineTo(new Point(c.X + s * 0.00, by + s * 0.2), true, false);
                        g.LineTo(new Point(c.X - s * 0.08, by + s * 0.4), true, false);
                        g.LineTo(new Point(c.X + s * 0.16, by + s * 0.12), true, false);
                        g.LineTo(new Point(c.X + s * 0.03, by + s * 0.12), true, false);
                    }
                    bolt.Freeze();
                    dc.DrawGeometry(B(gust), null, bolt);
                    break;
                }
                // Kinds 9 and 10 draw dots at every position; kind 8 alternates strokes with dots,
                // the dots at odd positions.
                bool sleet = kind == 9 || kind == 10;
                // Positions spread evenly over 0.54 of s: three gives −0.27, 0 and +0.27, and four
                // gives −0.27, −0.09, +0.09 and +0.27.
                int n = kind == 5 || kind == 9 ? 3 : 4;
                var strokes = new Pen(B(rod), s * 0.065) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                strokes.Freeze();
                for (int i = 0; i < n; i++)
                {
                    double x = c.X - s * 0.27 + i * s * 0.54 / (n - 1);
                    // Dots alternate between 0.16 and 0.28 of s below by, so neighbours are
                    // staggered.
                    if (sleet || (kind == 8 && i % 2 == 1))
                        dc.DrawEllipse(B(drop), null, new Point(x, by + s * (i % 2 == 0 ? 0.16 : 0.28)), s * 0.055, s * 0.055);
                    else
                    {
                        // Strokes slant down to the left; kind 5's are short, 0.12 of s instead of
                        // 0.22.
                        double len = kind == 5 ? 0.12 : 0.22;
                        dc.DrawLine(strokes, new Point(x + s * 0.04, by + s * 0.08), new Point(x - s * 0.04, by + s * (0.08 + len)));
                    }
                }
                break;
        }
    }

    // Eight rays and a disc by day in the given sun colour, a crescent by night.
    void SunOrMoon(DrawingContext dc, bool day, Point c, double r, Color sun)
    {
        if (!day)
        {
            // A 0.7r disc minus a 0.6r disc set up and to the right leaves a crescent on the lower
            // left.
            var moon = new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(c, r * 0.7, r * 0.7), new EllipseGeometry(new Point(c.X + r * 0.38, c.Y - r * 0.28), r * 0.6, r * 0.6));
            moon.Freeze();
            dc.DrawGeometry(B(Color.FromRgb(238, 232, 200)), null, moon);
            return;
        }
        var ray = new Pen(B(sun), r * 0.14) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        ray.Freeze();
        for (int i = 0; i < 8; i++)
        {
            // Rays every 45 degrees run from 0.68r to 0.95r; the disc at 0.48r leaves a gap inside
            // them.
            double a = i * Math.PI / 4, cs = Math.Cos(a), sn = Math.Sin(a);
            dc.DrawLine(ray, new Point(c.X + cs * r * 0.68, c.Y + sn * r * 0.68), new Point(c.X + cs * r * 0.95, c.Y + sn * r * 0.95));
        }
        dc.DrawEllipse(B(sun), null, c, r * 0.48, r * 0.48);
    }

    /// <summary>
    /// Draws a cloud w wide: a rounded base a quarter of w tall with its top edge at c.Y, and three
    /// circles of different sizes bulging above it, so c is the middle of the base's top edge.
    /// </summary>
    static void Cloud(DrawingContext dc, Point c, double w, Color col)
    {
        var b = B(col);
        double h = w * 0.5;
        dc.DrawRoundedRectangle(b, null, R(c.X - w / 2, c.Y, w, h * 0.5), h * 0.25, h * 0.25);
        dc.DrawEllipse(b, null, new Point(c.X - w * 0.22, c.Y + h * 0.05), w * 0.2, w * 0.2);
        dc.DrawEllipse(b, null, new Point(c.X + w * 0.05, c.Y - h * 0.12), w * 0.27, w * 0.27);
        dc.DrawEllipse(b, null, new Point(c.X + w * 0.28, c.Y + h * 0.08), w * 0.18, w * 0.18);
    }

    /// <summary>
    /// Clears both widgets and their hover and layout state; setting _wireLaidW to −1 makes WireLay
    /// measure again when a list next arrives.
    /// </summary>
    void WireReset()
    {
        // _wireKeep survives the widget being turned off, so its decoded pictures can be reused.
        if (_wire != null) _wireKeep = _wire;
        _wire = null;
        _wx = null;
        _wxBox = Rect.Empty;
        _wxHot = false;
        _widgetBtnHot = null;
        GadgetsForMenu();
        _wireBox = _wireList = Rect.Empty;
        _wireHover = -1;
        _wireLaidW = -1;
    }

    // The headline list for the other slot.
    void OnWire(byte[] p)
    {
        // Bytes 4 to 8 hold the story count, width, speed, colour count and title length; the
        // header ends at byte 12, as in OnWeather.
        int o = 4;
        int count = p[o], width = p[o + 1], speed = p[o + 2], colors = p[o + 3], end = p[o + 4];
        o += 8;
        // Width is held between 15 and 50, and speed between 0 and 80, which DrawWire uses as
        // units per second.
        var w = new Wire { Width = Math.Clamp(width, 15, 50), Speed = Math.Clamp(speed, 0, 80) };
        for (int i = 0; i < colors; i++)
        {
            if (i < 10) w.Colors[i] = U32(p, o) & 0xFFFFFF;
            o += 4;
        }
        // Unlike the weather strings, the title's length comes from the header, not from a byte
        // before it.
        w.Title = Str(p, ref o, end);
        // Stories are read while an eight-byte header still fits, so a short payload gives fewer
        // than count.
        for (int i = 0; i < count && o + 8 <= p.Length; i++)
        {
            // Header: section capped at 3, a flags byte whose bit 0 is HasPicture, source and
            // title lengths, and bytes 4 to 7 as the publish time that WireAgo reads in Unix
            // seconds.
            var s = new WireStory { Section = Math.Min((int)p[o], 3), HasPicture = (p[o + 1] & 1) != 0, Published = U32(p, o + 4) };
            int source = p[o + 2], title = p[o + 3];
            o += 8;
            s.Source = Str(p, ref o, source);
            s.Title = Str(p, ref o, title);
            w.Stories.Add(s);
        }
        // A rebuild that still leads with the same story keeps its pictures and its scroll.
        var prior = _wire ?? _wireKeep;
        // Pictures are matched by position: story i inherits the old picture only when the old
        // story i has the same title, so one story inserted at the top can lose the pictures below
        // it.
        if (prior != null)
            for (int i = 0; i < Math.Min(prior.Stories.Count, w.Stories.Count); i++)
                if (prior.Stories[i].Title == w.Stories[i].Title)
                    w.Stories[i].Picture = prior.Stories[i].Picture;
        bool same = prior != null && prior.Stories.Count > 0 && w.Stories.Count > 0 && prior.Stories[0].Title == w.Stories[0].Title;
        // A list with no stories is stored as null, which DrawWire skips.
        _wire = w.Stories.Count > 0 ? w : null;
        if (!same) _wireOff = 0;      // a new first story returns to the top
        _wireLaidW = -1;              // height cache is stale either way
        Redraw();
    }

    // The picture for one story, by its index.
    void OnWirePic(byte[] p, string? path)
    {
        // The story index is a 16-bit value at byte 4.
        int i = U16(p, 4);
        // The index refers to the current list, so a picture arriving after a rebuild goes to
        // whichever story now holds that position.
        if (_wire == null || i >= _wire.Stories.Count || path == null) return;
        // If loading fails, the story keeps the picture it had and no redraw is asked for.
        try
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) return;
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, decoding at 256 pixels wide limits
            // memory, and Freeze lets rendering share the bitmap.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 256;
            img.UriSource = new Uri(full);
            img.EndInit();
            img.Freeze();
            _wire.Stories[i].Picture = img;
            Redraw();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Recomputes the list rectangle after WidgetLayout; an empty _wireBox leaves _wireList empty,
    /// and hr is returned unchanged either way.
    /// </summary>
    Rect WireLayout(Rect hr)
    {
        _wireList = Rect.Empty;
        WidgetLayout(hr);
        if (_wireBox.IsEmpty) return hr;
        double pad = 12 * _u;
        // Same inset as the weather field: 12 units in, 2 more below the header, never under one
        // unit across.
        _wireList = R(_wireBox.X + pad, _wireBox.Y + pad + 2 * _u, Math.Max(_wireBox.Width - 2 * pad, 1), Math.Max(_wireBox.Height - 2 * pad - 2 * _u, 1));
        return hr;
    }

    /// <summary>
    /// Sections 1 to 3 have their own label; 0 and any other value read as TECH.
    /// </summary>
    static string WireSection(int s) => s switch { 1 => "RETRO", 2 => "BBS SCENE", 3 => "ON THIS DAY", _ => "TECH" };

    static string WireAgo(uint t)
    {
        // Times in the future count as zero seconds old.
        double d = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t);
        // Under an hour gives minutes, at least 1; under a day, whole hours; otherwise whole days.
        // 20 s gives "1m ago", 5400 s "1h ago", 90 000 s "1d ago".
        return d < 3600 ? $"{Math.Max(1, (int)(d / 60))}m ago" : d < 86400 ? $"{(int)(d / 3600)}h ago" : $"{(int)(d / 86400)}d ago";
    }

    // 0.8 alpha: see DrawWire.
    byte WireA => (byte)(Alpha * 0.8);
    /// <summary>
    /// Requires _wire to be set; indexes the ten colours stored by OnWire.
    /// </summary>
    Color Wcol(Wc c) => C(_wire!.Colors[(int)c]);

    // ---- drawing -------------------------------------------------------------------------

    Typeface WireHeadFace => UiBold;

    /// <summary>
    /// No thumbnail column under 200 units; otherwise 36% of the list width up to 96 units, so 240
    /// wide gives 86.4 and 300 gives 96.
    /// </summary>
    double WireThumbW => _wireList.Width < 200 * _u ? 0 : Math.Min(96 * _u, _wireList.Width * 0.36);

    // Heights of every story at the current width with headlines of up to 3 lines, and the loop
    // pitch that follows.
    void WireLay()
    {
        // Laid out again when the list's width or the scale changes.
        if (_wire == null || (_wireLaidW == _wireList.Width && _wireLaidU == _u)) return;
        // Recording width and scale first makes later calls return at once until one of them
        // changes.
        _wireLaidW = _wireList.Width;
        _wireLaidU = _u;
        double thumb = WireThumbW, body = _wireList.Width - (thumb > 0 ? thumb + WireRowGap * _u : 0);
        double y = 0;
        foreach (var s in _wire.Stories)
        {
            // The colour does not change the measured size.
            var head = WireHeadline(s, body, Colors.White);
            // A row is as tall as a 16:9 thumbnail or as a tag line plus 3 units plus the
            // headline, whichever is more; a 96-unit thumbnail gives 54.
            double h = Math.Max(thumb * 9 / 16, Text("X", UiBold, WireTagSize, Colors.White).Height + 3 * _u + head.Height);
            // Each top is rounded, while the running total keeps its fractions so rounding does
            // not add up.
            s.Y = Math.Round(y);
            s.H = h;
            y += h + WireRowGap * _u;
        }
        // The pitch counts every row gap, one after the last story included, plus Gap between the
        // end of the list and its repeat.
        _wireLoop = y + Gap * _u;
    }

    // Up to 3 lines, trimmed at a word with an ellipsis, in the given colour.
    FormattedText WireHeadline(WireStory s, double width, Color c)
    {
        var head = Text(s.Title, WireHeadFace, WireHeadSize, c);
        // At least 20 units wide, so a very narrow list still lays out.
        head.MaxTextWidth = Math.Max(width, 20);
        head.MaxLineCount = 3;
        head.Trimming = TextTrimming.WordEllipsis;
        return head;
    }

    void DrawWire(DrawingContext dc)
    {
        if (_wire == null || _wireBox.IsEmpty) return;
        var box = _wireBox;
        double radius = _st.Radius * _u;
        Pen? edge = null;
        if (_st.Border > 0) { edge = new Pen(B(Wcol(Wc.Border)), _st.Border * _u); edge.Freeze(); }
        byte wireA = WireA;
        var bg = Wcol(Wc.Bg);
        dc.DrawRoundedRectangle(B(WithA(bg, wireA)), edge, box, radius, radius);
        var title = Text(_wire.Title.ToUpperInvariant(), UiBold, 12, Wcol(Wc.Title));
        double tx = box.X + MarkW * _u;
        // Mask the border behind the title.
        if (_st.Border > 0) dc.DrawRectangle(B(WithA(bg, wireA)), null, R(tx - 6 * _u, box.Y - 2 * _u, title.Width + 12 * _u, 4 * _u));
        dc.DrawText(title, new Point(tx, box.Y - title.Height / 2));
        DrawWidgetButtons(dc, box, "news", WidgetFlags("news"), bg, Wcol(Wc.Border), Wcol(Wc.Title), false);

        WireLay();
        var now = DateTime.UtcNow;
        // Frame-rate independent: the scroll moves by real elapsed seconds, so it reads the same
        // at any refresh rate.
        double step = Math.Min((now - _wireTick).TotalSeconds, 0.25);   // a long pause does not jump the scroll
        // _wireTick is updated on every frame, scrolling or not, so an idle stretch is not counted
        // as motion later.
        _wireTick = now;
        // The loop only runs when the stories do not fit; a list that fits holds still.
        bool looping = _wireLoop - Gap * _u > _wireList.Height;
        if (!looping) _wireOff = 0;
        // Held while the pointer is over a story or the box, and until _wireHeld has passed.
        else if (_wireHover < 0 && !_wireBox.Contains(_mouse) && now > _wireHeld) _wireOff += _wire.Speed * _u * step;
        // Wraps into the range from 0 to the pitch, negatives included: with a pitch of 500, −20
        // gives 480 and 520 gives 20.
        if (looping) _wireOff = (_wireOff % _wireLoop + _wireLoop) % _wireLoop;

        dc.PushClip(new RectangleGeometry(_wireList));
        double thumb = WireThumbW, body = _wireList.Width - (thumb > 0 ? thumb + WireRowGap * _u : 0);
        // When looping, a second copy is drawn one pitch below; the offset stays under one pitch
        // and the list is shorter than the stories, so the two copies cover it.
        int passes = looping ? 2 : 1;
        for (int pass = 0; pass < passes; pass++)
        {
            // The base is snapped to a whole device pixel once and every story is placed at its
            // exact offset from it, so the list moves as one.
            double dpi = _dpi;
            double baseY = Math.Round((_wireList.Y - _wireOff + pass * _wireLoop) * dpi) / dpi;
            for (int i = 0; i < _wire.Stories.Count; i++)
            {
                var s = _wire.Stories[i];
                double y = baseY + s.Y;
                // Rows wholly above or below the list are skipped; the clip trims the ones cut by
                // an edge.
                if (y > _wireList.Bottom || y + s.H < _wireList.Y) continue;
                DrawWireStory(dc, i, s, _wireList.X, y, thumb, body);
            }
            if (looping)
            {
                // Rule between one loop and the next.
                double ry = baseY + _wireLoop - 9 * _u;
                dc.DrawRectangle(B(WithA(Wcol(Wc.Border), 0x5A)), null, R(_wireList.X, ry, _wireList.Width, Math.Max(1, _u)));
            }
        }
        dc.Pop();
        // Soft ends: the list's own background colour fading out toward each edge.
        double fade = 16 * _u;
        // At 90 degrees the gradient runs top to bottom, so the top band goes from the background
        // at WireA to transparent and the bottom band the reverse.
        var top = new LinearGradientBrush(WithA(bg, wireA), WithA(bg, 0), 90);
        top.Freeze();
        var bottom = new LinearGradientBrush(WithA(bg, 0), WithA(bg, wireA), 90);
        bottom.Freeze();
        dc.DrawRectangle(top, null, R(_wireList.X, _wireList.Y, _wireList.Width, fade));
        dc.DrawRectangle(bottom, null, R(_wireList.X, _wireList.Bottom - fade, _wireList.Width, fade));
    }
}
