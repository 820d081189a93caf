using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TERMinator.Linux.RainwireWm;

/// <summary>
/// A grid of text-mode cells, each a CP437 glyph with packed ARGB colours, drawn with
/// the board's font and stretched over the control's bounds. A colour of 0 is
/// transparent, so unset cells let what lies beneath show through.
/// </summary>
public sealed class WmCellView : Control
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

    /// <summary>The cell under a point in this control; off the grid it runs past the edges.</summary>
    public (int Col, int Row) CellAt(Point p) =>
        ((int)Math.Floor(p.X * Cols / Bounds.Width), (int)Math.Floor(p.Y * Rows / Bounds.Height));

    public override void Render(DrawingContext dc)
    {
        if (Cols == 0 || Rows == 0)
            return;
        var font = _font();
        var cellH = font?.Height ?? 16;
        var size = new PixelSize(Cols * 8, Rows * cellH);
        if (_bitmap == null || _bitmap.PixelSize != size)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            _dirty = true;
        }
        if (_dirty)
        {
            var px = new int[size.Width * size.Height];
            for (var i = 0; i < _cells.Length; i++)
                WmPaint.Glyph(px, size.Width, i % Cols, i / Cols, _cells[i].Ch, _cells[i].Fg, _cells[i].Bg, font, cellH, false);
            using (var fb = _bitmap.Lock())
                for (var y = 0; y < size.Height; y++)
                    Marshal.Copy(px, y * size.Width, fb.Address + y * fb.RowBytes, size.Width);
            _dirty = false;
        }
        var bounds = new Rect(Bounds.Size);
        using (dc.PushRenderOptions(new RenderOptions
            { BitmapInterpolationMode = WmPaint.Smooth ? BitmapInterpolationMode.HighQuality : BitmapInterpolationMode.None }))
            dc.DrawImage(_bitmap, bounds);
        // Without a font the glyphs are written over their backgrounds as text.
        if (font == null)
            DrawText(dc, _cells, Cols, Bounds.Width / Cols, Bounds.Height / Rows);
    }

    /// <summary>Each cell's character centred in its cell, for when there is no font.</summary>
    internal static void DrawText(DrawingContext dc, WmTerminal.Cell[] cells, int cols, double cw, double ch)
    {
        for (var i = 0; i < cells.Length; i++)
        {
            if (cells[i].Ch is 0 or 32)
                continue;
            var t = new FormattedText(Cp437.ToChar(cells[i].Ch).ToString(), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, ch * 0.8, WmLook.Solid(cells[i].Fg));
            dc.DrawText(t, new Point((i % cols + 0.5) * cw - t.Width / 2, (i / cols + 0.5) * ch - t.Height / 2));
        }
    }
}
