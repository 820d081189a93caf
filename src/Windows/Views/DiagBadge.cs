namespace TERMinator.Windows.Views;

public partial class MainWindow
{
    /// <summary>
    /// The badge new snapshots carry while diagnostics are on: the name of the current diagnostic
    /// mode, as the Diag menu labels it.
    /// </summary>
    private static class DiagBadge
    {
        public static string CurrentLabel => DiagModeNames[s_diagMode];
    }
}
