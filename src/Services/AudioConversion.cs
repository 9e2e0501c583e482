/*
 * Extracts one audio track from a media file with FFmpeg. It can copy the encoded stream
 * unchanged, or re-encode it to AC-3 with an optional tempo change between frame rates.
 * ProcessAsync validates the job and writes to a hidden temporary file next to the output. It then
 * runs either the surround encoder or the FFmpeg command built by RunLegacyAsync, checks the
 * result with FFprobe and, for copies, compares SHA-256 hashes of the encoded payload. Only after
 * these checks pass is the file moved into place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FpsAudioDemux.Models;
using TaskStatus = FpsAudioDemux.Models.TaskStatus;

namespace FpsAudioDemux.Services;

public static class AudioConversion
{
    /// <summary>
    /// Bitrates in kbps allowed by AC-3, in ascending order; every value SuggestedBitrate returns
    /// is taken from this list.
    /// </summary>
    public static readonly int[] Ac3Rates = { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 448, 512, 576, 640 };

    public static int SuggestedBitrate(AudioTrack track, int targetChannels)
    {
        // Non-AC-3 sources get a fixed rate by target channel count: 6 or more give 640, 3 to 5
        // give 384, stereo gives 224 and mono gives 192.
        if (!IsAc3Source(track))
        {
            return targetChannels >= 6 ? 640 : targetChannels >= 3 ? 384 : targetChannels == 2 ? 224 : 192;
        }

        // AC-3 source whose bitrate is unknown or not positive.
        if (track.Bitrate is not > 0)
        {
            return targetChannels >= 6 ? 640 : targetChannels >= 3 ? 384 : 256;
        }

        // The source bitrate is in bits per second, so it is divided by 1000 and clamped to the
        // AC-3 range. The largest listed rate not above it is then chosen: 200000 bps becomes 200,
        // which selects 192.
        int kbps = (int)Math.Clamp(track.Bitrate.Value / 1000L, 32L, 640L);
        return Ac3Rates.Where(r => r <= kbps).DefaultIfEmpty(targetChannels >= 6 ? 384 : 192).Max();
    }

    internal static bool IsAc3Source(AudioTrack track) => string.Equals(track.Codec, "ac3", StringComparison.OrdinalIgnoreCase);

    public static string ExtractExtension(AudioTrack track) => AudioExport.Default(track).Extension;

    public static string ExtractExtension(string codec, string profile = "") => ExtractExtension(new AudioTrack { Codec = codec, Profile = profile });

    /// <summary>
    /// AC-3 accepts only 32, 44.1 and 48 kHz, so any other source rate, such as 96000, is resampled
    /// to 48000.
    /// </summary>
    internal static int Ac3SampleRate(AudioTrack track) => track.SampleRate is 32000 or 44100 or 48000 ? track.SampleRate : 48000;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, and the pattern drops trailing
    /// zeros, so a tempo of 1.04 yields atempo=1.04.
    /// </summary>
    internal static string TempoFilter(FpsChoice fps) => "atempo=" + fps.Tempo.ToString("0.############", CultureInfo.InvariantCulture);

    public static async Task<ConversionResult> ProcessAsync(string ffmpeg, string ffprobe, ConversionJob job, IProgress<TaskStatus> progress, CancellationToken token)
    {
        var total = Stopwatch.StartNew();
        token.ThrowIfCancellationRequested();
        // Full paths are compared case-insensitively so the output can never point at the input,
        // because the final move overwrites its target.
        if (string.Equals(Path.GetFullPath(job.Input), Path.GetFullPath(job.Output), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Izvirne datoteke ni dovoljeno prepisati.");
        if (!File.Exists(job.Input))
            throw new FileNotFoundException("Izvorna datoteka ne obstaja.", job.Input);

        // Copies keep the source codec and take the container from the output extension;
        // re-encoded jobs always produce raw AC-3.
        AudioExportFormat export = job.Copy ? AudioExport.ForOutput(job.Track, Path.GetExtension(job.Output)) : new AudioExportFormat(".ac3", "ac3", "");
        string extension = export.Extension;
        // The output name must carry exactly the extension of the chosen format.
        if (!string.Equals(Path.GetExtension(job.Output), extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Nepričakovana končnica izhodne datoteke.");
        string directory = Path.GetDirectoryName(job.Output) ?? throw new InvalidOperationException("Izhodna mapa manjka.");
        // The temporary file sits in the output folder so the final File.Move stays within one
        // directory. A random GUID keeps parallel jobs from colliding.
        string temporary = Path.Combine(directory, ".fps-" + Guid.NewGuid().ToString("N") + extension);
        // Sidecar file into which FFmpeg writes the source payload hash during a copy.
        string sourceHashFile = temporary + ".sha256";
        // Re-encoding shortens or stretches the track by the tempo factor, so 100 s at tempo 1.04
        // is expected to last about 96.15 s. Copies keep the source length, and an unknown
        // duration gives null.
        double? expectedDuration = job.Track.DurationSeconds is > 0 ? job.Track.DurationSeconds.Value / (job.Copy ? 1.0 : job.Fps.Tempo) : null;
        bool protectedSurround = Ac3SurroundConversion.AppliesTo(job);
        try
        {
            progress.Report(new(0, "Priprava postopka", $"Čas · Priprava: {total.Elapsed.TotalSeconds:0.000} s. Izhod {extension}, muxer {export.Muxer}."));
            bool fpsChanges = !job.Copy && job.Fps.ChangesFps;
            string? fpsDirection = fpsChanges ? FormattableString.Invariant($"{job.Fps.From:0.000} → {job.Fps.To:0.000}") : null;
            string fpsMessage = fpsDirection is null
                ? job.Copy ? "FPS · brez spremembe pri izvozu izvirnega zvoka." : "FPS · brez spremembe (smer ni izbrana)."
                : FormattableString.Invariant($"FPS · izvor {job.Fps.From:0.000}, cilj {job.Fps.To:0.000} · smer {fpsDirection}.");
            progress.Report(new TaskStatus(0, "Priprava postopka", fpsMessage));
            if (job.Copy && export.Notice.Length > 0)
                progress.Report(new TaskStatus(0, "Priprava izvoza", export.Notice));
            var phase = Stopwatch.StartNew();
            ConversionResult result = default;
            if (protectedSurround)
            {
                result = await Ac3SurroundConversion.EncodeAsync(ffmpeg, job, temporary, progress, total, token);
            }
            else
            {
                progress.Report(new TaskStatus(0, "0 %", $"Sled 0:{job.Track.Index} · {job.Track.CodecDisplay} · {job.Track.Channels} kanalov", ProgressPhase.Processing, TimeSpan.Zero));
                await RunLegacyAsync(ffmpeg, job, export, temporary, sourceHashFile, expectedDuration, progress, token);
            }
            progress.Report(new TaskStatus(0.99, "Preverjanje rezultata", $"Čas · Izvoz/obdelava FFmpeg: {phase.Elapsed.TotalSeconds:0.000} s" + (job.Copy ? " (vključuje SHA-256 izvora v istem branju)." : "."), ProgressPhase.Verification, total.Elapsed));
            phase.Restart();
            // Passes the job's channel count, bitrate and expected duration to the FFprobe check
            // before anything is saved; the surround path also passes its fixed output layout.
            await MediaProbe.VerifyAsync(ffprobe, temporary, job.Track, job.Copy, job.Channels.Count, job.BitrateKbps, expectedDuration, token, protectedSurround ? Ac3SurroundConversion.OutputLayout : null);
            progress.Report(new TaskStatus(0.99, "Preverjanje rezultata", $"Čas · Končni FFprobe: {phase.Elapsed.TotalSeconds:0.000} s.", ProgressPhase.Verification, total.Elapsed));
            if (!job.Copy)
            {
                string actualFps = fpsDirection is null ? "Zvok je obdelan brez spremembe FPS." : $"Uporabljena sprememba {fpsDirection} FPS.";
                progress.Report(new TaskStatus(0.99, "Izhod preverjen", $"FPS · {actualFps} Preverjanje izhodne datoteke s FFprobe je uspelo.", ProgressPhase.Verification, total.Elapsed));
            }

            if (job.Copy)
            {
                phase.Restart();
                progress.Report(new(null, "Preverjam zvočne podatke ...", "Primerjam SHA-256 kodiranih podatkov; brez dekodiranja ali odstranitve HD razširitve.", ProgressPhase.Verification, total.Elapsed));
                // The source hash was written by the same FFmpeg run that produced the copy, so
                // the input was read only once.
                string sourceHash = MediaProbe.ParsePayloadHash(await File.ReadAllTextAsync(sourceHashFile, token));
                string copiedHash = await MediaProbe.CopiedPayloadHashAsync(ffmpeg, temporary, 0, token, job.Track.Codec);
                // Any difference aborts before the move, and the finally block then removes the
                // temporary file.
                if (sourceHash != copiedHash)
                    throw new InvalidOperationException("Kodirani zvočni podatki se po izvozu ne ujemajo. Izhod ni shranjen.");
                progress.Report(new(0.99, "Zvočni podatki preverjeni", $"Čas · Celovitost izhoda: {phase.Elapsed.TotalSeconds:0.000} s. SHA-256: {copiedHash}" + (job.Track.Codec == "aac" ? " (AAC brez ovoja ADTS)." : "."), ProgressPhase.Verification, total.Elapsed));
                if (job.Track.IsDts && string.IsNullOrWhiteSpace(job.Track.Profile))
                    progress.Report(new TaskStatus(0.99, "DTS paketi preverjeni", "FFprobe izvornega profila ne podaja; profil ni potrjen, zvočni podatki pa so enaki.", ProgressPhase.Verification, total.Elapsed));
            }

            // Last cancellation point; after the move the output is final.
            token.ThrowIfCancellationRequested();
            phase.Restart();
            // An existing output is replaced only here, after every check has passed.
            File.Move(temporary, job.Output, overwrite: true);
            progress.Report(new(0.99, "Shranjeno", $"Čas · Dokončno shranjevanje: {phase.Elapsed.TotalSeconds:0.000} s.", ProgressPhase.Verification, total.Elapsed));
            progress.Report(new(1, "100 % · Končano", "Končano 100 % · Preverjena datoteka: " + job.Output, ProgressPhase.Completed, total.Elapsed));
            return result;
        }
        finally
        {
            // Cleanup also runs on success. After a successful move the temporary file no longer
            // exists, so only the hash file remains to delete. Delete errors are ignored so they
            // cannot replace the exception being thrown.
            foreach (string path in new[] { temporary, sourceHashFile })
                try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    private static async Task RunLegacyAsync(string ffmpeg, ConversionJob job, AudioExportFormat export, string temporary, string sourceHashFile, double? expectedDuration, IProgress<TaskStatus> progress, CancellationToken token)
    {
        // With -loglevel error, stderr carries only errors, which become the failure message.
        var arguments = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-stats_period", "0.3", "-i", job.Input, "-map", $"0:{job.Track.Index}", "-vn", "-sn", "-dn" };
        if (job.Copy) arguments.AddRange(["-c:a", "copy"]);
        else
        {
            if (job.Fps.ChangesFps) arguments.AddRange(["-af", TempoFilter(job.Fps)]);
            // A downmix is requested when the channel count changes or the source has more than
            // six channels, and the target layout is named explicitly.
            if (job.Channels.Count != job.Track.Channels || job.Track.Channels > 6)
                arguments.AddRange(["-ac", job.Channels.Count.ToString(CultureInfo.InvariantCulture), "-channel_layout", job.Channels.Layout]);
            arguments.AddRange(["-c:a", "ac3", "-b:a", job.BitrateKbps.ToString(CultureInfo.InvariantCulture) + "k", "-ar", Ac3SampleRate(job.Track).ToString(CultureInfo.InvariantCulture)]);
        }
        // RF64 lets WAV output grow past the size limit of standard WAV headers.
        if (export.Muxer == "wav") arguments.AddRange(["-rf64", "auto"]);
        if (job.Copy && export.Muxer == "mp3") arguments.AddRange(["-write_xing", "0"]);
        // FFmpeg options placed before a file name apply to that output. -progress pipe:1 sends
        // key=value progress lines to stdout.
        arguments.AddRange(["-f", export.Muxer, "-progress", "pipe:1", "-nostats", temporary]);
        // For copies, a second output in the same command maps the track again into FFmpeg's hash
        // muxer, giving the source SHA-256 from the same read.
        if (job.Copy)
            arguments.AddRange(["-map", $"0:{job.Track.Index}", "-vn", "-sn", "-dn", "-c:a", "copy"]);
        // This applies only to the hash output, removing AAC's ADTS wrapping so the hash covers
        // just the payload.
        if (job.Copy && job.Track.Codec == "aac")
            arguments.AddRange(["-bsf:a", "aac_adtstoasc"]);
        if (job.Copy)
            arguments.AddRange(["-f", "hash", "-hash", "sha256", sourceHashFile]);
        using var process = ProcessRunner.NewProcess(ffmpeg, arguments);
        if (!process.Start()) throw new InvalidOperationException("FFmpeg se ni zagnal.");
        // Cancellation kills FFmpeg and its child processes; errors from a process that has
        // already exited are ignored.
        using var cancellation = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch { } });
        // Stderr is drained concurrently so a full pipe cannot stall FFmpeg while stdout is being
        // read.
        var errors = process.StandardError.ReadToEndAsync();
        var conversionProgress = new ConversionProgress(expectedDuration);
        string? line;
        // Each out_time= line is parsed as a TimeSpan after its nine-character prefix and reported
        // as progress against the expected duration.
        while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            if (line.StartsWith("out_time=", StringComparison.Ordinal)
                && TimeSpan.TryParse(line[9..], CultureInfo.InvariantCulture, out var outputTime))
                progress.Report(conversionProgress.Update(outputTime));
        await process.WaitForExitAsync();
        string error = await errors;
        // This is checked before the exit code so a killed process reports cancellation rather
        // than an FFmpeg error.
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new InvalidOperationException("FFmpeg: " + error.Trim());
    }
}
