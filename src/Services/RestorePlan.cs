/*
 * Holds one restore action over a start–end span, with optional channel, reference, rear channels,
 * gain and fade settings.
 */
namespace FpsAudioDemux.Services;

internal sealed record RestorePlan(
    RestoreAction Action,
    double Start,
    double End,
    int? Channel = null,
    AudioSource? Reference = null,
    double ReferenceStart = 0,
    int[]? Channels = null,
    int? LeftRear = null,
    int? RightRear = null,
    double GainDb = 0,
    double FadeSeconds = 0);
