using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TERMinator.Linux.Converters;

/// <summary>
/// Loads a snapshot preview: accepts either an avares:// URI (packaged defaults) or an
/// absolute filesystem path (user snapshots); falls back to the no_snapshot asset.
/// </summary>
public class AvaresImageConverter : IValueConverter
{
    public static readonly AvaresImageConverter Instance = new();
    private const string NoSnapshot = "avares://TERMinator/Assets/snapshots/no_snapshot.png";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not a string, or a path that doesn't exist on disk, falls back to the
        // packaged placeholder.
        var path = value as string;
        if (string.IsNullOrEmpty(path) ||
            (!path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase) && !File.Exists(path)))
        {
            path = NoSnapshot;
        }

        try
        {
            if (path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
            {
                // avares URIs are resolved through the asset loader; plain paths are read from
                // disk.
                using var stream = AssetLoader.Open(new Uri(path));
                return new Bitmap(stream);
            }
            return new Bitmap(path);
        }
        catch
        {
            // A decode or load failure shows no image instead of throwing from the binding.
            return null!;
        }
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
