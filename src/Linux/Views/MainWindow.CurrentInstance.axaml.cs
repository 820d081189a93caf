using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Effects;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    /// <summary>
    /// Singleton-ish reference to the most recently constructed
    /// MainWindow. Lets <see cref="CommandLineHandler"/> reach the
    /// host window without threading it through every call site —
    /// only one MainWindow exists per process anyway.
    /// </summary>
    public static MainWindow? Current { get; private set; }
}
