using System.Collections.Generic;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Bridge between the StatusBar command-line input and the host window's menu actions.
/// </summary>
public interface ICommandLineHost
{
    // Phonebook queries
    IReadOnlyList<SavedConnection> Boards { get; }

    /// <summary>
    /// Version string the command line can print on request.
    /// </summary>
    string VersionText { get; }
    bool CrtEnabled { get; }
    void SetCrtEnabled(bool enabled);

    // Connection management
    SavedConnection? CreateConnection(string host, int port, ConnectionProtocol protocol, string username);
    /// <summary>
    /// Starts a session using the board's saved settings; CreateConnection may return null, so
    /// callers check before passing its result here.
    /// </summary>
    void ConnectTo(SavedConnection connection);
    void AddBoard(SavedConnection board);
    void RemoveBoard(SavedConnection board);
    /// <summary>
    /// Returns null when the slot holds no board.
    /// </summary>
    SavedConnection? GetQuickConnect(int slot);
    void SetQuickConnect(int slot, SavedConnection board);
    void ExportPhonebook();
    void ImportPhonebook();

    // Pseudo-BIOS console preset
    IReadOnlyList<string> BootLines { get; }
    int EmulatedBaud { get; }
    /// <summary>
    /// Takes a rate in bits per second.
    /// </summary>
    void SetEmulatedBaud(int bps);
    void ShowMatrix();
    int TotalCalls { get; }
    string Phosphor { get; }
    void SetPhosphor(string mode);

    // System
    void LoadGui();
    void QuitApp();
}
