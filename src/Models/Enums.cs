/*
 * Analysis scope modes (whole track, quick pass, time segment) and notice severity levels.
 */
namespace FpsAudioDemux.Models;

internal enum AudioAnalysisMode { Full, Quick, Segment }
internal enum AudioNoticeLevel { Information, Warning, Error }
