namespace FpsAudioDemux.Services;

/// <summary>
/// Zaključek pregleda surovega TrueHD/MLP bitstreama.
/// </summary>
internal sealed record TrueHdAnalysisResult(
    string Summary,
    bool Conformant,
    bool HasWarnings,
    string Verdict = "NI MOGOČE POTRDITI",
    string Technical = "",
    bool Detailed = true,
    bool? MetadataConfirmed = null,
    long? Units = null,
    long? Errors = null,
    long? Warnings = null,
    double? DurationSeconds = null,
    string? StreamVerdict = null);
