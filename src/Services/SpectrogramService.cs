/*
 * Decodes one audio track through FFmpeg to float PCM and turns it into a spectrogram of peak
 * power per frequency bin, at most 1536 columns wide. AnalyzeAsync validates the request, starts
 * the decoder and streams sample blocks into a Spectrum. It then checks the output rate and layout
 * that FFmpeg reports, and asks Spectrum.Finish for a SpectrogramData. Spectrum keeps a ring of
 * recent samples and runs a Hann-windowed radix-2 FFT every WindowHop frames. It folds each result
 * into columns by maximum, and halves its time resolution whenever the audio outruns the column
 * budget.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

/// <summary>Nepremična slika kratkoročne spektralne moči v dB FS.</summary><param name="FftSize">Dolžina vseh uporabljenih oken.</param><param name="WindowHop">Korak med zaporednimi okni.</param>
internal sealed record SpectrogramData
(
    int Width,
    int Bins,
    byte[] Levels,
    int SampleRate,
    double StartSeconds,
    double DurationSeconds,
    long HopFrames,
    string Channel,
    AudioNotice[] Notices,
    int FftSize,
    int WindowHop
)
{
    /// <summary>
    /// Levels scale linearly from FloorDb (byte 0) to CeilingDb (byte 255), and Finish clamps
    /// anything outside this range.
    /// </summary>
    internal const double FloorDb = -100;
    internal const double CeilingDb = 0;
    internal double Nyquist => SampleRate / 2d;
    internal double EndSeconds => StartSeconds + DurationSeconds;
    /// <summary>
    /// True when a column spans more than one window hop, so it holds the maximum of several FFTs
    /// rather than a single one.
    /// </summary>
    internal bool Aggregated => HopFrames > WindowHop;
}

internal static class SpectrogramService
{
    /// <summary>
    /// Upper bound on spectrogram width: Spectrum halves its resolution whenever a window would
    /// land past this column.
    /// </summary>
    private const int Columns = 1536;

    /// <summary>
    /// Both shapes advance by 1024 frames, so Standard windows overlap by half and Detailed windows
    /// by three quarters.
    /// </summary>
    private static readonly FftShape Standard = new(2048);
    private static readonly FftShape Detailed = new(4096);

    /// <summary>
    /// Size must be a power of two, because the bit-reversal table, the ring index mask in Add and
    /// the radix-2 Transform all depend on it. Bins counts DC through Nyquist inclusive.
    /// </summary>
    private sealed class FftShape( int size )
    {
        internal int Size { get; } = size;
        internal int Bins { get; } = size / 2 + 1;
        internal int WindowHop => 1024;
        internal double[] Window { get; } = Enumerable.Range(0, size).Select(i => 0.5 - (0.5 * Math.Cos(2 * Math.PI * i / (size - 1)))).ToArray();
        internal int[] Reverse { get; } = Enumerable.Range(0, size).Select(n => ReverseBits(n, size)).ToArray();
        /// <summary>
        /// Twiddle factors e^(-2πik/N) for the forward transform, for k from 0 to N/2-1.
        /// </summary>
        internal double[] Cos { get; } = Enumerable.Range(0, size / 2).Select(i => Math.Cos(-2 * Math.PI * i / size)).ToArray();
        internal double[] Sin { get; } = Enumerable.Range(0, size / 2).Select(i => Math.Sin(-2 * Math.PI * i / size)).ToArray();

        /// <summary>
        /// Reverses the low log2(length) bits of n: for length 8, n = 1 (001) becomes 4 (100).
        /// </summary>
        private static int ReverseBits( int n, int length )
        {
            var result = 0;
            for( var bits = length; bits > 1; bits >>= 1 )
            {
                result = ( result << 1 ) | ( n & 1 );
                n >>= 1;
            }
            return result;
        }
    }

    internal static async Task<string[]> ChannelsAsync( string ffmpeg, AudioTrack track, CancellationToken token = default )
    {
        var layouts = await AudioAnalysisService.ReadLayoutsAsync( ffmpeg, token ).ConfigureAwait( false );
        return Resolve( track, layouts );
    }

    /// <summary>
    /// Uses the names FFmpeg gives for the track's layout when their count matches. Otherwise it
    /// falls back to the mono or stereo names for one or two channels, and for wider tracks to
    /// numbered labels starting with "Kanal ", which AnalyzeAsync later treats as generic.
    /// </summary>
    private static string[] Resolve( AudioTrack track, Dictionary<string, string[]> layouts )
    {
        var known = AudioAnalysisService.Names( track.Layout, layouts );
        if( known?.Length == track.Channels )
            return known;
        if( track.Channels <= 2 && layouts.TryGetValue( track.Channels == 1 ? "mono" : "stereo", out known ) )
            return known;
        return Enumerable.Range( 1, track.Channels ).Select( ch => $"Kanal {ch}" ).ToArray();
    }

    internal static async Task<SpectrogramData> AnalyzeAsync
    (
        string ffmpeg,
        string input,
        AudioTrack track,
        AudioAnalysisScope scope,
        int channel,
        IProgress<AudioAnalysisProgress>? progress,
        CancellationToken token,
        bool detail = false
    )
    {
        // A channel of -1 selects all channels, combined by maximum; any other value must index an
        // existing channel.
        if( track.Channels is < 1 or > 64 || track.SampleRate is < 1 or > 768_000 || channel < -1 || channel >= track.Channels )
            throw new ArgumentException( "Nepodprta zvočna razporeditev." );

        var bounds = scope.Bounds( track.SampleRate );
        var (offsetFrame, end) = bounds;
        var offset = offsetFrame / (double)track.SampleRate;
        long? expectedFrames = end is null ? null : end.Value - offsetFrame;
        // Without an explicit end, a positive track duration under 864 000 seconds estimates the
        // length; it only sizes the columns and scales progress.
        if( expectedFrames is null && track.DurationSeconds is > 0 and < 864_000 )
            expectedFrames = (long)Math.Round( track.DurationSeconds.Value * track.SampleRate );
        double? total = expectedFrames is null ? null : expectedFrames.Value / (double)track.SampleRate;
        progress?.Report( new( 0, null, "Pripravljam spektrogram …", total, null, false, false ) );

        var layouts = await AudioAnalysisService.ReadLayoutsAsync( ffmpeg, token ).ConfigureAwait( false );
        var labels = Resolve( track, layouts );
        var spectrum = new Spectrum( track.Channels, channel, expectedFrames, detail ? Detailed : Standard );
        var graph = AudioAnalysisService.SampleGraph( track.Index, bounds ) + "[wave]";
        using var process = AudioAnalysisService.StartPcm( ffmpeg, input, track, graph, track.Channels <= 2, end is null ? null : total );
        token.ThrowIfCancellationRequested();
        if( !process.Start() )
            throw new IOException( "FFmpeg se ni zagnal." );
        // Cancellation stops FFmpeg, so the pending PCM read ends instead of waiting for more
        // output.
        using var stop = token.Register( () => AudioAnalysisService.Stop( process ) );
        var log = new FfmpegAnalysisLog( track.Channels, track.SampleRate );
        // The error stream is read alongside stdout; the parsed log later supplies the output
        // layout, rate and notices.
        var readLog = log.ReadAsync( process.StandardError );
        progress?.Report( new( 0, null, offset is > 0 ? "Dekodiram do začetka odseka …" : "Dekodiram zvok …", total, null, false, false ) );
        var last = Stopwatch.GetTimestamp();
        try
        {
            await AudioAnalysisService.ReadPcmAsync( process.StandardOutput.BaseStream,
                track.Channels,
                spectrum.Add,
                () => {
                    // Reports at most once every 300 ms, and caps the fraction at 0.99 so
                    // completion is only reported after Finish.
                    if( progress is null || Stopwatch.GetElapsedTime( last ).TotalMilliseconds < 300 )
                        return;
                    var decoded = spectrum.Frames / (double)track.SampleRate;
                    progress.Report( new( decoded, total is > 0 ? Math.Clamp( decoded / total.Value, 0, 0.99 ) : null, "Dekodiram zvok in računam FFT …", total, null, offset == 0, false ) );
                    last = Stopwatch.GetTimestamp();
                },
                token ).ConfigureAwait( false );
            await process.WaitForExitAsync().ConfigureAwait( false );
            await readLog.ConfigureAwait( false );
            token.ThrowIfCancellationRequested();
        }
        catch
        {
            // On any failure the process is stopped, and both it and the log reader are awaited
            // before rethrowing; if the token was cancelled, an OperationCanceledException
            // replaces the original error.
            AudioAnalysisService.Stop( process );
            await process.WaitForExitAsync().ConfigureAwait( false );
            await readLog.ConfigureAwait( false );
            token.ThrowIfCancellationRequested();
            throw;
        }
        if( process.ExitCode != 0 )
            throw new InvalidDataException( "FFmpeg ni mogel dekodirati zvoka za spektrogram.\n" + string.Join( "\n", log.Notices.Select( n => n.Detail ) ) );

        var observed = AudioAnalysisService.Names( log.OutputLayout ?? "", layouts );
        // The decoded stream must match the track's rate and channel count, because Add steps
        // through the samples in frames of track.Channels.
        if( log.OutputRate != track.SampleRate || ( observed is null ? AudioAnalysisService.ReadChannelCount( log.OutputLayout ) : observed.Length ) != track.Channels )
            throw new InvalidDataException( "Dekodirani zvok ima nepričakovano razporeditev." );
        if( spectrum.Frames == 0 )
            throw new InvalidDataException( "Izbrani odsek ne vsebuje zvočnih vzorcev." );
        if( observed?.Length == track.Channels )
        {
            // A selected channel is checked against its observed name unless its label is a
            // generic numbered one; after that the observed names replace the labels.
            if( channel >= 0 && !labels[channel].StartsWith( "Kanal ", StringComparison.Ordinal ) && labels[channel] != observed[channel] )
                throw new InvalidDataException( "Dejanska razporeditev kanala se razlikuje od razporeditve pri izbiri." );
            labels = observed;
        }
        var data = spectrum.Finish( track.SampleRate, offset, channel < 0 ? "Vsi kanali · najvišja raven" : labels[channel], log.Notices );
        progress?.Report( new( data.DurationSeconds, 1, "Spektrogram pripravljen", data.DurationSeconds, null, false, false ) );
        return data;
    }

    private sealed class Spectrum
    {
        /// <summary>
        /// One ring per kept channel, each holding the last Size frames, indexed by frame number
        /// modulo Size.
        /// </summary>
        private readonly float[][] _ring;
        /// <summary>
        /// Columns by Bins, stored column after column, holding the peak squared magnitude seen for
        /// each column and bin.
        /// </summary>
        private readonly float[] _powers;
        private readonly double[] _real;
        private readonly double[] _imaginary;
        /// <summary>
        /// First frame of the next window; it can be negative, so the earliest windows are
        /// zero-padded.
        /// </summary>
        private long _next;
        /// <summary>
        /// Frames per column, always a whole multiple of WindowHop.
        /// </summary>
        private long _columnFrames;
        private int _filled;

        private readonly int inputChannels;
        private readonly int channel;
        private readonly FftShape shape;

        public Spectrum( int inputChannels, int channel, long? expectedFrames, FftShape shape )
        {
            this.inputChannels = inputChannels;
            this.channel = channel;
            this.shape = shape;
            _ring = Enumerable.Range( 0, this.channel < 0 ? this.inputChannels : 1 )
                .Select( _ => new float[this.shape.Size] ).ToArray();
            _powers = new float[Columns * this.shape.Bins];
            _real = new double[this.shape.Size];
            _imaginary = new double[this.shape.Size];
            // Starting half a window before frame 0 centres the first window on frame 0.
            _next = -this.shape.Size / 2;
            // Rounds the expected length up to whole multiples of Columns*WindowHop. For example,
            // 10 000 000 frames over 1536*1024 = 1 572 864 gives 7, so each column spans 7168
            // frames. With no estimate, each column spans one hop.
            _columnFrames = this.shape.WindowHop * Math.Max( 1, ( expectedFrames.GetValueOrDefault() + Columns * this.shape.WindowHop - 1 ) / ( Columns * this.shape.WindowHop ) );
        }

        internal long Frames { get; private set; }

        internal void Add( ReadOnlySpan<float> samples )
        {
            for( var frame = 0; frame < samples.Length; frame += inputChannels )
            {
                // Size is a power of two, so this mask equals Frames modulo Size.
                var index = (int)( Frames & ( shape.Size - 1 ) );
                for( var kept = 0; kept < _ring.Length; kept++ )
                {
                    var sample = samples[frame + ( channel < 0 ? kept : channel )];
                    if( !float.IsFinite( sample ) )
                        throw new InvalidDataException( "Dekodirani zvok vsebuje neveljavne vzorce." );
                    _ring[kept][index] = sample;
                }
                Frames++;
                // A window is processed once its last frame has arrived; with Size 2048, the first
                // one fires after 1024 frames because _next starts at -1024.
                if( Frames == _next + shape.Size )
                    AddWindow();
            }
        }

        private void AddWindow()
        {
            var bins = shape.Bins;
            var size = shape.Size;
            var center = _next + ( size / 2 );
            var column = (int)( center / _columnFrames );
            // Centres advance by one hop and columns span at least one hop, so the column can only
            // reach exactly Columns; after halving it becomes 768.
            if( column >= Columns )
            {
                // Merges neighbouring column pairs into the first half by maximum; each step reads
                // slots 2*index and 2*index+1 before writing slot index, so no pair is overwritten
                // before it is read.
                for( var index = 0; index < 768; index++ )
                    for( var bin = 0; bin < bins; bin++ )
                        _powers[index * bins + bin] = Math.Max( _powers[( 2 * index * bins ) + bin], _powers[( ( 2 * index + 1 ) * bins ) + bin] );

                Array.Clear( _powers, 768 * bins, 768 * bins );
                _columnFrames *= 2;
                _filled = 768;
                column = (int)( center / _columnFrames );
            }
            foreach( var samples in _ring )
            {
                for( var index = 0; index < size; index++ )
                {
                    var reversed = shape.Reverse[index];
                    var frame = _next + index;
                    // Samples go in bit-reversed order for the in-place transform. Frames before
                    // 0, or not yet decoded (which only happens while Finish flushes the tail),
                    // become zero.
                    _real[reversed] = frame >= 0 && frame < Frames ? samples[(int)( frame & ( size - 1 ) )] * shape.Window[index] : 0;
                    _imaginary[reversed] = 0;
                }
                Transform();
                var start = column * bins;
                for( var bin = 0; bin < bins; bin++ )
                {
                    var power = (float)( ( _real[bin] * _real[bin] ) + ( _imaginary[bin] * _imaginary[bin] ) );
                    // Keeps the maximum across every window in this column and, when all channels
                    // are kept, across the channels as well.
                    _powers[start + bin] = Math.Max( _powers[start + bin], power );
                }
            }
            _filled = Math.Max( _filled, column + 1 );
            _next += shape.WindowHop;
        }

        /// <summary>
        /// Iterative radix-2 decimation-in-time FFT that needs its input already in bit-reversed
        /// order. Each pass doubles the butterfly span, and angle picks the twiddle for
        /// offset*Size/span.
        /// </summary>
        private void Transform()
        {
            var size = shape.Size;
            for( var span = 2; span <= size; span *= 2 )
            {
                var half = span / 2;
                var step = size / span;
                for( var start = 0; start < size; start += span )
                    for( var offset = 0; offset < half; offset++ )
                    {
                        var first = start + offset;
                        var second = first + half;
                        var angle = offset * step;
                        var realProduct = (_real[second] * shape.Cos[angle]) - (_imaginary[second] * shape.Sin[angle]);
                        var imaginaryProduct = (_real[second] * shape.Sin[angle]) + (_imaginary[second] * shape.Cos[angle]);
                        _real[second] = _real[first] - realProduct;
                        _imaginary[second] = _imaginary[first] - imaginaryProduct;
                        _real[first] += realProduct;
                        _imaginary[first] += imaginaryProduct;
                    }
            }
        }

        internal SpectrogramData Finish( int rate, double offset, string label, AudioNotice[] notices )
        {
            // Flushes the windows whose centre still lies inside the decoded frames, zero-padding
            // their tails.
            while( _next + shape.Size / 2 < Frames )
                AddWindow();
            var bins = shape.Bins;
            // Scales magnitudes so that a full-scale sine centred on a bin reads 0 dB; the Hann
            // sum is about Size/2, so gain is about 4/Size.
            var gain = 2 / shape.Window.Sum();
            var levels = new byte[_filled * bins];
            for( var column = 0; column < _filled; column++ )
                for( var bin = 0; bin < bins; bin++ )
                {
                    var index = column * bins + bin;
                    var power = _powers[index] * gain * gain;
                    // DC and Nyquist have no mirrored counterpart, so the one-sided doubling built
                    // into gain is undone by dividing power by four.
                    if( bin == 0 || bin == bins - 1 )
                        power /= 4;
                    var db = power == 0 ? double.NegativeInfinity : 10 * Math.Log10( power );
                    // For example, -40 dB maps to 255*60/100 = 153, while silence (power 0) stays
                    // 0.
                    levels[index] = power == 0 ? (byte)0 : (byte)Math.Clamp( Math.Round( 255 * ( db - SpectrogramData.FloorDb ) / ( SpectrogramData.CeilingDb - SpectrogramData.FloorDb ) ), 0, 255 );
                }
            // HopFrames carries the final column span, so Aggregated turns true once any halving
            // happened or the estimate exceeded one hop per column.
            return new( _filled, bins, levels, rate, offset, Frames / (double)rate, _columnFrames, label, notices, shape.Size, shape.WindowHop );
        }
    }
}
