/*
 * Shows a hover reticle over the nearest ancestor button, with the bound Target text decrypted
 * into a caption strip. When it is loaded, it walks up the visual tree to find that button and
 * subscribes to its mouse enter and leave events. On enter it fades in, shrinks the reticle from
 * 1.22 to 1 and plays the decrypt. On leave it only fades out. Without a button ancestor, or with
 * an empty Target, it stays invisible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace TERMinator.Windows.Controls;

/// <summary>Hovering snaps a HUD reticle onto a button and decrypts the target name.</summary>
public sealed class TargetLockOverlay : Grid
{
    /// <summary>
    /// Defaults to empty, so Lock does nothing until a value is set.
    /// </summary>
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register(nameof(Target), typeof(string), typeof(TargetLockOverlay), new PropertyMetadata(string.Empty));

    public string Target { get => (string)GetValue(TargetProperty); set => SetValue(TargetProperty, value); }

    private static readonly Color HudGreen = Color.FromRgb(0x33, 0xFF, 0x33);
    private readonly TextBlock _caption;
    private ButtonBase? _host;
    private readonly ScaleTransform _snap = new(1, 1);

    public TargetLockOverlay()
    {
        // Hits pass through to the host button, which owns the hover events.
        IsHitTestVisible = false;
        Opacity = 0;

        _caption = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10,
            Foreground = new SolidColorBrush(HudGreen),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // Caption strip at the bottom on black with 0xCC alpha, about 80% opaque.
        Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(3, 0, 3, 3),
            Padding = new Thickness(6, 2, 6, 2),
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
            Child = _caption,
        });

        var reticle = new Grid
        {
            RenderTransform = _snap,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Effect = new DropShadowEffect { Color = HudGreen, ShadowDepth = 0, BlurRadius = 6, Opacity = 0.9 },
        };
        // Each corner is a 14x14 L-shaped stroke whose path draws the two edges meeting at that
        // corner.
        reticle.Children.Add(Corner("M0,14 L0,0 L14,0", HorizontalAlignment.Left, VerticalAlignment.Top));
        reticle.Children.Add(Corner("M0,0 L14,0 L14,14", HorizontalAlignment.Right, VerticalAlignment.Top));
        reticle.Children.Add(Corner("M0,0 L0,14 L14,14", HorizontalAlignment.Left, VerticalAlignment.Bottom));
        reticle.Children.Add(Corner("M14,0 L14,14 L0,14", HorizontalAlignment.Right, VerticalAlignment.Bottom));
        Children.Add(reticle);

        Loaded += (_, _) => HookHost();
    }

    private static Path Corner(string data, HorizontalAlignment horizontal, VerticalAlignment vertical) => new()
    {
        Data = Geometry.Parse(data),
        Stroke = new SolidColorBrush(HudGreen),
        StrokeThickness = 2,
        Width = 14,
        Height = 14,
        HorizontalAlignment = horizontal,
        VerticalAlignment = vertical,
        Margin = new Thickness(3),
    };

    private void HookHost()
    {
        // Prevents adding the enter and leave handlers again if Loaded fires a second time.
        if (_host is not null) return;
        for (DependencyObject? current = VisualTreeHelper.GetParent(this); current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase b) { _host = b; break; }
        }
        if (_host is null) return;
        _host.MouseEnter += (_, _) => Lock();
        _host.MouseLeave += (_, _) => Release();
    }

    private void Lock()
    {
        if (string.IsNullOrEmpty(Target)) return;
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));
        // Scale down onto the button, like the TUI's process reticle.
        var snap = new DoubleAnimation(1.22, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        _snap.BeginAnimation(ScaleTransform.ScaleXProperty, snap);
        _snap.BeginAnimation(ScaleTransform.ScaleYProperty, snap);
        DecryptText.Play(_caption, Target, TimeSpan.FromMilliseconds(420));
    }

    private void Release() => BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(140)));
}
