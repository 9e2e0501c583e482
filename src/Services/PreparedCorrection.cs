/*
 * Two records pair temporary audio file paths with the data that produced them, and disposing one
 * passes each of its paths to InspectorMedia.Cleanup, so the holder should dispose it after using
 * the files.
 */
using System;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal sealed record PreparedCorrection(
    AudioSource Source,
    string SourceKey,
    string Path,
    AudioTrack Track,
    AudioAnalysisReport Before,
    AudioAnalysisReport After,
    CorrectionOptions Options,
    double Gain,
    bool Limited)
    : IDisposable
{
    public void Dispose()
    {
        InspectorMedia.Cleanup(Path);
    }
}

internal sealed record CorrectionAudition(
    string A,
    string B,
    string MatchedA,
    string MatchedB,
    double Start,
    double End,
    double SafetyAttenuation)
    : IDisposable
{
    public void Dispose()
    {
        // Null paths are skipped because the record's constructor accepts null for any of the
        // four.
        foreach (var path in new[] { A, B, MatchedA, MatchedB })
            if (path is not null) InspectorMedia.Cleanup(path);
    }
}
