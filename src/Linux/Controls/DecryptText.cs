/*
 * Plays a left-to-right "decrypt" reveal on a TextBlock whenever its attached Text value changes.
 * The first change hooks Loaded and Unloaded once. Before load, the text is set plainly and Loaded
 * starts the reveal. Loaded can also subscribe the enclosing Button's PointerEntered to replay it.
 * Each TextBlock keeps its running timer in a lazily created hidden State, so Play and Stop can
 * cancel it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TERMinator.Linux.Controls;

/// <summary>
/// "Decrypt" text reveal (reactbits-style) as an attached property: assigning
/// <c>dt:DecryptText.Text</c> on a TextBlock plays a left-to-right reveal where
/// unsettled characters cycle through random glyphs. Optionally replays on hover
/// (<c>ReplayOnHover</c>), hooked to the enclosing Button.
/// </summary>
public static class DecryptText
{
    private const string Glyphs = "!<>-_\\/[]{}=+*^?#%&$@01";
    private static readonly Random Rng = new();

    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string?>("Text", typeof(DecryptText));

    public static readonly AttachedProperty<bool> ReplayOnHoverProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("ReplayOnHover", typeof(DecryptText), false);

    private sealed class State
    {
        public DispatcherTimer? Timer;
        public bool Hooked;
        public Button? HoverHost;
    }

    /// <summary>
    /// Hidden per-TextBlock state, created on first use by StateOf; it is never exposed to callers.
    /// </summary>
    private static readonly AttachedProperty<State?> StateProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, State?>("State", typeof(DecryptText));

    public static string? GetText(TextBlock tb) => tb.GetValue(TextProperty);
    public static void SetText(TextBlock tb, string? value) => tb.SetValue(TextProperty, value);
    public static bool GetReplayOnHover(TextBlock tb) => tb.GetValue(ReplayOnHoverProperty);
    public static void SetReplayOnHover(TextBlock tb, bool value) => tb.SetValue(ReplayOnHoverProperty, value);

    static DecryptText()
    {
        TextProperty.Changed.AddClassHandler<TextBlock>(OnTextChanged);
    }

    private static State StateOf(TextBlock tb)
    {
        var state = tb.GetValue(StateProperty);
        if (state == null)
        {
            state = new State();
            tb.SetValue(StateProperty, state);
        }
        return state;
    }

    static void OnTextChanged(TextBlock tb, AvaloniaPropertyChangedEventArgs e)
    {
        var s = StateOf(tb);
        // Hooked makes the Loaded and Unloaded handlers attach only once, however often Text
        // changes.
        if (!s.Hooked)
        {
            s.Hooked = true;
            tb.Loaded += OnLoaded;
            tb.Unloaded += (_, _) => Stop(tb, revertToFinal: true);
        }
        var newText = e.NewValue as string ?? string.Empty;
        // An unloaded TextBlock just gets the final text, and OnLoaded plays the reveal once it
        // appears.
        if (tb.IsLoaded)
            Play(tb, newText);
        else
            tb.Text = newText;
    }

    private static void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var tb = (TextBlock)sender!;
        Play(tb, GetText(tb) ?? string.Empty);

        var s = StateOf(tb);
        // The HoverHost check stops repeated Loaded events from adding another PointerEntered
        // handler; only the nearest ancestor Button is used.
        if (GetReplayOnHover(tb) && s.HoverHost == null)
        {
            var host = tb.FindAncestorOfType<Button>();
            if (host != null)
            {
                s.HoverHost = host;
                host.PointerEntered += (_, _) => Play(tb, GetText(tb) ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// Reveal <paramref name="finalText"/> on <paramref name="tb"/> with the cipher
    /// effect, restarting any reveal already in progress.
    /// </summary>
    public static void Play(TextBlock tb, string finalText, TimeSpan? duration = null)
    {
        // Cancelling the previous timer first means two reveals never write to the same TextBlock
        // at once.
        Stop(tb, revertToFinal: false);
        if (finalText.Length == 0)
        {
            tb.Text = finalText;
            return;
        }

        // Default duration grows with length and is clamped: 10 characters give 220 + 140 = 360
        // ms; 40 characters give 780, clamped to 700 ms.
        var total = duration ?? TimeSpan.FromMilliseconds(Math.Clamp(220 + finalText.Length * 14, 250, 700));
        var started = DateTime.UtcNow;
        var buffer = new char[finalText.Length];

        var timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(30),
        };
        timer.Tick += (_, _) =>
        {
            // Progress comes from the wall clock, so late ticks jump ahead instead of stretching
            // the reveal.
            double t = (DateTime.UtcNow - started).TotalMilliseconds / total.TotalMilliseconds;
            if (t >= 1.0)
            {
                Stop(tb, revertToFinal: false);
                tb.Text = finalText;
                return;
            }
            // Example: t = 0.5 over 10 characters settles the first 5; whitespace always shows as
            // itself, so word gaps stay put.
            int settled = (int)(t * finalText.Length);
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (i < settled || char.IsWhiteSpace(finalText[i]))
                    ? finalText[i]
                    : Glyphs[Rng.Next(Glyphs.Length)];
            }
            tb.Text = new string(buffer);
        };
        StateOf(tb).Timer = timer;
        timer.Start();
    }

    private static void Stop(TextBlock tb, bool revertToFinal)
    {
        var s = StateOf(tb);
        s.Timer?.Stop();
        s.Timer = null;
        if (revertToFinal)
        {
            // On unload, the attached Text value is restored so a half-scrambled string is not
            // left behind.
            var final = GetText(tb);
            if (final != null) tb.Text = final;
        }
    }
}
