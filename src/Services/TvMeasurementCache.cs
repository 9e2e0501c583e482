/*
 * Caches full-track loudness measurements so the same input is not measured twice. GetAsync hashes
 * the source file with SHA-256 and builds a key from that hash, the ffmpeg file's path, size and
 * write time, the audio track's properties, the target loudness and the compression flag. When the
 * key matches a stored analysis, that analysis is returned; otherwise the caller's measure
 * delegate runs and its result is stored. All dictionary access is locked.
 */
using FpsAudioDemux.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FpsAudioDemux.Services;

// Cache s hash-ključem izvorne datoteke. Ista vsebina se ne meri dvakrat.
internal sealed class TvMeasurementCache
{
    /// <summary>
    /// Part of every key, so changing this value stops earlier measurements from matching.
    /// </summary>
    private const int MeasurementRevision = 1;
    private readonly Dictionary<Key, TvAnalysis> _entries = [];

    internal async Task<TvAnalysis> GetAsync(string ffmpeg,AudioSource source,TvOptions options,IProgress<TvProgress> progress,Func<Task<TvAnalysis>> measure,CancellationToken token)
    {
        progress?.Report(new TvProgress("Preverjam izvorno zvočno sled in veljavnost meritev",0,null,false,true));
        await using FileStream file=File.OpenRead(source.Path);
        // The whole file is read on every call, cache hit or not, before any lookup.
        string hash=Convert.ToHexString(await SHA256.HashDataAsync(file,token).ConfigureAwait(false));token.ThrowIfCancellationRequested();
        FileInfo tool=new(ffmpeg);AudioTrack track=source.Track;
        // Bitrate and Normalize are not in the key, so changing only those reuses a stored
        // analysis.
        Key key=new(MeasurementRevision,hash,tool.FullName,tool.Length,tool.LastWriteTimeUtc,track.Index,track.Codec,track.Channels,track.Layout,track.SampleRate,options.TargetLufs,options.Compression);
        TvAnalysis? previous;
        lock(_entries)_entries.TryGetValue(key,out previous);
        if(previous is not null){token.ThrowIfCancellationRequested();progress?.Report(new TvProgress("Uporabljam že opravljene meritve celotne sledi",0,null,true,true));return previous;}
        // Runs outside the lock, so concurrent calls with the same key may both measure; the later
        // store overwrites the earlier one.
        TvAnalysis value=await measure().ConfigureAwait(false);
        // Checking cancellation under the lock means a cancelled call stores nothing. With eight
        // entries, one is removed before adding, so the count never exceeds eight.
        lock(_entries){token.ThrowIfCancellationRequested();if(_entries.Count>=8)_entries.Remove(_entries.Keys.First());_entries[key]=value;}
        return value;
    }
    private sealed record Key(
        int Revision,
        string ContentHash,
        string Tool,
        long ToolLength,
        DateTime ToolWriteTime,
        int Index,
        string Codec,
        int Channels,
        string Layout,
        int Rate,
        double Target,
        bool Compression);
}

internal sealed record TvOptions(int Bitrate=320,double TargetLufs=-20,bool Normalize=true,bool Compression=false);
internal sealed record TvLoudness(double? Integrated,double? Peak,double? Range,double? Threshold,double Seconds);
internal sealed record TvAnalysis(TvLoudness Source,TvLoudness Mix,TvLoudness InputToNormalization,string Mapping);
internal sealed record TvTargetAssessment(TvTargetOutcome Outcome,string Explanation);
