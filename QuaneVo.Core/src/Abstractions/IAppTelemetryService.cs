/*
 * Contract for a telemetry sink: an opt-out flag, a Start call with app version and license tier
 * and edition, then event, exception and license-integrity reports. Implementations are
 * disposable.
 */
namespace QuaneVo.Core.Abstractions
{

public interface IAppTelemetryService : IDisposable
{
    bool IsOptedOut { get; }
    void SetOptOut(bool optOut);

    void Start(
        string appVersion,
        string tier,
        string edition = "free",
        bool isFirstLaunch = false);

    void UpdateLicenseContext(string tier, string edition);
    void TrackEvent(string eventName, IReadOnlyDictionary<string, object>? properties = null);
    void TrackException(Exception ex, string boundary, bool handled = true);
    void TrackLicenseIntegrityDegraded(string reason);
}
}
