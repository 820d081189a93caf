using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TERMinator.Linux;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Jobs;

/// <summary>Dial a board (and fail, time out or cancel), use the terminal, hang up.</summary>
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

        // The board's screen, in its colour.
        Assert.True(await TestApp.Until(() => Row(0) == "Welcome to the Local Board"));
        Assert.Equal(0xFF5555, App.ConnectionManager.ScreenFg[0] & 0xFFFFFF);

        // Typing goes to the board byte for byte, once the connect log has made way.
        Assert.True(await TestApp.Until(() => terminal.TerminalCanvas.IsFocused));
        window.KeyTextInput("hi");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.True(await TestApp.Until(() => Encoding.Latin1.GetString(board.Received).EndsWith("hi\r")));

        // The phonebook opened during the call goes BACK to the call, its menu items live.
        TestApp.Click(window, "MenuPhonebook");
        HomeAndPhonebookJobTests.Press(HomeAndPhonebookJobTests.ButtonIn(window, "BACK"));
        Assert.Same(terminal, window.FindControl<ContentControl>("ContentArea")!.Content);
        Assert.True(window.FindControl<MenuItem>("MenuDisconnect")!.IsEnabled);

        // The status bar's call clock runs on after a visit to Preferences.
        TestApp.Click(window, "MenuSettings");
        HomeAndPhonebookJobTests.Press(HomeAndPhonebookJobTests.ButtonIn(window, "CANCEL"));
        var clock = terminal.FindControl<TextBlock>("StatusTime")!;
        var shown = clock.Text;
        Assert.True(await TestApp.Until(() => clock.Text != shown, 3), shown);

        // The board hangs up; the call ends with a box that says so, then Home returns.
        board.HangUp();
        await CloseBox(window, "Disconnected", "Disconnected from Local Board.");
        var content = window.FindControl<ContentControl>("ContentArea")!;
        Assert.True(await TestApp.Until(() => content.Content is HomeView));
        Assert.Equal(ConnectionState.Disconnected, App.ConnectionManager.State);
    }

    /// <summary>Call ▸ Disconnect, its box closed, Home back: no call is left for the next test.</summary>
    internal static async Task HangUp(MainWindow window, string name = "Local Board")
    {
        window.FindControl<MenuItem>("MenuDisconnect")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await CloseBox(window, "Disconnected", $"Disconnected from {name}.");
        Assert.True(await Home(window));
    }

    /// <summary>Picks the entry in the phonebook and presses CONNECT, without waiting for the line.</summary>
    private static ContentControl StartDial(MainWindow window, Linux.Models.SavedConnection entry)
    {
        App.PhonebookService.Add(entry);
        window.FindControl<MenuItem>("MenuPhonebook")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var content = window.FindControl<ContentControl>("ContentArea")!;
        var phonebook = (Linux.ViewModels.PhonebookViewModel)((Control)content.Content!).DataContext!;
        phonebook.SelectedConnection = phonebook.Connections.Single(c => c.Id == entry.Id);
        phonebook.ConnectToSelectedCommand.Execute(null);
        return content;
    }

    /// <summary>Waits for the window's box titled so, checks its message, closes it.</summary>
    internal static async Task CloseBox(MainWindow window, string title, string message)
    {
        Window? box = null;
        Assert.True(await TestApp.Until(() => (box = TestApp.Desktop.Windows.FirstOrDefault(w => w.Owner == window && w.Title == title)) != null, 15));
        Assert.Contains(box!.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == message);
        box.Close();
    }

    internal static Task<bool> Home(MainWindow window) =>
        TestApp.Until(() => window.FindControl<ContentControl>("ContentArea")!.Content is HomeView);

    [AvaloniaFact]
    public async Task Dial_NothingListening_ShowsConnectionFailed_ThenHome()
    {
        var window = TestApp.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        StartDial(window, new() { Name = "Dead Board", Host = "127.0.0.1", Port = port, Protocol = Linux.Models.ConnectionProtocol.Telnet });

        await CloseBox(window, "CONNECTION FAILED", "Failed to connect to Dead Board.");
        Assert.True(await Home(window));
        Assert.Equal(0, App.SettingsService.Settings.TotalCalls);
    }

    [AvaloniaFact]
    public async Task Dial_BoardNeverAnswers_TimesOutAtTheSetTimeout()
    {
        var window = TestApp.Start();
        App.SettingsService.Update(s => s.ConnectionTimeoutSeconds = 5);
        using var silent = LocalBoard.Unanswering(out int port, out var filler);
        using var _ = filler;

        var started = DateTime.UtcNow;
        StartDial(window, new() { Name = "Far Board", Host = "127.0.0.1", Port = port, Protocol = Linux.Models.ConnectionProtocol.Raw });

        await CloseBox(window, "CONNECTION TIMED OUT", "Could not reach Far Board within 5 seconds.");
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 4.5, 12);
        Assert.True(await Home(window));
    }

    [AvaloniaFact]
    public async Task Dial_Cancel_GoesHomeWithNoBox_AndTheNextCallConnects()
    {
        var window = TestApp.Start();
        using var silent = LocalBoard.Unanswering(out int port, out var filler);
        using var _ = filler;

        var terminal = (TerminalView)StartDial(window, new() { Name = "Far Board", Host = "127.0.0.1", Port = port, Protocol = Linux.Models.ConnectionProtocol.Raw }).Content!;
        await TestApp.Until(() => false, 1);
        terminal.FindControl<Button>("CancelConnectButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(await Home(window));
        await TestApp.Until(() => false, 1);
        Assert.DoesNotContain(TestApp.Desktop.Windows, w => w.Title is "CONNECTION FAILED" or "CONNECTION TIMED OUT");

        // The aborted attempt releases the line: the next call goes through.
        using var board = new LocalBoard("Second try\r\n");
        await board.Dial(window, board.Entry());
        Assert.True(await TestApp.Until(() => Row(0) == "Second try"));
        await HangUp(window);
    }

    [AvaloniaFact]
    public async Task Dial_SshWithSaveCredentialsButNoPassword_AsksForLogin_SavesIt_AndDialsWithIt()
    {
        // The stand-in engine carries no SSH, so the call itself then fails into the SSH log.
        var window = TestApp.Start();
        var entry = new Linux.Models.SavedConnection
        {
            Name = "SSH Board", Host = "127.0.0.1", Port = 2222,
            Protocol = Linux.Models.ConnectionProtocol.SSH, SaveCredentials = true,
        };
        StartDial(window, entry);

        Window? prompt = null;
        Assert.True(await TestApp.Until(() => (prompt = TestApp.Desktop.Windows.FirstOrDefault(w => w.Owner == window && w.Title == "Password for 127.0.0.1")) != null));
        var boxes = prompt!.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "guest";
        boxes[1].Text = "letmein";
        prompt.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Connect")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        SshDebugWindow? log = null;
        Assert.True(await TestApp.Until(() => (log = TestApp.Desktop.Windows.OfType<SshDebugWindow>().FirstOrDefault(w => w.Owner == window)) != null));
        Assert.Contains("Username: guest", log!.FindControl<TextBox>("LogTextBox")!.Text);
        log.Close();
        Assert.Equal("letmein", App.CredentialService.GetPassword(entry.Id));
        Assert.Contains("\"username\": \"guest\"", File.ReadAllText(Path.Combine(TestApp.DataDir, "phonebook.json")));
        Assert.True(await Home(window));
    }
}
