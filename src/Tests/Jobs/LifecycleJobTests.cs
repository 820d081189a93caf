using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;
using Xunit;
using static TERMinator.Tests.Jobs.HomeAndPhonebookJobTests;

namespace TERMinator.Tests.Jobs;

/// <summary>Start-up error dialog, power-on and boot sequence, quit, window size and place, full screen.</summary>
public class LifecycleJobTests
{
    /// <summary>
    /// Starts the program again, as a new run does, on this test's data folder with the files
    /// given (the test's first start has written its own; nothing of it is shown).
    /// </summary>
    internal static MainWindow Restart(string? settings = null, string? phonebook = null)
    {
        if (settings != null) File.WriteAllText(Path.Combine(TestApp.DataDir, "settings.json"), settings);
        if (phonebook != null) File.WriteAllText(Path.Combine(TestApp.DataDir, "phonebook.json"), phonebook);
        Application.Current!.OnFrameworkInitializationCompleted();
        return TestApp.Start();
    }

    [AvaloniaFact]
    public async Task StartUp_WhenTheDataFolderCannotBeMade_ShowsTheStartupErrorDialog()
    {
        // XDG_CONFIG_HOME naming a plain file: the settings folder can't be created.
        var blocker = Path.Combine(Directory.CreateTempSubdirectory("terminator-blocked-").FullName, "file");
        File.WriteAllText(blocker, "");
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", blocker);
        Window dialog;
        try
        {
            Application.Current!.OnFrameworkInitializationCompleted();
            TestApp.Desktop.MainWindow!.Show();
            dialog = await Dialog("TERMinator - Startup Error");
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }

        Assert.Same(TestApp.Desktop.MainWindow, dialog.Owner);
        var text = dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text!;
        Assert.StartsWith("Startup error:", text);
        Assert.Contains(typeof(DirectoryNotFoundException).FullName!, text);
        // OK would end the (shared) test run's lifetime with exit code 1: the dialog is only hidden.
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task BootSequence_TypesTheBiosScreen_AKeyShowsThePrompt_CGoesToTheCommandLine()
    {
        var window = Restart("""{"multiWindow": false, "showBootSequence": true, "screensaverEnabled": false, "traceEnabled": false}""");
        var host = window.FindControl<Panel>("FxOverlayHost")!;
        var boot = Assert.Single(host.Children.OfType<BootSequenceOverlay>());
        Assert.True(window.FindControl<MenuItem>("MenuBootSequence")!.IsChecked);
        string Text() => string.Join("\n", boot.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.StartsWith("TERMinator BIOS v", Text());
        Assert.Contains("Press any key to load TERMinator or \"C\" for command line mode", Text());

        window.KeyPress(Key.C, RawInputModifiers.None, PhysicalKey.C, "c");
        Assert.True(await TestApp.Until(() => host.Children.OfType<CommandLineOverlay>().Any()));
        // The boot screen makes way; leaving the command line leaves Home free, not the boot screen.
        Assert.DoesNotContain(boot, host.Children);
        ((ICommandLineHost)window).LoadGui();
        Assert.Empty(host.Children);

        // Options ▸ Boot Sequence on Startup turns it off for the next start.
        window.FindControl<MenuItem>("MenuBootSequence")!.IsChecked = false;
        Assert.False((bool?)TestApp.SavedSettings()["showBootSequence"]);
    }

    [AvaloniaFact]
    public async Task PowerOn_GrowsHomeBackToFullSize()
    {
        var window = TestApp.Start();
        var content = window.FindControl<Control>("ContentHost")!;
        Assert.Equal(0, content.RenderTransform!.Value.M11);
        Assert.True(await TestApp.Until(() => content.RenderTransform == null));
        Assert.Empty(window.FindControl<Panel>("CrtPowerHost")!.Children);
    }

    [AvaloniaFact]
    public async Task Exit_HangsUp_SavesTheWindowPlace_AndTheNextStartRestoresIt()
    {
        var window = TestApp.Start();
        // Moved once the window has settled (the opening fit and the power-on are done).
        Assert.True(await TestApp.Until(() => window.FindControl<Control>("ContentHost")!.RenderTransform == null));
        window.Position = new PixelPoint(120, 80);
        await TestApp.Until(() => false, 0.2);
        var (width, height) = ((int)window.Width, (int)window.Height);

        // During a call the window takes the terminal's shape; the place kept is Home's, from before.
        using var board = new LocalBoard("\x1b[2JHello\r\n");
        await board.Dial(window, board.Entry());
        window.FindControl<MenuItem>("MenuExit")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(await TestApp.Until(() => !window.IsVisible));
        Assert.Equal(ConnectionState.Disconnected, App.ConnectionManager.State);
        var saved = TestApp.SavedSettings()["windowBounds"]!.AsArray().Select(n => (int)n!).ToArray();
        Assert.Equal(new[] { 120, 80, 120 + width, 80 + height }, saved);

        // The next start opens where the last one closed.
        var next = Restart();
        Assert.Equal(new PixelPoint(120, 80), next.Position);
        Assert.Equal((width, height), ((int)next.Width, (int)next.Height));
    }

    [AvaloniaFact]
    public async Task ResizingHome_TheOtherSideFollows_SoHomeKeepsItsShape()
    {
        var window = TestApp.Start();
        var content = window.FindControl<ContentControl>("ContentArea")!;
        Assert.True(await TestApp.Until(() => window.FindControl<Control>("ContentHost")!.RenderTransform == null));
        double Aspect() => content.Bounds.Width / content.Bounds.Height;
        var aspect = Aspect();
        var height = window.Height;

        window.Width = Math.Round(window.Width * 1.25);
        await TestApp.Until(() => false, 0.3);
        Assert.True(window.Height > height + 50, $"height {height} -> {window.Height}");
        Assert.Equal(aspect, Aspect(), 0.02);
    }

    [AvaloniaFact]
    public void FullScreen_MenuHidesTheMenuBar_AltEnterComesBack()
    {
        var window = TestApp.Start();
        var menu = window.FindControl<Menu>("MainMenu")!;
        window.FindControl<MenuItem>("MenuFullScreen")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        Assert.False(menu.IsVisible);

        window.KeyPress(Key.Enter, RawInputModifiers.Alt, PhysicalKey.Enter, null);
        window.KeyRelease(Key.Enter, RawInputModifiers.Alt, PhysicalKey.Enter, null);
        Assert.Equal(WindowState.Normal, window.WindowState);
        Assert.True(menu.IsVisible);
    }
}
