/*
 * Tracks trial usage as snapshots. Each TryConsume call takes the Pro unlock flag, returns a bool
 * and hands back the updated snapshot through an out parameter.
 */
namespace QuaneVo.Core.Licensing;

public interface ITrialStateService
{
    TrialStateSnapshot Current { get; }
    TrialStateSnapshot Refresh();
    bool TryConsumeStemCutTrial(bool isProUnlocked, out TrialStateSnapshot updated);
    bool TryConsumeExportTrial(bool isProUnlocked, out TrialStateSnapshot updated);
}
