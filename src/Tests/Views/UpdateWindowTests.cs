using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Views;

public class UpdateWindowTests
{
    private static async Task<string> StatusAfterCheck(string feedUrl)
    {
        // The feed address is set through the environment before the window is built.
        Environment.SetEnvironmentVariable("TERMINATOR_UPDATE_FEED", feedUrl);
        var window = new UpdateWindow(() => null, () => { }, _ => { });
        window.Show();
        string Texts() => string.Join("\n", window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        // Polls at most 100 times 50 ms, about five seconds, until the "Checking" text has been
        // replaced.
        for (var i = 0; i < 100 && Texts().Contains("Checking"); i++)
            await Task.Delay(50);
        window.Close();
        return Texts();
    }

    [AvaloniaFact]
    public async Task SaysWhetherTheFeedHasANewerVersionOrCannotBeReached()
    {
        // Binding to port 0 picks a free port; stopping the listener leaves nothing there, so the
        // first check cannot connect.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var feed = $"http://127.0.0.1:{port}/latest.json";

        Assert.Contains("Could not reach the update server", await StatusAfterCheck(feed));

        // The same port then answers exactly one request; the test expects 99.0 to be newer than
        // the installed version.
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""{ "version": "99.0", "url": "http://127.0.0.1/x.tar.gz" }""");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        Assert.Contains("Version 99.0 is available.", await StatusAfterCheck(feed));
    }
}
