/*
 * Immutable records carrying per-channel level, clipping, DC offset and dynamic-range figures,
 * plus track loudness figures; nullable members may be unavailable.
 */
namespace FpsAudioDemux.Models;

internal sealed record ChannelMeasurements(string Channel, double? TruePeakDbtp, double SamplePeakDbfs, double MaximumRmsDbfs, double MinimumRmsDbfs, double OverallRmsDbfs, long PossibleClippedSamples, long AboveFullScaleSamples, double DcOffset, double? DynamicRangeDb);
internal sealed record LoudnessMeasurements(double? MaximumMomentaryLufs, double? MaximumShortTermLufs, double? IntegratedLufs, double? RangeLu);
