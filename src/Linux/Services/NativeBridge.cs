/*
 * Declares the managed entry points into the native terminal library and a few pure helpers that
 * decode what it returns. Every extern is Cdecl and binds to the one library name, and every
 * string argument goes over as a null-terminated UTF-8 copy. Results come back as int codes,
 * through out parameters, or written into byte[], int[], short[] or long[] arrays that the caller
 * allocates and passes, often with their length. No extern takes a session handle, so whatever
 * state these calls act on is kept by the native library; this class has only constants and
 * stateless helpers.
 */
using System;
using System.Runtime.InteropServices;

namespace TERMinator.Linux.Services
{
    /// <summary>
    /// P/Invoke declarations for the native C library (libsyncterm-native).
    /// </summary>
    public static class NativeBridge
    {
        /// <summary>
        /// The name has no path or extension, so the .NET loader resolves it with its platform
        /// probing rules, for example trying a .so suffix on Linux. Binding is lazy: a missing
        /// library raises DllNotFoundException at the first extern call, not when the class is
        /// loaded.
        /// </summary>
        const string DllName = "libsyncterm-native";

        // Connection types
        public const int CONN_TYPE_TELNET = 3;
        /// <summary>
        /// These protocol numbers have gaps and are const, so each value is compiled into any
        /// assembly that uses it. Changing one here has no effect on callers until they are
        /// rebuilt.
        /// </summary>
        public const int CONN_TYPE_RAW = 4;
        public const int CONN_TYPE_SSH = 5;
        public const int CONN_TYPE_TELNETS = 12;
        public const int CONN_TYPE_WEBSOCKET = 14;
        public const int CONN_TYPE_WEBSOCKETS = 15;

        // Transfer states
        public const int TRANSFER_IDLE = 0;
        /// <summary>
        /// Transfer states are plain ints from 0 to 5 with no enum type, so nothing on the managed
        /// side stops a comparison against a value outside this set.
        /// </summary>
        public const int TRANSFER_RECEIVING = 1;
        public const int TRANSFER_SENDING = 2;
        public const int TRANSFER_COMPLETE = 3;
        public const int TRANSFER_ERROR = 4;
        public const int TRANSFER_CANCELLED = 5;
        /// <summary>
        /// Screen modes run contiguously from 0 to 11. syncterm_set_screen_mode takes a bare int,
        /// so nothing on the managed side keeps its argument within this range.
        /// </summary>
        public const int SCREEN_MODE_80X25 = 0;
        public const int SCREEN_MODE_80X30 = 1;
        public const int SCREEN_MODE_80X40 = 2;
        public const int SCREEN_MODE_80X50 = 3;
        public const int SCREEN_MODE_132X25 = 4;
        public const int SCREEN_MODE_132X30 = 5;
        public const int SCREEN_MODE_132X40 = 6;
        public const int SCREEN_MODE_132X50 = 7;
        public const int SCREEN_MODE_132X60 = 8;
        public const int SCREEN_MODE_C64_40X25 = 9;
        public const int SCREEN_MODE_C128_40X25 = 10;
        public const int SCREEN_MODE_C128_80X25 = 11;
        // ---- Initialization ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_files_dir([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        /// <summary>
        /// No arguments and an int result. It pairs with syncterm_destroy below, and neither takes
        /// a handle.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_init();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_destroy();

        // ---- Connection ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_connect(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string host,
            int port,
            int protocol,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string username,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_disconnect();

        /// <summary>
        /// This returns int rather than bool. By default a bool return would be marshaled as a
        /// 4-byte Win32 BOOL, so an int keeps the raw value and leaves the conversion to the
        /// caller.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_is_connected();

        // ---- Send ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_send_data(byte[] data, int len);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_send_key(int keyCode);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_key_modes();

        /// <summary>
        /// Both arguments cross as plain 32-bit ints. Any meaning of the pressed value is
        /// interpreted natively, not here.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_key_event(int evdev, int pressed);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_key_release_all();

        /// <summary>
        /// The string becomes a null-terminated UTF-8 buffer for the duration of the call, so a
        /// non-ASCII character grows. For example, "é" is sent as two bytes and a CJK character as
        /// three.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_send_string(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string str);

        // ---- Data Processing ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_process_data();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_data_waiting();

        // ---- Screen ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_screen_buffer(
            int[] buffer, int bufferLen);

        /// <summary>
        /// One length travels with three arrays, so the native side has no separate size for fg or
        /// bg. Keep all three at least bufferLen long. They are blittable, so they are pinned and
        /// written in place rather than copied back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_screen_buffer_rgb(
            int[] buffer, int[] fg, int[] bg, int bufferLen);

        /// <summary>
        /// No length is passed with palette. The marshaler pins the array and does not bounds-check
        /// it, so the array must be at least as large as whatever the native side writes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_palette(
            int[] palette);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_screen_width();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_screen_height();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_cursor_x();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_cursor_y();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_is_cursor_visible();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_cursor_type();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_cursor_start();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_cursor_end();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_cursor_blinks();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_ciolib_fg();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_is_screen_dirty();

        /// <summary>
        /// All four bounds are written through pointers to the caller's variables in a single call,
        /// so they describe one moment rather than being stitched together from separate getters.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_dirty_region(
            out int minX, out int minY, out int maxX, out int maxY);

        // ---- Terminal Configuration ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_terminal_size(int width, int height);

        /// <summary>
        /// The font name is marshaled as UTF-8. syncterm_set_font_by_id below selects by table
        /// index instead.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_set_font(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string fontName);

        /// <summary>
        /// Switch to a font by its index in the native font table.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_set_font_by_id(int fontId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_clear_screen();

        // ---- Input buffer push ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_push_input(byte[] data, int len);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_hide_status_line(int hide);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_ssh_blank_login(int on);

        /// <summary>
        /// The argument is one of the SCREEN_MODE_ constants above, passed as a bare int.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_screen_mode(int mode);

        // ---- Status, stats and BPS ----

        /// <summary>
        /// Fetch all status fields in one round-trip.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_status_info(byte[] buffer, int bufferLen);

        /// <summary>
        /// C# long is always 64 bits, which matches a 64-bit integer on the native side. No length
        /// is passed, so the array must hold every counter the native code writes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_connection_stats(
            long[] stats
        );

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_emulated_bps(int bps);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_effective_bps();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_font_bitmap(
            byte[] buffer, int bufferLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_current_font_id();

        /// <summary>
        /// Dump the current screen buffer to a file for diagnostic purposes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_debug_dump_screen(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filepath,
            int numRows);

        /// <summary>
        /// Read accumulated SSH-layer diagnostic text.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_ssh_debug_log(
            byte[] buffer, int bufferLen);

        /// <summary>
        /// Clear the SSH-layer diagnostic log buffer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_clear_ssh_debug_log();

        // ---- File transfer ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_transfer_init();

        /// <summary>
        /// The UTF-8 copy of the path is freed when the call returns, so the managed string is not
        /// held. Keeping the path is up to the native side.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_download_dir(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string dir);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_zmodem_receive();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_zmodem_send(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_upload_queue_clear();

        /// <summary>
        /// Paths go into a queue held natively, and nothing on the managed side tracks what was
        /// added. syncterm_upload_queue_count is how the current size is read back before
        /// syncterm_zmodem_send_batch.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_upload_queue_add(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_upload_queue_count();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_zmodem_send_batch();

        /// <summary>
        /// Enable 8K ZMODEM frames. Pass 1 to enable, 0 to disable.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_zmodem_set_8k(int enable);

        /// <summary>
        /// Return the largest ZMODEM body frame the most recent
        /// receiver accepted.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint syncterm_zmodem_largest_rx_block();

        /// <summary>
        /// Start an XMODEM-family receive transfer.
        /// `mode` is a bitwise-OR of <see cref="XferMode"/> constants.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_xmodem_receive(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string savePath,
            int mode);

        /// <summary>
        /// Send a file via an XMODEM-family protocol.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_xmodem_send(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
            int mode);

        /// <summary>
        /// Current and total arrive together from one call, so they are consistent with each other.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_transfer_file_index(
            out int current, out int total);

        /// <summary>
        /// Abort an in-flight transfer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_transfer_cancel();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_transfer_state();

        /// <summary>
        /// The long elements let each progress value exceed int.MaxValue. Again no length is
        /// passed, so the array must be large enough for everything written.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_transfer_progress(
            long[] progress);

        /// <summary>
        /// If the returned int is the number of bytes written, GetNativeString(buffer, n) decodes
        /// the file name. A zero or negative result then yields an empty string.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_transfer_filename(
            byte[] buffer, int bufferLen);

        /// <summary>
        /// Same buffer convention as the file name getter. Pass buffer.Length as bufferLen so the
        /// native side has the array's real capacity.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_transfer_error(
            byte[] buffer, int bufferLen);

        /// <summary>
        /// This reads the transfer log into the caller's array. syncterm_clear_transfer_log below
        /// empties it as a separate call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_transfer_log(
            byte[] buffer, int bufferLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_clear_transfer_log();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_transfer_reset();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_transfer_cleanup();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_is_zmodem_detected();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_zmodem_buffer(
            byte[] buffer, int bufferLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_clear_zmodem_detected();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_push_zmodem_buffer();

        /// <summary>
        /// These single-file upload calls are separate declarations from the syncterm_upload_queue_
        /// group. Nothing here shows they share a queue, so each group is cleared through its own
        /// call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_queue_upload(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_is_upload_queued();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_is_upload_ready();

        /// <summary>
        /// Follows the same byte-buffer convention, so the queued path can be decoded with
        /// GetNativeString when the result is a byte count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_queued_upload(
            byte[] buffer, int bufferLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_clear_upload_queue();

        // ---- Audio / Bell ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_check_bell();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_check_audio_command();

        /// <summary>
        /// The command text is written into the caller's byte array. The int result can be passed
        /// to GetNativeString when it is a byte count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_audio_command(
            byte[] buffer, int bufferLen);
        // ---- Session Logging ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_logging_enabled(int enabled);

        /// <summary>
        /// Get logged bytes accumulated since the last call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_logged_data(
            byte[] buffer, int bufferLen);

        // ---- Scrollback / history ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_scrollback_info(
            int[] info);

        /// <summary>
        /// Two sizes travel here. count is how much is requested and bufferLen is the array's
        /// capacity. Passing buffer.Length for the latter gives the native side the true bound.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_scrollback_buffer(
            int offset, int count, int[] buffer, int bufferLen);

        /// <summary>
        /// As with the live screen, one bufferLen covers buffer, fg and bg, so all three should be
        /// the same size.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_scrollback_buffer_rgb(
            int offset, int count, int[] buffer, int[] fg,
            int[] bg, int bufferLen);

        // ---- Sixel Graphics ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_has_sixel_data();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_is_sixel_dirty();

        /// <summary>
        /// Width and height come back together through out parameters, so they can size the array
        /// for syncterm_get_sixel_buffer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_sixel_dimensions(
            out int width, out int height);

        /// <summary>
        /// If the buffer holds one int per pixel, it needs width × height elements. For example,
        /// 640 × 480 needs 307,200.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_get_sixel_buffer(
            int[] buffer, int bufferLen);

        /// <summary>
        /// Copy sixel pixels into a caller-allocated destination buffer
        /// and return the dirty rect via out params.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_copy_sixel_pixels(
            nint dest, int destW, int destH, int destStride,
            int full,
            out int x, out int y, out int w, out int h,
            out int bw, out int bh);

        /// <summary>
        /// Wait for data arrival or timeout.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_wait_for_data(int timeoutMs);

        // ============================================================
        // APC audio
        // ============================================================

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_apc_cache_dir(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string dir);

        /// <summary>
        /// enabled is an int flag. The cache directory is set by the call above as a temporary
        /// UTF-8 copy.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_set_apc_audio_enabled(
            int enabled);

        /// <summary>
        /// Pull up to <paramref name="frames"/> stereo int16 frames
        /// into <paramref name="buffer"/>.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_apc_audio_pull(
            short[] buffer, int frames);

        // ============================================================
        // Tracker mod player
        // ============================================================

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_mod_load(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

        /// <summary>
        /// Renders up to <paramref name="frames"/> interleaved
        /// stereo int16 PCM frames into <paramref name="buffer"/>.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_mod_get_pcm(
            short[] buffer, int frames);

        /// <summary>
        /// Stop, restart, seek and volume take no module id, so they act on whatever
        /// syncterm_mod_load last loaded.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_mod_stop();

        /// <summary>
        /// volume is a 32-bit float, matching a C float under Cdecl. No range check is made on the
        /// managed side.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_mod_set_volume(float volume);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_mod_is_playing();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_mod_restart();

        /// <summary>
        /// Seek to an absolute position in milliseconds.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_mod_seek(int positionMs);

        // ============================================================
        // Audio bridge
        // ============================================================

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_init();

        /// <summary>
        /// Pairs with audio_bridge_init. The channel calls below pass a plain int channel with no
        /// managed range check.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void audio_bridge_shutdown();

        /// <summary>
        /// frames and numChannels are separate arguments. If samples are interleaved as
        /// syncterm_mod_get_pcm describes, the array holds frames × numChannels shorts, so 512
        /// stereo frames need 1,024 entries.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_play_pcm(
            int channel, short[] samples, int frames, int sampleRate,
            int numChannels);

        /// <summary>
        /// Takes exactly the same arguments as audio_bridge_play_pcm, so the same sizing of samples
        /// applies.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_queue_pcm(
            int channel, short[] samples, int frames, int sampleRate,
            int numChannels);

        /// <summary>
        /// The file path is marshaled as UTF-8, and loop is an int flag.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_play_file(
            int channel, [MarshalAs(UnmanagedType.LPUTF8Str)] string filepath,
            int loop);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void audio_bridge_stop(int channel);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void audio_bridge_stop_all();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void audio_bridge_pause(int channel);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void audio_bridge_resume(int channel);

        /// <summary>
        /// The per-channel volume is a 32-bit float. Nothing here clamps it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void audio_bridge_set_volume(
            int channel, float volume);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void audio_bridge_seek(
            int channel, int positionMs);

        /// <summary>
        /// Returns int rather than bool, for the same marshaling reason as syncterm_is_connected.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_is_playing(int channel);

        // ============================================================
        // PCM snapshot
        // ============================================================

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_get_pcm_snapshot(
            int channel, short[] buffer, int maxFrames);

        // ============================================================
        // Clip load / play
        // ============================================================

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_load_clip(
            int clipId, short[] samples, int frames,
            int sampleRate, int numChannels);

        /// <summary>
        /// clipId refers to a clip previously handed over with audio_bridge_load_clip, and gain is
        /// a 32-bit float.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int audio_bridge_play_clip(
            int clipId, float gain);

        // ---- Tracing ----

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void syncterm_trace_set_modules(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string modules);

        /// <summary>
        /// Each poll fills the caller's byte array and returns an int. The module filter is set
        /// beforehand through syncterm_trace_set_modules as one UTF-8 string.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_trace_poll(
            byte[] buffer, int bufferLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_pic_poll(
            byte[] buffer, int bufferLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int syncterm_ui_poll(
            byte[] buffer, int bufferLen);

        // ---- Helpers ----

        public static char UnpackChar(int cell) => (char)(cell & 0xFF);
        /// <summary>
        /// The cell layout, as these masks read it, is: bits 0-7 character, 8-15 attribute, 16-22
        /// foreground, 23 underline, 24-31 background. For example, 0x04851E41 gives 'A' (0x41),
        /// attribute 0x1E, foreground 0x05, underline set and background 0x04.
        /// </summary>
        public static int UnpackAttr(int cell) => (cell >> 8) & 0xFF;
        /// <summary>
        /// Masking with 0x7F instead of 0xFF excludes bit 23, which IsUnderline reads. Foreground
        /// values therefore stay within 0-127.
        /// </summary>
        public static int UnpackFg(int cell) => (cell >> 16) & 0x7F;
        /// <summary>
        /// When bit 31 is set the int is negative, and &gt;&gt; is an arithmetic shift that copies
        /// the sign bit. The 0xFF mask discards those copies, so 0x84000000 still yields 0x84,
        /// which is 132.
        /// </summary>
        public static int UnpackBg(int cell) => (cell >> 24) & 0xFF;
        /// <summary>
        /// Shifting bit 23 down and masking with 1 isolates it, so no other bit in the cell affects
        /// the result.
        /// </summary>
        public static bool IsUnderline(int cell) => ((cell >> 23) & 1) == 1;
        /// <summary>
        /// The low four bits of the attribute form a colour index from 0 to 15. For attribute 0x1E
        /// this gives 14.
        /// </summary>
        public static int AttrToFg(int attr) => attr & 0x0F;
        /// <summary>
        /// After the shift, the mask keeps attribute bits 4-7, bit 7 included. For 0x1E this gives
        /// 1.
        /// </summary>
        public static int AttrToBg(int attr) => (attr >> 4) & 0x0F;

        /// <summary>
        /// Get a UTF-8 string from a native buffer with known length.
        /// </summary>
        public static string GetNativeString(byte[] buffer, int length)
        {
            // A zero or negative length, for example an error code passed straight through,
            // returns empty without reaching GetString. GetString would throw
            // ArgumentOutOfRangeException on a negative count.
            if (length <= 0) return string.Empty;
            // Only the first length bytes are decoded, so unused bytes at the end of the buffer
            // are ignored. A length above buffer.Length throws ArgumentOutOfRangeException, a null
            // buffer throws ArgumentNullException, and invalid UTF-8 becomes U+FFFD.
            return System.Text.Encoding.UTF8.GetString(buffer, 0, length);
        }

        // Transfer mode flags (bitmask)
        public static class XferMode
        {
            /// <summary>
            /// Each flag is a distinct single bit, so they combine with | without overlapping. For
            /// example, Xmodem | Crc is 0x24 and Ymodem | GMode is 0x48.
            /// </summary>
            public const int Xmodem = 0x04;
            public const int Ymodem = 0x08;
            public const int Crc = 0x20;
            public const int GMode = 0x40;
            /// <summary>
            /// These two flags sit above bit 7, so the combined mode needs more than a byte. The
            /// int mode parameter holds it.
            /// </summary>
            public const int Overwrite = 0x200;
            public const int Xmodem128B = 0x400;
        }
    }
}
