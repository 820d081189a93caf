/*
 * Plays terminal soundtrack media on four logical channels, driven by semicolon-separated
 * commands, and keeps a size-limited on-disk cache of downloaded files. HandleAudioCommand parses
 * each command and routes it to caching, playback, queueing, transport, volume and fade methods.
 * CacheFile feeds a bounded scheduler (PumpDownloads, RunDownload, RetryLater) that writes files
 * through DownloadAsync. Play waits for a missing file, then hands it to PlayMod for tracker
 * modules or to PlayStreaming for mp3/wav/ogg, and per-channel PlayGeneration counters let stale
 * delayed plays drop out. Tracker rendering, the about-screen music and the APC mixer push PCM
 * chunks into NativeBridge output channels from worker threads, and Dispose sets a flag that the
 * scheduler and these loops check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TERMinator.Linux.Models;

namespace TERMinator.Linux.Services;

public class AudioService : IDisposable {
    // Freshness checks use conditional requests; a 304 leaves the good cached file in place.
    private static readonly int[] RetryDelaysSec = { 30, 60, 120 };

    /// <summary>
    /// One scheduled fetch of a URL into the cache. Attempt is its only mutable member; RetryLater
    /// reads it to pick the next delay and then advances it.
    /// </summary>
    private sealed class DownloadJob {
        public DownloadJob(string url, string safeFilename, string targetFile, bool freshnessOnly) {
            Url = url;
            SafeFilename = safeFilename;
            TargetFile = targetFile;
            FreshnessOnly = freshnessOnly;
        }
        public string Url { get; }
        public string SafeFilename { get; }
        public string TargetFile { get; }
        /// <summary>
        /// Set when the target already existed at queue time: the request is conditional, failures
        /// are never retried, and the cache is not pruned afterwards.
        /// </summary>
        public bool FreshnessOnly { get; }
        public int Attempt;
    }

    /// <summary>
    /// RetryableFailure covers 5xx, 408, 429 and thrown exceptions; other non-success codes and
    /// oversize bodies are PermanentFailure.
    /// </summary>
    private enum DownloadResult { Done, RetryableFailure, PermanentFailure }

    /// <summary>
    /// Mutable state of one logical channel, read and written both by command handlers and by the
    /// monitor, render, fade and queue-delay tasks.
    /// </summary>
    private class AudioChannel {
        public CancellationTokenSource? FadeCts;
        public CancellationTokenSource? MonitorCts;
        public bool Playing;
        public bool IsPaused;
        public string? CurrentFilename;
        /// <summary>
        /// Advanced by every Play and by every StopChannel/StopAll; WaitAndPlay captures the value
        /// and gives up once it changes.
        /// </summary>
        public int PlayGeneration;
        /// <summary>
        /// Control value in 0..1; ToAmplitude turns it into the gain handed to the native side.
        /// </summary>
        public float Volume = 1.0f;
        
        /// <summary>
        /// Playlist of (filename, delay) entries, walked cyclically after the current track ends;
        /// QueueIndex points at the next entry.
        /// </summary>
        public List<(string filename, int delaySec)> Queue = new();
        public int QueueIndex;
        public CancellationTokenSource? QueueDelayCts;
    }

    /// <summary>
    /// Channels 0 to 3; every command clamps its channel number into this range. The about music
    /// and APC mixer use native bridge channels 5 and 6, which have no entry here.
    /// </summary>
    private readonly AudioChannel[] _channels = new AudioChannel[4];
    private const string CacheDirName = "soundtracks";
    
    /// <summary>
    /// Whitelist checked by SanitizeFilename. Video and image types may be cached and found by
    /// ResolveFile, but PlayInternal does not play them.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new() {
        ".mp3", ".wav", ".ogg", ".mod", ".s3m", ".xm", ".it", 
        ".mp4", ".m4v", ".webm", ".jpg", ".jpeg", ".png", ".gif", ".webp"
    };
    private static readonly HashSet<string> TrackerExtensions = new() { ".mod", ".s3m", ".xm", ".it" };
    private static readonly HashSet<string> AudioExtensions = new() { ".mp3", ".wav", ".ogg" };
    private static readonly HashSet<string> VideoExtensions = new() { ".mp4", ".m4v", ".webm" };
    private static readonly HashSet<string> ImageExtensions = new() { ".jpg", ".jpeg", ".png", ".gif", ".webp" };

    /// <summary>
    /// Only letters, digits, dot, underscore, hyphen and space; with no slash allowed, a name
    /// cannot point outside the cache directory.
    /// </summary>
    private static readonly Regex FilenameRegex = new(@"^[a-zA-Z0-9._\- ]+$");
    private const int MaxUrlLength = 2048;
    private const int MaxFilenameLength = 128;
    /// <summary>
    /// 50 MiB (52,428,800 bytes), checked against Content-Length and again against the running byte
    /// total.
    /// </summary>
    private const long MaxFileSize = 50 * 1024 * 1024;
    private const int DefaultCacheLimitMb = 250;
    /// <summary>
    /// Stall timeout in milliseconds, re-armed after every chunk read rather than bounding the
    /// whole transfer.
    /// </summary>
    private const int DownloadTimeoutMs = 15000;
    private const float MasterGain = 0.85f;
    private const int ChannelCount = 4;

    private readonly string _cacheDir;
    private readonly HttpClient _httpClient;
    private readonly SettingsService _settingsService;
    private readonly object _dlLock = new();
    private bool _disposed;

    // --- Bounded download scheduler --------------------------------------
    // At most MaxConcurrentDownloads cache downloads run at once. Missing files are
    // fetched before freshness re-checks, and a consumer that actually needs a missing
    // sound may jump its file ahead of the queue.
    private const int MaxConcurrentDownloads = 4;
    /// <summary>
    /// How long Play polls for a missing file: 60 s when the scheduler holds or can rebuild a job
    /// for it, 10 s when no URL was ever recorded.
    /// </summary>
    private const int PendingPlayWaitMs = 60000;
    private const int UnknownPlayWaitMs = 10000;
    /// <summary>
    /// Missing files wait in _missingQueue and existing files awaiting a freshness check in
    /// _freshnessQueue; PumpDownloads drains the first before the second.
    /// </summary>
    private readonly LinkedList<DownloadJob> _missingQueue = new();
    private readonly LinkedList<DownloadJob> _freshnessQueue = new();
    /// <summary>
    /// Names that are queued, running or waiting for a retry; a second cache request for such a
    /// name is ignored.
    /// </summary>
    private readonly HashSet<string> _queuedDownloads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last URL seen for each name, kept after its job ends so RequestDownloadNow can rebuild a
    /// job, for example after pruning deleted the file.
    /// </summary>
    private readonly Dictionary<string, string> _urlByFilename = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Jobs between a failed attempt and their retry delay, keyed by filename.
    /// </summary>
    private readonly Dictionary<string, DownloadJob> _retryWaiting = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of running downloads, changed only under _dlLock: raised in PumpDownloads and lowered
    /// in RunDownload's finally block.
    /// </summary>
    private int _activeDownloads;
    /// <summary>
    /// Display name to sanitized cache filename, filled by cache commands and consulted by Play and
    /// ResolveFile.
    /// </summary>
    private readonly Dictionary<string, string> _displayNameMap = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cancellation and task of the channel 0 tracker render loop; StopChannelInternal(0) cancels
    /// it and waits for it.
    /// </summary>
    private CancellationTokenSource? _modRenderCts;
    private Task? _modRenderTask;

    // Analyzer snapshot polling (~23 ms, ~44 Hz) for streamed playback on channel 0.
    private Timer? _analyzerTimer;

    // --- About screen music --------------------------------------
    private const string AboutMusicResource = "avares://TERMinator/Assets/Music/ELYSIUM.MOD";
    private const float AboutMusicGain = 0.4f;
    private const int AboutMusicChannel = 5;
    private const int AboutMusicChunkFrames = 4096;
    private readonly object _aboutLock = new();
    /// <summary>
    /// Identity token of the running about-music loop, or null. The loop keeps running only while
    /// this field still holds its own token.
    /// </summary>
    private object? _aboutPlayback;
    /// <summary>
    /// Raised for the duration of a PlayMod load so PlayAboutMusic does not start the shared
    /// tracker in the middle of one.
    /// </summary>
    private int _modLoadsPending;

    // --- Native APC audio --------------------------------------
    private const int SyncTermAudioChannel = 6;
    private const int SyncTermAudioChunkFrames = 1024;
    private Task? _syncTermAudioTask;
    /// <summary>
    /// Static and shared by every instance; guarded by locking the list itself.
    /// </summary>
    private static readonly List<TraceAudioStream> _traceStreams = new();

    public AudioAnalyzer AudioAnalyzer { get; } = new();



    /// <summary>
    /// Reads and writes channel 0 only; values are clamped to 0..1 before use.
    /// </summary>
    public float Volume {
        get => _channels[0].Volume;
        set => ApplyVolume(Math.Clamp(value, 0f, 1f), 0);
    }

    /// <summary>
    /// All four channels start at the saved ModPlayerVolume.
    /// </summary>
    public AudioService(SettingsService settingsService) {
        _settingsService = settingsService;
        float vol = settingsService.Settings.ModPlayerVolume;
        _cacheDir = Path.Combine(AppSettings.GetAppDataDir(), CacheDirName);
        Directory.CreateDirectory(_cacheDir);

        // Per-request timeouts come from the CancellationToken passed to each request.
        // The client timeout is disabled so the token can tell a stalled transfer apart
        // from one that is still making progress, and safely cancel a slower mirror.
        _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        for (int i = 0; i < 4; i++) {
            _channels[i] = new AudioChannel { Volume = vol };
        }

        // First tick after 100 ms, then every 23 ms on a thread-pool thread.
        _analyzerTimer = new Timer(PollAnalyzerSnapshot, null, dueTime: 100, period: 23);
    }

    public bool IsPlaying => _channels[0].Playing;

    /// <summary>
    /// BellVolume is on a 0 to 10 scale: a setting of 7 plays at 0.7, and anything above 10 is
    /// clamped to 1.
    /// </summary>
    public void PlayBell() {
        if (!_settingsService.Settings.PlayBellSound) return;
        var settings = _settingsService.Settings;
        float vol = Math.Clamp(settings.BellVolume / 10f, 0f, 1f);
        App.BellService.PlayBell(settings.BellSoundIndex, vol);
    }

    /// <summary>
    /// Dispatch SyncTERM audio commands (play/stop/queue/seek/pause/resume/volume/fade/cache).
    /// Returns true if command was handled.
    /// </summary>
    public bool HandleAudioCommand(string command) {
        if (!_settingsService.Settings.SoundtrackEnabled) return true; // Swallow command silently

        // We split by semicolon
        var parts = command.Split(';');
        if (parts.Length == 0) return true;
        // Only the command name is case-insensitive; numeric arguments go through TryParse, and an
        // unparsable optional channel means either channel 0 or all four channels, depending on
        // the command.
        var cmd = parts[0].ToLowerInvariant();

        try {
            switch (cmd) {
                case "cache":
                    if (parts.Length >= 3) CacheFile(parts[1], parts[2]);
                    break;
                // Form play;name[;loop][;channel]: "play;theme.mod;1" loops on channel 0. Clearing
                // the queue and cancelling any pending queue delay first makes an explicit play
                // replace the channel's playlist.
                case "play": {
                    if (parts.Length < 2) break;
                    bool loop = parts.Length >= 3 && parts[2] == "1";
                    int playChannel = 0;
                    if (parts.Length >= 4 && int.TryParse(parts[3], out int playCh)) playChannel = Math.Clamp(playCh, 0, 3);
                    var ch = _channels[playChannel];
                    ch.Queue.Clear();
                    ch.QueueIndex = 0;
                    ch.QueueDelayCts?.Cancel();
                    ch.QueueDelayCts = null;
                    Play(parts[1], loop, playChannel);
                    break;
                }
                // Form queue;name;channel;delay, all four parts required. An unparsable channel
                // means 0, an unparsable delay means 3 s, and a negative delay means 0. Entries
                // only start once the current track ends.
                case "queue": {
                    if (parts.Length < 4) break;
                    int qChannel = 0;
                    if (int.TryParse(parts[2], out int qCh)) qChannel = Math.Clamp(qCh, 0, 3);
                    int delaySec = 3;
                    if (int.TryParse(parts[3], out int ds)) delaySec = Math.Max(0, ds);
                    _channels[qChannel].Queue.Add((parts[1], delaySec));
                    break;
                }
                case "stop":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int stopCh)) {
                        StopChannel(Math.Clamp(stopCh, 0, 3));
                    } else {
                        StopAll();
                    }
                    break;
                case "pause":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int pCh)) Pause(Math.Clamp(pCh, 0, 3));
                    else for (int i = 0; i < 4; i++) Pause(i);
                    break;
                case "resume":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int rCh)) Resume(Math.Clamp(rCh, 0, 3));
                    else for (int i = 0; i < 4; i++) Resume(i);
                    break;
                // "volume;50;2" sets channel 2 to 50%, while "volume;50" sets all four channels.
                case "volume":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int volPercent)) {
                        if (parts.Length >= 3 && int.TryParse(parts[2], out int volCh)) 
                            SetVolume(volPercent, Math.Clamp(volCh, 0, 3));
                        else 
                            for (int i = 0; i < 4; i++) SetVolume(volPercent, i);
                    }
                    break;
                // Form fade;targetPercent;durationMs[;channel]; without a channel, all four
                // channels fade in parallel.
                case "fade":
                    if (parts.Length >= 3 && int.TryParse(parts[1], out int targetVol) && long.TryParse(parts[2], out long durationMs)) {
                        if (parts.Length >= 4 && int.TryParse(parts[3], out int fadeCh))
                            Fade(targetVol, durationMs, Math.Clamp(fadeCh, 0, 3));
                        else
                            for (int i = 0; i < 4; i++) Fade(targetVol, durationMs, i);
                    }
                    break;
                case "seek":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int seekMs)) {
                        int seekCh = 0;
                        if (parts.Length >= 3 && int.TryParse(parts[2], out int sCh)) seekCh = Math.Clamp(sCh, 0, 3);
                        Seek(seekMs, seekCh);
                    }
                    break;
                // The only path that reports a command as not handled; exceptions thrown by
                // handlers are caught and the command still counts as handled.
                default:
                    return false; // Unknown command
            }
        } catch (Exception) {
        }
        return true;
    }

    // --- Downloads --------------------------------------

    // Queue a file for the cache. Non-blocking: the file is fetched on a worker
    // without disturbing playback. A file already on disk is only re-checked for
    // freshness against the local copy.
    private void CacheFile(string url, string displayName) {
        // The cache name comes from the last segment of the URL path, not from displayName: a path
        // ending in /music/theme.mod caches as theme.mod. An invalid URL or disallowed name drops
        // the command.
        string safeFilename;
        if (!IsValidUrl(url)) return;
        try {
            string uriFilename = Path.GetFileName(new Uri(url).AbsolutePath);
            safeFilename = SanitizeFilename(uriFilename) ?? throw new Exception();
        } catch { return; }

        // The display name mapping is updated even when the file is already queued.
        if (!string.IsNullOrEmpty(displayName))
            _displayNameMap[displayName] = safeFilename;

        string targetFile = Path.Combine(_cacheDir, safeFilename);
        bool fileExists = File.Exists(targetFile);
        lock (_dlLock) {
            // The URL is recorded before the duplicate check, so a later RequestDownloadNow uses
            // the most recent URL for this name.
            _urlByFilename[safeFilename] = url;
            if (!_queuedDownloads.Add(safeFilename)) return;
            var job = new DownloadJob(url, safeFilename, targetFile, freshnessOnly: fileExists);
            (fileExists ? _freshnessQueue : _missingQueue).AddLast(job);
        }
        PumpDownloads();
    }

    /// <summary>
    /// Starts queued jobs until four are running, taking missing files first. It is called after
    /// every enqueue and every completion, so freed slots are refilled.
    /// </summary>
    private void PumpDownloads() {
        lock (_dlLock) {
            while (!_disposed && _activeDownloads < MaxConcurrentDownloads) {
                var queue = _missingQueue.Count > 0 ? _missingQueue : _freshnessQueue;
                if (queue.Count == 0) break;
                var job = queue.First!.Value;
                queue.RemoveFirst();
                _activeDownloads++;
                // The job runs on the thread pool outside the lock; RunDownload's finally block
                // gives the slot back.
                _ = Task.Run(() => RunDownload(job));
            }
        }
    }

    private async Task RunDownload(DownloadJob job) {
        var retryable = false;
        try {
            retryable = await DownloadAsync(job) == DownloadResult.RetryableFailure;
        } catch (OperationCanceledException) {
            retryable = true; // stall timeout
        } catch (Exception) {
            retryable = true;
        } finally {
            // Freshness jobs never retry because a usable copy is already on disk.
            bool retry = retryable && !job.FreshnessOnly
                && job.Attempt < RetryDelaysSec.Length && !_disposed;
            lock (_dlLock) {
                _activeDownloads--;
                // A job awaiting retry keeps its name in _queuedDownloads, so duplicates stay
                // suppressed and IsDownloadPending stays true while it waits.
                if (retry) _retryWaiting[job.SafeFilename] = job;
                else _queuedDownloads.Remove(job.SafeFilename);
            }
            if (retry) _ = RetryLater(job);
            PumpDownloads();
        }
    }

    /// <summary>
    /// First failure: Attempt 0 selects 30 s and becomes 1; the next failure selects 60 s, and so
    /// on.
    /// </summary>
    private async Task RetryLater(DownloadJob job) {
        int delay = RetryDelaysSec[job.Attempt];
        job.Attempt++;
        int expectedAttempt = job.Attempt;
        await Task.Delay(TimeSpan.FromSeconds(delay)).ConfigureAwait(false);
        lock (_dlLock) {
            // If RequestDownloadNow already pulled the job out of _retryWaiting, Remove fails here
            // and this delayed retry does nothing, so the job is not queued twice.
            if (_disposed || job.Attempt != expectedAttempt
                || !_retryWaiting.Remove(job.SafeFilename)) return;
            _missingQueue.AddLast(job);
        }
        PumpDownloads();
    }

    private bool IsDownloadPending(string safeFilename) {
        lock (_dlLock) return _queuedDownloads.Contains(safeFilename);
    }

    /// <summary>
    /// Returns false only when no URL was ever recorded for the name. Otherwise the file's job goes
    /// to the head of the missing queue, is left running, or is rebuilt from its last URL.
    /// </summary>
    private bool RequestDownloadNow(string safeFilename) {
        lock (_dlLock) {
            for (var node = _missingQueue.First; node != null; node = node.Next) {
                if (!string.Equals(node.Value.SafeFilename, safeFilename, StringComparison.OrdinalIgnoreCase)) continue;
                _missingQueue.Remove(node);
                _missingQueue.AddFirst(node);
                return true;
            }
            // A job waiting on its backoff skips the rest of the delay; its Attempt count stays as
            // RetryLater left it.
            if (_retryWaiting.Remove(safeFilename, out var retryJob)) {
                _missingQueue.AddFirst(retryJob);
            } else {
                // Still tracked but neither in the missing queue nor in retry wait, meaning
                // running or waiting for a freshness check; it is left where it is.
                if (_queuedDownloads.Contains(safeFilename)) return true;
                if (!_urlByFilename.TryGetValue(safeFilename, out var url)) return false;
                _queuedDownloads.Add(safeFilename);
                _missingQueue.AddFirst(new DownloadJob(url, safeFilename,
                    Path.Combine(_cacheDir, safeFilename), freshnessOnly: false));
            }
        }
        PumpDownloads();
        return true;
    }

    private async Task<DownloadResult> DownloadAsync(DownloadJob job) {
        string url = job.Url;
        string safeFilename = job.SafeFilename;
        string targetFile = job.TargetFile;

        // Stall timeout for the transfer, re-armed on every chunk.
        using var stall = new CancellationTokenSource(DownloadTimeoutMs);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The local mtime is normally the server's Last-Modified from the previous download, so
        // the server compares against its own timestamp.
        if (job.FreshnessOnly)
            request.Headers.IfModifiedSince =
                new DateTimeOffset(File.GetLastWriteTimeUtc(targetFile));

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // and the size limit can stop it early.
        using var response = await _httpClient.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, stall.Token);

        if (job.FreshnessOnly && response.StatusCode == HttpStatusCode.NotModified)
            return DownloadResult.Done; // cached copy is up to date

        // For example, 503 or 429 is retried later, while 404 or 403 is given up on for this
        // session.
        if (!response.IsSuccessStatusCode) {
            var code = (int)response.StatusCode;
            return code >= 500 || code == 408 || code == 429
                ? DownloadResult.RetryableFailure // transient: retry with backoff
                : DownloadResult.PermanentFailure; // deleted/private: stop retrying this session
        }

        // A missing Content-Length makes this comparison false, so the counted loop below enforces
        // the limit instead.
        if (response.Content.Headers.ContentLength > MaxFileSize)
            return DownloadResult.PermanentFailure;

        // The body is written to a .tmp file that pruning and size totals skip, and it reaches the
        // final name only through the move below.
        var tempFile = Path.Combine(_cacheDir, safeFilename + ".tmp");
        long totalBytes = 0;
        bool complete = false;
        try {
            await using (var stream = await response.Content.ReadAsStreamAsync(stall.Token))
            await using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[65536];
                while (true) {
                    stall.CancelAfter(DownloadTimeoutMs); // progress re-arms the timeout
                    int bytesRead = await stream.ReadAsync(buffer, stall.Token);
                    if (bytesRead == 0) break;
                    totalBytes += bytesRead;
                    // Returning here goes through finally, which deletes the partial temp file.
                    if (totalBytes > MaxFileSize) return DownloadResult.PermanentFailure;
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), stall.Token);
                }
            }
            File.Move(tempFile, targetFile, overwrite: true);
            complete = true;
            // Record the server's timestamp as the file's mtime: the next freshness check
            // then compares byte-identical values instead of depending on a round trip.
            if (response.Content.Headers.LastModified is { } lastModified) {
                try { File.SetLastWriteTimeUtc(targetFile, lastModified.UtcDateTime); }
                catch { /* mtime refinement only; a 200 re-downloads next session */ }
            }
        } finally {
            // Abandoned/partial temp files must never accumulate in the cache.
            if (!complete) { try { File.Delete(tempFile); } catch { } }
        }

        // Only a newly fetched file can grow the cache, so only that case prunes.
        if (!job.FreshnessOnly) PruneCache();
        return DownloadResult.Done;
    }

    // --- Playback ---------------------------------------

    private void Play(string filename, bool loop, int channel = 0) {
        // The generation is advanced before any early return, so an older WaitAndPlay on this
        // channel is abandoned even if this call plays nothing.
        var ch = _channels[channel];
        int gen = ++ch.PlayGeneration;

        if (_displayNameMap.TryGetValue(filename, out var mappedName)) {
            filename = mappedName;
        }

        // A name with no allowed extension, such as "theme", fails sanitizing and is looked up in
        // the cache as theme plus each allowed extension.
        string? safeFilename = SanitizeFilename(filename);
        if (safeFilename == null) {
            safeFilename = FindCachedFile(filename);
            if (safeFilename == null) return;
        }

        string fullPath = Path.Combine(_cacheDir, safeFilename);

        // A missing file gets its download moved ahead, then is polled for in the background
        // instead of blocking the caller.
        if (!File.Exists(fullPath)) {
            int waitMs = RequestDownloadNow(safeFilename)
                ? PendingPlayWaitMs : UnknownPlayWaitMs;
            _ = WaitAndPlay(fullPath, safeFilename, loop, channel, gen, waitMs);
            return;
        }

        PlayInternal(fullPath, safeFilename, loop, channel);
    }

    /// <summary>
    /// Polls every 250 ms until the file appears, the channel's generation moves on, the service is
    /// disposed, or waitMs runs out.
    /// </summary>
    private async Task WaitAndPlay(string file, string safeFilename, bool loop, int channel, int generation, int waitMs) {
        long started = Environment.TickCount64;
        while (Environment.TickCount64 - started < waitMs) {
            await Task.Delay(250);
            if (_disposed) return;
            if (_channels[channel].PlayGeneration != generation) return;

            if (File.Exists(file)) {
                // Checked again so a Play that raced in during the existence check wins.
                if (_channels[channel].PlayGeneration == generation) {
                    PlayInternal(file, safeFilename, loop, channel);
                }
                return;
            }
            // A known download is given up on once it leaves the queue; the
            // shorter window only covers the unknown-filename fallback.
            if (!IsDownloadPending(safeFilename) && waitMs == PendingPlayWaitMs)
                return; // Download exhausted its retries or vanished
        }
    }

    /// <summary>
    /// Only matches files already on disk; when several extensions exist for one base name, the
    /// first in the set's enumeration order wins.
    /// </summary>
    private string? FindCachedFile(string baseName) {
        if (string.IsNullOrEmpty(baseName) || baseName.Length > MaxFilenameLength) return null;
        foreach (var ext in AllowedExtensions) {
            var candidate = baseName + ext;
            if (SanitizeFilename(candidate) != null && File.Exists(Path.Combine(_cacheDir, candidate))) {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Stops the channel first, so a video, an image, or a tracker on channels 1 to 3 leaves the
    /// channel silent and returns without marking it playing.
    /// </summary>
    private void PlayInternal(string file, string safeFilename, bool loop, int channel) {
        var ch = _channels[channel];
        
        StopChannelInternal(channel);

        string ext = Path.GetExtension(safeFilename).ToLowerInvariant();
        if (VideoExtensions.Contains(ext) || ImageExtensions.Contains(ext)) return;

        if (TrackerExtensions.Contains(ext)) {
            if (channel != 0) return; // Tracker player only supports channel 0
            PlayMod(file, loop);
        } else if (AudioExtensions.Contains(ext)) {
            PlayStreaming(file, loop, channel);
        }

        ch.CurrentFilename = safeFilename;
        ch.Playing = true;
        ch.IsPaused = false;
    }

    /// <summary>
    /// Takes a full path instead of a cache name, does not sanitize it or advance PlayGeneration,
    /// and never loops.
    /// </summary>
    public void PlayFile(string filePath) {
        StopChannelInternal(0);
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (TrackerExtensions.Contains(ext)) {
            PlayMod(filePath, loop: false);
        } else if (AudioExtensions.Contains(ext)) {
            PlayStreaming(filePath, loop: false, 0);
        }
        _channels[0].CurrentFilename = Path.GetFileName(filePath);
        _channels[0].Playing = true;
        _channels[0].IsPaused = false;
    }

    private void PlayMod(string filePath, bool loop) {
        // Tracker player is process-global: only the about-screen music is stopped
        // here, the other channels keep playing.
        System.Threading.Interlocked.Increment(ref _modLoadsPending);
        StopAboutMusic();
        var ch = _channels[0];
        // A return value of 1 means the native tracker accepted the file.
        bool loaded = NativeBridge.syncterm_mod_load(filePath) == 1;
        if (!loaded) {
            System.Threading.Interlocked.Decrement(ref _modLoadsPending);
            return;
        }

        // Bridge channel 0 runs at unity gain and the channel volume is applied inside the
        // tracker; ApplyVolume follows the same split while the tracker plays.
        NativeBridge.audio_bridge_set_volume(0, 1.0f);
        NativeBridge.syncterm_mod_set_volume(ToAmplitude(ch.Volume));

        _modRenderCts = new CancellationTokenSource();
        var ct = _modRenderCts.Token;

        // Render loop: pull up to 4096 stereo frames, feed them to the analyzer, and queue them.
        // When the bridge refuses a chunk, the same chunk is offered again after 20 ms.
        _modRenderTask = Task.Run(() => {
            const int FramesPerChunk = AboutMusicChunkFrames;
            // Interleaved stereo, so two shorts per frame.
            var pcm = new short[FramesPerChunk * 2];
            int pendingFrames = 0;
            
            while (!ct.IsCancellationRequested) {
                if (pendingFrames == 0) {
                    int rendered = NativeBridge.syncterm_mod_get_pcm(pcm, FramesPerChunk);
                    if (rendered <= 0) {
                        // A looping track restarts at once instead of draining the output.
                        if (loop) {
                            NativeBridge.syncterm_mod_restart();
                            continue;
                        }

                        // Reached end of track.
                        // Wait for audio bridge to play out all pending queued chunks:
                        while (!ct.IsCancellationRequested && NativeBridge.audio_bridge_is_playing(0) != 0) {
                            Thread.Sleep(20);
                        }
                        if (ct.IsCancellationRequested) return;

                        ch.Playing = false;
                        ch.CurrentFilename = null;
                        AudioAnalyzer.Reset();
                        // A finished track advances the channel queue, if it has any entries.
                        PlayNextFromQueue(0);
                        return;
                    }

                    AudioAnalyzer.FeedPcm(pcm, rendered);
                    pendingFrames = rendered;
                }

                // Chunks are queued as 44,100 Hz, two-channel PCM.
                int queued = NativeBridge.audio_bridge_queue_pcm(0, pcm, pendingFrames, 44100, 2);

                if (queued == 1) {
                    pendingFrames = 0;
                } else {
                    Thread.Sleep(20);
                }
            }
        }, ct);

        // Lowered only after _modRenderTask is assigned, so PlayAboutMusic's check of the render
        // task takes over from the counter.
        System.Threading.Interlocked.Decrement(ref _modLoadsPending);
    }

    /// <summary>
    /// The native bridge decodes and plays the file itself. After a 500 ms grace period, a monitor
    /// polls every 250 ms and advances the queue once the bridge reports the channel idle.
    /// </summary>
    private void PlayStreaming(string filePath, bool loop, int channel) {
        var ch = _channels[channel];
        NativeBridge.audio_bridge_set_volume(channel, ToAmplitude(ch.Volume));
        NativeBridge.audio_bridge_play_file(channel, filePath, loop ? 1 : 0);

        // Cancels the previous monitor so only one watches the channel.
        ch.MonitorCts?.Cancel();
        ch.MonitorCts = new CancellationTokenSource();
        var ct = ch.MonitorCts.Token;
        _ = Task.Run(async () => {
            await Task.Delay(500, ct);
            while (!ct.IsCancellationRequested) {
                int playing = NativeBridge.audio_bridge_is_playing(channel);
                if (playing == 0) {
                    ch.Playing = false;
                    ch.CurrentFilename = null;
                    PlayNextFromQueue(channel);
                    break;
                }
                await Task.Delay(250, ct);
            }
        }, ct);
    }

    /// <summary>
    /// Same as StopChannel on each channel, followed by an analyzer reset.
    /// </summary>
    public void StopAll() {
        for (int i = 0; i < 4; i++) {
            _channels[i].FadeCts?.Cancel();
            _channels[i].FadeCts = null;
            _channels[i].Queue.Clear();
            _channels[i].QueueIndex = 0;
            _channels[i].QueueDelayCts?.Cancel();
            _channels[i].QueueDelayCts = null;
            _channels[i].PlayGeneration++;
            StopChannelInternal(i);
        }
        AudioAnalyzer.Reset();
    }

    /// <summary>
    /// The public stop clears the playlist, cancels fades and queue delays, and advances the
    /// generation. StopChannelInternal leaves those alone so PlayInternal can switch tracks without
    /// losing the queue.
    /// </summary>
    public void StopChannel(int channel) {
        _channels[channel].FadeCts?.Cancel();
        _channels[channel].FadeCts = null;
        _channels[channel].Queue.Clear();
        _channels[channel].QueueIndex = 0;
        _channels[channel].QueueDelayCts?.Cancel();
        _channels[channel].QueueDelayCts = null;
        _channels[channel].PlayGeneration++;
        StopChannelInternal(channel);
    }

    private void StopChannelInternal(int channel) {
        var ch = _channels[channel];
        ch.MonitorCts?.Cancel();
        ch.MonitorCts = null;

        if (channel == 0) {
            _modRenderCts?.Cancel();
            // Waits up to 1 s for the render loop to exit before the native tracker is stopped
            // below.
            try { _modRenderTask?.Wait(TimeSpan.FromMilliseconds(1000)); } catch { }
            _modRenderCts = null;
            _modRenderTask = null;
        }

        NativeBridge.audio_bridge_stop(channel);
        if (channel == 0) {
            NativeBridge.syncterm_mod_stop();
            AudioAnalyzer.Reset();
        }

        ch.Playing = false;
        ch.IsPaused = false;
        ch.CurrentFilename = null;
    }

    /// <summary>
    /// Plays queue entries cyclically without looping: with three entries the order is 0, 1, 2, 0,
    /// and so on. Each entry waits its delay first, and the wait is cancelled by a later queue step
    /// or a stop.
    /// </summary>
    private void PlayNextFromQueue(int channel) {
        var ch = _channels[channel];
        if (ch.Queue.Count == 0) return;
        var (filename, delaySec) = ch.Queue[ch.QueueIndex];
        ch.QueueIndex = (ch.QueueIndex + 1) % ch.Queue.Count;

        ch.QueueDelayCts?.Cancel();
        ch.QueueDelayCts = new CancellationTokenSource();
        var token = ch.QueueDelayCts.Token;
        _ = Task.Run(async () => {
            try {
                if (delaySec > 0) await Task.Delay(delaySec * 1000, token);
                if (!token.IsCancellationRequested) Play(filename, false, channel);
            } catch (OperationCanceledException) { }
        }, token);
    }

    // --- Transport controls -------------------------------------

    private void Pause(int channel) {
        var ch = _channels[channel];
        // Pausing a stopped or already paused channel does nothing, so repeated pause commands are
        // harmless.
        if (!ch.Playing || ch.IsPaused) return;
        NativeBridge.audio_bridge_pause(channel);
        ch.IsPaused = true;
    }

    private void Resume(int channel) {
        var ch = _channels[channel];
        if (!ch.IsPaused) return;
        NativeBridge.audio_bridge_resume(channel);
        ch.IsPaused = false;
    }

    private void Seek(int positionMs, int channel) {
        // Negative positions are clamped to 0.
        int ms = Math.Max(0, positionMs);
        try {
            // The tracker on channel 0 seeks in the native player.
            if (channel == 0 && NativeBridge.syncterm_mod_is_playing() != 0) {
                NativeBridge.syncterm_mod_seek(ms);
                // Drop chunks queued before the seek unless paused:
                if (!_channels[0].IsPaused)
                    NativeBridge.audio_bridge_stop(0);
            } else {
                NativeBridge.audio_bridge_seek(channel, ms);
            }
        } catch (Exception) { }
    }

    // --- Volume & Fading ------------------------------------------

    private void SetVolume(int volumePercent, int channel) =>
        ApplyVolume(Math.Clamp(volumePercent, 0, 100) / 100f, channel);

    /// <summary>
    /// Stores the clamped value, then routes the gain to the tracker when channel 0 is playing a
    /// module. While the about music owns the tracker, it goes to the bridge channel instead.
    /// </summary>
    private void ApplyVolume(float vol, int channel) {
        var ch = _channels[channel];
        ch.Volume = Math.Clamp(vol, 0f, 1f);
        float amplitude = ToAmplitude(ch.Volume);
        try {
            if (channel == 0 && NativeBridge.syncterm_mod_is_playing() != 0 && !AboutMusicPlaying) {
                NativeBridge.syncterm_mod_set_volume(amplitude);
            } else {
                NativeBridge.audio_bridge_set_volume(channel, amplitude);
            }
        } catch (Exception) { }
    }

    // Map a 0-1 control value to output amplitude. The constant headroom (0.85)
    // keeps a max-volume track below full scale.
    private static float ToAmplitude(float linear) {
        if (linear <= 0f) return 0f;
        return Math.Min(linear * MasterGain, 1f);
    }

    /// <summary>
    /// Example: 2000 ms gives 40 steps of 50 ms; going from 1.0 to 0.2 lowers volume by 0.02 per
    /// step. Fades shorter than 100 ms take one step, and fades over 10 s are capped at 200 longer
    /// steps.
    /// </summary>
    private void Fade(int targetVolPercent, long durationMs, int channel) {
        if (durationMs <= 0) {
            SetVolume(targetVolPercent, channel);
            return;
        }

        var ch = _channels[channel];
        ch.FadeCts?.Cancel();
        ch.FadeCts = new CancellationTokenSource();
        var ct = ch.FadeCts.Token;
        _ = Task.Run(async () => {
            float targetVol = Math.Clamp(targetVolPercent, 0, 100) / 100f;
            // Captured when the task starts, so a fade that interrupts another continues from
            // wherever that one stopped.
            float startVol = ch.Volume;
            int steps = (int)Math.Clamp(durationMs / 50, 1L, 200L);
            long stepDelay = durationMs / steps;
            float volStep = (targetVol - startVol) / steps;
            for (int i = 1; i <= steps; i++) {
                if (ct.IsCancellationRequested) return;
                ApplyVolume(startVol + volStep * i, channel);
                // Cancelling during the delay throws and ends the task without applying the final
                // volume.
                await Task.Delay((int)stepDelay, ct);
            }
            ApplyVolume(targetVol, channel);
            // A fade to silence ends playback on the channel.
            if (targetVol <= 0f) StopChannel(channel);
        }, ct);
    }

    /// <summary>
    /// Runs on the timer thread and samples 1024 stereo frames from bridge channel 0 while channel
    /// 0 is playing and not paused.
    /// </summary>
    private void PollAnalyzerSnapshot(object? state) {
        if (_disposed) return;
        var ch = _channels[0];
        if (!ch.Playing || ch.IsPaused) return;
        // Tracker playback feeds the analyzer from its render loop.
        if (NativeBridge.syncterm_mod_is_playing() != 0 && !AboutMusicPlaying) return;
        try {
            var pcm = new short[2048];
            int frames = NativeBridge.audio_bridge_get_pcm_snapshot(0, pcm, 1024);
            if (frames > 0) AudioAnalyzer.FeedPcm(pcm, frames);
        } catch { }
    }

    private bool AboutMusicPlaying => System.Threading.Volatile.Read(ref _aboutPlayback) != null;

    /// <summary>
    /// Replaces any earlier about-music run before starting a new one.
    /// </summary>
    public void PlayAboutMusic() {
        StopAboutMusic();
        lock (_aboutLock) {
            // Only start the bundled tracker when no other tracker load or
            // render is in progress.
            if (System.Threading.Volatile.Read(ref _modLoadsPending) != 0
                || (_modRenderTask is { } loadTask && !loadTask.IsCompleted))
                return;
            try {
                // The bundled module is copied to a file because syncterm_mod_load takes a path.
                string cachePath = Path.Combine(AppSettings.GetAppDataDir(), "about_music.mod");
                using (var ms = new System.IO.MemoryStream()) {
                    using (var s = Avalonia.Platform.AssetLoader.Open(new Uri(AboutMusicResource), null))
                        s.CopyTo(ms);

                    // Rewrite the on-disk copy only when it is missing or its size differs.
                    if (!File.Exists(cachePath) || new FileInfo(cachePath).Length != ms.Length)
                        File.WriteAllBytes(cachePath, ms.ToArray());
                }

                if (NativeBridge.syncterm_mod_load(cachePath) != 1) return;

                // The tracker gain follows the saved volume, while channel 5 adds a fixed 0.4:
                // ModPlayerVolume 1.0 gives 0.85 in the tracker and is then scaled by 0.4.
                NativeBridge.syncterm_mod_set_volume(ToAmplitude(_settingsService.Settings.ModPlayerVolume));
                NativeBridge.audio_bridge_set_volume(AboutMusicChannel, AboutMusicGain);

                // Render/queue on a worker thread; the lock is only held per chunk.
                var playback = new object();
                // A fresh object identifies this run; any older loop sees a different reference
                // and exits.
                _aboutPlayback = playback;
                _ = Task.Run(() => AboutMusicLoop(playback));
            } catch (Exception) {
                StopAboutMusic();
            }
        }
    }

    /// <summary>
    /// Monitor locks are re-entrant, so taking _aboutLock again inside ReleaseAboutPlayer is
    /// allowed.
    /// </summary>
    public void StopAboutMusic() {
        lock (_aboutLock) {
            try { NativeBridge.audio_bridge_stop(AboutMusicChannel); } catch { }
            ReleaseAboutPlayer(_aboutPlayback);
        }
    }

    /// <summary>
    /// Only the current owner token stops the tracker. A stale token, or null, does nothing, so an
    /// ending old loop cannot stop a newer run.
    /// </summary>
    private void ReleaseAboutPlayer(object? token) {
        lock (_aboutLock) {
            if (token == null || !ReferenceEquals(_aboutPlayback, token)) return;
            _aboutPlayback = null;
            try { NativeBridge.syncterm_mod_stop(); } catch { }
        }
    }

    /// <summary>
    /// Plays the module once: the first empty render releases the player and ends the loop.
    /// </summary>
    private void AboutMusicLoop(object token) {
        // Bounded chunks keep stop/start responsive while holding _aboutLock.
        var pcm = new short[AboutMusicChunkFrames * 2];
        int pendingFrames = 0;
        try {
            while (true) {
                lock (_aboutLock) {
                    if (!ReferenceEquals(_aboutPlayback, token)) return;

                    if (pendingFrames == 0) {
                        pendingFrames = NativeBridge.syncterm_mod_get_pcm(pcm, AboutMusicChunkFrames);
                        if (pendingFrames <= 0) {
                            ReleaseAboutPlayer(token);
                            return;
                        }
                    }

                    if (NativeBridge.audio_bridge_queue_pcm(
                            AboutMusicChannel, pcm, pendingFrames, 44100, 2) == 1)
                        pendingFrames = 0;
                }

                // Wait outside the lock when the queue is full.
                if (pendingFrames != 0) Thread.Sleep(20);
            }
        } catch (Exception) {
            ReleaseAboutPlayer(token);
        }
    }

    /// <summary>
    /// Static flag read by PrepareSyncTermAudio; it gates both enabling APC capture and starting
    /// the mixer loop.
    /// </summary>
    public static bool AudioBridgeReady {
        get; set;
    }

    /// <summary>
    /// Register a trace-terminal audio mixer source.
    /// </summary>
    public static void AddTraceAudio(TraceAudioStream stream) {
        lock (_traceStreams) { if (!_traceStreams.Contains(stream)) _traceStreams.Add(stream); }
    }

    public static void RemoveTraceAudio(TraceAudioStream stream) {
        lock (_traceStreams) _traceStreams.Remove(stream);
    }

    /// <summary>
    /// Enable or disable capture on the native APC audio channel and start the
    /// mixer loop once the audio bridge is ready.
    /// </summary>
    public void PrepareSyncTermAudio() {
        // Capture is switched off whenever the soundtrack is disabled or the bridge is not ready,
        // so calling this again updates the native flag.
        bool enabled = _settingsService.Settings.SoundtrackEnabled
            && AudioService.AudioBridgeReady;
        try {
            NativeBridge.syncterm_set_apc_audio_enabled(enabled ? 1 : 0);
        } catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) {
            return; // Stale native library: no apc-audio service.
        }

        // Starts at most one mixer loop per instance.
        if (!AudioService.AudioBridgeReady || _syncTermAudioTask != null) return;
        // LongRunning because the loop blocks in Thread.Sleep for the whole life of the service.
        _syncTermAudioTask = Task.Factory.StartNew(SyncTermAudioLoop,
            TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Pull native APC audio chunks, mix in the trace terminals' streams and queue
    /// the result on a dedicated output channel. Silent chunks are dropped while
    /// pulling continues at real-time pace.
    /// </summary>
    private void SyncTermAudioLoop() {
        var pcm = new short[SyncTermAudioChunkFrames * 2];
        bool chunkPending = false;
        bool hadSignal = false;
        bool streamFailed = false;
        int silentChunkRun = 0;
        // The -1 sentinel makes the first pass push the current gain to the native channel.
        float appliedGain = -1f;
        var realStart = Stopwatch.StartNew();
        long frames = 0;
        while (!_disposed) {
            try {
                var settings = _settingsService.Settings;
                float mixGain = settings.SoundtrackEnabled
                    ? ToAmplitude(settings.ModPlayerVolume) : 0f;
                if (mixGain != appliedGain) {
                    NativeBridge.audio_bridge_set_volume(SyncTermAudioChannel, mixGain);
                    appliedGain = mixGain;
                }

                if (!chunkPending) {
                    // The pull fills the buffer, and each trace stream then adds its samples into
                    // the same buffer.
                    NativeBridge.syncterm_apc_audio_pull(pcm, SyncTermAudioChunkFrames);
                    // Mix the trace terminal's own ENVELOPE notes here.
                    lock (_traceStreams) {
                        foreach (var ts in _traceStreams)
                            ts.MixInto(pcm, pcm.Length);
                    }
                    chunkPending = true;
                    // A mix gain of zero counts as silence even if samples are nonzero.
                    bool above = mixGain > 0f && HasSignal(pcm);
                    silentChunkRun = above ? 0 : silentChunkRun + 1;
                    // Once a burst begins, keep feeding the device through its tail
                    // until about a second of silence has passed.
                    if (!hadSignal && above) hadSignal = true;
                    else if (hadSignal && silentChunkRun > 43) hadSignal = false;
                    // Once streamFailed is set it is not cleared in this loop, so every later
                    // chunk is discarded at real-time pace.
                    if (!hadSignal || streamFailed) {
                        // Discard the chunk but keep pulling at real-time pace.
                        chunkPending = false;
                        if (frames == 0) realStart.Restart();
                        frames += SyncTermAudioChunkFrames;
                        // Example: after 10 discarded chunks, frames is 10,240, which is 232 ms of
                        // audio; if 200 ms have elapsed, the loop sleeps 32 ms.
                        long aheadMs = frames * 1000 / 44100 - realStart.ElapsedMilliseconds;
                        if (aheadMs > 0) Thread.Sleep((int)aheadMs);
                        continue;
                    }
                    frames = 0; // audible chunk: rebase pacing on the next silence
                }

                var queued = NativeBridge.audio_bridge_queue_pcm(
                    SyncTermAudioChannel, pcm, SyncTermAudioChunkFrames, 44100, 2);
                // A full queue on a channel that is still playing keeps the same chunk and retries
                // after 5 ms.
                if (queued == 1) {
                    chunkPending = false;
                } else if (NativeBridge.audio_bridge_is_playing(SyncTermAudioChannel) == 0) {
                    streamFailed = true;
                    chunkPending = false;
                } else {
                    Thread.Sleep(5);
                }
            } catch (Exception) {
                // Any exception backs off for 100 ms, then the loop continues until disposal.
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Any nonzero sample counts as signal.
    /// </summary>
    private static bool HasSignal(short[] pcm) {
        foreach (short sample in pcm) if (sample != 0) return true;
        return false;
    }

    // --- Cache ---------------------------------------

    private void PruneCache() {
        int limitMb = _settingsService.Settings.SoundtrackCacheLimitMb;
        if (limitMb <= 0) limitMb = DefaultCacheLimitMb;
        long limitBytes = (long)limitMb * 1024 * 1024;

        var dir = new DirectoryInfo(_cacheDir);
        // Files ending in .tmp are excluded, so in-progress downloads are neither counted nor
        // deleted.
        var files = dir.GetFiles().Where(f => !f.Name.EndsWith(".tmp")).ToArray();
        long currentSize = files.Sum(f => f.Length);

        if (currentSize <= limitBytes) return;

        var currentlyPlaying = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < 4; i++) {
            if (_channels[i].CurrentFilename != null) currentlyPlaying.Add(_channels[i].CurrentFilename!);
        }

        foreach (var file in files.OrderBy(f => f.CreationTimeUtc).ToArray()) {
            if (currentSize <= limitBytes) break;
            // Skipping playing files can leave the cache above the limit when only those remain.
            if (currentlyPlaying.Contains(file.Name)) continue;

            try {
                long len = file.Length;
                file.Delete();
                currentSize -= len;
            } catch { }
        }
    }

    public long GetCacheSize() {
        if (!Directory.Exists(_cacheDir)) return 0;
        var dir = new DirectoryInfo(_cacheDir);
        return dir.GetFiles().Where(f => !f.Name.EndsWith(".tmp")).Sum(f => f.Length);
    }

    /// <summary>
    /// Stops all channels first, then deletes every file in the directory, including .tmp files.
    /// </summary>
    public void ClearCache() {
        StopAll();
        if (!Directory.Exists(_cacheDir)) return;
        foreach (var file in Directory.GetFiles(_cacheDir)) {
            try { File.Delete(file); } catch { }
        }
    }

    // --- Security Helpers ----------------------

    private static string? SanitizeFilename(string filename) {
        if (string.IsNullOrEmpty(filename)) return null;
        if (filename.Length > MaxFilenameLength) return null;
        if (!FilenameRegex.IsMatch(filename)) return null;
        if (filename.Contains("..")) return null;
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        if (!AllowedExtensions.Contains(ext)) return null;
        return filename;
    }

    private static bool IsValidUrl(string url) {
        if (string.IsNullOrEmpty(url) || url.Length > MaxUrlLength) return false;
        // Uri.Scheme is lowercase, so an uppercase HTTP or HTTPS prefix is accepted as well.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https");
    }

    // --- Helpers for Media Viewer ---------------------------

    public string? ResolveFile(string displayName) {
        string? safe = null;
        if (_displayNameMap.TryGetValue(displayName, out var mapped)) {
            safe = mapped;
        }

        if (safe == null) {
            safe = SanitizeFilename(displayName);
        }

        if (safe == null) {
            safe = FindCachedFile(displayName);
        }

        if (safe == null) return null;

        var path = Path.Combine(_cacheDir, safe);
        if (!File.Exists(path)) return null;
        return path;
    }

    // --- Cleanup ---------

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;

        StopAboutMusic();
        _syncTermAudioTask?.Wait(TimeSpan.FromMilliseconds(500));

        _analyzerTimer?.Dispose();
        _analyzerTimer = null;

        for (int i = 0; i < 4; i++) {
            _channels[i].FadeCts?.Cancel();
            _channels[i].FadeCts?.Dispose();
            _channels[i].MonitorCts?.Cancel();
            _channels[i].MonitorCts?.Dispose();
            StopChannelInternal(i);
        }

        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
