/*
 * Converts modem speed settings between bit rates and text. Rates and ShortNames run in parallel,
 * with index 0 meaning off. Label gives a display string, TryParse reads user text back into a
 * listed rate, and Normalize snaps any integer to a listed rate.
 */
using System.Globalization;

namespace TERMinator.Windows.Models;

/// <summary>The simulated dial-up modem speeds and their labels.</summary>
public static class ModemSpeeds
{
    public static readonly int[] Rates =
        [0, 300, 1200, 2400, 9600, 14400, 19200, 28800, 33600, 50000];

    public static readonly string[] ShortNames =
        ["off", "300", "1200", "2400", "9600", "14.4k", "19.2k", "28.8k", "33.6k", "56k"];

    public static string Label(int bps) => bps switch
    {
        <= 0 => "Off (full speed)",
        300 => "300 bps (Bell 103)",
        1200 => "1200 bps (V.22)",
        2400 => "2400 bps (V.22bis)",
        9600 => "9600 bps (V.32)",
        14400 => "14.4k (V.32bis)",
        19200 => "19.2k (V.32terbo)",
        28800 => "28.8k (V.34)",
        33600 => "33.6k (V.34+)",
        50000 => "56k (V.90)",
        _ => $"{bps} bps"
    };

    public static bool TryParse(string text, out int bps)
    {
        // Text such as " 14.4K bps " becomes "14.4k". A 'k' suffix allows a decimal point, while a
        // bare number must be digits only.
        var trimmed = text.Trim().ToLowerInvariant().Replace("bps", string.Empty).Trim();
        bps = 0;
        if (trimmed is "off" or "0") return true;
        double value;
        if (trimmed.EndsWith('k'))
        {
            if (!double.TryParse(trimmed[..^1], NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out value)) return false;
            value *= 1000;
        }
        else if (!double.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        var rate = (int)Math.Round(value);
        // Both 56k spellings land on the 50000 slot, so "56k" parses to 56000 and is stored as
        // 50000.
        if (rate is 56000 or 57600) rate = 50000;
        // Index 0 (off) and -1 (unlisted) are both rejected, because off was already accepted
        // above.
        if (Array.IndexOf(Rates, rate) <= 0) return false;
        bps = rate;
        return true;
    }

    /// <summary>Snap an arbitrary value to the nearest listed rate; zero or less is off.</summary>
    public static int Normalize(int bps)
    {
        if (bps <= 0 || Array.IndexOf(Rates, bps) >= 0) return Math.Max(0, bps);
        // Stable ordering sends ties to the lower rate. For example, 10000 is 400 from 9600 and
        // 4400 from 14400, so it snaps to 9600.
        return Rates.Where(r => r > 0).OrderBy(r => Math.Abs(r - bps)).First();
    }
}
