using System.IO;

namespace TERMinator.Windows.Models;

/// <summary>
/// The user's saved settings as serialised with System.Text.Json. Each initialiser is the value
/// used when a key is missing.
/// </summary>
public class AppSettings
{
    // Font
    public string DefaultFont { get; set; } = "Codepage 437 English";
    public bool FontSmoothing { get; set; } = true;
    // Rainwire graphical-host windows: on (default) = free-floating draggable
    // windows drawn and WM-framed by terminator-wm; off = the legacy
    // fullscreen CP437 board. Restart to apply.
    public bool RainwireGraphicalWindows { get; set; } = true;

    // File Transfer
    public string DownloadDirectory { get; set; } = string.Empty;
    public bool AutoDetectZmodem { get; set; } = true;

    // Sound
    public bool PlayBellSound { get; set; } = true;
    /// <summary>
    /// An index into the bell sound list, so its meaning depends on that list's order.
    /// </summary>
    public int BellSoundIndex { get; set; } = 28;
    public int BellVolume { get; set; } = 5;
    public float ModPlayerVolume { get; set; } = 0.8f;
    public bool SoundtrackEnabled { get; set; } = true;
    public int SoundtrackCacheLimitMb { get; set; } = 250;

    // Debug tracing. Default ON.
    public bool TraceEnabled { get; set; } = true;
    public int TraceCacheLimitMb { get; set; } = 500;
    // One-shot ratchet: the cache field shipped at 250 and traces outgrow that
    // by day two, so existing configs are bumped to 500 once at startup and
    // never re-stomped — after that a user's own setting is theirs again.
    public bool TraceCache500Done { get; set; }

    // Session logging
    public bool EnableSessionLogging { get; set; }

    /// <summary>Root for captured session logs.</summary>
    public string LogDirectory { get; set; } = string.Empty;

    // Windowing
    public bool WindowMaximized { get; set; }
    /// <summary>
    /// Used when WindowBounds is null.
    /// </summary>
    public double WindowWidth { get; set; } = 800;
    public double WindowHeight { get; set; } = 600;
    // X, Y, W, H
    public int[]? WindowBounds { get; set; }
    /// <summary>
    /// The four-element bounds for each session, keyed by a string.
    /// </summary>
    public Dictionary<string, int[]> SessionWindowBounds { get; set; } = new();
    public HashSet<string> LinkedWindowsOnTop { get; set; } = new();
    // Home screen side by side board.
    public bool HomeSideBySide { get; set; }

    // Modem
    public int DefaultScreenMode { get; set; }
    public bool ShowBootSequence { get; set; } = true;
    public bool ScreensaverEnabled { get; set; } = true;
    public string Phosphor { get; set; } = "Color";
    public bool Zmodem8k { get; set; }
    public int ConnectionTimeoutSeconds { get; set; } = 10;
    public static readonly int[] ConnectionTimeoutChoices = { 5, 10, 15, 20, 30, 45, 60 };
    /// <summary>
    /// Any value outside the allowed choices falls back to 10 seconds. This guards against
    /// hand-edited config files.
    /// </summary>
    public static int ValidConnectionTimeout(int seconds) =>
        Array.IndexOf(ConnectionTimeoutChoices, seconds) >= 0 ? seconds : 10;

    /// <summary>Modem lights strip under the terminal.</summary>
    public bool ShowModemLights { get; set; } = true;

    /// <summary>Emulated baud — paces the whole byte path. 0 = unlimited.</summary>
    public int EmulatedBaud { get; set; }

    /// <summary>Key click sounds.</summary>
    public bool KeyClicksEnabled { get; set; }
    public int KeyClickVolume { get; set; } = 3;

    // Phonebook
    public bool BoardNotifications { get; set; }
    public int TotalCalls { get; set; }

    /// <summary>
    /// The default is view mode 1, not 0.
    /// </summary>
    public int PhonebookViewMode { get; set; } = 1;

    // Quick connect slots
    public string? QuickConnect1Id { get; set; }
    public string? QuickConnect2Id { get; set; }
    public string? QuickConnect3Id { get; set; }
    public string? QuickConnect4Id { get; set; }

    /// <summary>CRT display settings (curvature, scanlines, color).</summary>
    public CrtSettings Crt { get; set; } = new();

    // Multi-window
    public bool MultiWindow { get; set; } = true;
    public bool LinkedWindows { get; set; } = true;

    // Terminal cursor hidden by the user.
    public bool UserHideCursor { get; set; }

    // Diagnostic mode and the values saved with it.
    public bool DiagMode { get; set; }
    public string? LastCpInput { get; set; }
    public string? LastCpOutput { get; set; }
    public string? LastConnectionUuid { get; set; }

    public static string GetDefaultDownloadDir()
    {
        // This returns a path only and does not create the directory.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            "TERMinator");
    }

    public static string GetAppDataDir()
    {
        // %APPDATA%\TERMinator.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TERMinator");
        // Creates the directory on every call, so callers can write into it at once. This does
        // nothing if it already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }
}
