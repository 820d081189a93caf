using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TERMinator.Linux;
using TERMinator.Linux.Models;
using TERMinator.Linux.ViewModels;
using TERMinator.Linux.Views;
using Xunit;

namespace TERMinator.Tests;

/// <summary>
/// A BBS on 127.0.0.1 for the job tests: it sends its screen when a caller connects, keeps
/// every byte it receives, and can send more or hang up.
/// </summary>
public sealed class LocalBoard : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly MemoryStream _received = new();
    private TcpClient? _client;

    public LocalBoard(string screen) : this(Encoding.Latin1.GetBytes(screen)) { }

    public LocalBoard(byte[] screen)
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            _client = await _listener.AcceptTcpClientAsync();
            var stream = _client.GetStream();
            await stream.WriteAsync(screen);
            var buffer = new byte[4096];
            int n;
            try
            {
                while ((n = await stream.ReadAsync(buffer)) > 0)
                    lock (_received) _received.Write(buffer, 0, n);
            }
            catch (IOException) { }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Everything the caller has sent so far.</summary>
    public byte[] Received { get { lock (_received) return _received.ToArray(); } }

    public void Send(string text) => Send(Encoding.Latin1.GetBytes(text));

    public void Send(byte[] data) => _client!.GetStream().Write(data);

    public void HangUp() => _client?.Close();

    /// <summary>
    /// Runs a program in a folder (e.g. lrzsz's sz or rz) on the caller's connection: what the
    /// caller sends from now on goes to its stdin, its stdout goes to the caller.
    /// </summary>
    public Process Run(string dir, string program, params string[] args)
    {
        var info = new ProcessStartInfo(program)
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        int offset = Received.Length;
        var process = Process.Start(info)!;
        _ = process.StandardOutput.BaseStream.CopyToAsync(_client!.GetStream());
        _ = process.StandardError.ReadToEndAsync();
        _ = Task.Run(async () =>
        {
            var stdin = process.StandardInput.BaseStream;
            try
            {
                while (!process.HasExited)
                {
                    var data = Received;
                    if (data.Length > offset)
                    {
                        await stdin.WriteAsync(data.AsMemory(offset));
                        await stdin.FlushAsync();
                        offset = data.Length;
                    }
                    else await Task.Delay(5);
                }
            }
            catch (IOException) { }
        });
        return process;
    }

    public SavedConnection Entry(string name = "Local Board", ConnectionProtocol protocol = ConnectionProtocol.Raw) =>
        new() { Name = name, Host = "127.0.0.1", Port = Port, Protocol = protocol };

    /// <summary>
    /// Dials the board as a user does: saved in the phonebook, picked there, CONNECT. Returns
    /// once the terminal shows the connected session.
    /// </summary>
    public async Task<TerminalView> Dial(MainWindow window, SavedConnection entry)
    {
        App.PhonebookService.Add(entry);
        window.FindControl<MenuItem>("MenuPhonebook")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var content = window.FindControl<ContentControl>("ContentArea")!;
        var phonebook = (PhonebookViewModel)((Control)content.Content!).DataContext!;
        phonebook.SelectedConnection = phonebook.Connections.Single(c => c.Id == entry.Id);
        phonebook.ConnectToSelectedCommand.Execute(null);
        var terminal = Assert.IsType<TerminalView>(content.Content);
        Assert.True(await TestApp.Until(() => App.ConnectionManager.State == Linux.Services.ConnectionState.Connected));
        return terminal;
    }

    /// <summary>
    /// A port that never answers a call: its one-place accept queue is already full, so the
    /// caller's SYN goes unanswered. Dispose the socket to free the port.
    /// </summary>
    public static Socket Unanswering(out int port, out TcpClient filler)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        socket.Listen(0);
        port = ((IPEndPoint)socket.LocalEndPoint!).Port;
        filler = new TcpClient();
        filler.Connect(IPAddress.Loopback, port);
        return socket;
    }

    public void Dispose()
    {
        _client?.Close();
        _listener.Stop();
    }
}
