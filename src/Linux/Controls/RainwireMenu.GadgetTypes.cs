using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.Rendering;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    /// <summary>A round-cap, round-join pen for a canvas op's lines, shapes and paths — so
    /// their joints show no miter spike. Null when the pen is meant to be invisible.</summary>
    internal static Pen? RoundPen(uint col, double w)
    {
        // A width of zero or less, or a colour that does not decode, gives no pen, so nothing is
        // stroked.
        if (DCol(col) is not Color c || w <= 0) return null;
        return new Pen(B(c), w)
        {
            LineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
    }
    // ── gadgets ────────────────────────────────────────────────────────────────────
    /// <summary>One gadget on the canvas: the scene it paints and where it was last laid out.</summary>
    sealed class SGadget
    {
        public string Name = "";
        public string Title = "";
        /// <summary>gslot — dock zone.</summary>
        public int Slot;
        /// <summary>gweight — flow weight.</summary>
        public int Weight;
        /// <summary>gflags — gadget flags.</summary>
        public byte Flags;
        /// <summary>The scene compiled from this gadget's script. Null until one has been
        /// compiled; a gadget with no tree paints nothing.</summary>
        public SceneTree? Tree;
        /// <summary>This gadget's laid-out rectangle, as of the last layout pass.</summary>
        public Rect Box;
        /// <summary>(w,h) the native side is drawing at now ((-1,-1) before the first sizing).</summary>
        public (double W, double H) SizeCur = (-1, -1);
        /// <summary>The native side last ordered this size.</summary>
        public DateTime SizeAt;
        /// <summary>A size change was requested and the native window hasn't reported it yet.</summary>
        public bool SizePending;
        /// <summary>
        /// Ready once the tree has received at least as much as it wants; false while there is no
        /// tree.
        /// </summary>
        public bool Ready => Tree is not null && Tree.Got >= Tree.Want;
    }
    sealed class GPlace
    {
        public int Order = -1;
        public byte Dock;
        public double X, Y, W, H;
        public bool Collapsed;
        /// <summary>
        /// A shallow copy; every field is a value type, so the copy shares nothing with the source.
        /// </summary>
        public GPlace Copy() => (GPlace)MemberwiseClone();
    }
    sealed record GEntry(string Name, int Weight, int DefOrder, Action<Rect> Set);

    /// <summary>The pill strip listing the tray's gadgets; tap one and a popup with its live
    /// interface opens, tap again to close.</summary>
    sealed class TrayBar : Control, ICustomHitTest
    {
        readonly RainwireMenu _m;
        readonly Popup _pop;
        readonly List<(Rect Pill, SGadget G)> _pills = new();
        readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
        public TrayBar(RainwireMenu m)
        {
            _m = m;
            IsVisible = false; VerticalAlignment = VerticalAlignment.Center;
            HorizontalAlignment = HorizontalAlignment.Right; Margin = new(16, 0, 16, 0);
            Cursor = new Cursor(StandardCursorType.Hand);
            _pop = new Popup { PlacementTarget = this, Placement = PlacementMode.TopEdgeAlignedLeft,
                               IsLightDismissEnabled = true };
            // Added as both logical and visual child so the popup is attached to the tree and can
            // open against this strip.
            LogicalChildren.Add(_pop); VisualChildren.Add(_pop);
            _tick.Tick += (_, _) => InvalidateVisual();
            PointerReleased += (_, e) => {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                var p = e.GetPosition(this);
                foreach (var (pill, g) in _pills)
                    if (pill.Contains(p)) {
                        // opening the gadget's messages reads them
                        if (_m._gState.TryGetValue(g.Name, out var st))
                            _m._gState[g.Name] = st with { Flash = false };
                        _m.TrayOpen(g, pill);
                        break;
                    }
                // Any left release on the strip is handled, even in the gaps between pills,
                // matching the HitTest that takes the whole strip.
                e.Handled = true;
            };
        }
        public void Ticking(bool on) { if (on) _tick.Start(); else _tick.Stop(); }
        static readonly Avalonia.Media.IBrush White = new SolidColorBrush(Avalonia.Media.Colors.White);
        static readonly Avalonia.Media.IBrush Black = new SolidColorBrush(Avalonia.Media.Colors.Black);
        public void OpenView(SGadget g, Rect pill)
        {
            // Tapping the pill of the gadget already shown closes the popup instead of reopening
            // it; the Tag holds that gadget for this check.
            if (_pop.IsOpen && ReferenceEquals(_pop.Tag, g)) { _pop.IsOpen = false; return; }
            // Closes first so the new child, offset and tag take effect on a fresh open rather
            // than on the popup already showing.
            _pop.IsOpen = false;
            _pop.Child = new TrayView(_m, g) { Width = 340, Height = 250 };
            _pop.Tag = g;
            _pop.HorizontalOffset = pill.X;
            _pop.IsOpen = true;
        }
        public void CloseView() { _pop.IsOpen = false; _pop.Child = null; }

        static FormattedText Label(SGadget g) => new(
            g.Title.Length > 0 ? g.Title : g.Name,
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            UiBold, 12, White);
        protected override Size MeasureOverride(Size available)
        {
            // The popup is a visual child of the strip, so it must be measured and arranged too;
            // it is arranged to an empty rect because it places itself against the strip.
            _pop.Measure(available);
            double w = 0;
            foreach (var g in _m.TrayGadgets())
                w += Label(g).Width + 30 + (_m._gState.TryGetValue(g.Name, out var st) && st.Badge > 0
                        ? 26 : 0);
            return new(w, 20);
        }
        protected override Size ArrangeOverride(Size final)
        {
            _pop.Arrange(new(0, 0, 0, 0));
            return final;
        }
        /// <summary>The whole strip takes hits, the gaps between pills included.</summary>
        public bool HitTest(Avalonia.Point point) => true;
        public override void Render(DrawingContext dc)
        {
            // The hit list is rebuilt on every render, so taps only land on pills as they were
            // last drawn.
            _pills.Clear();
            double x = 0;
            foreach (var g in _m.TrayGadgets())
            {
                var st = _m._gState.TryGetValue(g.Name, out var s) ? s : default;
                var t = Label(g);
                double w = t.Width + 20 + (st.Badge > 0 ? 26 : 0);
                var pill = new Rect(x, 0, w, 20);
                // Before a gadget has a compiled tree its pill uses a fixed fallback colour; after
                // that, it uses entry 6 of the tree's colours.
                var col = g.Tree is null ? Color.FromRgb(85, 170, 255) : C(g.Tree.Colors[6]);
                // A flashing pill's fill alpha swings between 120 and 220 with the wall clock,
                // using |sin| of ticks over 4,000,000 (0.4 s); steady pills stay at 70. The
                // half-second timer repaints to move the swing along.
                byte bg = st.Flash ? (byte)(120 + 100 * Math.Abs(Math.Sin(DateTime.UtcNow.Ticks / 4_000_000.0))) : (byte)70;
                dc.DrawRectangle(new Avalonia.Media.SolidColorBrush(Color.FromArgb(bg, col.R, col.G, col.B)),
                                 new Avalonia.Media.Pen(new Avalonia.Media.SolidColorBrush(col)),
                                 pill, 10, 10);
                dc.DrawText(t, new Point(x + 10, (20 - t.Height) / 2));
                if (st.Badge > 0)
                {
                    // Counts above 99 show as "99+" so the badge keeps a bounded width.
                    var n = new FormattedText(st.Badge > 99 ? "99+" : st.Badge.ToString(),
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, UiBold, WireTagSize, Black);
                    // The badge is at least 14 wide and grows with its text plus 8 for one- or
                    // two-digit counts.
                    var badge = new Rect(x + 14 + t.Width, 3, Math.Max(n.Width + 8, 14), 14);
                    dc.DrawRectangle(White, null, badge, 7, 7);
                    dc.DrawText(n, new Point(badge.X + (badge.Width - n.Width) / 2, badge.Y + (14 - n.Height) / 2));
                }
                _pills.Add((pill, g));
                x += w + 6;
            }
        }
    }

    /// <summary>What tapping a gadget's pill shows: the gadget drawn live.</summary>
    sealed class TrayView : Control
    {
        readonly RainwireMenu _m;
        readonly SGadget _g;
        readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
        public TrayView(RainwireMenu m, SGadget g)
        {
            _m = m; _g = g;
            _tick.Tick += (_, _) => InvalidateVisual();
            // The timer runs only while the view is in the visual tree, so a closed popup stops
            // repainting.
            AttachedToVisualTree += (_, _) => _tick.Start();
            DetachedFromVisualTree += (_, _) => _tick.Stop();
        }
        public override void Render(DrawingContext dc)
        {
            double w = Bounds.Width, h = Bounds.Height;
            // No tree or no width yet means there is nothing to draw.
            if (_g.Tree is null || w <= 0) return;
            // A zero or negative _u is swapped for 1 only for this draw and put back in the
            // finally block, so the popup can paint before the menu has done a layout pass.
            double ou = _m._u; if (ou <= 0) _m._u = 1;   // drawing assumes a layout pass has set _u
            try
            {
                var body = new Rect(6, 14, w - 12, h - 20);
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(235, 16, 18, 26)),
                                 null, new Rect(0, 0, w, h), 10, 10);
                // Marks the draw as quiet while the menu is not up; the finally block always
                // clears the flag, even when drawing throws, so later draws are unaffected.
                _m._trayQuiet = !_m.IsUp;
                _m.DrawGadget(dc, _g, body, false);
            }
            catch (Exception)
            {
            }
            finally
            {
                _m._trayQuiet = false;
                if (ou <= 0) _m._u = ou;
            }
        }
    }

    // ── dialogs ──────────────────────────────────────────────────────────────────

    sealed record Span(uint Fg, uint Bg, byte Fx, string Text);
    sealed partial record NewsItem(string Date, Span[] Title, Span[] Text);
    /// <summary>
    /// One popup.
    /// </summary>
    sealed record Dialog(string Title, string Foot, uint Bg, uint Border, uint Fg,
                         uint FootFg, Span[][] Lines);

    sealed class Item
    {
        public Span[] Spans = Array.Empty<Span>();
        public string Tag = "";
        public int Key;
        public uint KeyFg, KeyBg;
        public byte Flags;
        public string Help = "";
        public Rect Box;
        /// <summary>
        /// Selectable only when neither of the two low flag bits is set.
        /// </summary>
        public bool Selectable => (Flags & 3) == 0;
    }

    sealed class Style
    {
        public int VAlign;
        public double X, Y, Width;
        public double Radius = 6, Border = 1.5, Padding = 16, Opacity = 100;
        public int Shadow;
        public int Title;
        public int Font;
        public double Size = 17;
        public double Height = 26, Gap;
        public bool Marker = true;
        public int Key, Sel;
        public double SelRadius = 4;
        public bool Help = true, Status = true;
        public bool Hover = true;
        public double Dim = 10;
        public double Fade = 160;
        public int Fit;
    }
}
