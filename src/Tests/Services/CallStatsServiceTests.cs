using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using Xunit;

namespace TERMinator.Tests.Services;

[Collection(TempAppData.Name)]
public class CallStatsServiceTests
{
    [Fact]
    public void RecordedCallReadsBackFromANewInstance()
    {
        // A fresh app-data folder; the collection keeps tests that share it from running at once.
        TempAppData.Use();
        var board = new SavedConnection { Name = "Local BBS" };
        var service = new CallStatsService();
        service.BeginCall(board);
        service.EndCall(sent: 100, received: 2048);
        // No call in progress any more: nothing is added.
        service.EndCall(sent: 5, received: 5);

        // A new instance can only know the call by reading what the first one saved.
        var stats = new CallStatsService().Get(board.Id);
        Assert.NotNull(stats);
        Assert.Equal(("Local BBS", 1, 100L, 2048L), (stats.Name, stats.Calls, stats.BytesSent, stats.BytesReceived));
        Assert.StartsWith("1 call, ", new CallStatsService().Describe(board.Id));
    }

    [Theory]
    [InlineData(59, "59s")]
    [InlineData(60, "1m 0s")]
    [InlineData(3600, "1h 0m")]
    [InlineData(86400 + 7200, "1d 2h")]
    public void FormatDurationSwitchesUnitAtEachBoundary(double seconds, string expected) =>
        Assert.Equal(expected, CallStatsService.FormatDuration(seconds));

    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L << 30, "5.0 GB")]
    public void FormatBytesSwitchesUnitAtEachBoundary(long bytes, string expected) =>
        Assert.Equal(expected, CallStatsService.FormatBytes(bytes));
}
