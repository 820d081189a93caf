using Avalonia;

namespace TERMinator.Linux;

public partial class Program
{
    /// <summary>
    /// The Avalonia 11 application builder; also what the designer and the tests start from.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
