using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using TERMinator.Linux;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Jobs;

/// <summary>Jobs L14–L16: dial a board, use the terminal, hang up.</summary>
public class SessionJobTests
{
    /// <summary>The text of one screen row, as the engine hands it to the program.</summary>
    internal static string Row(int y)
    {
        var cm = App.ConnectionManager;
        int w = cm.ScreenWidth;
        return new string(Enumerable.Range(0, w)
            .Select(x => (char)(cm.ScreenBuffer[y * w + x] & 0xFF)).ToArray()).TrimEnd('\0', ' ');
    }

    [AvaloniaFact]
    public async Task Dial_ShowsTheBoard_SendsTyping_AndHangsUpToHome()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2J\x1b[1;31mWelcome to the Local Board\r\n");
        var terminal = await board.Dial(window, board.Entry());

        // L15: the board's screen, in its colour.
        Assert.True(await TestApp.Until(() => Row(0) == "Welcome to the Local Board"));
        Assert.Equal(0xFF5555, App.ConnectionManager.ScreenFg[0] & 0xFFFFFF);

        // Typing goes to the board byte for byte, once the connect log has made way.
        Assert.True(await TestApp.Until(() => terminal.TerminalCanvas.IsFocused));
        window.KeyTextInput("hi");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.True(await TestApp.Until(() => Encoding.Latin1.GetString(board.Received).EndsWith("hi\r")));

        // L16: the board hangs up; the call ends with a box that says so, then Home returns.
        board.HangUp();
        Window? box = null;
        Assert.True(await TestApp.Until(() => (box = TestApp.Desktop.Windows.FirstOrDefault(w => w.Title == "Disconnected")) != null));
        Assert.Contains(box!.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Disconnected from Local Board.");
        box.Close();
        var content = window.FindControl<ContentControl>("ContentArea")!;
        Assert.True(await TestApp.Until(() => content.Content is HomeView));
        Assert.Equal(ConnectionState.Disconnected, App.ConnectionManager.State);
    }
}
