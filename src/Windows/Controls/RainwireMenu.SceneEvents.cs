/*
 * Handles user input and server traffic for the scene panel. This covers text field editing, mouse
 * hit-testing, clicks and the wheel, dragging rows with a ghost box, and lighting drop targets for
 * external drops. It also applies v2 commands, virtual-list row patches and time-based block
 * animations. The mouse handlers read the shared _scene and do nothing until _complete is set. A
 * row drag runs from SceneButtonDown, which picks a candidate row, to SceneDragMove, which starts
 * the drag past a threshold, captures the mouse and replies DragOut. It then ends through
 * SceneButtonUp, a refusal in SceneDragAnswer, or SceneEndExternalDrag, and each of these goes
 * through SceneDragEnd. Row patches keep s.ById and s.Bytes in step through RowDrop, and they
 * return false once the scene exceeds its caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.Controls
{
    /// <summary>
    /// Client-rendered RainwireMenu panel. Draws only v2 declarative scenes.
    /// </summary>
    public sealed partial class RainwireMenu : Grid
    {
        /// <summary>Field editing keys. With ctrl, only Enter (submit) and V (paste) are answered.</summary>
        private bool FieldKey(SceneTree s, SBlock b, Key key, bool ctrl)
        {
            // ml is the multi-line test. FieldInsert computes the same expression, so the two must
            // be changed together.
            bool ml = b.Flag(79) && !b.Flag(78);
            // With ctrl held, only Enter and V are handled and every other key returns false so
            // the caller can use it. Ctrl+Enter submits before the Off check, so it submits even
            // for an Off field.
            if (ctrl)
            {
                switch (key)
                {
                    case Key.Enter:
                        SceneSubmit(s, b);
                        return true;
                    case Key.V:
                        if (!b.Off && Clipboard.ContainsText())
                        {
                            try {
                                // Carriage returns are stripped so CRLF text pastes as bare
                                // newlines. In a single-line field newlines then become spaces, so
                                // "a\r\nb" pastes as "a b". A COMException from a busy clipboard
                                // is swallowed, and the key still counts as handled.
                                string ins = Clipboard.GetText().Replace("\r", "");
                                if (FieldInsert(b, ml ? ins : ins.Replace('\n', ' '))) FieldChanged(b);
                            } catch (COMException) { } }
                        return true;
                    default:
                        return false;
                }
            }
            // An Off field takes no editing keys, and returning false passes the key on.
            if (b.Off) return false;
            string v = b.Value;
            // Clamping is needed because Value can be replaced elsewhere while Cur stays put. For
            // example, Cur 10 on a 4-character value becomes 4.
            b.Cur = Math.Clamp(b.Cur, 0, v.Length);
            switch (key)
            {
                // PrevStop and NextStop give the neighbouring caret stop rather than ±1. Backspace
                // and Delete use the same stops, so a removal spans exactly the unit the caret
                // moves over.
                case Key.Left: b.Cur = PrevStop(v, b.Cur); return true;
                case Key.Right: b.Cur = NextStop(v, b.Cur); return true;
                case Key.Home:
                    // In a multi-line field, the start of that line.
                    b.Cur = ml ? VLineStart(b, v, b.Cur) : 0; return true;
                case Key.End:
                    b.Cur = ml ? VLineEnd(b, v, b.Cur) : v.Length; return true;
                case Key.Back:
                    // Backspace removes the text from the previous stop up to the caret. For
                    // example, "abc" with the caret at 3 gives p 2, the value "ab" and the caret
                    // at 2.
                    if (b.Cur > 0) { int p = PrevStop(v, b.Cur); b.Value = v.Remove(p, b.Cur - p); b.Cur = p; FieldChanged(b); }
                   return true;
                case Key.Delete:
                    // Delete removes the span up to the next stop, and the caret index stays where
                    // it was.
                    if (b.Cur < v.Length) { b.Value = v.Remove(b.Cur, NextStop(v, b.Cur) - b.Cur); FieldChanged(b); }
                    return true;
                case Key.Enter:
                    // Enter submits in a single-line field. In a multi-line field it inserts a
                    // newline through FieldInsert, so the length and byte caps still apply.
                    if (!ml) SceneSubmit(s, b);
                    else if (FieldInsert(b, "\n")) FieldChanged(b);
                    return true;
                case Key.Up:
                case Key.Down:
                    if (!ml) return false;
                    // When visual (wrapped) lines exist, stepping is delegated to VLineStep.
                    // Otherwise the caret moves across logical newline-separated lines and keeps
                    // its horizontal pixel position.
                    if (VLinesNow(b) != null) return VLineStep(b, v, key == Key.Up ? -1 : 1);
                    int start = LineStart(v, b.Cur);
                    // cx is the rendered width from the line start to the caret, so the column
                    // kept between lines is measured in pixels, not characters.
                    double cx = TextW(v[start..b.Cur], Ui, SSize);
                    if (key == Key.Up)
                    {
                        if (start == 0) return true; // first line
                        int ps = LineStart(v, start - 1);
                        // The previous line runs from ps to start-1, the newline that ends it, and
                        // the caret lands at the same x there.
                        b.Cur = ColumnAt(v, ps, start - 1, cx);
                    }
                    else
                    {
                        int end = LineEnd(v, b.Cur);
                        // end is the newline ending the current line. With no newline left this is
                        // the last line, and Down is consumed without moving.
                        if (end >= v.Length) return true; // last line
                        b.Cur = ColumnAt(v, end + 1, LineEnd(v, end + 1), cx);
                    }
                    return true;
            }
            // Keys not listed here return false so the caller can handle them.
            return false;
        }

        /// <summary>The i at which this line starts.</summary>
        private static int LineStart(string v, int at) { return at > 0 ? v.LastIndexOf('\n', at - 1) + 1 : 0; }

        /// <summary>The end of this line.</summary>
        private static int LineEnd(string v, int at) { int k = v.IndexOf('\n', Math.Min(at, v.Length)); return k < 0 ? v.Length : k; }

        /// <summary>The character boundary on this line that reaches x.</summary>
        private int ColumnAt(string v, int start, int end, double x)
        {
            // This walks caret stops from start and returns the first boundary whose prefix width
            // reaches x. It is the first boundary at or past x, not the nearest one. An x of zero
            // or less gives start, and an x beyond the line's width gives end.
            int at = start;
            while (true)
            {
                if (TextW(v[start..at], Ui, SSize) >= x) return at;
                if (at >= end) return end;
                // The loop ends either when the prefix width reaches x or when at reaches end.
                at = NextStop(v, at);
            }
        }

        /// <summary>Inserts at the caret — max is in characters, the byte cap in UTF-8. A multi-line field also takes newlines; true if anything went in.</summary>
        private static bool FieldInsert(SBlock b, string text)
        {
            if (b.Off) return false;
            bool ml = b.Flag(79) && !b.Flag(78);
            bool any = false;
            // The character limit comes from property 77, where 0 means no limit. The UTF-8 byte
            // cap is 4000 for multi-line fields and MaxValue otherwise.
            int max = b.U(77, 0), mb = ml ? 4000 : MaxValue;
            // The counts start from the current value, so both caps apply to the whole text after
            // insertion, not just to the inserted part.
            int len = RuneCount(b.Value), bytes = System.Text.Encoding.UTF8.GetByteCount(b.Value);
            b.Cur = Math.Clamp(b.Cur, 0, b.Value.Length);
            var sb = new System.Text.StringBuilder();
            foreach (var rn in text.EnumerateRunes())
            {
                // Control characters below 0x20 are dropped, tab included. The only exception is a
                // newline in a multi-line field.
                if (rn.Value < 0x20 && !(ml && rn.Value == 0x0A)) continue;
                if (rn.Value == 0x7F) continue; // DEL
                // Reaching either cap stops the rest of the input, which truncates a paste. For
                // example, with max 5 and "abc" already present, pasting "defg" inserts only "de".
                if (max > 0 && len >= max) break;
                int l = rn.Utf8SequenceLength;
                // l is the rune's UTF-8 length, from 1 to 4, so the byte cap counts encoded bytes,
                // not chars.
                if (bytes + l > mb) break;
                sb.Append(rn.ToString());
                len++; bytes += l; any = true;
            }
            if (!any) return false;
            // The caret advances by sb.Length, the UTF-16 length, not the rune count, so Cur stays
            // a string index even after surrogate pairs.
            b.Value = b.Value.Insert(b.Cur, sb.ToString());
            b.Cur += sb.Length;
            return true;
        }

        // ---- events ----

        /// <summary>The topmost control under p.</summary>
        private SBlock SceneHit(SceneTree s, Point p)
        {
            // This scans Order from the end so that a later block wins over one beneath it. A
            // block qualifies only if it is a control in the current pass, lies inside both its
            // Box and its Clip, and is not hover-hidden.
            for (int i = s.Order.Count - 1; i >= 0; i--)
            {
                var b = s.Order[i];
                if (IsControl(b.Kind) && b.Pass == s.Pass && b.Box.Contains(p) && b.Clip.Contains(p) && !HoverHidden(b)) return b;
            }
            return null;
        }

        /// <summary>SceneMove.</summary>
        private void SceneMove(Point p)
        {
            // An active row drag, or a drag handled by SceneDrag6, consumes the move first. Cursor
            // and hover updates are then skipped.
            if (SceneDragMove(p)) return;
            if (SceneDrag6(p)) return;
            _sceneMoveAt = DateTime.UtcNow;
            var s = _scene;
            if (s == null || !_complete) return;
            var hit = SceneHit(s, p);
            // The cursor is chosen in this order: CursorAt6's choice first. With no enabled
            // control hit, a hand appears where SceneHandAt reports one. Kinds 21 and 26 (the
            // field kinds FieldClick handles) get an I-beam, kind 27 with property 125 at 0 gets
            // the default cursor, and any other control gets a hand.
            _surface.Cursor = CursorAt6(s, p)
                ?? (hit == null || hit.Off
                    ? (SceneHandAt(s, p) ? Cursors.Hand : null)
                    : hit.Kind == 21 || hit.Kind == 26 ? Cursors.IBeam
                    : hit.Kind == 27 && hit.U(125, 0) == 0 ? null
                    : Cursors.Hand);
            // Hover events are sent and the surface repaints on every move that reaches this
            // point.
            MoveEvents(s, p);
            _surface.InvalidateVisual();
        }

        /// <summary>SceneClick.</summary>
        private void SceneClick(Point p)
        {
            var s = _scene;
            if (s == null || !_complete) return;
            SceneWaitCheck();
            // SceneClickV2 gets the first chance at the click. If it takes the click,
            // control-specific handling is skipped.
            if (SceneClickV2(s, p)) { Redraw(); return; }
            var hit = SceneHit(s, p);
            // A click off any enabled control moves focus to the pane under the point, if there is
            // one, and redraws.
            if (hit == null || hit.Off) { var pane = PaneAt(s, p); if (pane != null) s.Focus = pane.Id; Redraw(); return; }
            // Focus moves only to blocks SFocusable accepts. The caret time stamp is reset on any
            // control click.
            if (SFocusable(s, hit)) s.Focus = hit.Id;
            _caretAt = DateTime.UtcNow;
            switch (hit.Kind)
            {
                case 20:
                    ScenePress(s, hit);
                    break;
                case 21:
                case 26:
                    FieldClick(hit, p);
                    break;
                case 22:
                    // Hits pairs a rectangle with an index, and the first segment containing the
                    // point sets the choice.
                    foreach (var seg in hit.Hits)
                        if (seg.Item1.Contains(p)) { SChoiceSet(hit, seg.Item2); break; }
                    break;
                case 23:
                    CheckToggle(hit);
                    break;
                case 24:
                    foreach (var row in hit.Hits)
                        if (row.Item1.Contains(p))
                        {
                            // Clicking the row that is already the list's Index activates it, and
                            // any other row is only selected. So a second click on the same row
                            // activates it.
                            if (row.Item2 == hit.Index) ListActivate(hit, row.Item2);
                            else ListSelect(hit, row.Item2);
                            break;
                        }
                    break;
            }
            Redraw();
        }

        /// <summary>Field click — places the caret.</summary>
        private void FieldClick(SBlock b, Point p)
        {
            string v = b.Value;
            // A field with flag 78 always puts the caret at the end, whatever point was clicked.
            if (b.Flag(78)) { b.Cur = v.Length; return; }
            int start = 0, end = v.Length;
            if (b.Flag(79) && b.LineH > 0 && b.VLines is { Count: > 0 } vs)
            {
                int vi = Math.Clamp((int)Math.Floor((p.Y - b.TextY) / b.LineH), 0, vs.Count - 1);
                // VLineEffEnd bounds the column search to that visual line's own text.
                b.Cur = ColumnAt(v, vs[vi].Item1, VLineEffEnd(b, vi), p.X - b.TextX); return;
            }
            if (b.Flag(79) && b.LineH > 0)
            {
                int row = Math.Max((int)((p.Y - b.TextY) / b.LineH), 0);
                // Without visual lines the row counts logical lines. A click below the last line
                // stays on the last line, because the loop stops once no newline follows.
                for (int r = 0; r < row && LineEnd(v, start) < v.Length; r++) start = LineEnd(v, start) + 1;
                end = LineEnd(v, start);
            }
            // x is taken relative to TextX, so ColumnAt works in the text's own coordinates.
            b.Cur = ColumnAt(v, start, end, p.X - b.TextX);
        }

        /// <summary>SceneWheel.</summary>
        private void SceneWheel(int delta)
        {
            var s = _scene;
            if (s == null || !_complete) return;
            WheelIn(s, delta);
            Redraw();
        }

        /// <summary>A row drag has left the window.</summary>
        public event Action<RainwireMenu, ushort> SceneDragLeftWindow;

        /// <summary>The id of the row being dragged; 0 when not dragging.</summary>
        public ushort SceneDragRow { get { return _dragging && _dragRow != null ? _dragRow.Id : (ushort)0; } }

        /// <summary>SceneButtonDown.</summary>
        private void SceneButtonDown(Point p)
        {
            // Every press first clears all drag state, so nothing is left over from an earlier
            // gesture.
            _dragRow = null; _dragging = _dragOk = _dragLeft = false;
            var s = _scene;
            // No drag can start while popups are open, or when not showing a scene.
            if (s == null || !_complete || !_isScene || s.Pops.Count > 0) return;
            for (int i = s.Order.Count - 1; i >= 0; i--)
            {
                var b = s.Order[i];
                // Only blocks in the current pass with flag 104 and a nonzero Id can be dragged.
                if (b.Pass != s.Pass || !b.Flag(104) || b.Id == 0) continue;
                if (!b.Box.Contains(p) || !b.Clip.Contains(p)) continue;
                // This only records a candidate. The drag itself does not begin until
                // SceneDragMove sees enough movement.
                _dragRow = b; _dragFrom = p; return; // the topmost row takes it
            }
        }

        /// <summary>While dragging — the ghost follows. true = the drag consumed this move.</summary>
        private bool SceneDragMove(Point p)
        {
            if (_dragRow == null) return false;
            // If the button is released before a drag has started, the candidate is dropped. Once
            // dragging, every move is consumed until SceneButtonUp.
            if (Mouse.LeftButton != MouseButtonState.Pressed) { if (!_dragging) _dragRow = null; return _dragging; }
            if (!_dragging)
            {
                // The threshold is a Manhattan distance of 6 units scaled by _u. For example, with
                // _u 1.5, moving 5 px right and 5 px down (10 > 9) starts the drag.
                if (Math.Abs(p.X - _dragFrom.X) + Math.Abs(p.Y - _dragFrom.Y) <= 6 * _u) return false;
                _dragging = true; _dragLabel = RowLabel(_dragRow); _dragHint = "";
                // Capture keeps moves arriving once the pointer leaves the surface. The server is
                // told which row id is being dragged out.
                _surface.CaptureMouse();
                Reply($"DragOut;id={_dragRow.Id}");
            }
            // SceneDragLeftWindow fires once per exit. _dragLeft is cleared again on re-entry, so
            // a later exit fires it again.
            if (!_dragLeft && TERMinator.Windows.RainwireWm.RainwireFileDrops.PointerOutsideWindow(this))
            {
                _dragLeft = true; SceneDragLeftWindow?.Invoke(this, _dragRow.Id);
            } else if (_dragLeft && !TERMinator.Windows.RainwireWm.RainwireFileDrops.PointerOutsideWindow(this)) _dragLeft = false;
            _surface.Cursor = Cursors.Arrow;
            _surface.InvalidateVisual();
            return true;
        }

        /// <summary>The mouse was released. true = a drag ended.</summary>
        private bool SceneButtonUp()
        {
            // Without an active drag, the candidate is cleared and false tells the caller the
            // release was not a drag.
            if (!_dragging) { _dragRow = null; return false; }
            // Releasing inside the window sends DragOut;id=0. A release outside sends nothing from
            // here.
            if (!TERMinator.Windows.RainwireWm.RainwireFileDrops.PointerOutsideWindow(this))
                Reply("DragOut;id=0");
            SceneDragEnd();
            return true;
        }

        /// <summary>Ends the drag.</summary>
        private void SceneDragEnd()
        {
            _dragRow = null; _dragging = _dragOk = _dragLeft = false;
            // Capture is released only if still held, since SceneBeginExternalDrag may already
            // have released it.
            if (_surface.IsMouseCaptured) _surface.ReleaseMouseCapture();
            Redraw();
        }

        /// <summary>The server's answer to a drag — a refusal ends it, an acceptance changes the ghost's text.</summary>
        public void SceneDragAnswer(ushort id, bool ok, string label, string hint)
        {
            // Answers for another row, or that arrive after the drag has ended, are ignored.
            if (!_dragging || _dragRow == null || _dragRow.Id != id) return;
            if (!ok) { SceneDragEnd(); return; }
            _dragOk = true;
            // An empty label keeps the text from RowLabel, but the hint is always replaced, even
            // with an empty string.
            if (label.Length > 0) _dragLabel = label;
            _dragHint = hint;
            Redraw();
        }

        /// <summary>Whether a drag is being held outside the window.</summary>
        public bool SceneDragHeldOutside()
        {
            return _dragging && Mouse.LeftButton == MouseButtonState.Pressed && TERMinator.Windows.RainwireWm.RainwireFileDrops.PointerOutsideWindow(this);
        }

        /// <summary>Releases the capture before handing over to an external drag.</summary>
        public void SceneBeginExternalDrag()
        {
            // Only the capture is released here. The drag state stays until SceneEndExternalDrag
            // calls SceneDragEnd.
            if (_surface.IsMouseCaptured)
                _surface.ReleaseMouseCapture();
        }

        /// <summary>When the external drag finishes, the drag ends here too.</summary>
        public void SceneEndExternalDrag()
        {
            SceneDragEnd();
        }

        /// <summary>The name of the row picked up by the drag — its first label's text.</summary>
        private static string RowLabel(SBlock row)
        {
            string best = "";
            // This is a depth-first, pre-order walk. The first kind-10 block whose property 65 is
            // longer than one character wins, and single-character texts are skipped.
            void Walk(SBlock b)
            {
                if (best.Length == 0 && b.Kind == 10)
                {
                    string t = b.S(65);
                    if (t != null && t.Length > 1) best = t;
                }
                foreach (var k in b.Kids) Walk(k);
            }
            Walk(row);
            // This returns "" when no label qualifies, and DrawSceneDrag then draws no ghost.
            return best;
        }

        /// <summary>The ghost — a rounded box that follows the cursor.</summary>
        private void DrawSceneDrag(DrawingContext dc, double w, double h)
        {
            // The ghost is hidden while the pointer is outside the window.
            if (!_dragging || _dragLeft || _dragLabel.Length == 0) return;
            double u = _u;
            var tf = Text(_dragLabel, UiBold, SSize, _dragOk ? Scol(Sc.ButtonFg) : Scol(Sc.Dim));
            tf.MaxTextWidth = 360 * u; tf.MaxLineCount = 1; // long names are cut with an ellipsis
            tf.Trimming = TextTrimming.CharacterEllipsis;
            var hf = _dragHint.Length > 0 ? Text(_dragHint, Ui, SmallSize, Scol(Sc.Dim)) : null;
            // Width is the wider of the label and the hint plus 24u of padding. Height is 26u, or
            // 44u when a hint line is shown.
            double gw = Math.Max(tf.Width, hf?.Width ?? 0) + 24 * u;
            double gh = (hf != null ? 44 : 26) * u;
            // The ghost sits right of and below the cursor, clamped inside the surface. Math.Max
            // pins it to 0 when the ghost is wider or taller than the surface.
            double x = Math.Clamp(_mouse.X + 16 * u, 0, Math.Max(w - gw, 0));
            double y = Math.Clamp(_mouse.Y + MarkW * u, 0, Math.Max(h - gh, 0));
            var body = Scol(Sc.ButtonBg);
            // An accepted drag draws the button background at alpha 235, otherwise at alpha 150.
            dc.DrawRoundedRectangle(B(Color.FromArgb(_dragOk ? (byte)235 : (byte)150, body.R, body.G, body.B)), null, R(x, y, gw, gh), 6 * u, 6 * u);
            dc.DrawText(tf, new Point(x + 12 * u, y + 4 * u));
            if (hf != null) dc.DrawText(hf, new Point(x + 12 * u, y + 24 * u)); // below the text line
        }

        /// <summary>The id of the drop row under an external drop (0 if none).</summary>
        public ushort SceneDropTarget(DragEventArgs e)
        {
            var s = _scene;
            if (!IsUp || s == null || !_complete || !_isScene) return 0;
            var pt = e.GetPosition(_surface);
            for (int i = s.Order.Count - 1; i >= 0; i--)
            {
                var b = s.Order[i];
                // Drop targets need flag 103, a nonzero Id and the current pass. The topmost match
                // wins, and only Box is tested here, not Clip.
                if (b.Pass == s.Pass && b.Flag(103) && b.Id != 0 && b.Box.Contains(pt)) return b.Id;
            }
            return 0;
        }

        /// <summary>Changes the drop tile highlight.</summary>
        public void SceneDropHover(ushort id)
        {
            // Repeating the same id does no redraw. Passing 0 clears the highlight.
            if (_dropLit == id) return;
            _dropLit = id;
            Redraw();
        }

        /// <summary>DrawSceneDrop.</summary>
        private void DrawSceneDrop(DrawingContext dc)
        {
            var s = _scene;
            // The outline is drawn only if the lit id still resolves to a block in the current
            // pass.
            if (_dropLit == 0 || s == null || !s.ById.TryGetValue(_dropLit, out var drop) || drop.Pass != s.Pass) return;
            var a = Scol(Sc.Accent);
            var pen = new Pen(B(Color.FromArgb(200, a.R, a.G, a.B)), 2 * _u);
            pen.Freeze();
            dc.DrawRoundedRectangle(null, pen, Inset(drop.Box, 1.5 * _u), 6 * _u, 6 * _u);
        }

        /// <summary>Applies a scroll-by value — a very large value means the bottom/top.</summary>
        private void SceneScrollBy(SceneTree s, SBlock b, byte[] v)
        {
            // The property is removed before validation, so a malformed value is discarded as
            // well.
            b.Props.Remove(157); // applied once, never accumulated
            if (v.Length != 4) return;
            double delta = BitConverter.ToSingle(v, 0);
            // The 4-byte float is a delta in units multiplied by SU, so 3.0 with SU 2 scrolls by
            // 6. Values beyond ±100000 jump straight to ScrollMax or to 0.
            SetScroll(b, delta > 100000 ? b.ScrollMax : delta < -100000 ? 0
                         : b.Scroll + delta * SU);
        }

        /// <summary>Grid shared width — column count, cell width, effective width.</summary>
        private (int cols, double cw, double ew)? GridShared(SBlock b, double w)
        {
            double len = Units(b, 155);
            // This returns null when property 155 is not positive, when the width is infinite, or
            // when property 39 is positive.
            if (len <= 0 || double.IsInfinity(w) || b.U(39, 0) > 0) return null;
            double gx = Units(b, 32);
            // cols counts how many cells of len plus the gap fit, with a minimum of 2. For
            // example, w 500, len 100 and gap 10 give 510/110 = 4.6, so 4.
            int cols = Math.Max(2, (int)((w + gx) / (len + gx)));
            // Continuing that example, cw = (500 − 30) / 4 = 117.5, and it is never below SU.
            double cw = Math.Max((w - gx * (cols - 1)) / cols, SU); // ≥1u
            // The effective width is Units(41) plus cw times F(156), with a negative factor
            // treated as 0. For example, 0 + 117.5 × 2 = 235.
            return (cols, cw, Units(b, 41) + cw * Math.Max(b.F(156, 0), 0));
        }

        // ---- image viewer: fit ----

        /// <summary>Image scale — a fixed scale if there is one, otherwise fit (enlarging by whole factors, with a cap).</summary>
        private double ViewerScale(SBlock b, Rect r, double pw, double ph)
        {
            // A positive property 141 is a fixed scale and bypasses fitting.
            double sc = b.U(141, 0);
            if (sc > 0) return sc;
            double w = r.Width / _u, h = r.Height / _u;
            // The rect is converted to units. Flag 153 fits to width alone, and otherwise the
            // smaller of the width and height ratios is used.
            sc = b.Flag(153) ? w / pw : Math.Min(w / pw, h / ph);
            int maxx = b.U(154, 0) > 0 ? b.U(154, 0) : 4;
            // Shrinking keeps the exact fraction, while enlarging is floored to a whole factor and
            // capped by property 154 or 4. For example, a fit of 0.6 stays 0.6, 2.7 becomes 2, and
            // 6.3 becomes 4.
            return sc < 1 ? sc : Math.Min(Math.Floor(sc), maxx);
        }

        /// <summary>KeyTypeV2.</summary>
        private static byte KeyTypeV2(byte k) => k switch
        {
            90 or 91 or 93 or 95 or 98 or 99 or 102 or 103 or 104 or 106 or 107 or 109 or 111 or 112 or 118 or 123 or 124 or 125 or 128 or 129 or 130 or 131 or 133 or 134 or 135 or 136 or 138 or 141 or 142 or 147 or 152 or 153 or 154 => 1,
            92 or 100 or 101 or 105 or 108 or 114 or 115 or 116 or 117 or 121 or 126 or 127 or 132 or 139 or 143 or 144 => 2,
            94 or 96 or 97 or 110 or 119 or 137 or 146 or 151 => 3,
            120 or 145 or 148 or 149 or 150 or 155 or 156 or 157 => 4,
            122 => 5,
            113 => 7,
            _ => KeyTypeV6(k),
        };

        /// <summary>IsPop.</summary>
        private static bool IsPop(byte k) => k is 28 or 29 or 31;

        /// <summary>Whether the scene width is within the block's minimum/maximum width.</summary>
        private static bool WidthOk(SBlock b) =>
            (!b.Has(100) || s_sceneW >= b.U(100, 0)) &&
            (!b.Has(101) || s_sceneW <= b.U(101, 0));

        /// <summary>Receives an asset image and puts it in the cache.</summary>
        private void OnSceneAsset(byte[] p, string path)
        {
            // At least 6 bytes are required because the asset id is read from offset 4.
            if (p.Length < 6 || path == null) return;
            var img = SceneLoadImage(path);
            if (img != null)
            {
                // past the cap the cache is emptied and filled afresh
                if (_assets.Count >= 2000) _assets.Clear();
                // The id is the 16-bit value at offset 4, and a repeated id replaces the earlier
                // image.
                _assets[U16(p, 4)] = img;
                _sceneGen++;
                Redraw();
            }
        }

        /// <summary>The block's asset image.</summary>
        private BitmapImage Asset(SBlock b) => b.Has(144) && _assets.TryGetValue(b.U(144, 0), out var img) ? img : null;

        /// <summary>Decodes msg's key=base64 field as UTF-8 (an empty string if missing or corrupt).</summary>
        private static string FieldB64(string msg, string key)
        {
            // The first part starting with key= wins. Bad base64 yields "", and invalid UTF-8
            // bytes decode to replacement characters rather than throwing.
            foreach (var part in msg.Split(';'))
                if (part.StartsWith(key + "=", StringComparison.Ordinal))
                {
                    try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(part[(key.Length + 1)..])); }
                    catch (FormatException) { return ""; }
                }
            return "";
        }

        /// <summary>v2 commands — clipboard, opening links, sound effects, toasts.</summary>
        private bool HandleV2(string verb, string msg)
        {
            switch (verb)
            {
                case "Clipboard":
                    // A clipboard failure is ignored, and the verb still counts as handled.
                    try { Clipboard.SetText(FieldB64(msg, "b64")); } catch (COMException) { }
                    break;
                case "Open":
                    string url = FieldB64(msg, "b64");
                    // Only http and https links are opened. Any other scheme is dropped without a
                    // reply.
                    if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) OpenLink(url);
                    break;
                case "Sound":
                    // These are substring tests on the raw message, and alert is checked before
                    // ping. Any other name plays the asterisk sound.
                    if (msg.Contains("name=alert")) System.Media.SystemSounds.Exclamation.Play();
                    else if (msg.Contains("name=ping")) System.Media.SystemSounds.Beep.Play();
                    else System.Media.SystemSounds.Asterisk.Play();
                    break;
                case "SceneToast":
                    _toast = FieldB64(msg, "b64");
                    var ts = _scene;
                    // The toast colours come from scene palette entries 1 and 4 with the alpha
                    // byte masked off. With no scene, the previous colours are kept.
                    if (ts != null) { _toastBg = ts.Colors[1] & 0xFFFFFF; _toastFg = ts.Colors[4] & 0xFFFFFF; }
                    // The toast stays for 8000 ms from now, and a new toast restarts that time.
                    _toastUntil = DateTime.UtcNow.AddMilliseconds(8000);
                    Redraw();
                    break;
                default:
                    // Unknown verbs return false so the caller can try other handlers.
                    return false;
            }
            return true;
        }

        /// <summary>v2 patches — row updates, scrolling, animation. Unknown ops are skipped.</summary>
        private bool ScenePatchV2(SceneTree s, byte op, ushort id, byte[] p, int o, int len)
        {
            // end is exclusive, so each payload spans p[o] up to p[end−1].
            int end = o + len;
            switch (op)
            {
                case 6:
                    // Op 6 applies only to a kind-27 block. A missing id or another kind is
                    // ignored as success, and only a false from VRows, meaning the scene cap was
                    // exceeded, propagates.
                    return !s.ById.TryGetValue(id, out var vo) || vo.Kind != 27 || VRows(s, vo, p, o, end);
                case 7:
                    // Bits 0 and 1 of the first payload byte are passed to ScrollToBlock as two
                    // flags.
                    if (s.ById.TryGetValue(id, out var sto) && len >= 1) ScrollToBlock(s, sto, (p[o] & 1) != 0, (p[o] & 2) != 0);
                    return true;
                case 8:
                    // Op 8 carries an animation kind byte followed by a 16-bit duration, which is
                    // 0 for the kind's default.
                    if (s.ById.TryGetValue(id, out var ao) && len >= 3) StartAnim(ao, p[o], U16(p, o + 1));
                    return true;
                // Unknown ops return true so that the patch stream goes on.
                default: return true;
            }
        }

        /// <summary>Virtual list row patch — mode 2 deletes, 1 inserts, anything else overwrites. false means the scene went over its cap.</summary>
        private bool VRows(SceneTree s, SBlock v, byte[] p, int o, int end)
        {
            // The 7-byte header is a mode byte, a 32-bit start index and a 16-bit count. A shorter
            // payload is ignored.
            if (o + 7 > end) return true;
            v.Rows ??= new List<SBlock>();
            // at is limited to VMaxRows, so a huge index cannot grow the list without bound.
            byte mode = p[o]; int at = (int)Math.Min(U32(p, o + 1), VMaxRows); int n = U16(p, o + 5);
            o += 7;
            var before = v.Rows.Count;
            if (mode == 2)
            {
                if (at >= before) return true;
                // A delete is limited to the rows that exist. For example, 10 rows with at 8 and n
                // 5 delete 2.
                int del = Math.Min(n, before - at);
                // RowDrop runs before removal so that ById and Bytes lose the rows' blocks too.
                // Null placeholder slots are skipped.
                for (int k = at; k < at + del; k++) { var r = v.Rows[k]; if (r != null) RowDrop(s, r); }
                v.Rows.RemoveRange(at, del);
                // An anchor after the removed span shifts back by del, and an anchor inside the
                // span moves to at.
                if (v.AnchorRow >= at + del) v.AnchorRow -= del; else if (v.AnchorRow >= at) v.AnchorRow = at;
                SelShift(v, at, -del); v.RowsW = -1;
                return true;
            }
            var recs = new List<SBlock>();
            for (int r = 0; r < n; r++)
            {
                // Each row record is prefixed by a 16-bit length. A truncated or empty record
                // stops reading and keeps the rows parsed so far.
                if (o + 2 > end) break; int len = U16(p, o); o += 2;
                var parsed = ReadRecords(p, o, end, len); if (parsed.Count == 0) break;
                // o advances by the parsed blocks' Bytes total rather than by len.
                o += parsed.Sum(x => x.Bytes);
                // The first record is the row's root and hangs directly under the list.
                var rm = parsed[0]; rm.Parent = v; rm.ParentId = v.Id; rm.Depth = v.Depth + 1;
                for (int i = 1; i < parsed.Count; i++)
                {
                    int pid = parsed[i].ParentId;
                    // ParentId inside a row is a 1-based index of an earlier record. Out-of-range
                    // values leave the block unattached to any Kids list.
                    if (pid < 1 || pid > i) continue;
                    var par = parsed[pid - 1]; parsed[i].Parent = par; parsed[i].ParentId = par.Id; parsed[i].Depth = par.Depth + 1;
                    // Nesting deeper than 32 stops the patch with false before the row is added to
                    // the list.
                    if (parsed[i].Depth > 32) return false;
                    par.Kids.Add(parsed[i]);
                }
                foreach (var b2 in parsed)
                {
                    // Nonzero ids are registered, a later duplicate replacing an earlier one, and
                    // bytes are counted. Each block's Value, Cur, Index, On and any start
                    // animation are set from its properties, with the caret at the end of the
                    // value.
                    if (b2.Id != 0) s.ById[b2.Id] = b2;
                    s.Bytes += b2.Bytes;
                    b2.Value = b2.S(81); b2.Cur = b2.Value.Length;
                    b2.Index = b2.U(83, 0);
                    b2.On = b2.Flag(84);
                    if (b2.Has(93)) StartAnim(b2, (byte)b2.U(93, 0), b2.U(143, 0));
                }
                // The byte cap is checked after each row, so one oversized row fails the whole
                // patch.
                if (s.Bytes > SceneMaxBytes) return false;
                recs.Add(rm);
            }
            // slots not received yet are left empty
            while (v.Rows.Count < at) v.Rows.Add(null);
            if (mode == 1)
            {
                // In insert mode, an anchor at or after at shifts by the inserted count, unless
                // the rows were appended past the old end.
                v.Rows.InsertRange(at, recs);
                if (v.AnchorRow >= at && at < before) v.AnchorRow += recs.Count;
                SelShift(v, at, recs.Count);
                // Rows appended at the end while the list is not AtEnd and has flag 38 add to
                // NewCount.
                if (at >= before && !v.AtEnd && v.Flag(38)) v.NewCount += recs.Count;
            }
            else
            {
                // Overwrite mode replaces existing slots, dropping the old rows from the index
                // first. Rows past the current end are appended.
                for (int i = 0; i < recs.Count; i++)
                    if (at + i < v.Rows.Count) { var old = v.Rows[at + i]; if (old != null) RowDrop(s, old); v.Rows[at + i] = recs[i]; }
                    else v.Rows.Add(recs[i]);
            }
            v.RowsW = -1;
            return true;
        }

        /// <summary>Removes a row and its children from the scene index.</summary>
        private static void RowDrop(SceneTree s, SBlock b)
        {
            // The ById entry is removed only if it still points to this block, so a newer block
            // with the same id is kept.
            if (b.Id != 0 && s.ById.TryGetValue(b.Id, out var cur) && ReferenceEquals(cur, b)) s.ById.Remove(b.Id);
            s.Bytes -= b.Bytes;
            // Each child is dropped recursively, which subtracts its bytes and removes its id in
            // the same way.
            foreach (var k in b.Kids) RowDrop(s, k);
        }

        /// <summary>Shifts the selection indices from at onward by by.</summary>
        private static void SelShift(SBlock v, int at, int by)
        {
            if (v.Sel.Count == 0) return;
            // Indices at or after at move by by; on a delete, indices inside the removed span and
            // any that go negative are dropped.
            var sh = v.Sel.Where(i => by > 0 || i < at || i >= at - by).Select(i => i >= at ? i + by : i).Where(i => i >= 0).ToList();
            // For example, a delete at 2 with by −3 turns the selection {1, 3, 6} into {1, 3}: 1
            // is kept, 3 lies in the removed 2..4 and is dropped, and 6 becomes 3.
            v.Sel.Clear(); foreach (var x in sh) v.Sel.Add(x);
        }

        /// <summary>The total row count of the virtual list.</summary>
        private int VTotal(SBlock v) => Math.Min(Math.Max(v.U(119, 0), v.Rows?.Count ?? 0), VMaxRows);

        // ---- effects ----
        // time-based (not frame counting)

        /// <summary>Starts an animation — ms=0 means the kind's default.</summary>
        private void StartAnim(SBlock b, byte kind, int ms)
        {
            // Starting an animation replaces any current one on the block and restarts its clock.
            b.Anim = kind; b.AnimAt = DateTime.UtcNow;
            // Default durations are 450 ms for kind 1, 2600 for kind 2, 900 for kind 3 and 320 for
            // kind 4, and 400 for any other kind.
            b.AnimMs = ms > 0 ? ms : kind switch { 1 => 450, 2 => 2600, 3 => 900, 4 => 320, _ => 400 };
            Redraw();
        }

        /// <summary>Effect progress 0…1 (1 when stopped).</summary>
        private static double AnimT(SBlock b)
        {
            if (b.Anim == 0) return 1;
            // Math.Max guards against a zero duration, and the later Max with 0 covers a start
            // time that lies in the future.
            double t = (DateTime.UtcNow - b.AnimAt).TotalMilliseconds / Math.Max(b.AnimMs, 1);
            // Reaching the end clears Anim, so reading progress during drawing is what finishes an
            // effect.
            if (t >= 1) { b.Anim = 0; return 1; }
            return Math.Max(t, 0);
        }

        /// <summary>Pushes the effect transforms — returns how many were pushed.</summary>
        private int AnimPush(DrawingContext dc, SBlock b)
        {
            if (b.Anim == 0) return 0;
            double t = AnimT(b);
            // An effect that has just finished pushes nothing, so the caller pops nothing.
            if (t >= 1) return 0;
            var ctr = b.Box;
            switch (b.Anim)
            {
                case 1: // pop: appears rising from below
                    // The pop offset eases out as (1−t)² × 14u, so t 0.5 gives 3.5u. Opacity
                    // reaches 1 at t = 0.625.
                    double a = 1 - t, dy = a * a * 14 * _u;
                    // The offset is rounded to whole device pixels through _dpi.
                    dc.PushTransform(new TranslateTransform(0, Math.Round(dy * _dpi) / _dpi)); // pixel snap
                    dc.PushOpacity(Math.Min(t * 1.6, 1));
                    // The caller must pop exactly the returned count after drawing the block.
                    return 2;
                case 5: // fade
                    dc.PushOpacity(t);
                    return 1;
                case 4: // pulse
                    // The pulse scales about the block's centre and peaks at 1.28 when t is 0.5.
                    double s = 1 + 0.28 * Math.Sin(t * Math.PI);
                    dc.PushTransform(new ScaleTransform(s, s, ctr.X + ctr.Width / 2, ctr.Y + ctr.Height / 2));
                    return 1;
                // Kinds without a case here, such as 2 and 3, push no transform.
                default: return 0;
            }
        }
    }
}
