using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TERMinator.Linux.Services;

/// <summary>
/// One running Engine: this host and a child running the trace runtime with -engine. Every
/// engine world is a module in the same child, so a second game starts another host and
/// therefore another process. The child draws the door's surface into the mapped frame file
/// and speaks the channel protocol on its stdio; input goes the other way.
/// </summary>
public sealed partial class EngineModuleHost : IDisposable
{
    // MUST match engine_window.rs::frame / engine_main.rs::send_frame exactly.
    private const uint FrameMagic = 0x42464554; // b"TEFB"
    private const int HeaderSize = 64;
    private const int OffMagic = 0, OffWidth = 8, OffHeight = 12, OffSeq = 16, OffFlags = 20,
        OffCapacityWidth = 28, OffCapacityHeight = 32;
    private const uint FlagAspect43 = 1;

    // Input types, host to child. MUST match engine_window.rs::Input::read. 6 (quit) is never
    // sent, Dispose closes the child's input instead; 16 (a native window surface) has no use here.
    private const byte InKey = 1;
    private const byte InText = 2;
    private const byte InMouseMove = 3;
    private const byte InMouseButton = 4;
    private const byte InFocus = 5;
    private const byte InData = 7;
    private const byte InResize = 8;
    private const byte InAudioRoom = 9;
    private const byte InSendRoom = 10;
    private const byte InPadButton = 11;
    private const byte InPadAxis = 12;
    private const byte InMousePos = 13;   // absolute: the one feed GameSandbox's mouse API reads
    private const byte InPadDevice = 14;  // connect/disconnect edge: the child holds no device state
    private const byte InPaste = 15;      // flag 1 opens the paste around the UTF-16 text to follow, 0 closes it

    // Output types, child to host.
    private const byte OutData = 1;
    private const byte OutAudio = 2;
    private const byte OutTick = 3;
    private const byte OutLog = 4;
    private const byte OutTextInput = 6;  // a != 0: the door entered a text-entry mode
    private const byte OutMouseMode = 7;  // mouse mode 0..3; anything else falls back to 0
    private const byte OutPadRumble = 8;  // pad=flags&3, left=a, right=b, count

    private readonly int _capacityWidth;
    private readonly int _capacityHeight;
    private readonly MemoryMappedFile _mapping;
    private readonly MemoryMappedViewAccessor _view;
    private readonly IntPtr _base;
    private readonly string _framePath;

    private readonly Process _process;
    private readonly Stream _input;
    private readonly object _inputLock = new();
    private readonly object _frameLock = new();
    // Double buffer SWAPPED under the frame lock instead of copying the whole surface
    // per frame. The one who takes the buffer off the shared slot owns it: the reader
    // until the swap, the consumer after it.
    private byte[] _pixels = Array.Empty<byte>();
    private byte[] _scratch;
    private int _width, _height;
    private bool _aspect43;
    private long _frameSerial;
    private readonly Thread _reader;
    private readonly Thread _records;
    private int _lastAudioRoomSent = -1;
    private volatile bool _stopping;

    public event Action? FrameArrived;
    public event Action<int>? Exited;
    public event Action<byte[]>? DataForDoor;
    /// <summary>The door entered (true) or left (false) a mode taking typed text directly;
    /// the host's layer then takes the text-input events.</summary>
    public event Action<bool>? TextInputChanged;
    private readonly Queue<string> _outputTail = new();

    public static EngineModuleHost Start(string exePath, IEnumerable<string> moduleArgs,
        int capacityWidth = 1280, int capacityHeight = 1024, Func<float>? audioGain = null) =>
        new(exePath, moduleArgs, capacityWidth, capacityHeight, audioGain);

    private EngineModuleHost(string exePath, IEnumerable<string> moduleArgs,
        int capacityWidth, int capacityHeight, Func<float>? audioGain)
    {
        _audioGain = audioGain;
        _capacityWidth = capacityWidth;
        _capacityHeight = capacityHeight;
        // Computed in long so the size cannot overflow int. For example, 1280 x 1024 x 4 + 64 =
        // 5,242,944 bytes.
        long size = HeaderSize + (long)capacityWidth * capacityHeight * 4;
        _scratch = new byte[capacityWidth * capacityHeight * 4];
        // TRACE-<pid>-<guid>.frame is the rendezvous file for the frame mapping, in shared memory
        // where there is one so frames never go to disk. The child is given its path.
        string prefix = $"TRACE-{Environment.ProcessId}-{Guid.NewGuid():N}";
        _framePath = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(),
            prefix + ".frame");
        _mapping = MemoryMappedFile.CreateFromFile(_framePath, FileMode.CreateNew, null, size);
        _view = _mapping.CreateViewAccessor(0, size);
        // PointerOffset is the view's distance from the start of its mapped page, so it is added
        // to reach the header.
        _base = _view.SafeMemoryMappedViewHandle.DangerousGetHandle() + (int)_view.PointerOffset;
        // Capacity goes into the header before the child starts, so the child knows the largest
        // surface it may write.
        Marshal.WriteInt32(_base, OffCapacityWidth, capacityWidth);
        Marshal.WriteInt32(_base, OffCapacityHeight, capacityHeight);

        var info = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory,
        };
        info.ArgumentList.Add("-engine");
        info.ArgumentList.Add(_framePath);
        foreach (var argument in moduleArgs)
            info.ArgumentList.Add(argument);
        _process = new Process { StartInfo = info, EnableRaisingEvents = true };
        _process.ErrorDataReceived += (_, e) => KeepOutput(e.Data);

        _process.Exited += (_, _) =>
        {
            // Stops the frame, flow and record loops, and makes Send return without writing, once
            // the child is gone.
            _stopping = true;
            int code;
            // ExitCode can throw here; -1 is reported for an unknown code.
            try { code = _process.ExitCode; } catch { code = -1; }
            Exited?.Invoke(code);
        };
        _process.Start();
        // Asynchronous stderr reading can begin only after Start; each line lands in the crash
        // tail.
        _process.BeginErrorReadLine();
        // Records are binary, so the raw stream is used rather than the text writer.
        _input = _process.StandardInput.BaseStream;
        if (_audioGain != null)
            _audio = new TraceAudioStream(_audioGain);
        _reader = new Thread(ReadFrames) { IsBackground = true, Name = "Engine frame reader" };
        _reader.Start();
        _records = new Thread(ReadRecords) { IsBackground = true, Name = "Engine record reader" };
        _records.Start();
        StartFlowReports();
    }

    public event Action<int, int, int, int>? PadRumble;   // pad, left, right, count

    public event Action<int>? MouseModeChanged;
    public bool HasExited => SafeExited();
    public int ExitCode
    {
        get
        {
            try { return _process.HasExited ? _process.ExitCode : -1; }
            catch (InvalidOperationException) { return -1; }
        }
    }
    /// <summary>A crash report fit for one status line, built from the kept output tail.</summary>
    public string CrashReason
    {
        get
        {
            string[] lines;
            lock (_outputTail) lines = _outputTail.ToArray();
            // A door's own catch names the failing world on its own "gamesandbox:" line;
            // the child's "module:" line would not name it.
            var module = Array.FindLast(lines, l => l.StartsWith("gamesandbox:", StringComparison.Ordinal));
            string? panic = Array.FindLast(lines, l => l.StartsWith("module:", StringComparison.Ordinal));
            string? raw = module ?? panic ?? (lines.Length > 0 ? lines[^1] : null);
            if (raw == null) return "";
            if (module != null)
            {
                // The line names the failing world and no more, so the cause and, when the
                // catch knows it, the source site travel with it.
                var below = Array.FindLastIndex(lines,
                    l => l.TrimStart().StartsWith("Caused by:", StringComparison.Ordinal));
                string? cause = below < 0 ? null
                    : Array.Find(lines[(below + 1)..], l => l.Trim().Length > 0);
                string? site = Array.Find(lines,
                    l => l.TrimStart().StartsWith("0:", StringComparison.Ordinal));
                if (cause != null) raw += " | cause: " + cause.Trim();
                // The site line starts with "0:", which is cut off.
                if (site != null) raw += " | at " + site.Trim()[2..].Trim();
            }
            if (module != null && panic != null) raw += " | last: " + panic;
            // Escape sequences, separators and control characters become spaces.
            string one = new string(raw.Select(c => c == '\u001b' || c == ';' || char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            while (one.Contains("  ", StringComparison.Ordinal)) one = one.Replace("  ", " ", StringComparison.Ordinal);
            // Capped at 300 characters to fit one status line.
            return one.Length <= 300 ? one : one[..300];
        }
    }

    private void KeepOutput(string? line)
    {
        // A null line marks the end of stderr.
        if (line == null) return;
        lock (_outputTail)
        {
            // Only the last 20 lines are kept.
            _outputTail.Enqueue(line);
            while (_outputTail.Count > 20) _outputTail.Dequeue();
        }
    }

    /// <summary>Set at launch; null leaves this host without audio.</summary>
    private readonly Func<float>? _audioGain;
    private TraceAudioStream? _audio;
    private bool _audioAttached;

    /// <summary>Takes the door's sound into the program's mix (on) or out of it.</summary>
    static partial void MixAudio(TraceAudioStream audio, bool on);

    private void ReadFrames()
    {
        // The last sequence looked at; the child starts at 0, so its first finished frame differs.
        int seen = 0;
        while (!_stopping)
        {
            // There is no named event to wait on here: the sequence is polled every 4ms, and a
            // frame is new once it has moved past the last one looked at.
            Thread.Sleep(4);
            if (_stopping || Marshal.ReadInt32(_base, OffSeq) == seen) continue;
            // Without the magic the child has not written its first header yet, so the reader
            // polls again.
            if (Marshal.ReadInt32(_base, OffMagic) != FrameMagic) continue;

            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Seqlock read: an odd sequence means the child is mid-write, so the reader yields
                // and retries rather than copy a half-drawn frame.
                uint before = (uint)Marshal.ReadInt32(_base, OffSeq);
                if ((before & 1) != 0) { Thread.Yield(); continue; }
                seen = (int)before;
                int width = Marshal.ReadInt32(_base, OffWidth);
                int height = Marshal.ReadInt32(_base, OffHeight);
                uint flags = (uint)Marshal.ReadInt32(_base, OffFlags);
                // These dimensions come from the child and bound the copy below. Zero, negative or
                // beyond the capacity written at launch drops the frame, so the copy stays inside
                // the mapping and _scratch.
                if (width <= 0 || height <= 0 || width > _capacityWidth || height > _capacityHeight) break;
                int size = width * height * 4;
                Marshal.Copy(_base + HeaderSize, _scratch, 0, size);
                // If the sequence moved during the copy, the child rewrote the surface underneath
                // it, so the copy is discarded and retried. After 20 failed attempts the frame is
                // skipped until the sequence moves again.
                if (Marshal.ReadInt32(_base, OffSeq) != (int)before) continue;
                lock (_frameLock)
                {
                    // Swap, not copy: the consumer reads _pixels while this thread
                    // fills the buffer that stops being served. The empty initial
                    // buffer is replaced by one of full capacity.
                    var full = _scratch;
                    // Only the first swap allocates: _pixels starts empty, and after that both
                    // buffers are capacity-sized and just trade places.
                    var next = _pixels.Length == _scratch.Length
                        ? _pixels : new byte[_scratch.Length];
                    _pixels = full;
                    _scratch = next;
                    _width = width;
                    _height = height;
                    _aspect43 = (flags & FlagAspect43) != 0;
                    _frameSerial++;
                }
                // Raised on the reader thread after the frame lock is released; a subscriber that
                // wants the pixels calls TryConsumeFrame.
                FrameArrived?.Invoke();
                break;
            }
        }
    }

    /// <summary>Reads the child's records (an 8-byte header, then a payload whose length
    /// depends on the type) until its output closes.</summary>
    private void ReadRecords()
    {
        var stream = _process.StandardOutput.BaseStream;
        var header = new byte[8];
        try
        {
            while (!_stopping)
            {
                if (!ReadExactly(stream, header, 8)) break;
                byte type = header[0], flags = header[1];
                // Count is unsigned 16-bit, so one audio record carries at most 65535 frames,
                // 262,140 bytes.
                int count = BitConverter.ToUInt16(header, 2);
                short a = BitConverter.ToInt16(header, 4), b = BitConverter.ToInt16(header, 6);
                // Bytes on the wire, per type: OutAudio's count is stereo 16-bit frames
                // (4 bytes each); OutData/OutLog ship exactly `count`.
                int payload = type switch
                {
                    OutData or OutLog => count,
                    OutAudio => count * 4,
                    _ => 0,
                };
                // Types not listed above carry no payload. A record type with a body must be
                // listed, or every later header is read from the middle of that body. For example,
                // OutAudio with count 480 reads 1920 bytes.
                var body = payload > 0 ? new byte[payload] : Array.Empty<byte>();
                // A short payload means the output closed mid-record; reading stops, as for a
                // short header.
                if (payload > 0 && !ReadExactly(stream, body, payload)) break;
                switch (type)
                {
                    case OutData:
                        DataForDoor?.Invoke(body);
                        break;
                    case OutAudio:
                        PlayAudio(body, count);
                        break;
                    case OutLog:
                        KeepOutput("module: " + Encoding.UTF8.GetString(body));
                        break;
                    case OutTextInput:
                        TextInputChanged?.Invoke(a != 0);
                        break;
                    case OutMouseMode:
                        // Modes 0 to 3 pass through; any other value falls back to 0.
                        var route = MouseModeChanged;
                        if (route == null) break;
                        int v;
                        if (a < 0 || a > 3) v = 0;
                        else v = a;
                        route(v);
                        break;
                    case OutPadRumble:
                        // Only the low two bits pick the pad, 0 to 3; negative strengths become 0.
                        PadRumble?.Invoke(flags & 3, Math.Max((int)a, 0), Math.Max((int)b, 0), count);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    private static bool ReadExactly(Stream stream, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            // Zero means end of stream.
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    private void PlayAudio(byte[] payload, int frames)
    {
        var audio = _audio;
        if (audio == null || frames <= 0) return;
        // The stream joins the mixer on the first packet, so a door that never plays sound adds
        // nothing. Dispose removes it only when this flag says it was added.
        if (!_audioAttached)
        {
            _audioAttached = true;
            MixAudio(audio, true);
        }
        // Interleaved stereo: frames*2 samples from frames*4 bytes. For example, 480 frames are
        // 1920 bytes and 960 samples.
        var samples = new short[frames * 2];
        Buffer.BlockCopy(payload, 0, samples, 0, frames * 4);
        audio.Write(samples);
        // Reports the room the moment a packet lands, not only on the 10ms tick; the flow
        // thread still owns the cadence reports.
        lock (_flowLock) _audioSinceRoomReport = true;
        ReportAudioRoom();
    }

    // Flow control: the audio room and the send room are reported to the child on change
    // or every 10ms.
    private Thread? _flow;
    private readonly object _flowLock = new();
    private bool _audioSinceRoomReport;
    private int _lastSendRoomSent = -1;
    private long _sendRoomTicks;
    private double _sendRoom;
    private bool _sentSinceRoomReport;

    /// <summary>A DATA chunk just went out: the sender counts what it builds, never what
    /// the receiver acked (the channel's own rule).</summary>
    public void CountSent(int bytes)
    {
        lock (_flowLock)
        {
            _sendRoom = Math.Max(0, _sendRoom - bytes);
            _sentSinceRoomReport = true;
        }
    }

    /// <summary>The most the child may have queued toward the host; the room refills at
    /// SendBytesPerSecond.</summary>
    private const int SendMax = 4096;                    // E/R SEND_MAX_BYTES
    private const int SendBytesPerSecond = 32768;       // E/R SERIAL_BYTES_BPS

    /// <summary>The most UTF-16 units one paste carries.</summary>
    private const int PasteMax = 4096;
    /// <summary>How long after the last key or mouse press a paste still counts as the
    /// user's gesture.</summary>
    private const int GestureWindowMs = 3000;
    private long _gestureAt;

    private void ReportSendRoom()
    {
        long now = Environment.TickCount64;
        int room;
        lock (_flowLock)
        {
            // Refill by the elapsed time, capped at SendMax; the room goes out in 64-byte units.
            _sendRoom = Math.Min(SendMax,
                _sendRoom + (now - _sendRoomTicks) * (double)SendBytesPerSecond / 1000.0);
            _sendRoomTicks = now;
            // 4096 bytes make 64 units. A 10ms tick adds about 327.7 bytes, roughly 5 units, so an
            // empty room fills in 125ms.
            room = (int)_sendRoom / 64;
            // An unchanged room is still re-sent when something went out since the last report.
            if (room == _lastSendRoomSent && !_sentSinceRoomReport) return;
            _lastSendRoomSent = room;
            _sentSinceRoomReport = false;
        }
        // Written after the flow lock is released, because Send takes the input lock and may block
        // on the pipe.
        Send(InSendRoom, 0, (ushort)Math.Min(room, 65535));
    }

    private void ReportAudioRoom()
    {
        var audio = _audio;
        if (audio == null) return;
        // Capped so it fits the 16-bit field.
        int room = Math.Min(audio.RoomFrames, 65535);
        lock (_flowLock)
        {
            // Changes under 256 frames go unreported unless a packet arrived since the last
            // report. The lock is needed because the record thread and the flow thread both
            // report.
            if (Math.Abs(room - _lastAudioRoomSent) < 256 && !_audioSinceRoomReport) return;
            _lastAudioRoomSent = room;
            _audioSinceRoomReport = false;
        }
        Send(InAudioRoom, 0, (ushort)room);
    }

    private void StartFlowReports()
    {
        if (_flow != null) return;
        // The refill clock starts here. _sendRoom starts at 0, so the child's send room grows from
        // nothing.
        _sendRoomTicks = Environment.TickCount64;
        _flow = new Thread(() =>
        {
            while (!_stopping)
            {
                ReportAudioRoom();
                ReportSendRoom();
                Thread.Sleep(10);
            }
        }) { IsBackground = true, Name = "Engine flow control" };
        _flow.Start();
    }

    /// <summary>Hands the newest frame to the caller. The consumer runs INSIDE the frame
    /// lock, so the buffer it reads is not swapped until it returns.</summary>
    public bool TryConsumeFrame(ref long lastSerial, Action<byte[], int, int, bool> consume)
    {
        lock (_frameLock)
        {
            // _width stays 0 until a frame is taken, so nothing is handed out before the first
            // frame. Updating lastSerial keeps the same frame from being handed out twice.
            if (_frameSerial == lastSerial || _width == 0) return false;
            lastSerial = _frameSerial;
            consume(_pixels, _width, _height, _aspect43);
            return true;
        }
    }

    private bool SafeExited()
    {
        try { return _process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    private void Send(byte type, byte flags, ushort a, short b = 0, short c = 0,
        ReadOnlySpan<byte> payload = default)
    {
        Span<byte> header = stackalloc byte[8];
        header[0] = type;
        header[1] = flags;
        BitConverter.TryWriteBytes(header[2..], a);
        BitConverter.TryWriteBytes(header[4..], b);
        BitConverter.TryWriteBytes(header[6..], c);
        // One lock covers header and payload, so records from different threads never interleave.
        // Monitor locks are reentrant, which lets SendPaste hold this lock across many Send calls.
        lock (_inputLock)
        {
            // Once the child is gone the pipe is closed and Write throws
            // ObjectDisposedException; input events still arrive meanwhile.
            if (_stopping) return;
            try
            {
                _input.Write(header);
                if (!payload.IsEmpty) _input.Write(payload);
                _input.Flush();
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Takes the last gesture once: true when a key or mouse press came within
    /// GestureWindowMs.</summary>
    public bool TakeGesture()
    {
        // Exchanging to 0 makes a gesture count once; a second paste needs a new press.
        long at = Interlocked.Exchange(ref _gestureAt, 0);
        return at != 0 && Environment.TickCount64 - at <= GestureWindowMs;
    }

    public void SendKey(int scanCode, bool extended, int virtualKey, bool pressed)
    {
        if (pressed) Interlocked.Exchange(ref _gestureAt, Environment.TickCount64);
        // Flag bit 0 is pressed and bit 1 is extended; the virtual key rides in b.
        Send(InKey, (byte)((pressed ? 1 : 0) | (extended ? 2 : 0)), (ushort)scanCode, (short)virtualKey);
    }

    /// <summary>The clipboard text, carried as UTF-16 units: an opening InPaste (flag 1,
    /// with the length), the units as InText, and a closing InPaste (flag 0), all under
    /// the input lock so no other input lands in between.</summary>
    public void SendPaste(string text)
    {
        string clean = CleanPaste(text);
        if (clean.Length == 0) return;
        lock (_inputLock)
        {
            // PasteMax fits the 16-bit length. Each unit then goes as its own 8-byte InText
            // record, so 4096 units make 4098 records.
            Send(InPaste, 1, (ushort)clean.Length);
            foreach (char c in clean) Send(InText, 0, c);
            Send(InPaste, 0, 0);
        }
    }

    /// <summary>The text a paste actually carries: line breaks folded to '\n', control
    /// characters dropped, every surrogate half kept together WITH its partner, capped at
    /// PasteMax WHOLE characters (never splitting an astral character in half). Per-char
    /// checks would emit an unpaired half that decodes to U+FFFD (0xEF 0xBF 0xBD).</summary>
    private static string CleanPaste(string text)
    {
        var sb = new StringBuilder(Math.Min(text.Length, PasteMax));
        // The cap counts UTF-16 units. For example, "a\r\nb" comes out as "a\nb", three units.
        for (int i = 0; i < text.Length && sb.Length < PasteMax; i++)
        {
            char c = text[i];
            // A CRLF pair becomes one '\n', and a lone CR becomes '\n'. Tab and LF survive the
            // control filter.
            if (c == '\r') { if (i + 1 < text.Length && text[i + 1] == '\n') i++; c = '\n'; }
            else if (char.IsControl(c) && c != '\n' && c != '\t') continue;
            if (char.IsHighSurrogate(c))
            {
                // A high surrogate with no partner, or a pair that would pass PasteMax, ends the
                // paste here rather than skipping ahead.
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]) || sb.Length + 2 > PasteMax) break;
                sb.Append(c).Append(text[++i]);
            }
            else if (!char.IsLowSurrogate(c)) sb.Append(c);
            // A lone low surrogate is dropped: it has no standalone meaning.
        }
        return sb.ToString();
    }

    /// <summary>Typed text that is not a key the shell already sent as a scan code: the
    /// child synthesizes the key from the character.</summary>
    public void SendText(char c) => Send(InText, 0, c);

    public void SendFocus(bool focused) => Send(InFocus, (byte)(focused ? 1 : 0), 0);

    /// <summary>A resize of the engine's DRAW surface, with a scale percentage where
    /// 0 leaves the child's own choice.</summary>
    public void SendResize(int width, int height, int scalePercent = 0) =>
        Send(InResize, 0, (ushort)Math.Clamp(scalePercent, 0, 65535),
            (short)Math.Clamp(width, 0, 32767), (short)Math.Clamp(height, 0, 32767));

    /// <summary>Opaque door-protocol bytes into the child's E/R channel.</summary>
    public void SendData(ReadOnlySpan<byte> payload)
    {
        int length = payload.Length;
        // The length rides in the 16-bit a field, so empty or larger payloads are not sent.
        if (length <= 0 || length > 65535) return;
        Send(InData, 0, (ushort)payload.Length, payload: payload);
    }
    /// <summary>A relative mouse motion.</summary>
    public void SendMouseMove(int dx, int dy) =>
        Send(InMouseMove, 0, 0, (short)Math.Clamp(dx, short.MinValue, short.MaxValue),
            (short)Math.Clamp(dy, short.MinValue, short.MaxValue));

    /// <summary>A press of buttons 1 to 3 IS a gesture, for the same reason a key is.</summary>
    public void SendMouseButton(int button, bool pressed)
    {
        // Other buttons are forwarded but never count as a gesture.
        if (pressed && button >= 1 && button <= 3) Interlocked.Exchange(ref _gestureAt, Environment.TickCount64);
        Send(InMouseButton, (byte)(pressed ? 1 : 0), (ushort)button);
    }

    /// <summary>Absolute position for the MOUSE LIBRARY (InMousePos): only the door's own
    /// mouse API consumes it.</summary>
    public void SendMousePos(int x, int y, bool over, int buttons) =>
        Send(InMousePos, (byte)(over ? 1 : 0), (ushort)buttons,
            (short)Math.Clamp(x, short.MinValue, short.MaxValue),
            (short)Math.Clamp(y, short.MinValue, short.MaxValue));

    /// <summary>The pads' input: a button id with its pressed state, or an axis index
    /// with its value clamped to 16 bits.</summary>
    public void SendPadButton(int pad, int button, bool pressed) =>
        Send(InPadButton, (byte)(pressed ? 1 : 0), (ushort)button, (short)pad);

    /// <summary>
    /// The axis goes in a, the value in b and the pad in c.
    /// </summary>
    public void SendPadAxis(int pad, int axis, int value) =>
        Send(InPadAxis, 0, (ushort)axis, (short)Math.Clamp(value, short.MinValue, short.MaxValue), (short)pad);

    /// <summary>A physical pad connected or was removed.</summary>
    public void SendPadDevice(int pad, bool connected) => Send(InPadDevice, (byte)(connected ? 1 : 0), (ushort)pad);

    /// <summary>Stops the child and releases its frame. Safe during shutdown.</summary>
    public void Dispose()
    {
        _stopping = true;
        // The stream leaves the mixer before it is cleared.
        if (_audio != null) { if (_audioAttached) MixAudio(_audio, false); _audio.Clear(); _audio = null; }
        // Closing stdin under the input lock waits out any write in progress.
        lock (_inputLock) try { _input.Dispose(); } catch { }
        // The child gets two seconds to leave on its own, then the whole process tree is killed.
        try { if (!_process.WaitForExit(2000)) _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        // Threads are joined before the view and mapping are disposed, since the frame reader
        // reads through _base.
        _reader.Join(500);
        _records.Join(500);
        _flow?.Join(500);
        _process.Dispose();
        _view.Dispose();
        _mapping.Dispose();
        try { File.Delete(_framePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
