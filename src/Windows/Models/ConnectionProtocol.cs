/*
 * Lists connection protocols, which JSON stores as names, not numbers.
 */
using System.Text.Json.Serialization;

namespace TERMinator.Windows.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConnectionProtocol
{
    Telnet,
    SSH,
    TelnetS,
    WebSocket,
    SecureWebSocket,
    Raw
}
