/*
 * Runs the TV Optima workflow for one audio track: analysis, a short A/B listening preview and a
 * checked AC-3 export, with the measurement report shown in the window. The source is either the
 * one loaded elsewhere, read through the `_loaded` delegate, or a file picked here and read with
 * ffprobe. Every long step goes through WorkAsync, which uses `_work` as a busy lock so only one
 * operation runs at a time and each can be cancelled. Progress reports from the TvOptima calls
 * come back through Stage, and a half-second timer refreshes the elapsed and remaining times.
 * Changing any setting deletes the current preview and clears the report. Closing during work
 * cancels it first and closes the window once the work has finished.
 */
using System.IO;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;
using Microsoft.Win32;

namespace FpsAudioDemux;

public partial class TvOptimaWindow
{
    /// <summary>
    /// Executable paths for ffmpeg and ffprobe; UpdateControls keeps the analyze, preview and
    /// export buttons disabled unless both files exist.
    /// </summary>
    private readonly string _ffmpeg, _ffprobe;
    /// <summary>
    /// Returns the path, probe and track loaded elsewhere; it is read at construction and again
    /// each time the "use loaded" button is clicked.
    /// </summary>
    private readonly Func<(string? Path, ProbeResult? Probe, int? Track)> _loaded;
    /// <summary>
    /// Shared across runs and passed to both analysis and export, but not to the preview.
    /// </summary>
    private readonly TvMeasurementCache _measurements = new();
    private readonly AnalysisCountdown _timing = new();
    /// <summary>
    /// Refreshes the elapsed and remaining text between progress reports; WorkAsync starts and
    /// stops it, and RequestCancellation stops it early.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// The last progress stage label; when a report has a different label, the bar and the time
    /// estimate start over.
    /// </summary>
    private string? _stage;
    /// <summary>
    /// Non-null exactly while an operation runs; every action returns early when it is set, so
    /// operations never overlap.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Task from CancelAsync, awaited in WorkAsync's finally before the busy state is cleared.
    /// </summary>
    private Task? _cancelRequest;
    /// <summary>
    /// `_listenedA` and `_listenedB` are set only when preview A or B actually opened in the
    /// player; export with compression requires both.
    /// </summary>
    private bool _measuring, _closing, _listenedA, _listenedB;
    private string? _path;
    private TvPreview? _preview;
    /// <summary>
    /// True while A plays, false while B plays, null when nothing plays.
    /// </summary>
    private bool? _playingBefore;

    internal TvOptimaWindow(string ffmpeg, string ffprobe, Func<(string? Path, ProbeResult? Probe, int? Track)> loaded)
    {
        _ffmpeg = ffmpeg;
        _ffprobe = ffprobe;
        _loaded = loaded;
        InitializeComponent();
        // Fits the window into the work area without going below its minimum size; for example, a
        // width of 1400 on a 1280-wide area becomes 1280, and if the minimum exceeds the area, the
        // minimum wins.
        var area = SystemParameters.WorkArea;
        Width = Math.Max(MinWidth, Math.Min(Width, area.Width));
        Height = Math.Max(MinHeight, Math.Min(Height, area.Height));
        _clock.Tick += (_, _) => ShowTiming();
        BitrateBox.ItemsSource = new[] { new BitrateChoice("256 kb/s", 256), new BitrateChoice("320 kb/s", 320), new BitrateChoice("384 kb/s", 384) };
        BitrateBox.SelectedIndex = 1;
        // Loads the source before UpdateControls so the buttons already reflect it.
        LoadCurrent();
        UpdateControls();
    }

    /// <summary>
    /// Rebuilt on each read from the path and the selected track; null when there is no file or no
    /// track is selected.
    /// </summary>
    private AudioSource? Source => _path is not null && Tracks.SelectedItem is TrackItem item ? new(_path, item.Track) : null;

    private void LoadCurrent()
    {
        var loaded = _loaded();
        // Ignored while work runs or when nothing with a probe is loaded, so the current source
        // stays unchanged.
        if (_work is null && loaded.Path is not null && loaded.Probe is not null) SetSource(loaded.Path, loaded.Probe, loaded.Track);
    }

    private void UseLoaded_Click(object sender, RoutedEventArgs e) => LoadCurrent();

    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (_work is not null) return;
        var dialog = new OpenFileDialog { Title = "Izberi zvočni vir za TV Optimo", CheckFileExists = true };
        // Probing runs inside WorkAsync so it can be cancelled and a read error appears in Status
        // instead of escaping the handler.
        if (dialog.ShowDialog(this) == true) await WorkAsync("Berem zvočne sledi …", async token =>
        {
            var probe = await MediaProbe.ReadAsync(_ffprobe, dialog.FileName, token);
            SetSource(dialog.FileName, probe);
        });
    }

    /// <summary>
    /// Picks the track whose Index matches `index`, otherwise the first one; a file with no tracks
    /// leaves nothing selected, so Source is null and the actions stay disabled.
    /// </summary>
    private void SetSource(string path, ProbeResult probe, int? index = null)
    {
        _path = path;
        FileText.Text = Path.GetFileName(path); FileText.ToolTip = path;
        var items = probe.Tracks.Select(track => new TrackItem(track)).ToArray();
        Tracks.ItemsSource = items;
        Tracks.SelectedItem = items.FirstOrDefault(item => item.Track.Index == index) ?? items.FirstOrDefault();
        Status.Text = "Vir pripravljen";
    }

    private void TrackChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection events can fire while the controls are still being created; the guard skips
        // that moment.
        if (StartText is null || Player is null) return;
        StartText.Text = AudioAnalysisTime.Format(0, true);
        // The default preview range is the first 20 seconds, or the whole track if it is shorter;
        // for example, a 12.5 s track gives 00:00:00 to 00:00:12.5.
        EndText.Text = AudioAnalysisTime.Format(Math.Min(20, Source?.Track.DurationSeconds ?? 20), true);
        SettingsChanged(sender, e);
    }

    private void SettingsChanged(object sender, RoutedEventArgs e)
    {
        if (Player is null || BitrateBox is null || NormalizeBox is null || CompressionBox is null) return;
        // Any option change invalidates the preview files, the reuse note and the report, because
        // they describe the old settings.
        ResetPreview();
        ReuseText.Text = "";
        ClearReport();
        UpdateControls();
    }

    private void PreviewRangeChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Editing the range only matters when a preview exists, since that preview was cut from
        // the old range.
        if (_preview is null) return;
        ResetPreview();
        ClearReport();
        UpdateControls();
    }

    private void AdvancedChanged(object sender, RoutedEventArgs e)
    {
        // Deferred to Loaded priority so the panel has been laid out before it is scrolled into
        // view; the check runs again in case the box was unchecked in the meantime.
        if (Advanced.IsChecked == true)
            Dispatcher.InvokeAsync(() =>
            {
                if (Advanced.IsChecked == true) AdvancedPanel.BringIntoView();
            }, DispatcherPriority.Loaded);
        else SettingsScroll.ScrollToTop();
    }

    private void ReportVisibilityChanged(object sender, RoutedEventArgs e)
    {
        // When open, the report row takes two star shares with a 96-pixel minimum; when closed it
        // collapses to zero.
        var open = ReportToggle.IsChecked == true; ReportRow.MinHeight = open ? 96 : 0;
        ReportRow.Height = open ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
    }

    private void ClearReport()
    {
        Report!.Clear(); ReportToggle.IsChecked = false; ResultText.Text = "Meritve se prikažejo po analizi, predogledu ali izvozu.";
        ResultTiles.Visibility = Visibility.Collapsed;
        ShowResultValues(null, null, null, null);
    }

    private void ShowReport(string text, string summary, double? lufs, double? peak, double? range, TvTargetAssessment? target = null)
    {
        Report!.Text = text; Report.ScrollToHome(); ResultText.Text = summary; ResultTiles.Visibility = Visibility.Visible;
        ShowResultValues(lufs, peak, range, target);
    }

    private void ShowResultValues(double? lufs, double? peak, double? range, TvTargetAssessment? target)
    {
        ResultLufs.Text = TvOptima.Value(lufs, "").TrimEnd(); ResultPeak.Text = TvOptima.Value(peak, "").TrimEnd();
        ResultRange.Text = TvOptima.Value(range, "").TrimEnd();
        // Maps the target assessment to a label and a brush resource key; no assessment shows a
        // dash.
        var (outcome, brush) = target?.Outcome switch
        {
            TvTargetOutcome.Reached => ("Dosežen", "Success"),
            TvTargetOutcome.Missed => ("Ni dosežen", "TvAccent"),
            TvTargetOutcome.Disabled => ("Izklopljen", "TvCaptionText"),
            TvTargetOutcome.Unavailable => ("Ni ocene", "TvCaptionText"),
            _ => ("—", "TvCaptionText")
        };
        ResultTarget.Text = outcome;
        ResultTarget.Foreground = (System.Windows.Media.Brush)FindResource(brush);
        TargetTile.ToolTip = target?.Explanation;
    }

    private bool TryOptions(out TvOptions options)
    {
        // Falls back to 320 kb/s when no bitrate is selected.
        var kbps = (BitrateBox.SelectedItem as BitrateChoice)?.Kbps ?? 320;
        var normalize = NormalizeBox.IsChecked == true;
        // Accepts a Unicode minus and a decimal comma and parses with the invariant culture;
        // "−23,5" becomes -23.5 and is valid, while "-10" lies outside -40 to -12 and is rejected.
        var parsed = double.TryParse(TargetText.Text.Trim().Replace('−', '-').Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var target) && target is >= -40 and <= -12;
        // An unusable target is replaced by -20, and the options only count as invalid when
        // normalization is on.
        options = new(kbps, parsed ? target : -20.0, normalize, CompressionBox.IsChecked == true);
        return parsed || !normalize;
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        if (_work is not null || Source is not { } source || !TryOptions(out var options)) return;
        await WorkAsync("Pripravljam meritve …", async token =>
        {
            var progress = Stage(token);
            // Runs on the thread pool so the window stays responsive; `progress` was created on
            // the UI thread, so its callbacks are posted back there.
            var analysis = await Task.Run(() => TvOptima.AnalyzeAsync(_ffmpeg, source, default, options, progress, token, _measurements), token);
            // A result that arrives after cancellation is not shown.
            token.ThrowIfCancellationRequested();
            ShowReport(TvOptima.FormatAnalysis(analysis), "Stereo pred obdelavo",
                analysis.Mix.Integrated, analysis.Mix.Peak, analysis.Mix.Range);
            Status.Text = "Končano – meritve pripravljene";
        }, true);
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (_work is not null || Source is not { } source || !TryOptions(out var options)) return;
        // The range must have start before end, last at most 45 s, and end within the track plus
        // 10 ms; for example, 80.5 to 130 is 49.5 s and is refused.
        if (!AudioAnalysisTime.TryParse(StartText.Text, out var start) || !AudioAnalysisTime.TryParse(EndText.Text, out var end) ||
            end <= start || end - start > 45 || end > source.Track.DurationSeconds + .01)
        {
            Status.Text = "Izberi odsek do 45 sekund znotraj sledi. Primer 00:01:20,500.";
            return;
        }
        await WorkAsync("Pripravljam odsek …", async token =>
        {
            // A GUID-based base name in the temp folder keeps the A and B files of each preview
            // apart.
            var baseName = Path.Combine(Path.GetTempPath(), $"fps-tv-{Guid.NewGuid():N}");
            var progress = Stage(token);
            var previewResult = await Task.Run(() => TvOptima.PreviewAsync(_ffmpeg, _ffprobe, source, new(AudioAnalysisMode.Segment, start, end), options,
                baseName + "-A.wav", baseName + "-B.wav", progress, token), token);
            // When cancellation arrives after the files were written, they are deleted before
            // throwing so no temporary files are left behind.
            if (token.IsCancellationRequested)
            {
                previewResult.Cleanup(); token.ThrowIfCancellationRequested();
            }
            // The old preview's files are removed before the new preview is stored.
            ResetPreview(); _preview = previewResult; UpdatePreviewText();
            var result = _preview.Result;
            ShowReport("Meritve predoglednega odseka\n" + result.Summary, "Predogled B",
                result.Integrated, result.TruePeak, result.Range, result.Target);
            Status.Text = "Končano – testni predogled A/B je pripravljen";
        });
    }

    private async void Prepare_Click(object sender, RoutedEventArgs e)
    {
        if (_work is not null || Source is not { } source || !TryOptions(out var options)) return;
        // Compression is allowed only after both previews were actually heard since the last
        // reset, and only with an explicit confirmation.
        if (options.Compression)
        {
            if (!_listenedA || !_listenedB)
            {
                Status.Text = "Za blago kompresijo najprej pripravi in poslušaj oba predogleda A/B."; return;
            }
            if (MessageBox.Show(this, "Potrdi uporabo blage kompresije po primerjalnem poslušanju A/B.",
                    "TV OPTIMA 2.0", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "Dolby Digital AC-3 (*.ac3)|*.ac3", AddExtension = true, OverwritePrompt = false,
            FileName = Path.GetFileNameWithoutExtension(source.Path) + "-TV-OPTIMA.ac3"
        };
        if (dialog.ShowDialog(this) != true) return;
        await ExportAsync(source, options, dialog.FileName);
    }

    private Task ExportAsync(AudioSource source, TvOptions options, string output) => WorkAsync("Pripravljam TV zvok …", async token =>
    {
        var progress = Stage(token);
        var result = await Task.Run(() => TvOptima.ExportAsync(_ffmpeg, _ffprobe, source, default, options, output, progress, token,
            _measurements), token);
        ShowReport(result.Summary, "Preverjeni izvoz", result.Integrated, result.TruePeak, result.Range, result.Target);
        Status.Text = "Končano – izhod preverjen";
    });

    private async void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        // A source is required because its path is passed when naming the temporary file.
        if (_work is not null || Source is not { } source || string.IsNullOrWhiteSpace(Report.Text)) return;
        var dialog = new SaveFileDialog { Filter = "Poročilo TXT (*.txt)|*.txt", AddExtension = true, OverwritePrompt = false, FileName = "TV-Optima-porocilo.txt" };
        if (dialog.ShowDialog(this) != true) return;
        await WorkAsync("Shranjujem poročilo …", async token =>
        {
            // The report is written to a temporary file first and then moved into place; the
            // finally block removes the temporary file whether or not the move happened.
            var temporary = InspectorMedia.OutputTemp(dialog.FileName, source.Path);
            try
            {
                await File.WriteAllTextAsync(temporary, Report.Text, token);
                token.ThrowIfCancellationRequested();
                File.Move(temporary, dialog.FileName); Status.Text = "Poročilo shranjeno";
            }
            finally { InspectorMedia.Cleanup(temporary); }
        });
    }

    /// <summary>
    /// Creates the progress sink for one operation; reports whose token is no longer the current
    /// `_work` token, or whose token is cancelled, are dropped.
    /// </summary>
    private Progress<TvProgress> Stage(CancellationToken token) => new(progress =>
    {
        if (_work?.Token != token || token.IsCancellationRequested) return;
        if (_stage != progress.Stage)
        {
            // A new stage resets the bar to zero and restarts the remaining-time estimate.
            _stage = progress.Stage; _measuring = progress.IsMeasurement; UpdateStopControls(); Status.Text = progress.Stage; ProgressBar.Value = 0; _timing.ResetEstimate();
        }
        if (progress.ReusedMeasurements) ReuseText.Text = progress.Stage;
        ProgressBar.IsIndeterminate = progress.Total is null or <= 0;
        // Within a stage the bar never moves back and stops at 99 % until WorkAsync sets 100 on
        // success; for example, 30 of 120 s shows 25 %, and a later report of 20 s keeps 25 %.
        if (progress.Total is > 0) { ProgressBar.Value = Math.Max(ProgressBar.Value, Math.Clamp(progress.Seconds / progress.Total.Value * 100, 0, 99)); ProgressText.Text = $"Napredek stopnje {Math.Floor(ProgressBar.Value):0} %"; }
        else ProgressText.Text = "";
        _timing.Observe(progress.Seconds, progress.Total);
        ShowTiming();
    });

    private void ShowTiming()
    {
        ElapsedText.Text = _timing.Elapsed;
        // Rewrites the countdown wording so the estimate reads as the time left for the current
        // stage.
        EtaText.Text = _timing.Remaining.Replace("Ocenjeni preostali čas ", "Ocenjeni preostali čas stopnje ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs one cancellable operation: it sets the busy state, awaits the action, and then always
    /// restores the controls; a second call during work is ignored.
    /// </summary>
    private async Task WorkAsync(string status, Func<CancellationToken, Task> action, bool measuring = false)
    {
        if (_work is not null) return;
        // Playback stops before work starts; the token source is disposed when this method
        // returns.
        using var operation = new CancellationTokenSource(); _work = operation; _measuring = measuring; _stage = null; StopPlayback();
        _timing.Start(); _clock.Start();
        ProgressBar.Value = 0; ProgressBar.IsIndeterminate = true; Status.Text = status; ProgressText.Text = ReuseText.Text = ""; ShowTiming(); UpdateControls();
        var complete = false; var canceled = false;
        // Cancellation exceptions count as a cancel only when this operation's own source
        // requested it; any other exception, including cancellations from elsewhere, becomes an
        // error message.
        try { await action(operation.Token); complete = true; ProgressBar.Value = 100; ProgressText.Text = "Napredek 100 %"; }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { canceled = true; }
        catch (Exception exception) { Status.Text = "Napaka · " + exception.Message; }
        finally
        {
            // Waits for a pending CancelAsync so token callbacks finish before the state is
            // cleared.
            if (_cancelRequest is not null) { await _cancelRequest; _cancelRequest = null; }
            if (canceled) Status.Text = _measuring ? "Merjenje preklicano" : "Preklicano";
            _work = null; _measuring = false; _clock.Stop(); _timing.Finish(complete); ElapsedText.Text = _timing.Elapsed; EtaText.Text = complete ? "Preostali čas 00:00:00" : "";
            if (!complete) { ProgressBar.Value = 0; ProgressText.Text = ""; }
            ProgressBar.IsIndeterminate = false; UpdateControls();
        }
        // A close deferred by Window_Closing is repeated here; `_work` is now null, so
        // Window_Closing lets it through.
        if (_closing) Close();
    }

    /// <summary>
    /// Enables the actions for the current state: work running, a source track, a valid target,
    /// a prepared preview and a report.
    /// </summary>
    private void UpdateControls()
    {
        var idle = _work is null;
        // The actions need an idle window, a selected track, both executables and valid options.
        var ready = idle && Source is not null && File.Exists(_ffmpeg) && File.Exists(_ffprobe) && TryOptions(out _);
        PickSource.IsEnabled = Tracks.IsEnabled = BitrateBox.IsEnabled = TargetText.IsEnabled = NormalizeBox.IsEnabled = CompressionBox.IsEnabled = idle;
        UseLoadedSource.IsEnabled = idle;
        StartText.IsEnabled = EndText.IsEnabled = idle && Source is not null;
        AnalyzeButton.IsEnabled = PreviewButton.IsEnabled = Prepare.IsEnabled = ready;
        ListenA.IsEnabled = ListenB.IsEnabled = idle && _preview is not null;
        // Level matching is available whenever the preview has a matched A file, even while work
        // runs.
        MatchLevels.IsEnabled = _preview?.MatchedBefore is not null;
        SaveReport.IsEnabled = idle && Source is not null && !string.IsNullOrWhiteSpace(Report.Text);
        UpdateStopControls();
    }

    /// <summary>
    /// Plays preview A (before) or B, the level-matched file when matching is on and it exists.
    /// </summary>
    private void Play(bool before)
    {
        if (_work is not null || _preview is not { } preview) return;
        // With matching on, the matched file is used; if its path is null or the file is missing,
        // the plain A or B file plays instead.
        var matched = MatchLevels.IsChecked == true ? before ? preview.MatchedBefore : preview.MatchedAfter : null;
        var file = matched is not null && File.Exists(matched) ? matched : before ? preview.Before : preview.After;
        StopPlayback();
        _playingBefore = before;
        (before ? ListenA : ListenB).Tag = file;
        Player.Source = new Uri(file);
        Player.Play();
        PlaybackText.Text = (before ? "Predvajam A · izvirnik" : "Predvajam B · obdelano") + (file == matched ? " · izenačena raven" : "");
        UpdateStopControls();
    }

    private void UpdateStopControls()
    {
        // Active only while work runs and no cancel has been requested yet, so the cancel button
        // disables after the first click.
        var active = _work is { IsCancellationRequested: false };
        Cancel.IsEnabled = active; Cancel.Content = _measuring ? "PREKINI MERJENJE" : "PREKINI OBDELAVO";
        // During work this button acts as a cancel; otherwise it stops A/B playback.
        StopListening.IsEnabled = active || _playingBefore is not null;
        StopListening.Content = _work is null ? "USTAVI PREDVAJANJE" : "USTAVI";
        StopListening.ToolTip = _work is null ? "Ustavi predvajanje A/B" : "Prekini obdelavo";
    }

    private void ListenA_Click(object sender, RoutedEventArgs e) => Play(true);
    private void ListenB_Click(object sender, RoutedEventArgs e) => Play(false);
    private void MediaOpened(object sender, RoutedEventArgs e)
    {
        // The listened flags are set here rather than in Play, so only a file that really opened
        // counts as heard.
        if (_playingBefore == true) _listenedA = true;
        if (_playingBefore == false) _listenedB = true;
    }
    private void MatchLevelsChanged(object sender, RoutedEventArgs e)
    {
        if (_preview is null) return;
        // Turning matching on or off changes which file plays, so the current playback stops.
        StopPlayback(); UpdatePreviewText();
    }

    private void UpdatePreviewText()
    {
        if (_preview is not { } preview) return;
        PreviewLevel.Text = "Odsek " + AudioAnalysisTime.Format(preview.Start, true) + "–" + AudioAnalysisTime.Format(preview.End, true);
        // With matching on and a common level known, the text shows that level; otherwise it shows
        // any listening attenuation larger than 0.01 dB.
        if (MatchLevels.IsChecked == true && preview.CommonLufs is { } level)
            PreviewLevel.Text += $" · izenačeno približno na {level:0.0} LUFS samo za poslušanje";
        else if (preview.PlaybackAttenuation > .01)
            PreviewLevel.Text += $" · obe različici za poslušanje znižani za {preview.PlaybackAttenuation:0.0} dB";
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_work is null) { StopPlayback(); return; }
        RequestCancellation();
    }

    private void MediaEnded(object sender, RoutedEventArgs e) => StopPlayback();

    private void StopPlayback()
    {
        _playingBefore = null; ListenA.Tag = ListenB.Tag = null;
        Player.Close(); Player.Source = null; PlaybackText.Text = ""; UpdateStopControls();
    }

    private void MediaFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
    {
        // A playback failure clears both listened flags, so both previews must be heard again
        // before a compressed export.
        _listenedA = _listenedB = false; StopPlayback(); PlaybackText.Text = "Predvajanje ni uspelo. " + e.ErrorException.Message;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => RequestCancellation();

    private void RequestCancellation()
    {
        // Returns early when nothing runs or a cancel is already pending.
        if (_work is not { IsCancellationRequested: false } operation) return;
        Status.Text = _measuring ? "Prekinjam merjenje …" : "Prekinjam obdelavo …";
        // The elapsed time freezes at the moment of the request instead of running until the work
        // actually stops.
        _clock.Stop(); ElapsedText.Text = _timing.Finish(false); ProgressBar.IsIndeterminate = false; EtaText.Text = "";
        _cancelRequest = operation.CancelAsync();
        UpdateStopControls();
    }

    private void ResetPreview()
    {
        StopPlayback();
        // Deletes the preview files and clears the listened flags, so any settings change requires
        // listening to A and B again before compression.
        _preview?.Cleanup(); _preview = null; MatchLevels.IsChecked = false; _listenedA = _listenedB = false; PreviewLevel.Text = "";
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_work is null) return;
        // Closing is postponed while work runs; WorkAsync closes the window once the cancelled
        // work ends.
        _closing = e.Cancel = true; RequestCancellation();
    }

    /// <summary>
    /// Removes any preview files still on disk when the window closes.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e) => ResetPreview();

    private sealed record TrackItem(AudioTrack Track)
    {
        /// <summary>
        /// The track list displays this text; when the layout is empty, the channel display is used
        /// instead.
        /// </summary>
        public override string ToString() => $"#{Track.Order} · {Track.Language} · {Track.CodecDisplay} · {(Track.Layout.Length > 0 ? Track.Layout : Track.ChannelsDisplay)} · {Track.Title}";
    }
}
