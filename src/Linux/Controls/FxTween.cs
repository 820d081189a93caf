using System;
using System.Diagnostics;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Time-driven number tween for cases where a plain transform animation
/// won't do. The timer spins only while a tween is in flight.
/// </summary>
internal sealed class FxTween
{
    /// <param name="duration">Total animation length.</param>
    /// <param name="apply">Receives progress 0..1 — eased if an ease was given.</param>
    /// <param name="completed">Runs once, on the Dispatcher thread, at progress 1.</param>
    /// <param name="ease">Optional easing function; null = linear.</param>
    public static FxTween Run(TimeSpan duration, Action<double> apply,
        Action? completed = null, Func<double, double>? ease = null)
    {
        // Progress 0 is applied before the first tick, so the start state shows without waiting
        // the 16 ms interval.
        var tween = new FxTween(duration, apply, completed, ease);
        apply(0);
        // The stopwatch starts just before the timer so elapsed time counts from the moment the
        // tween begins.
        tween._clock.Start();
        tween._timer.Start();
        return tween;
    }

    /// <summary>
    /// Cancel only stops the timer, so apply stops at its last value and completed is never
    /// invoked.
    /// </summary>
    public void Cancel() => _timer.Stop();

    /// <summary>Common out-ease: fast start, soft settle.</summary>
    public static double EaseOutCubic(double t) => 1 - Math.Pow(1 - t, 3);

    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = new();

    private FxTween(TimeSpan duration, Action<double> apply,
        Action? completed, Func<double, double>? ease)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16), // ~60 fps
        };
        _timer.Tick += (_, _) =>
        {
            // A zero or negative duration jumps straight to progress 1 on the first tick, which
            // also avoids dividing by zero.
            var p = duration <= TimeSpan.Zero
                ? 1.0
                : Math.Min(1.0, _clock.Elapsed.TotalMilliseconds / duration.TotalMilliseconds);
            apply(ease != null ? ease(p) : p);
            // The check uses raw progress, not the eased value, so an ease that never reaches 1
            // still ends the tween.
            if (p >= 1)
            {
                _timer.Stop();
                // The timer is stopped first, so no further tick can run apply again after
                // completed.
                completed?.Invoke();
            }
        };
    }
}
