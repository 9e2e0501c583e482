/*
 * Checks the pure rules behind the demux jobs without starting FFmpeg: analysis scopes and time
 * text, the folding wave envelope, measurement ratings, parsing of analysis logs and of probe JSON
 * in the streams/format shape, export and bitrate choice, progress and countdown estimates, and
 * finding captions. Every input is built in memory, from strings, records and a ManualClock that
 * only moves when told to. The exact expected values act as worked examples of each rule. The
 * Channel and Report helpers supply neutral defaults, so each assertion changes only the field
 * under test.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux.Tests;

/// <summary>The rules the jobs rest on, without running FFmpeg.</summary>
public sealed class RuleTests
{
    [Fact]
    public void ScopeBoundsAndTimeTextFollowTheirLimits()
    {
        // Quick mode starts at frame 0 and ends at 1,152,000 frames, which is 24 s × 48,000 Hz.
        Assert.Equal((0L, (long?)1_152_000), new AudioAnalysisScope(AudioAnalysisMode.Quick).Bounds(48_000));
        // Full mode ignores the start and end it was given (5 and 6) and leaves the end open as
        // null.
        Assert.Equal((0L, (long?)null), new AudioAnalysisScope(AudioAnalysisMode.Full, 5, 6).Bounds(48_000));
        // Segment mode turns seconds into frames: 1.5 × 48,000 = 72,000 and 2.5 × 48,000 =
        // 120,000.
        Assert.Equal((72_000L, (long?)120_000), new AudioAnalysisScope(AudioAnalysisMode.Segment, 1.5, 2.5).Bounds(48_000));
        // These fail only when Bounds runs, not at construction. The cases are a missing end, a
        // zero-length span, a negative start, a NaN start, and a span of 0.000001 s, which is
        // shorter than one frame at 48 kHz.
        foreach (var invalid in new AudioAnalysisScope[] { new(AudioAnalysisMode.Segment, 1), new(AudioAnalysisMode.Segment, 2, 2), new(AudioAnalysisMode.Segment, -1, 2),
            new(AudioAnalysisMode.Segment, double.NaN, 2), new(AudioAnalysisMode.Segment, 1, 1.000001) })
            Assert.Throws<ArgumentException>(() => invalid.Bounds(48_000));

        // The fractional part is dropped, so 3725.5 s shows as 1 h 2 min 5 s.
        Assert.Equal("01:02:05", AudioAnalysisTime.Format(3725.5));
        // preferFractional adds milliseconds after a comma.
        Assert.Equal("01:02:05,500", AudioAnalysisTime.Format(3725.5, preferFractional: true));
        // Negative input is clamped to zero.
        Assert.Equal("00:00:00", AudioAnalysisTime.Format(-5));
        // Bare seconds, hh:mm:ss with a comma fraction and mm:ss with a dot fraction all parse.
        // With only two fields the minutes may pass 59, so 75:00 gives 4500 s.
        foreach (var (text, seconds) in new[] { ("90", 90), ("01:02:03,5", 3723.5), ("59:59.25", 3599.25), ("75:00", 4500) })
        {
            Assert.True(AudioAnalysisTime.TryParse(text, out var parsed), text);
            Assert.Equal(seconds, parsed);
        }
        // Rejected inputs are a seconds field of 60 or more, minutes of 60 when hours are present,
        // sign characters, four fields, letters and empty text.
        foreach (var text in new[] { "1:90", "1:60:00", "-1", "1:2:3:4", "abc", "+5", "" })
            Assert.False(AudioAnalysisTime.TryParse(text, out _), text);
    }

    [Fact]
    public void WaveEnvelopeFoldsPairsWhenFull()
    {
        // Buckets start at one frame each, and each fold halves the bucket count while doubling
        // FramesPerBucket. Frame 5 finds four full buckets and folds them to (1–2),(3–4). Frame 9
        // folds again to 4 frames per bucket.
        var envelope = new WaveEnvelope(1, 4, 1);
        for (var value = 1; value <= 9; value++) envelope.AddFrame([value]);

        // Nine frames in four buckets: two folds leave (1–4), (5–8) and the partial (9).
        Assert.Equal((3, 4L, 9L), (envelope.Count, envelope.FramesPerBucket, envelope.Frames));
        // Read gives the minimum and maximum of one bucket and channel. The partial bucket holds a
        // single frame, so both are 9.
        Assert.Equal([(1f, 4f), (5f, 8f), (9f, 9f)], Enumerable.Range(0, 3).Select(bucket => envelope.Read(bucket, 0)));
        // The snapshot keeps the same count, bucket size, frame total and values.
        var snapshot = envelope.Snapshot();
        Assert.Equal((3, 4L, 9L, (9f, 9f)), (snapshot.Count, snapshot.FramesPerBucket, snapshot.Frames, snapshot.Read(2, 0)));
    }

    /// <summary>
    /// The rms value fills all three level positions, so one argument moves every level-based
    /// rating at once.
    /// </summary>
    private static ChannelMeasurements Channel(string name, double? truePeak = -6, double samplePeak = -6, double rms = -20, double dc = 0, long overs = 0) =>
        new(name, truePeak, samplePeak, rms, rms, rms, 0, overs, dc, 8);

    /// <summary>
    /// Only integrated loudness is set. With no channels given, the report gets FL then FR, so the
    /// order of passed channels is part of what Programme sees.
    /// </summary>
    private static AudioAnalysisReport Report(double? integrated, AudioAnalysisMode mode = AudioAnalysisMode.Full, params ChannelMeasurements[] channels) =>
        new("x.wav", 0, "flac", "", "stereo", 48_000, 48_000, 1, channels.Length > 0 ? channels : [Channel("FL"), Channel("FR")],
            new(null, null, integrated, null), null, [], mode);

    [Fact]
    public void InterpretationRatesPeaksLevelsAndProgrammeLoudness()
    {
        var thresholds = MeasurementThresholds.Recommended;
        // Picks the single metric entry whose display name matches and returns only its level.
        MeasurementStatus Rate(ChannelMeasurements channel, string metric, MeasurementProfile profile = MeasurementProfile.General, bool stereo = true) =>
            MeasurementInterpretation.ChannelMetrics(channel, profile, stereo, thresholds).Single(item => item.Metric == metric).Rating.Level;

        // The −2 dBTP ceiling holds only for stereo under TV OPTIMA.
        Assert.Equal(MeasurementStatus.Review, Rate(Channel("FL", truePeak: -1.5), "Pravi vrh", MeasurementProfile.TvOptima));
        // The same −1.5 dBTP peak is Suitable once the track is not stereo.
        Assert.Equal(MeasurementStatus.Suitable, Rate(Channel("FL", truePeak: -1.5), "Pravi vrh", MeasurementProfile.TvOptima, stereo: false));
        // Under General, a true peak of +0.2 dBTP needs review.
        Assert.Equal(MeasurementStatus.Review, Rate(Channel("FL", truePeak: 0.2), "Pravi vrh"));
        // The RMS floor is inclusive: −60 is Low while −59.9 stays Unrated.
        Assert.Equal(MeasurementStatus.Low, Rate(Channel("SL", rms: -60), "Skupni RMS"));
        Assert.Equal(MeasurementStatus.Unrated, Rate(Channel("SL", rms: -59.9), "Skupni RMS"));
        // DC is compared by magnitude at 0.01, so −0.01 needs review and 0.0099 passes.
        Assert.Equal(MeasurementStatus.Review, Rate(Channel("FL", dc: -0.01), "DC odmik"));
        Assert.Equal(MeasurementStatus.Suitable, Rate(Channel("FL", dc: 0.0099), "DC odmik"));
        // A sample peak above 0 dBFS with three overs makes the channel as a whole a Problem.
        Assert.Equal(MeasurementStatus.Problem, MeasurementInterpretation.Channel(Channel("FL", samplePeak: 0.5, overs: 3), MeasurementProfile.General, true).Level);

        MeasurementStatus Programme(double? integrated, params ChannelMeasurements[] channels) =>
            MeasurementInterpretation.Programme(Report(integrated, AudioAnalysisMode.Full, channels), MeasurementProfile.TvOptima).Level;
        // Under TvOptima the accepted band includes −20.5 LUFS and excludes both −20.6 (Low) and
        // −19.4 (Review).
        Assert.Equal(MeasurementStatus.Suitable, Programme(-20.5));
        Assert.Equal(MeasurementStatus.Low, Programme(-20.6));
        Assert.Equal(MeasurementStatus.Review, Programme(-19.4));
        // Silence measured as −∞ LUFS gets no programme rating.
        Assert.Equal(MeasurementStatus.Unrated, Programme(double.NegativeInfinity));
        // Channels passed as FR, FL instead of FL, FR leave the programme unrated.
        Assert.Equal(MeasurementStatus.Unrated, Programme(-30, Channel("FR"), Channel("FL")));
        // The Film profile gives no programme rating at −30 LUFS.
        Assert.Equal(MeasurementStatus.Unrated, MeasurementInterpretation.Programme(Report(-30), MeasurementProfile.Film).Level);

        // Summary follows the programme level, gives no rating for Quick mode, and turns an Error
        // notice into Problem.
        Assert.Equal(MeasurementStatus.Suitable, MeasurementInterpretation.Summary(Report(-20), MeasurementProfile.TvOptima, thresholds).Level);
        Assert.Equal(MeasurementStatus.Review, MeasurementInterpretation.Summary(Report(-10), MeasurementProfile.TvOptima, thresholds).Level);
        Assert.Equal(MeasurementStatus.Unrated, MeasurementInterpretation.Summary(Report(-20, AudioAnalysisMode.Quick), MeasurementProfile.General, thresholds).Level);
        Assert.Equal(MeasurementStatus.Problem, MeasurementInterpretation.Summary(Report(-20) with { Notices = [new(AudioNoticeLevel.Error, "x")] }, MeasurementProfile.General, thresholds).Level);
    }

    [Fact]
    public async Task AnalysisLogYieldsPeaksLoudnessAndCountedNotices()
    {
        // Lines of a real FFmpeg 5.1 run of the analysis graph on a 3.5 s stereo file (left 0.5 sine, right silent).
        const string log = """
            [warning] Guessed Channel Layout for Input Stream #0.0 : stereo
            [info]   Stream #0:0: Audio: pcm_s16le ([1][0][0][0] / 0x0001), 44100 Hz, mono, s16, 1536 kb/s
            [info] Output #0, f32le, to 'pipe:':
            [info]   Stream #0:0: Audio: pcm_f32le, 48000 Hz, stereo, flt, 3072 kb/s
            [Parsed_ebur128_3 @ 0x560ec1a5bd40] [info] t: 0.0999792  TARGET:-23 LUFS    M:-120.7 S:-120.7     I: -70.0 LUFS       LRA:   0.0 LU
            [Parsed_ebur128_3 @ 0x560ec1a5bd40] [info] t: 0.499979   TARGET:-23 LUFS    M:  -9.0 S:-120.7     I:  -9.0 LUFS       LRA:   0.0 LU
            [Parsed_ebur128_3 @ 0x560ec1a5bd40] [info] t: 3.09998    TARGET:-23 LUFS    M:  -9.1 S:  -9.0     I:  -9.0 LUFS       LRA:  20.0 LU
            [Parsed_astats_6 @ 0x560ec1a5b940] [info] Channel: 1
            [Parsed_astats_6 @ 0x560ec1a5b940] [info] Peak level dB: -6.020202
            [Parsed_astats_6 @ 0x560ec1a5b940] [info] Channel: 2
            [Parsed_astats_6 @ 0x560ec1a5b940] [info] Peak level dB: -inf
            [Parsed_ebur128_3 @ 0x560ec1a5bd40] [info] Summary:

              Integrated loudness:
                I:          -9.0 LUFS
                Threshold: -19.0 LUFS

              Loudness range:
                LRA:         0.5 LU
            [flac @ 0x55aa01] [warning] invalid residual
            [flac @ 0x55bb02] [warning] invalid residual
            [matroska,webm @ 0x1] [error] Could not find codec parameters for stream 2 (Subtitle: hdmv_pgs_subtitle): unspecified size
            [aac @ 0x2] [error] Error decoding frame
            """;
        // The log is fed through a StreamReader, just as a live process stream would be.
        var parsed = new FfmpegAnalysisLog(2, 48_000);
        await parsed.ReadAsync(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(log))));

        // Rate and layout come from the Output stream line, not from the 44,100 Hz mono input
        // line.
        Assert.Equal((48_000, "stereo"), (parsed.OutputRate, parsed.OutputLayout));
        // Values come from the astats "Peak level dB" line that follows each Channel line, and
        // "-inf" becomes negative infinity.
        Assert.Equal([-6.020202, double.NegativeInfinity], parsed.TruePeaks);
        // Momentary readings before 0.4 s and short-term before 3 s are skipped.
        Assert.Equal(new LoudnessMeasurements(-9.0, -9.0, -9.0, 0.5), parsed.Loudness(3.5));
        // With a 2 s duration the loudness range is dropped.
        Assert.Equal(new LoudnessMeasurements(-9.0, -9.0, -9.0, null), parsed.Loudness(2));
        // At 0.3 s the integrated value is dropped as well.
        Assert.Equal(new LoudnessMeasurements(-9.0, -9.0, null, null), parsed.Loudness(0.3));
        var notices = parsed.Notices;
        // The six diagnostic lines become four notices, because the two "invalid residual"
        // warnings merge even though their @ addresses differ.
        Assert.Equal(4, notices.Length);
        Assert.Equal(2, notices.Single(notice => notice.Detail!.Contains("invalid residual")).Count);
        // The subtitle codec-parameter error is lowered to Information.
        Assert.Equal(AudioNoticeLevel.Information, notices.Single(notice => notice.Detail!.Contains("hdmv_pgs_subtitle")).Level);
        Assert.Equal(AudioNoticeLevel.Error, notices.Single(notice => notice.Detail!.Contains("Error decoding")).Level);
        // Classify also works on single lines: the duration estimate becomes Information and the
        // lossless-check failure stays a Warning.
        Assert.Equal(AudioNoticeLevel.Information, FfmpegAnalysisLog.Classify("[mp3 @ 0x1] [warning] Estimating duration from bitrate, this may be inaccurate").Level);
        Assert.Equal(AudioNoticeLevel.Warning, FfmpegAnalysisLog.Classify("[truehd @ 0x1] [warning] Lossless check failed - expected 12, calculated 34").Level);
    }

    [Fact]
    public void ProbeFallsBackAcrossTagsAndVerifiesCopies()
    {
        const string film = """
            {"streams":[
              {"index":0,"codec_type":"video","avg_frame_rate":"0/0","r_frame_rate":"24000/1001"},
              {"index":1,"codec_type":"audio","codec_name":"truehd","channels":8,"channel_layout":"7.1","sample_rate":"48000",
               "tags":{"TITLE":"Glavna","DURATION-eng":"01:02:03.123456789","BPS-eng":"4000000","NUMBER_OF_FRAMES-eng":"4467701"}},
              {"index":2,"codec_type":"audio","codec_name":"ac3","channels":2,"bit_rate":"0","tags":{"language":"slv"}}],
             "format":{"format_name":"matroska,webm","duration":"3723.2"}}
            """;
        var probe = MediaProbe.Parse(film, "film.mkv");
        // avg_frame_rate of 0/0 falls back to r_frame_rate, 24000/1001.
        Assert.Equal(24000 / 1001.0, probe.VideoFps!.Value, 6);
        var (main, second) = (probe.Tracks[0], probe.Tracks[1]);
        // Title, duration, bitrate and frame count come from the TITLE, DURATION-eng, BPS-eng and
        // NUMBER_OF_FRAMES-eng tags. 01:02:03.123456789 gives 3723.1234567 s.
        Assert.Equal(("Glavna", 3723.1234567, 4_000_000L, 4_467_701L), (main.Title, main.DurationSeconds, main.Bitrate, main.Length));
        // Two tracks: the container's duration belongs to neither; missing rate and zero bitrate fall back.
        Assert.Equal(("slv", "—", null, 48_000, null, 2), (second.Language, second.Title, second.DurationSeconds, second.SampleRate, second.Bitrate, second.Order));

        // A lone audio track in an .mka file takes the container's title tag and duration.
        const string album = """{"streams":[{"index":0,"codec_type":"audio","codec_name":"flac","channels":2}],"format":{"format_name":"matroska,webm","duration":"12.5","tags":{"title":"Album"}}}""";
        Assert.Equal(("Album", 12.5), (MediaProbe.Parse(album, "song.mka").Tracks[0].Title, MediaProbe.Parse(album, "song.mka").Tracks[0].DurationSeconds));
        // The same JSON under an .mkv name gives no container title.
        Assert.Equal("—", MediaProbe.Parse(album, "song.mkv").Tracks[0].Title);
        // With no title tag, the .mka track falls back to the file name without its extension.
        Assert.Equal("song", MediaProbe.Parse(album.Replace("\"title\":\"Album\"", "\"x\":\"y\""), "song.mka").Tracks[0].Title);
        // Probe output with no audio stream throws, and the file name argument may be omitted.
        Assert.Throws<InvalidOperationException>(() => MediaProbe.Parse("""{"streams":[{"index":0,"codec_type":"video"}],"format":{}}"""));

        // VerifyCopiedTrack compares profile ignoring case and trailing space. An empty source
        // profile or a zero source rate skips those checks, while a mismatch in profile, codec or
        // rate throws.
        var dts = new AudioTrack { Codec = "dts", Profile = "DTS-HD MA", Channels = 6, SampleRate = 48_000 };
        MediaProbe.VerifyCopiedTrack(dts, dts with { Profile = "dts-hd ma " });
        MediaProbe.VerifyCopiedTrack(dts with { Profile = "", SampleRate = 0 }, dts with { Profile = "DTS", SampleRate = 96_000 });
        Assert.Throws<InvalidOperationException>(() => MediaProbe.VerifyCopiedTrack(dts, dts with { Profile = "DTS" }));
        Assert.Throws<InvalidOperationException>(() => MediaProbe.VerifyCopiedTrack(dts, dts with { Codec = "ac3" }));
        Assert.Throws<InvalidOperationException>(() => MediaProbe.VerifyCopiedTrack(dts, dts with { SampleRate = 44_100 }));
    }

    [Fact]
    public void ConversionPicksBitrateFormatAndPeak()
    {
        AudioTrack Track(string codec, int channels, long? bitrate = null) => new() { Codec = codec, Channels = channels, Bitrate = bitrate };
        // For a FLAC source, the suggestion depends only on the target channel count: 6→640,
        // 3→384, 2→224, 1→192.
        Assert.Equal([640, 384, 224, 192], new[] { 6, 3, 2, 1 }.Select(channels => AudioConversion.SuggestedBitrate(Track("flac", 2), channels)));
        // For an AC3 source with no known bitrate, the suggestion is 256 for stereo and 640 for
        // six channels. Known bitrates give 448 → 448, 300 kbps → 256, 10 kbps → 32 and 1,000 kbps
        // → 640.
        Assert.Equal([256, 640, 448, 256, 32, 640], new (long?, int)[] { (null, 2), (null, 6), (448_000, 6), (300_000, 2), (10_000, 2), (1_000_000, 6) }
            .Select(item => AudioConversion.SuggestedBitrate(Track("ac3", item.Item2, item.Item1), item.Item2)));

        // DTS keeps its own extension and muxer with an empty notice.
        Assert.Equal(new AudioExportFormat(".dts", "dts", ""), AudioExport.Default(Track("dts", 6)));
        // pcm_s24le maps to .wav and pcm_bluray to .mka, and an empty codec falls back to .mka.
        Assert.Equal((".thd", ".wav", ".mka", ".mka"), (AudioConversion.ExtractExtension("truehd"), AudioConversion.ExtractExtension("pcm_s24le"), AudioConversion.ExtractExtension("pcm_bluray"), AudioConversion.ExtractExtension("")));
        var aac = AudioExport.Default(Track("aac", 2));
        Assert.Equal((".m4a", "ipod"), (aac.Extension, aac.Muxer));
        Assert.NotEmpty(aac.Notice);
        // The output extension is matched ignoring case. An AC3 track cannot be written as .wav.
        Assert.Equal("matroska", AudioExport.ForOutput(Track("ac3", 2), ".MKA").Muxer);
        Assert.Throws<InvalidOperationException>(() => AudioExport.ForOutput(Track("ac3", 2), ".wav"));
        // The filter lists the native format first and MKA second, and a codec without a native
        // extension offers only MKA.
        Assert.Equal("Izvirni zvok AC3 (*.ac3)|*.ac3|Vsebnik MKA (*.mka)|*.mka", AudioExport.SaveFilter(Track("ac3", 2)));
        Assert.Equal("Izvirni zvok COOK (*.mka)|*.mka", AudioExport.SaveFilter(Track("cook", 2)));

        // Builds one true-peak summary block as ebur128 prints it.
        static string Summary(string peak) => $"[Parsed_ebur128_4 @ 0x1] Summary:\n\n  True peak:\n    Peak:       {peak} dBFS\n";
        Assert.Equal(-1.3, Ac3SurroundConversion.ParsePeak(Summary("-1.3")));
        // FFmpeg 5.x logs an empty −inf summary before the measured one.
        Assert.Equal(2.5, Ac3SurroundConversion.ParsePeak(Summary("-inf") + Summary("2.5")));
        // Two −∞ summaries give −∞.
        Assert.Equal(double.NegativeInfinity, Ac3SurroundConversion.ParsePeak(Summary("-inf") + Summary("-inf")));
        // Two finite summaries that disagree throw, and so does text with no summary.
        Assert.Throws<InvalidOperationException>(() => Ac3SurroundConversion.ParsePeak(Summary("-3.0") + Summary("-2.0")));
        Assert.Throws<InvalidOperationException>(() => Ac3SurroundConversion.ParsePeak("no summary"));
    }

    [Fact]
    public void ConversionProgressCapsFractionLogsOncePerPercentAndEstimates()
    {
        var clock = new ManualClock();
        // Total media duration is 100 s, and wall time comes only from the manual clock.
        var progress = new ConversionProgress(100, clock);
        Models.TaskStatus? status = null;
        // Two media seconds per wall second: at 6 s, 12 s are done and 88 s remain at 2×, 44 s.
        for (var second = 1; second <= 6; second++)
        {
            clock.Advance(1);
            status = progress.Update(TimeSpan.FromSeconds(2 * second));
            // After 4 wall seconds, with 8 s of media done, no estimate is given yet.
            if (second == 4) Assert.Null(status.EstimatedRemaining);
        }
        // Fraction is 12 / 100.
        Assert.Equal((0.12, "12 %", TimeSpan.FromSeconds(44)), (status!.Fraction, status.Text, status.EstimatedRemaining));
        Assert.NotNull(status.LogLine);
        // 12.5 s is still 12 %, so no new log line is produced.
        Assert.Null(progress.Update(TimeSpan.FromSeconds(12.5)).LogLine);
        // 150 s of a 100 s total is held at 99 %.
        var over = progress.Update(TimeSpan.FromSeconds(150));
        Assert.Equal((0.99, "99 %"), (over.Fraction, over.Text));

        var unknown = new ConversionProgress(null, clock);
        // With no total there is no fraction, only working text. The log line at 2 s is skipped
        // and the one at 4 s is kept.
        var first = unknown.Update(TimeSpan.FromSeconds(1));
        Assert.Equal((null, "Obdelujem ..."), (first.Fraction, first.Text));
        Assert.Null(unknown.Update(TimeSpan.FromSeconds(2)).LogLine);
        Assert.NotNull(unknown.Update(TimeSpan.FromSeconds(4)).LogLine);
    }

    [Fact]
    public void CountdownEstimatesFromObservedSpeed()
    {
        var clock = new ManualClock();
        var countdown = new AnalysisCountdown(clock);
        // Observations made before Start give no estimate.
        countdown.Observe(5, 20);
        Assert.Equal("", countdown.Remaining);
        countdown.Start();
        clock.Advance(10);
        countdown.Observe(5, 20);
        // 5 s of audio in 10 s leaves 15 s of audio, 30 s at that speed; it counts down between reports.
        Assert.Equal("Ocenjeni preostali čas 00:00:30", countdown.Remaining);
        // Five more wall seconds give elapsed 15 s and remaining 30 − 5 = 25 s.
        clock.Advance(5);
        Assert.Equal("Pretečeni čas 00:00:15 · Ocenjeni preostali čas 00:00:25", countdown.Text);
        // After a reset, one observation 0.5 s later is not yet enough for an estimate.
        countdown.ResetEstimate();
        clock.Advance(0.5);
        countdown.Observe(1, 20);
        Assert.Equal("", countdown.Remaining);
        clock.Advance(1.5);
        // With an unknown total, only the elapsed time 10 + 5 + 0.5 + 1.5 = 17 s is shown.
        countdown.Observe(4, null);
        Assert.Equal("Pretečeni čas 00:00:17", countdown.Text);

        // Finish(true) stops the clock at 17 s, shows 00:00:00 remaining and clears Running.
        Assert.Equal("Pretečeni čas 00:00:17", countdown.Finish(true));
        clock.Advance(30);
        Assert.Equal(("Pretečeni čas 00:00:17", "Ocenjeni preostali čas 00:00:00", false), (countdown.Elapsed, countdown.Remaining, countdown.Running));
        // Finish(false) leaves no remaining text.
        countdown.Start();
        countdown.Finish(false);
        Assert.Equal("", countdown.Remaining);
    }

    [Fact]
    public void FindingPresentationRenamesAndExplains()
    {
        // Runs from 61.5 s to 62.25 s on channels 0 and 1. Its measurement text uses the words the
        // presentation rewrites.
        var jump = new InspectorFinding(1, 61.5, 62.25, "Skok ravni", "dokaz", "Za poslušanje", FindingSeverity.Review, [0, 1],
            "Ob potrditvi: začetni prag > 13 dB, vztrajni prag ≥ 10 dB. Prag velja za RMS.");
        string[] labels = ["FL", "FR"];

        // Caption renames the kind, cuts both times to whole seconds (00:01:01–00:01:02), joins
        // the channel labels and names the severity.
        Assert.Equal("Nenadna sprememba glasnosti · 00:01:01–00:01:02 · FL, FR · Za pregled", FindingPresentation.Caption(jump, labels));
        // Measurement rewrites "prag" to "meja", including the longer "vztrajni prag" phrase.
        Assert.Equal("Ob potrditvi: začetna meja > 13 dB, meja za trajnejšo spremembo ≥ 10 dB. Meja velja za RMS.", FindingPresentation.Measurement(jump));
        // A finding with a measurement has three detail lines.
        Assert.Equal(3, FindingPresentation.Details(jump, labels).Split('\n').Length);

        var unknown = jump with { Kind = "Drugo", Related = null, Measurement = null, Severity = FindingSeverity.High };
        // An unknown kind keeps its own name and explanation. With no related channels the label
        // comes from channel index 1, so it reads FR.
        Assert.Equal(("Drugo", "dokaz", "FR", "Visoka"), (FindingPresentation.Name(unknown.Kind), FindingPresentation.Explanation(unknown), unknown.ChannelLabel(labels), unknown.SeverityLabel));
        // Without a measurement, Details drops to two lines and Measurement is empty.
        Assert.Equal(2, FindingPresentation.Details(unknown, labels).Split('\n').Length);
        Assert.Equal("", FindingPresentation.Measurement(unknown));
    }
}
