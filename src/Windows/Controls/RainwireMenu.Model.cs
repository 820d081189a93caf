/*
 * Defines the nested model and view types for a WPF `Grid` menu control. Small records and classes
 * hold news entries, dialogs, menu items, list rows, form fields and chart data. `Surface` turns
 * mouse input into calls on the owning menu and renders through its `Draw`, while `Overlay` paints
 * the wire, weather and gadget layers and then any open dialog on top. `SBlock` is a tree node
 * whose properties arrive as raw byte arrays keyed by a byte. Its accessors decode those arrays on
 * demand and fall back to defaults on missing or malformed data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    private sealed record NewsItem(string Date, Span[] Title, Span[] Text);
    private sealed record NewsStat(bool LabelFirst, string Value, string Label);
    private sealed class NewsRun { public string Text = ""; public Typeface Face = Ui; public double Size; public Color Fg; public uint Bg = 0xFF000000u; public byte Fx; public FormattedText? Ft; public double X, Y, W, H; public bool Rule; public string? Url; public double LinkW; }
    private sealed record Dialog(string Title, string Foot, uint Bg, uint Border, uint Fg, uint FootFg, Span[][] Lines);
    /// <summary>
    /// `Selectable` is true only when both low flag bits are clear; for example, `Flags` 4 is
    /// selectable, while 1, 2 or 3 is not.
    /// </summary>
    private sealed class Item { public int Key; public Span[] Spans = Array.Empty<Span>(); public string Tag = "", Help = ""; public uint KeyFg, KeyBg; public byte Flags; public Rect Box; public bool Selectable => (Flags & 3) == 0; }
    /// <summary>
    /// `Colors` always starts as a fixed array of 28 entries, so readers can index it without a
    /// length check.
    /// </summary>
    private sealed class Head { public int Screen, Selected, Count, Layout, Columns, Position, Flags, Width, TileCols, TileRows, HdrRows, ScreenRows; public string Title = ""; public uint[] Colors = new uint[28]; }
    private sealed class LRow { public double Y, H; public byte Flags, Indent; public string Mark = "", Sub = ""; public Span[][] Cols = Array.Empty<Span[]>(); }
    /// <summary>
    /// Bit 0 of `Flags` marks a secret field and bit 1 a choice field, so `Flags` 3 is both.
    /// </summary>
    private sealed class FField { public string Label = "", Value = "", Help = "", SubmitIf = ""; public string[] Choices = Array.Empty<string>(); public byte Flags; public int Max, Cur; public bool Choice => (Flags & 2) != 0; public bool Secret => (Flags & 1) != 0; }
    private sealed class Chart
    {
        public byte Kind;
        public string Unit = "";
        public List<(Color Color, string Title, double[] Layers)> Series = new();
        public int Every;
        public string[] Labels = Array.Empty<string>(), RowL = Array.Empty<string>(), ColL = Array.Empty<string>();
        public double Max;
        public double[] Heat = Array.Empty<double>();
        public double Value;
        /// <summary>
        /// `V` returns 0 for a series or index out of range, so `Total` can sum series of unequal
        /// length without throwing. For example, with series lengths 3 and 2, `Total(2)` is just
        /// the first series' value at index 2.
        /// </summary>
        public double V(int s, int i) => s < Series.Count && i < Series[s].Layers.Length ? Series[s].Layers[i] : 0;
        public double Total(int i) { double t = 0; for (int s = 0; s < Series.Count; s++) t += V(s, i); return t; }
    }

    /// <summary>
    /// `_left` and `_right` record that a press began on this element. A click is reported only
    /// when the matching release also arrives here with the flag still set.
    /// </summary>
    private sealed class Surface : FrameworkElement
    {
        private readonly RainwireMenu _m;
        private bool _left, _right;

        public Surface(RainwireMenu m)
        {
            _m = m;
            MouseMove += (_, e) => _m.OnMove(e.GetPosition(this));
            MouseLeftButtonDown += (_, e) =>
            {
                _left = true;
                Point p = e.GetPosition(this);
                // `Down6` gets the first chance at a left press. If it takes the press, clearing
                // `_left` stops the later release from also becoming a click, and scene handling
                // is skipped.
                if (_m.Down6(p))
                {
                    _left = false;
                    e.Handled = true;
                    return;
                }
                if (_m._isScene) _m.SceneButtonDown(p);
            };
            MouseDown += (_, e) =>
            {
                switch (e.ChangedButton)
                {
                    case MouseButton.Middle:
                        _m.OnMiddle(e.GetPosition(this));
                        e.Handled = true;
                        break;
                    case MouseButton.XButton1:
                        _m.OnNav(false);
                        e.Handled = true;
                        break;
                    case MouseButton.XButton2:
                        _m.OnNav(true);
                        e.Handled = true;
                        break;
                }
            };
            MouseRightButtonDown += (_, _) => _right = true;
            MouseLeftButtonUp += (_, e) =>
            {
                // On release, the scene handler and then `Up6` may each claim the release and
                // cancel the click. `OnClick` runs only if neither did, and the flag is then
                // cleared in every case.
                if (_m._isScene && _m.SceneButtonUp()) _left = false;
                if (_m.Up6(e.GetPosition(this))) _left = false;
                if (_left) _m.OnClick(e.GetPosition(this));
                _left = false;
                e.Handled = true;
            };
            MouseWheel += (_, e) =>
            {
                _m.OnWheel(e.Delta);
                e.Handled = true;
            };
            MouseRightButtonUp += (_, e) =>
            {
                if (_right) _m.OnRightClick(e.GetPosition(this));
                _right = false;
                e.Handled = true;
            };
            // Leaving the element or hiding it drops any pending press, so a release elsewhere
            // later cannot fire a stale click.
            MouseLeave += (_, _) => _left = _right = false;
            IsVisibleChanged += (_, _) => _left = _right = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Any exception from drawing goes to `DrawFailed` with the tag "menu" instead of
            // escaping the WPF render pass.
            try { _m.Draw(dc, ActualWidth, ActualHeight); }
            catch (Exception ex) { DrawFailed("menu", ex); }
        }
    }

    private sealed class Overlay : FrameworkElement
    {
        private readonly RainwireMenu _m;

        public Overlay(RainwireMenu m) => _m = m;

        protected override void OnRender(DrawingContext dc)
        {
            // A zero-sized overlay draws nothing and never calls into the menu.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            try { DrawAll(dc); }
            catch (Exception ex) { DrawFailed("overlay", ex); }
        }

        private void DrawAll(DrawingContext dc)
        {
            // When the scene bleeds, the wire, weather and gadget layers are skipped. The dialog
            // is still drawn, and last, so it stays on top of everything else.
            if (!_m.SceneBleeds)
            {
                _m.DrawWire(dc);
                _m.DrawWeather(dc);
                _m.DrawGadgets(dc);
            }
            if (_m._dialog != null) _m.DrawDialog(dc, _m._dialog, ActualWidth, ActualHeight);
        }
    }

    private sealed class Drop { public int X, Y, N; public bool Slow; }

    /// <summary>
    /// `Props` holds the undecoded property bytes, and the typed accessors below read them. The
    /// remaining fields are layout, selection, history and render state, several of which start at
    /// -1 or NaN.
    /// </summary>
    private sealed class SBlock
    {
        public byte Kind;
        public ushort Id, ParentId;
        public SBlock? Parent;
        public int Depth, Bytes, Cur, Index;
        public bool On;
        public double Scroll, ScrollMax, View;
        public DateTime AutoHold;
        public bool AutoEnded;
        public List<SBlock>? Rows;
        public double AnchorOff;
        public int NewCount;
        public DateTime SelAt, SeenAt, AskedAt, OlderAt;
        public byte Anim;
        public DateTime AnimAt;
        public double AnimMs;
        public bool Closed, Open;
        public Point OpenAt;
        public DateTime ChangedAt, SavedAt;
        public bool ChangePending;
        public BitmapSource? Bitmap, Image;
        public Rect SplitBar;
        public DateTime RepAt;
        public bool RepPending;
        public uint TimerFor;
        public DateTime NumAt;
        public List<(byte, byte[])>? Draw;
        public int DrawBytes;
        public DrawingGroup? DrawCache;
        public List<(int, Geometry)>? DrawTags;
        public Rect PicRect, Plot;
        public List<(int s, int e)>? VLines;
        public double WrapSize;
        public Typeface? WrapFace;
        public Rect Box, Inner, Clip;
        public bool Off;
        public double MW, MinHWidth, FtW, MinHCached;
        public Size MSize, MInf;
        public FormattedText? Ft, FtNat;
        public double TextX, TextY, LineH;

        public readonly Dictionary<byte, byte[]> Props = new();
        public readonly List<SBlock> Kids = new();
        public string Value = "";
        public bool AtEnd = true;
        public bool ShowSel = true;
        public List<double> RowY = new(), RowH = new();
        public double RowsW = -1;
        public int AnchorRow = -1;
        public readonly HashSet<int> Sel = new();
        public int SelAnchor = -1, SelCur = -1;
        public bool SelSent = true, SeenSent = true;
        public (int, int) Asked = (-1, -1);
        public List<string> History = new();
        public int HistAt = -1;
        public string Draft = "";
        public int CompleteAt = -1;
        public readonly List<SCell[]> Cells = new();
        public bool CellsDirty = true;
        public double SplitAt = -1;
        public (double, double, double) RepCur = (double.NaN, 0, 0);
        public string ClockText = "";
        public double Num = double.NaN, NumSent = double.NaN;
        public int DrawAssets = -1;
        public string WrapV = "";
        public double WrapW = -1;
        public int Pass = -1, MGen = -1, MInfGen = -1, MinHGen = -1, FtGen = -1, FtNatGen = -1;
        public readonly List<(int, int, Span)> Runs = new();
        public readonly List<(int, int, string)> Links = new();
        public readonly List<(Rect, int)> Hits = new();

        public bool Has(byte k) => Props.ContainsKey(k);

        /// <summary>
        /// The value is decoded by array length. One byte is taken as is, two bytes low byte first,
        /// and four bytes with the top bit masked off so the result is never negative. Any other
        /// length yields `def`. For example, {0x34, 0x12} gives 0x1234 = 4660, and four 0xFF bytes
        /// give `int.MaxValue`.
        /// </summary>
        public int U(byte k, int def = 0)
        {
            if (!Props.TryGetValue(k, out var b)) return def;
            return b.Length switch
            {
                1 => b[0],
                2 => b[0] | b[1] << 8,
                4 => (int)BitConverter.ToUInt32(b, 0) & int.MaxValue,
                _ => def,
            };
        }

        /// <summary>
        /// Returns `None` unless the property exists and is exactly four bytes long.
        /// </summary>
        public uint U32(byte k) => Props.TryGetValue(k, out var b) && b.Length == 4 ? BitConverter.ToUInt32(b, 0) : None;

        public double F(byte k, double def = 0)
        {
            // A missing property or one not exactly four bytes long returns `def`. A decoded NaN
            // or infinity also falls back to `def`.
            if (!Props.TryGetValue(k, out var b) || b.Length != 4) return def;
            float v = BitConverter.ToSingle(b, 0);
            return float.IsFinite(v) ? v : def;
        }

        /// <summary>
        /// A property of unsupported length decodes as the default 0, so `Flag` reads it as false.
        /// </summary>
        public bool Flag(byte k) => U(k) != 0;

        public string S(byte k) => Props.TryGetValue(k, out var b) ? Encoding.UTF8.GetString(b) : "";

        /// <summary>
        /// Layout: a count byte, then for each string a length byte and that many UTF-8 bytes, so
        /// each string is at most 255 bytes. Reading stops at the count or at the first truncated
        /// entry, and earlier strings are kept. For example, {2, 1, 'a', 2, 'b', 'c'} gives ["a",
        /// "bc"].
        /// </summary>
        public string[] Strs(byte k)
        {
            if (!Props.TryGetValue(k, out var b) || b.Length < 1) return Array.Empty<string>();
            var list = new List<string>();
            for (int p = 1, n = 0; n < b[0] && p < b.Length; n++)
            {
                int len = b[p++];
                if (p + len > b.Length) break;
                list.Add(Encoding.UTF8.GetString(b, p, len));
                p += len;
            }
            return list.ToArray();
        }

        public double[] F32s(byte k)
        {
            if (!Props.TryGetValue(k, out var b) || b.Length < 1) return Array.Empty<double>();
            // The count byte is capped by how many whole four-byte floats follow it. For example,
            // b[0] = 3 in a 9-byte array yields only 2 values.
            int n = Math.Min((int)b[0], (b.Length - 1) / 4);
            var vals = new double[n];
            for (int i = 0; i < n; i++)
            {
                float v = BitConverter.ToSingle(b, 1 + 4 * i);
                // Non-finite floats become 0 rather than reaching the chart or layout math.
                vals[i] = float.IsFinite(v) ? v : 0f;
            }
            return vals;
        }

        public Span[] Spans(byte k)
        {
            if (!Props.TryGetValue(k, out var b) || b.Length < 1) return Array.Empty<Span>();
            var list = new List<Span>();
            // Each span needs a full 10-byte header: foreground (4 bytes), background (4 bytes),
            // effect byte and length byte. The loop ends when a header no longer fits.
            for (int p = 1, n = 0; n < b[0] && p + 10 <= b.Length; n++)
            {
                uint fg = BitConverter.ToUInt32(b, p);
                uint bg = BitConverter.ToUInt32(b, p + 4);
                byte fx = b[p + 8];
                // The text length is clipped to the bytes that remain, so a short final span
                // yields truncated text instead of an exception.
                int len = Math.Min((int)b[p + 9], b.Length - p - 10);
                list.Add(new Span(fg, bg, fx, Encoding.UTF8.GetString(b, p + 10, len)));
                p += 10 + len;
            }
            return list.ToArray();
        }
    }

    private readonly partial record struct SCell(byte Ch, uint Fg, uint Bg);
}
