namespace TERMinator.Windows.Services;

/// <summary>
/// Canonical pure mapping of a cell grid onto a client-area pixel surface (1-based terminal
/// row/col -> 0-based client pixels). Deterministic; no mutable state.
/// </summary>
public static class TapCoordinateMapper
{
    /// <summary>
    /// Map a 1-based cell rectangle onto client pixels. (row,col) is the top-left; the size is
    /// cells * cell-pixel-size.
    /// </summary>
    public static PixelRect CellsToPixels(double row, double col, double cellW, double cellH,
        double cellPixelWidth, double cellPixelHeight)
    {
        // Cell 1 maps to pixel 0: col 3 with 8 px cells gives left 16. Fractional cells pass
        // through unrounded.
        var left = (col - 1d) * cellPixelWidth;
        var top = (row - 1d) * cellPixelHeight;
        // Size is cell count times cell size: 4 cells of 8 px are 32 px wide.
        var width = cellW * cellPixelWidth;
        var height = cellH * cellPixelHeight;
        return new PixelRect(left, top, width, height);
    }

    public record PixelRect(double Left, double Top, double Width, double Height);
}
