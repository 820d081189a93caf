/*
 * Parses engine messages of the form "Type;key=value;…;path=…" into a type name, a base64 payload
 * and a trailing file path, then hands the decoded bytes to the handler for that type. Handlers
 * read little-endian fields at fixed offsets, each starting after a 4-byte prefix, and store the
 * results in fields shared across the partial class: the menu head, the style, the mode flags and
 * the wanted counts. Many handlers then call Redraw. A Menu message sets the mode and resets the
 * wanted counts to -1, so the matching header message (News, Page, List, Form) must arrive before
 * its item messages are accepted. Reset clears this state when the BBS goes away.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Draws a Rainwire menu described by the engine over the BBS.
/// </summary>
public sealed partial class RainwireMenu : Panel
{
    /// <summary>
    /// Builds the child visuals and timers but starts no timer; the control stays hidden until a
    /// Show message arrives.
    /// </summary>
    public RainwireMenu()
    {
        IsVisible = false;        Focusable = true;
        // No focus-visual rectangle.
        FocusAdorner = null;

        _surface = new Surface(this);

        // The header image fills whatever size it is given from the top-left corner and never
        // takes pointer input, so clicks reach the surface beneath it.
        Image img = new();
        img.Stretch = Stretch.Fill;
        img.HorizontalAlignment = HorizontalAlignment.Left;
        img.VerticalAlignment = VerticalAlignment.Top;
        img.IsHitTestVisible = false;
        _header = img;

        _overlay = new Overlay(this) { IsHitTestVisible = false };

        // Children are drawn in the order they are added: the surface at the bottom, then the
        // header, the overlay and finally the dim layer on top.
        Children.Add(_surface);
        Children.Add(_header);
        Children.Add(_overlay);
        Children.Add(_dim);

        // A 40 ms interval gives about 25 repaints a second while the animation timer runs.
        _anim = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(40),
        };
        _anim.Tick += (_, _) =>
        {
            // The surface repaints on every tick, whatever is animating.
            _surface.InvalidateVisual();
            // Only animations repaint the overlay.
            if (_wire != null || _wx != null || _gadgets.Count > 0)
                _overlay.InvalidateVisual();
        };
        // The rain advances one step every 150 ms, separately from the repaint rate.
        _rainTick = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };
        _rainTick.Tick += (_, _) => RainStep();
        // Every 10 seconds a keep-alive is sent, with "active=1" added while _active is set.
        _ping = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10.0) };
        _ping.Tick += (_, _) => Reply(_active ? "Ping;active=1" : "Ping");
        _gifTimer = new DispatcherTimer();
        _gifTimer.Tick += (_, _) => NextHeaderFrame();
        // This is a one-shot delayed hide: after 120 ms it stops itself and hides only if IsUp is
        // still false, so a Show that arrives in between keeps the control visible.
        _hideLater = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _hideLater.Tick += (_, _) => { _hideLater.Stop(); if (!IsUp) IsVisible = false; };

        // Any resize rebuilds the drawing for the new bounds.
        SizeChanged += (_, _) => Redraw();
    }

    // ----------------------------------------------------------------------------------------
    //  Wire in
    // ----------------------------------------------------------------------------------------

    /// <summary>One message from the engine.  Must be called on the UI thread.</summary>
    public void Handle(string msg)
    {
        // With no ';' the whole message is the type, as in "Show" or "Hide".
        string t = msg;
        string? payload = null;
        string? path = null;
        int semi = msg.IndexOf(';');
        if (semi >= 0)
        {
            t        = msg[..semi];
            var args = msg[(semi + 1)..];
            // path= runs to the end of the message, so it is split off before the rest is read.
            int pi = args.IndexOf("path=", StringComparison.Ordinal);
            // "path=" counts only at the start of the arguments or right after a ';'. For
            // "Menu;b64=QUJD;path=/a;b", path becomes "/a;b" and args becomes "b64=QUJD".
            if (pi >= 0 && (pi == 0 || args[pi - 1] == ';'))
            {
                path = args[(pi + 5)..];
                // Math.Max keeps the cut valid when path= is the first argument (pi is 0), leaving
                // args empty.
                args = args[..Math.Max(0, pi - 1)];
            }
            // If b64= appears more than once, the last one wins.
            foreach (var part in args.Split(';'))
                if (part.StartsWith("b64=", StringComparison.Ordinal))
                    payload = part[4..];
        }

        byte[]? p = null;
        if (payload != null)
        {
            // Malformed base64 drops the whole message, whatever its type.
            try { p = Convert.FromBase64String(payload); }
            catch (FormatException) { return; }
        }

        try
        {
            // Unknown types fall through the switch and are ignored. Every payload handler is
            // skipped when there is no b64= argument.
            switch (t)
            {
                case "Hello":   if (p != null) { OnHello(p); } break;
                case "Tick":    if (p != null) OnTick(p);   break;
                case "Menu":    if (p != null) OnMenu(p, path);    break;
                case "Items":   if (p != null) OnItems(p);  break;
                case "Style": if (p != null) OnStyle(p); break;
                case "Page": if (p != null) OnPage(p); break;
                case "PageLines": if (p != null) OnPageLines(p); break;
                case "List": if (p != null) OnList(p); break;
                case "ListItems": if (p != null) OnListItems(p); break;
                case "Form": if (p != null) OnForm(p); break;
                case "FormFields": if (p != null) OnFormFields(p); break;
                case "Picture": if (p != null) OnPicture(p, path); break;
                case "Chart": if (p != null) OnChart(p); break;
                case "News": if (p != null) OnNews(p); break;
                case "NewsItems": if (p != null) OnNewsItems(p); break;
                case "Dialog":   if (p != null) OnDialog(p); break;
                case "Toast":    if (p != null) OnToast(p); break;
                case "Backdrop": if (p != null) OnBackdrop(p, path); break;
                case "Scene": if (p != null) OnScene(p); break;
                case "SceneBlocks": if (p != null) OnSceneBlocks(p); break;
                case "SceneCells": if (p != null) OnSceneCells(p); break;
                case "SceneImage": if (p != null) OnSceneImage(p, path); break;
                case "ScenePatch": if (p != null) OnScenePatch(p); break;
                case "Wire":     if (p != null) OnWire(p);   break;
                case "WirePic":  if (p != null) OnWirePic(p, path); break;
                case "Weather":  if (p != null) OnWeather(p); break;
                case "Gadget":   if (p != null) OnGadget(p);   break;
                case "SceneAsset": if (p != null) OnSceneAsset(p, path); break;
                // These types get the raw message rather than the decoded bytes.
                case "Sound": case "Open": case "Clipboard": case "SceneToast":
                    HandleV2(t, msg); break;
                case "GadgetDraw": case "GadgetScene": case "GadgetCells":
                case "GadgetImage": case "GadgetPatch": case "GadgetBlocks":
                    if (p != null) OnGadgetPart(t, p, path); break;
                case "SceneDraw": if (p != null) OnSceneDraw(p); break;
                case "GadgetPlace": if (p != null) OnGadgetPlace(p); break;
                case "GadgetState": if (p != null) OnGadgetState(p); break;
                // Show and Hide need no payload.
                case "Show":     Show();              break;
                case "Hide":     Hide();              break;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
        {
            // A message too short for its own header is the engine's bug, not ours.
        }
    }

    /// <summary>Forget everything, for when the BBS goes away.</summary>
    public void Reset()
    {
        // A drag in progress is ended before hiding, so no drag state outlives the BBS.
        if (_dragRow != null) SceneDragEnd();
        Hide(now: true);
        _items.Clear();
        _complete = false;
        // The strings are set to empty rather than null, so drawing code can use them directly.
        _bbs = _clock = _toast = "";
        _backdrop = null; _backdropPath = null; _picImage = null; _picImagePath = null;
        _isScene = false; _scene = _scenePrev = null; _sceneImages.Clear();
        _cellFont = null; _cellFontTried = false; _dialog = null;
        WireReset();
        _wireKeep = null;          // the BBS changed, so nothing is assumed about the line
        WidgetsForget();
        _assets.Clear();
        // Passing null clears the header image.
        SetHeader(null);
    }

    // --- byte helpers --------------------------------------------------------------------

    private static int U16(byte[] b, int o) => b[o] | (b[o + 1] << 8);
    /// <summary>
    /// Little-endian: bytes 0x34 0x12 give 0x1234 from U16. U32 shifts each byte into its own 8-bit
    /// lane.
    /// </summary>
    private static uint U32(byte[] b, int o) =>
        b[o] | ((uint)b[o + 1] << 8) | ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24);

    /// <summary>
    /// Reads up to n UTF-8 bytes at o and moves o past them. n is clamped to what remains: with a
    /// 10-byte array, o=6 and n=8, it reads 4 bytes and leaves o at 10. If o is already past the
    /// end, GetString throws an ArgumentOutOfRangeException, which Handle catches.
    /// </summary>
    private static string Str(byte[] b, ref int o, int n)
    {
        n = Math.Min(n, b.Length - o);
        string s = Encoding.UTF8.GetString(b, o, Math.Max(n, 0));
        o += Math.Max(n, 0);
        return s;
    }

    private void OnHello(byte[] p)
    {
        // Layout after the prefix: minutes at 6, logo count at 8, name length at 10, node at 11,
        // then 4 bytes per logo entry, then the name.
        int o = 4;
        _minutes = U16(p, o + 2);
        int logo = U16(p, o + 4), bbs = p[o + 6];
        _node    = p[o + 7];
        // For example, 3 logo entries put the name at 4 + 8 + 12 = 24.
        o += 8 + logo * 4;                      // the logo is skipped
        _bbs = Str(p, ref o, bbs);
    }

    private void OnTick(byte[] p)
    {
        // Minutes at 4, clock text length at 6, clock text from 8.
        _minutes = U16(p, 4);
        int o = 8;
        _clock = Str(p, ref o, p[6]);
        // The clock only causes a repaint while the menu is up.
        if (IsUp) Redraw();
    }

    private void OnMenu(byte[] p, string? path)
    {
        if (_dragRow != null) SceneDragEnd();      // a NEW menu cancels a drag, like Esc
        int o = 4;
        // Fixed head fields sit at these offsets past the prefix; the screen kind at +81 chooses
        // between plain, picture (1) and scene (2).
        var h = new Head
        {
            Selected = U16(p, o),
            Count    = U16(p, o + 2),
            Layout   = p[o + 6],
            Columns  = p[o + 7],
            Position = p[o + 8],
            Flags    = p[o + 9],
            Width      = U16(p, o + 10),
            TileCols   = p[o + 12], TileRows   = p[o + 13],
            HdrRows    = p[o + 15], ScreenRows = p[o + 80], Screen = p[o + 81],
        };
        // The title length is at +4 and the colour count at +14; both are used only after the
        // fixed 84-byte head.
        int ttl = p[o + 4], colors = p[o + 14];
        o += 84;
        // Only the first 28 colours are kept, each with its alpha dropped.
        int i = 0;
        // Every colour advances o by 4, even past the 28 kept, so the title is found after all of
        // them. With 30 colours the title starts at 88 + 120 = 208.
        while (i < colors) { if (i < 28) h.Colors[i] = U32(p, o) & 0xffffff; i++; o += 4; }
        h.Title = Str(p, ref o, ttl);

        _head = h;
        _dialog = null;
        WireReset();
        _items.Clear();
        // The wanted item count is capped at MaxItems.
        _want = Math.Min(h.Count, MaxItems);

        var scene = h.Screen == 2;
        // The previous scene is kept only when one completed scene is replaced by another scene.
        _scenePrev = scene && _isScene && _complete ? _scene : null;
        _scene    = null;
        _isScene  = scene;
        _isNews = !scene && (h.Flags & 0x20) != 0;   // a LONG READING PAGE, drawn in full
        _isPic  = h.Screen == 1;
        // Flags 0xC0 marks a form, 0x40 alone a reader and 0x80 alone a console; a picture or
        // scene rules all three out.
        _isForm = !_isPic && !scene && (h.Flags & 0xC0) == 0xC0;  // form is the CONJUNCTION of two bits
        _isPage = !_isPic && !scene && !_isForm && (h.Flags & 0x40) != 0;  // a READER
        _isList = !_isPic && !scene && !_isForm && (h.Flags & 0x80) != 0;  // a CONSOLE
        // A menu is complete at once only when it is a plain menu with zero items; every other
        // kind waits for more messages.
        _complete = _want == 0 && !_isNews && !_isPage && !_isList && !_isForm && !_isPic
                    && !_isScene;
        if (_isPic)                                   // a picture replaces any chart entirely
        {
            _hasChart = false; _chart = null;
            _picImage = null;
        }
        if (_isForm)                                  // a new form is a new set of fields
        {
            // -1 means the header message has not arrived yet, so item messages for this kind are
            // refused until it does.
            _fieldsWant = -1;
        }
        if (_isNews) _newsWant = -1;
        if (_isPage) _linesWant = -1;
        if (_isList) _rowsWant  = -1;
        // The cached layout key is cleared, so the new menu is never matched against the previous
        // one's layout.
        _layoutKey = default;
        SetHeader(path);
    }

    private void OnStyle(byte[] p)
    {
        // A fresh Style is built each time, so any setting missing from this message goes back to
        // its default.
        var s = new Style();
        // The entry count is at 5; entries start at 8, 4 bytes each, with the setting id in byte 0
        // and a signed 16-bit value in bytes 2–3.
        int n = p[5];
        for (int i = 0, o = 8; i < n && o + 4 <= p.Length; i++, o += 4)
        {
            // The value is sign-extended: bytes 0xF6 0xFF give -10, so f is -1.0.
            int v   = (short)(p[o + 2] | (p[o + 3] << 8));
            // Fractional settings are sent scaled by 10 and divided back here.
            // Whole-number settings use v unscaled.
            double f = v / 10.0;
            switch (p[o])
            {
                case 1:  s.VAlign   = Math.Clamp(v, 0, 3);    break;
                case 2:  s.X        = Math.Clamp(f, -50, 50); break;
                case 3:  s.Y        = Math.Clamp(f, -50, 50); break;
                case 4:  s.Width    = Math.Clamp(f, 0, 100);  break;
                case 5:  s.Radius   = Math.Clamp(f, 0, 24); break;
                case 6:  s.Border   = Math.Clamp(f, 0, 4);    break;
                case 7:  s.Padding  = Math.Clamp(f, 4, 40);   break;
                case 8:  s.Opacity  = Math.Clamp(f, 30, 100); break;
                case 9:  s.Shadow   = Math.Clamp(v, 0, 2);    break;
                case 10: s.Title    = Math.Clamp(v, 0, 2);    break;
                case 11: s.Font     = Math.Clamp(v, 0, 1);    break;
                case 12: s.Size     = Math.Clamp(f, 12, 28);  break;
                case 13: s.Height   = Math.Clamp(f, Gap, 48); break;
                case 14: s.Gap      = Math.Clamp(f, 0, 12);   break;
                case 15: s.Key      = Math.Clamp(v, 0, 4);    break;
                case 16: s.Sel      = Math.Clamp(v, 0, 3);    break;
                case 17: s.Marker      = v != 0;              break;
                case 18: s.SelRadius   = Math.Clamp(f, 0, 16); break;
                case 19: s.Fit         = Math.Clamp(v, 0, 2); break;
                case 20: s.Help        = v != 0;              break;   // a hint under the menu
                case 21: s.Status      = v != 0;              break;   // clock, connect time, date
                case 22: s.Dim         = Math.Clamp(f, 0, 30); break;  // darken the BBS behind
                case 23: s.Fade        = Math.Clamp(f, 0, 600); break; // fade in/out, in ms
                case 24: s.Hover       = v != 0;             break;    // paint the pointer's row
            }
        }
        // The dim alpha is 255 × Dim / 100, truncated: Dim 30 gives 76.5, stored as 76.
        _st = s;
        ((Shape)_dim).Fill = new ImmutableSolidColorBrush(
            Color.FromArgb((byte)(255 * s.Dim / 100), 0, 0, 0));
        // Style changes can move everything, so the layout key is cleared before redrawing.
        _layoutKey = default;
        Redraw();
    }
}
