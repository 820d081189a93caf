/*
 * Exercises the running program headlessly through its look and settings features, checking each
 * result both on screen and in the settings.json that TestApp.SavedSettings reads back from the
 * test's data folder. Small helpers stand in for user input: Click and Press raise a menu item's
 * or button's click, ButtonIn finds a button by its caption, and OpenPreferences moves Home to the
 * Preferences view. DialInItsOwnWindow points $APPIMAGE at a generated launcher script so the
 * lobby starts a real child process, and SavedSessionBounds reads back what that child saves.
 * Pixels turns a captured frame into colour triples for the phosphor checks. Tests that set
 * $APPIMAGE clear it in a finally block, and tests that dial hang up and close the "Disconnected"
 * box themselves so nothing is left open for the next test.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Jobs;

/// <summary>A window per board, phosphor, CRT window, screensaver, boss key, key clicks, Preferences, TAP+ and TRACE caches.</summary>
public class LookAndSettingsJobTests
{
    /// <summary>
    /// Raising ClickEvent runs the item's Click handlers; a command bound to the item is not
    /// invoked this way, which is why Press handles buttons separately.
    /// </summary>
    private static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>Presses a button as a click does: its command, or its click handler.</summary>
    private static void Press(Button button)
    {
        // A button bound to a command is driven through that command with its parameter; only a
        // button without one gets a raised ClickEvent.
        if (button.Command is { } command) command.Execute(button.CommandParameter);
        else button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Matches only buttons whose Content is a plain string equal to the text, and First throws
    /// when none is found, so a renamed caption fails the test at this point.
    /// </summary>
    private static Button ButtonIn(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

    /// <summary>
    /// Preferences replaces the content of ContentArea, so the assertion that follows both returns
    /// the view and fails the test if the menu led anywhere else.
    /// </summary>
    private static SettingsView OpenPreferences(MainWindow window)
    {
        Click(window.FindControl<MenuItem>("MenuSettings")!);
        var view = Assert.IsType<SettingsView>(window.FindControl<ContentControl>("ContentArea")!.Content);
        // Runs the UI jobs already queued, so work posted while the view was shown has run before
        // the caller reads the form's controls.
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>
    /// With Separate Window per BBS on, dials the board from the phonebook. The lobby starts its
    /// child through $APPIMAGE when that names a file: here the built program under a virtual X
    /// server, with the arguments the lobby gives it. Returns the entry and those arguments.
    /// </summary>
    private static async Task<(SavedConnection Entry, string[] Args)> DialInItsOwnWindow(MainWindow window, LocalBoard board)
    {
        // The built program sits next to the test assembly; the script generated below runs it as
        // the child.
        var program = Path.Combine(AppContext.BaseDirectory, "TERMinator");
        var launcher = Path.Combine(TestApp.DataDir, "TERMinator.AppImage");
        var argsFile = launcher + ".args";
        // The script first writes each argument it receives on a line of its own to the .args
        // file, then replaces itself with the program under a virtual X server with a 1920x1200
        // screen, killed after 60 s, its output discarded.
        File.WriteAllText(launcher,
            $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{argsFile}'\nexec timeout 60 xvfb-run -a -s '-screen 0 1920x1200x24' '{program}' \"$@\" >/dev/null 2>&1\n");
        // Owner read, write and execute only; without the execute bit the lobby could not start
        // the script as a program.
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The lobby finds its launcher through this variable; callers clear it again in their
        // finally blocks so later tests do not start children.
        Environment.SetEnvironmentVariable("APPIMAGE", launcher);

        // Options ▸ Separate Window per BBS.
        window.FindControl<MenuItem>("MenuMultiWindow")!.IsChecked = true;
        // Checking the menu item saves at once; this reads the value back from the file, not from
        // memory.
        Assert.True(TestApp.SavedSettings()["multiWindow"]!.GetValue<bool>());

        var entry = board.Entry();
        App.PhonebookService.Add(entry);
        Click(window.FindControl<MenuItem>("MenuPhonebook")!);
        var content = window.FindControl<ContentControl>("ContentArea")!;
        // The phonebook view's DataContext is its view model, which the test drives directly
        // instead of clicking a row.
        var phonebook = (PhonebookViewModel)((Control)content.Content!).DataContext!;
        phonebook.SelectedConnection = phonebook.Connections.Single(c => c.Id == entry.Id);
        phonebook.ConnectToSelectedCommand.Execute(null);

        // The lobby itself does not dial.
        Assert.IsNotType<TerminalView>(content.Content);
        // The lobby stays idle: neither its content nor its connection manager changes when the
        // call is handed off.
        Assert.Equal(ConnectionState.Disconnected, App.ConnectionManager.State);
        // The script writes the file before starting the program; waiting for a trailing newline
        // keeps the test from reading a half-written argument list.
        Assert.True(await TestApp.Until(() => File.Exists(argsFile) && File.ReadAllText(argsFile).EndsWith('\n')));
        var args = File.ReadAllLines(argsFile);

        // The child reads its arguments and dials the board: its call is counted in the shared
        // settings.json.
        Assert.True(await TestApp.Until(() => TestApp.SavedSettings()["totalCalls"]?.GetValue<int>() == 1, 40));
        return (entry, args);
    }

    /// <summary>
    /// Returns null until the child has saved bounds under this board id; the stored array is read
    /// as plain integers, for example the four values of a cascade position and size.
    /// </summary>
    private static int[]? SavedSessionBounds(string id) =>
        TestApp.SavedSettings()["sessionWindowBounds"]?[id]?.AsArray().Select(n => n!.GetValue<int>()).ToArray();

    [AvaloniaFact]
    public async Task SeparateWindowPerBoard_StartsAChildThatDialsThatBoard_AndCloseAllEndsIt()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JHello from the board\r\n");
        try
        {
            var (entry, args) = await DialInItsOwnWindow(window, board);
            // The expected arguments, in order: --session, the entry, --parent with this process's
            // id, then --cascade with four numbers.
            Assert.Equal("--session", args[0]);
            // The entry reaches the child as Base64-encoded JSON; decoding it back to a
            // SavedConnection shows id, host, port and protocol survive the trip.
            var passed = JsonSerializer.Deserialize<SavedConnection>(Convert.FromBase64String(args[1]))!;
            Assert.Equal((entry.Id, "127.0.0.1", board.Port, ConnectionProtocol.Raw),
                (passed.Id, passed.Host, passed.Port, passed.Protocol));
            // The range 2..4 takes elements 2 and 3: the flag and the lobby's own process id.
            Assert.Equal(["--parent", Environment.ProcessId.ToString()], args[2..4]);
            Assert.Equal("--cascade", args[4]);
            // Split on commas into four integers; the first two are compared further down with the
            // position the child saves on closing.
            var cascade = args[5].Split(',').Select(int.Parse).ToArray();
            Assert.Equal(4, cascade.Length);
            Assert.DoesNotContain("--focus", args);

            // The lobby takes in what the child wrote when it is activated.
            Assert.Equal(0, App.SettingsService.Settings.TotalCalls);
            window.Activate();
            Assert.True(await TestApp.Until(() => App.SettingsService.Settings.TotalCalls == 1, 5));

            // Closing the lobby asks first, naming the open window; CLOSE ALL ends the child,
            // which saves where it was (the cascade the lobby gave it) under the board's id.
            window.Close();
            Window? prompt = null;
            // The lambda assigns the window it finds, so once the wait succeeds the prompt is
            // already in hand.
            Assert.True(await TestApp.Until(() => (prompt = TestApp.Desktop.Windows.FirstOrDefault(w => w.Title == "Close TERMinator")) != null));
            Assert.Contains(prompt!.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "1 BBS window is still open");
            // Press goes through the button's command if it has one, as a real click would.
            Press(prompt.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "CLOSE ALL"));
            // Up to 30 s: the child has to close its window and write its bounds to the shared
            // settings.json before they appear.
            Assert.True(await TestApp.Until(() => SavedSessionBounds(entry.Id) != null, 30));
            // Only the first two values, the position, must match the cascade the lobby passed.
            Assert.Equal(cascade[..2], SavedSessionBounds(entry.Id)![..2]);
        }
        finally
        {
            // Cleared even when an assertion fails, so no later test launches a child through the
            // script.
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }

    [AvaloniaFact]
    public async Task SeparateWindowPerBoard_TheChildClosesWhenTheBoardHangsUp()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JHello from the board\r\n");
        try
        {
            // The arguments are not needed here; only the entry's id is used to find the saved
            // bounds.
            var (entry, _) = await DialInItsOwnWindow(window, board);
            board.HangUp();
            // The child shows its "Disconnected" box (it closes itself after 10 s), then closes,
            // saving its place.
            Assert.True(await TestApp.Until(() => SavedSessionBounds(entry.Id) != null, 40));
            // With no child left, the lobby closes without asking.
            await TestApp.Until(() => false, 1);
            window.Close();
            Assert.True(await TestApp.Until(() => !window.IsVisible, 5));
            // No "Close TERMinator" prompt appeared, so the lobby closed without asking.
            Assert.DoesNotContain(TestApp.Desktop.Windows, w => w.Title == "Close TERMinator");
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }

    /// <summary>The colours of a rendered frame's pixels in an area, as (r, g, b).</summary>
    private static (int R, int G, int B)[] Pixels(Bitmap bitmap, PixelRect area)
    {
        // One 32-bit value per pixel of the requested area.
        var pixels = new uint[area.Width * area.Height];
        // The array is pinned so the garbage collector cannot move it while CopyPixels writes into
        // it through a raw address.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        // The buffer size is the pixel count times four bytes, and the stride is one row of the
        // area, width times four bytes.
        try { bitmap.CopyPixels(area, handle.AddrOfPinnedObject(), pixels.Length * 4, area.Width * 4); }
        finally { handle.Free(); }
        // The byte order depends on the frame's format; any format other than Rgba8888 is read as
        // blue in the low byte.
        var rgba = bitmap.Format == Avalonia.Platform.PixelFormats.Rgba8888;
        // On a little-endian value the first byte in memory is the low one. For example,
        // 0xFF102030 read as Rgba8888 gives (0x30, 0x20, 0x10), and read the other way gives
        // (0x10, 0x20, 0x30).
        return pixels.Select(p => rgba
            ? ((int)(p & 0xFF), (int)(p >> 8) & 0xFF, (int)(p >> 16) & 0xFF)
            : ((int)(p >> 16) & 0xFF, (int)(p >> 8) & 0xFF, (int)(p & 0xFF))).ToArray();
    }

    [AvaloniaFact]
    public async Task PhosphorAmber_TintsTheScreenAmber_AndIsSaved()
    {
        var window = TestApp.Start();
        // Home is on screen once the power-on warm-up has opened it.
        Assert.True(await TestApp.Until(() => window.FindControl<Control>("ContentHost")!.RenderTransform == null));
        var content = window.FindControl<ContentControl>("ContentArea")!;
        // Translating the content's origin into window coordinates gives its top, below the menu
        // bar; the area spans the content's width and height from the window's left edge.
        var top = (int)content.TranslatePoint(default, window)!.Value.Y;
        var area = new PixelRect(0, top, (int)content.Bounds.Width, (int)content.Bounds.Height);
        // Home in colour has white and grey in it; amber light has no blue at all.
        Assert.Contains(Pixels(window.CaptureRenderedFrame()!, area), p => p.B > 150);

        // Choosing the menu item both applies the tint and saves it, as the assertions that follow
        // check.
        Click(window.FindControl<MenuItem>("MenuPhosphorAmber")!);

        Assert.Equal("Amber", TestApp.SavedSettings()["phosphor"]!.GetValue<string>());
        Assert.True(window.FindControl<MenuItem>("MenuPhosphorAmber")!.IsChecked);
        Assert.False(window.FindControl<MenuItem>("MenuPhosphorColor")!.IsChecked);
        var tinted = Pixels(window.CaptureRenderedFrame()!, area);
        // Blue up to 24 is tolerated, leaving a small margin rather than demanding exact zero.
        Assert.DoesNotContain(tinted, p => p.B > 24);
        // At least one pixel still has strong red and green, so the screen was tinted and not
        // blanked.
        Assert.Contains(tinted, p => p.R > 150 && p.G > 100);

        // The Preferences screen opened from Home is seen through the same glass.
        OpenPreferences(window);
        // Checks the same screen area after the content has changed to the Preferences view.
        Assert.DoesNotContain(Pixels(window.CaptureRenderedFrame()!, area), p => p.B > 24);
    }

    [AvaloniaFact]
    public async Task CrtWindow_EnableAndPreset_ApplyLive_AndAreSavedOnDone()
    {
        var window = TestApp.Start();
        Click(window.FindControl<MenuItem>("MenuCrt")!);
        var home = (HomeView)window.FindControl<ContentControl>("ContentArea")!.Content!;
        // Asks a second time from Home's CRT MODE button, found by its command, after the menu has
        // already opened the window.
        Press(home.GetVisualDescendants().OfType<Button>().Single(b => b.Command == ((HomeViewModel)home.DataContext!).OpenCrtCommand));
        // One window, from the menu or Home's CRT MODE, however often it is asked for.
        var crt = Assert.Single(TestApp.Desktop.Windows.OfType<CrtSettingsWindow>());
        Assert.Equal("CRT & Scanline Effects", crt.Title);

        var enable = crt.FindControl<CheckBox>("EnableCheck")!;
        // A disabled switch means the shader failed to compile in this environment, and the
        // message says so.
        Assert.True(enable.IsEnabled, "the CRT shader did not compile here");
        enable.IsChecked = true;
        var preset = crt.GetLogicalDescendants().OfType<ComboBox>().First(c => c.ItemsSource == CrtSettings.PresetNames);
        preset.SelectedItem = "Worn Out Tube";

        // Live: the program's settings already hold the change before anything is saved.
        Assert.Equal(("Worn Out Tube", true), (App.SettingsService.Settings.Crt.Preset, App.SettingsService.Settings.Crt.Enabled));
        // A missing crt section or enabled key counts as false, so this passes whether or not the
        // file has one yet.
        Assert.False(TestApp.SavedSettings()["crt"]?["enabled"]?.GetValue<bool>() ?? false);

        // RESET brings the factory look back but keeps the switch; the preset is chosen again.
        Press(crt.FindControl<Button>("ResetButton")!);
        // After RESET the preset equals the factory one while Enabled stays true.
        Assert.Equal((CrtSettings.Factory().Preset, true), (App.SettingsService.Settings.Crt.Preset, App.SettingsService.Settings.Crt.Enabled));
        preset.SelectedItem = "Worn Out Tube";

        Press(crt.FindControl<Button>("DoneButton")!);
        Assert.True(await TestApp.Until(() => !TestApp.Desktop.Windows.Contains(crt)));
        var saved = TestApp.SavedSettings()["crt"]!;
        Assert.True(saved["enabled"]!.GetValue<bool>());
        Assert.Equal("Worn Out Tube", saved["preset"]!.GetValue<string>());
        // The saved curvature equals the preset's own, so choosing a preset writes its parameter
        // values and not just its name.
        Assert.Equal(CrtSettings.FromPreset("Worn Out Tube").Curvature, saved["curvature"]!.GetValue<double>());
    }

    [AvaloniaFact]
    public async Task Screensaver_TestShowsIt_AMouseMoveDismissesIt_AndTheToggleIsSaved()
    {
        var window = TestApp.Start();
        // Checking the menu item saves the toggle straight away.
        window.FindControl<MenuItem>("MenuScreensaver")!.IsChecked = true;
        Assert.True(TestApp.SavedSettings()["screensaverEnabled"]!.GetValue<bool>());

        var settings = OpenPreferences(window);
        Press(ButtonIn(settings, "TEST"));
        var host = window.FindControl<Panel>("FxOverlayHost")!;
        var saver = Assert.Single(host.Children.OfType<ScreensaverOverlay>());
        // Waits for the fade-in to finish before the mouse is moved.
        Assert.True(await TestApp.Until(() => saver.Opacity >= 1, 5));

        // Under 12 px of movement leaves it up; more dismisses it.
        window.MouseMove(new Point(200, 200));
        // From 200,200 to 205,205 is about 7 px, under the 12 px limit; the later move to 220,220
        // is about 21 px from the last point and 28 px from the first, over it either way.
        window.MouseMove(new Point(205, 205));
        // A half-second delay, so a late dismissal would still be caught by the assertion that
        // follows.
        await TestApp.Until(() => false, 0.5);
        Assert.Contains(saver, host.Children);
        window.MouseMove(new Point(220, 220));
        Assert.True(await TestApp.Until(() => !host.Children.Contains(saver), 5));
    }

    [AvaloniaFact]
    public void BossKey_PauseShowsTheSpreadsheet_AnyKeyBringsTheProgramBack()
    {
        var window = TestApp.Start();
        var host = window.FindControl<Panel>("FxOverlayHost")!;
        Assert.Equal("TERMinator - BBS Terminal", window.Title);

        window.KeyPress(Key.Pause, RawInputModifiers.None, PhysicalKey.Pause, null);
        // The window title is swapped for a decoy spreadsheet title while the overlay is up.
        Assert.Equal("Q3 Budget Forecast.xlsx - Excel", window.Title);
        Assert.Single(host.Children.OfType<BossKeyOverlay>());
        Assert.True(App.BossKeyActive);

        // A held key's repeats do not flip it back.
        window.KeyPress(Key.Pause, RawInputModifiers.None, PhysicalKey.Pause, null);
        Assert.Equal("Q3 Budget Forecast.xlsx - Excel", window.Title);
        window.KeyRelease(Key.Pause, RawInputModifiers.None, PhysicalKey.Pause, null);

        // Any key press after the release dismisses it and puts the real title back.
        window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        Assert.Equal("TERMinator - BBS Terminal", window.Title);
        Assert.Empty(host.Children.OfType<BossKeyOverlay>());
        Assert.False(App.BossKeyActive);

        // View ▸ Boss Hide does the same.
        Click(window.FindControl<MenuItem>("MenuBossHide")!);
        Assert.Equal("Q3 Budget Forecast.xlsx - Excel", window.Title);
        // Escape dismisses the overlay opened from the menu.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(App.BossKeyActive);
    }

    [AvaloniaFact]
    public async Task BossKey_MutesTheBoardsBell_UntilItIsDismissed()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JWelcome\r\n");
        await board.Dial(window, board.Entry());
        // The bell channel of the audio bridge, quiet before each bell.
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) == 0));

        window.KeyPress(Key.Pause, RawInputModifiers.None, PhysicalKey.Pause, null);
        window.KeyRelease(Key.Pause, RawInputModifiers.None, PhysicalKey.Pause, null);
        board.Send("\a");
        // Until returns false when the condition never holds, so this asserts the bell did not
        // start within 1.5 s.
        Assert.False(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) != 0, 1.5));

        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        window.KeyRelease(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(App.BossKeyActive);
        board.Send("\a");
        // The same bell sent after dismissal does play, showing the earlier silence came from the
        // boss key.
        Assert.True(await TestApp.Until(() => NativeBridge.audio_bridge_is_playing(4) != 0, 5));

        // The call ends here, not after the test, so its "Disconnected" box is not left behind.
        board.HangUp();
        Window? box = null;
        // The lambda stores the box it finds, owned by this window and titled "Disconnected".
        Assert.True(await TestApp.Until(() => (box = TestApp.Desktop.Windows.FirstOrDefault(w => w.Owner == window && w.Title == "Disconnected")) != null));
        box!.Close();
        // Closing the box brings Home back.
        Assert.True(await TestApp.Until(() => window.FindControl<ContentControl>("ContentArea")!.Content is HomeView));
    }

    [AvaloniaFact]
    public void KeyClicks_TheToggleIsSaved_AndLoadsTheClickSamplesIntoTheAudioBridge()
    {
        var window = TestApp.Start();
        // Turning the toggle on is what saves it and loads the click samples.
        window.FindControl<MenuItem>("MenuKeyClicks")!.IsChecked = true;

        Assert.True(TestApp.SavedSettings()["keyClicksEnabled"]!.GetValue<bool>());
        Assert.True(App.SettingsService.Settings.KeyClicksEnabled);
        // Eight key samples and two space-bar samples, decoded from the WAV assets.
        Assert.All(Enumerable.Range(0, 10), clip => Assert.Equal(1, NativeBridge.audio_bridge_play_clip(clip, 0f)));

        // Settings ▸ Modem: TEST CLICK plays without complaint (no sound device is checked here).
        var settings = OpenPreferences(window);
        // Only checks that the button runs without throwing.
        Press(ButtonIn(settings, "TEST CLICK"));
    }

    [AvaloniaFact]
    public async Task Preferences_SaveWritesEveryShownSetting_AndAppliesIt_CancelWritesNothing()
    {
        var window = TestApp.Start();
        var view = OpenPreferences(window);
        var vm = (SettingsViewModel)view.DataContext!;
        CheckBox Box(string text) => view.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == text);
        ComboBox Combo(object items) => view.GetLogicalDescendants().OfType<ComboBox>().Single(c => ReferenceEquals(c.ItemsSource, items));
        var sliders = view.GetLogicalDescendants().OfType<Slider>().ToArray();
        var folders = view.GetLogicalDescendants().OfType<TextBox>().ToArray();

        // CANCEL: an edit is dropped, the file is untouched and the form shows the saved value.
        var before = File.ReadAllText(Path.Combine(TestApp.DataDir, "settings.json"));
        // Index 4 is the value SAVE later stores as 30 seconds; here it is set only to be dropped.
        Combo(vm.ConnectionTimeoutOptions).SelectedIndex = 4;
        Press(ButtonIn(view, "CANCEL"));
        Assert.Equal(before, File.ReadAllText(Path.Combine(TestApp.DataDir, "settings.json")));
        Assert.IsType<HomeView>(window.FindControl<ContentControl>("ContentArea")!.Content);
        view = OpenPreferences(window);
        // Reopened, the combo shows index 1 again, the saved timeout, not the cancelled 4.
        Assert.Equal(1, Combo(vm.ConnectionTimeoutOptions).SelectedIndex);

        var checks = new (string Text, string Key)[]
        {
            ("Play Bell Sound", "playBellSound"), ("Font Smoothing (Anti-Aliasing)", "fontSmoothing"),
            ("Graphical Windows on Rainwire Boards", "rainwireGraphicalWindows"), ("Board Notifications", "boardNotifications"),
            ("Boot Sequence on Startup", "showBootSequence"), ("Screensaver", "screensaverEnabled"),
            ("Side-by-Side Home Screen", "homeSideBySide"), ("Show Modem Lights in the Status Bar", "showModemLights"),
            ("IBM Model M Key Clicks", "keyClicksEnabled"), ("TAP+ Multimedia", "soundtrackEnabled"),
            ("TRACE Graphics", "traceEnabled"), ("Auto-Detect ZMODEM Transfers", "autoDetectZmodem"),
            ("Enable Session Logging", "enableSessionLogging"),
        };
        // Records the value each box should end with: a box that is not checked now becomes
        // checked, and the other way round.
        var flipped = checks.ToDictionary(c => c.Key, c => Box(c.Text).IsChecked != true);
        foreach (var (text, _) in checks) Box(text).IsChecked = !Box(text).IsChecked;
        // Exactly the 13 boxes listed above exist, so a new checkbox on the form fails here until
        // it is added to the list.
        Assert.Equal(13, view.GetLogicalDescendants().OfType<CheckBox>().Count());

        Combo(vm.BellSounds).SelectedIndex = 3;
        Combo(vm.FontOptions).SelectedItem = "Topaz Plus";
        Combo(vm.ScreenModes).SelectedIndex = 4;
        Combo(vm.ConnectionTimeoutOptions).SelectedIndex = 4;
        Combo(vm.PhosphorModes).SelectedIndex = 3;
        Combo(vm.BaudRates).SelectedIndex = 2;
        // Two combos share the CacheLimits list, one for each cache; index 0 on both saves as 100
        // MB.
        var caches = view.GetLogicalDescendants().OfType<ComboBox>().Where(c => ReferenceEquals(c.ItemsSource, vm.CacheLimits)).ToArray();
        caches[0].SelectedIndex = 0;
        caches[1].SelectedIndex = 0;
        // Eight combos in all: bell, font, screen mode, timeout, phosphor, baud and the two
        // caches.
        Assert.Equal(8, view.GetLogicalDescendants().OfType<ComboBox>().Count());
        // The first slider is the bell volume and the second the key-click volume, as the saved
        // values further down confirm.
        Assert.Equal(2, sliders.Length);
        sliders[0].Value = 7;
        sliders[1].Value = 9;
        Assert.Equal(2, folders.Length);
        folders[0].Text = "/tmp/terminator-downloads";
        folders[1].Text = "/tmp/terminator-logs";
        // "..." opens the window's folder picker; headless it has no folder to offer, so the
        // typed path stays.
        foreach (var browse in view.GetLogicalDescendants().OfType<Button>().Where(b => b.Content as string == "..."))
            Press(browse);
        // The browse commands run asynchronously; this waits until both have finished.
        Assert.True(await TestApp.Until(() => !vm.BrowseDownloadDirCommand.IsRunning && !vm.BrowseLogDirCommand.IsRunning, 5));
        // The download picker's command completed without throwing.
        Assert.True(vm.BrowseDownloadDirCommand.ExecutionTask!.IsCompletedSuccessfully);
        Assert.Equal("/tmp/terminator-downloads", vm.DownloadDirectory);

        // TEST SOUND hands the chosen bell to the audio bridge's bell channel.
        Press(ButtonIn(view, "TEST SOUND"));
        var heard = new short[2048];
        // The buffer holds two shorts for each of the 1024 frames requested; the bell is heard
        // when a snapshot returns frames and at least one sample is not zero.
        Assert.True(NativeBridge.audio_bridge_get_pcm_snapshot(4, heard, 1024) > 0 && heard.Any(v => v != 0));

        Press(ButtonIn(view, "SAVE"));

        var saved = TestApp.SavedSettings();
        // Each flipped checkbox must be saved with its new value; the key names the failing
        // setting.
        foreach (var (key, value) in flipped)
            Assert.True(saved[key]!.GetValue<bool>() == value, key);
        Assert.Equal(3, saved["bellSoundIndex"]!.GetValue<int>());
        Assert.Equal("Topaz Plus", saved["defaultFont"]!.GetValue<string>());
        Assert.Equal(4, saved["defaultScreenMode"]!.GetValue<int>());
        // Timeout index 4 is stored as 30 seconds, not as the index.
        Assert.Equal(30, saved["connectionTimeoutSeconds"]!.GetValue<int>());
        // Phosphor index 3 is stored by name as "White".
        Assert.Equal("White", saved["phosphor"]!.GetValue<string>());
        // Baud index 2 is stored as the rate at that position in ModemSpeeds.Rates.
        Assert.Equal(ModemSpeeds.Rates[2], saved["emulatedBaud"]!.GetValue<int>());
        Assert.Equal(100, saved["soundtrackCacheLimitMb"]!.GetValue<int>());
        Assert.Equal(100, saved["traceCacheLimitMb"]!.GetValue<int>());
        Assert.Equal(7, saved["bellVolume"]!.GetValue<int>());
        Assert.Equal(9, saved["keyClickVolume"]!.GetValue<int>());
        Assert.Equal("/tmp/terminator-downloads", saved["downloadDirectory"]!.GetValue<string>());
        Assert.Equal("/tmp/terminator-logs", saved["logDirectory"]!.GetValue<string>());

        // Applied: back to Home, the menus follow the saved values.
        Assert.IsType<HomeView>(window.FindControl<ContentControl>("ContentArea")!.Content);
        // The menu check marks follow the saved values once SAVE returns to Home.
        Assert.Equal(flipped["showBootSequence"], window.FindControl<MenuItem>("MenuBootSequence")!.IsChecked);
        Assert.Equal(flipped["screensaverEnabled"], window.FindControl<MenuItem>("MenuScreensaver")!.IsChecked);
        Assert.Equal(flipped["homeSideBySide"], window.FindControl<MenuItem>("MenuSideBySideHome")!.IsChecked);
        Assert.Equal(flipped["showModemLights"], window.FindControl<MenuItem>("MenuModemLights")!.IsChecked);
        Assert.Equal(flipped["keyClicksEnabled"], window.FindControl<MenuItem>("MenuKeyClicks")!.IsChecked);
        Assert.True(window.FindControl<MenuItem>("MenuPhosphorWhite")!.IsChecked);
        // The one checked item under Modem Speed carries the chosen rate in its Tag.
        Assert.True(window.FindControl<MenuItem>("MenuModemSpeed")!.Items.OfType<MenuItem>()
            .Single(i => i.IsChecked).Tag is int bps && bps == ModemSpeeds.Rates[2]);
        // A typed dial from the command line takes the default screen mode.
        Assert.Equal(4, ((ICommandLineHost)window).CreateConnection("bbs.example", 23, ConnectionProtocol.Telnet, "")!.ScreenMode);
    }

    [AvaloniaFact]
    public void TapCache_SizeIsShown_ClearCacheEmptiesTheFolder()
    {
        var window = TestApp.Start();
        var cache = Path.Combine(TestApp.DataDir, "soundtracks");
        Directory.CreateDirectory(cache);
        // Two files of 3 KB and 2 KB, 5 KB in all, which is the size the Preferences view must
        // show.
        File.WriteAllBytes(Path.Combine(cache, "theme.mp3"), new byte[3 * 1024]);
        File.WriteAllBytes(Path.Combine(cache, "intro.mod"), new byte[2 * 1024]);

        var view = OpenPreferences(window);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "5 KB");

        var clear = view.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Content as string == "CLEAR CACHE" && b.Command == ((SettingsViewModel)view.DataContext!).ClearSoundtrackCacheCommand);
        Press(clear);
        Assert.Empty(Directory.GetFiles(cache));
        // After clearing, the view model's size text reads 0 KB.
        Assert.Equal("0 KB", ((SettingsViewModel)view.DataContext!).CacheSizeDisplay);
    }

    [AvaloniaFact]
    public void TraceCache_ListsDeletesAndClearsCachedFiles_AndRaisesTheOldLimitOnce()
    {
        var window = TestApp.Start();
        var cache = Path.Combine(TestApp.DataDir, "trace", "cache");
        Directory.CreateDirectory(cache);
        var module = Path.Combine(cache, "abc.wasm");
        // A three-byte module; its JSON sidecar gives the name, kind and size the list row shows.
        File.WriteAllBytes(module, [0, 0x61, 0x73]);
        File.WriteAllText(module + ".json", """{"module":"demo","kind":"module","size":3}""");

        var view = OpenPreferences(window);
        // The toggle's caption counts the cached modules; pressing it shows the list and changes
        // the caption to HIDE.
        var toggle = ButtonIn(view, "SHOW (1)");
        Press(toggle);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("HIDE", toggle.Content);
        var row = view.GetVisualDescendants().OfType<TextBlock>()
            .Single(t => t.Text?.StartsWith("demo") == true);
        // The 3-byte module shows as 0 KB, its kind "module" is listed as "game", and the freshly
        // written file reads as used today.
        Assert.Equal("demo · game · 0 KB · used today", row.Text);

        // DELETE removes the module together with its sidecar and drops the row.
        Press(ButtonIn(view, "DELETE"));
        Assert.False(File.Exists(module));
        Assert.False(File.Exists(module + ".json"));
        Assert.Empty(((SettingsViewModel)view.DataContext!).TraceCacheItems);

        // CLEAR CACHE empties the cache, sidecars included; a door's saved game is not cache.
        File.WriteAllBytes(Path.Combine(cache, "def.bin"), new byte[2048]);
        // An asset sidecar that names a board; it is listed as data and shows the board's name.
        File.WriteAllText(Path.Combine(cache, "def.bin.json"), """{"module":"demo","kind":"asset","size":2048,"bbs":"Local Board"}""");
        // The door's saved game lives at TraceModules.StorePath, outside the cache folder, and
        // must survive the clear.
        var store = TraceModules.StorePath("demo");
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        File.WriteAllBytes(store, [1]);
        var vm = (SettingsViewModel)view.DataContext!;
        // The new files appear only after the view model is told to recount.
        vm.RefreshCacheSize();
        // 2048 bytes shows as 2 KB and one entry counts as one module.
        Assert.Equal("2 KB (1 module)", vm.TraceCacheDisplay);
        Assert.Equal("demo · data · 2 KB · Local Board · used today", Assert.Single(vm.TraceCacheItems).Text);
        // Picked by its command, since the soundtrack cache's button has the same caption.
        Press(view.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.ClearTraceCacheCommand));
        Assert.Empty(Directory.GetFiles(cache));
        Assert.True(File.Exists(store));
        Assert.Equal("0 KB (0 modules)", vm.TraceCacheDisplay);

        // The start-up load raises an old 250 MB limit to 500, once: a later 250 stays.
        var file = Path.Combine(TestApp.DataDir, "settings.json");
        File.WriteAllText(file, """{"traceCacheLimitMb": 250}""");
        // Constructing a SettingsService loads the file; an old 250 MB limit comes back as 500.
        Assert.Equal(500, new SettingsService().Settings.TraceCacheLimitMb);
        // The upgrade is written back at once, with traceCache500Done marking it as done.
        Assert.Equal((500, true), (TestApp.SavedSettings()["traceCacheLimitMb"]!.GetValue<int>(), TestApp.SavedSettings()["traceCache500Done"]!.GetValue<bool>()));
        File.WriteAllText(file, """{"traceCacheLimitMb": 250, "traceCache500Done": true}""");
        // With the marker present, a 250 MB limit is kept as chosen.
        Assert.Equal(250, new SettingsService().Settings.TraceCacheLimitMb);
    }
}
