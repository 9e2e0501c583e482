/*
 * Turns the output timestamps of a running conversion into a TaskStatus. It reports a percentage
 * of the expected duration, a log line throttled to new whole percents, and an ETA based on
 * processing speed. Speed is media seconds per wall-clock second, smoothed exponentially. The
 * clock can be passed in; otherwise the system clock is used.
 */
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal sealed class ConversionProgress
{
    private readonly double? _expectedDuration;
    private readonly TimeProvider _clock;
    private readonly long _started;
    private TimeSpan _lastRateTime;
    private double _lastMediaSeconds;
    private double? _smoothedSpeed;
    private int _rateSamples;
    private int _lastLoggedPercent = -1;
    private double _lastUnknownSeconds = -10;

    public ConversionProgress(double? expectedDuration, TimeProvider? clock = null)
    {
        _expectedDuration = expectedDuration;
        _clock = clock ?? TimeProvider.System;
        _started = _clock.GetTimestamp();
    }

    public TimeSpan Elapsed => _clock.GetElapsedTime(_started);

    public Models.TaskStatus Update(TimeSpan outputTime)
    {
        var now = Elapsed;
        var elapsedSinceRate = now - _lastRateTime;
        var sampleSeconds = elapsedSinceRate.TotalSeconds;
        var mediaStep = outputTime.TotalSeconds - _lastMediaSeconds;
        // Speed samples are taken at least 0.1 s apart and only when the output moved forward. The
        // weight is 1 - e^(-Δt/5). For example, a 1 s gap gives a weight of about 0.18. The very
        // first sample is used as it is.
        if (sampleSeconds >= 0.1 && mediaStep > 0)
        {
            var sample = mediaStep / sampleSeconds;
            var weight = 1 - Math.Exp(-sampleSeconds / 5);
            _smoothedSpeed = _smoothedSpeed is { } previous
                ? previous + weight * (sample - previous)
                : sample;
            _rateSamples++;
            _lastRateTime = now;
            _lastMediaSeconds = outputTime.TotalSeconds;
        }

        // The fraction is capped at 0.99, so this method never shows 100 %. With no positive
        // expected duration, the label is generic.
        double? fraction = _expectedDuration is > 0
            ? Math.Clamp(outputTime.TotalSeconds / _expectedDuration.Value, 0, 0.99)
            : null;
        var label = fraction is { } value ? $"{(int)Math.Floor(value * 100)} %" : "Obdelujem ...";
        bool log;
        if (fraction is { } logged)
        {
            var percent = (int)Math.Floor(logged * 100);
            log = percent > _lastLoggedPercent;
            if (log) _lastLoggedPercent = percent;
        }
        else
        {
            // When the duration is unknown, a log line is written every 3 media seconds. The start
            // value of -10 makes the first call log. Likewise, the -1 start for percent makes 0 %
            // log.
            log = outputTime.TotalSeconds - _lastUnknownSeconds >= 3;
            if (log) _lastUnknownSeconds = outputTime.TotalSeconds;
        }
        TimeSpan? eta = null;
        // Wait for a stable startup sample and a known source before promising a completion time.
        if (now.TotalSeconds >= 5
            && _rateSamples >= 3
            && fraction is > 0.01 and < 0.98
            && (now - _lastRateTime).TotalSeconds <= 3
            && _smoothedSpeed is > 0
            && _expectedDuration is > 0)
        {
            // The ETA is the remaining media time divided by the smoothed speed. For example, with
            // 100 s expected, 40 s done and a speed of 2×, it is 30 s.
            var seconds = (_expectedDuration.Value - outputTime.TotalSeconds) / _smoothedSpeed.Value;
            if (double.IsFinite(seconds) && seconds > 0 && seconds < TimeSpan.MaxValue.TotalSeconds)
                eta = TimeSpan.FromSeconds(seconds);
        }
        return new(fraction, label, log ? $"Obdelano {outputTime:hh\\:mm\\:ss} · {label}" : null,
            ProgressPhase.Processing, now, eta);
    }
}
