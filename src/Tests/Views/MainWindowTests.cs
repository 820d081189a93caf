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
        // Start-up writes settings.json into the data folder even when nothing was changed.
        Assert.True(File.Exists(Path.Combine(TestApp.DataDir, "settings.json")));
    }
}
