/*
 * Settings screen control whose contents come from its Avalonia markup.
 */
using Avalonia.Controls;

namespace TERMinator.Linux.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Builds the control from its markup.
            InitializeComponent();
        }
    }
}
