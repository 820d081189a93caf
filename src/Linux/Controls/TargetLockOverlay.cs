using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace TERMinator.Linux.Controls;

/// <summary>
/// The "crosshair" that locks onto a game when its banner is hovered — four green corner brackets
/// that snap into place, and the game's name decrypting into the readout beneath them. Purely
/// visual: the host <see cref="Button"/> keeps its own behaviour. Overlaid on the whole banner
/// so corners are measured against the thumbnail edges, which is what makes them read as a lock
/// rather than decoration.
/// </summary>
public sealed class TargetLockOverlay : Grid
{
    public static readonly StyledProperty<string> TargetProperty =
        AvaloniaProperty.Register<TargetLockOverlay, string>(nameof(Target), string.Empty);

    /// <summary>The game name to decrypt into the readout once the lock snaps on.</summary>
    public string Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    private static readonly Color HudGreen = Color.FromRgb(0x33, 0xFF, 0x33);
    private static readonly FontFamily HudFont = new("JetBrains Mono, DejaVu Sans Mono, monospace");

    private readonly TextBlock _caption;
    private readonly ScaleTransform _snap = new(1, 1);
    private Button? _host;
    private FxTween? _fade;
    private FxTween? _snapTween;

    public TargetLockOverlay()
    {
        // Hit testing is turned off so pointer input passes through to the host button underneath.
        IsHitTestVisible = false;
        Opacity = 0;

        _caption = new TextBlock
        {
            FontFamily = HudFont,
            FontSize = 10,
            Foreground = new SolidColorBrush(HudGreen),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(3, 0, 3, 3),
            Padding = new Thickness(6, 2),
            Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)),
            Child = _caption,
        });

        var brackets = new Grid
        {
            RenderTransform = _snap,
            RenderTransformOrigin = RelativePoint.Center,
            Effect = new DropShadowEffect { Color = HudGreen, OffsetX = 0, OffsetY = 0, BlurRadius = 6, Opacity = 0.9 },
        };
        brackets.Children.Add(Corner("M0,14 L0,0 L14,0", HorizontalAlignment.Left, VerticalAlignment.Top));
        brackets.Children.Add(Corner("M0,0 L14,0 L14,14", HorizontalAlignment.Right, VerticalAlignment.Top));
        brackets.Children.Add(Corner("M0,0 L0,14 L14,14", HorizontalAlignment.Left, VerticalAlignment.Bottom));
        brackets.Children.Add(Corner("M14,0 L14,14 L0,14", HorizontalAlignment.Right, VerticalAlignment.Bottom));
        Children.Add(brackets);

        AttachedToVisualTree += (_, _) => HookHost();
    }

    /// <summary>One 14dp bracket, its point anchored <paramref name="horizontal"/>/<paramref name="vertical"/>.</summary>
    private static Avalonia.Controls.Shapes.Path Corner(string data, HorizontalAlignment horizontal, VerticalAlignment vertical) => new()
    {
        Data = Geometry.Parse(data),
        Stroke = new SolidColorBrush(HudGreen),
        StrokeThickness = 2,
        Width = 14,
        Height = 14,
        Stretch = Stretch.None,
        HorizontalAlignment = horizontal,
        VerticalAlignment = vertical,
        Margin = new Thickness(3),
    };

    /// <summary>
    /// Lock onto the host button's pointer. Found lazily, once this control is attached to the
    /// visual tree, by looking up the nearest ancestor <see cref="Button"/>.
    /// </summary>
    private void HookHost()
    {
        // The overlay can be attached to the visual tree more than once; without this guard each
        // attach would add another pair of pointer handlers to the same button.
        if (_host != null)
            return;
        _host = this.FindAncestorOfType<Button>();
        // With no Button ancestor no handlers are attached, so the overlay stays at opacity 0.
        if (_host == null)
            return;
        _host.PointerEntered += (_, _) => Lock();
        _host.PointerExited += (_, _) => Release();
    }

    private void Lock()
    {
        // With no name to reveal, the lock is skipped entirely and the overlay stays hidden.
        if (string.IsNullOrEmpty(Target))
            return;

        FadeTo(1, TimeSpan.FromMilliseconds(110));

        // The brackets start wide and settle onto the banner — the "locking on" bump. A scale
        // centred on the lock rather than a position nudge, so the corners never drift off the
        // art they are framing.
        _snapTween?.Cancel();
        _snapTween = FxTween.Run(TimeSpan.FromMilliseconds(170),
            t => { var s = 1.22 + (1 - 1.22) * t; _snap.ScaleX = s; _snap.ScaleY = s; },
            null, FxTween.EaseOutCubic);

        DecryptText.Play(_caption, Target, TimeSpan.FromMilliseconds(420));
    }

    private void Release() => FadeTo(0, TimeSpan.FromMilliseconds(140));

    private void FadeTo(double target, TimeSpan duration)
    {
        _fade?.Cancel();
        var from = Opacity;
        // Captures the current opacity as the start point, so a fade that interrupts a
        // half-finished one continues from where it is rather than jumping. Example: leaving at
        // opacity 0.4 fades 0.4 to 0 over the full 140 ms.
        _fade = FxTween.Run(duration, t => Opacity = from + (target - from) * t, null, null);
    }
}
