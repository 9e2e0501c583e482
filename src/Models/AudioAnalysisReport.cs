/*
 * Immutable record holding the analysis of one audio stream: its metadata, per-channel and
 * loudness measurements, warnings and notices, and the time window measured. StartSeconds and
 * DurationSeconds define that window.
 */
namespace FpsAudioDemux.Models;

internal sealed record AudioAnalysisReport(
    string File,
    int StreamIndex,
    string Codec,
    string Profile,
    string Layout,
    int SampleRate,
    long Frames,
    double DurationSeconds,
    ChannelMeasurements[] Channels,
    LoudnessMeasurements Loudness,
    double? DynamicRangeDb,
    string[] Warnings,
    AudioAnalysisMode Mode = AudioAnalysisMode.Full,
    double StartSeconds = 0,
    AudioNotice[]? Notices = null)
{
    /// <summary>
    /// End of the measured window; for example, StartSeconds 30 plus DurationSeconds 10 gives 40.
    /// </summary>
    public double EndSeconds => StartSeconds + DurationSeconds;

    /// <summary>
    /// Display text chosen by Mode; Full and any unlisted mode fall to the whole-track text.
    /// </summary>
    public string Scope => Mode switch
    {
        AudioAnalysisMode.Quick => "Informativni predogled začetka sledi",
        AudioAnalysisMode.Segment => "Meritve izbranega časovnega odseka",
        _ => "Meritve celotne izbrane sledi"
    };
}
