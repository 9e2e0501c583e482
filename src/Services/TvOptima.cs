/*
 * Turns one audio track into a checked stereo 48 kHz Dolby Digital AC-3 file, and builds
 * loudness-matched A/B preview WAVs of that conversion. MeasureAsync runs loudnorm's first pass
 * over a graph built from Graph, the Mapping downmix and an optional compressor. AnalyzeAsync
 * gathers those measurements. ExportAsync turns them into a fixed gain or a linear loudnorm pass,
 * encodes, probes and decodes the result, and retries with less gain before moving the file into
 * place. PreviewAsync reuses ExportAsync, and RunAsync handles process start, progress and
 * cancellation for every FFmpeg run.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal static class TvOptima
{
    /// <summary>
    /// Final true-peak limit in dBTP for the re-decoded AC-3. ExportAsync lowers the gain and
    /// re-encodes when the decoded peak exceeds it, and ExplainTarget quotes it.
    /// </summary>
    internal const double Ceiling = -2;
    /// <summary>
    /// Used before encoding, both as loudnorm's TP and as the cap on the fixed gain, so the
    /// pre-encode peak starts 0.25 dB below the limit that is checked after decoding.
    /// </summary>
    private const double PreEncodeCeiling = -2.25;
    /// <summary>
    /// Number of encode attempts ExportAsync allows; an attempt whose linear loudnorm pass is
    /// rejected also uses one up.
    /// </summary>
    private const int MaxPasses = 3;
    /// <summary>
    /// PreviewAsync skips 256/48000 ≈ 5.33 ms of decoded AC-3 to align it with the mix, and
    /// ExportAsync accepts up to seven times this many extra decoded samples.
    /// </summary>
    private const int Ac3DelaySamples = 256;
    /// <summary>
    /// Matches a brace-delimited object that starts with the "input_i" key and contains no nested
    /// braces, which is the shape of loudnorm's JSON summary inside FFmpeg's log text.
    /// </summary>
    private static readonly Regex LoudnessJson = new("\\{\\s*\"input_i\"[^{}]+\\}", RegexOptions.Compiled);
    /// <summary>
    /// The leading comma lets it be appended straight to a stereo graph. The same string is used
    /// for the estimate measurement and for the encode, so both see identical processing.
    /// </summary>
    private const string Compressor = ",acompressor=threshold=0.18:ratio=1.35:attack=18:release=220:makeup=1:detection=rms:link=maximum";

    /// <summary>
    /// Layout is trimmed and lower-cased, and an empty layout is accepted only for one or two
    /// channels. A plain "5.1" is treated like "5.1(back)". Stereo returns an empty fragment, so
    /// the graph passes unchanged. Any other combination, such as 4 channels, throws
    /// InvalidDataException.
    /// </summary>
    internal static (string Graph, string Note) Mapping(AudioTrack track)
    {
        string layout = track.Layout.ToLowerInvariant().Trim();
        return (track.Channels, layout) switch
        {
            (1, "" or "mono") => (",pan=stereo|FL=c0|FR=c0", "Mono · enak signal v FL in FR"),
            (2, "" or "stereo") => ("", "Stereo · FL in FR ohranjena"),
            // ITU-R BS.775 Lo/Ro: surround channels are mixed at −3.01 dB.
            (6, "5.1(side)") => (",pan=stereo|FL=FL+0.70710678*FC+0.70710678*SL|FR=FR+0.70710678*FC+0.70710678*SR", "5.1(side) Lo/Ro · center in ustrezni stranski kanal × 0,7071 · LFE izpuščen"),
            (6, "5.1" or "5.1(back)") => (",pan=stereo|FL=FL+0.70710678*FC+0.70710678*BL|FR=FR+0.70710678*FC+0.70710678*BR", "5.1(back) Lo/Ro · center in ustrezni zadnji kanal × 0,7071 · LFE izpuščen"),
            (8, "7.1") => (",pan=stereo|FL=FL+0.70710678*FC+0.5*SL+0.5*BL|FR=FR+0.70710678*FC+0.5*SR+0.5*BR", "7.1 Lo/Ro · center × 0,7071 · stranski in zadnji kanal na isti strani × 0,5 · LFE izpuščen"),
            _ => throw new InvalidDataException("TV OPTIMA potrebuje mono, stereo ali potrjeno standardno razporeditev 5.1/7.1.")
        };
    }

    /// <summary>
    /// Only 256, 320 or 384 kb/s and a finite target from −40 to −12 LUFS inclusive pass. NaN and
    /// infinity fail the IsFinite test before the range test is reached.
    /// </summary>
    private static void Validate(TvOptions options)
    {
        if (options.Bitrate is not (256 or 320 or 384) ||
            !double.IsFinite(options.TargetLufs) || options.TargetLufs is < -40 or > -12)
            throw new ArgumentException("Izberi 256, 320 ali 384 kb/s in cilj od −40 do −12 LUFS.");
    }

    /// <summary>
    /// Sample selection of the source track, with the scope turned into bounds at the track's own
    /// sample rate; nothing is downmixed here.
    /// </summary>
    private static string Graph(AudioSource source, AudioAnalysisScope scope) => AudioAnalysisService.SampleGraph(source.Track.Index, scope.Bounds(source.Track.SampleRate));

    /// <summary>
    /// Adds the stereo downmix and resamples to 48 kHz, the rate that the AC-3 checks and the frame
    /// count in ExportAsync assume.
    /// </summary>
    private static string MixGraph(AudioSource source, AudioAnalysisScope scope) => Graph(source, scope) + Mapping(source.Track).Graph + ",aresample=48000";

    internal static Task<TvAnalysis> AnalyzeAsync(string ffmpeg, AudioSource source, AudioAnalysisScope scope, TvOptions options,
        IProgress<TvProgress>? progress, CancellationToken token, TvMeasurementCache? cache = null)
    {
        Validate(options);
        token.ThrowIfCancellationRequested();
        // The measurement cache is consulted only for Full-mode scopes, so Quick and Segment
        // analyses are always measured anew.
        return scope.Mode == AudioAnalysisMode.Full && cache != null
            ? cache.GetAsync(ffmpeg, source, options, progress, MeasureTrackAsync, token)
            : MeasureTrackAsync();

        // Runs the measurement passes in order: the source as it is, the stereo mix, and, only
        // with compression on, the mix through the compressor. Without compression the estimate is
        // the mix measurement itself. Each later pass uses the decoded seconds of the previous
        // pass as its progress total.
        async Task<TvAnalysis> MeasureTrackAsync()
        {
            var (_, mapping) = Mapping(source.Track);
            double? duration = Duration(source, scope);
            var original = await MeasureAsync(ffmpeg, source, Graph(source, scope), options.TargetLufs, token, progress, "Merim glasnost in vrhove izvorne sledi", duration).ConfigureAwait(false);
            string stereo = MixGraph(source, scope);
            var mix = await MeasureAsync(ffmpeg, source, stereo, options.TargetLufs, token, progress, "Pripravljam stereo mešanico in merim njeno glasnost", original.Seconds).ConfigureAwait(false);
            var estimate = mix;
            if (options.Compression) estimate = await MeasureAsync(ffmpeg, source, stereo + Compressor, options.TargetLufs, token, progress, "Merim stereo po izbrani blagi kompresiji", mix.Seconds).ConfigureAwait(false);
            return new TvAnalysis(original, mix, estimate, mapping);
        }
    }

    /// <summary>
    /// Expected length in seconds, used only for progress. Quick caps it at 24 s and uses 24 when
    /// the length is unknown, so a 10 s track gives 10. Segment is end minus start, which is null
    /// without an end. Full uses the track's length, which may be null.
    /// </summary>
    private static double? Duration(AudioSource source, AudioAnalysisScope scope) => scope.Mode switch
    {
        AudioAnalysisMode.Quick => Math.Min(source.Track.DurationSeconds ?? 24, 24),
        AudioAnalysisMode.Segment => scope.EndSeconds - scope.StartSeconds,
        _ => source.Track.DurationSeconds
    };

    /// <summary>
    /// Encodes the TV stereo AC-3 and moves it to the output path only after it passes the probe,
    /// length and peak checks. The temporary file is cleaned up in finally.
    /// </summary>
    internal static async Task<TvResult> ExportAsync(string ffmpeg, string ffprobe, AudioSource source, AudioAnalysisScope scope,
        TvOptions options, string output, IProgress<TvProgress>? progress, CancellationToken token, TvMeasurementCache? cache = null)
    {
        Validate(options);
        if (!Path.GetExtension(output).Equals(".ac3", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("TV OPTIMA izvozi datoteko s končnico .ac3.");
        // The temporary path is derived from the output and the source path. For a cached Full
        // analysis, the next line also holds the source open for reading until the export ends.
        string temporary = InspectorMedia.OutputTemp(output, [source.Path]);
        using FileStream? sourceLock = cache != null && scope.Mode == AudioAnalysisMode.Full ? File.OpenRead(source.Path) : null;
        try
        {
            var analysis = await AnalyzeAsync(ffmpeg, source, scope, options, progress, token, cache).ConfigureAwait(false);
            TvLoudness input = analysis.InputToNormalization;
            // Gain needed to reach the target, capped at +30 dB; it is 0 when normalization is off
            // or the stereo loudness is unmeasured. Example: a target of −23 LUFS and an input of
            // −30 LUFS give 7 dB.
            double targetLimit = options.Normalize && input.Integrated is { } inputAverage ? Math.Min(30, options.TargetLufs - inputAverage) : 0;
            // Caps the gain so the pre-encode peak stays at −2.25 dBTP. With a −8 dBTP input peak
            // the cap is 5.75 dB, so the 7 dB above becomes 5.75 dB. Without a measured peak, the
            // target gain is used as it is.
            double gain = input.Peak is { } inputPeak ? Math.Min(targetLimit, PreEncodeCeiling - inputPeak) : targetLimit;
            // Linear loudnorm is tried only when the peak cap did not bite and all four first-pass
            // values lie in plausible ranges; otherwise a plain volume change is used.
            bool tryLinear = options.Normalize && Math.Abs(gain - targetLimit) < .0000001 && input.Integrated is >= -70 and <= 0 &&
                input.Peak is >= -99 and <= 99 && input.Range is > 0 and <= 50 && input.Threshold is >= -99 and <= 0;
            string graph = MixGraph(source, scope) + (options.Compression ? Compressor : "");
            var messages = new List<string>();
            // More than 0.01 dB lost to the peak cap counts as peak-limited; ExplainTarget uses
            // this flag to explain a missed target.
            bool peakLimited = gain < targetLimit - .01;
            if (options.Normalize && input.Integrated == null)
                messages.Add("Integrirane glasnosti stereo vhoda ni mogoče izmeriti. Raven ni bila samodejno zvišana.");
            for (int attempt = 1; attempt <= MaxPasses; attempt++)
            {
                // For the loudnorm pass, the third input argument is replaced with "info" and
                // -nostats is added, as in MeasureAsync. The JSON checked below is parsed from
                // this run's error output.
                var arguments = InspectorMedia.Input(source); if (tryLinear) { arguments[2] = "info"; arguments.Add("-nostats"); }
                // Either a fixed gain in double precision, or loudnorm's second pass given the
                // first-pass measurements and asked for linear mode.
                string normalization = !tryLinear
                    ? "volume=" + N(gain) + "dB:precision=double"
                    : Filter(options.TargetLufs) + ":measured_I=" + N(input.Integrated!.Value) + ":measured_LRA=" + N(input.Range!.Value) +
                      ":measured_TP=" + N(input.Peak!.Value) + ":measured_thresh=" + N(input.Threshold!.Value) + ":linear=true";
                // Output is resampled to 48 kHz and encoded at the chosen constant bitrate with
                // dialnorm −31 into the temporary file, which -y overwrites on a retry.
                arguments.AddRange(["-y", "-filter_complex", graph + "," + normalization + ",aresample=48000[out]", "-map", "[out]", "-c:a", "ac3",
                    "-b:a", $"{options.Bitrate}k", "-dialnorm", "-31", "-f", "ac3", temporary]);
                var result = await RunAsync(ffmpeg, arguments, progress, $"Prilagajam glasnost in kodiram Dolby Digital AC-3 · poskus {attempt}", analysis.Mix.Seconds, token).ConfigureAwait(false);
                if (result.Code != 0) throw new InvalidDataException("Kodiranje TV zvoka ni uspelo. " + result.Output.Trim());
                string method = "Enotna linearna sprememba ravni";
                if (tryLinear)
                {
                    // loudnorm reports the type it actually used. If that type is not linear, the
                    // attempt is discarded and the loop continues with the fixed gain, spending
                    // one of the attempts.
                    using var document = ReadJson(result.Output);
                    if (document.RootElement.GetProperty("normalization_type").GetString() != "linear")
                    {
                        messages.Add("Izbrana linearna pot loudnorm ni bila na voljo. Za ponovitev je bila uporabljena enotna sprememba ravni.");
                        tryLinear = false;
                        continue;
                    }
                    method = "FFmpeg loudnorm · dva prehoda · linearno";
                }
                progress?.Report(new TvProgress("Preverjam parametre kodiranega AC-3", 0, null, false, false));
                var probe = await MediaProbe.ReadAsync(ffprobe, temporary, token).ConfigureAwait(false);
                // Single throws unless the probe reports exactly one track.
                var track = probe.Tracks.Single();
                // Every parameter must match exactly, including a bitrate of the chosen kb/s times
                // 1000. A mismatch fails the export without a retry.
                if (track.Codec != "ac3" || track.Channels != 2 || track.Layout != "stereo" || track.SampleRate != 48_000 ||
                    track.Bitrate != options.Bitrate * 1000)
                    throw new InvalidDataException("Končni AC-3 ne ustreza zahtevam stereo, 48 kHz in izbrani bitni hitrosti.");
                progress?.Report(new TvProgress("Preverjam končni AC-3 s ponovnim dekodiranjem", 0, null, false, true));
                var final = (await AudioAnalysisService.AnalyzeAsync(ffmpeg, temporary, track, progress == null ? null :
                    new DecodeProgress(progress, "Preverjam končni AC-3 s ponovnim dekodiranjem"), token).ConfigureAwait(false)).Report;
                // The decoded AC-3 may be one sample short or up to 1,792 samples (7 × 256) longer
                // than the mix. Example: a 10 s mix expects 480,000 frames, and 481,536 decoded
                // frames give a difference of 1,536, which passes.
                long expected = (long)Math.Round(analysis.Mix.Seconds * 48_000), difference = final.Frames - expected;
                if (difference is < -1 or > 7 * Ac3DelaySamples)
                    throw new InvalidDataException($"Trajanje stereo signala ({expected:N0} vzorcev) in dekodiranega AC-3 ({final.Frames:N0}) se ne ujema v mejah zakasnitve in dopolnitve okvirja.");
                // A channel without a true-peak value counts as +∞, which fails the check below
                // and ends the export at once.
                double peak = final.Channels.Max(channel => channel.TruePeakDbtp ?? double.PositiveInfinity);
                long clips = final.Channels.Sum(channel => channel.AboveFullScaleSamples);
                if (peak > Ceiling || clips != 0)
                {
                    if (attempt == MaxPasses || !double.IsFinite(peak))
                        throw new InvalidDataException($"Varnega izhoda ni mogoče potrditi. Dekodirani vrh {peak:F2} dBTP.");
                    // The gain is reduced by the overshoot plus 0.2 dB, and by at least 0.2 dB. A
                    // −1.5 dBTP peak lowers it by 0.7 dB, while clipping with a peak of exactly −2
                    // dBTP lowers it by 0.2 dB. Every retry after this uses the fixed gain.
                    gain -= Math.Max(.2, peak - Ceiling + .2);
                    peakLimited = true;
                    tryLinear = false;
                    messages.Add("Po meritvi kodiranega izhoda je bila raven znižana in zvok ponovno kodiran.");
                    continue;
                }
                // At this point the peak can be non-finite only when it is −∞, for example from
                // silence. In that case peak, loudness and range are all reported as null.
                double? truePeak = double.IsFinite(peak) ? peak : null, integrated = truePeak == null ? null : final.Loudness.IntegratedLufs,
                    range = truePeak == null ? null : final.Loudness.RangeLu;
                // Warnings and errors from the decode analysis are added once each; information
                // notices are left out.
                if (final.Notices?.Any(n => n.Level != AudioNoticeLevel.Information) == true)
                    messages.AddRange(final.Notices.Where(n => n.Level != AudioNoticeLevel.Information).Select(n => n.Message).Distinct());
                var targetExplanation = ExplainTarget(options, integrated, gain, peakLimited);
                string summary = FormatResult(source, output, options, analysis, integrated, truePeak, range, clips, gain, attempt,
                    method, messages, final.DurationSeconds, targetExplanation.Explanation);
                // This is the last cancellation point. After the move, the checked file is in
                // place and the result is returned.
                token.ThrowIfCancellationRequested();
                progress?.Report(new TvProgress(scope.Mode == AudioAnalysisMode.Segment ? "Shranjujem preverjeni testni AC-3" : "Shranjujem preverjeni AC-3", 0, null, false, false));
                File.Move(temporary, output);
                return new TvResult(output, analysis, integrated, truePeak, range, clips, gain, attempt, method, summary, final.DurationSeconds, targetExplanation);
            }
            // Reached only when the final attempt was spent on a rejected linear loudnorm pass.
            throw new InvalidDataException("Varnega linearnega AC-3 izhoda ni mogoče potrditi.");
        }
        finally { InspectorMedia.Cleanup(temporary); }
    }

    /// <summary>
    /// Exports a test AC-3 for the scope and writes two WAV files for listening: A from the stereo
    /// mix and B from the decoded AC-3. Loudness-matched copies are also written when both
    /// loudnesses were measured.
    /// </summary>
    internal static async Task<TvPreview> PreviewAsync(string ffmpeg, string ffprobe, AudioSource source, AudioAnalysisScope scope,
        TvOptions options, string before, string after, IProgress<TvProgress>? progress, CancellationToken token)
    {
        // Segments longer than 45 s are rejected; the extra 0.001 s tolerates rounding of the
        // bounds.
        if (scope.Mode == AudioAnalysisMode.Segment && scope.EndSeconds is { } previewEnd && previewEnd - scope.StartSeconds > 45.001)
            throw new ArgumentException("Predogled je omejen na 45 sekund.");
        string firstAc3 = before + ".ac3", firstMatched = before + ".matched.wav", secondMatched = after + ".matched.wav";
        // 256 / 48000 ≈ 0.00533 s of decoder delay at the start of the decoded AC-3.
        const double decoderDelay = Ac3DelaySamples / 48000.0;
        try
        {
            // Runs a full export without the cache, so the preview goes through the same checks
            // and retries.
            var first = await ExportAsync(ffmpeg, ffprobe, source, scope, options, firstAc3, progress, token).ConfigureAwait(false);
            var reference = (await MediaProbe.ReadAsync(ffprobe, firstAc3, token).ConfigureAwait(false)).Tracks.Single();
            var alternative = new AudioSource(firstAc3, reference);
            // The compared length is the shorter of the mix and the decoded audio after the delay.
            // Example: a 20 s mix and 20.04 s of decoded audio give min(20, 20.0347) = 20 s.
            double common = Math.Min(first.Analysis.Mix.Seconds, first.DecodedSeconds - decoderDelay);
            if (common <= 0) throw new InvalidDataException("Za primerjavo ni dovolj dekodiranega zvoka.");
            // B skips the decoder delay, and A is cut to the same length from its own start, so
            // both files cover the same audio.
            var analysisScope = new AudioAnalysisScope(AudioAnalysisMode.Segment, decoderDelay, decoderDelay + common);
            var alignedScope = scope with { EndSeconds = scope.StartSeconds + common };
            var mixLoudness = await MeasureAsync(ffmpeg, source, MixGraph(source, alignedScope), options.TargetLufs, token,
                progress, "Merim glasnost časovno poravnane mešanice A", common).ConfigureAwait(false);
            var ac3Loudness = await MeasureAsync(ffmpeg, alternative, Graph(alternative, analysisScope), options.TargetLufs,
                token, progress, "Merim glasnost časovno poravnanega AC-3 B", common).ConfigureAwait(false);
            // Both copies are matched to the quieter of the two loudnesses, so one adjustment is
            // zero and the other is zero or negative. Example: A at −23 LUFS and B at −24.1 LUFS
            // give −24.1, so A is adjusted by −1.1 dB and B by 0 dB.
            double? measuredLevel = mixLoudness.Integrated is { } mixLufs && ac3Loudness.Integrated is { } ac3Lufs ? Math.Min(mixLufs, ac3Lufs) : null;
            double firstAdjustment = measuredLevel is { } reference1 && mixLoudness.Integrated is { } firstLufs ? reference1 - firstLufs : 0;
            double secondAdjustment = measuredLevel is { } reference2 && ac3Loudness.Integrated is { } secondLufs ? reference2 - secondLufs : 0;
            const double playbackHeadroom = 1;
            // Extra attenuation so neither matched copy peaks above −1 dBTP after its adjustment.
            // With A's peak at 0.3 dBTP and a −1.1 dB adjustment it is 0.2 dB; it is 0 when both
            // copies already fit.
            double raise = Math.Max(0, Math.Max((mixLoudness.Peak ?? -100) + firstAdjustment + playbackHeadroom,
                (ac3Loudness.Peak ?? -100) + secondAdjustment + playbackHeadroom));
            // The plain A and B files are lowered by the same amount, the louder peak plus 1 dB or
            // nothing, so the level difference between them is kept.
            double playbackAttenuation = Math.Max(0, Math.Max(mixLoudness.Peak ?? -100, ac3Loudness.Peak ?? -100) + playbackHeadroom);
            await RenderAsync(source, MixGraph(source, alignedScope), firstAdjustment - raise, before, firstMatched, "Pripravljam predogled A").ConfigureAwait(false);
            await RenderAsync(alternative, Graph(alternative, analysisScope), secondAdjustment - raise, after, secondMatched, "Pripravljam predogled B").ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The temporary AC-3 is deleted in finally, so its path is removed from the returned
            // result and from the summary.
            var reportedFirst = first with { Output = "", Summary = first.Summary.Replace("Izhod " + firstAc3, "Izhod · začasni AC-3 predogled", StringComparison.Ordinal) };
            // The matched level and both matched paths are null when either loudness was
            // unmeasured; no matched files are written in that case.
            return new TvPreview(before, after, reportedFirst, measuredLevel == null ? null : measuredLevel - raise,
                measuredLevel == null ? null : firstMatched, measuredLevel == null ? null : secondMatched, scope.StartSeconds, scope.StartSeconds + common, playbackAttenuation);

            // Writes the playback WAV, and when a matched level exists, splits the graph to write
            // the matched WAV in the same FFmpeg run. Both files are 16-bit PCM.
            async Task RenderAsync(AudioSource input, string graph, double gain, string file, string matched, string stage)
            {
                var arguments = InspectorMedia.Input(input);
                string outputs = ",volume=" + N(-playbackAttenuation) + "dB[out]";
                if (measuredLevel != null)
                    outputs = $",asplit[a][b];[a]volume={N(-playbackAttenuation)}dB[out];[b]volume={N(gain)}dB[matched]";
                arguments.AddRange(["-filter_complex", graph + outputs, "-map", "[out]", "-c:a", "pcm_s16le", "-f", "wav", file]);
                if (measuredLevel != null)
                    arguments.AddRange(["-map", "[matched]", "-c:a", "pcm_s16le", "-f", "wav", matched]);
                var result = await RunAsync(ffmpeg, arguments, progress, stage, common, token).ConfigureAwait(false);
                if (result.Code != 0) throw new InvalidDataException("Priprava predogleda ni uspela. " + result.Output.Trim());
            }
        }
        catch { InspectorMedia.Cleanup(before); InspectorMedia.Cleanup(after); InspectorMedia.Cleanup(firstMatched); InspectorMedia.Cleanup(secondMatched); throw; }
        finally { InspectorMedia.Cleanup(firstAc3); }
    }

    /// <summary>
    /// Runs loudnorm's first pass over the graph and returns input loudness, true peak, range,
    /// threshold and the decoded length.
    /// </summary>
    private static async Task<TvLoudness> MeasureAsync(string ffmpeg, AudioSource source, string graph, double target, CancellationToken token,
        IProgress<TvProgress>? progress, string stage, double? total)
    {
        var arguments = InspectorMedia.Input(source); arguments[2] = "info";
        // asetpts renumbers timestamps from the sample count. The exact branch is encoded to float
        // PCM into the null muxer, so the progress out_time follows the decoded audio length. The
        // other branch feeds loudnorm and is discarded.
        arguments.AddRange(["-nostats", "-filter_complex", graph + ",asetpts=N/SR/TB,asplit[exact][measure];[measure]" + Filter(target) + ",anullsink",
            "-map", "[exact]", "-c:a", "pcm_f32le", "-f", "null", "-"]);
        var result = await RunAsync(ffmpeg, arguments, progress, stage, total, token, true).ConfigureAwait(false);
        if (result.Code != 0) throw new InvalidDataException("Meritev zvoka ni uspela. " + result.Output.Trim());
        // The JSON is parsed before the length check, so a run without a summary fails with the
        // missing-measurements error.
        using var document = ReadJson(result.Output); var root = document.RootElement;
        if (result.DecodedSeconds <= 0) throw new InvalidDataException("Izbrani odsek nima dekodiranega zvoka.");
        return new TvLoudness(FiniteDouble("input_i"), FiniteDouble("input_tp"), FiniteDouble("input_lra"), FiniteDouble("input_thresh"), result.DecodedSeconds);

        // Any finite number is accepted; an unparsable or non-finite field becomes null.
        double? FiniteDouble(string field) => double.TryParse(root.GetProperty(field).GetString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null;
    }

    /// <summary>
    /// Returns the exit code, the full error output and the last out_time in seconds. The caller's
    /// argument list is modified in place.
    /// </summary>
    private static async Task<(int Code, string Output, double DecodedSeconds)> RunAsync(string ffmpeg, List<string> args, IProgress<TvProgress>? progress,
        string stage, double? total, CancellationToken token, bool measuring = false)
    {
        token.ThrowIfCancellationRequested(); progress?.Report(new TvProgress(stage, 0, null, false, measuring));
        // -progress pipe:1 writes key=value lines to standard output every 0.5 s; the loop below
        // parses them.
        args.InsertRange(0, ["-stats_period", "0.5", "-progress", "pipe:1"]);
        using var process = ProcessRunner.NewProcess(ffmpeg, args);
        if (!process.Start()) throw new IOException("FFmpeg se ni zagnal.");
        using var stop = token.Register(() => AudioAnalysisService.Stop(process));
        // Standard error is read concurrently, so neither pipe can fill and block the process
        // while standard output is read line by line.
        var error = process.StandardError.ReadToEndAsync(); long last = 0; long update = Stopwatch.GetTimestamp();
        try
        {
            // 12 is the length of "out_time_us=". Only increasing times are kept, and progress is
            // reported at most every 350 ms.
            while (await process.StandardOutput.ReadLineAsync(token).ConfigureAwait(false) is { } line)
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long time) && time > last)
                {
                    last = time;
                    if (Stopwatch.GetElapsedTime(update).TotalMilliseconds >= 350)
                    {
                        progress?.Report(new TvProgress(stage, last / 1_000_000.0, total, false, measuring));
                        update = Stopwatch.GetTimestamp();
                    }
                }
            await process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch { AudioAnalysisService.Stop(process); throw; }
        finally { if (token.IsCancellationRequested) AudioAnalysisService.Stop(process); await process.WaitForExitAsync().ConfigureAwait(false); await error.ConfigureAwait(false); }
        // After finally, the process has exited and its error output has been read. A cancelled
        // run throws here instead of returning its exit code.
        token.ThrowIfCancellationRequested();
        return (process.ExitCode, await error.ConfigureAwait(false), last / 1_000_000.0);
    }

    /// <summary>
    /// Uses the last match, since the summary appears at the end of the run's output.
    /// </summary>
    private static JsonDocument ReadJson(string output) =>
        JsonDocument.Parse(LoudnessJson.Matches(output).LastOrDefault()?.Value ?? throw new InvalidDataException("FFmpeg ni vrnil veljavnih meritev glasnosti."));

    /// <summary>
    /// The same string begins the linear second-pass filter in ExportAsync, so both passes share
    /// the target and the −2.25 dBTP limit.
    /// </summary>
    private static string Filter(double target) => $"loudnorm=I={N(target)}:TP={N(PreEncodeCeiling)}:LRA=50:print_format=json";
    private static string N(double value) => InspectorMedia.Number(value);

    /// <summary>
    /// Three lines: the mapping note, then the source track and the stereo mix before processing.
    /// </summary>
    internal static string FormatAnalysis(TvAnalysis analysis) => $"{analysis.Mapping}\n" +
        $"Izvorna sled · izvirna razporeditev · {Value(analysis.Source.Integrated, "LUFS")} · {Value(analysis.Source.Peak, "dBTP")} · LRA {Value(analysis.Source.Range, "LU")}\n" +
        $"Stereo pred normalizacijo in kodiranjem · {Value(analysis.Mix.Integrated, "LUFS")} · {Value(analysis.Mix.Peak, "dBTP")} · LRA {Value(analysis.Mix.Range, "LU")}";

    /// <summary>
    /// Passes the total on only when the decode analysis can estimate it, and always marks the
    /// progress as measuring.
    /// </summary>
    private sealed class DecodeProgress(IProgress<TvProgress> progress, string stage)
        : IProgress<AudioAnalysisProgress>
    {
        public void Report(AudioAnalysisProgress value) => progress.Report(new TvProgress(stage, value.Seconds,
            value.CanEstimate ? value.TotalSeconds : null, false, true));
    }

    /// <summary>
    /// The explanation line for two loudnorm passes is added only when the method name contains
    /// "loudnorm"; notices follow only when there are any.
    /// </summary>
    private static string FormatResult(AudioSource source, string output, TvOptions options, TvAnalysis analysis, double? actual, double? peak,
        double? range, long clips, double gain, int passes, string method, List<string> notes, double seconds, string targetExplanation) =>
        "TV OPTIMA 2.0 · Kodiranje je uspelo in izhod je preverjen.\n" + targetExplanation + "\n\n" +
        $"Vir {source.Path} · sled #{source.Track.Order}\nIzhod {output}\n" +
        $"Dolby Digital AC-3 · stereo FL/FR · 48 kHz · {options.Bitrate} kb/s CBR · dialnorm −31 dB\n\n" +
        FormatAnalysis(analysis) + "\n\nCiljna glasnost " + (options.Normalize ? Value(options.TargetLufs, "LUFS") : "brez ciljne normalizacije") + " · meja −2,0 dBTP\n" +
        $"Končni ponovno dekodirani AC-3 · {Value(actual, "LUFS")} · {Value(peak, "dBTP")} · LRA {Value(range, "LU")} · {clips} vzorcev nad 0 dBFS\n" +
        "Preverjeno trajanje " + AudioAnalysisTime.Format(seconds, true) + "\n" + $"Postopek {method} · enotna sprememba {Value(gain, "dB")} · poskusov kodiranja AC-3 {passes} · " +
        (options.Compression ? "izbrana blaga kompresija" : "kompresija izklopljena") + " · EQ izklopljen\n" +
        (method.Contains("loudnorm", StringComparison.Ordinal) ? "Dva prehoda loudnorm pomenita meritev stereo signala in uporabo meritve med obdelavo.\n" : "") + "\nPrizori ohranijo razlike v glasnosti.\n" +
        (notes.Count > 0 ? "\nObvestila\n" + string.Join("\n", notes) : "");

    /// <summary>
    /// Classifies the result as disabled, as unavailable without a final loudness, as reached
    /// within ±0.5 LU, or otherwise as missed.
    /// </summary>
    private static TvTargetAssessment ExplainTarget(TvOptions options, double? actual, double gain, bool peakLimited)
    {
        if (!options.Normalize)
            return new TvTargetAssessment(TvTargetOutcome.Disabled, "Ciljna normalizacija je izklopljena.");
        if (actual is not { } loudness)
            return new TvTargetAssessment(TvTargetOutcome.Unavailable, "Cilja glasnosti ni mogoče oceniti. Končne integrirane glasnosti ni bilo mogoče izmeriti.");
        string target = Value(options.TargetLufs, "LUFS");
        if (Math.Abs(loudness - options.TargetLufs) <= .5)
            return new TvTargetAssessment(TvTargetOutcome.Reached, "Cilj " + target + " je dosežen znotraj ±0,5 LU.");

        // The peak explanation is used only when the gain was peak-limited and the result is below
        // the target. A gain under −0.01 dB is described as lowering the level, anything else as a
        // limited raise. Example: a −23 LUFS target with a −24.3 LUFS peak-limited result.
        string reason = peakLimited && loudness < options.TargetLufs
            ? $"Cilj {target} ni bil dosežen, ker bi višja raven presegla dovoljeno mejo zvočnih vrhov {Value(Ceiling, "dBTP")}. " +
              (gain < -.01 ? "Program je zato znižal raven. " : "Program je zato omejil dvig ravni. ") +
              (options.Compression ? "Uporabljena je bila izbrana blaga kompresija." : "Program je ohranil naravno dinamiko brez dodatne kompresije.")
            : "Cilj " + target + " ni bil dosežen znotraj ±0,5 LU po dekodiranju AC-3.";
        return new TvTargetAssessment(TvTargetOutcome.Missed, "Končna glasnost znaša " + Value(loudness, "LUFS") + ". " + reason);
    }

    /// <summary>
    /// Two decimals followed by the unit; null is shown as an em dash.
    /// </summary>
    internal static string Value(double? value, string unit) => value is { } number ? $"{number:0.00} {unit}" : "—";
}
