using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TERMinator.Linux.Controls;

/// <summary>
/// The headline wire beside the menu, and the weather glyphs.
/// </summary>
public sealed partial class RainwireMenu : Panel
{
    #region the wire in

    void WireReset()
    {
        // _wireKeep survives the widget being turned off, so its decoded pictures can be reused.
        if (_wire != null) _wireKeep = _wire;
        _wire = null;
        _wx = null;
        _wxBox = default;
        _wxHot = false;
        _widgetBtnHot = null;
        GadgetsForMenu();
        _wireBox = _wireList = default;
        _wireHover = -1;
        // -1 never equals a real width, so the next WireLay always lays out again.
        _wireLaidW = -1;
    }

    // The headline list for the other slot.
    void OnWire(byte[] p)
    {
        int o = 4;
        int count = p[o], width = p[o + 1], speed = p[o + 2], colors = p[o + 3], end = p[o + 4];
        o += 8;
        var w = new Wire { Width = Math.Clamp(width, 15, 50), Speed = Math.Clamp(speed, 0, 80) };
        for (int i = 0; i < colors; i++)
        {
            if (i < 10) w.Colors[i] = U32(p, o) & 0xFFFFFF;
            o += 4;
        }
        w.Title = Str(p, ref o, end);
        for (int i = 0; i < count && o + 8 <= p.Length; i++)
        {
            // Each story has an 8-byte fixed part: section (capped at 3), a flags byte whose bit 0
            // marks a picture, the two string lengths, and a 32-bit publish time at +4.
            var s = new WireStory { Section = Math.Min((int)p[o], 3), HasPicture = (p[o + 1] & 1) != 0, Published = U32(p, o + 4) };
            int source = p[o + 2], title = p[o + 3];
            o += 8;
            s.Source = Str(p, ref o, source);
            s.Title = Str(p, ref o, title);
            w.Stories.Add(s);
        }
        // A rebuild that still leads with the same story keeps its pictures and its scroll.
        var prior = _wire ?? _wireKeep;
        if (prior != null)
            for (int i = 0; i < Math.Min(prior.Stories.Count, w.Stories.Count); i++)
                if (prior.Stories[i].Title == w.Stories[i].Title)
                    w.Stories[i].Picture = prior.Stories[i].Picture;
        bool same = prior != null && prior.Stories.Count > 0 && w.Stories.Count > 0 && prior.Stories[0].Title == w.Stories[0].Title;
        // An empty list clears the slot instead of drawing an empty box.
        _wire = w.Stories.Count > 0 ? w : null;
        if (!same) _wireOff = 0;      // a new first story returns to the top
        _wireLaidW = -1;              // row heights depend on the titles
        Redraw();
    }

    // The picture for one story, by its index.
    void OnWirePic(byte[] p, string? path)
    {
        // The story index is a 16-bit value at offset 4; a picture for a list that has since
        // shrunk or been cleared is dropped.
        int i = U16(p, 4);
        if (_wire == null || i >= _wire.Stories.Count || path == null) return;
        try
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) return;
            // Decoding at 256 pixels wide limits memory per thumbnail; the height keeps the aspect
            // ratio.
            using var fs = File.OpenRead(full);
            _wire.Stories[i].Picture = Bitmap.DecodeToWidth(fs, 256);
            Redraw();
        }
        catch (Exception) { }
    }

    #endregion

    #region layout and input

    Rect WireLayout(Rect hr)
    {
        _wireList = default;
        WidgetLayout(hr);
        if (IsEmpty(_wireBox)) return hr;
        double pad = 12 * _u;
        _wireList = R(_wireBox.X + pad, _wireBox.Y + pad + 2 * _u, Math.Max(_wireBox.Width - 2 * pad, 1), Math.Max(_wireBox.Height - 2 * pad - 2 * _u, 1));
        return hr;
    }

    int WireAt(Point p)
    {
        if (_wire == null || IsEmpty(_wireList) || !_wireList.Contains(p)) return -1;
        bool loop = _wireLoop - Gap * _u > _wireList.Height;
        double off = p.Y - _wireList.Y + _wireOff;
        if (loop) off %= _wireLoop;
        for (int i = 0; i < _wire.Stories.Count; i++)
        {
            var s = _wire.Stories[i];
            if (off >= s.Y - 4 * _u && off < s.Y + s.H + 4 * _u) return i;
        }
        return -1;
    }

    bool WireMove(Point p)
    {
        if (WidgetMove(p)) return true;
        if (IsEmpty(_wireBox) || !_wireBox.Contains(p))
        {
            if (_wireHover >= 0) { _wireHover = -1; _surface.Cursor = Cursor.Default; Redraw(); }
            return false;
        }
        int i = WireAt(p);
        if (i != _wireHover) { _wireHover = i; _surface.Cursor = i >= 0 ? HandCursor : Cursor.Default; Redraw(); }
        return true;
    }

    bool WireClick(Point p)
    {
        if (WidgetClick(p)) return true;
        if (IsEmpty(_wireBox) || !_wireBox.Contains(p)) return false;
        int i = WireAt(p);
        if (i >= 0 && !_waiting && _complete) { _waiting = true; Reply($"Wire;i={i}"); Redraw(); }
        return true;
    }

    // The wheel scrolls whichever block shows under the cursor: forecast, news, or a whole gadget.
    bool WireWheel(double notches)
    {
        if (!IsEmpty(_wxBox) && _wxBox.Contains(_mouse)) return true; // the forecast holds still
        if (GadgetWheel(notches)) return true;
        if (IsEmpty(_wireBox) || !_wireBox.Contains(_mouse)) return false;
        _wireOff -= notches * 48 * _u;
        _wireHeld = DateTime.UtcNow.AddSeconds(4); // the wheel keeps the finger too
        _wireHover = WireAt(_mouse);
        Redraw();
        return true;
    }

    #endregion

    #region drawing

    static string WireSection(int s) => s switch { 1 => "RETRO", 2 => "BBS SCENE", 3 => "ON THIS DAY", _ => "TECH" };

    static string WireAgo(uint t)
    {
        // Clamped at zero so a publish time ahead of the clock reads as "1m ago", e.g. 30 s gives
        // 1m, 7200 s gives 2h, 90000 s gives 1d.
        double d = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t);
        return d < 3600 ? $"{Math.Max(1, (int)(d / 60))}m ago" : d < 86400 ? $"{(int)(d / 3600)}h ago" : $"{(int)(d / 86400)}d ago";
    }

    // 0.8 of the panel's own alpha.
    byte WireA => (byte)(BoxA * 0.8);
    Color Wcol(Wc c) => C(_wire!.Colors[(int)c]);

    Color SectionColor(int s) => Wcol(s switch { 1 => Wc.Retro, 2 => Wc.Bbs, 3 => Wc.Today, _ => Wc.Tech });

    /// <summary>
    /// No thumbnails below 200 units of list width; otherwise at most 96 units or 36 % of the
    /// width, e.g. 250 wide gives 90.
    /// </summary>
    double WireThumbW => _wireList.Width < 200 * _u ? 0 : Math.Min(96 * _u, _wireList.Width * 0.36);

    // Scale-to-fill: centered, overflow cropped.
    static Rect Cover(Rect box, double w, double h)
    {
        if (w <= 0 || h <= 0) return box;
        double s = Math.Max(box.Width / w, box.Height / h);
        return R(box.X + (box.Width - w * s) / 2, box.Y + (box.Height - h * s) / 2, w * s, h * s);
    }

    // Heights of every story at the current width with headlines of up to 3 lines, and the loop
    // pitch that follows.
    void WireLay()
    {
        if (_wire == null || (_wireLaidW == _wireList.Width && _wireLaidU == _u)) return;
        _wireLaidW = _wireList.Width;
        _wireLaidU = _u;
        double thumb = WireThumbW, body = _wireList.Width - (thumb > 0 ? thumb + 10 * _u : 0);
        double y = 0;
        foreach (var s in _wire.Stories)
        {
            var head = WireHeadline(s, body, Colors.White);
            // A row is as tall as a 16:9 thumbnail or the tag line plus headline, whichever is
            // taller.
            double h = Math.Max(thumb * 9 / 16, Text("X", UiBold, WireTagSize, Colors.White).Height + 3 * _u + head.Height);
            s.Y = Math.Round(y);
            s.H = h;
            y += h + WireRowGap * _u;
        }
        // The loop pitch adds Gap after the last row, which leaves room for the rule drawn 9 units
        // above the next loop's start.
        _wireLoop = y + Gap * _u;
    }

    // Up to 3 lines, trimmed at a word with an ellipsis, in the given colour.
    FormattedText WireHeadline(WireStory s, double width, Color c)
    {
        var head = Text(s.Title, UiBold, WireHeadSize, c);
        head.MaxTextWidth = Math.Max(width, 20);
        head.MaxLineCount = 3;
        head.Trimming = TextTrimming.WordEllipsis;
        return head;
    }

    void DrawWire(DrawingContext dc)
    {
        if (_wire == null || IsEmpty(_wireBox)) return;
        var box = _wireBox;
        double radius = _st.Radius * _u;
        var edge = _st.Border > 0 ? new Pen(B(Wcol(Wc.Border)), _st.Border * _u) : null;
        byte wireA = WireA;
        var bg = Wcol(Wc.Bg);
        dc.DrawRectangle(B(WithA(bg, wireA)), edge, box, radius, radius);
        var title = Text(_wire.Title.ToUpperInvariant(), UiBold, 12, Wcol(Wc.Title));
        double tx = box.X + 14 * _u;
        // Mask the border behind the title.
        if (_st.Border > 0) dc.DrawRectangle(B(WithA(bg, wireA)), null, R(tx - 6 * _u, box.Y - 2 * _u, title.Width + 12 * _u, 4 * _u));
        dc.DrawText(title, new Point(tx, box.Y - title.Height / 2));
        DrawWidgetButtons(dc, box, "news", WidgetFlags("news"), bg, Wcol(Wc.Border), Wcol(Wc.Title), false);

        WireLay();
        var now = DateTime.UtcNow;
        // The scroll moves by real elapsed seconds, so it reads the same at any refresh rate; a
        // long pause does not jump it.
        double step = Math.Min((now - _wireTick).TotalSeconds, 0.25);
        _wireTick = now;
        // The loop only runs when the stories do not fit; a list that fits holds still.
        bool looping = _wireLoop - Gap * _u > _wireList.Height;
        if (!looping) _wireOff = 0;
        // Held while the pointer is over a story or the box, and until _wireHeld has passed.
        else if (_wireHover < 0 && !_wireBox.Contains(_mouse) && now > _wireHeld) _wireOff += _wire.Speed * _u * step;
        // Wraps the offset into 0..loop; the double modulo also keeps a negative offset positive.
        if (looping) _wireOff = (_wireOff % _wireLoop + _wireLoop) % _wireLoop;

        using (dc.PushClip(_wireList))
        {
            double thumb = WireThumbW, body = _wireList.Width - (thumb > 0 ? thumb + 10 * _u : 0);
            // With looping, a second copy is drawn one pitch below, so the top of the list follows
            // its bottom without a blank gap as the offset wraps.
            int passes = looping ? 2 : 1;
            for (int pass = 0; pass < passes; pass++)
            {
                // The base is snapped to a whole device pixel once and every story is placed at its
                // exact offset from it, so the list moves as one.
                double dpi = SceneDpi;
                double baseY = Math.Round((_wireList.Y - _wireOff + pass * _wireLoop) * dpi) / dpi;
                for (int i = 0; i < _wire.Stories.Count; i++)
                {
                    var s = _wire.Stories[i];
                    double y = baseY + s.Y;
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
        }
        // Soft ends: the list's own background colour fading out toward each edge.
        double fade = 16 * _u;
        dc.DrawRectangle(VFade(bg, wireA, 0), null, R(_wireList.X, _wireList.Y, _wireList.Width, fade));
        dc.DrawRectangle(VFade(bg, 0, wireA), null, R(_wireList.X, _wireList.Bottom - fade, _wireList.Width, fade));
    }

    void DrawWireStory(DrawingContext dc, int i, WireStory s, double x, double y, double tw, double textW)
    {
        // A highlight shows where it will land before anyone clicks.
        if (i == _wireHover)
        {
            Color h = Wcol(Wc.Hover);
            dc.DrawRectangle(B(Color.FromArgb(70, h.R, h.G, h.B)), null,
                R(x - 5 * _u, y - 4 * _u, _wireList.Width + 10 * _u, s.H + 8 * _u), 4 * _u, 4 * _u);
        }
        // The thumbnail: the story's picture, or the seed-derived grid.
        if (tw > 0)
        {
            Rect tr = R(x, y, tw, tw * 9 / 16);
            using (dc.PushClip(new RoundedRect(tr, 3 * _u)))
            {
                if (s.Picture != null) dc.DrawImage(s.Picture, Cover(tr, s.Picture.PixelSize.Width, s.Picture.PixelSize.Height));
                else Mosaic(dc, tr, i, SectionColor(s.Section), s.HasPicture);
            }
            x += tw + 10 * _u;
        }
        var tag = Text(WireSection(s.Section), UiBold, WireTagSize, SectionColor(s.Section));
        dc.DrawText(tag, new Point(x, y));
        var src = Text("  " + (s.Source.Length > 0 ? s.Source + " · " : "") + WireAgo(s.Published),
            Ui, WireTagSize, Wcol(Wc.Dim));
        // The age never clips the headline out of the width the tags were wrapped to.
        src.MaxTextWidth = Math.Max(textW - tag.Width, 10);
        src.MaxLineCount = 1; src.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(src, new Point(x + tag.Width, y));
        var head = WireHeadline(s, textW, i == _wireHover ? Colors.White : Wcol(Wc.Text));
        dc.DrawText(head, new Point(x, y + tag.Height + 3 * _u));
    }

    // The guide image without a picture: squares in the section's own color on a dark field.
    void Mosaic(DrawingContext dc, Rect r, int seed, Color col, bool dim)
    {
        dc.DrawRectangle(B(Color.FromRgb(12, 14, 22)), null, r);
        var b = B(WithA(col, (byte)(dim ? 70 : 150)));
        uint s = (uint)(seed * -1640531535 + 12345);
        const int cols = 12, rows = 9;
        double cw = r.Width / cols, ch = r.Height / rows, pad = Math.Max(cw * 0.08, 0.5);
        for (int ri = 0; ri < rows; ri++)
            for (int ci = 0; ci < cols; ci++)
            {
                s = s * 1103515245 + 12345;
                // A cell's weight grows toward the bottom and toward the middle columns.
                double p = ri / (double)rows + 0.35 * (1 - Math.Abs(ci - (cols - 1) / 2.0) / (cols / 2.0));
                if ((s >> 16) % 100 / 100.0 < p - 0.35)
                    dc.DrawRectangle(b, null, R(r.X + ci * cw + pad / 2, r.Y + ri * ch + pad / 2, cw - pad, ch - pad));
            }
    }

    #endregion

    #region weather glyphs

    /// <summary>Weather condition glyph for kinds 0..11; day selects sun or moon.</summary>
    void DrawWxIcon(DrawingContext dc, int kind, bool day, Point c, double s)
    {
        // Without weather data, such as when DrawIcon is used on its own, the built-in defaults
        // are used.
        Color IconColor(Wc x, uint def) => _wx == null ? C(def) : Xw(x);
        // Below 6 pixels the glyph is skipped.
        if (s < 6) return;
        var sun = IconColor(Wc.Tech, 0xF2D23C);
        var streakColor = IconColor(Wc.Retro, 0x5CA8F0);
        var drop = IconColor(Wc.Bbs, 0xE8F0FF);
        var boltColor = IconColor(Wc.Tech, 0xF2D23C);
        var cloudP = day ? Color.FromRgb(220, 226, 236) : Color.FromRgb(164, 174, 192);
        var cloudD = Color.FromRgb(140, 150, 168);
        switch (kind)
        {
            case 0:
                SunOrMoon(dc, day, c, s * 0.5, sun);
                break;
            case 1:
            case 2:
                SunOrMoon(dc, day, new Point(c.X - s * 0.14, c.Y - s * 0.14), s * 0.38, sun);
                // Kind 1 has the smaller cloud and kind 2 the larger over the same sun or moon.
                Cloud(dc, new Point(c.X + s * 0.1, c.Y + s * 0.14), s * (kind == 1 ? 0.5 : 0.66), cloudP);
                break;
            case 3: // overcast: two clouds
                Cloud(dc, new Point(c.X - s * 0.12, c.Y - s * 0.1), s * 0.55, cloudD);
                Cloud(dc, new Point(c.X + s * 0.06, c.Y + s * 0.08), s * 0.78, cloudP);
                break;
            case 4: // fog: three bands
                var fog = new Pen(B(cloudP), s * 0.08) { LineCap = PenLineCap.Round };
                for (int i = 0; i < 3; i++)
                {
                    double y = c.Y - s * 0.22 + i * s * 0.22, w = i == 1 ? 0.06 : 0;
                    dc.DrawLine(fog, new Point(c.X - s * (0.4 - w), y), new Point(c.X + s * (0.4 - w), y));
                }
                break;
            // A cloud with a bolt, drops or flakes beneath it.
            default:
                // Kinds 7 and 11 use the darker cloud.
                Cloud(dc, new Point(c.X, c.Y - s * 0.14), s * 0.8, kind is 11 or 7 ? cloudD : cloudP);
                double by = c.Y + s * 0.14;
                if (kind == 11)
                {
                    var bolt = new StreamGeometry();
                    using (var g = bolt.Open())
                    {
                        g.BeginFigure(new Point(c.X + s * 0.04, by - s * 0.04), true);
                        g.LineTo(new Point(c.X - s * 0.12, by + s * 0.2));
                        g.LineTo(new Point(c.X + s * 0.00, by + s * 0.2));
                        g.LineTo(new Point(c.X - s * 0.08, by + s * 0.4));
                        g.LineTo(new Point(c.X + s * 0.16, by + s * 0.12));
                        g.LineTo(new Point(c.X + s * 0.03, by + s * 0.12));
                        g.EndFigure(true);
                    }
                    dc.DrawGeometry(B(boltColor), null, bolt);
                    // The bolt replaces the drops, so kind 11 leaves here.
                    break;
                }
                bool sleet = kind == 9 || kind == 10;
                // Kinds 5 and 9 have three marks, the rest four; with n at least 3 the spacing
                // divisor is never zero.
                int n = kind == 5 || kind == 9 ? 3 : 4;
                var strokes = new Pen(B(streakColor), s * 0.065) { LineCap = PenLineCap.Round };
                for (int i = 0; i < n; i++)
                {
                    double x = c.X - s * 0.27 + i * s * 0.54 / (n - 1);
                    // Kinds 9 and 10 draw every mark as a dot and kind 8 every second one; the
                    // rest are slanted strokes, shorter for kind 5.
                    if (sleet || (kind == 8 && i % 2 == 1))
                        dc.DrawEllipse(B(drop), null, new Point(x, by + s * (i % 2 == 0 ? 0.16 : 0.28)), s * 0.055, s * 0.055);
                    else
                    {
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
            // The crescent is a disc with a smaller offset disc cut out toward the upper right.
            var moon = new CombinedGeometry(GeometryCombineMode.Exclude,
                new EllipseGeometry(new Rect(c.X - r * 0.7, c.Y - r * 0.7, r * 1.4, r * 1.4)),
                new EllipseGeometry(new Rect(c.X + r * 0.38 - r * 0.6, c.Y - r * 0.28 - r * 0.6, r * 1.2, r * 1.2)));
            dc.DrawGeometry(B(Color.FromRgb(238, 232, 200)), null, moon);
            return;
        }
        var ray = new Pen(B(sun), r * 0.14) { LineCap = PenLineCap.Round };
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4, cs = Math.Cos(a), sn = Math.Sin(a);
            // Rays run from 0.68 to 0.95 of the radius, outside the 0.48 disc, so they never touch
            // it.
            dc.DrawLine(ray, new Point(c.X + cs * r * 0.68, c.Y + sn * r * 0.68), new Point(c.X + cs * r * 0.95, c.Y + sn * r * 0.95));
        }
        dc.DrawEllipse(B(sun), null, c, r * 0.48, r * 0.48);
    }

    static void Cloud(DrawingContext dc, Point c, double w, Color col)
    {
        var b = B(col);
        double h = w * 0.5;
        // The flat base is a rounded bar at the cloud's centre line; three circles of different
        // sizes form the top.
        dc.DrawRectangle(b, null, R(c.X - w / 2, c.Y, w, h * 0.5), h * 0.25, h * 0.25);
        dc.DrawEllipse(b, null, new Point(c.X - w * 0.22, c.Y + h * 0.05), w * 0.2, w * 0.2);
        dc.DrawEllipse(b, null, new Point(c.X + w * 0.05, c.Y - h * 0.12), w * 0.27, w * 0.27);
        dc.DrawEllipse(b, null, new Point(c.X + w * 0.28, c.Y + h * 0.08), w * 0.18, w * 0.18);
    }

    #endregion
}
