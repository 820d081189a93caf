/*
 * Holds a text-mode window manager's colour palette and CP437 glyph sets, starting from fixed
 * defaults and overriding them from a keyed message. Colours are ints with alpha forced opaque,
 * and From keeps each default whenever its value fails ParseRgb. Glyph strings become CP437 bytes
 * through Cp. Each glyph set replaces its default only when its length matches what the accessors
 * expect.
 */
using System;
using System.Collections.Generic;

namespace TERMinator.Windows.RainwireWm;

public sealed class WmTheme
{
    public int Bg, Frame, FrameFocus, TitleFg, TitleBg, FocusFg, FocusBg, Outline,
               BarFg, BarBg, TaskFg, TaskBg, DimFg, Hot,
               PopFg, PopBg, SelFg, SelBg;
    /// <summary>
    /// From assigns these straight from ParseRgb, so null means no valid colour was given.
    /// </summary>
    public int? Shadow;
    public int? FocusBg2;
    public int? TaskBg2;
    public int? StartFrom, StartTo, StartFg;
    /// <summary>
    /// The order is top-left, top-right, bottom-left, bottom-right, horizontal, vertical, as read
    /// by TL through V. From only replaces it with exactly six glyphs.
    /// </summary>
    public byte[] Box = Cp("╔╗╚╝═║");
    public byte[] Buttons = Cp("-■x");
    public byte[] Start = Cp("≡");
    public byte[] Grip = Cp("┘");
    public byte[] StartText = Cp("Rainwire");
    public byte[] MenuText = Cp("Start");
    /// <summary>
    /// These keep the raw strings alongside the CP437 bytes in StartText and MenuText.
    /// </summary>
    public string StartLabel = "Rainwire", MenuLabel = "Start";
    public byte TL { get { return Box[0]; } }
    public byte TR { get { return Box[1]; } }
    public byte BL { get { return Box[2]; } }
    public byte BR { get { return Box[3]; } }
    public byte H { get { return Box[4]; } }
    public byte V { get { return Box[5]; } }
    public string Font = "";

    public WmTheme()
    {
        Bg = Rgb(0x000000); Frame = Rgb(0xAAAAAA); FrameFocus = Rgb(0xFFFFFF);
        TitleFg = Rgb(0xAAAAAA); TitleBg = Rgb(0x0000AA);
        FocusFg = Rgb(0xFFFFFF); FocusBg = Rgb(0x00AAAA);
        Outline = Rgb(0xFFFF55);
        BarFg = Rgb(0x000000); BarBg = Rgb(0x00AAAA);
        TaskFg = Rgb(0xFFFFFF); TaskBg = Rgb(0x0000AA);
        DimFg = Rgb(0x555555); Hot = Rgb(0xFFFF55);
        PopFg = Rgb(0xFFFFFF); PopBg = Rgb(0x0000AA);
        SelFg = Rgb(0x000000); SelBg = Rgb(0x00AAAA);
    }

    /// <summary>
    /// Forces the alpha byte to 0xFF. unchecked is needed because 0xFF000000 exceeds int's range;
    /// for example, 0x0000AA becomes 0xFF0000AA.
    /// </summary>
    static int Rgb(int rgb) { return unchecked((int)0xFF000000) | rgb; }

    public static byte[] Cp(string s)
    {
        var b = new byte[s.Length];
        for (int i = 0; i < s.Length; i++)
            b[i] = Cp437.FromChar(s[i]) ?? (byte)'?';
        return b;
    }

    public static WmTheme From(WmMessage m)
    {
        var t = new WmTheme();

        // The field is left unchanged when the value doesn't parse, so the constructor defaults
        // survive.
        void col(string key, ref int into)
        {
            var v = ParseRgb(m.Get(key));
            if (v != null) into = v.Value;
        }

        col("bg", ref t.Bg); col("frame", ref t.Frame); col("frame_focus", ref t.FrameFocus);
        col("title_fg", ref t.TitleFg); col("title_bg", ref t.TitleBg);
        col("focus_fg", ref t.FocusFg); col("focus_bg", ref t.FocusBg);
        col("outline", ref t.Outline);
        col("bar_fg", ref t.BarFg); col("bar_bg", ref t.BarBg);
        col("task_fg", ref t.TaskFg); col("task_bg", ref t.TaskBg);
        col("dim_fg", ref t.DimFg); col("hot", ref t.Hot);
        col("pop_fg", ref t.PopFg); col("pop_bg", ref t.PopBg);
        col("sel_fg", ref t.SelFg); col("sel_bg", ref t.SelBg);

        t.Shadow = ParseRgb(m.Get("shadow"));
        t.FocusBg2 = ParseRgb(m.Get("focus_bg2"));
        t.TaskBg2 = ParseRgb(m.Get("task_bg2"));
        t.StartFrom = ParseRgb(m.Get("start_from"));
        t.StartTo = ParseRgb(m.Get("start_to"));
        t.StartFg = ParseRgb(m.Get("start_fg"));

        var box = Cp(m.Get("box"));
        if (box != null && box.Length == 6) t.Box = box;
        var btn = Cp(m.Get("buttons"));
        if (btn != null && btn.Length == 3) t.Buttons = btn;
        var st = Cp(m.Get("start"));
        if (st != null && st.Length == 1) t.Start = st;
        var gr = Cp(m.Get("grip"));
        if (gr != null && gr.Length == 1) t.Grip = gr;
        var stx = m.Get("start_text");
        // An empty label or one over 40 characters keeps the defaults.
        if (stx.Length > 0 && stx.Length <= 40) { t.StartText = Cp(stx); t.StartLabel = stx; }
        var mtx = m.Get("menu_text");
        if (mtx.Length > 0 && mtx.Length <= 40) { t.MenuText = Cp(mtx); t.MenuLabel = mtx; }
        var fo = m.Get("font");
        // An empty font is accepted; one longer than 64 characters keeps the current value.
        if (fo.Length <= 64) t.Font = fo;
        return t;
    }

    public static int? ParseRgb(string s)
    {
        // Example: "00AAAA" parses to 0xAAAA and returns 0xFF00AAAA, while "#00AAAA" has seven
        // characters and gives null.
        if (s.Length != 6) return null;
        int v = 0;
        foreach (char c in s)
        {
            int d = c switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'a' and <= 'f' => c - 'a' + 10,
                >= 'A' and <= 'F' => c - 'A' + 10,
                _ => -1
            };
            if (d < 0) return null;
            // Digits accumulate most significant first. Six hex digits fit in 24 bits, so this
            // cannot overflow.
            v = v * 16 + d;
        }
        return Rgb(v);
    }
}
