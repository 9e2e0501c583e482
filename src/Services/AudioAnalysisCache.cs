using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

/// <summary>
/// Per-user store of finished analyses, keyed by the source's path and content hash, the FFmpeg
/// build, the track and the scope, so the same audio is not decoded twice. The path is part of the
/// key because the stored report names its file.
/// </summary>
internal sealed class AudioAnalysisCache(string directory)
{
    /// <summary>
    /// Raise this when measurement logic changes so older cached results stop matching.
    /// </summary>
    private const int MeasurementRevision = 1;
    private static readonly JsonSerializerOptions JsonOptions = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    internal static AudioAnalysisCache Local { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FPS-AudioDemux", "AnalysisCache"));

    /// <summary>
    /// Reading the source or the tool throws IOException or UnauthorizedAccessException, which the
    /// callers treat as "no key".
    /// </summary>
    internal static async Task<string> KeyAsync(string path, string ffmpeg, AudioTrack track, AudioAnalysisScope scope, CancellationToken token)
    {
        string hash;
        await using (var file = File.OpenRead(path))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file, token).ConfigureAwait(false));
        var tool = new FileInfo(ffmpeg);
        var text = string.Join("|", MeasurementRevision, Path.GetFullPath(path), hash, tool.FullName, tool.Length, tool.LastWriteTimeUtc.Ticks,
            track.Index, track.Codec, track.Channels, track.Layout, track.SampleRate,
            scope.Mode, scope.StartSeconds.ToString("R", CultureInfo.InvariantCulture), scope.EndSeconds?.ToString("R", CultureInfo.InvariantCulture));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    internal async Task<AudioAnalysisResult?> ReadAsync(string key, CancellationToken token)
    {
        try
        {
            await using var file = File.OpenRead(Entry(key));
            var entry = await JsonSerializer.DeserializeAsync<CacheEntry>(file, JsonOptions, token).ConfigureAwait(false);
            if (entry is null || entry.Channels < 1 || entry.Minimum.Length != entry.Maximum.Length || entry.Minimum.Length % entry.Channels != 0) return null;
            var bins = entry.Minimum.Length / entry.Channels;
            var waveform = WaveEnvelope.Restore(entry.Channels, entry.Frames, entry.FramesPerBucket, bins);
            for (var bin = 0; bin < bins; bin++)
                for (var ch = 0; ch < entry.Channels; ch++)
                    waveform.SetBin(bin, ch, entry.Minimum[bin * entry.Channels + ch], entry.Maximum[bin * entry.Channels + ch]);
            return new AudioAnalysisResult(entry.Report, waveform);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }

    internal async Task SaveAsync(string key, AudioAnalysisResult result, CancellationToken token)
    {
        var waveform = result.Waveform;
        var minimum = new float[waveform.Count * waveform.Channels];
        var maximum = new float[minimum.Length];
        for (var bin = 0; bin < waveform.Count; bin++)
            for (var ch = 0; ch < waveform.Channels; ch++)
                (minimum[bin * waveform.Channels + ch], maximum[bin * waveform.Channels + ch]) = waveform.Read(bin, ch);
        Directory.CreateDirectory(directory);
        // Written beside the entry and moved into place, so a reader never sees a partial file.
        var temporary = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var file = File.Create(temporary))
                await JsonSerializer.SerializeAsync(file, new CacheEntry(result.Report, waveform.Channels, waveform.Frames, waveform.FramesPerBucket, minimum, maximum), JsonOptions, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, Entry(key), true);
        }
        finally { InspectorMedia.Cleanup(temporary); }
    }

    internal Task ClearAsync(CancellationToken token)
    {
        if (!Directory.Exists(directory)) return Task.CompletedTask;
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            token.ThrowIfCancellationRequested();
            File.Delete(file);
        }
        return Task.CompletedTask;
    }

    private string Entry(string key) => Path.Combine(directory, key + ".json");

    private sealed record CacheEntry(AudioAnalysisReport Report, int Channels, long Frames, long FramesPerBucket, float[] Minimum, float[] Maximum);
}
