/*
 * Runs AudioCorrection in its required order, Prepare, then Audition and Export on the prepared
 * result, and checks loudness, peak, length and gain against the measurements. It then drives
 * TvOptima export, analysis and preview over one shared TvMeasurementCache. Out-of-range options
 * and wrong output formats must throw ArgumentException.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux.Tests;

/// <summary>Loudness correction and TV OPTIMA.</summary>
public sealed class CorrectionTests : IDisposable
{
    private readonly Media _media = new();

    public void Dispose() => _media.Dispose();

    [Fact]
    public async Task NormalisesUnderCeilingAndExportsTheVerifiedWav()
    {
        // Two tones at 0.3 and 0.15: about −13 LUFS, so normalising to −23 LUFS lowers the level.
        var input = _media.Make("loud.mka", "-f", "lavfi", "-i", "aevalsrc='0.3*sin(2*PI*997*t)|0.15*sin(2*PI*500*t)':c=stereo:s=48000:d=6", "-c:a", "flac");
        var source = await _media.SourceAsync(input);
        var output = _media.Path("corrected.wav");

        // The assertions below treat −23 as the integrated loudness target and −1 as the peak
        // ceiling.
        using var prepared = await AudioCorrection.PrepareAsync(Media.Ffmpeg, Media.Ffprobe, source, new CorrectionOptions(0, -23, -1, false, false, false), null, CancellationToken.None);
        // The audition clips cover 1–3 s, before and after, plus loudness-matched copies of both.
        using var audition = await AudioCorrection.AuditionAsync(Media.Ffmpeg, Media.Ffprobe, prepared, 1, 3, CancellationToken.None);
        var exported = await AudioCorrection.ExportAsync(Media.Ffmpeg, Media.Ffprobe, prepared, output, null, CancellationToken.None);

        Assert.Equal(-23, prepared.After.Loudness.IntegratedLufs!.Value, 0.2);
        Assert.True(AudioCorrection.Peak(prepared.After) <= -1);
        // Correction must not change the number of frames.
        Assert.Equal(prepared.Before.Frames, prepared.After.Frames);
        Assert.False(prepared.Limited);
        // Gain equals the measured change in integrated loudness, within 0.2 dB.
        Assert.Equal(prepared.After.Loudness.IntegratedLufs!.Value - prepared.Before.Loudness.IntegratedLufs!.Value, prepared.Gain, 0.2);
        Assert.All(new[] { audition.A, audition.B, audition.MatchedA, audition.MatchedB }, clip => Assert.True(File.Exists(clip)));
        Assert.Equal(2.0, (await MediaProbe.ReadAsync(Media.Ffprobe, audition.B)).Tracks.Single().DurationSeconds);
        Assert.Equal(prepared.After.Channels, exported.Channels);
        Assert.Equal(prepared.After.Loudness, exported.Loudness);
        // The exported result names the output by its full path.
        Assert.Equal(Path.GetFullPath(output), exported.File);
        // Out-of-range settings and a non-WAV export are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => AudioCorrection.PrepareAsync(Media.Ffmpeg, Media.Ffprobe, source, new CorrectionOptions(0, -5, -1, false, false, false), null, CancellationToken.None));
        // Export is WAV only, so a .flac target is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => AudioCorrection.ExportAsync(Media.Ffmpeg, Media.Ffprobe, prepared, _media.Path("corrected.flac"), null, CancellationToken.None));
    }

    [Fact]
    public async Task PreparesStereoAc3ForTvAndReusesMeasurements()
    {
        // Six quiet 0.1 tones in 5.1(side) order, which the export must fold into stereo AC-3.
        var tones = string.Join("|", new[] { 300, 350, 400, 60, 500, 550 }.Select(frequency => $"0.1*sin(2*PI*{frequency}*t)"));
        var source = await _media.SourceAsync(_media.Make("surround.mka", "-f", "lavfi", "-i", $"aevalsrc='{tones}':c=5.1(side):s=48000:d=6", "-c:a", "flac"));
        // The asserts read 256 as the AC-3 bitrate in kbps and −20 as the loudness target in LUFS.
        var options = new TvOptions(256, -20);
        var cache = new TvMeasurementCache();
        var output = _media.Path("tv.ac3");
        var reports = new Collect<TvProgress>();

        // Export runs first and fills the cache, so the later analysis with the same cache can
        // report ReusedMeasurements.
        var result = await TvOptima.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, default, options, output, null, CancellationToken.None, cache);
        await TvOptima.AnalyzeAsync(Media.Ffmpeg, source, default, options, reports, CancellationToken.None, cache);
        // The preview covers only the 1–4 s segment and writes before and after clips to a.wav and
        // b.wav.
        var preview = await TvOptima.PreviewAsync(Media.Ffmpeg, Media.Ffprobe, source, new(AudioAnalysisMode.Segment, 1, 4), options, _media.Path("a.wav"), _media.Path("b.wav"), null, CancellationToken.None);

        var track = (await MediaProbe.ReadAsync(Media.Ffprobe, output)).Tracks.Single();
        Assert.Equal(("ac3", "stereo", 48_000, 256_000L), (track.Codec, track.Layout, track.SampleRate, track.Bitrate));
        Assert.Equal(TvTargetOutcome.Reached, result.Target.Outcome);
        Assert.Equal(-20, result.Integrated!.Value, 0.5);
        Assert.True(result.TruePeak <= TvOptima.Ceiling);
        Assert.Contains(reports.Reports, report => report.ReusedMeasurements);
        Assert.All(new[] { preview.Before, preview.After, preview.MatchedBefore!, preview.MatchedAfter! }, file => Assert.True(File.Exists(file)));
        Assert.Equal((1.0, 4.0), (preview.Start, preview.End));
        // A preview leaves Result.Output empty.
        Assert.Equal("", preview.Result.Output);
        // Cleanup deletes the preview's files.
        preview.Cleanup();
        Assert.False(File.Exists(preview.Before));
        // A 192 kbps bitrate is refused for this export.
        await Assert.ThrowsAsync<ArgumentException>(() => TvOptima.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, default, options with { Bitrate = 192 }, _media.Path("bad.ac3"), null, CancellationToken.None));
    }
}
