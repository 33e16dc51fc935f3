/*
 * Holds the current license state. The constructor loads the stored key, and ActivateKey,
 * ClearLicense, ReloadFromDisk and ApplyRevokedFingerprints update CurrentStatus while holding
 * _gate. Keys go to the native verifier when one is supplied, and otherwise to LicenseCrypto with
 * the configured or default public key, always together with a set of revoked IDs. Loads from disk
 * add IDs from a signed revocations.smrev file beside the license to that set, whereas ValidateKey
 * and ActivateKey use only the in-memory set.
 */
using QuaneVo.Core.Projects;

namespace QuaneVo.Core.Licensing;

public sealed class OfflineLicenseService : ILicenseService
{
    /// <summary>
    /// When null, the managed path falls back to LicenseCrypto.DefaultPublicKeySpki, while the
    /// native verifier receives null as it is.
    /// </summary>
    private readonly byte[]? _customPublicKeySpki;
    private readonly DateTimeOffset? _appBuildUtc;
    /// <summary>
    /// Case-insensitive, owned by this instance, and read or changed only under _gate.
    /// </summary>
    private readonly HashSet<string> _extraRevokedKeyIds;
    private readonly INativeLicenseVerifier? _nativeVerifier;
    private readonly string _licenseFilePath;
    private readonly object _gate = new();

    public LicenseStatus CurrentStatus { get; private set; }

    public OfflineLicenseService(
        byte[]? publicKeySpkiDer = null,
        string? storageDirectory = null,
        INativeLicenseVerifier? nativeVerifier = null,
        DateTimeOffset? appBuildUtc = null,
        IReadOnlySet<string>? extraRevokedKeyIds = null)
    {
        _customPublicKeySpki = publicKeySpkiDer;
        _nativeVerifier = nativeVerifier;
        _appBuildUtc = appBuildUtc;
        // Copied, so later changes to the caller's set have no effect.
        _extraRevokedKeyIds = extraRevokedKeyIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(extraRevokedKeyIds, StringComparer.OrdinalIgnoreCase);
        var dir = storageDirectory ?? UserPresetStore.GetDefaultAppDataDirectory();
        _licenseFilePath = Path.Combine(dir, "license.smlic");
        CurrentStatus = LoadFromDisk();
    }

    public void ReloadFromDisk()
    {
        lock (_gate)
        {
            CurrentStatus = LoadFromDiskLocked();
        }
    }

    /// <summary>
    /// Applies a verified revocation list's fingerprint set and reloads status as one atomic state
    /// transition, so a concurrent <see cref="ValidateKey"/> observes either the old or the new set,
    /// never a cleared-but-not-repopulated or torn set.
    /// </summary>
    public void ApplyRevokedFingerprints(IEnumerable<string> revokedIds)
    {
        ArgumentNullException.ThrowIfNull(revokedIds);
        lock (_gate)
        {
            // Built in full before the live set is touched, so an exception while enumerating
            // revokedIds leaves the old set intact.
            var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in revokedIds)
            {
                if (!string.IsNullOrWhiteSpace(id))
                    next.Add(id.Trim());
            }

            // An unchanged set skips the disk reload.
            if (_extraRevokedKeyIds.SetEquals(next))
                return;

            _extraRevokedKeyIds.Clear();
            foreach (var id in next)
                _extraRevokedKeyIds.Add(id);
            // Re-verifies the stored key, so a key that was just revoked drops to evaluation here.
            CurrentStatus = LoadFromDiskLocked();
        }
    }

    public LicenseStatus ValidateKey(string licenseKey)
    {
        HashSet<string> revokedSnapshot;
        lock (_gate)
        {
            // Verification then runs on this copy outside the lock, so a slow check blocks no
            // other caller and later changes cannot alter the set mid-check.
            revokedSnapshot = new HashSet<string>(_extraRevokedKeyIds, StringComparer.OrdinalIgnoreCase);
        }

        return ValidateKeyWithRevoked(licenseKey, revokedSnapshot);
    }

    private LicenseStatus ValidateKeyWithRevoked(string licenseKey, IReadOnlySet<string> revokedSnapshot)
    {
        LicenseStatus status;
        if (_nativeVerifier is not null)
        {
            var nativeRes = _nativeVerifier.Verify(licenseKey, _customPublicKeySpki, _appBuildUtc, revokedSnapshot);
            status = MapResultToStatus(nativeRes);
        }
        else
        {
            var pubKey = _customPublicKeySpki ?? LicenseCrypto.DefaultPublicKeySpki;
            var res = LicenseCrypto.Verify(licenseKey, pubKey, _appBuildUtc, revokedSnapshot);
            status = MapResultToStatus(res);
        }
        return status;
    }

    public LicenseStatus ActivateKey(string licenseKey)
    {
        // The compact form is what gets stored, or the trimmed input if compaction fails.
        if (!LicenseCrypto.TryCompact(licenseKey, out var compact))
            compact = licenseKey.Trim();

        lock (_gate)
        {
            // The live set can be passed directly because the lock is held through both validation
            // and the write.
            var status = ValidateKeyWithRevoked(licenseKey, _extraRevokedKeyIds);
            // A failed check leaves the file and CurrentStatus untouched.
            if (!status.IsActivated)
                return status;

            var directory = Path.GetDirectoryName(_licenseFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // The process ID plus a GUID keeps concurrent writers on separate temp files.
            var tempPath = $"{_licenseFilePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tempPath, compact, new System.Text.UTF8Encoding(false));
                // The full key is written first and then moved over the target, so a failed write
                // leaves the old file in place.
                File.Move(tempPath, _licenseFilePath, overwrite: true);
            }
            finally
            {
                // Removes a temp file left behind by a failed write or move; the exception still
                // propagates and CurrentStatus keeps its old value.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
            CurrentStatus = status;
            return status;
        }
    }

    public void ClearLicense()
    {
        lock (_gate)
        {
            if (File.Exists(_licenseFilePath))
                File.Delete(_licenseFilePath);

            // Also remove the legacy StudioMaster license file so a stale key is
            // not re-loaded on the next start-up.
            var localAppData = Path.GetDirectoryName(_licenseFilePath);
            // The other file is looked for in a sibling folder of the storage directory, under the
            // same parent.
            var legacyParent = string.IsNullOrWhiteSpace(localAppData)
                ? null
                : Directory.GetParent(localAppData)?.FullName;
            if (!string.IsNullOrWhiteSpace(legacyParent))
            {
                var legacyPath = Path.Combine(legacyParent!, "StudioMaster", "license.smlic");
                // Skipped when that path is this instance's own file; delete errors here are
                // ignored, unlike for the primary file.
                if (!string.Equals(legacyPath, _licenseFilePath, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(legacyPath))
                {
                    try { File.Delete(legacyPath); } catch { }
                }
            }

            CurrentStatus = EvaluationStatus(null, LicenseValidationStatus.None);
        }
    }

    /// <summary>
    /// Locking wrapper used by the constructor; code that already holds _gate calls
    /// LoadFromDiskLocked instead.
    /// </summary>
    private LicenseStatus LoadFromDisk()
    {
        lock (_gate)
        {
            return LoadFromDiskLocked();
        }
    }

    /// <summary>
    /// Requires _gate to be held. A missing license file means evaluation with no error.
    /// </summary>
    private LicenseStatus LoadFromDiskLocked()
    {
        if (!File.Exists(_licenseFilePath))
        {
            return EvaluationStatus(null, LicenseValidationStatus.None);
        }

        // Any failure while reading or checking the license falls back to evaluation with no error
        // recorded.
        try
        {
            var directory = Path.GetDirectoryName(_licenseFilePath);
            // IDs from the file go into this copy only, so the revocation file never adds to
            // _extraRevokedKeyIds.
            var revoked = new HashSet<string>(_extraRevokedKeyIds, StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                var revocationPath = Path.Combine(directory, "revocations.smrev");
                if (File.Exists(revocationPath))
                {
                    // An unreadable, unverifiable or rejected revocation file is ignored, and the
                    // key is then checked against the in-memory set alone.
                    try
                    {
                        var rawList = File.ReadAllText(revocationPath, System.Text.Encoding.UTF8);
                        var pubKey = _customPublicKeySpki ?? LicenseCrypto.DefaultPublicKeySpki;
                        // Uses the same public key as licenses and a rollback floor of 0, so any
                        // list that passes the signature, schema and date checks is used.
                        var revocation = LicenseRevocation.Verify(rawList, pubKey, DateTimeOffset.UtcNow, 0);
                        if (revocation.IsValid && revocation.Payload is not null)
                        {
                            foreach (var id in revocation.Payload.Ids)
                            {
                                if (!string.IsNullOrWhiteSpace(id))
                                    revoked.Add(id.Trim());
                            }
                        }
                    }
                    catch { }
                }
            }

            var rawText = File.ReadAllText(_licenseFilePath, System.Text.Encoding.UTF8);
            var status = ValidateKeyWithRevoked(rawText, revoked);
            // A rejected key still becomes evaluation status, but keeps the verifier's error and
            // validation status.
            return status.IsActivated ? status : EvaluationStatus(status.ErrorMessage, status.ValidationStatus);
        }
        catch
        {
            return EvaluationStatus(null, LicenseValidationStatus.None);
        }
    }

    private static LicenseStatus MapResultToStatus(LicenseVerificationResult res)
    {
        if (!res.IsActive || res.Payload is null)
        {
            return EvaluationStatus(res.ErrorDetail, res.Status);
        }

        var payload = res.Payload;
        // A blank holder falls back to the key ID.
        var holder = !string.IsNullOrWhiteSpace(payload.Holder)
            ? payload.Holder.Trim()
            : payload.KeyId;

        // Years of 2099 or later read as lifetime. This summary is always in English;
        // GetLocalizedSummary covers French and Spanish.
        var isLifetime = payload.UpdatesUntilUtc.Year >= 2099;
        var seats = payload.EffectiveSeats;
        var seatsLabel = seats == 1 ? "1 seat" : $"{seats} seats";
        var editionLabel = isLifetime
            ? $"{res.EffectiveEdition} (Lifetime · {seatsLabel})"
            : $"{res.EffectiveEdition} ({seatsLabel} · updates until {payload.UpdatesUntilUtc:yyyy-MM-dd})";
        var summaryText = $"QuaneVo {editionLabel} · {holder}";

        return new LicenseStatus(
            IsActivated: true,
            ValidationStatus: LicenseValidationStatus.Valid,
            Edition: res.EffectiveEdition,
            HolderDisplay: holder,
            SummaryText: summaryText,
            IsPerpetual: true,
            UpdatesUntilUtc: payload.UpdatesUntilUtc,
            ErrorMessage: null,
            Seats: seats);
    }

    /// <summary>
    /// The neutral state used when no key is stored, loading fails, or the license has been
    /// cleared.
    /// </summary>
    private static LicenseStatus EvaluationStatus(string? error = null, LicenseValidationStatus validationStatus = LicenseValidationStatus.None)
    {
        return new LicenseStatus(
            IsActivated: false,
            ValidationStatus: validationStatus,
            Edition: LicenseEdition.Evaluation,
            HolderDisplay: "Evaluation Pro",
            SummaryText: "QuaneVo V2 · Pro Evaluation (100% Local, ES256 Native Gate)",
            IsPerpetual: false,
            UpdatesUntilUtc: null,
            ErrorMessage: error,
            Seats: 1);
    }
}
