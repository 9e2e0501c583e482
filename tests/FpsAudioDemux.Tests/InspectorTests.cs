/*
 * Checks the inspector services on generated FLAC files: AudioInspector must find a dropout, a
 * click and sudden silence at known times, InspectorMedia must render preview clips of a mix or a
 * single channel, and InspectorRestore must change only the chosen range and channels. Frame
 * ranges are compared by hashing the decoded audio with Media.HashAsync. SurroundAsync makes the 4
 * s six-channel fixture, 192,000 frames at 48 kHz.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux.Tests;

public sealed class InspectorTests : IDisposable
{
    private readonly Media _media = new();
    private static readonly IProgress<string> Quiet = new Progress<string>();

    public void Dispose() => _media.Dispose();

    /// <summary>Six distinct tones in 5.1(side), 4 s at 48 kHz.</summary>
    private async Task<AudioSource> SurroundAsync(string name, double amplitude = 0.2)
    {
        var tones = string.Join("|", new[] { 300, 350, 400, 60, 500, 550 }.Select(frequency => $"{amplitude}*sin(2*PI*{frequency}*t)"));
        return await _media.SourceAsync(_media.Make(name, "-f", "lavfi", "-i", $"aevalsrc='{tones}':c=5.1(side):s=48000:d=4", "-c:a", "flac"));
    }

    [Fact]
    public async Task DiagnosesDropoutClickAndSuddenSilence()
    {
        // A quiet tone with a 100 ms dropout at 4 s, a one-sample click at 6 s and silence from 8 s.
        var input = _media.Make("damaged.mka", "-f", "lavfi", "-i",
            "aevalsrc='(0.02*sin(2*PI*440*t)*(lt(t,4)+gte(t,4.1))+0.8*eq(n,288000))*lt(t,8)':c=stereo:s=48000:d=10", "-c:a", "flac");
        var source = await _media.SourceAsync(input);

        var scan = await AudioInspector.DiagnoseAsync(Media.Ffmpeg, source, new Progress<double>(), CancellationToken.None);
        // The 5–7 s segment holds only the click.
        var scoped = await AudioInspector.DiagnoseAsync(Media.Ffmpeg, source, new Progress<double>(), CancellationToken.None, new AudioAnalysisScope(AudioAnalysisMode.Segment, 5, 7));

        Assert.Equal(["FL", "FR"], scan.Channels);
        Assert.Equal((10.0, false), (scan.Seconds, scan.Limited));
        Assert.Collection(scan.Findings,
            dropout => { Assert.Equal(("Kratka prekinitev", FindingSeverity.High), (dropout.Kind, dropout.Severity)); Assert.Equal(4, dropout.Start, 0.021); Assert.Equal(4.1, dropout.End, 0.021); Assert.Equal([0, 1], dropout.Related!); },
            click => { Assert.Equal(("Sum poka", FindingSeverity.Review), (click.Kind, click.Severity)); Assert.Equal(6, click.Start, 0.021); },
            silence => { Assert.Equal(("Nenadna tišina", "FL, FR"), (silence.Kind, silence.ChannelLabel(scan.Channels))); Assert.Equal(8, silence.Start, 0.021); Assert.Equal(10, silence.End, 0.021); });
        var shifted = Assert.Single(scoped.Findings);
        Assert.Equal("Sum poka", shifted.Kind);
        // Times found in a segment are still given on the track's timeline, 6 s, not relative to
        // its start.
        Assert.Equal(6, shifted.Start, 0.021);
    }

    [Fact]
    public async Task RendersStereoAndSingleChannelPreviewClips()
    {
        var source = await SurroundAsync("surround.mka");
        var stereo = _media.Path("stereo.wav");
        var single = _media.Path("single.wav");

        // A null channel renders a stereo mix of 1–3 s; channel 2 renders FC alone.
        await InspectorMedia.PreviewAsync(Media.Ffmpeg, source, 1, 3, null, stereo, CancellationToken.None);
        await InspectorMedia.PreviewAsync(Media.Ffmpeg, source, 1, 3, 2, single, CancellationToken.None);

        var (mix, mono) = ((await MediaProbe.ReadAsync(Media.Ffprobe, stereo)).Tracks.Single(), (await MediaProbe.ReadAsync(Media.Ffprobe, single)).Tracks.Single());
        // Previews are 16-bit PCM, and 1–3 s gives 2 s.
        Assert.Equal(("pcm_s16le", 2, 2.0), (mix.Codec, mix.Channels, mix.DurationSeconds));
        Assert.Equal((1, 2.0), (mono.Channels, mono.DurationSeconds));
        // The single channel is FC's 0.2 tone, not a mix.
        var measured = (await AudioAnalysisService.AnalyzeAsync(Media.Ffmpeg, single, mono, null, CancellationToken.None)).Report;
        // FC's 0.2 amplitude peaks at 20·log10(0.2) ≈ −13.98 dBFS, so any mixing would show.
        Assert.Equal(20 * Math.Log10(0.2), measured.Channels[0].SamplePeakDbfs, 0.05);
        // Channel 6 does not exist in a six-channel track (0–5) and is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => InspectorMedia.PreviewAsync(Media.Ffmpeg, source, 1, 3, 6, _media.Path("none.wav"), CancellationToken.None));
    }

    [Fact]
    public async Task RestoresRangesAndKeepsEverythingOutside()
    {
        var source = await SurroundAsync("damaged.mka");
        var clean = await SurroundAsync("clean.mka", 0.1);

        // Mute silences only channel 2 between 1 and 2 s.
        var muted = await InspectorRestore.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, new RestorePlan(RestoreAction.Mute, 1, 2, Channels: [2]), _media.Path("muted.wav"), Quiet, CancellationToken.None);
        var cut = await InspectorRestore.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, new RestorePlan(RestoreAction.CutIntroduction, 0, 1), _media.Path("cut.wav"), Quiet, CancellationToken.None);
        // Replace copies the clean file's audio into 1–2 s, read from 1 s of the reference.
        var replaced = await InspectorRestore.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, new RestorePlan(RestoreAction.Replace, 1, 2, Reference: clean, ReferenceStart: 1), _media.Path("replaced.wav"), Quiet, CancellationToken.None);
        var rear = await InspectorRestore.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, new RestorePlan(RestoreAction.RearReplacement, 1, 2, LeftRear: 4), _media.Path("rear.wav"), Quiet, CancellationToken.None);

        // Muting keeps all 192,000 frames; cutting the first second leaves 192,000 − 48,000 =
        // 144,000.
        Assert.Equal((192_000L, 192_000L, 144_000L), (muted.SourceFrames, muted.OutputFrames, cut.OutputFrames));
        // Restored output is 32-bit float PCM with all six channels.
        Assert.Equal(("pcm_f32le", 6), (muted.Track.Codec, muted.Track.Channels));
        // Outside the range every sample is the source's; inside, the edit.
        Assert.Equal(await Media.HashAsync(source.Path, 0, 48_000), await Media.HashAsync(muted.Output, 0, 48_000));
        Assert.Equal(await Media.HashAsync(source.Path, 96_000, 192_000), await Media.HashAsync(muted.Output, 96_000, 192_000));
        // Inside the muted range an untouched channel, 1, still equals the source.
        Assert.Equal(await Media.HashAsync(source.Path, 48_000, 96_000, 1), await Media.HashAsync(muted.Output, 48_000, 96_000, 1));
        // Channel 2 in 1–2 s must match one second of generated mono silence.
        Assert.Equal(await Media.HashAsync(_media.Make("silence.wav", "-f", "lavfi", "-i", "anullsrc=r=48000:cl=mono", "-t", "1"), 0, 48_000), await Media.HashAsync(muted.Output, 48_000, 96_000, 2));
        // The cut output starts with the source's audio from 1 s onward.
        Assert.Equal(await Media.HashAsync(source.Path, 48_000, 192_000), await Media.HashAsync(cut.Output, 0, 144_000));
        Assert.Equal(await Media.HashAsync(clean.Path, 48_000, 96_000), await Media.HashAsync(replaced.Output, 48_000, 96_000));
        Assert.Equal(await Media.HashAsync(source.Path, 0, 48_000), await Media.HashAsync(replaced.Output, 0, 48_000));
        // With LeftRear 4, output channel 0 in 1–2 s equals source channel 4.
        Assert.Equal(await Media.HashAsync(source.Path, 48_000, 96_000, 4), await Media.HashAsync(rear.Output, 48_000, 96_000, 0));
        Assert.Equal(await Media.HashAsync(source.Path, 96_000, 192_000), await Media.HashAsync(rear.Output, 96_000, 192_000));
        Assert.Contains("Odstranitev uvoda premakne preostali zvok", cut.Summary);

        var preview = _media.Path("preview.wav");
        // A reference left in a Mute plan is ignored, as in the export.
        await InspectorRestore.PreviewAsync(Media.Ffmpeg, source, new RestorePlan(RestoreAction.Mute, 1, 2, Channels: [2], Reference: clean), preview, CancellationToken.None, 2);
        var clip = (await MediaProbe.ReadAsync(Media.Ffprobe, preview)).Tracks.Single();
        Assert.Equal((1, 1.0), (clip.Channels, clip.DurationSeconds));
        // A peak of negative infinity shows the mute was applied and the clean reference was not
        // mixed in.
        Assert.Equal(double.NegativeInfinity, (await AudioAnalysisService.AnalyzeAsync(Media.Ffmpeg, preview, clip, null, CancellationToken.None)).Report.Channels[0].SamplePeakDbfs);

        // Cutting an introduction that starts at 1 s instead of 0 is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => InspectorRestore.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, new RestorePlan(RestoreAction.CutIntroduction, 1, 2), _media.Path("late.wav"), Quiet, CancellationToken.None));
        // LeftRear 5 is refused where 4 was accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => InspectorRestore.ExportAsync(Media.Ffmpeg, Media.Ffprobe, source, new RestorePlan(RestoreAction.RearReplacement, 1, 2, LeftRear: 5), _media.Path("wrong.wav"), Quiet, CancellationToken.None));
        // Refused plans leave no output file behind.
        Assert.False(File.Exists(_media.Path("late.wav")) || File.Exists(_media.Path("wrong.wav")));
    }
}
