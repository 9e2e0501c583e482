/*
 * Decodes one time segment of an audio track with an ffmpeg process into 32-bit float PCM on
 * standard output and folds the frames into a fixed-size envelope for a detailed waveform preview.
 * Cancellation kills the process through a registered callback, and stderr text is surfaced only
 * when decoding fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal static class WaveDetail
{
    internal static async Task<WavePreview> ReadAsync(string ffmpeg, AudioSource source, string[] labels, double start, double end, double amplitude, CancellationToken token)
    {
        var channels = source.Track.Channels;
        var rate = source.Track.SampleRate;
        var range = new AudioAnalysisScope(AudioAnalysisMode.Segment, start, end).Bounds(rate);
        // The envelope holds 16,384 buckets; a 40,000-frame range needs three frames per bucket,
        // and an empty range still gets one.
        var framesPerBucket = Math.Max(1, (int)Math.Ceiling((range.End!.Value - range.Start) / (double)WaveEnvelope.Capacity));
        var envelope = new WaveEnvelope(channels, WaveEnvelope.Capacity, framesPerBucket);
        var arguments = InspectorMedia.Input(source);
        // The duration limit is the frame count over the rate, so 40,000 frames at 48,000 Hz gives
        // about 0.833 seconds.
        arguments.AddRange(new[] { "-filter_complex", AudioAnalysisService.SampleGraph(source.Track.Index, range) + "[out]", "-map", "[out]", "-t", InspectorMedia.Number((range.End.Value - range.Start) / (double)rate), "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1" });

        using var process = ProcessRunner.NewProcess(ffmpeg, arguments);
        // Checking before Start means an already cancelled request never launches ffmpeg.
        token.ThrowIfCancellationRequested();
        if (!process.Start()) throw new IOException("Dekodiranje valovne oblike se ni zagnalo.");
        using var stop = token.Register(() => AudioAnalysisService.Stop(process));
        // Standard error is drained concurrently so a full error pipe cannot stall the decoder
        // while stdout is read.
        var errors = process.StandardError.ReadToEndAsync();
        try
        {
            await AudioAnalysisService.ReadPcmAsync(
                process.StandardOutput.BaseStream,
                channels,
                samples =>
                {
                    // Each decoded block is split into frames of one sample per channel, so blocks
                    // must hold whole frames.
                    for (var offset = 0; offset < samples.Length; offset += channels) envelope.AddFrame(samples.Slice(offset, channels));
                },
                () => { },
                token).ConfigureAwait(false);
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            if (process.ExitCode != 0 || envelope.Count == 0)
            {
                var message = await errors.ConfigureAwait(false);
                throw new InvalidDataException("Podrobne valovne oblike ni bilo mogoče prebrati. " + message);
            }
            return new WavePreview(envelope, labels, rate, range.Start / (double)rate, amplitude);
        }
        finally
        {
            // This runs on success and failure alike; the waits that follow make sure the process
            // has exited and its stderr read has completed before returning.
            AudioAnalysisService.Stop(process);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            await errors.ConfigureAwait(false);
        }
    }
}
