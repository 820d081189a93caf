/*
 * Runs the whole program against a local board. Each test starts the app and dials a LocalBoard,
 * sends OSC or APC sequences through it, then polls with TestApp.Until for the effect. Effects are
 * looked for in the audio bridge, the data folder, the visual tree, the clipboard, the bytes the
 * board received, or files written by small shell scripts. App settings, environment variables and
 * the engine are shared by the whole process. So tests undo what they set in finally blocks and
 * end each call through Ending. Helpers build PNG, WAV and MOD bytes and serve them over HTTP like
 * a board's media host.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.RainwireWm;
using TERMinator.Linux.Services;
using TERMinator.Linux.Views;
using TERMinator.Tests.Controls;
using Xunit;

namespace TERMinator.Tests.Jobs;

/// <summary>What the board's bytes make the program do (bell, TAP+ sound and pictures, PIC, UI overlay, desk and drops, TRACE, clipboard, notifications, linked windows).</summary>
public class BoardDrivenJobTests
{
    const string Esc = "\x1b";

    /// <summary>
    /// An operating system command: ESC ] and the body, ended by BEL.
    /// </summary>
    static string Osc(string body) => Esc + "]" + body + "\x07";
    /// <summary>
    /// An application program command: ESC _ and the body, ended by the two-byte string terminator
    /// ESC \.
    /// </summary>
    static string Apc(string body) => Esc + "_" + body + Esc + "\\";

    /// <summary>
    /// Latin-1 maps each byte to exactly one char, so string searches match the board's received
    /// bytes one for one.
    /// </summary>
    static string Got(LocalBoard board) => Encoding.Latin1.GetString(board.Received);

    /// <summary>
    /// The default screen clears and writes "Ready". Waiting for row 0 to read it means the call is
    /// up and drawn before the test sends anything.
    /// </summary>
    static async Task<(MainWindow, TerminalView, LocalBoard)> Call(string screen = "\x1b[2JReady\r\n")
    {
        var window = TestApp.Start();
        var board = new LocalBoard(screen);
        var terminal = await board.Dial(window, board.Entry());
        Assert.True(await TestApp.Until(() => SessionJobTests.Row(0) == "Ready"));
        return (window, terminal, board);
    }

    /// <summary>
    /// Ends the call at the end of a test: the board hangs up and the program has cleaned up
    /// after it (the engine is process-wide, so the next test's call must not meet this one's).
    /// </summary>
    static IAsyncDisposable Ending(LocalBoard board) => new HangUpAtEnd(board);

    sealed class HangUpAtEnd(LocalBoard board) : IAsyncDisposable
    {
        /// <summary>
        /// The order matters. Hang up first, wait until the connection manager reports
        /// Disconnected, then close every window but the main one. Only after that is the board
        /// disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            board.HangUp();
            await TestApp.Until(() => App.ConnectionManager.State == ConnectionState.Disconnected);
            foreach (var w in TestApp.Desktop.Windows.Where(w => w != TestApp.Desktop.MainWindow).ToList()) w.Close();
            board.Dispose();
        }
    }

    /// <summary>The latest samples the audio stand-in was given on a channel.</summary>
    static short[] Snapshot(int channel)
    {
        var buffer = new short[4096];
        // A negative n gives an empty array.
        int n = NativeBridge.audio_bridge_get_pcm_snapshot(channel, buffer, 2048);
        return buffer.Take(Math.Max(0, n)).ToArray();
    }

    static byte[] Png(int w, int h)
    {
        var bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        // Every pixel gets the same opaque colour. The width alone is what later picks this
        // picture out on screen.
        using (var fb = bmp.Lock())
            for (int i = 0; i < w * h; i++) Marshal.WriteInt32(fb.Address, i * 4, unchecked((int)0xFF20C040));
        var ms = new MemoryStream();
        // Avalonia's Bitmap.Save writes the pixels as PNG.
        bmp.Save(ms);
        return ms.ToArray();
    }

    static byte[] Wav(double seconds)
    {
        // 3 seconds at 8000 Hz gives 24000 frames, or 48000 data bytes.
        int rate = 8000, frames = (int)(rate * seconds);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is 36 plus the data bytes, which is everything after the first 8 bytes of
        // the 44-byte header.
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVEfmt "u8); w.Write(16);
        // Format 1 is PCM, with one channel. For 16-bit mono, the byte rate is rate * 2 and the
        // block align is 2.
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2);
        // A sine stepping 0.3 radians per sample at amplitude 8000, so the samples are not all
        // zero.
        for (int i = 0; i < frames; i++) w.Write((short)(Math.Sin(i * 0.3) * 8000));
        return ms.ToArray();
    }

    /// <summary>A four-channel ProTracker module: one looped square-wave sample held at C-2.</summary>
    static byte[] Mod()
    {
        // Layout: a 20-byte title, then 31 sample headers of 30 bytes (ending at 950). Then the
        // length and restart bytes and a 128-entry order table (ending at 1080), then "M.K."
        // (ending at 1084). Then one 1024-byte pattern of 64 rows x 4 channels x 4 bytes (ending
        // at 2108), and finally 2000 sample bytes.
        var m = new byte[20 + 31 * 30 + 2 + 128 + 4 + 1024 + 2000];
        m[20 + 22] = 1000 >> 8; m[20 + 23] = 1000 & 0xFF;           // sample 1: 1000 words
        m[20 + 25] = 64; m[20 + 28] = 1000 >> 8; m[20 + 29] = 1000 & 0xFF;   // volume 64, looped whole
        m[950] = 1; m[951] = 127;                                   // one order: pattern 0
        "M.K."u8.CopyTo(m.AsSpan(1080));
        // The sample number is split over the high nibbles of bytes 0 and 2, here 0 and 1. The
        // period is the low nibble of byte 0 followed by byte 1: 0x1AC, which is 428.
        m[1084] = 0x01; m[1085] = 0xAC; m[1086] = 0x10;             // row 0: sample 1, period 428
        // 20 bytes of 0x60 (+96) alternate with 20 bytes of 0xA0 (−96 as signed), giving a square
        // wave with a 40-byte period.
        for (int i = 0; i < 2000; i++) m[2108 + i] = (byte)(i / 20 % 2 == 0 ? 0x60 : 0xA0);
        return m;
    }

    /// <summary>A web server on 127.0.0.1 serving files by name, as a board's media host.</summary>
    static string Serve(Dictionary<string, byte[]> files)
    {
        // Binding port 0 lets the system pick a free port. It is stopped again so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Each request is answered by file name with the leading '/' removed, or with 404 if there
        // is no such file.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                if (files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out var data))
                    await ctx.Response.OutputStream.WriteAsync(data);
                else
                    ctx.Response.StatusCode = 404;
                // Closing sends the response. A found file's bytes go out with the default status.
                ctx.Response.Close();
            }
        });
        // The trailing slash lets tests append a file name directly.
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// Only visible Images holding a bitmap of the given width count. Tests use widths 37 and 41 to
    /// tell their own pictures from other images.
    /// </summary>
    static IEnumerable<Image> ShownImages(Visual root, int pixelWidth) =>
        root.GetVisualDescendants().OfType<Image>().Where(i => i.IsEffectivelyVisible
            && i.Source is Bitmap b && b.PixelSize.Width == pixelWidth);

    static string Script(string body)
    {
        // A fresh temporary folder per script keeps scripts apart, and lets one test rename its
        // file to a command name inside it.
        var path = Path.Combine(Directory.CreateTempSubdirectory("terminator-bin-").FullName, "run");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Owner read, write and execute let the script run directly through its shebang line.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [AvaloniaFact]
    public async Task Bell_FromTheBoard_PlaysATone_OnlyWhileTheSettingIsOn()
    {
        var (_, _, board) = await Call();
        await using var _b = Ending(board);
        // Channel 4 carries the bell. Waiting for it to be idle first keeps an earlier sound from
        // counting.
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) == 0));

        App.SettingsService.Settings.PlayBellSound = false;
        board.Send("\x07");
        // The short wait must time out, because with the setting off the bell makes no sound.
        Assert.False(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) != 0, 1));

        App.SettingsService.Settings.PlayBellSound = true;
        App.BossKeyActive = true;                       // the boss screen is up
        // The finally block restores the flag, so a failed assertion does not leave the boss
        // screen up for later tests.
        try
        {
            board.Send("\x07");
            Assert.False(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) != 0, 1));
        }
        finally { App.BossKeyActive = false; }
        board.Send("\x07");
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) != 0));
        // Non-zero samples on the channel show a tone really reached it.
        Assert.Contains(Snapshot(4), s => s != 0);
    }

    [AvaloniaFact]
    public async Task BellTestSound_InPreferences_PlaysWithoutACall()
    {
        var window = TestApp.Start();
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) == 0));
        // Raises Click as the menu would, opening Preferences without any call.
        window.FindControl<MenuItem>("MenuSettings")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Button? test = null;
        // Polls until the "TEST SOUND" button of Preferences is in the logical tree.
        Assert.True(await TestApp.Until(() => (test = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window)
            .OfType<Button>().FirstOrDefault(b => b.Content as string == "TEST SOUND")) != null));

        // Runs the button's command directly, as a click would.
        test!.Command!.Execute(test.CommandParameter);

        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) != 0));
    }

    [AvaloniaFact]
    public async Task Osc800_CachesTheBoardsSong_ThenPlaysAndStopsIt()
    {
        var song = Wav(3);
        // One server serves both files; each cache command fetches host + name.
        var host = Serve(new() { ["song.wav"] = song, ["tune.mod"] = Mod() });
        var (_, _, board) = await Call();
        await using var _b = Ending(board);

        // After "cache" come the URL to fetch and the name to store it under.
        board.Send(Osc($"800;cache;{host}song.wav;song.wav"));
        // The file is stored in the data folder's soundtracks folder, named by the last field.
        var cached = Path.Combine(TestApp.DataDir, "soundtracks", "song.wav");
        Assert.True(await TestApp.Until(() => File.Exists(cached)));
        Assert.Equal(song, File.ReadAllBytes(cached));

        // The test expects channel 1 to play the cached song.
        board.Send(Osc("800;play;song.wav;0;1"));
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(1) != 0));

        // This stop names channel 1. The later stop names no channel, and the test expects it to
        // end the module and channel 0.
        board.Send(Osc("800;stop;1"));
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(1) == 0));

        // A tracker module plays through the engine's player into channel 0.
        board.Send(Osc($"800;cache;{host}tune.mod;tune.mod") + Osc("800;play;tune.mod;0;0"));
        // The module is cached and played in one send. Channel 0 must have non-zero samples as
        // well as the player reporting that it plays.
        Assert.True(await TestApp.Until(() => NativeBridge.syncterm_mod_is_playing() != 0
            && Snapshot(0).Any(s => s != 0)));
        board.Send(Osc("800;stop"));
        Assert.True(await TestApp.Until(() => NativeBridge.syncterm_mod_is_playing() == 0
            && NativeBridge.audio_bridge_is_playing(0) == 0));
    }

    [AvaloniaFact]
    public async Task Osc800_ShowsTheBoardsPicture_AndAnswersTapquery()
    {
        // 37 pixels wide, so ShownImages can find it.
        var host = Serve(new() { ["pic.png"] = Png(37, 21) });
        var (_, terminal, board) = await Call();
        await using var _b = Ending(board);

        // The picture is cached and shown in one send; imgshow refers to it by its cached name.
        board.Send(Osc($"800;cache;{host}pic.png;pic.png") + Osc("800;imgshow;pic.png;1"));
        Assert.True(await TestApp.Until(() => ShownImages(terminal, 37).Any()));

        board.Send(Osc("800;imghide;1"));
        Assert.True(await TestApp.Until(() => !ShownImages(terminal, 37).Any()));

        // With TAP+ Multimedia off the board's query goes unanswered; on, it is answered.
        App.SettingsService.Settings.SoundtrackEnabled = false;
        // The short wait below must time out, because with SoundtrackEnabled off no reply appears.
        board.Send(Osc("800;tapquery"));
        Assert.False(await TestApp.Until(() => Got(board).Contains("tapreply"), 1));
        App.SettingsService.Settings.SoundtrackEnabled = true;
        board.Send(Osc("800;tapquery"));
        // The reply ends with ESC \, not the BEL that Osc uses.
        Assert.True(await TestApp.Until(() => Got(board).Contains(Esc + "]800;tapreply" + Esc + "\\")));
    }

    [AvaloniaFact]
    public async Task Osc9_9_ShowsThePictureOverItsCells_AndHidesIt()
    {
        var (_, terminal, board) = await Call();
        await using var _b = Ending(board);
        // The picture goes straight into the cache folder named after the board, "Local Board",
        // and is given to the program by path.
        var dir = Directory.CreateDirectory(Path.Combine(TestApp.DataDir, "cache", "Local Board")).FullName;
        var pic = Path.Combine(dir, "logo.png");
        File.WriteAllBytes(pic, Png(41, 17));

        // id names the picture for the later Hide. The rect fields are rows 2 to 6 and columns 3
        // to 20, counted from 1.
        board.Send(Osc($"9;9;Show;id=2;rect=2,3,6,20;path={pic}"));
        Assert.True(await TestApp.Until(() => ShownImages(terminal, 41).Any(i => i.Bounds.Width > 0)));

        // Fitted into rows 2–6, columns 3–20, touching two of its sides.
        var canvas = terminal.TerminalCanvas;
        var screen = canvas.GetBbsScreenRect();
        // Cell size is the screen rectangle divided by the columns and rows.
        double cw = screen.Width / canvas.Columns, ch = screen.Height / canvas.Rows;
        // Counted from zero, column 3 starts at 2 * cw and row 2 at ch. Columns 3–20 span 18 cells
        // and rows 2–6 span 5.
        var cells = new Rect(screen.X + 2 * cw, screen.Y + ch, 18 * cw, 5 * ch);
        var image = ShownImages(terminal, 41).Single();
        // The image bounds are mapped into canvas coordinates so they can be compared with the
        // cell rectangle.
        var shown = new Rect(image.Bounds.Size).TransformToAABB(image.TransformToVisual(canvas)!.Value);
        Assert.True(cells.Inflate(0.5).Contains(shown), $"{shown} outside {cells}");
        // Because the picture is fitted, it may be narrower or shorter than the cells. It must
        // still meet them in width or in height, within half a pixel.
        Assert.True(Math.Abs(shown.Width - cells.Width) < 0.5 || Math.Abs(shown.Height - cells.Height) < 0.5, $"{shown} in {cells}");

        board.Send(Osc("9;9;Hide;id=2"));
        Assert.True(await TestApp.Until(() => !ShownImages(terminal, 41).Any()));
    }

    /// <summary>Rainwire:UI messages (built as in RainwireMenuTests), each in its OSC 9;8.</summary>
    static string Ui(params string[] messages) => string.Concat(messages.Select(m => Osc("9;8;" + m)));

    static int LabelPixels(Window w)
    {
        // Runs pending UI work so the captured frame shows the latest state.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        using var fb = w.CaptureRenderedFrame()!.Lock();
        int n = 0;
        for (int y = 0; y < fb.Size.Height; y++)
            for (int x = 0; x < fb.Size.Width; x++)
            {
                // Reads each 32-bit pixel at its row offset, since RowBytes can be larger than
                // width * 4.
                int p = Marshal.ReadInt32(fb.Address, y * fb.RowBytes + x * 4);
                // Counts pixels whose byte at shift 16 and lowest byte are both above 200 and
                // whose byte at shift 8 is below 40. More than 20 of them is taken as the menu's
                // labels being drawn.
                if ((byte)(p >> 16) > 200 && (byte)(p >> 8) < 40 && (byte)p > 200) n++;
            }
        return n;
    }

    [AvaloniaFact]
    public async Task Osc9_8_Menu_ShowsOverTheTerminal_AndTheUsersPickGoesToTheBoard()
    {
        var (window, _, board) = await Call();
        await using var _b = Ending(board);
        // Exactly one menu overlay is in the main window.
        var menu = window.GetVisualDescendants().OfType<RainwireMenu>().Single();

        // Uses RainwireMenuTests' helpers to send two items and no fade, then Show.
        board.Send(Ui(RainwireMenuTests.Menu(2), RainwireMenuTests.Items(('a', "Alpha"), ('b', "Bravo")), RainwireMenuTests.NoFade, "Show"));
        Assert.True(await TestApp.Until(() => menu.IsUp));
        Assert.True(await TestApp.Until(() => LabelPixels(window) > 20));

        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        // Down moves from the first item to the second, so the pick sent back is i=1.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.True(await TestApp.Until(() => Got(board).Contains(Apc("Rainwire:UI;Pick;i=1"))));

        // The board's UI channel also writes the clipboard and plays its short sounds.
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) == 0));
        // The bell channel was idle by the wait above, so the playing check below sees only the
        // Sound message's sound.
        board.Send(Osc("9;8;Clipboard;b64=" + Convert.ToBase64String("from the menu"u8.ToArray())) + Osc("9;8;Sound;name=ping"));
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) != 0));
        // Polls until the clipboard read has completed with the text, without blocking on the
        // task.
        Assert.True(await TestApp.Until(() => window.Clipboard!.GetTextAsync() is { IsCompleted: true } t && t.Result == "from the menu"));

        // With the menu up, a click on the window's menu bar still opens its menu.
        Assert.True(menu.IsUp);
        var file = window.FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>().First();
        var at = file.TranslatePoint(new Point(file.Bounds.Width / 2, file.Bounds.Height / 2), window)!.Value;
        // Presses and releases at the centre of the first menu bar item.
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Assert.True(await TestApp.Until(() => file.IsSubMenuOpen));
        // Closes the submenu so no popup is left open.
        file.Close();
    }

    [AvaloniaFact]
    public async Task Osc9_8_Form_TakesTheUsersTypedText_AndSendsIt()
    {
        var (window, _, board) = await Call();
        await using var _b = Ending(board);
        var menu = window.GetVisualDescendants().OfType<RainwireMenu>().Single();
        // One field named "Name"; the form takes the keyboard.
        board.Send(Ui(RainwireMenuTests.Form(("Name", 0, ""))));
        Assert.True(await TestApp.Until(() => menu.IsUp));

        window.KeyTextInput("Ada");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        string? reply = null;
        // Splits on the opening of each UI message, skips what comes before the first one, and
        // keeps the first reply that starts with FormDone.
        Assert.True(await TestApp.Until(() => (reply = Got(board).Split(Esc + "_Rainwire:UI;").Skip(1)
            .FirstOrDefault(r => r.StartsWith("FormDone;b64="))) != null));
        // The base64 runs from just after "FormDone;b64=" up to the ESC of the closing string
        // terminator.
        var b = Convert.FromBase64String(reply!["FormDone;b64=".Length..reply!.IndexOf('\x1b')]);
        // In the decoded reply, the text's length is a little-endian 16-bit value at bytes 8 and
        // 9, and the text starts at byte 10.
        Assert.Equal("Ada", Encoding.UTF8.GetString(b, 10, b[8] | b[9] << 8));
        // Outside the FormDone reply the typed text never reached the board, so the keys went to
        // the form and not to the session.
        Assert.DoesNotContain("Ada", Got(board).Replace(reply, ""));
    }

    [AvaloniaFact]
    public async Task RainwireWm_OpensTheBoardsWindowWithItsText_AndADroppedFileIsOfferedAndUploaded()
    {
        var (window, terminal, board) = await Call();
        await using var _b = Ending(board);
        Assert.True(await TestApp.Until(() => terminal.TerminalCanvas.IsFocused));   // the connect log has made way

        // Hello asks for desk mode. Open makes window 1 at cell x 2, y 1, 30 wide and 8 high. Data
        // gives that window's text as base64.
        board.Send(Apc("Rainwire:WM;Hello;v=1;mode=desk")
            + Apc("Rainwire:WM;Open;id=1;x=2;y=1;w=30;h=8;title=Chat")
            + Apc("Rainwire:WM;Data;id=1;b64=" + Convert.ToBase64String("Hi from the board"u8.ToArray())));
        RainwireWindowFrame? frame = null;
        // Finds the frame by Id, then waits for row 0 of its terminal to hold the text and for the
        // frame to be visible with a width.
        Assert.True(await TestApp.Until(() => (frame = window.GetVisualDescendants().OfType<RainwireWindowFrame>()
            .FirstOrDefault(f => f.Id == 1)) != null && frame.Surface.Window.Terminal.RowText(0) == "Hi from the board"
            && frame.IsEffectivelyVisible && frame.Bounds.Width > 0));

        // Typing goes to the board's window as its input (values %-escape '=').
        window.KeyTextInput("x");
        // "x" is "eA==" in base64, and each '=' goes out as %3d.
        Assert.True(await TestApp.Until(() => Got(board).Contains(Apc("Rainwire:WM;Input;id=1;b64=eA%3d%3d"))));

        // Preferences during the call covers the board's windows; back from it they show again.
        TestApp.Click(window, "MenuSettings");
        // Checked with no wait, so the windows are covered as soon as Preferences opens.
        Assert.False(frame.IsEffectivelyVisible);
        HomeAndPhonebookJobTests.Press(HomeAndPhonebookJobTests.ButtonIn(window, "CANCEL"));
        Assert.True(frame.IsEffectivelyVisible);

        // A window the board opens while Preferences is shown, and the taskbar after its SAVE,
        // come back on the board's screen, in its cells.
        TestApp.Click(window, "MenuSettings");
        board.Send(Apc("Rainwire:WM;Open;id=2;x=40;y=1;w=30;h=8;title=News"));
        RainwireWindowFrame? second = null;
        Assert.True(await TestApp.Until(() => (second = window.GetVisualDescendants().OfType<RainwireWindowFrame>()
            .FirstOrDefault(f => f.Id == 2)) != null));
        // SAVE rather than CANCEL this time. Window 2, opened while Preferences was up, must still
        // come back.
        HomeAndPhonebookJobTests.Press(HomeAndPhonebookJobTests.ButtonIn(window, "SAVE"));
        Assert.True(await TestApp.Until(() => second.IsEffectivelyVisible && second.Bounds.Width > 0));
        // A visual's bounds mapped to window coordinates.
        Rect InWindow(Visual v) => new Rect(v.Bounds.Size).TransformToAABB(v.TransformToVisual(window)!.Value);
        var canvas = terminal.TerminalCanvas;
        // The board's screen rectangle in window coordinates, against which the taskbar is placed
        // within one pixel.
        var screen = canvas.GetBbsScreenRect().TransformToAABB(canvas.TransformToVisual(window)!.Value);
        // The taskbar is the first WmCellView among the children of the desk layer holding the
        // frames.
        var bar = InWindow(((RainwireDeskLayer)frame.Parent!).Children.OfType<WmCellView>().First());   // the taskbar
        Assert.True(Math.Abs(bar.X - screen.X) < 1 && Math.Abs(bar.Bottom - screen.Bottom) < 1, $"taskbar {bar} on {screen}");
        // Both windows are 30x8 cells, so their frames must match in size within a pixel.
        Assert.True(Math.Abs(InWindow(second).Width - InWindow(frame).Width) < 1
            && Math.Abs(InWindow(second).Height - InWindow(frame).Height) < 1, $"{InWindow(second)} beside {InWindow(frame)}");

        // The drop as the X11 drop target hands it over (the program's private drop handler:
        // a headless test has no XDND source).
        var file = Path.Combine(Directory.CreateTempSubdirectory("terminator-drop-").FullName, "upload.txt");
        File.WriteAllText(file, "hello");
        // The program's drop handler, read from a private field by reflection.
        var drops = (RainwireFileDrops)typeof(MainWindow).GetField("_fileDrops", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        var at = frame.TranslatePoint(new Point(frame.Bounds.Width / 2, frame.Bounds.Height / 2), window)!.Value;
        // Polled, as a moving drag would ask again, until the frame at that point accepts files.
        Assert.True(await TestApp.Until(() => drops.CanTake(window, at)));     // as the drag moves over it
        Assert.True(drops.Drop(window, at, [file]));
        Assert.True(await TestApp.Until(() => Got(board).Contains(Esc + "_Rainwire:WM;FileOffer;")));
        // Cut from the offer's ESC to the next ESC. Starting the search at 1 skips the offer's own
        // leading ESC.
        var offer = Got(board)[Got(board).IndexOf(Esc + "_Rainwire:WM;FileOffer;", StringComparison.Ordinal)..];
        offer = offer[..offer.IndexOf('\x1b', 1)];
        // A ";" is appended so that n=1 also matches at the end of the message.
        Assert.Contains(";n=1;", offer + ";");
        Assert.Contains("name=upload.txt", offer);
        // "hello" is 5 bytes.
        Assert.Contains("size=5", offer);

        // The board takes it and runs rz: the file goes up by ZMODEM into the board's folder.
        board.Send(Apc("Rainwire:WM;FileGo;n=1"));
        var inbox = Directory.CreateTempSubdirectory("terminator-inbox-").FullName;
        // rz receives the upload, and the test expects the file in inbox. The handle is disposed
        // at the end of the test.
        using var rz = board.Run(inbox, "rz", "-y");
        var uploaded = Path.Combine(inbox, "upload.txt");
        // The longer wait allows for the ZMODEM transfer.
        Assert.True(await TestApp.Until(() => File.Exists(uploaded) && File.ReadAllText(uploaded) == "hello", 30));
    }

    [AvaloniaFact]
    public async Task TraceOpen_IsRefusedWhileOff_ThenTheBoardsModuleIsCachedAndRunByTheRuntime()
    {
        // The 8-byte WebAssembly header: the magic "\0asm" and version 1.
        var module = "\0asm\x01\0\0\0"u8.ToArray();
        // Lower-case hex SHA-256. The Need message and the cache file name both carry it in this
        // form.
        var sha = Convert.ToHexString(SHA256.HashData(module)).ToLowerInvariant();
        var hostLog = Path.Combine(Directory.CreateTempSubdirectory("terminator-trace-").FullName, "args");
        // The runtime is launched as this script, which writes each argument on its own line in
        // hostLog.
        Environment.SetEnvironmentVariable("TERMINATOR_TRACE_HOST", Script($"printf '%s\\n' \"$@\" > '{hostLog}'"));
        try
        {
            var (_, _, board) = await Call();
            await using var _b = Ending(board);
            var open = Apc($"Trace;Open;module=chess;wasm={sha};size={module.Length}");

            board.Send(open);
            // With TRACE off, the Open is answered with Closed, code -1 and error=disabled.
            Assert.True(await TestApp.Until(() => Got(board).Contains(Apc("TERMinator:TRACE;Closed;module=chess;code=-1;error=disabled"))));

            // Preferences ▸ TRACE Graphics on.
            App.SettingsService.Settings.TraceEnabled = true;
            // The setting is both set and saved before the next Open.
            App.SettingsService.Save();
            board.Send(open);
            // The module is not cached yet, so the program asks for it by hash.
            Assert.True(await TestApp.Until(() => Got(board).Contains(Apc($"TERMinator:TRACE;Need;module=chess;wasm={sha}"))));

            // One Put at offset 0 carries the whole module, and PutDone ends the upload.
            board.Send(Apc($"Trace;Put;module=chess;offset=0;data={Convert.ToBase64String(module)}") + Apc("Trace;PutDone;module=chess"));
            var cached = Path.Combine(TestApp.DataDir, "trace", "cache", sha + ".wasm");
            // The module is cached under its hash in the data folder's trace/cache.
            Assert.True(await TestApp.Until(() => File.Exists(cached)));
            Assert.Equal(module, File.ReadAllBytes(cached));

            // The upload replays the Open: the runtime starts on the cached module, the door is
            // Ready, and its end is told to the board.
            Assert.True(await TestApp.Until(() => Got(board).Contains(Apc("TERMinator:TRACE;Ready;module=chess"))));
            // After Ready, code 0 follows, since the script exits successfully once it has written
            // its arguments.
            Assert.True(await TestApp.Until(() => Got(board).Contains(Apc("TERMinator:TRACE;Closed;module=chess;code=0"))));
            var args = File.ReadAllLines(hostLog);
            // The argument after -module is the cached file's path.
            Assert.Equal(cached, args[Array.IndexOf(args, "-module") + 1]);
        }
        finally { Environment.SetEnvironmentVariable("TERMINATOR_TRACE_HOST", null); }
    }

    [AvaloniaFact]
    public async Task Osc52_PutsTheBoardsTextOnTheClipboard()
    {
        var (window, _, board) = await Call();
        await using var _b = Ending(board);

        // "c" selects the clipboard, and the base64 text follows it.
        board.Send(Osc("52;c;" + Convert.ToBase64String("Copied from the board"u8.ToArray())));
        Assert.True(await TestApp.Until(() => window.Clipboard!.GetTextAsync() is { IsCompleted: true } t && t.Result == "Copied from the board"));
    }

    [AvaloniaFact]
    public async Task BoardNotification_CallsNotifySend_WithTheBoardNameForAnUntitledNote()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory("terminator-notify-").FullName, "args");
        // The script writes its arguments to the log, then prints 7 and "default" as its output.
        var script = Script($"printf '%s\\n' \"$@\" > '{log}'\necho 7\necho default");
        // Renamed to notify-send in its own folder, which goes first on PATH so the program finds
        // this script.
        File.Move(script, Path.Combine(Path.GetDirectoryName(script)!, "notify-send"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(script) + ":" + path);
        try
        {
            // Notifications are turned on and saved before dialling.
            App.SettingsService.Settings.BoardNotifications = true;
            App.SettingsService.Save();
            var (window, _, board) = await Call();
            await using var _b = Ending(board);
            // Minimized, so the note is expected to be shown.
            window.WindowState = WindowState.Minimized;     // the user is elsewhere

            // OSC 9 with plain text is a note without a title, so the board's name is used as the
            // title.
            board.Send(Osc("9;The sysop is paging you"));
            Assert.True(await TestApp.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("paging")));
            var args = File.ReadAllLines(log);
            // The first two arguments name the app.
            Assert.Equal(["-a", "TERMinator"], args[..2]);
            // After "--" come the title and then the body. The script's printed output then counts
            // as the user's click, and the window must leave the minimized state.
            Assert.Equal(["--", "Local Board", "The sysop is paging you"], args[^3..]);

            // The user clicks the notification: the session window comes back.
            Assert.True(await TestApp.Until(() => window.WindowState != WindowState.Minimized));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public async Task LinkRequest_AfterAKeyPress_StartsALinkedSessionBelow_ThatTheBoardCanRaise()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory("terminator-link-").FullName, "args");
        // The launcher becomes this script. It writes its process id ($$) and then its arguments
        // one per line, and exec keeps that id alive as sleep for 10 seconds.
        Environment.SetEnvironmentVariable("APPIMAGE", Script($"printf '%s\\n' $$ \"$@\" > '{log}'\nexec sleep 10"));
        try
        {
            var (window, terminal, board) = await Call();
            await using var _b = Ending(board);
            var request = Osc("1400;open;kind=chat;token=tok-12345678;title=Chat;place=below");

            // No gesture: the board alone cannot open a window.
            board.Send(request);
            // The condition is always false, so this only waits out the short timeout before the
            // check.
            await TestApp.Until(() => false, 1);
            Assert.False(File.Exists(log));

            Assert.True(await TestApp.Until(() => terminal.TerminalCanvas.IsFocused));
            // A key press in the session counts as the user's gesture, after which the same
            // request is carried out.
            window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
            board.Send(request);
            Assert.True(await TestApp.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("--parent")));
            var args = File.ReadAllLines(log);
            var session = JsonSerializer.Deserialize<SavedConnection>(
                Convert.FromBase64String(args[Array.IndexOf(args, "--session") + 1]))!;
            Assert.True(session.Linked);
            Assert.Equal("tok-12345678", session.LinkToken);
            // The board's name and the request's title, joined by " — ".
            Assert.Equal("Local Board — Chat", session.Name);
            Assert.Equal(("127.0.0.1", board.Port), (session.Host, session.Port));
            // Placed right below this window, at its size.
            var (x, y, w, h) = (window.Position.X, window.Position.Y, (int)window.Bounds.Width, (int)window.Bounds.Height);
            // A window at (100, 50) sized 800x600 gives "100,650,900,1250", the same size directly
            // below it.
            Assert.Equal($"{x},{y + h},{x + w},{y + 2 * h}", args[Array.IndexOf(args, "--cascade") + 1]);

            // The board raises the window of that kind: the signal goes to that one process.
            var raise = Path.Combine(Path.GetTempPath(), "TERMinator-Raise-" + args[0]);
            board.Send(Osc("1400;raise;kind=chat"));
            Assert.True(await TestApp.Until(() => File.Exists(raise)));
            // Deleted so a later test does not meet it.
            File.Delete(raise);
        }
        finally { Environment.SetEnvironmentVariable("APPIMAGE", null); }
    }

    [AvaloniaFact]
    public async Task BoardTitle_JoinsTheTitleOfALinkedWindow()
    {
        // This program as a linked window starts it: App reads it from "--session" at start-up,
        // which a test's program has already passed, so it is set through its private setter.
        var session = typeof(App).GetProperty(nameof(App.SessionConnection))!;
        // Reset to null in finally, so later tests see no linked session.
        try
        {
            var (window, _, board) = await Call();
            await using var _b = Ending(board);
            // Marks this window as the linked chat window of "Local Board".
            session.SetValue(null, new SavedConnection { Name = "Local Board — Chat", Host = "127.0.0.1",
                Port = board.Port, Linked = true, LinkToken = "tok-12345678", LinkBoard = "Local Board" });

            board.Send(Osc("2;Chat Room"));
            // The board's name, then the OSC 2 title "Chat Room" in place of the linked name's
            // "Chat", then the program's name.
            Assert.True(await TestApp.Until(() => window.Title == "Local Board — Chat Room - TERMinator"));
        }
        finally { session.SetValue(null, null); }
    }
}
