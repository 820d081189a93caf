using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TERMinator.Linux.Models;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.ViewModels;

public partial class TransferViewModel : ObservableObject, IDisposable
{
    private readonly ConnectionManager? _connectionManager;
    private CancellationTokenSource? _pollCts;

    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private bool _autoClose = true;

    /// <summary>Progress context lines above the bar.
    /// <see cref="FilePath"/> is the full path of the file being transferred, with
    /// <see cref="FilePathDisplay"/> its middle-trimmed form.</summary>
    [ObservableProperty] private string _filePath = string.Empty;
    [ObservableProperty] private string _filePathDisplay = string.Empty;
    [ObservableProperty] private string _bytesText = string.Empty;
    [ObservableProperty] private string _percentText = string.Empty;

    /// <summary>"(2/9)" while a queue of files is travelling as one batch; empty otherwise. The bar,
    /// the percentage and the throughput are all for the file currently moving, so this is what
    /// stops the queue from looking like one enormous file that never finishes.</summary>
    [ObservableProperty] private string _fileCounter = string.Empty;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _statusText = "Idle";
    [ObservableProperty] private string _speedText = string.Empty;
    [ObservableProperty] private bool _isTransferring;

    /// <summary>Title shown at the top of the transfer window, naming the protocol in use so
    /// XMODEM/YMODEM transfers are not all plainly called ZMODEM.</summary>
    [ObservableProperty] private string _protocolTitle = "ZMODEM FILE TRANSFER";

    /// <summary>The protocol's own chatter - what it sent, what the other end answered, what it
    /// waited for - in the order it happened. Capped, so a long transfer neither slows the
    /// list down nor grows it without bound.</summary>
    public ObservableCollection<TransferLogEntry> LogLines { get; } = new();

    /// <summary>One log row. <paramref name="Level"/> says where the line came from, so the view
    /// can colour it: "S" for the app's own notes, "W" for warnings, "E" for errors and "G" for
    /// raw diagnostics.</summary>
    public sealed record TransferLogEntry(string Level, string Text)
    {
        public bool IsLocal => Level == "S";
        public bool IsWarning => Level == "W";
        public bool IsError => Level == "E";
        public bool IsDiag => Level == "G";
    }

    private const int MaxLogLines = 500;

    /// <summary>How long the finished transfer stays on screen before the window closes itself.</summary>
    private const int AutoCloseSeconds = 5;

    private CancellationTokenSource? _autoCloseCts;

    public event Action? TransferCompleted;
    public event Action<string>? TransferFailed;
    public event Action? AutoCloseRequested;

    public TransferViewModel(ConnectionManager? connectionManager = null)
    {
        _connectionManager = connectionManager;
    }

    [RelayCommand]
    private void CancelTransfer()
    {
        CancelAutoClose();
        // The transfer itself is on another thread, so it is told to stop rather than
        // awaited. The progress poll is stopped with it - leaving it running would
        // overwrite the user's "Cancelled" with whatever the worker settles on.
        NativeBridge.syncterm_transfer_cancel();
        // Cancelling the poll token stops the loop at its next check or delay. A poll pass already
        // inside a UI Invoke can still write one more update.
        _pollCts?.Cancel();
        StatusText = "Cancelled";
        IsTransferring = false;
        // The poll's Cancelled branch will not run now: the dialog is ended here as it would be.
        TransferFailed?.Invoke("Cancelled");
        StartAutoClose("Cancelled");
    }

    /// <summary>A failure to even start the transfer - the start call itself throwing, or
    /// returning an error. It happens before the progress poll has anything to report, so
    /// without this the dialog would sit on "Receiving..." / "Sending..." with its buttons
    /// still live.</summary>
    private void ReportStartFailure(string status, string detail)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            // Only if the user has not beaten us to it: a cancel already ended the transfer.
            if (!IsTransferring) return;
            StatusText = status;
            IsTransferring = false;
            _pollCts?.Cancel();
            TransferFailed?.Invoke(detail);
        });
    }

    public void CancelAutoClose()
    {
        _autoCloseCts?.Cancel();
        _autoCloseCts?.Dispose();
        _autoCloseCts = null;
    }

    partial void OnAutoCloseChanged(bool value)
    {
        // Unticking the box stops a countdown that is already running.
        if (!value)
            CancelAutoClose();
    }

    /// <summary>
    /// Shows the result and, if the checkbox is ticked, counts the window shut after
    /// AutoCloseSeconds, repainting the countdown once a second.
    /// </summary>
    private void StartAutoClose(string statusMessage)
    {
        CancelAutoClose();
        // With AutoClose off, the result is shown without any countdown.
        if (!AutoClose)
        {
            StatusText = statusMessage;
            return;
        }
        // The token is passed to Task.Run as well as to Delay, so cancelling before the task
        // starts stops it from running at all.
        _autoCloseCts = new CancellationTokenSource();
        var token = _autoCloseCts.Token;
        _ = Task.Run(async () =>
        {
            for (var shown = AutoCloseSeconds; shown >= 1; shown--)
            {
                var countingDown = shown;
                // The loop value is copied into countingDown so each queued update shows its own
                // number.
                Dispatcher.UIThread.Invoke(() => StatusText = $"{statusMessage} (closing in {countingDown}s)");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (OperationCanceledException) { return; }
            }

            // The final update clears the countdown suffix before asking the window to close.
            Dispatcher.UIThread.Invoke(() =>
            {
                StatusText = statusMessage;
                AutoCloseRequested?.Invoke();
            });
        }, token);
    }

    // A batch sends a new file with the byte counter back at zero, so a speed measured against
    // the running total would smear the end of one file into the start of the next. Keying the
    // restart off the file index starts the clock for the file actually in flight.
    private int _speedFileIndex = -1;

    /// <summary>True while ZMODEM is receiving, until a block large enough to prove 8K blocks
    /// arrives and the title is switched.</summary>
    private bool _zmodemReceive;

    /// <summary>The byte count reported when the protocol finished - the file's true
    /// size as the protocol counted it.</summary>
    private long _completedBytes = -1;

    private long _displayHighWater;
    private long _transferStartTicks;

    /// <summary>
    /// The transfer speed and, when the total is known, the time left - shown next to the
    /// progress bar.
    /// </summary>
    private string UpdateSpeed(int fileIndex, long current, long total)
    {
        var now = Environment.TickCount64;
        // A change of file index resets the rate, the smoothing state, the display high-water
        // mark and the resend and confirm-wait baselines. The speed, the bar and the notes start
        // fresh for the next file in a batch.
        if (fileIndex != _speedFileIndex)
        {
            _speedFileIndex = fileIndex;
            _speedStartTicks = 0;
            _speedCps = 0;
            _displayHighWater = 0;
            _lastRawPosition = 0;
            _confirmWaitStartTicks = 0;
        }

        if (current <= 0)
            return string.Empty;
        // A zero _speedStartTicks means no sample has been taken for this file. The first positive
        // byte count only sets the baseline and shows no speed.
        if (_speedStartTicks == 0)
        {
            _speedStartTicks = _speedLastTicks = now;
            _speedStartBytes = _speedLastBytes = current;
            // Nothing to measure a rate against yet.
            return string.Empty;
        }

        var elapsedSinceLast = now - _speedLastTicks;
        // Samples at least 500 ms apart feed an exponential average weighted 0.6 old and 0.4 new.
        // Example: 10000 B/s smoothed, then a 20000 B/s sample, gives 14000 B/s.
        if (elapsedSinceLast >= 500)
        {
            // An interval too short to measure against would spike the figure.
            double instant = (current - _speedLastBytes) * 1000.0 / elapsedSinceLast;
            // A rewind gives a negative delta, which is clamped to zero. The smoothed rate then
            // falls instead of going negative.
            if (instant < 0) instant = 0;
            // The first real sample is taken outright; later ones are smoothed.
            _speedCps = _speedCps > 0 ? _speedCps * 0.6 + instant * 0.4 : instant;
            _speedLastTicks = now;
            _speedLastBytes = current;
        }
        else if (_speedCps <= 0)
        {
            // No completed interval yet: fall back to the average since the start.
            var span = now - _speedStartTicks;
            if (span <= 0)
                return string.Empty;
            // Between samples, a zero rate is filled from the average since the start. Example:
            // 3000 bytes in 250 ms gives 12000 B/s.
            _speedCps = (current - _speedStartBytes) * 1000.0 / span;
        }
        if (_speedCps <= 0)
            return string.Empty;

        var speed = FormatBytes((long)_speedCps) + "/s";
        if (total > current)
        {
            // Above 100 hours the remainder is pathological rather than useful, so show nothing
            // rather than an absurd figure.
            var eta = TimeSpan.FromSeconds(Math.Min((total - current) / _speedCps, 100 * 3600.0));
            // Example: 900 MB left at 1 MB/s is 900 s, shown as "ETA 15:00". An hour or more
            // switches to h:mm:ss.
            if (eta.TotalHours < 100)
                speed += eta.TotalHours >= 1
                    ? $"   ETA {(int)eta.TotalHours}:{eta.Minutes:00}:{eta.Seconds:00}"
                    : $"   ETA {eta.Minutes}:{eta.Seconds:00}";
        }

        return speed;
    }

    public void StartReceive()
    {
        ProtocolTitle = "ZMODEM FILE TRANSFER";
        NativeBridge.syncterm_transfer_reset();
        NativeBridge.syncterm_push_zmodem_buffer();
        StatusText = "Receiving...";
        IsTransferring = true;
        StartPolling();
        // Set after StartPolling on purpose. The poll reads this flag to decide whether to switch
        // the title to 8K once a large block arrives.
        _zmodemReceive = true;

        // syncterm_zmodem_receive runs for the whole transfer and blocks, so it runs off the
        // UI thread; every path below completes the same way whichever thread runs it.
        Task.Run(() =>
        {
            try
            {
                int rc = NativeBridge.syncterm_zmodem_receive();
                if (rc < 0)
                    ReportStartFailure("Failed to start receive", $"Failed to start ZMODEM receive (error {rc})");
            }
            catch (Exception ex)
            {
                ReportStartFailure("Failed to start receive", "Failed to start ZMODEM receive: " + ex.Message);
            }
            finally
            {
                // The flag is released whether the call failed, threw or ran to its end. A path
                // that ends early instead releases it before returning.
                _connectionManager?.SetTransferInProgress(false);
            }
        });
    }

    /// <summary>
    /// The window's title while a send is in progress, from the same preference the sender
    /// reads (Zmodem8k).
    /// </summary>
    private static string SendTitle =>
        App.SettingsService.Settings.Zmodem8k ? "ZMODEM 8K FILE TRANSFER" : "ZMODEM FILE TRANSFER";

    public void StartSend(string filePath)
    {
        ProtocolTitle = SendTitle;
        if (!File.Exists(filePath))
        {
            _connectionManager?.SetTransferInProgress(false);
            StatusText = "File not found";
            TransferFailed?.Invoke("File not found: " + filePath);
            return;
        }

        FileName = Path.GetFileName(filePath);

        // As with the receive above: the blocking call has to be off the UI thread.
        NativeBridge.syncterm_transfer_reset();
        StatusText = "Sending...";
        IsTransferring = true;
        StartPolling();

        Task.Run(() =>
        {
            try
            {
                int rc = NativeBridge.syncterm_zmodem_send(filePath);
                if (rc < 0)
                    ReportStartFailure("Failed to start send", $"Failed to start ZMODEM send (error {rc})");
            }
            catch (Exception ex)
            {
                ReportStartFailure("Failed to start send", "Failed to start ZMODEM send: " + ex.Message);
            }
            finally
            {
                _connectionManager?.SetTransferInProgress(false);
            }
        });
    }

    /// <summary>XMODEM/YMODEM receive into a locally chosen file.</summary>
    public void StartXmodemReceive(string savePath, int mode)
    {
        ProtocolTitle = XyName(mode) + " FILE TRANSFER";
        NativeBridge.syncterm_transfer_reset();
        // A null savePath leaves the previous file name in place until the poll reports one.
        if (savePath is not null)
            FileName = Path.GetFileName(savePath);

        StatusText = "Receiving...";
        IsTransferring = true;
        StartPolling();

        Task.Run(() =>
        {
            try
            {
                int rc = NativeBridge.syncterm_xmodem_receive(savePath, mode);
                if (rc < 0)
                    ReportStartFailure("Failed to start receive", $"Failed to start the receive (error {rc})");
            }
            catch (Exception ex)
            {
                ReportStartFailure("Failed to start receive", "Failed to start the receive: " + ex.Message);
            }
            finally
            {
                _connectionManager?.SetTransferInProgress(false);
            }
        });
    }

    /// <summary>XMODEM/YMODEM send.</summary>
    public void StartXmodemSend(string filePath, int mode)
    {
        ProtocolTitle = XyName(mode) + " FILE TRANSFER";
        if (!File.Exists(filePath))
        {
            _connectionManager?.SetTransferInProgress(false);
            StatusText = "File not found";
            TransferFailed?.Invoke("File not found: " + filePath);
            return;
        }

        FileName = Path.GetFileName(filePath);

        NativeBridge.syncterm_transfer_reset();
        StatusText = "Sending...";
        IsTransferring = true;
        StartPolling();

        Task.Run(() =>
        {
            try
            {
                int rc = NativeBridge.syncterm_xmodem_send(filePath, mode);
                if (rc < 0)
                    ReportStartFailure("Failed to start send", $"Failed to start the send (error {rc})");
            }
            catch (Exception ex)
            {
                ReportStartFailure("Failed to start send", "Failed to start the send: " + ex.Message);
            }
            finally
            {
                _connectionManager?.SetTransferInProgress(false);
            }
        });
    }

    /// <summary>"XMODEM" or "YMODEM" for the window title.</summary>
    private static string XyName(int mode) => (mode & 8) != 0 ? "YMODEM" : "XMODEM";

    public void StartSend(string[] filePaths)
    {
        ProtocolTitle = SendTitle;
        var files = new System.Collections.Generic.List<string>();
        if (filePaths is not null)
        {
            foreach (var p in filePaths)
            {
                if (File.Exists(p)) files.Add(p);
            }
        }

        if (files.Count == 0)
        {
            _connectionManager?.SetTransferInProgress(false);
            StatusText = "File not found";
            TransferFailed?.Invoke("No valid files to send");
            return;
        }

        // A single file is just a send, without the batch queue around it.
        if (files.Count == 1)
        {
            StartSend(files[0]);
            return;
        }

        FileName = Path.GetFileName(files[0]);
        FileCounter = $"(1/{files.Count})";
        NativeBridge.syncterm_transfer_reset();
        // The queue is cleared before filling so files from an earlier batch are not sent again.
        NativeBridge.syncterm_upload_queue_clear();
        foreach (var f in files)
            NativeBridge.syncterm_upload_queue_add(f);

        StatusText = "Sending...";
        IsTransferring = true;
        StartPolling();

        Task.Run(() =>
        {
            try
            {
                int rc = NativeBridge.syncterm_zmodem_send_batch();
                if (rc < 0)
                    ReportStartFailure("Failed to start send", $"Failed to start ZMODEM batch send (error {rc})");
            }
            catch (Exception ex)
            {
                ReportStartFailure("Failed to start send", "Failed to start ZMODEM batch send: " + ex.Message);
            }
            finally
            {
                _connectionManager?.SetTransferInProgress(false);
            }
        });
    }

    private void StartPolling()
    {
        // A new transfer starts with an empty log.
        NativeBridge.syncterm_clear_transfer_log();
        // Invoke blocks until the UI thread runs this, so the log is empty before the new poll
        // starts. Starting from a worker thread would wait on the UI thread.
        Dispatcher.UIThread.Invoke(() => LogLines.Clear());
        _transferStartTicks = Environment.TickCount64;
        _speedFileIndex = -1;
        _displayHighWater = 0;
        _skipped = false;
        _completedBytes = -1;
        _lastRawPosition = 0;
        _lastMovementTicks = 0;
        _stallAnnounced = false;
        _confirmWaitStartTicks = 0;
        _announcedFileSize = false;
        // StartPolling clears _zmodemReceive, so StartReceive sets it again only after this call.
        _zmodemReceive = false;
        // The previous poll is cancelled before its token source is replaced, so two polls never
        // write the same properties.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;
        // The poll runs off the UI thread and marshals its updates back with
        // Dispatcher.UIThread.Invoke.
        _ = Task.Run(() => PollTransferProgress(token), token);
    }

    private async Task PollTransferProgress(CancellationToken ct)
    {
        var progressBuf = new long[2];
        var fileNameBuf = new byte[512];
        var logBuf = new byte[16384];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var state = NativeBridge.syncterm_get_transfer_state();
                DrainTransferLog(logBuf);

                // Once the receive has seen a block of 8K, the title follows it.
                if (_zmodemReceive && NativeBridge.syncterm_zmodem_largest_rx_block() >= 8192)
                {
                    _zmodemReceive = false;
                    Dispatcher.UIThread.Invoke(() => ProtocolTitle = "ZMODEM 8K FILE TRANSFER");
                }

                // Fetch the filename every poll regardless of state, and fall back to the one the
                // transfer was started with only when no filename exists at all.
                int flen = NativeBridge.syncterm_get_transfer_filename(fileNameBuf, fileNameBuf.Length);
                // The name the transfer started with is used only when the protocol reports none.
                // A receive started through StartReceive may then show an empty name.
                var currentFileName = flen > 0 ? NativeBridge.GetNativeString(fileNameBuf, flen) : FileName;

                NativeBridge.syncterm_get_transfer_file_index(out int fileIndex, out int fileCount);
                // The counter shows only for more than one file. A single send clears any counter
                // left over.
                string counterText = fileCount > 1 ? $"({fileIndex}/{fileCount})" : string.Empty;

                NativeBridge.syncterm_get_transfer_progress(progressBuf);
                long rawCurrent = progressBuf[0];
                long callerTotal = progressBuf[1];
                // Speed runs off the raw meter: the high-water mark sits still whenever the
                // position rewinds, and would read a stalled transfer as a moving one.
                var speedDisplay = UpdateSpeed(fileIndex, rawCurrent, callerTotal);

                // The displayed bytes only ever rise. A resend from an earlier position puts the
                // raw counter back; redrawing that number as progress looked like the bar
                // jumping back, so the bar holds its place while the resend climbs back up to it.
                if (rawCurrent > _displayHighWater)
                    _displayHighWater = rawCurrent;
                var shown = _displayHighWater;

                // With no known total the bar stays at 0 and only the byte count is shown.
                double pct = callerTotal > 0 ? (shown / (double)callerTotal) * 100.0 : 0;
                var pctText = callerTotal > 0
                    ? $"{FormatBytes(shown)} of {FormatBytes(callerTotal)}"
                    : FormatBytes(shown);
                var percentDisplay = callerTotal > 0 ? $"{pct:F0}%" : string.Empty;

                AnnotateProgress(rawCurrent, shown, callerTotal, speedDisplay);

                // File name and path on separate lines, the path elided in the middle when it
                // is too long.
                var shortName = FileNameOnly(currentFileName);
                var pathDisplay = shortName == currentFileName ? string.Empty : ElidePath(currentFileName);

                Dispatcher.UIThread.Invoke(() =>
                {
                    FileName = shortName;
                    FilePath = currentFileName;
                    FilePathDisplay = pathDisplay;
                    FileCounter = counterText;
                    Progress = pct;
                    ProgressText = pctText;
                    BytesText = pctText;
                    PercentText = percentDisplay;
                    SpeedText = speedDisplay;
                });

                // Complete, Error and Cancelled end the poll. Every other value is treated as in
                // progress and is labelled by whether it is Receiving.
                var transferStatus = (TransferStatus)state;

                // Once the transfer has ended, give the protocol a moment to write its last
                // log lines before the result is reported.
                if (transferStatus is TransferStatus.Complete or TransferStatus.Error
                    or TransferStatus.Cancelled)
                {
                    // The 60 ms pause and second drain pick up log lines written after the state
                    // changed, so the final log is not missing its last lines. The token lets a
                    // cancel during the pause end the poll.
                    await Task.Delay(60, ct);
                    DrainTransferLog(logBuf);
                }

                switch (transferStatus)
                {
                    case TransferStatus.Complete:
                    {
                        // A skip counts as "skipped by the board" only when the protocol also
                        // reported 0 bytes. A skip after some bytes arrived still reads as
                        // complete.
                        var skippedAll = _skipped && _completedBytes == 0;
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            StatusText = skippedAll ? "Skipped by the board" : "Transfer complete";
                            SpeedText = FormatAverageSpeed();
                            Progress = 100;
                            PercentText = "100%";
                            if (callerTotal > 0)
                                BytesText = FormatBytes(callerTotal) + " of " + FormatBytes(callerTotal);
                            AppendLogEntry(new TransferLogEntry("S",
                                $"Finished in {FormatDuration(Environment.TickCount64 - _transferStartTicks)} - average {FormatAverageSpeed()}"));
                            IsTransferring = false;
                            TransferCompleted?.Invoke();
                            StartAutoClose(skippedAll ? "Skipped by the board" : "Transfer complete");
                        });
                        return;
                    }

                    case TransferStatus.Error:
                    {
                        var errBuf = new byte[1024];
                        int errLen = NativeBridge.syncterm_get_transfer_error(errBuf, errBuf.Length);
                        string errorMsg = errLen > 0
                            ? NativeBridge.GetNativeString(errBuf, errLen)
                            : "Transfer error";
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            StatusText = errorMsg;
                            IsTransferring = false;
                            TransferFailed?.Invoke(errorMsg);
                            StartAutoClose(errorMsg);
                        });
                        return;
                    }

                    case TransferStatus.Cancelled:
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            StatusText = "Cancelled";
                            IsTransferring = false;
                            TransferFailed?.Invoke("Cancelled");
                            StartAutoClose("Cancelled");
                        });
                        return;

                    default:
                        Dispatcher.UIThread.Invoke(() =>
                            StatusText = transferStatus == TransferStatus.Receiving ? "Receiving..." : "Sending...");
                        // A cancel during this delay ends the loop through
                        // OperationCanceledException.
                        await Task.Delay(200, ct);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation ends the loop apart from the three terminal states. Each
                // terminal state returns after reporting once.
                break;
            }
            catch
            {
                // A failed pass waits like any other before the next one.
                try
                {
                    await Task.Delay(200, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private string FormatAverageSpeed()
    {
        // The average runs from the first sample to the last 500 ms sample, not to now. Without a
        // usable span or byte delta, the last live speed text is kept.
        var span = Environment.TickCount64 - _speedStartTicks;
        if (_speedStartTicks == 0 || span <= 0) return SpeedText;
        var delta = _speedLastBytes - _speedStartBytes;
        if (delta <= 0) return SpeedText;
        // Example: 5,242,880 bytes over 10,000 ms gives 524288 B/s, shown as "512.0 KB/s avg".
        return FormatBytes(delta * 1000 / span) + "/s avg";
    }

    public void Dispose()
    {
        CancelAutoClose();
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    /// <summary>
    /// Shortens a long path by cutting out its middle, keeping the start and the file name.
    /// </summary>
    private static string ElidePath(string path, int max = 62)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= max)
            return path ?? string.Empty;

        var name = FileNameOnly(path);
        // Five characters are reserved for "/.../". Example: max 62 with a 20-character name keeps
        // the first 37 characters, cut back to the last separator. A name too long to leave room
        // is returned alone.
        int keep = Math.Max(0, max - name.Length - 5);
        if (keep <= 0)
            return name;

        var head = path.Substring(0, keep);
        int cut = head.LastIndexOfAny(new[] { '\\', '/' });
        // A separator at index 0 is not cut at, so a root-only head stays whole.
        if (cut > 0)
            head = head.Substring(0, cut);
        return head + "/.../" + name;
    }

    /// <summary>The part of a path after its last separator, or the path itself.</summary>
    private static string FileNameOnly(string path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;
        int sep = path.LastIndexOfAny(new[] { '\\', '/' });
        // A path ending in a separator has no name after it, so the whole path is returned.
        if (sep < 0 || sep >= path.Length - 1)
            return path;
        return path[(sep + 1)..];
    }

    /// <summary>
    /// "15.0 KB" rather than "15361 B": sizes are for reading.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        // Example: 15361 bytes gives "15.0 KB". Gigabytes show two decimals, the smaller units
        // one.
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    /// <summary>
    /// A transfer that stops moving without the counter reaching its end is worth saying so.
    /// Twelve seconds of no movement is the threshold for saying it.
    /// </summary>
    private const int StallNoticeMs = 12000;
    private long _lastRawPosition;
    private long _lastMovementTicks;
    private bool _stallAnnounced;

    /// <summary>
    /// Adds the app's own notes to the log from one poll's progress: a position that went back
    /// (a resend), a stall, the file size, and the wait for the receiver to confirm once all
    /// bytes are out.
    /// </summary>
    private void AnnotateProgress(long raw, long shown, long total, string speed)
    {
        var now = Environment.TickCount64;

        // The position went back by more than a block: the receiver asked for a resend.
        if (_lastRawPosition > 0 && raw > 0 && raw < _lastRawPosition - 1024)
            Dispatcher.UIThread.Invoke(() => AppendLogEntry(new TransferLogEntry("W",
                "Receiver rejected data - resending from " + FormatBytes(raw))));

        if (raw != _lastRawPosition)
        {
            _lastRawPosition = raw;
            _lastMovementTicks = now;
            _stallAnnounced = false;
        }
        else if (!_stallAnnounced && _lastMovementTicks > 0
                 && now - _lastMovementTicks >= StallNoticeMs
                 // Only a meter that stopped short of its end is a stall worth reporting.
                 && (total <= 0 || shown < total))
        {
            _stallAnnounced = true;
            Dispatcher.UIThread.Invoke(() => AppendLogEntry(new TransferLogEntry("W", $"No data moved for {(now - _lastMovementTicks) / 1000}s")));
        }

        if (total <= 0) return;
        if (!_announcedFileSize)
        {
            _announcedFileSize = true;
            AddLocalLine("File size: " + FormatBytes(total));
        }

        // The bar reaching the end is not the transfer being over: the receiver still has to
        // confirm. Say it once, and keep saying so while it lasts.
        if (shown < total)
        {
            _confirmWaitStartTicks = 0;
            return;
        }
        if (_confirmWaitStartTicks == 0)
        {
            _confirmWaitStartTicks = _lastConfirmNoticeTicks = now;
            AddLocalLine("All bytes sent - waiting for the receiver to confirm");
        }
        else if (now - _lastConfirmNoticeTicks >= ConfirmNoticeIntervalMs)
        {
            _lastConfirmNoticeTicks = now;
            AddLocalLine($"Still waiting for the receiver... ({(now - _confirmWaitStartTicks) / 1000}s)");
        }
    }

    private const int ConfirmNoticeIntervalMs = 15000;

    private long _confirmWaitStartTicks;
    private long _lastConfirmNoticeTicks;

    private bool _announcedFileSize;
    private bool _skipped;
    private long _speedStartTicks;
    private long _speedStartBytes;
    private long _speedLastTicks;
    private long _speedLastBytes;
    private double _speedCps;

    private void DrainTransferLog(byte[] buf)
    {
        int got = NativeBridge.syncterm_get_transfer_log(buf, buf.Length);
        if (got <= 0) return;

        // Built off-thread, then added on the UI thread in one go.
        var additions = new System.Collections.Generic.List<TransferLogEntry>();
        foreach (var raw in NativeBridge.GetNativeString(buf, got).Split('\n'))
        {
            // A line needs its level character plus at least one character of text. Blank and
            // one-character lines, including the empty piece after a trailing newline, are
            // skipped.
            if (raw.Length < 2) continue;

            // The first character of each line is its level.
            var level = raw[0];
            var message = raw[1..];

            // This test runs on the raw line, level character included, and _skipped stays set
            // until StartPolling clears it. Every later line of the same transfer is judged as
            // part of a skip.
            if (raw.Contains("File skipped by receiver", StringComparison.Ordinal))
                _skipped = true;

            // The byte count is read from the raw line before Prettify rewrites it, so
            // _completedBytes holds the protocol's own figure. The "Complete" case tests it
            // against zero to tell a skipped file from a delivered one.
            var done = CompleteWithBytes.Match(LeadingBytePosition.Replace(message, string.Empty));
            if (done.Success && long.TryParse(done.Groups[2].Value, out var doneBytes))
                _completedBytes = doneBytes;

            // The diagnostic channel bypasses Prettify on purpose.
            string display = level == 'G'
                ? message
                : Prettify(message);
            // Both rewrites compare against the Prettify output. If the matching FriendlyText
            // replacement or the "Transfer complete" wording changes, these checks stop matching.
            if (_skipped && display == "Receiver did not sign off, but the file was delivered")
                display = "Receiver did not sign off";
            // The protocol closes a skipped transfer with its normal end-of-transfer line, which
            // on a zero-byte send reads as having delivered something.
            if (_skipped && _completedBytes == 0 && display.StartsWith("Transfer complete", StringComparison.Ordinal))
                display = "Nothing sent: the board skipped the file (it may already have one by that name)";
            // An empty display means Prettify dropped the line.
            if (display.Length == 0) continue;
            additions.Add(new TransferLogEntry(level.ToString(), display));
        }

        if (additions.Count == 0) return;

        Dispatcher.UIThread.Invoke(() =>
        {
            foreach (var entry in additions)
                AppendLogEntry(entry);
        });
    }

    /// <summary>
    /// A repeat of the immediately preceding line is dropped. Matched on the full entry,
    /// level included: the same text at another level is not the same event.
    /// </summary>
    private void AppendLogEntry(TransferLogEntry entry)
    {
        var last = LogLines.Count > 0 ? LogLines[^1] : null;
        // Only the immediately preceding entry is compared, so repeated "Transferring..." lines
        // show once until another line comes in between.
        if (last is not null && last.Level == entry.Level && last.Text == entry.Text)
            return;
        LogLines.Add(entry);
        // The oldest entries are removed first, keeping the list at MaxLogLines.
        while (LogLines.Count > MaxLogLines)
            LogLines.RemoveAt(0);
    }

    /// <summary>
    /// An app-side note rather than anything the protocol emitted, tagged so the log's
    /// colours distinguish the two, and added on the UI thread.
    /// </summary>
    private void AddLocalLine(string text)
    {
        Dispatcher.UIThread.Invoke(() => AppendLogEntry(new TransferLogEntry("S", text)));
    }

    private static string FormatDuration(long ms)
    {
        // The hour and minute fields only show once that much time has elapsed
        var t = TimeSpan.FromMilliseconds(ms);
        if (t.TotalHours >= 1)
            return $"{(int)t.TotalHours}h {t.Minutes}m {t.Seconds}s";
        if (t.TotalMinutes >= 1)
            return $"{t.Minutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }

    // The protocol's raw chatter is turned into readable lines for the log: data-subpacket
    // clutter collapses, preamble lines are dropped, and known messages are reworded.
    private static readonly System.Text.RegularExpressions.Regex LeadingBytePosition
        = new("^\\d+\\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly (System.Text.RegularExpressions.Regex Pattern, string Replacement)[]
        FriendlyText =
        {
            (new("^ZMODEM session started for (\\w+).*$"), "Connected over $1"),
            (new("^Starting ZMODEM send: .*[\\\\/]([^\\\\/]+)$"), "Preparing to send $1"),
            (new("^Starting ZMODEM send: (.+)$"), "Preparing to send $1"),
            (new("^Sending ZRQINIT.*$"), "Requesting transfer"),
            (new("^zmodem_get_zrinit$"), "Waiting for the receiver"),
            (new(@"^Receiver requested mode \(0x[0-9A-Fa-f]+\):\s*(.+)$"), "Receiver options: $1"),
            (new(@"^Receiver requested mode.*$"), "Receiver options:"),
            (new("^Receiver specified buffer size of: (\\d+)$"), "Receiver buffer: $1 bytes"),
            (new("^Sending ZFILE frame.*$"), "Sending file details"),
            (new("^Purging data in receive buffer.*$"), "Clearing the receive buffer"),
            (new("^Received valid ZACK$"), "Acknowledged"),
            (new("^Back-channel traffic detected$"), "Receiver sent data back"),
            (new("^Unexpected back-channel data received: (.+)$"), "Receiver sent $1"),
            (new("^Sending End-of-File \\(ZEOF\\) frame$"), "End of file sent"),
            (new("^Sending ZNAK.*$"), "Requesting a resend"),
            (new("^Sending ZSKIP.*$"), "Skipping this file"),
            (new("^zmodem_get_zfin$"), "Closing the session"),
            (new("^Finishing Session \\(Sending ZFIN\\)$"), "Closing the session"),
            (new("^zmodem_recv_header frame: ZRINIT$"), "Receiver ready"),
            (new("^zmodem_recv_header frame: ZRPOS$"), "Receiver set the start position"),
            (new("^zmodem_recv_header frame: ZACK$"), "Acknowledged"),
            (new("^zmodem_recv_header frame: ZFIN$"), "Receiver closed the session"),
            (new("^zmodem_recv_header frame: ZCAN$"), "Receiver cancelled the transfer"),
            (new("^zmodem_recv_header frame: (\\w+)$"), "Received $1"),
            (new("^Whole file delivered \\(\\d+ bytes\\); waiting up to (\\d+) seconds.*$"), "File delivered - waiting up to $1s for the receiver to confirm"),
            (new("^No acknowledgement of ZEOF after (\\d+) seconds.*$"), "No confirmation after $1s - treating the file as delivered"),
            (new("^Treating transfer as complete.*$"), "The whole file was delivered"),
            (new(@"^Treating '(.+)' as complete.*$"), "$1 was delivered in full"),
            (new("^zmodem_recv_raw TIMEOUT \\((\\d+) seconds\\)$"), "Timed out after $1s waiting for the receiver"),
            (new("^zmodem_recv_header TIMEOUT$"), "Timed out waiting for a reply"),
            (new("^ERROR #(\\d+): TIMEOUT$"), "Error $1: timed out"),
            (new("^Transfer failed on receipt of: ZCAN$"), "The receiver cancelled the transfer"),
            (new("^Aborting receive$"), "Aborting"),
            (new("^ZMODEM send cancelled$"), "Transfer cancelled"),
            (new("^ZMODEM send failed$"), "Transfer failed"),
            (new("^ZMODEM receive cancelled$"), "Transfer cancelled"),
            (new("^Forcing Telnet binary mode.*$"), "Switched the link to binary mode"),
            (new("^Starting ZMODEM receive to: (.+)$"), "Receiving into $1"),
            (new("^Batch send file (\\d+)/(\\d+): (.+)$"), "File $1 of $2: $3"),
            (new("^Incoming: (.+?) \\(.*$"), "Incoming file: $1"),
            (new("^No ZFIN from the receiver.*$"), "Receiver did not sign off, but the file was delivered"),
            (new("^IDLE WATCHDOG: no transfer progress for (\\d+) seconds.*$"), "No progress for $1s - giving up"),
            (new(@"^Too many errors \((\d+)\).*$"), "Too many errors ($1) - giving up"),
            (new("^Falling back to 8-bit Checksum mode.*$"), "Falling back to 8-bit checksum"),
            (new("^Fetching YMODEM header block$"), "Reading the YMODEM header"),
            (new("^Sending YMODEM termination block$"), "Ending the batch"),
            (new("^Received YMODEM termination block$"), "Sender ended the batch"),
            (new("^No YMODEM header block after transfer.*$"), "No further files"),
            (new("^Sender is XMODEM, not YMODEM.*$"), "Sender is XMODEM, falling back"),
            (new("^No ACK after the YMODEM terminating block$"), "Receiver did not acknowledge the end of the batch"),
            (new("^Cancelled locally$"), "Cancelled"),
            (new("^Failed to open file: (.+?) - .*$"), "Could not open $1"),
            (new(@"^Sending ([^\s].*\.[A-Za-z0-9]{1,8})$"), "Transferring $1"),
        };

    private static readonly System.Text.RegularExpressions.Regex[] DroppedText =
    {
        new("^Calling zmodem_recv_files"),
        new(@"^Download directory (set to|not set|was not set)"),
        new(@"^.+ is an existing directory$"),
        new("^zmodem_recv_files returned"),
    };

    private static readonly System.Text.RegularExpressions.Regex CompleteWithBytes
        = new("^ZMODEM (send|receive) complete: (\\d+) bytes$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string Prettify(string raw)
    {
        // The dump prefixes a byte position ahead of each message; classification is done
        // on the text underneath it.
        var message = LeadingBytePosition.Replace(raw, string.Empty);

        // Data-subpacket and per-read progress lines carry no per-line information, so they
        // all read as one "Transferring..." line (repeats are dropped when appended).
        if (message.StartsWith("Progress:", StringComparison.Ordinal)
            || message.StartsWith("zmodem_send_from", StringComparison.Ordinal)
            || message.StartsWith("Sending ZDATA", StringComparison.Ordinal)
            || message.Contains("data subpacket", StringComparison.Ordinal))
            return "Transferring...";

        var withBytes = CompleteWithBytes.Match(message);
        if (withBytes.Success && long.TryParse(withBytes.Groups[2].Value, out var bytes))
        {
            var direction = withBytes.Groups[1].Value == "send" ? "sent" : "received";
            return $"Transfer complete - {FormatBytes(bytes)} {direction}";
        }

        // Lines to drop are checked before the rewrites, so a dropped line never reaches
        // FriendlyText.
        foreach (var dropped in DroppedText)
        {
            if (dropped.IsMatch(message))
                return string.Empty;
        }

        // The first matching pattern wins, so order matters. A specific pattern must come before a
        // broader one covering the same line, such as the "frame: (\w+)" catch-all or the
        // path-stripping send line.
        foreach (var (pattern, replacement) in FriendlyText)
        {
            if (pattern.IsMatch(message))
                return pattern.Replace(message, replacement);
        }

        // Unknown lines pass through without the position prefix.
        return message;
    }
}
