/*
 * Drives the running app headlessly through the Home screen, Quick Connect, the overlays and the
 * phonebook, and checks each result both in the controls and in the JSON files written to the test
 * data folder. Each test calls TestApp.Start, finds views through the window's "ContentArea"
 * control, and waits for dialogs with TestApp.Until before using their buttons. The internal
 * helpers here (PhonebookFile, Press, ButtonIn, Dialog) are also used by the other test classes.
 * Where a step is saved, the file is read back from disk so the test checks what was written, not
 * only what the view model holds.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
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

/// <summary>Quick Connect slots, Home layouts and extras, Matrix rain, the phonebook (browse, edit, export, seeding).</summary>
public class HomeAndPhonebookJobTests
{
    /// <summary>
    /// Reads phonebook.json from disk on every call, so each assertion sees the latest write;
    /// AsArray throws if the file's root is not a JSON array.
    /// </summary>
    internal static JsonArray PhonebookFile() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(TestApp.DataDir, "phonebook.json")))!.AsArray();

    /// <summary>Presses a button as a click does: its Click handlers, then its command.</summary>
    internal static void Press(Button button)
    {
        // Raising the routed event runs only the Click handlers; the button's command is not run
        // by it.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The command runs only when CanExecute allows it, so a button whose command is disabled
        // does nothing here.
        if (button.Command is { } command && command.CanExecute(button.CommandParameter))
            command.Execute(button.CommandParameter);
    }

    /// <summary>
    /// Matches only buttons whose Content is exactly this string; First throws when none matches,
    /// and the first in logical order wins when several do.
    /// </summary>
    internal static Button ButtonIn(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>The dialog the window opens with this title, once it is up.</summary>
    internal static async Task<Window> Dialog(string title)
    {
        // Assigned inside the lambda so the window found by the last successful poll is the one
        // returned.
        Window? dialog = null;
        // Only visible windows match, so an earlier dialog with the same title that is now hidden
        // is not picked up; a timeout fails the assertion.
        Assert.True(await TestApp.Until(() => (dialog = TestApp.Desktop.Windows.FirstOrDefault(w => w.Title == title && w.IsVisible)) != null));
        return dialog!;
    }

    /// <summary>
    /// Fails the test when the content area shows anything but Home, such as the phonebook or a
    /// terminal.
    /// </summary>
    private static HomeView Home(MainWindow window) =>
        Assert.IsType<HomeView>(window.FindControl<ContentControl>("ContentArea")!.Content);

    private static PhonebookView OpenPhonebook(MainWindow window)
    {
        // The view is read back right after the click, so the menu handler must swap the content
        // synchronously.
        window.FindControl<MenuItem>("MenuPhonebook")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        return Assert.IsType<PhonebookView>(window.FindControl<ContentControl>("ContentArea")!.Content);
    }

    [AvaloniaFact]
    public async Task QuickConnectTile_PickedBoardIsSaved_AndItsConnectDialsIt()
    {
        var window = TestApp.Start();
        using var board = new LocalBoard("\x1b[2JQuick board here\r\n");
        // Added through the service so the picker dialog lists it.
        var entry = board.Entry("Quick Board");
        App.PhonebookService.Add(entry);
        var home = Home(window);
        var vm = (HomeViewModel)home.DataContext!;
        // Captured once and reused after the call, so Home's buttons must be the same instances
        // when the test gets back to them.
        var buttons = home.GetLogicalDescendants().OfType<Button>().ToList();

        Press(buttons.First(b => b.Command == vm.PickQuickConnect1Command));
        var picker = await Dialog("Select Connection");
        // Its buttons are light on its dark background, whatever the desktop's theme.
        Assert.True(((ISolidColorBrush)ButtonIn(picker, "SELECT").Foreground!).Color.G > 0x80);
        // Single requires the picker to hold exactly one list box.
        var list = picker.GetLogicalDescendants().OfType<ListBox>().Single();
        // Each item's Tag carries its SavedConnection; it is matched by Id, so a name shared with
        // another entry cannot pick the wrong one.
        list.SelectedItem = list.Items.OfType<ListBoxItem>().Single(i => ((SavedConnection)i.Tag!).Id == entry.Id);
        Press(ButtonIn(picker, "SELECT"));
        Assert.True(await TestApp.Until(() => !picker.IsVisible));

        // The pick is persisted under quickConnect1Id in the settings file.
        Assert.Equal(entry.Id, (string?)TestApp.SavedSettings()["quickConnect1Id"]);
        Assert.Equal("Quick Board", vm.QuickConnect1?.Name);

        Press(buttons.First(b => b.Command == vm.ConnectQuick1Command));
        Assert.True(await TestApp.Until(() => App.ConnectionManager.State == ConnectionState.Connected));
        // The banner's clear-screen sequence puts the text on row 0.
        Assert.True(await TestApp.Until(() => SessionJobTests.Row(0) == "Quick board here"));
        // Ends the call so the CLEAR step below starts from Home with no live connection.
        App.ConnectionManager.Disconnect();

        // CLEAR empties the tile again.
        Press(buttons.First(b => b.Command == vm.PickQuickConnect1Command));
        picker = await Dialog("Select Connection");
        Press(ButtonIn(picker, "CLEAR"));
        Assert.True(await TestApp.Until(() => !picker.IsVisible));
        // Casting a missing key or a JSON null to string? both give null, so either form passes.
        Assert.Null((string?)TestApp.SavedSettings()["quickConnect1Id"]);
        Assert.Null(vm.QuickConnect1);
    }

    [AvaloniaFact]
    public async Task SideBySideMenu_SwitchesTheLayout_AndSavesIt()
    {
        var window = TestApp.Start();
        var row2 = Home(window).FindControl<StackPanel>("QuickConnectRow2")!;
        var menu = window.FindControl<MenuItem>("MenuSideBySideHome")!;
        // The starting layout is not assumed; the test records it and toggles away from it and
        // back.
        bool before = menu.IsChecked;
        Assert.Equal(before, row2.IsVisible);
        // The window takes the shape of the layout shown.
        void AssertShapeFits()
        {
            // Flushes queued layout work so Bounds reflect the new layout before they are read.
            Dispatcher.UIThread.RunJobs();
            var area = window.FindControl<ContentControl>("ContentArea")!.Bounds;
            var natural = Home(window).NaturalLayoutSize;
            // Compares aspect ratios within 0.05: a natural size of 800x600 (1.333) matches an
            // area of 1000x760 (1.316).
            Assert.Equal(natural.Width / natural.Height, area.Width / area.Height, 0.05);
        }

        // Setting IsChecked directly is enough for the layout to switch and be saved.
        menu.IsChecked = !before;
        Assert.Equal(!before, row2.IsVisible);
        Assert.Equal(!before, (bool?)TestApp.SavedSettings()["homeSideBySide"]);
        AssertShapeFits();

        // Home's own LAYOUT shortcut switches it back.
        var home = Home(window);
        Press(home.GetLogicalDescendants().OfType<Button>().First(b => b.Command == ((HomeViewModel)home.DataContext!).ToggleLayoutCommand));
        Assert.Equal(before, menu.IsChecked);
        Assert.Equal(before, row2.IsVisible);
        Assert.Equal(before, (bool?)TestApp.SavedSettings()["homeSideBySide"]);
        AssertShapeFits();

        // Switched while the phonebook is shown, or during a call: Home takes the new layout's
        // shape when it is back.
        var phonebook = OpenPhonebook(window);
        // Toggled while the phonebook, not Home, is shown.
        menu.IsChecked = !before;
        Press(ButtonIn(phonebook, "BACK"));
        AssertShapeFits();
        // An empty banner is enough; only the call itself is needed.
        using var board = new LocalBoard("");
        await board.Dial(window, board.Entry());
        // Toggled back during the call; HangUp then returns to Home, whose shape is checked.
        menu.IsChecked = before;
        await SessionJobTests.HangUp(window);
        AssertShapeFits();
    }

    [AvaloniaFact]
    public async Task HistoryTicker_OpensTheFactsList_EscapeClosesIt_LogoOpensTheCrewPage()
    {
        var window = TestApp.Start();
        var home = Home(window);
        var ticker = home.FindControl<HistoryTicker>("FactsTicker")!;
        var overlay = home.FindControl<Control>("FactsOverlay")!;
        // Home grows in with the power-on; the ticker is clickable once it is done.
        Assert.True(await TestApp.Until(() => window.FindControl<Control>("ContentHost")!.RenderTransform == null));

        // MouseDown takes window coordinates, so the ticker's centre is translated into the
        // window's space.
        var at = ticker.TranslatePoint(new Point(ticker.Bounds.Width / 2, ticker.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Assert.True(await TestApp.Until(() => overlay.IsVisible));
        var facts = home.FindControl<ItemsControl>("FactsList")!;
        // The overlay lists every fact the ticker knows.
        Assert.Equal(HistoryTicker.AllFacts.Count(), facts.ItemCount);

        // The overlay is checked straight after the key with no wait, so Escape must hide it
        // synchronously.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(overlay.IsVisible);

        // The logo opens the crew's page through xdg-open (the headless launcher opens nothing);
        // a stand-in xdg-open on PATH notes the address it is given.
        var bin = Directory.CreateTempSubdirectory("terminator-bin-").FullName;
        var opened = Path.Combine(bin, "opened.txt");
        // The script writes its first argument to opened.txt.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0x1ED);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending puts this folder first in PATH, ahead of any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var logo = home.FindControl<Control>("HeaderLogo")!;
            at = logo.TranslatePoint(new Point(logo.Bounds.Width / 2, logo.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            // Waits for content, not just the file, since the shell may create the file before
            // writing to it.
            Assert.True(await TestApp.Until(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0));
            // Trim drops the newline echo adds.
            Assert.Equal("https://modem-crew.example/terminator/", File.ReadAllText(opened).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public async Task KonamiCode_OnHome_ShowsMatrixRain()
    {
        var window = TestApp.Start();
        var host = window.FindControl<Panel>("FxOverlayHost")!;
        var shown = new List<Control>();
        // Records every control added to the host, so an overlay that appears and is removed
        // before the check is still seen.
        host.Children.CollectionChanged += (_, e) => shown.AddRange(e.NewItems?.OfType<Control>() ?? []);
        // Typed on Home as it comes up: its arrows stay out of the menu bar.
        Dispatcher.UIThread.RunJobs();

        // Ten keys; the rain must appear only after the last.
        Key[] code = [Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Right, Key.Left, Key.Right, Key.B, Key.A];
        foreach (var key in code)
        {
            // Checked before each key, so no shorter prefix of the sequence may trigger it.
            Assert.Empty(shown);
            window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
            window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
        }
        // Headless timers run at once, so the rain's own auto-close has already taken it down.
        Assert.IsType<MatrixRainOverlay>(Assert.Single(shown));
        // Polls until the overlay has taken itself down.
        Assert.True(await TestApp.Until(() => host.Children.Count == 0));
        // The arrow keys must not have opened any top-level menu.
        Assert.DoesNotContain(window.FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>(), m => m.IsSubMenuOpen);
    }

    [AvaloniaFact]
    public async Task Phonebook_AddThenConfirmedDelete_ChangePhonebookJson_AndDropThePassword()
    {
        var window = TestApp.Start();
        var view = OpenPhonebook(window);
        var vm = (PhonebookViewModel)view.DataContext!;
        // Baseline taken from the file so the later counts are relative to it.
        int count = PhonebookFile().Count;

        Press(ButtonIn(view, "ADD"));
        // ADD selects the entry it creates.
        var added = vm.SelectedConnection!;
        Assert.Equal(count + 1, PhonebookFile().Count);
        Assert.Contains(PhonebookFile(), e => (string?)e!["id"] == added.Id && (string?)e["name"] == "New Connection");
        // A password is stored so the delete can be shown to remove it.
        App.CredentialService.SavePassword(added.Id, "secret");

        // Cancel keeps it; DELETE after confirmation removes it and its password.
        Press(ButtonIn(view, "DELETE"));
        var confirm = await Dialog("Confirm Delete");
        // The confirmation quotes the entry's name.
        Assert.Contains(confirm.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Delete connection \"New Connection\"?");
        Press(ButtonIn(confirm, "Cancel"));
        Assert.True(await TestApp.Until(() => !confirm.IsVisible));
        Assert.Equal(count + 1, PhonebookFile().Count);

        Press(ButtonIn(view, "DELETE"));
        confirm = await Dialog("Confirm Delete");
        Press(ButtonIn(confirm, "DELETE"));
        // The file is polled because it is written after the dialog closes.
        Assert.True(await TestApp.Until(() => PhonebookFile().Count == count));
        Assert.DoesNotContain(PhonebookFile(), e => (string?)e!["id"] == added.Id);
        Assert.Null(App.CredentialService.GetPassword(added.Id));
    }

    [AvaloniaFact]
    public async Task Phonebook_SortViewAndDragReorder_AreSaved()
    {
        var window = TestApp.Start();
        var view = OpenPhonebook(window);
        var vm = (PhonebookViewModel)view.DataContext!;
        // Names in the order they stand in the file.
        string[] Names() => PhonebookFile().Select(e => (string)e!["name"]!).ToArray();
        var custom = Names();

        Press(ButtonIn(view, "SORT"));
        // SORT changes the shown order, case-insensitively; the file's order is checked again by
        // UNSORT.
        Assert.Equal(custom.Order(StringComparer.OrdinalIgnoreCase), vm.Connections.Select(c => c.Name));
        Press(ButtonIn(view, "UNSORT"));
        Assert.Equal(custom, vm.Connections.Select(c => c.Name));

        Press(ButtonIn(view, "VIEW"));
        // The view mode chosen is persisted under phonebookViewMode.
        Assert.Equal(vm.ViewMode, (int?)TestApp.SavedSettings()["phonebookViewMode"]);
        Assert.NotEqual(1, vm.ViewMode);

        // Another window renames the fourth entry meanwhile: the reorder keeps that name.
        var book = PhonebookFile();
        // Changed on disk behind the view model, whose copy still holds the old name.
        book[3]!["name"] = "Renamed Elsewhere";
        File.WriteAllText(Path.Combine(TestApp.DataDir, "phonebook.json"), book.ToJsonString());

        // Dragging the third tile onto the first dims it while it moves and puts it at the top, in
        // the file too.
        Assert.True(await TestApp.Until(() => window.FindControl<Control>("ContentHost")!.RenderTransform == null));
        var tiles = view.FindControl<ListBox>("TileList")!.GetVisualDescendants().OfType<ListBoxItem>().ToList();
        Point Mid(Control c) => c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        var dimmed = false;
        // Notes any moment the dragged tile's opacity drops below 1.
        tiles[2].PropertyChanged += (_, e) => dimmed |= e.Property == Visual.OpacityProperty && tiles[2].Opacity < 1;
        window.MouseDown(Mid(tiles[2]), MouseButton.Left);
        // A small move away from the press point first, then on to the target tile.
        window.MouseMove(Mid(tiles[2]) + new Point(20, 0), RawInputModifiers.LeftMouseButton);
        window.MouseMove(Mid(tiles[0]), RawInputModifiers.LeftMouseButton);
        window.MouseUp(Mid(tiles[0]), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.True(dimmed);
        // Worked order: A, B, C, D, E… becomes C, A, B, then the fourth entry under its name from
        // disk, then the rest.
        Assert.Equal(new[] { custom[2], custom[0], custom[1], "Renamed Elsewhere" }.Concat(custom[4..]), Names());
    }

    [AvaloniaFact]
    public async Task EditConnection_SavesFieldsAndPassword_PlaceholderKeepsIt_UntickWipesIt()
    {
        var window = TestApp.Start();
        var view = OpenPhonebook(window);
        var vm = (PhonebookViewModel)view.DataContext!;
        var entry = new SavedConnection { Name = "Edit Me", Host = "127.0.0.1", Port = 23 };
        // Added through the service; Refresh reloads the view model so Edit can find the entry.
        App.PhonebookService.Add(entry);
        vm.Refresh();

        async Task<Window> Edit()
        {
            vm.SelectedConnection = vm.Connections.Single(c => c.Id == entry.Id);
            Press(ButtonIn(view, "EDIT"));
            return await Dialog("Edit Connection");
        }
        // Text boxes are taken by position in the dialog's logical order, as the comments below
        // number them.
        TextBox Box(Window d, int i) => d.GetLogicalDescendants().OfType<TextBox>().ElementAt(i);
        // A password file that can't be read is kept aside when the next password is saved.
        File.WriteAllBytes(Path.Combine(TestApp.DataDir, "credentials.dat"), [1, 2, 3]);

        var dialog = await Edit();
        Box(dialog, 2).Text = "2323";      // port
        Box(dialog, 3).Text = "sysop";     // username
        Box(dialog, 4).Focus();
        dialog.KeyTextInput("pa55word");   // password: ticks Save Credentials
        Press(ButtonIn(dialog, "SAVE"));
        Assert.True(await TestApp.Until(() => !dialog.IsVisible));
        var saved = PhonebookFile().Single(e => (string?)e!["id"] == entry.Id)!;
        Assert.Equal((2323, "sysop", true), ((int)saved["port"]!, (string?)saved["username"], (bool)saved["saveCredentials"]!));
        Assert.Equal("pa55word", App.CredentialService.GetPassword(entry.Id));
        // The credentials file ends up readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(TestApp.DataDir, "credentials.dat")));
        // Exactly one file matching credentials.dat.*.unreadable holds the original bytes.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Directory.GetFiles(TestApp.DataDir, "credentials.dat.*.unreadable").Single()));

        // The box shows the mask; Enter saves, and an unchanged mask keeps the password.
        dialog = await Edit();
        // Eight mask characters are shown in place of the stored password.
        Assert.Equal("••••••••", Box(dialog, 4).Text);
        Box(dialog, 0).Text = "Edited";
        // Enter saves the dialog as SAVE does.
        dialog.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.True(await TestApp.Until(() => !dialog.IsVisible));
        Assert.Equal("Edited", (string?)PhonebookFile().Single(e => (string?)e!["id"] == entry.Id)!["name"]);
        // The unchanged mask is not stored as the new password.
        Assert.Equal("pa55word", App.CredentialService.GetPassword(entry.Id));

        // Unticking Save Credentials wipes it.
        dialog = await Edit();
        dialog.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Save Credentials").IsChecked = false;
        Press(ButtonIn(dialog, "SAVE"));
        Assert.True(await TestApp.Until(() => !dialog.IsVisible));
        Assert.Null(App.CredentialService.GetPassword(entry.Id));
        // The flag is persisted as false alongside the wiped password.
        Assert.False((bool)PhonebookFile().Single(e => (string?)e!["id"] == entry.Id)!["saveCredentials"]!);

        // The kept phonebook, shown a third time: a double-click on a tile opens one editor.
        for (int i = 0; i < 2; i++)
        {
            Press(ButtonIn(view, "BACK"));
            // Reopening returns the same view instance each time.
            Assert.Same(view, OpenPhonebook(window));
        }
        Assert.True(await TestApp.Until(() => window.FindControl<Control>("ContentHost")!.RenderTransform == null));
        var tile = view.FindControl<ListBox>("TileList")!.GetVisualDescendants().OfType<ListBoxItem>().First();
        var at = tile.TranslatePoint(new Point(tile.Bounds.Width / 2, tile.Bounds.Height / 2), window)!.Value;
        // Two press-release pairs at one point make the double-click.
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        dialog = await Dialog("Edit Connection");
        // Single fails if the double-click opened more than one editor.
        Assert.Single(TestApp.Desktop.Windows, w => w.Title == "Edit Connection" && w.IsVisible);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task ExportMenu_WithAnEmptyPhonebook_SaysThereIsNothingToExport()
    {
        var window = TestApp.Start();
        // ToList copies the list so removing entries does not change the collection being
        // enumerated.
        foreach (var c in App.PhonebookService.Connections.ToList())
            App.PhonebookService.Remove(c.Id);

        window.FindControl<MenuItem>("MenuExportPhonebook")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var box = await Dialog("Export Phonebook");
        // With the phonebook empty, a message box is shown instead of an export.
        Assert.Contains(box.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "There are no saved connections to export.");
        box.Close();
    }

    [AvaloniaFact]
    public void FirstRun_SeedsTheTenDefaultBoards_WithBundledSnapshots()
    {
        TestApp.Start();
        var seeded = PhonebookFile();
        // A first start seeds exactly ten entries.
        Assert.Equal(10, seeded.Count);
        Assert.Contains(seeded, e => (string?)e!["host"] == "absinthebbs.net" && (int)e["port"]! == 1940);
        foreach (var e in seeded)
            Assert.True(AssetLoader.Exists(new Uri((string)e!["snapshotPath"]!)), (string?)e["snapshotPath"]);
    }

    [AvaloniaFact]
    public void AStartWithADefaultBoardLackingItsSnapshot_GivesItTheBundledOne_AndSeedsNothing()
    {
        // One entry whose host matches a default board, saved without a snapshot path.
        LifecycleJobTests.Restart(phonebook: """[{"id": "mine", "name": "My Distortion", "host": "d1st.org", "port": 23}]""");
        var entry = Assert.Single(PhonebookFile())!;
        Assert.Equal("My Distortion", (string?)entry["name"]);
        // The snapshot path is filled in while the entry's own id and name are kept.
        Assert.Equal("avares://TERMinator/Assets/snapshots/snapshot_9.png", (string?)entry["snapshotPath"]);

        // A phonebook that can't be read is kept aside, not overwritten by the seeded defaults.
        LifecycleJobTests.Restart(phonebook: "[{\"id\": \"mine\",");
        Assert.Equal(10, PhonebookFile().Count);
        // The unreadable text is kept unchanged in a single phonebook.json.*.unreadable file.
        Assert.Equal("[{\"id\": \"mine\",", File.ReadAllText(Directory.GetFiles(TestApp.DataDir, "phonebook.json.*.unreadable").Single()));
    }
}
