/*
 * Backs a phonebook screen of saved connections by wrapping a phonebook service, a credential
 * store and persisted settings. Every change to the list goes through the phonebook service and is
 * followed by Refresh, which reloads from the service and rebuilds the bound collection in place.
 * Selection is re-found by Id after each reload. Connecting, editing and going back are not done
 * here; they are raised as events for the owner to handle. View mode and sort state are mirrored
 * into label properties through the generated change hooks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.ViewModels;

/// <summary>
/// Manages the phonebook view: listing saved connections and
/// initiating connections.
/// </summary>
public partial class PhonebookViewModel : ObservableObject
{
    /// <summary>
    /// Injected once in the constructor and never reassigned; the view model shares these service
    /// instances and does not own their lifetime.
    /// </summary>
    private readonly PhonebookService _phonebook;
    private readonly CredentialService _credentials;
    private readonly SettingsService _settings;

    /// <summary>
    /// Kept as one instance for its whole life and only cleared and refilled, so bindings to it
    /// never need to be reattached.
    /// </summary>
    public ObservableCollection<SavedConnection> Connections { get; } = new();

    [ObservableProperty]
    private SavedConnection? _selectedConnection;

    /// <summary>View mode: 0 = List, 1 = Medium, 2 = Large, 3 = Small</summary>
    [ObservableProperty]
    private int _viewMode;

    [ObservableProperty]
    private string _selectedStatsText = string.Empty;

    [ObservableProperty]
    private bool _isSorted;

    public string ViewModeLabel => ViewMode switch
    {
        0 => "List",
        1 => "Medium",
        2 => "Large",
        3 => "Small",
        _ => "Medium"
    };

    /// <summary>Raised when the user wants to connect to a phone book entry.</summary>
    public event Action<SavedConnection>? ConnectRequested;

    /// <summary>Raised when the user wants to edit a connection.</summary>
    public event Action<SavedConnection>? EditRequested;

    /// <summary>Raised when the user requests navigating back.</summary>
    public event Action? BackRequested;

    public PhonebookViewModel(PhonebookService phonebook, CredentialService credentials, SettingsService settings)
    {
        _phonebook = phonebook;
        _credentials = credentials;
        _settings = settings;
        // Written to the backing field rather than through the property, so loading the stored
        // mode does not call CycleView's save path.
        _viewMode = settings.Settings.PhonebookViewMode;
        Refresh();
    }

    /// <summary>
    /// The toolkit generates a CycleViewCommand from each RelayCommand method; these methods are
    /// reached through those commands.
    /// </summary>
    [RelayCommand]
    private void CycleView()
    {
        // List -> Small -> Medium -> Large -> List
        ViewMode = ViewMode switch
        {
            1 => 2,
            2 => 0,
            0 => 3,
            3 => 1,
            _ => 1
        };
        // Each cycle is saved at once. For example, from Small (3) the next mode is Medium (1),
        // and 1 is stored. An unknown value falls back to 1.
        _settings.Settings.PhonebookViewMode = ViewMode;
        _settings.Save();
    }

    /// <summary>Reloads the list from the phone book service.</summary>
    public void Refresh()
    {
        // The Id is taken before reloading, and the match below is by Id, not by reference. If the
        // entry is gone, FirstOrDefault gives null and the selection is cleared.
        var keepId = SelectedConnection?.Id;
        _phonebook.Load();
        Connections.Clear();
        foreach (var c in _phonebook.Connections)
            Connections.Add(c);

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
            Protocol = ConnectionProtocol.Telnet
        };

        _phonebook.Add(conn);
        Refresh();
        // Selects the new entry by its Id, since Refresh only keeps the earlier selection.
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == conn.Id);
    }

    [RelayCommand]
    private void EditConnection()
    {
        if (SelectedConnection is null) return;
        EditRequested?.Invoke(SelectedConnection);
    }

    /// <summary>Called after the edit dialog saves changes.</summary>
    public void SaveEditedConnection(SavedConnection connection)
    {
        _phonebook.Update(connection);
        Refresh();
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == connection.Id);
    }

    [RelayCommand]
    private void DeleteConnection()
    {
        if (SelectedConnection is null) return;

        // Asks for confirmation in a blocking dialog; any answer but Yes leaves both the entry and
        // its password untouched.
        var result = System.Windows.MessageBox.Show(
            $"Delete \"{SelectedConnection.Name}\"?",
            "Confirm Delete",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            // The Id is captured first because Refresh will drop the deleted entry from the
            // selection. The stored password is removed under the same Id before the entry itself.
            var id = SelectedConnection.Id;
            _credentials.DeletePassword(id);
            _phonebook.Remove(id);
            Refresh();
        }
    }

    /// <summary>Moves the connection with the given id to the specified index in the list.</summary>
    public void MoveConnectionTo(string id, int newIndex)
    {
        // Sorting is cleared before the move, so the new position applies to the custom order and
        // the Sort button goes back to SORT.
        _phonebook.ClearSortState();
        IsSorted = false;
        _phonebook.MoveTo(id, newIndex);
        Refresh();
        SelectedConnection = null;
    }

    public string SortButtonLabel => IsSorted ? "UNSORT" : "SORT";

    [RelayCommand]
    private void ToggleSort()
    {
        // Follows the service's own sort flag rather than this view model's IsSorted, and then
        // brings the local flag in line with it.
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

    [RelayCommand]
    private void ConnectToSelected()
    {
        if (SelectedConnection is null) return;
        ConnectRequested?.Invoke(SelectedConnection);
    }

    [RelayCommand]
    private void MoveUp()
    {
        if (SelectedConnection is null) return;
        var id = SelectedConnection.Id;
        _phonebook.MoveUp(id);
        Refresh();
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == id);
    }

    [RelayCommand]
    private void MoveDown()
    {
        if (SelectedConnection is null) return;
        var id = SelectedConnection.Id;
        _phonebook.MoveDown(id);
        Refresh();
        SelectedConnection = Connections.FirstOrDefault(c => c.Id == id);
    }

    [RelayCommand]
    private void GoBack()
    {
        BackRequested?.Invoke();
    }

    partial void OnSelectedConnectionChanged(SavedConnection? value)
    {
        // Rebuilt on every selection change, with stats from the app-wide call stats service for
        // that Id; a null selection gives an empty string.
        SelectedStatsText = value == null ? string.Empty : $"{value.Name}: {App.CallStatsService.Describe(value.Id)}";
    }

    partial void OnViewModeChanged(int value)
    {
        // ViewModeLabel and SortButtonLabel are computed properties, so these hooks raise their
        // change notifications by hand.
        OnPropertyChanged(nameof(ViewModeLabel));
    }

    partial void OnIsSortedChanged(bool value)
    {
        OnPropertyChanged(nameof(SortButtonLabel));
    }
}
