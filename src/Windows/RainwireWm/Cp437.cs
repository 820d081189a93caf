namespace TERMinator.Windows.RainwireWm;

/// <summary>
/// Code page 437, the PC's character set: what a window's cells and the theme's
/// glyphs hold, turned to and from Unicode.
/// </summary>
public static class Cp437
{
    /// <summary>
    /// The 256 characters in byte order. 0 stays NUL; 1 to 31 and 127 are the PC's
    /// picture glyphs, as the screen shows them.
    /// </summary>
    const string Table =
        "\0☺☻♥♦♣♠•◘○◙♂♀♪♫☼►◄↕‼¶§▬↨↑↓→←∟↔▲▼" +
        " !\"#$%&'()*+,-./0123456789:;<=>?" +
        "@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_" +
        "`abcdefghijklmnopqrstuvwxyz{|}~⌂" +
        "ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜ¢£¥₧ƒ" +
        "áíóúñÑªº¿⌐¬½¼¡«»░▒▓│┤╡╢╖╕╣║╗╝╜╛┐" +
        "└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌█▄▌▐▀" +
        "αßΓπΣσµτΦΘΩδ∞φε∩≡±≥≤⌠⌡÷≈°∙·√ⁿ²■\u00A0";

    static readonly Dictionary<char, byte> Bytes =
        Enumerable.Range(0, 256).ToDictionary(b => Table[b], b => (byte)b);

    public static char ToChar(byte b) => Table[b];

    /// <summary>The byte for a character, or null when code page 437 has none.</summary>
    public static byte? FromChar(char c) => Bytes.TryGetValue(c, out var b) ? b : null;
}
