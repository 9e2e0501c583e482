/*
 * Reads FFmpeg's stderr line by line and collects the results of an analysis run. It gathers the
 * output sample rate and layout, true peak per channel from astats, and loudness from ebur128: the
 * maximum momentary and short-term values, plus integrated loudness and loudness range from the
 * summary. It also keeps warnings and errors, with repeats counted and turned into user-facing
 * notices. ReadAsync must finish before Notices, TruePeaks, OutputRate or Loudness are read.
 */
using System.Text.RegularExpressions;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal sealed class FfmpegAnalysisLog
{
    /// <summary>
    /// Captures the sample rate and the channel layout text of the pcm_f32le stream line.
    /// </summary>
    private static readonly Regex PcmLine = new(@"Audio: pcm_f32le,\s*(\d+) Hz,\s*([^,]+),", RegexOptions.Compiled);
    private static readonly Regex LoudnessLine = new(@"\bt:\s*(\S+).*?\bM:\s*(\S+)\s+S:\s*(\S+)", RegexOptions.Compiled);
    /// <summary>
    /// Removes " @ 0x…" context addresses, so repeated messages that differ only in that address
    /// share one notice key.
    /// </summary>
    private static readonly Regex Address = new(@" @ (?:0x)?[0-9a-fA-F]+", RegexOptions.Compiled);
    private int channels;
    private int sampleRate;
    private readonly Dictionary<string, AudioNotice> _notices = new(StringComparer.Ordinal);
    /// <summary>
    /// Indexed by AudioNoticeLevel as int. It counts distinct notices that no longer fit in the
    /// dictionary.
    /// </summary>
    private readonly int[] _otherCounts = new int[3];
    private bool _output;
    private bool _summary;
    private int _peakChannel = -1;
    private double? _momentary, _shortTerm, _integrated, _range;

    public FfmpegAnalysisLog(int channels, int sampleRate)
    {
        this.channels = channels;
        this.sampleRate = sampleRate;
        TruePeaks = new double?[channels];
    }

    internal int? OutputRate { get; private set; }
    internal string? OutputLayout { get; private set; }
    internal double?[] TruePeaks { get; }

    internal AudioNotice[] Notices
    {
        get
        {
            List<AudioNotice> notices = [.. _notices.Values];
            notices.AddRange(_otherCounts
                .Select((count, level) => new AudioNotice(
                    (AudioNoticeLevel)level,
                    "Orodje je izpisalo dodatna različna tehnična obvestila.",
                    Count: count))
                .Where(notice => notice.Count > 0));
            return notices.ToArray();
        }
    }

    internal async Task ReadAsync(StreamReader reader)
    {
        for (string? line; (line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null;)
        {
            if (line.Contains("[warning]", StringComparison.Ordinal)
                || line.Contains("[error]", StringComparison.Ordinal)
                || line.Contains("[fatal]", StringComparison.Ordinal))
                AddNotice(line);
            // The output stream description comes after the input description, so rate and layout
            // are taken only from the first pcm_f32le line after the output header.
            if (line.Contains("Output #0, f32le", StringComparison.Ordinal)) _output = true;
            if (_output && OutputRate is null && line.Contains("Audio: pcm_f32le", StringComparison.Ordinal)
                && PcmLine.Match(line) is { Success: true } match)
            {
                OutputRate = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                OutputLayout = match.Groups[2].Value.Trim();
            }

            // astats prints a "Channel:" line before that channel's values. The 1-based channel
            // number is converted to 0-based and kept across lines, so later "Peak level dB:"
            // lines are stored for that channel.
            if (line.Contains("Parsed_astats_", StringComparison.Ordinal))
            {
                var text = After(line, "Channel:");
                if (int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int channel))
                    _peakChannel = channel - 1;
                text = After(line, "Peak level dB:");
                if (_peakChannel is >= 0 && _peakChannel < channels && Parse(text) is { } peak)
                    TruePeaks[_peakChannel] = peak;
            }

            if (line.Contains("Parsed_ebur128_", StringComparison.Ordinal))
            {
                if (line.Contains("Summary:", StringComparison.Ordinal)) { _summary = true; continue; }
                if (LoudnessLine.Match(line) is not { Success: true } loudness) continue;
                if (Parse(loudness.Groups[1].Value) is not { } time) continue;
                // Momentary values count only after the 0.4 s window is full, and short-term
                // values only after 3 s. Half of 1.5 sample periods is taken off as tolerance for
                // rounding in the printed time. At 48 kHz the limit is 0.39996875 s.
                if (time >= 0.4 - 1.5 / sampleRate) _momentary = Maximum(_momentary, Parse(loudness.Groups[2].Value));
                if (time >= 3.0 - 1.5 / sampleRate) _shortTerm = Maximum(_shortTerm, Parse(loudness.Groups[3].Value));
            }

            // Once the summary has started, _summary stays set. Every later line that starts with
            // I: or LRA: is read as a summary value.
            if (_summary)
            {
                var stripped = line.TrimStart();
                if (stripped.StartsWith("I:")) _integrated = Parse(After(stripped, "I:").Split(' ', 2)[0]);
                if (stripped.StartsWith("LRA:")) _range = Parse(After(stripped, "LRA:").Split(' ', 2)[0]);
            }
        }
    }

    private void AddNotice(string line)
    {
        // The key is capped at 1200 characters. Up to 64 distinct notices are kept; after that,
        // only one more per level is counted.
        var bounded = line.Length <= 1_200 ? line : line[..1_200];
        var key = Address.Replace(bounded, "");
        if (_notices.TryGetValue(key, out var existing))
        {
            _notices[key] = existing with { Count = existing.Count + 1 };
            return;
        }
        var notice = Classify(bounded);
        if (_notices.Count >= 64) _otherCounts[(int)notice.Level]++;
        else _notices.Add(key, notice);
    }

    internal static AudioNotice Classify(string line)
    {
        bool error = line.Contains("[error]") || line.Contains("[fatal]");
        // && binds tighter than ||, so this matches either any hdmv_pgs_subtitle line, or a
        // subtitle line that also says codec parameters were missing. This check comes before the
        // error check, so such lines are Information even when tagged [error].
        if (line.Contains("hdmv_pgs_subtitle", StringComparison.OrdinalIgnoreCase)
            || line.Contains("subtitle", StringComparison.OrdinalIgnoreCase)
            && line.Contains("Could not find codec parameters", StringComparison.OrdinalIgnoreCase))
            return new(AudioNoticeLevel.Information,
                "Pri branju datoteke so bila zaznana tehnična obvestila o podnapisih. Nanašajo se na drugo sled.", line);
        if (!error && line.Contains("Estimating duration from bitrate", StringComparison.OrdinalIgnoreCase))
            return new(AudioNoticeLevel.Information,
                "Trajanje zvočnega posnetka je ocenjeno, zato lahko nekoliko odstopa od dejanskega trajanja. To samo po sebi ne pomeni napake v zvoku.", line);
        if (error)
            return new(AudioNoticeLevel.Error,
                "FFmpeg je med branjem ali dekodiranjem zaznal napako. Podrobnosti so v tehničnem izpisu.", line);
        if (line.Contains("Lossless check failed", StringComparison.OrdinalIgnoreCase))
            return new(AudioNoticeLevel.Warning,
                "Dekodirnik TrueHD je zaznal neujemanje pri kontroli brezizgubnih podatkov.", line);
        return new(AudioNoticeLevel.Warning,
            "FFmpeg je izpisal tehnično opozorilo. Izvirno besedilo je v tehničnih podrobnostih.", line);
    }

    /// <summary>
    /// Integrated loudness is returned only for at least 0.4 s of audio, and loudness range only
    /// for at least 3 s. Otherwise they are null, as the measurement windows were never filled.
    /// </summary>
    internal LoudnessMeasurements Loudness(double duration) =>
        new(_momentary, _shortTerm,
            duration >= 0.4 ? _integrated : null,
            duration >= 3 ? _range : null);

    private static string After(string line, string token)
    {
        var index = line.IndexOf(token, StringComparison.Ordinal);
        return index < 0 ? "" : line[(index + token.Length)..].Trim();
    }

    private static double? Maximum(double? current, double? value) =>
        value is not { } latest ? current : Math.Max(current ?? double.NegativeInfinity, latest);

    /// <summary>
    /// "-inf" becomes negative infinity. Any other text gives a value only if it parses as a finite
    /// number, so "inf", "nan" and empty text give null.
    /// </summary>
    private static double? Parse(string text) =>
        text == "-inf" ? double.NegativeInfinity
        : double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : null;
}
