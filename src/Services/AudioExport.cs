using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

/// <summary>
/// Container of a copied track: file extension, FFmpeg muxer and a note shown when the stream is
/// not written raw.
/// </summary>
public sealed record AudioExportFormat(string Extension, string Muxer, string Notice);

/// <summary>
/// Picks the file format for exporting a track without re-encoding: the codec's raw stream where
/// FFmpeg has a muxer for it, otherwise a container; MKA is always offered as the fallback.
/// </summary>
public static class AudioExport
{
    private static readonly AudioExportFormat Matroska = new(".mka", "matroska", "Izvirni zvok se izvozi v vsebnik MKA brez ponovnega kodiranja.");

    public static AudioExportFormat Default(AudioTrack track) => track.Codec.ToLowerInvariant() switch
    {
        "ac3" => new(".ac3", "ac3", ""),
        "eac3" => new(".eac3", "eac3", ""),
        "truehd" => new(".thd", "truehd", ""),
        "dts" => new(".dts", "dts", ""),
        "flac" => new(".flac", "flac", ""),
        "mp3" => new(".mp3", "mp3", ""),
        "mp2" => new(".mp2", "mp2", ""),
        "opus" => new(".opus", "opus", ""),
        "vorbis" => new(".ogg", "ogg", ""),
        "wavpack" => new(".wv", "wv", ""),
        // Only the sample formats the WAV muxer stores; big-endian and disc PCM go to MKA.
        "pcm_u8" or "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le" or "pcm_f64le" or "pcm_alaw" or "pcm_mulaw" => new(".wav", "wav", ""),
        "aac" or "alac" => new(".m4a", "ipod", $"{track.CodecDisplay} se izvozi v vsebnik M4A brez ponovnega kodiranja."),
        _ => Matroska
    };

    /// <summary>
    /// The format for the extension chosen in the save dialog: the default one or MKA; anything
    /// else is refused.
    /// </summary>
    public static AudioExportFormat ForOutput(AudioTrack track, string extension)
    {
        var format = Default(track);
        if (extension.Equals(format.Extension, StringComparison.OrdinalIgnoreCase)) return format;
        if (extension.Equals(Matroska.Extension, StringComparison.OrdinalIgnoreCase)) return Matroska;
        throw new InvalidOperationException($"Izvirni zvok se lahko izvozi kot {format.Extension.ToUpperInvariant().TrimStart('.')} ali MKA.");
    }

    public static string SaveFilter(AudioTrack track)
    {
        var format = Default(track);
        var filter = $"Izvirni zvok {track.CodecDisplay} (*{format.Extension})|*{format.Extension}";
        return format == Matroska ? filter : filter + $"|Vsebnik MKA (*{Matroska.Extension})|*{Matroska.Extension}";
    }
}
