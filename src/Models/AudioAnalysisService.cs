namespace FpsAudioDemux.Models;

/// <summary>
/// The second file holds only these enums and declares them in the Models namespace.
/// </summary>
internal enum AudioAnalysisMode { Full, Quick, Segment }
internal enum AudioNoticeLevel { Information, Warning, Error }
