/*
 * Decodes one audio track through FFmpeg into raw sample blocks, and also renders short WAV
 * previews and runs other FFmpeg jobs. StreamAsync checks the track, turns a scope or time limit
 * into a sample range, and starts a PCM process. It reads standard output while a log reader
 * parses standard error, then checks the exit code and the reported rate and channel count before
 * returning channel names. Input and AddInput build the shared input arguments, which PreviewAsync
 * reuses, and OutputTemp, Cleanup and Report handle temporary files and throttled progress.
 */
using System.Diagnostics;
using System.Globalization;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal static class InspectorMedia
{
    internal static async Task<string[]> StreamAsync(string ffmpeg, AudioSource source, int rate, AudioAnalysisService.SampleBlock consume, Action? progress, CancellationToken token, double? limitSeconds = null, AudioAnalysisScope? scope = null)
    {
        var track = source.Track;
        if (track.Channels is < 1 or > 64 || track.SampleRate is < 1 or > 768000) throw new InvalidDataException("Nepodprta razporeditev ali vzorčna frekvenca.");
        token.ThrowIfCancellationRequested();
        var layouts = await AudioAnalysisService.ReadLayoutsAsync(ffmpeg, token).ConfigureAwait(false);
        // A scope takes priority; otherwise a limit of 10 seconds at 48000 Hz gives (0, 480000),
        // and no limit gives (0, null) for the whole track.
        var (start, stop) = scope?.Bounds(track.SampleRate) ?? (0L, limitSeconds is { } seconds ? (long?)(seconds * track.SampleRate) : null);
        var graph = AudioAnalysisService.SampleGraph(track.Index, (start, stop));
        if (rate != track.SampleRate) graph += $",aresample={rate}";
        // A duration is passed only when a scope has a finite stop, for example start 48000 and
        // stop 144000 at 48000 Hz give 2.0 seconds.
        using var process = AudioAnalysisService.StartPcm(ffmpeg, source.Path, track, graph + "[wave]", track.Channels <= 2, scope is null ? null : stop is null ? null : (stop.Value - start) / (double)track.SampleRate);
        if (!process.Start()) throw new IOException("FFmpeg se ni zagnal.");
        // Cancelling stops the process, so the pending standard output read can end instead of
        // waiting for more data.
        using var _ = token.Register(() => AudioAnalysisService.Stop(process));
        var log = new FfmpegAnalysisLog(track.Channels, rate);
        // Standard error is drained at the same time as standard output, so neither pipe fills and
        // stalls FFmpeg.
        var logTask = log.ReadAsync(process.StandardError);
        try
        {
            await AudioAnalysisService.ReadPcmAsync(process.StandardOutput.BaseStream, track.Channels, consume, progress, token).ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            await logTask.ConfigureAwait(false);
        }
        finally
        {
            // This runs again after a failed read, so no process is left running and the log task
            // is still awaited.
            AudioAnalysisService.Stop(process);
            await process.WaitForExitAsync().ConfigureAwait(false);
            await logTask.ConfigureAwait(false);
        }
        // This check comes after cleanup, so a stopped process is reported as cancellation rather
        // than as a decoding failure.
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new InvalidDataException("Dekodiranje izbrane sledi ni uspelo. " + string.Join(" ", log.Notices.Select(n => n.Detail)));
        var layout = AudioAnalysisService.Names(log.OutputLayout ?? "", layouts);
        // The channel count comes from the matched layout names, or is parsed from the raw layout
        // string when no names matched.
        if (log.OutputRate != rate || (layout != null ? layout.Length : AudioAnalysisService.ReadChannelCount(log.OutputLayout)) != track.Channels) throw new InvalidDataException("Nepričakovano število kanalov ali vzorčna frekvenca.");
        return layout ?? Enumerable.Range(1, track.Channels).Select(ch => $"Kanal {ch}").ToArray();
    }

    internal static async Task RunAsync(string ffmpeg, IEnumerable<string> arguments, CancellationToken token)
    {
        var result = await ProcessRunner.CaptureAsync(ffmpeg, arguments, token).ConfigureAwait(false);
        if (result.Code != 0) throw new InvalidDataException("FFmpeg ni dokončal opravila. " + result.Error.Trim());
    }

    internal static List<string> Input(AudioSource source)
    {
        var args = new List<string> { "-hide_banner", "-v", "error", "-nostdin", "-xerror", "-err_detect", "crccheck+explode" };
        AddInput(args, source);
        return args;
    }

    internal static void AddInput(List<string> args, AudioSource source)
    {
        // Layout guessing is allowed only for mono or stereo tracks and is turned off for
        // multichannel tracks.
        args.AddRange(["-guess_layout_max", source.Track.Channels <= 2 ? "2" : "0"]);
        // For AC-3 and E-AC-3 input, a dynamic range compression scale of zero decodes without
        // compression.
        if (source.Track.Codec is "ac3" or "eac3") args.AddRange(["-drc_scale", "0"]);
        args.AddRange(["-i", source.Path]);
    }

    internal static async Task PreviewAsync(string ffmpeg, AudioSource source, double start, double end, int? channel, string output, CancellationToken token)
    {
        if (channel is { } ch && (ch < 0 || ch >= source.Track.Channels)) throw new ArgumentException("Izberi veljaven kanal.");
        // The preview is capped at 45 seconds, so start 10 with end 100 becomes 10 to 55.
        var (startSample, endSample) = new AudioAnalysisScope(AudioAnalysisMode.Segment, start, Math.Min(end, start + 45)).Bounds(source.Track.SampleRate);
        var args = Input(source);
        args.AddRange(["-filter_complex", PreviewGraph(source, (startSample, endSample), channel) + "[preview]", "-map", "[preview]", "-c:a", "pcm_s16le", "-f", "wav", output]);
        await RunAsync(ffmpeg, args, token).ConfigureAwait(false);
        // An output of 80 bytes or less is treated as carrying no samples.
        if (new FileInfo(output).Length <= 80) throw new InvalidDataException("Odsek ne vsebuje zvoka.");
    }

    internal static string PreviewGraph(AudioSource source, (long Start, long? End) range, int? channel = null)
    {
        var graph = AudioAnalysisService.SampleGraph(source.Track.Index, range);
        // The zero-based channel index picks one source channel as mono output.
        if (channel is { } ch) return graph + $",pan=mono|c0=c{ch}";
        return source.Track.Channels == 2 ? graph : graph + ",aformat=channel_layouts=stereo";
    }

    /// <summary>
    /// The invariant culture keeps a decimal point, with up to nine decimals and trailing zeros
    /// dropped, so 2.0 becomes "2".
    /// </summary>
    internal static string Number(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    internal static string OutputTemp(string target, params string[] inputs)
    {
        var path = Path.GetFullPath(target);
        // Full paths are compared without regard to case, so the output can never overwrite an
        // input.
        if (inputs.Any(source => path.Equals(Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))) throw new IOException("Izberi novo izhodno datoteko. Izvirnik mora ostati nedotaknjen.");
        if (File.Exists(path)) throw new IOException("Izhodna datoteka že obstaja. Izberi novo ime.");
        return Path.Combine(Path.GetDirectoryName(path)!, $".fps-{Guid.NewGuid():N}.tmp");
    }

    internal static void Cleanup(string path)
    {
        // Only I/O and access errors are swallowed, and any other exception still propagates.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal static void Report(IProgress<double>? progress, double seconds, ref long last)
    {
        // Here last is a Stopwatch timestamp, and it advances only when a report is sent, so
        // updates come at least 300 ms apart.
        if (progress is null || Stopwatch.GetElapsedTime(last).TotalMilliseconds < 300) return;
        progress.Report(seconds);
        last = Stopwatch.GetTimestamp();
    }
}
