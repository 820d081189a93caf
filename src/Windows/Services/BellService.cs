using System;
using System.Media;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TERMinator.Windows.Services;

/// <summary>
/// Plays terminal bell sounds using NAudio.
/// </summary>
public class BellService : IDisposable
{
    // Sample rate for generated sounds
    private const int SampleRate = 44100;

    // Reusable audio pipeline to avoid constructing new objects per call
    private BufferedWaveProvider? _bufferedProvider;
    /// <summary>
    /// The provider actually registered with AudioOutput.Effects. Stop removes it by this
    /// reference.
    /// </summary>
    private ISampleProvider? _input;
    private bool _disposed;

    // Cache the generated audio bytes per bell index and volume
    private int _cachedIndex = -1;
    private float _cachedVolume = -1f;
    private byte[]? _cachedWavBytes;

    /// <summary>
    /// Warm up the audio pipeline so the first bell sound has no initialization latency.
    /// </summary>
    public void WarmUp() => EnsureDeviceReady();

    /// <summary>
    /// Builds the pipeline only when it is missing. BufferLength is in bytes: SampleRate * 4 =
    /// 176400 bytes holds 88200 16-bit mono samples, two seconds. The longest bell (index 26, 250
    /// ms) is 11025 samples or 22050 bytes. DiscardOnBufferOverflow drops excess data instead of
    /// throwing.
    /// </summary>
    private void EnsureDeviceReady()
    {
        // Both must be set for the pipeline to count as ready.
        if (_input != null && _bufferedProvider != null)
            return;

        // Release any existing pipeline first
        Stop();

        // Create a buffered provider for streaming-like playback
        _bufferedProvider = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, 1))
        {
            BufferLength = SampleRate * 4, // enough for a few seconds
            DiscardOnBufferOverflow = true
        };

        // The 44100 Hz, 16-bit, mono format above must match how PlayBell packs shorts into bytes.
        // The wrapped provider is kept in _input because Stop removes it from AudioOutput.Effects
        // by this same reference.
        _input = AudioOutput.Conform(_bufferedProvider.ToSampleProvider());
        // Added once and kept until Stop. Later bells only refill _bufferedProvider and never add
        // another input.
        AudioOutput.Effects.Add(_input);
    }

    /// <summary>
    /// Play a bell sound by index.
    /// </summary>
    public void PlayBell(int index, float volume)
    {
        // Checked before the cache, so the system beep never touches the cached bytes or builds
        // the pipeline. Must stay equal to the last index of BellNames and BellDescriptions.
        if (index == 29)  // System Default
        {
            SystemSounds.Beep.Play();
            return;
        }

        // Generate and cache the audio data once per index + volume
        if (_cachedWavBytes == null || index != _cachedIndex || Math.Abs(volume - _cachedVolume) > 0.001f)
        {
            // Regenerates when the index differs or the volume moves by more than 0.001. For
            // example, 0.5 then 0.5005 reuses the bytes, while 0.5 then 0.502 rebuilds them.
            var samples = GenerateBell(index);
            // Any index outside 0–28, negatives included, also lands here because GenerateBell
            // returns null for it. The cache keys are left unchanged.
            if (samples == null || samples.Length == 0)
            {
                SystemSounds.Beep.Play();
                return;
            }

            // Apply volume scaling once during generation
            if (volume < 1.0f)
            {
                // Only volumes below 1.0 are applied, so 1.0 and above play at the generated
                // level. Scaling in place cannot compound, because every generator returns a newly
                // allocated array. The cast truncates toward zero: 16383 * 0.5 = 8191.5 becomes
                // 8191.
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (short)(samples[i] * volume);
            }

            // Pre-convert to raw byte buffer (WAV data after the 44-byte header equivalent)
            _cachedWavBytes = new byte[samples.Length * sizeof(short)];
            // BlockCopy copies the shorts' in-memory bytes. On little-endian hardware that is the
            // 16-bit little-endian PCM layout the WaveFormat describes. Length is samples * 2,
            // e.g. 4410 samples give 8820 bytes.
            Buffer.BlockCopy(samples, 0, _cachedWavBytes, 0, _cachedWavBytes.Length);
            // The keys are written only after the bytes are built, so the fallback return above
            // leaves the previous cache intact.
            _cachedIndex = index;
            _cachedVolume = volume;
        }

        // Runs after generation so the early-return paths above never build the pipeline.
        EnsureDeviceReady();

        // Feed the cached bytes to the buffered provider (non-blocking)
        _bufferedProvider!.ClearBuffer();
        // ClearBuffer runs first so a new bell replaces whatever is still queued from the previous
        // one. Without it, rapid bells would stack up behind each other, and once 176400 bytes
        // were queued the discard setting would drop the newest data.
        _bufferedProvider.AddSamples(_cachedWavBytes, 0, _cachedWavBytes.Length);
    }

    /// <summary>Removes the persistent output from the mixer. Safe to call when nothing is playing.</summary>
    public void Stop()
    {
        // The null check lets Stop run on the first EnsureDeviceReady call, before anything was
        // added, and on repeated calls.
        if (_input != null)
            AudioOutput.Effects.Remove(_input);

        _input = null;
        // Both fields are cleared together because EnsureDeviceReady rebuilds when either is null.
        _bufferedProvider = null;
    }

    /// <summary>Force regeneration of audio cache on next play.</summary>
    public void InvalidateCache()
    {
        // _cachedVolume is left as is. -1 can never equal a valid index, so the next PlayBell
        // regenerates whatever the volume.
        _cachedWavBytes = null;
        _cachedIndex = -1;
    }

    /// <summary>
    /// Generate bell audio samples based on the bell index.
    /// Returns null for index 29 (system default).
    /// </summary>
    private short[]? GenerateBell(int index)
    {
        // Case numbers are positions in BellNames and BellDescriptions, so reordering one without
        // the others mismatches sound and label. Index 9 is the only case that passes arguments,
        // reusing the generic square-wave generator.
        return index switch
        {
            0 => GenerateAltair(),      // Altair 8800 (1975)
            1 => GenerateAppleII(),     // Apple II (1977)
            2 => GeneratePET(),         // Commodore PET (1977)
            3 => GenerateTRS80(),       // TRS-80 (1977)
            4 => GenerateVT100(),       // DEC VT100 (1978)
            5 => GenerateAtari(),       // Atari 8-bit (1979)
            6 => GenerateAppleIII(),    // Apple III SOS (1980)
            7 => GenerateVIC20(),       // VIC-20 (1980)
            8 => GenerateCoCo(),        // Tandy CoCo 1/2 (1980)
            9 => GenerateSquareWave(1000, 150), // IBM PC Speaker (1981)
            10 => GenerateBBCMicro(),   // BBC Micro (1981)
            11 => GenerateZX81(),       // ZX81 (1981)
            12 => GenerateTI99(),       // TI-99/4A (1981)
            13 => GenerateOsborne(),    // Osborne 1 (1981)
            14 => GenerateC64(),        // Commodore 64 (1982) - #1
            15 => GenerateZXSpectrum(), // ZX Spectrum (1982) - #2
            16 => GenerateKaypro(),     // Kaypro (1982)
            17 => GenerateColeco(),     // ColecoVision (1982)
            18 => GenerateNES(),        // NES / Famicom (1983)
            19 => GenerateMSX(),        // MSX (1983)
            20 => GenerateMacClassic(), // Macintosh Classic (1984)
            21 => GenerateAmstradCPC(), // Amstrad CPC (1984)
            22 => GenerateTandy1000(),  // Tandy 1000 (1984)
            23 => GeneratePCjr(),       // IBM PCjr (1984)
            24 => GenerateAmiga(),      // Amiga (1985)
            25 => GenerateArchimedes(), // Acorn Archimedes (1987)
            26 => GenerateNeXT(),       // NeXT Computer (1988)
            27 => GenerateGameBoy(),    // Game Boy (1989) - #3
            28 => GenerateSun(),        // Sun Workstation (1989)
            _ => null                   // System Default
        };
    }

    // 1. Altair 8800 Integrated Bell (1975)
    // Harsh, electronic, buzzy with distinct digital harmonics
    // Multiple harmonically unrelated tones creating dissonant harshness
    private static short[] GenerateAltair()
    {
        int duration = 200; // 150-200ms
        // 200 ms gives 8820 samples. quantizationSteps is 882, so the first and last 10% are
        // linear ramps.
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];

        // Dissonant harmonics: 800Hz, 1200Hz, 400Hz - harmonically unrelated
        // Creates harsh, buzzy electronic character
        double phase = 0;

        // Add subtle digital quantization artifacts
        int quantizationSteps = samples / 10;

        for (int i = 0; i < samples; i++)
        {
            // Multiple dissonant frequencies
            double freq1 = 800 + (i % 100) * 5;  // Frequency modulation for buzz
            double freq2 = 1200 + (i % 73) * 7;   // Different modulation rate
            double freq3 = 400 + (i % 150) * 3;   // Lower component

            phase += 2.0 * Math.PI / SampleRate;

            // Sum multiple sine waves with different frequencies for dissonance
            double sample = (Math.Sin(phase * freq1) * 0.4 +
                            Math.Sin(phase * freq2) * 0.3 +
                            Math.Sin(phase * freq3) * 0.3);

            // Add digital quantization (harsh stepping)
            if (i % 44 < 22)
                sample *= 0.8;  // Creates harsh digital gating

            // Sharp attack, quick decay - hardware buzzer style
            if (i < quantizationSteps)
                sample *= (double)i / quantizationSteps;
            else if (i > samples - quantizationSteps)
                sample *= (double)(samples - i) / quantizationSteps;

            // The weights sum to 1.0 and the 0.8 gating only lowers the level, so output stays
            // within ±16383.
            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 2. Apple II Speaker (1977)
    // Pure, clean 1kHz square wave
    private static short[] GenerateAppleII()
    {
        int duration = 100; // 100-150ms
        int frequency = 1000; // Pure electronic tone
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        // Integer division gives 44100 / 1000 = 44 samples, so the real pitch is 44100 / 44 ≈ 1002
        // Hz, with 22 high and 22 low samples. The same truncation shifts every square-wave pitch
        // in this file slightly.
        int squarePeriod = SampleRate / frequency;

        // Sharp attack and quick decay
        int attackTime = samples / 10;

        // The ramps give 0 at i = 0, so playback starts without a click. The release reaches
        // 1/attackTime at the last sample, not exactly 0.
        for (int i = 0; i < samples; i++)
        {
            // Perfect square wave
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Sharp envelope
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 3. Commodore PET CB1 Tape (1977)
    // Cassette tape audio signature: very short, high-pitched with quick decay
    private static short[] GeneratePET()
    {
        int duration = 50; // Very short - 30-50ms
        int frequency = 1000; // High freq for cassette tape character
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int squarePeriod = SampleRate / frequency;

        for (int i = 0; i < samples; i++)
        {
            // Square wave for cassette tone
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Exponential decay giving it a "tick" character
            double decayRate = (double)i / samples;
            // Amplitude falls linearly from 1 at the first sample to 1/2205 at the last. With no
            // attack ramp, the tone starts at full level.
            sample *= (1.0 - decayRate);

            data[i] = (short)(sample * short.MaxValue * 0.6);
        }

        return data;
    }

    // 4. TRS-80 Cassette Port Audio (1977)
    // Slightly buzzy cassette audio sound at ~450Hz with complex harmonics
    private static short[] GenerateTRS80()
    {
        int duration = 120; // ~100-150ms
        double fundamentalFreq = 450; // ~450Hz buzzy tone
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 10;

        for (int i = 0; i < samples; i++)
        {
            // Frequency wobble creates the "warbling cassette" character
            double wobble = 1.0 + 0.02 * Math.Sin(2.0 * Math.PI * i * 30 / SampleRate);
            double currentFreq = fundamentalFreq * wobble;
            // wobble swings ±2% at 30 Hz, so currentFreq spans 441–459 Hz and the period 100 down
            // to 96 samples. Max(…, 1) keeps the modulo divisor above zero. Since i keeps counting
            // while the period changes, i % squarePeriod jumps at each change instead of
            // continuing the cycle.
            int squarePeriod = Math.Max((int)(SampleRate / currentFreq), 1);

            // Square wave gives the cassette "chirp" character
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Sharp envelope
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.55);
        }

        return data;
    }

    // 5. DEC VT100 Bell (1978) - THE classic terminal bell
    // DC305 with RC020 router: clean tone ~750Hz for 0.5 seconds
    // Burr-Brown Op Amp (350Hz resonant peak), clipped by rubber-tip hammer
    private static short[] GenerateVT100()
    {
        int duration = 100; // ~0.5s actual, but snappier for UI responsiveness
        int frequency = 800; // 600-1000Hz clean tone
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 20; // Fast but clean attack
        // Over 4410 samples, the attack takes 220 samples, the level is flat until 1470, then 1 −
        // p² falls to 0 over the last 2940.
        int decayStart = samples / 3;  // Clean decay, not heavily buzzy

        for (int i = 0; i < samples; i++)
        {
            // Clean sine wave - the DC305 is a pure tone generator
            double sample = Math.Sin(2.0 * Math.PI * i * frequency / SampleRate);

            // Clean envelope: quick attack, sustained, then decay
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > decayStart)
            {
                // Smooth decay, not harsh gating
                double decayProgress = (double)(i - decayStart) / (samples - decayStart);
                sample *= 1.0 - decayProgress * decayProgress; // Quadratic decay
            }

            data[i] = (short)(sample * short.MaxValue * 0.75);
        }

        return data;
    }

    // 6. Atari 8-bit Bell (1979)
    // Atari 400/800 - POKEY chip, very low fidelity, buzzy, shocking but memorable
    private static short[] GenerateAtari()
    {
        int duration = 120; // ~120ms
        int frequency = 960; // ~920-960Hz
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        // 44100 / 960 truncates to 45 samples, about 980 Hz.
        int squarePeriod = SampleRate / frequency;

        // samples / 10 = 529 here, so the 300-sample cap applies (about 6.8 ms).
        int attackTime = Math.Min(samples / 10, 300);

        for (int i = 0; i < samples; i++)
        {
            // POKEY-characteristic square wave
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Sharp envelope
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 7. Apple III Bell (1980)
    // Profoundly annoying 6-bit DAC sound - "completely unanticipated" shriek per reviews
    // 770Hz tone with a third harmonic and 6-bit DAC stepping for piercing, metallic character
    private static short[] GenerateAppleIII()
    {
        int duration = 140; // ~140ms
        double frequency = 770; // ~770Hz standard terminal bell
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 12;

        for (int i = 0; i < samples; i++)
        {
            // Pure tone with harmonics for "piercing" quality
            double t = 2.0 * Math.PI * i * frequency / SampleRate;
            // The weights sum to 1.0, so the quantization below works on −1..1. Truncation toward
            // zero gives 65 levels in steps of 1/32, e.g. 0.99 → 31/32.
            double sample = Math.Sin(t) * 0.8 + Math.Sin(t * 3) * 0.2;

            // 6-bit DAC stepped/quantized - gives that "pointed metallic" character
            sample = (int)(sample * 32) / 32.0;

            // Fast decay - short and punchy
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.6);
        }

        return data;
    }

    // 8. VIC-20 Bell (1980)
    // MOS 6561/6565 VIC chip: 3 width-programmable square wave generators
    // Distinctive PC bell sound - buzzy due to 4-level siren and octave generator feedback
    private static short[] GenerateVIC20()
    {
        int duration = 150; // ~150ms
        int freq1 = 523; // C5
        int freq2 = 659; // E5 - slight detuning for 2-tone
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 8;
        // Periods are 84 and 66 samples, about 525 and 668 Hz.
        int squarePeriod1 = SampleRate / freq1;
        int squarePeriod2 = SampleRate / freq2;

        for (int i = 0; i < samples; i++)
        {
            // Width-programmable square wave generators
            double wave1 = (i % squarePeriod1 < squarePeriod1 / 2) ? 1.0 : -1.0;
            // Mixes can only be ±1.0 or ±0.2. After the 1/8 quantization, 0.2 becomes 0.125 (1.6
            // truncates to 1).
            double wave2 = (i % squarePeriod2 < squarePeriod2 / 2) ? 1.0 : -1.0;

            // Octave generator feedback creates buzzy character
            double sample = (wave1 * 0.6 + wave2 * 0.4);

            // 4-level noise siren effect (quantization)
            sample = (int)(sample * 8) / 8.0;

            // Envelope
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.55);
        }

        return data;
    }

    // 9. Tandy Color Computer (CoCo / Dragon 32 / Dragon 64) (1980)
    // Motorola MC6847 VDG + 6-bit DAC for SOUND command
    // Unique character - digitized via DAC rather than simple toggle
    private static short[] GenerateCoCo()
    {
        int duration = 130; // ~130ms
        double frequency = 660; // SOUND command default frequency
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 10;

        for (int i = 0; i < samples; i++)
        {
            // DAC-based waveform (output goes to RCA jack via 6-bit DAC)
            double t = 2.0 * Math.PI * i * frequency / SampleRate;
            // The weights 0.7 + 0.2 + 0.1 sum to 1.0, keeping the peak within ±1.
            double sample = Math.Sin(t) * 0.7 + Math.Sin(t * 2) * 0.2 + Math.Sin(t * 3) * 0.1;

            // 6-bit DAC quantization
            sample = (int)(sample * 32) / 32.0;

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.6);
        }

        return data;
    }

    // 10. IBM PC Speaker (1981)
    // Intel 8253 Programmable Interval Timer
    // Raw "out 0x61" - electromechanical click-clack, terminus of "dumb" digital sound
    private static short[] GenerateSquareWave(int frequency, int durationMs)
    {
        // frequency must be between 1 and SampleRate. Above 44100, squarePeriod becomes 0 and the
        // modulo throws DivideByZeroException; 0 throws in the division itself.
        int samples = SampleRate * durationMs / 1000;
        var data = new short[samples];
        int squarePeriod = SampleRate / frequency;

        // Cap the attack/release length
        int attackTime = Math.Min(samples / 10, 500);
        // For the 150 ms call, samples / 10 = 661 is capped to 500, so sustain ends at sample
        // 6115. Release still divides by attackTime and reaches 1/500 at the last sample.
        int sustainEnd = samples - attackTime;

        for (int i = 0; i < samples; i++)
        {
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > sustainEnd)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.3);
        }

        return data;
    }

    // 11. BBC Micro (1981)
    // SN76489 dual-sine with pitch glide (2000Hz to 800Hz)
    // Fast-decaying sweep - often described as a high-pitched chirp in Music 5000 production
    private static short[] GenerateBBCMicro()
    {
        int duration = 200; // Fast chirp - 200ms
        double startFreq = 2000; // Initial high pitch
        double endFreq = 800;    // End frequency
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 10;
        double phase = 0;

        for (int i = 0; i < samples; i++)
        {
            // Frequency glide from high to low
            double progress = (double)i / samples;
            double currentFreq = startFreq + (endFreq - startFreq) * progress;

            // Phase is accumulated so the glide stays continuous while the frequency changes. The
            // glide is linear, 2000 → 800 Hz over 8820 samples, e.g. 1400 Hz halfway.
            phase += 2.0 * Math.PI * currentFreq / SampleRate;
            double sample = Math.Sin(phase);

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.6);
        }

        return data;
    }

    // 12. ZX81 Bell (1981)
    // Ferranti ULA 5A - 1-bit output toggle
    // Extremely harsh, nasty, aliasing-filled - "one of the worst if not worst bell sounds"
    private static short[] GenerateZX81()
    {
        int duration = 60; // Very short - 50-80ms
        int frequency = 900; // High, buzzy tone
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int squarePeriod = SampleRate / frequency;

        for (int i = 0; i < samples; i++)
        {
            // Pure square wave - ULA's PL0 output toggle
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Louder duty relative to space (mimics the ULA stuck beeper on duty cycle)
            double decayRate = (double)i / samples;
            // Falls linearly to half amplitude with no ramps, so both onset and cut-off are
            // abrupt. Period 44100 / 900 = 49 samples, exactly 900 Hz.
            sample *= (1.0 - decayRate * 0.5);

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 13. TI-99/4A (1981)
    // Texas Instruments TMS9919 PSG chip with dual-tone glitchy output
    // Known as having a "bad beep" - has a distinctive warble/vibrato and processing glitch
    // The two tones don't always play in sync, giving it that famous TI "warble" or glitch
    private static short[] GenerateTI99()
    {
        int duration = 200; // Longer - 200ms
        double fundamentalFreq = 660; // E5-ish (random enough)
        double harmonicFreq = fundamentalFreq * 1.5; // Bright fifth harmonic
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 10;

        for (int i = 0; i < samples; i++)
        {
            // The TI "warble" comes from slight frequency modulation
            double warble = 0.03 * Math.Sin(2.0 * Math.PI * i * 25 / SampleRate);
            double currentFund = fundamentalFreq * (1.0 + warble);
            double currentHarm = harmonicFreq * (1.0 + warble);

            // Two unsynchronized PSG tones that don't line up perfectly
            int period1 = Math.Max((int)(SampleRate / currentFund), 1);
            // Both tones warble ±3% at 25 Hz. Periods run 64–68 samples for the 660 Hz tone and
            // 43–45 for the 990 Hz tone. The 0.6 + 0.4 mix keeps the peak at ±1.
            int period2 = Math.Max((int)(SampleRate / currentHarm), 1);

            double tone1 = (i % period1 < period1 / 2) ? 1.0 : -1.0;
            double tone2 = (i % period2 < period2 / 2) ? 1.0 : -1.0;

            // The famous TI glitch: tones don't always align
            double sample = (tone1 * 0.6 + tone2 * 0.4);

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 14. Osborne 1 (1981)
    // Most portable CP/M computer of its era. Uses CP/M terminal bell with fairly
    // harsh and grating tone - similar to Zenith Z-89 in character.
    // 2kHz high-pitched beep, piezoelectric speaker
    private static short[] GenerateOsborne()
    {
        int duration = 80; // Short and punchy
        int frequency = 2000; // High-pitched 2kHz piezo tone
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int squarePeriod = SampleRate / frequency;

        for (int i = 0; i < samples; i++)
        {
            // Square wave with grating quality
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Add slight 4kHz harmonic for the piezo ringing
            double harmonic = Math.Sin(2.0 * Math.PI * i * 4000 / SampleRate) * 0.15;
            // Square at 0.85 plus sine at 0.15 peaks at 1.0. The period is 44100 / 2000 = 22
            // samples, about 2005 Hz.
            sample = sample * 0.85 + harmonic;

            // Fast decay - short and punchy
            double decayRate = (double)i / samples;
            // 1 − p² stays near full early (0.75 at halfway) and nears 0 at the end. There is no
            // attack ramp.
            sample *= (1.0 - decayRate * decayRate);

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // #1 Bell: Commodore 64 (1982)
    // THE iconic game bell - SID chip pulse wave with PWM
    // Extensively sampled, used in countless games and demos - this IS "computer game audio"
    // Pulse wave with modulating duty cycle creates that characteristic "ah-bee" sound
    private static short[] GenerateC64()
    {
        int duration = 200; // Longer for game bell character
        int frequency = 750; // Defined by C64 BIOS
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 20;

        for (int i = 0; i < samples; i++)
        {
            // SID pulse wave with duty cycle modulation
            double phase = ((double)i * frequency / SampleRate) % 1.0;
            // i·750/44100 is never negative, so % 1.0 already yields 0..1 and the Floor
            // subtraction changes nothing. The triangle runs −1 → 1 → −1 per cycle, starting at
            // −1.
            double t = phase - Math.Floor(phase);

            // Triangle wave variation for PW effect (rather than pure pulse)
            double sample = t < 0.5 ? (4 * t - 1) : (3 - 4 * t);

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else
            {
                // Exponential decay with doubling - gives classic C64 character
                double decayProgress = (double)(i - attackTime) / (samples - attackTime);
                // Decay begins right after the 441-sample attack, falling from 1 to 0 with no
                // sustain.
                sample *= (1.0 - decayProgress) * (1.0 - decayProgress);
            }

            data[i] = (short)(sample * short.MaxValue * 0.7);
        }

        return data;
    }

    // #2 Bell: ZX Spectrum (1982)
    // THE most iconic British retro bell - 1-bit beeper with pitch glide
    // 2400Hz → 800Hz synthesized sweep - 0.1s overall, consists of 3 stages
    // This single sound launched thousands of games and defines "Speccy" memories
    private static short[] GenerateZXSpectrum()
    {
        int duration = 150; // Original 0.1s, but slightly extended for impact
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 12;
        double phase = 0;

        // 3-stage pitch bend as described: 2000-2400Hz, 1000Hz, then 800Hz
        for (int i = 0; i < samples; i++)
        {
            // The piecewise frequency is continuous at the joins: 2400 Hz at p = 0, 1000 Hz at p =
            // 0.1, 800 Hz at p = 0.3 and held after. Over 6615 samples the first stage lasts 661
            // samples.
            double progress = (double)i / samples;
            double currentFreq;

            // Stage 1: Rapid drop from ~2400 to ~1000Hz
            if (progress < 0.1)
                currentFreq = 2400 - (progress / 0.1) * 1400;
            // Stage 2: Hold at ~1000Hz
            else if (progress < 0.3)
                currentFreq = 1000 - ((progress - 0.1) / 0.2) * 200;
            // Stage 3: Final drop to 800Hz
            else
                currentFreq = 800;

            // Accumulating phase keeps the square edges continuous across frequency changes. The
            // sign of the sine becomes the 1-bit output.
            phase += 2.0 * Math.PI * currentFreq / SampleRate;

            // 1-bit ULA output - hard on/off
            double sample = Math.Sin(phase) > 0 ? 1.0 : -1.0;

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 16. Kaypro (1982)
    // Intel 8253 PIT (same as IBM PC: ~8254) - CP/M bell via terminal emulation
    // Very common with DEC VT100 in terminal emulators - sharp but professional
    // Controlled by 8254 timer, not a dedicated audio chip
    // Kaypro 2/2x used the PC Speaker; Kaypro 4/4x had an on-board speaker
    private static short[] GenerateKaypro()
    {
        int duration = 100;
        int frequency = 800;
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int squarePeriod = SampleRate / frequency;
        int attackTime = samples / 15;

        for (int i = 0; i < samples; i++)
        {
            // 8253/8254 PIT-derived square wave
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 17. ColecoVision (1982)
    // SN76489 PSG: Three square wave channels + noise channel
    // Had descending arpeggios (limited to three notes) - known for high quality sampled sounds
    private static short[] GenerateColeco()
    {
        int duration = 120;
        // Descending pattern: C6 → A5 → F5
        int[] frequencies = { 1047, 880, 698 };
        int totalSamples = SampleRate * duration / 1000;
        // 5292 / 3 = 1764 exactly. With a remainder, the last samples of data would stay zero.
        int samplesPerNote = totalSamples / frequencies.Length;
        var data = new short[totalSamples];

        for (int note = 0; note < frequencies.Length; note++)
        {
            int freq = frequencies[note];
            int squarePeriod = SampleRate / freq;
            int startSample = note * samplesPerNote;

            for (int i = 0; i < samplesPerNote; i++)
            {
                // SN76489-style square wave
                double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

                // Attack and decay per note
                double noteProgress = (double)i / samplesPerNote;
                if (noteProgress < 0.1)
                    sample *= noteProgress / 0.1;
                else if (noteProgress > 0.7)
                    sample *= (1.0 - noteProgress) / 0.3;

                data[startSample + i] = (short)(sample * short.MaxValue * 0.5);
            }
        }

        return data;
    }

    // 18. NES / Famicom (1983)
    // Ricoh 2A03 APU: Pulse channels (12.5/25/50%), Triangle channel, Noise channel
    // Fun Fact: The NES bell is supposedly what your body remembers when pressing controller buttons today
    private static short[] GenerateNES()
    {
        int duration = 150;
        double baseFreq = 440;   // A4
        double harmonicFreq = 220; // Triangle channel for bass

        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 8;

        for (int i = 0; i < samples; i++)
        {
            // NES Triangle channel (bass component)
            double phase = ((double)i * harmonicFreq / SampleRate) % 1.0;
            double t = phase - Math.Floor(phase);
            // The truncation below maps −1..1 onto −7..7 in steps of 1/7.5, giving 15 levels with
            // a peak of ±0.93.
            double triangle = t < 0.5 ? (4*t - 1) : (3 - 4*t);

            // NES 4-bit triangle DAC stepping (for that warm retro character)
            triangle = (int)(triangle * 7.5) / 7.5;

            // NES Pulse channel - 25% duty cycle
            double pulsePhase = ((double)i * baseFreq / SampleRate) % 1.0;
            // Below 0.25 gives a 25% duty: high for the first quarter of each 440 Hz cycle.
            double pulse = pulsePhase < 0.25 ? 1.0 : -1.0;

            // Mixed output
            double sample = (triangle * 0.6 + pulse * 0.4);

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.55);
        }

        return data;
    }

    // 19. MSX (1983)
    // Japanese MSX standard - AY-3-8910 or AY-3-8912 PSG
    // Brief, stark, slightly confusing - descending two-note sequence (high→low)
    private static short[] GenerateMSX()
    {
        int duration = 60;
        int frequency1 = 1047; // C6
        int frequency2 = 784;  // G5 - descending
        // 60 ms for the first note plus a fixed 80 ms for the second gives 6174 samples. The first
        // note is 2646 samples and the second 3528.
        int totalSamples = SampleRate * (duration + 80) / 1000;
        var data = new short[totalSamples];

        // First note (high); the second note (low) fills the remaining 80ms
        int samplesFirstNote = SampleRate * duration / 1000;

        for (int i = 0; i < totalSamples; i++)
        {
            int sampleIndex = i;
            int currentFreq = (i < samplesFirstNote) ? frequency1 : frequency2;
            // Each note's wave and envelope restart from its own start, so the second note begins
            // at 0 amplitude and phase 0.
            int startSample = (i < samplesFirstNote) ? 0 : samplesFirstNote;
            int sampleCount = (i < samplesFirstNote) ? samplesFirstNote : totalSamples - samplesFirstNote;

            int squarePeriod = SampleRate / currentFreq;
            double sample = ((sampleIndex - startSample) % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Envelope
            double noteProgress = (double)(sampleIndex - startSample) / sampleCount;
            if (noteProgress < 0.05)
                sample *= noteProgress / 0.05;
            else if (noteProgress > 0.7)
                sample *= (1.0 - noteProgress) / 0.3;

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 20. Macintosh Classic (1984)
    // Mac 128k/512k/Plus beep - 8-bit DAC square wave at 600Hz
    // Uncanny resemblance to DEC VT100 due to similar DAC implementations
    private static short[] GenerateMacClassic()
    {
        int duration = 150;
        int frequency = 600;
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int squarePeriod = SampleRate / frequency;
        // attackTime is 441. The release below runs over twice that, the last 882 samples.
        int attackTime = samples / 15;

        for (int i = 0; i < samples; i++)
        {
            // 8-bit DAC output - square wave
            double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

            // Envelope
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime * 2)
                sample *= (double)(samples - i) / (attackTime * 2);

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 21. Amstrad CPC (1984)
    // General Instrument AY-3-8912 PSG (upgraded from Atari AY-3-8912)
    // Multiple "beep" envelopes - shorter than IBM PC but more complex than ZX81
    // Famous "beep" command: 3 voices, square/noise envelopes with attack/decay/sustain/release
    private static short[] GenerateAmstradCPC()
    {
        int duration = 50; // Short, per-note
        int[] frequencies = { 880, 1109, 1319 }; // Ascending chord pattern
        int samplesPerNote = SampleRate * duration / 1000;
        // The buffer is exactly 3 × 2205 = 6615 samples, so no samples are left unwritten.
        var data = new short[samplesPerNote * frequencies.Length];

        for (int note = 0; note < frequencies.Length; note++)
        {
            int freq = frequencies[note];
            int squarePeriod = SampleRate / freq;
            int startSample = note * samplesPerNote;

            for (int i = 0; i < samplesPerNote; i++)
            {
                // AY-3-8912 square wave
                double sample = (i % squarePeriod < squarePeriod / 2) ? 1.0 : -1.0;

                // Per-note envelope
                double noteProgress = (double)i / samplesPerNote;
                if (noteProgress < 0.1)
                    sample *= noteProgress / 0.1;
                else if (noteProgress > 0.8)
                    sample *= (1.0 - noteProgress) / 0.2;

                data[startSample + i] = (short)(sample * short.MaxValue * 0.5);
            }
        }

        return data;
    }

    // Tandy 1000 (1984)
    // SN76496 three-voice PSG - C major chord, richer than the PC speaker
    private static short[] GenerateTandy1000()
    {
        int duration = 140;
        int freq1 = 523; // C5
        int freq2 = 659; // E5
        int freq3 = 784; // G5
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 8;
        int squarePeriod1 = SampleRate / freq1;
        int squarePeriod2 = SampleRate / freq2;
        int squarePeriod3 = SampleRate / freq3;

        for (int i = 0; i < samples; i++)
        {
            // Three square wave voices
            double voice1 = (i % squarePeriod1 < squarePeriod1 / 2) ? 1.0 : -1.0;
            double voice2 = (i % squarePeriod2 < squarePeriod2 / 2) ? 1.0 : -1.0;
            double voice3 = (i % squarePeriod3 < squarePeriod3 / 2) ? 1.0 : -1.0;

            // Weighted chord mix, normalized
            double sample = (voice1 + voice2 * 0.8 + voice3 * 0.6) / 2.4;

            // Envelope with a longer release
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime * 2)
                sample *= (double)(samples - i) / (attackTime * 2);

            data[i] = (short)(sample * short.MaxValue * 0.45);
        }

        return data;
    }

    // 22. IBM PC Jr (1984)
    // Same SN76489 as ColecoVision - home-style piano-like tones
    // Limited to 3 melodic channels + noise - pretty sound for background music
    private static short[] GeneratePCjr()
    {
        int duration = 150;
        int fundamentalFreq = 440; // A4
        int harmonicFreq = 880;     // A5 - creates rich two-voice interval

        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 10;
        int tonePeriod = SampleRate / fundamentalFreq;
        // Periods are 100 and 50, exactly 2:1, so the voices stay phase-locked at 441 and 882 Hz.
        int harmonicPeriod = SampleRate / harmonicFreq;

        for (int i = 0; i < samples; i++)
        {
            // Two square wave voices mixed together
            double tone1 = (i % tonePeriod < tonePeriod / 2) ? 1.0 : -1.0;
            double tone2 = (i % harmonicPeriod < harmonicPeriod / 2) ? 1.0 : -1.0;

            // Mix tones for "piano-like, pretty sound"
            double sample = tone1 * 0.7 + tone2 * 0.3;

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.5);
        }

        return data;
    }

    // 23. Amiga (1985)
    // Paula - 4 DMA-enabled PCM channels, 8-bit, two stereo pairs
    // Highest quality (~$250, up to 12.9kHz) - nicest "beep" of the era
    private static short[] GenerateAmiga()
    {
        int duration = 100;
        int frequency = 880; // Pure, clean tone

        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 10;

        for (int i = 0; i < samples; i++)
        {
            // Paula PCM - 8-bit with clean sine approximation
            double t = 2.0 * Math.PI * i * frequency / SampleRate;
            // The 8-bit step below truncates to multiples of 1/127, giving 255 levels.
            double sample = Math.Sin(t);

            // 8-bit quantization
            sample = (int)(sample * 127) / 127.0;

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.7);
        }

        return data;
    }

    // 24. Acorn Archimedes (1987)
    // VIDC1 - Eight 8-bit PCM channels for music
    // Built during wavetable synthesis heyday - what you hear is a newly sampled sample
    private static short[] GenerateArchimedes()
    {
        int duration = 180;
        double frequency = 523; // C5

        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 10;
        // sustainEnd is sample 5292 of 7938. After it the level follows 1 − p².
        int sustainEnd = samples * 2 / 3;

        for (int i = 0; i < samples; i++)
        {
            // VIDC1 style - harmonic-rich sound mimicking wavetable synthesis
            double phase = (double)i * frequency / SampleRate % 1;

            // Mix multiple harmonics (VIDC1's richer sound)
            double sample = Math.Sin(2.0 * Math.PI * phase) * 0.5 +
                           Math.Sin(4.0 * Math.PI * phase) * 0.25 +
                           Math.Sin(6.0 * Math.PI * phase) * 0.15 +
                           Math.Sin(8.0 * Math.PI * phase) * 0.1;

            // Slight decay for that classic "bright to dark" tonal shift
            double decayFactor = 1.0 + (0.02 * Math.Exp(-i * 10.0 / samples));
            // decayFactor starts at 1.02 and falls to about 1.000001 by the end. This sine
            // therefore starts about 2% sharp (≈533.5 Hz) and settles onto 523 Hz. Its phase comes
            // from the current factor rather than being accumulated.
            double fPhase = (double)i * frequency * decayFactor / SampleRate % 1;
            sample = sample * 0.7 + Math.Sin(2.0 * Math.PI * fPhase) * 0.3;

            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > sustainEnd)
                sample *= 1.0 - ((double)(i - sustainEnd) / (samples - sustainEnd)) *
                         ((double)(i - sustainEnd) / (samples - sustainEnd));

            // 8-bit PCM quantization
            sample = (int)(sample * 127) / 127.0;

            // The 8-bit step above runs after the envelope, so the fade moves in 1/127 increments
            // and the quietest tail samples truncate to 0.
            data[i] = (short)(sample * short.MaxValue * 0.6);
        }

        return data;
    }

    // 25. NeXT Computer (1988)
    // Motorola DSP56001 + DAC - Perfect sine waves from FM synthesis
    // Very complex for its time, rivals Amiga in sophistication
    // The "Glass" sound (Ping) - derived from glass bottle clinking
    // Exponential decay, ~250ms, 48.1kHz (professional 16-bit sampling)
    private static short[] GenerateNeXT()
    {
        int duration = 250; // ~250ms for that classic "Glass" sound
        double carrierFreq = 587; // ~587Hz base
        double modulatorRatio = 2.0; // Modulator at 1174Hz
        double modulationIndex = 0.3; // FM modulation depth

        int samples = SampleRate * duration / 1000;
        var data = new short[samples];

        // Envelope: sharp attack, smooth exponential decay
        int attackTime = samples / 20;
        // peakLevel is a sample position (5512 of 11025), not a level. The attack lasts 551
        // samples, the hold runs to 5512, then (1 − p)² decay follows.
        int peakLevel = samples / 2;

        for (int i = 0; i < samples; i++)
        {
            // FM synthesis - DSP56001 tone generation
            double modulator = Math.Sin(2.0 * Math.PI * i * carrierFreq * modulatorRatio / SampleRate);
            // The modulator at 2 × 587 = 1174 Hz with index 0.3 shifts the carrier phase by at
            // most ±0.3 rad.
            double carrier = Math.Sin(2.0 * Math.PI * i * carrierFreq / SampleRate +
                                     modulationIndex * modulator);

            // Sub-octave sine for body
            double subOctave = Math.Sin(2.0 * Math.PI * i * (carrierFreq / 2) / SampleRate);

            // Two-operator FM mixed with the sub-octave
            double sample = carrier * 0.8 + subOctave * 0.2;

            // The "Glass" aesthetic - smooth exponential decay with professional purity
            if (i < attackTime)
            {
                // Sharp but not clicky attack
                double attackProgress = (double)i / attackTime;
                // Squaring the ramp makes the attack gentler at first: 0.25 at the attack's
                // midpoint.
                sample *= attackProgress * attackProgress;
            }
            else if (i < peakLevel)
            {
                // Linger on peak - the distinctive "glass pause"
                sample *= 1.0;
            }
            else
            {
                // Smooth exponential decay - NeXT's glass-like duration
                double decayProgress = (double)(i - peakLevel) / (samples - peakLevel);
                double decay = (1.0 - decayProgress) * (1.0 - decayProgress);
                sample *= decay;
            }

            data[i] = (short)(sample * short.MaxValue * 0.6);
        }

        return data;
    }

    // 26. Game Boy (1989) - #3 Bell
    // Sharp LR35902 APU - 4 channels, pulse wave with duty cycle sweep (chip-tune signature)
    // Second wave directly examines first channel for pattern - synthesized chip tune character
    // Pulse, triangle, wave, and noise channels - 4-bit DAC per channel
    private static short[] GenerateGameBoy()
    {
        int duration = 120;
        double frequency = 880; // High pitched
        int samples = SampleRate * duration / 1000;
        var data = new short[samples];

        // Pulse wave with duty cycle change throughout (Game Boy characteristic)
        double dutyStart = 0.125;  // 12.5% duty
        double dutyEnd = 0.5;       // 50% duty

        for (int i = 0; i < samples; i++)
        {
            // progress drives both the duty sweep (12.5% → 50%) and the decay 1 − 1.5p. That decay
            // reaches 0 at p = 2/3, sample 3528 of 5292, and Math.Max holds it there, so the last
            // third of the buffer is silence.
            double progress = (double)i / samples;

            // Continuous duty cycle mapping - Game Boy style wave2 pattern analysis
            double dutyCurrent = dutyStart + (dutyEnd - dutyStart) * progress;

            // Sharp edges + duty cycle sweep = distinctive Game Boy format
            double period = 44100.0 / frequency;
            // period is 50.11 samples but the modulo uses (int)period = 50. Each cycle is
            // therefore 50 samples (882 Hz), and phase tops out at 49/50.11 ≈ 0.98 instead of
            // reaching 1.
            double phase = (i % (int)period) / period;
            double sample = phase < dutyCurrent ? 1.0 : -1.0;

            // Square wave with controlled harmonics - 4-bit DAC output
            sample *= Math.Max(0, 1.0 - progress * 1.5); // Quick decay

            // 4-bit DAC quantization typical of GB chip
            sample = (int)(sample * 7.5) / 7.5;

            data[i] = (short)(sample * short.MaxValue * 0.6);
        }

        return data;
    }

    // 27. Sun Workstation SPARCstation (1989)
    // AMD AM79C30A audio codec - Perceptively sterile SDR (Suns Domain Recorder) sound
    // Clean PCM synthesis at 8kHz telephone quality - theme of SPARCstation
    // From Sun Sparcs: "tinny, one-octave sine wave, the same on Sun3 or Sun4 models"
    private static short[] GenerateSun()
    {
        int duration = 100;
        double frequency = 440;

        int samples = SampleRate * duration / 1000;
        var data = new short[samples];
        int attackTime = samples / 15;

        for (int i = 0; i < samples; i++)
        {
            // AM79C30A codec - clean PCM synthesis (8kHz mirrored up)
            double phase = (double)i * frequency / SampleRate % 1;

            // Perfect sine wave - sterile, no harmonics, pure tone
            double sample = Math.Sin(2.0 * Math.PI * phase);

            // Slight envelope for the "tinny" quality
            if (i < attackTime)
                sample *= (double)i / attackTime;
            else if (i > samples - attackTime)
                sample *= (double)(samples - i) / attackTime;

            data[i] = (short)(sample * short.MaxValue * 0.7);
        }

        return data;
    }

    /// <summary>
    /// Altair phase advances by 2π/SampleRate each step, so it always equals 2π·i/44100, and each
    /// term multiplies it by a frequency that changes every sample. Because that product is not
    /// accumulated, a 5 Hz step in freq1 at i = 8800 shifts the phase by 2π·5·8800/44100 ≈ 6.3 rad,
    /// nearly a full cycle. That jump, growing with i, is what makes the buzz rather than a smooth
    /// sweep.
    /// </summary>
    public void Dispose()
    {
        // Repeat calls are no-ops. Stop detaches the input from AudioOutput.Effects.
        if (_disposed) return;
        _disposed = true;
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Entry i labels the sound GenerateBell plays for case i. There are 30 entries, and the last
    /// one (29) is the system beep that PlayBell special-cases.
    /// </summary>
    public static readonly string[] BellNames = { "1975 • Altair 8800", "1977 • Apple II", "1977 • Commodore PET", "1977 • TRS-80", "1978 • DEC VT100", "1979 • Atari 800", "1980 • Apple III", "1980 • Commodore VIC-20", "1980 • Tandy Color Computer", "1981 • IBM PC", "1981 • BBC Micro", "1981 • Sinclair ZX81", "1981 • TI-99/4A", "1981 • Osborne 1", "1982 • Commodore 64", "1982 • ZX Spectrum", "1982 • Kaypro", "1982 • Colecovision", "1983 • NES / Famicom", "1983 • MSX", "1984 • Macintosh", "1984 • Amstrad CPC", "1984 • Tandy 1000", "1984 • IBM PCjr", "1985 • Amiga", "1987 • Acorn Archimedes", "1988 • NeXT Computer", "1989 • Game Boy", "1989 • Sun SPARCstation", "System Default" };

    /// <summary>
    /// Same 30-entry order as BellNames. The === lines are comments and add no entries.
    /// </summary>
    public static readonly string[] BellDescriptions =
    {
        // === ZERO-AUDIO ERA ===
        "No Speaker (RF Interference) • Front panel music via CPU noise on AM radio",
        // === 1-BIT ELEC SPKR ERA ===
        "1-bit Speaker Toggle • Two-tone sequence (880Hz → 440Hz), high-low pattern",
        "MOS 6522 VIA + Piezo • Simple beeper, very short clicky tick with fast decay",
        "Cassette Port Audio • Buzzy square wave at 450Hz with frequency wobble",
        "DC305 Bell Generator • The canonical terminal bell, clean 750Hz tone",
        "POKEY C012294 Chip • Mixed frequencies with buzzy complex character",
        "MOS 6522 VIA + 6-bit DAC • Business computer, slightly different than Apple II",
        // === TV TONE ERA ===
        "MOS 6560/6561 VIC Chip • 3 square wave voices, simpler predecessor to SID",
        "Motorola MC6847 + 6-bit DAC • Direct digital audio, unique character",
        "Intel 8253 PIT + PC Speaker • Square wave at 1000Hz, the harsh iconic beep",
        "Texas Instruments SN76489 • Descending frequency sweep (2000Hz → 800Hz)",
        "Ferranti ULA + Piezo • Ultra-simple 1-bit toggle, more primitive than Spectrum",
        "TMS9919 PSG Chip • Distinctive warble/vibrato effect with two voices",
        "Piezo Speaker • First portable computer, high-pitched 2kHz tinny with ringing",
        // === SID/AY/POKEY ERA ===
        "MOS 6581/8580 SID Chip • Pulse wave with modulating duty cycle, warm and rich",
        "Ferranti ULA Beeper (1-bit) • Rapid pitch bend, starts high, drops, stabilizes",
        "Piezo Beeper • Popular CP/M portable, clean business-like square wave",
        "Texas Instruments SN76489 • Game console style, descending arpeggio",
        "Ricoh 2A03 APU • Triangle wave bass + 25% duty pulse, warm NES sound",
        "General Instrument AY-3-8910 • Quick descending two-note, Japanese standard",
        // === 16-BIT RISING ERA ===
        "Apple Sound Chip (ASC) • Chorused 480Hz with additive synthesis",
        "General Instrument AY-3-8912 • Quick 3-note arpeggio, bright and punchy",
        "Texas Instruments SN76496 (3-voice) • C major chord, richer than PC speaker",
        "Texas Instruments SN76496 (3-voice) • Two voices in octave, PCjr home style",
        "MOS 8364 Paula (4-channel) • Warm 8-bit PCM with harmonics, stereo output",
        "VIDC1 (8-channel PCM) • Wavetable-style harmonic-rich bell timbre",
        // === WAVETABLE/FM SYNTH ERA ===
        "Motorola DSP56001 + DAC • FM synthesis, sophisticated curved envelope",
        "Sharp LR35902 APU (4-ch) • Pulse wave with duty sweep, 4-bit DAC",
        "AMD AM79C30A Codec • Clean Unix beep, pure 440Hz sine, professional",
        "Uses your system's default notification sound"
    };
}
