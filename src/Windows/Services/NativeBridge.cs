using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TERMinator.Windows.Services;

/// <summary>
/// P/Invoke interface to the native SyncTERM library.
/// This class provides low-level access to the SyncTERM terminal emulator.
/// </summary>
public static class NativeBridge
{
    /// <summary>
    /// Every DllImport below resolves this name. The runtime adds the platform's library extension
    /// while probing, so the native binary must be shipped under this base name. Renaming it means
    /// renaming the file as well.
    /// </summary>
    private const string DllName = "syncterm-native";

    // Connection types.
    public const int CONN_TYPE_TELNET = 3;
    /// <summary>
    /// Passed unchanged as the protocol argument of syncterm_connect. The numbers are not
    /// contiguous (3, 4, 5, 12, 14, 15) and must match the native values exactly; they cannot be
    /// renumbered or treated as an index.
    /// </summary>
    public const int CONN_TYPE_RAW = 4;
    /// <summary>
    /// The username and password arguments of syncterm_connect apply to this type. If blank-login
    /// mode is wanted, syncterm_set_ssh_blank_login must be called before connecting.
    /// </summary>
    public const int CONN_TYPE_SSH = 5;
    /// <summary>
    /// Same native value space as the plain types.
    /// </summary>
    public const int CONN_TYPE_TELNETS = 12;      // Telnet over TLS
    /// <summary>
    /// Plain WebSocket, which is distinct from the secure variant below.
    /// </summary>
    public const int CONN_TYPE_WEBSOCKET = 14;     // WebSocket
    /// <summary>
    /// Secure WebSocket.
    /// </summary>
    public const int CONN_TYPE_WEBSOCKETS = 15;    // Secure WebSocket

    // Transfer states.
    public const int TRANSFER_IDLE = 0;
    /// <summary>
    /// The values returned by syncterm_get_transfer_state. IDLE is the state before a transfer and
    /// after syncterm_transfer_reset.
    /// </summary>
    public const int TRANSFER_RECEIVING = 1;
    /// <summary>
    /// While RECEIVING or SENDING, syncterm_get_transfer_progress and
    /// syncterm_get_transfer_filename describe the running transfer.
    /// </summary>
    public const int TRANSFER_SENDING = 2;
    /// <summary>
    /// COMPLETE, ERROR and CANCELLED are end states. The state stays at one of them until
    /// syncterm_transfer_reset returns it to IDLE.
    /// </summary>
    public const int TRANSFER_COMPLETE = 3;
    /// <summary>
    /// After ERROR, syncterm_get_transfer_error holds the detail text.
    /// </summary>
    public const int TRANSFER_ERROR = 4;
    /// <summary>
    /// Reached after syncterm_transfer_cancel.
    /// </summary>
    public const int TRANSFER_CANCELLED = 5;

    // Screen modes (text columns x rows)
    public const int SCREEN_MODE_80X25 = 0;
    /// <summary>
    /// These are indices passed to syncterm_set_screen_mode, not sizes. The columns and rows are
    /// encoded only in the names, so the value cannot be computed from a width and height.
    /// </summary>
    public const int SCREEN_MODE_80X30 = 1;
    /// <summary>
    /// 80 columns by 40 rows.
    /// </summary>
    public const int SCREEN_MODE_80X40 = 2;
    /// <summary>
    /// 80 columns by 50 rows.
    /// </summary>
    public const int SCREEN_MODE_80X50 = 3;
    /// <summary>
    /// The 132-column modes start at 4 and run through 8. Only this group has a 60-row entry.
    /// </summary>
    public const int SCREEN_MODE_132X25 = 4;
    /// <summary>
    /// 132 columns by 30 rows.
    /// </summary>
    public const int SCREEN_MODE_132X30 = 5;
    /// <summary>
    /// 132 columns by 40 rows.
    /// </summary>
    public const int SCREEN_MODE_132X40 = 6;
    /// <summary>
    /// 132 columns by 50 rows.
    /// </summary>
    public const int SCREEN_MODE_132X50 = 7;
    /// <summary>
    /// This is the largest text grid here: 132 columns by 60 rows, which is 7,920 cells for buffer
    /// sizing.
    /// </summary>
    public const int SCREEN_MODE_132X60 = 8;
    /// <summary>
    /// The 40-column modes come after all the PC-style modes in the numbering. Code that assumes a
    /// higher mode number means a wider screen will go wrong from this point on.
    /// </summary>
    public const int SCREEN_MODE_C64_40X25 = 9;    // Commodore 64 native
    /// <summary>
    /// 40 columns by 25 rows.
    /// </summary>
    public const int SCREEN_MODE_C128_40X25 = 10;  // Commodore 128 VDC 40-col
    /// <summary>
    /// 80 columns by 25 rows, but a different mode value from SCREEN_MODE_80X25. Font lookups
    /// depend on the mode value, so the two are not interchangeable.
    /// </summary>
    public const int SCREEN_MODE_C128_80X25 = 11;  // Commodore 128 VDC 80-col

    // XMODEM variant mode flags (passed to syncterm_xmodem_receive/send)
    public static class XferMode
    {
        /// <summary>
        /// These are bit flags combined with |. For example, Xmodem | Crc is 4 | 32 = 36, and
        /// adding Overwrite gives 36 | 512 = 548. Each value must equal the native flag it is named
        /// after, because the int is passed through unchanged.
        /// </summary>
        public const int Xmodem = 1 << 2;     // XFER_XMODEM
        /// <summary>
        /// Bit 3 (value 8). It can be combined with Crc and GMode in the same way as Xmodem.
        /// </summary>
        public const int Ymodem = 1 << 3;     // XFER_YMODEM
        /// <summary>
        /// Bit 5 (value 32). It selects the CRC variant of the block check.
        /// </summary>
        public const int Crc = 1 << 5;        // XFER_XMODEM_CRC
        /// <summary>
        /// Bit 6 (value 64). It selects the G variant of the protocol.
        /// </summary>
        public const int GMode = 1 << 6;      // XFER_XMODEM_G
        /// <summary>
        /// Bit 9 (value 512). Without it, a receive may refuse to replace an existing file at
        /// savePath.
        /// </summary>
        public const int Overwrite = 1 << 9;  // XFER_OVERWRITE
        /// <summary>
        /// Bit 10 (value 1024). It has no XFER_ name in the comments and is kept as the native side
        /// defines it.
        /// </summary>
        public const int Xmodem128B = 1 << 10;
    }

    // ==================== Initialization ====================

    /// <summary>
    /// Sets the files directory for config. Must be called before syncterm_init.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_files_dir([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>
    /// Initializes the SyncTERM library.
    /// Must be called once before any other functions.
    /// </summary>
    /// <returns>0 on success, non-zero on failure.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_init();

    /// <summary>
    /// Destroys the SyncTERM library and frees resources.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_destroy();

    // ==================== Connection ====================

    /// <summary>
    /// Connects to a remote system.
    /// </summary>
    /// <param name="host">Hostname or IP address.</param>
    /// <param name="port">Port number.</param>
    /// <param name="protocol">Connection type (CONN_TYPE_*).</param>
    /// <param name="username">Username (for SSH).</param>
    /// <param name="password">Password (for SSH).</param>
    /// <returns>0 on success, non-zero on failure.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_connect(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string host,
        int port,
        int protocol,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

    /// <summary>
    /// Disconnects from the remote system.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_disconnect();

    /// <summary>
    /// Checks if currently connected.
    /// </summary>
    /// <returns>1 if connected, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_is_connected();

    /// <summary>
    /// Sends data to the remote system.
    /// </summary>
    /// <returns>Number of bytes sent, or -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_send_data(byte[] data, int len);

    /// <summary>
    /// Sends a special key to the remote system.
    /// </summary>
    /// <returns>Number of bytes sent, or -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_send_key(int keyCode);

    /// <summary>
    /// Sends a string to the remote system.
    /// </summary>
    /// <returns>Number of bytes sent, or -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_send_string([MarshalAs(UnmanagedType.LPUTF8Str)] string str);

    /// <summary>
    /// Returns the current terminal emulation key modes.
    /// </summary>
    /// <returns>Combination of KEY_MODE_* flags.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_key_modes();

    /// <summary>
    /// Processes a Win32 keyboard event through keyboard_to_sequence().
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_key_event_win32(int vk, int scan, int extended, int pressed);

    /// <summary>
    /// Releases all buffered keyboard state (on focus loss).
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_key_release_all();

    /// <summary>
    /// Processes waiting data.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_process_data();

    /// <summary>
    /// Checks for waiting data.
    /// </summary>
    /// <returns>1 if data is waiting, 0 otherwise, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_data_waiting();

    // ==================== Screen Buffer ====================

    /// <summary>
    /// Gets the current terminal screen buffer.
    /// </summary>
    /// <param name="buffer">Array to receive character/attribute cells.</param>
    /// <param name="bufferLen">Length of buffer in integers.</param>
    /// <returns>Number of cells actually filled.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_screen_buffer(int[] buffer, int bufferLen);

    /// <summary>
    /// Gets the screen buffer with RGB color arrays (fg/bg as 0xRRGGBB).
    /// </summary>
    /// <param name="buffer">Character/attribute cells array.</param>
    /// <param name="fg">Foreground RGB colors array.</param>
    /// <param name="bg">Background RGB colors array.</param>
    /// <param name="bufferLen">Length of all arrays in integers.</param>
    /// <returns>Number of cells actually filled.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_screen_buffer_rgb(
        int[] buffer, int[] fg, int[] bg, int bufferLen);

    /// <summary>
    /// Gets the 16-entry EGA palette as 0xRRGGBB values.
    /// </summary>
    /// <param name="palette">Array to receive 16 color entries.</param>
    /// <returns>Number of colors copied (16), or -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_palette(int[] palette);

    /// <summary>
    /// Gets the width of the screen in columns.
    /// </summary>
    /// <returns>Screen width, or 0 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_screen_width();

    /// <summary>
    /// Gets the height of the screen in rows.
    /// </summary>
    /// <returns>Screen height, or 0 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_screen_height();

    /// <summary>
    /// Gets the cursor X position.
    /// </summary>
    /// <returns>X position (0-based), or -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_cursor_x();

    /// <summary>
    /// Gets the cursor Y position.
    /// </summary>
    /// <returns>Y position (0-based), or -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_cursor_y();

    /// <summary>
    /// Checks if the cursor is visible.
    /// </summary>
    /// <returns>1 if visible, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_is_cursor_visible();

    /// <summary>
    /// Gets the cursor type (0, 1, or 2).
    /// </summary>
    /// <returns>Cursor type.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_cursor_type();

    /// <summary>
    /// Gets the current ciolib foreground colour attribute.
    /// Used during font transitions to restore the correct ANSI default colours.
    /// </summary>
    /// <returns>ciolib foreground colour (0-15 with bit 3 = bold).</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_ciolib_fg();

    /// <summary>
    /// Gets the cursor start scan line.
    /// </summary>
    /// <returns>Start scan line.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_cursor_start();

    /// <summary>
    /// Gets the cursor end scan line.
    /// </summary>
    /// <returns>End scan line.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_cursor_end();

    /// <summary>
    /// Gets whether the cursor should blink.
    /// </summary>
    /// <returns>1 if blinking, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_cursor_blinks();

    /// <summary>
    /// Checks if the screen has been updated and needs redrawing.
    /// </summary>
    /// <returns>1 if dirty, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_is_screen_dirty();

    /// <summary>
    /// Gets dirty region since last call to syncterm_is_screen_dirty.
    /// For multi-threaded use: call syncterm_is_screen_dirty first to check,
    /// then this to get coordinates. After both calls, dirty region is reset.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_dirty_region(out int minX, out int minY, out int maxX, out int maxY);

    // ==================== Additional Utilities ====================

    /// <summary>
    /// Sets the terminal size (columns and rows).
    /// </summary>
    /// <param name="width">New screen width in columns.</param>
    /// <param name="height">New screen height in rows.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_terminal_size(int width, int height);

    /// <summary>
    /// Changes the terminal font by name. Returns 0 on success.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_set_font([MarshalAs(UnmanagedType.LPUTF8Str)] string fontName);

    /// <summary>
    /// Sets font by font_id (preserves font list order unlike name-based lookup).
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_set_font_by_id(int fontId);

    /// <summary>
    /// Sets the hide_status_line flag.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_hide_status_line(int hide);

    /// <summary>
    /// Enables or disables blank-login mode for SSH connections.
    /// Must be called before syncterm_connect.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_ssh_blank_login(int on);

    /// <summary>
    /// Sets the terminal screen_mode so ANSI sequences (CSI = N h), detection-sweep
    /// CSI queries, and font lookups all operate in the correct mode.
    /// Uses one of the SCREEN_MODE_* constants.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_screen_mode(int mode);

    /// <summary>
    /// Clears the screen and returns cursor to top-left.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_clear_screen();

    /// <summary>
    /// Pushes data directly into the input buffer for terminal processing.
    /// </summary>
    /// <param name="data">The data to push.</param>
    /// <param name="len">Length of the data.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_push_input(byte[] data, int len);

    /// <summary>
    /// Gets connection status information. Writes result to byte buffer.
    /// Format: "CONN|BYTES_IN|BYTES_OUT" where CONN = "ONLINE"/"OFFLINE".
    /// </summary>
    /// <param name="buffer">Byte buffer to receive result.</param>
    /// <param name="bufferLen">Length of buffer in bytes.</param>
    /// <returns>Number of bytes written, including null terminator.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_status_info(byte[] buffer, int bufferLen);

    /// <summary>
    /// Updates the ciolib baud emulation rate.
    /// Call with bps (bits per second); 0 restores the user's configured rate.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_emulated_bps(int bps);

    /// <summary>
    /// Gets the current effective ciolib emulated bps.
    /// </summary>
    /// <returns>Emulated bps from ciolib, or 0 if not yet initialized.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_effective_bps();

    /// <summary>
    /// Gets connection statistics (bytes received, bytes sent, speed).
    /// </summary>
    /// <param name="stats">Array of 3 longs to receive results (bytesIn, bytesOut, speedBps).</param>
    /// <returns>0 on success.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_connection_stats(long[] stats);

    /// <summary>
    /// Gets font bitmap data for rendering.
    /// </summary>
    /// <param name="buffer">Buffer to fill with font data.</param>
    /// <param name="bufferLen">Length of buffer.</param>
    /// <returns>Number of valid bytes written to buffer, or 0 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_font_bitmap(byte[] buffer, int bufferLen);

    /// <summary>
    /// Returns the current font index for the active screen_mode.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_current_font_id();

    /// <summary>
    /// Dumps the screen buffer in human-readable format to a file for debugging.
    /// </summary>
    /// <param name="filepath">Path to output file.</param>
    /// <param name="numRows">Number of rows to dump (use screen height for full buffer).</param>
    /// <returns>0 on success, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_debug_dump_screen(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filepath,
        int numRows);

    // ==================== Native SSH Debug Log ====================

    /// <summary>
    /// Gets SSH-specific debug log from the native log buffer.
    /// </summary>
    /// <param name="buffer">Buffer to receive log content.</param>
    /// <param name="bufferLen">Buffer size.</param>
    /// <returns>Bytes written, 0 if empty.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_ssh_debug_log(byte[] buffer, int bufferLen);

    /// <summary>
    /// Clears the native SSH debug log buffer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_clear_ssh_debug_log();

    // ==================== Zmodem Transfer ====================

    /// <summary>
    /// Initializes transfer system. Must be called after syncterm_init.
    /// </summary>
    /// <returns>0 on success, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_transfer_init();

    /// <summary>
    /// Sets download directory for Zmodem transfers.
    /// </summary>
    /// <param name="dir">Absolute path to download directory.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_download_dir([MarshalAs(UnmanagedType.LPUTF8Str)] string dir);

    /// <summary>
    /// Starts Zmodem receive (download) transfer.
    /// Ensure syncterm_set_download_dir has been called first.
    /// </summary>
    /// <returns>0 on started, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_zmodem_receive();

    /// <summary>
    /// Starts Zmodem send (upload) transfer.
    /// </summary>
    /// <param name="filePath">Absolute path to file to send.</param>
    /// <returns>0 on started, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_zmodem_send([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

    // ==================== Upload Queue ====================

    /// <summary>
    /// Clears the upload file queue.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_upload_queue_clear();

    /// <summary>
    /// Adds a file to the upload queue.
    /// </summary>
    /// <param name="filePath">Absolute path to the file.</param>
    /// <returns>1 on success, 0 if queue is full.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_upload_queue_add([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

    /// <summary>
    /// Gets the number of files currently in the upload queue.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_upload_queue_count();

    /// <summary>
    /// Starts Zmodem batch upload. Sends all files in the upload queue in a single session.
    /// </summary>
    /// <returns>0 on started, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_zmodem_send_batch();

    /// <summary>
    /// Enables or disables 8-KB Zmodem blocks.
    /// Call syncterm_zmodem_largest_rx_block() after session completes to check actual negotiated max.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_zmodem_set_8k(int enable);

    /// <summary>
    /// Returns the largest rx_block_size used in the most recent Zmodem session.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint syncterm_zmodem_largest_rx_block();

    // ==================== XMODEM Transfer ====================

    /// <summary>
    /// Starts XMODEM receive (download) transfer.
    /// Ensure syncterm_set_download_dir has been called first.
    /// </summary>
    /// <param name="savePath">Absolute path to save the received file.</param>
    /// <param name="mode">XMODEM variant flags (XferMode.Overwrite | XferMode.Xmodem | XferMode.Crc | XferMode.Xmodem128B).</param>
    /// <returns>0 on started, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_xmodem_receive([MarshalAs(UnmanagedType.LPUTF8Str)] string savePath, int mode);

    /// <summary>
    /// Starts XMODEM send (upload) transfer.
    /// </summary>
    /// <param name="filePath">Absolute path to file to send.</param>
    /// <param name="mode">XMODEM variant flags (XferMode.Overwrite | XferMode.Xmodem | XferMode.Crc | XferMode.Xmodem128B).</param>
    /// <returns>0 on started, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_xmodem_send([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath, int mode);

    /// <summary>
    /// Gets current file index and total when transferring multiple files.
    /// </summary>
    /// <param name="current">Index of current file (1-based), or 0 if single file.</param>
    /// <param name="total">Total number of files, or 0 if single file.</param>
    /// <returns>0 on success.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_transfer_file_index(out int current, out int total);

    /// <summary>
    /// Cancels the current transfer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_transfer_cancel();

    /// <summary>
    /// Gets the current transfer state.
    /// </summary>
    /// <returns>One of TRANSFER_* constants.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_transfer_state();

    /// <summary>
    /// Gets current transfer progress.
    /// </summary>
    /// <param name="progress">Array to receive [bytesTransferred, totalBytes, bytesPerSecond, secondsRemaining].</param>
    /// <returns>0 on success.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_transfer_progress(long[] progress);

    /// <summary>
    /// Gets the current/most recent transfer filename.
    /// </summary>
    /// <param name="buffer">Buffer to receive filename.</param>
    /// <param name="bufferLen">Length of buffer.</param>
    /// <returns>Number of bytes written including null terminator.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_transfer_filename(byte[] buffer, int bufferLen);

    /// <summary>
    /// Gets error detail for the last failed transfer.
    /// </summary>
    /// <param name="buffer">Buffer to receive error string.</param>
    /// <param name="bufferLen">Length of buffer.</param>
    /// <returns>Number of bytes written including null terminator.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_transfer_error(byte[] buffer, int bufferLen);

    /// <summary>
    /// Gets the transfer log output.
    /// </summary>
    /// <param name="buffer">Buffer to receive log text.</param>
    /// <param name="bufferLen">Length of buffer.</param>
    /// <returns>Number of bytes written including null terminator.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_transfer_log(byte[] buffer, int bufferLen);

    /// <summary>
    /// Clears the transfer log buffer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_clear_transfer_log();

    /// <summary>
    /// Resets transfer state to idle.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_transfer_reset();

    /// <summary>
    /// Cleans up transfer system. Call before syncterm_destroy.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_transfer_cleanup();

    // ==================== Zmodem Detection ====================

    /// <summary>
    /// Checks if a Zmodem ZRQINIT header was detected in the incoming data stream.
    /// </summary>
    /// <returns>1 if a Zmodem init was detected, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_is_zmodem_detected();

    /// <summary>
    /// Retrieves data from the Zmodem detection buffer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_zmodem_buffer(byte[] buffer, int bufferLen);

    /// <summary>
    /// Clears the Zmodem detection flag and buffer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_clear_zmodem_detected();

    /// <summary>
    /// Pushes the Zmodem detection buffer back into the main input buffer so that the terminal emulator can process the data normally.
    /// </summary>
    /// <returns>1 on success, 0 if nothing to push.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_push_zmodem_buffer();

    // ==================== Queued Upload ====================

    /// <summary>
    /// Queues a file for upload after the detection handshake completes.
    /// </summary>
    /// <param name="filePath">Absolute path to the file to upload.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_queue_upload([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

    /// <summary>
    /// Checks if an upload file is queued.
    /// </summary>
    /// <returns>1 if upload is queued, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_is_upload_queued();

    /// <summary>
    /// Checks if queued upload should begin now (detection handshake completed).
    /// </summary>
    /// <returns>1 if upload should start, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_is_upload_ready();

    /// <summary>
    /// Gets the queued upload file path.
    /// </summary>
    /// <param name="buffer">Buffer to receive file path.</param>
    /// <param name="bufferLen">Length of buffer.</param>
    /// <returns>Number of bytes written, 0 if no upload queued.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_queued_upload(byte[] buffer, int bufferLen);

    /// <summary>
    /// Clears the upload queue.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_clear_upload_queue();

    // ==================== Bell Detection (0x07) ====================

    /// <summary>
    /// Checks if a bell character (0x07) was detected and clears the flag.
    /// </summary>
    /// <returns>1 if bell was detected, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_check_bell();

    // ==================== ANSI Music ====================

    /// <summary>
    /// Checks if an ANSI Music command is available (non-consuming).
    /// </summary>
    /// <returns>1 if command available, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_check_audio_command();

    /// <summary>
    /// Gets the next pending ANSI Music command.
    /// Format: [1 byte command_type] [data]
    /// - 0 = NOTE: [type][freq:4][duration:4]
    /// - 1 = SILENCE: [type][duration:4]
    /// - 2 = VOLUME: [type][level:4]
    /// - 3 = TREMOLO: [type][on:4]
    /// - 4 = REVERB: [type][on:4]
    /// </summary>
    /// <param name="buffer">Buffer to receive command data.</param>
    /// <param name="bufferLen">Buffer length.</param>
    /// <returns>Number of bytes written to buffer, 0 if no command, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_audio_command(byte[] buffer, int bufferLen);

    // ==================== Trace Control ====================

    /// <summary>
    /// Sets which trace modules are active.
    /// </summary>
    /// <param name="modules">Comma-separated module names, or null for all.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_trace_set_modules([MarshalAs(UnmanagedType.LPUTF8Str)] string modules);

    /// <summary>
    /// Polls the trace ring for new entries since the last call.
    /// </summary>
    /// <param name="buffer">Buffer to receive JSON array of {t,m,l,msg} objects.</param>
    /// <param name="bufferLen">Buffer length.</param>
    /// <returns>Number of bytes written, 0 if no new entries.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_trace_poll(byte[] buffer, int bufferLen);

    /// <summary>
    /// Polls the PIC ring for the next completed PIC frame.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_pic_poll(byte[] buffer, int bufferLen);

    /// <summary>
    /// Polls the UI event ring for the next queued event.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_ui_poll(byte[] buffer, int bufferLen);

    // ==================== Transcript Logging ====================

    /// <summary>
    /// Enables or disables native transcript logging.
    /// Enabled logs are drained by syncterm_get_logged_data.
    /// </summary>
    /// <param name="enabled">0 to disable, non-zero to enable.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_logging_enabled(int enabled);

    /// <summary>
    /// Gets the raw native transcript data.
    /// </summary>
    /// <param name="buffer">Buffer to receive log data.</param>
    /// <param name="bufferLen">Buffer length.</param>
    /// <returns>Bytes written, 0 if empty.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_logged_data(byte[] buffer, int bufferLen);

    // ==================== Scrollback ====================

    /// <summary>
    /// Gets scrollback info.
    /// </summary>
    /// <param name="info">Array to receive 5 ints (lines, x, y, rows, columns).</param>
    /// <returns>0 on success.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_scrollback_info(int[] info);

    /// <summary>
    /// Gets scrollback buffer content.
    /// </summary>
    /// <param name="offset">Row offset from 0.</param>
    /// <param name="count">Number of rows to retrieve.</param>
    /// <param name="buffer">Buffer to receive cell data.</param>
    /// <param name="bufferLen">Length of buffer in integers.</param>
    /// <returns>Number of rows actually filled.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_scrollback_buffer(
        int offset,
        int count,
        int[] buffer,
        int bufferLen);

    /// <summary>
    /// Gets scrollback buffer with RGB color arrays (fg/bg as 0xRRGGBB).
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_scrollback_buffer_rgb(
        int offset,
        int count,
        int[] buffer,
        int[] fg,
        int[] bg,
        int bufferLen);

    // ==================== Sixel Image Graphics ====================

    /// <summary>
    /// Gets the dimensions of the current Sixel image.
    /// </summary>
    /// <param name="width">Receives Sixel image width in pixels.</param>
    /// <param name="height">Receives Sixel image height in pixels.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_sixel_dimensions(out int width, out int height);

    /// <summary>
    /// Gets the Sixel pixel buffer.
    /// </summary>
    /// <param name="buffer">Buffer to receive pixel data as ints.</param>
    /// <param name="bufferLen">Buffer length in integers.</param>
    /// <returns>Number of pixels actually filled.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_get_sixel_buffer(int[] buffer, int bufferLen);

    // ==================== Incremental Sixel Pixel Copy ====================

    /// <summary>
    /// Copies sixel pixel data directly from the native buffer into destination memory.
    /// </summary>
    /// <param name="dest">Destination pointer (pinned managed buffer).</param>
    /// <param name="destW">Destination width in pixels.</param>
    /// <param name="destH">Destination height in pixels.</param>
    /// <param name="destStride">Destination stride in bytes (destW*4 typically).</param>
    /// <param name="full">1 for full sync (all rows), 0 for dirty-row-only incremental sync.</param>
    /// <param name="x">Receives dirty region left in destination pixel coordinates.</param>
    /// <param name="y">Receives dirty region top in destination pixel coordinates.</param>
    /// <param name="w">Receives dirty region width in pixels.</param>
    /// <param name="h">Receives dirty region height in pixels.</param>
    /// <param name="bw">Source buffer logical width.</param>
    /// <param name="bh">Source buffer logical height.</param>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_copy_sixel_pixels(
        nint dest, int destW, int destH, int destStride,
        int full, out int x, out int y, out int w, out int h, out int bw, out int bh);

    // ==================== Sixel State ====================

    /// <summary>
    /// Checks if Sixel image data exists in the current screen.
    /// </summary>
    /// <returns>1 if Sixel data available, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_has_sixel_data();

    /// <summary>
    /// Checks if the current Sixel image has been updated since last fetch.
    /// </summary>
    /// <returns>1 if dirty, 0 otherwise.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_is_sixel_dirty();

    /// <summary>
    /// Waits for native terminal data or until the requested timeout elapses.
    /// </summary>
    /// <param name="timeoutMs">Maximum wait time in milliseconds, or -1 infinite.</param>
    /// <returns>1 when data or native state may have changed, 0 on timeout, -1 on error.</returns>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_wait_for_data(int timeoutMs);

    // ==================== APC Cache Directory ====================

    /// <summary>Sets the disk directory for APC cached assets.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_apc_cache_dir([MarshalAs(UnmanagedType.LPUTF8Str)] string dir);

    // ==================== Terminal Mode ====================

    /// <summary>
    /// Sets the global terminal mode.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_term_mode(int mode);

    // ==================== APC Audio ====================

    /// <summary>Toggles APC audio handling.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_set_apc_audio_enabled(int enabled);

    /// <summary>Pulls synthesised APC audio into an int16 PCM buffer (frames * 2 entries).</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_apc_audio_pull(short[] buffer, int frames);

    // ==================== Tracker music ====================

    /// <summary>
    /// Loads and starts playback of a tracker module file.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_mod_load([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

    /// <summary>
    /// Fills buffer with up to 'frames' interleaved stereo int16 PCM frames from the
    /// module player. buffer must be at least frames*2 entries.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_mod_get_pcm(short[] buffer, int frames);

    /// <summary>Stops the current module.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_mod_stop();

    /// <summary>Sets playback volume (0.0..1.0).</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_mod_set_volume(float volume);

    /// <summary>Returns non-zero when a module is playing.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int syncterm_mod_is_playing();

    /// <summary>
    /// Restarts the current module from the beginning.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_mod_restart();

    /// <summary>
    /// Seeks the music to the given millisecond offset.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void syncterm_mod_seek(int positionMs);

    /// <summary>
    /// Each screen cell is one 32-bit int: the character byte is in bits 0-7, the attribute in bits
    /// 8-15, the foreground in bits 16-22, the underline flag in bit 23 and the background in bits
    /// 24-31. For example, 0x0A871F41 unpacks to char 0x41, attr 0x1F, fg 0x07, underline true and
    /// bg 0x0A. The char is the raw byte value (U+0000..U+00FF) with no code-page translation, so
    /// glyph lookup has to treat it as a font index rather than Unicode text.
    /// </summary>
    public static char UnpackChar(int cell) => (char)(cell & 0xFF);
    /// <summary>
    /// The attribute byte is the classic text-mode attribute. Pass it to AttrToFg and AttrToBg to
    /// get the two palette nibbles.
    /// </summary>
    public static int UnpackAttr(int cell) => (cell >> 8) & 0xFF;
    /// <summary>
    /// The foreground is masked to 7 bits because bit 23 belongs to the underline flag. Masking
    /// with 0xFF would make every underlined cell report a foreground 128 higher. In the example,
    /// 0x0A87 &amp; 0x7F gives 0x07.
    /// </summary>
    public static int UnpackFg(int cell) => (cell >> 16) & 0x7F;
    /// <summary>
    /// A background of 0x80 or more sets the sign bit, so the int is negative and &gt;&gt; shifts
    /// in ones. The &amp; 0xFF strips those ones. For example, 0x8F000000 (a negative int) still
    /// yields 0x8F, not a negative number.
    /// </summary>
    public static int UnpackBg(int cell) => (cell >> 24) & 0xFF;
    /// <summary>
    /// Only bit 23 is tested, so the foreground value from UnpackFg and this flag never overlap.
    /// </summary>
    public static bool IsUnderline(int cell) => ((cell >> 23) & 1) == 1;

    /// <summary>
    /// The low nibble of the attribute gives palette indices 0-15. For example, attr 0x1F gives
    /// foreground 15.
    /// </summary>
    public static int AttrToFg(int attr) => attr & 0x0F;
    /// <summary>
    /// The high nibble includes bit 7 of the attribute, so the result ranges over 0-15 and not only
    /// 0-7. For example, attr 0x1F gives background 1, and attr 0x9F gives 9.
    /// </summary>
    public static int AttrToBg(int attr) => (attr >> 4) & 0x0F;

    /// <summary>
    /// Decodes a byte count reported by one of the native buffer-filling calls. The length must
    /// count only text bytes. Several calls report a count that includes the null terminator;
    /// passing that count unchanged leaves a trailing '\0' in the string.
    /// </summary>
    public static string GetNativeString(byte[] buffer, int length)
    {
        // Zero means "nothing written" and -1 is the native error code. Both map to an empty
        // string because Encoding.GetString would throw on a negative count. A length larger than
        // buffer.Length is not caught here and still throws ArgumentOutOfRangeException.
        if (length <= 0) return string.Empty;
        // Encoding.UTF8 replaces malformed byte sequences with U+FFFD instead of throwing. A
        // buffer cut mid-character therefore ends in a replacement character.
        return System.Text.Encoding.UTF8.GetString(buffer, 0, length);
    }
}
