/*
 * Previews a time range of an audio source. It prefers a WASAPI PCM stream and falls back to a WPF
 * MediaElement playing a temporary WAV file, rendered in chunks of at most 45 seconds. PlayAsync
 * stops any current preview, then LoadAsync opens either a WasapiPreview or a rendered clip, and
 * moves on to the next chunk when a MediaElement or direct WAV clip ends. A DispatcherTimer drives
 * UpdatePosition, which moves the waveform playhead, detects errors and the end of playback, and
 * throttles status text. Static helpers fill a channel picker and build requests for original
 * sources.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux;

/// <summary>
/// Start and End are absolute seconds in the source. Render writes a WAV covering renderStart to
/// renderEnd into the given path. When Pcm is set, the WASAPI path reads samples without a rendered
/// file.
/// </summary>
internal sealed record PreviewRequest(
  double Start, double End, string Description,
  Func<double, double, string, CancellationToken, Task> Render, PreviewPcm? Pcm = null);

// Plays inspected sources as generated WAV clips. Cached chunks reopen immediately.
internal sealed class AudioPreviewPlayer
{
  /// <summary>
  /// Always the first picker item, so Channel maps index 0 to no channel.
  /// </summary>
  internal const string Stereo = "Stereo predogled (mešanica FFmpeg)";
  private readonly MediaElement _player;
  private readonly TextBlock _status;
  /// <summary>
  /// 17 ms gives roughly 60 playhead updates per second.
  /// </summary>
  private readonly DispatcherTimer _clock = new(DispatcherPriority.Render)
    { Interval = TimeSpan.FromMilliseconds(17) };
  /// <summary>
  /// Identifies the current load. Each LoadAsync replaces it, and later steps compare by reference
  /// to detect that a newer load has superseded them.
  /// </summary>
  private CancellationTokenSource? _rendering;
  private PreviewRequest? _request;
  private WaveformView? _plot;
  private string? _clip;
  private WasapiPreview? _pcm;
  /// <summary>
  /// Last completed PCM clip, saved by CloseClip and passed to OpenAsync so samples can be reused.
  /// Stop does not clear it.
  /// </summary>
  private WasapiPreview.PcmClip? _cached;
  // Keep rapid timer ticks from allocating status strings. The vertical line still
  // updates every tick; the status text remains readable rather than flickering.
  private long _statusUpdated;
  /// <summary>
  /// Once WASAPI fails it stays set until Stop, so later chunks go straight to MediaElement.
  /// </summary>
  private bool _deviceFallback;
  /// <summary>
  /// Absolute time at which the active backend's position zero lies. For MediaElement it equals
  /// _clipStart; for WASAPI it is the requested start.
  /// </summary>
  private double _chunkStart;
  private double _chunkEnd;
  private double _clipStart;
  private bool _paused;

  internal bool Active => _request != null;
  internal bool PlaysOn(WaveformView plot) => Active && ReferenceEquals(_plot, plot);
  /// <summary>
  /// For example, _chunkStart 30 with the backend at 12.5 seconds gives 42.5.
  /// </summary>
  internal double PositionSeconds =>
    _chunkStart + (_pcm?.Position ?? _player.Position.TotalSeconds);
  internal double UnderrunSeconds => _pcm?.UnderrunSeconds ?? 0;
  internal string Backend => _pcm != null ? "WASAPI" :
    _player.Source != null ? "MediaElement" : "";
  internal bool ReusedSamples => _pcm?.ReusedSamples == true;

  internal AudioPreviewPlayer(MediaElement player, TextBlock status)
  {
    _player = player;
    _status = status;
    _clock.Tick += (_, _) => UpdatePosition(force: false);
    player.MediaEnded += async (_, _) =>
    {
      // Only the MediaElement path reacts here, because a WASAPI preview reports its end through
      // UpdatePosition.
      if (_clip == null || _pcm != null || _request is not { } request) return;
      // WPF can report end of the current media item before the final frame is
      // audible. Only continue when the player really reached the chunk end.
      if (_chunkEnd + .001 < request.End && player.NaturalDuration.HasTimeSpan
        && player.NaturalDuration.TimeSpan.TotalSeconds >= (_chunkEnd - _chunkStart) - .05)
        await LoadAsync(request, _chunkEnd);
      else
      {
        // Reached when the range is finished or the media ended well before the chunk length.
        Stop();
        _status.Text = "Predvajanje končano · " + request.Description;
      }
    };
    // As with MediaEnded, failures only matter while MediaElement plays a clip.
    player.MediaFailed += (_, args) =>
    {
      if (_clip == null || _pcm != null) return;
      Stop();
      _status.Text = "Predvajanje ni uspelo · " + args.ErrorException.Message;
    };
  }

  internal async Task PlayAsync(PreviewRequest request, WaveformView? plot = null)
  {
    // Stop clears the old plot's playhead before the new plot is assigned.
    Stop();
    _plot = plot;
    await LoadAsync(request, request.Start);
  }
  /// <summary>
  /// Returns false outside [Start, End). When MediaElement holds the file and the position lies
  /// inside it, it seeks without re-rendering. Otherwise LoadAsync runs, and it may still reuse the
  /// file.
  /// </summary>
  internal async Task<bool> SeekAsync(double position)
  {
    if (_request is not { } request || position < request.Start ||
      position >= request.End) return false;
    if (_player.Source != null && position >= _clipStart && position < _chunkEnd)
    {
      _player.Position = TimeSpan.FromSeconds(position - _clipStart);
      UpdatePosition(force: true);
    }
    else await LoadAsync(request, position);
    return true;
  }
  internal bool Resume()
  {
    // Returns false unless paused with a backend loaded.
    if (!_paused || (_pcm == null && _player.Source == null)) return false;
    _paused = false;
    if (_pcm != null) _pcm.Play(); else _player.Play();
    _clock.Start();
    UpdatePosition(true);
    return true;
  }
  internal void Pause()
  {
    if (!Active) return;
    if (_pcm != null) _pcm.Pause(); else if (_player.Source != null) _player.Pause();
    // Set even while a load is pending, so LoadAsync and StartPcm open the preview paused.
    _paused = true;
    _clock.Stop();
    UpdatePosition(true);
  }

  internal void Stop()
  {
    // Cancelling first makes a pending load bail out instead of starting playback after the stop.
    _rendering?.Cancel();
    _rendering = null;
    _request = null;
    _paused = false;
    _deviceFallback = false;
    _clock.Stop();
    CloseClip();
    _plot?.SetPlayhead(null);
    _plot = null;
    _status.Text = "";
  }

  private async Task LoadAsync(PreviewRequest request, double start)
  {
    _rendering?.Cancel();
    _clock.Stop();
    // A rendered file is reused only for requests without PCM input and only when start lies
    // inside it. For example, with a clip covering 0–45, a seek to 50 renders anew.
    var prepared = request.Pcm == null && start >= _clipStart && start < _chunkEnd ? _clip : null;
    CloseClip(prepared != null);
    _request = request;
    _status.Text = "Pripravljam predvajanje · " + request.Description;
    using var rendering = new CancellationTokenSource();
    _rendering = rendering;
    var clip = prepared ??
      Path.Combine(Path.GetTempPath(), $"fps-preview-{Guid.NewGuid():N}.wav");
    try
    {
      // Render at most 45 seconds past the start; MediaEnded, or the end of a direct WAV clip,
      // then loads the next chunk from _chunkEnd until request.End is reached.
      var end = Math.Min(request.End, start + 45);
      if (request.Pcm != null && !_deviceFallback)
      {
        try
        {
          // WASAPI opens through request.End, not the 45-second chunk end.
          StartPcm(await WasapiPreview.OpenAsync(request.Pcm, start, request.End,
            rendering.Token, _cached), start, rendering);
          return;
        }
        catch (PreviewDeviceException) when (!rendering.IsCancellationRequested &&
          ReferenceEquals(_rendering, rendering))
        {
          _deviceFallback = true;
          _status.Text = "WASAPI ni na voljo. Pripravljam združljivo predvajanje.";
        }
      }
      if (prepared == null)
      {
        // Without PCM input the file always starts at request.Start. For a 0–100 range continued
        // at 45, it renders 0–90 and plays from 45.
        var renderStart = request.Pcm == null ? request.Start : start;
        await request.Render(renderStart, end, clip, rendering.Token);
        // A superseded render returns here, and the finally block deletes its file because _clip
        // was not updated.
        if (rendering.IsCancellationRequested || !ReferenceEquals(_rendering, rendering)) return;
        _clip = clip;
        _clipStart = renderStart; _chunkEnd = end;
      }
      if (request.Pcm == null && !_deviceFallback)
      {
        try
        {
          var directWave = await WasapiPreview.OpenWaveAsync(
            clip, _clipStart, start, rendering.Token);
          StartPcm(directWave, start, rendering);
          return;
        }
        catch (PreviewDeviceException) when (!rendering.IsCancellationRequested &&
          ReferenceEquals(_rendering, rendering))
        {
          _deviceFallback = true;
        }
      }
      _chunkStart = _clipStart;
      _player.Source = new Uri(clip);
      // Position is relative to the file's start, not the source.
      _player.Position = TimeSpan.FromSeconds(start - _clipStart);
      if (_paused) _player.Pause(); else { _player.Play(); _clock.Start(); }
      UpdatePosition(force: true);
    }
    catch (OperationCanceledException) when (rendering.IsCancellationRequested) { }
    catch (Exception exception)
    {
      // Failures of superseded loads are ignored so they cannot stop newer playback.
      if (!ReferenceEquals(_rendering, rendering)) return;
      Stop();
      _status.Text = "Predvajanje ni uspelo · " + exception.Message;
    }
    finally
    {
      if (ReferenceEquals(_rendering, rendering)) _rendering = null;
      // Deletes the temporary file unless it became the current clip.
      if (_clip != clip) InspectorMedia.Cleanup(clip);
    }
  }

  private void StartPcm(WasapiPreview pcm, double start, CancellationTokenSource rendering)
  {
    // The device was opened but the load is stale, so it is closed.
    if (rendering.IsCancellationRequested || !ReferenceEquals(_rendering, rendering))
    {
      pcm.Close();
      return;
    }
    _pcm = pcm;
    _chunkStart = start;
    if (!_paused) { pcm.Play(); _clock.Start(); }
    UpdatePosition(force: true);
  }

  private void UpdatePosition(bool force)
  {
    if (_request is not { } request || (_pcm == null && _player.Source == null)) return;
    // Errors are checked before the end flag, so a failing stream reports failure rather than
    // completion.
    var fault = _pcm?.Error;
    if (fault != null) { Stop(); _status.Text = "Predvajanje ni uspelo · " + fault.Message; return; }
    if (_pcm?.Ended == true)
    {
      // A direct WAV clip holds one chunk only, so the next chunk loads from its end.
      if (request.Pcm == null && _chunkEnd + .001 < request.End) { _ = LoadAsync(request, _chunkEnd); return; }
      Stop(); _status.Text = "Predvajanje končano · " + request.Description; return;
    }
    // Clamped so the playhead never passes the range end.
    var playhead = Math.Min(request.End, PositionSeconds);
    _plot?.SetPlayhead(playhead);
    // Unforced ticks rewrite the text at most every 100 ms.
    if (!force && Stopwatch.GetElapsedTime(_statusUpdated).TotalMilliseconds < 100) return;
    _statusUpdated = Stopwatch.GetTimestamp();
    // Ranges under 10 seconds ask Format for finer elapsed and length values.
    var shortRange = (request.End - request.Start) < 10;
    _status.Text = $"{(_paused ? "PREMOR" : "PREDVAJAM")} · {request.Description} · " +
      $"{AudioAnalysisTime.Format(request.Start)}–{AudioAnalysisTime.Format(request.End)} · " +
      $"{AudioAnalysisTime.Format(playhead)} ({AudioAnalysisTime.Format(playhead - request.Start, shortRange)} / {AudioAnalysisTime.Format(request.End - request.Start, shortRange)})" +
      (_deviceFallback ? " · združljivi način" : "");
  }

  private void CloseClip(bool keepFile = false)
  {
    var pcm = _pcm; _pcm = null;
    var completed = pcm?.CompletedClip;
    // Keeps the decoded samples before closing, for reuse by the next OpenAsync.
    if (completed != null) _cached = completed;
    pcm?.Close();
    // With keepFile, the WAV file and MediaElement source stay for reuse.
    if (keepFile || _clip is not { } path) return;
    _clip = null;
    _player.Close();
    _player.Source = null;
    InspectorMedia.Cleanup(path);
  }

  /// <summary>
  /// Index 0 and no selection (-1) mean the stereo mix; index 1 selects channel 0.
  /// </summary>
  internal static int? Channel(ComboBox picker) => picker.SelectedIndex <= 0 ? null : picker.SelectedIndex - 1;
  internal static string ChannelName(ComboBox picker) => picker.SelectedItem?.ToString() ?? Stereo;
  internal static void SetChannels(ComboBox picker, IEnumerable<string> labels)
  {
    picker.ToolTip = "Stereo predogled uporablja privzeto mešanje FFmpeg za razporeditev sledi. " +
      "Sredinski in prostorski kanali se primešajo levemu in desnemu, LFE se pri običajnih " +
      "prostorskih razporeditvah izpusti. Za ločeno poslušanje izberi posamezni kanal.";
    // Stereo comes first, so channel indices shift by one.
    picker.ItemsSource = (new[] { Stereo }).Concat(labels.Select(DescribeChannel)).ToArray();
    picker.SelectedIndex = 0;
  }

  // FFmpeg uses compact channel labels that are meaningless to many editors.
  // Show the spoken position in the picker but keep the audio channel selection
  // index unchanged (index 0 stereo prehod, index 1 left, 2 right, ...).
  internal static string DescribeChannel(string label) => label switch
  {
    "FL" => "FL – sprednji levi",
    "FR" => "FR – sprednji desni",
    "FC" => "FC – sredinski",
    "LFE" => "LFE – nizkofrekvenčni",
    "SL" => "SL – stranski levi",
    "SR" => "SR – stranski desni",
    "BL" => "BL – zadnji levi",
    "BR" => "BR – zadnji desni",
    _ => label
  };

  internal static PreviewRequest Original(string ffmpeg, AudioSource source,
    double start, double end, ComboBox picker, string label = "izvirnik") =>
    Original(ffmpeg, source, start, end, Channel(picker), label + " · " + ChannelName(picker));

  /// <summary>
  /// The render delegate and the PCM source share the same channel, so both backends play identical
  /// audio.
  /// </summary>
  internal static PreviewRequest Original(string ffmpeg, AudioSource source, double start,
    double end, int? channel, string label) =>
    new(start, end, label, (renderStart, renderEnd, path, cancellation) =>
      InspectorMedia.PreviewAsync(ffmpeg, source, renderStart, renderEnd, channel, path, cancellation),
      new PreviewPcm(ffmpeg, source, channel));
}
