/*
 * Headless Avalonia tests for RainwireMenu. The Msg builder writes binary payloads little-endian
 * after a four-byte header and wraps them as "Type;b64=…" strings that Handle consumes. Menu,
 * Items, Form, List and Block compose those payloads. Up shows a menu in an 800×620 window, feeds
 * it messages, renders one frame and clears everything sent so far. Each test then drives keys,
 * text or mouse clicks, and asserts on the strings the menu sends or on pixel counts in a captured
 * frame.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TERMinator.Linux.Controls;
using Xunit;

namespace TERMinator.Tests.Controls;

public class RainwireMenuTests
{
    /// <summary>
    /// Magenta; pixel checks look for high red, low green and high blue to find items drawn in it.
    /// </summary>
    internal const uint Label = 0xFF00FF;          // the menu-label colour, to find drawn items by

    // ── the board's UI messages, built the way RainwireMenu.Handle reads them ──

    internal sealed class Msg
    {
        /// <summary>
        /// Offsets given to At count these header bytes, so offset 4 is the first byte after them.
        /// </summary>
        readonly List<byte> _b = [0, 0, 0, 0];     // every payload starts with a 4-byte header
        public Msg U8(int v) { _b.Add((byte)v); return this; }
        /// <summary>
        /// Low byte first: U16(0x1234) adds 0x34 then 0x12; bits above 16 are dropped.
        /// </summary>
        public Msg U16(int v) { _b.Add((byte)v); _b.Add((byte)(v >> 8)); return this; }
        /// <summary>
        /// Low half first; for example, Label 0xFF00FF becomes FF 00 FF 00.
        /// </summary>
        public Msg U32(uint v) { U16((int)(v & 0xFFFF)); return U16((int)(v >> 16)); }
        /// <summary>
        /// Raw UTF-8 with no length prefix; callers write the length themselves. Form and List
        /// write it as a character count, which equals the byte count only for ASCII text.
        /// </summary>
        public Msg Str(string s) { _b.AddRange(Encoding.UTF8.GetBytes(s)); return this; }
        public Msg Zero(int n) { for (int i = 0; i < n; i++) _b.Add(0); return this; }
        /// <summary>
        /// Overwrites a byte already written; an offset past the current end throws from the list
        /// indexer.
        /// </summary>
        public Msg At(int o, int v) { _b[o] = (byte)v; return this; }
        public string As(string type) => type + ";b64=" + Convert.ToBase64String(_b.ToArray());
    }

    // A menu head: flags, screen kind and item count, with a palette whose label colour is Label.
    internal static string Menu(int count, int flags = 0, int screen = 0, string title = "Main")
    {
        var m = new Msg().U16(0).U16(count).U8(Encoding.UTF8.GetByteCount(title)).U8(0).U8(0).U8(0).U8(0).U8(flags);
        // The ten bytes written above plus 74 zeros make an 84-byte head after the header, so
        // offsets 14, 80 and 81 fall inside it; offset 81 carries the screen argument.
        m.Zero(84 - 10).At(4 + 14, 28).At(4 + 80, 25).At(4 + 81, screen);
        // Twenty-eight colours follow the head: Label at index 22, a dark grey at 18 and mid grey
        // elsewhere.
        for (int i = 0; i < 28; i++) m.U32(i == 22 ? Label : i == 18 ? 0x202020u : 0x808080u);
        return m.Str(title).As("Menu");
    }

    // A style whose only setting (23) turns the fade-in off, so the first frame shows the menu whole.
    internal static readonly string NoFade = new Msg().U8(0).U8(1).U16(0).U8(23).U8(0).U16(0).As("Style");

    /// <summary>
    /// Each item's key character is written as a 32-bit code, so 'b' becomes 98, the number the
    /// "Pick;key=98" reply carries back.
    /// </summary>
    internal static string Items(params (char key, string text)[] items)
    {
        var m = new Msg().U16(0).U16(items.Length);
        foreach (var (key, text) in items)
            m.U32(key).U32(0xFF000000).U32(0xFF000000).U8(0).U8(1).U8(0).U8(0)
             .U32(0xFF000000).U32(0xFF000000).U8(0).U8(Encoding.UTF8.GetByteCount(text)).Str(text);
        return m.As("Items");
    }

    // A form of text fields (label, max characters, submit word).
    internal static string[] Form(params (string label, int max, string submitIf)[] fields)
    {
        var head = new Msg().U8(fields.Length).U8(0).U8(0).U8(0).U8(0).Zero(3);
        var body = new Msg().U16(0).U16(fields.Length);
        foreach (var (label, max, submit) in fields)
            body.U8(0).U8(label.Length).U16(max).U16(0).U16(0).U8(0).U8(submit.Length).U8(0).U8(0).Str(label).Str(submit);
        // Returns a whole sequence that Up can take directly: an empty menu with flags 0xC0, the
        // form head, its fields, then "Show".
        return [Menu(0, 0xC0), head.As("Form"), body.As("FormFields"), "Show"];
    }

    // A list screen of rows; a heading row (not pickable) where heading says so.
    static string[] List(int rows, Func<int, bool> heading)
    {
        var head = new Msg().U16(rows).U16(0).U8(1).U8(0).U8(0).U8(0).U8(0).U8(0).U8(0).Zero(1).U8(0).U8(4).Str("Name");
        var body = new Msg().U16(0).U16(rows);
        for (int i = 0; i < rows; i++)
        {
            var t = "row " + i;
            // The first byte of each row marks a heading; the paging test relies on those rows not
            // being pickable.
            body.U8(heading(i) ? 1 : 0).U8(0).U8(0).U8(0).U8(1).Zero(3)
                .U8(1).U32(0xFF000000).U32(0xFF000000).U8(0).U8(t.Length).Str(t);
        }
        return [Menu(0, 0x80), head.As("List"), body.As("ListItems"), "Show"];
    }

    // One scene block record: kind, id, parent and its properties.
    static void Block(Msg m, int kind, int id, int parent, params (int key, int type, byte[] v)[] props)
    {
        // Each property has a four-byte prefix (key, type, 16-bit length) before its value, so the
        // record length sums 4 plus the value length; Text(73, "Left") counts 8.
        m.U8(kind).U16(id).U16(parent).U16(props.Sum(p => 4 + p.v.Length));
        foreach (var (key, type, v) in props)
        {
            m.U8(key).U8(type).U16(v.Length);
            foreach (var x in v) m.U8(x);
        }
    }

    static (int, int, byte[]) Text(int key, string s) => (key, 5, Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// BitConverter writes the float in machine byte order.
    /// </summary>
    static (int, int, byte[]) Float(int key, float f) => (key, 4, BitConverter.GetBytes(f));
    static (int, int, byte[]) Byte(int key, int b) => (key, 1, [(byte)b]);

    // ── a shown menu in a headless window ──

    static (Window w, RainwireMenu m, List<string> sent) Up(params string[] msgs)
    {
        var m = new RainwireMenu();
        var w = new Window { Width = 800, Height = 620, Content = m };
        var sent = new List<string>();
        m.Send += sent.Add;
        w.Show();
        foreach (var s in msgs) m.Handle(s);
        Frame(w);
        // Anything sent while the messages were handled and first drawn is dropped, so tests see
        // only replies to their own input.
        sent.Clear();
        return (w, m, sent);
    }

    static WriteableBitmap Frame(Window w)
    {
        // Runs queued dispatcher work first so the captured frame reflects the messages handled so
        // far.
        Dispatcher.UIThread.RunJobs();
        return w.CaptureRenderedFrame()!;
    }

    static int CountPixels(WriteableBitmap bmp, Func<byte, byte, byte, bool> match)
    {
        using var fb = bmp.Lock();
        var px = new int[fb.Size.Width * fb.Size.Height];
        for (int y = 0; y < fb.Size.Height; y++)
            Marshal.Copy(fb.Address + y * fb.RowBytes, px, y * fb.Size.Width, fb.Size.Width);
        return px.Count(p => match((byte)(p >> 16), (byte)(p >> 8), (byte)p));
    }

    static string FormValues(string reply)
    {
        var b = Convert.FromBase64String(reply["FormDone;b64=".Length..]);
        var values = new List<string>();
        // Values start at offset 8, and b[6] gives their count. Each value is a 16-bit
        // little-endian length followed by UTF-8 bytes; for example, "Ada" is 03 00 41 64 61.
        for (int o = 8, i = 0; i < b[6]; i++) { int n = b[o] | b[o + 1] << 8; values.Add(Encoding.UTF8.GetString(b, o + 2, n)); o += 2 + n; }
        // The byte at offset 4 comes first, then the values joined by "|", e.g. "1:Ada".
        return b[4] + ":" + string.Join("|", values);
    }

    // ── the jobs ──

    [AvaloniaFact]
    public void MenuMessage_ShowsTheMenuAndDrawsItsItems()
    {
        var m = new RainwireMenu();
        var w = new Window { Width = 800, Height = 620, Content = m };
        w.Show();
        m.Handle(Menu(2));
        m.Handle(Items(('a', "Alpha"), ('b', "Bravo")));
        m.Handle(NoFade);
        // Nothing appears until "Show", even with a menu, items and style already handled.
        Assert.False(m.IsVisible);

        m.Handle("Show");

        Assert.True(m.IsVisible);
        Assert.True(m.IsUp);
        // The unselected item is drawn in the menu's label colour, under the style's 10% dimming.
        Assert.True(CountPixels(Frame(w), (r, g, b) => r > 200 && g < 40 && b > 200) > 20);
    }

    [AvaloniaFact]
    public void KeyboardChoice_SendsPickOfTheItem()
    {
        var (_, m, sent) = Up(Menu(3), Items(('a', "Alpha"), ('b', "Bravo"), ('c', "Charlie")), "Show");

        // HandleKey returns true when the menu takes the key; Down moves the selection from item 0
        // to item 1.
        Assert.True(m.HandleKey(Key.Down));
        Assert.True(m.HandleKey(Key.Enter));

        Assert.Equal(["Pick;i=1"], sent);
    }

    [AvaloniaFact]
    public void TypedKey_PicksByTheItemKey_AndOnePickWaitsForTheBoard()
    {
        var (_, m, sent) = Up(Menu(2), Items(('a', "Alpha"), ('b', "Bravo")), "Show");

        m.HandleText("b");
        m.HandleKey(Key.Enter);                 // still waiting on the board: no second pick

        Assert.Equal(["Pick;key=98"], sent);
    }

    [AvaloniaFact]
    public void HiddenMenu_TakesNoKeys()
    {
        var (_, m, sent) = Up(Menu(1), Items(('a', "Alpha")), "Show");
        m.Handle("Hide");

        // A hidden menu returns false, leaving the key to other handlers.
        Assert.False(m.HandleKey(Key.Enter));
        m.HandleText("a");

        Assert.DoesNotContain(sent, s => s.StartsWith("Pick"));
    }

    [AvaloniaFact]
    public void FormField_TakesTypedTextAndSubmitsIt()
    {
        // A max of 0 still takes all three typed characters.
        var (w, m, sent) = Up(Form(("Name", 0, "")));

        m.HandleText("Ada");
        Frame(w);
        m.HandleKey(Key.Enter);

        Assert.Equal("1:Ada", FormValues(Assert.Single(sent)));
    }

    // ── rules that break quietly ──

    [AvaloniaFact]
    public void FormField_EditsAtTheCaretWithinItsLimit()
    {
        var (_, m, sent) = Up(Form(("Name", 4, ""), ("Town", 0, "")));

        m.HandleText("abc");
        m.HandleKey(Key.Left);
        m.HandleKey(Key.Left);
        m.HandleKey(Key.Back);                  // removes the a
        m.HandleText("xyz");                    // the cap of 4 lets x and y in
        m.HandleKey(Key.Delete);                // removes the b
        m.HandleKey(Key.Tab);
        m.HandleText("a😀");
        m.HandleKey(Key.Back);                  // the emoji goes whole
        m.HandleKey(Key.Escape);

        // Trace: "abc" with the caret moved back to after a; Back leaves "bc" with the caret at
        // the start. Of "xyz", only x and y fit the cap, giving "xybc" with the caret after y.
        // Delete removes b, leaving "xyc". In Town, Back removes the two-unit emoji in one step,
        // leaving "a".
        Assert.Equal("2:xyc|a", FormValues(Assert.Single(sent)));
    }

    [AvaloniaFact]
    public void FormField_SubmitWordEndsTheFormEarly()
    {
        var (_, m, sent) = Up(Form(("Cmd", 0, "go"), ("More", 0, "")));

        m.HandleText("Go");
        m.HandleKey(Key.Enter);

        // "Go" matches the submit word "go" despite its case, so the form ends at once and the
        // second field is sent empty.
        Assert.Equal("1:Go|", FormValues(Assert.Single(sent)));
    }

    [AvaloniaFact]
    public void ListPaging_MovesByTheViewAndSkipsHeadings()
    {
        // Headings sit at rows 0, 50, 100 and 150.
        var (w, m, sent) = Up(List(200, i => i == 0 || i % 50 == 0));
        string PickAfter(params Key[] keys)
        {
            foreach (var k in keys) m.HandleKey(k);
            m.HandleKey(Key.Enter);
            var pick = sent.Last();
            m.Handle("Show");                   // the board answered: keys may pick again
            Frame(w);
            return pick;
        }

        var first = int.Parse(PickAfter()["Pick;i=".Length..]);
        var page = int.Parse(PickAfter(Key.PageDown)["Pick;i=".Length..]);
        // Starting from row 1, each page moves page − 1 rows; with page = 20, the second PageDown
        // lands on 39.
        var two = int.Parse(PickAfter(Key.PageDown)["Pick;i=".Length..]);
        var back = int.Parse(PickAfter(Key.PageUp)["Pick;i=".Length..]);

        Assert.Equal(1, first);                 // the heading at 0 is stepped over
        Assert.InRange(page, 5, 49);
        Assert.Equal(2 * page - 1, two);        // rows are one height: a page is a page
        Assert.Equal(page, back);
        // End reaches row 199, which is not a heading, and Home returns to row 1, past the heading
        // at 0.
        Assert.Equal("Pick;i=199", PickAfter(Key.End));
        Assert.Equal("Pick;i=1", PickAfter(Key.Home));
    }

    [AvaloniaFact]
    public void SceneClick_PressesTheButtonUnderThePointer()
    {
        // Block count 4 matches the four Block calls below.
        var blocks = new Msg().U16(0).U16(4);
        Block(blocks, 2, 1, 0);                                                   // a row
        Block(blocks, 20, 2, 1, Text(73, "Left"), Float(8, 1));                   // two buttons sharing it
        Block(blocks, 20, 3, 1, Text(73, "Right"), Float(8, 1));
        Block(blocks, 20, 4, 0, Text(73, "Off"), Byte(2, 1));                     // a disabled one below
        var head = new Msg().U8(0).U8(0).U16(4).U16(0).U8(0).U8(0);               // flags, 4 blocks, no focus
        var (w, m, sent) = Up(Menu(0, 0, 2), head.As("Scene"), blocks.As("SceneBlocks"), "Show");
        // (620 − 26) / 2 = 297; clicks 20 above land on the shared row and 20 below on the
        // disabled button.
        double mid = (620 - 26) / 2.0;

        Click(w, 200, mid - 20);
        // Each press waits for the board like a pick, so "Show" lets the next click through.
        m.Handle("Show");
        Click(w, 600, mid - 20);
        m.Handle("Show");
        Click(w, 400, mid + 20);

        // The disabled button sends nothing; "Shown" replies are filtered out so only presses are
        // compared.
        Assert.Equal(["Press;id=2", "Press;id=3"], sent.Where(s => s != "Shown"));
    }

    [AvaloniaFact]
    public void TrayGadget_BeforeAnyMenu_ShowsItsPillInItsScenesColour()
    {
        var m = new RainwireMenu();
        // The tray is its own control, placed beside the menu so it can draw with no menu shown.
        var w = new Window { Width = 800, Height = 620, Content = new Panel { Children = { m, m.Tray } } };
        w.Show();
        var scene = new Msg().U8(0).Zero(3).Zero(5).U8(0).U16(0).U16(0).U8(7).U8(0);   // slot 0: no blocks, 7 colours
        // Seven colours with only index 6 set to green, which the pixel count below looks for.
        for (int i = 0; i < 7; i++) scene.U32(i == 6 ? 0x00FF00u : 0);

        m.Handle(new Msg().U8(0).U8(128).U8(1).U8(5).U8(0).Zero(3).Str("clock").As("Gadget"));   // a tray gadget
        m.Handle(scene.As("GadgetScene"));
        m.Handle(new Msg().U8(0).U8(0).Zero(2).U32(0).U32(0).As("GadgetState"));

        Assert.True(m.Tray.IsVisible);
        Assert.True(CountPixels(Frame(w), (r, g, b) => r < 40 && g > 200 && b < 40) > 20);
    }

    static void Click(Window w, double x, double y)
    {
        // The move comes before the press so the pointer is over the target; a frame is then drawn
        // so later clicks see the new state.
        w.MouseMove(new Point(x, y));
        w.MouseDown(new Point(x, y), MouseButton.Left);
        w.MouseUp(new Point(x, y), MouseButton.Left);
        Frame(w);
    }
}
