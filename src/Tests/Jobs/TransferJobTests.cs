using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using TERMinator.Linux;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Jobs;

/// <summary>ZMODEM, XMODEM and YMODEM downloads and uploads with a board running lrzsz.</summary>
public class TransferJobTests : IDisposable
{
    private readonly string _downloads = Directory.CreateTempSubdirectory("terminator-dl-").FullName;
    private readonly string _boardDir = Directory.CreateTempSubdirectory("terminator-board-").FullName;
    private LocalBoard? _board;

    public void Dispose()
    {
        _board?.Dispose();
        Directory.Delete(_downloads, true);
        Directory.Delete(_boardDir, true);
    }

    /// <summary>The program with its download folder set, dialled into a fresh board.</summary>
    private async Task<MainWindow> Connect()
    {
        var window = TestApp.Start();
        App.SettingsService.Update(s => s.DownloadDirectory = _downloads);
        _board = new LocalBoard("Local Board\r\n");
        await _board.Dial(window, _board.Entry());
        return window;
    }

    /// <summary>The board hangs up; the call ends (the engine's connection closed) before the next test dials.</summary>
    private async Task HangUp()
    {
        _board!.HangUp();
        await SessionJobTests.CloseBox((MainWindow)TestApp.Desktop.MainWindow!, "Disconnected", "Disconnected from Local Board.");
        Assert.True(await TestApp.Until(() => App.ConnectionManager.State == ConnectionState.Disconnected));
    }

    /// <summary>Whether a transfer has begun writing the file.</summary>
    private static bool Arrived(string path) => File.Exists(path) && new FileInfo(path).Length > 0;

    private static byte[] Data(int length)
    {
        var data = new byte[length];
        new Random(length).NextBytes(data);
        return data;
    }

    private string OnBoard(string name, byte[] data)
    {
        var path = Path.Combine(_boardDir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>A file on this side, for an upload.</summary>
    private string Local(string name, byte[] data)
    {
        var path = Path.Combine(_downloads, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static void Click(MainWindow window, string name)
    {
        var item = window.FindControl<MenuItem>(name)!;
        Assert.True(item.IsEffectivelyEnabled, name);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>This test's transfer dialogs (an earlier test's program may have left one open).</summary>
    private static IEnumerable<TransferDialog> Dialogs() =>
        TestApp.Desktop.Windows.OfType<TransferDialog>().Where(d => d.Owner == TestApp.Desktop.MainWindow);

    /// <summary>Waits for the transfer dialog to report success and the board's program to end well; closes the dialog.</summary>
    private static async Task<TransferViewModel> Finish(Process board)
    {
        TransferDialog? dialog = null;
        Assert.True(await TestApp.Until(() => (dialog = Dialogs().FirstOrDefault()) != null));
        var vm = (TransferViewModel)dialog!.DataContext!;
        Assert.True(await TestApp.Until(() => vm.StatusText.StartsWith("Transfer complete"), 60), vm.StatusText);
        Assert.True(await TestApp.Until(() => board.HasExited, 10));
        Assert.Equal(0, board.ExitCode);
        dialog.Close();
        Assert.True(await TestApp.Until(() => !Dialogs().Any()));
        return vm;
    }

    /// <summary>
    /// The code after the file picker, as ShowSendFileDialog / ShowXmodemSendDialog /
    /// ShowXmodemReceive hand it on (the picker cannot be used headless).
    /// </summary>
    private static void AfterPicker(MainWindow window, Action<TransferDialog> start)
    {
        App.ConnectionManager.SetTransferInProgress(true);
        var dialog = new TransferDialog(App.ConnectionManager);
        start(dialog);
        _ = dialog.ShowDialog(window);
    }

    [AvaloniaFact]
    public async Task ZmodemDownload_StartsByItselfOnTheBoardsSz_AndFromTheMenu()
    {
        var window = await Connect();

        // Auto-detected: the board's sz opens the receive dialog by itself; its 8K blocks name the title.
        var first = Data(40000);
        var vm = await Finish(_board!.Run(_boardDir, "sz", "-b", "-8", Path.GetFileName(OnBoard("first.bin", first))));
        Assert.Equal(first, File.ReadAllBytes(Path.Combine(_downloads, "first.bin")));
        Assert.Equal("ZMODEM 8K FILE TRANSFER", vm.ProtocolTitle);

        // By the menu: Transfer ▸ Receive File (ZMODEM), with auto-detect off.
        App.SettingsService.Update(s => s.AutoDetectZmodem = false);
        var second = Data(5000);
        Click(window, "MenuReceiveFile");
        vm = await Finish(_board.Run(_boardDir, "sz", "-b", Path.GetFileName(OnBoard("second.bin", second))));
        Assert.Equal(second, File.ReadAllBytes(Path.Combine(_downloads, "second.bin")));
        Assert.Equal("ZMODEM FILE TRANSFER", vm.ProtocolTitle);
        await HangUp();
    }

    [AvaloniaFact]
    public async Task ZmodemUpload_With8kBlocks_ArrivesOnTheBoard_AndTheOptionIsSaved()
    {
        var window = await Connect();

        // Transfer ▸ ZMODEM 8K Blocks, saved.
        // (A raised Click event does not toggle a check item headless; the check is set as a click sets it.)
        window.FindControl<MenuItem>("MenuZmodem8k")!.IsChecked = true;
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(TestApp.DataDir, "settings.json")))!;
        Assert.True((bool)saved["zmodem8k"]!);

        var one = Data(30000);
        var two = Data(3000);
        var rz = _board!.Run(_boardDir, "rz", "-b");
        AfterPicker(window, d => d.StartSend([Local("up1.bin", one), Local("up2.bin", two)]));
        var vm = await Finish(rz);
        Assert.Equal("ZMODEM 8K FILE TRANSFER", vm.ProtocolTitle);
        Assert.Equal(one, File.ReadAllBytes(Path.Combine(_boardDir, "up1.bin")));
        Assert.Equal(two, File.ReadAllBytes(Path.Combine(_boardDir, "up2.bin")));
        await HangUp();
    }

    [AvaloniaFact]
    public async Task XmodemAndYmodemUploads_ArriveIntactOnTheBoard()
    {
        var window = await Connect();
        // XMODEM pads its last block, so the XMODEM files fill whole 1K blocks.
        foreach (var (mode, program, size) in new[] { (1060, "rx", 4096), (36, "rx", 8192), (40, "rb", 5000) })
        {
            var data = Data(size);
            var local = Local($"up{mode}.bin", data);
            var board = program == "rx" ? _board!.Run(_boardDir, "rx", "-c", $"up{mode}.bin") : _board!.Run(_boardDir, "rb");
            AfterPicker(window, d => d.StartXmodemSend(local, mode));
            var vm = await Finish(board);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_boardDir, $"up{mode}.bin")));
            Assert.Equal($"{size / 1024.0:F1} KB of {size / 1024.0:F1} KB", vm.BytesText);
        }
        await HangUp();
    }

    [AvaloniaFact]
    public async Task XmodemYmodemAndYmodemGDownloads_ArriveIntactInTheDownloadFolder()
    {
        var window = await Connect();

        // XMODEM: saved where the save picker points (download.bin in the download folder), with overwrite.
        var x = Data(3072);
        var sx = _board!.Run(_boardDir, "sx", "-k", Path.GetFileName(OnBoard("x.bin", x)));
        AfterPicker(window, d => d.StartXmodemReceive(Path.Combine(_downloads, "download.bin"), 36 | 512));
        await Finish(sx);
        Assert.Equal(x, File.ReadAllBytes(Path.Combine(_downloads, "download.bin")));

        // YMODEM and YMODEM-G from the menu, under the sender's names.
        foreach (var (menu, name, size) in new[] { ("MenuRecvYmodem", "y.bin", 7001), ("MenuRecvYmodemG", "g.bin", 12345) })
        {
            var data = Data(size);
            Click(window, menu);
            await Finish(_board.Run(_boardDir, "sb", Path.GetFileName(OnBoard(name, data))));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_downloads, name)));
        }
        await HangUp();
    }

    [AvaloniaFact]
    public async Task CancelledUpload_EndsTheTransfer_AndTheTerminalCarriesOn()
    {
        var window = await Connect();
        var rx = _board!.Run(_boardDir, "rx", "-c", "big.bin");
        AfterPicker(window, d => d.StartXmodemSend(Local("big.bin", Data(256 * 1024)), 1060));
        var dialog = Dialogs().Single();
        var vm = (TransferViewModel)dialog.DataContext!;
        Assert.True(await TestApp.Until(() => Arrived(Path.Combine(_boardDir, "big.bin")), 20));

        vm.CancelTransferCommand.Execute(null);
        Assert.StartsWith("Cancelled", vm.StatusText);
        Assert.False(vm.IsTransferring);
        // As after a finished transfer: CLOSE in CANCEL's place, and the countdown runs.
        var close = dialog.FindControl<Button>("CloseButton")!;
        Assert.True(await TestApp.Until(() => close.IsVisible && !dialog.FindControl<Button>("CancelButton")!.IsVisible));
        Assert.True(await TestApp.Until(() => vm.StatusText.StartsWith("Cancelled (closing in")), vm.StatusText);
        close.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await TestApp.Until(() => !Dialogs().Any()));

        // The terminal shows the board again once the transfer has let go of the connection
        // (the engine reports it cancelled) and the board's rx is gone.
        Assert.True(await TestApp.Until(() => NativeBridge.syncterm_get_transfer_state() == 5));
        rx.Kill();
        rx.WaitForExit();
        _board.Send("\x1b[2J\x1b[HBack at the prompt");
        Assert.True(await TestApp.Until(() => SessionJobTests.Row(0) == "Back at the prompt"));
        await HangUp();
    }

    [AvaloniaFact]
    public async Task BoardHangingUpMidDownload_FailsTheTransfer_AndEndsTheCall()
    {
        var window = await Connect();
        var sb = _board!.Run(_boardDir, "sb", Path.GetFileName(OnBoard("big.bin", Data(1024 * 1024))));
        Click(window, "MenuRecvYmodem");
        var dialog = Dialogs().Single();
        var vm = (TransferViewModel)dialog.DataContext!;
        Assert.True(await TestApp.Until(() => Arrived(Path.Combine(_downloads, "big.bin")), 20));
        // What has been written of the file so far shows while it comes in.
        Assert.True(await TestApp.Until(() => vm.BytesText.EndsWith(" KB")), vm.BytesText);

        sb.Kill();
        _board.HangUp();
        Assert.True(await TestApp.Until(() => vm.StatusText.StartsWith("Connection lost during the transfer"), 10), vm.StatusText);
        await SessionJobTests.CloseBox(window, "Disconnected", "Disconnected from Local Board.");
        dialog.Close();
        Assert.True(await TestApp.Until(() => App.ConnectionManager.State == ConnectionState.Disconnected));
    }
}
