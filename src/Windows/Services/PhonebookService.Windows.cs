using System.IO;
using System.Text.Json;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

/// <summary>
/// Shared phonebook kept in phonebook.json. Every mutator edits the in-memory list and then calls
/// Save, which merges with the file under AppDataLock.
/// </summary>
public class PhonebookService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // Default own-snapshot paths by host:port, used to top up entries created
    // before snapshot support.
    private static readonly Dictionary<(string Host, int Port), int> DefaultSnapshotMap = new()
    {
        [("absinthebbs.net", 1940)] = 0,
        [("telnet.deadmodemsociety.com", 1337)] = 1,
        [("20forbeers.com", 1337)] = 2,
        [("bbs.bottomlessabyss.net", 2023)] = 3,
        [("sbbs.dmine.net", 24)] = 4,
        [("bbs.erb.pw", 23)] = 5,
        [("dura-bbs.net", 6359)] = 6,
        [("wizardsrainbow.com", 23)] = 7,
        [("xibalba.l33t.codes", 44510)] = 8,
        [("d1st.org", 23)] = 9,
    };

    private readonly string _filePath;
    private DateTime _stamp;
    private List<SavedConnection> _connections = [];
    private List<string> _preSortOrder;
    private bool _lastReadFailed;

    // What this session last saw on disk, so saves can merge around entries
    // other windows added or changed (and respect deletions/reorders)
    private Dictionary<string, string> _baseline = [];
    private List<string> _baselineOrder = [];

    public IReadOnlyList<SavedConnection> Connections => _connections;

    /// <summary>
    /// Order matters: Load first, then the migration, which may save. Seeding happens only when the
    /// file gave no entries: missing, unparsable, or an empty list.
    /// </summary>
    public PhonebookService()
    {
        _filePath = Path.Combine(AppSettings.GetAppDataDir(), "phonebook.json");
        Load();
        MigrateDefaultSnapshots();
        if (_connections.Count == 0)
            SeedDefaults();
    }

    public void Load()
    {
        using (AppDataLock.Acquire())
        {
            _connections = ReadFile();
            SetBaseline();
        }
    }

    /// <summary>Reload from disk if another process changed the file; true if it did.</summary>
    public bool ReloadIfChanged()
    {
        // Only the file stamp is compared, without the lock. A stamp differing from the one
        // SetBaseline recorded triggers a full Load.
        if (AppDataLock.Stamp(_filePath) == _stamp)
            return false;
        Load();
        return true;
    }

    /// <summary>Change just this entry, then save: edits to other entries made
    /// elsewhere meanwhile are preserved by the merge.</summary>
    public void UpdateEntry(string id, Action<SavedConnection> change)
    {
        // An unknown id is a no-op, and nothing is saved.
        var entry = GetById(id);
        if (entry == null) return;
        change(entry);
        Save();
    }

    private List<SavedConnection> ReadFile()
    {
        // A missing or malformed file reads as empty, which the constructor treats as a fresh
        // install and seeds.
        _lastReadFailed = false;
        if (!File.Exists(_filePath)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<SavedConnection>>(File.ReadAllText(_filePath), JsonOptions) ?? [];
        }
        catch
        {
            _lastReadFailed = true;
            return [];
        }
    }

    /// <summary>
    /// The baseline is keyed by Id; for duplicate Ids only the first copy's JSON is kept. This
    /// stamp is what ReloadIfChanged compares against.
    /// </summary>
    private void SetBaseline()
    {
        _baseline = _connections
            .GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => JsonSerializer.Serialize(g.First(), JsonOptions));
        _baselineOrder = _connections.Select(c => c.Id).ToList();
        _stamp = AppDataLock.Stamp(_filePath);
    }

    private void SeedDefaults()
    {
        // Position in this table is the snapshot number and must stay aligned with
        // DefaultSnapshotMap, e.g. aBSiNTHE at index 0 uses snapshot_0.png.
        var defaults = new[]
        {
            ("aBSiNTHE BBS", "absinthebbs.net", 1940, 3, "Topaz Plus (Amiga)"),
            ("Dead Modem Society", "telnet.deadmodemsociety.com", 1337, 0, (string)null),
            ("20 For Beers", "20forbeers.com", 1337, 0, (string)null),
            ("The Bottomless Abyss", "bbs.bottomlessabyss.net", 2023, 0, (string)null),
            ("Diamond Mine Online", "sbbs.dmine.net", 24, 0, (string)null),
            ("The Quantum Wormhole", "bbs.erb.pw", 23, 0, (string)null),
            ("Dura-Europos", "dura-bbs.net", 6359, 0, (string)null),
            ("Wizard's Rainbow", "wizardsrainbow.com", 23, 0, (string)null),
            ("Xibalba", "xibalba.l33t.codes", 44510, 0, (string)null),
            ("Distortion", "d1st.org", 23, 0, (string)null),
        };
        for (int i = 0; i < defaults.Length; i++)
        {
            var (name, host, port, mode, font) = defaults[i];
            _connections.Add(new SavedConnection
            {
                Name = name, Host = host, Port = port,
                ScreenMode = mode, FontName = font,
                SortOrder = i,
                SnapshotPath = $"/Assets/snapshots/snapshot_{i}.png",
            });
        }
        Save();
    }

    /// <summary>Give the default entries their own snapshot if they lack one.</summary>
    private void MigrateDefaultSnapshots()
    {
        bool changed = false;
        foreach (var c in _connections)
        {
            // Only entries with no snapshot path get one, so a captured snapshot is never
            // replaced.
            if (DefaultSnapshotMap.TryGetValue((c.Host, c.Port), out var n) &&
                c.SnapshotPath == null)
            {
                c.SnapshotPath = $"/Assets/snapshots/snapshot_{n}.png";
                changed = true;
            }
        }
        if (changed) Save();
    }

    /// <summary>
    /// Save add/update/delete/reorder from any window, merged with what other
    /// windows changed on disk meanwhile: entries we last saw are our edits (or
    /// our deletions), entries we didn't are theirs - kept, with Last Connect
    /// advanced to the newer of ours and theirs.
    /// </summary>
    public void Save()
    {
        using (AppDataLock.Acquire())
        {
            // Re-read inside the lock so that writes made by other windows since our last load are
            // the base we merge into.
            var disk = ReadFile();
            if (_lastReadFailed)
            {
                // The file is kept aside, so what could not be read is not lost when ours is written.
                File.Move(_filePath, _filePath + "." + DateTime.UtcNow.Ticks + ".unreadable");
                disk = _connections.ToList();
            }
            var diskById = disk.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
            var mine = _connections.Select(c => c.Id).ToHashSet();

            // Ours removed this session go, however they read on disk,
            // whoever the last writer is (their own writes merge back in).
            disk.RemoveAll(c => _baseline.ContainsKey(c.Id) && !mine.Contains(c.Id));

            foreach (var mc in _connections)
            {
                // Counts as edited when the entry is new this session or its JSON differs from
                // what we last saw.
                bool edited = !_baseline.TryGetValue(mc.Id, out var baseJson) ||
                    baseJson != JsonSerializer.Serialize(mc, JsonOptions);
                if (diskById.TryGetValue(mc.Id, out var dc))
                {
                    // Last Connect is a system statistic: newest wins
                    bool diskUnchanged = JsonSerializer.Serialize(dc, JsonOptions) == baseJson;
                    if (dc.LastConnected > mc.LastConnected)
                        mc.LastConnected = dc.LastConnected;
                    else
                        dc.LastConnected = mc.LastConnected;

                    // Ours edited this session wins; otherwise a newer disk
                    // copy (another window tweaked it via its own entry view)
                    // is preserved
                    if (edited)
                        disk[disk.IndexOf(dc)] = mc;
                    else if (diskUnchanged)
                        disk[disk.IndexOf(dc)] = mc;
                }
                else if (edited)
                {
                    // Entries missing from disk are added only if edited. An unedited one missing
                    // from disk was deleted elsewhere and stays deleted.
                    disk.Add(mc);
                }
            }

            // Reorder if ours was reordered this session
            if (!_connections.Select(c => c.Id).SequenceEqual(_baselineOrder))
            {
                // Entries only on disk (added elsewhere) rank int.MaxValue, so they go last.
                // OrderBy is stable, so they keep their disk order among themselves.
                var rank = _connections.Select((c, i) => (c.Id, i)).ToDictionary(t => t.Id, t => t.i);
                disk = disk.OrderBy(c => rank.TryGetValue(c.Id, out var i) ? i : int.MaxValue).ToList();
            }

            AppDataLock.WriteAtomic(_filePath,
                JsonSerializer.Serialize(disk, JsonOptions));
            // The merged list becomes ours, so entries other windows saved show up here after any
            // save.
            _connections = disk;
            SetBaseline();
        }
    }

    public void Add(SavedConnection connection)
    {
        // The new entry's SortOrder is the count before adding, e.g. 10 existing entries give 10.
        connection.SortOrder = _connections.Count;
        _connections.Add(connection);
        Save();
    }

    public void Update(SavedConnection connection)
    {
        int idx = _connections.FindIndex(c => c.Id == connection.Id);
        if (idx >= 0)
        {
            _connections[idx] = connection;
            Save();
        }
    }

    public void Remove(string id)
    {
        _connections.RemoveAll(c => c.Id == id);
        Save();
    }

    /// <summary>Drag/drop move: put id at newIndex (the entry that was there
    /// so far shifts to fill its old slot).</summary>
    public void MoveTo(string id, int newIndex)
    {
        int from = _connections.FindIndex(c => c.Id == id);
        if (from < 0 || from == newIndex) return;
        // An index past the end lands in the last slot, e.g. 12 in a 10-entry list becomes 9.
        newIndex = Math.Clamp(newIndex, 0, _connections.Count - 1);
        var item = _connections[from];
        _connections.RemoveAt(from);
        _connections.Insert(newIndex, item);
        Save();
    }

    public void MoveUp(string id)
    {
        int idx = _connections.FindIndex(c => c.Id == id);
        if (idx > 0)
        {
            (_connections[idx - 1], _connections[idx]) = (_connections[idx], _connections[idx - 1]);
            Save();
        }
    }

    /// <summary>True while the entries are showing in alphabetical order.</summary>
    public bool IsSorted => _preSortOrder != null;

    /// <summary>Sort entries by name (order stays captured until RestoreCustomOrder or ClearSortState).</summary>
    public void SortAlphabetically()
    {
        // Sorting again while already sorted overwrites this capture with the sorted order.
        _preSortOrder = _connections.Select(c => c.Id).ToList();
        // Names compare ordinally, ignoring case. List.Sort is not stable, so entries with equal
        // names may swap.
        _connections.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    /// <summary>Restore custom order captured before sorting alphabetically.</summary>
    public void RestoreCustomOrder()
    {
        if (_preSortOrder == null) return;
        // Ids must be unique here; ToDictionary throws on a duplicate.
        var byId = _connections.ToDictionary(c => c.Id);
        var restored = new List<SavedConnection>();
        foreach (var id in _preSortOrder)
        {
            if (byId.TryGetValue(id, out var c))
            {
                restored.Add(c);
                // Removing matched ids leaves only entries added since the sort. Captured ids that
                // were deleted since are skipped.
                byId.Remove(id);
            }
        }
        // Append any entries added since the sort
        restored.AddRange(byId.Values);
        _connections = restored;
        _preSortOrder = null;
        Save();
    }

    /// <summary>Forget the sorted view (custom order changed while sorted). Saved state unchanged.</summary>
    public void ClearSortState() => _preSortOrder = null;

    public void MoveDown(string id)
    {
        int idx = _connections.FindIndex(c => c.Id == id);
        if (idx >= 0 && idx < _connections.Count - 1)
        {
            (_connections[idx + 1], _connections[idx]) = (_connections[idx], _connections[idx + 1]);
            Save();
        }
    }

    public SavedConnection GetById(string id) => _connections.FirstOrDefault(c => c.Id == id);
}
