using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

/// <summary>
/// Saves the diagnostic-mode settings handed to it into the shared settings store.
/// </summary>
public static class AppSettingsService
{
    /// <summary>Only DiagMode and the values saved with it are taken from <paramref name="s"/>.</summary>
    public static void Save(AppSettings s) => App.SettingsService.Update(x =>
    {
        x.DiagMode = s.DiagMode;
        x.LastCpInput = s.LastCpInput;
        x.LastCpOutput = s.LastCpOutput;
        x.LastConnectionUuid = s.LastConnectionUuid;
    });
}
