/*
 * Shows a dark full-window layer holding a DigitalRain child and a bordered banner, and starts
 * when the control is loaded. Start runs the rain, plays DecryptText on the banner and arms a
 * 6.5-second timer. The timer or any pointer press calls Dismiss, which fades opacity over 400 ms
 * through FxTween, then stops the rain and raises Finished. The _started and _closing flags let
 * each phase run at most once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Media = Avalonia.Media;

namespace TERMinator.Linux.Controls;

/// <summary>God Mode secret: a full-window overlay with falling glyph columns and a centered
/// decrypting banner. A click or the auto-close timer dismisses it.</summary>
public sealed class MatrixRainOverlay : Grid
{
    private static readonly Media.Color Green = Media.Color.FromRgb(0x33, 0xFF, 0x33);
    private static readonly FontFamily BannerFont = new("JetBrains Mono, DejaVu Sans Mono, monospace");

    private readonly DigitalRain _rain = new();
    private readonly TextBlock _banner;
    private Avalonia.Threading.DispatcherTimer? _autoCloseTimer;
    private FxTween? _fade;
    private bool _started;
    private bool _closing;

    /// <summary>Raised once the fade-out has finished, so the host can drop the overlay.</summary>
    public event EventHandler? Finished;

    public MatrixRainOverlay()
    {
        Background = new SolidColorBrush(Media.Color.FromArgb(0xEE, 0, 0, 0));
        ClipToBounds = true;
        Children.Add(_rain);

        _banner = new TextBlock
        {
            FontFamily = BannerFont,
            FontSize = 42,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Green),
            Effect = new Media.DropShadowEffect
            {
                Color = Green,
                OffsetX = 0,
                OffsetY = 0,
                BlurRadius = 24,
                Opacity = 1.0,
            },
        };

        Children.Add(new Border
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = new SolidColorBrush(Media.Color.FromArgb(0xD9, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Green),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(36, 18, 36, 18),
            Child = _banner,
        });

        // Loaded can be raised again if the overlay is attached a second time, which is why Start
        // checks _started first.
        Loaded += (_, _) => Start();
        PointerPressed += (_, e) =>
        {
            Dismiss();
            // Marking the press handled keeps it from bubbling up to the host's own pointer
            // handlers.
            e.Handled = true;
        };
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are still measured so they can lay out, but the overlay reports a zero desired
        // size so it never makes the host's layout larger; it fills whatever size arrange gives
        // it.
        base.MeasureOverride(availableSize);
        return new Avalonia.Size(0, 0);
    }

    private void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        _rain.Start();

        DecryptText.Play(_banner, "GOD MODE ACTIVATED", TimeSpan.FromMilliseconds(1100));

        _autoCloseTimer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(6.5),
        };
        _autoCloseTimer.Tick += (_, _) => Dismiss();
        _autoCloseTimer.Start();
    }

    public void Dismiss()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        // Null if Dismiss runs before Loaded has called Start; stopping it ends further ticks once
        // the fade begins.
        _autoCloseTimer?.Stop();

        // Fades from the current opacity rather than from 1, so with Opacity 0.8 a progress of t =
        // 0.5 sets 0.4.
        double from = Opacity;
        _fade = FxTween.Run(TimeSpan.FromMilliseconds(400), t => Opacity = from * (1.0 - t), () =>
        {
            _rain.Stop();
            Finished?.Invoke(this, EventArgs.Empty);
        });
    }
}
