using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Threading;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Services;

/// <summary>
/// Step-by-step connection log for the connect dialog: states what the
/// client is about to do, does it, and reports what happened.
/// </summary>
public sealed class ConnectionTracer
{
    /// <summary>How a line renders: the state command the client will execute, an informational
    /// result, a confirmed success (rendered green), or a failure (rendered red).</summary>
    public enum LineKind { Command, Info, Success, Error }

    // Linux tcp_states.h
    private const int TcpStateEstablished = 1;
    /// <summary>
    /// Values are the kernel's TCP state numbers as they appear, in hex, in the st column of
    /// /proc/net/tcp; only these two are acted on.
    /// </summary>
    private const int TcpStateSynSent = 2;

    private readonly SavedConnection _connection;
    private readonly Action<string, LineKind> _log;
    private readonly Action<string> _setStatus;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _stageClock = new();
    /// <summary>
    /// Peers from name resolution, stored normalized; while empty, the socket scan matches on port
    /// alone.
    /// </summary>
    private readonly HashSet<IPAddress> _addresses = new();

    private Stage _stage = Stage.Resolve;
    private string _stageLabel = string.Empty;
    private bool _synSentLogged;
    /// <summary>
    /// Character offset into the native debug log up to which lines have already been copied into
    /// this log.
    /// </summary>
    private int _nativeLogSeen;

    private enum Stage { Resolve, Tcp, Handshake, Done }

    public ConnectionTracer(
        SavedConnection connection,
        Action<string, LineKind> log,
        Action<string> setStatus)
    {
        _connection = connection;
        _log = log;
        _setStatus = setStatus;
        // Background priority keeps the 200 ms poll behind input and rendering work on the UI
        // thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        // The native log is process-wide: a previous connection's lines
        // must not be attributed to this one.
        try { NativeBridge.syncterm_clear_ssh_debug_log(); }
        catch (EntryPointNotFoundException) { }
        // Reset even when clearing the native log is unavailable, so reading starts again from the
        // beginning of whatever the log now holds.
        _nativeLogSeen = 0;

        _log($"dial {_connection.Host}:{_connection.Port} --proto {ProtocolName(_connection.Protocol)}", LineKind.Command);
        EnterStage(Stage.Resolve, "resolve " + _connection.Host);
        _timer.Start();
        // Fire-and-forget: ResolveAsync catches its own lookup failures and drops its result if
        // the stage has moved on.
        _ = ResolveAsync();
    }

    public void Complete(bool success, bool timedOut, bool cancelled)
    {
        // Makes Complete idempotent, so a second report (say, a timeout after a cancel) adds no
        // second outcome line.
        if (_stage == Stage.Done) return;
        _timer.Stop();
        // Drain the native log before the summary so its last lines appear above CONNECT or NO
        // CARRIER.
        PumpNativeLog();

        // Captured before the stage is set to Done, so the summary names the stage that was in
        // progress and how long it had run.
        var stageName = _stageLabel;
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
            _setStatus("[aborted during: " + stageName + "]");
        }
        else
        {
            var why = timedOut ? $"no response after {elapsed:0.0}s" : $"failed after {elapsed:0.0}s";
            _log($"NO CARRIER: stuck at {stageName} ({why})", LineKind.Error);
            _setStatus("[stuck at: " + stageName + "]");
        }
    }

    private async Task ResolveAsync()
    {
        var clock = Stopwatch.StartNew();
        IPAddress[] found;
        string? failure = null;
        try
        {
            // A literal address skips DNS; only the lookup can raise the exceptions caught below.
            found = IPAddress.TryParse(_connection.Host, out var literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(_connection.Host).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            found = Array.Empty<IPAddress>();
            failure = ex.Message;
        }

        // The lookup continues off the UI thread because of ConfigureAwait(false); log writes and
        // stage changes are marshalled back here.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_stage != Stage.Resolve) return; // the user aborted or the session tore down
            if (failure != null)
            {
                _log("  !! lookup failed: " + failure, LineKind.Error);
                // The stage stays at Resolve, and its clock keeps running until Complete reports
                // the failure.
                return;
            }
            foreach (var ip in found) _addresses.Add(Normalize(ip));
            // At most three addresses are shown; with five found it reads "a, b, c, ...".
            var shown = string.Join(", ", found.Take(3)) + (found.Length > 3 ? ", ..." : string.Empty);
            _log($"  -> {shown} ({clock.ElapsedMilliseconds} ms)", LineKind.Info);

            // With no addresses the host name is shown instead, so the label still names a
            // destination.
            var target = found.Length > 0 ? found[0].ToString() : _connection.Host;
            EnterStage(Stage.Tcp, "open tcp " + FormatEndpoint(target, _connection.Port));
        });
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
        // TCP state is only polled while in the Tcp stage; nothing observes the handshake stage
        // from here.
        if (_stage == Stage.Tcp) CheckTcp();
        if (_stage != Stage.Done) UpdateStatus();
    }

    private void UpdateStatus() => _setStatus($"[{_stageLabel}]  {_stageClock.Elapsed.TotalSeconds:0.0}s");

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
            // SYN_SENT keeps appearing on every poll until the peer answers; the flag limits it to
            // one log line.
            _synSentLogged = true;
            _log("  SYN sent, waiting for an answer", LineKind.Info);
        }
    }

    /// <summary>
    /// Copies the completed native log lines into the connection log. Line-granular
    /// draining: a partial trailing line is held for the next poll.
    /// </summary>
    private void PumpNativeLog()
    {
        var log = ConnectionManager.GetSshDebugLog();
        // A shorter log means it was cleared, and the old offset would run past the end.
        if (log.Length < _nativeLogSeen) _nativeLogSeen = 0; // the log was cleared underneath us

        var end = log.LastIndexOf('\n');
        // No newline after the offset means there is at most a partial line pending, so nothing is
        // read yet.
        if (end < _nativeLogSeen) return;

        foreach (var raw in log.Substring(_nativeLogSeen, end + 1 - _nativeLogSeen).Split('\n'))
        {
            var line = raw.Trim();
            // Header and identity lines from the native log are left out of the connection log.
            if (line.Length == 0 || line.StartsWith("===") || line.StartsWith("Host:") || line.StartsWith("Username:"))
                continue;
            var failed = line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
                         line.StartsWith("[uifcmsg", StringComparison.Ordinal) ||
                         line.StartsWith("[error]", StringComparison.Ordinal);
            _log("  " + line, failed ? LineKind.Error : LineKind.Info);
        }
        // Advance past the last newline only; a trailing partial line is read on a later poll once
        // it is complete.
        _nativeLogSeen = end + 1;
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

    /// <summary>
    /// Only names the stage; the handshake itself is carried out elsewhere.
    /// </summary>
    private static string HandshakeCommand(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.TelnetS => "tls handshake",
        ConnectionProtocol.SSH => "ssh handshake + login",
        ConnectionProtocol.SecureWebSocket => "tls handshake + websocket upgrade",
        ConnectionProtocol.WebSocket => "websocket upgrade",
        ConnectionProtocol.Raw => "raw session",
        _ => "telnet session",
    };

    private static string FormatEndpoint(string host, int port) =>
        host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";

    // ---- TCP socket states (Linux: /proc/net/tcp{,6}) ---------------------------
    // Only OUR sockets are attributed: the process's own socket inodes are read from
    // /proc/self/fd (socket:[inode] links) and matched against the table.

    /// <summary>Normalizes v4-mapped-v6 addresses so comparisons are family-insensitive —
    /// the state table lists some addresses in mapped form.</summary>
    private static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>The TCP state of this process's own socket connected to
    /// <paramref name="port"/>: established beats whatever state is seen first. Null
    /// when neither table lists such a socket.</summary>
    private static int? FindTcpState(int port, HashSet<IPAddress> remotes)
    {
        var inodes = OwnSocketInodes();
        // With no socket inodes of our own, any table row would belong to another process.
        if (inodes.Count == 0) return null;
        var v4 = ScanProcTable("/proc/net/tcp", ipv6: false, port, inodes, remotes);
        // The IPv6 table is skipped once IPv4 shows the connection established.
        if (v4 == TcpStateEstablished) return v4;
        var v6 = ScanProcTable("/proc/net/tcp6", ipv6: true, port, inodes, remotes);
        // A state from the v6 table takes precedence over a non-established v4 state.
        return v6 ?? v4;
    }

    /// <summary>Inodes of this process's sockets, read from the link targets of the
    /// /proc/self/fd entries (the kernel names sockets socket:[inode]).</summary>
    private static HashSet<long> OwnSocketInodes()
    {
        var inodes = new HashSet<long>();
        try
        {
            foreach (var fd in Directory.EnumerateFileSystemEntries("/proc/self/fd"))
            {
                string? target;
                try { target = new FileInfo(fd).LinkTarget; }
                catch { continue; }
                // "socket:[12345]": the inode is the text between the 8-character prefix and the
                // closing bracket.
                if (target != null && target.StartsWith("socket:[", StringComparison.Ordinal) &&
                    target.EndsWith(']') &&
                    long.TryParse(target.AsSpan(8, target.Length - 9), NumberStyles.None, CultureInfo.InvariantCulture, out var inode))
                    inodes.Add(inode);
            }
        }
        catch { }
        return inodes;
    }

    /// <summary>Three filters keep the reading about the connection: the row is one
    /// of our sockets (inode matches our fd list), the remote port is the dialed one, and —
    /// when the expected <paramref name="remotes"/> peer set is known — the remote address
    /// is one of them.</summary>
    private static int? ScanProcTable(string path, bool ipv6, int port, HashSet<long> inodes, HashSet<IPAddress> remotes)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path)) return null;
            lines = File.ReadAllLines(path);
        }
        catch { return null; }

        int? best = null;
        // Once established is seen, that result is returned right away; otherwise the first
        // matching row's state is kept.
        foreach (var line in lines.Skip(1)) // skip the header row
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // fields: sl, local:port, rem:port, st, tx:rx, tr:when, retrnsmt, uid, timeout, inode, ...
            if (fields.Length < 10 ||
                !long.TryParse(fields[9], NumberStyles.None, CultureInfo.InvariantCulture, out var inode) ||
                !inodes.Contains(inode)) continue;
            var colon = fields[2].IndexOf(':');
            // The remote port is hex in the table, so 0017 is port 23.
            if (colon < 0 || !int.TryParse(fields[2].AsSpan(colon + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var foreignPort) ||
                foreignPort != port) continue;
            if (!int.TryParse(fields[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var state))
                continue;
            // The remote address is decoded only when resolution produced peers to check against.
            if (remotes.Count > 0)
            {
                var remote = ParseProcAddress(fields[2].AsSpan(0, colon), ipv6);
                if (remote == null || !remotes.Contains(Normalize(remote))) continue;
            }
            if (state == TcpStateEstablished) return state;
            best ??= state;
        }
        return best;
    }

    /// <summary>Decodes a /proc/net/tcp hex address — 8 hex chars per 32-bit word, each
    /// word in host byte order.</summary>
    private static IPAddress? ParseProcAddress(ReadOnlySpan<char> hex, bool ipv6)
    {
        const int wordChars = 8;
        var words = ipv6 ? 4 : 1;
        // 8 hex characters for IPv4 and 32 for IPv6; any other length yields null.
        if (hex.Length != words * wordChars) return null;
        var bytes = new byte[words * 4];
        for (var w = 0; w < words; w++)
        {
            if (!uint.TryParse(hex.Slice(w * wordChars, wordChars), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var word))
                return null;
            for (var b = 0; b < 4; b++)
            {
                // Each word is printed from a host-order integer, so on a little-endian host the
                // low byte comes first: "0100007F" gives 127.0.0.1.
                var shift = BitConverter.IsLittleEndian ? 8 * b : 8 * (3 - b);
                bytes[w * 4 + b] = (byte)(word >> shift);
            }
        }
        try { return new IPAddress(bytes); }
        catch { return null; }
    }
}
