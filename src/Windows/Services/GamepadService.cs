/*
 * Polls up to four XInput pads about every 4 ms on a background thread and keeps each pad's last
 * reported buttons and axes in a PadState. DeviceChanged, ButtonChanged and AxisChanged are raised
 * only for changes. All pad state is guarded by _lock. Events are queued while the lock is held
 * and raised on the polling thread after it is released. Rumble starts the motors with a deadline,
 * and the poll loop stops them once it passes. Stop joins the thread and resets every pad, so the
 * next Start reports connections afresh.
 */
using System.Runtime.InteropServices;

namespace TERMinator.Windows.Services;

/// <summary>
/// Polls up to four XInput gamepads on a background thread, reports connection,
/// button and axis changes, and drives the pads' rumble motors.
/// </summary>
public sealed class GamepadService : IDisposable
{
    public const int MaxPads = 4;
    private const int AxisCount = 6;

    private readonly PadState[] _pads = [new(), new(), new(), new()];
    private readonly object _lock = new();
    private volatile bool _active = true;
    /// <summary>
    /// Cleared once xinput1_4.dll cannot be loaded. After that, Start and Rumble do nothing.
    /// </summary>
    private bool _available = true;
    private Thread? _thread;
    private volatile bool _running;

    /// <summary>While inactive, pads are reported released and centred and rumble
    /// is stopped.</summary>
    public bool Active
    {
        get => _active;
        set
        {
            _active = value;
            // Pads are still polled while inactive. Each poll then reports zero buttons and
            // centred axes, so held inputs are released.
            if (!value)
                StopAllRumble();
        }
    }

    public void Start()
    {
        // A second Start while running, or a Start after the DLL failed to load, is ignored.
        if (_running || !_available) return;
        _running = true;
        _thread = new Thread(Poll) { IsBackground = true, Name = "TRACE gamepads" };
        _thread.Start();
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        // Waits at most half a second for the poll loop, which checks _running between sleeps of
        // about 4 ms.
        _thread?.Join(500);
        _thread = null;
        StopAllRumble();
        // Fresh states have Connected false and NextProbe 0, so the first poll after a restart
        // probes every pad and reports each one found.
        lock (_lock)
        {
            for (var i = 0; i < MaxPads; i++)
                _pads[i] = new PadState();
        }
    }

    /// <summary>Reports the current state of every connected pad to the given
    /// callbacks.</summary>
    public void Replay(Action<int, bool> device, Action<int, int, bool> button,
        Action<int, int, int> axis)
    {
        // Only non-default values are replayed: pressed buttons and non-zero axes. A listener
        // attached late can build the same picture the events would have given it. The callbacks
        // run while the lock is held.
        lock (_lock)
        {
            for (var pad = 0; pad < MaxPads; pad++)
            {
                var state = _pads[pad];
                if (!state.Connected) continue;
                device(pad, true);
                foreach (var (bit, row) in ButtonMap)
                    if ((state.Buttons & bit) != 0) button(pad, row, true);
                for (var axisIndex = 0; axisIndex < AxisCount; axisIndex++)
                    if (state.Axes[axisIndex] != 0) axis(pad, axisIndex, state.Axes[axisIndex]);
            }
        }
    }

    /// <param name="low">Low-frequency motor strength.</param>
    /// <param name="high">High-frequency motor strength.</param>
    /// <param name="ms">Duration in milliseconds.</param>
    public void Rumble(int pad, int low, int high, int ms)
    {
        // While inactive, only stop requests (ms of 0 or less) get through, so StopAllRumble can
        // still silence the motors.
        if (!_available || pad < 0 || pad >= MaxPads || (!_active && ms > 0)) return;
        // Strength is doubled and clamped to the 16-bit motor range. For example, 20000 becomes
        // 40000, and 40000 becomes 80000, which is clamped to 65535.
        var vibration = new XInputVibration
        {
            LeftMotorSpeed = (ushort)Math.Clamp(low * 2, 0, 0xffff),
            RightMotorSpeed = (ushort)Math.Clamp(high * 2, 0, 0xffff)
        };
        // A zero or negative duration sends all-zero speeds, which turns both motors off.
        if (ms <= 0) vibration = default;
        try
        {
            // A non-zero result means the pad did not accept the command, and the deadline is left
            // unchanged.
            if (XInputSetState(pad, ref vibration) != 0) return;
        }
        catch (DllNotFoundException)
        {
            _available = false;
            return;
        }
        lock (_lock)
        {
            // The poll loop stops the motors once TickCount64 reaches this deadline. A value of 0
            // means nothing is rumbling.
            _pads[pad].RumbleUntil = ms > 0 ? Environment.TickCount64 + ms : 0;
        }
    }

    /// <summary>Stops the motors of every pad that is still rumbling.</summary>
    private void StopAllRumble()
    {
        for (var pad = 0; pad < MaxPads; pad++)
        {
            bool rumbling;
            lock (_lock)
            {
                rumbling = _pads[pad].RumbleUntil != 0;
            }
            // The flag is read under the lock, but Rumble is called outside it because Rumble
            // takes the lock itself.
            if (rumbling) Rumble(pad, 0, 0, 0);
        }
    }

    // XInput sticks have Y up; Y is inverted so that it is reported with Y down.
    private static int Stick(short value) => value;
    /// <summary>
    /// Negation would turn -32768 into 32768, which is clamped back to 32767.
    /// </summary>
    private static int StickY(short value) => Math.Clamp(-(int)value, short.MinValue, short.MaxValue);
    /// <summary>
    /// Scales the 0..255 trigger range onto 0..32767. For example, 255 gives 32767 and 128 gives
    /// 16447.
    /// </summary>
    private static int Trigger(byte value) => value * 0x7fff / 0xff;

    private void Poll()
    {
        // Event invocations are collected here while the lock is held, so handlers run without
        // holding _lock.
        var reported = new List<Action>();
        while (_running)
        {
            var now = Environment.TickCount64;
            reported.Clear();
            lock (_lock)
            {
                for (var pad = 0; pad < MaxPads; pad++)
                {
                    var state = _pads[pad];
                    // A pad that is not connected is probed only when its NextProbe time has come,
                    // which is once a second.
                    if (!state.Connected && now < state.NextProbe) continue;
                    XInputState raw;
                    int result;
                    try
                    {
                        result = XInputGetState(pad, out raw);
                    }
                    catch (DllNotFoundException)
                    {
                        _available = false;
                        _running = false;
                        return;
                    }
                    if (result != 0)
                    {
                        // A failed read delays the next probe by one second.
                        state.NextProbe = now + 1000;
                        if (state.Connected)
                        {
                            // On disconnect, all held buttons and non-zero axes are reported as
                            // released or centred before DeviceChanged reports the loss.
                            ReportChanges(pad, state, 0, new int[AxisCount], reported);
                            state.Connected = false;
                            var lost = pad;
                            reported.Add(() => DeviceChanged?.Invoke(lost, false));
                        }
                        continue;
                    }
                    if (!state.Connected)
                    {
                        state.Connected = true;
                        var found = pad;
                        reported.Add(() => DeviceChanged?.Invoke(found, true));
                    }
                    var gamepad = raw.Gamepad;
                    // The connection is still tracked while inactive. Only the reported input
                    // values are zeroed.
                    var buttons = _active ? gamepad.Buttons : (ushort)0;
                    // Unfocused, report everything released and centred.
                    var axes = _active
                        ? [Stick(gamepad.ThumbLX), StickY(gamepad.ThumbLY),
                           Stick(gamepad.ThumbRX), StickY(gamepad.ThumbRY),
                           Trigger(gamepad.LeftTrigger), Trigger(gamepad.RightTrigger)]
                        : new int[AxisCount];
                    ReportChanges(pad, state, buttons, axes, reported);
                    // A rumble deadline ends even while Rumble refuses new requests. This call is
                    // not guarded for a missing DLL, because a successful XInputGetState has
                    // already loaded it.
                    if (state.RumbleUntil != 0 && now >= state.RumbleUntil)
                    {
                        var stop = new XInputVibration();
                        XInputSetState(pad, ref stop);
                        state.RumbleUntil = 0;
                    }
                }
            }
            // Handlers run on the polling thread, in the order the changes were found in this
            // pass.
            foreach (var action in reported) action();
            Thread.Sleep(4);
        }
    }

    private void ReportChanges(int pad, PadState state, ushort buttons, int[] axes, List<Action> reported)
    {
        // XOR leaves one bit set for each button whose state differs from the last report.
        var changed = (ushort)(buttons ^ state.Buttons);
        foreach (var (bit, row) in ButtonMap)
        {
            if ((changed & bit) == 0) continue;
            var pressed = (buttons & bit) != 0;
            var buttonIndex = row;
            reported.Add(() => ButtonChanged?.Invoke(pad, buttonIndex, pressed));
        }
        state.Buttons = buttons;
        for (var i = 0; i < AxisCount; i++)
        {
            var value = axes[i];
            var delta = state.Axes[i];
            // Rest and the extremes are always reported; other changes only when
            // they amount to at least 128.
            var extreme = value is 0 or 32767 or -32768;
            // The stored value is the last one reported, not the previous raw reading. From 1000,
            // a reading of 1100 is skipped, while 1128 is reported and becomes the new base.
            if (value == delta) continue;
            if (!extreme && Math.Abs(value - delta) < 128) continue;
            state.Axes[i] = value;
            var axis = i;
            reported.Add(() => AxisChanged?.Invoke(pad, axis, value));
        }
    }

    /// <summary>XInput button bits and the button indices reported for them.</summary>
    private static readonly (ushort Bit, int Row)[] ButtonMap =
    [
        (0x1000, 0), (0x2000, 1), (0x4000, 2), (0x8000, 3),
        (0x0020, 4), (0x0010, 6), (0x0040, 7), (0x0080, 8),
        (0x0100, 9), (0x0200, 10), (0x0001, 11), (0x0002, 12),
        (0x0004, 13), (0x0008, 14)
    ];

    /// <summary>
    /// All three events are raised on the polling thread.
    /// </summary>
    public event Action<int, bool>? DeviceChanged;
    public event Action<int, int, bool>? ButtonChanged;
    public event Action<int, int, int>? AxisChanged;

    public void Dispose() => Stop();

    /// <summary>
    /// Mutable per-pad record that is read and written only under _lock.
    /// </summary>
    private sealed class PadState
    {
        public bool Connected;
        public ushort Buttons;
        public readonly int[] Axes = new int[AxisCount];
        public long RumbleUntil;
        public long NextProbe;
    }

    /// <summary>
    /// These three structs must keep the field order and sizes of the native XInput structures,
    /// because they are passed straight to xinput1_4.dll.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputVibration
    {
        public ushort LeftMotorSpeed;
        public ushort RightMotorSpeed;
    }

    private const int ErrorSuccess = 0;

    [DllImport("xinput1_4.dll")]
    private static extern int XInputGetState(int userIndex, out XInputState state);

    [DllImport("xinput1_4.dll")]
    private static extern int XInputSetState(int userIndex, ref XInputVibration vibration);
}
