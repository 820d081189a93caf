using System;
using System.Windows;
using TERMinator.Windows.Effects;
using TERMinator.Windows.Models;
using TERMinator.Windows.ViewModels;

namespace TERMinator.Windows.Views;

/// <summary>
/// Video / CRT Effects settings window. Controls bind live to the shared
/// CrtSettingsViewModel; each change is applied through the supplied callback.
/// </summary>
public partial class CrtSettingsWindow : Window
{
    private readonly CrtSettingsViewModel _viewModel;
    private readonly Action<CrtSettings> _apply;

    public CrtSettingsWindow(CrtSettings current, Action<CrtSettings> apply)
    {
        InitializeComponent();
        _apply = apply;
        _viewModel = new CrtSettingsViewModel(current);
        // Every change goes straight to the callback, so there is no cancel: Done only closes, and
        // the live values stay applied.
        _viewModel.Changed += OnSettingsChanged;
        DataContext = _viewModel;

        if (!CrtShaderEffect.IsSupported)
        {
            UnsupportedNote.Visibility = Visibility.Visible;
            EnableCheck.IsEnabled = false;
        }
    }

    /// <summary>The settings as currently held by the view model.</summary>
    public CrtSettings Result => _viewModel.ToSettings();

    private void OnSettingsChanged(CrtSettings settings) => _apply(settings);

    /// <summary>Reset all values to factory defaults, keeping the master toggle.</summary>
    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        var defaults = CrtSettings.Factory();
        // Carries the current master toggle over, so Reset never switches effects on or off.
        defaults.Enabled = _viewModel.Enabled;
        _viewModel.Load(defaults);
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e) => Close();
}
