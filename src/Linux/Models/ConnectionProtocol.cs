using System.Text.Json.Serialization;

namespace TERMinator.Linux.Models;

/// <summary>
/// Transport selection for a saved BBS connection.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConnectionProtocol
{
    /// <summary>
    /// Values are fixed explicitly; the JSON converter writes names, not these numbers.
    /// </summary>
    Telnet = 0,
    SSH = 1,
    TelnetS = 2, // TLS-wrapped telnet
    WebSocket = 3, // ws://
    SecureWebSocket = 4, // wss://
    /// <summary>
    /// Raw is a serial line rather than a network transport.
    /// </summary>
    Raw = 5, // direct serial port
}
