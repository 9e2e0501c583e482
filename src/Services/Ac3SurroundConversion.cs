/*
 * Converts a 7.1 track to 5.1(side) AC-3 with FFmpeg, folding each back channel into its side
 * channel, and repeats the encode until the true peak stays under the ceiling. EncodeAsync runs up
 * to three passes. In each pass, one FFmpeg run encodes the file while metering the signal before
 * encoding, and a second run decodes the temporary file and meters that. MeasurePassAsync starts
 * each process, reports progress from its stdout and hands its stderr log to ParsePeak. The louder
 * of the two readings decides whether the pass is accepted or a larger uniform attenuation is
 * applied to the next one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using FpsAudioDemux.Models;
using TaskStatus = FpsAudioDemux.Models.TaskStatus;

namespace FpsAudioDemux.Services;

internal static partial class Ac3SurroundConversion
{
    internal const string OutputLayout = "5.1(side)";

    /// <summary>
    /// Each side output adds the matching back channel at 0.707107 (about −3 dB). The summed
    /// channels can peak above either input, which is why the result is metered and may be
    /// re-encoded.
    /// </summary>
    private const string Matrix = "pan=5.1(side)|FL=FL|FR=FR|FC=FC|LFE=LFE|SL=SL+0.707107*BL|SR=SR+0.707107*BR";
    private const string PeakMeter = "ebur128=peak=true:framelog=verbose";
    internal const int MaxEncodePasses = 3;
    internal const double CeilingDbtp = -1;
    /// <summary>
    /// A reading must be at or below −1.1, a tenth of a dB under the −1 dBTP ceiling, before a pass
    /// is accepted.
    /// </summary>
    internal const double SafeMeterReading = -1.1;
    private const double CorrectionMarginDb = 0.15;

    internal static bool IsStandardSurround(AudioTrack track) =>
        track.Channels == 8 && track.Layout.Equals("7.1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a re-encode (not a copy) of an eight-channel 7.1 track into a six-channel 5.1 or
    /// 5.1(side) target takes this path.
    /// </summary>
    internal static bool AppliesTo(ConversionJob job) =>
        !job.Copy && IsStandardSurround(job.Track) && job.Channels.Count == 6 && job.Channels.Layout is "5.1" or OutputLayout;

    internal static async Task<ConversionResult> EncodeAsync(
        string ffmpeg,
        ConversionJob job,
        string temporary,
        IProgress<TaskStatus> progress,
        Stopwatch total,
        CancellationToken token)
    {
        var sampleRate = AudioConversion.Ac3SampleRate(job.Track);
        double attenuation = 0;

        for (var pass = 1; pass <= MaxEncodePasses; pass++)
        {
            token.ThrowIfCancellationRequested();
            var encodingLabel = pass == 1 ? "Kodiram matriko B" : $"Ponovno kodiram matriko B ({pass}/{MaxEncodePasses})";
            progress.Report(new TaskStatus(
                null,
                encodingLabel,
                $"Matrika B · poskus {pass}/{MaxEncodePasses} · 7.1 → 5.1(side) · {job.BitrateKbps} kb/s · znižanje {attenuation:0.00} dB.",
                ProgressPhase.Processing,
                total.Elapsed));

            var attempt = Stopwatch.StartNew();
            var before = await MeasurePassAsync(
                ffmpeg, EncodingArguments(job, temporary, sampleRate, attenuation),
                encodingLabel, ProgressPhase.Processing, progress, total, token);
            progress.Report(new TaskStatus(
                null,
                "Preverjam pravi vrh kodiranega AC-3",
                $"Matrika B · pravi vrh pred kodiranjem {DescribePeak(before)} · kodiranje in meritev {attempt.Elapsed.TotalSeconds:0.000} s.",
                ProgressPhase.Verification,
                total.Elapsed));

            attempt.Restart();
            var encoded = await MeasurePassAsync(
                ffmpeg,
                ["-xerror", "-err_detect", "crccheck+explode", "-drc_scale", "0",
                    "-i", temporary, "-map", "0:a:0", "-af", PeakMeter, "-f", "null", "-"],
                "Preverjam pravi vrh kodiranega AC-3", ProgressPhase.Verification, progress, total, token);
            progress.Report(new TaskStatus(
                null,
                "Preverjam rezultat matrike B",
                $"Matrika B · pravi vrh dekodiranega AC-3 {DescribePeak(encoded)} · preverjanje {attempt.Elapsed.TotalSeconds:0.000} s.",
                ProgressPhase.Verification,
                total.Elapsed));

            // Both the filter-side reading and the decoded AC-3 reading must pass, because
            // encoding can raise peaks that the meter before the encoder does not see.
            var verified = Math.Max(before, encoded);
            // A silent result returns negative infinity, which always satisfies this check.
            if (verified <= SafeMeterReading) return new ConversionResult(attenuation, encoded, pass);
            if (pass == MaxEncodePasses) break;

            // Example: a reading of −0.6 with no attenuation adds max(0.1, −0.6 + 1.15) = 0.55 dB.
            // A reading of −1.05 still adds the minimum of 0.1 dB, so every retry lowers the
            // level.
            attenuation += Math.Max(0.1, verified - (CeilingDbtp - CorrectionMarginDb));
            // Rounds up to hundredths so the value matches the 0.00 text sent to the volume
            // filter; for example, 0.551 becomes 0.56.
            attenuation = Math.Ceiling(attenuation * 100) / 100;
            var reason = attenuation >= ConversionResult.LargeAttenuationDb
                ? $"Večje znižanje za {attenuation:0.00} dB velja za celotno sled. Tudi kratek vrh lahko zahteva tak poseg."
                : $"Znižanje za {attenuation:0.00} dB velja enako za vse kanale.";
            progress.Report(new TaskStatus(
                null,
                $"Pripravljam znižanje za {attenuation:0.00} dB",
                reason,
                ProgressPhase.Verification,
                total.Elapsed));
        }

        // Reached only when the final pass still measured above −1.1.
        throw new InvalidOperationException(
            $"Po {MaxEncodePasses} kodiranjih ni bilo mogoče potrditi pravega vrha do −1,0 dBTP. " +
            "Izhod ni shranjen.");
    }

    private static string[] EncodingArguments(
        ConversionJob job, string temporary, int sampleRate, double attenuation)
    {
        var rate = sampleRate.ToString(CultureInfo.InvariantCulture);
        var filters = new List<string>();
        // Any tempo change comes first, so the matrix and the resampler work on audio that has
        // already been retimed.
        if (job.Fps.ChangesFps) filters.Add(AudioConversion.TempoFilter(job.Fps));
        filters.AddRange(
        [
            "aformat=sample_fmts=fltp",
            Matrix,
            "aresample=" + rate + ":osf=fltp"
        ]);
        // Attenuation is applied last, after resampling, and is left out on the first pass, where
        // it is zero.
        if (attenuation > 0) filters.Add("volume=" + (-attenuation).ToString("0.00", CultureInfo.InvariantCulture) + "dB:precision=float");

        var chain = $"[0:{job.Track.Index}]{string.Join(',', filters)}";
        // asplit sends one copy to the encoder and the other through the meter into anullsink, so
        // a single run both writes the file and logs the true peak before encoding on stderr.
        var complex = $"{chain},asplit[encode][peak];[peak]{PeakMeter},anullsink";
        return
        [
            "-xerror", "-err_detect", "crccheck+explode", "-i", job.Input, "-filter_complex", complex,
            "-map", "[encode]", "-vn", "-sn", "-dn",
            "-ac", "6", "-channel_layout", OutputLayout, "-ar", rate,
            "-c:a", "ac3", "-b:a", job.BitrateKbps.ToString(CultureInfo.InvariantCulture) + "k",
            "-f", "ac3", temporary
        ];
    }

    private static async Task<double> MeasurePassAsync(
        string ffmpeg, string[] args, string label, ProgressPhase phase,
        IProgress<TaskStatus> progress, Stopwatch total, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var process = ProcessRunner.NewProcess(ffmpeg,
        [
            "-hide_banner", "-nostdin", "-y", "-nostats", "-loglevel", "info",
            "-stats_period", "0.3", "-progress", "pipe:1", .. args
        ]);
        if (!process.Start()) throw new IOException("FFmpeg se ni zagnal.");
        using var registration = token.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        });

        // Stderr is read at the same time as stdout so that neither pipe fills up and stalls
        // FFmpeg.
        var errorText = process.StandardError.ReadToEndAsync();
        long measuredMicros = 0;
        bool finished = false;
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            if (line == "progress=end") finished = true;
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                long.TryParse(line.AsSpan(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
                value > measuredMicros && value <= TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerMicrosecond)
            {
                measuredMicros = value;
                var measured = TimeSpan.FromMicroseconds(value);
                progress.Report(new TaskStatus(null, $"{label} · {measured:hh\\:mm\\:ss}", null, phase, total.Elapsed));
            }
        }
        // Uses CancellationToken.None so the method still waits for the process to exit, even
        // after the token has killed it, before it reads ExitCode.
        await process.WaitForExitAsync(CancellationToken.None);
        var errors = await errorText;
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            var tail = errors.Trim();
            // Keeps at most the last 4000 characters of the trimmed stderr text.
            throw new InvalidOperationException("FFmpeg ni dokončal opravila »" + label + "«.\n" + tail[^Math.Min(tail.Length, 4000)..]);
        }
        // A run that exits with code zero but never sends progress=end or a positive out_time_us
        // counts as having processed no audio.
        if (!finished || measuredMicros <= 0)
            throw new InvalidOperationException($"FFmpeg pri opravilu »{label}« ni potrdil obdelave zvočnih vzorcev.");
        return ParsePeak(errors);
    }

    [GeneratedRegex(@"True peak:\s*Peak:\s*(?<value>-inf|[+-]?[0-9]+(?:\.[0-9]+)?)\s*dBFS")]
    private static partial Regex PeakSummary();

    internal static double ParsePeak(string log)
    {
        var values = PeakSummary().Matches(log).Select(match => match.Groups["value"].Value).ToList();
        // FFmpeg 5.x also builds a complex filtergraph once before the run; that instance never
        // receives audio and logs a −inf summary of its own, set aside when another summary exists.
        if (values.Count > 1) values = values.Where(value => value != "-inf").DefaultIfEmpty("-inf").ToList();
        // Exactly one summary must remain. No summary at all, several finite summaries, or an
        // unparsable or infinite number all lead to the exception below.
        if (values.Count == 1)
        {
            var value = values[0];
            if (value == "-inf") return double.NegativeInfinity;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var peak) && double.IsFinite(peak))
                return peak;
        }
        throw new InvalidOperationException("Meritev pravega vrha ni vrnila veljavnega rezultata. Izhod ni shranjen.");
    }

    internal static string DescribePeak(double peak) => double.IsNegativeInfinity(peak)
        ? "tišina (−∞ dBTP)"
        : $"{peak:0.0} dBTP";
}
