/*
 * Runs the correction workflow for the selected track. Options are checked by TryCorrectionOptions
 * and, when the level drop looks large, confirmed by ConfirmCorrectionAttenuation.
 * AudioCorrection.PrepareAsync then produces a PreparedCorrection for the whole track, from which
 * an A/B audition of a short segment can be built, played and finally exported as a new WAV. The
 * window owns the prepared correction and the audition and disposes both in ResetCorrection, which
 * runs whenever an option or the track changes. Prepare must come before preview or export, and
 * preview before A/B playback. Each long step goes through RunCorrectionAsync, so status text is
 * mirrored into the correction feedback line.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FpsAudioDemux;

public partial class AudioAnalysisWindow
{
    /// <summary>
    /// Prepare also needs a track and both tools. Preview and export need a prepared correction,
    /// and playback needs an audition. The loudness-match toggle ignores ready and depends only on
    /// the audition having matched clips.
    /// </summary>
    private void UpdateCorrectionControls(bool ready)
    {
        CorrectionOptionsPanel.IsEnabled = ready;
        CorrectionPrepare.IsEnabled = ready && Track is not null && ToolsPresent;
        CorrectionPreview.IsEnabled = CorrectionExport.IsEnabled = ready && _correction is not null;
        CorrectionPlayback.IsEnabled = ready && _correctionAudition is not null;
        CorrectionMatch.IsEnabled = _correctionAudition?.MatchedA is not null;
    }

    /// <summary>
    /// Option controls can raise this during InitializeComponent, before the named elements and
    /// _playback exist, hence the guard. Any option change discards the prepared result, because it
    /// no longer matches the options shown.
    /// </summary>
    private void CorrectionChanged(object sender, RoutedEventArgs e)
    {
        if (CorrectionImpact is null || _playback is null) return;
        ResetCorrection();
        ShowCorrectionImpact();
        UpdateCorrectionControls(_operation is null);
    }

    /// <summary>
    /// Playback is stopped only when a correction clip is the one playing, so a waveform preview is
    /// left alone. The audition is disposed before the prepared correction it was built from.
    /// </summary>
    private void ResetCorrection()
    {
        if (CorrectionResults is null) return;
        if (_correctionPlaying is not null) _playback?.Stop();
        _correctionPlaying = null;
        _correctionAudition?.Dispose();
        _correctionAudition = null;
        _correction?.Dispose();
        _correction = null;
        CorrectionMatch.IsChecked = false;
        CorrectionResults.Text = CorrectionFeedback.Text = CorrectionPreviewInfo.Text = "";
        CorrectionResultPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowCorrectionImpact()
    {
        // Index 0 is linear reduction, 1 is the peak limiter, and any other value (including −1,
        // nothing chosen) gives the prompt to choose.
        var detail = CorrectionPeakMode.SelectedIndex switch
        {
            0 => "Izbrano je linearno znižanje. Če je treba znižati vrhove, bo enako tišja celotna sled.",
            1 => "Izbran je omejevalnik vrhov. Po pripravi primerjaj zvok kratkih, glasnih učinkov.",
            _ => "Izberi postopek omejevanja vrhov. Sam izbor zvoka še ne obdela."
        };
        // Only a target that parses and lies below −40 LUFS swaps in the very-quiet warning; an
        // unreadable target keeps the mode text.
        if (CorrectionNormalize.IsChecked == true && ReadDecimal(CorrectionLufs.Text, out var target) && target < -40)
            detail = "Tako nizek cilj lahko naredi zvok skoraj neslišen. Podprto območje je od −40 do −10 LUFS.";
        CorrectionImpact.Text = detail + " Znižanje glasnosti ne obnovi že odrezanih vzorcev.";
    }

    private void SetCorrectionFeedback(string text, bool warning = false)
    {
        CorrectionFeedback.Text = text;
        // Warnings use the Accent brush and normal feedback uses AnalysisSecondary; both are
        // looked up as window resources.
        CorrectionFeedback.Foreground = (Brush)FindResource(warning ? "Accent" : "AnalysisSecondary");
    }

    /// <summary>
    /// Fields are checked in a fixed order (peak mode, target, gain, ceiling), and the first bad
    /// one sets feedback and returns false. On failure options is null!, so callers must test the
    /// return value before using it.
    /// </summary>
    private bool TryCorrectionOptions(out CorrectionOptions options)
    {
        options = null!;
        if (CorrectionPeakMode.SelectedIndex < 0)
        {
            SetCorrectionFeedback("Ni izbranega postopka obdelave. Najprej izberi, kaj želiš spremeniti.", true);
            CorrectionPeakMode.Focus();
            return false;
        }
        var normalize = CorrectionNormalize.IsChecked == true;
        double target = 0;
        // A failed parse leaves target at 0, which falls to the plain range message. Only a value
        // read as below −40, including −infinity from an overflowing input, gets the stronger
        // warning.
        if (normalize && (!ReadDecimal(CorrectionLufs.Text, out target) || target is < -40 or > -10))
        {
            SetCorrectionFeedback(target < -40
                ? "Izbrane nastavitve bi zvok zelo močno utišale. Preveri ciljno glasnost. Vnesi cilj od −40 do −10 LUFS."
                : "Vnesi ciljno glasnost od −40 do −10 LUFS.", true);
            return false;
        }
        if (!ReadDecimal(CorrectionGain.Text, out var gain) || gain is < -60 or > 24)
        {
            SetCorrectionFeedback("Vnesi ročno ojačenje od −60 do +24 dB.", true); return false;
        }
        // The ceiling must lie between −12 and −0.1 dBTP inclusive; 0 or higher is rejected.
        if (!ReadDecimal(CorrectionCeiling.Text, out var ceiling) || ceiling is < -12 or > -.1)
        {
            SetCorrectionFeedback("Vnesi mejo pravega vrha od −12 do −0,1 dBTP.", true); return false;
        }
        // TargetLufs is null when normalisation is off, and the limiter flag is true only for peak
        // mode index 1.
        options = new CorrectionOptions(gain, normalize ? target : null, ceiling,
            CorrectionPeakMode.SelectedIndex == 1,
            CorrectionDc.IsChecked == true, CorrectionCompression.IsChecked == true);
        return true;
    }

    /// <summary>
    /// Estimates the overall level change before preparing. The estimate starts from the manual
    /// gain. When a Full analysis exists and neither DC removal nor compression is on, it adds the
    /// loudness shift (only if the measured value is above −70 LUFS) and, without the limiter, caps
    /// the result by the headroom to the ceiling. Example: gain −6, target −23, measured −14 gives
    /// −15; peak +1 and ceiling −1 cap at −2, so min(−15, −2) = −15, which triggers the warning.
    /// </summary>
    private bool ConfirmCorrectionAttenuation(CorrectionOptions options)
    {
        var possible = options.Gain;
        if (_result?.Report is { } before && before.Mode == AudioAnalysisMode.Full
            && !options.RemoveDc && !options.Compression)
        {
            if (options.TargetLufs is { } requested
                && before.Loudness.IntegratedLufs is { } measured && measured > -70)
                possible += requested - measured;
            var peak = AudioCorrection.Peak(before);
            if (!options.Limiter && double.IsFinite(peak))
                possible = Math.Min(possible, options.Ceiling - peak);
        }
        // The check passes silently only when the estimate is above −12 dB and no target of −35
        // LUFS or lower is set. Otherwise the warning is written to feedback and a Yes/No box
        // opens with No as the default.
        if (possible > -12 && !(options.TargetLufs is { } target && target <= -35)) return true;

        var warning = possible <= -12
            ? $"Izbrane nastavitve lahko zvok močno utišajo (ocena {possible:F1} dB)."
            : "Izbrani cilj glasnosti je zelo nizek in lahko zvok močno utiša.";
        SetCorrectionFeedback(warning + " Preveri nastavitve pred pripravo.", true);
        return MessageBox.Show(this,
            warning + "\n\nŽeliš nadaljevati s pripravo?", "Preveri glasnost",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// While _correctionOperation is set, SetStatus also writes to CorrectionFeedback. After
    /// RunAsync, a failure is recognised by its status text, and the error notices are copied into
    /// the feedback line. The flag is cleared in finally, so later status messages stop being
    /// mirrored.
    /// </summary>
    private async Task RunCorrectionAsync(string status, Func<CancellationToken, Task> action)
    {
        _correctionOperation = true;
        try
        {
            await RunAsync(status, action);
            if (StatusText.Text == "Opravilo ni uspelo" && NoticesText.Text.Length > 0)
                SetCorrectionFeedback(NoticesText.Text, true);
        }
        finally { _correctionOperation = false; }
    }

    /// <summary>
    /// Runs the full-track correction. ResetCorrection first releases any earlier result. Progress
    /// messages that arrive after cancellation are dropped, so they cannot overwrite the cancel
    /// status.
    /// </summary>
    private async void CorrectionPrepare_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null || _input is not { } file || Track is not { } track || !TryCorrectionOptions(out var options)
            || !ConfirmCorrectionAttenuation(options)) return;
        ResetCorrection();
        await RunCorrectionAsync("Začenjam obdelavo celotne sledi …", async token =>
        {
            var progress = new Progress<string>(message =>
            {
                if (!token.IsCancellationRequested) SetStatus(message);
            });
            // The Progress object is created inside the action, which starts on the UI thread, so
            // its callbacks are posted back to the UI thread while PrepareAsync runs on the pool.
            var correction = await Task.Run(() => AudioCorrection.PrepareAsync(_ffmpeg, _ffprobe,
                new AudioSource(file, track), options, progress, token), token);
            // A result that completes after cancellation is disposed here and never stored; the
            // throw lets RunAsync report the cancellation.
            if (token.IsCancellationRequested)
            {
                correction.Dispose();
                token.ThrowIfCancellationRequested();
            }
            _correction = correction;
            ShowCorrectionResult(correction, correction.After);
            // Setting the bar to 100 is what RunAsync's finally block reads as a completed run
            // when it sets the elapsed and remaining time labels.
            AnalysisProgressBar.Value = 100;
            AnalysisProgressBar.IsIndeterminate = false;
            PercentText.Text = "Napredek 100 %";
            SetStatus("Obdelava je končana. Pripravi odsek za primerjavo ali shrani novo datoteko.");
        });
    }

    /// <summary>
    /// The segment starts at the selection start, else the cursor, else 0, and lasts at most 20 s.
    /// Example: a selection of 10–50 s gives 10–30 s, and a cursor at 95 s on a 100 s track gives
    /// 95–100 s.
    /// </summary>
    private async void CorrectionPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null || _correction is not { } prepared) return;
        var position = Math.Clamp(_plot.SelectedRange?.Start ?? _plot.CursorSeconds ?? 0,
            0, prepared.Before.DurationSeconds);
        var end = Math.Min(_plot.SelectedRange?.End ?? prepared.Before.DurationSeconds,
            Math.Min(position + 20, prepared.Before.DurationSeconds));
        if (end <= position)
        {
            SetCorrectionFeedback("Označi veljaven odsek za predogled.", true); return;
        }
        // Any playback and the previous audition are released before a new audition is built, so
        // the A/B buttons cannot play stale clips.
        _playback.Stop();
        _correctionPlaying = null;
        _correctionAudition?.Dispose();
        _correctionAudition = null;
        CorrectionMatch.IsChecked = false;
        CorrectionPreviewInfo.Text = "";
        await RunCorrectionAsync("Pripravljam odseka A in B za poslušanje …", async token =>
        {
            var audition = await Task.Run(() => AudioCorrection.AuditionAsync(_ffmpeg, _ffprobe,
                prepared, position, end, token), token);
            if (token.IsCancellationRequested)
            {
                audition.Dispose();
                token.ThrowIfCancellationRequested();
            }
            _correctionAudition = audition;
            // Extra notes are added when both clips were lowered for safe listening and when no
            // loudness-matched pair could be made.
            CorrectionPreviewInfo.Text = "Stereo A/B · " + AudioAnalysisTime.Format(position, true) + "–"
                + AudioAnalysisTime.Format(end, true)
                + (audition.SafetyAttenuation > 0
                    ? $" · oba predogleda znižana za {audition.SafetyAttenuation:F2} dB za varno poslušanje" : "")
                + (audition.MatchedA is null ? " · za izenačitev ni dovolj merljive glasnosti" : "");
            AnalysisProgressBar.Value = 100;
            AnalysisProgressBar.IsIndeterminate = false;
            PercentText.Text = "Napredek 100 %";
            SetStatus("Predogleda A/B sta pripravljena");
        });
    }

    private async void CorrectionA_Click(object sender, RoutedEventArgs e) => await PlayCorrectionAsync(false);
    private async void CorrectionB_Click(object sender, RoutedEventArgs e) => await PlayCorrectionAsync(true);

    /// <summary>
    /// A matched clip is used only when the toggle is on and matched clips exist. Pressing the
    /// button of the clip already loaded resumes it if the player can resume. Otherwise playback
    /// starts with a producer that copies the prepared clip file into the target path the player
    /// supplies.
    /// </summary>
    private async Task PlayCorrectionAsync(bool after)
    {
        if (_operation is not null || _correctionAudition is not { } audition) return;
        var matched = CorrectionMatch.IsChecked == true && audition.MatchedA is not null;
        var clip = after ? matched ? audition.MatchedB : audition.B
            : matched ? audition.MatchedA : audition.A;
        if (_correctionPlaying == clip && _playback.Resume()) return;
        _correctionPlaying = clip;
        var label = after ? "B · popravljeno" : "A · izvirnik";
        if (matched) label += " · glasnost izenačena za poslušanje";
        await _playback.PlayAsync(new PreviewRequest(audition.Start, audition.End, label, async (_, _, target, token) =>
        {
            // FileShare.Delete lets the clip file be deleted while this read is open, and
            // CreateNew makes the copy fail if the target path already exists.
            await using var input = new FileStream(
                clip, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536, true);
            await using var output = new FileStream(target, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 65536, true);
            await input.CopyToAsync(output, token);
        }));
    }

    /// <summary>
    /// OverwritePrompt is off because existing files are refused outright below; export only writes
    /// to a new name. The confirmation shows the layout, duration and true peak of the prepared
    /// result.
    /// </summary>
    private async void CorrectionExport_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null || _correction is not { } prepared) return;
        var dialog = new SaveFileDialog
        {
            Title = "Izvozi popravljeno zvočno sled",
            Filter = "WAV (32-bitni PCM s plavajočo vejico)|*.wav",
            DefaultExt = ".wav", AddExtension = true, OverwritePrompt = false,
            FileName = Path.GetFileNameWithoutExtension(prepared.Source.Path) + "-popravljeno.wav"
        };
        if (dialog.ShowDialog(this) != true) return;
        if (File.Exists(dialog.FileName))
        {
            SetCorrectionFeedback("Datoteka že obstaja. Izberi novo ime za izvoz.", true); return;
        }
        var confirmation = $"Izvozim celotno popravljeno sled v novo datoteko?\n{dialog.FileName}\n\n"
            + $"{prepared.After.Layout} · {AudioAnalysisTime.Format(prepared.After.DurationSeconds, true)} · "
            + $"{WithUnit(AudioCorrection.Peak(prepared.After), "dBTP")}";
        if (MessageBox.Show(this, confirmation, "Potrdi izvoz", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RunCorrectionAsync("Shranjujem in ponovno merim celotno sled …", async token =>
        {
            var progress = new Progress<string>(message =>
            {
                if (!token.IsCancellationRequested) SetStatus(message);
            });
            // ExportAsync returns a report measured on the written file, and that report replaces
            // prepared.After in the result panel.
            var after = await Task.Run(() => AudioCorrection.ExportAsync(_ffmpeg, _ffprobe, prepared,
                dialog.FileName, progress, token), token);
            ShowCorrectionResult(prepared, after, dialog.FileName);
            AnalysisProgressBar.Value = 100;
            AnalysisProgressBar.IsIndeterminate = false;
            PercentText.Text = "Napredek 100 %";
            SetStatus("Izvoženi WAV je ponovno izmerjen in preverjen");
        });
    }

    /// <summary>
    /// Compares prepared.Before with the after report, which is either prepared.After or the
    /// re-measured export.
    /// </summary>
    private void ShowCorrectionResult(PreparedCorrection prepared, AudioAnalysisReport after,
        string? exportedFile = null)
    {
        var before = prepared.Before;
        var peakBefore = AudioCorrection.Peak(before);
        var peakAfter = AudioCorrection.Peak(after);
        var loudnessBefore = before.Loudness.IntegratedLufs;
        var loudnessAfter = after.Loudness.IntegratedLufs;
        CorrectionResultTitle.Text = exportedFile is null ? "OBDELAVA JE KONČANA" : "DATOTEKA JE SHRANJENA IN PREVERJENA";
        // The loudness is reported as unchanged only when both values exist and differ by at most
        // 0.05 LU.
        CorrectionChanges.Text = $"Pravi vrh {WithUnit(peakBefore, "dBTP")} → {WithUnit(peakAfter, "dBTP")}.\n"
            + $"Povprečna zaznana glasnost {WithUnit(loudnessBefore, "LUFS")} → {WithUnit(loudnessAfter, "LUFS")}."
            + (loudnessBefore is { } fromLoudness && loudnessAfter is { } toLoudness && Math.Abs(fromLoudness - toLoudness) <= .05
                ? " Izmerjena glasnost je ostala enaka." : "");
        // The peak sentence is chosen by whether the original peak exceeded the ceiling; peakAfter
        // is not consulted here.
        var peakOutcome = peakBefore > prepared.Options.Ceiling
            ? $"Previsoki vrhovi so zdaj pod izbrano mejo {WithUnit(prepared.Options.Ceiling, "dBTP")}."
            : $"Vrhovi so znotraj izbrane meje {WithUnit(prepared.Options.Ceiling, "dBTP")}.";
        var loudnessOutcome = "";
        var loudnessMissed = false;
        if (prepared.Options.TargetLufs is { } requested)
        {
            // The target counts the manual gain. Example: target −23 with gain −3 gives −26, which
            // is reached for a result between −26.5 and −25.5. A missing measurement counts as
            // missed, and a miss while limiting occurred adds the note that the peak limit took
            // priority.
            var requestedTotal = requested + prepared.Options.Gain;
            loudnessMissed = loudnessAfter is not { } achieved || Math.Abs(achieved - requestedTotal) > .5;
            loudnessOutcome = "\n" + (loudnessAfter is null ? "Dosežene glasnosti ni bilo mogoče izmeriti. "
                : loudnessMissed ? "Cilj glasnosti ni dosežen. " : "Cilj glasnosti je dosežen znotraj 0,5 LU. ")
                + $"Cilj z ročnim ojačenjem je {WithUnit(requestedTotal, "LUFS")}.";
            if (loudnessMissed && prepared.Limited) loudnessOutcome += " Meja vrhov je imela prednost.";
        }
        CorrectionOutcome.Text = peakOutcome + loudnessOutcome;
        CorrectionOutcome.Foreground = (Brush)FindResource(loudnessMissed ? "Accent" : "AnalysisSecondary");

        var concerns = new List<string>();
        if (before.Channels.Any(channel => channel.PossibleClippedSamples > 0 || channel.AboveFullScaleSamples > 0))
            concerns.Add("Če je bil izvirnik že slišno popačen zaradi odrezanih vrhov, obdelava tega ne obnovi.");
        // DcOffset is a fraction, so it is multiplied by 100 before being compared with the
        // percent threshold.
        if (after.Channels.Any(channel => Math.Abs(channel.DcOffset * 100) >= _thresholds.DcPercent))
            concerns.Add("Vsaj v enem kanalu je še opazen DC odmik. Pred shranjevanjem preveri meritev.");
        if (prepared.Gain <= -12)
            concerns.Add($"Uporabljena linearna sprememba je {prepared.Gain:F1} dB. Preveri, ali so tišji prizori še dovolj slišni.");
        if (prepared.Options.Limiter && prepared.Limited)
            concerns.Add("Omejevalnik je posegel v vrhove. Poslušaj kratke, glasne učinke.");
        CorrectionReview.Text = concerns.Count > 0
            ? string.Join(" ", concerns)
            : "Poslušaj primerjavo in preveri, ali zvok zveni naravno.";
        CorrectionNext.Text = exportedFile is null
            ? "Pripravi odsek A/B in poslušaj obe različici. Ko ti zvok ustreza, shrani novo datoteko WAV."
            : $"Celotna sled je shranjena v novo datoteko.\n{exportedFile}";
        // Channel lines pair after.Channels[i] with before.Channels[i] by index, so both reports
        // must list the same channels in the same order.
        CorrectionResults.Text =
            $"{after.Layout} · {after.SampleRate:N0} Hz · {AudioAnalysisTime.Format(after.DurationSeconds, true)}\n"
            + $"Razpon glasnosti (LRA) {WithUnit(before.Loudness.RangeLu, "LU")} → {WithUnit(after.Loudness.RangeLu, "LU")} · linearna sprememba {prepared.Gain:+0.00;-0.00;0.00} dB\n\n"
            + string.Join("\n\n", after.Channels.Select((channel, i) =>
                $"{channel.Channel} · pravi vrh {WithUnit(before.Channels[i].TruePeakDbtp, "dBTP")} → {WithUnit(channel.TruePeakDbtp, "dBTP")} · RMS {before.Channels[i].OverallRmsDbfs:F2} → {channel.OverallRmsDbfs:F2} dBFS"
                + $" · DC {before.Channels[i].DcOffset * 100:F3} → {channel.DcOffset * 100:F3} %"
                + $" · vzorci nad 0 dBFS {before.Channels[i].AboveFullScaleSamples:N0} → {channel.AboveFullScaleSamples:N0}"));
        CorrectionResultPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// At 1050 px or wider the steps panel sits in column 2 beside the options. Narrower, the gap
    /// and right column collapse to zero and the steps move below, to row 1, column 0.
    /// </summary>
    private void CorrectionLayout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var wide = e.NewSize.Width >= 1050;
        CorrectionGap.Width = new GridLength(wide ? 12 : 0);
        CorrectionRightColumn.Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetRow(CorrectionSteps, wide ? 0 : 1);
        Grid.SetColumn(CorrectionSteps, wide ? 2 : 0);
    }
}
