/*
 * Describes probed media and the output choices: AudioTrack carries one audio stream's properties
 * and turns them into display text, ProbeResult groups the tracks with container and video data,
 * and each choice record returns its Label from ToString.
 */
using System.Globalization;

namespace FpsAudioDemux.Models;

public sealed record AudioTrack
{
    public int Index { get; init; }
    public int Order { get; init; }
    public string Language { get; init; } = "nedoločen";
    public string Title { get; init; } = "—";
    public string Codec { get; init; } = "";
    public string Profile { get; init; } = "";
    public string Layout { get; init; } = "";
    public int Channels { get; init; }
    public int SampleRate { get; init; } = 48000;
    public long? Bitrate { get; init; }
    public double? DurationSeconds { get; init; }
    /// <summary>
    /// Frame (packet) count of the stream when the container states it.
    /// </summary>
    public long? Length { get; init; }
    /// <summary>
    /// The comparison ignores case, so DTS or Dts also count; CodecDisplay depends on this.
    /// </summary>
    public bool IsDts => Codec.Equals("dts", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Non-DTS codecs print upper-cased. A DTS profile is compared trimmed and upper-cased, so
    /// dts-hd ma shows as DTS-HD MA, while an unknown profile is shown as stored.
    /// </summary>
    public string CodecDisplay => !IsDts ? Codec.ToUpperInvariant() :
        Profile.Trim().ToUpperInvariant() switch
        {
            "DTS" => "DTS",
            "DTS-HD HRA" => "DTS-HD HRA",
            "DTS-HD MA" => "DTS-HD MA",
            "" => "DTS (profil neznan)",
            _ => Profile
        };

    /// <summary>
    /// Three channels read as 2.1 only when Layout contains it; otherwise, as for other unnamed
    /// counts, the bare number is shown.
    /// </summary>
    public string ChannelsDisplay => Channels switch
    {
        8 => "7.1",
        6 => "5.1",
        3 when Layout.Contains("2.1") => "2.1",
        2 => "2.0",
        1 => "1.0",
        _ => Channels.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Bitrate is divided by 1000 and rounded, so 640000 gives 640 kb/s; a null or non-positive
    /// value shows as unknown.
    /// </summary>
    public string BitrateDisplay => Bitrate is > 0 ? $"{Bitrate / 1000.0:0} kb/s" : "neznano";
    public string DurationDisplay => DurationSeconds is > 0
        ? TimeSpan.FromSeconds(DurationSeconds.Value).ToString(@"hh\:mm\:ss")
        : "neznano";
}

public sealed class ProbeResult
{
    public string ContainerFormat { get; init; } = "";
    public double? ContainerDuration { get; init; }
    public double? VideoFps { get; init; }
    public List<AudioTrack> Tracks { get; init; } = [];
}

/// <summary>Izbira pretvorbe hitrosti sličic iz From v To.</summary>
public sealed record FpsChoice(string Label, double From = 0.0, double To = 0.0)
{
    public bool ChangesFps => From > 0 && To > 0;
    /// <summary>
    /// Speed factor To/From, for example 25 / 23.976 ≈ 1.0427; unless both rates are positive it
    /// stays 1.
    /// </summary>
    public double Tempo => ChangesFps ? To / From : 1.0;
    public override string ToString() => Label;
}

/// <summary>Izhodna postavitev kanalov izvleka ali pretvorbe.</summary>
public sealed record ChannelChoice(string Label, int Count, string Layout)
{
    public override string ToString() => Label;
}

/// <summary>Izbira ciljne bitne hitrosti v kb/s.</summary>
public sealed record BitrateChoice(string Label, int Kbps = 0)
{
    public override string ToString() => Label;
}
