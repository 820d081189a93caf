using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TERMinator.Linux;
using TERMinator.Linux.Audio;
using TERMinator.Linux.BBSList;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Dialing;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Emulation;
using TERMinator.Linux.Phonebook;
using TERMinator.Linux.Transfer;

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
