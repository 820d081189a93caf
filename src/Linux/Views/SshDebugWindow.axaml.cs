/*
 * Shows the given log text in a text box, moves the caret to its end once the window opens, and
 * wires two buttons that copy the text to the clipboard or close the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TERMinator.Linux.Views;

public partial class SshDebugWindow : Window
{
    public SshDebugWindow(string logText)
    {
        InitializeComponent();
        LogTextBox.Text = logText;
        
        // Auto-scroll to bottom
        this.Opened += (_, _) => 
        {
            // A null text puts the caret at 0.
            LogTextBox.CaretIndex = LogTextBox.Text?.Length ?? 0;
        };
        
        CopyButton.Click += CopyButton_Click;
        CloseButton.Click += CloseButton_Click;
    }
    
    private async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        // Copy to clipboard
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Copies nothing if the clipboard or the text is missing.
        if (clipboard != null && LogTextBox.Text != null)
        {
            await clipboard.SetTextAsync(LogTextBox.Text);
        }
    }
    
    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
