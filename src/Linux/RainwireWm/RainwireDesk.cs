using Avalonia.Controls;
using Avalonia.Threading;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.RainwireWm;

// Hosts the window-manager session: adds its layer to the host panel, polls native messages
// on a timer and forwards them to the session, and loads the board font when it starts.
public sealed class RainwireDesk
{
    private readonly WmSession _session;
    private readonly RainwireDeskLayer _layer;
    private readonly DispatcherTimer _poll;
    private WmFont? _font;
    private byte[] _buffer = new byte[16 * 1024];

    public RainwireDesk(Panel host, Func<Control?> mainScreen, Action focusMain)
    {
        _session = new WmSession(WmNative.Send);
        _layer = new RainwireDeskLayer(_session, mainScreen!, focusMain, () => _font!)
        {
            PictureRect = screen => screen is TerminalCanvas canvas ? canvas.GetBbsScreenRect() : null,
        };
        host.Children.Add(_layer);
        // The font is read when each session starts and cleared in Reset, so a later session loads
        // it again.
        _session.Started += () => _font = LoadFont();
        Available = WmNative.Enable(true);
        // Input priority with a 15 ms interval lets messages reach the session about as quickly as
        // user input is processed.
        _poll = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
        _poll.Tick += delegate { Poll(); };
        // The timer only runs when the native layer could be enabled; otherwise PollNow does
        // nothing as well.
        if (Available) _poll.Start();
    }

    public WmSession Session => _session;

    public RainwireDeskLayer Layer => _layer;

    private bool Available { get; }

    public void ApplyLook(bool graphical) => _layer.ApplyLook(graphical);

    public void RefocusAfterDialog() => _layer.RefocusAfterDialog();

    // Forwards pending messages at once.
    public void PollNow()
    {
        if (Available) Poll();
    }

    private void Poll()
    {
        // At most 4096 messages are handled per tick, so a flood cannot hold the dispatcher
        // forever.
        for (var burst = 0; burst < 4096; burst++)
        {
            var got = WmNative.Poll(_buffer);
            // -1 means the buffer is too small for the pending message; the buffer is doubled and
            // the same message is polled again, so the size grows 16 KiB, 32 KiB, 64 KiB and so
            // on, and is never reduced.
            if (got == -1)
            {
                _buffer = new byte[_buffer.Length * 2];
                continue;
            }
            if (got <= 0) return;
            // A message the session cannot handle is dropped, so the loop keeps draining the rest.
            try { _session.Handle(_buffer.AsSpan(0, got)); }
            catch (Exception)
            {
            }
        }
    }

    public void ApplySmoothing(bool smooth) => _layer.ApplySmoothing(smooth);
    public void Reset()
    {
        _session.Reset();
        _font = null;
    }

    private static WmFont? LoadFont()
    {
        try
        {
            // Two header bytes, then up to 256 glyphs of at most 32 rows each.
            var scratch = new byte[2 + 256 * 32];
            var count = NativeBridge.syncterm_get_font_bitmap(scratch, scratch.Length);
            var height = count > 2 ? scratch[1] : 0;
            // The height must be between 1 and 32, and 256 glyphs of that height must fit in what
            // was returned; for example, height 16 needs count of at least 4098.
            return height <= 0 || height > 32 || count - 2 < 256 * height
                ? null
                : new WmFont { Data = scratch[2..count], Height = height };
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
