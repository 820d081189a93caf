using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.RainwireWm;

/// <summary>
/// A grid of text-mode cells, each a CP437 glyph with packed ARGB colours, drawn with
/// the board's font and stretched over the element's bounds. A colour of 0 is
/// transparent, so unset cells let what lies beneath show through.
/// </summary>
public sealed class WmCellView : FrameworkElement
{
    readonly Func<WmFont?> _font;
    WmTerminal.Cell[] _cells = [];
    WriteableBitmap? _bitmap;
    bool _dirty;

    public WmCellView(Func<WmFont?> font)
    {
        _font = font;
    }

    public int Cols { get; private set; }
    public int Rows { get; private set; }

    /// <summary>A new size clears every cell.</summary>
    public void Resize(int cols, int rows)
    {
        if (cols == Cols && rows == Rows)
            return;
        Cols = cols;
        Rows = rows;
        _cells = new WmTerminal.Cell[cols * rows];
        Clear(0);
    }

    public void Clear(int bg) => Fill(0, 0, Cols, Rows, bg, bg);

    /// <summary>Blanks a rectangle of cells; the part off the grid is dropped.</summary>
    public void Fill(int x, int y, int w, int h, int fg, int bg)
    {
        for (var row = y; row < y + h; row++)
            for (var col = x; col < x + w; col++)
                Put(col, row, 32, fg, bg);
    }

    /// <summary>Sets one cell; a cell off the grid is ignored.</summary>
    public void Put(int x, int y, byte glyph, int fg, int bg)
    {
        if (x < 0 || y < 0 || x >= Cols || y >= Rows)
            return;
        _cells[y * Cols + x] = new WmTerminal.Cell { Ch = glyph, Fg = fg, Bg = bg };
        Refresh();
    }

    /// <summary>Writes CP437 bytes along a row from (x, y), cut at the right edge.</summary>
    public void Text(int x, int y, ReadOnlySpan<byte> cp437, int fg, int bg)
    {
        for (var i = 0; i < cp437.Length; i++)
            Put(x + i, y, cp437[i], fg, bg);
    }

    public void Text(int x, int y, string text, int fg, int bg) => Text(x, y, WmTheme.Cp(text), fg, bg);

    /// <summary>Repaints, with the font as it is now.</summary>
    public void Refresh()
    {
        _dirty = true;
        InvalidateVisual();
    }

    /// <summary>The cell under a point in this element; off the grid it runs past the edges.</summary>
    public (int x, int y) CellAt(Point p) =>
        ((int)Math.Floor(p.X * Cols / ActualWidth), (int)Math.Floor(p.Y * Rows / ActualHeight));

    protected override void OnRender(DrawingContext dc)
    {
        if (Cols == 0 || Rows == 0)
            return;
        var font = _font();
        var cellH = font?.Height ?? 16;
        int pw = Cols * 8, ph = Rows * cellH;
        if (_bitmap == null || _bitmap.PixelWidth != pw || _bitmap.PixelHeight != ph)
        {
            _bitmap = new WriteableBitmap(pw, ph, 96, 96, PixelFormats.Bgra32, null);
            _dirty = true;
        }
        if (_dirty)
        {
            var px = new int[pw * ph];
            for (var i = 0; i < _cells.Length; i++)
                WmPaint.Glyph(px, pw, i % Cols, i / Cols, _cells[i].Ch, _cells[i].Fg, _cells[i].Bg, font, cellH, false);
            _bitmap.WritePixels(new Int32Rect(0, 0, pw, ph), px, pw * 4, 0);
            _dirty = false;
        }
        WmPaint.Cells(dc, _bitmap, new Rect(RenderSize));
        // Without a font the glyphs are written over their backgrounds as text.
        if (font == null)
            DrawText(dc, _cells, Cols, ActualWidth / Cols, ActualHeight / Rows);
    }

    /// <summary>Each cell's character centred in its cell, for when there is no font.</summary>
    internal static void DrawText(DrawingContext dc, WmTerminal.Cell[] cells, int cols, double cw, double ch)
    {
        for (var i = 0; i < cells.Length; i++)
        {
            if (cells[i].Ch is 0 or 32)
                continue;
            var t = new FormattedText(Cp437.ToChar(cells[i].Ch).ToString(), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, WmLook.Label, ch * 0.8, WmLook.Solid(cells[i].Fg), 1);
            dc.DrawText(t, new Point((i % cols + 0.5) * cw - t.Width / 2, (i / cols + 0.5) * ch - t.Height / 2));
        }
    }
}
