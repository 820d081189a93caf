/*
 * Builds a dictionary once, during static initialization, from Avalonia physical keys to PcKey
 * values holding an XT scan code, an extended flag, a Windows virtual-key code and a Linux evdev
 * code. Lookup reads the event's physical key. When none is reported, it derives one from the
 * logical key, then returns the table entry or null. Evdev reduces that result to a single code,
 * with 0 for keys the table does not hold.
 */
using System;
using System.Collections.Generic;
using Avalonia.Input;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Maps an Avalonia <see cref="KeyEventArgs.PhysicalKey"/> to the PC-keyboard scan code +
/// extended flag, plus a Windows virtual-key code and a Linux evdev code.
/// </summary>
public static class PhysicalKeyMap
{
    /// <summary>One physical key in the XT/PC-keyboard scan-code table, plus its Windows
    /// virtual-key code and Linux evdev code.</summary>
    public readonly record struct PcKey(int Scan, bool Extended, int Vk, int Evdev);

    /// <summary>
    /// Filled by Build during static initialization and only read afterwards.
    /// </summary>
    private static readonly Dictionary<PhysicalKey, PcKey> Table = Build();

    private static Dictionary<PhysicalKey, PcKey> Build()
    {
        // Entries are written with the indexer, so a key registered twice keeps its last value
        // instead of throwing.
        var t = new Dictionary<PhysicalKey, PcKey>();
        // B: non-extended key whose evdev code equals its scan code; E: extended key with its own evdev code
        void B(PhysicalKey k, int scan, int vk) => t[k] = new PcKey(scan, false, vk, scan);
        void E(PhysicalKey k, int scan, int vk, int evdev) => t[k] = new PcKey(scan, true, vk, evdev);

        // top row
        B(PhysicalKey.Escape, 1, 27);
        B(PhysicalKey.Digit1, 2, 49); B(PhysicalKey.Digit2, 3, 50); B(PhysicalKey.Digit3, 4, 51);
        B(PhysicalKey.Digit4, 5, 52); B(PhysicalKey.Digit5, 6, 53); B(PhysicalKey.Digit6, 7, 54);
        B(PhysicalKey.Digit7, 8, 55); B(PhysicalKey.Digit8, 9, 56); B(PhysicalKey.Digit9, 10, 57);
        B(PhysicalKey.Digit0, 11, 48);
        B(PhysicalKey.Minus, 12, 189); B(PhysicalKey.Equal, 13, 187);
        B(PhysicalKey.Backspace, 14, 8);
        B(PhysicalKey.Tab, 15, 9);
        // qwerty
        B(PhysicalKey.Q, 16, 81); B(PhysicalKey.W, 17, 87); B(PhysicalKey.E, 18, 69);
        B(PhysicalKey.R, 19, 82); B(PhysicalKey.T, 20, 84); B(PhysicalKey.Y, 21, 89);
        B(PhysicalKey.U, 22, 85); B(PhysicalKey.I, 23, 73); B(PhysicalKey.O, 24, 79);
        B(PhysicalKey.P, 25, 80);
        B(PhysicalKey.BracketLeft, 26, 219); B(PhysicalKey.BracketRight, 27, 221);
        B(PhysicalKey.Enter, 28, 13);
        B(PhysicalKey.ControlLeft, 29, 17);
        // asdf
        B(PhysicalKey.A, 30, 65); B(PhysicalKey.S, 31, 83); B(PhysicalKey.D, 32, 68);
        B(PhysicalKey.F, 33, 70); B(PhysicalKey.G, 34, 71); B(PhysicalKey.H, 35, 72);
        B(PhysicalKey.J, 36, 74); B(PhysicalKey.K, 37, 75); B(PhysicalKey.L, 38, 76);
        B(PhysicalKey.Semicolon, 39, 186); B(PhysicalKey.Quote, 40, 222);
        B(PhysicalKey.Backquote, 41, 192);
        B(PhysicalKey.ShiftLeft, 42, 16);
        B(PhysicalKey.Backslash, 43, 220);
        // zxcv
        B(PhysicalKey.Z, 44, 90); B(PhysicalKey.X, 45, 88); B(PhysicalKey.C, 46, 67);
        B(PhysicalKey.V, 47, 86); B(PhysicalKey.B, 48, 66); B(PhysicalKey.N, 49, 78);
        B(PhysicalKey.M, 50, 77); B(PhysicalKey.Comma, 51, 188); B(PhysicalKey.Period, 52, 190);
        B(PhysicalKey.Slash, 53, 191);
        B(PhysicalKey.ShiftRight, 54, 16);
        B(PhysicalKey.NumPadMultiply, 55, 106);
        B(PhysicalKey.AltLeft, 56, 18);
        B(PhysicalKey.Space, 57, 32);
        B(PhysicalKey.CapsLock, 58, 20);

        // F1–F10
        for (int i = 0; i < 10; i++)
            B(PhysicalKey.F1 + i, 59 + i, 112 + i);

        // numpad cluster (scan / vk)
        B(PhysicalKey.ScrollLock, 70, 145);
        B(PhysicalKey.NumPad7, 71, 103); B(PhysicalKey.NumPad8, 72, 104); B(PhysicalKey.NumPad9, 73, 105);
        B(PhysicalKey.NumPadSubtract, 74, 109);
        B(PhysicalKey.NumPad4, 75, 100); B(PhysicalKey.NumPad5, 76, 101); B(PhysicalKey.NumPad6, 77, 102);
        B(PhysicalKey.NumPadAdd, 78, 107);
        B(PhysicalKey.NumPad1, 79, 97); B(PhysicalKey.NumPad2, 80, 98); B(PhysicalKey.NumPad3, 81, 99);
        B(PhysicalKey.NumPad0, 82, 96); B(PhysicalKey.NumPadDecimal, 83, 110);
        B(PhysicalKey.IntlBackslash, 86, 226);
        // F11 and F12 sit at scans 87 and 88 rather than continuing the F1–F10 run: that loop
        // gives F1 scan 59, vk 112 and F10 scan 68, vk 121. The F13–F24 loop after this writes
        // PcKey directly because those keys are not extended yet their evdev codes differ from
        // their scans; F13 gives scan 100, vk 124, evdev 183, and F24 gives 111, 135, 194.
        B(PhysicalKey.F11, 87, 122); B(PhysicalKey.F12, 88, 123);

        // F13–F24 (scan / vk / evdev)
        for (int i = 0; i < 12; i++)
            t[PhysicalKey.F13 + i] = new PcKey(100 + i, false, 124 + i, 183 + i);

        // NumLock and Pause share scan 69 and differ in the extended flag (NumLock true, Pause
        // false) and in their vk and evdev codes. Pause is written directly because its evdev 119
        // differs from its scan, which B cannot express.
        E(PhysicalKey.NumLock, 69, 144, 69);
        t[PhysicalKey.Pause] = new PcKey(69, false, 19, 119);

        // Extended keys reuse the scan codes of main-block keys and are told apart by the flag.
        // NumPadEnter shares 28 with Enter and ControlRight shares 29 with ControlLeft. The
        // navigation and arrow keys share 71 to 83 with the numpad keys, while every evdev code
        // here differs from the key it shares a scan with.
        E(PhysicalKey.NumPadEnter, 28, 13, 96);
        E(PhysicalKey.ControlRight, 29, 17, 97);
        E(PhysicalKey.NumPadDivide, 53, 111, 98);
        E(PhysicalKey.PrintScreen, 55, 44, 99);
        E(PhysicalKey.AltRight, 56, 18, 100);
        E(PhysicalKey.Home, 71, 36, 102);
        E(PhysicalKey.ArrowUp, 72, 38, 103);
        E(PhysicalKey.PageUp, 73, 33, 104);
        E(PhysicalKey.ArrowLeft, 75, 37, 105);
        E(PhysicalKey.ArrowRight, 77, 39, 106);
        E(PhysicalKey.End, 79, 35, 107);
        E(PhysicalKey.ArrowDown, 80, 40, 108);
        E(PhysicalKey.PageDown, 81, 34, 109);
        E(PhysicalKey.Insert, 82, 45, 110);
        E(PhysicalKey.Delete, 83, 46, 111);
        // The Meta and context-menu keys use scans 91 to 93, which equal their vk codes.
        E(PhysicalKey.MetaLeft, 91, 91, 125);
        E(PhysicalKey.MetaRight, 92, 92, 126);
        E(PhysicalKey.ContextMenu, 93, 93, 139);
        return t;
    }

    /// <summary>The PC scan/vk/evdev for a key event, or null if the key has no PC equivalent
    /// (media keys, browser keys, …).</summary>
    public static PcKey? Lookup(KeyEventArgs e)
    {
        // When no physical key is reported, fall back to a logical-key reverse lookup.
        PhysicalKey pk = e.PhysicalKey != PhysicalKey.None ? e.PhysicalKey : FromLogicalKey(e.Key);
        // The table never holds PhysicalKey.None, so a logical key that FromLogicalKey cannot map
        // also ends as null.
        return Table.TryGetValue(pk, out PcKey k) ? k : null;
    }

    /// <summary>
    /// Collapses an unmapped key to 0. No table entry has evdev 0, so 0 here always means the key
    /// was not found.
    /// </summary>
    public static int Evdev(KeyEventArgs e) => Lookup(e)?.Evdev ?? 0;

    /// <summary>Maps a logical key back to its physical key. Used when no physical key was recorded.</summary>
    private static PhysicalKey FromLogicalKey(Key key)
    {
        // Letter keys map by name through an enum offset, so Key.C gives PhysicalKey.A + 2, which
        // is PhysicalKey.C. This relies on A to Z being consecutive in both enums, and it follows
        // the logical key rather than where that key sits on the keyboard.
        if (key >= Key.A && key <= Key.Z)
            return PhysicalKey.A + (key - Key.A);
        if (key >= Key.D0 && key <= Key.D9)
            return key == Key.D0 ? PhysicalKey.Digit0 : PhysicalKey.Digit1 + (key - Key.D1);
        if (key >= Key.F1 && key <= Key.F24)
            return PhysicalKey.F1 + (key - Key.F1);
        if (key >= Key.NumPad0 && key <= Key.NumPad9)
            return PhysicalKey.NumPad0 + (key - Key.NumPad0);
        // The remaining keys are matched one by one. Key.Enter always maps to the main Enter, so
        // NumPadEnter is never produced here, and any key not listed gives PhysicalKey.None.
        return key switch
        {
            Key.Enter => PhysicalKey.Enter,
            Key.Escape => PhysicalKey.Escape,
            Key.Space => PhysicalKey.Space,
            Key.Tab => PhysicalKey.Tab,
            Key.Back => PhysicalKey.Backspace,
            Key.CapsLock => PhysicalKey.CapsLock,
            Key.LeftShift => PhysicalKey.ShiftLeft,
            Key.RightShift => PhysicalKey.ShiftRight,
            Key.LeftCtrl => PhysicalKey.ControlLeft,
            Key.RightCtrl => PhysicalKey.ControlRight,
            Key.LeftAlt => PhysicalKey.AltLeft,
            Key.RightAlt => PhysicalKey.AltRight,
            Key.LWin => PhysicalKey.MetaLeft,
            Key.RWin => PhysicalKey.MetaRight,
            Key.Home => PhysicalKey.Home,
            Key.End => PhysicalKey.End,
            Key.PageUp => PhysicalKey.PageUp,
            Key.PageDown => PhysicalKey.PageDown,
            Key.Insert => PhysicalKey.Insert,
            Key.Delete => PhysicalKey.Delete,
            Key.Up => PhysicalKey.ArrowUp,
            Key.Down => PhysicalKey.ArrowDown,
            Key.Left => PhysicalKey.ArrowLeft,
            Key.Right => PhysicalKey.ArrowRight,
            Key.NumLock => PhysicalKey.NumLock,
            Key.Scroll => PhysicalKey.ScrollLock,
            Key.Pause => PhysicalKey.Pause,
            Key.OemMinus => PhysicalKey.Minus,
            Key.OemPlus => PhysicalKey.Equal,
            Key.OemOpenBrackets => PhysicalKey.BracketLeft,
            Key.OemCloseBrackets => PhysicalKey.BracketRight,
            Key.OemSemicolon => PhysicalKey.Semicolon,
            Key.OemQuotes => PhysicalKey.Quote,
            Key.OemTilde => PhysicalKey.Backquote,
            Key.OemPipe => PhysicalKey.Backslash,
            Key.OemComma => PhysicalKey.Comma,
            Key.OemPeriod => PhysicalKey.Period,
            Key.OemQuestion => PhysicalKey.Slash,
            Key.Multiply => PhysicalKey.NumPadMultiply,
            Key.Add => PhysicalKey.NumPadAdd,
            Key.Subtract => PhysicalKey.NumPadSubtract,
            Key.Divide => PhysicalKey.NumPadDivide,
            Key.Decimal => PhysicalKey.NumPadDecimal,
            _ => PhysicalKey.None,
        };
    }
}
