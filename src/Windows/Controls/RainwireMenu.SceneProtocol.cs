/*
 * Draws the news panel, its stats strip, the help line and the status bar, and decodes the binary
 * scene protocol into a live block tree. A Scene head packet installs a new SceneTree, and
 * SceneBlocks windows fill it in order until Want blocks have arrived, at which point SceneReady
 * fires. After that, SceneCells packets fill grid rows, SceneImage packets attach bitmaps, and
 * ScenePatch packets edit, replace, insert or remove subtrees. SceneAdd and the patch path keep
 * the tree under SceneMaxBlocks and SceneMaxBytes; going over either cap drops the scene and
 * replies "Closed" through SceneTooBig. Most changes increment _sceneGen and call Redraw, so the
 * drawing code can tell the tree changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    // The news panel: a bordered, scrolling body between the header and the
    // status bar, with an optional stats strip below it.
    private void DrawNews(DrawingContext dc, double w, double h, double hdrBottom)
    {
        var u = _u;
        // The stats strip is StatH units per row plus 10 units of padding; with no rows it is 0,
        // which also removes the 8-unit gap above it.
        var statsH = _stats.Count > 0 ? _stats.Count * StatH * u + 10d * u : 0d;
        var x = 14d * u;
        var width = w - 28d * u;
        var top = hdrBottom + 14d * u;
        var bottom = h - StatusHs * u - 8d * u - statsH - (statsH > 0d ? 8d * u : 0d);
        // The panel keeps at least 80 units of height by moving its top up, but never above 14
        // units; e.g. u=1, bottom=300, top=250 gives top=max(220,14)=220, so it can overlap the
        // header.
        if (bottom - top < 80d * u)
            top = Math.Max(bottom - 80d * u, 14d * u);
        // Heights are floored at 1 so the Rect and the wrap width below never go negative.
        var height = Math.Max(bottom - top, 1d);
        var panel = new Rect(x, top, width, height);
        var radius = 8d * u;
        var bg = Ncol(Nc.PanelBg);
        Panel(dc, panel, bg, Ncol(Nc.Border), 4d / 3d);

        var textX = x + 24d * u;
        var textW = Math.Max(width - 58d * u, 1d);
        var viewY = top + 22d * u;
        var viewH = Math.Max(height - 40d * u, 1d);
        // Text is re-laid out only when the wrap width moves by more than half a pixel or the
        // scale changes; otherwise the cached runs are reused.
        if (Math.Abs(_newsLaidW - textW) > 0.5 || _newsLaidU != u)
            LayoutNews(textW);

        // The scroll eases toward its target and snaps once close.
        _viewH = viewH;
        _scrollMax = Math.Max(_newsH - viewH, 0d);
        _scrollTo = Math.Clamp(_scrollTo, 0d, _scrollMax);
        // Each draw covers 35% of the remaining distance, so scrolling from 0 to 100 goes 35,
        // 57.75, 72.5, and so on, until it is within half a pixel and snaps.
        _scroll += (_scrollTo - _scroll) * 0.35;
        if (Math.Abs(_scrollTo - _scroll) < 0.5)
            _scroll = _scrollTo;

        // The clip reaches 6 units above and below the view so partly visible runs and the fades
        // draw fully; the culling test below uses the same margin.
        dc.PushClip(new RectangleGeometry(new Rect(x + 2d * u, viewY - 6d * u, width - 4d * u, viewH + 12d * u)));
        var originY = viewY - _scroll;
        // Link hit areas from the previous frame are dropped before the runs are drawn again.
        _linkHits.Clear();
        foreach (var run in _newsRuns)
        {
            // Only runs that overlap the view plus its 6-unit margin are drawn.
            if (originY + run.Y + run.H >= viewY - 6d * u && originY + run.Y <= viewY + viewH + 6d * u)
                DrawNewsRun(dc, run, textX, originY);
        }

        // Fades hint at more text below / above.
        if (_scroll < _scrollMax - 1d)
        {
            // Bottom fade: 16 strips 2 units tall, alpha rising from 0 to 225 in steps of 15,
            // covering the last 26 units of the view and the 6-unit margin.
            for (var i = 0; i < 16; i++)
                dc.DrawRectangle(B(WithA(bg, (byte)(i * 15))), null,
                    new Rect(x + 2d * u, viewY + viewH - 26d * u + i * 2 * u, width - 4d * u, 2d * u));
        }
        if (_scroll > 1d)
        {
            // Top fade: 8 strips starting in the top margin, alpha falling from 240 to 30.
            for (var i = 0; i < 8; i++)
                dc.DrawRectangle(B(WithA(bg, (byte)(240 - i * 30))), null,
                    new Rect(x + 2d * u, viewY - 6d * u + i * 2 * u, width - 4d * u, 2d * u));
        }
        dc.Pop();

        if (_scrollMax > 0d)
        {
            // The thumb is proportional to the visible share, with a minimum of 24 units (or viewH
            // if that is smaller); viewH=200 and scrollMax=600 give 40000/800=50.
            var thumbH = Math.Clamp(viewH * viewH / (viewH + _scrollMax), Math.Min(24d * u, viewH), viewH);
            // The thumb travels the free track in proportion to the scroll; continuing the
            // example, scroll 300 puts it 75 below viewY.
            var thumbY = viewY + (viewH - thumbH) * (_scroll / _scrollMax);
            dc.DrawRoundedRectangle(B(WithA(Ncol(Nc.Border), 50)), null,
                new Rect(x + width - 16d * u, viewY, 4d * u, viewH), 2d * u, 2d * u);
            dc.DrawRoundedRectangle(B(WithA(Ncol(Nc.Border), 220)), null,
                new Rect(x + width - 16d * u, thumbY, 4d * u, thumbH), 2d * u, 2d * u);
        }

        // The title sits on the top border, the footer on the bottom one.
        if (_head.Title.Length > 0)
        {
            var title = Text(_head.Title, UiBold, 17d, Ncol(Nc.Title));
            var titleX = x + 20d * u;
            // A 4-unit band of panel background hides the border line behind the title, which is
            // centered vertically on the top edge.
            dc.DrawRectangle(B(bg), null, new Rect(titleX - 8d * u, top - 2d * u, title.Width + 16d * u, 4d * u));
            dc.DrawText(title, new Point(titleX, top - title.Height / 2d));
        }
        if (_foot.Length > 0)
        {
            var foot = Text(_foot, Ui, MonoSize, Ncol(Nc.Foot));
            // The footer is right-aligned 22 units inside the panel and cut into the bottom border
            // the same way as the title.
            var footX = x + width - foot.Width - 22d * u;
            dc.DrawRectangle(B(bg), null, new Rect(footX - 6d * u, top + height - 2d * u, foot.Width + 12d * u, 4d * u));
            dc.DrawText(foot, new Point(footX, top + height - foot.Height / 2d));
        }

        var fade = FadeIn;
        // While FadeIn is below 1 the whole panel is covered with its own background; fade 0.25
        // gives alpha 191.
        if (fade < 1d)
            dc.DrawRectangle(B(WithA(bg, (byte)(255d * (1d - fade)))), null, panel);

        if (statsH > 0d)
        {
            // Stats sit 8 units below the news panel, and each row is centered on the panel's
            // middle.
            var statsY = bottom + 8d * u;
            var pen = new Pen(B(WithA(Ncol(Nc.Border), 120)), 1d * u);
            pen.Freeze();
            dc.DrawRoundedRectangle(B(bg), pen, new Rect(x, statsY, width, statsH), radius, radius);
            for (var i = 0; i < _stats.Count; i++)
                DrawStatsRow(dc, _stats[i], x + width / 2d, statsY + 5d * u + i * StatH * u);
        }
    }

    // One centered row of stats, each a value/label pair, separated by dots.
    private void DrawStatsRow(DrawingContext dc, NewsStat[] row, double cx, double y)
    {
        // Works in two passes: the first measures the row's total width, the second draws it
        // starting from cx minus half that width.
        var gap = 26d * _u;
        var rowH = StatH * _u;
        var parts = new List<(FormattedText First, FormattedText Second)>();
        var total = 0d;
        foreach (var stat in row)
        {
            // An empty value or label becomes null and adds neither width nor the 5-unit inner
            // gap; LabelFirst swaps which one is drawn first.
            var value = stat.Value.Length > 0 ? Text(stat.Value, UiBold, MonoSize, Ncol(Nc.StatValue)) : null;
            var label = stat.Label.Length > 0 ? Text(stat.Label, Ui, MonoSize, Ncol(Nc.StatLabel)) : null;
            var (first, second) = stat.LabelFirst ? (label, value) : (value, label);
            parts.Add((first, second));
            // Width example: two stats of 40+5+15 units each give 60+60, plus one 26-unit gap, for
            // 146, so drawing starts at cx-73.
            total += (first?.WidthIncludingTrailingWhitespace ?? 0d)
                     + (second?.WidthIncludingTrailingWhitespace ?? 0d)
                     + (first is not null && second is not null ? 5d * _u : 0d);
        }
        total += gap * Math.Max(parts.Count - 1, 0);

        // The drawing pass advances x exactly as the measuring pass did, so the row stays
        // centered.
        var x = cx - total / 2d;
        for (var i = 0; i < parts.Count; i++)
        {
            if (i > 0)
            {
                // The separator is a 5-unit square centered in the gap between two stats.
                dc.DrawRectangle(B(Ncol(Nc.Border)), null,
                    new Rect(x + gap / 2d - 2.5 * _u, y + rowH / 2d - 2.5 * _u, 5d * _u, 5d * _u));
                x += gap;
            }
            var (first, second) = parts[i];
            if (first is not null)
            {
                dc.DrawText(first, new Point(x, y + (rowH - first.Height) / 2d));
                x += first.WidthIncludingTrailingWhitespace;
            }
            if (first is not null && second is not null)
                x += 5d * _u;
            if (second is not null)
            {
                dc.DrawText(second, new Point(x, y + (rowH - second.Height) / 2d));
                x += second.WidthIncludingTrailingWhitespace;
            }
        }
    }

    // The selected item's help text, one trimmed line above the status bar.
    private void DrawHelp(DrawingContext dc, double w, double h)
    {
        // Help is shown only when the selection is selectable; empty help draws nothing.
        var help = Selectable(_sel) ? _items[_sel].Help : "";
        if (help.Length == 0)
            return;
        var text = Text(help, Ui, MonoSize, Mcol(Mc.MenuHelp));
        // The help is kept to one line with an ellipsis, inside a 20-unit margin on each side.
        text.MaxTextWidth = Math.Max(w - 40d * _u, 1d);
        text.MaxLineCount = 1;
        text.Trimming = TextTrimming.CharacterEllipsis;
        // The help band is HelpH units tall and sits directly above the status bar.
        var top = h - (StatusHs + HelpH) * _u;
        dc.DrawText(text, new Point((w - text.Width) / 2d, top + (HelpH * _u - text.Height) / 2d));
    }

    // The bottom bar: a live toast replaces it; otherwise title on the left,
    // node/clock/time left and the board name on the right.
    private void DrawStatus(DrawingContext dc, double w, double h)
    {
        // The bar is 26 units tall at the bottom of the control.
        var y = h - 26d * _u;
        var barH = 26d * _u;
        // A toast replaces the whole bar until its UTC expiry; the early return skips the normal
        // content.
        if (_toast.Length > 0 && DateTime.UtcNow < _toastUntil)
        {
            dc.DrawRectangle(B(C(_toastBg)), null, new Rect(0d, y, w, barH));
            var toast = Text(_toast, UiBold, MonoSize, C(_toastFg));
            dc.DrawText(toast, new Point(12d * _u, MidY(toast, UiBold, MonoSize, y, barH)));
            return;
        }

        dc.DrawRectangle(B(Mcol(Mc.StatusBg)), null, new Rect(0d, y, w, barH));
        var prompt = Text(">", UiBold, MonoSize, Mcol(Mc.Accent));
        dc.DrawText(prompt, new Point(12d * _u, y + (barH - prompt.Height) / 2d));
        var title = Text(_head.Title, Ui, MonoSize, Mcol(Mc.StatusText));
        dc.DrawText(title, new Point(12d * _u + prompt.Width + 8d * _u, y + (barH - title.Height) / 2d));

        // A value of 65535 in _minutes leaves out the time-left part.
        var left = _minutes == 65535 ? "" : $" · {_minutes}m left";
        var bbs = Text(_bbs, UiBold, MonoSize, Mcol(Mc.BarTitle));
        // The "Rainwire" word in the board name gets a cyan-to-violet gradient.
        var at = _bbs.IndexOf("Rainwire", StringComparison.Ordinal);
        // Only the first occurrence of "Rainwire" is colored; each of its 8 characters gets one
        // step of Mix from the first color to the second, i/7 from 0 to 1.
        for (var i = 0; at >= 0 && i < 8; i++)
            bbs.SetForegroundBrush(B(Mix(Color.FromRgb(90, 209, 255), Color.FromRgb(167, 139, 250), i / 7d)), at + i, 1);

        var info = Text($"node {_node} · {(_clock.Length > 0 ? _clock : "--:--")}{left} · ", Ui, MonoSize, Mcol(Mc.StatusHint));
        dc.DrawText(bbs, new Point(w - 12d * _u - bbs.Width, y + (barH - bbs.Height) / 2d));
        // The info text ends in " · " and is placed by its width including that trailing space, so
        // the separator sits right against the board name.
        dc.DrawText(info, new Point(w - 12d * _u - bbs.Width - info.WidthIncludingTrailingWhitespace, y + (barH - info.Height) / 2d));
    }

    // The value type a prop key must carry; 0 = unknown key.
    private static byte KeyType(byte k)
    {
        // Maps each listed prop key to the type byte ReadProps requires; keys not listed here fall
        // through to KeyTypeV2.
        switch (k)
        {
            case 1 or 2 or 5 or 14 or 33 or 34 or 35 or 37 or 38 or 39 or 42
                or 66 or 67 or 68 or 69 or 75 or 78 or 79 or 80 or 84 or 88 or 89:
                return 1;
            case 70 or 71 or 77 or 83:
                return 2;
            case 11 or 12 or 74:
                return 3;
            case 6 or 7 or 8 or 9 or 10 or 13 or 32 or 40 or 41 or 72:
                return 4;
            case 3 or 4 or 36 or 65 or 73 or 76 or 81:
                return 5;
            case 64:
                return 6;
            case 82 or 86 or 87:
                return 7;
            case 85:
                return 8;
            default:
                return KeyTypeV2(k);
        }
    }

    // Props: [Key][Type][LenLo LenHi][bytes]. A prop whose key is unknown,
    // whose type doesn't match the key, or whose size doesn't fit its type is
    // skipped; a truncated prop fails the whole record.
    private static bool ReadProps(byte[] p, int o, int end, Dictionary<byte, byte[]> into)
    {
        // Clamps the end to the buffer, so a record length that runs past the packet is treated as
        // truncated.
        end = Math.Min(end, p.Length);
        while (o < end)
        {
            // A truncated header or body returns false, but props already stored in into stay
            // there.
            if (o + 4 > end)
                return false;
            var key = p[o];
            var type = p[o + 1];
            var len = U16(p, o + 2);
            o += 4;
            // The advance past the body happens even for a skipped prop, so one bad prop does not
            // shift the props after it.
            if (o + len > end)
                return false;

            var want = KeyType(key);
            // Types 1 and 2 must be exactly 1 and 2 bytes, types 3 and 4 exactly 4; other types
            // accept any length.
            var sizeOk = type switch
            {
                1 => len == 1,
                2 => len == 2,
                3 or 4 => len == 4,
                _ => true,
            };
            // A repeated key overwrites the earlier value; a key 1 prop of type 1 with length 2
            // fails sizeOk and is skipped.
            if (want != 0 && want == type && sizeOk)
                into[key] = p[o..(o + len)];
            o += len;
        }
        return true;
    }

    // Block records: [Kind][IdLo IdHi][ParentLo ParentHi][LenLo LenHi][props].
    private static List<SBlock> ReadRecords(byte[] p, int o, int end, int n)
    {
        // Reads at most n records and stops at the first truncated header, truncated body or
        // failing prop list, returning the records read so far.
        end = Math.Min(end, p.Length);
        var blocks = new List<SBlock>();
        for (var i = 0; i < n; i++)
        {
            // Each record header is 7 bytes: kind, 2-byte id, 2-byte parent id, 2-byte props
            // length.
            if (o + 7 > end)
                break;
            var b = new SBlock { Kind = p[o], Id = (ushort)U16(p, o + 1), ParentId = (ushort)U16(p, o + 3) };
            var len = U16(p, o + 5);
            o += 7;
            if (o + len > end || !ReadProps(p, o, o + len, b.Props))
                break;
            // Bytes counts the header too; SceneAdd and SceneRemove use it for the byte cap.
            b.Bytes = len + 7;
            o += len;
            blocks.Add(b);
        }
        return blocks;
    }

    /// <summary>
    /// Seeds the scene palette from the head's menu colors, with fixed RGB values for the plus and
    /// minus signs, before a Scene packet overwrites entries with its own colors.
    /// </summary>
    private void SceneDefaultColors(uint[] c)
    {
        // Terminal-flavored until Head sets the palette.
        uint M(Mc i)=>_head.Colors[(int)i];
        c[(int)Sc.Bg]=M(Mc.Bg);
        c[(int)Sc.Menu]=M(Mc.MenuBg); c[(int)Sc.Border]=M(Mc.MenuBorder);
        c[(int)Sc.Title]=M(Mc.PanelTitle); c[(int)Sc.Text]=M(Mc.Text);
        c[(int)Sc.Dim]=M(Mc.Dim); c[(int)Sc.Accent]=M(Mc.Accent);
        c[(int)Sc.Accent2]=M(Mc.Accent2); c[(int)Sc.Field]=M(Mc.MenuBg);
        c[(int)Sc.Input]=M(Mc.MenuLabel); c[(int)Sc.Selected]=M(Mc.SelBg);
        c[(int)Sc.Button]=M(Mc.MenuBg); c[(int)Sc.ButtonText]=M(Mc.Text);
        c[(int)Sc.ButtonSel]=M(Mc.SelMarker); c[(int)Sc.ButtonSelBg]=M(Mc.SelBg);
        c[(int)Sc.ButtonSelText]=M(Mc.SelFg); c[(int)Sc.PlusSign]=0x55FF55u;
        c[(int)Sc.MinusSign]=0xFF5555u;
    }

    /// <summary>
    /// Packets shorter than 12 bytes are ignored because the head reads up to byte 11.
    /// </summary>
    private void OnScene(byte[] p)
    {
        // Only a stream opened as a scene takes a Scene.
        if (!_isScene||p.Length<12)
            return;

        // The title replaces the head title only when it is non-empty.
        var tree=SceneHeadRead(p, out var title);

        if (title.Length > 0)
            _head.Title=title;

        // Committed: a begun choice dies — a late Closed must not act on it.
        _waiting=false;
        _complete=false;
        // A new scene → its own cell geometry.
        _cellFont = null;
        _cellFontTried = false;

        // A scene over the block cap closes instead of drawing.
        if (tree.Want>SceneMaxBlocks)
        {
            // The previous scene stays in _scene here, because SceneTooBig itself sets _scene to
            // null.
            SceneTooBig();
            return;
        }
        // The Back flag keeps the previous scene as this one's under — one
        // level only, never a stack.
        if ((tree.Flags&0x02) !=0 && _scenePrev is not null)
        {
            // Clearing the old scene's own Under limits the chain to one level.
            tree.Under=_scenePrev;
            tree.Under.Under=null;
        }


        // _scenePrev is consumed whether or not the Back flag used it.
        _scenePrev=null;
        _scene=tree;
        _sceneGen++;


        // A scene with no blocks is ready immediately, with no SceneBlocks packets to wait for.
        if (tree.Want==0)
            SceneReady();

        // else: wait for SceneBlocks before anything becomes ready

    }


    /// The head block: Flags at 5, Want at 6, Focus at 8, then the color
    /// count and the title length, the colors, and the UTF-8 title.
    private SceneTree SceneHeadRead(byte[] p, out string title)
    {
        // Want is kept as an int and Focus as a ushort; both are 16-bit fields at offsets 6 and 8.
        var s = new SceneTree { Flags = p[5], Want = U16(p, 6), Focus = (ushort)U16(p, 8) };
        // Byte 10 is the color count and byte 11 the title length; colors start at offset 12.
        int nK = p[10], nS = p[11], o = 12;
        // Defaults go in first, so a scene that sends fewer colors keeps the menu-derived values
        // for the rest.
        SceneDefaultColors(s.Colors);
        for (var i = 0; i < nK && o + 4 <= p.Length; i++, o += 4)
            if (i < 18) s.Colors[i] = U32(p, o) & 0xFFFFFFu;
        title = Str(p, ref o, nS);
        return s;
    }


    private void OnSceneBlocks(byte[] p)
    {
        var s = _scene;
        // _isScene guard: a scene still arriving after Release is dead data.
        if (s==null || !_isScene)
            return;
        // A negative result means a cap was exceeded, a positive one that the last block arrived,
        // and zero that more windows are expected.
        int st = SceneBlocksInto(s, p);
        if (st<0) { SceneTooBig(); return; }
        if (st>0) SceneReady();
    }


    private static int SceneBlocksInto(SceneTree s, byte[] p)
    {
        if (p.Length < 8)
            return 0;
        // Offset 4 holds the index of the window's first block and offset 6 its block count.
        int idx = U16(p, 4), n = U16(p, 6);

        // A stale/duplicate window is ignored.
        if (idx != s.Got || s.Got >= s.Want)
            return 0;

        // A window is accepted only if it starts exactly at Got, so windows must arrive in order;
        // at most the remaining Want-Got records are read.
        foreach (var b in ReadRecords(p, 8, p.Length, Math.Min(n, s.Want - s.Got)))
        {
            if (!SceneAdd(s, b, -1))
                return -1; // over the byte/depth cap
        }

        // Got advances by the declared count, clamped to Want, even if fewer records parsed; e.g.
        // Want 10, Got 4, idx 4, n 8 reads 6 records, sets Got to 10, and returns 1.
        s.Got = Math.Min(s.Got + n, s.Want);

        return s.Got >= s.Want ? 1 : 0;
    }


    private void OnSceneCells(byte[] p)
    {
        if (_scene!=null && _isScene) SceneCellsInto(_scene, p);
    }


    private void SceneCellsInto(SceneTree s, byte[] p)
    {

        // Header: [IdLo IdHi] at 4, first row at 6, row count at 8.
        if (p.Length < 10)
            return;

        // Rows are parsed even when the id does not name a grid, so the packet is read through but
        // its rows are thrown away.
        int first = U16(p, 6), count = U16(p, 8);
        int off = 10;

        // Grid blocks only.
        if (!s.ById.TryGetValue((ushort)U16(p, 4), out var grid) || grid.Kind != 12)
            grid = null;

        // The cell dimensions are captured before the update so a size change can be detected
        // afterwards.
        var dims = grid != null ? CellDims(grid) : default;

        // Per row a cell-run count + runs, each [len][rgb fg][rgb bg][text].
        for (var i = 0; i < count && off + 2 <= p.Length; i++)
        {
            // Each row starts with its run count.
            var row=U16(p,off);

            off+=2;

            var cells=new List<SCell>( );

            // Each run has a 10-byte header: a 2-byte length, a 4-byte fg and a 4-byte bg; each
            // following byte becomes one cell.
            for (var j = 0; j < row && off + 10 <= p.Length; j++)
            {
                var len=U16(p,off);
                var fg=U32(p,off+2);
                var bg=U32(p,off+6);

                off+=10;

                // The run length is clamped to what is left of the packet, and cells past
                // CellsMaxCols are dropped while off still skips the whole run.
                len=Math.Min(len, p.Length - off);

                for (var k = 0; k < len && cells.Count<CellsMaxCols; k++)
                    cells.Add(new SCell(p[off+k], fg, bg));

                off+=len;

            }


            // The row index is first+i; rows at 2000 or beyond are discarded.
            var idx=first+i;

            // Rows past the cap are dropped; missing rows before idx are padded.
            if (grid is not null && idx < 2000)
            {
                // Padding example: with 3 rows stored and idx 5, empty rows 3, 4 and 5 are added,
                // then row 5 is filled.
                for (; grid.Cells.Count<=idx; )
                    grid.Cells.Add(Array.Empty<SCell>());

                grid.Cells[idx]=cells.ToArray();
            }

        }


        if (grid is null)
            return;

        // CellsDirty flags the grid's cells for redrawing.
        grid.CellsDirty=true;

        // Only a change in the grid's size bumps _sceneGen; a contents-only update just redraws.
        if (CellDims(grid) != dims) _sceneGen++; // size change → relayout

        Redraw();
    }


    private void OnSceneImage(byte[] p, string path)
    {
        if (_scene!=null && _isScene) SceneImageInto(_scene, p, path);
    }


    private void SceneImageInto(SceneTree s, byte[] p, string path)
    {

        if (p.Length < 6)
            return;

        // Only blocks of kind 11 take an image; a null path clears the image.
        if (!s.ById.TryGetValue((ushort)U16(p, 4), out var b) || b.Kind != 11)
            return;

        b.Image=path is null ? null: SceneLoadImage(path);

        _sceneGen++;
        Redraw();

    }


    /// <summary>
    /// Loaded images are cached by path; a failed load returns null and is not cached, so it is
    /// tried again next time.
    /// </summary>
    private BitmapImage SceneLoadImage(string path)
    {
        if (_sceneImages.TryGetValue(path, out var hit))
            return hit;

        try
        {
            var bi=new BitmapImage( );

            bi.BeginInit( );
            // OnLoad decodes the file during EndInit so the file is not kept open, and Freeze
            // makes the bitmap immutable and usable from other threads.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(Path.GetFullPath(path));
            bi.EndInit( );
            bi.Freeze( );

            // At 64 entries the whole cache is emptied before the new image is added.
            if (_sceneImages.Count>=64)
                _sceneImages.Clear( );
            _sceneImages[path]=bi;

            return bi;
        }
        catch
        {
            return null;
        }
    }


    private void OnScenePatch(byte[] p)
    {
        var s = _scene;
        if (s==null || !_isScene || p.Length<6)
            return;

        // A patch ends any pending wait and clears the pressed control before editing the tree.
        _waiting=false;

        _scenePressed=0;

        // A patch over the caps closes the scene rather than drawing it truncated.
        if (!ScenePatchInto(s, p))
            SceneTooBig();

    }


    /// <summary>
    /// Ops follow the 6-byte header, each with a 5-byte header of op, 2-byte id and 2-byte length;
    /// a truncated op ends the loop but the ops before it still apply and redraw.
    /// </summary>
    private bool ScenePatchInto(SceneTree s, byte[] p)
    {
        if (p.Length < 6)
            return true;
        int n = U16(p, 4);
        int o = 6;

        for (var ix = 0; ix < n && o + 5 <= p.Length; ix++)
        {
            var op = p[o];
            ushort id = (ushort)U16(p, o + 1);
            int len = U16(p, o + 3);
            o += 5;

            // A body that runs past the packet stops processing without reporting an error.
            if (o + len > p.Length)
                break;

            if (!ScenePatchOne(s, op, id, p, o, len))
                return false; // over the byte/depth cap

            o += len;
        }

        _sceneGen++;

        Redraw();

        return true;

    }


    private bool ScenePatchOne(SceneTree s, byte op, ushort id, byte[] p, int o, int len)
    {
        int end = o + len;

        switch (op)
        {
            // Props are parsed into a fresh map and then merged, so keys not present in the patch
            // keep their values.
            case 1 /* set props */:
                if (!s.ById.TryGetValue(id, out var sp))
                    return true;

                var props = new Dictionary<byte, byte[]>();
                ReadProps(p, o, end, props);

                foreach (var kv in props)
                {
                    var k = kv.Key;
                    var d = kv.Value;
                    // Each prop counts its data length plus 4 header bytes; replacing a 3-byte
                    // value with a 10-byte one adds 14-7=7 to both the block's and the tree's byte
                    // totals.
                    var old = sp.Props.TryGetValue(k, out var ov) ? ov.Length + 4 : 0;
                    sp.Props[k] = d;
                    sp.Bytes += d.Length + 4 - old;
                    s.Bytes += d.Length + 4 - old;
                }


                // After the merge, the state derived from props is refreshed; new text moves the
                // caret to its end.
                if (props.ContainsKey(81)) // text
                {
                    sp.Value=sp.S(81);
                    sp.Cur=sp.Value.Length;
                }

                if (props.ContainsKey(83)) // selected
                {
                    sp.Index=sp.U(83, 0);
                    sp.ShowSel=true;
                    if (sp.Kind == 27)
                        VSetSel(sp, sp.Index);
                }

                if (props.ContainsKey(84))
                    sp.On=sp.Flag(84);
                if (props.ContainsKey(70) || props.ContainsKey(71))
                    sp.CellsDirty=true;
                if (props.TryGetValue(157, out var d157))
                    SceneScrollBy(s, sp, d157);

                if (props.ContainsKey(160))
                    sp.SplitAt=-1;
                if (props.ContainsKey(72))
                    sp.Num=double.NaN;

                if (props.ContainsKey(165) || props.ContainsKey(166))
                    sp.Plot=Rect.Empty;


                // Set-props checks only the byte cap, since it adds no blocks.
                return s.Bytes<=SceneMaxBytes;

            // Removing an unknown id does nothing.
            case 3 /* remove */:
                if (s.ById.TryGetValue(id, out var gone))
                    SceneRemove(s, gone);


                return true;

            // The body of ops 2 and 4 carries a record count followed by records; the first record
            // is the root of the subtree, and later records attach by their own parent ids.
            case 2: // a subtree replacing an existing block, in its place
            case 4: // a subtree inserted under a parent, at a position
                var q = o;

                int pos=-1; // append

                // An insert reads its position; 65535 means append.
                if (op == 4)
                {
                    // An insert without room for its position is ignored.
                    if (q+2>end)
                        return true;

                    int at=U16(p, q);

                    if (at!=65535)
                        pos=at;

                    q+=2;

                }

                // A body too short to hold the record count is ignored, as is one with no readable
                // records.
                if (q+2>end)
                    return true;

                var subtree=ReadRecords(p, q+2, end, U16(p, q));

                if (subtree.Count==0)
                    return true;


                if (op==2)
                {

                    if (!s.ById.TryGetValue(id, out var at))
                        return true;


                    // The new root takes the replaced block's parent, with 0 standing for the top.
                    subtree[0].ParentId=at.Parent is null || at.Parent==s.Top
                        ? (ushort)0
                        : at.Parent.Id; // ← the replaced block's parent
                    // The slot is read before SceneRemove detaches the old block, so the new root
                    // goes into the same position.
                    pos=(at.Parent??s.Top).Kids.IndexOf(at);

                    SceneRemove(s, at);

                }
                else
                    subtree[0].ParentId=id;


                // An insert's pos is the requested index; SceneAdd appends when it is -1 or out of
                // range.
                if (!SceneAdd(s, subtree[0], pos))
                    return false; // over the byte/depth cap


                // The remaining records are appended, and each must name a parent already in the
                // tree or it is dropped.
                for (var ix = 1; ix < subtree.Count; ix++)
                {
                    if (!SceneAdd(s, subtree[ix], -1))
                        return false;
                }

                return true;

            // Focus is set even for an unknown id; the block is scrolled into view only if it
            // exists.
            case 5 /* focus */:
                s.Focus=id;


                if (s.ById.TryGetValue(id, out var fc))
                    SceneIntoView(s, fc);

                return true;

            // Ops 6 to 8 are handled by ScenePatchV2, and unknown ops are ignored.
            case 6 or 7 or 8:
                return ScenePatchV2(s, op, id, p, o, len);


            default:
                return true;
        }
    }


    /// <summary>
    /// Links a block under its parent and updates the id index, counts and derived state; false
    /// means a cap was exceeded, though the block has been added by then.
    /// </summary>
    private static bool SceneAdd(SceneTree s, SBlock b, int index)
    {
        var parent=s.Top;

        // Parent id 0 means the top; an unknown parent makes the block an orphan, which is dropped
        // and returns true without changing the counts.
        if (b.ParentId!=0)
        {
            if (!s.ById.TryGetValue(b.ParentId, out var hit))
                return true; // an orphan is dropped

            parent=hit;
        }


        b.Parent=parent;
        // Children of the top are depth 1, so the check below refuses anything deeper than 32
        // levels, before it is linked.
        b.Depth=parent==s.Top ? 1: parent.Depth+1;

        if (b.Depth > 32)
            return false; // depth cap

        // An index of -1 or past the end appends; otherwise the block is inserted at that position
        // among its siblings.
        if (index < 0 || index >= parent.Kids.Count)
            parent.Kids.Add(b);
        else
            parent.Kids.Insert(index, b);

        // Blocks with id 0 are not indexed and cannot be patched by id.
        if (b.Id!=0)
            s.ById[b.Id]=b;

        s.Count++;
        s.Bytes+=b.Bytes;

        // Derived state is set from props 81, 83 and 84, the same keys set-props refreshes.
        b.Value=b.S(81);
        b.Cur=b.Value.Length;

        b.Index=b.U(83, 0);
        if (b.Kind == 27 && b.Has(83))
            VSetSel(b, b.Index);

        b.On=b.Flag(84);


        // Over the per-tree cap = close rather than a truncated tree.
        return s.Count<=SceneMaxBlocks && s.Bytes<=SceneMaxBytes;

    }


    /// <summary>
    /// Removes the whole subtree from the index and the counts, visiting it depth-first with a
    /// stack instead of recursion; only the root is detached from its parent's kid list.
    /// </summary>
    private static void SceneRemove(SceneTree s, SBlock b)
    {
        for (var st = new Stack<SBlock>([b]); st.Count > 0;)
        {
            var x = st.Pop();
            s.ById.Remove(x.Id);
            s.Count--;
            s.Bytes -= x.Bytes;
            for (var i = x.Kids.Count-1; i>=0; i--)
                st.Push(x.Kids[i]);

        }

        b.Parent?.Kids.Remove(b);
    }


    /// <summary>
    /// SceneReady runs when a scene has all its blocks, either straight from OnScene or after the
    /// last SceneBlocks window.
    /// </summary>
    private void SceneReady()
    {

        // The blink clock's zero: the caret starts solid.
        _caretAt=DateTime.UtcNow;
        // The bump signals the finished tree before NewsReady runs.
        _sceneGen++;
        NewsReady();
    }


    private void SceneTooBig()
    {
        // The scene is dropped, the host gets a "Closed" reply with an error, and the control
        // redraws without it.
        _scene=null;
        _complete=false;
        Reply( /* cap exceeded */ "Closed;error=scene too big");
        Redraw();
    }

    // ---- Scene metrics ----

    private double SSize => _st.Size * _sScale;

    /// <summary>
    /// SU is one scene unit in device-scaled pixels: the style size times the scene scale times _u.
    /// </summary>
    private double SU => SSize * _u;

    private double SmallSize => SSize * 0.85;

    /// <summary>
    /// A negative prop is clamped to 0; a value of 2 with SSize 14 and _u 1.5 gives 42 pixels.
    /// </summary>
    private double Units(SBlock b, byte k) => Math.Max(b.F(k, 0d), 0d) * SU;

    private double FieldLineH() => FontH(Ui, SSize) + 2d * _u;

    private Color Scol(Sc i) => C(_sc[(int)i]);

    // A block's color prop; absent or flagged "none" → no color.
    private static Color? Ucol(SBlock b, byte k)
    {
        // A missing prop, or one with the None bit set, gives no color, so callers can skip
        // drawing.
        if (!b.Has(k) || (b.U32(k) & None) != 0u)
            return null;
        return C(b.U32(k));
    }

    /// <summary>
    /// Negative sizes are clamped to 0 because the WPF Rect constructor throws on them; Inset of a
    /// 10-wide rect by 8 gives width 0.
    /// </summary>
    private static Rect R(double x, double y, double w, double h)
        => new Rect(x, y, Math.Max(w, 0d), Math.Max(h, 0d));

    private static Rect Inset(Rect r, double d)
        => R(r.X + d, r.Y + d, r.Width - 2d * d, r.Height - 2d * d);

    private static Rect CenterIn(Rect r, double w, double h)
        => R(r.X + (r.Width - w) / 2d, r.Y + (r.Height - h) / 2d, w, h);

    private static bool Known(byte k)
        => k is >= 1 and <= 6 or >= 10 and <= 16 or >= 20 and <= 36;

    private static bool IsControl(byte k)
        => k is >= 20 and <= 24 or 26 or 27 or 35;

    /// <summary>
    /// Keeps kid order and leaves out kids with flag 1 or flag 90, kind 25, pop kinds, kids failing
    /// WidthOk, and kind 30 under a kind 26 parent.
    /// </summary>
    private static List<SBlock> VisibleKids(SBlock b)
    {
        var kids = new List<SBlock>(b.Kids.Count);
        foreach (var kid in b.Kids)
        {
            if (!kid.Flag(1) && kid.Kind != 25 && !IsPop(kid.Kind) && !kid.Flag(90) && WidthOk(kid)
                && (kid.Kind != 30 || b.Kind != 26))
                kids.Add(kid);
        }
        return kids;
    }

    /// <summary>
    /// Kind 1 defaults to 1 unit of padding when prop 13 is absent, the listed control kinds get
    /// none, and other kinds use prop 13 with a default of 0.
    /// </summary>
    private double Pad(SBlock b) => b.Kind switch
    {
        1 => (b.Has(13) ? Math.Max(b.F(13, 0d), 0d) : 1d) * SU,
        >= 20 and <= 27 or 30 or 33 or 35 => 0d,
        _ => Units(b, 13),
    };

    /// <summary>
    /// True for every block whose parent is not kind 2, including a block with no parent.
    /// </summary>
    private static bool RuleAcross(SBlock b) => b.Parent?.Kind != 2;
}
