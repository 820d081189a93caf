using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TERMinator.Windows.RainwireWm;

namespace TERMinator.Windows.Controls;

/// <summary>
/// Rainwire overlay menus: dims the terminal and draws menus, dialogs, news, pages, lists, forms, pictures, scenes and
/// widget gadgets over it. This part holds the constants, the state, the constructor and the message dispatcher.
/// </summary>
public sealed partial class RainwireMenu : Grid
{
    // ── protocol ──

    const uint None = 0xFF000000u;
    const int MaxValue = 1000;
    const int MaxNews = 60;
    const int MaxItems = 120;
    const byte MaxLines = 40;
    const double Dim = 0.10;
    const double GadgetScale = 0.72;
    const double Gap = 18, StatH = 24;
    const double MarkW = 14;   // marker slot before a field caption
    const double HelpH = 28, KeyW = 30, FormRow = 36;
    const double MonoSize = 13;
    const int RainCols = 80;

    // ── scene ──

    const byte SfFull = 1, SfOver = 2;
    const int SceneMaxBlocks = 5000, SceneMaxBytes = 2097152;
    const int CellsMaxCols = 400, CellsMax = 65536;
    const int VMaxRows = 1_000_000;
    const int CanvasMaxOps = 20000, CanvasMaxBytes = 1048576;

    const double WireHeadSize = 13.5;
    const double WireTagSize = 10.5;
    const double WireRowGap = 10;

    static DateTime s_drawFailedAt;

    [ThreadStatic]
    static double s_sceneW;              // render-time child width, consumed by the measure pass that follows

    // ── children: the hit surface, the popup layer, and the header picture ──

    readonly Surface _surface;
    readonly Overlay _overlay;
    readonly Image _header;

    readonly DispatcherTimer _anim;
    readonly DispatcherTimer _ping;
    readonly DispatcherTimer _rainTick;
    readonly DispatcherTimer _collapse;

    TrayBar? _tray;
    Popup? _trayPop;
    bool _trayQuiet;

    bool _smoothPixels;
    bool _headerPixelArt;

    // ── menu state ──

    Head _head = new();
    Style _st = new();
    readonly List<Item> _items = new();
    int _want;                   // items the frame declared
    bool _complete;              // every declared item arrived

    int _sel;
    bool _waiting;

    string _bbs = "", _clock = "";
    int _node, _minutes;

    string? _headerPath;
    int _headerW, _headerH;

    DateTime _shownAt;

    Dialog? _dialog;

    bool _active;                // shown
    string _toast = "";
    BitmapSource? _backdrop;
    string? _backdropPath;
    int _bdScreenCols, _bdScreenRows;
    int _bdCols, _bdRows;
    uint _toastFg, _toastBg;

    DateTime _toastUntil;

    bool _dialogKeyed;
    bool _isNews;                // the news-feed screen
    bool _newsLinks;             // the frame declared link rows

    Point _mouse = new(-1, -1);  // hover
    readonly List<(Rect R, string Url)> _linkHits = new();   // link spans recorded by Render
    readonly List<NewsItem> _news = new();
    int _newsWant;                                        // items the frame declared
    List<NewsRun> _newsRuns = new();                      // the laid-out news page
    double _newsH, _newsLaidW, _newsLaidU;

    readonly uint[] _nc = { 0x101010u, 0x181818u, 0xFFFFFFu, 0xBEBEBEu, 0xFFFFFFu,
                            0xA0A0A0u, 0x5C5C5C, 0x000000, 0xFFFFFFu, 0, 0, 0, 0 };

    string _earlier = "";                 // the divider's text
    string _foot = "";
    List<NewsStat[]> _stats = new();

    double _scroll;              // the shared viewport offset
    double _scrollTo;            // wheel steps land here, the offset glides to it
    double _scrollMax, _viewH;

    // ── page and list state ──

    bool _isPage;
    bool _isList;
    readonly uint[] _pc = { 0x181818u, 0xA0A0A0u, 0x5C5C5C, 0, 0, 0, 0 };
    readonly uint[] _lc = { 0xFFFFFFu, 0x181818u, 0xA0A0A0u, 0x404040u, 0, 0, 0, 0, 0, 0 };

    Span[] _pageHdr = Array.Empty<Span>();
    readonly List<Span[]> _lines = new();                 // the declared lines, in declared order
    int _linesWant;

    (int Chars, string Label)[] _lcols = Array.Empty<(int, string)>();
    string _lempty = "";
    string _lfooter = "";
    string _lkeys = "";
    string _ledge = "";
    byte _lflags;
    int _lstart, _lsel;
    int _rowsWant;
    readonly List<LRow> _rows = new();

    readonly List<(Rect, int)> _rowHits = new();   // built by Render
    bool _listSnap;

    // ── form state ──

    bool _isForm;
    readonly uint[] _fc = { 0x000090u, 0xFFFFFFu, 0, 0xA0A0A0u, 0xC0C0C0u, 0x404040u, 0, 0, 0, 0, 0 };
    readonly List<FField> _fields = new();
    int _fieldsWant;
    int _formField;
    int _formSeq;
    string _fhint = "", _ferr = "";
    DateTime _caretAt;                                    // typing restarts the caret
    readonly List<(Rect, int field, int choice, double x0)> _fieldHits = new();   // field/option hits

    // ── picture state ──

    bool _isPic;
    bool _hasChart;
    readonly uint[] _xc = { 0x000090u, 0xA0A0A0u, 0x5C5C5C, 0, 0, 0, 0, 0, 0, 0 };
    string[] _tabs = Array.Empty<string>();
    int _tab;
    Span[][] _heads = Array.Empty<Span[]>(), _notes = Array.Empty<Span[]>();
    Chart? _chart;
    readonly List<(Rect, int)> _tabHits = new();

    BitmapSource? _picImage;
    string? _picImagePath;
    bool _picSmooth;
    double _u;          // cell size in DIPs
    double _dpi = 1;    // device pixels per DIP
    double _rowH;       // a list row

    Rect _box;          // the menu/news/page/list card
    readonly List<Drop> _drops = new();
    int _dropRows;

    int _rainTicks;
    DateTime _lastInput;

    // ── scene state ──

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
    WmFont? _cellFont;
    bool _cellFontTried;
    readonly Dictionary<string, BitmapImage> _sceneImages = new();
    uint[]? _sc;
    double _sScale = 1;

    SBlock? _dragRow;
    Point _dragFrom;
    bool _dragging;
    bool _dragOk;
    bool _dragLeft;
    string? _dragLabel;
    string? _dragHint;
    ushort _dropLit;

    readonly Dictionary<int, BitmapImage> _assets = new();   // decoded assets by id
    ushort _hoverAsked;
    SBlock? _hoverBlock;
    DateTime _hoverSince;

    ushort _clickId;
    int _clickCount;
    DateTime _clickAt;

    (SceneTree Tree, SBlock Block)? _moveOn;                 // the pointer's current target
    string _moveKey = "";                                    // the last Move sent
    DateTime _moveAt;                                        // last Move line out
    (Drag6, SceneTree, SBlock, double, SGadget?)? _drag6;
    SBlock? _splitClicked; DateTime _splitClickedAt;

    // ── weather and wire ──

    Weather? _wx;
    Rect _wxBox = Rect.Empty;
    bool _wxHot;

    Wire? _wire, _wireKeep;
    Rect _wireBox = Rect.Empty, _wireList = Rect.Empty;

    double _wireOff;
    double _wireLoop;
    double _wireLaidW, _wireLaidU;
    DateTime _wireTick;         // last motion sample
    DateTime _wireHeld;         // last press
    int _wireHover;

    public RainwireMenu()
    {
        // The control starts hidden and is only made visible by Show; it takes focus so keys reach
        // it, without a focus rectangle.
        Visibility = Visibility.Collapsed;
        Focusable = true;
        FocusVisualStyle = null;

        _surface = new Surface(this);

        // The header image is stretched to whatever box layout gives it and never takes the
        // pointer, so clicks fall through to the surface below.
        _header = new Image
        {
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };

        _overlay = new Overlay(this) { IsHitTestVisible = false };

        // Children added later paint on top, so the header and overlay sit above the surface.
        Children.Add(_surface);
        Children.Add(_header);
        Children.Add(_overlay);

        // Every 40 ms the surface repaints, about 25 frames a second.
        _anim = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
        _anim.Tick += FrameTick;
        _rainTick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(150) };
        _rainTick.Tick += RainTick;
        _ping = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10d) };
        _ping.Tick += PingTick;
        // One-shot: hides the control once a Hide's slide is over, unless it came back up.
        _collapse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _collapse.Tick += CollapseTick;

        SizeChanged += Resized;
    }

    // ----------------------------------------------------------------------------------------
    //  Wire in
    // ----------------------------------------------------------------------------------------

    /// <summary>One message from the engine.  Must be called on the UI thread.</summary>
    public void Handle(string msg)
    {
        // Message form is "Type;key=value;...". Without a semicolon the whole message is the type
        // and there is no payload.
        string t = msg;
        string? payload = null;
        string? path = null;
        int semi = msg.IndexOf(';');
        if (semi >= 0)
        {
            t = msg[..semi];
            var args = msg[(semi + 1)..];
            // path= runs to the end of the message, so it is split off before the rest is read.
            int pi = args.IndexOf("path=", StringComparison.Ordinal);
            if (pi >= 0 && (pi == 0 || args[pi - 1] == ';'))
            {
                path = args[(pi + 5)..];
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
            // A payload that is not valid base64 drops the whole message, including Show or Hide.
            try { p = Convert.FromBase64String(payload); }
            catch (FormatException) { return; }
        }

        try
        {
            // Unknown types are ignored. Every binary handler is skipped when there is no b64
            // payload.
            switch (t)
            {
                case "Hello": if (p != null) OnHello(p); break;
                case "Tick": if (p != null) OnTick(p); break;
                case "Menu": if (p != null) OnMenu(p, path); break;
                case "Items": if (p != null) OnItems(p); break;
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
                case "Dialog": if (p != null) OnDialog(p); break;
                case "Toast": if (p != null) OnToast(p); break;
                case "Backdrop": if (p != null) OnBackdrop(p, path); break;
                case "Scene": if (p != null) OnScene(p); break;
                case "SceneBlocks": if (p != null) OnSceneBlocks(p); break;
                case "SceneCells": if (p != null) OnSceneCells(p); break;
                case "SceneImage": if (p != null) OnSceneImage(p, path!); break;
                case "ScenePatch": if (p != null) OnScenePatch(p); break;
                case "Wire": if (p != null) OnWire(p); break;
                case "WirePic": if (p != null) OnWirePic(p, path); break;
                case "Weather": if (p != null) OnWeather(p); break;
                case "Gadget": if (p != null) OnGadget(p); break;
                case "SceneAsset": if (p != null) OnSceneAsset(p, path!); break;
                case "Sound": case "Open": case "Clipboard": case "SceneToast":
                    HandleV2(t, msg); break;
                case "GadgetDraw": case "GadgetScene": case "GadgetCells":
                case "GadgetImage": case "GadgetPatch": case "GadgetBlocks":
                    if (p != null) OnGadgetPart(t, p, path!); break;
                case "SceneDraw": if (p != null) OnSceneDraw(p); break;
                case "GadgetPlace": if (p != null) OnGadgetPlace(p); break;
                case "GadgetState": if (p != null) OnGadgetState(p); break;
                case "Show": Show(); break;
                case "Hide": Hide(); break;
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
        // A drag in progress is ended first so its state does not outlive the BBS.
        if (_dragRow != null) SceneDragEnd();
        Hide(now: true);
        _items.Clear();
        _complete = false;
        _bbs = _clock = _toast = "";
        _backdrop = null; _backdropPath = null; _picImage = null; _picImagePath = null;
        _isScene = false; _scene = _scenePrev = null; _sceneImages.Clear();
        _cellFont = null; _cellFontTried = false; _dialog = null;
        WireReset();
        _wireKeep = null;          // the BBS changed, so nothing is assumed about the line
        WidgetsForget();
        _assets.Clear();
        SetHeader(null);
    }

    // --- byte helpers --------------------------------------------------------------------

    private static int U16(byte[] b, int o) => b[o] | (b[o + 1] << 8);
    private static uint U32(byte[] b, int o) =>
        b[o] | ((uint)b[o + 1] << 8) | ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24);

    /// <summary>
    /// Reads at most n bytes and never past the end; if o is already past the end, it returns an
    /// empty string and o stays put.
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
        // The first four bytes of every payload are a header that these readers skip.
        int o = 4;
        _minutes = U16(p, o + 2);
        int logo = U16(p, o + 4), bbs = p[o + 6];
        _node = p[o + 7];
        o += 8 + logo * 4;                      // the logo is skipped
        _bbs = Str(p, ref o, bbs);
    }

    private void OnTick(byte[] p)
    {
        // Byte 6 holds the clock string's length, and the string starts at byte 8.
        _minutes = U16(p, 4);
        int o = 8;
        _clock = Str(p, ref o, p[6]);
        if (IsUp) Redraw();
    }

    private void OnMenu(byte[] p, string? path)
    {
        // A new menu ends any drag before its state is replaced.
        if (_dragRow != null) SceneDragEnd();
        int o = 4;
        var h = new Head
        {
            Selected = U16(p, o),
            Count = U16(p, o + 2),
            Layout = p[o + 6],
            Columns = p[o + 7],
            Position = p[o + 8],
            Flags = p[o + 9],
            Width = U16(p, o + 10),
            TileCols = p[o + 12], TileRows = p[o + 13],
            HdrRows = p[o + 15], ScreenRows = p[o + 80], Screen = p[o + 81],
        };
        // The colours start at byte 88 of the payload; the title follows them.
        int ttl = p[o + 4], colors = p[o + 14];
        o += 84;
        // Only the first 28 colours are kept, each with its alpha dropped; every colour sent is
        // stepped over so the title is read from the right offset.
        int i = 0;
        while (i < colors) { if (i < 28) h.Colors[i] = U32(p, o) & 0xffffff; i++; o += 4; }
        h.Title = Str(p, ref o, ttl);

        _head = h;
        _dialog = null;
        WireReset();
        _items.Clear();
        _want = Math.Min(h.Count, MaxItems);

        var scene = h.Screen == 2;
        // The previous scene is kept only when one complete scene follows another.
        _scenePrev = scene && _isScene && _complete ? _scene : null;
        _scene = null;
        _isScene = scene;
        _isNews = !scene && (h.Flags & 0x20) != 0;   // a long reading page, drawn in full
        _isPic = h.Screen == 1;
        // 0x40 alone makes a page and 0x80 alone a list; a form is both bits.
        _isForm = !_isPic && !scene && (h.Flags & 0xC0) == 0xC0;
        _isPage = !_isPic && !scene && !_isForm && (h.Flags & 0x40) != 0;
        _isList = !_isPic && !scene && !_isForm && (h.Flags & 0x80) != 0;
        // The menu counts as complete at once only when it expects no items and no following
        // content messages of any kind.
        _complete = _want == 0 && !_isNews && !_isPage && !_isList && !_isForm && !_isPic && !_isScene;
        if (_isPic)                                   // a picture replaces any chart entirely
        {
            _hasChart = false; _chart = null;
            _picImage = null;
        }
        // Want counters set to -1 make the chunk handlers ignore chunks until the matching header
        // message arrives.
        if (_isForm) _fieldsWant = -1;
        if (_isNews) _newsWant = -1;
        if (_isPage) _linesWant = -1;
        if (_isList) _rowsWant = -1;
        _newsLaidW = -1;
        SetHeader(path);
    }

    private void OnStyle(byte[] p)
    {
        var s = new Style();
        int n = p[5];
        // Each style entry is 4 bytes: an id, one unused byte, and a signed 16-bit value.
        for (int i = 0, o = 8; i < n && o + 4 <= p.Length; i++, o += 4)
        {
            int v = (short)(p[o + 2] | (p[o + 3] << 8));
            // Fractional settings are sent scaled by ten.
            double f = v / 10.0;
            switch (p[o])
            {
                case 1: s.Valign = Math.Clamp(v, 0, 3); break;
                case 2: s.X = Math.Clamp(f, -50, 50); break;
                case 3: s.Y = Math.Clamp(f, -50, 50); break;
                case 4: s.Width = Math.Clamp(f, 0, 100); break;
                case 5: s.Radius = Math.Clamp(f, 0, 24); break;
                case 6: s.Border = Math.Clamp(f, 0, 4); break;
                case 7: s.Padding = Math.Clamp(f, 4, 40); break;
                case 8: s.Opacity = Math.Clamp(f, 30, 100); break;
                case 9: s.Shadow = Math.Clamp(v, 0, 2); break;
                case 10: s.Title = Math.Clamp(v, 0, 2); break;
                case 11: s.Font = Math.Clamp(v, 0, 1); break;
                case 12: s.Size = Math.Clamp(f, 12, 28); break;
                case 13: s.Height = Math.Clamp(f, 18, 48); break;
                case 14: s.Gap = Math.Clamp(f, 0, 12); break;
                case 15: s.Key = Math.Clamp(v, 0, 4); break;
                case 16: s.Sel = Math.Clamp(v, 0, 3); break;
                case 17: s.Marker = v != 0; break;
                case 18: s.SelRadius = Math.Clamp(f, 0, 16); break;
                case 19: s.Fit = Math.Clamp(v, 0, 2); break;
                case 20: s.Help = v != 0; break;      // a hint under the menu
                case 21: s.Status = v != 0; break;    // clock, connect time, date
                case 22: s.Dim = Math.Clamp(f, 0, 30); break;
                case 23: s.Fade = Math.Clamp(f, 0, 600); break;   // fade in/out, in ms
                case 24: s.Hover = v != 0; break;     // paint the pointer's row
            }
        }
        _st = s;
        Redraw();
    }
}
