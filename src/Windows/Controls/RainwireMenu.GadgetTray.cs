/*
 * Draws and hit-tests the scrolling news wire with its thumbnails, and routes mouse moves, clicks
 * and wheel turns over the wire box, passing each to the gadget handlers first. Drawing and
 * hit-testing share `_wireHover`, `_wireOff` and `_wireLoop`. The wheel shifts `_wireOff`,
 * `WireAt` maps a point back to a story index through that offset, and the draw step highlights
 * the hovered index. A click on a story sends a `Wire;i=` reply, but only while the menu is
 * complete and not already waiting. The rest holds timer handlers, recursive walks over `SBlock`
 * trees, and the small types behind gadgets, their placement, the tray pill bar and the tray
 * window.
 */
using System;
using System.Collections.Generic;

namespace TERMinator.Windows.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

public sealed partial class RainwireMenu : Grid {
    private static readonly byte[] BtnFlags = { 1, 2, 8 };

    static readonly FontFamily UiFamily = new("Segoe UI");
    static readonly Typeface Ui = new(UiFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Typeface UiBold = new(UiFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    static readonly Typeface MonoBold = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    static readonly TimeSpan RainFor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Lays out one story row at (x, y). When tw is positive, a 16:9 thumbnail comes first and x
    /// moves past it plus the row gap. The tag and the source/age then share one line, and the
    /// headline goes below the tag, wrapped to textW. For example, tw = 160 gives a 160×90
    /// thumbnail.
    /// </summary>
    private void DrawWireStory(DrawingContext dc, int i, WireStory s, double x, double y, double tw, double textW) {
        // A highlight shows where it will land before anyone clicks.
        if (i == _wireHover) {
            Color h = Wcol(Wc.Hover);
            // The highlight reaches 5u left of the row and 4u above it, and spans the whole list
            // width plus 10u. That matches the ±4u hit band in WireAt.
            dc.DrawRoundedRectangle(B(Color.FromArgb(70, h.R, h.G, h.B)), null,
                R(x - 5 * _u, y - 4 * _u, _wireList.Width + 10 * _u, s.H + 8 * _u), 4 * _u, 4 * _u);
        }
        // The thumbnail: the story's picture, or the seed-derived grid.
        if (tw > 0) {
            Rect tr = R(x, y, tw, tw * 9 / 16);
            // The rounded clip crops whatever Cover pushes outside the box, and the Pop below must
            // pair with this push.
            dc.PushClip(new RectangleGeometry(tr, 3 * _u, 3 * _u));
            if (s.Picture != null) dc.DrawImage(s.Picture, Cover(tr, s.Picture.PixelWidth, s.Picture.PixelHeight));
            else Mosaic(dc, tr, i, SectionColor(s.Section), s.HasPicture);
            dc.Pop();
            x += tw + WireRowGap * _u;
        }
        var tag = Text(WireSection(s.Section), UiBold, WireTagSize, SectionColor(s.Section));
        dc.DrawText(tag, new Point(x, y));
        // The " · " separator is added only when there is a source, so an empty source leaves just
        // the age.
        var src = Text("  " + (s.Source.Length > 0 ? s.Source + " · " : "") + WireAgo(s.Published),
            Ui, WireTagSize, Wcol(Wc.Dim));
        // The age never clips the headline out of the width the tags were wrapped to.
        src.MaxTextWidth = Math.Max(textW - tag.Width, 10);
        // A single line with an ellipsis makes a long source trim instead of wrapping down into
        // the headline. The floor of 10 keeps the width positive when the tag alone is wider than
        // textW.
        src.MaxLineCount = 1; src.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(src, new Point(x + tag.Width, y));
        var head = WireHeadline(s, textW, i == _wireHover ? Colors.White : Wcol(Wc.Text));
        // The headline starts 3u below the tag line's height.
        dc.DrawText(head, new Point(x, y + tag.Height + 3 * _u));
    }

    // The guide image without a picture: squares in the section's own color on a dark field.
    private void Mosaic(DrawingContext dc, Rect r, int seed, Color col, bool dim) {
        // The dark field is filled first. Squares then use alpha 150, or 70 when dim is set; the
        // caller passes HasPicture as dim.
        dc.DrawRectangle(B(Color.FromRgb(12, 14, 22)), null, r);
        Brush b = B(WithA(col, (byte)(dim ? 70 : 150)));
        // The start value comes from the row index, so a given index draws the same pattern on
        // every redraw.
        uint s = (uint)(seed * -1640531535 + 12345);
        const int cols = 12, rows = 9;
        // The padding is at least half a unit, so gaps between cells stay visible in tiny
        // thumbnails.
        double cw = r.Width / cols, ch = r.Height / rows, pad = Math.Max(cw * 0.08, 0.5);
        for (int ri = 0; ri < rows; ri++)
            for (int ci = 0; ci < cols; ci++) {
                // Each cell advances a linear congruential step, and the test below reads only
                // bits 16 and up.
                s = s * 1103515245 + 12345;
                // A cell's weight grows toward the bottom and toward the middle columns.
                double p = ri / (double)rows + 0.35 * (1 - Math.Abs(ci - (cols - 1) / 2.0) / (cols / 2.0));
                // A cell is drawn when a roll from 0 to 0.99 falls under p − 0.35. In the top row,
                // p peaks near 0.32, so that row never draws. In the bottom row's middle column, p
                // ≈ 0.889 + 0.321 = 1.21, giving about an 86% chance.
                if ((s >> 16) % 100 / 100.0 < p - 0.35)
                    dc.DrawRectangle(b, null, R(r.X + ci * cw + pad / 2, r.Y + ri * ch + pad / 2, cw - pad, ch - pad));
            }
    }

    /// <summary>
    /// Sections 1–3 get their own colors; every other value, 0 included, uses the Tech color.
    /// </summary>
    private Color SectionColor(int s) => Wcol(s switch { 1 => Wc.Retro, 2 => Wc.Bbs, 3 => Wc.Today, _ => Wc.Tech });

    // Scale-to-fill: centered, overflow cropped.
    static Rect Cover(Rect box, double w, double h) {
        // A zero or negative image size returns the box unchanged, which avoids dividing by zero.
        if (w <= 0 || h <= 0) return box;
        // Taking the larger ratio makes both sides cover the box. For a 160×90 box and a 400×400
        // image, s = 0.4, so the image draws at 160×160 starting 35 above the box, and the clip
        // crops the overflow.
        double s = Math.Max(box.Width / w, box.Height / h);
        return R(box.X + (box.Width - w * s) / 2, box.Y + (box.Height - h * s) / 2, w * s, h * s);
    }

    /// <summary>
    /// Turns a screen point into list-content space by adding the scroll offset, then returns the
    /// first story whose band, widened by 4u on each side, holds it. It returns -1 outside the list
    /// or between bands.
    /// </summary>
    private int WireAt(Point p) {
        if (_wire == null || _wireList.IsEmpty || !_wireList.Contains(p)) return -1;
        // Looping is on only when the loop length minus one gap is taller than the visible list.
        // Only then is the offset folded with the modulo.
        bool loop = _wireLoop - Gap * _u > _wireList.Height;
        double off = (p.Y - _wireList.Y + _wireOff);
        if (loop) off %= _wireLoop;
        for (int i = 0; i < _wire.Stories.Count; i++) {
            var s = _wire.Stories[i];
            if (off >= s.Y - 4 * _u && off < s.Y + s.H + 4 * _u) return i;
        }
        return -1;
    }

    /// <summary>
    /// Gadgets get the move first. Outside the wire box, hover is cleared and a redraw happens only
    /// if something was hovered, and the method returns false so other handlers can run. Inside the
    /// box, it redraws only when the hovered index changes.
    /// </summary>
    private bool WireMove(Point p) {
        if (WidgetMove(p)) return true;
        if (_wireBox.IsEmpty || !_wireBox.Contains(p)) {
            if (_wireHover >= 0) { _wireHover = -1; _surface.Cursor = null; Redraw(); }
            return false;
        }
        int i = WireAt(p);
        if (i != _wireHover) { _wireHover = i; _surface.Cursor = i >= 0 ? Cursors.Hand : null; Redraw(); }
        return true;
    }

    private bool WireClick(Point p) {
        if (WidgetClick(p)) return true;
        // Any click inside the box is consumed, even one between stories.
        if (_wireBox.IsEmpty || !_wireBox.Contains(p)) return false;
        int i = WireAt(p);
        // Setting `_waiting` blocks further story clicks until it is reset, so quick repeat clicks
        // send one reply.
        if (i >= 0 && !_waiting && _complete) { _waiting = true; Reply($"Wire;i={i}"); Redraw(); }
        return true;
    }

    // The wheel scrolls whichever block shows under the cursor: forecast, news, or a whole gadget.
    private bool WireWheel(int delta) {
        // It returns true without scrolling, so the wheel event is still consumed.
        if (!_wxBox.IsEmpty && _wxBox.Contains(_mouse)) return true; // the forecast holds still
        if (GadgetWheel(delta)) return true;
        if (_wireBox.IsEmpty || !_wireBox.Contains(_mouse)) return false;
        // One standard notch (delta 120) moves the list 48u. Wheel-up (positive delta) lowers the
        // offset; for example, 120 at u = 1 gives −48.
        _wireOff -= delta / 120.0 * 48 * _u;
        _wireHeld = DateTime.UtcNow.AddSeconds(4); // the wheel keeps the finger too
        // Hover is recomputed because the content moved under a cursor that stayed still.
        _wireHover = WireAt(_mouse);
        Redraw();
        return true;
    }

    static readonly uint[] ShareColors = {
        0x55FFFFu, 0xFF55FFu, 0xFFFF55u, 0x55FF55u, 0x5555FFu, 0xFF5555u, 0xFFFFFFu, 0xAAAAAAu,
    };

    static readonly Typeface Mono = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    static readonly uint[] PipeFg = {
        0x000000, 0x0000AA, 0x00AA00, 0x00AAAA, 0xAA0000, 0xAA00AA, 0xAA5500, 0xAAAAAA,
        0x555555, 0x5555FF, 0x55FF55, 0x55FFFF, 0xFF5555, 0xFF55FF, 0xFFFF55, 0xFFFFFF,
    };

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private bool IsExpanded(GEntry e) {
        // ShowsBar below gives the same answer: both are the negation of Collapsed.
        return !Collapsed(e.Name);
    }

    private bool IsCollapsed(GEntry e) {
        return Collapsed(e.Name);
    }

    /// <summary>
    /// Reads the saved height fraction clamped to 0.15–0.9; for example, 0.95 becomes 0.9. It
    /// returns 0 when there is no placement or H ≤ 0, and SizesItself treats that 0 as "the gadget
    /// sizes itself".
    /// </summary>
    private double DockHeight(GEntry e) {
        return _gPlace.TryGetValue(e.Name, out GPlace p) && p.H > 0
            ? Math.Clamp(p.H, 0.15, 0.9) : 0;
    }

    private bool ShowsBar(GEntry e) {
        return !Collapsed(e.Name);
    }

    private bool SizesItself(GEntry e) {
        return DockHeight(e) == 0;
    }

    private void CollapseTick(object? a, EventArgs b) {
        // Runs as a one-shot: the timer stops here, and the menu hides only if it was not raised
        // again in the meantime.
        _collapse.Stop();
        if (!IsUp) Visibility = Visibility.Collapsed;
    }

    private void FrameTick(object? a, EventArgs b) {
        _surface.InvalidateVisual();
        // The overlay repaints only when there is a wire, a forecast or a gadget to draw.
        if (_wire != null || _wx != null || _gadgets.Count > 0) _overlay.InvalidateVisual();
    }

    private void RainTick(object? a, EventArgs b) {
        RainStep();
    }

    private void PingTick(object? a, EventArgs b) {
        // The reply carries active=1 only while `_active` is set.
        Reply(_active ? "Ping;active=1" : "Ping");
    }

    private void Resized(object sender, SizeChangedEventArgs e) {
        Redraw();
    }

    /// <summary>
    /// Each string is preceded by one byte that is passed to Str with the running cursor. Reading
    /// stops early when the data runs out, so fewer than n strings can come back.
    /// </summary>
    static string[] ReadStrings(int n, ref int at, ref PacketCursor k) {
        var r = new System.Collections.Generic.List<string>();
        for (int i = 0; i < n && at < k.Data.Length; i++) {
            int t = k.Data[at++];
            r.Add(Str(k.Data, ref at, t));
        }
        return r.ToArray();
    }

    static void Detach(SBlock x, ref DetachScope scope) {
        // An id is removed only when the map entry is this very block, so a block sharing the id
        // does not lose its entry. Count and bytes drop for every node in the subtree.
        if (x.Id != 0 && scope.Tree.ById.TryGetValue(x.Id, out SBlock? known) && ReferenceEquals(known, x))
            scope.Tree.ById.Remove(x.Id);
        scope.Tree.Count--;
        scope.Tree.Bytes -= x.Bytes;
        foreach (var c in x.Kids) Detach(c, ref scope);
    }

    /// <summary>
    /// Collects open pop blocks without descending into them; kind 31 has its own open test.
    /// Non-pop children are searched recursively, and Rows lists are walked whether open or closed.
    /// </summary>
    static void CollectPops(SBlock b, ref PopScope scope) {
        foreach (var c in b.Kids) {
            if (c.Flag(1)) continue; // detached
            if (IsPop(c.Kind)) {
                // For kinds other than 31, && binds tighter than ||, so an Open block is added
                // even when Closed is set.
                if (c.Kind == 31 ? (c.Open || c.Flag(138)) && !c.Closed
                    : c.Open || c.Has(132) && !c.Flag(131) && !c.Closed) scope.Tree.Pops.Add(c);
            } else CollectPops(c, ref scope);
        }
        if (b.Rows != null) foreach (var r in b.Rows) if (r != null) CollectPops(r, ref scope); // dropdown option lists: open or closed
    }

    /// <summary>
    /// Returns null when the color resolves to nothing or the width is not positive. Otherwise it
    /// returns a frozen pen with round caps and joins.
    /// </summary>
    internal static Pen? CellPen(uint col, double w) {
        Color? c = DCol(col);
        if (c == null || w <= 0) return null;
        var p = new Pen(B(c.Value), w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        p.Freeze(); return p;
    }

    /// <summary>
    /// Scales first, then offsets. With origin (10, 20) and scale 2, the point (3, 4) maps to (16,
    /// 28).
    /// </summary>
    static Point ToStage(double x, double y, ref StageMap k) => new(k.Origin.X + x * k.Scale, k.Origin.Y + y * k.Scale);

    private sealed class SGadget {
        public int Slot;
        public int Weight;
        public string Name = "";
        public byte Flags;
        public string Title = "";               // the bar label, else the name
        public SceneTree? Tree;
        /// <summary>
        /// (-1, -1) means no size has been requested yet.
        /// </summary>
        public (double, double) SizeCur = (-1, -1); // last size requested
        public Rect Box;                        // where it was drawn, for hit-routing
        /// <summary>
        /// Ready once the tree has received at least as much as it wants.
        /// </summary>
        public bool Ready => Tree != null && Tree.Got >= Tree.Want;
        public DateTime SizeAt;
        public bool SizePending;
    }

    private sealed class GPlace {
        public byte Dock;
        public double X, Y, W, H;         // fractions: H = 0 means "let the gadget size itself"
        public bool Collapsed;
        public int Order = -1;            // explicit row position
        /// <summary>
        /// Every field is a value type, so the shallow clone is an independent copy.
        /// </summary>
        public GPlace Copy() => (GPlace)MemberwiseClone();
    }

    private sealed record GEntry(string Name, int Weight, int DefOrder, Action<Rect> Set);

    /// <summary>
    /// `_pills` is rebuilt on each render and read by the click handler, so a click matches only
    /// what was last drawn. The pulse timer runs only while the bar is visible.
    /// </summary>
    private sealed class TrayBar : FrameworkElement {
        private readonly RainwireMenu _m;
        private readonly System.Collections.Generic.List<(Rect, SGadget)> _pills = new();
        private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };

        public TrayBar(RainwireMenu m) {
            _m = m; Visibility = Visibility.Collapsed; VerticalAlignment = VerticalAlignment.Center;
            HorizontalAlignment = HorizontalAlignment.Right; Margin = new Thickness(16, 0, 16, 0); Cursor = Cursors.Hand;
            _tick.Tick += (_, _) => InvalidateVisual(); // the attention pulse, only while shown
            IsVisibleChanged += (_, _) => { if (IsVisible) _tick.Start(); else _tick.Stop(); };
            MouseLeftButtonUp += (_, e) => {
                var at = e.GetPosition(this);
                foreach (var (box, g) in _pills)
                    if (box.Contains(at)) {
                        // Opening it ends the pulse.
                        if (_m._gState.TryGetValue(g.Name, out var st)) _m._gState[g.Name] = (st.Item1, st.Item2, false);
                        _m.TrayOpen(g, box); break;
                    }
                // The click is marked handled even when it misses every pill.
                e.Handled = true;
            };
        }

        FormattedText Label(SGadget g) => new(g.Title.Length > 0 ? g.Title : g.Name, Inv,
            FlowDirection.LeftToRight, UiBold, 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        protected override Size MeasureOverride(Size available) {
            double w = 0;
            foreach (var g in _m.TrayGadgets())
                w += Label(g).Width + KeyW + (_m._gState.TryGetValue(g.Name, out var st) && st.Item1 > 0 ? 26 : 0);
            return new Size(w, 20);
        }

        protected override void OnRender(DrawingContext dc) {
            _pills.Clear();
            double x = 0;
            foreach (var g in _m.TrayGadgets()) {
                // A missing entry leaves st at its default: no badge and no pulse.
                _m._gState.TryGetValue(g.Name, out var st);
                var lab = Label(g);
                double w = lab.Width + 20 + (st.Item1 > 0 ? 26 : 0);
                var box = new Rect(x, 0, w, 20);
                Color col = g.Tree != null ? C(g.Tree.Colors[6]) : Color.FromRgb(85, 170, 255);
                // pulsing while anything awaits, as a color breathe
                byte a = st.Item3 ? (byte)(120 + 100 * Math.Abs(Math.Sin(DateTime.UtcNow.Ticks / 4e6))) : (byte)70;
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(a, col.R, col.G, col.B)), new Pen(new SolidColorBrush(col), 1), box, 10, 10);
                dc.DrawText(lab, new Point(x + 10, (20 - lab.Height) / 2));
                if (st.Item1 > 0) {                      // badge: the unread count
                    // Counts above 99 show as "99+".
                    var bt = new FormattedText(st.Item1 > 99 ? "99+" : st.Item1.ToString(), Inv,
                        FlowDirection.LeftToRight, UiBold, 10.5, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    // The badge is at least MarkW wide, so single digits still get a round mark.
                    var bx = new Rect(x + MarkW + lab.Width, 3, Math.Max(bt.Width + 8, MarkW), MarkW);
                    dc.DrawRoundedRectangle(Brushes.White, null, bx, 7, 7);
                    dc.DrawText(bt, new Point(bx.X + (bx.Width - bt.Width) / 2, bx.Y + (MarkW - bt.Height) / 2));
                }
                _pills.Add((box, g));
                x += w + 6;
            }
        }
    }

    // The tray window's stage: dark, the gadget's own renderer at 1u = 1px.
    private sealed class TrayView : FrameworkElement {
        private readonly RainwireMenu _m;
        private readonly SGadget _g;
        private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
        public TrayView(RainwireMenu m, SGadget g) {
            _m = m; _g = g;
            _tick.Tick += (_, _) => InvalidateVisual();      // a tray gadget's own attention blink
            Loaded += (_, _) => _tick.Start(); Unloaded += (_, _) => _tick.Stop();
        }
        protected override void OnRender(DrawingContext dc) {
            if (_g.Tree == null || ActualWidth <= 0) return;
            double u0 = _m._u;
            if (u0 <= 0) _m._u = 1;
            try {
                var stage = new Rect(6, MarkW, ActualWidth - 12, ActualHeight - 20);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(235, 16, 18, 26)), null,
                    new Rect(0, 0, ActualWidth, ActualHeight), 10, 10);
                // The gadget draws quietly while the menu itself is not up.
                _m._trayQuiet = !_m.IsUp;
                _m.DrawGadget(dc, _g, stage, false);
            } catch (Exception e) { RainwireMenu.DrawFailed("tray", e); } finally { _m._trayQuiet = false; if (u0 <= 0) _m._u = u0; }
        }
    }

    private sealed class Style {
        public double Radius = 6.0, Border = 1.5, Padding = 16.0, Opacity = 100.0;
        public double Size = 17.0, Height = 26.0, SelRadius = 4.0, Dim = 10.0, Fade = 160.0;
        public double X, Y, Width, Gap;
        public int Valign, Shadow, Title, Font, Key, Sel, Fit;
        public bool Marker = true, Help = true, Status = true, Hover = true;
    }

    private sealed record Span(uint Fg, uint Bg, byte Fx, string Text);
}
