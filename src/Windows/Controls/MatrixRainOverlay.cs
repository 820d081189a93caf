/*
 * Covers its area with a near-opaque black layer, a DigitalRain child and a centered, bordered
 * banner. Once loaded, it starts the rain, plays the banner's decrypt effect and arms a 6.5-second
 * timer. A click or that timer calls Dismiss, which fades the whole grid out over 400 ms, then
 * stops the rain and raises Finished. The grid does not remove itself from its parent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TERMinator.Windows.Controls;

/// <summary>
/// Fullscreen green-on-black Matrix digital rain overlay with a decrypting
/// "GOD MODE ACTIVATED" title at its center. Click to dismiss early; auto-closes.
/// </summary>
public sealed class MatrixRainOverlay : Grid
{
    private static readonly Color Green = Color.FromRgb(0x33, 0xFF, 0x33);

    private readonly DigitalRain _rain = new();
    private readonly TextBlock _banner;
    private DispatcherTimer? _autoCloseTimer;
    private bool _started;
    private bool _closing;

    public event EventHandler? Finished;

    public MatrixRainOverlay()
    {
        Background = new SolidColorBrush(Color.FromArgb(238, 0, 0, 0));
        ClipToBounds = true;

        Children.Add(_rain);

        _banner = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 42,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Green),
            Effect = new DropShadowEffect
            {
                Color = Green,
                ShadowDepth = 0,
                BlurRadius = 24,
                Opacity = 1
            }
        };

        Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(217, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Green),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(36, 18, 36, 18),
            Child = _banner
        });

        Loaded += (_, _) => Start();
        MouseDown += (_, e) =>
        {
            Dismiss();
            e.Handled = true;
        };
    }

    /// <summary>
    /// Returning 0 × 0 after measuring the children means the overlay never asks its parent for
    /// room, so it simply fills whatever size it is arranged into.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        base.MeasureOverride(constraint);
        return new Size(0, 0);
    }

    private void Start()
    {
        // Loaded can fire again if the element is re-added to the tree; this flag keeps the rain,
        // the text effect and the timer from starting twice.
        if (_started)
            return;
        _started = true;

        _rain.Start();
        DecryptText.Play(_banner, "GOD MODE ACTIVATED", TimeSpan.FromMilliseconds(1100));

        _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6.5) };
        _autoCloseTimer.Tick += (_, _) => Dismiss();
        _autoCloseTimer.Start();
    }

    public void Dismiss()
    {
        // Both the timer and a click can call Dismiss, and only the first call runs the fade.
        if (_closing)
            return;
        _closing = true;

        _autoCloseTimer?.Stop();

        // Given only a target value, the fade starts from the current opacity.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
        fade.Completed += (_, _) =>
        {
            _rain.Stop();
            Finished?.Invoke(this, EventArgs.Empty);
        };
        BeginAnimation(OpacityProperty, fade);
    }

}
