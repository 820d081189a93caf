/*
 * Draws the graphical desktop's window frame, its move/resize outline, the window bar and the
 * start menu as WPF elements that take no pointer input. Each element divides its rendered size by
 * the cell counts in its public fields, so every position and size follows a text grid laid over
 * it. Callers set those fields and must cause a repaint themselves, because nothing here
 * invalidates on a field change. Colours come from the theme delegate, which is read at the start
 * of each render and turned into brushes by WmLook, so a new theme shows at the next render.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TERMinator.Windows.RainwireWm;

/// <summary>A window's frame: a title strip in the theme's title colors (lit when focused) with the window's
/// name and minimize / maximize / close buttons, an outline in the accent or frame color, and a dotted resize
/// grip in the bottom-right corner when the window is not maximized.</summary>
public sealed class WmFrameChrome : FrameworkElement
{
    /// <summary>
    /// Called on every render rather than cached, so the theme current at paint time is used.
    /// </summary>
    private readonly System.Func<WmTheme> _theme;
    public bool Focused, Max;
    public string Title = "";
    /// <summary>
    /// Hover is -1 for no button, or 0, 1, 2 for minimize, maximize and close, matching both
    /// DrawButton's cases and the buttons' left-to-right order.
    /// </summary>
    public int Hover = -1, Cols, Rows;

    /// <summary>
    /// With hit testing off, pointer input reaches whatever lies beneath. A Direction of 270 casts
    /// the shadow straight down.
    /// </summary>
    public WmFrameChrome(System.Func<WmTheme> theme) { _theme = theme; IsHitTestVisible = false;
        Effect = new DropShadowEffect { BlurRadius = 16, Direction = 270, ShadowDepth = 3, Opacity = 0.55, Color = Colors.Black }; }

    protected override void OnRender(DrawingContext dc)
    {
        // Skips drawing for grids under 3 by 2 or before layout has given the element a width.
        if (Cols < 3 || Rows < 2 || ActualWidth < 1) return;
        var t = _theme();
        // cw and ch are one cell in layout units; for example, 400 units over 50 columns gives cw
        // = 8.
        double W = ActualWidth, H = ActualHeight, cw = W / Cols, ch = H / Rows;
        // The radius is capped at 8 and at 0.45 of a cell height: ch = 12 gives 5.4, and ch = 20
        // gives 8.
        double r = Max ? 0 : System.Math.Min(8, ch * 0.45);                // flat when maximized
        // The half-unit inset keeps the 1-unit outline drawn on this box wholly inside the
        // element.
        var box = new Rect(0.5, 0.5, W - 1, H - 1);
        dc.DrawRoundedRectangle(WmLook.Solid(t.PopBg), null, box, r, r);
        var title = new Rect(box.X, box.Y, box.Width, ch);
        // Each button is three cells wide and the three sit flush right: with cw = 8, bw = 24 and
        // the first starts 72 units from the right edge.
        double bw = 3 * cw, bx0 = W - 3 * bw;
        int fg = Focused ? t.FocusFg : t.TitleFg;
        // Clipping to the rounded box stops the square title strip and hover fills from poking out
        // past the top corners.
        dc.PushClip(new RectangleGeometry(box, r, r));
        {
            dc.DrawRectangle(WmLook.Sheen(t.TitleBg, 0.05), null, title);
            if (Focused) dc.DrawRectangle(WmLook.Tint(t, 0.42), null, title);
            // A 1-unit highlight runs along the strip's top and a 1-unit shade along its bottom.
            // The highlight is brighter when the window is focused.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(Focused ? 60 : 28), 255, 255, 255)), null, new Rect(title.X, title.Y, title.Width, 1));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), null, new Rect(title.X, title.Bottom - 1, title.Width, 1));
            for (int i = 0; i < 3; i++)
            {
                var b = new Rect(bx0 + i * bw, title.Y, bw, ch);
                if (Hover == i)
                    dc.DrawRectangle(i == 2 ? new SolidColorBrush(Color.FromRgb(232, 17, 35)) : new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), null, b);
                // On a hovered close button the glyph gets colour -1, which WmLook.C unpacks to
                // opaque white over the red fill.
                DrawButton(dc, i, b, WmLook.C(Hover == 2 && i == 2 ? -1 : fg), ch);
            }
            // The title is trimmed with an ellipsis so that it stops 1.2 cells before the buttons,
            // and it is never narrower than 1 unit. An empty title shows the fallback name.
            var txt = WmLook.Text(Title.Length > 0 ? Title : "Rainwire", WmLook.Title, WmLook.Size(ch, 0.62), WmLook.Solid(fg), System.Math.Max(1, bx0 - cw * 1.2));
            dc.DrawText(txt, new Point(cw * 0.9, title.Y + (ch - txt.Height) / 2));
        }
        dc.Pop();
        // The outline is drawn after the Pop so that it is not clipped and sits over the title
        // strip.
        var border = new Pen(Focused ? WmLook.Soft(WmLook.Accent(t).Light, 0.45) : WmLook.Soft(t.Frame, 0.35), 1);
        dc.DrawRoundedRectangle(null, border, box, r, r);
        if (!Max)
        {
            // dotted resize grip in the bottom-right corner.
            var gripB = new SolidColorBrush(WmLook.C(t.Frame, 0.9));
            // s is the grip's unit, at least 1.5: each dot has a radius of 0.55 s, and dots are
            // 2.2 s apart.
            double s = System.Math.Max(1.5, ch / 10);
            double gx = W - cw * 0.45, gy = H - ch * 0.4;
            // With i from 0 to 2 and j up to i, 1 + 2 + 3 = 6 dots form a triangle whose right
            // angle sits at (gx, gy) near the bottom-right corner.
            for (int i = 0; i < 3; i++) for (int j = 0; j <= i; j++)
                dc.DrawEllipse(gripB, null, new Point(gx - (i - j) * s * 2.2, gy - j * s * 2.2), s * 0.55, s * 0.55);
        }
    }

    private void DrawButton(DrawingContext dc, int which, Rect b, Color fg, double ch)
    {
        // The stroke widens with cell height, at about ch / 14 rounded, and is never under 1.
        var pen = new Pen(new SolidColorBrush(fg), System.Math.Max(1, System.Math.Round(ch / 14)));
        // The glyph spans 0.34 of the button's shorter side and is centred on c.
        double s = System.Math.Min(b.Width, b.Height) * 0.34;
        var c = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
        switch (which)
        {
            case 0: dc.DrawLine(pen, new Point(c.X - s / 2, c.Y + s / 3), new Point(c.X + s / 2, c.Y + s / 3)); break;
            case 1:
                // When maximized, this draws a restore glyph: a square shifted a quarter of s
                // down, plus the top and right edges of a second square behind it.
                if (Max)
                {   dc.DrawRectangle(null, pen, new Rect(c.X - s / 2, c.Y - s / 2 + s * 0.25, s * 0.75, s * 0.75));
                    dc.DrawLine(pen, new Point(c.X - s / 2 + s * 0.25, c.Y - s / 2 + s * 0.25), new Point(c.X - s / 2 + s * 0.25, c.Y - s / 2));
                    dc.DrawLine(pen, new Point(c.X - s / 2 + s * 0.25, c.Y - s / 2), new Point(c.X + s / 2, c.Y - s / 2));
                    dc.DrawLine(pen, new Point(c.X + s / 2, c.Y - s / 2), new Point(c.X + s / 2, c.Y + s / 2 - s * 0.25)); }
                else dc.DrawRectangle(null, pen, new Rect(c.X - s / 2, c.Y - s / 2, s, s));
                break;
            // Any value other than 0 and 1 draws the close cross.
            default: dc.DrawLine(pen, new Point(c.X - s / 2, c.Y - s / 2), new Point(c.X + s / 2, c.Y + s / 2));
                     dc.DrawLine(pen, new Point(c.X + s / 2, c.Y - s / 2), new Point(c.X - s / 2, c.Y + s / 2)); break;
        }
    }
}

/// <summary>A window being moved or resized: an outlined box with its size in cells in the middle.</summary>
public sealed class WmOutlineChrome : FrameworkElement
{
    private readonly System.Func<WmTheme> _theme;
    public int Cols, Rows;
    public WmOutlineChrome(System.Func<WmTheme> theme) { _theme = theme; IsHitTestVisible = false; }

    protected override void OnRender(DrawingContext dc)
    {
        var t = _theme();
        // Each side is at least 1 unit, so a tiny element still yields a usable rectangle.
        var box = new Rect(1, 1, System.Math.Max(1, ActualWidth - 2), System.Math.Max(1, ActualHeight - 2));
        var dash = new Pen(new SolidColorBrush(WmLook.C(t.Outline, 0.95)), 2);
        dc.DrawRoundedRectangle(new SolidColorBrush(WmLook.C(t.Outline, 0.12)), dash, box, 6, 6);
        var num = WmLook.Text($"{Cols} × {Rows}", WmLook.Bold, 15, WmLook.Solid(t.Outline), box.Width);
        var p = new Point(box.X + (box.Width - num.Width) / 2, box.Y + (box.Height - num.Height) / 2);
        // The dark plate pads the size text by 10 units across and 4 units down so it reads over
        // any background.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), null, new Rect(p.X - 10, p.Y - 4, num.Width + 20, num.Height + 8), 6, 6);   // legibility plate
        dc.DrawText(num, p);
    }
}

/// <summary>The window bar: the start button, then a slot per window. The focused slot is highlighted;
/// minimized ones read dim on a fainter plate.</summary>
public sealed class WmBarChrome : FrameworkElement
{
    private readonly System.Func<WmTheme> _theme;
    public int Cols;
    /// <summary>
    /// A column range: the button spans To - From cells starting at column From. Task uses the same
    /// convention.
    /// </summary>
    public (int From, int To) Start;
    public bool MenuOpen, StartHover;
    public System.Collections.Generic.List<Task> Tasks = new();
    public record Task(int From, int To, string Label, bool Focused, bool Minimized);

    public WmBarChrome(System.Func<WmTheme> theme) { _theme = theme; IsHitTestVisible = false; }

    protected override void OnRender(DrawingContext dc)
    {
        if (Cols < 1 || ActualWidth < 1) return;
        var t = _theme();
        double cw = ActualWidth / Cols, h = ActualHeight;
        dc.DrawRectangle(WmLook.Sheen(t.BarBg, 0.08), null, new Rect(0, 0, ActualWidth, h));
        dc.DrawRectangle(WmLook.Tint(t, 0.25), null, new Rect(0, 0, ActualWidth, 1));      // light edge toward the desktop
        // The inset is 12% of the bar height and at least 1.5, and r rounds the start button's
        // ends fully: h = 30 gives an inset of 3.6 and r = 11.4.
        double inset = System.Math.Max(1.5, h * 0.12), r = (h - 2 * inset) / 2;
        var sp = new Rect(Start.From * cw + inset, inset, System.Math.Max(0, (Start.To - Start.From) * cw - 2 * inset), System.Math.Max(0, h - 2 * inset));
        // The start button is not drawn when the columns leave it 2 units wide or less.
        if (sp.Width > 2)
        {
            // An open menu takes precedence over hover, giving alphas of 0.75, then 0.62, then a
            // resting 0.5.
            dc.DrawRoundedRectangle(WmLook.Tint(t, MenuOpen ? 0.75 : StartHover ? 0.62 : 0.5), new Pen(WmLook.Tint(t, 0.6), 1), sp, r, r);
            var logo = WmLook.Text("≡ R", WmLook.Bold, WmLook.Size(h, 0.60), WmLook.Light(WmLook.Accent(t).Light, 0.8), sp.Width);
            dc.DrawText(logo, new Point(sp.X + (sp.Width - logo.Width) / 2, sp.Y + (sp.Height - logo.Height) / 2));
        }
        foreach (var task in Tasks)
        {
            double tw = (task.To - task.From) * cw - 2 * inset;
            // A slot narrower than 4 units after its insets is skipped entirely.
            if (tw < 4) continue;
            var pb = new Rect(task.From * cw + inset, inset, tw, System.Math.Max(0, h - 2 * inset));
            if (task.Focused) dc.DrawRoundedRectangle(WmLook.Tint(t, 0.36), new Pen(WmLook.Tint(t, 0.5), 1), pb, 4, 4);
            else dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(task.Minimized ? (byte)8 : (byte)18, 255, 255, 255)), null, pb, 4, 4);
            int lpad = 6;
            // Colour precedence is focused, then minimized, then plain. The label is trimmed to
            // the slot less 6 units of padding on each side.
            var label = WmLook.Text(task.Label, task.Focused ? WmLook.Title : WmLook.Label, WmLook.Size(h, 0.54),
                WmLook.Solid(task.Focused ? t.TaskFg : task.Minimized ? t.DimFg : t.BarFg), pb.Width - 2 * lpad);
            dc.DrawText(label, new Point(pb.X + lpad, pb.Y + (pb.Height - label.Height) / 2));
        }
    }
}

/// <summary>The start menu: a panel with the theme's menu label on top, then a row per item with its key
/// on a plate and its label, the selected row highlighted.</summary>
public sealed class WmMenuChrome : FrameworkElement
{
    private readonly System.Func<WmTheme> _theme;
    /// <summary>
    /// Selected is -1 for no highlighted row.
    /// </summary>
    public int Cols, Rows, Selected = -1;
    public System.Collections.Generic.List<(string Key, string Label)> Items = new();
    public WmMenuChrome(System.Func<WmTheme> theme) { _theme = theme; IsHitTestVisible = false;
        Effect = new DropShadowEffect { BlurRadius = 18, Direction = 270, ShadowDepth = 3, Opacity = 0.6, Color = Colors.Black }; }

    protected override void OnRender(DrawingContext dc)
    {
        // Row 0 holds the label and the last row is kept as a margin, so three rows is the least
        // that shows any item.
        if (Cols < 3 || Rows < 3 || ActualWidth < 1) return;
        var t = _theme();
        double cw = ActualWidth / Cols, ch = ActualHeight / Rows;
        var box = new Rect(0.5, 0.5, ActualWidth - 1, ActualHeight - 1);
        int accent = WmLook.Accent(t).Light;
        dc.DrawRoundedRectangle(WmLook.Sheen(t.PopBg, 0.05), new Pen(WmLook.Soft(accent, 0.35), 1), box, 8, 8);
        // the theme's menu label across the top, with a hairline beneath it.
        var title = WmLook.Text(t.MenuLabel, WmLook.Bold, WmLook.Size(ch, 0.60), WmLook.Light(accent, 0.35), ActualWidth - 2 * cw);
        dc.DrawText(title, new Point(cw * 1.2, (ch - title.Height) / 2));
        dc.DrawRectangle(WmLook.Tint(t, 0.18), null, new Rect(cw, ch - 1, System.Math.Max(0, ActualWidth - 2 * cw), 1));
        // Items beyond Rows - 2 are not drawn: with Rows = 6, at most four items show, in rows 1
        // to 4.
        for (int i = 0; i < Items.Count && i < Rows - 2; i++)
        {
            var row = new Rect(cw * 0.5, (i + 1) * ch, ActualWidth - cw, ch);
            bool sel = i == Selected;
            if (sel) dc.DrawRoundedRectangle(WmLook.Tint(t, 0.32), new Pen(WmLook.Tint(t, 0.5), 1), row, 5, 5);
            var key = WmLook.Text(Items[i].Key, WmLook.Bold, WmLook.Size(ch, 0.55), WmLook.Light(accent, 0.5), cw * 2);
            // The plate is at least 1.6 cells wide, or the key's width plus 8. Its 0.14 top offset
            // and 0.72 height centre it vertically in the row.
            var keyR = new Rect(row.X + cw * 0.5, row.Y + ch * 0.14, System.Math.Max(cw * 1.6, key.Width + 8), ch * 0.72);
            dc.DrawRoundedRectangle(WmLook.Soft(accent, sel ? 0.28 : 0.14), null, keyR, 4, 4);
            dc.DrawText(key, new Point(keyR.X + (keyR.Width - key.Width) / 2, keyR.Y + (keyR.Height - key.Height) / 2));
            var label = WmLook.Text(Items[i].Label, sel ? WmLook.Title : WmLook.Label, WmLook.Size(ch, 0.58),
                sel ? WmLook.Solid(t.FocusFg) : WmLook.Soft(t.PopFg, 0.88), row.Right - keyR.Right - cw);
            dc.DrawText(label, new Point(keyR.Right + cw * 0.8, row.Y + (ch - label.Height) / 2));
        }
    }
}
