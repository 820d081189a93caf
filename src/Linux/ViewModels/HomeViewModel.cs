/*
 * Backs a home screen that has four quick-connect slots and a set of buttons. The buttons do no
 * work themselves; each one raises an event for a host to handle. Each slot holds a
 * SavedConnection, and the slot's label, image, target text and two visibility flags are computed
 * from it and announced again whenever the slot changes. A slot choice is stored in settings as a
 * connection id: AssignSlot writes the slot and its id and then saves. LoadQuickConnects, which
 * the constructor runs, turns the stored ids back into connections through the phonebook. Picking
 * a slot only raises PickQuickConnectRequested with the slot number, and a handler can then call
 * SetQuickConnect.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Each event is raised through a null-conditional invoke, so a command with no subscriber does
    /// nothing.
    /// </summary>
    public event Action<SavedConnection>? ConnectRequested;
    public event Action? PhonebookRequested;
    public event Action? SettingsRequested;
    public event Action? CrtRequested;
    public event Action? ToggleLayoutRequested;
    public event Action? CommandLineRequested;
    /// <summary>
    /// Carries the slot number, 1 to 4, of the pick command that raised it.
    /// </summary>
    public event Action<int>? PickQuickConnectRequested;

    /// <summary>
    /// Fallback image for an empty slot or for a connection whose SnapshotImagePath is null.
    /// </summary>
    private const string NoSnapshot = "avares://TERMinator/Assets/snapshots/no_snapshot.png";

    private readonly PhonebookService _phonebook;
    private readonly SettingsService _settings;

    /// <summary>
    /// The generated property setters call the matching OnQuickConnectNChanged partials below, but
    /// only when the new value differs from the old one.
    /// </summary>
    [ObservableProperty] private SavedConnection? _quickConnect1;
    [ObservableProperty] private SavedConnection? _quickConnect2;
    [ObservableProperty] private SavedConnection? _quickConnect3;
    [ObservableProperty] private SavedConnection? _quickConnect4;

    /// <summary>
    /// The derived slot properties are plain getters that raise no change notice of their own.
    /// Without these calls, bindings to them would keep showing stale values after a slot changes.
    /// </summary>
    partial void OnQuickConnect1Changed(SavedConnection? value)
    {
        OnPropertyChanged(nameof(HasQuickConnect1));
        OnPropertyChanged(nameof(HasNoQuickConnect1));
        OnPropertyChanged(nameof(QuickConnect1Label));
        OnPropertyChanged(nameof(QuickConnect1Image));
        OnPropertyChanged(nameof(QuickConnect1Target));
    }

    partial void OnQuickConnect2Changed(SavedConnection? value)
    {
        OnPropertyChanged(nameof(HasQuickConnect2));
        OnPropertyChanged(nameof(HasNoQuickConnect2));
        OnPropertyChanged(nameof(QuickConnect2Label));
        OnPropertyChanged(nameof(QuickConnect2Image));
        OnPropertyChanged(nameof(QuickConnect2Target));
    }

    partial void OnQuickConnect3Changed(SavedConnection? value)
    {
        OnPropertyChanged(nameof(HasQuickConnect3));
        OnPropertyChanged(nameof(HasNoQuickConnect3));
        OnPropertyChanged(nameof(QuickConnect3Label));
        OnPropertyChanged(nameof(QuickConnect3Image));
        OnPropertyChanged(nameof(QuickConnect3Target));
    }

    partial void OnQuickConnect4Changed(SavedConnection? value)
    {
        OnPropertyChanged(nameof(HasQuickConnect4));
        OnPropertyChanged(nameof(HasNoQuickConnect4));
        OnPropertyChanged(nameof(QuickConnect4Label));
        OnPropertyChanged(nameof(QuickConnect4Image));
        OnPropertyChanged(nameof(QuickConnect4Target));
    }

    /// <summary>
    /// For each slot, Has and HasNo are always opposites.
    /// </summary>
    public bool HasQuickConnect1 => QuickConnect1 is not null;
    public bool HasQuickConnect2 => QuickConnect2 is not null;
    public bool HasQuickConnect3 => QuickConnect3 is not null;
    public bool HasQuickConnect4 => QuickConnect4 is not null;

    public bool HasNoQuickConnect1 => QuickConnect1 is null;
    public bool HasNoQuickConnect2 => QuickConnect2 is null;
    public bool HasNoQuickConnect3 => QuickConnect3 is null;
    public bool HasNoQuickConnect4 => QuickConnect4 is null;

    /// <summary>
    /// Shows "(empty)" when the slot is null or the connection's Name is null.
    /// </summary>
    public string QuickConnect1Label => QuickConnect1?.Name ?? "(empty)";
    public string QuickConnect2Label => QuickConnect2?.Name ?? "(empty)";
    public string QuickConnect3Label => QuickConnect3?.Name ?? "(empty)";
    public string QuickConnect4Label => QuickConnect4?.Name ?? "(empty)";

    public string QuickConnect1Image => QuickConnect1?.SnapshotImagePath ?? NoSnapshot;
    public string QuickConnect2Image => QuickConnect2?.SnapshotImagePath ?? NoSnapshot;
    public string QuickConnect3Image => QuickConnect3?.SnapshotImagePath ?? NoSnapshot;
    public string QuickConnect4Image => QuickConnect4?.SnapshotImagePath ?? NoSnapshot;

    public string QuickConnect1Target => TargetLabel(QuickConnect1);
    public string QuickConnect2Target => TargetLabel(QuickConnect2);
    public string QuickConnect3Target => TargetLabel(QuickConnect3);
    public string QuickConnect4Target => TargetLabel(QuickConnect4);

    /// <summary>
    /// Returns an empty string for an empty slot. WebSocket and SecureWebSocket map to WS and WSS,
    /// and any other protocol uses its enum name in upper case. For example, SecureWebSocket with
    /// host h and port 8080 gives "WSS // h:8080".
    /// </summary>
    private static string TargetLabel(SavedConnection? connection)
    {
        if (connection is null)
        {
            return string.Empty;
        }

        var protocol = connection.Protocol switch
        {
            ConnectionProtocol.WebSocket => "WS",
            ConnectionProtocol.SecureWebSocket => "WSS",
            _ => connection.Protocol.ToString().ToUpperInvariant()
        };

        return $"{protocol} // {connection.Host}:{connection.Port}";
    }

    /// <summary>
    /// Both services must be assigned before LoadQuickConnects runs, because it reads both of them.
    /// </summary>
    public HomeViewModel(PhonebookService phonebook, SettingsService settings)
    {
        _phonebook = phonebook;
        _settings = settings;
        LoadQuickConnects();
    }

    [RelayCommand]
    private void PickQuickConnect1() => PickQuickConnectRequested?.Invoke(1);

    [RelayCommand]
    private void PickQuickConnect2() => PickQuickConnectRequested?.Invoke(2);

    [RelayCommand]
    private void PickQuickConnect3() => PickQuickConnectRequested?.Invoke(3);

    [RelayCommand]
    private void PickQuickConnect4() => PickQuickConnectRequested?.Invoke(4);

    /// <summary>
    /// The command can still run on an empty slot. This guard keeps ConnectRequested from being
    /// raised with null.
    /// </summary>
    [RelayCommand]
    private void ConnectQuick1()
    {
        if (QuickConnect1 is not null)
            ConnectRequested?.Invoke(QuickConnect1);
    }

    [RelayCommand]
    private void ConnectQuick2()
    {
        if (QuickConnect2 is not null)
            ConnectRequested?.Invoke(QuickConnect2);
    }

    [RelayCommand]
    private void ConnectQuick3()
    {
        if (QuickConnect3 is not null)
            ConnectRequested?.Invoke(QuickConnect3);
    }

    [RelayCommand]
    private void ConnectQuick4()
    {
        if (QuickConnect4 is not null)
            ConnectRequested?.Invoke(QuickConnect4);
    }

    [RelayCommand]
    private void OpenPhonebook() => PhonebookRequested?.Invoke();

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke();

    [RelayCommand]
    private void OpenCrt() => CrtRequested?.Invoke();

    [RelayCommand]
    private void ToggleLayout() => ToggleLayoutRequested?.Invoke();

    [RelayCommand]
    private void OpenCommandLine() => CommandLineRequested?.Invoke();

    /// <summary>
    /// Passing null here has the same effect as ClearQuickConnect.
    /// </summary>
    public void SetQuickConnect(int slot, SavedConnection? conn) => AssignSlot(slot, conn);
    public void ClearQuickConnect(int slot) => AssignSlot(slot, null);

    /// <summary>
    /// A slot outside 1 to 4 returns before Save, so neither the view model nor the settings
    /// change.
    /// </summary>
    private void AssignSlot(int slot, SavedConnection? conn)
    {
        switch (slot)
        {
            case 1:
                QuickConnect1 = conn;
                // Only the id is stored. On reload, LoadQuickConnects looks the connection up
                // again through the phonebook.
                _settings.Settings.QuickConnect1Id = conn?.Id;
                break;
            case 2:
                QuickConnect2 = conn;
                _settings.Settings.QuickConnect2Id = conn?.Id;
                break;
            case 3:
                QuickConnect3 = conn;
                _settings.Settings.QuickConnect3Id = conn?.Id;
                break;
            case 4:
                QuickConnect4 = conn;
                _settings.Settings.QuickConnect4Id = conn?.Id;
                break;
            default:
                return;
        }
        // Every valid assignment saves at once, clearing a slot included.
        _settings.Save();
    }

    /// <summary>
    /// A null id sets the slot to null without a phonebook lookup. Otherwise the result of GetById
    /// is assigned as is. Each assignment raises the slot's change handler only when the value
    /// actually differs.
    /// </summary>
    public void LoadQuickConnects()
    {
        var id1 = _settings.Settings.QuickConnect1Id;
        var id2 = _settings.Settings.QuickConnect2Id;
        var id3 = _settings.Settings.QuickConnect3Id;
        var id4 = _settings.Settings.QuickConnect4Id;
        QuickConnect1 = id1 is null ? null : _phonebook.GetById(id1);
        QuickConnect2 = id2 is null ? null : _phonebook.GetById(id2);
        QuickConnect3 = id3 is null ? null : _phonebook.GetById(id3);
        QuickConnect4 = id4 is null ? null : _phonebook.GetById(id4);
    }
}
