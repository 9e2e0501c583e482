/*
 * Immutable record grouping gain, loudness target, ceiling and three correction switches.
 */
namespace FpsAudioDemux.Services;

internal sealed record CorrectionOptions(
    double Gain,
    double? TargetLufs,
    double Ceiling,
    bool Limiter,
    bool RemoveDc,
    bool Compression);
