/*
 * Keeps the overlay state of the Rainwire menus and handles the host's gadget packets. OnGadget
 * registers a gadget in a slot, OnGadgetPart builds or updates that gadget's scene tree, and
 * OnGadgetPlace and OnGadgetState set where it is docked, whether it is collapsed, and its badge,
 * tone and flash. Placement and state are keyed by gadget name, not by slot, so they also cover
 * the "news" and "weather" widgets, which have their own slot numbers. Each packet handler ends by
 * refreshing the tray and redrawing. GadgetsForMenu and WidgetsForget trim or wipe this state when
 * a new menu arrives or everything is reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using TERMinator.Linux;
using TERMinator.Linux.Views;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Rainwire overlay menus: dims the terminal and draws menus, dialogs, news, pages, lists, forms, pictures, scenes and
/// widget gadgets over it. A menu screen is at most <see cref="MaxItems"/> items.
/// </summary>
public sealed partial class RainwireMenu : Panel
{
    // ── gadgets ──

    const byte GfClose = 1, GfExpand = 2, GfClick = 4, GfCollapse = 8, GfMove = 16, GfResize = 32, GfKeep = 64, GfTray = 128;
    /// <summary>
    /// OnGadget and OnGadgetState compare the slot byte with the literal 16, so registered gadgets
    /// use slots 0 to 15.
    /// </summary>
    const int GadgetSlots = 16;
    /// <summary>
    /// OnGadgetPlace clamps the dock byte with Math.Min, so any value above DockTray counts as
    /// tray; a byte of 7 becomes 3.
    /// </summary>
    const byte DockRight = 0, DockLeft = 1, DockFloat = 2, DockTray = 3;
    /// <summary>
    /// Bit in the placement packet's byte 7.
    /// </summary>
    const byte PlCollapsed = 1;
    /// <summary>
    /// Bits of the state packet's kind byte, and they can be combined. Expand is applied after
    /// collapse, so a packet carrying both bits (6) leaves the gadget expanded.
    /// </summary>
    const byte StAttention = 1, StCollapse = 2, StExpand = 4, StRemove = 8;
    /// <summary>
    /// These lie outside the 0 to 15 range of registered slots. SlotName maps them to "news" and
    /// "weather", so placement and state packets can address those widgets.
    /// </summary>
    const int SlotNews = 254, SlotWeather = 255;

    /// <summary>
    /// Keyed by slot byte. OnGadget removes any other slot that holds the same name, so each name
    /// appears in at most one slot.
    /// </summary>
    readonly SortedList<int, SGadget> _gadgets = new();
    readonly HashSet<string> _gClosed = [];
    readonly HashSet<string> _gWide = [];
    /// <summary>
    /// OnGadgetState changes these entries in place through PlaceOf.
    /// </summary>
    readonly Dictionary<string, GPlace> _gPlace = new();
    /// <summary>
    /// OnGadgetPlace stores the result of pl.Copy() here at the same moment _gPlace receives pl
    /// itself.
    /// </summary>
    readonly Dictionary<string, GPlace> _gBoard = new();
    /// <summary>
    /// Badge comes from state bytes 8 to 11 and Tone from bytes 12 to 15. Once Flash is set, later
    /// state packets keep it set; only WidgetsForget clears the dictionary.
    /// </summary>
    readonly Dictionary<string, (uint Badge, uint Tone, bool Flash)> _gState = new();
    readonly List<(string Name, Rect Box)> _gStrips = [];
    readonly List<(string Name, Rect Box)> _gPills = [];
    readonly List<string> _gMovedLater = [];
    Rect _gArea;
    (string, int)? _widgetBtnHot;
    bool _overWidget;
    string? _gTag;
    SGadget? _gFocus;
    (string Tag, bool FromHeader, Point At, Rect From, Rect Box, bool Moved)? _gDrag;
    const double GadgetScale = 0.72;
    TrayBar _tray;
    bool _trayQuiet;

    // ── protocol ──

    const int ProtoVersion = 3;
    const uint None = 0xFF000000u;
    const byte LayoutColumns = 1, LayoutGrid = 2;
    const byte PosLeft = 1, PosRight = 2;
    /// <summary>
    /// These eight flags fill every bit of one byte.
    /// </summary>
    const byte MfGradient = 1, MfBrackets = 2, MfRoot = 4, MfShadow = 8, MfRain = 16, MfNews = 32, MfPage = 64, MfList = 128;
    const int MaxPage = 2000, MaxList = 500;
    const byte LfSubBelow = 1, LfBig = 2;
    const byte LiHeading = 1, LiBold = 2, LiDim = 4;
    /// <summary>
    /// The key codes continue at VkEnter = 9 on a later line, after VkF1 = 8.
    /// </summary>
    const int VkChar = 0, VkLeft = 1, VkRight = 2, VkDelete = 3, VkBackspace = 4, VkTab = 5, VkUp = 6, VkDown = 7, VkF1 = 8;
    const int MaxFields = 32, MaxValue = 1000;
    const byte FfSecret = 1, FfChoice = 2;
    const byte CForm = 7;
    const byte FormSubmit = 1, FormCancel = 2;
    const byte ScrPicture = 1;
    const byte PicChart = 1, PicImage = 2;
    const byte PicfSmooth = 1;
    const int VkEnter = 9, VkPgUp = 10, VkPgDn = 11, VkHome = 12, VkEnd = 13;
    const byte NsLabelFirst = 1;
    const int NewsLinks = 1;
    const int MaxNews = 60;
    const byte IfSeparator = 1, IfColumn = 2;
    const byte FxShimmer = 1, FxPulse = 2, FxBlink = 3;
    const int MaxItems = 120;
    const int MaxLines = 40;

    public const int Version = 3;

    /// <summary>The screens and features offered to the host.</summary>
    public const string Screens = "menu+dialog+news+page+list+form+picture+art+wire+weather+gadgets";

    bool _smoothPixels;
    bool _headerPixelArt;

    const double Dim = 0.10;

    // ── children: dim, the hit surface, the popup layer, and the header picture ──

    readonly Rectangle _dim = new() { IsHitTestVisible = false };
    readonly Surface _surface;
    readonly Overlay _overlay;
    readonly Image _header;

    readonly DispatcherTimer _anim;
    readonly DispatcherTimer _ping;
    readonly DispatcherTimer _rainTick;
    readonly DispatcherTimer _gifTimer;
    readonly DispatcherTimer _hideLater;

    // ── menu state ──

    Head _head = new();
    Style _st = new();
    readonly List<Item> _items = [];
    int _want;                   // items the frame declared
    bool _complete;              // every declared item arrived

    int _sel;
    bool _waiting;

    /// <summary>
    /// These are declared nullable but start as empty strings.
    /// </summary>
    string? _bbs = "", _clock = "";
    int _node, _minutes;

    // The header picture: path and, for animated pictures, the frame cycle.

    string? _headerPath;
    int _headerW, _headerH;
    TerminalView.PicFrame[]? _headerFrames;
    int _headerFrame;
    int _headerGeneration;       // bumped per cycle so a frame timer outliving its picture cannot advance the next one

    DateTime _shownAt;

    Dialog? _dialog;

    bool _active;                // shown
    string? _toast = "";
    Bitmap? _backdrop;
    string? _backdropPath;
    int _bdScreenCols, _bdScreenRows;
    int _bdCols, _bdRows;
    uint _toastFg, _toastBg;

    DateTime _toastUntil;

    bool _dialogKeyed;
    bool _isNews;                // the news-feed screen
    bool _newsLinks;             // the frame declared link rows

    Point _mouse = new(-1, -1);  // hover
    readonly List<(Rect R, string Url)> _linkHits = [];   // link spans recorded by Render
    readonly List<NewsItem> _news = [];
    int _newsWant;                                        // items the frame declared

    readonly uint[] _nc = [0x101010u, 0x181818u, 0xFFFFFFu, 0xBEBEBEu, 0xFFFFFFu,
                           0xA0A0A0u, 0x5C5C5C, 0x000000, 0xFFFFFFu, 0, 0, 0, 0];

    string? _earlier;                  // the divider's text
    string? _foot;
    NewsStat[][]? _stats;

    double _scroll;              // the shared viewport offset
    double _scrollTo;            // wheel steps land here, the offset glides to it
    double _scrollMax, _viewH;
    DateTime _scrollAt;          // last scroll input

    // ── page and list state ──

    const double Gap = 18, HdrGap = 26, NewsLine = 6, StatH = 24;

    bool _isPage;
    bool _isList;
    readonly uint[] _pc = [0x181818u, 0xA0A0A0u, 0x5C5C5C, 0, 0, 0, 0];
    readonly uint[] _lc = [0xFFFFFFu, 0x181818u, 0xA0A0A0u, 0x404040u, 0, 0, 0, 0, 0, 0];

    Span[] _pageHdr = [];
    readonly List<Span[]> _lines = [];                    // the declared lines, in declared order
    int _linesWant;

    (int pct, string text)[] _cols = [];
    string _lempty = "";
    string _lfooter = "";
    string _lkeys = "";
    string _ledge = Ack.Wrap;
    byte _lflags;
    int _lstart, _lsel;
    int _rowsWant;
    readonly List<LRow> _rows = [];

    readonly List<(Rect R, int Idx)> _rowHits = [];   // built by Render
    bool _listSnap;

    // ── form state ──

    bool _isForm;
    readonly uint[] _fc = [0x000090u, 0xFFFFFFu, 0, 0xA0A0A0u, 0xC0C0C0u, 0x404040u, 0, 0, 0, 0, 0];
    readonly List<FField> _fields = [];
    int _fieldsWant;
    int _fact;
    string _fhint = "", _ferr = "";
    DateTime _caretAt;                                    // typing restarts the caret
    readonly List<(Rect R, int I, int Cur, double Mx)> _formHits = [];   // field/action/option hits

    // ── picture state ──

    bool _isPic;
    bool _hasChart;
    readonly uint[] _xc = [0x000090u, 0xA0A0A0u, 0x5C5C5C, 0, 0, 0, 0, 0, 0, 0];
    string[] _tabs = [];
    int _tab;
    Span[][] _heads = [], _notes = [];
    Chart? _chart;
    readonly List<(Rect R, int I)> _tabHits = [];

    Bitmap? _picImage;
    string? _picImagePath;
    bool _picSmooth;
    double _u;          // cell size in DIPs
    double _rowH;       // a list row

    Rect _box;          // the menu/news/page/list card
    Rect _headerAt;     // the header picture
    readonly List<Drop> _drops = [];
    int _dropRows;

    int _rainTicks;
    DateTime _lastInput;
    const int RainCols = 80;

    // ── laid-out segments ──

    readonly List<Seg> _segs = [];
    double _vTop, _vBot;
    readonly List<(double, double, double)> _rules = [];
    double _contentH;
    (double, double, int) _layoutKey;

    const double MarkW = 14;   // marker slot before a field caption

    // ═══════════════════════════════ scene ═════════════════════════

    public const int SceneVersion = 6;
    /// <summary>
    /// Plus-separated, one name for each block kind the scene parser accepts.
    /// </summary>
    public const string SceneKinds = "panel+row+column+stack+scroll+grid+text+image+cells+rule+progress+spacer+icon+button+field+choice+check+list+item+input+vlist+menu+popover+chip+drawer+viewer+split+chart+slider+canvas";
    const int ScrScene = 2;
    const byte SfFull = 1, SfOver = 2, SfBleed = 4;

    /// <summary>Block kinds.</summary>
    const byte BkPanel = 1, BkRow = 2, BkColumn = 3, BkStack = 4, BkScroll = 5, BkGrid = 6,
              BkText = 10, BkImage = 11, BkCells = 12, BkRule = 13, BkProgress = 14, BkSpacer = 15,
              BkIcon = 16;

    /// <summary>Input kinds.</summary>
    const byte BkButton = 20, BkField = 21, BkChoice = 22, BkCheck = 23, BkList = 24, BkItem = 25, BkInput = 26;

    const byte TU8 = 1, TU16 = 2, TU32 = 3, TF32 = 4, TStr = 5, TSpans = 6, TStrs = 7, TF32s = 8;

    /// <summary>Block properties.</summary>
    const byte PHidden = 1, PDisabled = 2, PTooltip = 3, PAlt = 4, PRole = 5, PWidth = 6, PHeight = 7,
        PGrow = 8, PMinW = 9, PMinH = 10, PFg = 11, PBg = 12, PPad = 13, PSelf = 14;
    const byte PGap = 32, PAlign = 33, PJustify = 34, PWrap = 35, PTitle = 36, PAxis = 37,
        PFollow = 38, PColumns = 39, PTileW = 40, PTileH = 41, PAuto = 42;
    const byte PSpans = 64, PText = 65, PLines = 66, PTAlign = 67, PFit = 68, PSmooth = 69, PCols = 70, PRows = 71, PValue = 72,
        PLabel = 73, PKey = 74, PSubmit = 75, PPlace = 76, PMax = 77, PSecret = 78, PMulti = 79,
        PLive = 80, PValueStr = 81, POptions = 82, PIndex = 83, PChecked = 84,
        PWidths = 85, PHeaders = 86, PCellText = 87, PIFlags = 88, PIcon = 89;

    const byte AStart = 0, ACenter = 1, AEnd = 2, AStretch = 3;
    const byte JStart = 0, JCenter = 1, JEnd = 2, JBetween = 3;
    const byte FitContain = 0, FitCover = 1, FitStretch = 2, FitNone = 3;
    const byte IfBold = 1, IfDim = 2, IfHeading = 4;
    const byte OpSet = 1, OpReplace = 2, OpRemove = 3, OpInsert = 4, OpFocus = 5;
    const byte RText = 0, RTitle = 1, RHeading = 2, RDim = 3, RAccent = 4, RMono = 5, RSmall = 6,
        RGood = 7, RBad = 8, RPanel = 9, RButton = 10, RHot = 11;
    /// <summary>
    /// SceneMaxBytes is 2 MiB. OnGadgetPart drops a gadget whose scene header declares more than
    /// SceneMaxBlocks blocks.
    /// </summary>
    const int SceneMaxBlocks = 5000, SceneMaxDepth = 32, SceneMaxBytes = 2097152;
    /// <summary>
    /// CellsMax is far below CellsMaxCols × CellsMaxRows (400 × 2000 = 800000), so the total cap
    /// applies before both dimension caps do.
    /// </summary>
    const int CellsMaxCols = 400, CellsMaxRows = 2000, CellsMax = 65536;
    const int FieldMulti = 4000;

    bool _isScene;
    SceneTree? _scene;
    SceneTree? _scenePrev;
    int _sceneGen;
    int _sceneArr;
    double _sceneU;
    double _sceneSize;
    double _sceneDpi;
    DateTime _sceneWaitAt;
    DateTime _sceneMoveAt;
    ushort _scenePressed;
    RainwireWm.WmFont _cellFont;
    bool _cellFontTried;
    readonly Dictionary<string, Bitmap> _sceneImages = new();
    uint[]? _sc;
    double _sScale = 1;
    Avalonia.Input.KeyModifiers _keyMods;

    const byte PFitW = 153, PScaleMax = 154, PTileMin = 155, PTileRatio = 156, PScrollBy = 157;

    SBlock? _dragRow;
    Point _dragFrom;
    bool _dragging;
    bool _dragOk;
    bool _dragLeft;
    string? _dragLabel;
    string? _dragHint;
    bool _sceneLeftHeld;
    ushort _dropLit;

    const byte BkVList = 27;
    const byte BkMenu = 28;
    const byte BkPopover = 29;
    const byte BkChip = 30;
    const byte BkDrawer = 31;
    const byte BkViewer = 32;

    const byte PHoverShow = 90, PHoverRoot = 91, PHoverAsk = 92, PAnim = 93, PGrad = 94, PDrift = 95;
    const byte PGlow = 96, PBar = 97, PEvents = 98;
    const byte PSelectable = 99, PWMin = 100, PWMax = 101, PPane = 102;
    const byte PDrop = 103, PDrag = 104;                                   // drop targets, drag payload
    const byte PMaxBytes = 105, PPipes = 106, PCounter = 107, PWarn = 108, PComplete = 109, PTrigger = 110,
      PHistory = 111, PPaste = 112, PKeys = 113, PDebounce = 114, PAutosave = 115;   // text-input ergonomics
    const byte PWrapCols = 116, PMaxLines = 117, PMono = 118, PTotal = 119, PRowH = 120, PKeep = 121;
    const byte PNewLabel = 122, POlder = 123, PSeen = 124;
    const byte PSelect = 125, PSettle = 126;
    const byte PGroup = 127, PSort = 128, PSortDir = 129;
    const byte PDivider = 130, PContext = 131, PAnchor = 132, PSide = 133,
      PMenuBtn = 134, PReport = 135, PClose = 136, PCount = 137;
    const byte POn = 138, POpens = 139;

    const byte PScale = 141, PFont = 142, PAnimMs = 143, PAsset = 144;
    const byte PRadius = 145, PStroke = 146, PFillA = 147, PFrac = 148, PFracMin = 149, PFracMax = 150;
    const byte PHoverBg = 151, PHoverOnly = 152;

    /// <summary>Ops: rows, scroll-to and animate, with their sub-kinds.</summary>
    const byte OpRows = 6, OpScrollTo = 7, OpAnimate = 8;
    const byte RowsSet = 0, RowsInsert = 1, RowsRemove = 2;
    const byte AnimSlide = 1, AnimGlow = 2, AnimFlash = 3, AnimPop = 4, AnimFade = 5;

    /// <summary>
    /// Event bits. EvMiddle, EvMove and EvWheel continue the sequence up to 128.
    /// </summary>
    const byte EvClick = 1, EvDouble = 2, EvTriple = 4, EvRight = 8, EvLong = 16;
    const byte FxLink = 8;               // the cell carries its URL, activated like a news link
    const byte SideBelow = 0, SideAbove = 1, SideRight = 2, SideLeft = 3;

    /// <summary>
    /// Each thread has its own copy, so a value left by a render on one thread is not seen by a
    /// measure pass on another.
    /// </summary>
    [ThreadStatic]
    static double s_sceneW;              // render-time child width, consumed by the measure pass that follows

    Avalonia.Input.KeyModifiers _clickMods;   // modifiers held during the current route
    readonly Dictionary<int, Bitmap> _assets = new();   // decoded assets by id
    /// <summary>
    /// Upper bound on rows for a vlist.
    /// </summary>
    const int VMaxRows = 1_000_000;
    ushort _hoverAsked;
    SBlock? _hoverBlock;
    DateTime _hoverSince;

    ushort _clickId;
    int _clickN;
    DateTime _clickAt;

    const byte BkSplit = 33, BkChart = 34, BkSlider = 35, BkCanvas = 36;

    const byte PReportScroll = 158, PScrollPos = 159, PSplitAt = 160, PSplitMin = 161;
    const byte PClock = 162, PAt = 163, PChart = 164, PData = 165, PData2 = 166,
        PLabels = 167, PMinV = 168, PMaxV = 169, PStep = 170, PSpin = 171, PViewW = 172,
        PViewH = 173, PUnit = 174, PAxes = 175;

    const byte EvMiddle = 32, EvMove = 64, EvWheel = 128;
    const byte SfSize = 8;
    const byte ClockTime = 1, ClockTimeSec = 2, ClockDate = 3, ClockDateTime = 4,
        ClockCountdown = 5, ClockElapsed = 6, ClockAgo = 7, ClockAt = 8;
    const byte ChartLine = 0, ChartBar = 1, ChartArea = 2, ChartSpark = 3;
    const byte AxesLabels = 1, AxesGrid = 2, AxesTip = 4;
    const byte DrawReplace = 0, DrawAppend = 1;
    const byte DTag = 1, DLine = 2, DRect = 3, DEllipse = 4, DPoly = 5, DText = 6, DImage = 7, DClear = 8;
    /// <summary>
    /// CanvasMaxBytes is 1 MiB, half of SceneMaxBytes.
    /// </summary>
    const int CanvasMaxOps = 20000, CanvasMaxBytes = 1048576;

    Avalonia.Input.IPointer? _pointer;                       // the device whose release ends the drag
    bool _wheelShift;
    (SceneTree Scene, SBlock Block)? _moveOn;                // the pointer's current target
    string _moveKey = "";                                    // the last Move sent
    DateTime _moveAt;                                        // last Move line out
    (Drag6 Kind, SceneTree Tree, SBlock B, double Axis, RainwireMenu.SGadget? Wgt)? _drag6;
    SBlock? _splitClicked; DateTime _splitClickedAt;

    const int WkClear = 0, WkMostly = 1, WkPartly = 2, WkCloudy = 3, WkFog = 4, WkDrizzle = 5,
        WkRain = 6, WkHeavy = 7, WkFreeze = 8, WkSnow = 9, WkHeavySnow = 10, WkThunder = 11;
    Weather? _wx;
    Rect _wxBox;
    bool _wxHot;

    const int IcDot = 12, IcStar = 13, IcHeart = 14, IcCheck = 15, IcCross = 16, IcUp = 17,
        IcDown = 18, IcClock = 19, IcMoon = 20;

    const byte WiPicture = 1;
    Wire? _wire, _wireKeep;
    Rect _wireBox, _wireList;

    double _wireOff;
    double _wireLoop;
    double _wireLaidW, _wireLaidU;
    DateTime _wireTick;         // last motion sample
    DateTime _wireHeld;         // last press
    int _wireHover;

    const double WireHeadSize = 13.5;
    const double WireTagSize = 10.5;
    const double WireRowGap = 10;

    bool Wide(string name) => _gWide.Contains(name);
    /// <summary>
    /// News and weather get a fixed flag set: close, expand, collapse, move and resize (1+2+8+16+32
    /// = 59), with no click, keep or tray. Any other name uses the flags of its registered gadget,
    /// or 0 when no gadget has that name.
    /// </summary>
    byte WidgetFlags(string name) => name is "news" or "weather"
        ? (byte)(GfClose | GfExpand | GfCollapse | GfMove | GfResize)
        : _gadgets.Values.FirstOrDefault(g => g.Name == name)?.Flags ?? 0;
    /// <summary>
    /// Creates and stores a default GPlace on first use, so callers can assign fields directly.
    /// Collapsed below only reads and never creates an entry.
    /// </summary>
    GPlace PlaceOf(string name) => _gPlace.TryGetValue(name, out var p) ? p : _gPlace[name] = new();
    bool Collapsed(string name) => _gPlace.TryGetValue(name, out var p) && p.Collapsed;

    /// <summary>
    /// Header layout: byte 4 is the slot, which must be below 16; byte 5 holds the flags; byte 6 is
    /// the weight, clamped to 1..100 so 0 becomes 1 and 200 becomes 100. Bytes 7 and 8 are passed
    /// to Str as the lengths of the name and title, read from offset 12 with o advanced by
    /// reference. An empty name is ignored.
    /// </summary>
    void OnGadget(byte[] p)
    {
        if (p.Length < 12 || p[4] >= 16) return;
        var o = 12; var name = Str(p, ref o, p[7]); var title = Str(p, ref o, p[8]);
        if (name.Length == 0) return;
        // The matches are copied with ToList first, because removing from the SortedList while
        // enumerating its Values would throw.
        var slot = _gadgets.Values.Where(g => g.Name == name && g.Slot != p[4]).ToList();
        foreach (var g in slot) _gadgets.Remove(g.Slot);                          // the same name in another slot goes
        // Replaces any gadget already in this slot. Only slot, flags, weight, name and title are
        // set here.
        _gadgets[p[4]] = new() { Slot = p[4], Flags = p[5], Weight = Math.Clamp((int)p[6], 1, 100), Name = name, Title = title };
        TrayUpdate();
        Redraw();
    }

    /// <summary>The part packets: the header's slot byte names the gadget. A part that fails validation drops the whole gadget.</summary>
    void OnGadgetPart(string verb, byte[] p, string path)
    {
        // Byte 4 names the slot and the payload starts at byte 8. Parts for an unregistered slot
        // are ignored.
        if (p.Length < 9 || !_gadgets.TryGetValue(p[4], out var g)) return;
        var body = p[8..];
        var dropped = false;
        switch (verb)
        {
            case "GadgetScene":
                if (body.Length < 12) return;
                var t = SceneHeadRead(body, out var why);
                // Forces SfFull on and SfOver off. A header with flags 2 (SfOver) ends as (2|1) &
                // ~2 = 1.
                t.Flags = (byte)((t.Flags | SfFull) & ~SfOver);
                // The tree is still assigned, but the gadget is removed below when the declared
                // block count is over the limit.
                dropped = t.Want > SceneMaxBlocks;
                g.Tree = t;
                break;
            case "GadgetBlocks":
                // Only blocks and patches can drop the gadget. Every part except GadgetScene is
                // ignored until a tree exists.
                if (g.Tree != null) dropped = SceneBlocksInto(g.Tree, body) < 0;
                break;
            case "GadgetCells":
                if (g.Tree != null) SceneCellsInto(g.Tree, body);
                break;
            case "GadgetImage":
                if (g.Tree != null) SceneImageInto(g.Tree, body, path);
                break;
            case "GadgetPatch":
                if (g.Tree != null) dropped = !ScenePatchInto(g.Tree, body);
                break;
            case "GadgetDraw":
                if (g.Tree != null) SceneDrawInto(g.Tree, body);
                break;
        }
        // Every path that reaches here bumps the scene generation and redraws, including unknown
        // verbs. Only a short GadgetScene body returns early.
        if (dropped) _gadgets.Remove(g.Slot);
        _sceneGen++;
        Redraw();
    }

    /// <summary>
    /// Returns null for an empty slot, and the placement and state handlers then ignore the packet.
    /// </summary>
    string? SlotName(int slot) => slot == SlotWeather ? "weather" : slot == SlotNews ? "news"
        : _gadgets.TryGetValue(slot, out var g) ? g.Name : null;

    void OnGadgetPlace(byte[] p)
    {
        // The packet needs 24 bytes: dock at byte 5, order at 6, flags at 7, and four floats from
        // byte 8.
        if (p.Length < 24 || SlotName(p[4]) is not { } name) return;
        // Each float is clamped to 0..1: 1.7 becomes 1, -0.2 becomes 0, and NaN or infinity
        // becomes 0.
        double F(int o) { var f = BitConverter.ToSingle(p, o); return float.IsFinite(f) ? Math.Clamp(f, 0f, 1f) : 0f; }
        var pl = new GPlace
        {
            Dock = Math.Min(p[5], DockTray), Order = p[6],
            Collapsed = (p[7] & PlCollapsed) != 0,
            X = F(8), Y = F(12), W = F(16), H = F(20),                            // a non-finite float becomes 0
        };
        _gPlace[name] = pl;
        _gBoard[name] = pl.Copy();
        TrayUpdate();
        Redraw();
    }

    void OnGadgetState(byte[] p)
    {
        // The packet needs 16 bytes. The slot must resolve to a name, so a state packet for an
        // empty slot is dropped.
        if (p.Length < 16 || SlotName(p[4]) is not { } name) return;
        var kind = p[5];
        // Removal applies only to registered slots (below 16), so news and weather cannot be
        // removed here. Focus is cleared only when it was on the removed name.
        if ((kind & StRemove) != 0 && p[4] < 16) { _gadgets.Remove(p[4]); if (_gFocus?.Name == name) _gFocus = null; }
        if ((kind & StCollapse) != 0) PlaceOf(name).Collapsed = true;
        if ((kind & StExpand) != 0) PlaceOf(name).Collapsed = false;
        // Item3 is the stored Flash. If a packet with StAttention is followed by one without it,
        // Flash stays true.
        var prior = _gState.TryGetValue(name, out var pr) && pr.Item3;
        // State is recorded by name even when this packet removed the gadget, so it stays
        // available if the same name is registered again.
        _gState[name] = (U32(p, 8), U32(p, 12), (kind & StAttention) != 0 || prior);
        TrayUpdate();
        Redraw();
    }

    /// <summary>A new menu drops the gadgets that are neither kept nor in the tray.</summary>
    void GadgetsForMenu()
    {
        // Only gadgets with GfKeep or GfTray survive: flags 64 or 128 keep a gadget, while flags 4
        // removes it. ToList again avoids changing the collection while it is enumerated.
        foreach (var g in _gadgets.Values.Where(g => (g.Flags & (GfKeep | GfTray)) == 0).ToList())
            _gadgets.Remove(g.Slot);
        // Focus is cleared even when the focused gadget was kept.
        _gFocus = null;
        TrayUpdate();
    }

    /// <summary>Forgets every gadget with its placement and state, and closes the tray.</summary>
    void WidgetsForget()
    {
        // This also clears placement and state for news and weather, and cancels any gadget drag
        // in progress.
        _gClosed.Clear(); _gWide.Clear(); _gadgets.Clear(); _gPlace.Clear(); _gBoard.Clear(); _gState.Clear(); _gMovedLater.Clear(); _gFocus = null; _gDrag = null;
        TrayClose();
        TrayUpdate();
    }
}
