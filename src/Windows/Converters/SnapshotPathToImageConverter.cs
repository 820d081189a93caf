/*
 * Turns a bound snapshot path into a frozen BitmapImage. Null, non-string or empty values, and
 * paths to files that do not exist, give the bundled placeholder. Paths starting with /Assets load
 * as application pack resources, and any other existing file loads from disk. ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.Converters;

/// <summary>
/// Loads snapshot images from bundled /Assets paths or local files, and falls
/// back to the bundled placeholder when the path is empty or the file is missing.
/// </summary>
public class SnapshotPathToImageConverter : IValueConverter
{
    private const string DefaultPackPath = "/Assets/snapshots/no_snapshot.png";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var path = value as string;
        if (string.IsNullOrEmpty(path))
        {
            return LoadPackUri(DefaultPackPath);
        }

        // The prefix test ignores case, so "/assets/x.png" is also treated as a pack resource.
        if (path.StartsWith("/Assets", StringComparison.OrdinalIgnoreCase))
        {
            return LoadPackUri(path);
        }

        if (!File.Exists(path))
        {
            return LoadPackUri(DefaultPackPath);
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        // OnLoad decodes the whole file during EndInit, so the file is not kept open afterwards.
        // IgnoreImageCache makes a file rewritten at the same path load fresh, not from a cached
        // decode.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread.
        bitmap.Freeze();
        return bitmap;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static BitmapImage LoadPackUri(string path)
    {
        // The pack prefix plus an /Assets path names a resource in the application's own assembly.
        var uri = new BitmapImage(new Uri("pack://application:,,," + path));
        uri.Freeze();
        return uri;
    }
}
