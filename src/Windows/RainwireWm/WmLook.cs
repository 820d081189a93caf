using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TERMinator.Windows.RainwireWm;

/// <summary>The graphical look's palette and type: the theme's packed ARGB colours
/// as brushes, and the faces the drawn chrome writes with.</summary>
public static class WmLook
{
    /// <summary>Drawn frames, bar and menu instead of CP437 cells.</summary>
    public static bool Graphical { get; set; }

    public static readonly Typeface Title = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    public static readonly Typeface Label = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    public static readonly Typeface Bold = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>A packed ARGB colour, its alpha scaled by <paramref name="alpha"/>.</summary>
    public static Color C(int argb, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round((argb >> 24 & 0xFF) * alpha), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static Brush Solid(int argb) => new SolidColorBrush(C(argb));

    public static Brush Soft(int argb, double alpha) => new SolidColorBrush(C(argb, alpha));

    /// <summary>The colour taken <paramref name="amount"/> of the way to white.</summary>
    public static Brush Light(int argb, double amount) => Solid(Mix(argb, -1, amount));

    /// <summary>A top-down gradient: lit by <paramref name="amount"/> at the top, shaded
    /// by as much at the bottom.</summary>
    public static Brush Sheen(int argb, double amount) => new LinearGradientBrush
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(0, 1),
        GradientStops =
        {
            new GradientStop(C(Mix(argb, -1, amount)), 0),
            new GradientStop(C(Mix(argb, unchecked((int)0xFF000000), amount)), 1),
        },
    };

    /// <summary>The theme's accent, see-through by <paramref name="alpha"/>; a left-to-right
    /// gradient when the theme names a second focus colour.</summary>
    public static Brush Tint(WmTheme theme, double alpha)
    {
        var a = Accent(theme).Base;
        return new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops =
            {
                new GradientStop(C(a, alpha), 0),
                new GradientStop(C(theme.FocusBg2 ?? a, alpha), 1),
            },
        };
    }

    /// <summary>The accent is the focused title's colour; Light is it halfway to white.</summary>
    public static (int Base, int Light) Accent(WmTheme theme) => (theme.FocusBg, Mix(theme.FocusBg, -1, 0.5));

    /// <summary>A font size as a fraction of the cell height.</summary>
    public static double Size(double cellH, double fraction) => Math.Max(1, cellH * fraction);

    /// <summary>One line, cut with an ellipsis at <paramref name="maxWidth"/>.</summary>
    public static FormattedText Text(string text, Typeface face, double size, Brush brush, double maxWidth) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, 1)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>a's colour channels moved <paramref name="t"/> of the way to b's; a's alpha.</summary>
    static int Mix(int a, int b, double t)
    {
        int Ch(int s) => (int)Math.Round((a >> s & 0xFF) + ((b >> s & 0xFF) - (a >> s & 0xFF)) * t) << s;
        return (a & unchecked((int)0xFF000000)) | Ch(16) | Ch(8) | Ch(0);
    }
}

/// <summary>How text cells are painted.</summary>
public static class WmPaint
{
    /// <summary>Smooth the cells' glyphs when they are scaled to the screen.</summary>
    public static bool Smooth { get; set; }

    /// <summary>
    /// Paints the cell at (col, row) into a pixel buffer <paramref name="pw"/> pixels wide:
    /// the glyph's set bits in fg, the rest in bg, 8 pixels by <paramref name="cellH"/>.
    /// Without a font only the background is painted.
    /// </summary>
    public static void Glyph(int[] px, int pw, int col, int row, byte ch, int fg, int bg,
        WmFont? font, int cellH, bool underline)
    {
        for (int y = 0; y < cellH; y++)
        {
            int bits = font != null ? font.Data[ch * font.Height + y] : 0;
            // The underline is the cell's bottom pixel row.
            if (underline && y == cellH - 1) bits = 0xFF;
            int at = (row * cellH + y) * pw + col * 8;
            for (int x = 0; x < 8; x++) px[at + x] = (bits & 0x80 >> x) != 0 ? fg : bg;
        }
    }

    /// <summary>Draws painted cells stretched over <paramref name="bounds"/>, smoothed or
    /// pixel-sharp as <see cref="Smooth"/> says.</summary>
    internal static void Cells(DrawingContext dc, ImageSource cells, Rect bounds)
    {
        var group = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(group, Smooth ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        group.Children.Add(new ImageDrawing(cells, bounds));
        dc.DrawDrawing(group);
    }
}
