using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests.Views;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task Program_StartsOnHome_WithNoErrorDialog()
    {
        var window = TestApp.Start();

        Assert.IsType<HomeView>(window.FindControl<ContentControl>("ContentArea")!.Content);
        // A start-up failure would open its dialog beside the main window.
        await TestApp.Until(() => false, 0.5);
        Assert.DoesNotContain(TestApp.Desktop.Windows, w => w.Owner == window);
        Assert.True(File.Exists(Path.Combine(TestApp.DataDir, "settings.json")));
    }

    [AvaloniaFact]
    public async Task CommandLine_AddListRemove_ChangeThePhonebook()
    {
        var window = TestApp.Start();
        window.FindControl<MenuItem>("MenuCommandLine")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var overlay = window.FindControl<Panel>("FxOverlayHost")!.Children.OfType<CommandLineOverlay>().Single();
        // The boot intro types out first; the prompt comes back when it is done.
        TextBox? input = null;
        Assert.True(await TestApp.Until(() =>
            (input = overlay.GetVisualDescendants().OfType<TextBox>().SingleOrDefault()) is { IsEffectivelyVisible: true, IsFocused: true }));

        void Type(string line)
        {
            window.KeyTextInput(line);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            window.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        }
        string Screen() => string.Join("\n", overlay.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

        Type("add Test Board 127.0.0.1:2323");
        var board = Assert.Single(App.PhonebookService.Connections, c => c.Name == "Test Board");
        Assert.Equal(("127.0.0.1", 2323), (board.Host, board.Port));

        Type("list");
        Assert.Contains("Test Board", Screen().Split("Added")[^1]);

        Type("remove Test Board");
        Type("y");
        Assert.DoesNotContain(App.PhonebookService.Connections, c => c.Name == "Test Board");
        Assert.Contains("Removed \"Test Board\".", Screen());

        ((ICommandLineHost)window).LoadGui();
        Assert.DoesNotContain(overlay, window.FindControl<Panel>("FxOverlayHost")!.Children);
    }
}
