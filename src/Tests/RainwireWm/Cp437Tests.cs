/*
 * Checks that the CP437 line-drawing bytes map to Unicode characters and back unchanged, and that
 * a character outside the code page has no byte, which WmTheme.Cp writes as '?'.
 */
using TERMinator.Linux.RainwireWm;
using Xunit;

namespace TERMinator.Tests.RainwireWm;

public class Cp437Tests
{
    [Fact]
    public void BoxDrawing_RoundTrips()
    {
        // 0xB3..0xDA are the single and double line pieces.
        for (var b = 0xB3; b <= 0xDA; b++)
            Assert.Equal((byte)b, Cp437.FromChar(Cp437.ToChar((byte)b)));
        Assert.Equal('╔', Cp437.ToChar(0xC9));
        // WmTheme.Cp gives one CP437 byte per character, in the string's order.
        Assert.Equal([0xC9, 0xCD, 0xBB, 0xBA, 0xC8, 0xBC], WmTheme.Cp("╔═╗║╚╝"));
    }

    [Fact]
    public void CharacterOutsideThePage_HasNoByte()
    {
        Assert.Null(Cp437.FromChar('€'));
        Assert.Equal((byte)'?', WmTheme.Cp("€")[0]);
    }
}
