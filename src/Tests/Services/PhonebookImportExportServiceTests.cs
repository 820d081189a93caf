using TERMinator.Linux.Models;
using TERMinator.Linux.Services;
using Xunit;

namespace TERMinator.Tests.Services;

[Collection(TempAppData.Name)]
public class PhonebookImportExportServiceTests
{
    /// <summary>
    /// Ids are part of each line, so import must keep them unchanged.
    /// </summary>
    private static string[] Entries(PhonebookService book) =>
        book.Connections.Select(c => $"{c.Id}|{c.Name}|{c.Host}|{c.Port}|{c.Protocol}|{c.Username}").ToArray();

    [Theory]
    [InlineData("book.zip", true)]
    [InlineData("book.xml", false)]
    public void ExportedPhonebookImportsBackIntoAnEmptyOne(string file, bool carriesSnapshots)
    {
        var path = Path.Combine(TempAppData.Use(), file);
        var source = new PhonebookService();
        var local = new SavedConnection { Name = "Local", Host = "127.0.0.1", Port = 2222, Protocol = ConnectionProtocol.SSH, Username = "sysop" };
        local.SnapshotPath = Path.Combine(SnapshotService.GetSnapshotsDir(), "taken here.png");
        // Only the bytes matter here: they are compared one for one after import.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        File.WriteAllBytes(local.SnapshotPath, png);
        source.Add(local);
        // Export returns the number of entries it wrote.
        Assert.Equal(source.Connections.Count, PhonebookImportExportService.Export(source, path));

        // A second, fresh app-data folder, so the snapshots folder differs from the one exported
        // from.
        TempAppData.Use();
        var target = new PhonebookService();
        // A new phonebook may not start empty; it is emptied so every imported entry is new.
        foreach (var c in target.Connections.ToList()) target.Remove(c.Id);
        Assert.Equal(source.Connections.Count, PhonebookImportExportService.Import(target, path, replace: false));
        Assert.Equal(Entries(source), Entries(target));

        // The zip brings the snapshot into this machine's snapshots folder and points the entry at it.
        var snapshot = target.GetById(local.Id)!.SnapshotPath!;
        // The xml export carries no image, so its entry never points at a file in the local
        // snapshots folder.
        Assert.Equal(carriesSnapshots, snapshot.StartsWith(SnapshotService.GetSnapshotsDir()) && File.Exists(snapshot) && File.ReadAllBytes(snapshot).SequenceEqual(png));
    }

    [Fact]
    public void MergeUpdatesByIdAndReplaceDropsTheOldOnes()
    {
        var dir = TempAppData.Use();
        var book = new PhonebookService();
        var path = Path.Combine(dir, "book.zip");
        var exported = PhonebookImportExportService.Export(book, path);
        var before = Entries(book);
        book.Add(new SavedConnection { Name = "Only here", Host = "127.0.0.1" });

        // Merge matches by id: exported entries are updated in place and "Only here" stays, one
        // more than exported.
        PhonebookImportExportService.Import(book, path, replace: false);
        Assert.Equal(exported + 1, book.Connections.Count);

        // Replace removes "Only here", giving back exactly the exported list.
        PhonebookImportExportService.Import(book, path, replace: true);
        Assert.Equal(before, Entries(book));

        // A file with no connections leaves the phonebook alone, even when replacing.
        var empty = Path.Combine(dir, "empty.xml");
        File.WriteAllText(empty, "<Connections/>");
        Assert.Equal(0, PhonebookImportExportService.Import(book, empty, replace: true));
        Assert.Equal(before, Entries(book));
    }
}
