using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Models;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views
{
    /// <summary>
    /// CRT effect settings, with a live preview: every control change is
    /// pushed straight to the terminal through the apply callback.
    /// </summary>
    public partial class CrtSettingsWindow : Window
    {
        private readonly CrtSettingsViewModel _viewModel;
        private readonly Action<CrtSettings> _apply;

        /// <summary>Default-constructed so the XAML (re)compiler can instantiate it in isolation.</summary>
        public CrtSettingsWindow() : this(new CrtSettings(), _ => { }) { }

        public CrtSettingsWindow(CrtSettings current, Action<CrtSettings> apply)
        {
            InitializeComponent();
            _apply = apply;
            _viewModel = new CrtSettingsViewModel(current);
            // Subscribed before the view model is bound, so every later change, including a Reset
            // load, reaches the terminal as a live preview.
            _viewModel.Changed += OnSettingsChanged;
            DataContext = _viewModel;

            // When the shader cannot run here, warn up front and leave the
            // enable switch inert.
            if (!CrtShader.IsSupported)
            {
                UnsupportedNote.IsVisible = true;
                // Only the switch is disabled; the slider grid follows Enabled, so it stays inert
                // unless Enabled was already true.
                EnableCheck.IsEnabled = false;
            }
        }

        /// <summary>
        /// The panel's current values.
        /// </summary>
        public CrtSettings Result => _viewModel.ToSettings();

        private void OnSettingsChanged(CrtSettings settings) => _apply(settings);

        private void ResetButton_Click(object? sender, RoutedEventArgs e)
        {
            var defaults = CrtSettings.Factory();
            // Reset restores slider and preset values only; the user's current on/off choice is
            // carried over, so resetting never toggles the effect.
            defaults.Enabled = _viewModel.Enabled;
            _viewModel.Load(defaults);
        }

        /// <summary>
        /// Closing does not revert anything; changes were already applied live, and Result reports
        /// the values as they stand.
        /// </summary>
        private void DoneButton_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
