using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Services;

/// <summary>
/// Keeps a saved-connection list in sync with phonebook.json when several windows share it.
/// Ordering is the list's position; the SortOrder field is only assigned on Add and on seeding.
/// </summary>
public class PhonebookService
{
    // Defaults seeded once on a first run that has none.
    private static readonly (string Name, string Host, int Port, int ScreenMode, string? FontName)[] DefaultConnections =
    [
        ("aBSiNTHE BBS", "absinthebbs.net", 1940, 3, "Topaz Plus (Amiga)"),
        ("Dead Modem Society", "telnet.deadmodemsociety.com", 1337, 0, null),
        ("20 For Beers", "20forbeers.com", 1337, 0, null),
        ("The Bottomless Abyss", "bbs.bottomlessabyss.net", 2023, 0, null),
        ("Diamond Mine Online", "sbbs.dmine.net", 24, 0, null),
        ("The Quantum Wormhole", "bbs.erb.pw", 23, 0, null),
        ("Dura-Europos", "dura-bbs.net", 6359, 0, null),
        ("Wizard's Rainbow", "wizardsrainbow.com", 23, 0, null),
        ("Xibalba", "xibalba.l33t.codes", 44510, 0, null),
        ("Distortion", "d1st.org", 23, 0, null),
    ];

    // Default entries ship with bundled snapshots (avares://). Existing entries
    // that match a default host/port and have no snapshot get the bundled one;
    // a SnapshotPath that is already set is never touched.
    private static readonly Dictionary<(string Host, int Port), int> DefaultSnapshotMap = new()
    {
        { ("absinthebbs.net", 1940), 0 },
        { ("telnet.deadmodemsociety.com", 1337), 1 },
        { ("20forbeers.com", 1337), 2 },
        { ("bbs.bottomlessabyss.net", 2023), 3 },
        { ("sbbs.dmine.net", 24), 4 },
        { ("bbs.erb.pw", 23), 5 },
        { ("dura-bbs.net", 6359), 6 },
        { ("wizardsrainbow.com", 23), 7 },
        { ("xibalba.l33t.codes", 44510), 8 },
        { ("d1st.org", 23), 9 },
    };

    private readonly string _filePath;
    private List<SavedConnection> _connections = new();
    /// <summary>
    /// Any entry whose serialized JSON differs from this baseline counts as locally edited when
    /// Save merges.
    /// </summary>
    private Dictionary<string, string> _baseline = new(); // entry JSON as last read/written
    private List<string> _baselineOrder = new();          // entry ids as last read/written
    private DateTime _stamp;
    /// <summary>
    /// Set only while an alphabetical sort is active; it holds the ids in their order before the
    /// sort.
    /// </summary>
    private List<string>? _preSortOrder;
    private bool _lastReadFailed;

    public IReadOnlyList<SavedConnection> Connections => _connections;

    public PhonebookService()
    {
        _filePath = Path.Combine(AppSettings.GetAppDataDir(), "phonebook.json");
        Load();
        // If seeding ran first, the seeded entries would already carry snapshot paths and this
        // pass would find nothing to do. Running it first means existing lists get migrated and an
        // empty list is still seeded.
        MigrateDefaultSnapshots(); // must precede SeedDefaults (it triggers on an empty list)
        if (_connections.Count == 0)
            SeedDefaults();
    }

    // Wholesale replace, under the lock like Save.
    public void Load()
    {
        using (AppDataLock.Acquire())
        {
            _connections = ReadFile();
            SetBaseline();
        }
    }

    // Reloads only when the file changed since the last read or write.
    public bool ReloadIfChanged()
    {
        // This compares against the stamp taken at the last read or write. Our own Save refreshes
        // that stamp, so a window does not reload its own writes.
        if (AppDataLock.Stamp(_filePath) == _stamp) return false;
        Load();
        return true;
    }

    // Single-entry change (e.g. LastConnected on connect), saved at once.
    public void UpdateEntry(string id, Action<SavedConnection> change)
    {
        var entry = GetById(id);
        // An unknown id is ignored and nothing is saved.
        if (entry == null) return;
        change(entry);
        Save();
    }

    private List<SavedConnection> ReadFile()
    {
        // A missing file, an unreadable file and a "null" document all come back as an empty list.
        // An empty list makes the constructor seed the defaults.
        _lastReadFailed = false;
        if (!File.Exists(_filePath)) return new List<SavedConnection>();
        try
        {
            return JsonSerializer.Deserialize<List<SavedConnection>>(File.ReadAllText(_filePath), JsonOptions)
                   ?? new List<SavedConnection>();
        }
        catch
        {
            _lastReadFailed = true;
            return new List<SavedConnection>();
        }
    }

    private void SetBaseline()
    {
        // Duplicate ids keep their first occurrence, so ToDictionary never throws on them.
        _baseline = _connections.GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => JsonSerializer.Serialize(g.First(), JsonOptions));
        _baselineOrder = _connections.Select(c => c.Id).ToList();
        _stamp = AppDataLock.Stamp(_filePath);
    }

    private void SeedDefaults()
    {
        for (int i = 0; i < DefaultConnections.Length; i++)
        {
            var (name, host, port, screenMode, fontName) = DefaultConnections[i];
            _connections.Add(new SavedConnection
            {
                Name = name,
                Host = host,
                Port = port,
                ScreenMode = screenMode,
                FontName = fontName,
                SortOrder = i,
                SnapshotPath = $"avares://TERMinator/Assets/snapshots/snapshot_{i}.png",
            });
        }
        Save();
    }

    private void MigrateDefaultSnapshots()
    {
        bool changed = false;
        foreach (var c in _connections)
        {
            // Only entries with no path are filled in; a user-chosen or captured snapshot is left
            // alone.
            if (c.SnapshotPath == null &&
                DefaultSnapshotMap.TryGetValue((c.Host, c.Port), out int i))
            {
                c.SnapshotPath = $"avares://TERMinator/Assets/snapshots/snapshot_{i}.png";
                changed = true;
            }
        }
        if (changed) Save();
    }

    // Locked read-merge-write. Per entry: a newer on-disk LastConnected is
    // adopted; entries changed since our load replace the disk version at the
    // disk's position; new entries are appended.
    public void Save()
    {
        using (AppDataLock.Acquire())
        {
            var disk = ReadFile();
            // A file that can't be read is no record of deletions elsewhere: ours is the base.
            if (_lastReadFailed)
            {
                // The file is kept aside, so what could not be read is not lost when ours is written.
                File.Move(_filePath, _filePath + "." + DateTime.UtcNow.Ticks + ".unreadable");
                disk = _connections.ToList();
            }
            var diskById = disk.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
            var mine = _connections.Select(c => c.Id).ToHashSet();

            // Our deletions persist.
            disk.RemoveAll(c => _baseline.ContainsKey(c.Id) && !mine.Contains(c.Id));

            foreach (var c in _connections)
            {
                // An entry missing from the baseline is new. Otherwise it is changed when its JSON
                // differs from what we last read or wrote.
                bool changed = !_baseline.TryGetValue(c.Id, out var seen)
                               || seen != JsonSerializer.Serialize(c, JsonOptions);
                if (diskById.TryGetValue(c.Id, out var d))
                {
                    // This keeps the later connect time whichever side recorded it, on both
                    // copies, before one of them is placed.
                    bool diskUnchanged = JsonSerializer.Serialize(d, JsonOptions) == seen;
                    if (d.LastConnected > c.LastConnected) c.LastConnected = d.LastConnected;
                    else d.LastConnected = c.LastConnected;
                    // A peer edit to an entry we also changed is overwritten. An unchanged entry
                    // replaces the disk copy only when the disk copy is unchanged too; otherwise
                    // the peer's version stays.
                    if (changed) disk[disk.IndexOf(d)] = c;             // our edit at disk's position
                    else if (diskUnchanged)
                        disk[disk.IndexOf(d)] = c;
                }
                else if (changed)
                {
                    // This also applies to an entry that a peer deleted while we edited it, so our
                    // edit brings it back.
                    disk.Add(c);                                        // genuinely new entry
                }
            }

            // Sort is positional (Move*) and has no timestamp: adopt our
            // relative order for surviving shared ids ONLY when we actually
            // reordered since our load. Concurrent reorders remain
            // last-writer-wins.
            bool reordered = !_connections.Select(c => c.Id)
                .SequenceEqual(_baselineOrder);
            if (reordered)
            {
                var rank = _connections.Select((c, i) => (c.Id, i)).ToDictionary(t => t.Id, t => t.i);
                // Ids unknown to us sort to the end. OrderBy is stable, so they keep their disk
                // order among themselves.
                disk = disk.OrderBy(c => rank.TryGetValue(c.Id, out int i) ? i : int.MaxValue).ToList();
            }

            AppDataLock.WriteAtomic(_filePath, JsonSerializer.Serialize(disk, JsonOptions));
            _connections = disk;
            // After writing, our view becomes exactly what is on disk, so peer changes are picked
            // up here too.
            SetBaseline();
        }
    }

    public void Add(SavedConnection connection)
    {
        // SortOrder is the count before insertion, e.g. 10 entries give the new one 10.
        connection.SortOrder = _connections.Count;
        _connections.Add(connection);
        Save();
    }

    public void Update(SavedConnection connection)
    {
        var index = _connections.FindIndex(c => c.Id == connection.Id);
        if (index >= 0)
        {
            _connections[index] = connection;
            Save();
        }
    }

    public void Remove(string id)
    {
        _connections.RemoveAll(c => c.Id == id);
        Save();
    }

    // Drag-to-position: move the entry with `id` directly to `newIndex`.
    public void MoveTo(string id, int newIndex)
    {
        int oldIndex = _connections.FindIndex(c => c.Id == id);
        if (oldIndex < 0 || oldIndex == newIndex) return;
        // The clamp runs after the equality check. An out-of-range index, such as 99 in a list of
        // 10, moves the entry to the end.
        newIndex = Math.Clamp(newIndex, 0, _connections.Count - 1);
        var item = _connections[oldIndex];
        _connections.RemoveAt(oldIndex);
        _connections.Insert(newIndex, item);
        Save();
    }

    public void MoveUp(string id)
    {
        int index = _connections.FindIndex(c => c.Id == id);
        if (index > 0)
        {
            (_connections[index], _connections[index - 1]) = (_connections[index - 1], _connections[index]);
            Save();
        }
    }

    public bool IsSorted => _preSortOrder != null;

    public void SortAlphabetically()
    {
        // Sorting again overwrites the saved order with the current one, which may itself already
        // be sorted.
        _preSortOrder = _connections.Select(c => c.Id).ToList();
        _connections.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        Save();
    }

    public void RestoreCustomOrder()
    {
        if (_preSortOrder == null) return;
        // Entries removed since the sort are simply absent here. Their ids in _preSortOrder are
        // skipped.
        var byId = _connections.ToDictionary(c => c.Id);
        var restored = new List<SavedConnection>();
        foreach (var id in _preSortOrder)
        {
            if (byId.TryGetValue(id, out var c))
            {
                restored.Add(c);
                byId.Remove(id);
            }
        }
        // Append any entries that weren't in the pre-sort list (newly added after sort)
        restored.AddRange(byId.Values);
        _connections = restored;
        _preSortOrder = null;
        Save();
    }

    /// <summary>
    /// This drops the restore option without changing the current order.
    /// </summary>
    public void ClearSortState() => _preSortOrder = null;

    public void MoveDown(string id)
    {
        int index = _connections.FindIndex(c => c.Id == id);
        if (index >= 0 && index < _connections.Count - 1)
        {
            (_connections[index], _connections[index + 1]) = (_connections[index + 1], _connections[index]);
            Save();
        }
    }

    public SavedConnection? GetById(string id) => _connections.FirstOrDefault(c => c.Id == id);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
