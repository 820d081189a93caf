using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace TERMinator.Windows.Controls;



/// <summary>
/// Turns pointer activity over the terminal canvas into mouse reports for the
/// native SyncTERM core.
///
/// Reports are sent only while the application in the terminal has asked for
/// mouse tracking and the view is not scrolled back. Holding Shift keeps the
/// pointer for the shell's own selection instead. A left press on a link cell
/// is left to the canvas.
/// </summary>
internal sealed class TerminalMouse
{
    /// <summary>
    /// False once the native library or one of its entry points could not be
    /// found. From then on no native call is attempted.
    /// </summary>
    public static bool Available { get; private set; } = true;
    private const string DllName = "syncterm-native";

    // ── Report kinds and buttons passed to the native core ────────────────
    private const int Press   = 0;
    private const int Release = 1;
    private const int Move    = 2;
    private const int Left    = 0;
    private const int Middle  = 1;
    private const int Right   = 2;
    private const int WheelUp = 3;
    private const int WheelDown = 4;

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void syncterm_mouse_set_enabled(int enabled);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int syncterm_mouse_mode();

    /// <returns>The native core's result, or 0 when the library is unavailable.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int syncterm_mouse_event(int kind, int button, int x, int y);

    private readonly TerminalCanvas _canvas;

    // Bit set of buttons (1<<button) a press has claimed, and the last cell
    // reported, used when a release has no cell of its own.
    private int _held;
    private (int X, int Y) _last = (-1, -1);

    private TerminalMouse(TerminalCanvas canvas)
    {
        _canvas = canvas;
        canvas.PreviewMouseDown += OnDown;
        canvas.PreviewMouseUp += OnUp;
        canvas.PreviewMouseMove += OnMove;
        canvas.PreviewMouseWheel += OnWheel;
        canvas.LostMouseCapture += OnLostCapture;
    }

    /// <summary>
    /// Enables mouse support in the native core, then starts forwarding the
    /// canvas's pointer events.
    /// </summary>
    public static void Attach(TerminalCanvas canvas)
    {
        Call(() => syncterm_mouse_set_enabled(1));
        new TerminalMouse(canvas);
    }

    private static int Mode() => TerminalMouseRules.Mode(Call(syncterm_mouse_mode));

    private static int Send(int kind, int button, (int X, int Y) cell) =>
        Call(() => syncterm_mouse_event(kind, button, cell.X, cell.Y));

    private static int Call(Func<int> f)
    {
        // The flag is checked before every native call, so a missing library costs one failed load
        // and is then skipped.
        if (!Available) return 0;
        try { return f(); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            Available = false;
            return 0;
        }
    }

    private static void Call(Action a) => Call(() => { a(); return 0; });
    private (int X, int Y)? Cell(MouseEventArgs e)
    {
        // CellAt gives 0-based column and row; ReportCell turns them into 1-based report
        // coordinates or rejects them.
        var (c, r) = _canvas.CellAt(e.GetPosition(_canvas));
        return TerminalMouseRules.ReportCell(c, r, _canvas.Columns, _canvas.Rows);
    }

    private static int ButtonOf(MouseButton b) => b switch
    {
        MouseButton.Left => Left,
        MouseButton.Middle => Middle,
        MouseButton.Right => Right,
        _ => -1,
    };

    private static bool Shift => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    // ── Input ────────────────────────────────────────────────────────────
    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        var button = ButtonOf(e.ChangedButton);
        if (!TerminalMouseRules.PressToBoard(Mode(), button, Shift, _canvas.IsScrolledBack)) return;
        if (Cell(e) is not { } cell) return;
        // The link check takes 0-based coordinates, so the 1-based report cell is shifted back by
        // one.
        if (button == Left && _canvas.IsOscLinkCell(cell.X - 1, cell.Y - 1)) return;

        _canvas.CancelSelection();
        _canvas.Focus();
        // Capture is taken only on the first claimed button, so a release outside the canvas still
        // arrives here.
        if (_held == 0) _canvas.CaptureMouse();
        // Example: left then right pressed gives _held = 1 | 4 = 5.
        _held |= 1 << button;
        _last = cell;

        Send(Press, button, cell);
        e.Handled = true;
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        var button = ButtonOf(e.ChangedButton);
        // Releases are sent only for buttons whose press was reported, so a press kept by Shift,
        // scrollback or a link never yields a lone release.
        if (button < 0 || (_held & (1 << button)) == 0) return;
        _held &= ~(1 << button);
        // A release off the board is reported at the last cell sent rather than dropped.
        Send(Release, button, Cell(e) ?? _last);
        // Capture is kept until every claimed button is up.
        if (_held == 0 && _canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!TerminalMouseRules.MoveToBoard(Mode(), _held != 0, Shift)) return;
        // Moves within the same cell are not repeated; each report marks a cell change.
        if (Cell(e) is not { } cell || cell == _last) return;
        _last = cell;
        Send(Move, TerminalMouseRules.MoveButton(_held), cell);
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (!TerminalMouseRules.WheelToBoard(Mode(), Shift, _canvas.IsScrolledBack)) return;
        if (Cell(e) is not { } cell) return;

        // Wheel turns are sent as presses of buttons 3 and 4 with no matching release.
        var button = e.Delta > 0 ? WheelUp : WheelDown;
        for (var notches = TerminalMouseRules.Notches(e.Delta); notches > 0; notches--)
            Send(Press, button, cell);
        // Only once something was done with them: when the foreground
        // application has not asked for the pointer, the notches fall to the
        // scrollback.
        e.Handled = true;
    }

    private void OnLostCapture(object sender, MouseEventArgs e)
    {
        // Capture can be lost without a button-up reaching the canvas —
        // alt-tab, a modal window, another element taking capture. The
        // claimed buttons are released at the last known cell so the
        // application does not see them stay down.
        for (var b = Left; b <= Right; b++)
            if ((_held & (1 << b)) != 0)
                Send(Release, b, _last);
        // Cleared even when Send did nothing, so a later press takes capture again.
        _held = 0;
    }
}

/// <summary>
/// The report-eligibility rules behind <see cref="TerminalMouse"/>, kept free
/// of capture, hit-testing and the native library.
/// </summary>
internal static class TerminalMouseRules
{
    public const int Off = 0;
    public const int X10 = 9;
    public const int Normal = 1000;
    public const int ButtonEvent = 1002;
    public const int AnyEvent = 1003;

    public const int Press = 0;
    public const int Release = 1;
    public const int Move = 2;
    public const int Left = 0;
    public const int Middle = 1;
    public const int Right = 2;
    public const int WheelUp = 3;
    public const int WheelDown = 4;

    /// <summary>
    /// The tracking mode held in the low 16 bits of the native mode word.
    /// </summary>
    public static int Mode(int modeWord) => modeWord & 0xFFFF;

    /// <param name="button">
    /// 0/1/2 for left/middle/right; anything else is not reported.
    /// </param>
    public static bool PressToBoard(int mode, int button, bool shift, bool scrolledBack) =>
        mode != Off && !shift && !scrolledBack && button is >= 0 and <= 2;

    // X10 reports only button events; ?1002 buttons and motion-while-pressed;
    // ?1003 everything, pressed or not.
    public static bool WheelToBoard(int mode, bool shift, bool scrolledBack) =>
        mode is Normal or ButtonEvent or AnyEvent && !shift && !scrolledBack;

    /// <summary>
    /// In ?1003 Shift holds back hover moves but not drags whose press was already reported.
    /// </summary>
    public static bool MoveToBoard(int mode, bool anyHeld, bool shift) =>
        (mode == AnyEvent && (!shift || anyHeld)) || (mode == ButtonEvent && anyHeld);

    /// <summary>
    /// The button carried on a move report: the lowest held button wins, and
    /// with none held -1 is sent.
    /// </summary>
    public static int MoveButton(int held) =>
        (held & 1) != 0 ? 0 : (held & 2) != 0 ? 1 : (held & 4) != 0 ? 2 : -1;

    /// <summary>
    /// One report per 120-unit wheel notch, and at least one per gesture.
    /// </summary>
    public static int Notches(int delta) => Math.Max(1, Math.Abs(delta) / 120);

    /// <returns>1-based report coordinates, or null when the cell is off the
    /// board.</returns>
    public static (int X, int Y)? ReportCell(int col, int row, int cols, int rows)
    {
        // Cells outside the current grid, such as past the last column, give null and are not
        // reported.
        if (col < 0 || row < 0 || col >= cols || row >= rows) return null;
        return (col + 1, row + 1);
    }
}
