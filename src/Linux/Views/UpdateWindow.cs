/*
 * Checks the release feed for a newer version and, if asked, downloads and opens it. The
 * constructor builds the window and hooks Opened to Check, which fetches and parses the feed into
 * _feed. Check then shows the Install button and notes link only when the feed names a higher
 * version than the installed one. Install reads _feed and uses _warned to show the session warning
 * once. It then downloads to the temp folder, opens the file, closes the window and calls the
 * confirmation callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Views;

/// <summary>
/// Help > Check for Updates: asks the release feed (<see cref="AppInfoText.UpdateFeedUrl"/>) for
/// the newest version and, when it is newer, offers to install it. The feed is a small JSON
/// document: <c>{ "version": "1.2.0", "url": "…download…", "notes": "…release page…" }</c>.
/// Install downloads the release to the temp folder and hands it to the desktop opener.
/// </summary>
public class UpdateWindow : Window
{
    /// <summary>
    /// Deserialized case-insensitively, so lower-case feed keys such as "version" fill these
    /// properties; Notes may be absent, which leaves the notes link hidden.
    /// </summary>
    private sealed record Feed(string Version, string Url, string? Notes);

    /// <summary>
    /// One client serves every window. Its 15-second timeout applies per request, so the installer
    /// download must also finish within 15 seconds or it ends in the "Download failed" message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// A null result means there is nothing to warn about; any other string is shown once before
    /// installing goes ahead.
    /// </summary>
    private readonly Func<string?> _getSessionWarning;
    /// <summary>
    /// Runs only after the downloaded file has been opened and this window closed.
    /// </summary>
    private readonly Action _onConfirmed;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock _notes = new()
    {
        Text = "Release notes",
        Foreground = new SolidColorBrush(Color.Parse("#FFFFAA00")),
        TextDecorations = TextDecorations.Underline,
        Cursor = new Cursor(StandardCursorType.Hand),
        Margin = new Thickness(0, 8, 0, 0),
        IsVisible = false,
    };
    private readonly Button _install = new() { Content = "INSTALL", Width = 110, IsVisible = false };
    private Feed? _feed;
    private bool _warned;   // the session warning has been shown once

    public UpdateWindow(Func<string?> getSessionWarning, Action onConfirmed, Action<string> openInBrowser)
    {
        _getSessionWarning = getSessionWarning;
        _onConfirmed = onConfirmed;

        Title = "Check for Updates";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.Parse("#FF0D0D1A"));
        Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC"));

        // Does nothing until a feed with notes has been read; the link stays hidden until then
        // anyway.
        _notes.PointerReleased += (_, _) => { if (_feed?.Notes is { } url) openInBrowser(url); };
        _install.Click += async (_, _) => await Install();
        var close = new Button { Content = "CLOSE", Width = 110, Margin = new Thickness(14, 0, 0, 0) };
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
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // The check starts once the window is shown, so its status text appears in a visible
        // window; Check catches its own network and parse failures.
        Opened += async (_, _) => await Check();
    }

    private async Task Check()
    {
        _status.Text = "Checking for updates…";
        try
        {
            var json = await Http.GetStringAsync(AppInfoText.UpdateFeedUrl);
            // A feed body of JSON null deserializes to null, which the check below reports as
            // unreadable.
            _feed = JsonSerializer.Deserialize<Feed>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            // Unreachable, timed out, a bad address or not JSON: said in the window, never thrown.
            _status.Text = "Could not reach the update server: " + ex.Message;
            return;
        }

        // Version.TryParse accepts forms like "1.3" or "1.3.0" but rejects suffixes, so
        // "1.3.0-beta" ends here.
        if (_feed == null || !System.Version.TryParse(_feed.Version, out var newest))
        {
            _status.Text = "The update server's answer could not be read.";
            return;
        }
        // System.Version treats a missing component as lower than zero, so a feed of "1.2" counts
        // as older than an installed "1.2.0".
        if (newest <= System.Version.Parse(AppInfoText.Version))
        {
            _status.Text = "You have the newest version.";
            return;
        }
        _status.Text = $"Version {_feed.Version} is available.";
        _notes.IsVisible = _feed.Notes != null;
        _install.IsVisible = true;
    }

    private async Task Install()
    {
        // A live call or open BBS windows are named first; the second press goes ahead.
        if (!_warned && _getSessionWarning() is { } warning)
        {
            _warned = true;
            _status.Text = warning + "\nPress Install again to go ahead.";
            return;
        }

        // Disabled while downloading so a second click can't start a parallel download.
        _install.IsEnabled = false;
        _status.Text = "Downloading…";
        try
        {
            // The file name is the last segment of the URL path, without any query string; for
            // example, a path ending "/dl/app-1.3.0.deb" is saved as app-1.3.0.deb in the temp
            // folder. _feed is set because Install is only visible after Check filled it.
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_feed!.Url).LocalPath));
            await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(_feed.Url));
            // With shell execute, the file goes to the desktop's default handler for its type
            // rather than being run directly.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _status.Text = "Download failed: " + ex.Message;
            // Re-enabled so the user can retry; _warned stays true, so a retry skips the warning.
            _install.IsEnabled = true;
            return;
        }
        Close();
        _onConfirmed();
    }
}
