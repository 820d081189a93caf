// Stand-in for the licence service of TERMinator.Windows.Licensing, which is not in the tree.
// Compiled into the Windows project. This build cannot be registered: CheckLicenseAsync always
// answers unregistered, and OpenPurchaseLink opens no shop.
using System.Windows;

namespace TERMinator.Windows.Licensing;

public static class LicenseService
{
    /// <summary>True when this copy is registered; in this build never.</summary>
    public static Task<bool> CheckLicenseAsync() => Task.FromResult(false);

    /// <summary>Says that purchases can't be made in this build.</summary>
    public static void OpenPurchaseLink() =>
        MessageBox.Show(
            "Purchases can't be made in this build.",
            "Rainwire Registered Feature",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
}
