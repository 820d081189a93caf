namespace TERMinator.Windows.Services;

/// <summary>Connection state surfaced by the host/session layers.</summary>
public enum ConnectionState
{
    /// <summary>
    /// Disconnected is the default value of this enum.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
}
