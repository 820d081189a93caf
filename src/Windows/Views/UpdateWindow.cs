using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.Views;

/// <summary>
/// Help > Check for Updates: asks the release feed (<see cref="AppInfoText.UpdateFeedUrl"/>) for
/// the newest version and, when it is newer, offers to install it. The feed is a small JSON
/// document: <c>{ "version": "1.2.0", "url": "…download…", "notes": "…release page…" }</c>.
/// Install downloads the release to the temp folder and hands it to the shell to open.
/// </summary>
public class UpdateWindow : Window
{
    private sealed record Feed(string Version, string Url, string? Notes);

    /// <summary>
    /// One client serves every window. The 15-second timeout covers both the feed and the download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly Func<string?> _installWarning;
    private readonly Action _closeForInstall;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock _notes = new()
    {
        Text = "Release notes",
        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x00)),
        TextDecorations = TextDecorations.Underline,
        Cursor = Cursors.Hand,
        Margin = new Thickness(0, 8, 0, 0),
        Visibility = Visibility.Collapsed,
    };
    private readonly Button _install = new() { Content = "INSTALL", Width = 110, Visibility = Visibility.Collapsed };
    private Feed? _feed;
    private bool _warned;   // the session warning has been shown once

    public UpdateWindow(Window owner, Func<string?> installWarning, Action closeForInstall)
    {
        _installWarning = installWarning;
        _closeForInstall = closeForInstall;

        Owner = owner;
        Title = "Check for Updates";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x0D, 0x1A));
        Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));

        _notes.MouseLeftButtonUp += (_, _) =>
        {
            // The link is shown only when the feed gave notes, and it opens them through the
            // shell.
            if (_feed?.Notes is { } url)
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        };
        _install.Click += async (_, _) => await Install();
        var close = new Button { Content = "CLOSE", Width = 110, Margin = new Thickness(14, 0, 0, 0), IsCancel = true };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = $"Installed version {AppInfoText.Version}" },
                _status,
                _notes,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children = { _install, close },
                },
            },
        };
        // The check starts once the window is loaded, so its status text is on screen.
        Loaded += async (_, _) => await Check();
    }

    private async Task Check()
    {
        _status.Text = "Checking for updates…";
        try
        {
            var json = await Http.GetStringAsync(AppInfoText.UpdateFeedUrl);
            // Case-insensitive, so lowercase JSON keys bind to the record. A missing version stays
            // null and fails TryParse below.
            _feed = JsonSerializer.Deserialize<Feed>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            // Unreachable, timed out, a bad address or not JSON: said in the window, never thrown.
            _status.Text = "Could not reach the update server: " + ex.Message;
            return;
        }

        // A JSON null body deserializes to a null feed.
        if (_feed == null || !System.Version.TryParse(_feed.Version, out var newest))
        {
            _status.Text = "The update server's answer could not be read.";
            return;
        }
        // Compared as System.Version, so 1.10 is newer than 1.9. A missing part counts lowest, so
        // 1.2.0 is newer than 1.2.
        if (newest <= System.Version.Parse(AppInfoText.Version))
        {
            _status.Text = "You have the newest version.";
            return;
        }
        _status.Text = $"Version {_feed.Version} is available.";
        _notes.Visibility = _feed.Notes != null ? Visibility.Visible : Visibility.Collapsed;
        _install.Visibility = Visibility.Visible;
    }

    private async Task Install()
    {
        // A live call or open BBS windows are named first; the second press goes ahead.
        if (!_warned && _installWarning() is { } warning)
        {
            _warned = true;
            _status.Text = warning + "\nPress Install again to go ahead.";
            return;
        }

        // Disabled so a second press cannot start a second download. It is re-enabled only on
        // failure.
        _install.IsEnabled = false;
        _status.Text = "Downloading…";
        try
        {
            // The file takes the last path segment of the URL and replaces a same-named file in
            // temp. _feed is set here because Install is shown only after a successful check.
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_feed!.Url).LocalPath));
            // The whole download is held in memory before it is written.
            await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(_feed.Url));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _status.Text = "Download failed: " + ex.Message;
            _install.IsEnabled = true;
            return;
        }
        // Runs only after the shell accepted the file. The window closes before the caller is told
        // to shut down for the install.
        Close();
        _closeForInstall();
    }
}
