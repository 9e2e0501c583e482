/*
 * Loads a media file (picked here or taken from the owner through _getLoaded), probes its audio
 * tracks and runs level and loudness analysis (with a disk cache), TrueHD checks, spectrograms and
 * diagnostic scans on the chosen track. Results appear in a waveform view and a spectrogram view
 * that share the cursor, selection and finding markers. Every long job goes through RunAsync,
 * which owns the single _operation token source; while it is set, other jobs refuse to start and
 * UpdateControls disables their controls. Zoomed waveform and spectrogram detail are separate,
 * debounced, cancellable reads tied to the visible range. Closing during a job cancels it and
 * closes once RunAsync finishes.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;
using Microsoft.Win32;

namespace FpsAudioDemux;

public partial class AudioAnalysisWindow
{
    /// <summary>
    /// The two views are created here and placed into WaveHost and SpectrumHost in the constructor.
    /// </summary>
    private readonly WaveformView _plot = new();
    private readonly SpectrogramView _spectrumPlot = new();
    private readonly AudioAnalysisCache _cache = AudioAnalysisCache.Local;
    /// <summary>
    /// _timing tracks elapsed and remaining time; _clock refreshes those labels every 500 ms, and
    /// only while RunAsync runs.
    /// </summary>
    private readonly AnalysisCountdown _timing = new();
    private readonly DispatcherTimer _clock = new()
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };

    /// <summary>
    /// Owned by the correction part: _correction and _correctionAudition are disposed in
    /// ResetCorrection, and _correctionPlaying holds the path of the clip last played so a repeat
    /// press can resume it.
    /// </summary>
    private PreparedCorrection? _correction;
    private CorrectionAudition? _correctionAudition;
    private string? _correctionPlaying;
    /// <summary>
    /// While true, SetStatus also writes its text to the correction feedback line.
    /// </summary>
    private bool _correctionOperation;
    /// <summary>
    /// Used by every interpretation call and replaced only through SetThresholds.
    /// </summary>
    private MeasurementThresholds _thresholds = MeasurementThresholds.Recommended;
    /// <summary>
    /// Remembers the reference row height while the reference panel is hidden, so showing it again
    /// restores the height the user last had.
    /// </summary>
    private GridLength _referenceHeight = new(4, GridUnitType.Star);
    private readonly string _ffmpeg;
    private readonly string _ffprobe;
    /// <summary>
    /// Returns the owner's loaded file, its probe and the selected track index; it is called again
    /// on each UpdateControls.
    /// </summary>
    private readonly Func<(string? File, ProbeResult? Probe, int? Selected)> _getLoaded;
    private readonly AudioPreviewPlayer _playback;

    private string? _input;
    private ProbeResult? _probe;
    /// <summary>
    /// Non-null exactly while RunAsync runs. Its token identifies the current job, and progress
    /// carrying any other token is ignored.
    /// </summary>
    private CancellationTokenSource? _operation;
    private AudioAnalysisResult? _result;
    private TrueHdAnalysisResult? _trueHd;
    /// <summary>
    /// Length in seconds of the visible waveform range; the scrollbar value holds its start.
    /// </summary>
    private double _visibleSeconds;
    /// <summary>
    /// _waveDetailWork is the pending detail read, _waveDetail the last finer waveform read for the
    /// viewport, and _waveDetailError its error text shown in the info line.
    /// </summary>
    private CancellationTokenSource? _waveDetailWork;
    private WavePreview? _waveDetail;
    private string? _waveDetailError;
    /// <summary>
    /// Set when the window is closed during a job; RunAsync calls Close again once the job has
    /// ended.
    /// </summary>
    private bool _closeRequested;
    /// <summary>
    /// These two flags are raised while the code sets scrollbar ranges, so the scroll handlers skip
    /// the intermediate value changes.
    /// </summary>
    private bool _changingViewport;
    private bool _changingSpectrumViewport;
    /// <summary>
    /// _spectrum is the whole spectrogram and _spectrumDetail a finer one for the current view;
    /// _spectrumScan holds diagnostic findings for the spectrogram's time range.
    /// </summary>
    private SpectrogramData? _spectrum;
    private SpectrogramData? _spectrumDetail;
    private CancellationTokenSource? _spectrumDetailWork;
    private InspectorScan? _spectrumScan;
    private InspectorFinding? _selectedFinding;
    /// <summary>
    /// Raised while marker or finding lists are changed in code, so their selection handlers do not
    /// start scans or select findings.
    /// </summary>
    private bool _resettingSpectrumMarkers;
    private string? _spectrumDetailError;
    private double _spectrumVisible;
    /// <summary>
    /// _measurementFinding is the finding offered for listening from the assessment, and
    /// _suggestedCorrection the correction control to bring into view.
    /// </summary>
    private InspectorFinding? _measurementFinding;
    private Control? _suggestedCorrection;

    /// <summary>
    /// Supplied by the owner; InspectFinding_Click passes it the source, the selected finding and
    /// the channel labels.
    /// </summary>
    internal Func<AudioSource, InspectorFinding, string[], Task>? OpenInspector { get; init; }

    internal AudioAnalysisWindow(string ffmpeg, string ffprobe,
        Func<(string? File, ProbeResult? Probe, int? Selected)> getLoaded)
    {
        // The window is resized to fit the work area but never below its minimum size. Example: a
        // 1400 px design width on a 1280 px work area becomes 1280.
        _ffmpeg = ffmpeg;
        _ffprobe = ffprobe;
        _getLoaded = getLoaded;
        InitializeComponent();
        var work = SystemParameters.WorkArea;
        Width = Math.Max(MinWidth, Math.Min(Width, work.Width));
        Height = Math.Max(MinHeight, Math.Min(Height, work.Height));
        // _playback needs the WavePlayer and WavePlaybackText elements, so it is created after
        // InitializeComponent.
        _playback = new AudioPreviewPlayer(WavePlayer, WavePlaybackText);
        // A waveform cursor move puts the spectrogram cursor at the same time and clears the shown
        // finding. If the spectrogram covers the time but it is off screen, the spectrogram is
        // centred on it. If playback is tied to the waveform, it seeks; if the seek fails,
        // playback restarts from the new position.
        _plot.CursorChanged += async position =>
        {
            _spectrumPlot.SetCursor(position);
            ShowFinding(null, position);
            var spectrum = _spectrum;
            if (spectrum is not null && position >= spectrum.StartSeconds && position <= spectrum.EndSeconds
                && (position < SpectrumScroll.Value || position > SpectrumScroll.Value + _spectrumVisible))
                SetSpectrumViewport(position - _spectrumVisible / 2, _spectrumVisible);
            if (_playback.PlaysOn(_plot) && !await _playback.SeekAsync(position))
                await PlayWaveAsync();
        };
        WaveHost.Content = _plot;
        SpectrumHost.Content = _spectrumPlot;
        _spectrumPlot.MarkerSelected += finding => SelectSpectrumFinding(finding, false);
        _plot.MarkerSelected += finding => SelectSpectrumFinding(finding, true);
        _plot.MarkerCaption = _spectrumPlot.MarkerCaption = finding =>
            FindingPresentation.Caption(finding, _spectrumScan?.Channels ?? []);
        // A time picked on the spectrogram stops playback, moves the waveform cursor and centres
        // the waveform when the time lies inside the report but outside the visible range.
        _spectrumPlot.TimeSelected += position =>
        {
            _playback.Stop();
            _plot.SetCursor(position);
            var result = _result?.Report;
            if (result is not null && position >= result.StartSeconds && position <= result.EndSeconds
                && (position < WaveScroll.Value || position > WaveScroll.Value + _visibleSeconds))
                SetViewport(position - _visibleSeconds / 2, _visibleSeconds);
        };
        SpectrumFloor.Text = $"{SpectrogramData.FloorDb:0} dBFS";
        SpectrumCeiling.Text = $"{SpectrogramData.CeilingDb:0} dBFS";
        _plot.SelectionChanged += (_, _) => ShowSelection();
        _clock.Tick += (_, _) => RenderTime();
        ModeBox.ItemsSource = new[]
        {
            new ModeOption(AudioAnalysisMode.Quick, "HITRA ANALIZA"),
            new ModeOption(AudioAnalysisMode.Full, "CELOTNA ANALIZA"),
            new ModeOption(AudioAnalysisMode.Segment, "ANALIZA ODSEKA")
        };
        // Index 1 makes Full the default mode.
        ModeBox.SelectedIndex = 1;
        MeasurementProfileBox.ItemsSource = Enum.GetValues<MeasurementProfile>()
            .Select(profile => new ProfileOption(profile, MeasurementInterpretation.Name(profile)))
            .ToArray();
        MeasurementProfileBox.SelectedIndex = 0;
        // NaN row height lets DataGrid rows size to their wrapped text.
        AssessmentGrid.RowHeight = ReferenceGrid.RowHeight = double.NaN;
        WriteThresholds();
        ShowCorrectionImpact();
        foreach (var value in new[] { MomentaryText, ShortTermText, IntegratedText })
            ((FrameworkElement)value.Parent).ToolTip = MeasurementInterpretation.LoudnessHelp;
        ((FrameworkElement)LraText.Parent).ToolTip = MeasurementInterpretation.LraHelp;
        DrSummary.ToolTip = DrGrid.ToolTip = MeasurementInterpretation.DrHelp;
        UpdateDrDetail();
        // Header tooltips are added from column 2 on, so MetricHelp must list its entries in the
        // order of those columns.
        for (var i = 0; i < MeasurementInterpretation.MetricHelp.Length; i++)
            StatsGrid.Columns[i + 2].Header = new TextBlock
            {
                Text = StatsGrid.Columns[i + 2].Header.ToString(),
                ToolTip = MeasurementInterpretation.MetricHelp[i]
            };
        // Picks up the owner's file, if any, as soon as the window opens.
        UseLoaded();
        UpdateControls();
    }

    /// <summary>
    /// Mode falls back to Full and Interpretation to General when nothing is selected.
    /// </summary>
    private AudioTrack? Track => (TrackBox.SelectedItem as TrackOption)?.Track;
    private AudioAnalysisMode Mode => (ModeBox.SelectedItem as ModeOption)?.Mode ?? AudioAnalysisMode.Full;
    private MeasurementProfile Interpretation =>
        (MeasurementProfileBox.SelectedItem as ProfileOption)?.Profile ?? MeasurementProfile.General;
    /// <summary>
    /// Checked on disk on each call, so tools removed while the window is open disable the actions
    /// on the next UpdateControls.
    /// </summary>
    private bool ToolsPresent => File.Exists(_ffmpeg) && File.Exists(_ffprobe);

    private void Window_Activated(object? sender, EventArgs e) => UpdateControls();

    /// <summary>
    /// Closing during a job is cancelled and the job is told to stop. RunAsync calls Close when it
    /// ends, and by then _operation is null, so this handler lets that close through.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_operation is null) return;
        e.Cancel = true;
        _closeRequested = true;
        _operation.Cancel();
        UpdateControls();
        SetStatus("Prekinjam …");
    }

    /// <summary>
    /// The tools check throws inside RunAsync, so the missing-tools message ends up in the notices
    /// like any other failure.
    /// </summary>
    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null) return;
        var dialog = new OpenFileDialog
        {
            Title = "Izberi datoteko za analizo",
            CheckFileExists = true,
            Filter = "Zvočne in video datoteke|*.wav;*.flac;*.ac3;*.eac3;*.thd;*.truehd;*.dts;*.aac;*.m4a;*.mp3;*.opus;*.ogg;*.mka;*.mkv;*.mp4;*.mov;*.avi;*.webm;*.m2ts|Vse datoteke|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync("Berem zvočne sledi …", async token =>
        {
            if (!ToolsPresent) throw new FileNotFoundException("V mapi programa morata biti FFmpeg in FFprobe.");
            var probe = await MediaProbe.ReadAsync(_ffprobe, dialog.FileName, token);
            token.ThrowIfCancellationRequested();
            ApplyFile(dialog.FileName, probe, null);
        });
    }

    private void UseLoaded_Click(object sender, RoutedEventArgs e) => UseLoaded();

    /// <summary>
    /// Ignored while a job runs. It does nothing unless the owner has both a file and its probe.
    /// </summary>
    private void UseLoaded()
    {
        if (_operation is not null) return;
        var loaded = _getLoaded();
        if (loaded.File is not null && loaded.Probe is not null)
            ApplyFile(loaded.File, loaded.Probe, loaded.Selected);
    }

    /// <summary>
    /// The track whose Index equals index is selected, else the first one. A null index or no match
    /// selects the first track, and no tracks leaves nothing selected. Setting SelectedItem raises
    /// TrackChanged, which clears all results of the previous track.
    /// </summary>
    private void ApplyFile(string file, ProbeResult probe, int? index)
    {
        _input = file;
        _probe = probe;
        FileLabel.Text = Path.GetFileName(file);
        FileLabel.ToolTip = file;
        FileMeta.Text = $"{probe.Tracks.Count} zvočnih sledi · {file}";
        var options = probe.Tracks.Select(track => new TrackOption(track)).ToList();
        TrackBox.ItemsSource = options;
        TrackBox.SelectedItem = options.FirstOrDefault(item => item.Track.Index == index) ?? options.FirstOrDefault();
        SetStatus("Pripravljeno");
        UpdateControls();
    }

    /// <summary>
    /// WaveHost is null while InitializeComponent raises this early, hence the guard. Everything
    /// tied to the old track is reset, and the range inputs go back to 0 up to the track duration
    /// (empty when unknown).
    /// </summary>
    private void TrackChanged(object sender, SelectionChangedEventArgs e)
    {
        if (WaveHost is null) return;
        ResetCorrection();
        ResetWaveform();
        ResetSpectrum();
        SpectrumChannel.ItemsSource = new[] { "Vsi kanali" };
        SpectrumChannel.SelectedIndex = 0;
        _trueHd = null;
        TrueHdDetails.Clear();
        TrueHdVerdict.Text = "";
        TrueHdTechnicalPanel.Visibility = Visibility.Collapsed;
        DiagnosticsText.Clear();
        DiagnosticsPanel.Visibility = Visibility.Collapsed;
        StartSeconds.Text = AudioAnalysisTime.Format(0, true);
        EndSeconds.Text = Track?.DurationSeconds is { } duration ? AudioAnalysisTime.Format(duration, true) : "";
        var supported = TrueHdAnalysis.Supports(Track);
        // When the new track does not support TrueHD checks and that tab is open, the view
        // switches to tab 0 before the tab is hidden.
        if (!supported && TrueHdTab.IsSelected) AnalysisTabs.SelectedIndex = 0;
        TrueHdTab.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        TrueHdProfile.Text = supported ? Track!.Profile : "";
        SetStatus(Track is null ? "Izberi zvočno sled" : "Pripravljeno");
        if (SpectrogramTab.IsSelected) LoadSpectrumChannels();
        UpdateControls();
    }

    private void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps the spectrogram's segment checkbox in step with Segment mode; the null guard
        // covers events raised during initialisation.
        if (SpectrumSegment is not null) SpectrumSegment.IsChecked = Mode == AudioAnalysisMode.Segment;
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync(false);
    private async void Reanalyze_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync(true);

    /// <summary>
    /// Opens a finding that came from the inspector. The file is probed again, and the method stops
    /// if a close was requested or a different file or track ended up selected. A segment padded by
    /// 0.75 s on each side is then analysed. Example: a finding at 10.2–10.5 s on a 60 s track
    /// gives 9.45–11.25 s. An unknown duration caps the end at end + 0.75.
    /// </summary>
    internal async Task OpenInspectorEventAsync(AudioSource source, double start, double end, int? channel)
    {
        if (_operation is not null) return;
        await RunAsync("Odpiram odsek iz Audio Inspectorja …", async token =>
        {
            var probe = await MediaProbe.ReadAsync(_ffprobe, source.Path, token);
            token.ThrowIfCancellationRequested();
            ApplyFile(source.Path, probe, source.Track.Index);
        });
        if (_closeRequested || _input != source.Path || Track is not { } track || track.Index != source.Track.Index) return;

        var full = track.DurationSeconds is > 0 ? track.DurationSeconds.Value : end + .75;
        var selectedStart = Math.Max(0, start - .75);
        var selectedEnd = Math.Min(end + .75, full);
        if (selectedEnd <= selectedStart) return;
        var scope = new AudioAnalysisScope(AudioAnalysisMode.Segment, selectedStart, selectedEnd);
        // Index 2 is Segment in ModeBox, which keeps the mode shown in line with the scope
        // analysed.
        ModeBox.SelectedIndex = 2;
        await AnalyzeAsync(false, scope);
        if (_result?.Report is not { } result) return;
        // The exact finding range is selected, clipped to the report end; nothing is selected if
        // clipping leaves it empty.
        var selectedRangeEnd = Math.Min(end, result.EndSeconds);
        if (selectedRangeEnd <= start) return;
        _plot.SetSelection(start, selectedRangeEnd);
        SpectrumChannel.ItemsSource = new[] { "Vsi kanali" }
            .Concat(result.Channels.Select(channelItem => channelItem.Channel)).ToArray();
        // Combo index 0 means all channels, so channel n maps to index n + 1; a channel that is
        // null or out of range selects index 0.
        var selectedChannel = channel is >= 0 && channel < result.Channels.Length
            ? channel.Value + 1
            : 0;
        WaveChannel.SelectedIndex = SpectrumChannel.SelectedIndex = selectedChannel;
        await AnalyzeSpectrumAsync(scope);
        if (_spectrum is not null) SpectrogramTab.IsSelected = true;
    }

    /// <summary>
    /// Uses exactScope when given. Otherwise the scope follows the mode, and in Segment mode it is
    /// read from the range inputs. repeat bypasses the cache read but still saves the new result.
    /// </summary>
    private async Task AnalyzeAsync(bool repeat, AudioAnalysisScope? exactScope = null)
    {
        if (_operation is not null || _input is not { } file || Track is not { } track) return;
        var scope = exactScope ?? new AudioAnalysisScope(Mode);
        if (exactScope is null && Mode == AudioAnalysisMode.Segment && !ReadRange(out scope)) return;
        ResetWaveform();
        await RunAsync("Pripravljam analizo …", async token =>
        {
            IProgress<AudioAnalysisProgress> progress = new Progress<AudioAnalysisProgress>(state =>
                ReceiveProgress(state, token, true));
            var (result, fromCache) = await Task.Run(async () =>
            {
                // A null key (the file or tool could not be read) turns caching off for this run.
                var key = await CacheKey(file, track, scope, token);
                if (!repeat && key is not null)
                {
                    progress.Report(new AudioAnalysisProgress(0, null, "Preverjam predpomnilnik …"));
                    var cached = await _cache.ReadAsync(key, token);
                    // The key is computed again after the read, and the cached result is used only
                    // if the file and tool still give the same key.
                    if (cached is not null && key == await CacheKey(file, track, scope, token)) return (cached, true);
                }
                var result = await AudioAnalysisService.AnalyzeAsync(_ffmpeg, file, track, progress, token, scope);
                if (key is not null)
                {
                    progress.Report(new AudioAnalysisProgress(result.Report.DurationSeconds, null,
                        "Shranjujem preverjeni rezultat …", result.Report.DurationSeconds));
                    // Before saving, the key is checked once more; a change during the analysis
                    // fails the run instead of caching a result for the wrong file state.
                    if (key != await CacheKey(file, track, scope, token))
                        throw new IOException("Zvočna datoteka ali orodje se je med analizo spremenilo.");
                    await _cache.SaveAsync(key, result, token);
                }
                return (result, false);
            }, token);
            token.ThrowIfCancellationRequested();
            ShowResult(result, fromCache);
        });
    }

    /// <summary>
    /// IO and access errors give null, and the analysis then runs without the cache; other
    /// exceptions still propagate.
    /// </summary>
    private async Task<string?> CacheKey(string file, AudioTrack track, AudioAnalysisScope scope,
        CancellationToken token)
    {
        try
        {
            return await AudioAnalysisCache.KeyAsync(file, _ffmpeg, track, scope, token);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private async void ClearCache_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Čistim predpomnilnik …", async token =>
        {
            await Task.Run(() => _cache.ClearAsync(token), token);
            SetStatus("Predpomnilnik počiščen");
        });

    private async void TrueHd_Click(object sender, RoutedEventArgs e) => await AnalyzeTrueHdAsync(true);
    private async void TrueHdQuick_Click(object sender, RoutedEventArgs e) => await AnalyzeTrueHdAsync(false);

    /// <summary>
    /// detailed chooses the full check over the quick one. Earlier TrueHD output is cleared before
    /// the job starts, so a failed run cannot leave old text shown.
    /// </summary>
    private async Task AnalyzeTrueHdAsync(bool detailed)
    {
        if (_operation is not null || _input is not { } file || Track is not { } track
            || !TrueHdAnalysis.Supports(track)) return;
        _trueHd = null;
        TrueHdVerdict.Text = "";
        TrueHdDetails.Clear();
        TrueHdTechnical.Clear();
        TrueHdTechnicalPanel.Visibility = Visibility.Collapsed;
        var format = _probe?.ContainerFormat ?? "";
        await RunAsync("Pripravljam analizo TrueHD …", async token =>
        {
            // Status updates carry a fraction but no time, so they are wrapped as progress at 0 s;
            // timeline reports carry audio seconds.
            IProgress<Models.TaskStatus> progress = new Progress<Models.TaskStatus>(state =>
                ReceiveProgress(new AudioAnalysisProgress(0, state.Fraction, state.Text), token, false));
            IProgress<AudioAnalysisProgress> timeline = new Progress<AudioAnalysisProgress>(state =>
                ReceiveProgress(state, token, false));
            var result = await Task.Run(() => TrueHdAnalysis.AnalyzeAsync(_ffmpeg, TrueHdAnalysis.ToolPath,
                file, track, format, progress, token, detailed, timeline), token);
            token.ThrowIfCancellationRequested();
            _trueHd = result;
            TrueHdVerdict.Text = result.Verdict;
            // The verdict turns green only for the success verdict. Other detailed verdicts use
            // Accent, and quick ones use normal text.
            TrueHdVerdict.Foreground = (Brush)FindResource(result.Verdict == "USPEŠNO"
                ? "Success"
                : result.Detailed ? "Accent" : "TextMain");
            // When the detailed summary starts with the verdict and a blank line, that prefix is
            // cut off, since the verdict already has its own label.
            TrueHdDetails.Text = result.Detailed && result.Summary.StartsWith(result.Verdict + "\n\n", StringComparison.Ordinal)
                ? result.Summary[(result.Verdict.Length + 2)..] : result.Summary;
            TrueHdDetails.ScrollToHome();
            TrueHdTechnical.Text = result.Technical;
            TrueHdTechnicalPanel.IsExpanded = false;
            TrueHdTechnicalPanel.Visibility = result.Technical.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            AnalysisProgressBar.Value = 100;
            PercentText.Text = "Napredek 100 %";
            if (result.DurationSeconds is { } duration)
                ProcessedText.Text = $"Obdelan zvok {AudioAnalysisTime.Format(duration, false)} / {AudioAnalysisTime.Format(duration, false)}";
            // The status is marked as a warning when there are warnings, or when a detailed check
            // did not confirm conformance.
            SetStatus(result.Verdict, result.HasWarnings || (result.Detailed && !result.Conformant));
        });
        // _trueHd stays null when the job failed or was cancelled. The cancellation text is chosen
        // by the status that RunAsync set.
        if (_trueHd is null)
        {
            TrueHdVerdict.Text = "NI MOGOČE POTRDITI";
            TrueHdDetails.Text = StatusText.Text == "Prekinjeno"
                ? "Preverjanje je bilo prekinjeno."
                : "Preverjanje ni dalo zanesljivega rezultata. Glej obvestila.";
        }
    }

    /// <summary>
    /// Cancelling triggers the token, and UpdateControls then disables the Cancel button because
    /// cancellation is already requested. The job itself ends when its code notices the token.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _operation?.Cancel();
        _timing.ResetEstimate();
        EtaText.Text = "";
        UpdateControls();
        SetStatus("Prekinjam …");
    }

    /// <summary>
    /// Needs either an analysis result or a TrueHD result. The selection, the technical flag, the
    /// profile and the current thresholds are passed to the export.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null || _input is not { } file || Track is not { } track) return;
        if (_result is null && _trueHd is null) return;
        var dialog = new SaveFileDialog
        {
            Title = "Shrani poročilo analize",
            Filter = "Besedilno poročilo (*.txt)|*.txt|Podatki JSON (*.json)|*.json",
            FileName = Path.GetFileNameWithoutExtension(file) + "-analiza",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync("Shranjujem poročilo …", async token =>
        {
            await AudioAnalysisExport.SaveAsync(dialog.FileName, file, track, _result?.Report, _trueHd,
                _plot.SelectedRange, token, IncludeTechnical.IsChecked == true, Interpretation, _thresholds);
            AnalysisProgressBar.Value = 100;
            SetStatus("Poročilo shranjeno");
        });
    }

    /// <summary>
    /// True only for the token of the running job when that job has not been cancelled; reports
    /// from older or cancelled jobs fail this test.
    /// </summary>
    private bool IsCurrent(CancellationToken token) => _operation?.Token == token && !token.IsCancellationRequested;

    private void ReceiveProgress(AudioAnalysisProgress state, CancellationToken token,
        bool waveform)
    {
        // Reports of a finished fraction (1) are dropped, and the bar is capped at 99, so only the
        // job's own code sets 100. RunAsync reads that 100 as completion. Example: 0.995 shows 99
        // %.
        if (!IsCurrent(token) || state.Fraction == 1) return;
        // Remaining time is estimated only when the report says a total is usable for estimating.
        _timing.Observe(state.Seconds, state.CanEstimate ? state.TotalSeconds : null);
        AnalysisProgressBar.IsIndeterminate = state.Fraction is null;
        if (state.Fraction is { } fraction)
            AnalysisProgressBar.Value = Math.Clamp(fraction * 100, 0, 99);
        PercentText.Text = state.Fraction is { } percent
            ? $"Napredek{(state.StageProgress ? " opravila" : "")} {Math.Min(99, (int)(percent * 100))} %" : "";
        ProcessedText.Text = state.Seconds > 0 || state.TotalSeconds is not null
            ? $"Obdelan zvok {AudioAnalysisTime.Format(state.Seconds, false)} / {(state.TotalSeconds is { } total ? AudioAnalysisTime.Format(total, false) : "neznano")}"
            : "";
        SetStatus(state.Message);
        // Only the main analysis passes waveform = true, so partial previews never replace the
        // waveform during spectrogram or TrueHD jobs.
        if (waveform && state.Preview is { } preview)
        {
            _plot.SetPreview(preview);
            _plot.SetViewport(preview.StartSeconds, preview.Waveform.Frames / (double)preview.SampleRate);
            WaveEmpty.Visibility = Visibility.Collapsed;
            WaveInfo.Text = "Delni predogled · analiza še teče";
        }
        RenderTime();
    }

    private void RenderTime()
    {
        ElapsedText.Text = _timing.Elapsed;
        EtaText.Text = _timing.Remaining;
    }

    /// <summary>
    /// Runs one job at a time and returns at once if another is running. It resets the progress and
    /// notice UI, awaits the action and turns failures into the status and notices. Cancellation is
    /// treated as such only when this job's own token was cancelled; any other
    /// OperationCanceledException is reported as a failure.
    /// </summary>
    private async Task RunAsync(string status, Func<CancellationToken, Task> action)
    {
        if (_operation is not null) return;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        _playback.Stop();
        _timing.Start();
        _clock.Start();
        DiagnosticsPanel.Visibility = Visibility.Collapsed;
        TechnicalPanel.IsExpanded = false;
        DiagnosticsText.Clear();
        NoticesText.Clear();
        PercentText.Text = EtaText.Text = ProcessedText.Text = "";
        AnalysisProgressBar.Value = 0;
        AnalysisProgressBar.IsIndeterminate = true;
        UpdateControls();
        SetStatus(status);
        RenderTime();
        try
        {
            await action(operation.Token);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // A partial preview is cleared only when there is no completed result.
            if (_result is null) ClearPreview();
            SetStatus("Prekinjeno");
        }
        catch (Exception e)
        {
            SetStatus("Opravilo ni uspelo", true);
            if (_result is null) ClearPreview();
            // The error text is split at the first newline: the first line becomes the notice and
            // the rest its detail. Example: "A\nB\nC" gives "A" with detail "B\nC".
            var message = e.Message.Split('\n', 2);
            ShowNotices([new AudioNotice(AudioNoticeLevel.Error, message[0],
                message.Length == 2 ? message[1] : null)]);
        }
        finally
        {
            // _operation is cleared before UpdateControls, so controls re-enable. The token source
            // itself is disposed when the method leaves, through using.
            _operation = null;
            _clock.Stop();
            // A run counts as complete only if the action set the bar to 100 and it was not
            // cancelled; that decides whether remaining time shows zero.
            var complete = AnalysisProgressBar.Value == 100 && !operation.IsCancellationRequested;
            _timing.Finish(complete);
            ElapsedText.Text = _timing.Elapsed;
            EtaText.Text = complete ? "Preostali čas 00:00:00" : "";
            AnalysisProgressBar.IsIndeterminate = false;
            UpdateControls();
        }
        // Completes a close that Window_Closing deferred.
        if (_closeRequested) Close();
    }

    /// <summary>
    /// Enables each control for the current state: an operation running, a file and track loaded,
    /// a result, a spectrogram, a selection, a TrueHD track and the tools present.
    /// </summary>
    private void UpdateControls()
    {
        // ready means no job is running; loaded further needs a file, a track and both tools.
        var ready = _operation is null;
        var loaded = ready && _input is not null && Track is not null && ToolsPresent;
        PickButton.IsEnabled = ClearCacheButton.IsEnabled = AnalysisOptions.IsEnabled = ready;
        UseLoadedButton.IsEnabled = ready && _getLoaded().File is not null;
        TrackBox.IsEnabled = ready && _probe is not null;
        RunButton.IsEnabled = RefreshButton.IsEnabled = SpectrumButton.IsEnabled = loaded;
        // Enabled only while a job is running and has not already been asked to cancel.
        CancelButton.IsEnabled = _operation is { IsCancellationRequested: false };
        SaveButton.IsEnabled = ready && (_result is not null || _trueHd is not null);
        WaveTools.IsEnabled = _result is not null;
        WavePlaybackTools.IsEnabled = MeasurementListen.IsEnabled = FindingActions.IsEnabled = ready && _input is not null;
        SpectrumMarkers.IsEnabled = SpectrumScroll.IsEnabled = ready && _spectrum is not null;
        SpectrumPlayButton.IsEnabled = ready && _plot.SelectedRange is not null;
        // TrueHD buttons also need a supporting track and the TrueHD tool file on disk.
        TrueHdQuickButton.IsEnabled = TrueHdButton.IsEnabled = loaded && TrueHdAnalysis.Supports(Track) && File.Exists(TrueHdAnalysis.ToolPath);
        UpdateCorrectionControls(ready);
    }

    /// <summary>
    /// Follows the waveform selection: fills the range inputs and hands the range to the
    /// spectrogram and its playback.
    /// </summary>
    private void ShowSelection()
    {
        // The range inputs are filled only when a range exists; clearing the selection leaves
        // their text as it was.
        var range = _plot.SelectedRange;
        if (range is var (start, end))
        {
            StartSeconds.Text = AudioAnalysisTime.Format(start, true);
            EndSeconds.Text = AudioAnalysisTime.Format(end, true);
        }
        _spectrumPlot.SetSelection(range);
        SpectrumPlaybackPanel.Visibility = range is null ? Visibility.Collapsed : Visibility.Visible;
        ShowWaveInfo();
        UpdateControls();
    }

    /// <summary>
    /// Cancels detail reads, stops playback and disposes correction clips; jobs inside RunAsync are
    /// handled in Window_Closing.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        _waveDetailWork?.Cancel();
        _spectrumDetailWork?.Cancel();
        _playback?.Stop();
        ResetCorrection();
    }

    private void WavePause_Click(object sender, RoutedEventArgs e) => _playback.Pause();
    private void WaveStop_Click(object sender, RoutedEventArgs e) => _playback.Stop();
    /// <summary>
    /// Resumes a paused preview if possible, otherwise starts a new one.
    /// </summary>
    private async void WavePlay_Click(object sender, RoutedEventArgs e)
    {
        if (!_playback.Resume()) await PlayWaveAsync();
    }

    private async void WaveChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changing the channel while playback is active restarts it with the new channel;
        // _playback can be null during initialisation.
        if (_playback?.Active == true && WaveChannel.SelectedIndex >= 0) await PlayWaveAsync();
    }

    /// <summary>
    /// Plays the selection, or from the cursor to the report end, clipped to the report range. An
    /// empty range starts nothing.
    /// </summary>
    private Task PlayWaveAsync()
    {
        if (_operation is not null || _result is not { } result || Track is not { } track) return Task.CompletedTask;
        var start = Math.Max(result.Report.StartSeconds, _plot.SelectedRange?.Start ?? _plot.CursorSeconds ?? result.Report.StartSeconds);
        var end = Math.Min(result.Report.EndSeconds, _plot.SelectedRange?.End ?? result.Report.EndSeconds);
        return end <= start ? Task.CompletedTask
            : _playback.PlayAsync(AudioPreviewPlayer.Original(_ffmpeg,
                new AudioSource(result.Report.File, track), start, end, WaveChannel,
                label: "izvirnik"), _plot);
    }

    /// <summary>
    /// Clears the analysis result and all views derived from it. ShowCorrectionImpact runs after
    /// _result is cleared.
    /// </summary>
    private void ResetWaveform()
    {
        _playback?.Stop();
        _waveDetailWork?.Cancel();
        _waveDetail = null;
        _waveDetailError = null;
        WaveVisibleChannels.Children.Clear();
        _result = null;
        ShowCorrectionImpact();
        _plot.SetData(null);
        StatsGrid.ItemsSource = DrGrid.ItemsSource = null;
        AssessmentGrid.ItemsSource = null;
        AnalysisSummaryText.Text = "";
        ProgrammeAssessment.Visibility = Visibility.Collapsed;
        MomentaryText.Text = ShortTermText.Text = IntegratedText.Text = LraText.Text = "—";
        DrSummary.Text = "Skupni dinamični razpon (DR) —";
        MethodsText.Text = "";
        ClearPreview();
        WaveScroll.Minimum = WaveScroll.Maximum = 0;
        AnalysisProgressBar.Value = 0;
    }

    private void ClearPreview()
    {
        _plot.SetPreview(null);
        WaveInfo.Text = "";
        WaveEmpty.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Stores the result and fills every analysis view. A checkbox per channel toggles that channel
    /// on the plot. index is a copy of the loop variable, so each handler keeps its own channel.
    /// </summary>
    private void ShowResult(AudioAnalysisResult result, bool cached)
    {
        _result = result;
        var report = result.Report;
        _plot.SetData(result);
        AudioPreviewPlayer.SetChannels(WaveChannel, report.Channels.Select(channel => channel.Channel));
        WaveVisibleChannels.Children.Clear();
        for (var channel = 0; channel < report.Channels.Length; channel++)
        {
            var index = channel;
            var name = report.Channels[index].Channel;
            var check = new CheckBox
            {
                Content = name,
                ToolTip = AudioPreviewPlayer.DescribeChannel(name),
                IsChecked = true,
                Foreground = Foreground,
                Margin = new Thickness(0, 1, 12, 2)
            };
            check.Checked += (_, _) => _plot.SetChannelVisible(index, true);
            check.Unchecked += (_, _) => _plot.SetChannelVisible(index, false);
            WaveVisibleChannels.Children.Add(check);
        }
        ShowInterpretation(report);
        ShowCorrectionImpact();
        MomentaryText.Text = WithUnit(report.Loudness.MaximumMomentaryLufs, "LUFS");
        ShortTermText.Text = WithUnit(report.Loudness.MaximumShortTermLufs, "LUFS");
        IntegratedText.Text = WithUnit(report.Loudness.IntegratedLufs, "LUFS");
        LraText.Text = WithUnit(report.Loudness.RangeLu, "LU");
        DrSummary.Text = $"Skupni dinamični razpon (DR) {WithUnit(report.DynamicRangeDb, "dB")}";
        MethodsText.Text = DescribeScope(report) + " · Izberi vrstico za ocene kanala";
        WaveEmpty.Visibility = Visibility.Collapsed;
        // For a Quick report of a track with known duration, the range inputs keep their values;
        // otherwise they take the report's range.
        if (!(report.Mode == AudioAnalysisMode.Quick && Track?.DurationSeconds is > 0))
        {
            StartSeconds.Text = AudioAnalysisTime.Format(report.StartSeconds, true);
            EndSeconds.Text = AudioAnalysisTime.Format(report.EndSeconds, true);
        }
        SetViewport(report.StartSeconds, report.DurationSeconds);
        AnalysisProgressBar.Value = 100;
        PercentText.Text = "Napredek 100 %";
        ProcessedText.Text = $"Obdelan zvok {AudioAnalysisTime.Format(report.DurationSeconds, false)} / {AudioAnalysisTime.Format(report.DurationSeconds, false)}";
        var warned = report.Warnings.Length > 0;
        var status = cached ? "Rezultat iz predpomnilnika"
            : report.Mode == AudioAnalysisMode.Quick ? "Predogled pripravljen" : "Analiza končana";
        SetStatus(warned ? $"{status} · opozorila" : status, warned);
        ShowNotices(report.Notices ?? []);
    }

    private void MeasurementProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        // These controls may not exist yet when the first selection is set during
        // InitializeComponent.
        if (MeasurementProfileDescription is not null)
            MeasurementProfileDescription.Text = Interpretation switch
            {
                MeasurementProfile.Film => "Upošteva, da imajo filmi pogosto velike razlike med tihimi dialogi in glasnimi prizori.",
                MeasurementProfile.TvOptima => "Primerja meritve s ciljnimi vrednostmi za televizijski stereo zvok.",
                _ => "Osnovni pregled tehničnih lastnosti zvoka."
            };
        if (ReferenceGrid is not null)
            ReferenceGrid.ItemsSource = MeasurementInterpretation.References(Interpretation, _thresholds);
        if (_result is not { } result) return;
        ShowInterpretation(result.Report);
    }

    /// <summary>
    /// Ratings depend on the profile and thresholds, so they are rebuilt here. Grid selections are
    /// saved and restored by index, because replacing ItemsSource resets them. Both grids share the
    /// same rows array.
    /// </summary>
    private void ShowInterpretation(AudioAnalysisReport report)
    {
        var profile = Interpretation;
        var stereo = MeasurementInterpretation.Stereo(report);
        var channelSelection = StatsGrid.SelectedIndex;
        var dynamicSelection = DrGrid.SelectedIndex;
        var rows = report.Channels
            .Select(channel => new ChannelRow(channel,
                MeasurementInterpretation.Channel(channel, profile, stereo, _thresholds)))
            .ToArray();
        StatsGrid.ItemsSource = DrGrid.ItemsSource = rows;
        StatsGrid.SelectedIndex = channelSelection;
        DrGrid.SelectedIndex = dynamicSelection;
        var programme = MeasurementInterpretation.Programme(report, profile);
        ProgrammeRating.Content = programme;
        ProgrammeDetail.Text = programme.Detail;
        ProgrammeAssessment.Visibility = Visibility.Visible;
        var summary = MeasurementInterpretation.Summary(report, profile, _thresholds);
        AnalysisSummaryText.Text = summary.Detail;
        AnalysisSummaryText.Foreground = summary.Level switch
        {
            MeasurementStatus.Problem => (Brush)FindResource("AnalysisProblem"),
            MeasurementStatus.Review => (Brush)FindResource("Accent"),
            MeasurementStatus.Suitable => (Brush)FindResource("AnalysisSuitable"),
            _ => (Brush)FindResource("AnalysisSecondary")
        };
        UpdateDrDetail();
        UpdateAssessment();
    }

    private void MeasurementSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AssessmentGrid is not null) UpdateAssessment();
    }

    private void DrSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DrDetail is not null) UpdateDrDetail();
    }

    private void UpdateDrDetail()
    {
        // Only the note changes with the profile; the rating is always Unrated, as the value alone
        // cannot show a problem.
        var note = Interpretation == MeasurementProfile.Film
            ? "Pri filmih so velike razlike med tihim govorom in glasnimi učinki pogosto namerne."
            : "Pri filmih so večje razlike med tihimi in glasnimi prizori pogosto namerne.";
        var result = DrGrid.SelectedItem is ChannelRow row
            ? $"{row.Channel} · {WithUnit(row.Metrics.DynamicRangeDb, "dB")}\n" : "";
        DrRating.Content = new MeasurementRating(MeasurementStatus.Unrated,
            "Velikost razpona je odvisna od vsebine. Iz same vrednosti ni mogoče potrditi težave.");
        DrDetail.Text = result +
            MeasurementInterpretation.DrHelp + "\n"
            + note + " Če moraš pogosto spreminjati glasnost ali težko razumeš govor, poslušaj tih in glasen prizor.";
    }

    /// <summary>
    /// With a channel row selected, its metric assessments are shown. Otherwise programme-level
    /// metrics are shown, or nothing when there is no result. A Listen button is offered only for a
    /// channel rated Problem or Review, using the first scan finding of the full-scale or clipping
    /// kinds on that channel (or related to it) that lies inside the report range.
    /// </summary>
    private void UpdateAssessment()
    {
        _measurementFinding = null;
        if (_result?.Report is { } report && StatsGrid.SelectedItem is ChannelRow row)
        {
            AssessmentGrid.ItemsSource = MeasurementInterpretation
                .ChannelMetrics(row.Metrics, Interpretation,
                    MeasurementInterpretation.Stereo(report), _thresholds)
                .Select(metric => new AssessmentRow(metric)).ToArray();
            // IndexOf compares references, so row.Metrics must be the same instance that is held
            // in report.Channels.
            var channel = Array.IndexOf(report.Channels, row.Metrics);
            if (row.Rating.Level is MeasurementStatus.Problem or MeasurementStatus.Review)
                _measurementFinding = _spectrumScan?.Findings.FirstOrDefault(f =>
                    (f.Channel == channel || f.Related?.Contains(channel) == true)
                    && f.Start >= report.StartSeconds && f.End <= report.EndSeconds
                    && f.Kind is "Preseganje polne skale" or "Možen clipping");
        }
        else AssessmentGrid.ItemsSource = _result is { } analysis
            ? MeasurementInterpretation.ProgrammeMetrics(analysis.Report, Interpretation)
                .Select(metric => new AssessmentRow(metric)).ToArray()
            : null;
        MeasurementListen.Visibility = _measurementFinding is null ? Visibility.Collapsed : Visibility.Visible;
        ShowMeasurementCorrection();
    }

    private void AssessmentSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowMeasurementCorrection();
    }

    /// <summary>
    /// Maps a flagged metric to a hint and, where one fits, the correction control that addresses
    /// it. A flagged channel with no metric selected gets a prompt to pick one. Any other case
    /// hides the panel.
    /// </summary>
    private void ShowMeasurementCorrection()
    {
        if (MeasurementCorrectionPanel is null) return;
        _suggestedCorrection = null;
        var hint = "";
        var row = AssessmentGrid?.SelectedItem as AssessmentRow;
        if (row?.Rating.Level is MeasurementStatus.Review or MeasurementStatus.Problem)
            (hint, _suggestedCorrection) = row.Metric switch
            {
                "Pravi vrh" or "Vzorčni vrh" or "Vzorci nad 0 dBFS" =>
                    ("Vrhove lahko znižaš po celotni sledi ali uporabiš omejevalnik za kratke sunke. Že odrezanega zvoka s tem ne moreš obnoviti.", (Control)CorrectionPeakMode),
                "Možen clipping" =>
                    ("Najprej poslušaj glasen odsek. Če je bil zvok že odrezan, ga običajno znižanje vrhov ne obnovi.", null),
                "DC odmik" =>
                    ("Če se odmik pojavlja skozi celotno sled, ga lahko zmanjšaš z možnostjo »Odstrani DC odmik«. Najprej preveri izvor.", (Control)CorrectionDc),
                "Integrirana glasnost" =>
                    ("Če je izbrani cilj primeren za predvajanje, lahko prilagodiš povprečno glasnost z normalizacijo.", (Control)CorrectionNormalize),
                _ => ("Poslušaj ustrezen odsek in presodi meritev v kontekstu izbrane vsebine.", null)
            };
        else if (row is null && StatsGrid.SelectedItem is ChannelRow { Rating.Level: MeasurementStatus.Review or MeasurementStatus.Problem })
            hint = "Izberi posamezno meritev z opozorilom. Prikazalo se bo, kaj lahko preveriš in katere možnosti so na voljo.";
        MeasurementCorrectionHint.Text = hint;
        MeasurementCorrectionPanel.Visibility = hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MeasurementCorrectionButton.Visibility = _suggestedCorrection is null
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenMeasurementCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (_suggestedCorrection is not { } target) return;
        CorrectionTab.IsSelected = true;
        // Bringing the control into view is posted at Loaded priority, so the newly selected tab
        // is laid out before BringIntoView and Focus run.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            target.BringIntoView();
            target.Focus();
        }));
    }

    private void ListenMeasurement_Click(object sender, RoutedEventArgs e)
    {
        // Selects the finding first, because ListenFinding_Click plays whatever _selectedFinding
        // holds.
        if (_measurementFinding is not { } finding) return;
        SelectSpectrumFinding(finding, true);
        ListenFinding_Click(sender, e);
    }

    private void ReferenceVisibilityChanged(object sender, RoutedEventArgs e)
    {
        if (ReferenceTabs is null) return;
        var shown = ReferenceToggle.IsChecked == true;
        // The height is saved only when hiding, so showing the panel restores the last height set
        // by the splitter.
        if (!shown) _referenceHeight = ReferenceRow.Height;
        ReferenceRow.MinHeight = shown ? 176 : 0;
        ReferenceRow.Height = shown ? _referenceHeight : GridLength.Auto;
        ReferenceTabs.Visibility = MeasurementSplitter.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// ToString supplies the text that the combo boxes and lists show for these records.
    /// </summary>
    private sealed record SpectrumMarkerOption(InspectorFinding Finding, string Channel)
    {
        public string Time => AudioAnalysisTime.Format(Finding.Start, true);
        public string Name => $"{FindingPresentation.Name(Finding.Kind)} · {Channel}";
        public override string ToString() => $"{Time} · {Name}";
    }

    private sealed record ModeOption(AudioAnalysisMode Mode, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record ProfileOption(MeasurementProfile Profile, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record TrackOption(AudioTrack Track)
    {
        public override string ToString() =>
            $"#{Track.Order} · {Track.Language} · {Track.CodecDisplay} · {Track.ChannelsDisplay} · {Track.Title}";
    }

    private sealed record AssessmentRow(MetricAssessment Assessment)
    {
        public string Metric => Assessment.Metric;
        public string Value => Assessment.Value;
        public MeasurementRating Rating => Assessment.Rating;
        public string Explanation
        {
            get
            {
                var context = Metric switch
                {
                    "Pravi vrh" => "Pravi vrh (dBTP) oceni najvišjo raven tudi med vzorci. Nad 0 dBTP opozarja na tveganje preobremenitve. Za slišni učinek poslušaj odsek z vrhom. Preseganje med vzorci samo po sebi ne potrdi odrezanih vzorcev.",
                    "Vzorčni vrh" => MeasurementInterpretation.PeakHelp,
                    "Maks. RMS" => MeasurementInterpretation.RmsHelp,
                    "Min. RMS" => MeasurementInterpretation.RmsHelp,
                    "Skupni RMS" => MeasurementInterpretation.RmsHelp,
                    "Možen clipping" => "Možen clipping šteje vzorce blizu polne skale. Drugi števec pokaže dejanske prekoračitve v dekodiranem PCM. Poslušaj glasne odseke, da oceniš morebitno slišnost. Iz števca ni mogoče določiti vzroka ali potrditi predhodnega rezanja.",
                    "Vzorci nad 0 dBFS" => "Možen clipping šteje vzorce blizu polne skale. Drugi števec pokaže dejanske prekoračitve v dekodiranem PCM. Poslušaj glasne odseke, da oceniš morebitno slišnost. Iz števca ni mogoče določiti vzroka ali potrditi predhodnega rezanja.",
                    "DC odmik" => MeasurementInterpretation.DcHelp,
                    "Najvišja trenutna glasnost" => MeasurementInterpretation.LoudnessHelp,
                    "Najvišja kratkotrajna glasnost" => MeasurementInterpretation.LoudnessHelp,
                    "Integrirana glasnost" => MeasurementInterpretation.LoudnessHelp,
                    "Razpon glasnosti (LRA)" => MeasurementInterpretation.LraHelp,
                    "Dinamični razpon (DR)" => MeasurementInterpretation.DrHelp,
                    _ => ""
                };
                // The help text is appended to the rating detail unless there is none or it is the
                // same text.
                return context.Length == 0 || context == Rating.Detail ? Rating.Detail : $"{Rating.Detail} {context}";
            }
        }
    }

    private sealed record ChannelRow(ChannelMeasurements Metrics, MeasurementRating Rating)
    {
        /// <summary>
        /// Known channel codes get a descriptive name after the code; unknown codes are shown as
        /// they are.
        /// </summary>
        public string Channel => Metrics.Channel switch
        {
            "FL" => $"{Metrics.Channel} – Sprednji levi",
            "FR" => $"{Metrics.Channel} – Sprednji desni",
            "FC" => $"{Metrics.Channel} – Sprednji sredinski",
            "LFE" => $"{Metrics.Channel} – Nizkofrekvenčni kanal",
            "LFE2" => $"{Metrics.Channel} – Drugi nizkofrekvenčni kanal",
            "SL" => $"{Metrics.Channel} – Stranski levi",
            "SR" => $"{Metrics.Channel} – Stranski desni",
            "BL" => $"{Metrics.Channel} – Zadnji levi",
            "BR" => $"{Metrics.Channel} – Zadnji desni",
            "BC" => $"{Metrics.Channel} – Zadnji sredinski",
            "FLC" => $"{Metrics.Channel} – Sprednji levo od sredine",
            "FRC" => $"{Metrics.Channel} – Sprednji desno od sredine",
            "TC" => $"{Metrics.Channel} – Zgornji sredinski",
            "TFL" => $"{Metrics.Channel} – Zgornji sprednji levi",
            "TFR" => $"{Metrics.Channel} – Zgornji sprednji desni",
            "TFC" => $"{Metrics.Channel} – Zgornji sprednji sredinski",
            "TBL" => $"{Metrics.Channel} – Zgornji zadnji levi",
            "TBR" => $"{Metrics.Channel} – Zgornji zadnji desni",
            "TBC" => $"{Metrics.Channel} – Zgornji zadnji sredinski",
            "TSL" => $"{Metrics.Channel} – Zgornji stranski levi",
            "TSR" => $"{Metrics.Channel} – Zgornji stranski desni",
            "WL" => $"{Metrics.Channel} – Široki levi",
            "WR" => $"{Metrics.Channel} – Široki desni",
            "SDL" => $"{Metrics.Channel} – Prostorski direktni levi",
            "SDR" => $"{Metrics.Channel} – Prostorski direktni desni",
            "BFC" => $"{Metrics.Channel} – Spodnji sprednji sredinski",
            "BFL" => $"{Metrics.Channel} – Spodnji sprednji levi",
            "BFR" => $"{Metrics.Channel} – Spodnji sprednji desni",
            _ => Metrics.Channel
        };
        public string TruePeak => AudioAnalysisExport.Format(Metrics.TruePeakDbtp);
        public string SamplePeak => AudioAnalysisExport.Format(Metrics.SamplePeakDbfs);
        public string MaxRms => AudioAnalysisExport.Format(Metrics.MaximumRmsDbfs);
        public string MinRms => AudioAnalysisExport.Format(Metrics.MinimumRmsDbfs);
        public string OverallRms => AudioAnalysisExport.Format(Metrics.OverallRmsDbfs);
        public string PossibleClips => Metrics.PossibleClippedSamples.ToString("N0");
        public string Overs => Metrics.AboveFullScaleSamples.ToString("N0");
        /// <summary>
        /// DcOffset is a fraction; it is shown as a percent with four decimals.
        /// </summary>
        public string Dc => (Metrics.DcOffset * 100).ToString("0.0000");
        public string Dr => AudioAnalysisExport.Format(Metrics.DynamicRangeDb);
    }

    private void WriteThresholds()
    {
        // Values are written in the current culture. ReadDecimal turns commas into dots, so a
        // comma decimal written here reads back.
        LowRmsInput.Text = _thresholds.LowRms.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        DcInput.Text = _thresholds.DcPercent.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        MetricHelp.Text = MeasurementInterpretation.AppliedRules(_thresholds) + " Praga spremenita samo oceno.";
        ReferenceGrid.ItemsSource = MeasurementInterpretation.References(Interpretation, _thresholds);
    }

    private void ApplyThresholds_Click(object sender, RoutedEventArgs e)
    {
        // Both values must parse and fit their ranges, or nothing changes and a warning status is
        // shown.
        if (!ReadDecimal(LowRmsInput.Text, out var lowRms) || lowRms is < -150 or > 0
            || !ReadDecimal(DcInput.Text, out var dcPercent) || dcPercent is < .01 or > 100)
        {
            SetStatus("Vnesi RMS od −150 do 0 dBFS in DC od 0,01 do 100 %.", true);
            return;
        }
        SetThresholds(new MeasurementThresholds(lowRms, dcPercent));
    }

    private void ResetThresholds_Click(object sender, RoutedEventArgs e) =>
        SetThresholds(MeasurementThresholds.Recommended);

    /// <summary>
    /// New thresholds change the references and, when a result exists, all ratings; the
    /// measurements stay the same.
    /// </summary>
    private void SetThresholds(MeasurementThresholds thresholds)
    {
        _thresholds = thresholds;
        WriteThresholds();
        if (_result is { } result) ShowInterpretation(result.Report);
    }

    /// <summary>
    /// Commas become dots and parsing uses the invariant culture, so "1,5" and "1.5" both give 1.5.
    /// Non-finite values, including overflowing input, return false.
    /// </summary>
    private static bool ReadDecimal(string text, out double value) =>
        double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    private static string DescribeScope(AudioAnalysisReport report) => report.Mode == AudioAnalysisMode.Full
        ? report.Scope
        : $"{report.Scope} · {AudioAnalysisTime.Format(report.StartSeconds, true)}–{AudioAnalysisTime.Format(report.EndSeconds, true)}";

    /// <summary>
    /// Status text is also mirrored to the correction tab while a correction job runs.
    /// </summary>
    private void SetStatus(string text, bool warning = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = (Brush)FindResource(warning ? "Accent" : "TextMain");
        if (_correctionOperation) SetCorrectionFeedback(text, warning);
    }

    /// <summary>
    /// Notices with the same level and message are merged into one line with their counts summed.
    /// Details are listed one per notice with their own count. The diagnostics panel opens expanded
    /// when any notice is above Information.
    /// </summary>
    private void ShowNotices(AudioNotice[] notices)
    {
        NoticesText.Text = string.Join(Environment.NewLine,
            notices.GroupBy(notice => (notice.Level, notice.Message)).Select(group =>
            {
                var count = group.Sum(notice => notice.Count);
                return $"{NoticeLabel(group.Key.Level)} · {group.Key.Message}"
                    + (count > 1 ? $" ({count:N0} pojavitev)" : "");
            }));
        DiagnosticsText.Text = string.Join(Environment.NewLine,
            notices.Where(notice => notice.Detail is not null)
                .Select(notice => notice.Count > 1 ? $"{notice.Detail} (×{notice.Count:N0})" : notice.Detail));
        TechnicalPanel.IsExpanded = false;
        TechnicalPanel.Visibility = DiagnosticsText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsPanel.IsExpanded = notices.Any(notice => notice.Level != AudioNoticeLevel.Information);
        DiagnosticsPanel.Visibility = notices.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string NoticeLabel(AudioNoticeLevel level) => level switch
    {
        AudioNoticeLevel.Warning => "Opozorilo",
        AudioNoticeLevel.Error => "Napaka",
        _ => "Informacija"
    };

    /// <summary>
    /// Zoom halves or doubles the visible length around its centre. Example: 10 s shown from 20 s
    /// becomes 5 s from 22.5 s, still centred on 25 s.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(.5);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(2);
    private void Full_Click(object sender, RoutedEventArgs e)
    {
        if (_result is not null) SetViewport(_result.Report.StartSeconds, _result.Report.DurationSeconds);
    }

    private void Zoom(double multiplier)
    {
        var length = _visibleSeconds * multiplier;
        SetViewport(WaveScroll.Value + (_visibleSeconds - length) / 2, length);
    }

    /// <summary>
    /// The length is clamped between 0.25 s (or the whole duration if shorter) and the duration.
    /// Minimum is set to 0 first, so setting Maximum is not pushed up by an older, larger Minimum.
    /// Example: a report at 30–90 s showing 10 s gets Maximum 80, and the start is clamped to
    /// 30–80.
    /// </summary>
    private void SetViewport(double start, double length)
    {
        if (_result is not { } result) return;
        var duration = result.Report.DurationSeconds;
        var originalStart = result.Report.StartSeconds;
        _visibleSeconds = Math.Clamp(length, Math.Min(duration, .25), duration);
        // Keeps WaveScroll_Changed from applying the intermediate values; ApplyViewport runs once
        // afterwards.
        _changingViewport = true;
        WaveScroll.Minimum = 0;
        WaveScroll.Maximum = originalStart + (duration - _visibleSeconds);
        WaveScroll.Minimum = originalStart;
        WaveScroll.ViewportSize = _visibleSeconds;
        WaveScroll.SmallChange = _visibleSeconds / 12;
        WaveScroll.LargeChange = _visibleSeconds * .8;
        WaveScroll.Value = Math.Clamp(start, originalStart, WaveScroll.Maximum);
        _changingViewport = false;
        ApplyViewport();
        UpdateControls();
    }

    private void WaveScroll_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_changingViewport && _result is not null) ApplyViewport();
    }

    private void ApplyViewport()
    {
        _plot.SetViewport(WaveScroll.Value, _visibleSeconds);
        ShowWaveInfo();
        LoadWaveDetail();
    }

    /// <summary>
    /// True when the detail read spans the whole visible range, allowing 1 ms of rounding at each
    /// end.
    /// </summary>
    private bool DetailCovers(double start, double length) => _waveDetail is not null
        && _waveDetail.StartSeconds <= start + .001
        && _waveDetail.StartSeconds + _waveDetail.Waveform.Frames / (double)_waveDetail.SampleRate >= start + length - .001;

    /// <summary>
    /// Fetches a finer waveform only when 30 s or less is visible and the current detail does not
    /// already cover the view. It reads from a quarter-view before the start to a quarter-view past
    /// the end, so small scrolls stay covered. A newer call cancels this one.
    /// </summary>
    private async void LoadWaveDetail()
    {
        _waveDetailWork?.Cancel();
        if (_result is not { } result || Track is not { } track || _visibleSeconds > 30
            || DetailCovers(WaveScroll.Value, _visibleSeconds)) return;
        var report = result.Report;
        var from = Math.Max(report.StartSeconds, WaveScroll.Value - _visibleSeconds / 4);
        var to = Math.Min(report.EndSeconds, WaveScroll.Value + _visibleSeconds * 1.25);
        using var work = new CancellationTokenSource();
        _waveDetailWork = work;
        _waveDetailError = null;
        try
        {
            // The 120 ms wait lets a run of scroll or zoom changes end in a single read.
            await Task.Delay(120, work.Token);
            var channels = report.Channels.Select(ch => ch.Channel).ToArray();
            // The highest channel sample peak as a linear value, never below 1. Example: peaks at
            // −3 and +0.5 dBFS give about 1.059.
            var reference = Math.Max(1, report.Channels.Max(ch => Math.Pow(10, ch.SamplePeakDbfs / 20)));
            var detail = await WaveDetail.ReadAsync(_ffmpeg, new AudioSource(report.File, track),
                channels, from, to, reference, work.Token);
            // Detail is discarded if a newer request replaced this one or the result changed
            // meanwhile.
            if (work.IsCancellationRequested || _result != result) return;
            _waveDetail = detail;
            _plot.SetDetail(detail);
            ShowWaveInfo();
        }
        catch (OperationCanceledException) when (work.IsCancellationRequested) { }
        catch (Exception e) when (!work.IsCancellationRequested)
        {
            _waveDetailError = "Podroben prikaz ni na voljo. " + e.Message;
            ShowWaveInfo();
        }
        catch when (work.IsCancellationRequested) { }
        finally
        {
            // Clears the field only if no newer read has replaced this one.
            if (_waveDetailWork == work) _waveDetailWork = null;
        }
    }

    private void ShowWaveInfo()
    {
        if (_result is not { } result) return;
        var layout = result.Report.Layout.Length > 0 ? result.Report.Layout : "nepotrjena razporeditev";
        var visibleDetail = DetailCovers(WaveScroll.Value, _visibleSeconds);
        var waveform = visibleDetail ? _waveDetail!.Waveform : result.Waveform;
        // Graph resolution in milliseconds per bucket. Example: 480 frames per bucket at 48 000 Hz
        // gives 10.0 ms.
        var frameMs = waveform.FramesPerBucket * 1000.0 / result.Report.SampleRate;
        WaveInfo.Text = $"{DescribeScope(result.Report)} · {layout} · {result.Report.SampleRate:N0} Hz · ločljivost grafa {frameMs:0.0} ms";
        if (visibleDetail) WaveInfo.Text += " · podroben prikaz";
        if (_waveDetailError is not null) WaveInfo.Text += " · " + _waveDetailError;
        if (_plot.SelectedRange is var (selectedStart, selectedEnd))
            WaveInfo.Text += $" · izbor {AudioAnalysisTime.Format(selectedStart, true)}–{AudioAnalysisTime.Format(selectedEnd, true)}";
        else if (_plot.CursorSeconds is { } cursor)
            WaveInfo.Text += $" · položaj {AudioAnalysisTime.Format(cursor, true)}";
    }

    private void Mark_Click(object sender, RoutedEventArgs e) => ApplySelection();
    private void ZoomSelection_Click(object sender, RoutedEventArgs e)
    {
        if (ApplySelection() && _plot.SelectedRange is var (start, end))
            SetViewport(start, end - start);
    }

    /// <summary>
    /// The range inputs are read and must lie inside the shown report, with 0.5 ms of tolerance; a
    /// value within tolerance is clipped to the report.
    /// </summary>
    private bool ApplySelection()
    {
        if (_result is not { } result || !ReadRange(out var scope)) return false;
        var end = scope.EndSeconds!.Value;
        if (scope.StartSeconds < result.Report.StartSeconds - .0005 || end > result.Report.EndSeconds + .0005)
        {
            SetStatus("Izbor za povečavo mora biti znotraj prikazanega grafa. Za drug čas uporabi analizo odseka.", true);
            return false;
        }
        _plot.SetSelection(Math.Max(scope.StartSeconds, result.Report.StartSeconds),
            Math.Min(end, result.Report.EndSeconds));
        SetStatus("Odsek označen");
        return true;
    }

    /// <summary>
    /// Start and end must parse and end must be after start. The duration limit is the Full
    /// report's duration when present, else the track's. An end more than 0.5 ms past it is
    /// rejected, and a smaller overshoot is clipped. Bounds then checks the scope against the
    /// sample rate, and its exception message becomes the status.
    /// </summary>
    private bool ReadRange(out AudioAnalysisScope scope)
    {
        scope = default;
        if (!AudioAnalysisTime.TryParse(StartSeconds.Text, out var start)
            || !AudioAnalysisTime.TryParse(EndSeconds.Text, out var end) || end <= start)
        {
            SetStatus("Vnesi začetek in konec kot HH:MM:SS,mmm, na primer 00:01:30,500. Začetek mora biti pred koncem.", true);
            return false;
        }
        var duration = _result?.Report is { Mode: AudioAnalysisMode.Full } result
            ? result.DurationSeconds : Track?.DurationSeconds;
        if (duration is { } sourceDuration && end > sourceDuration + .0005)
        {
            SetStatus($"Konec odseka presega trajanje sledi {AudioAnalysisTime.Format(sourceDuration, true)}.", true);
            return false;
        }
        scope = new AudioAnalysisScope(AudioAnalysisMode.Segment, start,
            duration is { } limit ? Math.Min(end, limit) : end);
        if (Track is { } selectedTrack)
        {
            try { scope.Bounds(selectedTrack.SampleRate); }
            catch (ArgumentException reason) { SetStatus(reason.Message, true); return false; }
        }
        return true;
    }

    private void AnalysisTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from combos and grids inside the tabs, so only changes
        // raised by the tab control itself count.
        if (ReferenceEquals(e.OriginalSource, AnalysisTabs) && SpectrogramTab?.IsSelected == true)
            LoadSpectrumChannels();
    }

    /// <summary>
    /// Lists the track's channels for the spectrogram. The result is dropped if the track changed
    /// meanwhile or a spectrogram already exists, since that fixed the channel list. The earlier
    /// selection is kept when it is still in range.
    /// </summary>
    private async void LoadSpectrumChannels()
    {
        if (Track is not { } track || !ToolsPresent) return;
        var selected = Math.Max(0, SpectrumChannel.SelectedIndex);
        try
        {
            var channels = await SpectrogramService.ChannelsAsync(_ffmpeg, track);
            if (!ReferenceEquals(track, Track) || _spectrum is not null) return;
            SpectrumChannel.ItemsSource = new[] { "Vsi kanali" }.Concat(channels).ToArray();
            SpectrumChannel.SelectedIndex = Math.Min(selected, channels.Length);
        }
        catch (Exception error)
        {
            if (ReferenceEquals(track, Track))
                ShowNotices([new AudioNotice(AudioNoticeLevel.Error,
                    "Oznak kanalov ni bilo mogoče prebrati.", error.Message)]);
        }
    }

    private void SpectrumChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        // A channel change discards an existing spectrogram, which was drawn for the previous
        // channel.
        if (SpectrumHost is not null && _spectrum is not null) ResetSpectrum();
    }

    private void ResetSpectrum()
    {
        _spectrumDetailWork?.Cancel();
        _spectrum = null;
        _spectrumDetail = null;
        _spectrumDetailError = null;
        _spectrumScan = null;
        _spectrumPlot.SetData(null, null);
        _spectrumPlot.SetSelection(null);
        // The flag spans the marker and findings changes, so their handlers do not start a scan or
        // select a finding during the reset.
        _resettingSpectrumMarkers = true;
        SpectrumMarkers.SelectedIndex = 0;
        SpectrumFindings.ItemsSource = null;
        SpectrumFindings.Visibility = Visibility.Collapsed;
        _plot.SetMarkers([]);
        _spectrumPlot.SetCursor(null);
        ShowFinding(null, null);
        SpectrumPlaybackPanel.Visibility = Visibility.Collapsed;
        _resettingSpectrumMarkers = false;
        SpectrumEmpty.Visibility = Visibility.Visible;
        SpectrumInfo.Text = "";
        SpectrumScroll.Minimum = SpectrumScroll.Maximum = 0;
        SpectrumScroll.IsEnabled = false;
    }

    private async void Spectrum_Click(object sender, RoutedEventArgs e)
    {
        // The spectrogram covers the whole track unless the segment box is checked and a valid
        // range is read.
        var scope = new AudioAnalysisScope(AudioAnalysisMode.Full);
        if (SpectrumSegment.IsChecked == true && !ReadRange(out scope)) return;
        await AnalyzeSpectrumAsync(scope);
    }

    private async Task AnalyzeSpectrumAsync(AudioAnalysisScope scope)
    {
        if (_operation is not null || _input is not { } file || Track is not { } track) return;
        // Combo index 0 (all channels) maps to −1.
        var channel = Math.Max(-1, SpectrumChannel.SelectedIndex - 1);
        ResetSpectrum();
        await RunAsync("Pripravljam spektrogram …", async token =>
        {
            IProgress<AudioAnalysisProgress> progress = new Progress<AudioAnalysisProgress>(state =>
                ReceiveProgress(state, token, false));
            var spectrum = await Task.Run(() => SpectrogramService.AnalyzeAsync(_ffmpeg, file, track, scope,
                channel, progress, token), token);
            // The image is rendered off the UI thread before cancellation is checked and the
            // result stored.
            var image = await Task.Run(() => SpectrogramView.CreateImage(spectrum), token);
            token.ThrowIfCancellationRequested();
            _spectrum = spectrum;
            _spectrumPlot.SetData(spectrum, image);
            _spectrumPlot.SetSelection(_plot.SelectedRange);
            SpectrumPlaybackPanel.Visibility = _plot.SelectedRange is not null ? Visibility.Visible : Visibility.Collapsed;
            SpectrumEmpty.Visibility = Visibility.Collapsed;
            SetSpectrumViewport(spectrum.StartSeconds, spectrum.DurationSeconds);
            AnalysisProgressBar.Value = 100;
            PercentText.Text = "Napredek 100 %";
            ProcessedText.Text = $"Obdelan zvok {AudioAnalysisTime.Format(spectrum.DurationSeconds, false)} / {AudioAnalysisTime.Format(spectrum.DurationSeconds, false)}";
            var warned = spectrum.Notices.Any(n => n.Level != AudioNoticeLevel.Information);
            SetStatus(warned ? "Spektrogram pripravljen · opozorila" : "Spektrogram pripravljen", warned);
            ShowNotices(spectrum.Notices);
        });
    }

    private void SpectrumZoomIn_Click(object sender, RoutedEventArgs e) => ZoomSpectrum(.5);
    private void SpectrumZoomOut_Click(object sender, RoutedEventArgs e) => ZoomSpectrum(2);
    private void SpectrumFull_Click(object sender, RoutedEventArgs e)
    {
        if (_spectrum is not null) SetSpectrumViewport(_spectrum.StartSeconds, _spectrum.DurationSeconds);
    }

    /// <summary>
    /// Example: factor 0.5 on 10 s shown from 20 s gives 5 s from 22.5 s, keeping the centre.
    /// </summary>
    private void ZoomSpectrum(double factor) => SetSpectrumViewport(
        SpectrumScroll.Value + _spectrumVisible * (1 - factor) / 2, _spectrumVisible * factor);

    /// <summary>
    /// Same clamping and Minimum-first order as SetViewport, applied to the spectrogram scrollbar.
    /// </summary>
    private void SetSpectrumViewport(double start, double length)
    {
        if (_spectrum is not { } spectrum) return;
        var minimum = Math.Min(spectrum.DurationSeconds, .25);
        _spectrumVisible = Math.Clamp(length, minimum, spectrum.DurationSeconds);
        _changingSpectrumViewport = true;
        SpectrumScroll.Minimum = 0;
        SpectrumScroll.Maximum = spectrum.StartSeconds + (spectrum.DurationSeconds - _spectrumVisible);
        SpectrumScroll.Minimum = spectrum.StartSeconds;
        SpectrumScroll.ViewportSize = _spectrumVisible;
        SpectrumScroll.SmallChange = _spectrumVisible / 12;
        SpectrumScroll.LargeChange = _spectrumVisible * .8;
        SpectrumScroll.Value = Math.Clamp(start, SpectrumScroll.Minimum, SpectrumScroll.Maximum);
        _changingSpectrumViewport = false;
        ApplySpectrumViewport();
        UpdateControls();
    }

    private void SpectrumScroll_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_changingSpectrumViewport && _spectrum is not null) ApplySpectrumViewport();
    }

    private void ApplySpectrumViewport()
    {
        _spectrumPlot.SetViewport(SpectrumScroll.Value, _spectrumVisible);
        ShowSpectrumInfo();
        LoadSpectrumDetail();
    }

    private bool SpectrumDetailCovers(double start, double length) => _spectrumDetail is not null
        && _spectrumDetail.StartSeconds <= start + .001 && _spectrumDetail.EndSeconds >= start + length - .001;

    private void ShowSpectrumInfo()
    {
        if (_spectrum is not { } spectrum) return;
        var start = SpectrumScroll.Value;
        var detailed = SpectrumDetailCovers(start, _spectrumVisible);
        var source = detailed ? _spectrumDetail! : spectrum;
        // Shows the hop in ms and the FFT bin width in Hz for the drawing in use. Example: a hop
        // of 480 at 48 000 Hz is 10.0 ms, and FFT 4096 gives 11.7 Hz.
        SpectrumInfo.Text = $"{source.Channel} · {AudioAnalysisTime.Format(start, true)}–{AudioAnalysisTime.Format(start + _spectrumVisible, true)} · "
            + $"korak {1000.0 * source.HopFrames / source.SampleRate:0.0} ms · FFT {1.0 * source.SampleRate / source.FftSize:0.0} Hz"
            + (detailed ? " · podrobni izris" : source.Aggregated ? " · združeni vrhovi FFT-oken" : "");
        if (_spectrumDetailError is not null) SpectrumInfo.Text += " · " + _spectrumDetailError;
    }

    /// <summary>
    /// Same pattern as LoadWaveDetail: a 160 ms debounce, only for 30 s or less, a quarter-view
    /// margin on each side, and a result dropped once stale.
    /// </summary>
    private async void LoadSpectrumDetail()
    {
        _spectrumDetailWork?.Cancel();
        if (_spectrum is not { } spectrum || _input is not { } file || Track is not { } track
            || _spectrumVisible > 30
            || SpectrumDetailCovers(SpectrumScroll.Value, _spectrumVisible)) return;
        var start = Math.Max(spectrum.StartSeconds, SpectrumScroll.Value - _spectrumVisible * .25);
        var end = Math.Min(spectrum.EndSeconds, SpectrumScroll.Value + _spectrumVisible * 1.25);
        var channel = Math.Max(-1, SpectrumChannel.SelectedIndex - 1);
        using var work = new CancellationTokenSource();
        _spectrumDetailWork = work;
        _spectrumDetailError = null;
        try
        {
            await Task.Delay(160, work.Token);
            var scope = new AudioAnalysisScope(AudioAnalysisMode.Segment, start, end);
            var detail = await Task.Run(() => SpectrogramService.AnalyzeAsync(_ffmpeg, file, track,
                scope, channel, null, work.Token, detail: true), work.Token);
            var image = await Task.Run(() => SpectrogramView.CreateImage(detail), work.Token);
            if (work.IsCancellationRequested || _spectrum != spectrum) return;
            _spectrumDetail = detail;
            _spectrumPlot.SetDetail(detail, image);
            ShowSpectrumInfo();
        }
        catch (OperationCanceledException) when (work.IsCancellationRequested) { }
        catch (Exception e) when (!work.IsCancellationRequested)
        {
            _spectrumDetailError = "Podrobni izris ni na voljo. " + e.Message;
            ShowSpectrumInfo();
        }
        catch when (work.IsCancellationRequested) { }
        finally
        {
            if (_spectrumDetailWork == work) _spectrumDetailWork = null;
        }
    }

    /// <summary>
    /// Index 0 shows no markers, 1 only high-severity ones and 2 all of them. The diagnostic scan
    /// runs once per spectrogram, the first time markers are requested, over the spectrogram's time
    /// range. If it fails or is cancelled, the choice returns to 0.
    /// </summary>
    private async void SpectrumMarkersChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_resettingSpectrumMarkers || _spectrum is not { } spectrum || _input is not { } file || Track is not { } track) return;
        if (SpectrumMarkers.SelectedIndex > 0 && _spectrumScan is null)
        {
            if (_operation is not null) return;
            await RunAsync("Iščem diagnostične oznake …", async token =>
            {
                var scope = new AudioAnalysisScope(AudioAnalysisMode.Segment,
                    spectrum.StartSeconds, spectrum.EndSeconds);
                // Progress is the scanned seconds over the spectrogram duration, capped at 0.99;
                // StageProgress is set when the spectrogram starts at 0.
                var progress = new Progress<double>(seconds =>
                    ReceiveProgress(new AudioAnalysisProgress(seconds,
                        Math.Min(.99, seconds / spectrum.DurationSeconds),
                        "Iščem diagnostične oznake …", spectrum.DurationSeconds,
                        StageProgress: spectrum.StartSeconds == 0), token, false));
                var scan = await Task.Run(() => AudioInspector.DiagnoseAsync(_ffmpeg,
                    new AudioSource(file, track), progress, token, scope), token);
                token.ThrowIfCancellationRequested();
                _spectrumScan = scan;
                AnalysisProgressBar.Value = 100;
                SetStatus(scan.Limited ? "Oznake pripravljene · dosežena omejitev števila zaznav" : scan.Findings.Length == 0
                    ? "Diagnostika v odseku ni našla oznak" : "Diagnostične oznake pripravljene");
            });
            if (_spectrumScan is null) SpectrumMarkers.SelectedIndex = 0;
        }
        RefreshSpectrumMarkers();
    }

    /// <summary>
    /// Filters findings by mode and by the spectrogram channel, keeping those on that channel or
    /// listing it as related; −1 keeps all channels. The same markers go to both views. A finding
    /// that is no longer listed is cleared, and the assessment is refreshed because its listen
    /// finding comes from the scan.
    /// </summary>
    private void RefreshSpectrumMarkers()
    {
        var mode = SpectrumMarkers.SelectedIndex;
        var channel = SpectrumChannel.SelectedIndex - 1;
        var available = mode > 0 ? _spectrumScan?.Findings ?? [] : [];
        var markers = available.Where(finding => mode == 2 || finding.Severity == FindingSeverity.High)
            .Where(finding => channel < 0 || finding.Channel == channel
                || finding.Related?.Contains(channel) == true).ToArray();
        _spectrumPlot.SetMarkers(markers);
        _plot.SetMarkers(markers);
        _resettingSpectrumMarkers = true;
        var labels = _spectrumScan?.Channels ?? [];
        var rows = markers.Select(finding => new SpectrumMarkerOption(finding, finding.ChannelLabel(labels))).ToArray();
        SpectrumFindings.ItemsSource = rows;
        SpectrumFindings.SelectedItem = rows.FirstOrDefault(row => row.Finding == _selectedFinding);
        SpectrumFindings.Visibility = rows.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _resettingSpectrumMarkers = false;
        if (_selectedFinding is not null && !markers.Contains(_selectedFinding)) ShowFinding(null);
        UpdateAssessment();
    }

    private void SpectrumFindingChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_resettingSpectrumMarkers && SpectrumFindings.SelectedItem is SpectrumMarkerOption row)
            SelectSpectrumFinding(row.Finding, true);
    }

    /// <summary>
    /// Selects the finding's range on the waveform. If the report covers the finding, the waveform
    /// zooms to it with a margin of a quarter of its length, at least 0.1 s. Example: 2–4 s gives
    /// 1.5–4.5 s. pan keeps the spectrogram zoom and moves it so the start sits 15 % into the view.
    /// </summary>
    private void SelectSpectrumFinding(InspectorFinding finding, bool pan)
    {
        _selectedFinding = finding;
        _plot.SetSelection(finding.Start, finding.End);
        ShowFinding(finding);
        var result = _result?.Report;
        if (result is not null && result.StartSeconds <= finding.Start && result.EndSeconds >= finding.End)
        {
            var margin = Math.Max(.1, (finding.End - finding.Start) * .25);
            SetViewport(finding.Start - margin, finding.End - finding.Start + 2 * margin);
        }
        if (pan && (finding.Start < SpectrumScroll.Value || finding.End > SpectrumScroll.Value + _spectrumVisible))
            SetSpectrumViewport(finding.Start - _spectrumVisible * .15, _spectrumVisible);
        SetStatus($"{FindingPresentation.Name(finding.Kind)} · "
            + $"{AudioAnalysisTime.Format(finding.Start, true)}–{AudioAnalysisTime.Format(finding.End, true)}");
        if (_playback.Active) _playback.Stop();
    }

    /// <summary>
    /// With no finding but a position, the text notes that no anomaly is marked at that time. The
    /// findings list selection follows under the suppression flag, so its handler does not act on
    /// it.
    /// </summary>
    private void ShowFinding(InspectorFinding? finding, double? position = null)
    {
        _selectedFinding = finding;
        var labels = _spectrumScan?.Channels ?? [];
        FindingDetails.Text = finding is null
            ? position is { } time ? "Na tem mestu ni označene anomalije · " + AudioAnalysisTime.Format(time, true) : ""
            : FindingPresentation.Details(finding, labels);
        FindingPositionText.Text = finding is null ? FindingDetails.Text : "";
        FindingActions.Visibility = finding is null ? Visibility.Collapsed : Visibility.Visible;
        if (SpectrumFindings.ItemsSource is not SpectrumMarkerOption[] rows) return;
        _resettingSpectrumMarkers = true;
        SpectrumFindings.SelectedItem = rows.FirstOrDefault(row => row.Finding == finding);
        if (SpectrumFindings.SelectedItem is { } selected) SpectrumFindings.ScrollIntoView(selected);
        _resettingSpectrumMarkers = false;
    }

    /// <summary>
    /// Plays the finding with 0.75 s on each side, clipped to 0 and to the track duration when
    /// known, on the finding's channel. Playback is tied to the waveform only when a result is
    /// shown.
    /// </summary>
    private async void ListenFinding_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null || _selectedFinding is not { } finding || _input is not { } file
            || Track is not { } track) return;
        var start = Math.Max(0, finding.Start - .75);
        var end = Math.Min(track.DurationSeconds ?? double.PositiveInfinity, finding.End + .75);
        if (end > start) await _playback.PlayAsync(AudioPreviewPlayer.Original(_ffmpeg,
            new AudioSource(file, track), start, end, finding.Channel,
            label: FindingPresentation.Name(finding.Kind)), _result is null ? null : _plot);
    }

    private async void InspectFinding_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null || OpenInspector is not { } open || _selectedFinding is not { } finding
            || _input is not { } file || Track is not { } track) return;
        _playback.Stop();
        await open(new AudioSource(file, track), finding,
            _spectrumScan?.Channels ?? []);
    }

    private async void SpectrumPlay_Click(object sender, RoutedEventArgs e)
    {
        // A paused preview resumes; otherwise the selection plays on the spectrogram's channel,
        // with combo index 0 meaning stereo.
        if (_input is not { } file || Track is not { } track || _plot.SelectedRange is not var (start, end))
            return;
        if (_playback.Resume()) return;
        var channel = SpectrumChannel.SelectedIndex - 1;
        int? selected = channel < 0 ? null : channel;
        var label = selected is null ? AudioPreviewPlayer.Stereo
            : AudioPreviewPlayer.DescribeChannel(SpectrumChannel.SelectedItem?.ToString() ?? "");
        await _playback.PlayAsync(AudioPreviewPlayer.Original(_ffmpeg,
            new AudioSource(file, track), start, end, selected, label: "izvirnik · " + label),
            _result is null ? null : _plot);
    }

    /// <summary>
    /// Null values show as an em dash; other values are formatted as in exports, with the unit
    /// appended.
    /// </summary>
    private static string WithUnit(double? value, string unit) =>
        value is null ? "—" : AudioAnalysisExport.Format(value) + " " + unit;
}
