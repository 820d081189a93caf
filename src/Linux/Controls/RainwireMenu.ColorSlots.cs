/*
 * Declares the nested data holders and enums used by the rest of the partial menu panel: a weather
 * widget with its forecast days, a headline wire with its stories, chart and drag kinds, and one
 * colour-slot enum for each screen area. Each colour-slot enum ends with a Count member. Because
 * members number from zero, Count equals the number of slots before it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    // ── The weather widget ──
    private sealed record WxDay(int Kind, int Pop, string Name, string Hi, string Lo);

    private sealed class Weather
    {
        public int Kind;
        public int Width;
        public bool Day;
        /// <summary>
        /// Allocated with the object at a fixed length of ten, so it is never null and never
        /// resized by this declaration.
        /// </summary>
        public uint[] Colors = new uint[10];
        public string Title = "";
        public string Place = "";
        public string Temp = "";
        public string Cond = "";
        public string Line1 = "";
        public string Line2 = "";
        /// <summary>
        /// Starts as an empty list rather than null, so the forecast days can be enumerated before
        /// any are added.
        /// </summary>
        public List<WxDay> Days = [];
    }

    // ── The headline wire ──
    private sealed class WireStory
    {
        public int Section;
        public bool HasPicture;
        public uint Published;
        public Bitmap? Picture;
        public double Y;
        public double H;
        public string Source = "";
        public string Title = "";
    }

    private sealed class Wire
    {
        public int Width;
        public int Speed;
        /// <summary>
        /// Ten entries, the same as Wc.Count, so any Wc slot cast to int falls inside this array.
        /// </summary>
        public uint[] Colors = new uint[10];
        public string Title = "";
        /// <summary>
        /// Starts empty, so a wire with no stories still enumerates without a null check.
        /// </summary>
        public List<WireStory> Stories = [];
    }

    // Chart kinds
    private enum Ck
    {
        Bars,
        Stacked,
        HBars,
        Line,
        Heat,
        Share,
        Gauge,
        Spark,
    }

    // What a pointer drag is moving
    private enum Drag6
    {
        Bar,
        Split,
        Slider,
    }

    // Form colour slots
    private enum Fc
    {
        FormBg,
        Border,
        Title,
        Label,
        LabelOn,
        FieldBg,
        FieldBgOn,
        FieldText,
        Marker,
        Hint,
        Error,
        /// <summary>
        /// Eleven slots precede it, so Fc.Count is 11.
        /// </summary>
        Count,
    }

    // Letter reader colour slots
    private enum Lc
    {
        PanelBg,
        Border,
        Title,
        Text,
        Dim,
        Bright,
        Accent,
        Accent2,
        Mark,
        Foot,
        /// <summary>
        /// Ten slots precede it, so Lc.Count is 10.
        /// </summary>
        Count,
    }

    // Menu screen colour slots
    private enum Mc
    {
        Bg,
        Text,
        Dim,
        Bright,
        Accent,
        Accent2,
        StatusBg,
        StatusText,
        StatusHint,
        BarTitle,
        BarClock,
        PanelTitle,
        PanelShadow,
        SelFg,
        SelBg,
        SelBg2,
        SelKey,
        SelMarker,
        MenuBg,
        MenuBorder,
        MenuKey,
        MenuBracket,
        MenuLabel,
        MenuTag,
        MenuHelp,
        RainHead,
        RainBody,
        RainTail,
        /// <summary>
        /// With 28 slots from Bg to RainTail, Mc.Count is 28.
        /// </summary>
        Count,
    }

    // News panel colour slots
    private enum Nc
    {
        PanelBg,
        Border,
        Title,
        LatestDate,
        LatestHead,
        LatestText,
        Rule,
        Date,
        Head,
        Text,
        Foot,
        StatValue,
        StatLabel,
        /// <summary>
        /// Nc.Count is 13, one past StatLabel at 12.
        /// </summary>
        Count,
    }

    // Plain panel colour slots
    private enum Pc
    {
        PanelBg,
        Border,
        Title,
        Header,
        Text,
        Rule,
        Foot,
        /// <summary>
        /// Pc.Count is 7.
        /// </summary>
        Count,
    }

    // Scene colour slots
    private enum Sc
    {
        Bg,
        Panel,
        Border,
        Title,
        Text,
        Dim,
        Accent,
        Accent2,
        ButtonBg,
        ButtonFg,
        ButtonHot,
        FieldBg,
        FieldFg,
        Focus,
        SelBg,
        SelFg,
        Good,
        Bad,
        /// <summary>
        /// Sc.Count is 18, one past Bad at 17.
        /// </summary>
        Count,
    }

    // Wire colour slots
    private enum Wc
    {
        Bg,
        Border,
        Title,
        Text,
        Dim,
        Hover,
        Tech,
        Retro,
        Bbs,
        Today,
        /// <summary>
        /// Wc.Count is 10, equal to the length of Wire.Colors.
        /// </summary>
        Count,
    }

    // Chart panel colour slots
    private enum Xc
    {
        PanelBg,
        Border,
        Title,
        Text,
        Dim,
        Accent,
        Accent2,
        Grid,
        TabBg,
        TabFg,
        /// <summary>
        /// Xc.Count is 10, one past TabFg at 9.
        /// </summary>
        Count,
    }
}
