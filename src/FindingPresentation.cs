/*
 * Turns an InspectorFinding into Slovenian display text: a one-line caption, a fixed explanation
 * per finding kind, and measurement text with threshold wording rewritten. Details joins these on
 * separate lines.
 */
using FpsAudioDemux.Models;
using FpsAudioDemux.Services;

namespace FpsAudioDemux;

internal static class FindingPresentation
{
  /// <summary>
  /// Only this kind is renamed; any other kind is shown as it stands.
  /// </summary>
  internal static string Name(string kind) => kind == "Skok ravni" ? "Nenadna sprememba glasnosti" : kind;

  internal static string Caption(InspectorFinding finding, string[] labels) =>
    $"{Name(finding.Kind)} · {AudioAnalysisTime.Format(finding.Start)}–{AudioAnalysisTime.Format(finding.End)} · " +
    $"{finding.ChannelLabel(labels)} · {finding.SeverityLabel}";

  /// <summary>
  /// Known kinds get fixed advice, and any other kind falls back to the finding's own Evidence
  /// text.
  /// </summary>
  internal static string Explanation(InspectorFinding finding) => finding.Kind switch
  {
    "Skok ravni" => "Glasnost se je hitro spremenila in nekaj časa ostala na novi ravni. " +
      "To je lahko nameren filmski učinek ali rez. Poslušaj odsek in primerjaj zvok pred spremembo in po njej.",
    "Preseganje polne skale" => "Nekateri vzorci presegajo največjo običajno raven digitalnega zvoka. " +
      "Pri predvajanju ali izvozu se lahko slišijo popačeno. Poslušaj odsek in po potrebi znižaj vrhove.",
    "Možen clipping" => "Več vzorcev je tik ob najvišji digitalni ravni. To je lahko znak odrezanih vrhov. " +
      "Poslušaj, ali se sliši popačenje.",
    "Sum poka" => "Program je zaznal kratek močan sunek. Lahko je pok v zvoku ali nameren zvočni učinek. " +
      "Poslušaj označeni odsek.",
    "Nenadna tišina" => "Slišnemu zvoku je sledila tišina. Premor ali rez je lahko nameren. " +
      "Poslušaj prehod v tišino.",
    "Kratka prekinitev" => "Med slišnimi deli je zelo kratek tih odsek. Poslušaj, ali v zvoku kaj manjka.",
    "Sum šuma" => "Program je zaznal tih, enakomeren signal, podoben šumu. " +
      "Lahko je del ozadja. Poslušaj odsek, preden presodiš.",
    _ => finding.Evidence
  };

  /// <summary>
  /// The longer phrases are replaced first, so "začetni prag" is rewritten as a whole before the
  /// generic "prag" rule applies. A null Measurement yields an empty string.
  /// </summary>
  internal static string Measurement(InspectorFinding finding) =>
    finding.Measurement?.Replace("začetni prag", "začetna meja")
      .Replace("vztrajni prag", "meja za trajnejšo spremembo")
      .Replace("Prag", "Meja")
      .Replace("prag", "meja") ?? "";

  /// <summary>
  /// The measurement line is added only when Measurement is not null.
  /// </summary>
  internal static string Details(InspectorFinding finding, string[] labels) =>
    Caption(finding, labels) + "\n" + Explanation(finding) +
    (finding.Measurement is { } measurement ? "\n" + Measurement(finding) : "");
}
