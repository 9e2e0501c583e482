/*
 * A WPF element that draws one min/max waveform row per visible channel under a time axis, with
 * tick labels, a selection band and finding markers, and turns mouse input into a cursor, a range
 * selection or a marker pick. The viewport (_start, _length) maps seconds to x across the area
 * right of the label column, and drawing and hit testing share that mapping. SetData resets the
 * view state and builds an overview preview, while SetDetail may supply a finer preview that is
 * drawn only when it covers the whole viewport. The playhead lives in its own DrawingVisual child,
 * so moving it redraws one line without a full OnRender.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rect = System.Windows.Rect;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux;

internal sealed class WaveformView : FrameworkElement
{
    /// <summary>
    /// Width of the left column that holds channel names; the plot starts at this x.
    /// </summary>
    private const double LabelWidth = 63;
    private const double AxisHeight = 26;
    private const double RowHeight = 44;
    private static readonly Brush Background = Frozen(Color.FromRgb(16, 28, 41)), Alternate = Frozen(Color.FromRgb(19, 35, 49)), Accent = Frozen(Color.FromRgb(255, 159, 122)), Caption = Frozen(Color.FromRgb(170, 186, 198)), Selection = Frozen(Color.FromArgb(54, 255, 159, 122));
    private static readonly Pen GridPen = FrozenPen(Frozen(Color.FromRgb(51, 72, 89))), SignalPen = FrozenPen(Accent);
    /// <summary>
    /// Sole visual child, exposed through VisualChildrenCount and GetVisualChild so it renders
    /// above OnRender's content.
    /// </summary>
    private readonly DrawingVisual _playheadVisual = new();
    /// <summary>
    /// Holds row indices into the rendered snapshot, not channel numbers from the report.
    /// </summary>
    private readonly HashSet<int> _hidden = [];
    private WavePreview? _data, _detail;
    /// <summary>
    /// _anchor is the time under the pointer when a drag began.
    /// </summary>
    private double _start, _length, _anchor;
    private bool _dragging;
    private double? _playhead;
    private InspectorFinding[] _markers = Array.Empty<InspectorFinding>();
    internal (double Start, double End)? SelectedRange { get; private set; }
    internal double? CursorSeconds { get; private set; }
    internal double? PlayheadSeconds => _playhead;
    internal event EventHandler? SelectionChanged;
    internal event Action<double>? CursorChanged;
    internal event Action<InspectorFinding>? MarkerSelected;
    internal Func<InspectorFinding, string>? MarkerCaption { get; set; }
    internal void SetMarkers(InspectorFinding[] markers) { _markers = markers; InvalidateVisual(); }
    /// <summary>
    /// Markers are drawn in the strip from y 20 to 26, so hits count only between y 19 and
    /// AxisHeight and within 4 px horizontally; LastOrDefault picks the marker drawn on top.
    /// </summary>
    private InspectorFinding? MarkerAt(Point point)
    { if (_length <= 0 || point.X < LabelWidth || point.Y < 19 || point.Y > AxisHeight) return null; return _markers.LastOrDefault(marker => Math.Abs(point.X - MarkerX(marker)) <= 4); }
    private double MarkerX(InspectorFinding marker)
    { return LabelWidth + (marker.Start - _start) / _length * (ActualWidth - LabelWidth); }
    internal bool SelectMarkerAt(Point point) { var marker = MarkerAt(point); if (marker is null) return false; MarkerSelected?.Invoke(marker); return true; }
    internal WaveformView() { AddVisualChild(_playheadVisual); }
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => index == 0 ? _playheadVisual : throw new ArgumentOutOfRangeException(nameof(index));
    /// <summary>
    /// Hiding a row changes the measured height, so layout is invalidated as well as rendering.
    /// </summary>
    internal void SetChannelVisible(int channel, bool visible) { if (visible) _hidden.Remove(channel); else _hidden.Add(channel); InvalidateMeasure(); InvalidateVisual(); }
    internal void SetDetail(WavePreview detail) { _detail = detail; InvalidateVisual(); }
    internal void SetPlayhead(double? position) { _playhead = position; DrawPlayhead(); }
    /// <summary>
    /// A cursor and a selection are exclusive: setting the cursor clears any range before both
    /// events fire.
    /// </summary>
    internal void SetCursor(double position) { SelectedRange = null; CursorSeconds = position; InvalidateVisual(); SelectionChanged?.Invoke(this, EventArgs.Empty); CursorChanged?.Invoke(position); }
    internal void SetData(AudioAnalysisResult? data)
    {
        SelectedRange = null;
        CursorSeconds = null;
        _playhead = null;
        _hidden.Clear();
        _detail = null;
        _start = data?.Report.StartSeconds ?? 0;
        _length = data?.Report.DurationSeconds ?? 0;

        // Peak dBFS is turned into linear amplitude with 10^(dB/20), and the largest across
        // channels, but at least 1, becomes the scale; a +6 dBFS peak gives about 2, so the
        // clipped signal still fits its row.
        SetPreview(data is null ? null : new(data.Waveform, data.Report.Channels.Select(ch => ch.Channel).ToArray(), data.Report.SampleRate, data.Report.StartSeconds,
                                    Math.Max(1, data.Report.Channels.Max(ch => Math.Pow(10, ch.SamplePeakDbfs / 20)))));
    }
    /// <summary>
    /// Does not touch the viewport; callers set it through SetViewport or SetData.
    /// </summary>
    internal void SetPreview(WavePreview? data) { _data = data; InvalidateMeasure(); InvalidateVisual(); }
    internal void SetViewport(double start, double length) { _start = start; _length = length; InvalidateVisual(); }
    internal void SetSelection(double start, double end)
    {
        // Stored with Start not greater than End whichever way the drag went.
        SelectedRange = (Math.Min(start, end), Math.Max(start, end));
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Height is 26 plus 44 per visible row, with at least one row; four channels with one hidden
    /// gives 26 + 132 = 158.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(double.IsFinite(availableSize.Width) ? availableSize.Width : 800, _data is null ? 170 : AxisHeight + RowHeight * Math.Max(1, _data.Waveform.Channels - _hidden.Count));

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Background, null, new Rect(RenderSize));
        // Redrawn here so the playhead follows size changes.
        DrawPlayhead();
        if (_data is null || _length <= 0 || ActualWidth <= 64) return;
        var plotWidth = ActualWidth - LabelWidth;
        // The detail preview is used only if it spans the whole viewport, with 1 ms tolerance at
        // each end; otherwise the overview is drawn.
        var rendered = _detail is not null && _detail.StartSeconds <= _start + .001
                       && _detail.StartSeconds + (double)_detail.Waveform.Frames / _detail.SampleRate >= _start + _length - .001
            ? _detail : _data;
        var snapshot = rendered.Waveform;
        var amplitude = rendered.Amplitude;
        // One vertical min/max stroke per column, capped at 2048 columns.
        var columns = Math.Clamp((int)Math.Ceiling(plotWidth), 1, 2048);
        var drawn = 0;
        for (var channel = 0; channel < snapshot.Channels; channel++)
        {
            if (_hidden.Contains(channel)) continue;
            var top = AxisHeight + drawn * RowHeight;
            // The zero line sits 22 px below the row top, and full scale reaches 18 px either side
            // of it.
            var zero = top + 22;
            if (drawn++ % 2 == 1) dc.DrawRectangle(Alternate, null, new(0, top, ActualWidth, RowHeight));
            dc.DrawLine(GridPen, new(LabelWidth, zero), new(ActualWidth, zero));
            DrawText(dc, rendered.Channels[channel], 9, top + 14);
            var geometry = new StreamGeometry(); using (var g = geometry.Open())
                for (var x = 0; x < columns; x++)
                {
                    // Column bounds in seconds relative to the preview's own start.
                    var from = _start - rendered.StartSeconds + x * _length / columns;
                    var to = _start - rendered.StartSeconds + (x + 1) * _length / columns;
                    if (to <= 0 || from * rendered.SampleRate >= snapshot.Frames) continue;
                    // Bucket range covering the column; at 48000 Hz with 480 frames per bucket,
                    // 0.10 to 0.12 s gives buckets 10 to 11, and last never falls below first.
                    var first = Math.Clamp((int)(from * rendered.SampleRate / snapshot.FramesPerBucket), 0, snapshot.Count - 1);
                    var last = Math.Clamp((int)Math.Ceiling(to * rendered.SampleRate / snapshot.FramesPerBucket) - 1, first, snapshot.Count - 1);
                    var minimum = float.PositiveInfinity; var maximum = float.NegativeInfinity;
                    for (var bucket = first; bucket <= last; bucket++) { var peak = snapshot.Read(bucket, channel); minimum = Math.Min(minimum, peak.Minimum); maximum = Math.Max(maximum, peak.Maximum); }
                    var cx = LabelWidth + (x + .5) * plotWidth / columns;
                    var high = zero - Math.Clamp(maximum / amplitude, -1, 1) * 18;
                    // Keeps at least 0.6 px between the ends, so silent columns still show a tick.
                    var low = Math.Max(high + .6, zero - Math.Clamp(minimum / amplitude, -1, 1) * 18);
                    g.BeginFigure(new(cx, high), false, false); g.LineTo(new(cx, low), true, false);
                }
            geometry.Freeze(); dc.DrawGeometry(null, SignalPen, geometry);
        }

        // About six ticks, starting at the first step multiple inside the viewport.
        var step = NiceStep(_length / 6); var seconds = Math.Ceiling(_start / step) * step;
        while (seconds <= _start + _length) { var x = LabelWidth + (seconds - _start) / _length * plotWidth; dc.DrawLine(GridPen, new(x, AxisHeight), new(x, ActualHeight)); DrawText(dc, AudioAnalysisTime.Format(seconds, step < 1), x + 4, 5); seconds += step; }
        // The selection is clamped to the viewport and drawn only when it has positive width.
        if (SelectedRange is (var a, var b)) { var l = LabelWidth + Math.Clamp((a - _start) / _length, 0, 1) * plotWidth; var r = LabelWidth + Math.Clamp((b - _start) / _length, 0, 1) * plotWidth; if (r > l) dc.DrawRectangle(Selection, null, new(l, AxisHeight, r - l, ActualHeight - AxisHeight)); }
        foreach (var marker in _markers)
        {
            var x = MarkerX(marker);
            if (x < LabelWidth || x > ActualWidth) continue;
            dc.DrawRectangle(marker.Severity == FindingSeverity.High ? Brushes.Salmon : Brushes.LightSkyBlue, null, new(x - 3, 20, 6, 6));
        }
    }
    /// <summary>
    /// RenderOpen clears the old line even on an early return, so an out-of-view playhead
    /// disappears.
    /// </summary>
    private void DrawPlayhead()
    {
        using var dc = _playheadVisual.RenderOpen();
        if (_data is null || _length <= 0 || ActualWidth <= LabelWidth) return;
        // A playing position takes priority over the click cursor.
        var position = _playhead ?? CursorSeconds;
        if (position is null || position < _start || position > _start + _length) return;
        var x = LabelWidth + (position.Value - _start) / _length * (ActualWidth - LabelWidth);
        dc.DrawLine(SignalPen, new(x, 0), new(x, ActualHeight));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var point = e.GetPosition(this);
        // A marker click wins over starting a selection.
        if (SelectMarkerAt(point)) { e.Handled = true; return; }
        if (_data is null || !IsEnabled || point.X < LabelWidth || !CaptureMouse()) return;
        _anchor = TimeAt(point.X); _dragging = true; e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var marker = MarkerAt(e.GetPosition(this));
        var text = marker is null ? null : MarkerCaption?.Invoke(marker);
        if (!Equals(ToolTip, text)) ToolTip = text;
        Cursor = marker is null ? Cursors.Arrow : Cursors.Hand;
        // The selection follows the pointer only after movement passes the drag threshold.
        if (_dragging && IsDrag(e.GetPosition(this).X)) SetSelection(_anchor, TimeAt(e.GetPosition(this).X));
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    { if (!_dragging) return; var x = e.GetPosition(this).X; if (IsDrag(x)) SetSelection(_anchor, TimeAt(x)); else SetCursor(TimeAt(x)); ReleaseMouseCapture(); e.Handled = true; }
    /// <summary>
    /// Any loss of capture ends the drag, including the release in OnMouseLeftButtonUp.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) { _dragging = false; }
    /// <summary>
    /// True when the pointer has moved more than 4 px of plot width from the anchor; with 10 s
    /// across 1000 px that is 0.04 s.
    /// </summary>
    private bool IsDrag(double x) => Math.Abs(TimeAt(x) - _anchor) * Math.Max(1, ActualWidth - LabelWidth) > 4 * _length;
    /// <summary>
    /// Clamped to the viewport, so positions in the label column map to _start.
    /// </summary>
    private double TimeAt(double x) => _start + Math.Clamp((x - LabelWidth) / Math.Max(1, ActualWidth - LabelWidth), 0, 1) * _length;

    /// <summary>
    /// Rounds up to 1, 2 or 5 times a power of ten: 0.35 gives magnitude 0.1, f 3.5, step 0.5.
    /// </summary>
    private static double NiceStep(double length)
    { var magnitude = Math.Pow(10, Math.Floor(Math.Log10(length))); var f = length / magnitude; return magnitude * (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10); }
    /// <summary>
    /// Text that would overflow the right edge is skipped, not clipped.
    /// </summary>
    private void DrawText(DrawingContext dc, string value, double x, double y)
    { var text = new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new("Segoe UI"), 11, Caption, VisualTreeHelper.GetDpi(this).PixelsPerDip); if (x + text.Width <= ActualWidth) dc.DrawText(text, new(x, y)); }
    private static Brush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }
    private static Pen FrozenPen(Brush brush) { var pen = new Pen(brush, 1.0); pen.Freeze(); return pen; }
}
