using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Services;

public class SettingsService
{
    private readonly string _filePath;
    private JsonObject _baseline = new(); // settings as last read/written, by property
    private DateTime _stamp;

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
            // A missing file gives install defaults. A corrupt file gives plain AppSettings
            // defaults rather than install defaults.
            Settings = ReadFile() ?? NewInstallSettings();
            Normalize(Settings);
            // The baseline is taken after Normalize, so filled-in defaults do not count as our
            // changes.
            _baseline = ToNode(Settings);
            _stamp = AppDataLock.Stamp(_filePath);

            // One-shot upgrade: the old default 250 becomes 500; the flag
            // marks the upgrade as done.
            if (!Settings.TraceCache500Done)
            {
                if (Settings.TraceCacheLimitMb == 250)
                    Settings.TraceCacheLimitMb = 500;
                Settings.TraceCache500Done = true;
                // This runs inside the lock already held, so it calls SaveLocked and not Save,
                // which would take the lock again.
                SaveLocked();
            }
        }
    }

    public void Save()
    {
        using (AppDataLock.Acquire())
            SaveLocked();
    }

    // The safe write path for concurrent windows: refresh under the lock,
    // mutate just the fields you care about, save.
    public void Update(Action<AppSettings> change)
    {
        using (AppDataLock.Acquire())
        {
            // Refreshing first means the change is applied on top of the peers' latest values, so
            // saving does not revert them.
            RefreshLocked();
            change(Settings);
            SaveLocked();
        }
    }

    // No effect when the file is unchanged.
    public bool ReloadIfChanged()
    {
        if (AppDataLock.Stamp(_filePath) == _stamp)
            return false;
        using (AppDataLock.Acquire())
        {
            RefreshLocked();
            return true;
        }
    }

    private void RefreshLocked()
    {
        var disk = ReadFileNode();
        if (disk == null) return; // no file: nothing to merge
        // properties WE changed keep our value - property-wise merge
        foreach (var (key, node) in ToNode(Settings))
        {
            // A key missing from the baseline indexes as null. Any non-null value then counts as
            // changed.
            if (!JsonNode.DeepEquals(node, _baseline[key]))
                disk[key] = node?.DeepClone();
        }
        var fresh = disk.Deserialize<AppSettings>(JsonOptions);
        if (fresh != null)
        {
            Normalize(fresh);
            // This copies into the existing Settings object instead of replacing it, so references
            // held by windows stay valid.
            CopyInto(Settings, fresh);
        }
        // The baseline becomes the disk state, so our unsaved edits kept by the merge show as
        // changes on the next save.
        _baseline = ReadFileNode() ?? ToNode(Settings);
        _stamp = AppDataLock.Stamp(_filePath);
    }

    // Field-merge write: unknown peer keys and peer changes to fields WE
    // didn't touch survive; our changes and new keys win.
    private void SaveLocked()
    {
        var mine = ToNode(Settings);
        // A missing or unparsable file yields an empty object, so every value here is then written
        // as new.
        var disk = ReadFileNode() ?? new JsonObject();
        foreach (var (key, node) in mine)
        {
            // Changed since our load -> ours. Unchanged here and present on
            // disk -> the peer's value survives.
            if (!JsonNode.DeepEquals(node, _baseline[key]))
                disk[key] = node?.DeepClone();
        }
        // This second pass adds keys the file lacks. That covers properties an older writer never
        // stored, even when we left them unchanged.
        foreach (var (key, node) in mine)
        {
            if (!disk.ContainsKey(key))
                disk[key] = node?.DeepClone(); // new key -> ours
        }
        AppDataLock.WriteAtomic(_filePath, disk.ToJsonString(JsonOptions));
        // The baseline is cloned because disk may be mutated on the next pass.
        _baseline = (JsonObject)disk.DeepClone();
        _stamp = AppDataLock.Stamp(_filePath);
    }

    private AppSettings? ReadFile()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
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

    // Fresh installs (no settings.json): prefill the Linux defaults.
    private static AppSettings NewInstallSettings() => new()
    {
        DownloadDirectory = AppSettings.GetDefaultDownloadDir(),
        HomeSideBySide = true,
    };

    private static void Normalize(AppSettings settings)
    {
        // null or empty = "unset": use the default.
        if (string.IsNullOrEmpty(settings.DownloadDirectory))
            settings.DownloadDirectory = AppSettings.GetDefaultDownloadDir();
        settings.Crt ??= new CrtSettings();
    }

    // Copy readable/writable property values onto an existing instance, so
    // windows keep their object identity while picking up peer-saved changes.
    private static void CopyInto(object target, object source)
    {
        foreach (var prop in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers are skipped because GetValue without index arguments would throw on them.
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0)
                continue;
            var fresh = prop.GetValue(source);
            var existing = prop.GetValue(target);
            // nested settings objects merge in place so views bound to them
            // keep seeing live changes
            if (prop.PropertyType.IsClass && prop.PropertyType != typeof(string) &&
                !typeof(System.Collections.IEnumerable).IsAssignableFrom(prop.PropertyType) &&
                existing != null && fresh != null)
                CopyInto(existing, fresh);
            else
                prop.SetValue(target, fresh);
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
