/*
 * Lays out and patches the v2 components, mainly the virtualized list (kind 27). NaturalV2 and
 * ChipSize answer measure requests. ScenePatchV2 applies server patches: row insert, remove or
 * replace, scroll-to-block, and animation start. VRows parses row records into block subtrees and
 * registers them in the scene's id map and byte total, and RowDrop undoes that. SelShift and the
 * anchor row keep the selection and the scroll position following edits. ArrangeVList measures
 * every row, computes offsets and scroll limits, arranges only rows near the view, and replies to
 * the server to ask for missing or older rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu
{
    // v2 components ------------------------------------------------------

    // Layout answer by kind. Fixed height when > 0.
    private Size NaturalV2(SBlock b, double inner, double fixH)
    {
        double U = SU;
        switch (b.Kind)
        {
            case 26:
            {
                // A multi-line field (flag 79) is 0.6 units plus lines × FieldLineH tall, with
                // lines taken from field 66 (default 3, minimum 1). A single-line field is 1.8
                // units. Width is always 16 units.
                int lines = b.Flag(79) ? Math.Max(b.U(66, 3), 1) : 1;
                return new Size(16 * U, b.Flag(79) ? 0.6 * U + lines * FieldLineH()
                                                   : 1.8 * U);
            }
            case 27:
                // An unbounded width falls back to 24 units, and a positive fixH overrides the
                // default height of 8 units.
                return new Size(double.IsInfinity(inner) ? 24 * U : inner,
                                fixH > 0 ? fixH : 8 * U);
            case 32:
                return new Size(double.IsInfinity(inner) ? 24 * U : inner,
                                fixH > 0 ? fixH : 12 * U);
            case 30:
                return ChipSize(b);
            default: // 28, 29, 31: containers, no natural size
                return new Size(0, 0);
        }
    }

    private Size ChipSize(SBlock b)
    {
        // Width adds up padding, an optional icon (89 or 144) with a gap only when text or a count
        // follows, the label, the count from 137 with a gap after the label, and one trailing unit
        // for flag 136.
        double u = SU, h = u * 1.35, pad = 0.9 * u;
        string label = b.S(65);
        double w = pad;
        if (b.Has(89) || b.Has(144))
            w += u + (label.Length > 0 || b.Has(137) ? 0.3 * u : 0);
        if (label.Length > 0) w += TextW(label, UiBold, SmallSize);
        if (b.Has(137))
            w += TextW(b.U(137, 0).ToString(), UiBold, SmallSize)
                 + (label.Length > 0 ? 0.35 * u : 0);
        if (b.Flag(136)) w += u;
        return new Size(w, h);
    }

    // Row patch (op 6): 1 inserts, 2 removes, anything else replaces.
    private bool ScenePatchV2(SceneTree s, byte op, ushort id, byte[] p, int o, int len)
    {
        int end = o + len;
        switch (op)
        {
            case 6:
                // A missing block or a non-list block is accepted and ignored. A false from VRows
                // rejects the patch.
                return !s.ById.TryGetValue(id, out var list) || list.Kind != 27
                       || VRows(s, list, p, o, end);
            case 7:
                // Bit 0 of the first payload byte centres the block, and bit 1 flashes it.
                if (s.ById.TryGetValue(id, out var target) && len >= 1)
                    ScrollToBlock(s, target, (p[o] & 1) != 0, (p[o] & 2) != 0);
                return true;
            case 8:
                // The payload is a kind byte followed by a 16-bit duration.
                if (s.ById.TryGetValue(id, out var anim) && len >= 3)
                    StartAnim(anim, p[o], U16(p, o + 1));
                return true;
            default:
                return true;
        }
    }

    private bool VRows(SceneTree s, SBlock v, byte[] p, int o, int end)
    {
        // The header is 7 bytes: a mode byte, a 32-bit row index and a 16-bit count. A shorter
        // payload is ignored.
        if (o + 7 > end) return true;
        v.Rows ??= new();
        byte mode = p[o];
        int at = (int)Math.Min(U32(p, o + 1), (uint)VMaxRows);
        int count = U16(p, o + 5);
        o += 7;
        int had = v.Rows.Count;
        if (mode == 2)
        {
            if (at >= had) return true;
            // The removal is clipped to the rows present. For example, with 10 rows, at = 8 and
            // count = 5, only 2 rows go.
            int n = Math.Min(count, had - at);
            for (int i = at; i < at + n; i++)
                if (v.Rows[i] is { } gone) RowDrop(s, gone);
            v.Rows.RemoveRange(at, n);
            // An anchor after the removed range shifts back, so 12 becomes 10 with at = 3 and n =
            // 2. An anchor inside the range snaps to at.
            if (v.AnchorRow >= at + n) v.AnchorRow -= n;
            else if (v.AnchorRow >= at) v.AnchorRow = at;
            SelShift(v, at, -n);
            // -1 forces every row to be re-measured at the next arrange.
            v.RowsW = -1;
            return true;
        }
        var rows = new List<SBlock>();
        for (int k = 0; k < count && o + 2 <= end; k++)
        {
            // Each row is a 16-bit byte size followed by records, and the first record is the
            // row's root.
            int size = U16(p, o);
            o += 2;
            var recs = ReadRecords(p, o, end, size);
            if (recs.Count == 0) break;
            o += recs.Sum(r => r.Bytes);
            var root = recs[0];
            root.Parent = v;
            root.ParentId = v.Id;
            root.Depth = v.Depth + 1;
            for (int q = 1; q < recs.Count; q++)
            {
                int pi = recs[q].ParentId;
                // ParentId is a 1-based index among the earlier records of the same row.
                // Out-of-range values leave the record unattached.
                if (pi < 1 || pi > q) continue;
                var up = recs[pi - 1];
                recs[q].Parent = up;
                recs[q].ParentId = up.Id;
                recs[q].Depth = up.Depth + 1;
                // Nesting deeper than 32 levels rejects the whole patch.
                if (recs[q].Depth > 32) return false;
                up.Kids.Add(recs[q]);
            }
            foreach (var y in recs)
            {
                // Id 0 is never mapped, and a repeated id overwrites the earlier entry.
                if (y.Id != 0) s.ById[y.Id] = y;
                s.Bytes += y.Bytes;
                // Initial state is read from the fields: value from 81 with the cursor at its end,
                // index from 83, on from 84, and an animation from 93 with its duration from 143.
                y.Value = y.S(81);
                y.Cur = y.Value.Length;
                y.Index = y.U(83, 0);
                y.On = y.Flag(84);
                if (y.Has(93)) StartAnim(y, (byte)y.U(93, 0), y.U(143, 0));
            }
            // Going over the scene byte budget rejects the patch.
            if (s.Bytes > SceneMaxBytes) return false;
            rows.Add(root);
        }
        while (v.Rows.Count < at) v.Rows.Add(null!);
        if (mode == 1)
        {
            v.Rows.InsertRange(at, rows);
            // The anchor shifts only when rows go in before existing ones.
            if (v.AnchorRow >= at && at < had) v.AnchorRow += rows.Count;
            SelShift(v, at, rows.Count);
            // Rows appended while a flag-38 list is scrolled away from the end are counted as new.
            if (at >= had && !v.AtEnd && v.Flag(38)) v.NewCount += rows.Count;
        }
        else
        {
            // Replace overwrites from at onward, dropping the old rows, and appends any rows past
            // the end.
            for (int z = 0; z < rows.Count; z++)
            {
                if (at + z < v.Rows.Count)
                {
                    if (v.Rows[at + z] is { } old) RowDrop(s, old);
                    v.Rows[at + z] = rows[z];
                }
                else v.Rows.Add(rows[z]);
            }
        }
        v.RowsW = -1;
        return true;
    }

    private static void RowDrop(SceneTree s, SBlock b)
    {
        // The entry is unmapped only if the map still points at this block, so a newer block with
        // the same id stays registered.
        if (b.Id != 0 && s.ById.TryGetValue(b.Id, out var cur) && ReferenceEquals(cur, b))
            s.ById.Remove(b.Id);
        s.Bytes -= b.Bytes;
        foreach (var kid in b.Kids) RowDrop(s, kid);
    }

    // Selected row indices follow inserts and removals; removed rows
    // leave the selection.
    private static void SelShift(SBlock v, int at, int by)
    {
        if (v.Sel.Count == 0) return;
        // Example: Sel {1,4,6} with a removal at 3 of 2 drops 4 and moves 6 to 4, giving {1,4}. An
        // insert of 3 at 2 gives {1,7,9}.
        var moved = v.Sel.Where(i => by > 0 || i < at || i >= at - by)
                         .Select(i => i >= at ? i + by : i)
                         .Where(i => i >= 0)
                         .ToList();
        v.Sel.Clear();
        foreach (int i in moved) v.Sel.Add(i);
    }

    /// <summary>
    /// Uses the larger of the server's count (119) and the loaded rows, capped at VMaxRows.
    /// </summary>
    private int VTotal(SBlock v) =>
        Math.Min(Math.Max(v.U(119, 0), v.Rows?.Count ?? 0), VMaxRows);

    // Virtualized list: rows are measured when the width or the scene
    // changes so scroll math is over everything, bodies layout only for
    // what's near view.
    private void ArrangeVList(SceneTree s, SBlock v, Rect view, Rect clip)
    {
        v.Rows ??= new();
        int total = VTotal(v);
        // Unloaded rows use field 120 (default 1.6) in units as their height.
        double t0 = v.Has(120) ? v.F(120, 0) : 1.6;
        double defaultH = t0 * SU;
        double w = view.Width - 10 * _u;
        // A width change over 0.25 re-measures every row. Otherwise only rows whose MGen lags the
        // scene generation are measured.
        bool widthChanged = Math.Abs(v.RowsW - w) > 0.25;
        while (v.RowH.Count < total) v.RowH.Add(defaultH);
        if (v.RowH.Count > total) v.RowH.RemoveRange(total, v.RowH.Count - total);
        for (int i = 0; i < total; i++)
        {
            var child = i < v.Rows.Count ? v.Rows[i] : null;
            if (child == null) { v.RowH[i] = defaultH; continue; }
            if (!(widthChanged || child.MGen != _sceneGen)) continue;
            // Flag-130 rows have a fixed height of 1.7 units.
            v.RowH[i] = child.Flag(130) ? 1.7 * SU : SMeasure(child, w).Height;
        }
        v.RowsW = w;
        v.RowY.Clear();
        double y = 0;
        for (int i = 0; i < total; i++) { v.RowY.Add(y); y += v.RowH[i]; }
        double scrollBefore = v.Scroll;
        v.ScrollMax = Math.Max(y - view.Height, 0);
        v.View = view.Height;
        // A flag-38 list at its end stays pinned to the bottom. Otherwise the anchor row keeps its
        // last offset from the top, so height changes above it don't move what is visible.
        if (v.Flag(38) && v.AtEnd) v.Scroll = v.ScrollMax;
        else if (v.AnchorRow >= 0 && v.AnchorRow < total)
            v.Scroll = v.RowY[v.AnchorRow] - v.AnchorOff;
        v.Scroll = Math.Clamp(v.Scroll, 0, v.ScrollMax);
        // Being within 1 of the maximum counts as at end, which clears the new-row count.
        v.AtEnd = v.Scroll >= v.ScrollMax - 1;
        if (v.AtEnd) v.NewCount = 0;
        ScrollPosApply(v);
        // Scroll movement over half a unit resets the seen timestamp and the sent flag.
        if (Math.Abs(scrollBefore - v.Scroll) > 0.5)
        {
            v.SeenAt = DateTime.UtcNow;
            v.SeenSent = false;
        }
        // Row origins snap to device pixels.
        double scrollOrigin = Math.Round((view.Y - v.Scroll) * SceneDpi) / SceneDpi;
        Rect hb = Isect(clip, view);
        int first = -1, winFrom = -1, winTo = -1;
        for (int i = 0; i < total; i++)
        {
            double ry = scrollOrigin + v.RowY[i];
            // Rows more than 200 units outside the view are skipped. Nearer rows are arranged even
            // when off screen.
            if (ry + v.RowH[i] < view.Y - 200 * _u || ry > view.Bottom + 200 * _u) continue;
            // The first row overlapping the view becomes the anchor, with its offset recorded for
            // the next arrange.
            if (ry + v.RowH[i] > view.Y && ry < view.Bottom && first < 0)
            { first = i; v.AnchorOff = v.RowY[i] - v.Scroll; }
            var child = i < v.Rows.Count ? v.Rows[i] : null;
            // Null rows only widen the range of missing rows to request.
            if (child == null) { if (winFrom < 0) winFrom = i; winTo = i; continue; }
            SArrange(s, child, R(view.X, ry, w, v.RowH[i]),
                     IsEmpty(hb) ? default : hb, v.Off);
        }
        v.AnchorRow = first;
        v.SelCur = Math.Min(v.SelCur, total - 1); // rows removed under the clamp
        // Ask the server for the missing rows near view.
        if (winFrom >= 0 && v.Id != 0)
        {
            // The request widens by 16 rows on each side and spans at least 64 rows. For example,
            // missing rows 100–105 give from 84 to max(121, 147) = 147, capped at total − 1.
            int from = Math.Max(winFrom - 16, 0), to = Math.Min(Math.Max(winTo + 16, from + 63), total - 1);
            // The same range is asked for again only after 5 seconds.
            if (from != v.Asked.S || to != v.Asked.E
                || (DateTime.UtcNow - v.AskedAt).TotalSeconds > 5)
            {
                v.Asked = (from, to);
                v.AskedAt = DateTime.UtcNow;
                Reply($"Rows;id={v.Id};from={from};to={to}");
            }
        }
        // With flag 123, being within a quarter view of the top asks for older content, at most
        // every 2 seconds.
        if (v.Flag(123) && v.Id != 0 && v.Scroll < view.Height * 0.25
            && (DateTime.UtcNow - v.OlderAt).TotalSeconds > 2)
        {
            v.OlderAt = DateTime.UtcNow;
            Reply($"Older;id={v.Id}");
        }
        v.Inner = view;
    }

    // ── v2 units ───────────────────────────────────────────────────────

    private void ScrollToBlock(SceneTree s, SBlock b, bool center, bool flash)
    {
        // Inside the nearest ancestor VList, else fall back to plain
        // reveal-on-scroll.
        SBlock anc = b;
        while (anc is { Parent.Kind: not 27 }) anc = anc.Parent;
        // anc ends as the row root directly under a kind-27 parent, or the loop stops at a block
        // with no parent.
        var list = anc?.Parent;
        if (list is { Kind: 27, Rows: not null })
        {
            int i = list.Rows.IndexOf(anc!);
            if (i >= 0 && i < list.RowY.Count)
            {
                // Puts the row at the top, or centres it. For example, row y 500, height 40 and
                // view 300 give 500 − 130 = 370, clamped to the scroll range.
                list.Scroll = Math.Clamp(list.RowY[i] - (center ? (list.View - list.RowH[i]) / 2 : 0), 0, list.ScrollMax);
                list.AnchorRow = -1; // survive resizes
                list.AtEnd = list.Scroll >= list.ScrollMax - 1;
                _sceneArr++;
            }
        }
        else SceneIntoView(s, b);
        // A flash is kind 3 for 1300 ms.
        if (flash) StartAnim(b, 3, 1300);
        Redraw();
    }

    /// <summary>
    /// Checks the block and each ancestor, and returns true on the first rule that hides it.
    /// </summary>
    private bool HoverHidden(SBlock b)
    {
        for (var w = b; w != null; w = w.Parent)
        {
            // Flag 152 hides the block unless the nearest ancestor with a hover fill (151) is
            // hovered.
            if (w.Flag(152))
            {
                var tip = w.Parent;
                while (tip != null && !tip.Has(151)) tip = tip.Parent;
                if (tip == null || !IsHover(tip)) return true;
            }
            // Flag 90 needs an owner: the nearest ancestor with flag 91, or a direct list row. The
            // block shows while the owner is hovered, the owner's row is selected, or the mouse is
            // inside the block's own box.
            if (!w.Flag(90)) continue;
            var own = w.Parent;
            while (own != null && !own.Flag(91) && own.Parent?.Kind != 27) own = own.Parent;
            if (own == null) return true;
            var list = own.Parent;
            bool selRow = list is { Kind: 27, Rows: not null }
                && list.Sel.Contains(list.Rows.IndexOf(own));
            if (!IsHover(own) && !selRow && !w.Box.Contains(_mouse)) return true;
        }
        return false;
    }
}
