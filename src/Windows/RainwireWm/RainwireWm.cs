/*
 * Drags one file out of the program as a copy through OLE drag and drop, and hosts a
 * window-manager session. OsFileDrag.Run builds a DataObject and a DropSource that share the
 * owner's _dropped flag. DropSource sets that flag when the button is released over an accepting
 * target, and only after that does DataObject hand out the file contents. Finished fires once:
 * either when DoDragDrop returns, or, when the target extracts asynchronously, when it calls
 * EndOperation. RainwireDesk feeds native messages into a WmSession from a timer and keeps the
 * font its layer draws with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TERMinator.Windows.Controls;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.RainwireWm;

// OS drag and drop of a single file out of the program as a copy. The file is offered as shell
// virtual file contents (FileGroupDescriptorW / FileContents), and the data object supports
// asynchronous extraction by the drop target.
internal sealed class OsFileDrag
{
    /// <summary>
    /// Registered format ids are cast to short to match FORMATETC.cfFormat, and every comparison
    /// below uses the same cast, so ids above 0x7FFF still match.
    /// </summary>
    private static readonly short CfDescriptor = (short)RegisterClipboardFormat("FileGroupDescriptorW");
    private static readonly short CfContents = (short)RegisterClipboardFormat("FileContents");
    private static readonly short CfPreferredEffect = (short)RegisterClipboardFormat("Preferred DropEffect");

    private const int S_OK = 0, S_FALSE = 1;
    private const int E_NOTIMPL = -2147467263, E_FAIL = -2147467259, E_ABORT = -2147467260;
    private const int DV_E_FORMATETC = -2147221404, DV_E_TYMED = -2147221399, DV_E_LINDEX = -2147221400;
    private const int OLE_E_ADVISENOTSUPPORTED = -2147221501;
    private const int DATA_S_SAMEFORMATETC = 0x00040130;
    private const int DRAGDROP_S_DROP = 0x00040100, DRAGDROP_S_CANCEL = 0x00040101, DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102;
    private const int MK_LBUTTON = 0x0001;
    private const int DROPEFFECT_NONE = 0, DROPEFFECT_COPY = 1;
    private const int STGM_READ = 0, STGM_SHARE_DENY_WRITE = 0x20;

    /// <summary>
    /// Set only by DropSource when the button is released over a target that reported a non-none
    /// effect. DataObject reads it to gate the contents and passes it to Describe.
    /// </summary>
    private bool _dropped;
    /// <summary>
    /// Stays 0 until the first caller of FinishOnce claims it.
    /// </summary>
    private int _finishedOnce;

    // Runs Finished at most once, whichever thread gets here first.
    private void FinishOnce()
    {
        if (Interlocked.Exchange(ref _finishedOnce, 1) == 0) Finished?.Invoke();
    }

    // Reports the file about to be handed over: name and size, or the empty name when the drag
    // should refuse. Receives whether the drop already happened.
    public required Func<bool, (string Name, long Size)> Describe { get; init; }

    // The drop landed: the path of the file on the local disk; null aborts.
    public required Func<string> Contents { get; init; }

    // The drop happened; called once.
    public required Action Dropped { get; init; }

    // The whole drag is over.
    public Action Finished { get; init; }

    // Runs the copy drag; true when a drop was delivered.
    public bool Run()
    {
        var data = new DataObject(this);
        var source = new DropSource(this);
        int effect;
        int result;
        try
        {
            // Runs the modal drag loop on this thread, calling DropSource and DataObject until
            // release or cancel.
            result = DoDragDrop(data, source, DROPEFFECT_COPY, out effect);
        }
        catch (Exception)
        {
            // A throwing drag reports no delivery and does not run Finished.
            return false;
        }

        // A drop needs both the DRAGDROP_S_DROP return and _dropped, which is set on the same
        // release path in QueryContinueDrag.
        var delivered = result == DRAGDROP_S_DROP && _dropped;
        // If the target started an asynchronous extraction, Finished is left to EndOperation.
        if (!data.InAsyncOperation) FinishOnce();
        return delivered;
    }

    // Moveable, zero-initialised global memory holding the bytes.
    private static STGMEDIUM Global(byte[] bytes)
    {
        // At least one byte is allocated, so an empty array still yields a valid handle.
        var handle = GlobalAlloc(0x42, (nuint)Math.Max(1, bytes.Length));
        if (handle == 0) throw new OutOfMemoryException();
        var ptr = GlobalLock(handle);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        GlobalUnlock(handle);
        return new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = handle };
    }

    // FILEGROUPDESCRIPTORW with a single FILEDESCRIPTORW entry.
    private static byte[] Descriptor(string name, long size)
    {
        // 4-byte item count plus one 592-byte FILEDESCRIPTORW. The array starts zeroed, so the
        // unset CLSID, size, point and other time fields stay zero.
        var bytes = new byte[596];
        BitConverter.GetBytes(1).CopyTo(bytes, 0);
        var offset = 4;
        // FD_UNICODE | FD_PROGRESSUI | FD_WRITESTIME | FD_ATTRIBUTES, plus FD_FILESIZE when known.
        var flags = 0x80004024u;
        if (size >= 0) flags |= 0x40u;
        BitConverter.GetBytes(flags).CopyTo(bytes, offset);
        // FILE_ATTRIBUTE_NORMAL
        BitConverter.GetBytes(128).CopyTo(bytes, offset + 36);
        // Offset 56 is ftLastWriteTime, the field FD_WRITESTIME declares valid.
        BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(bytes, offset + 56);
        if (size >= 0)
        {
            // Offsets 64 and 68 are nFileSizeHigh and nFileSizeLow. For example, size
            // 5,000,000,000 gives high 1 and low 705,032,704.
            BitConverter.GetBytes((uint)(size >> 32)).CopyTo(bytes, offset + 64);
            BitConverter.GetBytes((uint)(size & 0xFFFFFFFFL)).CopyTo(bytes, offset + 68);
        }
        // cFileName holds 260 WCHARs. Cutting the name to 259 characters keeps at least the final
        // zeroed pair as terminator: 259 characters fill bytes 76–593 of 596.
        System.Text.Encoding.Unicode.GetBytes(name.Length > 259 ? name.Substring(0, 259) : name).CopyTo(bytes, offset + 72);
        return bytes;
    }

    [DllImport("ole32.dll")]
    private static extern int DoDragDrop(IDataObjectRaw data, IDropSource source, int okEffects, out int effect);

    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    [DllImport("shell32.dll")]
    private static extern int SHCreateStdEnumFmtEtc(uint count, [In] FORMATETC[] formats, out IEnumFORMATETC enumerator);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateStreamOnFileEx(string file, int mode, int attributes, [MarshalAs(UnmanagedType.Bool)] bool create, nint template, out nint stream);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClipboardFormat(string format);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(int flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint mem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint mem);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint mem);

    // Raw COM interfaces, returning HRESULTs directly.
    [ComImport, Guid("0000010E-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDataObjectRaw
    {
        [PreserveSig] int GetData(ref FORMATETC format, out STGMEDIUM medium);
        [PreserveSig] int GetDataHere(ref FORMATETC format, ref STGMEDIUM medium);
        [PreserveSig] int QueryGetData(ref FORMATETC format);
        [PreserveSig] int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut);
        [PreserveSig] int SetData(ref FORMATETC format, ref STGMEDIUM medium, [MarshalAs(UnmanagedType.Bool)] bool release);
        [PreserveSig] int EnumFormatEtc(DATADIR direction, out IEnumFORMATETC enumerator);
        [PreserveSig] int DAdvise(ref FORMATETC format, ADVF advf, IAdviseSink sink, out int connection);
        [PreserveSig] int DUnadvise(int connection);
        [PreserveSig] int EnumDAdvise(out IEnumSTATDATA enumerator);
    }

    [ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDropSource
    {
        [PreserveSig] int QueryContinueDrag(int escapePressed, int keyState);
        [PreserveSig] int GiveFeedback(int effect);
    }

    /// <summary>
    /// Lets a drop target ask to extract the data on its own schedule after DoDragDrop returns,
    /// bracketing the work with StartOperation and EndOperation.
    /// </summary>
    [ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDataObjectAsyncCapability
    {
        [PreserveSig] int SetAsyncMode(int doOpAsync);
        [PreserveSig] int GetAsyncMode(out int isOpAsync);
        [PreserveSig] int StartOperation(nint bindCtx);
        [PreserveSig] int InOperation(out int inAsyncOp);
        [PreserveSig] int EndOperation(int result, nint bindCtx, int effects);
    }

    // Offers the descriptor, the contents and the preferred effect; other formats the target
    // sets are stored and handed back.
    private sealed class DataObject : IDataObjectRaw, IDataObjectAsyncCapability
    {
        private readonly OsFileDrag _owner;
        private readonly Dictionary<short, byte[]> _stored;
        private bool _async;
        private bool _inOperation;
        private bool _finished;

        public DataObject(OsFileDrag owner)
        {
            _owner = owner;
            _stored = new Dictionary<short, byte[]>();
            // Starts true, so a target asking GetAsyncMode is told asynchronous extraction is
            // allowed.
            _async = true;
        }

        public bool InAsyncOperation => _inOperation;

        private bool Ours(short cf) => cf == CfDescriptor || cf == CfContents || cf == CfPreferredEffect;

        public int GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = default;
            try
            {
                // Only the content aspect is served, for every format.
                if ((format.dwAspect & DVASPECT.DVASPECT_CONTENT) == 0) return DV_E_FORMATETC;
                if (format.cfFormat == CfDescriptor)
                {
                    if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0) return DV_E_TYMED;
                    // The name and size are asked for on each request. An empty name makes the
                    // target's descriptor request fail and so refuses the file.
                    var info = _owner.Describe(_owner._dropped);
                    if (info.Name.Length == 0) return E_FAIL;
                    medium = Global(Descriptor(info.Name, info.Size));
                    return S_OK;
                }
                if (format.cfFormat == CfContents)
                {
                    // There is a single file, so only index 0 or the "all" index −1 is accepted.
                    if (format.lindex != -1 && format.lindex != 0) return DV_E_LINDEX;
                    if ((format.tymed & (TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM)) == 0) return DV_E_TYMED;
                    // Before the release, contents are refused even though QueryGetData reports
                    // them as available, so a target cannot pull the file while merely hovering.
                    if (!_owner._dropped) return E_FAIL;
                    var path = _owner.Contents();
                    if (path is null) return E_ABORT;
                    // A read-only stream on the file is preferred, with writers denied while it is
                    // open. If the target does not accept streams, or the stream cannot be opened,
                    // it falls back to memory.
                    if ((format.tymed & TYMED.TYMED_ISTREAM) != 0 &&
                        SHCreateStreamOnFileEx(path, STGM_READ | STGM_SHARE_DENY_WRITE, 0, false, 0, out var stream) == S_OK)
                    {
                        medium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = stream };
                        return S_OK;
                    }
                    // The in-memory fallback reads the whole file, so it is limited to files under
                    // 512 MiB. Larger files without a stream fail.
                    if ((format.tymed & TYMED.TYMED_HGLOBAL) != 0 && new FileInfo(path).Length < 512L * 1024 * 1024)
                    {
                        medium = Global(File.ReadAllBytes(path));
                        return S_OK;
                    }
                    return E_FAIL;
                }
                if (format.cfFormat == CfPreferredEffect)
                {
                    if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0) return DV_E_TYMED;
                    medium = Global(BitConverter.GetBytes(DROPEFFECT_COPY));
                    return S_OK;
                }
                // Formats the target stored with SetData are returned as a fresh global copy on
                // each request, only in HGLOBAL form.
                if (_stored.TryGetValue(format.cfFormat, out var bytes) && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
                {
                    medium = Global(bytes);
                    return S_OK;
                }
                return DV_E_FORMATETC;
            }
            catch (Exception)
            {
                // Any exception, including from the callbacks or file reads, becomes E_FAIL with
                // an empty medium.
                medium = default;
                return E_FAIL;
            }
        }

        public int GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => E_NOTIMPL;

        /// <summary>
        /// Answers availability without calling Describe or Contents. Contents accepts stream or
        /// memory, while every other known or stored format accepts memory only.
        /// </summary>
        public int QueryGetData(ref FORMATETC format)
        {
            if ((format.dwAspect & DVASPECT.DVASPECT_CONTENT) == 0) return DV_E_FORMATETC;
            if (format.cfFormat == CfContents)
                return (format.tymed & (TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM)) == 0 ? DV_E_TYMED : S_OK;
            if (Ours(format.cfFormat) || _stored.ContainsKey(format.cfFormat))
                return (format.tymed & TYMED.TYMED_HGLOBAL) == 0 ? DV_E_TYMED : S_OK;
            return DV_E_FORMATETC;
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            // The format is reported as already canonical, with the target-device pointer cleared.
            formatOut = formatIn;
            formatOut.ptd = 0;
            return DATA_S_SAMEFORMATETC;
        }

        public int SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release)
        {
            // Only non-empty global memory for formats other than the three offered ones is
            // stored.
            if (medium.tymed != TYMED.TYMED_HGLOBAL || medium.unionmember == 0 || Ours(format.cfFormat)) return E_NOTIMPL;
            try
            {
                // The whole allocation is copied, as reported by GlobalSize. Setting a format
                // again replaces its earlier bytes.
                var size = (int)GlobalSize(medium.unionmember);
                var ptr = GlobalLock(medium.unionmember);
                if (ptr == 0) return E_FAIL;
                var bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, size);
                GlobalUnlock(medium.unionmember);
                _stored[format.cfFormat] = bytes;
            }
            catch
            {
                return E_FAIL;
            }
            // The medium is released only after a successful copy and only when the caller passed
            // ownership.
            if (release) ReleaseStgMedium(ref medium);
            return S_OK;
        }

        public int EnumFormatEtc(DATADIR direction, out IEnumFORMATETC enumerator)
        {
            enumerator = null;
            // Only the get direction is enumerable. It lists the three offered formats, not those
            // stored by SetData.
            if (direction != DATADIR.DATADIR_GET) return E_NOTIMPL;
            var formats = new[]
            {
                new FORMATETC { cfFormat = CfDescriptor, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
                new FORMATETC { cfFormat = CfContents, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM },
                new FORMATETC { cfFormat = CfPreferredEffect, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
            };
            var result = SHCreateStdEnumFmtEtc((uint)formats.Length, formats, out var en);
            enumerator = result == S_OK ? en : null;
            return result;
        }

        public int DAdvise(ref FORMATETC format, ADVF advf, IAdviseSink sink, out int connection)
        {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public int DUnadvise(int connection) => OLE_E_ADVISENOTSUPPORTED;

        public int EnumDAdvise(out IEnumSTATDATA enumerator)
        {
            enumerator = null;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public int SetAsyncMode(int doOpAsync) { _async = doOpAsync != 0; return S_OK; }

        public int GetAsyncMode(out int isOpAsync) { isOpAsync = _async ? 1 : 0; return S_OK; }

        /// <summary>
        /// Marks an asynchronous extraction as running, which stops Run from firing Finished when
        /// the drag loop returns.
        /// </summary>
        public int StartOperation(nint bindCtx) { _inOperation = true; return S_OK; }

        public int InOperation(out int inAsyncOp) { inAsyncOp = _inOperation ? 1 : 0; return S_OK; }

        /// <summary>
        /// Ends the extraction and triggers Finished. _finished stops repeat calls here, and
        /// FinishOnce guards against the call racing with Run.
        /// </summary>
        public int EndOperation(int result, nint bindCtx, int effects)
        {
            _inOperation = false;
            if (!_finished)
            {
                _finished = true;
                _owner.FinishOnce();
            }
            return S_OK;
        }
    }

    // Releasing the button over a target that accepted the copy counts as the drop; otherwise
    // the drag is cancelled.
    private sealed class DropSource : IDropSource
    {
        private readonly OsFileDrag _owner;
        private int _lastEffect;

        public DropSource(OsFileDrag owner) { _owner = owner; }

        /// <summary>
        /// Called repeatedly by the drag loop. Escape cancels, and a held left button keeps
        /// dragging.
        /// </summary>
        public int QueryContinueDrag(int escapePressed, int keyState)
        {
            if (escapePressed != 0) return DRAGDROP_S_CANCEL;
            if ((keyState & MK_LBUTTON) != 0) return S_OK;
            // On release, the last effect from GiveFeedback decides the outcome: none means the
            // target refused, so the drag is cancelled.
            if (_lastEffect == DROPEFFECT_NONE) return DRAGDROP_S_CANCEL;
            // Dropped runs once, even if release is reported more than once.
            if (!_owner._dropped)
            {
                _owner._dropped = true;
                _owner.Dropped();
            }
            return DRAGDROP_S_DROP;
        }

        public int GiveFeedback(int effect)
        {
            // Records the target's current effect for QueryContinueDrag and leaves cursor drawing
            // to the system.
            _lastEffect = effect;
            return DRAGDROP_S_USEDEFAULTCURSORS;
        }
    }
}

// Hosts the window-manager session: adds its layer to the host panel, polls native messages
// on a timer and forwards them to the session, and loads the board font when it starts.
public sealed class RainwireDesk
{
    private readonly WmSession _session;
    private readonly RainwireDeskLayer _layer;
    private readonly DispatcherTimer _poll;
    private WmFont _font;
    /// <summary>
    /// Receive buffer for native messages. It starts at 16 KiB and only ever grows.
    /// </summary>
    private byte[] _buffer = new byte[16 * 1024];

    public RainwireDesk(Panel host, Func<FrameworkElement> mainScreen, Action focusMain)
    {
        _session = new WmSession(WmNative.Send);
        // The font getter reads the field on each call, so the layer sees a font reloaded after a
        // session start or cleared by Reset.
        _layer = new RainwireDeskLayer(_session, mainScreen, focusMain, () => _font)
        {
            PictureRect = screen => screen is TerminalCanvas canvas ? canvas.GetBbsScreenRect() : null,
        };
        host.Children.Add(_layer);
        // The font is reloaded each time the session starts.
        _session.Started += () => _font = LoadFont();
        Available = WmNative.Enable(true);
        // Input priority with a 15 ms interval. The timer is started only when enabling the native
        // side succeeded, so nothing is polled otherwise.
        _poll = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
        _poll.Tick += delegate { Poll(); };
        if (Available) _poll.Start();
    }

    public WmSession Session => _session;

    public RainwireDeskLayer Layer => _layer;

    public bool Available { get; }

    public bool Active => _session.Active;

    public void ApplyLook(bool graphical) => _layer.ApplyLook(graphical);

    public void RefocusAfterDialog() => _layer.RefocusAfterDialog();

    // Forwards pending messages at once.
    public void PollNow()
    {
        if (Available) Poll();
    }

    private void Poll()
    {
        // Drains up to 4096 messages per tick so a flood cannot hold the dispatcher indefinitely.
        for (var burst = 0; burst < 4096; burst++)
        {
            var got = WmNative.Poll(_buffer);
            if (got == -1)
            {
                // −1 means the message did not fit. The buffer doubles, for example from 16 KiB to
                // 32 KiB, and the same poll is retried.
                _buffer = new byte[_buffer.Length * 2];
                continue;
            }
            // Zero or any other negative value means nothing is pending.
            if (got <= 0) return;
            // A message that throws in the session is dropped, and polling continues with the next
            // one.
            try { _session.Handle(_buffer.AsSpan(0, got)); }
            catch (Exception)
            {
            }
        }
    }

    public void ApplySmoothing(bool smooth) => _layer.ApplySmoothing(smooth);
    public void Reset()
    {
        // Clearing the font means a stale one is not drawn before the next start loads it again.
        _session.Reset();
        _font = null;
    }

    private static WmFont LoadFont()
    {
        try
        {
            // Room for a 2-byte header and 256 glyphs of up to 32 bytes each, 8194 bytes in total.
            var scratch = new byte[2 + 256 * 32];
            var count = NativeBridge.syncterm_get_font_bitmap(scratch, scratch.Length);
            var height = count > 2 ? scratch[1] : 0;
            // Byte 1 is the glyph height, and 256 glyphs of that height must have arrived. For
            // example, height 16 needs at least 4098 bytes returned, and the glyph data is
            // everything after the header.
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
