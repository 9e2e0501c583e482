/*
 * Waveform envelope with channel strings, sample rate, start offset and an amplitude defaulting to
 * 1.0.
 */
namespace FpsAudioDemux.Models;

internal sealed record WavePreview(
    WaveEnvelope Waveform,
    string[] Channels,
    int SampleRate,
    double StartSeconds,
    double Amplitude = 1.0);
