/*
 * Immutable value-equality record bundling one restore's output, track, frame counts and summary.
 */
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal sealed record RestoreResult(string Output, AudioTrack Track, long SourceFrames, long OutputFrames, string Summary);
