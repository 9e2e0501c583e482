/*
 * Builds small media with ffmpeg and checks MediaProbe and AudioConversion against them. Probing
 * must list every audio track with its codec, channels and tags, plus the video rate and duration.
 * Conversions are verified by probing the output: a stereo AC-3 encode with an FPS change, a
 * packet-for-packet export in two containers, and a 7.1 downmix to 5.1 kept under a true-peak
 * ceiling. Tool version reading is checked for a present and a missing executable.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux.Tests;

public sealed class ConversionTests : IDisposable
{
    private readonly Media _media = new();
    /// <summary>
    /// A Progress with no handler discards every status report.
    /// </summary>
    private static readonly IProgress<Models.TaskStatus> Quiet = new Progress<Models.TaskStatus>();

    public void Dispose() => _media.Dispose();

    [Fact]
    public async Task ProbeListsEveryAudioTrack()
    {
        // Stream 0 is video; the first audio track is stereo AC-3 tagged with a language, the
        // second mono FLAC with a title.
        var file = _media.Make("two.mkv", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=25:duration=2",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-f", "lavfi", "-i", "sine=frequency=880:duration=2",
            "-map", "0", "-map", "1", "-map", "2", "-c:v", "mpeg4", "-c:a:0", "ac3", "-ac:a:0", "2", "-c:a:1", "flac",
            "-metadata:s:a:0", "language=slv", "-metadata:s:a:1", "title=Komentar");

        var probe = await MediaProbe.ReadAsync(Media.Ffprobe, file);

        Assert.Equal(25, probe.VideoFps!.Value, 3);
        // Index counts all streams, video included, while Order numbers only the audio tracks from
        // 1.
        Assert.Collection(probe.Tracks,
            first => { Assert.Equal((1, 1, "ac3", 2, "slv"), (first.Index, first.Order, first.Codec, first.Channels, first.Language)); },
            second => { Assert.Equal((2, 2, "flac", 1, "Komentar"), (second.Index, second.Order, second.Codec, second.Channels, second.Title)); });
    }

    [Fact]
    public async Task ConvertsStereoToVerifiedAc3WithFpsChange()
    {
        var input = _media.Make("stereo.mka", "-f", "lavfi", "-i", "sine=frequency=440:duration=10", "-ac", "2", "-c:a", "flac");
        var source = await _media.SourceAsync(input);
        var output = _media.Path("stereo.ac3");
        // Changing 25 to 24 fps slows the audio by 25/24, so 10 s becomes 10/0.96 ≈ 10.42 s, as
        // asserted below.
        var job = new ConversionJob(input, output, source.Track, false, new FpsChoice("25 → 24", 25, 24), new ChannelChoice("2.0", 2, "stereo"), 192);

        var result = await AudioConversion.ProcessAsync(Media.Ffmpeg, Media.Ffprobe, job, Quiet, CancellationToken.None);

        var converted = (await MediaProbe.ReadAsync(Media.Ffprobe, output)).Tracks.Single();
        Assert.Equal(("ac3", 2, 192_000L), (converted.Codec, converted.Channels, converted.Bitrate));
        Assert.Equal(10 / 0.96, converted.DurationSeconds!.Value, 1);
        // The stereo encode leaves true peak unmeasured (null); the 5.1 test below gets a value.
        Assert.Null(result.TruePeakDbtp);
        // No ".fps-*" working files may remain beside the output.
        Assert.Empty(Directory.GetFiles(_media.Folder, ".fps-*"));
    }

    [Theory]
    [InlineData(".ac3")]
    [InlineData(".mka")]
    public async Task ExportsOriginalAudioUnchanged(string extension)
    {
        var input = _media.Make("film.mkv", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=25:duration=3",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=3", "-map", "0", "-map", "1", "-c:v", "mpeg4", "-c:a", "ac3", "-ac", "2");
        var source = await _media.SourceAsync(input);
        var output = _media.Path("film" + extension);
        // With the flag true and bitrate 0, the job must pass the track's packets through
        // unchanged.
        var job = new ConversionJob(input, output, source.Track, true, new FpsChoice("Brez"), new ChannelChoice("2.0", 2, "stereo"), 0);

        await AudioConversion.ProcessAsync(Media.Ffmpeg, Media.Ffprobe, job, Quiet, CancellationToken.None);

        // Stream 1 of the input (after the video) and stream 0 of the output must carry the same
        // payload hash.
        Assert.Equal(await MediaProbe.CopiedPayloadHashAsync(Media.Ffmpeg, input, 1, CancellationToken.None),
            await MediaProbe.CopiedPayloadHashAsync(Media.Ffmpeg, output, 0, CancellationToken.None));
        // The extension picks the container: raw AC-3 for .ac3 and Matroska for .mka.
        Assert.Equal(extension == ".ac3" ? "ac3" : "matroska,webm", (await MediaProbe.ReadAsync(Media.Ffprobe, output)).ContainerFormat);
    }

    [Fact]
    public async Task ConvertsLoud71ToAttenuated51SideUnderTruePeakCeiling()
    {
        // The eight expressions follow the 7.1 order FL, FR, FC, LFE, BL, BR, SL, SR; side and
        // back tones at 0.9 make the downmix overshoot.
        var input = _media.Make("loud71.mka", "-f", "lavfi", "-i",
            "aevalsrc='0.9*sin(2*PI*300*t)|0.9*sin(2*PI*350*t)|0.5*sin(2*PI*400*t)|0.5*sin(2*PI*60*t)|0.9*sin(2*PI*500*t)|0.9*sin(2*PI*550*t)|0.9*sin(2*PI*500*t)|0.9*sin(2*PI*550*t)':c=7.1:s=48000:d=3",
            "-c:a", "flac");
        var source = await _media.SourceAsync(input);
        var output = _media.Path("surround.ac3");
        var job = new ConversionJob(input, output, source.Track, false, new FpsChoice("Brez"), new ChannelChoice("5.1", 6, "5.1(side)"), 640);

        var result = await AudioConversion.ProcessAsync(Media.Ffmpeg, Media.Ffprobe, job, Quiet, CancellationToken.None);

        var converted = (await MediaProbe.ReadAsync(Media.Ffprobe, output)).Tracks.Single();
        Assert.Equal(("ac3", 6, "5.1(side)"), (converted.Codec, converted.Channels, converted.Layout));
        // The output's true peak must end at or below −1 dBTP.
        Assert.True(result.TruePeakDbtp <= -1, $"true peak {result.TruePeakDbtp}");
        // Side plus 0.707 of back at 0.9 each reaches about +3.7 dBTP, so the whole track drops by more than 3 dB.
        Assert.True(result.AttenuationDb > ConversionResult.LargeAttenuationDb && result.HasLargeAttenuation, $"attenuation {result.AttenuationDb}");
        // The encoder is rerun until the ceiling holds, but never more than MaxEncodePasses times.
        Assert.InRange(result.EncodePasses, 1, Ac3SurroundConversion.MaxEncodePasses);
    }

    [Fact]
    public async Task ReadsVideoRateAndDurationAndToolVersion()
    {
        var video = _media.Make("video.mp4", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=25:duration=2", "-c:v", "mpeg4");

        var (fps, duration) = await MediaProbe.VideoInfoAsync(Media.Ffprobe, video);

        Assert.Equal(25, fps!.Value, 3);
        Assert.Equal(2, duration!.Value, 1);
        Assert.Matches(@"^\d+\.\d+", await FfmpegTools.VersionAsync(Media.Ffmpeg, "ffmpeg"));
        // A missing executable gives null rather than an exception.
        Assert.Null(await FfmpegTools.VersionAsync(_media.Path("missing.exe"), "ffmpeg"));
    }
}
