/*
 * Builds a horizontal row of eight LED columns, each a 7-pixel ellipse above a small label, and
 * lights them from the states the caller passes to Set. Each LED gets its own DropShadowEffect,
 * created once in the constructor and attached only while that LED is lit. The _lit array caches
 * the last state per index, so Light touches brushes and effects only when a state actually
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Media = Avalonia.Media;

namespace TERMinator.Linux.Controls;

/// <summary>The 8 modem indicator LEDs (HS / AA / CD / OH / RD / SD / TR / MR), each a small
/// glowing dot with its label below. The host feeds the states in; this just lights
/// Avalonia ellipses.</summary>
public sealed class ModemLights : StackPanel
{
    /// <summary>
    /// Order matters: index i here is the LED at index i in _leds, _glows and _lit, and the i-th
    /// argument of Set.
    /// </summary>
    public static readonly string[] Labels = { "HS", "AA", "CD", "OH", "RD", "SD", "TR", "MR" };

    private readonly Ellipse[] _leds = new Ellipse[Labels.Length];
    private readonly DropShadowEffect[] _glows = new DropShadowEffect[Labels.Length];
    /// <summary>
    /// All false at start, which matches the DarkBrush fill every LED is created with.
    /// </summary>
    private readonly bool[] _lit = new bool[Labels.Length];

    private static readonly IBrush LitBrush = new Media.Immutable.ImmutableSolidColorBrush(Media.Color.FromRgb(0xFF, 0x3B, 0x2F));
    private static readonly IBrush DarkBrush = new Media.Immutable.ImmutableSolidColorBrush(Media.Color.FromRgb(0x3A, 0x12, 0x12));
    private static readonly IBrush LabelBrush = new Media.Immutable.ImmutableSolidColorBrush(Media.Color.FromRgb(0x77, 0x77, 0x99));
    private static readonly FontFamily LabelFont = new("JetBrains Mono, DejaVu Sans Mono, monospace");

    public ModemLights()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(this, "HS high speed · AA auto answer · CD carrier detect · OH off hook · RD receive data · SD send data · TR terminal ready · MR modem ready");

        for (int i = 0; i < Labels.Length; i++)
        {
            var led = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = DarkBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 1),
            };
            var glow = new DropShadowEffect
            {
                Color = Media.Color.FromRgb(0xFF, 0x30, 0x20),
                BlurRadius = 8,
                OffsetX = 0,
                OffsetY = 0,
                Opacity = 0.9,
            };
            var label = new TextBlock
            {
                Text = Labels[i],
                FontFamily = LabelFont,
                FontSize = 9,
                Foreground = LabelBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var stack = new StackPanel
            {
                Margin = new Thickness(i == 0 ? 0 : 5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            stack.Children.Add(led);
            stack.Children.Add(label);
            Children.Add(stack);

            _leds[i] = led;
            _glows[i] = glow;
        }
    }

    /// <summary>
    /// Arguments follow the Labels order, so Set(false, false, true, false, false, false, false,
    /// false) lights CD alone.
    /// </summary>
    public void Set(bool hs, bool aa, bool cd, bool oh, bool rd, bool sd, bool tr, bool mr)
    {
        Light(0, hs);
        Light(1, aa);
        Light(2, cd);
        Light(3, oh);
        Light(4, rd);
        Light(5, sd);
        Light(6, tr);
        Light(7, mr);
    }

    /// <summary>
    /// Goes through Set, so LEDs that are already dark cost nothing.
    /// </summary>
    public void AllOff() => Set(false, false, false, false, false, false, false, false);

    private void Light(int index, bool on)
    {
        // Returning early on an unchanged state avoids reassigning Fill and Effect on repeated
        // calls with the same values.
        if (_lit[index] == on)
        {
            return;
        }

        _lit[index] = on;
        _leds[index].Fill = on ? LitBrush : DarkBrush;
        // Removing the effect when dark means unlit LEDs render with no blur.
        _leds[index].Effect = on ? _glows[index] : null;
    }
}
