using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TERMinator.Linux;
using TERMinator.Linux.Views;

[assembly: AvaloniaTestApplication(typeof(TERMinator.Tests.TestApp))]

namespace TERMinator.Tests;

/// <summary>
/// Headless Avalonia set-up for the UI tests: the program's own App, started afresh for each
/// test as Program.Main starts it (services, the stand-in engine, MainWindow), on a fresh data
/// folder, with Skia drawing so rendered frames can be read back.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterPlatformServicesSetup(_ => NewDataDir());
        // The headless session sets the builder up without a lifetime; App's start-up only runs
        // under a desktop one, which the builder hands each application before it initializes.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, Desktop);
        return builder;
    }

    /// <summary>
    /// The lifetime the program starts under, as Program.Main's desktop lifetime, except that
    /// closing a test's last window does not end the whole test run.
    /// </summary>
    public static ClassicDesktopStyleApplicationLifetime Desktop { get; } =
        new() { Args = [], ShutdownMode = ShutdownMode.OnExplicitShutdown };

    /// <summary>The current program's data folder.</summary>
    public static string DataDir { get; private set; } = "";

    /// <summary>A fresh data folder with the settings the tests want, before the program starts.</summary>
    private static void NewDataDir()
    {
        // The previous test's program lets go of the shared engine as its shutdown does, so its
        // poll loop can't raise a call's end into the next test's program.
        App.ConnectionManager?.Dispose();
        // The previous test's program is done with its folder; the one holding the process's
        // AppDataLock file (fixed at its first use) stays.
        if (DataDir.Length > 0 && !File.Exists(Path.Combine(DataDir, "appdata.lock")))
            try { Directory.Delete(Path.GetDirectoryName(DataDir)!, true); } catch (IOException) { }
        var root = Directory.CreateTempSubdirectory("terminator-app-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        DataDir = Path.Combine(root, "TERMinator");
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "settings.json"),
            """{"multiWindow": false, "showBootSequence": false, "screensaverEnabled": false, "traceEnabled": false}""");
        File.WriteAllText(Path.Combine(DataDir, "phonebook.json"), "[]");
    }

    /// <summary>
    /// Starts a program if none has, so the data folder is a test one, not the home folder's.
    /// </summary>
    public static void EnsureStarted()
    {
        if (Desktop.MainWindow == null)
            HeadlessUnitTestSession.GetOrStartForAssembly(typeof(TestApp).Assembly)
                .Dispatch(() => { }, CancellationToken.None).Wait();
    }

    /// <summary>This test's program window, shown.</summary>
    public static MainWindow Start()
    {
        var window = (MainWindow)Desktop.MainWindow!;
        if (!window.IsVisible)
        {
            window.Show();
            // A program just started is the window the keyboard goes to.
            window.Activate();
            Dispatcher.UIThread.RunJobs();
        }
        return window;
    }

    /// <summary>settings.json as the program last saved it.</summary>
    public static JsonNode SavedSettings() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "settings.json")))!;

    /// <summary>Clicks the window's named menu item.</summary>
    public static void Click(MainWindow window, string menuItem) =>
        window.FindControl<MenuItem>(menuItem)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>Runs the UI loop until the condition holds or the time is up.</summary>
    public static async Task<bool> Until(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return true;
    }
}
