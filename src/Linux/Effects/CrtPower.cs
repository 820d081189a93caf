using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;

namespace TERMinator.Linux.Effects;

/// <summary>
/// CRT power on / off animation.
///
/// Power on is a glowing dot that grows, the dot gives way to a line that spreads sideways,
/// then the whole picture is drawn open from that line.
/// Power off reverses it: the picture collapses to a line, squeezes to a dot, then fades.
/// </summary>
internal static class CrtPower
{
    // The glowing dot appears FIRST, then the line spreads out of it, then the picture opens.
    // Dot 300ms -> spread 260ms -> open 360ms = 920ms at 1x.
    private static readonly TimeSpan DotDuration = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan SpreadDuration = TimeSpan.FromMilliseconds(260);
    private static readonly TimeSpan OpenDuration = TimeSpan.FromMilliseconds(360);

    private static readonly TimeSpan CollapseDuration =
        TimeSpan.FromMilliseconds(170);

    // Power-off: the picture collapses to a bright line, the line squeezes shut,
    // then a round white-hot dot lingers and fades. Reads as a CRT shutting down.
    private static readonly TimeSpan SqueezeDuration =
        TimeSpan.FromMilliseconds(140);

    private static readonly TimeSpan DotLingerDuration = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan DotFadeDuration = TimeSpan.FromMilliseconds(260);

    /// <summary>
    /// Height of the collapsed picture, as a fraction of its full height.
    /// </summary>
    private const double LineScaleY = 0.004;

    /// <summary>The dot's diameter.</summary>
    private const double DotSize = 9;

    /// <summary>
    /// Bumped by every new animation. A running animation whose generation is no longer
    /// current stops itself, so an older cycle never touches the content again.
    /// Not `volatile`: the animation runs on the UI thread (it is a DispatcherTimer).
    /// </summary>
    private static int _generation;

    /// <summary>
    /// Sums the three power-on phases, 300 + 260 + 360 = 920ms, so callers can wait exactly as long
    /// as the animation runs.
    /// </summary>
    public static TimeSpan PowerOnDuration =>
        DotDuration + SpreadDuration + OpenDuration;

    /// <summary>
    /// Starts with the content squeezed to zero width and LineScaleY height, so nothing of the
    /// picture shows until the line spreads.
    /// </summary>
    public static void PowerOn(Control content, Panel lineHost)
    {
        var parts = Prepare(content, lineHost, contentScaleX: 0, contentScaleY: LineScaleY, lineScaleX: 0);

        // 1. The glowing dot grows from a fifth of its size to full, then fades as the line takes over.
        // 2. Grow the line's width - the picture's width spreads with it.
        // 3. Hold briefly, then draw the picture open from the line while the line fades out.
        var dotEnd = DotDuration.TotalSeconds;
        var spreadEnd = dotEnd + SpreadDuration.TotalSeconds;

        Drive(parts,
            dotEnd + SpreadDuration.TotalSeconds + OpenDuration.TotalSeconds,
            t =>
            {
                // The dot reaches full size in 0.12s, well inside its 0.3s phase, then holds until
                // it fades over 0.14s after the spread begins.
                var dotProgress = EaseOut(Progress(t, 0, 0.12));
                parts.DotScale.ScaleX = parts.DotScale.ScaleY = 0.2 + 0.8 * dotProgress;
                parts.Dot.Opacity = Keys(t, (0, 1), (dotEnd, 1), (dotEnd + 0.14, 0));

                var spreadProgress = EaseOut(Progress(t, dotEnd, SpreadDuration.TotalSeconds));
                // The line and the picture share one width progress, so the picture's edges never
                // run ahead of or behind the glowing line.
                parts.LineScale.ScaleX = parts.Scale.ScaleX = spreadProgress;
                // The line fades in over 0.08s once the dot hands over, then fades linearly across
                // the whole open phase, reaching 0 exactly at the end.
                parts.Line.Opacity = Keys(t, (0, 0), (dotEnd, 0), (dotEnd + 0.08, 1), (spreadEnd, 1),
                    (dotEnd + SpreadDuration.TotalSeconds + OpenDuration.TotalSeconds, 0));

                var openProgress = EaseOut(Progress(t, spreadEnd, OpenDuration.TotalSeconds));
                // Opens from LineScaleY rather than 0, so the first open frame matches the
                // collapsed height the content was prepared with.
                parts.Scale.ScaleY = LineScaleY + (1 - LineScaleY) * openProgress;
            },
            () =>
            {
                Remove(lineHost, parts);
                // Clearing the transform leaves the content unscaled, so it no longer depends on
                // the final frame having landed exactly on 1.
                content.RenderTransform = null;
            });
    }

    /// <summary>
    /// The returned task completes only when the animation finishes; if a newer cycle supersedes
    /// it, the task never completes.
    /// </summary>
    public static Task PowerOffAsync(Control content, Panel lineHost)
    {
        var done = new TaskCompletionSource();
        // Starts at full scale, the picture as it looks before power-off.
        var parts = Prepare(content, lineHost, 1, 1, 1);

        // 1. Collapse the picture to its bright line.
        // 2. Squeeze the line shut, keeping it glowing.
        // 3. Swap the line out for the round dot, hold it, and fade it to black.
        var squeezeStart = CollapseDuration.TotalSeconds;
        // Times in seconds: collapse 0.17, squeeze from 0.17 to 0.31, dot hold until 0.43, fade
        // until 0.69.
        var dotStart = squeezeStart + SqueezeDuration.TotalSeconds;
        var end = dotStart + DotLingerDuration.TotalSeconds + DotFadeDuration.TotalSeconds;

        Drive(parts, end, t =>
        {
            var collapseProgress = EaseIn(Progress(t, 0, CollapseDuration.TotalSeconds));
            parts.Scale.ScaleY = 1 - (1 - (LineScaleY / 1)) * collapseProgress;
            // The line lights between 0.08s and 0.2s, while the picture is already thin, and is
            // gone at dotStart, when the dot has just reached full opacity.
            parts.Line.Opacity = Keys(t,
                (0, 0), (0.08, 0), (0.2, 1), (dotStart - 0.03, 1), (dotStart, 0));

            var squeezeProgress = EaseIn(Progress(t, squeezeStart, SqueezeDuration.TotalSeconds));
            parts.Scale.ScaleX = parts.LineScale.ScaleX = 1 - squeezeProgress;

            // The dot takes over from the line, lingers, then shrinks as it fades.
            parts.Dot.Opacity = Keys(t, (0, 0), (dotStart - 0.06, 0), (dotStart, 1), (end - DotFadeDuration.TotalSeconds, 1), (end, 0));
            // Linear rather than eased, so the dot shrinks to 0.3 of its size at a steady rate
            // while it fades.
            var dotProgress = Progress(t, end - DotFadeDuration.TotalSeconds, DotFadeDuration.TotalSeconds);
            parts.DotScale.ScaleX = parts.DotScale.ScaleY = 1 - 0.7 * dotProgress;
        }, () =>
        {
            Remove(lineHost, parts);
            done.TrySetResult();
        });

        return done.Task;
    }

    /// <summary>
    /// Wires the animation parts up, all centred. (contentScaleX, contentScaleY, lineScaleX)
    /// are the starting scales: collapsed for power-on, 1 for power-off.
    /// </summary>
    private static Parts Prepare(
        Control content, Panel lineHost, double contentScaleX, double contentScaleY, double lineScaleX)
    {
        // Clear leftovers from any previous animation before building the parts
        // so this one starts clean.
        foreach (var stale in lineHost.Children.OfType<Shape>().ToList())
        {
            // Only Shape children are removed, so other content of the host survives; this also
            // clears parts a superseded animation never removed itself.
            lineHost.Children.Remove(stale);
        }

        // Taking a new generation here is what stops any animation still running, on its next
        // tick.
        var generation = ++_generation;

        var scale = new ScaleTransform(contentScaleX, contentScaleY);

        // Content, line and dot all scale about their centres, so the collapse and the dot meet in
        // the middle of the window.
        var contentTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        content.RenderTransformOrigin = contentTransformOrigin;
        content.RenderTransform = scale;

        // Near-white line colour, also used for the dot's glow.
        var lineColor = Color.FromRgb(0xE8, 0xFF, 0xFF);

        var lineTransform = new ScaleTransform(lineScaleX, 1);

        var line = new Rectangle
        {
            Height = 3,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(lineColor),
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransformOrigin = contentTransformOrigin,
            RenderTransform = lineTransform,

            Effect = new DropShadowEffect
            {
                Color = Colors.White,
                OffsetX = 0,
                OffsetY = 0,
                BlurRadius = 18,
                Opacity = 1,
            },
        };

        var dotTransform = new ScaleTransform(1, 1);

        var dot = new Ellipse
        {
            Width = DotSize,
            Height = DotSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(Color.FromRgb(0xF4, 0xFF, 0xFF)),
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransformOrigin = contentTransformOrigin,
            RenderTransform = dotTransform,

            Effect = new DropShadowEffect
            {
                Color = lineColor,
                OffsetX = 0,
                OffsetY = 0,
                BlurRadius = 28,
                Opacity = 1,
            },
        };

        lineHost.Children.Add(line);
        lineHost.Children.Add(dot);

        return new Parts(generation, scale, line, lineTransform, dot, dotTransform);
    }

    /// <summary>Tears the animation parts back out of their host.</summary>
    private static void Remove(Panel lineHost, Parts parts)
    {
        lineHost.Children.Remove(parts.Line);
        lineHost.Children.Remove(parts.Dot);
    }

    /// <summary>
    /// Runs <paramref name="frame"/> against the real clock until the timeline
    /// elapses, then calls <paramref name="completed"/>.
    ///
    /// Every easing resolves against SECONDS (see Progress/Keys) because this
    /// is a wall-clock timer; the tick rate only changes how often a frame is drawn.
    /// An animation superseded by a newer one stops without completing.
    /// </summary>
    private static void Drive(Parts parts, double seconds, Action<double> frame, Action completed)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();

        var timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };

        timer.Tick += (_, _) =>
        {
            // A superseded animation neither draws a frame nor calls completed, so it never
            // removes the newer cycle's parts or resets its transform.
            if (parts.Generation != _generation)
            {
                // A newer power cycle owns the content now.
                timer.Stop();
                clock.Stop();
                return;
            }

            var elapsed = clock.Elapsed.TotalSeconds;

            if (elapsed >= seconds)
            {
                timer.Stop();
                clock.Stop();
                // The last frame is drawn at exactly the end time, so every property lands on its
                // final key even if the tick arrived late.
                frame(seconds);
                completed();
                return;
            }

            frame(elapsed);
        };

        // The first frame is applied before the first tick, so the starting state never shows for
        // a 16ms gap.
        frame(0);
        timer.Start();
    }

    /// <summary>Linear 0..1 over [start, start+duration], in seconds.</summary>
    private static double Progress(double t, double start, double duration) =>
        duration <= 0 ? (t >= start ? 1 : 0) : Math.Clamp((t - start) / duration, 0, 1);

    /// <summary>
    /// Piecewise-linear keyframes in SECONDS — lerps between adjacent (t, value)
    /// pairs and holds the last value past the end.
    /// </summary>
    private static double Keys(double t, params (double At, double Value)[] frames)
    {
        // Times before the first key hold its value; frames must hold at least one key, in
        // ascending time order.
        if (t <= frames[0].At)
        {
            return frames[0].Value;
        }

        for (var i = 1; i < frames.Length; i++)
        {
            if (t <= frames[i].At)
            {
                var span = frames[i].At - frames[i - 1].At;
                // A zero-length span jumps straight to the later value, which gives a step instead
                // of a division by zero.
                var p = span <= 0 ? 1 : (t - frames[i - 1].At) / span;
                return frames[i - 1].Value + (frames[i].Value - frames[i - 1].Value) * p;
            }
        }

        return frames[^1].Value;
    }

    /// <summary>
    /// Cubic ease-out: fast start, gentle landing; for example t = 0.5 gives 0.875.
    /// </summary>
    private static double EaseOut(double t) => 1 - Math.Pow(1 - t, 3);

    /// <summary>
    /// Cubic ease-in: slow start, fast finish; for example t = 0.5 gives 0.125.
    /// </summary>
    private static double EaseIn(double t) => t * t * t;

    /// <summary>
    /// One live animation's elements and the generation it belongs to.
    /// </summary>
    private sealed record Parts(
        int Generation,
        ScaleTransform Scale,
        Rectangle Line,
        ScaleTransform LineScale,
        Ellipse Dot,
        ScaleTransform DotScale);
}
