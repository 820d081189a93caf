/*
 * Turns one OutlineColor into a solid outline brush and two glow shadow sets, each exposed as a
 * read-only property for templates or styles to bind to. A class-wide change handler recomputes
 * all three whenever OutlineColor changes. The constructor computes them once for the default
 * color. The idle and hover glows share the same shape and differ only in alpha, so switching
 * between them changes only visibility.
 */
namespace TERMinator.Linux.Controls;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

public class HomeCard : ContentControl
{
    public static readonly StyledProperty<Color> OutlineColorProperty =
        AvaloniaProperty.Register<HomeCard, Color>(nameof(OutlineColor), Color.Parse("#FF7B5CFF"));

    private IBrush _outlineBrush = Brushes.Transparent;
    /// <summary>
    /// Outside code can only read these derived values. UpdateFromColor sets them, and SetAndRaise
    /// notifies bindings only when a value actually changes.
    /// </summary>
    public static readonly DirectProperty<HomeCard, IBrush> OutlineBrushProperty =
        AvaloniaProperty.RegisterDirect<HomeCard, IBrush>(nameof(OutlineBrush), o => o.OutlineBrush);

    private BoxShadows _idleGlow;
    public static readonly DirectProperty<HomeCard, BoxShadows> IdleGlowProperty =
        AvaloniaProperty.RegisterDirect<HomeCard, BoxShadows>(nameof(IdleGlow), o => o.IdleGlow);

    private BoxShadows _hoverGlow;
    public static readonly DirectProperty<HomeCard, BoxShadows> HoverGlowProperty =
        AvaloniaProperty.RegisterDirect<HomeCard, BoxShadows>(nameof(HoverGlow), o => o.HoverGlow);

    static HomeCard()
    {
        // Registered once for the class, so every instance recomputes its brush and glows on any
        // OutlineColor change.
        OutlineColorProperty.Changed.AddClassHandler<HomeCard>((card, _) => card.UpdateFromColor());
    }

    public Color OutlineColor
    {
        get => GetValue(OutlineColorProperty);
        set => SetValue(OutlineColorProperty, value);
    }

    public IBrush OutlineBrush
    {
        get => _outlineBrush;
        private set => SetAndRaise(OutlineBrushProperty, ref _outlineBrush, value);
    }

    public BoxShadows IdleGlow
    {
        get => _idleGlow;
        private set => SetAndRaise(IdleGlowProperty, ref _idleGlow, value);
    }

    public BoxShadows HoverGlow
    {
        get => _hoverGlow;
        private set => SetAndRaise(HoverGlowProperty, ref _hoverGlow, value);
    }

    public HomeCard()
    {
        // Needed because the default value never raises Changed, which would otherwise leave the
        // brush transparent and the glows empty.
        UpdateFromColor();
    }

    private void UpdateFromColor()
    {
        var color = OutlineColor;
        OutlineBrush = new SolidColorBrush(color, 1.0);
        // Alpha 0 keeps the idle glow the same geometry but invisible. The hover glow uses alpha
        // 230 of 255, about 90 percent.
        IdleGlow = Glow(Color.FromArgb(0, color.R, color.G, color.B));
        HoverGlow = Glow(Color.FromArgb(230, color.R, color.G, color.B));
    }

    private static BoxShadows Glow(Color color)
    {
        var outer = new BoxShadow
        {
            OffsetX = 0,
            OffsetY = 0,
            Blur = 14,
            Spread = 0,
            Color = color,
            IsInset = false,
        };
        var inner = new BoxShadow
        {
            OffsetX = 0,
            OffsetY = 0,
            Blur = 14,
            Spread = 0,
            Color = color,
            IsInset = true,
        };
        // BoxShadows takes a first shadow plus an array of the rest. The result draws a matching
        // outer and inset glow, each with blur 14 and no offset or spread.
        return new BoxShadows(outer, new[] { inner });
    }
}
