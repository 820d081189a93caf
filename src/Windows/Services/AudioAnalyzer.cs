using System.Diagnostics.CodeAnalysis;

namespace TERMinator.Windows.Services;

/// <summary>Goertzel-based 16-band frequency analyzer + mono scope buffer for the audio overlay visualizer.</summary>
public class AudioAnalyzer {
	private const int NumBands = 16;
	private const int ScopeSamples = 128;
	private const float SampleRate = 44100f;
	private const int BlockSize = 1024;
	private const float Attack = 0.6f;
	private const float Decay = 0.25f;

	private readonly float[] _bandFreqs = new float[NumBands];
	private readonly float[] _goertzelCoeff = new float[NumBands];
	private readonly float[] _bandGain = new float[NumBands];
	private readonly float[] _monoBuffer = new float[BlockSize];
	private readonly float[] _smoothedBands = new float[NumBands];

	private volatile float[] _currentBands = new float[NumBands];
	private volatile float[] _currentScope = new float[ScopeSamples];

	public float[] CurrentBands => _currentBands;
	public float[] CurrentScope => _currentScope;

	public AudioAnalyzer() {
		const double low = 60.0;
		const double high = 16000.0;
		double logLow = Math.Log(low);
		double logHigh = Math.Log(high);
		for (int i = 0; i < NumBands; i++) {
			// Band edges are log-spaced from 60 Hz to 16 kHz, and the center is their geometric
			// mean. For band 0 the edges are 60 and about 85.1 Hz, so the center is about 71.5 Hz.
			double lo = Math.Exp(logLow + (logHigh - logLow) * i / NumBands);
			double hi = Math.Exp(logLow + (logHigh - logLow) * (i + 1) / NumBands);
			_bandFreqs[i] = (float)Math.Sqrt(lo * hi);
			double k = _bandFreqs[i] * BlockSize / SampleRate;
			// Goertzel coefficient for the exact (fractional) band center frequency;
			// integer k rounding would put multiple bandpasses on the same DFT bin at block center.
			_goertzelCoeff[i] = (float)(2.0 * Math.Cos(2.0 * Math.PI * k / BlockSize));
			// Gain rises linearly with the band index, from 6 for band 0 to 51 for band 15.
			_bandGain[i] = 6f * (1f + i * 0.5f);
		}
	}

	public void FeedPcm(short[] buffer, int frames) {
		// At most 1024 frames are analyzed, and the buffer must hold 2 × blockSize interleaved
		// samples.
		int blockSize = Math.Min(frames, BlockSize);

		// Mix stereo S16 → mono F32
		for (int i = 0; i < blockSize; i++) {
			float l = buffer[i * 2];
			float r = buffer[i * 2 + 1];
			// Dividing by 32768 maps S16 samples into [-1, 1).
			_monoBuffer[i] = (l + r) * 0.5f / 32768f;
		}
		for (int i = blockSize; i < BlockSize; i++) {
			_monoBuffer[i] = 0f;
		}

		// Scope: copy down to ScopeSamples
		var newScope = new float[ScopeSamples];
		int scopeLen = Math.Min(blockSize, ScopeSamples);
		Array.Copy(_monoBuffer, newScope, scopeLen);
		// Readers get whole new arrays swapped in, never an array that is still being written.
		_currentScope = newScope;

		// Goertzel per band
		var newBands = new float[NumBands];
		for (int i = 0; i < NumBands; i++) {
			// Single-bin Goertzel at the fractional band center (exact Hz, not a rounded bin)
			float coeff = _goertzelCoeff[i];
			float s0 = 0f, s1 = 0f;
			for (int n = 0; n < blockSize; n++) {
				float s2 = _monoBuffer[n] + coeff * s0 - s1;
				s1 = s0;
				s0 = s2;
			}
			// The clamp stops float rounding from passing a negative value to Sqrt.
			float magSqr = MathF.Max(s0 * s0 + s1 * s1 - coeff * s0 * s1, 0f);
			float mag = MathF.Sqrt(magSqr) / blockSize * _bandGain[i];
			// The clamp and square root keep the value in [0, 1] and lift quiet bands.
			float normalized = MathF.Sqrt(MathF.Min(mag, 1f));

			// Attack/decay smoothing
			if (normalized > _smoothedBands[i]) {
				// Attack 0.6 lets bars rise quickly, while decay 0.25 lets them fall slowly.
				_smoothedBands[i] += (normalized - _smoothedBands[i]) * Attack;
			} else {
				_smoothedBands[i] += (normalized - _smoothedBands[i]) * Decay;
			}
			newBands[i] = _smoothedBands[i];
		}
		_currentBands = newBands;
	}

	public void Reset() {
		// Clearing the smoothing state makes the next feed start from silence.
		Array.Clear(_smoothedBands);
		_currentBands = new float[NumBands];
		_currentScope = new float[ScopeSamples];
	}
}
