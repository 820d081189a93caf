using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace TERMinator.Windows.Effects;

/// <summary>
/// CRT power-on / power-off effect. Turning on, a bright dot flares in the
/// centre, spreads into a glowing horizontal line, and the content opens out
/// of that line. Turning off, the content collapses into the line, which
/// squeezes to a dot that lingers and fades.
/// </summary>
public static class CrtPower
{
    /// <summary>
    /// Wall-clock length of <see cref="PowerOn"/>: dot, line spread and opening.
    /// </summary>
    public static TimeSpan PowerOnDuration => DotDuration + SpreadDuration + OpenDuration;

    /// <summary>
    /// Vertical scale of the content while it is collapsed to a line.
    /// </summary>
    private const double LineScaleY = 0.004;

    /// <summary>
    /// Turn-on: the dot flares, spreads into a full-width line, then the
    /// content opens vertically out of the line.
    /// </summary>
    public static void PowerOn(FrameworkElement content, Panel lineHost)
    {
        // Content starts at zero width and line height. Each animation with a BeginTime leaves its
        // property at these base values until it starts, so nothing shows before the spread.
        Parts parts = Prepare(content, lineHost, 0, LineScaleY, 0);

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        // With the current durations the spread starts at 300 ms and the opening at 560 ms.
        // PowerOnDuration is 920 ms.
        TimeSpan spreadStart = DotDuration;
        TimeSpan openStart = DotDuration + SpreadDuration;

        // The dot flares up in the centre and fades once the line takes over.
        var dotGrow = new DoubleAnimation(0.2, 1, Ms(120))
        {
            EasingFunction = ease
        };

        // One animation drives both axes so the dot stays round while it grows.
        parts.DotScale.BeginAnimation(ScaleTransform.ScaleXProperty, dotGrow);
        parts.DotScale.BeginAnimation(ScaleTransform.ScaleYProperty, dotGrow);

        parts.Dot.BeginAnimation(UIElement.OpacityProperty,
                                 Keyframes((Ms(0), 1), (spreadStart, 1), (spreadStart + Ms(140), 0)));

        // The dot spreads into a full-width line, stretching the content with it.
        var spread = new DoubleAnimation(0, 1, SpreadDuration)
        {
            BeginTime = spreadStart,
            EasingFunction = ease
        };

        // The line and the content share one animation so the content's width always matches the
        // line's.
        parts.LineScale.BeginAnimation(ScaleTransform.ScaleXProperty, spread);
        parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, spread);

        parts.Line.BeginAnimation(
            UIElement.OpacityProperty,
            Keyframes(
                (Ms(0), 0),
                (spreadStart, 0),
                (spreadStart + Ms(80), 1),
                (openStart, 1),
                (openStart + OpenDuration, 0)));

        // Then the content opens vertically out of the line.
        var open = new DoubleAnimation(LineScaleY, 1, OpenDuration)
        {
            BeginTime = openStart,
            EasingFunction = ease
        };

        // The opening finishes last, at 920 ms, together with the line's fade-out, so the parts
        // can be removed here. Replacing the transform drops the animated ScaleTransform so it no
        // longer holds the content.
        open.Completed += (_, _) =>
        {
            Remove(lineHost, parts);
            if (content.RenderTransform == parts.Scale)
                content.RenderTransform = Transform.Identity;
        };

        parts.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, open);
    }

    /// <summary>
    /// Turn-off: the content collapses to the line, which then squeezes away
    /// into a bright dot held at the centre that fades out shortly afterwards.
    /// </summary>
    public static Task PowerOffAsync(FrameworkElement content, Panel lineHost)
    {
        var done = new TaskCompletionSource();

        Parts parts = Prepare(content, lineHost, 1, 1, 1);
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };

        // Collapse and squeeze finish at 310 ms, the dot starts fading at 430 ms, and the task
        // completes at 690 ms.
        TimeSpan lineStart = CollapseDuration + LineSqueezeDuration;
        TimeSpan dotStart = lineStart + DotLingerDuration;

        parts.Scale.BeginAnimation(
            ScaleTransform.ScaleYProperty,
            new DoubleAnimation(1, LineScaleY, CollapseDuration) { EasingFunction = ease });

        // The line brightens from 80 ms to 200 ms, overlapping the collapse, which ends at 170 ms.
        // It goes dark at 310 ms as the dot takes over.
        parts.Line.BeginAnimation(
            UIElement.OpacityProperty,
            Keyframes(
                (Ms(0), 0),
                (Ms(80), 0),
                (Ms(200), 1),
                (lineStart - Ms(30), 1),
                (lineStart, 0)));

        var squeeze = new DoubleAnimation(1, 0, LineSqueezeDuration)
        {
            BeginTime = CollapseDuration,
            EasingFunction = ease
        };

        // Content and line narrow together, starting only after the content has collapsed to a
        // line.
        parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, squeeze);
        parts.LineScale.BeginAnimation(ScaleTransform.ScaleXProperty, squeeze);

        var dotOpacity = Keyframes(
            (Ms(0), 0),
            (lineStart - Ms(60), 0),
            (lineStart, 1),
            (dotStart, 1),
            (dotStart + DotFadeDuration, 0));

        // The dot's fade is the last animation to end, so cleanup and completion of the returned
        // task wait for it.
        dotOpacity.Completed += (_, _) =>
        {
            Remove(lineHost, parts);
            done.TrySetResult();
        };

        parts.Dot.BeginAnimation(UIElement.OpacityProperty, dotOpacity);

        // The dot shrinks from full size to 0.3 while it fades.
        var dotGrow = new DoubleAnimation(1, 0.3, DotFadeDuration)
        {
            BeginTime = dotStart
        };

        parts.DotScale.BeginAnimation(ScaleTransform.ScaleXProperty, dotGrow);
        parts.DotScale.BeginAnimation(ScaleTransform.ScaleYProperty, dotGrow);

        return done.Task;
    }

    private const double DotSize = 9;

    private static readonly TimeSpan DotDuration = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan SpreadDuration = TimeSpan.FromMilliseconds(260);
    private static readonly TimeSpan OpenDuration = TimeSpan.FromMilliseconds(360);
    private static readonly TimeSpan CollapseDuration = TimeSpan.FromMilliseconds(170);
    private static readonly TimeSpan LineSqueezeDuration = TimeSpan.FromMilliseconds(140);
    private static readonly TimeSpan DotLingerDuration = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan DotFadeDuration = TimeSpan.FromMilliseconds(260);

    /// <summary>
    /// Clears any line left over from a superseded animation, snaps the content
    /// to its starting scale and creates this sequence's line and dot.
    /// </summary>
    private static Parts Prepare(FrameworkElement content, Panel lineHost,
                                 double contentScaleX, double contentScaleY,
                                 double lineScaleX)
    {
        // Removes every Shape in lineHost, not only this effect's line and dot, so lineHost should
        // hold no other shapes. This clears parts left behind when a new sequence starts before
        // the previous one finishes.
        foreach (Shape existing in lineHost.Children.OfType<Shape>().ToList())
            lineHost.Children.Remove(existing);

        var scale = new ScaleTransform(contentScaleX, contentScaleY);

        // Scaling about the centre collapses the content onto the vertically centred line and dot.
        content.RenderTransformOrigin = new Point(0.5, 0.5);
        content.RenderTransform = scale;

        Color c = Color.FromRgb(232, 255, 255);

        var lineScale = new ScaleTransform(lineScaleX, 1);

        var line = new Rectangle
        {
            Height = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(c),
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = lineScale,
            Effect = new DropShadowEffect
            {
                Color = Colors.White,
                ShadowDepth = 0,
                BlurRadius = 18,
                Opacity = 1
            }
        };

        var dotScale = new ScaleTransform(1, 1);

        var dot = new Ellipse
        {
            Width = DotSize,
            Height = DotSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(Color.FromRgb(244, 255, 255)),
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = dotScale,
            Effect = new DropShadowEffect
            {
                Color = c,
                ShadowDepth = 0,
                BlurRadius = 28,
                Opacity = 1
            }
        };

        lineHost.Children.Add(line);
        lineHost.Children.Add(dot);

        return new Parts(scale, line, lineScale, dot, dotScale);
    }

    private sealed record Parts(ScaleTransform Scale, Rectangle Line,
                                ScaleTransform LineScale, Ellipse Dot,
                                ScaleTransform DotScale);

    private static void Remove(Panel lineHost, Parts parts)
    {
        lineHost.Children.Remove(parts.Line);
        lineHost.Children.Remove(parts.Dot);
    }

    /// <summary>
    /// Key times are measured from the animation's own start. Values interpolate linearly between
    /// frames and hold at the last value afterwards.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames Keyframes(params (TimeSpan Time, double Value)[] frames)
    {
        var animation = new DoubleAnimationUsingKeyFrames();

        foreach ((TimeSpan time, double value) in frames)
            animation.KeyFrames.Add(
                new LinearDoubleKeyFrame(value, KeyTime.FromTimeSpan(time)));

        return animation;
    }

    private static TimeSpan Ms(double milliseconds) =>
        TimeSpan.FromMilliseconds(milliseconds);
}
