using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Avalonia.Threading;

namespace TERMinator.Linux.Services;

/// <summary>
/// Desktop notifications through notify-send (freedesktop). Posts are skipped while suppressed.
/// There is one notification on screen at a time: each new one replaces the last. Notifications
/// are shown at least 5 s apart, and later posts coalesce (latest wins). Clicking one brings the
/// window to front. Callers never await Post.
/// </summary>
public sealed class BoardNotifier : IDisposable
{
    private const long MinGapMs = 5000;

    private readonly Func<bool> _suppress;
    private readonly Action _bringToFront;
    private readonly DispatcherTimer _gapTimer;
    private (string Title, string Body)? _waiting;  // latest post while throttled
    private Process? _shown;                         // notify-send waiting for a click
    private string? _shownId;                        // replaced by the next notification
    /// <summary>
    /// Starts one full gap in the past, so the first Post is never throttled.
    /// </summary>
    private long _lastShown = -MinGapMs;

    /// <summary>Whether notify-send (Debian's libnotify-bin) is on the PATH.</summary>
    public static bool Available { get; } =
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, "notify-send")));

    public BoardNotifier(Func<bool> suppress, Action bringToFront)
    {
        _suppress = suppress;
        _bringToFront = bringToFront;
        _gapTimer = new DispatcherTimer();
        _gapTimer.Tick += (_, _) =>
        {
            _gapTimer.Stop();
            // Goes back through Post, so suppression is checked again and the gap is measured
            // again when the timer fires.
            if (_waiting is { } w) { _waiting = null; Post(w.Title, w.Body); }
        };
    }

    public void Post(string title, string body)
    {
        if (_suppress()) return;
        long elapsed = Environment.TickCount64 - _lastShown;
        // While the timer runs, a newer post only replaces the waiting one and never jumps ahead
        // of it, so only the latest waiting post is shown when the gap ends.
        if (elapsed < MinGapMs || _gapTimer.IsEnabled)
        {
            _waiting = (title, body);
            if (!_gapTimer.IsEnabled)
            {
                // Waits only for what is left of the gap; Max(1, ...) keeps the interval positive.
                _gapTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, MinGapMs - elapsed));
                _gapTimer.Start();
            }
            return;
        }
        if (Show(title, body))
            _lastShown = Environment.TickCount64;
    }

    public void Reset()
    {
        _gapTimer.Stop();
        _waiting = null;
    }

    public void Dispose()
    {
        Reset();
        // The notification stays on screen; only its click no longer reaches the window.
        try { _shown?.Kill(); } catch (InvalidOperationException) { }
        _shown = null;
    }

    private bool Show(string title, string body)
    {
        var start = new ProcessStartInfo("notify-send") { UseShellExecute = false, RedirectStandardOutput = true };
        // -p prints the id to replace next time; -A makes a click print "default".
        foreach (var arg in new[] { "-a", "TERMinator", "-p", "-A", "default=Open" })
            start.ArgumentList.Add(arg);
        if (_shownId != null) { start.ArgumentList.Add("-r"); start.ArgumentList.Add(_shownId); }
        // "--" so a board title starting with '-' is never read as an option.
        start.ArgumentList.Add("--");
        start.ArgumentList.Add(title);
        start.ArgumentList.Add(body);
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception) { return false; }   // not installed
        // The previous notify-send only waits for a click on the notification now replaced.
        try { _shown?.Kill(); } catch (InvalidOperationException) { }
        _shown = process;
        _ = Task.Run(async () =>
        {
            var id = await process.StandardOutput.ReadLineAsync();
            Dispatcher.UIThread.Post(() => { if (_shown == process) _shownId = id; });
            while (await process.StandardOutput.ReadLineAsync() is { } line)
                if (line == "default")
                    Dispatcher.UIThread.Post(_bringToFront);
        });
        return true;
    }
}
