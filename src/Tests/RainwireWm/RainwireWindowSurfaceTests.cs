using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace TERMinator.Tests.RainwireWm;

public class RainwireWindowSurfaceTests
{
    /// <summary>The pixel at the middle of desk cell (col, row).</summary>
    static Point At(int col, int row) => new(col * 8 + 4, row * 16 + 8);

    [AvaloniaFact]
    public void KeyTypedInTheFocusedWindow_GoesBackAsItsInput()
    {
        var desk = new TestDesk();
        desk.Open(1, 0, 0, 30, 8);
        desk.Open(2, 40, 0, 30, 8);
        desk.Take();

        desk.Window.KeyTextInput("é");
        desk.Window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);

        // Text goes as CP437 (é is 0x82), keys as an xterm sends them.
        Assert.Equal(["Input;id=2;data=\x82", "Input;id=2;data=\x1b[A"], desk.Take());
    }

    [AvaloniaFact]
    public void CtrlTab_StepsThroughWindowsInOpeningOrder()
    {
        var desk = new TestDesk();
        desk.Open(1, 0, 0, 20, 5);
        desk.Open(2, 0, 0, 20, 5);
        desk.Open(3, 0, 0, 20, 5);
        desk.Layer.Activate(1);
        desk.Take();

        desk.Window.KeyPress(Key.Tab, RawInputModifiers.Control, PhysicalKey.Tab, null);
        desk.Window.KeyPress(Key.Tab, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Tab, null);
        desk.Window.KeyPress(Key.Tab, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Tab, null);

        // Back from 1 wraps round to the last opened.
        Assert.Equal(["Focused;id=2", "Focused;id=1", "Focused;id=3"], desk.Take());
    }

    [AvaloniaFact]
    public void DragTheHostTakes_IsDroppedOnTheWindowUnderTheRelease()
    {
        var desk = new TestDesk();
        desk.Open(1, 0, 0, 20, 6);
        desk.Open(2, 40, 0, 20, 6);
        desk.Window.CaptureRenderedFrame();
        desk.Take();

        // Window 1's cells start at desk cell (1,1), window 2's at (41,1).
        desk.Window.MouseDown(At(3, 2), MouseButton.Left);
        desk.Window.MouseMove(At(5, 2));
        desk.Feed("Rainwire:WM;DragInfo;id=1;ok=0;label=no");
        desk.Window.MouseMove(At(45, 3));
        desk.Window.MouseUp(At(45, 3), MouseButton.Left);
        // A refused drag drops nothing.
        Assert.Equal(["Focused;id=1", "Drag;id=1;x=2;y=1"], desk.Take());

        desk.Window.MouseDown(At(3, 2), MouseButton.Left);
        desk.Window.MouseMove(At(5, 2));
        desk.Feed("Rainwire:WM;DragInfo;id=1;ok=1;label=notes.txt");
        desk.Window.MouseMove(At(45, 3));
        desk.Window.MouseUp(At(45, 3), MouseButton.Left);
        Assert.Equal(["Drag;id=1;x=2;y=1", "Drop;from=1;x=2;y=1;to=2;tx=4;ty=2"], desk.Take());
    }

    [AvaloniaFact]
    public void ClickInAWindowThatReportsTheMouse_GoesBackAsAReport()
    {
        var desk = new TestDesk();
        desk.Open(1, 0, 0, 20, 6);
        desk.Feed("Rainwire:WM;Data;id=1;b64=" + Convert.ToBase64String("\x1b[?1000h\x1b[?1006h"u8.ToArray()));
        desk.Window.CaptureRenderedFrame();
        desk.Take();

        desk.Window.MouseDown(At(3, 2), MouseButton.Left);
        desk.Window.MouseMove(At(5, 2));
        desk.Window.MouseUp(At(5, 2), MouseButton.Left);

        // Press only, 1-based: mode 1000 reports no motion or release, and a reporting window
        // starts no drag.
        Assert.Equal(["Input;id=1;data=\x1b[<0;3;2M"], desk.Take());
    }
}
