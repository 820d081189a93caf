/*
 * Scrambles a TextBlock's text into place, driven by the attached Text property. The first Text
 * change on a TextBlock hooks Loaded and Unloaded once; later changes play the effect at once if
 * the element is loaded, or else just set the text so that OnLoaded plays it. Play keeps at most
 * one DispatcherTimer per TextBlock in the private Timer property, and each tick rewrites the
 * whole text with a growing resolved prefix. Stop halts that timer and can snap the text to the
 * attached value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace TERMinator.Windows.Controls;

/// <summary>
/// Attached property that scrambles its text in with a random-glyph cascade on
/// load (and optionally on hover) — the "decrypting" link effect.
/// </summary>
public static class DecryptText
{
    /// <summary>
    /// Pool of characters substituted at every unresolved, non-whitespace position.
    /// </summary>
    private const string Glyphs = "!<>-_\\/[]{}=+*^?#%&$@01";
    private static readonly Random Rng = new();

    /// <summary>
    /// Default is null; every change runs OnTextChanged.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(DecryptText), new PropertyMetadata(null, OnTextChanged));

    /// <summary>
    /// Read only inside OnLoaded, so it must already be true when the TextBlock loads for hover
    /// replay to be wired.
    /// </summary>
    public static readonly DependencyProperty ReplayOnHoverProperty = DependencyProperty.RegisterAttached(
        "ReplayOnHover", typeof(bool), typeof(DecryptText), new PropertyMetadata(false));

    /// <summary>
    /// Lets a new Play or a Stop find and halt the cascade already running on the same TextBlock.
    /// </summary>
    private static readonly DependencyProperty TimerProperty =
        DependencyProperty.RegisterAttached("Timer", typeof(DispatcherTimer), typeof(DecryptText));

    /// <summary>
    /// Set on the first Text change so the Loaded and Unloaded handlers are attached once, however
    /// often Text changes.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(DecryptText));

    /// <summary>
    /// Records the button whose MouseEnter was hooked, so a later Loaded does not add a second
    /// handler.
    /// </summary>
    private static readonly DependencyProperty HoverHostProperty =
        DependencyProperty.RegisterAttached("HoverHost", typeof(ButtonBase), typeof(DecryptText));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    public static bool GetReplayOnHover(DependencyObject d) => (bool)d.GetValue(ReplayOnHoverProperty);
    public static void SetReplayOnHover(DependencyObject d, bool value) => d.SetValue(ReplayOnHoverProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;

        if (!(bool)tb.GetValue(HookedProperty))
        {
            tb.SetValue(HookedProperty, true);
            tb.Loaded += OnLoaded;
            // On unload the running cascade is halted and the text jumps to the attached Text
            // value.
            tb.Unloaded += (_, _) => Stop(tb, snapToFinal: true);
        }

        var text = e.NewValue as string ?? string.Empty;
        // Before load there is nothing to animate yet; OnLoaded replays the stored value.
        if (tb.IsLoaded)
            Play(tb, text);
        else
            tb.Text = text;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var tb = (TextBlock)sender;
        Play(tb, GetText(tb) ?? string.Empty);

        // Hover replay uses the nearest ButtonBase ancestor; if none exists nothing is hooked.
        if (GetReplayOnHover(tb) && tb.GetValue(HoverHostProperty) == null &&
            FindAncestor<ButtonBase>(tb) is { } host)
        {
            tb.SetValue(HoverHostProperty, host);
            host.MouseEnter += (_, _) => Play(tb, GetText(tb) ?? string.Empty);
        }
    }

    /// <summary>Runs the decrypt effect: glyphs resolve left-to-right into the final text.</summary>
    public static void Play(TextBlock tb, string finalText, TimeSpan? duration = null)
    {
        // Cancels any earlier run without snapping, so two timers never write the same TextBlock.
        Stop(tb, snapToFinal: false);

        if (finalText.Length == 0)
        {
            tb.Text = finalText;
            return;
        }

        // Default length grows with the text: 10 chars gives 220+140=360 ms, 2 chars gives 248
        // raised to 250, 40 chars gives 780 cut to 700.
        var total = duration ??
                    TimeSpan.FromMilliseconds(Math.Clamp(220 + finalText.Length * 14, 250, 700));
        // Progress comes from wall-clock time, not tick count, so delayed ticks still finish on
        // schedule.
        var started = DateTime.UtcNow;
        var buffer = new char[finalText.Length];

        var timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(30)
        };
        timer.Tick += (_, _) =>
        {
            var progress = (DateTime.UtcNow - started).TotalMilliseconds / total.TotalMilliseconds;
            if (progress >= 1)
            {
                // Clears the stored timer first, then writes the exact final text.
                Stop(tb, snapToFinal: false);
                tb.Text = finalText;
                return;
            }

            // Number of leading characters already shown as final; at progress 0.35 on 10 chars, 3
            // are resolved.
            var resolved = (int)(progress * finalText.Length);
            for (var i = 0; i < buffer.Length; i++)
            {
                // Whitespace is never scrambled, so word breaks stay visible during the cascade.
                buffer[i] = i < resolved || char.IsWhiteSpace(finalText[i])
                    ? finalText[i]
                    : Glyphs[Rng.Next(Glyphs.Length)];
            }
            tb.Text = new string(buffer);
        };

        tb.SetValue(TimerProperty, timer);
        timer.Start();
    }

    private static void Stop(TextBlock tb, bool snapToFinal)
    {
        if (tb.GetValue(TimerProperty) is DispatcherTimer timer)
        {
            timer.Stop();
            tb.ClearValue(TimerProperty);
        }
        // Snapping uses the attached Text value, not the string passed to Play.
        if (snapToFinal)
        {
            var text = GetText(tb);
            if (text != null) tb.Text = text;
        }
    }

    /// <summary>
    /// Walks visual parents upward and returns the first of type T, or null at the tree root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        for (var parent = System.Windows.Media.VisualTreeHelper.GetParent(start);
             parent != null;
             parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
        {
            if (parent is T match) return match;
        }
        return null;
    }
}
