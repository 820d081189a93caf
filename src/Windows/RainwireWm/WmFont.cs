namespace TERMinator.Windows.RainwireWm;

/// <summary>
/// A bitmap font: 256 glyphs, 8 pixels wide and however many rows high,
/// one byte per row, most significant bit leftmost.
/// </summary>
public sealed class WmFont
{
    /// <summary>
    /// Height bytes per glyph, so glyph g starts at g * Height.
    /// </summary>
    public byte[] Data { get; init; } = Array.Empty<byte>();
    public int Height { get; init; } = 16;
}
