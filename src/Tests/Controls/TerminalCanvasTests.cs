/*
 * Tests a terminal drawing control without a display, by building a canvas from an 8x16 font and a
 * screen of packed cells. Each test then checks either the pixels of a snapshot or the bytes the
 * canvas raises as input. Font and Screen prepare the canvas. Show places it in a focused 640x400
 * window and collects its InputGenerated bytes. Pixels reads a snapshot back as 32-bit words,
 * indexed by y * width + x.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using TERMinator.Linux.Controls;
using Xunit;

namespace TERMinator.Tests.Controls;

public class TerminalCanvasTests
{
    /// <summary>
    /// Snapshot pixels are masked to their low 24 bits before being compared with these, so alpha
    /// plays no part.
    /// </summary>
    private const uint Red = 0xFF5555, Grey = 0xAAAAAA;

    /// <summary>8x16 font: 'H' is two side bars joined on row 8, 'i' a centre stroke.</summary>
    private static byte[] Font()
    {
        // The font is two header bytes followed by 256 glyphs of 16 row bytes. Row r of glyph c
        // sits at 2 + c * 16 + r, so every glyph other than 'H' and 'i' stays blank.
        var font = new byte[2 + 256 * 16];
        // The header holds the glyph width, then its height.
        font[0] = 8;
        font[1] = 16;
        for (int r = 0; r < 16; r++)
        {
            // 0x81 lights only the two outermost bits of a row and 0xFF the whole row, so row 8
            // joins the bars. 0x18 lights the two centre bits, which are pixel columns 3 and 4.
            font[2 + 'H' * 16 + r] = r == 8 ? (byte)0xFF : (byte)0x81;
            font[2 + 'i' * 16 + r] = 0x18;
        }
        return font;
    }

    /// <summary>A canvas showing text row by row in grey on black (attribute 0x07), cursor off.</summary>
    private static TerminalCanvas Screen(string text, int width = 80, int height = 25)
    {
        // The canvas is made focusable so that Show can give it keyboard focus for the key tests.
        var canvas = new TerminalCanvas { Focusable = true };
        canvas.SetFontData(Font());
        var cells = new int[width * height];
        var fg = new int[cells.Length];
        for (int i = 0; i < cells.Length; i++)
        {
            // A cell packs the character in the low bits, the attribute shifted by 8 and a further
            // value shifted by 16. Cells past the text are spaces, and text fills row by row: with
            // width 4, "Hi    x " gives the rows "Hi  " and "  x ".
            cells[i] = (i < text.Length ? text[i] : ' ') | 0x07 << 8 | 7 << 16;
            fg[i] = (int)Grey;
        }
        // The cursor flag is false, so no cursor is drawn over the text.
        canvas.UpdateScreen(cells, fg, new int[cells.Length], width, height, 0, 0, false, 2, 14, 15, 0, (int)Grey);
        return canvas;
    }

    private static uint[] Pixels(Bitmap bitmap)
    {
        // Each pixel is one word. CopyPixels writes 4 bytes per pixel, so the buffer size is
        // pixels.Length * 4 and the stride is width * 4.
        var pixels = new uint[bitmap.PixelSize.Width * bitmap.PixelSize.Height];
        // The array is pinned so the garbage collector cannot move it while CopyPixels writes
        // through its raw address. The finally block frees the handle even if the copy throws.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new PixelRect(bitmap.PixelSize), handle.AddrOfPinnedObject(), pixels.Length * 4,
                bitmap.PixelSize.Width * 4);
        }
        finally
        {
            handle.Free();
        }
        return pixels;
    }

    /// <summary>The canvas in a window that shows its 80x25 screen at 1:1, focused, with its output collected.</summary>
    private static (Window Window, List<byte> Sent) Show(TerminalCanvas canvas)
    {
        // 640x400 is 80 columns of 8 pixels by 25 rows of 16, so a pointer point maps straight to
        // a cell at (x / 8, y / 16).
        var window = new Window { Width = 640, Height = 400, Content = canvas };
        window.Show();
        canvas.Focus();
        var sent = new List<byte>();
        // The handler is attached after focus is given, so only bytes raised from here on are
        // collected.
        canvas.InputGenerated += sent.AddRange;
        return (window, sent);
    }

    [AvaloniaFact]
    public void HiWithAFont_SnapshotLightsTheGlyphPixelsInTheForegroundColour()
    {
        var canvas = new TerminalCanvas();
        canvas.SetFontData(Font());
        var cells = new int[80 * 25];
        var fg = new int[cells.Length];
        // Attribute 0x0C is used instead of Screen's 0x07. The colour actually checked comes from
        // fg, which is Red for these two cells.
        cells[0] = 'H' | 0x0C << 8 | 12 << 16;
        cells[1] = 'i' | 0x0C << 8 | 12 << 16;
        fg[0] = fg[1] = (int)Red;
        canvas.UpdateScreen(cells, fg, new int[cells.Length], 80, 25, 0, 0, false, 2, 14, 15, 0, (int)Grey);

        using var snapshot = canvas.CaptureSnapshot()!;
        // 80 cells of 8 pixels by 25 rows of 16 pixels.
        Assert.Equal(new PixelSize(640, 400), snapshot.PixelSize);
        var px = Pixels(snapshot);
        // Drops alpha so only the colour is compared.
        uint At(int x, int y) => px[y * 640 + x] & 0xFFFFFF;
        // 'H': side bars lit, inside dark except the joining row.
        Assert.Equal(Red, At(0, 3));
        Assert.Equal(Red, At(7, 3));
        // This point is inside the H but off row 8, so it stays dark.
        Assert.Equal(0u, At(3, 3));
        Assert.Equal(Red, At(3, 8));
        // 'i' in the next cell: the centre stroke only.
        Assert.Equal(Red, At(8 + 3, 5));
        Assert.Equal(0u, At(8 + 1, 5));
        // The third cell holds character 0, which has no lit rows in this font, so it stays dark.
        Assert.Equal(0u, At(16 + 3, 5));
    }

    [AvaloniaFact]
    public void UpArrowSendsEscBracketA_AndTypedTextSendsItsBytes()
    {
        var canvas = Screen("");
        var (window, sent) = Show(canvas);

        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        Assert.Equal("\x1B[A"u8.ToArray(), sent);

        sent.Clear();
        window.KeyTextInput("Hi!");
        Assert.Equal("Hi!"u8.ToArray(), sent);
    }

    [AvaloniaFact]
    public async Task DraggingAcrossTwoCellsAndCopying_PutsTheirTextOnTheClipboard()
    {
        var canvas = Screen("Hi there");
        var (window, _) = Show(canvas);

        // x = 4 falls in cell 0 and x = 12 in cell 1 at 8 pixels per cell, so the drag covers
        // "Hi".
        window.MouseDown(new Point(4, 8), MouseButton.Left);
        window.MouseMove(new Point(12, 8));
        window.MouseUp(new Point(12, 8), MouseButton.Left);

        Assert.True(canvas.IsSelecting);
        Assert.True(await canvas.CopySelectionToClipboardAsync());
        Assert.Equal("Hi", await window.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaTheory]
    [InlineData(Key.Enter, RawInputModifiers.None, "0D")]
    [InlineData(Key.Back, RawInputModifiers.None, "08")]
    [InlineData(Key.Tab, RawInputModifiers.None, "09")]
    [InlineData(Key.Escape, RawInputModifiers.None, "1B")]
    [InlineData(Key.Home, RawInputModifiers.None, "1B5B48")]
    [InlineData(Key.End, RawInputModifiers.None, "1B5B4B")]
    [InlineData(Key.PageUp, RawInputModifiers.None, "1B5B56")]
    [InlineData(Key.PageDown, RawInputModifiers.None, "1B5B55")]
    [InlineData(Key.Insert, RawInputModifiers.None, "1B5B40")]
    [InlineData(Key.Delete, RawInputModifiers.None, "7F")]
    [InlineData(Key.F1, RawInputModifiers.None, "1B4F50")]
    [InlineData(Key.F12, RawInputModifiers.None, "1B5B32347E")]
    [InlineData(Key.A, RawInputModifiers.Control, "01")]
    [InlineData(Key.Z, RawInputModifiers.Control | RawInputModifiers.Shift, "1A")]
    public void KeysGoOutAsTheirBbsSequences(Key key, RawInputModifiers modifiers, string hex)
    {
        // Each case gets a new canvas and window, so sent holds only this key's bytes.
        var (window, sent) = Show(Screen(""));

        window.KeyPress(key, modifiers, PhysicalKey.None, null);

        // Control with a letter gives the letter's place in the alphabet, with or without Shift: A
        // gives 0x01 and Z gives 0x1A.
        Assert.Equal(Convert.FromHexString(hex), sent);
    }

    [AvaloniaFact]
    public void TypedText_IsSentInCodePage437_WithoutControlCharacters()
    {
        var (window, sent) = Show(Screen(""));

        // In code page 437, é, ░, £ and │ are 0x82, 0xB0, 0x9C and 0xB3. The carriage return and
        // DEL are left out rather than sent.
        window.KeyTextInput("é░£\r\x7F│");

        Assert.Equal(new byte[] { 0x82, 0xB0, 0x9C, 0xB3 }, sent);
    }

    [AvaloniaFact]
    public void PetsciiMode_SendsCommodoreKeysAndSwapsLetterCase()
    {
        var canvas = Screen("");
        var (window, sent) = Show(canvas);
        canvas.PetsciiMode = true;

        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        window.KeyTextInput("aB1");

        // Up gives 0x91 and Backspace gives 0x14. Typed 'a' goes out as 0x41 and 'B' as 0x62,
        // while '1' stays 0x31.
        Assert.Equal(new byte[] { 0x91, 0x14, 0x41, 0x62, 0x31 }, sent);
    }

    [AvaloniaFact]
    public async Task Copy_NeedsASelection_AndGivesOneLinePerRowWithoutTrailingBlanks()
    {
        // A 4x2 screen: row 0 is "Hi  " and row 1 is "  x ".
        var canvas = Screen("Hi    x ", 4, 2);
        var (window, _) = Show(canvas);
        await window.Clipboard!.SetTextAsync("before");

        // With nothing selected, the copy reports false and leaves the earlier clipboard text in
        // place.
        Assert.False(await canvas.CopySelectionToClipboardAsync());
        Assert.Equal("before", await window.Clipboard.TryGetTextAsync());

        canvas.SelectAll();
        Assert.True(await canvas.CopySelectionToClipboardAsync());
        // Each row's trailing spaces are dropped but its leading ones kept, and rows are joined
        // with "\n".
        Assert.Equal("Hi\n  x", await window.Clipboard.TryGetTextAsync());
    }

    [AvaloniaFact]
    public void OnlyAChangeOfSize_RaisesTerminalDimensionsChanged()
    {
        var canvas = Screen("");
        var raised = new List<(int, int)>();
        canvas.TerminalDimensionsChanged += (c, r) => raised.Add((c, r));
        var cells = new int[40 * 25];

        // The first update changes the size from 80x25 to 40x25 and raises the event. The second
        // keeps the same size, so it must not raise it.
        canvas.UpdateScreen(cells, cells, cells, 40, 25, 0, 0, false, 2, 14, 15, 0, 0);
        canvas.UpdateScreen(cells, cells, cells, 40, 25, 0, 0, false, 2, 14, 15, 0, 0);

        Assert.Equal(new[] { (40, 25) }, raised);
        // 40 columns of 8 pixels each.
        Assert.Equal(320, canvas.BitmapWidth);
    }

    [AvaloniaFact]
    public void Cursor_FillsItsScanlinesInTheEngineColour_UntilTheUserHidesIt()
    {
        var canvas = Screen("");
        var cells = new int[80 * 25];
        // All-zero cells give a black screen, so only the cursor can light pixels: it is at column
        // 1 of row 0, in colour 0x00FF00.
        canvas.UpdateScreen(cells, cells, cells, 80, 25, 1, 0, true, 2, 14, 15, 0, 0x00FF00);

        var px = Pixels(canvas.CaptureSnapshot()!);
        // Pixel rows 14 and 15 across x 8 to 15, which is column 1, are lit. Row 13 above them
        // stays dark.
        Assert.Equal(0x00FF00u, px[14 * 640 + 8] & 0xFFFFFF);
        Assert.Equal(0x00FF00u, px[15 * 640 + 15] & 0xFFFFFF);
        Assert.Equal(0u, px[13 * 640 + 8] & 0xFFFFFF);

        // Hiding takes effect in the next snapshot, although the last update still has the cursor
        // shown.
        canvas.UserHideCursor = true;
        Assert.Equal(0u, Pixels(canvas.CaptureSnapshot()!)[14 * 640 + 8] & 0xFFFFFF);
    }

    [AvaloniaFact]
    public void BlackCells_LetTheBackgroundPictureThroughOnlyInsideItsRegion()
    {
        var canvas = Screen("");
        canvas.SetBackgroundRegion(1, 1, 1, 1);
        canvas.SetBackgroundActive(true);

        var px = Pixels(canvas.CaptureSnapshot()!);
        // The top byte is alpha. It is 0 in the first cell, where the background picture shows
        // through, and 0xFF in the next cell, which stays opaque.
        Assert.Equal(0u, px[0] >> 24);
        Assert.Equal(0xFFu, px[8] >> 24);
    }

    [AvaloniaFact]
    public void Tiles_ShowUnderBlackCells_AndTileSwapExchangesThem()
    {
        var canvas = Screen("");
        // An atlas of two 8x16 tiles: red, then blue.
        var atlas = new WriteableBitmap(new PixelSize(16, 16), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        using (var fb = atlas.Lock())
        {
            var row = new int[16];
            // As Bgra8888 words, 0xFFFF0000 is opaque red and 0xFF0000FF opaque blue. Pixel
            // columns 0–7 make tile 0 and columns 8–15 make tile 1.
            for (int x = 0; x < 16; x++) row[x] = x < 8 ? unchecked((int)0xFFFF0000) : unchecked((int)0xFF0000FF);
            // Each row is copied at its own RowBytes offset, which can be larger than 16 * 4.
            for (int y = 0; y < 16; y++) Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, 16);
        }
        canvas.SetTileAtlas(atlas, 8, 16);
        canvas.SetTileRegion(2, 1, 2, 1);
        // Tiles 0 and 1 are given for one row. The snapshot shows them in cells 1 and 2, with cell
        // 0 left transparent.
        canvas.SetTileRow(0, 0, new[] { 0, 1 });

        var px = Pixels(canvas.CaptureSnapshot()!);
        Assert.Equal(0u, px[0] >> 24);
        // The whole word is compared here, alpha included.
        Assert.Equal(0xFFFF0000u, px[8]);
        Assert.Equal(0xFF0000FFu, px[16]);

        // After the swap, the two cells show each other's tile.
        canvas.TileSwap(0, 1);
        px = Pixels(canvas.CaptureSnapshot()!);
        Assert.Equal(0xFF0000FFu, px[8]);
        Assert.Equal(0xFFFF0000u, px[16]);
    }
}
