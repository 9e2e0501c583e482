/*
 * Finds where known audio patterns occur in a track by driving an external fingerprint tool in a
 * temporary folder. SearchAsync decodes every pattern to a mono WAV and builds the database from
 * those files before any query runs. It then decodes each source channel to its own WAV and
 * queries it, and parses the tool's output lines into hits with MatchLine. Merge joins overlapping
 * hits of one pattern, and the strongest hits are kept up to MaxHits. The folder is removed
 * whether the search succeeds, fails or is cancelled.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NAudio.Wave;

namespace FpsAudioDemux.Services;

/// <summary>
/// Searches a track for known patterns with the bundled audfprint tool: the patterns form a
/// landmark database, and every channel of the track is matched against it on its own.
/// </summary>
internal static partial class AudfprintEngine
{
    /// <summary>
    /// audfprint analyses audio at 11025 Hz, so patterns and channels are decoded at that rate.
    /// </summary>
    private const int SampleRate = 11025;
    /// <summary>
    /// Cap on hits returned per search; each query asks for one more than this so that an overflow
    /// can be detected and reported.
    /// </summary>
    private const int MaxHits = 100;

    /// <summary>
    /// Available only checks that the executable exists at this fixed place beside the application;
    /// it does not run it.
    /// </summary>
    internal static string ToolPath => Path.Combine(AppContext.BaseDirectory, "Fingerprint", "audfprint.exe");
    internal static bool Available => File.Exists(ToolPath);

    /// <summary>
    /// Multiline makes ^ match at every line start, so lines in any other shape are skipped. Start
    /// and duration are times in the query, and the reference group must equal the pattern path
    /// exactly as it was passed to "new". Example: "Matched 2.0 s starting at 3.1 s in q.wav to
    /// time 0.0 s in p.wav with 12 of 30 common hashes at rank 0" gives start 3.1, duration 2.0,
    /// reference p.wav, support 12 and anchors 30.
    /// </summary>
    [GeneratedRegex(@"^Matched\s+(?<duration>[0-9.]+) s starting at (?<start>[0-9.]+) s in .+? to time -?[0-9.]+ s in (?<reference>.+?) with (?<support>[0-9]+) of (?<anchors>[0-9]+) common hashes at rank [0-9]+", RegexOptions.Multiline)]
    private static partial Regex MatchLine();

    internal static async Task<AudfprintScan> SearchAsync(string ffmpeg, AudioSource source, IReadOnlyList<AudioSource> patterns,
        IProgress<double>? progress, CancellationToken token)
    {
        // The unique folder name begins with "fps-audfprint-", which the tests use to check that
        // nothing is left behind.
        var work = Directory.CreateTempSubdirectory("fps-audfprint-").FullName;
        try
        {
            // Reference paths follow pattern order, so the path printed in a match maps back to
            // its pattern through its array index.
            var references = patterns.Select((_, index) => Path.Combine(work, $"pattern-{index}.wav")).ToArray();
            // With a single output, DecodeAsync writes the mix of all channels, so each pattern
            // becomes one mono file; no progress is reported for patterns.
            for (var index = 0; index < patterns.Count; index++)
                await DecodeAsync(ffmpeg, patterns[index], [references[index]], null, token).ConfigureAwait(false);
            var database = Path.Combine(work, "patterns.db");
            // The database must exist before any match query, so it is built once from every
            // reference file.
            await RunAsync(["new", "--dbase", database, .. references], token).ConfigureAwait(false);
            var labels = await SpectrogramService.ChannelsAsync(ffmpeg, source.Track, token).ConfigureAwait(false);
            // One query file per channel label; DecodeAsync writes channel i to file i, so labels
            // must follow the decoded channel order.
            var queries = labels.Select((_, channel) => Path.Combine(work, $"channel-{channel}.wav")).ToArray();
            await DecodeAsync(ffmpeg, source, queries, progress, token).ConfigureAwait(false);
            var hits = new List<AudfprintHit>();
            var limited = false;
            for (var channel = 0; channel < queries.Length; channel++)
            {
                // --find-time-range makes the tool print where in the query each match starts and
                // how long it lasts, which the regex needs.
                var output = await RunAsync(["match", "--dbase", database, "--find-time-range", "--max-matches",
                    (MaxHits + 1).ToString(CultureInfo.InvariantCulture), queries[channel]], token).ConfigureAwait(false);
                var matches = MatchLine().Matches(output);
                // A channel returning more than MaxHits lines may have had further matches cut off
                // by the tool.
                limited |= matches.Count > MaxHits;
                foreach (Match match in matches)
                {
                    // A printed path that is not one of the reference files throws rather than
                    // being attached to the wrong pattern.
                    var pattern = Array.IndexOf(references, match.Groups["reference"].Value);
                    if (pattern < 0) throw new InvalidDataException("audfprint je vrnil zadetek za neznan vzorec.");
                    // Invariant culture keeps '.' as the decimal point whatever the user's
                    // culture; End is Start plus duration.
                    var start = double.Parse(match.Groups["start"].Value, CultureInfo.InvariantCulture);
                    hits.Add(new AudfprintHit(source, Path.GetFileName(patterns[pattern].Path), channel, labels[channel], start,
                        start + double.Parse(match.Groups["duration"].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups["support"].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups["anchors"].Value, CultureInfo.InvariantCulture), patterns[pattern]));
                }
            }
            // Example: two channels of 60 hits each merging into 110 leaves the top 100 by
            // support, then anchors, and Limited is true.
            var merged = Merge(hits, labels);
            return new AudfprintScan([.. merged.OrderByDescending(hit => hit.Support).ThenByDescending(hit => hit.Anchors).Take(MaxHits)],
                limited || merged.Count > MaxHits);
        }
        finally
        {
            // A failed delete is ignored so that it never replaces the search result or the
            // exception already being thrown.
            try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Hits of one pattern that overlap in time, in any channels, become one hit: the strongest
    /// one, widened to the whole span and labelled with every channel involved.
    /// </summary>
    private static List<AudfprintHit> Merge(List<AudfprintHit> hits, string[] labels)
    {
        var merged = new List<AudfprintHit>();
        // Grouping uses the pattern's source object, so only hits of the same pattern are ever
        // joined.
        foreach (var group in hits.GroupBy(hit => hit.Reference))
        {
            var run = new List<AudfprintHit>();
            foreach (var hit in group.OrderBy(hit => hit.Start))
            {
                // A new run begins only when a hit starts at or after the latest end in the run,
                // so a long hit swallows later short ones. Example: FL 3.0–5.0 and FR 4.0–6.0 form
                // one run; a hit starting at exactly 6.0 starts the next.
                if (run.Count > 0 && hit.Start >= run.Max(item => item.End)) { merged.Add(Join(run)); run = []; }
                run.Add(hit);
            }
            if (run.Count > 0) merged.Add(Join(run));
        }
        return merged;

        // The tuple compares Support first and Anchors only on a tie; run is never empty here. The
        // joined hit keeps the Channel of that strongest hit.
        AudfprintHit Join(List<AudfprintHit> run) => run.MaxBy(hit => (hit.Support, hit.Anchors))! with
        {
            // Labels are ordered by channel index, not by time, so a run over FR then FL still
            // reads "FL, FR".
            Label = string.Join(", ", run.Select(hit => hit.Channel).Distinct().Order().Select(channel => labels[channel])),
            Start = run.Min(hit => hit.Start),
            End = run.Max(hit => hit.End)
        };
    }

    /// <summary>
    /// Writes 16-bit mono WAV files: one output takes the mix of all channels, several outputs
    /// take one channel each.
    /// </summary>
    private static async Task DecodeAsync(string ffmpeg, AudioSource input, string[] outputs, IProgress<double>? progress, CancellationToken token)
    {
        var channels = input.Track.Channels;
        // Every output is 11025 Hz, 16-bit mono; several outputs imply one per channel of the
        // track.
        var writers = outputs.Select(path => new WaveFileWriter(path, new WaveFormat(SampleRate, 16, 1))).ToArray();
        try
        {
            long frames = 0, last = 0;
            // Each callback must hold whole interleaved frames of channels values. frames counts
            // frames across all callbacks and turns into seconds for progress, with last carrying
            // Report's state between calls.
            await InspectorMedia.StreamAsync(ffmpeg, input, SampleRate, samples =>
            {
                for (var offset = 0; offset < samples.Length; offset += channels, frames++)
                {
                    if (writers.Length == 1)
                    {
                        var sum = 0f;
                        // Averaging, not summing, keeps the mix in range: left 0.8 and right 0.4
                        // write 0.6.
                        for (var channel = 0; channel < channels; channel++) sum += samples[offset + channel];
                        // Clamping keeps decoded floats beyond ±1 from overflowing the 16-bit
                        // samples.
                        writers[0].WriteSample(Math.Clamp(sum / channels, -1f, 1f));
                    }
                    else
                        for (var channel = 0; channel < channels; channel++) writers[channel].WriteSample(Math.Clamp(samples[offset + channel], -1f, 1f));
                }
            }, () => InspectorMedia.Report(progress, frames / (double)SampleRate, ref last), token).ConfigureAwait(false);
        }
        finally
        {
            // Disposing finishes each WAV header, and it runs on failure and cancellation too.
            foreach (var writer in writers) writer.Dispose();
        }
    }

    private static async Task<string> RunAsync(string[] arguments, CancellationToken token)
    {
        // A nonzero exit code throws with the tool's trimmed error text appended; otherwise
        // standard output is returned for parsing.
        var (code, output, error) = await ProcessRunner.CaptureAsync(ToolPath, arguments, token).ConfigureAwait(false);
        if (code != 0) throw new InvalidOperationException("audfprint ni dokončal opravila. " + error.Trim());
        return output;
    }
}
