/*
 * Starts the Avalonia app in the desktop lifetime, passing on the command-line arguments.
 */
using System;
using Avalonia;

namespace TERMinator.Linux;

public partial class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }
}
