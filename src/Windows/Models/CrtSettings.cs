/*
 * Holds the tunables for the terminal's CRT look and builds the named tubes. FromPreset switches
 * on an exact, case-sensitive name and returns a fresh, enabled instance, and Factory is
 * FromPreset with DefaultPresetName. Clone gives a separate copy to edit, and CopyFrom writes
 * another instance's values into this one so that every holder of the same reference sees the
 * change. A fresh instance made with new has Enabled false, so it renders flat until a preset is
 * applied or Enabled is set.
 */
namespace TERMinator.Windows.Models;

/// <summary>
/// Named tubes offered by the phosphor picker.
/// </summary>
public class CrtSettings
{
    /// <summary>
    /// Factory passes this to FromPreset, so it must equal one of the case labels there or the
    /// default branch's values come back instead.
    /// </summary>
    public const string DefaultPresetName = "Subtle Scanlines";

    /// <summary>
    /// Every name here has its own case in FromPreset except "Classic CRT", which is reached
    /// through the default branch.
    /// </summary>
    public static readonly string[] PresetNames = new[]
    {
        "Subtle Scanlines", "Classic CRT", "Studio Monitor", "Composite TV", "Console TV",
        "Arcade Monitor", "Green Phosphor", "Amber Phosphor", "Paper White", "Gas Plasma",
        "Night Owl", "Worn Out Tube"
    };

    /// <summary>Master switch. Off renders the terminal flat.</summary>
    public bool Enabled { get; set; } = false;

    /// <summary>Last applied built-in preset name.</summary>
    public string Preset { get; set; } = "Classic CRT";

    /// <summary>
    /// For a fresh instance these are the property defaults; each FromPreset branch overrides them
    /// in its initializer.
    /// </summary>
    public double ScanlineIntensity { get; set; } = 0.35;
    public double ScanlinePitch { get; set; } = 3;       // source pixels per scanline
    public double Curvature { get; set; }

    public double MaskIntensity { get; set; }
    public double MaskPitch { get; set; } = 3;

    public double Glow { get; set; } = 0.25;
    public double Vignette { get; set; } = 0.15;
    public double Brightness { get; set; } = 1.15;

    public double Aberration { get; set; }
    public double Flicker { get; set; }
    public double TintAmount { get; set; }
    public double Overscan { get; set; }

    public double BloomThreshold { get; set; } = 0.35;
    public double BeamWidth { get; set; } = 1.0;

    public double Interlace { get; set; }
    public double VerticalHold { get; set; }
    public double Noise { get; set; }
    public double ScanSweep { get; set; }

    /// <summary>Monochrome tint over the rendered terminal.</summary>
    public string TintColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// A shallow copy is enough: every property is a bool, a double or an immutable string, so
    /// changing the clone leaves this instance as it was.
    /// </summary>
    public CrtSettings Clone() => (CrtSettings)MemberwiseClone();

    /// <summary>
    /// Writes in place rather than replacing the object, so references held elsewhere (such as
    /// AppSettings.Crt) pick up the new values. Any property added to the class needs a line here
    /// too, or CopyFrom leaves it unchanged, whereas Clone needs nothing. A null argument throws
    /// NullReferenceException on the first read.
    /// </summary>
    public void CopyFrom(CrtSettings other)
    {
        // Enabled and Preset are copied too, so copying a preset into a switched-off instance
        // turns it on.
        Enabled = other.Enabled;
        Preset = other.Preset;
        ScanlineIntensity = other.ScanlineIntensity;
        ScanlinePitch = other.ScanlinePitch;
        Curvature = other.Curvature;
        MaskIntensity = other.MaskIntensity;
        MaskPitch = other.MaskPitch;
        Glow = other.Glow;
        Vignette = other.Vignette;
        Brightness = other.Brightness;
        Aberration = other.Aberration;
        Flicker = other.Flicker;
        TintAmount = other.TintAmount;
        // TintColor is copied with TintAmount so the colour and its strength always travel
        // together.
        TintColor = other.TintColor;
        Overscan = other.Overscan;
        BloomThreshold = other.BloomThreshold;
        BeamWidth = other.BeamWidth;
        Interlace = other.Interlace;
        VerticalHold = other.VerticalHold;
        Noise = other.Noise;
        ScanSweep = other.ScanSweep;
    }

    /// <summary>The first tube drawn after turning the picker on.</summary>
    public static CrtSettings Factory() => FromPreset(DefaultPresetName);

    /// <summary>
    /// A name with no case label, including null, falls through to default. That branch sets Preset
    /// to "Classic CRT" rather than echoing the argument, so FromPreset("xyz").Preset is "Classic
    /// CRT". Any property an initializer leaves out keeps its declared default; for example,
    /// TintColor stays "#FFFFFF" wherever TintAmount is set to 0.
    /// </summary>
    public static CrtSettings FromPreset(string name)
    {
        switch (name)
        {
            // This branch is what Factory returns, since DefaultPresetName names it.
            case "Subtle Scanlines":
                // Each preset is a new object, so callers may edit the result without touching
                // another preset.
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.20, ScanlinePitch = 3,
                    Curvature = 0.00, MaskIntensity = 0.00, MaskPitch = 3, Glow = 0.10,
                    Vignette = 0.00, Brightness = 1.08, Aberration = 0.00, Flicker = 0.00, TintAmount = 0.00,
                    Overscan = 0, BloomThreshold = 0.45, BeamWidth = 1.0, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };
            case "Arcade Monitor":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.55, ScanlinePitch = 3, Curvature = 0.10,
                    MaskIntensity = 0.55, MaskPitch = 3, Glow = 0.45, Vignette = 0.25, Brightness = 1.45, Aberration = 0.15, Flicker = 0.05, TintAmount = 0.00,
                    Overscan = 0, BloomThreshold = 0.30, BeamWidth = 0.55, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };

            case "Studio Monitor":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.30, ScanlinePitch = 3, Curvature = 0.02,
                    MaskIntensity = 0.70, MaskPitch = 3, Glow = 0.20, Vignette = 0.10, Brightness = 1.50,
                    Aberration = 0.03, Flicker = 0.00, TintAmount = 0.00,
                    Overscan = 0, BloomThreshold = 0.45, BeamWidth = 0.6, Interlace = 0.2, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };

            case "Composite TV":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.30, ScanlinePitch = 3, Curvature = 0.22,
                    MaskIntensity = 0.10, MaskPitch = 3, Glow = 0.60, Vignette = 0.30, Brightness = 1.30,
                    Aberration = 0.35, Flicker = 0.04, TintAmount = 0.00,
                    Overscan = 0, BloomThreshold = 0.25, BeamWidth = 0.85, Interlace = 0, VerticalHold = 0.25, Noise = 0.06, ScanSweep = 0
                };

            // This branch uses coarser pitches than the rest, with ScanlinePitch 5 and MaskPitch
            // 6, next to the default of 3.
            case "Console TV":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.45, ScanlinePitch = 5, Curvature = 0.45,
                    MaskIntensity = 0.40, MaskPitch = 6, Glow = 0.50, Vignette = 0.45, Brightness = 1.40,
                    Aberration = 0.20, Flicker = 0.10, TintAmount = 0.00,
                    Overscan = 0, BloomThreshold = 0.30, BeamWidth = 0.7, Interlace = 0.25, VerticalHold = 0.35, Noise = 0.10, ScanSweep = 0
                };

            // The Green and Amber branches set the same numbers and differ only in TintColor. With
            // TintAmount at 1.00, the tint applies at full strength.
            case "Green Phosphor":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.40, ScanlinePitch = 3, Curvature = 0.18,
                    MaskIntensity = 0.00, MaskPitch = 3, Glow = 0.55, Vignette = 0.35, Brightness = 1.25,
                    Aberration = 0.00, Flicker = 0.08, TintAmount = 1.00, TintColor = "#33FF66",
                    Overscan = 0, BloomThreshold = 0.25, BeamWidth = 0.75, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };

            // The same values as Green Phosphor, with only TintColor changed.
            case "Amber Phosphor":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.40, ScanlinePitch = 3, Curvature = 0.18,
                    MaskIntensity = 0.00, MaskPitch = 3, Glow = 0.55, Vignette = 0.35, Brightness = 1.25,
                    Aberration = 0.00, Flicker = 0.08, TintAmount = 1.00, TintColor = "#FFB000", Overscan = 0, BloomThreshold = 0.25, BeamWidth = 0.75, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };

            // The tint runs at full strength here too, but with lighter Glow and Vignette than the
            // two phosphor branches.
            case "Paper White":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.25, ScanlinePitch = 3, Curvature = 0.05,
                    MaskIntensity = 0.00, MaskPitch = 3, Glow = 0.30, Vignette = 0.10, Brightness = 1.15,
                    Aberration = 0.00, Flicker = 0.00, TintAmount = 1.00, TintColor = "#FFE8C8", Overscan = 0, BloomThreshold = 0.45, BeamWidth = 0.9, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };

            // This branch alone sets ScanlineIntensity 0.00, and it pairs that with BeamWidth 1.0
            // and MaskIntensity 0.00.
            case "Gas Plasma":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.00, ScanlinePitch = 3, Curvature = 0.00,
                    MaskIntensity = 0.00, MaskPitch = 3, Glow = 0.70, Vignette = 0.20, Brightness = 1.20,
                    Aberration = 0.00, Flicker = 0.00, TintAmount = 1.00, TintColor = "#FFB000", Overscan = 0, BloomThreshold = 0.2, BeamWidth = 1.0, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };

            // This branch alone sets Brightness below 1 (0.85), and its TintAmount of 0.35 gives a
            // partial tint.
            case "Night Owl":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.30, ScanlinePitch = 3, Curvature = 0.10,
                    MaskIntensity = 0.00, MaskPitch = 3, Glow = 0.45, Vignette = 0.55, Brightness = 0.85,
                    Aberration = 0.00, Flicker = 0.00, TintAmount = 0.35, TintColor = "#88BBFF", Overscan = 0, BloomThreshold = 0.35, BeamWidth = 0.9, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };

            // This branch sets the highest Flicker, VerticalHold and Noise of any preset, with
            // both pitches at 4.
            case "Worn Out Tube":
                return new CrtSettings
                {
                    Enabled = true, Preset = name, ScanlineIntensity = 0.50, ScanlinePitch = 4, Curvature = 0.35,
                    MaskIntensity = 0.35, MaskPitch = 4, Glow = 0.65, Vignette = 0.55, Brightness = 1.35,
                    Aberration = 0.40, Flicker = 0.30, TintAmount = 0.15, TintColor = "#FFE8C8", Overscan = 0, BloomThreshold = 0.2, BeamWidth = 0.6, Interlace = 0.3, VerticalHold = 0.55, Noise = 0.22, ScanSweep = 0
                };

            // Both "Classic CRT" and every unknown name land here, so both get these values.
            default:
                return new CrtSettings
                {
                    Enabled = true, Preset = "Classic CRT", ScanlineIntensity = 0.35, ScanlinePitch = 3, Curvature = 0.12,
                    MaskIntensity = 0.25, MaskPitch = 3, Glow = 0.30, Vignette = 0.20, Brightness = 1.25, Aberration = 0.06, Flicker = 0, TintAmount = 0,
                    Overscan = 0, BloomThreshold = 0.35, BeamWidth = 0.8, Interlace = 0, VerticalHold = 0, Noise = 0, ScanSweep = 0
                };
        }
    }
}
