using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.ViewModels;

/// <summary>
/// Phonebook view: a grid of saved connections with Add/Edit/Delete/Sort controls,
/// plus Connect, which hands the selected connection back to the window. Credential
/// cleanup on delete is done here, where the CredentialService lives.
/// </summary>
public partial class PhonebookViewModel : ObservableObject
{
    private readonly PhonebookService _phonebook;
    private readonly CredentialService _credentials;
    private readonly SettingsService _settings;

    public event Action<SavedConnection>? ConnectRequested;

    /// <summary>Asks the window to open the connection editor pre-populated.</summary>
    public event Action<SavedConnection>? EditRequested;
    public event Action? BackRequested;

    /// <summary>
    /// Asked before each delete with the connection's name. The delete goes ahead
    /// only if the handler returns true.
    /// </summary>
    public event Func<string, Task<bool>>? ConfirmDeleteRequested;

    public ObservableCollection<SavedConnection> Connections { get; } = new();

    [ObservableProperty]
    private SavedConnection? _selectedConnection;

    [ObservableProperty]
    private int _viewMode;

    [ObservableProperty]
    private bool _isSorted;

    public PhonebookViewModel(PhonebookService phonebook, CredentialService credentials, SettingsService settings)
    {
        _phonebook = phonebook;
        _credentials = credentials;
        _settings = settings;
        // Set through the field so the starting mode is not written back to settings.
        _viewMode = settings.Settings.PhonebookViewMode;
        Refresh();
    }

    partial void OnViewModeChanged(int value) => OnPropertyChanged(nameof(ViewModeLabel));

    partial void OnIsSortedChanged(bool value) => OnPropertyChanged(nameof(SortButtonLabel));

    // When sorted, SORT restores the saved custom order; otherwise it sorts A-Z.
    [RelayCommand]
    private void ToggleSort()
    {
        // The branch follows the service's sort state, not the IsSorted property; IsSorted is then
        // set to match, which also refreshes SortButtonLabel.
        if (_phonebook.IsSorted)
        {
            _phonebook.RestoreCustomOrder();
            IsSorted = false;
        }
        else
        {
            _phonebook.SortAlphabetically();
            IsSorted = true;
        }
        Refresh();
    }

    // Name and call statistics of the currently selected connection.
    [ObservableProperty]
    private string _selectedStatsText = string.Empty;

    partial void OnSelectedConnectionChanged(SavedConnection? value)
    {
        // Empty text when nothing is selected.
        SelectedStatsText = value == null ? string.Empty : $"{value.Name}: {App.CallStatsService.Describe(value.Id)}";
    }

    public string ViewModeLabel => ViewMode switch
    {
        0 => "List",
        1 => "Medium",
        2 => "Large",
        3 => "Small",
        _ => "Medium",
    };

    [RelayCommand]
    private void CycleView()
    {
        // Medium > Large > List > Small > (Medium)
        ViewMode = ViewMode switch
        {
            1 => 2,
            2 => 0,
            0 => 3,
            3 => 1,
            _ => 1,
        };
        // The new mode is saved immediately so the chosen view size is remembered next time.
        _settings.Settings.PhonebookViewMode = ViewMode;
        _settings.Save();
    }

    /// <summary>
    /// Reload the collection from disk, keeping the current selection where possible.
    /// </summary>
    public void Refresh()
    {
        // Capture the selection's Id before Load and Clear; clearing the collection can null
        // SelectedConnection through the bound grid, so the Id must be read first.
        var keepId = SelectedConnection?.Id;
        _phonebook.Load();
        Connections.Clear();
        foreach (var c in _phonebook.Connections)
            Connections.Add(c);
        // The selection is restored by Id, not by reference, because Load may produce new objects.
        // If the entry no longer exists, FirstOrDefault yields null and the selection is cleared.
        if (keepId != null)
            SelectedConnection = Connections.FirstOrDefault(c => c.Id == keepId);
    }

    [RelayCommand]
    private void AddConnection()
    {
        var conn = new SavedConnection
        {
            Name = "New Connection",
            Host = "localhost",
            Port = 23,
            Protocol = ConnectionProtocol.Telnet,
        };
        _phonebook.Add(conn);
        Refresh();
        // Refresh kept the old selection, so the new entry is selected explicitly by its Id.
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == conn.Id);
    }

    // Edit is a request to the window to open the editor pre-populated
    // with the selected connection.
    [RelayCommand]
    private void EditConnection()
    {
        // Each command does nothing without a selection.
        if (SelectedConnection == null) return;
        EditRequested?.Invoke(SelectedConnection);
    }

    /// <summary>Save an edited connection (called by the window).</summary>
    public void SaveEditedConnection(SavedConnection connection)
    {
        _phonebook.Update(connection);
        Refresh();
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == connection.Id);
    }

    // Async so the delete can await a confirmation (ConfirmDeleteRequested).
    // With no handler the delete proceeds directly.
    [RelayCommand]
    private async Task DeleteConnection()
    {
        var target = SelectedConnection;
        if (target == null) return;
        bool confirmed = true;
        if (ConfirmDeleteRequested != null)
            confirmed = await ConfirmDeleteRequested(target.Name);
        if (!confirmed) return;
        // The entry was taken before the confirmation, so the one named is the one removed; the
        // stored password is removed before the phonebook entry, then the list is reloaded.
        string id = target.Id;
        _credentials.DeletePassword(id);
        _phonebook.Remove(id);
        Refresh();
    }

    /// <summary>
    /// Move a connection to a new position: clears any A-Z state first,
    /// moves it, then reloads the collection and clears the selection.
    /// </summary>
    public void MoveConnectionTo(string id, int newIndex)
    {
        // A manual move leaves the A-Z view: the sort state is cleared before MoveTo so the new
        // position applies to the custom order.
        _phonebook.ClearSortState();
        IsSorted = false;
        _phonebook.MoveTo(id, newIndex);
        Refresh();
        // Unlike MoveUp and MoveDown, this clears the selection after the reload instead of
        // restoring it.
        SelectedConnection = null;
    }

    public string SortButtonLabel => IsSorted ? "UNSORT" : "SORT";

    [RelayCommand]
    private void ConnectToSelected()
    {
        if (SelectedConnection == null) return;
        ConnectRequested?.Invoke(SelectedConnection);
    }

    [RelayCommand]
    private void MoveUp()
    {
        if (SelectedConnection == null) return;
        string id = SelectedConnection.Id;
        _phonebook.MoveUp(id);
        Refresh();
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == id);
    }

    [RelayCommand]
    private void MoveDown()
    {
        if (SelectedConnection == null) return;
        string id = SelectedConnection.Id;
        _phonebook.MoveDown(id);
        Refresh();
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == id);
    }

    [RelayCommand]
    private void GoBack() => BackRequested?.Invoke();
}
