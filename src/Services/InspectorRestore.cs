/*
 * Builds a repaired WAV copy of an audio track by muting, cutting or replacing one frame range, or
 * rebuilding front channels from rear ones, using ffmpeg filter graphs. ExportAsync checks the
 * plan against frame counts that CountAsync gets by decoding, and turns it into an Edit with
 * Prepare. It then renders the untouched and edited ranges with RenderAsync, joins them with the
 * concat demuxer, and re-probes and re-decodes the result before moving it into place.
 * PreviewAsync reuses Prepare and RenderAsync on at most 45 seconds of the range and writes 16-bit
 * PCM.
 */
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal static class InspectorRestore
{
    /// <summary>
    /// Throws ArgumentException or InvalidDataException for any plan that does not fit the decoded
    /// track, before or after rendering, so a failed check never leaves a file at output.
    /// </summary>
    internal static async Task<RestoreResult> ExportAsync(
        string ffmpeg,
        string ffprobe,
        AudioSource input,
        RestorePlan plan,
        string output,
        IProgress<string> progress,
        CancellationToken token)
    {
        if (!Path.GetExtension(output).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Audio Inspector izvozi PCM s končnico .wav.");
        // Every render writes to temp or to files named from it, and only the fully verified
        // result is moved to output.
        var temp = InspectorMedia.OutputTemp(output, [input.Path, plan.Reference?.Path ?? input.Path]);
        var rate = input.Track.SampleRate;
        var count = input.Track.Channels;
        // A single channel may only be chosen for Mute, and its index must lie within the track's
        // channel count.
        if (plan.Channel is { } selected && (plan.Action != RestoreAction.Mute || selected < 0 || selected >= count))
            throw new ArgumentException("Posamezen kanal lahko izbereš pri utišanju.");
        // Converts the plan's seconds to sample-frame indices with the same scope logic used for
        // analysis, so the segment end is relied on to be present.
        var (start, nullableEnd) = new AudioAnalysisScope(AudioAnalysisMode.Segment, plan.Start, plan.End).Bounds(rate);
        var end = nullableEnd!.Value;
        if (plan.Action == RestoreAction.CutIntroduction && start != 0)
            throw new ArgumentException("Odstranitev uvoda mora segati od začetka sledi.");
        progress?.Report("Merim izvorno trajanje po vzorcih …");
        // The true length comes from decoding every sample rather than from container metadata,
        // and all later bounds and the final check rely on it.
        var original = await CountAsync(ffmpeg, input, token).ConfigureAwait(false);
        if (end > original.Frames || (plan.Action == RestoreAction.CutIntroduction && end == original.Frames))
            throw new ArgumentException("Odsek mora ležati znotraj zvočne sledi, po rezu pa mora ostati zvok.");
        // A label beginning with "Kanal " marks a channel whose position is unknown, and the edits
        // address channels by layout label.
        if (original.Labels.Any(label => label.StartsWith("Kanal ", StringComparison.Ordinal)))
            throw new InvalidDataException("Razporeditev kanalov ni potrjena. Obnova zahteva znano razporeditev.");
        var edit = Prepare(plan, start, end, rate, original.Labels);
        long referenceStart = 0;
        AudioSource? reference = null;
        if (plan.Action == RestoreAction.Replace)
        {
            reference = plan.Reference ?? throw new ArgumentException("Za zamenjavo izberi časovno poravnano čisto sled.");
            if (reference.Track.SampleRate != rate || reference.Track.Channels != count)
                throw new ArgumentException("Referenca mora imeti enako vzorčno frekvenco in število kanalov.");
            // The reference offset goes through the same Bounds rounding as the segment, and only
            // its start frame is used.
            referenceStart = new AudioAnalysisScope(AudioAnalysisMode.Segment, plan.ReferenceStart, plan.ReferenceStart + (double)(end - start) / rate).Bounds(rate).Start;
            progress?.Report("Preverjam čisto referenčno sled …");
            var referenceCount = await CountAsync(ffmpeg, reference, token).ConfigureAwait(false);
            // The reference must list the same labels in the same order and hold at least end −
            // start frames from referenceStart.
            if (!original.Labels.SequenceEqual(referenceCount.Labels) || referenceCount.Frames - referenceStart < end - start)
                throw new ArgumentException("Referenca nima enake razporeditve ali dovolj vzorcev od izbranega začetka.");
        }
        // Splits the track into contiguous frame ranges; e.g. a Mute over 48000–96000 of 480000
        // frames gives (0,48000), (48000,96000 edited) and (96000,480000), while CutIntroduction
        // leaves out the edited range, so that range is dropped.
        var parts = new List<(long Start, long End, bool Edited)>();
        if (start > 0) parts.Add((0, start, false));
        if (plan.Action != RestoreAction.CutIntroduction) parts.Add((start, end, true));
        if (end < original.Frames) parts.Add((end, original.Frames, false));
        List<string> staging = [];
        try
        {
            progress?.Report("Izdelujem novo datoteko WAV …");
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // With a single range, that range is rendered straight to temp; otherwise each
                // range gets its own numbered staging file for the concat step.
                var file = parts.Count == 1 ? temp : temp + $"-{i}.wav";
                if (parts.Count > 1) staging.Add(file);
                await RenderAsync(ffmpeg, input, part.Start, part.End, part.Edited ? edit : null, part.Edited ? reference : null, referenceStart, file, false, null, token).ConfigureAwait(false);
            }
            if (parts.Count > 1)
            {
                var list = temp + ".ffconcat";
                // Entries use bare file names, which resolve beside the list file because the
                // staging files share temp's directory, and any single quote is closed, escaped
                // and reopened as ffconcat quoting needs.
                var text = "ffconcat version 1.0\n" + string.Join("\n", staging.Select(file => "file '" + Path.GetFileName(file).Replace("'", "'\\''") + "'"));
                staging.Add(list);
                await File.WriteAllTextAsync(list, text, token).ConfigureAwait(false);
                // Copies the PCM streams without re-encoding, and -rf64 auto switches to RF64 when
                // the joined file outgrows a plain WAV header.
                await InspectorMedia.RunAsync(ffmpeg, ["-v", "error", "-nostdin", "-xerror", "-f", "concat", "-safe", "0", "-i", list, "-map", "0:a:0", "-c:a", "copy", "-rf64", "auto", "-f", "wav", temp], token).ConfigureAwait(false);
            }
            progress?.Report("Preverjam dekodiranje, kanale in trajanje …");
            var probe = await MediaProbe.ReadAsync(ffprobe, temp, token).ConfigureAwait(false);
            var track = probe.Tracks.Single();
            // The export must come back as 32-bit float PCM with the source's channel count and
            // sample rate.
            if (track.Codec != "pcm_f32le" || track.Channels != count || track.SampleRate != rate)
                throw new InvalidDataException("Izhod nima pričakovanega formata PCM, frekvence ali števila kanalov.");
            var actual = await CountAsync(ffmpeg, new(temp, track), token, verifySamples: true).ConfigureAwait(false);
            // Only CutIntroduction changes the length; e.g. cutting 0–96000 from 480000 frames
            // expects 384000.
            var expected = original.Frames - (plan.Action == RestoreAction.CutIntroduction ? end - start : 0);
            if (actual.Frames != expected || !actual.Labels.SequenceEqual(original.Labels))
                throw new InvalidDataException("Izhod ne ohranja pričakovanega trajanja po vzorcih ali razporeditve kanalov.");
            // This is the last cancellation point, because once the file is moved the export
            // counts as done.
            token.ThrowIfCancellationRequested();
            File.Move(temp, output);
            var action = plan.Action switch
            {
                RestoreAction.Mute => "Utišanje",
                RestoreAction.CutIntroduction => "Odstranitev uvoda",
                RestoreAction.Replace => "Zamenjava s čisto referenco",
                RestoreAction.RearReplacement => "Zamenjava s prostorskima kanaloma",
                _ => "Ohranitev nepoškodovanih kanalov"
            };
            var report = $"{action} · {AudioAnalysisTime.Format((double)start / rate)}–{AudioAnalysisTime.Format((double)end / rate)}\n" +
                $"Vir {input.Path}\nIzhod {output}\n" +
                $"Kanali {string.Join(", ", actual.Labels)} · {rate:N0} Hz · WAV PCM 32-bit float\n" +
                $"Preverjeno trajanje {original.Frames:N0} → {actual.Frames:N0} vzorčnih okvirjev.\n" +
                $"Poseg · {Describe(plan, original.Labels)}\n" +
                (reference is null ? "" : $"Čista referenca {reference.Path} od {AudioAnalysisTime.Format((double)referenceStart / rate)}.\n") +
                (expected != original.Frames ? "Odstranitev uvoda premakne preostali zvok naprej za dolžino reza. Pri združevanju z videom uskladi začetek." : "Dolžina in položaj zvoka zunaj posega sta ohranjena.");
            return new(Path.GetFullPath(output), track, original.Frames, actual.Frames, report);
        }
        finally
        {
            // Runs on success and failure alike, removing the segment files, the concat list and
            // any temp left behind.
            foreach (var file in staging) InspectorMedia.Cleanup(file);
            InspectorMedia.Cleanup(temp);
        }
    }

    /// <summary>
    /// Replace reports gain with an explicit sign and the fade in milliseconds; RearReplacement
    /// lists each filled target as "FL ← SL"; the other actions list the labels of the affected
    /// channels.
    /// </summary>
    internal static string Describe(RestorePlan plan, string[] labels)
    {
        return plan.Action switch
        {
            RestoreAction.Replace => $"Vsi kanali · raven {plan.GainDb:+0.##;-0.##;0} dB · prehod {plan.FadeSeconds * 1000:0.##} ms",
            RestoreAction.RearReplacement => string.Join(", ",
                new (string Target, int? Source)[] { ("FL", plan.LeftRear), ("FR", plan.RightRear) }
                    .Where(pair => pair.Source is not null)
                    .Select(pair => $"{pair.Target} ← {labels[pair.Source!.Value]}")) +
                    $" · raven {plan.GainDb:+0.##;-0.##;0} dB · prehod {plan.FadeSeconds * 1000:0.##} ms",
            _ => string.Join(", ", SelectedChannels(plan, labels.Length).Select(index => labels[index]))
        };
    }

    /// <summary>
    /// Chooses an explicit channel list first, then the single Channel, and otherwise every index
    /// from 0 to count − 1.
    /// </summary>
    private static int[] SelectedChannels(RestorePlan plan, int count) =>
        plan.Channels ?? (plan.Channel is { } selected ? new[] { selected } : Enumerable.Range(0, count).ToArray());

    /// <summary>
    /// Checks gain (−30 to +12 dB) and fade (0 to 250 ms) and resolves channel targets into the
    /// Edit that RenderAsync turns into aeval expressions.
    /// </summary>
    private static Edit Prepare(RestorePlan plan, long start, long end, int rate, string[] labels)
    {
        if (!double.IsFinite(plan.GainDb) || plan.GainDb is < -30 or > 12 || !double.IsFinite(plan.FadeSeconds) || plan.FadeSeconds is < 0 or > .25)
            throw new ArgumentException("Raven mora biti med −30 in +12 dB, prehod pa med 0 in 250 ms.");
        // Only Mute and PreserveGoodChannels carry muted indices, and for them an empty or
        // out-of-range selection throws.
        var muted = plan.Action is RestoreAction.Mute or RestoreAction.PreserveGoodChannels ? SelectedChannels(plan, labels.Length) : Array.Empty<int>();
        if (muted.Any(channel => channel < 0 || channel >= labels.Length) || (plan.Action is RestoreAction.Mute or RestoreAction.PreserveGoodChannels && muted.Length == 0))
            throw new ArgumentException("Označi vsaj en veljaven kanal za utišanje.");
        var rear = new Dictionary<int, int>();
        if (plan.Action == RestoreAction.RearReplacement)
        {
            // Each front target may only take a source labelled as the matching side or back
            // channel, and its index is looked up in the actual layout.
            Add(plan.LeftRear, "FL", "SL", "BL");
            Add(plan.RightRear, "FR", "SR", "BR");
            if (rear.Count == 0) throw new ArgumentException("Izberi prostorski vir za FL ali FR.");
            void Add(int? channel, string target, string side, string back)
            {
                if (channel is not { } selected) return;
                var index = Array.IndexOf(labels, target);
                if (index < 0 || selected < 0 || selected >= labels.Length || labels[selected] != side && labels[selected] != back)
                    throw new ArgumentException($"Za {target} izberi {side} ali {back} iz dejanske razporeditve sledi.");
                rear.Add(index, selected);
            }
        }
        // The fade is capped at half the segment; e.g. at 48000 Hz a 10 ms fade gives 480 frames,
        // and a 48000-frame segment keeps that because (48000 − 1) / 2 = 23999.
        var fade = Math.Min((end - start - 1) / 2, (long)Math.Round(plan.FadeSeconds * rate));
        // The envelope rises from 0 at both segment edges to 1 after fade frames, e.g. 0.5 at n =
        // 240 with a fade of 480; a zero fade makes the edit apply at full strength throughout.
        var envelope = fade > 0 ? $"clip(min(n,{end - start - 1}-n)/{fade},0,1)" : "1";
        // Gain is turned from decibels to a linear factor; −6 dB gives about 0.501.
        return new(labels.Length, envelope, Math.Pow(10, plan.GainDb / 20), muted, rear);
    }

    /// <summary>
    /// The envelope is computed over the full segment, so a truncated preview plays the same
    /// fade-in and levels as the export.
    /// </summary>
    internal static async Task PreviewAsync(string ffmpeg, AudioSource input, RestorePlan plan, string output, CancellationToken token, int? channel = null)
    {
        var rate = input.Track.SampleRate;
        if (channel is { } selected && (selected < 0 || selected >= input.Track.Channels)) throw new ArgumentException("Izberi veljaven kanal za predogled.");
        var (start, nullableEnd) = new AudioAnalysisScope(AudioAnalysisMode.Segment, plan.Start, plan.End).Bounds(rate);
        var end = nullableEnd!.Value;
        // e.g. at 48000 Hz the preview stops 2160000 frames after start, or at the segment end if
        // that comes first.
        var previewEnd = Math.Min(end, start + 45 * rate);
        // Passes StreamAsync a limit of the preview end plus 0.05 s, so the check covers only what
        // the preview needs.
        var original = await CountAsync(ffmpeg, input, token, (double)previewEnd / rate + .05).ConfigureAwait(false);
        if (original.Frames < previewEnd || original.Labels.Any(label => label.StartsWith("Kanal ", StringComparison.Ordinal)))
            throw new InvalidDataException("Odsek ali razporeditev kanalov za predogled ni potrjena.");
        var edit = Prepare(plan, start, end, rate, original.Labels);
        long referenceStart = 0;
        if (plan.Action == RestoreAction.Replace)
        {
            var reference = plan.Reference ?? throw new ArgumentException("Izberi čisto referenco.");
            if (reference.Track.SampleRate != rate || reference.Track.Channels != input.Track.Channels)
                throw new ArgumentException("Referenca mora imeti enako vzorčno frekvenco in število kanalov.");
            referenceStart = new AudioAnalysisScope(AudioAnalysisMode.Segment, plan.ReferenceStart, plan.ReferenceStart + (double)(end - start) / rate).Bounds(rate).Start;
            var referenceCount = await CountAsync(ffmpeg, reference, token, (double)(referenceStart + previewEnd - start) / rate + .05).ConfigureAwait(false);
            if (!original.Labels.SequenceEqual(referenceCount.Labels) || referenceCount.Frames - referenceStart < previewEnd - start)
                throw new ArgumentException("Referenca nima enake razporeditve ali dovolj vzorcev za predogled.");
        }
        await RenderAsync(ffmpeg, input, start, previewEnd, edit, plan.Action == RestoreAction.Replace ? plan.Reference : null, referenceStart, output, true, channel, token).ConfigureAwait(false);
        // A file of 80 bytes or less is treated as holding no audio.
        if (new FileInfo(output).Length <= 80) throw new InvalidDataException("Predogled je prazen.");
    }

    /// <summary>
    /// Renders frames start to end of the input's track, applying the edit when one is given, to
    /// WAV at output: float PCM for export, or 16-bit PCM for preview.
    /// </summary>
    private static async Task RenderAsync(string ffmpeg, AudioSource input, long start, long end, Edit? edit, AudioSource? reference, long referenceStart, string output, bool preview, int? channel, CancellationToken token)
    {
        var args = InspectorMedia.Input(input);
        var graph = AudioAnalysisService.SampleGraph(input.Track.Index, (start, end));
        if (edit is not null)
        {
            var gain = InspectorMedia.Number(edit.Gain);
            // Hold fades the original out under the envelope, and Mute applies Hold only to listed
            // channels, which dips them to silence inside the fades.
            string Hold(int c) => $"val({c})*(1-{edit.Mix})";
            string Mute(int c) => Array.IndexOf(edit.Muted, c) < 0 ? $"val({c})" : Hold(c);
            // A front target becomes its own signal faded out plus the chosen rear source, scaled
            // by the gain, faded in.
            string Rear(int c) => edit.Rear.TryGetValue(c, out var source) ? $"val({c})*(1-{edit.Mix})+val({source})*{gain}*{edit.Mix}" : $"val({c})";
            string Replacement(int c) => $"val({c})*{gain}*{edit.Mix}";
            // Builds one aeval expression per channel, joined with "|" and keeping the input
            // layout.
            string Write(Func<int, string> expression) => ",aeval=exprs='" + string.Join("|", Enumerable.Range(0, edit.Count).Select(expression)) + "':c=same";
            if (reference is not null)
            {
                InspectorMedia.AddInput(args, reference);
                // Reuses the sample-range graph for the reference range of equal length, replacing
                // its leading input label with the second input's stream.
                var referenceGraph = $"[1:{reference.Track.Index}]" + AudioAnalysisService.SampleGraph(reference.Track.Index, (referenceStart, referenceStart + end - start)).Split(']', 2)[1];
                // The faded-out original and the gained, faded-in reference are summed without
                // normalisation, which forms the crossfade; shortest duration keeps the output to
                // the shorter stream.
                graph += Write(Hold) + "[original];" + referenceGraph + Write(Replacement) + "[clean];[original][clean]amix=inputs=2:normalize=0:duration=shortest";
            }
            else if (edit.Rear.Count > 0) graph += Write(Rear);
            else if (edit.Muted.Length > 0) graph += Write(Mute);
        }
        if (preview) graph += ",aformat=sample_fmts=flt";
        if (channel is { } selected) graph += $",pan=mono|c0=c{selected}";
        else if (preview && input.Track.Channels != 2) graph += ",aformat=channel_layouts=stereo";
        args.AddRange(["-filter_complex", graph + "[part]", "-map", "[part]", "-c:a", preview ? "pcm_s16le" : "pcm_f32le", "-rf64", "auto", "-f", "wav", output]);
        await InspectorMedia.RunAsync(ffmpeg, args, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Count is the number of channels, Mix the envelope expression, Gain the linear factor, Muted
    /// the indices to silence and Rear the map from front-target index to rear-source index.
    /// </summary>
    private sealed record Edit(int Count, string Mix, double Gain, int[] Muted, Dictionary<int, int> Rear);

    /// <summary>
    /// Decodes the source through StreamAsync and returns the total sample frames and the channel
    /// labels it reports; with verifySamples, any NaN or infinite sample throws.
    /// </summary>
    private static async Task<(long Frames, string[] Labels)> CountAsync(string ffmpeg, AudioSource source, CancellationToken token, double? limit = null, bool verifySamples = false)
    {
        long frames = 0;
        var labels = await InspectorMedia.StreamAsync(ffmpeg, source, source.Track.SampleRate, samples =>
        {
            if (verifySamples)
            {
                foreach (var sample in samples)
                    if (!float.IsFinite(sample)) throw new InvalidDataException("Izvožena sled vsebuje neveljaven PCM vzorec.");
            }
            // Each callback adds its interleaved sample count divided by the channel count, e.g.
            // 12000 samples over 6 channels adds 2000 frames.
            frames += samples.Length / source.Track.Channels;
        }, () => { }, token, limit).ConfigureAwait(false);
        return (frames, labels);
    }

}
