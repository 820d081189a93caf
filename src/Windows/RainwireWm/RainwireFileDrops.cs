using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using TERMinator.Windows.Controls;

namespace TERMinator.Windows.RainwireWm;

/// <summary>
/// The Files module's drag and drop with Windows. Files dropped on the board are offered
/// to the daemon, and the ones it picks are sent in a ZMODEM run of their own. An icon
/// dragged out of a window to Explorer is asked of the daemon with a drop-out, received
/// by ZMODEM into a temporary directory, and handed to Windows from there.
///
/// Everything here runs on the UI thread; the session's notices are raised on it too.
/// </summary>
public sealed class RainwireFileDrops
{
    /// <summary>The Files module's id.</summary>
    public const string FilesModule = "rwfiles";

    /// <summary>
    /// How long an offered batch's answers still count. A batch the board has walked away
    /// from must not sit here forever waiting for its ZMODEM run.
    /// </summary>
    private static readonly TimeSpan BatchLife = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a picked icon stays armed for a drag out of the window.
    /// </summary>
    private static readonly TimeSpan ArmLife = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One offered batch, kept to count the daemon's answers. A number outside the batch
    /// is ignored rather than counted.
    /// </summary>
    private sealed class Batch
    {
        public required string[] Paths;
        public readonly HashSet<int> Answered = new();
        public DateTime At = DateTime.UtcNow;
    }

    /// <summary>
    /// One icon dragged to Explorer, between the offer and its last byte. One at a time.
    /// </summary>
    private sealed class Out
    {
        public string Name = "";
        public long Size = -1;
        public bool NameKnown;
        public OutState State;
        public DateTime StateAt = DateTime.UtcNow;
        public string TempDir;
        public string FilePath;
    }
    private enum OutState { Dragging, DropSent, Got, Receiving, Done, Failed }

    private enum Target { None, Module, Desk, Scene }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT r);
    private struct POINT { public int X, Y; }
    private struct RECT { public int Left, Top, Right, Bottom; }

    private readonly WmSession _session;
    private readonly RainwireDeskLayer _desk;
    private readonly Func<string, EngineHostLayer> _moduleLayer;
    private readonly Action<string> _toast;
    private readonly Action<string[]> _runSend;
    private readonly Action<string, Action<bool>> _runReceive;
    private readonly Dispatcher _dispatcher;
    private readonly List<(string Text, DateTime At)> _reasons = new();

    private Batch _batch;
    private string[] _pendingSend;
    private DateTime _pendingSendAt;
    private Out _out;
    private readonly DispatcherTimer _tidy;
    private (string Name, long Size, DateTime At)? _armed;
    private bool _osDragging;
    private RainwireMenu _scene;

    public RainwireFileDrops(
        WmSession session,
        RainwireDeskLayer desk,
        Func<string, EngineHostLayer> moduleLayer,
        Action<string> toast,
        Action<string[]> runSend,
        Action<string, Action<bool>> runReceive)
    {
        _session = session;
        _desk = desk;
        _moduleLayer = moduleLayer;
        _toast = toast;
        _runSend = runSend;
        _runReceive = runReceive;
        _dispatcher = Dispatcher.CurrentDispatcher;

        session.FileGo += OnFileGo;
        session.FileNo += OnFileNo;
        session.FileGet += OnFileGet;
        session.DragFile += OnDragFile;
        desk.DragOutOfWindow = DeskDragOut;

        // Every age and stall limit is only checked on this tick, so each one can run up to 5 s
        // late.
        _tidy = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _tidy.Tick += (_, _) => Tidy();
        _tidy.Start();

        // Whatever the last run left behind.
        _ = Task.Run(() => CleanTemp(TimeSpan.FromHours(12)));
    }

    /// <summary>Reads the session's queued messages.</summary>
    public Action DrainMessages { get; set; }

    /// <summary>
    /// An open window of the Files module: from here on a press on its icon can become a
    /// drag out to Explorer.
    /// </summary>
    public void ModuleLayerOpened(string id, EngineHostLayer layer)
    {
        // Only the Files module's windows can start a drag out.
        if (!string.Equals(id, FilesModule, StringComparison.OrdinalIgnoreCase)) return;
        layer.PointerLeftWindow += l =>
        {
            if (Armed() is var (name, size)) ModuleDragOut(l, name, size);
        };
    }

    /// <summary>
    /// The navigation menu, when there is one. Its icons are scene-graph entities, so
    /// drops on them and drags out of them are asked of the menu.
    /// </summary>
    public void AttachScene(RainwireMenu menu)
    {
        _scene = menu;
        menu.SceneDragLeftWindow += (m, row) =>
        {
            if (Armed() is var (name, size)) SceneDragOut(m, row, name, size);
        };
        _session.DragFileScene += OnDragFileScene;
    }

    /// <summary>The drag left: the drop hover lighting goes out.</summary>
    public void DragLeft() => _scene?.SceneDropHover(0);

    /// <summary>
    /// The session was released: the batch's answers can't be counted any more, and an
    /// icon still mid-flight belongs to the daemon that's been replaced.
    /// </summary>
    public void Reset()
    {
        _batch = null;
        _pendingSend = null;
        _armed = null;
        var o = _out;
        // Marking the transfer failed lets any Wait in Describe or Contents return.
        if (o is { State: not (OutState.Done or OutState.Failed) }) SetOut(o, OutState.Failed);
        _out = null;
    }

    /// <summary>
    /// Ageing, and stall detection: a download the daemon stopped answering for is given
    /// up on here instead of holding the drag forever.
    /// </summary>
    private void Tidy()
    {
        var now = DateTime.UtcNow;
        if (_batch is { } b && now - b.At > BatchLife) _batch = null;
        if (_pendingSend != null && now - _pendingSendAt > BatchLife) _pendingSend = null;
        if (_armed is { } a && now - a.At > ArmLife) _armed = null;
        if (_out is { } o)
        {
            // Example: a drop-out unanswered for 45 s, or a file announced but not started within
            // 90 s, is given up.
            if ((o.State == OutState.DropSent && now - o.StateAt > TimeSpan.FromSeconds(45)) ||
                (o.State == OutState.Got && now - o.StateAt > TimeSpan.FromSeconds(90)))
            {
                SetOut(o, OutState.Failed);
                _toast("The board didn't send the file");
            }
        }
    }

    /// <summary>
    /// What the daemon said about a file it couldn't take, shown together with the other
    /// refusals of the last few seconds.
    /// </summary>
    private void ShowReason(string reason)
    {
        if (reason.Length == 0) return;
        var now = DateTime.UtcNow;
        // Refusals stay for 6 s and the last four are shown. Example: five refusals within 3 s
        // show numbers two to five.
        _reasons.RemoveAll(r => now - r.At > TimeSpan.FromSeconds(6));
        _reasons.Add((reason, now));
        _toast(string.Join("\n", _reasons.TakeLast(4).Select(r => r.Text)));
    }

    /// <summary>What the pointer is over, as the daemon's drops see it.</summary>
    private (Target Target, EngineHostLayer Layer, int A, int X, int Y) TargetAt(DragEventArgs e)
    {
        if (_scene is { } menu)
        {
            var row = menu.SceneDropTarget(e);
            if (row > 0)
            {
                var p = e.GetPosition(menu);
                return (Target.Scene, null, row, (int)p.X, (int)p.Y);
            }
        }
        var layer = _moduleLayer(FilesModule);
        if (layer is { IsVisible: true } && layer.FramePoint(e, out var fx, out var fy))
            return (Target.Module, layer, 0, fx, fy);
        if (_session.Active && !_session.Suspended && _desk.IsVisible)
        {
            var p = _desk.DropTarget(e.GetPosition(_desk));
            return (Target.Desk, null, p.Item1, p.Item2, p.Item3);
        }
        return (Target.None, null, 0, 0, 0);
    }

    public bool CanTake(DragEventArgs e)
    {
        // While our own drag out to Windows runs, the drag over this window is our own icon. It is
        // refused, so a file can't be dropped back on the board.
        var t = _osDragging ? (Target.None, null, 0, 0, 0) : TargetAt(e);
        _scene?.SceneDropHover(t.Target == Target.Scene ? (ushort)t.A : (ushort)0);
        return !_osDragging && t.Target != Target.None;
    }

    /// <summary>
    /// Start a transfer for a drop. Returns whether the host should mark it handled:
    /// <c>false</c> where there is nothing to drop on, or for a drag of the host's own icons.
    /// </summary>
    public bool Drop(DragEventArgs e, string[] dropped)
    {
        var t = TargetAt(e);
        _scene?.SceneDropHover(0);
        if (t.Target == Target.None || _osDragging) return false;

        // The age is checked again here because Tidy only runs every 5 s, so a batch can outlive
        // BatchLife by up to one tick.
        if (_batch != null && DateTime.UtcNow - _batch.At < BatchLife)
        {
            _toast("Still waiting on the board for the last files dropped");
            return true;
        }
        // An upload waiting to start or a download in progress holds the session's ZMODEM run, so
        // a new batch would compete with it.
        if (_pendingSend != null || _out is { State: OutState.Got or OutState.Receiving })
        {
            _toast("A transfer is waiting to start: drop the files again after it");
            return true;
        }

        var paths = new List<string>();
        var folders = 0;
        foreach (var p in dropped)
        {
            if (File.Exists(p)) paths.Add(p);
            else if (Directory.Exists(p)) folders++;
        }
        if (paths.Count == 0)
        {
            _toast(folders > 0 ? "Folders can't be uploaded: drop the files in them" : "Nothing to upload");
            return true;
        }
        if (folders > 0) _toast("Folders were left out: only files can be uploaded");

        _batch = new Batch { Paths = paths.ToArray() };
        // Drops on the module window or the menu go to the Files module. Desktop drops name no
        // module.
        var mod = t.Target is Target.Module or Target.Scene ? FilesModule : null;
        var row = t.Target == Target.Scene ? t.A : 0;
        for (var i = 0; i < paths.Count; i++)
        {
            long size;
            // A file whose size can't be read is offered with size 0 rather than dropped.
            try { size = new FileInfo(paths[i]).Length; } catch { size = 0; }
            // Offers are numbered 1 to Count, the same numbers OnFileGo maps back with n - 1. For
            // a menu drop, A carries the row, so the position argument is sent as 0.
            _session.FileOffer(i + 1, paths.Count, row > 0 ? 0 : t.A, mod, t.X, t.Y,
                               Path.GetFileName(paths[i]), size, row);
        }
        return true;
    }

    private void OnFileGo(IReadOnlyList<int> ns)
    {
        if (_batch is not { } b) return;
        var picked = new List<string>();
        foreach (var n in ns)
            if (n >= 1 && n <= b.Paths.Length && b.Answered.Add(n)) picked.Add(b.Paths[n - 1]);
        // Once every file has been answered, the batch is finished and new drops are accepted
        // again.
        if (b.Answered.Count >= b.Paths.Length) _batch = null;
        if (picked.Count == 0) return;
        // The picked paths wait here for the daemon's ZMODEM run. Tidy drops them after BatchLife
        // if no run comes. Files accepted in a later message of the same batch join them.
        _pendingSend = _pendingSend == null ? picked.ToArray() : [.. _pendingSend, .. picked];
        _pendingSendAt = DateTime.UtcNow;
    }

    private void OnFileNo(int n, int from, string reason)
    {
        // A positive file number with a negative from is a refused upload offer. Anything else is
        // taken as a refused download.
        if (n > 0 && from < 0)
        {
            // Only numbers inside the batch are counted. Example: with 3 files, a refusal for
            // number 5 is shown but not counted.
            if (_batch is { } b && n <= b.Paths.Length)
            {
                b.Answered.Add(n);
                if (b.Answered.Count >= b.Paths.Length) _batch = null;
            }
            ShowReason(reason.Length > 0 ? reason : "A file was refused");
            return;
        }
        if (_out is { State: OutState.Dragging or OutState.DropSent })
            SetOut(_out, OutState.Failed);
        ShowReason(reason.Length > 0 ? reason : "That file can't be downloaded");
    }

    /// <summary>
    /// A ZMODEM run the daemon opened on the session: either the answered batch's picked
    /// files going up, or a file dragged out to Explorer coming down. Returns whether a
    /// run was started here.
    /// </summary>
    public bool HandleZmodem(int direction)
    {
        // Everything the daemon wrote before the run is read and applied first, so what
        // the run needs is known before it starts.
        DrainMessages?.Invoke();
        if (direction == -101
            && _pendingSend is { } paths)
        {
            _pendingSend = null;
            _runSend(paths);
            return true;
        }
        if (direction == -100
            && _out is { State: OutState.Got } o)
        {
            // Each download gets a directory of its own, so the largest-file pick below only sees
            // this run's files. A leftover from another transfer can't be handed to Explorer by
            // mistake.
            var dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
            try { Directory.CreateDirectory(dir); }
            catch (Exception) { SetOut(o, OutState.Failed); return false; }
            o.TempDir = dir;
            SetOut(o, OutState.Receiving);
            _runReceive(dir, ok =>
            {
                // The run ends asynchronously. By then a Reset or a newer drag may have replaced
                // _out, or a stall timeout may have failed it, so a late result is dropped rather
                // than written into the wrong transfer.
                if (!ReferenceEquals(_out, o) || o.State != OutState.Receiving) return;
                string found = null;
                try
                {
                    // The largest file received.
                    found = new DirectoryInfo(dir).GetFiles()
                        .OrderByDescending(f => f.Length).FirstOrDefault()?.FullName;
                }
                catch { }
                if (ok && found != null)
                {
                    o.FilePath = found;
                    SetOut(o, OutState.Done);
                }
                else
                {
                    SetOut(o, OutState.Failed);
                    _toast($"{o.Name} didn't arrive");
                }
            });
            return true;
        }
        return false;
    }

    // ── Out: icons to Explorer ────────────────────────────────────────────

    private static string TempRoot =>
        Path.Combine(Path.GetTempPath(), "TERMinator-drops");

    /// <summary>
    /// Download directories left behind, older than <paramref name="age"/>.
    /// </summary>
    private static void CleanTemp(TimeSpan age)
    {
        try
        {
            if (!Directory.Exists(TempRoot)) return;
            foreach (var d in new DirectoryInfo(TempRoot).GetDirectories())
                if (DateTime.UtcNow - d.CreationTimeUtc > age)
                    try { d.Delete(true); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Armed checks the age itself, since Tidy clears _armed only every 5 s.
    /// </summary>
    private (string Name, long Size)? Armed() =>
        _armed is { At: var t } a && DateTime.UtcNow - t <= ArmLife ? (a.Name, a.Size) : null;

    private void OnDragFile(string module, bool ok, string name, long size, string reason)
    {
        if (!string.Equals(module, FilesModule, StringComparison.OrdinalIgnoreCase)) return;
        // Nothing picked: there is nothing behind the icon.
        if (!ok || name.Length == 0) { _armed = null; return; }
        _armed = (name, size, DateTime.UtcNow);
        // A press that turns out to be a drag may not have left the window yet when the
        // notice lands, so the test runs a tick later.
        _dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
        {
            if (Armed() is var (n, s) && _moduleLayer(FilesModule) is { } l && l.LeftHeldOutsideWindow())
                ModuleDragOut(l, n, s);
        }));
    }

    /// <summary>
    /// The daemon's answer to a press on a menu entry. The menu shows the answer itself;
    /// an ok answer arms a drag out, started a tick later if the button is held outside
    /// the window.
    /// </summary>
    private void OnDragFileScene(int row, bool ok, string label, string hint)
    {
        if (_scene is not { } menu) return;
        menu.SceneDragAnswer((ushort)row, ok, label, hint);
        if (!ok) return;
        _dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
        {
            // The row test makes sure the held press is still on the entry this answer is for.
            if (Armed() is var (n, s) && menu.SceneDragRow == row && menu.SceneDragHeldOutside())
                SceneDragOut(menu, (ushort)row, n, s);
        }));
    }

    private void SceneDragOut(RainwireMenu menu, ushort row, string name, long size)
    {
        if (_osDragging) return;
        // Disarming makes one press start at most one drag out.
        _armed = null;
        RunOsDrag(name, size, nameKnown: true, sendDropOut: () => _session.DropOutModule(FilesModule, row),
                  before: menu.SceneBeginExternalDrag, after: menu.SceneEndExternalDrag);
    }

    /// <summary>
    /// The press began on a Files module window's icon, and the pointer has left the
    /// window.
    /// </summary>
    private void ModuleDragOut(EngineHostLayer layer, string name, long size)
    {
        if (_osDragging) return;
        // Disarming makes one press start at most one drag out.
        _armed = null;
        RunOsDrag(name, size, nameKnown: true, sendDropOut: () => _session.DropOutModule(FilesModule, 0),
                  before: layer.BeginExternalDrag, after: layer.EndExternalDrag);
    }

    /// <summary>A desktop icon's press crossed the edge of the window.</summary>
    private bool DeskDragOut(int from, int x, int y, string label)
    {
        if (_osDragging) return false;
        var name = SafeName(label);
        RunOsDrag(name, -1, nameKnown: false,
                  sendDropOut: () => _session.DropOut(from, x, y),
                  before: null, after: null);
        return true;
    }

    /// <summary>
    /// One drag out to Windows: send the drop-out when Windows drops, and hand over the
    /// file once the daemon's stream has been received.
    /// </summary>
    private void RunOsDrag(string name, long size, bool nameKnown,
        Action sendDropOut, Action before, Action after)
    {
        // Only a transfer still in Dragging may be replaced. Once the drop-out is sent, the
        // daemon's run belongs to it.
        if (_out is { State: OutState.DropSent or OutState.Got or OutState.Receiving })
        {
            _toast("Another file is still on its way: try again when it's done");
            return;
        }
        var acq = _out = new Out { Name = name, Size = size, NameKnown = nameKnown };

        var od = new OsFileDrag
        {
            Describe = dropping => Describe(acq, dropping),
            Contents = () => Contents(acq),
            Dropped = () => { if (_out == acq) { SetOut(acq, OutState.DropSent); sendDropOut(); } },
            Finished = () => _ = Task.Run(() => CleanTemp(TimeSpan.FromMinutes(10))),
        };

        // The flag is set for as long as Run is in progress, so CanTake, Drop and other drag
        // starts see the drag as ours. The finally block clears it even if Run throws.
        _osDragging = true;
        before?.Invoke();
        bool complete;
        try { complete = od.Run(); }
        finally { _osDragging = false; after?.Invoke(); }

        // A drag that ended with nothing dropped leaves nothing in hand.
        if (!complete && acq.State == OutState.Dragging && _out == acq) _out = null;
    }

    private void OnFileGet(int from, string name, long size)
    {
        if (_out is not { State: OutState.DropSent } o) return;
        // Only a real name replaces the one in hand.
        var got = SafeName(name);
        // "download" is SafeName's fallback for an unusable name, so it never replaces a name
        // already known.
        if (got is { Length: > 0 } and not "download") { o.Name = got; o.NameKnown = true; }
        // A negative size means none was given, and the size in hand is kept.
        if (size >= 0) o.Size = size;
        SetOut(o, OutState.Got);
    }

    private void SetOut(Out o, OutState state) { o.State = state; o.StateAt = DateTime.UtcNow; }

    /// <summary>
    /// The name and size a drag is described with. On the drop, an unknown name is waited
    /// for until the daemon has answered or the drag has failed.
    /// </summary>
    private (string Name, long Size) Describe(Out o, bool dropping)
    {
        // A desktop icon's name is only its label until OnFileGet brings the real one. Example:
        // the drop waits up to 30 s for a state past DropSent.
        if (dropping && !o.NameKnown)
            Wait(() => o.State is not (OutState.Dragging or OutState.DropSent), TimeSpan.FromSeconds(30));
        // On a failed drop the name is given as empty, so no file is described for the drop.
        return (o.State == OutState.Failed && dropping ? "" : o.Name, o.Size);
    }

    /// <summary>The received file OLE pulls from on a drop, or null when none arrived.</summary>
    private string Contents(Out o)
    {
        // This wait has no time limit. It ends only when the transfer reaches Done or Failed, or
        // when _out stops being this transfer (after a Reset or a newer drag).
        Wait(() => o.State is OutState.Done or OutState.Failed || _out != o,
             Timeout.InfiniteTimeSpan);
        return o.State == OutState.Done ? o.FilePath : null;
    }

    /// <summary>
    /// Wait with the UI thread's own work still moving — daemon notices included — until
    /// <paramref name="done"/> holds or the time is up.
    /// </summary>
    private void Wait(Func<bool> done, TimeSpan timeout)
    {
        if (done()) return;
        // Timeout.InfiniteTimeSpan is minus one millisecond, so adding it to now would give a
        // deadline already past. MaxValue stands in for never.
        var until = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
        var frame = new DispatcherFrame();
        var check = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(50),
        };
        check.Tick += (_, _) =>
        {
            // Messages are drained on each tick, because the state this wait is watching only
            // changes when daemon notices are applied.
            DrainMessages?.Invoke();
            if (done() || DateTime.UtcNow >= until) { check.Stop(); frame.Continue = false; }
        };
        check.Start();
        // PushFrame throws InvalidOperationException when the dispatcher is shut down or its
        // processing is disabled. The wait then just returns and the caller reads whatever state
        // is in hand.
        try { Dispatcher.PushFrame(frame); }
        catch (InvalidOperationException) { }
        finally { check.Stop(); }
    }

    private static string SafeName(string name)
    {
        var i = name.LastIndexOfAny(['/', '\\']);
        if (i >= 0) name = name[(i + 1)..];
        var bad = Path.GetInvalidFileNameChars();
        // Everything up to the last slash is dropped, along with invalid and control characters
        // and trailing dots. Example: "a/b/report.txt." becomes "report.txt".
        name = new string(name.Where(c => !bad.Contains(c) && c >= ' ').ToArray()).Trim().TrimEnd('.');
        return name.Length > 0 ? name : "download";
    }

    // ── API ───────────────────────────────────────────────────────────────

    /// <summary>The pointer is outside the window the element is in.</summary>
    // The screen, not the control's edge: crossing into another child of this window
    // reports a leave on the layer though the gesture is still in the window.
    public static bool PointerOutsideWindow(DependencyObject el) =>
        Window.GetWindow(el) is { } w && GetCursorPos(out var p)
        && new WindowInteropHelper(w).Handle is var hwnd && hwnd != nint.Zero
        && GetWindowRect(hwnd, out var r)
        && (p.X < r.Left || p.Y < r.Top || p.X >= r.Right || p.Y >= r.Bottom);
}
