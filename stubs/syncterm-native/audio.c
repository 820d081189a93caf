/*
 * audio.c - sound of the STAND-IN native terminal engine (not the real engine; written
 * for this project from the C# callers so the C# client can run).
 *
 * syncterm_mod_*: a real tracker player through libxmp (44.1 kHz interleaved stereo int16).
 * audio_bridge_*: the sound device is NOT rebuilt. This is a plain stand-in that accepts
 * PCM, clips and files and keeps the bookkeeping the C# side relies on: a channel counts as
 * playing until the duration of what it was given has passed (files: the duration
 * libsndfile reads, 0 when it cannot), with back-pressure once more than half a second is
 * queued, pause/resume/stop/volume, and a snapshot of the latest samples queued.
 * syncterm_apc_audio_pull: always silence.
 *
 * Audio state is process-wide: syncterm_destroy() does not touch it.
 */
#include "internal.h"

#include <sndfile.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <xmp.h>

/* ------------------------------------------------------------------ tracker (libxmp) */

static xmp_context mx;
static int m_loaded, m_playing;
static float m_vol = 1.0f;

static void mod_apply_volume(void)
{
    int v = (int)(m_vol * 100.0f + 0.5f);
    xmp_set_player(mx, XMP_PLAYER_VOLUME, v < 0 ? 0 : v > 200 ? 200 : v);
}

static void mod_unload(void)
{
    if (m_playing) xmp_end_player(mx);
    if (m_loaded) xmp_release_module(mx);
    m_loaded = m_playing = 0;
}

static int mod_start(void)
{
    if (xmp_start_player(mx, 44100, 0) != 0) return 0;
    m_playing = 1;
    mod_apply_volume();
    return 1;
}

EXPORT int syncterm_mod_load(const char *filePath)
{
    int ok = 0;
    LOCK();
    mod_unload();
    if (!mx) mx = xmp_create_context();
    if (mx && filePath && xmp_load_module(mx, filePath) == 0) {
        m_loaded = 1;
        ok = mod_start();
        if (!ok) mod_unload();
    }
    UNLOCK();
    return ok ? 1 : 0;
}

/* Frames rendered, or 0 once the module has played through (or nothing is loaded). */
EXPORT int syncterm_mod_get_pcm(int16_t *buffer, int frames)
{
    int r = 0;
    LOCK();
    if (m_playing && buffer && frames > 0) {
        if (xmp_play_buffer(mx, buffer, frames * 4, 1) == 0) r = frames;
        else m_playing = 0;
    }
    UNLOCK();
    return r;
}

EXPORT void syncterm_mod_restart(void)
{
    LOCK();
    if (m_loaded) {
        if (m_playing) xmp_end_player(mx);
        m_playing = 0;
        mod_start();
    }
    UNLOCK();
}

EXPORT void syncterm_mod_stop(void) { LOCK(); mod_unload(); UNLOCK(); }

EXPORT void syncterm_mod_set_volume(float volume)
{
    LOCK();
    m_vol = volume < 0 ? 0 : volume > 2 ? 2 : volume;
    if (m_playing) mod_apply_volume();
    UNLOCK();
}

EXPORT int syncterm_mod_is_playing(void) { LOCK(); int r = m_playing; UNLOCK(); return r; }

EXPORT void syncterm_mod_seek(int positionMs)
{
    LOCK();
    if (m_playing) xmp_seek_time(mx, positionMs < 0 ? 0 : positionMs);
    UNLOCK();
}

/* ------------------------------------------------------------------ audio bridge stand-in */

#define NCH 16
#define NCLIP 16
#define SNAP 4096          /* stereo frames kept for the snapshot */
#define MAX_AHEAD 0.5      /* seconds queued before queue_pcm reports back-pressure */

static struct {
    double end;            /* monotonic time the queued audio runs out; 0 = idle */
    double left;           /* remaining seconds while paused */
    double file_len;       /* duration of the file given to play_file */
    int paused, loop;
    float vol;
    int16_t snap[SNAP * 2];
    int snap_n, snap_pos;
} ch[NCH];

static struct { int16_t *pcm; int frames, rate, nch; } clips[NCLIP];

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static int valid(int c) { return c >= 0 && c < NCH; }

static void snap_add(int c, const int16_t *s, int frames, int nch)
{
    for (int i = 0; i < frames; i++) {
        int16_t l = s[i * nch], r = nch > 1 ? s[i * nch + 1] : l;
        ch[c].snap[ch[c].snap_pos * 2] = l;
        ch[c].snap[ch[c].snap_pos * 2 + 1] = r;
        ch[c].snap_pos = (ch[c].snap_pos + 1) % SNAP;
        if (ch[c].snap_n < SNAP) ch[c].snap_n++;
    }
}

static void ch_stop(int c)
{
    ch[c].end = ch[c].left = ch[c].file_len = 0;
    ch[c].paused = ch[c].loop = 0;
    ch[c].snap_n = ch[c].snap_pos = 0;
}

static int ch_playing(int c)
{
    if (ch[c].paused) return ch[c].left > 0;
    if (ch[c].loop && ch[c].end > 0) return 1;
    return ch[c].end > now_s();
}

EXPORT int audio_bridge_init(void)
{
    LOCK();
    for (int c = 0; c < NCH; c++) {
        ch_stop(c);
        ch[c].vol = 1.0f;
    }
    UNLOCK();
    return 1;
}

EXPORT void audio_bridge_shutdown(void)
{
    LOCK();
    for (int c = 0; c < NCH; c++) ch_stop(c);
    for (int i = 0; i < NCLIP; i++) {
        free(clips[i].pcm);
        clips[i].pcm = NULL;
    }
    UNLOCK();
}

static int take_pcm(int c, const int16_t *samples, int frames, int rate, int nch, int replace)
{
    if (!valid(c) || !samples || frames <= 0 || rate <= 0 || nch < 1 || nch > 8) return 0;
    double dur = (double)frames / rate, t = now_s();
    LOCK();
    int ok = 1;
    if (replace) {
        ch_stop(c);
        ch[c].end = t + dur;
    } else if (ch[c].paused) {
        ch[c].left += dur;
    } else if (ch[c].end - t > MAX_AHEAD) {
        ok = 0;                                     /* full: the caller retries */
    } else {
        ch[c].loop = 0;
        ch[c].end = (ch[c].end > t ? ch[c].end : t) + dur;
    }
    if (ok) snap_add(c, samples, frames, nch);
    UNLOCK();
    return ok;
}

EXPORT int audio_bridge_play_pcm(int channel, int16_t *samples, int frames, int sampleRate, int numChannels)
{
    return take_pcm(channel, samples, frames, sampleRate, numChannels, 1);
}

EXPORT int audio_bridge_queue_pcm(int channel, int16_t *samples, int frames, int sampleRate, int numChannels)
{
    return take_pcm(channel, samples, frames, sampleRate, numChannels, 0);
}

/* Duration from libsndfile; 0 (nothing plays) when it cannot read the file. */
EXPORT int audio_bridge_play_file(int channel, const char *filepath, int loop)
{
    if (!valid(channel) || !filepath) return 0;
    SF_INFO info;
    memset(&info, 0, sizeof info);
    SNDFILE *f = sf_open(filepath, SFM_READ, &info);
    double dur = 0;
    if (f) {
        if (info.samplerate > 0 && info.frames > 0 && info.frames < SF_COUNT_MAX) dur = (double)info.frames / info.samplerate;
        sf_close(f);
    }
    LOCK();
    ch_stop(channel);
    if (dur > 0) {
        ch[channel].end = now_s() + dur;
        ch[channel].file_len = dur;
        ch[channel].loop = loop != 0;
    }
    UNLOCK();
    return dur > 0 ? 1 : 0;
}

EXPORT void audio_bridge_stop(int channel)
{
    if (!valid(channel)) return;
    LOCK();
    ch_stop(channel);
    UNLOCK();
}

EXPORT void audio_bridge_stop_all(void)
{
    LOCK();
    for (int c = 0; c < NCH; c++) ch_stop(c);
    UNLOCK();
}

EXPORT void audio_bridge_pause(int channel)
{
    if (!valid(channel)) return;
    LOCK();
    if (!ch[channel].paused && ch_playing(channel)) {
        ch[channel].left = ch[channel].end - now_s();
        if (ch[channel].left <= 0) ch[channel].left = ch[channel].loop ? ch[channel].file_len : 0;
        ch[channel].paused = 1;
    }
    UNLOCK();
}

EXPORT void audio_bridge_resume(int channel)
{
    if (!valid(channel)) return;
    LOCK();
    if (ch[channel].paused) {
        ch[channel].paused = 0;
        ch[channel].end = now_s() + ch[channel].left;
        ch[channel].left = 0;
    }
    UNLOCK();
}

EXPORT void audio_bridge_set_volume(int channel, float volume)
{
    if (!valid(channel)) return;
    LOCK();
    ch[channel].vol = volume;
    UNLOCK();
}

/* Files only: the remaining time becomes length - position. */
EXPORT void audio_bridge_seek(int channel, int positionMs)
{
    if (!valid(channel)) return;
    LOCK();
    double len = ch[channel].file_len, pos = positionMs / 1000.0;
    if (len > 0 && pos >= 0 && pos < len) {
        if (ch[channel].paused) ch[channel].left = len - pos;
        else ch[channel].end = now_s() + len - pos;
    }
    UNLOCK();
}

EXPORT int audio_bridge_is_playing(int channel)
{
    if (!valid(channel)) return 0;
    LOCK();
    int r = ch_playing(channel);
    UNLOCK();
    return r;
}

/* The latest stereo frames queued on the channel, oldest first. */
EXPORT int audio_bridge_get_pcm_snapshot(int channel, int16_t *buffer, int maxFrames)
{
    if (!valid(channel) || !buffer || maxFrames <= 0) return 0;
    LOCK();
    int n = ch[channel].snap_n < maxFrames ? ch[channel].snap_n : maxFrames;
    if (!ch_playing(channel)) n = 0;
    for (int i = 0; i < n; i++) {
        int k = (ch[channel].snap_pos - n + i + SNAP) % SNAP;
        buffer[i * 2] = ch[channel].snap[k * 2];
        buffer[i * 2 + 1] = ch[channel].snap[k * 2 + 1];
    }
    UNLOCK();
    return n;
}

EXPORT int audio_bridge_load_clip(int clipId, int16_t *samples, int frames, int sampleRate, int numChannels)
{
    if (clipId < 0 || clipId >= NCLIP || !samples || frames <= 0 || sampleRate <= 0 || numChannels < 1 || numChannels > 2)
        return 0;
    size_t n = (size_t)frames * (size_t)numChannels;
    int16_t *copy = malloc(n * sizeof *copy);
    if (!copy) return 0;
    memcpy(copy, samples, n * sizeof *copy);
    LOCK();
    free(clips[clipId].pcm);
    clips[clipId].pcm = copy;
    clips[clipId].frames = frames;
    clips[clipId].rate = sampleRate;
    clips[clipId].nch = numChannels;
    UNLOCK();
    return 1;
}

EXPORT int audio_bridge_play_clip(int clipId, float gain)
{
    (void)gain;
    if (clipId < 0 || clipId >= NCLIP) return 0;
    LOCK();
    int r = clips[clipId].pcm != NULL;
    UNLOCK();
    return r;
}

/* ------------------------------------------------------------------ ANSI-music / APC audio */

static int apc_enabled;
static char apc_cache_dir[1024];

EXPORT void syncterm_set_apc_audio_enabled(int enabled) { LOCK(); apc_enabled = enabled != 0; UNLOCK(); }

EXPORT void syncterm_set_apc_cache_dir(const char *dir)
{
    LOCK();
    strncpy(apc_cache_dir, dir ? dir : "", sizeof apc_cache_dir - 1);
    UNLOCK();
}

/* The caller uses the whole buffer whatever this returns: always frames of silence. */
EXPORT int syncterm_apc_audio_pull(int16_t *buffer, int frames)
{
    if (!buffer || frames <= 0) return 0;
    memset(buffer, 0, (size_t)frames * 2 * sizeof *buffer);
    return frames;
}
