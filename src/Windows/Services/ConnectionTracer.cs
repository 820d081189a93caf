using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

/// <summary>
/// Runs a slow dial in copy-paste-able stages: resolving the address, opening the TCP
/// connection, negotiating TLS/SSH, and reports the stage a failed dial got stuck at.
///
/// The TCP probe reads the Windows socket table (GetExtendedTcpTable) for the app's own
/// outbound sockets.
/// </summary>
public sealed class ConnectionTracer
{
    /// <summary>
    /// Command lines echo the dial as a command line; Info and Error are the indented lines under
    /// it.
    /// </summary>
    public enum LineKind { Command, Info, Success, Error }
    private enum Stage { Resolve, Tcp, Handshake, Done }

    /// <summary>
    /// Values of the Windows MIB_TCP_STATE enumeration, as they appear in the state column of the
    /// TCP table rows.
    /// </summary>
    private const int TcpStateSynSent = 3;
    private const int TcpStateEstablished = 5;

    // Only turn over what the native log has gained since this dial began.
    private int _nativeLogSeen;

    private readonly SavedConnection _connection;
    private readonly Action<string, LineKind> _log;
    private readonly Action<string> _setStatus;
    private readonly Stopwatch _stageClock = new();
    /// <summary>
    /// DispatcherTimer ticks on the dispatcher thread, so Tick, and the log and status callbacks it
    /// reaches, run there.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private readonly HashSet<IPAddress> _addresses = new();

    private string _stageLabel = string.Empty;
    private Stage _stage = Stage.Resolve;
    /// <summary>
    /// Keeps the "SYN sent" line to one per dial, although the state is seen on many ticks.
    /// </summary>
    private bool _synSentLogged;

    public ConnectionTracer(SavedConnection connection, Action<string, LineKind> log, Action<string> setStatus)
    {
        _connection = connection;
        _log = log;
        _setStatus = setStatus;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        // Clear what earlier dials left in the native log, so a stale tail is not
        // relayed to this dial's console as though it were a fresh failure.
        try { NativeBridge.syncterm_clear_ssh_debug_log(); } catch (EntryPointNotFoundException) { }
        // The log was just cleared, so reading restarts at its first character.
        _nativeLogSeen = 0;

        _log($"dial {_connection.Host}:{_connection.Port} --proto {ProtocolName(_connection.Protocol)}", LineKind.Command);
        EnterStage(Stage.Resolve, "resolve " + _connection.Host);
        _timer.Start();
        // Not awaited, so Start returns while the lookup is out, and Complete may run before it
        // finishes.
        _ = ResolveAsync();
    }

    /// <summary>
    /// Stops timing and prints the final verdict.
    /// </summary>
    public void Complete(bool success, bool timedOut, bool cancelled)
    {
        // Only the first call reports; later calls change nothing.
        if (_stage == Stage.Done)
            return;

        _timer.Stop();
        // One last read, so lines the core wrote after the last tick come before the verdict.
        PumpNativeLog();

        // Read before the stage becomes Done. The time is for the current stage alone: 12.34 s in
        // "open tcp" prints "failed after 12.3s".
        var stuckAt = _stageLabel;
        var elapsed = _stageClock.Elapsed.TotalSeconds;
        _stage = Stage.Done;

        if (success)
        {
            _log("CONNECT", LineKind.Success);
            _setStatus("[online]");
        }
        else if (cancelled)
        {
            _log("aborted by user", LineKind.Info);
            _setStatus("[aborted during: " + stuckAt + "]");
        }
        else
        {
            var reason = timedOut ? $"no response after {elapsed:0.0}s" : $"failed after {elapsed:0.0}s";
            _log($"NO CARRIER: stuck at {stuckAt} ({reason})", LineKind.Error);
            _setStatus("[stuck at: " + stuckAt + "]");
        }
    }

    private async Task ResolveAsync()
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // A literal address skips DNS entirely.
            var addresses = IPAddress.TryParse(_connection.Host, out var literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(_connection.Host);

            // Cancelled while the query was out.
            if (_stage != Stage.Resolve)
                return;

            // Mapped IPv6 forms are stored as IPv4, so they match rows from the IPv4 table.
            foreach (var address in addresses)
                _addresses.Add(Normalize(address));

            // Five addresses show as the first three followed by ", ...".
            var shown = string.Join(", ", addresses.Take(3).Select(a => a.ToString())) +
                        (addresses.Length > 3 ? ", ..." : string.Empty);
            _log($"  -> {shown} ({clock.ElapsedMilliseconds} ms)", LineKind.Info);

            // An empty answer leaves _addresses empty, so the TCP probe then matches any socket of
            // ours to this port.
            var target = addresses.Length > 0 ? addresses[0].ToString() : _connection.Host;
            EnterStage(Stage.Tcp, "open tcp " + FormatEndpoint(target, _connection.Port));
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            if (_stage != Stage.Resolve)
                return;
            _log("  !! lookup failed: " + ex.Message, LineKind.Error);
            // Left at Resolve, so Complete reports the dial as stuck at resolve.
        }
    }

    private void EnterStage(Stage stage, string command)
    {
        _stage = stage;
        _stageLabel = command;
        _stageClock.Restart();
        _log(command, LineKind.Command);
        UpdateStatus();
    }

    private void Tick()
    {
        PumpNativeLog();

        if (_stage == Stage.Tcp)
            CheckTcp();

        if (_stage != Stage.Done)
            UpdateStatus();
    }

    private void UpdateStatus()
    {
        // For example "[open tcp host:23]  3.4s".
        _setStatus($"[{_stageLabel}]  {_stageClock.Elapsed.TotalSeconds:0.0}s");
    }

    private void CheckTcp()
    {
        var state = FindTcpState(_connection.Port, _addresses);
        if (state == TcpStateEstablished)
        {
            _log($"  established ({_stageClock.ElapsedMilliseconds} ms)", LineKind.Success);
            EnterStage(Stage.Handshake, HandshakeCommand(_connection.Protocol));
        }
        else if (state == TcpStateSynSent && !_synSentLogged)
        {
            _synSentLogged = true;
            _log("  SYN sent, waiting for an answer", LineKind.Info);
        }
    }

    /// <summary>
    /// Relays the lines the native core adds to its SSH debug log, marking failures as
    /// errors. Header lines are skipped.
    /// </summary>
    private void PumpNativeLog()
    {
        var log = ConnectionManager.GetSshDebugLog();
        // A shorter log means it was cleared or replaced, so reading starts again from the
        // beginning.
        if (log.Length < _nativeLogSeen)
            _nativeLogSeen = 0;

        // Until a line ends there is nothing complete to show, so leave _nativeLogSeen at
        // the last newline and pick the rest up next time.
        var completeTo = log.LastIndexOf('\n');
        // This also covers a log with no newline yet, where completeTo is -1.
        if (completeTo < _nativeLogSeen)
            return;

        // With 10 characters seen and the last newline at index 25, this takes the 16 characters
        // from 10 through 25.
        var gained = log.Substring(_nativeLogSeen, completeTo + 1 - _nativeLogSeen);
        // The text ends in '\n', so the last piece is always empty and the length check skips it.
        foreach (var raw in gained.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0 || line.StartsWith("===") ||
                line.StartsWith("Host:") || line.StartsWith("Username:"))
                continue;

            var isFailure = line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
                            line.StartsWith("[uifcmsg", StringComparison.Ordinal) ||
                            line.StartsWith("[error]", StringComparison.Ordinal);
            _log("  " + line, isFailure ? LineKind.Error : LineKind.Info);
        }

        // Moves past the newline, so the next read starts on a fresh line.
        _nativeLogSeen = completeTo + 1;
    }

    private static string ProtocolName(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.SSH => "ssh",
        ConnectionProtocol.TelnetS => "telnets",
        ConnectionProtocol.WebSocket => "ws",
        ConnectionProtocol.SecureWebSocket => "wss",
        ConnectionProtocol.Raw => "raw",
        _ => "telnet",
    };

    private static string HandshakeCommand(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.TelnetS => "tls handshake",
        ConnectionProtocol.SSH => "ssh handshake + login",
        ConnectionProtocol.SecureWebSocket => "tls handshake + websocket upgrade",
        ConnectionProtocol.WebSocket => "websocket upgrade",
        ConnectionProtocol.Raw => "raw session",
        _ => "telnet session",
    };

    private static string FormatEndpoint(string host, int port)
    {
        // IPv6 literals are bracketed so the port separator stays unambiguous, as in "[::1]:22".
        return host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
    }

    private static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    // ------------------------------------------ TCP table (iphlpapi) ---

    private const int AfInet = 2;
    /// <summary>
    /// Windows AF_INET6 value; AF_INET is 2 on every platform.
    /// </summary>
    private const int AfInet6 = 23;
    /// <summary>
    /// TCP_TABLE_OWNER_PID_ALL: rows for every state, with the owning process id.
    /// </summary>
    private const int TcpTableOwnerPidAll = 5;
    /// <summary>
    /// MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port, pid, at
    /// offsets 0 to 20.
    /// </summary>
    private const int Tcp4RowSize = 4 * 6;                          // six DWORDs
    /// <summary>
    /// MIB_TCP6ROW_OWNER_PID, 56 bytes: remote address at 24, remote port at 44, state at 48, pid
    /// at 52.
    /// </summary>
    private const int Tcp6RowSize = 16 + 4 + 4 + 16 + 4 + 4 + 4 + 4; // local and remote address, scope id, port, then state and owner

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(
        IntPtr table, ref int size, bool sort, int addressFamily, int tableClass, uint reserved);

    /// <summary>
    /// The state of this process's own socket to the given port. <paramref name="remotes"/>
    /// is the resolved address list: with it the match is exact, and without it it falls
    /// back to any port-match.
    /// </summary>
    private static int? FindTcpState(int port, HashSet<IPAddress> remotes)
    {
        var pid = Environment.ProcessId;
        int? found = ScanTcpTable(AfInet, port, pid, remotes);
        // An established IPv4 row settles it, so the IPv6 table is not read.
        if (found == TcpStateEstablished)
            return found;

        int? found6 = ScanTcpTable(AfInet6, port, pid, remotes);
        // Any IPv6 result is preferred; otherwise the IPv4 result is returned, which may be null.
        return found6 ?? found;
    }

    /// <summary>
    /// An ESTABLISHED row wins over an earlier SYN_SENT, so the line that flips from
    /// "waiting" to established is reliable rather than dependent on which state the
    /// single poll happened to catch.
    /// </summary>
    private static int? ScanTcpTable(int family, int port, int pid, HashSet<IPAddress> remotes)
    {
        var size = 0;
        // The first call only learns the buffer size. If the table grows before the second call,
        // that call fails and returns null, and the next tick tries again.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerPidAll, 0);
        if (size <= 0)
            return null;

        var table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, family, TcpTableOwnerPidAll, 0) != 0)
                return null;

            // The table starts with the row count as a DWORD, and the rows follow at offset 4.
            var count = Marshal.ReadInt32(table);
            int? synSent = null;

            for (var i = 0; i < count; i++)
            {
                int state, owner, remotePort;
                IPAddress remote;

                if (family == AfInet)
                {
                    var row = table + 4 + i * Tcp4RowSize;
                    state = Marshal.ReadInt32(row, 0);
                    // The DWORD holds the address in network byte order, which is what
                    // IPAddress(long) expects. The unsigned cast keeps addresses with the high bit
                    // set from becoming negative.
                    remote = new IPAddress(unchecked((uint)Marshal.ReadInt32(row, 12)));

                    // Port dwords, low word holding the port in network byte order.
                    remotePort = PortFromNetworkOrder(Marshal.ReadInt32(row, 16));
                    owner = Marshal.ReadInt32(row, 20);
                }
                else
                {
                    var row = table + 4 + i * Tcp6RowSize;
                    var address = new byte[16];
                    Marshal.Copy(row + 24, address, 0, 16); // remote tuple follows the local one
                    remote = new IPAddress(address);

                    remotePort = PortFromNetworkOrder(Marshal.ReadInt32(row, 44));
                    state = Marshal.ReadInt32(row, 48);
                    owner = Marshal.ReadInt32(row, 52);
                }

                if (owner != pid || remotePort != port)
                    continue;
                if (remotes.Count > 0 && !remotes.Contains(Normalize(remote)))
                    continue;

                if (state == TcpStateEstablished)
                    return state;
                // Keeps the first other state seen, whatever it is; CheckTcp acts only on 3 and 5.
                synSent ??= state;
            }
            return synSent;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    /// <summary>
    /// The low word holds the port with its bytes swapped: raw 0x1700 gives 23.
    /// </summary>
    private static int PortFromNetworkOrder(int raw) =>
        ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
}
