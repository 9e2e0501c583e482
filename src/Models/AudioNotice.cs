/*
 * One message at a given level, with optional detail and a Count defaulting to 1.
 */
namespace FpsAudioDemux.Models;

internal sealed record AudioNotice(
    AudioNoticeLevel Level,
    string Message,
    string? Detail = null,
    int Count = 1);
