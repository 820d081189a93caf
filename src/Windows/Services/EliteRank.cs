namespace TERMinator.Windows.Services;

/// <summary>
/// The earned nicks, as a function of how often a person has reached the elites.
/// </summary>
public static class EliteRank
{
    /// <summary>
    /// Must stay in ascending order of Calls and start at 0. NameFor takes the last threshold
    /// reached and NextFor the first one above.
    /// </summary>
    private static readonly (int Calls, string Name)[] Ranks =
    {
        (0,   "LAMER"),
        (5,   "USER"),
        (20,  "HACKER"),
        (50,  "ELITE"),
        (150, "SYSOP"),
    };

    public static IReadOnlyList<(int Calls, string Name)> All => Ranks;

    /// <summary>The name this many calls have earned.</summary>
    public static string NameFor(int calls) => Ranks.Last(rank => calls >= rank.Calls).Name;

    /// <summary>
    /// The next nick up and the call count it is earned at, or null once the ladder is
    /// climbed out.
    /// </summary>
    public static (string Name, int Calls)? NextFor(int calls)
    {
        // Returns the threshold itself, not the difference: 37 calls gives ("ELITE", 50). From 150
        // calls on, it returns null.
        foreach (var (threshold, name) in Ranks)
            if (threshold > calls)
                return (name, threshold);
        return null;
    }
}
