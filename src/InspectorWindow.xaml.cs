/*
 * Backs a three-tab audio inspection window: it diagnoses a chosen track for defects, searches
 * tracks for imported short audio patterns with the audfprint engine, and builds and exports a
 * restoration of one time range. Every long job goes through RunAsync, which allows one operation
 * at a time through `_work`, owns its cancellation token, drives the progress bar and timing text,
 * and enables or disables the controls when it starts and ends. Findings and pattern hits can be
 * handed to the restoration tab through FillPlan. That tab loads channel labels and a waveform
 * asynchronously, checks the inputs in TryPlan, previews the result, and then exports a WAV file
 * and an optional text report. Closing the window during a job cancels the job and closes the
 * window when RunAsync finishes.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;
using Microsoft.Win32;

namespace FpsAudioDemux;

public partial class InspectorWindow : Window
{
    /// <summary>
    /// List entry for one audio track; WPF combo boxes show its ToString text, which is used both
    /// for the source track list and the reference track list.
    /// </summary>
    private sealed record TrackItem(AudioTrack Track)
    {
        /// <summary>
        /// Shows the layout name when it has any text, and otherwise falls back to the channel
        /// count display, so each entry always has a channel description.
        /// </summary>
        public override string ToString() => $"#{Track.Order} · {Track.Language} · {Track.CodecDisplay} · {(Track.Layout.Length > 0 ? Track.Layout : Track.ChannelsDisplay)} · {Track.Title}";
    }
    /// <summary>
    /// Grid row for one diagnostic finding; `Label` is the channel label resolved when the row is
    /// built, and the other columns are formatted on demand from the finding.
    /// </summary>
    private sealed record FindingRow(InspectorFinding Finding, string Label)
    {
        /// <summary>
        /// Mutable and raises no change notification; Confirm_Click reapplies the filter afterwards
        /// so the view is refreshed and confirmed rows stay visible in the reduced view.
        /// </summary>
        public bool Confirmed { get; set; }
        public string From => AudioAnalysisTime.Format(Finding.Start, preferFractional: true);
        public string To => AudioAnalysisTime.Format(Finding.End, preferFractional: true);
        public string Kind => FindingPresentation.Name(Finding.Kind);
        public string Evidence => FindingPresentation.Explanation(Finding);
        public string Confidence => Finding.Confidence;
        public string Severity => Finding.SeverityLabel;
        public string Review => Confirmed ? "Potrjeno" : "Za pregled";
    }
    /// <summary>
    /// Review state of a pattern hit; only Confirmed lets a hit be sent to restoration (UseHit) and
    /// lets TryPlan accept a plan built from a hit.
    /// </summary>
    private enum HitState { Pending, Confirmed, Rejected }
    /// <summary>
    /// Grid row for one audfprint hit; it implements change notification so the Review column
    /// updates in place when the state changes, without rebuilding the grid.
    /// </summary>
    private sealed class HitRow(AudfprintHit hit) : INotifyPropertyChanged
    {
        internal AudfprintHit Hit { get; } = hit;
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Only the Review column is announced on change, because that is the one displayed value
        /// that depends on the state.
        /// </summary>
        internal HitState State
        {
            get => field;
            set { field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Review))); }
        }
        public string File => $"{Path.GetFileName(Hit.Source.Path)} · #{Hit.Source.Track.Order}";
        public string Pattern => Hit.Pattern;
        public string Label => Hit.Label;
        public string From => AudioAnalysisTime.Format(Hit.Start, preferFractional: true);
        public string To => AudioAnalysisTime.Format(Hit.End, preferFractional: true);
        public string Algorithm => "audfprint";
        public int Support => Hit.Support;
        public int Anchors => Hit.Anchors;
        public string Review => State switch { HitState.Confirmed => "Neželeni zvok potrjen", HitState.Rejected => "Zavrnjen zadetek", _ => "Za pregled" };
    }
    /// <summary>
    /// Restore mode entry that pairs the action with its display text; RestoreModeValue reads the
    /// action back from the selected item.
    /// </summary>
    private sealed record RestoreItem(RestoreAction Action, string Text)
    {
        public override string ToString() => Text;
    }
    /// <summary>
    /// Checkbox-style channel entry; one instance can appear in both the muted-channel list and a
    /// rear-source list, and `selectionChanged` lets a tick refresh the target summary right away.
    /// </summary>
    private sealed record ChannelChoice(int Index, string Label, bool selected = false, Action? selectionChanged = null)
    {
        private bool _selected = selected;
        public bool Selected
        {
            get => _selected;
            // The callback runs only when the value actually changes, so bindings that write the
            // same value again do not trigger repeated refreshes.
            set
            {
                if (value == _selected) return;
                _selected = value;
                selectionChanged?.Invoke();
            }
        }
        public override string ToString() => Label;
    }

    private readonly string _ffmpeg;
    private readonly string _ffprobe;
    /// <summary>
    /// Returns the input file, probe result and track index currently loaded elsewhere; LoadCurrent
    /// reads it at startup and when the user asks to use the loaded file.
    /// </summary>
    private readonly Func<(string? input, ProbeResult? probe, int? index)> _loaded;
    /// <summary>
    /// Asks for confirmation and an output path; it returns null to abort. The constructor can
    /// inject a replacement, and otherwise ChooseRestoreOutput is used.
    /// </summary>
    private readonly Func<string, string, string?> _chooseRestoreOutput;
    /// <summary>
    /// Ticks twice a second during timed jobs only, copying the countdown text into the timing
    /// label.
    /// </summary>
    private readonly DispatcherTimer _progressClock = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly AnalysisCountdown _timing = new();
    /// <summary>
    /// Non-null exactly while RunAsync runs a job; almost every handler checks it to refuse new
    /// work, and progress callbacks compare its token to drop reports from older jobs.
    /// </summary>
    private CancellationTokenSource? _work;
    private string? _input;
    private readonly AudioPreviewPlayer _playback;
    private readonly List<AudioSource> _patterns = [];
    /// <summary>
    /// Hit the current restoration plan came from, or null for plans built from a finding or by
    /// hand; while set, its review state gates TryPlan and the restore buttons.
    /// </summary>
    private AudfprintHit? _restoreHit;
    private bool _restoreHitConfirmed;
    /// <summary>
    /// Records whether the last restoration preview was the edited version, so channel changes and
    /// cursor seeks restart the same kind of preview.
    /// </summary>
    private bool _previewAfter;
    /// <summary>
    /// Set while the hit channel list is filled programmatically, so HitChannelChanged does not
    /// restart playback for that change.
    /// </summary>
    private bool _settingHitChannels;
    /// <summary>
    /// Set when the user closed the window during a job; RunAsync then closes the window after the
    /// job ends.
    /// </summary>
    private bool _closePending;
    /// <summary>
    /// Increases with every SetRestoreSource call, so an older channel-label load that finishes
    /// late can tell it is stale and discard its result.
    /// </summary>
    private int _restoreLabelRequest;
    /// <summary>
    /// End time of the loaded restoration waveform, used as the earliest end when playback starts
    /// from the waveform cursor.
    /// </summary>
    private double _waveEnd;
    private readonly WaveformView _restoreWave = new();
    /// <summary>
    /// Track the restoration plan works on when it came from a finding or hit; null means the
    /// currently selected track is used.
    /// </summary>
    private AudioSource? _restoreSource;
    private string? _referencePath;
    /// <summary>
    /// Channel labels of the restoration source; empty until they have loaded, and TryPlan refuses
    /// to build a plan until then.
    /// </summary>
    private string[] _restoreLabels = [];
    private RestoreResult? _lastRestore;
    /// <summary>
    /// Last successful export and its source; SaveReport appends the verification summary only when
    /// the report is for that same source.
    /// </summary>
    private (AudioSource Source, RestorePlan Plan)? _lastPlan;

    /// <summary>
    /// Optional callback that opens a time range of a track in a separate analysis view; the
    /// analysis buttons stay disabled while it is null.
    /// </summary>
    internal Func<AudioSource, double, double, int?, Task>? OpenAnalysis { get; init; }

    /// <summary>
    /// `chooseRestoreOutput` is optional; without it the message-box and save-dialog flow in
    /// ChooseRestoreOutput is used.
    /// </summary>
    internal InspectorWindow(string ffmpeg, string ffprobe,
        Func<(string? input, ProbeResult? probe, int? index)> loaded, Func<string, string, string?>? chooseRestoreOutput = null)
    {
        _ffmpeg = ffmpeg; _ffprobe = ffprobe; _loaded = loaded;
        _chooseRestoreOutput = chooseRestoreOutput ?? ChooseRestoreOutput;
        // The player needs the controls that InitializeComponent creates, so it is constructed
        // afterwards.
        InitializeComponent(); _playback = new(Player, PlaybackText);
        _progressClock.Tick += (_, _) => TimingText.Text = _timing.Text;
        // Starts the kind filter with only its catch-all entry; ShowFindings later adds the kinds
        // actually found.
        FindingType.ItemsSource = new[] { "Vse vrste" }; FindingType.SelectedIndex = 0;
        if (!AudfprintEngine.Available)
            FingerprintStatus.Text = "Manjka priloženo okolje audfprint. Preveri mapo Fingerprint razvojne izdaje.";
        RestoreMode.ItemsSource = new[]
        {
            new RestoreItem(RestoreAction.Replace, "Zamenjaj s čistim referenčnim zvokom"),
            new RestoreItem(RestoreAction.Mute, "Utišaj izbrane kanale"),
            new RestoreItem(RestoreAction.RearReplacement, "Zamenjaj z zvokom zadnjih kanalov"),
            new RestoreItem(RestoreAction.PreserveGoodChannels, "Ohrani nepoškodovane kanale")
        };
        // Index 1 is the mute entry, matching the default that ResetPlan restores.
        RestoreMode.SelectedIndex = 1;
        RestorePlotHost.Content = _restoreWave;
        // While the restoration waveform is playing, a cursor move seeks; if the seek fails and
        // the original was playing, playback restarts from the cursor. When the edited preview was
        // playing, it is left unchanged.
        _restoreWave.CursorChanged += async position =>
        {
            if (_playback.PlaysOn(_restoreWave) && !await _playback.SeekAsync(position) && !_previewAfter)
                await ListenRestoreOriginalAsync(true);
        };
        // Copies a dragged waveform selection into the start and end text boxes, which are what
        // TryRange and TryPlan actually read.
        _restoreWave.SelectionChanged += (_, _) =>
        {
            if (_restoreWave.SelectedRange is not (var start, var end)) return;
            RestoreStart.Text = AudioAnalysisTime.Format(start, preferFractional: true);
            RestoreEnd.Text = AudioAnalysisTime.Format(end, preferFractional: true);
        };
        // Takes over a file that is already loaded, if any, and then sets the initial enabled
        // state of the buttons.
        LoadCurrent();
        UpdateControls();
    }

    /// <summary>
    /// Builds a new source object on each access from the input path and the selected track; it is
    /// null until both exist.
    /// </summary>
    private AudioSource? Source => _input is not null && TrackBox.SelectedItem is TrackItem item
        ? new AudioSource(_input, item.Track) : null;
    private FindingRow? Selected => FindingsGrid.SelectedItem as FindingRow;
    private HitRow? SelectedHit => HitsGrid.SelectedItem as HitRow;

    /// <summary>
    /// Ignored while a job runs, so a job's track is not changed under it.
    /// </summary>
    private void LoadCurrent()
    {
        var loaded = _loaded();
        if (_work is null && loaded.input is not null && loaded.probe is not null) SetSource(loaded.input, loaded.probe, loaded.index);
    }
    private void UseLoaded_Click(object sender, RoutedEventArgs e) => LoadCurrent();
    /// <summary>
    /// Probing runs inside RunAsync so it can be cancelled and its errors appear in the status
    /// line.
    /// </summary>
    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null) return;
        var dialog = new OpenFileDialog { Title = "Izberi vir za Audio Inspector", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync("Berem zvočne sledi …", async token =>
        {
            var probe = await MediaProbe.ReadAsync(_ffprobe, dialog.FileName, token);
            SetSource(dialog.FileName, probe, null);
        }, timed: false);
    }
    /// <summary>
    /// Assigning the track list fires TrackChanged, which clears the findings and resets the
    /// restoration plan.
    /// </summary>
    private void SetSource(string path, ProbeResult probe, int? index)
    {
        _input = path; FileLabel.Text = Path.GetFileName(path); FileLabel.ToolTip = path;
        var items = probe.Tracks.Select(track => new TrackItem(track)).ToArray();
        TrackBox.ItemsSource = items;
        // Prefers the track whose stream index matches `index`; when `index` is null or not found,
        // the first track is taken, and with no tracks nothing is selected.
        TrackBox.SelectedItem = items.FirstOrDefault(item => index is not null && item.Track.Index == index) ?? items.FirstOrDefault();
        Status.Text = "Zvočna sled pripravljena";
    }
    private void TrackChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // This handler can fire while the controls are still being created, before these fields
        // are assigned; it returns until they exist.
        if (FindingsGrid == null || Player == null) return;
        StopPreview();
        FindingsGrid.ItemsSource = null; FindingChannel.ItemsSource = new[] { "Vsi kanali" };
        FindingChannel.SelectedIndex = 0; AudioPreviewPlayer.SetChannels(ListenChannel, []);
        // A new track invalidates the current findings and any plan built on the previous track.
        ResetPlan(); UpdateControls();
    }
    private async void Diagnose_Click(object sender, RoutedEventArgs e)
    {
        var source = Source; if (source is null || _work != null) return;
        FindingsGrid.ItemsSource = null;
        await RunAsync("Dekodiram in iščem kandidate …", async token =>
        {
            var progress = new Progress<double>(seconds => SetProgress(token, seconds, source.Track.DurationSeconds));
            // The scan runs on the thread pool so decoding does not block the UI; the progress
            // callbacks were created on the UI thread, so Progress<T> reports them there.
            var scan = await Task.Run(() => AudioInspector.DiagnoseAsync(_ffmpeg, source, progress, token), token);
            // Checks for cancellation again so a scan that ended during cancellation does not fill
            // the grid.
            token.ThrowIfCancellationRequested();
            ShowFindings(scan.Findings.Select(finding => new FindingRow(finding, finding.ChannelLabel(scan.Channels))).ToArray(), scan.Channels);
            // The first count is the number of rows the current filter lets through, and the
            // second is the total found, so the two can differ.
            WorkProgress.Value = 100; Status.Text = $"{FindingsGrid.Items.Count:N0} prikazanih od {scan.Findings.Length:N0} zaznav · {AudioAnalysisTime.Format(scan.Seconds)}" +
                (scan.Limited ? " · dosežena omejitev seznama" : "");
        }, timed: true);
    }
    /// <summary>
    /// Rebuilds the kind filter from the distinct kinds present, sorted, after its catch-all entry;
    /// both filter lists reset to their first entry, which means no filtering.
    /// </summary>
    private void ShowFindings(FindingRow[] rows, string[] labels)
    {
        FindingsGrid.ItemsSource = rows;
        FindingType.ItemsSource = new[] { "Vse vrste" }.Concat(rows.Select(row => row.Kind).Distinct().Order()).ToArray();
        FindingType.SelectedIndex = 0;
        FindingChannel.ItemsSource = new[] { "Vsi kanali" }.Concat(labels).ToArray();
        FindingChannel.SelectedIndex = 0;
        AudioPreviewPlayer.SetChannels(ListenChannel, labels);
        ApplyFindingFilter();
    }
    /// <summary>
    /// Called from outside the window to show one finding: it selects the track if needed, shows
    /// every finding, and selects the matching row.
    /// </summary>
    internal async Task OpenFindingAsync(AudioSource source, InspectorFinding finding, string[] labels)
    {
        if (_work != null) return;
        await RunAsync("Odpiram zaznavo iz Analize zvoka …", async token =>
        {
            // The file is probed again so the track list is current even when this window has not
            // loaded that file yet.
            var probe = await MediaProbe.ReadAsync(_ffprobe, source.Path, token);
            token.ThrowIfCancellationRequested();
            var current = Source;
            // The track is reselected only when the path or stream index differs, because
            // SetSource clears the findings already shown.
            if (current?.Path != source.Path || current.Track.Index != source.Track.Index)
                SetSource(source.Path, probe, source.Track.Index);
            InspectorTabs.SelectedIndex = 0;
            // Index 1 of the view selector shows every row, so the target finding cannot be hidden
            // by the reduced view.
            FindingView.SelectedIndex = 1;
            var rows = FindingsGrid.ItemsSource?.OfType<FindingRow>().ToArray() ?? [];
            // Matches on channel and kind and on start and end within one millisecond, so a
            // finding from another scan with slightly different times still finds its existing
            // row.
            var row = rows.FirstOrDefault(item => item.Finding.Channel == finding.Channel &&
                item.Finding.Kind == finding.Kind && Math.Abs(item.Finding.Start - finding.Start) < .001 &&
                Math.Abs(item.Finding.End - finding.End) < .001);
            if (row is null)
            {
                row = new FindingRow(finding, finding.ChannelLabel(labels));
                // When there is no match, the finding is appended to the existing rows instead of
                // replacing them.
                ShowFindings([.. rows, row], labels);
            }
            // Resets the level, channel and kind filters to their catch-all entries so the
            // selected row passes the filter.
            FindingLevel.SelectedIndex = FindingChannel.SelectedIndex = FindingType.SelectedIndex = 0;
            ApplyFindingFilter();
            FindingsGrid.SelectedItem = row;
            FindingsGrid.ScrollIntoView(row);
            WorkProgress.Value = 100;
            Status.Text = FindingPresentation.Caption(finding, labels);
        }, timed: false);
    }
    private void FindingFilterChanged(object sender, RoutedEventArgs e) => ApplyFindingFilter();
    /// <summary>
    /// Rebuilds the default view's filter from the four selectors; assigning Filter makes the grid
    /// evaluate it again.
    /// </summary>
    private void ApplyFindingFilter()
    {
        if (FindingsGrid?.ItemsSource is not { } source) return;
        var level = FindingLevel.SelectedIndex;
        // Level indexes 1, 2 and 3 select high, review and low severity; index 0 or any other
        // index means no severity filter.
        var severity = level == 1 ? FindingSeverity.High : level == 2 ? FindingSeverity.Review : level == 3 ? FindingSeverity.Low : (FindingSeverity?)null;
        var kind = FindingType.SelectedIndex <= 0 ? null : FindingType.SelectedItem as string;
        var showAll = FindingView.SelectedIndex == 1;
        // Entry 0 of the channel list is the catch-all, so index 0 gives −1 (no channel filter)
        // and index 3 gives channel 2.
        var channel = FindingChannel.SelectedIndex - 1;
        // A finding matches a channel when that channel is in its Related list, or in its own
        // channel when Related is null. In the reduced view, only high severity, the two named
        // kinds, or confirmed rows remain.
        CollectionViewSource.GetDefaultView(source).Filter = item =>
            item is FindingRow row && (kind is null || row.Kind == kind) &&
            (severity is null || row.Finding.Severity == severity) &&
            (channel < 0 || (row.Finding.Related ?? [row.Finding.Channel]).Contains(channel)) &&
            (showAll || row.Finding.Severity == FindingSeverity.High ||
             row.Finding.Kind is "Sum poka" or "Nenadna tišina" || row.Confirmed);
    }
    /// <summary>
    /// Follows the selection: it moves the listen channel to the finding's channel and shows the
    /// explanation and any measurement.
    /// </summary>
    private void FindingChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ListenButton is null) return;
        var row = Selected;
        // Selects entry channel+1 in the listen list, only when that entry exists, so an
        // out-of-range channel leaves the choice as it was.
        if (row?.Finding.Channel is { } channel && channel + 1 < ListenChannel.Items.Count)
            ListenChannel.SelectedIndex = channel + 1;
        if (SelectedFindingDetail is not null)
        {
            var finding = Selected?.Finding;
            SelectedFindingDetail.Visibility = finding is null ? Visibility.Collapsed : Visibility.Visible;
            SelectedFindingDetail.Text = finding is null ? "" : FindingPresentation.Explanation(finding) +
                (finding.Measurement is null ? "" : "\n" + FindingPresentation.Measurement(finding));
        }
        UpdateControls();
    }
    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        // Filtering again keeps the confirmed row visible in the reduced view; the selection is
        // then restored in case the refresh cleared it.
        row.Confirmed = true; ApplyFindingFilter();
        FindingsGrid.SelectedItem = row;
        Status.Text = "Diagnostična zaznava je potrjena.";
    }
    private async void Listen_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row || Source is not { } source) return;
        // Pads the finding by 0.35 s on each side and clamps the start at zero; for example
        // 10.00–10.20 plays 9.65–10.55, and 0.20–0.30 plays 0–0.65.
        await ListenAsync(source, Math.Max(0, row.Finding.Start - .35), row.Finding.End + .35, ListenChannel);
    }
    private async void FindingAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (OpenAnalysis is not { } open || Selected is not { } row || Source is not { } source) return;
        // Stops local playback first so two previews do not play at once when the analysis view
        // opens.
        StopPreview();
        await open(source, row.Finding.Start, row.Finding.End, AudioPreviewPlayer.Channel(ListenChannel));
    }
    private async void HitAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (OpenAnalysis is not { } open || SelectedHit?.Hit is not { } hit) return;
        StopPreview();
        await open(hit.Source, hit.Start, hit.End, AudioPreviewPlayer.Channel(HitChannel));
    }
    /// <summary>
    /// Common playback path for original audio; it does nothing during a job.
    /// </summary>
    private Task ListenAsync(AudioSource source, double start, double end, System.Windows.Controls.ComboBox picker, WaveformView? plot = null, string kind = "izvirnik")
    {
        if (_work != null) return Task.CompletedTask;
        // Clamps the end to the track length when that length is known and positive.
        if (source.Track.DurationSeconds is { } duration && duration > 0) end = Math.Min(end, duration);
        // An empty or reversed range after clamping plays nothing, for example a padded range that
        // starts beyond the end of the track.
        return end <= start ? Task.CompletedTask :
            _playback.PlayAsync(AudioPreviewPlayer.Original(_ffmpeg, source, start, end, picker, kind), plot);
    }
    private async void ImportPatterns_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null) return;
        var dialog = new OpenFileDialog { Title = "Uvozi zvočne izreze", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        await ImportPatternsAsync(dialog.FileNames);
    }
    private async Task ImportPatternsAsync(string[] paths)
    {
        // At most eight patterns per session; duplicate paths still count in this check even
        // though they are skipped later.
        if (_patterns.Count + paths.Length > 8)
        {
            Status.Text = "V posamezni seji lahko uvoziš največ osem vzorcev.";
            return;
        }
        await RunAsync("Preverjam referenčne izrezke …", async token =>
        {
            var imported = new List<AudioSource>();
            foreach (var path in paths)
            {
                // Uses each file's first audio track; a file without tracks throws, and RunAsync
                // shows the error.
                var track = (await MediaProbe.ReadAsync(_ffprobe, path, token)).Tracks[0];
                // The limits allow a small margin around 0.6 and 30 s; a null duration matches
                // neither pattern and is accepted.
                if (track.DurationSeconds is < .59 or > 30.02)
                    throw new ArgumentException(Path.GetFileName(path) + " · vzorec mora trajati od 0,6 do 30 s.");
                // Paths are compared case-insensitively against both earlier patterns and files
                // earlier in this batch, so duplicates are dropped silently.
                if (!_patterns.Concat(imported).Any(item =>
                    string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
                    imported.Add(new(path, track));
            }
            // Patterns are added only after every file passed its checks, so one bad file leaves
            // the session list unchanged.
            _patterns.AddRange(imported);
            PatternsText.Text = "Vzorci v seji · " + string.Join(" · ", _patterns.Select(pattern =>
                Path.GetFileNameWithoutExtension(pattern.Path)));
            Status.Text = $"{imported.Count} vzorcev uvoženih";
            WorkProgress.Value = 100;
        }, timed: false);
    }
    /// <summary>
    /// Clearing the patterns also clears the hits, which were found with those patterns.
    /// </summary>
    private void ClearPatterns_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null) return;
        _patterns.Clear(); HitsGrid.ItemsSource = null;
        PatternsText.Text = "Uvozi kratke izreze znanih vložkov (0,6–30 s).";
        UpdateControls();
    }
    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();
    private async Task SearchAsync()
    {
        // Needs a selected track and at least one pattern; a running job is refused later by
        // RunAsync.
        var source = Source; if (source is null || _patterns.Count == 0) return;
        await RunAsync("Iščem vzorce v izbrani sledi …", async token =>
        {
            HitsGrid.ItemsSource = null;
            var progress = new Progress<double>(seconds => SetProgress(token, seconds, source.Track.DurationSeconds));
            var scan = await AudfprintEngine.SearchAsync(_ffmpeg, source, _patterns, progress, token);
            ShowHits(scan.Hits, scan.Limited, []);
        }, timed: true);
    }
    /// <summary>
    /// Searches every audio track of every chosen file. A failing track or file is recorded and
    /// skipped, while cancellation still ends the whole batch.
    /// </summary>
    private async void Batch_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null || _patterns.Count == 0) return;
        var dialog = new OpenFileDialog { Title = "Izberi datoteke za pregled vseh zvočnih sledi", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync("Začenjam paketni pregled …", async token =>
        {
            HitsGrid.ItemsSource = null;
            // Hits are collected across all files before any are shown; `limited` records whether
            // any scan or the cap below cut the list.
            var hits = new List<AudfprintHit>(); var failures = new List<string>(); var limited = false;
            for (var fileIndex = 0; fileIndex < dialog.FileNames.Length; fileIndex++)
            {
                token.ThrowIfCancellationRequested();
                var path = dialog.FileNames[fileIndex]; var prefix = $"{fileIndex + 1}/{dialog.FileNames.Length} · {Path.GetFileName(path)}";
                Status.Text = prefix;
                try
                {
                    var probe = await MediaProbe.ReadAsync(_ffprobe, path, token);
                    foreach (var track in probe.Tracks)
                    {
                        try
                        {
                            // The prefix names the file and track, so the status line shows which
                            // track is being processed.
                            var progress = new Progress<double>(seconds => SetProgress(token, seconds, track.DurationSeconds, $"{prefix} · sled {track.Order}"));
                            // Restarts the time estimate for each track, because each track has
                            // its own length.
                            _timing.ResetEstimate();
                            var scan = await AudfprintEngine.SearchAsync(_ffmpeg, new AudioSource(path, track), _patterns, progress, token);
                            hits.AddRange(scan.Hits);
                            limited |= scan.Limited || hits.Count > 100;
                            // Whenever more than 100 hits gather, only the 100 with the highest
                            // support and then anchors are kept, which bounds memory over large
                            // batches.
                            if (hits.Count > 100) hits = [.. hits.OrderByDescending(hit => hit.Support).ThenByDescending(hit => hit.Anchors).Take(100)];
                        }
                        catch (Exception error) when (error is not OperationCanceledException)
                        {
                            // A failure in one track is recorded and the next track still runs.
                            failures.Add($"{Path.GetFileName(path)} · sled {track.Order} · {error.Message}");
                        }
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // Reached when probing the file itself fails, so none of its tracks were
                    // searched.
                    failures.Add(Path.GetFileName(path) + " · " + error.Message);
                }
            }
            ShowHits(hits, limited, failures);
        }, timed: true);
    }
    /// <summary>
    /// Hits are ranked by support, then anchors, both descending, then by start time, so the
    /// strongest matches come first.
    /// </summary>
    private void ShowHits(IEnumerable<AudfprintHit> hits, bool limited, List<string> failures)
    {
        var rows = hits.OrderByDescending(hit => hit.Support).ThenByDescending(hit => hit.Anchors).ThenBy(hit => hit.Start)
            .Select(hit => new HitRow(hit)).ToArray();
        HitsGrid.ItemsSource = rows;
        Status.Text = $"{rows.Length:N0} zadetkov za ročni pregled" +
            (limited ? " · dosežena omejitev seznama" : "") + (failures.Count > 0 ? $" · {failures.Count} napak. {failures[0]}" : "");
        // The tooltip is cleared when there are no failures, so old errors do not stay attached to
        // the status.
        Status.ToolTip = failures.Count > 0 ? string.Join(Environment.NewLine, failures) : null;
        WorkProgress.Value = 100;
    }
    private async void HitChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Guards against selection events that fire before the window's fields are set.
        if (CancelButton is null || _playback is null) return;
        StopPreview(); UpdateControls();
        // Clears the channel list before loading it, so the previous hit's channels are never
        // shown for the new hit.
        var row = SelectedHit; SetHitChannels([]);
        if (row is null) return;
        try
        {
            // The labels load asynchronously; comparing with SelectedHit afterwards discards the
            // result if the user selected another row in the meantime.
            var labels = await SpectrogramService.ChannelsAsync(_ffmpeg, row.Hit.Source.Track, CancellationToken.None);
            if (SelectedHit == row) SetHitChannels(labels);
        }
        catch (Exception error)
        {
            if (SelectedHit == row) Status.Text = "Kanalov ni mogoče prebrati · " + error.Message;
        }
    }
    /// <summary>
    /// The flag is set only while the list is filled, so the SelectionChanged event raised by that
    /// change is not taken for a user choice.
    /// </summary>
    private void SetHitChannels(string[] labels)
    {
        _settingHitChannels = true;
        AudioPreviewPlayer.SetChannels(HitChannel, labels);
        _settingHitChannels = false;
    }
    private void ConfirmHit_Click(object sender, RoutedEventArgs e) => ChangeHitState(HitState.Confirmed);
    private void RejectHit_Click(object sender, RoutedEventArgs e) => ChangeHitState(HitState.Rejected);
    private void UndoHit_Click(object sender, RoutedEventArgs e) => ChangeHitState(HitState.Pending);
    private void ChangeHitState(HitState state)
    {
        if (_work != null || SelectedHit is not { } row) return;
        row.State = state;
        // Keeps the restoration gate in step when the reviewed hit is the one the plan was built
        // from, so undoing or rejecting it blocks the export again.
        if (_restoreHit == row.Hit) _restoreHitConfirmed = state == HitState.Confirmed;
        Status.Text = row.Review;
        UpdateControls();
    }
    private async void ListenHit_Click(object sender, RoutedEventArgs e) => await ListenHitAsync();
    private async Task ListenHitAsync()
    {
        if (SelectedHit?.Hit is { } hit)
            await ListenAsync(hit.Source, hit.Start, hit.End, HitChannel);
    }
    private async void HitChannelChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Replays the hit with the new channel only while something is playing and the hits tab is
        // active.
        if (!_settingHitChannels && _playback?.Active == true && InspectorTabs.SelectedIndex == 1) await ListenHitAsync();
    }
    /// <summary>
    /// Opens the hit in the restoration tab without requiring confirmation, for inspection; the
    /// confirmation is checked again in TryPlan.
    /// </summary>
    private async void HitWave_Click(object sender, RoutedEventArgs e) => await OpenHitAsync(false);

    /// <summary>
    /// Plan source: the finding or hit track when one was used, and otherwise the selected track.
    /// </summary>
    private AudioSource? RestoreSource => _restoreSource ?? Source;
    /// <summary>
    /// Falls back to mute when nothing is selected, matching the default entry.
    /// </summary>
    private RestoreAction RestoreModeValue => RestoreMode.SelectedItem is RestoreItem item ? item.Action : RestoreAction.Mute;
    /// <summary>
    /// Shows only the option groups the chosen mode uses: the reference for replace, the rear
    /// choices for rear replacement, channel ticks for mute and preserve, and level and fade for
    /// the two replace modes.
    /// </summary>
    private void RestoreModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns early while the controls are not yet created.
        if (BlendOptions is null) return;
        ReferenceOptions.Visibility = RestoreModeValue == RestoreAction.Replace ? Visibility.Visible : Visibility.Collapsed;
        RearOptions.Visibility = RestoreModeValue == RestoreAction.RearReplacement ? Visibility.Visible : Visibility.Collapsed;
        RestoreChannels.Visibility = RestoreModeValue is RestoreAction.Mute or RestoreAction.PreserveGoodChannels
            ? Visibility.Visible : Visibility.Collapsed;
        RestoreChannelsHint.Visibility = RestoreChannels.Visibility;
        RestoreChannelsHint.Text = RestoreModeValue == RestoreAction.PreserveGoodChannels
            ? "Označi poškodovane kanale. Drugi kanali se v odseku ohranijo."
            : "Označi kanale za utišanje v izbranem odseku.";
        BlendOptions.Visibility = RestoreModeValue is RestoreAction.Replace or RestoreAction.RearReplacement ? Visibility.Visible : Visibility.Collapsed;
        ShowRestoreTargets();
    }
    private void RearChoiceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A new rear source means the earlier statement that the source is clean no longer
        // applies, so the checkbox is cleared.
        if (CleanRearConfirmed is not null) CleanRearConfirmed.IsChecked = false;
        ShowRestoreTargets();
    }
    private void ShowRestoreTargets()
    {
        if (RestoreTargets is null) return;
        // Replace lists every channel, rear replacement lists pairs such as "FL ← SL" for sides
        // with a real source, and the other modes list the ticked channels.
        IEnumerable<string> names = RestoreModeValue switch
        {
            RestoreAction.Replace => _restoreLabels,
            RestoreAction.RearReplacement => new (string Side, object? Choice)[] { ("FL", LeftRear.SelectedItem), ("FR", RightRear.SelectedItem) }
                .Where(pair => pair.Choice is ChannelChoice { Index: >= 0 })
                .Select(pair => $"{pair.Side} ← {pair.Choice}"),
            _ => RestoreChannels.Items.OfType<ChannelChoice>().Where(choice => choice.Selected).Select(choice => choice.Label)
        };
        var labels = string.Join(", ", names);
        RestoreTargets.Text = labels.Length == 0 ? "Označi kanale za poseg." : "Kanali posega · " + labels;
    }
    /// <summary>
    /// Returns the restoration tab to its defaults and forgets the hit, reference, waveform and
    /// last export.
    /// </summary>
    private void ResetPlan()
    {
        // Stops playback first, because a preview may still be using the plan's source.
        StopPreview(); _restoreHit = null; _restoreHitConfirmed = false; RestoreMatchLabel.Text = ""; _restoreSource = null; _referencePath = null;
        ReferenceTracks.ItemsSource = null;
        RestoreStart.Text = AudioAnalysisTime.Format(0, preferFractional: true); RestoreEnd.Clear();
        ReferenceStart.Text = AudioAnalysisTime.Format(0, preferFractional: true); RestoreMode.SelectedIndex = 1; RestoreGain.Text = "0"; RestoreFade.Text = "5";
        _lastPlan = null; _lastRestore = null; RestoreReport.Clear(); RestoreReport.Visibility = Visibility.Collapsed;
        // Here `_restoreSource` is null, so this loads the selected track; FillPlan then calls
        // SetRestoreSource again, and the request counter makes the first load discard its result.
        SetRestoreSource(RestoreSource);
    }
    /// <summary>
    /// Clears all channel-dependent controls at once and then fills them after the labels load
    /// asynchronously. `channel`, when given, is ticked in advance.
    /// </summary>
    private async void SetRestoreSource(AudioSource? source, int? channel = null)
    {
        // Taken before the first await, so later calls supersede this one.
        var request = ++_restoreLabelRequest;
        RestoreSourceLabel.Text = source is null ? "Izberi zvočno sled za obnovo." :
            $"Vir obnove · {Path.GetFileName(source.Path)} · sled #{source.Track.Order}";
        _restoreWave.SetData(null);
        _waveEnd = 0;
        _restoreLabels = [];
        RestoreChannels.ItemsSource = LeftRear.ItemsSource = RightRear.ItemsSource = null;
        AudioPreviewPlayer.SetChannels(RestoreListenChannel, []);
        CleanRearConfirmed.IsChecked = false;
        ShowRestoreTargets();
        if (source is null) return;
        try
        {
            var labels = await SpectrogramService.ChannelsAsync(_ffmpeg, source.Track, CancellationToken.None);
            // Drops the result if a newer call started or the plan source changed while the labels
            // loaded.
            if (request != _restoreLabelRequest || RestoreSource != source) return;
            _restoreLabels = labels;
            AudioPreviewPlayer.SetChannels(RestoreListenChannel, labels);
            // These same instances feed the rear lists below, so a tick in one list and a
            // selection in the other refer to the same channel object.
            var choices = labels.Select((label, index) => new ChannelChoice(
                index, label, index == channel, ShowRestoreTargets)).ToArray();
            RestoreChannels.ItemsSource = choices;
            // Index −1 means keep this side unchanged; TryPlan and ShowRestoreTargets skip it.
            var none = new ChannelChoice(-1, "Ohrani");
            // Only side or back channels can feed the left and right front replacement: SL or BL
            // for left, SR or BR for right.
            LeftRear.ItemsSource = new[] { none }.Concat(choices.Where(choice => choice.Label is "SL" or "BL")).ToArray();
            RightRear.ItemsSource = new[] { none }.Concat(choices.Where(choice => choice.Label is "SR" or "BR")).ToArray();
            LeftRear.SelectedIndex = RightRear.SelectedIndex = 0;
            ShowRestoreTargets();
        }
        catch (Exception error)
        {
            if (request == _restoreLabelRequest) RestoreSourceLabel.Text += " · " + error.Message;
        }
    }
    /// <summary>
    /// The finding's channel is ticked in advance only for confirmed findings; otherwise the user
    /// picks the channels.
    /// </summary>
    private async void UseFinding_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null || Source is not { } source || Selected is not { } row) return;
        ResetPlan(); FillPlan(source, row.Finding.Start, row.Finding.End, row.Confirmed ? row.Finding.Channel : null);
        await ShowRestoreWaveAsync();
    }
    private async void UseHit_Click(object sender, RoutedEventArgs e) => await OpenHitAsync(true);
    /// <summary>
    /// `requireConfirmation` is true for the restore button and false for the waveform button; both
    /// reset the plan and load the hit's range.
    /// </summary>
    private async Task OpenHitAsync(bool requireConfirmation)
    {
        if (_work != null) return;
        if (SelectedHit is not { } row)
        {
            Status.Text = "Izberi zadetek v prepoznavanju vzorcev.";
            return;
        }
        if (requireConfirmation && row.State != HitState.Confirmed)
        {
            Status.Text = "Najprej potrdi neželeni zvok.";
            return;
        }
        // Both the searched file and the pattern file must still exist, because restoration and
        // pattern playback read them.
        if (!File.Exists(row.Hit.Source.Path) || !File.Exists(row.Hit.Reference.Path))
        {
            Status.Text = "Prenos ni mogoč. Izvorna sled ali referenčni vzorec ni več dostopen.";
            return;
        }
        // Reset comes first, because it clears `_restoreHit`, which is set just after.
        ResetPlan();
        _restoreHit = row.Hit;
        _restoreHitConfirmed = row.State == HitState.Confirmed;
        RestoreMatchLabel.Text = $"Referenčni podpis · {Path.GetFileName(row.Hit.Reference.Path)} · " +
            $"kanali ujemanja {row.Hit.Label}. Po poslušanju sam označi poškodovane kanale. Za zamenjavo izberi čisto referenco.";
        FillPlan(row.Hit.Source, row.Hit.Start, row.Hit.End, null);
        await ShowRestoreWaveAsync();
    }
    /// <summary>
    /// Sets the plan source and range, starts loading its channels, and switches to the restoration
    /// tab, which is index 2.
    /// </summary>
    private void FillPlan(AudioSource source, double start, double end, int? channel)
    {
        _restoreSource = source;
        RestoreStart.Text = AudioAnalysisTime.Format(start, preferFractional: true);
        RestoreEnd.Text = AudioAnalysisTime.Format(end, preferFractional: true);
        SetRestoreSource(source, channel);
        InspectorTabs.SelectedIndex = 2; UpdateControls();
    }
    /// <summary>
    /// Only the plan is discarded; files already exported are not touched.
    /// </summary>
    private void UndoPlan_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null) return;
        ResetPlan(); Status.Text = "Načrt razveljavljen. Izvirnik in morebitni že shranjeni izvoz sta na voljo."; UpdateControls();
    }
    /// <summary>
    /// A replacement reference must be a separate file; its path is kept and its tracks are listed,
    /// with the first one selected.
    /// </summary>
    private async void PickReference_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null) return;
        var dialog = new OpenFileDialog { Title = "Izberi poravnano referenčno datoteko", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync("Berem referenčne sledi …", async token =>
        {
            var probe = await MediaProbe.ReadAsync(_ffprobe, dialog.FileName, token);
            _referencePath = dialog.FileName;
            ReferenceTracks.ItemsSource = probe.Tracks.Select(track => new TrackItem(track)).ToArray();
            ReferenceTracks.SelectedIndex = 0;
            Status.Text = "Referenca · " + Path.GetFileName(dialog.FileName);
        }, timed: false);
    }
    /// <summary>
    /// Checks the restoration inputs in a fixed order and stops at the first problem, writing it to
    /// the status line. `plan` is a placeholder until true is returned.
    /// </summary>
    private bool TryPlan(out RestorePlan plan)
    {
        plan = new(RestoreModeValue, 0, 0, null, null, 0, null, null, null, 0, 0);
        // A plan from a hit is refused until that hit is confirmed in the hits tab.
        if (_restoreHit is not null && !_restoreHitConfirmed)
        {
            Status.Text = "V Prepoznavanju vzorcev najprej potrdi neželeni zvok.";
            return false;
        }
        if (!TryRange(out var start, out var end)) return false;
        // Channel indexes mean nothing until the labels arrive, so a plan made while they are
        // loading is refused.
        if (_restoreLabels.Length == 0) { Status.Text = "Počakaj, da se naloži razporeditev kanalov."; return false; }
        int[]? channels = null; int? leftRear = null, rightRear = null;
        // Mute and preserve need at least one ticked channel; the indexes are the positions in the
        // label list.
        if (RestoreModeValue is RestoreAction.Mute or RestoreAction.PreserveGoodChannels)
        {
            channels = RestoreChannels.Items.OfType<ChannelChoice>().Where(choice => choice.Selected).Select(choice => choice.Index).ToArray();
            if (channels.Length == 0)
            {
                Status.Text = "Označi kanale, ki jih želiš utišati v izbranem odseku.";
                return false;
            }
        }
        if (RestoreModeValue == RestoreAction.RearReplacement)
        {
            // The "keep" entry has index −1 and becomes null here.
            leftRear = (LeftRear.SelectedItem as ChannelChoice) is { Index: >= 0 } left ? left.Index : null;
            rightRear = (RightRear.SelectedItem as ChannelChoice) is { Index: >= 0 } right ? right.Index : null;
            // && binds tighter than ||, so this fails when neither side has a source, or when the
            // clean-source checkbox is not ticked.
            if (leftRear is null && rightRear is null || CleanRearConfirmed.IsChecked != true)
            {
                Status.Text = "Izberi vsaj en prostorski vir in potrdi, da je izbrani vir čist.";
                return false;
            }
        }

        var gain = 0.0;
        var fade = 0.0;
        // Level and fade are checked only for the two replace modes; the other modes keep zero for
        // both.
        if (RestoreModeValue is RestoreAction.Replace or RestoreAction.RearReplacement)
        {
            // Allowed: a level from −30 to +12 dB and a fade from 0 to 250 ms; NaN and infinities
            // are rejected too.
            if (!TryNumber(RestoreGain.Text, out gain) || !TryNumber(RestoreFade.Text, out fade) ||
                !double.IsFinite(gain) || !double.IsFinite(fade) || gain is < -30 or > 12 || fade is < 0 or > 250)
            {
                Status.Text = "Vnesi raven od −30 do +12 dB in prehod od 0 do 250 ms."; return false;
            }
        }
        AudioSource? reference = null;
        var referenceStart = 0.0;
        // Replace needs a reference file, a selected reference track and a start time within that
        // reference.
        if (RestoreModeValue == RestoreAction.Replace)
        {
            if (_referencePath is not { } path || ReferenceTracks.SelectedItem is not TrackItem item ||
                !AudioAnalysisTime.TryParse(ReferenceStart.Text, out referenceStart))
            {
                Status.Text = "Izberi čisto referenčno sled in vnesi njen začetek."; return false;
            }
            reference = new AudioSource(path, item.Track);
        }
        // The fade is converted from milliseconds to seconds, for example 5 becomes 0.005.
        plan = new(RestoreModeValue, start, end, null, reference, referenceStart, channels, leftRear, rightRear, gain, fade / 1000.0);
        return true;
    }
    /// <summary>
    /// Accepts a decimal comma by turning it into a point, for example "-3,5" parses as −3.5 in any
    /// culture.
    /// </summary>
    private static bool TryNumber(string input, out double value) =>
        double.TryParse(input.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    /// <summary>
    /// Parses the restoration range, and on success snaps each side back to the exact hit time when
    /// the text still shows the formatted hit time.
    /// </summary>
    private bool TryRange(out double start, out double end)
    {
        // The non-short-circuit & runs both parses, so both out values are assigned before the end
        // > start test.
        if (AudioAnalysisTime.TryParse(RestoreStart.Text, out start) &
            AudioAnalysisTime.TryParse(RestoreEnd.Text, out end) && end > start)
        {
            if (_restoreHit is { } hit)
            {
                // Formatted text is rounded, so snapping keeps the hit's full precision when the
                // user did not edit that boundary.
                if (RestoreStart.Text == AudioAnalysisTime.Format(hit.Start, preferFractional: true)) start = hit.Start;
                if (RestoreEnd.Text == AudioAnalysisTime.Format(hit.End, preferFractional: true)) end = hit.End;
            }
            return true;
        }
        Status.Text = "Vnesi veljaven odsek, na primer od 00:01:15,250 do 00:01:18,000."; return false;
    }
    private async void RestoreWave_Click(object sender, RoutedEventArgs e) => await ShowRestoreWaveAsync();
    /// <summary>
    /// Loads the waveform for a window around the range, and when an end is given, marks the range
    /// as the selection.
    /// </summary>
    private async Task ShowRestoreWaveAsync()
    {
        if (_work != null || RestoreSource is not { } source) return;
        if (!AudioAnalysisTime.TryParse(RestoreStart.Text, out var start))
        { Status.Text = "Vnesi začetni čas, okoli katerega želiš prikazati valovno obliko."; return; }
        // Starts two seconds before the start and never below zero.
        var from = Math.Max(0, start - 2);
        // Decided before the hit snap below, on the parsed text.
        var hasEnd = AudioAnalysisTime.TryParse(RestoreEnd.Text, out var parsedEnd) && parsedEnd > start;
        // Uses the exact hit times when both boxes still show the hit's formatted times.
        if (_restoreHit is { } hit && RestoreStart.Text == AudioAnalysisTime.Format(hit.Start, preferFractional: true) &&
            RestoreEnd.Text == AudioAnalysisTime.Format(hit.End, preferFractional: true))
        { start = hit.Start; parsedEnd = hit.End; }
        // With an end: two seconds past it, at most 90 s after `from`; without one: 15 s. For
        // example 75.25–78.00 loads 73.25–80.00.
        var to = hasEnd ? Math.Min(parsedEnd + 2, from + 90) : from + 15;
        // Clamps to the track length when it is known, positive and past the start.
        if (source.Track.DurationSeconds is { } total && total > 0 && total > start) to = Math.Min(to, total);
        await RunAsync("Berem valovno obliko …", async token =>
        {
            var scope = new AudioAnalysisScope(AudioAnalysisMode.Segment, from, to);
            // Only the chosen segment is analyzed, on the thread pool, to keep the UI responsive.
            var result = await Task.Run(() => AudioAnalysisService.AnalyzeAsync(_ffmpeg, source.Path, source.Track, null, token, scope), token);
            _restoreWave.SetData(result);
            _waveEnd = result.Report.EndSeconds;
            if (hasEnd) _restoreWave.SetSelection(start, parsedEnd);
            WorkProgress.Value = 100;
            Status.Text = "Povleci po valovni obliki ali vnesi natančni meji posega.";
        }, timed: false);
    }
    private async void BeforeRestore_Click(object sender, RoutedEventArgs e) => await ListenRestoreOriginalAsync();
    /// <summary>
    /// Plays the original audio of the range; when `fromCursor` is set and no range is selected,
    /// playback starts at the cursor.
    /// </summary>
    private async Task ListenRestoreOriginalAsync(bool fromCursor = false)
    {
        if (_work != null || RestoreSource is not { } source || !TryRange(out var start, out var end)) return;
        _previewAfter = false;
        if (fromCursor && !_restoreWave.SelectedRange.HasValue && _restoreWave.CursorSeconds is { } cursor)
        {
            // Plays from the cursor to at least the end of the loaded waveform, so listening
            // continues past the range.
            start = cursor; end = Math.Max(end, _waveEnd);
        }
        await ListenAsync(source, start, end, RestoreListenChannel, _restoreWave);
    }
    private async void AfterRestore_Click(object sender, RoutedEventArgs e) => await ListenRestoreEditedAsync();
    /// <summary>
    /// Builds the plan and plays a rendered preview of it on the waveform; an invalid plan shows
    /// its reason in the status line and nothing plays.
    /// </summary>
    private async Task ListenRestoreEditedAsync()
    {
        if (_work != null || RestoreSource is not { } source || !TryPlan(out var plan)) return;
        var channel = AudioPreviewPlayer.Channel(RestoreListenChannel);
        _previewAfter = true;
        // Previews at most 45 s from the plan start; the channel is read once above, before
        // playback starts.
        await _playback.PlayAsync(new PreviewRequest(plan.Start, Math.Min(plan.End, plan.Start + 45),
            "obnovljeni predogled · " + AudioPreviewPlayer.ChannelName(RestoreListenChannel),
            (from, _, clip, token) => InspectorRestore.PreviewAsync(_ffmpeg, source, plan, clip, token, channel)), _restoreWave);
    }
    private async void RestoreListenChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Reacts only while something plays on the restoration tab and a channel is selected, then
        // restarts whichever preview kind was last used.
        if (_playback?.Active != true || InspectorTabs.SelectedIndex != 2 || RestoreListenChannel.SelectedIndex < 0) return;
        if (_previewAfter) await ListenRestoreEditedAsync();
        else await ListenRestoreOriginalAsync();
    }
    private async void PlayPattern_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null || _restoreHit is not { } hit) return;
        var pattern = hit.Reference;
        // Falls back to the hit's length when the pattern track reports no duration.
        var duration = pattern.Track.DurationSeconds ?? hit.End - hit.Start;
        await _playback.PlayAsync(AudioPreviewPlayer.Original(_ffmpeg, pattern, 0, duration, default(int?), "referenčni vzorec " + Path.GetFileName(pattern.Path) + " · " + AudioPreviewPlayer.Stereo));
    }
    /// <summary>
    /// Builds a confirmation text from the validated plan and asks for an output path; returning
    /// null at either step cancels the export.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null || RestoreSource is not { } source || !TryPlan(out var plan)) return;
        var description = InspectorRestore.Describe(plan, _restoreLabels);
        var confirmation = $"{Path.GetFileName(source.Path)} · sled #{source.Track.Order}\n" +
            $"{RestoreMode.SelectedItem} · {description}\n" +
            $"{AudioAnalysisTime.Format(plan.Start, preferFractional: true)}–{AudioAnalysisTime.Format(plan.End, preferFractional: true)}\n\n" +
            (plan.Reference is { } reference ? $"Referenca {Path.GetFileName(reference.Path)} · sled #{reference.Track.Order} od {AudioAnalysisTime.Format(plan.ReferenceStart, preferFractional: true)}\n" : "") +
            "Potrdi časovne meje in poseg v novi datoteki WAV.";
        // The suggested name is the source name plus "-obnova.wav"; injected choosers receive the
        // same two arguments.
        var output = _chooseRestoreOutput(confirmation, Path.GetFileNameWithoutExtension(source.Path) + "-obnova.wav");
        if (output is not null) await ExportRestoreAsync(source, plan, output);
    }
    /// <summary>
    /// Default chooser: OK on the message box and then a WAV save dialog; cancelling either returns
    /// null.
    /// </summary>
    private string? ChooseRestoreOutput(string confirmation, string suggestedName)
    {
        if (MessageBox.Show(this, confirmation, "Potrdi obnovo", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return null;
        // The dialog does not ask before overwriting; what happens to an existing file depends on
        // the export.
        var dialog = new SaveFileDialog
        {
            Filter = "WAV (*.wav)|*.wav",
            AddExtension = true,
            FileName = suggestedName,
            OverwritePrompt = false
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }
    /// <summary>
    /// The export stage texts go to the status line, and a success also records the plan and result
    /// for the report.
    /// </summary>
    private async Task ExportRestoreAsync(AudioSource source, RestorePlan plan, string output)
    {
        await RunAsync("Pripravljam obnovo …", async token =>
        {
            var progress = new Progress<string>(stage =>
            {
                // Drops stage reports from a job that has ended or is being cancelled, so they do
                // not overwrite the final status.
                if (_work is { } operation && operation.Token == token && !token.IsCancellationRequested)
                    Status.Text = stage;
            });
            var result = await Task.Run(() => InspectorRestore.ExportAsync(_ffmpeg, _ffprobe, source, plan, output, progress, token), token);
            // Stored only after the export finished without an exception.
            _lastPlan = (source, plan);
            _lastRestore = result;
            RestoreReport.Text = result.Summary;
            RestoreReport.Visibility = Visibility.Visible;
            Status.Text = "Preverjeni WAV je shranjen";
            WorkProgress.Value = 100;
        });
    }
    /// <summary>
    /// Writes the current findings, the hits for this source and the last verified export to a text
    /// file, through a temporary file.
    /// </summary>
    private async void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        if (_work != null || RestoreSource is not { } source) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Poročilo TXT (*.txt)|*.txt", AddExtension = true,
            FileName = "Audio-Inspector-porocilo.txt", OverwritePrompt = false
        };
        if (dialog.ShowDialog(this) != true) return;
        var notes = new List<string> { "AUDIO INSPECTOR · ANALIZA IN OBNOVA ZVOKA", source.Path,
            $"Izbrana sled #{source.Track.Order}" };
        // Findings belong to the selected track, so they are included only when it equals the
        // restoration source.
        if (Source == source) notes.AddRange((FindingsGrid.ItemsSource?.OfType<FindingRow>()
            ?? []).Select(row =>
            $"{row.From}–{row.To} · {row.Label} · {row.Kind} · {row.Severity} · {row.Confidence} · {row.Review} · {row.Evidence}"));
        // Hits from batch searches on other files are left out.
        notes.AddRange(HitsGrid.Items.OfType<HitRow>().Where(row => row.Hit.Source == source)
            .Select(row => $"{row.From}–{row.To} · {row.Label} · {row.Pattern} · {row.Algorithm} · " +
                $"{row.Support} orientirjev · {row.Anchors} časovnih točk · {row.Review}"));
        if (_lastPlan?.Source == source && _lastRestore is { } verified)
            notes.Add("\nPreverjena obnova\n" + verified.Summary);
        await RunAsync("Shranjujem poročilo …", async token =>
        {
            // The text goes to a temporary path first and moves into place only after a complete
            // write; the finally block removes any leftover.
            var temp = InspectorMedia.OutputTemp(dialog.FileName, [source.Path, _referencePath ?? source.Path]);
            try
            {
                await File.WriteAllLinesAsync(temp, notes, token);
                token.ThrowIfCancellationRequested();
                // File.Move without an overwrite flag throws when the target exists, and RunAsync
                // then shows the error.
                File.Move(temp, dialog.FileName);
                Status.Text = "Poročilo shranjeno";
            }
            finally { InspectorMedia.Cleanup(temp); }
        }, timed: false);
    }
    private void StopPreview() => _playback?.Stop();
    private void StopPlayback_Click(object sender, RoutedEventArgs e) => StopPreview();
    private void PausePlayback_Click(object sender, RoutedEventArgs e) => _playback.Pause();
    /// <summary>
    /// Resumes a paused preview when possible; otherwise it starts playback again according to the
    /// active tab.
    /// </summary>
    private async void ResumePlayback_Click(object sender, RoutedEventArgs e)
    {
        if (_playback.Resume()) return;
        if (InspectorTabs.SelectedIndex == 2) await ListenRestoreOriginalAsync(true);
        else if (InspectorTabs.SelectedIndex == 1) await ListenHitAsync();
        else Listen_Click(sender, e);
    }
    /// <summary>
    /// Only signals cancellation; RunAsync resets the state when the job ends.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _work?.Cancel();
    /// <summary>
    /// Runs one job at a time: it sets `_work`, stops playback, starts the timing for `timed` jobs,
    /// and in finally resets the controls. A job counts as successful when it set the progress to
    /// 100.
    /// </summary>
    private async Task RunAsync(string message, Func<CancellationToken, Task> action, bool timed = false)
    {
        // The token source is disposed when this method returns, after `_work` has been cleared,
        // so no handler still sees it.
        if (_work != null) return; using var operation = new CancellationTokenSource(); StopPreview();
        _work = operation; TimingText.Text = ""; if (timed) { _timing.Start(); TimingText.Text = _timing.Text; _progressClock.Start(); }
        WorkProgress.Value = 0; WorkProgress.IsIndeterminate = true; Status.Text = message; UpdateControls();
        // Cancellation is reported as an interruption only when this job's own token was
        // cancelled; any other exception shows its message.
        try { await action(operation.Token); }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { Status.Text = "Opravilo prekinjeno"; }
        catch (Exception error) { Status.Text = "Napaka · " + error.Message; }
        finally
        {
            // The timer finish is marked a success only when the bar reached 100 and the job was
            // not cancelled.
            _work = null; _progressClock.Stop(); if (_timing.Running) TimingText.Text = _timing.Finish(WorkProgress.Value >= 100 && !operation.IsCancellationRequested);
            WorkProgress.IsIndeterminate = false; UpdateControls();
        }
        // Completes a close that Window_Closing deferred while this job ran.
        if (_closePending) Close();
    }
    /// <summary>
    /// Reports decoded seconds; it ignores reports from ended or cancelled jobs by comparing
    /// tokens.
    /// </summary>
    private void SetProgress(CancellationToken token, double seconds, double? total, string? prefix = null)
    {
        if (_work is null || _work.Token != token || token.IsCancellationRequested) return;
        // Without a known positive length the bar stays indeterminate.
        WorkProgress.IsIndeterminate = !(total is > 0);
        // Capped at 99 so only the job itself shows 100; for example 30 s of 120 s gives 25.
        if (total > 0) WorkProgress.Value = Math.Clamp(seconds / total.Value * 100, 0, 99);
        _timing.Observe(seconds, total);
        Status.Text = (prefix is null ? "" : prefix + " · ") + "Obdelan zvok " + AudioAnalysisTime.Format(seconds);
    }
    /// <summary>
    /// Recomputes every button's enabled state from the job flag, selections, patterns and plan; it
    /// is called after each change that affects them.
    /// </summary>
    private void UpdateControls()
    {
        var idle = _work == null;
        TrackBox.IsEnabled = idle;
        DiagnoseButton.IsEnabled = idle && Source != null;
        ListenButton.IsEnabled = ConfirmButton.IsEnabled = idle && Selected != null;
        FindingWaveButton.IsEnabled = idle && Selected != null;
        FindingAnalysisButton.IsEnabled = idle && OpenAnalysis != null && Selected != null;
        SearchButton.IsEnabled = idle && Source != null && _patterns.Count > 0 && AudfprintEngine.Available;
        BatchButton.IsEnabled = idle && _patterns.Count > 0 && AudfprintEngine.Available;
        var selectedHit = SelectedHit;
        HitListenButton.IsEnabled = HitWaveButton.IsEnabled = HitChannel.IsEnabled = idle && selectedHit is not null;
        HitAnalysisButton.IsEnabled = idle && OpenAnalysis != null && selectedHit is not null;
        // Confirm is available for pending and rejected hits, reject only for pending hits.
        HitConfirmButton.IsEnabled = idle && selectedHit is { State: not HitState.Confirmed };
        HitRejectButton.IsEnabled = idle && selectedHit?.State == HitState.Pending;
        // Undo and restore are available only for confirmed hits.
        HitUndoButton.IsEnabled = HitRestoreButton.IsEnabled = idle && selectedHit?.State == HitState.Confirmed;
        HitHint.Text = !idle ? "Dejanja so na voljo po koncu opravila."
            : selectedHit?.State switch
            {
                HitState.Confirmed => "Neželeni zvok potrjen. Odpri obnovo ali razveljavi potrditev.",
                HitState.Rejected => "Zadetek zavrnjen. Obnova je na voljo po potrditvi.",
                HitState.Pending => "Poslušaj zadetek, nato ga potrdi ali zavrni. Kanali ujemanja so podatek audfprint.",
                _ => "Izberi vrstico, da lahko poslušaš ali pregledaš zadetek."
            };
        RestoreFields.IsEnabled = idle;
        RestoreBefore.IsEnabled = RestoreAfter.IsEnabled = RestoreWaveButton.IsEnabled =
            RestoreButton.IsEnabled = SaveReportButton.IsEnabled = idle && RestoreSource != null;
        // A plan from an unconfirmed hit cannot be previewed or exported, even when everything
        // else is valid.
        if (_restoreHit is not null && !_restoreHitConfirmed) RestoreButton.IsEnabled = RestoreAfter.IsEnabled = false;
        PlayPatternButton.IsEnabled = idle && _restoreHit is not null;
        CancelButton.IsEnabled = !idle;
    }
    /// <summary>
    /// During a job the close is cancelled, marked as pending and the job is cancelled; RunAsync
    /// closes the window once the job ends.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    { if (_work is null) return; _closePending = e.Cancel = true; _work.Cancel(); }
    /// <summary>
    /// Stops the preview so no audio keeps playing after the window is gone.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e) => StopPreview();
}
