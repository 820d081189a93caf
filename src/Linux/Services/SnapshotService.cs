/*
 * Captures the terminal canvas as a PNG thumbnail and records its path on a phonebook entry.
 * CaptureAndSave shrinks captures wider than 800 pixels to that width, keeping the aspect ratio.
 * It writes the image into the snapshots folder under the app data directory, sets SnapshotPath
 * and passes the entry to PhonebookService.Update. The finally block disposes every bitmap it
 * created.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Services;

public class SnapshotService
{
    private const int MaxThumbnailWidth = 800;

    private readonly PhonebookService _phonebook;

    public SnapshotService(PhonebookService phonebook) => _phonebook = phonebook;

    public static string GetSnapshotsDir()
    {
        var dir = Path.Combine(AppSettings.GetAppDataDir(), "snapshots");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string? CaptureAndSave(TerminalCanvas canvas, SavedConnection connection)
    {
        var fullRes = canvas.CaptureSnapshot();
        if (fullRes == null) return null;

        Bitmap? sourceBitmap = null;
        Bitmap? thumbnail = null;
        try
        {
            var source = fullRes;
            if (fullRes.PixelSize.Width > MaxThumbnailWidth)
            {
                // For a 1600x1000 capture the scale is 0.5, giving an 800x500 thumbnail; Math.Max
                // keeps the height at least 1 for very wide captures.
                var scale = (double)MaxThumbnailWidth / fullRes.PixelSize.Width;
                var newWidth = MaxThumbnailWidth;
                var newHeight = Math.Max(1, (int)Math.Round(fullRes.PixelSize.Height * scale));

                // Round-trip through an in-memory PNG so the bitmap that gets
                // scaled owns its own pixel buffer.
                using (var stream = new MemoryStream())
                {
                    fullRes.Save(stream);
                    // Rewinding lets the Bitmap constructor read the PNG from its start instead of
                    // from the end just written.
                    stream.Position = 0;
                    sourceBitmap = new Bitmap(stream);
                }
                thumbnail = sourceBitmap.CreateScaledBitmap(
                    new PixelSize(newWidth, newHeight),
                    BitmapInterpolationMode.HighQuality);
                source = thumbnail;
            }

            // The session may be an unsaved quick-connect; re-key onto the
            // phonebook entry that owns this host/port so the snapshot persists.
            var existing = _phonebook.Connections.FirstOrDefault(c =>
                string.Equals(c.Host, connection.Host, StringComparison.OrdinalIgnoreCase) &&
                c.Port == connection.Port);
            var target = existing ?? connection;

            // The file is named by the entry's Id, so a later capture for the same entry
            // overwrites the earlier file.
            var path = Path.Combine(GetSnapshotsDir(), $"snapshot_{target.Id}.png");
            source.Save(path);
            target.SnapshotPath = path;
            _phonebook.Update(target);
            return path;
        }
        finally
        {
            thumbnail?.Dispose();
            sourceBitmap?.Dispose();
            fullRes.Dispose();
        }
    }
}
