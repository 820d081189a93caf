/*
 * Applies patch operations to a scene tree of blocks and measures those blocks for layout.
 * ScenePatchOne edits the tree through SceneAdd and SceneRemove and keeps running block counts and
 * byte totals that must stay under the scene limits; a false result means a limit was crossed.
 * SMeasure sizes one block: it subtracts padding, asks Natural for a per-kind content size, then
 * applies fixed and minimum sizes. Rows, columns and grids call back into SMeasure for their
 * children through FlexNatural, RowWidths, Shrink, MinW, MinH, WrapLines and GridDims.
 * Measurements are memoized per scene generation, and SceneReady bumps that generation so every
 * cached size is recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel {
	/// <summary>
	/// Incrementing _sceneGen invalidates the memoized sizes in SMeasure and MinH, because they are
	/// only reused while their stored generation equals the current one.
	/// </summary>
	void SceneReady() { _caretAt = DateTime.UtcNow; _sceneGen++; NewsReady(); Redraw(); }

	/// <summary>
	/// Applies one operation to tree s with its payload in p[o..o+len). It returns false only when
	/// a size limit is crossed. An unknown id or a truncated payload leaves the tree as it was and
	/// still returns true. Ops 6 to 8 go to ScenePatchV2.
	/// </summary>
	bool ScenePatchOne(SceneTree s, byte op, ushort id, byte[] p, int o, int len) {
		int e = o + len;
		switch (op) {
			// Each prop costs its value length plus 4 bytes, and the cost of the old entry is
			// subtracted. For example, replacing a 10-byte value with a 3-byte one changes Bytes
			// by 3+4-14 = -7.
			case 1: { // set
				if (!s.ById.TryGetValue(id, out var b)) break;
				var props = new Dictionary<byte, byte[]>();
				ReadProps(p, o, e, props);
				foreach (var (k, v) in props) {
					int old = b.Props.TryGetValue(k, out var x) ? x.Length + 4 : 0;
					b.Props[k] = v;
					b.Bytes += v.Length + 4 - old;
					s.Bytes += v.Length + 4 - old;
				}
				// Derived fields are refreshed only for the keys this patch carries. A new value
				// moves the caret to its end, and a new index turns the selection display on.
				if (props.ContainsKey(81)) { b.Value = b.S(81); b.Cur = b.Value.Length; }
				if (props.ContainsKey(83)) { b.Index = b.U(83, 0); b.ShowSel = true; if (b.Kind == 27) VSetSel(b, b.Index); }
				if (props.ContainsKey(84)) b.On = b.Flag(84);
				if (props.ContainsKey(70) || props.ContainsKey(71)) b.CellsDirty = true;
				if (props.TryGetValue(157, out var scr)) SceneScrollBy(s, b, scr);
				if (props.ContainsKey(160)) b.SplitAt = -1;
				if (props.ContainsKey(72)) b.Num = double.NaN;
				if (props.ContainsKey(165) || props.ContainsKey(166)) b.Plot = default;
				// This check runs after every prop has been written, so a false result comes with
				// the tree already holding the oversized props.
				if (s.Bytes > SceneMaxBytes) return false;
				break;
			}
			case 3: { // remove
				if (s.ById.TryGetValue(id, out var b)) SceneRemove(s, b);
				break;
			}
			// For op 4 the payload starts with a 16-bit insert index, where 65535 means append.
			// Both ops then carry a 16-bit record count followed by the records.
			case 2: // replace_children
			case 4: { // insert_children
				int at = o;
				int index = -1;
				if (op == 4) {
					if (at + 2 > e)
						break;
					int raw = U16(p, at);
					if (raw != 65535)
						index = raw;
					at += 2;
				}
				if (at + 2 > e)
					break;
				var nbs = ReadRecords(p, at + 2, e, U16(p, at));
				if (nbs.Count == 0) break;
				// A replacement takes over the old block's parent and its slot. The index is read
				// before SceneRemove, so the new block lands where the old one was. Parent id 0
				// stands for the top level.
				if (op == 2) {
					if (!s.ById.TryGetValue(id, out var parent)) break;
					nbs[0].ParentId = parent.Parent == null || parent.Parent == s.Top ? (ushort)0
						: parent.Parent.Id;
					index = (parent.Parent ?? s.Top).Kids.IndexOf(parent);
					SceneRemove(s, parent);
				} else nbs[0].ParentId = id;
				if (!SceneAdd(s, nbs[0], index)) return false;
				// Only the first record is placed at the index. The rest keep the parent ids from
				// their records and are appended.
				for (int i = 1; i < nbs.Count; i++) if (!SceneAdd(s, nbs[i], -1)) return false;
				break;
			}
			case 5: // focus_set
				// Focus is stored even for an unknown id, but scrolling happens only when the
				// block exists.
				s.Focus = id;
				if (s.ById.TryGetValue(id, out var fb)) SceneIntoView(s, fb);
				break;
			default:
				return true;
			case 6: case 7: case 8:
				return ScenePatchV2(s, op, id, p, o, len);
		}
		return true;
	}

	/// <summary>
	/// A block whose parent id is not registered is dropped, and the call still returns true
	/// without counting it. Children of the top level have depth 1. Blocks with id 0 are counted
	/// but never registered in ById. A false result from the count or byte limits comes after the
	/// block is already attached.
	/// </summary>
	static bool SceneAdd(SceneTree s, SBlock b, int index) {
		var parent = s.Top;
		if (b.ParentId != 0) {
			if (!s.ById.TryGetValue(b.ParentId, out var p)) return true;
			parent = p;
		}
		b.Parent = parent;
		b.Depth = parent == s.Top ? 1 : parent.Depth + 1;
		if (b.Depth > 32) return false;
		if (index < 0 || index >= parent.Kids.Count) parent.Kids.Add(b);
		else parent.Kids.Insert(index, b);
		if (b.Id != 0) s.ById[b.Id] = b;
		s.Count++;
		s.Bytes += b.Bytes;
		// Initializes the same derived fields that the set op refreshes, here from all of the
		// block's props.
		b.Value = b.S(81); b.Cur = b.Value.Length;
		b.Index = b.U(83, 0);
		if (b.Kind == 27 && b.Has(83)) VSetSel(b, b.Index);
		b.On = b.Flag(84);
		return s.Count <= SceneMaxBlocks && s.Bytes <= SceneMaxBytes;
	}

	/// <summary>
	/// Unregisters b through SceneUnregister first, then detaches it from its parent's list.
	/// </summary>
	static void SceneRemove(SceneTree s, SBlock b) {
		var c = new SCtx { s = s };
		SceneUnregister(b, ref c);
		b.Parent?.Kids.Remove(b);
	}

	/// <summary>
	/// Drops the whole scene, tells the other side why, and repaints.
	/// </summary>
	void SceneTooBig() {
		_scene = null; _complete = false;
		Reply("Closed;error=scene too big");
		Redraw();
	}

	/// <summary>
	/// SU is the layout unit in pixels: the style size times the scale, times _u. Most sizes below
	/// are multiples of it.
	/// </summary>
	double SSize => _st.Size * _sScale;
	double SU => SSize * _u;
	double SmallSize => SSize * 0.85;

	/// <summary>
	/// Reads prop k as a count of units; a missing or negative value gives 0.
	/// </summary>
	double Units(SBlock b, byte k) => Math.Max(b.F(k, 0), 0) * SU;

	double FieldLineH() => LineH(Ui, SSize) + 2 * _u;
	Color Scol(Sc i) => C(_sc[(int)i]);
	/// <summary>
	/// Gives a colour only when the prop is present and none of the None bits are set; otherwise
	/// null, so the caller keeps its default.
	/// </summary>
	static Color? Ucol(SBlock b, byte k)
		=> b.Has(k) && (b.U32(k) & None) == 0 ? C(b.U32(k)) : null;

	/// <summary>
	/// Negative sizes clamp to zero, so Inset(R(0,0,10,10), 6) gives (6,6,0,0) rather than a
	/// negative rectangle.
	/// </summary>
	static Rect R(double x, double y, double w, double h)
		=> new Rect(x, y, Math.Max(w, 0), Math.Max(h, 0));
	static Rect Inset(Rect r, double d) => R(r.X + d, r.Y + d, r.Width - 2 * d, r.Height - 2 * d);
	static Rect CenterIn(Rect r, double w, double h)
		=> R(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
	/// <summary>
	/// Disjoint rectangles yield a zero-size rectangle at the max corner, not an empty default.
	/// </summary>
	static Rect Isect(Rect a, Rect b)
	{
		double x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
		return R(x, y, Math.Min(a.Right, b.Right) - x, Math.Min(a.Bottom, b.Bottom) - y);
	}
	/// <summary>
	/// Edges are inclusive, so rectangles that only touch count as overlapping.
	/// </summary>
	static bool Overlaps(Rect a, Rect b)
		=> a.X <= b.Right && b.X <= a.Right && a.Y <= b.Bottom && b.Y <= a.Bottom;

	static bool Known(byte k) =>
		k is >= 1 and <= 6 or >= 10 and <= 16 or >= 20 and <= 32 or >= 33 and <= 36;

	static bool IsControl(byte k)
		=> k is >= 20 and <= 24 || k is 26 or 27 || k == 35;

	/// <summary>
	/// Keeps order and drops children hidden by flag 1 or flag 90, kind 25, pop kinds, those
	/// failing WidthOk, and kind 30 directly under kind 26.
	/// </summary>
	static List<SBlock> VisibleKids(SBlock b)
	{
		var r = new List<SBlock>(b.Kids.Count);
		foreach (var k in b.Kids)
			if (!k.Flag(1) && k.Kind != 25 && !IsPop(k.Kind) && !k.Flag(90) && WidthOk(k)
				&& !(k.Kind == 30 && b.Kind == 26))
				r.Add(k);
		return r;
	}

	/// <summary>
	/// The document kind pads by 1 unit when prop 13 is absent. The listed kinds have no padding,
	/// and every other kind uses prop 13, which defaults to 0.
	/// </summary>
	double BlockPad(SBlock b) => b.Kind switch {
		1 => (b.Has(13) ? Math.Max(b.F(13, 0), 0) : 1) * SU,
		20 or 21 or 22 or 23 or 24 or 25 or 26 or 27 or 30 or 33 or 35 => 0,
		_ => Units(b, 13),
	};

	/// <summary>
	/// A rule is horizontal, meaning full width and 1 unit tall in Natural, unless its parent is
	/// kind 2, whose children lie in a row; there it is vertical.
	/// </summary>
	static bool RuleAcross(SBlock b) => !(b.Parent?.Kind == 2);

	/// <summary>
	/// Hidden blocks measure zero. There are two caches: one for unbounded width, and one for the
	/// last finite width, reused within 0.25 px. For example, maxW 300 with padding 8 gives inner
	/// 284, and a natural size of 100x20 becomes 116x36 before the minimums from props 9 and 10
	/// apply.
	/// </summary>
	Size SMeasure(SBlock b, double maxW)
	{
		if (b.Flag(1)) return default;
		bool inf = double.IsPositiveInfinity(maxW);
		if (inf && b.MInfGen == _sceneGen) return b.MInf;
		if (!inf && b.MGen == _sceneGen && Math.Abs(b.MW - maxW) < 0.25) return b.MSize;
		double fw = Units(b, 6), fh = Units(b, 7);
		double pad = BlockPad(b);
		double inner = Math.Max((fw > 0 ? fw : maxW) - 2 * pad, 0);
		// A fixed height is passed on without its padding; -1 tells Natural the height is free.
		var nat = Natural(b, inner, fh > 0 ? Math.Max(fh - 2 * pad, 0) : -1);
		double w = fw > 0 ? fw : nat.Width + 2 * pad;
		double h = fh > 0 ? fh : nat.Height + 2 * pad;
		var r = new Size(Math.Max(w, Units(b, 9)),
			Math.Max(h, Units(b, 10)));
		if (inf) { b.MInfGen = _sceneGen; b.MInf = r; }
		else { b.MGen = _sceneGen; b.MW = maxW; b.MSize = r; }
		return r;
	}

	/// `inner` is the padded width; `fixH` is the padded height the parent gave, negative when the
	/// height is natural.
	Size Natural(SBlock b, double inner, double fixH)
	{
		double u = SU;
		switch (b.Kind) {
			case 1: { // document
				// The title can widen the document but not past inner unless the children are
				// already wider. For example, children 100, title 250 and inner 200 give 200.
				var n = FlexNatural(b, inner, false);
				var title = b.S(36);
				double w = title.Length > 0 && _st.Title != 2
					? TextW(title, UiBold, 17) + 40 * _u - 2 * BlockPad(b) : 0;
				return new Size(Math.Min(Math.Max(n.Width, w), Math.Max(inner, n.Width)), n.Height);
			}
			case 3:
				return FlexNatural(b, inner, false);
			case 2:
				return FlexNatural(b, inner, true);
			// Children overlap, so the size is the largest width and the largest height among
			// them.
			case 4: {
				double w = 0, h = 0;
				foreach (var k in VisibleKids(b)) {
					var s = SMeasure(k, inner);
					w = Math.Max(w, s.Width);
					h = Math.Max(h, s.Height);
				}
				return new Size(w, h);
			}
			case 5: {
				var k = VisibleKids(b).FirstOrDefault();
				if (k == null) return default;
				// When prop 37 is 1 the single child is measured at unbounded width.
				bool word = b.U(37, 0) == 1;
				return SMeasure(k, word ? double.PositiveInfinity : inner);
			}
			case 6: {
				int n = VisibleKids(b).Count;
				if (n == 0) return default;
				// Rows round up: 5 children in 2 columns make 3 rows, giving 2 cell widths plus 1
				// gap by 3 row heights plus 2 gaps.
				var (cols, cw, rh) = GridDims(b, inner, n);
				int rows = (n + cols - 1) / cols;
				double gap = Units(b, 32);
				return new Size(cols * cw + gap * (cols - 1), rows * rh + gap * (rows - 1));
			}
			case 11 or 12:
				return PicNatural(b, inner, fixH);
			case 13:
				return RuleAcross(b) ? new Size(0, u) : new Size(u, 0);
			case 14: {
				var m = b.S(73);
				double mw = m.Length > 0 ? TextW(m, Ui, SmallSize) + 0.6 * u : 0;
				return new Size(12 * u + mw, Math.Max(0.8 * u, mw > 0 ? LineH(Ui, SmallSize) : 0));
			}
			case 15 or 25:
				return default;
			case 16:
				return new Size(1.5 * u, 1.5 * u);
			case 28 or 29 or 31:
				return FlexNatural(b, inner, false);
			case 26 or 27 or 30 or 32:
				return NaturalV2(b, inner, fixH);
			case 33 or 34 or 35 or 36:
				return NaturalV6(b, inner, fixH);
			case 20:
				return new Size(ButtonTextW(b) + 2 * ButtonPadX(b), 1.6 * u);
			case 21:
				// Flag 79 adds room for three field lines under the 1.6-unit bar.
				return new Size(16 * u, b.Flag(79) ? 1.6 * u + 3 * FieldLineH() : 1.6 * u);
			case 22: {
				// The size is the bounding box of the placed pills, at least 1.6 units tall.
				var places = PillPlaces(b, inner);
				double x = 0, y = 1.6 * u;
				foreach (var r in places) {
					x = Math.Max(x, r.Right);
					y = Math.Max(y, r.Bottom + 0.10 * u);
				}
				return new Size(x, y);
			}
			case 23:
				return new Size(1.5 * u + TextW(b.S(73), Ui, SSize), 1.5 * u);
			case 24: {
				// The column count is the larger of the width list and the header list, at least
				// 1. Any column without a positive width adds 10 units of flex room. For example,
				// widths [4,0] with 3 headers give 4u+10u = 14u before the side allowances.
				var widths = b.F32s(85);
				int cols = Math.Max(widths.Length, Math.Max(b.Strs(86).Length, 1));
				double sum = 0;
				bool flex = widths.Length < cols;
				foreach (var cw in widths) {
					if (cw > 0) sum += cw * u;
					else flex = true;
				}
				double head = b.Strs(86).Length != 0 ? 1.5 * u : 0;
				return new Size(Math.Max(sum + (flex ? 10 * u : 0), 12 * u) + 0.6 * u + 10 * _u,
					head + 15 * u + 0.6 * u);
			}
			default:
				return TextNatural(b, inner);
		}
	}

	/// <summary>
	/// Vertical flow adds heights and takes the widest child. Horizontal flow wraps into lines when
	/// flag 35 is set and the width is bounded. Each line's height is its tallest child measured at
	/// the width RowWidths assigns it.
	/// </summary>
	Size FlexNatural(SBlock b, double inner, bool horiz)
	{
		var kids = VisibleKids(b);
		if (kids.Count == 0) return default;
		double gap = Units(b, 32);
		if (!horiz) {
			double w = 0, h = 0;
			foreach (var k in kids) {
				var s = SMeasure(k, inner);
				w = Math.Max(w, s.Width);
				h += s.Height;
			}
			return new Size(w, h + gap * (kids.Count - 1));
		}
		if (b.Flag(35) && !double.IsInfinity(inner)) {
			var lines = WrapLines(kids, inner, gap);
			double w = 0, h = 0;
			foreach (var line in lines) {
				var (sz, wide, _) = RowWidths(line, inner, gap);
				double lh = 0;
				for (int i = 0; i < line.Count; i++) lh = Math.Max(lh, SMeasure(line[i], sz[i]).Height);
				// RowWidths returns the natural total, so a line that fits reports that total, and
				// an overfull line reports its shrunk widths plus gaps.
				w = Math.Max(w, wide <= inner ? wide : sz.Sum() + gap * (line.Count - 1));
				h += lh;
			}
			return new Size(w, h + gap * (lines.Count - 1));
		}
		var (size, total, _) = RowWidths(kids, inner, gap);
		double rh = 0;
		for (int i = 0; i < kids.Count; i++) rh = Math.Max(rh, SMeasure(kids[i], size[i]).Height);
		return new Size(total <= inner ? total : size.Sum() + gap * (kids.Count - 1), rh);
	}

	/// One row's children at the widths a row gives them: own width sets each, and the rest is
	/// shared in proportion to grow, or taken back down to each child's minimum. An unbounded
	/// width has nothing to share. `shared` is whether the leftover width was handed out.
	(double[] size, double total, bool shared) RowWidths(List<SBlock> kids, double inner, double gap)
	{
		int n = kids.Count;
		var size = new double[n];
		var min = new double[n];
		for (int i = 0; i < n; i++) {
			// A fractional width is taken against the space left after gaps; otherwise the fixed
			// width, otherwise the unbounded natural width. Non-finite results count as 0.
			double? f = FracW(kids[i], inner - gap * Math.Max(n - 1, 0));
			double nat = f ?? Units(kids[i], 6);
			size[i] = nat > 0 ? nat : SMeasure(kids[i], double.PositiveInfinity).Width;
			if (!double.IsFinite(size[i])) size[i] = 0;
			min[i] = nat > 0 ? nat : MinW(kids[i], size[i]);
			if (!double.IsFinite(min[i])) min[i] = 0;
		}
		// This total is taken before any growing or shrinking and is returned as is.
		double total = size.Sum() + gap * Math.Max(n - 1, 0);
		bool shared = false;
		if (double.IsInfinity(inner)) return (size, total, false);
		double left = inner - total;
		if (left > 0) {
			double grow = 0;
			foreach (var k in kids) grow += Math.Max(k.F(8, 0), 0);
			if (grow > 0) {
				// For example, inner 300, sizes 100 and 50 with gap 10 leave 140; grow weights 1
				// and 3 add 35 and 105.
				for (int i = 0; i < n; i++) size[i] += left * Math.Max(kids[i].F(8, 0), 0) / grow;
				shared = true;
			}
		} else if (left < 0) {
			// Overflow is first taken from children that can grow, then from every child if some
			// is still left.
			Shrink(size, min, -left, i => kids[i].F(8, 0) > 0);
			double over = size.Sum() + gap * Math.Max(n - 1, 0) - inner;
			if (over > 0) Shrink(size, min, over, _ => true);
		}
		return (size, total, shared);
	}

	/// Spread `over` pixels across the children that still hold room over their minimum, in
	/// proportion to that room.
	static void Shrink(double[] size, double[] min, double over, Func<int, bool> pick)
	{
		// Each child gives up room in proportion to its room above its minimum. For example, sizes
		// 100 and 60, minimums 40 and 40, over 30: room is 80, so they lose 22.5 and 7.5. When
		// over exceeds the room, all picked children drop to their minimums.
		double give = 0;
		for (int i = 0; i < size.Length; i++)
			if (pick(i) && size[i] > min[i]) give += size[i] - min[i];
		if (give <= 0) return;
		double take = Math.Min(over, give);
		for (int i = 0; i < size.Length; i++)
			if (pick(i) && size[i] > min[i]) size[i] -= (size[i] - min[i]) * take / give;
	}

	/// The narrowest a child may be made: its own `minw`, else its fixed width, else a floor by kind.
	double MinW(SBlock k, double nat)
	{
		// An explicit minimum width wins, and a fixed width cannot shrink. Every kind floor is
		// capped by the natural width; kinds not listed can shrink to 0.
		if (k.Has(9)) return Units(k, 9);
		if (Units(k, 6) > 0) return nat;
		double u = SU, pad = BlockPad(k);
		switch (k.Kind) {
			case 10: return Math.Min(nat, 6 * u);
			case 13 or 20 or 23: return nat;
			case 5 or 11 or 12 or 14 or 21 or 22 or 26 or 27 or 32 or 34 or 35 or 36: return Math.Min(nat, 3 * u);
			case 33: return Math.Min(nat, 2 * MinPane(k) + 0.6 * u); // a split needs both panes
			case 24: return Math.Min(nat, 8 * u);
			case 2:
				var rk = VisibleKids(k);
				double gap = Units(k, 32), w = 0, best = 0;
				foreach (var c in rk) {
					double m = MinW(c, Units(c, 6) > 0 ? Units(c, 6) : SMeasure(c, double.PositiveInfinity).Width);
					w += m; best = Math.Max(best, m);
				}
				// A wrapping row needs only its widest child; a plain row needs the sum of its
				// children's minimums plus gaps.
				return Math.Min(nat, (k.Flag(35) ? best : w + gap * Math.Max(rk.Count - 1, 0)) + 2 * pad);
			case 1 or 3 or 4: {
				double w2 = 0;
				foreach (var c in VisibleKids(k)) {
					double cw = Units(c, 6) > 0 ? Units(c, 6) : SMeasure(c, double.PositiveInfinity).Width;
					w2 = Math.Max(w2, MinW(c, cw));
				}
				return Math.Min(nat, w2 + 2 * pad);
			}
			case 6:
				// The minimum is one cell width as GridDims sets it for an unbounded width.
				double tw = GridDims(k, double.PositiveInfinity, 1).Item2;
				return Math.Min(nat, tw + 2 * pad);
			default: return 0;
		}
	}

	/// The shortest a child may be made at width `w`: its own `minh`, else its fixed height,
	/// else a floor by kind. Memoized on the block per (generation, width).
	double MinH(SBlock k, double w, double nat)
	{
		if (k.Has(10)) return Units(k, 10);
		if (Units(k, 7) > 0) return nat;
		// A cached floor is reused for the same width, capped again by this call's natural height.
		if (k.NGen == _sceneGen && Math.Abs(k.NW - w) < 0.25) return Math.Min(k.NMin, nat);
		double u = SU, pad = BlockPad(k), cw = Math.Max(w - 2 * pad, 0), r = nat;
		switch (k.Kind) {
			case 5: r = Math.Min(nat, 3 * u); break;
			case 33 or 34 or 36: r = Math.Min(nat, 2 * u); break;
			case 24: r = Math.Min(nat, 6 * u); break;
			case 11 or 12: r = Math.Min(nat, 2 * u); break;
			case 21: if (k.Flag(79)) r = Math.Min(nat, 1.6 * u); break;
			case 1 or 3: {
				var rk = VisibleKids(k);
				double gap = Units(k, 32), th = 0;
				// Each child is measured at its fixed width or at the column's content width, and
				// the floors are summed with the gaps.
				foreach (var c in rk) { double m = Units(c, 6) > 0 ? Units(c, 6) : cw; th += MinH(c, m, SMeasure(c, m).Height); }
				r = Math.Min(nat, th + gap * Math.Max(rk.Count - 1, 0) + 2 * pad);
				break;
			}
			case 2: {
				var rk = VisibleKids(k);
				// A wrapping row keeps its natural height as its floor.
				if (!k.Flag(35)) {
					var (sz, _, _) = RowWidths(rk, cw, Units(k, 32));
					double best = 0;
					for (int i = 0; i < rk.Count; i++) best = Math.Max(best, MinH(rk[i], sz[i], SMeasure(rk[i], sz[i]).Height));
					r = Math.Min(nat, best + 2 * pad);
				}
				break;
			}
			case 4: {
				double best = 0;
				foreach (var c in VisibleKids(k)) best = Math.Max(best, MinH(c, cw, SMeasure(c, cw).Height));
				r = Math.Min(nat, best + 2 * pad);
				break;
			}
		}
		k.NGen = _sceneGen; k.NW = w; k.NMin = r;
		return r;
	}

	/// Splits a wrapping row's children into lines that fit width `w`.
	List<List<SBlock>> WrapLines(List<SBlock> kids, double w, double gap)
	{
		// Greedy fill: a child starts a new line when it would pass w, but never as the first
		// child of a line. Widths are capped at w. For example, w 100, gap 10 and widths 40, 40,
		// 40 give lines of two and one.
		var lines = new List<List<SBlock>> { new List<SBlock>() };
		double used = 0;
		foreach (var k in kids) {
			double cw = Units(k, 6) > 0 ? Units(k, 6) : Math.Min(SMeasure(k, double.PositiveInfinity).Width, w);
			if (lines[^1].Count > 0 && used + gap + cw > w) { lines.Add(new List<SBlock>()); used = 0; }
			used += (lines[^1].Count > 0 ? gap : 0) + cw;
			lines[^1].Add(k);
		}
		return lines;
	}

	/// cols, cell_w, cell_h. Unset dimensions derive from what is known.
	(int cols, double cw, double rh) GridDims(SBlock b, double w, int n)
	{
		double u = SU, gap = Units(b, 32);
		double cw = Units(b, 40), rh = Units(b, 41);
		// A non-null GridShared result replaces every dimension computed here.
		if (GridShared(b, w) is { } shared) return shared;
		int cols = b.U(39, 0);
		bool inf = double.IsInfinity(w);
		if (cw <= 0)
			cw = cols > 0 && !inf ? Math.Max((w - gap * (cols - 1)) / cols, u) : 8 * u;
		if (rh <= 0)
			rh = Units(b, 40) > 0 || cols == 0 ? 6 * u * cw / (8 * u) : cw * 0.75;
		if (cols <= 0)
			cols = inf ? Math.Clamp(n, 1, 4) : Math.Max(1, (int)((w + gap) / (cw + gap)));
		return (cols, cw, rh);
	}

	Size PicNatural(SBlock b, double maxW, double fixH)
	{
		var (w, h) = PicPixels(b);
		if (w <= 0 || h <= 0) return default;
		// Pixels scale by _u, not SU. A fixed height keeps the aspect ratio, then the width is
		// capped. For example, 200x100 with fixH 50 gives 100x50; with maxW 80 it becomes 80x40.
		double gw = w * _u, gh = h * _u;
		if (fixH > 0) { gw *= fixH / gh; gh = fixH; }
		if (gw > maxW) { gh *= maxW / gw; gw = maxW; }
		return new Size(gw, gh);
	}

	(double w, double h) PicPixels(SBlock b)
	{
		if (b.Kind == 12) {
			var (cols, rows) = CellDims(b);
			// Cell pictures are 8x16 pixels per cell.
			return (cols * 8, rows * 16);
		}
		var bm = b.Image ?? Asset(b);
		return bm is { } ? (bm.PixelSize.Width, bm.PixelSize.Height) : (0, 0);
	}

	/// Cells past 400 columns (or 65536 in all) are clamped.
	static (int cols, int rows) CellDims(SBlock b)
	{
		// Columns are the larger of prop 70 and the longest row; rows are the larger of prop 71
		// and the row count. Rows are capped at 2000 and at CellsMax divided by the columns. Zero
		// columns give zero rows.
		int c = b.U(70, 0), r = Math.Max(b.U(71, 0), b.Cells.Count);
		foreach (var row in b.Cells) c = Math.Max(c, row.Length);
		c = Math.Min(c, CellsMaxCols);
		r = c > 0 ? Math.Min(r, Math.Min(2000, CellsMax / c)) : 0;
		return (c, r);
	}

	bool TextEmpty(SBlock b)
		=> b.Kind == 10 ? b.Spans(64).Length == 0 && b.S(65).Length == 0 && !b.Has(162)
		: b.S(4).Length == 0;

	Size TextNatural(SBlock b, double maxW)
	{
		// NaN or negative widths are treated as 0.
		if (double.IsNaN(maxW) || maxW < 0) maxW = 0;
		if (TextEmpty(b)) {
			// An empty kind-10 block keeps one line's height; other empty text measures zero.
			if (b.Kind != 10) return default;
			return new Size(0, TextFt(b, double.PositiveInfinity).Height);
		}
		var ft = TextFt(b, double.PositiveInfinity);
		// For example, a width of 120.3 becomes 122. When that fits, the unbounded layout is used;
		// otherwise the text is laid out again at maxW and capped there.
		double nw = Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 1; // whole pixels
		if (nw <= maxW) return new Size(nw, ft.Height);
		ft = TextFt(b, maxW);
		return new Size(Math.Min(Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 1, maxW), ft.Height);
	}

	(Typeface tf, double size, Color fg) TextLook(SBlock b)
	{
		double size = SSize;
		Typeface tf = Ui;
		// Kinds outside Known start dim. The style in prop 5 then overrides the colour, face and
		// size.
		Color fg = Known(b.Kind) ? Scol(Sc.Text) : Scol(Sc.Dim);
		switch (b.U(5, 0)) {
			case 1: fg = Scol(Sc.Title); tf = UiBold; size *= 1.3; break;
			case 2: fg = Scol(Sc.Accent); tf = UiBold; break;
			case 3: fg = Scol(Sc.Dim); break;
			case 4: fg = Scol(Sc.Accent); break;
			case 5: tf = MonoReg; break;
			case 6: fg = Scol(Sc.Dim); size *= 0.85; break;
			case 7: fg = Scol(Sc.Good); break;
			case 8: fg = Scol(Sc.Bad); break;
		}
		var own = Ucol(b, 11); // the authored colour wins
		if (own is { } o) fg = o;
		// Flag 118 forces the monospace face after the style is applied, so it overrides styles 1
		// and 2.
		if (b.Flag(118)) tf = MonoReg;
		return (tf, size, fg);
	}
}
