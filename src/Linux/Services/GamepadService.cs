/*
 * Reads Linux evdev game controllers straight from the /dev/input event nodes and turns them into
 * button, axis and connect events keyed by pad slot, with optional force-feedback rumble. A
 * background thread started by Start rescans the nodes once a second and drains each open pad's
 * non-blocking event queue every few milliseconds. It records changes in each Pad's Buttons and
 * Axes arrays while holding _lock. Each change is queued as a closure, and the events are raised
 * only after the lock is released. Active, Replay and Rumble work on the same Pad state from other
 * threads under the same lock, and Stop joins the thread before it closes every descriptor.
 */
using System.Runtime.InteropServices;

namespace TERMinator.Linux.Services;

/// <summary>
/// Linux evdev gamepads, up to four, opened directly and polled on a background thread.
/// Changes are collected under the lock and reported after it is released, on the
/// polling thread.
/// </summary>
public sealed class GamepadService : IDisposable
{
    /// <summary>
    /// The slot index, 0 to 3, is the pad number passed as the first argument of every event.
    /// </summary>
    public const int MaxPads = 4;
    private const int AxisCount = 6;

    /// <summary>
    /// Event type and code values from the Linux input headers; BtnSouth is the key TryOpen
    /// requires before it accepts a node as a gamepad.
    /// </summary>
    private const ushort EvKey = 0x01;
    private const ushort EvAbs = 0x03;
    private const ushort EvFf = 0x15;
    private const ushort FfRumble = 0x50;
    private const ushort BtnSouth = 0x130;

    // The ioctl request encodes the direction and size of its struct.
    private static nuint Ior(int nr, int size) =>
        (uint)((int.MinValue) | (size << 16) | (0x45 << 8) | nr);

    /// <summary>
    /// Same layout as Ior, but with the write direction (1 &lt;&lt; 30) instead of the read
    /// direction (bit 31, the sign bit that int.MinValue sets); the struct size goes in bits 16 and
    /// up and the request number in the low byte.
    /// </summary>
    private static nuint Iow(int nr, int size) =>
        (uint)((1 << 30) | (size << 16) | (0x45 << 8) | nr);

    /// <summary>
    /// Uploads a force-feedback effect; the 48 must match the buffer that UploadRumble fills.
    /// </summary>
    private static nuint EviocsFf { get; } = Iow(0x80, 48);
    /// <summary>
    /// Reads one axis's input_absinfo, whose six 32-bit fields total 24 bytes, the same as
    /// InputEventSize; EviocgBit fills len bytes with the bitmask of codes a device supports for
    /// one event type.
    /// </summary>
    private static nuint EviocgAbs(ushort axis) => Ior(0x40 + axis, InputEventSize);
    private static nuint EviocgBit(ushort type, int len) => Ior(0x20 + type, len);

    /// <summary>
    /// SetLastError lets ReadEvents read errno through Marshal.GetLastWin32Error after a failed
    /// read.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, nuint request, byte[] argument);

    /// <summary>
    /// With ONonBlock an empty queue makes read return -1 with EAGAIN instead of blocking the poll
    /// thread. InputEventSize is struct input_event on 64-bit Linux: a 16-byte timestamp, then type
    /// at 16, code at 18 and value at 20.
    /// </summary>
    private const int OReadOnly = 0;
    private const int OReadWrite = 0x0002;
    private const int ONonBlock = 0x800;
    private const int InputEventSize = 24;

    /// <summary>
    /// The hat axes are not stored in Axes; HandleAbs turns them into the four d-pad buttons.
    /// </summary>
    private const ushort AbsHat0X = 0x10;
    private const ushort AbsHat0Y = 0x11;

    // BTN_GAMEPAD codes followed by the four BTN_DPAD codes.
    private static readonly (ushort Code, int Button)[] ButtonMap =
    [
        (0x130, 0), (0x131, 1), (0x134, 2), (0x133, 3),
        (0x13a, 4), (0x13c, 5), (0x13b, 6), (0x13d, 7),
        (0x13e, 8), (0x136, 9), (0x137, 10),
        (0x220, 11), (0x221, 12), (0x222, 13), (0x223, 14),
    ];

    /// <summary>
    /// Maps an evdev axis code to an Axes index. Indices 4 and 5 are scaled by Scale as triggers
    /// (0..32767), and indices 0 and 1 are the axes TryOpen insists on.
    /// </summary>
    private static readonly (ushort Code, int Axis)[] AxisMap =
    [
        (0x00, 0), (0x01, 1), (0x03, 2), (0x04, 3), (0x02, 4), (0x05, 5),
    ];

    /// <summary>
    /// Raised with the pad slot first, on the polling thread or on the thread that sets Active;
    /// AxisChanged carries the scaled value.
    /// </summary>
    public event Action<int, bool>? DeviceChanged;
    public event Action<int, int, bool>? ButtonChanged;
    public event Action<int, int, int>? AxisChanged;

    /// <summary>
    /// Switching off (focus loss) zeroes everything held, switching on restores it, so the
    /// emulator always sees the honest state however many times the user tabs around.
    /// </summary>
    public bool Active
    {
        get => _active;
        set
        {
            var was = _active;
            _active = value;
            if (!value)
            {
                // Runs on every false assignment, even a repeated one. Rumble still accepts the
                // stop request (ms 0) here although _active is already false.
                StopAllRumble();
            }

            if (was != value)
            {
                // Held state is not changed; ZeroOrRestore only re-reports it, raising its events
                // on the caller's thread.
                ZeroOrRestore(value);
            }
        }
    }

    /// <summary>
    /// Shared by every method and accessed under _lock; a null entry is a free slot.
    /// </summary>
    private readonly Pad?[] _pads = new Pad?[MaxPads];
    private readonly object _lock = new();
    private Thread? _thread;
    private volatile bool _running;
    private volatile bool _active = true;
    /// <summary>
    /// A TickCount64 deadline for the next rescan, written by Start before the thread exists and
    /// afterwards only by Poll.
    /// </summary>
    private long _nextScan;

    public void Start()
    {
        if (_running)
        {
            return;
        }
        _running = true;
        // Zero makes the first pass of Poll scan /dev/input at once.
        _nextScan = 0;
        _thread = new Thread(Poll) { IsBackground = true, Name = "TRACE gamepads" };
        _thread.Start();
    }

    public void Stop()
    {
        if (!_running)
        {
            return;
        }
        _running = false;
        // Waits at most 500 ms for the loop to see _running false.
        _thread?.Join(500);
        _thread = null;
        // Rumble is stopped while the descriptors are still open, because PlayEffect writes to
        // them.
        StopAllRumble();
        lock (_lock)
        {
            for (var i = 0; i < MaxPads; i++)
            {
                var p = _pads[i];
                if (p is { Fd: >= 0 })
                {
                    close(p.Fd);
                }
                _pads[i] = null;
            }
        }
    }

    /// <summary>
    /// Reports the current state to fresh subscribers — a pad plugged in while a game is
    /// already running only gets noticed if somebody asks.
    /// </summary>
    public void Replay(Action<int, bool> device, Action<int, int, bool> button,
        Action<int, int, int> axis)
    {
        // Active is sampled once. While it is off only connects are replayed, which matches the
        // zeroed state sent by ZeroOrRestore. The callbacks run while _lock is held.
        var live = _active;
        lock (_lock)
        {
            for (var i = 0; i < MaxPads; i++)
            {
                var pad = _pads[i];
                if (pad == null)
                {
                    continue;
                }
                device(i, true);
                if (!live)
                {
                    continue;
                }
                for (var b = 0; b < pad.Buttons.Length; b++)
                {
                    if (pad.Buttons[b])
                    {
                        button(i, b, true);
                    }
                }
                for (var a = 0; a < AxisCount; a++)
                {
                    if (pad.Axes[a] != 0)
                    {
                        axis(i, a, pad.Axes[a]);
                    }
                }
            }
        }
    }

    /// <summary>Starts a rumble on one pad, or stops it when ms is zero or less. The effect
    /// is uploaded again for each call and stopped by the poll loop once its time is up.</summary>
    public void Rumble(int pad, int low, int high, int ms)
    {
        // Out-of-range slots are ignored, and while inactive only stop requests (ms <= 0) get
        // through.
        if (pad < 0 || pad >= MaxPads || (!_active && ms > 0))
        {
            return;
        }
        lock (_lock)
        {
            var p = _pads[pad];
            // Skips free slots, pads opened read-only and pads whose effect upload has failed
            // before.
            if (p is not { Fd: >= 0, Writable: true })
            {
                return;
            }
            if (ms <= 0)
            {
                PlayEffect(p, false);
                p.RumbleUntil = 0;
                return;
            }
            // Every start uploads again with the new strengths and length; after the first upload
            // the same effect id is reused.
            if (!UploadRumble(p, low, high, ms))
            {
                return;
            }
            PlayEffect(p, true);
            // Poll stops the effect once TickCount64 reaches this; for example, ms 300 at tick
            // 10000 ends at 10300.
            p.RumbleUntil = Environment.TickCount64 + ms;
        }
    }

    /// <summary>
    /// Fills struct ff_effect for a rumble. Strengths are doubled and clamped to 16 bits, so low
    /// 20000 becomes 40000 and anything from 32768 up becomes 65535. Low goes to the strong
    /// magnitude at offset 16 and high to the weak magnitude at 18. On success the kernel writes
    /// the effect id back into the buffer. A failing ioctl clears Writable, which blocks all later
    /// rumble on that pad.
    /// </summary>
    private static bool UploadRumble(Pad pad, int low, int high, int ms)
    {
        var buf = new byte[48]; // ff_effect, padded to its pointer alignment on the 64-bit ABI
        BitConverter.TryWriteBytes(buf.AsSpan(0), FfRumble); // type
        BitConverter.TryWriteBytes(buf.AsSpan(2), pad.RumbleId); // id, -1 to allocate
        BitConverter.TryWriteBytes(buf.AsSpan(4), (ushort)0); // direction
        BitConverter.TryWriteBytes(buf.AsSpan(6), (ushort)0); // trigger.button
        BitConverter.TryWriteBytes(buf.AsSpan(8), (ushort)0); // trigger.interval
        BitConverter.TryWriteBytes(buf.AsSpan(10), (ushort)Math.Clamp(ms, 0, ushort.MaxValue)); // replay.length
        BitConverter.TryWriteBytes(buf.AsSpan(12), (ushort)0); // replay.delay
        BitConverter.TryWriteBytes(buf.AsSpan(16), (ushort)Math.Clamp(low * 2, 0, ushort.MaxValue));
        BitConverter.TryWriteBytes(buf.AsSpan(18), (ushort)Math.Clamp(high * 2, 0, ushort.MaxValue));
        if (ioctl(pad.Fd, EviocsFf, buf) < 0)
        {
            pad.Writable = false;
            return false;
        }
        pad.RumbleId = BitConverter.ToInt16(buf, 2);
        return true;
    }

    /// <summary>
    /// Writes an EV_FF input event whose code is the effect id and whose value is 1 to play or 0 to
    /// stop, with the timestamp left zero. Does nothing before an effect has been uploaded.
    /// </summary>
    private static void PlayEffect(Pad pad, bool play)
    {
        if (pad.RumbleId < 0)
        {
            return;
        }
        var ev = new byte[InputEventSize];
        BitConverter.TryWriteBytes(ev.AsSpan(16), EvFf);
        BitConverter.TryWriteBytes(ev.AsSpan(18), pad.RumbleId);
        BitConverter.TryWriteBytes(ev.AsSpan(20), play ? 1 : 0);
        write(pad.Fd, ev, InputEventSize);
    }

    private void StopAllRumble()
    {
        for (var i = 0; i < MaxPads; i++)
        {
            bool running;
            lock (_lock)
            {
                // Checked under the lock, which is released again before Rumble takes it itself.
                running = _pads[i] is { RumbleUntil: not 0 } && _pads[i] != null;
            }
            if (running)
            {
                Rumble(i, 0, 0, 0);
            }
        }
    }

    /// <summary>
    /// Builds reports only for held buttons and non-zero axes: false and 0 when deactivating, true
    /// and the stored value when reactivating. The reports fire after the lock is released.
    /// </summary>
    private void ZeroOrRestore(bool active)
    {
        var reports = new List<Action>();
        lock (_lock)
        {
            for (var i = 0; i < MaxPads; i++)
            {
                if (_pads[i] is not { } pad)
                {
                    continue;
                }
                // Loop variables are copied before capture so each closure keeps its own slot and
                // index.
                var slot = i;
                for (var b = 0; b < pad.Buttons.Length; b++)
                {
                    if (pad.Buttons[b])
                    {
                        var button = b;
                        var pressed = active;
                        reports.Add(() => ButtonChanged?.Invoke(slot, button, pressed));
                    }
                }
                for (var a = 0; a < AxisCount; a++)
                {
                    if (pad.Axes[a] != 0)
                    {
                        var axis = a;
                        var v = active ? pad.Axes[a] : 0;
                        reports.Add(() => AxisChanged?.Invoke(slot, axis, v));
                    }
                }
            }
        }
        foreach (var r in reports)
        {
            r();
        }
    }

    private void Poll()
    {
        var reports = new List<Action>();
        while (_running)
        {
            // One timestamp serves both the rescan check and the rumble expiry for this pass.
            var now = Environment.TickCount64;
            reports.Clear();
            lock (_lock)
            {
                if (now >= _nextScan)
                {
                    // A rescan happens at most once a second, and new pads are reported before any
                    // input from this pass.
                    _nextScan = now + 1000;
                    ScanDevices(reports);
                }
                for (var i = 0; i < MaxPads; i++)
                {
                    if (_pads[i] is not { } pad)
                    {
                        continue;
                    }
                    // A dead device reports releases for everything it held, then its disconnect,
                    // in that order.
                    if (!ReadEvents(i, pad, reports))
                    {
                        ReleaseAll(i, pad, reports);
                        close(pad.Fd);
                        _pads[i] = null;
                        var slot = i;
                        reports.Add(() => DeviceChanged?.Invoke(slot, false));
                    }
                    else if (pad.RumbleUntil != 0 && now >= pad.RumbleUntil)
                    {
                        PlayEffect(pad, false);
                        pad.RumbleUntil = 0;
                    }
                }
            }
            // Raised outside the lock, on this thread, in the order they were recorded.
            foreach (var r in reports)
            {
                r();
            }
            // A 4 ms pause between passes stands in for a blocking read.
            Thread.Sleep(4);
        }
    }

    private void ScanDevices(List<Action> reported)
    {
        string[] nodes;
        try
        {
            nodes = Directory.GetFiles("/dev/input", "event*");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable /dev/input skips only this scan; the next one comes a second later.
            return;
        }
        // Ordinal order puts event10 before event2.
        Array.Sort(nodes, StringComparer.Ordinal); // stable pad indices between runs
        foreach (var node in nodes)
        {
            // Nodes that are already open keep their slot.
            if (Array.Exists(_pads, p => p?.Path == node))
            {
                continue;
            }
            // A new pad takes the lowest free slot, and the scan ends once all four are taken.
            // Nodes that fail to open are tried again on every scan.
            var slot = Array.IndexOf(_pads, null);
            if (slot < 0)
            {
                return;
            }
            var pad = TryOpen(node);
            if (pad == null)
            {
                continue;
            }
            _pads[slot] = pad;
            var s = slot;
            reported.Add(() => DeviceChanged?.Invoke(s, true));
        }
    }

    /// <summary>Read-write first so rumble can be sent, read-only as the fallback. Rejected
    /// unless the device has the BTN_SOUTH button and both left-stick axes.</summary>
    private static Pad? TryOpen(string node)
    {
        var fd = open(node, OReadWrite | ONonBlock);
        var rw = fd >= 0;
        if (fd < 0)
        {
            fd = open(node, OReadOnly | ONonBlock);
        }
        if (fd < 0)
        {
            return null;
        }
        // 96 bytes hold 768 key bits. BTN_SOUTH, 0x130, is 304, so its flag is bit 0 of byte 38.
        var keys = new byte[96];
        if (ioctl(fd, EviocgBit(EvKey, keys.Length), keys) < 0
            || (keys[BtnSouth / 8] & (1 << (BtnSouth % 8))) == 0)
        {
            close(fd);
            return null;
        }
        var pad = new Pad { Path = node, Fd = fd, Writable = rw };
        // An axis the device lacks keeps Range (0,0), which Scale turns into a constant 0.
        var info = new byte[InputEventSize]; // input_absinfo: value, min, max, fuzz, flat, resolution
        var sticks = true;
        for (var i = 0; i < AxisMap.Length; i++)
        {
            var (code, axis) = AxisMap[i];
            if (ioctl(fd, EviocgAbs(code), info) < 0)
            {
                // Only left-stick X and Y are required; a missing right stick or trigger is
                // tolerated.
                if (axis <= 1)
                {
                    sticks = false;
                }
                continue;
            }
            pad.Axes[axis] = 0;
            // min and max sit at offsets 4 and 8. The current value at offset 0 is not read, so
            // every axis starts at 0 until its first event.
            pad.Range[axis] = (BitConverter.ToInt32(info, 4), BitConverter.ToInt32(info, 8));
        }
        if (!sticks)
        {
            close(fd);
            return null;
        }
        return pad;
    }

    /// <returns>false on a read error or hang-up — the caller releases the pad's buttons
    /// and frees the slot, so a yanked controller can't wedge a direction key down.</returns>
    private bool ReadEvents(int index, Pad pad, List<Action> reported)
    {
        int n;
        do
        {
            n = (int)read(pad.Fd, pad.Buffer, pad.Buffer.Length);
            if (n <= 0)
            {
                // EAGAIN on an empty queue and EINTR are harmless; anything else is a dead
                // device. 0 is the kernel's hang-up.
                return n == 0 ? false : Marshal.GetLastWin32Error() is 11 or 4;
            }
            // Steps over whole 24-byte records, so a trailing partial record is dropped. Types
            // other than EV_KEY and EV_ABS fall through the switch.
            for (var i = 0; i + InputEventSize <= n; i += InputEventSize)
            {
                var type = BitConverter.ToUInt16(pad.Buffer, i + 16);
                var code = BitConverter.ToUInt16(pad.Buffer, i + 18);
                var value = BitConverter.ToInt32(pad.Buffer, i + 20);
                switch (type)
                {
                    case EvKey:
                        // Any non-zero value counts as pressed, so an autorepeat value of 2 leaves
                        // the button held.
                        HandleKey(index, pad, code, value != 0, reported);
                        break;
                    case EvAbs:
                        HandleAbs(index, pad, code, value, reported);
                        break;
                }
            }
        } while (n >= pad.Buffer.Length); // a full buffer means there's more behind it
        return true;
    }

    private void HandleKey(int index, Pad pad, ushort code, bool pressed,
        List<Action> reported)
    {
        // Linear search; codes not in ButtonMap are ignored, and only an actual change is
        // recorded.
        foreach (var (c, button) in ButtonMap)
        {
            if (c != code)
            {
                continue;
            }
            if (pad.Buttons[button] != pressed)
            {
                pad.Buttons[button] = pressed;
                var report = _active; // a press made while unfocused still reaches the emu on refocus
                reported.Add(() => ButtonChanged?.Invoke(index, button, pressed && report));
            }
            return;
        }
    }

    private void HandleAbs(int index, Pad pad, ushort code, int raw, List<Action> reported)
    {
        if (code is AbsHat0X or AbsHat0Y)
        {
            var old = code == AbsHat0X ? pad.HatX : pad.HatY;
            if (old == raw)
            {
                return;
            }
            if (code == AbsHat0X)
            {
                pad.HatX = raw;
            }
            else
            {
                pad.HatY = raw;
            }
            // Hat X maps to Left (13) and Right (14), hat Y to Up (11) and Down (12). Moving X
            // from -1 to 1 releases 13 and presses 14; moving from 0 to 1 only presses 14, because
            // hadOld is false.
            var (neg, pos) = code == AbsHat0X ? (13, 14) : (11, 12);
            SetHatButton(index, pad, old < 0 ? neg : pos, old != 0,
                raw < 0 ? neg : pos, raw != 0, reported);
            return;
        }
        foreach (var (c, axis) in AxisMap)
        {
            if (c != code)
            {
                continue;
            }
            var v = Scale(axis, raw, pad.Range[axis]);
            var old = pad.Axes[axis];
            // Moves smaller than 128 are dropped, but centre and both stops always go
            // through, so a release is never filtered away.
            var atStop = v is 0 or 32767 or -32768;
            // Old 1000 and new 1100 is dropped; old 1000 and new 0 passes because 0 is a stop.
            if (v == old || (!atStop && Math.Abs(v - old) < 128))
            {
                return;
            }
            pad.Axes[axis] = v;
            var report = _active;
            // While inactive the stored value still updates but 0 is reported; ZeroOrRestore sends
            // the real value on reactivation.
            reported.Add(() => AxisChanged?.Invoke(index, axis, report ? v : 0));
            return;
        }
    }

    /// <summary>Releases the hat's previous direction before pressing the new one, so both
    /// directions of one axis are never reported held together.</summary>
    private void SetHatButton(int index, Pad pad, int oldButton, bool hadOld,
        int newButton, bool hasNew, List<Action> reported)
    {
        var report = _active;
        // A release is always reported as false; only the new press depends on Active.
        if (hadOld && pad.Buttons[oldButton])
        {
            pad.Buttons[oldButton] = false;
            var button = oldButton;
            reported.Add(() => ButtonChanged?.Invoke(index, button, false));
        }
        if (hasNew && !pad.Buttons[newButton])
        {
            pad.Buttons[newButton] = true;
            var button = newButton;
            reported.Add(() => ButtonChanged?.Invoke(index, button, report));
        }
    }

    /// <summary>Sticks map to -32768..32767, the triggers (axes 4 and 5) to 0..32767.</summary>
    private static int Scale(int axis, int raw, (int min, int max) range)
    {
        // An empty or inverted range yields 0. Otherwise, with range 0..255, raw 128 gives rel
        // 0.502, so a stick reads 128 and a trigger reads 16448. Raw 0 reads -32768 and raw 255
        // reads 32767, because negative values are scaled by 32768.
        if (range.max <= range.min)
        {
            return 0;
        }
        var rel = (double)(raw - range.min) / (range.max - range.min);
        return axis >= 4
            ? (int)Math.Round(Math.Clamp(rel, 0, 1) * 32767)
            : (int)Math.Round(Math.Clamp(rel * 2 - 1, -1, 1) * (rel * 2 - 1 < 0 ? 32768 : 32767));
    }

    /// <summary>
    /// Clears and reports everything held regardless of Active, so subscribers are left holding
    /// nothing from a pad that goes away.
    /// </summary>
    private void ReleaseAll(int index, Pad pad, List<Action> reported)
    {
        for (var b = 0; b < pad.Buttons.Length; b++)
        {
            if (pad.Buttons[b])
            {
                pad.Buttons[b] = false;
                var button = b;
                reported.Add(() => ButtonChanged?.Invoke(index, button, false));
            }
        }
        for (var a = 0; a < AxisCount; a++)
        {
            if (pad.Axes[a] != 0)
            {
                pad.Axes[a] = 0;
                var axis = a;
                reported.Add(() => AxisChanged?.Invoke(index, axis, 0));
            }
        }
    }

    /// <summary>
    /// Per-slot state; once placed in _pads it is read and written under _lock.
    /// </summary>
    private sealed class Pad
    {
        public required string Path;
        /// <summary>
        /// -1 means no descriptor; RumbleId -1 asks the kernel to allocate an effect on the first
        /// upload.
        /// </summary>
        public int Fd = -1;
        public bool Writable;
        public short RumbleId = -1;
        public readonly bool[] Buttons = new bool[15]; // A B X Y Select Mode Start LS RS LB RB Up Down Left Right
        public readonly int[] Axes = new int[AxisCount]; // LX LY RX RY LT RT
        public readonly (int min, int max)[] Range = new (int, int)[AxisCount];
        /// <summary>
        /// Room for 64 events per read; ReadEvents loops again whenever a read fills it.
        /// </summary>
        public readonly byte[] Buffer = new byte[64 * InputEventSize];
        /// <summary>
        /// The TickCount64 value at which Poll stops the rumble; 0 means none is running.
        /// </summary>
        public long RumbleUntil;
        /// <summary>
        /// Last raw hat values, used to know which d-pad button to release.
        /// </summary>
        public int HatX;
        public int HatY;
    }

    /// <summary>
    /// Disposal is the same as Stop.
    /// </summary>
    public void Dispose() => Stop();
}
