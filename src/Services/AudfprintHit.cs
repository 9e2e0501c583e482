/*
 * Records for audfprint matches, pairing a source pattern and channel with its matched span,
 * support counts and reference.
 */
namespace FpsAudioDemux.Services;

internal sealed record AudfprintHit(
    AudioSource Source,
    string Pattern,
    int Channel,
    string Label,
    double Start,
    double End,
    int Support,
    int Anchors,
    AudioSource Reference);

internal sealed record AudfprintScan(AudfprintHit[] Hits, bool Limited);
