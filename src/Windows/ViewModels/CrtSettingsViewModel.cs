using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.ViewModels;

/// <summary>A tube colour offered by the picker.</summary>
public sealed record CrtTint(string Name, string Color);

/// <summary>
/// Editable copy of <see cref="CrtSettings"/> behind the CRT window. Every edit raises
/// <see cref="Changed"/> with a fresh snapshot for the live preview; picking a preset loads its
/// values but keeps the on/off switch.
/// </summary>
public partial class CrtSettingsViewModel : ObservableObject
{
    /// <summary>Raised with a fresh <see cref="CrtSettings"/> on every edit.</summary>
    public event Action<CrtSettings>? Changed;

    public IReadOnlyList<string> PresetOptions => CrtSettings.PresetNames;

    /// <summary>The tint colours the presets use.</summary>
    public IReadOnlyList<CrtTint> TintOptions { get; } = new CrtTint[]
    {
        new("White", "#FFFFFF"), new("Green", "#33FF66"), new("Amber", "#FFB000"),
        new("Paper white", "#FFE8C8"), new("Cool blue", "#88BBFF"),
    };

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string? _preset;
    [ObservableProperty] private double _scanlineIntensity;
    [ObservableProperty] private double _scanlinePitch;
    [ObservableProperty] private double _beamWidth;
    [ObservableProperty] private double _interlace;
    [ObservableProperty] private double _maskIntensity;
    [ObservableProperty] private double _maskPitch;
    [ObservableProperty] private double _curvature;
    [ObservableProperty] private double _overscan;
    [ObservableProperty] private double _vignette;
    [ObservableProperty] private double _flicker;
    [ObservableProperty] private double _glow;
    [ObservableProperty] private double _aberration;
    [ObservableProperty] private double _brightness;
    [ObservableProperty] private double _tintAmount;
    [ObservableProperty] private double _verticalHold;
    [ObservableProperty] private double _noise;
    [ObservableProperty] private double _scanSweep;
    [ObservableProperty] private CrtTint? _tintOption;

    // Not shown in the window, but carried through to ToSettings.
    private double _bloomThreshold;
    // A colour from the settings file that no option matches is kept as it is.
    private string _tintColor = "#FFFFFF";
    private bool _loading;

    public CrtSettingsViewModel(CrtSettings current) => Load(current);

    /// <summary>Replaces every value, then raises <see cref="Changed"/> once.</summary>
    public void Load(CrtSettings settings)
    {
        _loading = true;
        Enabled = settings.Enabled;
        Preset = settings.Preset;
        ScanlineIntensity = settings.ScanlineIntensity;
        ScanlinePitch = settings.ScanlinePitch;
        BeamWidth = settings.BeamWidth;
        Interlace = settings.Interlace;
        MaskIntensity = settings.MaskIntensity;
        MaskPitch = settings.MaskPitch;
        Curvature = settings.Curvature;
        Overscan = settings.Overscan;
        Vignette = settings.Vignette;
        Flicker = settings.Flicker;
        Glow = settings.Glow;
        Aberration = settings.Aberration;
        Brightness = settings.Brightness;
        TintAmount = settings.TintAmount;
        VerticalHold = settings.VerticalHold;
        Noise = settings.Noise;
        ScanSweep = settings.ScanSweep;
        _bloomThreshold = settings.BloomThreshold;
        _tintColor = settings.TintColor;
        TintOption = TintOptions.FirstOrDefault(t => string.Equals(t.Color, settings.TintColor, StringComparison.OrdinalIgnoreCase));
        _loading = false;
        Changed?.Invoke(ToSettings());
    }

    public CrtSettings ToSettings() => new()
    {
        Enabled = Enabled,
        Preset = Preset ?? "Classic CRT",
        ScanlineIntensity = ScanlineIntensity,
        ScanlinePitch = ScanlinePitch,
        BeamWidth = BeamWidth,
        Interlace = Interlace,
        MaskIntensity = MaskIntensity,
        MaskPitch = MaskPitch,
        Curvature = Curvature,
        Overscan = Overscan,
        Vignette = Vignette,
        Flicker = Flicker,
        Glow = Glow,
        Aberration = Aberration,
        Brightness = Brightness,
        TintAmount = TintAmount,
        VerticalHold = VerticalHold,
        Noise = Noise,
        ScanSweep = ScanSweep,
        BloomThreshold = _bloomThreshold,
        TintColor = _tintColor,
    };

    partial void OnPresetChanged(string? value)
    {
        // The picker writes null when its list has no match; that loads nothing.
        if (_loading || value == null) return;
        var preset = CrtSettings.FromPreset(value);
        preset.Enabled = Enabled;
        Load(preset);
    }

    partial void OnTintOptionChanged(CrtTint? value)
    {
        if (value != null) _tintColor = value.Color;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A preset raises Changed itself once its values are in.
        if (!_loading && e.PropertyName != nameof(Preset))
            Changed?.Invoke(ToSettings());
    }
}
