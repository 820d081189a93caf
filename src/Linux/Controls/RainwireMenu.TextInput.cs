/*
 * Draws several kinds of scene blocks and handles keyboard and text input for input fields. The
 * block kinds are virtual lists, dividers, chips, a scrollable image viewer and text inputs.
 * DrawInput lays out a field's inline chips, optional length counter, placeholder, colour-coded
 * text, wrapped lines and blinking caret. It stores the wrapped lines (VLines), text origin and
 * line height on the block, and InputKey later reads VLines to decide whether Up/Down moves
 * between lines or recalls history. InputKey tries handlers in a fixed order: configured key
 * bindings, an open completion menu, Tab completion, then history. InputText enforces a byte cap,
 * inserts the text and may trigger completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    /// <summary>
    /// Clips drawing to the overlap of the clip and the list interior, and draws only rows whose
    /// Pass equals the scene's current pass. Selected rows get a SelBg fill at alpha 120. Hovered
    /// rows (only when U(125) is positive) and the cursor row of a focused list get a ButtonHot
    /// fill at alpha 60.
    /// </summary>
    void DrawVList(DrawingContext dc, SceneTree s, SBlock v, Rect clip)
    {
        var vc = Isect(clip, v.Inner);
        if (!IsEmpty(vc) && v.Rows is not null)
        {
            using (dc.PushClip(vc))
            {
                for (var i = 0; i < v.Rows.Count; i++)
                {
                    var row = v.Rows[i];
                    if (row is null || row.Pass != s.Pass) continue;
                    var on = v.Sel.Contains(i);
                    var hot = v.U(125, 0) > 0 && IsHover(row);
                    if ((on || hot || (i == v.SelCur && Focused(s, v))))
                    {
                        var fill = on ? WithA(Scol(Sc.SelBg), 120) : WithA(Scol(Sc.ButtonHot), 60);
                        dc.DrawRectangle(B(fill), null, row.Box, 6 * _u, 6 * _u);
                    }
                    if (row.Flag(130)) DrawDivider(dc, row);
                    else DrawBlock(dc, s, row, vc);
                }
                // Slots that have a RowY entry but no row object get a dim placeholder bar at 60%
                // width, unless they fall outside the clip. For example, with Inner.Y=100,
                // Scroll=40 and RowY[3]=200, the bar is drawn at ry=260.
                for (var i = 0; i < v.RowY.Count && i < VTotal(v); i++)
                {
                    if (i < v.Rows.Count && v.Rows[i] is not null) continue;
                    var ry = v.Inner.Y - v.Scroll + v.RowY[i];
                    if (ry + v.RowH[i] < vc.Y || ry > vc.Bottom) continue;
                    dc.DrawRectangle(B(WithA(Scol(Sc.Dim), 30)), null,
                        R(v.Inner.X + 4 * _u, ry + 4 * _u, v.Inner.Width * 0.6, Math.Max(v.RowH[i] - 8 * _u, 2)),
                        4 * _u, 4 * _u);
                }
            }
        }
        // The scrollbar is drawn outside the clip and even when the interior is empty.
        SScrollbar(dc, v.Inner, v.Scroll, v.ScrollMax, false, s, v);
        // When NewCount is positive, a pill is drawn near the bottom edge. Its label is S(122)
        // with "%d" replaced by the count, or a built-in label if S(122) is empty.
        if (v.NewCount > 0)
        {
            var label = v.S(122);
            label = label.Length > 0 ? label.Replace("%d", v.NewCount.ToString()) : $"{v.NewCount} new ↓";
            var fm = Text(label, UiBold, SmallSize, Scol(Sc.ButtonFg));
            var pw = fm.Width + 1.4 * SU;
            var ph = 1.5 * SU;
            var pill = R(v.Inner.X + (v.Inner.Width - pw) / 2, v.Inner.Bottom - ph - 0.6 * SU, pw, ph);
            dc.DrawRectangle(B(Scol(Sc.Accent)), null, pill, ph / 2, ph / 2);
            dc.DrawText(Text(label, UiBold, SmallSize, Colors.Black), new Point(pill.X + 0.7 * SU, MidY(fm, UiBold, SmallSize, pill.Y, pill.Height)));
            // Clearing Hits first leaves the pill, with id -2, as the only hit region recorded
            // here.
            v.Hits.Clear();
            v.Hits.Add((pill, -2));
        }
    }

    /// <summary>
    /// Without a label, draws a single line across the vertical middle at alpha 160. With a label,
    /// it leaves a centred gap of text width plus 1.2 SU and draws line segments on both sides.
    /// Math.Max keeps segment widths non-negative when the label is wider than the box.
    /// </summary>
    void DrawDivider(DrawingContext dc, SBlock row)
    {
        var box = row.Box;
        var label = row.S(65);
        var c = Ucol(row, 11) ?? Scol(Sc.Accent);
        var mid = box.Y + box.Height / 2;
        var th = Math.Max(1 * _u, 1);
        if (label.Length == 0)
        {
            dc.DrawRectangle(B(WithA(c, 160)), null, R(box.X, mid, box.Width, th));
            return;
        }
        var fm = Text(label, UiBold, SmallSize, c);
        var lw = fm.Width + 1.2 * SU;
        var lx = box.X + (box.Width - lw) / 2;
        dc.DrawRectangle(B(WithA(c, 140)), null, R(box.X, mid, Math.Max(lx - box.X, 0), th));
        dc.DrawRectangle(B(WithA(c, 140)), null, R(lx + lw, mid, Math.Max(box.Right - lx - lw, 0), th));
        dc.DrawText(fm, new Point(lx + 0.6 * SU, MidY(fm, UiBold, SmallSize, box.Y, box.Height)));
    }

    void DrawChip(DrawingContext dc, SBlock b)
    {
        var box = b.Box;
        var u = SU;
        var h = box.Height;
        var primary = b.Flag(138);
        // An explicit colour 12 overrides the fill; otherwise primary chips mix in 35% accent and
        // others 8% text colour.
        var fill = Ucol(b, 12) ?? (primary ? Mix(Scol(Sc.Panel), Scol(Sc.Accent), 0.35) : Mix(Scol(Sc.Panel), Scol(Sc.Text), 0.08));
        var fg = Ucol(b, 11) ?? (primary ? Scol(Sc.Text) : RoleColor(b, Scol(Sc.Text)));
        var border = new Pen(B(primary ? Scol(Sc.Accent) : WithA(Scol(Sc.Border), 160)), (primary ? 1.3 : 1) * _u);
        // The hover tint applies only to chips with a nonzero Id or flag 136, which also draws the
        // close cross.
        var over = IsHover(b) && (b.Id != 0 || b.Flag(136));
        dc.DrawRectangle(B(over ? Mix(fill, Scol(Sc.Text), 0.12) : fill), border, box, h / 2, h / 2);
        var x = box.X + 0.45 * u;
        // An image asset takes precedence over icon 89; either one takes a 1 u square and advances
        // x by 1.3 u.
        if (Asset(b) is { } glyph)
        {
            DrawFitted(dc, glyph, glyph.PixelSize.Width, glyph.PixelSize.Height,
                R(x, box.Y + (h - 1 * u) / 2, 1 * u, 1 * u), 0, true);
            x += 1 * u + 0.3 * u;
        }
        else if (b.Has(89))
        {
            DrawIcon(dc, b.U(89, 0), fg, R(x, box.Y + (h - 1 * u) / 2, 1 * u, 1 * u));
            x += 1 * u + 0.3 * u;
        }
        var label = b.S(65);
        if (label.Length > 0)
        {
            var fm = Text(label, UiBold, SmallSize, fg);
            dc.DrawText(fm, new Point(x, MidY(fm, UiBold, SmallSize, box.Y, h)));
            x += fm.Width + 0.35 * u;
        }
        if (b.Has(137))
        {
            var bm = Text(b.U(137, 0).ToString(), UiBold, SmallSize, fg);
            dc.DrawText(bm, new Point(x, MidY(bm, UiBold, SmallSize, box.Y, h)));
        }
        // Draws an X with round caps 0.6 u in from the right edge, with arms 0.22 u from its
        // centre.
        if (b.Flag(136))
        {
            var cx = box.Right - 0.6 * u;
            var cy = box.Y + h / 2;
            var rr = 0.22 * u;
            var pk = new Pen(B(fg), 1.3 * _u, lineCap: PenLineCap.Round);
            dc.DrawLine(pk, new Point(cx - rr, cy - rr), new Point(cx + rr, cy + rr));
            dc.DrawLine(pk, new Point(cx - rr, cy + rr), new Point(cx + rr, cy - rr));
        }
    }

    /// <summary>
    /// The display size is the image pixel size times ViewerScale times _u. The image is centred
    /// horizontally and, unless flag 153 pins it to the top, vertically. Positions are snapped to
    /// device pixels: at dpi 1.5, x=10.4 becomes round(15.6)/1.5 ≈ 10.667.
    /// </summary>
    void DrawViewer(DrawingContext dc, SceneTree s, SBlock b)
    {
        var vr = b.Inner;
        if (Asset(b) is not { } img) return;
        if (img.PixelSize.Width <= 0) return;
        var dpi = SceneDpi;
        var iw = (double)img.PixelSize.Width;
        var ih = (double)img.PixelSize.Height;
        var scale = ViewerScale(b, vr, iw, ih);
        var dw = iw * scale * _u;
        var dh = ih * scale * _u;
        var dx = Math.Round((vr.X + Math.Max((vr.Width - dw) / 2, 0)) * dpi) / dpi;
        var dy = Math.Round(((b.Flag(153) ? vr.Y : vr.Y + Math.Max((vr.Height - dh) / 2, 0))) * dpi) / dpi;
        // The scroll range is the overflow of image height over view height. Scroll is clamped
        // into it before ScrollPosApply and drawing.
        b.View = vr.Height;
        b.ScrollMax = Math.Max(dh - vr.Height, 0);
        b.Scroll = Math.Clamp(b.Scroll, 0, b.ScrollMax);
        ScrollPosApply(b);
        using (dc.PushClip(vr)) b.PicRect = DrawFitted(dc, img, iw, ih, R(dx, dy - b.Scroll, dw, dh), 2, scale < 1);
        SScrollbar(dc, vr, b.Scroll, b.ScrollMax, false, s, b);
    }

    /// <summary>
    /// Splits text into coloured runs at "|NN" codes, where N is a digit. Each code becomes its own
    /// 3-character dim run. 00 resets the foreground to def, 01–15 pick PipeFg[c], 16 clears the
    /// background, and 17–23 set the background to PipeFg[c-16]. Codes 24–99 are dimmed but change
    /// nothing. For example, "ab|03cd" gives (0,2,def), (2,3,dim) and (5,2,PipeFg[3]).
    /// </summary>
    List<(int Start, int Len, Color Fg, Color? Bg)> PipeRuns(string v, Color def)
    {
        var runs = new List<(int Start, int Len, Color Fg, Color? Bg)>();
        var fg = def;
        Color? bg = null;
        var start = 0;
        for (var i = 0; i < v.Length; i++)
        {
            // The i + 2 < Length check means a trailing "|" or "|0" stays plain text.
            if (v[i] == '|' && i + 2 < v.Length && char.IsDigit(v[i + 1]) && char.IsDigit(v[i + 2]))
            {
                if (i > start) runs.Add((start, i - start, fg, bg));
                runs.Add((i, 3, WithA(Scol(Sc.Dim), 150), null));
                var c = (v[i + 1] - '0') * 10 + (v[i + 2] - '0');
                if (c < 16) fg = c == 0 ? def : C(PipeFg[c]);
                else if (c < 24) bg = c == 16 ? null : C(PipeFg[c - 16]);
                i += 2;
                start = i + 1;
            }
        }
        if (start < v.Length) runs.Add((start, v.Length - start, fg, bg));
        return runs;
    }

    /// <summary>
    /// Counts UTF-8 bytes, so "é" counts as 2.
    /// </summary>
    static int Utf8Len(string v) => Encoding.UTF8.GetByteCount(v);

    void DrawInput(DrawingContext dc, SceneTree s, SBlock b)
    {
        var f = _u;
        var u = SU;
        var ts = SSize;
        var box = b.Box;
        var focused = Focused(s, b);
        var ml = b.Flag(79);
        var fill = Ucol(b, 12) ?? Scol(Sc.FieldBg);
        var fg = Ucol(b, 11) ?? Scol(Sc.FieldFg);
        var rad = _st.SelRadius * f;
        var border = new Pen(B(focused ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 150)), (focused ? 1.5 : 1) * f);
        // The background is skipped only when key 146 is present and has no colour.
        if (!b.Has(146) || Ucol(b, 146) is not null)
            dc.DrawRectangle(B(focused ? fill : WithA(fill, 220)), border, Inset(box, 0.5 * f), rad, rad);
        var start = box.X + 0.5 * u;
        // Lays out visible kind-30 chips left to right and moves the text start past each one.
        // Each chip is top-aligned in multiline fields and centred otherwise. Pass and Clip are
        // set so each chip matches the current pass and is clipped to the field.
        foreach (var chip in b.Kids)
        {
            if (chip.Kind != 30 || chip.Flag(1)) continue;
            var cs = ChipSize(chip);
            chip.Box = R(start, box.Y + (ml ? 0.3 * u : (box.Height - cs.Height) / 2), cs.Width, cs.Height);
            chip.Pass = s.Pass; chip.Clip = box;
            DrawChip(dc, chip);
            start += cs.Width + 0.35 * u;
        }
        // The U(105) limit is preferred over U(77). Under U(105) the counter counts UTF-8 bytes;
        // otherwise it counts Chars.
        var maxBytes = b.U(105, 0) > 0 ? b.U(105, 0) : b.U(77, 0);
        var rstart = box.Right - 0.5 * u;
        if (b.Flag(107) && maxBytes > 0)
        {
            var len = b.U(105, 0) > 0 ? Utf8Len(b.Value) : Chars(b.Value);
            // The warning threshold defaults to 90%, so a limit of 50 warns at 45. The counter
            // turns red at the limit and orange at the warning threshold, and its width is taken
            // from the text area's right side.
            var warn = b.Has(108) ? b.U(108, 0) : maxBytes * 9 / 10;
            var cc = len >= maxBytes ? Color.FromRgb(255, 0x55, 0x55) : len >= warn ? Color.FromRgb(255, 0xb8, 0x4d) : Scol(Sc.Dim);
            var cnt = Text($"{len}/{maxBytes}", Ui, SmallSize, cc);
            dc.DrawText(cnt, new Point(rstart - cnt.Width, ml ? box.Bottom - cnt.Height - 0.25 * u : MidY(cnt, Ui, SmallSize, box.Y, box.Height)));
            rstart -= cnt.Width + 0.5 * u;
        }
        var inner = R(start, box.Y, Math.Max(rstart - start, 1), box.Height);
        // The caret stays on for 600 ms after _caretAt and then blinks on alternating 530-unit
        // slices of Now. It is hidden while _waiting.
        var caretOn = focused && !_waiting && ((DateTime.UtcNow - _caretAt).TotalMilliseconds < 600 || (long)(Now / 530) % 2 == 0);
        var secure = b.Flag(78);
        // Secure fields show one bullet per Chars unit, and the caret index is converted to that
        // same count so it lines up with the bullets.
        var shown = secure ? new string('•', Chars(b.Value)) : b.Value;
        var caret = secure ? Chars(b.Value[..Math.Min(b.Cur, b.Value.Length)]) : Math.Min(b.Cur, b.Value.Length);
        var face = b.Flag(118) ? MonoReg : Ui;
        using (dc.PushClip(inner))
        {
            if (b.Value.Length == 0 && b.S(76) is { Length: > 0 } ph)
            {
                var fph = Fit(ph, face, ts, Scol(Sc.Dim), Math.Max(inner.Width, 1));
                dc.DrawText(fph, new Point(inner.X, ml ? box.Y + 0.3 * u : MidY(fph, face, ts, box.Y, box.Height)));
            }
            var lh = FontH(face, ts) + 2 * f;
            // Multiline fields wrap through WrapValue and keep the result in b.VLines. Single-line
            // values are split only on '\n'.
            var vl = ml ? (b.VLines = WrapValue(b, shown, face, ts, inner.Width - 4 * f)) : null;
            var lines = vl is not null ? vl.Select(l => shown[l.Item1..l.Item2]).ToArray() : shown.Split('\n');
            // cl is the caret's line index and cs is the string index where that line starts.
            var cl = vl is not null ? VLineOf(vl, caret) : shown[..caret].Count(c => c == '\n');
            var cs = vl is not null ? vl[cl].Item1 : shown[..caret].LastIndexOf('\n') + 1;
            var oy = ml ? box.Y + 0.3 * u : 0;
            // Scrolls so the caret line stays within the view. For example, with lh=20, view=60
            // and cl=5, cy=100; from Scroll 0, 100 > 40, so Scroll becomes 60.
            if (ml)
            {
                var cy = cl * lh;
                var view = Math.Max(box.Height - 0.6 * u, lh);
                if (cy - b.Scroll > view - lh) b.Scroll = cy - (view - lh);
                if (cy < b.Scroll) b.Scroll = cy;
                b.Scroll = Math.Max(b.Scroll, 0);
            }
            var line = shown;
            var cstart = cs;
            // cx is the width from the caret line's start to the caret. Any excess over the inner
            // width minus 4 f padding shifts every line left by that amount.
            var cx = TextW(line[cstart..caret], face, ts);
            var drift = cx > inner.Width - 4 * f ? cx - (inner.Width - 4 * f) : 0;
            for (var i = 0; i < lines.Length; i++)
            {
                var ln = lines[i];
                // Empty lines are measured as a space so they still get a line height.
                var fm = Text(ln.Length > 0 ? ln : " ", face, ts, fg);
                var runs = (b.Flag(106) && !secure) ? PipeRuns(ln, fg) : null;
                if (runs is not null) foreach (var (rs, rl, rc, _) in runs) if (rl > 0) fm.SetForegroundBrush(B(rc), rs, rl);
                var y = ml ? oy + i * lh - b.Scroll : MidY(fm, face, ts, box.Y, box.Height);
                // Multiline lines entirely outside the box are skipped.
                if (ml && (y + lh < box.Y || y > box.Bottom)) continue;
                // Background runs are filled as highlight geometry before DrawText, so the text
                // renders over them.
                if (runs is not null) foreach (var (rs, rl, _, rb) in runs) if (rb is { } rc)
                {
                    if (rl <= 0) continue;
                    if (fm.BuildHighlightGeometry(new Point(inner.X - drift, y), rs, rl) is { } hg)
                        dc.DrawGeometry(B(rc), null, hg);
                }
                dc.DrawText(fm, new Point(inner.X - drift, y));
            }
            if (caretOn) dc.DrawRectangle(B(Scol(Sc.Focus)), null, R(inner.X - drift + cx, ml ? oy + cl * lh - b.Scroll + 2 * f : box.Y + 0.3 * u, 2 * f, ml ? lh - 4 * f : box.Height - 0.6 * u));
            // Records the text origin and line height used in this draw on the block.
            b.TextX = inner.X - drift; b.TextY = ml ? oy - b.Scroll : box.Y; b.LineH = lh;
        }
    }

    /// <summary>
    /// Returns true when the key is consumed; the handlers are tried in order and the first match
    /// wins.
    /// </summary>
    bool InputKey(SceneTree s, SBlock b, Key key, bool ctrl, bool shift)
    {
        var name = KeyName(key, ctrl, shift);
        // Entries in Strs(113) are compared with KeyName. An "empty+" prefix matches only while
        // the value is empty. F2–F12 are sent as "fn=N". Every other key, including F1, is sent
        // with its VkFor and CharFor codes.
        foreach (var bare in b.Strs(113))
        {
            var keys = bare.StartsWith("empty+", StringComparison.Ordinal) ? bare[6..] : bare;
            if (keys == name && (!bare.StartsWith("empty+", StringComparison.Ordinal) || b.Value.Length == 0))
            {
                if (FnFor(key) > 1) SceneSendKeyX(s, $"fn={FnFor(key)}");
                else SceneSendKey(s, VkFor(key), false, ctrl, CharFor(key), SceneFieldsB64(s));
                return true;
            }
        }
        if (OpenMenuFor(s, b) is { } menu)
        {
            // The current menu row is the first row that is On, or row 0 if none is. Up and Down
            // wrap around: with 4 rows at index 0, Up goes to (0+3)%4=3.
            var rows = menu.Kids.Where(k => k.Kind == 20 && !k.Flag(1)).ToList();
            if (rows.Count > 0)
            {
                var i = Math.Max(rows.FindIndex(k => k.On), 0);
                switch (key)
                {
                    case Key.Up:
                        rows[i].On = false; rows[(i + rows.Count - 1) % rows.Count].On = true; return true;
                    case Key.Down:
                        rows[i].On = false; rows[(i + 1) % rows.Count].On = true; return true;
                    case Key.Tab or Key.Enter:
                        CompletePick(s, b, rows[i]); return true;
                    case Key.Escape:
                        menu.Closed = true; return true;
                }
            }
        }
        // Tab completes only when U(109) is nonzero and CompleteWord returns a non-empty word.
        // Mode 2 completes locally; other modes call CompleteAsk.
        if (key == Key.Tab && !ctrl && b.U(109, 0) != 0 && CompleteWord(b) is { Length: > 0 } pre)
        {
            if (b.U(109, 0) == 2) CompleteLocal(b, pre); else CompleteAsk(b);
            return true;
        }
        // In a multiline field, returns false while the caret can still move to another line, so
        // the key moves the caret instead. It uses VLines from the last draw when available and
        // otherwise checks for '\n' before or after the caret.
        if (b.U(111, 0) > 0 && !ctrl && key is Key.Up or Key.Down)
        {
            var ml = b.Flag(79);
            var vl = ml ? b.VLines : null;
            if (vl is not null && vl.Count > 0)
            {
                var li = VLineOf(vl, Math.Min(b.Cur, b.Value.Length));
                if ((key == Key.Up && li > 0) || (key == Key.Down && li < vl.Count - 1)) return false;
            }
            else
            {
                if (ml && key == Key.Up && b.Value[..Math.Min(b.Cur, b.Value.Length)].Contains('\n')) return false;
                if (ml && key == Key.Down && b.Value[Math.Min(b.Cur, b.Value.Length)..].Contains('\n')) return false;
            }
            // An empty history still consumes the key.
            if (b.History.Count == 0) return true;
            // Entering history saves the current text as Draft; HistAt -1 means the draft is
            // showing. With 3 entries: Up goes -1→2, Up again 2→1, Down 1→2, and Down again 2→-1,
            // which restores the draft. Up at entry 0 stays there.
            if (b.HistAt < 0) b.Draft = b.Value;
            b.HistAt = key == Key.Up
                ? (b.HistAt < 0 ? b.History.Count - 1 : Math.Max(b.HistAt - 1, 0))
                : (b.HistAt < 0 ? -1 : (b.HistAt + 1 >= b.History.Count ? -1 : b.HistAt + 1));
            b.Value = b.HistAt < 0 ? b.Draft : b.History[b.HistAt];
            b.Cur = b.Value.Length;
            FieldChanged(b);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Produces names such as "ctrl+a". The shift prefix is added only for multi-character tokens,
    /// so Shift+A gives "a" while Shift+Tab gives "shift+tab". Unmapped keys give only their
    /// modifier prefix, such as "ctrl+" or "".
    /// </summary>
    static string KeyName(Key key, bool ctrl, bool shift)
    {
        var token = key switch
        {
            >= Key.A and <= Key.Z => ((char)('a' + (key - Key.A))).ToString(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            >= Key.F1 and <= Key.F12 => "f" + (key - Key.F1 + 1),
            Key.Enter => "enter",
            Key.Escape => "esc",
            Key.Tab => "tab",
            Key.Up => "up",
            Key.Down => "down",
            Key.Left => "left",
            Key.Right => "right",
            Key.PageUp => "pgup",
            Key.PageDown => "pgdn",
            Key.Home => "home",
            Key.End => "end",
            Key.Back => "backspace",
            Key.Delete => "delete",
            _ => "",
        };
        return (ctrl ? "ctrl+" : "") + (shift && token.Length > 1 ? "shift+" : "") + token;
    }

    /// <summary>
    /// Returns 1–12 for F1–F12 and 0 for any other key.
    /// </summary>
    static int FnFor(Key key) => key is >= Key.F1 and <= Key.F12 ? (int)(key - Key.F1 + 1) : 0;

    static int VkFor(Key key) => key switch
    {
        Key.Left => 1,
        Key.Right => 2,
        Key.Up => 6,
        Key.Down => 7,
        Key.Delete => 3,
        Key.Back => 4,
        Key.Tab => 5,
        Key.F1 => 8,
        Key.Enter => 9,
        Key.PageUp => 10,
        Key.PageDown => 11,
        Key.Home => 12,
        Key.End => 13,
        _ => 0,
    };

    /// <summary>
    /// Gives lowercase letters and digits; every other key gives '\0'.
    /// </summary>
    static int CharFor(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 'a' + (key - Key.A),
        >= Key.D0 and <= Key.D9 => '0' + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => '0' + (key - Key.NumPad0),
        _ => '\0',
    };

    bool InputText(SceneTree s, SBlock b, string text)
    {
        // In an empty field, a single character matching an "empty+<lowercase char>" binding is
        // sent to the scene instead of inserted.
        if (b.Value.Length == 0 && text.Length == 1)
            foreach (var bare in b.Strs(113))
                if (bare == "empty+" + char.ToLowerInvariant(text[0]))
                {
                    SceneSendKey(s, 0, false, false, text[0], null);
                    return true;
                }
        // Appends runes only while the total UTF-8 size stays within the cap, and stops at the
        // first rune that does not fit. With cap 5, value "abc" and text "éx", "é" brings the
        // total to 5 and "x" is dropped.
        var cap = b.U(105, 0);
        if (cap > 0)
        {
            var sb = new StringBuilder();
            foreach (var rune in text.EnumerateRunes())
            {
                if (Utf8Len(b.Value) + Encoding.UTF8.GetByteCount(sb.ToString()) + rune.Utf8SequenceLength > cap) break;
                sb.Append(rune.ToString());
            }
            text = sb.ToString();
        }
        // Returns false if nothing is left to insert or FieldInsert refuses the text. Otherwise
        // typing leaves history browsing and clears the saved draft.
        if (text.Length == 0 || !FieldInsert(b, text)) return false;
        b.HistAt = -1; b.Draft = ""; FieldChanged(b);
        // In mode 1, typing the trigger character U32(110) asks for completions. Otherwise an open
        // menu is refreshed while the current word is non-empty.
        if (b.U(109, 0) == 1 && b.Has(110) && text.EnumerateRunes().Any(r => r.Value == (int)b.U32(110)))
            CompleteAsk(b);
        else if (OpenMenuFor(s, b) is not null && CompleteWord(b) is { Length: > 0 })
            CompleteAsk(b);
        return true;
    }
}
