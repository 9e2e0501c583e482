using FpsAudioDemux.Models;

namespace FpsAudioDemux;

/// <summary>
/// Elapsed time of a running operation and a countdown estimated from the processing speed seen
/// since Start or the last ResetEstimate.
/// </summary>
internal sealed class AnalysisCountdown(TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private long _started;
    private TimeSpan? _final;
    private TimeSpan _baseTime;
    private double _baseSeconds;
    private TimeSpan? _remaining;
    private TimeSpan _observed;

    internal bool Running { get; private set; }

    private TimeSpan Now => _final ?? (Running ? _clock.GetElapsedTime(_started) : TimeSpan.Zero);

    internal string Elapsed => "Pretečeni čas " + AudioAnalysisTime.Format(Now.TotalSeconds);

    /// <summary>
    /// Counts down from the last estimate between progress reports; empty while there is none.
    /// </summary>
    internal string Remaining => _remaining is { } remaining
        ? "Ocenjeni preostali čas " + AudioAnalysisTime.Format((remaining - (Now - _observed)).TotalSeconds)
        : "";

    internal string Text => Remaining.Length == 0 ? Elapsed : Elapsed + " · " + Remaining;

    internal void Start()
    {
        _started = _clock.GetTimestamp();
        _final = null;
        Running = true;
        ResetEstimate();
    }

    /// <summary>
    /// The next reports are measured from here, starting again at zero processed seconds.
    /// </summary>
    internal void ResetEstimate()
    {
        _baseTime = Now;
        _baseSeconds = 0;
        _remaining = null;
    }

    internal void Observe(double seconds, double? total)
    {
        if (!Running) return;
        var now = Now;
        var spent = (now - _baseTime).TotalSeconds;
        // At least one second of observed work is needed before the speed is trusted.
        _remaining = total is > 0 && seconds > _baseSeconds && spent >= 1
            ? TimeSpan.FromSeconds(Math.Max(0, total.Value - seconds) * spent / (seconds - _baseSeconds))
            : null;
        _observed = now;
    }

    /// <summary>
    /// Freezes the elapsed time; a completed operation counts down to zero, an unfinished one
    /// keeps no estimate.
    /// </summary>
    internal string Finish(bool complete)
    {
        _final = Now;
        Running = false;
        _remaining = complete ? TimeSpan.Zero : null;
        _observed = _final.Value;
        return Elapsed;
    }
}
