/*
 * Wraps NAudio's AudioFileReader behind ITrackReader, passing format, float sample reads, position
 * and length straight through to it; disposing this reader disposes the wrapped reader, which owns
 * the opened file.
 */
using NAudio.Wave;

namespace TERMinator.Windows.Services;

/// <summary>
/// Fallback reader: decodes with NAudio's AudioFileReader for anything libsndfile can't read.
/// </summary>
internal sealed class MediaTrackReader : ITrackReader
{
    private readonly AudioFileReader _reader;

    public MediaTrackReader(string path) => _reader = new AudioFileReader(path);

    public WaveFormat WaveFormat => _reader.WaveFormat;
    public int Read(float[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

    public TimeSpan CurrentTime { get => _reader.CurrentTime; set => _reader.CurrentTime = value; }
    public TimeSpan TotalTime => _reader.TotalTime;

    public void Dispose() => _reader.Dispose();
}
