using System.Text.Json;
using TERMinator.Linux.Models;
using TERMinator.Linux.ViewModels;
using Xunit;

namespace TERMinator.Tests.ViewModels;

public class CrtSettingsViewModelTests
{
    [Fact]
    public void ChosenPresetComesBackFromToSettingsWithTheSwitchKept()
    {
        var vm = new CrtSettingsViewModel(new CrtSettings { Enabled = false });
        CrtSettings? live = null;
        vm.Changed += s => live = s;

        vm.Preset = "Green Phosphor";

        var expected = CrtSettings.FromPreset("Green Phosphor");
        // FromPreset brings its own Enabled value, but the view model keeps the user's switch, so
        // the expected settings must carry false as well.
        expected.Enabled = false;
        // Comparing the serialized JSON checks every property at once without relying on equality
        // on CrtSettings.
        Assert.Equal(JsonSerializer.Serialize(expected), JsonSerializer.Serialize(vm.ToSettings()));
        Assert.Equal("Green", vm.TintOption?.Name);
        Assert.Equal(expected.Curvature, live?.Curvature);

        // Each edit reaches the live preview.
        vm.Glow = 0.9;
        Assert.Equal(0.9, live?.Glow);
    }
}
