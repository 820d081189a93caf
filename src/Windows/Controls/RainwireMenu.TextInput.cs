using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    // ---- The painter ---------------------------------------------------------------------

    /// A text field: its box, chips, an optional length counter, the hint, the
    /// (wrapped or scrolled) text with pipe-colored runs, and the blinking caret.
    private void DrawInput(DrawingContext dc, SceneTree s, SBlock b)
    {
        double u = _u, su = SU, size = SSize;
        Rect box = b.Box;
        bool focused = Focused(s, b), multi = b.Flag(79);
        Color bg = Ucol(b, 12) ?? Scol(Sc.FieldBg);
        Color fg = Ucol(b, 11) ?? Scol(Sc.FieldFg);
        double rad = _st.SelRadius * u;
        var pen = new Pen(B(focused ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 150)), (focused ? 1.5 : 1) * u);
        pen.Freeze();
        // The box is painted unless the field sets colour 146 and that colour does not resolve.
        if (!b.Has(146) || Ucol(b, 146) is not null)
            dc.DrawRoundedRectangle(B(focused ? bg : WithA(bg, 220)), pen, Inset(box, 0.5 * u), rad, rad);

        // Chips sit at the start of the field, the text follows them.
        double x = box.X + 0.5 * su;
        foreach (var chip in b.Kids)
        {
            if (chip.Kind != 30 || chip.Flag(1)) continue;
            Size cs = ChipSize(chip);
            // Single-line chips are centred vertically; in a multi-line field they sit at the top,
            // level with the first line of text.
            chip.Box = R(x, box.Y + (multi ? 0.3 * su : (box.Height - cs.Height) / 2), cs.Width, cs.Height);
            chip.Pass = s.Pass;
            chip.Clip = box;
            DrawChip(dc, chip);
            x += cs.Width + 0.35 * su;
        }

        // The counter: bytes against a byte limit, else characters against a length.
        int max = b.U(105, 0) > 0 ? b.U(105, 0) : b.U(77, 0);
        double right = box.Right - 0.5 * su;
        if (b.Flag(107) && max > 0)
        {
            int count = b.U(105, 0) > 0 ? Utf8Len(b.Value) : RuneCount(b.Value);
            // Without an explicit warning level the counter turns amber at 90% of the limit, e.g.
            // 45 of 50, and red at the limit.
            int warn = b.Has(108) ? b.U(108, 0) : max * 9 / 10;
            Color cc = count >= max ? Color.FromRgb(255, 85, 85)
              : count >= warn ? Color.FromRgb(255, 184, 77) : Scol(Sc.Dim);
            FormattedText ct = Text($"{count}/{max}", Ui, SmallSize, cc);
            dc.DrawText(ct, new Point(right - ct.Width,
              multi ? box.Bottom - ct.Height - 0.25 * su : MidY(ct, Ui, SmallSize, box.Y, box.Height)));
            // The counter's width plus a gap is taken from the text area so typing never runs
            // under it.
            right -= ct.Width + 0.5 * su;
        }

        Rect area = R(x, box.Y, Math.Max(right - x, 1), box.Height);
        bool caret = focused && !_waiting
          && ((DateTime.UtcNow - _caretAt).TotalMilliseconds < 600 || (long)(Now / 530) % 2 == 0);
        bool secret = b.Flag(78);
        string shown = secret ? new string('•', RuneCount(b.Value)) : b.Value;
        // In a secret field the caret index counts runes, because each rune shows as one bullet;
        // b.Cur is a char index, so a surrogate pair before the caret would otherwise move it two
        // bullets.
        int cur = secret ? RuneCount(b.Value[..Math.Min(b.Cur, b.Value.Length)]) : Math.Min(b.Cur, b.Value.Length);
        Typeface face = b.Flag(118) ? Mono : Ui;
        dc.PushClip(new RectangleGeometry(area));
        if (b.Value.Length == 0 && b.S(76) is { Length: > 0 } hint)
        {
            FormattedText ht = Fit(hint, face, size, Scol(Sc.Dim), Math.Max(area.Width, 1));
            dc.DrawText(ht, new Point(area.X, multi ? box.Y + 0.3 * su : MidY(ht, face, size, box.Y, box.Height)));
        }

        double lineH = FontH(face, size) + 2 * u;
        // The wrap is stored on the block because InputKey reads VLines to decide whether up/down
        // leave the field's lines for history.
        var wrap = multi ? (b.VLines = WrapValue(b, shown, face, size, area.Width - 4 * u)) : null;
        string[] lines = wrap is not null
          ? wrap.Select(l => shown[l.Item1..l.Item2]).ToArray()
          : shown.Split('\n');
        // For a single line this counts newlines before the caret, so a pasted newline still puts
        // the caret on the right row.
        int line = wrap is not null ? VLineOf(wrap, cur) : shown[..cur].Count(c => c == '\n');
        int lineStart = wrap is not null ? wrap[line].Item1 : shown[..cur].LastIndexOf('\n') + 1;
        double top = multi ? box.Y + 0.3 * su : 0;
        if (multi)
        {
            // Keep the caret's line in view.
            double at = line * lineH, view = Math.Max(box.Height - 0.6 * su, lineH);
            // The scroll moves only when the caret's line falls out of view, so it scrolls the
            // least needed in either direction.
            if (at - b.Scroll > view - lineH) b.Scroll = at - (view - lineH);
            if (at < b.Scroll) b.Scroll = at;
            b.Scroll = Math.Max(b.Scroll, 0);
        }

        // A single line scrolls sideways so the caret stays visible.
        double caretX = TextW(shown[lineStart..cur], face, size);
        // Sideways scroll is the overflow of the caret past the usable width, e.g. caretX 130 in a
        // 100-wide area with 4 units reserved shifts the text left by 34. Multi-line fields also
        // compute it, but their wrap width keeps the caret inside, so the shift stays 0.
        double shift = caretX > area.Width - 4 * u ? caretX - (area.Width - 4 * u) : 0;
        bool pipes = b.Flag(106) && !secret;
        for (int i = 0; i < lines.Length; i++)
        {
            string ln = lines[i];
            // An empty line is drawn as a space so the FormattedText has a height and highlight
            // geometry has something to measure.
            FormattedText t = Text(ln.Length > 0 ? ln : " ", face, size, fg);
            if (pipes)
                foreach (var run in PipeRuns(ln, fg))
                    if (run.Item2 > 0) t.SetForegroundBrush(B(run.Item3), run.Item1, run.Item2);
            double y = multi ? top + i * lineH - b.Scroll : MidY(t, face, size, box.Y, box.Height);
            // Lines wholly outside the box are skipped; the clip would hide them, but this saves
            // building their highlights.
            if (multi && (y + lineH < box.Y || y > box.Bottom)) continue;
            if (pipes)
                foreach (var run in PipeRuns(ln, fg))
                    if (run.Item4 is Color hl && run.Item2 > 0
                      && t.BuildHighlightGeometry(new Point(area.X - shift, y), run.Item1, run.Item2) is { } geo)
                        dc.DrawGeometry(B(hl), null, geo);
            dc.DrawText(t, new Point(area.X - shift, y));
        }
        if (caret)
        {
            double cy = multi ? top + line * lineH - b.Scroll + 2 * u : box.Y + 0.3 * su;
            dc.DrawRectangle(B(Scol(Sc.Focus)), null,
              R(area.X - shift + caretX, cy, 2 * u, multi ? lineH - 4 * u : box.Height - 0.6 * su));
        }
        // The text origin and line height are kept for hit-testing clicks against the same layout
        // that was painted.
        b.TextX = area.X - shift;
        b.TextY = multi ? top - b.Scroll : box.Y;
        b.LineH = lineH;
        dc.Pop();
    }

    // ---- Keyboard + the open menu's mouse model -------------------------------------------

    /// The key's nudge= name: ctrl+/shift+ prefixes over a short key word.
    private static string KeyName(Key key, bool ctrl, bool shift)
    {
        string n = key switch
        {
            >= Key.F1 and <= Key.F12 => "f" + ((int)key - (int)Key.F1 + 1),
            >= Key.A and <= Key.Z => ((char)('a' + (key - Key.A))).ToString(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            Key.Enter => "enter", Key.Delete => "delete", Key.Back => "backspace",
            Key.Escape => "esc", Key.Tab => "tab", Key.Up => "up", Key.Down => "down",
            Key.Left => "left", Key.Right => "right", Key.PageUp => "pgup", Key.PageDown => "pgdn",
            Key.Home => "home", Key.End => "end",
            _ => "",
        };
        // shift+ is only added to named keys; for a single letter or digit the shift is already in
        // the character typed.
        return (ctrl ? "ctrl+" : "") + (shift && n.Length > 1 ? "shift+" : "") + n;
    }

    private bool InputKey(SceneTree s, SBlock b, Key key, bool ctrl, bool shift)
    {
        // A nudge= that names the key sends it to the scene (empty+x only when empty).
        string kn = KeyName(key, ctrl, shift);
        foreach (string nu in b.Strs(113))
        {
            bool empty = nu.StartsWith("empty+", StringComparison.Ordinal);
            // An "empty+" nudge matches only while the field is empty, so it acts as a shortcut
            // without taking a key from typed text.
            if ((empty ? nu[6..] : nu) != kn || empty && b.Value.Length > 0) continue;
            // Function keys past F1 travel by their own number.
            if (FnFor(key) > 1) SceneSendKeyX(s, $"fn={FnFor(key)}");
            else SceneSendKey(s, VkFor(key), (Keyboard.Modifiers & ModifierKeys.Alt) != 0,
              ctrl, CharFor(key), SceneFieldsB64(s));
            return true;
        }
        // An open menu takes the keys first (up/down, Enter or Tab picks, Esc closes).
        SBlock? mu = OpenMenuFor(s, b);
        if (mu is not null)
        {
            var rows = mu.Kids.Where(k => k.Kind == 20 && !k.Flag(1)).ToList();
            if (rows.Count > 0)
            {
                // With no row highlighted the first row counts as current, so Down moves to the
                // second row.
                int at = Math.Max(rows.FindIndex(k => k.On), 0);
                switch (key)
                {
                    case Key.Up:
                        rows[at].On = false;
                        // Adding rows.Count before the modulo keeps the index non-negative, so Up
                        // from the first row wraps to the last.
                        rows[(at + rows.Count - 1) % rows.Count].On = true;
                        return true;
                    case Key.Down:
                        rows[at].On = false;
                        rows[(at + 1) % rows.Count].On = true;
                        return true;
                    case Key.Tab:
                    case Key.Enter:
                        CompletePick(s, b, rows[at]);
                        return true;
                    case Key.Escape:
                        mu.Closed = true;
                        return true;
                }
            }
        }
        // Tab completes the word: from the field's own list, or by asking the client.
        if (key == Key.Tab && !ctrl && b.U(109, 0) != 0)
        {
            string word = CompleteWord(b);
            if (word.Length > 0)
            {
                if (b.U(109, 0) == 2) CompleteLocal(b, word);
                else CompleteAsk(b);
                return true;
            }
        }
        // Per-field history over up/down — single-line always, multi-line only
        // off the first or last line.
        if (b.U(111, 0) > 0 && !ctrl && (key is Key.Up or Key.Down))
        {
            if (b.Flag(79))
            {
                var lines = b.VLines;
                if (lines is { Count: > 0 })
                {
                    int at = VLineOf(lines, Math.Min(b.Cur, b.Value.Length));
                    // Up/Down inside a multi-line text move the caret between lines; history is
                    // used only from the first or last visual line.
                    if (key == Key.Up && at > 0 || key == Key.Down && at < lines.Count - 1) return false;
                }
                else
                {
                    // Without a wrap yet, real newlines decide whether the caret is on the first
                    // or last line.
                    if (key == Key.Up && b.Value[..Math.Min(b.Cur, b.Value.Length)].Contains('\n')) return false;
                    if (key == Key.Down && b.Value[Math.Min(b.Cur, b.Value.Length)..].Contains('\n')) return false;
                }
            }
            // Up/Down are still consumed when the history is empty so the caret does not jump.
            if (b.History.Count == 0) return true;
            // Leaving the draft (HistAt -1) saves the typed text, which Down past the newest entry
            // brings back.
            if (b.HistAt < 0) b.Draft = b.Value;
            b.HistAt = key == Key.Up ? (b.HistAt < 0 ? b.History.Count - 1 : Math.Max(b.HistAt - 1, 0))
              : (b.HistAt < 0 ? -1 : b.HistAt + 1 >= b.History.Count ? -1 : b.HistAt + 1);
            b.Value = b.HistAt < 0 ? b.Draft : b.History[b.HistAt];
            b.Cur = b.Value.Length;
            FieldChanged(b);
            return true;
        }
        return false;
    }

    // The function key's number, 0 for any other key.
    private static int FnFor(Key key) => key switch
    {
        >= Key.F1 and <= Key.F12 => (int)key - (int)Key.F1 + 1, _ => 0,
    };

    // The Mac-style key code the sender delivers for the key.
    private static int VkFor(Key key) => key switch
    {
        Key.Left => 1, Key.Right => 2, Key.Up => 6, Key.Down => 7, Key.Delete => 3, Key.Back => 4,
        Key.Tab => 5, Key.Enter => 9, Key.PageUp => 10, Key.PageDown => 11,
        Key.Home => 12, Key.End => 13,
        Key.F1 => 8, // NSF1FunctionKey
        _ => 0,
    };

    private static int CharFor(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 'a' + (key - Key.A),
        >= Key.D0 and <= Key.D9 => '0' + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => '0' + (key - Key.NumPad0),
        _ => 0,
    };

    /// Inserts typed or pasted text: an empty field's one-key shortcuts go to the
    /// scene, a byte limit cuts the text, history resets, completions are asked again.
    private bool InputText(SceneTree s, SBlock b, string text)
    {
        if (b.Value.Length == 0 && text.Length == 1)
            foreach (string nu in b.Strs(113))
            {
                const string pfx = "empty+";
                // The typed character is lowered before comparing, so a shifted letter still
                // triggers its "empty+" shortcut.
                if (nu == pfx + char.ToLowerInvariant(text[0]))
                {
                    SceneSendKey(s, 0, false, false, text[0], null);
                    return true;
                }
            }
        // The most that fits the byte limit, whole runes only.
        int cap = b.U(105, 0);
        if (cap > 0)
        {
            var keep = new System.Text.StringBuilder();
            foreach (Rune r in text.EnumerateRunes())
            {
                // Whole runes are kept until the next one would pass the cap, so a multi-byte
                // character is never split.
                if (Utf8Len(b.Value) + System.Text.Encoding.UTF8.GetByteCount(keep.ToString()) + r.Utf8SequenceLength > cap) break;
                keep.Append(r.ToString());
            }
            text = keep.ToString();
        }
        // HistAt is reset only after an insert succeeds, so a refused insert leaves history
        // browsing as it was.
        if (text.Length == 0 || !FieldInsert(b, text)) return false;
        b.HistAt = -1;
        b.Draft = "";
        FieldChanged(b);
        // A trigger character asks for completions.
        if (b.U(109, 0) == 1 && b.Has(110)
          && text.EnumerateRunes().Any(r => r.Value == (int)b.U32(110))) CompleteAsk(b);
        else if (OpenMenuFor(s, b) is not null)
        {
            // A menu already open is asked again for the grown word.
            string? word = CompleteWord(b);
            if (word is { Length: > 0 }) CompleteAsk(b);
        }
        return true;
    }

    /// The word before the caret (back to the nearest space); marks where it starts.
    private static string CompleteWord(SBlock b)
    {
        int end = Math.Min(b.Cur, b.Value.Length), at = end;
        while (at > 0 && !char.IsWhiteSpace(b.Value[at - 1])) at--;
        b.CompleteAt = at;
        return b.Value[at..end];
    }

    /// Asks the client for completions of the field's word.
    private void CompleteAsk(SBlock b)
    {
        if (b.Id == 0) return;
        string word = CompleteWord(b);
        Reply($"Complete;id={b.Id};q={Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(word))}");
    }

    // The local cycle: the draft is the typed stem; Tab steps through all matching words.
    private void CompleteLocal(SBlock b, string word)
    {
        string[] all = b.Strs(82);
        // The stem stays the originally typed prefix while Tab cycles, so each step matches
        // against what the user typed, not the last pick.
        string stem = b.Draft.Length > 0 && word.StartsWith(b.Draft, StringComparison.OrdinalIgnoreCase) ? b.Draft : word;
        var matches = all.Where(o => o.StartsWith(stem, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) return;
        // If the current word is not among the matches, FindIndex gives -1 and the pick starts at
        // the first match.
        int at = matches.FindIndex(o => o.Equals(word, StringComparison.OrdinalIgnoreCase));
        string pick = matches[(at + 1) % matches.Count];
        b.Draft = stem;
        b.Value = b.Value[..b.CompleteAt] + pick + b.Value[Math.Min(b.Cur, b.Value.Length)..];
        b.Cur = b.CompleteAt + pick.Length;
        FieldChanged(b);
    }

    /// A menu item replaces its field's word (followed by a space) and closes the menu.
    private void CompletePick(SceneTree s, SBlock b, SBlock item)
    {
        string send = item.S(73);
        // An item with no send text (73) inserts its label (65).
        if (send.Length == 0) send = item.S(65);
        CompleteWord(b); // sets the anchor
        b.Value = b.Value[..b.CompleteAt] + send + " "
          + b.Value[Math.Min(b.Cur, b.Value.Length)..];
        // The caret lands after the added space, ready for the next word.
        b.Cur = b.CompleteAt + send.Length + 1;
        if (OpenMenuFor(s, b) is { } mu) mu.Closed = true;
        FieldChanged(b);
        Redraw();
    }

    /// The newest open menu tied to this field's id.
    private SBlock? OpenMenuFor(SceneTree s, SBlock b) => s.Pops.LastOrDefault(m =>
      m.Kind == 28 && !m.Closed && m.U(132, 0) == b.Id && b.Id != 0);

    /// Paste at the caret: line breaks fold to spaces where needed, and a paste
    /// that had to be cut raises a toast.
    private void InputPaste(SceneTree s, SBlock b)
    {
        if (b.Off || !Clipboard.ContainsText()) return;
        try
        {
            string pasted = Clipboard.GetText().Replace("\r", "");
            // Single-line fields, or fields with 112 set to 1, fold line breaks to single spaces
            // and drop empty lines.
            if (b.U(112, 0) == 1 || !b.Flag(79))
                pasted = string.Join(' ', pasted.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            int before = b.Value.Length;
            InputText(s, b, pasted);
            // A shorter growth than the pasted text means the byte limit or the insert cut it.
            // With line breaks folded this compares lengths after folding.
            if (b.Value.Length - before < pasted.Length)
            {
                _toast = "Pasted text was cut to fit"; _toastUntil = DateTime.UtcNow.AddSeconds(4);
            }
        }
        catch (System.Runtime.InteropServices.COMException) { } // clipboard busy: skip
    }

    // Keeps a submitted value in the field's history, up to its limit.
    private static void InputSubmitted(SBlock b)
    {
        int keep = b.U(111, 0);
        if (keep <= 0 || b.Value.Length == 0) return;
        b.History.Add(b.Value);
        // Only the oldest entry is dropped, so history stays at most 111 entries when one is added
        // at a time.
        if (b.History.Count > keep) b.History.RemoveAt(0);
        b.HistAt = -1;
    }

    // ---- Timers ------------------------------------------------------------------------

    private void SceneTimers(SceneTree s)
    {
        var now = DateTime.UtcNow;
        foreach (var b in s.Order)
        {
            if (b.Pass != s.Pass || b.Id == 0) continue;
            if (b.Kind == 26)
            {
                // A changed value is reported once it has settled for its delay.
                if (b.ChangePending && b.Has(114)
                  && (now - b.ChangedAt).TotalMilliseconds >= b.U(114, 0))
                {
                    b.ChangePending = false;
                    Reply($"Change;id={b.Id};b64={Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(b.Value))}");
                }
                // The periodic save, independent of the settle delay.
                if (b.Has(115) && b.ChangedAt > b.SavedAt
                  && (now - b.SavedAt).TotalSeconds >= b.U(115, 0))
                {
                    b.SavedAt = now;
                    Reply($"Change;id={b.Id};b64={Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(b.Value))}");
                }
            }
            else if (b.Kind == 27)
            {
                // A view's selection is reported after its gesture delay.
                if (!b.SelSent && (now - b.SelAt).TotalMilliseconds >= (b.Has(126) ? b.U(126, 0) : 0))
                {
                    b.SelSent = true;
                    Reply($"Select;id={b.Id};rows={RowList(b.Sel)}");
                }
                // The visible rows (and whether the bottom shows), settled for 300 ms.
                if (b.Flag(124) && !b.SeenSent
                  && (now - b.SeenAt).TotalMilliseconds >= 300 && b.RowY.Count > 0)
                {
                    b.SeenSent = true;
                    // The first visible row is the scroll anchor (without one, the row at the top
                    // of the scrolled view); last grows while the next row starts above the view's
                    // bottom edge.
                    int first = b.AnchorRow;
                    if (first < 0) { first = 0; while (first + 1 < b.RowY.Count && b.RowY[first + 1] <= b.Scroll) first++; }
                    int last = first;
                    while (last + 1 < b.RowY.Count
                      && b.RowY[last + 1] < b.Scroll + b.View) last++;
                    Reply($"Seen;id={b.Id};first={first};last={last};bottom={(b.AtEnd ? 1 : 0)}");
                }
            }
        }
        // The topmost hovered block with a hover delay is asked about once, and
        // again only after the pointer has moved to another block.
        SBlock? hover = null;
        // Searching from the end of the paint order finds the topmost hovered block first.
        for (int i = s.Order.Count - 1; i >= 0 && hover is null; i--)
        {
            var b = s.Order[i];
            if (b.Pass == s.Pass && b.Id != 0 && b.Has(92) && IsHover(b)) hover = b;
        }
        if (!ReferenceEquals(hover, _hoverBlock))
        {
            _hoverBlock = hover;
            _hoverSince = now;
            // Clearing the asked id only when nothing is hovered means returning to the same block
            // after a gap asks again.
            if (hover is null) _hoverAsked = 0;
        }
        if (hover is not null && _hoverAsked != hover.Id
          && (now - _hoverSince).TotalMilliseconds >= hover.U(92, 0))
        {
            _hoverAsked = hover.Id;
            Reply($"Hover;id={hover.Id}");
        }
    }

    /// Collapses selected rows to A-B,C,D runs.
    private static string RowList(System.Collections.Generic.HashSet<int> sel)
    {
        var rows = sel.OrderBy(i => i).ToList();
        var parts = new System.Text.StringBuilder();
        for (int i = 0; i < rows.Count;)
        {
            int end = i;
            while (end + 1 < rows.Count && rows[end + 1] == rows[end] + 1) end++;
            if (parts.Length > 0) parts.Append(',');
            parts.Append(rows[i]);
            // Runs are written as ranges, e.g. {1,2,3,5} gives "1-3,5".
            if (end > i) parts.Append('-').Append(rows[end]);
            i = end + 1;
        }
        return parts.ToString();
    }

    // ---- Layout: pops place near their opener --------------------------------------------

    private void LayoutPops(SceneTree s, Rect space)
    {
        void Walk(SBlock p)
        {
            foreach (var kid in p.Kids)
            {
                if (kid.Flag(1)) continue;
                if (IsPop(kid.Kind))
                {
                    // A drawer (31) shows when open or pinned by 138; other pops show when opened,
                    // or when tied to a field (132) and not hidden (131) or closed.
                    bool shown = kid.Kind == 31
                      ? (kid.Open || kid.Flag(138)) && !kid.Closed
                      : kid.Open || (kid.Has(132) && !kid.Flag(131) && !kid.Closed);
                    if (shown) s.Pops.Add(kid);
                }
                else Walk(kid);
            }
            if (p.Rows is not null)
                foreach (var row in p.Rows)
                    if (row is not null) Walk(row);
        }
        // Pops are collected fresh each layout, in tree order, so later pops lie above earlier
        // ones.
        s.Pops.Clear();
        Walk(s.Top);
        foreach (var m in s.Pops)
        {
            // A drawer pane spans the whole height at one edge.
            if (m.Kind == 31)
            {
                // A drawer is at least 16 units and at most 85% of the space wide.
                double pw = Math.Min(Math.Max(SMeasure(m, space.Width * 0.8).Width, 16 * SU),
                  space.Width * 0.85);
                Rect pr = m.U(133, 0) == 2
                  ? R(space.Right - pw, space.Y, pw, space.Height)
                  : R(space.X, space.Y, pw, space.Height);
                SArrangePop(s, m, pr, space);
                continue;
            }
            var mz = SMeasure(m, Math.Min(space.Width * 0.6, 40 * SU));
            double w = Math.Max(mz.Width, m.Kind == 28 ? 10 * SU : 0);
            double h = Math.Min(mz.Height, space.Height - SU);
            // A pop tied to a block opens by that block; otherwise at its press point; otherwise
            // by its parent or the whole space.
            Rect src = m.Has(132) && s.ById.TryGetValue((ushort)m.U(132, 0), out var o)
              ? o.Box
              : m.Open && m.OpenAt != default(Point)
                ? new Rect(m.OpenAt, new Size(1, 1)) // opened at a press point
                : m.Parent?.Box ?? space;
            double x = src.X, y = src.Bottom + 0.2 * SU; // default: below the opener
            switch (m.U(133, 0))
            {
                case 1: y = src.Y - h - 0.2 * SU; break;
                case 2: x = src.Right + 0.2 * SU; y = src.Y; break;
                case 3: x = src.X - w - 0.2 * SU; y = src.Y; break;
            }
            // A pop that would run off the bottom flips above its opener before the final clamp.
            if (y + h > space.Bottom) y = src.Y - h - 0.2 * SU;
            // The Max keeps the clamp range valid when the pop is wider than the space; it then
            // aligns to the left edge.
            x = Math.Clamp(x, space.X, Math.Max(space.Right - w, space.X));
            y = Math.Clamp(y, space.Y, Math.Max(space.Bottom - h, space.Y));
            SArrangePop(s, m, R(x, y, w, h), space);
        }
    }

    private void SArrangePop(SceneTree s, SBlock m, Rect r, Rect space)
    {
        // Setting Pass marks the pop as laid out this pass, which the timers and painter check.
        m.Pass = s.Pass; m.Box = r; m.Clip = space; m.Off = m.Flag(2);
        s.Order.Add(m);
        Rect inner = Inset(r, 0.4 * SU);
        m.Inner = inner;
        // A pop's content lays out within the whole space.
        ArrangeFlex(s, m, inner, false, space);
    }
}
