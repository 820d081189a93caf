/*
 * Help dialog whose only behavior is loading its markup and closing from its close button.
 */
using System.Windows;

namespace TERMinator.Windows.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
