/*
 * Exposes the gate mode, whether Pro is unlocked, and a decision for each Pro feature.
 */
namespace QuaneVo.Core.Licensing;

public interface ILicenseFeatureGate
{
    LicenseGateMode Mode { get; }
    bool IsProUnlocked { get; }
    LicenseGateDecision Evaluate(ProFeature feature);
}
