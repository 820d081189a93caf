namespace TERMinator.Windows.Models;

/// <summary>
/// Represents a saved connection profile for quick launch
/// </summary>
public class SavedConnection
{
    /// <summary>
    /// Unique identifier for this connection
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Display name for the connection (e.g., "My BBS")
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Hostname or IP address
    /// </summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Port number (default: 23 for Telnet, 22 for SSH)
    /// </summary>
    public int Port { get; set; } = 23;

    /// <summary>
    /// Connection protocol
    /// </summary>
    public ConnectionProtocol Protocol { get; set; }

    /// <summary>
    /// SSH username
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Whether credentials are saved for this connection. An SSH connection
    /// without saved credentials uses the blank login prompt.
    /// </summary>
    public bool SaveCredentials { get; set; }

    /// <summary>
    /// True when this saved SSH connection shows the blank
    /// username/password prompt.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool UsesBlankSshLogin => Protocol == ConnectionProtocol.SSH && !SaveCredentials;

    // Display preferences
    public string? FontName { get; set; }
    /// <summary>
    /// Stored as a plain integer; the code shown here gives no meaning to its values.
    /// </summary>
    public int ScreenMode { get; set; } = 0;

    /// <summary>
    /// Whether to show the status bar
    /// </summary>
    public bool ShowStatusBar { get; set; } = false;

    /// <summary>
    /// Sort order for organizing lists
    /// </summary>
    public int SortOrder { get; set; } = 0;

    /// <summary>
    /// Last connected time (for sorting by recent)
    /// </summary>
    public DateTime LastConnected { get; set; }

    /// <summary>
    /// Path to the saved snapshot image for this connection (if any)
    /// </summary>
    public string? SnapshotPath { get; set; }

    /// <summary>
    /// Resolved path for the launchpad snapshot button
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SnapshotImagePath =>
        SnapshotPath ?? "/Assets/snapshots/no_snapshot.png";

    /// <summary>
    /// Marks a linked entry; not written when false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool Linked { get; set; }

    /// <summary>Token of a linked entry.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? LinkToken { get; set; }

    /// <summary>Board name of a linked entry.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? LinkBoard { get; set; }

    /// <summary>
    /// Display address. Port is omitted when it
    /// matches the well-known default for this protocol.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayAddress
    {
        // The port is left out only when it equals the protocol's default. A Telnet entry on
        // port 23 shows just the host, while port 2323 shows "host:2323".
        get
        {
            var def = GetDefaultPort(Protocol);
            return Port == def ? Host : $"{Host}:{Port}";
        }
    }

    /// <summary>
    /// Any protocol not listed falls back to 23, the same as Telnet. The switch must be kept in
    /// step with the ConnectionProtocol enum.
    /// </summary>
    public static int GetDefaultPort(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Telnet => 23,
        ConnectionProtocol.Raw => 23,
        ConnectionProtocol.SSH => 22,
        ConnectionProtocol.TelnetS => 992,
        ConnectionProtocol.WebSocket => 80,
        ConnectionProtocol.SecureWebSocket => 443,
        _ => 23
    };

    /// <summary>
    /// Get the corresponding protocol number for the native session
    /// </summary>
    public int GetNativeProtocol()
    {
        // An unmapped protocol is sent to the native session as Telnet.
        return Protocol switch
        {
            ConnectionProtocol.Telnet => Services.NativeBridge.CONN_TYPE_TELNET,
            ConnectionProtocol.Raw => Services.NativeBridge.CONN_TYPE_RAW,
            ConnectionProtocol.SSH => Services.NativeBridge.CONN_TYPE_SSH,
            ConnectionProtocol.TelnetS => Services.NativeBridge.CONN_TYPE_TELNETS,
            ConnectionProtocol.WebSocket => Services.NativeBridge.CONN_TYPE_WEBSOCKET,
            ConnectionProtocol.SecureWebSocket => Services.NativeBridge.CONN_TYPE_WEBSOCKETS,
            _ => Services.NativeBridge.CONN_TYPE_TELNET
        };
    }
}
