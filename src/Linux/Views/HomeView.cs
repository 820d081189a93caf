/*
 * Builds one styled, wrapping line of monospace text whose content comes from its data context,
 * plus a small record for horizontal slice offsets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System.Runtime.CompilerServices;

namespace TERMinator.Linux.Views;

public partial class HomeView : UserControl
{
    private record GlitchSlice(int StartY, int Height, double XOffset, double RgbShift);

    /// <summary>
    /// Returns a fresh TextBlock on each call, so no two lines share one control.
    /// </summary>
    private static TextBlock BuildLineTemplate()
    {
        var line = new TextBlock
        {
            FontFamily = new FontFamily("JetBrains Mono, DejaVu Sans Mono, monospace"),
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF55DD55),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // A Binding with no path binds to the whole DataContext, so a string item becomes the text
        // directly.
        line.Bind(TextBlock.TextProperty, new Binding());
        return line;
    }
}
