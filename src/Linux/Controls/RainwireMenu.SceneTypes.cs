/*
 * Holds the nested data and control types used by the menu panel. Surface turns pointer events
 * into press, click, wheel and navigation calls on the owning menu and has the menu paint its
 * whole area. Overlay paints a second layer and puts any open dialog on top of it. SBlock keeps
 * each scene block's properties as raw bytes keyed by a byte, and its getters decode them on every
 * call, falling back to a default or empty result when a key is absent or its bytes have the wrong
 * shape. SceneTree collects the blocks of one scene under a root block and indexes them by id.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
	/// <summary>
	/// Flags is a bit set: value 1 marks the field as Secret and value 2 marks it as a Choice, so a
	/// Flags of 3 gives both.
	/// </summary>
	private sealed class FField
	{
		public byte Flags;
		public int Max;
		public int Cur;
		public bool Choice => (Flags & 2) != 0;
		public bool Secret => (Flags & 1) != 0;
		public string Label = "";
		public string Value = "";
		public string Help = "";
		public string SubmitIf = "";
		public string[] Choices = Array.Empty<string>();
	}

	/// <summary>
	/// Ok is true only while bit value 1 of Flags is clear.
	/// </summary>
	private sealed class LRow
	{
		public byte Flags;
		public int Indent;
		public double Y;
		public double H;
		public bool Ok => (Flags & 1) == 0;
		public string Mark = "";
		public string Sub = "";
		public Span[][] Cols = Array.Empty<Span[]>();
	}

	private sealed record NewsStat(bool LabelFirst, string Value, string Label);

	/// <summary>
	/// Colors has room for 28 entries.
	/// </summary>
	private sealed class Head
	{
		public int Selected;
		public int Count;
		public int Layout;
		public int Columns;
		public int Position;
		public int Flags;
		public int Width;
		public int TileCols;
		public int TileRows;
		public int HdrRows;
		public int ScreenRows;
		public int Screen;
		public string Title = "";
		public uint[] Colors = new uint[28];
	}

	/// <summary>
	/// Series pairs a color and a label with one array of values for each series, and Heat holds
	/// the values that go with the row and column labels.
	/// </summary>
	private sealed class Chart
	{
		public Ck Kind;
		public int Every;
		public double Max;
		public double Value;
		public string Unit = "";
		public string[] Labels = Array.Empty<string>();
		public (Color C, string L, double[] V)[] Series = Array.Empty<(Color, string, double[])>();
		public string[] RowL = Array.Empty<string>();
		public string[] ColL = Array.Empty<string>();
		public double[] Heat = Array.Empty<double>();
	}

	/// <summary>
	/// _left and _right record whether a press started on this surface, so a release only counts as
	/// a click when the matching press came first.
	/// </summary>
	private sealed class Surface : Control, ICustomHitTest
	{
		private readonly RainwireMenu _m;
		private bool _left;
		private bool _right;

		public Surface(RainwireMenu m)
		{
			_m = m;
			PointerMoved += (_, e) =>
			{
				_m._sceneLeftHeld = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
				_m.OnMove(e.GetPosition(this));
			};
			// The middle button and the two extra buttons are dealt with first and return early,
			// so they never set _left or _right.
			PointerPressed += (_, e) =>
			{
				var props = e.GetCurrentPoint(this).Properties;
				_m._pointer = e.Pointer;
				switch (props.PointerUpdateKind)
				{
					case PointerUpdateKind.MiddleButtonPressed:
						_m.OnMiddle(e.GetPosition(this));
						e.Handled = true;
						return;
					case PointerUpdateKind.XButton1Pressed:
						_m.OnNav(false);
						e.Handled = true;
						return;
					case PointerUpdateKind.XButton2Pressed:
						_m.OnNav(true);
						e.Handled = true;
						return;
				}
				if (props.IsLeftButtonPressed)
				{
					_left = true;
					var at = e.GetPosition(this);
					_m._sceneLeftHeld = true;
					// If Down6 takes the press, _left is cleared so the later release cannot also
					// turn into OnClick.
					if (_m.Down6(at))
					{
						_left = false;
						e.Handled = true;
						return;
					}
					if (_m._isScene) _m.SceneButtonDown(at);
				}
				if (props.IsRightButtonPressed) _right = true;
			};
			PointerReleased += (_, e) =>
			{
				// Order matters on a left release: a scene release or Up6 can each cancel the
				// click by clearing _left, and only if neither does is OnClick called. _left is
				// then reset whatever happened.
				if (e.InitialPressMouseButton == MouseButton.Left)
				{
					_m._clickMods = e.KeyModifiers;
					if (_m._isScene && _m.SceneButtonUp()) _left = false;
					else _m._sceneLeftHeld = false;
					if (_m.Up6(e.GetPosition(this))) _left = false;
					if (_left) _m.OnClick(e.GetPosition(this));
					_left = false;
					e.Handled = true;
					return;
				}
				if (e.InitialPressMouseButton == MouseButton.Right)
				{
					if (_right) _m.OnRightClick(e.GetPosition(this));
					_right = false;
					e.Handled = true;
				}
			};
			PointerWheelChanged += (_, e) =>
			{
				_m.OnWheel(e.Delta, e.KeyModifiers);
				e.Handled = true;
			};
			// Leaving the surface or a change in visibility drops any pending press, so a release
			// that arrives later is not treated as a click.
			PointerExited += (_, _) => _left = _right = false;
			PropertyChanged += (_, e) =>
			{
				if (e.Property == IsVisibleProperty) _left = _right = false;
			};
		}

		/// <summary>
		/// Every point on the surface counts as a hit, so pointer events arrive even over areas
		/// where nothing is drawn; Avalonia also asks about points outside it, which are not hits.
		/// </summary>
		public bool HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

		/// <summary>
		/// All painting goes to the menu, which is handed the current size.
		/// </summary>
		public override void Render(DrawingContext dc) => _m.Draw(dc, Bounds.Width, Bounds.Height);
	}

	private sealed class Overlay : Control
	{
		private readonly RainwireMenu _m;

		public Overlay(RainwireMenu m)
		{
			_m = m;
		}

		/// <summary>
		/// Painting stops at once when the overlay has no area. When SceneBleeds is true the wire,
		/// weather and gadget layers are left out. The dialog is painted last so it lies above
		/// everything else.
		/// </summary>
		public override void Render(DrawingContext dc)
		{
			if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
			if (!_m.SceneBleeds)
			{
				_m.DrawWire(dc);
				_m.DrawWeather(dc);
				_m.DrawGadgets(dc);
			}
			if (_m._dialog != null) _m.DrawDialog(dc, _m._dialog, Bounds.Width, Bounds.Height);
		}
	}

	private sealed class Drop
	{
		public int X;
		public int Y;
		public int N;
		public bool Slow;
	}

	private sealed class Seg
	{
		public double X;
		public double Y;
		public double W;
		public double LineH;
		public Typeface Face;
		public double Size;
		public uint Fg;
		public byte Fx;
		public int LinkLen;
		public string? Url;
		public FormattedText? Ft;
		public string Text = "";
		public uint Bg = 0xFF000000u;
	}

	private sealed class SBlock
	{
		public byte Kind;
		public ushort Id;
		public ushort ParentId;
		public SBlock? Parent;
		public int Depth;
		public int Bytes;
		public int Cur;
		public int Index;
		public bool On;
		public double Scroll;
		public double ScrollMax;
		public double View;
		public DateTime AutoHold;
		public bool AutoEnded;
		public List<SBlock>? Rows;
		public double AnchorOff;
		public int NewCount;
		public DateTime SelAt;
		public DateTime SeenAt;
		public DateTime AskedAt;
		public DateTime OlderAt;
		public byte Anim;
		public DateTime AnimAt;
		public double AnimMs;
		public bool Closed;
		public bool Open;
		public Point OpenAt;
		public DateTime ChangedAt;
		public DateTime SavedAt;
		public bool ChangePending;
		public Bitmap? Bitmap;
		public Bitmap? Image;
		public Rect SplitBar;
		public DateTime RepAt;
		public bool RepPending;
		public uint TimerFor;
		public DateTime NumAt;
		public List<(byte, byte[])>? Draw;
		public int DrawBytes;
		public List<Action<DrawingContext>>? DrawCache;
		public List<(int Tag, Func<Point, bool> Hit)>? DrawTags;
		public Rect PicRect;
		public Rect Plot;
		public List<(int, int)>? VLines;
		public double WrapSize;
		public Typeface? WrapFace;
		public Rect Box;
		public Rect Inner;
		public Rect Clip;
		public bool Off;
		public double MW;
		public double NW;
		public double FtW;
		public double NMin;
		public Size MSize;
		public Size MInf;
		public FormattedText? Ft;
		public FormattedText? FtNat;
		public double TextX;
		public double TextY;
		public double LineH;

		/// <summary>
		/// Raw property bytes, one array per key; every typed getter below reads from here.
		/// </summary>
		public readonly Dictionary<byte, byte[]> Props = new();
		public readonly List<SBlock> Kids = new();
		public string Value = "";
		public bool AtEnd = true;
		public bool ShowSel = true;
		public List<double> RowY = new();
		public List<double> RowH = new();
		public double RowsW = -1;
		public int AnchorRow = -1;
		public readonly HashSet<int> Sel = new();
		public int SelAnchor = -1;
		public int SelCur = -1;
		public bool SelSent = true;
		public bool SeenSent = true;
		public (int S, int E) Asked = (-1, -1);
		public List<string> History = new();
		public int HistAt = -1;
		public string Draft = "";
		public int CompleteAt = -1;
		public readonly List<SCell[]> Cells = new();
		public bool CellsDirty = true;
		public double SplitAt = -1;
		public (double, double, double) RepCur = (double.NaN, 0, 0);
		public string ClockText = "";
		public double Num = double.NaN;
		public double NumSent = double.NaN;
		public int DrawAssets = -1;
		public string WrapV = "";
		public double WrapW = -1;
		public int Pass = -1;
		public int MGen = -1;
		public int MInfGen = -1;
		public int NGen = -1;
		public int FtGen = -1;
		public int FtNatGen = -1;
		public readonly List<(int, int, Span)> Runs = new();
		public readonly List<(int, int, string)> Links = new();
		public readonly List<(Rect Rect, int Target)> Hits = new();

		public bool Has(byte k) => Props.ContainsKey(k);

		/// <summary>
		/// The value's length chooses how it is decoded. One byte is returned as is. Two bytes are
		/// low byte first, so {0x34, 0x12} gives 0x1234 = 4660. Four bytes go through BitConverter
		/// with the top bit masked off, so the result is never negative. Any other length returns
		/// def.
		/// </summary>
		public int U(byte k, int def = 0)
		{
			if (!Props.TryGetValue(k, out var v)) return def;
			return v.Length switch
			{
				1 => v[0],
				2 => v[0] | v[1] << 8,
				4 => (int)BitConverter.ToUInt32(v, 0) & int.MaxValue,
				_ => def
			};
		}

		public uint U32(byte k)
		{
			// Returns None when the key is absent or its value is not exactly four bytes long.
			if (!Props.TryGetValue(k, out var v) || v.Length != 4) return None;
			return BitConverter.ToUInt32(v, 0);
		}

		/// <summary>
		/// A four-byte float is read, and NaN or an infinity falls back to def as well.
		/// </summary>
		public double F(byte k, double def = 0)
		{
			if (!Props.TryGetValue(k, out var v) || v.Length != 4) return def;
			float f = BitConverter.ToSingle(v, 0);
			return float.IsFinite(f) ? f : def;
		}

		public bool Flag(byte k) => U(k) != 0;

		/// <summary>
		/// The number the block holds now, in thousandths: the last value set, else prop k read as
		/// a float, else def.
		/// </summary>
		public int I(byte k, int def) => (int)Math.Round((double.IsNaN(Num) ? F(k, def / 1000.0) : Num) * 1000);

		public string S(byte k) => Props.TryGetValue(k, out var v) ? Encoding.UTF8.GetString(v) : "";

		/// <summary>
		/// Layout: a count byte, then entries that each have a length byte followed by that many
		/// UTF-8 bytes. For example {2, 1, 'a', 2, 'b', 'c'} gives ["a", "bc"]. Reading stops at
		/// the first entry that runs past the end, so a truncated value returns only the entries
		/// that came before it.
		/// </summary>
		public string[] Strs(byte k)
		{
			if (!Props.TryGetValue(k, out var v) || v.Length < 1) return Array.Empty<string>();
			var list = new List<string>();
			for (int at = 1, i = 0; i < v[0] && at < v.Length; i++)
			{
				int len = v[at++];
				if (at + len > v.Length) break;
				list.Add(Encoding.UTF8.GetString(v, at, len));
				at += len;
			}
			return list.ToArray();
		}

		public double[] F32s(byte k)
		{
			if (!Props.TryGetValue(k, out var v) || v.Length < 1) return Array.Empty<double>();
			// The count byte is capped by the number of whole floats present: with v[0] = 5 and
			// nine bytes in all, n = min(5, 8 / 4) = 2. Values that are not finite become 0.
			int n = Math.Min((int)v[0], (v.Length - 1) / 4);
			var result = new double[n];
			for (int i = 0; i < n; i++)
			{
				float f = BitConverter.ToSingle(v, 1 + 4 * i);
				result[i] = float.IsFinite(f) ? f : 0f;
			}
			return result;
		}

		/// <summary>
		/// Each span has a ten-byte header: foreground (4 bytes), background (4 bytes), effects (1
		/// byte) and text length (1 byte), followed by the UTF-8 text. The loop needs a complete
		/// header, and the length is clamped to the bytes that remain, so the last span's text may
		/// come out shorter than its stated length.
		/// </summary>
		public Span[] Spans(byte k)
		{
			if (!Props.TryGetValue(k, out var v) || v.Length < 1) return Array.Empty<Span>();
			var list = new List<Span>();
			for (int at = 1, i = 0; i < v[0] && at + 10 <= v.Length; i++)
			{
				uint fg = BitConverter.ToUInt32(v, at);
				uint bg = BitConverter.ToUInt32(v, at + 4);
				byte fx = v[at + 8];
				int len = Math.Min((int)v[at + 9], v.Length - at - 10);
				list.Add(new Span(fg, bg, fx, Encoding.UTF8.GetString(v, at + 10, len)));
				at += 10 + len;
			}
			return list.ToArray();
		}
	}

	/// <summary>
	/// One cell of a character grid: a single byte for the character plus its foreground and
	/// background colors.
	/// </summary>
	private readonly record struct SCell(byte Ch, uint Fg, uint Bg);

	/// <summary>
	/// Colors has 18 entries. Top is the root block and is created with Kind 3. ById looks blocks
	/// up by their ushort id.
	/// </summary>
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
		public readonly uint[] Colors = new uint[18];
		public readonly SBlock Top = new() { Kind = 3 };
		public readonly Dictionary<ushort, SBlock> ById = new();
		public readonly List<SBlock> Order = new();
		public (Rect, double, int, int) LaidFor = (default, 0, -1, -1);
		public readonly List<SBar> Bars = new();
		public (double, double) SizeCur = (-1, -1);
		public DateTime AutoTick = DateTime.UtcNow;
		public readonly List<SBlock> Pops = new();
	}

	/// <summary>
	/// Geometry of one scroll bar for block B: the rectangles of its track and thumb, whether it is
	/// horizontal, and two extents that go with them.
	/// </summary>
	private readonly record struct SBar(SBlock B, Rect Track, Rect Thumb, bool Horiz, double Max, double Room);
}
