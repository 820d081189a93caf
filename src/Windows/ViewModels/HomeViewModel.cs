/*
 * Backs the quick-connect home screen, where four slots each hold an optional SavedConnection
 * whose ID is stored in settings and resolved through the phonebook. The constructor loads the
 * slots from settings, and SetQuickConnect and ClearQuickConnect write a slot back and save.
 * Commands never navigate themselves: each raises an event for whichever parent subscribes.
 * Labels, images, target text and visibility flags are computed from the slot fields and refreshed
 * through change notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.ViewModels;

/// <summary>
/// ViewModel for the Home (quick-connect) page. Holds up to four pinned
/// connection buttons and exposes navigation commands. Raises events
/// for the parent to handle; itself has no knowledge of frames or
/// the rest of the app.
/// </summary>
public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// The phonebook turns stored IDs into connections; the settings service holds those IDs and
    /// persists them.
    /// </summary>
    private readonly PhonebookService _phonebook;
    private readonly SettingsService _settings;

    /// <summary>
    /// Every event is raised with a null-conditional call, so a command with no subscriber does
    /// nothing.
    /// </summary>
    public event Action<SavedConnection>? ConnectRequested;
    public event Action? PhonebookRequested;
    public event Action? SettingsRequested;
    public event Action? CrtRequested;
    public event Action? ToggleLayoutRequested;
    public event Action? CommandLineRequested;
    /// <summary>Fired with the slot number (1–4) the user wants to pick a connection for.</summary>
    public event Action<int>? PickQuickConnectRequested;

    /// <summary>
    /// The generated QuickConnect1 property raises change notifications for each derived member
    /// listed here. A new derived property for this slot must be added to this list, or bound views
    /// will keep stale values. Slots 2 to 4 repeat the same pattern.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuickConnect1), nameof(HasNoQuickConnect1),
                               nameof(QuickConnect1Label), nameof(QuickConnect1Image),
                               nameof(QuickConnect1Target))]
    private SavedConnection? _quickConnect1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuickConnect2), nameof(HasNoQuickConnect2),
                               nameof(QuickConnect2Label), nameof(QuickConnect2Image),
                               nameof(QuickConnect2Target))]
    private SavedConnection? _quickConnect2;

    public bool HasQuickConnect1  => QuickConnect1 != null;
    public bool HasQuickConnect2  => QuickConnect2 != null;
    public bool HasNoQuickConnect1 => QuickConnect1 == null;
    public bool HasNoQuickConnect2 => QuickConnect2 == null;

    /// <summary>
    /// An empty slot falls back to the placeholder text and the no-snapshot image. A filled slot
    /// whose Name or SnapshotImagePath is null gets the same fallback.
    /// </summary>
    public string QuickConnect1Label  => QuickConnect1?.Name  ?? "(empty)";
    public string QuickConnect2Label  => QuickConnect2?.Name  ?? "(empty)";
    public string QuickConnect1Image  => QuickConnect1?.SnapshotImagePath ?? "/Assets/snapshots/no_snapshot.png";
    public string QuickConnect2Image  => QuickConnect2?.SnapshotImagePath ?? "/Assets/snapshots/no_snapshot.png";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuickConnect3), nameof(HasNoQuickConnect3),
                               nameof(QuickConnect3Label), nameof(QuickConnect3Image),
                               nameof(QuickConnect3Target))]
    private SavedConnection? _quickConnect3;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuickConnect4), nameof(HasNoQuickConnect4),
                               nameof(QuickConnect4Label), nameof(QuickConnect4Image),
                               nameof(QuickConnect4Target))]
    private SavedConnection? _quickConnect4;

    public bool HasQuickConnect3   => QuickConnect3 != null;
    public bool HasQuickConnect4   => QuickConnect4 != null;
    public bool HasNoQuickConnect3 => QuickConnect3 == null;
    public bool HasNoQuickConnect4 => QuickConnect4 == null;

    public string QuickConnect3Label => QuickConnect3?.Name ?? "(empty)";
    public string QuickConnect4Label => QuickConnect4?.Name ?? "(empty)";
    public string QuickConnect3Image => QuickConnect3?.SnapshotImagePath ?? "/Assets/snapshots/no_snapshot.png";
    public string QuickConnect4Image => QuickConnect4?.SnapshotImagePath ?? "/Assets/snapshots/no_snapshot.png";

    /// <summary>
    /// Target text is empty for an empty slot; otherwise TargetLabel builds it.
    /// </summary>
    public string QuickConnect1Target => TargetLabel(QuickConnect1);
    public string QuickConnect2Target => TargetLabel(QuickConnect2);
    public string QuickConnect3Target => TargetLabel(QuickConnect3);
    public string QuickConnect4Target => TargetLabel(QuickConnect4);

    private static string TargetLabel(SavedConnection? connection)
    {
        if (connection == null) return string.Empty;
        // The two WebSocket variants get short fixed names; any other protocol shows its enum
        // member name in upper case.
        var protocol = connection.Protocol switch
        {
            ConnectionProtocol.WebSocket       => "WS",
            ConnectionProtocol.SecureWebSocket => "WSS",
            _                                  => connection.Protocol.ToString().ToUpperInvariant(),
        };
        // For example, SecureWebSocket with host h and port 443 gives "WSS // h:443".
        return $"{protocol} // {connection.Host}:{connection.Port}";
    }

    /// <summary>The user's choice to hide the terminal cursor, set from the terminal's context menu.</summary>
    [ObservableProperty] private bool _hideCursor;

    /// <summary>
    /// Slots are filled during construction, so the settings passed in must already hold the stored
    /// IDs; nothing is saved here.
    /// </summary>
    public HomeViewModel(PhonebookService phonebook, SettingsService settings)
    {
        _phonebook = phonebook;
        _settings  = settings;
        LoadQuickConnects();
    }

    /// <summary>
    /// Picking only reports the slot number; assigning the chosen connection is left to the
    /// subscriber, for example through SetQuickConnect.
    /// </summary>
    [RelayCommand]
    private void PickQuickConnect1()
        => PickQuickConnectRequested?.Invoke(1);

    [RelayCommand]
    private void PickQuickConnect2()
        => PickQuickConnectRequested?.Invoke(2);

    [RelayCommand]
    private void PickQuickConnect3()
        => PickQuickConnectRequested?.Invoke(3);

    [RelayCommand]
    private void PickQuickConnect4()
        => PickQuickConnectRequested?.Invoke(4);

    /// <summary>
    /// An empty slot returns without raising ConnectRequested, so clicking an unfilled button has
    /// no effect.
    /// </summary>
    [RelayCommand]
    private void ConnectQuick1()
    {
        if (QuickConnect1 != null) ConnectRequested?.Invoke(QuickConnect1);
    }

    [RelayCommand]
    private void ConnectQuick2()
    {
        if (QuickConnect2 != null) ConnectRequested?.Invoke(QuickConnect2);
    }

    [RelayCommand]
    private void ConnectQuick3()
    {
        if (QuickConnect3 != null) ConnectRequested?.Invoke(QuickConnect3);
    }

    [RelayCommand]
    private void ConnectQuick4()
    {
        if (QuickConnect4 != null) ConnectRequested?.Invoke(QuickConnect4);
    }

    /// <summary>
    /// These navigation commands carry no data and only forward to their events.
    /// </summary>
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

    /// <summary>Assigns a connection to the given slot (1–4) and persists it.</summary>
    public void SetQuickConnect(int slot, SavedConnection conn)
        => AssignSlot(slot, conn);

    /// <summary>Clears the given slot (1–4) and persists the change.</summary>
    public void ClearQuickConnect(int slot)
        => AssignSlot(slot, null);

    /// <summary>
    /// Sets the observable slot, which refreshes its derived properties, and sets the matching
    /// stored ID, which is null when clearing. It then saves once.
    /// </summary>
    private void AssignSlot(int slot, SavedConnection? conn)
    {
        switch (slot)
        {
            case 1:
                QuickConnect1 = conn;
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
                // A slot outside 1 to 4 returns before Save, leaving both the properties and the
                // settings untouched.
                return;
        }
        _settings.Save();
    }

    /// <summary>
    /// Can be called again to re-read all four slots from settings. A null ID leaves the slot
    /// empty, and a non-null ID takes whatever GetById returns. Nothing is written back or saved.
    /// </summary>
    public void LoadQuickConnects()
    {
        var id1 = _settings.Settings.QuickConnect1Id;
        var id2 = _settings.Settings.QuickConnect2Id;
        var id3 = _settings.Settings.QuickConnect3Id;
        var id4 = _settings.Settings.QuickConnect4Id;

        QuickConnect1 = id1 != null ? _phonebook.GetById(id1) : null;
        QuickConnect2 = id2 != null ? _phonebook.GetById(id2) : null;
        QuickConnect3 = id3 != null ? _phonebook.GetById(id3) : null;
        QuickConnect4 = id4 != null ? _phonebook.GetById(id4) : null;
    }
}
