/*
 * Accumulates interleaved float audio into per-channel statistics and a waveform envelope. Each
 * sample updates its channel's sums, peaks and clip counters; every twentieth of a second of
 * frames closes an RMS block and every three seconds closes a dynamic-range block for all channels
 * at once. Finish flushes a partial RMS block and builds one measurement record per channel.
 */
using System;
using System.IO;
using System.Linq;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal sealed class WaveformAccumulator
{
    /// <summary>
    /// One 16-bit step below full scale; samples at or above it count as possibly clipped.
    /// </summary>
    internal const double NearFullScale = 1.0 - 1.0 / 32_768;
    private readonly int _channels;
    private readonly int _rmsLength;
    private readonly int _drLength;
    private readonly ChannelState[] _states;
    private int _rmsFrames;
    private int _drFrames;
    private int _drBlocks;

    public WaveformAccumulator(int channels, int sampleRate)
    {
        // At 48,000 Hz the RMS window is 2,400 frames and the dynamic-range block 144,000 frames;
        // checked makes an overflowing rate throw.
        _channels = channels; _rmsLength = Math.Max(1, sampleRate / 20); _drLength = checked(3 * sampleRate);
        _states = Enumerable.Range(0, _channels).Select(_ => new ChannelState()).ToArray();
        Waveform = new WaveEnvelope(_channels, WaveEnvelope.Capacity, 256);
    }

    internal WaveEnvelope Waveform { get; }

    internal void Add(ReadOnlySpan<float> interleaved)
    {
        for (var offset = 0; offset < interleaved.Length; offset += _channels)
        {
            var frame = interleaved.Slice(offset, _channels);
            for (var channel = 0; channel < _channels; channel++)
            {
                double sample = frame[channel];
                // A NaN or infinite sample aborts the whole accumulation.
                if (!double.IsFinite(sample)) throw new InvalidDataException("Dekodirana sled vsebuje neveljavne vzorce.");
                _states[channel].Add(sample);
            }
            Waveform.AddFrame(frame); _rmsFrames++; _drFrames++;
            if (_rmsFrames == _rmsLength) FinishRms();
            // Only complete three-second blocks reach the dynamic-range statistics; Finish does
            // not flush a partial one.
            if (_drFrames == _drLength) { foreach (var state in _states) state.FinishDrBlock(_drLength); _drFrames = 0; _drBlocks++; }
        }
    }

    internal ChannelMeasurements[] Finish(string[] names, double?[] truePeaks)
    {
        if (_rmsFrames > 0) FinishRms();
        // Names and true peaks are indexed by channel, so each array needs an entry per channel.
        return _states.Select((state, index) => state.Result(names[index], truePeaks[index], Waveform.Frames, _drBlocks)).ToArray();
    }

    private void FinishRms() { foreach (var state in _states) state.FinishRmsBlock(_rmsFrames); _rmsFrames = 0; }
    private static double Db(double amplitude) => amplitude == 0 ? double.NegativeInfinity : 20 * Math.Log10(amplitude);

    private sealed class ChannelState
    {
        private const int LowestBin = -18_000;
        private const int HighestBin = 8_000;
        /// <summary>
        /// Bins hold block power in hundredths of a decibel, from -180 dB to +80 dB.
        /// </summary>
        private readonly int[] _histogram = new int[HighestBin - LowestBin + 1];
        private double _sum; private double _energy;
        private double _peak; private double _rmsEnergy; private double _maxRmsPower;
        private double _drEnergy;
        private double _drPeak; private double _highestDrPeak; private double _secondDrPeak;
        private double _minRmsPower = double.PositiveInfinity;
        private long _nearFullScale; private long _aboveFullScale;
        private bool _drValid = true;

        internal void Add(double value)
        {
            var amplitude = Math.Abs(value); var energy = value * value;
            _sum += value; _energy += energy;
            _peak = Math.Max(_peak, amplitude); _rmsEnergy += energy;
            _drEnergy += energy; _drPeak = Math.Max(_drPeak, amplitude);
            if (amplitude >= NearFullScale) _nearFullScale++;
            if (amplitude > 1) _aboveFullScale++;
        }

        internal void FinishRmsBlock(int frames)
        {
            var power = _rmsEnergy / frames;
            _maxRmsPower = Math.Max(_maxRmsPower, power); _minRmsPower = Math.Min(_minRmsPower, power); _rmsEnergy = 0;
        }

        internal void FinishDrBlock(int frames)
        {
            if (_drEnergy > 0)
            {
                // A mean power of 0.01 gives -2000, the -20 dB bin; blocks quieter than the lowest
                // bin are dropped, and one louder than the highest makes the dynamic range
                // unavailable.
                var power = 1000 * Math.Log10(_drEnergy / frames);
                if (power > HighestBin) _drValid = false;
                else if (power >= LowestBin) _histogram[(int)Math.Round(power) - LowestBin]++;
            }
            // Keeps the two largest block peaks; a tie with the highest pushes the old highest to
            // second.
            if (_drPeak >= _highestDrPeak) { _secondDrPeak = _highestDrPeak; _highestDrPeak = _drPeak; }
            else _secondDrPeak = Math.Max(_secondDrPeak, _drPeak);
            _drPeak = _drEnergy = 0;
        }

        private double? DynamicRange(int blocks)
        {
            if (!_drValid || blocks < 2 || _secondDrPeak <= 0) return null;
            // The loudest fifth of blocks, rounded up, is averaged: 12 blocks give 3.
            var count = (blocks + 4) / 5;
            var remaining = count;
            double loudness = 0;
            // Walks bins from loudest down, taking counts until the quota is met and turning each
            // bin back into linear power.
            for (var index = _histogram.Length - 1; index >= 0 && remaining > 0; index--)
            {
                var used = Math.Min(remaining, _histogram[index]);
                if (used == 0) continue;
                loudness += used * Math.Pow(10, (index + LowestBin) / 1000.0);
                remaining -= used;
            }
            // The result is the second-highest block peak over the square root of twice the mean
            // top power, in decibels.
            return loudness <= 0 ? null : Db(_secondDrPeak / Math.Sqrt(2 * loudness / count));
        }

        /// <summary>
        /// The true peak is raised to at least the sample peak and stays null when none was
        /// measured; DC offset is the mean sample value.
        /// </summary>
        internal ChannelMeasurements Result(string channel, double? truePeak, long frames, int drBlocks) => new(
            channel, truePeak is { } value ? Math.Max(value, Db(_peak)) : null, Db(_peak), Db(Math.Sqrt(_maxRmsPower)), Db(Math.Sqrt(_minRmsPower)), Db(Math.Sqrt(_energy / frames)), _nearFullScale, _aboveFullScale, _sum / frames, DynamicRange(drBlocks));
    }
}
