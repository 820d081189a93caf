using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using TERMinator.Windows;

namespace TERMinator.Windows.Controls;

/// <summary>Gadgets — small tiles the host places beside the menu.</summary>
public sealed partial class RainwireMenu : Grid
{
    // Gadget flags.
    const byte GfClose = 1, GfExpand = 2, GfClick = 4, GfCollapse = 8, GfMove = 16, GfResize = 32, GfKeep = 64, GfTray = 128;
    const int GadgetSlots = 16;

    // Where a gadget sits.
    const byte DockRight = 0, DockLeft = 1, DockFloat = 2, DockTray = 3;

    /// <summary>Collapsed to its strip.</summary>
    const byte PlCollapsed = 1;

    // State flags.
    const byte StAttention = 1, StCollapse = 2, StExpand = 4, StRemove = 8;

    // Slots of the built-in news and weather widgets, after the sixteen real ones.
    const int SlotNews = 254, SlotWeather = 255;

    readonly SortedList<int, SGadget> _gadgets = [];
    readonly HashSet<string> _gClosed = [], _gWide = [];
    readonly Dictionary<string, GPlace> _gPlace = [];
    readonly Dictionary<string, GPlace> _gBoard = [];
    readonly Dictionary<string, (uint, uint, bool Ack)> _gState = [];
    readonly List<(string Name, Rect Box)> _gStrips = [], _gPills = [];
    readonly List<string> _gMovedLater = [];
    Rect _gArea;
    (string Name, int Btn)? _widgetBtnHot;
    bool _overWidget;
    string? _gTag;
    SGadget? _gFocus;
    (string Name, bool Resize, Point Start, Rect Initial, Rect Cur, bool Tear)? _gDrag;

    bool Wide(string name) => _gWide.Contains(name);

    /// <summary>A gadget's flags. News and weather carry their own
    /// (close, expand, collapse, move and resize).</summary>
    byte WidgetFlags(string name) => name is "news" or "weather"
        ? (byte)(GfClose | GfExpand | GfCollapse | GfMove | GfResize)
        : _gadgets.Values.FirstOrDefault(g => g.Name == name)?.Flags ?? 0;

    /// <summary>
    /// The placement record of a gadget, created on first use.
    /// </summary>
    GPlace PlaceOf(string name)
    {
        // Creating the record on first lookup lets collapse and expand state arrive before any
        // placement message.
        if (!_gPlace.TryGetValue(name, out var p))
            _gPlace[name] = p = new();
        return p;
    }

    /// <summary>
    /// Is the gadget's strip collapsed now?
    /// </summary>
    bool Collapsed(string name) => _gPlace.TryGetValue(name, out var p) && p.Collapsed;

    /// <summary>
    /// The host names a gadget.
    /// </summary>
    void OnGadget(byte[] p)
    {
        // Slot indices of sixteen or more are refused here, so only the sixteen real slots are
        // ever filled by the host.
        if (p.Length < 12 || p[4] >= GadgetSlots)
            return;
        int o = 12;
        string name = Str(p, ref o, p[7]);
        string title = Str(p, ref o, p[8]);
        // The name is checked only after both strings are read; an empty name leaves the table
        // untouched.
        if (name.Length == 0)
            return;
        // A name may not sit in two slots at once.
        foreach (var g in _gadgets.Values.Where(g => g.Name == name && g.Slot != p[4]).ToList())
            _gadgets.Remove(g.Slot);
        _gadgets[p[4]] = new()
        {
            Slot = p[4],
            Flags = p[5],
            Weight = Math.Clamp((int)p[6], 1, 100),
            Name = name,
            Title = title
        };
        TrayUpdate();
        Redraw();
    }

    /// <summary>A gadget's scene, its blocks, cells, image, patch or a canvas op.</summary>
    void OnGadgetPart(string verb, byte[] p, string path)
    {
        if (p.Length < 9 || !_gadgets.TryGetValue(p[4], out var g))
            return;
        var body = p[8..];
        var ok = true;
        switch (verb)
        {
            case "GadgetScene":
                if (body.Length < 12) return;
                // A gadget's scene is always full, never over.
                var t = SceneHeadRead(body, out _);
                // Forcing SfFull and clearing SfOver here means the host's scene header cannot
                // make a gadget's scene partial or overlaid.
                t.Flags = (byte)((t.Flags | SfFull) & ~SfOver);
                ok = t.Want <= SceneMaxBlocks;
                g.Tree = t;
                break;
            case "GadgetBlocks":
                // Blocks, cells, images and patches need a scene first; without one they are
                // ignored, but the redraw below still runs.
                if (g.Tree == null) break;
                ok = SceneBlocksInto(g.Tree, body) >= 0;
                break;
            case "GadgetCells":
                if (g.Tree == null) break;
                SceneCellsInto(g.Tree, body);
                break;
            case "GadgetImage":
                if (g.Tree == null) break;
                SceneImageInto(g.Tree, body, path);
                break;
            case "GadgetPatch":
                if (g.Tree == null) break;
                ok = ScenePatchInto(g.Tree, body);
                break;
            case "GadgetDraw":
                if (g.Tree != null) SceneDrawInto(g.Tree, body);
                break;
        }
        // A scene or block list that fails to read, or that wants more than SceneMaxBlocks blocks,
        // removes the gadget from its slot rather than leaving a broken tree.
        if (!ok)
            _gadgets.Remove(g.Slot);
        // The generation bump runs even when the verb was ignored, so any part message forces a
        // redraw.
        _sceneGen++;
        Redraw();
    }

    /// <summary>A gadget's dock, order, collapse and position as the host recorded it.</summary>
    void OnGadgetPlace(byte[] p)
    {
        double F(int o)
        {
            float v = BitConverter.ToSingle(p, o);
            // NaN or infinite coordinates become 0; finite ones are clamped to 0..1, so 1.7
            // becomes 1.
            return float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 0f;
        }

        if (p.Length < 24 || SlotName(p[4]) is not { } name)
            return;
        var g = new GPlace
        {
            Dock = Math.Min(p[5], DockTray),
            Order = p[6],
            Collapsed = (p[7] & PlCollapsed) != 0,
            X = F(8),
            Y = F(12),
            W = F(16),
            H = F(20)
        };
        _gPlace[name] = g;
        // The host's placement is kept as a separate copy, so local moves to _gPlace leave _gBoard
        // as the host recorded it.
        _gBoard[name] = g.Copy();
        TrayUpdate();
        Redraw();
    }

    /// <summary>A gadget's state changed: removed, collapsed, expanded or asking
    /// for attention.</summary>
    void OnGadgetState(byte[] p)
    {
        if (p.Length < 16 || SlotName(p[4]) is not { } name)
            return;
        byte s = p[5];
        // Only the sixteen real slots can be removed; news and weather at 254 and 255 keep their
        // entry but can still collapse, expand and take attention.
        if ((s & StRemove) != 0 && p[4] < GadgetSlots)
        {
            _gadgets.Remove(p[4]);
            if (_gFocus?.Name == name)
                _gFocus = null;
        }
        if ((s & StCollapse) != 0)
            PlaceOf(name).Collapsed = true;
        if ((s & StExpand) != 0)
            PlaceOf(name).Collapsed = false;
        // Attention is sticky: once set, later state messages without the flag keep it set until
        // the entry is cleared.
        bool att = (s & StAttention) != 0 || (_gState.TryGetValue(name, out var prev) && prev.Item3);
        _gState[name] = (U32(p, 8), U32(p, 12), att);
        TrayUpdate();
        Redraw();
    }

    /// <summary>The name a slot stands for — placed, or one of the built-in widgets.</summary>
    string? SlotName(int slot) => slot switch
    {
        SlotWeather => "weather",
        SlotNews => "news",
        _ => _gadgets.TryGetValue(slot, out var g) ? g.Name : null
    };

    /// <summary>The menu is going to the door: drop the gadgets that are neither
    /// kept nor in the tray.</summary>
    void GadgetsForMenu()
    {
        // Gadgets flagged either keep or tray survive the hand-over to the door; all others are
        // removed.
        foreach (var g in _gadgets.Values.Where(g => (g.Flags & (GfTray | GfKeep)) == 0).ToList())
            _gadgets.Remove(g.Slot);
        if (_gFocus != null && !_gadgets.ContainsValue(_gFocus))
            _gFocus = null;
        // _gFocus ends up null whether or not the focused gadget survived the purge, so the check
        // above never changes the result.
        _gFocus = null;
        TrayUpdate();
    }

    /// <summary>A new connection: nothing of the old one carries over.</summary>
    void WidgetsForget()
    {
        _gClosed.Clear();
        _gWide.Clear();
        _gadgets.Clear();
        _gPlace.Clear();
        _gBoard.Clear();
        _gState.Clear();
        _gMovedLater.Clear();
        _gFocus = null;
        _gDrag = null;
        TrayClose();
        TrayUpdate();
    }
}
