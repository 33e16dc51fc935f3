/*
 * One snapshot of the playback meters polled from the engine: transport state, peaks, momentary
 * loudness, gain reduction, correlation, loudness-match gain and live true peak. The default value
 * stands for "no meters" (stopped, all zero).
 */
namespace QuaneVo.Core.Models;

public readonly record struct LiveMeters(
    bool IsPlaying,
    bool IsBypassed,
    double PositionSecs,
    double DurationSecs,
    double PeakLeftDb,
    double PeakRightDb,
    double MomentaryLufs,
    double CompGrDb,
    double LimiterGrDb,
    double StereoCorrelation,
    double LoudnessMatchGainDb,
    double LiveTruePeakDb);
