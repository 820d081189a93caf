/*
 * Builds the main window's modal dialogs in code and runs a few terminal actions. The edit form
 * and the quick-connect picker follow the same pattern: each builds a Window, its button and key
 * handlers set local flags and close it, and the code after the awaited ShowDialog reads those
 * flags to decide what to write back. The edit form changes its font list when a PETSCII screen
 * mode is chosen and restores the last ANSI font afterwards. It shows a placeholder instead of the
 * stored password, so the credential store only changes on a real edit or a wipe.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Models;
using TERMinator.Linux.ViewModels;
using GridUnitType = Avalonia.Controls.GridUnitType;
using RoutedEventArgs = Avalonia.Interactivity.RoutedEventArgs;
using Window = Avalonia.Controls.Window;

namespace TERMinator.Linux.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    // ======== Edit Connection Dialog (popout window) ========

    private async void OnEditConnection(SavedConnection connection)
    {
        // Fixed-size, non-resizable window centred on this main window. Nothing is written to the
        // connection until it closes with the saved flag set.
        var dialog = new Window
        {
            Title = "Edit Connection",
            Width = 440,
            Height = 545,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC"))
        };

        var grid = new Grid { Margin = new Thickness(20) };
        // The label column is a fixed 110 px wide, and the star column gives every input control
        // the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition(110, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        // Shared row counter for AddRow and the hand-placed checkbox and button rows. Each
        // placement adds a RowDefinition first and increments afterwards, so the grid row indices
        // stay in step with RowDefinitions.
        var row = 0;

        void AddRowDefinition()
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        // Puts the label in column 0 and the control in column 1 of the current Auto-height row,
        // then advances. For example, the first call places "Name:" in row 0 and leaves row at 1.
        void AddRow(string label, Control control)
        {
            AddRowDefinition();
            var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(lbl, row);
            Grid.SetColumn(lbl, 0);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(control);
            row++;
        }

        // Name
        var nameBox = new TextBox { Text = connection.Name, Margin = new Thickness(0, 2, 0, 6) };
        AddRow("Name:", nameBox);

        // Host
        var hostBox = new TextBox { Text = connection.Host, Margin = new Thickness(0, 2, 0, 6) };
        AddRow("Host:", hostBox);

        // Port
        var portBox = new TextBox { Text = connection.Port.ToString(), Margin = new Thickness(0, 2, 0, 6) };
        AddRow("Port:", portBox);

        // Protocol
        var protoCombo = new ComboBox
        {
            ItemsSource = Enum.GetValues<ConnectionProtocol>(),
            SelectedItem = connection.Protocol,
            Margin = new Thickness(0, 2, 0, 6)
        };
        AddRow("Protocol:", protoCombo);
        var previousProtocol = connection.Protocol;

        // Screen Mode
        var modes = new[] {
            "80x25", "80x30", "80x40", "80x50",
            "132x25", "132x30", "132x40", "132x50", "132x60",
            "C64 40x25 (PETSCII)", "C128 40x25 (PETSCII)", "C128 80x25 (PETSCII)"
        };

        // A stored ScreenMode outside 0..11 (for example -1 or 12) falls back to index 0, the
        // first 80-column mode.
        var modeCombo = new ComboBox
        {
            ItemsSource = modes,
            SelectedIndex = connection.ScreenMode >= 0 && connection.ScreenMode < modes.Length ? connection.ScreenMode : 0,
            Margin = new Thickness(0, 2, 0, 6)
        };
        AddRow("Screen Mode:", modeCombo);

        // Font
        var fonts = new[] { "Codepage 437 English", "P0T NOoDLE", "mO'sOul", "MicroKnight Plus", 
                           "Topaz Plus", "MicroKnight", "Topaz" };

        var fontCombo = new ComboBox
        {
            ItemsSource = fonts,
            Margin = new Thickness(0, 2, 0, 6)
        };

        // Maps stored names that carry an " (Amiga)" suffix to the short names in the fonts array.
        // Any other value passes through unchanged.
        var displayName = connection.FontName switch
        {
            "Topaz Plus (Amiga)" => "Topaz Plus",
            "P0T NOoDLE (Amiga)" => "P0T NOoDLE",
            "mO'sOul (Amiga)" => "mO'sOul",
            "MicroKnight Plus (Amiga)" => "MicroKnight Plus",
            "MicroKnight (Amiga)" => "MicroKnight",
            "Topaz (Amiga)" => "Topaz",
            _ => connection.FontName
        };

        // IndexOf returns -1 for a name not in the list, and Math.Max turns that into 0, the
        // Codepage 437 entry. A null or empty name also selects 0.
        fontCombo.SelectedIndex = !string.IsNullOrEmpty(displayName) ? 
            Math.Max(0, Array.IndexOf(fonts, displayName)) : 0;
        AddRow("Font:", fontCombo);

        // Single-entry list swapped in as the font source while a PETSCII mode is selected.
        var petsciiFont = new[] { "PETSCII" };
        // Remembers the ANSI font index so it can be restored after a visit to a PETSCII mode.
        var lastAnsiFont = fontCombo.SelectedIndex;

        modeCombo.SelectionChanged += (_, _) =>
        {
            // Screen modes from index 9 onward are the three PETSCII entries at the end of the
            // modes array. Reordering or inserting modes before them shifts this boundary here and
            // in the start-up check below.
            var isPetscii = modeCombo.SelectedIndex >= 9;
            var currentFont = isPetscii ? petsciiFont : fonts;
            // The index is recorded only while the ANSI list is showing. Otherwise the PETSCII
            // list's index 0 would overwrite the remembered font. The check compares array
            // references, so petsciiFont must stay this same instance.
            if (fontCombo.ItemsSource != petsciiFont)
                lastAnsiFont = fontCombo.SelectedIndex;
            // The index is captured before the list is replaced and re-applied after, so the
            // selection never depends on what the combo does when its items change.
            fontCombo.ItemsSource = currentFont;

            if (isPetscii)
            {
                fontCombo.SelectedIndex = 0;
            }
            else
            {
                // Example: with Topaz (index 6) selected, switching to C64 saves 6 and shows
                // PETSCII. Switching back to 80x25 restores the fonts list with index 6.
                fontCombo.SelectedIndex = lastAnsiFont;
            }
        };

        // Initialize based on current mode
        var startsPetscii = modeCombo.SelectedIndex >= 9;
        // Sets the PETSCII list directly at start-up. lastAnsiFont keeps the index derived from
        // the stored font name.
        if (startsPetscii)
        {
            fontCombo.ItemsSource = petsciiFont;
            fontCombo.SelectedIndex = 0;
        }

        // Username
        var userBox = new TextBox { Text = connection.Username ?? "", Margin = new Thickness(0, 2, 0, 6) };
        AddRow("Username:", userBox);

        // Password — placeholder instead of real value.
        var actualPassword = App.CredentialService.GetPassword(connection.Id);
        var passBox = new TextBox
        {
            PasswordChar = '•',
            Text = string.IsNullOrEmpty(actualPassword) ? "" : PasswordPlaceholder,
            Margin = new Thickness(0, 2, 0, 6)
        };
        AddRow("Password:", passBox);

        // Save Credentials
        AddRowDefinition();
        var credCheck = new CheckBox
        {
            Content = "Save Credentials",
            IsChecked = connection.SaveCredentials,
            Margin = new Thickness(0, 0, 0, 16)
        };
        Grid.SetRow(credCheck, row);
        Grid.SetColumn(credCheck, 1);
        grid.Children.Add(credCheck);
        row++;

        // Show BBS status line
        AddRowDefinition();
        var statusCheck = new CheckBox
        {
            Content = "Show BBS Status Line",
            IsChecked = connection.ShowStatusBar,
            Margin = new Thickness(0, 0, 0, 16)
        };
        Grid.SetRow(statusCheck, row);
        Grid.SetColumn(statusCheck, 1);
        grid.Children.Add(statusCheck);
        row++;

        // Typing a password ticks Save Credentials, and clearing the box unticks it. The handler
        // is attached after the initial text is set, so the checkbox starts from
        // connection.SaveCredentials.
        passBox.TextChanged += (_, _) =>
        {
            var hasPassword = !string.IsNullOrEmpty(passBox.Text);
            credCheck.IsChecked = hasPassword;
        };

        // Buttons
        AddRowDefinition();

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Only SAVE and Enter set this flag. Any other way of closing the dialog leaves the
        // connection untouched.
        var saved = false;

        var saveBtn = new Button
        {
            Content = "SAVE",
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var cancelBtn = new Button
        {
            Content = "CANCEL",
            Width = 90
        };

        saveBtn.Click += (_, _) => { saved = true; dialog.Close(); };
        cancelBtn.Click += (_, _) => { dialog.Close(); };

        // Enter commits from anywhere in the dialog, including while a text box has focus. Closing
        // through the title bar leaves saved false.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                saved = true;
                dialog.Close();
            }
        };

        btnPanel.Children.Add(saveBtn);
        btnPanel.Children.Add(cancelBtn);
        Grid.SetRow(btnPanel, row);
        Grid.SetColumn(btnPanel, 0);
        Grid.SetColumnSpan(btnPanel, 2);
        grid.Children.Add(btnPanel);

        dialog.Content = grid;
        // Execution resumes here once the dialog closes. The controls remain readable, so their
        // values are copied out below.
        await dialog.ShowDialog(this);

        if (saved)
        {
            connection.Name = nameBox.Text?.Trim() ?? "";
            connection.Host = hostBox.Text?.Trim() ?? "";

            // The old port is kept unless the text parses to a number from 1 to 65535. For
            // example, "0", "70000" or "abc" leave it unchanged.
            if (int.TryParse(portBox.Text?.Trim(), out var port) && port > 0 && port <= 65535)
                connection.Port = port;

            // Falls back to Telnet if no protocol is selected.
            connection.Protocol = (ConnectionProtocol?)protoCombo.SelectedItem ?? ConnectionProtocol.Telnet;
            // Stored as an index into the modes array, so that array's order is part of the saved
            // data.
            connection.ScreenMode = modeCombo.SelectedIndex;
            connection.ShowStatusBar = statusCheck.IsChecked ?? false;

            var selectedFont = fontCombo.SelectedItem as string;
            // Stores null for Codepage 437, PETSCII or no selection. Other fonts are stored by
            // their short name, without the " (Amiga)" suffix.
            connection.FontName = selectedFont == null || selectedFont == "PETSCII" ||
                selectedFont == fonts[0] ? null : selectedFont;

            connection.Username = string.IsNullOrWhiteSpace(userBox.Text) ? null : userBox.Text.Trim();
            connection.SaveCredentials = credCheck.IsChecked ?? false;

            var newPass = passBox.Text ?? "";
            // The password is wiped when saving is off or the box is empty. It is left alone when
            // the placeholder is untouched, and otherwise replaced with the typed text.
            if (!connection.SaveCredentials || newPass.Length == 0)
            {
                // Removing credentials is an explicit wipe.
                App.CredentialService.DeletePassword(connection.Id);
            }
            else if (newPass != PasswordPlaceholder)
            {
                // The placeholder means "unchanged" — only update on a real edit.
                App.CredentialService.SavePassword(connection.Id, newPass);
            }
            // Runs only after every field above has been assigned.
            _phonebookVm.SaveEditedConnection(connection);
        }
    }

    // ======== Quick Connect Picker ========

    private async void OnPickQuickConnect(int slot)
    {
        // With an empty phonebook, only a message is shown and no picker opens.
        var connections = App.PhonebookService.Connections;
        if (connections.Count == 0)
        {
            await ShowMessageBox("No Connections", "No phonebook entries. Add connections in the Phonebook first.");
            return;
        }

        var dialog = new Window
        {
            Title = "Select Connection",
            Width = 520,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC"))
        };

        var panel = new StackPanel { Margin = new Thickness(16) };

        var listBox = new ListBox { Height = 440 };
        foreach (var conn in connections)
        {
            // Tag carries the SavedConnection itself, so the chosen row maps straight back to its
            // entry.
            var item = new ListBoxItem
            {
                Content = conn.Name + "  —  " + conn.DisplayAddress,
                Tag = conn,
                Padding = new Thickness(8, 6, 8, 6)
            };
            listBox.Items.Add(item);
        }

        // Both flags are read after the dialog closes. CLEAR is checked first.
        var cleared = false;
        var selected = false;

        // Double-click connects straight away.
        listBox.DoubleTapped += (_, _) =>
        {
            if (listBox.SelectedItem != null)
            {
                selected = true;
                dialog.Close();
            }
        };

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };

        var clearBtn = new Button { Content = "CLEAR", Width = 90 };
        clearBtn.Click += (_, _) => { cleared = true; dialog.Close(); };
        DockPanel.SetDock(clearBtn, Dock.Left);

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Starts disabled and is enabled by SelectionChanged once a row is selected.
        var selectBtn = new Button
        {
            Content = "SELECT",
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = false
        };
        selectBtn.Click += (_, _) => { selected = true; dialog.Close(); };

        listBox.SelectionChanged += (_, _) => selectBtn.IsEnabled = listBox.SelectedItem != null;

        var cancelBtn = new Button { Content = "CANCEL", Width = 90 };
        cancelBtn.Click += (_, _) => dialog.Close();

        // Escape closes without a choice. Enter commits only when a row is selected, otherwise it
        // does nothing.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                dialog.Close();
            else if (e.Key == Key.Enter && listBox.SelectedItem != null)
            {
                selected = true;
                dialog.Close();
            }
        };

        btnPanel.Children.Add(selectBtn);
        btnPanel.Children.Add(cancelBtn);

        bottom.Children.Add(clearBtn);
        bottom.Children.Add(btnPanel);

        panel.Children.Add(listBox);
        panel.Children.Add(bottom);

        dialog.Content = panel;
        await dialog.ShowDialog(this);

        // Any close other than CLEAR or a confirmed selection leaves the slot unchanged.
        if (cleared)
        {
            _homeVm.ClearQuickConnect(slot);
        }
        else if (selected && listBox.SelectedItem is ListBoxItem selectedItem)
        {
            var conn = (SavedConnection)selectedItem.Tag!;
            _homeVm.SetQuickConnect(slot, conn);
        }
    }

    // ======== Terminal Actions ========

    private async void CopyFromTerminal()
    {
        if (_terminalView != null)
        {
            // A false result means nothing was copied. The whole screen is then selected and
            // copied, and it stays selected afterwards.
            if (!await _terminalView.TerminalCanvas.CopySelectionToClipboardAsync())
            {
                // Nothing selected — copy the whole screen instead.
                _terminalView.TerminalCanvas.SelectAll();
                await _terminalView.TerminalCanvas.CopySelectionToClipboardAsync();
            }
        }
    }

    private void SelectAllInTerminal()
    {
        _terminalView?.TerminalCanvas.SelectAll();
    }

    private async void CaptureBbsSnapshot()
    {
        // Returns silently unless both a terminal view and an active connection exist.
        if (_terminalView == null || _activeConnection == null) return;

        try
        {
            var path = App.SnapshotService.CaptureAndSave(_terminalView.TerminalCanvas, _activeConnection);
            // A null path means no snapshot was written.
            if (path == null)
            {
                await ShowMessageBox("TERMinator - Snapshot", "Could not capture the terminal — the screen has not been rendered yet.");
                return;
            }

            // Reloads the phonebook and quick-connect lists from their services so they reflect
            // the snapshot just saved.
            _phonebookVm.Refresh();
            _homeVm.LoadQuickConnects();
            // Silent success — the list itself shows the new entry.
        }
        catch (Exception ex)
        {
            // Exceptions from capture or save are caught and shown, so none escape this async void
            // method.
            await ShowMessageBox("TERMinator - Snapshot", "Failed to save snapshot:\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Dialog factory whose height follows its content through SizeToContent. It is hidden from the
    /// taskbar and uses the same colours as the two dialogs above.
    /// </summary>
    private static Window MakeDialog(string title, double width) =>
        new()
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.Parse("#FF0D0D1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFCCCCCC"))
        };
}
