/*
 * Immutable records carry a conversion job's settings, progress updates with optional log line,
 * phase and timing, and the result's measured attenuation, true peak and encode pass count.
 */
namespace FpsAudioDemux.Models;

public sealed record TaskStatus(double? Fraction, string Text, string? LogLine = null, ProgressPhase Phase = ProgressPhase.Other, TimeSpan? Elapsed = null, TimeSpan? EstimatedRemaining = null);

public sealed record ConversionJob(string Input, string Output, AudioTrack? Track, bool Copy, FpsChoice Fps, ChannelChoice Channels, int BitrateKbps);

public readonly record struct ConversionResult(double AttenuationDb, double? TruePeakDbtp, int EncodePasses)
{
    public const double LargeAttenuationDb = 3.0;
    /// <summary>
    /// The threshold is inclusive, so an attenuation of exactly 3.0 dB counts as large and 2.9 dB
    /// does not.
    /// </summary>
    public bool HasLargeAttenuation => AttenuationDb >= LargeAttenuationDb;
}

public enum ProgressPhase
{
    Other,
    Idle,
    Discovery,
    Processing,
    Verification,
    Completed
}
