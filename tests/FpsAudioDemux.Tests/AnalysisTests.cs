/*
 * Measures generated sines with known levels to check AudioAnalysisService in its three scopes.
 * The same stereo file then feeds AudioAnalysisExport in text and JSON form with an interpretation
 * profile. Last, SpectrogramService must put each tone's energy in its expected FFT bin.
 * SinesAsync builds every fixture as FLAC in Matroska, so results can be worked out from the
 * amplitudes alone.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux.Tests;

public sealed class AnalysisTests : IDisposable
{
    private readonly Media _media = new();

    public void Dispose() => _media.Dispose();

    /// <summary>A 997 Hz sine in every channel but LFE, at the given amplitude, 7 s at 48 kHz.</summary>
    private async Task<AudioSource> SinesAsync(string name, string layout, int channels, double amplitude)
    {
        // For layouts starting with 5.1, channel 3 (LFE) gets a constant zero; every other channel
        // carries the sine.
        var expressions = Enumerable.Range(0, channels).Select(ch => layout.StartsWith("5.1") && ch == 3 ? "0" : $"{amplitude}*sin(2*PI*997*t)");
        // 7 s at 48 kHz gives the 336,000 frames asserted below.
        return await _media.SourceAsync(_media.Make(name, "-f", "lavfi", "-i", $"aevalsrc='{string.Join("|", expressions)}':c={layout}:s=48000:d=7", "-c:a", "flac"));
    }

    [Fact]
    public async Task MeasuresFullQuickAndSegmentScopes()
    {
        var stereo = await SinesAsync("stereo.mka", "stereo", 2, 0.5);
        var surround = await SinesAsync("surround.mka", "5.1(side)", 6, 0.25);

        var full = (await AudioAnalysisService.AnalyzeAsync(Media.Ffmpeg, stereo.Path, stereo.Track, null, CancellationToken.None)).Report;
        var quick = (await AudioAnalysisService.AnalyzeAsync(Media.Ffmpeg, stereo.Path, stereo.Track, null, CancellationToken.None, new(AudioAnalysisMode.Quick))).Report;
        var segment = (await AudioAnalysisService.AnalyzeAsync(Media.Ffmpeg, surround.Path, surround.Track, null, CancellationToken.None, new(AudioAnalysisMode.Segment, 1, 3.5))).Report;

        // A 997 Hz sine at 0 dBFS in one channel reads −3.01 LUFS; two channels at −6.02 dBFS give −6.02 LUFS.
        Assert.Equal(("stereo", 336_000L, 7.0), (full.Layout, full.Frames, full.DurationSeconds));
        // Peak 0.5 is 20·log10(0.5) = −6.02 dBFS; a sine's RMS is its peak over √2, 3.01 dB lower
        // at −9.03 dBFS.
        Assert.All(full.Channels, channel => { Assert.Equal(-6.02, channel.SamplePeakDbfs, 0.05); Assert.Equal(-6.02, channel.TruePeakDbtp!.Value, 0.1); Assert.Equal(-9.03, channel.OverallRmsDbfs, 0.05); });
        Assert.Equal(-6.02, full.Loudness.IntegratedLufs!.Value, 0.2);
        // Two 3 s blocks; a sine's peak equals the reference level of its RMS, so DR is 0 dB.
        Assert.Equal(0, full.DynamicRangeDb!.Value, 0.1);

        // Quick mode still counts every frame but leaves true peak and integrated loudness
        // unmeasured (null).
        Assert.Equal((AudioAnalysisMode.Quick, 336_000L), (quick.Mode, quick.Frames));
        Assert.All(quick.Channels, channel => Assert.Null(channel.TruePeakDbtp));
        Assert.Null(quick.Loudness.IntegratedLufs);

        // Segment 1–3.5 s: FL, FR, FC weigh 1 and SL, SR 1.41; the silent LFE is left out.
        Assert.Equal(["FL", "FR", "FC", "LFE", "SL", "SR"], segment.Channels.Select(channel => channel.Channel));
        // The segment spans 3.5 − 1 = 2.5 s, and 2.5 × 48,000 = 120,000 frames.
        Assert.Equal((1.0, 3.5, 120_000L), (segment.StartSeconds, segment.EndSeconds, segment.Frames));
        // A channel of pure zeros has a peak of log of zero, negative infinity.
        Assert.Equal(double.NegativeInfinity, segment.Channels[3].SamplePeakDbfs);
        // Each 0.25 sine reads −3.01 − 12.04 = −15.05; with weights 3 × 1 + 2 × 1.41 = 5.82 the
        // sum gives −15.05 + 7.65 ≈ −7.4 LUFS.
        Assert.Equal(10 * Math.Log10(5.82 * Math.Pow(10, (-3.01 + 20 * Math.Log10(0.25)) / 10)), segment.Loudness.IntegratedLufs!.Value, 0.3);
    }

    [Fact]
    public async Task SavesTextAndJsonReportsWithInterpretation()
    {
        var stereo = await SinesAsync("stereo.mka", "stereo", 2, 0.5);
        var report = (await AudioAnalysisService.AnalyzeAsync(Media.Ffmpeg, stereo.Path, stereo.Track, null, CancellationToken.None)).Report;
        var text = _media.Path("report.txt");
        var json = _media.Path("report.json");

        // The (1, 2) pair marks a time range that the text report prints as
        // 00:00:01,000–00:00:02,000; the JSON report gets none.
        await AudioAnalysisExport.SaveAsync(text, stereo.Path, stereo.Track, report, null, (1, 2), CancellationToken.None, profile: MeasurementProfile.TvOptima);
        await AudioAnalysisExport.SaveAsync(json, stereo.Path, stereo.Track, report, null, null, CancellationToken.None, profile: MeasurementProfile.TvOptima);

        var written = await File.ReadAllTextAsync(text);
        Assert.Contains("INTERPRETACIJA · TV OPTIMA 2.0", written);
        Assert.Contains("Označeni časovni odsek 00:00:01,000–00:00:02,000", written);
        // −6 LUFS is far above the −20 LUFS target of stereo TV OPTIMA; −6 dBTP peaks stay under its −2 dBTP limit.
        Assert.Contains("Glasnost programa · Za pregled · Integrirana stereo glasnost je nad ciljem TV Optime", written);
        // Replacing commas makes the check pass whatever decimal separator the current culture
        // uses.
        Assert.Contains("Pravi vrh · -6.02 dBTP · Ustrezno · Ne presega meje -2 dBTP.", written.Replace(',', '.'));
        using var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(json));
        var interpretation = document.RootElement.GetProperty("interpretation");
        Assert.Equal("TV OPTIMA 2.0", interpretation.GetProperty("profile").GetString());
        Assert.Equal("Za pregled", interpretation.GetProperty("summary").GetProperty("label").GetString());
        Assert.Equal(2, document.RootElement.GetProperty("report").GetProperty("channels").GetArrayLength());

        // Using the audio file itself as the report target is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AudioAnalysisExport.SaveAsync(stereo.Path, stereo.Path, stereo.Track, report, null, null, CancellationToken.None));
        // An extension other than .txt or .json is refused before anything is written, as the next
        // line checks.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AudioAnalysisExport.SaveAsync(_media.Path("report.csv"), stereo.Path, stereo.Track, report, null, null, CancellationToken.None));
        Assert.False(File.Exists(_media.Path("report.csv")));
    }

    [Fact]
    public async Task PutsSineEnergyInItsFftBin()
    {
        // 937.5 and 1875 Hz are bins 40 and 80 of a 2048-point FFT at 48 kHz.
        var input = _media.Make("bins.mka", "-f", "lavfi", "-i", "aevalsrc='0.5*sin(2*PI*937.5*t)|0.5*sin(2*PI*1875*t)':c=stereo:s=48000:d=4", "-c:a", "flac");
        var source = await _media.SourceAsync(input);
        var scope = new AudioAnalysisScope(AudioAnalysisMode.Full);

        // Channel 1 selects FR alone; −1 below analyses all channels together, so both tones show
        // there.
        var right = await SpectrogramService.AnalyzeAsync(Media.Ffmpeg, input, source.Track, scope, 1, null, CancellationToken.None);
        var all = await SpectrogramService.AnalyzeAsync(Media.Ffmpeg, input, source.Track, scope, -1, null, CancellationToken.None);

        // Levels holds Width columns one after another, each Bins bytes long, so the middle column
        // starts at Width/2 × Bins.
        static byte[] Column(SpectrogramData data) => data.Levels.AsSpan(data.Width / 2 * data.Bins, data.Bins).ToArray();
        // A 2048-point FFT gives 2048/2 + 1 = 1025 bins.
        Assert.Equal(("FR", 1025, 4.0), (right.Channel, right.Bins, right.DurationSeconds));
        Assert.Equal(80, Array.IndexOf(Column(right), Column(right).Max()));
        // A half-scale sine reads about −6 dB, 240 of 255 on the −100…0 dB scale.
        Assert.InRange((int)Column(right)[80], 235, 245);
        // The left channel's 937.5 Hz tone must not appear in the FR-only spectrogram.
        Assert.True(Column(right)[40] < 100);
        Assert.InRange((int)Column(all)[40], 235, 245);
        Assert.InRange((int)Column(all)[80], 235, 245);
    }
}
