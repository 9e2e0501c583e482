/*
 * Pairs a measurement status with detail text and gives each status a Slovenian display label,
 * with an informative label for any other status.
 */
namespace FpsAudioDemux.Services;

internal sealed record MeasurementRating(MeasurementStatus Level, string Detail)
{
    public string Label => Level switch
    {
        MeasurementStatus.Low => "Nizko",
        MeasurementStatus.Suitable => "Ustrezno",
        MeasurementStatus.Review => "Za pregled",
        MeasurementStatus.Problem => "Problem",
        _ => "Informativno"
    };
}
