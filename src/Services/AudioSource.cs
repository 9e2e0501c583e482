/*
 * Pairs a file path with its associated audio track.
 */
using FpsAudioDemux.Models;
using System.IO;

namespace FpsAudioDemux.Services;

internal sealed record AudioSource(string Path, AudioTrack Track);
