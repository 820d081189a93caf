namespace TERMinator.Linux.Services;

public sealed partial class EngineModuleHost
{
    /// <summary>The door's sound joins the trace streams AudioService mixes into its APC
    /// channel. Left out of the build while AudioService is, and the sound goes unheard.</summary>
    static partial void MixAudio(TraceAudioStream audio, bool on)
    {
        if (on) AudioService.AddTraceAudio(audio);
        else AudioService.RemoveTraceAudio(audio);
    }
}
