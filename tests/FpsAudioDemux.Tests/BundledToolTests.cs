/*
 * Runs the jobs that call external executables end to end on media made with ffmpeg. A TrueHD
 * track is checked in detailed and quick mode and the verdicts, counts and report text are
 * compared. Pip sequences test the fingerprint search, whose two patterns must be found in their
 * own channels while a third is not. Last, FfmpegTools is installed through an HttpClient whose
 * handler serves the test's own ffmpeg and ffprobe as version 7.1, first with a wrong checksum and
 * then with the right one.
 */
using System.Globalization;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;
using FpsAudioDemux.Stubs;

namespace FpsAudioDemux.Tests;

/// <summary>The jobs that reach the bundled truehdd and audfprint and the Gyan.dev build server.</summary>
public sealed class BundledToolTests : IDisposable
{
    private readonly Media _media = new();

    public void Dispose() => _media.Dispose();

    [Fact]
    public async Task ChecksTrueHdTrackInDetailAndQuickly()
    {
        // 3 s at 48 kHz is 3600 access units of 40 samples; the tag gives the track's frame count.
        var input = _media.Make("truehd.mka", "-f", "lavfi", "-i", "sine=frequency=440:duration=3:sample_rate=48000", "-ac", "2",
            "-c:a", "truehd", "-strict", "-2", "-metadata:s:a:0", "NUMBER_OF_FRAMES=3600");
        var source = await _media.SourceAsync(input);
        // A Progress with no handler silently drops every report.
        var quiet = new Progress<Models.TaskStatus>();

        var detailed = await TrueHdAnalysis.AnalyzeAsync(Media.Ffmpeg, TrueHdAnalysis.ToolPath, input, source.Track, "matroska,webm", quiet, CancellationToken.None);
        var quick = await TrueHdAnalysis.AnalyzeAsync(Media.Ffmpeg, TrueHdAnalysis.ToolPath, input, source.Track, "matroska,webm", quiet, CancellationToken.None, detailed: false);

        Assert.Equal(("USPEŠNO", true, true, 3600L, 0L), (detailed.Verdict, detailed.Conformant, detailed.MetadataConfirmed, detailed.Units, detailed.Errors));
        Assert.StartsWith("USPEŠNO\n\n", detailed.Summary);
        // The unit count is formatted with the current culture's digit grouping, as the summary
        // text is.
        Assert.Contains($"Preverjene enote: {3600.ToString("N0", CultureInfo.CurrentCulture)} · napake: 0", detailed.Summary);
        Assert.Contains("Trajanje: 00:00:03,000", detailed.Summary);
        Assert.Contains("0 · 2 kanalov (stereo) · L, R", detailed.Summary);
        Assert.Contains("Oznaka Dolby Atmos v toku: Ni potrjeno", detailed.Summary);
        Assert.Contains("truehdd decode --fail-on-none · izhodna koda 0", detailed.Technical);
        // The quick check cannot confirm the stream: Detailed is false and the verdict differs,
        // although Conformant stays true.
        Assert.Equal(("NI MOGOČE POTRDITI", false, true), (quick.Verdict, quick.Detailed, quick.Conformant));
        Assert.Contains("v hitrem pregledu niso preverjeni", quick.Summary);
        Assert.Contains("truehdd info · izhodna koda 0", quick.Technical);
    }

    [Fact]
    public async Task FindsKnownPatternsInTheirChannels()
    {
        // Tone pips with pseudo-random pitches, a different sequence in each channel.
        static string Pips(double a, double b) =>
            $"0.6*sin(2*PI*(300+2500*(sin(floor(t/0.17)*{a}+{b})*43758.5453-floor(sin(floor(t/0.17)*{a}+{b})*43758.5453)))*t)*lt(mod(t,0.17),0.07)";
        // Two 20 s channels each get their own pitch sequence, so a pattern cut from one channel
        // should match only there.
        var input = _media.Make("long.mka", "-f", "lavfi", "-i", $"aevalsrc='{Pips(12.9898, 1)}|{Pips(78.233, 7)}':s=48000:d=20", "-c:a", "flac");
        // The left pattern is FL from 3 to 5 s and the right one FR from 9 to 11.5 s, each mixed
        // to mono by pan.
        var left = _media.Make("left.wav", "-ss", "3", "-t", "2", "-i", input, "-af", "pan=mono|c0=c0");
        var right = _media.Make("right.wav", "-ss", "9", "-t", "2.5", "-i", input, "-af", "pan=mono|c0=c1");
        var absent = _media.Make("absent.wav", "-f", "lavfi", "-i", $"aevalsrc='{Pips(39.425, 3)}':s=48000:d=2");
        AudioSource[] patterns = [await _media.SourceAsync(left), await _media.SourceAsync(right), await _media.SourceAsync(absent)];

        var scan = await AudfprintEngine.SearchAsync(Media.Ffmpeg, await _media.SourceAsync(input), patterns, null, CancellationToken.None);

        Assert.True(AudfprintEngine.Available);
        Assert.False(scan.Limited);
        // Exactly two hits, in start order; Assert.Same checks that a hit refers to the very
        // pattern object passed in.
        Assert.Collection(scan.Hits.OrderBy(hit => hit.Start),
            hit => { Assert.Equal(("left.wav", 0, "FL"), (hit.Pattern, hit.Channel, hit.Label)); Assert.Equal(3, hit.Start, 0.2); Assert.Same(patterns[0], hit.Reference); },
            hit => { Assert.Equal(("right.wav", 1, "FR"), (hit.Pattern, hit.Channel, hit.Label)); Assert.Equal(9, hit.Start, 0.2); Assert.True(hit.Support >= 5 && hit.Anchors >= hit.Support); });
        // The search's temporary folder must be gone once it returns.
        Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "fps-audfprint-*"));
    }

    [Fact]
    public async Task InstallsFfmpegFromBuildServerAndRefusesWrongChecksum()
    {
        var tools = new FfmpegTools();
        using var http = new HttpClient(new GyanDevServer("7.1", Media.Ffmpeg, Media.Ffprobe));
        var quiet = new Progress<Models.TaskStatus>();
        try
        {
            var remote = await FfmpegTools.FindRemoteAsync(http, CancellationToken.None);
            Assert.Equal(("7.1", "ffmpeg-7.1-essentials_build.zip"), (remote.Version, remote.Name));

            // A checksum that does not match the archive makes the update throw, and neither
            // executable may be left installed.
            await Assert.ThrowsAsync<InvalidOperationException>(() => tools.UpdateAsync(remote with { Sha256 = new string('0', 64) }, quiet, CancellationToken.None, http));
            Assert.False(File.Exists(tools.Ffmpeg) || File.Exists(tools.Ffprobe));

            await tools.UpdateAsync(remote, quiet, CancellationToken.None, http);
            var (ffmpeg, ffprobe) = await tools.LocalVersionsAsync();
            // Both installed executables must report the build that was offered.
            Assert.True(FfmpegTools.IsSameBuild(ffmpeg, remote.Version) && FfmpegTools.IsSameBuild(ffprobe, remote.Version));
            // The installed tools do the work: they probe a real file.
            var file = _media.Make("tone.wav", "-f", "lavfi", "-i", "sine=duration=1");
            Assert.Single((await MediaProbe.ReadAsync(tools.Ffprobe, file)).Tracks);
        }
        finally
        {
            // The finally block removes the installed executables and any ffmpeg_backup_* folders
            // the update created.
            InspectorMedia.Cleanup(tools.Ffmpeg);
            InspectorMedia.Cleanup(tools.Ffprobe);
            foreach (var backup in Directory.GetDirectories(tools.DirectoryPath, "ffmpeg_backup_*")) Directory.Delete(backup, true);
        }
    }
}
