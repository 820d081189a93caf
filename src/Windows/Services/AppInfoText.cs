using System.Diagnostics.CodeAnalysis;

namespace TERMinator.Windows.Services;

/// <summary>Changelog and credits text for the about page.</summary>
public static class AppInfoText {
	/// <summary>The installed version, shown by About and the Changelog; MainWindow.AppVersion reads it.</summary>
	public const string Version = "1.1.7";
	/// <summary>Concatenated lines for the fullscreen credits crawl.</summary>
	public static string[] CreditsLines() => string.Concat(Credits.Select(static run => run.Text)).Split('\n');
	/// <summary>Hardcoded changelog, newest release first.</summary>
	public static readonly string[] Changelog = new[] {
		"v1.1.7",
		"• TAP+ improvements",
		"• Connection time out retries",
		"• SSH lockup fix",
		"",
		"v1.1.6",
		"• Rainwire screen engine support",
		"• Rainwire gadget engine support",
		"• CTRL-A fix",
		"• Removed F1 key for help",
		"• TRACE performance upgrades",
		"",
		"v1.1.5",
		"• Rainwire BBS support",
		"• ZMODEM 8K optimizations",
		"• Added Check for Updates in Help menu",
		"• Rainwire multi-window support",
		"",
		"v1.1.4",
		"• Multi-window/multi-BBS support",
		"• Super ZMODEM 8K support",
		"• Ed25519 SSH key support",
		"",
		"v1.1.3",
		"• TRACE - GPU support",
		"• TRACE - gamepad support",
		"• TRACE - mouse support",
		"",
		"v1.1.2",
		"• TRACE support (TERMinator Render and Compute Engine)",
		"• Variable connection timeout",
		"",
		"v1.1.1",
		"• JPEG XL graphics for BBS doors",
		"• BBS door sound and music",
		"• Sixel performance improvements",
		"",
		"v1.1.0",
		"• Layout overhaul",
		"• Command line mode (Elite)",
		"• Side-by-side layout option",
		"• TelnetS fix for BBSs with misconfigured certs",
		"• Proper 4:3 aspect ratio",
		"• CRT and scanline effects",
		"• Phonebook import / export",
		"• In-app help (F1)",
		"• Save Screenshot, and the SSH debug log on demand",
		"• Terminal right-click menu",
		"• Per-connection BBS status line",
		"• Commodore PETSCII support (C64 / C128 screen modes)",
		"• XMODEM / YMODEM file transfers",
		"• Windows secure sockets support (WebSocket / Secure WebSocket)",
		"• Raw connection type",
		"• 132x60 screen modes added",
		"• True color support",
		"• Better Sixel support",
		"• ZMODEM batch uploads",
		"",
		"v1.0.0",
		"• ZMODEM fixes/improvements",
		"• Dynamic font switching",
		"• Added 5 Amiga fonts",
		"• Phonebook alphabetical sort",
	};
	/// <summary>Text runs for the fullscreen credits crawl, each with an optional link target.</summary>
	public static readonly (string Text, string? Url)[] Credits = new (string Text, string? Url)[] {
		("Based on SyncTERM, we would not exist without the legendary work of\nSyncTERM, so hats off to the SyncTERM folks!\n\nLinux version by Sample Dev 2026\nSample Dev Studio\n", null),
		("contact@studio.example", "mailto:contact@studio.example"),
		("\n", null),
		("community.example", "https://community.example"),
		("\n\nSpecial thx to Sample Artist (SA) for the artwork and testing!\nHe may be reached at: ", null),
		("artist@artist.example", "mailto:artist@artist.example"),
		(" for collaborations and commissions\n\nThis application is open source and licensed under the GNU GPL v2.\nGitHub: ", null),
		("repo.example/TERMinator-Linux", "https://repo.example/TERMinator-Linux"),
	};
	/// <summary>Release feed Help > Check for Updates asks, next to the repository above.</summary>
	public const string UpdateFeed = "https://repo.example/TERMinator-Linux/releases/latest.json";
	/// <summary>TERMINATOR_UPDATE_FEED overrides the feed (e.g. a local stand-in, see stubs/update-feed).</summary>
	public static string UpdateFeedUrl => Environment.GetEnvironmentVariable("TERMINATOR_UPDATE_FEED") is { Length: > 0 } url ? url : UpdateFeed;
}
