/*
 * Analyses one audio stream by running FFmpeg as a child process. A filter graph decodes the
 * stream to interleaved 32-bit float PCM on standard output. In full mode the same graph also
 * splits off branches for per-channel true peaks and EBU R128 loudness, whose results arrive in
 * the standard error log. AnalyzeAsync builds the graph with SampleGraph, starts FFmpeg through
 * StartPcm, streams whole frames into a waveform accumulator via ReadPcmAsync and parses the log
 * at the same time. Channel names come from FFmpeg's layout table (ReadLayoutsAsync) resolved
 * through Names, and the decoded rate and channel count are checked against the track before a
 * report is built.
 */
using System.Buffers;
using FpsAudioDemux.Models;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace FpsAudioDemux.Services;

static class AudioAnalysisService
{
    /// <summary>
    /// Matches a line of the `ffmpeg -layouts` table: a layout name, then channel names joined by
    /// '+', for example a name followed by "FL+FR".
    /// </summary>
    static readonly Regex LayoutLine = new(@"^\s*(\S+)\s+([A-Z0-9]+(?:\+[A-Z0-9]+)*)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Reads a leading count from layout strings such as "6 channels" or "1 channel".
    /// </summary>
    static readonly Regex ChannelCount = new(@"^(\d+)\s+channels?\b", RegexOptions.Compiled);
    /// <summary>
    /// Accepts a layout spelled out channel by channel, either bare ("FL+FR+LFE") or wrapped ("3
    /// channels (FL+FR+LFE)"). At least two names are required, so a single name never matches
    /// here.
    /// </summary>
    static readonly Regex ExplicitLayout = new(@"^(?:\d+\s+channels?\s+\()?([A-Z0-9]+(?:\+[A-Z0-9]+)+)\)?$", RegexOptions.Compiled);
    /// <summary>
    /// Receives interleaved float samples holding whole frames only. The span points into a reused
    /// buffer and is valid only during the call.
    /// </summary>
    internal delegate void SampleBlock(ReadOnlySpan<float> samples);

    internal static async Task<AudioAnalysisResult> AnalyzeAsync(
        string ffmpeg,
        string input,
        AudioTrack track,
        IProgress<AudioAnalysisProgress>? progress,
        CancellationToken token,
        AudioAnalysisScope scope = default)
    {
        token.ThrowIfCancellationRequested();
        if (!File.Exists(input)) throw new FileNotFoundException("Izvorna datoteka ni dostopna.");
        if (track.Channels is < 1 or > 64 || track.SampleRate is < 1 or > 768_000)
            throw new InvalidDataException("Sled nima podprtega števila kanalov ali vzorčne hitrosti.");
        // Bounds are sample positions. offset is the start in seconds, and total is the segment
        // length if an end is given, otherwise the track duration, which may be null.
        var bounds = scope.Bounds(track.SampleRate);
        var offset = (double)bounds.Start / track.SampleRate;
        var total = bounds.End is { } end
            ? (double)(end - bounds.Start) / track.SampleRate
            : track.DurationSeconds;
        if (scope.Mode == AudioAnalysisMode.Quick && track.DurationSeconds is > 0)
            total = Math.Min(total ?? track.DurationSeconds.Value, track.DurationSeconds.Value);
        var quick = scope.Mode == AudioAnalysisMode.Quick;
        progress?.Report(new(0, null, "Preverjam razporeditev kanalov …", total));
        var layouts = await ReadLayoutsAsync(ffmpeg, token).ConfigureAwait(false);
        var inputNames = Names(track.Layout, layouts);
        // An unlabelled track with one or two channels is read as standard mono or stereo.
        // StartPcm then lets FFmpeg guess that layout instead of forbidding guessing.
        var standardMonoOrStereo = inputNames is null && track.Channels <= 2;
        if (standardMonoOrStereo) inputNames = layouts[track.Channels == 1 ? "mono" : "stereo"];
        var knownLayout = inputNames?.Length == track.Channels;
        // Loudness is only measured in full mode and when every channel has a name, because
        // program loudness depends on speaker positions.
        var measureLoudness = !quick && knownLayout;
        // True peaks are measured on a copy resampled to at least 192 kHz.
        var truePeakRate = Math.Max(192_000, track.SampleRate * 2);
        // Quick mode only labels the decoded branch. Full mode splits it so that the PCM output,
        // the true-peak branch and, if enabled, the loudness branch all see the same samples.
        // Measurement branches end in anullsink, so their only output is the log.
        var graph = SampleGraph(track.Index, bounds);
        if (quick) graph += "[wave]";
        else
        {
            graph += measureLoudness ? ",asplit=3[wave][peak][loud];[loud]ebur128=framelog=info,anullsink;" : ",asplit[wave][peak];";
            graph += $"[peak]aresample={truePeakRate}:osf=dblp,astats=measure_perchannel=Peak_level:measure_overall=none,anullsink";
        }
        // StartPcm only builds the process, so it is started here. The try/finally disposes it on
        // every path.
        var process = StartPcm(ffmpeg, input, track, graph, standardMonoOrStereo);
        try
        {
            if (!process.Start()) throw new IOException("FFmpeg se ni zagnal.");
        // Cancelling kills the FFmpeg process tree, which ends the pending pipe reads.
        using var stop = token.Register(() => Stop(process));
        var log = new FfmpegAnalysisLog(track.Channels, track.SampleRate);
        // Standard error is read at the same time as standard output, so neither pipe can fill up
        // and stall FFmpeg.
        var readLog = log.ReadAsync(process.StandardError);
        progress?.Report(new(0, null, bounds.Start > 0 ? "Dekodiram do začetka odseka …" : "Dekodiram zvok …", total));
        var accumulator = new WaveformAccumulator(track.Channels, track.SampleRate);
        var lastReport = Stopwatch.GetTimestamp();
        var lastPreview = lastReport;
        // Progress is throttled to about one report per 260 ms, and a waveform preview is added at
        // most every 700 ms once the log has reported the output layout. The fraction is capped at
        // 0.99, so 1 is only reported when the analysis is done. The last argument is false only
        // for a segment that starts after sample zero.
        void ReportProgress()
        {
            if (progress is null || Stopwatch.GetElapsedTime(lastReport).TotalMilliseconds < 260) return;
            var seconds = (double)accumulator.Waveform.Frames / track.SampleRate;
            double? fraction = total is > 0 ? Math.Clamp(seconds / total.Value, 0, .99) : null;
            WavePreview? preview = null;
            if (log.OutputLayout is not null &&
                Stopwatch.GetElapsedTime(lastPreview).TotalMilliseconds >= 700)
            {
                preview = new(accumulator.Waveform.Snapshot(), OutputLayoutNames() ?? Fallback(), track.SampleRate, offset);
                lastPreview = Stopwatch.GetTimestamp();
            }
            progress.Report(new(seconds, fraction, quick ? "Dekodiram predogled …" : "Dekodiram zvok in merim glasnost …", total, preview, scope.Mode != AudioAnalysisMode.Segment || bounds.Start == 0));
            lastReport = Stopwatch.GetTimestamp();
        }
        // Names are used only when the output layout resolves, the input layout was known, and
        // both counts match the track. Otherwise Fallback numbers the channels "Kanal 1" to "Kanal
        // N".
        string[]? OutputLayoutNames() => Names(log.OutputLayout ?? "", layouts) is { } names && knownLayout && names.Length == track.Channels ? names : null;
        string[] Fallback() => [.. Enumerable.Range(1, track.Channels).Select(ch => $"Kanal {ch}")];
        try
        {
            await ReadPcmAsync(process.StandardOutput.BaseStream, track.Channels, accumulator.Add, ReportProgress, token).ConfigureAwait(false);
            progress?.Report(new((double)accumulator.Waveform.Frames / track.SampleRate, null, "Preverjam meritve in pripravljam graf …", total));
            await process.WaitForExitAsync().ConfigureAwait(false);
            await readLog.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
        }
        catch
        {
            Stop(process);
            await process.WaitForExitAsync().ConfigureAwait(false);
            await readLog.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidDataException("FFmpeg ni mogel v celoti dekodirati zahtevanega zvoka.\n" + string.Join("\n", log.Notices.Select(n => n.Detail).Where(d => d is not null)));
        if (accumulator.Waveform.Frames == 0) throw new InvalidDataException("Izbrana sled nima dekodiranih vzorcev.");
        // The output channel count comes from the resolved layout names, or else from a "N
        // channels" description. A mismatch in rate or channel count fails the analysis rather
        // than mislabelling data.
        var outputChannels = Names(log.OutputLayout ?? "", layouts) is { } resolved ? resolved.Length : ReadChannelCount(log.OutputLayout);
        if (log.OutputRate != track.SampleRate || outputChannels != track.Channels)
            throw new InvalidDataException("FFmpeg je vrnil nepričakovano število kanalov ali vzorčno hitrost.");
        // Full mode needs a true-peak value for every channel.
        if (!quick && log.TruePeaks.Any(peak => peak is null))
            throw new InvalidDataException("FFmpeg ni vrnil meritve pravega vrha za vse kanale.");
        var returnedNames = OutputLayoutNames();
        var channelNames = returnedNames ?? Fallback();
        var notices = log.Notices.ToList();
        if (returnedNames is null)
            notices.Add(new(AudioNoticeLevel.Warning, "Razporeditev zvočnikov ni potrjena. Kanalne oznake so zaporedne, programska glasnost ni izračunana."));
        else if (standardMonoOrStereo)
            notices.Add(new(AudioNoticeLevel.Information, "Datoteka brez oznak kanalov se bere po običajni mono oziroma stereo razporeditvi."));
        else if (!inputNames!.SequenceEqual(channelNames))
            notices.Add(new(AudioNoticeLevel.Information, "Oznake kanalov sledijo vrstnemu redu dekodiranega signala."));
        var seconds = (double)accumulator.Waveform.Frames / track.SampleRate;
        // A segment shorter than requested still succeeds, with a warning.
        if (scope.Mode == AudioAnalysisMode.Segment && bounds.End - bounds.Start != accumulator.Waveform.Frames)
            notices.Add(new(AudioNoticeLevel.Warning, "Sled se je končala pred zahtevanim koncem odseka. Prikazan je dejansko dekodirani obseg."));
        // Integrated loudness needs at least one 400 ms gating block. Below 0.4 s a missing value
        // is accepted, but above it a missing value is an error.
        var loudness = measureLoudness && returnedNames is not null ? log.Loudness(seconds) : new(null, null, null, null);
        if (measureLoudness && returnedNames is not null && seconds >= .4 && loudness.IntegratedLufs is null)
            throw new InvalidDataException("FFmpeg ni vrnil veljavne meritve programske glasnosti.");
        var channels = accumulator.Finish(channelNames, log.TruePeaks);
        // Quick mode drops dynamic range per channel, so the average over channels becomes null.
        if (quick) channels = [.. channels.Select(ch => ch with { DynamicRangeDb = null })];
        var dynamicRanges = channels.Where(ch => ch.DynamicRangeDb.HasValue).Select(ch => ch.DynamicRangeDb!.Value).ToArray();
        // Only notices above Information level become warnings, and Detail is preferred over
        // Message. An unconfirmed layout is reported as an empty string.
        var warnings = notices.Where(n => n.Level is not AudioNoticeLevel.Information).Select(n => n.Detail ?? n.Message).ToArray();
        var report = new AudioAnalysisReport(Path.GetFullPath(input), track.Index, track.Codec, track.Profile, returnedNames is null ? "" : log.OutputLayout!,
            track.SampleRate, accumulator.Waveform.Frames, seconds, channels, loudness,
            dynamicRanges.Length == 0 ? null : dynamicRanges.Average(), warnings, scope.Mode, offset,
            notices.ToArray());
        progress?.Report(new(seconds, 1, "Analiza končana", seconds));
        return new(report, accumulator.Waveform);
        }
        finally
        {
            process?.Dispose();
        }
    }

    internal static string SampleGraph(int streamIndex, (long Start, long? End) bounds = default)
    {
        // aformat makes the samples packed float, to match the f32le output. When End is null no
        // trim is applied, even if Start is not zero.
        var graph = $"[0:{streamIndex}]aformat=sample_fmts=flt,";
        // The second trim is given the length, not the absolute end. For example, bounds (48000,
        // 96000) give start_sample=48000 and end_sample=48000. asetpts then rebuilds timestamps
        // from the sample count.
        if (bounds.End is { } end) graph += $"atrim=start_sample={bounds.Start},atrim=end_sample={end - bounds.Start},";
        return graph + "asetpts=N/SR/TB";
    }

    internal static Process StartPcm(string ffmpeg, string input, AudioTrack track, string graph, bool standardMonoOrStereo, double? maxSeconds = null)
    {
        // -xerror with crccheck+explode makes decoding errors stop FFmpeg with a non-zero exit
        // instead of being skipped. -guess_layout_max 2 allows a mono or stereo guess for
        // unlabelled input, and 0 disables guessing.
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-loglevel", "level+info", "-xerror", "-err_detect", "crccheck+explode", "-guess_layout_max", standardMonoOrStereo ? "2" : "0" };
        // drc_scale 0 turns off AC-3 dynamic range compression, so samples reach the output
        // unscaled.
        if (track.Codec is "ac3" or "eac3") arguments.AddRange(["-drc_scale", "0"]);
        arguments.AddRange(["-i", input, "-filter_complex", graph, "-map", "[wave]"]);
        // maxSeconds limits the output duration with -t. Only the [wave] branch is written to
        // stdout, as raw little-endian float.
        if (maxSeconds is { } seconds) arguments.AddRange(["-t", InspectorMedia.Number(seconds)]);
        arguments.AddRange(["-c:a", "pcm_f32le", "-f", "f32le", "pipe:1"]);
        return ProcessRunner.NewProcess(ffmpeg, arguments);
    }
    internal static async Task ReadPcmAsync(
        Stream pcm,
        int channels,
        SampleBlock consume,
        Action chunk,
        CancellationToken token)
    {
        const int sampleCount = 65_536;
        var frameBytes = channels * sizeof(float);
        // The buffer has one extra frame of room, so leftover bytes at its start never use up the
        // space for the next read.
        var buffer = ArrayPool<byte>.Shared.Rent(sampleCount * sizeof(float) + frameBytes);
        var tail = 0;
        try
        {
            // Only whole frames are passed on, and the partial frame is moved to the front. For
            // two channels (8-byte frames), a read of 4100 bytes passes on 4096 bytes and carries
            // 4 bytes forward.
            while (await pcm.ReadAsync(buffer.AsMemory(tail), token).ConfigureAwait(false) is > 0 and var count)
            {
                token.ThrowIfCancellationRequested();
                var available = tail + count;
                var payload = available - available % frameBytes;
                consume(MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, payload)));
                tail = available - payload;
                buffer.AsSpan(payload, tail).CopyTo(buffer);
                chunk();
            }
            // A partial frame left at the end of the stream means the output was cut off, so it is
            // an error.
            if (tail != 0) throw new InvalidDataException("Dekodirani PCM se konča z nepopolnim vzorcem.");
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    internal static async Task<Dictionary<string, string[]>> ReadLayoutsAsync(string ffmpeg, CancellationToken token)
    {
        var (exit, output, _) = await ProcessRunner.CaptureAsync(ffmpeg, ["-hide_banner", "-layouts"], token).ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException("FFmpeg ni mogel podati razporeditev kanalov.");
        var layouts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in output.Split('\n'))
        {
            var match = LayoutLine.Match(line);
            // Names are matched without regard to case. A later line with the same name replaces
            // an earlier one.
            if (match.Success) layouts[match.Groups[1].Value] = match.Groups[2].Value.Split('+');
        }
        return layouts;
    }

    internal static string[]? Names(string layout, Dictionary<string, string[]> layouts)
    {
        // A known layout name wins. Otherwise an explicit channel list is parsed, and anything
        // else gives null.
        if (layouts.TryGetValue(layout.Trim(), out var names)) return names;
        var explicitMatch = ExplicitLayout.Match(layout.Trim());
        return explicitMatch.Success ? explicitMatch.Groups[1].Value.Split('+') : null;
    }

    internal static int? ReadChannelCount(string? layout)
    {
        if (layout is null) return null;
        var match = ChannelCount.Match(layout);
        // Parsing uses the invariant culture. A null layout or a non-matching string gives null.
        return match.Success && int.TryParse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out var count) ? count : null;
    }

    /// <summary>
    /// Kills the whole process tree if it is still running. The two caught exceptions cover a
    /// process that cannot be queried or terminated, so stopping never throws.
    /// </summary>
    internal static void Stop(Process process) { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
}
