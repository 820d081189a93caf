/*
 * Holds an editable copy of the persisted application settings for a settings form and writes it
 * back on save. LoadFromSettings copies each stored value into an observable property, turning
 * stored values into combo-box indexes. Save maps those indexes back, clamping them, and persists
 * through the settings service. The host handles the events raised here for saving, cancelling,
 * folder browsing, CRT settings, screensaver testing and phosphor preview. The soundtrack and
 * trace cache displays are rebuilt from the cache services after every clear, delete or refresh,
 * and the trace list uses the host's in-use callback to lock entries.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.ObjectModel;

namespace TERMinator.Linux.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// LoadFromSettings reads this same settings object and Save changes it in place, so form
        /// edits reach it only when Save runs.
        /// </summary>
        private readonly SettingsService _settingsService;

        /// <summary>One entry in the Trace Cache list: display text plus a tap-to-delete
        /// command.</summary>
        public ObservableCollection<TraceCacheRow> TraceCacheItems { get; } = new();

        /// <summary>Live list of trace file paths currently in use; those entries are
        /// shown as in use and kept from being deleted or cleared.</summary>
        public Func<IReadOnlyCollection<string>>? TraceFilesInUse { get; set; }

        /// <summary>
        /// The screen mode is stored as its position in ScreenModes, with no mapping or clamping,
        /// so reordering that list changes what every saved value means.
        /// </summary>
        [ObservableProperty]
        private int _defaultScreenMode;
        [ObservableProperty]
        private bool _fontSmoothing;
        [ObservableProperty]
        private bool _boardNotifications;
        [ObservableProperty]
        private bool _homeSideBySide;
        [ObservableProperty]
        private int _phosphorIndex;
        [ObservableProperty]
        private int _emulatedBaudIndex;
        [ObservableProperty]
        private bool _keyClicksEnabled;
        [ObservableProperty]
        private int _soundtrackCacheLimitIndex;

        /// <summary>
        /// This is an index into CacheLimitValues. LoadFromSettings falls back to 2 (500 MB) when
        /// the stored limit is not one of the listed values.
        /// </summary>
        [ObservableProperty]
        private int _traceCacheLimitIndex;

        /// <summary>
        /// LoadFromSettings resets this to collapsed, so reopening or cancelling starts with the
        /// list hidden.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TraceCacheToggleText))]
        private bool _traceCacheExpanded;

        /// <summary>
        /// Only TraceCacheExpanded notifies this property automatically, and
        /// UpdateTraceCacheDisplay refreshes it when the row count changes. For example, three rows
        /// while collapsed shows "SHOW (3)".
        /// </summary>
        public string TraceCacheToggleText => TraceCacheExpanded
            ? "HIDE"
            : $"SHOW ({TraceCacheItems.Count})";

        [RelayCommand]
        private void ToggleTraceCache() => TraceCacheExpanded = !TraceCacheExpanded;
        [ObservableProperty]
        private bool _enableSessionLogging;
        public string[] PhosphorModes { get; } = { "Color", "Green", "Amber", "White" };
        /// <summary>
        /// The labels follow the order of ModemSpeeds.Rates, so EmulatedBaudIndex selects from both
        /// arrays and Save can map the chosen label back to its rate.
        /// </summary>
        public string[] BaudRates { get; } = ModemSpeeds.Rates.Select(ModemSpeeds.Label).ToArray();

        public event Action? SaveRequested;
        public event Action? CancelRequested;
        /// <summary>
        /// The handler gets a dialog title and a starting folder and returns the chosen path or
        /// null. With several handlers attached, the delegate returns the last one's result.
        /// </summary>
        public event Func<string, string, Task<string?>>? BrowseFolderRequested;
        public event Action? CrtSettingsRequested;
        public event Action? ScreensaverTestRequested;
        /// <summary>Requests a live preview of a phosphor mode: "Color", "Green",
        /// "Amber", or "White". Fires as the selection is changed, before saving.</summary>
        public event Action<string>? PhosphorPreviewRequested;

        /// <summary>
        /// Reloads the form from the persisted settings, discarding any unsaved edits.
        /// </summary>
        public void Reload() => LoadFromSettings();

        public string[] BellSounds => BellService.BellNames;
        public string[] BellDescriptionsList => BellService.BellDescriptions;

        [ObservableProperty]
        private bool _playBellSound = true;

        /// <summary>
        /// LoadFromSettings replaces this with the stored index before the form is shown.
        /// </summary>
        [ObservableProperty]
        private int _bellSoundIndex = 28;

        [ObservableProperty]
        private string _bellDescription = string.Empty;

        [ObservableProperty]
        private int _bellVolume = 5;

        [ObservableProperty]
        private string _bellVolumeDisplay = "50%";

        [ObservableProperty]
        private string _defaultFont = "Codepage 437 English";
        [ObservableProperty]
        private int _connectionTimeoutIndex = 1; // default: Models.AppSettings.ConnectionTimeoutChoices[1]
        [ObservableProperty]
        private bool _rainwireGraphicalWindows = true;
        [ObservableProperty]
        private bool _showBootSequence = true;
        [ObservableProperty]
        private bool _screensaverEnabled = true;

        [ObservableProperty]
        private bool _showModemLights = true;

        [ObservableProperty]
        private int _keyClickVolume = 3;

        [ObservableProperty]
        private string _keyClickVolumeDisplay = "30%";

        [ObservableProperty]
        private string _downloadDirectory = string.Empty;

        [ObservableProperty]
        private bool _autoDetectZmodem = true;

        [ObservableProperty]
        private bool _soundtrackEnabled = true;

        [ObservableProperty]
        private string _cacheSizeDisplay = "0 MB";

        [ObservableProperty]
        private bool _traceEnabled = true;

        [ObservableProperty]
        private string _traceCacheDisplay = "0 KB";

        [ObservableProperty]
        private string _logDirectory = string.Empty;

        /// <summary>The timeout choices in seconds (Models.AppSettings.ConnectionTimeoutChoices).</summary>
        public string[] ConnectionTimeoutOptions { get; } =
            Models.AppSettings.ConnectionTimeoutChoices.Select(n => $"{n} seconds").ToArray();

        /// <summary>
        /// DefaultFont is stored as the name itself rather than an index, so a stored font that is
        /// not in this list is kept and saved unchanged.
        /// </summary>
        public string[] FontOptions { get; } = { "Codepage 437 English", "P0T NOoDLE", "mO'sOul", "MicroKnight Plus", "Topaz Plus", "MicroKnight", "Topaz" };

        /// <summary>Display labels in combo-box order.</summary>
        public string[] ScreenModes { get; } =
        {
            "80x25 (Standard)",
            "80x30",
            "80x40",
            "80x50",
            "132x25",
            "132x30",
            "132x40",
            "132x50",
            "132x60",
            "C64 40x25 (PETSCII)",
            "C128 40x25 (PETSCII)",
            "C128 80x25 (PETSCII)"
        };

        /// <summary>
        /// These labels run parallel to CacheLimitValues, and both cache limit indexes select from
        /// the pair, so the two arrays must keep the same length and order.
        /// </summary>
        public string[] CacheLimits { get; } = { "100 MB", "250 MB", "500 MB" };

        private static readonly int[] CacheLimitValues = { 100, 250, 500 };

        public SettingsViewModel(SettingsService settingsService)
        {
            _settingsService = settingsService;
            // This runs before any handler can subscribe, so the initial phosphor assignment
            // raises no preview.
            LoadFromSettings();
        }

        private void LoadFromSettings()
        {
            var s = _settingsService.Settings;
            PlayBellSound = s.PlayBellSound;
            BellSoundIndex = s.BellSoundIndex;
            OnBellSoundIndexChanged(BellSoundIndex); // Manually trigger for initial load
            BellVolume = s.BellVolume;
            OnBellVolumeChanged(BellVolume);

            DefaultFont = s.DefaultFont;
            DefaultScreenMode = s.DefaultScreenMode;
            // The stored seconds pass through ValidConnectionTimeout before the lookup, and Save
            // clamps this index when mapping it back.
            ConnectionTimeoutIndex = Array.IndexOf(Models.AppSettings.ConnectionTimeoutChoices,
                Models.AppSettings.ValidConnectionTimeout(s.ConnectionTimeoutSeconds));
            FontSmoothing = s.FontSmoothing;
            RainwireGraphicalWindows = s.RainwireGraphicalWindows;
            BoardNotifications = s.BoardNotifications;
            ShowBootSequence = s.ShowBootSequence;
            ScreensaverEnabled = s.ScreensaverEnabled;
            HomeSideBySide = s.HomeSideBySide;
            // An unrecognised stored phosphor or baud rate makes IndexOf return -1, which Math.Max
            // turns into the first entry, so an unknown phosphor loads as "Color". Changing
            // PhosphorIndex here also raises PhosphorPreviewRequested, which is how Cancel reverts
            // a previewed phosphor.
            PhosphorIndex = Math.Max(0, Array.IndexOf(PhosphorModes, s.Phosphor));
            EmulatedBaudIndex = Math.Max(0, Array.IndexOf(ModemSpeeds.Rates, s.EmulatedBaud));
            ShowModemLights = s.ShowModemLights;
            KeyClicksEnabled = s.KeyClicksEnabled;
            KeyClickVolume = s.KeyClickVolume;
            OnKeyClickVolumeChanged(KeyClickVolume); // Manually trigger for initial load
            DownloadDirectory = s.DownloadDirectory;
            AutoDetectZmodem = s.AutoDetectZmodem;
            SoundtrackEnabled = s.SoundtrackEnabled;
            // A stored 300 MB limit, for example, is not in CacheLimitValues, so the index becomes
            // -1 and then 1 (250 MB), and the next Save writes 250.
            SoundtrackCacheLimitIndex = Array.IndexOf(CacheLimitValues, s.SoundtrackCacheLimitMb);
            if (SoundtrackCacheLimitIndex < 0) SoundtrackCacheLimitIndex = 1; // Default 250 MB
            UpdateCacheSizeDisplay();
            
            TraceEnabled = s.TraceEnabled;
            TraceCacheLimitIndex = Array.IndexOf(CacheLimitValues, s.TraceCacheLimitMb);
            if (TraceCacheLimitIndex < 0) TraceCacheLimitIndex = 2; // Default 500 MB
            TraceCacheExpanded = false;
            UpdateTraceCacheDisplay();
            
            EnableSessionLogging = s.EnableSessionLogging;
            LogDirectory = s.LogDirectory;
        }

        /// <summary>
        /// Copies every field back into the shared settings object, converting indexes to stored
        /// values. It persists before notifying the host.
        /// </summary>
        [RelayCommand]
        private void Save()
        {
            var s = _settingsService.Settings;
            s.PlayBellSound = PlayBellSound;
            s.BellSoundIndex = BellSoundIndex;
            s.BellVolume = BellVolume;
            s.DefaultFont = DefaultFont;
            s.DefaultScreenMode = DefaultScreenMode;
            // Clamping stops an out-of-range index, such as -1 from a cleared combo box, from
            // throwing. The nearest valid choice is saved instead.
            s.ConnectionTimeoutSeconds = Models.AppSettings.ConnectionTimeoutChoices[
                Math.Clamp(ConnectionTimeoutIndex, 0, Models.AppSettings.ConnectionTimeoutChoices.Length - 1)];
            s.FontSmoothing = FontSmoothing;
            s.RainwireGraphicalWindows = RainwireGraphicalWindows;
            s.BoardNotifications = BoardNotifications;
            s.ShowBootSequence = ShowBootSequence;
            s.ScreensaverEnabled = ScreensaverEnabled;
            s.HomeSideBySide = HomeSideBySide;
            s.Phosphor = PhosphorModes[Math.Clamp(PhosphorIndex, 0, PhosphorModes.Length - 1)];
            s.EmulatedBaud = ModemSpeeds.Rates[Math.Clamp(EmulatedBaudIndex, 0, ModemSpeeds.Rates.Length - 1)];
            s.ShowModemLights = ShowModemLights;
            s.KeyClicksEnabled = KeyClicksEnabled;
            s.KeyClickVolume = KeyClickVolume;
            s.DownloadDirectory = DownloadDirectory;
            s.AutoDetectZmodem = AutoDetectZmodem;
            s.SoundtrackEnabled = SoundtrackEnabled;
            // These limits use a range check with a fixed fallback instead of clamping. An
            // out-of-range soundtrack index saves 250 and an out-of-range trace index saves 500.
            s.SoundtrackCacheLimitMb = SoundtrackCacheLimitIndex >= 0 && SoundtrackCacheLimitIndex < CacheLimitValues.Length
                ? CacheLimitValues[SoundtrackCacheLimitIndex] : 250;
            s.TraceEnabled = TraceEnabled;
            s.TraceCacheLimitMb = TraceCacheLimitIndex >= 0 && TraceCacheLimitIndex < CacheLimitValues.Length
                ? CacheLimitValues[TraceCacheLimitIndex] : 500;
            s.EnableSessionLogging = EnableSessionLogging;
            s.LogDirectory = LogDirectory;

            // Persisting first means a SaveRequested handler that closes the window or rereads the
            // settings sees the stored values.
            _settingsService.Save();
            SaveRequested?.Invoke();
        }

        [RelayCommand]
        private void Cancel()
        {
            LoadFromSettings(); // Reset live edits
            CancelRequested?.Invoke();
        }

        [RelayCommand]
        private void OpenCrtSettings() => CrtSettingsRequested?.Invoke();

        [RelayCommand]
        private void TestScreensaver() => ScreensaverTestRequested?.Invoke();

        [RelayCommand]
        private void TestKeyClick()
        {
            // Plays even with the Key Clicks checkbox off, so the slider can be tuned first.
            App.KeyClickService.PlayPreview(KeyClickVolume);
        }

        [RelayCommand]
        private void TestBellSound()
        {
            // Plays regardless of the Bell checkbox, so the sound and volume can be
            // auditioned before committing to "Sound bell on code 07".
            float volume = Math.Clamp(BellVolume / 10f, 0f, 1f);
            // The slider value is divided by ten and clamped to the 0–1 range, so a bell volume of
            // 5 plays at 0.5.
            App.BellService.PlayBell(BellSoundIndex, volume);
        }

        [RelayCommand]
        private async Task BrowseDownloadDir()
        {
            // With no handler attached, nothing happens. An empty setting starts the dialog at the
            // default download folder, and a null result leaves the current directory unchanged.
            if (BrowseFolderRequested != null)
            {
                string currentDir = string.IsNullOrEmpty(DownloadDirectory)
                    ? AppSettings.GetDefaultDownloadDir()
                    : DownloadDirectory;

                string? selectedPath = await BrowseFolderRequested.Invoke("Select Download Directory", currentDir);
                if (selectedPath != null)
                {
                    DownloadDirectory = selectedPath;
                }
            }
        }

        [RelayCommand]
        private void ClearSoundtrackCache()
        {
            App.AudioService.ClearCache();
            // The size is re-read after clearing so the display shows what remains.
            UpdateCacheSizeDisplay();
        }

        /// <summary>
        /// Re-reads the soundtrack and trace caches and updates both displays.
        /// </summary>
        public void RefreshCacheSize()
        {
            UpdateCacheSizeDisplay();
            UpdateTraceCacheDisplay();
        }

        [RelayCommand]
        private void ClearTraceCache()
        {
            // This passes the host's current in-use list, or an empty one when no callback is set.
            TraceModules.ClearCache((TraceFilesInUse?.Invoke() ?? System.Array.Empty<string>()).ToArray());
            UpdateTraceCacheDisplay();
        }

        /// <summary>
        /// Only each row's delete command calls this. The rebuild afterwards removes the row and
        /// updates the totals.
        /// </summary>
        private void DeleteTraceCacheEntry(string path)
        {
            TraceModules.DeleteCached(path, TraceFilesInUse?.Invoke() ?? System.Array.Empty<string>());
            UpdateTraceCacheDisplay();
        }

        /// <summary>
        /// Rebuilds the summary text and the whole row list from TraceModules. Each row is locked
        /// against deletion if its path is reported as in use at rebuild time.
        /// </summary>
        private void UpdateTraceCacheDisplay()
        {
            long size = TraceModules.GetCacheSize();
            int count = TraceModules.GetCachedModuleCount();
            // A count of one reads "(1 module)"; every other count, including zero, is plural.
            TraceCacheDisplay = $"{FormatCacheBytes(size)} ({count} module{(count == 1 ? "" : "s")})";
            var inUse = TraceFilesInUse?.Invoke() ?? Array.Empty<string>();
            TraceCacheItems.Clear();
            foreach (var entry in TraceModules.ListCache())
            {
                // The busy flag is fixed per row, so a row's delete command stays disabled until
                // the next rebuild, even if the file stops being in use meanwhile.
                bool busy = TraceModules.IsInUse(entry.Path, inUse);
                // Copying into a per-iteration local gives each delete lambda its own path.
                string path = entry.Path;
                TraceCacheItems.Add(new TraceCacheRow(
                    DescribeTraceCacheEntry(entry, busy),
                    new RelayCommand(() => DeleteTraceCacheEntry(path), () => !busy)));
            }
            // The toggle label includes the row count, which may have just changed.
            OnPropertyChanged(nameof(TraceCacheToggleText));
        }

        /// <summary>
        /// Sizes below 1048576 bytes show as whole KB, and larger ones as MB with one decimal. For
        /// example, 512000 bytes gives "500 KB" and 3145728 gives "3.0 MB".
        /// </summary>
        private static string FormatCacheBytes(long bytes) => bytes < 1048576
            ? $"{bytes / 1024.0:F0} KB"
            : $"{bytes / 1048576.0:F1} MB";

        /// <summary>Describes a cache entry: imported files by name, size, boards allowed
        /// and last use; downloaded modules by id, kind, size, board and last use.</summary>
        private static string DescribeTraceCacheEntry(TraceModules.CacheEntry entry, bool inUse)
        {
            // Imported entries are labelled "your file" and show how many boards may use them. A
            // missing name falls back to "Imported file".
            if (entry.Imported)
                return string.Join(" · ",
                    entry.Name ?? "Imported file", "your file",
                    FormatCacheBytes(entry.Size),
                    entry.GrantCount == 1 ? "1 board allowed" : $"{entry.GrantCount} boards allowed",
                    inUse ? "in use" : FormatLastUsed(entry.LastUsedUtc));

            var parts = new List<string> { entry.ModuleId ?? "Unknown", entry.IsAsset ? "data" : "game", FormatCacheBytes(entry.Size) };
            // The board is listed only when the entry records one.
            if (entry.Bbs != null) parts.Add(entry.Bbs);
            parts.Add(inUse ? "in use" : FormatLastUsed(entry.LastUsedUtc));
            return string.Join(" · ", parts);
        }

        /// <summary>Describes when a trace module was last used: relative to today for
        /// recent ones, an absolute date once they're 30 days or more stale.</summary>
        private static string FormatLastUsed(DateTime utc)
        {
            // Days are counted between local calendar dates rather than as elapsed time, so
            // something used late last evening reads "used yesterday". A later-than-today
            // timestamp gives zero or fewer days and reads "used today". Twenty-nine days reads
            // "used 29 days ago", and 30 switches to the date. That date is formatted with the
            // invariant culture, so it is the same in every locale.
            var local = utc.ToLocalTime();
            int days = (DateTime.Today - local.Date).Days;
            if (days <= 0) return "used today";
            if (days == 1) return "used yesterday";
            if (days < 30) return $"used {days} days ago";
            return "used " + local.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void UpdateCacheSizeDisplay()
        {
            long size = App.AudioService.GetCacheSize();
            // This uses the same thresholds and format as FormatCacheBytes.
            CacheSizeDisplay = size < 1048576 ? $"{size / 1024.0:F0} KB" : $"{size / 1048576.0:F1} MB";
        }

        [RelayCommand]
        private async Task BrowseLogDir()
        {
            if (BrowseFolderRequested != null)
            {
                // It works like BrowseDownloadDir, except that an empty setting starts the dialog
                // at the "logs" folder under the app data directory.
                string currentDir = string.IsNullOrEmpty(LogDirectory)
                    ? System.IO.Path.Combine(AppSettings.GetAppDataDir(), "logs")
                    : LogDirectory;

                string? selectedPath = await BrowseFolderRequested.Invoke("Select Log Directory", currentDir);
                if (selectedPath != null)
                    LogDirectory = selectedPath;
            }
        }

        partial void OnBellSoundIndexChanged(int value)
        {
            // An out-of-range index keeps the previous description instead of throwing.
            if (value >= 0 && value < BellService.BellDescriptions.Length)
            {
                BellDescription = BellService.BellDescriptions[value];
            }
        }

        partial void OnBellVolumeChanged(int value)
        {
            BellVolumeDisplay = $"{value * 10}%"; // Convert 0-10 to 0-100%
        }

        partial void OnPhosphorIndexChanged(int value)
        {
            // This fires on every index change, including reloads. The clamp maps -1 to "Color".
            PhosphorPreviewRequested?.Invoke(PhosphorModes[Math.Clamp(value, 0, PhosphorModes.Length - 1)]);
        }

        partial void OnKeyClickVolumeChanged(int value)
        {
            KeyClickVolumeDisplay = $"{value * 10}%"; // Convert 0-10 to 0-100%
        }
    }
}
