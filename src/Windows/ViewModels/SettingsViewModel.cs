/*
 * Backs a WPF settings window by holding an editable copy of each stored setting as observable
 * properties. LoadFromSettings fills them from SettingsService.Settings, and nothing is written
 * back until Save runs. Index properties bind to the option arrays declared here and are turned
 * into stored values (phosphor name, baud rate, timeout seconds, cache megabytes) on load and
 * save, with fallbacks when a stored value is not listed. Cancel reloads from the stored settings,
 * discarding edits. The soundtrack and game-module cache panels query App.AudioService and
 * TraceModules for sizes and rows. The host window subscribes to the events and supplies
 * TraceFilesInUse, which every cache deletion passes on.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;

    /// <summary>
    /// Starts as the first FontOptions entry until LoadFromSettings overwrites it.
    /// </summary>
    [ObservableProperty] private string _defaultFont = "Codepage 437 English";
    /// <summary>
    /// Index into ScreenModes; it is stored as-is, with no clamping on save.
    /// </summary>
    [ObservableProperty] private int _defaultScreenMode;
    [ObservableProperty] private bool _fontSmoothing;
    [ObservableProperty] private bool _rainwireGraphicalWindows = true;
    [ObservableProperty] private bool _boardNotifications;
    /// <summary>
    /// Index into ConnectionTimeoutOptions, which lines up one-to-one with
    /// AppSettings.ConnectionTimeoutChoices.
    /// </summary>
    [ObservableProperty] private int _connectionTimeoutIndex = 1;
    [ObservableProperty] private bool _showBootSequence = true;
    [ObservableProperty] private bool _screensaverEnabled = true;
    [ObservableProperty] private bool _homeSideBySide;
    [ObservableProperty] private int _phosphorIndex;
    [ObservableProperty] private int _emulatedBaudIndex;
    [ObservableProperty] private bool _showModemLights = true;
    [ObservableProperty] private bool _keyClicksEnabled;
    /// <summary>
    /// Scale of 0 to 10 in ten-percent steps: 3 shows as "30%" through OnKeyClickVolumeChanged.
    /// </summary>
    [ObservableProperty] private int _keyClickVolume = 3;
    [ObservableProperty] private string _keyClickVolumeDisplay = "30%";

    // File Transfer
    [ObservableProperty] private string _downloadDirectory = string.Empty;
    [ObservableProperty] private bool _autoDetectZmodem = true;

    // Soundtrack
    [ObservableProperty] private bool _soundtrackEnabled = true;
    /// <summary>
    /// Index into CacheLimits and CacheLimitValues, not a megabyte count.
    /// </summary>
    [ObservableProperty] private int _soundtrackCacheLimitIndex;
    [ObservableProperty] private string _cacheSizeDisplay = "0 MB";

    // Game modules
    [ObservableProperty] private bool _traceEnabled = true;
    [ObservableProperty] private int _traceCacheLimitIndex;
    [ObservableProperty] private string _traceCacheDisplay = "0 KB";

    /// <summary>The cached game modules, one row each, for the cache disclosure.</summary>
    public ObservableCollection<TraceCacheRow> TraceCacheItems { get; } = new();

    /// <summary>
    /// The cache disclosure button's label — shown when the cache is collapsed,
    /// hidden while it's open.
    /// </summary>
    public string TraceCacheToggleText =>
        TraceCacheExpanded ? "HIDE" : $"SHOW ({TraceCacheItems.Count})";

    /// <summary>
    /// Expands or collapses the cached game modules.
    /// </summary>
    [RelayCommand]
    private void ToggleTraceCache() => TraceCacheExpanded = !TraceCacheExpanded;

    /// <summary>
    /// TraceCacheToggleText reads this flag, so a change here must also raise a notification for
    /// the label.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TraceCacheToggleText))]
    private bool _traceCacheExpanded;

    /// <summary>
    /// File names the running session currently reads as trace modules, so a
    /// cache deletion can leave those alone.
    /// </summary>
    public Func<IReadOnlyCollection<string>>? TraceFilesInUse { get; set; }

    // Session Logging
    [ObservableProperty] private bool _enableSessionLogging;
    [ObservableProperty] private string _logDirectory = string.Empty;

    public string[] PhosphorModes { get; } = { "Color", "Green", "Amber", "White" };
    public string[] FontOptions { get; } =
    {
        "Codepage 437 English", "P0T NOoDLE", "mO'sOul", "MicroKnight Plus",
        "Topaz Plus", "MicroKnight", "Topaz"
    };
    public string[] ScreenModes { get; } =
    {
        "80x25 (Standard)", "80x30", "80x40", "80x50",
        "132x25", "132x30", "132x40", "132x50", "132x60",
        "C64 40x25 (PETSCII)", "C128 40x25 (PETSCII)", "C128 80x25 (PETSCII)"
    };
    /// <summary>
    /// Built from the same choices array, so label i always describes ConnectionTimeoutChoices[i].
    /// </summary>
    public string[] ConnectionTimeoutOptions { get; } =
        AppSettings.ConnectionTimeoutChoices.Select(n => $"{n} seconds").ToArray();

    /// <summary>
    /// Label i describes ModemSpeeds.Rates[i]; EmulatedBaudIndex relies on that alignment.
    /// </summary>
    public string[] BaudRates { get; } =
        ModemSpeeds.Rates.Select(ModemSpeeds.Label).ToArray();

    /// <summary>
    /// Parallel to CacheLimitValues: index 1 is both "250 MB" and 250.
    /// </summary>
    public string[] CacheLimits { get; } = { "100 MB", "250 MB", "500 MB" };
    private static readonly int[] CacheLimitValues = { 100, 250, 500 };

    public event Action? SaveRequested;
    public event Action? CancelRequested;
    public event Action? CrtSettingsRequested;
    public event Action? ScreensaverTestRequested;

    /// <summary>
    /// The user picked a different phosphor in Settings, so the change can be
    /// previewed while the Settings window is still open.
    /// </summary>
    public event Action<string>? PhosphorPreviewRequested;

    // Bell properties
    [ObservableProperty] private bool _playBellSound = true;
    /// <summary>
    /// Index into BellSounds and BellDescriptionsList; the initializer is replaced on load.
    /// </summary>
    [ObservableProperty] private int _bellSoundIndex = 28;
    [ObservableProperty] private string _bellDescription = string.Empty;
    [ObservableProperty] private int _bellVolume = 5;
    [ObservableProperty] private string _bellVolumeDisplay = "50%";

    public string[] BellSounds => BellService.BellNames;
    public string[] BellDescriptionsList => BellService.BellDescriptions;

    /// <summary>
    /// Loads immediately, so bindings see stored values from the first read.
    /// </summary>
    public SettingsViewModel(SettingsService settingsService)
    {
        _settingsService = settingsService;
        LoadFromSettings();
    }

    /// <summary>
    /// Re-reads stored settings, dropping unsaved edits and rebuilding both cache displays.
    /// </summary>
    public void Reload()
    {
        LoadFromSettings();
    }

    private void LoadFromSettings()
    {
        // The shared settings object; this method only reads from it.
        var s = _settingsService.Settings;
        PlayBellSound = s.PlayBellSound;
        BellSoundIndex = s.BellSoundIndex;
        // The generated setter runs the change hook only when the value differs, so if the stored
        // index equals the field's current 28, BellDescription would stay empty without this
        // explicit call.
        OnBellSoundIndexChanged(BellSoundIndex);
        BellVolume = s.BellVolume;
        // Called for the same reason: an unchanged volume would leave BellVolumeDisplay stale.
        OnBellVolumeChanged(BellVolume);

        DefaultFont = s.DefaultFont;
        DefaultScreenMode = s.DefaultScreenMode;
        FontSmoothing = s.FontSmoothing;
        RainwireGraphicalWindows = s.RainwireGraphicalWindows;
        BoardNotifications = s.BoardNotifications;
        // IndexOf returns -1 if the validated value is not in the choices; Save clamps that to
        // index 0.
        ConnectionTimeoutIndex = Array.IndexOf(AppSettings.ConnectionTimeoutChoices,
            AppSettings.ValidConnectionTimeout(s.ConnectionTimeoutSeconds));
        ShowBootSequence = s.ShowBootSequence;
        ScreensaverEnabled = s.ScreensaverEnabled;
        HomeSideBySide = s.HomeSideBySide;
        // An unlisted phosphor falls back to index 0 ("Color"). A changed index also raises
        // PhosphorPreviewRequested through OnPhosphorIndexChanged.
        PhosphorIndex = Math.Max(0, Array.IndexOf(PhosphorModes, s.Phosphor));
        // An unlisted baud rate falls back to the first entry of ModemSpeeds.Rates.
        EmulatedBaudIndex = Math.Max(0, Array.IndexOf(ModemSpeeds.Rates, s.EmulatedBaud));
        ShowModemLights = s.ShowModemLights;
        KeyClicksEnabled = s.KeyClicksEnabled;
        KeyClickVolume = s.KeyClickVolume;
        // Forces the percent label, since the setter skips the hook when the value is unchanged.
        OnKeyClickVolumeChanged(KeyClickVolume);

        DownloadDirectory = s.DownloadDirectory;
        AutoDetectZmodem = s.AutoDetectZmodem;

        SoundtrackEnabled = s.SoundtrackEnabled;
        // A stored limit not in CacheLimitValues gives -1, which is replaced on the next line.
        SoundtrackCacheLimitIndex = Array.IndexOf(CacheLimitValues, s.SoundtrackCacheLimitMb);
        if (SoundtrackCacheLimitIndex < 0) SoundtrackCacheLimitIndex = 1; // default 250 MB
        UpdateCacheSizeDisplay();

        TraceEnabled = s.TraceEnabled;
        TraceCacheLimitIndex = Array.IndexOf(CacheLimitValues, s.TraceCacheLimitMb);
        // Index 2 maps to 500 in CacheLimitValues.
        if (TraceCacheLimitIndex < 0) TraceCacheLimitIndex = 2; // default 500 MB
        // Each load starts with the module list collapsed.
        TraceCacheExpanded = false;
        UpdateTraceCacheDisplay();

        EnableSessionLogging = s.EnableSessionLogging;
        LogDirectory = s.LogDirectory;
    }

    [RelayCommand]
    private void Save()
    {
        // Every field is copied into the shared settings object before it is persisted.
        var s = _settingsService.Settings;
        s.PlayBellSound = PlayBellSound;
        s.BellSoundIndex = BellSoundIndex;
        s.BellVolume = BellVolume;

        s.DefaultFont = DefaultFont;
        s.DefaultScreenMode = DefaultScreenMode;
        s.FontSmoothing = FontSmoothing;
        s.RainwireGraphicalWindows = RainwireGraphicalWindows;
        s.BoardNotifications = BoardNotifications;
        // The clamp covers the -1 that LoadFromSettings can produce for an unmatched timeout.
        s.ConnectionTimeoutSeconds =
            AppSettings.ConnectionTimeoutChoices[Math.Clamp(ConnectionTimeoutIndex, 0,
                AppSettings.ConnectionTimeoutChoices.Length - 1)];
        s.ShowBootSequence = ShowBootSequence;
        s.ScreensaverEnabled = ScreensaverEnabled;
        s.HomeSideBySide = HomeSideBySide;
        // Stores the phosphor name, not the index.
        s.Phosphor = PhosphorModes[Math.Clamp(PhosphorIndex, 0, PhosphorModes.Length - 1)];
        s.EmulatedBaud = ModemSpeeds.Rates[Math.Clamp(EmulatedBaudIndex, 0, ModemSpeeds.Rates.Length - 1)];
        s.ShowModemLights = ShowModemLights;
        s.KeyClicksEnabled = KeyClicksEnabled;
        s.KeyClickVolume = KeyClickVolume;

        s.DownloadDirectory = DownloadDirectory;
        s.AutoDetectZmodem = AutoDetectZmodem;

        s.SoundtrackEnabled = SoundtrackEnabled;
        // An out-of-range index stores 100 MB here, while an unmatched value on load selects 250
        // MB.
        s.SoundtrackCacheLimitMb = SoundtrackCacheLimitIndex >= 0 && SoundtrackCacheLimitIndex < CacheLimitValues.Length
            ? CacheLimitValues[SoundtrackCacheLimitIndex] : 100;

        s.TraceEnabled = TraceEnabled;
        s.TraceCacheLimitMb = TraceCacheLimitIndex >= 0 && TraceCacheLimitIndex < CacheLimitValues.Length
            ? CacheLimitValues[TraceCacheLimitIndex] : 500;

        s.EnableSessionLogging = EnableSessionLogging;
        s.LogDirectory = LogDirectory;

        // Persists first, then lets the host react, for example by closing.
        _settingsService.Save();
        SaveRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Reloading also resets PhosphorIndex. If it differs from the stored value, the preview
        // event fires again with the stored phosphor, which reverts a live preview.
        LoadFromSettings();
        CancelRequested?.Invoke();
    }

    [RelayCommand]
    private void TestBellSound()
    {
        // Maps the 0 to 10 scale to 0 to 1: 5 becomes 0.5.
        float vol = Math.Clamp(BellVolume / 10f, 0f, 1f);
        App.BellService.PlayBell(BellSoundIndex, vol);
    }

    [RelayCommand]
    private void OpenCrtSettings() => CrtSettingsRequested?.Invoke();

    [RelayCommand]
    private void TestScreensaver() => ScreensaverTestRequested?.Invoke();

    /// <summary>
    /// Passes the raw 0 to 10 value; KeyClickService does its own scaling.
    /// </summary>
    [RelayCommand]
    private void TestKeyClick() => App.KeyClickService.PlayPreview(KeyClickVolume);

    [RelayCommand]
    private void BrowseDownloadDir()
    {
        // An empty setting opens the dialog at the app's default download folder.
        var dialog = new OpenFolderDialog
        {
            Title = "Select Download Directory",
            InitialDirectory = string.IsNullOrEmpty(DownloadDirectory)
                ? AppSettings.GetDefaultDownloadDir() : DownloadDirectory,
        };
        // ShowDialog returns bool?, so only an explicit true changes the directory.
        if (dialog.ShowDialog() == true)
        {
            DownloadDirectory = dialog.FolderName;
        }
    }

    [RelayCommand]
    private void ClearSoundtrackCache()
    {
        // Clears first so the refreshed size reflects the deletion.
        App.AudioService.ClearCache();
        UpdateCacheSizeDisplay();
    }

    /// <summary>
    /// Lets the host refresh both cache panels, for example after downloads change them.
    /// </summary>
    public void RefreshCacheSize()
    {
        UpdateCacheSizeDisplay();
        UpdateTraceCacheDisplay();
    }

    [RelayCommand]
    private void ClearTraceCache()
    {
        // Leave in-use modules alone.
        var inUse = TraceFilesInUse?.Invoke() ?? Array.Empty<string>();
        // The in-use names go with the clear so modules the session is reading are kept.
        TraceModules.ClearCache(inUse.ToArray());
        UpdateTraceCacheDisplay();
    }

    /// <summary>
    /// Removes one module from the game module cache — the × on its row.
    /// Leaves in-use modules alone.
    /// </summary>
    private void DeleteTraceCacheEntry(string path)
    {
        // The delegate is asked again at delete time, so the in-use list is current rather than
        // the one captured when the row was built.
        TraceModules.DeleteCached(path, TraceFilesInUse?.Invoke() ?? Array.Empty<string>());
        UpdateTraceCacheDisplay();
    }

    /// <summary>
    /// Refreshes both the total and the per-module rows together.
    /// </summary>
    private void UpdateTraceCacheDisplay()
    {
        // Total size and count come from separate calls; the rows below come from ListCache.
        long size = TraceModules.GetCacheSize();
        int count = TraceModules.GetCachedModuleCount();
        // Three modules totalling 2,621,440 bytes read "2.5 MB (3 modules)"; a count of 1 drops
        // the "s".
        TraceCacheDisplay = $"{FormatCacheBytes(size)} ({count} module{(count == 1 ? "" : "s")})";

        // The in-use set is taken once per refresh, so each row's busy state is fixed until the
        // next refresh.
        var inUse = TraceFilesInUse?.Invoke() ?? Array.Empty<string>();
        TraceCacheItems.Clear();
        foreach (var entry in TraceModules.ListCache())
        {
            bool busy = TraceModules.IsInUse(entry.Path, inUse);
            string path = entry.Path;
            // Each row's delete command disables itself for in-use modules, because its CanExecute
            // returns !busy.
            TraceCacheItems.Add(new TraceCacheRow(
                DescribeTraceCacheEntry(entry, busy),
                new RelayCommand(() => DeleteTraceCacheEntry(path), () => !busy)));
        }
        // The collection count feeds the toggle label, so it must be re-announced after
        // rebuilding.
        OnPropertyChanged(nameof(TraceCacheToggleText));
    }

    /// <summary>
    /// The threshold is 1 MiB: 1,572,864 bytes gives "1.5 MB", and 512,000 gives "500 KB".
    /// </summary>
    private static string FormatCacheBytes(long bytes) =>
        bytes >= 1_048_576 ? $"{bytes / (double)(1024 * 1024):F1} MB" : $"{bytes / 1024.0:F0} KB";

    /// <summary>One cached module, described for a row of the game module cache.</summary>
    private static string DescribeTraceCacheEntry(TraceModules.CacheEntry entry, bool inUse)
    {
        // Imported entries list their name, "your file", size, how many boards are granted and
        // usage, joined by " · ".
        if (entry.Imported)
            return string.Join(" · ", entry.Name ?? "Imported file", "your file",
                FormatCacheBytes(entry.Size),
                entry.GrantCount == 1 ? "1 board allowed" : $"{entry.GrantCount} boards allowed",
                inUse ? "in use" : FormatLastUsed(entry.LastUsedUtc));

        // Other entries list the module id, game or data, size, an optional board name and usage,
        // such as "Unknown · game · 12 KB · used today".
        var parts = new List<string>
        {
            entry.ModuleId ?? "Unknown",
            entry.IsAsset ? "data" : "game",
            FormatCacheBytes(entry.Size),
        };
        if (entry.Bbs != null) parts.Add(entry.Bbs);
        parts.Add(inUse ? "in use" : FormatLastUsed(entry.LastUsedUtc));
        return string.Join(" · ", parts);
    }

    private static string FormatLastUsed(DateTime utc)
    {
        // Counted in local calendar days from a UTC timestamp.
        var local = utc.ToLocalTime();
        // Compares local calendar dates, not elapsed hours. A timestamp from today, or one in the
        // future, gives a result of zero or less.
        int days = (DateTime.Today - local.Date).Days;
        if (days <= 0) return "used today";
        if (days == 1) return "used yesterday";
        // At 30 days or more it shows the date, formatted with invariant culture so month names do
        // not vary by locale.
        if (days < 30) return $"used {days} days ago";
        return $"used {local.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    private void UpdateCacheSizeDisplay()
    {
        long bytes = App.AudioService.GetCacheSize();
        // Uses the same 1 MiB threshold as FormatCacheBytes: 0 bytes shows "0 KB".
        CacheSizeDisplay = bytes < 1024 * 1024
            ? $"{bytes / 1024.0:F0} KB"
            : $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    [RelayCommand]
    private void BrowseLogDir()
    {
        // An empty setting opens the dialog at a "logs" folder under the app data directory.
        var dialog = new OpenFolderDialog
        {
            Title = "Select Log Directory",
            InitialDirectory = string.IsNullOrEmpty(LogDirectory)
                ? Path.Combine(AppSettings.GetAppDataDir(), "logs") : LogDirectory,
        };
        if (dialog.ShowDialog() == true)
        {
            LogDirectory = dialog.FolderName;
        }
    }

    partial void OnBellSoundIndexChanged(int value)
    {
        // An out-of-range index leaves the previous description in place.
        if (value >= 0 && value < BellService.BellDescriptions.Length)
            BellDescription = BellService.BellDescriptions[value];
    }

    partial void OnBellVolumeChanged(int value)
    {
        // Volume 0 to 10 is shown as a percent: 7 becomes "70%".
        BellVolumeDisplay = $"{value * 10}%";
    }

    /// <summary>
    /// This runs on every index change, including loads and cancels, and clamps so a bad index
    /// still previews a real mode.
    /// </summary>
    partial void OnPhosphorIndexChanged(int value) =>
        PhosphorPreviewRequested?.Invoke(PhosphorModes[Math.Clamp(value, 0, PhosphorModes.Length - 1)]);

    /// <summary>
    /// Keeps the percent label matched to the 0 to 10 volume.
    /// </summary>
    partial void OnKeyClickVolumeChanged(int value)
    {
        KeyClickVolumeDisplay = $"{value * 10}%";
    }
}
