using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.Controls;

/// <summary>
/// The nested types the other parts share: the scene tree and its scrollbars, the weather and
/// wire widgets, the colour-slot enums (their order is the wire's slot order), and the scene's
/// block kinds, property ids and flag ids by name.
/// </summary>
public sealed partial class RainwireMenu : Grid
{
    private sealed class SceneTree
    {
        public byte Flags;
        public ushort Focus;
        public int Want;
        public int Got;
        public int Count;
        public int Bytes;
        public int Pass;
        public SceneTree? Under;
        public double Scroll;
        public double ScrollMax;
        public Rect Space;
        public DateTime SizeAt;
        public bool SizePending;
        public readonly uint[] Colors = new uint[(int)Sc.Count];
        /// <summary>
        /// The root block is always created with Kind 3.
        /// </summary>
        public readonly SBlock Top = new() { Kind = 3 };
        public readonly Dictionary<ushort, SBlock> ById = new();
        public readonly List<SBlock> Order = new();
        /// <summary>
        /// Default rectangle with -1 pass values means the tree has not been laid out yet.
        /// </summary>
        public (Rect, double, int, int) LaidFor = (default, 0, -1, -1);
        public readonly List<SBar> Bars = new();
        public (double, double) SizeCur = (-1, -1);
        public DateTime AutoTick = DateTime.UtcNow;
        public readonly List<SBlock> Pops = new();
    }

    private readonly record struct SBar(SBlock B, Rect Track, Rect Thumb, bool Horiz, double Max, double Room);

    // ── The weather widget ──
    private sealed record WxDay(int Kind, int Pop, string Name, string Hi, string Lo);

    private sealed class Weather
    {
        public int Kind;
        public int Width;
        public bool Day;
        public uint[] Colors = new uint[10];
        public string Title = "";
        public string Place = "";
        public string Temp = "";
        public string Cond = "";
        public string Line1 = "";
        public string Line2 = "";
        public List<WxDay> Days = new();
    }

    // ── The headline wire ──
    private sealed class WireStory
    {
        public int Section;
        public bool HasPicture;
        public uint Published;
        public BitmapSource? Picture;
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
        /// Indexed by Wc, whose ten slots match this length.
        /// </summary>
        public uint[] Colors = new uint[10];
        public string Title = "";
        public List<WireStory> Stories = new();
    }

    // What a pointer drag is moving
    private enum Drag6 { Bar, Split, Slider }

    // Form colour slots
    private enum Fc { FormBg, Border, Title, Label, LabelOn, FieldBg, FieldBgOn, FieldText, Marker, Hint, Error, Count }

    // Letter reader colour slots
    private enum Lc { PanelBg, Border, Title, Text, Dim, Bright, Accent, Accent2, Mark, Foot, Count }

    // Menu screen colour slots
    private enum Mc
    {
        Bg, Text, Dim, Bright, Accent, Accent2, StatusBg, StatusText, StatusHint, BarTitle, BarClock,
        PanelTitle, PanelShadow, SelFg, SelBg, SelBg2, SelKey, SelMarker, MenuBg, MenuBorder, MenuKey,
        MenuBracket, MenuLabel, MenuTag, MenuHelp, RainHead, RainBody, RainTail, Count,
    }

    // News panel colour slots
    private enum Nc { PanelBg, Border, Title, LatestDate, LatestHead, LatestText, Rule, Date, Head, Text, Foot, StatValue, StatLabel, Count }

    // Plain panel colour slots
    private enum Pc { PanelBg, Border, Title, Header, Text, Rule, Foot, Count }

    // Scene colour slots; the second name of a slot is the one the scene defaults fill it under.
    private enum Sc
    {
        Bg,
        Panel, Menu = Panel,
        Border,
        Title,
        Text,
        Dim,
        Accent,
        Accent2,
        ButtonBg, Field = ButtonBg,
        ButtonFg, Input = ButtonFg,
        ButtonHot, Selected = ButtonHot,
        FieldBg, Button = FieldBg,
        FieldFg, ButtonText = FieldFg,
        Focus, ButtonSel = Focus,
        SelBg, ButtonSelBg = SelBg,
        SelFg, ButtonSelText = SelFg,
        Good, PlusSign = Good,
        Bad, MinusSign = Bad,
        Count,
    }

    // Wire colour slots
    private enum Wc { Bg, Border, Title, Text, Dim, Hover, Tech, Retro, Bbs, Today, Count }

    // Chart panel colour slots
    private enum Xc { PanelBg, Border, Title, Text, Dim, Accent, Accent2, Grid, TabBg, TabFg, Count }

    /// <summary>Scene block kinds the drawing reads by name.</summary>
    private static class Kind
    {
        public const byte InputBar = 26, VList = 27, Chip = 30, Viewer = 32;
    }

    /// <summary>Scene block property ids read by name.</summary>
    private static class SFields
    {
        public const byte FgRgb = 11, BgRgb = 12, Label = 65, LineCount = 66, Icon = 89, Gradient = 94, Glow = 96,
            Edge = 97, RowHeight = 120, NewPill = 122, RowHover = 125, Tag = 137, AssetName = 144, Radius = 145,
            BorderRgb = 146, Opacity = 147, FracWidth = 148, MinW = 149, MaxW = 150, HoverBg = 151;
    }

    /// <summary>Scene block flag ids read by name.</summary>
    private static class SBlockFlags
    {
        public const byte FollowEnd = 38, MultiLine = 79, HoverListChild = 90, HoverListRow = 91, GradPulse = 95,
            OlderOnReveal = 123, DividerRow = 130, Dismiss = 136, Selected = 138, HoverInvisible = 152, ViewerFromTop = 153;
    }

    // The packet being read by a string-list reader.
    private struct PacketCursor
    {
        public byte[] Data;
    }

    // The tree a detached subtree is taken out of.
    private struct DetachScope
    {
        public SceneTree Tree;
    }

    // The tree whose open popups are being collected.
    private struct PopScope
    {
        public SceneTree Tree;
    }

    // Scene units to stage pixels.
    private struct StageMap
    {
        public Point Origin;
        public double Scale;
    }
}
