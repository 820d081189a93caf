/*
 * Turns binary packets from the host into menu state, and turns the user's keys, text, pointer and
 * wheel into text replies for the host. OnItems, OnDialog, OnBackdrop and OnToast each read one
 * packet at fixed byte offsets and then store what they read; items arrive in chunks that must
 * extend the list in order, and Show refuses to open until the expected count has arrived.
 * HandleKey, HandleText and the mouse handlers give an open dialog or the scene first claim on
 * input, then the set view flag (pictures, form, page, list, news), and finally plain item
 * navigation. Results leave through Reply, and the _waiting flag limits a round to one Pick, Back
 * or FormDone until the next Show clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using WpfAnimatedGif;

using Point   = System.Windows.Point;
using Rect    = System.Windows.Rect;
using Brushes = System.Windows.Media.Brushes;
using Color   = System.Windows.Media.Color;
using Brush   = System.Windows.Media.Brush;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    private void OnItems(byte[] p)
    {
        // The header holds how many items the host has already sent before this chunk and how many
        // this chunk carries; item records start at byte 8.
        int built = U16(p, 4);
        int count = U16(p, 6);
        int o = 8;
        // A chunk is accepted only if it continues exactly where the list stands, so a repeated or
        // out-of-order chunk is dropped whole rather than duplicating or shuffling items.
        if (built != _items.Count) return;
        // Stops at _want even if the chunk claims more records, so the list never grows past the
        // announced size.
        for (int n = 0; n < count && _items.Count < _want; n++)
        {
            var it = new Item
            {
                Key = (int)U32(p, o),
                KeyFg = U32(p, o + 4),
                KeyBg = U32(p, o + 8),
                Flags = p[o + 12]
            };
            // Each record is 16 fixed bytes: key, key colours and flags, then byte counts for
            // spans, tag and help. The variable-length parts follow in that order, and o advances
            // past each one so the next record starts right after.
            int spans = p[o + 13], tagLn = p[o + 14], helpLn = p[o + 15];
            o += 16;
            it.Spans = ReadSpans(p, ref o, spans);
            it.Tag = Str(p, ref o, tagLn);
            it.Help = Str(p, ref o, helpLn);
            _items.Add(it);
        }
        // Complete once the whole menu has arrived. Selection defaults from
        // the host's own `selected` index, moved on to the next selectable
        // item. Visibility is not raised here.
        // `>=` not `==`: completing with fewer items is recoverable, waiting
        // forever for items that never come isn't.
        if (_items.Count >= _want)
        {
            _complete = true;
            // Clamp first so an out-of-range host index cannot throw. Example: Selected = 5 with 3
            // items gives 2, and Selected = 0 with no items gives 0.
            _sel = Math.Clamp(_head.Selected, 0, Math.Max(0, _items.Count - 1));
            while (_sel < _items.Count - 1 && !_items[_sel].Selectable) _sel++;
        }
    }

    /// <summary>
    /// Each span is 10 fixed bytes (foreground, background, flags, text length) followed by its
    /// text. The caller's offset is advanced past every span, so consecutive span rows can be read
    /// back to back.
    /// </summary>
    private static Span[] ReadSpans(byte[] p, ref int o, int spans)
    {
        var row = new Span[spans];
        for (int s = 0; s < spans; s++)
        {
            uint fg = U32(p, o), bg = U32(p, o + 4);
            byte fl = p[o + 8];
            int ln = p[o + 9];
            o += 10;
            row[s] = new Span(fg, bg, fl, Str(p, ref o, ln));
        }
        return row;
    }

    private void OnDialog(byte[] p)
    {
        // A dialog needs a menu to sit over; without one the host gets an immediate error reply
        // instead of a dialog that would never show.
        if (!IsUp)
        {
            Reply("Closed;error=no menu");
            return;
        }
        int o = 4;
        int titleLn = p[o + 1], bodyLn = p[o + 2];
        // The row count comes from a single byte and is capped at MaxLines, so the dialog never
        // holds more rows than that limit.
        int lines = Math.Min(p[o + 3], MaxLines);
        // Masking keeps only the low 24 bits of each colour and drops whatever the top byte
        // carries.
        uint tfg = U32(p, o + 4) & 0xFFFFFF, tbg = U32(p, o + 8) & 0xFFFFFF;
        uint bfg = U32(p, o + 12) & 0xFFFFFF, bbg = U32(p, o + 16) & 0xFFFFFF;
        o += 20;
        string title = Str(p, ref o, titleLn), body = Str(p, ref o, bodyLn);
        var rows = new Span[lines][];
        for (int i = 0; i < lines; i++)
        {
            // Each dialog row starts with one byte giving its span count, read before that row's
            // spans.
            int n = p[o++];
            rows[i] = ReadSpans(p, ref o, n);
        }
        _dialog = new Dialog(title, body, tfg, tbg, bfg, bbg, rows);
        // A new dialog re-arms DialogKey, so exactly one key outcome can be posted for it.
        _dialogKeyed = false;
        Redraw();
    }

    private void OnBackdrop(byte[] p, string? path)
    {
        // The screen and backdrop sizes are stored even when the image is cleared or unchanged, so
        // DrawBackdrop always scales with the latest grid.
        _bdScreenCols = p[4];
        _bdScreenRows = p[5];
        _bdCols = p[6];
        _bdRows = p[7];
        if (_bdCols == 0 || _bdRows == 0 || path == null)
        {
            _backdrop = null;
            _backdropPath = null;
        }
        else if (path != _backdropPath)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards, and Freeze makes the bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(Path.GetFullPath(path));
                bmp.EndInit();
                bmp.Freeze();
                _backdrop = bmp;
                _backdropPath = path;
            }
            catch (Exception)
            {
                // An unreadable file clears both fields, so the backdrop disappears and the same
                // path is tried again on the next packet.
                _backdrop = null;
                _backdropPath = null;
            }
        }
        Redraw();
    }

    // The backdrop fills the player's picture rect, centred horizontally on
    // the screen grid. Without a picture rect it covers the whole control.
    private void DrawBackdrop(DrawingContext dc, double w, double h)
    {
        // Zero screen dimensions would divide by zero in the cell size below, so drawing is
        // skipped.
        if (_backdrop == null || _bdScreenCols <= 0 || _bdScreenRows <= 0) return;
        // `r == null` and an empty rect both mean the backdrop covers the
        // whole control.
        var r = PictureRect?.Invoke() is { Width: > 0, Height: > 0 } pr
            ? pr : new Rect(0, 0, w, h);
        double cw = r.Width / _bdScreenCols, ch = r.Height / _bdScreenRows;
        // Example: screen 80 columns, backdrop 40, rect 640 wide gives cw = 8 and c0 = 20, so the
        // image starts 160 pixels in and is 320 wide. A backdrop wider than the screen is clamped
        // to start at column 0.
        int c0 = Math.Max((_bdScreenCols - _bdCols) / 2, 0);
        dc.DrawImage(_backdrop, new Rect(r.X + c0 * cw, r.Y, _bdCols * cw, _bdRows * ch));
    }

    private void OnToast(byte[] p)
    {
        int o = 4;
        _toastFg = U32(p, o) & 0xFFFFFF;
        _toastBg = U32(p, o + 4) & 0xFFFFFF;
        // The text length sits at byte 12 and the text starts at byte 16; the three bytes in
        // between are not read.
        int tLn = p[o + 8];
        o += 12;
        _toast = Str(p, ref o, tLn);
        // The toast is kept for a fixed 8 seconds from the moment it arrives.
        _toastUntil = DateTime.UtcNow.AddMilliseconds(8000);
        Redraw();
    }

    // A dialog key posts its outcome once, the same way one menu round posts
    // one `Pick`.
    private void DialogKey(string reply)
    {
        // Further keys, clicks or text on the same dialog are ignored until OnDialog installs a
        // new one.
        if (_dialogKeyed) return;
        _dialogKeyed = true;
        Reply(reply);
        Redraw();
    }

    private void SetHeader(string? path)
    {
        // Same path means nothing to reload, and an animated GIF keeps playing instead of
        // restarting.
        if (path == _headerPath) return;
        _headerPath = path;
        // The old image is cleared from both the animated and the plain source before loading, so
        // a failed load leaves an empty header rather than the previous one.
        ImageBehavior.SetAnimatedSource(_header, null);
        _header.Source = null;
        _headerW = _headerH = 0;
        if (path == null) return;
        try
        {
            string full = Path.GetFullPath(path);
            // A missing file resets _headerPath, so a later call with the same path tries again
            // instead of being skipped by the check above.
            if (!File.Exists(full)) { _headerPath = null; return; }
            var src = new BitmapImage();
            src.BeginInit();
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.UriSource = new Uri(full);
            src.EndInit();
            bool gif = Path.GetExtension(full).Equals(".gif", StringComparison.OrdinalIgnoreCase);
            // GIFs and VGA menu art (rw-*.png, at most 1280 wide) are pixel
            // art: they scale NearestNeighbor, with no per-image opt-in.
            _headerPixelArt = gif ||
                (src.PixelWidth <= 1280 && IsVgaPng(full));
            // Runs before the source is assigned so the new image never appears with the previous
            // header's scaling mode.
            ScaleHeader();
            if (gif)
            {
                // GIFs go through the animated-source attached property and loop forever; any
                // other format is set as a plain source.
                ImageBehavior.SetRepeatBehavior(_header, RepeatBehavior.Forever);
                ImageBehavior.SetAnimatedSource(_header, src);
            }
            else
            {
                _header.Source = src;
            }
            _headerW = src.PixelWidth;
            _headerH = src.PixelHeight;
        }
        catch (Exception)
        {
            _headerPath = null;
        }
    }

    // Pixel-art headers scale NearestNeighbor unless smoothing is on; the
    // surface follows the same smoothing switch.
    private void ScaleHeader()
    {
        // Non-pixel-art headers always scale HighQuality; the smoothing switch affects only
        // pixel-art headers and the surface.
        RenderOptions.SetBitmapScalingMode(_header,
            (_headerPixelArt && !_smoothPixels) ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        RenderOptions.SetBitmapScalingMode(_surface,
            _smoothPixels ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        // The surface's scaling mode only shows on its next render, hence the explicit
        // invalidation.
        _surface.InvalidateVisual();
    }

    private static bool IsVgaPng(string path) =>
        Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) &&
        Path.GetFileName(path).StartsWith("rw-", StringComparison.Ordinal);

    // ---- Open / close -------------------------------------------------------

    // Keyboard focus is taken once the control is visible, through
    // `Dispatcher.BeginInvoke`.
    private void Show()
    {
        if (!_complete) return;            // never render a partial menu
        // Timers start only when the menu goes from hidden to shown; a repeat Show over an open
        // menu resets the round without restarting them.
        bool wasUp = IsUp;
        IsUp = true;
        GadgetMovesFlush();
        TrayUpdate();
        // A new Show is a new round.
        _waiting = false;
        // A dialog never outlives the menu it was shown over.
        _dialog = null;
        // Stopping the pending collapse matters when Show follows a slide-out Hide, otherwise the
        // control would collapse right after reopening.
        _collapse.Stop();
        Visibility = Visibility.Visible;
        if (!wasUp)
        {
            _ping.Start();
            _anim.Start();
            _rainTick.Start();
        }
        _lastInput = DateTime.UtcNow;    // fresh attention state
        _shownAt = DateTime.UtcNow;
        Redraw();
        // Deferred at Input priority, and IsUp is checked again because a Hide may run before the
        // callback does.
        Dispatcher.BeginInvoke(DispatcherPriority.Input,
            () => { if (IsUp) Keyboard.Focus(this); });
        Reply("Shown");
    }

    // `now` skips the slide and collapses at once.
    private void Hide(bool now = false)
    {
        // Hide sends no reply of its own; callers learn of it through the Hidden event.
        if (!IsUp) return;
        IsUp = false;
        _gWide.Clear();
        _waiting = false;
        _dialog = null;
        // Without `now`, Visibility stays Visible while the slide runs and _collapse sets it
        // later; Show stops that timer if it reopens first.
        if (now) Visibility = Visibility.Collapsed;
        else _collapse.Start();          // collapse when the animation ends
        _ping.Stop();
        _anim.Stop();
        _rainTick.Stop();
        _gFocus = null;
        TrayUpdate();
        Hidden?.Invoke();
    }

    private void Reply(string s)
    {
        // While _trayQuiet is set nothing is sent, including the Shown reply and any picks.
        if (_trayQuiet) return;
        // The tag goes right after the reply name. Example with tag "x": "Pick;i=3" becomes
        // "Pick;g=x;i=3" and "Back" becomes "Back;g=x".
        if (_gTag != null) s = s.IndexOf(';') >= 0
            ? s[..s.IndexOf(';')] + ";g=" + _gTag + s[s.IndexOf(';')..]
            : s + ";g=" + _gTag;
        if (s != "Shown") _active = false;
        Send?.Invoke(s);
    }

    // ---- Selection ----------------------------------------------------------

    private bool Selectable(int i) =>
        i >= 0 && i < _items.Count && _items[i].Selectable && _items[i].Box.Width > 0;

    private void Pick(int index, int key)
    {
        // One pick per round: after it, further picks are ignored until Show clears _waiting.
        if (_waiting || !_complete) return;
        _waiting = true;
        // A negative index marks a hotkey pick, which sends the typed character's code instead of
        // an index.
        Reply(index >= 0 ? $"Pick;i={index}" : $"Pick;key={key}");
        Redraw();
    }

    private void Step(int d)
    {
        // Scans from the next index in direction d and takes the first selectable one; if none
        // exists the selection does not change. Setting _sel to -1 or to Count first makes it find
        // the first or last item.
        for (int i = _sel + d; i >= 0 && i < _items.Count; i += d)
            if (Selectable(i)) { _sel = i; return; }
    }

    // Geometric pick for 2D layouts: the nearest selectable item whose center
    // lies along the press direction. The score weights the cross axis 3×,
    // so an exactly-between Down prefers the item straight down.
    private void Move2D(int dc, int dr)
    {
        // With no valid current item there is no centre to measure from, so it falls back to the
        // next selectable item in list order.
        if (!Selectable(_sel)) { Step(1); return; }
        Rect c = _items[_sel].Box;
        int best = -1;
        double bestScore = double.MaxValue;
        for (int i = 0; i < _items.Count; i++)
        {
            if (!Selectable(i) || i == _sel) continue;
            Rect o = _items[i].Box;
            double dx = o.X + o.Width / 2 - (c.X + c.Width / 2);
            double dy = o.Y + o.Height / 2 - (c.Y + c.Height / 2);
            // Items not at least one pixel past the current centre in the pressed direction are
            // skipped, so items in the same row or column cannot win a sideways press.
            if ((dc != 0 && (dc > 0 ? dx <= 1 : dx >= -1)) ||
                (dr != 0 && (dr > 0 ? dy <= 1 : dy >= -1))) continue;
            // Example for Down: an item straight below at dy = 40 scores 40, a diagonal one at dx
            // = 30, dy = 30 scores 30 + 90 = 120, so the straight one wins.
            double score = dc != 0
                ? Math.Abs(dx) + 3 * Math.Abs(dy)
                : Math.Abs(dy) + 3 * Math.Abs(dx);
            if (score < bestScore) { bestScore = score; best = i; }
        }
        if (best >= 0) _sel = best;
    }

    public bool HandleKey(Key key)
    {
        if (!IsUp) return false;
        _active = true;                  // a keypress is the newest attention signal
        _lastInput = DateTime.UtcNow;    // a key is the user paying attention
        // An input gadget with focus gets first claim on keys, but not when a dialog or scene is
        // up.
        if (_dialog == null && !_isScene && _gFocus != null && GadgetKey(key)) return true;
        if (_dialog != null)
        {
            switch (key)
            {
                case Key.Return:
                    DialogKey("Key;key=13"); return true;
                case Key.Escape:
                    DialogKey("Key;key=27"); return true;
                case Key.Back:
                    DialogKey("Key;key=8"); return true;
                case Key.Tab:
                    DialogKey("Key;key=9"); return true;
                default:
                    // The paging and arrow keys (PageUp … Down) confirm like Return.
                    int cmd = (int)key - (int)Key.PageUp;
                    // Example: PageUp gives cmd 0 and Down gives 7, so all eight paging and arrow
                    // keys fall in range.
                    if (cmd is >= 0 and <= 7) { DialogKey("Key;key=13"); return true; }
                    break;
            }
            // Any other key while a dialog is up returns false, so it is not acted on as a menu
            // key.
            return false;
        }
        if (_isScene) return SceneKey(key);
        if (_isPic)
        {
            bool hmod = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            bool skeys = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            switch (key)
            {
                case Key.Escape:   NewsBack(); break;
                case Key.Left:     ListKey(1, hmod, false, 0); break;
                case Key.Right:    ListKey(2, hmod, false, 0); break;
                case Key.Up:       ListKey(6, hmod, false, 0); break;
                case Key.Down:     ListKey(7, hmod, false, 0); break;
                case Key.PageUp:   ListKey(10, false, false, 0); break;
                case Key.PageDown: ListKey(11, false, false, 0); break;
                case Key.Home:     ListKey(12, false, false, 0); break;
                case Key.End:      ListKey(13, false, false, 0); break;
                case Key.Return:   ListKey(9, false, false, 0); break;
                case Key.Tab:      ListKey(5, false, false, 0); break;
                case Key.Delete:   ListKey(3, false, false, 0); break;
                case Key.Back:     ListKey(4, false, false, 0); break;
                case Key.F1:       ListKey(8, false, false, 0); break;
                default:
                    // Ctrl plus a letter is sent as its uppercase character. Example: Ctrl+C gives
                    // 'A' + 2, which is 67.
                    if (skeys && key is >= Key.A and <= Key.Z)
                        ListKey(0, false, true, 'A' + ((int)key - (int)Key.A));
                    else return false;
                    break;
            }
            return true;
        }
        if (_isForm)
        {
            // FormKey runs for every key, while the return value only tells the caller which ones
            // the form counts as handled.
            FormKey(key);
            // Editing and navigation keys are the form's own, as are all
            // Ctrl-combos; everything else stays unhandled.
            return key is Key.Back or Key.Tab or Key.Return or Key.Escape
                       or Key.End or Key.Home or Key.Left or Key.Up
                       or Key.Right or Key.Down or Key.Delete
                   || (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        }
        // Page view: arrows and paging keys scroll it, Return/Escape step back.
        // Links are mouse-only.
        if (_isPage)
        {
            // Up and Down scroll one page line, PageUp and PageDown 90% of the view, so some
            // context stays on screen.
            double dl = PageLH;
            switch (key)
            {
                case Key.Up:   NewsScroll(-dl); break;
                case Key.Down: NewsScroll(dl); break;
                case Key.PageUp: NewsScroll(-_viewH * 0.9); break;
                case Key.Tab: case Key.PageDown: NewsScroll(_viewH * 0.9); break;
                case Key.Home: _scrollTo = 0; break;
                case Key.End: _scrollTo = _scrollMax; break;
                case Key.Return: case Key.Escape: NewsBack(); break;
                default: return false;
            }
            Redraw();
            return true;
        }
        // List view: Up/Down select, Return picks, Escape steps back.
        if (_isList)
        {
            bool hmod = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            bool skeys = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            switch (key)
            {
                case Key.Up:       if (hmod) ListKey(6, true, false, 0); else ListStep(-1); break;
                case Key.Down:     if (hmod) ListKey(7, true, false, 0); else ListStep(1); break;
                case Key.PageUp:   ListPage(-1); break;
                case Key.PageDown: ListPage(1); break;
                // Starting just outside the row range lets ListStep land on the first or last
                // valid row, as Home and End do for items.
                case Key.Home:     _lsel = -1; ListStep(1); break;
                case Key.End:      _lsel = _rows.Count; ListStep(-1); break;
                case Key.Return:
                    // Return only picks a row RowOk accepts; otherwise the key is still reported
                    // handled.
                    if (RowOk(_lsel)) Pick(_lsel, 0);
                    break;
                case Key.Escape:   NewsBack(); break;
                case Key.Left:     ListKey(1, hmod, false, 0); break;
                case Key.Right:    ListKey(2, hmod, false, 0); break;
                case Key.Tab:      ListKey(5, false, false, 0); break;
                case Key.Delete:   ListKey(3, false, false, 0); break;
                case Key.Back:     ListKey(4, false, false, 0); break;
                case Key.F1:       ListKey(8, false, false, 0); break;
                default:
                    if (skeys && key is >= Key.A and <= Key.Z)
                        ListKey(0, false, true, 'A' + ((int)key - (int)Key.A));
                    else return false;
                    break;
            }
            Redraw();
            return true;
        }
        if (_isNews)
        {
            double line = LineH(Ui, MonoSize);   // rows, like the wheel
            switch (key)
            {
                case Key.Up:     NewsScroll(-line); break;
                case Key.Down:   NewsScroll(line); break;
                case Key.PageUp: NewsScroll(-_viewH * 0.9); break;
                case Key.Tab: case Key.PageDown: NewsScroll(_viewH * 0.9); break;
                case Key.Home:   _scrollTo = 0; break;
                case Key.End:    _scrollTo = _scrollMax; break;
                case Key.Return: case Key.Escape: NewsBack(); break;
                default: return false;
            }
            Redraw();
            return true;
        }
        // Layout 2 swaps the roles: Up and Down move geometrically and Left and Right step through
        // list order; any other layout does the reverse.
        bool g2 = _head.Layout == 2;
        switch (key)
        {
            case Key.Up:     if (g2) Move2D(0, -1); else Step(-1); break;
            case Key.Down:   if (g2) Move2D(0, 1); else Step(1); break;
            case Key.Tab:    Step(1); break;
            case Key.Left:   if (g2) Step(-1); else Move2D(-1, 0); break;
            case Key.Right:  if (g2) Step(1); else Move2D(1, 0); break;
            case Key.PageUp:   case Key.Home: _sel = -1; Step(1); break;
            case Key.PageDown: case Key.End:  _sel = _items.Count; Step(-1); break;
            case Key.Return: if (Selectable(_sel)) Pick(_sel, 0); break;
            case Key.Escape:
                // Escape posts Back once per round, under the same _waiting gate as Pick.
                if (!_waiting && _complete) { _waiting = true; Reply("Back"); }
                break;
            default: return false;
        }
        Redraw();
        return true;
    }

    public void HandleText(string text)
    {
        if (!IsUp) return;
        _active = true;
        _lastInput = DateTime.UtcNow;
        if (_dialog != null)
        {
            // Printable confirmation keys ('o', 'c' on an editor dialog)
            // behave like the matching key.
            foreach (var r in text.EnumerateRunes())
                if (r.Value is >= 32 and not 127)
                {
                    DialogKey($"Key;key={r.Value}");
                    return;
                }
            return;
        }
        if (_isScene) { SceneText(text); return; }
        // An input gadget that takes the text stops it here, before form, list or hotkey handling
        // sees it.
        if (GadgetText(text)) return;
        // With a form up, this is the only source of letters: `HandleKey`
        // answers only non-printables, so nothing types twice.
        if (_isForm)
        {
            // Ctrl-combos belong to FormKey (paste), so their text is not typed into the field.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) return;
            foreach (var r in text.EnumerateRunes()) FormTyped(r);
            Redraw();
            return;
        }
        if (_isList || _isPic)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) return;
            foreach (var r in text.EnumerateRunes())
                if (r.Value is >= 32 and not 127)
                {
                    // Only the first printable rune is sent; the rest of the text is dropped.
                    ListKey(0, false, false, r.Value);
                    return;
                }
            return;
        }
        if (_isNews || _isPage)
        {
            // A space or q in either case anywhere in the text backs out of the news or page view.
            if (text.Contains(' ') || text.Contains('q') || text.Contains('Q')) NewsBack();
            return;
        }
        // The first printable character is the item's key: a hotkey pick.
        foreach (var r in text.EnumerateRunes())
            if (r.Value > 32 && r.Value != 127)
            {
                Pick(-1, (int)r.Value);
                return;
            }
    }

    private int HitItem(Point p)
    {
        // Returns the first selectable item in list order whose box holds the point, so
        // overlapping boxes resolve to the lower index.
        for (int i = 0; i < _items.Count; i++)
            if (Selectable(i) && _items[i].Box.Contains(p)) return i;
        return -1;
    }

    private void OnMove(Point p)
    {
        _lastInput = DateTime.UtcNow;    // pointer motion is paying attention
        _mouse = p;
        // An active scene or gadget drag claims every move before hover handling.
        if (SceneDrag6(p) || GadgetDragMove(p)) return;
        if (_isScene) { SceneMove(p); return; }
        if (WireMove(p)) return;
        if (!_st.Hover && !_isNews) return;   // no hover-follow: keys drive,
                                              // clicking selects and activates
        if (_isPic)
        {
            Redraw();                          // tab hover follows the pointer
            return;
        }
        if (_isPage || _isForm) return;
        if (_isList)
        {
            if (_waiting || _dialog != null) return;
            int r = RowAt(p);
            // Moving onto a new row selects it; staying on the same row causes no redraw.
            if (r >= 0 && r != _lsel) { _lsel = r; _active = true; Redraw(); }
            return;
        }
        if (_isNews)
        {
            // In news view hover only changes the cursor: a hand over a link while no dialog is
            // up, the default elsewhere.
            _surface.Cursor = _dialog == null && LinkAt(p) != null ? Cursors.Hand : null;
            return;
        }
        if (_waiting || _dialog != null) return;
        int i = HitItem(p);
        // The selection follows the pointer but never picks; picking needs a click.
        if (i >= 0 && i != _sel) { _sel = i; _active = true; Redraw(); }
    }

    private void OnClick(Point p)
    {
        if (!IsUp) return;
        _active = true;
        _lastInput = DateTime.UtcNow;
        // Any click on a dialog counts as its single answer and is not passed on.
        if (_dialog != null) { DialogKey("Key;click=1"); return; }
        if (_isScene) { SceneClick(p); return; }
        if (WireClick(p)) return;
        if (_isNews)
        {
            string? link = LinkAt(p);
            if (link != null) OpenLink(link);
            else NewsBack();             // any other click backs out
            return;
        }
        if (_isPage) { NewsBack(); return; }
        if (_isForm) { FormClick(p); return; }
        if (_isPic)
        {
            foreach (var (r, row) in _tabHits)
                if (r.Contains(p) && row != _tab) { Pick(row, 0); break; }
            return;
        }
        if (_isList)
        {
            int r = RowAt(p);
            if (r >= 0 && r == _lsel) Pick(r, 0);   // click selects, second click activates
            else if (r >= 0) { _lsel = r; Redraw(); }
            return;
        }
        int i = HitItem(p);
        // The clicked item becomes the selection before the pick, so the highlight matches the
        // reply.
        if (i >= 0) { _sel = i; Pick(i, 0); }
    }

    private void OnWheel(int delta)
    {
        if (!IsUp) return;
        _active = true;
        _lastInput = DateTime.UtcNow;
        // The wheel is ignored while a dialog is up.
        if (_dialog != null) return;
        if (_isScene) { SceneWheel(delta); return; }
        if (WireWheel(delta)) return;
        if (_isForm || _isPic) return;    // no scroll for forms/tabs
        // A positive delta (wheel away from the user) scrolls up or moves the selection up; news
        // and page views scroll 60 units scaled by _u per notch.
        if (_isNews || _isPage) NewsScroll(delta > 0 ? -60 * _u : 60 * _u);
        else if (_isList) ListStep(delta > 0 ? -1 : 1);
        else Step(delta > 0 ? -1 : 1);
        Redraw();
    }

    // ---- FormInput (FormSpec modal form) ------------------------------------
    // The caret moves over surrogate pairs as a unit; choice fields cycle
    // through their options.

    private static int ChoiceIndex(FField f) => Array.IndexOf(f.Choices, f.Value);

    private static void ChoiceSet(FField f, int c)
    {
        // An out-of-range index leaves the value unchanged; a set value puts the caret after its
        // last character.
        if (c < 0 || c >= f.Choices.Length) return;
        f.Value = f.Choices[c];
        f.Cur = f.Value.Length;
    }

    private static int RuneCount(string s)
    {
        int n = 0;
        foreach (var _ in s.EnumerateRunes()) n++;
        return n;
    }

    // Printable runes only, bounded by the field's rune limit and the
    // value's UTF-8 byte limit.
    private static void Insert(FField f, string text)
    {
        // Runes are added one at a time, so a paste over a limit keeps what fits and drops the
        // rest. Example: Max 3, value "ab", text "xyz" gives "abx".
        foreach (var r in text.EnumerateRunes())
        {
            if (r.Value < 32 || r.Value == 127) continue;
            if (f.Max > 0 && RuneCount(f.Value) >= f.Max) break;
            string s = r.ToString();
            // The byte limit is checked on the UTF-8 size, so a rune that needs several bytes can
            // stop input before the rune limit does.
            if (Encoding.UTF8.GetByteCount(f.Value) + Encoding.UTF8.GetByteCount(s) > MaxValue) break;
            f.Value = f.Value.Insert(f.Cur, s);
            // The caret advances by UTF-16 length, two for a surrogate pair, so it stays on a
            // character boundary.
            f.Cur += s.Length;
        }
    }

    private static int PrevStop(string s, int at)
    {
        // Steps back over a whole surrogate pair. Example: "a😀" has length 3; from 3 the previous
        // stop is 1, and from 1 it is 0.
        if (at <= 0) return 0;
        return at >= 2 && char.IsLowSurrogate(s[at - 1]) && char.IsHighSurrogate(s[at - 2])
            ? at - 2 : at - 1;
    }

    private static int NextStop(string s, int at)
    {
        // Steps forward over a whole surrogate pair, so deletes and caret moves never split one.
        if (at >= s.Length) return s.Length;
        return at + 1 < s.Length && char.IsHighSurrogate(s[at]) && char.IsLowSurrogate(s[at + 1])
            ? at + 2 : at + 1;
    }

    private void FormNext(int d)
    {
        if (_fields.Count == 0) return;
        // Adding the count before the modulo keeps the index non-negative. Example: 3 fields,
        // field 0, d = -1 gives (0 - 1 + 3) % 3 = 2.
        _formField = (_formField + d + _fields.Count) % _fields.Count;
        _caretAt = DateTime.UtcNow;      // fresh caret — no blink
    }

    private void FormEnter()
    {
        if (_formField < 0 || _formField >= _fields.Count) return;
        var f = _fields[_formField];
        // Return submits on the last field, or on any field whose value, trimmed of spaces, equals
        // its SubmitIf text ignoring case; otherwise it moves to the next field.
        if (_formField == _fields.Count - 1 ||
            (f.SubmitIf.Length > 0 && string.Equals(f.Value.Trim(' '), f.SubmitIf,
                StringComparison.OrdinalIgnoreCase))) FormSend(1);
        else FormNext(1);
    }

    // Values go out as a FormDone reply: an 8-byte header, then each field's
    // UTF-8 value behind a 16-bit length, base64-encoded.
    private void FormSend(byte action)
    {
        // Refused once a reply was sent this round or before the menu is complete.
        if (_waiting || !_complete) return;
        // Header bytes 2 and 3 carry the low and high byte of the form sequence number, byte 4 the
        // action (1 from Return, 2 from Escape), byte 5 the current field, and byte 6 is filled in
        // below with the number of values written.
        var bytes = new List<byte> { 7, 0, (byte)_formSeq, (byte)(_formSeq >> 8),
            action, (byte)_formField, 0, 0 };
        _formSeq++;
        int n = 0;
        foreach (var f in _fields)
        {
            byte[] v = Encoding.UTF8.GetBytes(f.Value);
            // Values stop at the first one that would push the buffer past 3984 bytes, and later
            // fields are dropped too; byte 6 then counts only the fields that fit.
            if (bytes.Count + 2 + v.Length > 3984) break;
            // The length goes low byte first, then high byte.
            bytes.Add((byte)v.Length);
            bytes.Add((byte)(v.Length >> 8));
            bytes.AddRange(v);
            n++;
        }
        bytes[6] = (byte)n;
        _waiting = true;                 // exactly one reply per form round
        Reply("FormDone;b64=" + Convert.ToBase64String(bytes.ToArray()));
        Redraw();
    }

    private void FormKey(Key key)
    {
        // Keys are ignored once the form has replied, so a value cannot change after it was sent.
        if (_formField < 0 || _formField >= _fields.Count || _waiting) return;
        var f = _fields[_formField];
        _caretAt = DateTime.UtcNow;
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Only Ctrl+V does anything among Ctrl-combos; CR is removed and LF becomes a space so
            // the value stays one line, and a clipboard COMException just leaves the field
            // unchanged.
            if (key == Key.V && !f.Choice && Clipboard.ContainsText())
                try { Insert(f, Clipboard.GetText().Replace("\r", "").Replace('\n', ' ')); }
                catch (System.Runtime.InteropServices.COMException) { }
            Redraw();
            return;
        }
        switch (key)
        {
            // Choice fields cycle Left and Right with wrap-around; Math.Max avoids a modulo by
            // zero on an empty choice list.
            case Key.Left:   if (f.Choice) ChoiceSet(f, (ChoiceIndex(f) - 1 + f.Choices.Length)
                                                        % Math.Max(f.Choices.Length, 1));
                             else f.Cur = PrevStop(f.Value, f.Cur); break;
            case Key.Right:  if (f.Choice) ChoiceSet(f, (ChoiceIndex(f) + 1)
                                                        % Math.Max(f.Choices.Length, 1));
                             else f.Cur = NextStop(f.Value, f.Cur); break;
            case Key.Home:   if (!f.Choice) f.Cur = 0; break;
            case Key.End:    if (!f.Choice) f.Cur = f.Value.Length; break;
            case Key.Back:
                if (f.Choice || f.Cur <= 0) break;
                // Backspace removes the whole character before the caret, two chars for a
                // surrogate pair, and moves the caret to its start.
                int a = PrevStop(f.Value, f.Cur); f.Value = f.Value.Remove(a, f.Cur - a); f.Cur = a; break;
            case Key.Delete:
                if (f.Choice || f.Cur >= f.Value.Length) break;
                // Delete removes the whole character after the caret and leaves the caret where it
                // is.
                f.Value = f.Value.Remove(f.Cur, NextStop(f.Value, f.Cur) - f.Cur); break;
            case Key.Down: case Key.Tab: FormNext(1); break;
            case Key.Up: FormNext(-1); break;
            case Key.Return: FormEnter(); break;
            case Key.Escape: FormSend(2); break;
            default: return;
        }
        Redraw();
    }

    private void FormTyped(Rune c)
    {
        if (_formField < 0 || _formField >= _fields.Count || _waiting) return;
        var f = _fields[_formField];
        _caretAt = DateTime.UtcNow;
        if (f.Choice)
        {
            if (f.Choices.Length == 0) return;
            // On a choice field, space moves to the next option with wrap-around; any other
            // character selects an option starting with that letter, ignoring case.
            if (c.Value == ' ') ChoiceSet(f, (ChoiceIndex(f) + 1) % f.Choices.Length);
            else for (int i = 0; i < f.Choices.Length; i++)
                if (f.Choices[i].Length > 0 &&
                    char.ToLowerInvariant(f.Choices[i][0]) == char.ToLowerInvariant(c.ToString()[0]))
                    ChoiceSet(f, i);
            return;
        }
        // Typed characters on a text field go through Insert, so they are held to the same
        // printable and length limits as a paste.
        Insert(f, c.ToString());
    }
}
