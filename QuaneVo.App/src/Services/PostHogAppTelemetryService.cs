/*
 * Sends anonymous analytics and crash events as JSON POSTs to a fixed capture endpoint, each on
 * its own background task whose failures are discarded. Start records the app version and license
 * tier, sends the opening events and arms a repeating heartbeat timer. TrackEvent and
 * TrackException feed the same private sender, which snapshots shared state under one lock and
 * builds the payload off-thread. SetOptOut stops the timer and cancels in-flight posts by swapping
 * the cancellation source, and re-arms the heartbeat when telemetry is turned back on. Handled
 * exceptions are limited by a per-session cap and a per-fingerprint time window.
 */
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Telemetry;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace QuaneVo.App.Services;

/// <summary>
/// PostHog analytics + crash reporting — fire-and-forget HTTP capture for the native desktop app.
/// Opt-out via <see cref="IsOptedOut"/>; all failures are swallowed so telemetry never impacts playback.
/// </summary>
public sealed class PostHogAppTelemetryService : IAppTelemetryService, IDisposable
{
    /// <summary>Public project token used for client-side capture.</summary>
    private const string PublicProjectToken = "PLACEHOLDER_POSTHOG_PROJECT_API_KEY";

    /// <summary>
    /// At most this many handled exceptions are sent per instance; unhandled ones are not counted.
    /// </summary>
    private const int MaxExceptionsPerSession = 15;
    /// <summary>Suppress identical handled exceptions repeated within this window.</summary>
    private const long ExceptionDedupeWindowMs = 60_000;

    private static readonly Uri CaptureEndpoint = new("https://eu.i.posthog.com/capture/");
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(15);

    private readonly HttpClient _http;
    private readonly bool _ownsHttpClient;
    private readonly string _distinctId;
    private readonly Action<bool> _persistOptOut;
    /// <summary>
    /// Guards _optedOut, _disposed, _timer, _sendCts and the version, tier and edition strings, so
    /// a send always sees a consistent snapshot of them.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps an exception fingerprint to the Environment.TickCount64 value of its last send, for the
    /// dedupe window.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _recentExceptionTicks = new(StringComparer.Ordinal);
    /// <summary>Monotonic count of handled $exception events sent this session (cap = 15).</summary>
    private int _sessionExceptionCount;
    /// <summary>
    /// 0 until the first integrity report, then 1; it is flipped with Interlocked so only one call
    /// ever wins.
    /// </summary>
    private int _integrityReported;
    private Timer? _timer;
    /// <summary>
    /// Its token is passed to every POST. Replacing it on opt-out lets pending sends be cancelled
    /// while later sends get a fresh token.
    /// </summary>
    private CancellationTokenSource _sendCts = new();
    private bool _optedOut;
    private bool _disposed;
    private string _appVersion = BuildMetadata.AppVersion;
    private string _tier = "free";
    private string _edition = "free";

    public PostHogAppTelemetryService(
        string distinctId,
        bool initialOptOut,
        Action<bool> persistOptOut,
        HttpClient? httpClient = null)
    {
        // A blank ID is replaced by a random GUID in "N" form (32 hex digits, no hyphens), which
        // is new for every instance.
        _distinctId = string.IsNullOrWhiteSpace(distinctId)
            ? Guid.NewGuid().ToString("N")
            : distinctId;
        _optedOut = initialOptOut;
        _persistOptOut = persistOptOut;
        // The client is disposed in Dispose only when it was created here with a 4-second timeout;
        // a supplied client stays with the caller.
        _ownsHttpClient = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
    }

    public bool IsOptedOut
    {
        get
        {
            lock (_gate)
            {
                return _optedOut;
            }
        }
    }

    public void SetOptOut(bool optOut)
    {
        CancellationTokenSource? ctsToDispose = null;
        lock (_gate)
        {
            _optedOut = optOut;
            if (optOut)
            {
                _timer?.Dispose();
                _timer = null;
                // The old source is captured here but is cancelled and disposed only after the
                // lock is released.
                ctsToDispose = _sendCts;
                _sendCts = new CancellationTokenSource();
            }
            else if (!_disposed && _timer is null)
            {
                // Opting back in arms the heartbeat even before Start has run and sends one
                // heartbeat at once. The sender takes the same lock again, which is reentrant for
                // this thread.
                _timer = new Timer(_ => SendEventFireAndForget("app_heartbeat"), null, HeartbeatInterval, HeartbeatInterval);
                SendEventFireAndForget("app_heartbeat");
            }
        }

        if (ctsToDispose is not null)
        {
            try { ctsToDispose.Cancel(); } catch { /* best-effort */ }
            ctsToDispose.Dispose();
        }

        try
        {
            // Persisting runs after the in-memory switch, so a failing settings save still leaves
            // the new opt-out state in effect.
            _persistOptOut(optOut);
        }
        catch
        {
            /* settings save is best-effort */
        }
    }

    public void Start(string appVersion, string tier, string edition = "free", bool isFirstLaunch = false)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Version, tier and edition are updated even when opted out, so events sent after a
            // later opt-in carry current values.
            _appVersion = string.IsNullOrWhiteSpace(appVersion) ? _appVersion : appVersion;
            _tier = NormalizeTier(tier);
            _edition = NormalizeEdition(edition, _tier);
            if (_optedOut)
            {
                return;
            }

            // Any existing timer is replaced, so repeated Start calls never stack heartbeats.
            _timer?.Dispose();
            _timer = new Timer(_ => SendEventFireAndForget("app_heartbeat"), null, HeartbeatInterval, HeartbeatInterval);
        }

        // Sent outside the lock; the sender takes the lock itself.
        SendEventFireAndForget("app_opened");
        if (isFirstLaunch)
        {
            SendEventFireAndForget("app_first_launch");
        }
    }

    public void UpdateLicenseContext(string tier, string edition)
    {
        lock (_gate)
        {
            _tier = NormalizeTier(tier);
            _edition = NormalizeEdition(edition, _tier);
        }
    }

    public void TrackEvent(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        // Names starting with "$" are refused, so callers cannot emit reserved events such as
        // "$exception" through this path.
        if (string.IsNullOrWhiteSpace(eventName) || eventName.StartsWith('$'))
        {
            return;
        }

        // Sanitized with an empty fallback and 48 as the limit; an empty result drops the event.
        var safeName = TelemetrySanitizer.SanitizeClosedToken(eventName, string.Empty, 48);
        if (string.IsNullOrEmpty(safeName))
        {
            return;
        }

        // allowSystemProps is false here, so caller-supplied "$exception_*" keys are filtered like
        // any other key.
        SendEventFireAndForget(safeName, properties, allowSystemProps: false);
    }

    public void TrackLicenseIntegrityDegraded(string? reason)
    {
        // Interlocked.Exchange returns the previous value, so only the first call proceeds. An
        // opted-out call returns before the flag is set.
        if (IsOptedOut || Interlocked.Exchange(ref _integrityReported, 1) == 1)
        {
            return;
        }

        // Any reason outside the three known values is reported as "other".
        var safeReason = reason is "dll_missing" or "dll_untrusted" or "process_unsigned" ? reason : "other";
        TrackEvent("license_integrity_degraded", new Dictionary<string, object?> { ["reason"] = safeReason });
    }

    public void TrackException(Exception ex, string boundary, bool handled = true)
    {
        if (ex is null || IsOptedOut)
        {
            return;
        }

        // Cheap pre-check before building properties; the increment below is the authoritative
        // cap.
        if (handled && Volatile.Read(ref _sessionExceptionCount) >= MaxExceptionsPerSession)
        {
            return;
        }

        try
        {
            var properties = TelemetrySanitizer.BuildExceptionProperties(ex, boundary, handled);
            var fingerprint = properties["$exception_fingerprint"]?.ToString() ?? "unknown";
            var now = Environment.TickCount64;
            if (handled)
            {
                // Example: a fingerprint sent at tick 10,000 and seen again at 50,000 is dropped
                // (40,000 < 60,000). Seen at 75,000, it is sent and its stored tick moves to
                // 75,000. The window is checked before the counter, so suppressed repeats never
                // use up the cap.
                if (_recentExceptionTicks.TryGetValue(fingerprint, out var prev) && now - prev < ExceptionDedupeWindowMs)
                {
                    return;
                }

                // Incrementing first and comparing after stops concurrent callers from exceeding
                // 15 together; the 16th increment returns 16 and is dropped.
                if (Interlocked.Increment(ref _sessionExceptionCount) > MaxExceptionsPerSession)
                {
                    return;
                }

                _recentExceptionTicks[fingerprint] = now;
            }

            // Unhandled exceptions skip both the cap and the dedupe window.
            SendEventFireAndForget("$exception", properties, allowSystemProps: true);
        }
        catch
        {
            /* telemetry must never recurse into app code */
        }
    }

    private void SendEventFireAndForget(
        string eventName,
        IReadOnlyDictionary<string, object?>? extraProps = null,
        bool allowSystemProps = false)
    {
        string version;
        string tier;
        string edition;
        CancellationToken ct;
        // Shared fields are copied under the lock, so the background task never reads them while
        // SetOptOut, Start or UpdateLicenseContext change them.
        lock (_gate)
        {
            if (_disposed || _optedOut)
            {
                return;
            }

            version = _appVersion;
            tier = _tier;
            edition = _edition;
            ct = _sendCts.Token;
        }

        // Task.Run gets CancellationToken.None so the task always runs its own try/catch;
        // cancellation reaches only the POST, through ct.
        _ = Task.Run(async () =>
        {
            try
            {
                var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "windows"
                    : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                        ? "macos"
                        : "other";

                // The base properties ask the capture service not to record the IP, not to resolve
                // location and not to build a person profile.
                var props = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["product"] = "quanevo",
                    ["surface"] = "standalone",
                    ["app_version"] = version,
                    ["tier"] = tier,
                    ["edition"] = edition,
                    ["os"] = os,
                    ["$ip"] = null,
                    ["$geoip_disable"] = true,
                    ["$process_person_profile"] = false,
                };
                if (extraProps is not null)
                {
                    foreach (var kv in extraProps)
                    {
                        // Allow-listed "$exception_*" keys pass only for exception events. Every
                        // other key goes through the forbidden-key check, and a key that survives
                        // overwrites a base property of the same name.
                        if (allowSystemProps && IsAllowedExceptionProp(kv.Key))
                        {
                            props[kv.Key] = kv.Value;
                            continue;
                        }

                        if (TelemetrySanitizer.IsForbiddenKey(kv.Key))
                        {
                            continue;
                        }

                        props[kv.Key] = kv.Value;
                    }
                }

                var body = JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["api_key"] = PublicProjectToken,
                    ["event"] = eventName,
                    ["distinct_id"] = _distinctId,
                    ["properties"] = props,
                });

                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                // The response is disposed unread; its status code is not checked.
                using var _ = await _http.PostAsync(CaptureEndpoint, content, ct).ConfigureAwait(false);
            }
            catch
            {
                /* offline / timeout / PostHog outage — never throw */
            }
        }, CancellationToken.None);
    }

    private static bool IsAllowedExceptionProp(string key) =>
        key is "$exception_list"
            or "$exception_fingerprint"
            or "$exception_level"
            or "$exception_type"
            or "$exception_message";

    /// <summary>
    /// Example: " Pro " becomes "pro"; null, empty or any other value becomes "free".
    /// </summary>
    private static string NormalizeTier(string? tier) =>
        string.Equals(tier?.Trim(), "pro", StringComparison.OrdinalIgnoreCase) ? "pro" : "free";

    /// <summary>
    /// Example: tier "pro" with "Studio" gives "studio", and with "trial" gives "pro". Tier "free"
    /// keeps "perpetual_expired" and maps everything else, including "lifetime", to "free".
    /// </summary>
    private static string NormalizeEdition(string? edition, string normalizedTier)
    {
        var normalized = edition?.Trim().ToLowerInvariant();
        return normalizedTier == "pro"
            ? normalized is "lifetime" or "studio" or "pro" ? normalized! : "pro"
            : normalized is "perpetual_expired" or "free" ? normalized! : "free";
    }

    public void Dispose()
    {
        CancellationTokenSource? ctsToDispose;
        lock (_gate)
        {
            if (_disposed)
            {
                // Repeated Dispose calls return here, so the source and client are disposed only
                // once.
                return;
            }

            _disposed = true;
            _timer?.Dispose();
            _timer = null;
            ctsToDispose = _sendCts;
        }

        try
        {
            ctsToDispose.Cancel();
        }
        catch
        {
            /* best-effort */
        }

        ctsToDispose.Dispose();

        // Only a client created by the constructor is disposed.
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }
}
