using System.Collections.Generic;
using System.Linq;

namespace TERMinator.Linux.Services;

/// <summary>
/// The local BBS-user rank ladder: these thresholds estimate the rank locally
/// from the connection's call count.
/// </summary>
public static class EliteRank
{
    /// <summary>
    /// Must stay sorted ascending with a 0 entry first: NameFor needs some rank to match and
    /// NextFor returns the first threshold above.
    /// </summary>
    private static readonly (int Calls, string Name)[] Ranks = new[]
    {
        (0, "LAMER"),
        (5, "USER"),
        (20, "HACKER"),
        (50, "ELITE"),
        (150, "SYSOP"),
    };

    public static IReadOnlyList<(int Calls, string Name)> All => Ranks;

    /// <summary>The highest reached rank name for a call count.</summary>
    public static string NameFor(int calls) => Ranks.Last(rank => calls >= rank.Calls).Name;

    /// <summary>The next rank and the call count it needs, or null at the top.</summary>
    public static (string Name, int Calls)? NextFor(int calls)
    {
        foreach (var (threshold, name) in Ranks)
        {
            // Thresholds are exclusive here: at exactly 20 calls the rank is HACKER and the next
            // is ELITE at 50.
            if (threshold > calls)
                return (name, threshold);
        }
        return null;
    }
}
