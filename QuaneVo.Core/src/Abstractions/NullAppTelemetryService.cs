/*
 * Implements the telemetry contract with empty bodies, so callers can report without a live sink.
 * Only the opt-out flag keeps any state.
 */
namespace QuaneVo.Core.Abstractions;

/// <summary>Inert sink: never writes to disk, never posts, tracks nothing on its own.</summary>
public sealed class NullAppTelemetryService : IAppTelemetryService
{
    public bool IsOptedOut { get; private set; }

    /// <summary>
    /// The flag is stored, so IsOptedOut reads back the last value set even though nothing is ever
    /// tracked.
    /// </summary>
    public void SetOptOut(bool optOut) => IsOptedOut = optOut;

    public void Start(
        string appVersion,
        string tier,
        string edition = "free",
        bool isFirstLaunch = false)
    {
    }
    public void UpdateLicenseContext(string tier, string edition)
    {
    }
    public void TrackEvent(string eventName, IReadOnlyDictionary<string, object>? properties = null)
    {
    }
    public void TrackException(Exception ex, string boundary, bool handled = true)
    {
    }
    public void TrackLicenseIntegrityDegraded(string reason)
    {
    }
    public void Dispose()
    {
    }
}
