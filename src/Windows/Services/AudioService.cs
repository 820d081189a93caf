using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

/// <summary>
/// Owns the four music channels, the download queue and the soundtrack cache. Channel state is
/// changed on the UI thread, while mixing reads happen on the mixer thread.
/// </summary>
public class AudioService : IDisposable
{
    // === Constants ===
    private const string CacheDirName = "soundtracks";
    private const int MaxUrlLength = 2048;
    private const int MaxFilenameLength = 128;
    private const long MaxFileSize = 50 * 1024 * 1024; // 50MB
    private const int DefaultCacheLimitMb = 250;
    // Timeout for individual download steps (headers/reads), re-armed per operation, not
    // a wall-clock cap on a slow-but-progressing download of a large media file.
    private const int DownloadTimeoutMs = 15000;
    // Headroom applied to every channel's linear volume.
    private const float MasterGain = 0.85f;
    private const int ChannelCount = 4;
    private const int MaxConcurrentDownloads = 4;
    private const int PendingPlayWaitMs = 60000;
    private const int UnknownPlayWaitMs = 10000;
    private static readonly int[] RetryDelaysSec = [30, 60, 120];

    private static readonly HashSet<string> AllowedExtensions =
    [
        ".mp3", ".wav", ".ogg", ".mod", ".s3m", ".xm", ".it",
        ".mp4", ".m4v", ".webm", ".jpg", ".jpeg", ".png", ".gif", ".webp"
    ];
    private static readonly HashSet<string> TrackerExtensions = [".mod", ".s3m", ".xm", ".it"];
    // Plain audio files decoded and mixed through NAudio.
    private static readonly HashSet<string> AudioExtensions = [".mp3", ".wav", ".ogg"];
    private static readonly HashSet<string> VideoExtensions = [".mp4", ".m4v", ".webm"];
    private static readonly HashSet<string> ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".webp"];

    private static readonly System.Text.RegularExpressions.Regex FilenameRegex =
        new(@"^[a-zA-Z0-9._\-\ ]+$");

    // Ogg is opened with libsndfile first.
    private static readonly HashSet<string> SndFileFirstExtensions = [".ogg"];

    private enum DownloadResult
    {
        Done = 0,
        RetryableFailure = 1,
        PermanentFailure = 2
    }

    /// <summary>
    /// Attempt counts the retries already used and indexes RetryDelaysSec.
    /// </summary>
    private sealed class DownloadJob
    {
        public DownloadJob(string url, string safeFilename, string targetFile, bool freshnessOnly)
        {
            Url = url;
            SafeFilename = safeFilename;
            TargetFile = targetFile;
            FreshnessOnly = freshnessOnly;
        }

        public string Url { get; }
        public string SafeFilename { get; }
        public string TargetFile { get; }
        public bool FreshnessOnly { get; }
        public int Attempt;
    }

    // Pulls the terminal's APC audio (16-bit stereo PCM) from the native side and
    // hands it to the mixer at the soundtrack volume.
    private sealed class SyncTermAudioSource : ISampleProvider
    {
        private readonly SettingsService _settings;
        private short[] _pcm;

        public SyncTermAudioSource(SettingsService settings)
        {
            _settings = settings;
            _pcm = [];
        }

        public WaveFormat WaveFormat => AudioOutput.Format;

        public int Read(float[] buffer, int offset, int count)
        {
            // Rounds down to whole stereo frames. For example, 1023 requested samples become 1022,
            // which pulls 511 frames.
            var wanted = count / 2 * 2;
            if (_pcm.Length < wanted)
                _pcm = new short[wanted];
            var frames = NativeBridge.syncterm_apc_audio_pull(_pcm, wanted / 2);
            var settings = _settings.Settings;
            var level = settings.SoundtrackEnabled ? ToAmplitude(settings.ModPlayerVolume) : 0f;
            // With no data or zero level, the source still reports the full count as silence. A
            // quiet or disabled stretch therefore never reads as end of stream.
            if (frames <= 0 || level <= 0f)
            {
                Array.Clear(buffer, offset, wanted);
                return wanted;
            }

            // Maps 16-bit samples to floats in [-1, 1). For example, 16384 at level 0.5 becomes
            // 0.25.
            const float inv16 = 1f / 32768f;
            var scale = level * inv16;
            var got = Math.Min(frames * 2, wanted);
            for (var i = 0; i < got; i++)
                buffer[offset + i] = _pcm[i] * scale;
            Array.Clear(buffer, offset + got, wanted - got);
            return wanted;
        }
    }

    // A channel's mixer input: applies volume and pause, feeds the analyzer, and reports
    // once when its source runs dry.
    private sealed class ChannelSource : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly AudioAnalyzer? _analyzer;
        private readonly Action<ChannelSource> _ended;
        private short[] _capture;
        private bool _detached;
        public volatile bool Paused;

        public ChannelSource(ISampleProvider source, AudioAnalyzer? analyzer, Action<ChannelSource> ended)
        {
            _source = source;
            _analyzer = analyzer;
            _ended = ended;
            _capture = [];
            SyncRoot = new object();
            Volume = 1f;
        }

        public WaveFormat WaveFormat => AudioOutput.Format;

        public object SyncRoot { get; }

        public float Volume { get; set; }

        public bool IsDetached
        {
            get
            {
                lock (SyncRoot)
                    return _detached;
            }
        }

        public void Detach()
        {
            lock (SyncRoot)
                _detached = true;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = 0;
            var ended = false;
            lock (SyncRoot)
            {
                if (_detached)
                    return 0;
                // Paused channels report a full buffer of silence rather than 0. This keeps the
                // source from reading as ended.
                if (Paused)
                {
                    Array.Clear(buffer, offset, count);
                    return count;
                }

                // Sources may return fewer samples than asked, so keep reading until the buffer is
                // full or a read returns nothing.
                while (read < count)
                {
                    var n = _source.Read(buffer, offset + read, count - read);
                    if (n <= 0)
                        break;
                    read += n;
                }

                var volume = Volume;
                if (volume != 1f)
                {
                    for (var i = 0; i < read; i++)
                        buffer[offset + i] *= volume;
                }

                if (_analyzer != null && read >= 2)
                    FeedAnalyzer(buffer, offset, read / 2);

                // A short read means the source has run dry. The channel is detached here, under
                // the lock, so the end is reported once and any later Read returns 0.
                if (read < count)
                {
                    _detached = true;
                    ended = true;
                }
            }

            // The callback runs after the lock is released, so the ended handler never runs while
            // SyncRoot is held. Seek takes the same lock.
            if (ended)
                _ended(this);
            return read;
        }

        private void FeedAnalyzer(float[] buffer, int offset, int frames)
        {
            var samples = frames * 2;
            if (_capture.Length < samples)
                _capture = new short[samples];
            for (var i = 0; i < samples; i++)
                _capture[i] = (short)Math.Clamp(buffer[offset + i] * 32767f, -32768f, 32767f);
            _analyzer!.FeedPcm(_capture, frames);
        }
    }

    // Streams the native MOD engine's PCM output into the mixer.
    private sealed class ModPlayerProvider : ISampleProvider
    {
        private readonly short[] _pcmBuffer = new short[44100];

        public WaveFormat WaveFormat => AudioOutput.Format;

        public bool Looping { get; init; }

        public int Read(float[] buffer, int offset, int count)
        {
            var written = 0;
            var restarted = false;
            while (true)
            {
                // Bounded by the 44100-short buffer, which is 22050 stereo frames per native call.
                var frames = Math.Min((count - written) / 2, _pcmBuffer.Length / 2);
                if (frames <= 0)
                    break;
                var got = NativeBridge.syncterm_mod_get_pcm(_pcmBuffer, frames);
                // When the engine yields nothing, a looping module restarts once. If it yields
                // nothing again right after the restart, the loop stops instead of spinning.
                if (got <= 0)
                {
                    if (!Looping || restarted)
                        break;
                    NativeBridge.syncterm_mod_restart();
                    restarted = true;
                }
                else
                {
                    // Any real output clears the restart flag, so each later end of the module can
                    // restart again.
                    restarted = false;
                    var samples = got * 2;
                    for (var i = 0; i < samples; i++)
                        buffer[offset + written + i] = _pcmBuffer[i] / 32768f;
                    written += samples;
                }
            }
            return written;
        }
    }

    // Rewinds the track whenever it runs out; a track that yields nothing right after a
    // rewind ends the loop.
    private sealed class LoopingTrack : ISampleProvider
    {
        private readonly ITrackReader _source;

        public LoopingTrack(ITrackReader source)
        {
            _source = source;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = 0;
            var rewound = false;
            while (read < count)
            {
                var n = _source.Read(buffer, offset + read, count - read);
                if (n > 0)
                {
                    read += n;
                    rewound = false;
                }
                else
                {
                    // A second empty read right after a rewind means the track has no samples.
                    // Returning short then lets ChannelSource treat it as ended.
                    if (rewound)
                        break;
                    _source.CurrentTime = TimeSpan.Zero;
                    rewound = true;
                }
            }
            return read;
        }
    }

    // === Channel tracking ===
    private class AudioChannel
    {
        public ChannelSource? Source;
        public ITrackReader? Reader;        // the decoded track, for duration and seeking
        public bool IsTracker;              // the MOD engine is playing through this channel
        public CancellationTokenSource? FadeCts;
        public bool Playing;
        public bool IsPaused;
        public string? CurrentFilename;
        public float Volume = 1.0f;
        public List<(string Filename, int DelaySec)> Queue = [];
        /// <summary>
        /// Each Play, Stop and StopAll bumps this value, so a pending wait can tell it has been
        /// superseded.
        /// </summary>
        public int PlayGeneration;
        public int QueueIndex;
        public CancellationTokenSource? QueueDelayCts;
    }

    // === Fields ===
    private readonly string _cacheDir;
    private readonly HttpClient _httpClient;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// The array size matches ChannelCount, and all channel arguments are clamped to 0–3.
    /// </summary>
    private readonly AudioChannel[] _channels = new AudioChannel[4];
    private readonly object _dlLock = new();
    private readonly LinkedList<DownloadJob> _missingQueue = new();
    private readonly LinkedList<DownloadJob> _freshnessQueue = new();
    /// <summary>
    /// Holds every name with an outstanding job: queued, in flight or retry-waiting. Names compare
    /// without regard to case.
    /// </summary>
    private readonly HashSet<string> _queuedDownloads = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _urlByFilename = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DownloadJob> _retryWaiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _displayNameMap = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;
    private int _activeDownloads;
    private SyncTermAudioSource? _syncTermAudio;
    public AudioAnalyzer AudioAnalyzer { get; } = new AudioAnalyzer();

    public float Volume
    {
        // The public volume and playing state refer to channel 0 only.
        get => _channels[0].Volume;
        set => ApplyVolume(Math.Clamp(value, 0f, 1f), 0);
    }

    public bool IsPlaying => _channels[0].Playing;

    // === Constructor ===
    public AudioService(SettingsService settingsService)
    {
        _settingsService = settingsService;
        var vol = settingsService.Settings.ModPlayerVolume;

        _cacheDir = Path.Combine(AppSettings.GetAppDataDir(), CacheDirName);
        Directory.CreateDirectory(_cacheDir);

        _httpClient = new HttpClient
        {
            // Per-operation, re-armed around each send/read (see DownloadAsync) and checked
            // against Content-Length up front; an overall cap would kill slow-but-progressing
            // downloads of large media.
            Timeout = Timeout.InfiniteTimeSpan
        };

        for (var i = 0; i < ChannelCount; i++)
            _channels[i] = new AudioChannel { Volume = vol };
    }

    // === Bell sound ===
    public void PlayBell()
    {
        if (!_settingsService.Settings.PlayBellSound) return;

        var settings = _settingsService.Settings;
        // The bell volume is in tenths. For example, 7 gives 0.7.
        var volume = Math.Clamp(settings.BellVolume / 10f, 0f, 1f);

        App.BellService.PlayBell(settings.BellSoundIndex, volume);
    }

    // === Audio commands ===
    // Returns false only for an unknown verb; every known verb (even with bad arguments)
    // is consumed.
    public bool HandleAudioCommand(string command)
    {
        if (!_settingsService.Settings.SoundtrackEnabled)
            return true; // coalesced input newer than a stop/disable must not stay buffered

        var parts = command.Split(';');
        if (parts.Length == 0) return true;

        try
        {
            switch (parts[0].ToLowerInvariant())
            {
                // Guarded cases must come before the bare case of the same verb. For example,
                // "pause;x" fails the parse, falls to the bare "pause", and pauses every channel.
                case "cache" when parts.Length >= 3:
                    CacheFile(parts[1], parts[2]);
                    break;
                case "play" when parts.Length >= 2:
                    // Looping is on only for the exact argument "1".
                    var loop = parts.Length >= 3 && parts[2] == "1";
                    var playCh = 0;
                    // Out-of-range channels clamp to the ends. For example, 9 goes to channel 3
                    // and -1 to channel 0.
                    if (parts.Length >= 4 && int.TryParse(parts[3], out var playChVal))
                        playCh = Math.Clamp(playChVal, 0, 3);
                    // A hard play supersedes anything queued on that channel, so a delayed
                    // queue entry cannot clobber it later.
                    var playStackEntry = _channels[playCh];
                    playStackEntry.Queue.Clear();
                    playStackEntry.QueueIndex = 0;
                    playStackEntry.QueueDelayCts?.Cancel();
                    playStackEntry.QueueDelayCts = null;
                    Play(parts[1], loop, playCh);
                    break;
                case "queue" when parts.Length >= 4:
                    var qCh = 0;
                    if (int.TryParse(parts[2], out var qChVal))
                        qCh = Math.Clamp(qChVal, 0, 3);
                    // An unparsable delay defaults to 3 seconds, and a negative one becomes 0.
                    var qDelay = 3;
                    if (int.TryParse(parts[3], out var qDelayVal))
                        qDelay = Math.Max(0, qDelayVal);
                    // Queued entries only start after the channel's current source ends on its
                    // own.
                    _channels[qCh].Queue.Add((parts[1], qDelay));
                    break;
                case "stop":
                    if (parts.Length >= 2 && int.TryParse(parts[1], out var stopCh))
                        StopChannel(Math.Clamp(stopCh, 0, 3));
                    else
                        StopAll();
                    break;
                case "pause" when parts.Length >= 2 && int.TryParse(parts[1], out var pauseCh):
                    Pause(Math.Clamp(pauseCh, 0, 3));
                    break;
                case "pause":
                    for (var i = 0; i < ChannelCount; i++) Pause(i);
                    break;
                case "resume" when parts.Length >= 2 && int.TryParse(parts[1], out var resumeCh):
                    Resume(Math.Clamp(resumeCh, 0, 3));
                    break;
                case "resume":
                    for (var i = 0; i < ChannelCount; i++) Resume(i);
                    break;
                case "volume" when parts.Length >= 2 && int.TryParse(parts[1], out var volPct):
                    if (parts.Length >= 3 && int.TryParse(parts[2], out var volCh))
                        SetVolume(volPct, Math.Clamp(volCh, 0, 3));
                    else
                        for (var i = 0; i < ChannelCount; i++) SetVolume(volPct, i);
                    break;
                case "fade" when parts.Length >= 3 && int.TryParse(parts[1], out var fadePct) && long.TryParse(parts[2], out var fadeMs):
                    if (parts.Length >= 4 && int.TryParse(parts[3], out var fadeCh))
                        Fade(fadePct, fadeMs, Math.Clamp(fadeCh, 0, 3));
                    else
                        for (var i = 0; i < ChannelCount; i++) Fade(fadePct, fadeMs, i);
                    break;
                case "seek" when parts.Length >= 2 && int.TryParse(parts[1], out var seekMs):
                    var channel = 0;
                    if (parts.Length >= 3 && int.TryParse(parts[2], out var seekCh))
                        channel = Math.Clamp(seekCh, 0, 3);
                    Seek(seekMs, channel);
                    break;
                case "cache":
                case "play":
                case "queue":
                case "volume":
                case "fade":
                case "seek":
                    break; // known verb with missing or malformed arguments
                default:
                    return false;
            }
        }
        catch (Exception)
        {
            // Ignore invalid commands
        }

        // Exceptions from a known verb are swallowed above, and the command still counts as
        // consumed.
        return true;
    }

    // === Soundtrack file management ===
    private void CacheFile(string url, string displayName)
    {
        if (!IsValidUrl(url))
            return;

        string urlFilename;
        try
        {
            // The cache name comes from the URL path, not the display name, and the query is
            // ignored. For example, path "/music/song.mp3" gives "song.mp3".
            urlFilename = Path.GetFileName(new Uri(url).AbsolutePath);
        }
        catch
        {
            return;
        }

        var safeFilename = SanitizeFilename(urlFilename);
        if (safeFilename == null)
            return;

        // Track logical name → actual filename so tracker(N) can play by display name
        if (!string.IsNullOrEmpty(displayName))
            _displayNameMap[displayName] = safeFilename;

        var targetFile = Path.Combine(_cacheDir, safeFilename);
        var existsLocally = File.Exists(targetFile);

        lock (_dlLock)
        {
            // The latest URL is recorded even for a duplicate, so a later re-enqueue uses it.
            _urlByFilename[safeFilename] = url;
            // Add fails while a job for this name is queued, in flight or retry-waiting, so the
            // duplicate is ignored.
            if (!_queuedDownloads.Add(safeFilename))
                return;

            // Classify at enqueue time: files already cached queue freshness-only behind
            // the missing files.
            var job = new DownloadJob(url, safeFilename, targetFile, existsLocally);
            (existsLocally ? _freshnessQueue : _missingQueue).AddLast(job);
        }
        PumpDownloads();
    }

    // Missing-file jobs always drain before freshness refreshes; at most 4 in flight.
    private void PumpDownloads()
    {
        lock (_dlLock)
        {
            while (!_disposed && _activeDownloads < MaxConcurrentDownloads)
            {
                var queue = _missingQueue.Count > 0 ? _missingQueue
                          : _freshnessQueue.Count > 0 ? _freshnessQueue
                          : null;
                if (queue == null)
                    break;
                var job = queue.First!.Value;
                queue.RemoveFirst();
                // Counted under the lock before the task starts, so no more than four downloads
                // are ever active.
                _activeDownloads++;
                Task.Run(() => RunDownload(job));
            }
        }
    }

    private async Task RunDownload(DownloadJob job)
    {
        var retryable = false;
        try
        {
            retryable = await DownloadAsync(job) == DownloadResult.RetryableFailure;
        }
        catch (OperationCanceledException)
        {
            retryable = true; // stall timeout or shutdown
        }
        catch (Exception)
        {
            retryable = true;
        }
        finally
        {
            // Freshness checks are never retried. With three delays, a missing file gets at most
            // four attempts in total.
            var retryLater = retryable && !job.FreshnessOnly
                          && job.Attempt < RetryDelaysSec.Length && !_disposed;
            lock (_dlLock)
            {
                _activeDownloads--;
                if (retryLater)
                    _retryWaiting[job.SafeFilename] = job; // a play request may pull it forward
                else
                    _queuedDownloads.Remove(job.SafeFilename); // later requests may re-enqueue it
            }
            // RetryLater is not awaited. It bumps Attempt before its first await, so the job's
            // count has already advanced when this returns.
            if (retryLater)
                RetryLater(job); // schedule the retry before the slot is handed out again
            PumpDownloads();
        }
    }

    // 30s, 60s, 120s via the wait map.
    private async Task RetryLater(DownloadJob job)
    {
        // Attempt 0 waits 30 seconds, 1 waits 60 and 2 waits 120.
        var delaySec = RetryDelaysSec[job.Attempt];
        job.Attempt++;
        var attempt = job.Attempt;
        await Task.Delay(TimeSpan.FromSeconds(delaySec)).ConfigureAwait(false);

        lock (_dlLock)
        {
            // The entry is gone if RequestDownloadNow already pulled the job forward. The Attempt
            // check drops a wake-up that belongs to an earlier retry round.
            if (_disposed || job.Attempt != attempt
                || !_retryWaiting.Remove(job.SafeFilename))
                return;
            _missingQueue.AddLast(job);
        }
        PumpDownloads();
    }

    // A queued, retry-waiting, or currently-downloading request is outstanding.
    private bool IsDownloadPending(string safeFilename)
    {
        lock (_dlLock) return _queuedDownloads.Contains(safeFilename);
    }

    // Sound is needed now, so the file jumps its queue, resumes if waiting for retry,
    // or is re-enqueued if an earlier failure dropped it.
    private bool RequestDownloadNow(string safeFilename)
    {
        lock (_dlLock)
        {
            for (var node = _missingQueue.First; node != null; node = node.Next)
            {
                if (!string.Equals(node.Value.SafeFilename, safeFilename, StringComparison.OrdinalIgnoreCase))
                    continue;
                _missingQueue.Remove(node);
                _missingQueue.AddFirst(node);
                return true; // already waiting its turn - it just moved to the front
            }
            // A job waiting out its retry delay is moved to the front at once. Its pending delay
            // then finds no map entry and does nothing.
            if (_retryWaiting.Remove(safeFilename, out var waiting))
            {
                _missingQueue.AddFirst(waiting);
            }
            else
            {
                // The filename is still outstanding but not in the missing queue, so it is in
                // flight or queued for a freshness check.
                if (_queuedDownloads.Contains(safeFilename))
                    return true; // download in flight - caller waits
                // The URL is unknown, so the caller falls back to the short 10-second wait.
                if (!_urlByFilename.TryGetValue(safeFilename, out var knownUrl))
                    return false; // never announced by this BBS
                _queuedDownloads.Add(safeFilename);
                _missingQueue.AddFirst(new DownloadJob(knownUrl, safeFilename,
                    Path.Combine(_cacheDir, safeFilename), false));
            }
        }
        PumpDownloads();
        return true;
    }

    private async Task<DownloadResult> DownloadAsync(DownloadJob job)
    {
        // One per-operation timer covering every await below, re-armed before each read.
        // Only a stalled step fires it, so a slow-but-progressing download is never capped
        // by wall clock, while a stalled stream aborts and cleans its temp file.
        using var stall = new CancellationTokenSource(DownloadTimeoutMs);
        using var request = new HttpRequestMessage(HttpMethod.Get, job.Url);
        // The cached file's write time is compared against the origin's Last-Modified, which is
        // copied onto the file after each download.
        if (job.FreshnessOnly)
            request.Headers.IfModifiedSince =
                new DateTimeOffset(File.GetLastWriteTimeUtc(job.TargetFile));
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, stall.Token);

        // A 304 only counts as success for a freshness check.
        if (job.FreshnessOnly && response.StatusCode == HttpStatusCode.NotModified)
            return DownloadResult.Done; // cached copy is fresh

        if (!response.IsSuccessStatusCode)
        {
            var code = (int)response.StatusCode;
            // Server errors, 408 and 429 are worth retrying. Any other failure status, such as
            // 404, drops the request.
            return code >= 500 || code == 408 || code == 429
                ? DownloadResult.RetryableFailure
                : DownloadResult.PermanentFailure;
        }
        // A missing Content-Length compares false, so the size is then enforced per read.
        if (response.Content.Headers.ContentLength > MaxFileSize)
            return DownloadResult.PermanentFailure; // declared too large

        // The temp file sits in the cache directory, so the later move stays on one volume.
        // PruneCache and GetCacheSize skip ".tmp" names.
        var tempFile = Path.Combine(_cacheDir, job.SafeFilename + ".tmp");
        var totalBytes = 0L;
        var complete = false;
        try
        {
            await using (var stream = await response.Content.ReadAsStreamAsync(stall.Token))
            await using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[65536];
                while (true)
                {
                    // Re-armed before every read, so the timeout measures one stalled step and not
                    // the whole transfer.
                    stall.CancelAfter(DownloadTimeoutMs);
                    var bytesRead = await stream.ReadAsync(buffer, stall.Token);
                    if (bytesRead == 0) break;
                    totalBytes += bytesRead;
                    // Returning here unwinds through the using blocks, so the file is closed
                    // before the finally deletes the temp file. The limit is 52,428,800 bytes.
                    if (totalBytes > MaxFileSize)
                        return DownloadResult.PermanentFailure;
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), stall.Token);
                }
            }
            File.Move(tempFile, job.TargetFile, overwrite: true);
            // Marked complete right after the move, so a failure to set the timestamp never
            // deletes the finished file.
            complete = true;

            // Keep the origin Last-Modified so later freshness checks are header-only.
            if (response.Content.Headers.LastModified is { } lastModified)
            {
                try { File.SetLastWriteTimeUtc(job.TargetFile, lastModified.UtcDateTime); }
                catch { }
            }
        }
        finally
        {
            if (!complete)
            {
                try { File.Delete(tempFile); } catch { }
            }
        }

        // Pruning runs only after new content lands, not after a 304.
        if (!job.FreshnessOnly)
            PruneCache();

        return DownloadResult.Done;
    }

    // === Playback ===
    private void Play(string filename, bool loop, int channel = 0)
    {
        var ch = _channels[channel];
        // Supersede any pending wait for an earlier request on this channel.
        var generation = unchecked(++ch.PlayGeneration);

        // Resolve display name → actual filename (for tracker(N) / module(N))
        if (_displayNameMap.TryGetValue(filename, out var resolved))
            filename = resolved;

        // Try to find the file. Exact name first (with extension).
        var name = SanitizeFilename(filename);
        if (name == null)
        {
            // Bare name from tracker(N)/module(N) - find by base name across extensions.
            name = FindCachedFile(filename);
            if (name == null) return;
        }

        var file = Path.Combine(_cacheDir, name);
        if (!File.Exists(file))
        {
            // Ask for the file now and wait for it: up to 60 seconds for a known download,
            // 10 seconds for a name that was never announced.
            var requested = RequestDownloadNow(name);
            var waitMs = requested ? PendingPlayWaitMs : UnknownPlayWaitMs;
            // Not awaited. Play returns at once while the wait runs on.
            WaitAndPlay(file, name, loop, channel, generation, waitMs);
            return;
        }

        PlayInternal(file, name, loop, channel);
    }

    private async Task WaitAndPlay(string file, string safeFilename, bool loop, int channel,
                                   int generation, int waitMs)
    {
        var started = Environment.TickCount64;
        while (Environment.TickCount64 - started < waitMs)
        {
            // Polls every 250 ms, so a 60-second wait makes at most 240 checks.
            await Task.Delay(250);
            if (_disposed) return;
            // A newer Play, Stop or StopAll on this channel bumped the generation, so this wait is
            // abandoned.
            if (_channels[channel].PlayGeneration != generation) return;
            if (File.Exists(file))
            {
                // Hop back onto the UI thread before touching channels.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The generation is checked again on the UI thread, because it may change
                    // between the poll and the dispatch.
                    if (_channels[channel].PlayGeneration == generation)
                        PlayInternal(file, safeFilename, loop, channel);
                });
                return;
            }
            // A known download that is no longer outstanding has given up - stop waiting.
            if (!IsDownloadPending(safeFilename) && waitMs == PendingPlayWaitMs)
                return;
        }
    }

    private string? FindCachedFile(string baseName)
    {
        if (string.IsNullOrEmpty(baseName) || baseName.Length > MaxFilenameLength)
            return null;

        foreach (var ext in AllowedExtensions)
        {
            var name = baseName + ext;
            // The combined name is checked again, so a base name with bad characters, "..", or too
            // much length never reaches the file system.
            if (SanitizeFilename(name) != null && File.Exists(Path.Combine(_cacheDir, name)))
                return name;
        }
        return null;
    }

    private void PlayInternal(string file, string safeFilename, bool loop, int channel)
    {
        var ch = _channels[channel];

        // Only stop the target channel (don't affect other channels)
        StopChannelInternal(channel);

        // Video and image files still stop the channel above, and leave it not playing.
        var ext = Path.GetExtension(safeFilename).ToLowerInvariant();

        // Video and images are not played as audio here.
        if (VideoExtensions.Contains(ext) || ImageExtensions.Contains(ext))
            return;

        // Tracker modules are played through the native MOD engine.
        if (TrackerExtensions.Contains(ext))
        {
            // The MOD engine has a single output, so trackers only play on channel 0.
            if (channel != 0) return;
            PlayMod(file, loop);
        }
        else
        {
            PlayNAudio(file, loop, channel);
        }

        // Set only after the source is started. An early return above leaves the channel stopped.
        ch.CurrentFilename = safeFilename;
        ch.Playing = true;
        ch.IsPaused = false;
    }

    public void PlayFile(string filePath)
    {
        // Explicit public play: always channel 0. Stop only that channel, leaving other
        // channels alone.
        StopChannelInternal(0);

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (TrackerExtensions.Contains(ext))
            PlayMod(filePath, false);
        else if (AudioExtensions.Contains(ext))
            PlayNAudio(filePath, false, 0);

        _channels[0].CurrentFilename = Path.GetFileName(filePath);
        _channels[0].Playing = true;
        _channels[0].IsPaused = false;
    }

    // === Tracker modules ===
    // Loads an existing cache file into the native MOD engine and feeds its output to
    // channel 0.
    private void PlayMod(string filePath, bool loop)
    {
        var entry = _channels[0];
        // The MOD engine has a single output slot, shared with the about music.
        StopAboutMusic();
        // StopAboutMusic runs before the load because the engine holds one module at a time.
        if (NativeBridge.syncterm_mod_load(filePath) != 1)
            return;

        NativeBridge.syncterm_mod_set_volume(ToAmplitude(entry.Volume));
        entry.IsTracker = true;
        StartSource(0, new ModPlayerProvider { Looping = loop });
    }

    // === NAudio playback ===
    private void PlayNAudio(string filePath, bool loop, int channel)
    {
        var entry = _channels[channel];
        try
        {
            entry.Reader = OpenTrack(filePath);
            ISampleProvider source = loop
                ? new LoopingTrack((ITrackReader)entry.Reader)
                : entry.Reader;

            StartSource(channel, AudioOutput.Conform(source));
        }
        catch (Exception)
        {
            // On any decode failure the channel is left with no source or reader.
            entry.Source = null;
            entry.Reader?.Dispose();
            entry.Reader = null;
        }
    }

    private static ITrackReader OpenTrack(string filePath)
    {
        // Ogg tries SndFileReader first. Every other type tries MediaTrackReader first.
        var order = SndFileFirstExtensions.Contains(Path.GetExtension(filePath).ToLowerInvariant())
            ? new Func<ITrackReader>[] { () => new SndFileReader(filePath), () => new MediaTrackReader(filePath) }
            : new Func<ITrackReader>[] { () => new MediaTrackReader(filePath), () => new SndFileReader(filePath) };

        // Try each decoder in turn; if all fail, the first error is rethrown.
        Exception? firstError = null;
        foreach (var open in order)
        {
            try { return open(); }
            catch (Exception ex) { firstError ??= ex; }
        }
        // Reached only if both decoders threw, so firstError is set.
        throw firstError!;
    }

    // Wires a decoded source into a channel's mixer slot.
    private void StartSource(int channel, ISampleProvider source)
    {
        var entry = _channels[channel];
        // Only channel 0 feeds the analyzer.
        var channelSource = new ChannelSource(source, channel == 0 ? AudioAnalyzer : null,
                                              s => OnSourceEnded(channel, s))
        {
            Volume = ToAmplitude(entry.Volume)
        };
        entry.Source = channelSource;
        AudioOutput.Music.Add(channelSource);
    }

    // A source that plays out is retired like a Stop, then the channel's queue moves on.
    // Source identity guards against a Stop/Play that already replaced it.
    private void OnSourceEnded(int channel, ChannelSource src)
    {
        // Ends are reported on the mixer thread. If Application.Current is null, the handler is
        // dropped.
        RunOnUi(() =>
        {
            var ch = _channels[channel];
            // A Stop or Play already replaced this source, so the stale end is ignored.
            if (!ReferenceEquals(ch.Source, src))
                return;
            AudioOutput.Music.Remove(src);
            ch.Source = null;
            ch.Reader?.Dispose();
            ch.Reader = null;
            if (ch.IsTracker)
            {
                ch.IsTracker = false;
                NativeBridge.syncterm_mod_stop();
                AudioAnalyzer.Reset();
            }
            ch.Playing = false;
            ch.CurrentFilename = null;
            // The queue advances only when a track ends on its own. Stop paths clear the queue.
            PlayNextFromQueue(channel);
        });
    }

    // Source end is reported on the mixer thread; channel state is changed on the UI thread.
    private static void RunOnUi(Action action) =>
        Application.Current?.Dispatcher.BeginInvoke(action);

    // === Playback control ===
    // Plain stop command: stop EVERYTHING (channel-aware)
    public void Stop() => StopAll();

    public void StopAll()
    {
        for (var i = 0; i < ChannelCount; i++)
        {
            _channels[i].FadeCts?.Cancel();
            _channels[i].FadeCts = null;
            _channels[i].Queue.Clear();
            _channels[i].QueueIndex = 0;
            _channels[i].QueueDelayCts?.Cancel();
            _channels[i].QueueDelayCts = null;
            _channels[i].PlayGeneration++; // a download still finishing must not replay this channel
            StopChannelInternal(i);
        }
    }

    public void StopChannel(int channel)
    {
        _channels[channel].FadeCts?.Cancel();
        _channels[channel].FadeCts = null;
        _channels[channel].Queue.Clear();
        _channels[channel].QueueIndex = 0;
        _channels[channel].QueueDelayCts?.Cancel();
        _channels[channel].QueueDelayCts = null;
        _channels[channel].PlayGeneration++; // a download still finishing on this channel must not replay it
        StopChannelInternal(channel);
    }

    private void StopChannelInternal(int channel)
    {
        var ch = _channels[channel];
        var source = ch.Source;

        // Cleared before Detach so a pending end handler fails its identity check.
        ch.Source = null;
        if (source != null)
        {
            source.Detach(); // retires the source even when the mixer was already stopped
            AudioOutput.Music.Remove(source);
        }
        ch.Reader?.Dispose();
        ch.Reader = null;
        // Channel 0 always stops the MOD engine, even when no tracker was playing.
        if (channel == 0)
        {
            ch.IsTracker = false;
            NativeBridge.syncterm_mod_stop();
            AudioAnalyzer.Reset(); // After mod stop
        }
        ch.Playing = false;
        ch.IsPaused = false;
        ch.CurrentFilename = null;
    }

    // Called when a song finishes - play next from the channel's queue
    private void PlayNextFromQueue(int channel)
    {
        var ch = _channels[channel];
        if (ch.Queue.Count == 0) return;

        var (filename, delaySec) = ch.Queue[ch.QueueIndex];
        // The index wraps, so the queue repeats. Three entries play 0, 1, 2, 0 and so on until a
        // Play or Stop clears it.
        ch.QueueIndex = (ch.QueueIndex + 1) % ch.Queue.Count;

        // Cancel any prior queue-delay wait
        ch.QueueDelayCts?.Cancel();
        // Cancelling the previous token keeps an older delayed entry from starting after this one.
        ch.QueueDelayCts = new CancellationTokenSource();
        var token = ch.QueueDelayCts.Token;

        // Wait for queue delay then play
        _ = Task.Run(async () =>
        {
            try
            {
                // A zero delay starts the next entry at once.
                if (delaySec > 0)
                    await Task.Delay(delaySec * 1000, token);
                RunOnUi(() =>
                {
                    if (!token.IsCancellationRequested)
                        Play(filename, loop: false, channel: channel);
                });
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private void Pause(int channel)
    {
        var ch = _channels[channel];
        if (!ch.Playing || ch.IsPaused) return;

        try
        {
            if (ch.Source != null) ch.Source.Paused = true;
            ch.IsPaused = true;
        }
        catch (Exception)
        {
            // Ignore
        }
    }

    private void Resume(int channel)
    {
        var ch = _channels[channel];
        if (!ch.IsPaused) return;

        try
        {
            if (ch.Source != null) ch.Source.Paused = false;
            ch.IsPaused = false;
        }
        catch (Exception)
        {
            // Ignore
        }
    }

    // === Seek ===
    private void Seek(int positionMs, int channel)
    {
        // Negative positions seek to the start.
        var target = Math.Max(0, positionMs);
        var ch = _channels[channel];
        try
        {
            // Repositioning under the source's lock keeps the seek off the mixer's read.
            var reader = ch.Reader;
            var source = ch.Source;
            if (reader != null && source != null)
            {
                // Takes the same lock as ChannelSource.Read, so the position never changes in the
                // middle of a read.
                lock (source.SyncRoot)
                {
                    if (source.IsDetached)
                        return;
                    var offset = TimeSpan.FromMilliseconds(target);
                    // Seeking past the end clamps to the end. The next read then ends the track,
                    // or rewinds it when looping.
                    if (offset > reader.TotalTime)
                        offset = reader.TotalTime;
                    reader.CurrentTime = offset;
                }
            }
            else if (channel == 0 && NativeBridge.syncterm_mod_is_playing() != 0)
            {
                NativeBridge.syncterm_mod_seek(target);
            }
        }
        catch (Exception)
        {
            // Ignore
        }
    }

    // === Volume ===
    private void SetVolume(int volumePercent, int channel) =>
        ApplyVolume(Math.Clamp(volumePercent, 0, 100) / 100f, channel);

    private void ApplyVolume(float vol, int channel)
    {
        var entry = _channels[channel];
        // Clamped again because fade steps pass computed values.
        entry.Volume = Math.Clamp(vol, 0f, 1f);
        // For example, a linear 0.5 gives 0.425 and 1.0 gives 0.85.
        var amplitude = ToAmplitude(entry.Volume);
        try
        {
            if (entry.Source != null) entry.Source.Volume = amplitude;
            // Channel 0 also sets the engine volume, whether or not a tracker is playing.
            if (channel == 0)
                NativeBridge.syncterm_mod_set_volume(amplitude);
        }
        catch (Exception)
        {
            // Ignore
        }
    }

    // Linear volume scaled by the master gain, capped at unity.
    internal static float ToAmplitude(float linear) =>
        linear <= 0f ? 0f : Math.Min(linear * MasterGain, 1f);

    // === Fade out ===
    private void Fade(int targetVolPercent, long durationMs, int channel)
    {
        // Zero or negative durations apply the target at once.
        if (durationMs <= 0)
        {
            SetVolume(targetVolPercent, channel);
            return;
        }

        var ch = _channels[channel];
        ch.FadeCts?.Cancel();
        ch.FadeCts = new CancellationTokenSource();
        var ct = ch.FadeCts.Token;

        _ = Task.Run(async () =>
        {
            var targetVol = Math.Clamp(targetVolPercent, 0, 100) / 100f;
            // The start level is read once. Volume changes made during the fade are overwritten by
            // the next step.
            float startVol = ch.Volume;
            // Steps are about 50 ms each, capped at 200. For example, 2000 ms gives 40 steps of 50
            // ms, 60000 ms gives 200 steps of 300 ms, and 30 ms gives 1 step of 30 ms.
            var steps = (int)Math.Clamp(durationMs / 50, 1, 200);
            var stepDelay = durationMs / steps;
            var volStep = (targetVol - startVol) / steps;

            for (var i = 1; i <= steps; i++)
            {
                if (ct.IsCancellationRequested) return;
                var stepVol = startVol + volStep * i;
                RunOnUi(() =>
                {
                    if (!ct.IsCancellationRequested)
                        ApplyVolume(stepVol, channel);
                });
                // When the fade is cancelled, Task.Delay throws, so neither the final apply nor
                // the stop runs.
                await Task.Delay((int)stepDelay, ct);
            }
            // Sets the exact target, because adding steps of volStep can drift by float rounding.
            RunOnUi(() =>
            {
                if (ct.IsCancellationRequested) return;
                ApplyVolume(targetVol, channel);
                // Fading to zero stops the channel, which also clears its queue.
                if (targetVol <= 0f) StopChannel(channel);
            });
        }, ct);
    }

    // === Local "About" music ===
    // Plays the embedded module through the MOD engine, unless a tracker is already playing.
    private const string AboutMusicResource = "pack://application:,,,/Assets/Music/ELYSIUM.MOD";
    // Kept well below channel 0's default gain so the theme reads as background music.
    private const float AboutMusicGain = 0.4f;
    private ChannelSource? _aboutSource;

    public void PlayAboutMusic()
    {
        StopAboutMusic();
        // A tracker on channel 0 owns the engine, so the about music does not start.
        if (_channels[0].IsTracker)
            return;
        try
        {
            var cacheFile = Path.Combine(AppSettings.GetAppDataDir(), "about_music.mod");

            // Copy the embedded module to a real file (once, or when its length changed)
            // so the engine's path-based load applies.
            var resource = Application.GetResourceStream(new Uri(AboutMusicResource));
            if (resource == null)
                return;
            using (resource.Stream)
            {
                // A length mismatch is the only sign of a changed resource.
                if (!File.Exists(cacheFile) || new FileInfo(cacheFile).Length != resource.Stream.Length)
                {
                    using var cache = File.Create(cacheFile);
                    resource.Stream.CopyTo(cache);
                }
            }

            if (NativeBridge.syncterm_mod_load(cacheFile) != 1)
                return;

            // Uses the saved setting, not channel 0's current volume.
            var amplitude = ToAmplitude(_settingsService.Settings.ModPlayerVolume);
            NativeBridge.syncterm_mod_set_volume(amplitude);
            _aboutSource = new ChannelSource(new ModPlayerProvider { Looping = false }, null,
                                             OnAboutMusicEnded)
            {
                // For example, a setting of 1.0 gives 0.85 × 0.4 = 0.34.
                Volume = amplitude * AboutMusicGain
            };
            AudioOutput.Music.Add(_aboutSource);
        }
        catch (Exception)
        {
            StopAboutMusic();
        }
    }

    public void StopAboutMusic()
    {
        var source = _aboutSource;
        if (source == null)
            return;
        _aboutSource = null;
        source.Detach();
        AudioOutput.Music.Remove(source);
        // Leaves the engine running if a tracker on channel 0 has taken it.
        if (!_channels[0].IsTracker)
            NativeBridge.syncterm_mod_stop();
    }

    private void OnAboutMusicEnded(ChannelSource src)
    {
        RunOnUi(() =>
        {
            if (!ReferenceEquals(_aboutSource, src))
                return;
            _aboutSource = null;
            AudioOutput.Music.Remove(src);
            if (!_channels[0].IsTracker)
                NativeBridge.syncterm_mod_stop();
        });
    }

    // === Terminal APC audio ===
    // Enables the native APC audio output to match the soundtrack setting and, once enabled,
    // adds the source that copies it to the speakers.
    public void PrepareSyncTermAudio()
    {
        var enable = _settingsService.Settings.SoundtrackEnabled;
        try
        {
            NativeBridge.syncterm_set_apc_audio_enabled(enable ? 1 : 0);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return; // a native library built before this entry point shipped
        }

        // Added only once. Turning the soundtrack off later silences the source through its level
        // check, without removing it.
        if (enable && _syncTermAudio == null)
        {
            _syncTermAudio = new SyncTermAudioSource(_settingsService);
            AudioOutput.Music.Add(_syncTermAudio);
        }
    }

    // === Cache management ===
    private void PruneCache()
    {
        // The setting is in megabytes. For example, 250 becomes 262,144,000 bytes.
        var maxBytes = _settingsService.Settings.SoundtrackCacheLimitMb;
        if (maxBytes <= 0) maxBytes = DefaultCacheLimitMb;

        var limit = maxBytes * 1024L * 1024L;
        var dir = new DirectoryInfo(_cacheDir);
        var files = dir.GetFiles()
                       .Where(f => !f.Name.EndsWith(".tmp"))
                       .ToArray();

        var totalSize = files.Sum(f => f.Length);
        if (totalSize <= limit) return;

        var playing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < ChannelCount; i++)
            if (_channels[i].CurrentFilename != null)
                playing.Add(_channels[i].CurrentFilename!);

        // Files go oldest first by creation time.
        var byAge = files.OrderBy(f => f.CreationTimeUtc).ToArray();

        foreach (var file in byAge)
        {
            if (totalSize <= limit) break;
            // Files in use are skipped, so the total can stay above the limit.
            if (playing.Contains(file.Name)) continue;
            try
            {
                // A file that fails to delete is not subtracted from the total.
                var fileSize = file.Length;
                file.Delete();
                totalSize -= fileSize;
            }
            catch { }
        }
    }

    public long GetCacheSize()
    {
        if (!Directory.Exists(_cacheDir)) return 0;
        return new DirectoryInfo(_cacheDir).GetFiles()
            .Where(f => !f.Name.EndsWith(".tmp"))
            .Sum(f => f.Length);
    }

    public void ClearCache()
    {
        // Playback is stopped first so the channels release their files.
        StopAll();

        if (!Directory.Exists(_cacheDir)) return;
        foreach (var file in Directory.GetFiles(_cacheDir))
        {
            try { File.Delete(file); } catch { }
        }
    }

    // === Validation ===
    private static string? SanitizeFilename(string filename)
    {
        if (string.IsNullOrEmpty(filename)) return null;
        if (filename.Length > MaxFilenameLength) return null;
        // Only letters, digits, dot, underscore, hyphen and space are allowed, so path separators
        // are rejected.
        if (!FilenameRegex.IsMatch(filename)) return null;
        if (filename.Contains("..")) return null;

        var ext = Path.GetExtension(filename).ToLowerInvariant();
        // The extension check ignores case, and the name comes back with its original case.
        if (!AllowedExtensions.Contains(ext)) return null;

        return filename;
    }

    private static bool IsValidUrl(string url)
    {
        if (string.IsNullOrEmpty(url) || url.Length > MaxUrlLength) return false;
        // Only absolute http and https URLs are accepted.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == "http" || uri.Scheme == "https");
    }

    // === Resolve display name to file path ===
    // Used by tracker(N) / module(N) - resolve logical name (e.g. "500") to actual file.
    public string? ResolveFile(string displayName)
    {
        string? name = null;

        // Lookup order is the display-name map, then an exact safe name, then a base name tried
        // across extensions.
        if (_displayNameMap.TryGetValue(displayName, out var resolved))
            name = resolved;

        if (name == null)
            name = SanitizeFilename(displayName);

        if (name == null)
            name = FindCachedFile(displayName);

        if (name == null)
            return null;

        var file = Path.Combine(_cacheDir, name);
        if (!File.Exists(file))
            return null;

        return file;
    }

    // === Dispose ===
    public void Dispose()
    {
        if (_disposed) return;
        // Set first so that PumpDownloads, RetryLater and WaitAndPlay stop starting new work.
        _disposed = true;

        StopAboutMusic();

        for (var i = 0; i < ChannelCount; i++)
        {
            _channels[i].FadeCts?.Cancel();
            _channels[i].FadeCts?.Dispose();
            StopChannelInternal(i);
        }

        // Downloads still in flight fail once the client is disposed.
        _httpClient.Dispose();

        GC.SuppressFinalize(this);
    }
}
