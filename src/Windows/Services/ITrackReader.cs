/*
 * Adds seekable position, total length and disposal to an NAudio sample source.
 */
using System;
using NAudio.Wave;

namespace TERMinator.Windows.Services;

internal interface ITrackReader : ISampleProvider, IDisposable
{
    TimeSpan CurrentTime { get; set; }
    TimeSpan TotalTime { get; }
}
