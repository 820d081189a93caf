/*
 * Checks that the row record keeps its text and command, that a with-expression replaces one value
 * while keeping the other, and that equality compares both the text and the command instance.
 */
using CommunityToolkit.Mvvm.Input;
using TERMinator.Linux.ViewModels;
using Xunit;

namespace TERMinator.Tests.ViewModels;

public class TraceCacheRowTests
{
    /// <summary>
    /// Each call builds a new command object, so commands from separate calls are distinct
    /// instances; the equality test relies on this to get a different command.
    /// </summary>
    private static IRelayCommand NoopCommand() => new RelayCommand(() => { });

    [Fact]
    public void TraceCacheRow_SupportsInitSyntaxUpdate()
    {
        var cmd1 = NoopCommand();
        var cmd2 = NoopCommand();

        var row = new TraceCacheRow(Text: "hello", DeleteCommand: cmd1);

        Assert.Equal("hello", row.Text);
        Assert.Same(cmd1, row.DeleteCommand);

        var updated = row with { Text = "world" };

        Assert.Equal("world", updated.Text);
        Assert.Same(cmd1, updated.DeleteCommand);

        var updated2 = updated with { DeleteCommand = cmd2 };

        Assert.Equal("world", updated2.Text);
        Assert.Same(cmd2, updated2.DeleteCommand);
    }

    [Fact]
    public void TraceCacheRow_EqualityIncludesCommand()
    {
        var shared = NoopCommand();

        var a = new TraceCacheRow("x", shared);
        var b = new TraceCacheRow("x", shared);

        Assert.Equal(a, b);

        var withDifferentText = a with { Text = "y" };
        Assert.NotEqual(a, withDifferentText);

        // Same text as a but a newly built command, so the rows differ only in the command.
        var withDifferentCommand = a with { DeleteCommand = NoopCommand() };
        Assert.NotEqual(a, withDifferentCommand);
    }
}
