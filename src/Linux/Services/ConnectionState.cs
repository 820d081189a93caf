/*
 * Names the three stages of a link, from none to established.
 */
namespace TERMinator.Linux.Services;

public enum ConnectionState
{
    /// <summary>
    /// Disconnected is zero, so it is the default value.
    /// </summary>
    Disconnected,
    Connecting,
    Connected
}
