/*
 * Exports one track's audio analysis to a TXT or JSON file, optionally with a TrueHD summary and a
 * profile-based interpretation. SaveAsync falls back to the recommended thresholds when none are
 * given and refuses to write over the input file. It then picks the format from the output
 * extension, building the JSON object inline or delegating to ToText for plain text. The finished
 * text goes to a temporary file beside the destination and is then moved over it, so the
 * destination changes only after the whole text has been written. Unless technical output is
 * requested, both formats leave out notice details and the TrueHD technical text.
 */
using FpsAudioDemux.Models;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace FpsAudioDemux.Services;
internal static class AudioAnalysisExport {
    /// <summary>
    /// These method descriptions are always written into the JSON "methods" object, but ToText
    /// prints them only for reports not produced in Quick mode.
    /// </summary>
    internal const string PeakMethod = "Pravi vrh je ocenjen z nadvzorčenjem FFmpeg. Možen clipping šteje vzorce |x| ≥ 0,999969. Nad 0 dBFS pomeni izmerjen |x| > 1 v dekodiranem PCM. Števca ne potrjujeta predhodnega odrezovanja signala.";
    internal const string RmsMethod = "Min./maks. RMS sta iz nepokritih blokov po 50 ms, vključno z zadnjim krajšim blokom. Skupni RMS je iz vseh vzorcev. DC je predznačeno povprečje v % polne skale.";
    internal const string DrMethod = "Ocena DR uporablja polne 3-sekundne bloke, najglasnejših 20 % RMS in drugi najvišji blokovni vrh. Skupna ocena je povprečje razpoložljivih kanalov. Ujemanje s foobar2000 ni potrjeno.";
    internal const string LoudnessMethod = "EBU R128 v FFmpeg. Maksimuma uporabljata polna okna 400 ms in 3 s, vzorčena vsakih 100 ms. Meritve veljajo za prikazani obseg analize.";
    /// <summary>
    /// Null becomes a dash and negative infinity becomes a minus-infinity sign. Any other value is
    /// rounded to two decimals in the current culture, so -3.456 prints as -3.46, or -3,46 in a
    /// comma-decimal culture.
    /// </summary>
    internal static string Format(double? number) => number is not { } c ? "—" : double.IsNegativeInfinity(c) ? "−∞" : c.ToString("0.00", CultureInfo.CurrentCulture);
    internal static async Task SaveAsync(string output, string input, AudioTrack track, AudioAnalysisReport? report, TrueHdAnalysisResult? trueHd, (double Start, double End)? selection, CancellationToken token, bool includeTechnical = false, MeasurementProfile profile = MeasurementProfile.General, MeasurementThresholds? thresholds = null) {
        // A null thresholds argument is replaced here, so every later interpretation call receives
        // a non-null value.
        thresholds ??= MeasurementThresholds.Recommended;
        var path = Path.GetFullPath(output);
        // Both paths are made absolute and compared without regard to case, and the exception is
        // thrown before anything is written.
        if (path.Equals(Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Poročila ni dovoljeno shraniti prek izvorne datoteke.");
        // For JSON without technical output, the report is copied rather than changed. Warnings is
        // rebuilt from the distinct messages of non-Information notices, and each notice's Detail
        // is cleared. A null report leaves the interpretation block null, and an unknown extension
        // throws before any file is touched.
        string text = Path.GetExtension(path).ToLowerInvariant() switch {
            ".json" => JsonSerializer.Serialize(new { input = Path.GetFullPath(input), index = track.Index, codec = track.Codec, profile = track.Profile, selection = selection is null ? null : new { start = selection.Value.Start, end = selection.Value.End }, scope = report?.Scope, report = report is null || includeTechnical ? report : report with { Warnings = (report.Notices ?? Array.Empty<AudioNotice>()).Where(n => n.Level != AudioNoticeLevel.Information).Select(n => n.Message).Distinct().ToArray(), Notices = report.Notices?.Select(n => n with { Detail = null }).ToArray() }, trueHd = includeTechnical ? trueHd : trueHd is null ? null : trueHd with { Technical = "" }, methods = new { peak = PeakMethod, rms = RmsMethod, loudness = LoudnessMethod, dr = DrMethod }, interpretation = report is null ? null : new {
                profile = MeasurementInterpretation.Name(profile), limitations = MeasurementInterpretation.Legend, appliedRules = MeasurementInterpretation.AppliedRules(thresholds), thresholds, help = MeasurementInterpretation.Help,
                programmeLoudness = MeasurementInterpretation.Programme(report, profile), programmeMetrics = MeasurementInterpretation.ProgrammeMetrics(report, profile), summary = MeasurementInterpretation.Summary(report, profile, thresholds),
                channels = report.Channels.Select(channel => new { channel = channel.Channel, rating = MeasurementInterpretation.Channel(channel, profile, MeasurementInterpretation.Stereo(report), thresholds), metrics = MeasurementInterpretation.ChannelMetrics(channel, profile, MeasurementInterpretation.Stereo(report), thresholds) }) } }, JsonOptions),
            ".txt" => ToText(input, track, report, trueHd, selection, includeTechnical, profile, thresholds),
            _ => throw new InvalidOperationException("Izberi končnico TXT ali JSON.") };
        // The temporary file sits in the destination's own directory and gets a GUID name, so
        // concurrent exports do not collide and the final move stays within one directory.
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, ".fps-report-" + Guid.NewGuid().ToString("N") + ".tmp");
        // The token is checked again after the write, so a cancellation that arrives during the
        // write stops the existing report from being replaced. The finally block removes the
        // temporary file if the move never happened.
        try { await File.WriteAllTextAsync(temporary, text, token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Assembles the plain-text report as a header, a tab-separated channel table, loudness lines,
    /// notices, method texts, the interpretation, and finally the TrueHD section; each part is
    /// skipped when its data is absent.
    /// </summary>
    private static string ToText(string input, AudioTrack track, AudioAnalysisReport? report, TrueHdAnalysisResult? trueHd, (double Start, double End)? selection, bool includeTechnical, MeasurementProfile profile, MeasurementThresholds thresholds) {
        var text = new StringBuilder();
        text.AppendLine("ANALIZA ZVOKA").AppendLine(input).AppendLine($"Sled #{track.Order} (indeks {track.Index}) · {track.CodecDisplay} {track.Profile}");
        // The marked range is printed only when the caller passed a selection, separately from the
        // measured range taken from the report.
        if (selection is { } r) text.AppendLine($"Označeni časovni odsek {AudioAnalysisTime.Format(r.Start, true)}–{AudioAnalysisTime.Format(r.End, true)}");
        if (report is not null) {
            text.AppendLine($"{report.SampleRate:N0} Hz · {report.Layout}").AppendLine().AppendLine(report.Scope).AppendLine($"Merjeni obseg {AudioAnalysisTime.Format(report.StartSeconds, true)}–{AudioAnalysisTime.Format(report.EndSeconds, true)}")
                .AppendLine("Kanal\tPravi vrh (dBTP)\tVzorčni vrh (dBFS)\tMaks. RMS (dBFS)\tMin. RMS (dBFS)\tSkupni RMS (dBFS)\tMožen clipping\tNad 0 dBFS\tDC (%)\tOcena DR");
            // Clipping counts are printed raw, and the DC offset is scaled to percent with four
            // decimals, so a value of 0.00012 appears as 0.0120.
            foreach (var c in report.Channels) text.AppendLine($"{c.Channel}\t{Format(c.TruePeakDbtp)}\t{Format(c.SamplePeakDbfs)}\t{Format(c.MaximumRmsDbfs)}\t{Format(c.MinimumRmsDbfs)}\t{Format(c.OverallRmsDbfs)}\t{c.PossibleClippedSamples}\t{c.AboveFullScaleSamples}\t{c.DcOffset * 100:0.0000}\t{Format(c.DynamicRangeDb)}");
            text.AppendLine().AppendLine($"Največja trenutna glasnost {Format(report.Loudness.MaximumMomentaryLufs)} LUFS")
                .AppendLine($"Največja kratkoročna glasnost {Format(report.Loudness.MaximumShortTermLufs)} LUFS")
                .AppendLine($"Integrirana glasnost {Format(report.Loudness.IntegratedLufs)} LUFS")
                .AppendLine($"Razpon glasnosti {Format(report.Loudness.RangeLu)} LU")
                .AppendLine($"Skupna ocena DR {Format(report.DynamicRangeDb)} dB");
            // This pattern skips the section when Notices is null as well as when it is empty.
            if (report.Notices is { Length: > 0 }) {
                text.AppendLine().AppendLine("Obvestila o zvočni datoteki");
                foreach (var notice in report.Notices) {
                    // Every level other than Warning and Error is labelled as information.
                    var label = notice.Level is AudioNoticeLevel.Warning ? "Opozorilo" : notice.Level is AudioNoticeLevel.Error ? "Napaka" : "Informacija";
                    text.AppendLine($"{label} · {notice.Message} (×{notice.Count:N0})");
                    if (includeTechnical && notice.Detail is not null) text.AppendLine(notice.Detail);
                }
            }
            // Unlike the JSON output, the text report leaves out the method descriptions for
            // Quick-mode analyses.
            if (report.Mode != AudioAnalysisMode.Quick) text.AppendLine().AppendLine(PeakMethod).AppendLine(RmsMethod).AppendLine(LoudnessMethod).AppendLine(DrMethod);
            var programme = MeasurementInterpretation.Programme(report, profile);
            text.AppendLine().AppendLine("INTERPRETACIJA · " + MeasurementInterpretation.Name(profile))
                .AppendLine(MeasurementInterpretation.Legend).AppendLine(MeasurementInterpretation.AppliedRules(thresholds)).AppendLine(MeasurementInterpretation.Summary(report, profile, thresholds).Detail)
                .AppendLine($"Glasnost programa · {programme.Label} · {programme.Detail}");
            foreach (var metric in MeasurementInterpretation.ProgrammeMetrics(report, profile)) text.AppendLine($"{metric.Metric} · {metric.Value} · {metric.Rating.Label} · {metric.Rating.Detail}");
            // The stereo flag is computed once here and reused for every channel's rating and
            // metrics.
            bool stereo = MeasurementInterpretation.Stereo(report);
            foreach (var channel in report.Channels) {
                var rating = MeasurementInterpretation.Channel(channel, profile, stereo, thresholds);
                text.AppendLine($"{channel.Channel} · {rating.Label} · {rating.Detail}");
                foreach (var metric in MeasurementInterpretation.ChannelMetrics(channel, profile, stereo, thresholds)) text.AppendLine($"  {metric.Metric} · {metric.Value} · {metric.Rating.Label} · {metric.Rating.Detail}");
            }
            foreach (var rule in MeasurementInterpretation.Help) text.AppendLine(rule);
        }
        // This section does not depend on the report, so a TrueHD-only export still produces text.
        if (trueHd is not null) {
            text.AppendLine().AppendLine("TRUEHD / ATMOS").AppendLine(trueHd.Summary);
            // Technical text is added only when it was requested and is not empty.
            if (includeTechnical && trueHd.Technical.Length > 0) text.AppendLine().AppendLine("Tehnične podrobnosti TrueHD").AppendLine(trueHd.Technical);
        }
        return text.ToString();
    }
    /// <summary>
    /// Named floating-point literals let NaN and infinite measurements serialize as strings instead
    /// of making serialization throw, and camelCase applies to the properties of the nested report
    /// and TrueHD records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
}
