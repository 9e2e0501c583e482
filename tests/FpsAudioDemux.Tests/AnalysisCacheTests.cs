/*
 * Checks an AudioAnalysisCache round trip on a 4 s stereo tone: its key misses before saving, and
 * reading after saving gives back the channels, loudness and waveform shape. It then shows that
 * the key changes with the scope, with the file's path and with its bytes, and that ClearAsync
 * empties the cache.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux.Tests;

public sealed class AnalysisCacheTests : IDisposable
{
    private readonly Media _media = new();

    public void Dispose() => _media.Dispose();

    [Fact]
    public async Task SavesAndReadsBackAnalysisUnderContentKey()
    {
        var input = _media.Make("tone.wav", "-f", "lavfi", "-i", "sine=frequency=440:duration=4", "-ac", "2");
        var source = await _media.SourceAsync(input);
        var cache = new AudioAnalysisCache(_media.Path("cache"));
        var result = await AudioAnalysisService.AnalyzeAsync(Media.Ffmpeg, input, source.Track, null, CancellationToken.None);
        // default scope stands for the full analysis; the Quick key below must differ from it.
        var key = await AudioAnalysisCache.KeyAsync(input, Media.Ffmpeg, source.Track, default, CancellationToken.None);

        Assert.Null(await cache.ReadAsync(key, CancellationToken.None));
        await cache.SaveAsync(key, result, CancellationToken.None);
        var cached = await cache.ReadAsync(key, CancellationToken.None);

        Assert.NotNull(cached);
        Assert.Equal(result.Report.Channels, cached.Report.Channels);
        Assert.Equal(result.Report.Loudness, cached.Report.Loudness);
        Assert.Equal((result.Waveform.Count, result.Waveform.Frames, result.Waveform.FramesPerBucket), (cached.Waveform.Count, cached.Waveform.Frames, cached.Waveform.FramesPerBucket));
        // One stored waveform slice read from both copies must match, not just the counts.
        Assert.Equal(result.Waveform.Read(3, 1), cached.Waveform.Read(3, 1));

        // Another scope, the same content under another name and changed content each give another key.
        Assert.NotEqual(key, await AudioAnalysisCache.KeyAsync(input, Media.Ffmpeg, source.Track, new AudioAnalysisScope(AudioAnalysisMode.Quick), CancellationToken.None));
        var copy = _media.Path("copy.wav");
        File.Copy(input, copy);
        // The copy has identical bytes, so a different key proves the path is part of it.
        Assert.NotEqual(key, await AudioAnalysisCache.KeyAsync(copy, Media.Ffmpeg, source.Track, default, CancellationToken.None));
        // Overwriting the last byte in place keeps the length, so the new key must come from the
        // content and not from size alone.
        await using (var file = File.OpenWrite(input)) { file.Seek(-1, SeekOrigin.End); file.WriteByte(1); }
        var changed = await AudioAnalysisCache.KeyAsync(input, Media.Ffmpeg, source.Track, default, CancellationToken.None);
        Assert.NotEqual(key, changed);
        // A changed file finds nothing under its new key, so stale results are never read back.
        Assert.Null(await cache.ReadAsync(changed, CancellationToken.None));

        // After clearing, even the original key misses.
        await cache.ClearAsync(CancellationToken.None);
        Assert.Null(await cache.ReadAsync(key, CancellationToken.None));
    }
}
