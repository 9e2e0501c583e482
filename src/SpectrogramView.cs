/*
 * Draws a spectrogram with a logarithmic frequency axis, overlaid with a selection band, a
 * playback cursor, finding markers, grid lines and axis labels, and turns clicks and hovers into
 * marker or time events. SetData stores the full-range data and its 512-row bitmap, building the
 * bitmap with CreateImage if none is given. SetDetail can add a second data set that replaces the
 * full one whenever it covers the viewport. SetData clears detail and markers, so SetDetail and
 * SetMarkers must follow it. Nothing but the background is drawn until SetViewport gives a
 * positive duration.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux;

internal sealed class SpectrogramView : FrameworkElement
{
    /// <summary>
    /// Margins in device-independent units around the plot, leaving room for frequency labels on
    /// the left and time labels below.
    /// </summary>
    private const double Left = 68;
    private const double Top = 26;
    private const double Bottom = 47;
    private const double Right = 18;
    /// <summary>
    /// Fixed row count of every generated bitmap, whatever the data's bin count.
    /// </summary>
    private const int HeightPixels = 512;
    private static readonly Color[] Stops =
        [Color.FromRgb(9, 16, 26), Color.FromRgb(51, 26, 52), Color.FromRgb(139, 38, 38),
         Color.FromRgb(239, 97, 24), Color.FromRgb(255, 189, 51), Color.FromRgb(255, 246, 179)];
    /// <summary>
    /// Interpolates linearly between adjacent stops so a level byte indexes a colour directly;
    /// index 128 gives scaled ≈ 2.51, so a colour about half way between the third and fourth
    /// stops.
    /// </summary>
    private static readonly uint[] Palette = [.. Enumerable.Range(0, 256).Select(index =>
    {
        var scaled = index * (Stops.Length - 1) / 255.0;
        // Index 255 gives scaled = 5, and the Min keeps it in the last segment with f = 1 instead
        // of reading past the stops.
        var lower = Math.Min((int)scaled, Stops.Length - 2);
        var a = Stops[lower];
        var b = Stops[lower + 1];
        var f = scaled - lower;
        // Packs 0xAARRGGBB with full alpha, which matches the byte order of Bgra32 on
        // little-endian memory.
        return 0xff000000u | (uint)(a.R + (b.R - a.R) * f) << 16 | (uint)(a.G + (b.G - a.G) * f) << 8 | (uint)(a.B + (b.B - a.B) * f);
    })];
    private SpectrogramData? _data;
    private BitmapSource? _image;
    private SpectrogramData? _detail;
    private BitmapSource? _detailImage;
    private InspectorFinding[] _markers = [];
    private (double Start, double End)? _selection;
    private double _start;
    private double _duration;
    private double? _cursor;

    internal event Action<InspectorFinding>? MarkerSelected;
    internal event Action<double>? TimeSelected;
    internal Func<InspectorFinding, string?>? MarkerCaption { get; set; }

    internal void SetData(SpectrogramData? data, BitmapSource? image = null)
    {
        _data = data;
        // A caller-supplied bitmap is used as is, and the detail and markers belong to the old
        // data, so they are dropped.
        _image = data is null ? null : image ?? CreateImage(data);
        _detail = null;
        _detailImage = null;
        _markers = [];
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
        InvalidateVisual();
    }

    internal void SetDetail(SpectrogramData? data, BitmapSource? image)
    {
        _detail = data;
        _detailImage = image;
        InvalidateVisual();
    }

    internal void SetMarkers(InspectorFinding[] markers)
    {
        _markers = markers;
        InvalidateVisual();
    }

    internal void SetSelection((double Start, double End)? selection)
    {
        _selection = selection;
        InvalidateVisual();
    }

    internal void SetCursor(double? cursor)
    {
        _cursor = cursor;
        InvalidateVisual();
    }

    // Map the bins onto a logarithmic frequency axis once per data set,
    // rather than on every render.
    internal static BitmapSource CreateImage(SpectrogramData data)
    {
        // Maps a pixel row to a fractional bin with row 0 at Nyquist and the last row at 0 Hz on a
        // log(f+1) scale; half way down with Nyquist 24000 gives 24001^0.5 − 1 ≈ 153.9 Hz, which
        // is bin ≈ 6.6 for 1025 bins.
        double BinAt(double row) => (Math.Pow(data.Nyquist + 1, 1 - Math.Clamp(row / (HeightPixels - 1), 0, 1)) - 1) * (data.Bins - 1) / data.Nyquist;
        var pixels = new uint[data.Width * HeightPixels];
        for (var y = 0; y < HeightPixels; y++)
        {
            // BinAt falls as the row rises, so the bin for the row's lower edge is never above the
            // bin for its upper edge, and each row reads at least one bin; clamping keeps both
            // ends within 0..Bins−1.
            var high = (int)Math.Round(BinAt(y + .5));
            var low = (int)Math.Round(BinAt(y - .5));
            for (var column = 0; column < data.Width; column++)
            {
                byte level = 0;
                for (var bin = high; bin <= low; bin++)
                    level = Math.Max(level, data.Levels[column * data.Bins + bin]);
                pixels[y * data.Width + column] = Palette[level];
            }
        }

        // Stride is Width × 4 bytes because each pixel is one 32-bit value.
        var image = BitmapSource.Create(data.Width, HeightPixels, 96, 96, PixelFormats.Bgra32, null, pixels, data.Width * 4);
        // A frozen bitmap can be shared between threads and reused across renders without copying.
        image.Freeze();
        return image;
    }

    internal void SetViewport(double start, double duration)
    {
        _start = start;
        _duration = duration;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 28, 41)), null, new Rect(RenderSize));
        if (_image is null || _data is not { } data || _duration <= 0 || PlotBounds is not { IsEmpty: false } plot) return;

        var image = _image;
        // Detail is used only when its time range covers the whole viewport, with 1 ms tolerance;
        // otherwise the full-range image is drawn.
        if (_detail is { } detail && _detailImage is { } detailImage &&
            detail.StartSeconds <= _start + .001 && detail.EndSeconds >= _start + _duration - .001)
        {
            image = detailImage;
            data = detail;
        }

        // Crop only the columns belonging to the visible range and let WPF
        // scale the frozen bitmap when drawing it.
        var hop = (double)data.HopFrames / data.SampleRate;
        // Each column spans one hop; with 512 frames at 48000 Hz, a start 1 s into the data gives
        // column 93. lastColumn is at least firstColumn + 1, so the crop is never empty.
        var firstColumn = Math.Clamp((int)Math.Floor((_start - data.StartSeconds) / hop), 0, data.Width - 1);
        var lastColumn = Math.Clamp((int)Math.Ceiling((_start + _duration - data.StartSeconds) / hop), firstColumn + 1, data.Width);
        var visible = new CroppedBitmap(image, new Int32Rect(firstColumn, 0, lastColumn - firstColumn, HeightPixels));
        var scale = plot.Width / _duration;
        dc.PushClip(new RectangleGeometry(plot));
        // The image is placed at the true time of its first column, not at _start, so columns line
        // up with the time axis; the clip trims the part that hangs past the plot.
        dc.DrawImage(visible, new Rect(
            plot.Left + (data.StartSeconds + firstColumn * hop - _start) * scale,
            plot.Top,
            (lastColumn - firstColumn) * hop * scale,
            plot.Height));

        if (_selection is { } selection)
        {
            // A selection that is only partly visible is cut to the plot edges and skipped when
            // nothing of it remains.
            var left = Math.Clamp(TimeX(plot, selection.Start), plot.Left, plot.Right);
            var right = Math.Clamp(TimeX(plot, selection.End), plot.Left, plot.Right);
            if (right > left)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 140, 205, 255)), new Pen(Brushes.LightSkyBlue, 1), new Rect(left, plot.Top, right - left, plot.Height));
        }
        if (_cursor is { } cursor && cursor >= _start && cursor <= _start + _duration)
        {
            var x = TimeX(plot, cursor);
            dc.DrawLine(new Pen(Brushes.Gainsboro, 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
        }
        // Draw each visible marker as a strip along the top of the plot with a
        // line down to the time axis.
        foreach (var marker in _markers)
        {
            // Markers entirely outside the viewport are skipped.
            if (marker.End < _start || marker.Start > _start + _duration) continue;
            var rect = MarkerBounds(plot, marker);
            var color = marker.Severity == FindingSeverity.High ? Brushes.Salmon : Brushes.LightSkyBlue;
            dc.DrawRectangle(color, null, rect);
            dc.DrawLine(new Pen(color, 1), new Point(rect.Left, rect.Bottom), new Point(rect.Left, plot.Bottom));
        }
        // Ends the plot clip so the axis labels below can draw into the margins.
        dc.Pop();

        var grid = new Pen(new SolidColorBrush(Color.FromArgb(95, 170, 186, 198)), 1);
        var lastLabel = plot.Top;
        foreach (var frequency in new[] { 20000.0, 10000, 5000, 2000, 1000, 500, 200, 100, 50, 20 })
        {
            // Scans frequencies from top to bottom and skips any at or above Nyquist, or any less
            // than 15 units below the last drawn label, so labels do not overlap.
            if (frequency >= data.Nyquist) continue;
            // Same log(f+1) mapping as BinAt, so grid lines match the bitmap rows.
            var y = plot.Bottom - plot.Height * Math.Log(frequency + 1) / Math.Log(data.Nyquist + 1);
            if (y - lastLabel < 15) continue;
            dc.DrawLine(grid, new Point(plot.Left - 4, y), new Point(plot.Right, y));
            Text(dc, frequency >= 1000 ? $"{frequency / 1000:0.#} kHz" : $"{frequency:0} Hz", 3, y - 7);
            lastLabel = y;
        }
        Text(dc, "FREKVENCA (Hz/kHz)", 5, 4);
        Text(dc, $"{data.Nyquist / 1000:0.#} kHz", 3, plot.Top - 6);

        // About one time label per 112 units; at five seconds or more there are no more divisions
        // than whole seconds, so a 560-unit plot showing 3 s keeps 5.
        var labels = Math.Max(1, (int)(plot.Width / 112));
        if (_duration >= 5) labels = Math.Min(labels, (int)Math.Floor(_duration));
        for (var index = 0; index <= labels; index++)
        {
            var x = plot.Left + plot.Width * index / labels;
            dc.DrawLine(grid, new Point(x, plot.Top), new Point(x, plot.Bottom + 3));
            var text = AudioAnalysisTime.Format(_start + _duration * index / labels, _duration < 5);
            // The last label is moved left so it ends inside the plot, further when _duration < 5,
            // the case in which that flag is passed to Format.
            Text(dc, text, index == labels ? x - (_duration < 5 ? 76 : 55) : x, plot.Bottom + 5);
        }
        Text(dc, "ČAS", plot.Left + plot.Width / 2 - 10, plot.Bottom + 25);
    }

    private Rect PlotBounds => ActualWidth > Left + Right && ActualHeight > Top + Bottom
        ? new Rect(Left, Top, ActualWidth - Left - Right, ActualHeight - Bottom - Top)
        : Rect.Empty;

    private double TimeX(Rect plot, double time) => plot.Left + (time - _start) * plot.Width / _duration;

    private Rect MarkerBounds(Rect plot, InspectorFinding marker)
    {
        // Left is held so an 8-unit strip still fits inside the plot, and the minimum width keeps
        // very short markers visible and clickable.
        var left = Math.Clamp(TimeX(plot, marker.Start), plot.Left, Math.Max(plot.Left, plot.Right - 8));
        var right = Math.Min(TimeX(plot, marker.End), plot.Right);
        return new Rect(left, plot.Top, Math.Max(8, right - left), 7);
    }

    private InspectorFinding? MarkerAt(Point point)
    {
        if (_duration <= 0 || PlotBounds is not { IsEmpty: false } plot || !plot.Contains(point)) return null;
        // Prefer the last matching marker, which is the one drawn on top.
        return _markers.LastOrDefault(marker => marker.End >= _start && marker.Start <= _start + _duration && HitsMarker(plot, marker, point));
    }

    private bool HitsMarker(Rect plot, InspectorFinding marker, Point point)
    {
        var rect = MarkerBounds(plot, marker);
        // Points within 3 units of the marker's vertical line also count, so the thin line can be
        // clicked anywhere down the plot.
        return rect.Contains(point) || Math.Abs(point.X - rect.Left) <= 3;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var description = DescribeMarkerAt(e.GetPosition(this));
        Cursor = description is null ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
        // Assigns only when the text changes, so an unchanged tooltip is not replaced on every
        // mouse move.
        if (!Equals(ToolTip, description)) ToolTip = description;
    }

    internal string? DescribeMarkerAt(Point point) =>
        MarkerAt(point) is { } marker ? MarkerCaption?.Invoke(marker) : null;

    /// <summary>
    /// Returns true for any click inside the plot while data and a positive duration are set; a
    /// marker wins over a time, and the time is the inverse of TimeX.
    /// </summary>
    internal bool SelectAt(Point point)
    {
        var plot = PlotBounds;
        if (_data is null || _duration <= 0 || !plot.Contains(point)) return false;
        if (MarkerAt(point) is { } marker) MarkerSelected?.Invoke(marker);
        else TimeSelected?.Invoke(_start + (point.X - plot.Left) * _duration / plot.Width);
        return true;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) =>
        e.Handled = SelectAt(e.GetPosition(this));

    /// <summary>
    /// Draws 11-point Segoe UI using this element's DPI scale, so text stays sharp on high-DPI
    /// screens.
    /// </summary>
    private void Text(DrawingContext dc, string text, double x, double y) =>
        dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Brushes.Gainsboro, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
}
