/*
 * Captures the terminal canvas as a PNG thumbnail and links it to a phonebook entry. The entry is
 * the phonebook one with the same host (any case) and port, or the given connection if there is
 * none. Its Id names the file in the snapshots folder. The path is then stored on the entry and
 * passed to PhonebookService.Update, which saves only if that Id is listed. Returns the path, or
 * null when the canvas gives no image.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TERMinator.Windows.Controls;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

public class SnapshotService
{
    private const int MaxThumbnailWidth = 800;

    private readonly PhonebookService _phonebook;

    public SnapshotService(PhonebookService phonebook)
    {
        _phonebook = phonebook;
    }

    public static string GetSnapshotsDir()
    {
        var dir = Path.Combine(AppSettings.GetAppDataDir(), "snapshots");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string CaptureAndSave(TerminalCanvas canvas, SavedConnection connection)
    {
        var source = canvas.CaptureSnapshot();
        if (source == null) return null;

        BitmapSource image = source;
        if (image.PixelWidth > MaxThumbnailWidth)
        {
            // For example, a 1280-pixel-wide capture gives 0.625, so the result is 800 wide, with
            // the height scaled the same.
            double scale = (double)MaxThumbnailWidth / image.PixelWidth;
            var resized = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            resized.Freeze();
            image = resized;
        }

        // Save under the phonebook entry for this host and port, if there is
        // one, and record the file on that entry.
        var entry = _phonebook.Connections.FirstOrDefault(c =>
                        string.Equals(c.Host, connection.Host, StringComparison.OrdinalIgnoreCase) && c.Port == connection.Port)
                    ?? connection;
        string path = Path.Combine(GetSnapshotsDir(), "snapshot_" + entry.Id + ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        // FileMode.Create overwrites any earlier snapshot for the same entry.
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            encoder.Save(stream);

        entry.SnapshotPath = path;
        _phonebook.Update(entry);

        return path;
    }
}
