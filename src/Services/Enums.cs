/*
 * Enumerations for the services name measurement profiles and ratings, finding severities, restore
 * actions and the possible outcomes of a TV loudness target.
 */
namespace FpsAudioDemux.Services;

internal enum MeasurementProfile
{
    General,
    Film,
    TvOptima
}

internal enum MeasurementStatus
{
    Unrated,
    Low,
    Suitable,
    Review,
    Problem
}

internal enum FindingSeverity
{
    Low,
    Review,
    High
}

internal enum RestoreAction
{
    Mute,
    CutIntroduction,
    Replace,
    RearReplacement,
    PreserveGoodChannels
}

internal enum TvTargetOutcome
{
    Disabled,
    Unavailable,
    Reached,
    Missed
}
