using System;
using System.Collections.Generic;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace TERMinator.Linux.Controls;

/// <summary>
/// The pointer as the surface reports it, the list and picture keys, and the form's answer.
/// </summary>
public sealed partial class RainwireMenu : Panel
{
    int _formSeq;       // numbers each FormDone reply

    #region pointer

    int HitItem(Point p)
    {
        for (int i = 0; i < _items.Count; i++)
            if (Selectable(i) && _items[i].Box.Contains(p)) return i;
        return -1;
    }

    // The row under point p, or -1 when no selectable row is there.
    int RowAt(Point p)
    {
        foreach (var (box, ord) in _rowHits)
            if (box.Contains(p) && RowOk(ord)) return ord;
        return -1;
    }

    void OnMove(Point p)
    {
        _lastInput = DateTime.UtcNow;    // pointer motion is paying attention
        _mouse = p;
        if (SceneDrag6(p) || GadgetDragMove(p)) return;
        if (_isScene) { SceneMove(p); return; }
        if (WireMove(p)) return;
        // With hover off, moving the pointer changes nothing on a menu or list; news still shows a
        // link cursor.
        if (!_st.Hover && !_isNews) return;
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
            if (r >= 0 && r != _lsel) { _lsel = r; _active = true; Redraw(); }
            return;
        }
        if (_isNews)
        {
            _surface.Cursor = _dialog == null && LinkAt(p) != null ? HandCursor : Cursor.Default;
            return;
        }
        if (_waiting || _dialog != null) return;
        int i = HitItem(p);
        if (i >= 0 && i != _sel) { _sel = i; _active = true; Redraw(); }
    }

    void OnClick(Point p)
    {
        if (!IsUp) return;
        _active = true;
        _lastInput = DateTime.UtcNow;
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
            foreach (var (r, tab) in _tabHits)
                if (r.Contains(p) && tab != _tab) { Pick(tab, 0); break; }
            return;
        }
        if (_isList)
        {
            int r = RowAt(p);
            // The first click on a row selects it; a click on the row already selected picks it.
            if (r >= 0 && r == _lsel) Pick(r, 0);
            else if (r >= 0) { _lsel = r; Redraw(); }
            return;
        }
        int i = HitItem(p);
        if (i >= 0) { _sel = i; Pick(i, 0); }
    }

    void OnWheel(Vector delta, KeyModifiers mods)
    {
        if (!IsUp) return;
        _active = true;
        _lastInput = DateTime.UtcNow;
        if (_dialog != null) return;
        // Notches: positive turns away from the user, which scrolls up or selects the previous
        // item. Shift asks a sideways pane for the wheel.
        double d = delta.Y;
        _wheelShift = (mods & KeyModifiers.Shift) != 0;
        if (_isScene) { SceneWheel(d); return; }
        if (WireWheel(d)) return;
        if (_isForm || _isPic) return;    // no scroll for forms/tabs
        if (_isNews || _isPage) NewsScroll(d > 0 ? -60 * _u : 60 * _u);
        else if (_isList) ListStep(d > 0 ? -1 : 1);
        else Step(d > 0 ? -1 : 1);
        Redraw();
    }

    // A click on a form field: picks a choice, or puts the caret at the clicked character.
    void FormClick(Point p)
    {
        if (_waiting || !_complete) return;
        foreach (var (box, field, choice, x0) in _formHits)
        {
            if (!box.Contains(p) || field >= _fields.Count) continue;
            _fact = field;
            _caretAt = DateTime.UtcNow;
            var f = _fields[field];
            if (choice >= 0)
                ChoiceSet(f, choice);
            else if (f.Secret)
                f.Cur = f.Value.Length;
            else
            {
                int at = f.Value.Length;
                // The caret goes at the first stop whose prefix width reaches the click's x. With
                // no such stop it stays at the end.
                for (int i = 0; i <= f.Value.Length; i = NextStop(f.Value, i))
                {
                    if (x0 + TextW(f.Value[..i], Ui, 13) >= p.X)
                    {
                        at = i;
                        break;
                    }
                    if (i == f.Value.Length) break;
                }
                f.Cur = at;
            }
            Redraw();
            return;
        }
    }

    #endregion

    #region list, picture and form answers

    void ListStep(int d)
    {
        // The search walks from the current row in steps of d and skips rows RowOk rejects. If
        // none is found before either end, the selection stays unchanged.
        for (int i = _lsel + d; i >= 0 && i < _rows.Count; i += d)
            if (RowOk(i)) { _lsel = i; return; }
    }

    void ListPage(int d)
    {
        // The target lies about nine tenths of a viewport away from the selected row. With no
        // usable selection it falls back to the top, so paging always finds a row.
        double target = RowOk(_lsel) ? _rows[_lsel].Y + d * _viewH * 0.9 : 0;
        int pick = _lsel;
        for (int i = 0; i < _rows.Count; i++)
        {
            if (!RowOk(i)) continue;
            // When paging down, the last usable row at or above the target wins, which is why the
            // loop keeps going. When paging up, the first row at or below it wins and the loop
            // stops there.
            if (d > 0 ? _rows[i].Y <= target : _rows[i].Y >= target)
            {
                pick = i;
                if (d < 0) break;
            }
        }
        _lsel = pick;
    }

    // A key the list does not handle itself goes to the board with the selected row.
    void ListKey(int vk, bool alt, bool ctrl, int cp)
    {
        if (_waiting || !_complete) return;
        // Input is blocked until the board answers, so a second key cannot go out while a reply
        // is still pending. A missing selection of -1 is sent as 0.
        _waiting = true;
        Reply($"Key;i={Math.Max(_lsel, 0)};vk={vk};key={cp}" + (alt ? ";alt=1" : "") + (ctrl ? ";ctrl=1" : ""));
        Redraw();
    }

    // A picture's keys go to the board as they come; a picture always reports item 0.
    void PicKey(int vk, bool alt, bool ctrl, int cp)
    {
        if (_waiting || !_complete) return;
        _waiting = true;
        Reply($"Key;i=0;vk={vk};key={cp}" + (alt ? ";alt=1" : "") + (ctrl ? ";ctrl=1" : ""));
        Redraw();
    }

    // Values go out as a FormDone reply: an 8-byte header, then each field's
    // UTF-8 value behind a 16-bit length, base64-encoded.
    void FormSend(byte action)
    {
        if (_waiting || !_complete) return;
        // Header: 7, 0, sequence number (16-bit little-endian), action (1 submit, 2 cancel),
        // active field index, field count (filled in below), 0.
        var bytes = new List<byte> { CForm, 0, (byte)_formSeq, (byte)(_formSeq >> 8),
            action, (byte)_fact, 0, 0 };
        _formSeq++;
        int n = 0;
        foreach (var f in _fields)
        {
            byte[] v = Encoding.UTF8.GetBytes(f.Value);
            // Values stop at 3984 raw bytes; later fields are left out and the count byte says how
            // many were written.
            if (bytes.Count + 2 + v.Length > 3984) break;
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

    // The clipboard into the active form field, its line breaks as spaces. Async like the
    // clipboard itself, so every failure ends here.
    async void Paste()
    {
        try
        {
            var cb = TopLevel.GetTopLevel(this)?.Clipboard; if (cb == null) return;
            var text = await cb.TryGetTextAsync();
            // The form may have gone while the clipboard answered.
            if (string.IsNullOrEmpty(text) || !_isForm || !IsUp || _fact < 0 || _fact >= _fields.Count
                || _fields[_fact].Choice) return;
            foreach (var r in text.Replace("\r", "").Replace('\n', ' ').EnumerateRunes()) FormTyped(r);
            Redraw();
        }
        catch (Exception)
        { /* no clipboard access */ }
    }

    #endregion

    #region gadget columns

    // A collapsed entry gets a strip; an open one takes a share of the column's height, fixed
    // when its placement names one, else by weight.
    bool IsOpenEntry(GEntry e) => !Collapsed(e.Name);
    bool IsStripEntry(GEntry e) => Collapsed(e.Name);
    bool TakesShare(GEntry e) => !Collapsed(e.Name);
    double FixedShare(GEntry e) => _gPlace.TryGetValue(e.Name, out var p) && p.H > 0 ? Math.Clamp(p.H, 0.15, 0.9) : 0;
    bool IsWeighted(GEntry e) => FixedShare(e) == 0;

    #endregion
}
