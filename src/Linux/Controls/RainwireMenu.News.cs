/*
 * Receives the header and body message pairs for long reading pages, readers, consoles, documents,
 * charts and forms. Each header handler reads its colours and strings, clears its collection and
 * sets a wanted count. Each body handler appends rows only when the chunk's offset equals the
 * current count. Once the count reaches the wanted number, NewsReady or ListReady runs, but only
 * if the current menu is of that kind. Pictures may load an image from the message path, keeping
 * the last loaded image cached, and may wait for a Chart message before they count as ready.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;

namespace TERMinator.Linux.Controls;

/// <summary>
/// The reading pages, lists, pictures, charts and forms.
/// </summary>
public sealed partial class RainwireMenu
{
    /// <summary>
    /// Layout: limit at 4, colour count at 6, "earlier" text length at 7, footer length at 8, stat
    /// group count at 9, and a flags word at 10 whose bit 0 enables links.
    /// </summary>
    private void OnNews(byte[] p)
    {
        // Limit is CLAMPED to MaxNews for the same reason as the item count.
        int o = 4;
        int limit = U16(p, o), nc = p[o + 2], nh = p[o + 3], fc = p[o + 4], nst = p[o + 5];
        _newsLinks = (U16(p, o + 6) & 1) != 0;
        o += 8;
        // Colours beyond the 13 kept are still stepped over, so the strings that follow stay
        // aligned.
        for (int i = 0; i < nc; i++) { if (i < 13) _nc[i] = U32(p, o) & 0xffffff; o += 4; }
        _earlier = Str(p, ref o, nh);
        _foot    = Str(p, ref o, fc);
        var all = new List<NewsStat[]>();
        // At most 4 stat groups are read. Each has a row count, then rows made of a 4-byte head
        // (flag, two text lengths) and two strings; only the first 8 rows are kept, but every row
        // is consumed.
        for (int i = 0; i < nst && i < 4 && o < p.Length; i++)
        {
            int nr = p[o++];
            var stat = new List<NewsStat>();
            for (int k = 0; k < nr && o + 4 <= p.Length; k++)
            {
                byte f = p[o]; int a = p[o + 1], l = p[o + 2];
                o += 4;
                string s = Str(p, ref o, a), w = Str(p, ref o, l);
                if (k < 8) stat.Add(new NewsStat((f & 1) != 0, s, w));
            }
            all.Add(stat.ToArray());
        }
        _stats = all.ToArray();
        _news.Clear();
        _newsWant = Math.Min(limit, MaxNews);
        _layoutKey = default;
        // A limit of zero means no NewsItems will follow, so the page is ready right away.
        if (_isNews && _newsWant == 0) NewsReady();
    }

    private void OnNewsItems(byte[] p)
    {
        int offset = U16(p, 4), n = U16(p, 6);
        int o = 8;
        // A chunk is dropped if the header has not arrived (-1) or if its offset is not the
        // current count. With 10 items held, a repeated chunk at offset 0 or a skipped-ahead chunk
        // at 12 is ignored.
        if (_newsWant < 0 || offset != _news.Count) return;
        for (int i = 0; i < n && _news.Count < _newsWant; i++)
        {
            // Each item has a 4-byte head: marker length, span count and a 16-bit count at +2,
            // followed by the marker and two span runs.
            int ml = p[o], spans = p[o + 1], li = U16(p, o + 2);
            o += 4;
            string marker = Str(p, ref o, ml);
            var text = ReadSpans(p, ref o, spans);
            _news.Add(new NewsItem(marker, text, ReadSpans(p, ref o, li)));
        }
        if (_isNews && _news.Count >= _newsWant) NewsReady();
    }

    /// <summary>A READER page: a header and up to 2000 wrapped lines.</summary>
    private void OnPage(byte[] p)
    {
        // The line count is at 4, the colour count at 6 and the header span count at 7; data
        // starts at 12.
        int o = 4;
        int lines = U16(p, o), nc = p[o + 2], hs = p[o + 3];
        o += 8;
        for (int i = 0; i < nc; i++) { if (i < 7) _pc[i] = U32(p, o) & 0xffffff; o += 4; }
        _pageHdr = ReadSpans(p, ref o, hs);
        _lines.Clear();
        _linesWant = Math.Min(lines, 2000);
        if (_isPage && _linesWant == 0) NewsReady();
    }

    private void OnPageLines(byte[] p)
    {
        int offset = U16(p, 4), n = U16(p, 6);
        int o = 8;
        if (_linesWant < 0 || offset != _lines.Count) return;
        // Reading stops at the wanted count or at the end of the payload, whichever comes first.
        for (int i = 0; i < n && _lines.Count < _linesWant && o < p.Length; i++)
        {
            int ns = p[o++];
            _lines.Add(ReadSpans(p, ref o, ns));
        }
        if (_isPage && _lines.Count >= _linesWant) NewsReady();
    }

    // ----------------------------------------------------------------------------------------
    //  Lists
    // ----------------------------------------------------------------------------------------

    /// <summary>
    /// A CONSOLE.  Columns, rows with span cells, an empty text, a footer
    /// and a line of keys.
    /// </summary>
    private void OnList(byte[] p)
    {
        // Header: row limit at 4, start at 6, column count at 8, colour count at 9, list flags at
        // 10, four text lengths at 11–14, data from 16.
        int o = 4;
        int limit = U16(p, o), start = U16(p, o + 2);
        int ncols = p[o + 4], nc = p[o + 5];
        _lflags   = p[o + 6];
        int el = p[o + 7], fl = p[o + 8], kl = p[o + 9];
        int dl = p[o + 10];
        o += 12;
        for (int i = 0; i < nc; i++) { if (i < 10) _lc[i] = U32(p, o) & 0xffffff; o += 4; }
        var cols = new List<(int, string)>();
        // Each column has a 2-byte head (an alignment byte and the length of its heading text);
        // only the first 16 are kept, but all are consumed.
        for (int i = 0; i < ncols && o + 2 <= p.Length; i++)
        {
            int al = p[o], w = p[o + 1]; o += 2;
            string h = Str(p, ref o, w);
            if (i < 16) cols.Add((al, h));
        }
        _cols = cols.ToArray();
        _lempty  = Str(p, ref o, el);
        _lfooter = Str(p, ref o, fl);
        _lkeys   = Str(p, ref o, kl);
        _ledge   = Str(p, ref o, dl);
        _lstart  = start;
        _rows.Clear();
        _rowsWant = Math.Min(limit, MaxList);
        if (_isList && _rowsWant == 0) ListReady();
    }

    private void OnListItems(byte[] p)
    {
        int offset = U16(p, 4), n = U16(p, 6);
        int o = 8;
        if (_rowsWant < 0 || offset != _rows.Count) return;
        // A row needs its full 8-byte head before it is read.
        for (int i = 0; i < n && _rows.Count < _rowsWant && o + 8 <= p.Length; i++)
        {
            var row = new LRow { Flags = p[o], Indent = p[o + 1] };
            int ml = p[o + 2], sl = p[o + 3], nc = p[o + 4];
            o += 8;
            row.Mark = Str(p, ref o, ml);
            row.Sub  = Str(p, ref o, sl);
            var cells = new Span[nc][];
            for (int k = 0; k < nc; k++)
            {
                // A missing span-count byte at the end of the payload is read as zero spans.
                int spans = o < p.Length ? p[o++] : 0;
                cells[k] = ReadSpans(p, ref o, spans);
            }
            row.Cols = cells;
            _rows.Add(row);
        }
        if (_isList && _rows.Count >= _rowsWant) ListReady();
    }

    // ----------------------------------------------------------------------------------------
    //  Pictures
    // ----------------------------------------------------------------------------------------

    /// <summary>A DOCUMENT: optional image, a tab row, heads and notes.</summary>
    private void OnPicture(byte[] p, string? path)
    {
        int o = 4;
        // Lines shares the enclosing cursor o, so each call advances the same read position. It
        // keeps at most 16 lines but consumes all n.
        Span[][] Lines(int n)
        {
            var list = new List<Span[]>();
            for (int i = 0; i < n && o < p.Length; i++) { var ns = p[o++]; var line = ReadSpans(p, ref o, ns); if (list.Count < 16) list.Add(line); }
            return list.ToArray();
        }
        // The counts for labels, the selected tab, heads, notes and colours sit at 4–8, the
        // content kind at 9, the flags at 10; data starts at 12.
        int spans = p[o], tab = p[o + 1], heads = p[o + 2], notes = p[o + 3];
        int tabs  = p[o + 4];
        _hasChart = p[o + 5] == 1;                   // 1 = chart, 2 = image
        _picSmooth = (p[o + 6] & 1) != 0;            // bit 0 = smooth
        // An image is loaded only for kind 2 with a path given; otherwise any previous image is
        // dropped.
        _picImage = p[o + 5] == 2 && path != null ? LoadPicImage(path) : null;
        o += 8;
        for (int i = 0; i < tabs; i++) { if (i < 10) _xc[i] = U32(p, o) & 0xffffff; o += 4; }
        var ts = new List<string>();
        // The count at offset 4 sets how many length-prefixed strings are read; at most 16 become
        // tab labels.
        for (int i = 0; i < spans && o < p.Length; i++) { var n = p[o++]; var t = Str(p, ref o, n); if (ts.Count < 16) ts.Add(t); }
        _tabs = ts.ToArray();
        _tab = tab;
        _heads = Lines(heads); _notes = Lines(notes);
        _chart = null;                               // a document is not a chart
        // When a chart is expected, readiness waits for the Chart message, which calls NewsReady
        // itself.
        if (_isPic && !_hasChart) NewsReady();
    }

    /// <summary>
    /// Load the image for a PICTURE.  The last loaded path is remembered, so the same image
    /// is not read twice.  A missing or unreadable file returns null.
    /// </summary>
    private Bitmap? LoadPicImage(string path)
    {
        // A cache hit needs the same path and a still-held image. OnMenu clears _picImage for each
        // new picture menu, so that menu reads the file again.
        if (path == _picImagePath && _picImage is not null) return _picImage;   // cached: free
        try
        {
            var b = new Bitmap(Path.GetFullPath(path));
            // The path is recorded only after a successful load, and any failure forgets it.
            _picImagePath = path;
            return b;
        }
        catch (Exception) { _picImagePath = null; return null; }
    }

    private static double F32(byte[] p, int o)
    {
        // The 32 bits are reinterpreted as an IEEE single; non-finite values become 0.
        float f = BitConverter.Int32BitsToSingle((int)U32(p, o));
        return float.IsFinite(f) ? f : 0;           // NaN or Inf over the wire would keep a range bar full
    }

    private void OnChart(byte[] p)
    {
        int o = 4;
        string[] Strings(int n)
        {
            var list = new List<string>();
            for (int i = 0; i < n && o < p.Length; i++) { var l = p[o++]; var s = Str(p, ref o, l); list.Add(s); }
            return list.ToArray();
        }
        // Head: kind at 4, series count at 5, label count at 6, row and column label counts at 8
        // and 9, every at 10, unit length at 11, max at 12, value at 16; data from 20.
        var c = new Chart { Kind = (Ck)p[o], Every = p[o + 6], Max = F32(p, o + 8), Value = F32(p, o + 12) };
        int s = p[o + 1]; int n = U16(p, o + 2);
        int r = p[o + 4], co = p[o + 5], ul = p[o + 7];
        o += 16;
        c.Unit = Str(p, ref o, ul);
        c.Labels = Strings(n);
        var list = new List<(Avalonia.Media.Color, string, double[])>();
        // At most 8 series are read, each with an 8-byte head (RGB colour, name length), then one
        // float per label.
        for (int i = 0; i < s && i < 8 && o + 8 <= p.Length; i++)
        {
            var col = C(U32(p, o) & 0xffffff); int nl = p[o + 4]; o += 8;
            var name = Str(p, ref o, nl);
            var vals = new double[c.Labels.Length];
            // Values missing at the end of the payload stay 0.
            for (int j = 0; j < vals.Length && o + 4 <= p.Length; j++) { vals[j] = F32(p, o); o += 4; }
            list.Add((col, name, vals));
        }
        c.Series = list.ToArray();
        c.RowL = Strings(r); c.ColL = Strings(co);
        // The heat grid holds one value per row label and column label pair: 3 row labels and 4
        // column labels give 12 values.
        c.Heat = new double[c.RowL.Length * c.ColL.Length];
        for (int i = 0; i < c.Heat.Length && o + 4 <= p.Length; i++) { c.Heat[i] = F32(p, o); o += 4; }
        _chart = c;
        if (_isPic) NewsReady();
        Redraw();
    }

    // ----------------------------------------------------------------------------------------
    //  Forms
    // ----------------------------------------------------------------------------------------
    private void OnForm(byte[] p)
    {
        int o = 4;
        // Field count at 4, the byte stored in _fact at 5, colour count at 6, hint length at 7,
        // error length at 8; data from 12.
        int fcount = p[o], ed = p[o + 1], nc = p[o + 2], hl = p[o + 3], el = p[o + 4];
        o += 8;
        for (int i = 0; i < nc; i++) { if (i < 11) _fc[i] = U32(p, o) & 0xffffff; o += 4; }
        _fhint = Str(p, ref o, hl);
        _ferr  = Str(p, ref o, el);
        // A new form header discards the old fields and their hit areas before at most 32 fields
        // are expected.
        _fields.Clear(); _formHits.Clear();
        _fieldsWant = Math.Min(fcount, 32);
        _fact = ed;
    }
}
