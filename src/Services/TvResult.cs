/*
 * Immutable records hold a processing result, stage-by-stage progress reports, and a preview that
 * pairs a result with before, after and optional matched file paths, which Cleanup passes to
 * InspectorMedia.
 */
namespace FpsAudioDemux.Services;

internal sealed record TvResult(string Output, TvAnalysis Analysis, double? Integrated, double? TruePeak,
    double? Range, long ClippedSamples, double Gain, int Passes, string Method, string Summary,
    double DecodedSeconds, TvTargetAssessment Target);

internal sealed record TvProgress(string Stage, double Seconds = 0, double? Total = null,
    bool ReusedMeasurements = false, bool IsMeasurement = false);

internal sealed record TvPreview(string Before, string After, TvResult Result,
    double? CommonLufs, string? MatchedBefore, string? MatchedAfter, double Start, double End,
    double PlaybackAttenuation)
{
    internal void Cleanup()
    {
        // MatchedBefore and MatchedAfter may be null, so every path goes through the null test
        // before being passed on.
        foreach (var path in new[] { Before, After, MatchedBefore, MatchedAfter })
            if (path is not null) InspectorMedia.Cleanup(path);
    }
}
