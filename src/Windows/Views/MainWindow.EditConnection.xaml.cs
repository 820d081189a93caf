/*
 * Runs file transfers and the connection editor for the main window. Zmodem detection reported by
 * the native terminal is marshalled to the UI thread and routed three ways: to the drop handler,
 * to a receive dialog, or to a file picker followed by a send dialog. Each Zmodem path here that
 * finishes a transfer, and the cancelled picker, clears the native detect flag afterwards. Files
 * dragged from the OS are offered to `_fileDrops`, and `RunDropSend` and `RunDropReceive` run the
 * transfers those drops start. XMODEM/YMODEM transfers pick a file and pass a mode value on to
 * `TransferDialog`. `OnEditConnection` builds its editor in code and changes the `SavedConnection`
 * only after SAVE, then persists it through the credential service and the phonebook view model.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TERMinator.Windows.Controls;
using TERMinator.Windows.Licensing;
using TERMinator.Windows.Models;
using TERMinator.Windows.Services;
using TERMinator.Windows.ViewModels;

namespace TERMinator.Windows.Views;

public partial class MainWindow : Window, ICommandLineHost
{
    // ── Zmodem ────────────────────────────────────────────────────────────────

    private void OnZmodemDetected(int direction)
    {
        // `Dispatcher.Invoke` is synchronous, so the thread reporting the detection waits until
        // this handler returns, including any modal transfer dialog it opens.
        Dispatcher.Invoke(() =>
        {
            // A drag-to-user-window transfer owns its dialog — don't start a second.
            if (_fileDrops.HandleZmodem(direction)) return;

            // Honour "Auto-detect Zmodem" opt-out setting
            if (!App.SettingsService.Settings.AutoDetectZmodem)
            {
                // The flag is cleared even when auto-detect is off, so a detection is not left
                // pending after the opt-out.
                NativeBridge.syncterm_clear_zmodem_detected();
                return;
            }

            // Only these two values start a transfer; any other direction falls through with no
            // action.
            if (direction == -100) // DETECT_RX: sender started uploading
                ShowReceiveTransfer();
            else if (direction == -101) // DETECT_TX: sender wants host to upload
                ShowSendFileDialog();
        });
    }

    private void ShowReceiveTransfer()
    {
        // Order matters: the in-progress flag is raised and the receive started before the modal
        // loop begins, and the trace brackets only the time the dialog is open.
        App.ConnectionManager.SetTransferInProgress(true);
        var dlg = new TransferDialog(connectionManager: App.ConnectionManager) { Owner = this };
        dlg.StartReceive();
        _trace.TransferStarted();
        dlg.ShowDialog();
        _trace.TransferEnded();
        // Focus is handed back and the detect flag cleared only after the modal dialog has closed.
        _rainwireDesk.RefocusAfterDialog();
        NativeBridge.syncterm_clear_zmodem_detected();
    }

    private void ShowSendFileDialog()
    {
        // Unlike the receive path, the trace here also covers the time spent in the file picker,
        // and `finally` ends it even if the picker or transfer throws.
        _trace.TransferStarted();
        try { ShowSendFileDialogCore(); }
        finally { _trace.TransferEnded(); }
    }

    private void ShowSendFileDialogCore()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select file(s) to send",
            Filter = "All Files (*.*)|*.*",
            Multiselect = true
        };
        // `ShowDialog` returns `bool?`, so both false and null count as a cancel. `Multiselect`
        // lets `FileNames` hold several paths, all of which are handed to one send.
        if (dlg.ShowDialog(this) == true)
        {
            App.ConnectionManager.SetTransferInProgress(true);
            var sendDlg = new TransferDialog(connectionManager: App.ConnectionManager) { Owner = this };
            sendDlg.StartSend(dlg.FileNames);
            sendDlg.ShowDialog();
            _rainwireDesk.RefocusAfterDialog();
            // The detect flag is cleared on both branches, after the send dialog closes or right
            // after a cancelled picker.
            NativeBridge.syncterm_clear_zmodem_detected();
        }
        else
        {
            // Cancelled — clear the detect so the host program doesn't wait forever
            NativeBridge.syncterm_clear_zmodem_detected();
        }
    }

    // ── Drag & drop a file onto the Rainwire desk window ──────────────────────

    private void OnOsFilesDragOver(object sender, DragEventArgs e)
    {
        // Drags that carry no file list are left unhandled. A file drag shows Copy only when
        // `_fileDrops` says it can take it, otherwise None.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = _fileDrops.CanTake(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnOsFilesDrop(object sender, DragEventArgs e)
    {
        string[] files;
        // Reading the drop payload can throw. Only the three listed exception types are swallowed,
        // and a payload that is not a `string[]` is also ignored.
        try
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
                e.Data.GetData(DataFormats.FileDrop) is not string[] all)
                return;
            files = all;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                     or InvalidOperationException or OutOfMemoryException)
        {
            return; // unreadable drop payload — ignore
        }

        // The event is marked handled only when `_fileDrops.Drop` accepts the files.
        if (_fileDrops.Drop(e, files))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    // Drop "Zmodem send" runs — the user already dropped the files, no picker.
    private void RunDropSend(string[] paths)
    {
        // Same sequence as the Zmodem receive path, but it starts a send of the dropped paths with
        // no picker. The paths are passed on unchecked.
        App.ConnectionManager.SetTransferInProgress(true);
        var dlg = new TransferDialog(connectionManager: App.ConnectionManager) { Owner = this };
        dlg.StartSend(paths);
        _trace.TransferStarted();
        dlg.ShowDialog();
        _trace.TransferEnded();
        _rainwireDesk.RefocusAfterDialog();
        NativeBridge.syncterm_clear_zmodem_detected();
    }

    // Drop "receive" runs — downloads land in the given folder until the dialog closes.
    private void RunDropReceive(string folder, Action<bool> done)
    {
        // The download folder is redirected before the dialog exists and set back to null by
        // whichever handler below runs first.
        NativeBridge.syncterm_set_download_dir(folder);
        // `restored` makes the two cleanup handlers mutually exclusive, so `done` is called once.
        // Example: the transfer ends OK, so `Finished(true)` calls `done(true)`. When the user
        // later closes the window, `Closed` sees `restored` is true and returns. If the user
        // cancels first, `Closed` calls `done(false)` and a later `Finished` does nothing.
        bool restored = false;
        App.ConnectionManager.SetTransferInProgress(true);
        var dlg = new TransferDialog(connectionManager: App.ConnectionManager) { Owner = this };
        dlg.Finished += ok =>
        {
            if (restored) return;
            restored = true;
            _trace.TransferEnded();
            NativeBridge.syncterm_set_download_dir(null);
            // The folder is reported to the trace only when the transfer succeeded.
            if (ok) _trace.DesktopFileInbox(folder);   // received files → Rainwire Drive
            done(ok);
        };
        // Closing without the transfer finishing (Cancel / X) — undo the state.
        dlg.Closed += (_, _) =>
        {
            if (restored) return;
            restored = true;
            _trace.TransferEnded();
            NativeBridge.syncterm_set_download_dir(null);
            done(false);
        };
        _trace.TransferStarted();
        dlg.StartReceive();
        // Because the dialog is modeless, this method returns at once. The cleanup happens later
        // in the handlers on the UI thread.
        dlg.Show();          // modeless — restore runs when it closes
    }

    // ── XMODEM / YMODEM manual transfer ───────────────────────────────────────

    private void ShowXmodemSendDialog(int mode, string protocolName)
    {
        // Only one file can be picked, and `mode` is passed through unchanged.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Select a file to send via {protocolName}",
            Filter = "All Files (*.*)|*.*",
            Multiselect = false
        };
        // A cancelled picker returns before the in-progress flag is raised, so no state needs
        // undoing.
        if (dlg.ShowDialog(this) != true) return;

        App.ConnectionManager.SetTransferInProgress(true);
        var transferDlg = new TransferDialog(connectionManager: App.ConnectionManager)
        {
            Owner = this,
            Title = $"{protocolName} Upload"
        };
        transferDlg.StartXmodemSend(dlg.FileName, mode);
        transferDlg.ShowDialog();
        _rainwireDesk.RefocusAfterDialog();
    }

    private void ShowXmodemReceive(int mode, string protocolName)
    {
        string? saveFilePath = null;

        // When bit 4 of `mode` is set, the destination is chosen here first. Otherwise
        // `saveFilePath` stays null and the mode is passed as given.
        if ((mode & 4) != 0)
        {
            // The save dialog starts in the configured download folder, or in the default one when
            // that setting is blank or whitespace.
            string initialDir = App.SettingsService.Settings.DownloadDirectory;
            if (string.IsNullOrWhiteSpace(initialDir))
                initialDir = AppSettings.GetDefaultDownloadDir();

            // A failure to create the folder is ignored and the dialog opens anyway.
            try { Directory.CreateDirectory(initialDir); } catch { }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save the incoming XMODEM file as",
                Filter = "All Files (*.*)|*.*",
                InitialDirectory = initialDir,
                FileName = "download.bin",
                OverwritePrompt = true
            };

            // Cancelling the save dialog aborts the whole receive before any transfer state is
            // set.
            if (dlg.ShowDialog(this) != true) return;

            saveFilePath = dlg.FileName;
            // After a path is chosen, 512 is ORed into the mode. Example: mode 4 becomes 516.
            mode = mode | 512;
        }

        App.ConnectionManager.SetTransferInProgress(true);
        var transferDlg = new TransferDialog(connectionManager: App.ConnectionManager)
        {
            Owner = this,
            Title = $"{protocolName} Download"
        };
        transferDlg.StartXmodemReceive(saveFilePath, mode);
        transferDlg.ShowDialog();
        _rainwireDesk.RefocusAfterDialog();
    }

    /// <summary>
    /// Builds a modal editor in code: a two-column grid with 110-pixel labels and star-width
    /// fields. The connection is changed only when the dialog returns true. CANCEL, Esc or closing
    /// the window leaves it as it was.
    /// </summary>
    private void OnEditConnection(SavedConnection connection)
    {
        var dialog = new Window
        {
            Title = "Edit Connection",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Style = (System.Windows.Style)FindResource("RetroWindow")
        };

        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(20), VerticalAlignment = System.Windows.VerticalAlignment.Top };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // `row` is the index of the next grid row. Each section adds an Auto-height
        // `RowDefinition`, places its controls at `row`, then increments it, so adding or removing
        // a section must keep these three steps together.
        int row = 0;

        // Name
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var nameLabel = new System.Windows.Controls.Label { Content = "Name:" };
        System.Windows.Controls.Grid.SetRow(nameLabel, row);
        System.Windows.Controls.Grid.SetColumn(nameLabel, 0);
        var nameBox = new System.Windows.Controls.TextBox { Text = connection.Name, Margin = new Thickness(0, 2, 0, 6) };
        System.Windows.Controls.Grid.SetRow(nameBox, row);
        System.Windows.Controls.Grid.SetColumn(nameBox, 1);
        grid.Children.Add(nameLabel);
        grid.Children.Add(nameBox);
        row++;

        // Host
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var hostLabel = new System.Windows.Controls.Label { Content = "Host:" };
        System.Windows.Controls.Grid.SetRow(hostLabel, row);
        System.Windows.Controls.Grid.SetColumn(hostLabel, 0);
        var hostBox = new System.Windows.Controls.TextBox { Text = connection.Host, Margin = new Thickness(0, 2, 0, 6) };
        System.Windows.Controls.Grid.SetRow(hostBox, row);
        System.Windows.Controls.Grid.SetColumn(hostBox, 1);
        grid.Children.Add(hostLabel);
        grid.Children.Add(hostBox);
        row++;

        // Port
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var portLabel = new System.Windows.Controls.Label { Content = "Port:" };
        System.Windows.Controls.Grid.SetRow(portLabel, row);
        System.Windows.Controls.Grid.SetColumn(portLabel, 0);
        // The port is edited as free text and validated only on save.
        var portBox = new System.Windows.Controls.TextBox { Text = connection.Port.ToString(), Margin = new Thickness(0, 2, 0, 6) };
        System.Windows.Controls.Grid.SetRow(portBox, row);
        System.Windows.Controls.Grid.SetColumn(portBox, 1);
        grid.Children.Add(portLabel);
        grid.Children.Add(portBox);
        row++;

        // Protocol
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var protoLabel = new System.Windows.Controls.Label { Content = "Protocol:" };
        System.Windows.Controls.Grid.SetRow(protoLabel, row);
        System.Windows.Controls.Grid.SetColumn(protoLabel, 0);
        // The combo lists every `ConnectionProtocol` value, and `SelectedItem` holds the enum
        // value itself.
        var protoCombo = new System.Windows.Controls.ComboBox
        {
            ItemsSource = Enum.GetValues<ConnectionProtocol>(),
            SelectedItem = connection.Protocol,
            Margin = new Thickness(0, 2, 0, 6)
        };
        System.Windows.Controls.Grid.SetRow(protoCombo, row);
        System.Windows.Controls.Grid.SetColumn(protoCombo, 1);
        grid.Children.Add(protoLabel);
        grid.Children.Add(protoCombo);
        row++;

        // The lambda captures `previousProtocol` and updates it on every change. Each port swap is
        // therefore judged against the last selection, not the saved protocol.
        ConnectionProtocol previousProtocol = connection.Protocol;
        // Swaps the port only when moving between the Telnet family and any other protocol, and
        // only if the port still equals the old protocol's default. Telnet on 23 to SSH gives 22.
        // SSH on 22 to Raw keeps 22. Telnet to TelnetS keeps 23. A custom port such as 2323
        // is never touched.
        protoCombo.SelectionChanged += (_, _) =>
        {
            // A null or non-enum selection returns early and leaves `previousProtocol` unchanged.
            if (protoCombo.SelectedItem is not ConnectionProtocol newProto) return;
            bool wasTelnet = previousProtocol == ConnectionProtocol.Telnet || previousProtocol == ConnectionProtocol.TelnetS;
            bool isTelnet = newProto == ConnectionProtocol.Telnet || newProto == ConnectionProtocol.TelnetS;
            // If the port text is not a number, the port is left alone but the new protocol is
            // still recorded.
            if (wasTelnet != isTelnet && int.TryParse(portBox.Text.Trim(), out int currentPort))
            {
                // Raw and any unlisted protocol use 23. Example: TelnetS on 992 moved to SSH
                // leaves the Telnet family and 992 matches the old default, so the port becomes
                // 22.
                int oldDefault = previousProtocol switch
                {
                    ConnectionProtocol.Telnet => 23,
                    ConnectionProtocol.SSH => 22,
                    ConnectionProtocol.TelnetS => 992,
                    ConnectionProtocol.Raw => 23,
                    _ => 23,
                };
                if (currentPort == oldDefault)
                {
                    int newDefault = newProto switch
                    {
                        ConnectionProtocol.Telnet => 23,
                        ConnectionProtocol.SSH => 22,
                        ConnectionProtocol.TelnetS => 992,
                        ConnectionProtocol.Raw => 23,
                        _ => 23,
                    };
                    portBox.Text = newDefault.ToString();
                }
            }
            previousProtocol = newProto;
        };

        // Screen Mode
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var modeLabel = new System.Windows.Controls.Label { Content = "Screen Mode:" };
        System.Windows.Controls.Grid.SetRow(modeLabel, row);
        System.Windows.Controls.Grid.SetColumn(modeLabel, 0);
        // Twelve modes. Indexes 9–11 are the PETSCII entries that the font logic below checks. A
        // saved index outside 0–11 shows 80x25, and saving then stores 0.
        string[] modes = { "80x25", "80x30", "80x40", "80x50", "132x25", "132x30", "132x40", "132x50", "132x60", "C64 40x25 (PETSCII)", "C128 40x25 (PETSCII)", "C128 80x25 (PETSCII)" };
        var modeCombo = new System.Windows.Controls.ComboBox
        {
            ItemsSource = modes,
            SelectedIndex = connection.ScreenMode is >= 0 and < 12 ? connection.ScreenMode : 0,
            Margin = new Thickness(0, 2, 0, 6)
        };
        System.Windows.Controls.Grid.SetRow(modeCombo, row);
        System.Windows.Controls.Grid.SetColumn(modeCombo, 1);
        grid.Children.Add(modeLabel);
        grid.Children.Add(modeCombo);
        row++;

        // Font
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var fontLabel = new System.Windows.Controls.Label { Content = "Font:" };
        System.Windows.Controls.Grid.SetRow(fontLabel, row);
        System.Windows.Controls.Grid.SetColumn(fontLabel, 0);
        // Index 0 is the default font. Save turns it into a null `FontName`.
        string[] fonts = { "Codepage 437 English", "P0T NOoDLE", "mO'sOul", "MicroKnight Plus", "Topaz Plus", "MicroKnight", "Topaz" };
        var fontCombo = new System.Windows.Controls.ComboBox
        {
            ItemsSource = fonts,
            Margin = new Thickness(0, 2, 0, 6)
        };
        
        // Names with an " (Amiga)" suffix map to the matching list entry. Any other name passes
        // through unchanged.
        string savedFont = connection.FontName switch
        {
            "Topaz Plus (Amiga)" => "Topaz Plus",
            "P0T NOoDLE (Amiga)" => "P0T NOoDLE",
            "mO'sOul (Amiga)" => "mO'sOul",
            "MicroKnight Plus (Amiga)" => "MicroKnight Plus",
            "MicroKnight (Amiga)" => "MicroKnight",
            "Topaz (Amiga)" => "Topaz",
            _ => connection.FontName
        };

        // An unknown, null or empty font name selects index 0.
        if (!string.IsNullOrEmpty(savedFont))
        {
            int idx = Array.IndexOf(fonts, savedFont);
            fontCombo.SelectedIndex = idx >= 0 ? idx : 0; // Default to CP437 (index 0)
        }
        else
        {
            fontCombo.SelectedIndex = 0;
        }
        System.Windows.Controls.Grid.SetRow(fontCombo, row);
        System.Windows.Controls.Grid.SetColumn(fontCombo, 1);
        grid.Children.Add(fontLabel);
        grid.Children.Add(fontCombo);
        row++;

        // `ItemsSource` is compared by reference against these two arrays to tell which list is
        // showing, so each swap runs only on a real change between ANSI and PETSCII. `fonts_saved`
        // is the same array as `fonts`.
        string[] petsciiFont = { "PETSCII" };
        string[] fonts_saved = fonts;

        // Keeps the ANSI font choice across a trip through a PETSCII mode. Example: MicroKnight
        // (index 5) is selected and C64 is chosen, so 5 is remembered and PETSCII is shown
        // disabled. Going back to 80x25 restores index 5.
        int lastAnsiFont = fontCombo.SelectedIndex;

        modeCombo.SelectionChanged += (_, _) =>
        {
            int modeIdx = modeCombo.SelectedIndex;
            bool isPetscii = modeIdx >= 9 && modeIdx <= 11;

            if (isPetscii)
            {
                if (fontCombo.ItemsSource != petsciiFont)
                {
                    lastAnsiFont = fontCombo.SelectedIndex;
                    fontCombo.ItemsSource = petsciiFont;
                    fontCombo.SelectedIndex = 0;
                    fontCombo.IsEnabled = false;
                }
            }
            else
            {
                if (fontCombo.ItemsSource != fonts_saved)
                {
                    fontCombo.ItemsSource = fonts_saved;
                    fontCombo.SelectedIndex = lastAnsiFont >= 0 && lastAnsiFont < fonts_saved.Length ? lastAnsiFont : 0;
                    fontCombo.IsEnabled = true;
                }
            }
        };

        // The combo's starting index was set when it was built, so the handler above never ran for
        // it. The PETSCII state is applied directly instead, while `lastAnsiFont` keeps the font
        // resolved earlier for a later switch back.
        int currentModeIdx = connection.ScreenMode;
        bool currentIsPetscii = currentModeIdx >= 9 && currentModeIdx <= 11;
        if (currentIsPetscii)
        {
            fontCombo.ItemsSource = petsciiFont;
            fontCombo.SelectedIndex = 0;
            fontCombo.IsEnabled = false;
        }

        // Username
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var userLabel = new System.Windows.Controls.Label { Content = "Username:" };
        System.Windows.Controls.Grid.SetRow(userLabel, row);
        System.Windows.Controls.Grid.SetColumn(userLabel, 0);
        var userBox = new System.Windows.Controls.TextBox { Text = connection.Username ?? "", Margin = new Thickness(0, 2, 0, 6), MaxLines = 1, VerticalContentAlignment = VerticalAlignment.Center };
        System.Windows.Controls.Grid.SetRow(userBox, row);
        System.Windows.Controls.Grid.SetColumn(userBox, 1);
        grid.Children.Add(userLabel);
        grid.Children.Add(userBox);
        row++;

        // Password
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var passLabel = new System.Windows.Controls.Label { Content = "Password:" };
        System.Windows.Controls.Grid.SetRow(passLabel, row);
        System.Windows.Controls.Grid.SetColumn(passLabel, 0);
        var passBox = new System.Windows.Controls.PasswordBox { Margin = new Thickness(0, 2, 0, 6) };
        // A stored password is loaded only for connections that save credentials. A null result
        // leaves the box empty.
        if (connection.SaveCredentials)
        {
            var existingPwd = App.CredentialService.GetPassword(connection.Id);
            if (existingPwd != null)
                passBox.Password = existingPwd;
        }
        System.Windows.Controls.Grid.SetRow(passBox, row);
        System.Windows.Controls.Grid.SetColumn(passBox, 1);
        grid.Children.Add(passLabel);
        grid.Children.Add(passBox);
        row++;

        // Save Credentials
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var saveCredCheck = new System.Windows.Controls.CheckBox { Content = "Save Credentials", IsChecked = connection.SaveCredentials, Margin = new Thickness(0, 0, 0, 16) };
        System.Windows.Controls.Grid.SetRow(saveCredCheck, row);
        System.Windows.Controls.Grid.SetColumn(saveCredCheck, 1);
        grid.Children.Add(saveCredCheck);
        row++;

        // Status Bar
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var statusBarCheck = new System.Windows.Controls.CheckBox { Content = "Show BBS Status Line", IsChecked = connection.ShowStatusBar, Margin = new Thickness(0, 0, 0, 16) };
        System.Windows.Controls.Grid.SetRow(statusBarCheck, row);
        System.Windows.Controls.Grid.SetColumn(statusBarCheck, 1);
        grid.Children.Add(statusBarCheck);
        row++;

        // Buttons
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var buttonPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var okButton = new System.Windows.Controls.Button { Content = "SAVE", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancelButton = new System.Windows.Controls.Button { Content = "CANCEL", Width = 90, Style = (System.Windows.Style)FindResource("DangerButton"), IsCancel = true };

        // The license check runs only when credentials are to be saved and a password was typed.
        // If it fails, a message box offers the purchase link and the handler returns without
        // setting `DialogResult`. The dialog stays open so the user can uncheck the box or cancel.
        okButton.Click += async (_, __) =>
        {
            var pwd = passBox.Password;
            if (saveCredCheck.IsChecked == true && !string.IsNullOrEmpty(pwd))
            {
                var licensed = await LicenseService.CheckLicenseAsync();
                if (!licensed)
                {
                    var btn = System.Windows.MessageBox.Show(
                        "This will be a registered feature. Register Rainwire to save credentials securely. " +
                        "We do not store or save passwords in plain text. Unregistered copies will continue to use the Main screen to login.\n\n" +
                        "Do you want to purchase a Rainwire license?",
                        "Rainwire Registered Feature",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                    if (btn == MessageBoxResult.Yes)
                    {
                        LicenseService.OpenPurchaseLink();
                    }
                    return;
                }
            }

            // Setting `DialogResult` on the open modal window closes it and makes `ShowDialog`
            // return true.
            dialog.DialogResult = true;
        };

        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        System.Windows.Controls.Grid.SetRow(buttonPanel, row);
        System.Windows.Controls.Grid.SetColumn(buttonPanel, 0);
        System.Windows.Controls.Grid.SetColumnSpan(buttonPanel, 2);
        grid.Children.Add(buttonPanel);
        
        dialog.Content = grid;

        // Focus is set before the dialog is shown, with the caret at the end of the existing name.
        nameBox.Focus();
        nameBox.CaretIndex = nameBox.Text.Length;

        if (dialog.ShowDialog() == true)
        {
            connection.Name = nameBox.Text.Trim();
            connection.Host = hostBox.Text.Trim();
            // A port that is not a number or falls outside 1–65535 keeps the old value. Example:
            // "70000" or "abc" leaves the port unchanged.
            if (int.TryParse(portBox.Text.Trim(), out int p) && p > 0 && p <= 65535)
                connection.Port = p;
            // A missing selection falls back to Telnet.
            connection.Protocol = (ConnectionProtocol)(protoCombo.SelectedItem ?? ConnectionProtocol.Telnet);
            connection.ScreenMode = modeCombo.SelectedIndex;
            connection.ShowStatusBar = statusBarCheck.IsChecked == true;
            string? sel = fontCombo.SelectedItem as string;
            // PETSCII and the default CP437 entry are both stored as null, so a PETSCII connection
            // keeps no font name.
            connection.FontName = sel == null || sel == "PETSCII" || sel == fonts[0] ? null : sel; // Treat default or CP437 as null
            connection.Username = string.IsNullOrWhiteSpace(userBox.Text) ? null : userBox.Text.Trim();
            connection.SaveCredentials = saveCredCheck.IsChecked == true;

            // Three cases. Saving with a typed password stores it. Saving with an empty box keeps
            // any password already stored. Turning saving off deletes the stored password.
            if (connection.SaveCredentials && !string.IsNullOrEmpty(passBox.Password))
            {
                App.CredentialService.SavePassword(connection.Id, passBox.Password);
            }
            else if (!connection.SaveCredentials)
            {
                App.CredentialService.DeletePassword(connection.Id);
            }

            // The connection was changed in place above and is then handed to the phonebook view
            // model to persist.
            _phonebookVm.SaveEditedConnection(connection);
        }
    }
}
