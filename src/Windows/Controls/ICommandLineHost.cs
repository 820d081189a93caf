/*
 * Declares what a command-line control needs from its host: the saved board list and connecting to
 * one, adding and removing boards, quick-connect slots, phonebook export and import, boot text,
 * display and baud settings, a call total, and loading the GUI or quitting.
 */
using System.Collections.Generic;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Controls;

public interface ICommandLineHost
{
    IReadOnlyList<SavedConnection> Boards { get; }
    string VersionText { get; }
    bool CrtEnabled { get; }
    void SetCrtEnabled(bool enabled);
    SavedConnection CreateConnection(string host, int port, ConnectionProtocol protocol, string username);
    void ConnectTo(SavedConnection connection);
    void AddBoard(SavedConnection board);
    void RemoveBoard(SavedConnection board);
    SavedConnection GetQuickConnect(int slot);
    void SetQuickConnect(int slot, SavedConnection board);
    void ExportPhonebook();
    void ImportPhonebook();
    IReadOnlyList<string> BootLines { get; }
    int EmulatedBaud { get; }
    void SetEmulatedBaud(int bps);
    void ShowMatrix();
    int TotalCalls { get; }
    string Phosphor { get; }
    void SetPhosphor(string mode);
    void LoadGui();
    void QuitApp();
}
