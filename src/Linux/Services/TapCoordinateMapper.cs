namespace TERMinator.Linux.Services;

/// <summary>
/// Pure cell→pixel geometry for multiplayer tap routing. Kept free of Avalonia and
/// EmuThread types so it is trivially unit-testable and usable from both the Control (UI thread)
/// and the trace handler (EmuThread).
///
/// Convention: the cell grid is 1-BASED — the game's cursor is at row 1 col 1
/// top-left, so the first playfield cell is (1,1) and the last is (height,width). Mapping a cell
/// to a pixel rect is offset by one cell.
/// </summary>
public static class TapCoordinateMapper
{
    /// <summary>
    /// Pixel rect of a 1-BASED cell index. First cell (1,1) maps to pixel (0,0).
    /// </summary>
    public static PixelRect CellsToPixels(double row, double col,
        double cellW, double cellH, double cellPixelWidth, double cellPixelHeight)
    {
        // Subtracting one converts the 1-based cell to a 0-based offset; with 8-pixel cells,
        // column 3 starts at pixel 16.
        double left = (col - 1.0) * cellPixelWidth;
        double top = (row - 1.0) * cellPixelHeight;
        // Width and height scale by the span in cells without any offset, so a 2x1 span of 8x16
        // cells is 16x16 pixels.
        double width = cellW * cellPixelWidth;
        double height = cellH * cellPixelHeight;
        return new PixelRect(left, top, width, height);
    }

    /// <summary>
    /// Doubles are kept throughout so fractional cell sizes and spans are not rounded before
    /// routing.
    /// </summary>
    public record PixelRect(double Left, double Top, double Width, double Height);
}
