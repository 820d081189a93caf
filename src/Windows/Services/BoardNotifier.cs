/*
 * Shows Windows tray balloon notifications for a WPF window through Shell_NotifyIconW. Post
 * throttles and coalesces requests with a dispatcher timer, then Show registers the tray entry on
 * demand through EnsureIcon, which also hooks the window's message loop so Hook can react to
 * clicks and taskbar recreation. The flag _iconAdded records whether the shell holds the entry; it
 * is cleared on removal, on a failed modify and on a TaskbarCreated broadcast, so the next Show
 * adds the entry again. Until the window has a handle, Show returns false and nothing appears.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TERMinator.Windows.Services
{
    /// <summary>
    /// Tray balloon presenter. Posts are skipped while suppressed. There is exactly one tray
    /// icon entry at a time. Balloons are shown at least 5 s apart, and later posts coalesce
    /// (latest wins). A balloon click or window reactivation removes the tray entry.
    /// Callers never await Post.
    /// </summary>
    public sealed class BoardNotifier : IDisposable
    {
        private const long MinGapMs = 5000;
        private const uint IconId = 1;
        /// <summary>
        /// Lies in the WM_APP range, so it cannot collide with system messages; Hook matches on it.
        /// </summary>
        private const int CallbackMessage = 0x8000 + 114;
        private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
        private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x00000010, NIF_SHOWTIP = 0x80;
        private const uint NIIF_USER = 0x4,NIIF_LARGE_ICON = 0x20;
        private const uint NOTIFYICON_VERSION_4 = 4;
        private const int NIN_SELECT = 1024, NIN_KEYSELECT = 1025, NIN_BALLOONUSERCLICK = 1029;

        private readonly Window _window;
        private readonly Func<bool> _suppress;
        private readonly Action _bringToFront;          // shell activation
        private readonly System.Windows.Threading.DispatcherTimer _gapTimer;
        private HwndSource? _source;
        private nint _smallIcon, _largeIcon;            // large is zero when only one size exists
        private bool _iconAdded;
        private (string Title, string Body)? _waiting;  // latest body while throttled
        /// <summary>
        /// Starts one gap in the past so the first Post always passes the gap check, because
        /// TickCount64 minus -5000 is at least 5000.
        /// </summary>
        private long _lastShown = -MinGapMs;

        public BoardNotifier(Window window, Func<bool> suppress, Action bringToFront)
        {
            _window = window;
            _suppress = suppress;
            _bringToFront = bringToFront;
            _gapTimer = new(System.Windows.Threading.DispatcherPriority.Normal, window.Dispatcher);
            _gapTimer.Tick += (_, _) =>
            {
                // Stopped before the re-post so IsEnabled is false and Post can show the waiting
                // balloon instead of re-queuing it.
                _gapTimer.Stop();
                if (_waiting is { } w) { _waiting = null; Post(w.Title, w.Body); }
            };
            window.Activated += (_, _) => RemoveIcon();
            window.Closed += (_, _) => Dispose();
        }

        public void Post(string title, string body)
        {
            if (_suppress()) return;
            // Example: shown at tick 1000, posted at 3000, elapsed 2000, so the post waits and the
            // timer is set to 3000 ms.
            long elapsed = Environment.TickCount64 - _lastShown;
            // While the timer runs, a new post only replaces _waiting, so only the newest title
            // and body survive the gap.
            if (elapsed < MinGapMs || _gapTimer.IsEnabled)
            {
                _waiting = (title, body);
                if (!_gapTimer.IsEnabled)
                {
                    // Math.Max keeps the interval positive if elapsed already equals or exceeds
                    // the gap.
                    _gapTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, MinGapMs - elapsed));
                    _gapTimer.Start();
                }
                return;
            }
            // A failed Show leaves _lastShown unchanged, so the next post is not throttled.
            if (Show(title, body))
                _lastShown = Environment.TickCount64;
        }

        /// <summary>
        /// Drops a pending balloon but keeps _lastShown, so the gap still applies to the next post.
        /// </summary>
        public void Reset()
        {
            _gapTimer.Stop();
            _waiting = null;
        }

        public void Dispose()
        {
            Reset();
            // Runs before the hook and source are released because RemoveIcon builds its data from
            // _source.
            RemoveIcon();
            _source?.RemoveHook(Hook);
            _source = null;
            // A single shared icon handle was kept only in _smallIcon, so each handle is destroyed
            // once.
            if (_smallIcon != 0) DestroyIcon(_smallIcon);
            if (_largeIcon != 0) DestroyIcon(_largeIcon);
            _smallIcon = _largeIcon = 0;
        }

        private bool Show(string title, string body)
        {
            if (!EnsureIcon()) return false;
            var data = NewData();
            // Only the balloon fields are sent; the icon, tip and callback set by EnsureIcon stay
            // unchanged.
            data.uFlags = NIF_INFO;
            // The limits leave room for the terminator in the 64- and 256-character buffers.
            data.szInfoTitle = Fit(title, 63);
            // A single space keeps the text non-empty so the modify asks for a balloon rather than
            // clearing one.
            data.szInfo = Fit(body.Length == 0 ? " " : body, 255);
            // With NIIF_USER the shell uses hBalloonIcon; the large flag is added only when a
            // separate large icon exists.
            data.dwInfoFlags = NIIF_USER | (_largeIcon != 0 ? NIIF_LARGE_ICON : 0);
            data.hBalloonIcon = _largeIcon != 0 ? _largeIcon : _smallIcon;
            if (Shell_NotifyIconW(NIM_MODIFY, ref data)) return true;
            // Explorer restarted behind our back — resync and try once.
            _iconAdded = false;
            return EnsureIcon() && Shell_NotifyIconW(NIM_MODIFY, ref data);
        }

        private bool EnsureIcon()
        {
            if (_iconAdded) return true;
            if (_source == null)
            {
                nint handle = new WindowInteropHelper(_window).Handle;
                // Before the window is shown its handle is zero, so no entry can be registered
                // yet.
                if (handle == 0 || HwndSource.FromHwnd(handle) is not { } source) return false;
                _source = source;
                _source.AddHook(Hook);
            }
            if (_smallIcon == 0) LoadIcons();
            var data = NewData();
            data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP;
            data.uCallbackMessage = CallbackMessage;
            data.hIcon = _smallIcon;
            data.szTip = "TERMinator";
            if (!Shell_NotifyIconW(NIM_ADD, ref data))        // identity already registered by some earlier owner
            {
                // Deletes the stale entry with the same window and ID, then adds it once more.
                Shell_NotifyIconW(NIM_DELETE, ref data);
                if (!Shell_NotifyIconW(NIM_ADD, ref data)) return false;
            }
            data.uTimeoutOrVersion = NOTIFYICON_VERSION_4;
            // Version 4 puts the event code in the low word of lParam, which Hook relies on; a
            // failure here is ignored.
            Shell_NotifyIconW(NIM_SETVERSION, ref data);
            _iconAdded = true;
            return true;
        }

        private void RemoveIcon()
        {
            if (!_iconAdded) return;
            var data = NewData();
            Shell_NotifyIconW(NIM_DELETE, ref data);         // absent entry is fine
            _iconAdded = false;
        }

        /// <summary>
        /// Dereferences _source, so callers must run only after EnsureIcon has set it.
        /// </summary>
        private NOTIFYICONDATAW NewData() => new()
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _source!.Handle,
            uID = IconId,
            szTip = string.Empty,
            szInfo = string.Empty,
            szInfoTitle = string.Empty,
        };

        private void LoadIcons()
        {
            if (Environment.ProcessPath is not { } path) return;
            var large = new nint[1];
            var small = new nint[1];
            // Takes the first icon of the running executable; if none is found _smallIcon stays
            // zero and the next EnsureIcon tries again.
            if (ExtractIconExW(path, 0, large, small, 1) > 0)
            {
                _largeIcon = large[0];
                _smallIcon = small[0] != 0 ? small[0] : large[0];
                if (_smallIcon == _largeIcon) _largeIcon = 0;   // one icon only: no duplicate-looking chrome
            }
        }

        private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == CallbackMessage)
            {
                // Example: a balloon click arrives as lParam with low word 1029, matching
                // NIN_BALLOONUSERCLICK.
                int evt = (int)(lParam.ToInt64() & 0xFFFF);
                if (evt is NIN_SELECT or NIN_KEYSELECT or NIN_BALLOONUSERCLICK)
                {
                    RemoveIcon();
                    _bringToFront();
                }
                handled = true;                              // NOTIFYICON_VERSION_4 protocol
            }
            else if (_taskbarCreated != 0 && msg == (int)_taskbarCreated)
            {
                // The shell lost all entries, so the next Show adds the icon again instead of
                // modifying a missing one.
                _iconAdded = false;
            }
            return 0;
        }

        private static string Fit(string s, int max) =>
            s.Length <= max ? s : s[..(char.IsHighSurrogate(s[max - 1]) ? max - 1 : max)];

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconExW(string file, int index, nint[] large, nint[] small, uint icons);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessageW(string name);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint icon);
        /// <summary>
        /// Runs before the constructor body; zero means registration failed, which Hook checks so
        /// it never matches message 0.
        /// </summary>
        private readonly uint _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");

        /// <summary>
        /// Field order and buffer sizes must follow the shell's layout, since cbSize and the
        /// marshalled offsets come from this declaration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATAW
        {
            public uint cbSize;
            public nint hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public nint hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uTimeoutOrVersion;               // union with uVersion
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public nint hBalloonIcon;
        }
    }
}
