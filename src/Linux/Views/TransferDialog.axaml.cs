using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TERMinator.Linux.ViewModels;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Views;

/// <summary>
/// Modal file-transfer window. Drives a <see cref="TransferViewModel"/>
/// and keeps its protocol log scrolled to the newest line.
/// <see cref="Finished"/> fires once, reporting whether the transfer ended
/// successfully. Any click or keypress inside this window cancels a
/// pending auto-close.
///
/// While a transfer runs only "Cancel" is shown; once it completes or
/// fails, "Close" replaces it. If the window is closed while a transfer
/// is still running, the user is asked to confirm cancellation first.
/// </summary>
public partial class TransferDialog : Window
{
   private readonly TransferViewModel _viewModel;
   private bool _scrollQueued;
   private bool _finished;

   /// <summary>Creates the dialog without a connection manager.</summary>
   public TransferDialog() : this(null) { }

   /// <summary>
   /// A null manager is accepted; the parameterless constructor passes it.
   /// </summary>
   public TransferDialog(ConnectionManager connectionManager)
   {
      InitializeComponent();
      _viewModel = new TransferViewModel(connectionManager);
      DataContext = _viewModel;

      // Scroll the log to the end, at most once per queued dispatcher pass
      _viewModel.LogLines.CollectionChanged += (_, _) =>
      {
         // Coalesces bursts of log lines into one scroll per queued pass; Background priority lets
         // the new items be laid out before scrolling to the end.
         if (_scrollQueued) return;
         _scrollQueued = true;
         Dispatcher.UIThread.Post(() =>
         {
            // Cleared before scrolling so lines added after this point queue a fresh pass.
            _scrollQueued = false;
            LogScroll.ScrollToEnd();
         }, DispatcherPriority.Background);
      };

      _viewModel.TransferCompleted += OnTransferCompleted;
      _viewModel.TransferFailed += OnTransferFailed;
      _viewModel.AutoCloseRequested += OnAutoCloseRequested;

      CloseButton.Click += CloseButton_Click;

      // Any click or keypress inside the window is "intent to interact", so
      // the auto-close countdown is cancelled there, however it's raised.
      AddHandler(InputElement.PointerPressedEvent,
            (_, _) => _viewModel.CancelAutoClose(),
            RoutingStrategies.Tunnel, true);
      // Tunnel routing with handled events included means child controls that consume a key or
      // click still cancel auto-close.
      AddHandler(InputElement.KeyDownEvent,
            (_, _) => _viewModel.CancelAutoClose(),
            RoutingStrategies.Tunnel, true);
   }

   /// <summary>
   /// Fires once. Argument is whether the transfer completed successfully
   /// (as opposed to being cancelled or failing).
   /// </summary>
   public event Action<bool> Finished;

   private void RaiseFinished(bool ok)
   {
      // Guard keeps the event single-shot: once completion reports true, the later close path
      // cannot report false as well.
      if (_finished) return;
      _finished = true;
      Finished?.Invoke(ok);
   }

   private void OnAutoCloseRequested()
   {
      // View-model events may be raised off the UI thread, so disposal and closing are marshalled
      // onto it.
      Dispatcher.UIThread.InvokeAsync(() =>
      {
         _viewModel.Dispose();
         Close(true);
      });
   }

   public void StartReceive()
         => _viewModel.StartReceive();

   public void StartSend(string filePath)
         => _viewModel.StartSend(filePath);

   /// <summary>
   /// Sends several files at once.
   /// </summary>
   public void StartSend(string[] filePaths)
         => _viewModel.StartSend(filePaths);

   public void StartXmodemReceive(string savePath, int mode)
         => _viewModel.StartXmodemReceive(savePath, mode);

   public void StartXmodemSend(string filePath, int mode)
         => _viewModel.StartXmodemSend(filePath, mode);

   private void OnTransferCompleted()
   {
      Dispatcher.UIThread.InvokeAsync(() =>
      {
         // Reported before the buttons swap, so listeners learn the outcome even if the user
         // closes immediately.
         RaiseFinished(true);
         CancelButton.IsVisible = false;
         CloseButton.IsVisible = true;
      });
   }

   private void OnTransferFailed(string error)
   {
      Dispatcher.UIThread.InvokeAsync(() =>
      {
         RaiseFinished(false);
         CancelButton.IsVisible = false;
         CloseButton.IsVisible = true;
      });
   }

   private void CloseButton_Click(object sender, RoutedEventArgs e)
   {
      _viewModel.CancelAutoClose();
      Close(true);
   }

   protected override async void OnClosing(WindowClosingEventArgs e)
   {
      if (_viewModel.IsTransferring)
      {
         // Handler is async, so the close must be vetoed before the first await; by the time the
         // prompt returns, the close decision has already been taken, and a confirmed cancel
         // re-issues Close below.
         e.Cancel = true;
         var msgBox = new Window
         {
            Title = "Transfer In Progress",
            Width = 360, Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
         };
         var panel = new StackPanel { Margin = new Avalonia.Thickness(20) };
         panel.Children.Add(new TextBlock
         {
            Text = "A transfer is in progress. Cancel it?",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 16)
         });
         var btnPanel = new StackPanel
         {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
         };
         // Only the Yes handler sets this; No, or closing the prompt from its title bar, leaves it
         // false and the transfer keeps running.
         bool confirmed = false;
         var yesBtn = new Button { Content = "Yes", Width = 80, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
         var noBtn = new Button { Content = "No", Width = 80 };
         yesBtn.Click += (_, _) => { confirmed = true; msgBox.Close(); };
         noBtn.Click += (_, _) => msgBox.Close();
         btnPanel.Children.Add(yesBtn);
         btnPanel.Children.Add(noBtn);
         panel.Children.Add(btnPanel);
         msgBox.Content = panel;
         await msgBox.ShowDialog(this);
         if (confirmed)
         {
            _viewModel.CancelTransferCommand.Execute(null);
            _viewModel.Dispose();
            // Re-enters OnClosing; closing proceeds only if the view model no longer reports a
            // transfer in progress.
            Close(false);
         }
         return;
      }
      _viewModel.Dispose();
      base.OnClosing(e);
      // After a successful completion this call is a no-op because of the guard, so callers keep
      // the true result.
      RaiseFinished(false);
   }
}
