using Xunit;

namespace TERMinator.Tests.Services;

/// <summary>
/// Points AppSettings.GetAppDataDir() (XDG_CONFIG_HOME) at a fresh temp folder. The variable is
/// process-wide, so tests that use it share one collection that runs on its own.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class TempAppData
{
    public const string Name = "AppData";

    public static string Use()
    {
        var dir = Directory.CreateTempSubdirectory("terminator-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }
}
