/*
 * Builds a loudness and peak correction of one audio track as a verified WAV, lets the user
 * audition it, and exports it. PrepareAsync measures the source and optionally renders DC removal
 * and compression to a work file. It then loops through render, probe and measure attempts,
 * trimming gain until the true peak is under the ceiling, and returns a PreparedCorrection that
 * owns the output file. AuditionAsync and ExportAsync both take that result, so PrepareAsync must
 * run first. All three compare a source key before and after their work so that a source file
 * changed in between is rejected.
 */
using System.IO;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

/// <summary>Bounded non-destructive correction. Numerical round trips are confirmed before writing the requested sample encoding.</summary>
internal static class AudioCorrection
{
    /// <summary>
    /// Safety distance in dB below the ceiling: the gain budget and the limiter threshold aim 0.05
    /// dB lower than the ceiling that the final check enforces.
    /// </summary>
    private const double Margin = 0.05;
    /// <summary>
    /// Bounds the render-and-verify loop; loudness refinement steps and peak trims both use up
    /// attempts.
    /// </summary>
    private const int MaxAttempts = 4;

    /// <summary>
    /// On success the output WAV is kept for the caller through the returned PreparedCorrection; on
    /// any failure the finally block deletes it.
    /// </summary>
    internal static async Task<PreparedCorrection> PrepareAsync(string ffmpeg, string ffprobe, AudioSource source,
        CorrectionOptions options, IProgress<string>? progress, CancellationToken token)
    {
        // Accepted ranges are gain -60..24 dB, target -40..-10 LUFS when set, and ceiling
        // -12..-0.1. Because && binds tighter than ||, the target checks apply only when
        // TargetLufs has a value.
        if (!double.IsFinite(options.Gain) || options.Gain is < -60 or > 24 || options.TargetLufs is { } target
            && (!double.IsFinite(target) || target is < -40 or > -10)
            || !double.IsFinite(options.Ceiling) || options.Ceiling is < -12 or > -0.1)
            throw new ArgumentException("Nastavitve korekcije so zunaj podprtega območja.");
        // The key is taken before any rendering so that a change to the source during preparation
        // is caught at the end.
        var key = await SourceKeyAsync(ffmpeg, source, token).ConfigureAwait(false);
        string work = Temporary(), output = Temporary(); bool completed = false;
        try
        {
            progress?.Report("Merim celotno izvorno sled …");
            var before = await MeasureAsync(ffmpeg, source, token).ConfigureAwait(false);
            if (before.Layout.Length == 0) throw new InvalidDataException("Za varen izvoz mora biti razporeditev kanalov potrjena.");
            var input = source; var analysis = before; var filters = "";
            if (options.RemoveDc)
            {
                // Builds one aeval expression per channel that subtracts that channel's measured
                // DC offset, joined by '|' in channel order, with the offsets formatted by N.
                var expressions = string.Join('|', before.Channels.Select((ch, i) => $"val({i})-({N(ch.DcOffset)})"));
                // Filters start with a comma because RenderAsync appends them directly after the
                // sample graph.
                filters += $",aeval=exprs='{expressions}':c=same";
            }
            if (options.Compression) filters += ",acompressor=threshold=0.18:ratio=1.35:attack=18:release=220:makeup=1:detection=rms:link=maximum";
            // Later gain and peak decisions use the measurement of the processed work file, while
            // structure is still checked against the untouched source measurement.
            if (filters.Length > 0)
            {
                progress?.Report("Pripravljam in merim izbrane korekcije …");
                await RenderAsync(ffmpeg, input, filters, work, token).ConfigureAwait(false);
                var track = await ProbeAsync(ffprobe, work, token).ConfigureAwait(false);
                input = new(work, track); analysis = await MeasureAsync(ffmpeg, input, token).ConfigureAwait(false);
                VerifyStructure(before, analysis);
            }
            double desired = options.Gain;
            if (options.TargetLufs is double lufs)
            {
                // Integrated loudness must be finite and above -70 LUFS, otherwise no
                // normalization gain can be derived.
                if (analysis.Loudness.IntegratedLufs is not { } measured || !double.IsFinite(measured) || measured <= -70)
                    throw new InvalidDataException("Za normalizacijo potrebujemo merljivo integrirano glasnost.");
                // Example: Gain 2, target -16 LUFS, measured -23 gives desired = 2 + 7 = 9 dB.
                desired += lufs - measured;
                if (desired is < -90 or > 60) throw new InvalidDataException("Izbrana normalizacija zahteva preveliko spremembo ojačenja.");
            }
            // A channel without a true-peak value counts as +infinity, which makes the linear gain
            // budget -infinity.
            double peak = Peak(analysis);
            // alimiter gets a four-times-oversampled, looked-ahead limit. The linear peak
            // matching is then the final non-decreasing stage followed by exact
            // measured trim, so the bounded trial remains a valid upper bound.
            double maxLinearGain = options.Ceiling - Margin - peak;
            double gain = options.Limiter ? desired : Math.Min(desired, maxLinearGain);
            // Flags peak limiting when the gain was capped by more than 0.001 dB, or when the
            // limiter is expected to engage.
            double postGain = 0; bool peakLimited = gain < desired - .001
                || options.Limiter && peak + gain > options.Ceiling - Margin;
            int inputRate = before.SampleRate;
            // Four times the input rate, capped at 768000; the long multiply avoids int overflow.
            // For example, 48000 becomes 192000 and 384000 is capped to 768000.
            int internalRate = (int)Math.Min(768000, 4L * inputRate);
            // The limit is linear: a ceiling of -1 gives 10^(-1.05/20) ≈ 0.886. Resampling back to
            // the input rate keeps the sample-rate check in VerifyStructure passing.
            string limiter = options.Limiter
                ? $",aresample={internalRate},alimiter=limit={N(Math.Pow(10, (options.Ceiling - Margin) / 20))}:level=false:latency=true,aresample={inputRate}"
                : "";
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                progress?.Report($"Pripravljam in preverjam izhod WAV · {attempt}/{MaxAttempts} …");
                // The chain is main gain, then the optional limiter, then postGain, which starts
                // at 0 and only ever decreases.
                await RenderAsync(ffmpeg, input, $",volume={N(gain)}dB{limiter},volume={N(postGain)}dB", output, token).ConfigureAwait(false);
                var outputTrack = await ProbeAsync(ffprobe, output, token).ConfigureAwait(false);
                var after = await MeasureAsync(ffmpeg, new AudioSource(output, outputTrack), token).ConfigureAwait(false);
                VerifyStructure(before, after);
                double newPeak = Peak(after);
                // A candidate is accepted only if its true peak is at or under the ceiling and no
                // channel has samples above full scale.
                if (newPeak <= options.Ceiling && after.Channels.All(ch => ch.AboveFullScaleSamples == 0))
                {
                    // Refinement happens only without the limiter, with a loudness target, and
                    // before the last attempt, so the final attempt is never spent on it.
                    if (attempt < MaxAttempts && !options.Limiter && options.TargetLufs is { } requested
                        && after.Loudness.IntegratedLufs is { } measured && measured > -70)
                    {
                        // Measured LUFS is not perfectly linear for every sample
                        // distribution. Take at most one verified step toward the
                        // requested loudness while preserving the true-peak ceiling.
                        double error = requested + options.Gain - measured;
                        double next = gain + error;
                        // The inner Math.Max keeps the upper bound at least -90, because
                        // Math.Clamp throws when its minimum exceeds its maximum.
                        double safe = Math.Clamp(next, -90, Math.Max(-90, Math.Min(60, maxLinearGain - postGain)));
                        // Steps below 0.2 LU of error or 0.1 dB of change are not worth another
                        // render, so the candidate is accepted as it is.
                        if (Math.Abs(error) > .2 && Math.Abs(safe - gain) > .1)
                        {
                            peakLimited |= next > maxLinearGain - postGain;
                            gain = safe; continue;
                        }
                    }
                    // A changed source throws here, and the finally block then removes the
                    // rendered output.
                    if (key != await SourceKeyAsync(ffmpeg, source, token).ConfigureAwait(false)) throw new IOException("Izvorna datoteka se je med pripravo spremenila.");
                    completed = true;
                    // The reported gain is the total of the main gain and the trim.
                    return new(source, key, output, outputTrack, before, after, options, gain + postGain, peakLimited);
                }
                // A non-finite peak cannot drive a trim, so retrying stops and the method throws.
                if (!double.IsFinite(newPeak)) break;
                // The trim is the overshoot plus the margin, at least 0.1 dB. Example: peak -0.8
                // against ceiling -1 trims 0.25 dB. The minimum still applies when only
                // over-full-scale samples failed the check.
                postGain -= Math.Max(.1, newPeak - options.Ceiling + Margin); peakLimited = true;
            }
            throw new InvalidDataException("Varne meje pravega vrha ni bilo mogoče potrditi.");
        }
        finally { InspectorMedia.Cleanup(work); if (!completed) InspectorMedia.Cleanup(output); }
    }

    /// <summary>Renders a temporary original/corrected pair of up to 20 s using the exact confirmed chain.</summary>
    internal static async Task<CorrectionAudition> AuditionAsync(string ffmpeg, string ffprobe, PreparedCorrection prepared,
        double start, double end, CancellationToken token)
    {
        // Requires 0 ≤ start < end ≤ the source duration, with a length of at most 20 s plus a
        // small tolerance.
        if (end <= start || start < 0 || end > prepared.Before.DurationSeconds || end - start > 20.001)
            throw new ArgumentException("Predogled mora zajeti od 0 do 20 s znotraj sledi.");
        if (prepared.SourceKey != await SourceKeyAsync(ffmpeg, prepared.Source, token).ConfigureAwait(false))
            throw new IOException("Izvorna datoteka se je spremenila. Znova pripravi korekcijo.");
        // The two raw previews are always deleted; the four leveled files survive only on success
        // and belong to the returned audition.
        string original = Temporary(), corrected = Temporary(), originalLevel = Temporary(), correctedLevel = Temporary(),
            originalMatched = Temporary(), correctedMatched = Temporary(); bool completed = false, matched = false;
        try
        {
            // Converts the seconds to sample frames at the source rate; the preview lengths below
            // assume End is set.
            var range = new AudioAnalysisScope(AudioAnalysisMode.Segment, start, end).Bounds(prepared.Before.SampleRate);

            Task Preview(AudioSource source, string file)
            {
                var arguments = InspectorMedia.Input(source);
                // The duration comes from the frame count divided by the sample rate, so both
                // previews cut the same number of samples.
                arguments.AddRange(["-filter_complex", $"{InspectorMedia.PreviewGraph(source, range)}[out]", "-map", "[out]",
                    "-t", N((double)(range.End!.Value - range.Start) / prepared.Before.SampleRate),
                    "-c:a", "pcm_f32le", "-f", "wav", file]);
                return InspectorMedia.RunAsync(ffmpeg, arguments, token);
            }

            Task Level(AudioSource source, string file, double gain)
                => RenderAsync(ffmpeg, source, $",volume={N(gain)}dB", file, token, "pcm_s16le");

            // WAV auditioning avoids delayed-AAC pre-roll.
            await Preview(prepared.Source, original).ConfigureAwait(false);
            // The corrected preview is cut from the prepared output, whose rate VerifyStructure
            // already tied to the source.
            await Preview(new AudioSource(prepared.Path, prepared.Track), corrected).ConfigureAwait(false);
            var originalSource = new AudioSource(original, await ProbeAsync(ffprobe, original, token).ConfigureAwait(false));
            var correctedSource = new AudioSource(corrected, await ProbeAsync(ffprobe, corrected, token).ConfigureAwait(false));
            var analyzedOriginal = await MeasureAsync(ffmpeg, originalSource, token).ConfigureAwait(false);
            var analyzedCorrected = await MeasureAsync(ffmpeg, correctedSource, token).ConfigureAwait(false);
            VerifyStructure(analyzedOriginal, analyzedCorrected);
            // Checks that the preview holds exactly the requested number of frames.
            if (analyzedOriginal.Frames != range.End - range.Start)
                throw new InvalidDataException("Predogled ni vzorčno poravnan z izbranim odsekom.");
            // Both clips get the same attenuation, which keeps their relative level for 16-bit
            // output. Example: peaks -3 and 0.5 give 1.5 dB; peaks all below -1 give 0.
            double headroom = Math.Max(0, Math.Max(Peak(analyzedOriginal), Peak(analyzedCorrected)) + 1);
            await Level(originalSource, originalLevel, -headroom).ConfigureAwait(false);
            await Level(correctedSource, correctedLevel, -headroom).ConfigureAwait(false);
            // Auditioning intentionally removes differing intrinsic loudness: both
            // clips are matched from the two already confirmed integrated values.
            if (analyzedOriginal.Loudness.IntegratedLufs is { } originalLufs && originalLufs > -70 &&
                analyzedCorrected.Loudness.IntegratedLufs is { } correctedLufs && correctedLufs > -70)
            {
                // The quieter clip keeps 0 dB and the louder one is lowered. Example: original
                // -20, corrected -14 gives -6 dB on the corrected clip.
                double target = Math.Min(originalLufs, correctedLufs), originalGain = target - originalLufs;
                double correctedGain = target - correctedLufs;
                // Headroom is recomputed with the matching gains applied, since these change the
                // peaks.
                double matchedHeadroom = Math.Max(0, Math.Max(Peak(analyzedOriginal) + originalGain, Peak(analyzedCorrected) + correctedGain) + 1);
                await Level(originalSource, originalMatched, originalGain - matchedHeadroom).ConfigureAwait(false);
                await Level(correctedSource, correctedMatched, correctedGain - matchedHeadroom).ConfigureAwait(false);
                matched = true;
            }
            if (prepared.SourceKey != await SourceKeyAsync(ffmpeg, prepared.Source, token).ConfigureAwait(false))
                throw new IOException("Izvorna datoteka se je med pripravo predogleda spremenila.");
            completed = true;
            // The matched paths are null when either clip's loudness could not be measured above
            // -70 LUFS.
            return new(originalLevel, correctedLevel, matched ? originalMatched : null, matched ? correctedMatched : null, start, end, headroom);
        }
        finally
        {
            InspectorMedia.Cleanup(original); InspectorMedia.Cleanup(corrected);
            if (!completed)
                foreach (var file in new[] { originalLevel, correctedLevel, originalMatched, correctedMatched })
                    InspectorMedia.Cleanup(file);
        }
    }

    internal static async Task<AudioAnalysisReport> ExportAsync(string ffmpeg, string ffprobe, PreparedCorrection prepared,
        string output, IProgress<string>? progress, CancellationToken token)
    {
        // Only WAV targets are allowed, because the export is a byte copy of the verified WAV.
        if (!Path.GetExtension(output).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Za preverjeni izvoz izberi datoteko WAV.");
        string temporary = InspectorMedia.OutputTemp(output, [prepared.Source.Path]);
        try
        {
            // Do not resample or dither the confirmed bit depth, float/integer storage,
            // channel count, or channel layout. Metadata writers must not rescale it.
            progress?.Report("Kopiram isti preverjeni zvok in ponovno merim izvoz …");
            // A byte copy keeps the verified samples unchanged; CreateNew fails if the temporary
            // file already exists.
            await using (var source = new FileStream(prepared.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                await source.CopyToAsync(target, token).ConfigureAwait(false);
            var track = await ProbeAsync(ffprobe, temporary, token).ConfigureAwait(false);
            var report = await MeasureAsync(ffmpeg, new AudioSource(temporary, track), token).ConfigureAwait(false);
            VerifyStructure(prepared.After, report);
            // The export must equal the prepared measurement channel by channel and in loudness,
            // and stay under the ceiling.
            if (!report.Channels.SequenceEqual(prepared.After.Channels) || report.Loudness != prepared.After.Loudness ||
                Peak(report) > prepared.Options.Ceiling) throw new InvalidDataException("Ponovne meritve izvoza se ne ujemajo s preverjenim kandidatom.");
            if (prepared.SourceKey != await SourceKeyAsync(ffmpeg, prepared.Source, token).ConfigureAwait(false)) throw new IOException("Izvorna datoteka se je spremenila. Znova pripravi korekcijo.");
            // This is the last cancellation point; after the move the export is in place.
            token.ThrowIfCancellationRequested();
            // File.Move without the overwrite flag throws if the output already exists.
            File.Move(temporary, output);
            return report with { File = Path.GetFullPath(output) };
        }
        finally { InspectorMedia.Cleanup(temporary); }
    }

    private static Task<string> SourceKeyAsync(string ffmpeg, AudioSource source, CancellationToken token)
        => AudioAnalysisCache.KeyAsync(source.Path, ffmpeg, source.Track, default, token);

    /// <summary>
    /// Single throws unless the probe finds exactly one track.
    /// </summary>
    private static async Task<AudioTrack> ProbeAsync(string ffprobe, string path, CancellationToken token)
        => (await MediaProbe.ReadAsync(ffprobe, path, token).ConfigureAwait(false)).Tracks.Single();

    private static async Task<AudioAnalysisReport> MeasureAsync(string ffmpeg, AudioSource source, CancellationToken token)
        => (await AudioAnalysisService.AnalyzeAsync(ffmpeg, source.Path, source.Track, null, token).ConfigureAwait(false)).Report;

    /// <summary>
    /// Output defaults to 32-bit float; -rf64 auto lets large WAVs exceed the classic size limit,
    /// and -y overwrites the temporary target.
    /// </summary>
    private static Task RenderAsync(string ffmpeg, AudioSource source, string filters, string output, CancellationToken token, string codec="pcm_f32le")
    {
        var arguments = InspectorMedia.Input(source);
        arguments.AddRange(["-y", "-filter_complex",
            $"{AudioAnalysisService.SampleGraph(source.Track.Index)}{filters}[out]", "-map", "[out]",
            "-c:a", codec, "-rf64", "auto", "-f", "wav", output]);
        return InspectorMedia.RunAsync(ffmpeg, arguments, token);
    }
    /// <summary>
    /// Compares sample rate, frame count, and channel identities in order; gain changes must leave
    /// all three unchanged.
    /// </summary>
    private static void VerifyStructure(AudioAnalysisReport before, AudioAnalysisReport after)
    {
        if (before.SampleRate != after.SampleRate || before.Frames != after.Frames
            || !before.Channels.Select(ch => ch.Channel).SequenceEqual(after.Channels.Select(ch => ch.Channel)))
            throw new InvalidDataException("Izhod ima drugačno trajanje, vzorčno frekvenco ali razporeditev kanalov.");
    }
    /// <summary>
    /// LINQ Max throws on a report with no channels.
    /// </summary>
    internal static double Peak(AudioAnalysisReport report) => report.Channels.Max(ch => ch.TruePeakDbtp ?? double.PositiveInfinity);
    /// <summary>
    /// A GUID-based name keeps concurrent preparations from colliding in the temp folder.
    /// </summary>
    private static string Temporary() => Path.Combine(Path.GetTempPath(), $"fps-correction-{Guid.NewGuid():N}.wav");
    private static string N(double value) => InspectorMedia.Number(value);
}
