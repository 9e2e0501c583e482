/*
 * Records holding a metric's reference text and a measured value with its MeasurementRating.
 */
namespace FpsAudioDemux.Services;

internal sealed record MetricReference(
    string Metric,
    string Low,
    string Target,
    string High,
    string Meaning);

internal sealed record MetricAssessment(
    string Metric,
    string Value,
    MeasurementRating Rating);
