using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.Controls;

/// <summary>
/// The reading pages, lists, pictures, charts and forms: their frame handlers.
/// </summary>
public sealed partial class RainwireMenu : Grid
{
    private void OnNews(byte[] p)
    {
        int o = 4;
        int limit = U16(p, o), nc = p[o + 2], nh = p[o + 3], fc = p[o + 4], nst = p[o + 5];
        _newsLinks = (U16(p, o + 6) & 1) != 0;
        o += 8;
        // Only the first 13 colours are stored, but every colour sent is skipped so the strings
        // after them line up.
        for (int i = 0; i < nc; i++) { if (i < 13) _nc[i] = U32(p, o) & 0xffffff; o += 4; }
        _earlier = Str(p, ref o, nh);
        _foot = Str(p, ref o, fc);
        var all = new List<NewsStat[]>();
        // At most 4 stat groups of 8 rows are kept; rows beyond 8 are still read so the offset
        // stays right.
        for (int i = 0; i < nst && i < 4 && o < p.Length; i++)
        {
            int nr = p[o++];
            var stat = new List<NewsStat>();
            for (int k = 0; k < nr && o + 4 <= p.Length; k++)
            {
                // Each stat row has a 4-byte head: flags, key length, value length and one unused
                // byte.
                byte f = p[o]; int a = p[o + 1], l = p[o + 2];
                o += 4;
                string s = Str(p, ref o, a), w = Str(p, ref o, l);
                if (k < 8) stat.Add(new NewsStat((f & 1) != 0, s, w));
            }
            all.Add(stat.ToArray());
        }
        _stats = all;
        _news.Clear();
        // A zero limit means nothing follows, so the page is ready now.
        _newsWant = Math.Min(limit, MaxNews);
        _newsLaidW = -1;
        if (_isNews && _newsWant == 0) NewsReady();
    }

    private void OnNewsItems(byte[] p)
    {
        int offset = U16(p, 4), n = U16(p, 6);
        int o = 8;
        // Chunks must arrive in order: one whose offset is not the current count, or that comes
        // before the header, is dropped whole.
        if (_newsWant < 0 || offset != _news.Count) return;
        for (int i = 0; i < n && _news.Count < _newsWant; i++)
        {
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
        for (int i = 0; i < n && _lines.Count < _linesWant && o < p.Length; i++)
        {
            int ns = p[o++];
            _lines.Add(ReadSpans(p, ref o, ns));
        }
        if (_isPage && _lines.Count >= _linesWant) NewsReady();
    }

    /// <summary>
    /// A CONSOLE.  Columns, rows with span cells, an empty text, a footer and a line of keys.
    /// </summary>
    private void OnList(byte[] p)
    {
        int o = 4;
        int limit = U16(p, o), start = U16(p, o + 2);
        int ncols = p[o + 4], nc = p[o + 5];
        _lflags = p[o + 6];
        int el = p[o + 7], fl = p[o + 8], kl = p[o + 9];
        int dl = p[o + 10];
        o += 12;
        for (int i = 0; i < nc; i++) { if (i < 10) _lc[i] = U32(p, o) & 0xffffff; o += 4; }
        var cols = new List<(int, string)>();
        // Each column is a width byte and a header length, then the header. Only the first 16
        // are kept.
        for (int i = 0; i < ncols && o + 2 <= p.Length; i++)
        {
            int chars = p[o], w = p[o + 1]; o += 2;
            string h = Str(p, ref o, w);
            if (i < 16) cols.Add((chars, h));
        }
        _lcols = cols.ToArray();
        _lempty = Str(p, ref o, el);
        _lfooter = Str(p, ref o, fl);
        _lkeys = Str(p, ref o, kl);
        _ledge = Str(p, ref o, dl);
        _lstart = start;
        _rows.Clear();
        _rowsWant = Math.Min(limit, 500);
        if (_isList && _rowsWant == 0) ListReady();
    }

    private void OnListItems(byte[] p)
    {
        int offset = U16(p, 4), n = U16(p, 6);
        int o = 8;
        if (_rowsWant < 0 || offset != _rows.Count) return;
        // A row needs its full 8-byte head in the payload, or the rest of the chunk is dropped.
        for (int i = 0; i < n && _rows.Count < _rowsWant && o + 8 <= p.Length; i++)
        {
            var row = new LRow { Flags = p[o], Indent = p[o + 1] };
            int ml = p[o + 2], sl = p[o + 3], nc = p[o + 4];
            o += 8;
            row.Mark = Str(p, ref o, ml);
            row.Sub = Str(p, ref o, sl);
            var cells = new Span[nc][];
            for (int k = 0; k < nc; k++)
            {
                int spans = o < p.Length ? p[o++] : 0;
                cells[k] = ReadSpans(p, ref o, spans);
            }
            row.Cols = cells;
            _rows.Add(row);
        }
        if (_isList && _rows.Count >= _rowsWant) ListReady();
    }

    // Bit 0 of a row's flags marks it as not pickable.
    private bool RowOk(int i) => i >= 0 && i < _rows.Count && (_rows[i].Flags & 1) == 0;

    // Land the LIST cursor on the first pickable row when the page completes.
    private void ListReady()
    {
        _lsel = _lstart < _rows.Count ? _lstart : 0;
        while (_lsel < _rows.Count - 1 && !RowOk(_lsel)) _lsel++;
        NewsReady();
        _listSnap = true;
    }

    // A completed page starts at the top.
    private void NewsReady() { _complete = true; _scroll = _scrollTo = 0; _newsLaidW = -1; }

    /// <summary>A DOCUMENT: optional image, a tab row, heads and notes.</summary>
    private void OnPicture(byte[] p, string? path)
    {
        int o = 4;
        // Reads n span lines, keeping at most 16 but still consuming every line sent.
        Span[][] Lines(int n)
        {
            var list = new List<Span[]>();
            for (int i = 0; i < n && o < p.Length; i++) { var ns = p[o++]; var line = ReadSpans(p, ref o, ns); if (list.Count < 16) list.Add(line); }
            return list.ToArray();
        }
        int tabCount = p[o], tab = p[o + 1], heads = p[o + 2], notes = p[o + 3];
        int nc = p[o + 4];
        _hasChart = p[o + 5] == 1;                   // 1 = chart, 2 = image
        _picSmooth = (p[o + 6] & 1) != 0;            // bit 0 = smooth
        _picImage = p[o + 5] == 2 && path != null ? LoadPicImage(path) : null;
        o += 8;
        for (int i = 0; i < nc; i++) { if (i < 10) _xc[i] = U32(p, o) & 0xffffff; o += 4; }
        var ts = new List<string>();
        for (int i = 0; i < tabCount && o < p.Length; i++) { var n = p[o++]; var t = Str(p, ref o, n); if (ts.Count < 16) ts.Add(t); }
        _tabs = ts.ToArray();
        _tab = tab;
        _heads = Lines(heads); _notes = Lines(notes);
        _chart = null;                               // a document is not a chart
        // With no chart to wait for, the picture is ready now. Otherwise OnChart makes it ready.
        if (_isPic && !_hasChart) NewsReady();
    }

    /// <summary>
    /// The image for a PICTURE; the last loaded path is remembered, so the same image is not read
    /// twice. A missing or unreadable file gives null.
    /// </summary>
    private BitmapSource? LoadPicImage(string path)
    {
        if (path == _picImagePath && _picImage is not null) return _picImage;
        var b = SceneLoadImage(path);
        _picImagePath = b != null ? path : null;
        return b;
    }

    private static double F32(byte[] p, int o)
    {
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
        var c = new Chart { Kind = p[o], Every = p[o + 6], Max = F32(p, o + 8), Value = F32(p, o + 12) };
        int s = p[o + 1]; int n = U16(p, o + 2);
        int r = p[o + 4], co = p[o + 5], ul = p[o + 7];
        o += 16;
        c.Unit = Str(p, ref o, ul);
        c.Labels = Strings(n);
        // Up to 8 series, each with an 8-byte head: colour, name length, then padding; one value
        // per label.
        for (int i = 0; i < s && i < 8 && o + 8 <= p.Length; i++)
        {
            var col = C(U32(p, o) & 0xffffff); int nl = p[o + 4]; o += 8;
            var name = Str(p, ref o, nl);
            var vals = new double[c.Labels.Length];
            for (int j = 0; j < vals.Length && o + 4 <= p.Length; j++) { vals[j] = F32(p, o); o += 4; }
            c.Series.Add((col, name, vals));
        }
        c.RowL = Strings(r); c.ColL = Strings(co);
        // The heat grid is rows by columns, filled row-major as far as the payload reaches.
        c.Heat = new double[c.RowL.Length * c.ColL.Length];
        for (int i = 0; i < c.Heat.Length && o + 4 <= p.Length; i++) { c.Heat[i] = F32(p, o); o += 4; }
        _chart = c;
        if (_isPic) NewsReady();
        Redraw();
    }

    private void OnForm(byte[] p)
    {
        int o = 4;
        int fcount = p[o], ed = p[o + 1], nc = p[o + 2], hl = p[o + 3], el = p[o + 4];
        o += 8;
        for (int i = 0; i < nc; i++) { if (i < 11) _fc[i] = U32(p, o) & 0xffffff; o += 4; }
        _fhint = Str(p, ref o, hl);
        _ferr = Str(p, ref o, el);
        _fields.Clear(); _fieldHits.Clear();
        _fieldsWant = Math.Min(fcount, 32);
        _formField = ed;
    }

    private void OnFormFields(byte[] p)
    {
        int count = U16(p, 4), nspans = U16(p, 6);
        int off = 8;
        // A slice only applies when a form is expected and its start count matches what is held.
        if (_fieldsWant < 0 || count != _fields.Count) return;
        for (int i = 0; i < nspans && _fields.Count < _fieldsWant && off + 12 <= p.Length; i++)
        {
            var f = new FField { Flags = p[off], Max = U16(p, off + 2) };
            int ll = p[off + 1], vlen = U16(p, off + 4), vcur = U16(p, off + 6);
            int hl = p[off + 8], sif = p[off + 9], nc = p[off + 10];
            off += 12;
            f.Label = Str(p, ref off, ll);
            f.Value = Str(p, ref off, vlen);
            f.Help = Str(p, ref off, hl);
            f.SubmitIf = Str(p, ref off, sif);
            var cs = new List<string>();
            for (int j = 0; j < nc && off < p.Length; j++)
            {
                int k = p[off++];
                string c = Str(p, ref off, k);
                if (cs.Count < 32) cs.Add(c);
            }
            f.Choices = cs.ToArray();
            // The caret starts at the end and backs up vcur characters, stepping over surrogate
            // pairs whole.
            f.Cur = f.Value.Length;
            for (int u = 0; u < vcur && f.Cur > 0; u++)
                f.Cur -= f.Cur >= 2 && char.IsLowSurrogate(f.Value[f.Cur - 1]) ? 2 : 1;
            _fields.Add(f);
        }
        if (_isForm && _fields.Count >= _fieldsWant)
        {
            _formField = Math.Clamp(_formField, 0, Math.Max(_fields.Count - 1, 0));
            NewsReady();
            _caretAt = DateTime.UtcNow; // caret on at first paint
        }
    }
}
