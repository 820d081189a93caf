/*
 * Declares a private value type inside MainWindow pairing a whole-pixel screen position with a
 * width and height.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.X11;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    /// <summary>
    /// Width and Height are doubles, unlike the integer PixelPoint; as a record struct, two
    /// instances are equal when all three values match.
    /// </summary>
    private readonly record struct NormalBounds(PixelPoint Position, double Width, double Height);
}
