/*
 * Holds the building blocks of an audio analysis pass: a scope that turns a mode and an optional
 * time range into sample bounds at a given rate, a progress record, helpers that print and read
 * hour:minute:second times, and a per-channel min/max waveform envelope. The envelope takes one
 * frame at a time into fixed arrays and, when they fill, merges neighbouring buckets in pairs, so
 * memory stays fixed while each bucket covers more frames. Snapshot condenses it to at most 2048
 * bins, and Restore plus SetBin rebuild one bin by bin.
 */
namespace FpsAudioDemux.Models;

/// <summary>Obsežnost analize zvoka in njen razpon v izvirniku.</summary>
internal readonly record struct AudioAnalysisScope(AudioAnalysisMode Mode, double StartSeconds = 0.0, double? EndSeconds = null)
{
    /// <summary>
    /// Length of the Quick scope in seconds; at 48000 Hz Bounds gives an end of 1,152,000 samples.
    /// </summary>
    internal const int QuickSeconds = 24;

    /// <summary>
    /// Returns a start and an end in samples at the given rate, where a null end means the whole
    /// input; Quick and Full ignore StartSeconds and EndSeconds.
    /// </summary>
    internal (long Start, long? End) Bounds(int rate)
    {
        if (Mode == AudioAnalysisMode.Quick) return (0, QuickSeconds * (long)rate);
        if (Mode == AudioAnalysisMode.Full) return (0, null);
        // Any other mode needs an explicit end: both values finite, start not negative, end after
        // start, and end at most half of TimeSpan.MaxValue in seconds, or ArgumentException is
        // thrown.
        if (EndSeconds is not { } end || !double.IsFinite(StartSeconds) || !double.IsFinite(end) || StartSeconds < 0.0 || end <= StartSeconds || end > TimeSpan.MaxValue.TotalSeconds / 2.0)
            throw new ArgumentException("Začetek odseka mora biti pred koncem.");
        // Rounding to the nearest sample can collapse a tiny range: at 48000 Hz, 1.0 to 1.00001 s
        // gives start 48000 and stop Math.Round(48000.48) = 48000, which the check below rejects;
        // the checked casts throw OverflowException rather than wrap.
        var start = checked((long)Math.Round(StartSeconds * rate));
        var stop = checked((long)Math.Round(end * rate));
        if (stop <= start) throw new ArgumentException("Odsek mora zajeti vsaj en zvočni vzorec.");
        return (start, stop);
    }
}

/// <summary>Napredek analize z neobveznim predogledom valovne oblike.</summary>
internal sealed record AudioAnalysisProgress(double Seconds, double? Fraction,
    string Message, double? TotalSeconds = null, WavePreview? Preview = null,
    bool CanEstimate = false, bool StageProgress = false);

/// <summary>Zapis časa v obliki UU:MM:SS ali UU:MM:SS,mmm.</summary>
internal static class AudioAnalysisTime
{
    /// <summary>
    /// Upper clamp for Format and upper limit for TryParse: 365 days, or 31,536,000 seconds.
    /// </summary>
    const double Max = 365d * 24 * 3600;

    internal static string Format(double seconds, bool preferFractional = false)
    {
        // Negative input prints as zero, and hours are not wrapped, so values above 99 hours print
        // with more digits.
        var total = (long)Math.Round(Math.Clamp(seconds, 0, Max) * 1000);
        // 3725.5 s gives 3,725,500 ms and formats as 01:02:05; whole seconds are cut, not rounded.
        var value = $"{total / 3_600_000:00}:{total / 60_000 % 60:00}:{total / 1000 % 60:00}";
        // With preferFractional the milliseconds follow a comma: 3725.5 s gives 01:02:05,500.
        return preferFractional ? $"{value},{total % 1000:000}" : value;
    }

    /// <summary>Razume časovne zapise sekunde[.ms], mm:ss[.ms] in uu:mm:ss[.ms].</summary>
    internal static bool TryParse(string input, out double seconds)
    {
        seconds = 0;
        // One to three colon-separated fields; the last always holds the seconds and may carry a
        // fraction written with a dot or a comma.
        var parts = input.Trim().Split(':');
        // AllowDecimalPoint alone rejects signs, exponents and spaces inside a field, and an empty
        // input or field fails here; once a colon is present the seconds must stay below 60.
        if (parts.Length > 3 || !double.TryParse(parts[^1].Replace(',', '.'),
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var last) ||
            !double.IsFinite(last) || last < 0 || (parts.Length > 1 && last >= 60))
            return false;
        var minutes = 0;
        var hours = 0;
        // Minutes and hours must be plain digits; minutes are capped at 59 only when hours are
        // present, so 90:00 reads as 5400 seconds.
        if (parts.Length >= 2 && (!int.TryParse(parts[^2], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out minutes) ||
            parts.Length == 3 && minutes >= 60)) return false;
        if (parts.Length == 3 && !int.TryParse(parts[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out hours)) return false;
        // 1:02:03,5 gives 3600 + 120 + 3.5 = 3723.5; the sum is stored before the Max check, so a
        // false result from that check leaves seconds non-zero.
        seconds = hours * 3600d + minutes * 60d + last;
        return seconds <= Max;
    }
}

/// <summary>Ovojnica najmanjših in največjih vrednosti po kanalih s sprotnim zgoščevanjem predalov.</summary>
internal sealed class WaveEnvelope(int channels, int capacity = WaveEnvelope.Capacity, int framesPerBucket = 256)
{
    /// <summary>
    /// Bucket limit before compaction; each array holds this many buckets times Channels values.
    /// </summary>
    int _capacity = capacity;
    internal const int Capacity = 16384;
    internal int Channels { get; } = channels;
    /// <summary>
    /// Filled buckets plus one for a bucket still collecting frames.
    /// </summary>
    internal int Count => _complete + (_pending > 0 ? 1 : 0);
    internal long FramesPerBucket { get; private set; } = framesPerBucket;
    internal long Frames { get; private set; }
    /// <summary>
    /// Bytes of both arrays together: 16384 buckets × 2 channels × 4 bytes × 2 arrays = 262,144.
    /// </summary>
    internal long BufferBytes => _minimum.Length * sizeof(float) * 2L;
    private readonly float[] _minimum = new float[capacity * channels];
    private readonly float[] _maximum = new float[capacity * channels];
    private int _complete;
    /// <summary>
    /// Frames already folded into the current bucket; it returns to zero when the bucket reaches
    /// FramesPerBucket.
    /// </summary>
    private long _pending;

    /// <summary>
    /// The frame needs exactly one sample per channel: a longer span fails the copy below, a
    /// shorter one fails the indexing in the loop.
    /// </summary>
    internal void AddFrame(ReadOnlySpan<float> frame)
    {
        // Compaction runs only here, with no partial bucket open, since _complete rises only when
        // _pending resets. Buckets 2k and 2k+1 merge into bucket k in place, and each write lands
        // at or below the slots still to be read. With the defaults this first runs on frame
        // 4,194,305, leaving 8192 buckets of 512 frames.
        if (_complete == _capacity)
        {
            for (var bin = 0; bin < _capacity / 2; bin++)
                for (var ch = 0; ch < Channels; ch++)
                {
                    var a = bin * 2 * Channels + ch;
                    var b = a + Channels;
                    var target = bin * Channels + ch;
                    _minimum[target] = Math.Min(_minimum[a], _minimum[b]);
                    _maximum[target] = Math.Max(_maximum[a], _maximum[b]);
                }
            _complete /= 2; FramesPerBucket *= 2;
        }
        var bucket = _complete * Channels;
        // The first frame of a bucket sets both minimum and maximum; later frames only widen them.
        if (_pending == 0) { frame.CopyTo(_minimum.AsSpan(bucket, Channels)); frame.CopyTo(_maximum.AsSpan(bucket, Channels)); }
        else for (var ch = 0; ch < Channels; ch++)
        {
            _minimum[bucket + ch] = Math.Min(_minimum[bucket + ch], frame[ch]);
            _maximum[bucket + ch] = Math.Max(_maximum[bucket + ch], frame[ch]);
        }
        Frames++;
        if (++_pending == FramesPerBucket) { _pending = 0; _complete++; }
    }

    /// <summary>Kopija ovojnice, strnjena na največ 2048 predalov.</summary>
    internal WaveEnvelope Snapshot()
    {
        // Width becomes the smallest power of two that brings the bucket count to 2048 or fewer:
        // 5000 buckets give width 4 and 1250 bins.
        var width = 1;
        while ((Count + width - 1) / width > 2048) width *= 2;
        var bins = (Count + width - 1) / width;
        // The copy is sized to exactly bins slots, all marked complete, so its Count equals bins.
        var copy = new WaveEnvelope(Channels, bins, 256) { _complete = bins, Frames = Frames, FramesPerBucket = FramesPerBucket * width };
        for (var bin = 0; bin < bins; bin++)
            for (var ch = 0; ch < Channels; ch++)
            {
                var (min, max) = Read(bin * width, ch);
                // The last bin may merge fewer than width buckets and includes the open partial
                // bucket, so it can cover fewer frames than the copy's FramesPerBucket.
                for (var source = bin * width + 1; source < Math.Min(Count, (bin + 1) * width); source++)
                {
                    var (low, high) = Read(source, ch); min = Math.Min(min, low); max = Math.Max(max, high);
                }
                copy.SetBin(bin, ch, min, max);
            }
        return copy;
    }

    internal (float Minimum, float Maximum) Read(int bucket, int channel) => (_minimum[bucket * Channels + channel], _maximum[bucket * Channels + channel]);
    /// <summary>
    /// Every bin counts as complete at once but holds zeros until SetBin fills it.
    /// </summary>
    internal static WaveEnvelope Restore(int channels, long frames, long framesPerBucket, int bins)
        => new(channels, bins, 256) { _complete = bins, Frames = frames, FramesPerBucket = framesPerBucket };
    internal void SetBin(int bin, int ch, float minimum, float maximum)
    { _minimum[bin * Channels + ch] = minimum; _maximum[bin * Channels + ch] = maximum; }
}
