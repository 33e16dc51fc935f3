/*
 * Decides whether a paid feature may run, using only whether the licence service reports an
 * activated licence. On the enforced path, Evaluate first asks the integrity guard for a degraded
 * reason and passes any reason to an optional host callback. It then allows the call in
 * test-bypass mode or when activated. Otherwise it returns a locked decision naming the resource
 * key of the matching paywall message.
 */
namespace QuaneVo.Core.Licensing;

/// <summary>Outcome of evaluating a Pro-gated operation; <see cref="ReasonKey"/> names the paywall message when locked.</summary>
public sealed record LicenseGateDecision(
    bool IsAllowed,
    ProFeature Feature,
    string ReasonKey);

/// <summary>
/// Application-layer gate: reads only <see cref="ILicenseService.CurrentStatus"/>. No WPF dependencies.
/// </summary>
public sealed class LicenseFeatureGate : ILicenseFeatureGate
{
    private readonly ILicenseService _licenseService;
    private readonly IProcessIntegrityGuard _integrityGuard;
    /// <summary>
    /// Optional; when null, integrity reasons are still queried but go nowhere.
    /// </summary>
    private readonly Action<string>? _onIntegrityDegraded;

    /// <summary>
    /// Initializes a gate around <see cref="ILicenseService.CurrentStatus"/>. The optional
    /// integrity guard defaults to the always-trusted no-op.
    /// </summary>
    public LicenseFeatureGate(ILicenseService licenseService, LicenseGateMode? mode = null, IProcessIntegrityGuard? integrityGuard = null, Action<string>? onIntegrityDegraded = null)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        // A null mode means Enforced, so only an explicit BypassForTests skips the licence check.
        Mode = mode ?? LicenseGateMode.Enforced;
        _integrityGuard = integrityGuard ?? new AlwaysTrustedIntegrityGuard();
        _onIntegrityDegraded = onIntegrityDegraded;
    }

    public LicenseGateMode Mode { get; }

    /// <summary>True when activation cache reports a valid verified Pro key.</summary>
    public bool IsProUnlocked => _licenseService.CurrentStatus.IsActivated;

    /// <summary>If still locked, returns resx key suffix under <c>ProGate.*</c> for paywall headings.</summary>
    public LicenseGateDecision Evaluate(ProFeature feature)
    {
        // On the enforced path, probe process integrity and notify the host when it is degraded.
        if (Mode == LicenseGateMode.Enforced)
        {
            // Only notifies: the reason never changes the decision, and with BypassForTests the
            // guard is not asked at all.
            var integrityReason = _integrityGuard.CheckIntegrityDegradedReason();
            if (!string.IsNullOrEmpty(integrityReason))
                _onIntegrityDegraded?.Invoke(integrityReason);
        }

        // IsProUnlocked reads CurrentStatus on every call, so an activation takes effect at the
        // next evaluation.
        if (Mode == LicenseGateMode.BypassForTests || IsProUnlocked)
            return new LicenseGateDecision(true, feature, string.Empty);

        // Features without their own entry, including values added to ProFeature later, fall back
        // to "ProGate.Generic".
        var key = feature switch
        {
            ProFeature.LosslessMasterExport => "ProGate.ExportMaster",
            ProFeature.DistributionPackExport => "ProGate.ExportPack",
            ProFeature.AlbumBatchExport => "ProGate.AlbumBatch",
            ProFeature.UnlimitedSessionSave => "ProGate.SessionSave",
            ProFeature.NeuralStemPacks => "ProGate.NeuralStemPacks",
            _ => "ProGate.Generic",
        };

        return new LicenseGateDecision(false, feature, key);
    }
}
