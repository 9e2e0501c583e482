/*
 * Groups two measurement limits with defaults, shared through the Recommended instance.
 */
namespace FpsAudioDemux.Services;

internal sealed record MeasurementThresholds(
    double LowRms = -60.0,
    double DcPercent = 1.0)
{
    internal static readonly MeasurementThresholds Recommended = new();
}
