/*
 * Hosts a transfer view model in a WPF dialog, starts sends and receives (including the Xmodem
 * variants) through it, and swaps the Cancel button for Close when the transfer ends. View-model
 * handlers marshal onto the UI thread with Dispatcher.Invoke before touching controls. Finished is
 * raised at most once, with true only when the transfer completes. Closing during a transfer asks
 * the user to cancel it first, and every close that goes ahead disposes the view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TERMinator.Windows.Services;
using TERMinator.Windows.ViewModels;

namespace TERMinator.Windows.Views;

public partial class TransferDialog : Window
{
    private readonly TransferViewModel _viewModel;
    private bool _scrollQueued;
    /// <summary>
    /// Guards RaiseFinished so that completion, failure and closing together report only once. The
    /// first caller wins: completion followed by Close reports true and nothing else.
    /// </summary>
    private bool _finished;

    public event Action<bool>? Finished;

    private void RaiseFinished(bool ok)
    {
        if (_finished) return;
        _finished = true;
        Finished?.Invoke(ok);
    }

    public TransferDialog(ConnectionManager? connectionManager = null)
    {
        InitializeComponent();
        _viewModel = new TransferViewModel(connectionManager);
        DataContext = _viewModel;

        // Coalesce scroll-to-end work on high-volume transfers; every appended
        // log line fires CollectionChanged, so we batch them to at most one
        // scroll per dispatcher cycle.
        _viewModel.LogLines.CollectionChanged += (_, _) =>
        {
            if (_scrollQueued) return;
            _scrollQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // Cleared before scrolling, so lines appended after this callback runs queue a
                // fresh scroll instead of being missed.
                _scrollQueued = false;
                LogScroll.ScrollToEnd();
            });
        };

        _viewModel.TransferCompleted += OnTransferCompleted;
        _viewModel.TransferFailed += OnTransferFailed;
        _viewModel.AutoCloseRequested += OnAutoCloseRequested;
    }

    /// <summary>
    /// Any mouse or key input cancels a pending auto-close, so the dialog stays open once the user
    /// interacts with it.
    /// </summary>
    private void OnUserInteraction(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => _viewModel.CancelAutoClose();

    private void OnUserInteraction(object sender, KeyEventArgs e)
        => _viewModel.CancelAutoClose();

    private void OnAutoCloseRequested()
    {
        Dispatcher.Invoke(() =>
        {
            // Skips the close if the window has already been closed or was never loaded.
            if (!IsLoaded) return;
            try { DialogResult = true; }
            catch (InvalidOperationException) { /* Window not shown via ShowDialog */ }
            Close();
        });
    }

    public void StartReceive() => _viewModel.StartReceive();
    public void StartSend(string filePath) => _viewModel.StartSend(filePath);
    public void StartSend(string[] filePaths) => _viewModel.StartSend(filePaths);
    public void StartXmodemReceive(string savePath, int mode)
        => _viewModel.StartXmodemReceive(savePath, mode);
    public void StartXmodemSend(string filePath, int mode)
        => _viewModel.StartXmodemSend(filePath, mode);

    private void OnTransferCompleted()
    {
        Dispatcher.Invoke(() =>
        {
            RaiseFinished(ok: true);
            CancelButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
        });
    }

    private void OnTransferFailed(string error)
    {
        Dispatcher.Invoke(() =>
        {
            RaiseFinished(ok: false);
            CancelButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
        });
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.CancelAutoClose();
        try { DialogResult = true; }
        catch (InvalidOperationException) { /* Window not shown via ShowDialog */ }
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // If the user declines, the close is aborted before anything is disposed, so the transfer
        // keeps running.
        if (_viewModel.IsTransferring)
        {
            var result = MessageBox.Show(
                "A transfer is in progress. Cancel it?",
                "Transfer In Progress",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                _viewModel.CancelTransferCommand.Execute(null);
            }
            else
            {
                e.Cancel = true;
                return;
            }
        }

        _viewModel.Dispose();
        base.OnClosing(e);
        // Runs after disposal. After a completion or failure it is a no-op, because _finished is
        // already set.
        RaiseFinished(ok: false);
    }
}
