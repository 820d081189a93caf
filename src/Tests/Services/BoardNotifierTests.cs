using Avalonia.Headless.XUnit;
using TERMinator.Linux.Services;
using Xunit;

namespace TERMinator.Tests.Services;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class BoardNotifierTests
{
    [AvaloniaFact]
    public async Task SuppressedPostsAreDroppedAndPostsInsideTheGapCoalesce()
    {
        // A notify-send on the PATH that logs its arguments.
        var dir = Directory.CreateTempSubdirectory("terminator-notify-").FullName;
        var log = Path.Combine(dir, "log");
        var fake = Path.Combine(dir, "notify-send");
        File.WriteAllText(fake, $"#!/bin/sh\necho \"$*\" >> '{log}'\n");
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // PATH stays changed for the rest of the process.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));

        var suppressed = true;
        // The first delegate is read at each Post, so flipping the flag affects only later posts.
        using var notifier = new BoardNotifier(() => suppressed, () => { });
        notifier.Post("hidden", "0");
        suppressed = false;
        notifier.Post("first", "1");
        notifier.Post("second", "2");
        notifier.Post("third", "3");
        // Six seconds is long enough for the coalesced post to go out.
        await Task.Delay(6000);

        // Only the text after " -- " is compared. "hidden" is dropped, and "second" is replaced by
        // "third" inside the gap.
        Assert.Equal(new[] { "first 1", "third 3" }, File.ReadAllLines(log).Select(l => l.Split(" -- ")[1]));
    }
}
