using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using TERMinator.Linux.RainwireWm;
using Xunit;

namespace TERMinator.Tests.RainwireWm;

/// <summary>
/// A desk layer in a 640x400 window with no terminal behind it, so its grid is 80x25 cells of
/// 8x16 pixels. Messages go in as RainwireDesk hands them over after WmNative.Poll; what the
/// session sends back is kept, parsed.
/// </summary>
sealed class TestDesk
{
    public readonly List<WmMessage> Sent = new();
    public readonly WmSession Session;
    public readonly RainwireDeskLayer Layer;
    public readonly Window Window;

    public TestDesk()
    {
        Session = new WmSession(bytes => Sent.Add(WmMessage.Parse(bytes.AsSpan(2, bytes.Length - 4))!));
        Layer = new RainwireDeskLayer(Session, () => null!, () => { }, () => Font);
        // The text-cell look, whatever look the program last applied.
        Layer.ApplyLook(false);
        Window = new Window { Width = 640, Height = 400, Content = new Panel { Children = { Layer } } };
        Window.Show();
        Feed("Rainwire:WM;Hello;v=1;mode=desk");
    }

    public void Feed(string body) => Session.Handle(Encoding.UTF8.GetBytes(body));

    public void Open(int id, int x, int y, int w, int h, string title = "") =>
        Feed($"Rainwire:WM;Open;id={id};x={x};y={y};w={w};h={h};title={title}");

    public RainwireWindowFrame Frame(int id) => Layer.Children.OfType<RainwireWindowFrame>().Single(f => f.Id == id);

    /// <summary>The messages sent since the last call, as "Verb;k=v…" with b64 data shown as data=text.</summary>
    public List<string> Take()
    {
        var s = Sent.Select(m => string.Join(";", m.Args.Select(a => a.Key == "b64"
            ? "data=" + Encoding.Latin1.GetString(m.Data()!) : $"{a.Key}={a.Value}").Prepend(m.Verb))).ToList();
        Sent.Clear();
        return s;
    }

    /// <summary>
    /// Every glyph lights its top pixel row and leaves the second dark, and its third row holds
    /// the glyph's own byte, so a cell can be read back off the screen.
    /// </summary>
    public static readonly WmFont Font = MakeFont();

    static WmFont MakeFont()
    {
        var data = new byte[256 * 16];
        for (var g = 0; g < 256; g++)
        {
            data[g * 16] = 0xFF;
            data[g * 16 + 2] = (byte)g;
        }
        return new WmFont { Data = data, Height = 16 };
    }

    /// <summary>The characters of <paramref name="count"/> cells of the drawn desk from (col, row).</summary>
    public static string Cells(WriteableBitmap shot, int col, int row, int count)
    {
        using var fb = shot.Lock();
        int Px(int x, int y) => Marshal.ReadInt32(fb.Address, y * fb.RowBytes + x * 4);
        var s = new StringBuilder();
        for (var i = 0; i < count; i++)
        {
            int x0 = (col + i) * 8, y0 = row * 16, fg = Px(x0, y0), b = 0;
            for (var x = 0; x < 8; x++)
                if (Px(x0 + x, y0 + 2) == fg) b |= 0x80 >> x;
            s.Append(Cp437.ToChar((byte)b));
        }
        return s.ToString();
    }
}

public class RainwireDeskLayerTests
{
    [AvaloniaFact]
    public void OpenedWindow_ShowsItsTitleAndTextInCells()
    {
        var desk = new TestDesk();
        desk.Open(1, 2, 1, 30, 8, "Hello");
        desk.Feed("Rainwire:WM;Data;id=1;b64=" + Convert.ToBase64String("Hi there"u8.ToArray()));

        var shot = desk.Window.CaptureRenderedFrame()!;

        // The frame's title row is at cell (2,1); the window's cells start one in and one down.
        Assert.Equal(" Hello", TestDesk.Cells(shot, 2, 1, 6));
        Assert.Equal("Hi there", TestDesk.Cells(shot, 3, 2, 8));
    }

    [AvaloniaFact]
    public void OpenedWindow_IsKeptOnTheDeskAboveTheTaskbar()
    {
        var desk = new TestDesk();
        desk.Open(1, 500, 500, 40, 10);

        // 80 columns less the frame's 42; 25 rows less the taskbar and the frame's 11.
        Assert.Equal(38, desk.Frame(1).CellX);
        Assert.Equal(13, desk.Frame(1).CellY);
    }

    [AvaloniaFact]
    public void Maximize_ThenRestore_GivesBackSizeAndPlace()
    {
        var desk = new TestDesk();
        desk.Open(1, 5, 3, 30, 8);
        var frame = desk.Frame(1);
        desk.Take();

        desk.Layer.ToggleMaximize(frame);
        Assert.Equal(["Resized;id=1;w=78;h=23", "State;id=1;state=max"], desk.Take());
        Assert.Equal((0, 0), (frame.CellX, frame.CellY));

        desk.Layer.ToggleMaximize(frame);
        Assert.Equal(["Resized;id=1;w=30;h=8", "State;id=1;state=normal"], desk.Take());
        Assert.Equal((5, 3), (frame.CellX, frame.CellY));
    }

    [AvaloniaFact]
    public void ClosingTheFocusedWindow_GivesTheKeysToTheTopmostLeft()
    {
        var desk = new TestDesk();
        desk.Open(1, 0, 0, 20, 5);
        desk.Open(2, 0, 0, 20, 5);
        desk.Open(3, 0, 0, 20, 5);
        desk.Layer.Activate(1);
        desk.Take();

        desk.Feed("Rainwire:WM;Close;id=1");
        desk.Window.KeyTextInput("x");

        // 3 was raised last before 1; 2 is only the next in opening order.
        Assert.Equal(["Focused;id=3", "Input;id=3;data=x"], desk.Take());
    }

    [AvaloniaFact]
    public void WindowOpenedMinimized_StaysHiddenAndLeavesTheFocus()
    {
        var desk = new TestDesk();
        desk.Open(1, 0, 0, 20, 5);
        desk.Take();

        desk.Feed("Rainwire:WM;Open;id=2;w=20;h=5;state=min");
        desk.Window.KeyTextInput("x");

        Assert.False(desk.Frame(2).IsVisible);
        Assert.Equal(["State;id=2;state=min", "Input;id=1;data=x"], desk.Take());
    }
}
