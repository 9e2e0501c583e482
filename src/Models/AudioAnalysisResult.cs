/*
 * Pairs an analysis report with the waveform envelope produced alongside it.
 */
namespace FpsAudioDemux.Models;

internal sealed record AudioAnalysisResult(
    AudioAnalysisReport Report,
    WaveEnvelope Waveform);
