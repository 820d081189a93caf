using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;

namespace TERMinator.Windows;

/// <summary>
/// App lifecycle + service wiring.
/// </summary>
public partial class App : Application
{
    /// <summary>A single singleton ConnectionManager — one engine globally
    /// keeps matching legacy SyncTERM's "one open phonebook at a time"
    /// model.</summary>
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

    /// <summary>Boss key: true while the app is hidden.</summary>
    public static bool BossKeyActive { get; set; }

    /// <summary>Set when this process is a detached session window (--session),
    /// null in the normal phonebook launcher mode.</summary>
    public static SavedConnection? SessionConnection { get; private set; }

    /// <summary>Parent launcher's process id (--parent). 0 when unset.</summary>
    public static int ParentProcessId { get; private set; }

    /// <summary>Optional exact window bounds (Left, Top, Width, Height) for
    /// session windows — set when --cascade is given.</summary>
    public static int[]? SessionCascade { get; private set; }

    /// <summary>--focus 0: the window must not be activated.</summary>
    public static bool SessionNoActivate { get; private set; }

    /// <summary>--diag N: timer diagnostic mode. 0 = off.</summary>
    public static int SessionDiagMode { get; private set; }

    /// <summary>
    /// Session-window launch arguments:
    ///   --session &lt;base64 SavedConnection JSON&gt;  session mode (phonebook hidden)
    ///   --parent &lt;pid&gt;              the launcher process
    ///   --cascade &lt;l,t,w,h&gt;          exact window bounds
    ///   --focus 0                     never activate the window
    ///   --diag &lt;N&gt;                   timer diagnostic mode
    /// Unknown args and unparsable values are ignored.
    /// </summary>
    private static void ReadArguments(string[] args)
    {
        // Every option takes a value, so the loop stops before the last argument; a trailing flag
        // with no value is ignored.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            // A bad value drops only that option, and i has already moved past the value, so
            // parsing continues with the next flag.
            try
            {
                switch (args[i])
                {
                    case "--session" when i + 1 < args.Length:
                        var json = System.Text.Encoding.UTF8.GetString(
                            Convert.FromBase64String(args[++i]));
                        // A JSON literal null leaves SessionConnection null, which means launcher
                        // mode.
                        SessionConnection = JsonSerializer.Deserialize<SavedConnection>(json);
                        break;
                    case "--parent" when i + 1 < args.Length:
                        ParentProcessId = int.Parse(args[++i]);
                        break;
                    case "--focus" when i + 1 < args.Length:
                        // Any value other than "0" leaves activation allowed.
                        SessionNoActivate = args[++i] == "0";
                        break;
                    case "--diag" when i + 1 < args.Length:
                        SessionDiagMode = int.Parse(args[++i]);
                        break;
                    case "--cascade" when i + 1 < args.Length:
                        var p = args[++i].Split(',');
                        // Needs exactly four integers, e.g. "100,50,800,600"; if any fails to
                        // parse, SessionCascade stays unset rather than partly filled.
                        if (p.Length == 4)
                            SessionCascade = p.Select(int.Parse).ToArray();
                        break;
                }
            }
            catch { }
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Arguments and services are set here, before the main window is created at the end of
        // the start-up below, so that window's constructor can read them.
        ReadArguments(e.Args);

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                $"Unhandled exception:\n\n{args.Exception}",
                "TERMinator - Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking it handled stops the default crash; Shutdown(1) then ends the app with exit
            // code 1 once the message is dismissed.
            args.Handled = true;
            Shutdown(1);
        };

        // Exceptions off the UI thread cannot be handled here and the process still terminates, so
        // this only reports. ExceptionObject may not be an Exception, which leaves the text empty.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            MessageBox.Show(
                $"Fatal error:\n\n{ex}",
                "TERMinator - Fatal Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        };

        try
        {
            // Settings come first because AudioService and KeyClickService both take it.
            SettingsService = new SettingsService();
            // Normalize the emulated speed loaded from the settings file.
            SettingsService.Settings.EmulatedBaud =
                TERMinator.Windows.Models.ModemSpeeds.Normalize(
                    SettingsService.Settings.EmulatedBaud);
            PhonebookService = new PhonebookService();
            CredentialService = new CredentialService();
            // Sound services must be constructed BEFORE ConnectionManager -
            // C-thread hooks fire the instant syncterm_init() runs.
            AudioService = new AudioService(SettingsService);
            BellService = new BellService();
            // NAudio needs its first open on the UI thread; prime it now so the
            // first BS/BEL during a call can't freeze OnBackspace().
            BellService.WarmUp();
            SessionLogger = new SessionLogger();
            ConnectionManager = new ConnectionManager();
            SnapshotService = new SnapshotService(PhonebookService);
            CallStatsService = new CallStatsService();
            KeyClickService = new KeyClickService(SettingsService);
            if (SettingsService.Settings.KeyClicksEnabled)
                KeyClickService.WarmUp();

            // On failure the services above stay constructed, and OnExit disposes them.
            if (!ConnectionManager.Initialize())
            {
                MessageBox.Show(
                    "Failed to initialize the native terminal engine.\n\n" +
                    "syncterm_init() returned failure.\n" +
                    $"DLL search path: {AppContext.BaseDirectory}",
                    "TERMinator - Initialization Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
            }
            else
                new Views.MainWindow().Show();
        }
        catch (DllNotFoundException dllEx)
        {
            MessageBox.Show(
                $"Could not load native DLL:\n\n{dllEx.Message}\n\n" +
                $"Looked in: {AppContext.BaseDirectory}\n" +
                $"DLL exists: {File.Exists(Path.Combine(AppContext.BaseDirectory, "syncterm-native.dll"))}",
                "TERMinator - Missing DLL",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
        catch (BadImageFormatException badEx)
        {
            MessageBox.Show(
                "Native DLL architecture mismatch:\n\n" + badEx.Message +
                "\n\nEnsure the DLL is built for x64.",
                "TERMinator - DLL Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Startup error:\n\n{ex}",
                "TERMinator - Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// A service is still null if startup failed before it was constructed, hence the
    /// null-conditional calls.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        SessionLogger?.Dispose();
        BellService?.Dispose();
        KeyClickService?.Dispose();
        AudioService?.Dispose();
        AudioOutput.DisposeAll();   // every device context from CreateAudioDevice
        ConnectionManager?.Dispose();
        base.OnExit(e);
    }
}
