using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Jobs;

/// <summary>The Help window, About (credits, cracktro, music), the Changelog, Check for Updates.</summary>
public class HelpJobTests
{
    private static async Task<Window> Opened(Window owner, string title)
    {
        Window? dialog = null;
        Assert.True(await TestApp.Until(() => (dialog = CommandLineJobTests.Dialog(owner, title)) != null));
        return dialog!;
    }

    /// <summary>The text a window shows: its text blocks, their runs and the links inside them.</summary>
    private static string Text(Window window) => string.Join("\n", window.GetLogicalDescendants().OfType<TextBlock>()
        .Select(t => t.Inlines is { Count: > 0 } runs
            ? string.Concat(runs.Select(r => r switch
            {
                Run run => run.Text,
                InlineUIContainer { Child: TextBlock link } => link.Text,
                _ => "",
            }))
            : t.Text));

    [AvaloniaFact]
    public async Task Help_OpensTheManual_AndOnlyOnce()
    {
        var window = TestApp.Start();
        TestApp.Click(window, "MenuHelp");
        var help = Assert.IsType<HelpWindow>(await Opened(window, "TERMinator Help"));
        Assert.Contains("TERMINATOR HELP", Text(help));
        Assert.Contains("Alt+Enter - toggle full screen", Text(help));

        TestApp.Click(window, "MenuHelp");
        Assert.Single(TestApp.Desktop.Windows.OfType<HelpWindow>(), w => w.Owner == window && w.IsVisible);
        help.Close();
    }

    [AvaloniaFact]
    public async Task About_ShowsCreditsAndCracktro_AndPlaysItsMusicUntilClosed()
    {
        var window = TestApp.Start();
        TestApp.Click(window, "MenuAbout");
        var about = await Opened(window, "About TERMinator");

        Assert.Single(about.GetLogicalDescendants().OfType<CracktroScroller>());
        var text = Text(about);
        Assert.Contains($"Version {AppInfoText.Version}", text);
        Assert.Contains("MOD Tracker Music by Marlow of Quietfield", text);
        foreach (var (label, _) in AppInfoText.Credits)
            Assert.Contains(label, text);

        // The tracker renders the tune and its PCM is queued on the audio bridge's channel 5.
        // (The bundled ELYSIUM.MOD is a 2 KB stand-in with no samples, so what plays is silence.)
        var pcm = new short[4096 * 2];
        Assert.True(await TestApp.Until(() =>
            NativeBridge.audio_bridge_is_playing(5) == 1 && NativeBridge.audio_bridge_get_pcm_snapshot(5, pcm, 4096) == 4096));
        Assert.Equal(1, NativeBridge.syncterm_mod_is_playing());

        // The licences sub-dialog names the software the program includes.
        about.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Open Source Licenses...")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var licences = await Opened(about, "Open Source Licenses");
        Assert.Contains("Avalonia UI", Text(licences));
        licences.Close();

        about.Close();
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(5) == 0));
        Assert.Equal(0, NativeBridge.syncterm_mod_is_playing());
    }

    [AvaloniaFact]
    public async Task Changelog_ShowsEveryRelease()
    {
        var window = TestApp.Start();
        TestApp.Click(window, "MenuChangelog");
        var changelog = await Opened(window, "Changelog");
        var text = Text(changelog);
        Assert.Contains("─── What's New ───", text);
        foreach (var line in AppInfoText.Changelog)
            Assert.Contains(line, text);
        changelog.Close();
    }

    /// <summary>
    /// The window against the feed is UpdateWindowTests' case; the menu adds the session
    /// warning, so this checks that a live call is named before anything is installed.
    /// </summary>
    [AvaloniaFact]
    public async Task CheckForUpdates_DuringACall_WarnsThatInstallingHangsUp()
    {
        var window = TestApp.Start();
        using var feed = new HttpListener();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        _ = Task.Run(async () =>
        {
            var context = await feed.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("""{ "version": "99.0", "url": "http://127.0.0.1:1/x.tar.gz" }"""));
            context.Response.Close();
        });
        Environment.SetEnvironmentVariable("TERMINATOR_UPDATE_FEED", $"http://127.0.0.1:{port}/latest.json");

        using var board = new LocalBoard("Online\r\n");
        await board.Dial(window, board.Entry());

        TestApp.Click(window, "MenuCheckUpdates");
        var update = await Opened(window, "Check for Updates");
        Assert.True(await TestApp.Until(() => Text(update).Contains("Version 99.0 is available.")));

        update.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "INSTALL")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("Installing hangs up this call.\nPress Install again to go ahead.", Text(update));
        Assert.Equal(ConnectionState.Connected, App.ConnectionManager.State);
        update.Close();

        // The call ends as calls do, so no box is left open for a later test.
        board.HangUp();
        var box = await Opened(window, "Disconnected");
        box.Close();
    }
}
