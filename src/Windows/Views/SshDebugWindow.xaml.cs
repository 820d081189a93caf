using System.Windows;

namespace TERMinator.Windows.Views;

public partial class SshDebugWindow : Window
{
    public SshDebugWindow(string logText)
    {
        InitializeComponent();
        LogTextBox.Text = logText;

        // Scroll to the end once the box is laid out; before layout the scroll has no effect.
        Loaded += (_, _) =>
        {
            LogTextBox.CaretIndex = LogTextBox.Text.Length;
            LogTextBox.ScrollToEnd();
        };
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(LogTextBox.Text);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
