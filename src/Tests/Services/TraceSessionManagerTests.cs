using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Services;
using Xunit;

namespace TERMinator.Tests.Services;

/// <summary>
/// The trace doors through TraceSessionManager as MainWindow builds it: a layer host panel over a
/// terminal canvas, and a send callback. The runtime is the stand-in from stubs/trace-host, which
/// the Linux build copies to trace/gamesandbox beside the program (and so beside these tests).
/// </summary>
public class TraceSessionManagerTests
{
    // The module cache lives under the app data folder: the test run's own, once the program has
    // started, and not the home folder.
    static TraceSessionManagerTests() => TestApp.EnsureStarted();

    private sealed class Rig : IDisposable
    {
        public readonly Panel Host = new();
        public readonly TerminalCanvas Canvas = new();
        public readonly List<string> Sent = new();
        public readonly TraceSessionManager Trace;
        public readonly Window Window;

        public Rig(int cacheLimitMb = 64)
        {
            Trace = new TraceSessionManager(Host, () => Canvas,
                bytes => Sent.Add(Encoding.Latin1.GetString(bytes)), () => { },
                isEnabled: () => true, cacheLimitMb: () => cacheLimitMb, audioVolume: () => 0f,
                sessionName: () => "Test BBS", sessionKey: () => "127.0.0.1:23");
            Window = new Window { Width = 640, Height = 480, Content = new Panel { Children = { Canvas, Host } } };
            Window.Show();
        }

        /// <summary>Delivers a module the way a board does: Open, then Put and PutDone once the
        /// client says it needs it.</summary>
        public void Deliver(string id, byte[] module, string openArgs)
        {
            var sha = Convert.ToHexString(SHA256.HashData(module)).ToLowerInvariant();
            Trace.Handle($"Open;module={id};wasm={sha};size={module.Length};{openArgs}");
            Assert.Contains($"\x1b_TERMinator:TRACE;Need;module={id};wasm={sha}\x1b\\", Sent);
            Trace.Handle($"Put;module={id};offset=0;data={Convert.ToBase64String(module)}");
            Trace.Handle($"PutDone;module={id}");
        }

        /// <summary>Pumps the UI until the rendered window passes the test, or fails after 10 s.</summary>
        public void WaitFor(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out waiting for " + what);
                Thread.Sleep(10);
                Dispatcher.UIThread.RunJobs();
            }
        }

        /// <summary>The colour on screen of pixel (x, y) of the stand-in's 320x240 frame, which
        /// the layer fits 4:3 and centres.</summary>
        public Color Pixel(EngineHostLayer layer, double fx, double fy)
        {
            using var frame = Window.CaptureRenderedFrame()!;
            var size = layer.Bounds.Size;
            var scale = Math.Min(size.Width / 4, size.Height / 3);
            var origin = layer.TranslatePoint(new Point((size.Width - scale * 4) / 2,
                (size.Height - scale * 3) / 2), Window)!.Value;
            int x = (int)(origin.X + fx * scale * 4 / 320), y = (int)(origin.Y + fy * scale * 3 / 240);
            using var fb = frame.Lock();
            var p = Marshal.ReadInt32(fb.Address + y * fb.RowBytes + x * 4);
            byte c0 = (byte)p, c1 = (byte)(p >> 8), c2 = (byte)(p >> 16);
            return fb.Format == PixelFormat.Rgba8888 ? Color.FromRgb(c0, c1, c2) : Color.FromRgb(c2, c1, c0);
        }

        public void Dispose()
        {
            Trace.CloseAll();
            Window.Close();
        }
    }

    private static byte[] Module(string tag) => Encoding.ASCII.GetBytes("\0asm" + tag + Guid.NewGuid());

    /// <summary>The pids of this process's running children named gamesandbox.</summary>
    private static List<int> Runtimes() => Directory.GetDirectories("/proc")
        .Select(d => Path.GetFileName(d))
        .Where(n => n.All(char.IsAsciiDigit))
        .Select(n => (pid: int.Parse(n), stat: ReadStat(n)))
        .Where(p => p.stat is { } s && s.Contains("(gamesandbox)")
            && s[(s.LastIndexOf(')') + 2)..].Split(' ') is var f && f[0] != "Z"
            && f[1] == Environment.ProcessId.ToString())
        .Select(p => p.pid).ToList();

    private static string? ReadStat(string pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/stat"); }
        catch (IOException) { return null; }
    }

    [AvaloniaFact]
    public void DeliveredModuleRunsInItsLayer_TakesKeys_AndCloseAllEndsIt()
    {
        using var rig = new Rig();
        var before = Runtimes();
        rig.Deliver("game", Module("game"), "exclusive=1");

        Assert.Contains("\x1b_TERMinator:TRACE;Ready;module=game\x1b\\", rig.Sent);
        var layer = rig.Trace.LayerFor("game")!;
        Assert.NotNull(layer);
        Assert.Contains(layer, rig.Host.Children);
        Assert.True(rig.Trace.OwnsKeyboard);
        var started = Runtimes().Except(before).ToList();
        Assert.Single(started);

        // The stand-in's first frame is dark blue.
        rig.WaitFor(() => rig.Pixel(layer, 160, 100) == Color.FromRgb(0x20, 0x20, 0x80), "the first frame");

        rig.Trace.HandleKey(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent, Key = Key.A, PhysicalKey = PhysicalKey.A,
        }, true);
        // Scan code 30 colours the frame 198,170,86.
        rig.WaitFor(() => rig.Pixel(layer, 160, 100) == Color.FromRgb(198, 170, 86), "the key's frame");

        rig.Trace.CloseAll();
        Assert.Null(rig.Trace.LayerFor("game"));
        Assert.Empty(rig.Host.Children);
        Assert.DoesNotContain(started[0], Runtimes());
    }

    [AvaloniaFact]
    public void LayerThatTakesText_GetsTypedText_AndItsDataReachesTheBoard()
    {
        using var rig = new Rig();
        rig.Deliver("chat", Module("chat"), "rect=1,1,25,80");
        var layer = rig.Trace.LayerFor("chat")!;
        Assert.False(rig.Trace.OwnsKeyboard);
        Assert.False(rig.Trace.TakesText);

        // The stand-in echoes Data back and switches its text input on when told "text=1".
        rig.Trace.Handle("Data;module=chat;text=1");
        // It sends the text switch before the echo, so both are waited for.
        var echo = "\x1b_TERMinator:TRACE;Data;module=chat;b64="
            + Convert.ToBase64String(Encoding.ASCII.GetBytes("text=1")) + "\x1b\\";
        rig.WaitFor(() => rig.Trace.TakesText && rig.Sent.Contains(echo), "text input and the echo");
        Assert.True(rig.Trace.OwnsKeyboard);
        Assert.Contains(echo, rig.Sent);

        // Typed text goes to the focused control, which the layer has become; each character
        // lengthens the stand-in's bottom bar by 8 frame pixels.
        Assert.True(layer.IsFocused);
        rig.WaitFor(() => rig.Pixel(layer, 4, 236) == Color.FromRgb(0x20, 0x20, 0x80), "the first frame");
        rig.Window.KeyTextInput("x");
        rig.WaitFor(() => rig.Pixel(layer, 4, 236) == Colors.White, "the typed text's frame");
    }

    [AvaloniaFact]
    public void ModuleThatFailsItsHash_OrArrivesOutOfOrder_IsNeverStarted()
    {
        using var rig = new Rig();
        var module = Module("bad");
        var sha = Convert.ToHexString(SHA256.HashData(module)).ToLowerInvariant();

        rig.Trace.Handle($"Open;module=bad;wasm={sha};size={module.Length}");
        module[0] ^= 1;
        rig.Trace.Handle($"Put;module=bad;offset=0;data={Convert.ToBase64String(module)}");
        rig.Trace.Handle("PutDone;module=bad");
        Assert.Contains("\x1b_TERMinator:TRACE;Closed;module=bad;code=-1;error=bad-module\x1b\\", rig.Sent);

        // A chunk whose offset is not the bytes held so far drops the whole upload.
        rig.Trace.Handle($"Open;module=gap;wasm={sha};size={module.Length}");
        rig.Trace.Handle($"Put;module=gap;offset=1;data={Convert.ToBase64String(module)}");
        Assert.Contains("\x1b_TERMinator:TRACE;Closed;module=gap;code=-1;error=bad-upload\x1b\\", rig.Sent);

        Assert.Null(rig.Trace.LayerFor("bad"));
        Assert.Null(rig.Trace.LayerFor("gap"));
        Assert.Empty(rig.Host.Children);
        Assert.False(File.Exists(TraceModules.CachedModulePath(sha)));
    }

    [AvaloniaFact]
    public void UploadOverTheCacheLimit_EvictsOlderModules_ButNotTheNewOne()
    {
        TraceModules.ClearCache();
        Directory.CreateDirectory(TraceModules.CacheDir);
        var old = Path.Combine(TraceModules.CacheDir, new string('a', 64) + ".wasm");
        File.WriteAllBytes(old, new byte[900 * 1024]);
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1));

        using var rig = new Rig(cacheLimitMb: 1);
        var module = new byte[300 * 1024];
        Module("big").CopyTo(module, 0);
        rig.Deliver("big", module, "");

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(TraceModules.CachedModulePath(
            Convert.ToHexString(SHA256.HashData(module)).ToLowerInvariant())));
        Assert.NotNull(rig.Trace.LayerFor("big"));
    }

    [Fact]
    public void CacheLimit_SkipsFilesInUseAndImports_AndZeroMeansNoLimit()
    {
        TraceModules.ClearCache();
        Directory.CreateDirectory(TraceModules.CacheDir);
        string Cached(char name, int kb, int daysOld, string ext = ".wasm")
        {
            var path = Path.Combine(TraceModules.CacheDir, new string(name, 64) + ext);
            File.WriteAllBytes(path, new byte[kb * 1024]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }
        var oldest = Cached('a', 600, 3);
        var inUse = Cached('b', 600, 2);
        var newest = Cached('c', 600, 1, ".bin");
        // An import is neither counted nor evicted, however large and old.
        var imported = Cached('d', 3000, 9, ".bin");
        TraceModules.RecordImport(imported, "game data", "127.0.0.1:23", "Test BBS");

        TraceModules.EnforceCacheLimit(0);
        TraceModules.EnforceCacheLimit(-1);
        Assert.All(new[] { oldest, inUse, newest, imported }, p => Assert.True(File.Exists(p)));

        // 1800 KB over a 1 MB limit: the oldest goes, the one in use (named by another spelling
        // of its path) stays, so the newest goes too.
        var otherSpelling = Path.Combine(TraceModules.CacheDir, "..", "cache", Path.GetFileName(inUse));
        TraceModules.EnforceCacheLimit(1, otherSpelling);
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(inUse));
        Assert.False(File.Exists(newest));
        Assert.True(File.Exists(imported));
    }

    [Theory]
    [InlineData("https://example.org/door?x=1", true)]
    [InlineData("", false)]
    [InlineData("ftp://example.org/file", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("/relative/path", false)]
    [InlineData("http://user:secret@example.org/", false)]
    [InlineData("http://example.org/a b", false)]
    [InlineData("http://example.org/\u0007", false)]
    [InlineData("http://example.org/\u0085", false)]
    public void IsWebUrl_TakesOnlyPlainWebAddresses(string url, bool web) =>
        Assert.Equal(web, TraceSessionManager.IsWebUrl(url));

    [Fact]
    public void IsWebUrl_CountsItsLimitInUtf8Bytes()
    {
        var head = "https://example.org/";
        Assert.True(TraceSessionManager.IsWebUrl(head + new string('a', 2048 - head.Length)));
        Assert.False(TraceSessionManager.IsWebUrl(head + new string('a', 2049 - head.Length)));
        // Two-byte characters: 1030 characters in 2040 bytes pass, 1035 in 2050 bytes do not.
        Assert.True(TraceSessionManager.IsWebUrl(head + new string('é', 1010)));
        Assert.False(TraceSessionManager.IsWebUrl(head + new string('é', 1015)));
    }
}
