/*
 * Creates the shared services once the desktop lifetime is ready, exposes them as static
 * properties, reads session options from command-line flag/value pairs, then installs a main
 * window. The order is fixed: arguments are parsed, settings are loaded and their baud normalized,
 * the other services are built, and then the native audio bridge and the terminal engine are
 * initialized. An audio bridge failure only prints a warning. An engine or library failure is
 * recorded as a title and message, a bare window replaces MainWindow, and a posted dialog shows
 * the error before the app shuts down with code 1. On shutdown, services are disposed and the
 * audio bridge is shut down.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;

namespace TERMinator.Linux;

public class App : Application
{
    /// <summary>
    /// These are assigned only in OnFrameworkInitializationCompleted; before then, or after a
    /// startup exception, any service not yet created is still null despite the null! initializer.
    /// </summary>
    public static ConnectionManager ConnectionManager { get; private set; } = null!;
    public static PhonebookService PhonebookService { get; private set; } = null!;
    public static CredentialService CredentialService { get; private set; } = null!;
    public static SettingsService SettingsService { get; private set; } = null!;
    public static AudioService AudioService { get; private set; } = null!;
    public static BellService BellService { get; private set; } = null!;
    public static SessionLogger SessionLogger { get; private set; } = null!;
    public static SnapshotService SnapshotService { get; private set; } = null!;
    public static CallStatsService CallStatsService { get; private set; } = null!;
    public static KeyClickService KeyClickService { get; private set; } = null!;

    // Global Boss Key state
    public static bool BossKeyActive { get; set; }

    // Session arguments
    public static Models.SavedConnection? SessionConnection { get; private set; }
    /// <summary>
    /// Stays 0 when no --parent pair is given or its value fails to parse.
    /// </summary>
    public static int ParentProcessId { get; private set; }
    /// <summary>
    /// Set only when --cascade supplies exactly four comma-separated integers, e.g. "1,2,3,4";
    /// otherwise it stays null.
    /// </summary>
    public static int[]? SessionCascade { get; private set; }
    /// <summary>
    /// True only when the --focus value is exactly "0"; any other value gives false.
    /// </summary>
    public static bool SessionNoActivate { get; private set; }

    /// <summary>
    /// The loop condition i + 1 &lt; args.Length skips a trailing flag that has no value. Each
    /// recognized flag consumes its value through ++i, so the next pass starts after that value,
    /// while an unrecognized token advances by one.
    /// </summary>
    private static void ReadArguments(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
        {
            // A bad value is swallowed so later pairs are still read, and because ++i has already
            // run, that value is not re-read as a flag.
            try
            {
                switch (args[i])
                {
                    case "--session":
                        // The value is Base64 of UTF-8 JSON for a SavedConnection; a decode or
                        // JSON error goes to the catch and leaves SessionConnection unchanged.
                        var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[++i]));
                        SessionConnection = JsonSerializer.Deserialize<Models.SavedConnection>(json);
                        break;
                    case "--parent":
                        ParentProcessId = int.Parse(args[++i]);
                        break;
                    case "--focus":
                        SessionNoActivate = args[++i] == "0";
                        break;
                    case "--cascade":
                        // One non-integer item makes int.Parse throw and drops the whole list,
                        // while three or five valid values parse but fail the length check.
                        var cv = args[++i].Split(',').Select(int.Parse).ToArray();
                        if (cv.Length == 4) SessionCascade = cv;
                        break;
                }
            }
            catch { /* malformed argument — ignore, defaults apply */ }
        }
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // desktop.Args can be null, so an empty array is passed in that case.
            ReadArguments(desktop.Args ?? Array.Empty<string>());

            // Errors are recorded here rather than shown because no window exists yet to own a
            // dialog.
            string? startupErrorTitle = null;
            string? startupErrorMessage = null;
            bool startupFatal = false;
            try
            {
                // Settings come first because AudioService and KeyClickService take this instance,
                // and the baud is normalized before either one is built.
                SettingsService = new SettingsService();
                // Normalize the emulated baud onto the modem ladder.
                SettingsService.Settings.EmulatedBaud =
                    ModemSpeeds.Normalize(SettingsService.Settings.EmulatedBaud);
                PhonebookService = new PhonebookService();
                CredentialService = new CredentialService();
                AudioService = new AudioService(SettingsService);
                BellService = new BellService();
                SessionLogger = new SessionLogger();
                ConnectionManager = new ConnectionManager();
                // SnapshotService takes the phonebook, so PhonebookService must already exist.
                SnapshotService = new SnapshotService(PhonebookService);
                CallStatsService = new CallStatsService();
                KeyClickService = new KeyClickService(SettingsService);
                // Initialize the native audio bridge (OpenAL playback)
                // Returns non-zero on success
                if (NativeBridge.audio_bridge_init() == 0)
                {
                    // This is not fatal: AudioBridgeReady stays false and startup continues to the
                    // terminal engine.
                    Console.Error.WriteLine(
                        "Warning: audio_bridge_init() failed. " +
                        "Audio will be unavailable.\n" +
                        "Ensure libopenal-dev (OpenAL Soft) is installed.");
                }
                else
                {
                    AudioService.AudioBridgeReady = true;
                    // Warm up key clicks once the bridge is ready.
                    if (SettingsService.Settings.KeyClicksEnabled)
                        KeyClickService.WarmUp();
                }

                // A false result is fatal, unlike the audio bridge failure above.
                if (!ConnectionManager.Initialize())
                {
                    startupErrorTitle = "TERMinator - Initialization Error";
                    startupErrorMessage =
                        "Failed to initialize the native terminal engine.\n\n" +
                        "syncterm_init() returned failure.\n" +
                        $"Library search path: {AppContext.BaseDirectory}";
                    startupFatal = true;
                }
            }
            catch (DllNotFoundException ex)
            {
                startupErrorTitle = "TERMinator - Missing Native Library";
                startupErrorMessage =
                    "Could not load native library:\n\n" +
                    $"{ex.Message}\n\n" +
                    $"Looked in: {AppContext.BaseDirectory}\n" +
                    $"Library exists: {File.Exists(Path.Combine(AppContext.BaseDirectory, "libsyncterm-native.so"))}";
                startupFatal = true;
            }
            catch (BadImageFormatException ex)
            {
                startupErrorTitle = "TERMinator - Library Error";
                startupErrorMessage =
                    $"Native library architecture mismatch:\n\n{ex.Message}\n\n" +
                    $"Ensure the library is built for this CPU ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}).";
                startupFatal = true;
            }
            catch (Exception ex)
            {
                startupErrorTitle = "TERMinator - Startup Error";
                // Using the whole exception rather than only Message puts the type and stack trace
                // in the dialog.
                startupErrorMessage = $"Startup error:\n\n{ex}";
                startupFatal = true;
            }

            // Show a main window regardless, so the error dialog has an owner. After a failed start
            // the services MainWindow needs may be missing, so a bare window stands in for it.
            Avalonia.Controls.Window mainWindow = startupErrorTitle == null
                ? new MainWindow()
                : new Avalonia.Controls.Window { Title = "TERMinator" };
            desktop.MainWindow = mainWindow;

            if (startupErrorTitle != null && startupErrorMessage != null)
            {
                // Also log to stderr for console/debug visibility
                Console.Error.WriteLine($"[{startupErrorTitle}] {startupErrorMessage}");

                // These locals fix the values that the posted lambda captures.
                string title = startupErrorTitle;
                string capturedMsg = startupErrorMessage;
                bool fatal = startupFatal;
                // Posting defers the dialog until the lifetime is running with its main window
                // set, and Shutdown(1) runs only after the dialog closes.
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    await ShowStartupErrorDialog(desktop.MainWindow, title, capturedMsg);
                    if (fatal)
                        desktop.Shutdown(1);
                });
            }

            // Null-conditional calls cover a failed start that left later services unassigned, and
            // the bridge shutdown is wrapped because the native library may never have loaded.
            desktop.ShutdownRequested += (_, _) =>
            {
                SessionLogger?.Dispose();
                BellService?.Dispose();
                AudioService?.Dispose();
                ConnectionManager?.Dispose();
                try { NativeBridge.audio_bridge_shutdown(); } catch { }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Returns the ShowDialog task, which completes when the dialog closes, whether through OK or
    /// the window's own close.
    /// </summary>
    private static Task ShowStartupErrorDialog(Avalonia.Controls.Window owner,
        string title, string message)
    {
        var dlg = new Avalonia.Controls.Window
        {
            Title = title,
            Width = 520,
            Height = 320,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
        };

        var ok = new Avalonia.Controls.Button
        {
            Content = "OK",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            Padding = new Avalonia.Thickness(20, 4),
            IsDefault = true,
        };
        ok.Click += (_, _) => dlg.Close();

        // A read-only TextBox instead of a label keeps the message selectable and lets long text
        // wrap.
        var text = new Avalonia.Controls.TextBox
        {
            Text = message,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
        };

        var stack = new Avalonia.Controls.DockPanel
        {
            Margin = new Avalonia.Thickness(16),
        };
        // OK is docked to the bottom and added first, so the text box, as the last child, fills
        // the remaining space.
        Avalonia.Controls.DockPanel.SetDock(ok, Avalonia.Controls.Dock.Bottom);
        stack.Children.Add(ok);
        stack.Children.Add(text);

        dlg.Content = stack;
        var task = dlg.ShowDialog(owner);
        return task;
    }
}
