/*
 * Runs ffprobe and ffmpeg through ProcessRunner and turns their output into audio track
 * descriptions and output checks. ReadAsync captures ffprobe's JSON for all streams and the
 * format, and Parse builds one AudioTrack per audio stream together with the container format, the
 * container duration and a video frame rate. VerifyAsync probes a written output file again and
 * compares it either with the source track (stream copy) or with the requested AC-3 settings,
 * throwing InvalidOperationException on a mismatch. CopiedPayloadHashAsync and ParsePayloadHash
 * produce a SHA-256 of one stream-copied audio payload, and VideoInfoAsync reads only the first
 * video stream's rate and the container duration.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

public static class MediaProbe
{
    /// <summary>
    /// Per-user working folder under the user's Music folder.
    /// </summary>
    public static string DemuxifyMusicDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Demuxify");
    /// <summary>
    /// Returns an empty string when obj is not an object, the key is absent, or the value is JSON
    /// null; the parsers below all treat an empty string as missing.
    /// </summary>
    static string Text(JsonElement obj, string key) => obj.ValueKind==JsonValueKind.Object && obj.TryGetProperty(key,out var e) && e.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null ? e.ToString() : "";
    /// <summary>
    /// Yields a default JsonElement (ValueKind Undefined) when absent, so nested lookups such as
    /// Text(PropertyOrEmpty(...)) end in an empty string instead of throwing.
    /// </summary>
    static JsonElement PropertyOrEmpty(JsonElement obj, string key) => obj.ValueKind==JsonValueKind.Object && obj.TryGetProperty(key,out var value) ? value : default;
    /// <summary>
    /// Only finite positive values pass: "0", "-1" and "N/A" all become null.
    /// </summary>
    static double? Number(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) && n>0 ? n : null;
    /// <summary>
    /// Zero and negatives also become null here, so a zero bit rate or frame count falls through to
    /// the next fallback.
    /// </summary>
    static long? Long(string value) => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n>0 ? n : null;
    /// <summary>
    /// Unlike Long, zero and negatives are kept; the fallback is used only when parsing fails.
    /// </summary>
    static int Int(string value, int fallback=0) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    static double? DurationFromTags(JsonElement tags)
    {
        // The plain DURATION tag is tried first, then DURATION-eng.
        var raw = Text(tags,"DURATION"); if(string.IsNullOrEmpty(raw)) raw=Text(tags,"DURATION-eng"); if(string.IsNullOrEmpty(raw)) return null;
        // The fraction is cut to seven digits, the most TimeSpan parsing accepts;
        // "00:01:02.123456789" becomes "00:01:02.1234567", which is 62.1234567 s.
        if(raw.Contains('.')) { var p=raw.Split('.',2); raw=p[0]+"."+(p[1].Length>7?p[1][..7]:p[1]); }
        return TimeSpan.TryParse(raw,CultureInfo.InvariantCulture,out var t) && t.TotalSeconds>0 ? t.TotalSeconds : null;
    }
    static double? ParseFrameRate(string raw)
    {
        // A rational such as "24000/1001" gives about 23.976; a zero denominator, as in "0/0",
        // gives null.
        if(raw.Contains('/')) { var p=raw.Split('/'); return p.Length==2 && double.TryParse(p[0],NumberStyles.Float,CultureInfo.InvariantCulture,out var a) && double.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var b) && b!=0 ? a/b : null; }
        return Number(raw);
    }

    public static async Task<ProbeResult> ReadAsync(string ffprobe,string file,CancellationToken token=default)
    {
        var (code,outp,err)=await ProcessRunner.CaptureAsync(ffprobe,["-v","error","-show_streams","-show_format","-of","json","-i",file],token);
        if(code!=0) throw new InvalidOperationException("FFprobe ni mogel prebrati datoteke: "+err.Trim());
        // The file path is passed on so a standalone audio file can fall back to its file name as
        // the track title.
        return Parse(outp,file);
    }

    internal static ProbeResult Parse(string json,string? file=null)
    {
        // The JsonElements are valid only while doc is alive, so every value is read into a string
        // or number before returning.
        using var doc=JsonDocument.Parse(json);
        var root=doc.RootElement; var format=PropertyOrEmpty(root,"format"); var duration=Number(Text(format,"duration"));
        var tracks=new List<AudioTrack>(); double? fps=null;
        // A missing or non-array "streams" is rejected before any track is built.
        if(!PropertyOrEmpty(root,"streams").ValueKind.Equals(JsonValueKind.Array)) throw new InvalidOperationException("Datoteka ne vsebuje prepoznavnih sledi.");
        var streamsElement=PropertyOrEmpty(root,"streams");
        var formatName=Text(format,"format_name");
        // A default title applies only when a file is given, its format and extension mark it as
        // audio-only, it has exactly one audio stream, and every other stream is a video flagged
        // as an attached picture. The title is the container's title tag, or otherwise the file
        // name without its extension.
        var standaloneTitle=file!=null&&IsStandaloneAudio(formatName,Path.GetExtension(file))
            && streamsElement.EnumerateArray().Count(stream=>Text(stream,"codec_type")=="audio")==1
            && streamsElement.EnumerateArray().All(stream=>Text(stream,"codec_type")=="audio"||Text(stream,"codec_type")=="video"&&Text(PropertyOrEmpty(stream,"disposition"),"attached_pic")=="1")
            ? Title(PropertyOrEmpty(format,"tags"))??Path.GetFileNameWithoutExtension(file) : null;
        var streams=streamsElement.EnumerateArray();
        foreach(var stream in streams)
        {
            var type=Text(stream,"codec_type");
            // The rate comes from the first video stream (attached pictures included) that yields
            // a parsable rate, trying avg_frame_rate before r_frame_rate.
            if(type=="video" && fps==null) fps=ParseFrameRate(Text(stream,"avg_frame_rate")) ?? ParseFrameRate(Text(stream,"r_frame_rate"));
            if(type!="audio") continue;
            // The bit rate is taken from the stream's bit_rate, then the BPS tag, then BPS-eng.
            var tags=PropertyOrEmpty(stream,"tags"); var bitrate=Long(Text(stream,"bit_rate"))??Long(Text(tags,"BPS"))??Long(Text(tags,"BPS-eng"));
            // Index is ffprobe's stream index, and Order is the 1-based position among audio
            // streams only. The title comes from the stream tag, then the standalone title, then a
            // dash. SampleRate falls back to 48000 only when it can't be parsed.
            tracks.Add(new(){ Index=Int(Text(stream,"index")), Order=tracks.Count+1, Language=string.IsNullOrWhiteSpace(Text(tags,"language"))?"nedoločen":Text(tags,"language"), Title=Title(tags)??standaloneTitle??"—", Codec=Text(stream,"codec_name"), Profile=Text(stream,"profile"), Channels=Int(Text(stream,"channels")), Layout=Text(stream,"channel_layout"), Bitrate=bitrate, SampleRate=Int(Text(stream,"sample_rate"),48000), DurationSeconds=Number(Text(stream,"duration"))??DurationFromTags(tags), Length=Long(Text(stream,"nb_frames"))??Long(Text(tags,"NUMBER_OF_FRAMES"))??Long(Text(tags,"NUMBER_OF_FRAMES-eng")) });
        }
        if(tracks.Count==0) throw new InvalidOperationException("V datoteki ni prepoznane zvočne sledi.");
        // The container duration is copied in only when there is exactly one track and that track
        // has no duration of its own.
        if(tracks.Count==1 && tracks[0].DurationSeconds==null && duration is >0)
            tracks[0] = tracks[0] with { DurationSeconds = duration };
        return new(){ Tracks=tracks, ContainerFormat=formatName, ContainerDuration=duration, VideoFps=fps };
    }
    /// <summary>
    /// The "title" key is matched in any letter case. A missing key gives a default property whose
    /// value kind is Undefined, so both that and a non-string value return null.
    /// </summary>
    static string? Title(JsonElement tags)=>tags.ValueKind==JsonValueKind.Object?tags.EnumerateObject().FirstOrDefault(p=>p.Name.Equals("title",StringComparison.OrdinalIgnoreCase)).Value.ValueKind==JsonValueKind.String?tags.EnumerateObject().FirstOrDefault(p=>p.Name.Equals("title",StringComparison.OrdinalIgnoreCase)).Value.GetString():null:null;
    /// <summary>
    /// The MP4-family, Matroska and ASF containers count as audio-only only with audio extensions;
    /// the listed audio formats always count; any other format_name string gives false.
    /// </summary>
    static bool IsStandaloneAudio(string format,string extension)=>format switch
    {
        "mov,mp4,m4a,3gp,3g2,mj2"=>extension.ToLowerInvariant() is ".m4a" or ".m4b" or ".m4r",
        "matroska,webm"=>extension.Equals(".mka",StringComparison.OrdinalIgnoreCase),
        "asf"=>extension.Equals(".wma",StringComparison.OrdinalIgnoreCase),
        "caf" or "ac3" or "mp3" or "aac" or "dts" or "mlp" or "wav" or "w64" or "ogg" or "ape" or "tta" or "tak" or "amr" or "eac3" or "loas" or "flac" or "alac" or "aiff" or "opus" or "adts" or "dtshd" or "truehd" or "au" or "wv"=>true,
        _=>false
    };

    public static async Task VerifyAsync(string ffprobe,string file,AudioTrack source,bool copy,int targetChannels,int targetRateKbps,double? targetDuration,CancellationToken token,string? targetLayout=null)
    {
        // Files under 100 bytes are rejected without running ffprobe.
        if(!File.Exists(file) || new FileInfo(file).Length<100) throw new InvalidOperationException("Izhodna datoteka manjka ali je prazna.");
        // Parse already throws on zero audio tracks, so this check catches outputs with more than
        // one.
        var probe=await ReadAsync(ffprobe,file,token); if(probe.Tracks.Count!=1) throw new InvalidOperationException("Izhod mora vsebovati natanko eno zvočno sled.");
        var o=probe.Tracks[0];
        if(copy)
            VerifyCopiedTrack(source,o);
        else
        {
            if(o.Codec!="ac3" || o.Channels!=targetChannels) throw new InvalidOperationException("Izhod ni pričakovani AC-3 s pravilnim številom kanalov.");
            if(targetLayout!=null && !string.Equals(o.Layout,targetLayout,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Razporeditve kanalov v izhodu AC-3 ni bilo mogoče potrditi.");
            // The tolerance is max(8000, 3% of target) bps. For 640 kbps, the target is 640000 and
            // the tolerance is max(8000, 19200) = 19200. The check is skipped when the output bit
            // rate is unknown.
            if(o.Bitrate is >0 && Math.Abs(o.Bitrate.Value-targetRateKbps*1000)>Math.Max(8000,targetRateKbps*30)) throw new InvalidOperationException("Izhodna bitna hitrost ne ustreza izbrani.");
        }
        // Checked only for transcodes where both durations are known; the tolerance is max(2 s,
        // 0.2%), so a 3600 s target allows 7.2 s.
        if(!copy && targetDuration is >0 && o.DurationSeconds is >0 && Math.Abs(o.DurationSeconds.Value-targetDuration.Value)>Math.Max(2,targetDuration.Value*0.002)) throw new InvalidOperationException("Izhodna datoteka ima nepričakovano trajanje.");
    }

    internal static void VerifyCopiedTrack(AudioTrack source,AudioTrack output)
    {
        // Codec and channel count must match exactly; the sample rate is compared only when the
        // source's is positive.
        if(output.Codec!=source.Codec || output.Channels!=source.Channels) throw new InvalidOperationException("Izvoženi zvok ne ustreza izvirnemu kodeku in kanalom.");
        if(source.SampleRate>0 && output.SampleRate!=source.SampleRate) throw new InvalidOperationException("Vzorčna frekvenca izvožene sledi se je spremenila.");
        // Profiles are compared trimmed and case-insensitively, and only when the source has one.
        if(!string.IsNullOrWhiteSpace(source.Profile) && !source.Profile.Trim().Equals(output.Profile.Trim(),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Profil izvožene sledi se je spremenil: {source.Profile} → {output.Profile}. Izhod ni shranjen.");
    }

    public static async Task<string> CopiedPayloadHashAsync(string ffmpeg,string file,int streamIndex,CancellationToken token,string? codec=null)
    {
        // "0:N" selects the stream by its absolute index in the first input, as stored in
        // AudioTrack.Index; video, subtitles and data are dropped, and audio is copied without
        // re-encoding.
        var args=new List<string>{"-v","error","-i",file,"-map",$"0:{streamIndex}","-vn","-sn","-dn","-c:a","copy"};
        // The aac_adtstoasc filter is added only when codec is exactly "aac". The hash muxer
        // writes its digest to standard output ("-").
        if(codec=="aac") args.AddRange(["-bsf:a","aac_adtstoasc"]); args.AddRange(["-f","hash","-hash","sha256","-"]);
        var (code,outp,err)=await ProcessRunner.CaptureAsync(ffmpeg,args,token);
        if(code!=0) throw new InvalidOperationException("Preverjanje zvočnih paketov ni uspelo: "+err.Trim());
        return ParsePayloadHash(outp);
    }

    internal static string ParsePayloadHash(string text)
    {
        // The whole trimmed output must be one "SHA256=" line with 64 hex digits. The digest is
        // upper-cased so comparisons don't depend on ffmpeg's letter case.
        var match=System.Text.RegularExpressions.Regex.Match(text.Trim(),"^SHA256=([a-fA-F0-9]{64})$");
        if(!match.Success) throw new InvalidOperationException("Manjka veljavna kontrolna vsota zvočnih podatkov.");
        return match.Groups[1].Value.ToUpperInvariant();
    }

    public static async Task<(double? Fps,double? Duration)> VideoInfoAsync(string ffprobe,string file,CancellationToken token=default)
    {
        // Only the first video stream and the format duration are requested, so both results are
        // null for audio-only input or unreadable values.
        var (code,outp,err)=await ProcessRunner.CaptureAsync(ffprobe,["-v","error","-select_streams","v:0","-show_entries","stream=avg_frame_rate,r_frame_rate:format=duration","-of","json","-i",file],token);
        if(code!=0) throw new InvalidOperationException("FFprobe: "+err.Trim());
        using var doc=JsonDocument.Parse(outp); var root=doc.RootElement;
        double? fps=null,sec=Number(Text(PropertyOrEmpty(root,"format"),"duration"));
        if(PropertyOrEmpty(root,"streams").ValueKind==JsonValueKind.Array && PropertyOrEmpty(root,"streams").GetArrayLength()>0) {var s=PropertyOrEmpty(root,"streams")[0];fps=ParseFrameRate(Text(s,"avg_frame_rate"))??ParseFrameRate(Text(s,"r_frame_rate"));}
        return (fps,sec);
    }
}
