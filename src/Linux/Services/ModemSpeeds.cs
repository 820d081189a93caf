using System.Globalization;

namespace TERMinator.Linux.Services;

/// <summary>Historical modem rates offered for the serial relay, in bits per second.</summary>
public static class ModemSpeeds
{
    // Off (0) stays first.
    public static readonly int[] Rates =
    [
        0, 300, 1200, 2400, 9600, 14400, 19200, 28800, 33600, 50000,
    ];

    /// <summary>Short names for the menu, in the order of Rates.</summary>
    public static readonly string[] ShortNames =
    [
        "off", "300", "1200", "2400", "9600", "14.4k", "19.2k", "28.8k", "33.6k", "56k",
    ];

    /// <summary>
    /// The 56k entry is stored as 50000, so that value carries the 56k label.
    /// </summary>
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
        _ => $"{bps} bps",
    };

    /// <summary>Accepts "off" or "0", whole bit rates such as "2400", and "k" values such
    /// as "14.4k"; a trailing "bps" is ignored. "56k" and "57.6k" both select the 56k
    /// entry. Anything that isn't one of the offered rates is rejected.</summary>
    public static bool TryParse(string text, out int bps)
    {
        // For example " 14.4K bps " becomes "14.4k".
        var s = text.Trim().ToLowerInvariant().Replace("bps", string.Empty).Trim();
        bps = 0;
        if (s is "off" or "0")
        {
            return true;
        }
        double value;
        if (s.EndsWith('k'))
        {
            // Only a decimal point is allowed, so "1,200k", signs and exponents are rejected; the
            // invariant culture keeps "." as the separator.
            if (!double.TryParse(s[..^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            value *= 1000;
        }
        else if (!double.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        // "14.4k" gives 14400.0 and rounds to 14400; "14.45k" gives 14450 and is then rejected as
        // not offered.
        var rate = (int)Math.Round(value);
        if (rate is 56_000 or 57_600)
        {
            rate = 50_000; // the 56k entry is stored as 50000
        }
        // Index 0 is Off, so a parsed 0 such as "0k" is rejected here; only the literal "off" or
        // "0" selects Off.
        if (Array.IndexOf(Rates, rate) <= 0)
        {
            return false; // must be one of the offered rates
        }
        bps = rate;
        return true;
    }

    /// <summary>Snap an arbitrary saved value to the nearest rate the menu offers, so a
    /// hand-edited settings file can't select a speed the menu doesn't know.</summary>
    public static int Normalize(int bps)
    {
        if (bps <= 0 || Array.IndexOf(Rates, bps) >= 0)
        {
            return Math.Max(0, bps);
        }
        // On a tie the lower rate wins, since OrderBy is stable and Rates is ascending; for
        // example 1800 snaps to 1200.
        return Rates.Where(r => r > 0).OrderBy(r => Math.Abs(r - bps)).First();
    }
}
