/*
 * Plays a chosen time range of an audio track through a shared-mode WASAPI output at low latency.
 * The range comes either from an ffmpeg decode to 16-bit PCM, from samples kept from an earlier
 * decode, or from a WAV file. A background producer task fills a bounded PCM buffer while the
 * device reads from it. When the producer is behind, the buffer plays silence and counts it, so
 * the reported position excludes those gaps. The open methods wait for a short lead-in before
 * returning. Short AC-3 decodes are also captured into a clip that a later preview of an
 * overlapping range can replay without ffmpeg.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux;

/// <summary>
/// A null Channel gives a stereo preview; a channel number gives a mono preview of that single
/// channel.
/// </summary>
internal sealed record PreviewPcm(string Ffmpeg, AudioSource Source, int? Channel);

/// <summary>
/// Wraps a failure to create or initialise the output device, keeping the inner message, so callers
/// can catch device problems as IOException apart from decode errors.
/// </summary>
internal sealed class PreviewDeviceException(Exception inner) : IOException(inner.Message, inner);

internal sealed class WasapiPreview
{
    private const int PreviewRate = 48000;
    private const int CacheSeconds = 20;
    private readonly PcmBuffer _buffer;
    private readonly CancellationTokenSource _stop = new();
    private readonly WasapiOut _output;
    private readonly Task _producer;
    private Exception _deviceError;
    private bool _started;
    /// <summary>
    /// Holds the position captured by Pause so the reported position stays frozen until Play clears
    /// it.
    /// </summary>
    private double? _pausePosition;
    /// <summary>
    /// Set only after a full capture whose key still matches at the end of decoding, and published
    /// with Volatile so another thread can read it through CompletedClip.
    /// </summary>
    private PcmClip _completedClip;

    internal PcmClip CompletedClip => Volatile.Read(ref _completedClip);
    internal bool ReusedSamples { get; private init; }

    private WasapiPreview(WaveFormat format, Func<WasapiPreview, CancellationToken, Task> produce)
    {
        // The buffer is built before the device because Init needs it as the source the output
        // reads from.
        _buffer = new(format);
        WasapiOut output = null;
        try
        {
            output = new(AudioClientShareMode.Shared, true, 80);
            output.Init(_buffer);
        }
        catch (Exception exception)
        {
            // On failure both disposables are released here, because no instance is returned for
            // the caller to close.
            output?.Dispose();
            _stop.Dispose();
            throw new PreviewDeviceException(exception);
        }
        _output = output;
        // Device failures arrive through this event and are stored for Error to report; a normal
        // stop carries no exception and is ignored.
        _output.PlaybackStopped += (_, args) => { if (args.Exception is { } exception) Volatile.Write(ref _deviceError, exception); };
        _producer = Task.Run(async () =>
        {
            // Completing the buffer in finally, even after a failure or cancellation, stops
            // PcmBuffer from padding with silence so playback can run out.
            try { await produce(this, _stop.Token).ConfigureAwait(false); }
            finally { _buffer.Complete(); }
        });
    }

    internal static Task<WasapiPreview> OpenAsync(
        PreviewPcm input,
        double start,
        double end,
        CancellationToken token,
        PcmClip cached = null)
        => OpenAsync(async () =>
        {
            (long first, long? bound) = new AudioAnalysisScope(
                AudioAnalysisMode.Segment, start, end).Bounds(input.Source.Track.SampleRate);
            // Segment mode is expected to give an end bound, so Value is read without a null
            // check.
            long last = bound.Value;
            WaveFormat format = new(PreviewRate, 16, input.Channel is null ? 2 : 1);
            // Cached samples are reused only for an equal input whose cached range fully covers
            // the requested one, and only when the source still gives the same key.
            if (cached is not null && cached.Input == input && first >= cached.Start && last <= cached.End &&
                cached.Key == await PreviewKeyAsync(input, cached.Scope, token).ConfigureAwait(false))
            {
                // Offsets are in frames times block size; for example, cached.Start 96000, first
                // 144000 and a mono block of 2 give an offset of 96000 bytes.
                int offset = checked((int)(first - cached.Start) * format.BlockAlign);
                int length = checked((int)(last - first) * format.BlockAlign);
                return new(format, async (preview, stop) =>
                {
                    using (var pcm = new MemoryStream(cached.Samples, offset, length, false))
                        await preview.BufferAsync(pcm, null, stop).ConfigureAwait(false);
                }) { ReusedSamples = true };
            }
            // Otherwise the samples are decoded with ffmpeg, and DecodeAsync may capture them for
            // later reuse.
            return new(format, (preview, stop) => preview.DecodeAsync(input, first, last, stop));
        }, token);

    internal static Task<WasapiPreview> OpenWaveAsync(string path, double clipStart, double start, CancellationToken token)
        => OpenAsync(() =>
        {
            // The file is opened here only to read its format; the producer opens it again so its
            // stream lives as long as playback.
            using (FileStream stream = OpenWaveFile(path))
            using (WaveFileReader reader = new(stream))
                return Task.FromResult(new WasapiPreview(reader.WaveFormat, async (preview, stop) =>
                {
                    stop.ThrowIfCancellationRequested();
                    using FileStream stream = OpenWaveFile(path);
                    using WaveFileReader reader = new(stream);
                    int sampleRate = reader.WaveFormat.SampleRate;
                    // Works in frames relative to the clip's start; with clipStart 10, start 12.5
                    // and 48000 Hz this gives 120000 frames, then 480000 bytes for a 4-byte block.
                    long position = (long)Math.Round(start * sampleRate) - (long)Math.Round(clipStart * sampleRate);
                    reader.Position = checked(position * reader.BlockAlign);
                    await preview.BufferAsync(reader, null, stop).ConfigureAwait(false);
                }));
        }, token);

    /// <summary>
    /// Shares read and delete access so other readers, or deletion of the file, are not blocked
    /// while it plays.
    /// </summary>
    private static FileStream OpenWaveFile(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);

    private static async Task<WasapiPreview> OpenAsync(
        Func<Task<WasapiPreview>> create,
        CancellationToken token)
    {
        // Construction runs on the thread pool because opening the device and the cache key lookup
        // can block.
        WasapiPreview preview = await Task.Run(create, token).ConfigureAwait(false);
        try
        {
            // A short lookahead prevents the first scheduler quantum from
            // running before decoding has produced the beginning of the clip.
            while (!preview._producer.IsCompleted &&
                   preview._buffer.Bytes < preview._buffer.WaveFormat.AverageBytesPerSecond / 8)
                await Task.Delay(10, token).ConfigureAwait(false);
            // If the producer has already ended, awaiting it here rethrows its exception instead
            // of returning a preview that has nothing to play.
            if (preview._producer.IsCompleted)
                await preview._producer.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // An empty range is rejected only once the producer is known to be finished or the
            // lead-in is ready, so a slow start is not taken as silence.
            if (preview._buffer.Bytes == 0) throw new InvalidDataException("Odsek ne vsebuje zvoka.");
            return preview;
        }
        catch
        {
            // Any failure while waiting, including cancellation, closes the preview because the
            // caller never receives it.
            preview.Close();
            throw;
        }
    }

    internal void Play()
    {
        _pausePosition = null;
        _started = true;
        _output.Play();
    }

    internal double UnderrunSeconds => _buffer.UnderrunSeconds;

    /// <summary>
    /// Device position in bytes divided by the output rate, minus the seconds of padding, so time
    /// spent on silence does not advance the clip; for example, 2.0 s played with 0.25 s of
    /// underrun reports 1.75.
    /// </summary>
    internal double Position
    {
        get
        {
            if (_pausePosition is { } pausePosition) return pausePosition;
            try
            {
                double elapsed = (double)_output.GetPosition() / _output.OutputWaveFormat.AverageBytesPerSecond;
                return Math.Max(0, elapsed - UnderrunSeconds);
            }
            catch (Exception exception) when (exception is COMException or InvalidOperationException)
            {
                // A removed device can drop the RPC connection asynchronously.
                Volatile.Write(ref _deviceError, exception);
                return 0;
            }
        }
    }

    internal Exception Error => Volatile.Read(ref _deviceError) ?? _producer.Exception?.GetBaseException();
    /// <summary>
    /// Requires Play to have been called, so a preview that is opened but not started is not
    /// reported as finished.
    /// </summary>
    internal bool Ended => _started && _producer.IsCompletedSuccessfully &&
        _output.PlaybackState == PlaybackState.Stopped;

    internal void Pause()
    {
        _pausePosition = Position;
        _output.Pause();
    }

    /// <summary>
    /// Pausing happens at once on the caller's thread; cancelling, disposing the device and waiting
    /// for the producer run in the background so the caller does not wait on a stalled device.
    /// </summary>
    internal void Close()
    {
        _output.Pause();
        _ = Task.Run(async () =>
        {
            try
            {
                _stop.Cancel();
                _output.Dispose();
                await _producer.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Device removal can already have terminated the RPC channel.
            }
            finally { _stop.Dispose(); }
        });
    }

    private async Task DecodeAsync(PreviewPcm input, long start, long end, CancellationToken token)
    {
        AudioSource source = input.Source;
        AudioAnalysisScope scope = new(
            AudioAnalysisMode.Segment,
            (double)start / source.Track.SampleRate,
            (double)end / source.Track.SampleRate);
        // Short AC-3 segments at the preview rate are captured while playing
        // so that a later preview of the same interval can reuse them.
        bool capture = source.Track.SampleRate == PreviewRate && source.Track.Codec == "ac3" &&
            Path.GetExtension(source.Path).Equals(".ac3", StringComparison.OrdinalIgnoreCase) &&
            end - start <= PreviewRate * 20L;
        // The key is taken before decoding and checked again afterwards, so a source that changed
        // meanwhile is not cached.
        string key = capture ? await PreviewKeyAsync(input, scope, token).ConfigureAwait(false) : null;
        byte[] samples = key is null ? null : new byte[checked((int)(end - start) * _buffer.WaveFormat.BlockAlign)];
        List<string> args = InspectorMedia.Input(source);
        args.AddRange(
        [
            "-filter_complex", InspectorMedia.PreviewGraph(source, (start, end), input.Channel) + "[preview]",
            "-map", "[preview]",
            "-t", InspectorMedia.Number((double)(end - start) / source.Track.SampleRate),
            "-ar", _buffer.WaveFormat.SampleRate.ToString(CultureInfo.InvariantCulture),
            "-c:a", "pcm_s16le", "-f", "s16le", "pipe:1"
        ]);
        using Process process = ProcessRunner.NewProcess(input.Ffmpeg, args);
        token.ThrowIfCancellationRequested();
        if (!process.Start()) throw new IOException("FFmpeg se ni zagnal.");
        using CancellationTokenRegistration stopProcess = token.Register(() => AudioAnalysisService.Stop(process));
        // Standard error is drained at the same time as the samples are read, so ffmpeg cannot
        // stall on a full error pipe.
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        try
        {
            long written = await BufferAsync(process.StandardOutput.BaseStream, samples, token).ConfigureAwait(false);
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                string message = await stderr.ConfigureAwait(false);
                throw new InvalidDataException("Predvajanje izbrane sledi ni uspelo. " + message.Trim());
            }
            // The clip is kept only when every expected byte arrived, so a shortened decode is
            // never offered for reuse.
            if (samples is not null && written == samples.Length &&
                key == await PreviewKeyAsync(input, scope, token).ConfigureAwait(false))
                Volatile.Write(ref _completedClip, new PcmClip(input, start, end, scope, key, samples));
        }
        finally
        {
            // Stopping again in finally also ends ffmpeg when reading fails or is cancelled, and
            // the waits keep the process and the error reader from outliving this method.
            AudioAnalysisService.Stop(process);
            await process.WaitForExitAsync().ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
        }
    }

    private async Task<long> BufferAsync(Stream pcm, byte[] capture, CancellationToken token)
    {
        int align = _buffer.WaveFormat.BlockAlign;
        // Each block is one twentieth of a second, for example 2400 frames times 4 bytes, which is
        // 9600 bytes, for 48 kHz stereo.
        byte[] block = new byte[Math.Max(1, _buffer.WaveFormat.SampleRate / CacheSeconds) * align];
        long written = 0;
        while (true)
        {
            while (_buffer.Available < block.Length) await Task.Delay(10, token).ConfigureAwait(false);
            // With throwOnEndOfStream false, a read shorter than the block only happens at the end
            // of the stream, and zero marks the end.
            int count = await pcm.ReadAtLeastAsync(block, block.Length, false, token).ConfigureAwait(false);
            if (count == 0) break;
            if (count % align != 0) throw new InvalidDataException("Nepopolni vzorci PCM.");
            // Capture copies stop once the array is full, but the count of written bytes still
            // grows, and the caller uses that count to reject a decode that ran long.
            if (capture is not null && written + count <= capture.Length)
                block.AsSpan(0, count).CopyTo(capture.AsSpan((int)written));
            written += count;
            _buffer.Write(block, count);
        }
        return written;
    }

    private static async Task<string> PreviewKeyAsync(
        PreviewPcm input, AudioAnalysisScope scope, CancellationToken token)
    {
        // Streams that can no longer be read yield no key, so no cached
        // samples are trusted in that case.
        try
        {
            return await AudioAnalysisCache.KeyAsync(
                input.Source.Path, input.Ffmpeg, input.Source.Track, scope, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    internal sealed record PcmClip(
        PreviewPcm Input, long Start, long End, AudioAnalysisScope Scope, string Key, byte[] Samples);

    // Buffer only actual PCM. Missing samples while decoding lags are filled
    // with silence and counted, so the reported position can subtract them.
    private sealed class PcmBuffer(WaveFormat format) : IWaveProvider
    {
        /// <summary>
        /// A two-second buffer with ReadFully off, so the inner provider returns only the samples
        /// it really holds.
        /// </summary>
        private readonly BufferedWaveProvider _samples = new(format)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            ReadFully = false
        };
        private int _complete;
        private long _silenceBytes;

        public WaveFormat WaveFormat => format;
        internal int Bytes => _samples.BufferedBytes;
        internal int Available => _samples.BufferLength - Bytes;
        internal double UnderrunSeconds => (double)Interlocked.Read(ref _silenceBytes) / format.AverageBytesPerSecond;

        internal void Write(byte[] data, int count) => _samples.AddSamples(data, 0, count);
        internal void Complete() => Volatile.Write(ref _complete, 1);

        public int Read(byte[] buffer, int offset, int count)
        {
            int read = _samples.Read(buffer, offset, count);
            // Once the producer is finished, a short read is passed on, so playback can run out
            // instead of padding forever.
            if (read == count || Volatile.Read(ref _complete) != 0) return read;
            Array.Clear(buffer, offset + read, count - read);
            Interlocked.Add(ref _silenceBytes, count - read);
            return count;
        }
    }
}
