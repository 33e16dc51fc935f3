/*
 * Carries trial days left and remaining stem-cut and export trial counts with limits.
 */
namespace QuaneVo.Core.Licensing
{
    public sealed record TrialStateSnapshot(
        int TrialDaysRemaining,
        int StemCutTrialsRemaining,
        int StemCutFreeLimit,
        int ExportTrialsRemaining = 0,
        int ExportTrialFreeLimit = 3);
}
