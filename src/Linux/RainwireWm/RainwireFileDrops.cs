using System.Linq;
using Avalonia;
using Avalonia.Threading;
using TERMinator.Linux.Controls;

namespace TERMinator.Linux.RainwireWm;

/// <summary>
/// Where a dragged file lands on the Rainwire board. The client works out what
/// the files were dropped onto and offers them to the server one by one; the
/// files the server accepts are sent once zmodem is ready for them.
/// "rwfiles" is the module whose layer takes a drop while it is showing, and a
/// scene takes the drops on its own rows.
/// </summary>
public sealed class RainwireFileDrops
{
    /// <summary>The module id a drop on the files module answers to.</summary>
    public const string FilesModule = "rwfiles";

    /// <summary>How long an unanswered batch survives.</summary>
    static readonly TimeSpan BatchLife = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The current offer batch; while it is unanswered and under BatchLife old, new drops are
    /// turned away.
    /// </summary>
    readonly WmSession _session;
    readonly RainwireDeskLayer _desk;
    readonly Func<string, EngineHostLayer?> _moduleLayer;
    readonly Action<string> _toast;
    readonly Action<string[]> _runSend;
    Batch? _batch;
    /// <summary>
    /// Accepted paths waiting for zmodem. This is set only when at least one offer was accepted,
    /// and HandleZmodem clears it when it hands them on.
    /// </summary>
    string[]? _pendingSend;
    DateTime _pendingSendAt;
    RainwireMenu? _scene;
    readonly DispatcherTimer _tidy;

    public RainwireFileDrops(WmSession session, RainwireDeskLayer desk,
        Func<string, EngineHostLayer?> moduleLayer, Action<string> toast,
        Action<string[]> runSend)
    {
        _session = session;
        _desk = desk;
        _moduleLayer = moduleLayer;
        _toast = toast;
        _runSend = runSend;
        session.FileGo += OnFileGo;
        session.FileNo += OnFileNo;
        // Runs every 5 seconds, so a stale batch or pending send can outlive BatchLife by up to 5
        // seconds before it is dropped.
        _tidy = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _tidy.Tick += (_, _) => Tidy();
        _tidy.Start();
    }

    /// <summary>Pulls in whatever messages are waiting.</summary>
    public Action? DrainMessages { get; set; }

    /// <summary>The scene takes its own file drags and shows the server's
    /// answer to them.</summary>
    public void AttachScene(RainwireMenu menu)
    {
        _scene = menu;
        _session.DragFileScene += (row, ok, label, hint) =>
            menu.SceneDragAnswer((ushort)row, ok, label, hint);
    }

    /// <summary>The drag left the window, so put the scene's hover back.</summary>
    public void DragLeft() => _scene?.SceneDropHover(0);

    /// <summary>The board went away.</summary>
    public void Reset()
    {
        _batch = null;
        _pendingSend = null;
    }

    /// <summary>
    /// Expires a batch the server never fully answered, and a send zmodem never asked for, so later
    /// drops aren't blocked for good.
    /// </summary>
    void Tidy()
    {
        var now = DateTime.UtcNow;
        if (_batch != null && now - _batch.At > BatchLife)
            _batch = null;
        if (_pendingSend != null && now - _pendingSendAt > BatchLife)
            _pendingSend = null;
    }

    readonly List<(string why, DateTime at)> _reasons = [];

    // Every refusal of the last few seconds, not just the last one: a batch is
    // answered one file at a time, so each refusal on its own would flash past.
    void ShowReason(string reason)
    {
        // An empty reason is ignored. The callers in this class substitute their own text for it
        // first.
        if (reason.Length == 0)
            return;
        var now = DateTime.UtcNow;
        // Keeps refusals from the last 6 seconds and shows at most the newest 4, one per line.
        _reasons.RemoveAll(r => now - r.at > TimeSpan.FromSeconds(6));
        _reasons.Add((reason, now));
        _toast(string.Join("\n", _reasons.TakeLast(4).Select(r => r.why)));
    }

    enum Target { None, Module, Desk, Scene }

    /// <summary>Where a point of this window sits under a file drag.</summary>
    (Target kind, int fit, int x, int y) TargetAt(Visual root, Point p)
    {
        // The scene is asked first and wins over the module and the desk. Row 0 means no scene
        // row, so only rows above 0 count.
        if (_scene != null && _scene.SceneDropTarget(root, p, out var sp) is var row && row > 0)
            return (Target.Scene, row, (int)sp.X, (int)sp.Y);
        var mod = _moduleLayer(FilesModule);
        // The files module's layer takes the drop only while it is effectively visible and the
        // point lies on its frame.
        if (mod != null && mod.IsEffectivelyVisible && mod.FramePoint(root, p, out var gx, out var gy))
            return (Target.Module, 0, gx, gy);
        // The desk takes drops only while the session is active, not suspended, and the desk is
        // showing.
        if (!_session.Active || _session.Suspended || !_desk.IsEffectivelyVisible)
            return (Target.None, 0, 0, 0);
        if (root.TranslatePoint(p, _desk) is not { } dp)
            return (Target.None, 0, 0, 0);
        var (fit, x, y) = _desk.DropTarget(dp);
        return (Target.Desk, fit, x, y);
    }

    /// <summary>Whether a drop at this point would be taken; lights the scene
    /// row under it.</summary>
    public bool CanTake(Visual root, Point p)
    {
        // The scene row is carried in the fit slot of the tuple.
        var (kind, scene, _, _) = TargetAt(root, p);
        _scene?.SceneDropHover(kind == Target.Scene ? (ushort)scene : (ushort)0);
        return kind != Target.None;
    }

    /// <summary>Offers the dropped files to the server, one offer per file.
    /// Folders are left out.</summary>
    public bool Drop(Visual root, Point p, string[] dropped)
    {
        var (kind, fit, x, y) = TargetAt(root, p);
        // Clears the row highlight whether or not the drop is taken.
        _scene?.SceneDropHover(0);
        if (kind == Target.None)
            return false;
        // Returning true here still marks the drop as handled. The refusal shows as a toast rather
        // than letting the drop fall through.
        if (_batch != null && DateTime.UtcNow - _batch.At < BatchLife)
        {
            _toast("Still waiting on the board for the last files dropped");
            return true;
        }
        if (_pendingSend != null)
        {
            _toast("A transfer is waiting to start: drop the files again after it");
            return true;
        }
        var files = new List<string>();
        var skipped = 0;
        foreach (var path in dropped)
        {
            // Paths that are neither files nor folders are dropped silently and not counted as
            // skipped.
            if (File.Exists(path))
                files.Add(path);
            else if (Directory.Exists(path))
                skipped++;
        }
        if (files.Count == 0)
        {
            _toast(skipped > 0 ? "Folders can't be uploaded: drop the files in them" : "Nothing to upload");
            return true;
        }
        if (skipped > 0)
            _toast("Folders were left out: only files can be uploaded");
        _batch = new Batch { Paths = files.ToArray() };
        // Drops on the scene and on the module both go to the files module; desk drops carry no
        // module.
        var module = kind is Target.Module or Target.Scene ? FilesModule : null;
        var scrow = kind == Target.Scene ? fit : 0;
        // Offers are numbered from 1, so three files give offers 1, 2 and 3 of 3. OnFileGo and
        // OnFileNo index back into Paths with n - 1.
        for (var i = 0; i < files.Count; i++)
        {
            var path = files[i];
            long size;
            // A file whose length can't be read is offered with size 0 rather than being left out.
            try { size = new FileInfo(path).Length; }
            catch { size = 0; }
            // On a scene row the desk fit is sent as 0 and the row goes in its own field.
            _session.FileOffer(i + 1, files.Count, scrow > 0 ? 0 : fit, module,
                x, y, Path.GetFileName(path), size, scrow);
        }
        return true;
    }

    void OnFileGo(IReadOnlyList<int> ns)
    {
        var batch = _batch;
        if (batch == null)
            return;
        var send = new List<string>();
        // Numbers outside 1..Paths.Length are ignored. So is any number already answered, so a
        // repeated accept never queues a file twice.
        foreach (var n in ns)
            if (n >= 1 && n <= batch.Paths.Length && batch.Answered.Add(n))
                send.Add(batch.Paths[n - 1]);
        // Once every offer has an answer, the batch is cleared and new drops are allowed again.
        if (batch.Answered.Count >= batch.Paths.Length)
            _batch = null;
        if (send.Count == 0)
            return;
        // Adds to any earlier pending send rather than replacing it.
        _pendingSend = _pendingSend == null ? send.ToArray() : [.. _pendingSend, .. send];
        _pendingSendAt = DateTime.UtcNow;
    }

    void OnFileNo(int n, int from, string reason)
    {
        // A positive n with a negative from marks a refusal of one of our own offers. Anything
        // else is taken as a refused download.
        if (n > 0 && from < 0)
        {
            // A refused offer of our own batch counts as answered.
            var batch = _batch;
            // An n above the batch size is shown but not counted as an answer.
            if (batch != null && n <= batch.Paths.Length)
            {
                batch.Answered.Add(n);
                if (batch.Answered.Count >= batch.Paths.Length)
                    _batch = null;
            }
            ShowReason(reason.Length > 0 ? reason : "A file was refused");
            return;
        }
        ShowReason(reason.Length > 0 ? reason : "That file can't be downloaded");
    }

    /// <summary>Pulls in waiting messages, then hands the accepted files to the
    /// sender once zmodem is ready for them.</summary>
    public bool HandleZmodem(int direction)
    {
        DrainMessages?.Invoke();
        // Only direction -101 with accepted files waiting starts a send; every other call only
        // drains messages.
        if (direction == -101 && _pendingSend != null)
        {
            var send = _pendingSend;
            // Cleared before _runSend, so a call back into this method during the send can't send
            // the same files twice.
            _pendingSend = null;
            _runSend(send);
            return true;
        }
        return false;
    }

    sealed class Batch
    {
        public required string[] Paths;
        public readonly HashSet<int> Answered = [];
        public DateTime At = DateTime.UtcNow;
    }
}
