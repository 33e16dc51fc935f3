/*
 * Immutable record describing one delivery target, with its loudness goal, true-peak ceiling and
 * export format. CreateBaseParams copies these values into a fresh MasteringParams that serves as
 * a starting point.
 */
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Presets;

public sealed record PlatformPreset(
    string Id,
    string Name,
    string PlatformBadge,
    string Description,
    double TargetLufs,
    double MaxTruePeakDbtp,
    uint? RecommendedSampleRate,
    BitDepth RecommendedBitDepth,
    DitherMode RecommendedDither,
    ExportFormat RecommendedFormat)
{
    public MasteringParams CreateBaseParams()
    {
        // Louder targets get a faster limiter release. -10.5 and -9.0 LUFS pass the -11.0 test and
        // get 55 ms, while -14.0 or -23.0 get 85 ms.
        return new MasteringParams
        {
            LimiterTargetLufs = TargetLufs,
            LimiterCeilingDbtp = MaxTruePeakDbtp,
            TargetSampleRate = RecommendedSampleRate,
            ExportBitDepth = RecommendedBitDepth,
            DitherMode = RecommendedDither,
            ExportFormat = RecommendedFormat,
            LimiterReleaseMs = TargetLufs >= -11.0 ? 55.0 : 85.0
        };
    }
}
