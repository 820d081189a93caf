/*
 * Help window whose layout comes from its Avalonia markup, with a click handler that closes the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TERMinator.Linux.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        // Builds the window's controls from the markup, so it must run before any of them are
        // used.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
