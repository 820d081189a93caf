using System;
using System.Runtime.InteropServices;

namespace TERMinator.Linux.Services;

/// <summary>
/// Handles playing terminal bell sounds through the native audio bridge.
/// All bells are synthesized as PCM and played through the bridge's audio output.
///
/// Audio can be warmed up via WarmUp() to pre-initialize the audio output
/// pipeline before the first bell.
/// </summary>
public class BellService : IDisposable
{
    private const int SampleRate = 44100;
    private bool _disposed;

    /// <summary>
    /// Available bell sound names for selection in settings.
    /// Names and descriptions order must stay in lockstep with GenerateBell switch below.
    /// </summary>
    public static readonly string[] BellNames =
    {
        "1975 • Altair 8800",
        "1977 • Apple II",
        "1977 • Commodore PET",
        "1977 • TRS-80",
        "1978 • DEC VT100",
        "1979 • Atari 800",
        "1980 • Apple III",
        "1980 • Commodore VIC-20",
        "1980 • Tandy Color Computer",
        "1981 • IBM PC",
        "1981 • BBC Micro",
        "1981 • Sinclair ZX81",
        "1981 • TI-99/4A",
        "1981 • Osborne 1",
        "1982 • Commodore 64",
        "1982 • ZX Spectrum",
        "1982 • Kaypro",
        "1982 • Colecovision",
        "1983 • NES / Famicom",
        "1983 • MSX",
        "1984 • Macintosh",
        "1984 • Amstrad CPC",
        "1984 • Tandy 1000",
        "1984 • IBM PCjr",
        "1985 • Amiga",
        "1987 • Acorn Archimedes",
        "1988 • NeXT Computer",
        "1989 • Game Boy",
        "1989 • Sun SPARCstation",
        "System Default",
    };

    /// <summary>
    /// One entry per BellNames entry, in the same order; settings pairs the two arrays by index, so
    /// adding or reordering a bell means editing both arrays and GenerateBell together.
    /// </summary>
    public static readonly string[] BellDescriptions =
    {
        "No Speaker (RF Interference) • Front panel music via CPU noise on AM radio",
        "1-bit Speaker Toggle • Two-tone sequence (880Hz → 440Hz), high-low pattern",
        "MOS 6522 VIA + Piezo • Simple beeper, very short clicky tick with fast decay",
        "Cassette Port Audio • Buzzy square wave at 450Hz with frequency wobble",
        "DC305 Bell Generator • The canonical terminal bell, clean 750Hz tone",
        "POKEY C012294 Chip • Mixed frequencies with buzzy complex character",
        "MOS 6522 VIA + 6-bit DAC • Business computer, slightly different than Apple II",
        "MOS 6560/6561 VIC Chip • 3 square wave voices, simpler predecessor to SID",
        "Motorola MC6847 + 6-bit DAC • Direct digital audio, unique character",
        "Intel 8253 PIT + PC Speaker • Square wave at 1000Hz, the harsh iconic beep",
        "Texas Instruments SN76489 • Descending frequency sweep (2000Hz → 800Hz)",
        "Ferranti ULA + Piezo • Ultra-simple 1-bit toggle, more primitive than Spectrum",
        "TMS9919 PSG Chip • Distinctive warble/vibrato effect with two voices",
        "Piezo Speaker • First portable computer, high-pitched 2kHz tinny with ringing",
        "MOS 6581/8580 SID Chip • Pulse wave with modulating duty cycle, warm and rich",
        "Ferranti ULA Beeper (1-bit) • Rapid pitch bend, starts high, drops, stabilizes",
        "Piezo Beeper • Popular CP/M portable, clean business-like square wave",
        "Texas Instruments SN76489 • Game console style, descending arpeggio",
        "Ricoh 2A03 APU • Triangle wave bass + 25% duty pulse, warm NES sound",
        "General Instrument AY-3-8910 • Quick descending two-note, Japanese standard",
        "Apple Sound Chip (ASC) • Chorused 480Hz with additive synthesis",
        "General Instrument AY-3-8912 • Quick 3-note arpeggio, bright and punchy",
        "Texas Instruments SN76496 (3-voice) • C major chord, richer than PC speaker",
        "Texas Instruments SN76496 (3-voice) • Two voices in octave, PCjr home style",
        "MOS 8364 Paula (4-channel) • Warm 8-bit PCM with harmonics, stereo output",
        "VIDC1 (8-channel PCM) • Wavetable-style harmonic-rich bell timbre",
        "Motorola DSP56001 + DAC • FM synthesis, sophisticated curved envelope",
        "Sharp LR35902 APU (4-ch) • Pulse wave with duty sweep, 4-bit DAC",
        "AMD AM79C30A Codec • Clean Unix beep, pure 440Hz sine, professional",
        "Uses your system's default notification sound",
    };

    /// <summary>
    /// Warm up the audio output pipeline with a short silent PCM play
    /// before the first real bell.
    /// </summary>
    public void WarmUp()
    {
        // Errors here are only logged, so a failed warm-up never prevents later PlayBell calls
        // from trying again.
        try
        {
            // 220 samples at 44100 Hz is about 5ms; the zero-filled array plays as silence.
            short[] silence = new short[220]; // ~5ms of silence at 44100 Hz, enough to open stream
            // The arguments after the array match the bell calls exactly (same channel value 4,
            // sample rate and mono count), so the warm-up opens the same kind of stream the first
            // bell will use.
            NativeBridge.audio_bridge_play_pcm(4, silence, silence.Length, SampleRate, 1);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("BellService.WarmUp error: " + ex.Message);
        }
    }

    /// <summary>
    /// Play a terminal bell sound asynchronously.
    /// </summary>
    /// <param name="index">Bell sound index (matches BellNames array).</param>
    /// <param name="volume">Volume from 0.0 to 1.0.</param>
    public void PlayBell(int index, float volume)
    {
        // Failures from generation or the native call are written to stderr and swallowed, so a
        // bell never throws into the caller.
        try
        {
            short[]? samples;

            if (index == 29)
            {
                // System default - use the plain sine beep
                samples = GenerateSun();
                if (samples != null)
                {
                    if (volume < 1.0f)
                        for (int i = 0; i < samples.Length; i++)
                            samples[i] = (short)(samples[i] * volume);
                    NativeBridge.audio_bridge_play_pcm(4, samples, samples.Length, SampleRate, 1);
                }
                return;
            }

            samples = GenerateBell(index);
            // Any index outside 0..28, including negative ones, lands here because the switch
            // default returns null, so an out-of-range setting plays the 440Hz sine instead of
            // staying silent.
            if (samples == null || samples.Length == 0)
                { samples = GenerateSun(); if (samples == null) return; }

            // Volume is applied only when below 1.0, so values of 1.0 or more play the generated
            // samples unchanged. A volume of 0.5 turns a peak of 22937 into 11468, truncated
            // toward zero by the short cast.
            if (volume < 1.0f)
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (short)(samples[i] * volume);

            NativeBridge.audio_bridge_play_pcm(4, samples, samples.Length, SampleRate, 1);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("BellService.PlayBell error: " + ex.Message);
        }
    }

    #region Bell Sound Generation

    // Bell index mapping (0-based):
    //  0: Altair / S-100
    //  1: Apple II
    //  2: PET / Pre-IEEE
    //  3: TRS-80
    //  4: VT100
    //  5: Atari
    //  6: Apple III
    //  7: VIC-20
    //  8: CoCo
    //  9: IBM PC
    // 10: BBC Micro
    // 11: ZX81
    // 12: TI-99
    // 13: Osborne
    // 14: C64
    // 15: ZX Spectrum
    // 16: Kaypro
    // 17: Colecovision
    // 18: NES
    // 19: MSX
    // 20: Mac
    // 21: Amstrad CPC
    // 22: Tandy 1000
    // 23: PCjr
    // 24: Amiga
    // 25: Archimedes
    // 26: NeXT
    // 27: Game Boy
    // 28: SPARCstation
    // 29: System Default

    private static short[]? GenerateBell(int index) => index switch
    {
        // ── Historical bells ──
        0 => GenerateAltair(),        // Altair 8800, S-100, MITS
        1 => GenerateAppleII(),       // Apple II, Apple ][, A2
        2 => GeneratePET(),           // PET, PRINT CHR$(7), IEEE-488
        3 => GenerateTRS80(),         // TRS-80, printer bell, CMD"O"
        4 => GenerateVT100(),         // VT100, VT-100, DEC
        5 => GenerateAtari(),         // Atari, ATASCII, ATASCII 7

        // ── Home computer bells ──
        6 => GenerateAppleIII(),      // Apple III, A3+
        7 => GenerateVIC20(),         // VIC-20, VIC20
        8 => GenerateCoCo(),          // CoCo, Color Computer, Dragon
        9 => GenerateSquareWave(1000, 150), // IBM PC, XT, AT, PC Speaker
        10 => GenerateBBCMicro(),     // BBC, BBC Micro, BBC Beeb
        11 => GenerateZX81(),         // ZX81, ZX, TS2068, Phoenix
        12 => GenerateTI99(),         // TI-99, TI-99/4A, 99/4A
        13 => GenerateOsborne(),      // Osborne, Osborne 1

        // ── Video game & portable bells ──
        14 => GenerateC64(),          // C64, 64, Commodore 64
        15 => GenerateZXSpectrum(),   // Spectrum, ZX Spectrum, 48K, Spectrum 48K
        16 => GenerateKaypro(),       // Kaypro, Kaypro 2, CP/M
        17 => GenerateColeco(),       // Colecovision, CBS, SGM
        18 => GenerateNES(),          // NES, Famicom, Nintendo

        // ── Computer platform bells ──
        19 => GenerateMSX(),          // MSX, MSX-2, Braun, Sony
        20 => GenerateMacClassic(),   // Mac, Macintosh, System 1
        21 => GenerateAmstradCPC(),   // Amstrad, Amstrad CPC, Amstrad Plus
        22 => GenerateTandy1000(),    // Tandy 1000, Tandy, EGA
        23 => GeneratePCjr(),         // PCjr, PCjr Sound, Tandy PCjr
        24 => GenerateAmiga(),        // Amiga, Agnus, Denise, Paula
        25 => GenerateArchimedes(),   // Archimedes, Acorn, RISC OS
        26 => GenerateNeXT(),         // NeXT, Next, MACH
        27 => GenerateGameBoy(),      // Game Boy, Nintendo Game Boy
        28 => GenerateSun(),          // SPARCstation, Sun, OpenBoot, Sun 4
        _ => null
    };

    // 0: Altair 8800, S-100, MITS
    // Mix of three sines with sample-index-driven frequencies for a noisy, radio-like tone
    private static short[]? GenerateAltair()
    {
        int durationMs = 200;
        // 44100 * 200 / 1000 = 8820 samples. Integer math is exact here because 44100 is a
        // multiple of 1000/ms steps of 10.
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        double t = 0;
        int fadeSamples = totalSamples / 10;

        for (int i = 0; i < totalSamples; i++)
        {
            // Frequencies jump every sample based on i modulo 100, 73 and 150, so the three sines
            // never form a steady pitch; the coprime-ish cycle lengths keep the pattern from
            // repeating quickly.
            double f1 = 800 + (i % 100) * 5;
            double f2 = 1200 + (i % 73) * 7;
            double f3 = 400 + (i % 150) * 3;

            // t advances by one sample's angle per step, so Sin(t * f) uses the instantaneous f
            // against the running time rather than an accumulated phase, which adds further jumps.
            t += 2 * Math.PI / SampleRate;

            double v = Math.Sin(t * f1) * 0.4 + Math.Sin(t * f2) * 0.3 + Math.Sin(t * f3) * 0.3;

            // Every 44 samples the first 22 are scaled to 0.8, giving roughly a 1kHz amplitude
            // flutter on top of the tone.
            if (i % 44 < 22) v *= 0.8;

            if (i < fadeSamples) v *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) v *= (double)(totalSamples - i) / fadeSamples;

            // The three sine weights sum to 1.0, so the peak stays within half of short.MaxValue
            // and the cast cannot overflow.
            samples[i] = (short)(v * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 1: Apple II, Apple ][, A2
    // Simple 1-bit speaker toggle at 1kHz for 100ms
    private static short[]? GenerateAppleII()
    {
        int durationMs = 100;
        double frequency = 1000;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        // Despite the name, this is the full period in samples: 44100 / 1000 = 44, high for 22
        // samples and low for 22, so the tone is 1002Hz.
        int halfPeriod = (int)(SampleRate / frequency);
        int fadeSamples = totalSamples / 10;

        for (int i = 0; i < totalSamples; i++)
        {
            // Shared pattern in the square-wave bells: the first half of each period is +1, the
            // second half -1.
            double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

            // Linear fade-in and fade-out over the first and last 10% avoid clicks at the start
            // and end of the buffer.
            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 2: PET, PRINT CHR$(7), IEEE-488
    // Ultra-short, very brief tick at 1kHz (~50ms)
    private static short[]? GeneratePET()
    {
        int durationMs = 50;
        double frequency = 1000;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int halfPeriod = (int)(SampleRate / frequency);

        for (int i = 0; i < totalSamples; i++)
        {
            double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;
            // Linear decay from full to zero over the whole 50ms (2205 samples); there is no
            // fade-in, so the tick starts at full level.
            double fade = (double)i / totalSamples;
            value *= (1.0 - fade);
            samples[i] = (short)(value * short.MaxValue * 0.6);
        }

        return samples;
    }

    // 3: TRS-80, printer bell, CMD"O"
    // Cassette port audio with buzz wobble at 450Hz
    private static short[]? GenerateTRS80()
    {
        int durationMs = 120;
        double baseFreq = 450.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 10;

        for (int i = 0; i < totalSamples; i++)
        {
            // Add some frequency wobble for buzzy character
            double wobble = 1.0 + 0.02 * Math.Sin(2 * Math.PI * i * 30 / 44100.0);
            double freq = baseFreq * wobble;
            // At 450Hz the period is 98 samples; integer truncation makes the wobble step between
            // whole periods rather than sweeping smoothly.
            int halfPeriod = (int)(44100.0 / freq);
            // Guards the modulo and division below against a zero period; with these frequencies
            // the period stays near 96..100.
            halfPeriod = Math.Max(halfPeriod, 1);

            double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.55);
        }

        return samples;
    }

    // 4: VT100, VT-100, DEC
    // Soft, clean bell with minimal harmonics at 800Hz
    private static short[]? GenerateVT100()
    {
        int durationMs = 100;
        int frequency = 800;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int attackSamples = totalSamples / 20;
        // Release starts after the first third and follows 1 - x², so the tone stays louder than a
        // linear fade for most of the tail.
        int releaseStart = totalSamples / 3;

        for (int i = 0; i < totalSamples; i++)
        {
            double value = Math.Sin(2 * Math.PI * i * frequency / (double)SampleRate);

            if (i < attackSamples) value *= (double)i / attackSamples;
            else if (i > releaseStart)
            {
                // x runs from 0 at releaseStart to just under 1 at the last sample, so the final
                // sample is near but not exactly zero.
                double x = (double)(i - releaseStart) / (totalSamples - releaseStart);
                value *= 1.0 - x * x;
            }

            // The sine peak of 1.0 times 0.75 keeps the result well inside the short range.
            samples[i] = (short)(value * short.MaxValue * 0.75);
        }

        return samples;
    }

    // 5: Atari, ATASCII, ATASCII 7
    // Square wave at ~960Hz for 120ms
    private static short[]? GenerateAtari()
    {
        int durationMs = 120;
        double frequency = 960.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        // 44100 / 960 = 45.9, truncated to 45 samples per period, so the tone plays at 980Hz.
        int halfPeriod = (int)(SampleRate / frequency);
        // Fade length is capped at 300 samples; here 5292 / 10 = 529, so the cap applies and each
        // ramp is about 6.8ms.
        int fadeSamples = Math.Min(totalSamples / 10, 300);

        for (int i = 0; i < totalSamples; i++)
        {
            double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 6: Apple III, A3+
    // 770Hz with square wave + 3rd harmonic + quantization for 6-bit DAC character
    private static short[]? GenerateAppleIII()
    {
        int durationMs = 140;
        double baseFreq = 770.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 12;

        for (int i = 0; i < totalSamples; i++)
        {
            // The phase is recomputed from i each sample, so there is no accumulated drift over
            // the buffer.
            double t = 2 * Math.PI * i * baseFreq / 44100.0;
            double fund = Math.Sin(t) * 0.8;
            double harm3 = Math.Sin(t * 3) * 0.2;

            double value = fund + harm3;

            // Quantize to simulate the DAC stepping
            value = (int)(value * 32) / 32.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.6);
        }

        return samples;
    }

    // 7: VIC-20, VIC20
    // 2 voices at 523Hz + 659Hz (major third) with quantization
    private static short[]? GenerateVIC20()
    {
        int durationMs = 150;
        double freq1 = 523.0;
        double freq2 = 659.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 8;
        // Integer division 44100 / 523 = 84 and 44100 / 659 = 66 give periods of 525Hz and 668Hz,
        // so the interval drifts slightly from a pure third.
        int halfPeriod1 = (int)(44100 / freq1);
        int halfPeriod2 = (int)(44100 / freq2);

        for (int i = 0; i < totalSamples; i++)
        {
            double v1 = (i % halfPeriod1 < halfPeriod1 / 2) ? 1.0 : -1.0;
            double v2 = (i % halfPeriod2 < halfPeriod2 / 2) ? 1.0 : -1.0;

            // The weights sum to 1.0, so the mixed square waves take only the values ±1.0 and ±0.2
            // before quantizing.
            double value = v1 * 0.6 + v2 * 0.4;

            // Quantize
            value = (int)(value * 8) / 8.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.55);
        }

        return samples;
    }

    // 8: CoCo, Color Computer, Dragon
    // 660Hz with fundamental + 2nd + 3rd harmonic at lower amplitudes
    private static short[]? GenerateCoCo()
    {
        int durationMs = 130;
        double frequency = 660.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 10;

        for (int i = 0; i < totalSamples; i++)
        {
            double t = 2 * Math.PI * i * frequency / 44100.0;
            double fund = Math.Sin(t) * 0.7;
            double harm2 = Math.Sin(t * 2) * 0.2;
            double harm3 = Math.Sin(t * 3) * 0.1;

            double value = fund + harm2 + harm3;

            // Quantize
            value = (int)(value * 32) / 32.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.6);
        }

        return samples;
    }

    // 9: IBM PC, XT, AT, PC Speaker
    // Harsh 1kHz square wave for 150ms
    private static short[]? GenerateSquareWave(int frequency, int durationMs)
    {
        int totalSamples = SampleRate * durationMs / 1000;
        short[] samples = new short[totalSamples];
        // The full period in integer samples; a frequency above 44100 would make this zero and the
        // modulo below would throw. With 1000Hz it is 44.
        int halfPeriod = SampleRate / frequency;
        // Ramps are 10% of the length but at most 500 samples; for 150ms (6615 samples) that is
        // 500, about 11ms each.
        int rampSamples = Math.Min(totalSamples / 10, 500);

        for (int i = 0; i < totalSamples; i++)
        {
            double envelope = 1.0;
            if (i < rampSamples) envelope = (double)i / rampSamples;
            else if (i > totalSamples - rampSamples) envelope = (double)(totalSamples - i) / rampSamples;

            double sample = ((i % halfPeriod) < (halfPeriod / 2)) ? 1.0 : -1.0;
            // The 0.3 gain makes this the quietest square wave here, offsetting the harsh
            // full-scale square at 1kHz.
            samples[i] = (short)(sample * envelope * short.MaxValue * 0.3);
        }

        return samples;
    }

    // 10: BBC Micro, BBC, BBC Beeb
    // Frequency sweep 2kHz → 800Hz over 200ms
    private static short[]? GenerateBBCMicro()
    {
        int durationMs = 200;
        double startFreq = 2000;
        double endFreq = 800;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 10;
        double phase = 0;

        for (int i = 0; i < totalSamples; i++)
        {
            double p = (double)i / totalSamples;
            // The frequency falls linearly from 2000Hz toward 800Hz; the last sample is just above
            // 800Hz because p never reaches 1.
            double freq = startFreq + (endFreq - startFreq) * p;
            // Phase is accumulated rather than computed from i * freq, which keeps the sweep
            // continuous without the pitch overshoot a direct product would cause.
            phase += 2 * Math.PI * freq / 44100.0;
            double value = Math.Sin(phase);

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.6);
        }

        return samples;
    }

    // 11: ZX81, ZX, TS2068, Phoenix
    // 900Hz square wave for 60ms with rolloff envelope
    private static short[]? GenerateZX81()
    {
        int durationMs = 60;
        double frequency = 900.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int halfPeriod = (int)(SampleRate / frequency);

        for (int i = 0; i < totalSamples; i++)
        {
            double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

            // Apply rolloff envelope
            double p = (double)i / totalSamples;
            // The level falls linearly from full to half; the buffer ends at about half amplitude
            // with no fade-out.
            value *= (1.0 - p * 0.5);

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 12: TI-99, TI-99/4A
    // 660Hz with vibrato (25Hz, 3% depth) and 2 voices (pulse wave metallic character)
    private static short[]? GenerateTI99()
    {
        int durationMs = 200;
        double baseFreq = 660.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 10;
        double vibratoRate = 25.0;
        double vibratoDepth = 0.03;

        for (int i = 0; i < totalSamples; i++)
        {
            // Vibrato
            double vibrato = 1.0 + vibratoDepth * Math.Sin(2 * Math.PI * i * vibratoRate / 44100.0);
            double freq = baseFreq * vibrato;

            // 2 voices: fundamental and 1.5x ratio
            int halfPeriod1 = (int)(44100.0 / freq);
            // The second voice is a fifth above the base (1.5x), at 990Hz before vibrato.
            double freq2 = baseFreq * 1.5 * vibrato;
            int halfPeriod2 = (int)(44100.0 / freq2);

            // Prevents a zero period reaching the modulo below; the values here stay well above 1.
            halfPeriod1 = Math.Max(halfPeriod1, 1);
            halfPeriod2 = Math.Max(halfPeriod2, 1);

            double v1 = (i % halfPeriod1 < halfPeriod1 / 2) ? 1.0 : -1.0;
            double v2 = (i % halfPeriod2 < halfPeriod2 / 2) ? 1.0 : -1.0;

            double value = v1 * 0.6 + v2 * 0.4;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 13: Osborne, Osborne 1
    // Lo-fi beep at 2kHz with 2nd harmonic at 4kHz and rolloff
    private static short[]? GenerateOsborne()
    {
        int durationMs = 80;
        double fundamentalFreq = 2000.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        // 44100 / 2000 = 22.05, truncated to 22 samples per period, so the square wave plays at
        // about 2005Hz.
        int halfPeriod = (int)(SampleRate / fundamentalFreq);

        for (int i = 0; i < totalSamples; i++)
        {
            double fund = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

            // 2nd harmonic at lower amplitude
            double harm2 = Math.Sin(2 * Math.PI * i * 4000 / 44100.0) * 0.15;

            double value = fund * 0.85 + harm2;

            // Apply rolloff envelope
            double p = (double)i / totalSamples;
            // Quadratic fall from full to near zero by the end, with no fade-in.
            value *= (1.0 - p * p);

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 14: C64, 64, Commodore 64
    // 750Hz triangle wave with 10ms linear attack and quadratic decay
    private static short[]? GenerateC64()
    {
        int durationMs = 200;
        double frequency = 750.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int attackSamples = totalSamples / 20;

        for (int i = 0; i < totalSamples; i++)
        {
            // Phase is the fractional position in the cycle, 0 to 1; computing it from i avoids
            // accumulated error.
            double phase = (i * frequency / 44100.0) % 1.0;

            // Triangle wave
            double value = phase < 0.5 ? (4.0 * phase - 1.0) : (3.0 - 4.0 * phase);

            // Envelope: linear attack, quadratic decay
            if (i < attackSamples)
                value *= (double)i / attackSamples;
            else
            {
                // Decay starts right after the 5% attack and squares a linear ramp, so it reaches
                // near zero at the end.
                double decayP = (double)(i - attackSamples) / (totalSamples - attackSamples);
                double decay = 1.0 - decayP;
                value *= decay * decay;
            }

            samples[i] = (short)(value * short.MaxValue * 0.7);
        }

        return samples;
    }

    // 15: Spectrum, ZX Spectrum, 48K, Spectrum 48K
    // Rapid pitch bend: starts 2400Hz, bends down, settles at 800Hz for 150ms total
    private static short[]? GenerateZXSpectrum()
    {
        int durationMs = 150;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 12;
        double t = 0;

        for (int i = 0; i < totalSamples; i++)
        {
            double p = (double)i / totalSamples;
            double freq;
            if (p < 0.1)
                freq = 2400.0 - (p / 0.1) * 1400.0;    // bend from 2400 to 1000 in 10%
            else if (p < 0.3)
                freq = 1000.0 - ((p - 0.1) / 0.2) * 200.0; // stabilize 1000→800 in 20% more
            else
                freq = 800.0;

            // Accumulated phase keeps the squared sine continuous as the frequency changes.
            t += 2 * Math.PI * freq / 44100.0;
            // Taking the sign of the sine gives a square wave that follows the bend without
            // per-sample integer periods.
            double value = Math.Sin(t) > 0 ? 1.0 : -1.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 16: Kaypro, Kaypro 2, CP/M
    // Piezo beeper at 800Hz for 100ms
    private static short[]? GenerateKaypro()
    {
        int durationMs = 100;
        double frequency = 800.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int halfPeriod = (int)(SampleRate / frequency);
        int fadeSamples = totalSamples / 15;

        for (int i = 0; i < totalSamples; i++)
        {
            double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 17: Colecovision, CBS, SGM
    // Fast arpeggio: 1047Hz, 880Hz, 698Hz (each 40ms ≈ 120ms total)
    private static short[]? GenerateColeco()
    {
        int durationMs = 120;
        int[] freqs = { 1047, 880, 698 };
        // 44100 * 120 / 1000 = 5292 samples overall, 1764 per note; if the total did not divide
        // evenly, trailing samples would stay zero.
        int totalAll = SampleRate * durationMs / 1000;
        int totalSamples = totalAll / freqs.Length;
        short[] samples = new short[totalAll];

        for (int n = 0; n < freqs.Length; n++)
        {
            int freq = freqs[n];
            // Integer periods 42, 50 and 63 give 1050Hz, 882Hz and 700Hz.
            int halfPeriod = SampleRate / freq;
            int offset = n * totalSamples;

            for (int i = 0; i < totalSamples; i++)
            {
                double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

                double p = (double)i / totalSamples;
                // Each note ramps in over its first 10% and out over its last 30%, separating the
                // notes with a near-silent gap.
                if (p < 0.1)
                    value *= p / 0.1;
                else if (p > 0.7)
                    value *= (1.0 - p) / 0.3;

                samples[offset + i] = (short)(value * short.MaxValue * 0.5);
            }
        }

        return samples;
    }

    // 18: NES, Famicom, Nintendo
    // Pulse 1: 440Hz 25% duty, Triangle 220Hz bass, 15-step amplitude quantization
    private static short[]? GenerateNES()
    {
        int durationMs = 150;
        double pulseFreq = 440.0;
        double triFreq = 220.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 8;

        for (int i = 0; i < totalSamples; i++)
        {
            // Triangle: 4-bit stepped triangle wave
            double triPhase = (i * triFreq / 44100.0) % 1.0;
            double triVal = triPhase < 0.5 ? (4.0 * triPhase - 1.0) : (3.0 - 4.0 * triPhase);
            triVal = (int)(triVal * 7.5) / 7.5;

            // Pulse 25%: pulse width = 1/4 of period
            double pulsePhase = (i * pulseFreq / 44100.0) % 1.0;
            double pulseVal = pulsePhase < 0.25 ? 1.0 : -1.0;

            double value = triVal * 0.6 + pulseVal * 0.4;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.55);
        }

        return samples;
    }

    // 19: MSX, MSX-2, Braun, Sony
    // Rapid 2-note chime: C6 (1047Hz) for 60ms, then G5 (784Hz) for 80ms = 140ms
    private static short[]? GenerateMSX()
    {
        int firstDuration = 60;
        int secondDuration = 80;
        int freq1 = 1047;
        int freq2 = 784;
        int firstSamples = (SampleRate * firstDuration) / 1000;
        // 2646 samples for the first note plus 3528 for the second, 6174 in total.
        int total = firstSamples + (SampleRate * secondDuration) / 1000;
        short[] samples = new short[total];

        for (int i = 0; i < total; i++)
        {
            bool firstNote = i < firstSamples;
            int freq = firstNote ? freq1 : freq2;
            int chunkOffset = firstNote ? 0 : firstSamples;
            // Each note's envelope is computed over its own length, so both notes get a full
            // attack and release.
            int chunkLen = firstNote ? firstSamples : total - firstSamples;
            int pos = i - chunkOffset;
            int halfPeriod = SampleRate / freq;

            double value = (pos % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;
            double p = (double)pos / chunkLen;
            if (p < 0.05)
                value *= p / 0.05;
            else if (p > 0.7)
                value *= (1.0 - p) / 0.3;

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 20: Mac, Macintosh, System 1
    // Clean square wave at 600Hz for 150ms with 10ms attack
    private static short[]? GenerateMacClassic()
    {
        int durationMs = 150;
        double frequency = 600.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int halfPeriod = (int)(SampleRate / frequency);
        int fadeSamples = totalSamples / 15;

        for (int i = 0; i < totalSamples; i++)
        {
            double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples * 2) value *= (double)(totalSamples - i) / (fadeSamples * 2);

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 21: Amstrad, Amstrad CPC, Amstrad Plus
    // Quick 3-note arpeggio: 880Hz, 1109Hz, 1319Hz, 50ms each
    private static short[]? GenerateAmstradCPC()
    {
        int noteDuration = 50;
        int samplesPerNote = (SampleRate * noteDuration) / 1000;
        // Three notes of 2205 samples each; noteSamples below repeats the same formula and must
        // stay equal to samplesPerNote or writes would run past the buffer.
        short[] samples = new short[samplesPerNote * 3];

        // 3-note arpeggio for distinct engagement tone
        double[] freqs = { 880.0, 1109.0, 1319.0 };
        int noteSamples = (SampleRate * noteDuration) / 1000;

        for (int n = 0; n < 3; n++)
        {
            // Periods 50, 39 and 33 samples give 882Hz, 1131Hz and 1336Hz.
            int halfPeriod = (int)(44100 / freqs[n]);
            int offset = n * noteSamples;

            for (int i = 0; i < noteSamples; i++)
            {
                double value = (i % halfPeriod < halfPeriod / 2) ? 1.0 : -1.0;
                double p = (double)i / noteSamples;
                if (p < 0.1) value *= p / 0.1;
                else if (p > 0.8) value *= (1.0 - p) / 0.2;

                samples[offset + i] = (short)(value * short.MaxValue * 0.5);
            }
        }

        return samples;
    }

    // 22: Tandy 1000, Tandy, EGA
    // 3-voice C major chord (523Hz + 659Hz + 784Hz) with short attack and longer release
    private static short[]? GenerateTandy1000()
    {
        int durationMs = 140;
        double f1 = 523.0;
        double f2 = 659.0;
        double f3 = 784.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 8;
        int halfPeriod1 = (int)(44100 / f1);
        int halfPeriod2 = (int)(44100 / f2);
        int halfPeriod3 = (int)(44100 / f3);

        for (int i = 0; i < totalSamples; i++)
        {
            double v1 = (i % halfPeriod1 < halfPeriod1 / 2) ? 1.0 : -1.0;
            double v2 = (i % halfPeriod2 < halfPeriod2 / 2) ? 1.0 : -1.0;
            double v3 = (i % halfPeriod3 < halfPeriod3 / 2) ? 1.0 : -1.0;

            // Dividing by the weight sum 1 + 0.8 + 0.6 = 2.4 keeps the mixed chord within ±1.0.
            double value = (v1 + v2 * 0.8 + v3 * 0.6) / 2.4;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples * 2) value *= (double)(totalSamples - i) / (fadeSamples * 2);

            samples[i] = (short)(value * short.MaxValue * 0.45);
        }

        return samples;
    }

    // 23: PCjr, PCjr Sound, Tandy PCjr
    // 2-voice 440Hz + 880Hz with 15ms attack and release
    private static short[]? GeneratePCjr()
    {
        int durationMs = 150;
        double f1 = 440.0;
        double f2 = 880.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 10;
        // Periods 100 and 50 samples: the second voice is exactly an octave above the first.
        int halfPeriod1 = (int)(44100 / f1);
        int halfPeriod2 = (int)(44100 / f2);

        for (int i = 0; i < totalSamples; i++)
        {
            double v1 = (i % halfPeriod1 < halfPeriod1 / 2) ? 1.0 : -1.0;
            double v2 = (i % halfPeriod2 < halfPeriod2 / 2) ? 1.0 : -1.0;

            double value = v1 * 0.7 + v2 * 0.3;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.5);
        }

        return samples;
    }

    // 24: Amiga, Agnus, Denise, Paula
    // 8-bit PCM sampled sine 880Hz with 10ms attack/decay
    private static short[]? GenerateAmiga()
    {
        int durationMs = 100;
        double frequency = 880.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 10;

        for (int i = 0; i < totalSamples; i++)
        {
            double value = Math.Sin(2 * Math.PI * i * frequency / 44100.0);
            // 8-bit quantization
            value = (int)(value * 127) / 127.0;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            samples[i] = (short)(value * short.MaxValue * 0.7);
        }

        return samples;
    }

    // 25: Archimedes, Acorn, RISC OS
    // Harmonic series: 523Hz + 2nd, 3rd and 4th harmonics, blended with a slightly detuned partial
    private static short[]? GenerateArchimedes()
    {
        int durationMs = 180;
        double baseFreq = 523.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int fadeSamples = totalSamples / 10;
        // The level holds until two thirds through, then follows 1 - p² to the end.
        int holdEnd = totalSamples * 2 / 3;

        for (int i = 0; i < totalSamples; i++)
        {
            double phase = (i * baseFreq / 44100.0) % 1.0;
            double fund = Math.Sin(2 * Math.PI * phase) * 0.5;

            // Harmonics: 2nd (1046Hz), 3rd (1569Hz), 4th (2092Hz)
            double h2 = Math.Sin(2 * Math.PI * phase * 2) * 0.25;
            double h3 = Math.Sin(2 * Math.PI * phase * 3) * 0.15;
            double h4 = Math.Sin(2 * Math.PI * phase * 4) * 0.1;

            double value = fund + h2 + h3 + h4;

            // Detuned partial that settles toward the base pitch
            double detune = 1.0 + 0.02 * Math.Exp(-(double)i * 10.0 / totalSamples);
            double detunedPhase = (i * baseFreq * detune / 44100.0) % 1.0;
            // The harmonic sum peaks near 1.0, so 0.7 and 0.3 keep the blend within ±1.0.
            value = value * 0.7 + Math.Sin(2 * Math.PI * detunedPhase) * 0.3;

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > holdEnd)
            {
                double p = (double)(i - holdEnd) / (totalSamples - holdEnd);
                value *= 1.0 - p * p;
            }

            // Quantize to 8-bit
            value = (int)(value * 127) / 127.0;

            samples[i] = (short)(value * short.MaxValue * 0.6);
        }

        return samples;
    }

    // 26: NeXT, Next, MACH
    // Phase modulation: carrier 587Hz, modulator 2x carrier, mod index 0.3, plus a sub partial
    // Envelope: quadratic attack over the first 5%, quadratic release over the second half
    private static short[]? GenerateNeXT()
    {
        int durationMs = 250;
        double carrierFreq = 587.0;
        // The modulator at twice the carrier, with index 0.3, adds sidebands at odd multiples of
        // 587Hz.
        double modFreq = carrierFreq * 2;
        double modIndex = 0.3;

        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        int attackSamples = totalSamples / 20;
        int decayEnd = totalSamples / 2;

        for (int i = 0; i < totalSamples; i++)
        {
            // sin(2π * carrier * t + modIndex * sin(2π * mod * t))
            double modVal = Math.Sin(2 * Math.PI * i * modFreq / 44100.0);
            double carrier = Math.Sin(2 * Math.PI * i * carrierFreq / 44100.0 + modIndex * modVal);

            // Second partial: plain sine at half the carrier frequency
            double partial2 = Math.Sin(2 * Math.PI * i * (carrierFreq / 2) / 44100.0);

            double value = carrier * 0.8 + partial2 * 0.2;

            // Envelope: quadratic attack, hold, then quadratic release
            if (i < attackSamples)
            {
                double p = (double)i / attackSamples;
                value *= p * p;
            }
            else if (i > decayEnd)
            {
                double p = (double)(i - decayEnd) / (totalSamples - decayEnd);
                value *= (1.0 - p) * (1.0 - p);
            }

            samples[i] = (short)(value * short.MaxValue * 0.6);
        }

        return samples;
    }

    // 27: Game Boy, Nintendo Game Boy
    // 880Hz pulse with duty sweep 12.5% → 50%, 4-bit DAC, rapid envelope decay (1.5 multiplier)
    private static short[]? GenerateGameBoy()
    {
        int durationMs = 120;
        double frequency = 880.0;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        // 44100 / 880 = 50.1 samples; the (int) cast in the phase below uses 50, but divides by
        // the fractional 50.1, so the phase never quite reaches 1.
        double period = 44100.0 / frequency;

        for (int i = 0; i < totalSamples; i++)
        {
            double progress = (double)i / totalSamples;
            // Duty grows linearly from 12.5% at the start toward 50% at the end.
            double duty = 0.125 + progress * 0.375; // sweep 12.5% → 50%

            double phase = (i % (int)period) / period;
            double value = phase < duty ? 1.0 : -1.0;
            // The level reaches zero at two thirds of the buffer (1 - 1.5 * 0.667); Math.Max keeps
            // it from going negative, so the last third is silent.
            value *= Math.Max(0, 1.0 - progress * 1.5);

            // 4-bit DAC quantization
            value = (int)(value * 7.5) / 7.5;

            samples[i] = (short)(value * short.MaxValue * 0.6);
        }

        return samples;
    }

    // 28: SPARCstation, Sun, OpenBoot, Sun 4
    // Pure sine beep 440Hz for 100ms with short attack/decay
    private static short[]? GenerateSun()
    {
        int durationMs = 100;
        int frequency = 440;
        int totalSamples = (SampleRate * durationMs) / 1000;
        short[] samples = new short[totalSamples];
        // Fades are 4410 / 15 = 294 samples, about 6.7ms each.
        int fadeSamples = totalSamples / 15;

        for (int i = 0; i < totalSamples; i++)
        {
            double value = Math.Sin(2 * Math.PI * i * frequency / 44100.0);

            if (i < fadeSamples) value *= (double)i / fadeSamples;
            else if (i > totalSamples - fadeSamples) value *= (double)(totalSamples - i) / fadeSamples;

            // This buffer also serves the System Default entry and the fallback in PlayBell.
            samples[i] = (short)(value * short.MaxValue * 0.7);
        }

        return samples;
    }

    #endregion

    #region IDisposable Implementation

    /// <summary>
    /// There is no native handle or finalizer here; Dispose only records the disposed state, and
    /// repeated calls return early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    #endregion
}
