using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

/// <summary>
/// Per-key merge of settings.json: a top-level key this window changed overwrites disk, and any
/// other key keeps the disk value.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    private readonly string _filePath;
    private DateTime _stamp;

    // What this session last saw on disk: the JSON object and, per top-level
    // key, the serialized value. On save, keys edited here are compared against
    // this and written; keys that other windows changed on disk since then are
    // preserved.
    private JsonObject _baseline = [];

    public AppSettings Settings { get; private set; } = new();

    public SettingsService()
    {
        _filePath = Path.Combine(AppSettings.GetAppDataDir(), "settings.json");
        Load();
    }

    public void Load()
    {
        using (AppDataLock.Acquire())
        {
            // A missing file gives new-install defaults; an unreadable one gives plain AppSettings
            // defaults.
            Settings = ReadFile() ?? NewInstallSettings();
            Normalize(Settings);
            _baseline = ToNode(Settings);
            _stamp = AppDataLock.Stamp(_filePath);
            // One-time migration: the cache limit is raised only if still 250 MB, so custom values
            // stay. The flag is saved so it never runs again.
            if (!Settings.TraceCache500Done)
            {
                if (Settings.TraceCacheLimitMb == 250)
                    Settings.TraceCacheLimitMb = 500;
                Settings.TraceCache500Done = true;
                SaveLocked();
            }
        }
    }

    /// <summary>Save settings from any window, merged with what other windows
    /// changed on disk meanwhile (keys edited here win): no window can clobber
    /// another's setting.</summary>
    public void Save()
    {
        using (AppDataLock.Acquire())
            SaveLocked();
    }

    /// <summary>Change this window's settings under the shared lock, so no
    /// other window overwrites them with stale values; changes another window
    /// already saved to a key this window hasn't touched come through.</summary>
    public void Update(Action<AppSettings> change)
    {
        using (AppDataLock.Acquire())
        {
            RefreshLocked();
            change(Settings);
            SaveLocked();
        }
    }

    /// <summary>Reload from disk if another process changed the file; true if it did.</summary>
    public bool ReloadIfChanged()
    {
        if (AppDataLock.Stamp(_filePath) == _stamp) return false;
        using (AppDataLock.Acquire())
            RefreshLocked();
        return true;
    }

    private void RefreshLocked()
    {
        var disk = ReadFileNode();
        if (disk == null) return;
        // Keys edited here keep my value; keys other windows changed on disk
        // are taken from disk.
        var mine = ToNode(Settings);
        foreach (var (key, node) in mine)
        {
            // A key absent from the baseline compares against null, so it counts as edited.
            if (!JsonNode.DeepEquals(node, _baseline[key]))
                disk[key] = node?.DeepClone();
        }
        // Disk with our edits overlaid. CopyInto fills the existing Settings object instead of
        // replacing it.
        var fresh = JsonSerializer.Deserialize<AppSettings>(disk, JsonOptions);
        if (fresh != null)
        {
            Normalize(fresh);
            CopyInto(Settings, fresh);
        }
        // The baseline is the file as now on disk, so our unsaved edits still differ from it and
        // keep winning.
        _baseline = ReadFileNode() ?? ToNode(Settings);
        _stamp = AppDataLock.Stamp(_filePath);
    }

    // Caller holds the lock and has refreshed from disk if needed
    private void SaveLocked()
    {
        var mine = ToNode(Settings);
        var disk = ReadFileNode() ?? new JsonObject();
        foreach (var (key, node) in mine)
        {
            // Edited here or missing on disk: ours wins
            if (!JsonNode.DeepEquals(node, _baseline[key]))
                disk[key] = node?.DeepClone();
        }
        // Guarantees every current property is written, even when an old file lacks the key.
        foreach (var (key, node) in mine)
        {
            if (!disk.ContainsKey(key))
                disk[key] = node?.DeepClone();
        }
        AppDataLock.WriteAtomic(_filePath, disk.ToJsonString(JsonOptions));
        // Only changes made after this write will count as edited on the next save.
        _baseline = (JsonObject)disk.DeepClone();
        _stamp = AppDataLock.Stamp(_filePath);
    }

    private AppSettings? ReadFile()
    {
        try
        {
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new AppSettings()
                : null;
        }
        catch
        {
            return new AppSettings();
        }
    }

    private JsonObject? ReadFileNode()
    {
        try
        {
            // A JSON root that is not an object gives null, handled like a missing file.
            return File.Exists(_filePath)
                ? JsonNode.Parse(File.ReadAllText(_filePath)) as JsonObject
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static JsonObject ToNode(AppSettings settings) =>
        JsonSerializer.SerializeToNode(settings, JsonOptions) as JsonObject ?? new JsonObject();

    private static AppSettings NewInstallSettings()
    {
        var s = new AppSettings();
        s.DownloadDirectory = AppSettings.GetDefaultDownloadDir();
        s.HomeSideBySide = true;
        return s;
    }

    private static void Normalize(AppSettings settings)
    {
        if (string.IsNullOrEmpty(settings.DownloadDirectory))
            settings.DownloadDirectory = AppSettings.GetDefaultDownloadDir();
        settings.Crt ??= new CrtSettings();
    }

    /// <summary>Copy every property of source into target, recursing into nested
    /// objects (e.g. CRT) so references other windows hold stay valid. Scalar
    /// values and collections are assigned as-is (collections are as fresh as
    /// the file read).</summary>
    private static void CopyInto(object target, object source)
    {
        foreach (var prop in target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0)
                continue;
            var v = prop.GetValue(source);
            var cur = prop.GetValue(target);
            // Recurse only into non-string, non-collection objects present on both sides.
            // Otherwise the value is assigned, e.g. a null nested object is replaced by the source
            // reference.
            if (prop.PropertyType.IsClass && prop.PropertyType != typeof(string)
                && !typeof(System.Collections.IEnumerable).IsAssignableFrom(prop.PropertyType)
                && cur != null && v != null)
                CopyInto(cur, v);
            else
                prop.SetValue(target, v);
        }
    }
}
