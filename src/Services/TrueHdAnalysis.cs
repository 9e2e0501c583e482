/*
 * Extracts one TrueHD audio track from a media file with FFmpeg and checks the copy against a
 * SHA-256 hash that FFmpeg computes from the same stream in the same run. It then runs the bundled
 * truehdd tool on the copy and builds a readable report from what the tool prints. AnalyzeAsync
 * drives the steps in order: ExtractAsync, a truehdd info probe read by ParseInfo, and, only in
 * detailed mode, two truehdd decode passes read by CompleteMetadata and ParseVerification. Every
 * external process runs through CaptureAsync, whose output is size-capped by ReadLimitedAsync and
 * appended to one shared technical log. All files live in a per-call temporary folder that is
 * deleted in finally.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using FpsAudioDemux.Models;
using TaskStatus = FpsAudioDemux.Models.TaskStatus;

namespace FpsAudioDemux.Services;

internal static class TrueHdAnalysis {
    /// <summary>
    /// Rule name that Describe replaces with a readable description; other rule names are shown as
    /// they stand.
    /// </summary>
    private const string DrcRule = "channel.drc_start_up_gain_too_large";
    /// <summary>
    /// The truehdd executable is expected in a truehdd subfolder of the application directory.
    /// </summary>
    internal static string ToolPath => Path.Combine(AppContext.BaseDirectory, "truehdd", "truehdd.exe");

    /// <summary>
    /// A null track or a null codec yields false; the codec comparison ignores case.
    /// </summary>
    internal static bool Supports(AudioTrack? track) => string.Equals(track?.Codec, "truehd", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With detailed false, only extraction and the info probe run, and the result's pass flag
    /// depends only on the probe's exit code.
    /// </summary>
    internal static async Task<TrueHdAnalysisResult> AnalyzeAsync(string ffmpeg, string truehdd, string input, AudioTrack track, string containerFormat, IProgress<TaskStatus> progress, CancellationToken token, bool detailed = true, IProgress<AudioAnalysisProgress>? timeline = null) {
        var technical = new StringBuilder();
        var music = Path.Combine(MediaProbe.DemuxifyMusicDirectory, "truehd");
        new DirectoryInfo(music).Create();
        // A fresh GUID per call keeps concurrent analyses from sharing or deleting each other's
        // files.
        var temp = Path.Combine(music, "analysis-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try {
            void Report(string text, string? log = null) => progress.Report(new TaskStatus(null, text, log, ProgressPhase.Other));
            void ReportExtraction(double seconds) {
                var duration = track.DurationSeconds;
                // The fraction is capped at .99 so extraction alone never reads as finished; with
                // no positive duration the fraction is null.
                timeline?.Report(new(seconds, duration.HasValue && duration.Value > 0 ? Math.Clamp(seconds / duration.Value, 0, .99) : null, "Izločam izbrano sled TrueHD …", duration, null, duration is > 0, true));
            }
            void AddTool(string command, (int Code, string StdOut, string StdErr) result) {
                var log = result.StdOut.Trim() + "\n" + result.StdErr.Trim();
                log = log.Trim();
                // Logs over 96 KiB keep their first and last 48 KiB around a marker, so a 200 KiB
                // log shrinks to about 96 KiB.
                if (log.Length > 96 * 1024) log = log[..(48 * 1024)] + "\n…\n" + log[^(48 * 1024)..];
                technical.AppendLine($"{command} · izhodna koda {result.Code}").AppendLine(log).AppendLine();
            }
            var payload = Path.Combine(temp, "track.thd");
            // The progress callback is passed only when a timeline listener exists, and that also
            // decides whether FFmpeg is asked for progress lines.
            await ExtractAsync(ffmpeg, input, track.Index, payload, () => Report("Preverjam kopijo TrueHD …"), timeline is null ? null : ReportExtraction, token);
            Report("Poskušam prebrati oznake Atmos …");
            var probe = await CaptureAsync(truehdd, ["info", "--input-format", "truehd", "--ignore-checksum", "--presentations", "0,1,2,3", payload], token);
            AddTool("truehdd info", probe);
            // A failed probe leaves Atmos unknown and the presentation list empty, so the report
            // shows these as not confirmed.
            var info = probe.Code == 0
                ? ParseInfo(probe.StdOut)
                : new StreamInfo(null, []);
            if (detailed) {
                Report("Preverjam skladnost celotnega toka …");
                var metadataPath = Path.Combine(temp, "metadata.json");
                // The first pass fails on notable warnings and writes failed units to
                // metadataPath; its stdout is read as one JSON document by CompleteMetadata.
                var metadata = await CaptureAsync(truehdd, ["decode", "--input-format", "truehd", "all", "--omit-samples", "--realtime", "--full-pcm-validation", "--bed-duplicate-check", "--fail-on-warning", "notable", "--export-failed-unit-json", metadataPath, payload], token);
                AddTool("truehdd decode --fail-on-warning notable", metadata);
                // A missing track length becomes 0, and the decoder's frame count must match it
                // exactly.
                var usedMetadata = CompleteMetadata(metadata.StdOut, track.Length ?? 0);
                // The second pass uses --fail-on-none so its exit code reflects whether the run
                // finished, and it prints JSON messages one per line for ParseVerification.
                var validation = await CaptureAsync(truehdd, ["decode", "--input-format", "truehd", "--omit-samples", "--realtime", "--report-json-messages", "--full-pcm-validation", "--bed-duplicate-check", "--fail-on-none", payload], token);
                AddTool("truehdd decode --fail-on-none", validation);
                // Stderr comes first, so a summary line there wins over one on stdout.
                var verification = ParseVerification(validation.StdErr + "\n" + validation.StdOut);
                bool extractionFailed = metadata.Code != 0 || HasWarnings(metadata.StdErr) || HasWarnings(metadata.StdOut);
                bool complianceFailed = validation.Code != 0 || HasWarnings(validation.StdErr) || HasWarnings(validation.StdOut);
                // The second argument is the compliance pass flag; the third is set when the
                // metadata pass failed or the summary counted any warnings.
                var result = new TrueHdAnalysisResult("", !complianceFailed, extractionFailed || verification.Warnings is > 0, Technical: technical.ToString().Trim(), MetadataConfirmed: usedMetadata, Units: verification.Units, Errors: verification.Errors, Warnings: verification.Warnings, DurationSeconds: verification.Duration ?? track.DurationSeconds);
                // The success verdict needs both decode passes clean and the metadata check
                // confirmed; otherwise the verdict stays empty.
                if (!extractionFailed && !complianceFailed && usedMetadata) result = result with { Verdict = "USPEŠNO" };
                return result with { Summary = result.Verdict + "\n\n" + Describe(track, info, verification, detailed: true, usedMetadata) };
            } else {
                return new TrueHdAnalysisResult(Describe(track, info, new Verification(Duration: track.DurationSeconds, SampleRate: track.SampleRate), detailed: false, null), probe.Code == 0, false, Technical: technical.ToString().Trim(), Detailed: false, DurationSeconds: track.DurationSeconds);
            }
        } finally {
            // Runs on success, failure and cancellation, removing the payload and metadata JSON
            // with the folder.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    /// <summary>
    /// Builds the user-facing report. Quick mode ends after the Atmos line; detailed mode adds
    /// metadata, unit counts and rule lines.
    /// </summary>
    private static string Describe(AudioTrack track, StreamInfo info, Verification verification, bool detailed, bool? metadata) {
        var text = new StringBuilder($"Izbrana sled #{track.Order} (indeks {track.Index}) · Dolby TrueHD");
        if (info.Atmos == true) text.Append(" / Atmos");
        text.AppendLine();
        var duration = verification.Duration ?? track.DurationSeconds;
        text.AppendLine($"Trajanje: {(duration is { } seconds ? AudioAnalysisTime.Format(seconds, true) : "ni na voljo")}");
        text.AppendLine($"Kanali po FFprobe: {(track.Channels > 0 ? $"{track.Channels} ({track.Layout})" : "ni potrjeno")}");
        // Falls back to the probed track rate when the summary gives no positive sampling
        // frequency.
        var sampleRate = verification.SampleRate is > 0 ? verification.SampleRate.Value : track.SampleRate;
        text.AppendLine($"Vzorčna frekvenca: {sampleRate:N0} Hz");
        // Bitrate = average unit bytes × units × 8 / seconds; e.g. 2000 B × 1,000,000 units × 8 /
        // 1200 s ≈ 13,333 kb/s. Without all three values it uses the track's own bitrate.
        double? rate = verification is { AverageUnitBytes: > 0, Units: > 0, Duration: > 0 } ? verification.AverageUnitBytes!.Value * verification.Units!.Value * 8 / verification.Duration!.Value : track.Bitrate is > 0 ? track.Bitrate : null;
        text.AppendLine(rate is > 0 ? $"Povprečna bitna hitrost: {rate / 1000:N0} kb/s" : "Povprečna bitna hitrost: ni na voljo");
        text.AppendLine().AppendLine("Predstavitve v toku");
        if (info.Presentations.Count == 0) text.AppendLine("Ni potrjeno");
        foreach (var presentation in info.Presentations) {
            // Channel-based presentations get a common name for 2, 6 or 8 channels; otherwise
            // Atmos presentations list element count and bed.
            var label = presentation.Channels is { } count ? $"{count} kanalov ({presentation.Channels switch { 2 => "stereo", 6 => "5.1", 8 => "7.1", _ => presentation.Layout }}) · {presentation.Layout}" : presentation.Elements is { } elements ? $"Atmos · {elements} elementov · osnova {presentation.Bed ?? "ni potrjeno"}" : "Ni potrjeno";
            text.AppendLine($"{presentation.Index} · {label}");
        }
        text.AppendLine($"Oznaka Dolby Atmos v toku: {Presence(info.Atmos)}");
        if (!detailed) return text.AppendLine().AppendLine("Skladnost celotnega toka in objektni metapodatki v hitrem pregledu niso preverjeni.").ToString();
        // When the stream says it is not Atmos, metadata is not relevant; otherwise it shows Yes
        // only if confirmed, never No.
        text.AppendLine($"Objektni metapodatki Atmos: {(info.Atmos != false ? Presence(metadata == true ? true : null) : "Ni relevantno")}");
        if (verification.Units is > 0) text.AppendLine($"Preverjene enote: {verification.Units:N0} · napake: {verification.Errors:N0} · usodne napake: {verification.Fatal:N0} · opozorila: {verification.Warnings:N0}");
        // Rules with severity info are hidden; rules with no known severity are listed with the
        // generic label.
        foreach (var rule in verification.Rules.Where(rule => rule.Severity != "info")) {
            var severity = rule.Severity switch { "warning" => "Opozorilo", "error" or "fatal" => "Napaka", _ => "Zaznava" };
            var name = rule.Name == DrcRule ? "nastavitve prilagajanja glasnosti oziroma dinamičnega razpona (DRC)" : rule.Name;
            text.AppendLine($"{severity} · {name} · {rule.Count:N0} pojavitev");
        }
        return text.ToString();
    }

    /// <summary>
    /// All three must hold: frames equal the expected count, skippedFrames is 0, samples is
    /// positive. Missing fields read as null and fail; invalid JSON returns false.
    /// </summary>
    private static bool CompleteMetadata(string stdout, long expected) {
        try {
            using var document = JsonDocument.Parse(stdout);
            var root = document.RootElement;
            return ReadCount(root, "frames") == expected && ReadCount(root, "skippedFrames") == 0 && ReadCount(root, "samples") is > 0;
        } catch (JsonException) {
            return false;
        }
    }

    /// <summary>
    /// One FFmpeg run writes two outputs from the same stream copy: the raw TrueHD file with
    /// timestamps renumbered by setts, and a SHA-256 hash to stdout.
    /// </summary>
    private static async Task ExtractAsync(string ffmpeg, string input, int index, string output, Action verifyCopy, Action<double>? extracted, CancellationToken token) {
        var streamIndex = "0:" + index.ToString(CultureInfo.InvariantCulture);
        var extractionArguments = new List<string>() { "-hide_banner", "-loglevel", "error", "-nostdin", "-xerror" };
        // Progress goes to stderr, where CaptureAsync's observer sees it line by line.
        if (extracted is not null) extractionArguments.AddRange(["-nostats", "-stats_period", "1", "-progress", "pipe:2"]);
        extractionArguments.AddRange(["-i", input, "-map", streamIndex, "-c:a", "copy", "-bsf:a", "setts=pts=N:dts=N", "-f", "truehd", output, "-map", streamIndex, "-c:a", "copy", "-f", "hash", "-hash", "sha256", "pipe:1"]);
        var result = await CaptureAsync(ffmpeg, [.. extractionArguments], token, extracted is null ? null : line => {
            const string prefix = "out_time_us=";
            // out_time_us is microseconds; 1,500,000 reports 1.5 seconds. Negative or unparsable
            // values are ignored.
            if (line.StartsWith(prefix, StringComparison.Ordinal) && long.TryParse(line.AsSpan(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds) && microseconds >= 0) extracted(microseconds / 1_000_000.0);
        });
        if (result.Code != 0 || !File.Exists(output)) throw new InvalidOperationException("FFmpeg ni mogel izločiti izbrane sledi TrueHD.\n" + result.StdErr.Trim());
        verifyCopy();
        await using var file = File.OpenRead(output);
        if (file.Length == 0) throw new InvalidOperationException("Izbrana sled ne vsebuje zvočnih podatkov.");
        // ToHexString gives uppercase hex, so the comparison with the parsed hash ignores case.
        if (!Convert.ToHexString(await SHA256.HashDataAsync(file, token)).Equals(MediaProbe.ParsePayloadHash(result.StdOut), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Kodirani podatki izločenega toka se ne ujemajo z izbrano sledjo.");
    }

    /// <summary>
    /// Reads stdout and stderr concurrently while waiting, so neither pipe can fill and stall the
    /// child.
    /// </summary>
    private static async Task<(int Code, string StdOut, string StdErr)> CaptureAsync(string executable, string[] arguments, CancellationToken token, Action<string>? observe = null) {
        token.ThrowIfCancellationRequested();
        using var process = ProcessRunner.NewProcess(executable, arguments);
        if (!process.Start()) throw new IOException("Orodja ni bilo mogoče zagnati: " + Path.GetFileName(executable) + ".");
        // Cancellation kills the whole process tree; errors from a process that already exited are
        // ignored.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { } });
        // Stdout keeps up to about 2 Mi characters and stderr 64 Ki; only stderr lines reach the
        // observer.
        var stdoutTask = ReadLimitedAsync(process.StandardOutput, 2 * 1024 * 1024);
        var stderrTask = ReadLimitedAsync(process.StandardError, 64 * 1024, observe);
        await process.WaitForExitAsync().ConfigureAwait(false);
        await Task.WhenAll(stdoutTask, stderrTask);
        // Cancellation that lands after exit still throws instead of returning partial output.
        token.ThrowIfCancellationRequested();
        return (process.ExitCode, await stdoutTask.ConfigureAwait(false), await stderrTask.ConfigureAwait(false));
    }

    /// <summary>
    /// Keeps a head of up to half the limit, then a rolling tail of about the limit, dropping and
    /// counting lines in between. With limit 64 Ki, roughly the first 32 Ki and last 64 Ki
    /// characters survive.
    /// </summary>
    private static async Task<string> ReadLimitedAsync(StreamReader reader, int limit, Action<string>? observe = null) {
        var head = new StringBuilder();
        var tail = new Queue<string>();
        var tailLength = 0;
        var skipped = 0;
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line) {
            // The observer sees every line, including those later dropped.
            observe?.Invoke(line);
            // Once the tail has begun, later short lines no longer go to the head, so the order is
            // kept.
            if (head.Length + line.Length < limit / 2 && tail.Count == 0) {
                head.AppendLine(line);
                continue;
            }
            // A single line longer than the limit is cut to the limit.
            var kept = line.Length > limit ? line[..limit] : line;
            tail.Enqueue(kept);
            tailLength += kept.Length + 1;
            // The newest line is always kept, even if it alone exceeds the limit.
            while (tailLength > limit && tail.Count > 1) {
                tailLength -= tail.Dequeue().Length + 1;
                skipped++;
            }
        }
        if (skipped > 0) head.AppendLine($"… ({skipped:N0} tehničnih vrstic je bilo skrajšanih) …");
        foreach (var line in tail) head.AppendLine(line);
        return head.ToString();
    }

    private static StreamInfo ParseInfo(string output) {
        // Strips ANSI colour codes so the label regexes match plain text.
        var text = Regex.Replace(output, "\\x1b\\[[0-9;]*m", "");
        // Any value other than a parsable boolean leaves Atmos unknown.
        bool? atmos = bool.TryParse(Field(text, "Dolby Atmos"), out var value) ? value : null;
        var presentations = new List<Presentation>();
        // Headings must be indented by exactly two spaces and numbered 0 to 3.
        var headings = Regex.Matches(text, @"(?m)^  Presentation ([0-3])[ \t]*\r?$");
        for (var i = 0; i < headings.Count; i++) {
            var match = headings[i];
            // Each section runs from the end of its heading to the next heading or the end of the
            // text.
            var section = text[(match.Index + match.Length)..(i + 1 < headings.Count ? headings[i + 1].Index : text.Length)];
            // Layout comes from Channel assignment, or from Channel format when that is absent.
            presentations.Add(new Presentation(match.Groups[1].Value[0] - '0', Number(Field(section, "Number of channels")), Field(section, "Channel assignment") ?? Field(section, "Channel format"), Number(Field(section, "Number of elements")), Field(section, "Bed configuration")));
        }
        return new StreamInfo(atmos, presentations);
    }

    /// <summary>
    /// A missing property or non-object yields a default element whose kind is Undefined, so the
    /// readers return null and calls can be chained.
    /// </summary>
    private static JsonElement Property(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
    private static string? ReadText(JsonElement element, string name) => Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
    private static long? ReadCount(JsonElement element, string name) => Property(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var result) ? result : null;

    private static Verification ParseVerification(string output) {
        // Rejects NaN and infinities; this local helper hides the static Number inside this
        // method.
        double? Number(JsonElement element, string name) => Property(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetDouble(out var result) && double.IsFinite(result) ? result : null;
        var severity = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in output.Split('\n')) {
            if (!line.TrimStart().StartsWith('{')) continue;
            JsonDocument document;
            try { document = JsonDocument.Parse(line); } catch (JsonException) { continue; }
            using (document) {
                var root = document.RootElement;
                // Only the first severity seen for a rule is kept.
                if (ReadText(root, "type") == "diagnostic" && ReadText(root, "rule") is { } rule && ReadText(root, "severity") is { } diagnosticSeverity) severity.TryAdd(rule, diagnosticSeverity);
                if (ReadText(root, "type") != "summary") continue;
                var counts = Property(root, "counts");
                var validity = Property(root, "disc_validity");
                var units = ReadCount(root, "access_units");
                // When the tool says DVD-Audio needs decoding, that validity is reported as
                // unknown.
                bool? dvdAudio = Bool(validity, "dvd_audio_needs_decode") == true ? null : Bool(validity, "dvd_audio");
                var rules = Property(root, "by_rule");
                // Disc flags count only when access units were seen; rule counts must be whole
                // numbers and are sorted most frequent first.
                return new Verification(units, ReadCount(counts, "warning"), ReadCount(counts, "error"), ReadCount(counts, "fatal"), units is > 0 ? Bool(validity, "bluray") : null, units is > 0 ? Bool(validity, "hd_dvd_video") : null, units is > 0 ? dvdAudio : null, Number(root, "duration_seconds"), Number(root, "average_access_unit_size"), ReadCount(root, "sampling_frequency") is { } rate ? (int)rate : null) { Rules = rules.ValueKind == JsonValueKind.Object ? rules.EnumerateObject().Where(r => r.Value.ValueKind == JsonValueKind.Number && r.Value.TryGetInt64(out _)).Select(r => new RuleCount(r.Name, r.Value.GetInt64(), severity.GetValueOrDefault(r.Name))).OrderByDescending(r => r.Count).ToArray() : [] };
            }
        }
        // Without a summary line every field is null and no rules are listed.
        return new Verification(null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Matches WARN or ERROR followed by whitespace and one of three module names as whole words.
    /// </summary>
    private static bool HasWarnings(string log) => Regex.IsMatch(log, @"\b(?:WARN|ERROR)\s+(?:truehdd|truehd|oamd)\b");
    private static string Presence(bool? value) => value == true ? "Da" : value == false ? "Ne" : "Ni potrjeno";

    /// <summary>
    /// A label matches at line start with optional indentation and needs two or more spaces or tabs
    /// before its value; "  Number of channels    8" gives "8", and an empty value gives null.
    /// </summary>
    internal static string? Field(string section, string label) => Regex.Match(section, @"(?m)^[ \t]*" + Regex.Escape(label) + @"[ \t]{2,}([^\r\n]+)").Groups[1].Value.Trim() is { Length: > 0 } value ? value : null;
    /// <summary>
    /// NumberStyles.None rejects signs and spaces; zero, negatives and null become null.
    /// </summary>
    internal static int? Number(string? text) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
    /// <summary>
    /// Only JSON true or false count; anything else or a missing property is null.
    /// </summary>
    internal static bool? Bool(JsonElement element, string name) => Property(element, name).ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    private sealed record Presentation(int Index, int? Channels, string? Layout, int? Elements, string? Bed);
    private sealed record StreamInfo(bool? Atmos, List<Presentation> Presentations);
    private sealed record RuleCount(string Name, long Count, string? Severity);
    private sealed record Verification(long? Units = null, long? Warnings = null, long? Errors = null, long? Fatal = null, bool? BluRay = null, bool? HdDvd = null, bool? DvdAudio = null, double? Duration = null, double? AverageUnitBytes = null, int? SampleRate = null) {
        internal RuleCount[] Rules { get; init; } = [];
    }
}
