using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.X11;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;
using DColor = Avalonia.Media.Color;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    private void OnFormFields(byte[] p)
    {
        // The frame carries how many fields the sender already holds and how many spans follow; a
        // frame is one slice of a form that may span several frames.
        int count = U16(p, 4), nspans = U16(p, 6);
        int off = 8;
        // A slice only applies when a form is expected and its start count matches what is held,
        // so a repeated or out-of-order frame is dropped instead of duplicating fields.
        if (_fieldsWant < 0 || count != _fields.Count) return;
        // Each field header is 12 bytes; the loop stops at the expected total or when a full
        // header no longer fits in the buffer.
        for (int i = 0; i < nspans && _fields.Count < _fieldsWant && off + 12 <= p.Length; i++)
        {
            var f = new FField { Flags = p[off], Max = U16(p, off + 2) };
            // Label, help, submit word and choice count are byte-sized lengths; value length,
            // caret offset and Max are 16-bit.
            int ll = p[off + 1], vlen = U16(p, off + 4), vcur = U16(p, off + 6);
            int hl = p[off + 8], sif = p[off + 9], nc = p[off + 10];
            // The variable-length strings follow the header in this order: label, value, help,
            // submit word, then the choices.
            off += 12;
            f.Label = Str(p, ref off, ll);
            f.Value = Str(p, ref off, vlen);
            f.Help = Str(p, ref off, hl);
            f.SubmitIf = Str(p, ref off, sif);
            var cs = new List<string>();
            // Each choice is a one-byte length then its text; the loop also stops at the end of
            // the buffer.
            for (int j = 0; j < nc && off < p.Length; j++)
            {
                int k = p[off++];
                string c = Str(p, ref off, k);
                // Every choice is still read so the offset stays aligned, but only the first 32
                // are kept.
                if (cs.Count < 32) cs.Add(c);
            }
            f.Choices = cs.ToArray();
            // The caret starts at the end and backs up vcur characters, stepping over surrogate
            // pairs whole. For example, "ab😀" with vcur 1 puts Cur at 2, before the emoji, not
            // between its two halves.
            f.Cur = f.Value.Length;
            for (int u = 0; u < vcur && f.Cur > 0; u++)
                f.Cur -= f.Cur >= 2 && char.IsLowSurrogate(f.Value[f.Cur - 1]) ? 2 : 1;
            _fields.Add(f);
        }
        // Only a plain form page is finished here, once every expected field has arrived.
        if (_isForm && _fields.Count >= _fieldsWant)
        {
            // Keeps the active field inside the list; with zero fields it clamps to 0.
            _fact = Math.Clamp(_fact, 0, Math.Max(_fields.Count - 1, 0));
            NewsReady();
            _caretAt = DateTime.UtcNow; // caret on at first paint
        }
    }

    private bool RowOk(int i) => i >= 0 && i < _rows.Count && _rows[i].Ok;

    // Land the LIST cursor on the first item when the page completes.
    private void ListReady()
    {
        // A start row past the end falls back to row 0; the cursor then moves to the first
        // pickable row, or stops on the last row if none is pickable.
        _lsel = _lstart < _rows.Count ? _lstart : 0;
        while (_lsel < _rows.Count - 1 && !RowOk(_lsel)) _lsel++;
        NewsReady();
        _listSnap = true;
    }

    // A completed page starts at the top.
    private void NewsReady() { _complete = true; _scroll = _scrollTo = 0; _layoutKey = default; }

    private void OnItems(byte[] p)
    {
        int count = U16(p, 4), nspans = U16(p, 6);
        int off = 8;
        // Item slices only apply when their start count matches the items held, so a replayed
        // slice is ignored.
        if (count != _items.Count) return;
        for (int i = 0; i < nspans && _items.Count < _want; i++)
        {
            // Each item header is 16 bytes: key, key colours, flags, then one-byte lengths for
            // text spans, tag and help.
            var it = new Item { Key = (int)U32(p, off), KeyFg = U32(p, off + 4),
                                KeyBg = U32(p, off + 8), Flags = p[off + 12] };
            int text = p[off + 13], tag = p[off + 14], help = p[off + 15];
            off += 16;
            it.Spans = ReadSpans(p, ref off, text);
            it.Tag = Str(p, ref off, tag);
            it.Help = Str(p, ref off, help);
            _items.Add(it);
        }
        if (_items.Count >= _want)
        {
            _complete = true;
            // The host's chosen item is clamped into range; with no items it becomes 0.
            _sel = Math.Clamp(_head.Selected, 0, Math.Max(0, _items.Count - 1));
            // Land the wheel cursor on the first pickable item (default).
            while (_sel < _items.Count - 1 && !_items[_sel].Selectable) _sel++;
        }
    }

    /// <summary>
    /// Each span is a 10-byte header (foreground, background, flags, text length) then its text;
    /// `o` ends just past the last span.
    /// </summary>
    private static Span[] ReadSpans(byte[] p, ref int o, int spans)
    {
        var r = new Span[spans];
        for (int i = 0; i < spans; i++)
        {
            uint fg = U32(p, o), bg = U32(p, o + 4);
            byte flags = p[o + 8];
            int len = p[o + 9];
            o += 10;
            r[i] = new Span(fg, bg, flags, Str(p, ref o, len));
        }
        return r;
    }

    private void OnDialog(byte[] p)
    {
        // A dialog needs an open menu; otherwise the host is told at once and nothing is drawn.
        if (!IsUp) { Reply("Closed;error=no menu"); return; }
        int tl = p[5], bl = p[6];
        // The row count is capped at MaxLines, so extra rows in the frame are never read.
        int spans = Math.Min((int)p[7], MaxLines);
        // Colours keep only their low 24 bits, the RGB part.
        uint fg = U32(p, 8) & 0xFFFFFF, bg = U32(p, 12) & 0xFFFFFF;
        uint kfg = U32(p, 16) & 0xFFFFFF, kbg = U32(p, 20) & 0xFFFFFF;
        int off = 24;
        string title = Str(p, ref off, tl), body = Str(p, ref off, bl);
        var rows = new Span[spans][];
        for (int i = 0; i < spans; i++)
        {
            int n = p[off++];
            rows[i] = ReadSpans(p, ref off, n);
        }
        _dialog = new Dialog(title, body, fg, bg, kfg, kbg, rows);
        // A new dialog takes one key again; DialogKey lets only the first key through.
        _dialogKeyed = false;
        Redraw();
    }

    // BACKDROP: the still picture drawn behind this process's menu,
    // aligned to the full screen's text grid. A re-sent path keeps the
    // image already loaded.
    private void OnBackdrop(byte[] p, string? path)
    {
        _bdScreenCols = p[4];
        _bdScreenRows = p[5];
        _bdCols = p[6];
        _bdRows = p[7];
        // A zero-sized grid or no path clears the backdrop.
        if (_bdCols == 0 || _bdRows == 0 || path == null)
        {
            _backdrop = null; _backdropPath = null;
        }
        else if (path != _backdropPath)
        {
            // A failed load clears the path too, so sending the same path again will retry.
            try { _backdrop = new Bitmap(Path.GetFullPath(path)); _backdropPath = path; }
            catch (Exception) { _backdrop = null; _backdropPath = null; }
        }
        Redraw();
    }

    private void DrawBackdrop(DrawingContext dc, double w, double h)
    {
        if (_backdrop == null || _bdScreenCols <= 0 || _bdScreenRows <= 0) return;
        var full = PictureRect?.Invoke() is { Width: > 0, Height: > 0 } r ? r : new Rect(0, 0, w, h);
        // One text cell is the picture rectangle split by the full screen's columns and rows.
        double cw = full.Width / _bdScreenCols, ch = full.Height / _bdScreenRows;
        // The backdrop is centred across columns only. For example, 80 screen columns and a
        // 60-column menu give a left margin of 10 cells.
        int left = Math.Max((_bdScreenCols - _bdCols) / 2, 0);   // the full menu grid is this one, centered
        dc.DrawImage(_backdrop, new Rect(full.X + left * cw, full.Y, _bdCols * cw, _bdRows * ch));
    }

    private void OnToast(byte[] p)
    {
        int off = 4;
        _toastFg = U32(p, off) & 0xFFFFFF;
        _toastBg = U32(p, off + 4) & 0xFFFFFF;
        int len = p[off + 8];
        // The header takes 12 bytes: two colours, a length byte and three unused bytes.
        off += 12;
        _toast = Str(p, ref off, len);
        // A toast stays up for eight seconds.
        _toastUntil = DateTime.UtcNow.AddMilliseconds(8000);
        Redraw();
    }

    private void DialogKey(string reply)
    {
        // A dialog answers one key only; later keys wait until a new dialog resets the flag.
        if (_dialogKeyed) return;
        _dialogKeyed = true;
        Reply(reply);
        Redraw();
    }

    // ----- HEADER PICTURE: the still/GIF/spinner above the menu box ------
    // Async, generation-checked: re-sent to the same place on a timer
    // for spinners, so a repeat load is a no-op and stale decodes (a
    // big PNG can take seconds) are dropped.
    private async void SetHeader(string? path)
    {
        // Setting the same path again does nothing, so spinners re-sent on a timer do not restart.
        if (path == _headerPath) return;
        _headerPath = path;
        // The generation is captured before the await; a later call bumps it, and this decode is
        // then thrown away.
        int gen = ++_headerGeneration;
        StopHeader();
        if (path == null) return;
        TerminalView.PicFrame[]? frames = null;
        try
        {
            string full = Path.GetFullPath(path);
            if (File.Exists(full))
                frames = await Task.Run(() => TerminalView.DecodePicFrames(full)); // off the UI thread
            if (frames is { Length: > 0 })
            {
                // GIFs, and the rw- PNGs up to 1280 pixels wide, are pixel
                // art; everything else gets the soft filter.
                bool gif = Path.GetExtension(full).Equals(".gif", StringComparison.OrdinalIgnoreCase);
                _headerPixelArt = gif ||
                    (frames[0].Bitmap.PixelSize.Width <= 1280 && IsVgaPng(full));
                ScaleHeader();
            }
        }
        catch (Exception) { /* nothing drawn */ }
        // This runs after the catch, so frames from a newer header are never kept, even when
        // decoding partly failed.
        if (gen != _headerGeneration)
        {
            // A newer header superseded this decode: its frames must
            // not linger.
            TerminalView.DisposePicFrames(frames);
            return;
        }
        // A missing or empty decode clears the path so the next send tries again.
        if (frames == null || frames.Length == 0) { _headerPath = null; return; }
        _headerFrames = frames;
        _headerFrame = 0;
        _header.Source = frames[0].Bitmap;               // paints once the panel lays out
        _headerW = frames[0].Bitmap.PixelSize.Width;
        _headerH = frames[0].Bitmap.PixelSize.Height;
        // Only animations run the timer; each frame sets its own delay.
        if (frames.Length > 1) { _gifTimer.Interval = frames[0].Duration; _gifTimer.Start(); }
        Redraw();
    }

    private void NextHeaderFrame()
    {
        var frames = _headerFrames;
        if (frames == null || frames.Length <= 1) { _gifTimer.Stop(); return; }
        _headerFrame = (_headerFrame + 1) % frames.Length;
        _header.Source = frames[_headerFrame].Bitmap;
        // The timer is restarted so the new frame's delay is counted from now.
        _gifTimer.Stop();
        _gifTimer.Interval = frames[_headerFrame].Duration;
        _gifTimer.Start();
    }

    private void StopHeader()
    {
        _gifTimer.Stop();
        _header.Source = null;
        // Frames are disposed here, so later code must not reach the old array; the field is
        // cleared next.
        TerminalView.DisposePicFrames(_headerFrames);
        _headerFrames = null;
        _headerW = _headerH = 0;
    }

    // The art's own filter, apart from the surface's: pixel art stays
    // unfiltered unless picture smoothing is on; the surface follows
    // the smoothing setting alone.
    private void ScaleHeader()
    {
        RenderOptions.SetBitmapInterpolationMode(_header,
            _headerPixelArt && !_smoothPixels
                ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality);
        RenderOptions.SetBitmapInterpolationMode(_surface,
            _smoothPixels ? BitmapInterpolationMode.HighQuality : BitmapInterpolationMode.None);
        _surface.InvalidateVisual();
    }

    // The rw- PNGs are the pixel-art ones worth unfiltered rendering.
    private static bool IsVgaPng(string path) =>
        Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) &&
        Path.GetFileName(path).StartsWith("rw-", StringComparison.Ordinal);

    private void Show()
    {
        // A page still loading is never shown.
        if (!_complete) return;             // Core validates the same
        // When already up, this only redraws; the timers and UpChanged fire only on the first
        // show.
        bool redraw = IsUp;
        IsUp = true;
        GadgetMovesFlush();                 // deferred GMOVE frames, now that the menu can apply them
        TrayUpdate();
        _waiting = false;
        _dialog = null;                     // a DIALOG was showing? gone
        _hideLater.Stop();
        // A delayed hide may still be pending; its timer is stopped above and the panel is made
        // visible again.
        IsVisible = true;                   // Hide() may have left it hidden
        if (!redraw)
        {
            _ping.Start();                  // the wheel's ball pulse
            _anim.Start();
            _rainTick.Start();
            UpChanged?.Invoke();
        }
        _lastInput = DateTime.UtcNow;
        _shownAt = DateTime.UtcNow;
        Redraw();
        // Take keyboard focus so keys reach the renderer.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsUp) Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }, DispatcherPriority.Input);
        Reply("Shown");
    }

    // Hide: contents off, either at once (`now`) or after the
    // delayed-hide timer.
    private void Hide(bool now = false)
    {
        if (!IsUp)
        {
            // When already hidden, a `now` hide still finishes a pending delayed hide.
            if (now) { _hideLater.Stop(); IsVisible = false; }
            return;
        }
        IsUp = false;
        _waiting = false;
        _dialog = null;                     // a DIALOG dies with the menu
        _gWide.Clear();                     // a WIDE strip dies with the menu too
        // Without `now`, the contents stay visible until the hide timer fires.
        if (now) IsVisible = false;
        else _hideLater.Start();
        _ping.Stop();
        _anim.Stop();
        _rainTick.Stop();
        _gFocus = null;                     // a hidden menu holds no gadget focus
        TrayUpdate();
        UpChanged?.Invoke();
        Hidden?.Invoke();
    }

    private void Reply(string s)
    {
        if (_trayQuiet) return;             // tray input dies silently with the card
        if (_gTag != null)                  // gadget items answer in-process
        {
            // g rides the pick's own line (Tag already there).
            int i = s.IndexOf(';');
            // The gadget tag goes before the first ';' so it follows the reply word. For example,
            // "Pick;i=3" with tag x becomes "Pick;g=x;i=3".
            s = i >= 0 ? s[..i] + ";g=" + _gTag + s[i..] : s + ";g=" + _gTag;
        }
        // Any reply but the open ack clears the input-active flag.
        if (s != "Shown") _active = false;
        Send?.Invoke(s);
    }

    private bool Selectable(int i) =>
        i >= 0 && i < _items.Count && _items[i].Selectable && _items[i].Box.Width > 0;

    private void Pick(int index, int key)
    {
        // Only one pick at a time; _waiting blocks more until the host answers.
        if (_waiting || !_complete) return;
        _waiting = true;
        Reply(index >= 0 ? "Pick;i=" + index : "Pick;key=" + key);
        Redraw();
    }

    private void Step(int d)
    {
        // Moves to the next pickable item in that direction; if none exists the cursor stays.
        for (int i = _sel + d; i >= 0 && i < _items.Count; i += d)
            if (Selectable(i)) { _sel = i; return; }
    }

    private void Move2D(int dc, int dr)
    {
        // If the cursor sits on an item that can't be picked, it jumps forward instead.
        if (!Selectable(_sel)) { Step(1); return; }
        var from = _items[_sel].Box;
        int best = -1;
        double score = double.MaxValue;
        for (int i = 0; i < _items.Count; i++)
        {
            if (!Selectable(i) || i == _sel) continue;
            var b = _items[i].Box;
            double dx = b.X + b.Width / 2 - (from.X + from.Width / 2);
            double dy = b.Y + b.Height / 2 - (from.Y + from.Height / 2);
            // Only items more than one unit away in the direction pressed count.
            if (dc != 0 && (dc > 0 ? dx <= 1 : dx >= -1)) continue;
            if (dr != 0 && (dr > 0 ? dy <= 1 : dy >= -1)) continue;
            // Being off the axis costs three times as much as distance along it, so the nearest
            // item in the same row or column wins.
            double s = dc != 0 ? Math.Abs(dx) + 3 * Math.Abs(dy) : Math.Abs(dy) + 3 * Math.Abs(dx);
            if (s < score) { score = s; best = i; }
        }
        if (best >= 0) _sel = best;
    }

    // ----- input: all hit-tested here; Core only relays logical keys -----
    public bool HandleKey(Key key, KeyModifiers mods = KeyModifiers.None)
    {
        if (!IsUp) return false;
        _active = true;
        _lastInput = DateTime.UtcNow;
        // A focused gadget gets the key first, but never while a dialog or scene is up.
        if (_dialog == null && !_isScene && _gFocus != null && GadgetKey(key, mods)) return true;
        if (_dialog != null)
        {
            switch (key)
            {
                case Key.Enter: DialogKey("Key;key=13"); return true;   // accept
                case Key.Escape: DialogKey("Key;key=27"); return true;  // dismiss
                case Key.Back: DialogKey("Key;key=8"); return true;
                case Key.Tab: DialogKey("Key;key=9"); return true;
                // paging and arrow keys accept
                case Key.PageUp or Key.PageDown or Key.End or Key.Home
                    or Key.Left or Key.Up or Key.Right or Key.Down:
                    DialogKey("Key;key=13"); return true;
            }
            return false;
        }
        if (_isScene) return SceneKey(key, mods);

        if (_isPic)
        {
            bool alt = (mods & KeyModifiers.Alt) != 0, ctrl = (mods & KeyModifiers.Control) != 0;
            switch (key)
            {
                case Key.Escape: NewsBack(); break;
                case Key.Left:  PicKey(1, alt, false, 0); break;
                case Key.Right: PicKey(2, alt, false, 0); break;
                case Key.Up:    PicKey(6, alt, false, 0); break;
                case Key.Down:  PicKey(7, alt, false, 0); break;
                case Key.PageUp:   PicKey(10, false, false, 0); break;
                case Key.PageDown: PicKey(11, false, false, 0); break;
                case Key.Home:  PicKey(12, false, false, 0); break;
                case Key.End:   PicKey(13, false, false, 0); break;
                case Key.Enter: PicKey(9, false, false, 0); break;
                case Key.Tab:   PicKey(5, false, false, 0); break;
                case Key.Delete: PicKey(3, false, false, 0); break;
                case Key.Back:  PicKey(4, false, false, 0); break;
                case Key.F1:    PicKey(8, false, false, 0); break;
                default:
                    // CTRL+A..Z
                    if (ctrl && key >= Key.A && key <= Key.Z)
                        PicKey(0, false, true, 'A' + (key - Key.A));
                    else return false;
                    break;
            }
            return true;
        }

        if (_isForm)
        {
            bool ctrl = (mods & KeyModifiers.Control) != 0, shift = (mods & KeyModifiers.Shift) != 0;
            // Ctrl+V and Shift+Ins paste; neither reaches the field as text.
            if ((ctrl && key == Key.V) || (shift && key == Key.Insert)) { Paste(); return true; }
            // Other Ctrl chords are swallowed so they never reach the field.
            if (ctrl) return true;
            if (!FormKey(key)) return false;
            Redraw();
            return true;
        }

        // PAGE scrolling lines: one dialog line height per step; PgUp/
        // PgDn move a window's worth, Home/End the whole page.
        if (_isPage)
        {
            double step = PageLH;
            switch (key)
            {
                case Key.Up: NewsScroll(-step); break;
                case Key.Down: NewsScroll(step); break;
                case Key.PageUp: NewsScroll(-_viewH * 0.9); break;
                // Tab pages down, the same as PageDown.
                case Key.Tab: case Key.PageDown: NewsScroll(_viewH * 0.9); break;
                case Key.Home: _scrollTo = 0; break;
                case Key.End: _scrollTo = _scrollMax; break;
                case Key.Enter or Key.Escape: NewsBack(); break;
                default: return false;
            }
            Redraw();
            return true;
        }

        // LIST pages: arrows move the cursor over pickable rows; Enter
        // asks Core to pick; other keys go to Core as list keys.
        if (_isList)
        {
            bool alt = (mods & KeyModifiers.Alt) != 0, ctrl = (mods & KeyModifiers.Control) != 0;
            switch (key)
            {
                case Key.Up: if (alt) ListKey(6, true, false, 0); else ListStep(-1); break;
                case Key.Down: if (alt) ListKey(7, true, false, 0); else ListStep(1); break;
                case Key.PageUp: ListPage(-1); break;
                case Key.PageDown: ListPage(1); break;
                // Home starts searching at -1 and End at the row count, so the step lands on the
                // first or last pickable row.
                case Key.Home: _lsel = -1; ListStep(1); break;   // first selectable
                case Key.End: _lsel = _rows.Count; ListStep(-1); break;  // last
                case Key.Enter:
                    // Enter only sends a pick for a pickable row while no reply is pending.
                    if (RowOk(_lsel) && !_waiting) { _waiting = true; Reply("Pick;i=" + _lsel); }
                    break;
                case Key.Escape: NewsBack(); break;
                case Key.Left: ListKey(1, alt, false, 0); break;
                case Key.Right: ListKey(2, alt, false, 0); break;
                case Key.Tab: ListKey(5, false, false, 0); break;
                case Key.Delete: ListKey(3, false, false, 0); break;
                case Key.Back: ListKey(4, false, false, 0); break;
                case Key.F1: ListKey(8, false, false, 0); break;
                default:
                    if (ctrl && key >= Key.A && key <= Key.Z) ListKey(0, false, true, 'A' + (key - Key.A));
                    else return false;
                    break;
            }
            Redraw();
            return true;
        }

        // NEWS card scrolling: one line per press, screenfuls on
        // PgUp/PgDn.
        if (_isNews)
        {
            double step = LineH(Ui, 13) + 6 * _u;
            switch (key)
            {
                case Key.Up: NewsScroll(-step); break;
                case Key.Down: NewsScroll(step); break;
                case Key.PageUp: NewsScroll(-_viewH * 0.9); break;
                case Key.Tab: case Key.PageDown: NewsScroll(_viewH * 0.9); break;
                case Key.Home: _scrollTo = 0; break;
                case Key.End: _scrollTo = _scrollMax; break;
                case Key.Enter or Key.Escape: NewsBack(); break;
                default: return false;
            }
            Redraw();
            return true;
        }

        // In layout 2, Up and Down move by screen position and Left and Right walk item order;
        // other layouts swap these.
        bool wide = _head.Layout == 2;
        switch (key)
        {
            case Key.Up: if (wide) Move2D(0, -1); else Step(-1); break;
            case Key.Down: if (wide) Move2D(0, 1); else Step(1); break;
            case Key.Tab: Step(1); break;
            case Key.Left: if (wide) Step(-1); else Move2D(-1, 0); break;
            case Key.Right: if (wide) Step(1); else Move2D(1, 0); break;
            case Key.PageUp or Key.Home: _sel = -1; Step(1); break;
            case Key.PageDown or Key.End: _sel = _items.Count; Step(-1); break;
            case Key.Enter:
                if (Selectable(_sel)) Pick(_sel, 0);
                break;
            case Key.Escape:
                // "back a level": Core answers the Back reply.
                if (!_waiting && _complete) { _waiting = true; Reply("Back"); }
                break;
            default: return false;
        }
        Redraw();
        return true;
    }

    // Typed text: each page kind takes its own characters; a plain
    // menu picks by the first visible one.
    public void HandleText(string? text)
    {
        if (!IsUp || string.IsNullOrEmpty(text)) return;
        _active = true;
        _lastInput = DateTime.UtcNow;
        if (_dialog != null)
        {
            // any typed key reports itself
            foreach (var r in text.EnumerateRunes())
                if (r.Value >= 32 && r.Value != 127)
                { DialogKey("Key;key=" + r.Value); return; }
            return;
        }
        if (_isScene) { SceneText(text); return; }
        if (GadgetText(text)) return;
        if (_isPic)
        {
            foreach (var r in text.EnumerateRunes())
                if (r.Value >= 32 && r.Value != 127)
                { PicKey(0, false, false, r.Value); return; }
            return;
        }
        if (_isForm)
        {
            // form fields take every typed character through the
            // field's own gates
            foreach (var r in text.EnumerateRunes()) FormTyped(r);
            Redraw();
            return;
        }
        if (_isList)
        {
            foreach (var r in text.EnumerateRunes())
                if (r.Value >= 32 && r.Value != 127)
                { ListKey(0, false, false, r.Value); return; }
            return;
        }
        if (_isNews || _isPage)
        {
            if (text == " " || text == "q" || text == "Q") NewsBack();
            return;
        }
        foreach (var r in text.EnumerateRunes())
            if (r.Value > 32 && r.Value != 127)
            { Pick(-1, r.Value); return; }
    }

    // Back out of a page once it has finished loading; Core answers.
    private void NewsBack()
    {
        // Back is sent at most once per wait, and never while the page is loading.
        if (_waiting || !_complete) return;
        _waiting = true;
        Reply("Back");
    }


    // ----- in-page URL detection -----
    // http://, https:// or bare www., trailing sentence punctuation
    // trimmed, and at least three characters past the scheme. Returns
    // the length of the link starting at `p` (0 = none).
    private static int LinkLen(string t, int p, int word)
    {
        var rest = t.Substring(p, word - p);
        int scheme = rest.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? 8
            : rest.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? 7
            : rest.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? 4 : 0;
        if (scheme == 0) return 0;
        int n = rest.Length;
        while (n > scheme && ".,;:!?)]}'\"".Contains(rest[n - 1])) n--;
        return n - scheme < 3 ? 0 : n;
    }

    private string? LinkAt(Point p)
    {
        foreach (var (r, link) in _linkHits)
            if (r.Contains(p)) return link;
        return null;
    }

    // Open in the desktop's default browser — never inside the game.
    // Launcher is the portal-backed path (Flatpak/sandbox friendly);
    // xdg-open is the plain fallback when none is wired.
    private void OpenLink(string link)
    {
        var url = link.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + link : link;
        if (!TraceSessionManager.IsWebUrl(url)) return;        // web links only
        try
        {
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher != null)
            {
                _ = launcher.LaunchUriAsync(new Uri(url)).ContinueWith(t =>
                {
                    // If the launcher fails or declines, xdg-open is tried; this runs on the
                    // thread pool.
                    if (t.IsFaulted || !t.Result) XdgOpen(url);
                }, TaskScheduler.Default);
                return;
            }
        }
        catch (Exception e) when (e is UriFormatException or InvalidOperationException)
        {
        }
        XdgOpen(url);
    }

    private static void XdgOpen(string url)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("xdg-open")
            {
                UseShellExecute = false,
            };
            // The URL is passed as one argument with no shell, so its characters are not
            // interpreted.
            psi.ArgumentList.Add(url);
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception)
        {
        }
    }

    private void NewsScroll(double by) => _scrollTo = Math.Clamp(_scrollTo + by, 0, _scrollMax);

    // ----- FORM pages ---------

    // Characters ("stops" for arrow keys) — never bytes.
    private static int Chars(string s) => s.EnumerateRunes().Count();

    private static int ChoiceIndex(FField f) => Array.IndexOf(f.Choices, f.Value);

    private static void ChoiceSet(FField f, int c)
    {
        if (c < 0 || c >= f.Choices.Length) return;
        f.Value = f.Choices[c];
        f.Cur = f.Value.Length;
    }
    private static int PrevStop(string s, int at)               // one character left
    {
        if (at <= 0) return 0;
        // Steps over a full surrogate pair; a lone surrogate counts as one character.
        return at >= 2 && char.IsLowSurrogate(s[at - 1]) && char.IsHighSurrogate(s[at - 2]) ? at - 2 : at - 1;
    }

    private static int NextStop(string s, int at)               // one character right
    {
        if (at >= s.Length) return s.Length;
        return char.IsHighSurrogate(s[at]) && at + 1 < s.Length ? at + 2 : at + 1;
    }

    private void FormNext(int d)
    {
        if (_fields.Count == 0) return;
        // Adding Count before the modulo makes -1 on the first field wrap to the last.
        _fact = (_fact + d + _fields.Count) % _fields.Count;
        _caretAt = DateTime.UtcNow;
    }

    private void FormEnter()
    {
        if (_fact < 0 || _fact >= _fields.Count) return;
        var f = _fields[_fact];
        // The last field, or one whose value matches its submit word,
        // submits; any other moves on to the next field.
        string trimmed = f.Value.Trim(' ');
        // On the last field, Enter submits even without a matching submit word.
        if (_fact == _fields.Count - 1
            || (f.SubmitIf.Length > 0 && string.Equals(trimmed, f.SubmitIf, StringComparison.OrdinalIgnoreCase)))
            FormSend(1);
        else
            FormNext(1);
    }

    // One editing key on the current field.
    private bool FormKey(Key key)
    {
        if (_fact < 0 || _fact >= _fields.Count)                    // no field: Enter/Esc still taken
            return key is Key.Enter or Key.Escape;
        var f = _fields[_fact];
        _caretAt = DateTime.UtcNow;
        switch (key)
        {
            // text fields move by code points, never UTF-16 offsets
            case Key.Left:
                if (f.Choice)
                {
                    // If the value is not one of the choices, IndexOf gives -1 and Left wraps to
                    // the last choice.
                    if (f.Choices.Length > 0) ChoiceSet(f, (ChoiceIndex(f) - 1 + f.Choices.Length) % f.Choices.Length);
                }
                else f.Cur = PrevStop(f.Value, f.Cur);
                return true;
            case Key.Right:
                if (f.Choice)
                {
                    if (f.Choices.Length > 0) ChoiceSet(f, (ChoiceIndex(f) + 1) % f.Choices.Length);
                }
                else f.Cur = NextStop(f.Value, f.Cur);
                return true;
            case Key.Home:
                if (!f.Choice) f.Cur = 0;
                return true;
            case Key.End:
                if (!f.Choice) f.Cur = f.Value.Length;
                return true;
            case Key.Back:
                if (!f.Choice && f.Cur > 0)
                {
                    var prev = PrevStop(f.Value, f.Cur);
                    f.Value = f.Value.Remove(prev, f.Cur - prev);
                    f.Cur = prev;
                }
                return true;
            case Key.Delete:
                if (!f.Choice && f.Cur < f.Value.Length)
                    f.Value = f.Value.Remove(f.Cur, NextStop(f.Value, f.Cur) - f.Cur);
                return true;
            case Key.Tab or Key.Down:
                FormNext(1);
                return true;
            case Key.Up:
                FormNext(-1);
                return true;
            case Key.Enter:
                FormEnter();
                return true;
            case Key.Escape:
                FormSend(2);
                return true;
            default:
                return false;
        }
    }

    // A typed character insert: printable when the field's own
    // max-chars gate allows it.
    private void FormTyped(Rune r)
    {
        if (_fact < 0 || _fact >= _fields.Count) return;
        var f = _fields[_fact];
        _caretAt = DateTime.UtcNow;
        int ch = r.Value;
        if (f.Choice)
        {
            if (f.Choices.Length == 0) return;
            if (ch == ' ')
            {
                ChoiceSet(f, (ChoiceIndex(f) + 1) % f.Choices.Length);
                return;
            }
            for (int i = 0; i < f.Choices.Length; i++)
                if (f.Choices[i].Length > 0 && char.ToLowerInvariant(f.Choices[i][0]) == char.ToLowerInvariant((char)ch))
                    ChoiceSet(f, i);
            return;
        }
        if (ch < 32 || ch == 127) return;
        // The character cap counts code points; zero means no cap.
        if (f.Max > 0 && Chars(f.Value) >= f.Max) return;            // character cap
        string add = r.ToString();
        // The value cap is byte-counted on UTF-8, so multi-byte input
        // can't overrun it.
        if (Encoding.UTF8.GetByteCount(f.Value) + Encoding.UTF8.GetByteCount(add) > MaxValue) return;
        f.Value = f.Value.Insert(f.Cur, add);
        f.Cur += add.Length;
    }
}
