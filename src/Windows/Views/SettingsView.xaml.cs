using System.Windows.Controls;

namespace TERMinator.Windows.Views;

/// <summary>The preferences page; everything binds to SettingsViewModel.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
