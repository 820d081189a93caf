using System;
using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Mouse reporting for the terminal. When the native side is in a mouse mode, the application
/// wants coordinates, not selection: presses, releases, motion and wheel are sent as cell reports,
/// a held button captures the pointer so releases and drags still arrive, and a left click on an
/// OSC link keeps opening the link. Shift bypasses reporting, so selection, copy and scrollback
/// stay reachable. Input is dropped while scrolled back - reported coordinates are of the live
/// screen, and a scrolled-back view is not that screen.
/// </summary>
internal sealed class TerminalMouse
{
    private TerminalMouse(TerminalCanvas canvas)
    {
        _canvas = canvas;
        // Tunnel routing lets these handlers see pointer events before the canvas's own selection
        // handling, so marking them handled keeps selection from starting.
        canvas.AddHandler(InputElement.PointerPressedEvent, OnDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        canvas.AddHandler(InputElement.PointerReleasedEvent, OnUp, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        canvas.AddHandler(InputElement.PointerMovedEvent, OnMove, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        canvas.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        canvas.PointerCaptureLost += OnLostCapture;
    }

    public static void Attach(TerminalCanvas canvas)
    {
        // Enable mouse reporting first, then hook the canvas.
        Call(() => syncterm_mouse_set_enabled(1));
        _ = new TerminalMouse(canvas);
    }

    /// <summary>False once the native library or its entry point is observed to be missing;
    /// mouse input then keeps working locally instead of faulting per event.</summary>
    public static bool Available { get; private set; } = true;

    /// <summary>
    /// Only the low 16 bits of the native mode word name the tracking mode; Mode() returns 0 (Off)
    /// once the native library is unavailable, which switches reporting off.
    /// </summary>
    private static int Mode() => TerminalMouseRules.Mode(Call(syncterm_mouse_mode));

    private static int Send(int kind, int button, (int col, int row) cell) =>
        Call(() => syncterm_mouse_event(kind, button, cell.col, cell.row));

    /// <summary>
    /// Only a missing library or entry point switches reporting off for good; any other exception
    /// still reaches the caller. Every later call then returns 0 without touching native code.
    /// </summary>
    private static int Call(Func<int> f)
    {
        if (!Available) return 0;
        try { return f(); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        { Available = false; return 0; }
    }

    private static void Call(Action a) => Call(() => { a(); return 0; });

    /// <summary>1-based report coordinates, or null outside the screen.</summary>
    private (int col, int row)? Cell(PointerEventArgs e)
    {
        var (x, y) = _canvas.CellAt(e.GetPosition(_canvas));
        return TerminalMouseRules.ReportCell(x, y, _canvas.Columns, _canvas.Rows);
    }

    private int ButtonOf(PointerEventArgs e) =>
        e.GetCurrentPoint(_canvas).Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => TerminalMouseRules.Left,
            PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => TerminalMouseRules.Middle,
            PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => TerminalMouseRules.Right,
            _ => -1,
        };

    private static bool Shift(PointerEventArgs e) => (e.KeyModifiers & KeyModifiers.Shift) != 0;

    private void OnDown(object? sender, PointerPressedEventArgs e)
    {
        var button = ButtonOf(e);
        // Buttons that are not Left, Middle or Right come back as -1 and are rejected here, so the
        // shifts below always use 0 to 2.
        if (!TerminalMouseRules.PressToBoard(Mode(), button, Shift(e), _canvas.IsScrolledBack)) return;
        if (Cell(e) is not (var x, var y)) return;
        // A left click on a live OSC link is left to the link.
        if (button == TerminalMouseRules.Left
            && _canvas.IsOscLinkCell(x - 1, y - 1)) return;

        _canvas.CancelSelection();
        _canvas.Focus();
        // Capture on the first held button so releases and drags still arrive.
        if (_held == 0) e.Pointer.Capture(_canvas);
        _held |= 1 << button;
        _last = (x, y);
        Send(TerminalMouseRules.Press, button, (x, y));
        e.Handled = true;
    }

    private void OnUp(object? sender, PointerReleasedEventArgs e)
    {
        var button = ButtonOf(e);
        // Only buttons this class sent a press for have a bit in _held, so a release the board
        // never saw is not reported; -1 from ButtonOf fails the first test before any shift by a
        // negative count.
        if (button < 0 || (_held & (1 << button)) == 0) return;      // never pressed to the board
        _held &= ~(1 << button);
        // An off-surface release still reports - from the last cell - so a drag-off-edge gesture
        // is not lost with the capture.
        Send(TerminalMouseRules.Release, button, Cell(e) ?? _last);
        // With buttons still held, the capture is taken back when it is lost.
        if (_held == 0 && e.Pointer.Captured == _canvas) e.Pointer.Capture(null);
        else if (_held != 0) _recapture = e.Pointer;
        e.Handled = true;
    }

    private void OnMove(object? sender, PointerEventArgs e)
    {
        if (!TerminalMouseRules.MoveToBoard(Mode(), _held != 0, Shift(e))) return;
        // A held drag that leaves the screen makes no report; _last stays on the last cell inside
        // so a later release can use it.
        if (Cell(e) is not { } cell || cell == _last) return;   // reports are cell transitions, not pixels
        _last = cell;
        Send(TerminalMouseRules.Move, TerminalMouseRules.MoveButton(_held), cell);
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.Delta.Y == 0) return;
        if (!TerminalMouseRules.WheelToBoard(Mode(), Shift(e), _canvas.IsScrolledBack)) return;
        if (Cell(e) is not { } cell) return;
        var button = e.Delta.Y > 0 ? TerminalMouseRules.WheelUp : TerminalMouseRules.WheelDown;
        // Delta is scaled to 120 units per notch, and each notch sends one wheel press with no
        // release. A delta of 2.5 becomes 300, so 2 presses; any nonzero delta under one notch
        // still sends 1.
        for (var n = TerminalMouseRules.Notches((int)Math.Round(e.Delta.Y * 120)); n > 0; n--)
            Send(TerminalMouseRules.Press, button, cell);
        e.Handled = true;
    }

    private void OnLostCapture(object? sender, PointerCaptureLostEventArgs e)
    {
        // The take-back half of OnUp's recapture.
        if (_recapture is { } r && _held != 0)
        {
            _recapture = null;
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => { if (_held != 0) r.Capture(_canvas); });
            return;
        }
        // Defensive close: a capture torn away mid-gesture must not leave the board holding a
        // phantom button-down.
        _recapture = null;
        // Only buttons 0 to 2 can be held, because PressToBoard rejects higher codes.
        for (var b = 0; b <= TerminalMouseRules.Right; b++)
            if ((_held & (1 << b)) != 0) Send(TerminalMouseRules.Release, b, _last);
        _held = 0;
    }

    private readonly TerminalCanvas _canvas;

    // Bits for held buttons, one per button code.
    private int _held;

    // Last reported cell: successive raw motion events inside one cell stay silent.
    private (int col, int row) _last = (-1, -1);

    // A pointer queued to recapture after OnUp released a button while others are still held.
    private IPointer? _recapture;

    private const string DllName = "libsyncterm-native";

    // Native entry points.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void syncterm_mouse_set_enabled(int enabled);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int syncterm_mouse_mode();
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int syncterm_mouse_event(int kind, int button, int x, int y);
}

/// <summary>Pure encoding decisions, testable without the native library.</summary>
internal static class TerminalMouseRules
{
    // Mouse tracking modes, event kinds and button codes.
    public const int Off = 0, X10 = 9, Normal = 1000, ButtonEvent = 1002, AnyEvent = 1003;
    public const int Press = 0, Release = 1, Move = 2;
    public const int Left = 0, Middle = 1, Right = 2, WheelUp = 3, WheelDown = 4;

    /// <summary>
    /// For example, a mode word of 0x000103EB gives 0x03EB, which is 1003 (AnyEvent).
    /// </summary>
    public static int Mode(int modeWord) => modeWord & 0xFFFF;

    /// <summary>A press belongs to the application: mouse mode, not overridden with Shift, and the
    /// screen is live.</summary>
    public static bool PressToBoard(int mode, int button, bool shift, bool scrolledBack) =>
        mode != Off && !shift && !scrolledBack && button is >= 0 and <= Right;

    /// <summary>
    /// X10 mode is left out, so in that mode wheel turns stay local even though presses are
    /// reported.
    /// </summary>
    public static bool WheelToBoard(int mode, bool shift, bool scrolledBack) =>
        mode is Normal or ButtonEvent or AnyEvent && !shift && !scrolledBack;

    /// <summary>Motion reports: Any-event asks for all of them (Shift suppresses button-less
    /// motion); button-event only for drags.</summary>
    public static bool MoveToBoard(int mode, bool anyHeld, bool shift) =>
        mode == AnyEvent && !(shift && !anyHeld) || (mode == ButtonEvent && anyHeld);

    /// <summary>The button a move report carries: what is held, else no-button motion.</summary>
    public static int MoveButton(int held) =>
        (held & (1 << Left)) != 0 ? Left : (held & (1 << Middle)) != 0 ? Middle : (held & (1 << Right)) != 0 ? Right : -1;

    /// <summary>
    /// Always at least 1, so a delta smaller than one notch still counts as one step.
    /// </summary>
    public static int Notches(int delta) => Math.Max(1, Math.Abs(delta) / 120);

    /// <summary>The 1-based cell for a position inside the screen, else null.</summary>
    public static (int col, int row)? ReportCell(int col, int row, int cols, int rows) =>
        col >= 0 && row >= 0 && col < cols && row < rows ? (col + 1, row + 1) : null;
}
