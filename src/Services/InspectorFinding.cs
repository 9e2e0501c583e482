namespace FpsAudioDemux.Services;

/// <summary>
/// One suspicious passage of a channel; Related lists every channel it was merged from.
/// </summary>
internal sealed record InspectorFinding(
    int Channel,
    double Start,
    double End,
    string Kind,
    string Evidence,
    string Confidence,
    FindingSeverity Severity,
    int[]? Related = null,
    string? Measurement = null)
{
    internal string ChannelLabel(string[] labels) => Related is { Length: > 1 } related
        ? string.Join(", ", related.Select(channel => labels[channel]))
        : labels[Channel];

    internal string SeverityLabel => Severity switch { FindingSeverity.High => "Visoka", FindingSeverity.Low => "Nizka", _ => "Za pregled" };
}

/// <summary>
/// Findings of one diagnosis; Limited flags that the per-kind cap dropped some.
/// </summary>
internal sealed record InspectorScan(string[] Channels, double Seconds, InspectorFinding[] Findings, bool Limited);
