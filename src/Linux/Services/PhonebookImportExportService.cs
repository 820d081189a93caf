using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Xml.Serialization;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Services;

/// <summary>
/// Phonebook files for File > Export / Import, chosen by extension: a ".xml" path is Connections
/// XML, anything else a TERMinator phonebook zip holding phonebook.json (the same JSON as the
/// phonebook's own file) and the snapshot images under snapshots/. Passwords are kept apart by
/// CredentialService and never exported.
/// </summary>
public static class PhonebookImportExportService
{
    private const string ZipEntry = "phonebook.json";

    private static readonly XmlSerializer Xml = new(typeof(List<SavedConnection>), new XmlRootAttribute("Connections"));

    /// <summary>Writes every connection to <paramref name="path"/>; returns how many.</summary>
    public static int Export(PhonebookService phonebook, string path)
    {
        var connections = phonebook.Connections.ToList();
        using var file = File.Create(path);
        if (IsXml(path))
            Xml.Serialize(file, connections);
        else
        {
            using var zip = new ZipArchive(file, ZipArchiveMode.Create);
            foreach (var c in connections.Where(c => File.Exists(c.SnapshotPath)))
                zip.CreateEntryFromFile(c.SnapshotPath!, SnapshotEntry(c));
            using var entry = zip.CreateEntry(ZipEntry).Open();
            JsonSerializer.Serialize(entry, connections, JsonOptions);
        }
        return connections.Count;
    }

    /// <summary>
    /// Reads the connections in <paramref name="path"/> and returns how many. Merging replaces an
    /// entry with the same id and adds the rest; <paramref name="replace"/> drops the old phonebook
    /// first. A file with no connections leaves the phonebook as it was.
    /// </summary>
    public static int Import(PhonebookService phonebook, string path, bool replace)
    {
        var imported = Read(path);
        if (imported.Count == 0) return 0;

        if (replace)
            foreach (var old in phonebook.Connections.ToList())
                phonebook.Remove(old.Id);

        foreach (var connection in imported)
        {
            if (phonebook.GetById(connection.Id) != null)
                phonebook.Update(connection);
            else
                phonebook.Add(connection);
        }
        return imported.Count;
    }

    private static List<SavedConnection> Read(string path)
    {
        using var file = File.OpenRead(path);
        if (IsXml(path))
            return (List<SavedConnection>?)Xml.Deserialize(file) ?? new();

        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        if (zip.GetEntry(ZipEntry) is not { } entry) return new();
        using var stream = entry.Open();
        var connections = JsonSerializer.Deserialize<List<SavedConnection>>(stream, JsonOptions) ?? new();
        // The snapshots come into this machine's snapshots folder, and the entries point at them.
        foreach (var c in connections)
            if (zip.GetEntry(SnapshotEntry(c)) is { } image)
            {
                c.SnapshotPath = Path.Combine(SnapshotService.GetSnapshotsDir(), image.Name);
                image.ExtractToFile(c.SnapshotPath, true);
            }
        return connections;
    }

    private static string SnapshotEntry(SavedConnection c) => $"snapshots/snapshot_{c.Id}.png";

    private static bool IsXml(string path) =>
        string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
